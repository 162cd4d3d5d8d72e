/*
 * Runs a number-drop puzzle on a grid. The player taps a tile to drop the waiting block onto the
 * top of that column's stack. Any adjacent horizontal run, or any stack resting on the bottom, of
 * at least two blocks whose values sum to a multiple of matchNumber is scored and cleared. Awake
 * lays out the board and panels from the canvas size and restores saved progress. Update then
 * steps a state machine: Start, Loaded, WaitingForInput, BlockMoving, a
 * CheckingMatches/BlockMatching loop, CheckingLeverUp, CheckingGameOver, and back to Loaded.
 * blockList is the shared board that dropping, matching, compaction, level-up shifting, game-over
 * checks and PlayerPrefs saving all read and write.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GridManager : MonoBehaviour
{
    /// <summary>
    /// GetRandomValue draws from Random.Range(minNumber, maxNumber), whose int form excludes the
    /// maximum. Each value also indexes blocks, so every value from minNumber to maxNumber - 1
    /// needs a prefab at that index.
    /// </summary>
    public int minNumber;
    public int maxNumber;
    /// <summary>
    /// A run or stack of two or more blocks matches when its sum is divisible by this. With 10,
    /// blocks 3 and 7 side by side match, while 3, 7 and 5 do not. It is used with %, so zero would
    /// throw.
    /// </summary>
    public int matchNumber;
    public int columns;
    public int rows;
    /// <summary>
    /// Matches needed for the first level-up. Each level-up lowers the requirement by one until it
    /// reaches levelUpRequiredPointMinimum.
    /// </summary>
    public int levelUpRequiredPointInitValue;
    public int levelUpRequiredPointMinimum;
    /// <summary>
    /// Replaced in objectInitialize from the canvas height before any layout reads it.
    /// </summary>
    public int blockSize;
    /// <summary>
    /// Gap placed before every cell and after the last one, both across and up.
    /// </summary>
    public float borderSpacing;
    public GameObject[] blocks;
    public Canvas canvas;
    public Text scoreText;
    public Text highScoreText;
    public Text levelText;
    public Text matchCountText;
    public Text gameOverScoreText;
    public Text gameOverHighScoreText;
    public Text nextLevelCountText;
    public GameObject gameOverPanel;
    public GameObject gamePanel;
    public GameObject tile;
    public GameObject gameOverImage;
    public GameObject gameOverHighScoreLabel;
    public GameObject gameOverScoreLabel;
    public GameObject pausePanel;
    public GameObject pauseImage;
    public GameObject restoreButton;
    public GameObject soundButton;
    public GameObject gameOverButton;
    public GameObject quitPanel;
    public GameObject quitImage;
    public GameObject quitButton;
    public GameObject quitCancelButton;
    public GameObject resetButton;
    public GameObject pauseButton;
    public Sprite soundOn;
    public Sprite soundOff;
    /// <summary>
    /// Multiplied by blockSize to give a block's localScale. The preview block then gets two thirds
    /// of that scale.
    /// </summary>
    public float BLOCK_SCALE_X_RATIO;
    public float BLOCK_SCALE_Y_RATIO;
    public BlockAnimationHandler blockAnimationHandler;
    public AdHandler adHandler;
    /// <summary>
    /// Offset from a cell's lower-left corner to its centre, used by GridToWorldPoint.
    /// </summary>
    private float halfBlockSize;
    /// <summary>
    /// Where the block to drop waits above the board. Restored blocks are also spawned here before
    /// they animate into their cells.
    /// </summary>
    private Vector2 blockStartPosition;
    /// <summary>
    /// Preview position, two block widths to the right of the drop position.
    /// </summary>
    private Vector2 nextBlockStartPosition;
    /// <summary>
    /// Lower-left corner of the game panel, which is the origin of cell (0, 0).
    /// </summary>
    private Vector2 gridBaseOffset;
    /// <summary>
    /// Board indexed [row, column], with row 0 at the bottom. It has one row more than the visible
    /// grid: index rows holds blocks pushed up by a level-up, and CheckGameOver treats any block
    /// there as game over.
    /// </summary>
    private GameObject[,] blockList;
    /// <summary>
    /// Tile objects and their Tile components, built once by GenerateTiles.
    /// </summary>
    private ArrayList tileGameObjectList;
    private ArrayList tiles;
    private List<GameObject> matchBlockList;
    /// <summary>
    /// Lines matched during the current turn, including chains. It is reset in Loaded and
    /// multiplies the score gain.
    /// </summary>
    private int comboCount;
    /// <summary>
    /// Total lines matched this game, shown in matchCountText and saved.
    /// </summary>
    private int matchCount;
    private int level;
    /// <summary>
    /// Lines matched since the last level-up. Any surplus carries over into the next level.
    /// </summary>
    private int levelUpPoint;
    private int levelUpRequiredPoint;
    private bool soundStatus;
    /// <summary>
    /// Holds the state to return to from pause or quit, and also marks where control came from.
    /// Pause or Quit makes WaitingForInput ignore one frame, and GameOver tells SaveData not to
    /// store the board.
    /// </summary>
    private State beforeState;
    /// <summary>
    /// True after a saved game was loaded, so initialize keeps the loaded counters. Loaded clears
    /// it, so a later Reset starts from fresh values.
    /// </summary>
    private bool saveDataExist;
    /// <summary>
    /// The block waiting to be dropped. nextBlock below holds the smaller preview that replaces it.
    /// </summary>
    private SingleQueue newBlock;
    private SingleQueue nextBlock;
    private Vector2 cameraSize;
    private State state;
    /// <summary>
    /// Stored in PlayerPrefs for an empty cell, or when no block is waiting.
    /// </summary>
    private static readonly int NULL_NUMBER = -1;

    /// <summary>
    /// Order matters here. objectInitialize sets blockSize, which the background size needs.
    /// SetUpBasePosition reads the resized panel, and GenerateTiles and LoadData place objects
    /// using the positions it computes. Setting Start hands control to Update.
    /// </summary>
    private void Awake()
    {
        objectInitialize();
        GenerateBackGround();
        SetUpBasePosition();
        GenerateTiles();
        GameOverPanelInitialize();
        PausePanelInitialize();
        QuitPanelInitialize();
        LoadData();
        state = State.Start;
    }

    private void objectInitialize()
    {
        newBlock = new SingleQueue();
        nextBlock = new SingleQueue();
        tileGameObjectList = new ArrayList();
        tiles = new ArrayList();
        blockList = new GameObject[rows + 1, columns];
        matchBlockList = new List<GameObject>();
        // Fits rows plus four block heights into the canvas height. The cast happens before the
        // division, so it is integer division: a 1920-high canvas with 8 rows gives 1920 / 12 =
        // 160.
        blockSize = (int)canvas.GetComponent<RectTransform>().sizeDelta.y / (rows + 4);
        halfBlockSize = blockSize / 2f;
        cameraSize = new Vector2(Camera.main.pixelWidth, Camera.main.pixelHeight);
    }

    private void GameOverPanelInitialize()
    {
        gameOverPanel.GetComponent<RectTransform>().sizeDelta = new Vector3(canvas.GetComponent<RectTransform>().sizeDelta.x, canvas.GetComponent<RectTransform>().sizeDelta.y / 2);
        gameOverPanel.transform.localPosition = new Vector3(0, 0, gamePanel.transform.localPosition.z - 1);

        resetButton.GetComponent<RectTransform>().sizeDelta = new Vector2(blockSize, blockSize);
        // The reset button sits one block below the panel's lower edge, with the same z as the
        // panel.
        resetButton.transform.localPosition = new Vector3(0, gameOverPanel.GetComponent<RectTransform>().offsetMin.y - blockSize, gamePanel.transform.localPosition.z - 1);


        float offSetTop = gameOverPanel.GetComponent<RectTransform>().offsetMax.y;
        float panelSizeHeight = gameOverPanel.GetComponent<RectTransform>().sizeDelta.y;
        gameOverImage.GetComponent<RectTransform>().sizeDelta = new Vector2(
            gameOverPanel.GetComponent<RectTransform>().sizeDelta.x,
            panelSizeHeight * 2 / 5);
        // The title sits 30 units below the panel's top. The two score rows are placed three
        // fifths and four fifths of the panel height down from offsetMax.y.
        gameOverImage.transform.localPosition = new Vector2(0, panelSizeHeight / 2 - gameOverImage.GetComponent<RectTransform>().sizeDelta.y / 2 - 30);
        gameOverHighScoreText.transform.localPosition = new Vector2(gameOverHighScoreText.transform.localPosition.x, offSetTop - panelSizeHeight * 3 / 5);
        gameOverHighScoreLabel.transform.localPosition = new Vector2(gameOverHighScoreLabel.transform.localPosition.x, offSetTop - panelSizeHeight * 3 / 5);
        gameOverScoreText.transform.localPosition = new Vector2(gameOverScoreText.transform.localPosition.x, offSetTop - panelSizeHeight * 4 / 5);
        gameOverScoreLabel.transform.localPosition = new Vector2(gameOverScoreLabel.transform.localPosition.x, offSetTop - panelSizeHeight * 4 / 5);

    }

    private void PausePanelInitialize()
    {
        pausePanel.GetComponent<RectTransform>().sizeDelta = new Vector3(canvas.GetComponent<RectTransform>().sizeDelta.x, canvas.GetComponent<RectTransform>().sizeDelta.y / 2);
        pausePanel.transform.localPosition = new Vector3(0, 0, gamePanel.transform.localPosition.z - 1);

        float panelSizeHeight = pausePanel.GetComponent<RectTransform>().sizeDelta.y;
        pauseImage.GetComponent<RectTransform>().sizeDelta = new Vector2(
            pausePanel.GetComponent<RectTransform>().sizeDelta.x,
            panelSizeHeight * 1 / 5);

        // Three square buttons, each one fifth of the panel height, stacked at +1/8, -1/8 and -3/8
        // of that height from the centre.
        restoreButton.GetComponent<RectTransform>().sizeDelta = new Vector2(panelSizeHeight * 1 / 5, panelSizeHeight * 1 / 5);
        soundButton.GetComponent<RectTransform>().sizeDelta = new Vector2(panelSizeHeight * 1 / 5, panelSizeHeight * 1 / 5);
        gameOverButton.GetComponent<RectTransform>().sizeDelta = new Vector2(panelSizeHeight * 1 / 5, panelSizeHeight * 1 / 5);

        pauseImage.transform.localPosition = new Vector2(0, panelSizeHeight / 2 - pauseImage.GetComponent<RectTransform>().sizeDelta.y / 2);
        restoreButton.transform.localPosition = new Vector2(0, panelSizeHeight * 1 / 8);
        soundButton.transform.localPosition = new Vector2(0, -panelSizeHeight * 1 / 8);
        gameOverButton.transform.localPosition = new Vector2(0, -panelSizeHeight * 3 / 8);
    }

    private void QuitPanelInitialize()
    {
        quitPanel.GetComponent<RectTransform>().sizeDelta = new Vector3(canvas.GetComponent<RectTransform>().sizeDelta.x * 2 / 3, canvas.GetComponent<RectTransform>().sizeDelta.y / 3);
        quitPanel.transform.localPosition = new Vector3(0, 0, gamePanel.transform.localPosition.z - 1);

        float panelSizeHeight = quitPanel.GetComponent<RectTransform>().sizeDelta.y;
        quitImage.GetComponent<RectTransform>().sizeDelta = new Vector2(
            quitPanel.GetComponent<RectTransform>().sizeDelta.x * 2 / 3,
            panelSizeHeight * 2 / 5);

        quitButton.GetComponent<RectTransform>().sizeDelta = new Vector2(panelSizeHeight * 1 / 3, panelSizeHeight * 1 / 3);
        quitCancelButton.GetComponent<RectTransform>().sizeDelta = new Vector2(panelSizeHeight * 1 / 3, panelSizeHeight * 1 / 3);

        quitImage.transform.localPosition = new Vector2(0, panelSizeHeight / 2 - quitImage.GetComponent<RectTransform>().sizeDelta.y * 3 / 5);
        // Quit and cancel sit side by side at fixed horizontal offsets of ±130, a fifth of the
        // panel height below centre.
        quitButton.transform.localPosition = new Vector2(-130, -panelSizeHeight * 1 / 5);
        quitCancelButton.transform.localPosition = new Vector2(130, -panelSizeHeight * 1 / 5);
    }

    /// <summary>
    /// Advances the game loop once per frame. Most states do their work once and hand over to the
    /// next state, while BlockMoving and BlockMatching wait on the animation handler before moving
    /// on.
    /// </summary>
    void Update()
    {
        switch (state)
        {
            case State.Start:
                initialize();
                state = State.Loaded;
                break;

            case State.Loaded:
                if (saveDataExist)
                {
                    // Clearing this means a later Reset, which goes back to Start, resets the
                    // counters instead of keeping the loaded ones.
                    saveDataExist = false;
                }
                // A block is supplied only when none is waiting, so a restored pair survives a
                // load. GenerateNewBlock promotes the preview, and then a fresh preview is made.
                if (newBlock.isEmpty())
                {
                    newBlock.put(GenerateNewBlock());
                    nextBlock.clear();
                    nextBlock.put(GenerateNextBlock());
                }
                // Each turn starts a new combo.
                comboCount = 0;
                state = State.WaitingForInput;
                break;

            case State.WaitingForInput:
                pauseButton.SetActive(true);
                // The first frame after leaving the pause or quit panel reads no input and only
                // clears the marker, so the touch that closed the panel is not taken as a drop.
                if (beforeState == State.Pause || beforeState == State.Quit)
                {
                    beforeState = State.WaitingForInput;
                    break;
                }

                if (Input.GetKey(KeyCode.Escape))
                {
                    QuitMenu();
                }

                // A drop is triggered when the first touch ends over a tile. The block goes to the
                // cell just above that column's top block.
                if (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Ended)
                {
                    Tile tile = SelectTileByWorldPoint(Input.GetTouch(0).position);
                    if (tile == null) break;
                    int emptyRow = CheckEmptyRow(tile.column);
                    // CheckEmptyRow returns rows for a full column, so taps on a full column are
                    // ignored.
                    if (emptyRow < rows && !newBlock.isEmpty())
                    {
                        // moveBlock records the block in blockList at once, while the animation is
                        // still playing.
                        moveBlock(newBlock.get(), emptyRow, tile.column);
                        state = State.BlockMoving;
                    }
                }
                break;

            case State.BlockMoving:
                // The drop is finished once the animation handler stops moving. Any key press cuts
                // the animation short.
                if (!blockAnimationHandler.isMoving())
                {
                    // Emptying the queue makes Loaded supply the next block.
                    newBlock.clear();
                    state = State.CheckingMatches;
                }

                if (Input.anyKey)
                {
                    blockAnimationHandler.stopMove();
                }
                break;

            case State.CheckingMatches:
                matchBlockList.Clear();
                // Besides returning the blocks to remove, CheckMatch adds this pass's matched
                // lines to the combo, match and level counters.
                matchBlockList = CheckMatch();
                if (matchBlockList != null && matchBlockList.Count > 0)
                {
                    // Only the effect starts here. Scoring and removal wait in BlockMatching until
                    // it ends.
                    MatchAnimation(matchBlockList);
                    state = State.BlockMatching;
                }
                else
                {
                    state = State.CheckingLeverUp;
                }
                break;

            case State.BlockMatching:
                // When the effect ends, the code scores with the current combo, removes the blocks
                // and compacts the columns. It then returns to CheckingMatches, so chains formed
                // by falling blocks are found. The loop ends when a pass finds nothing.
                if (!blockAnimationHandler.isDoingMatchEffect())
                {
                    ScoreCalcurate(matchBlockList);
                    CombineBlock(matchBlockList);
                    SortBlock();
                    state = State.CheckingMatches;
                }
                break;

            case State.CheckingLeverUp:
                // LevelUp shifts the board before the game-over check, so a block pushed into the
                // extra row ends the game at once.
                if (CheckLevelUp())
                {
                    LevelUp();
                }
                state = State.CheckingGameOver;
                break;

            case State.LevelUp:
                break;

            case State.CheckingGameOver:
                if (CheckGameOver())
                {
                    state = State.GameOver;
                }
                else
                {
                    state = State.Loaded;
                }
                break;

            case State.GameOver:
                // When this game is ended,The end menu screen is displayed.
                beforeState = State.GameOver;
                gameOverScoreText.text = scoreText.text;
                gameOverHighScoreText.text = highScoreText.text;
                pauseButton.SetActive(false);
                // Moving the panel and button to the end of the canvas siblings draws them over
                // the board.
                gameOverPanel.transform.SetAsLastSibling();
                resetButton.transform.SetAsLastSibling();
                gameOverPanel.SetActive(true);
                resetButton.SetActive(true);
                // In this state, Escape opens the quit menu only on Android.
                if (Application.platform == RuntimePlatform.Android &&
                    Input.GetKey(KeyCode.Escape))
                {
                    QuitMenu();
                }

                break;

            case State.Pause:
                // The panel stays shown every frame until Restore or GameOverClick changes the
                // state.
                pauseButton.SetActive(false);
                pausePanel.transform.SetAsLastSibling();
                pausePanel.SetActive(true);
                break;

            case State.Quit:
                // The reset button is hidden behind the quit panel. If quit is cancelled back to
                // GameOver, that state shows it again.
                pauseButton.SetActive(false);
                resetButton.SetActive(false);
                quitPanel.SetActive(true);
                quitPanel.transform.SetAsLastSibling();
                break;

            case State.Ad:
                break;
            default:
                break;
        }
    }

    private void QuitMenu()
    {
        // Remembers the current state so QuitCancel can return to it.
        beforeState = state;
        state = State.Quit;
    }

    public void Quit()
    {
        Application.Quit();
    }

    public void QuitCancel()
    {
        // Returns to the state that was active when the quit menu opened. Marking Quit makes
        // WaitingForInput skip the next frame's input.
        state = beforeState;
        beforeState = State.Quit;
        quitPanel.SetActive(false);
    }

    private void OnApplicationQuit()
    {
        SaveData();
    }

    private void OnApplicationPause(bool pauseStatus)
    {
        // Saves only when the app is paused (pauseStatus true), not when it resumes.
        if (pauseStatus)
        {
            SaveData();
        }
    }

    private void SaveData()
    {
        // The high score and sound setting are always stored, and the high score is read back from
        // its label text. The rest of the game is stored only when the game is not over, and
        // saveDataExist tells LoadData which case applies.
        PlayerPrefs.SetInt("HighScore", int.Parse(highScoreText.text));
        PlayerPrefs.SetInt("SoundStatus", Convert.ToInt32(soundStatus));
        if (beforeState == State.GameOver)
        {
            PlayerPrefs.SetInt("saveDataExist", Convert.ToInt32(false));
        }
        else
        {
            PlayerPrefs.SetInt("saveDataExist", Convert.ToInt32(true));
            PlayerPrefs.SetInt("matchCount", matchCount);
            PlayerPrefs.SetInt("level", level);
            PlayerPrefs.SetInt("levelUpPoint", levelUpPoint);
            PlayerPrefs.SetInt("levelUpRequiredPoint", levelUpRequiredPoint);
            PlayerPrefs.SetInt("score", Convert.ToInt32(scoreText.text));
            // The level key is written a second time here, from the label text, and this later
            // value is the one stored.
            PlayerPrefs.SetInt("level", Convert.ToInt32(levelText.text));


            // Each visible cell is stored under a "row-col" key such as "2-3", holding the block
            // value or NULL_NUMBER. The extra overflow row is not stored.
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    if (blockList[row, col] != null)
                    {
                        PlayerPrefs.SetInt(row + "-" + col, blockList[row, col].GetComponent<Block>().value);
                    }
                    else
                    {
                        PlayerPrefs.SetInt(row + "-" + col, NULL_NUMBER);
                    }
                }
            }
            // If no block is waiting, NULL_NUMBER is stored.
            PlayerPrefs.SetInt("newBlock", newBlock.isEmpty() ? NULL_NUMBER : newBlock.get().GetComponent<Block>().value);
            PlayerPrefs.SetInt("nextBlock", nextBlock.get().GetComponent<Block>().value);
        }
        PlayerPrefs.Save();
    }

    private void LoadData()
    {
        // Runs from Awake after layout. Settings are always restored, and the game in progress is
        // restored only when saveDataExist was stored as true.
        highScoreText.text = PlayerPrefs.GetInt("HighScore", 0).ToString();
        soundStatus = Convert.ToBoolean(PlayerPrefs.GetInt("SoundStatus", 1));
        // Sound off mutes effects by setting the volume to 0.
        this.blockAnimationHandler.effectAudioSource.volume = soundStatus ? 1 : 0;
        soundButton.GetComponent<Image>().sprite = GetSoundSprite(soundStatus);
        saveDataExist = Convert.ToBoolean(PlayerPrefs.GetInt("saveDataExist", 0));
        if (!saveDataExist) return;


        matchCount = PlayerPrefs.GetInt("matchCount", 0);
        level = PlayerPrefs.GetInt("level", 1);
        levelUpPoint = PlayerPrefs.GetInt("levelUpPoint", 0);
        levelUpRequiredPoint = PlayerPrefs.GetInt("levelUpRequiredPoint", levelUpRequiredPointInitValue);
        scoreText.text = PlayerPrefs.GetInt("score", 0).ToString();
        // A restored score at or above the high score replaces it and turns the label red, the
        // same way ScoreCalcurate does during play.
        if (int.Parse(highScoreText.text) <= int.Parse(scoreText.text))
        {
            highScoreText.text = scoreText.text;
            highScoreText.color = Color.red;
        }

        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < columns; col++)
            {

                // Each stored cell that holds a value spawns a block at the drop position.
                // moveBlock then animates it into its cell and records it in blockList.
                if (PlayerPrefs.GetInt(row + "-" + col, NULL_NUMBER) != NULL_NUMBER)
                {
                    GameObject blockButton = GenerateBlock(blockStartPosition, PlayerPrefs.GetInt(row + "-" + col));
                    moveBlock(blockButton, row, col);
                }
            }
        }

        if (PlayerPrefs.GetInt("newBlock", NULL_NUMBER) != NULL_NUMBER)
        {
            newBlock.clear();
            newBlock.put(GenerateBlock(blockStartPosition, PlayerPrefs.GetInt("newBlock")));
        }
        if (PlayerPrefs.GetInt("nextBlock", NULL_NUMBER) != NULL_NUMBER)
        {
            nextBlock.clear();

            GameObject NextBlockButton = GenerateBlock(nextBlockStartPosition, PlayerPrefs.GetInt("nextBlock"));
            // The preview is shrunk to two thirds, matching GenerateNextBlock.
            NextBlockButton.transform.localScale = NextBlockButton.transform.localScale * 2 / 3;
            nextBlock.put(NextBlockButton);
        }

    }

    /// <summary>
    /// Initial setting
    /// </summary>
    private void initialize()
    {
        // Hides the end and pause panels. Counters are reset only for a fresh game, and the labels
        // are refreshed either way.
        gameOverPanel.SetActive(false);
        resetButton.SetActive(false);
        pausePanel.SetActive(false);
        pauseButton.SetActive(true);
        if (!saveDataExist)
        {
            initializeGameObjet();
        }
        matchCountText.text = matchCount.ToString();
        levelText.text = level.ToString();
        gameOverScoreText.text = 0.ToString();
        gameOverHighScoreText.text = 0.ToString();
        // Shows the matches still needed for the next level: a requirement of 5 with 3 points
        // shows 2.
        nextLevelCountText.text = (levelUpRequiredPoint - levelUpPoint).ToString();

        // Restore treats a pause taken from Start specially.
        beforeState = State.Start;
    }

    private void initializeGameObjet()
    {

        // Resets counters and score for a new game. The high score value stays, and only its red
        // highlight is cleared.
        matchCount = 0;
        level = 1;
        levelUpPoint = 0;
        levelUpRequiredPoint = levelUpRequiredPointInitValue;
        scoreText.text = 0.ToString();
        highScoreText.color = Color.white;
    }
    #region FieldGeneration

    private void GenerateBackGround()
    {
        // Sizes the game panel to hold the grid with spacing before every cell and after the last.
        // Five columns of 160 with spacing 10 give 5*160 + 6*10 = 860 wide.
        float panelWidth = columns * blockSize + (columns + 1) * borderSpacing;
        float panelHeight = rows * blockSize + (rows + 1) * borderSpacing;
        gamePanel.GetComponent<RectTransform>().sizeDelta = new Vector2(panelWidth, panelHeight);
        // Moves the panel down. Every term is an integer, so with 8 rows and blockSize 160 the
        // result is (8/2 - 2) * 160 * -1 / 2 = -160.
        gamePanel.transform.localPosition = new Vector2(0, (rows / 2 - 2) * blockSize * -1 / 2);
    }

    private void SetUpBasePosition()
    {
        float baseX = gamePanel.transform.localPosition.x;
        // The drop position sits above the panel's top edge by half a block plus 20. blockSize / 2
        // is integer division.
        float baseY = gamePanel.transform.GetComponent<RectTransform>().offsetMax.y + blockSize / 2 + 20;
        blockStartPosition = new Vector2(baseX, baseY);
        nextBlockStartPosition = new Vector2(blockStartPosition.x + blockSize * 2, blockStartPosition.y);
        gridBaseOffset = gamePanel.transform.GetComponent<RectTransform>().offsetMin;

    }

    private Vector2 GridToWorldPoint(int row, int col)
    {
        // Returns a cell's centre, used as a local position under the canvas, with row 0 at the
        // bottom. With offset (-430, -590), blockSize 160 and spacing 10, cell (row 2, col 1)
        // lands at x = -430 + 160 + 20 + 80 = -170 and y = -590 + 320 + 30 + 80 = -160.
        float posY = gridBaseOffset.y + (row * blockSize + (row + 1) * borderSpacing) + halfBlockSize;
        float posX = gridBaseOffset.x + (col * blockSize + (col + 1) * borderSpacing) + halfBlockSize;
        return new Vector2(posX, posY);
    }


    /// <summary>
    /// Tile's prefab is used to generate tiles.
    /// </summary>
    private void GenerateTiles()
    {
        // Makes one tile per visible cell, row by row. Each Tile learns its row and column, and
        // its BoxCollider2D is sized to the cell so the touch raycast can hit it.
        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < columns; col++)
            {
                GameObject tileObject = SimplePool.Spawn(tile, GridToWorldPoint(row, col), this.transform.rotation);
                tileObject.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(blockSize, blockSize);
                // SetParent with worldPositionStays false keeps the spawned coordinates as local
                // ones under the canvas.
                tileObject.transform.SetParent(canvas.transform, false);
                tileObject.transform.localPosition = new Vector3(tileObject.transform.localPosition.x, tileObject.transform.localPosition.y, 1);
                tileGameObjectList.Add(tileObject);

                Tile tileInstance = tileObject.transform.GetComponent<Tile>();
                tileInstance.initialize(row, col);
                tiles.Add(tileInstance);
                tileObject.GetComponent<BoxCollider2D>().size = new Vector2(blockSize, blockSize);
            }
        }
    }


    #endregion FieldGeneration

    #region BlockGeneration

    /// <summary>
    /// The prefab's block will be used. The block will be placed in an absolutely position.
    /// </summary>
    /// <param name="position"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    private GameObject GenerateBlock(Vector2 position, int value)
    {
        // The value picks the prefab by index in blocks, so it must be a valid index there.
        GameObject blockButton = SimplePool.Spawn(blocks[value], position, this.transform.rotation);
        blockButton.transform.localPosition = position;
        blockButton.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(blockSize, blockSize);
        // Scale comes from blockSize times the ratio fields, independent of the prefab's own
        // scale.
        blockButton.transform.localScale = new Vector2(blockSize * BLOCK_SCALE_X_RATIO, blockSize * BLOCK_SCALE_Y_RATIO);
        blockButton.transform.SetParent(canvas.transform, false);

        return blockButton;
    }

    /**
     * Retrieve your new block from the block queue.
     * At this time, return your next block to the initial location.
    **/
    private GameObject GenerateNewBlock()
    {
        // With no preview yet, as on the first turn of a fresh game, a random block is made
        // directly. Otherwise the preview block is moved to the drop position and restored to full
        // scale.
        if (nextBlock.isEmpty())
        {
            return GenerateBlock(blockStartPosition, GetRandomValue());
        }

        GameObject blockButton = nextBlock.get();
        blockButton.transform.localPosition = blockStartPosition;
        blockButton.transform.localScale = new Vector2(blockSize * BLOCK_SCALE_X_RATIO, blockSize * BLOCK_SCALE_Y_RATIO);
        return blockButton;
    }

    /**
     * The next block should be generated. It is smaller than a new block.
     * Because of the block size, I generated a new block and applied a new block.
    **/
    private GameObject GenerateNextBlock()
    {
        GameObject blockButton = GenerateBlock(nextBlockStartPosition, GetRandomValue());
        // The preview is two thirds of a normal block's scale.
        blockButton.transform.localScale = blockButton.transform.localScale * 2 / 3;
        return blockButton;
    }

    private int GetRandomValue()
    {
        // The int form of Random.Range excludes the maximum: minNumber 1 and maxNumber 10 give
        // values 1 to 9.
        return UnityEngine.Random.Range(minNumber, maxNumber);
    }

    #endregion BlockGeneration

    #region Move block
    /// <summary>
    /// Use a raycast to get objects at a location.
    /// </summary>
    /// <param name="mousePosition"></param>
    /// <returns></returns>
    private Tile SelectTileByWorldPoint(Vector2 mousePosition)
    {
        // Casts a ray from the touch's screen position and accepts only a hit on an object that
        // has a Tile component. Anything else gives null.
        Ray ray = Camera.main.ScreenPointToRay(mousePosition);
        RaycastHit2D hit = Physics2D.GetRayIntersection(ray, Mathf.Infinity);

        if (hit && hit.collider.gameObject.GetComponent<Tile>() != null)
        {
            return hit.collider.gameObject.GetComponent<Tile>();
        }
        return null;
    }

    /// <summary>
    /// In a column, find the nearest empty space from the bottom.
    /// </summary>
    /// <param name="column"></param>
    /// <returns></returns>
    private int CheckEmptyRow(int column)
    {
        // Scans down from the top row to the first occupied cell and returns the row above it. An
        // empty column gives 0 and a full one gives rows. With blocks in rows 0 to 2, the scan
        // stops at 2 and returns 3.
        int rowIndex = this.rows - 1;

        for (; rowIndex >= 0; rowIndex--)
        {
            if (blockList[rowIndex, column] != null)
            {
                break;
            }
        }

        return rowIndex + 1;
    }

    /// <summary>
    /// Move the block to the corresponding location.
    /// </summary>
    /// <param name="blockButton"></param>
    /// <param name="row"></param>
    /// <param name="column"></param>
    private void moveBlock(GameObject blockButton, int row, int column)
    {
        // The block keeps its own cell so CombineBlock can clear it later. blockList is updated at
        // once, while the animation handler moves the object.
        blockButton.transform.GetComponent<Block>().row = row;
        blockButton.transform.GetComponent<Block>().col = column;
        blockAnimationHandler.move(blockButton, GridToWorldPoint(row, column));
        blockList[row, column] = blockButton;
    }

    #endregion Move Block

    #region  confirm match Blocks

    /// <summary>
    /// Check for matching blocks by line and by column and return the block array to be removed.
    /// </summary>
    /// <returns></returns>
    private List<GameObject> CheckMatch()
    {
        // Collects every matching row and column. A block on both a matching row and a matching
        // column appears only once in the result.
        List<GameObject> resultBlockList = new List<GameObject>();

        // This local counts the lines matched in this pass. It shadows the field of the same name,
        // which is updated below.
        int matchCount = 0;
        for (int row = 0; row < rows; row++)
        {
            List<GameObject> tempList = CheckRowMatch(row);
            if (tempList != null && tempList.Count > 0)
            {
                resultBlockList.AddRange(tempList);
                matchCount++;
            }
        }

        for (int col = 0; col < columns; col++)
        {
            List<GameObject> tempList = CheckColumnMatch(col);
            if (tempList != null && tempList.Count > 0)
            {
                resultBlockList.AddRange(tempList);
                matchCount++;
            }
        }
        // Each matched line counts once toward the combo, the total matches and level progress:
        // two rows and one column add 3.
        comboCount += matchCount;
        this.matchCount += matchCount;
        levelUpPoint += matchCount;
        return RemoveDuplicateValue(resultBlockList);
    }

    /// <summary>
    /// When placed in a line, it gets the length of the block and checks the array elements enough to add up to matchNumber.
    /// </summary>
    /// <param name="row"></param>
    /// <returns></returns>
    private List<GameObject> CheckRowMatch(int row)
    {
        // Walks the row left to right, summing the current run of adjacent blocks since the last
        // gap. A run matches only when it has at least two blocks, ends at the edge or a gap, and
        // its whole sum is divisible by matchNumber. Only the first such run in a row is returned.
        // With matchNumber 10, 3 and 7 before a gap match; 3, 7, 5 reach 10 mid-run, but the run
        // ends at 15, so nothing matches.
        List<GameObject> resultBlockList = new List<GameObject>();
        int currentColumn = 0;
        int valueSum = 0;
        int startCol = 0;
        int count = 0;

        for (; currentColumn < columns; currentColumn++)
        {
            if (blockList[row, currentColumn] == null)
            {
                // A gap resets the run, and the next run starts after it.
                valueSum = 0;
                count = 0;
                startCol = currentColumn + 1;
            }
            else
            {
                valueSum += blockList[row, currentColumn].GetComponent<Block>().value;
                count++;

                // A lone block never matches, even when its own value is divisible.
                if (count == 1)
                {

                }
                else if (valueSum % matchNumber == 0)
                {
                    // A divisible sum counts only when the run stops here.
                    if (currentColumn + 1 == columns || blockList[row, currentColumn + 1] == null)
                    {
                        for (int matchIndex = startCol; matchIndex <= currentColumn; matchIndex++)
                        {
                            resultBlockList.Add(blockList[row, matchIndex]);
                        }
                        break;
                    }
                }
            }

        }

        return resultBlockList;
    }

    /// <summary>
    ///  When placed in a column, it receives the block length and checks the array elements enough to add up to matchNumber.
    /// </summary>
    /// <param name="col"></param>
    /// <returns></returns>
    private List<GameObject> CheckColumnMatch(int col)
    {
        // Sums the column upward from row 0 and returns null at the first empty cell reached
        // before a match, so only a stack resting on the bottom can match. The whole stack matches
        // when it has at least two blocks and its total is divisible by matchNumber. For example,
        // 4 and 6 under an empty cell match, while 4, 6, 5 do not.
        List<GameObject> resultBlockList = new List<GameObject>();
        int currentRow = 0;
        int valueSum = 0;

        for (; currentRow < rows; currentRow++)
        {
            if (blockList[currentRow, col] == null)
            {
                return null;
            }
            valueSum += blockList[currentRow, col].GetComponent<Block>().value;

            if (currentRow == 0)
            {
            }
            else if (valueSum % matchNumber == 0)
            {
                if (currentRow + 1 == rows || blockList[currentRow + 1, col] == null)
                {
                    for (int matchIndex = 0; matchIndex <= currentRow; matchIndex++)
                    {
                        resultBlockList.Add(blockList[matchIndex, col]);
                    }
                    break;
                }
            }

        }

        return resultBlockList;
    }

    /// <summary>
    /// Receives a matching block and calculate the score.
    /// </summary>
    /// <param name="matchBlockList"></param>
    private void ScoreCalcurate(List<GameObject> matchBlockList)
    {
        // Adds the matched blocks' value total times comboCount to the score. comboCount already
        // includes this pass. A first-pass line of 3 and 7 gains 10, and a chained second line of
        // 4 and 6 gains 10 × 2 = 20.
        int blockValue = 0;
        foreach (GameObject blockObject in matchBlockList)
        {
            blockValue += blockObject.GetComponent<Block>().value;
        }

        //Score calculation formula
        scoreText.text = (int.Parse(scoreText.text) + blockValue * comboCount).ToString();
        matchCountText.text = matchCount.ToString();
        levelText.text = level.ToString();

        // Reaching or passing the high score replaces it and turns it red.
        if (int.Parse(highScoreText.text) <= int.Parse(scoreText.text))
        {
            highScoreText.text = scoreText.text;
            highScoreText.color = Color.red;
        }
        nextLevelCountText.text = (levelUpRequiredPoint - levelUpPoint).ToString();
    }

    #endregion confirm match Blocks

    #region destroy Block

    private void CombineBlock(List<GameObject> matchBlockList)
    {
        // Empties each matched cell, using the row and column stored on the block, and returns the
        // object to the pool. SortBlock closes the gaps afterwards.
        foreach (GameObject blockObject in matchBlockList)
        {
            blockList[blockObject.GetComponent<Block>().row, blockObject.GetComponent<Block>().col] = null;
            SimplePool.Despawn(blockObject);
        }
    }


    private void MatchAnimation(List<GameObject> matchBlockList)
    {
        blockAnimationHandler.matchAnimation(matchBlockList);
    }

    #endregion destroy Block

    #region Block Push
    /// <summary>
    /// Push the block down one space in each column.
    /// </summary>
    private void SortBlock()
    {
        // After this, each column is packed from row 0, which CheckColumnMatch relies on.
        for (int col = 0; col < columns; col++)
        {
            SortBlockRow(col);
        }
    }

    /// <summary>
    /// Change the position of the block.
    /// </summary>
    /// <param name="col"></param>
    private void SortBlockRow(int col)
    {
        // For each empty cell, every block above it is moved down in order into the next free row,
        // starting at that cell. Column A, empty, B, empty, C becomes A, B, C: at row 1, B goes to
        // 1 and C goes to 2. Moves snap into place with no animation.
        for (int row = 0; row < rows; row++)
        {
            if (blockList[row, col] == null)
            {
                int downIndex = row;
                for (int moveIndex = row + 1; moveIndex < rows; moveIndex++)
                {
                    if (blockList[moveIndex, col] == null)
                    {
                        continue;
                    }
                    BlockPositionChange(moveIndex, col, downIndex, col);
                    downIndex++;
                }
            }
        }
    }

    /// <summary>
    /// Change the block's column and row and the position of the block.
    /// The logic is a bit tricky, let me talk about it.
    /// The original block and a block to move are changed as numbered blocks.
    /// As for the type, the blocks are stored in the block array, but they are only changed.
    /// </summary>
    /// <param name="origRow"></param>
    /// <param name="origCol"></param>
    /// <param name="destRow"></param>
    /// <param name="destCol"></param>
    private void BlockPositionChange(int origRow, int origCol, int destRow, int destCol)
    {
        // Updates the block's stored cell and snaps its position, then moves it in blockList and
        // clears the old cell. The destination is overwritten, so callers pass an empty one.
        blockList[origRow, origCol].transform.GetComponent<Block>().row = destRow;
        blockList[origRow, origCol].transform.GetComponent<Block>().col = destCol;
        blockList[origRow, origCol].transform.localPosition = GridToWorldPoint(destRow, destCol);
        blockList[destRow, destCol] = blockList[origRow, origCol];
        blockList[origRow, origCol] = null;
    }
    #endregion Block Push

    #region Level up
    /// <summary>
    /// When the condition of level up is satisfied, LevelUp is performed.
    /// </summary>
    private bool CheckLevelUp()
    {
        // The level change itself happens here, and the caller then moves the board.
        if (levelUpPoint >= levelUpRequiredPoint)
        {
            ChangeLevelPoint();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Raise the level and reduce the points required for the next level.
    /// </summary>
    private void ChangeLevelPoint()
    {
        // Surplus points carry over, and the requirement drops by one per level until it reaches
        // the minimum. A requirement of 5 with 7 points gives one more level, 2 points and a
        // requirement of 4. Only one level is gained per call.
        level += 1;
        levelUpPoint = levelUpPoint - levelUpRequiredPoint;

        if (levelUpRequiredPoint > this.levelUpRequiredPointMinimum)
        {
            levelUpRequiredPoint -= 1;
        }
    }

    /// <summary>
    /// Up level is up, move down the existing block, Create a new block on the first line,
    /// Check if a matching block is created on a new block.
    /// </summary>
    private void LevelUp()
    {
        // The board is shifted before the new row fills row 0. The new row is then rerolled until
        // it forms no match, since the state machine goes from here to the game-over check without
        // another match pass.
        CurrentBlockMove();
        LevelUpBlockGeneration();
        LevelUpBlockMatchCheck();

        //Updated level and sentence
        levelText.text = level.ToString();
        nextLevelCountText.text = (levelUpRequiredPoint - levelUpPoint).ToString();

    }

    /// <summary>
    /// Move all blocks downwards by one.
    /// </summary>
    private void CurrentBlockMove()
    {
        // Raises every block one row, starting from the top so each target cell is already
        // vacated. Blocks in the top visible row move into the extra row, which CheckGameOver then
        // reports.
        for (int row = this.rows - 1; row >= 0; row--)
        {
            for (int col = 0; col < columns; col++)
            {
                if (blockList[row, col] != null)
                {
                    BlockPositionChange(row, col, row + 1, col);
                }
            }
        }
    }

    /// <summary>
    /// Create a new block in blockList[0].
    /// </summary>
    private void LevelUpBlockGeneration()
    {
        // Fills the freed bottom row with random blocks, placed directly without animation.
        for (int col = 0; col < columns; col++)
        {
            int blockValue = GetRandomValue();
            GameObject blockObject = GenerateBlock(GridToWorldPoint(0, col), blockValue);
            blockObject.GetComponent<Block>().initialize(0, col);
            blockList[0, col] = blockObject;
        }
    }

    /// <summary>
    /// Check for match blocks on newly created blocks. If there is a matching block,
    /// Keep the number of columns where blocks overlap, perform a random number creation according to the number of columns,
    /// Recheck for matching blocks and repeat.
    /// </summary>
    private void LevelUpBlockMatchCheck()
    {
        // Repeats until neither row 0 nor any column matches. Row 0 is full, so it matches only
        // when the whole row's sum is divisible by matchNumber. A column match rerolls the bottom
        // block of the first matching column. A row-only match leaves matchColumn at 0, so column
        // 0 is rerolled.
        bool match;
        do
        {
            match = false;
            int matchColumn = 0;
            List<GameObject> tempList = CheckRowMatch(0);
            if (tempList != null && tempList.Count > 0)
            {
                match = true;
            }

            for (int col = 0; col < columns; col++)
            {
                tempList = CheckColumnMatch(col);
                if (tempList != null && tempList.Count > 0)
                {
                    match = true;
                    matchColumn = col;
                    break;
                }
            }
            if (match)
            {
                int blockValue = GetRandomValue();
                // The old block goes back to the pool before its replacement takes the cell.
                SimplePool.Despawn(blockList[0, matchColumn]);
                GameObject blockObject = GenerateBlock(GridToWorldPoint(0, matchColumn), blockValue);
                blockObject.GetComponent<Block>().initialize(0, matchColumn);
                blockList[0, matchColumn] = blockObject;
            }
        } while (match);
    }
    #endregion Level up

    #region GameOver

    private bool CheckGameOver()
    {
        // The game is over when any block sits in the extra row, or when every top-row cell is
        // filled, leaving no column to drop into.
        for (int col = 0; col < columns; col++)
        {
            if (blockList[rows, col] != null)
            { // If there are blocks outside. (GameOver)
                return true;
            }
        }

        for (int col = 0; col < columns; col++)
        {
            if (blockList[rows - 1, col] == null)
            { // At least one space at the top is empty.
                return false;
            }
        }

        return true;
    }
    #endregion

    #region GameButton
    public void Reset()
    {
        // Clears the board, including the extra row, and returns the waiting block to the pool. It
        // then calls the ad handler and restarts from Start. The preview block is kept, so Loaded
        // promotes it to the first block of the new game.
        for (int row = 0; row < rows + 1; row++)
        {
            for (int col = 0; col < columns; col++)
            {
                if (blockList[row, col] != null)
                {
                    SimplePool.Despawn(blockList[row, col]);
                    blockList[row, col] = null;
                }
            }
        }

        matchBlockList.Clear();

        if (newBlock != null && !newBlock.isEmpty())
        {
            SimplePool.Despawn(newBlock.get());
            newBlock.clear();
        }

        adHandler.ShowFullAd();
        state = State.Start;
    }

    public void Pause()
    {
        // Remembers the current state so Restore can return to it.
        beforeState = state;
        state = State.Pause;
    }

    public void Restore()
    {
        pausePanel.SetActive(false);
        pauseButton.SetActive(true);

        // A pause taken while in Start resumes at WaitingForInput; otherwise the saved state
        // resumes. Marking Pause makes WaitingForInput skip one frame of input.
        if (beforeState != State.Start)
        {
            state = beforeState;
        }
        else
        {
            state = State.WaitingForInput;
        }
        beforeState = State.Pause;
    }

    public void ChangeSoundStatus()
    {
        if (soundStatus)
        {
            soundStatus = false;
        }
        else
        {
            soundStatus = true;
        }
        // Effect volume is 1 for sound on and 0 for off, and the button sprite follows the
        // setting.
        this.blockAnimationHandler.effectAudioSource.volume = soundStatus ? 1 : 0;
        soundButton.GetComponent<Image>().sprite = GetSoundSprite(soundStatus);
    }

    private Sprite GetSoundSprite(bool soundStatus)
    {
        return soundStatus ? soundOn : soundOff;
    }

    public void GameOverClick()
    {
        // Ends the game from the pause panel. The GameOver state then shows the results and stops
        // the board from being saved.
        pausePanel.SetActive(false);
        this.state = State.GameOver;
    }
    #endregion GameButton

    #region helper
    /// <summary>
    /// Keeps the first occurrence of each item, in order, using reference equality for game
    /// objects.
    /// </summary>
    private List<T> RemoveDuplicateValue<T>(List<T> resultBlockList)
    {
        var distinctList = new List<T>();
        foreach (var block in resultBlockList)
        {
            if (distinctList.Contains(block)) continue;
            distinctList.Add(block);
        }
        return distinctList;
    }
    #endregion helper

    /// <summary>
    /// Stages of the game loop handled in Update. Pause and Quit are entered from button or key
    /// handlers and left through Restore or QuitCancel. GameOver is left through Reset.
    /// </summary>
    private enum State
    {
        Start,
        Loaded,
        WaitingForInput,
        BlockMoving,
        CheckingMatches,
        BlockMatching,
        CheckingLeverUp,
        LevelUp,
        CheckingGameOver,
        GameOver,
        Pause,
        Quit,
        Ad
    }
}
