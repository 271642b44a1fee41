/*
 * User control that builds its markup layout, fills HtmlPanel with a fixed HTML privacy notice,
 * and whose close handler calls HideEula on the main window reached through Engine.Instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using TheArtOfDev.HtmlRenderer.Avalonia;

namespace QuaviRa.Launcher
{
    public partial class EULAWindow : UserControl
    {
        public EULAWindow()
        {
            // InitializeComponent has to run before HtmlPanel is touched, because this call loads
            // the markup in which that named element is defined.
            InitializeComponent();

            // HTML collapses the verbatim string's line breaks, so the visible spacing comes only
            // from the h2, br and ul tags, and the wrapping div sets the white text color.
            HtmlPanel.Text = @"<div style='color:white'><h2>Privacy Policy Notice</h2>

Thank you for participating at the QuaviRa play session. By participating at this session, you agree to the collection and use of information as outlined below:


<h2>Information We Collect:</h2>

We collect and store the following data for the purpose of analyzing player behavior and improving the game:
<br/>
<ul>
<li>Hardware specifications, operating system details, and IP address of your device</li>
<li>In-game metrics such as play session duration, progress, framerate, and common session-related information</li>
<li>Actions taken within the game, interactions with game elements, and gameplay patterns</li>
<li>Errors and other game logs for troubleshooting and enhancing performance</li>
<li>Email and username of the logged-in user (if applicable)</li>
</ul>

<h2>Purpose of Data Collection:</h2>

The collected data is used exclusively to improve the gaming experience, enhance gameplay features, and optimize the performance of the game. Analyzing player behavior, errors, and game logs helps us understand player preferences, refine game mechanics, and deliver a more tailored and enjoyable gaming experience.


<h2>Data Retention and Anonymization:</h2>


Personal data such as the usernames collected during playtesting or events are disconnected from performance-based data sets one week after the conclusion of the respective testing period or event.
<br/>
Performance-based data sets are anonymized thereafter, ensuring that any retained information is non-identifiable and used solely for statistical and analytical purposes.
<br/>
</div>
            ";
        }

        /// <summary>
        /// The handler ignores its sender and event arguments.
        /// </summary>
        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            Engine.Instance.UI.MainWindow.HideEula();
        }
    }
}
