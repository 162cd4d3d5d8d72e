// The start: does the host's part that the Unity player does for this game. It builds the scene that Unity would load
// (plain objects, no art), sends Awake and runs the frames, delivers the touches, keys and button clicks typed on
// standard input, and prints the screen as text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs the game without the Unity player. The constructor wires a GridManager into a bare scene,
/// Start sends Awake and lets the scene settle, each Play call turns one line of commands into
/// frames, and End sends OnApplicationQuit. The constructor resets the engine's shared statics, so
/// several Game objects can be made one after another in one process, each seeing only its own
/// scene and PlayerPrefs file.
/// </summary>
public class Game
{
    /// <summary>
    /// Every frame reports this fixed deltaTime, so a run can be repeated exactly; Settle's four
    /// seconds come to about 120 frames at this rate.
    /// </summary>
    private const float FrameTime = 1 / 30f;
    private const float SettleTime = 4;
    /// <summary>
    /// Printed at startup and whenever Play rejects a line.
    /// </summary>
    private const string Commands = "commands: drop C (C = column, 0 = left), key, back, pause, restore, sound, giveup, reset, quit, cancel, home; several on a line go one a frame";
    public readonly GridManager gridManager;
    /// <summary>
    /// Maps each command word to the button object and the GridManager method its click runs. Click
    /// checks the object before calling the method, and Screen lists the words whose objects are
    /// showing.
    /// </summary>
    private readonly Dictionary<string, (GameObject button, Action click)> buttons;

    public Game(string playerPrefsPath)
    {
        // Without clearing, objects left from an earlier Game would still be found by
        // FindObjectsOfType and would receive the broadcasts.
        GameObject.scene.Clear();
        PlayerPrefs.Load(playerPrefsPath);
        // Main and Play stop as soon as this is true, so a quit from an earlier game must not
        // carry over.
        Application.quitCalled = false;
        Time.deltaTime = FrameTime;

        // Touch adds half of the camera's pixel size to a tile's world position, so these sizes
        // decide where a dropped column lands on screen.
        GameObject canvas = new GameObject("Canvas");
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1080, 1920);
        Camera camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.pixelWidth = 1080;
        camera.pixelHeight = 1920;

        GridManager gm = gridManager = new GameObject("GridManager").AddComponent<GridManager>();
        gm.columns = 5;
        gm.rows = 7;
        gm.minNumber = 1;
        gm.maxNumber = 10;
        gm.matchNumber = 10;
        gm.levelUpRequiredPointInitValue = 10;
        gm.levelUpRequiredPointMinimum = 5;
        gm.borderSpacing = 10;
        gm.BLOCK_SCALE_X_RATIO = 0.01f;
        gm.BLOCK_SCALE_Y_RATIO = 0.01f;
        gm.canvas = canvas.AddComponent<Canvas>();
        // One template for each index from 0 to maxNumber - 1, with each Block's value equal to
        // its index, so blocks[v] holds value v; with maxNumber 10 that is values 0 through 9.
        gm.blocks = Enumerable.Range(0, gm.maxNumber).Select(value =>
        {
            // Prefab deactivates each template; SimplePool.Spawn activates the copies it hands
            // out.
            GameObject block = Prefab("Block " + value);
            block.AddComponent<Block>().value = value;
            return block;
        }).ToArray();
        gm.tile = Prefab("Tile");
        gm.tile.AddComponent<Tile>();
        gm.tile.AddComponent<BoxCollider2D>();

        // Child puts each object under the canvas or a panel, so hiding a panel also hides its
        // buttons and texts as far as activeInHierarchy goes, which is what Click and Screen
        // check.
        gm.gamePanel = Child("GamePanel", canvas);
        gm.scoreText = Child("ScoreText", canvas).AddComponent<Text>();
        gm.highScoreText = Child("HighScoreText", canvas).AddComponent<Text>();
        gm.levelText = Child("LevelText", canvas).AddComponent<Text>();
        gm.matchCountText = Child("MatchCountText", canvas).AddComponent<Text>();
        gm.nextLevelCountText = Child("NextLevelCountText", canvas).AddComponent<Text>();
        gm.pauseButton = Child("PauseButton", canvas);
        gm.resetButton = Child("ResetButton", canvas);

