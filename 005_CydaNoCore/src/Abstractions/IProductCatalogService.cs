/*
 * Fetches the product catalogue asynchronously, with optional cancellation.
 */
using CydaNo.Core.Catalog;

namespace CydaNo.Core.Abstractions;

public interface IProductCatalogService
{
    Task<ProductCatalog> GetProductsAsync(
        CancellationToken cancellationToken = default);
}
