using System;

namespace Syratix;

/// <summary>
/// Metadata of an offered update.
/// </summary>
/// <param name="Version">Offered version.</param>
/// <param name="Size">Size in bytes.</param>
/// <param name="Archive">Package with the update archive.</param>
/// <param name="InstallerHeader">Optional installer header.</param>
internal sealed record UpdateOffer(
    Version Version,
    long Size,
    UpdatePackage Archive,
    string? InstallerHeader);
