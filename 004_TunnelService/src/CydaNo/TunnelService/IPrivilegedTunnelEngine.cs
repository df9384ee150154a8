/*
 * Contract for the component that starts, stops and queries the tunnel, each call returning the
 * resulting TunnelStatus.
 */
using CydaNo.Core.Vpn;

namespace CydaNo.TunnelService;

internal interface IPrivilegedTunnelEngine
{
    Task<TunnelStatus> StartAsync(
        string locationCode,
        ValidatedWireGuardConfiguration configuration,
        CancellationToken cancellationToken);

    Task<TunnelStatus> StopAsync(TunnelStopOrigin origin, CancellationToken cancellationToken);

    Task<TunnelStatus> GetStatusAsync(CancellationToken cancellationToken);
}
