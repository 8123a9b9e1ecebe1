namespace ObmeLio.Core;

//  TransferTuner. Picks a connection count from measured throughput.
public sealed class TransferTuner
{
    public int Limit { get; private set; }
    public int BestLimit { get; private set; }
    readonly int _min;
    readonly int _max;
    double _best;
    int _hold;
    int _direction;

    public const double Gain = 1.08;
    public const double Keep = 0.97;
    public const int ProbeHold = 6;

    public TransferTuner(int start, int min = 1, int max = 16)
    {
        _min = min;
        _max = max;
        Limit = Math.Clamp(start, _min, _max);
        BestLimit = Math.Clamp(start, _min, _max);
        _direction = 1;
    }

    public int Step(double rate, bool failures, bool saturated)
    {
        if (failures)
        {
            // Cut by a third, at least one, never below _min: 16 becomes 11, 2 becomes 1.
            Limit = Math.Max(_min, Limit - Math.Max(1, Limit / 3));
            BestLimit = Limit;
            _best = 0;
            // No measurement yet at the new level, and the next sample overlaps
            // every stream still unwinding at once.
            _hold = 2;
            _direction = -1;
            return Limit;
        }
        // Unsaturated samples neither move the limit nor use up the hold.
        if (!saturated) return Limit;

        // Skips samples taken while the previous change is still settling.
        if (_hold > 0)
        {
            _hold--;
            return Limit;
        }

        // keep it, if it went up
        // and keep it, if it did not come down
        var threshold = _best > 0 && (_direction > 0 ? rate >= _best * Gain : rate >= _best * Keep);
        if (_best == 0 || threshold)
        {
            _best = rate;
            BestLimit = Limit;
            var next = Math.Clamp(Limit + 2 * _direction, _min, _max);
            // already at the bound in this direction
            if (next == Limit)
            {
                // The first sample in the new direction sets a fresh baseline.
                _direction = -_direction;
                _best = 0;
                _hold = ProbeHold;
                return Limit;
            }
            Limit = next;
            _hold = 1;
            return Limit;
        }

        // drop it, back to the last best value
        Limit = BestLimit;
        _best = 0;
        _hold = ProbeHold;
        _direction = -_direction;
        return Limit;
    }
}
