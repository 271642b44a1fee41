/*
 * Drives the launcher's sign-in paths in a headless Avalonia window. Each test gets a fresh
 * MainWindow from Start, fills the fields through SignIn, then waits on which views become
 * visible. It also checks the launch argument string and the files in the game folder.
 * Engine.Instance is read directly for its download state, its accounts service and its token. The
 * two start-up download tests publish a large file first and wait for IsDownloading, so the
 * sign-in lands while that download still runs.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using QuaviRa.Launcher;
using QuaviRa.Launcher.Views;
using Xunit;
using static QuaviRa.Tests.LauncherSession;

namespace QuaviRa.Tests;

public class SignInTests
{
    /// <summary>
    /// Fills and submits the admin sign-in form; agree sets the privacy box so the refusal path can
    /// be driven, and user defaults to admin.
    /// </summary>
    private static void SignIn(MainWindow window, string password, bool agree = true, string user = "admin")
    {
        // The fields sit behind the WoU code panel, so Admin Login is clicked only while that
        // panel shows; a second call after a refused sign-in finds the fields open and skips the
        // click.
        if (window.LoginControl.RoomLoginPanel.IsEffectivelyVisible)
            Click(window, "Admin Login");
        Type(window, "UsernameBox", user);
        Type(window, "PasswordBox", password);
        Named<CheckBox>(window, "PrivacyCheckBox").IsChecked = agree;
        Click(window, "Login");
    }

    /// <summary>
    /// Read anew on each call, so a wait sees buttons added after an earlier read.
    /// </summary>
    private static BuildButton[] ChannelButtons(MainWindow window) =>
        window.BuildsControl.Channels.Children.OfType<BuildButton>().ToArray();

    [AvaloniaFact]
    public void Admin_sign_in_shows_Play_or_the_channels_and_the_chosen_download_ends_in_the_admin_room()
    {
        var window = Start();

        // The server chosen before signing in stays chosen, in the builds view's list too.
        window.ServerDropdownTop.SelectedIndex = 1;
        SignIn(window, "admin-secret");
        WaitUntil(() => window.BuildsControl.IsVisible && window.BuildsControl.PlayButton.IsVisible);
        Assert.True(window.BuildsControl.ServerDropdown.IsVisible);
        Click(window.BuildsControl, "Play");
        // With index 1 chosen above, Brazil in the server list, the string must end in -server
        // Brazil -l; \S+ accepts any join value.
        Assert.Matches(@"^-join \S+ -server Staging -admin -email admin@quavira\.example -language en-us -server Brazil -l$", LaunchArguments());

        // After Back no download runs, so the builds view offers the channels.
        Click(window, "Back");
        SignIn(window, "admin-secret");
        // The wait needs both four buttons and every one enabled, so the asserts below never run
        // against buttons still being filled in.
        WaitUntil(() => ChannelButtons(window).Length == 4 && ChannelButtons(window).All(b => b.Enabled));
        Assert.Equal(new[] { "Dev", "Stable", "RC", "Beta" }, ChannelButtons(window).Select(b => b.VersionName));
        Assert.All(ChannelButtons(window), b => Assert.Equal("0 MB", b.Details));
        Assert.All(ChannelButtons(window), b => Assert.NotEqual("-", b.Date));

        // A changed file of the same size differs by its hash.
        var data = Path.Combine(GameFolder, "Data", "level1.dat");
        var changed = File.ReadAllBytes(data);
        // XOR with 1 flips the lowest bit of the first byte, so the length is kept and only the
        // content differs; the file must hold at least one byte.
        changed[0] ^= 1;
        File.WriteAllBytes(data, changed);
        // The fourth button is Beta; its Start must fetch the changed file again before the admin
        // room opens, and the byte comparison then checks it against the served copy.
        Click(ChannelButtons(window)[3], "Start");
        WaitUntil(() => window.AdminRoomPanel.IsVisible);
        Assert.Equal(File.ReadAllBytes(Path.Combine(ServedBuild, "Data", "level1.dat")), File.ReadAllBytes(data));
    }

    [AvaloniaFact]
    public void Admin_sign_in_refusals_show_under_the_fields()
    {
        var window = Start();

        SignIn(window, "admin-secret", agree: false);
        // No wait here: the privacy refusal must already show when the Login click returns, while
        // the wrong password below needs WaitUntil.
        Assert.Equal("Please agree with the privacy policy", ErrorText(window));

        SignIn(window, "wrong");
        WaitUntil(() => ErrorText(window) == "Invalid username or password");
        Assert.False(window.BuildsControl.IsVisible);

        Click(window, "Back");
        // Back leads to the WoU code panel, not to the admin fields.
        Assert.True(window.LoginControl.RoomLoginPanel.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public void Privacy_Policy_opens_the_overlay_and_x_closes_it()
    {
        var window = Start();
        Click(window, "Admin Login");

        Click(window, "Privacy Policy");
        Assert.True(window.EulaPanel.IsVisible);

        Click(window.EulaWindow, "x");
        Assert.False(window.EulaPanel.IsVisible);
    }

    [AvaloniaFact]
    public void Admin_room_opens_when_the_start_up_download_ends_and_plays_the_chosen_code()
    {
        var big = PublishLargeFile();
        MainWindow window;
        try
        {
            window = Start(waitForSync: false);
            // Signed in while the start-up download runs; a sign-in before it would start another
            // index pass.
            Assert.True(SpinWait.SpinUntil(() => Engine.Instance.IsDownloading, 30000));
            SignIn(window, "admin-secret");
            WaitUntil(() => window.BuildsControl.IsVisible && window.BuildsControl.Progress.IsVisible);
            WaitUntil(() => window.AdminRoomPanel.IsVisible);
        }
        finally
        {
            // Deleted in finally, so the large file goes even when a wait fails.
            File.Delete(big);
        }

        var room = window.AdminRoomPanel;
        // The room code is taken as the first TextBlock with font size 32, then checked to be four
        // upper-case letters or digits.
        var code = room.GetLogicalDescendants().OfType<TextBlock>().First(t => t.FontSize == 32);
        Assert.Matches("^[0-9A-Z]{4}$", code.Text);

        var generated = code.Text;
        Click(room, "Change code");
        // After Change code, the first visible TextBox is the code input.
        var input = room.GetLogicalDescendants().OfType<TextBox>().First(t => t.IsEffectivelyVisible);
        input.Text = "";
        Click(room, "Save Code");
        Assert.Equal("WoU code cannot be empty", room.GetLogicalDescendants().OfType<TextBlock>().Last(t => t.Classes.Contains("errorLabel")).Text);
        // The refused code is not stored: Play still takes the code shown.
        Click(room, "Play");
        Assert.StartsWith($"-room {generated} -admin", LaunchArguments());
        PauseAfterLaunch();
        input.Text = " ab12 ";
        Click(room, "Save Code");
        // " ab12 " is stored as AB12, with the spaces trimmed and the letters upper-cased.
        Assert.Equal("AB12", code.Text);

        Click(room, "Join a different WoU");
        Click(room, "Play");
        Assert.Equal("Please enter a WoU code", room.GetLogicalDescendants().OfType<TextBlock>().Last(t => t.Classes.Contains("errorLabel")).Text);
        room.GetLogicalDescendants().OfType<TextBox>().First(t => t.IsEffectivelyVisible).Text = "wou9";
        Click(room, "Play");
        // wou9 likewise becomes WOU9 in the arguments, followed by -admin and the signed-in email.
        Assert.StartsWith("-room WOU9 -admin -email admin@quavira.example", LaunchArguments());

        Click(room, "Back");
        Assert.True(window.LoginControl.IsVisible);
        Assert.False(room.IsVisible);
    }

    [AvaloniaFact]
    public void Sign_in_during_the_start_up_download_shows_its_progress_and_then_Play()
    {
        var big = PublishLargeFile();
        try
        {
            var window = Start(waitForSync: false);
            Assert.True(SpinWait.SpinUntil(() => Engine.Instance.IsDownloading, 30000));
            SignIn(window, "player8-secret", user: "player8");
            WaitUntil(() => window.BuildsControl.IsVisible && window.BuildsControl.Progress.IsVisible);
            // No channel buttons exist while the progress shows.
            Assert.Empty(ChannelButtons(window));
            // The large file is still served until the download has ended, as it may not have
            // been asked for yet.
            WaitUntil(() => window.BuildsControl.PlayButton.IsVisible);
        }
        finally
        {
            File.Delete(big);
        }
    }

    [AvaloniaFact]
    public async Task A_wou_link_token_signs_in_only_when_the_server_issued_it()
    {
        Start();
        (await Engine.Instance.AccountsService.Login("player8", "player8-secret")).Then(() => { });
        var issued = Engine.Instance.Token;

        var window = Start(wouToken: issued);
        WaitUntil(() => window.BuildsControl.IsVisible);
        Assert.Equal("player8@quavira.example", window.BuildsControl.Username.Text);

        var refusals = CountInStandInLog("loginwithtoken");
        // Replacing the last four characters with AAAA gives a token the server did not issue.
        var refused = Start(wouToken: issued.Remove(issued.Length - 4) + "AAAA");
        WaitUntil(() => CountInStandInLog("loginwithtoken") > refusals);
        // After the refused request shows in the log, a further 500 ms passes, so a late switch to
        // the builds view would show before the asserts.
        var settled = DateTime.UtcNow.AddMilliseconds(500);
        WaitUntil(() => DateTime.UtcNow > settled);
        Assert.True(refused.LoginControl.IsVisible);
        Assert.False(refused.BuildsControl.IsVisible);
    }
}
