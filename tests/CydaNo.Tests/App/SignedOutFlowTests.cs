using System.Collections.Concurrent;
using CydaNo.App.Models;
using CydaNo.App.ViewModels;
using CydaNo.Core.Abstractions;
using CydaNo.Core.Locations;
using CydaNo.Stubs.Api;
using CydaNo.Tests.Support;

namespace CydaNo.Tests.App;

/// <summary>
/// The signed-out pages' view models driven as their pages drive them, through the real
/// coordinators and API client against the backend stand-in.
/// </summary>
public sealed class SignedOutFlowTests
{
    /// <summary>
    /// Upper bound on waits for work the clock releases, so a broken flow fails the test instead of
    /// hanging it.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task NetworkPreviewListsLocationsAndShowsItsErrors()
    {
        await using var app = await AppHarness.StartAsync();
        // The two callbacks are no-op page hooks; the three view models cover a real catalog, an
        // empty one and an unreachable server.
        NetworkInfoViewModel network = new(app.Api.Client, () => { }, () => { });
        NetworkInfoViewModel empty = new(new EmptyCatalog(), () => { }, () => { });
        NetworkInfoViewModel offline = new(AppHarness.Unreachable(), () => { }, () => { });

        await network.LoadCommand.ExecuteAsync();
        await empty.LoadCommand.ExecuteAsync();
        // The offline model is driven through Retry alone, so Retry is expected to do the loading
        // itself.
        await offline.RetryCommand.ExecuteAsync();

        Assert.False(network.HasError);
        Assert.Equal(["fr-par", "it-mil", "us-nyc", "gb-lon"], network.Locations.Select(l => l.Code));
        // The unavailable fourth location is expected dimmed to an opacity of 0.58.
        Assert.Equal((false, 0.58), (network.Locations[3].Available, network.Locations[3].CardOpacity));
        Assert.True(empty.HasError && !empty.HasLocations);
        // An empty catalog counts as an error, with a message that starts with the no-locations
        // sentence.
        Assert.StartsWith("No VPN locations are currently available.", empty.ErrorMessage);
        Assert.True(offline.HasError);
        Assert.Equal("Check your internet connection and try again.", offline.ErrorMessage);
    }

