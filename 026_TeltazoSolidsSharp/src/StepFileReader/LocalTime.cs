/*
 * Holds a time of day as hour, minute and fractional second, with an optional time-zone offset
 * resolved from a raw ID.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a LOCAL_TIME STEP entity.
    /// </summary>
    internal class LocalTime : StepEntity
    {
        internal int HourComponent { get; set; } = 0;
        internal int MinuteComponent { get; set; } = 0;
        internal double SecondComponent { get; set; } = 0.0;

        internal CoordinatedUniversalTimeOffset? ZoneOffset { get; set; } = null;

        private int _zoneOffsetId;

        internal LocalTime(long id) : base(id, "LOCAL_TIME") { }

        internal void SetReferences(int zoneOffsetId)
        {
            _zoneOffsetId = zoneOffsetId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_zoneOffsetId, out StepEntity? zoneOffsetEntity) &&
                zoneOffsetEntity is CoordinatedUniversalTimeOffset zoneOffset)
                ZoneOffset = zoneOffset;
        }

        internal override string ToDisplayString()
        {
            // The cast to int drops the fraction of the seconds, and the zone offset is not shown:
            // 9, 5 and 7.9 print as 09:05:07.
            return $"LOCAL_TIME {HourComponent:D2}:{MinuteComponent:D2}:{(int)SecondComponent:D2}";
        }

    }
}
