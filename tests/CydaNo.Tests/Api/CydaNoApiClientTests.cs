using System.Text;
using CydaNo.Core.Authentication;
using CydaNo.Core.Errors;
using CydaNo.Core.Registration;
using CydaNo.Core.Vpn;
using CydaNo.Stubs.Api;
using CydaNo.Tests.Support;

namespace CydaNo.Tests.Api;

public sealed class CydaNoApiClientTests
{
    [Fact]
    public async Task CatalogsAreReadFromTheServer()
    {
        await using var api = await StubApi.StartAsync();

        var products = await api.Client.GetProductsAsync();
        var locations = await api.Client.GetLocationsAsync();

        Assert.Equal(4, products.Products.Count);
        Assert.Equal(["standard", "family"], products.Presentation.PlanOrder);
        Assert.Equal(["family_monthly", "family_yearly"], products.Plans["family"].ProductIds);
        var familyYearly = products.Products.Single(p => p.ProductId == "family_yearly");
        Assert.Equal(13999, familyYearly.Price.AmountMinor);
        Assert.Null(familyYearly.Benefits[1].Value);
        // gb-lon is listed but unavailable, and three other locations are available.
        Assert.Contains(locations.Locations, l => l.Code == "gb-lon" && !l.Available);
        Assert.Equal(3, locations.Locations.Count(l => l.Available));
    }

    [Fact]
    public async Task RegistrationCompletesOnlyOncePaid()
    {
        await using var api = await StubApi.StartAsync();
        var client = api.Client;

        // The email is sent with spaces and capitals; the check answer returns it trimmed and
        // lower-cased, and that returned value is what the later calls use.
        var check = await client.CheckRegistrationAsync(new RegistrationCheckRequest(" New@Example.com "));
        var prepared = await client.PrepareRegistrationAsync(new RegistrationPrepareRequest(check.Email, "family_yearly"));
        // Preparing with the same email and product a second time gives back the same registration
        // id, flagged Reused.
        var again = await client.PrepareRegistrationAsync(new RegistrationPrepareRequest(check.Email, "family_yearly"));
        var checkout = await client.CreateStripeCheckoutAsync(new StripeCheckoutRequest(prepared.RegistrationId, "device-1", "Test PC", "windows", "1.0.0"));
        // A created checkout is not payment: the status stays CheckoutCreated with no completion
        // time until MarkPaid.
        var unpaid = await client.GetRegistrationStatusAsync(prepared.RegistrationId);

        Assert.False(check.AccountExists);
        Assert.Equal("new@example.com", check.Email);
        Assert.Equal((RegistrationStatus.PaymentPending, false), (prepared.Status, prepared.Reused));
        Assert.Equal((prepared.RegistrationId, true), (again.RegistrationId, again.Reused));
        Assert.True(prepared.ExpiresAtUtc > prepared.CreatedAtUtc);
        Assert.Equal((RegistrationStatus.CheckoutCreated, "checkout_created"), (checkout.Status, checkout.RawStatus));
        Assert.Equal(Uri.UriSchemeHttps, checkout.CheckoutUrl!.Scheme);
        Assert.Equal(RegistrationStatus.CheckoutCreated, unpaid.Status);
        Assert.Null(unpaid.CompletedAtUtc);

        // MarkPaid returns true for this registration; after it the status reads Completed and the
        // email now has an account.
        Assert.True(api.Server.MarkPaid(prepared.RegistrationId));
        var paid = await client.GetRegistrationStatusAsync(prepared.RegistrationId);
        Assert.Equal(RegistrationStatus.Completed, paid.Status);
        Assert.NotNull(paid.CompletedAtUtc);
        Assert.True((await client.CheckRegistrationAsync(new RegistrationCheckRequest(check.Email))).AccountExists);
    }

