/*
 * Wraps a JSON account API covering password login and registration, device-code sign-in, token
 * refresh, profile, hourly tariff, balance, payment top-up, connection tickets and logout. Most
 * calls go through Request, which builds the message in CreateRequest, sends it on one shared
 * HttpClient, fails on any non-2xx status and returns a JsonDocument that the caller disposes
 * after reading. Sessions are created with Refresh as their token-renewal callback. Malformed
 * bodies surface as JsonException, or as exceptions from GetProperty and GetString when a field is
 * missing or has the wrong kind.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Syratix;
internal sealed record HourlyTariff(bool Enabled, bool Available, long? Rate, long? Seconds,
    IReadOnlyList<TariffServer> Servers, long WelcomeBonusKopeks)
{
    /// <summary>
    /// A status with "metered" false yields a disabled, unavailable tariff that carries only the
    /// bonus. Otherwise the tariff is available only when the nested rate and subscription id are
    /// positive and its "available" flag is JSON true. Servers come from the "servers" array, or
    /// from a single "server" object when the array gives none.
    /// </summary>
    internal static HourlyTariff Parse(JsonElement status)
    {
        // The bonus is read before the metered check so that even a disabled tariff reports it. A
        // missing, negative or fractional value becomes 0.
        long bonus = ReadNumber(status, "welcome_bonus_kopeks") ?? 0L;
        // GetProperty throws if "metered" is absent, and GetBoolean throws if it is not a boolean.
        if (!status.GetProperty("metered").GetBoolean())
            return new(false, false, null, null, [], bonus);
        // A default JsonElement has kind Undefined, so ReadNumber returns null for every tariff
        // field when "tariff" is missing.
        var tariff = status.TryGetProperty("tariff", out var value) ? value : default;
        var rate = ReadNumber(tariff, "kopeks_per_hour");
        // The rate test runs first, so TryGetProperty is reached only when tariff is an object; it
        // would throw on any other kind.
        bool available = rate is > 0 && ReadNumber(tariff, "subscription_id") is > 0 &&
                         tariff.TryGetProperty("available", out var state) &&
                         state.ValueKind == JsonValueKind.True;
        var servers = new List<TariffServer>();
        if (status.TryGetProperty("servers", out var rows) && rows.ValueKind == JsonValueKind.Array)
            foreach (var row in rows.EnumerateArray()) AddServer(row, servers);
        if (servers.Count == 0 && status.TryGetProperty("server", out var one)) AddServer(one, servers);
        return new(true, available, rate is > 0 ? rate : null, ReadNumber(status, "available_seconds"),
            servers, bonus);
    }

    /// <summary>
    /// Returns null for a non-object element, a missing key, a non-number, a value that does not
    /// fit Int64 or has a fraction (1.5), and a negative one (-3). 0 is returned as 0.
    /// </summary>
    private static long? ReadNumber(JsonElement element, string key)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) &&
           value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long result) && result >= 0
               ? result : null;

    /// <summary>
    /// Silently skips any entry without non-blank string id and name, a string host that
    /// Uri.CheckHostName recognises, and a port from 1 to 65535. For example, port 0 or 70000 drops
    /// the entry. A repeated id keeps the first entry.
    /// </summary>
    private static void AddServer(JsonElement element, List<TariffServer> servers)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String ||
            !element.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(id.GetString()) || string.IsNullOrWhiteSpace(name.GetString()) ||
            !element.TryGetProperty("host", out var host) || host.ValueKind != JsonValueKind.String ||
            Uri.CheckHostName(host.GetString()) == UriHostNameType.Unknown ||
            ReadNumber(element, "port") is not (>= 1 and <= 65535) ||
            servers.Any(server => server.Id == id.GetString())) return;
        string? country = element.TryGetProperty("country_code", out var value) &&
            value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // GetInt32 cannot fail here because the port was already checked to lie in 1..65535.
        servers.Add(new(id.GetString()!, name.GetString()!, host.GetString()!,
            element.GetProperty("port").GetInt32(), country));
    }
}

/// <summary>HTTP client for the native cabinet API with one-time refresh tokens.</summary>
internal sealed class Cabinet
{
    /// <summary>
    /// Read once when the type initialises; changing the environment variable afterwards has no
    /// effect.
    /// </summary>
    private static readonly string Origin =
        Environment.GetEnvironmentVariable("CABINET_ORIGIN") ?? "https://cabinet.syratix.info";

    /// <summary>
    /// With redirects off, a 3xx reply reaches EnsureSuccessStatusCode and throws. With cookies
    /// off, the handler sends the hand-built Cookie header from CreateRequest unchanged.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false, UseCookies = false
    })
    {
        // The trailing slash makes relative paths such as "auth/refresh" append to the base.
        // Without it, the last segment would be replaced. Paths must not start with "/".
        BaseAddress = new(Origin + "/api/cabinet/"),
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>Authenticates with the cabinet's email/password endpoint.</summary>
    internal static async Task<CabinetSession> Login(string email, string password)
    {
        using var json = await Request(HttpMethod.Post, "native/account/login",
            new { email, password });
        return new(ReadTokens(json.RootElement), Refresh);
    }

    /// <summary>Resumes a session from a stored refresh token.</summary>
    internal static CabinetSession Resume(string refreshToken)
        => new(new(null, refreshToken), Refresh);

    /// <summary>
    /// Passed as a delegate to every session built here. The caller must keep the refresh token
    /// from the returned pair in place of the one it sent.
    /// </summary>
    private static async Task<CabinetTokens> Refresh(string refreshToken)
    {
        // The web cabinet's login and refresh endpoints return the same token pair.
        using var json = await Request(HttpMethod.Post, "auth/refresh", new { refresh_token = refreshToken });
        return ReadTokens(json.RootElement);
    }

    /// <summary>
    /// A missing property throws KeyNotFoundException. A JSON null or a blank token becomes
    /// JsonException.
    /// </summary>
    private static CabinetTokens ReadTokens(JsonElement session)
    {
        string? access = session.GetProperty("access_token").GetString();
        string? refresh = session.GetProperty("refresh_token").GetString();
        if (string.IsNullOrWhiteSpace(access) || string.IsNullOrWhiteSpace(refresh))
            throw new JsonException();
        return new(access, refresh);
    }

    /// <summary>
    /// Only an explicit "required": false means no consent is needed. A missing or true flag
    /// requires a non-empty "documents" array of non-blank strings.
    /// </summary>
    internal static async Task<string[]> GetConsent()
    {
        using var json = await Request(HttpMethod.Get, "info/legal-consent");
        var root = json.RootElement;
        if (root.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.False)
            return [];
        string[] documents = [.. root.GetProperty("documents").EnumerateArray()
            .Select(item => item.GetString()!)];
        if (documents.Length == 0 || documents.Any(string.IsNullOrWhiteSpace))
            throw new JsonException();
        return documents;
    }

    /// <summary>
    /// Returns true only when "verification_email_sent" is JSON true. A missing or non-boolean
    /// field gives false.
    /// </summary>
    internal static async Task<bool> Register(string email, string password, string[] accepted)
    {
        using var json = await Request(HttpMethod.Post, "native/account/register-password",
            new
            {
                email,
                password,
                source = "ru",
                pending_account = "code",
                accepted_document_slugs = accepted
            });
        return json.RootElement.TryGetProperty("verification_email_sent", out var sent) &&
               sent.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// emailVerified stays null unless the field is a real boolean, so "unknown" can be told apart
    /// from false.
    /// </summary>
    internal static async Task<CabinetProfile> ReadProfile(string accessToken)
    {
        using var json = await Request(HttpMethod.Get, "auth/me", token: accessToken);
        var root = json.RootElement;
        // Native cabinet sessions use the short account number, not the internal id.
        string? number = PublicNumber(root, "account_number") ?? PublicNumber(root, "username");
        string? email = root.TryGetProperty("email", out var value) &&
            value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        bool? emailVerified = root.TryGetProperty("email_verified", out var verified) &&
            (verified.ValueKind is JsonValueKind.True or JsonValueKind.False)
            ? verified.GetBoolean() : null;
        return new(number, email, emailVerified);
    }

    internal static async Task<string?> ReadAccountNumber(string accessToken)
    {
        using var json = await Request(HttpMethod.Get, "native/account/number", token: accessToken);
        return PublicNumber(json.RootElement, "account_number");
    }

    /// <summary>
    /// Accepts exactly six ASCII digits given either as a string or as a bare number. 123456 and
    /// "012345" pass, while 12345 (five digits) and 1.5e5 (raw text kept as written) give null.
    /// </summary>
    private static string? PublicNumber(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var item)) return null;
        string? value = item.ValueKind == JsonValueKind.String ? item.GetString() :
            item.ValueKind == JsonValueKind.Number ? item.GetRawText() : null;
        return value is { Length: 6 } && value.All(char.IsAsciiDigit) ? value : null;
    }

    /// <summary>
    /// The display code must be eight digits, the ticket and poll secret non-empty, and the
    /// lifetime 1 to 600 seconds. The empty object payload makes this a POST with a "{}" body and
    /// the CSRF headers.
    /// </summary>
    internal static async Task<SignInCode> RequestSignInCode(CancellationToken token)
    {
        using var json = await Request(HttpMethod.Post, "native/code/request", new { },
            cancellationToken: token);
        var root = json.RootElement;
        string? display = root.GetProperty("display_code").GetString();
        // GetString may still return null despite the null-forgiving operator. The IsNullOrEmpty
        // checks below reject that case.
        string ticket = root.GetProperty("ticket").GetString()!;
        string secret = root.GetProperty("poll_secret").GetString()!;
        int expires = root.GetProperty("expires_in").GetInt32();
        if (display?.Length != 8 || !display.All(char.IsAsciiDigit) || string.IsNullOrEmpty(ticket) ||
            string.IsNullOrEmpty(secret) || expires is < 1 or > 600)
            throw new JsonException("Некорректный код входа.");
        return new(ticket, secret, display, expires);
    }

    /// <summary>
    /// Returns null while the status is "pending", so the caller polls again with the same ticket
    /// and secret. "ready" builds a session from the nested "auth" tokens.
    /// </summary>
    internal static async Task<CabinetSession?> PollSignInCode(SignInCode code, CancellationToken token)
    {
        using var json = await Request(HttpMethod.Post, "native/code/poll",
            new { ticket = code.Ticket, poll_secret = code.Secret }, cancellationToken: token);
        return json.RootElement.GetProperty("status").GetString() switch
        {
            "pending" => null,
            "ready" => new(ReadTokens(json.RootElement.GetProperty("auth")), Refresh),
            _ => throw new JsonException("Некорректный статус входа.")
        };
    }

    /// <summary>
    /// A null code sends a new email code, and any other value verifies it. Only the status
    /// matters, but Request still parses the body, so a non-JSON reply throws.
    /// </summary>
    internal static async Task EmailCode(string token, string? code)
    {
        using var json = code is null
            ? await Request(HttpMethod.Post, "native/account/email-code/send", new { }, token)
            : await Request(HttpMethod.Post, "native/account/email-code/verify", new { code }, token);
    }

    internal static async Task<HourlyTariff> ReadTariff(string accessToken)
    {
        using var json = await Request(HttpMethod.Get, "native/metered/status", token: accessToken);
        return HourlyTariff.Parse(json.RootElement);
    }

    /// <summary>
    /// GetInt64 throws when the balance is missing, fractional or not a number.
    /// </summary>
    internal static async Task<long> ReadBalance(string accessToken)
    {
        using var json = await Request(HttpMethod.Get, "balance", token: accessToken);
        return json.RootElement.GetProperty("balance_kopeks").GetInt64();
    }

    /// <summary>
    /// The root must be an array. Entries whose "is_available" is JSON false are dropped, and any
    /// other value or its absence keeps them. A missing id or name in any entry or option fails the
    /// whole call. Non-numeric limits default to 0 and long.MaxValue.
    /// </summary>
    internal static async Task<PaymentMethod[]> PaymentMethods(string accessToken)
    {
        using var json = await Request(HttpMethod.Get, "balance/payment-methods", token: accessToken);
        // After mapping, methods with a negative minimum or with a maximum below the minimum are
        // dropped. For example, min 10000 and max 5000 is discarded.
        return [.. json.RootElement.EnumerateArray().Where(item =>
            !item.TryGetProperty("is_available", out var available) ||
            available.ValueKind != JsonValueKind.False)
            .Select(item => new PaymentMethod(
                Required(item, "id"), Required(item, "name"),
                item.TryGetProperty("min_amount_kopeks", out var min) && min.ValueKind == JsonValueKind.Number
                    ? min.GetInt64() : 0,
                item.TryGetProperty("max_amount_kopeks", out var max) && max.ValueKind == JsonValueKind.Number
                    ? max.GetInt64() : long.MaxValue,
                item.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Array
                    ? options.EnumerateArray().Select(option => new PaymentOption(
                        Required(option, "id"), Required(option, "name"))).ToArray()
                    : []))
            .Where(method => method.Minimum >= 0 && method.Maximum >= method.Minimum)];
    }

    internal static async Task<Uri> CreateTopup(string token, long amount, PaymentMethod method,
        PaymentOption? option)
    {
        // A dictionary is used so that "payment_option" can be left out entirely when no option is
        // chosen. The amount is sent without checking it against the method's limits.
        var payload = new Dictionary<string, object>
        {
            ["amount_kopeks"] = amount,
            ["payment_method"] = method.Id,
            ["language"] = "ru"
        };
        if (option is not null) payload["payment_option"] = option.Id;
        using var json = await Request(HttpMethod.Post, "balance/topup", payload, token);
        // Only an absolute https URL with a host and no user info is returned.
        if (!Uri.TryCreate(json.RootElement.GetProperty("payment_url").GetString(), UriKind.Absolute, out var url) ||
            url.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(url.UserInfo) || string.IsNullOrEmpty(url.Host))
            throw new JsonException("Payment provider returned an invalid URL.");
        return url;
    }

    internal static async Task<MeteredTicket> GetTicket(string accessToken, string serverId)
    {
        using var json = await Request(HttpMethod.Post, "native/metered/ticket",
            new { server_id = serverId }, accessToken);
        return MeteredTicket.Parse(json.RootElement);
    }

    /// <summary>
    /// A missing key throws KeyNotFoundException, and an empty string or null throws JsonException.
    /// Whitespace such as " " passes.
    /// </summary>
    internal static string Required(JsonElement item, string key)
    {
        string? value = item.GetProperty(key).GetString();
        return value is { Length: > 0 } ? value : throw new JsonException();
    }

    /// <summary>
    /// Sent directly rather than through Request because the reply body is not parsed, and without
    /// a bearer token.
    /// </summary>
    internal static async Task Logout(string refreshToken)
    {
        // The web cabinet API rejects POST requests without this same-origin CSRF guard.
        using var request = CreateRequest(HttpMethod.Post, "auth/logout", new { refresh_token = refreshToken }, null);
        using var response = await Client.SendAsync(request);
        // Any non-2xx status throws, so a failed logout is reported to the caller.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Request and response are disposed here, but the returned document is owned by the caller.
    /// The 20-second client timeout surfaces as a TaskCanceledException.
    /// </summary>
    private static async Task<JsonDocument> Request(HttpMethod method, string path, object? payload = null,
        string? token = null, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(method, path, payload, token);
        using var response = await Client.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Requests without a payload, such as the GETs, carry no CSRF headers. For that reason, POSTs
    /// with nothing to send pass an empty object instead of null.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, string path, object? payload,
        string? token)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.UserAgent.ParseAdd("SYRATIX-Windows/0.2");
        if (token is not null)
            request.Headers.Authorization = new("Bearer", token);
        if (payload is not null)
        {
            // The cabinet validates its double-submit CSRF pair before JSON parsing.
            string csrf = Guid.NewGuid().ToString("N");
            request.Headers.Add("X-CSRF-Token", csrf);
            request.Headers.Add("Cookie", $"csrf_token={csrf}");
            request.Headers.Add("Origin", Origin);
            request.Content = JsonContent.Create(payload);
        }
        return request;
    }
}
