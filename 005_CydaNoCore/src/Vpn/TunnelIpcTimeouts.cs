/*
 * Groups four time limits named for tunnel IPC calls, with a Default set and a Validate check that
 * rejects any limit that is not positive.
 */
using System;

namespace CydaNo.Core.Vpn;

public sealed record TunnelIpcTimeouts(
    TimeSpan Ping,
    TimeSpan GetStatus,
    TimeSpan StartTunnel,
    TimeSpan StopTunnel)
{
    /// <summary>
    /// Default gives 5 s each to Ping and GetStatus, 45 s to StartTunnel and 30 s to StopTunnel.
    /// </summary>
    public static TunnelIpcTimeouts Default { get; } =
        new(
            Ping: TimeSpan.FromSeconds(5),
            GetStatus: TimeSpan.FromSeconds(5),
            StartTunnel: TimeSpan.FromSeconds(45),
            StopTunnel: TimeSpan.FromSeconds(30));

    public void Validate()
    {
        if (Ping <= TimeSpan.Zero ||
            GetStatus <= TimeSpan.Zero ||
            StartTunnel <= TimeSpan.Zero ||
            StopTunnel <= TimeSpan.Zero)
        {
            // Zero fails like a negative value, and the exception names the type rather than the
            // failing field.
            throw new ArgumentOutOfRangeException(nameof(TunnelIpcTimeouts));
        }
    }
}
