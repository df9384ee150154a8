/*
 * Records one tunnel IPC marker, with an optional result code and exception type.
 */
namespace CydaNo.Infrastructure.Vpn;

public interface ITunnelIpcDiagnosticJournal
{
    void Write(
        TunnelIpcMarker marker,
        int resultCode = 0,
        Type? exceptionType = null);
}
