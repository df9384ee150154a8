using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using CydaNo.Core.Abstractions;
using CydaNo.Core.Account;
using CydaNo.Core.Activity;
using CydaNo.Core.Authentication;
using CydaNo.Core.Catalog;
using CydaNo.Core.Errors;
using CydaNo.Core.Locations;
using CydaNo.Core.Registration;
using CydaNo.Core.Vpn;
using CydaNo.Infrastructure.Api.Dtos;
using CydaNo.Infrastructure.Api.Serialization;

namespace CydaNo.Infrastructure.Api;

/// <summary>
/// The one HTTP client of the CydaNo backend behind every service interface of the app. Paths are
/// relative to the HttpClient's BaseAddress; every call runs under its own time budget and every
/// failure surfaces as a CydaNoDataException, while a caller's own cancellation stays an
/// OperationCanceledException.
/// </summary>
public sealed class CydaNoApiClient :
    IProductCatalogService,
    ILocationCatalogService,
    IRegistrationService,
    IAuthenticationService,
    IAccountService,
    IActivityService,
    IVpnApiService
{
    private static readonly CydaNoApiJsonContext Json = CydaNoApiJsonContext.Default;
    private readonly HttpClient _httpClient;
    private readonly CydaNoApiTimeouts _timeouts;
    private readonly IVpnWorkflowJournal _journal;

    public CydaNoApiClient(
        HttpClient httpClient,
        CydaNoApiTimeouts? timeouts = null,
        IVpnWorkflowJournal? workflowJournal = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _timeouts = timeouts ?? CydaNoApiTimeouts.Default;
        _timeouts.Validate();
        _journal = workflowJournal ?? NullVpnWorkflowJournal.Instance;
    }

    public Task<ProductCatalog> GetProductsAsync(CancellationToken cancellationToken = default)
        => SendJsonAsync(HttpMethod.Get, "v1/catalog/products", null, null, Json.ProductCatalogResponseDto, dto => new ProductCatalog(
            dto.Version,
            FromUnix(dto.GeneratedAt),
            dto.Currency,
            dto.Products.Select(p => new CydaNoProduct(
                p.ProductId, p.PlanType, p.BillingPeriod, p.Title, p.Subtitle, p.Description, p.DeviceLimit, p.TrialDays, p.Featured, p.Badge,
                new ProductPrice(p.Price.Available, p.Price.AmountMinor, p.Price.Currency, p.Price.Display, p.Price.Source),
                p.Benefits.Select(b => new ProductBenefit(b.Code, b.Label, b.Included, b.Value)).ToList(),
                new ProductPurchase(p.Purchase.Supported, p.Purchase.RequiresAuthentication))).ToList(),
            dto.Plans.ToDictionary(plan => plan.Key, plan => new PlanSummary(plan.Value.Title, plan.Value.DeviceLimit, plan.Value.ProductIds)),
            new CatalogPresentation(dto.Presentation.DefaultBillingPeriod, dto.Presentation.BillingPeriodOrder, dto.Presentation.PlanOrder),
            new CommerceInfo(dto.Commerce.EntitlementSource, dto.Commerce.ProviderDetailsPublic, dto.Commerce.PricesManagedByBackend)),
            cancellationToken);

    public Task<LocationCatalog> GetLocationsAsync(CancellationToken cancellationToken = default)
        => SendJsonAsync(HttpMethod.Get, "v1/catalog/locations", null, null, Json.LocationCatalogResponseDto, dto => new LocationCatalog(
            dto.Version,
            dto.Locations.Select(l => new VpnLocation(l.Code, l.Name, l.CountryCode, l.Region, l.Available)).ToList()),
            cancellationToken);

    public Task<RegistrationCheckResult> CheckRegistrationAsync(
        RegistrationCheckRequest request,
        CancellationToken cancellationToken = default)
        => SendJsonAsync(
            HttpMethod.Post,
            "v1/registrations/check",
            JsonContent.Create(new RegistrationCheckRequestDto { Email = request.Email }, Json.RegistrationCheckRequestDto),
            null,
            Json.RegistrationCheckResponseDto,
            dto => new RegistrationCheckResult(
                dto.Ok, dto.Email ?? "", dto.AccountExists, dto.Flow ?? "", dto.NextAction ?? "",
                dto.AuthStartPath ?? "", dto.ProductsPath ?? "", dto.PreparePath ?? ""),
            cancellationToken);

    public Task<RegistrationState> PrepareRegistrationAsync(
        RegistrationPrepareRequest request,
        CancellationToken cancellationToken = default)
        => SendJsonAsync(
            HttpMethod.Post,
            "v1/registrations/prepare",
            JsonContent.Create(new RegistrationPrepareRequestDto(request.Email, request.ProductId), Json.RegistrationPrepareRequestDto),
            null,
            Json.RegistrationStateResponseDto,
            ToRegistrationState,
            cancellationToken);

    public Task<RegistrationState> CreateStripeCheckoutAsync(
        StripeCheckoutRequest request,
        CancellationToken cancellationToken = default)
        => SendJsonAsync(
            HttpMethod.Post,
            "v1/registrations/checkout",
            JsonContent.Create(
                new RegistrationCheckoutRequestDto
                {
                    RegistrationId = request.RegistrationId,
                    DeviceId = request.DeviceId,
                    DeviceName = request.DeviceName,
                    Platform = request.Platform,
                    AppVersion = request.AppVersion,
                },
                Json.RegistrationCheckoutRequestDto),
            null,
            Json.RegistrationStateResponseDto,
            ToRegistrationState,
            cancellationToken);

    public Task<RegistrationState> GetRegistrationStatusAsync(
        string registrationId,
        CancellationToken cancellationToken = default)
        => SendJsonAsync(
            HttpMethod.Get,
            $"v1/registrations/{Uri.EscapeDataString(registrationId)}",
            null,
            null,
            Json.RegistrationStateResponseDto,
            ToRegistrationState,
            cancellationToken);

    public Task<AuthenticationChallenge> StartAuthenticationAsync(
        AuthenticationStartRequest request,
        CancellationToken cancellationToken = default)
        => SendJsonAsync(
            HttpMethod.Post,
            "v1/auth/email/start",
            JsonContent.Create(
                new AuthenticationStartRequestDto(
                    request.Email, request.DeviceId, request.Platform, request.DeviceName, request.AppVersion, request.ReviewAccessCode),
                Json.AuthenticationStartRequestDto),
            null,
            Json.AuthenticationStartResponseDto,
            dto => new AuthenticationChallenge(
                ParseStatus<AuthenticationStatus>(dto.Status),
                dto.Status ?? "",
                Required(dto.ChallengeId),
                Required(dto.PollToken),
                TimeSpan.FromSeconds(dto.ExpiresIn),
                dto.Message ?? ""),
            cancellationToken,
            _timeouts.AuthenticationStart);

    public Task<AuthenticationPollResult> PollAuthenticationAsync(
        AuthenticationPollRequest request,
        CancellationToken cancellationToken = default)
        => SendJsonAsync(
            HttpMethod.Post,
            "v1/auth/email/poll",
            JsonContent.Create(
                new AuthenticationPollRequestDto { ChallengeId = request.ChallengeId, PollToken = request.PollToken },
                Json.AuthenticationPollRequestDto),
            null,
            Json.AuthenticationPollResponseDto,
            dto =>
            {
                AuthenticationStatus status = ParseStatus<AuthenticationStatus>(dto.Status);
                // Tokens come only with a completed sign-in; an authenticated answer without them
                // is invalid rather than a session with blank tokens.
                AuthenticatedSession? session = status == AuthenticationStatus.Authenticated || dto.AccessToken is not null
                    ? ToSession(dto.TokenType, dto.AccessToken, dto.RefreshToken, dto.AccessExpiresAt, dto.RefreshExpiresAt,
                        dto.SessionId, dto.DeviceId, dto.Platform, dto.AccountEmail)
                    : null;
                return new AuthenticationPollResult(
                    status, dto.Status ?? "", Seconds(dto.ExpiresIn), Seconds(dto.RetryAfter), dto.Message ?? "", session);
            },
            cancellationToken,
            _timeouts.AuthenticationPoll);

    public Task<AuthenticatedSession> RefreshTokenAsync(
        TokenRefreshRequest request,
        CancellationToken cancellationToken = default)
        => SendJsonAsync(
            HttpMethod.Post,
            "v1/auth/refresh",
            JsonContent.Create(new TokenRefreshRequestDto { RefreshToken = request.RefreshToken }, Json.TokenRefreshRequestDto),
            null,
            Json.TokenResponseDto,
            dto => ToSession(dto.TokenType, dto.AccessToken, dto.RefreshToken, dto.AccessExpiresAt, dto.RefreshExpiresAt,
                dto.SessionId, dto.DeviceId, dto.Platform, null),
            cancellationToken);

    public Task<CurrentAuthenticationSession> GetCurrentSessionAsync(
        string accessToken,
        CancellationToken cancellationToken = default)
        => SendJsonAsync(HttpMethod.Get, "v1/auth/session", null, accessToken, Json.CurrentSessionResponseDto, dto => new CurrentAuthenticationSession(
            dto.AccountEmail ?? "", dto.DeviceId ?? "", dto.Platform ?? "", dto.SessionId ?? "", FromUnix(Positive(dto.AccessExpiresAt))),
            cancellationToken);

    public Task<AccountSummary> GetAccountAsync(string accessToken, CancellationToken cancellationToken = default)
        => SendJsonAsync(HttpMethod.Get, "v1/account", null, accessToken, Json.AccountResponseDto, dto =>
        {
            // Each value may come under any of its keys; the first non-blank one wins.
            AccountDeviceDto? device = dto.CurrentDevice ?? dto.Device;
            return new AccountSummary(
                Required(First(dto.Email, dto.AccountEmail)),
                First(dto.Plan, dto.PlanCode, dto.SubscriptionPlan) ?? "",
                First(dto.PlanLabel, dto.SubscriptionLabel) ?? "",
                First(dto.SubscriptionStatus, dto.Status) ?? "",
                dto.DeviceLimit ?? dto.Limit,
                dto.DevicesUsed ?? dto.Used,
                dto.IsOwner ?? dto.Owner,
                First(dto.Provider, dto.SubscriptionProvider) ?? "",
                First(device?.DeviceName, device?.Name),
                device?.Platform);
        },
        cancellationToken);

    public Task<AccountPortalLinks> GetPortalLinkAsync(string accessToken, CancellationToken cancellationToken = default)
        => SendJsonAsync(HttpMethod.Get, "v1/account/portal-link", null, accessToken, Json.AccountPortalLinkResponseDto, dto => new AccountPortalLinks(
            ToUri(dto.Url), ToUri(dto.FamilyUrl)),
            cancellationToken);

    public Task<IReadOnlyList<AccountActivity>> GetActivityAsync(string accessToken, CancellationToken cancellationToken = default)
        => SendJsonAsync<ActivityResponseDto, IReadOnlyList<AccountActivity>>(HttpMethod.Get, "v1/account/activity", null, accessToken, Json.ActivityResponseDto, dto =>
            (dto.Activity ?? []).Select(item => new AccountActivity(
                item.Title ?? "",
                item.Message ?? "",
                item.Category ?? "",
                item.EventType ?? "",
                FromUnix(item.CreatedAt ?? 0),
                new ActivityDevice(item.Device?.DeviceName, item.Device?.Platform))).ToList(),
            cancellationToken);

    public async Task EnsureVpnProfileAsync(string accessToken, string locationCode, CancellationToken cancellationToken = default)
    {
        _journal.Write(new VpnWorkflowDiagnostic(VpnWorkflowStage.EnsureStarted));
        int status = await SendAsync(
            HttpMethod.Post, VpnPath(locationCode, "profile"), null, accessToken, null,
            (response, _) => Task.FromResult((int)response.StatusCode),
            cancellationToken).ConfigureAwait(false);
        _journal.Write(new VpnWorkflowDiagnostic(VpnWorkflowStage.EnsureCompleted, HttpStatus: status));
    }

    /// <summary>
    /// The journal gets only the status and the size; the configuration text holds a private key
    /// and goes nowhere but to the caller.
    /// </summary>
    public async Task<string> DownloadVpnConfigurationAsync(string accessToken, string locationCode, CancellationToken cancellationToken = default)
    {
        _journal.Write(new VpnWorkflowDiagnostic(VpnWorkflowStage.ConfigStarted));
        (int status, byte[] bytes) = await SendAsync(
            HttpMethod.Get, VpnPath(locationCode, "config"), null, accessToken, null,
            async (response, token) => ((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false)),
            cancellationToken).ConfigureAwait(false);
        string configuration = Required(Encoding.UTF8.GetString(bytes));
        _journal.Write(new VpnWorkflowDiagnostic(VpnWorkflowStage.ConfigCompleted, HttpStatus: status, ConfigurationBytes: bytes.Length));
        return configuration;
    }

    public Task<VpnLiveStatus> GetVpnLiveStatusAsync(string accessToken, string locationCode, CancellationToken cancellationToken = default)
        => SendJsonAsync(HttpMethod.Get, VpnPath(locationCode, "live"), null, accessToken, Json.MobileVpnLiveResponseDto, dto => new VpnLiveStatus(
            dto.GeneratedAt ?? 0,
            dto.DeviceId,
            dto.Location,
            dto.State ?? "",
            // An absent flag is not a confirmation: it reads as false.
            dto.Connected ?? false,
            dto.Protected ?? false,
            dto.PublicIp,
            dto.RxBytes ?? 0,
            dto.TxBytes ?? 0,
            dto.Received ?? "",
            dto.Transmitted ?? "",
            dto.LastSeen ?? "",
            dto.EndpointAvailable ?? false,
            dto.ProfileAvailable ?? false,
            dto.DataSource ?? "",
            dto.SessionStartedAt is { } started ? FromUnix(started) : null,
            Seconds(dto.SessionSeconds)),
            cancellationToken);

    private static string VpnPath(string locationCode, string leaf) => $"v1/vpn/locations/{Uri.EscapeDataString(locationCode)}/{leaf}";

    private Task<T> SendJsonAsync<TDto, T>(
        HttpMethod method,
        string path,
        HttpContent? content,
        string? accessToken,
        JsonTypeInfo<TDto> responseType,
        Func<TDto, T> map,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null)
        => SendAsync(method, path, content, accessToken, timeout, async (response, token) =>
        {
            await using Stream stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            TDto dto = await JsonSerializer.DeserializeAsync(stream, responseType, token).ConfigureAwait(false) ?? throw Invalid();
            return map(dto);
        },
        cancellationToken);

    /// <summary>
    /// Sends one request under its own budget (the default one unless given) and reads a
    /// successful answer with read; every failure becomes a CydaNoDataException.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        HttpContent? content,
        string? accessToken,
        TimeSpan? timeout,
        Func<HttpResponseMessage, CancellationToken, Task<T>> read,
        CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(method, path) { Content = content };
        if (accessToken is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(timeout ?? _timeouts.DefaultRequest);
        try
        {
            using HttpResponseMessage response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, budget.Token)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new CydaNoDataException(CydaNoDataFailureKind.Http, (int)response.StatusCode);
            return await read(response, budget.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new CydaNoDataException(CydaNoDataFailureKind.Timeout, innerException: exception);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            throw new CydaNoDataException(CydaNoDataFailureKind.Network, innerException: exception);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or FormatException)
        {
            throw new CydaNoDataException(CydaNoDataFailureKind.InvalidResponse, innerException: exception);
        }
    }

    private static RegistrationState ToRegistrationState(RegistrationStateResponseDto dto) => new(
        dto.Ok,
        Required(dto.RegistrationId),
        dto.Email ?? "",
        dto.ProductId ?? "",
        ParseStatus<RegistrationStatus>(dto.Status),
        dto.Status ?? "",
        FromUnix(dto.CreatedAt),
        FromUnix(dto.ExpiresAt),
        dto.CheckoutReady,
        dto.CheckoutSessionId,
        ToUri(dto.CheckoutUrl),
        dto.CompletedAt > 0 ? FromUnix(dto.CompletedAt) : null,
        dto.Reused,
        dto.NextAction ?? "",
        dto.AuthStartPath);

    private static AuthenticatedSession ToSession(
        string? tokenType,
        string? accessToken,
        string? refreshToken,
        long? accessExpiresAt,
        long? refreshExpiresAt,
        string? sessionId,
        string? deviceId,
        string? platform,
        string? accountEmail) => new(
        First(tokenType) ?? "Bearer",
        Required(accessToken),
        Required(refreshToken),
        FromUnix(Positive(accessExpiresAt)),
        FromUnix(Positive(refreshExpiresAt)),
        sessionId ?? "",
        deviceId ?? "",
        platform ?? "",
        accountEmail ?? "");

    /// <summary>
    /// Maps snake_case server text such as "checkout_created" to its enum member; any other text,
    /// numbers included, is Unknown (the caller keeps the raw text beside it).
    /// </summary>
    private static TEnum ParseStatus<TEnum>(string? raw) where TEnum : struct, Enum
        => raw is { Length: > 0 } && char.IsLetter(raw[0])
            && Enum.TryParse(raw.Replace("_", ""), ignoreCase: true, out TEnum value) && Enum.IsDefined(value)
            ? value
            : default;

    private static string? First(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    private static string Required(string? value) => string.IsNullOrWhiteSpace(value) ? throw Invalid() : value;

    /// <summary>
    /// A missing expiry reads as 0 and is never taken as a valid time.
    /// </summary>
    private static long Positive(long? value) => value > 0 ? value.Value : throw Invalid();

    private static DateTimeOffset FromUnix(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds);

    private static TimeSpan? Seconds(long? seconds) => seconds is { } value ? TimeSpan.FromSeconds(value) : null;

    private static Uri? ToUri(string? value) => string.IsNullOrWhiteSpace(value) ? null : new Uri(value, UriKind.Absolute);

    private static CydaNoDataException Invalid() => new(CydaNoDataFailureKind.InvalidResponse);
}
