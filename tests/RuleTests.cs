/*
 * Checks the matching, levelling and game-over rules on small saved boards, each built by
 * Scene.Drop and read back with Row or Cell. matchNumber is 10 unless a test changes it.
 */
using Xunit;
using static Scene;

// The rules that the jobs rest on.
public class RuleTests
{
    [Fact]
    public void ARowLineIsAWholeUnbrokenRunOfTwoOrMoreBlocks()
    {
        // 4 and 6 side by side make 10 and clear. 3 and 7 with a gap between them stay. 3, 7 and 1
        // make 11 and stay, although 3 + 7 alone is 10. A lone 5 does not clear even when
        // matchNumber is 5.
        Assert.Equal(".....", Row(Drop("4", 6, 1), 0));
        Assert.Equal("3.7..", Row(Drop("3", 7, 2), 0));
        Assert.Equal("371..", Row(Drop("37", 1, 2), 0));
        Assert.Equal("5....", Row(Drop(".", 5, 0, "", gm => gm.matchNumber = 5), 0));
    }

    [Fact]
    public void AColumnLineIsTheWholeStackFromRowZero()
    {
        // 1 + 3 + 7 = 11 stays, though the top two make 10; 3 + 7 + 1 = 11 also stays.
        Assert.Equal("7", Drop("1/3", 7, 0).Cell(2, 0));
        Assert.Equal("1", Drop("3/7", 1, 0).Cell(2, 0));
    }

    [Fact]
    public void AChainRaisesTheComboAndTheBlocksAboveFallIntoEveryGap()
    {
        Game game = Drop("..111/..371/..461/..1", 7, 4);

        // Three matches score 70, more than three times 10.
        Assert.Equal("70", game.gridManager.scoreText.text);
        Assert.Equal("3", game.gridManager.matchCountText.text);
        Assert.Equal("..11.", Row(game, 0));
        Assert.Equal("..1..", Row(game, 1));
        Assert.Equal(".....", Row(game, 2));
    }

    [Fact]
    public void ALevelUpRowFormsNoLine()
    {
        // With minNumber 5 and maxNumber 7, the row pushed in at the bottom must not form a line
        // itself.
        Game game = Drop("15555/3", 7, 1, "levelUpPoint=9", gm =>
        {
            gm.minNumber = 5;
            gm.maxNumber = 7;
        });

        Assert.Equal("56666", Row(game, 0));
        Assert.Equal("15555", Row(game, 1));
    }

    [Fact]
    public void TheRequiredMatchCountStopsAtItsMinimum()
    {
        // levelUpRequiredPoint is saved at 5, the minimum, and stays at 5 after the level up.
        Game game = Drop("..3", 7, 2, "levelUpPoint=4\nlevelUpRequiredPoint=5");

        Assert.Equal("2", game.gridManager.levelText.text);
        Assert.Equal("5", game.gridManager.nextLevelCountText.text);
    }

    [Fact]
    public void ABlockPushedAboveTheTopRowEndsTheGame()
    {
        // Column 0 is already seven high, so the level-up push lifts it past the top.
        Game game = Drop("1...3/1/1/1/1/1/1", 7, 4, "levelUpPoint=9");

        Assert.True(game.gridManager.gameOverPanel.activeInHierarchy);
    }

    [Fact]
    public void AFullColumnIsNoGameOverAndTouchesOnItOrOffTheBoardDoNothing()
    {
        Game game = Drop("1/1/1/1/1/1/1", 2, 1);
        Assert.False(game.gridManager.gameOverPanel.activeInHierarchy);
        string[] waiting = game.NewAndNext();

        // Column 0 is full, and columns 5 and -1 lie off the board.
        game.Play("drop 0 drop 5 drop -1");

        Assert.Equal(waiting, game.NewAndNext());
        Assert.Equal("12...", Row(game, 0));
    }

    [Fact]
    public void AFinishedGameIsNotResumed()
    {
        string prefs = Prefs(Saved("..3", 1));
        Game game = Start(prefs);
        // Giving up finishes the saved game, so the next start is fresh.
        game.Play("pause giveup");
        game.End();

        Game next = Start(prefs);

        Assert.Equal(".....", Row(next, 0));
        Assert.True(next.gridManager.pauseButton.activeInHierarchy);
    }
}
