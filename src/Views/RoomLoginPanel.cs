/*
 * Shows a room-code form that logs in through the account service and, on success, switches the
 * main window to its builds view; a link leads to credentials login instead. Build stores the code
 * box and error label in fields through Ref, and the click handler reads and updates them. A
 * language change rebuilds the panel so that every localized string is fetched again.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Declarative;
using QuaviRa.Launcher.Components;

namespace QuaviRa.Launcher.Views;

public class RoomLoginPanel : ViewBase
{
	private TextBlock _errorLabel;
	private TextBox _roomCode;

	protected override object Build() => new StackPanel().Orientation(Orientation.Vertical).Width(260)
		.VerticalAlignment(VerticalAlignment.Top).Children(new TextBlock().Text(Localization.T("EnterWoUCodeHeader"))
			.HorizontalAlignment(HorizontalAlignment.Center).Margin(0, 96, 0, 0).Classes("header"),
			new TextBlock().Text(Localization.T("WoUCode")).HorizontalAlignment(HorizontalAlignment.Left)
				.Margin(5, 60, 0, 0).Classes("label"),
			new TextBox().Ref(out _roomCode).Name("RoomCodeBox").MaxLines(1).Margin(0, 5, 0, 0)
				.Classes("customBackground"),
			new TextBlock().Ref(out _errorLabel).Name("ErrorLabel").HorizontalAlignment(HorizontalAlignment.Center)
				.Margin(0, 5, 0, 0).Classes("errorLabel").Text(""),
			new WouButton().Margin(0, 15, 0, 0).Caption(Localization.T("Play")).OnClick(OnLoginClicked),
			new Button().HorizontalAlignment(HorizontalAlignment.Center).Margin(0, 5, 0, 0).Classes("UnderlineButton")
				.Content("Admin Login").OnClick(_ => OnCredentialsLoginClicked()));

	private async void OnLoginClicked()
	{
		// The code box stays disabled while a login request is pending, so Play sends only one.
		if (!_roomCode.IsEnabled)
			return;
		// Whitespace-only input counts as empty, so the prompt is shown and no request is sent.
		if (string.IsNullOrWhiteSpace(_roomCode.Text))
		{
			_errorLabel.Text = Localization.T("PleaseEnterWoUCode");
			return;
		}

		// Disabled before the await so the guard above rejects repeated clicks; Finally re-enables
		// it after success or failure.
		_roomCode.IsEnabled = false;
		(await Engine.Instance.AccountsService.LoginWithRoomCode(_roomCode.Text)).Then(() =>
		{
			Engine.Instance.UI.MainWindow.DisplayBuilds();
		}).Catch(ex =>
		{
			// The exception message is shown to the user as it is, and the full exception goes to
			// the console.
			_errorLabel.Text = ex.Message;
			Console.WriteLine(ex);
		}).Finally(() =>
		{
			_roomCode.IsEnabled = true;
		});
	}

	private void OnCredentialsLoginClicked()
	{
		Engine.Instance.UI.MainWindow.SwitchToCredentialsLogin();
	}

	protected override void OnInitialized()
	{
		base.OnInitialized();
		Localization.LanguageChanged += OnLanguageChanged;
	}

	private void OnLanguageChanged()
	{
		Reload();
	}
}
