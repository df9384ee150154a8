using System;
using System.Linq;
using Microsoft.UI.Xaml;
using CydaNo.App.Common;
using CydaNo.App.Services;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace CydaNo.App;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application, Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    private Window? _window;

    internal Window? MainWindow
    {
        get
        {
            return _window;
        }
    }

    /// <summary>
    /// Backend service host. Null for the release-proof-offline path.
    /// </summary>
    public AppServices? Services { get; private set; }

    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Invoked when the application is launched.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    /// <remarks>
    /// The "--release-proof-offline" path creates no backend service host. The production
    /// path builds and owns the shared backend service host.
    /// </remarks>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var resolver = new PackageAwareAssetResolver();
        // Asset validation runs before any window or service is created.
        resolver.ValidateProductionAssets();

        // Without package identity and without launch arguments, the process command line
        // is used instead.
        var effectiveArguments = string.IsNullOrWhiteSpace(args.Arguments) &&
            !CydaNo.Infrastructure.Windows.WindowsLocalSettings.HasPackageIdentity()
            ? string.Join(' ', Environment.GetCommandLineArgs().Skip(1))
            : args.Arguments;
        // Offline mode needs an exact, case-sensitive match of the whole argument string and no
        // package identity, so a packaged install never enters it.
        var isProofOffline = string.Equals(
            effectiveArguments,
            "--release-proof-offline",
            StringComparison.Ordinal) &&
            !CydaNo.Infrastructure.Windows.WindowsLocalSettings.HasPackageIdentity();
        if (!isProofOffline)
        {
            // Build and own the one shared backend service host.
            Services = new AppServices();
        }

        // In offline mode the window is built while Services stays null, so the window must not
        // rely on the host.
        _window = new MainWindow(isProofOffline);
        _window.Closed += OnMainWindowClosed;
        _window.Activate();
    }

    /// <summary>
    /// Closing the main window ends ownership of the host; the null-conditional covers the offline
    /// path where no host was made.
    /// </summary>
    private void OnMainWindowClosed(object sender, WindowEventArgs args)
    {
        Services?.Dispose();
        // Clearing the field makes MainWindow return null after close.
        _window = null;
    }
}
