// Stand-in for the WireGuard tunnel device behind the Windows tunnel service: keeps the state the
// requests set (Up with location, connect time and growing traffic counters after a start; Down
// with the stop's origin after a stop), with a generation counting every start and stop.
using CydaNo.Core.Vpn;
using CydaNo.TunnelService;

namespace CydaNo.Stubs;

internal sealed class StubTunnelEngine : IPrivilegedTunnelEngine
{
    private readonly object _gate = new();
    private TunnelStatus _status = new(TunnelState.Down, OperationGeneration: 0);

    public Task<TunnelStatus> StartAsync(string locationCode, ValidatedWireGuardConfiguration configuration, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // A start replaces a running tunnel, as the service restarts its child on a new config.
            _status = new TunnelStatus(TunnelState.Up, locationCode, DateTimeOffset.UtcNow, OperationGeneration: _status.OperationGeneration + 1);
            return Task.FromResult(Current());
        }
    }

    public Task<TunnelStatus> StopAsync(TunnelStopOrigin origin, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _status = new TunnelStatus(TunnelState.Down, StopOrigin: origin, OperationGeneration: _status.OperationGeneration + 1);
            return Task.FromResult(Current());
        }
    }

    public Task<TunnelStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult(Current());
    }

    /// <summary>
    /// Traffic grows with the time the tunnel has been up: keepalives and handshakes first, then
    /// about 48 KB/s received and 12 KB/s sent.
    /// </summary>
    private TunnelStatus Current()
    {
        if (_status.ConnectedAtUtc is not { } since) return _status;
        var milliseconds = (long)(DateTimeOffset.UtcNow - since).TotalMilliseconds;
        return _status with { ReceivedBytes = 148 + milliseconds * 48, TransmittedBytes = 92 + milliseconds * 12 };
    }
}
