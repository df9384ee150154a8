/*
 * Builds a test copy of the app. StartAsync starts StubApi and a tunnel broker on a per-harness
 * pipe name. The constructor wires one session manager and the registration, authentication and
 * VPN coordinators, all sharing the store, clock, browser and preferences objects exposed as
 * properties. Login and Home build view models over these shared objects, so a test drives a page
 * and then inspects Store, Browser.Opened, Preferences or SignedOut. ManualClock lets a test step
 * a workflow through each wait.
 */
using System.Diagnostics;
using System.Threading.Channels;
using CydaNo.App.Common;
using CydaNo.App.Models;
using CydaNo.App.ViewModels;
using CydaNo.Core.Abstractions;
using CydaNo.Core.Authentication;
using CydaNo.Core.Vpn;
using CydaNo.Core.Workflows;
using CydaNo.Infrastructure.Api;
using CydaNo.Infrastructure.Vpn;
using CydaNo.Stubs;

namespace CydaNo.Tests.Support;

/// <summary>
/// The app's services wired as AppServices wires them, against the backend and tunnel stand-ins
/// in-process, with in-memory stores in place of the Windows ones.
/// </summary>
public sealed class AppHarness : IAsyncDisposable
{
    private AppHarness(StubApi api, ILocationCatalogService locations, IAccountService account, IActivityService activity)
    {
        Api = api;
        (Locations, Account, Activity) = (locations, account, activity);
        // Property initializers for Store, Browser, Clock and Preferences run before this body, so
        // they are set here. Manager must come before Authentication and Vpn, which both take it.
        Manager = new AuthenticationSessionManager(api.Client, Store);
        Registration = new RegistrationCoordinator(api.Client, Browser, Device.Instance, Clock);
        Authentication = new AuthenticationCoordinator(api.Client, Manager, Device.Instance, Clock);
        // The pipe client is created before StartAsync starts the broker on PipeName.
        Vpn = new VpnConnectionCoordinator(api.Client, new NamedPipeVpnTunnelClient(PipeName, TimeSpan.FromSeconds(5)),
            new WireGuardConfigurationValidator(), Store, Manager, preferences: Preferences);
    }

    public StubApi Api { get; }
    public ILocationCatalogService Locations { get; }
    public IAccountService Account { get; }
    public IActivityService Activity { get; }
    /// <summary>
    /// A fresh GUID per harness gives each harness its own pipe name.
    /// </summary>
    public string PipeName { get; } = "cydano-test-" + Guid.NewGuid().ToString("N");
    public TunnelBrokerStub? Broker { get; private set; }
    public InMemorySessionStore Store { get; } = new();
    public Preferences Preferences { get; } = new();
    public Browser Browser { get; } = new();
    public ManualClock Clock { get; } = new();
    public AuthenticationSessionManager Manager { get; }
    public RegistrationCoordinator Registration { get; }
    public AuthenticationCoordinator Authentication { get; }
    public VpnConnectionCoordinator Vpn { get; }
    /// <summary>
    /// Counts calls of the sign-out callback that Home hands to its view model.
    /// </summary>
    public int SignedOut { get; private set; }

    /// <summary>With offline set, the home's catalogue, account and activity calls go to a closed port.</summary>
    public static async Task<AppHarness> StartAsync(bool offline = false)
    {
        StubApi api = await StubApi.StartAsync();
        // The offline switch replaces only the catalogue, account and activity client. Sign-in,
        // registration and VPN still use api.Client.
        CydaNoApiClient data = offline ? Unreachable() : api.Client;
        AppHarness app = new(api, data, data, data);
        // The broker is started after construction because it listens on the instance's PipeName.
        app.Broker = TunnelBrokerStub.Start(app.PipeName);
        return app;
    }

    public static CydaNoApiClient Unreachable() => new(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1/") });

    /// <summary>Signs in with the seeded account, which has no plan, or with a paid one.</summary>
    public async Task SignInAsync(bool paid = false)
    {
        AuthenticatedSession session = paid ? await Api.PaidSignInAsync() : await Api.SignInAsync();
        // Saves the session under its own account email.
        await Manager.SaveAuthenticatedAsync(session, session.AccountEmail);
    }

    /// <summary>The login page's continue action; navigate gets "products" or "waiting".</summary>
    public LoginViewModel Login(LoginMode mode, Action<string> navigate) => new(mode, () => { }, async (email, cancellationToken) =>
    {
        // In registration mode, a NewRegistration decision goes to products. Any other decision
        // cancels the registration and falls through to sign-in, which also ends on waiting.
        if (mode == LoginMode.Registration)
        {
            RegistrationEntryResult start = await Registration.BeginAsync(email, cancellationToken);
            if (start.Decision == RegistrationEntryDecision.NewRegistration)
            {
                navigate("products");
                return;
            }

            Registration.Cancel();
        }

        Authentication.Prepare(email);
        navigate("waiting");
    });

    /// <summary>
    /// The sign-out callback only increments SignedOut. Assets resolves flag images without needing
    /// package identity.
    /// </summary>
    public AuthenticatedHomeViewModel Home() => new(Locations, Account, Activity, Store, Manager, Vpn, Preferences,
        () => SignedOut++, assetResolver: new Assets(), externalBrowserService: Browser);

    /// <summary>
    /// Tears down the VPN coordinator before the broker it talks to, and the API last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Vpn.DisposeAsync();
        if (Broker is not null) await Broker.DisposeAsync();
        Registration.Dispose();
        Authentication.Dispose();
        await Api.DisposeAsync();
    }

