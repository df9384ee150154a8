/*
 * Runs self-checks on the installer's ACL builders and returns 0 when all pass or 1 at the first
 * failure. Each security object from Program is first passed to ValidateAcl, and any exception
 * from those calls propagates to the caller. Two objects then receive a Users Modify grant, and
 * ValidateAcl must reject each with UnauthorizedAccessException. Last, a hand-built protected
 * directory ACL must name no Users rule.
 */
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CydaNo.InstallerCheck;

internal static class InstallerAppAclSelfTests
{
    internal static int Run()
    {
        Program.ValidateAcl(Program.CreateInstallRootSecurity(), requireContainerInherit: false);
        Program.ValidateAcl(Program.CreateAppDirectorySecurity(), requireContainerInherit: true);
        Program.ValidateAcl(Program.CreateAppFileSecurity(), requireContainerInherit: false);
        Program.ValidateAcl(Program.CreateUninstallerFileSecurity(), requireContainerInherit: false);

        var writableInheritedDirectory = Program.CreateAppDirectorySecurity();
        writableInheritedDirectory.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.Modify,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        try
        {
            // Reaching this return means ValidateAcl accepted an inheritable Users Modify grant,
            // so the check fails; the expected exception falls through to the next check.
            Program.ValidateAcl(writableInheritedDirectory, requireContainerInherit: true);
            return 1;
        }
        catch (UnauthorizedAccessException)
        {
        }

        var writableInheritedUninstaller = Program.CreateUninstallerFileSecurity();
        writableInheritedUninstaller.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.Modify,
            AccessControlType.Allow));
        try
        {
            // Same check for the uninstaller file, using a Modify rule with no inheritance flags.
            Program.ValidateAcl(writableInheritedUninstaller, requireContainerInherit: false);
            return 1;
        }
        catch (UnauthorizedAccessException)
        {
        }

        var lockedDownDirectory = new DirectorySecurity();
        // Protection with preserveInheritance false means no inherited rules, so only the two
        // rules added below are read back.
        lockedDownDirectory.SetAccessRuleProtection(true, false);
        var administratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        lockedDownDirectory.SetOwner(administratorsSid);
        foreach (var sid in new[] { new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), administratorsSid })
        {
            lockedDownDirectory.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        var rules = lockedDownDirectory.GetAccessRules(
            includeExplicit: true,
            includeInherited: true,
            targetType: typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>();
        // Only SYSTEM and Administrators were granted, so any Users SID here returns 1.
        return rules.Any(rule => ((SecurityIdentifier)rule.IdentityReference).IsWellKnown(WellKnownSidType.BuiltinUsersSid)) ? 1 : 0;
    }
}
