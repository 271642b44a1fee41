/*
 * Hosts the launcher's action area, switching between a download state (progress bar, status text,
 * cancel button) and a ready state (play button) by toggling control visibility. Downloads are
 * stopped, builds shown and the game launched through the shared Engine.Instance. The server list
 * comes from an inline JSON array, loaded at construction and again when the play button appears.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using UI = Avalonia.Controls;

namespace QuaviRa.Launcher;

public partial class ActionSection : UserControl
{
    public ObservableCollection<ServerModel> Servers { get; set; } = new ObservableCollection<ServerModel>();
    public ActionSection()
    {
        // FillServers touches no controls, so it can run before InitializeComponent creates them.
        FillServers();
        InitializeComponent();
        // The initial state shows only the status label, with its prompt text.
        Progress.IsVisible = false;
        StatusLabel.IsVisible = true;
        PlayButton.IsVisible = false;
        CancelButton.IsVisible = false;
        ServerDropdown.IsVisible = false;
        SetStatusText("Select one of the buttons above to download.");
    }
    public void SetStatusText(string text)
    {
        StatusLabel.Content = text;
    }
    public void SetProgress(float percentage)
    {
        Progress.Value = percentage;
    }
    private void CancelDownload(object sender, RoutedEventArgs e)
    {
        // Downloads are stopped first, then the main window returns to the builds list.
        Engine.Instance.StopAllDownloads();
        Engine.Instance.UI.MainWindow.DisplayBuilds();
    }
    public void ShowProgress()
    {
        PlayButton.IsVisible = false;
        Progress.IsVisible = true;
        StatusLabel.IsVisible = true;
        CancelButton.IsVisible = true;
        ServerDropdown.IsVisible = false;
    }
    public void ShowPlayButton()
    {
        PlayButton.IsVisible = true;
        Progress.IsVisible = false;
        StatusLabel.IsVisible = false;
        CancelButton.IsVisible = false;
        ServerDropdown.IsVisible = false;
        // Building clicks are re-enabled and the channel display refreshed once a download
        // finishes.
        Engine.Instance.DisableBuildsClick = false;
        Engine.Instance.UI.MainWindow.BuildsControl.RefreshChannelsDisplay();
        FillServers();
    }
    private void OnPlayPressed(object sender, RoutedEventArgs e)
    {
        string outputFolder = Configuration.OutputFolder;
        Console.WriteLine("Starting game process at " + outputFolder);
        Engine.Instance.ProcessService.Launch(outputFolder, new string[] { "UnityCrashHandler64.exe" });
    }

    public void FillServers()
    {
        // Json.NET accepts the single-quoted strings used here.
        string serversStr = @"
		[
			{'name':'Development','serverUrl':'http://game-dev.example/'},
			{'name':'Brazil','serverUrl':'http://203.0.113.10/'},
			{'name':'Germany','serverUrl':'http://203.0.113.11/'},
			{'name':'Romania','serverUrl':'http://203.0.113.12/'},
			{'name':'India','serverUrl':'http://203.0.113.13/'},
		]";
        // Each call assigns a new collection to Servers rather than refilling the existing one.
        Servers = JsonConvert.DeserializeObject<ObservableCollection<ServerModel>>(serversStr);
    }
}
