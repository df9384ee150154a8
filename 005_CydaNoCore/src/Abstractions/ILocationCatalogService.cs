/*
 * Fetches the location catalogue asynchronously, with optional cancellation.
 */
using CydaNo.Core.Locations;

namespace CydaNo.Core.Abstractions;

public interface ILocationCatalogService
{
    Task<LocationCatalog> GetLocationsAsync(
        CancellationToken cancellationToken = default);
}
