/*
 * Runs the client once from start to end against the cabinet. It fetches the consent documents and
 * registers with all of them, then signs in. It prints the profile, the balance and the hourly
 * tariff with its servers, and asks for a ticket for the first server. It then picks a tunnel
 * network and counts the routes that bypass that server's address, and logs out. Each authorized
 * read goes through session.Authorized, which hands the session's access token to the read.
 */
using System.Net;
using Syratix;

// Plays the rest of the client: one pass through the account, tunnel and cabinet jobs against the
// cabinet named by CABINET_ORIGIN. Usage: dotnet run --project example -- <e-mail> <password>
string email = args[0], password = args[1];

string[] documents = await Cabinet.GetConsent();
Console.WriteLine($"Документы к принятию: {string.Join(", ", documents)}");
// Passing the consent list unchanged accepts every document the cabinet asked for; leaving one out
// makes registration fail.
bool mailed = await Cabinet.Register(email, password, documents);
Console.WriteLine($"Регистрация: письмо с кодом {(mailed ? "отправлено" : "не отправлено")}");

CabinetSession session = await Cabinet.Login(email, password);
Console.WriteLine("Вход выполнен.");
CabinetProfile profile = await session.Authorized(Cabinet.ReadProfile);
Console.WriteLine($"Номер счёта: {profile.Number}, e-mail {profile.Email} " +
    (profile.EmailVerified == true ? "подтверждён" : "не подтверждён"));
Console.WriteLine($"Баланс: {await session.Authorized(Cabinet.ReadBalance)} коп.");

HourlyTariff tariff = await session.Authorized(Cabinet.ReadTariff);
Console.WriteLine($"Почасовой тариф: {tariff.Rate} коп./ч, доступен: {(tariff.Available ? "да" : "нет")}, " +
    $"баланса хватит на {tariff.Seconds} с");
foreach (TariffServer server in tariff.Servers)
    Console.WriteLine($"  {server.Id}: {server.Name} ({server.CountryCode}), {server.Host}:{server.Port}");

// Servers[0] throws when the tariff lists no servers; this one server serves both the ticket and
// the route count.
TariffServer first = tariff.Servers[0];
MeteredTicket ticket = await session.Authorized(token => Cabinet.GetTicket(token, first.Id));
Console.WriteLine($"Билет на сервер {first.Name} получен, действует {ticket.Seconds} с");

TunnelNetwork network = TunnelNetwork.Select();
Console.WriteLine($"Адрес туннеля: {network.Address}, внешний интерфейс: {network.OutboundInterface}");
// Only the first resolved address is cut out of the routes; an IPv6 address cuts out nothing, so
// the count is then four.
IPAddress peer = (await Dns.GetHostAddressesAsync(first.Host))[0];
Console.WriteLine($"Маршрутов в обход {peer}: {TunnelNetwork.RoutesWithoutControlPeer(peer).Length}");

// Logout spends the refresh token, so the session is unusable after this line.
await Cabinet.Logout(session.RefreshToken);
Console.WriteLine("Выход выполнен.");
