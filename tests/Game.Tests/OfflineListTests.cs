/*
 * Checks the music list the game shows with no server: which songs it holds, their order and
 * sorting, a bundled song's info panel, and that saved play times load under a locale with another
 * number format.
 */
using System.Globalization;
using System.IO;
using Xunit;

public class OfflineListTests : PlayerTest
{
    /// <summary>
    /// Writes a song folder under the game's music folder: a copy of the bundled mp3 and a track
    /// file with offset 0 and 120 bpm, but no info file.
    /// </summary>
    void AddSong(string folder, string name)
    {
        Directory.CreateDirectory(GameFolder + folder);
        File.Copy(bundledSong + ".mp3", GameFolder + folder + "/" + name + ".mp3");
        File.WriteAllText(GameFolder + folder + "/" + name + "_Track.xml", "<TrackInfo><game offset=\"0\" bpm=\"120\"/></TrackInfo>");
    }

    [Fact]
    public void OfflineListHoldsBundledAndDownloadedSongsAndSorts()
    {
        Boot();
        AddSong("7", "Ambient");
        AddSong("MyEdit", "MyEdit");
        // This boots again in the same data folder, so both songs are already on disk when the
        // list is built.
        OpenMusicListOffline();
        string screen = Screen();
        // Only the song in folder "7" is expected to show; "MyEdit" stays off this list.
        Assert.DoesNotContain("MyEdit", screen);
        Assert.True(screen.IndexOf("\"Sunrise\"") < screen.IndexOf("\"Ambient\""), "bundled songs come first");
        Assert.Contains("MusicButton(Clone)/ClickOnMusicRemoveButton", screen);
        Do("select uiSortDropdown 1");
        screen = Screen();
        Assert.True(screen.IndexOf("\"Ambient\"") < screen.IndexOf("\"Sunrise\""), "sorted by name");
    }

    [Fact]
    public void BundledSongInfoComesFromItsInfoResource()
    {
        OpenMusicListOffline();
        Do("click ClickOnMusicButton");
        string screen = Screen();
        Assert.Contains("uiMusicInfo/Panel/Creator = \"Created by: Game Team\"", screen);
        Assert.Contains("uiMusicInfo/Panel/Description = \"A short quiet song that comes with the game.\"", screen);
        Assert.DoesNotContain("ClickOnShowHighscore", screen);
        Do("click ClickOnURLButton");
        Assert.Contains("OpenURL: https://example.com/sunrise", log.ToString());
        Do("click uiMusicInfo/Panel/ClickOnMusicReturnButton");
        Assert.DoesNotContain("uiMusicInfo", Screen());
    }

    [Fact]
    public void APlayTimeSavedUnderAnotherLocaleStillLoads()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // German formatting uses a decimal comma, so a play time saved here must still be read
        // back.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            PlayBundledSong();
            Do("click OnClickReturnToMenu");
            WaitForMenu();
            Do("click ClickOnMusicListButton");
            Assert.Contains("MusicButton(Clone)/Name = \"Sunrise\"", Screen());
        }
        finally
        {
            // Restored even on failure, since all tests share the process and run one at a time.
            CultureInfo.CurrentCulture = culture;
        }
    }
}
