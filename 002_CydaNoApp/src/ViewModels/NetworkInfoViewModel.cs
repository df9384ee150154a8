/*
 * Drives a screen that lists the VPN locations offered by the location catalog service. Load and
 * Retry are two commands over the same LoadAsync, each disabled while a load runs; a successful
 * load maps each core location to a NetworkLocationItem, while an empty result or a failure clears
 * the list and shows an error instead. Back and continue-with-email cancel any pending load before
 * calling their navigation callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CydaNo.App.Common;
using CydaNo.Core.Abstractions;
using CydaNo.Core.Errors;

namespace CydaNo.App.ViewModels;

public sealed class NetworkInfoViewModel : ObservableObject
{
    private readonly ILocationCatalogService _locationCatalogService;
    private readonly Action _back;
    private readonly Action _continueWithEmail;
    private bool _isLoading;
    private bool _hasError;
    private string? _errorMessage;
    private IReadOnlyList<NetworkLocationItem> _locations = Array.Empty<NetworkLocationItem>();

    public NetworkInfoViewModel(
        ILocationCatalogService locationCatalogService,
        Action back,
        Action continueWithEmail)
    {
        _locationCatalogService = locationCatalogService ??
            throw new ArgumentNullException(nameof(locationCatalogService));
        _back = back ?? throw new ArgumentNullException(nameof(back));
        _continueWithEmail = continueWithEmail ??
            throw new ArgumentNullException(nameof(continueWithEmail));
        LoadCommand = new AsyncRelayCommand(LoadAsync, () => !IsLoading);
        RetryCommand = new AsyncRelayCommand(LoadAsync, () => !IsLoading);
        BackCommand = new RelayCommand(GoBack);
        ContinueWithEmailCommand = new RelayCommand(ContinueWithEmail);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                // Both commands share the same gate, so both are re-evaluated whenever loading
                // starts or ends.
                LoadCommand.RaiseCanExecuteChanged();
                RetryCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public bool HasLocations => Locations.Count > 0;

    public IReadOnlyList<NetworkLocationItem> Locations
    {
        get => _locations;
        private set
        {
            if (SetProperty(ref _locations, value))
            {
                // HasLocations is derived from Locations, so it is announced alongside each new
                // list.
                OnPropertyChanged(nameof(HasLocations));
            }
        }
    }

    public AsyncRelayCommand LoadCommand { get; }

    public AsyncRelayCommand RetryCommand { get; }

    public RelayCommand BackCommand { get; }

    public RelayCommand ContinueWithEmailCommand { get; }

    /// <summary>
    /// Cancels both commands because either one may be running the current load.
    /// </summary>
    public void CancelPendingLoad()
    {
        LoadCommand.Cancel();
        RetryCommand.Cancel();
    }

    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Error state is reset up front so a retry hides the previous message while it runs; the
        // current list stays in place until new data or an error replaces it.
        IsLoading = true;
        HasError = false;
        ErrorMessage = null;

        try
        {
            var result = await _locationCatalogService.GetLocationsAsync(cancellationToken);
            var locations = result.Locations
                .Select(location => new NetworkLocationItem(location))
                .ToArray();

            // An empty catalog is reported as an error rather than shown as an empty list, so a
            // successful call with no locations still gives the user a message.
            if (locations.Length == 0)
            {
                ShowError(
                    "No VPN locations are currently available. " +
                    "Please try again later.");
                return;
            }

            Locations = locations;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A newer navigation or retry owns the screen state.
        }
        catch (CydaNoDataException exception)
        {
            // The message is built by DataFailureText from the failure and this screen's subject
            // name.
            ShowError(DataFailureText.Describe(exception, "The CydaNo network"));
        }
        catch (Exception)
        {
            // Catches everything else, including a cancellation whose token was not cancelled.
            ShowError("The CydaNo network could not be loaded. Please try again.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The list is cleared first so the list and the error are not shown together.
    /// </summary>
    private void ShowError(string message)
    {
        Locations = Array.Empty<NetworkLocationItem>();
        ErrorMessage = message;
        HasError = true;
    }

    private void GoBack()
    {
        // Cancellation is requested before navigating so a load still in flight ends in the silent
        // cancellation branch instead of updating this screen.
        CancelPendingLoad();
        _back();
    }

    private void ContinueWithEmail()
    {
        CancelPendingLoad();
        _continueWithEmail();
    }
}

public sealed class NetworkLocationItem
{
    /// <summary>
    /// Copies a core location into fixed display values; unavailable locations get 0.58 card
    /// opacity and the "Unavailable" label.
    /// </summary>
    public NetworkLocationItem(Core.Locations.VpnLocation location)
    {
        ArgumentNullException.ThrowIfNull(location);

        Code = location.Code;
        CountryCode = location.CountryCode;
        Name = location.Name;
        Region = location.Region;
        Available = location.Available;
        AvailabilityText = location.Available ? "Available" : "Unavailable";
        CardOpacity = location.Available ? 1d : 0.58d;
    }

    public string Code { get; }
    public string CountryCode { get; }
    public string Name { get; }
    public string Region { get; }
    public bool Available { get; }
    public string AvailabilityText { get; }
    public double CardOpacity { get; }
}
