/*
 * Registers a per-user URI scheme in the Windows registry when the app initializes, so that a link
 * of that scheme starts this executable with the link as its argument. It then loads the XAML and,
 * under a classic desktop lifetime, creates the main window.
 */
using System;
using System.Diagnostics;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using QuaviRa.Launcher;
using Result = QuaviRa.Launcher.Result;
namespace QuaviRa.Launcher;

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Win32;

public class App : Application
{
	const string UriScheme = "wou";
	const string FriendlyName = "WoU Protocol";
	
	private static void RegisterUriScheme()
	{
		if (!OperatingSystem.IsWindows()) return;

		using var url = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\Classes\{UriScheme}")!;

		var appPath = Process.GetCurrentProcess().MainModule?.FileName;
		if (string.IsNullOrEmpty(appPath)) return;

		// Schemaeintrag
		url.SetValue("", $"URL:{FriendlyName}");
		// An empty "URL Protocol" value is what marks the key as a URL scheme handler for Windows.
		url.SetValue("URL Protocol", "");

		// Icon (optional)
		using (var icon = url.CreateSubKey("DefaultIcon")!)
			icon.SetValue("", $"{appPath},1");

		// Open-Command
		using (var open = url.CreateSubKey(@"shell\open\command")!)
			open.SetValue("", $"\"{appPath}\" \"%1\"");
	}
	
	public override void Initialize()
	{
		RegisterUriScheme();  
		AvaloniaXamlLoader.Load(this);
	}

	public override void OnFrameworkInitializationCompleted()
	{
		if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			desktop.MainWindow = new MainWindow();
		}

		base.OnFrameworkInitializationCompleted();
	}
}
