using System.Text.Json;

namespace ObmeLio.Core;

//  AdaptiveGate. Concurrency control for transfers.
//
//  Every transfer holds one permit while it is in flight. Every window the
//  gate times the aggregate rate of all transfers while they move, and the
//  `TransferTuner` compares the rate against the best so far:
//
//      gain    raise the limit again, while it keeps climbing.
//      drop    keep the smaller limit, if the rate held up.
//      loss    revert to the previous best, and pause before probing again.
//
//  Failures cut the limit; backing off removes the load that caused them.
//  The chosen limit is written back, so the next launch starts at it instead
//  of climbing from the default again.
public sealed class AdaptiveGate : IDisposable
{
    public const int Min = 1;
    public const int Max = 16;
    public static TimeSpan Window { get; set; } = TimeSpan.FromSeconds(8);

    readonly object _lock = new();
    readonly Queue<TaskCompletionSource> _waiting = new();
    readonly TransferTuner? _tuner;
    readonly string? _tuningPath;
    readonly CancellationTokenSource _stop = new();
    int _active;
    int _failures;
    long _bytes;

    public int Limit { get; private set; }
    public bool Adaptive => _tuner is not null;

    public AdaptiveGate(int? fixedLimit, string? tuningPath)
    {
        _tuningPath = tuningPath;
        // A fixed limit turns tuning off. Otherwise the saved limit is used, or 4 if none is
        // saved, and either is clamped to 1..16.
        Limit = Math.Clamp(fixedLimit ?? LoadBest(tuningPath), Min, Max);
        if (fixedLimit is null)
        {
            _tuner = new(Limit, Min, Max);
            _ = Loop();
        }
    }

    public async Task WaitAsync(CancellationToken cancel)
    {
        TaskCompletionSource waiter;
        lock (_lock)
        {
            if (_active < Limit)
            {
                _active++;
                return;
            }
            // Waiters are completed while the lock is held. Asynchronous continuations stop a
            // woken transfer from running inside that lock.
            waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiting.Enqueue(waiter);
        }

        // A cancelled waiter throws here and stays queued until Pump discards it.
        using var registration = cancel.Register(() => waiter.TrySetCanceled(cancel));
        await waiter.Task;
    }

    public void Release()
    {
        lock (_lock)
        {
            // Call this exactly once per successful WaitAsync. A lowered limit only takes effect
            // as holders release, because permits are never revoked.
            _active--;
            Pump();
        }
    }

    /// <summary>
    /// Called concurrently by all transfers. The loop reads the running total as deltas.
    /// </summary>
    public void Sent(long bytes) => Interlocked.Add(ref _bytes, bytes);
    public void Failed() => Interlocked.Increment(ref _failures);

    void Pump()
    {
        // Must hold `_lock`.
        while (_active < Limit && _waiting.TryDequeue(out var next))
        {
            // A cancelled waiter cannot be completed and takes no slot,
            // so it comes off the queue for good.
            if (next.TrySetResult()) _active++;
        }
    }

    async Task Loop()
    {
        try
        {
            while (true)
            {
                var bytesBefore = Interlocked.Read(ref _bytes);
                var started = DateTime.UtcNow;

                // Every sample must find the gate saturated, a live waiter queued
                // or every slot taken; otherwise the sample says nothing about
                // the limit being tested.
                var saturatedAll = true;
                for (int i = 0; i < 4; i++)
                {
                    // Four samples per window, 2 s each at the default 8 s.
                    await Task.Delay(Window / 4, _stop.Token);
                    lock (_lock)
                        saturatedAll &= _waiting.Any(w => !w.Task.IsCompleted) || _active >= Limit;
                }

                // Rate is in bytes per second, e.g. 80,000,000 bytes over 8 s gives 10,000,000
                // B/s. The floor avoids a division by zero.
                var rate = (Interlocked.Read(ref _bytes) - bytesBefore)
                    / Math.Max(0.001, (DateTime.UtcNow - started).TotalSeconds);

                // Exchange resets the count, so each failure weighs on one window only.
                var failed = Interlocked.Exchange(ref _failures, 0) > 0;
                var adjusted = _tuner!.Step(rate, failed, saturatedAll);
                lock (_lock)
                {
                    // Pump admits waiters at once when the limit rises. A cut only holds back new
                    // entries.
                    Limit = adjusted;
                    Pump();
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    static int LoadBest(string? path)
    {
        try
        {
            if (path is null || !File.Exists(path)) return 4;
            using var saved = JsonDocument.Parse(File.ReadAllText(path));
            return Math.Clamp(saved.RootElement.GetProperty("connections").GetInt32(), Min, Max);
        }
        catch (Exception e) when (e is JsonException or IOException or KeyNotFoundException or InvalidOperationException)
        {
            return 4;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        if (_tuner is not null && _tuningPath is not null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_tuningPath)!);
                // BestLimit is saved rather than Limit, so a probe in progress is not what the
                // next launch starts from.
                File.WriteAllText(_tuningPath, JsonSerializer.Serialize(new { connections = _tuner.BestLimit }));
            }
            catch (IOException) { }
        }
        _stop.Dispose();
    }
}
