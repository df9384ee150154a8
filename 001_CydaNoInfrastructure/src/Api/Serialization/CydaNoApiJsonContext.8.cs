#pragma warning disable CS0618

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using CydaNo.Infrastructure.Api.Dtos;
namespace CydaNo.Infrastructure.Api.Serialization {
    internal sealed partial class CydaNoApiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Filled lazily on first access of LocationCatalogResponseDto. It is not locked, so
        /// concurrent first calls may each resolve the info, but Options.GetTypeInfo returns the
        /// cached instance for these options.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto>? _LocationCatalogResponseDto;

        /// <summary>
        /// Filled lazily on first access of MobileVpnLiveResponseDto, with the same unlocked
        /// caching as the catalog field.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CydaNo.Infrastructure.Api.Dtos.MobileVpnLiveResponseDto>? _MobileVpnLiveResponseDto;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto> CurrentSessionResponseDto
        {
            // Get-only with no lazy backing field, so the value has to be assigned when the
            // context is constructed.
            get;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CydaNo.Infrastructure.Api.Dtos.VpnLocationDto> VpnLocationDto
        {
            // Get-only and assigned at construction, like CurrentSessionResponseDto.
            get;
        }

        /// <summary>
        /// Builds the five members of CurrentSessionResponseDto in array order. The
        /// JsonPropertyName values are the wire names, for example "account_email", and renaming
        /// one changes the contract with the backend.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CurrentSessionResponseDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            const global::System.Reflection.BindingFlags bindingFlags = global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance;
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto),
                Converter = null,
                Getter = static obj => ((global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto)obj).AccountEmail,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AccountEmail",
                JsonPropertyName = "account_email",
                AttributeProviderFactory = static () => typeof(global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto).GetProperty("AccountEmail", bindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto),
                Converter = null,
                Getter = static obj => ((global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto)obj).DeviceId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DeviceId",
                JsonPropertyName = "device_id",
                AttributeProviderFactory = static () => typeof(global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto).GetProperty("DeviceId", bindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto),
                Converter = null,
                Getter = static obj => ((global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto)obj).Platform,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Platform",
                JsonPropertyName = "platform",
                AttributeProviderFactory = static () => typeof(global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto).GetProperty("Platform", bindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto),
                Converter = null,
                Getter = static obj => ((global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto)obj).SessionId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SessionId",
                JsonPropertyName = "session_id",
                AttributeProviderFactory = static () => typeof(global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto).GetProperty("SessionId", bindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);

            // AccessExpiresAt is read as a plain JSON number. NumberHandling is default, so a
            // quoted value such as "1700000000" is rejected unless the options allow reading
            // numbers from strings.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto),
                Converter = null,
                Getter = static obj => ((global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto)obj).AccessExpiresAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AccessExpiresAt",
                JsonPropertyName = "access_expires_at",
                AttributeProviderFactory = static () => typeof(global::CydaNo.Infrastructure.Api.Dtos.CurrentSessionResponseDto).GetProperty("AccessExpiresAt", bindingFlags, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info4);

