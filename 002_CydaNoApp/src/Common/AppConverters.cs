/*
 * Value converters for one-way XAML bindings: three map a boolean to one of two theme colours, one
 * maps it to Visibility, and one title-cases a billing-period string. The three brush converters
 * read WindowsThemeMonitor.CurrentTheme on every call, pass it through
 * ThemeVpnSurfaceService.ResolveTheme and GetColors, and build a new SolidColorBrush each time.
 * Only a boxed true picks the first colour. Null, false or a non-boolean value picks the second.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using CydaNo.App.Services;

namespace CydaNo.App.Common;

public sealed class BooleanToSelectionBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, string language)
    {
        // The theme is read per conversion, not cached in the converter, so the chosen colour
        // follows whatever theme is current when the binding evaluates.
        var theme = WindowsThemeMonitor.CurrentTheme;
        var colors = ThemeVpnSurfaceService.GetColors(
            ThemeVpnSurfaceService.ResolveTheme(theme));
        return value is true
            ? new SolidColorBrush(colors.PlanAccent)
            : new SolidColorBrush(colors.PlanBorder);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, string language)
    {
        // Every converter here throws on ConvertBack, so bindings that use them must be one-way.
        throw new NotSupportedException();
    }
}

public sealed class BooleanToSelectedSurfaceBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, string language)
    {
        var theme = WindowsThemeMonitor.CurrentTheme;
        var colors = ThemeVpnSurfaceService.GetColors(
            ThemeVpnSurfaceService.ResolveTheme(theme));
        return value is true
            ? new SolidColorBrush(colors.PlanSelectedSurface)
            : new SolidColorBrush(colors.PlanSurface);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, string language)
    {
        throw new NotSupportedException();
    }
}

public sealed class BooleanToAvailabilityBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, string language)
    {
        var theme = WindowsThemeMonitor.CurrentTheme;
        var colors = ThemeVpnSurfaceService.GetColors(
            ThemeVpnSurfaceService.ResolveTheme(theme));
        return value is true
            ? new SolidColorBrush(colors.PlanSuccess)
            : new SolidColorBrush(colors.PlanWarning);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, string language)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// A boxed true gives Visible and anything else Collapsed; Invert swaps the two.
/// </summary>
public sealed class BooleanToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// With Invert set, a null value gives (false != true), which is Visible.
    /// </summary>
    public bool Invert { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, string language)
    {
        return (value is true) != Invert ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, string language)
    {
        throw new NotSupportedException();
    }
}

public sealed class BillingPeriodDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, string language)
    {
        // A non-string or null value becomes an empty string, which converts to an empty result
        // rather than throwing.
        var text = value as string ?? string.Empty;
        // Invariant title casing turns "monthly" into "Monthly", but an all-uppercase word such as
        // "YEARLY" is left unchanged.
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, string language)
    {
        throw new NotSupportedException();
    }
}
