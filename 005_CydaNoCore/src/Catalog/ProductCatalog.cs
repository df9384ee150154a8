/*
 * Immutable models for a product catalog: a versioned snapshot with a currency, its products, plan
 * summaries keyed by string, display ordering and commerce flags, plus the benefit, price and
 * purchase values a product can carry. Each class takes its values through a primary constructor
 * and exposes them as get-only properties, so an instance never changes after construction. Every
 * reference-type argument is null-checked and throws ArgumentNullException at construction. Value
 * types and nullable numbers are stored as given, with no range checks.
 */
namespace CydaNo.Core.Catalog;

/// <summary>
/// Catalog root. The product list and plan dictionary are stored as passed, not copied, so whoever
/// builds them decides whether they can change later.
/// </summary>
public sealed class ProductCatalog(
    int version,
    DateTimeOffset generatedAtUtc,
    string currency,
    IReadOnlyList<CydaNoProduct> products,
    IReadOnlyDictionary<string, PlanSummary> plans,
    CatalogPresentation presentation,
    CommerceInfo commerce)
{
    public int Version { get; } = version;
    public DateTimeOffset GeneratedAtUtc { get; } = generatedAtUtc;
    /// <summary>
    /// Currency is a plain string, and nothing here checks it against the Currency of each
    /// ProductPrice.
    /// </summary>
    public string Currency { get; } = currency ??
        throw new ArgumentNullException(nameof(currency));
    public IReadOnlyList<CydaNoProduct> Products { get; } = products ??
        throw new ArgumentNullException(nameof(products));
    /// <summary>
    /// Dictionary enumeration order is not guaranteed, so an ordered list such as
    /// Presentation.PlanOrder is needed wherever plan order matters.
    /// </summary>
    public IReadOnlyDictionary<string, PlanSummary> Plans { get; } = plans ??
        throw new ArgumentNullException(nameof(plans));
    public CatalogPresentation Presentation { get; } = presentation ??
        throw new ArgumentNullException(nameof(presentation));
    public CommerceInfo Commerce { get; } = commerce ??
        throw new ArgumentNullException(nameof(commerce));
}

public sealed class PlanSummary(
    string title,
    int deviceLimit,
    IReadOnlyList<string> productIds)
{
    public string Title { get; } = title ??
        throw new ArgumentNullException(nameof(title));
    /// <summary>
    /// DeviceLimit is not validated, so zero or negative values pass through unchanged.
    /// </summary>
    public int DeviceLimit { get; } = deviceLimit;
    /// <summary>
    /// These are only strings, and nothing here checks that each one matches a product in the
    /// catalog.
    /// </summary>
    public IReadOnlyList<string> ProductIds { get; } = productIds ??
        throw new ArgumentNullException(nameof(productIds));
}

public sealed class CatalogPresentation(
    string defaultBillingPeriod,
    IReadOnlyList<string> billingPeriodOrder,
    IReadOnlyList<string> planOrder)
{
    public string DefaultBillingPeriod { get; } = defaultBillingPeriod ??
        throw new ArgumentNullException(nameof(defaultBillingPeriod));
    public IReadOnlyList<string> BillingPeriodOrder { get; } = billingPeriodOrder ??
        throw new ArgumentNullException(nameof(billingPeriodOrder));
    public IReadOnlyList<string> PlanOrder { get; } = planOrder ??
        throw new ArgumentNullException(nameof(planOrder));
}

public sealed class CommerceInfo(
    string entitlementSource,
    bool providerDetailsPublic,
    bool pricesManagedByBackend)
{
    public string EntitlementSource { get; } = entitlementSource ??
        throw new ArgumentNullException(nameof(entitlementSource));
    public bool ProviderDetailsPublic { get; } = providerDetailsPublic;
    public bool PricesManagedByBackend { get; } = pricesManagedByBackend;
}

public sealed class ProductBenefit(
    string code,
    string label,
    bool included,
    int? value)
{
    public string Code { get; } = code ??
        throw new ArgumentNullException(nameof(code));
    public string Label { get; } = label ??
        throw new ArgumentNullException(nameof(label));
    public bool Included { get; } = included;
    /// <summary>
    /// Value is optional and independent of Included, so a benefit can be included with a null
    /// value.
    /// </summary>
    public int? Value { get; } = value;
}

public sealed class ProductPrice(
    bool available,
    long? amountMinor,
    string currency,
    string display,
    string source)
{
    public bool Available { get; } = available;
    /// <summary>
    /// AmountMinor may be null whatever Available says, and Display is required text stored
    /// separately from it.
    /// </summary>
    public long? AmountMinor { get; } = amountMinor;
    public string Currency { get; } = currency ??
        throw new ArgumentNullException(nameof(currency));
    public string Display { get; } = display ??
        throw new ArgumentNullException(nameof(display));
    public string Source { get; } = source ??
        throw new ArgumentNullException(nameof(source));
}

public sealed class ProductPurchase(
    bool supported,
    bool requiresAuthentication)
{
    public bool Supported { get; } = supported;
    public bool RequiresAuthentication { get; } = requiresAuthentication;
}
