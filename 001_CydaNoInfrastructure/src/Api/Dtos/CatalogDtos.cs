/*
 * Maps the JSON shapes of three replies: a location list, a live tunnel status for one device, and
 * a product catalog with prices, benefits, plan summaries, display order and commerce flags. The
 * catalog types nest, from the root through each product to its price, benefits and purchase
 * flags.
 */
using System.Text.Json.Serialization;

namespace CydaNo.Infrastructure.Api.Dtos;

/// <summary>
/// Both properties use the C# required modifier, which System.Text.Json honors, so a reply that
/// lacks "version" or "locations" fails to deserialize instead of giving an empty result.
/// </summary>
internal sealed class LocationCatalogResponseDto
{
    [JsonPropertyName("version")]
    public required int Version { get; init; }

    [JsonPropertyName("locations")]
    public required List<VpnLocationDto> Locations { get; init; }
}

/// <summary>
/// All fields are nullable, so a partial status reply still deserializes, and a missing key stays
/// null rather than reading as false or zero. Callers must tell "unknown" apart from a real false
/// or zero.
/// </summary>
internal sealed class MobileVpnLiveResponseDto
{
    [JsonPropertyName("version")]
    public int? Version { get; init; }

    [JsonPropertyName("generated_at")]
    public long? GeneratedAt { get; init; }

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("location")]
    public string? Location { get; init; }

    [JsonPropertyName("state")]
    public string? State { get; init; }

    [JsonPropertyName("connected")]
    public bool? Connected { get; init; }

    [JsonPropertyName("protected")]
    public bool? Protected { get; init; }

    [JsonPropertyName("public_ip")]
    public string? PublicIp { get; init; }

    [JsonPropertyName("public_ip_available")]
    public bool? PublicIpAvailable { get; init; }

    [JsonPropertyName("public_ip_source")]
    public string? PublicIpSource { get; init; }

    [JsonPropertyName("rx_bytes")]
    public long? RxBytes { get; init; }

    [JsonPropertyName("tx_bytes")]
    public long? TxBytes { get; init; }

    /// <summary>
    /// The "rx" and "tx" keys map to properties named Received and Transmitted and hold strings.
    /// They sit apart from the numeric rx_bytes and tx_bytes counts, so both forms can arrive in
    /// one reply.
    /// </summary>
    [JsonPropertyName("rx")]
    public string? Received { get; init; }

    [JsonPropertyName("tx")]
    public string? Transmitted { get; init; }

    [JsonPropertyName("last_seen")]
    public string? LastSeen { get; init; }

    [JsonPropertyName("endpoint_available")]
    public bool? EndpointAvailable { get; init; }

    [JsonPropertyName("profile_available")]
    public bool? ProfileAvailable { get; init; }

    [JsonPropertyName("data_source")]
    public string? DataSource { get; init; }

    [JsonPropertyName("session_started_at")]
    public long? SessionStartedAt { get; init; }

    [JsonPropertyName("session_seconds")]
    public long? SessionSeconds { get; init; }
}

/// <summary>
/// Every property is required, so the whole catalog has to be present for deserialization to
/// succeed.
/// </summary>
internal sealed class ProductCatalogResponseDto
{
    [JsonPropertyName("version")]
    public required int Version { get; init; }

    [JsonPropertyName("generated_at")]
    public required long GeneratedAt { get; init; }

    [JsonPropertyName("currency")]
    public required string Currency { get; init; }

    [JsonPropertyName("products")]
    public required List<ProductDto> Products { get; init; }

    /// <summary>
    /// A JSON object keyed by string, with each value read as a plan summary.
    /// </summary>
    [JsonPropertyName("plans")]
    public required Dictionary<string, PlanSummaryDto> Plans { get; init; }

    [JsonPropertyName("presentation")]
    public required CatalogPresentationDto Presentation { get; init; }

    [JsonPropertyName("commerce")]
    public required CommerceInfoDto Commerce { get; init; }
}

internal sealed class ProductDto
{
    [JsonPropertyName("product_id")]
    public required string ProductId { get; init; }

    [JsonPropertyName("plan_type")]
    public required string PlanType { get; init; }

    [JsonPropertyName("billing_period")]
    public required string BillingPeriod { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }

    [JsonPropertyName("subtitle")]
    public required string Subtitle { get; init; }

    [JsonPropertyName("description")]
    public required string Description { get; init; }

    [JsonPropertyName("device_limit")]
    public required int DeviceLimit { get; init; }

    [JsonPropertyName("trial_days")]
    public required int TrialDays { get; init; }

    [JsonPropertyName("featured")]
    public required bool Featured { get; init; }

    [JsonPropertyName("badge")]
    public required string Badge { get; init; }

    [JsonPropertyName("price")]
    public required ProductPriceDto Price { get; init; }

    [JsonPropertyName("benefits")]
    public required List<ProductBenefitDto> Benefits { get; init; }

    [JsonPropertyName("purchase")]
    public required ProductPurchaseDto Purchase { get; init; }
}

internal sealed class ProductPriceDto
{
    [JsonPropertyName("available")]
    public required bool Available { get; init; }

    /// <summary>
    /// Required but nullable: the "amount_minor" key must appear, yet its value may be null, as
    /// when no amount is given alongside Available.
    /// </summary>
    [JsonPropertyName("amount_minor")]
    public required long? AmountMinor { get; init; }

    [JsonPropertyName("currency")]
    public required string Currency { get; init; }

    [JsonPropertyName("display")]
    public required string Display { get; init; }

    [JsonPropertyName("source")]
    public required string Source { get; init; }
}

internal sealed class ProductBenefitDto
{
    [JsonPropertyName("code")]
    public required string Code { get; init; }

    [JsonPropertyName("label")]
    public required string Label { get; init; }

    [JsonPropertyName("included")]
    public required bool Included { get; init; }

    /// <summary>
    /// Unlike the other benefit fields this one is not required, so a benefit without a count
    /// leaves Value null.
    /// </summary>
    [JsonPropertyName("value")]
    public int? Value { get; init; }
}

internal sealed class ProductPurchaseDto
{
    [JsonPropertyName("supported")]
    public required bool Supported { get; init; }

    [JsonPropertyName("requires_authentication")]
    public required bool RequiresAuthentication { get; init; }
}

/// <summary>
/// Gives the default billing period plus two lists of string keys that set the order in which
/// billing periods and plans are shown.
/// </summary>
internal sealed class CatalogPresentationDto
{
    [JsonPropertyName("default_billing_period")]
    public required string DefaultBillingPeriod { get; init; }

    [JsonPropertyName("billing_period_order")]
    public required List<string> BillingPeriodOrder { get; init; }

    [JsonPropertyName("plan_order")]
    public required List<string> PlanOrder { get; init; }
}

/// <summary>
/// Three catalog-wide flags and one string about how purchases and prices are handled; all must be
/// present.
/// </summary>
internal sealed class CommerceInfoDto
{
    [JsonPropertyName("entitlement_source")]
    public required string EntitlementSource { get; init; }

    [JsonPropertyName("provider_details_public")]
    public required bool ProviderDetailsPublic { get; init; }

    [JsonPropertyName("prices_managed_by_backend")]
    public required bool PricesManagedByBackend { get; init; }
}
