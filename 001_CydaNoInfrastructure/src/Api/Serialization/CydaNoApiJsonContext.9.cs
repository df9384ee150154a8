using System.Text.Json;
using System.Text.Json.Serialization;
using CydaNo.Infrastructure.Api.Dtos;

namespace CydaNo.Infrastructure.Api.Serialization;

[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Metadata,
    PropertyNameCaseInsensitive = false)]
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
