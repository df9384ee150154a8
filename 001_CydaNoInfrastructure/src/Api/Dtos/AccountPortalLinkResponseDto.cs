/*
 * Maps a JSON reply that carries a portal link and a family link, either of which may be absent.
 */
using System.Text.Json.Serialization;

namespace CydaNo.Infrastructure.Api.Dtos;

internal sealed class AccountPortalLinkResponseDto
{
    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("family_url")]
    public string? FamilyUrl { get; init; }
}
