/*
 * Maps the email check request and its reply. The reply says whether the account exists and which
 * flow, next action and server paths follow.
 */
using System.Text.Json.Serialization;

namespace CydaNo.Infrastructure.Api.Dtos;

internal sealed class RegistrationCheckRequestDto
{
    [JsonPropertyName("email")]
    public required string Email { get; init; }
}

/// <summary>
/// Ok and AccountExists are plain bools, so if either key is missing it reads as false. The path
/// fields stay null when absent.
/// </summary>
internal sealed class RegistrationCheckResponseDto
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("account_exists")]
    public bool AccountExists { get; init; }

    [JsonPropertyName("flow")]
    public string? Flow { get; init; }

    [JsonPropertyName("next_action")]
    public string? NextAction { get; init; }

    [JsonPropertyName("auth_start_path")]
    public string? AuthStartPath { get; init; }

    [JsonPropertyName("products_path")]
    public string? ProductsPath { get; init; }

    [JsonPropertyName("prepare_path")]
    public string? PreparePath { get; init; }
}
