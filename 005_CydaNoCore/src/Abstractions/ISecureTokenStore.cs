/*
 * Reads, saves and clears one set of authentication tokens. The read is nullable, so callers must
 * handle an absent set.
 */
using CydaNo.Core.Authentication;

namespace CydaNo.Core.Abstractions;

public interface ISecureTokenStore
{
    Task<AuthenticationTokenSet?> ReadAsync(
        CancellationToken cancellationToken = default);

    Task SaveAsync(
        AuthenticationTokenSet tokens,
        CancellationToken cancellationToken = default);

    Task ClearAsync(
        CancellationToken cancellationToken = default);
}
