/*
 * Shared data shapes and contracts for a product catalogue client: enums for release channel,
 * product access, release state and catalogue source, records for service status, catalogue
 * snapshots, products, redeem results and access terms, an embedded public key, and two
 * interfaces. One interface persists a stored session and the other covers catalogue retrieval,
 * sign-in, sign-out, media fetches and code redemption.
 */
namespace ObmeLio.Core;

public enum ReleaseChannel
{
    Stable,
    Preview,
    Dev
}

public enum ProductAccess
{
    SignInRequired,
    Available,
    Locked,
    RecheckRequired,
    Unavailable,
    TermsRequired,
    // Membership could not be checked.
    Unverified
}

public sealed record ServiceStatus(bool Configured, bool SignedIn, string Message);

public sealed record CatalogAccount(string? Role, string? Tier);

/// <summary>
/// Account is nullable, so a snapshot can list products with no account details; Source records
/// which CatalogSource produced the list.
/// </summary>
public sealed record CatalogSnapshot(CatalogSource Source, CatalogAccount? Account, IReadOnlyList<Product> Products);

/// <summary>
/// Icon, Cover and Background are media SHA-256s. Versions is null when the catalogue sends none.
/// </summary>
public sealed record Product(
    string Id,
    string Name,
    string Summary,
    string Description,
    string? Icon,
    string? Cover,
    string? Background,
    ProductAccess Access,
    string? RequiredTier,
    IReadOnlyList<ReleaseOffer> Releases,
    IReadOnlyList<ReleaseOffer>? Versions,
    string? InstallFolder);

public sealed record RedeemResult(bool Accepted, string Outcome);

public sealed record AccessTerms(string Id, string Scope, string Version, string Body);

public enum ReleaseState
{
    Uploading,
    Verifying,
    Ready,
    Published,
    Withdrawn
}

public enum CatalogSource
{
    Online,
    Cached,
    Bootstrap
}

public static class ReleaseTrust
{
    /// <summary>
    /// In this raw string literal the closing quotes' indentation is stripped from every line, so
    /// the PEM text starts at column zero.
    /// </summary>
    public const string PublicKeyPem = """
    -----BEGIN PUBLIC KEY-----
    MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEgFiakf4jAmU6lO+blVnjmrmiYwSe
    UQ/CxzZtamzdRaqsLYxZCdNg1Eb1Bxf3Wc+uglVDpnpxdSsfYWGR9MHOfg==
    -----END PUBLIC KEY-----
    """;
}

public interface ISessionStore
{
    /// <summary>
    /// The nullable return means callers must handle having no saved session.
    /// </summary>
    StoredSession? Load();
    void Save(StoredSession session);
    void Clear();
}

public interface IAccessService
{
    ServiceStatus Status { get; }
    Task<CatalogSnapshot> GetCatalogAsync(CancellationToken cancellationToken);
    Task SignInAsync(CancellationToken cancellationToken);
    Task SignOutAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The argument is the SHA-256 value that a Product's Icon, Cover or Background holds.
    /// </summary>
    Task<byte[]> GetMediaAsync(string sha256, CancellationToken cancellationToken);
    Task<RedeemResult> RedeemAsync(string code, CancellationToken cancellationToken);
}
