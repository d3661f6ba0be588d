/*
 * Runs the game against a local server whose folder starts with song 3, "Nightfall", covering user
 * ids, registration, reconnecting, the server-sorted list, song info, highscores, chunked
 * downloads and rating. OnlineTest starts that server before each test and stops it on dispose.
 * The server's console lines land in the captured log, which several checks read. BootAnotherPhone
 * gives the same server a second user with its own data folder.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class OnlineTests : OnlineTest
{
    [Fact]
    public void FirstStartAsksForAnIdAndTheNextStartIsRecognized()
    {
        Boot();
        Assert.Contains("Please wait...", Screen());
        WaitForScreen("uiUserNameInputField");
        // The first connection stores the id the server hands out, and a new server is expected to
        // give the first user 1.
        Assert.Equal(1, PlayerPrefs.GetInt("MusicStarUserId"));
        Assert.DoesNotContain("Please wait...", Screen());
        // Restart keeps the data folder, so the stored id is reused and the name prompt returns
        // until a name is registered.
        Restart();
        WaitForScreen("uiUserNameInputField");
        Assert.Equal(1, PlayerPrefs.GetInt("MusicStarUserId"));
        Assert.Contains("user 1 connected, not registered", log.ToString());
    }

    [Fact]
    public void RegistrationRefusesBlankAndTakenNames()
    {
        Boot();
        WaitForScreen("uiUserNameInputField");
        // The name is only spaces, which is refused in the same call, with no frame waited.
        Do("type uiUserNameInputField    ", "click ClickOnUserNameAcceptButton");
        Assert.Contains("Please enter your valid username.", Screen());
        Do("click ClickOnWarningAccept", "type uiUserNameInputField Bob", "click ClickOnUserNameAcceptButton");
        WaitForScreen("Registration successfull");
        Assert.DoesNotContain("uiUserNameHolder", Screen());
        Restart();
        WaitFor(() => MusicList.GetMusicListCount() == 1);
        Assert.DoesNotContain("uiUserNameHolder", Screen());
        Assert.Equal("Bob", Game.GetUserName());

        // A fresh data folder means a new user on the same server, so Bob is already taken.
        BootAnotherPhone();
        WaitForScreen("uiUserNameInputField");
        Do("type uiUserNameInputField Bob", "click ClickOnUserNameAcceptButton");
        WaitForScreen("Username is already taken!");
        Assert.Contains("uiUserNameHolder", Screen());
    }

    [Fact]
    public void ReconnectWorksOnlyWhileOffline()
    {
        server.Stop();
        Boot();
        WaitForScreen("There is no connection to server");
        Do("click ClickOnWarningAccept");
        // Carriage returns are removed so the line end right after "[Button]" shows the button is
        // interactable.
        Assert.Contains("ClickOnNetworkConnection [Button]\n", Screen().Replace("\r", ""));
        StartServer();
        Do("click ClickOnNetworkConnection");
        Assert.Contains("Please wait...", Screen());
        WaitForScreen("uiUserNameInputField");
        Assert.Contains("ClickOnNetworkConnection [Button] (not interactable)", Screen());
        Assert.Equal(Network.ConnectionState.connected, Network.GetConnectionState());
    }

    [Fact]
    public void OnlineListComesFromTheServerInTheAskedOrder()
    {
        AddServerSong(4, "Aurora", "Cy", "Morning song");
        // The server is restarted after song 4 is added, before the game boots.
        server.Stop();
        StartServer();
        Boot();
        Register("Bob");
        Do("click ClickOnMusicListButton");
        string screen = Screen();
        Assert.True(screen.IndexOf("\"Nightfall\"") < screen.IndexOf("\"Aurora\""), "original order is by id");
        Assert.DoesNotContain("\"Sunrise\"", screen);
        Assert.Contains("MusicButton(Clone)/ClickOnMusicButton/NotDownloaded = \"not downloaded\"", screen);
        Do("select uiSortDropdown 1");
        WaitForList();
        screen = Screen();
        Assert.True(screen.IndexOf("\"Aurora\"") < screen.IndexOf("\"Nightfall\""), "sorted by name on the server");
        // Sorting is asked of the server, which logs the chosen option.
        Assert.Contains("sort 1", log.ToString());
    }

    [Fact]
    public void ServerSongInfoShowsItsEntry()
    {
        Boot();
        Register("Bob");
        Do("click ClickOnMusicListButton", "click ClickOnMusicButton");
        string screen = Screen();
        Assert.Contains("uiMusicInfo/Panel/Creator = \"Created by: Ann\"", screen);
        Assert.Contains("uiMusicInfo/Panel/Description = \"Night song\"", screen);
        // Unlike the bundled song offline, a server song offers highscores.
        Assert.Contains("uiMusicInfo/Panel/ClickOnShowHighscore [Button]", screen);
        Do("click ClickOnURLButton");
        Assert.Contains("OpenURL: https://example.com/3", log.ToString());
    }

    [Fact]
    public void FinishedPlaysReachTheServerAndShowInTheHighscores()
    {
        Boot();
        Register("Ann");
        Do("click ClickOnMusicListButton");
        // Ann holds the stick at (0, -1) and scores 1, while Bob below holds (0, 1) and scores 2.
        PlayToTheEnd("0 -1");
        // Waits for the server to record Ann's play before her player is stopped.
        WaitFor(() => log.ToString().Contains("user 1 played music 3: score 1"));
        BootAnotherPhone();
        Register("Bob");
        Do("click ClickOnMusicListButton");
        PlayToTheEnd("0 1");
        Do("click OnClickLevelFinishNext");
        WaitForMenu();
        WaitForList();
        Do("click ClickOnMusicListButton", "click ClickOnMusicButton", "click ClickOnShowHighscore");
        WaitForScreen("HighscoreRow(Clone)");
        string screen = Screen();
        Assert.Contains("HighscoreRow(Clone)/Rank = \"#1\"", screen);
        Assert.True(screen.IndexOf("\"Bob\"") < screen.IndexOf("\"Ann\""), "Bob's 2 hits rank above Ann's 1");
        Assert.Contains("UserRow/Rank = \"#1\"", screen);
        Assert.Contains("UserRow/Score = \"2\"", screen);
        // Plays counts both users' finished plays.
        Assert.Contains("Content/MusicButton(Clone)/Plays = \"Plays: 2\"", screen);
    }

    [Fact]
    public void ServerSongDownloadsInChunksPlaysAndIsRemoved()
    {
        Boot();
        Register("Bob");
        Do("click ClickOnMusicListButton", "click ClickOnMusicButton", "click ClickOnMusicPlayButton");
        WaitFor(() => Level.GetInstance() != null);
        // The song is fetched on first play, and the server logs how many chunks it sent.
        Assert.Contains("download of music 3: 5 chunks sent", log.ToString());
        Assert.Equal(File.ReadAllBytes(Path.Combine(serverFolder, "3/Nightfall.mp3")), File.ReadAllBytes(GameFolder + "3/Nightfall.mp3"));
        WaitFor(() => Level.IsReady() && !Screen().Contains("LoadingLevelScreen/Canvas"));
        Do("wait 5.5");
        Assert.True(Level.GetInstance().source.isPlaying);
        Do("click OnClickReturnToMenu");
        WaitForMenu();
        WaitForList();
        Do("click ClickOnMusicListButton");
        Assert.Contains("ClickOnMusicButton/Downloaded = \"downloaded\"", Screen());
        PlaySelected();
        // The second play uses the local copy, so only one download appears in the log.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(log.ToString(), "chunks sent"));
        Do("click OnClickReturnToMenu");
        WaitForMenu();
        WaitForList();
        Do("click ClickOnMusicListButton", "click ClickOnMusicRemoveButton");
        // Removing deletes the song's folder, which is named by its id.
        Assert.False(Directory.Exists(GameFolder + "3"));
        Assert.Contains("NotDownloaded = \"not downloaded\"", Screen());
    }

    [Fact]
    public void RatingOnceChangesTheServersScore()
    {
        Boot();
        Register("Bob");
        Do("click ClickOnMusicListButton");
        PlayToTheEnd("0 1");
        // Index 3 is the fourth star, hence the '4' stars in the confirmation.
        Do("click OnClickScoreChange[3]", "click OnClickRateMusicButton");
        Assert.Contains("rate this music by '4' stars?", Screen());
        Do("click ClickButtonOnAccept", "click OnClickLevelFinishNext");
        WaitForMenu();
        WaitForList();
        Do("click ClickOnMusicListButton");
        Transform fill = Player.Find("MusicButton(Clone)/ScoreBackground/Bar/Fill").transform;
        // With one rating of 4, the bar fills to 0.8, that is 4 of 5, checked to three decimals.
        Assert.Equal(0.8f, fill.localScale.x, 3);
        PlayToTheEnd("0 1");
        // A second finished play leaves the rate button disabled, so a song is rated once.
        Assert.Contains("OnClickRateMusicButton [Button] (not interactable)", Screen());
    }
}
