/*
 * Downloads a file into a ".partial" file beside the target, resuming with byte-range requests,
 * and moves it into place only when its total length and SHA-256 match a DownloadSpec. A
 * ".identity" sidecar holds the expected size and hash, so a partial left by a different spec is
 * discarded rather than resumed. Transient failures are retried with backoff until MaxIdleAttempts
 * consecutive attempts add no bytes, and a per-attempt timer cancels a connection that stops
 * delivering data. MatchesAsync separately hashes an existing file.
 */
namespace ObmeLio.Core;

using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

public sealed class VerifiedDownloader
{
    private readonly HttpClient http;

    public VerifiedDownloader(HttpClient http)
    {
        this.http = http;
    }

    /// <summary>
    /// Each attempt is cancelled when sending or a read exceeds this; the timer restarts after
    /// every chunk received.
    /// </summary>
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Counts consecutive retryable failures that added no bytes; any attempt that wrote data
    /// resets the count.
    /// </summary>
    public int MaxIdleAttempts { get; init; } = 5;
    /// <summary>
    /// Receives the idle count: 0 gives 1 s, 1 gives 2 s, 3 gives 8 s, and 4 or more is capped at
    /// 16 s, each plus 0–299 ms of random jitter.
    /// </summary>
    public Func<int, TimeSpan> RetryDelay { get; init; } = attempt =>
        TimeSpan.FromSeconds(Math.Min(16, 1 << attempt)) +
        TimeSpan.FromMilliseconds(Random.Shared.Next(300));
    /// <summary>
    /// Invoked on every retryable failure, including the one that then gives up.
    /// </summary>
    public Action? Retrying { get; init; }

