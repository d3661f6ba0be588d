/*
 * Publishes songs from the editor list to the local server. A publish without a track file or
 * without a description is refused. A full one uploads both files as song 4, after the
 * constructor's song 3, and a name the server already holds is refused. The uploaded song then
 * shows in the online list with the uploader as creator.
 */
using System.IO;
using Xunit;

public class PublishTests : OnlineTest
{
    [Fact]
    public void PublishUploadsASavedTrackThatThenListsOnline()
    {
        // "Nightfall" matches the server's song, for the duplicate check.
        PutOnPhone("Alpha", "Nightfall");
        Boot();
        Register("Bob");
        Do("click ClickOnMusicEditorListButton", "click EditorMusicButton(Clone)[0]/ClickOnMusicButton", "click ClickOnPublishButton");
        Assert.Contains("You doesnt have trackview!", Screen());
        Directory.CreateDirectory(GameFolder + "Alpha");
        // A track with one node, written after the first refusal so the next press gets past that
        // check.
        File.WriteAllText(GameFolder + "Alpha/Alpha_Track.xml", "<TrackInfo><game offset=\"0\" bpm=\"120\"/><node time=\"1\" color=\"2\"/></TrackInfo>");
        Do("click ClickOnWarningAccept", "click EditorMusicButton(Clone)[0]/ClickOnMusicButton", "click ClickOnPublishButton");
        Assert.Contains("You need to enter description for your music track!", Screen());

        Do("click ClickOnWarningAccept", "type uiDescriptionInputField My first track", "type uiUrlInputField https://example.com/a&b",
           "click ClickOnPublishButton", "click ClickButtonOnAccept");
        WaitForScreen("Uploading music file");
        WaitForScreen("Your track was successfully uploaded to server!");
        Assert.Equal(File.ReadAllBytes(bundledSong + ".mp3"), File.ReadAllBytes(serverFolder + "/4/Alpha.mp3"));
        Assert.Equal(File.ReadAllBytes(GameFolder + "Alpha/Alpha_Track.xml"), File.ReadAllBytes(serverFolder + "/4/Alpha_Track.xml"));

        Do("click ClickOnWarningAccept", "click EditorMusicButton(Clone)[1]/ClickOnMusicButton", "type uiDescriptionInputField Again");
        // Giving Nightfall a track and a description leaves only the name check to refuse it.
        Directory.CreateDirectory(GameFolder + "Nightfall");
        File.Copy(GameFolder + "Alpha/Alpha_Track.xml", GameFolder + "Nightfall/Nightfall_Track.xml");
        Do("click ClickOnPublishButton", "click ClickButtonOnAccept");
        WaitForScreen("Music with this name is already published!");

        // Sorted by name, Alpha comes before Nightfall, so button 0 opens it.
        Do("click ClickOnWarningAccept", "click ClickOnBackToMenuButton", "click ClickOnMusicListButton", "select uiSortDropdown 1");
        WaitForList();
        Assert.Contains("MusicButton(Clone)/Name = \"Alpha\"", Screen());
        Do("click ClickOnMusicButton[0]");
        Assert.Contains("uiMusicInfo/Panel/Creator = \"Created by: Bob\"", Screen());
        Assert.Contains("uiMusicInfo/Panel/Description = \"My first track\"", Screen());
    }
}
