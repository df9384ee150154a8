using CydaNo.Core.Abstractions;
using CydaNo.Core.Errors;

namespace CydaNo.Core.Authentication;

/// <summary>
/// Owns the stored session: saves a completed sign-in, restores it at start (refreshing an expired
/// access token), and clears it on sign-out. Restores run one at a time so a refresh token is
/// rotated once.
/// </summary>
public sealed class AuthenticationSessionManager
{
    /// <summary>
    /// An access token this close to its expiry is refreshed rather than handed out.
    /// </summary>
    private static readonly TimeSpan ExpiryMargin = TimeSpan.FromSeconds(30);
    private readonly IAuthenticationService _authenticationService;
    private readonly IAuthenticationSessionStore _store;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AuthenticationSessionManager(
        IAuthenticationService authenticationService,
        IAuthenticationSessionStore store)
    {
        _authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// The email the user signed in with stands in when the server sends no account email.
    /// </summary>
    public Task SaveAuthenticatedAsync(
        AuthenticatedSession session,
        string email,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        return _store.SaveAtomicallyAsync(ToStored(session, null, email), cancellationToken);
    }

    public async Task<SessionRestoreResult> RestoreAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = await _store.ReadAsync(cancellationToken).ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;
            if (stored is null)
                return await SignOutAsync(cancellationToken).ConfigureAwait(false);
            if (stored.AccessExpiresAtUtc > now + ExpiryMargin && !string.IsNullOrEmpty(stored.AccessToken))
                return new SessionRestoreResult(SessionRestoreStatus.Authenticated, stored);
            if (stored.RefreshExpiresAtUtc <= now || string.IsNullOrEmpty(stored.RefreshToken))
                return await SignOutAsync(cancellationToken).ConfigureAwait(false);

            AuthenticatedSession refreshed;
            try
            {
                refreshed = await _authenticationService
                    .RefreshTokenAsync(new TokenRefreshRequest(stored.RefreshToken), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (CydaNoDataException exception) when (IsRefused(exception))
            {
                return await SignOutAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (CydaNoDataException)
            {
                // The server could not answer: the stored session stays, so the user stays signed
                // in until a later restore can refresh it.
                return new SessionRestoreResult(SessionRestoreStatus.TemporarilyUnavailable, stored);
            }

            var session = ToStored(refreshed, stored, stored.AccountEmail);
            await _store.SaveAtomicallyAsync(session, cancellationToken).ConfigureAwait(false);
            return new SessionRestoreResult(SessionRestoreStatus.Authenticated, session);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task LogoutAsync(CancellationToken cancellationToken = default)
        => _store.ClearAsync(cancellationToken);

    private async Task<SessionRestoreResult> SignOutAsync(CancellationToken cancellationToken)
    {
        await _store.ClearAsync(cancellationToken).ConfigureAwait(false);
        return new SessionRestoreResult(SessionRestoreStatus.SignedOut);
    }

    /// <summary>
    /// A client error other than a timeout or rate limit means the refresh token was refused.
    /// </summary>
    private static bool IsRefused(CydaNoDataException exception)
        => exception.Kind == CydaNoDataFailureKind.Http
            && exception.HttpStatusCode is >= 400 and < 500 and not 408 and not 429;

    private static StoredAuthenticationSession ToStored(
        AuthenticatedSession session,
        StoredAuthenticationSession? previous,
        string email)
        => new(
            session.TokenType,
            session.AccessToken,
            session.RefreshToken,
            session.AccessExpiresAtUtc,
            session.RefreshExpiresAtUtc,
            Fallback(session.SessionId, previous?.SessionId),
            Fallback(session.DeviceId, previous?.DeviceId),
            Fallback(session.Platform, previous?.Platform),
            Fallback(session.AccountEmail, email));

    private static string Fallback(string? value, string? fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback ?? string.Empty : value;
}
