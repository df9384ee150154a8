using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CydaNo.Infrastructure.Vpn;

/// <summary>
/// Access to the tunnel pipe: read and write for the one client user, full control for SYSTEM and
/// for the account the service runs as; nothing is inherited.
/// </summary>
[SupportedOSPlatform("windows")]
public static class TunnelPipeSecurity
{
    public static PipeSecurity Create(string userSid)
    {
        var security = new PipeSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(userSid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        using var service = WindowsIdentity.GetCurrent();
        if (service.User is not null)
        {
            security.AddAccessRule(new PipeAccessRule(service.User, PipeAccessRights.FullControl, AccessControlType.Allow));
        }
        return security;
    }
}