    [Fact]
    public async Task NewAccountIsPaidForThenConfirmedByEmail()
    {
        await using var app = await AppHarness.StartAsync();
        string? page = null;
        // In Registration mode a new email, given with spaces, leads to the products page.
        var login = app.Login(LoginMode.Registration, next => page = next);
        login.Email = " new@example.com ";
        await login.ContinueCommand.ExecuteAsync();
        Assert.Equal("products", page);

        bool checkoutReady = false;
        ProductSelectionViewModel products = new(app.Api.Client, app.Registration, () => { }, () => checkoutReady = true);
        await products.LoadCommand.ExecuteAsync();
        // Yearly is preselected with the standard yearly product; choosing the family plan and
        // then index 0 keeps the family plan and switches to its monthly product at €14.99.
        Assert.Equal(["monthly", "yearly"], products.BillingPeriods);
        Assert.Equal(("yearly", "standard_yearly"), (products.SelectedBillingPeriod, products.SelectedProduct?.ProductId));
        products.SelectedProduct = products.Products.Single(p => p.PlanType == "family");
        products.SelectedBillingPeriodIndex = 0;
        Assert.Equal(["standard", "family"], products.Products.Select(p => p.PlanType));
        Assert.Equal(("family_monthly", "€14.99"), (products.SelectedProduct?.ProductId, products.SelectedProduct?.PriceText));

        // Two Continue runs with the same product keep one registration id and leave exactly one
        // opened checkout link.
        await products.ContinueCommand.ExecuteAsync();
        string registrationId = app.Registration.CurrentRegistration!.RegistrationId;
        await products.ContinueCommand.ExecuteAsync();
        Assert.True(checkoutReady);
        Assert.Equal(registrationId, app.Registration.CurrentRegistration!.RegistrationId);
        Uri checkout = Assert.Single(app.Browser.Opened);
        Assert.Equal(Uri.UriSchemeHttps, checkout.Scheme);
        // Switching to the standard plan and continuing makes a new registration and opens its
        // checkout link as the second entry.
        products.SelectedProduct = products.Products.Single(p => p.PlanType == "standard");
        await products.ContinueCommand.ExecuteAsync();
        // The comparison reads the old id before the assignment stores the new one, so
        // registrationId now holds the new registration, which MarkPaid uses below.
        Assert.NotEqual(registrationId, registrationId = app.Registration.CurrentRegistration!.RegistrationId);
        Assert.Equal([checkout, app.Registration.CurrentRegistration.CheckoutUrl!], app.Browser.Opened);

        TaskCompletionSource authenticated = new();
        // authenticated.SetResult is the success callback, so the task completes once the waiting
        // page has signed in.
        WaitingViewModel waiting = new(WaitingMode.Registration, app.Registration, app.Authentication, authenticated.SetResult, () => { }, () => { });
        waiting.Start();
        // Two polls pass while unpaid: each round waits until polling is parked, and each round
        // after the first resumes the clock to let the next poll run; the checkout message stays
        // and no error or email actions appear.
        for (int poll = 0; poll < 2; poll++)
        {
            if (poll > 0) app.Clock.Resume();
            await app.Clock.ParkedAsync();
            Assert.Equal("Secure checkout is ready. Complete it in your system browser.", waiting.Message);
            Assert.False(waiting.HasError || waiting.HasAuthenticationActions);
        }

        // Once paid, the next poll moves the page to the email stage: an email was sent, resend is
        // offered and the email shown is the normalised one, but no session exists yet.
        Assert.True(app.Api.Server.MarkPaid(registrationId));
        app.Clock.Resume();
        await app.Clock.ParkedAsync();
        Assert.True(waiting.HasAuthenticationActions && waiting.HasSentEmail && waiting.CanResend);
        Assert.Equal("new@example.com", waiting.Email);
        Assert.False(authenticated.Task.IsCompleted);

        // Approving the challenge lets the following poll finish sign-in, and the stored session
        // then belongs to that email.
        Assert.True(app.Api.Server.ApproveChallenge("new@example.com"));
        app.Clock.Resume();
        await authenticated.Task.WaitAsync(Bound);
        Assert.Equal("new@example.com", app.Store.Session?.AccountEmail);
    }

    [Fact]
    public async Task SignInResendsChangesEmailExpiresAndSucceedsOnApproval()
    {
        await using var app = await AppHarness.StartAsync();
        string? page = null;
        // Create-account with an email that has an account goes on to sign-in.
        var login = app.Login(LoginMode.Registration, next => page = next);
        // Empty, blank, missing-domain and missing-local-part emails all keep Continue disabled.
        foreach (string email in new[] { "", "  ", "member@", "@cydano.test" })
        {
            login.Email = email;
            Assert.False(login.ContinueCommand.CanExecute(null));
        }

        login.Email = CydaNoApiStubServer.SeededEmail;
        Assert.True(login.ContinueCommand.CanExecute(null));
        // The seeded email already has an account, so Registration mode goes to the waiting page
        // instead of products.
        await login.ContinueCommand.ExecuteAsync();
        Assert.Equal("waiting", page);

        bool differentEmail = false;
        WaitingViewModel first = new(WaitingMode.Authentication, app.Registration, app.Authentication, () => { }, () => differentEmail = true, () => { });
        first.Start();
        await app.Clock.ParkedAsync();
        Assert.Equal((CydaNoApiStubServer.SeededEmail, true), (first.Email, first.HasSentEmail));
        // Using a different email calls the page hook, clears the shown email and drops the
        // pending challenge.
        first.UseDifferentEmailCommand.Execute(null);
        Assert.True(differentEmail);
        Assert.Null(first.Email);
        Assert.False(app.Authentication.HasChallenge);

        login = app.Login(LoginMode.ExistingAccount, next => page = null);
        login.Email = CydaNoApiStubServer.SeededEmail;
        await login.ContinueCommand.ExecuteAsync();
        TaskCompletionSource authenticated = new();
        WaitingViewModel waiting = new(WaitingMode.Authentication, app.Registration, app.Authentication, authenticated.SetResult, () => { }, () => { });
        waiting.Start();
        await app.Clock.ParkedAsync();

        // Resend parks on the clock; moving the clock eleven minutes on is expected to expire the
        // challenge, so the resend ends with the expiry message and resend still offered.
        Task resend = waiting.ResendCommand.ExecuteAsync();
        await app.Clock.ParkedAsync();
        app.Clock.Resume(TimeSpan.FromMinutes(11));
        await resend.WaitAsync(Bound);
        Assert.True(waiting.HasError && waiting.CanResend);
        Assert.Equal("The confirmation request expired. Please resend the email or use a different email.", waiting.Message);

        // A second resend clears the error; after approval and one more resume, both the resend
        // and the sign-in complete.
        resend = waiting.ResendCommand.ExecuteAsync();
        await app.Clock.ParkedAsync();
        Assert.False(waiting.HasError);
        Assert.True(app.Api.Server.ApproveChallenge(CydaNoApiStubServer.SeededEmail));
        app.Clock.Resume();
        await resend.WaitAsync(Bound);
        await authenticated.Task.WaitAsync(Bound);
        Assert.Equal(CydaNoApiStubServer.SeededEmail, app.Store.Session?.AccountEmail);
    }