        gm.gameOverPanel = Child("GameOverPanel", canvas);
        gm.gameOverImage = Child("GameOverImage", gm.gameOverPanel);
        gm.gameOverHighScoreLabel = Child("GameOverHighScoreLabel", gm.gameOverPanel);
        gm.gameOverScoreLabel = Child("GameOverScoreLabel", gm.gameOverPanel);
        gm.gameOverScoreText = Child("GameOverScoreText", gm.gameOverPanel).AddComponent<Text>();
        gm.gameOverHighScoreText = Child("GameOverHighScoreText", gm.gameOverPanel).AddComponent<Text>();

        gm.pausePanel = Child("PausePanel", canvas);
        gm.pauseImage = Child("PauseImage", gm.pausePanel);
        gm.restoreButton = Child("RestoreButton", gm.pausePanel);
        gm.soundButton = Child("SoundButton", gm.pausePanel);
        // Screen prints this Image's sprite name, and the two named sprites below make that name
        // show the sound state.
        gm.soundButton.AddComponent<Image>();
        gm.gameOverButton = Child("GameOverButton", gm.pausePanel);
        gm.soundOn = new Sprite { name = "sound on" };
        gm.soundOff = new Sprite { name = "sound off" };

        gm.quitPanel = Child("QuitPanel", canvas);
        // Only the quit panel is hidden here; the other panels are left for the game to show or
        // hide.
        gm.quitPanel.SetActive(false);
        gm.quitImage = Child("QuitImage", gm.quitPanel);
        gm.quitButton = Child("QuitButton", gm.quitPanel);
        gm.quitCancelButton = Child("QuitCancelButton", gm.quitPanel);

        GameObject handler = new GameObject("BlockAnimationHandler");
        gm.blockAnimationHandler = handler.AddComponent<BlockAnimationHandler>();
        gm.blockAnimationHandler.effectAudioSource = handler.AddComponent<AudioSource>();
        // A lower speed keeps a dropped block in flight across frames, as one job test does by
        // setting it to 1.
        gm.blockAnimationHandler.moveSpeed = 3000;
        gm.blockAnimationHandler.matchEffectTime = 0.3f;
        gm.adHandler = new GameObject("AdHandler").AddComponent<AdHandler>();