            return properties;
        }

        /// <summary>
        /// Parameter order here must match the args indices used by the object creator for
        /// CurrentSessionResponseDto. Names match the CLR property names, not the snake_case JSON
        /// names. The string slots are nullable, so a missing member yields null. AccessExpiresAt
        /// is a long and cannot be null, so an absent "access_expires_at" leaves 0.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CurrentSessionResponseDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "AccountEmail",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "DeviceId",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Platform",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SessionId",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "AccessExpiresAt",
                ParameterType = typeof(long),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto> LocationCatalogResponseDto
        {
            // The cast is valid because the type info was requested for exactly this DTO type.
            // Resolving through Options applies any converters or modifiers registered on those
            // options.
            get => _LocationCatalogResponseDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto>)Options.GetTypeInfo(typeof(global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto> Create_LocationCatalogResponseDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter for this type registered on the options at runtime takes precedence. In
            // that case the metadata below is skipped and only the resolver is stamped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto>(options, out JsonTypeInfo<global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto(){ Version = (int)args[0], Locations = (global::System.Collections.Generic.List<global::CydaNo.Infrastructure.Api.Dtos.VpnLocationDto>)args[1] },
                    PropertyMetadataInitializer = _ => LocationCatalogResponseDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = LocationCatalogResponseDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null,
                };

                // Created only when no runtime converter claims the type. Properties and
                // constructor parameters are supplied by the initializers above rather than found
                // by reflection.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            // Runs on both branches so the type info always reports this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Both catalog members are required. Reading fails if either is missing, unlike the
        /// session DTO, where every member is optional.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LocationCatalogResponseDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            const global::System.Reflection.BindingFlags bindingFlags = global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance;
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto),
                Converter = null,
                Getter = static obj => ((global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto)obj).Version,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Version",
                JsonPropertyName = "version",
                AttributeProviderFactory = static () => typeof(global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto).GetProperty("Version", bindingFlags, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);
            // A catalog without "version" fails deserialization with a JsonException, not a silent
            // 0.
            properties[0].IsRequired = true;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::CydaNo.Infrastructure.Api.Dtos.VpnLocationDto>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto),
                Converter = null,
                Getter = static obj => ((global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto)obj).Locations,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Locations",
                JsonPropertyName = "locations",
                AttributeProviderFactory = static () => typeof(global::CydaNo.Infrastructure.Api.Dtos.LocationCatalogResponseDto).GetProperty("Locations", bindingFlags, null, typeof(global::System.Collections.Generic.List<global::CydaNo.Infrastructure.Api.Dtos.VpnLocationDto>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::CydaNo.Infrastructure.Api.Dtos.VpnLocationDto>>(options, info1);
            // "locations" must be present in the payload. Together with the two nullability flags
            // below, an explicit null is also rejected when RespectNullableAnnotations is on, so
            // consumers can rely on a non-null list.
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Version is an int and Locations is marked non-nullable, so neither slot accepts a JSON
        /// null under nullable-annotation checking.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LocationCatalogResponseDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Version",
                ParameterType = typeof(int),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Locations",
                ParameterType = typeof(global::System.Collections.Generic.List<global::CydaNo.Infrastructure.Api.Dtos.VpnLocationDto>),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CydaNo.Infrastructure.Api.Dtos.MobileVpnLiveResponseDto> MobileVpnLiveResponseDto
        {
            get => _MobileVpnLiveResponseDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CydaNo.Infrastructure.Api.Dtos.MobileVpnLiveResponseDto>)Options.GetTypeInfo(typeof(global::CydaNo.Infrastructure.Api.Dtos.MobileVpnLiveResponseDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CydaNo.Infrastructure.Api.Dtos.MobileVpnLiveResponseDto> Create_MobileVpnLiveResponseDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Same precedence rule as the catalog: a runtime custom converter replaces the
            // generated object metadata.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CydaNo.Infrastructure.Api.Dtos.MobileVpnLiveResponseDto>(options, out JsonTypeInfo<global::CydaNo.Infrastructure.Api.Dtos.MobileVpnLiveResponseDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CydaNo.Infrastructure.Api.Dtos.MobileVpnLiveResponseDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CydaNo.Infrastructure.Api.Dtos.MobileVpnLiveResponseDto(){ Version = (int?)args[0], GeneratedAt = (long?)args[1], DeviceId = (string)args[2], Location = (string)args[3], State = (string)args[4], Connected = (bool?)args[5], Protected = (bool?)args[6], PublicIp = (string)args[7], PublicIpAvailable = (bool?)args[8], PublicIpSource = (string)args[9], RxBytes = (long?)args[10], TxBytes = (long?)args[11], Received = (string)args[12], Transmitted = (string)args[13], LastSeen = (string)args[14], EndpointAvailable = (bool?)args[15], ProfileAvailable = (bool?)args[16], DataSource = (string)args[17], SessionStartedAt = (long?)args[18], SessionSeconds = (long?)args[19] },
                    PropertyMetadataInitializer = _ => MobileVpnLiveResponseDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = MobileVpnLiveResponseDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CydaNo.Infrastructure.Api.Dtos.MobileVpnLiveResponseDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CydaNo.Infrastructure.Api.Dtos.MobileVpnLiveResponseDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            // Set whether the info came from a custom converter or from the generated metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
