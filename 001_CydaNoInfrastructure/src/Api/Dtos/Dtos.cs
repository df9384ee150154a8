/*
 * Defines immutable request and response records for a registration and authentication API. Each
 * positional property is tied to a snake_case JSON key through JsonPropertyName, so
 * System.Text.Json reads and writes those wire names. A registration is prepared from an email and
 * a product id, and its state response carries status, timestamps and checkout details.
 * Authentication starts from device details and returns a challenge id with a poll token. The
 * records hold no logic and only shape the exchanged data.
 */
using System.Text.Json.Serialization;

namespace CydaNo.Infrastructure.Api.Dtos;

/// <summary>
/// Email and ProductId are non-nullable, unlike the optional fields in the other records. The
/// property: target puts each JSON name on the generated property rather than on the constructor
/// parameter.
/// </summary>
public sealed record RegistrationPrepareRequestDto(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("product_id")] string ProductId);

/// <summary>
/// These records carry explicit snake_case names. The source-generated context sets no naming
/// policy and matches case-sensitively, so removing these attributes would leave every field of
/// this response unmatched.
/// </summary>
public sealed record RegistrationStateResponseDto(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("registration_id")] string? RegistrationId,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("product_id")] string? ProductId,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("created_at")] long CreatedAt,
    [property: JsonPropertyName("expires_at")] long ExpiresAt,
    [property: JsonPropertyName("checkout_ready")] bool CheckoutReady,
    [property: JsonPropertyName("checkout_session_id")] string? CheckoutSessionId,
    [property: JsonPropertyName("checkout_url")] string? CheckoutUrl,
    [property: JsonPropertyName("completed_at")] long CompletedAt,
    [property: JsonPropertyName("reused")] bool Reused,
    [property: JsonPropertyName("next_action")] string? NextAction,
    [property: JsonPropertyName("auth_start_path")] string? AuthStartPath);

/// <summary>
/// Every field is nullable, so a request can carry only some values. Whether the unset ones are
/// written as JSON null depends on the serializer's null-handling settings.
/// </summary>
public sealed record AuthenticationStartRequestDto(
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("device_id")] string? DeviceId,
    [property: JsonPropertyName("platform")] string? Platform,
    [property: JsonPropertyName("device_name")] string? DeviceName,
    [property: JsonPropertyName("app_version")] string? AppVersion,
    [property: JsonPropertyName("review_access_code")] string? ReviewAccessCode);

/// <summary>
/// ExpiresIn is in seconds from the time the challenge was created.
/// </summary>
public sealed record AuthenticationStartResponseDto(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("challenge_id")] string? ChallengeId,
    [property: JsonPropertyName("poll_token")] string? PollToken,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("expires_in")] long ExpiresIn,
    [property: JsonPropertyName("message")] string? Message);
