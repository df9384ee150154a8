using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using CydaNo.App.Models;
using CydaNo.App.ViewModels;
using CydaNo.Core.Workflows;
using Windows.UI.ViewManagement;

namespace CydaNo.App.Views
{
    public sealed partial class AuthenticatedHomePage : global::Microsoft.UI.Xaml.Controls.Page
    {
        private ViewModels.AuthenticatedHomeViewModel? _viewModel;
        private Storyboard? _protectionStoryboard;

        /// <summary>
        /// AuthenticatedHomePage constructor
        /// </summary>
        /// <remarks>Initializes a new instance of the AuthenticatedHomePage class.</remarks>
        public AuthenticatedHomePage()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(
            global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            App app = (App)global::Microsoft.UI.Xaml.Application.Current;

            _viewModel = new ViewModels.AuthenticatedHomeViewModel(
                app.Services.LocationCatalogService,
                app.Services.AccountService,
                app.Services.ActivityService,
                app.Services.SessionStore,
                app.Services.SessionManager,
                app.Services.VpnConnectionService,
                app.Services.VpnLocationPreferences,
                SignedOut,
                externalBrowserService: app.Services.ExternalBrowserService);

            DataContext = _viewModel;
            _viewModel.VpnStateApplied += VpnStateApplied;

            if (app.MainWindow is MainWindow window)
            {
                // Push the current status to the window before loading starts, so the window
                // matches this view model from the first frame.
                window.UpdateVpnState(_viewModel.VpnStatus);
            }

            _viewModel.LoadCommand.Execute(null);
        }

        protected override void OnNavigatedFrom(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            // Stop the breathing animation before dropping the reference, so it does not keep
            // running after the page is left.
            _protectionStoryboard?.Stop();
            _protectionStoryboard = null;

            if (_viewModel is not null)
            {
                // Unsubscribe before the view model is discarded, so a late state change cannot
                // reach the window through a page that is no longer shown.
                _viewModel.VpnStateApplied -= VpnStateApplied;
            }

            // Cancel is called after the handler is removed, so any state change raised during
            // cancellation does not update the window.
            _viewModel?.Cancel();
            _viewModel = null;

            base.OnNavigatedFrom(e);
        }

        private void ProtectionOrb_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the orb re-enters the visual tree, so an existing
            // storyboard is not restarted or begun twice.
            if (_protectionStoryboard is not null)
            {
                return;
            }

            // The system animation setting is honoured. When animations are off, the storyboard
            // stays null, so each later Loaded checks the setting again.
            UISettings uiSettings = new();
            if (!uiSettings.AnimationsEnabled)
            {
                return;
            }

            _protectionStoryboard = (Storyboard)Resources["ProtectionBreathingStoryboard"];
            _protectionStoryboard.Begin();
        }

        private void SignedOut()
        {
            // Clearing the back stack first means Back cannot return to the signed-in page after
            // sign-out.
            Frame?.BackStack.Clear();
            Frame?.Navigate(typeof(WelcomePage));
        }

        private void VpnStateApplied(
            object? sender,
            Core.Vpn.VpnConnectionSnapshot status)
        {
            if (((App)global::Microsoft.UI.Xaml.Application.Current).MainWindow is MainWindow window)
            {
                window.UpdateVpnState(status);
            }
        }

        internal async Task DisconnectFromTrayAsync()
        {
            // Nothing happens when there is no view model or protection is already off.
            if (_viewModel?.IsProtectionOn == true)
            {
                await _viewModel.ConnectCommand.ExecuteAsync();
            }
        }

        internal Task DisconnectForExitAsync(CancellationToken cancellationToken)
        {
            // Returns a completed task when the page holds no view model, so exit never waits on
            // this page.
            return _viewModel?.DisconnectForExitAsync(cancellationToken) ?? Task.CompletedTask;
        }
    }
}
