/*
 * Shows a waiting screen whose view model is built on each navigation from the mode parameter and
 * the registration and authentication coordinators. It is given callbacks for going home, starting
 * over with another email, and going back. While the page is shown, it listens to the main
 * window's activation. When the window becomes active again after being deactivated, the page asks
 * the view model to react. Leaving the page unhooks the window event, cancels the view model and
 * clears it.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using CydaNo.App.Models;
using CydaNo.App.ViewModels;

namespace CydaNo.App.Views;

public sealed partial class WaitingPage : Page
{
    WaitingViewModel? _viewModel;
    Window? _window;
    /// <summary>
    /// Set on deactivation and cleared on the next activation, so an activation with no prior
    /// deactivation is ignored.
    /// </summary>
    bool _wasInactive;

    public WaitingPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any parameter that is not a WaitingMode, including none, falls back to Authentication.
        var mode = e.Parameter is WaitingMode value ? value : WaitingMode.Authentication;
        var app = (App)Application.Current;
        _viewModel = new WaitingViewModel(
            mode,
            app.Services.RegistrationCoordinator,
            app.Services.AuthenticationCoordinator,
            NavigateHome,
            UseDifferentEmail,
            NavigateBack);

        DataContext = _viewModel;
        _window = app.MainWindow;
        if (_window is not null)
        {
            _window.Activated += Window_Activated;
        }
        _viewModel.Start();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        if (_window is not null)
        {
            _window.Activated -= Window_Activated;
        }
        _window = null;
        _viewModel?.Cancel();
        _viewModel = null;
        base.OnNavigatedFrom(e);
    }

    async void Window_Activated(object sender, WindowActivatedEventArgs args)
    {
        // Only the first activation after a deactivation reaches the view model. For example,
        // Deactivated then CodeActivated then PointerActivated makes a single call.
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            _wasInactive = true;
            return;
        }

        if (!_wasInactive)
        {
            return;
        }

        _wasInactive = false;
        if (_viewModel is not null)
        {
            await _viewModel.OnWindowActivatedAsync();
        }
    }

    void NavigateHome()
    {
        Frame?.Navigate(typeof(AuthenticatedHomePage));
    }

    void UseDifferentEmail()
    {
        // The back stack is cleared first, so going back from the login page cannot return into
        // this waiting flow.
        Frame?.BackStack.Clear();
        Frame?.Navigate(typeof(LoginPage), LoginMode.ExistingAccount);
    }

    void NavigateBack()
    {
        if (Frame?.CanGoBack == true)
        {
            Frame.GoBack();
        }
        else
        {
            // With no back history, the user lands on the welcome page instead of staying here.
            Frame?.Navigate(typeof(WelcomePage));
        }
    }
}
