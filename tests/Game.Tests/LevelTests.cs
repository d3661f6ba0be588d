/*
 * Plays the bundled song, Sunrise, through the PlayerTest helpers and checks loading, note travel
 * and scoring, how the stick turns the shield, the combo multiplier, the finish screen and the
 * rank bands. Most tests start from PlayBundledSong and read the Level it returns. Several reach
 * Level's private fields and OnLevelFinish by reflection, so those names must match what Level
 * declares.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class LevelTests : PlayerTest
{
    [Fact]
    public void BundledSongLoadsBehindTheLoadingScreenAndStartsAfterItsDelay()
    {
        OpenMusicListOffline();
        Do("click ClickOnMusicButton", "click ClickOnMusicPlayButton");
        WaitForScreen("uiSongName = \"- Sunrise -\"");
        WaitFor(() => Level.GetInstance() != null && !Screen().Contains("uiSongName"));
        Assert.False(Object.FindObjectOfType<LoadingLevelScreen>().starParticles.gameObject.activeSelf, "the stars go with the screen");
        AudioSource source = Level.GetInstance().source;
        Assert.Equal("Sunrise", source.clip.name);
        Assert.Equal(0f, source.time);
        Do("wait 5.5");
        Assert.True(source.isPlaying);
        // Playing by the end of the 5.5 s wait, with the clip at 0.1 to 1 s, puts the start 4.5 to
        // 5.4 s after the wait began.
        Assert.InRange(source.time, 0.1f, 1f);
    }

    [Fact]
    public void NotesComeFromTheirSidesAndOnlyTheirColourScores()
    {
        Level level = PlayBundledSong();
        Do("stick 0 1");
        WaitFor(() => Object.FindObjectOfType<NodePointVisual>() != null);
        Transform note = Object.FindObjectOfType<NodePointVisual>().transform;
        Vector3 fromCore = note.position - level.nodePointCentralCore.position;
        // Stick up (0, 1) selects yellow, whose note appears straight above the central core.
        Assert.True(fromCore.y > 0.75f && System.Math.Abs(fromCore.x) < 0.01f, "the yellow note comes from above, at the spawn distance");
        // With yellow held, one note scores by 1.1 s, and a later note has reset the combo to 0 by
        // 1.6 s.
        WaitFor(() => level.source.time > 1.1f);
        Assert.Contains("uiComboText = \"Combo: 1\"", Screen());
        Assert.Contains("uiTimeText = \"0:01 / 0:04\"", Screen());
        WaitFor(() => level.source.time > 1.6f);
        Assert.Contains("uiComboText = \"Combo: 0\"", Screen());
    }

    [Fact]
    public void FinishShowsTheAdAndCountsTheHeldColoursHits()
    {
        PlayBundledSong();
        Do("stick -1 0");
        WaitForScreen("uiFinishLevelHolder/uiFinishLevelRank");
        string screen = Screen();
        Assert.Contains("AdManager: showing ad 'video'", log.ToString());
        Assert.Contains("uiFinishLevelTrackName = \"Sunrise\"", screen);
        // Holding red alone hits one of five notes, 20%, which ranks D; 12 is the points for one
        // hit, as firstGain below also shows.
        Assert.Contains("uiFinishLevelHits = \"1/5\"", screen);
        Assert.Contains("uiFinishLevelRank = \"D\"", screen);
        Assert.Contains("uiFinishLevelScore = \"12\"", screen);
    }

    [Fact]
    public void ReturnButtonAndNextGoBackToTheMenu()
    {
        PlayBundledSong();
        Do("click OnClickReturnToMenu");
        WaitForMenu();
        Assert.Null(Object.FindObjectOfType<Level>());
        Do("click ClickOnMusicListButton");
        PlaySelected();
        WaitForScreen("OnClickLevelFinishNext");
        Do("click OnClickLevelFinishNext");
        WaitForMenu();
    }

    [Theory]
    [InlineData("0 1", 0f, NodeButton.NodeColor.yellow)]
    [InlineData("-1 0", 90f, NodeButton.NodeColor.red)]
    [InlineData("0 -1", 180f, NodeButton.NodeColor.green)]
    [InlineData("1 0", 270f, NodeButton.NodeColor.blue)]
    [InlineData("-0.9 1", 0f, NodeButton.NodeColor.yellow)]
    [InlineData("-1 -0.9", 90f, NodeButton.NodeColor.red)]
    public void StickAngleTurnsTheShieldToAQuarterAndItsColour(string stick, float angle, NodeButton.NodeColor color)
    {
        Level level = PlayBundledSong();
        Do("stick " + stick, "wait 0.1");
        // The shield snaps to the nearest quarter: (-0.9, 1) is 42° left of up and stays at 0°,
        // and (-1, -0.9) is 42° below left and stays at 90°.
        Assert.Equal(angle, level.shieldObject.eulerAngles.z);
        Assert.Equal((Color)level.nodePointColors[(int)color], level.shieldImage.color);
    }

    [Fact]
    public void MultiplierGrowsMoreSlowlyAndStopsAtEight()
    {
        Level level = PlayBundledSong();
        NodePointVisual note = Object.Instantiate(level.nodePointVisualPrefab);
        note.Init(new Level.NodePoint(100f, NodeButton.NodeColor.yellow), level.source);
        // The note is built by hand and CreateBeatEffect is called directly, so each call counts
        // as one hit with no timing involved.
        level.CreateBeatEffect(note);
        int firstGain = TotalPoints(level);
        for (int i = 0; i < 12; i++) level.CreateBeatEffect(note);
        // 1 + 12 = 13 hits give 3x.
        Assert.Contains("uiComboMultiplierText = \"3x\"", Screen());
        int before = TotalPoints(level);
        level.CreateBeatEffect(note);
        Assert.Equal(41, TotalPoints(level) - before);
        for (int i = 0; i < 60; i++) level.CreateBeatEffect(note);
        Assert.Contains("uiComboMultiplierText = \"8x\"", Screen());
        // 1 + 12 + 1 + 60 = 74 hits; past this the multiplier stays at 8x and its fill reads 0.
        Assert.Contains("uiComboText = \"Combo: 74\"", Screen());
        before = TotalPoints(level);
        level.CreateBeatEffect(note);
        Assert.Equal(80, TotalPoints(level) - before);
        Assert.Equal(0f, level.uiComboMultiplierFill.fillAmount);
        Assert.Equal(12, firstGain);
    }

    static int TotalPoints(Level level)
    {
        return (int)typeof(Level).GetField("totalComboPoints", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(level);
    }

    [Theory]
    [InlineData(5, 5, "S")]
    [InlineData(9, 10, "A")]
    [InlineData(13, 20, "B")]
    [InlineData(2, 5, "C")]
    [InlineData(1, 5, "D")]
    [InlineData(0, 0, "D")]
    public void RankBands(int hits, int total, string rank)
    {
        // The hit shares are 5/5 = 100% for S, 9/10 = 90% for A, 13/20 = 65% for B, 2/5 = 40% for
        // C and 1/5 = 20% for D. A song with no notes also gets D rather than an error.
        Level level = PlayBundledSong();
        typeof(Level).GetField("pointsCompleted", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(level, hits);
        typeof(Level).GetField("pointsTotal", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(level, total);
        // Invoking the private OnLevelFinish directly ranks the forced counts without playing the
        // song to its end.
        typeof(Level).GetMethod("OnLevelFinish", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(level, null);
        Assert.Equal(rank, level.uiFinishLevelRank.text);
    }
}
