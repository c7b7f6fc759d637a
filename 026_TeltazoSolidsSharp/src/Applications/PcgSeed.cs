using System;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Generates seeds for the PCG random number generator from the current time. The results are not reproducible, 
/// which is fine for applications that need different random outcomes on each run (e.g., Monte Carlo simulations).
/// </summary>
internal static class PcgSeed
{
    /// <summary>
    /// TickCount can be negative, so the cast to ulong wraps it into a large value instead of
    /// failing.
    /// </summary>
    internal static ulong TimeBasedSeed() { return (ulong)(Environment.TickCount); }
    internal static ulong GuidBasedSeed()
    {
        // The GUID hash is mixed into the tick count so that seeds taken in the same tick still
        // differ.
        long left = (long)(Environment.TickCount ^ Guid.NewGuid().GetHashCode()) << 32;
        ulong right = (uint)(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
        // The high half comes from a signed shift; since its low 32 bits are zero, OR-ing it with
        // a value under 2^32 keeps the halves apart.
        return (ulong)left | right;
    }
}
