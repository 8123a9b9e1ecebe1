using System.Text.Json;
using CalrotroAccess;
using ObmeLio.Core;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ObmeLio.Tests;

/// <summary>The access service replacement on a free loopback port, with a scratch folder.</summary>
public sealed class Served : IAsyncDisposable
{
    public required AccessServer Server { get; init; }
    public HttpClient Http { get; } = new();
    public string Folder { get; } = Directory.CreateTempSubdirectory("obmelio-").FullName;
    public Uri Base => Server.BaseUrl;

    public static async Task<Served> StartAsync(string? launcherFolder = null, string? launcherVersion = null) =>
        new() { Server = await AccessServer.StartAsync("http://127.0.0.1:0", launcherFolder, launcherVersion) };

    /// <summary>
    /// Each service keeps its data in a named subfolder of Folder, and the default browser callback
    /// returns false.
    /// </summary>
    public CalrotroAccessService Service(ISessionStore store, Func<Uri, bool>? openBrowser = null, string data = "data") =>
        new(Http, Base, Path.Combine(Folder, data), store, openBrowser ?? (_ => false));

    /// <summary>A service signed in as the persona's account through dev/session.</summary>
    public async Task<CalrotroAccessService> SignedIn(string persona, string data = "data")
    {
        // GetProperty throws if the response lacks the session or expires_at property.
        using var grant = JsonDocument.Parse(await Http.GetStringAsync(new Uri(Base, "dev/session?persona=" + persona)));
        var store = new MemorySessionStore();
        store.Save(new StoredSession(grant.RootElement.GetProperty("session").GetString()!,
            grant.RootElement.GetProperty("expires_at").GetInt64()));
        return Service(store, data: data);
    }

    /// <summary>Signed in, with the pending agreement accepted.</summary>
    public async Task<CalrotroAccessService> Agreed(string persona)
    {
        var service = await SignedIn(persona);
        // A null terms list counts as empty, and every accepted term must answer "accepted".
        foreach (var terms in await service.GetTermsAsync(null, default) ?? [])
            Assert.Equal("accepted", await service.AcceptTermsAsync(terms, default));
        return service;
    }

    public Task<string> ReleaseKey() => Http.GetStringAsync(new Uri(Base, "dev/release-key"));

    /// <summary>
    /// The server stops first and the client is disposed after it; an IOException while deleting
    /// the folder is ignored so that disposal still completes.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        Http.Dispose();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
