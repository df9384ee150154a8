/*
 * Supplies a journal that discards every marker, and helpers that reduce an exception chain to its
 * innermost exception's error code and type for journaling.
 */
using System.ComponentModel;

namespace CydaNo.Infrastructure.Vpn;

public sealed class NullTunnelIpcDiagnosticJournal : ITunnelIpcDiagnosticJournal
{
    public static NullTunnelIpcDiagnosticJournal Instance { get; } = new();

    private NullTunnelIpcDiagnosticJournal()
    {
    }

    public void Write(
        TunnelIpcMarker marker,
        int resultCode = 0,
        Type? exceptionType = null)
    {
    }
}

public static class TunnelIpcError
{
    public static int Code(Exception exception)
    {
        var current = exception;
        // Follows InnerException to the end, so for a wrapper around a Win32Exception the native
        // Windows error is reported rather than the wrapper's HResult.
        while (current.InnerException is not null)
        {
            current = current.InnerException;
        }
        return current is Win32Exception win32
            ? win32.NativeErrorCode
            : current.HResult;
    }

    public static Type RootType(Exception exception)
    {
        var current = exception;
        while (current.InnerException is not null)
        {
            current = current.InnerException;
        }
        return current.GetType();
    }
}
