/*
 * Holds the current connection snapshot and raises StatusChanged with each new one. Connect,
 * restore and status checks each take a target location; disconnect takes none.
 */
using CydaNo.Core.Locations;
using CydaNo.Core.Vpn;

namespace CydaNo.Core.Abstractions;

public interface IVpnConnectionService
{
    VpnConnectionSnapshot CurrentStatus { get; }

    event EventHandler<VpnConnectionSnapshot>? StatusChanged;

    Task ConnectAsync(
        VpnLocation location,
        CancellationToken cancellationToken = default);

    Task DisconnectAsync(
        CancellationToken cancellationToken = default);

    Task RestoreAsync(
        VpnLocation location,
        CancellationToken cancellationToken = default);

    Task CheckStatusAsync(
        VpnLocation location,
        CancellationToken cancellationToken = default);
}
