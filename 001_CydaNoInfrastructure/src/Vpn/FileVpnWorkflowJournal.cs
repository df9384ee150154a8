using System.Text;
using CydaNo.Core.Vpn;

namespace CydaNo.Infrastructure.Vpn;

/// <summary>
/// Appends one tab-separated line per workflow diagnostic to vpn-workflow.journal under the user's
/// local application data (CydaNo folder). Journalling is best-effort: an I/O or access failure
/// drops the line and never throws into the workflow.
/// </summary>
public sealed class FileVpnWorkflowJournal : IVpnWorkflowJournal
{
    private readonly string _journalPath;
    private readonly object _gate = new();

    public FileVpnWorkflowJournal(string? journalPath = null)
        => _journalPath = journalPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CydaNo",
            "vpn-workflow.journal");

    public void Write(VpnWorkflowDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);
        // Columns: time, stage, HTTP status, configuration bytes, validation, tunnel state,
        // connected, protected, error code, exception class; an empty column has no data.
        string[] fields = [
            DateTimeOffset.UtcNow.ToString("O"),
            diagnostic.Stage.ToString(),
            diagnostic.HttpStatus?.ToString() ?? string.Empty,
            diagnostic.ConfigurationBytes?.ToString() ?? string.Empty,
            diagnostic.ValidationSucceeded?.ToString() ?? string.Empty,
            diagnostic.TunnelState?.ToString() ?? string.Empty,
            diagnostic.Connected?.ToString() ?? string.Empty,
            diagnostic.Protected?.ToString() ?? string.Empty,
            diagnostic.ErrorCode.ToString(),
            diagnostic.ExceptionClass];
        var line = string.Join('\t', fields) + Environment.NewLine;
        lock (_gate)
        {
            try
            {
                var directory = Path.GetDirectoryName(_journalPath);
                if (string.IsNullOrEmpty(directory)) return;
                Directory.CreateDirectory(directory);
                File.AppendAllText(_journalPath, line, new UTF8Encoding(false));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
