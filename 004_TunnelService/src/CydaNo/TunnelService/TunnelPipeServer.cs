using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using CydaNo.Core.Vpn;
using CydaNo.Infrastructure.Vpn;

namespace CydaNo.TunnelService;

/// <summary>
/// Serves one request per connection on the tunnel pipe, one connection at a time. Only the
/// configured client user gets an answer; an invalid request gets none, so the client sees the
/// connection close.
/// </summary>
internal sealed class TunnelPipeServer
{
    private readonly string _clientIdentity;
    private readonly IPrivilegedTunnelEngine _engine;
    private readonly string _pipeName;
    private readonly ITunnelIpcDiagnosticJournal _journal;
    private readonly PipeSecurity? _security;

    public TunnelPipeServer(string clientIdentity, IPrivilegedTunnelEngine engine, string pipeName, ITunnelIpcDiagnosticJournal journal)
    {
        _clientIdentity = clientIdentity;
        _engine = engine;
        _pipeName = pipeName;
        _journal = journal;
        // The ACL is built here, so a client SID that is not one fails before anything listens;
        // off Windows only ServeAsync is used.
        _security = OperatingSystem.IsWindows() ? TunnelPipeSecurity.Create(clientIdentity) : null;
    }

    [SupportedOSPlatform("windows")]
    internal static NamedPipeServerStream CreatePipe(string name, PipeSecurity security)
        => NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);

    [SupportedOSPlatform("windows")]
    public async Task RunAsync(Action onListening, CancellationToken cancellationToken)
    {
        var security = _security ?? throw new PlatformNotSupportedException();
        var listening = false;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await using var pipe = CreatePipe(_pipeName, security);
            if (!listening)
            {
                listening = true;
                onListening();
            }
            _journal.Write(TunnelIpcMarker.AcceptStarted);
            await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            var stage = TunnelIpcMarker.ClientConnected;
            try
            {
                // The client connects with identification-level impersonation, enough to read the
                // SID of its token.
                string? client = null;
                pipe.RunAsClient(() => { using var identity = WindowsIdentity.GetCurrent(); client = identity.User?.Value; });
                if (!string.Equals(client, _clientIdentity, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UnauthorizedAccessException("The tunnel IPC client is not allowed.");
                }
                _journal.Write(stage);
                await ServeAsync(pipe, cancellationToken).ConfigureAwait(false);
                // Closing before the client has read the response would discard it.
                stage = TunnelIpcMarker.ResponseWritten;
                if (pipe.IsConnected) pipe.WaitForPipeDrain();
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                _journal.Write(stage, TunnelIpcError.Code(exception), TunnelIpcError.RootType(exception));
            }
            finally
            {
                _journal.Write(TunnelIpcMarker.ClientClosed);
            }
        }
    }

    /// <summary>
    /// Reads one framed request from the connected stream, runs it on the engine and writes one
    /// framed response with the same request id. A failure is journalled at the stage reached and
    /// nothing is written back.
    /// </summary>
    internal async Task ServeAsync(Stream stream, CancellationToken cancellationToken)
    {
        var stage = TunnelIpcMarker.ClientConnected;
        try
        {
            var header = new byte[sizeof(int)];
            await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
            var payload = new byte[TunnelIpcProtocol.ReadFrameLength(header)];
            await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
            stage = TunnelIpcMarker.RequestReceived;
            _journal.Write(stage);
            var request = TunnelIpcProtocol.DeserializeRequest(payload);
            stage = TunnelIpcMarker.RequestValidated;
            _journal.Write(stage);

            var status = request.Command switch
            {
                "StartTunnel" => await _engine.StartAsync(
                    request.LocationCode!,
                    new ValidatedWireGuardConfiguration(request.Configuration!),
                    cancellationToken).ConfigureAwait(false),
                "StopTunnel" => await _engine.StopAsync(
                    request.StopOrigin is null ? TunnelStopOrigin.Client : Enum.Parse<TunnelStopOrigin>(request.StopOrigin),
                    cancellationToken).ConfigureAwait(false),
                // Ping answers with the current status, like GetStatus.
                _ => await _engine.GetStatusAsync(cancellationToken).ConfigureAwait(false),
            };

            var frame = TunnelIpcProtocol.SerializeResponse(new TunnelIpcResponse(
                TunnelIpcProtocol.Version,
                request.RequestId,
                status.State.ToString(),
                status.LocationCode,
                status.ConnectedAtUtc?.ToUnixTimeSeconds(),
                status.ReceivedBytes,
                status.TransmittedBytes,
                status.ErrorCode,
                status.LastStage,
                status.LastErrorCode,
                status.StopOrigin.ToString(),
                status.OperationGeneration));
            await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            stage = TunnelIpcMarker.ResponseWritten;
            _journal.Write(stage);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            _journal.Write(stage, TunnelIpcError.Code(exception), TunnelIpcError.RootType(exception));
        }
    }
}
