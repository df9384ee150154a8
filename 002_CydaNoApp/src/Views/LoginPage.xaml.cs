using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CydaNo.App.Models;
using CydaNo.Core.Workflows;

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
