// Part of the stand-in for the access service the launcher talks to: the loopback web service
// (the dev/ and launcher/v1/ endpoints) over the Library's data and the accounts it keeps in memory.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalrotroAccess;

sealed class Account(string persona, string role)
{
  public readonly string Id = "acct_" + AccessServer.Token()[..16];
  public string Persona => persona;
  public string Role => role;
  public string? Tier;
  public readonly HashSet<string> Invited = [];
  public int Accepted = -1;          // revision of the agreement accepted, -1 none
  public int Misses;                 // invitation misses in a row
  public DateTimeOffset LockedUntil;
}

public sealed partial class AccessServer : IAsyncDisposable
{
  const int MissLimit = 5;
  static readonly TimeSpan SessionLife = TimeSpan.FromDays(30), GrantLife = TimeSpan.FromMinutes(10),
    CodeLife = TimeSpan.FromMinutes(5), Lockout = TimeSpan.FromMinutes(15);
  readonly WebApplication _app;
  readonly Library _lib;
  readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
  readonly object _gate = new();
  readonly Dictionary<string, Account> _accounts = [];
  readonly Dictionary<string, (Account Account, DateTimeOffset Expires)> _sessions = [];
  readonly Dictionary<string, (Release Release, DateTimeOffset Expires)> _grants = [];
  readonly Dictionary<string, (string Nonce, string Challenge, DateTimeOffset Expires)> _codes = [];
  readonly Dictionary<string, string> _invitations = [];      // code -> product
  string _agreement;
  int _revision = 1;
  readonly (byte[] Zip, string Sha256, string Version)? _launcher;

  [GeneratedRegex("^[A-Za-z0-9_-]{43}$")] private static partial Regex Token43();
  [GeneratedRegex("^[A-Za-z0-9_-]{1,128}$")] private static partial Regex Nonce();

  public Uri BaseUrl { get; private set; } = null!;

  AccessServer(WebApplication app, string? launcherFolder, string? launcherVersion)
  {
    _app = app;
    _lib = new Library(Path.Combine(AppContext.BaseDirectory, "CalrotroAccessData"));
    _agreement = _lib.AgreementText;
    foreach (var (persona, role) in _lib.Data.Personas) _accounts[persona] = new Account(persona, role);
    if (launcherFolder is not null && launcherVersion is not null)
    {
      using var zip = new MemoryStream();
      ZipFile.CreateFromDirectory(launcherFolder, zip);
      _launcher = (zip.ToArray(), Library.Hex(SHA256.HashData(zip.ToArray())), launcherVersion);
    }
    Map();
  }

  public static async Task<AccessServer> StartAsync(string url = "http://127.0.0.1:0", string? launcherFolder = null, string? launcherVersion = null)
  {
    var builder = WebApplication.CreateSlimBuilder();
    builder.WebHost.UseUrls(url);
    builder.Logging.SetMinimumLevel(LogLevel.Warning);
    // The host's Ctrl+C handling is left to Program, so a test process keeps its own.
    builder.Services.AddSingleton<IHostLifetime, QuietLifetime>();
    var server = new AccessServer(builder.Build(), launcherFolder, launcherVersion);
    await server._app.StartAsync();
    var bound = server._app.Urls.First();
    server.BaseUrl = new Uri(bound.TrimEnd('/') + "/");
    return server;
  }

  public async ValueTask DisposeAsync()
  {
    await _app.StopAsync();
    await _app.DisposeAsync();
    _key.Dispose();
  }

  /// <summary>Billing stand-in: the only way an account comes to hold a paid tier.</summary>
  public void SetTier(string persona, string? tier) { lock (_gate) Persona(persona).Tier = tier; }

  /// <summary>Billing stand-in: the only way an invitation code comes to be valid.</summary>
  public void AddInvitation(string code, string product)
  {
    if (!_lib.Data.Products.Any(p => p.Id == product)) throw new ArgumentException("Unknown product " + product);
    lock (_gate) _invitations[code] = product;
  }

  /// <summary>Publishes a new agreement text; every account must accept it again.</summary>
  public void ReviseAgreement(string body)
  {
    ArgumentException.ThrowIfNullOrEmpty(body);
    lock (_gate) { _agreement = body; _revision++; }
  }

  /// <summary>Ends every session and grant, as if their time had run out.</summary>
  public void ExpireSessions()
  {
    lock (_gate)
    {
      foreach (var key in _sessions.Keys.ToList()) _sessions[key] = _sessions[key] with { Expires = DateTimeOffset.MinValue };
      foreach (var key in _grants.Keys.ToList()) _grants[key] = _grants[key] with { Expires = DateTimeOffset.MinValue };
    }
  }

