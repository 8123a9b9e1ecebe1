/*
 * Unit tests of core rules that need no server: the owner-only and in-memory session stores,
 * TransferTuner's probing of a transfer limit, AdaptiveGate's permit hand-off and cancellation,
 * and TransferRate's time-left wording. The tuner tests trace exact Step sequences, so each call's
 * result depends on every call before it.
 */
using ObmeLio.Core;
using Xunit;

namespace ObmeLio.Tests;

public class SessionStoreTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own random folder.
    /// </summary>
    readonly string _path = Path.Combine(Path.GetTempPath(), "obmelio-" + Guid.NewGuid().ToString("N"), "session.json");

    [Fact]
    public void OwnerOnlyStoreRoundTripsAndRejectsWiderOrOversizedFiles()
    {
        var store = new OwnerOnlySessionStore(_path);
        store.Save(new StoredSession("token", 42));
        Assert.Equal(new StoredSession("token", 42), store.Load());
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(_path));

        // Adding group read makes Load refuse the file and delete it.
        File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead);
        Assert.Null(store.Load());
        Assert.False(File.Exists(_path));

        // An oversized token still saves, but Load refuses it and this time leaves the file in
        // place.
        store.Save(new StoredSession(new string('a', 9000), 42));
        Assert.Null(store.Load());
        Assert.True(File.Exists(_path));
    }

    [Fact]
    public void MemoryStoreKeepsUntilCleared()
    {
        var store = new MemorySessionStore();
        store.Save(new StoredSession("token", 1));
        Assert.Equal("token", store.Load()?.Token);
        store.Clear();
        Assert.Null(store.Load());
    }
}

public class TransferTunerTests
{
    [Fact]
    public void GainRaisesAndLossRevertsWithHold()
    {
        var tuner = new TransferTuner(4);
        // Each probe here moves the limit by 2: up from 4 to 6 and 8, back to the best of 6, then
        // down to 4 and 2.
        Assert.Equal(6, tuner.Step(100, false, true));   // baseline, then probe up
        Assert.Equal(6, tuner.Step(0, false, true));     // settling
        Assert.Equal(6, tuner.Step(999, false, false));  // unsaturated: no move, no hold used
        Assert.Equal(8, tuner.Step(110, false, true));   // a gain of 8% or more keeps climbing
        Assert.Equal(8, tuner.Step(0, false, true));
        Assert.Equal(6, tuner.Step(111, false, true));   // no gain: back to the best
        for (var i = 0; i < TransferTuner.ProbeHold; i++) Assert.Equal(6, tuner.Step(0, false, true));
        Assert.Equal(4, tuner.Step(100, false, true));   // fresh baseline, probing down
        Assert.Equal(4, tuner.Step(0, false, true));
        Assert.Equal(2, tuner.Step(97, false, true));    // held up within 3%: keep the smaller limit
        Assert.Equal(4, tuner.BestLimit);
    }

    [Fact]
    public void FailuresCutByAThirdAndBoundsReverse()
    {
        var tuner = new TransferTuner(16);
        // A failure cuts both the limit and the best limit by about a third, even while saturated:
        // 16 drops to 11 and 2 drops to 1.
        Assert.Equal(11, tuner.Step(0, true, false));
        Assert.Equal(11, tuner.BestLimit);
        Assert.Equal(1, new TransferTuner(2).Step(0, true, true));

        var top = new TransferTuner(16);
        // After the hold, the turned-around probe goes down by 2, from 16 to 14.
        Assert.Equal(16, top.Step(100, false, true));    // at the bound: turn around and hold
        for (var i = 0; i < TransferTuner.ProbeHold; i++) Assert.Equal(16, top.Step(0, false, true));
        Assert.Equal(14, top.Step(100, false, true));
    }
}

public class AdaptiveGateTests
{
    [Fact]
    public async Task FixedLimitAdmitsThatManyAndHandsFreedPermitToWaiter()
    {
        // A null second argument leaves the gate at a fixed limit rather than an adaptive one.
        using var gate = new AdaptiveGate(2, null);
        Assert.False(gate.Adaptive);
        await gate.WaitAsync(default);
        await gate.WaitAsync(default);
        var third = gate.WaitAsync(default);
        Assert.False(third.IsCompleted);
        gate.Release();
        // The five-second wait turns a lost hand-off into a failure instead of a hang.
        await third.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task CancelledWaiterTakesNoPermit()
    {
        using var gate = new AdaptiveGate(1, null);
        await gate.WaitAsync(default);
        using var cancel = new CancellationTokenSource();
        var cancelled = gate.WaitAsync(cancel.Token);
        var next = gate.WaitAsync(default);
        // The cancelled waiter is queued ahead of next, so the release must skip it. The further
        // wait that stays pending shows that the cancelled waiter neither took nor leaked a
        // permit.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        gate.Release();
        await next.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(gate.WaitAsync(default).IsCompleted);
    }
}

public class TransferRateTests
{
    /// <summary>
    /// Zero remaining or a zero rate gives no text, as does a wait of eight days. 90 s shows as
    /// about 2 min, and 3900 s is 65 min, shown as 1 h 5 min.
    /// </summary>
    [Theory]
    [InlineData(0, 10.0, "")]
    [InlineData(100, 0.0, "")]
    [InlineData(8 * 24 * 3600L, 1.0, "")]
    [InlineData(30, 1.0, "less than a minute left")]
    [InlineData(90, 1.0, "about 2 min left")]
    [InlineData(3900, 1.0, "about 1 h 5 min left")]
    public void TimeLeftRanges(long remaining, double rate, string expected) =>
        Assert.Equal(expected, TransferRate.TimeLeft(remaining, rate));
}
