using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using System.Web;

namespace QuaviRa.Launcher;

class Program
{
	// Initialization code. Don't use any Avalonia, third-party APIs or any
	// SynchronizationContext-reliant code before AppMain is called: things aren't initialized
	// yet and stuff might break.
	[STAThread]
	public static void Main(string[] args)
	{
		// A wou link arrives as the first argument. Its query value "t" becomes the login token,
		// or an empty string when absent. This must be set before the app starts.
		if (args.Length > 0 && Uri.TryCreate(args[0], UriKind.Absolute, out var value) &&
		    string.Equals(value.Scheme, "wou", StringComparison.OrdinalIgnoreCase)) {
			Engine.Instance.Token = HttpUtility.ParseQueryString(value.Query)?.Get("t") ?? "";
			Engine.Instance.TokenPassed = true;
			
			Console.WriteLine("Token received.");
        }

		BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
	}
	public static AppBuilder BuildAvaloniaApp()
		=> AppBuilder.Configure<App>()
			.UsePlatformDetect()
			.WithInterFont()
			.LogToTrace();
}
