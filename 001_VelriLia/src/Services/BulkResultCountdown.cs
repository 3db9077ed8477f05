/*
 * Accumulates unpaused elapsed time toward a fixed ten-second span, reporting fractional progress
 * and whether that span has run out.
 */
namespace VelriLia.Services;

public sealed class BulkResultCountdown
{
    public double ElapsedSeconds { get; private set; }
    public double Progress => Math.Clamp(ElapsedSeconds / 10d, 0d, 1d);

    public bool Advance(TimeSpan elapsed, bool paused)
    {
        if (!paused) ElapsedSeconds += Math.Max(0d, elapsed.TotalSeconds);
        return ElapsedSeconds >= 10d;
    }
}
