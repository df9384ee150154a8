/*
 * Sends one request per call to a local tunnel service over a named pipe and turns the reply into
 * a TunnelStatus. Each public method goes through SendAsync. SendAsync serializes a request with a
 * fresh request id, opens a new pipe connection and writes the frame. It then reads a 4-byte
 * header and a payload of the length that header encodes, and accepts the reply only if it echoes
 * the same request id. A per-command timeout bounds the whole exchange, and the journal records
 * each stage reached so a failure can be tied to the last one.
 */
using System.IO.Pipes;
using System.Security.Principal;
using CydaNo.Core.Abstractions;
using CydaNo.Core.Vpn;

namespace CydaNo.Infrastructure.Vpn;

public sealed class NamedPipeVpnTunnelClient : IVpnTunnelClient
{
    private readonly string _pipeName;
    private readonly TunnelIpcTimeouts _timeouts;
    private readonly ITunnelIpcDiagnosticJournal _journal;

    public NamedPipeVpnTunnelClient()
        : this(
            TunnelIpcProtocol.PipeName,
            TunnelIpcTimeouts.Default,
            NullTunnelIpcDiagnosticJournal.Instance)
    {
    }

    /// <summary>
    /// Uses the one request timeout for all four commands; for example, 5 seconds gives Ping,
    /// GetStatus, StartTunnel and StopTunnel each 5 seconds.
    /// </summary>
    public NamedPipeVpnTunnelClient(
        string pipeName,
        TimeSpan requestTimeout,
        ITunnelIpcDiagnosticJournal? journal = null)
        : this(
            pipeName,
            new TunnelIpcTimeouts(requestTimeout, requestTimeout, requestTimeout, requestTimeout),
            journal)
    {
    }

    public NamedPipeVpnTunnelClient(
        string pipeName,
        TunnelIpcTimeouts timeouts,
        ITunnelIpcDiagnosticJournal? journal = null)
    {
        // The value must be a bare pipe name joined to the local server ".", so blank names and
        // any backslash are refused before the timeouts are checked.
        if (string.IsNullOrWhiteSpace(pipeName) || pipeName.Contains('\\'))
        {
            throw new ArgumentException("The pipe name is invalid.", nameof(pipeName));
        }
        ArgumentNullException.ThrowIfNull(timeouts);
        timeouts.Validate();
        _pipeName = pipeName;
        _timeouts = timeouts;
        _journal = journal ?? NullTunnelIpcDiagnosticJournal.Instance;
    }

    public Task<TunnelStatus> PingAsync(CancellationToken cancellationToken = default)
        => SendAsync("Ping", null, null, cancellationToken);

    public Task<TunnelStatus> StartTunnelAsync(
        string locationCode,
        ValidatedWireGuardConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Only the configuration's text crosses the pipe; the location code is passed on as given,
        // with no check here.
        return SendAsync("StartTunnel", locationCode, configuration.ConfigurationText, cancellationToken);
    }

    public Task<TunnelStatus> StopTunnelAsync(
        TunnelStopOrigin origin = TunnelStopOrigin.Client,
        CancellationToken cancellationToken = default)
        => SendAsync("StopTunnel", null, null, cancellationToken, origin);

    public Task<TunnelStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => SendAsync("GetStatus", null, null, cancellationToken);

