/*
 * Exercises the release installer end to end against a locally served access service, and the
 * verified, segmented and chunked downloaders against scripted HTTP handlers. Installer tests call
 * Start to get an Env: a served instance with the "creator" account signed in and agreed, its
 * release key, and a Counting handler that logs the path and body size of every response.
 * Assertions on Env.Batch bound how many bytes came from the stores/batch endpoint, so they show
 * which chunks were fetched again. Pause leaves an install of 1.1.0 pending, which later tests
 * resume, cancel or use to test refusals. Downloader tests work in a per-instance scratch folder
 * that Dispose deletes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using ObmeLio.Core;
using Xunit;

namespace ObmeLio.Tests;

/// <summary>ReleaseInstaller against the access service replacement; the downloaders' error paths.</summary>
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// Release names carry version and platform; Install maps Pack to the sample-pack product and
    /// every other release to product C.
    /// </summary>
    const string C = "culture", V10 = "culture-1.0.0-linux-x64", V11 = "culture-1.1.0-linux-x64", Pack = "sample-pack-1.0.0-linux-x64";
    /// <summary>
    /// Only requests sent through Fake handlers use this URI, so its host and port are never
    /// dialled.
    /// </summary>
    static readonly Uri Url = new("http://127.0.0.1:9/file");
    /// <summary>
    /// Each test instance gets its own temporary folder for downloader targets; Dispose removes it
    /// with everything in it.
    /// </summary>
    readonly string _scratch = Directory.CreateTempSubdirectory("obmelio-").FullName;

    public void Dispose() => Directory.Delete(_scratch, recursive: true);

    // Logs each request's path and response bytes.
    sealed class Counting() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// A concurrent queue lets requests finishing on different threads log without a lock;
        /// tests clear it between phases.
        /// </summary>
        public readonly ConcurrentQueue<(string Path, long Bytes)> Log = new();
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            var response = await base.SendAsync(request, cancel);
            // ReadAsByteArrayAsync buffers the content, so the logged length is the full body and
            // the caller can still read it afterwards.
            Log.Enqueue((request.RequestUri!.AbsolutePath, (await response.Content.ReadAsByteArrayAsync(cancel)).Length));
            return response;
        }
    }

    /// <summary>
    /// Answers every request synchronously from the given function, with no network, so a test
    /// decides each response and can record what was asked.
    /// </summary>
    sealed class Fake(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    { protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken c) => Task.FromResult(answer(r)); }

    /// <summary>
    /// Calls report at once on the reporting thread, unlike Progress&lt;T&gt;, which posts each
    /// report elsewhere; assertions after MoveAsync returns therefore see every report.
    /// </summary>
    sealed class Sync<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }

    // The replacement with the creator signed in and agreed; installers on a counting client.
    sealed class Env(Served served, CalrotroAccessService service, string key, Counting counter) : IAsyncDisposable
    {
        public readonly Served Served = served;
        public readonly Counting Counter = counter;
        public string Root => Path.Combine(Served.Folder, "root");
        /// <summary>
        /// Each call builds a fresh installer over the same counting handler, which the client does
        /// not dispose, and the same root; a second installer therefore reads back what the first
        /// one stored, as ChosenFolderTakesInstallAndIsKept needs.
        /// </summary>
        public ReleaseInstaller Installer() => new(new HttpClient(Counter, false), Served.Base, key, Root);
        ReleaseInstaller? _i;
        /// <summary>
        /// One lazily created installer shared by every helper below, so pending and installed
        /// state carries over between calls within a test.
        /// </summary>
        public ReleaseInstaller I => _i ??= Installer();
        /// <summary>
        /// Every test installs into series "1" only.
        /// </summary>
        public string Dir(string path = "") => Path.Combine(I.InstallDirectory(C, "1"), path);
        public string Out(string name) => Path.Combine(Served.Folder, name);
        /// <summary>
        /// Sums body bytes of every logged stores/batch response since the last Log.Clear.
        /// </summary>
        public long Batch => Counter.Log.Where(l => l.Path.EndsWith("stores/batch")).Sum(l => l.Bytes);
        public Task<ReleaseGrant> Grant(string release) => service.AuthoriseReleaseAsync(release, default);
        /// <summary>
        /// Takes one grant up front and passes a callback that asks the service for a fresh one
        /// with the given token.
        /// </summary>
        public async Task<InstalledRelease> Install(string release) =>
            await I.InstallAsync(release == Pack ? "sample-pack" : C, await Grant(release), ct => service.AuthoriseReleaseAsync(release, ct), false, null, default);
        /// <summary>
        /// Only the served instance is disposed; the installer clients share the counting handler.
        /// </summary>
        public ValueTask DisposeAsync() => Served.DisposeAsync();

        // Nothing missing, and every file on disk has its manifest hash.
        public void Check(InstalledRelease installed, ReleaseInstaller? i = null, string product = C)
        {
            // MissingFiles must report zero; then every manifest file is hashed on disk and
            // compared to its Sha256 ignoring case.
            Assert.Equal(0, (i ??= I).MissingFiles(product, installed));
            foreach (var file in installed.Files)
                Assert.Equal(file.Sha256, Sha(File.ReadAllBytes(Path.Combine(i.InstallDirectory(product, "1"), file.Path))), ignoreCase: true);
        }
    }

    /// <summary>
    /// Tier defaults to null; it is set on the creator account before Agreed signs that account in,
    /// and the release key is passed to every installer Env creates.
    /// </summary>
    static async Task<Env> Start(string? tier = null)
    {
        var served = await Served.StartAsync();
        served.Server.SetTier("creator", tier);
        return new Env(served, await served.Agreed("creator"), await served.ReleaseKey(), new Counting());
    }

    /// <summary>
    /// Lowercase hex, the form used in identity files, DownloadSpec hashes and packs/ store names.
    /// </summary>
    static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// One line per entry under root, sorted, with size (0 for directories) and last write time in
    /// round-trip format; equal snapshots mean nothing was added, removed, resized or rewritten.
    /// </summary>
    static string Snapshot(string root) => string.Join("\n", Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
        .Order().Select(p => $"{p} {(File.Exists(p) ? new FileInfo(p).Length : 0)} {File.GetLastWriteTimeUtc(p):O}"));

    // Stops an install of 1.1.0 after its first MiB, as the UI's pause does.
    static async Task<PendingInstall> Pause(Env env)
    {
        // 1 << 20 = 1,048,576 bytes, the budget after which the install throws
        // OperationCanceledException.
        env.I.StopAfterBytes = 1 << 20;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => env.Install(V11));
        // Restored so later installs on the shared installer run to the end.
        env.I.StopAfterBytes = long.MaxValue;
        // The stopped install must have left a pending record for series 1.
        return Assert.IsType<PendingInstall>(env.I.Pending(C, "1"));
    }

    /// <summary>
    /// Checks only the owner's execute bit; the launch file must carry it for Process.Start to run
    /// it.
    /// </summary>
    static bool Exec(string path) => File.GetUnixFileMode(path).HasFlag(UnixFileMode.UserExecute);

    [Fact]
    public async Task InstallLandsFilesRecordAndRunnableLaunch()
    {
        await using var env = await Start();
        var installed = await env.Install(V11);
        Assert.Equal(V11, env.I.Installed(C, "1")?.Release);
        Assert.Equal(["1"], env.I.InstalledSeries(C));
        env.Check(installed);
        // A finished install leaves no staging folder beside the series directory.
        Assert.False(Directory.Exists(env.Dir() + ".staging"));
        var launch = env.I.LaunchPath(C, installed);
        Assert.True(Exec(launch));
        // Runs the launch file directly; the test expects it to write launched.txt into the
        // install directory and exit with 0.
        using var run = Process.Start(launch)!;
        await run.WaitForExitAsync();
        Assert.Equal(0, run.ExitCode);
        Assert.True(File.Exists(env.Dir("launched.txt")));
    }

    [Fact]
    public async Task UpdateFetchesOnlyTheChangedChunks()
    {
        await using var env = await Start();
        await env.Install(V10);
        // Cleared after the first install so Batch counts only the update's bytes.
        env.Counter.Log.Clear();
        var updated = await env.Install(V11);
        // Only two 1 MiB regions of world.pak and changes.txt changed.
        Assert.InRange(env.Batch, 1, (2 << 20) + 4096);
        Assert.Equal("1.1.0", env.I.Installed(C, "1")?.Version);
        env.Check(updated);
    }

    [Fact]
    public async Task PauseShowsPendingAndNextInstallResumes()
    {
        await using var env = await Start();
        var pending = await Pause(env);
        Assert.Equal((V11, "1.1.0"), (pending.Release, pending.Version));
        // Done strictly between 0 and Total: the pause kept some bytes, not all.
        Assert.InRange(pending.Done, 1, pending.Total - 1);
        // Bytes the paused run took from the batch endpoint, the upper bound for the resume below.
        var paused = env.Batch;
        env.Counter.Log.Clear();
        env.Check(await env.Install(V11));
        // The paused run asked for every chunk; those it kept are not asked for again, nor is the map.
        Assert.InRange(env.Batch, 1, paused - 1);
        Assert.DoesNotContain(env.Counter.Log, l => l.Path.Contains("stores/blobs"));
        Assert.Null(env.I.Pending(C, "1"));
    }

    [Fact]
    public async Task CancelPendingLeavesNothing()
    {
        await using var env = await Start();
        await Pause(env);
        env.I.CancelPending(C, "1");
        Assert.Null(env.I.Pending(C, "1"));
        // No staging directory may remain in the product's install folder.
        Assert.Empty(Directory.GetDirectories(env.I.InstallFolder(C), "*.staging"));
        // The paused install was the only one, so no series counts as installed.
        Assert.Empty(env.I.InstalledSeries(C));
    }

    [Fact]
    public async Task RepairRestoresDeletedAndDamagedFilesOnly()
    {
        await using var env = await Start();
        var installed = await env.Install(V11);
        // Taken before the repair, to show an intact file is not rewritten.
        var kept = File.GetLastWriteTimeUtc(env.Dir("content/lore.txt"));
        File.Delete(env.Dir("readme.txt"));
        using (var pak = File.OpenWrite(env.Dir("content/world.pak"))) pak.WriteByte(0);   // same size, first chunk wrong
        // Expected count 1: readme.txt is gone, while world.pak is still present at its size.
        Assert.Equal(1, env.I.MissingFiles(C, installed));
        env.Counter.Log.Clear();
        env.Check(await env.Install(V11));
        // Only readme.txt and the damaged chunk come again; the rest is taken from disk where it hashes right,
        // and intact files stay put.
        Assert.InRange(env.Batch, 1, (1 << 20) + 4096);
        Assert.Equal(kept, File.GetLastWriteTimeUtc(env.Dir("content/lore.txt")));
    }

    [Fact]
    public async Task TamperedOrForeignManifestIsRefusedDiskUntouched()
    {
        // Gold tier, as in the sample-pack test, because this test also takes a grant for Pack.
        await using var env = await Start("Gold");
        await env.Install(V10);
        // Snapshot of the root after 1.0.0 is installed, before any refused grant is tried.
        var before = Snapshot(env.Root);
        var grant = await env.Grant(V11);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Four grants: manifest text changed after signing, signed by another P-256 key, a
        // signature that does not decode, and a properly signed grant for another product.
        ReleaseGrant[] bad =
        [
            grant with { ManifestText = grant.ManifestText.Replace("1.1.0", "1.2.0") },
            grant with { Signature = Convert.ToBase64String(other.SignData(Encoding.UTF8.GetBytes(grant.ManifestText), HashAlgorithmName.SHA256)) },
            grant with { Signature = "not base64" },
            await env.Grant(Pack),   // signed, but for another product
        ];
        foreach (var refused in bad)
            await Assert.ThrowsAsync<InvalidDataException>(() => env.I.InstallAsync(C, refused, _ => Task.FromResult(refused), false, null, default));
        Assert.Equal(before, Snapshot(env.Root));
        Assert.Equal("1.0.0", env.I.Installed(C, "1")?.Version);
    }

    [Fact]
    public async Task SamplePackInstallsWithoutChunkMap()
    {
        await using var env = await Start("Gold");
        var installed = await env.Install(Pack);
        env.Check(installed, product: "sample-pack");
        Assert.True(Exec(env.I.LaunchPath("sample-pack", installed)));
        // A sample-pack install must leave no chunks.hcm under .obmelio.
        Assert.False(File.Exists(Path.Combine(env.I.InstallDirectory("sample-pack", "1"), ".obmelio", "chunks.hcm")));
        // Not one batch request was sent for the sample pack.
        Assert.DoesNotContain(env.Counter.Log, l => l.Path.EndsWith("stores/batch"));
    }

    // An HCM1 map of one store and one file of one raw chunk.
    static byte[] Map(byte[] data, byte[]? chunkHash = null, string magic = "HCM1", string? store = null, long? size = null)
    {
        // Layout as written: 4-byte ASCII magic, store count and store names, file count and one
        // file (name, size as long, 32-byte SHA-256), then chunk count and one chunk (hash, int
        // length, int 0, long 0, int length, byte 0), matching the chunk records built in
        // ChunkedUpdateInPlaceReusesTheOldFile.
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        // Strings go out as a 16-bit UTF-8 byte count followed by the bytes.
        void Text(string s) { w.Write((ushort)Encoding.UTF8.GetByteCount(s)); w.Write(Encoding.UTF8.GetBytes(s)); }
        w.Write(Encoding.ASCII.GetBytes(magic));
        // The default store name is packs/ plus the hex hash of the data.
        w.Write(1u); Text(store ?? "packs/" + Sha(data));
        w.Write(1u); Text("data.bin"); w.Write(size ?? data.Length); w.Write(SHA256.HashData(data));
        w.Write(1u); w.Write(chunkHash ?? SHA256.HashData(data)); w.Write(data.Length); w.Write(0); w.Write(0L); w.Write(data.Length); w.Write((byte)0);
        return stream.ToArray();
    }

    [Fact]
    public void ChunkMapReadRefusesCorruptMaps()
    {
        var data = RandomNumberGenerator.GetBytes(1000);
        // The unaltered map reads back with one file of 1000 bytes.
        Assert.Equal(1000, ChunkMap.Read(Map(data)).Files.Single().Size);
        // Five corruptions: wrong magic, last byte cut off, a store name of 64 'A' characters
        // instead of the data hash, a file size of 1001 against a 1000-byte chunk, and one extra
        // trailing byte.
        byte[][] bad = [Map(data, magic: "HCM2"), Map(data)[..^1], Map(data, store: "packs/" + new string('A', 64)), Map(data, size: 1001), [.. Map(data), 0]];
        foreach (var map in bad) Assert.Throws<InvalidDataException>(() => ChunkMap.Read(map));
    }

    /// <summary>
    /// A 200 answer carrying the whole body.
    /// </summary>
    static HttpResponseMessage Whole(byte[] data) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(data) };
    /// <summary>
    /// A 206 answer with an inclusive Content-Range, hence to + 1 in the slice: Ranged(data, 2000,
    /// 4999) sends 3,000 bytes labelled 2000-4999/5000.
    /// </summary>
    static HttpResponseMessage Ranged(byte[] data, long from, long to) => new(HttpStatusCode.PartialContent)
    { Content = new ByteArrayContent(data[(int)from..(int)(to + 1)]) { Headers = { ContentRange = new(from, to, data.Length) } } };

    [Fact]
    public async Task VerifiedResumesPartialWithRangeAndDropsAMismatch()
    {
        var data = RandomNumberGenerator.GetBytes(5000);
        var (target, other) = (Path.Combine(_scratch, "file.bin"), Path.Combine(_scratch, "other.bin"));
        // A 2000-byte partial whose identity file, size:hash, ties it to this download.
        File.WriteAllBytes(target + ".partial", data[..2000]);
        File.WriteAllText(target + ".partial.identity", $"5000:{Sha(data)}");
        var asked = new List<long?>();
        // Records the Range start of each request, null when there is none; a ranged request gets
        // 206 up to the end, any other the whole body.
        var http = new HttpClient(new Fake(r => { asked.Add(r.Headers.Range?.Ranges.Single().From); return asked[^1] is { } from ? Ranged(data, from, data.Length - 1) : Whole(data); }));
        await new VerifiedDownloader(http).DownloadAsync(new DownloadSpec(Url, data.Length, Sha(data)), target);
        // Exactly one request, starting at byte 2000: the partial was kept and extended.
        Assert.Equal([2000], asked);
        Assert.Equal(data, File.ReadAllBytes(target));
        // An expected hash the data does not have must be refused even after a full download.
        await Assert.ThrowsAsync<InvalidDataException>(() => new VerifiedDownloader(http).DownloadAsync(new DownloadSpec(Url, data.Length, new string('0', 64)), other));
        Assert.Equal([target], Directory.GetFiles(_scratch));   // no partial or identity left by either
    }

    // A body that breaks before any of it can be read.
    sealed class Broken : HttpContent
    {
        /// <summary>
        /// Fails as soon as the body is copied, and TryComputeLength returns false, so no length is
        /// known.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream s, TransportContext? c) => throw new HttpIOException(HttpRequestError.ResponseEnded);
        protected override bool TryComputeLength(out long length) => (length = 0) > 0;
    }

    [Fact]
    public async Task VerifiedRestartAfterABrokenFullAnswerStartsClean()
    {
        var data = RandomNumberGenerator.GetBytes(5000);
        var target = Path.Combine(_scratch, "file.bin");
        File.WriteAllBytes(target + ".partial", data[..2000]);
        File.WriteAllText(target + ".partial.identity", $"5000:{Sha(data)}");
        // The resume is answered in full (200) and breaks; the retry must not append to the old bytes.
        var answers = new Queue<HttpResponseMessage>([new(HttpStatusCode.OK) { Content = new Broken() }, Whole(data)]);
        var http = new HttpClient(new Fake(_ => answers.Dequeue()));
        // RetryDelay of zero lets the retry run without waiting.
        await new VerifiedDownloader(http) { RetryDelay = _ => TimeSpan.Zero }.DownloadAsync(new DownloadSpec(Url, data.Length, Sha(data)), target);
        // Equal to data exactly, so the 2000 stale bytes were not kept in front of the new body.
        Assert.Equal(data, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task SegmentedRefusesAnswerForAnotherRange()
    {
        // Three equal segments, each answered with the first: only the range check can tell.
        var data = Enumerable.Repeat(RandomNumberGenerator.GetBytes(100), 3).SelectMany(b => b).ToArray();
        var target = Path.Combine(_scratch, "file.bin");
        using var gate = new AdaptiveGate(2, null);
        // SegmentSize 100 splits the file into 0-99, 100-199 and 200-299; every answer claims 0-99
        // with the right bytes.
        var segmented = new SegmentedDownloader(new HttpClient(new Fake(_ => Ranged(data, 0, 99))), gate) { SegmentSize = 100 };
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            segmented.DownloadAsync(Url, data.Length, Sha(data), target, () => null, _ => Task.CompletedTask, _ => { }, default));
        // A refused download leaves no target file.
        Assert.False(File.Exists(target));
        // Downloaded may report at most one 100-byte segment kept, or -1.
        Assert.InRange(SegmentedDownloader.Downloaded(target, data.Length, 100), -1, 100);
    }

    [Fact]
    public async Task ChunkedRefusesChunkWithWrongHash()
    {
        var data = RandomNumberGenerator.GetBytes(1000);
        // The chunk hash covers only the first 999 bytes, so the served 1000-byte chunk never
        // matches it.
        var map = ChunkMap.Read(Map(data, chunkHash: SHA256.HashData(data[..999])));
        var target = Path.Combine(_scratch, "data.bin");
        using var gate = new AdaptiveGate(2, null);
        var chunked = new ChunkedDownloader(new HttpClient(new Fake(_ => Whole(data))), gate, new Uri(Url, "/"));
        await Assert.ThrowsAsync<InvalidDataException>(() => chunked.DownloadAsync(map, [new(map.Files[0], target)], [],
            () => new("Bearer", "grant"), _ => Task.CompletedTask, null, default));
        Assert.False(File.Exists(target));
        // Downloaded may report nothing kept (0) or -1.
        Assert.InRange(ChunkedDownloader.Downloaded(target), -1, 0);
    }

    [Fact]
    public async Task ChunkedUpdateInPlaceReusesTheOldFile()
    {
        // The new file is a followed by c; the old one on disk is a followed by b, so only the
        // second 1000-byte chunk differs.
        byte[] a = RandomNumberGenerator.GetBytes(1000), b = RandomNumberGenerator.GetBytes(1000), c = RandomNumberGenerator.GetBytes(1000);
        byte[] data = [.. a, .. c];
        // Builds a 2000-byte file of a plus the second block, with chunks at offsets 0 and 1000 of
        // store 0.
        MapFile Version(byte[] second) => new("data.bin", 2000, Sha([.. a, .. second]),
            [new(ChunkHash.Of(a), 1000, new(0, 0, 1000, false)), new(ChunkHash.Of(second), 1000, new(0, 1000, 1000, false))]);
        // One store, named packs/ plus the hash of the new bytes, which is what the fake serves
        // from.
        var map = new ChunkMap(["packs/" + Sha(data)], [Version(c)]);
        var target = Path.Combine(_scratch, "data.bin");
        File.WriteAllBytes(target, [.. a, .. b]);   // the old version, in place and given as a local source
        var asked = new List<string>();
        var http = new HttpClient(new Fake(r =>
        {
            // Reads the request's JSON body; elements 1 and 2 of ranges[0] are the inclusive start
            // and end, answered with that slice of data.
            var range = System.Text.Json.JsonDocument.Parse(r.Content!.ReadAsStringAsync().Result).RootElement.GetProperty("ranges")[0];
            asked.Add($"{range[1]}-{range[2]}");
            return Whole(data[range[1].GetInt32()..(range[2].GetInt32() + 1)]);
        }));
        using var gate = new AdaptiveGate(2, null);
        await new ChunkedDownloader(http, gate, new Uri(Url, "/")).DownloadAsync(map, [new(map.Files[0], target)], [new(Version(b), target)],
            () => new("Bearer", "grant"), _ => Task.CompletedTask, null, default);
        // Only bytes 1000-1999 were requested; chunk a came from the old file in place.
        Assert.Equal(["1000-1999"], asked);
        Assert.Equal(data, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task ChosenFolderTakesInstallAndIsKept()
    {
        await using var env = await Start();
        var chosen = env.Out("games");
        // FolderFor joins the chosen folder with the display name.
        var folder = ReleaseInstaller.FolderFor(chosen, "Culture", C);
        Assert.Equal(Path.Combine(chosen, "Culture"), folder);
        // The product id replaces a name of "..".
        Assert.Equal(Path.Combine(chosen, C), ReleaseInstaller.FolderFor(chosen, "..", C));   // never the parent
        env.I.SetInstallFolder(C, folder);
        var installed = await env.Install(V11);
        Assert.True(File.Exists(Path.Combine(folder, "1", "content", "world.pak")));
        // The default folder under root was never created.
        Assert.False(Directory.Exists(Path.Combine(env.Root, C)));
        // A new installer over the same root must report the chosen folder.
        var again = env.Installer();
        Assert.Equal(folder, again.InstallFolder(C));
        env.Check(installed, again);
    }

    [Fact]
    public async Task MoveReportsProgressAndSwitchesFolder()
    {
        await using var env = await Start();
        var installed = await env.Install(V11);
        var (old, size) = (env.I.InstallFolder(C), env.I.InstalledSize(C, "1"));
        var target = env.Out("moved/Culture");
        var reports = new List<(long, long)>();
        // Each report is (done, total) of the move.
        await env.I.MoveAsync(C, target, new Sync<(long, long)>(reports.Add), default);
        // The last report is complete: done equals total equals the installed size.
        Assert.Equal((size, size), reports[^1]);
        Assert.Equal(target, env.I.InstallFolder(C));
        // The old folder is gone after the move.
        Assert.False(Directory.Exists(old));
        env.Check(installed);
        Assert.True(Exec(env.I.LaunchPath(C, installed)));
    }

    [Fact]
    public async Task CancelledMoveLeavesInstallUntouched()
    {
        await using var env = await Start();
        var installed = await env.Install(V11);
        var before = Snapshot(env.Root);
        var target = Directory.CreateDirectory(env.Out("empty")).FullName;
        using var cancel = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            env.I.MoveAsync(C, target, new Sync<(long, long)>(_ => cancel.Cancel()), cancel.Token));
        Assert.Equal(before, Snapshot(env.Root));
        // The target directory must still be empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(target));
        env.Check(installed);
    }

    [Fact]
    public async Task UninstallRemovesTheSeries()
    {
        await using var env = await Start();
        await env.Install(V11);
        Assert.True(env.I.InstalledSize(C, "1") > 6_491_456);
        env.I.Uninstall(C, "1");
        Assert.False(Directory.Exists(env.Dir()));
        Assert.Empty(env.I.InstalledSeries(C));
    }

    [Fact]
    public async Task LocationRefusals()
    {
        await using var env = await Start();
        var elsewhere = env.Out("elsewhere");
        // A relative folder is refused.
        Assert.Throws<ArgumentException>(() => ReleaseInstaller.FolderFor("games", "Culture", C));
        await Pause(env);
        // Refused while an install is pending.
        Assert.Throws<InvalidOperationException>(() => env.I.SetInstallFolder(C, elsewhere));
        var installed = await env.Install(V11);
        // Refused once installed too; from here the folder can change only through MoveAsync.
        Assert.Throws<InvalidOperationException>(() => env.I.SetInstallFolder(C, elsewhere));
        // Gives elsewhere a file, so it is no longer empty.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(elsewhere).FullName, "keep.txt"), "kept");
        // A folder inside the current install folder and a non-empty folder are both refused.
        foreach (var refused in new[] { Path.Combine(env.I.InstallFolder(C), "inner"), elsewhere })
            await Assert.ThrowsAsync<InvalidOperationException>(() => env.I.MoveAsync(C, refused, null, default));
        // After all refusals the folder is still the default under root.
        Assert.Equal(Path.Combine(env.Root, C), env.I.InstallFolder(C));
        env.Check(installed);
    }
}