    [Fact]
    public async Task EmailSignInGivesASessionThatRefreshesAndReadsTheAccount()
    {
        await using var api = await StubApi.StartAsync();
        var client = api.Client;
        var email = CydaNoApiStubServer.SeededEmail;

        var challenge = await client.StartAuthenticationAsync(new AuthenticationStartRequest(email, "device-1", "windows", "Test PC", "1.0.0"));
        var poll = new AuthenticationPollRequest(challenge.ChallengeId, challenge.PollToken);
        // Before approval the poll answers Pending with no session and a two-second retry hint.
        var pending = await client.PollAuthenticationAsync(poll);
        Assert.Equal(AuthenticationStatus.Pending, pending.Status);
        Assert.Null(pending.Session);
        Assert.Equal(TimeSpan.FromSeconds(2), pending.RetryAfter);

        // ApproveChallenge stands for the email confirmation; the same poll request then returns
        // the session.
        Assert.True(api.Server.ApproveChallenge(email));
        var signedIn = (await client.PollAuthenticationAsync(poll)).Session!;
        var current = await client.GetCurrentSessionAsync(signedIn.AccessToken);
        Assert.Equal((email, "device-1", signedIn.SessionId), (current.AccountEmail, current.DeviceId, current.SessionId));

        // Refresh rotates the refresh token: the new one differs, and reusing the old one fails as
        // Http with 401, so each refresh token works once.
        var refreshed = await client.RefreshTokenAsync(new TokenRefreshRequest(signedIn.RefreshToken));
        Assert.NotEqual(signedIn.RefreshToken, refreshed.RefreshToken);
        var reused = await Assert.ThrowsAsync<CydaNoDataException>(() => client.RefreshTokenAsync(new TokenRefreshRequest(signedIn.RefreshToken)));
        Assert.Equal((CydaNoDataFailureKind.Http, 401), (reused.Kind, reused.HttpStatusCode));

        // The refreshed access token serves account, activity and portal calls; this unpaid
        // account has an empty plan and no device limit, and the device name comes from the
        // sign-in request.
        var account = await client.GetAccountAsync(refreshed.AccessToken);
        var activity = await client.GetActivityAsync(refreshed.AccessToken);
        var portal = await client.GetPortalLinkAsync(refreshed.AccessToken);
        Assert.Equal((email, "", (int?)null, "Test PC"), (account.Email, account.Plan, account.DeviceLimit, account.DeviceName));
        Assert.Equal(("sign_in", "Test PC"), (activity[0].EventType, activity[0].Device.DeviceName));
        Assert.Contains(signedIn.SessionId, portal.Url!.AbsoluteUri);
        Assert.Null(portal.FamilyUrl);
    }

    [Fact]
    public async Task VpnProfileConfigurationAndLiveStatusAreJournaledWithoutTheConfiguration()
    {
        var journal = new RecordingJournal();
        await using var api = await StubApi.StartAsync(journal);
        // Signs in through the harness helper and keeps only the access token for the calls below.
        var token = (await api.PaidSignInAsync()).AccessToken;
        var client = api.Client;

        // Before any profile is ensured, the live status reports not connected.
        Assert.False((await client.GetVpnLiveStatusAsync(token, "fr-par")).Connected);
        // Ensuring a profile for the unavailable gb-lon fails with 404.
        var unavailable = await Assert.ThrowsAsync<CydaNoDataException>(() => client.EnsureVpnProfileAsync(token, "gb-lon"));
        Assert.Equal(404, unavailable.HttpStatusCode);
        await client.EnsureVpnProfileAsync(token, "fr-par");
        var first = await client.DownloadVpnConfigurationAsync(token, "fr-par");
        var second = await client.DownloadVpnConfigurationAsync(token, "fr-par");
        var live = await client.GetVpnLiveStatusAsync(token, "fr-par");

        Assert.StartsWith("[Interface]", first);
        // Each line containing "Key = " must hold base64 that decodes to 32 bytes, the size of a
        // WireGuard key, and exactly two such lines are expected.
        var keys = first.Split('\n').Where(l => l.Contains("Key = ")).Select(l => Convert.FromBase64String(l.Split(" = ")[1].Trim())).ToList();
        Assert.Equal([32, 32], keys.Select(k => k.Length));
        // Two downloads for the same location differ, so each download yields a fresh
        // configuration.
        Assert.NotEqual(first, second);
        Assert.Equal((true, true, "fr-par"), (live.Connected, live.Protected, live.LocationCode));
        Assert.NotNull(live.PublicIp);
        // Two EnsureStarted entries come first: one from the failed gb-lon call, which never
        // completes, and one from fr-par, followed by its completion and then one start and
        // completion pair per download.
        Assert.Equal(
            [VpnWorkflowStage.EnsureStarted, VpnWorkflowStage.EnsureStarted, VpnWorkflowStage.EnsureCompleted,
             VpnWorkflowStage.ConfigStarted, VpnWorkflowStage.ConfigCompleted, VpnWorkflowStage.ConfigStarted, VpnWorkflowStage.ConfigCompleted],
            journal.Entries.Select(d => d.Stage));
        // Entry 4 is the first download's completion, holding only the status 200 and the
        // configuration's UTF-8 byte count.
        Assert.Equal(new VpnWorkflowDiagnostic(VpnWorkflowStage.ConfigCompleted, 200, Encoding.UTF8.GetByteCount(first)), journal.Entries[4]);

        var refused = await Assert.ThrowsAsync<CydaNoDataException>(() => client.GetVpnLiveStatusAsync("not-a-token", "fr-par"));
        Assert.Equal(401, refused.HttpStatusCode);
    }

    /// <summary>
    /// Keeps each diagnostic written, in order, so the whole sequence can be compared.
    /// </summary>
    private sealed class RecordingJournal : IVpnWorkflowJournal
    {
        public List<VpnWorkflowDiagnostic> Entries { get; } = [];
        public void Write(VpnWorkflowDiagnostic diagnostic) => Entries.Add(diagnostic);
    }
}
