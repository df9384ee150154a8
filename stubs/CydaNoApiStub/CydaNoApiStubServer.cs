// Stand-in for the CydaNo backend (not the real service): hosts the stub's minimal API on a
// loopback address and gives tests the calls that stand for what happens outside the app (the card
// payment, the click on the email link).
using System.Text.Json;

namespace CydaNo.Stubs.Api;

public sealed class CydaNoApiStubServer : IAsyncDisposable
{
    /// <summary>An account that exists from the start, with no paid plan.</summary>
    public const string SeededEmail = StubBackend.SeededEmail;
    private readonly WebApplication _app;
    private readonly StubBackend _backend;

    private CydaNoApiStubServer(WebApplication app, StubBackend backend)
    {
        _app = app;
        _backend = backend;
        BaseAddress = new Uri(app.Urls.First().TrimEnd('/') + "/");
    }

    public Uri BaseAddress { get; }

    /// <summary>While true, live status never reports a session (the gateway never confirms).</summary>
    public bool HoldLiveStatus { get => _backend.HoldLiveStatus; set => _backend.HoldLiveStatus = value; }

    /// <summary>
    /// Starts on http://127.0.0.1 with a free port, unless args name other addresses (--urls).
    /// </summary>
    public static async Task<CydaNoApiStubServer> StartAsync(string[]? args = null)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = args ?? [],
            ApplicationName = typeof(CydaNoApiStubServer).Assembly.GetName().Name,
        });
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:0");
        // The slim builder leaves this out; with it an https address uses the development certificate.
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        WebApplication app = builder.Build();
        StubBackend backend = new();
        Map(app, backend);
        await app.StartAsync().ConfigureAwait(false);
        return new CydaNoApiStubServer(app, backend);
    }

    /// <summary>The card payment of a registration whose checkout was created succeeds.</summary>
    public bool MarkPaid(string registrationId) => _backend.MarkPaid(registrationId);

    /// <summary>The link in the newest pending sign-in email to that address is opened.</summary>
    public bool ApproveChallenge(string email) => _backend.ApproveChallenge(email);

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    private static void Map(WebApplication app, StubBackend b)
    {
        app.MapGet("/v1/catalog/products", () => Results.Json(StubCatalog.ProductsResponse(DateTimeOffset.UtcNow)));
        app.MapGet("/v1/catalog/locations", () => Results.Json(StubCatalog.LocationsResponse()));
        app.MapPost("/v1/registrations/check", (EmailBody body) => b.Locked(() => b.Check(body)));
        app.MapPost("/v1/registrations/prepare", (PrepareBody body) => b.Locked(() => b.Prepare(body)));
        app.MapPost("/v1/registrations/checkout", (CheckoutBody body) => b.Locked(() => b.Checkout(body)));
        app.MapGet("/v1/registrations/{id}", (string id) => b.Locked(() => b.Status(id)));
        app.MapPost("/v1/auth/email/start", (StartBody body, HttpContext http) => b.Locked(() => b.Start(body, $"{http.Request.Scheme}://{http.Request.Host}/")));
        app.MapGet("/v1/auth/email/confirm/{token}", (string token) => b.Locked(() => b.Confirm(token)));
        app.MapPost("/v1/auth/email/poll", (PollBody body) => b.Locked(() => b.Poll(body)));
        app.MapPost("/v1/auth/refresh", (RefreshBody body) => b.Locked(() => b.Refresh(body)));
        app.MapGet("/v1/auth/session", (HttpContext http) => b.Authorized(http, b.CurrentSession));
        app.MapGet("/v1/account", (HttpContext http) => b.Authorized(http, b.AccountSummary));
        app.MapGet("/v1/account/activity", (HttpContext http) => b.Authorized(http, b.Activity));
        app.MapGet("/v1/account/portal-link", (HttpContext http) => b.Authorized(http, b.PortalLink));
        app.MapPost("/v1/vpn/locations/{code}/profile", (HttpContext http, string code) => b.Authorized(http, s => b.EnsureProfile(s, code)));
        app.MapGet("/v1/vpn/locations/{code}/config", (HttpContext http, string code) => b.Authorized(http, s => b.Configuration(s, code)));
        app.MapGet("/v1/vpn/locations/{code}/live", (HttpContext http, string code) => b.Authorized(http, s => b.Live(s, code)));
    }
}
