using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Declarative;
using QuaviRa.Launcher.Components;

namespace QuaviRa.Launcher.Views;

/// <summary>
/// Sign-in with user name and password; the privacy policy must be agreed to before a login
/// request is sent.
/// </summary>
public class LoginPanel : ViewBase
{
	private TextBox _username;
	private TextBox _password;
	private CheckBox _privacyCheckBox;
	private TextBlock _errorLabel;

	protected override object Build() => new StackPanel().Orientation(Orientation.Vertical).Width(260)
		.VerticalAlignment(VerticalAlignment.Top).Children(new TextBlock().Text(Localization.T("Login"))
			.HorizontalAlignment(HorizontalAlignment.Center).Margin(0, 64, 0, 0).Classes("header"),
			new TextBlock().Text(Localization.T("Username")).HorizontalAlignment(HorizontalAlignment.Left)
				.Margin(5, 20, 0, 0).Classes("label"),
			new TextBox().Ref(out _username).Name("UsernameBox").MaxLines(1).Margin(0, 5, 0, 0)
				.Classes("customBackground"),
			new TextBlock().Text(Localization.T("Password")).HorizontalAlignment(HorizontalAlignment.Left)
				.Margin(5, 10, 0, 0).Classes("label"),
			new TextBox().Ref(out _password).Name("PasswordBox").PasswordChar('*').MaxLines(1).Margin(0, 5, 0, 0)
				.Classes("customBackground"),
			new StackPanel().Orientation(Orientation.Horizontal).Margin(0, 10, 0, 0).Children(
				new CheckBox().Ref(out _privacyCheckBox).Name("PrivacyCheckBox").Content(Localization.T("IAgreeWithThe")),
				new Button().Name("PrivacyPolicyButton").VerticalAlignment(VerticalAlignment.Center).Classes("UnderlineButton")
					.Content(Localization.T("PrivacyPolicy")).OnClick(_ => Engine.Instance.UI.MainWindow.DisplayEula())),
			new TextBlock().Ref(out _errorLabel).Name("ErrorLabel").HorizontalAlignment(HorizontalAlignment.Center)
				.Margin(0, 5, 0, 0).Classes("errorLabel").Text(""),
			new WouButton().Margin(0, 5, 0, 0).Caption(Localization.T("Login")).OnClick(OnLoginClicked),
			new StackPanel().Orientation(Orientation.Horizontal).HorizontalAlignment(HorizontalAlignment.Center).Children(
				new TextBlock().Text(Localization.T("RegisterQuestion")).VerticalAlignment(VerticalAlignment.Center)
					.Classes("label"),
				new Button().Name("RegisterButton").Classes("UnderlineButton").Content(Localization.T("Register"))
					.OnClick(_ => Engine.Instance.UI.MainWindow.DisplayRegister())),
			new Button().Name("BackButton").HorizontalAlignment(HorizontalAlignment.Center).Classes("UnderlineButton")
				.Content(Localization.T("Back")).OnClick(_ => Engine.Instance.UI.MainWindow.LoginControl.SwitchToRoomLogin()));

	private async void OnLoginClicked()
	{
		if (_privacyCheckBox.IsChecked != true)
		{
			_errorLabel.Text = Localization.T("NeedPrivacy");
			return;
		}

		(await Engine.Instance.AccountsService.Login(_username.Text, _password.Text)).Then(() =>
		{
			Engine.Instance.UI.MainWindow.DisplayBuilds();
		}).Catch(ex =>
		{
			_errorLabel.Text = ex.Message;
			Console.WriteLine(ex);
		});
	}

	protected override void OnInitialized()
	{
		base.OnInitialized();
		Localization.LanguageChanged += Reload;
	}
}
