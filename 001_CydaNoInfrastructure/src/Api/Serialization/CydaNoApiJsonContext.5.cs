using CydaNo.Infrastructure.Api.Dtos;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaNo.Infrastructure.Api.Serialization;

/// <summary>
/// Source-generated JSON context for the API DTOs.
/// Resolves reflection warnings under NativeAOT/trimming scenarios.
/// </summary>
[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Metadata,
    PropertyNameCaseInsensitive = false
)]
[JsonSerializable(typeof(ProductCatalogResponseDto))]
[JsonSerializable(typeof(LocationCatalogResponseDto))]
[JsonSerializable(typeof(RegistrationCheckRequestDto))]
[JsonSerializable(typeof(RegistrationCheckResponseDto))]
[JsonSerializable(typeof(RegistrationPrepareRequestDto))]
[JsonSerializable(typeof(RegistrationCheckoutRequestDto))]
[JsonSerializable(typeof(RegistrationStateResponseDto))]
[JsonSerializable(typeof(AuthenticationStartRequestDto))]
[JsonSerializable(typeof(AuthenticationStartResponseDto))]
[JsonSerializable(typeof(AuthenticationPollRequestDto))]
[JsonSerializable(typeof(AuthenticationPollResponseDto))]
[JsonSerializable(typeof(TokenRefreshRequestDto))]
[JsonSerializable(typeof(TokenResponseDto))]
[JsonSerializable(typeof(CurrentSessionResponseDto))]
[JsonSerializable(typeof(JsonDocument))]
[JsonSerializable(typeof(ActivityResponseDto))]
[JsonSerializable(typeof(AccountPortalLinkResponseDto))]
[JsonSerializable(typeof(MobileVpnLiveResponseDto))]
internal sealed partial class CydaNoApiJsonContext : JsonSerializerContext;
