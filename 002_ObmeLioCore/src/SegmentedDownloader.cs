using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace ObmeLio.Core;

public sealed class SegmentedDownloader(HttpClient http, AdaptiveGate gate)
{
    private const string Format = "segments-v1:";

    public long SegmentSize { get; init; } = 32L << 20;

    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public int MaxIdleAttempts { get; init; } = 5;

    public Func<int, TimeSpan> RetryDelay { get; init; } =
        attempt => TimeSpan.FromSeconds(Math.Min(16, 1 << attempt)) +
            TimeSpan.FromMilliseconds(Random.Shared.Next(300));

    /// <summary>
    ///     Recorded bytes already safely on disk, or -1 when nothing is
    ///     recorded. The value is derived from the segment ledger only.
    /// </summary>
    public static long Downloaded(string target, long size, long segmentSize)
    {
        var list = target + ".partial.segments";
        if (!File.Exists(list)) return -1;
        long done = 0;
        foreach (var i in ReadDone(list))
            done += Math.Min(segmentSize, size - (long)i * segmentSize);
        return Math.Clamp(done, 0, size);
    }

    // Downloads the file in ranged segments, several at a time. The ledger
    // survives relaunch; a changed identity starts over, and a completed
    // file is verified before it is moved into place.
    public async Task DownloadAsync(
        Uri url,
        long size,
        string sha256,
        string target,
        Func<AuthenticationHeaderValue?> authorization,
        Func<CancellationToken, Task> renew,
        Action<long> progress,
        CancellationToken cancel)
    {
        // Plain HTTP is allowed only for loopback addresses, and credentials embedded in the URL
        // are refused.
        if (url.Scheme != Uri.UriSchemeHttps &&
            (url.Scheme != Uri.UriSchemeHttp || !url.IsLoopback) ||
            !string.IsNullOrEmpty(url.UserInfo))
            throw new ArgumentException("An HTTPS download URL is required.");
        if (size <= 0 || sha256.Length != 64 ||
            !sha256.All(Uri.IsHexDigit))
            throw new ArgumentException("Invalid download metadata.");
        target = Path.GetFullPath(target);
        // An existing destination is never overwritten.
        if (File.Exists(target)) throw new IOException("Destination already exists.");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var partial = target + ".partial";
        var identity = partial + ".identity";
        var list = partial + ".segments";
        // This is ceiling division: a 100 MiB file with 32 MiB segments gives 4 segments, the last
        // one 4 MiB long.
        var count = (int)((size + SegmentSize - 1) / SegmentSize);
        long Length(int i) => Math.Min(SegmentSize, size - (long)i * SegmentSize);
        // Segment size, total size and hash all form part of the identity, so changing any of them
        // discards earlier progress.
        var expected = Format + SegmentSize + ":" + size + ":" +
            sha256.ToLowerInvariant();
        var done = new HashSet<int>();
        var stored = File.Exists(identity)
            ? await File.ReadAllTextAsync(identity, cancel) : null;
        if (stored == expected && File.Exists(list))
            done.UnionWith(ReadDone(list).Where(i => i >= 0 && i < count));
        else if (stored == size + ":" + sha256.ToLowerInvariant() && File.Exists(partial))
        {
            // Only the legacy sequential prefix is trusted: every whole
            // segment the existing file already holds.
            long length = new FileInfo(partial).Length;
            // A segment counts only if the file holds all of it. With 32 MiB segments and a 70 MiB
            // file, segments 0 and 1 are kept.
            for (var i = 0; i < count &&
                (long)i * SegmentSize + Length(i) <= length; i++)
                done.Add(i);
        }
        else if (File.Exists(partial)) File.Delete(partial);
        await File.WriteAllTextAsync(identity, expected, cancel);
        // The ledger is written before the file is opened, so it never names
        // a segment the file cannot back.
        WriteDone(list, done);
        using var handle = File.OpenHandle(partial, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.Read, FileOptions.Asynchronous);
        // Sizing the file up front lets segments be written at any offset in any order.
        if (RandomAccess.GetLength(handle) != size) RandomAccess.SetLength(handle, size);
        // Progress is the sum of stored segments plus the bytes of segments
        // still in flight.
        var received = new System.Collections.Concurrent.ConcurrentDictionary<int, long>();
        var finished = done.Sum(i => Length(i));
        void Progress() => progress?.Invoke(Interlocked.Read(ref finished) + received.Values.Sum());
        Progress();
        // Verification runs behind a contiguous prefix: a segment may join
        // the hash only once every earlier segment is stored. The hash is
        // computed by a dedicated task that wakes on each newly stored
        // segment, so an ordinary run hashes along with the download.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The semaphore is released once per stored segment, and the hasher consumes one release
        // per wait.
        var ready = new SemaphoreSlim(0);
        var doneLock = new object();
        using var failed = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        var hasher = Task.Run(HashContiguousPrefix, failed.Token);
        // Pending is fixed before any worker starts; from then on done changes only under
        // doneLock.
        var pending = Enumerable.Range(0, count).Where(i => !done.Contains(i)).ToList();
        try
        {
            // At most 16 segments run at once, and the gate may admit fewer.
            await Parallel.ForEachAsync(pending,
                new ParallelOptions { MaxDegreeOfParallelism = 16, CancellationToken = failed.Token },
                async (i, token) =>
            {
                await Segment(url, size, i, (long)i * SegmentSize, Length(i), handle,
                    authorization, renew,
                    n => { received[i] = n; Progress(); }, token);
                received.TryRemove(i, out _);
                Interlocked.Add(ref finished, Length(i));
                // The whole ledger is rewritten under the lock once a
                // segment is stored.
                lock (doneLock)
                {
                    done.Add(i);
                    WriteDone(list, done);
                }
                ready.Release();
                Progress();
            });
        }
        catch
        {
            // Cancelling the linked source wakes a hasher blocked on ready. The hasher's own
            // failure is swallowed so that the original exception is the one rethrown.
            failed.Cancel();
            try { await hasher; } catch { }
            throw;
        }
        await hasher;
        // ToHexString yields uppercase, hence the case-insensitive compare.
        if (!Convert.ToHexString(hash.GetHashAndReset())
            .Equals(sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The handle is closed first because it was opened sharing only reads, which blocks
            // the delete and the move.
            handle.Close();
            File.Delete(partial);
            File.Delete(identity);
            File.Delete(list);
            throw new InvalidDataException("Download integrity check failed.");
        }
        handle.Close();
        File.Move(partial, target);
        File.Delete(identity);
        File.Delete(list);
        progress?.Invoke(size);

        // Hashes every stored segment in index order, reading through the
        // shared asynchronous handle.
        async Task HashContiguousPrefix()
        {
            var buffer = new byte[1 << 20];
            for (var i = 0; i < count; i++)
            {
                while (true)
                {
                    // done is shared with the workers, so the lookup takes the same lock.
                    lock (doneLock)
                        if (done.Contains(i))
                            break;
                    // Another finished segment wakes the hasher even when it
                    // does not extend the hashed prefix; the case is harmless
                    // and has no observable consequence.
                    await ready.WaitAsync(failed.Token);
                }
                var start = (long)i * SegmentSize;
                var end = start + Length(i);
                for (var at = start; at < end;)
                {
                    var read = await RandomAccess.ReadAsync(handle,
                        buffer.AsMemory(0, (int)Math.Min(buffer.Length, end - at)),
                        at, failed.Token);
                    // A zero read means the file is shorter than the segment being hashed.
                    if (read == 0) throw new EndOfStreamException();
                    hash.AppendData(buffer, 0, read);
                    at += read;
                }
            }
        }
    }

    private async Task Segment(Uri url, long size, int index, long offset, long length,
        SafeFileHandle handle, Func<AuthenticationHeaderValue?> authorization,
        Func<CancellationToken, Task> renew, Action<long> progress,
        CancellationToken cancel)
    {
        var idle = 0;
        var renewed = false;
        var buffer = new byte[1 << 20];
        while (true)
        {
            long got = 0;
            // The gate is entered outside the try, so the finally releases only a slot that was
            // actually taken.
            await gate.WaitAsync(cancel);
            try
            {
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                stall.CancelAfter(StallTimeout);
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // Identity coding preserves byte ranges and integrity checks.
                request.Headers.AcceptEncoding.Add(
                    new StringWithQualityHeaderValue("identity"));
                // The header is fetched on every attempt, so a renewal takes effect on the next
                // request.
                request.Headers.Authorization = authorization();
                request.Headers.Range =
                    new RangeHeaderValue(offset, offset + length - 1);
                using var response = await http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, stall.Token);
                // A 401 or 403 triggers one renewal and an immediate new attempt. The continue
                // skips the delay and leaves renewed set, so a second refusal before any retryable
                // failure is thrown.
                if (response.StatusCode is HttpStatusCode.Unauthorized
                    or HttpStatusCode.Forbidden)
                {
                    // One renewal per failed attempt; a second refusal is
                    // fatal instead of a silent retry loop.
                    if (renewed) throw new UnauthorizedAccessException(
                        "Download authorisation was refused.");
                    renewed = true;
                    await renew(cancel);
                    continue;
                }
                response.EnsureSuccessStatusCode();
                // The range must match the one requested; a same-length answer
                // for a different range would misplace the segment.
                var contentRange = response.Content.Headers.ContentRange;
                // Only a 206 carrying exactly the requested bytes of a file of the expected total
                // size is accepted; a 200 with the whole body is rejected. For a 32 MiB segment at
                // offset 32 MiB, the range must be 33554432-67108863.
                if (response.StatusCode != HttpStatusCode.PartialContent
                    || contentRange?.Unit != "bytes"
                    || contentRange.From != offset || contentRange.To !=
                    offset + length - 1 || contentRange.Length != size)
                    throw new InvalidDataException("Invalid range response.");
                if (response.Content.Headers.ContentEncoding.Any(x => x != "identity"))
                    throw new InvalidDataException("Unexpected content encoding.");
                await using var input = await response.Content.ReadAsStreamAsync(stall.Token);
                while (true)
                {
                    var read = await input.ReadAsync(buffer, stall.Token);
                    if (read == 0) break;
                    // The declared range is authoritative: a stream that runs
                    // past it is rejected rather than allowed to overwrite the
                    // next segment.
                    if (got + read > length) throw new InvalidDataException(
                        "Download exceeds expected size.");
                    // Disk writes use the caller's token rather than the stall token, so the stall
                    // timer only cuts off network reads.
                    await RandomAccess.WriteAsync(handle,
                        buffer.AsMemory(0, read), offset + got, cancel);
                    got += read;
                    gate.Sent(read);
                    // Bytes are proof of life; only a total stall
                    // cancels an attempt.
                    stall.CancelAfter(StallTimeout);
                    // A count, not a safety flag: these bytes are not yet
                    // part of a stored segment.
                    progress(got);
                }
                // A short body becomes an HttpRequestException with no status code, which
                // Retryable treats as worth retrying.
                if (got != length) throw new HttpRequestException(
                    "Download was interrupted.");
                break;
            }
            catch (Exception e) when (!cancel.IsCancellationRequested && Retryable(e))
            {
                gate.Failed();
                // Retried bytes are discarded from aggregate progress.
                progress(0);
                // Idle counts consecutive attempts that received no bytes. Any progress resets it,
                // so a slow but moving transfer is never abandoned.
                idle = got > 0 ? 0 : idle + 1;
                if (idle >= MaxIdleAttempts)
                    throw new HttpRequestException(e is OperationCanceledException
                        ? "The download stalled." : "The download was interrupted.", e);
            }
            finally { gate.Release(); }
            // This line runs only after a retryable failure, so a later refusal may renew once
            // again.
            renewed = false;
            // With the default delay, idle values 1 to 4 wait 2, 4, 8 and 16 seconds plus up to
            // 300 ms of jitter. Idle 0 is raised to 1, so a retry never runs without a pause.
            await Task.Delay(RetryDelay(Math.Max(1, idle)), cancel);
        }
    }

    /// <summary>
    /// Transport errors without a status, 5xx, 408 and 429 are retried. Other status codes and
    /// range or encoding mismatches end the download.
    /// </summary>
    private static bool Retryable(Exception e) => e switch
    {
        HttpRequestException r => r.StatusCode is null or >= HttpStatusCode.InternalServerError
            or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests,
        HttpIOException or OperationCanceledException => true,
        _ => false
    };

    private static IEnumerable<int> ReadDone(string list)
    {
        try
        {
            return File.ReadAllText(list).Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(int.Parse).ToList();
        }
        catch (Exception e) when (e is IOException or FormatException or OverflowException)
        {
            // An unreadable ledger costs only the skipping; the segments
            // are simply fetched again.
            return [];
        }
    }

    private static void WriteDone(string list, IEnumerable<int> done)
    {
        var tmp = list + ".tmp";
        // The list goes to a side file and is then moved over the ledger, so an interrupted write
        // never truncates the existing one.
        File.WriteAllText(tmp, string.Join(",", done.Order()));
        File.Move(tmp, list, true);
    }
}
