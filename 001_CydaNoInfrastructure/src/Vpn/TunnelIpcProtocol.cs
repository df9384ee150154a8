/*
 * Defines the framed message format for tunnel IPC requests and responses. Each message is UTF-8
 * JSON written with the TunnelIpcJsonContext type metadata and prefixed by its payload length as a
 * 4-byte little-endian integer. Senders validate, serialize, check the size limit and then frame.
 * On the receiving side, ReadFrameLength checks the 4-byte header, and the Deserialize methods
 * take only the payload bytes that follow it. Either way, bad input surfaces as
 * InvalidDataException with a generic message, so callers handle a single exception type.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;
using CydaNo.Core.Vpn;

namespace CydaNo.Infrastructure.Vpn;

public static class TunnelIpcProtocol
{
    public const int Version = 1;
    public const string PipeName = "CydaNo.Tunnel.v1";
    /// <summary>
    /// 96 * 1024 is 98,304 bytes. The limit covers only the JSON payload, so a complete frame can
    /// be up to 4 bytes longer.
    /// </summary>
    public const int MaximumMessageBytes = 96 * 1024;

    public static byte[] SerializeRequest(TunnelIpcRequest request)
    {
        // The request is validated before it is encoded, and DeserializeRequest runs the same
        // check, so both ends enforce identical rules.
        ValidateRequest(request);
        var payload = JsonSerializer.SerializeToUtf8Bytes(request, TunnelIpcJsonContext.Default.TunnelIpcRequest);
        if (payload.Length > MaximumMessageBytes)
            throw new InvalidDataException("The tunnel IPC request is too large.");
        return Frame(payload);
    }

    public static TunnelIpcRequest DeserializeRequest(ReadOnlySpan<byte> payload)
    {
        // The span must exclude the length header. Empty or oversized input is rejected before any
        // parsing.
        if (payload.Length == 0 || payload.Length > MaximumMessageBytes)
            throw new InvalidDataException("The tunnel IPC request is invalid.");
        try
        {
            // A payload consisting of the JSON literal null deserializes to null, which is turned
            // into the same error here.
            var request = JsonSerializer.Deserialize(payload, TunnelIpcJsonContext.Default.TunnelIpcRequest)
                ?? throw new InvalidDataException("The tunnel IPC request is invalid.");
            ValidateRequest(request);
            return request;
        }
        catch (JsonException)
        {
            // Only JsonException is translated here. The InvalidDataException from the null check
            // or ValidateRequest already propagates with the same message.
            throw new InvalidDataException("The tunnel IPC request is invalid.");
        }
    }

    public static byte[] SerializeResponse(TunnelIpcResponse response)
    {
        ValidateResponse(response);
        var payload = JsonSerializer.SerializeToUtf8Bytes(response, TunnelIpcJsonContext.Default.TunnelIpcResponse);
        if (payload.Length > MaximumMessageBytes)
            throw new InvalidDataException("The tunnel IPC response is too large.");
        return Frame(payload);
    }

    public static TunnelIpcResponse DeserializeResponse(ReadOnlySpan<byte> payload)
    {
        if (payload.Length == 0 || payload.Length > MaximumMessageBytes)
            throw new InvalidDataException("The tunnel IPC response is invalid.");
        try
        {
            var response = JsonSerializer.Deserialize(payload, TunnelIpcJsonContext.Default.TunnelIpcResponse)
                ?? throw new InvalidDataException("The tunnel IPC response is invalid.");
            ValidateResponse(response);
            return response;
        }
        catch (JsonException)
        {
            throw new InvalidDataException("The tunnel IPC response is invalid.");
        }
    }

    /// <summary>
    /// For example, header bytes 00 80 01 00 read as 98,304 and are accepted, while 01 80 01 00
    /// read as 98,305 and are rejected. A header with the top bit set reads as negative and fails
    /// the &lt;= 0 check.
    /// </summary>
    public static int ReadFrameLength(ReadOnlySpan<byte> header)
    {
        if (header.Length != sizeof(int)) throw new InvalidDataException("The tunnel IPC frame is invalid.");
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > MaximumMessageBytes)
            throw new InvalidDataException("The tunnel IPC frame is invalid.");
        return length;
    }

    private static byte[] Frame(byte[] payload)
    {
        // The frame layout is the 4-byte length, with the payload copied starting at offset 4.
        var frame = new byte[sizeof(int) + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, sizeof(int));
        return frame;
    }

    private static void ValidateRequest(TunnelIpcRequest request)
    {
        // "D" format requires 32 hex digits with hyphens and no braces. Command names are matched
        // case-sensitively.
        if (request.Version != Version || !Guid.TryParseExact(request.RequestId, "D", out _)
            || request.Command is not ("Ping" or "StartTunnel" or "StopTunnel" or "GetStatus"))
            throw new InvalidDataException("The tunnel IPC request is invalid.");
        if (request.Command == "StartTunnel")
        {
            // StartTunnel needs a non-blank configuration and a location code of 2 to 16
            // characters inclusive. Every other command must leave both fields null.
            if (string.IsNullOrWhiteSpace(request.LocationCode) || request.LocationCode.Length is < 2 or > 16
                || string.IsNullOrWhiteSpace(request.Configuration))
                throw new InvalidDataException("The tunnel IPC request is invalid.");
        }
        else if (request.LocationCode is not null || request.Configuration is not null)
        {
            throw new InvalidDataException("The tunnel IPC request is invalid.");
        }
        // StopOrigin is optional on StopTunnel and forbidden on every other command. When present,
        // it must parse case-sensitively as a TunnelStopOrigin.
        if (request.Command != "StopTunnel" && request.StopOrigin is not null)
            throw new InvalidDataException("The tunnel IPC request is invalid.");
        if (request.StopOrigin is not null && !Enum.TryParse<TunnelStopOrigin>(request.StopOrigin, ignoreCase: false, out _))
            throw new InvalidDataException("The tunnel IPC request is invalid.");
    }

    private static void ValidateResponse(TunnelIpcResponse response)
    {
        // ErrorCode and LastStage are limited to 64 characters. A null OperationGeneration passes
        // because a lifted comparison with null is false.
        if (response.Version != Version || !Guid.TryParseExact(response.RequestId, "D", out _)
            || !Enum.TryParse<TunnelState>(response.State, ignoreCase: false, out _)
            || response.ErrorCode is not null && response.ErrorCode.Length > 64
            || response.LastStage is not null && response.LastStage.Length > 64
            || response.OperationGeneration < 0)
            throw new InvalidDataException("The tunnel IPC response is invalid.");
        if (response.StopOrigin is not null && !Enum.TryParse<TunnelStopOrigin>(response.StopOrigin, ignoreCase: false, out _))
            throw new InvalidDataException("The tunnel IPC response is invalid.");
    }
}

/// <summary>
/// The record properties map to snake_case JSON names. Members left out of the JSON take the null
/// defaults.
/// </summary>
public sealed record TunnelIpcRequest(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("command")] string Command,
    [property: JsonPropertyName("location_code")] string? LocationCode = null,
    [property: JsonPropertyName("configuration")] string? Configuration = null,
    [property: JsonPropertyName("stop_origin")] string? StopOrigin = null);

/// <summary>
/// The byte counters default to 0 and the remaining optional fields to null when they are absent
/// from the JSON.
/// </summary>
public sealed record TunnelIpcResponse(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("location_code")] string? LocationCode = null,
    [property: JsonPropertyName("connected_at")] long? ConnectedAt = null,
    [property: JsonPropertyName("rx_bytes")] long ReceivedBytes = 0,
    [property: JsonPropertyName("tx_bytes")] long TransmittedBytes = 0,
    [property: JsonPropertyName("error_code")] string? ErrorCode = null,
    [property: JsonPropertyName("last_stage")] string? LastStage = null,
    [property: JsonPropertyName("last_error_code")] int? LastErrorCode = null,
    [property: JsonPropertyName("stop_origin")] string? StopOrigin = null,
    [property: JsonPropertyName("operation_generation")] long? OperationGeneration = null);
