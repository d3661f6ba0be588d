/*
 * Drives the music editor through the PlayerTest helpers: songs are put in the phone's music
 * folder, the game boots with no server, and the editor list is opened. OpenAlpha, run after
 * OpenEditorList, picks the first song, enters a BPM, waits for the editor and returns the Level's
 * point list. Tests then act through Do commands and check the screen dump, the grid markers, that
 * list, the AudioSource and the saved track XML. One theory calls LevelEditor's conversions with
 * no game running.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class EditorTests : PlayerTest
{
    /// <summary>Puts Beta.mp3 and sub/Alpha.mp3 in the phone's music folder and opens the editor list offline.</summary>
    void OpenEditorList()
    {
        PutOnPhone("Beta", "sub/Alpha");
        Boot();
        // Offline, the connection warning shows first and is accepted before the list button is
        // clicked.
        WaitForScreen("There is no connection to server");
        Do("click ClickOnWarningAccept", "click ClickOnMusicEditorListButton");
    }

    /// <summary>Opens Alpha in the editor at the given BPM and waits until it is ready.</summary>
    System.Collections.Generic.List<Level.NodePoint> OpenAlpha(string bpm = "120")
    {
        // Index 0 is Alpha because the list is sorted by name.
        Do("click EditorMusicButton(Clone)[0]/ClickOnMusicButton", "type uiBPMInputField " + bpm, "click ClickOnMusicLevelEditorButton");
        WaitFor(() => LevelEditor.IsInitialized() && !Screen().Contains("LoadingLevelScreen/Canvas"));
        Do("wait 0.2");
        // Callers count this list after later clicks, so they rely on it being the one the editor
        // changes.
        return Level.GetInstance().GetPointList();
    }

    static GameObject GridButton(string path) { return Player.Find(path); }

    static bool Marked(string path) { return GridButton(path).transform.GetChild(0).gameObject.activeSelf; }

    [Fact]
    public void EditorListShowsThePhonesSongsSortedAndASavedBpm()
    {
        OpenEditorList();
        string screen = Screen();
        // Alpha sits in sub/ yet comes before Beta, so the order follows the song name, not the
        // path.
        Assert.True(screen.IndexOf("\"Alpha\"") < screen.IndexOf("\"Beta\""), "sorted by name");
        Directory.CreateDirectory(GameFolder + "Alpha");
        // The file is written after the list opened, yet selecting Alpha still shows 95, so the
        // saved BPM is read when the song is selected.
        File.WriteAllText(GameFolder + "Alpha/Alpha_Track.xml", "<TrackInfo><game offset=\"0\" bpm=\"95\"/></TrackInfo>");
        Do("click EditorMusicButton(Clone)[0]/ClickOnMusicButton");
        Assert.Contains("uiMusicInfo/Name = \"Alpha\"", Screen());
        Assert.Contains("uiBPMInputField [InputField] = \"95\"", Screen());
        Do("click EditorMusicButton(Clone)[1]/ClickOnMusicButton");
        Assert.Contains("uiBPMInputField [InputField] = \"\"", Screen());
        Do("click ClickOnBackToMenuButton", "click ClickOnMusicEditorListButton");
        Assert.DoesNotContain("uiMusicInfo", Screen());
    }

    [Fact]
    public void PublishNeedsAConnection()
    {
        OpenEditorList();
        Do("click EditorMusicButton(Clone)[0]/ClickOnMusicButton", "click ClickOnPublishButton");
        Assert.Contains("You are not connected to server, you cannot publish your muscic right now.", Screen());
    }

    [Theory]
    [InlineData("")]
    [InlineData("49")]
    [InlineData("401")]
    public void BpmOutsideTheRangeIsRefused(string bpm)
    {
        // An empty field, 49 and 401 each fall outside 50 to 400, so no editor instance is made.
        OpenEditorList();
        Do("click EditorMusicButton(Clone)[0]/ClickOnMusicButton", "type uiBPMInputField " + bpm, "click ClickOnMusicLevelEditorButton", "wait 1");
        Assert.Contains("You need to have BPM range in 50-400", Screen());
        Assert.True(LevelEditor.GetInstance() == null);
    }

    [Fact]
    public void EditorBuildsTheWaveformAndTheBeatGridFromTheClip()
    {
        OpenEditorList();
        // A mono square tone as long as the bundled song.
        File.Copy(Path.Combine(System.AppContext.BaseDirectory, "Tone.mp3"), data + "/Music/sub/Alpha.mp3", true);
        OpenAlpha("120");
        var objects = Player.Find("AudioTrack").transform.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
        var bars = objects.Where(o => o.name == "WaveBar(Clone)").ToList();
        Assert.Equal(324, bars.Count);
        // Half of 324 is 162, so a tall bar past that point shows the clip was read to its end.
        Assert.True(bars.Skip(162).Max(o => o.transform.localScale.y) > 0.1f, "the waveform spans the whole clip");
        // A beat lasts 0.5 s at 120 BPM, so the four-second clip gives eight beats.
        Assert.Equal(8, objects.Count(o => o.name == "Beat(Clone)"));
        // 0.62 is 0.625, a 0.5 s beat plus a 0.125 s quarter, rounded to two places.
        Assert.Equal(0.62f, GridButton("Beat(Clone)[1]/Quarter1/yellow").GetComponent<NodeButton>().GetNodeBeatTime());
        Assert.Null(Player.Find("Beat(Clone)[3]"));
    }

    [Fact]
    public void GridKeysAndQuickButtonsPlaceNotes()
    {
        OpenEditorList();
        var notes = OpenAlpha();
        Do("press Beat(Clone)[1]/Quarter1/yellow");
        Assert.True(Marked("Beat(Clone)[1]/Quarter1/yellow"));
        // A second colour on the same quarter leaves one note, and pressing yellow again then
        // clears it.
        Do("press Beat(Clone)[1]/Quarter1/red");
        Assert.Single(notes);
        Do("press Beat(Clone)[1]/Quarter1/yellow");
        Assert.Empty(notes);
        Assert.False(Marked("Beat(Clone)[1]/Quarter1/yellow"));

        // The A key at about 0.95 s lands on the nearest quarter, 1.0, as red; 0.3 s later quick
        // button 1 adds a blue note at 1.25.
        Do("click PausePlayAudio", "wait 0.95", "key A", "wait 0.3", "click AddPointQuickButton[1]");
        Assert.True(Level.GetInstance().source.isPlaying, "quick notes keep the song playing");
        Assert.Equal(new[] { (1f, NodeButton.NodeColor.red), (1.25f, NodeButton.NodeColor.blue) }, notes.Select(n => (n.beatTime, n.color)));
    }

    [Fact]
    public void PlayPauseSeekAndOffsetKeepTheirBounds()
    {
        OpenEditorList();
        OpenAlpha();
        AudioSource source = Level.GetInstance().source;
        Do("click PausePlayAudio", "wait 0.5");
        Assert.True(source.isPlaying);
        Do("click PausePlayAudio");
        Assert.False(source.isPlaying);
        Do("click ChangeAudioTimeForward", "click ChangeAudioTimeForward");
        // Each forward click adds 1 s: about 0.5 s of play plus two clicks gives 2.5.
        Assert.Equal(2.5f, source.time, 2);
        Do("click ChangeAudioTimeBackward", "click ChangeAudioTimeBackward", "click ChangeAudioTimeBackward");
        Assert.Equal(0f, source.time);
        Do("scroll uiAudioTimeScrollbar 0.34");
        Assert.Equal(source.clip.length / 3, source.time, 2);
        Assert.False(source.isPlaying);
        Do("click ChangeAudioOffsetBackward");
        // Going back from 0 leaves the offset at 0, and each forward click then adds 0.1.
        Assert.Contains("uiAudioBeatOffset [InputField] = \"0\"", Screen());
        for (int i = 0; i < 3; i++) Do("click ChangeAudioOffsetForward");
        Assert.Contains("uiAudioBeatOffset [InputField] = \"0.3\"", Screen());
        for (int i = 0; i < 60; i++) Do("click ChangeAudioOffsetForward");
        // Sixty more clicks would reach 6.3, but the offset stops at 5.
        Assert.Contains("uiAudioBeatOffset [InputField] = \"5\"", Screen());
    }

    [Fact]
    public void ClearAllAndSaveAfterConfirmingAndTheTrackLoadsAgain()
    {
        OpenEditorList();
        var notes = OpenAlpha();
        Do("press Beat(Clone)[1]/Quarter1/yellow", "click ChangeAudioTimeForward", "click ChangeAudioTimeForward",
           "click ChangeAudioTimeForward", "key D", "wait 0.1", "click ChangeAudioTimeBackward", "click ChangeAudioTimeBackward",
           "click ChangeAudioTimeBackward", "wait 1");
        // These are the grid note plus the D-key note at 3 s, placed after three 1 s steps from a
        // paused start.
        Assert.Equal(2, notes.Count);
        Assert.Null(Player.Find("Beat(Clone)[7]"));
        Do("click SaveTrack", "click EnsurePanelDecline");
        Assert.False(File.Exists(GameFolder + "Alpha/Alpha_Track.xml"));
        Do("click SaveTrack", "click EnsurePanelAccept");
        // Only the accepted save writes the file; the D-key note is stored at time 3 with colour
        // 1.
        Assert.Contains("<node time=\"3\" color=\"1\" />", File.ReadAllText(GameFolder + "Alpha/Alpha_Track.xml"));

        Do("click ClearPointsButton", "click EnsurePanelAccept");
        Assert.Empty(notes);
        Do("click ExitButton");
        Assert.Contains("Are you sure you want to exit track editor?", Screen());
        Do("click EnsurePanelAccept");
        WaitForMenu();
        Do("click ClickOnMusicEditorListButton");
        notes = OpenAlpha();
        Assert.Equal(2, notes.Count);
        Assert.True(Marked("Beat(Clone)[1]/Quarter1/yellow"));

        Do("click ClearPointsButton", "click EnsurePanelAccept", "click SaveTrack", "click EnsurePanelAccept");
        Assert.DoesNotContain("<node", File.ReadAllText(GameFolder + "Alpha/Alpha_Track.xml"));
    }

    [Theory]
    [InlineData(120, 2f, 4f)]
    [InlineData(90, 1f, 1.5f)]
    public void BeatsAndSecondsConvertBothWays(int bpm, float seconds, float beats)
    {
        // A beat lasts 60 / bpm seconds: at 120 BPM, 2 s is 4 beats; at 90 BPM, 1 s is 1.5 beats.
        Assert.Equal(beats, LevelEditor.TimeToBeat(seconds, bpm), 4);
        Assert.Equal(seconds, LevelEditor.BeatToTime(beats, bpm), 4);
    }

    [Theory]
    [InlineData(0.5f, 0, 0.5f)]
    [InlineData(0.68f, 0, 0.62f)]
    [InlineData(0.7f, 0, 0.75f)]
    [InlineData(0.87f, 0, 0.88f)]
    [InlineData(0.87f, 2, 0.75f)]
    public void AQuickNoteLandsInTheNearestQuarterLessTheOffset(float time, int offsetClicks, float expected)
    {
        // Quarters are 0.125 s apart at 120 BPM. 0.68 is nearer 0.625 than 0.75 and is kept as
        // 0.62, and 0.87 gives 0.875, kept as 0.88. Two offset clicks (0.2) turn 0.87 into 0.75.
        OpenEditorList();
        var notes = OpenAlpha();
        for (int i = 0; i < offsetClicks; i++) Do("click ChangeAudioOffsetForward");
        Level.GetInstance().source.time = time;
        Do("click AddPointQuickButton[3]");
        Assert.Equal((expected, NodeButton.NodeColor.yellow), (notes.Single().beatTime, notes.Single().color));
    }
}
