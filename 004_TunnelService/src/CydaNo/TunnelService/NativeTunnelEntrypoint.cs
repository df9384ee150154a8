using System.Runtime.InteropServices;

namespace CydaNo.TunnelService;

/// <summary>
/// Child mode: WireGuard's embeddable tunnel.dll (placed beside the executable) runs the tunnel
/// service for one configuration file and returns when that service stops.
/// </summary>
internal static class NativeTunnelEntrypoint
{
    [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool WireGuardTunnelService([MarshalAs(UnmanagedType.LPWStr)] string configFile);

    /// <summary>
    /// Returns 0 when the native service ran and ended normally, 1 when it reported failure.
    /// </summary>
    public static int Run(string configPath) => WireGuardTunnelService(configPath) ? 0 : 1;
}
