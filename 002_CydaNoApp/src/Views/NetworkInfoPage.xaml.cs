using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CydaNo.App.Models;
using CydaNo.App.ViewModels;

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
