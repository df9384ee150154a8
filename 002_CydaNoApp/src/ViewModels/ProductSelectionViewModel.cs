/*
 * Lets the user pick a subscription product and then prepares checkout for it. LoadAsync stores
 * the catalog in _catalog, fills BillingPeriods from the catalog's presentation order and selects
 * the default period; each assignment to SelectedBillingPeriodIndex rebuilds Products from
 * _catalog, filtered to that period and sorted by the catalog's plan order, and reselects the
 * previously chosen plan type when the new period has it. SelectedProduct keeps at most one item's
 * IsSelected flag set. ContinueCommand hands the selected product ID to
 * RegistrationCoordinator.PrepareCheckoutAsync and then calls the checkoutReady callback;
 * IsLoading, held during both loading and checkout, disables all three async commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CydaNo.App.Common;
using CydaNo.Core.Abstractions;
using CydaNo.Core.Catalog;
using CydaNo.Core.Errors;
using CydaNo.Core.Workflows;

namespace CydaNo.App.ViewModels;

public sealed class ProductSelectionViewModel : ObservableObject
{
    private readonly IProductCatalogService _productCatalogService;
    private readonly RegistrationCoordinator _registrationCoordinator;
    private readonly Action _checkoutReady;
    /// <summary>
    /// Last successfully loaded catalog; RebuildProducts reads it, and while it is null the product
    /// list stays empty.
    /// </summary>
    private CydaNo.Core.Catalog.ProductCatalog? _catalog;
    private bool _isLoading;
    private bool _hasError;
    private string? _errorMessage;
    private ProductSelectionItem? _selectedProduct;
    private string? _statusMessage;
    private IReadOnlyList<string> _billingPeriods = Array.Empty<string>();
    private int _selectedBillingPeriodIndex = -1;
    private IReadOnlyList<ProductSelectionItem> _products =
        Array.Empty<ProductSelectionItem>();

    public ProductSelectionViewModel(
        IProductCatalogService productCatalogService,
        RegistrationCoordinator registrationCoordinator,
        Action back,
        Action checkoutReady)
    {
        _productCatalogService = productCatalogService ??
            throw new ArgumentNullException(nameof(productCatalogService));
        _registrationCoordinator = registrationCoordinator ??
            throw new ArgumentNullException(nameof(registrationCoordinator));
        ArgumentNullException.ThrowIfNull(back);
        _checkoutReady = checkoutReady ?? throw new ArgumentNullException(nameof(checkoutReady));
        // Pending loads and any checkout in progress are cancelled before the back callback runs.
        BackCommand = new RelayCommand(() =>
        {
            CancelPendingLoad();
            back();
        });
        LoadCommand = new AsyncRelayCommand(LoadAsync, () => !IsLoading);
        RetryCommand = new AsyncRelayCommand(LoadAsync, () => !IsLoading);
        ContinueCommand = new AsyncRelayCommand(
            ContinueAsync,
            () => SelectedProduct is not null && !IsLoading);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                LoadCommand.RaiseCanExecuteChanged();
                RetryCommand.RaiseCanExecuteChanged();
                // All three async commands share the IsLoading gate, so each is re-evaluated when
                // it flips.
                ContinueCommand.RaiseCanExecuteChanged();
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

    public bool HasProducts => Products.Count > 0;

    public IReadOnlyList<string> BillingPeriods
    {
        get => _billingPeriods;
        private set => SetProperty(ref _billingPeriods, value);
    }

    public string? SelectedBillingPeriod =>
        SelectedBillingPeriodIndex >= 0 && SelectedBillingPeriodIndex < BillingPeriods.Count
            ? BillingPeriods[SelectedBillingPeriodIndex]
            : null;

    public int SelectedBillingPeriodIndex
    {
        get => _selectedBillingPeriodIndex;
        set
        {
            // Out-of-range values are coerced to -1, and the current plan type is captured before
            // the rebuild replaces every item. Example: with periods ["monthly", "yearly"],
            // setting 5 stores -1, SelectedBillingPeriod becomes null and the product list
            // empties.
            var newIndex = value >= 0 && value < BillingPeriods.Count ? value : -1;
            var preserved = SelectedProduct?.PlanType;
            var changed = SetProperty(ref _selectedBillingPeriodIndex, newIndex);

            // When the stored index did not change, for example an out-of-range value coerced to
            // an existing -1, the notification is still raised so a bound control can re-read the
            // stored index.
            if (!changed)
            {
                OnPropertyChanged(nameof(SelectedBillingPeriodIndex));
            }
            OnPropertyChanged(nameof(SelectedBillingPeriod));

            RebuildProducts(preserved);
        }
    }

    public IReadOnlyList<ProductSelectionItem> Products
    {
        get => _products;
        private set
        {
            if (SetProperty(ref _products, value))
            {
                OnPropertyChanged(nameof(HasProducts));
            }
        }
    }

    public ProductSelectionItem? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            // Assigning the same item again returns early, so no notifications are raised and
            // StatusMessage is kept.
            if (ReferenceEquals(_selectedProduct, value))
            {
                return;
            }

            // Unmarking the old item before marking the new one keeps at most one item flagged.
            if (_selectedProduct is not null)
            {
                _selectedProduct.IsSelected = false;
            }

            _selectedProduct = value;

            if (_selectedProduct is not null)
            {
                _selectedProduct.IsSelected = true;
            }

            OnPropertyChanged(nameof(SelectedProduct));
            OnPropertyChanged(nameof(ContinueText));
            ContinueCommand.RaiseCanExecuteChanged();
            // Picking a different plan clears an old checkout message.
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Example: a plan type "premium" gives "Continue with Premium".
    /// </summary>
    public string ContinueText =>
        SelectedProduct is null
            ? "Continue"
            : $"Continue with {ToDisplayName(SelectedProduct.PlanType)}";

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

    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

    public RelayCommand BackCommand { get; }

    public AsyncRelayCommand LoadCommand { get; }

    public AsyncRelayCommand RetryCommand { get; }

    public AsyncRelayCommand ContinueCommand { get; }

    public void CancelPendingLoad()
    {
        LoadCommand.Cancel();
        RetryCommand.Cancel();
        // Also cancels a checkout in progress, not only loads.
        ContinueCommand.Cancel();
    }

    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Products from an earlier load stay visible during a reload; only error and status text
        // are reset here.
        IsLoading = true;
        HasError = false;
        ErrorMessage = null;
        StatusMessage = null;

        try
        {
            _catalog = await _productCatalogService.GetProductsAsync(cancellationToken);
            BillingPeriods = _catalog.Presentation.BillingPeriodOrder.ToArray();

            // Looks up the default period by ordinal match. Example: order ["monthly", "yearly"]
            // with default "yearly" selects index 1; a default missing from the list selects 0; an
            // empty list gives -1.
            var preferred = Array.FindIndex(
                BillingPeriods.ToArray(),
                period =>
                    string.Equals(period, _catalog.Presentation.DefaultBillingPeriod, StringComparison.Ordinal));
            SelectedBillingPeriodIndex = preferred >= 0 ? preferred : (BillingPeriods.Count > 0 ? 0 : -1);

            if (SelectedBillingPeriod is null)
            {
                RebuildProducts(null);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Navigation owns the screen state now.
        }
        catch (CydaNoDataException exception)
        {
            ShowError(DataFailureText.Describe(exception, "The product catalog"));
        }
        catch
        {
            ShowError("The product catalog could not be loaded. Please try again.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void RebuildProducts(string? preservedPlanType)
    {
        // With no catalog or no selected period the list is emptied and the selection cleared.
        if (_catalog is null || string.IsNullOrEmpty(SelectedBillingPeriod))
        {
            Products = Array.Empty<ProductSelectionItem>();
            SelectedProduct = null;
            return;
        }

        // Maps each plan type to its position in PlanOrder; ToDictionary throws on a repeated key,
        // so the order list must hold each plan type once.
        var planOrder = _catalog.Presentation.PlanOrder
            .Select((planType, index) => (planType, index))
            .ToDictionary(item => item.planType, item => item.index, StringComparer.Ordinal);

        // Products whose plan type is missing from PlanOrder sort last with int.MaxValue, and
        // OrderBy is stable, so equal keys keep catalog order. Example: PlanOrder ["basic", "pro"]
        // with products pro, family, basic gives basic, pro, family.
        Products = _catalog.Products
            .Where(product => string.Equals(product.BillingPeriod, SelectedBillingPeriod, StringComparison.Ordinal))
            .OrderBy(product => planOrder.TryGetValue(product.PlanType, out var index) ? index : int.MaxValue)
            .Select(product => new ProductSelectionItem(product))
            .ToArray();

        // Items are new instances after each rebuild, so the earlier choice is matched by plan
        // type; without a match, or with no preserved type, the first product is chosen, and an
        // empty list leaves no selection.
        SelectedProduct = Products.FirstOrDefault(product =>
            string.Equals(product.PlanType, preservedPlanType, StringComparison.Ordinal)) ??
            Products.FirstOrDefault();
    }

    private void ShowError(string message)
    {
        // Clearing SelectedProduct goes through its setter, which unmarks the old item and clears
        // StatusMessage.
        Products = Array.Empty<ProductSelectionItem>();
        SelectedProduct = null;
        ErrorMessage = message;
        HasError = true;
    }

    private async Task ContinueAsync(CancellationToken cancellationToken)
    {
        // The command is enabled only with a selection; running without one throws instead of
        // preparing checkout.
        var product = SelectedProduct ??
            throw new InvalidOperationException("No product is selected.");

        // IsLoading doubles as the checkout busy flag, disabling load, retry and continue until
        // the request ends.
        IsLoading = true;
        StatusMessage = "Preparing secure checkout…";

        try
        {
            await _registrationCoordinator.PrepareCheckoutAsync(product.ProductId, cancellationToken);
            // The checkoutReady callback is reached only after PrepareCheckoutAsync completes
            // without throwing, and the progress text is cleared first.
            StatusMessage = null;
            _checkoutReady();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Newer navigation or retry operation owns the state.
        }
        catch (CydaNoDataException exception)
        {
            // Only Network and Timeout get their own wording; every other failure kind,
            // InvalidResponse included, shares the generic text.
            StatusMessage = exception.Kind switch
            {
                CydaNoDataFailureKind.Network =>
                    "Checkout could not be reached. Retry will recover the existing registration.",
                CydaNoDataFailureKind.Timeout =>
                    "Checkout took too long. Retry will check the existing registration first.",
                _ =>
                    "Secure checkout is temporarily unavailable. Please retry."
            };
        }
        catch
        {
            StatusMessage =
                "Secure checkout could not be prepared safely. Please retry.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Upper-cases only the first character using invariant rules and leaves the rest unchanged;
    /// null or empty input is returned as is.
    /// </summary>
    private static string ToDisplayName(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        return char.ToUpperInvariant(value[0]) + value[1..];
    }
}

/// <summary>
/// Copies a core product into fixed display text; only IsSelected changes afterwards, and its
/// setter is internal so code outside this assembly cannot mark an item.
/// </summary>
public sealed class ProductSelectionItem : ObservableObject
{
    private bool _isSelected;

    public ProductSelectionItem(CydaNoProduct product)
    {
        ArgumentNullException.ThrowIfNull(product);

        ProductId = product.ProductId;
        PlanType = product.PlanType;
        Title = product.Title;
        Subtitle = product.Subtitle;
        Description = product.Description;
        // Pluralized unless the count is exactly 1. Example: 1 gives "1 device", while 0 or 3 give
        // "0 devices" or "3 devices".
        DeviceLimitText =
            $"{product.DeviceLimit} device{(product.DeviceLimit == 1 ? string.Empty : "s")}";
        TrialDaysText =
            $"{product.TrialDays} trial day{(product.TrialDays == 1 ? string.Empty : "s")}";
        Badge = product.Badge;
        HasBadge = !string.IsNullOrWhiteSpace(product.Badge);
        // The catalog's display price is shown only when the price is available, has a minor-unit
        // amount and has non-blank display text; otherwise a fixed fallback text is used.
        PriceText = product.Price.Available &&
            product.Price.AmountMinor.HasValue &&
            !string.IsNullOrWhiteSpace(product.Price.Display)
                ? product.Price.Display
                : "Price shown at checkout";
        Benefits = product.Benefits
            .Select(benefit => benefit.Label)
            .ToArray();
    }

    public string ProductId { get; }
    public string PlanType { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public string Description { get; }
    public string DeviceLimitText { get; }
    public string TrialDaysText { get; }
    public string? Badge { get; }
    public bool HasBadge { get; }
    public string PriceText { get; }
    public IReadOnlyList<string> Benefits { get; }

    public bool IsSelected
    {
        get => _isSelected;
        internal set => SetProperty(ref _isSelected, value);
    }
}
