using Microsoft.UI.Xaml;

namespace CydaNo.App.Services;

/// <summary>
/// Reads the theme the main window shows, which follows the Windows app mode.
/// </summary>
internal static class WindowsThemeMonitor
{
    /// <summary>
    /// Read on every call; Default when no window content is shown yet.
    /// </summary>
    internal static ElementTheme CurrentTheme =>
        (Application.Current as App)?.MainWindow?.Content is FrameworkElement root
            ? root.ActualTheme
            : ElementTheme.Default;
}