    [Fact]
    public async Task SignInStatusUpdatesReachTheWaitingPageOnItsOwnThread()
    {
        await using var app = await AppHarness.StartAsync();
        // Stands in for the WinUI dispatcher so the test can tell on which thread each property
        // change is raised.
        UiThread ui = new();
        ConcurrentQueue<(int Thread, string? Message)> changes = [];
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that calls
        // SetResult, so the UI thread does not end up running test code.
        TaskCompletionSource authenticated = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The sign-in is prepared directly for the seeded email, since no login view model runs in
        // this test.
        app.Authentication.Prepare(CydaNoApiStubServer.SeededEmail);
        // The view model is built and started inside a posted callback, so its work begins with
        // the UI thread's synchronization context current.
        ui.Post(_ =>
        {
            WaitingViewModel waiting = new(WaitingMode.Authentication, app.Registration, app.Authentication, authenticated.SetResult, () => { }, () => { });
            waiting.PropertyChanged += (_, _) => changes.Enqueue((Environment.CurrentManagedThreadId, waiting.Message));
            waiting.Start();
        }, null);

        await app.Clock.ParkedAsync();
        Assert.True(app.Api.Server.ApproveChallenge(CydaNoApiStubServer.SeededEmail));
        app.Clock.Resume();
        await authenticated.Task.WaitAsync(Bound);

        Assert.Contains(changes, change => change.Message == "Waiting for secure email confirmation…");
        // Every change, including those that follow the clock being resumed from the test's
        // thread, must be raised on the UI thread.
        Assert.All(changes, change => Assert.Equal(ui.ThreadId, change.Thread));
    }

    /// <summary>A UI thread as WinUI gives one: a single thread that runs the callbacks posted to it in turn.</summary>
    private sealed class UiThread : SynchronizationContext
    {
        /// <summary>
        /// Posted callbacks queue here; the thread takes them in order and blocks while the queue
        /// is empty.
        /// </summary>
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];
        private readonly Thread _thread;

        public UiThread()
        {
            _thread = new Thread(() =>
            {
                // Installing itself as the thread's context means awaits that capture the context
                // resume by posting back to this same thread.
                SetSynchronizationContext(this);
                foreach (var (callback, state) in _queue.GetConsumingEnumerable()) callback(state);
            }) { IsBackground = true };
            _thread.Start();
        }

        public int ThreadId => _thread.ManagedThreadId;

        /// <summary>
        /// Send is not overridden and keeps the base behaviour of running the callback on the
        /// caller's thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));
    }

    /// <summary>
    /// Returns a catalog with an empty location list, to reach the view model's no-locations error.
    /// </summary>
    private sealed class EmptyCatalog : ILocationCatalogService
    {
        public Task<LocationCatalog> GetLocationsAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(new LocationCatalog(1, []));
    }
}
