using System.Text.Json.Serialization;

namespace CydaNo.Infrastructure.Api.Dtos;

internal sealed class VpnLocationDto
{
    [JsonPropertyName("code")]
    public required string Code { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("country_code")]
    public required string CountryCode { get; init; }

    [JsonPropertyName("region")]
    public required string Region { get; init; }

    [JsonPropertyName("available")]
    public required bool Available { get; init; }
}
