/*
 * Drives the game through the player from a fresh data folder with no server listening. It checks
 * the offline start, the switches between menu panels and the progress bar. Each test boots first,
 * and Do fails the test if a command finds nothing to act on.
 */
using System.Collections;
using System.Collections.Generic;
using Xunit;

public class MenuTests : PlayerTest
{
    [Fact]
    public void StartWithoutServerWarnsAndListsLocalSongs()
    {
        Boot();
        // Boot runs only one frame, so the connection attempt has not failed yet.
        Assert.Contains("Please wait...", Screen());
        WaitForScreen("There is no connection to server");
        Do("click ClickOnWarningAccept", "click ClickOnMusicListButton");
        string screen = Screen();
        Assert.DoesNotContain("There is no connection", screen);
        Assert.DoesNotContain("Please wait...", screen);
        // The bundled song is listed without any download.
        Assert.Contains("MusicButton(Clone)/Name = \"Sunrise\"", screen);
    }

    [Fact]
    public void MenuPanelsSwitchAndExitEndsThePlayer()
    {
        Boot();
        Do("click ClickOnMusicListButton");
        Assert.Contains("MusicListHolder/uiSortDropdown", Screen());
        // The exit button belongs to the main menu, so it is gone while the list panel is open.
        Assert.DoesNotContain("ClickOnExitButton", Screen());
        Do("click ClickOnBackToMenuButton", "click ClickOnMusicEditorListButton");
        Assert.Contains("EditorListHolder/uiSortDropdown [Dropdown] = 1 \"Name\"", Screen());
        Assert.DoesNotContain("MusicListHolder", Screen());
        Do("click ClickOnBackToMenuButton", "click ClickOnExitButton");
        Assert.True(Player.HasQuit);
    }

    [Fact]
    public void ProgressBarRunsEachStepUnderItsCaptionThenReportsTheResult()
    {
        Boot();
        var captions = new List<string>();
        string result = null;
        // Records the caption shown as the step starts, yields one frame, then reports a result
        // only when one is given.
        IEnumerator Step(bool? returnValue)
        {
            captions.Add(Line(Screen(), "ProgressHolder/Panel/Caption"));
            yield return null;
            if (returnValue.HasValue) ProgressBar.ReturnValue(returnValue.Value);
        }
        ProgressBar.Show(new[] { "First step", "Second step" }, new[] { Step(null), Step(false) }, () => result = "finished", () => result = "failed");
        WaitFor(() => result != null);
        Assert.Equal("failed", result);
        Assert.Contains("\"First step\"", captions[0]);
        Assert.Contains("\"Second step\"", captions[1]);
        Assert.DoesNotContain("ProgressHolder", Screen());

        // result still holds "failed" here, so the wait must see "finished" itself.
        ProgressBar.Show("Only step", Step(true), () => result = "finished", () => result = "failed");
        WaitFor(() => result == "finished");
    }
}
