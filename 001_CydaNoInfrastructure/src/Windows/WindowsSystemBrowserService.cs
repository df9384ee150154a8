/*
 * Opens an HTTPS link in the user's browser, through the Windows launcher when the app is packaged
 * and through a shell-executed process otherwise.
 */
using CydaNo.Core.Abstractions;

namespace CydaNo.Infrastructure.Windows;

public sealed class WindowsSystemBrowserService : IExternalBrowserService
{
    public async Task<bool> OpenAsync(Uri uri, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // A relative URI or any scheme other than HTTPS, such as http or file, is refused before
        // anything launches.
        if (!uri.IsAbsoluteUri
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Only absolute HTTPS URLs can be opened.", nameof(uri));
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (WindowsLocalSettings.HasPackageIdentity())
        {
            var opened = await global::Windows.System.Launcher
                .LaunchUriAsync(uri);
            // The launch itself is not cancelled; a token cancelled while it runs still makes the
            // call throw, even after the launch has happened.
            cancellationToken.ThrowIfCancellationRequested();
            return opened;
        }

        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = uri.AbsoluteUri,
            UseShellExecute = true,
        });
        cancellationToken.ThrowIfCancellationRequested();
        // A null process is normal when the shell hands the URL to an existing browser; a launch
        // that fails throws instead.
        return true;
    }
}
