using System.Text.Json.Serialization;

namespace CydaNo.Infrastructure.Api.Dtos;

internal sealed class ActivityItemDto
{
    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("category")]
    public string? Category { get; init; }

    [JsonPropertyName("event_type")]
    public string? EventType { get; init; }

    /// <summary>
    /// Unix seconds; an absent value stays null.
    /// </summary>
    [JsonPropertyName("created_at")]
    public long? CreatedAt { get; init; }

    [JsonPropertyName("device")]
    public ActivityDeviceDto? Device { get; init; }
}
