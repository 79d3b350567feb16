using System;
using System.Globalization;
using System.Runtime.CompilerServices;

/// <summary>
/// SplitMix64 — deterministic PRNG for reproducible gameplay randomness.
///
/// Single uint64 state, same-seed reproducible on every platform, and simple enough
/// to be implemented bit-identically in other languages (e.g. a headless simulator).
/// </summary>
public struct SplitMix64
{
    // Internal state.
    ulong state;

    /// <summary>
    /// This is a struct, so copying it copies the state. Both copies then return the same sequence.
    /// </summary>
    public SplitMix64(ulong seed) => state = seed;

    // === Core primitive ===

    /// <summary>
    /// Advance state and return next uint64:
    ///   state += 0x9e3779b97f4a7c15
    ///   z := state
    ///   z = (z ^ (z &gt;&gt; 30)) * 0xbf58476d1ce4e5b9
    ///   z = (z ^ (z &gt;&gt; 27)) * 0x94d049bb133111eb
    ///   z = z ^ (z &gt;&gt; 31)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ulong NextUInt64()
    {
        // Addition and multiplication wrap modulo 2^64, because C# arithmetic is unchecked by
        // default.
        state += 0x9e3779b97f4a7c15UL;
        ulong z = state;
        z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
        z = (z ^ (z >> 27)) * 0x94d049bb133111ebUL;
        return z ^ (z >> 31);
    }

    // === Random API ===

    /// <summary>
    /// Float64 in [0, 1). 53 bits of entropy from the top of the uint64 stream.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double NextDouble()
    {
        // This keeps the top 53 bits and scales by 2^-53. The largest result is (2^53-1)/2^53,
        // which is below 1.
        return (NextUInt64() >> 11) * (1.0 / (1UL << 53));
    }

    /// <summary>
    /// Integer in [0, exclusiveMax) via modulo. Deliberately simpler than
    /// rejection sampling; the bias at small exclusiveMax values is negligible.
    /// Returns 0 for exclusiveMax &lt;= 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int NextIntRange(int exclusiveMax)
    {
        if (exclusiveMax <= 0) return 0;
        // For example, exclusiveMax 6 maps each 64-bit output to output % 6.
        return (int)(NextUInt64() % (ulong)exclusiveMax);
    }

    // === Seed mixing / sub-stream derivation ===

    /// <summary>
    /// Stafford variant-13 avalanching mix.
    /// Used to derive per-system sub-streams from a base seed via integer salts,
    /// so streams that share a base seed stay uncorrelated.
    /// </summary>
    public static ulong Mix(ulong a, ulong b)
    {
        // Both salt shifts feed into the sum, so swapping a and b generally gives a different
        // result.
        ulong z = a + 0x9e3779b97f4a7c15UL + (b << 6) + (b >> 2);
        z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
        z = (z ^ (z >> 27)) * 0x94d049bb133111ebUL;
        return z ^ (z >> 31);
    }

    // === Hex serialization ===

    /// <summary>
    /// Canonical 16-char lowercase hex (NO "0x" prefix). Pads with leading zeros.
    /// Example: 0xdeadbeefdeadbeef → "deadbeefdeadbeef"
    /// </summary>
    public static string ToHex(ulong seed) => seed.ToString("x16");

    /// <summary>
    /// Parse hex → ulong. NumberStyles.HexNumber accepts upper- or lowercase digits
    /// and leading/trailing whitespace; a "0x" prefix is not accepted.
    /// Returns 0 for null or empty input.
    /// </summary>
    public static ulong ParseHex(string hex)
    {
        if (string.IsNullOrEmpty(hex)) return 0UL;
        // Invalid digits or a "0x" prefix throw FormatException, and more than 16 significant
        // digits throw OverflowException.
        return ulong.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }
}
