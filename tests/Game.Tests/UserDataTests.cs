/*
 * Checks that userData.xml keeps the registered name and the songs last played and opened. After a
 * restart without the server, both lists sort by those times.
 */
using System.IO;
using Xunit;

public class UserDataTests : OnlineTest
{
    [Fact]
    public void UserDataKeepsNameAndPlayTimesForTheNextStart()
    {
        PutOnPhone("Alpha", "Beta");
        Boot();
        Register("Bob");
        Do("click ClickOnMusicListButton");
        // Plays the online list's first song, Nightfall, which downloads it, so it shows in the
        // offline list later.
        PlaySelected();
        Do("click OnClickReturnToMenu");
        WaitForMenu();
        Do("click ClickOnMusicEditorListButton", "click EditorMusicButton(Clone)[1]/ClickOnMusicButton", "type uiBPMInputField 120",
           "click ClickOnMusicLevelEditorButton");
        // The file is read only once the editor has opened Beta.
        WaitFor(() => LevelEditor.IsInitialized());
        string userData = File.ReadAllText(GameFolder + "userData.xml");
        Assert.Contains("username=\"Bob\"", userData);
        Assert.Contains("<lastTimePlayed name=\"Beta\"", userData);

        server.Stop();
        Restart();
        Assert.Equal("Bob", Game.GetUserName());
        WaitForScreen("There is no connection to server");
        // Option 4 orders by last time used.
        Do("click ClickOnWarningAccept", "click ClickOnMusicEditorListButton", "select uiSortDropdown 4");
        string screen = Screen();
        Assert.True(screen.IndexOf("\"Beta\"") < screen.IndexOf("\"Alpha\""), "the song opened last comes first");
        Do("click ClickOnBackToMenuButton", "click ClickOnMusicListButton", "select uiSortDropdown 4");
        screen = Screen();
        Assert.True(screen.IndexOf("\"Nightfall\"") < screen.IndexOf("\"Sunrise\""), "the song played last comes first");
    }
}
