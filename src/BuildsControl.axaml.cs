/*
 * A launcher panel that moves between three views: a row of deploy-channel buttons, a download
 * progress view with a cancel button, and a play button with a server dropdown. Which view shows
 * depends on state shared through Engine.Instance: RoomNumber, IsDownloading, IsDownloadComplete,
 * IsAdmin and DisableBuildsClick. Pressing a channel button sets Configuration.Channel, blocks
 * further clicks, starts indexing local files and shows progress. ShowPlayButton later either
 * unblocks clicks and offers the server list, or launches the game when a room number is set.
 * CancelDownload stops downloads and restores the channel buttons.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using QuaviRa.Launcher.Views;

namespace QuaviRa.Launcher;

public partial class BuildsControl : UserControl
{
    /// <summary>
    /// FillServers replaces this collection with a new one rather than editing it, so the reference
    /// changes on every refill.
    /// </summary>
    public ObservableCollection<ServerModel> Servers { get; set; } = new ObservableCollection<ServerModel>();
    
    public BuildsControl()
    {
        // Only the status label starts visible; FillDeployChannels or ShowProgress decides what
        // follows.
        InitializeComponent();
        Progress.IsVisible = false;
        StatusLabel.IsVisible = true;
        PlayButton.IsVisible = false;
        CancelButton.IsVisible = false;
        ServerDropdown.IsVisible = false;
        
        // The title, subtitle and cancel texts are set only in OnLanguageChanged, so they stay as
        // the markup defines them until this event fires.
        Localization.LanguageChanged += OnLanguageChanged;
        FillServers();
    }
    
    /// <summary>
    /// With a room number, the channel buttons are hidden and the panel either shows progress or
    /// launches the game at once. Without one, a running download only restores the progress or
    /// play view. Otherwise the buttons are rebuilt.
    /// </summary>
    public void FillDeployChannels()
    {
        if (!String.IsNullOrWhiteSpace(Engine.Instance.RoomNumber))
        {
            Channels.IsVisible = false;
            TitleLabel.IsVisible = true;
            SubtitleLabel.IsVisible = true;
            if (!Engine.Instance.IsDownloadComplete) {
                StatusLabel.IsVisible = true;
                StatusLabel.Text = Localization.T("RetrievingLatestPatchDefinition");
                ShowProgress();
            } else {
                Progress.IsVisible = false;
                StatusLabel.IsVisible = true;
                StatusLabel.Text = Localization.T("TheGameIsStartingNow");
                string outputFolder = Configuration.OutputFolder;
                Console.WriteLine($"Starting game process at {outputFolder}");
                Engine.Instance.ProcessService.Launch(outputFolder, "UnityCrashHandler64.exe");
            }
        } else {
            if (Engine.Instance.IsDownloading) {
                if (!Engine.Instance.IsDownloadComplete) {
                    Engine.Instance.UI.ShowProgress();
                } else {
                    if (!String.IsNullOrWhiteSpace(Engine.Instance.RoomNumber))
                    {
                        string outputFolder = Configuration.OutputFolder;
                        Console.WriteLine($"Starting game process at {outputFolder}");
                        Engine.Instance.ProcessService.Launch(outputFolder, "UnityCrashHandler64.exe");
                    } else {
                        Engine.Instance.UI.ShowPlayButton();
                    }
                }
                // Returning here keeps the current buttons in place while a download is running.
                return;
            }
            // Clearing first keeps repeated calls from adding the same buttons twice.
            Channels.Children.Clear();
            if (Configuration.IsLan)
            {
                {
                    // A LAN build offers only Production, labelled "Beta". A non-admin user gets
                    // it at width 300, since it is their only button.
                    BuildButton btn = GetChannelButton(DeployChannel.Production, "Beta", "production-icon.png");
                    if (!Engine.Instance.IsAdmin) btn.Width = 300;
                    Channels.Children.Add(btn);
                }
            }
            else
            {
                // Admins get Nightly, Stable and RC before Production. Each GetChannelButton call
                // writes Configuration.Channel, so once the list is built it holds Production.
                if (Engine.Instance.IsAdmin)
                {
                    Channels.Children.Add(GetChannelButton(DeployChannel.Nightly, "Dev", "nightly-icon.png"));
                    Channels.Children.Add(GetChannelButton(DeployChannel.Stable, "Stable", "stable-icon.png"));
                    Channels.Children.Add(GetChannelButton(DeployChannel.ReleaseCandidate, "RC", "rc-icon.png"));
                }

                {
                    BuildButton btn = GetChannelButton(DeployChannel.Production, "Beta", "production-icon.png");
                    if (!Engine.Instance.IsAdmin) btn.Width = 300;
                    Channels.Children.Add(btn);
                }
            }
        }
    }
    /// <summary>
    /// The button is created disabled with "-" placeholders. It becomes enabled only when the
    /// callback returns non-null channel details; null details force enabled to false whatever the
    /// caller passed.
    /// </summary>
    private BuildButton GetChannelButton(DeployChannel channel, string name, string icon, bool enabled = true)
    {
        Configuration.Channel = channel;
        BuildButton btn = new BuildButton(OnChannelButtonSelected, icon ?? "", 150, channel == DeployChannel.Production ? "production border.png" : "");
        btn.DeployChannel = channel;
        btn.Enabled = false;
        btn.VersionName = name; // name replaces default value of version
        btn.Date = "-" ;
        btn.Details = "-";
        btn.SetFullOpacity();
        Engine.Instance.SyncService.LoadLatestDefinitionTemp(channel, (channelDetails) =>
        {
            // The definition callback can arrive off the UI thread, so all control updates are
            // posted to the dispatcher.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                string dateString = "-";
                long downloadSize = 0;
                if (channelDetails != null)
                {
                    // DateTime.MinValue is treated as "no build date", and the "-" placeholder
                    // stays.
                    if (channelDetails.BuildDate != DateTime.MinValue)
                        dateString = channelDetails.BuildDate.ToString("dd/MM/yyyy HH:mm:ss");
                    long fileSize = channelDetails.TotalSize;
                    // TotalSize is divided by 1024 twice and cut to whole megabytes. For example,
                    // 157286400 gives 150, shown as "150 MB", and anything under 1 MiB shows as "0
                    // MB".
                    downloadSize = (long)((float)fileSize / 1024 / 1024);
                } else {
                    enabled = false;
                }
                btn.Enabled = enabled;
                btn.Date = dateString;
                btn.Details = $"{downloadSize} MB";
                btn.SetFullOpacity();
            });
        });
        return btn;
    }

    private void OnChannelButtonSelected(DeployChannel channel)
    {
        // Clicks are ignored after a channel has been chosen. CancelDownload and ShowPlayButton
        // clear this flag again.
        if (Engine.Instance.DisableBuildsClick)
        return;
        
Console.WriteLine($"Build button pressed {channel}");
BuildButton button = null;
// If no button matches the channel, only Configuration.Channel changes and no work starts.
foreach (Control ctrl in Channels.Children)
{
    if (ctrl is BuildButton buildButton && buildButton.DeployChannel == channel)
        button = buildButton;
}

Configuration.Channel = channel;
if (button != null)
{
    // The click lock is set before the engine work starts, so a second click during that work is
    // ignored.
    Engine.Instance.DisableBuildsClick = true;
    Engine.Instance.IndexLocalFiles(true);
    Engine.Instance.UI.ShowProgress();
    Channels.IsVisible = false;
    }   
    }
    public void RefreshChannelsDisplay()
    {
        // Every build button gets its full opacity back, whether or not it is enabled.
        foreach (Control ctrl in Channels.Children)
        {
            if(ctrl is BuildButton buildButton)
            buildButton.SetFullOpacity();
        }
    }
    public void SetStatusText(string text)
    {
        StatusLabel.Text = text;
    }
    public void SetProgress(float percentage)
    {
        // The value is passed to the control as given, with no clamping here.
        Progress.Value = percentage;
    }
    /// <summary>
    /// Stops all downloads, brings back the title and channel buttons, unblocks clicks, then shows
    /// the login view.
    /// </summary>
    private void CancelDownload()
    {
        Engine.Instance.StopAllDownloads();
        Progress.IsVisible = false;
        StatusLabel.IsVisible = false;
        PlayButton.IsVisible = false;
        ServerDropdown.IsVisible = false;
        CancelButton.IsVisible = false;
        TitleLabel.IsVisible = true;
        SubtitleLabel.IsVisible = true;
        Channels.IsVisible = true;
        // This text is not localized, unlike the other status messages.
        StatusLabel.Text = "Select one of the buttons below to start your experience";
        Engine.Instance.DisableBuildsClick = false;
        Engine.Instance.UI.MainWindow.BuildsControl.RefreshChannelsDisplay();
        Engine.Instance.UI.MainWindow.DisplayLogin();
    }

    public void ShowProgress()
    {
        // Play and server choice are hidden while downloading, so only progress, status and cancel
        // remain.
        PlayButton.IsVisible = false;
        Progress.IsVisible = true;
        StatusLabel.IsVisible = true;
        CancelButton.IsVisible = true;
        ServerDropdown.IsVisible = false;
        CancelButton.Title = Localization.T("Cancel");
    }
    /// <summary>
    /// Without a room number, the player chooses a server and presses Play. With one, the game
    /// starts without waiting for input.
    /// </summary>
    public async Task ShowPlayButton()
    {
        Progress.IsVisible = false;
        CancelButton.IsVisible = false;
        if (String.IsNullOrWhiteSpace(Engine.Instance.RoomNumber))
        {
            PlayButton.IsVisible = true;
            ServerDropdown.IsVisible = true;
            Engine.Instance.DisableBuildsClick = false;
            Engine.Instance.UI.MainWindow.BuildsControl.RefreshChannelsDisplay();
            // The server list is reloaded each time Play appears, so it picks up any changes from
            // ServerList.
            FillServers();
        }
        else if (!String.IsNullOrWhiteSpace(Engine.Instance.RoomNumber))
        {
            TitleLabel.IsVisible = true;
            SubtitleLabel.IsVisible = true;
            StatusLabel.Text = Localization.T("TheGameIsStartingNow");
            // A 1.5 second pause keeps the "starting" message visible before the game process
            // launches.
            await Task.Delay(1500);
            string outputFolder = Configuration.OutputFolder;
            Console.WriteLine($"Starting game process at {outputFolder}");
            Engine.Instance.ProcessService.Launch(outputFolder, "UnityCrashHandler64.exe");
        }
    }
    private void OnPlayPressed(object sender, RoutedEventArgs e)
    {
        string outputFolder = Configuration.OutputFolder;
        Console.WriteLine($"Starting game process at {outputFolder}");
        Engine.Instance.ProcessService.Launch(outputFolder, "UnityCrashHandler64.exe");
    }
    /// <summary>
    /// Keeps the server chosen before by matching its name, or falls back to the first entry. An
    /// empty list leaves the dropdown and Engine.Instance.SelectedServer unchanged.
    /// </summary>
    public void FillServers()
    {
        // Detached while the list is refilled, so resetting the source does not clear the chosen
        // server, and attached once again at the end.
        ServerDropdown.SelectionChanged -= OnServerSelected;
        Servers = ServerList.GetServers();
        ServerDropdown.ItemsSource = Servers;
        ServerDropdown.ItemTemplate = new FuncDataTemplate<ServerModel>((item, _) 
            => new TextBlock { Text = item?.Name }, false);

        if (Servers.Count > 0) {
            var selected = Servers.FirstOrDefault(s => s.Name == Engine.Instance.SelectedServer?.Name)
                        ?? Servers.FirstOrDefault();
            ServerDropdown.SelectedItem = selected;
            Engine.Instance.SelectedServer = selected;
        }

        ServerDropdown.SelectionChanged += OnServerSelected;
    }
    private void OnServerSelected(object sender, SelectionChangedEventArgs e)
    {
        // If the selected item is not a ServerModel, SelectedServer becomes null.
        Engine.Instance.SelectedServer = ServerDropdown.SelectedItem as ServerModel;
    }
    private void OnSignout(object sender, RoutedEventArgs e)
    {
        // Downloads are stopped before the account is signed out, so nothing keeps running after
        // signout.
        CancelDownload();
        Engine.Instance.AccountsService.Signout();
        Engine.Instance.UI.MainWindow.DisplayLogin();
    }

    private void OnLanguageChanged()
    {
        // These three texts are refreshed on every language change, since the constructor does not
        // set them.
        TitleLabel.Text = Localization.T("ChooseYourExperience");
        SubtitleLabel.Text = Localization.T("SelectOneOfTheButtons");
        CancelButton.Title = Localization.T("Cancel");
    }
}
