/*
 * Returns the location only when authenticated and the location is available, otherwise null.
 */
namespace CydaNo.Core.Locations;

public sealed class AuthenticatedLocationSelection(bool authenticated)
{
    public VpnLocation? Select(VpnLocation location)
    {
        ArgumentNullException.ThrowIfNull(location);

        return authenticated && location.Available ? location : null;
    }
}
