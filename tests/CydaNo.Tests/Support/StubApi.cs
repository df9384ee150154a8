using CydaNo.Core.Authentication;
using CydaNo.Core.Registration;
using CydaNo.Core.Vpn;
using CydaNo.Infrastructure.Api;
using CydaNo.Stubs.Api;

namespace CydaNo.Tests.Support;

/// <summary>
/// The backend stand-in started in-process with the real API client pointed at it.
/// </summary>
public sealed class StubApi : IAsyncDisposable
{
    /// <summary>The account a test registers and pays for itself (billing answers unpaid otherwise).</summary>
    public const string PaidEmail = "paid@example.com";

    private StubApi(CydaNoApiStubServer server, HttpClient http, CydaNoApiClient client)
    {
        Server = server;
        Http = http;
        Client = client;
    }

    public CydaNoApiStubServer Server { get; }
    public HttpClient Http { get; }
    public CydaNoApiClient Client { get; }

    public static async Task<StubApi> StartAsync(IVpnWorkflowJournal? journal = null)
    {
        CydaNoApiStubServer server = await CydaNoApiStubServer.StartAsync();
        HttpClient http = new() { BaseAddress = server.BaseAddress, Timeout = Timeout.InfiniteTimeSpan };
        return new StubApi(server, http, new CydaNoApiClient(http, workflowJournal: journal));
    }

    /// <summary>Signs in through the email challenge, approving it as the user's click would.</summary>
    public async Task<AuthenticatedSession> SignInAsync(string email = CydaNoApiStubServer.SeededEmail, string deviceId = "device-1")
    {
        AuthenticationChallenge challenge = await Client.StartAuthenticationAsync(
            new AuthenticationStartRequest(email, deviceId, "windows", "Test PC", "1.0.0"));
        Server.ApproveChallenge(email);
        AuthenticationPollResult result = await Client.PollAuthenticationAsync(new AuthenticationPollRequest(challenge.ChallengeId, challenge.PollToken));
        return result.Session ?? throw new InvalidOperationException($"Sign-in ended as {result.RawStatus}.");
    }

    /// <summary>Registers <see cref="PaidEmail"/>, pays its checkout and signs in with it.</summary>
    public async Task<AuthenticatedSession> PaidSignInAsync()
    {
        RegistrationState prepared = await Client.PrepareRegistrationAsync(new RegistrationPrepareRequest(PaidEmail, "standard_monthly"));
        await Client.CreateStripeCheckoutAsync(new StripeCheckoutRequest(prepared.RegistrationId, "device-1", "Test PC", "windows", "1.0.0"));
        if (!Server.MarkPaid(prepared.RegistrationId)) throw new InvalidOperationException("The registration could not be paid.");
        return await SignInAsync(PaidEmail);
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await Server.DisposeAsync();
    }
}
