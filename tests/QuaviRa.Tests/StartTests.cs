/*
 * Checks the launcher's first state and its start-up sync. The window from Start is checked for
 * its WoU code view and its language and server lists. After Start, the game folder's files are
 * compared with the served build by bytes, by file mode and by write time.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using QuaviRa.Launcher;
using Xunit;
using static QuaviRa.Tests.LauncherSession;

namespace QuaviRa.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void Launcher_opens_on_the_WoU_code_view_with_the_language_and_server_choices()
    {
        var window = Start();

        Assert.True(window.LoginControl.RoomLoginPanel.IsEffectivelyVisible);
        Assert.False(window.BuildsControl.IsVisible);
        Assert.Equal("Enter WoU Code", window.LoginControl.GetLogicalDescendants().OfType<TextBlock>().First(t => t.IsEffectivelyVisible).Text);
        Assert.Equal("Connect to WoU Box", window.LanConnectButton.Content);
        Assert.NotNull(ButtonShowing(window, "Version 1.0.5"));
        // Only the count of languages is checked, five, not their names.
        Assert.Equal(5, window.LanguageDropdown.ItemCount);
        Assert.Equal(new[] { "Global", "Brazil", "India", "Europe", "Romania" },
            window.ServerDropdownTop.Items.Cast<ServerModel>().Select(s => s.Name));
        // Global, the first entry in the server list, is the one chosen at start.
        Assert.Equal("Global", Engine.Instance.SelectedServer.Name);
    }

    [AvaloniaFact]
    public void Start_up_sync_downloads_what_differs_into_Game()
    {
        Start();

        // Only these two files are compared, the executable and one data file.
        foreach (var file in new[] { "QuaviRa.exe", "Data/level1.dat" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(ServedBuild, file)), File.ReadAllBytes(Path.Combine(GameFolder, file)));
        // Updated in place, so the earlier install's execute bit stays.
        Assert.True(File.GetUnixFileMode(Path.Combine(GameFolder, "QuaviRa.exe")).HasFlag(UnixFileMode.UserExecute));
        // Each file gets the manifest's time, the served file's to the second.
        var served = File.GetLastWriteTimeUtc(Path.Combine(ServedBuild, "Data/level1.dat"));
        // Ticks modulo TicksPerSecond drops the part below a second, so a served time of
        // 10:00:05.7 becomes 10:00:05.0, which the game copy's time must equal.
        Assert.Equal(served.AddTicks(-(served.Ticks % TimeSpan.TicksPerSecond)), File.GetLastWriteTimeUtc(Path.Combine(GameFolder, "Data/level1.dat")));
    }
}
