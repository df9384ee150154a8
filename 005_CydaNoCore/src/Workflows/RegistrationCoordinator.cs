using CydaNo.Core.Abstractions;
using CydaNo.Core.Registration;

namespace CydaNo.Core.Workflows;

/// <summary>
/// Coordinates the registration HTTP calls and intentional external browser launch.
/// It deliberately does not modify, install, or remove the VPN profile.
/// </summary>
public sealed class RegistrationCoordinator : IDisposable
{
    private static readonly TimeSpan MaximumPollingDuration = TimeSpan.FromMinutes(30);
    private readonly IRegistrationService _registrationService;
    private readonly IExternalBrowserService _browser;
    private readonly IDeviceIdentityProvider _device;
    private readonly IWorkflowClock _clock;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _flowCancellation;
    private int _generation;
    private string? _email;
    private RegistrationState? _registration;
    private bool _checkoutPostAttempted;
    private bool _browserOpened;

    /// <summary>
    /// Creates a non-exclusive registration workflow with an injectable deterministic clock.
    /// </summary>
    /// <param name="registrationService">Registration service.</param>
    /// <param name="browser">Narrow intentional external browser capability.</param>
    /// <param name="device">Non-secret device identity supplied only to checkout.</param>
    /// <param name="clock">Monotonic/UTC timing source; tests supply a fake implementation.</param>
    public RegistrationCoordinator(
        IRegistrationService registrationService,
        IExternalBrowserService browser,
        IDeviceIdentityProvider device,
        IWorkflowClock clock)
    {
        _registrationService = registrationService ?? throw new ArgumentNullException(nameof(registrationService));
        _browser = browser ?? throw new ArgumentNullException(nameof(browser));
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>Normalized email accepted for this flow.</summary>
    public string? RegistrationEmail => _email;

    /// <summary>Latest registration state, when one is available.</summary>
    public RegistrationState? CurrentRegistration => _registration;

    /// <summary>
    /// Starts or updates the email flow. Check-registration is non-mutating and never sends plan or
    /// device data. This method never opens the browser automatically.
    /// </summary>
    /// <param name="email">Email entered by the user.</param>
    /// <param name="cancellationToken">Caller cancellation token.</param>
    /// <returns>A UI-independent decision according to the API's enumerated account state.</returns>
    public async Task<RegistrationEntryResult> BeginAsync(string email, CancellationToken cancellationToken = default)
    {
        // Cancel inside StartNewFlow bumps the generation, which turns every in-flight call from
        // the previous flow stale.
        int generation = StartNewFlow();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_flowCancellation!.Token, cancellationToken);
        CancellationToken token = linked.Token;
        RegistrationCheckResult check = await _registrationService
            .CheckRegistrationAsync(new RegistrationCheckRequest(email), token)
            .ConfigureAwait(false);
        // After each await, a response that belongs to a cancelled or restarted flow is dropped
        // before it can overwrite state.
        ThrowIfStale(generation, token);
        // Prefers the email echoed by the service and falls back to the entered text when the echo
        // is blank.
        _email = string.IsNullOrWhiteSpace(check.Email) ? email : check.Email;
        return new RegistrationEntryResult(check.AccountExists ? RegistrationEntryDecision.ExistingAccount : RegistrationEntryDecision.NewRegistration);
    }

