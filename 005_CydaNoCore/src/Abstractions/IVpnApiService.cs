/*
 * Declares three server calls, each keyed by an access token and a location code. They ensure a
 * VPN profile exists, download its configuration as unparsed text, and fetch live status.
 */
using CydaNo.Core.Vpn;

namespace CydaNo.Core.Abstractions;

public interface IVpnApiService
{
    Task EnsureVpnProfileAsync(
        string accessToken,
        string locationCode,
        CancellationToken cancellationToken = default);

    Task<string> DownloadVpnConfigurationAsync(
        string accessToken,
        string locationCode,
        CancellationToken cancellationToken = default);

    Task<VpnLiveStatus> GetVpnLiveStatusAsync(
        string accessToken,
        string locationCode,
        CancellationToken cancellationToken = default);
}
