/*
 * Maps the body for a registration checkout: the registration id plus the device's id, name,
 * platform and app version, all required when the object is built.
 */
using System.Text.Json.Serialization;

namespace CydaNo.Infrastructure.Api.Dtos;

internal sealed class RegistrationCheckoutRequestDto
{
    [JsonPropertyName("registration_id")]
    public required string RegistrationId { get; init; }

    [JsonPropertyName("device_id")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("device_name")]
    public required string DeviceName { get; init; }

    [JsonPropertyName("platform")]
    public required string Platform { get; init; }

    [JsonPropertyName("app_version")]
    public required string AppVersion { get; init; }
}
