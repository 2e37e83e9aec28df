// Stand-in of the account and billing server: the /api/cabinet/ endpoints that Cabinet calls, with
// all state in memory until it stops. E-mail codes are "mailed" by writing them to its output, and
// a top-up stays unpaid: no payment is made and the balance never changes.
using System.Security.Cryptography;
using System.Text.Json;

await new CabinetStandIn(Console.Out).Build(args).RunAsync();

public sealed class CabinetStandIn(TextWriter mail)
{
    const long WelcomeBonus = 10_000, KopeksPerHour = 500;
    const int CodeSeconds = 300;
    static readonly string[] Documents = ["terms-of-service", "privacy-policy"];
    static readonly Server[] Servers =
    [
        new("nl-1", "Нидерланды", "127.0.0.1", 8443, "NL"),
        new("de-1", "Германия", "localhost", 8443, "DE")
    ];
    static readonly Method[] Methods =
    [
        new("card", "Банковская карта", 10_000, 1_500_000, [], true),
        new("sbp", "СБП", 1_000, 5_000_000, [new("qr", "По QR-коду"), new("bank", "Через приложение банка")], true),
        new("crypto", "Криптовалюта", 50_000, 10_000_000, [], false)
    ];

    readonly object gate = new();
    readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Session> byAccess = [], byRefresh = [];
    readonly Dictionary<string, SignIn> signIns = [];

    public WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        // Every POST carries the double-submit pair and names this server's own origin.
        app.Use(async (context, next) =>
        {
            var request = context.Request;
            string csrf = request.Headers["X-CSRF-Token"].ToString();
            if (HttpMethods.IsPost(request.Method) && (csrf.Length == 0 || request.Cookies["csrf_token"] != csrf ||
                request.Headers.Origin.ToString() != $"{request.Scheme}://{request.Host}"))
                context.Response.StatusCode = 403;
            else
                await next(context);
        });
        var api = app.MapGroup("/api/cabinet");

        api.MapGet("info/legal-consent", () => Results.Json(new { required = true, documents = Documents }));
        api.MapPost("native/account/register-password", (JsonElement body) =>
        {
            string email = Text(body, "email"), password = Text(body, "password");
            string[] accepted = body.TryGetProperty("accepted_document_slugs", out var slugs) &&
                slugs.ValueKind == JsonValueKind.Array ? [.. slugs.EnumerateArray().Select(slug => slug.ToString())] : [];
            if (email.Length == 0 || password.Length == 0 || Documents.Except(accepted).Any())
                return Results.BadRequest();
            lock (gate)
            {
                if (accounts.ContainsKey(email)) return Results.Conflict();
                string number;
                do number = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
                while (accounts.Values.Any(account => account.Number == number));
                Mail(accounts[email] = new(number, email, password));
                return Results.Json(new { verification_email_sent = true });
            }
        });
        api.MapPost("native/account/login", (JsonElement body) =>
        {
            lock (gate)
                return accounts.TryGetValue(Text(body, "email"), out var account) && account.Password == Text(body, "password")
                    ? Results.Json(Pair(new(account))) : Results.StatusCode(401);
        });
        // Refresh tokens are one-time: each is spent by a refresh or by logout.
        api.MapPost("auth/refresh", (JsonElement body) =>
        {
            lock (gate)
                return byRefresh.Remove(Text(body, "refresh_token"), out var session)
                    ? Results.Json(Pair(session)) : Results.StatusCode(401);
        });
        api.MapPost("auth/logout", (JsonElement body) =>
        {
            lock (gate)
            {
                if (!byRefresh.Remove(Text(body, "refresh_token"), out var session)) return Results.StatusCode(401);
                session.Ended = true;
                return Results.Json(new { });
            }
        });
        api.MapGet("auth/me", (HttpRequest request) => Bearer(request, account =>
            Results.Json(new { account_number = account.Number, email = account.Email, email_verified = account.Verified })));
        api.MapGet("native/account/number", (HttpRequest request) => Bearer(request, account =>
            Results.Json(new { account_number = account.Number })));
        api.MapPost("native/account/email-code/send", (HttpRequest request) => Bearer(request, account =>
        {
            Mail(account);
            return Results.Json(new { });
        }));
        api.MapPost("native/account/email-code/verify", (HttpRequest request, JsonElement body) => Bearer(request, account =>
        {
            if (Text(body, "code") != account.Code) return Results.BadRequest();
            account.Verified = true;
            return Results.Json(new { });
        }));

