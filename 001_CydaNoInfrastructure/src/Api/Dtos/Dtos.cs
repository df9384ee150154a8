using System.Text.Json.Serialization;

namespace CydaNo.Infrastructure.Api.Dtos;

/// <summary>
/// Only root types are listed on the serializer context. The nested item records are reached
/// through these lists, so a new top-level DTO must be added there too.
/// </summary>
public sealed record ProductCatalogResponseDto(
    string Brand,
    string BaseUrl,
    List<ProductCatalogItemDto> Products);

public sealed record ProductCatalogItemDto(
    string ProductId,
    string Name,
    string Type,
    string BillingUnit,
    decimal Price,
    string Currency,
    string Description);

public sealed record LocationCatalogResponseDto(
    string Brand,
    string BaseUrl,
    string DefaultProductId,
    List<LocationCatalogItemDto> Locations);

/// <summary>
/// PriceGb is an int, so a fractional price in the payload fails to deserialize.
/// </summary>
public sealed record LocationCatalogItemDto(
    string Code,
    string Label,
    string Region,
    string ProductId,
    int PriceGb,
    bool Available);

public sealed record RegistrationCheckRequestDto(
    string Email);

public sealed record RegistrationCheckResponseDto(
    bool Ok,
    bool Exists,
    string Status,
    string RecommendedFlow);

public sealed record RegistrationPrepareRequestDto(
    string Email,
    string ProductId);

public sealed record RegistrationCheckoutRequestDto(
    string CheckoutSessionId);

/// <summary>
/// This record alone carries explicit snake_case names. The source-generated context sets no naming
/// policy and matches case-sensitively, so every other record here reads and writes its exact
/// PascalCase property names. Removing these attributes would leave every field of this response
/// unmatched.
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

public sealed record AuthenticationStartRequestDto(
    string? Email,
    string? ProductId);

public sealed record AuthenticationStartResponseDto(
    bool Ok,
    string AuthenticationId,
    string BrowserUrl,
    string Status,
    long CreatedAt,
    long ExpiresAt);

public sealed record AuthenticationPollRequestDto(
    string AuthenticationId);

/// <summary>
/// ApprovedAt and ConsumedAt read as 0 until the server sends them.
/// </summary>
public sealed record AuthenticationPollResponseDto(
    bool Ok,
    string AuthenticationId,
    string Status,
    long CreatedAt,
    long ExpiresAt,
    long ApprovedAt,
    long ConsumedAt);

public sealed record TokenRefreshRequestDto(
    string RefreshToken);

/// <summary>
/// The tokens are nullable, so callers check Ok and null before storing either token.
/// </summary>
public sealed record TokenResponseDto(
    bool Ok,
    string? AccessToken,
    string? RefreshToken,
    string? TokenType,
    long ExpiresAt);

public sealed record CurrentSessionResponseDto(
    bool Authenticated,
    string? Email,
    string? Phone,
    bool Onboarded,
    bool HasActiveVpn,
    string? ProductId);

public sealed record ActivityResponseDto(
    bool Ok,
    string Email,
    string ProductId,
    long CreatedAt,
    long ExpiresAt,
    long LastSeenAt,
    string? Country,
    string Platform,
    string AppVersion);

public sealed record AccountPortalLinkResponseDto(
    bool Ok,
    string Url);

public sealed record MobileVpnLiveResponseDto(
    bool Ok,
    string Email,
    int Online,
    string? Location,
    long LastSeenAt);
