/*
 * Runs an email sign-in challenge. Prepare or StartAsync records the email, and StartPreparedAsync
 * logs out any stored session and asks the authentication service for a challenge with a local
 * deadline. Polling then repeats until a session arrives, a terminal status comes back, or the
 * deadline passes. Every call shares one flow cancellation source and a generation counter, and
 * Cancel bumps the generation so results from a superseded flow are discarded as stale. Polls are
 * serialized by a one-slot semaphore, and a server-requested wait makes repeat polls replay the
 * cached last outcome instead of calling the service.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CydaNo.Core.Abstractions;
using CydaNo.Core.Authentication;
using CydaNo.Core.Errors;

namespace CydaNo.Core.Workflows;

/// <summary>
/// DeadlineReached marks local expiry; RetryAfter carries the server's requested wait, or the time
/// still remaining when a cached outcome is replayed.
/// </summary>
public sealed record AuthenticationPollOutcome(
    AuthenticationStatus Status,
    StoredAuthenticationSession? Session,
    bool DeadlineReached,
    string? Message,
    TimeSpan? RetryAfter = null);

public sealed class AuthenticationCoordinator : IDisposable
{
    private readonly IAuthenticationService _authenticationService;
    private readonly AuthenticationSessionManager _sessionManager;
    private readonly IDeviceIdentityProvider _device;
    private readonly IWorkflowClock _clock;
    /// <summary>
    /// Admits one poll at a time, so activation polls and the PollAsync loop never hit the service
    /// concurrently.
    /// </summary>
    private readonly SemaphoreSlim _pollGate = new(1, 1);
    private CancellationTokenSource? _flowCancellation;
    private AuthenticationChallenge? _challenge;
    private string? _email;
    private DateTimeOffset _deadline;
    private DateTimeOffset _nextServerAllowedPoll;
    private AuthenticationPollOutcome? _lastPollOutcome;
    /// <summary>
    /// MinValue lets the first activation poll pass the 750 ms throttle.
    /// </summary>
    private DateTimeOffset _lastActivationPoll = DateTimeOffset.MinValue;
    /// <summary>
    /// Bumped by Cancel; async steps capture it beforehand and compare afterward to reject results
    /// belonging to an older flow.
    /// </summary>
    private int _generation;

    public AuthenticationCoordinator(
        IAuthenticationService authenticationService,
        AuthenticationSessionManager sessionManager,
        IDeviceIdentityProvider device,
        IWorkflowClock clock)
    {
        _authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
        _sessionManager = sessionManager ?? throw new ArgumentNullException(nameof(sessionManager));
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public string? CurrentEmail => _email;
    public bool HasChallenge => _challenge is not null;

    public void Prepare(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) throw new ArgumentException("An email is required.", nameof(email));
        // Cancelling first discards any earlier challenge and in-flight work before the new email
        // is recorded.
        Cancel();
        _flowCancellation = new CancellationTokenSource();
        _email = email;
    }

    public async Task StartAsync(string email, CancellationToken cancellationToken = default)
    {
        Prepare(email);
        await StartPreparedAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task StartPreparedAsync(CancellationToken cancellationToken = default)
    {
        var email = _email ?? throw new InvalidOperationException("Authentication has not been prepared.");
        // A second call while a challenge exists returns quietly instead of requesting another
        // challenge.
        if (_challenge is not null) return;
        var flowCancellation = _flowCancellation ?? throw new InvalidOperationException("Authentication has not been prepared.");
        var generation = _generation;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(flowCancellation.Token, cancellationToken);
        var token = linked.Token;
        // Clears any stored session before a new challenge is requested.
        await _sessionManager.LogoutAsync(token).ConfigureAwait(false);
        ThrowIfStale(generation, token);
        var challenge = await _authenticationService.StartAuthenticationAsync(new AuthenticationStartRequest(
            email, _device.DeviceId, _device.Platform, _device.DeviceName, _device.AppVersion), token).ConfigureAwait(false);
        ThrowIfStale(generation, token);
        _challenge = challenge;
        // Deadline is local clock time plus server expiry, e.g. now 10:00:00 with ExpiresIn 5
        // minutes gives 10:05:00.
        _deadline = _clock.UtcNow + challenge.ExpiresIn;
        _nextServerAllowedPoll = DateTimeOffset.MinValue;
        _lastPollOutcome = null;
    }

    public async Task<AuthenticationPollOutcome?> PollOnActivationAsync(
        Func<AuthenticationStatus, string?, Task>? onUpdate = null,
        CancellationToken cancellationToken = default)
    {
        if (_challenge is null) return null;
        var now = _clock.UtcNow;
        // A call 500 ms after the previous activation poll returns null without polling.
        if (now - _lastActivationPoll < TimeSpan.FromMilliseconds(750)) return null;
        _lastActivationPoll = now;
        return await PollOnceAsync(onUpdate, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AuthenticationPollOutcome> PollAsync(
        Func<AuthenticationStatus, string?, Task>? onUpdate = null,
        CancellationToken cancellationToken = default)
    {
        using var linked = CreateLinkedTokenSource(cancellationToken);
        var token = linked.Token;
        while (_clock.UtcNow < _deadline)
        {
            AuthenticationPollOutcome outcome;
            try
            {
                outcome = await PollOnceAsync(onUpdate, token).ConfigureAwait(false);
            }
            catch (CydaNoDataException exception) when (IsTransientPollFailure(exception))
            {
                // Keep showing the waiting surface and let the protocol-owned
                // deadline decide when the challenge is actually unavailable.
                outcome = new AuthenticationPollOutcome(
                    AuthenticationStatus.Pending,
                    null,
                    false,
                    "Completing sign in…");
                // The synthetic pending outcome is reported like a real one, so the caller's
                // display stays consistent.
                if (onUpdate is not null)
                    await onUpdate(outcome.Status, outcome.Message).ConfigureAwait(false);
            }

            // A pending or other non-terminal status keeps the loop waiting.
            if (outcome.Session is not null || IsTerminal(outcome.Status) || outcome.DeadlineReached)
                return outcome;

            // The server's RetryAfter wins, otherwise 2 seconds; if that wait would reach the
            // deadline the loop stops rather than sleeping past it.
            var delay = outcome.RetryAfter ?? TimeSpan.FromSeconds(2);
            if (_clock.UtcNow + delay >= _deadline) break;
            await _clock.DelayAsync(delay, token).ConfigureAwait(false);
        }

        // Reaching here means the deadline passed with no terminal result, so the challenge is
        // dropped and Expired is reported.
        _challenge = null;
        _email = null;
        return new AuthenticationPollOutcome(AuthenticationStatus.Expired, null, true, null);
    }

    public async Task<AuthenticationPollOutcome> PollOnceAsync(
        Func<AuthenticationStatus, string?, Task>? onUpdate = null,
        CancellationToken cancellationToken = default)
    {
        var challenge = _challenge ?? throw new InvalidOperationException("Authentication has not been started.");
        var email = _email ?? throw new InvalidOperationException("Authentication identity is unavailable.");
        var generation = _generation;
        // Checked before taking the gate; this early return leaves the challenge in place.
        if (_clock.UtcNow >= _deadline)
            return new AuthenticationPollOutcome(AuthenticationStatus.Expired, null, true, null);
        using var linked = CreateLinkedTokenSource(cancellationToken);
        var token = linked.Token;
        await _pollGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            ThrowIfStale(generation, token);
            // While this call waited on the gate another poll may have finished or replaced the
            // challenge, which the reference check detects.
            if (!ReferenceEquals(_challenge, challenge) || _email is null)
                throw new OperationCanceledException("The workflow response is stale.", token);
            // Inside a server-requested wait the previous outcome is replayed with the remaining
            // time, e.g. allowed at 10:00:05 and now 10:00:03 gives RetryAfter of 2 seconds.
            if (_clock.UtcNow < _nextServerAllowedPoll && _lastPollOutcome is not null)
                return _lastPollOutcome with { RetryAfter = _nextServerAllowedPoll - _clock.UtcNow };
            var result = await _authenticationService.PollAuthenticationAsync(
                new AuthenticationPollRequest(challenge.ChallengeId, challenge.PollToken), token).ConfigureAwait(false);
            ThrowIfStale(generation, token);
            if (onUpdate is not null) await onUpdate(result.Status, result.Message).ConfigureAwait(false);
            // The callback may take a while, so staleness is checked again before any session is
            // saved.
            ThrowIfStale(generation, token);
            if (result.Status == AuthenticationStatus.Authenticated)
            {
                var session = result.Session ?? throw new InvalidDataException("The authenticated response has no session.");
                await _sessionManager.SaveAuthenticatedAsync(session, email, token).ConfigureAwait(false);
                // The save is confirmed by reading it back; an unconfirmed session is logged out
                // and the poll throws.
                var restored = await _sessionManager.RestoreAsync(token).ConfigureAwait(false);
                if (restored.Status != SessionRestoreStatus.Authenticated || restored.Session is null)
                {
                    // CancellationToken.None keeps the flow token from cancelling this logout.
                    await _sessionManager.LogoutAsync(CancellationToken.None).ConfigureAwait(false);
                    throw new InvalidDataException("The authenticated session could not be confirmed.");
                }
                _challenge = null;
                _email = null;
                var authenticated = new AuthenticationPollOutcome(
                    result.Status, restored.Session, false, result.Message, result.RetryAfter);
                StorePollOutcome(authenticated);
                return authenticated;
            }
            // Authenticated returned above, so a terminal status here is a failure; the stored
            // session is cleared and the challenge dropped.
            if (IsTerminal(result.Status))
            {
                await _sessionManager.LogoutAsync(CancellationToken.None).ConfigureAwait(false);
                _challenge = null;
                _email = null;
            }
            var outcome = new AuthenticationPollOutcome(
                result.Status, null, false, result.Message, result.RetryAfter);
            // Only a positive server delay moves the next allowed poll time; zero or none leaves
            // the earlier value.
            if (result.RetryAfter is { } serverDelay && serverDelay > TimeSpan.Zero)
                _nextServerAllowedPoll = _clock.UtcNow + serverDelay;
            StorePollOutcome(outcome);
            return outcome;
        }
        finally
        {
            _pollGate.Release();
        }
    }

    public void Cancel()
    {
        // Any awaited step holding the old generation throws on its next staleness check.
        Interlocked.Increment(ref _generation);
        _flowCancellation?.Cancel();
        _flowCancellation?.Dispose();
        _flowCancellation = null;
        _challenge = null;
        _email = null;
        _lastPollOutcome = null;
        _nextServerAllowedPoll = DateTimeOffset.MinValue;
        _lastActivationPoll = DateTimeOffset.MinValue;
    }

    public void Dispose()
    {
        Cancel();
        // Cancel runs first; the semaphore is disposed afterward.
        _pollGate.Dispose();
    }

    private static bool IsTerminal(AuthenticationStatus status)
        => status is AuthenticationStatus.Authenticated
            or AuthenticationStatus.Denied
            or AuthenticationStatus.Expired
            or AuthenticationStatus.Cancelled
            or AuthenticationStatus.Failed
            or AuthenticationStatus.Rejected
            or AuthenticationStatus.DeviceLimitReached
            or AuthenticationStatus.DeviceRegisteredToAnotherAccount;

    /// <summary>
    /// Network and timeout failures, plus HTTP 5xx, 408 and 429, are retried by PollAsync; other
    /// failures propagate to the caller.
    /// </summary>
    private static bool IsTransientPollFailure(CydaNoDataException exception)
        => exception.Kind is CydaNoDataFailureKind.Network or CydaNoDataFailureKind.Timeout
        || (exception.Kind == CydaNoDataFailureKind.Http
            && exception.HttpStatusCode is >= 500 or 408 or 429);

    private CancellationTokenSource CreateLinkedTokenSource(CancellationToken external)
    {
        // Throws before Prepare, or after Cancel has cleared the source.
        var flow = (_flowCancellation ?? throw new InvalidOperationException("Authentication has not been started.")).Token;
        // A token that can never be cancelled is not linked.
        return external.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(flow, external)
            : CancellationTokenSource.CreateLinkedTokenSource(flow);
    }

    private void ThrowIfStale(int generation, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Stale results surface as cancellation, so callers can treat them like an aborted flow.
        if (generation != _generation) throw new OperationCanceledException("The workflow response is stale.", token);
    }

    private void StorePollOutcome(AuthenticationPollOutcome outcome)
    {
        _lastPollOutcome = outcome;
    }
}
