/*
 * Sets up the release installer and refreshes the catalog status. CreateInstaller picks the
 * trusted public key, the install root and the download client, and stores them in fields. Refresh
 * updates the launcher, loads the catalog and reports success only when the catalog came from
 * online.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using ObmeLio.Core;
using Environment = System.Environment;
using HttpClient = System.Net.Http.HttpClient;

public partial class Main : Control
{
    private async Task CreateInstaller(CalrotroAccessService service)
    {
        var trust = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEgFiakf4jAmU6lO+blVnjmrmiYwSe\nUQ/CxzZtamzdRaqsLYxZCdNg1Eb1Bxf3Wc+uglVDpnpxdSsfYWGR9MHOfg==\n-----END PUBLIC KEY-----";
        if (_localTest)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                trust = await client.GetStringAsync(
                    new Uri(service.BaseUrl, "dev/release-key"),
                    _lifetime.Token);
            }
            catch (Exception)
            {
                // If the dev key cannot be fetched, the method returns before _trust or _installer
                // are assigned.
                return;
            }
        }
        _trust = trust;

        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Calrotro", _localTest ? "Test Products" : "Products");
        if (_localTest)
        {
            var explicitRoot = Environment.GetEnvironmentVariable("CALROTRO_INSTALL_ROOT");
            if (explicitRoot is { Length: > 0 })
            {
                root = explicitRoot;
            }
        }
        var cmdlineArgs = OS.GetCmdlineUserArgs();
        string? folderOverride = null;
        // The measure root is read only with --smoke-install, and it wins over CALROTRO_INSTALL_ROOT
        // even outside local test.
        if (cmdlineArgs.Contains("--smoke-install"))
        {
            var arg = cmdlineArgs.FirstOrDefault(
                static a => a.StartsWith("--measure-root="));
            if (arg != null)
            {
                // Slicing from index 15 drops the "--measure-root=" prefix, so
                // "--measure-root=D:\m" yields "D:\m".
                folderOverride = arg[15..];
            }
        }
        // A value of three characters or fewer, such as "C:\", is ignored and the earlier root
        // stays.
        if (folderOverride is { Length: > 3 })
        {
            root = folderOverride;
        }
        // The client-wide timeout is disabled so that long downloads are not cut off by it.
        _downloads = new HttpClient(_downloadRequests)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _downloads.DefaultRequestHeaders.UserAgent.ParseAdd("ObmeLio/0.1");
        // FixedConnections is set only in local test with a positive integer in the variable.
        // BatchRanges is 1 only when a measure root was given and --measure-single-ranges is
        // present.
        _installer = new ReleaseInstaller(_downloads, service.BaseUrl, trust, root)
        {
            FixedConnections = _localTest
                && int.TryParse(
                    Environment.GetEnvironmentVariable("CALROTRO_TEST_DOWNLOAD_CONNECTIONS"),
                    out var connections)
                && connections > 0
                ? connections : null,
            BatchRanges = folderOverride is null
                || !cmdlineArgs.Contains("--measure-single-ranges") ? null : 1,
        };
    }

    private async void Refresh()
    {
        if (!_service.Status.Configured)
        {
            Status = "Not connected";
            return;
        }

        // A call made while a check is running returns at once. The finally block clears the flag
        // even when LoadCatalog throws.
        if (_checking)
        {
            return;
        }
        _checking = true;
        try
        {
            UpdateLauncher();
            await LoadCatalog();
            // For any other catalog source, Status keeps its earlier value.
            if (_catalog?.Source == CatalogSource.Online)
            {
                Status = "Up to date";
            }
        }
        finally
        {
            _checking = false;
        }
    }
}
