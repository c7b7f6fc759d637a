using System;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// This class contains methods for use in NURBS and Mesh Algorithms.
    /// These methods perform actions for use in adaptive model building.
    /// </summary>
    [CLSCompliant(false)]
    public static class PcgSeed
    {
        /// <summary>
        /// Generates a seed that is time based with the use of <see cref="Environment.TickCount"/>.
        /// </summary>
        /// <returns>A ulong type seed</returns>
        public static ulong TimeBasedSeed()
        {
            // TickCount is a signed int that goes negative after long uptime. Casting a negative
            // value to UInt64 sign-extends it to a number near UInt64.MaxValue.
            return (UInt64)Environment.TickCount;
        }

        /// <summary>
        /// This method is a replacement for Guid.NewGuid(); which has an unknown seed no matter if the seed is reset afterward.
        /// The bitwise operation/concatenated items are all arbitrary, however this generation method takes advantage of bit space.
        /// </summary>
        /// <returns>A ulong type seed value that is repeatable.</returns>
        public static ulong GuidBasedSeed()
        {
            UInt64 concatA = 123456789L;
            UInt64 concatB = 987654321;
            // Both operands are constants, so every call returns the same seed.
            UInt64 seedCombo = concatA | concatB;

            return seedCombo;
        }
    }
}
