/*
 * Validates and unpacks an update archive described by a JSON manifest that must be its first zip
 * entry. ReadHeader parses that entry straight from the stream's local header, so the manifest is
 * checked before the rest of the archive is read. Parse turns it into an UpdatePackage whose
 * Fingerprint is the SHA-256 of the manifest bytes. Extract then unpacks the archive file against
 * that description and finishes with VerifyFiles, which re-reads the extracted manifest, hashes
 * each listed file and checks the executable's version.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Syratix;

internal sealed record UpdateFile(long Size, string Sha256);

/// <summary>Проверенное описание обновления.</summary>
internal sealed record UpdatePackage(Version Version, long ArchiveBytes, IReadOnlyDictionary<string, UpdateFile> Files,
    string Fingerprint)
{
    /// <summary>
    /// Every update must list these three files. Allowed adds the optional ones, and any other name
    /// in the manifest is rejected.
    /// </summary>
    static readonly string[] Required = ["SYRATIX.exe", "core/xray.exe", "core/wintun.dll"];
    static readonly HashSet<string> Allowed = new(Required.Concat(["core/LICENSE", "core/LICENSE-Wintun", "core/SOURCE.txt",
        "NATURAL_EARTH.txt", "FLAGS.txt"]), StringComparer.Ordinal);

    internal const string ManifestName = "syratix-update.json";
    const int MaxManifestSize = 8 * 1024;
    const long MaxPackageSize = 512L * 1024 * 1024;
    internal static Version Normalize(Version version) => new(version.Major, version.Minor, Math.Max(0, version.Build));

    /// <summary>
    /// Reads from the stream's current position, which must be the start of the archive.
    /// </summary>
    internal static async Task<UpdatePackage> ReadHeader(Stream archive, CancellationToken token)
    {
        byte[] header = new byte[30];
        await archive.ReadExactlyAsync(header, token);
        ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6));
        uint size = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(18));
        ushort nameSize = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(26));
        ushort extraSize = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(28));
        // Checks the local header signature and rejects the encryption and data-descriptor flag
        // bits. It also requires compression method 0 (stored) and equal compressed and
        // uncompressed sizes, so the bytes after name and extra field are the raw JSON.
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != 0x04034b50 || (flags & 0x0009) != 0
            || BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8)) != 0
            || size == 0 || size > MaxManifestSize || size != BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(22))
            || nameSize != ManifestName.Length || extraSize > 1024)
            throw new InvalidDataException("Неподдерживаемый формат архива обновления.");
        // Name and extra field are read together. Only the name part is compared, so the extra
        // field is simply skipped.
        byte[] name = new byte[nameSize + extraSize];
        await archive.ReadExactlyAsync(name, token);
        if (Encoding.ASCII.GetString(name, 0, nameSize) != ManifestName)
            throw new InvalidDataException("В начале архива отсутствует описание обновления.");
        byte[] data = new byte[checked((int)size)];
        await archive.ReadExactlyAsync(data, token);
        return Parse(data);
    }

    internal static UpdatePackage Parse(byte[] data)
    {
        if (data.Length > MaxManifestSize || data.Length == 0)
            throw new InvalidDataException("Некорректное описание обновления.");
        using JsonDocument document = JsonDocument.Parse(data);
        JsonElement root = document.RootElement;
        if (!Version.TryParse(root.GetProperty("version").GetString(), out Version? version)
            || version.Revision >= 0 || version.Build < 0
            || !long.TryParse(root.GetProperty("archiveBytes").GetString(), out long bytes)
            || bytes <= 0 || bytes > MaxPackageSize)
            throw new InvalidDataException("Некорректная версия или размер обновления.");
        Dictionary<string, UpdateFile> files = new(StringComparer.Ordinal);
        foreach (JsonProperty property in root.GetProperty("files").EnumerateObject()) {
            long fileSize = property.Value.GetProperty("size").GetInt64();
            string? hash = property.Value.GetProperty("sha256").GetString();
            // A hash must be 64 hex digits in either case. TryAdd rejects a name repeated within
            // the JSON object.
            if (!Allowed.Contains(property.Name) || fileSize <= 0 || fileSize > MaxPackageSize
                || hash?.Length != 64 || !hash.All(Uri.IsHexDigit) || !files.TryAdd(property.Name, new(fileSize, hash)))
                throw new InvalidDataException("Некорректный список файлов обновления.");
        }
        if (!Required.All(files.ContainsKey) || files.Values.Sum(file => file.Size) > MaxPackageSize)
            throw new InvalidDataException("Архив не содержит полного комплекта SYRATIX.");
        return new(Normalize(version), bytes, files, Convert.ToHexString(SHA256.HashData(data)));
    }

    internal async Task Extract(string archivePath, string destination, CancellationToken token)
    {
        using ZipArchive archive = ZipFile.OpenRead(archivePath);
        // The count is fixed at listed files plus one, and duplicates are rejected below, so the
        // manifest and each listed file must appear exactly once. Without the manifest, the extra
        // entry would have to repeat a listed name.
        if (archive.Entries.Count != Files.Count + 1)
            throw new InvalidDataException("Состав архива отличается от описания обновления.");
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (ZipArchiveEntry entry in archive.Entries) {
            token.ThrowIfCancellationRequested();
            if (!seen.Add(entry.FullName))
                throw new InvalidDataException("Архив содержит повторяющиеся файлы.");
            // The manifest entry is extracted as well, because VerifyFiles reads it back from the
            // destination.
            if (entry.FullName == ManifestName && (entry.Length <= 0 || entry.Length > MaxManifestSize)
                || entry.FullName != ManifestName && (!Files.TryGetValue(entry.FullName, out UpdateFile? file) || entry.Length != file.Size))
                throw new InvalidDataException("В архиве обнаружен неожиданный файл.");
            string target = Path.Combine(destination, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using Stream source = entry.Open();
            // CreateNew makes extraction fail if a target file already exists in the destination.
            await using FileStream output = File.Open(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await CopySized(source, output, entry.Length, null, token);
        }
        await VerifyFiles(destination, token);
    }

    internal async Task VerifyFiles(string directory, CancellationToken token)
    {
        string manifest = Path.Combine(directory, ManifestName);
        // Re-parsing the on-disk manifest and comparing fingerprints confirms it hashes the same
        // as the manifest this package came from.
        if (new FileInfo(manifest).Length > MaxManifestSize
            || Parse(await File.ReadAllBytesAsync(manifest, token)).Fingerprint != Fingerprint)
            throw new InvalidDataException("Описание обновления изменилось.");
        foreach ((string name, UpdateFile file) in Files) {
            await using FileStream stream = File.OpenRead(Path.Combine(directory, name));
            // The comparison ignores case because ToHexString yields uppercase while the manifest
            // may use lowercase.
            if (stream.Length != file.Size || !Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Контрольная сумма файла " + name + " не совпала.");
        }
        if (!Version.TryParse(FileVersionInfo.GetVersionInfo(Path.Combine(directory, "SYRATIX.exe")).FileVersion, out Version? exeVersion)
            || Normalize(exeVersion) != Version)
            throw new InvalidDataException("Версия SYRATIX.exe отличается от версии архива.");
    }

    /// <summary>
    /// Copies until the source ends. It throws once more than length bytes arrive, without writing
    /// the overflowing chunk, or if fewer arrive. Progress receives a percent only when it changes:
    /// with length 1,000,000, a first read of 131,072 bytes reports 13.
    /// </summary>
    internal static async Task CopySized(Stream source, Stream target, long length, IProgress<int>? progress, CancellationToken token)
    {
        byte[] buffer = new byte[128 * 1024];
        long copied = 0;
        int previous = -1;
        int count;
        while ((count = await source.ReadAsync(buffer, token)) != 0) {
            copied += count;
            if (copied > length)
                throw new InvalidDataException("Загруженный файл больше указанного размера.");
            await target.WriteAsync(buffer.AsMemory(0, count), token);
            int percent = (int)(copied * 100 / length);
            if (progress != null && percent != previous) {
                progress.Report(percent);
                previous = percent;
            }
        }
        if (copied != length)
            throw new InvalidDataException("Файл скачан не полностью.");
    }
}
