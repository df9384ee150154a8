/*
 * Controls a tunnel through calls that each return a TunnelStatus: ping, start, stop and a status
 * query.
 */
using CydaNo.Core.Vpn;

namespace CydaNo.Core.Abstractions;

public interface IVpnTunnelClient
{
    Task<TunnelStatus> PingAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Start requires a ValidatedWireGuardConfiguration, so raw configuration text must pass the
    /// validator first.
    /// </summary>
    Task<TunnelStatus> StartTunnelAsync(
        string locationCode,
        ValidatedWireGuardConfiguration configuration,
        CancellationToken cancellationToken = default);

    Task<TunnelStatus> StopTunnelAsync(
        TunnelStopOrigin origin = TunnelStopOrigin.Client,
        CancellationToken cancellationToken = default);

    Task<TunnelStatus> GetStatusAsync(
        CancellationToken cancellationToken = default);
}
