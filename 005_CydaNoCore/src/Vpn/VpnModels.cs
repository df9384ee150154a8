/*
 * Tunnel state and stop-origin enums, whose defaults are Unknown and None.
 */
using CydaNo.Core.Locations;

namespace CydaNo.Core.Vpn;

public enum TunnelState
{
    Unknown = 0,
    Down,
    Starting,
    Up,
    Stopping,
    Error
}

public enum TunnelStopOrigin
{
    None = 0,
    Client,
    StartupFailure,
    ChildExit,
    Watchdog
}
