/*
 * Holds one catalog product in get-only properties set once by the constructor. Each string and
 * object argument must be non-null or ArgumentNullException names that parameter; the int and bool
 * values go in unchecked.
 */
namespace CydaNo.Core.Catalog;

public sealed class CydaNoProduct
{
    public CydaNoProduct(
        string productId,
        string planType,
        string billingPeriod,
        string title,
        string subtitle,
        string description,
        int deviceLimit,
        int trialDays,
        bool featured,
        string badge,
        ProductPrice price,
        IReadOnlyList<ProductBenefit> benefits,
        ProductPurchase purchase)
    {
        // Checks run top to bottom, so with several nulls the exception names the first, such as
        // productId before planType.
        ProductId = productId ?? throw new ArgumentNullException(nameof(productId));
        PlanType = planType ?? throw new ArgumentNullException(nameof(planType));
        BillingPeriod = billingPeriod ?? throw new ArgumentNullException(nameof(billingPeriod));
        Title = title ?? throw new ArgumentNullException(nameof(title));
        Subtitle = subtitle ?? throw new ArgumentNullException(nameof(subtitle));
        Description = description ?? throw new ArgumentNullException(nameof(description));
        // With no range check, zero or negative limits and trial days are stored as given.
        DeviceLimit = deviceLimit;
        TrialDays = trialDays;
        Featured = featured;
        Badge = badge ?? throw new ArgumentNullException(nameof(badge));
        Price = price ?? throw new ArgumentNullException(nameof(price));
        // Only the list reference is checked, so an empty list, or one holding null items, is
        // accepted.
        Benefits = benefits ?? throw new ArgumentNullException(nameof(benefits));
        Purchase = purchase ?? throw new ArgumentNullException(nameof(purchase));
    }

    public string ProductId { get; }

    public string PlanType { get; }

    public string BillingPeriod { get; }

    public string Title { get; }

    public string Subtitle { get; }

    public string Description { get; }

    public int DeviceLimit { get; }

    public int TrialDays { get; }

    public bool Featured { get; }

    public string Badge { get; }

    public ProductPrice Price { get; }

    public IReadOnlyList<ProductBenefit> Benefits { get; }

    public ProductPurchase Purchase { get; }
}
