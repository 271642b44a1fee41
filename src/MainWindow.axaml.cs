/*
 * Runs the launcher's main window. It shows one of the login, builds and admin room panels at a
 * time, and it opens and closes the EULA and changelog overlays. The constructor has to keep its
 * order: it hands the window to the engine, initializes the engine, sets the game folder and
 * ensures the file structure, starts a default production sync, and signs in with a passed token
 * if there is one. The language and server dropdowns write their choices back to Engine.Instance.
 * ApplyLocalization refreshes the visible texts after a language change.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TheArtOfDev.HtmlRenderer.Avalonia;
using QuaviRa.Launcher.Views;

namespace QuaviRa.Launcher;
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // The window is handed to Engine.Instance.UI before Initialize runs, so later engine UI
        // calls such as ShowProgress have a window to act on.
        Engine.Instance.UI.InjectMainWindow(this);
        Engine.Instance.Initialize();

        Configuration.OutputFolder = AppDomain.CurrentDomain.BaseDirectory + "/Game/";
        // Worked example: a base directory "C:\App\" first gives "C:\App\/Game/", then
        // "C:/App//Game/", and finally "C:/App/Game/".
        Configuration.OutputFolder = Configuration.OutputFolder.Replace('\\', '/').Replace("//", "/");
        // Runs only after OutputFolder has its final, normalized value.
        Engine.Instance.EnsureFileStructure();

        // Login is the starting view, and every other panel begins hidden.
        LoginControl.IsVisible = true;
        BuildsControl.IsVisible = false;
        AdminRoomPanel.IsVisible = false;
        EulaPanel.IsVisible = false;
        ChangelogPanel.IsVisible = false;

        LoginControl.ModeChanged += OnLoginModeChanged;

        InitiateDefaultSync();

        InitializeTopRightControls();
        Localization.LanguageChanged += ApplyLocalization;

        // A token from a wou:// start argument signs in without typing.
        if (Engine.Instance.TokenPassed)
            LoginWithPassedToken();
    }

    /// <summary>
    /// The constructor cannot await, so this async void method awaits LoginWithToken and passes
    /// DisplayBuilds to Then on the result.
    /// </summary>
    private async void LoginWithPassedToken()
    {
        (await Engine.Instance.AccountsService.LoginWithToken(Engine.Instance.Token)).Then(DisplayBuilds);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        // Only a left press on the background image or the bare window starts a drag. Presses on
        // child controls reach base.OnPointerPressed without moving the window.
        if (point.Properties.IsLeftButtonPressed)
        {
            // Only allow dragging when the press originated from the background or the window itself
            if (e.Source == BackgroundImage || e.Source == this)
            {
                BeginMoveDrag(e);
            }
        }

        base.OnPointerPressed(e);
    }

    public void DisplayBuilds()
    {
        BuildsControl.Username.Text = Engine.Instance.Email;
        LoginControl.IsVisible = false;
        BuildsControl.IsVisible = true;
        AdminRoomPanel.IsVisible = false;

        // An admin whose download is not complete sees progress instead of the channel buttons.
        // Indexing starts here only when no download is already running, so a second download does
        // not begin.
        if (Engine.Instance.IsAdmin && !Engine.Instance.IsDownloadComplete)
        {
            BuildsControl.Channels.IsVisible = false;
            BuildsControl.TitleLabel.IsVisible = true;
            BuildsControl.SubtitleLabel.IsVisible = true;

            Engine.Instance.UI.ShowProgress();

            if (!Engine.Instance.IsDownloading)
            {
                Configuration.Channel = DeployChannel.Production;
                Engine.Instance.IndexLocalFiles(IsIncremental: true);
            }
        }
        else
        {
            // In every other case the deploy channel buttons are filled for the user to pick from.
            BuildsControl.FillDeployChannels();
        }
    }

    public void DisplayRegister()
    {
        // Opens the register page outside the launcher, and the call is not awaited.
        Launcher.LaunchUriAsync(new Uri(Constants.RegisterUrl));
    }

    public void DisplayLogin()
    {
        LoginControl.IsVisible = true;
        BuildsControl.IsVisible = false;
        AdminRoomPanel.IsVisible = false;
    }

    public void DisplayAdminRoom()
    {
        LoginControl.IsVisible = false;
        BuildsControl.IsVisible = false;
        AdminRoomPanel.IsVisible = true;
    }

    public void DisplayEula()
    {
        EulaPanel.IsVisible = true;
    }

    public void HideEula()
    {
        EulaPanel.IsVisible = false;
    }

    /// <summary>
    /// The old HTML is cleared and the loader is shown before the fetch, so stale changelog text
    /// never appears while the new page loads.
    /// </summary>
    public async void DisplayChangelog(string url)
    {
        ChangelogPanel.IsVisible = true;

        ChangelogWindow.HtmlPanel.Text = "";
        ChangelogWindow.Loader.IsVisible = true;

        var html = await HtmlFetcher.FetchHtmlAsync(url);

        ChangelogWindow.HtmlPanel.Text = html;
        ChangelogWindow.Loader.IsVisible = false;
    }

    public void HideChangelog()
    {
        ChangelogPanel.IsVisible = false;
    }

    private void ChangelogClicked(object sender, RoutedEventArgs e)
    {
        DisplayChangelog(Constants.ChangelogProviderUrl);
    }

    private void OnLanConnectClicked(object sender, RoutedEventArgs e)
    {
        LoginControl.ToggleLanConnect();
    }

    public void SwitchToCredentialsLogin()
    {
        LoginControl.SwitchToCredentialsLogin();
    }

    private void OnLoginModeChanged(object sender, bool isLanMode)
    {
        // The credentials text is not localized; ApplyLocalization keeps the label of the current
        // mode.
        LanConnectButton.Content = isLanMode ? "Login using credentials" : "Connect to WoU Box";
    }

    private void InitiateDefaultSync()
    {
        // The callback ignores channelDetails. It sets the channel to Production and starts an
        // incremental index, the same steps as the admin path in DisplayBuilds.
        Engine.Instance.SyncService.LoadLatestDefinitionTemp(DeployChannel.Production, channelDetails =>
        {
            Configuration.Channel = DeployChannel.Production;
            Engine.Instance.IndexLocalFiles(IsIncremental: true);
        });
    }

    private void InitializeTopRightControls()
    {
        var languages = new[]
    {
        new LangItem("en-us", "English"),
        new LangItem("pt-br", "Português (Brasil)"),
        new LangItem("ro",    "Română"),
        new LangItem("de",    "Deutsch"),
        new LangItem("fr",    "Français")
    };

        LanguageDropdown.ItemsSource = languages;
        LanguageDropdown.DisplayMemberBinding = new Avalonia.Data.Binding("Display");

        // Codes match without regard to case, so "PT-BR" selects pt-br. A null or unknown code
        // such as "es" falls back to the first item, English.
        var currentLang = languages.FirstOrDefault(l => string.Equals(l.Code, Engine.Instance.SelectedLanguageCode, StringComparison.OrdinalIgnoreCase))
                           ?? languages.First();

        LanguageDropdown.SelectedItem = currentLang;

        LanguageDropdown.SelectionChanged += (_, __) =>
        {
            // The code is stored on the engine, the language is switched, and the texts are
            // refreshed right away.
            if (LanguageDropdown.SelectedItem is LangItem it)
            {
                Engine.Instance.SelectedLanguageCode = it.Code;
                Localization.SetLanguage(it.Code);
                ApplyLocalization();                            // refresh now
            }
        };

        var servers = ServerList.GetServers();

        ServerDropdownTop.ItemsSource = servers;
        ServerDropdownTop.DisplayMemberBinding = new Avalonia.Data.Binding("Name");

        // Servers are matched by Name. With no stored server or no match the first server is
        // chosen, and an empty list gives null.
        var selectedServer = servers.FirstOrDefault(s => s.Name == Engine.Instance.SelectedServer?.Name)
                               ?? servers.FirstOrDefault();

        ServerDropdownTop.SelectedItem = selectedServer;
        // Written back so the engine holds the same server the dropdown shows, even before any
        // change.
        Engine.Instance.SelectedServer = selectedServer;

        ServerDropdownTop.SelectionChanged += (_, __) =>
        {
            Engine.Instance.SelectedServer = ServerDropdownTop.SelectedItem as ServerModel;
        };

        ApplyLocalization();
    }

    // tiny helper for friendly language labels
    sealed class LangItem
    {
        /// <summary>
        /// Code is the key compared with SelectedLanguageCode and passed to Localization. Display
        /// is the text bound into the dropdown.
        /// </summary>
        public string Code { get; }
        public string Display { get; }
        public LangItem(string code, string display) { Code = code; Display = display; }
    }
    /// <summary>
    /// The button label follows whether the LAN connect panel is visible, so a refresh keeps the
    /// label of the current mode.
    /// </summary>
    private void ApplyLocalization()
    {
        // buttons / labels
        LanConnectButton.Content = LoginControl.LanConnectPanel.IsVisible ? "Login using credentials" : Localization.T("ConnectToWoUBox");

        LanguageLabelText.Text = Localization.T("LanguageLabel");
        ServerLabelText.Text = Localization.T("ServerLabel");

        // BuildsControl texts
        BuildsControl.TitleLabel.Text = Localization.T("ChooseYourExperience");
        BuildsControl.SubtitleLabel.Text = Localization.T("SelectOneOfTheButtons");
    }
}
