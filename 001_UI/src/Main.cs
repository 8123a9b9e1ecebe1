/*
 * Main is the launcher's root Godot control. _Ready runs Start and logs any failure, and smoke or
 * capture runs then quit with code 1. FitWindowToScreen shrinks a windowed launcher to fit the
 * screen. In editor builds, LocalTestService probes for a local test service and DevSession asks
 * it for a session. CreateService builds the access service for a base URL, with storage kept
 * apart for each service, and it seeds an in-memory session store when _devSession is already set.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ObmeLio.Core;
using ObmeLio.UI;
using System;
using System.Text.Json;
using Godot;
using Console = System.Console;
using HttpClient = System.Net.Http.HttpClient;

public partial class Main : Control
{
    /// <summary>
    /// CreateService also returns this unconfigured type when the URL is malformed or not allowed.
    /// </summary>
    private IAccessService _service = new UnconfiguredAccessService();
    /// <summary>
    /// CreateService creates this client with a 20-second timeout and a user agent, then hands it
    /// to the access service.
    /// </summary>
    private HttpClient _http;
    private CancellationTokenSource _signInCancel;
    private VBoxContainer _products;
    private Label _name, _description, _availability, _status;
    private TextureRect _cover, _backdrop;
    private HSeparator _availabilityRule;
    private TierBadge _tierBadge, _joinBadge;
    private TierBadge _requirement;
    private Button _refresh;
    private const string PatreonPage = "https://www.patreon.com/examplecreator";
    private TextureRect _nameIcon;
    private int _iconGeneration;
    private HBoxContainer _installedActions;
    private ColorRect _backdropShade;
    private VBoxContainer _detail;
    private Button _download, _signIn, _cancelDownload;
    private WindowButton _settingsButton;
    private ConfirmationDialog _redeemDialog;
    private LineEdit _redeemCode;
    private ConfirmationDialog _agreementDialog;
    private Label _agreementText;
    private ScrollContainer _agreementScroll;
    private CatalogSnapshot _catalog;
    private string _selected;
    private int _catalogGeneration, _coverGeneration;
    private ReleaseInstaller _installer;
    private HttpClient _downloads;
    private CancellationTokenSource _installCancel;
    private VersionSelect _offers;
    private ProgressBar _progress;
    private TransferLine _transfer;
    private Product _current;
    private HBoxContainer _locationRow;
    private Label _location, _space;
    private Button _locationButton, _moveButton, _uninstallButton;
    private FileDialog _locationDialog;
    private bool _choosingMove;
    private CancellationTokenSource _moveCancel;
    private ConfirmationDialog _confirm;
    private System.Action _confirmed;
    const int RedeemItem = 0, SignOutItem = 1;
    private BlurMenu _settingsOpen;
    private Tween _statusFade;
    private bool _paused;
    private string _agreementProduct;
    private bool _agreementOffered, _agreementBusy;

    public override async void _Ready()
    {
        // _Ready is async void, so Start's exceptions are caught and logged here instead of
        // escaping the method.
        try { await Start(); }
        catch (System.Exception exception)
        {
            GD.PushError(exception.ToString());
            // In automated smoke or capture runs, a failed start exits with code 1 so the run is
            // seen as failed.
            if (OS.GetCmdlineUserArgs().Any(a => a.StartsWith("--smoke") || a.StartsWith("--capture=")))
                GetTree().Quit(1);
        }
    }

    // On a monitor smaller than the design, shrink the window so it still fits.
    private void FitWindowToScreen()
    {
        var window = GetWindow();
        // Only a windowed launcher on a real display is resized, so fullscreen and headless runs
        // keep their size.
        if (window.Mode != Window.ModeEnum.Windowed || DisplayServer.GetName() == "headless") return;
        var usable = DisplayServer.ScreenGetUsableRect(window.CurrentScreen);
        var size = window.Size;
        // Zero or negative sizes would break the ratio below, so they leave the window untouched.
        if (usable.Size.X <= 0 || usable.Size.Y <= 0 || size.X <= 0 || size.Y <= 0) return;
        const float margin = 0.9f;
        // For example, a 1600x900 usable area and a 1920x1080 window give min(1440/1920, 810/1080)
        // = 0.75, so the window becomes 1440x810 at usable.Position + (80, 45).
        var scale = Mathf.Min(1f, Mathf.Min(usable.Size.X * margin / size.X,
                                            usable.Size.Y * margin / size.Y));
        // Min with 1 means a window that already fits within 90% of the screen is never enlarged.
        if (scale >= 1f) return;
        window.Size = new Vector2I((int)(size.X * scale), (int)(size.Y * scale));
        window.Position = usable.Position + (usable.Size - window.Size) / 2;
    }

    private string _gateLink;
    private string _selfUpdateRoot;
    private bool _launcherChecking;
    private string _updateLink;
    private int _backdropGeneration;
    private StoredSession _devSession;
    private bool _localTest, _checking, _updateHandedOff;
    private PanelContainer _gate;
    private Label _gateText;
    private ProgressBar _gateBar;
    private Button _gateButton, _launcherUpdate;
    private string _stagedUpdate;

    private async Task<StoredSession> DevSession(string url)
    {
        using var probe = new HttpClient { Timeout = System.TimeSpan.FromSeconds(5) };
        // The persona comes from the environment only if it is non-empty ASCII letters, otherwise
        // "creator" is used, so the query string stays plain.
        var persona = System.Environment.GetEnvironmentVariable("CALROTRO_TEST_PERSONA") is { Length: > 0 } value
                      && value.All(System.Char.IsAsciiLetter) ? value : "creator";
        // GetProperty throws if "session" or "expires_at" is missing, and that exception reaches
        // the caller.
        using var grant = JsonDocument.Parse(await probe.GetStringAsync(
            url + "dev/session?persona=" + persona, _lifetime.Token));
        return new StoredSession(grant.RootElement.GetProperty("session").GetString()!,
                                 grant.RootElement.GetProperty("expires_at").GetInt64());
    }

    /// <summary>
    /// Returns the base URL ending in "/" when a local test service answers, and sets _localTest;
    /// otherwise returns null.
    /// </summary>
    private async Task<string> LocalTestService(string explicitUrl = null)
    {
        // Probing only happens in editor builds, and an explicit CALROTRO_ACCESS_URL wins over
        // auto-detecting a local test service unless a URL is passed in.
        if (!OS.HasFeature("editor")
            || explicitUrl == null
               && !string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("CALROTRO_ACCESS_URL")))
            return null;
        // Ports outside 1024 to 65535 and unparsable values fall back to 8787.
        var port = int.TryParse(System.Environment.GetEnvironmentVariable("CALROTRO_DEV_PORT"), out var value)
                   && value is > 1023 and < 65536 ? value : 8787;
        var url = explicitUrl ?? $"http://localhost:{port}/";
        try
        {
            using var probe = new HttpClient { Timeout = System.TimeSpan.FromMilliseconds(800) };
            var ping = await probe.GetStringAsync(url + "dev/ping", _lifetime.Token);
            // A reply without the dev-service marker counts as no local service.
            if (!ping.Contains("\"calrotro_dev_service\":true")) return null;
            _localTest = true;
            return url;
        }
        catch (System.Exception) { return null; }
    }

    private IAccessService CreateService(string overrideUrl)
    {
        var raw = overrideUrl ?? System.Environment.GetEnvironmentVariable("CALROTRO_ACCESS_URL");
        System.Uri uri;
        try { uri = string.IsNullOrWhiteSpace(raw) ? CalrotroAccessService.Production : new System.Uri(raw.Trim().TrimEnd('/') + "/"); }
        catch (System.UriFormatException) { return new UnconfiguredAccessService(); }
        if (!CalrotroAccessService.IsAllowedServiceUrl(uri)) return new UnconfiguredAccessService();
        // The first 6 bytes of SHA-256 give a 12-hex-character folder name, so each service URL
        // keeps its own data.
        var serviceKey = System.Convert.ToHexStringLower(System.Security.Cryptography.SHA256
            .HashData(System.Text.Encoding.UTF8.GetBytes(uri.AbsoluteUri))[..6]);
        var store = Godot.ProjectSettings.GlobalizePath("user://");
        var serviceData = System.IO.Path.Combine(store, "services", serviceKey);
        // Only Production uses the default membership pass path, and other services keep theirs
        // under test-store.
        _passPath = uri == CalrotroAccessService.Production
            ? AccessStore.DefaultPath() : System.IO.Path.Combine(serviceData, "test-store", "membership.pass");
        // A dev session lives only in memory, while stored sessions use DPAPI on Windows and an
        // owner-only JSON file elsewhere.
        ISessionStore sessions = _devSession != null ? new MemorySessionStore()
            : OperatingSystem.IsWindows() ? new DpapiSessionStore(System.IO.Path.Combine(serviceData, "session.bin"))
            : new OwnerOnlySessionStore(System.IO.Path.Combine(serviceData, "session.json"));
        if (_devSession != null) sessions.Save(_devSession);
        _http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ObmeLio/0.1");
        // The sign-in callback opens the URL with the system shell and reports success only when
        // ShellOpen returns Ok.
        return new CalrotroAccessService(_http, uri, serviceData, sessions,
            target => OS.ShellOpen(target.AbsoluteUri) == Error.Ok);
    }
}