    /// <summary>
    /// Creates or reuses the registration, then creates Stripe checkout at most once per idempotent
    /// registration and opens the returned checkout URL once. It may retry prepare but never reposts
    /// checkout after a stateful response.
    /// </summary>
    /// <param name="productId">Selected plan product.</param>
    /// <param name="cancellationToken">Caller cancellation token.</param>
    public async Task<RegistrationState> PrepareCheckoutAsync(string productId, CancellationToken cancellationToken = default)
    {
        // Captured before waiting on the gate, so a Cancel or a new BeginAsync during the wait
        // makes this call fail as stale.
        int generation = _generation;
        using var linked = CreateLinkedTokenSource(cancellationToken);
        CancellationToken token = linked.Token;
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            ThrowIfStale(generation, token);
            if (string.IsNullOrWhiteSpace(_email)) throw new InvalidOperationException("Registration has not been started.");
            string email = _email;
            // Reuses the current registration only for the same product and before it expires. Any
            // other product, or an expired registration, prepares a new one.
            if (_registration is not null && string.Equals(_registration.ProductId, productId, StringComparison.Ordinal) && _registration.ExpiresAtUtc > _clock.UtcNow)
            {
                _registration = await _registrationService.GetRegistrationStatusAsync(_registration.RegistrationId, token).ConfigureAwait(false);
                ThrowIfStale(generation, token);
                // Once checkout has been attempted or exists on the server, this path only
                // refreshes status and opens the browser. It never posts checkout again.
                if (_checkoutPostAttempted || _registration.Status is RegistrationStatus.CheckoutCreated or RegistrationStatus.Completed)
                {
                    await OpenBrowserOnceAsync(_registration, token).ConfigureAwait(false);
                    ThrowIfStale(generation, token);
                    return _registration;
                }
            }

            string? previousRegistrationId = _registration?.RegistrationId;
            _registration = await _registrationService.PrepareRegistrationAsync(new RegistrationPrepareRequest(email, productId), token).ConfigureAwait(false);
            ThrowIfStale(generation, token);
            // Another registration (another plan, or the old one expired) brings its own checkout
            // URL, which has not been opened yet.
            if (_registration.RegistrationId != previousRegistrationId) _browserOpened = false;
            if (_registration.Status != RegistrationStatus.CheckoutCreated)
            {
                // Set before the checkout POST so that a failed or cancelled call is not reposted.
                // A later call with the same product then takes the status-and-reopen path above
                // instead of creating another checkout.
                _checkoutPostAttempted = true;
                _registration = await _registrationService.CreateStripeCheckoutAsync(
                    new StripeCheckoutRequest(_registration.RegistrationId, _device.DeviceId, _device.DeviceName, _device.Platform, _device.AppVersion),
                    token).ConfigureAwait(false);
                ThrowIfStale(generation, token);
            }

            await OpenBrowserOnceAsync(_registration, token).ConfigureAwait(false);
            ThrowIfStale(generation, token);
            return _registration;
        }
        finally
        {
            // Dispose may have disposed the gate while this call was awaiting inside it; the call
            // then ends with its cancellation rather than ObjectDisposedException.
            try { _gate.Release(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Polls registration status with bounded, non-overlapping exponential backoff. The delay and time
    /// source are injected; no private key, approval proof, or credential is logged or exposed.
    /// </summary>
    /// <param name="onUpdate">Optional cancellable UI/progress update per sanitized status.</param>
    /// <param name="cancellationToken">Caller cancellation token.</param>
    public async Task<RegistrationPollResult> PollAsync(
        Func<RegistrationState, Task>? onUpdate = null,
        CancellationToken cancellationToken = default)
    {
        int generation = _generation;
        using var linked = CreateLinkedTokenSource(cancellationToken);
        CancellationToken token = linked.Token;
        // Requires a prior PrepareCheckoutAsync in this flow. Cancel clears this state.
        RegistrationState state = _registration ?? throw new InvalidOperationException("Registration has not been prepared.");
        // Polling ends at whichever comes first: the registration's expiry or 30 minutes from now.
        // For example, a registration expiring in 12 minutes gives a 12-minute window.
        DateTimeOffset deadline = Min(state.ExpiresAtUtc, _clock.UtcNow + MaximumPollingDuration);
        int attempt = 0;
        while (_clock.UtcNow < deadline)
        {
            ThrowIfStale(generation, token);
            state = await _registrationService.GetRegistrationStatusAsync(state.RegistrationId, token).ConfigureAwait(false);
            ThrowIfStale(generation, token);
            // Stored so CurrentRegistration and a timeout result reflect the newest status.
            _registration = state;
            if (onUpdate is not null)
            {
                await onUpdate(state).ConfigureAwait(false);
                ThrowIfStale(generation, token);
            }
            // Stops once status reaches an approval or completion state. Every other status keeps
            // polling.
            if (state.Status is RegistrationStatus.ManualReview or RegistrationStatus.Provisioning or RegistrationStatus.Completed)
                return new RegistrationPollResult(state, false);
            TimeSpan delay = Backoff(attempt++);
            // Stops rather than sleeping past the deadline, so the loop never waits through a
            // delay it cannot follow with another status request.
            if (_clock.UtcNow + delay >= deadline) break;
            await _clock.DelayAsync(delay, token).ConfigureAwait(false);
        }
        // Reports a timeout with the last state that was received, which may still be the state
        // from before polling began.
        return new RegistrationPollResult(_registration, true);
    }

    /// <summary>
    /// Cancels the flow, pending operations, timers, and local state without altering VPN
    /// profile, network settings, enrolled keys, or processes. An instance can start over afterward.
    /// </summary>
    public void Cancel()
    {
        // The increment comes first, so work that resumes during teardown already sees itself as
        // stale.
        Interlocked.Increment(ref _generation);
        _flowCancellation?.Cancel();
        _flowCancellation?.Dispose();
        // Nulling the source makes later Prepare and Poll calls throw until BeginAsync runs again.
        _flowCancellation = null;
        _email = null;
        _registration = null;
        _checkoutPostAttempted = false;
        _browserOpened = false;
    }

    /// <summary>Cancels pending asynchronous work and releases process-local coordination resources.</summary>
    public void Dispose()
    {
        Cancel();
        // Cancel runs before the gate is disposed, so pending work is signalled to stop first.
        _gate.Dispose();
    }

    private int StartNewFlow()
    {
        Cancel();
        int generation = _generation;
        _flowCancellation = new CancellationTokenSource();
        _email = null;
        _registration = null;
        _checkoutPostAttempted = false;
        _browserOpened = false;
        return generation;
    }

    private CancellationTokenSource CreateLinkedTokenSource(CancellationToken external)
    {
        CancellationToken local = (_flowCancellation ?? throw new InvalidOperationException("Registration has not been started.")).Token;
        // Links the caller token only when it can actually be cancelled.
        return external.CanBeCanceled ? CancellationTokenSource.CreateLinkedTokenSource(local, external) : CancellationTokenSource.CreateLinkedTokenSource(local);
    }

    private async Task OpenBrowserOnceAsync(RegistrationState state, CancellationToken cancellationToken)
    {
        if (_browserOpened || state.CheckoutUrl is null) return;
        // Only absolute https URLs are opened. A null URL is skipped rather than rejected.
        if (!state.CheckoutUrl.IsAbsoluteUri || state.CheckoutUrl.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("The checkout URL is invalid.");
        // Marked before launching, so a failed or cancelled launch is not retried for the same
        // registration.
        _browserOpened = true;
        await _browser.OpenAsync(state.CheckoutUrl, cancellationToken).ConfigureAwait(false);
    }

    private void ThrowIfStale(int generation, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Stale results surface as cancellation, so callers can handle them the same way as a user
        // cancel.
        if (generation != _generation) throw new OperationCanceledException("The workflow response is stale.", token);
    }

    /// <summary>
    /// Gives 1, 2, 4 and then 8 seconds for every later attempt: the shift exponent is capped at 3,
    /// so 1 &lt;&lt; 3 = 8, which stays under the 10-second ceiling.
    /// </summary>
    private static TimeSpan Backoff(int attempt) => TimeSpan.FromSeconds(Math.Min(10, 1 << Math.Min(attempt, 3)));
    private static DateTimeOffset Min(DateTimeOffset left, DateTimeOffset right) => left <= right ? left : right;
}

/// <summary>Production clock backed by the system UTC time and the monotonic stopwatch.</summary>
public sealed class SystemWorkflowClock : IWorkflowClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    public long MonotonicTimestamp => System.Diagnostics.Stopwatch.GetTimestamp();
    public TimeSpan GetElapsedTime(long startingTimestamp) => System.Diagnostics.Stopwatch.GetElapsedTime(startingTimestamp);
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
}
