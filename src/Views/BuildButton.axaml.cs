/*
 * Backs one launcher entry for a deploy channel, showing its version name, a relative build date
 * and details, and switching between selected and unselected looks. Selecting an entry writes its
 * channel and a per-channel output folder into the shared Configuration and creates that folder if
 * needed. The parameterized constructor routes start-button clicks to a caller-supplied callback
 * and keeps the button caption translated. Release-notes clicks open a per-channel changelog in
 * the main window. DeployChannel should be assigned before selection or clicks, because every
 * handler reads it only at that moment.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Declarative;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using QuaviRa.Launcher.Components;

namespace QuaviRa.Launcher.Views;

public partial class BuildButton : UserControl
{
    public BuildButton()
    {
        InitializeComponent();
    }
    private void OnStartClicked()
    {

    }
    public DeployChannel DeployChannel { get; set; }

    public bool IsSelected { get; set; }
    public bool Enabled { get; set; }

    public string Image { get; set; }

    public string ImageSelected { get; set; }

    public string BorderImageName { get; set; }

    public string VersionName
    {
        get => VersionNameLabel.Content.ToString();
        set => VersionNameLabel.Content = value;
    }


    public string Date
    {
        get => DateLabel.Text;
        set
        {
            // Only this exact invariant-culture pattern, with the 24-hour "HH" field, is turned into
            // relative text. Any other string, null included, is shown unchanged.
            if (DateTime.TryParseExact(value, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out var cd))
            {
                DateLabel.Text = StringUtils.TimeAgo(cd);
            }
            else
            {
                DateLabel.Text = value;
            }
            // The tooltip always gets the raw input, so the exact timestamp stays visible even
            // when the label shows relative text.
            DateLabel!.ToolTip_Tip(value);
        }
    }
    public string Details
    {
        get => DetailsLabel.Text;
        set => DetailsLabel.Text = value;
    }

    public void SetSelect(bool selected)
    {
        try
        {
            BackgroundImage.Source = new Bitmap(
                Avalonia.Platform.AssetLoader.Open(
                    new Uri(selected ? "avares://QuaviRa/Assets/bg-selected.png" : "avares://QuaviRa/Assets/bg-not-selected.png")
                )
            );
            // Only the selected entry updates Configuration, so the most recently selected channel
            // decides where files go.
            if (selected)
            {
                Configuration.Channel = DeployChannel;
                // Production maps to a "Game" folder and other channels to "Game." plus the
                // channel name. For example, a base directory of "C:\App\" with Nightly gives
                // "C:\App\/Game.Nightly/", then "C:/App//Game.Nightly/", then
                // "C:/App/Game.Nightly/".
                Configuration.OutputFolder = (AppDomain.CurrentDomain.BaseDirectory + (DeployChannel == DeployChannel.Production ? "/Game/" : "/Game." + DeployChannel + "/")).Replace('\\', '/').Replace("//", "/");
                if (!Directory.Exists(Configuration.OutputFolder))
                {
                    Directory.CreateDirectory(Configuration.OutputFolder);
                }
                Opacity = 1.0;
            }
            else
            {
                Opacity = 0.5;
                Cursor = null;
            }

        }
        catch (Exception e)
        {
            throw;
        }
    }
    /// <summary>
    /// Opacity here depends on Enabled rather than on selection: 1 when enabled, otherwise 0.5 with
    /// the cursor cleared.
    /// </summary>
    public void SetFullOpacity()
    {
        if (Enabled)
        {
            Opacity = 1;
            return;
        }
        Opacity = 0.5;
        Cursor = null;

    }

    public BuildButton(Action<DeployChannel> action, string image, int width, string borderImage = "stable release nightly border.png")
    {
        InitializeComponent();
        Image = image;
        Width = width;
        // The callback reads DeployChannel at click time, so a channel assigned after construction
        // is the one passed.
        StartButton.OnClick(() =>
        {
            action(DeployChannel);
        });

        StartButton.Caption(Localization.T("Start"));

        // Without this handler, a language switch would leave the caption in the previous
        // language.
        Localization.LanguageChanged += () =>
        {
            StartButton.Caption(Localization.T("Start"));
        };
        if (string.IsNullOrEmpty(borderImage))
        {
            borderImage = "border.png";
        }

        PointerPressed += (sender, args) =>
        {
            if (Enabled == false)
                return;
        };
    }


    private void ReleaseNotesClicked(object? sender, RoutedEventArgs e)
    {
        // Channels not listed here fall through to the default changelog entry.
        switch (DeployChannel)
        {
            case DeployChannel.Production:
                Engine.Instance.UI.MainWindow.DisplayChangelog("https://artifacts.example/changelog.php?gid=24791474");
                break;
            case DeployChannel.Nightly:
                Engine.Instance.UI.MainWindow.DisplayChangelog("https://artifacts.example/changelog.php?gid=213310627");
                break;
            case DeployChannel.Stable:
                Engine.Instance.UI.MainWindow.DisplayChangelog("https://artifacts.example/changelog.php?gid=1551786118");
                break;
            case DeployChannel.ReleaseCandidate:
                Engine.Instance.UI.MainWindow.DisplayChangelog("https://artifacts.example/changelog.php?gid=622084647");
                break;
            default:
                Engine.Instance.UI.MainWindow.DisplayChangelog("https://artifacts.example/changelog.php?gid=0");
                break;
        }

    }
}
