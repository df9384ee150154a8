/*
 * Reads, saves and clears a stored authentication session. The read result is nullable, so callers
 * must handle the case where nothing is stored.
 */
using CydaNo.Core.Authentication;

namespace CydaNo.Core.Abstractions;

public interface IAuthenticationSessionStore
{
    Task<StoredAuthenticationSession?> ReadAsync(
        CancellationToken cancellationToken = default);

    Task SaveAtomicallyAsync(
        StoredAuthenticationSession session,
        CancellationToken cancellationToken = default);

    Task ClearAsync(
        CancellationToken cancellationToken = default);
}
