/*
 * Lets the user reach a LAN server, either by an automatic scan or by typing an address, and then
 * moves on to the builds display. The panel builds all its controls once, keeps references to them
 * in fields, and switches between auto and manual mode only by changing which controls are
 * visible. A scan started by SearchForServer reports progress through the LanFinder's
 * ScanProgressChanged event. It ends in OnServerFound, which stores the URL in Configuration and
 * goes straight on, or in OnException, which shows the error. Entering manual mode, a manual
 * connect and a reset stop any running scan first, and _isManualMode stops a late scan failure
 * from covering the manual-entry controls.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Markup.Declarative;
using QuaviRa.Launcher.Components;


namespace QuaviRa.Launcher.Views;

public class LanConnectPanel : ViewBase
{
    TextBlock _errorLabel;
    TextBlock _lookingForServerLabel;
    WouButton _playButton;
    WouButton _retryButton;

    /// <summary>
    /// This is a read-only TextBox that cannot take focus, styled as a tiny scrollable status text;
    /// every path in this class keeps it hidden.
    /// </summary>
    TextBox _ipStatus;

    TextBox _manualIp;
    TextBlock _enterIpLabel;
    WouButton _manualConnectButton;
    WouButton _manualToggleButton;
    WouButton _autoSearchButton;
    /// <summary>
    /// This is true from OnManualModeToggle until OnAutoModeToggle or ResetAndStartAutoScan. While
    /// it is true, OnException returns early.
    /// </summary>
    bool _isManualMode = false;
    ProgressBar _scanProgress;
    /// <summary>
    /// This builds the controls for both modes in one vertical stack. The manual-mode label, IP
    /// box, Connect and Automatic Search buttons start hidden, while the progress bar, Retry and
    /// Continue start visible. After this, the other methods only flip IsVisible and Text.
    /// </summary>
    protected override object Build() => new StackPanel
    {
        Orientation = Avalonia.Layout.Orientation.Vertical,
        Width = 260,
        VerticalAlignment = VerticalAlignment.Top,
        Children =
        {
            new TextBlock { Classes = { "header" }, Text = Localization.T("Connect"), Margin = new Avalonia.Thickness(0,96,0,0), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },

                new TextBlock().Name("LookingForServerLabel").Ref(out _lookingForServerLabel)
                    .Classes("label")
                    .Text(Localization.T("LookingForWoUBox")).Margin(new Avalonia.Thickness(0, 66, 0, 20))
                    .HorizontalAlignment(Avalonia.Layout.HorizontalAlignment.Center),

                new TextBlock { Name = "ErrorLabel" }.Ref(out _errorLabel)
                    .Classes("errorLabel")
                    .Text("")
                    .HorizontalAlignment(Avalonia.Layout.HorizontalAlignment.Center)
                    .MinHeight(20)
                    .Margin(new Avalonia.Thickness(0, 20, 0, 0)),

                new TextBlock().Ref(out _enterIpLabel)
                    .Classes("label")
                    .Text(Localization.T("EnterIpAddress"))
                    .HorizontalAlignment(Avalonia.Layout.HorizontalAlignment.Center)
                    .IsVisible(false)
                    .Margin(new Avalonia.Thickness(5, 20, 0, 0)),

                new TextBox { Name = "ManualIp" }.Ref(out _manualIp)
                    .Classes("customBackground")
                    .IsVisible(false)
                    .MaxLines(1)
                    .Width(260)
                    .Margin(new Avalonia.Thickness(0, 5, 0, 0)),

                new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 100,
                    Value = 0,
                    Width = 260,
                    Margin = new Avalonia.Thickness(0, 10, 0, 0)
                }.Ref(out _scanProgress),

                new TextBox { Name = "IpStatus" }.Ref(out _ipStatus)
                    .Classes("label")
                    .HorizontalAlignment(Avalonia.Layout.HorizontalAlignment.Center)
                    .Margin(new Avalonia.Thickness(0, 32, 0, 0))
                    .Background(Brushes.Transparent) // hide label's background
                    .Width(380)
                    .FontSize(7) // change font size of the label
                    .Foreground(Brushes.MidnightBlue)
                    .Focusable(false)
                    .IsReadOnly(true)
                    .MaxLines(28)
                    .IsVisible(false)
                    .Text("")
                    .ScrollViewer_HorizontalScrollBarVisibility(Avalonia.Controls.Primitives.ScrollBarVisibility.Visible),

                new WouButton()
                    .Caption(Localization.T("ConnectManually"))
                     .Ref(out _manualToggleButton)
                    .OnClick(OnManualModeToggle)
                    .Margin(new Avalonia.Thickness(0, 16, 0, -10)),

                new WouButton()
                    .Caption(Localization.T("Retry"))
                    .Ref(out _retryButton)
                     .OnClick(async () => { try { await SearchForServer(); } catch (Exception ex) { OnException(ex); } })
                    .Margin(new Avalonia.Thickness(0, 20, 0, 20)),

                new WouButton()
                    .Caption(Localization.T("Connect"))
                    .Ref(out _manualConnectButton)
                    .IsVisible(false)
                    .OnClick(OnManualConnectClicked)
                    .Margin(new Avalonia.Thickness(0, 0,0, -10)),

                  new WouButton()
                    .Caption(Localization.T("AutomaticSearch"))
                    .Ref(out _autoSearchButton)
                    .IsVisible(false) // hide
                    .OnClick(OnAutoModeToggle)
                    .Margin(new Avalonia.Thickness(0, 0, 0, -10)),

                new WouButton()
                    .Caption(Localization.T("Continue"))
                    .Ref(out _playButton)
                    .OnClick(OnPlayClicked)
                    .Margin(new Avalonia.Thickness(0, 20, 0, -10))
                    .WithWidth(180)
        }
    };

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // This calls Reload on every language change so the view can show the texts for the new
        // language.
        Localization.LanguageChanged += () => Reload();
        // Scan progress arrives through this event rather than through the awaited search result.
        Engine.Instance.LanFinder.ScanProgressChanged += OnScanProgressChanged;
    }

    /// <summary>
    /// This puts the panel back in its initial auto-mode state, clears the typed address and the
    /// error, and hides Continue until a server is found. It then awaits StopScanning before
    /// SearchForServer, so an earlier scan is ended before a fresh one begins.
    /// </summary>
    public async Task ResetAndStartAutoScan()
    {

        _isManualMode = false;

        _enterIpLabel.IsVisible = false;
        _manualIp.IsVisible = false;
        _manualIp.Text = string.Empty;

        _manualConnectButton.IsVisible = false;
        _autoSearchButton.IsVisible = false;
        _manualToggleButton.IsVisible = true;
        _retryButton.IsVisible = true;

        _errorLabel.Text = string.Empty;
        _errorLabel.IsVisible = true;

        _playButton.IsVisible = false;
        _ipStatus.IsVisible = false;
        _scanProgress.IsVisible = true;
        _lookingForServerLabel.IsVisible = true;

        await Engine.Instance.LanFinder.StopScanning();
        await SearchForServer();
    }


    private void OnScanProgressChanged(int pct)
    {
        // The event may be raised off the UI thread, so the assignment is posted to Avalonia's UI
        // thread. A pct of 0 to 100 fits the bar's Minimum and Maximum.
        Dispatcher.UIThread.Post(() =>
        {
            _scanProgress.Value = pct;
        });
    }

    /// <summary>
    /// This shows a failed search's message, hides the searching label and brings Retry back. It
    /// applies only in auto mode.
    /// </summary>
    private void OnException(Exception ex)
    {
        if (_isManualMode)
            return; // ignore background callback

        _errorLabel.IsVisible = true;
        _errorLabel.Text = ex.Message;
        _lookingForServerLabel.IsVisible = false;
        _retryButton.IsVisible = true;
    }

    /// <summary>
    /// Both a finished scan and a manual connect reach this method. The work is posted to the UI
    /// thread because the scan result may arrive on another thread.
    /// </summary>
    private void OnServerFound(string url)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The localized FoundServerAt text needs a {0} placeholder to receive the URL.
            _lookingForServerLabel.Text = string.Format(Localization.T("FoundServerAt"), url);
            // LanUrl and IsLan are set before OnPlayClicked runs, so the builds display sees the
            // chosen server.
            Configuration.LanUrl = url;
            Configuration.IsLan = true;
            _errorLabel.IsVisible = false;
            _playButton.IsVisible = true;
            _retryButton.IsVisible = false;
              OnPlayClicked(); // jump directly without user clicking on play button
        });
    }


    /// <summary>
    /// This serves both as the Continue button's handler and as the automatic next step after a
    /// server is found. Either way it hands control to the main window's builds display.
    /// </summary>
    private async void OnPlayClicked()
    {
          Engine.Instance.UI.MainWindow.DisplayBuilds();
    }

    private async void OnManualConnectClicked()
    {
        _errorLabel.Text = "";
        // Trimming means an entry of only spaces becomes empty and fails the check below without
        // stopping the scan.
        string? input = _manualIp?.Text?.Trim();

        if (string.IsNullOrWhiteSpace(input))
        {
            _errorLabel.Text = Localization.T("InvalidManualAddress");
            return;
        }

        // The scan is stopped only once there is an address to try.
        await Engine.Instance.LanFinder.StopScanning(); // cancel auto-scan

        // The LanFinder checks the typed address. A non-blank return value is taken as the server
        // URL, while null or blank shows the same invalid-address error.
        string? result = await Engine.Instance.LanFinder.TrySetManualServer(input);
        if (!string.IsNullOrWhiteSpace(result))
        {
              OnServerFound(result);
        }
        else
        {
            _errorLabel.Text = Localization.T("InvalidManualAddress");
        }
    }

    private async void OnManualModeToggle()
    {
        // The flag is set before awaiting StopScanning, so an exception raised by the ending scan
        // is ignored by OnException instead of showing its error and Retry over the manual
        // controls.
        _isManualMode = true;

        await Engine.Instance.LanFinder.StopScanning();

        _lookingForServerLabel.IsVisible = false;
        _retryButton.IsVisible = false;

        _errorLabel.IsVisible = true;
        _errorLabel.Text = "";
        _playButton.IsVisible = false;
        _ipStatus.IsVisible = false;
        _scanProgress.IsVisible = false;

        _enterIpLabel.IsVisible = true;
        _manualIp.IsVisible = true;
        _manualConnectButton.IsVisible = true;
        _autoSearchButton.IsVisible = true;
        _manualToggleButton.IsVisible = false;
    }


    /// <summary>
    /// This returns to auto mode and starts a new search. Unlike ResetAndStartAutoScan, it keeps
    /// the typed address and does not call StopScanning first.
    /// </summary>
    private async void OnAutoModeToggle()
    {
        _isManualMode = false;

        _enterIpLabel.IsVisible = false;
        _manualIp.IsVisible = false;
        _manualConnectButton.IsVisible = false;
        _autoSearchButton.IsVisible = false;
        _manualToggleButton.IsVisible = true;
        _retryButton.IsVisible = true;

        _lookingForServerLabel.IsVisible = true;
        _scanProgress.IsVisible = true;

        await SearchForServer();
    }


    /// <summary>
    /// The error, Continue and Retry stay hidden while searching, and only OnServerFound or
    /// OnException makes them visible again. The awaited result passes success to OnServerFound
    /// through Then and failure to OnException through Catch.
    /// </summary>
    public async Task SearchForServer()
    {
        _errorLabel.IsVisible = false;
        _playButton.IsVisible = false;
        _retryButton.IsVisible = false;
        _lookingForServerLabel.IsVisible = true;
        _lookingForServerLabel.Text = Localization.T("LookingForWoUBox");

        (await Engine.Instance.LanFinder.SearchForLanServer())
            .Then(OnServerFound)
            .Catch(OnException);
    }

    /// <summary>
    /// This only stops the LanFinder scan and leaves every control's visibility unchanged.
    /// </summary>
    public async Task CancelServerSearch()
    {
        await Engine.Instance.LanFinder.StopScanning();
    }
}
