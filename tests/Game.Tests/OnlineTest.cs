using System.IO;
using UnityEngine;

/// <summary>Runs the game against the server stand-in on this machine, its folder holding one song.</summary>
public abstract class OnlineTest : PlayerTest
{
    protected readonly string serverFolder = Directory.CreateTempSubdirectory("game-server").FullName;
    protected GameServer.Server server;

    protected OnlineTest()
    {
        AddServerSong(3, "Nightfall", "Ann", "Night song");
        StartServer();
    }

    protected void AddServerSong(int id, string name, string creator, string description)
    {
        string folder = Path.Combine(serverFolder, id.ToString());
        Directory.CreateDirectory(folder);
        File.Copy(bundledSong + ".mp3", Path.Combine(folder, name + ".mp3"));
        File.Copy(bundledSong + "_Track.xml", Path.Combine(folder, name + "_Track.xml"));
        File.WriteAllText(Path.Combine(folder, name + "_Info.xml"),
            "<r><Info creator=\"" + creator + "\" originalMusic=\"0\" description=\"" + description + "\" url=\"https://example.com/" + id + "\"/></r>");
    }

    protected void StartServer()
    {
        server = new GameServer.Server(serverFolder);
        server.Start();
    }

    /// <summary>Starts the game, registers the name and waits for the online list.</summary>
    protected void Register(string name)
    {
        WaitForScreen("uiUserNameInputField");
        Do("type uiUserNameInputField " + name, "click ClickOnUserNameAcceptButton");
        WaitForScreen("Registration successfull");
        WaitForList();
        Do("click ClickOnWarningAccept");
    }

    /// <summary>Plays the open list's first song to its end, holding the stick toward (x, y).</summary>
    protected Level PlayToTheEnd(string stick)
    {
        Do("click ClickOnMusicButton", "click ClickOnMusicPlayButton");
        WaitFor(() => Level.GetInstance() != null && !Screen().Contains("LoadingLevelScreen/Canvas"));
        Do("stick " + stick);
        WaitForScreen("OnClickLevelFinishNext");
        return Level.GetInstance();
    }

    public override void Dispose()
    {
        base.Dispose();
        server.Stop();
        Directory.Delete(serverFolder, true);
    }
}
