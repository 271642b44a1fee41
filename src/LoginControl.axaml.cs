/*
 * Shows one of three login panels at a time (room code, credentials, LAN connect), keeps
 * Configuration.IsLan in step with the visible panel, and raises ModeChanged with whether LAN mode
 * is active.
 */
using Avalonia.Controls;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using QuaviRa.Launcher.Views;

namespace QuaviRa.Launcher;

public partial class LoginControl : UserControl {
    /// <summary>
    /// The bool argument is true only when the LAN connect panel has just become visible.
    /// </summary>
    public event EventHandler<bool>? ModeChanged;

    public LoginControl() {
        InitializeComponent();
        
        // Set initial state to room login
        RoomLoginPanel.IsVisible = true;
        LanConnectPanel.IsVisible = false;
        LoginPanel.IsVisible = false;
    }

    public async Task ToggleLanConnect() {
        // The direction comes from the LAN panel's current visibility, so each call flips it; from
        // credentials login it enters LAN mode.
        bool isNowLanMode = !LanConnectPanel.IsVisible;

        if (isNowLanMode) {
            Engine.Instance.UI.MainWindow.DisplayLogin();
            
            LanConnectPanel.IsVisible = true;
            LoginPanel.IsVisible = false;
            RoomLoginPanel.IsVisible = false;
            
            Configuration.IsLan = true;
            ModeChanged?.Invoke(this, true);
            
            // Automatically start scanning for servers
            LanConnectPanel.ResetAndStartAutoScan();
        } else {
            // Stops the running server scan before the LAN panel is hidden.
            LanConnectPanel.CancelServerSearch();
        }

        Engine.Instance.UI.MainWindow.DisplayLogin();

        LanConnectPanel.IsVisible = isNowLanMode;
        LoginPanel.IsVisible = false;
        // Leaving LAN mode always returns to room login, not credentials login.
        RoomLoginPanel.IsVisible = !LanConnectPanel.IsVisible;
        Configuration.IsLan = isNowLanMode;
        ModeChanged?.Invoke(this, LanConnectPanel.IsVisible);
    }
    
    public void SwitchToCredentialsLogin() {
        Configuration.IsLan = false;
        LanConnectPanel.IsVisible = false;
        LoginPanel.IsVisible = true;
        RoomLoginPanel.IsVisible = false;
        ModeChanged?.Invoke(this, false);
    }
    
    public void SwitchToRoomLogin() {
        Configuration.IsLan = false;
        LanConnectPanel.IsVisible = false;
        LoginPanel.IsVisible = false;
        RoomLoginPanel.IsVisible = true;
        ModeChanged?.Invoke(this, false);
    }
}
