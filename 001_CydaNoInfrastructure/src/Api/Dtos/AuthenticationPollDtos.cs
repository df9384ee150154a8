/*
 * Pairs the body sent to poll an authentication challenge with the reply it gets back; the reply
 * type covers both an unfinished attempt and a finished one that carries a token set.
 */
using System.Text.Json.Serialization;

namespace CydaNo.Infrastructure.Api.Dtos;

/// <summary>
/// Both values are required, so the body can't be built without a challenge id and a poll token.
/// </summary>
internal sealed class AuthenticationPollRequestDto
{
    [JsonPropertyName("challenge_id")]
    public required string ChallengeId { get; init; }

    [JsonPropertyName("poll_token")]
    public required string PollToken { get; init; }
}

/// <summary>
/// Every field is nullable, so one type reads a reply holding only status, timing and message
/// fields as well as a reply with tokens, session, device and account email; callers have to check
/// which fields arrived.
/// </summary>
internal sealed class AuthenticationPollResponseDto
{
    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("expires_in")]
    public long? ExpiresIn { get; init; }

    [JsonPropertyName("retry_after")]
    public long? RetryAfter { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("token_type")]
    public string? TokenType { get; init; }

    [JsonPropertyName("access_token")]
    public string? AccessToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }

    [JsonPropertyName("access_expires_at")]
    public long? AccessExpiresAt { get; init; }

    [JsonPropertyName("refresh_expires_at")]
    public long? RefreshExpiresAt { get; init; }

    [JsonPropertyName("session_id")]
    public string? SessionId { get; init; }

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("account_email")]
    public string? AccountEmail { get; init; }
}
