namespace ObmeLio.Core;

/// <summary>The access service of a launcher that has no service: its catalogue is the one
/// built-in product, which offers no release, and nothing can be signed in to.</summary>
public sealed class UnconfiguredAccessService : IAccessService
{
    public ServiceStatus Status => new(false, false, "Not connected");

    public Task<CatalogSnapshot> GetCatalogAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new CatalogSnapshot(CatalogSource.Bootstrap, null,
        [
            new Product("calrotro", "Calrotro Projects", "Connect to Calrotro Access to see the projects.",
                "", null, null, null, ProductAccess.SignInRequired, null, [], null, null),
        ]));

    public Task SignInAsync(CancellationToken cancellationToken) =>
        Task.FromException(new SignInException("unavailable"));

    public Task SignOutAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task<byte[]> GetMediaAsync(string sha256, CancellationToken cancellationToken) =>
        Task.FromResult<byte[]>(null!);

    public Task<RedeemResult> RedeemAsync(string code, CancellationToken cancellationToken) =>
        Task.FromResult(new RedeemResult(false, "unavailable"));
}
