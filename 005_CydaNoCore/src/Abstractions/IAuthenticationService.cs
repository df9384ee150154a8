/*
 * Declares the sign-in contract: a start call returns a challenge, poll calls return progress
 * results, and the authenticated session can then be refreshed or looked up with an access token.
 */
using CydaNo.Core.Authentication;

namespace CydaNo.Core.Abstractions;

public interface IAuthenticationService
{
    Task<AuthenticationChallenge> StartAuthenticationAsync(
        AuthenticationStartRequest request,
        CancellationToken cancellationToken = default);

    Task<AuthenticationPollResult> PollAuthenticationAsync(
        AuthenticationPollRequest request,
        CancellationToken cancellationToken = default);

    Task<AuthenticatedSession> RefreshTokenAsync(
        TokenRefreshRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a raw access token string, not a request object.
    /// </summary>
    Task<CurrentAuthenticationSession> GetCurrentSessionAsync(
        string accessToken,
        CancellationToken cancellationToken = default);
}