    public async Task DownloadAsync(DownloadSpec spec, string target,
        IProgress<DownloadProgress>? progress = null, CancellationToken cancel = default)
    {
        // Only HTTPS, or plain HTTP to a loopback host, is accepted, and URLs with user info are
        // refused.
        if (spec.Url.Scheme != Uri.UriSchemeHttps &&
            (spec.Url.Scheme != Uri.UriSchemeHttp || !spec.Url.IsLoopback) ||
            !string.IsNullOrEmpty(spec.Url.UserInfo))
            throw new ArgumentException("An HTTPS download URL is required.");
        // The hash must be exactly 64 hex digits in either case; Bytes of zero skips the transfer
        // loop and only the empty-content hash is checked.
        if (spec.Bytes < 0 || spec.Sha256.Length != 64 ||
            !spec.Sha256.All(Uri.IsHexDigit))
            throw new ArgumentException("Invalid download metadata.");
        target = Path.GetFullPath(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var partial = target + ".partial";
        var identity = partial + ".identity";
        // For example 1000 bytes and hash "AB…" gives "1000:ab…"; lowercasing keeps a case-only
        // difference from discarding a partial.
        var expectedIdentity = $"{spec.Bytes}:{spec.Sha256.ToLowerInvariant()}";
        // A missing or different identity deletes the partial before the new identity is written,
        // so bytes from another file are never resumed.
        if (!File.Exists(identity) || await File.ReadAllTextAsync(
            identity, cancel) != expectedIdentity)
        {
            if (File.Exists(partial)) File.Delete(partial);
            await File.WriteAllTextAsync(identity, expectedIdentity, cancel);
        }
        if (File.Exists(target)) throw new IOException("Destination already exists.");
        // A partial longer than the expected size cannot be a prefix of it, so it is truncated to
        // empty.
        if (!File.Exists(partial) || new FileInfo(partial).Length > spec.Bytes)
            await File.WriteAllBytesAsync(partial, [], cancel);
        var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            long offset = 0;
            var buffer = new byte[1024 * 1024];
            // Re-hashing the bytes already on disk lets the incremental hash continue from the
            // resume offset, which becomes the partial's length.
            await using (var existing = new FileStream(partial, FileMode.Open,
                FileAccess.Read, FileShare.Read, 1,
                FileOptions.SequentialScan | FileOptions.Asynchronous))
                while (await existing.ReadAsync(buffer, cancel) is var read && read > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    offset += read;
                }
            progress?.Report(new(offset, spec.Bytes));
            var idle = 0;
            while (offset < spec.Bytes)
            {
                cancel.ThrowIfCancellationRequested();
                // Free space is checked against the remaining bytes before each attempt, unless
                // the drive reports not ready.
                var drive = new DriveInfo(Path.GetPathRoot(target)!);
                if (drive.IsReady && drive.AvailableFreeSpace < spec.Bytes - offset)
                    throw new InsufficientSpaceException(spec.Bytes - offset);
                var before = offset;
                try
                {
                    using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    stall.CancelAfter(StallTimeout);
                    using var request = new HttpRequestMessage(HttpMethod.Get, spec.Url);
                    // Asking for no compression keeps byte counts and ranges in terms of the raw
                    // file; any other returned encoding is rejected below.
                    request.Headers.AcceptEncoding.Add(new("identity"));
                    if (spec.Authorization is not null)
                        request.Headers.Authorization = spec.Authorization;
                    // Open-ended range, "bytes=offset-".
                    if (offset > 0)
                        request.Headers.Range = new(offset, null);
                    using var response = await http.SendAsync(request,
                        HttpCompletionOption.ResponseHeadersRead, stall.Token);
                    // These become UnauthorizedAccessException, which Retryable does not match, so
                    // the download ends with the partial kept for a later resume.
                    if (response.StatusCode is HttpStatusCode.Unauthorized or
                        HttpStatusCode.Forbidden)
                        throw new UnauthorizedAccessException(
                            "Download authorisation must be renewed.");
                    response.EnsureSuccessStatusCode();
                    if (response.Content.Headers.ContentEncoding.Any(x => x != "identity"))
                        throw new InvalidDataException("Unexpected content encoding.");
                    var restart = false;
                    if (response.StatusCode == HttpStatusCode.PartialContent)
                    {
                        var range = response.Content.Headers.ContentRange;
                        // The 206 must cover exactly the rest of the file: with 1000 bytes and
                        // offset 400 it must be "bytes 400-999/1000".
                        if (range?.Unit != "bytes" || range.From != offset ||
                            range.Length != spec.Bytes || range.To != spec.Bytes - 1)
                            throw new InvalidDataException("Invalid resume response.");
                    }
                    else if (response.StatusCode == HttpStatusCode.OK)
                        restart = offset > 0;
                    else throw new InvalidDataException("Unexpected download response.");
                    if (restart)
                    {
                        offset = 0;
                        hash.GetHashAndReset();
                        before = 0;
                    }
                    // When Content-Length is present it must equal the bytes still expected.
                    if (response.Content.Headers.ContentLength is { } length &&
                        length != spec.Bytes - offset)
                        throw new InvalidDataException("Unexpected download length.");
                    await using var input = await response.Content.ReadAsStreamAsync(stall.Token);
                    // Starting from zero overwrites what an attempt that restarted and then
                    // failed left behind.
                    await using var output = new FileStream(partial,
                        offset == 0 ? FileMode.Create : FileMode.Append,
                        FileAccess.Write, FileShare.None, 1, FileOptions.Asynchronous);
                    var reported = DateTime.UtcNow;
                    while (await input.ReadAsync(buffer, stall.Token) is var read && read > 0)
                    {
                        // Checked per chunk so the partial never grows beyond the expected size.
                        if (read > spec.Bytes - offset)
                            throw new InvalidDataException("Download exceeds expected size.");
                        // Writes use only the caller's token; the stall token limits network
                        // reads.
                        await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                        hash.AppendData(buffer, 0, read);
                        offset += read;
                        stall.CancelAfter(StallTimeout);
                        // Progress is throttled to one report per 100 ms, with a final report
                        // after the loop.
                        if ((DateTime.UtcNow - reported).TotalMilliseconds >= 100)
                        {
                            reported = DateTime.UtcNow;
                            progress?.Report(new(offset, spec.Bytes));
                        }
                    }
                    await output.FlushAsync(cancel);
                    progress?.Report(new(offset, spec.Bytes));
                    // A short body becomes an HttpRequestException without a status code, which
                    // Retryable accepts, so the next attempt resumes from the new offset.
                    if (offset != spec.Bytes) throw new HttpRequestException(
                        "Download was interrupted.");
                }
                catch (Exception ex) when (!cancel.IsCancellationRequested && Retryable(ex))
                {
                    Retrying?.Invoke();
                    // With the default of 5, the fifth consecutive attempt without new bytes
                    // throws instead of waiting.
                    idle = offset > before ? 0 : idle + 1;
                    if (idle >= MaxIdleAttempts)
                        throw new HttpRequestException(ex is OperationCanceledException ?
                            "The download stalled." : "The download was interrupted.", ex);
                    await Task.Delay(RetryDelay(idle), cancel);
                }
            }
            // A mismatch deletes both the partial and the identity so the next call starts from
            // scratch.
            if (!Convert.ToHexString(hash.GetHashAndReset())
                .Equals(spec.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(partial);
                File.Delete(identity);
                throw new InvalidDataException("Download integrity check failed.");
            }
            // The move does not overwrite, and the identity is removed only after it succeeds.
            File.Move(partial, target, false);
            File.Delete(identity);
            progress?.Report(new(spec.Bytes, spec.Bytes));
        }
        finally
        {
            hash.Dispose();
        }
    }

    /// <summary>
    /// Hashes the whole file and compares case-insensitively with the given hex string.
    /// </summary>
    public static async Task<bool> MatchesAsync(string path, string sha256,
        CancellationToken cancel)
    {
        await using var stream = new FileStream(path, FileMode.Open,
            FileAccess.Read, FileShare.Read, 1024 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Convert.ToHexString(
            await SHA256.HashDataAsync(stream, cancel)).Equals(
            sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Retries HttpRequestExceptions with no status code or with 5xx, 408 or 429, plus
    /// HttpIOException and any OperationCanceledException; the catch filter has already excluded
    /// caller cancellation.
    /// </summary>
    private static bool Retryable(Exception e) => e is HttpRequestException
    {
        StatusCode: null or >= HttpStatusCode.InternalServerError or
            HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
    } or HttpIOException or OperationCanceledException;
}
