/*
 * Checks how CydaNoApiClient turns failed calls into a CydaNoDataException with a failure kind: an
 * unreachable port, an error status, malformed or incomplete JSON, a spent time budget versus the
 * caller's own cancellation, and, on success, how alias keys and raw status text are mapped. Apart
 * from the first test, no network is used. The Client helper gives the API client an HttpClient
 * whose handler, Replying, runs a supplied delegate for each request, so each test controls the
 * exact status, body and timing every call sees.
 */
using System.Net;
using System.Net.Sockets;
using CydaNo.Core.Account;
using CydaNo.Core.Authentication;
using CydaNo.Core.Errors;
using CydaNo.Core.Registration;
using CydaNo.Infrastructure.Api;

namespace CydaNo.Tests.Api;

public sealed class CydaNoApiClientFailureTests
{
    [Fact]
    public async Task UnreachableServerIsANetworkFailure()
    {
        // Binding to port 0 lets the OS pick a free loopback port; stopping the listener at once
        // leaves that port with nothing listening on it, so the client's connection attempt fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };

        var failure = await Assert.ThrowsAsync<CydaNoDataException>(() => new CydaNoApiClient(http).GetLocationsAsync());

        Assert.Equal(CydaNoDataFailureKind.Network, failure.Kind);
    }

    /// <summary>
    /// Each row names the call to make, the status and body the handler returns, and the kind
    /// expected. A 500 maps to Http. Truncated JSON, a literal null, a missing or null locations
    /// list, a poll that says authenticated but carries no session, and a registration id of only
    /// whitespace all map to InvalidResponse.
    /// </summary>
    [Theory]
    [InlineData("locations", 500, "{}", CydaNoDataFailureKind.Http)]
    [InlineData("locations", 200, "{\"version\":1,\"locations\":[", CydaNoDataFailureKind.InvalidResponse)]
    [InlineData("locations", 200, "null", CydaNoDataFailureKind.InvalidResponse)]
    [InlineData("locations", 200, "{\"version\":1}", CydaNoDataFailureKind.InvalidResponse)]
    [InlineData("locations", 200, "{\"version\":1,\"locations\":null}", CydaNoDataFailureKind.InvalidResponse)]
    [InlineData("poll", 200, "{\"status\":\"authenticated\"}", CydaNoDataFailureKind.InvalidResponse)]
    [InlineData("registration", 200, "{\"ok\":true,\"registration_id\":\" \"}", CydaNoDataFailureKind.InvalidResponse)]
    public async Task FailedAnswersMapToTheirKind(string call, int status, string body, CydaNoDataFailureKind kind)
    {
        var client = Client((_, _) => Task.FromResult(new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) }));
        // Any call name other than locations and poll falls to the registration status call, which
        // the registration row relies on.
        Func<Task> send = call switch
        {
            "locations" => () => client.GetLocationsAsync(),
            "poll" => () => client.PollAuthenticationAsync(new AuthenticationPollRequest("c", "p")),
            _ => () => client.GetRegistrationStatusAsync("r"),
        };

        var failure = await Assert.ThrowsAsync<CydaNoDataException>(send);

        Assert.Equal(kind, failure.Kind);
        // HttpStatusCode is expected only for Http failures; for InvalidResponse the conditional
        // yields null even though the reply was a 200.
        Assert.Equal(kind == CydaNoDataFailureKind.Http ? status : null, failure.HttpStatusCode);
    }

    [Fact]
    public async Task SpentBudgetIsATimeoutButCallerCancellationStaysCancellation()
    {
        // The first budget is 50 ms, so a request that never answers outlives it quickly; the with
        // expressions below change DefaultRequest and AuthenticationPoll.
        var timeouts = new CydaNoApiTimeouts(TimeSpan.FromMilliseconds(50), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        // The handler waits forever unless its token is cancelled, so the call can end only
        // through the client's budget or the caller's token.
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> hang = async (_, token) => { await Task.Delay(Timeout.Infinite, token); return new HttpResponseMessage(); };
        using var cancelled = new CancellationTokenSource(TimeSpan.FromMilliseconds(50));

        var failure = await Assert.ThrowsAsync<CydaNoDataException>(() => Client(hang, timeouts).GetLocationsAsync());
        // The caller's token fires well inside the budget, so only its cancellation can end the call.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Client(hang, timeouts with { DefaultRequest = TimeSpan.FromSeconds(10) }).GetProductsAsync(cancelled.Token));

        Assert.Equal(CydaNoDataFailureKind.Timeout, failure.Kind);
        // Construction itself is expected to reject a 21-second authentication-poll budget with
        // ArgumentOutOfRangeException, while the one-second value above is accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => new CydaNoApiClient(new HttpClient(), timeouts with { AuthenticationPoll = TimeSpan.FromSeconds(21) }));
    }

    [Fact]
    public async Task AliasKeysAndStatusTextAreMapped()
    {
        // A single handler answers by path: the account path and the review registration return
        // bodies with alternative key names, and any other path returns a registration whose
        // status text is not a known one.
        var client = Client((request, _) => Task.FromResult(new HttpResponseMessage
        {
            Content = new StringContent(request.RequestUri!.AbsolutePath switch
            {
                "/v1/account" => """{"account_email":"a@example.com","plan_code":"family","subscription_label":"Family","status":"active","limit":10,"used":2,"owner":false,"subscription_provider":"stripe","device":{"name":"Laptop","platform":"windows"}}""",
                "/v1/registrations/review" => """{"ok":true,"registration_id":"review","status":"manual_review","created_at":1700000000}""",
                _ => """{"ok":true,"registration_id":"new","status":"refund_requested"}""",
            }),
        }));

        var account = await client.GetAccountAsync("token");
        var review = await client.GetRegistrationStatusAsync("review");
        var unknown = await client.GetRegistrationStatusAsync("new");

        // The account body uses account_email, plan_code, subscription_label, limit, used and a
        // nested device object, and the summary is expected to hold each of their values.
        Assert.Equal(new AccountSummary("a@example.com", "family", "Family", "active", 10, 2, false, "stripe", "Laptop", "windows"), account);
        // created_at 1700000000 is read as Unix seconds, and manual_review as
        // RegistrationStatus.ManualReview.
        Assert.Equal((RegistrationStatus.ManualReview, DateTimeOffset.FromUnixTimeSeconds(1700000000)), (review.Status, review.CreatedAtUtc));
        // An unrecognised status maps to Unknown, while RawStatus keeps the server's text.
        Assert.Equal((RegistrationStatus.Unknown, "refund_requested"), (unknown.Status, unknown.RawStatus));
    }

    /// <summary>
    /// Timeouts are passed on as given, null included; the base address gives every relative path
    /// the same host.
    /// </summary>
    private static CydaNoApiClient Client(
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> reply,
        CydaNoApiTimeouts? timeouts = null)
        => new(new HttpClient(new Replying(reply)) { BaseAddress = new Uri("https://api.test/") }, timeouts);

    /// <summary>
    /// Each SendAsync hands the request and its token to the delegate, so a hanging delegate waits
    /// on exactly the token the client passes down.
    /// </summary>
    private sealed class Replying(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> reply) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => reply(request, cancellationToken);
    }
}
