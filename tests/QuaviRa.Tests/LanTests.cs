using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using QuaviRa.Launcher;
using QuaviRa.Launcher.Views;
using Xunit;
using static QuaviRa.Tests.LauncherSession;

namespace QuaviRa.Tests;

public class LanTests
{
    private static string BoxUrl => $"http://{ProxyAddress}/";

    /// <summary>Connects to the WoU Box and, before the search can find one, switches to the manual address.</summary>
    private static LanConnectPanel ConnectManually(MainWindow window)
    {
        var panel = window.LoginControl.LanConnectPanel;
        var manual = panel.GetLogicalDescendants().OfType<Button>()
            .First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Connect manually"));
        ButtonShowing(window, "Connect to WoU Box").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        manual.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        WaitUntil(() => panel.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Name == "ManualIp" && t.IsEffectivelyVisible));
        return panel;
    }

    [AvaloniaFact]
    public void Box_saved_in_woubox_txt_is_used_without_a_search_and_the_button_leaves_LAN_mode()
    {
        var window = Start();
        File.WriteAllText("woubox.txt", BoxUrl);
        var discoveries = CountInStandInLog("/monitor/discover");

        Click(window, "Connect to WoU Box");
        WaitUntil(() => window.BuildsControl.IsVisible);

        Assert.True(Configuration.IsLan);
        Assert.Equal(BoxUrl, Configuration.LanUrl);
        Assert.Equal(discoveries + 1, CountInStandInLog("/monitor/discover"));
        Assert.False(Engine.Instance.LanFinder.IsScanning);

        Click(window, "Login using credentials");
        Assert.False(Configuration.IsLan);
        Assert.True(window.LoginControl.RoomLoginPanel.IsEffectivelyVisible);
        Assert.Equal("Connect to WoU Box", window.LanConnectButton.Content);
    }

    [AvaloniaFact]
    public void Manual_address_of_the_box_is_found_and_saved()
    {
        var window = Start();
        var panel = ConnectManually(window);

        Type(panel, "ManualIp", ProxyAddress);
        Click(panel, "Connect");

        WaitUntil(() => window.BuildsControl.IsVisible);
        Assert.Equal(BoxUrl, Configuration.LanUrl);
        Assert.Equal(BoxUrl, File.ReadAllText("woubox.txt"));
    }

    [AvaloniaFact]
    public void Bad_manual_addresses_are_refused_and_Automatic_search_finds_the_box_in_the_local_range()
    {
        var window = Start();
        var panel = ConnectManually(window);

        Type(panel, "ManualIp", " ");
        Click(panel, "Connect");
        Assert.StartsWith("Invalid address.", ErrorText(panel));

        Type(panel, "ManualIp", "127.0.0.1:1");
        Click(panel, "Connect");
        WaitUntil(() => ErrorText(panel).StartsWith("Invalid address."));
        Assert.False(window.BuildsControl.IsVisible);

        Click(panel, "Automatic search");
        WaitUntil(() => window.BuildsControl.IsVisible, 60);
        Assert.Matches(@"^http://\d+\.\d+\.\d+\.\d+/$", Configuration.LanUrl);
        Assert.DoesNotMatch(@"^http://127\.", Configuration.LanUrl);
        Assert.True(panel.GetLogicalDescendants().OfType<ProgressBar>().Single().Value > 0);
    }

    [AvaloniaFact]
    public async Task Box_build_is_downloaded_into_Game_and_Play_passes_the_box()
    {
        var window = Start();
        // As where the start-up sync could not reach B2, on a network with only the box.
        Engine.Instance.IsDownloading = false;
        Engine.Instance.IsDownloadComplete = false;
        var data = Path.Combine(GameFolder, "Data", "level1.dat");
        File.Delete(data);
        var statuses = new List<string>();
        window.BuildsControl.StatusLabel.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty)
                statuses.Add(window.BuildsControl.StatusLabel.Text);
        };
        File.WriteAllText("woubox.txt", BoxUrl);
        var boxDownloads = CountInStandInLog($"GET {BoxUrl}content/linux/Data/level1.dat");

        Click(window, "Connect to WoU Box");
        WaitUntil(() => window.BuildsControl.Channels.Children.OfType<BuildButton>().SingleOrDefault()?.Enabled == true);
        var beta = window.BuildsControl.Channels.Children.OfType<BuildButton>().Single();
        Assert.Equal("Beta", beta.VersionName);
        Assert.Equal("0 MB", beta.Details);
        Assert.NotEqual("-", beta.Date);

        Click(beta, "Start");
        WaitUntil(() => window.BuildsControl.PlayButton.IsVisible);

        Assert.Equal(File.ReadAllBytes(Path.Combine(ServedBuild, "Data", "level1.dat")), File.ReadAllBytes(data));
        Assert.Equal(boxDownloads + 1, CountInStandInLog($"GET {BoxUrl}content/linux/Data/level1.dat"));
        Assert.Contains(statuses, s => s.StartsWith("Downloading from WoU.Box ("));

        Click(window.BuildsControl, "Play");
        Assert.Equal($"-lan {BoxUrl} -language en-us -server Global -l", LaunchArguments());

        // A file that the box does not hold fails the run, which then does not report completion.
        var completed = false;
        await Engine.Instance.LanDownloadService.DownloadFilesAsync([new() { FileName = "Data/missing.dat" }], "DOWNLOAD_USER", "DOWNLOAD_PASSWORD", _ => { }, () => completed = true);
        Assert.False(completed);
        WaitUntil(() => window.BuildsControl.StatusLabel.Text == "Download failed!");
    }

    [AvaloniaFact]
    public void A_newer_sync_stops_the_one_still_reading_the_manifest()
    {
        var window = Start();
        var data = Path.Combine(GameFolder, "Data", "level1.dat");
        File.Delete(data);
        // The first sync waits for a manifest that is held back and that lists a file the box lacks.
        var release = new TaskCompletionSource();
        var manifest = """{"Files":[{"FileName":"Data/late.dat","Hash":"","FileSize":1,"LastModified":"2026-01-01T00:00:00Z"}]}""";
        Configuration.IsLan = true;
        Configuration.LanUrl = AnswerOnce(manifest, out var asked, release.Task);
        Engine.Instance.IndexLocalFiles();
        WaitUntil(() => asked.IsCompleted);

        Configuration.LanUrl = BoxUrl;
        Engine.Instance.IndexLocalFiles();
        WaitUntil(() => File.Exists(data) && Engine.Instance.IsDownloadComplete);
        release.SetResult();

        var settled = DateTime.UtcNow.AddSeconds(1);
        WaitUntil(() => DateTime.UtcNow > settled);
        Assert.Equal(0, CountInStandInLog("late.dat"));
        Assert.Equal("Update successful.", window.BuildsControl.StatusLabel.Text);
    }

    [Fact]
    public void Every_channel_comes_from_the_box_in_LAN_mode()
    {
        Configuration.IsLan = false;
        try
        {
            Assert.Equal("https://artifacts.example/quavira/stable/linux-tsg/", Configuration.GetBuildUrl(DeployChannel.Stable));
            Assert.Equal("https://artifacts.example/quavira/dev/linux-tsg/", Configuration.GetBuildUrl(DeployChannel.Nightly));
            Assert.Equal("https://artifacts.example/quavira/rc/linux-tsg/", Configuration.GetBuildUrl(DeployChannel.ReleaseCandidate));
            Assert.Equal("https://artifacts.example/quavira/production/linux-tsg/", Configuration.GetBuildUrl(DeployChannel.Production));

            Configuration.IsLan = true;
            Configuration.LanUrl = "http://127.0.0.1:8080/";
            foreach (var channel in Enum.GetValues<DeployChannel>())
                Assert.Equal("http://127.0.0.1:8080/content/linux/", Configuration.GetBuildUrl(channel));
        }
        finally
        {
            Configuration.IsLan = false;
        }
    }

    [Fact]
    public void Local_files_are_hashed_online_but_not_in_LAN_mode()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "QuaviRa");
        Configuration.IsLan = false;
        try
        {
            Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(File.ReadAllBytes(file))), SecurityUtils.CalculateMD5(file));

            Configuration.IsLan = true;
            Assert.Equal("---", SecurityUtils.CalculateMD5(file));
        }
        finally
        {
            Configuration.IsLan = false;
            File.Delete(file);
        }
    }
}
