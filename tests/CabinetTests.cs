/*
 * Exercises Cabinet and CabinetSession against a CabinetStandIn running in this process, and the
 * HourlyTariff and MeteredTicket parsers on hand-written JSON. IClassFixture creates one StandIn
 * for the whole class, so all tests share its accounts and its Mailbox. Each test therefore signs
 * up a fresh address through SignedIn, and MailedCode picks codes out of the shared mail by
 * address. Failing calls are checked through Status, which reads the HTTP status from the thrown
 * HttpRequestException.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;

namespace Syratix.Tests;

/// <summary>Starts the cabinet stand-in on a free loopback port and points Cabinet at it.</summary>
public sealed class StandIn : IAsyncLifetime
{
    /// <summary>
    /// Collects every line the server mails; it is wrapped in TextWriter.Synchronized below because
    /// request handlers may write from several threads at once.
    /// </summary>
    internal readonly StringWriter Mailbox = new();
    internal CabinetStandIn Server = null!;
    internal string Origin = "";
    WebApplication app = null!;

    public async Task InitializeAsync()
    {
        Server = new(TextWriter.Synchronized(Mailbox));
        // Port 0 lets the system pick a free port, and the bound URL is known only after
        // StartAsync, so Origin is read from app.Urls afterwards.
        app = Server.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        Origin = app.Urls.Single();
        Environment.SetEnvironmentVariable("CABINET_ORIGIN", Origin);
    }

    public async Task DisposeAsync() => await app.DisposeAsync();
}

public sealed class CabinetTests(StandIn standIn) : IClassFixture<StandIn>
{
    const string Password = "пароль-1";

    /// <summary>
    /// The call must throw HttpRequestException or the assertion fails; the result is that
    /// exception's StatusCode, which can be null.
    /// </summary>
    static async Task<HttpStatusCode?> Status(Func<Task> call) =>
        (await Assert.ThrowsAsync<HttpRequestException>(call)).StatusCode;

    async Task<(string Email, CabinetSession Session)> SignedIn()
    {
        // A new GUID per call keeps addresses unique, since the server answers 409 for an address
        // it already has, ignoring case.
        string email = $"user{Guid.NewGuid():N}@example.com";
        Assert.True(await Cabinet.Register(email, Password, await Cabinet.GetConsent()));
        return (email, await Cabinet.Login(email, Password));
    }

    /// <summary>
    /// The e-mail is escaped because its dots are regex metacharacters. [^1] takes the newest
    /// match, since registering and each resend mail a new code and the server keeps only the
    /// latest. It throws when the address has no mail.
    /// </summary>
    string MailedCode(string email) =>
        Regex.Matches(standIn.Mailbox.ToString(), $@"{Regex.Escape(email)}: код подтверждения (\d{{6}})")[^1].Groups[1].Value;

    [Fact]
    public async Task ConsentListsTheDocuments()
    {
        Assert.Equal(["terms-of-service", "privacy-policy"], await Cabinet.GetConsent());
    }

    [Fact]
    public async Task RegisterNeedsEveryDocumentAndLoginTheRightPassword()
    {
        var (email, session) = await SignedIn();
        string[] documents = await Cabinet.GetConsent();
        // Only the first slug is accepted, so the server's check that every required document is
        // present answers 400; the other prefix makes a fresh address, so a conflict cannot be the
        // cause.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(() => Cabinet.Register("other" + email, Password, documents[..1])));
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(() => Cabinet.Login(email, "не тот")));
        Assert.False(string.IsNullOrEmpty(session.RefreshToken));
    }

    [Fact]
    public async Task ProfileAndAccountNumber()
    {
        var (email, session) = await SignedIn();
        var profile = await session.Authorized(Cabinet.ReadProfile);
        // The server draws account numbers from 100000 to 999999, so they always have six digits.
        Assert.Matches("^[0-9]{6}$", profile.Number);
        Assert.Equal(email, profile.Email);
        Assert.False(profile.EmailVerified);
        Assert.Equal(profile.Number, await session.Authorized(Cabinet.ReadAccountNumber));
    }

    [Fact]
    public async Task EmailCodeVerifiesOnlyTheMailedCode()
    {
        var (email, session) = await SignedIn();
        await session.Authorized(token => Cabinet.EmailCode(token, null));
        string code = MailedCode(email);
        Assert.Equal(HttpStatusCode.BadRequest, await Status(() =>
            session.Authorized(token => Cabinet.EmailCode(token, code == "000000" ? "000001" : "000000"))));
        await session.Authorized(token => Cabinet.EmailCode(token, code));
        Assert.True((await session.Authorized(Cabinet.ReadProfile)).EmailVerified);
    }

    [Fact]
    public async Task SignInCodeIsPendingUntilConfirmed()
    {
        var (_, session) = await SignedIn();
        var code = await Cabinet.RequestSignInCode(CancellationToken.None);
        // Until someone confirms the display code, the server answers pending, which
        // PollSignInCode gives as null.
        Assert.Null(await Cabinet.PollSignInCode(code, CancellationToken.None));

        using HttpClient client = new();
        using HttpRequestMessage confirm = new(HttpMethod.Post, standIn.Origin + "/api/cabinet/native/code/confirm")
        {
            Content = JsonContent.Create(new { display_code = code.Digits })
        };
        // The server's middleware answers 403 to any POST unless X-CSRF-Token equals the
        // csrf_token cookie and Origin equals its own scheme and host, so this request carries all
        // three.
        confirm.Headers.Add("X-CSRF-Token", "csrf");
        confirm.Headers.Add("Cookie", "csrf_token=csrf");
        confirm.Headers.Add("Origin", standIn.Origin);
        await session.Authorized(async token =>
        {
            // Confirming binds the display code to this session's account, so the poll below gets
            // a new token pair for that same account.
            confirm.Headers.Authorization = new("Bearer", token);
            (await client.SendAsync(confirm)).EnsureSuccessStatusCode();
        });

        var signedIn = await Cabinet.PollSignInCode(code, CancellationToken.None);
        Assert.NotNull(signedIn);
        Assert.Equal(await session.Authorized(Cabinet.ReadAccountNumber), await signedIn.Authorized(Cabinet.ReadAccountNumber));
    }

    [Fact]
    public async Task ResumedSessionRefreshesOnceForConcurrentCalls()
    {
        var (_, login) = await SignedIn();
        string spent = login.RefreshToken;
        // A session resumed from a refresh token alone has to refresh before its first call, and
        // the server removes a refresh token once it is used.
        var session = Cabinet.Resume(spent);
        int refreshed = 0;
        session.TokensRefreshed += () => Interlocked.Increment(ref refreshed);
        // The first call reads its tokens, then waits while the second refreshes them.
        TaskCompletionSource later = new();
        var first = session.Authorized(async token =>
        {
            await later.Task;
            return await Cabinet.ReadBalance(token);
        });
        // Both calls start together; a second refresh with the already spent token would get 401,
        // so they only pass if they share one refresh.
        await Task.WhenAll(session.Authorized(Cabinet.ReadBalance), session.Authorized(Cabinet.ReadBalance));
        later.SetResult();
        await first;
        Assert.Equal(1, refreshed);
        Assert.NotEqual(spent, session.RefreshToken);
        // The spent token was removed by the server, so resuming it again fails with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(() => Cabinet.Resume(spent).Authorized(Cabinet.ReadBalance)));
    }

    [Fact]
    public async Task LogoutExpiresTheSession()
    {
        var (_, session) = await SignedIn();
        await Cabinet.Logout(session.RefreshToken);
        // After logout the server marks the session ended and answers 403 to its access token, and
        // its refresh token is gone; the session reports this as CabinetSessionExpiredException.
        await Assert.ThrowsAsync<CabinetSessionExpiredException>(() => session.Authorized(Cabinet.ReadBalance));
    }

    [Fact]
    public async Task TariffBalanceAndTicket()
    {
        var (email, session) = await SignedIn();
        long balance = await session.Authorized(Cabinet.ReadBalance);
        var tariff = await session.Authorized(Cabinet.ReadTariff);
        Assert.True(balance > 0);
        Assert.True(tariff is { Enabled: true, Available: true, Rate: > 0 });
        Assert.Equal(balance, tariff.WelcomeBonusKopeks);
        // A new account holds only the server's 10000-kopek bonus; at 500 kopeks per hour that
        // gives 10000 * 3600 / 500 = 72000 seconds.
        Assert.Equal(balance * 3600 / tariff.Rate, tariff.Seconds);
        Assert.Equal(2, tariff.Servers.Count);

        var ticket = await session.Authorized(token => Cabinet.GetTicket(token, tariff.Servers[0].Id));
        Assert.False(string.IsNullOrEmpty(ticket.Ticket));
        // The server sets the ticket's expiry to the same available seconds.
        Assert.Equal(tariff.Seconds, ticket.Seconds);

        // With a zero balance the server marks the tariff unavailable (it needs a balance above 0)
        // and answers 402 to a ticket request.
        standIn.Server.SetBalance(email, 0);
        Assert.False((await session.Authorized(Cabinet.ReadTariff)).Available);
        Assert.Equal(HttpStatusCode.PaymentRequired, await Status(() =>
            session.Authorized(token => Cabinet.GetTicket(token, tariff.Servers[0].Id))));
    }

    [Fact]
    public async Task TopupStaysWithinTheMethodsLimits()
    {
        var (_, session) = await SignedIn();
        long balance = await session.Authorized(Cabinet.ReadBalance);
        var methods = await session.Authorized(Cabinet.PaymentMethods);
        // The server lists three methods, and crypto is marked unavailable, so only the other two
        // are expected.
        Assert.Equal(["card", "sbp"], methods.Select(method => method.Id));

        var method = methods[1];
        // methods[1] is sbp, limited to 1000..5000000 kopeks; 5000001 is refused with 400, while
        // the minimum below succeeds.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(() =>
            session.Authorized(token => Cabinet.CreateTopup(token, method.Maximum + 1, method, method.Options[0]))));
        var url = await session.Authorized(token => Cabinet.CreateTopup(token, method.Minimum, method, method.Options[0]));
        Assert.Equal(Uri.UriSchemeHttps, url.Scheme);
        // A top-up only returns a payment URL, and the server never credits the balance.
        Assert.Equal(balance, await session.Authorized(Cabinet.ReadBalance));
    }

    [Fact]
    public void TariffParseRules()
    {
        static HourlyTariff Parse(string json) => HourlyTariff.Parse(JsonDocument.Parse(json).RootElement);
        const string server = """{"id": "a", "name": "A", "host": "a.example", "port": 443}""";

        var disabled = Parse("""{"metered": false, "welcome_bonus_kopeks": 700}""");
        Assert.Equal((false, false, 700L), (disabled.Enabled, disabled.Available, disabled.WelcomeBonusKopeks));
        var tariff = Parse($$"""
            {"metered": true, "tariff": {"kopeks_per_hour": -5, "subscription_id": 1, "available": true},
             "available_seconds": 1.5, "welcome_bonus_kopeks": -1,
             "servers": [{{server}}, {"id": "a", "name": "B", "host": "b.example", "port": 443},
                         {"id": "c", "name": "C", "host": "c.example", "port": 70000}, 5]}
            """);
        // Despite "available": true, this reply is expected to be unavailable: the rate of -5
        // gives a null Rate, 1.5 seconds give null Seconds, and the bonus of -1 reads as 0.
        Assert.Equal((false, null, null, 0L), (tariff.Available, tariff.Rate, tariff.Seconds, tariff.WelcomeBonusKopeks));
        // Of the four server entries only A remains: the second repeats id a, the third has port
        // 70000, above 65535, and 5 is not an object.
        Assert.Equal("A", Assert.Single(tariff.Servers).Name);
        // When servers holds no usable entry, a single server object is expected to be used
        // instead.
        Assert.Equal("a", Assert.Single(Parse($$"""{"metered": true, "servers": [1], "server": {{server}}}""").Servers).Id);
    }

    [Theory]
    [InlineData("""{"expires_in": 60}""")]
    [InlineData("""{"ticket": "", "expires_in": 60}""")]
    [InlineData("""{"ticket": "t", "expires_in": 0}""")]
    [InlineData("""{"ticket": "t", "expires_in": 1.5}""")]
    public void TicketParseRefusesABadReply(string json)
    {
        // Each reply lacks a usable ticket or a whole positive expiry: no ticket, an empty one, 0
        // seconds or 1.5 seconds.
        Assert.Throws<JsonException>(() => MeteredTicket.Parse(JsonDocument.Parse(json).RootElement));
    }
}
