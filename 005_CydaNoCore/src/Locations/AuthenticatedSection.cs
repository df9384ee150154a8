/*
 * Names four signed-in sections; the default zero value is Home.
 */
namespace CydaNo.Core.Locations;

public enum AuthenticatedSection
{
    Home = 0,
    Locations,
    Activity,
    Account
}
