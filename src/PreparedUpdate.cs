namespace Syratix;

/// <summary>
/// An update that has been prepared in a local folder.
/// </summary>
/// <param name="Id">Identifier of the update.</param>
/// <param name="Directory">Folder with the update files.</param>
/// <param name="InstallerHash">Optional hash of the installer.</param>
internal sealed record PreparedUpdate(string Id, string Directory, string? InstallerHash = null);
