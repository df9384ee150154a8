using System.Text.Json.Serialization;

namespace CydaNo.Infrastructure.Api.Dtos;

internal sealed class PlanSummaryDto
{
    [JsonPropertyName("title")]
    public required string Title { get; init; }

    [JsonPropertyName("device_limit")]
    public required int DeviceLimit { get; init; }

    [JsonPropertyName("product_ids")]
    public required List<string> ProductIds { get; init; }
}
