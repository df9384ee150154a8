// Stand-in for the CydaNo backend (not the real service): its in-memory state and rules. Every
// answer is computed from the requests received so far; nothing is canned. Accounts exist for the
// seeded email and for every email whose registration a test marked paid; signing in creates none,
// and billing answers unpaid, so only those paid registrations get VPN service.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;

namespace CydaNo.Stubs.Api;

internal sealed class StubBackend
{
    public const string SeededEmail = "member@cydano.test";
    private const string AuthStartPath = "/v1/auth/email/start";
    private static readonly TimeSpan RegistrationLifetime = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);
    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new();
    private readonly Dictionary<string, Registration> _registrations = new();
    private readonly Dictionary<string, Challenge> _challenges = new();
    private readonly List<Session> _sessions = [];
    private readonly Dictionary<(string Device, string Location), Profile> _profiles = new();
    private readonly Dictionary<string, string> _serverPublicKeys = new();
    private readonly Dictionary<string, (string Location, DateTimeOffset Since)> _tunnels = new();

    public StubBackend()
    {
        _accounts[SeededEmail] = new Account(SeededEmail);
    }

    public bool HoldLiveStatus { get; set; }

    private static DateTimeOffset Now => DateTimeOffset.UtcNow;

    public IResult Locked(Func<IResult> handler)
    {
        lock (_gate) return handler();
    }

    public IResult Authorized(HttpContext http, Func<Session, IResult> handler)
    {
        string header = http.Request.Headers.Authorization.ToString();
        lock (_gate)
        {
            Session? session = header.StartsWith("Bearer ", StringComparison.Ordinal)
                ? _sessions.FirstOrDefault(s => s.AccessToken == header[7..] && s.AccessExpiresAt > Now)
                : null;
            return session is null ? Results.StatusCode(StatusCodes.Status401Unauthorized) : handler(session);
        }
    }

    public IResult Check(EmailBody body)
    {
        if (Normalize(body.Email) is not { } email) return Results.BadRequest();
        bool exists = _accounts.ContainsKey(email);
        return Results.Json(new
        {
            Ok = true,
            Email = email,
            AccountExists = exists,
            Flow = exists ? "sign_in" : "registration",
            NextAction = exists ? "authenticate" : "select_product",
            AuthStartPath,
            ProductsPath = "/v1/catalog/products",
            PreparePath = "/v1/registrations/prepare",
        });
    }

    public IResult Prepare(PrepareBody body)
    {
        if (Normalize(body.Email) is not { } email) return Results.BadRequest();
        if (StubCatalog.FindProduct(body.ProductId) is not { } product) return Results.NotFound();
        if (_accounts.ContainsKey(email)) return Results.Conflict();
        Registration? open = _registrations.Values.FirstOrDefault(r => r.Email == email && r.Product == product && r.Status is "payment_pending" or "checkout_created");
        if (open is not null) return State(open, reused: true);
        Registration created = new("reg_" + Hex(8), email, product, Now);
        _registrations[created.Id] = created;
        return State(created, reused: false);
    }

    public IResult Checkout(CheckoutBody body)
    {
        if (body.RegistrationId is null || !_registrations.TryGetValue(body.RegistrationId, out Registration? registration)) return Results.NotFound();
        if (registration.Status == "expired") return Results.Conflict();
        registration.CheckoutSessionId ??= "cs_" + Hex(12);
        return State(registration, reused: false);
    }

    public IResult Status(string id)
        => _registrations.TryGetValue(id, out Registration? registration) ? State(registration, reused: false) : Results.NotFound();

    /// <summary>The card payment succeeding: the registration completes and its account exists.</summary>
    public bool MarkPaid(string registrationId)
    {
        lock (_gate)
        {
            if (!_registrations.TryGetValue(registrationId, out Registration? registration) || registration.Status != "checkout_created") return false;
            registration.CompletedAt = Now;
            Account account = AccountFor(registration.Email);
            account.Product = registration.Product;
            account.Record("Subscription started", $"{registration.Product.Plan.Title} plan, {registration.Product.BillingPeriod}", "account", "subscription_started", null);
            return true;
        }
    }

    /// <summary>
    /// The email is "sent" as one console line whose link carries a secret of its own, never the
    /// poll token the client gets.
    /// </summary>
    public IResult Start(StartBody body, string baseAddress)
    {
        if (Normalize(body.Email) is not { } email || string.IsNullOrWhiteSpace(body.DeviceId)) return Results.BadRequest();
        Challenge challenge = new("ch_" + Hex(8), Token(), Token(), email, body.DeviceId, body.DeviceName, body.Platform, Now + ChallengeLifetime);
        _challenges[challenge.Id] = challenge;
        Console.WriteLine($"Sign-in email to {email}: open {baseAddress}v1/auth/email/confirm/{challenge.LinkToken} to confirm.");
        return Results.Json(new
        {
            Ok = true,
            ChallengeId = challenge.Id,
            challenge.PollToken,
            Status = "pending",
            ExpiresIn = (long)ChallengeLifetime.TotalSeconds,
            Message = $"We sent a confirmation link to {email}.",
        });
    }

    /// <summary>The click on the link of the newest pending email sent to that address.</summary>
    public bool ApproveChallenge(string email)
    {
        lock (_gate)
        {
            Challenge? challenge = _challenges.Values.Where(c => c.Email == Normalize(email) && !c.Approved && c.ExpiresAt > Now).MaxBy(c => c.ExpiresAt);
            if (challenge is null) return false;
            challenge.Approved = true;
            return true;
        }
    }

    /// <summary>The link in a sign-in email opened in a browser.</summary>
    public IResult Confirm(string linkToken)
    {
        Challenge? challenge = _challenges.Values.FirstOrDefault(c => c.LinkToken == linkToken && c.ExpiresAt > Now);
        if (challenge is null) return Results.NotFound();
        challenge.Approved = true;
        return Results.Text("Sign-in confirmed. Return to CydaNo.");
    }

    public IResult Poll(PollBody body)
    {
        if (body.ChallengeId is null || !_challenges.TryGetValue(body.ChallengeId, out Challenge? challenge) || challenge.PollToken != body.PollToken)
            return Results.NotFound();
        if (challenge.ExpiresAt <= Now)
        {
            _challenges.Remove(challenge.Id);
            return Results.Json(new { Status = "expired", Message = "The confirmation link has expired." });
        }

        if (!_accounts.TryGetValue(challenge.Email, out Account? account))
        {
            _challenges.Remove(challenge.Id);
            return Results.Json(new { Status = "rejected", Message = "No account uses this email." });
        }

        if (!challenge.Approved)
        {
            return Results.Json(new
            {
                Status = "pending",
                ExpiresIn = (long)(challenge.ExpiresAt - Now).TotalSeconds,
                RetryAfter = 2L,
                Message = "Waiting for the link in the email to be opened.",
            });
        }

        _challenges.Remove(challenge.Id);
        _sessions.RemoveAll(s => s.Email == account.Email && s.DeviceId == challenge.DeviceId);
        int otherDevices = _sessions.Where(s => s.Email == account.Email && s.RefreshExpiresAt > Now).Select(s => s.DeviceId).Distinct().Count();
        if (account.Product is { } product && otherDevices >= product.Plan.DeviceLimit)
            return Results.Json(new { Status = "device_limit_reached", Message = $"Your plan allows {product.Plan.DeviceLimit} devices." });

        Session session = new("ses_" + Hex(8), account.Email, challenge.DeviceId, challenge.DeviceName, challenge.Platform);
        Issue(session);
        _sessions.Add(session);
        account.Record("Signed in", $"New sign-in on {challenge.DeviceName ?? challenge.Platform}", "security", "sign_in", session);
        return Results.Json(new
        {
            Status = "authenticated",
            Message = "Signed in.",
            TokenType = "Bearer",
            session.AccessToken,
            session.RefreshToken,
            AccessExpiresAt = session.AccessExpiresAt.ToUnixTimeSeconds(),
            RefreshExpiresAt = session.RefreshExpiresAt.ToUnixTimeSeconds(),
            SessionId = session.Id,
            session.DeviceId,
            session.Platform,
            AccountEmail = account.Email,
        });
    }

    /// <summary>Rotation: the refresh token given in is spent, a new pair comes back.</summary>
    public IResult Refresh(RefreshBody body)
    {
        Session? session = _sessions.FirstOrDefault(s => s.RefreshToken == body.RefreshToken && s.RefreshExpiresAt > Now);
        if (session is null) return Results.StatusCode(StatusCodes.Status401Unauthorized);
        Issue(session);
        return Results.Json(new
        {
            TokenType = "Bearer",
            session.AccessToken,
            session.RefreshToken,
            AccessExpiresAt = session.AccessExpiresAt.ToUnixTimeSeconds(),
            RefreshExpiresAt = session.RefreshExpiresAt.ToUnixTimeSeconds(),
            SessionId = session.Id,
            session.DeviceId,
            session.Platform,
        });
    }

    public IResult CurrentSession(Session session) => Results.Json(new
    {
        AccountEmail = session.Email,
        session.DeviceId,
        session.Platform,
        SessionId = session.Id,
        AccessExpiresAt = session.AccessExpiresAt.ToUnixTimeSeconds(),
    });

    public IResult AccountSummary(Session session)
    {
        Account account = _accounts[session.Email];
        StubPlan? plan = account.Product?.Plan;
        return Results.Json(new
        {
            account.Email,
            Plan = plan?.PlanType ?? "",
            PlanLabel = plan?.Title ?? "No plan",
            SubscriptionStatus = plan is null ? "inactive" : "active",
            DeviceLimit = plan?.DeviceLimit,
            DevicesUsed = _sessions.Where(s => s.Email == account.Email).Select(s => s.DeviceId).Distinct().Count(),
            IsOwner = true,
            Provider = plan is null ? "" : "stripe",
            CurrentDevice = new { session.DeviceName, session.Platform },
        });
    }

    public IResult Activity(Session session) => Results.Json(new
    {
        Activity = _accounts[session.Email].Events.AsEnumerable().Reverse().Select(e => new
        {
            e.Title,
            e.Message,
            e.Category,
            e.EventType,
            CreatedAt = e.At.ToUnixTimeSeconds(),
            Device = e.Session is null ? null : new { e.Session.DeviceId, e.Session.DeviceName, e.Session.Platform, Current = e.Session == session },
        }),
    });

    public IResult PortalLink(Session session) => Results.Json(new
    {
        Url = $"https://account.cydano.example/portal/{session.Id}",
        FamilyUrl = _accounts[session.Email].Product?.Plan.PlanType == "family" ? $"https://account.cydano.example/family/{session.Id}" : null,
    });

    public IResult EnsureProfile(Session session, string code)
    {
        if (Usable(session, code) is { } refused) return refused;
        StubLocation location = StubCatalog.FindLocation(code)!;
        bool created = !_profiles.ContainsKey((session.DeviceId, code));
        if (created)
        {
            int n = _profiles.Count + 2;
            _profiles[(session.DeviceId, code)] = new Profile($"10.64.{n / 250}.{n % 250 + 2}/32");
            _accounts[session.Email].Record("VPN profile created", $"{location.Name} is ready on {session.DeviceName ?? session.Platform}", "device", "vpn_profile_created", session);
        }

        return Results.Json(new { Ok = true, Location = code, Created = created });
    }

    /// <summary>
    /// Each download carries a fresh client private key and moves the device's session to that
    /// location.
    /// </summary>
    public IResult Configuration(Session session, string code)
    {
        if (Usable(session, code) is { } refused) return refused;
        if (!_profiles.TryGetValue((session.DeviceId, code), out Profile? profile)) return Results.Conflict();
        StubLocation location = StubCatalog.FindLocation(code)!;
        string privateKey = KeyPair().PrivateKey;
        if (!_serverPublicKeys.TryGetValue(code, out string? serverPublicKey))
            _serverPublicKeys[code] = serverPublicKey = KeyPair().PublicKey;
        _tunnels[session.DeviceId] = (code, Now);
        _accounts[session.Email].Record("VPN configuration issued", $"New keys for {location.Name}", "location", "vpn_config_issued", session);
        return Results.Text(
            $"""
            [Interface]
            PrivateKey = {privateKey}
            Address = {profile.Address}
            DNS = 10.64.0.1

            [Peer]
            PublicKey = {serverPublicKey}
            AllowedIPs = 0.0.0.0/0, ::/0
            Endpoint = {location.EndpointIp}:51820
            PersistentKeepalive = 25

            """,
            "text/plain");
    }

    public IResult Live(Session session, string code)
    {
        if (StubCatalog.FindLocation(code) is not { } location) return Results.NotFound();
        DateTimeOffset now = Now;
        DateTimeOffset? since = !HoldLiveStatus && _tunnels.TryGetValue(session.DeviceId, out var tunnel) && tunnel.Location == code ? tunnel.Since : null;
        long seconds = since is null ? 0 : (long)(now - since.Value).TotalSeconds;
        long rx = since is null ? 0 : 4_096 + seconds * 48_000, tx = since is null ? 0 : 1_024 + seconds * 12_000;
        return Results.Json(new
        {
            Version = 1,
            GeneratedAt = now.ToUnixTimeSeconds(),
            session.DeviceId,
            Location = code,
            State = since is null ? "disconnected" : "connected",
            Connected = since is not null,
            Protected = since is not null,
            PublicIp = since is null ? null : location.PublicIp,
            PublicIpAvailable = since is not null,
            PublicIpSource = "gateway",
            RxBytes = rx,
            TxBytes = tx,
            Rx = $"{rx / 1024.0:0.0} KB",
            Tx = $"{tx / 1024.0:0.0} KB",
            LastSeen = since is null ? "" : now.ToString("O"),
            EndpointAvailable = location.Available,
            ProfileAvailable = _profiles.ContainsKey((session.DeviceId, code)),
            DataSource = "gateway",
            SessionStartedAt = since?.ToUnixTimeSeconds(),
            SessionSeconds = since is null ? (long?)null : seconds,
        });
    }

    /// <summary>An account without a paid plan is refused (403) before the location is looked at.</summary>
    private IResult? Usable(Session session, string code)
        => _accounts[session.Email].Product is null ? Results.StatusCode(StatusCodes.Status403Forbidden)
            : StubCatalog.FindLocation(code) is { Available: true } ? null : Results.NotFound();

    private IResult State(Registration r, bool reused) => Results.Json(new
    {
        Ok = true,
        RegistrationId = r.Id,
        r.Email,
        r.Product.ProductId,
        r.Status,
        CreatedAt = r.CreatedAt.ToUnixTimeSeconds(),
        ExpiresAt = r.ExpiresAt.ToUnixTimeSeconds(),
        CheckoutReady = r.Status == "checkout_created",
        r.CheckoutSessionId,
        CheckoutUrl = r.CheckoutSessionId is null ? null : $"https://checkout.cydano.example/pay/{r.CheckoutSessionId}",
        CompletedAt = r.CompletedAt?.ToUnixTimeSeconds() ?? 0,
        Reused = reused,
        NextAction = r.Status switch
        {
            "payment_pending" => "create_checkout",
            "checkout_created" => "complete_checkout",
            "completed" => "sign_in",
            _ => "start_over",
        },
        AuthStartPath = r.Status == "completed" ? AuthStartPath : null,
    });

    private Account AccountFor(string email)
    {
        if (!_accounts.TryGetValue(email, out Account? account)) _accounts[email] = account = new Account(email);
        return account;
    }

    private void Issue(Session session)
    {
        session.AccessToken = Token();
        session.RefreshToken = Token();
        session.AccessExpiresAt = Now + AccessTokenLifetime;
        session.RefreshExpiresAt = Now + RefreshTokenLifetime;
    }

    private static (string PrivateKey, string PublicKey) KeyPair()
    {
        X25519PrivateKeyParameters privateKey = new(RandomNumberGenerator.GetBytes(32));
        return (Convert.ToBase64String(privateKey.GetEncoded()), Convert.ToBase64String(privateKey.GeneratePublicKey().GetEncoded()));
    }

    private static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    private static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string? Normalize(string? email)
        => email?.Trim().ToLowerInvariant() is { } value && value.IndexOf('@') > 0 && value.IndexOf('@') < value.Length - 1 ? value : null;

    private sealed class Account(string email)
    {
        public string Email { get; } = email;
        public StubProduct? Product { get; set; }
        public List<ActivityEvent> Events { get; } = [];

        public void Record(string title, string message, string category, string eventType, Session? session)
            => Events.Add(new ActivityEvent(title, message, category, eventType, Now, session));
    }

    private sealed record ActivityEvent(string Title, string Message, string Category, string EventType, DateTimeOffset At, Session? Session);

    private sealed class Registration(string id, string email, StubProduct product, DateTimeOffset createdAt)
    {
        public string Id { get; } = id;
        public string Email { get; } = email;
        public StubProduct Product { get; } = product;
        public DateTimeOffset CreatedAt { get; } = createdAt;
        public DateTimeOffset ExpiresAt { get; } = createdAt + RegistrationLifetime;
        public string? CheckoutSessionId { get; set; }
        public DateTimeOffset? CompletedAt { get; set; }

        public string Status => CompletedAt is not null ? "completed"
            : ExpiresAt <= Now ? "expired"
            : CheckoutSessionId is not null ? "checkout_created"
            : "payment_pending";
    }

    private sealed record Challenge(string Id, string PollToken, string LinkToken, string Email, string DeviceId, string? DeviceName, string? Platform, DateTimeOffset ExpiresAt)
    {
        public bool Approved { get; set; }
    }

    private sealed record Profile(string Address);
}

internal sealed class Session(string id, string email, string deviceId, string? deviceName, string? platform)
{
    public string Id { get; } = id;
    public string Email { get; } = email;
    public string DeviceId { get; } = deviceId;
    public string? DeviceName { get; } = deviceName;
    public string? Platform { get; } = platform;
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset AccessExpiresAt { get; set; }
    public DateTimeOffset RefreshExpiresAt { get; set; }
}

internal sealed record EmailBody(string? Email);

internal sealed record PrepareBody(string? Email, string? ProductId);

internal sealed record CheckoutBody(string? RegistrationId, string? DeviceId, string? DeviceName, string? Platform, string? AppVersion);

internal sealed record StartBody(string? Email, string? DeviceId, string? Platform, string? DeviceName, string? AppVersion, string? ReviewAccessCode);

internal sealed record PollBody(string? ChallengeId, string? PollToken);

internal sealed record RefreshBody(string? RefreshToken);
