namespace Kerosine.Core;

/// <summary>Rates from cumulative byte counters, one sample at a time.</summary>
public sealed class SpeedMeter
{
    private (long Up, long Down, long At)? _last;

    /// <summary>
    /// Bytes per second since the previous sample; null without one, and when the counters fell
    /// (the core restarted), since the difference would then be meaningless.
    /// </summary>
    public (double Up, double Down)? Sample(long up, long down, long nowMs)
    {
        var prev = _last;
        _last = (up, down, nowMs);
        if (prev is not { } p || up < p.Up || down < p.Down || nowMs <= p.At) return null;
        var seconds = (nowMs - p.At) / 1000.0;
        return ((up - p.Up) / seconds, (down - p.Down) / seconds);
    }

    public void Reset() => _last = null;
}
