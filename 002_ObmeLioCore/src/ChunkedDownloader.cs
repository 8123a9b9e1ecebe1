/*
 * Downloads the files of a chunk map into place, chunk by chunk, and resumes across runs.
 * DownloadAsync first skips targets that already match, then opens a partial file for each of the
 * rest through Open, which restores finished chunks from a journal. Each distinct missing chunk
 * hash becomes one Work that may feed several files. Those chunks are copied from local sources
 * where their hash matches, and the rest are grouped into ranges. Sixteen workers pull batches of
 * those ranges from a locked queue and pass them to Fetch. Fetch streams the bytes, checks them
 * and hands each chunk to Wrote, which writes it and journals it through Output.Mark, before each
 * file's whole hash decides whether it is moved into place.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using ZstdSharp;

namespace ObmeLio.Core;

// Downloads the chunks of files from a chunk map, in ranges that merge nearby chunks into one byte
// range. A file lands only after a complete verification. What is found on disk from before,
// individual chunks or the old bundled file, is used where its bytes match, and can be taken
// without internet.
public sealed class ChunkedDownloader
{
    private readonly HttpClient _http;
    /// <summary>
    /// Each Fetch attempt holds a slot of this gate, reports received chunk bytes with Sent and
    /// reports retryable failures with Failed.
    /// </summary>
    private readonly AdaptiveGate _gate;
    /// <summary>
    /// The batch URL is resolved relative to this base, so by standard URI rules a base path
    /// without a trailing slash loses its last segment.
    /// </summary>
    private readonly Uri _serviceBase;

    public ChunkedDownloader(HttpClient http, AdaptiveGate gate, Uri serviceBase)
    {
        _http = http;
        _gate = gate;
        _serviceBase = serviceBase;
        // Defaults to BatchRanges; an init value can change the count limit, but the byte ceiling
        // still divides by BatchRanges.
        BatchLimit = BatchRanges;
        // Fetch restarts this timer after every read, so it bounds the time without incoming data
        // rather than the whole request.
        StallTimeout = TimeSpan.FromSeconds(30);
        // Counts consecutive failed attempts of one batch that wrote no chunk, not all retries.
        MaxIdleAttempts = 5;
        // With n at least 1 the wait is 2, 4, 8, then 16 seconds and no more, plus up to 300 ms of
        // random spread.
        RetryDelay = n => TimeSpan.FromSeconds(Math.Min(16, 1 << n)) + TimeSpan.FromMilliseconds(Random.Shared.Next(300));
    }

    public const int MaxRange = 32 << 20;
    /// <summary>
    /// Chunks whose stored bytes are at most this far apart share a range, and the gap bytes are
    /// downloaded and discarded.
    /// </summary>
    public const int MaxGap = 64 << 10;
    /// <summary>
    /// Also the divisor that turns the bytes still to fetch into the byte ceiling of one batch.
    /// </summary>
    public const int BatchRanges = 64;
    // The most bytes one batch request asks for.
    public const long MaxBatch = 256L << 20;
    // The least bytes one batch request asks for, and the longest span of one range.
    public const long MinBatch = 32L << 20;
    // The most ranges in one batch request.
    public int BatchLimit { get; init; }
    public TimeSpan StallTimeout { get; init; }
    public int MaxIdleAttempts { get; init; }
    public Func<int, TimeSpan> RetryDelay { get; init; }

    // What the file has so far according to its journal, -1 if no journal is present.
    public static long Downloaded(string target)
    {
        // The same journal path that Output.Mark appends to, the partial name plus ".chunks".
        string log = target + ".partial.chunks";
        if (!File.Exists(log))
        {
            return -1;
        }
        try
        {
            byte[] journal = File.ReadAllBytes(log);
            long total = 0;
            // Each 8-byte record holds a chunk index and that chunk's length, and a trailing
            // incomplete record is ignored.
            for (int i = 0; i + 8 <= journal.Length; i += 8)
            {
                // Only the length field at offset 4 is summed; the identity file is not consulted
                // here.
                total += BinaryPrimitives.ReadInt32LittleEndian(journal.AsSpan(i + 4));
            }
            return total;
        }
        catch (IOException)
        {
            // An unreadable journal reports 0, so callers can tell it apart from a missing one at
            // -1.
            return 0;
        }
    }

    public async Task DownloadAsync(
        ChunkMap map,
        IReadOnlyList<Target> targets,
        IReadOnlyList<LocalSource> local,
        Func<AuthenticationHeaderValue> authorization,
        // Called when a batch request is refused for reason of authorization, so that the next
        // request gets a renewed one.
        Func<CancellationToken, Task> renew,
        Action<long, bool>? progress,
        CancellationToken cancel)
    {
        // Every opened Output is added here so the outer finally disposes its handle and journal
        // on any exit.
        List<Output> outputs = new();
        // Counts bytes per destination, so a chunk written into two files adds its length twice.
        long done = 0;
        // Shared by the local copy and by every Fetch worker, so the counter is updated with
        // Interlocked. Each destination's bytes are written before Mark journals the chunk.
        void Wrote(Work w, byte[] raw)
        {
            foreach (var (output, index, destination) in w.Targets)
            {
                // A block with a wrong chunk hash does not get this far.
                RandomAccess.Write(output.Handle!, raw.AsSpan(0, w.Chunk.Length), destination);
                output.Mark(index);
            }
            w.Completed = true;
            progress?.Invoke(Interlocked.Add(ref done, (long)w.Chunk.Length * w.Targets.Count), false);
        }
        // Compares full paths as plain strings, so a source is recognised only when its path
        // resolves to the same text.
        bool LocalSource(string full) => local.Any(l => Path.GetFullPath(l.Path) == full);

        try
        {
            Dictionary<ChunkHash, Work> work = new();
            // When two targets name the same path string, only the first is downloaded.
            foreach (var target in targets.DistinctBy(t => t.Path))
            {
                string full = Path.GetFullPath(target.Path);
                if (File.Exists(full))
                {
                    // A file that already matches its size and hash is taken as it is.
                    bool ready = new FileInfo(full).Length == target.File.Size;
                    if (ready)
                    {
                        ready = await VerifiedDownloader.MatchesAsync(full, target.File.Sha256, cancel);
                    }
                    if (ready)
                    {
                        // A ready file counts as done so the progress total still covers it.
                        done += target.File.Size;
                        progress?.Invoke(done, false);
                        continue;
                    }
                    // An older version that is also a local source stays until the new file lands.
                    if (!LocalSource(full))
                    {
                        File.Delete(full);
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                // Restores which chunks of this file are already in its partial file, or starts
                // the partial anew.
                Output output = Open(target.File, full);
                outputs.Add(output);
                // Chunk offsets in the target follow from the chunk lengths in map order.
                long destination = 0;
                for (int i = 0; i < target.File.Chunks.Count; i++)
                {
                    MapChunk chunk = target.File.Chunks[i];
                    if (output.Done[i])
                    {
                        done += chunk.Length;
                    }
                    else
                    {
                        // One Work per chunk hash, so a chunk repeated within or across files is
                        // fetched once and written to each place.
                        if (!work.TryGetValue(chunk.Hash, out var entry))
                        {
                            work[chunk.Hash] = entry = new Work(chunk);
                        }
                        entry.Targets.Add((output, i, destination));
                    }
                    destination += chunk.Length;
                }
            }
            progress?.Invoke(done, false);

            // What is already on disk, an older file or the old bundled store, is taken according
            // to its hash, without a request.
            if (local.Count > 0 && work.Count > 0)
            {
                // Maps a chunk hash to a file and byte position to read it from; TryAdd keeps the
                // first source that offers a chunk.
                Dictionary<ChunkHash, (string Path, long Location)> found = new();
                foreach (var entry in local)
                {
                    if (!File.Exists(entry.Path))
                    {
                        continue;
                    }
                    if (entry.File is null)
                    {
                        // The old bundle, a whole store on disk.
                        int store = map.Stores.ToList().IndexOf("blobs/" + entry.Sha256?.ToLowerInvariant());
                        if (store < 0)
                        {
                            continue;
                        }
                        long bundleLength = new FileInfo(entry.Path).Length;
                        foreach (var w in work.Values)
                        {
                            // Only stored-uncompressed chunks can be read directly from the
                            // bundle, and only when their span lies inside it.
                            if (w.Chunk.Place.Store == store && !w.Chunk.Place.Compressed
                                && w.Chunk.Place.Offset + w.Chunk.Length <= bundleLength)
                            {
                                found.TryAdd(w.Chunk.Hash, (entry.Path, w.Chunk.Place.Offset));
                            }
                        }
                        continue;
                    }
                    // An older version of a file; each chunk taken from it is hash-checked before use.
                    if (new FileInfo(entry.Path).Length != entry.File.Size)
                    {
                        continue;
                    }
                    // Offsets in the older file are rebuilt from its own chunk lengths.
                    long at = 0;
                    foreach (var chunk in entry.File.Chunks)
                    {
                        if (work.ContainsKey(chunk.Hash))
                        {
                            found.TryAdd(chunk.Hash, (entry.Path, at));
                        }
                        at += chunk.Length;
                    }
                }
                // One read handle per distinct source path, shared by all reads from it.
                var handles = found.Values.Select(p => p.Path).Distinct().ToDictionary(p => p, p => File.OpenHandle(p, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.Asynchronous));
                try
                {
                    // Read at most four at a time, so that they do not all sit in memory at once.
                    await Parallel.ForEachAsync(found, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancel }, async (place, token) =>
                    {
                        // Rented arrays may be longer than asked, so only the first Chunk.Length
                        // bytes are used and hashed.
                        Work w = work[place.Key];
                        byte[] raw = ArrayPool<byte>.Shared.Rent(w.Chunk.Length);
                        try
                        {
                            int read = 0;
                            while (read < w.Chunk.Length)
                            {
                                int got = await RandomAccess.ReadAsync(handles[place.Value.Path], raw.AsMemory(read, w.Chunk.Length - read), place.Value.Location + read, token);
                                // A source shorter than expected leaves the chunk pending, and it
                                // is fetched over the network.
                                if (got == 0)
                                {
                                    return;
                                }
                                read += got;
                            }
                            // A chunk whose bytes do not hash to the expected value is not written
                            // and stays for the network.
                            if (ChunkHash.Of(raw.AsSpan(0, w.Chunk.Length)) == w.Chunk.Hash)
                            {
                                Wrote(w, raw);
                            }
                        }
                        finally
                        {
                            ArrayPool<byte>.Shared.Return(raw);
                        }
                    });
                }
                finally
                {
                    foreach (var handle in handles.Values)
                    {
                        handle.Dispose();
                    }
                }
            }

            // Neighbouring chunks of a store are joined in offset order into ranges.
            var ranges = new List<List<Work>>();
            // Chunks completed from local sources are left out of the ranges.
            foreach (var store in work.Values.Where(w => !w.Completed).GroupBy(w => w.Chunk.Place.Store))
            {
                List<Work>? range = null;
                long start = 0, end = 0;
                foreach (var w in store.OrderBy(w => w.Chunk.Place.Offset))
                {
                    var place = w.Chunk.Place;
                    // A new range starts on a gap over MaxGap, an offset before the previous end,
                    // or a span beyond MinBatch. Chunks at 0 and 1 MiB, each 1000000 bytes long,
                    // leave a 48576-byte gap and share one range.
                    if (range is null || place.Offset - end > MaxGap || place.Offset < end || place.Offset + place.StoredLength - start > MinBatch)
                    {
                        ranges.Add(range = new List<Work>());
                        start = place.Offset;
                    }
                    range.Add(w);
                    // Ranges are read as a forward stream, so end marks where the next chunk must
                    // start at or after.
                    end = place.Offset + place.StoredLength;
                }
            }
            // The ranges are queued by store, then by offset.
            var queue = new Queue<List<Work>>(ranges.OrderBy(r => r[0].Chunk.Place.Store).ThenBy(r => r[0].Chunk.Place.Offset));
            // The bytes still to fetch; a batch takes a share of them, at least a minimum batch and
            // at most a maximum batch.
            long left = ranges.Sum(r => r[^1].Chunk.Place.Offset + r[^1].Chunk.Place.StoredLength - r[0].Chunk.Place.Offset);
            // Linked to the caller's token so that one failing worker can stop the others without
            // cancelling the caller.
            CancellationTokenSource? stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            try
            {
                // Holds the first worker exception; later ones are dropped.
                Exception? failure = null;
                // Each worker takes a batch under the queue lock, then fetches it outside the
                // lock, until the queue is empty or work is stopped.
                Func<Task> run = async () =>
                {
                    try
                    {
                        for (; ; )
                        {
                            // Stops taking new batches once any worker has failed or the caller
                            // cancelled.
                            if (stop.IsCancellationRequested)
                            {
                                return;
                            }
                            List<List<Work>> batch = new();
                            // The queue and left are shared by all workers and are only touched
                            // under this lock.
                            lock (queue)
                            {
                                if (queue.Count == 0)
                                {
                                    return;
                                }
                                // With 4 GiB left the ceiling is 4 GiB / 32 = 128 MiB; with 100
                                // MiB left it rises to the 32 MiB floor; with 16 GiB left it is
                                // capped at 256 MiB.
                                long ceiling = Math.Clamp(left / (BatchRanges / 2), MinBatch, MaxBatch);
                                long total = 0;
                                // A batch always takes at least one range, even one longer than
                                // the ceiling, so the queue always drains.
                                while (queue.Count > 0 && batch.Count < BatchLimit && (batch.Count == 0 || total + Length(queue.Peek()) <= ceiling))
                                {
                                    List<Work> next = queue.Dequeue();
                                    batch.Add(next);
                                    total += Length(next);
                                }
                                // Shrinking left makes later batches smaller as the download nears
                                // its end.
                                left -= total;
                            }
                            await Fetch(map.Stores, batch, authorization, renew, Wrote, stop.Token);
                        }
                    }
                    catch (Exception e)
                    {
                        // One worker's failure stops all of them.
                        Interlocked.CompareExchange(ref failure, e, null);
                        // Cancels the linked token so that other workers end their requests and
                        // waits.
                        stop.Cancel();
                    }
                };
                // Sixteen workers run the same loop over the shared queue, and the gate decides
                // how many requests run at once.
                await Task.WhenAll(Enumerable.Range(0, 16).Select(_ => Task.Run(run)));
                // Caller cancellation is reported as cancellation, ahead of any worker failure it
                // caused.
                cancel.ThrowIfCancellationRequested();
                if (failure is not null)
                {
                    // Rethrows the worker's exception with its original stack trace.
                    ExceptionDispatchInfo.Throw(failure);
                }
                // The true flag marks the last progress report, sent after all bytes have arrived
                // and before the file hashes are checked.
                progress?.Invoke(Interlocked.Read(ref done), true);

                // Each chunk was checked, the whole file's hash is the last check.
                await Parallel.ForEachAsync(outputs, new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = cancel }, async (output, token) =>
                {
                    // A file with unmarked chunks is not hashed or moved.
                    if (output.Remaining != 0)
                    {
                        throw new InvalidDataException("Download incomplete.");
                    }
                    // Closes the write handle and journal before reading and moving the partial
                    // file; the outer finally disposes it again, which these types allow.
                    output.Dispose();
                    string sha;
                    await using (var stream = new FileStream(output.Partial, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous))
                    {
                        sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token));
                    }
                    // The map hash is compared in lowercase, matching the lowercase hex computed
                    // above.
                    if (sha != output.File.Sha256.ToLowerInvariant())
                    {
                        // The partial, journal and identity are all removed so the next run starts
                        // the file from nothing.
                        File.Delete(output.Partial);
                        File.Delete(output.Partial + ".chunks");
                        File.Delete(output.Partial + ".identity");
                        throw new InvalidDataException("Download integrity check failed.");
                    }
                    // This throws if the target appeared in the meantime. An existing mismatching
                    // target was deleted earlier for this reason, unless it was kept as a local source.
                    File.Move(output.Partial, output.Target, overwrite: LocalSource(output.Target));
                    // The journal and identity are removed only after the file has landed, so a
                    // failed move still allows resuming.
                    File.Delete(output.Partial + ".chunks");
                    File.Delete(output.Partial + ".identity");
                });
            }
            finally
            {
                // Disposed only after every worker has finished with its token.
                stop.Dispose();
            }
        }
        finally
        {
            // Runs on success too, where it repeats the dispose of outputs already closed.
            foreach (var output in outputs)
            {
                output.Dispose();
            }
        }
    }

    // Opens the partial file; its journal is only trusted when the identity still describes the
    // same file and chunk list.
    private static Output Open(MapFile file, string target)
    {
        // Starts with no chunk done; Remaining counts down as chunks are marked.
        Output output = new(file, target) { Done = new bool[file.Chunks.Count], Remaining = file.Chunks.Count };
        string identityPath = output.Partial + ".identity";
        string log = output.Partial + ".chunks";
        // Reserves 32 bytes per chunk hash, in map order, for the identity digest.
        Span<byte> hashes = new byte[32 * file.Chunks.Count];
        for (int i = 0; i < file.Chunks.Count; i++)
        {
            ChunkHash hash = file.Chunks[i].Hash;
            hash.Write(hashes[(32 * i)..]);
        }
        // Any change in file size, file hash, or chunk list or order gives a different identity
        // and discards the journal.
        string identity = "chunks-v1:" + file.Size.ToString() + ":" + file.Sha256.ToLowerInvariant() + ":" + Convert.ToHexStringLower(SHA256.HashData(hashes));
        // The journal is used only when the identity, journal and partial file all exist.
        if (File.Exists(identityPath) && File.ReadAllText(identityPath) == identity && File.Exists(log) && File.Exists(output.Partial))
        {
            byte[] journal = File.ReadAllBytes(log);
            for (int i = 0; i + 8 <= journal.Length; i += 8)
            {
                int index = BinaryPrimitives.ReadInt32LittleEndian(journal.AsSpan(i));
                // Out-of-range or repeated indices in the journal are skipped, so Remaining drops
                // once per chunk.
                if (index >= 0 && index < output.Done.Length && !output.Done[index])
                {
                    output.Done[index] = true;
                    output.Remaining--;
                }
            }
        }
        else
        {
            // Without a matching identity, earlier partial data and its logs are removed before
            // starting anew.
            foreach (string stale in new[] { output.Partial, log, output.Partial + ".segments" })
            {
                if (File.Exists(stale))
                {
                    File.Delete(stale);
                }
            }
            // The identity is written before any chunk, so journal records written later belong to
            // it.
            File.WriteAllText(identityPath, identity);
        }
        // The partial file stays readable by others but only this handle writes it.
        output.Handle = File.OpenHandle(output.Partial, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, FileOptions.Asynchronous);
        // The partial is sized to the full file up front, so chunks can be written at any offset
        // in any order.
        if (RandomAccess.GetLength(output.Handle) != file.Size)
        {
            RandomAccess.SetLength(output.Handle, file.Size);
        }
        // Append mode keeps earlier records and adds new ones after them.
        output.Log = new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.Read, 4096);
        return output;
    }

    // Fetches one batch of ranges in a single request, retrying what is still missing.
    private async Task Fetch(IReadOnlyList<string> stores, List<List<Work>> batch, Func<AuthenticationHeaderValue> authorization, Func<CancellationToken, Task> renew, Action<Work, byte[]> wrote, CancellationToken cancel)
    {
        Uri url = new(_serviceBase, "launcher/v1/stores/batch");
        // Counts consecutive failed attempts that wrote no chunk; any written chunk resets it.
        int idle = 0;
        // Allows one authorization renewal before a repeated refusal becomes fatal.
        bool renewed = false;
        for (; ; )
        {
            // Each attempt asks only for chunks not yet completed, by this batch, another batch or
            // local reuse. A range keeps its first and last open chunk, and any finished chunks
            // between them are downloaded again and skipped.
            List<List<Work>> remaining = batch.Select(range => range.Where(w => !w.Completed).ToList()).Where(r => r.Count > 0).ToList();
            if (remaining.Count == 0)
            {
                return;
            }
            // Each range becomes a store name with its first and last byte, the last one
            // inclusive.
            List<(string Store, long First, long Last)> asked = remaining
                .Select(r => (stores[r[0].Chunk.Place.Store], r[0].Chunk.Place.Offset, r[^1].Chunk.Place.Offset + r[^1].Chunk.Place.StoredLength - 1))
                .ToList();
            // A range from 1000 whose last chunk sits at 5000 with 200 stored bytes ends at 5199,
            // so it adds 4200 bytes.
            long expected = asked.Sum(a => a.Last - a.First + 1);
            bool progressed = false;
            // The gate slot is held for the whole attempt, including reading the body.
            await _gate.WaitAsync(cancel);
            try
            {
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                stall.CancelAfter(StallTimeout);
                // Sent as {"ranges":[[store, first, last], ...]} in the order of the remaining
                // ranges.
                string body = JsonSerializer.Serialize(new { ranges = asked.Select(a => new object[] { a.Store, a.First, a.Last }) });
                using var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                };
                // Byte positions in the body must match store offsets, so no transfer encoding is
                // accepted.
                request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
                request.Headers.Authorization = authorization();
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token);
                // After a refusal the token is renewed and the request repeats at once, with no
                // delay and no change to idle.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    if (renewed)
                    {
                        // A second refusal in a row is not retryable, so it ends the whole
                        // download.
                        throw new UnauthorizedAccessException("Download authorisation was refused.");
                    }
                    renewed = true;
                    await renew(cancel);
                    continue;
                }
                // Error statuses become HttpRequestException with a status code, which Retryable
                // judges.
                response.EnsureSuccessStatusCode();
                // Any other success status, or a declared length different from the asked total,
                // ends the download as invalid.
                if (response.StatusCode != HttpStatusCode.OK
                    || (response.Content.Headers.ContentLength is long length && length != expected))
                {
                    throw new InvalidDataException("Invalid batch response.");
                }
                // Any encoding other than identity would shift the byte positions, so it is
                // refused.
                if (response.Content.Headers.ContentEncoding.Any(x => x != "identity"))
                {
                    throw new InvalidDataException("Unexpected content encoding.");
                }
                await using Stream input = await response.Content.ReadAsStreamAsync(stall.Token);
                // Each chunk's stored and raw bytes are read into these two pooled buffers, so a
                // chunk must fit in them.
                byte[] stored = ArrayPool<byte>.Shared.Rent(4195328);
                byte[] raw = ArrayPool<byte>.Shared.Rent(4194304);
                try
                {
                    using var decompressor = new Decompressor();
                    for (int r = 0; r < remaining.Count; r++)
                    {
                        // The body holds the asked ranges back to back, so position tracks the
                        // store offset of the next body byte.
                        long position = asked[r].First;
                        foreach (Work w in remaining[r])
                        {
                            ChunkPlace place = w.Chunk.Place;
                            // Bytes between chunks of a range are read and thrown away to reach
                            // the next chunk's offset.
                            long skip = place.Offset - position;
                            while (skip > 0)
                            {
                                int skipped = await input.ReadAsync(stored.AsMemory(0, (int)Math.Min(skip, stored.Length)), stall.Token);
                                if (skipped == 0)
                                {
                                    throw new HttpRequestException("Download was interrupted.");
                                }
                                skip -= skipped;
                                // Skipped bytes reset the stall timer but are not reported to the
                                // gate.
                                stall.CancelAfter(StallTimeout);
                            }
                            int read = 0;
                            while (read < place.StoredLength)
                            {
                                int got = await input.ReadAsync(stored.AsMemory(read, place.StoredLength - read), stall.Token);
                                if (got == 0)
                                {
                                    throw new HttpRequestException("Download was interrupted.");
                                }
                                read += got;
                                // Only chunk bytes are reported to the gate as received.
                                _gate.Sent(got);
                                stall.CancelAfter(StallTimeout);
                            }
                            position = place.Offset + place.StoredLength;
                            byte[] data = stored;
                            if (place.Compressed)
                            {
                                try
                                {
                                    // A decompressed size other than the chunk length counts as an
                                    // integrity failure, as does a zstd error.
                                    if (decompressor.Unwrap(stored.AsSpan(0, place.StoredLength), raw.AsSpan(0, w.Chunk.Length)) != w.Chunk.Length)
                                    {
                                        throw new InvalidDataException("Download integrity check failed.");
                                    }
                                }
                                catch (ZstdException)
                                {
                                    throw new InvalidDataException("Download integrity check failed.");
                                }
                                data = raw;
                            }
                            // Integrity failures throw InvalidDataException, which Retryable
                            // rejects, so a bad chunk ends the whole download.
                            if (ChunkHash.Of(data.AsSpan(0, w.Chunk.Length)) != w.Chunk.Hash)
                            {
                                throw new InvalidDataException("Download integrity check failed.");
                            }
                            // Chunks are written as they arrive, so an attempt that fails later
                            // keeps every chunk it finished.
                            wrote(w, data);
                            // Marks this attempt as having made progress, which resets idle if it
                            // then fails.
                            progressed = true;
                        }
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(stored);
                    ArrayPool<byte>.Shared.Return(raw);
                }
                // The body covered every remaining range, so the batch is finished.
                return;
            }
            catch (Exception e) when (!cancel.IsCancellationRequested && Retryable(e))
            {
                _gate.Failed();
                // An attempt that wrote at least one chunk resets the idle count; one that wrote
                // none adds to it.
                idle = progressed ? 0 : idle + 1;
                if (idle >= MaxIdleAttempts)
                {
                    // An OperationCanceledException here comes from the stall timer, since caller
                    // cancellation is filtered out.
                    throw new HttpRequestException(e is OperationCanceledException ? "The download stalled." : "The download was interrupted.", e);
                }
            }
            finally
            {
                _gate.Release();
            }
            // A retry after a failure may renew the authorization once again.
            renewed = false;
            // Math.Max keeps the first wait at the 2-second step even right after progress, when
            // idle is 0.
            await Task.Delay(RetryDelay(Math.Max(1, idle)), cancel);
        }
    }

    /// <summary>
    /// Decides whether Fetch may try a batch again after an exception.
    /// </summary>
    private static bool Retryable(Exception e)
    {
        if (e is HttpRequestException request)
        {
            // A request error without a status code, such as a connection failure or a truncated
            // body, is retried.
            if (request.StatusCode is not HttpStatusCode status)
            {
                return true;
            }
            // Server errors (500 and up), 408 and 429 are retried; other error statuses are not.
            return (int)status >= 500 || status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;
        }
        // Errors while reading the response body and stall timeouts are retried.
        return e is HttpIOException or OperationCanceledException;
    }

    // The bytes a range spans in its store.
    private static long Length(List<Work> range)
    {
        // Includes the gap bytes between chunks, which are downloaded as well.
        return range[^1].Chunk.Place.Offset + range[^1].Chunk.Place.StoredLength - range[0].Chunk.Place.Offset;
    }

    /// <summary>
    /// One target file being downloaded, with its partial file handle, journal and per-chunk
    /// completion state.
    /// </summary>
    private sealed class Output(MapFile file, string target) : IDisposable
    {
        public readonly MapFile File = file;
        public readonly string Target = target;
        /// <summary>
        /// The partial, its journal and identity all share this name as prefix, so Downloaded can
        /// find the journal from the target path.
        /// </summary>
        public readonly string Partial = target + ".partial";
        public SafeFileHandle? Handle;
        public FileStream? Log;
        /// <summary>
        /// Done and Remaining are set in Open and then changed only under the lock in Mark.
        /// </summary>
        public bool[] Done = [];
        public int Remaining;

        public void Mark(int index)
        {
            // Several workers may complete chunks of the same file at once, so marking and journal
            // writes are serialized per file.
            lock (this)
            {
                // A chunk already marked is neither counted nor journaled again.
                if (Done[index])
                {
                    return;
                }
                Done[index] = true;
                Remaining--;
                Span<byte> record = stackalloc byte[8];
                BinaryPrimitives.WriteInt32LittleEndian(record, index);
                // Records the index and then the chunk length, the layout that Open and Downloaded
                // read back.
                BinaryPrimitives.WriteInt32LittleEndian(record[4..], File.Chunks[index].Length);
                // Flushed at once, the log is the restart point.
                Log!.Write(record);
                Log.Flush();
            }
        }

        /// <summary>
        /// Called more than once on success, once before hashing and once in the outer finally.
        /// </summary>
        public void Dispose()
        {
            Handle?.Dispose();
            Log?.Dispose();
        }
    }

    /// <summary>
    /// One distinct chunk still to be obtained, with every place it must be written to.
    /// </summary>
    private sealed class Work(MapChunk chunk)
    {
        public readonly MapChunk Chunk = chunk;
        /// <summary>
        /// One entry per occurrence: the output, the chunk's index in that file, and its byte
        /// offset there.
        /// </summary>
        public readonly List<(Output Output, int Index, long Destination)> Targets = new();
        /// <summary>
        /// Volatile because workers and the local copy set it on other threads, while Fetch reads
        /// it to choose what to ask again.
        /// </summary>
        public volatile bool Completed;
    }

    // A file to download and the path it lands in.
    public sealed record Target(MapFile File, string Path);

    // Data already on disk: an older version of a file, or without a file the old bundled store
    // with the given hash.
    public sealed record LocalSource(MapFile? File, string Path, string? Sha256 = null);
}
