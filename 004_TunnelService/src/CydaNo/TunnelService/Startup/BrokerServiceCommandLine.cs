namespace CydaNo.TunnelService.Startup;

internal static class BrokerServiceCommandLine
{
    /// <summary>
    /// The service control manager starts the broker with no arguments (its start parameters go to
    /// ServiceMain, not to Main), so only an empty command line selects service mode.
    /// </summary>
    public static bool IsServiceMode(string[] args) => args.Length == 0;
}
