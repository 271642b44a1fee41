using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using QuaviRa.Launcher;
using Xunit;
using static QuaviRa.Tests.LauncherSession;

namespace QuaviRa.Tests;

public class OnlineTests
{
    private static void LogInWithRoomCode(MainWindow window, string code)
    {
        Type(window, "RoomCodeBox", code);
        Click(window, Localization.T("Play"));
    }

    [AvaloniaFact]
    public void WoU_code_login_starts_the_game_with_the_session_arguments()
    {
        var window = Start();

        LogInWithRoomCode(window, "WOU1");

        WaitUntil(() => window.BuildsControl.IsVisible);
        Assert.Matches(@"^-room WOU1 -email player\d@quavira\.example -language en-us -server Global -l$", LaunchArguments());
    }

    [AvaloniaFact]
    public void WoU_code_refusals_show_under_the_field_and_the_launcher_stays_up()
    {
        var window = Start();

        LogInWithRoomCode(window, " ");
        Assert.Equal("Please enter a WoU code", ErrorText(window));

        LogInWithRoomCode(window, "NOPE");
        WaitUntil(() => ErrorText(window) == "Unknown WoU code");

        // An account server that cannot be reached: the proxy refuses the tunnel to it.
        Engine.Instance.SelectedServer = new ServerModel { Name = "Offline", ServerUrl = "https://offline.example/" };
        LogInWithRoomCode(window, "WOU1");
        WaitUntil(() => ErrorText(window).Contains("502"));
        Assert.True(window.LoginControl.IsVisible);
        Assert.False(window.BuildsControl.IsVisible);

        // A server that answers with a page, not JSON.
        Engine.Instance.SelectedServer = new ServerModel { Name = "Portal", ServerUrl = AnswerOnce("<html>Sign in to this network</html>", out _).TrimEnd('/') };
        LogInWithRoomCode(window, "WOU1");
        WaitUntil(() => ErrorText(window).StartsWith("Unexpected character"));
        Assert.False(window.BuildsControl.IsVisible);
    }

    [AvaloniaFact]
    public void Cancel_stops_the_download_and_Back_signs_out_to_the_login_view()
    {
        var big = PublishLargeFile();
        try
        {
            var window = Start(waitForSync: false);
            LogInWithRoomCode(window, "WOU1");
            var local = Path.Combine(GameFolder, "Data", "big.dat");
            WaitUntil(() => window.BuildsControl.IsVisible);
            // Without running the UI's jobs, which would take their time while the download runs.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(local) && new FileInfo(local).Length > 0, 30000));

            Click(window, "Cancel");

            Assert.True(window.LoginControl.IsVisible);
            Assert.False(window.BuildsControl.IsVisible);
            // A write already under way may still land; after it the file no longer grows.
            Thread.Sleep(300);
            var size = new FileInfo(local).Length;
            Thread.Sleep(1000);
            Assert.Equal(size, new FileInfo(local).Length);
            Assert.True(size < 128L * 1024 * 1024);
            Assert.False(Engine.Instance.IsDownloadComplete);
        }
        finally
        {
            File.Delete(big);
        }

        var session = Start();
        LogInWithRoomCode(session, "WOU1");
        WaitUntil(() => session.BuildsControl.IsVisible);
        Assert.StartsWith("-room WOU1", LaunchArguments());

        Click(session, "Back");

        Assert.True(session.LoginControl.IsVisible);
        Assert.False(session.BuildsControl.IsVisible);
        Assert.Equal("", Engine.Instance.Token);
        Assert.Equal("", Engine.Instance.Email);
    }

