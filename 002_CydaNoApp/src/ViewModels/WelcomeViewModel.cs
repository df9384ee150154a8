/*
 * Exposes the welcome screen's two buttons as commands that invoke the navigation actions it is
 * given; a null action throws at construction.
 */
using System;
using CydaNo.App.Common;

namespace CydaNo.App.ViewModels;

public sealed class WelcomeViewModel
{
    public WelcomeViewModel(Action getStarted, Action signIn)
    {
        ArgumentNullException.ThrowIfNull(getStarted);
        ArgumentNullException.ThrowIfNull(signIn);
        GetStartedCommand = new RelayCommand(getStarted);
        SignInCommand = new RelayCommand(signIn);
    }

    public RelayCommand GetStartedCommand { get; }

    public RelayCommand SignInCommand { get; }
}
