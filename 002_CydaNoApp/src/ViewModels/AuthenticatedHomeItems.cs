/*
 * Turns core VPN location and account activity records into fixed display values for the signed-in
 * screens, computing each label, opacity, flag path and marker once in the constructors. Only the
 * location item changes afterwards: its IsSelected flag raises change notification so a list can
 * highlight the chosen row.
 */
using CydaNo.App.Common;
using CydaNo.Core.Errors;
using CydaNo.Core.Locations;

namespace CydaNo.App.ViewModels;

public sealed class AuthenticatedLocationItem : ObservableObject
{
    private bool _isSelected;

    public AuthenticatedLocationItem(
        VpnLocation location,
        IAppAssetResolver? assetResolver = null)
    {
        Location = location;
        Code = location.Code;
        Name = location.Name;
        Region = location.Region;
        Available = location.Available;
        AvailabilityText = location.Available ? "Available" : "Unavailable";
        Opacity = location.Available ? 1 : 0.46;

        var countryCode = AuthenticatedShellState.NormalizeCountryCode(location.CountryCode);
        // Bundled flag images are resolved for only these five codes; any other code leaves
        // FlagAsset empty, which makes HasFlagAsset false so the view can show FlagFallback
        // instead. A default resolver is created when none is injected.
        FlagAsset = countryCode is "FR" or "IT" or "ES" or "GB" or "US"
            ? (assetResolver ?? new PackageAwareAssetResolver()).Resolve(
                $"Assets/Flags/{countryCode.ToLowerInvariant()}.svg").AbsoluteUri
            : string.Empty;
        // Example: a normalized code of "DE" yields the globe, two spaces and "DE"; a code of any
        // other length yields the globe alone.
        FlagFallback = countryCode.Length == 2 ? $"🌐  {countryCode}" : "🌐";
    }

    internal VpnLocation Location { get; }
    public string Code { get; }
    public string Name { get; }
    public string Region { get; }
    public bool Available { get; }
    public string AvailabilityText { get; }
    public double Opacity { get; }
    public string FlagAsset { get; }

    public bool HasFlagAsset => FlagAsset.Length > 0;

    public string FlagFallback { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

public sealed class AuthenticatedActivityItem
{
    public AuthenticatedActivityItem(CydaNo.Core.Activity.AccountActivity activity)
    {
        Title = activity.Title;
        Message = activity.Message;
        Category = activity.Category;
        // The event type is matched first, case-insensitively, and the category only when the
        // event type is not recognized; for example "VPN_Connected" gets the check mark whatever
        // its category, while an unknown event in category "Security" gets "!".
        Marker = activity.EventType.ToLowerInvariant() switch
        {
            "vpn_connected" or "vpn_reconnected" => "✓",
            "vpn_disconnected" => "○",
            "vpn_location_changed" => "◎",
            _ when activity.Category.ToLowerInvariant() == "security" => "!",
            _ when activity.Category.ToLowerInvariant() == "device" => "◉",
            _ when activity.Category.ToLowerInvariant() == "location" => "◎",
            _ => "•"
        };
        CreatedAt = activity.CreatedAtUtc.ToLocalTime().ToString("g");
        // Prefers the device name; a blank name falls back to the platform, and a null platform to
        // an empty string.
        Device = string.IsNullOrWhiteSpace(activity.Device.DeviceName)
            ? activity.Device.Platform ?? string.Empty
            : activity.Device.DeviceName;
    }

    public string Title { get; }
    public string Message { get; }
    public string Category { get; }
    public string Marker { get; }
    public string CreatedAt { get; }
    public string Device { get; }
}
