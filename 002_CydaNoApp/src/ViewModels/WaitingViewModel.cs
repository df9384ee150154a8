/*
 * Drives the screen shown while the app waits on the server, first for payment confirmation in
 * registration mode and then for email sign-in confirmation. RunAsync is started by Start and
 * rerun by Retry. It polls the registration coordinator, switches to authentication mode on
 * completion, asks for a confirmation email if no challenge exists, and then long-polls the
 * challenge. Confirm and window activation run single checks, and Resend requests a fresh email
 * after stopping the running poll. All these paths share one busy counter and turn known failures
 * into messages, and a session outcome hands control to the authenticated callback.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using CydaNo.App.Common;
using CydaNo.App.Models;
using CydaNo.Core.Errors;
using CydaNo.Core.Registration;
using CydaNo.Core.Workflows;

namespace CydaNo.App.ViewModels;

public sealed class WaitingViewModel : ObservableObject
{
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private readonly RegistrationCoordinator _registration;
    private readonly AuthenticationCoordinator _authentication;
    private readonly Action _authenticated;
    private readonly Action _useDifferentEmail;
    private readonly AsyncRelayCommand _retryCommand;
    private readonly AsyncRelayCommand _confirmedCommand;
    private readonly AsyncRelayCommand _resendCommand;
    /// <summary>
    /// Starts as the constructor's mode and moves from Registration to Authentication once payment
    /// completes; nothing sets it back.
    /// </summary>
    private WaitingMode _mode;
    private string _title = "Waiting for confirmation";
    private string _message = "Checking secure server confirmation…";
    private string _instruction = string.Empty;
    private bool _hasError;
    private bool _hasRetry;
    private bool _isBusy;
    private string? _email;
    private bool _hasChallenge;
    private bool _hasSentEmail;
    /// <summary>
    /// Number of operations in flight. Confirm and Resend can overlap a running poll, so IsBusy
    /// follows this count rather than any single operation.
    /// </summary>
    private int _busyOperations;

    public WaitingViewModel(
        WaitingMode mode,
        RegistrationCoordinator registration,
        AuthenticationCoordinator authentication,
        Action authenticated,
        Action useDifferentEmail,
        Action back)
    {
        _mode = mode;
        _registration = registration ?? throw new ArgumentNullException(nameof(registration));
        _authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
        _authenticated = authenticated ?? throw new ArgumentNullException(nameof(authenticated));
        _useDifferentEmail = useDifferentEmail ?? throw new ArgumentNullException(nameof(useDifferentEmail));
        ArgumentNullException.ThrowIfNull(back);
        // Only Retry is disabled while busy, so a second full run can't start; Confirm and Resend
        // stay available during a poll.
        _retryCommand = new AsyncRelayCommand(RunAsync, () => !IsBusy);
        _confirmedCommand = new AsyncRelayCommand(CheckNowAsync);
        _resendCommand = new AsyncRelayCommand(ResendAsync);
        BackCommand = new RelayCommand(back);
        UseDifferentEmailCommand = new RelayCommand(UseDifferentEmail);

        // Replaces the registration-oriented default texts before Start runs, since in this mode
        // the screen begins by sending the email.
        if (mode == WaitingMode.Authentication)
        {
            ShowSendingPrompt();
        }
    }

    public string Title { get => _title; private set => SetProperty(ref _title, value); }

    public string Message { get => _message; private set => SetProperty(ref _message, value); }

    public string Instruction { get => _instruction; private set => SetProperty(ref _instruction, value); }

    /// <summary>
    /// CanResend depends on this flag, so a change also raises its notification; HasChallenge does
    /// the same.
    /// </summary>
    public bool HasError { get => _hasError; private set { if (SetProperty(ref _hasError, value)) { OnPropertyChanged(nameof(CanResend)); } } }

    public bool HasRetry { get => _hasRetry; private set => SetProperty(ref _hasRetry, value); }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                _retryCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string? Email { get => _email; private set => SetProperty(ref _email, value); }

    public bool HasChallenge { get => _hasChallenge; private set { if (SetProperty(ref _hasChallenge, value)) { OnPropertyChanged(nameof(CanResend)); } } }

    public bool HasSentEmail
    {
        get => _hasSentEmail;
        private set => SetProperty(ref _hasSentEmail, value);
    }

    /// <summary>
    /// Resend is offered while a challenge exists or after any error, so the user can recover from
    /// a failed send.
    /// </summary>
    public bool CanResend => HasChallenge || HasError;

    public bool HasAuthenticationActions => _mode == WaitingMode.Authentication;

    public AsyncRelayCommand RetryCommand => _retryCommand;

    public AsyncRelayCommand ConfirmedCommand => _confirmedCommand;

    public AsyncRelayCommand ResendCommand => _resendCommand;

    public RelayCommand BackCommand { get; }

    public RelayCommand UseDifferentEmailCommand { get; }

    /// <summary>
    /// Runs RunAsync through the Retry command, so that command's Cancel stops it whether it was
    /// started here or by the Retry button.
    /// </summary>
    public void Start()
    {
        _retryCommand.Execute();
    }

    /// <summary>
    /// Stops all three commands and both coordinators; UseDifferentEmail calls this before
    /// navigating away.
    /// </summary>
    public void Cancel()
    {
        _lifetimeCancellation.Cancel();
        _retryCommand.Cancel();
        _confirmedCommand.Cancel();
        _resendCommand.Cancel();
        _authentication.Cancel();
        _registration.Cancel();
    }

    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "The app boundary converts known failures into bounded retry states and never displays raw exception content.")]
    public async Task OnWindowActivatedAsync()
    {
        if (!_authentication.HasChallenge)
        {
            return;
        }

        BeginBusy();
        HasError = false;
        HasRetry = false;
        try
        {
            AuthenticationPollOutcome outcome = await _authentication
                .PollOnceAsync(UpdateAuthenticationAsync, CancellationToken.None)
                .ConfigureAwait(true);
            HandleAuthenticationOutcome(outcome, showPending: true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (CydaNoDataException exception)
        {
            // Only Network gets the connection hint. Timeout shows the generic text but still
            // allows retry.
            string message = exception.Kind == CydaNoDataFailureKind.Network
                ? "Check your internet connection and try again."
                : "Confirmation could not be checked safely.";
            ShowError(message, exception.Kind is CydaNoDataFailureKind.Network or CydaNoDataFailureKind.Timeout);
        }
        finally
        {
            EndBusy();
        }
    }

    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "The asynchronous command handler intentionally owns the bounded UI error boundary.")]
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        BeginBusy();
        HasError = false;
        HasRetry = false;
        try
        {
            if (_mode == WaitingMode.Registration)
            {
                Title = "Waiting for payment confirmation";
                Message = "Your browser does not confirm payment. Waiting for the CydaNo server…";
                RegistrationPollResult result = await _registration.PollAsync(UpdateRegistrationAsync, cancellationToken)
                    .ConfigureAwait(true);
                // Checked before the state, so a timed-out poll always shows the timeout text;
                // retrying resumes the same registration.
                if (result.DeadlineReached)
                {
                    ShowError("Payment confirmation timed out. Retry will check the same registration.");
                    return;
                }

                // A missing state or any status other than Completed ends the run. ManualReview,
                // for example, gets the generic retry text.
                if (result.State is null || result.State.Status != RegistrationStatus.Completed)
                {
                    string message = result.State?.Status switch
                    {
                        RegistrationStatus.Expired => "This registration has expired. Please start again.",
                        RegistrationStatus.PaymentFailed => "Payment was not confirmed. Retry when you are ready.",
                        _ => "Registration could not be completed. Please retry.",
                    };
                    ShowError(message);
                    return;
                }

                // A missing email throws InvalidDataException, which the bare catch turns into a
                // non-retryable error. Otherwise registration polling is cancelled and
                // authentication is prepared with that email. The mode switch is then announced so
                // the authentication buttons appear.
                string registrationEmail = _registration.RegistrationEmail
                    ?? throw new System.IO.InvalidDataException("Registration identity is unavailable.");
                _registration.Cancel();
                _authentication.Prepare(registrationEmail);
                _mode = WaitingMode.Authentication;
                OnPropertyChanged(nameof(HasAuthenticationActions));
            }

            // On a retry after the email was sent, the live challenge is reused and polling
            // resumes without sending another email.
            if (!_authentication.HasChallenge)
            {
                // If the coordinator holds no email yet, the address on screen is used for the
                // request.
                if (_authentication.CurrentEmail is null && !string.IsNullOrWhiteSpace(Email))
                {
                    _authentication.Prepare(Email);
                }

                ShowSendingPrompt();
                await _authentication.StartPreparedAsync(cancellationToken).ConfigureAwait(true);
                // Set only after the send succeeds; a failed send leaves it false and goes to the
                // error handlers.
                HasChallenge = true;
            }

            ShowAuthenticationPrompt();
            await PollAuthenticationAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (CydaNoDataException exception)
        {
            // Cancellation is swallowed above, leaving the screen as it was. Network and Timeout
            // failures stay retryable, and any other data failure shows a non-retryable message.
            string message = exception.Kind switch
            {
                CydaNoDataFailureKind.Network => "Check your internet connection. Retry will continue the current request.",
                CydaNoDataFailureKind.Timeout => "The server took too long to respond. Retry will continue safely.",
                _ => "The server confirmation could not be verified safely.",
            };
            ShowError(message, exception.Kind is CydaNoDataFailureKind.Network or CydaNoDataFailureKind.Timeout);
        }
        catch
        {
            // The exception itself is discarded and Retry is hidden.
            ShowError("The secure flow could not be completed safely.", false);
        }
        finally
        {
            // Paired with the BeginBusy at the top, so the counter returns to its earlier value on
            // every exit path, including cancellation.
            EndBusy();
        }
    }

    /// <summary>
    /// The Confirm button's single check. It matches the window-activation check except that it
    /// honours the command's token. Exceptions other than cancellation and data failures leave the
    /// method.
    /// </summary>
    private async Task CheckNowAsync(CancellationToken cancellationToken)
    {
        if (!_authentication.HasChallenge)
        {
            return;
        }

        BeginBusy();
        HasError = false;
        HasRetry = false;
        try
        {
            AuthenticationPollOutcome outcome = await _authentication
                .PollOnceAsync(UpdateAuthenticationAsync, cancellationToken)
                .ConfigureAwait(true);
            HandleAuthenticationOutcome(outcome, showPending: true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (CydaNoDataException exception)
        {
            string message = exception.Kind == CydaNoDataFailureKind.Network
                ? "Check your internet connection and try again."
                : "Confirmation could not be checked safely.";
            ShowError(message, exception.Kind is CydaNoDataFailureKind.Network or CydaNoDataFailureKind.Timeout);
        }
        finally
        {
            EndBusy();
        }
    }

    private async Task ResendAsync(CancellationToken cancellationToken)
    {
        // Prefers the coordinator's email, then the one on screen. With neither, it throws before
        // BeginBusy, so the busy count is untouched.
        string email = _authentication.CurrentEmail ?? Email
            ?? throw new InvalidOperationException("Authentication identity is unavailable.");
        // Stops a poll running under Retry so it doesn't keep waiting on the challenge being
        // replaced.
        _retryCommand.Cancel();
        BeginBusy();
        HasError = false;
        HasRetry = false;
        try
        {
            // Cleared while the new email is sent, so CanResend drops to false unless an error is
            // showing. A failed send then sets HasError and re-enables it.
            HasChallenge = false;
            HasSentEmail = false;
            await _authentication.StartAsync(email, cancellationToken).ConfigureAwait(true);
            HasChallenge = true;
            ShowAuthenticationPrompt();
            await PollAuthenticationAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (CydaNoDataException exception)
        {
            string message = exception.Kind == CydaNoDataFailureKind.Network
                ? "The email could not be resent. Check your connection and retry."
                : "The email could not be resent safely.";
            ShowError(message, exception.Kind is CydaNoDataFailureKind.Network or CydaNoDataFailureKind.Timeout);
        }
        finally
        {
            EndBusy();
        }
    }

    /// <summary>
    /// Waits on the coordinator's full poll, then handles its outcome without overwriting the
    /// message for still-live statuses.
    /// </summary>
    private async Task PollAuthenticationAsync(CancellationToken cancellationToken)
    {
        AuthenticationPollOutcome outcome = await _authentication.PollAsync(UpdateAuthenticationAsync, cancellationToken)
            .ConfigureAwait(true);
        HandleAuthenticationOutcome(outcome, showPending: false);
    }

    private void HandleAuthenticationOutcome(AuthenticationPollOutcome outcome, bool showPending)
    {
        // A session means sign-in is complete; the callback navigates on and no other state here
        // is changed.
        if (outcome.Session is not null)
        {
            _authenticated();
            return;
        }

        // These statuses mean the challenge is still live, so no error is shown. Only a check the
        // user asked for updates the message. Unknown is a newer server status that is still
        // processing, as the progress text says.
        if (!outcome.DeadlineReached && outcome.Status is
            CydaNo.Core.Authentication.AuthenticationStatus.Unknown
            or CydaNo.Core.Authentication.AuthenticationStatus.Pending
            or CydaNo.Core.Authentication.AuthenticationStatus.Processing
            or CydaNo.Core.Authentication.AuthenticationStatus.Provisioning
            or CydaNo.Core.Authentication.AuthenticationStatus.Confirmed)
        {
            if (showPending)
            {
                Message = "Completing sign in…";
            }

            return;
        }

        // Refreshed from the coordinator so CanResend reflects whether the challenge survived this
        // outcome.
        HasChallenge = _authentication.HasChallenge;
        // A reached deadline wins over status, so Pending with DeadlineReached true gets the
        // expired text, as does Expired. Any other status not listed above gets the failure text.
        string message = outcome.DeadlineReached || outcome.Status == CydaNo.Core.Authentication.AuthenticationStatus.Expired
            ? "The confirmation request expired. Please resend the email or use a different email."
            : "Email confirmation failed. Please retry or use a different email.";
        ShowError(message);
    }

    private void ShowAuthenticationPrompt()
    {
        Title = "Waiting for email confirmation";
        Email = _authentication.CurrentEmail;
        HasChallenge = _authentication.HasChallenge;
        HasSentEmail = true;
        Instruction = "Open your inbox and select Confirm. Then return to CydaNo — the app will continue automatically.";
        Message = "Completing sign in…";
    }

    private void ShowSendingPrompt()
    {
        Title = "Sending confirmation email…";
        Email = _authentication.CurrentEmail;
        HasChallenge = false;
        HasSentEmail = false;
        Instruction = "Please wait while CydaNo requests your confirmation email.";
        Message = string.Empty;
    }

    private void UseDifferentEmail()
    {
        // Cancels all running work first, then clears the shown email before handing control back.
        Cancel();
        Email = null;
        _useDifferentEmail();
    }

    private void BeginBusy()
    {
        // Only the 0-to-1 and 1-to-0 transitions touch IsBusy. For example, Run is busy at a count
        // of 1 and Resend begins, raising it to 2. Run ends and the count drops to 1, so the
        // screen stays busy. Resend ends at 0 and IsBusy becomes false.
        if (System.Threading.Interlocked.Increment(ref _busyOperations) == 1)
        {
            IsBusy = true;
        }
    }

    private void EndBusy()
    {
        if (System.Threading.Interlocked.Decrement(ref _busyOperations) == 0)
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Maps each progress report to a message. Statuses with no entry, such as Completed or
    /// Expired, keep the current message, and RunAsync handles those final outcomes instead.
    /// </summary>
    private Task UpdateRegistrationAsync(RegistrationState state)
    {
        // The coordinators call back from pool threads.
        OnOwnContext(() => Message = state.Status switch
        {
            RegistrationStatus.CheckoutCreated => "Secure checkout is ready. Complete it in your system browser.",
            RegistrationStatus.PaymentPending => "Waiting for payment confirmation…",
            RegistrationStatus.Provisioning => "Payment confirmed. Preparing your account…",
            RegistrationStatus.ManualReview => "Your registration is being reviewed. No further action is needed.",
            RegistrationStatus.Unknown => "The server is processing a newer registration state safely.",
            _ => Message,
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// The second argument is ignored and only the status chooses the text. Unlisted statuses such
    /// as Expired keep the current message.
    /// </summary>
    private Task UpdateAuthenticationAsync(CydaNo.Core.Authentication.AuthenticationStatus status, string? _)
    {
        OnOwnContext(() => Message = status switch
        {
            CydaNo.Core.Authentication.AuthenticationStatus.Pending => "Waiting for secure email confirmation…",
            CydaNo.Core.Authentication.AuthenticationStatus.Processing
                or CydaNo.Core.Authentication.AuthenticationStatus.Provisioning
                or CydaNo.Core.Authentication.AuthenticationStatus.Confirmed => "Confirming your session…",
            CydaNo.Core.Authentication.AuthenticationStatus.Unknown => "The server is processing a newer authentication state safely.",
            _ => Message,
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Errors are retryable by default; callers pass false to hide Retry.
    /// </summary>
    private void ShowError(string message, bool canRetry = true)
    {
        HasError = true;
        HasRetry = canRetry;
        Message = message;
    }
}
