// Stand-in for the CydaNo backend (not the real service): the small location and product catalogue
// this stub ships. Addresses are from the documentation ranges (198.51.100.0/24, 203.0.113.0/24).
namespace CydaNo.Stubs.Api;

internal sealed record StubLocation(string Code, string Name, string CountryCode, string Region, bool Available, string EndpointIp, string PublicIp);

internal sealed record StubPlan(string PlanType, string Title, int DeviceLimit);

internal sealed record StubProduct(StubPlan Plan, string BillingPeriod, long AmountMinor, string Display, bool Featured, string Badge)
{
    public string ProductId => $"{Plan.PlanType}_{BillingPeriod}";
}

internal static class StubCatalog
{
    public const string Currency = "EUR";

    public static readonly StubLocation[] Locations =
    [
        new("fr-par", "Paris", "FR", "Europe", true, "198.51.100.11", "203.0.113.11"),
        new("it-mil", "Milan", "IT", "Europe", true, "198.51.100.12", "203.0.113.12"),
        new("us-nyc", "New York", "US", "North America", true, "198.51.100.13", "203.0.113.13"),
        new("gb-lon", "London", "GB", "Europe", false, "198.51.100.14", "203.0.113.14"),
    ];

    private static readonly StubPlan Standard = new("standard", "Standard", 5);
    private static readonly StubPlan Family = new("family", "Family", 10);

    public static readonly StubProduct[] Products =
    [
        new(Standard, "monthly", 999, "€9.99", false, ""),
        new(Standard, "yearly", 8999, "€89.99", false, "Save 25%"),
        new(Family, "monthly", 1499, "€14.99", false, ""),
        new(Family, "yearly", 13999, "€139.99", true, "Best value"),
    ];

    public static StubLocation? FindLocation(string code) => Locations.FirstOrDefault(l => l.Code == code);

    public static StubProduct? FindProduct(string? productId) => Products.FirstOrDefault(p => p.ProductId == productId);

    public static object LocationsResponse() => new
    {
        Version = 1,
        Locations = Locations.Select(l => new { l.Code, l.Name, l.CountryCode, l.Region, l.Available }),
    };

    public static object ProductsResponse(DateTimeOffset now) => new
    {
        Version = 1,
        GeneratedAt = now.ToUnixTimeSeconds(),
        Currency,
        Products = Products.Select(p => new
        {
            p.ProductId,
            p.Plan.PlanType,
            p.BillingPeriod,
            p.Plan.Title,
            Subtitle = p.BillingPeriod == "yearly" ? "Billed once a year" : "Billed every month",
            Description = $"Protection for up to {p.Plan.DeviceLimit} devices in every location.",
            p.Plan.DeviceLimit,
            TrialDays = 0,
            p.Featured,
            p.Badge,
            Price = new { Available = true, p.AmountMinor, Currency, p.Display, Source = "backend" },
            Benefits = new object[]
            {
                new { Code = "devices", Label = "Devices", Included = true, Value = p.Plan.DeviceLimit },
                new { Code = "all_locations", Label = "All locations", Included = true },
            },
            Purchase = new { Supported = true, RequiresAuthentication = false },
        }),
        Plans = new[] { Standard, Family }.ToDictionary(
            plan => plan.PlanType,
            plan => new
            {
                plan.Title,
                plan.DeviceLimit,
                ProductIds = Products.Where(p => p.Plan == plan).Select(p => p.ProductId),
            }),
        Presentation = new
        {
            DefaultBillingPeriod = "yearly",
            BillingPeriodOrder = new[] { "monthly", "yearly" },
            PlanOrder = new[] { "standard", "family" },
        },
        Commerce = new { EntitlementSource = "backend", ProviderDetailsPublic = false, PricesManagedByBackend = true },
    };
}
