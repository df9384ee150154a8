using System.Diagnostics;
using System.Text;

namespace CydaNo.TunnelService.Startup;

internal sealed class BrokerStartupJournal : IBrokerStartupJournal
{
    private static readonly long ProcessStart = Stopwatch.GetTimestamp();
    private readonly string _journalPath;

    public BrokerStartupJournal(string journalPath) => _journalPath = journalPath;

    public void Write(BrokerStartupMarker marker, int resultCode = 0, Type? exceptionType = null)
        => Append(_journalPath, marker.ToString(), resultCode, exceptionType);

    /// <summary>
    /// Appends one tab-separated row: time, elapsed milliseconds, marker, result code, exception
    /// class ("none" without one). Best-effort like NativeTunnelDiagnostics: a missing directory
    /// or an I/O or access failure drops the row and never throws.
    /// </summary>
    internal static void Append(string journalPath, string marker, int resultCode, Type? exceptionType)
    {
        try
        {
            var directory = Path.GetDirectoryName(journalPath);
            if (directory is null || !Directory.Exists(directory)) return;
            string[] fields = [
                DateTimeOffset.UtcNow.ToString("O"),
                ((long)Stopwatch.GetElapsedTime(ProcessStart).TotalMilliseconds).ToString(),
                marker,
                resultCode.ToString(),
                exceptionType?.Name ?? "none"];
            File.AppendAllText(journalPath, string.Join('\t', fields) + Environment.NewLine, new UTF8Encoding(false));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