        api.MapPost("native/code/request", () =>
        {
            lock (gate)
            {
                string display;
                do display = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");
                while (signIns.Values.Any(code => code.Display == display));
                string ticket = Token(), secret = Token();
                signIns[ticket] = new(secret, display, DateTime.UtcNow.AddSeconds(CodeSeconds));
                return Results.Json(new { display_code = display, ticket, poll_secret = secret, expires_in = CodeSeconds });
            }
        });
        api.MapPost("native/code/poll", (JsonElement body) =>
        {
            lock (gate)
            {
                string ticket = Text(body, "ticket");
                if (!signIns.TryGetValue(ticket, out var code) || code.Secret != Text(body, "poll_secret"))
                    return Results.NotFound();
                if (code.Expires < DateTime.UtcNow) return Results.Json(new { status = "expired" });
                if (code.Account is null) return Results.Json(new { status = "pending" });
                signIns.Remove(ticket);
                return Results.Json(new { status = "ready", auth = Pair(new(code.Account)) });
            }
        });
        // The web cabinet's side: a signed-in user confirms the code that the app shows.
        api.MapPost("native/code/confirm", (HttpRequest request, JsonElement body) => Bearer(request, account =>
        {
            var code = signIns.Values.FirstOrDefault(code =>
                code.Display == Text(body, "display_code") && code.Expires >= DateTime.UtcNow);
            if (code is null) return Results.NotFound();
            code.Account = account;
            return Results.Json(new { });
        }));

        api.MapGet("native/metered/status", (HttpRequest request) => Bearer(request, account => Results.Json(new
        {
            metered = true,
            welcome_bonus_kopeks = WelcomeBonus,
            tariff = new { kopeks_per_hour = KopeksPerHour, subscription_id = 1, available = account.Balance > 0 },
            available_seconds = Seconds(account),
            servers = Servers
        })));
        api.MapPost("native/metered/ticket", (HttpRequest request, JsonElement body) => Bearer(request, account =>
            !Servers.Any(server => server.Id == Text(body, "server_id")) ? Results.NotFound()
            : account.Balance <= 0 ? Results.StatusCode(402)
            : Results.Json(new { ticket = Token(), expires_in = Seconds(account) })));
        api.MapGet("balance", (HttpRequest request) => Bearer(request, account =>
            Results.Json(new { balance_kopeks = account.Balance })));
        api.MapGet("balance/payment-methods", (HttpRequest request) => Bearer(request, _ => Results.Json(Methods)));
        api.MapPost("balance/topup", (HttpRequest request, JsonElement body) => Bearer(request, _ =>
        {
            var method = Methods.FirstOrDefault(method => method.IsAvailable && method.Id == Text(body, "payment_method"));
            long amount = body.TryGetProperty("amount_kopeks", out var value) && value.ValueKind == JsonValueKind.Number &&
                value.TryGetInt64(out long kopeks) ? kopeks : -1;
            if (method is null || amount < method.MinAmountKopeks || amount > method.MaxAmountKopeks ||
                body.TryGetProperty("payment_option", out var option) && method.Options.All(item => item.Id != option.ToString()))
                return Results.BadRequest();
            return Results.Json(new { payment_url = $"https://{request.Host}/pay/{Token()}" });
        }));
        return app;
    }

    /// <summary>Sets an account's balance; only a test calls it.</summary>
    public void SetBalance(string email, long kopeks)
    {
        lock (gate) accounts[email].Balance = kopeks;
    }

    IResult Bearer(HttpRequest request, Func<Account, IResult> handle)
    {
        string header = request.Headers.Authorization.ToString();
        lock (gate)
        {
            if (!header.StartsWith("Bearer ") || !byAccess.TryGetValue(header["Bearer ".Length..], out var session))
                return Results.StatusCode(401);
            return session.Ended ? Results.StatusCode(403) : handle(session.Account);
        }
    }

    object Pair(Session session)
    {
        string access = Token(), refresh = Token();
        byAccess[access] = session;
        byRefresh[refresh] = session;
        return new { access_token = access, refresh_token = refresh };
    }

    void Mail(Account account)
    {
        account.Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        mail.WriteLine($"Письмо для {account.Email}: код подтверждения {account.Code}");
    }

    static long Seconds(Account account) => Math.Max(0, account.Balance) * 3600 / KopeksPerHour;

    static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    static string Text(JsonElement body, string key) =>
        body.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    sealed record Server(string Id, string Name, string Host, int Port, string CountryCode);

    sealed record Option(string Id, string Name);

    sealed record Method(string Id, string Name, long MinAmountKopeks, long MaxAmountKopeks, Option[] Options,
        bool IsAvailable);

    sealed class Account(string number, string email, string password)
    {
        public string Number { get; } = number;
        public string Email { get; } = email;
        public string Password { get; } = password;
        public bool Verified { get; set; }
        public long Balance { get; set; } = WelcomeBonus;
        public string? Code { get; set; }
    }

    sealed class Session(Account account)
    {
        public Account Account { get; } = account;
        public bool Ended { get; set; }
    }

    sealed record SignIn(string Secret, string Display, DateTime Expires)
    {
        public Account? Account { get; set; }
    }
}
