using System.Text.Json;
using System.Text.Json.Serialization;
using CydaNo.Infrastructure.Api.Dtos;

namespace CydaNo.Infrastructure.Api.Serialization;

// Only the types listed below get generated metadata; serializing any other type through this
// context fails at run time, so each new request or response DTO needs its own attribute here.
// Metadata mode generates type information but no fast-path writers, so the serializer still
// drives reading and writing from that metadata. Property names must match the JSON exactly,
// because case-insensitive matching is turned off: a backend field whose casing differs from
// the DTO's property name, or its JsonPropertyName, is skipped silently and leaves the default
// value. JsonDocument is registered so that responses with no fixed DTO can be read as a raw
// tree. The context class must stay partial, since the generator supplies the rest of it.
/// <summary>
/// Source-generated serialization context for all CydaNo API DTOs.
/// Resolves reflection warnings under NativeAOT/trimming scenarios.
/// </summary>
[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Metadata,
    PropertyNameCaseInsensitive = false,
    RespectNullableAnnotations = true)]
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
[JsonSerializable(typeof(AccountResponseDto))]
[JsonSerializable(typeof(ActivityResponseDto))]
[JsonSerializable(typeof(AccountPortalLinkResponseDto))]
[JsonSerializable(typeof(MobileVpnLiveResponseDto))]
internal sealed partial class CydaNoApiJsonContext : JsonSerializerContext;
