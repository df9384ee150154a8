/*
 * Maps the refresh request, the token set it returns and the reply that describes the current
 * session.
 */
using System.Text.Json.Serialization;

namespace CydaNo.Infrastructure.Api.Dtos;

/// <summary>
/// Sends only the refresh token, which the required modifier forces callers to set.
/// </summary>
internal sealed class TokenRefreshRequestDto
{
    [JsonPropertyName("refresh_token")]
    public required string RefreshToken { get; init; }
}

/// <summary>
/// Unlike the poll reply, both expiry fields are non-nullable longs, so a missing key reads as 0
/// instead of null.
/// </summary>
internal sealed class TokenResponseDto
{
    [JsonPropertyName("token_type")]
    public string? TokenType { get; init; }

    [JsonPropertyName("access_token")]
    public string? AccessToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }

    [JsonPropertyName("access_expires_at")]
    public long AccessExpiresAt { get; init; }

    [JsonPropertyName("refresh_expires_at")]
    public long RefreshExpiresAt { get; init; }

    [JsonPropertyName("session_id")]
    public string? SessionId { get; init; }

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }
}

/// <summary>
/// AccessExpiresAt is a plain long and reads as 0 when the key is absent. The string fields stay
/// null when absent.
/// </summary>
internal sealed class CurrentSessionResponseDto
{
    [JsonPropertyName("account_email")]
    public string? AccountEmail { get; init; }

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("session_id")]
    public string? SessionId { get; init; }

    [JsonPropertyName("access_expires_at")]
    public long AccessExpiresAt { get; init; }
}
