/*
 * Persists a chosen location code. Reading may return null, which callers must handle.
 */
namespace CydaNo.Core.Abstractions;

public interface IVpnLocationPreferenceStore
{
    Task<string?> ReadLocationCodeAsync(
        CancellationToken cancellationToken = default);

    Task WriteLocationCodeAsync(
        string locationCode,
        CancellationToken cancellationToken = default);
}
