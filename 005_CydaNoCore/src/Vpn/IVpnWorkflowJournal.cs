/*
 * A sink that records one VPN workflow diagnostic per Write call.
 */
namespace CydaNo.Core.Vpn;

public interface IVpnWorkflowJournal
{
    void Write(VpnWorkflowDiagnostic diagnostic);
}