    private sealed class Device : IDeviceIdentityProvider
    {
        public static Device Instance { get; } = new();
        public string DeviceId => "device-1";
        public string DeviceName => "Test PC";
        public string Platform => "windows";
        public string AppVersion => "1.0.0";
    }

    /// <summary>The flag images as the packaged app would resolve them (the Windows resolver asks for package identity).</summary>
    private sealed class Assets : IAppAssetResolver
    {
        public Uri Resolve(string relativePath) => new("file:///app/" + relativePath);
        public byte[] ReadAllBytes(string relativePath) => [];
        public void ValidateProductionAssets() { }
    }
}

public sealed class Preferences : IVpnLocationPreferenceStore, IVpnProtectionPreferenceStore
{
    public string? LocationCode { get; set; }
    public bool Desired { get; set; }
    public Task<string?> ReadLocationCodeAsync(CancellationToken cancellationToken = default) => Task.FromResult(LocationCode);
    /// <summary>
    /// The assignment inside Task.FromResult stores the value and returns a completed task in one
    /// expression; WriteDesiredAsync does the same.
    /// </summary>
    public Task WriteLocationCodeAsync(string locationCode, CancellationToken cancellationToken = default) => Task.FromResult(LocationCode = locationCode);
    public Task<bool> ReadDesiredAsync(CancellationToken cancellationToken = default) => Task.FromResult(Desired);
    public Task WriteDesiredAsync(bool desired, CancellationToken cancellationToken = default) => Task.FromResult(Desired = desired);
}

public sealed class Browser : IExternalBrowserService
{
    public List<Uri> Opened { get; } = [];
    /// <summary>
    /// Records each URI in order and reports success, so tests can assert what was opened.
    /// </summary>
    public Task<bool> OpenAsync(Uri uri, CancellationToken cancellationToken = default)
    {
        Opened.Add(uri);
        return Task.FromResult(true);
    }
}

/// <summary>
/// Workflow clock whose waits the test lets go: ParkedAsync returns once a workflow waits (it has
/// done its request and is idle), Resume moves time past that wait (plus any jump) and lets it go on.
/// </summary>
public sealed class ManualClock : IWorkflowClock
{
    /// <summary>
    /// Each DelayAsync call queues its delay, completion source and token. An unbounded channel
    /// means TryWrite does not fail while the channel stays open.
    /// </summary>
    private readonly Channel<(TimeSpan Delay, TaskCompletionSource Done, CancellationToken Token)> _waits = Channel.CreateUnbounded<(TimeSpan, TaskCompletionSource, CancellationToken)>();
    /// <summary>
    /// Holds the wait ParkedAsync took last, until Resume releases it.
    /// </summary>
    private (TimeSpan Delay, TaskCompletionSource Done, CancellationToken Token)? _parked;
    /// <summary>
    /// Total time advanced by Resume, added to both UtcNow and GetElapsedTime so the two stay
    /// consistent.
    /// </summary>
    private TimeSpan _offset;

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow + _offset;
    /// <summary>
    /// Timestamps stay real; the offset is applied only when elapsed time is measured.
    /// </summary>
    public long MonotonicTimestamp => Stopwatch.GetTimestamp();
    public TimeSpan GetElapsedTime(long startingTimestamp) => Stopwatch.GetElapsedTime(startingTimestamp) + _offset;

    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously stops Resume's TrySetResult from running the workflow's
        // continuation inline on the test's thread.
        TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _waits.Writer.TryWrite((delay, done, cancellationToken));
        // Cancellation ends the returned task but leaves its entry in the channel; ParkedAsync
        // skips such entries.
        return done.Task.WaitAsync(cancellationToken);
    }

    public async Task ParkedAsync()
    {
        do
        {
            // Waits at most ten seconds for a workflow to queue a wait, otherwise WaitAsync throws
            // TimeoutException.
            _parked = await _waits.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        }
        while (_parked.Value.Token.IsCancellationRequested);
    }

    public void Resume(TimeSpan jump = default)
    {
        var (delay, done, _) = _parked ?? throw new InvalidOperationException("No workflow is waiting.");
        _parked = null;
        // Example: a parked 2-minute delay resumed with a 30-second jump moves UtcNow and elapsed
        // time forward by 2:30.
        _offset += delay + jump;
        done.TrySetResult();
    }
}
