/*
 * Tests LauncherUpdater against a Served instance that offers a small shipped launcher folder. The
 * main fact walks the order a caller must follow. CheckAsync verifies the signed offer with the
 * server's release key and compares versions. Then DownloadAsync writes the archive into the
 * install's .update folder, Extract unpacks it there, Apply copies it over the install and Cleanup
 * clears the staging. The remaining tests cover CheckAsync returning null or throwing, and Extract
 * refusing an archive.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using ObmeLio.Core;
using Xunit;

namespace ObmeLio.Tests;

public class LauncherUpdaterTests
{
    /// <summary>
    /// The current machine's platform, passed to every CheckAsync call.
    /// </summary>
    static readonly string Platform = ReleaseInstaller.CurrentPlatform;

    /// <summary>A launcher folder to ship: an executable at the top and a file one folder down.</summary>
    static string Shipped(string parent)
    {
        // One top-level file and one nested file are enough to show that Apply replaces files at
        // both depths and that file modes travel with the update.
        var folder = Directory.CreateDirectory(Path.Combine(parent, "shipped")).FullName;
        File.WriteAllText(Path.Combine(folder, "obmelio"), "new launcher");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Path.Combine(folder, "obmelio"), (UnixFileMode)0b111_101_101); // 0755
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        File.WriteAllText(Path.Combine(folder, "data", "pack.txt"), "new pack");
        return folder;
    }

    [Fact]
    public async Task NewerLauncherIsDownloadedExtractedAppliedAndCleanedUp()
    {
        var scratch = Directory.CreateTempSubdirectory("obmelio-ship-").FullName;
        try
        {
            await using var served = await Served.StartAsync(Shipped(scratch), "1.2.0");
            // An existing install: older copies of the shipped files and one the update does not ship.
            var root = Path.Combine(served.Folder, "install");
            Directory.CreateDirectory(Path.Combine(root, "data"));
            File.WriteAllText(Path.Combine(root, "obmelio"), "old launcher");
            File.WriteAllText(Path.Combine(root, "data", "pack.txt"), "old pack");
            File.WriteAllText(Path.Combine(root, "settings.json"), "{}");

            // The release key is fetched from the server as text; 1.0.0 is older than the offered
            // 1.2.0, so an update must come back.
            var update = await LauncherUpdater.CheckAsync(served.Http, served.Base, Platform, "1.0.0", await served.ReleaseKey(), default);
            Assert.NotNull(update);
            Assert.Equal("1.2.0", update.Version);

            // Staged the way the UI stages it.
            var staging = Path.Combine(root, ".update");
            // The archive and the unpacked folder are both named after the version inside
            // root/.update, for example .update/1.2.0.archive and .update/1.2.0.
            var archive = Path.Combine(staging, update.Version + ".archive");
            var unpacked = Path.Combine(staging, update.Version);
            Directory.CreateDirectory(staging);
            // Keeps the highest byte count reported so far; taking the maximum under a lock means
            // a report arriving out of order cannot lower it.
            long reached = 0;
            var gate = new object();
            await LauncherUpdater.DownloadAsync(served.Http, served.Base, update, archive,
                new Recorder(n => { lock (gate) reached = Math.Max(reached, n); }), default);
            Assert.Equal(update.Size, new FileInfo(archive).Length);
            // Progress is posted, so its last report may land just after the download returns.
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref reached) == update.Size, TimeSpan.FromSeconds(5)),
                $"progress reached {Volatile.Read(ref reached)} of {update.Size}");

            // Extract must run before Apply, which reads the unpacked folder and writes into root.
            LauncherUpdater.Extract(archive, unpacked);
            LauncherUpdater.Apply(unpacked, root);
            Assert.Equal("new launcher", File.ReadAllText(Path.Combine(root, "obmelio")));
            Assert.Equal("new pack", File.ReadAllText(Path.Combine(root, "data", "pack.txt")));
            // settings.json is not part of the update, so Apply must leave it as it was.
            Assert.Equal("{}", File.ReadAllText(Path.Combine(root, "settings.json")));
            Assert.Empty(Directory.EnumerateFiles(root, "*.new", SearchOption.AllDirectories));
            if (!OperatingSystem.IsWindows())
            {
                // The executable keeps its user-execute bit and the data file stays without one,
                // so each file's mode follows the shipped file rather than being set alike for
                // all.
                Assert.True(File.GetUnixFileMode(Path.Combine(root, "obmelio")).HasFlag(UnixFileMode.UserExecute));
                Assert.False(File.GetUnixFileMode(Path.Combine(root, "data", "pack.txt")).HasFlag(UnixFileMode.UserExecute));
            }

            // Leftovers of the staging go; the install and the staging folder itself stay.
            LauncherUpdater.Cleanup(root);
            // Both the archive and the unpacked folder are removed, but the staging folder itself
            // remains.
            Assert.Empty(Directory.EnumerateFileSystemEntries(staging));
            Assert.Equal("new launcher", File.ReadAllText(Path.Combine(root, "obmelio")));
            Assert.Equal("new pack", File.ReadAllText(Path.Combine(root, "data", "pack.txt")));
            Assert.Equal("{}", File.ReadAllText(Path.Combine(root, "settings.json")));
        }
        finally { Directory.Delete(scratch, recursive: true); }
    }

    [Theory]
    [InlineData("1.2.0", true)]  // the same version
    [InlineData("1.3.0", true)]  // the running launcher is newer than the offer
    [InlineData("dev", true)]    // a build without a version is never updated
    [InlineData("1.0.0", false)] // the service offers no launcher at all
    public async Task FindsNoUpdate(string current, bool offered)
    {
        var scratch = Directory.CreateTempSubdirectory("obmelio-ship-").FullName;
        try
        {
            // Without offered, the server starts with no launcher folder or version, so even the
            // older 1.0.0 finds nothing.
            await using var served = offered ? await Served.StartAsync(Shipped(scratch), "1.2.0") : await Served.StartAsync();
            Assert.Null(await LauncherUpdater.CheckAsync(served.Http, served.Base, Platform, current, await served.ReleaseKey(), default));
        }
        finally { Directory.Delete(scratch, recursive: true); }
    }

    [Fact]
    public async Task RefusesADescriptionNotSignedByTheTrustedKey()
    {
        var scratch = Directory.CreateTempSubdirectory("obmelio-ship-").FullName;
        try
        {
            await using var served = await Served.StartAsync(Shipped(scratch), "1.2.0");
            // A fresh P-256 key cannot match the server's release key, so the signature check must
            // throw InvalidDataException instead of returning an offer.
            using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdater.CheckAsync(
                served.Http, served.Base, Platform, "1.0.0", stranger.ExportSubjectPublicKeyInfoPem(), default));
        }
        finally { Directory.Delete(scratch, recursive: true); }
    }

    [Theory]
    [InlineData("corrupt")]
    [InlineData("escaping")]
    public void ExtractRefusesABadArchive(string kind)
    {
        var root = Directory.CreateTempSubdirectory("obmelio-root-").FullName;
        try
        {
            var staging = Directory.CreateDirectory(Path.Combine(root, ".update")).FullName;
            var archive = Path.Combine(staging, "1.2.0.archive");
            // Starts like a zip local file header and then stops after a few bytes of text, so the
            // archive cannot be read.
            if (kind == "corrupt") File.WriteAllBytes(archive, "PK\u0003\u0004 cut short"u8.ToArray());
            else
            {
                // The writer and then the zip are disposed at the end of this block, so the
                // archive is complete on disk before Extract opens it.
                using var zip = ZipFile.Open(archive, ZipArchiveMode.Create);
                // If extraction followed this name, the file would land in staging, one level
                // above the target folder.
                using var writer = new StreamWriter(zip.CreateEntry("../evil.txt").Open());
                writer.Write("outside");
            }
            Assert.Throws<InvalidDataException>(() => LauncherUpdater.Extract(archive, Path.Combine(staging, "1.2.0")));
            // The archive must be refused before anything is written outside the target folder.
            Assert.False(File.Exists(Path.Combine(staging, "evil.txt")));
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    /// <summary>Reports synchronously, unlike Progress&lt;T&gt;.</summary>
    sealed class Recorder(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
