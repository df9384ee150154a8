/*
 * Opens a URI outside the app and reports success as a boolean.
 */
namespace CydaNo.Core.Abstractions;

public interface IExternalBrowserService
{
    Task<bool> OpenAsync(Uri uri, CancellationToken cancellationToken = default);
}
