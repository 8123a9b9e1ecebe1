/*
 * Installs signed releases of products under one install root, and moves, resumes, cancels and
 * removes them. InstallAsync verifies the grant's manifest against the trusted key and checks
 * every path. It then compares the manifest with the installed copy and stages only the files that
 * differ, writing a pending record first so Pending can report progress after a restart. Files
 * download either through a chunk map, which also reuses chunks listed in the previous install's
 * map, or one blob per file. After that the staged files replace the installed ones, dropped files
 * go, and the record and map are written. An optional locations.json in the root maps a product to
 * a chosen folder; SetInstallFolder and MoveAsync are the only writers of that file.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObmeLio.Core;

/// <summary>
/// Done and Total count bytes of the changed files only, and FilesTotal counts those files.
/// Connections carries the gate's current limit, and Verifying is set during the final check.
/// </summary>
public readonly record struct InstallProgress(long Done, long Total, int FilesDone, int FilesTotal, int Connections = 0, bool Verifying = false);

/// <summary>
/// Done is recomputed from the staged files on disk each time Pending is called; Total comes from
/// the pending record.
/// </summary>
public sealed record PendingInstall(string Release, string Version, long Done, long Total);

/// <summary>
/// Installs releases under one install root: each product in its folder, each series of it in a
/// folder of its own, with the install's record (the InstalledRelease and the chunk map for the next
/// update) kept in ".obmelio" beside the files. A download is staged in "&lt;series&gt;.staging" and
/// lands only once every file is verified.
/// </summary>
public sealed class ReleaseInstaller(HttpClient downloads, Uri serviceBase, string trustedKeyPem, string root)
{
    /// <summary>
    /// Inside refuses any release path whose first segment is this name, so manifest files can
    /// never overwrite the install record.
    /// </summary>
    private const string Record = ".obmelio";
    /// <summary>
    /// Used for release.json, pending.json and the manifest; locations.json is read and written
    /// with default options instead.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Handed unchanged to AdaptiveGate together with a tuning file kept in the install root.
    /// </summary>
    public int? FixedConnections { get; init; }
    /// <summary>
    /// Overrides ChunkedDownloader.BatchRanges only when a release has a chunk map.
    /// </summary>
    public int? BatchRanges { get; init; }
    /// <summary>An install stops, as if cancelled, once this many bytes are done.</summary>
    public long StopAfterBytes { get; set; } = long.MaxValue;

    /// <summary>
    /// Any system that is neither Windows nor macOS reports linux-x64.
    /// </summary>
    public static string CurrentPlatform =>
        OperatingSystem.IsWindows() ? "windows-x64" : OperatingSystem.IsMacOS() ? "macos-universal" : "linux-x64";

    /// <summary>
    /// Files lists only the files staged for this run, so Pending sums just those.
    /// </summary>
    private sealed record PendingRecord(string Release, string Version, long Total, IReadOnlyList<ManifestFile> Files);

    private string LocationsPath => Path.Combine(root, "locations.json");

    /// <summary>
    /// A missing or unreadable file, or one holding JSON null, gives an empty map, so every product
    /// falls back to its folder under the root.
    /// </summary>
    private Dictionary<string, string> Locations()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(LocationsPath)) ?? []; }
        catch (Exception e) when (e is IOException or JsonException) { return []; }
    }

    /// <summary>
    /// For example, with root "data" and no entry for product "p", the result is the full path of
    /// data/p.
    /// </summary>
    public string InstallFolder(string product) =>
        Locations().TryGetValue(product, out var folder) ? folder : Path.Combine(Path.GetFullPath(root), product);

    public string InstallDirectory(string product, string series) => Path.Combine(InstallFolder(product), series);

    private string Staging(string product, string series) => InstallDirectory(product, series) + ".staging";

    /// <summary>
    /// A folder counts only once .obmelio/release.json exists in it, so staging folders and
    /// half-written installs are skipped. Ordinal order keeps the list stable across platforms.
    /// </summary>
    public IReadOnlyList<string> InstalledSeries(string product)
    {
        var folder = InstallFolder(product);
        if (!Directory.Exists(folder)) return [];
        return Directory.EnumerateDirectories(folder)
            .Where(d => !d.EndsWith(".staging") && File.Exists(Path.Combine(d, Record, "release.json")))
            .Select(d => Path.GetFileName(d)).Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Returns null when the record is absent or unreadable; callers then treat the series as not
    /// installed.
    /// </summary>
    public InstalledRelease? Installed(string product, string series)
    {
        try { return JsonSerializer.Deserialize<InstalledRelease>(File.ReadAllText(Path.Combine(InstallDirectory(product, series), Record, "release.json")), Json); }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    public bool HasInstalls(string product) => InstalledSeries(product).Count > 0;

    /// <summary>Manifest files missing or of the wrong size; sizes only, so it stays cheap.</summary>
    public int MissingFiles(string product, InstalledRelease installed)
    {
        var directory = InstallDirectory(product, installed.Series);
        return installed.Files.Count(f => new FileInfo(Path.Combine(directory, f.Path)) is var info && (!info.Exists || info.Length != f.Size));
    }

    /// <summary>
    /// Goes through Inside, so a recorded launch path that leaves the folder or points into the
    /// record throws InvalidDataException.
    /// </summary>
    public string LaunchPath(string product, InstalledRelease installed) =>
        Inside(InstallDirectory(product, installed.Series), installed.Launch);

    public PendingInstall? Pending(string product, string series)
    {
        var staging = Staging(product, series);
        PendingRecord? pending;
        // A missing or corrupt pending.json means nothing is paused.
        try { pending = JsonSerializer.Deserialize<PendingRecord>(File.ReadAllText(Path.Combine(staging, Record, "pending.json")), Json); }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
        if (pending is null) return null;
        return new PendingInstall(pending.Release, pending.Version, pending.Files.Sum(f => Staged(Path.Combine(staging, f.Path), f.Size)), pending.Total);
    }

    /// <summary>The bytes of one staged file on disk: all of it once finished, else what its chunk
    /// journal or segment ledger records.</summary>
    private static long Staged(string target, long size) =>
        new FileInfo(target) is { Exists: true } info && info.Length == size ? size
            : Math.Max(0, Math.Max(ChunkedDownloader.Downloaded(target), SegmentedDownloader.Downloaded(target, size, 32L << 20)));

    /// <summary>
    /// Removes the staged files, pending.json and any downloaded chunk map together; the installed
    /// copy is not touched.
    /// </summary>
    public void CancelPending(string product, string series)
    {
        var staging = Staging(product, series);
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
    }

    /// <summary>Moves an installed series to another series' name, so an update across series
    /// replaces it in place.</summary>
    public void Adopt(string product, string fromSeries, string toSeries)
    {
        // The record is read before the move, then rewritten with the new series so that
        // Installed(product, toSeries) matches the folder name. Only toSeries is passed through
        // SafeName.
        var installed = Installed(product, fromSeries) ?? throw new InvalidOperationException("Nothing is installed to adopt.");
        var target = InstallDirectory(product, SafeName(toSeries));
        Directory.Move(InstallDirectory(product, fromSeries), target);
        WriteRecord(target, installed with { Series = toSeries });
    }

    public async Task<InstalledRelease> InstallAsync(string product, ReleaseGrant grant,
        Func<CancellationToken, Task<ReleaseGrant>> renew, bool forceReplace,
        IProgress<InstallProgress>? progress, CancellationToken cancel)
    {
        // The signature is checked before anything touches the disk, and a manifest for another
        // product is rejected.
        var manifest = Verify(grant);
        if (manifest.Product != product) throw new InvalidDataException("The release is for another product.");
        var directory = InstallDirectory(product, SafeName(manifest.Series));
        // Every path is checked up front, so a bad manifest fails before any download or staging
        // folder exists.
        foreach (var file in manifest.Files) Inside(directory, file.Path);
        Inside(directory, manifest.Launch);
        var staging = directory + ".staging";
        var installed = Installed(product, manifest.Series);

        // Files whose installed copy already matches stay where they are; the rest are staged.
        var changed = new List<ManifestFile>();
        // With forceReplace every file is staged. Otherwise the length check runs first, so
        // hashing only happens for files whose size already matches.
        foreach (var file in manifest.Files)
        {
            var current = Path.Combine(directory, file.Path);
            if (forceReplace || new FileInfo(current) is not { Exists: true } info || info.Length != file.Size
                || !await VerifiedDownloader.MatchesAsync(current, file.Sha256, cancel))
                changed.Add(file);
        }
        // For example, files of 10, 20 and 30 bytes where only the 20-byte one matches give a
        // total of 40.
        var total = changed.Sum(f => f.Size);
        Directory.CreateDirectory(Path.Combine(staging, Record));
        // Written before any download, and rewritten on each run with that run's changed list, so
        // Pending can report a paused install after a restart.
        await File.WriteAllTextAsync(Path.Combine(staging, Record, "pending.json"),
            JsonSerializer.Serialize(new PendingRecord(manifest.Release, manifest.Version, total, changed), Json), cancel);
        // Bytes already staged by an earlier run are not needed again: a total of 40 with 15
        // staged needs 25. When free space cannot be known, the check is skipped.
        var needed = total - changed.Sum(f => Staged(Path.Combine(staging, f.Path), f.Size));
        if (FreeSpace(staging) is { } free && free < needed) throw new InsufficientSpaceException(needed);

        var token = grant.Token;
        // Each renewal replaces token, and the header factories below read it every time they are
        // invoked, so later requests carry the new one.
        async Task Renew(CancellationToken ct) => token = (await renew(ct)).Token;
        // Linked to the caller's token so Report can stop the install at StopAfterBytes without
        // cancelling the caller's own source.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        using var gate = new AdaptiveGate(FixedConnections, Path.Combine(root, "transfer-tuning.json"));
        // With the default StopAfterBytes of long.MaxValue, the stop is never triggered.
        void Report(long done, int files, bool verifying)
        {
            progress?.Report(new InstallProgress(done, total, files, changed.Count, gate.Limit, verifying));
            if (done >= StopAfterBytes) stop.Cancel();
        }

        // Kept in the staging record while downloading. After success it moves into the install
        // record, where the next update reads it as a source of local chunks.
        var mapPath = Path.Combine(staging, Record, "chunks.hcm");
        if (manifest.ChunkMapSha256 is { } mapSha)
        {
            // A staged map whose hash no longer matches the manifest is deleted and fetched again.
            if (File.Exists(mapPath) && !await VerifiedDownloader.MatchesAsync(mapPath, mapSha, stop.Token)) File.Delete(mapPath);
            if (!File.Exists(mapPath))
                await new VerifiedDownloader(downloads).DownloadAsync(new DownloadSpec(
                    new Uri(serviceBase, "launcher/v1/stores/blobs/" + mapSha), manifest.ChunkMapSize, mapSha,
                    new AuthenticationHeaderValue("Bearer", token)), mapPath, null, stop.Token);
            var map = ChunkMap.Read(await File.ReadAllBytesAsync(mapPath, stop.Token));
            // Each changed file needs a map entry with the same path, size and hash (case
            // ignored). Otherwise the install fails before any chunk is fetched.
            var targets = changed.Select(f => map.Files.FirstOrDefault(m => m.Path == f.Path && m.Size == f.Size
                    && string.Equals(m.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase)) is { } mapped
                    ? new ChunkedDownloader.Target(mapped, Path.Combine(staging, f.Path))
                    : throw new InvalidDataException("The chunk map does not match the manifest.")).ToList();
            var local = new List<ChunkedDownloader.LocalSource>();
            // An old map that fails to read, or lists a path that leaves the folder, throws
            // InvalidDataException and is ignored, losing only local reuse.
            if (installed is not null && File.Exists(Path.Combine(directory, Record, "chunks.hcm")))
            {
                try
                {
                    var old = ChunkMap.Read(await File.ReadAllBytesAsync(Path.Combine(directory, Record, "chunks.hcm"), stop.Token));
                    local.AddRange(old.Files.Select(f => new ChunkedDownloader.LocalSource(f, Inside(directory, f.Path))));
                }
                catch (InvalidDataException) { }
            }
            var chunked = new ChunkedDownloader(downloads, gate, serviceBase) { BatchLimit = BatchRanges ?? ChunkedDownloader.BatchRanges };
            // The file count is reported as 0 while chunks download and as the full changed count
            // once verifying starts.
            await chunked.DownloadAsync(map, targets, local, () => new AuthenticationHeaderValue("Bearer", token), Renew,
                (done, verifying) => Report(done, verifying ? changed.Count : 0, verifying), stop.Token);
        }
        else
        {
            var segmented = new SegmentedDownloader(downloads, gate);
            long finished = 0;
            var files = 0;
            foreach (var file in changed)
            {
                var target = Path.Combine(staging, file.Path);
                // A leftover staged file of the wrong size or hash is deleted. A complete,
                // matching one is kept and counted as done without a request.
                if (File.Exists(target) && (new FileInfo(target).Length != file.Size || !await VerifiedDownloader.MatchesAsync(target, file.Sha256, stop.Token)))
                    File.Delete(target);
                if (!File.Exists(target))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Empty files are written directly, with no request.
                    if (file.Size == 0) await File.WriteAllBytesAsync(target, [], stop.Token);
                    else await segmented.DownloadAsync(new Uri(serviceBase, "launcher/v1/stores/blobs/" + file.Sha256.ToLowerInvariant()),
                        file.Size, file.Sha256, target, () => new AuthenticationHeaderValue("Bearer", token), Renew,
                        n => Report(finished + n, files, false), stop.Token);
                }
                // Advances by the whole file size whether the file was downloaded or already
                // staged.
                finished += file.Size;
                Report(finished, ++files, false);
            }
            Report(finished, files, true);
        }

        // Every staged file is verified: the release lands.
        Directory.CreateDirectory(directory);
        // Only changed files are moved, overwriting their installed copies; files that already
        // matched are never rewritten.
        foreach (var file in changed)
        {
            var target = Path.Combine(directory, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(Path.Combine(staging, file.Path), target, overwrite: true);
        }
        // Files in the old record whose path is absent from the new manifest are deleted; ones
        // already gone are skipped.
        foreach (var dropped in installed?.Files.Where(old => manifest.Files.All(f => f.Path != old.Path)) ?? [])
        {
            var path = Path.Combine(directory, dropped.Path);
            if (File.Exists(path)) File.Delete(path);
        }
        // Execute bits go on every Executable file, including files kept from the previous
        // install.
        if (!OperatingSystem.IsWindows())
            foreach (var file in manifest.Files.Where(f => f.Executable))
            {
                var path = Path.Combine(directory, file.Path);
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }
        var record = new InstalledRelease(manifest.Release, manifest.Version, manifest.Series, manifest.Launch, manifest.Files);
        Directory.CreateDirectory(Path.Combine(directory, Record));
        // The stored map always belongs to the release about to be recorded: the new one replaces
        // it, or a stale one is removed when the release has none.
        if (File.Exists(mapPath)) File.Move(mapPath, Path.Combine(directory, Record, "chunks.hcm"), overwrite: true);
        else if (File.Exists(Path.Combine(directory, Record, "chunks.hcm"))) File.Delete(Path.Combine(directory, Record, "chunks.hcm"));
        // The record is written after the files and map, and staging is removed last; a failure
        // before this point leaves staging and pending.json in place.
        WriteRecord(directory, record);
        Directory.Delete(staging, recursive: true);
        return record;
    }

    /// <summary>The product's folder inside the chosen one, named from its install folder name.</summary>
    public static string FolderFor(string chosen, string name, string id)
    {
        // A relative or blank choice is refused.
        if (string.IsNullOrWhiteSpace(chosen) || !Path.IsPathFullyQualified(chosen))
            throw new ArgumentException("Choose a full folder path.", nameof(chosen));
        // Invalid file-name characters are removed, then surrounding whitespace and trailing dots:
        // "A/B.." becomes "AB". If nothing is left, id names the folder.
        var safe = string.Concat(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim().TrimEnd('.');
        var folder = Path.Combine(Path.GetFullPath(chosen), safe.Length > 0 ? safe : id);
        // An existing file of that name blocks the choice; an existing directory is accepted.
        if (File.Exists(folder))
            throw new InvalidOperationException($"A file named {Path.GetFileName(folder)} is already there. Choose another folder.");
        return folder;
    }

    /// <summary>Where the product's next install goes; kept in the install root across starts.</summary>
    public void SetInstallFolder(string product, string folder)
    {
        // Refused while any series is installed or any staging folder exists in the current
        // folder.
        if (HasInstalls(product))
            throw new InvalidOperationException("Installed versions stay where they are. Move them instead.");
        if (Directory.Exists(InstallFolder(product)) && Directory.EnumerateDirectories(InstallFolder(product), "*.staging").Any())
            throw new InvalidOperationException("A download is paused. Finish or cancel it first.");
        SaveLocation(product, folder);
    }

    /// <summary>
    /// The new map goes to a temporary file, which then replaces the old one, so an interrupted
    /// write leaves the previous locations.json readable. Folders are stored as full paths.
    /// </summary>
    private void SaveLocation(string product, string folder)
    {
        var locations = Locations();
        locations[product] = Path.GetFullPath(folder);
        Directory.CreateDirectory(root);
        File.WriteAllText(LocationsPath + ".tmp", JsonSerializer.Serialize(locations));
        File.Move(LocationsPath + ".tmp", LocationsPath, overwrite: true);
    }

    /// <summary>Free bytes on the drive of the nearest existing folder; null where that cannot be known.</summary>
    public static long? FreeSpace(string folder)
    {
        try
        {
            // Walks up to the nearest existing ancestor: a missing …/a/b.staging is measured at
            // …/a. Running out of parents throws IOException, which yields null.
            var existing = Path.GetFullPath(folder);
            while (!Directory.Exists(existing)) existing = Path.GetDirectoryName(existing) ?? throw new IOException();
            return new DriveInfo(existing).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Counts every file in the series folder, the .obmelio record included; an absent folder gives
    /// 0.
    /// </summary>
    public long InstalledSize(string product, string series)
    {
        var directory = InstallDirectory(product, series);
        return Directory.Exists(directory)
            ? new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
    }

    /// <summary>
    /// Deletes the series folder with its record; any staging folder for the series stays.
    /// </summary>
    public void Uninstall(string product, string series)
    {
        var directory = InstallDirectory(product, series);
        if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
    }

    /// <summary>Moves every installed series of the product to folder. Cancelling, or any failure,
    /// leaves everything where it was; afterwards the product installs there.</summary>
    public async Task MoveAsync(string product, string folder, IProgress<(long Done, long Total)>? progress, CancellationToken cancel)
    {
        // Separators are trimmed so the two paths compare as strings. For example, with source /g,
        // the folder /g/sub is refused but /games is allowed, because the prefix test includes the
        // separator.
        var source = Path.TrimEndingDirectorySeparator(InstallFolder(product));
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (folder == source || folder.StartsWith(source + Path.DirectorySeparatorChar))
            throw new InvalidOperationException("Choose a folder outside the current install folder.");
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            throw new InvalidOperationException("That folder already holds files. Choose an empty one.");
        var series = InstalledSeries(product);
        // The total comes from InstalledSize, so record files count toward progress as well.
        var total = series.Sum(s => InstalledSize(product, s));
        if (FreeSpace(folder) is { } free && free < total) throw new InsufficientSpaceException(total);
        // Remembered so that cleanup deletes the whole folder only when this move created it, and
        // otherwise only the series folders it wrote.
        var created = !Directory.Exists(folder);
        long done = 0;
        try
        {
            // One 1 MiB buffer serves every file in turn.
            var buffer = new byte[1 << 20];
            foreach (var name in series)
                foreach (var file in new DirectoryInfo(Path.Combine(source, name)).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    // Paths are taken relative to source, so each series keeps its folder name and
                    // inner layout.
                    var target = Path.Combine(folder, Path.GetRelativePath(source, file.FullName));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // CreateNew makes the copy fail rather than overwrite an existing file, and a
                    // buffer size of 1 turns off FileStream's own buffering.
                    await using (var input = file.OpenRead())
                    await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.Asynchronous))
                        while (await input.ReadAsync(buffer, cancel) is var read and > 0)
                        {
                            await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                            progress?.Report((done += read, total));
                        }
                    // Unix permissions, including execute bits, are copied from each source file.
                    if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, file.UnixFileMode);
                }
        }
        catch
        {
            // What was copied goes again; the installed copy was never touched.
            if (created && Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            else foreach (var name in series)
                    if (Directory.Exists(Path.Combine(folder, name))) Directory.Delete(Path.Combine(folder, name), recursive: true);
            // Rethrown after cleanup; locations.json is still unchanged at this point.
            throw;
        }
        // The location is saved only after every copy succeeds, and only then are the originals
        // deleted. The old product folder is removed only if nothing, such as a staging folder,
        // remains in it.
        SaveLocation(product, folder);
        foreach (var name in series) Directory.Delete(Path.Combine(source, name), recursive: true);
        if (Directory.Exists(source) && !Directory.EnumerateFileSystemEntries(source).Any()) Directory.Delete(source);
    }

    /// <summary>Checks the grant's manifest against the trusted key (ECDSA P-256, SHA-256) and reads it.</summary>
    private ReleaseManifest Verify(ReleaseGrant grant)
    {
        // The signature covers the UTF-8 bytes of ManifestText exactly, and is checked before
        // parsing, so only signed text is ever parsed.
        using var key = ECDsa.Create();
        key.ImportFromPem(trustedKeyPem);
        byte[] signature;
        try { signature = Convert.FromBase64String(grant.Signature); }
        catch (FormatException) { throw new InvalidDataException("The release signature is unreadable."); }
        if (!key.VerifyData(System.Text.Encoding.UTF8.GetBytes(grant.ManifestText), signature, HashAlgorithmName.SHA256))
            throw new InvalidDataException("The release manifest is not signed by the trusted key.");
        try
        {
            var manifest = JsonSerializer.Deserialize<ReleaseManifest>(grant.ManifestText, Json);
            // Every field must be present, and each file needs a 64-character hash and a
            // non-negative size; anything else is reported as unreadable.
            if (manifest is { Product: not null, Release: not null, Series: not null, Version: not null, Launch: not null, Files: not null }
                && manifest.Files.All(f => f is { Path: not null, Sha256.Length: 64, Size: >= 0 }))
                return manifest;
        }
        catch (JsonException) { }
        throw new InvalidDataException("The release manifest is unreadable.");
    }

    /// <summary>A relative path resolved inside folder; one that would leave it, or reach the record, is refused.</summary>
    private static string Inside(string folder, string relative)
    {
        // With folder /i/s, "../x" resolves to /i/x and fails the prefix test.
        // ".obmelio/release.json" is refused by its first segment, while "a/../b" becomes /i/s/b
        // and is accepted.
        var full = Path.GetFullPath(Path.Combine(folder, relative));
        var first = Path.GetRelativePath(folder, full).Split(Path.DirectorySeparatorChar)[0];
        if (Path.IsPathRooted(relative) || !full.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar)
            || first is Record or "..")
            throw new InvalidDataException("A release path leaves its install folder.");
        return full;
    }

    /// <summary>
    /// Between 1 and 48 characters, not "." or "..", with no invalid name characters or slashes. A
    /// ".staging" suffix is refused so a series cannot collide with a staging folder.
    /// </summary>
    private static string SafeName(string series) =>
        series.Length is > 0 and <= 48 && series is not "." and not ".." && series.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && series.IndexOfAny(['/', '\\']) < 0 && !series.EndsWith(".staging")
            ? series : throw new InvalidDataException("Invalid series name.");

    /// <summary>
    /// Written to a temporary file and moved over the old record, so an interrupted write leaves
    /// the previous release.json intact.
    /// </summary>
    private static void WriteRecord(string directory, InstalledRelease record)
    {
        Directory.CreateDirectory(Path.Combine(directory, Record));
        var path = Path.Combine(directory, Record, "release.json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(record, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
