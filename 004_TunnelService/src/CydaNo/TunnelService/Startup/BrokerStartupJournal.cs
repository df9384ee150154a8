namespace CydaNo.TunnelService.Startup;

internal sealed class BrokerStartupJournal : IBrokerStartupJournal
{
    private readonly string _journalPath;

    public BrokerStartupJournal(string journalPath) => _journalPath = journalPath;

    public void Write(BrokerStartupMarker marker, int resultCode = 0, Type? exceptionType = null)
        => Append(_journalPath, marker.ToString(), resultCode, exceptionType);

    /// <summary>
    /// Appends one tab-separated row through NativeTunnelDiagnostics.AppendRow, so it is dropped,
    /// never thrown, the same way: time, elapsed milliseconds, marker, result code, exception
    /// class ("none" without one).
    /// </summary>
    internal static void Append(string journalPath, string marker, int resultCode, Type? exceptionType)
        => NativeTunnelDiagnostics.AppendRow(journalPath, [
            DateTimeOffset.UtcNow.ToString("O"),
            NativeTunnelDiagnostics.ElapsedMilliseconds(),
            marker,
            resultCode.ToString(),
            exceptionType?.Name ?? "none"]);
}