    [AvaloniaFact]
    public void Chosen_language_relabels_the_panels_and_the_chosen_server_takes_the_login()
    {
        var window = Start();

        window.LanguageDropdown.SelectedIndex = 3;
        WaitUntil(() => window.LoginControl.RoomLoginPanel.GetLogicalDescendants().OfType<TextBlock>().First().Text == "WoU-Code eingeben");
        Assert.NotNull(ButtonShowing(window, "Spielen"));
        Assert.Equal("Mit WoU Box verbinden", window.LanConnectButton.Content);
        Assert.Equal("Bitte warten Sie, während das Spiel heruntergeladen wird", window.BuildsControl.TitleLabel.Text);

        window.ServerDropdownTop.SelectedIndex = 1;
        var brazilLogins = CountInStandInLog("POST http://203.0.113.6//users/LoginWithFirstNotConnectedUser");
        LogInWithRoomCode(window, "WOU1");

        Assert.EndsWith("-language de -server Brazil -l", LaunchArguments());
        Assert.Equal(brazilLogins + 1, CountInStandInLog("POST http://203.0.113.6//users/LoginWithFirstNotConnectedUser"));
    }

    [AvaloniaFact]
    public async Task Downloads_need_B2_authorization_and_stay_inside_Game()
    {
        Start();
        var unauthorized = new B2FileDownloader("", "", "<B2_BUCKET_NAME>");
        var target = Path.Combine(GameFolder, "unauthorized.json");
        Assert.Null(await unauthorized.DownloadFileToPathAndReadContentAsync("latest.json", target));
        Assert.False(File.Exists(target));

        // "../linux-tsg/QuaviRa.exe" names a served file, but its local path lies beside Game/.
        File.Delete(Path.Combine(GameFolder, "Data", "level1.dat"));
        var downloader = new B2FileDownloader("<B2_KEY_ID>", "<B2_APPLICATION_KEY>", "<B2_BUCKET_NAME>");
        var files = new List<SyncFileItem>
        {
            new() { FileName = "../linux-tsg/QuaviRa.exe", LastModified = DateTime.Now },
            new() { FileName = "Data/level1.dat", LastModified = DateTime.Now },
        };
        await downloader.DownloadFilesAsync(files, "", "", _ => { }, () => { });

        Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "linux-tsg", "QuaviRa.exe")));
        Assert.True(File.Exists(Path.Combine(GameFolder, "Data", "level1.dat")));

        // A file that the bucket does not hold fails the run, which then does not report completion.
        var completed = false;
        await downloader.DownloadFilesAsync([new() { FileName = "Data/missing.dat" }], "", "", _ => { }, () => completed = true);
        Assert.False(completed);

        // A run cancelled while it authenticates leaves no token; a later single file authenticates anew.
        var cancelled = new B2FileDownloader("<B2_KEY_ID>", "<B2_APPLICATION_KEY>", "<B2_BUCKET_NAME>");
        var run = cancelled.DownloadFilesAsync([], "", "", _ => { }, () => { });
        cancelled.StopDownloads();
        await run;
        Assert.NotNull(await cancelled.DownloadFileToPathAndReadContentAsync("latest.json", target));
    }

    [Fact]
    public void Diff_takes_the_files_whose_size_or_hash_differs_or_that_are_missing()
    {
        var local = new SyncFileStructure { Files = { new() { FileName = "same.dat", FileSize = 10, Hash = "a" }, new() { FileName = "changed.dat", FileSize = 10, Hash = "---" }, new() { FileName = "grown.dat", FileSize = 5 } } };
        var latest = new SyncFileStructure { Files = { new() { FileName = "same.dat", FileSize = 10, Hash = "a" }, new() { FileName = "changed.dat", FileSize = 10, Hash = "b" }, new() { FileName = "grown.dat", FileSize = 6 }, new() { FileName = "new.dat", FileSize = 1 } } };

        Configuration.IsLan = false;
        Assert.Equal(new[] { "changed.dat", "grown.dat", "new.dat" }, new SyncService().ComputeDiff(local, latest).Select(f => f.FileName));

        // In LAN mode local files are not hashed, so only the size counts.
        Configuration.IsLan = true;
        try
        {
            Assert.Equal(new[] { "grown.dat", "new.dat" }, new SyncService().ComputeDiff(local, latest).Select(f => f.FileName));
        }
        finally
        {
            Configuration.IsLan = false;
        }
    }
}
