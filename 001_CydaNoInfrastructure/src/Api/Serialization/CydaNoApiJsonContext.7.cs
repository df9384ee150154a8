using System.Text.Json.Serialization;
using CydaNo.Infrastructure.Api.Dtos;

namespace CydaNo.Infrastructure.Api.Serialization;

/// <summary>
/// Source-generated glue for the wire DTOs.
///
/// <para>
/// Source generation moves the metadata computation to compile time. The
/// generator emits real C# for every DTO type registered with a
/// <c>[JsonSerializable]</c> entry in this file, and the runtime serializer
/// picks that metadata up without any reflection.
/// </para>
/// <para>
/// Every DTO that crosses the wire is declared once here. A type without a
/// <c>[JsonSerializable]</c> attribute surfaces at runtime as a
/// "type is not configured for serialization" exception.
/// </para>
/// <para>
/// With <c>PropertyNameCaseInsensitive = false</c> the reader only binds keys
/// whose casing matches the declared JSON names exactly.
/// </para>
/// </summary>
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
[JsonSerializable(typeof(System.Text.Json.JsonDocument))]
[JsonSerializable(typeof(ActivityResponseDto))]
[JsonSerializable(typeof(AccountPortalLinkResponseDto))]
[JsonSerializable(typeof(MobileVpnLiveResponseDto))]
internal sealed partial class CydaNoApiJsonContext : JsonSerializerContext
{
}
