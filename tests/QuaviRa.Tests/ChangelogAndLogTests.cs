using Avalonia.Headless.XUnit;
using QuaviRa.Launcher;
using Xunit;
using static QuaviRa.Tests.LauncherSession;

namespace QuaviRa.Tests;

public class ChangelogAndLogTests
{
    [AvaloniaFact]
    public void Version_button_shows_the_changelog_and_x_closes_it()
    {
        var window = Start();

        Click(window, "Version 1.0.5");
        Assert.True(window.ChangelogPanel.IsVisible);
        WaitUntil(() => !window.ChangelogWindow.Loader.IsVisible);
        Assert.Contains("<h2>QuaviRa 1.0.5</h2>", window.ChangelogWindow.HtmlPanel.Text);

        Click(window.ChangelogWindow, "x");
        Assert.False(window.ChangelogPanel.IsVisible);

        // A page that cannot be had leaves the overlay empty.
        window.DisplayChangelog("https://artifacts.example/changelog.php?gid=0");
        WaitUntil(() => !window.ChangelogWindow.Loader.IsVisible);
        Assert.Equal("", window.ChangelogWindow.HtmlPanel.Text);
        Assert.True(window.ChangelogPanel.IsVisible);
    }

    [AvaloniaFact]
    public void A_start_logs_to_wou_log_and_the_logs_window()
    {
        Start();
        WaitUntil(() => Engine.Instance.UI.LogsWindow.LogsText.Text?.Contains("Build download complete.") == true);

        var log = File.ReadAllText("wou.log");
        var started = log.LastIndexOf("QuaviRa Installer launcher started", StringComparison.Ordinal);
        Assert.True(started >= 0);
        Assert.Contains("Build download complete.", log[started..]);
        Assert.StartsWith("QuaviRa Installer launcher started", Engine.Instance.UI.LogsWindow.LogsText.Text);
    }
}