    private async Task<TunnelStatus> SendAsync(
        string command,
        string? locationCode,
        string? configuration,
        CancellationToken cancellationToken,
        TunnelStopOrigin stopOrigin = TunnelStopOrigin.None)
    {
        // A fresh id per call lets the reply be matched to this request; "D" gives the hyphenated
        // form, compared ordinally below.
        var requestId = Guid.NewGuid().ToString("D");
        var frame = TunnelIpcProtocol.SerializeRequest(new TunnelIpcRequest(
            TunnelIpcProtocol.Version,
            requestId,
            command,
            locationCode,
            configuration,
            command == "StopTunnel" ? stopOrigin.ToString() : null));
        // The default arm is reachable only by a command name other than the four that the public
        // methods pass.
        var timeout = command switch
        {
            "Ping" => _timeouts.Ping,
            "GetStatus" => _timeouts.GetStatus,
            "StartTunnel" => _timeouts.StartTunnel,
            "StopTunnel" => _timeouts.StopTunnel,
            _ => throw new InvalidOperationException(),
        };

        // The budget starts counting here, so one timeout covers connecting, writing and reading
        // together rather than each step. Linking it with the caller's token lets either one
        // cancel the pipe operations.
        using var budget = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            budget.Token);
        // stage always holds the last marker written, so the catch blocks journal where the
        // exchange stopped.
        var stage = TunnelIpcMarker.ConnectStarted;
        try
        {
            _journal.Write(stage);
            await using var pipe = new NamedPipeClientStream(
                ".",
                _pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous,
                TokenImpersonationLevel.Identification);

            await pipe.ConnectAsync(linked.Token).ConfigureAwait(false);
            stage = TunnelIpcMarker.Connected;
            _journal.Write(stage);
            await pipe.WriteAsync(frame, linked.Token).ConfigureAwait(false);
            await pipe.FlushAsync(linked.Token).ConfigureAwait(false);
            stage = TunnelIpcMarker.RequestWritten;
            _journal.Write(stage);

            // The fixed 4-byte length prefix is turned into the payload size by ReadFrameLength,
            // and the payload is read in full before it is deserialized.
            var header = new byte[4];
            await ReadExactlyAsync(pipe, header, linked.Token).ConfigureAwait(false);
            var payload = new byte[TunnelIpcProtocol.ReadFrameLength(header)];
            await ReadExactlyAsync(pipe, payload, linked.Token).ConfigureAwait(false);
            stage = TunnelIpcMarker.ResponseReceived;
            _journal.Write(stage);
            var response = TunnelIpcProtocol.DeserializeResponse(payload);
            // A reply with any other id is refused; the InvalidDataException is reported below as
            // ServiceUnavailable.
            if (!string.Equals(response.RequestId, requestId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The tunnel IPC response is invalid.");
            }
            stage = TunnelIpcMarker.ResponseValidated;
            _journal.Write(stage);

            // Enum.Parse throws on an unknown state name, which also ends as ServiceUnavailable.
            var state = Enum.Parse<TunnelState>(response.State);
            // A zero, negative or missing ConnectedAt means no connection time; a positive value
            // is read as seconds after the Unix epoch, in UTC.
            var connectedAt = response.ConnectedAt is > 0
                ? DateTimeOffset.FromUnixTimeSeconds(response.ConnectedAt.Value)
                : (DateTimeOffset?)null;
            // A missing or unrecognized origin string falls back to None instead of failing the
            // call.
            var responseStopOrigin = Enum.TryParse<TunnelStopOrigin>(response.StopOrigin, out var parsed)
                ? parsed
                : TunnelStopOrigin.None;

            return new TunnelStatus(
                state,
                response.LocationCode,
                connectedAt,
                Math.Max(0, response.ReceivedBytes),
                Math.Max(0, response.TransmittedBytes),
                response.ErrorCode,
                response.LastStage,
                response.LastErrorCode,
                responseStopOrigin,
                response.OperationGeneration);
        }
        catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested)
        {
            WriteFailure(stage, exception);
            throw;
        }
        catch (OperationCanceledException exception)
        {
            WriteFailure(stage, exception);
            throw new VpnConnectionException(
                VpnConnectionFailureCode.Timeout,
                true,
                exception);
        }
        catch (VpnConnectionException)
        {
            throw;
        }
        catch (Exception exception)
        {
            WriteFailure(stage, exception);
            throw new VpnConnectionException(
                VpnConnectionFailureCode.ServiceUnavailable,
                true,
                exception);
        }
    }

    /// <summary>
    /// Journals the stage reached, with the code and type of the innermost exception.
    /// </summary>
    private void WriteFailure(TunnelIpcMarker stage, Exception exception)
        => _journal.Write(
            stage,
            TunnelIpcError.Code(exception),
            TunnelIpcError.RootType(exception));

    private static async Task ReadExactlyAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        var total = 0;
        // A pipe read may return fewer bytes than asked, so reading loops until the buffer is
        // full; a 10-byte buffer might take reads of 6 and then 4.
        while (total < buffer.Length)
        {
            var read = await stream
                .ReadAsync(buffer[total..], cancellationToken)
                .ConfigureAwait(false);
            // Zero bytes means the server closed the pipe before the frame was complete.
            if (read == 0)
            {
                throw new EndOfStreamException("The tunnel IPC response ended unexpectedly.");
            }
            total += read;
        }
    }
}
