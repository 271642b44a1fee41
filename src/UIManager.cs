/*
 * Gives the launcher one place to drive the main window: status, progress and button changes are
 * posted to the Avalonia UI thread, so they can be called from background threads, and a message
 * box runs a callback once closed. InjectMainWindow must run before any posted call, since those
 * use MainWindow without a null check.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;

namespace QuaviRa.Launcher;

public class UIManager
{
    public MainWindow MainWindow { get; private set; }
    public LogsWindow LogsWindow { get; private set; }
    public void InjectMainWindow(MainWindow window)
    {
        MainWindow = window;
        LogsWindow = new LogsWindow();
    }

    public void SetStatusText(string text)
    {
        Dispatcher.UIThread.Post(() => MainWindow.BuildsControl.SetStatusText(text));
    }

    public void Log(string message)
    {
        // Unlike the other members, this calls the logs window directly on the caller's thread,
        // and does nothing before InjectMainWindow.
        LogsWindow?.Log(message);
    }

    public void ShowMessageBox(string content, Action onOkPressed)
    {
        Dispatcher.UIThread.Post(
            () =>
            {
                var msgBox = MessageBoxManager.GetMessageBoxCustom(new MessageBoxCustomParams
                {
                    ContentMessage = content,
                    ButtonDefinitions = new[]
                    {
                        new ButtonDefinition { Name = "Close", IsCancel = true },
                    },
                    WindowDecorations = Avalonia.Controls.WindowDecorations.None,
                    ShowInCenter = true,
                    Topmost = true,
                    WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen
                });
                // The callback runs in a continuation once the window's task completes, however it
                // was closed, and not necessarily on the UI thread.
                msgBox.ShowWindowAsync().ContinueWith(t =>
                {
                    onOkPressed?.Invoke();
                });
            });
    }

    public void SetProgress(float progress)
    {
        Dispatcher.UIThread.Post(() => MainWindow.BuildsControl.SetProgress(progress));
    }

    public void ShowPlayButton()
    {
        Dispatcher.UIThread.Post(() => MainWindow.BuildsControl.ShowPlayButton());
    }

    public void ShowProgress()
    {
        Dispatcher.UIThread.Post(() => MainWindow.BuildsControl.ShowProgress());
    }
}
