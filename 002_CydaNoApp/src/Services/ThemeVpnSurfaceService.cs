using Microsoft.UI;
using Microsoft.UI.Xaml;
using Windows.UI;

namespace CydaNo.App.Services;

/// <summary>
/// Colours of the plan and location surfaces for the light and the dark theme.
/// </summary>
internal sealed record ThemeVpnSurfaceColors(
    Color PlanAccent,
    Color PlanBorder,
    Color PlanSelectedSurface,
    Color PlanSurface,
    Color PlanSuccess,
    Color PlanWarning);

internal static class ThemeVpnSurfaceService
{
    private static readonly ThemeVpnSurfaceColors Light = new(
        PlanAccent: ColorHelper.FromArgb(0xFF, 0x00, 0x67, 0xC0),
        PlanBorder: ColorHelper.FromArgb(0xFF, 0xD1, 0xD1, 0xD1),
        PlanSelectedSurface: ColorHelper.FromArgb(0xFF, 0xE5, 0xF1, 0xFB),
        PlanSurface: ColorHelper.FromArgb(0xFF, 0xFF, 0xFF, 0xFF),
        PlanSuccess: ColorHelper.FromArgb(0xFF, 0x0F, 0x7B, 0x0F),
        PlanWarning: ColorHelper.FromArgb(0xFF, 0x9D, 0x5D, 0x00));

    private static readonly ThemeVpnSurfaceColors Dark = new(
        PlanAccent: ColorHelper.FromArgb(0xFF, 0x4C, 0xC2, 0xFF),
        PlanBorder: ColorHelper.FromArgb(0xFF, 0x3D, 0x3D, 0x3D),
        PlanSelectedSurface: ColorHelper.FromArgb(0xFF, 0x1F, 0x3A, 0x4D),
        PlanSurface: ColorHelper.FromArgb(0xFF, 0x2B, 0x2B, 0x2B),
        PlanSuccess: ColorHelper.FromArgb(0xFF, 0x6C, 0xCB, 0x5F),
        PlanWarning: ColorHelper.FromArgb(0xFF, 0xFC, 0xE1, 0x00));

    /// <summary>
    /// An element theme of Default follows the application's theme.
    /// </summary>
    internal static ApplicationTheme ResolveTheme(ElementTheme theme) => theme switch
    {
        ElementTheme.Dark => ApplicationTheme.Dark,
        ElementTheme.Light => ApplicationTheme.Light,
        _ => Application.Current?.RequestedTheme ?? ApplicationTheme.Light,
    };

    internal static ThemeVpnSurfaceColors GetColors(ApplicationTheme theme) =>
        theme == ApplicationTheme.Dark ? Dark : Light;
}
