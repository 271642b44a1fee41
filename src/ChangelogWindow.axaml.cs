/*
 * Code-behind for a changelog control that builds its markup-defined layout, and whose close
 * handler calls HideChangelog on the main window reached through the static Engine.Instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using TheArtOfDev.HtmlRenderer.Avalonia;

namespace QuaviRa.Launcher
{
    public partial class ChangelogWindow : UserControl
    {
        public ChangelogWindow()
        {
            InitializeComponent();
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            Engine.Instance.UI.MainWindow.HideChangelog();
        }
    }
}
