using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObmeLio.Core;

/// <summary>A newer launcher the service offers: its version, and the size and SHA-256 of its zip.</summary>
public sealed record LauncherUpdate(string Version, long Size, string Sha256);

/// <summary>
/// Finds, downloads and unpacks a launcher update, and copies a staged launcher over the install.
/// Staging lives in "&lt;install root&gt;/.update".
/// </summary>
public static class LauncherUpdater
{
    /// <summary>The newest launcher for the platform when it is newer than the running one, else
    /// null. Its description must be signed with the trusted key, or InvalidDataException.</summary>
    public static async Task<LauncherUpdate?> CheckAsync(HttpClient http, Uri serviceBase, string platform,
        string currentVersion, string trustedKeyPem, CancellationToken cancel)
    {
        // A version that does not parse, such as "dev", is never updated.
        if (!Version.TryParse(currentVersion.Split('+', '-')[0], out var current)) return null;
        using var response = await http.GetAsync(
            new Uri(serviceBase, "launcher/v1/launcher/latest?platform=" + Uri.EscapeDataString(platform)), cancel);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        try
        {
            using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
            var description = answer.RootElement.GetProperty("description").GetString()!;
            using var key = ECDsa.Create();
            key.ImportFromPem(trustedKeyPem);
            if (!key.VerifyData(Encoding.UTF8.GetBytes(description),
                    Convert.FromBase64String(answer.RootElement.GetProperty("signature").GetString()!), HashAlgorithmName.SHA256))
                throw new InvalidDataException("The launcher update is not signed by the trusted key.");
            using var json = JsonDocument.Parse(description);
            var root = json.RootElement;
            var update = new LauncherUpdate(root.GetProperty("version").GetString()!,
                root.GetProperty("size").GetInt64(), root.GetProperty("sha256").GetString()!);
            return root.GetProperty("platform").GetString() == platform
                && Version.TryParse(update.Version, out var offered) && offered > current ? update : null;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException("The launcher update description is unreadable.", e);
        }
    }

    public static async Task DownloadAsync(HttpClient http, Uri serviceBase, LauncherUpdate update, string archive,
        IProgress<long>? progress, CancellationToken cancel)
    {
        if (File.Exists(archive)) File.Delete(archive);
        await new VerifiedDownloader(http).DownloadAsync(
            new DownloadSpec(new Uri(serviceBase, "launcher/v1/launcher/archive/" + update.Sha256), update.Size, update.Sha256),
            archive, progress is null ? null : new Progress<DownloadProgress>(n => progress.Report(n.Received)), cancel);
    }

    /// <summary>Unpacks the zip into folder. An entry that would land outside it, or a corrupt
    /// archive, is InvalidDataException.</summary>
    public static void Extract(string archive, string folder)
    {
        folder = Path.GetFullPath(folder);
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        Directory.CreateDirectory(folder);
        using var zip = ZipFile.OpenRead(archive);
        foreach (var entry in zip.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(folder, entry.FullName));
            if (!target.StartsWith(folder + Path.DirectorySeparatorChar))
                throw new InvalidDataException("An archive entry lies outside the update folder.");
            if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(target); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    /// <summary>Copies the staged root's files over the install root, keeping relative paths and
    /// executable bits (File.Copy keeps the mode). Each file is written beside its target and then moved
    /// over it.</summary>
    public static void Apply(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination + ".new", overwrite: true);
            File.Move(destination + ".new", destination, overwrite: true);
        }
    }

    /// <summary>Removes what earlier attempts left in root/.update; what is still in use stays.</summary>
    public static void Cleanup(string root)
    {
        var staging = Path.Combine(root, ".update");
        if (!Directory.Exists(staging)) return;
        foreach (var entry in Directory.EnumerateFileSystemEntries(staging))
        {
            try
            {
                if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                else File.Delete(entry);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The folder that holds the launcher's files.</summary>
    public static string InstallRoot(string executable) => Path.GetDirectoryName(Path.GetFullPath(executable))!;

    /// <summary>The name of the public download, download/launcher/{name}.</summary>
    public static string PublicName(string platform) => $"obmelio-{platform}.zip";
}
