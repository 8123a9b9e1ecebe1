using Godot;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ObmeLio.Core;

/// <summary>
/// The catalog shell: trusted products from the catalog, each with its
/// releases. Selecting a product compares every release the catalog offers to
/// your build and surfaces what to do about it: install, update, current.
/// Installed titles are launched from here as well.
/// </summary>
public partial class Main : Control
{
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Dictionary<string, Button> _rows = [];
    /// <summary>
    /// Static, so cached icons are shared by every Main instance.
    /// </summary>
    private static readonly Dictionary<string, ImageTexture> Icons = [];
    private ReleaseOffer[] _visibleOffers = [];
    /// <summary>
    /// Pinned key the catalog is verified against; changing it changes which catalogs are accepted.
    /// </summary>
    private string _trust = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEgFiakf4jAmU6lO+blVnjmrmiYwSe\nUQ/CxzZtamzdRaqsLYxZCdNg1Eb1Bxf3Wc+uglVDpnpxdSsfYWGR9MHOfg==\n-----END PUBLIC KEY-----";
    private string _passPath = "";
    private readonly CountingHandler _downloadRequests = new();
    private IReadOnlyList<AccessTerms> _agreementTerms = [];

    private static readonly Color Warning = new("e5a35a");
    private static readonly Dictionary<string, ImageTexture> Blurred = [];

    /// <summary>Counts real requests; it decides nothing by itself.</summary>
    private sealed class CountingHandler : DelegatingHandler
    {
        private int _count;

        /// <summary>
        /// Wraps a fresh socket handler, so this counter sees every request sent through it.
        /// </summary>
        public CountingHandler() : base(new SocketsHttpHandler())
        {
        }

        /// <summary>Requests that reached the network, failed or not.</summary>
        public int Count => _count;

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancel)
        {
            // Atomic because requests may run concurrently; counted before delegating, so failed
            // or cancelled requests still count.
            Interlocked.Increment(ref _count);
            return base.SendAsync(request, cancel);
        }
    }
}
