using Avalonia.Controls;

namespace QuaviRa.Launcher;

public partial class LogsWindow : Window {
    public LogsWindow() {
        InitializeComponent();
    }

    /// <summary>
    /// Keeps one message per line by adding a newline only when missing.
    /// </summary>
    public void Log(string message)
    {
        // Add a line break if the message doesn't end with one
        if (!message.EndsWith("\n"))
        {
            message += "\n";
        }
        
        // Messages arriving before the text block exists are dropped.
        if (LogsText != null)
        {
            LogsText.Text += message;
        }
    }
}
