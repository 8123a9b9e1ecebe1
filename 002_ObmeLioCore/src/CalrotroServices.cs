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
    TermsRequired
}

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
    /// PEM-encoded public key for checking release signatures.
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
    /// Returns null when no session is stored.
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
    /// Media is requested by its SHA-256 hash and returned as raw bytes.
    /// </summary>
    Task<byte[]> GetMediaAsync(string sha256, CancellationToken cancellationToken);
    Task<RedeemResult> RedeemAsync(string code, CancellationToken cancellationToken);
}
