/*
 * Keeps the latest native tunnel stage in a locked snapshot and appends each stage as a
 * tab-separated row to a journal file. Begin opens a new generation, and callers pass that number
 * to each Record, so a late stage from an older attempt cannot replace a newer snapshot. Within
 * one generation, an error code recorded earlier carries forward to later stages that pass zero.
 * Static helpers append rows to the default journal and reduce an exception to a numeric code.
 */
using System.Diagnostics;
using System.Text;
using CydaNo.Core.Vpn;

namespace CydaNo.TunnelService;

/// <summary>
/// Immutable, so the lock only guards swapping the reference and readers of Snapshot always see one
/// consistent set of fields.
/// </summary>
internal sealed record NativeTunnelSnapshot(
    NativeTunnelStage Stage,
    int ErrorCode,
    int ServiceSpecificErrorCode,
    uint CheckPoint,
    uint WaitHint,
    TunnelStopOrigin StopOrigin,
    long Generation);

internal sealed class NativeTunnelDiagnostics
{
    internal const string JournalPath = @"C:\ProgramData\CydaNo-Installer\child-terminal.journal";
    private readonly string _journalPath;
    private readonly object _gate = new();
    private NativeTunnelSnapshot _snapshot = new(NativeTunnelStage.None, 0, 0, 0, 0, TunnelStopOrigin.None, 0);

    public NativeTunnelDiagnostics(string? journalPath = null) => _journalPath = journalPath ?? JournalPath;

    public NativeTunnelSnapshot Snapshot { get { lock (_gate) return _snapshot; } }

    public long Begin()
    {
        lock (_gate)
        {
            // Incrementing under the lock gives overlapping callers distinct numbers; the zero
            // start means the first Begin returns 1.
            var generation = _snapshot.Generation + 1;
            _snapshot = new NativeTunnelSnapshot(NativeTunnelStage.ChildCreateRequested, 0, 0, 0, 0, TunnelStopOrigin.None, generation);
            Write(_snapshot, _journalPath);
            return generation;
        }
    }

    public void Record(NativeTunnelStage stage, long generation, int errorCode = 0, int serviceSpecific = 0, TunnelStopOrigin origin = TunnelStopOrigin.None, uint checkPoint = 0, uint waitHint = 0)
    {
        lock (_gate)
        {
            // Keeps the first nonzero error of a generation: if a failure recorded 5 and a later
            // stage passes 0, that stage still shows 5. A row for another generation inherits
            // nothing.
            if (errorCode == 0 && _snapshot.Generation == generation) errorCode = _snapshot.ErrorCode;
            if (serviceSpecific == 0 && _snapshot.Generation == generation) serviceSpecific = _snapshot.ServiceSpecificErrorCode;
            var value = new NativeTunnelSnapshot(stage, errorCode, serviceSpecific, checkPoint, waitHint, origin, generation);
            // A late stage of an older generation is journalled but leaves the newer snapshot, so
            // the generation never moves back and Begin never reissues a number.
            if (generation >= _snapshot.Generation) _snapshot = value;
            Write(value, _journalPath);
        }
    }

    private static void Write(NativeTunnelSnapshot value, string journalPath)
    {
        // Columns are timestamp, elapsed ms, stage, error, service-specific error, checkpoint,
        // wait hint, stop origin and generation, the order WriteNativeReturn also uses.
        string[] fields = [
            DateTimeOffset.UtcNow.ToString("O"),
            ElapsedMilliseconds(),
            value.Stage.ToString(),
            value.ErrorCode.ToString(),
            value.ServiceSpecificErrorCode.ToString(),
            value.CheckPoint.ToString(),
            value.WaitHint.ToString(),
            value.StopOrigin.ToString(),
            value.Generation.ToString()];
        AppendRow(journalPath, fields);
    }

    /// <summary>
    /// Appends one tab-separated row. Journalling is best-effort: a missing directory or an I/O or
    /// access failure drops the row and never throws into tunnel code.
    /// </summary>
    internal static void AppendRow(string journalPath, string[] fields)
    {
        try
        {
            var directory = Path.GetDirectoryName(journalPath);
            if (directory is null || !Directory.Exists(directory)) return;
            const char Separator = '\t';
            var line = string.Join(Separator, fields) + Environment.NewLine;
            File.AppendAllText(journalPath, line, new UTF8Encoding(false));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Counts from when this type's static fields were initialised, truncated to whole
    /// milliseconds.
    /// </summary>
    internal static string ElapsedMilliseconds() => ((long)Stopwatch.GetElapsedTime(ProcessStart).TotalMilliseconds).ToString();

    public static int Code(Exception exception)
    {
        // Walks to the innermost exception, so a wrapped Win32Exception yields its native error
        // rather than the wrapper's HResult.
        var current = exception;
        while (current.InnerException is not null) current = current.InnerException;
        return current is System.ComponentModel.Win32Exception win32 ? win32.NativeErrorCode : current.HResult;
    }

    private static readonly long ProcessStart = Stopwatch.GetTimestamp();

    public static void WriteNativeReturn(int code)
    {
        // Writes zero for elapsed time and generation and always targets the default path, never a
        // constructor path; a nonzero code is attributed to a child exit.
        string[] fields = [DateTimeOffset.UtcNow.ToString("O"), "0", NativeTunnelStage.NativeReturned.ToString(), code.ToString(), "0", "0", "0", code == 0 ? TunnelStopOrigin.None.ToString() : TunnelStopOrigin.ChildExit.ToString(), "0"];
        AppendRow(JournalPath, fields);
    }
}
