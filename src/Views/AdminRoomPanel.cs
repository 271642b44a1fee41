/*
 * Shows a four-character room code built from the logged-in username and today's date, lets the
 * user replace that code or type a different room's code, and starts the game with the chosen one.
 * Build creates the controls and keeps references in nullable fields, which the handlers later
 * dereference with '!', so every handler relies on Build having run first. Each time the panel
 * becomes visible the code is generated again, which overwrites any code the user saved earlier.
 * Two flags hold the panel's state: _isEditingRoomCode switches the main section between the label
 * and the text box, and _isInJoinMode decides which code Play uses. Play writes the code to
 * Engine.Instance.RoomNumber and then launches the game process.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Declarative;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using QuaviRa.Launcher.Components;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System.Security.Cryptography;
using System.Text;

namespace QuaviRa.Launcher.Views
{
    public class AdminRoomPanel : ViewBase
    {
        TextBlock? _roomCodeLabel;
        TextBox? _roomCodeInput;
        Button? _refreshButton;
        Button? _joinDifferentRoomLink;
        WouButton? _playButton;
        StackPanel? _mainContent;
        StackPanel? _joinDifferentContent;
        TextBox? _joinRoomCodeInput;
        TextBlock? _errorLabel;

        /// <summary>
        /// Set only by the join link and by the join section's Back button, and read only in
        /// OnPlayClicked.
        /// </summary>
        bool _isInJoinMode = false;
        /// <summary>
        /// When true, the refresh button saves the text box's contents; when false, it opens the
        /// box for editing.
        /// </summary>
        bool _isEditingRoomCode = false;
        /// <summary>
        /// Holds the last generated or saved code, which Play uses outside join mode; it stays
        /// empty until the panel first becomes visible.
        /// </summary>
        string _currentRoomCode = "";

        protected override object Build()
        {
            // The image and the stack panel share one Grid cell, so the stack draws on top of the
            // background. The main section and the join section are sibling panels that are shown
            // and hidden in turn, while the error label and the Play button sit outside both so
            // they show in either mode.
            return new Grid
            {
                Children =
                {
                    new Image
                    {
                        // Loaded from the application's embedded assets through an avares URI.
                        Source = new Bitmap(AssetLoader.Open(new Uri("avares://QuaviRa/Assets/simple_panel.png")))
                    }.Width(450).Height(500),
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Vertical,
                        Width = 300,
                        VerticalAlignment = VerticalAlignment.Top,
                        Children =
                        {
                            new TextBlock()
                                .HorizontalAlignment(HorizontalAlignment.Center)
                                .Classes("header")
                                .Margin(0, 64, 0, 0)
                                .Text("WoU CODE"),
                            new Button
                            {
                                Classes = { "UnderlineButton" },
                                HorizontalAlignment = HorizontalAlignment.Left,
                                Margin = new Thickness(-20, -40, 0, 0),
                                Content = "Back",
                            }.OnClick(_ => OnBackClicked()),
                            new StackPanel
                            {
                                Orientation = Avalonia.Layout.Orientation.Vertical,
                            }.Ref(out _mainContent).Children(
                                new TextBlock()
                                    .FontSize(32)
                                    .HorizontalAlignment(HorizontalAlignment.Center)
                                    .Classes("header")
                                    .Margin(0, 50, 0, 0)
                                    .Ref(out _roomCodeLabel)
                                    .Text(""),
                                
                                new TextBox
                                {
                                    Classes = { "customBackground" },
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    Margin = new Thickness(0, 10, 0, 0),
                                    Width = 200,
                                    FontSize = 20,
                                    Text = "",
                                    IsVisible = false
                                }.Ref(out _roomCodeInput).MaxLines(1),

                                new Button
                                {
                                    Classes = { "UnderlineButton" },
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    Margin = new Thickness(0, 10, 0, 0),
                                    Content = "Change code",
                                }.Ref(out _refreshButton).OnClick(_ => OnRefreshClicked()),

                                new Button
                                {
                                    Classes = { "UnderlineButton" },
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    Margin = new Thickness(0, 10, 0, 0),
                                    Content = "Join a different WoU",
                                }.Ref(out _joinDifferentRoomLink).OnClick(_ => OnJoinDifferentRoomClicked())
                            ),
                            
                            new StackPanel
                            {
                                Orientation = Avalonia.Layout.Orientation.Vertical,
                                IsVisible = false
                            }.Ref(out _joinDifferentContent).Children(
                                new TextBlock()
                                    .Classes("label")
                                    .HorizontalAlignment(HorizontalAlignment.Center)
                                    .Margin(0, 40, 0, 0)
                                    .Text("WoU Code"),
                                
                                new TextBox
                                {
                                    Classes = { "customBackground" },
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    Margin = new Thickness(0, 10, 0, 0),
                                    Width = 200,
                                    FontSize = 20,
                                    Text = ""
                                }.Ref(out _joinRoomCodeInput).MaxLines(1),

                                new Button
                                {
                                    Classes = { "UnderlineButton" },
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    Margin = new Thickness(0, 10, 0, 0),
                                    Content = "Back"
                                }.OnClick(_ => OnBackToMyRoomClicked())
                            ),
                            
                            new TextBlock()
                                .HorizontalAlignment(HorizontalAlignment.Center)
                                .Margin(0, 20, 0, 0)
                                .Ref(out _errorLabel)
                                .Classes("errorLabel")
                                .Text(""),

                            new WouButton()
                                .Ref(out _playButton)
                                .Margin(0, 30, 0, 0)
                                .Caption("Play")
                                .OnClick(OnPlayClicked)
                        }
                    }
                }
            };
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The panel listens to its own property changes so it can react when its visibility
            // changes.
            PropertyChanged += OnPropertyChanged;
        }

        private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only a change to visible triggers this, so hiding the panel leaves the code as it
            // is.
            if (e.Property == IsVisibleProperty && e.NewValue is bool isVisible && isVisible)
            {
                GenerateRoomCode();
            }
        }

        private void GenerateRoomCode()
        {
            // The label and the edit box both get the new code, so the box starts from it when the
            // user next edits.
            _currentRoomCode = GenerateRoomCodeFromUsername(Engine.Instance.Username);
            _roomCodeLabel!.Text = _currentRoomCode;
            _roomCodeInput!.Text = _currentRoomCode;
        }

        private string GenerateRoomCodeFromUsername(string username)
        {
            using (var sha256 = SHA256.Create())
            {
                // Hashes the UTF-8 bytes of the username joined to the local date in yyyyMMdd
                // form. The same user therefore gets the same code all day and a new one after
                // local midnight. A null username concatenates as an empty string, so only the
                // date is hashed.
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(username + DateTime.Now.ToString("yyyyMMdd")));
                var result = new StringBuilder();
                // Only the first four bytes of the 32-byte SHA-256 digest are used, which gives
                // 36^4 possible codes.
                for (int i = 0; i < 4; i++)
                {
                    // Each byte maps to 0–9 then A–Z; for example byte 200 gives 200 % 36 = 20,
                    // which becomes 'A' + 10 = 'K', and byte 7 gives '7'. Because 256 = 7·36 + 4,
                    // indices 0–3 arise from eight byte values each and the rest from seven.
                    var charIndex = hash[i] % 36;
                    if (charIndex < 10)
                        result.Append((char)('0' + charIndex));
                    else
                        result.Append((char)('A' + charIndex - 10));
                }
                return result.ToString();
            }
        }

        private void OnRefreshClicked()
        {
            if (_isEditingRoomCode)
            {
                // The typed code is trimmed and upper-cased with no length or character check, so
                // a saved code may be any length.
                var typedRoomCode = _roomCodeInput!.Text?.Trim()?.ToUpper() ?? "";
                // On empty input the panel stays in edit mode with the box still shown, and only
                // the error text changes; the stored code stays as it was.
                if (string.IsNullOrWhiteSpace(typedRoomCode))
                {
                    _errorLabel!.Text = "WoU code cannot be empty";
                    return;
                }
                _currentRoomCode = typedRoomCode;
                _roomCodeLabel!.Text = _currentRoomCode;
                // Saving swaps back to the label. From then on the button caption reads "Refresh
                // Code" instead of the initial "Change code".
                _roomCodeLabel.IsVisible = true;
                _roomCodeInput.IsVisible = false;
                _refreshButton!.Content = "Refresh Code";
                _isEditingRoomCode = false;
                _errorLabel!.Text = "";
            }
            else
            {
                // Entering edit mode hides the label and shows the box, whose text is the current
                // code or whatever was last typed into it.
                _roomCodeLabel!.IsVisible = false;
                _roomCodeInput!.IsVisible = true;
                // Focus is set so the user can type straight away.
                _roomCodeInput.Focus();
                _refreshButton!.Content = "Save Code";
                _isEditingRoomCode = true;
            }
        }

        private void OnJoinDifferentRoomClicked()
        {
            // Switching to join mode does not leave edit mode, so an open edit box is still
            // showing when the user returns.
            _isInJoinMode = true;
            _mainContent!.IsVisible = false;
            _joinDifferentContent!.IsVisible = true;
            _joinRoomCodeInput!.Focus();
            // Any error from the other section is cleared so it does not carry over.
            _errorLabel!.Text = "";
        }

        private void OnBackToMyRoomClicked()
        {
            _isInJoinMode = false;
            _mainContent!.IsVisible = true;
            _joinDifferentContent!.IsVisible = false;
            _errorLabel!.Text = "";
        }

        private void OnPlayClicked()
        {
            string roomCodeToUse;
            
            if (_isInJoinMode)
            {
                // The join code is read from the box at click time and is never stored in
                // _currentRoomCode, so leaving join mode brings back the user's own code.
                roomCodeToUse = _joinRoomCodeInput!.Text?.Trim()?.ToUpper() ?? "";
                if (string.IsNullOrWhiteSpace(roomCodeToUse))
                {
                    _errorLabel!.Text = "Please enter a WoU code";
                    return;
                }
            }
            else
            {
                // Outside join mode, text still unsaved in the edit box is ignored, and Play uses
                // the last generated or saved code.
                roomCodeToUse = _currentRoomCode;
            }

            // The room code is set on the engine before the process is launched.
            Engine.Instance.RoomNumber = roomCodeToUse;
            var gameFolder = Configuration.OutputFolder;
            
            Console.WriteLine("Starting game process at " + gameFolder);
            // The executable name is passed together with the configured output folder to the
            // engine's process service.
            Engine.Instance.ProcessService.Launch(gameFolder, "UnityCrashHandler64.exe");
        }

        private void OnBackClicked()
        {
            // The flags and the join box are not reset here; only the code is regenerated, when
            // the panel is next shown.
            Engine.Instance.UI.MainWindow.DisplayLogin();
        }
    }
}
