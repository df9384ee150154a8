/*
 * Carries one live VPN status report, pairing raw byte counters with preformatted text.
 */
using System;

namespace CydaNo.Core.Vpn;

public sealed record VpnLiveStatus(
    long GeneratedAt,
    string? DeviceId,
    string? LocationCode,
    string State,
    bool Connected,
    bool Protected,
    string? PublicIp,
    long ReceivedBytes,
    long TransmittedBytes,
    string Received,
    string Transmitted,
    string LastSeen,
    bool EndpointAvailable,
    bool ProfileAvailable,
    string DataSource,
    DateTimeOffset? SessionStartedAtUtc,
    TimeSpan? SessionDuration)
{
    /// <summary>
    /// Replaces the synthesized record ToString, which would print every property including
    /// DeviceId and PublicIp, with a fixed name.
    /// </summary>
    public override string ToString() => "VpnLiveStatus";
}
