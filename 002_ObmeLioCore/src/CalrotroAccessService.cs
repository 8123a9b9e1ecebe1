/*
 * Talks to a remote launcher service over HTTP for sign-in, the product catalogue, cover media,
 * release grants, invitations, membership passes and access terms. One bearer session lives in
 * _session. It is loaded from the ISessionStore at construction and replaced by ExchangeAsync
 * after a browser sign-in. ClearSession drops it whenever the server answers 401 Unauthorized.
 * Catalogue bodies, their ETags and media files are cached under the data directory and written
 * through WriteAtomic. Every response body is read through ReadLimited, and most network or parse
 * failures become short string codes such as "unavailable" or "sign_in" rather than escaping.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObmeLio.Core;

/// <summary>Sign-in, catalogue and release access through the launcher
/// service. Sign-in is handed off to the system browser, which returns
/// to a loopback callback.</summary>
public sealed partial class CalrotroAccessService : IAccessService
{
  public static readonly Uri Production = new("https://launcher-access.example/");

  /// <summary>
  /// Response size caps: MaxJson is 1,048,576 bytes (1 MiB) and MaxMedia is 2,097,152 bytes (2
  /// MiB); MaxCallbackRequest bounds the bytes read from one browser callback request.
  /// </summary>
  private const int MaxJson = 1 << 20;
  private const int MaxMedia = 2 << 20;
  private const int MaxProducts = 200;
  private const int MaxCallbackRequest = 16000;
  private readonly HttpClient _http;
  private readonly Uri _base;
  private readonly string _data;
  private readonly ISessionStore _store;
  private readonly Func<Uri, bool> _openBrowser;
  /// <summary>
  /// The current session, or null when signed out; it can still hold an expired session, which is
  /// why SignedIn checks the expiry time on every read.
  /// </summary>
  private StoredSession? _session;

  /// <summary>
  /// Lowercase hex only, matching what Convert.ToHexStringLower produces, so an uppercase digest is
  /// rejected rather than compared.
  /// </summary>
  [GeneratedRegex("^[0-9a-f]{64}$")] private static partial Regex Hex64();
  [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,47}$")] private static partial Regex ProductId();
  /// <summary>
  /// A 32-byte value in unpadded base64url is exactly 43 characters, the shape RandomToken produces
  /// and the shape a callback code must have.
  /// </summary>
  [GeneratedRegex("^[A-Za-z0-9_-]{43}$")] private static partial Regex Token43();
  /// <summary>
  /// A session token is such a 43-character value, optionally followed by a dot and 1 to 1400 more
  /// base64url characters.
  /// </summary>
  [GeneratedRegex("^[A-Za-z0-9_-]{43}(\\.[A-Za-z0-9_-]{1,1400})?$")]
  private static partial Regex SessionToken();

  public CalrotroAccessService(
    HttpClient http, Uri baseUrl, string dataDirectory, ISessionStore store, Func<Uri, bool> openBrowser)
  {
    if (!IsAllowedServiceUrl(baseUrl)) throw new ArgumentException("Service URL must be HTTPS, or HTTP on loopback for development.");
    _http = http;
    _base = baseUrl;
    // Stored as a full path so that every later Path.Combine under it resolves the same way
    // whatever the working directory becomes.
    _data = Path.GetFullPath(dataDirectory);
    _store = store;
    _openBrowser = openBrowser;
    // A stored session that has already expired or no longer matches the token shape is discarded
    // at once, which also deletes the account catalogue cache.
    _session = store.Load();
    if (_session is not null && (_session.ExpiresAt <= Now || !SessionToken().IsMatch(_session.Token)))
      ClearSession();
  }

  /// <summary>A bare origin over TLS, with no user info, path or query.
  /// A loopback origin over plain HTTP is admitted for development alone.</summary>
  public static bool IsAllowedServiceUrl(Uri url) =>
    url.IsAbsoluteUri
    && string.IsNullOrEmpty(url.UserInfo)
    && url.AbsolutePath == "/"
    && string.IsNullOrEmpty(url.Query)
    && (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp && url.IsLoopback);

  private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
  /// <summary>
  /// Re-evaluated against the clock on each use, so a session silently stops counting once its
  /// expires_at (Unix seconds) passes, even before ClearSession runs.
  /// </summary>
  private bool SignedIn => _session is not null && _session.ExpiresAt > Now;

  public ServiceStatus Status => new(true, SignedIn, SignedIn ? "Signed in" : "");

  /// <summary>
  /// The null-forgiving operator is sound here because SignedIn already proved _session is not
  /// null.
  /// </summary>
  public long? SessionExpiresAt => SignedIn ? _session!.ExpiresAt : null;

  public Uri BaseUrl => _base;

  public async Task<ReleaseGrant> AuthoriseReleaseAsync(string releaseId, CancellationToken cancel)
  {
    // Checked before any request, so a signed-out caller gets the same "sign_in" code as a revoked
    // session, without a network round trip.
    if (!SignedIn) throw new ReleaseAccessException("sign_in");
    using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "launcher/v1/releases/authorise"))
    {
      Content = JsonContent(new Dictionary<string, object?> { ["release"] = releaseId }),
    };
    HttpResponseMessage response;
    try
    {
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session!.Token);
      response = await _http.SendAsync(request, cancel);
    }
    catch (HttpRequestException) { throw new ReleaseAccessException("unavailable"); }
    catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { throw new ReleaseAccessException("unavailable"); }
    using (response)
    {
      // A revoked session is not a download failure: drop it, so the
      // launcher stops asking and shows you the front door again.
      if (response.StatusCode == HttpStatusCode.Unauthorized)
      {
        ClearSession();
        throw new ReleaseAccessException("sign_in");
      }
      byte[] data;
      // Release grants get a far larger cap of 32 MiB (33,554,432 bytes) than the other JSON
      // calls.
      try { data = await ReadLimited(response, 32 * 1024 * 1024, cancel); }
      catch (InvalidDataException) { throw new ReleaseAccessException("unavailable"); }
      try
      {
        using var json = JsonDocument.Parse(data);
        var root = json.RootElement;
        // Error bodies must also be JSON; the server's "error" string is passed through as the
        // exception code, and a body that is not JSON falls to the catch below as "unavailable".
        if (!response.IsSuccessStatusCode)
          throw new ReleaseAccessException(root.TryGetProperty("error", out var error) ? error.GetString() ?? "unavailable" : "unavailable");
        return new ReleaseGrant(
          root.GetProperty("manifest").GetString()!,
          root.GetProperty("signature").GetString()!,
          root.GetProperty("token").GetString()!,
          root.GetProperty("expires_at").GetInt64());
      }
      catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
      {
        throw new ReleaseAccessException("unavailable");
      }
    }
  }

  public async Task<CatalogSnapshot> GetCatalogAsync(CancellationToken cancel)
  {
    var signedIn = SignedIn;
    // Signed-in and public catalogues are cached in separate files, so a sign-out never serves
    // account-specific data from the public path.
    var cacheName = signedIn ? "catalog-account.json" : "catalog-public.json";
    var cached = ReadCache(cacheName);
    try
    {
      using var request = new HttpRequestMessage(
        HttpMethod.Get, new Uri(_base, signedIn ? "launcher/v1/catalogue" : "launcher/v1/catalogue/public"));
      if (signedIn) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session!.Token);
      // Sending the cached ETag lets the server reply 304 Not Modified, in which case the cached
      // body is parsed and labelled Online rather than Cached.
      if (cached?.ETag is { } etag) request.Headers.TryAddWithoutValidation("If-None-Match", etag);
      using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
      if (response.StatusCode == HttpStatusCode.Unauthorized && signedIn)
      {
        ClearSession();
        // After ClearSession, SignedIn is false, so this second call takes the public path and
        // cannot recurse again on 401.
        return await GetCatalogAsync(cancel);
      }
      if (response.StatusCode == HttpStatusCode.NotModified && cached is not null)
        return Parse(cached.Body, signedIn, CatalogSource.Online);
      if (response.StatusCode == HttpStatusCode.OK)
      {
        var body = await ReadLimited(response, MaxJson, cancel);
        var snapshot = Parse(body, signedIn, CatalogSource.Online);
        // The body is parsed before it is cached, so a response that throws InvalidDataException
        // in Parse is never written over a good cache.
        WriteCache(cacheName, response.Headers.TryGetValues("ETag", out var values) ? values.FirstOrDefault() : null, body);
        return snapshot;
      }
    }
    catch (HttpRequestException) { }
    catch (InvalidDataException) { }
    catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { }
    // Any other status, a network failure, an oversize body or a timeout falls through here to the
    // cached copy; only when that is absent or unreadable does the call throw.
    if (cached is not null)
    {
      try { return Parse(cached.Body, signedIn, CatalogSource.Cached); }
      catch (InvalidDataException) { }
    }
    throw new ServiceUnavailableException();
  }

  public async Task<byte[]?> GetMediaAsync(string sha256, CancellationToken cancel)
  {
    // The digest doubles as the file name and the URL path segment, so anything other than 64
    // lowercase hex characters is refused before it touches either.
    if (!Hex64().IsMatch(sha256)) return null;
    var path = Path.Combine(_data, "media", sha256);
    if (File.Exists(path))
    {
      var cached = await File.ReadAllBytesAsync(path, cancel);
      if (Matches(cached, sha256)) return cached;
      // A cached file whose bytes no longer hash to its name is deleted and fetched again.
      File.Delete(path);
    }
    try
    {
      using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_base, "launcher/v1/media/" + sha256));
      // Signing in can be why a cover is withheld, so ask with your name.
      if (SignedIn) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session!.Token);
      using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
      // Every failure in this method returns null rather than throwing; callers cannot tell a
      // missing cover from an unreachable server.
      if (response.StatusCode != HttpStatusCode.OK) return null;
      var data = await ReadLimited(response, MaxMedia, cancel);
      // sha256 is the only trust anchor, whoever served it.
      if (!Matches(data, sha256)) return null;
      WriteAtomic(path, data);
      return data;
    }
    catch (HttpRequestException) { return null; }
    catch (InvalidDataException) { return null; }
    catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { return null; }
  }

  public async Task SignInAsync(CancellationToken cancel)
  {
    // Port 0 lets the operating system pick a free loopback port, which is then sent to the
    // service so the browser is redirected back to it.
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    try
    {
      var port = ((IPEndPoint)listener.LocalEndpoint).Port;
      var nonce = RandomToken();            // replay protection
      var verifier = RandomToken();         // PKCE: only the launcher can finish this
      // Only this challenge is sent at the start; the verifier itself is revealed in
      // ExchangeAsync, and the server can check it by hashing it the same way.
      var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

      // nonce and challenge are base64url, so they need no escaping in the query string.
      var url = new Uri(_base, $"launcher/v1/auth/start?port={port}&nonce={nonce}&challenge={challenge}");
      if (!_openBrowser(url)) throw new SignInException("browser");

      using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
      // The five minutes cover waiting for the browser and reading callbacks; the exchange below
      // runs on the caller's token alone.
      deadline.CancelAfter(TimeSpan.FromMinutes(5));
      try
      {
        while (true)
        {
          using var client = await listener.AcceptTcpClientAsync(deadline.Token);
          var callback = await ReadCallback(client, nonce, deadline.Token);
          // Stray connections, such as a browser probing for a favicon or a request with another
          // nonce, are answered with the refusal page, and the loop keeps waiting for the real
          // callback.
          if (callback is null) continue; // wrong nonce or path: not ours
          if (callback.Value.error is { } error) throw new SignInException(error);
          await ExchangeAsync(callback.Value.code!, verifier, nonce, cancel);
          return;
        }
      }
      catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
      {
        // Only the linked deadline can cancel while the caller's token is untouched, so this case
        // is the five-minute timeout.
        throw new SignInException("timeout");
      }
    }
    finally
    {
      // Stopping the listener in finally releases the port on success, timeout, error or
      // cancellation alike.
      listener.Stop();
    }
  }

  public async Task<RedeemResult> RedeemAsync(string code, CancellationToken cancel)
  {
    if (!SignedIn) return new RedeemResult(false, "sign_in");
    // The code is trimmed before it is checked, so pasted whitespace is ignored.
    code = code.Trim();
    // Accept either the raw code or the link it was handed out as: a
    // link is the thing people will actually paste.
    if (code.LastIndexOf("/join/", StringComparison.OrdinalIgnoreCase) is var at and >= 0)
      code = code[(at + 6)..].Split('?', '#', '/')[0].Trim();
    // After extraction, an empty code or one longer than 64 characters is rejected locally without
    // a request.
    if (code.Length is > 64 or 0) return new RedeemResult(false, "invalid");
    try
    {
      using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "launcher/v1/invitations/redeem"))
      {
        Content = JsonContent(new Dictionary<string, object?> { ["code"] = code }),
      };
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session!.Token);
      using var response = await _http.SendAsync(request, cancel);
      if (response.StatusCode == HttpStatusCode.Unauthorized)
      {
        ClearSession();
        return new RedeemResult(false, "sign_in");
      }
      return response.StatusCode switch
      {
        HttpStatusCode.OK => new RedeemResult(true, "accepted"),
        HttpStatusCode.NotFound => new RedeemResult(false, "invalid"),
        HttpStatusCode.TooManyRequests => new RedeemResult(false, "busy"),
        _ => new RedeemResult(false, "unavailable"),
      };
    }
    catch (HttpRequestException) { return new RedeemResult(false, "unavailable"); }
    catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { return new RedeemResult(false, "unavailable"); }
  }

  public async Task SignOutAsync(CancellationToken cancel)
  {
    // The server-side revoke is best effort: its status is not read, and a network failure or
    // HttpClient timeout still lets the local session be cleared below.
    if (_session is { } session)
    {
      try
      {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "launcher/v1/session/revoke"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        using var response = await _http.SendAsync(request, cancel);
      }
      catch (HttpRequestException) { }
      catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { }
    }
    ClearSession();
  }

  public async Task<string?> RefreshMembershipAsync(string passPath, CancellationToken cancel)
  {
    if (!SignedIn) throw new InvalidOperationException("Sign in first.");
    using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "launcher/v1/membership"))
    {
      Content = JsonContent(new Dictionary<string, object?> { ["nonce"] = RandomToken() }),
    };
    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session!.Token);
    using var response = await _http.SendAsync(request, cancel);
    if (response.StatusCode == HttpStatusCode.Unauthorized)
    {
      ClearSession();
      return "sign_in";
    }
    // Unlike the other calls, this one catches nothing, so a network failure, an oversize body or
    // a non-JSON response reaches the caller as an exception.
    using var json = JsonDocument.Parse(await ReadLimited(response, MaxJson, cancel));
    if (!response.IsSuccessStatusCode)
    {
      // A body that doesn't name a short error code is still a refusal;
      // it just can't say what went wrong.
      return json.RootElement.TryGetProperty("error", out var error)
        && error.GetString() is { Length: > 0 and < 40 } code
        ? code
        : "unavailable";
    }
    // The pass is written to passPath only after a successful status; a missing or non-string
    // "pass" property throws instead of writing anything.
    var pass = json.RootElement.GetProperty("pass").GetString()
      ?? throw new InvalidDataException("No pass.");
    AccessStore.Write(passPath, pass);
    // Null means success; every other return value is an error code.
    return null;
  }

  public async Task<IReadOnlyList<AccessTerms>?> GetTermsAsync(string? product, CancellationToken cancel)
  {
    // The product is checked against ProductId before it goes into the query string. Its
    // characters need no escaping, and an invalid one returns null.
    if (!SignedIn || product is not null && !ProductId().IsMatch(product)) return null;
    try
    {
      using var request = new HttpRequestMessage(
        HttpMethod.Get,
        new Uri(_base, "launcher/v1/terms" + (product is null ? "" : "?product=" + product)));
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session!.Token);
      using var response = await _http.SendAsync(request, cancel);
      if (response.StatusCode == HttpStatusCode.Unauthorized)
      {
        ClearSession();
        return null;
      }
      if (!response.IsSuccessStatusCode) return null;
      using var json = JsonDocument.Parse(await ReadLimited(response, MaxJson, cancel));
      var items = new List<AccessTerms>();
      // A missing "terms" array, or an item without one of the five properties, throws
      // KeyNotFoundException and is caught below as null.
      foreach (var item in json.RootElement.GetProperty("terms").EnumerateArray())
      {
        var id = item.GetProperty("id").GetString();
        var scope = item.GetProperty("scope").GetString();
        var version = item.GetProperty("version").GetString();
        var hash = item.GetProperty("sha256").GetString();
        var body = item.GetProperty("body").GetString();
        // One bad item makes the whole answer unreadable (null) rather than showing partial terms.
        // Its body must hash to the sha256 it came with. A 17th item also returns null, so at most
        // 16 are ever returned.
        if (id is not { Length: > 0 and <= 64 } || scope is not { Length: > 0 and <= 64 }
          || version is not { Length: > 0 and <= 64 }
          || hash is null || !Hex64().IsMatch(hash)
          || body is not { Length: > 0 and <= 100_000 }
          || TextHash(body) != hash
          || items.Count == 16) return null;
        items.Add(new AccessTerms(id, scope, version, body));
      }
      return items;
    }
    catch (Exception error) when (error is HttpRequestException or JsonException or InvalidDataException
      or KeyNotFoundException or InvalidOperationException) { return null; }
    catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { return null; }
  }

  public async Task<string> AcceptTermsAsync(AccessTerms terms, CancellationToken cancel)
  {
    if (!SignedIn) return "sign_in";
    try
    {
      using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "launcher/v1/terms/accept"))
      {
        Content = JsonContent(new Dictionary<string, object?> { ["terms_version_id"] = terms.Id, ["sha256"] = TextHash(terms.Body) }),
      };
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session!.Token);
      using var response = await _http.SendAsync(request, cancel);
      if (response.StatusCode == HttpStatusCode.Unauthorized)
      {
        ClearSession();
        return "sign_in";
      }
      return response.StatusCode switch
      {
        HttpStatusCode.OK => "accepted",
        HttpStatusCode.Conflict => "changed",
        _ => "unavailable",
      };
    }
    catch (HttpRequestException) { return "unavailable"; }
    catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { return "unavailable"; }
  }

  private static string TextHash(string text)
  {
    // UTF-8 bytes, lowercase hex output: the same form Hex64 accepts, so it compares directly
    // against a server-supplied sha256.
    return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
  }

  /// <summary>Reads one HTTP request from the browser's redirect: a wrong
  /// path, nonce or code yields no result and a refusal page.</summary>
  private async Task<(string? code, string? error)?> ReadCallback(
    TcpClient client, string nonce, CancellationToken cancel)
  {
    using var readDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
    // Each connection gets five seconds to send its request, so a client that connects and stays
    // silent cannot hold the accept loop until the overall deadline.
    readDeadline.CancelAfter(TimeSpan.FromSeconds(5));
    var stream = client.GetStream();
    var buffer = new byte[MaxCallbackRequest];
    var length = 0;
    try
    {
      while (length < buffer.Length)
      {
        var read = await stream.ReadAsync(buffer.AsMemory(length), readDeadline.Token);
        if (read == 0) break;
        length += read;
        // Reading stops at the blank line that ends the headers, at end of stream, or when the
        // buffer of MaxCallbackRequest bytes is full; any request body is ignored.
        if (Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n\r\n")) break;
      }
    }
    catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { return null; }
    catch (IOException) { return null; }
    // Only the request line is inspected, e.g. "GET /obmelio/callback?nonce=N&code=C HTTP/1.1",
    // which splits on spaces into exactly three parts.
    var line = Encoding.ASCII.GetString(buffer, 0, length).Split("\r\n")[0].Split(' ');
    Dictionary<string, string>? query = null;
    if (line.Length == 3 && line[0] == "GET" && line[1].StartsWith("/obmelio/callback?", StringComparison.Ordinal))
      query = ParseQuery(line[1]["/obmelio/callback?".Length..]);
    var valid = query is not null
      && query.TryGetValue("nonce", out var got)
      && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(got), Encoding.ASCII.GetBytes(nonce));
    (string? code, string? error)? result = null;
    // An error listed in SignInErrors takes precedence over a code; an unlisted error falls
    // through to the code check, and if that fails the result stays null.
    if (valid && query!.TryGetValue("error", out var error) && SignInErrors.Contains(error))
      result = (null, error);
    else if (valid && query!.TryGetValue("code", out var code) && Token43().IsMatch(code))
      result = (code, null);
    // The browser always gets a page: 200 when the callback is accepted, 400 otherwise, and the
    // result is returned either way.
    await Reply(stream, result is not null, cancel);
    return result;
  }

  private static async Task Reply(NetworkStream stream, bool accepted, CancellationToken cancel)
  {
    var title = accepted ? "You may now return to the launcher." : "Please restart sign-in from the launcher.";
    var body = """
      <!doctype html><html lang="en"><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>Calrotro</title><style>html{color-scheme:light dark}body{margin:0;min-height:100vh;display:grid;place-items:center;font:18px/1.5 system-ui,sans-serif}main{padding:2rem;text-align:center}h1{font-size:1.5rem;font-weight:500}p{opacity:.7}</style><main><h1>
      """ + title + "</h1><p>You can close this tab.</p></main></html>";
    var bytes = Encoding.UTF8.GetBytes(body);
    // Content-Length counts the UTF-8 bytes of the body, not its characters; the content security
    // policy allows only the inline style block in the page.
    var head = $"HTTP/1.1 {(accepted ? "200 OK" : "400 Bad Request")}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; base-uri 'none'; frame-ancestors 'none'; form-action 'none'\r\nConnection: close\r\n\r\n";
    try
    {
      await stream.WriteAsync(Encoding.ASCII.GetBytes(head), cancel);
      await stream.WriteAsync(bytes, cancel);
    }
    catch (IOException) { }
  }

  private async Task ExchangeAsync(string code, string verifier, string nonce, CancellationToken cancel)
  {
    using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "launcher/v1/session"))
    {
      Content = JsonContent(new Dictionary<string, object?> { ["code"] = code, ["verifier"] = verifier, ["nonce"] = nonce }),
    };
    // A session that is still valid goes along as a Bearer.
    if (_session is { } existing && existing.ExpiresAt > Now)
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", existing.Token);
    try
    {
      using var response = await _http.SendAsync(request, cancel);
      // 403 Forbidden maps to "account_disabled"; every other non-success status maps to
      // "unavailable". These SignInExceptions are not in the catch filter below, so they pass
      // through unchanged.
      if (response.StatusCode == HttpStatusCode.Forbidden) throw new SignInException("account_disabled");
      if (!response.IsSuccessStatusCode) throw new SignInException("unavailable");
      using var json = JsonDocument.Parse(await ReadLimited(response, 4096, cancel));
      var session = json.RootElement.GetProperty("session").GetString();
      var expiresAt = json.RootElement.GetProperty("expires_at").GetInt64();
      // The new session must match SessionToken and expire in the future, or it is refused before
      // anything is saved.
      if (session is null || !SessionToken().IsMatch(session) || expiresAt <= Now)
        throw new SignInException("unavailable");
      _session = new StoredSession(session, expiresAt);
      // The memory field and the store are updated together, so a restart loads the same session.
      _store.Save(_session);
    }
    catch (Exception error) when (error is HttpRequestException or JsonException or KeyNotFoundException
      or InvalidOperationException or InvalidDataException)
    {
      throw new SignInException("unavailable");
    }
  }

  private void ClearSession()
  {
    _session = null;
    _store.Clear();
    // Only the account catalogue is deleted; the public cache holds nothing tied to the session
    // and stays usable.
    var cache = Path.Combine(_data, "catalog-account.json");
    if (File.Exists(cache)) File.Delete(cache);
  }

  private sealed record CacheEntry(string? ETag, byte[] Body);

  private ReleaseOffer[] ReleaseOffers(JsonElement item, string property, int limit)
  {
    // At most limit raw entries are read before filtering, so an array of 100 entries whose first
    // 64 are all invalid yields an empty array.
    return item.TryGetProperty(property, out var values) && values.ValueKind == JsonValueKind.Array
      ? values.EnumerateArray().Take(limit).Select(o =>
      {
        var channel = Optional(o, "channel") ?? "";
        var platform = Optional(o, "platform") ?? "";
        var series = Optional(o, "series") ?? "";
        var releaseId = Optional(o, "release") ?? "";
        var version = Optional(o, "version") ?? "";
        var kind = Optional(o, "kind") ?? "";
        // A missing or non-numeric "bytes" value becomes 0.
        var size = o.TryGetProperty("bytes", out var bytes) && bytes.ValueKind == JsonValueKind.Number ? bytes.GetInt64() : 0;
        var notes = Text(o, "notes", 4_000);
        // An offer counts as current unless "current" is literally JSON false; a missing flag,
        // null or a string all give true.
        var current = !o.TryGetProperty("current", out var flag) || flag.ValueKind != JsonValueKind.False;
        var label = Text(o, "label", 60);
        return new ReleaseOffer(channel, platform, series, releaseId, version, kind, size, notes, current, label is { Length: > 0 } ? label : null);
      }).Where(o => o.ReleaseId.Length is > 0 and <= 64 && o.Series.Length is > 0 and <= 48).ToArray()
      : [];
  }

  /// <summary>Reads the catalogue. Signed out, every product needs a sign-in and no account is
  /// read. A body that cannot be read throws InvalidDataException.</summary>
  private CatalogSnapshot Parse(byte[] body, bool signedIn, CatalogSource source)
  {
    try
    {
      using var json = JsonDocument.Parse(body);
      var root = json.RootElement;
      // The account block is read only for a signed-in body, so a public catalogue never produces
      // a CatalogAccount.
      var account = signedIn && root.TryGetProperty("account", out var holder) && holder.ValueKind == JsonValueKind.Object
        ? new CatalogAccount(Optional(holder, "role"), Optional(holder, "tier")) : null;
      // The first MaxProducts (200) entries are taken before invalid ids are filtered out, so
      // valid products past that position are never seen.
      var products = root.GetProperty("products").EnumerateArray().Take(MaxProducts)
        .Where(item => Optional(item, "id") is { } id && ProductId().IsMatch(id))
        .Select(item => new Product(
          Optional(item, "id")!,
          Text(item, "name", 80),
          Text(item, "summary", 400),
          Text(item, "description", 4_000),
          Media(item, "icon"),
          Media(item, "cover"),
          Media(item, "background"),
          // An access the launcher does not know is Unavailable.
          !signedIn ? ProductAccess.SignInRequired
            : Enum.GetValues<ProductAccess>().Where(access => string.Equals(access.ToString(),
                Optional(item, "access")?.Replace("_", ""), StringComparison.OrdinalIgnoreCase))
              .DefaultIfEmpty(ProductAccess.Unavailable).First(),
          Optional(item, "required_tier") is { Length: > 0 and <= 60 } tier ? tier : null,
          ReleaseOffers(item, "releases", 64),
          item.TryGetProperty("versions", out var versions) && versions.ValueKind == JsonValueKind.Array
            ? ReleaseOffers(item, "versions", 64) : null,
          Optional(item, "install_folder") is { Length: > 0 and <= 80 } folder ? folder : null))
        .DistinctBy(product => product.Id)
        .ToList();
      return new CatalogSnapshot(source, account, products);
    }
    catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
    {
      // Parse failures are rewrapped as InvalidDataException, which is what GetCatalogAsync
      // catches to fall back to the cache.
      throw new InvalidDataException("The catalogue could not be read.", error);
    }
  }

  private static string? Media(JsonElement item, string name) =>
    Optional(item, name) is { } sha256 && Hex64().IsMatch(sha256) ? sha256 : null;

  private static string? Optional(JsonElement item, string name) =>
    item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

  private static string Text(JsonElement item, string name, int max)
  {
    var text = Optional(item, name) ?? "";
    // Text is truncated to max UTF-16 code units rather than rejected; e.g. a 100-character name
    // with max 80 keeps its first 80.
    return text.Length > max ? text[..max] : text;
  }

  private CacheEntry? ReadCache(string name)
  {
    try
    {
      var path = Path.Combine(_data, name);
      if (!File.Exists(path)) return null;
      // An empty ETag file is read as no ETag, so no If-None-Match header is sent for it.
      var etag = File.Exists(path + ".etag") ? File.ReadAllText(path + ".etag") : null;
      return new CacheEntry(string.IsNullOrEmpty(etag) ? null : etag, File.ReadAllBytes(path));
    }
    catch (IOException) { return null; }
  }

  private void WriteCache(string name, string? etag, byte[] body)
  {
    var path = Path.Combine(_data, name);
    WriteAtomic(path, body);
    // The ETag is kept only when shorter than MaxProducts (200) characters; otherwise any old
    // .etag file is deleted, so a stale tag is never paired with a new body.
    if (etag is not null && etag.Length < MaxProducts) WriteAtomic(path + ".etag", Encoding.ASCII.GetBytes(etag));
    else if (File.Exists(path + ".etag")) File.Delete(path + ".etag");
  }

  private static void WriteAtomic(string path, byte[] data)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    // A unique temporary name per write keeps concurrent writers from sharing a temporary file;
    // the move with overwrite replaces the target in one step, so readers see the old file or the
    // new one.
    var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    File.WriteAllBytes(temp, data);
    File.Move(temp, path, overwrite: true);
  }

  /// <summary>Reads at most limit bytes: the body of a server you only
  /// half trust must not be allowed to decide how much memory you spend.</summary>
  private static async Task<byte[]> ReadLimited(HttpResponseMessage response, int limit, CancellationToken cancel)
  {
    // A declared Content-Length over the limit fails before any bytes are read; the loop below
    // still enforces the limit when the header is absent or wrong.
    if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("Response too large.");
    using var stream = await response.Content.ReadAsStreamAsync(cancel);
    using var output = new MemoryStream();
    var buffer = new byte[16384];
    int read;
    while ((read = await stream.ReadAsync(buffer, cancel)) > 0)
    {
      // With limit 1,048,576, a body of 1,048,577 bytes throws on the chunk that crosses the
      // limit, so memory never exceeds the limit plus one 16 KiB buffer.
      if (output.Length + read > limit) throw new InvalidDataException("Response too large.");
      output.Write(buffer, 0, read);
    }
    return output.ToArray();
  }

  private static Dictionary<string, string>? ParseQuery(string query)
  {
    var values = new Dictionary<string, string>();
    foreach (var pair in query.Split('&'))
    {
      var parts = pair.Split('=', 2);
      // A pair without '=' or a repeated key makes the whole query null, so "nonce=a&nonce=b" can
      // never satisfy the nonce check. Values are unescaped; keys are not.
      if (parts.Length != 2 || !values.TryAdd(parts[0], Uri.UnescapeDataString(parts[1]))) return null;
    }
    return values;
  }

  private static bool Matches(byte[] data, string sha256) =>
    Convert.ToHexStringLower(SHA256.HashData(data)) == sha256;

  private static StringContent JsonContent(object value) =>
    new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

  /// <summary>
  /// 32 random bytes encode to 44 base64 characters ending in one '='; trimming it leaves 43, the
  /// length Token43 and SessionToken expect.
  /// </summary>
  private static string RandomToken() => Base64Url(RandomNumberGenerator.GetBytes(32));

  private static string Base64Url(byte[] data) =>
    Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

  /// <summary>
  /// The only error codes a browser callback may report; any other value is treated as if the error
  /// parameter were absent.
  /// </summary>
  private static readonly string[] SignInErrors = ["cancelled", "unavailable", "busy", "account_disabled"];
}
