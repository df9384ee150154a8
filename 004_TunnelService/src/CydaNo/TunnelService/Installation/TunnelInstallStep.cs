/*
 * Names the tunnel service install stages, the step key that both the install operations and the
 * journal take.
 */
namespace CydaNo.TunnelService.Installation;

public enum TunnelInstallStep
{
    Preflight,
    DirectoryCreated,
    PayloadCopied,
    PayloadVerified,
    RegistryWritten,
    ServiceCreated,
    ServiceConfigured,
    ServiceStarted,
    BrokerReady
}
