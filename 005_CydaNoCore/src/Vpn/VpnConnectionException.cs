/*
 * Builds a VPN failure exception whose user-facing message comes only from a failure code. The
 * code and a caller-chosen recoverable flag are kept as properties, and any underlying cause is
 * carried only as InnerException.
 */
using System;

namespace CydaNo.Core.Vpn;

public sealed class VpnConnectionException : Exception
{
    /// <summary>
    /// Recoverable is taken as given, not derived from code, so the same code can be raised as
    /// either recoverable or not.
    /// </summary>
    public VpnConnectionException(
        VpnConnectionFailureCode code,
        bool recoverable,
        Exception? innerException = null)
        : base(SafeMessage(code), innerException)
    {
        Code = code;
        Recoverable = recoverable;
    }

    public VpnConnectionFailureCode Code { get; }
    public bool Recoverable { get; }

    /// <summary>
    /// Maps each listed code to a fixed sentence, and the inner exception's message is never used.
    /// Any unlisted or out-of-range value falls to the generic fallback text.
    /// </summary>
    private static string SafeMessage(VpnConnectionFailureCode code) => code switch
    {
        VpnConnectionFailureCode.InvalidLocation => 
            "The selected VPN location is invalid.",
        VpnConnectionFailureCode.SessionExpired => 
            "Your session has expired. Please sign in again.",
        VpnConnectionFailureCode.AccessDisabled => 
            "VPN access is disabled for this account.",
        VpnConnectionFailureCode.Unavailable => 
            "VPN is not available for this location.",
        VpnConnectionFailureCode.ProfileMismatch => 
            "This device does not match the VPN profile.",
        VpnConnectionFailureCode.Network => 
            "Check your network connection and try again.",
        VpnConnectionFailureCode.Timeout => 
            "The VPN operation took too long. Please try again.",
        VpnConnectionFailureCode.InvalidConfiguration => 
            "The VPN configuration could not be verified safely.",
        VpnConnectionFailureCode.ServiceUnavailable => 
            "The CydaNo tunnel service is unavailable.",
        VpnConnectionFailureCode.TunnelStartFailed => 
            "The VPN tunnel could not be started.",
        VpnConnectionFailureCode.TunnelStopUnconfirmed => 
            "CydaNo could not confirm that protection stopped.",
        _ => "The VPN state could not be confirmed safely."
    };
}