  Account Persona(string persona) =>
    _accounts.TryGetValue(persona, out var account) ? account : throw new ArgumentException("Unknown persona " + persona);

  internal static string Token() => Base64Url(RandomNumberGenerator.GetBytes(32));
  static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
  static long Unix(DateTimeOffset time) => time.ToUnixTimeSeconds();
  static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);
  string Sign(string text) => Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));
  string AgreementId => $"{_lib.Data.Agreement.Id}-{_revision}";
  string AgreementHash => Library.Hex(SHA256.HashData(Encoding.UTF8.GetBytes(_agreement)));

  static string? Bearer(HttpContext c) =>
    c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..].Trim() : null;

  Account? Session(HttpContext c)
  {
    lock (_gate)
      return Bearer(c) is { } token && _sessions.TryGetValue(token, out var s) && s.Expires > DateTimeOffset.UtcNow ? s.Account : null;
  }

  Release? Grant(HttpContext c)
  {
    lock (_gate)
      return Bearer(c) is { } token && _grants.TryGetValue(token, out var g) && g.Expires > DateTimeOffset.UtcNow ? g.Release : null;
  }

  static async Task<JsonElement?> Body(HttpContext c)
  {
    try
    {
      using var json = await JsonDocument.ParseAsync(c.Request.Body);
      return json.RootElement.ValueKind == JsonValueKind.Object ? json.RootElement.Clone() : null;
    }
    catch (JsonException) { return null; }
  }

  static string? Text(JsonElement? body, string name) =>
    body is { } b && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

  object Session(Account account)
  {
    var token = Token();
    var expires = DateTimeOffset.UtcNow + SessionLife;
    lock (_gate) _sessions[token] = (account, expires);
    return new { session = token, expires_at = Unix(expires) };
  }

  bool Entitled(Account a, ProductData p)
  {
    if (p.RequiredTier is null || a.Invited.Contains(p.Id)) return true;
    // Tiers are listed lowest first; a higher tier than the one required also grants it.
    var need = Array.IndexOf(_lib.Data.Tiers, p.RequiredTier);
    return need >= 0 && Array.IndexOf(_lib.Data.Tiers, a.Tier) >= need;
  }

  string Access(Account? a, ProductData p) =>
    a is null ? "sign_in_required" : !Entitled(a, p) ? "locked" : a.Accepted != _revision ? "terms_required" : "available";

  object Offer(Release r) => new
  {
    channel = "stable", platform = r.Platform, series = r.Product.Series, release = r.Id, version = r.Version.Version,
    kind = "full", bytes = r.Bytes, notes = r.Version.Notes, current = r.Current, label = r.Version.Label,
  };

  byte[] Catalogue(Account? a)
  {
    lock (_gate)
      return JsonSerializer.SerializeToUtf8Bytes(new
      {
        account = a is null ? null : new { role = a.Role, tier = a.Tier },
        products = _lib.Data.Products.Select(p =>
        {
          var releases = _lib.Releases.Where(r => r.Product == p).ToList();
          var item = new Dictionary<string, object?>
          {
            ["id"] = p.Id, ["name"] = p.Name, ["summary"] = p.Summary, ["description"] = p.Description,
            ["icon"] = _lib.MediaHash.GetValueOrDefault(p.Icon), ["cover"] = _lib.MediaHash.GetValueOrDefault(p.Cover),
            ["background"] = _lib.MediaHash.GetValueOrDefault(p.Background), ["access"] = Access(a, p),
            ["required_tier"] = p.RequiredTier, ["install_folder"] = p.InstallFolder,
            ["releases"] = releases.Where(r => r.Current).Select(Offer).ToList(),
          };
          // Every version per platform, newest first, when there is more than one to choose from.
          if (p.Versions.Length > 1)
            item["versions"] = releases.OrderBy(r => Array.IndexOf(_lib.Data.Platforms, r.Platform))
              .ThenByDescending(r => Array.IndexOf(p.Versions, r.Version)).Select(Offer).ToList();
          return item;
        }).ToList(),
      });
  }

  static IResult Tagged(HttpContext c, byte[] body)
  {
    var etag = "\"" + Library.Hex(SHA256.HashData(body))[..32] + "\"";
    c.Response.Headers.ETag = etag;
    c.Response.Headers.CacheControl = "no-cache";
    var match = c.Request.Headers.IfNoneMatch.SelectMany(v => (v ?? "").Split(','))
      .Any(v => v.Trim() is var t && (t == "*" || t == etag || t == "W/" + etag));
    return match ? Results.StatusCode(304) : Results.Bytes(body, "application/json");
  }

  IEnumerable<object> PendingTerms(Account a) => a.Accepted == _revision ? [] :
    [new { id = AgreementId, scope = _lib.Data.Agreement.Scope, version = _revision.ToString(), sha256 = AgreementHash, body = _agreement }];

  void Map()
  {
    var app = _app;
    app.MapGet("dev/ping", () => Results.Text("{\"calrotro_dev_service\":true}", "application/json"));
    app.MapGet("dev/session", (string? persona) =>
      persona is not null && _accounts.TryGetValue(persona, out var a) ? Results.Json(Session(a)) : Error(400, "unknown_persona"));
    app.MapGet("dev/release-key", () => Results.Text(_key.ExportSubjectPublicKeyInfoPem() + "\n", "application/x-pem-file"));

    app.MapGet("launcher/v1/catalogue/public", (HttpContext c) => Tagged(c, Catalogue(null)));
    app.MapGet("launcher/v1/catalogue", (HttpContext c) =>
      Session(c) is { } a ? Tagged(c, Catalogue(a)) : Results.Unauthorized());
    app.MapGet("launcher/v1/media/{sha256}", (string sha256) =>
      _lib.Media.TryGetValue(sha256, out var png) ? Results.Bytes(png, "image/png") : Results.NotFound());

    app.MapGet("launcher/v1/auth/start", (int? port, string? nonce, string? challenge) =>
    {
      if (port is not (> 0 and < 65536) || nonce is null || !Nonce().IsMatch(nonce) || challenge is null || !Token43().IsMatch(challenge))
        return Error(400, "invalid_request");
      var code = Token();
      lock (_gate) _codes[code] = (nonce, challenge, DateTimeOffset.UtcNow + CodeLife);
      return Results.Redirect($"http://127.0.0.1:{port}/obmelio/callback?nonce={nonce}&code={code}");
    });
    app.MapPost("launcher/v1/session", async (HttpContext c) =>
    {
      var body = await Body(c);
      var (code, verifier, nonce) = (Text(body, "code"), Text(body, "verifier"), Text(body, "nonce"));
      (string Nonce, string Challenge, DateTimeOffset Expires) pending;
      // A code is spent by its first exchange, right or wrong.
      lock (_gate)
        if (code is null || !_codes.Remove(code, out pending)) return Error(400, "invalid_grant");
      var challenge = verifier is { Length: > 0 and <= 128 } && Ascii.IsValid(verifier)
        ? Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) : null;
      if (pending.Expires <= DateTimeOffset.UtcNow || nonce != pending.Nonce || challenge != pending.Challenge)
        return Error(400, "invalid_grant");
      return Results.Json(Session(_accounts[_lib.Data.SignInPersona]));
    });
    app.MapPost("launcher/v1/session/revoke", (HttpContext c) =>
    {
      if (Session(c) is null) return Results.Unauthorized();
      lock (_gate) _sessions.Remove(Bearer(c)!);
      return Results.NoContent();
    });

    app.MapPost("launcher/v1/invitations/redeem", async (HttpContext c) =>
    {
      if (Session(c) is not { } a) return Results.Unauthorized();
      var code = Text(await Body(c), "code")?.Trim();
      lock (_gate)
      {
        var now = DateTimeOffset.UtcNow;
        if (a.LockedUntil > now) return Error(429, "busy");
        if (code is not null && _invitations.Remove(code, out var product))
        {
          a.Invited.Add(product);
          a.Misses = 0;
          return Results.Json(new { product });
        }
        // The miss that reaches the limit is still a plain 404; the calls after it are turned away.
        if (++a.Misses >= MissLimit) { a.LockedUntil = now + Lockout; a.Misses = 0; }
        return Error(404, "unknown_code");
      }
    });

    app.MapGet("launcher/v1/terms", (HttpContext c, string? product) =>
    {
      if (Session(c) is not { } a) return Results.Unauthorized();
      if (product is not null && !_lib.Data.Products.Any(p => p.Id == product)) return Error(404, "not_found");
      lock (_gate) return Results.Json(new { terms = PendingTerms(a).ToList() });
    });
    app.MapPost("launcher/v1/terms/accept", async (HttpContext c) =>
    {
      if (Session(c) is not { } a) return Results.Unauthorized();
      var body = await Body(c);
      lock (_gate)
      {
        if (Text(body, "terms_version_id") != AgreementId || Text(body, "sha256") != AgreementHash) return Error(409, "changed");
        a.Accepted = _revision;
        return Results.Json(new { accepted = AgreementId });
      }
    });

    app.MapPost("launcher/v1/membership", async (HttpContext c) =>
    {
      if (Session(c) is not { } a) return Results.Unauthorized();
      var nonce = Text(await Body(c), "nonce");
      if (nonce is not { Length: > 0 and <= 128 }) return Error(400, "invalid_request");
      string payload;
      lock (_gate)
      {
        if (a.Accepted != _revision) return Error(403, "terms_required");
        payload = JsonSerializer.Serialize(new
        {
          account = a.Id, role = a.Role, tier = a.Tier,
          products = _lib.Data.Products.Where(p => Access(a, p) == "available").Select(p => p.Id),
          nonce, issued_at = Unix(DateTimeOffset.UtcNow),
        });
      }
      var signature = _key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256);
      return Results.Json(new { pass = Base64Url(Encoding.UTF8.GetBytes(payload)) + "." + Base64Url(signature) });
    });

    app.MapPost("launcher/v1/releases/authorise", async (HttpContext c) =>
    {
      if (Session(c) is not { } a) return Results.Unauthorized();
      var id = Text(await Body(c), "release");
      if (_lib.Releases.FirstOrDefault(r => r.Id == id) is not { } release) return Error(404, "not_found");
      var token = Token();
      var expires = DateTimeOffset.UtcNow + GrantLife;
      lock (_gate)
      {
        if (!Entitled(a, release.Product)) return Error(403, "not_entitled");
        if (a.Accepted != _revision) return Error(403, "terms_required");
        _grants[token] = (release, expires);
      }
      return Results.Json(new { manifest = release.Manifest, signature = Sign(release.Manifest), token, expires_at = Unix(expires) });
    });
    app.MapGet("launcher/v1/stores/blobs/{sha256}", (HttpContext c, string sha256) =>
    {
      if (Grant(c) is not { } release) return Results.Unauthorized();
      return release.Blobs.Contains(sha256) || release.Stores.Contains("blobs/" + sha256)
        ? Results.File(_lib.Blobs.GetValueOrDefault(sha256) ?? _lib.Stores["blobs/" + sha256], "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
    });
    app.MapPost("launcher/v1/stores/batch", async (HttpContext c) =>
    {
      if (Grant(c) is not { } release) { c.Response.StatusCode = 401; return; }
      var body = await Body(c);
      var ranges = new List<(byte[] Store, int First, int Length)>();
      if (body is { } b && b.TryGetProperty("ranges", out var list) && list.ValueKind == JsonValueKind.Array && list.GetArrayLength() <= 1024)
        foreach (var r in list.EnumerateArray())
        {
          if (r.ValueKind != JsonValueKind.Array || r.GetArrayLength() != 3 || r[0].ValueKind != JsonValueKind.String
            || r[0].GetString() is not { } key
            || !release.Stores.Contains(key) || !r[1].TryGetInt64(out var first) || !r[2].TryGetInt64(out var last)
            || first < 0 || last < first || last >= _lib.Stores[key].Length) { ranges = null; break; }
          ranges.Add((_lib.Stores[key], (int)first, (int)(last - first + 1)));
        }
      else ranges = null;
      if (ranges is null) { c.Response.StatusCode = 400; return; }
      c.Response.ContentType = "application/octet-stream";
      c.Response.ContentLength = ranges.Sum(r => (long)r.Length);
      foreach (var (store, first, length) in ranges) await c.Response.Body.WriteAsync(store.AsMemory(first, length));
    });

    // Launcher updates, offered only when the service was started with a folder and its version.
    app.MapGet("launcher/v1/launcher/latest", (string? platform) =>
    {
      if (_launcher is not { } l || !_lib.Data.Platforms.Contains(platform)) return Results.NotFound();
      var description = JsonSerializer.Serialize(new { version = l.Version, platform, size = l.Zip.Length, sha256 = l.Sha256 });
      return Results.Json(new { description, signature = Sign(description) });
    });
    app.MapGet("launcher/v1/launcher/archive/{sha256}", (string sha256) =>
      _launcher is { } l && l.Sha256 == sha256 ? Results.File(l.Zip, "application/zip", enableRangeProcessing: true) : Results.NotFound());
    app.MapGet("download/launcher/{name}", (string name) =>
      _launcher is { } l && _lib.Data.Platforms.Any(p => name == $"obmelio-{p}.zip")
        ? Results.File(l.Zip, "application/zip", name, enableRangeProcessing: true) : Results.NotFound());
  }

  sealed class QuietLifetime : IHostLifetime
  {
    public Task WaitForStartAsync(CancellationToken cancel) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancel) => Task.CompletedTask;
  }
}
