/*
 * Produces deterministic pseudo-random numbers from a 64-bit linear congruential state with a
 * permuted 32-bit output. Uniform, bounded integer, normal, Poisson, permutation and categorical
 * draws are built on it. The module name, seed and addon fix the stream, and every draw advances
 * the same shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Engine.Switzerland.Toolkit;

/// <summary>A PCG-style generator, seeded per module.</summary>
public sealed class SstRandom
{
    private readonly ulong _increment;
    private ulong _state;
    private double _spare;
    private bool _hasSpare;

    public SstRandom(int seed, string module, int addon = 0)
    {
        // FNV-1a of the module name fixes the seed per module, independent of any .NET string hash.
        var hash = 14695981039346656037UL;
        foreach (var c in module) { hash ^= c; hash *= 1099511628211UL; }
        // Shifting the hash left and setting the low bit always gives an odd increment.
        _increment = (hash << 1) | 1;
        _state = 0;
        // Seeding steps the state, adds seed plus addon as unsigned values, and steps again, so
        // equal seed, module and addon reproduce the same sequence.
        NextUInt();
        unchecked { _state += (uint)seed + (uint)addon; }
        NextUInt();
    }

    public uint NextUInt()
    {
        var oldstate = _state;
        unchecked { _state = oldstate * 6364136223846793005UL + _increment; }
        // Output comes from the old state as a xorshift of its high bits, rotated right by the top
        // five bits; -rot & 31 keeps the left shift in range when rot is 0.
        var xorshifted = (uint)(((oldstate >> 18) ^ oldstate) >> 27);
        var rot = (int)(oldstate >> 59);
        return (xorshifted >> rot) | (xorshifted << (-rot & 31));
    }

    /// <summary>
    /// Adding 0.5 before dividing by 2^32 keeps the result strictly between 0 and 1, so Normal
    /// never takes the logarithm of zero.
    /// </summary>
    public double Uniform() => (NextUInt() + 0.5) / 4294967296.0;

    public int NextInteger(int n)
    {
        if (n <= 0) throw new ArgumentOutOfRangeException(nameof(n), "The bound must be positive.");
        // Rejection sampling removes the modulo bias.
        var bound = (uint)n;
        // threshold is 2^32 mod bound, and rejecting candidates below it leaves a count divisible
        // by bound; for n = 3 it is 1, so only 0 is redrawn.
        var threshold = (0U - bound) % bound;
        while (true)
        {
            var candidate = NextUInt();
            if (candidate >= threshold) return (int)(candidate % bound);
        }
    }

    public double Normal()
    {
        // Box–Muller gives two normals per pair of uniforms, and the sine one is cached for the
        // next call.
        if (_hasSpare) { _hasSpare = false; return _spare; }
        var radius = Math.Sqrt(-2 * Math.Log(Uniform()));
        var angle = 2 * Math.PI * Uniform();
        _spare = radius * Math.Sin(angle);
        _hasSpare = true;
        return radius * Math.Cos(angle);
    }

    /// <summary>A Poisson variate with exact small mean draws.</summary>
    public int Poisson(double lambda)
    {
        if (lambda < 0 || !double.IsFinite(lambda) || lambda > int.MaxValue) throw new ArgumentException("A Poisson frequency must be finite and non-negative.");
        var total = 0;
        while (lambda > 0)
        {
            // Mean is taken in chunks of at most 20 so exp(-chunk) stays far from underflow, and
            // the chunk draws add up to one Poisson draw; 45 splits into 20, 20 and 5.
            var chunk = Math.Min(20.0, lambda);
            var limit = Math.Exp(-chunk);
            var product = 1.0;
            var k = 0;
            // Uniforms are multiplied until the product drops to the limit, and the factor count
            // minus one is the draw.
            do { k++; product *= Uniform(); } while (product > limit);
            total = checked(total + k - 1);
            lambda -= chunk;
        }
        return total;
    }

    public int[] Permutation(int n)
    {
        var array = Enumerable.Range(0, n).ToArray();
        // Fisher–Yates shuffle: each position from the end swaps with a uniform index at or below
        // it.
        for (var i = n - 1; i > 0; i--)
        {
            var j = NextInteger(i + 1);
            (array[i], array[j]) = (array[j], array[i]);
        }
        return array;
    }

    /// <summary>The index of the first category of a distribution whose cumulative probability exceeds the draw.</summary>
    public int Category(IReadOnlyList<double> probabilities)
    {
        var u = Uniform();
        double cumulated = 0;
        for (var i = 0; i < probabilities.Count; i++)
        {
            cumulated += probabilities[i];
            if (u < cumulated) return i;
        }
        // When the probabilities sum to no more than the draw, the last index is returned, and an
        // empty list gives -1.
        return probabilities.Count - 1;
    }
}
