namespace CydaNo.Infrastructure.Api.Serialization;

// Build-time source-generated serialization context for the VPN service DTOs. Only the types
// listed here get generated metadata, so a new request or response type must be added as an
// attribute before it is passed through this context, or serialization fails for it. Metadata mode
// generates type metadata but no fast-path writers. Property names match case-sensitively, so a
// response field whose casing differs from the DTO property's JSON name is not bound and stays at
// its default value. JsonDocument is registered so untyped payloads can be read through this
// context.
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.ProductCatalogResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.RegistrationCheckRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.RegistrationCheckResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.RegistrationPrepareRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.RegistrationCheckoutRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.RegistrationStateResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.AuthenticationStartRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.AuthenticationStartResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.AuthenticationPollRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.AuthenticationPollResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.TokenRefreshRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.TokenResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Text.Json.JsonDocument))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.ActivityResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.AccountPortalLinkResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::CydaNo.Infrastructure.Api.Dtos.MobileVpnLiveResponseDto))]
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    GenerationMode = System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata,
    PropertyNameCaseInsensitive = false)]
internal sealed partial class CydaNoApiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
