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

namespace CydaNo.App.Views
{
    public sealed partial class LoginPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        private ViewModels.LoginViewModel? _viewModel;

        /// <summary>
        /// LoginPage constructor
        /// </summary>
        /// <remarks>Initializes a new instance of the LoginPage class.</remarks>
        public LoginPage()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // A missing or non-LoginMode parameter falls back to registration.
            LoginMode mode = e.Parameter is LoginMode parameterMode
                ? parameterMode
                : LoginMode.Registration;
            App app = (App)global::Microsoft.UI.Xaml.Application.Current;
            _viewModel = new ViewModels.LoginViewModel(
                mode,
                NavigateBack,
                async (email, cancellationToken) =>
                {
                    if (mode == LoginMode.Registration)
                    {
                        var registrationStart = await app.Services.RegistrationCoordinator.BeginAsync(
                            email,
                            cancellationToken);
                        // Only a NewRegistration decision leaves the registration flow for product
                        // selection. Every other decision drops registration and continues as
                        // sign-in.
                        if (registrationStart.Decision == RegistrationEntryDecision.NewRegistration)
                        {
                            Frame?.Navigate(typeof(ProductSelectionPage));
                            return;
                        }

                        // The registration attempt is cancelled before authentication is prepared
                        // for the same email.
                        app.Services.RegistrationCoordinator.Cancel();
                    }

                    app.Services.AuthenticationCoordinator.Prepare(email);
                    Frame?.Navigate(
                        typeof(WaitingPage),
                        WaitingMode.Authentication);
                });

            DataContext = _viewModel;
        }

        protected override void OnNavigatedFrom(
            global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            _viewModel?.Cancel();
            _viewModel = null;
            base.OnNavigatedFrom(e);
        }

        private void EmailTextBox_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // A TwoWay TextBox binding normally writes back only when focus is lost. Pushing
                // the text on every change keeps Email in the view model current while typing.
                textBox.GetBindingExpression(TextBox.TextProperty)
                    ?.UpdateSource();
            }
        }

        private void NavigateBack()
        {
            if (Frame is null)
            {
                return;
            }

            // With no history to return to, the welcome page is used instead.
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
                return;
            }

            Frame.Navigate(typeof(WelcomePage));
        }
    }
}

namespace CydaNo.App.Views
{
    public sealed partial class NetworkInfoPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        private NetworkInfoViewModel? ViewModel =>
            DataContext as NetworkInfoViewModel;

        /// <summary>
        /// NetworkInfoPage constructor
        /// </summary>
        /// <remarks>Initializes a new instance of the NetworkInfoPage class.</remarks>
        public NetworkInfoPage()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(
            global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            App app = (App)global::Microsoft.UI.Xaml.Application.Current;
            NetworkInfoViewModel viewModel = new(
                app.Services.LocationCatalogService,
                NavigateBack,
                ContinueWithEmail);

            DataContext = viewModel;
            viewModel.LoadCommand.Execute(null);
        }

        protected override void OnNavigatedFrom(
            global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            // Stops a load still in flight, so it does not finish against a page that has been
            // left.
            ViewModel?.CancelPendingLoad();
            base.OnNavigatedFrom(e);
        }

        private void NavigateBack()
        {
            if (Frame is null)
            {
                return;
            }

            if (Frame.CanGoBack)
            {
                Frame.GoBack();
                return;
            }

            Frame.Navigate(typeof(WelcomePage));
        }

        /// <summary>
        /// Passes the registration mode explicitly, so the login page starts in registration.
        /// </summary>
        private void ContinueWithEmail()
        {
            Frame?.Navigate(
                typeof(LoginPage),
                LoginMode.Registration);
        }
    }
}
