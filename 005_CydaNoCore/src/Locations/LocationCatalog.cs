/*
 * Pairs a version number with a required location list, stored as passed without copying or
 * validation.
 */
namespace CydaNo.Core.Locations;

public sealed class LocationCatalog
{
    public LocationCatalog(int version, IReadOnlyList<VpnLocation> locations)
    {
        Version = version;
        Locations = locations ?? throw new ArgumentNullException(nameof(locations));
    }

    public int Version { get; }
    public IReadOnlyList<VpnLocation> Locations { get; }
}
