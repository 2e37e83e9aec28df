using System.Text.Json.Serialization;

namespace Syratix;

internal sealed record TariffServer(
    string Id,
    string Name,
    string Host,
    int Port,
    string? CountryCode = null);

/// <summary>
/// Compared by value in CabinetSession to tell whether another caller already replaced these
/// tokens.
/// </summary>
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
