/*
 * Reads and writes one boolean recording whether VPN protection is desired.
 */
namespace CydaNo.Core.Abstractions;

public interface IVpnProtectionPreferenceStore
{
    Task<bool> ReadDesiredAsync(
        CancellationToken cancellationToken = default);

    Task WriteDesiredAsync(
        bool desired,
        CancellationToken cancellationToken = default);
}
