/*
 * Shows the welcome screen: it loads the brand logo through a package-aware asset path and binds a
 * view model whose two callbacks open the network info page or the existing-account login.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using CydaNo.App.Common;
using CydaNo.App.Models;
using CydaNo.App.ViewModels;

namespace CydaNo.App.Views;

public sealed partial class WelcomePage : Page
{
    public WelcomePage()
    {
        InitializeComponent();
        WelcomeLogo.Source = new BitmapImage(new PackageAwareAssetResolver().Resolve("Assets/Brand/cydano_logo_clean.png"));
        DataContext = new WelcomeViewModel(
            () => Frame?.Navigate(typeof(NetworkInfoPage)),
            () => Frame?.Navigate(typeof(LoginPage), LoginMode.ExistingAccount));
    }
}
