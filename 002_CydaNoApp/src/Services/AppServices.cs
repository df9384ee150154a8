/*
 * Builds the app's object graph once and exposes it through read-only properties. One API client
 * over a single HttpClient backs all seven remote-service interfaces. The VPN coordinator, session
 * manager and workflow coordinators are layered on that client and share one session store,
 * preference store, journal and clock. Dispose releases them in dependency order, with the
 * HttpClient last.
 */
using System;
using System.Net.Http;
using System.Threading;
using CydaNo.Core.Abstractions;
using CydaNo.Core.Authentication;
using CydaNo.Core.Vpn;
using CydaNo.Core.Workflows;
using CydaNo.Infrastructure.Api;
using CydaNo.Infrastructure.Vpn;
using CydaNo.Infrastructure.Windows;

namespace CydaNo.App.Services;

public sealed class AppServices : IDisposable
{
    private readonly HttpClient _httpClient;

    public AppServices()
    {
        // CYDANO_API_BASE_ADDRESS points the app at another backend, such as the stand-in in stubs/.
        Uri baseAddress = Environment.GetEnvironmentVariable("CYDANO_API_BASE_ADDRESS") is { Length: > 0 } configured
            ? new Uri(configured)
            : CydaNoApiDefaults.ProductionBaseAddress;
        // The scheme check runs before the HttpClient exists, so a plain-HTTP override stops
        // startup before any request is sent.
        if (!string.Equals(baseAddress.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The CydaNo API base address must use HTTPS.");
        }

        // With no client-wide timeout, a request ends early only when its own token is cancelled,
        // so long polls aren't cut off by HttpClient's default limit.
        _httpClient = new HttpClient
        {
            BaseAddress = baseAddress,
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // This journal also goes to the VPN coordinator below, so both write into one instance.
        FileVpnWorkflowJournal vpnJournal = new();
        CydaNoApiClient apiClient = new(_httpClient, workflowJournal: vpnJournal);
        ProductCatalogService = apiClient;
        LocationCatalogService = apiClient;
        RegistrationService = apiClient;
        AuthenticationService = apiClient;
        AccountService = apiClient;
        ActivityService = apiClient;
        VpnApiService = apiClient;
        ExternalBrowserService = new WindowsSystemBrowserService();
        DeviceIdentity = new WindowsDeviceIdentityProvider();
        SessionStore = new PasswordVaultAuthenticationSessionStore();
        SessionManager = new AuthenticationSessionManager(AuthenticationService, SessionStore);
        // Kept in a local so the same instance is both exposed and handed to the coordinator as
        // its preferences.
        LocalSettingsVpnProtectionPreferenceStore vpnPreferences = new();
        VpnLocationPreferences = vpnPreferences;
        VpnConnectionService = new VpnConnectionCoordinator(
            VpnApiService,
            new NamedPipeVpnTunnelClient(),
            new WireGuardConfigurationValidator(),
            SessionStore,
            SessionManager,
            preferences: vpnPreferences,
            journal: vpnJournal);
        SystemWorkflowClock clock = new();
        RegistrationCoordinator = new RegistrationCoordinator(
            RegistrationService,
            new WindowsSystemBrowserService(),
            DeviceIdentity,
            clock);
        AuthenticationCoordinator = new AuthenticationCoordinator(
            AuthenticationService,
            SessionManager,
            DeviceIdentity,
            clock);
    }

    public IProductCatalogService ProductCatalogService { get; }

    public ILocationCatalogService LocationCatalogService { get; }

    public IRegistrationService RegistrationService { get; }

    public IAuthenticationService AuthenticationService { get; }

    public IAccountService AccountService { get; }

    public IActivityService ActivityService { get; }

    public IVpnApiService VpnApiService { get; }

    public IExternalBrowserService ExternalBrowserService { get; }

    public IVpnConnectionService VpnConnectionService { get; }

    public IVpnLocationPreferenceStore VpnLocationPreferences { get; }

    public IDeviceIdentityProvider DeviceIdentity { get; }

    public IAuthenticationSessionStore SessionStore { get; }

    public AuthenticationSessionManager SessionManager { get; }

    public RegistrationCoordinator RegistrationCoordinator { get; }

    public AuthenticationCoordinator AuthenticationCoordinator { get; }

    /// <summary>
    /// Coordinators go first and the HttpClient last, since the API client they use sends through
    /// it. Async disposal of the VPN service is waited on synchronously, which blocks the calling
    /// thread until it finishes.
    /// </summary>
    public void Dispose()
    {
        RegistrationCoordinator.Dispose();
        AuthenticationCoordinator.Dispose();
        if (VpnConnectionService is IAsyncDisposable disposable)
        {
            disposable.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        _httpClient.Dispose();
    }
}
