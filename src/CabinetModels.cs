/*
 * Immutable records carry the cabinet's tokens, profile, sign-in code, payment methods and tariff
 * servers. Only MeteredTicket has logic: it checks the raw JSON reply before building itself.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syratix;

internal sealed record TariffServer(
    string Id,
    string Name,
    string Host,
    int Port,
    string? CountryCode = null);

internal sealed record CabinetTokens(string AccessToken, string RefreshToken);

internal sealed record CabinetProfile(string Number, string? Email, bool? EmailVerified);

internal sealed record SignInCode(string Ticket, string Secret, string Digits, int Seconds);

internal sealed record PaymentOption(string Id, string Name);

internal sealed record PaymentMethod(
    string Id,
    string Name,
    long Minimum,
    long Maximum,
    PaymentOption[] Options);

internal sealed record MeteredTicket(string Ticket, int Seconds)
{
    /// <summary>
    /// Reads the reply of native/metered/ticket: a non-empty ticket and a whole number of seconds
    /// above zero. Anything else throws JsonException.
    /// </summary>
    internal static MeteredTicket Parse(JsonElement root)
    {
        // Example: {"ticket":"a","expires_in":30} gives ("a", 30). An expires_in of 0, 2.5 or one
        // beyond Int32 range throws, because TryGetInt32 fails or the value is below 1.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("ticket", out var ticket) || ticket.ValueKind != JsonValueKind.String ||
            string.IsNullOrEmpty(ticket.GetString()) ||
            !root.TryGetProperty("expires_in", out var expires) || expires.ValueKind != JsonValueKind.Number ||
            !expires.TryGetInt32(out int seconds) || seconds < 1)
            throw new JsonException("Некорректный билет сервера.");
        // The null-forgiving operator is sound here, since the string was already checked to be
        // non-empty.
        return new(ticket.GetString()!, seconds);
    }
}
