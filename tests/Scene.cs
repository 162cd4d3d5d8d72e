using System;
using System.IO;
using System.Linq;
using Xunit;

// The engine's statics are shared: one test at a time, each with a fresh scene and its own PlayerPrefs file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Scene
{
    public static string Prefs(string text = "")
    {
        // A new empty file per call, so no test reads another's PlayerPrefs.
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// PlayerPrefs as SaveData writes them: the board's rows from row 0 up, split by '/', '.' for an empty cell.
    /// </summary>
    public static string Saved(string board, int newBlock, string more = "")
    {
        // Saved("..3", 7) gives 0-0=-1, 0-1=-1, 0-2=3, then saveDataExist=1, newBlock=7,
        // nextBlock=1; cells past a row's end are not written, and a cell holds one digit.
        return string.Join("\n", board.Split('/').SelectMany((row, r) => row.Select((cell, c) => r + "-" + c + "=" + (cell == '.' ? -1 : cell - '0'))))
            + "\nsaveDataExist=1\nnewBlock=" + newBlock + "\nnextBlock=1\n" + more;
    }

    public static Game Start(string prefsPath, Action<GridManager> inspector = null)
    {
        Game game = new Game(prefsPath);
        // Runs before Awake, so changed settings are in place when the board is built.
        inspector?.Invoke(game.gridManager);
        game.Start();
        return game;
    }

    public static Game Drop(string board, int newBlock, int column, string more = "", Action<GridManager> inspector = null)
    {
        Game game = Start(Prefs(Saved(board, newBlock, more)), inspector);
        game.Play("drop " + column);
        return game;
    }

    public static string Row(Game game, int row)
    {
        return string.Concat(Enumerable.Range(0, game.gridManager.columns).Select(column => game.Cell(row, column)));
    }

    public static string Output(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            // Restored even when the action throws, so later output is not lost.
            Console.SetOut(console);
        }
        return output.ToString();
    }
}
