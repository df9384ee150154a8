/*
 * Immutable location whose text fields are all required to be non-null. The country code is stored
 * as given, and NormalizeCountryCode is not applied here.
 */
namespace CydaNo.Core.Locations;

public sealed class VpnLocation
{
    public VpnLocation(string code, string name, string countryCode, string region, bool available)
    {
        Code = code ?? throw new ArgumentNullException(nameof(code));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        CountryCode = countryCode ?? throw new ArgumentNullException(nameof(countryCode));
        Region = region ?? throw new ArgumentNullException(nameof(region));
        Available = available;
    }

    public string Code { get; }
    public string Name { get; }
    public string CountryCode { get; }
    public string Region { get; }
    public bool Available { get; }
}
