namespace ObmeLio.Core;

//  TransferRate
//
//  Transfer rate over a sliding window of samples, and a time-left estimate
//  from it.
public sealed class TransferRate(double windowSeconds = 30)
{
    readonly Queue<(DateTime t, long bytes)> _samples = new();

    public double Update(long bytes)
    {
        var now = DateTime.UtcNow;
        // A count below the last sample means the transfer restarted. Older samples would give a
        // negative rate.
        if (_samples.Count > 0 && bytes < _samples.Last().bytes) _samples.Clear();
        _samples.Enqueue((now, bytes));
        // At least two samples are always kept, even when both are older than the window.
        while (_samples.Count > 2 && (now - _samples.Peek().t).TotalSeconds > windowSeconds)
            _samples.Dequeue();

        // Less than two seconds of samples do not make a rate; a small
        // transfer finishing between two ticks would otherwise read absurdly fast.
        var (t, first) = _samples.Peek();
        var span = (now - t).TotalSeconds;
        return span < 2 ? 0 : (bytes - first) / span;
    }

    public static string TimeLeft(long remaining, double bytesPerSecond)
    {
        if (bytesPerSecond <= 0 || remaining <= 0) return "";
        var seconds = remaining / bytesPerSecond;
        // Estimates beyond a week show nothing.
        if (seconds > 7 * 24 * 3600) return "";
        var eta = TimeSpan.FromSeconds(seconds);
        // For example, 90 s gives "about 2 min left" and 3900 s gives "about 1 h 5 min left".
        return eta.TotalMinutes < 1 ? "less than a minute left"
            : eta.TotalHours < 1 ? $"about {Math.Ceiling(eta.TotalMinutes)} min left"
            : $"about {(int)eta.TotalHours} h {eta.Minutes} min left";
    }
}
