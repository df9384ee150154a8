using H.NotifyIcon.Core;
using Microsoft.UI.Xaml;
using CydaNo.App.Services;
using CydaNo.App.Views;
using CydaNo.Core.Vpn;
using Drawing = System.Drawing;

namespace CydaNo.App;

/// <summary>
/// The one window: a frame that starts on the welcome page, and a tray icon that follows the VPN
/// state. Only the online path reads App.Services, to open a saved session; the offline proof path
/// shows the welcome page alone.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Long enough for the Connected state to be seen before the window goes to the tray.
    /// </summary>
    private static readonly TimeSpan ConnectedHideDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Exit waits for at most one tunnel stop before the window closes.
    /// </summary>
    private static readonly TimeSpan ExitDisconnectBound = TunnelIpcTimeouts.Default.StopTunnel;

    private readonly ConnectedAutoHideController _autoHide = new();
    private readonly Dictionary<TrayConnectionState, IntPtr> _trayIcons = new();
    private readonly string _iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "CydaNo.ico");
    private readonly TrayIconWithContextMenu? _trayIcon;
    private bool _exiting;

    public MainWindow(bool isProofOffline)
    {
        InitializeComponent();
        AppWindow.SetIcon(_iconPath);
        Closed += (_, _) => _trayIcon?.Dispose();
        RootFrame.Navigate(typeof(WelcomePage));

        // The tray (for the VPN) and the saved session belong to the online path only.
        if (!isProofOffline)
        {
            _trayIcon = new TrayIconWithContextMenu
            {
                Icon = GetTrayIcon(TrayConnectionState.Off),
                ToolTip = ToolTipFor(TrayConnectionState.Off, null),
                ContextMenu = new PopupMenu
                {
                    Items =
                    {
                        // Menu clicks arrive on the tray's own thread, so each is queued to the UI.
                        new PopupMenuItem("Open CydaNo", (_, _) => DispatcherQueue.TryEnqueue(RestoreFromTray)),
                        new PopupMenuItem("Disconnect", (_, _) => DispatcherQueue.TryEnqueue(DisconnectFromTray)),
                        new PopupMenuItem("Exit", (_, _) => DispatcherQueue.TryEnqueue(ExitFromTray)),
                    },
                },
            };
            _trayIcon.Create();
            _ = OpenSavedSessionAsync();
        }
    }

    /// <summary>
    /// A session saved on this device opens the signed-in home, whose load restores the session
    /// (or signs out) and the wanted protection.
    /// </summary>
    private async Task OpenSavedSessionAsync()
    {
        AppServices? services = ((App)Application.Current).Services;
        if (services is not null
            && await services.SessionStore.ReadAsync() is not null
            && RootFrame.Content is WelcomePage)
        {
            RootFrame.Navigate(typeof(AuthenticatedHomePage));
        }
    }

    /// <summary>
    /// Shows the state on the tray icon and its tooltip, and hides the window once for each new
    /// Connected unless the user restores it first.
    /// </summary>
    internal void UpdateVpnState(VpnConnectionSnapshot snapshot)
    {
        if (_trayIcon is null)
        {
            // Without a tray icon a hidden window could not be brought back.
            return;
        }

        TrayConnectionState state = snapshot.State switch
        {
            VpnConnectionState.Disconnected => TrayConnectionState.Off,
            VpnConnectionState.Connected => TrayConnectionState.Connected,
            VpnConnectionState.Error => TrayConnectionState.Error,
            _ => TrayConnectionState.Connecting,
        };

        _trayIcon.UpdateIcon(GetTrayIcon(state));
        _trayIcon.UpdateToolTip(ToolTipFor(state, snapshot.LocationName));
        if (_autoHide.Observe(snapshot.State) is { } ticket)
        {
            _ = HideWhenConnectedAsync(ticket);
        }
    }

    private async Task HideWhenConnectedAsync(ConnectedAutoHideTicket ticket)
    {
        await Task.Delay(ConnectedHideDelay);
        if (_autoHide.TryConsume(ticket))
        {
            AppWindow.Hide();
        }
    }

    private void RestoreFromTray()
    {
        _autoHide.ManualRestore();
        AppWindow.Show();
        Activate();
    }

    private async void DisconnectFromTray()
    {
        if (RootFrame.Content is AuthenticatedHomePage page)
        {
            await page.DisconnectFromTrayAsync();
        }
    }

    private async void ExitFromTray()
    {
        if (_exiting)
        {
            return;
        }

        _exiting = true;
        if (RootFrame.Content is AuthenticatedHomePage page)
        {
            using CancellationTokenSource bound = new(ExitDisconnectBound);
            try
            {
                await page.DisconnectForExitAsync(bound.Token).WaitAsync(bound.Token);
            }
            catch (Exception)
            {
                // Exit goes on whatever the disconnect ended with.
            }
        }

        Close();
    }

    private static string ToolTipFor(TrayConnectionState state, string? locationName) => state switch
    {
        TrayConnectionState.Connected when !string.IsNullOrEmpty(locationName) => $"CydaNo: protected ({locationName})",
        TrayConnectionState.Connected => "CydaNo: protected",
        TrayConnectionState.Connecting => "CydaNo: connecting",
        TrayConnectionState.Error => "CydaNo: connection error",
        _ => "CydaNo: protection off",
    };

    /// <summary>
    /// The app icon, with a dot in the theme's accent, success or warning colour for connecting,
    /// connected and error. Each state's icon is made once.
    /// </summary>
    private IntPtr GetTrayIcon(TrayConnectionState state)
    {
        if (_trayIcons.TryGetValue(state, out IntPtr handle))
        {
            return handle;
        }

        using Drawing.Icon icon = new(_iconPath, 32, 32);
        using Drawing.Bitmap bitmap = icon.ToBitmap();
        if (state != TrayConnectionState.Off)
        {
            ThemeVpnSurfaceColors colors = ThemeVpnSurfaceService.GetColors(
                ThemeVpnSurfaceService.ResolveTheme(WindowsThemeMonitor.CurrentTheme));
            Windows.UI.Color color = state switch
            {
                TrayConnectionState.Connected => colors.PlanSuccess,
                TrayConnectionState.Connecting => colors.PlanAccent,
                _ => colors.PlanWarning,
            };
            using Drawing.Graphics graphics = Drawing.Graphics.FromImage(bitmap);
            using Drawing.SolidBrush brush = new(Drawing.Color.FromArgb(color.A, color.R, color.G, color.B));
            graphics.FillEllipse(brush, 16, 16, 16, 16);
        }

        handle = bitmap.GetHicon();
        _trayIcons[state] = handle;
        return handle;
    }
}
