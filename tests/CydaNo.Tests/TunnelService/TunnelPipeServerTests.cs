/*
 * Drives TunnelPipeServer over an in-memory stream instead of a real pipe. ServeAsync gives it one
 * length-prefixed request frame and collects what it writes back, while a recording engine and
 * journal show what the server did. Valid requests must reach the engine and return the engine's
 * fixed status with the matching request id. Malformed frames must produce no output, no engine
 * call and no ResponseWritten marker, and the last journal row must carry a nonzero result code.
 */
using System.Buffers.Binary;
using System.Text;
using CydaNo.Core.Vpn;
using CydaNo.Infrastructure.Vpn;
using CydaNo.TunnelService;

namespace CydaNo.Tests.TunnelService;

public sealed class TunnelPipeServerTests
{
    /// <summary>
    /// Every engine call returns this status, so every response must echo it. ConnectedAt comes
    /// back as 1_700_000_000 Unix seconds and the operation generation as 7.
    /// </summary>
    private static readonly TunnelStatus EngineStatus = new(
        TunnelState.Up, "de", DateTimeOffset.FromUnixTimeSeconds(1_700_000_000), 10, 20, null, "Running", 0, TunnelStopOrigin.None, 7);

    [Fact]
    public async Task ValidRequestsReachTheEngineAndAnswerWithTheirRequestId()
    {
        var engine = new RecordingEngine();
        var requests = new[]
        {
            new TunnelIpcRequest(1, Guid.NewGuid().ToString("D"), "Ping"),
            new TunnelIpcRequest(1, Guid.NewGuid().ToString("D"), "GetStatus"),
            new TunnelIpcRequest(1, Guid.NewGuid().ToString("D"), "StartTunnel", "de", "[Interface]"),
            new TunnelIpcRequest(1, Guid.NewGuid().ToString("D"), "StopTunnel", StopOrigin: "Watchdog"),
            new TunnelIpcRequest(1, Guid.NewGuid().ToString("D"), "StopTunnel"),
        };
        foreach (var request in requests)
        {
            var output = await ServeAsync(TunnelIpcProtocol.SerializeRequest(request), engine);
            // The reply frame is a 4-byte length followed by that many payload bytes, so the
            // payload span starts at offset 4.
            var response = TunnelIpcProtocol.DeserializeResponse(output.AsSpan(4, TunnelIpcProtocol.ReadFrameLength(output.AsSpan(0, 4))));
            Assert.Equal(request.RequestId, response.RequestId);
            Assert.Equal(("Up", "de", 1_700_000_000L, 10L, 20L, "Running", 7L),
                (response.State, response.LocationCode, response.ConnectedAt, response.ReceivedBytes, response.TransmittedBytes, response.LastStage, response.OperationGeneration));
        }
        // Ping and GetStatus both lead to a status call. A StopTunnel with no origin reaches the
        // engine as Client, and a StopTunnel with an origin passes it through.
        Assert.Equal(["status", "status", "start de [Interface]", "stop Watchdog", "stop Client"], engine.Calls);
    }

    [Theory]
    [InlineData(0, "{}")]
    [InlineData(200_000, "{}")]
    [InlineData(null, "not json")]
    [InlineData(null, "{\"version\":2,\"request_id\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"command\":\"Ping\"}")]
    [InlineData(null, "{\"version\":1,\"request_id\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"command\":\"Ping\",\"extra\":1}")]
    [InlineData(null, "{\"version\":1,\"request_id\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"command\":\"GetStatus\",\"location_code\":\"de\"}")]
    [InlineData(null, "{\"version\":1,\"request_id\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"command\":\"Ping\",\"stop_origin\":\"Client\"}")]
    [InlineData(null, "{\"version\":1,\"request_id\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"command\":\"StopTunnel\",\"stop_origin\":\"client\"}")]
    public async Task InvalidFramesAndRequestsAreRefusedWithoutReachingTheEngine(int? declaredLength, string json)
    {
        // The first two cases declare a length of 0 or 200,000 for a two-byte payload. The rest
        // declare the true length but send bad content: not JSON, version 2, an unknown field, a
        // location code on GetStatus, a stop origin on Ping, or a lower-case origin value.
        var payload = Encoding.UTF8.GetBytes(json);
        var frame = new byte[4 + payload.Length];
        // The length is a 4-byte little-endian prefix; a null case writes the payload's real
        // length.
        BinaryPrimitives.WriteInt32LittleEndian(frame, declaredLength ?? payload.Length);
        payload.CopyTo(frame, 4);
        var engine = new RecordingEngine();
        var journal = new RecordingJournal();

        var output = await ServeAsync(frame, engine, journal);

        Assert.Empty(output);
        Assert.Empty(engine.Calls);
        Assert.DoesNotContain(journal.Rows, row => row.Marker == TunnelIpcMarker.ResponseWritten);
        // The last journal row must record a nonzero result code, showing the refusal was
        // journaled rather than silent.
        Assert.NotEqual(0, journal.Rows[^1].ResultCode);
    }

    private static async Task<byte[]> ServeAsync(byte[] input, RecordingEngine engine, RecordingJournal? journal = null)
    {
        var stream = new DuplexStream(input);
        await new TunnelPipeServer("S-1-5-21-1-2-3-1001", engine, "CydaNo.Test", journal ?? new RecordingJournal())
            .ServeAsync(stream, CancellationToken.None);
        return stream.Written.ToArray();
    }

    private sealed class RecordingEngine : IPrivilegedTunnelEngine
    {
        public List<string> Calls { get; } = [];

        public Task<TunnelStatus> StartAsync(string locationCode, ValidatedWireGuardConfiguration configuration, CancellationToken cancellationToken)
        {
            // Calls are recorded as text so one list assertion checks both their order and their
            // arguments.
            Calls.Add($"start {locationCode} {configuration.ConfigurationText}");
            return Task.FromResult(EngineStatus);
        }

        public Task<TunnelStatus> StopAsync(TunnelStopOrigin origin, CancellationToken cancellationToken)
        {
            Calls.Add($"stop {origin}");
            return Task.FromResult(EngineStatus);
        }

        public Task<TunnelStatus> GetStatusAsync(CancellationToken cancellationToken)
        {
            Calls.Add("status");
            return Task.FromResult(EngineStatus);
        }
    }

    private sealed class RecordingJournal : ITunnelIpcDiagnosticJournal
    {
        public List<(TunnelIpcMarker Marker, int ResultCode)> Rows { get; } = [];

        /// <summary>
        /// Keeps only the marker and result code; the exception type is dropped.
        /// </summary>
        public void Write(TunnelIpcMarker marker, int resultCode = 0, Type? exceptionType = null) => Rows.Add((marker, resultCode));
    }

    /// <summary>
    /// The client's side of a connection: reads give the request bytes, writes are collected.
    /// </summary>
    private sealed class DuplexStream(byte[] input) : Stream
    {
        private readonly MemoryStream _input = new(input);
        public MemoryStream Written { get; } = new();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => _input.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) => Written.Write(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
