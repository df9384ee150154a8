/*
 * Records for an email sign-in flow: the start request yields a challenge whose ChallengeId and
 * PollToken form the poll request, each poll result may carry a session, and a refresh token
 * renews it.
 */
namespace CydaNo.Core.Authentication;

public sealed record AuthenticationStartRequest(
    string Email,
    string DeviceId,
    string Platform,
    string DeviceName,
    string AppVersion,
    string? ReviewAccessCode = null);

public sealed record AuthenticationChallenge(
    AuthenticationStatus Status,
    string RawStatus,
    string ChallengeId,
    string PollToken,
    TimeSpan ExpiresIn,
    string Message);

public sealed record AuthenticationPollRequest(string ChallengeId, string PollToken);

/// <summary>
/// ExpiresIn, RetryAfter and Session are nullable, so a poll result can lack any of them.
/// </summary>
public sealed record AuthenticationPollResult(
    AuthenticationStatus Status,
    string RawStatus,
    TimeSpan? ExpiresIn,
    TimeSpan? RetryAfter,
    string Message,
    AuthenticatedSession? Session);

public sealed record TokenRefreshRequest(string RefreshToken);
