/*
 * Runs the product selection step: each navigation builds a view model from the app's catalog
 * service and registration coordinator, binds it, and starts its load. The page passes in two
 * callbacks, one to go back and one to continue to the registration waiting page. The billing
 * period buttons and the view model's selected index are kept in step both ways. View model
 * changes are queued to the dispatcher and written to the control under a guard flag. User clicks
 * are written back into the view model. Leaving the page unsubscribes, cancels the pending load
 * and clears the view model, so later callbacks do nothing.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using CydaNo.App.ViewModels;

namespace CydaNo.App.Views;

public sealed partial class ProductSelectionPage : Page
{
    ProductSelectionViewModel? _viewModel;
    /// <summary>
    /// Set only while ApplyBillingPeriodSelection writes the control, so the SelectionChanged event
    /// that write raises is not copied back into the view model.
    /// </summary>
    bool _isSynchronizingBillingPeriod;

    public ProductSelectionPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        var app = (App)Application.Current;
        var viewModel = new ProductSelectionViewModel(
            app.Services.ProductCatalogService,
            app.Services.RegistrationCoordinator,
            NavigateBack,
            ContinueRegistration);
        _viewModel = viewModel;
        DataContext = viewModel;
        // Subscribing before the load starts means billing period changes raised during loading
        // are not missed.
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        viewModel.LoadCommand.Execute(null);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            _viewModel.CancelPendingLoad();
            // Once this is null, the selection handler and any ApplyBillingPeriodSelection call
            // still queued return without touching anything.
            _viewModel = null;
        }

        base.OnNavigatedFrom(e);
    }

    void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ProductSelectionViewModel.BillingPeriods)
            or nameof(ProductSelectionViewModel.SelectedBillingPeriodIndex))
        {
            // The update is queued on the page's DispatcherQueue, which runs on the UI thread that
            // owns BillingPeriodButtons. A new period list and a new selected index both mean the
            // selected button may be out of date.
            DispatcherQueue.TryEnqueue(ApplyBillingPeriodSelection);
        }
    }

    void BillingPeriodButtons_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isSynchronizingBillingPeriod || _viewModel is null)
        {
            return;
        }

        // A negative index means no button is selected, so -1 is never pushed into the view model.
        // Instead the view model's valid index is restored: with index 1 in the view model and the
        // control at -1, the queued call sets the control back to 1.
        if (BillingPeriodButtons.SelectedIndex >= 0)
        {
            _viewModel.SelectedBillingPeriodIndex = BillingPeriodButtons.SelectedIndex;
        }
        else if (_viewModel.SelectedBillingPeriodIndex >= 0)
        {
            DispatcherQueue.TryEnqueue(ApplyBillingPeriodSelection);
        }
    }

    void ApplyBillingPeriodSelection()
    {
        // When the control already matches, nothing is written; this also stops the restore path
        // from looping.
        if (_viewModel is null
            || BillingPeriodButtons.SelectedIndex == _viewModel.SelectedBillingPeriodIndex)
        {
            return;
        }

        _isSynchronizingBillingPeriod = true;
        // The finally block clears the guard even if setting SelectedIndex throws, so user clicks
        // are not ignored afterwards.
        try
        {
            BillingPeriodButtons.SelectedIndex = _viewModel.SelectedBillingPeriodIndex;
        }
        finally
        {
            _isSynchronizingBillingPeriod = false;
        }
    }

    void NavigateBack()
    {
        if (Frame?.CanGoBack == true)
        {
            Frame.GoBack();
        }
    }

    void ContinueRegistration()
    {
        // WaitingPage reads this mode from its navigation parameter.
        Frame?.Navigate(typeof(WaitingPage), Models.WaitingMode.Registration);
    }
}