        // The buttons' OnClick, as the scene wires them.
        buttons = new Dictionary<string, (GameObject button, Action click)>
        {
            ["pause"] = (gm.pauseButton, gm.Pause),
            ["restore"] = (gm.restoreButton, gm.Restore),
            ["sound"] = (gm.soundButton, gm.ChangeSoundStatus),
            ["giveup"] = (gm.gameOverButton, gm.GameOverClick),
            ["reset"] = (gm.resetButton, gm.Reset),
            ["quit"] = (gm.quitButton, gm.Quit),
            ["cancel"] = (gm.quitCancelButton, gm.QuitCancel),
        };
    }

    private static GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        return prefab;
    }

    private static GameObject Child(string name, GameObject parent)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>
    /// Reads and writes playerprefs.txt in the current directory. A screen is printed only after a
    /// line that Play accepted and that did not quit. End runs whether the loop ended by quitting
    /// or by running out of input.
    /// </summary>
    public static void Main()
    {
        Game game = new Game("playerprefs.txt");
        game.Start();
        Console.WriteLine(Commands);
        Console.WriteLine(game.Screen());
        string line;
        while (!Application.quitCalled && (line = Console.ReadLine()) != null)
        {
            if (game.Play(line))
            {
                Console.WriteLine(game.Screen());
            }
        }
        game.End();
    }

    /// <summary>
    /// The scene is loaded: Awake, then frames until the game has settled.
    /// </summary>
    public void Start()
    {
        // Awake reaches every object in the scene before any Update.
        Broadcast("Awake");
        Settle();
    }

    /// <summary>
    /// The program ends (after Application.Quit or at the end of input).
    /// </summary>
    public void End()
    {
        Broadcast("OnApplicationQuit");
    }

    /// <summary>
    /// Delivers a line's inputs, each in a frame of its own, then lets the game settle.
    /// False, with the list of commands printed, when the line is not made of commands.
    /// </summary>
    public bool Play(string line)
    {
        // The whole line is parsed before anything runs, so one unknown word, or a drop without a
        // number, rejects the line and no input from it is delivered.
        List<Action> inputs = Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (inputs == null)
        {
            Console.WriteLine(Commands);
            return false;
        }
        // Each input gets its own Update, and Frame then clears touches and keys, so each input is
        // seen in exactly one frame.
        foreach (Action input in inputs)
        {
            input();
            Frame();
            // Inputs after a quit are dropped and no settling follows; for "back quit drop 2" the
            // drop never happens.
            if (Application.quitCalled)
            {
                return false;
            }
        }
        Settle();
        return true;
    }

    private List<Action> Parse(string[] words)
    {
        List<Action> inputs = new List<Action>();
        for (int i = 0; i < words.Length; i++)
        {
            string word = words[i];
            // The column is only checked to be an integer here; a column off the board still makes
            // a touch, which then lands beside the tiles.
            if (word == "drop" && i + 1 < words.Length && int.TryParse(words[i + 1], out int column))
            {
                // column is a fresh variable for each match, so each lambda keeps its own column.
                inputs.Add(() => Touch(column));
                // Skips the number just consumed.
                i++;
            }
            else if (word == "key" || word == "back")
            {
                // The key stays held only for the frame in which this input runs.
                inputs.Add(() => Input.heldKeys.Add(word == "key" ? KeyCode.Space : KeyCode.Escape));
            }
            else if (word == "home")
            {
                // Going to the background and coming back both happen inside one frame.
                inputs.Add(() =>
                {
                    Broadcast("OnApplicationPause", true);
                    Broadcast("OnApplicationPause", false);
                });
            }
            else if (buttons.ContainsKey(word))
            {
                // The click waits for its own frame, so the button is checked as it stands then;
                // "pause sound" works because the pause frame shows the pause panel first.
                inputs.Add(() => Click(word));
            }
            else
            {
                return null;
            }
        }
        return inputs;
    }

    /// <summary>
    /// A finger lifted at the screen pixel of column C's bottom tile; columns beyond the board lie off it.
    /// </summary>
    private void Touch(int column)
    {
        // Column spacing comes from the distance between the bottom row's first two tiles, so for
        // column C the x is first.x + C * spacing. If tile 0,0 sat at x = -400 with spacing 200,
        // column 2 would give -400 + 400 + 540 = 540, the middle of the 1080-pixel screen.
        Vector3 first = TileAt(0, 0).transform.position;
        Vector3 second = TileAt(0, 1).transform.position;
        Camera camera = Camera.main;
        Vector2 pixel = new Vector2(first.x + column * (second.x - first.x) + camera.pixelWidth / 2f, first.y + camera.pixelHeight / 2f);
        // Ended is the phase of a lifted finger.
        Input.touches.Add(new Touch { phase = TouchPhase.Ended, position = pixel });
    }

    private void Click(string name)
    {
        // A button under a hidden panel counts as off screen, because activeInHierarchy is false
        // for it.
        if (buttons[name].button.activeInHierarchy)
        {
            buttons[name].click();
        }
        else
        {
            Console.WriteLine("the " + name + " button is not on screen");
        }
    }

    private void Frame()
    {
        Broadcast("Update");
        // Clearing after Update limits each touch and key to a single frame.
        Input.touches.Clear();
        Input.heldKeys.Clear();
    }

    private void Settle()
    {
        // The loop steps in float units of FrameTime, so rounding can add one frame to the count.
        for (float time = 0; time < SettleTime; time += FrameTime)
        {
            Frame();
        }
    }

    private void Broadcast(string message, object value = null)
    {
        // Each GameObject has one Transform, so this reaches each object once. SendMessage then
        // calls the named method on every component that has it, passing value as the argument
        // when one is given.
        foreach (Transform transform in UnityEngine.Object.FindObjectsOfType<Transform>())
        {
            transform.gameObject.SendMessage(message, value);
        }
    }

    private static Tile TileAt(int row, int column)
    {
        // First throws when no tile has that row and column, so Touch and Cell need the board's
        // tiles to exist.
        return UnityEngine.Object.FindObjectsOfType<Tile>().First(tile => tile.row == row && tile.column == column);
    }

    private static bool Covers(Tile tile, Block block)
    {
        // Equality is exact, so a block still moving between tiles covers none; that is why a
        // falling block reads as "." in Cell.
        return tile.transform.position.x == block.transform.position.x && tile.transform.position.y == block.transform.position.y;
    }

    /// <summary>
    /// The value of the block that stands on the tile at row, column, or ".".
    /// </summary>
    public string Cell(int row, int column)
    {
        Tile tile = TileAt(row, column);
        // If several blocks share the position, the first one found is reported.
        Block block = UnityEngine.Object.FindObjectsOfType<Block>().FirstOrDefault(candidate => Covers(tile, candidate));
        return block == null ? "." : block.value.ToString();
    }

    /// <summary>
    /// The values of the new block and of the smaller next block beside it, above the board ("-" for none).
    /// </summary>
    public string[] NewAndNext()
    {
        Tile[] tiles = UnityEngine.Object.FindObjectsOfType<Tile>();
        // Blocks that cover no tile are the ones waiting above the board.
        Block[] waiting = UnityEngine.Object.FindObjectsOfType<Block>().Where(block => !tiles.Any(tile => Covers(tile, block))).ToArray();
        // The waiting block with the smaller x scale is taken as next; this is null when none are
        // waiting.
        Block next = waiting.OrderBy(block => block.transform.localScale.x).FirstOrDefault();
        // The new block is another waiting block at the same height as next, and reads "-" if
        // there is none. When nothing is waiting the predicate never runs, so the null next is
        // never read.
        Block newBlock = waiting.FirstOrDefault(block => block != next && block.transform.position.y == next.transform.position.y);
        return new[] { newBlock, next }.Select(block => block == null ? "-" : block.value.ToString()).ToArray();
    }

    public string Screen()
    {
        GridManager gm = gridManager;
        StringBuilder screen = new StringBuilder();
        // The high score is marked when its text colour is red, which a job test expects after a
        // new best score.
        screen.AppendLine("score " + gm.scoreText.text + "   high score " + gm.highScoreText.text + (gm.highScoreText.color.Equals(Color.red) ? " (red)" : "")
            + "   level " + gm.levelText.text + "   matches " + gm.matchCountText.text + "   next level " + gm.nextLevelCountText.text);
        string[] newAndNext = NewAndNext();
        screen.AppendLine("new " + newAndNext[0] + "   next " + newAndNext[1]);
        // Rows print from the top down, so row 0 comes last, next to the column numbers.
        for (int row = gm.rows - 1; row >= 0; row--)
        {
            screen.AppendLine(row + " | " + string.Join(" ", Enumerable.Range(0, gm.columns).Select(column => Cell(row, column))));
        }
        screen.AppendLine("    " + string.Join(" ", Enumerable.Range(0, gm.columns)));
        if (gm.gameOverPanel.activeInHierarchy)
        {
            screen.AppendLine("GAME OVER   score " + gm.gameOverScoreText.text + "   high score " + gm.gameOverHighScoreText.text);
        }
        if (gm.pausePanel.activeInHierarchy)
        {
            screen.AppendLine("PAUSED   " + gm.soundButton.GetComponent<Image>().sprite.name);
        }
        if (gm.quitPanel.activeInHierarchy)
        {
            screen.AppendLine("QUIT THE GAME?");
        }
        // Only buttons that are showing in the hierarchy are listed, the same check Click makes.
        screen.Append("buttons:" + string.Concat(buttons.Where(button => button.Value.button.activeInHierarchy).Select(button => " " + button.Key)));
        return screen.ToString();
    }
}
