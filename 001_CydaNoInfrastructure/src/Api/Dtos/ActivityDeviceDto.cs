/*
 * Maps one device entry of a JSON reply: its id, name, platform and two flags.
 */
using System.Text.Json.Serialization;

namespace CydaNo.Infrastructure.Api.Dtos;

internal sealed class ActivityDeviceDto
{
    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("device_name")]
    public string? DeviceName { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("current")]
    public bool Current { get; init; }

    /// <summary>
    /// Defaults to true, so an entry that omits "active" reads as active; only an explicit false
    /// marks it inactive.
    /// </summary>
    [JsonPropertyName("active")]
    public bool Active { get; init; } = true;
}
