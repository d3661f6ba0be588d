using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the game in the player, in a new data folder, with the console captured.</summary>
public abstract class PlayerTest : IDisposable
{
    protected string data = Directory.CreateTempSubdirectory("game-test").FullName;
    protected readonly StringWriter log = new StringWriter();
    readonly TextWriter console = Console.Out;

    protected PlayerTest()
    {
        Player.realTime = false;
        Console.SetOut(TextWriter.Synchronized(log));
    }

    /// <summary>The bundled song's files, without their endings.</summary>
    protected static readonly string bundledSong = Path.Combine(AppContext.BaseDirectory, "Resources/Music/Sunrise/Sunrise");

    protected string GameFolder { get { return Application.persistentDataPath + "/Music/"; } }

    /// <summary>Puts copies of the bundled mp3 in the phone's music folder under the given names.</summary>
    protected void PutOnPhone(params string[] names)
    {
        foreach (string name in names)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(data + "/Music/" + name));
            File.Copy(bundledSong + ".mp3", data + "/Music/" + name + ".mp3");
        }
    }

    protected void Boot()
    {
        Player.Start(data, "127.0.0.1");
        Player.Wait(Player.FrameTime);
    }

    /// <summary>Restarts the game in the same data folder, as a second run of the player.</summary>
    protected void Restart()
    {
        Player.Stop();
        Boot();
    }

    /// <summary>Stops the game and starts it on another phone, with a data folder of its own.</summary>
    protected void BootAnotherPhone()
    {
        Player.Stop();
        Directory.Delete(data, true);
        data = Directory.CreateTempSubdirectory("game-test").FullName;
        Boot();
    }

    /// <summary>Waits until the main menu is back and the loading screen is gone.</summary>
    protected void WaitForMenu()
    {
        WaitFor(() => Screen().Contains("MainMenuHolder") && !Screen().Contains("LoadingLevelScreen/Canvas"));
    }

    protected void WaitForList() { WaitFor(() => !Screen().Contains("Please wait...")); }

    /// <summary>Carries out player commands; a command that finds nothing to act on fails the test.</summary>
    protected string Do(params string[] commands)
    {
        string output = string.Concat(commands.Select(Player.Execute));
        Assert.DoesNotContain("No active object", output);
        Assert.DoesNotContain("Error:", output);
        return output;
    }

    protected string Screen() { return Player.Screen(); }

    /// <summary>Starts with no server, accepts the offline warning and opens the music list.</summary>
    protected void OpenMusicListOffline()
    {
        Boot();
        WaitForScreen("There is no connection to server");
        Do("click ClickOnWarningAccept", "click ClickOnMusicListButton");
    }

    /// <summary>Plays the bundled song from the offline list until the level is ready.</summary>
    protected Level PlayBundledSong()
    {
        OpenMusicListOffline();
        return PlaySelected();
    }

    /// <summary>Plays the first song of the open music list and waits until the loading screen is gone.</summary>
    protected Level PlaySelected()
    {
        Do("click ClickOnMusicButton", "click ClickOnMusicPlayButton");
        WaitFor(() => Level.GetInstance() != null && !Screen().Contains("LoadingLevelScreen/Canvas"));
        return Level.GetInstance();
    }

    /// <summary>Runs frames until the condition holds, failing after the given real seconds.</summary>
    protected void WaitFor(Func<bool> condition, double seconds = 20)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out; screen:\n" + Screen() + "\nlog:\n" + log);
            Player.Wait(Player.FrameTime);
        }
    }

    protected void WaitForScreen(string text, double seconds = 20) { WaitFor(() => Screen().Contains(text), seconds); }

    protected static string Line(string screen, string path)
    {
        return screen.Split('\n').FirstOrDefault(l => l.StartsWith(path) || l.Contains("/" + path)) ?? "";
    }

    public virtual void Dispose()
    {
        Player.Stop();
        Console.SetOut(console);
        Directory.Delete(data, true);
    }
}
