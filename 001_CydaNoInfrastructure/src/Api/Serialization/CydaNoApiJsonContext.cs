#nullable enable annotations
#nullable disable warnings

namespace CydaNo.Infrastructure.Api.Serialization
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::CydaNo.Infrastructure.Api.Dtos;

    // Only the types listed below get generated metadata; serializing any other type through this
    // context fails at run time, so each new request or response DTO needs its own attribute here.
    // Metadata mode generates type information but no fast-path writers, so the serializer still
    // drives reading and writing from that metadata. Property names must match the JSON exactly,
    // because case-insensitive matching is turned off: a backend field whose casing differs from
    // the DTO's property name, or its JsonPropertyName, is skipped silently and leaves the default
    // value. JsonDocument is registered so that responses with no fixed DTO can be read as a raw
    // tree. The context class must stay partial, since the generator supplies the rest of it.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = JsonSourceGenerationMode.Metadata, PropertyNameCaseInsensitive = false)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.ProductCatalogResponseDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.RegistrationCheckRequestDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.RegistrationCheckResponseDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.RegistrationPrepareRequestDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.RegistrationCheckoutRequestDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.RegistrationStateResponseDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.AuthenticationStartRequestDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.AuthenticationStartResponseDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.AuthenticationPollRequestDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.AuthenticationPollResponseDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.TokenRefreshRequestDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.TokenResponseDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.JsonDocument))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.ActivityResponseDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.AccountPortalLinkResponseDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CydaNo.Infrastructure.Api.Dtos.MobileVpnLiveResponseDto))]
    internal sealed partial class CydaNoApiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
