/*
 * Holds a read-only view of a VPN connection at one moment: state, location, public IP, elapsed
 * time, traffic counters, whether protection is wanted, and an error message with its recoverable
 * flag.
 */
using System;

namespace CydaNo.Core.Vpn;

public sealed class VpnConnectionSnapshot
{
    /// <summary>
    /// Values are stored exactly as passed, with no checks. Nulls, negative byte counts or a
    /// duration that disagrees with State all pass through unchanged.
    /// </summary>
    public VpnConnectionSnapshot(
        VpnConnectionState state,
        string? locationCode,
        string? locationName,
        string? publicIp,
        TimeSpan? connectedDuration,
        long receivedBytes,
        long transmittedBytes,
        bool protectionDesired,
        bool recoverable,
        string? errorMessage)
    {
        State = state;
        LocationCode = locationCode;
        LocationName = locationName;
        PublicIp = publicIp;
        ConnectedDuration = connectedDuration;
        ReceivedBytes = receivedBytes;
        TransmittedBytes = transmittedBytes;
        ProtectionDesired = protectionDesired;
        Recoverable = recoverable;
        ErrorMessage = errorMessage;
    }

    public VpnConnectionState State { get; }
    public string? LocationCode { get; }
    public string? LocationName { get; }
    public string? PublicIp { get; }
    public TimeSpan? ConnectedDuration { get; }
    public long ReceivedBytes { get; }
    public long TransmittedBytes { get; }
    public bool ProtectionDesired { get; }
    public bool Recoverable { get; }
    public string? ErrorMessage { get; }
}
