/*
 * Holds the shell's current section, its location list and the selected location, and keeps the
 * selection consistent with the list. SetLocations replaces the list and carries the selection
 * over by code, SelectLocation accepts only available members of the current list, and Reset
 * clears everything.
 */
namespace CydaNo.Core.Locations;

public sealed class AuthenticatedShellState
{
    private IReadOnlyList<VpnLocation> _locations = Array.Empty<VpnLocation>();

    public AuthenticatedSection CurrentSection { get; private set; }
    public IReadOnlyList<VpnLocation> Locations => _locations;
    public VpnLocation? SelectedLocation { get; private set; }

    public void Navigate(AuthenticatedSection section)
    {
        CurrentSection = section;
    }

    public void SetLocations(IReadOnlyList<VpnLocation> locations)
    {
        _locations = locations ?? throw new ArgumentNullException(nameof(locations));
        var selectedCode = SelectedLocation?.Code;
        // Matches by code with ordinal comparison. A selection survives a refresh with new
        // instances but is dropped if its location is gone or unavailable.
        SelectedLocation = selectedCode is null
            ? null
            : locations.FirstOrDefault(location =>
                location.Available &&
                string.Equals(location.Code, selectedCode, StringComparison.Ordinal));
    }

    public bool SelectLocation(VpnLocation location)
    {
        ArgumentNullException.ThrowIfNull(location);

        // VpnLocation has no Equals override, so Contains needs the exact instance from the
        // current list.
        if (!location.Available || !_locations.Contains(location))
        {
            return false;
        }

        SelectedLocation = location;
        CurrentSection = AuthenticatedSection.Home;
        return true;
    }

    public void Reset()
    {
        CurrentSection = AuthenticatedSection.Home;
        SelectedLocation = null;
        _locations = Array.Empty<VpnLocation>();
    }

    public static string NormalizeCountryCode(string countryCode)
    {
        ArgumentNullException.ThrowIfNull(countryCode);

        // Example: "u.k" uppercases to "U.K" and filters to "UK", which then maps to "GB". Fewer
        // than two letters yields an empty string.
        var normalized = new string(countryCode.Trim().ToUpperInvariant()
            .Where(character => character is >= 'A' and <= 'Z')
            .Take(2)
            .ToArray());
        if (normalized == "UK")
        {
            normalized = "GB";
        }

        return normalized.Length == 2 ? normalized : string.Empty;
    }
}
