/*
 * Tests how AuthenticationSessionManager restores a session, using an in-memory session store and
 * an authentication service whose only working call is token refresh. Each test supplies the
 * refresh behaviour as a delegate. Each test saves or seeds a session, calls RestoreAsync, then
 * checks the returned status and what the store still holds. A valid access token comes back as
 * is, and an expired one is refreshed and the result saved. When refresh fails, the session is
 * either signed out and cleared or kept, depending on the failure kind.
 */
using CydaNo.Core.Abstractions;
using CydaNo.Core.Authentication;
using CydaNo.Core.Errors;
using CydaNo.Tests.Support;

namespace CydaNo.Tests.Core;

public sealed class AuthenticationSessionManagerTests
{
    /// <summary>
    /// Captured once for the class, so every expiry is an offset from the same instant:
    /// Now.AddMinutes(-1) is already past on the wall clock when RestoreAsync runs.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Fact]
    public async Task SavedSessionIsRestoredWhileTheAccessTokenIsValid()
    {
        var store = new InMemorySessionStore();
        // The refresh delegate throws, and the test still expects the ten-minute token back
        // unchanged as access-1.
        var manager = new AuthenticationSessionManager(new RefreshOnly(_ => throw new InvalidOperationException()), store);

        await manager.SaveAuthenticatedAsync(Session("access-1", Now.AddMinutes(10), accountEmail: ""), "user@example.com");
        var result = await manager.RestoreAsync();

        Assert.Equal(SessionRestoreStatus.Authenticated, result.Status);
        Assert.Equal("access-1", result.Session!.AccessToken);
        Assert.Equal("user@example.com", result.Session.AccountEmail);
    }

    [Fact]
    public async Task ExpiredAccessTokenIsRefreshedAndSaved()
    {
        var store = new InMemorySessionStore();
        string? sentRefreshToken = null;
        var manager = new AuthenticationSessionManager(new RefreshOnly(request =>
        {
            sentRefreshToken = request.RefreshToken;
            // The refreshed session has an empty email and a new refresh token. The later
            // assertions show the store takes the new tokens and keeps the email given at save
            // time.
            return Session("access-2", Now.AddMinutes(10), accountEmail: "", refreshToken: "refresh-2");
        }), store);
        // The access token expired a minute before Now, and the refresh token is the default
        // refresh-1, valid for 30 days, so the refresh request must carry refresh-1.
        await manager.SaveAuthenticatedAsync(Session("access-1", Now.AddMinutes(-1)), "user@example.com");

        var result = await manager.RestoreAsync();

        Assert.Equal("refresh-1", sentRefreshToken);
        Assert.Equal(SessionRestoreStatus.Authenticated, result.Status);
        Assert.Equal("access-2", store.Session!.AccessToken);
        Assert.Equal("refresh-2", store.Session.RefreshToken);
        Assert.Equal("user@example.com", store.Session.AccountEmail);
    }

    [Fact]
    public async Task NothingStoredExpiredRefreshOrRefusedRefreshSignsOutAndClears()
    {
        var empty = new InMemorySessionStore();
        Assert.Equal(SessionRestoreStatus.SignedOut,
            (await new AuthenticationSessionManager(new RefreshOnly(_ => throw new InvalidOperationException()), empty).RestoreAsync()).Status);

        // The store is seeded directly with both tokens expired: access five minutes ago, refresh
        // one minute ago. The expected outcome is SignedOut with the store emptied.
        var expired = new InMemorySessionStore { Session = Stored(Session("a", Now.AddMinutes(-5), refreshExpires: Now.AddMinutes(-1))) };
        Assert.Equal(SessionRestoreStatus.SignedOut,
            (await new AuthenticationSessionManager(new RefreshOnly(_ => throw new InvalidOperationException()), expired).RestoreAsync()).Status);
        Assert.Null(expired.Session);

        var refused = new InMemorySessionStore { Session = Stored(Session("a", Now.AddMinutes(-5))) };
        var result = await new AuthenticationSessionManager(
            new RefreshOnly(_ => throw new CydaNoDataException(CydaNoDataFailureKind.Http, 401)), refused).RestoreAsync();
        Assert.Equal(SessionRestoreStatus.SignedOut, result.Status);
        Assert.Null(refused.Session);
    }

    [Fact]
    public async Task UnreachableServerKeepsTheSessionAsTemporarilyUnavailable()
    {
        var store = new InMemorySessionStore { Session = Stored(Session("a", Now.AddMinutes(-5))) };
        var manager = new AuthenticationSessionManager(
            new RefreshOnly(_ => throw new CydaNoDataException(CydaNoDataFailureKind.Network)), store);

        var result = await manager.RestoreAsync();

        Assert.Equal(SessionRestoreStatus.TemporarilyUnavailable, result.Status);
        Assert.NotNull(store.Session);
    }

    /// <summary>
    /// Refresh expiry defaults to 30 days after Now. Session id, device id and platform are fixed,
    /// so only tokens, expiries and email vary between tests.
    /// </summary>
    private static AuthenticatedSession Session(
        string accessToken,
        DateTimeOffset accessExpires,
        DateTimeOffset? refreshExpires = null,
        string accountEmail = "user@example.com",
        string refreshToken = "refresh-1")
        => new("Bearer", accessToken, refreshToken, accessExpires, refreshExpires ?? Now.AddDays(30),
            "session-1", "device-1", "windows", accountEmail);

    /// <summary>
    /// Copies each field across so a test can seed the store directly without going through
    /// SaveAuthenticatedAsync.
    /// </summary>
    private static StoredAuthenticationSession Stored(AuthenticatedSession s)
        => new(s.TokenType, s.AccessToken, s.RefreshToken, s.AccessExpiresAtUtc, s.RefreshExpiresAtUtc,
            s.SessionId, s.DeviceId, s.Platform, s.AccountEmail);

    /// <summary>
    /// Runs the delegate synchronously inside RefreshTokenAsync, so an exception from the delegate
    /// is thrown by the call itself, not held in a faulted task. The other members throw
    /// NotSupportedException.
    /// </summary>
    private sealed class RefreshOnly(Func<TokenRefreshRequest, AuthenticatedSession> refresh) : IAuthenticationService
    {
        public Task<AuthenticatedSession> RefreshTokenAsync(TokenRefreshRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(refresh(request));

        public Task<AuthenticationChallenge> StartAuthenticationAsync(AuthenticationStartRequest request, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public Task<AuthenticationPollResult> PollAuthenticationAsync(AuthenticationPollRequest request, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public Task<CurrentAuthenticationSession> GetCurrentSessionAsync(string accessToken, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }
}
