/*
 * Drives CalrotroAccessService end to end against a test server from Served.StartAsync, with a
 * fresh server and data folder per test, released by await using. Tests change server state
 * mid-run, through SetTier, ExpireSessions, AddInvitation, ReviseAgreement or Stop, and check how
 * the next service call reflects it. The helpers keep the usual order: sign in, accept pending
 * terms, then read the catalogue. Product access moves from SignInRequired through TermsRequired
 * or Locked to Available. Files under the data folder are read directly to check caching,
 * refetching and clearing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using ObmeLio.Core;
using Xunit;

namespace ObmeLio.Tests;

public class AccessServiceTests
{
    /// <summary>
    /// Single throws when the id is missing or listed twice, so each lookup also asserts the
    /// product appears exactly once.
    /// </summary>
    static Product Find(CatalogSnapshot snapshot, string id) => snapshot.Products.Single(p => p.Id == id);

    static Task<CatalogSnapshot> Catalog(CalrotroAccessService service) => service.GetCatalogAsync(default);

    /// <summary>
    /// Accepts every pending agreement and expects each to answer accepted. A null terms list, as
    /// given signed out or when the service fails, counts as none, so the loop does nothing. The
    /// same service is returned so callers can chain it.
    /// </summary>
    static async Task<CalrotroAccessService> Accept(CalrotroAccessService service)
    {
        foreach (var terms in await service.GetTermsAsync(null, default) ?? [])
            Assert.Equal("accepted", await service.AcceptTermsAsync(terms, default));
        return service;
    }

    /// <summary>Ends the service mid-test; Served's own disposal runs again at the end.</summary>
    static async Task Stop(Served served) => await served.Server.DisposeAsync();

    /// <summary>Passes requests through and records each answer's status.</summary>
    sealed class Recorder() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Filled in the order answers arrive, which the revalidation test compares as an exact
        /// sequence.
        /// </summary>
        public readonly List<HttpStatusCode> Statuses = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            var response = await base.SendAsync(request, cancel);
            Statuses.Add(response.StatusCode);
            return response;
        }
    }

    // Catalogue

    [Fact]
    public async Task SignedOutCatalogueIsPublicAndNeedsSignIn()
    {
        await using var served = await Served.StartAsync();
        var snapshot = await Catalog(served.Service(new MemorySessionStore()));
        Assert.Equal(CatalogSource.Online, snapshot.Source);
        Assert.Null(snapshot.Account);
        Assert.Equal(["culture", "sample-pack"], snapshot.Products.Select(p => p.Id));
        Assert.All(snapshot.Products, p =>
        {
            Assert.Equal(ProductAccess.SignInRequired, p.Access);
            // Both are 64 lowercase hex characters, the form of a SHA-256 digest; the media test
            // below checks a cover against the hash of its bytes.
            Assert.Matches("^[0-9a-f]{64}$", p.Cover);
            Assert.Matches("^[0-9a-f]{64}$", p.Icon);
        });
        var culture = Find(snapshot, "culture");
        Assert.Equal(6, culture.Versions!.Count);
        // Distinct lets several entries be flagged current, as long as every one of them names
        // 1.1.0.
        Assert.Equal(["1.1.0"], culture.Versions.Where(v => v.Current).Select(v => v.Version).Distinct());
        Assert.Null(Find(snapshot, "sample-pack").Versions);
    }

    [Fact]
    public async Task SignedInCatalogueFollowsAgreementAndTier()
    {
        await using var served = await Served.StartAsync();
        var service = await served.SignedIn("creator");
        var before = await Catalog(service);
        Assert.Equal(new CatalogAccount("creator", null), before.Account);
        Assert.Equal(ProductAccess.TermsRequired, Find(before, "culture").Access);
        Assert.Equal(ProductAccess.Locked, Find(before, "sample-pack").Access);
        Assert.Equal("Gold", Find(before, "sample-pack").RequiredTier);

        await Accept(service);
        Assert.Equal(ProductAccess.Available, Find(await Catalog(service), "culture").Access);

        // The tier changes on the server only. The next catalogue read picks it up with the same
        // session, without signing in again.
        served.Server.SetTier("creator", "Gold");
        var gold = await Catalog(service);
        Assert.Equal("Gold", gold.Account?.Tier);
        Assert.Equal(ProductAccess.Available, Find(gold, "sample-pack").Access);
    }

    // Cache

    [Fact]
    public async Task SecondCatalogueRevalidatesWith304AndIsStillOnline()
    {
        await using var served = await Served.StartAsync();
        var recorder = new Recorder();
        using var http = new HttpClient(recorder);
        // Built directly instead of through served.Service so the recording handler sits under the
        // HttpClient. The opener returning false never matters here, since this test does not sign
        // in.
        var service = new CalrotroAccessService(http, served.Base, Path.Combine(served.Folder, "data"), new MemorySessionStore(), _ => false);
        var first = await Catalog(service);
        var second = await Catalog(service);
        // The second read revalidates and gets 304 Not Modified. The service still reports an
        // online source and returns a new snapshot object with the same products.
        Assert.Equal([HttpStatusCode.OK, HttpStatusCode.NotModified], recorder.Statuses);
        Assert.Equal(CatalogSource.Online, second.Source);
        Assert.NotSame(first, second);
        Assert.Equal(first.Products.Select(p => p.Id), second.Products.Select(p => p.Id));
    }

    [Fact]
    public async Task CatalogueFallsBackToCacheOrFailsWhenServiceIsGone()
    {
        await using var served = await Served.StartAsync();
        var service = served.Service(new MemorySessionStore());
        var online = await Catalog(service);
        await Stop(served);
        var cached = await Catalog(service);
        Assert.Equal(CatalogSource.Cached, cached.Source);
        Assert.Equal(online.Products.Select(p => p.Id), cached.Products.Select(p => p.Id));
        // A service given the empty data folder has nothing cached to fall back on, so the failure
        // surfaces as ServiceUnavailableException.
        var empty = served.Service(new MemorySessionStore(), data: "empty");
        await Assert.ThrowsAsync<ServiceUnavailableException>(() => Catalog(empty));
    }

    [Fact]
    public async Task ExpiredSessionFallsBackToPublicCatalogue()
    {
        await using var served = await Served.StartAsync();
        var service = await served.SignedIn("creator");
        Assert.NotNull((await Catalog(service)).Account);
        // Sessions expire on the server side only; the service learns of it on its next catalogue
        // read.
        served.Server.ExpireSessions();
        var snapshot = await Catalog(service);
        Assert.Equal(CatalogSource.Online, snapshot.Source);
        Assert.Null(snapshot.Account);
        Assert.All(snapshot.Products, p => Assert.Equal(ProductAccess.SignInRequired, p.Access));
        // The rejected session is dropped: the service reports signed out and deletes the
        // signed-in catalogue cache file.
        Assert.False(service.Status.SignedIn);
        Assert.False(File.Exists(Path.Combine(served.Folder, "data", "catalog-account.json")));
    }

    // Media

    [Fact]
    public async Task MediaMatchesItsHashAndIsRefetchedWhenTheCopyIsDamaged()
    {
        await using var served = await Served.StartAsync();
        var service = served.Service(new MemorySessionStore());
        var sha = Find(await Catalog(service), "culture").Cover!;
        var bytes = await service.GetMediaAsync(sha, default);
        Assert.Equal(sha, Convert.ToHexStringLower(SHA256.HashData(bytes!)));

        var copy = Path.Combine(served.Folder, "data", "media", sha);
        Assert.Equal(bytes, File.ReadAllBytes(copy));
        // Damaging the copy under data/media must not reach the caller: the next read gives the
        // original bytes and rewrites the copy with them.
        File.WriteAllText(copy, "junk");
        Assert.Equal(bytes, await service.GetMediaAsync(sha, default));
        Assert.Equal(bytes, File.ReadAllBytes(copy));
    }

    [Fact]
    public async Task MediaRefusesInvalidOrUnknownHash()
    {
        await using var served = await Served.StartAsync();
        var service = served.Service(new MemorySessionStore());
        await Catalog(service);
        // A name that climbs out of media/ must not reach (or delete) the catalogue cache beside it.
        Assert.Null(await service.GetMediaAsync("../catalog-public.json", default));
        Assert.True(File.Exists(Path.Combine(served.Folder, "data", "catalog-public.json")));
        // A well-formed hash the server does not know also gives null, and neither refused call
        // leaves a media folder behind.
        Assert.Null(await service.GetMediaAsync(new string('0', 64), default));
        Assert.False(Directory.Exists(Path.Combine(served.Folder, "data", "media")));
    }

    // Browser sign-in and sign-out

    [Fact]
    public async Task BrowserSignInThenSignOutRevokesTheSession()
    {
        await using var served = await Served.StartAsync();
        using var browser = new HttpClient();
        Task<HttpResponseMessage>? visit = null;
        var store = new MemorySessionStore();
        // The opener plays the browser: it starts a real GET of the sign-in address and reports
        // that a browser opened. The visit is awaited later to check that the page answered OK.
        var service = served.Service(store, u => { visit = browser.GetAsync(u); return true; });
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await service.SignInAsync(limit.Token);
        Assert.True(service.Status.SignedIn);
        Assert.Equal(HttpStatusCode.OK, (await visit!).StatusCode);
        Assert.Equal("patron", (await Catalog(service)).Account?.Role);

        var token = store.Load()!.Token;
        await service.SignOutAsync(default);
        Assert.False(service.Status.SignedIn);
        Assert.Null(store.Load());
        // Sending the old token straight to the catalogue gets 401, showing that sign-out revoked
        // the session on the server and not only locally.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(served.Base, "launcher/v1/catalogue"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.Unauthorized, (await served.Http.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task SignInFailsWhenNoBrowserOpens()
    {
        await using var served = await Served.StartAsync();
        var service = served.Service(new MemorySessionStore(), _ => false);
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The ten-second limit only keeps a hang from stalling the suite; ThrowsAsync needs
        // exactly SignInException, so a cancellation would fail the test.
        var error = await Assert.ThrowsAsync<SignInException>(() => service.SignInAsync(limit.Token));
        Assert.Equal("browser", error.Code);
        Assert.False(service.Status.SignedIn);
    }

    // Invitations

    [Fact]
    public async Task InvitationIsAcceptedOnceAndUnlocksItsProduct()
    {
        await using var served = await Served.StartAsync();
        var service = await served.SignedIn("creator");
        served.Server.AddInvitation("ONCE-1", "sample-pack");
        // Surrounding spaces are trimmed before the code is used. The second try fails as invalid
        // because each invitation is accepted once.
        Assert.Equal(new RedeemResult(true, "accepted"), await service.RedeemAsync(" ONCE-1 ", default));
        Assert.Equal(new RedeemResult(false, "invalid"), await service.RedeemAsync("ONCE-1", default));
        // The invitation grants the product but not the agreement, so access stops at
        // TermsRequired here, where terms were never accepted.
        Assert.Equal(ProductAccess.TermsRequired, Find(await Catalog(service), "sample-pack").Access);
    }

    [Fact]
    public async Task InvitationLinkIsAccepted()
    {
        await using var served = await Served.StartAsync();
        var service = await served.SignedIn("creator");
        served.Server.AddInvitation("LINK-2", "sample-pack");
        // The code is taken from the link's last path segment, and its query is dropped.
        Assert.Equal(new RedeemResult(true, "accepted"), await service.RedeemAsync("https://x.example/join/LINK-2?ref=1", default));
    }

    [Fact]
    public async Task RepeatedMissesMakeRedeemBusy()
    {
        await using var served = await Served.StartAsync();
        var service = await served.SignedIn("creator");
        // After five distinct misses in a row, a sixth unknown code is answered busy: the limit
        // counts misses, not repeats of one code.
        for (var i = 0; i < 5; i++) Assert.Equal("invalid", (await service.RedeemAsync("nope" + i, default)).Outcome);
        Assert.Equal(new RedeemResult(false, "busy"), await service.RedeemAsync("nope", default));
    }

    [Fact]
    public async Task RedeemSignedOutAsksForSignIn()
    {
        await using var served = await Served.StartAsync();
        served.Server.AddInvitation("KEEP-3", "sample-pack");
        var service = served.Service(new MemorySessionStore());
        Assert.Equal(new RedeemResult(false, "sign_in"), await service.RedeemAsync("KEEP-3", default));
    }

    // Terms

    [Fact]
    public async Task TermsArePendingThenAccepted()
    {
        await using var served = await Served.StartAsync();
        var service = await served.SignedIn("creator");
        var pending = Assert.Single((await service.GetTermsAsync(null, default))!);
        Assert.Contains("decompile", pending.Body);
        Assert.Equal("accepted", await service.AcceptTermsAsync(pending, default));
        Assert.Empty((await service.GetTermsAsync(null, default))!);
        Assert.Empty((await service.GetTermsAsync("culture", default))!);
    }

    [Fact]
    public async Task AcceptingRevisedTermsWithOldTextIsChanged()
    {
        await using var served = await Served.StartAsync();
        var service = await served.SignedIn("creator");
        var old = Assert.Single((await service.GetTermsAsync(null, default))!);
        // The agreement changes on the server after the old text was fetched.
        served.Server.ReviseAgreement("Revised: you must not decompile anything at all.");
        Assert.Equal("changed", await service.AcceptTermsAsync(old, default));
        // Accepting the stale text answers changed and grants nothing, so culture still needs
        // terms.
        Assert.Equal(ProductAccess.TermsRequired, Find(await Catalog(service), "culture").Access);
    }

    [Fact]
    public async Task TermsAreNullSignedOutOrWhenServiceFails()
    {
        await using var served = await Served.StartAsync();
        Assert.Null(await served.Service(new MemorySessionStore()).GetTermsAsync(null, default));
        var service = await served.SignedIn("creator");
        await Stop(served);
        // A failed terms call gives null instead of throwing and keeps the session: the service
        // still reports signed in.
        Assert.Null(await service.GetTermsAsync(null, default));
        Assert.True(service.Status.SignedIn);
    }

    // Membership pass

    [Fact]
    public async Task MembershipPassIsWrittenOwnerOnlyOnceTermsAreAccepted()
    {
        await using var served = await Served.StartAsync();
        var service = await served.SignedIn("creator");
        var path = Path.Combine(served.Folder, "pass", "membership.pass");
        // Before terms are accepted, the refresh answers terms_required and writes no file; a null
        // answer means the pass was written.
        Assert.Equal("terms_required", await service.RefreshMembershipAsync(path, default));
        Assert.Null(AccessStore.WrittenAt(path));

        await Accept(service);
        Assert.Null(await service.RefreshMembershipAsync(path, default));
        Assert.NotNull(AccessStore.WrittenAt(path));
        Assert.Matches(@"^[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+$", File.ReadAllText(path));
        // Unix file modes are checked only off Windows, where File.GetUnixFileMode is not
        // supported.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));

        AccessStore.Clear(path);
        Assert.Null(AccessStore.WrittenAt(path));
    }
}
