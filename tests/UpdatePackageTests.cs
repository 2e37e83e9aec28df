/*
 * Checks UpdatePackage on zip archives built in memory. The manifest comes first, under
 * UpdatePackage.ManifestName, and by default every entry is stored uncompressed. The manifest
 * lists a version, the archive size as a string, and each file's size and lowercase SHA-256.
 * ReadHeader is tested on streams only. Extract and VerifyFiles work on files in a temporary
 * folder that Dispose removes with all its contents.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Syratix.Tests;

public sealed class UpdatePackageTests : IDisposable
{
    // A built assembly stands for the main executable: its file version, 1.0.0.0, is read the same way.
    static readonly Dictionary<string, byte[]> Files = new()
    {
        ["SYRATIX.exe"] = File.ReadAllBytes(typeof(UpdatePackage).Assembly.Location),
        ["core/xray.exe"] = Encoding.ASCII.GetBytes("xray"),
        ["core/wintun.dll"] = Encoding.ASCII.GetBytes("wintun")
    };

    readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// When hash is given it replaces every file's hash; 64 g's are not hex digits.
    /// </summary>
    static byte[] Manifest(string version = "1.0.0", Dictionary<string, byte[]>? files = null, string? hash = null) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            version,
            archiveBytes = "4096",
            files = (files ?? Files).ToDictionary(file => file.Key, file => new
            {
                size = file.Value.Length,
                sha256 = hash ?? Convert.ToHexString(SHA256.HashData(file.Value)).ToLowerInvariant()
            })
        });

    static byte[] Zip(params (string Name, byte[] Data)[] entries) => Zip(CompressionLevel.NoCompression, entries);

    static byte[] Zip(CompressionLevel level, params (string Name, byte[] Data)[] entries)
    {
        using MemoryStream stream = new();
        // The archive has to be disposed before ToArray so that it writes its central directory,
        // and leaveOpen keeps the stream usable for that.
        using (ZipArchive archive = new(stream, ZipArchiveMode.Create, true))
            foreach ((string name, byte[] data) in entries)
                using (Stream entry = archive.CreateEntry(name, level).Open())
                    entry.Write(data);
        return stream.ToArray();
    }

    static (string, byte[])[] Entries(byte[] manifest, Dictionary<string, byte[]>? files = null) =>
        [(UpdatePackage.ManifestName, manifest), .. (files ?? Files).Select(file => (file.Key, file.Value))];

    string Save(byte[] archive)
    {
        string path = Path.Combine(folder, "update.zip");
        File.WriteAllBytes(path, archive);
        return path;
    }

    static Task<UpdatePackage> ReadHeader(byte[] archive) =>
        UpdatePackage.ReadHeader(new MemoryStream(archive), CancellationToken.None);

    [Fact]
    public async Task ReadHeaderReadsTheManifest()
    {
        byte[] manifest = Manifest("1.2.3");
        var package = await ReadHeader(Zip(Entries(manifest)));
        Assert.Equal(new Version(1, 2, 3), package.Version);
        Assert.Equal(4096, package.ArchiveBytes);
        Assert.Equal(Files.Keys.Order(), package.Files.Keys.Order());
        Assert.Equal(Files["core/xray.exe"].Length, package.Files["core/xray.exe"].Size);
        // The fingerprint is the uppercase hex SHA-256 of the manifest bytes as stored.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(manifest)), package.Fingerprint);
    }

    /// <summary>
    /// These heads are refused, in order: manifest not first, compressed entries, a two-part
    /// version, a manifest naming one file more, one naming a file fewer, and a hash that is not
    /// hex.
    /// </summary>
    public static TheoryData<byte[]> BadHeads => new()
    {
        Zip(("core/xray.exe", Files["core/xray.exe"]), (UpdatePackage.ManifestName, Manifest())),
        Zip(CompressionLevel.Optimal, Entries(Manifest())),
        Zip(Entries(Manifest("1.2"))),
        Zip(Entries(Manifest(files: new(Files) { ["core/other.exe"] = [1] }))),
        Zip(Entries(Manifest(files: Files.Where(file => file.Key != "core/wintun.dll").ToDictionary()))),
        Zip(Entries(Manifest(hash: new string('g', 64))))
    };

    [Theory]
    [MemberData(nameof(BadHeads))]
    public async Task ReadHeaderRefusesABadManifest(byte[] archive)
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => ReadHeader(archive));
    }

    [Fact]
    public async Task CopySizedCopiesExactlyTheLengthWithProgress()
    {
        // 300 KiB lets progress step through many percentages; each value must appear only once,
        // and the last must be 100.
        byte[] data = RandomNumberGenerator.GetBytes(300 * 1024);
        List<int> percents = [];
        using MemoryStream target = new();
        await UpdatePackage.CopySized(new MemoryStream(data), target, data.Length, new Progress(percents),
            CancellationToken.None);
        Assert.Equal(data, target.ToArray());
        Assert.Equal(percents.Distinct(), percents);
        Assert.Equal(100, percents[^1]);

        using MemoryStream longer = new();
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePackage.CopySized(new MemoryStream(data), longer,
            data.Length - 1, null, CancellationToken.None));
        // Fewer bytes than the declared length reached the target before the copy was refused.
        Assert.True(longer.Length < data.Length - 1);
        // A source that ends before the declared length is refused as well.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePackage.CopySized(new MemoryStream(data),
            Stream.Null, data.Length + 1, null, CancellationToken.None));
    }

    sealed class Progress(List<int> percents) : IProgress<int>
    {
        public void Report(int value) => percents.Add(value);
    }

    [Fact]
    public async Task ExtractWritesAndVerifiesTheFiles()
    {
        byte[] archive = Zip(Entries(Manifest()));
        var package = await ReadHeader(archive);
        string destination = Path.Combine(folder, "out");
        await package.Extract(Save(archive), destination, CancellationToken.None);
        Assert.All(Files, file => Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(destination, file.Key))));

        await File.AppendAllTextAsync(Path.Combine(destination, UpdatePackage.ManifestName), " ");
        // Changing a file in the destination after extraction makes verification fail.
        await Assert.ThrowsAsync<InvalidDataException>(() => package.VerifyFiles(destination, CancellationToken.None));
    }

    /// <summary>
    /// Each fault makes the saved archive differ from its manifest in exactly one way.
    /// </summary>
    public static TheoryData<string> BadArchives => ["extra", "size", "hash", "exists", "version"];

    [Theory]
    [MemberData(nameof(BadArchives))]
    public async Task ExtractRefusesAnArchiveUnlikeItsManifest(string fault)
    {
        byte[] manifest = Manifest(fault == "version" ? "2.0.0" : "1.0.0");
        Dictionary<string, byte[]> files = new(Files);
        if (fault == "extra") files["core/LICENSE"] = [1];
        // xray2 differs in size, while yray on the next line keeps the size but changes the hash.
        if (fault == "size") files["core/xray.exe"] = Encoding.ASCII.GetBytes("xray2");
        if (fault == "hash") files["core/xray.exe"] = Encoding.ASCII.GetBytes("yray");
        // The header is read from an archive that matches the manifest; only the archive passed to
        // Extract carries the fault.
        var package = await ReadHeader(Zip(Entries(manifest)));
        string destination = Path.Combine(folder, "out");
        if (fault == "exists")
        {
            // A file already in place is expected to stop Extract with IOException.
            Directory.CreateDirectory(Path.Combine(destination, "core"));
            File.WriteAllBytes(Path.Combine(destination, "core/wintun.dll"), Files["core/wintun.dll"]);
        }
        var error = await Record.ExceptionAsync(() =>
            package.Extract(Save(Zip(Entries(manifest, files))), destination, CancellationToken.None));
        Assert.IsType(fault == "exists" ? typeof(IOException) : typeof(InvalidDataException), error);
    }
}
