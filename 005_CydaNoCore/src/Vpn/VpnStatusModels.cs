/*
 * Connection states and failure codes for the VPN connection flow. An unset state reads as
 * Disconnected.
 */
using CydaNo.Core.Locations;

namespace CydaNo.Core.Vpn;

public enum VpnConnectionState
{
    Disconnected = 0,
    PreparingProfile,
    DownloadingConfiguration,
    StartingTunnel,
    Connecting,
    Connected,
    Reconnecting,
    Disconnecting,
    Error
}

public enum VpnConnectionFailureCode
{
    /// <summary>
    /// Because it is zero, InvalidLocation is also the value of any unset failure code.
    /// </summary>
    InvalidLocation = 0,
    SessionExpired,
    AccessDisabled,
    Unavailable,
    ProfileMismatch,
    Network,
    Timeout,
    InvalidConfiguration,
    ServiceUnavailable,
    TunnelStartFailed,
    TunnelStopUnconfirmed,
    StateUnconfirmed
}
