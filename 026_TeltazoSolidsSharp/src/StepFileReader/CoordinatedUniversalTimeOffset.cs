/*
 * Holds a time-zone offset as a sign plus hours and minutes, and formats it for display.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a COORDINATED_UNIVERSAL_TIME_OFFSET STEP Entity.
    /// </summary>
    internal class CoordinatedUniversalTimeOffset : StepEntity
    {
        internal int HourOffset { get; set; } = 0;
        internal int MinuteOffset { get; set; } = 0;
        internal string Sense { get; set; } = "+"; // + or -

        internal CoordinatedUniversalTimeOffset(long id) : base(id, "COORDINATED_UNIVERSAL_TIME_OFFSET") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // No references to resolve
        }

        internal override string ToDisplayString()
        {
            // Hours and minutes are zero-padded to two digits after the sign, so Sense '-', 5 and
            // 30 give -05:30.
            return $"COORDINATED_UNIVERSAL_TIME_OFFSET {Sense}{HourOffset:D2}:{MinuteOffset:D2}";
        }
    }
}
