using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using QuaviRa.Launcher;
using QuaviRa.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(LauncherSession))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaviRa.Tests;

/// <summary>
/// Starts the launcher as Program does (its AppBuilder, on the headless platform) and drives its
/// windows as a user would. Needs the outside-servers stand-in: run the tests through
/// stubs/with-outside-servers.sh.
/// </summary>
public static class LauncherSession
{
    private static DateTime _lastLaunch;

    // Read once, at the first request: the servers of AnswerOnce are reached without the proxy.
    static LauncherSession() => Environment.SetEnvironmentVariable("no_proxy", OwnLoopback.ToString());

    private static readonly IPAddress OwnLoopback = IPAddress.Parse("127.0.0.2");

    public static AppBuilder BuildAvaloniaApp() => Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string GameFolder => Path.Combine(AppContext.BaseDirectory, "Game");

    public static string ServedBuild => Environment.GetEnvironmentVariable("OUTSIDE_SERVERS_BUILD")
        ?? throw new InvalidOperationException("Run the tests through stubs/with-outside-servers.sh");

    /// <summary>The stand-in's own address, where it also plays the WoU Box.</summary>
    public static string ProxyAddress => new Uri(Environment.GetEnvironmentVariable("http_proxy")!).Authority;

    /// <summary>
    /// A fresh session on an earlier install: Game/ holds an older, executable QuaviRa.exe and
    /// nothing else. Waits until the start-up sync is done, unless told not to.
    /// </summary>
    public static MainWindow Start(bool waitForSync = true, string? wouToken = null)
    {
        PauseAfterLaunch();

        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("https_proxy")))
            throw new InvalidOperationException("Run the tests through stubs/with-outside-servers.sh");

        var engine = Engine.Instance;
        engine.AccountsService.Signout();
        engine.RoomNumber = null;
        // As Program.Main does for a wou://join?t=TOKEN start argument.
        engine.Token = wouToken;
        engine.TokenPassed = wouToken != null;
        engine.IsDownloading = false;
        engine.IsDownloadComplete = false;
        engine.DisableBuildsClick = false;
        engine.SelectedServer = null;
        Configuration.IsLan = false;
        Configuration.LanUrl = "";
        engine.SelectedLanguageCode = "en-us";
        Localization.SetLanguage("en-us");
        File.Delete("woubox.txt");

        if (Directory.Exists(GameFolder))
            Directory.Delete(GameFolder, true);
        Directory.CreateDirectory(GameFolder);
        var game = Path.Combine(GameFolder, "QuaviRa.exe");
        File.WriteAllText(game, File.ReadAllText(Path.Combine(ServedBuild, "QuaviRa.exe")) + "# earlier install\n");
        File.SetUnixFileMode(game, File.GetUnixFileMode(game) | UnixFileMode.UserExecute);

        var window = new MainWindow();
        window.Show();
        if (waitForSync)
            WaitUntil(() => engine.IsDownloadComplete && window.BuildsControl.StatusLabel.Text == "Update successful.");
        return window;
    }

    /// <summary>Puts a 128 MiB file into the served build, so that its download takes a while.</summary>
    public static string PublishLargeFile()
    {
        var path = Path.Combine(ServedBuild, "Data", "big.dat");
        using (var file = File.Create(path))
            file.SetLength(128L * 1024 * 1024);
        return path;
    }

    public static int CountInStandInLog(string text) =>
        File.ReadAllText(Environment.GetEnvironmentVariable("OUTSIDE_SERVERS_LOG")!).Split(text).Length - 1;

    public static void WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition())
                return;
            if (watch.Elapsed.TotalSeconds > seconds)
                throw new TimeoutException("The launcher did not get there in time.");
            Thread.Sleep(20);
        }
    }

    /// <summary>Waits until the game was started and returns the arguments it got.</summary>
    public static string LaunchArguments()
    {
        var file = Path.Combine(GameFolder, "launch-args.txt");
        WaitUntil(() => File.Exists(file) && File.ReadAllText(file).Length > 0);
        _lastLaunch = DateTime.UtcNow;
        var arguments = File.ReadAllText(file).Trim();
        File.Delete(file);
        return arguments;
    }

    /// <summary>ProcessService ignores a launch within three seconds of the one before.</summary>
    public static void PauseAfterLaunch()
    {
        var sinceLaunch = DateTime.UtcNow - _lastLaunch;
        if (sinceLaunch < TimeSpan.FromSeconds(3.2))
            Thread.Sleep(TimeSpan.FromSeconds(3.2) - sinceLaunch);
    }

    /// <summary>
    /// A server on a free port of a loopback address of its own, reached without the proxy: it
    /// answers its first request, which completes asked, with 200 and this body once release has
    /// completed. Returns its address.
    /// </summary>
    public static string AnswerOnce(string body, out Task asked, Task? release = null)
    {
        var request = new TaskCompletionSource();
        asked = request.Task;
        var probe = new TcpListener(OwnLoopback, 0);
        probe.Start();
        var address = $"http://{OwnLoopback}:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            request.SetResult();
            await (release ?? Task.CompletedTask);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
            listener.Stop();
        });
        return address;
    }

    public static T Named<T>(Control root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(c => c.Name == name && c.IsEffectivelyVisible);

    /// <summary>The visible button showing this caption, as text or as a WouButton's label.</summary>
    public static Button ButtonShowing(Control root, string caption) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible &&
            (b.Content as string == caption || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == caption)));

    public static void Click(Control root, string caption)
    {
        ButtonShowing(root, caption).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    public static void Type(Control root, string textBoxName, string text) => Named<TextBox>(root, textBoxName).Text = text;

    public static string ErrorText(Control root) => Named<TextBlock>(root, "ErrorLabel").Text;
}
