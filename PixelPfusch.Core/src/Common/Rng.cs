/*
 * A seeded xorshift generator. The constructor scrambles the seed into a nonzero state, and every
 * helper draws from NextU, so the same seed and call order give the same results.
 */
namespace PixelPfusch.Core.Common;

/// <summary>
/// Deterministic 64-bit xorshift* generator: the same seed gives the same sequence.
/// </summary>
public sealed class Rng
{
    private ulong _s;

    public Rng(int seed)
    {
        _s = (uint)seed * 0x9E3779B97F4A7C15UL ^ 0xD1B54A32D192ED03UL;
        // A zero state would make every xorshift step return zero, so it is forced to 1.
        if (_s == 0) _s = 1;
        NextU();
    }

    public ulong NextU()
    {
        _s ^= _s >> 12;
        _s ^= _s << 25;
        _s ^= _s >> 27;
        return _s * 0x2545F4914F6CDD1DUL;
    }

    /// <summary>
    /// Keeps the top 53 bits of NextU, giving a double in [0, 1).
    /// </summary>
    public double NextDouble() => (NextU() >> 11) * (1.0 / (1UL << 53));

    public int Next(int maxExclusive) => maxExclusive <= 1 ? 0 : (int)(NextU() % (ulong)maxExclusive);

    public int Range(int minInclusive, int maxInclusive) => minInclusive + Next(maxInclusive - minInclusive + 1);

    public double Range(double a, double b) => a + (b - a) * NextDouble();

    public bool Chance(double p) => NextDouble() < p;

    public int Sign() => Next(2) == 0 ? -1 : 1;

    public T Pick<T>(IReadOnlyList<T> list) => list[Next(list.Count)];

    public T Weighted<T>(params IReadOnlyList<(T item, double weight)> items)
    {
        double total = 0;
        foreach (var (_, w) in items) total += Math.Max(0, w);
        // Negative weights count as zero, and if no item has weight the first item is returned.
        // Example: weights 1 and 3 with r = 2.0 give r = 1.0, then r = -2.0, so the second item is
        // returned.
        if (total <= 0) return items[0].item;
        double r = NextDouble() * total;
        foreach (var (item, w) in items)
        {
            r -= Math.Max(0, w);
            if (r <= 0) return item;
        }

        // Fallback for when rounding leaves r above zero after the last weight.
        return items[^1].item;
    }
}
