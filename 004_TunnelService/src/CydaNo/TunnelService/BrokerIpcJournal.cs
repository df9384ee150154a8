using CydaNo.Infrastructure.Vpn;
using CydaNo.TunnelService.Startup;

namespace CydaNo.TunnelService;

/// <summary>
/// The server side's IPC journal, written in the same row format as the startup journal.
/// </summary>
internal sealed class BrokerIpcJournal : ITunnelIpcDiagnosticJournal
{
    private readonly string _journalPath;

    public BrokerIpcJournal(string journalPath) => _journalPath = journalPath;

    public void Write(TunnelIpcMarker marker, int resultCode = 0, Type? exceptionType = null)
        => BrokerStartupJournal.Append(_journalPath, marker.ToString(), resultCode, exceptionType);
}
