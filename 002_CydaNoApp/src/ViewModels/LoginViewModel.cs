/*
 * Backs the email step of login and registration: the mode only switches the title and
 * description, and the continue command passes the trimmed email to the injected continue
 * delegate. Each email edit clears an old status message and re-checks whether the command may
 * run, while IsBusy, held for the length of a request, disables the command and switches the
 * button caption. Failures become a user-facing StatusMessage rather than propagating.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CydaNo.App.Common;
using CydaNo.App.Models;
using CydaNo.Core.Errors;

namespace CydaNo.App.ViewModels;

public sealed class LoginViewModel : ObservableObject
{
    private readonly Func<string, CancellationToken, Task> _continue;
    private readonly AsyncRelayCommand _continueCommand;
    private string? _statusMessage;
    private bool _isBusy;
    private string _email = string.Empty;

    public LoginViewModel(
        LoginMode mode,
        Action goBack,
        Func<string, CancellationToken, Task> continueAction)
    {
        Mode = mode;

        ArgumentNullException.ThrowIfNull(goBack);

        _continue = continueAction ??
            throw new ArgumentNullException(nameof(continueAction));

        BackCommand = new RelayCommand(goBack);

        _continueCommand = new AsyncRelayCommand(
            ContinueAsync,
            CanContinue);
    }

    public LoginMode Mode { get; }

    public string Title =>
        Mode == LoginMode.Registration
            ? "Create your CydaNo account"
            : "Welcome back";

    public string Description =>
        Mode == LoginMode.Registration
            ? "Enter your email to start setting up secure access."
            : "Enter the email associated with your CydaNo account.";

    public string PrimaryActionText =>
        IsBusy
            ? "Please wait…"
            : "Continue";

    public string Email
    {
        get => _email;
        set
        {
            // A null value is stored as empty text so the Trim calls in CanContinue and
            // ContinueAsync never see null.
            if (SetProperty(ref _email, value ?? string.Empty))
            {
                StatusMessage = null;
                _continueCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                // PrimaryActionText is computed from IsBusy, so its change has to be announced
                // here for the button caption to update.
                OnPropertyChanged(nameof(PrimaryActionText));
                _continueCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }
    }

    public bool HasStatusMessage =>
        !string.IsNullOrEmpty(StatusMessage);

    public RelayCommand BackCommand { get; }

    public AsyncRelayCommand ContinueCommand => _continueCommand;

    /// <summary>
    /// Forwards cancellation to the continue command; a request whose token is cancelled ends in
    /// the silent cancellation branch of ContinueAsync.
    /// </summary>
    public void Cancel()
    {
        _continueCommand.Cancel();
    }

    private bool CanContinue()
    {
        var email = Email.Trim();
        var separator = email.IndexOf('@');

        return !IsBusy &&
            separator > 0 &&
            separator < email.Length - 1;
    }

    private async Task ContinueAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        StatusMessage = null;

        try
        {
            // The delegate receives the trimmed address; the Email reset below goes through the
            // setter, so it also clears StatusMessage and disables the command again.
            await _continue(Email.Trim(), cancellationToken);

            // Never leave the email in a reusable view model field after a
            // successful account request.
            Email = string.Empty;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Navigation or retry cancelled the prior request. No UI cleanup is
            // required, and we must not replace the newer operation's state.
        }
        catch (CydaNoDataException exception)
        {
            // Only Network, Timeout and InvalidResponse get specific wording. Every other
            // failure kind shares the generic "temporarily unavailable" text.
            StatusMessage = exception.Kind switch
            {
                CydaNoDataFailureKind.Network =>
                    "Check your internet connection and try again.",
                CydaNoDataFailureKind.Timeout =>
                    "The request took too long. Please try again.",
                CydaNoDataFailureKind.InvalidResponse =>
                    "The server response could not be verified safely.",
                _ =>
                    "CydaNo is temporarily unavailable. Please try again."
            };
        }
        catch
        {
            // Any other exception, including a cancellation whose token was not cancelled, ends
            // here with generic text so no exception detail reaches the screen.
            StatusMessage =
                "The request could not be completed safely. Please try again.";
        }
        finally
        {
            // Runs on every path, cancellation included, so the caption returns to Continue and
            // the command is re-checked.
            IsBusy = false;
        }
    }
}
