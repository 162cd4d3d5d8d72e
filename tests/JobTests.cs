/*
 * Plays each player action through Game, the way the command line does, using Scene's helpers.
 * Start builds a game from a PlayerPrefs file, and Drop first loads a saved board and new block,
 * then drops that block in one column. Each test then reads the board with Row, Cell and
 * NewAndNext and checks the GridManager's texts and panels. Saved boards list their rows from row
 * 0 upward, split by '/'. The engine statics are shared, so each test gets its own prefs file from
 * Prefs.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;
using static Scene;

// One short test for each thing the player can do, played as a player would.
public class JobTests
{
    /// <summary>
    /// Seven rows of five ones, with only the top row's last cell empty; dropping into column 4
    /// fills that cell.
    /// </summary>
    private const string FullBoardButOneCell = "11111/11111/11111/11111/11111/11111/1111.";

    [Fact]
    public void StartShowsAFreshBoardAndTheLastHighScore()
    {
        Game game = Start(Prefs("HighScore=42"));
        GridManager gm = game.gridManager;

        // The next-level count starts at 10, the levelUpRequiredPointInitValue that Game sets.
        Assert.Equal(new[] { "0", "42", "1", "0", "10" }, new[] { gm.scoreText.text, gm.highScoreText.text, gm.levelText.text, gm.matchCountText.text, gm.nextLevelCountText.text });
        Assert.DoesNotContain("-", game.NewAndNext());
        Assert.Equal(".....", Row(game, 0));
        Assert.True(gm.pauseButton.activeInHierarchy);
        Assert.False(gm.gameOverPanel.activeInHierarchy || gm.resetButton.activeInHierarchy || gm.pausePanel.activeInHierarchy || gm.quitPanel.activeInHierarchy);
    }

    [Fact]
    public void DropPutsTheNewBlockInTheColumnAndTheNextBlockComesUp()
    {
        Game game = Start(Prefs());
        string[] before = game.NewAndNext();

        game.Play("drop 2");

        // The block lands in row 0 of column 2, and the former next block becomes the new one.
        Assert.Equal(".." + before[0] + "..", Row(game, 0));
        Assert.Equal(before[1], game.NewAndNext()[0]);
        Assert.NotEqual("-", game.NewAndNext()[1]);
    }

    [Fact]
    public void AColumnLineClearsAndScores()
    {
        // Row 0 holds a 3 in column 2, and the new 7 stacks on it: 3 + 7 = 10, the matchNumber, so
        // both clear for 10 points.
        Game game = Start(Prefs(Saved("..3", 7)));
        GridManager gm = game.gridManager;

        Assert.Contains("(the effect sound plays)", Output(() => game.Play("drop 2")));

        Assert.Equal(".....", Row(game, 0));
        Assert.Equal(".....", Row(game, 1));
        Assert.Equal(new[] { "10", "1", "9", "10" }, new[] { gm.scoreText.text, gm.matchCountText.text, gm.nextLevelCountText.text, gm.highScoreText.text });
        // The new best of 10 is shown in red.
        Assert.Equal(Color.red, gm.highScoreText.color);
    }

    [Fact]
    public void LevelUpPushesTheBlocksUpAndFillsRowZero()
    {
        // The same column match, with levelUpPoint=9 saved, is enough for level 2, and the 1 that
        // stood in row 0 is then found in row 1.
        Game game = Drop("1.3", 7, 2, "levelUpPoint=9");

        Assert.Equal("2", game.gridManager.levelText.text);
        Assert.Equal("9", game.gridManager.nextLevelCountText.text);
        Assert.Equal("1....", Row(game, 1));
        Assert.DoesNotContain(".", Row(game, 0));
    }

    [Fact]
    public void AFullTopRowEndsTheGame()
    {
        // With score=12 saved and no high score saved, both game-over figures read 12.
        Game game = Drop(FullBoardButOneCell, 1, 4, "score=12");
        GridManager gm = game.gridManager;

        Assert.True(gm.gameOverPanel.activeInHierarchy && gm.resetButton.activeInHierarchy);
        Assert.False(gm.pauseButton.activeInHierarchy);
        Assert.Equal("12", gm.gameOverScoreText.text);
        Assert.Equal("12", gm.gameOverHighScoreText.text);
    }

    [Fact]
    public void ResetStartsAFreshGameAfterAnAdAndKeepsTheHighScore()
    {
        Game game = Drop(FullBoardButOneCell, 1, 4, "HighScore=30");
        GridManager gm = game.gridManager;

        Assert.Contains("(a full-screen ad would show here)", Output(() => game.Play("reset")));

        Assert.Equal(".....", Row(game, 0));
        Assert.Equal("0", gm.scoreText.text);
        Assert.Equal("30", gm.highScoreText.text);
        Assert.False(gm.gameOverPanel.activeInHierarchy);
        Assert.True(gm.pauseButton.activeInHierarchy);
        Assert.DoesNotContain("-", game.NewAndNext());
    }

    [Fact]
    public void PauseStopsPlayUntilRestore()
    {
        Game game = Start(Prefs());
        GridManager gm = game.gridManager;

        game.Play("pause");
        Assert.True(gm.pausePanel.activeInHierarchy);
        Assert.False(gm.pauseButton.activeInHierarchy);
        // While the game is paused, a drop leaves the cell empty.
        game.Play("drop 2");
        Assert.Equal(".", game.Cell(0, 2));

        game.Play("restore");
        Assert.False(gm.pausePanel.activeInHierarchy);
        game.Play("drop 2");
        Assert.NotEqual(".", game.Cell(0, 2));
    }

    [Fact]
    public void SoundTurnsOffAndStaysOffAtTheNextStart()
    {
        string prefs = Prefs();
        Game game = Start(prefs);

        // The sound button sits inside the pause panel, so pause must come first on the line.
        game.Play("pause sound");
        Assert.Equal(0, game.gridManager.blockAnimationHandler.effectAudioSource.volume);
        Assert.Equal("sound off", game.gridManager.soundButton.GetComponent<UnityEngine.UI.Image>().sprite.name);
        game.End();

        // A second game on the same prefs file reads the sound setting back.
        Game next = Start(prefs);
        Assert.Equal(0, next.gridManager.blockAnimationHandler.effectAudioSource.volume);
        Assert.Equal("sound off", next.gridManager.soundButton.GetComponent<UnityEngine.UI.Image>().sprite.name);
    }

    [Fact]
    public void GiveUpEndsTheGame()
    {
        Game game = Start(Prefs());

        // The give-up button can only be reached from the pause panel.
        game.Play("pause giveup");

        Assert.True(game.gridManager.gameOverPanel.activeInHierarchy && game.gridManager.resetButton.activeInHierarchy);
        Assert.False(game.gridManager.pausePanel.activeInHierarchy);
    }

    [Fact]
    public void BackOpensTheQuitDialogAndQuitSavesAndEnds()
    {
        // Main uses playerprefs.txt in the current directory, so a fresh temporary directory keeps
        // each run apart. The quit on the fourth line ends Main, so the last line is never read:
        // column 1 holds the dropped block and column 2 stays empty in the saved file.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Console.SetIn(new StringReader("back\ncancel\ndrop 1\nback quit\ndrop 2\n"));

        string output = Output(Game.Main);

        Assert.Contains("QUIT THE GAME?\nbuttons: quit cancel", output);
        string saved = File.ReadAllText("playerprefs.txt");
        Assert.Contains("saveDataExist=1", saved);
        Assert.DoesNotContain("0-1=-1", saved);
        Assert.Contains("0-2=-1", saved);
    }

    [Fact]
    public void AGameLeftForTheBackgroundResumesAtTheNextStart()
    {
        string prefs = Prefs();
        Game game = Start(prefs);
        game.Play("drop 3");
        string row = Row(game, 0);
        string[] waiting = game.NewAndNext();

        // Leaving for the background sends OnApplicationPause, and the next Game on the same file
        // must show the same row and the same waiting blocks.
        game.Play("home");

        Game next = Start(prefs);
        Assert.Equal(row, Row(next, 0));
        Assert.Equal(waiting, next.NewAndNext());

        // Left just as a block lands, before the next one comes up: the next start brings it up.
        next.Play("drop 0 key key home");
        Game landed = Start(prefs);
        Assert.Equal(waiting[0], landed.Cell(0, 0));
        Assert.Equal(waiting[1], landed.NewAndNext()[0]);
    }

    [Fact]
    public void AKeyStopsTheFallingBlockInItsCell()
    {
        // The inspector runs before Start, so the slow speed holds from the first frame, and the
        // dropped block is still between tiles after settling.
        Game game = Start(Prefs(), gm => gm.blockAnimationHandler.moveSpeed = 1);

        game.Play("drop 0");
        Assert.Equal(".", game.Cell(0, 0));
        game.Play("key");
        Assert.NotEqual(".", game.Cell(0, 0));
    }
}
