/*
 * Combines a calendar date entity and a local time entity. Each is given as a raw ID through
 * SetReferences and looked up by ResolveReferences in the map of all entities.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a DATE_AND_TIME STEP entity, which combines a date and time into a single entity.
    /// </summary>
    internal class DateAndTime : StepEntity
    {
        internal CalendarDate? DateComponent { get; set; }
        internal LocalTime? TimeComponent { get; set; }

        private int _dateComponentId;
        private int _timeComponentId;

        internal DateAndTime(long id) : base(id, "DATE_AND_TIME") { }

        internal void SetReferences(int dateComponentId, int timeComponentId)
        {
            _dateComponentId = dateComponentId;
            _timeComponentId = timeComponentId;
        }

        /// <summary>
        /// Each part is set only when its ID maps to the matching type, so one part can resolve
        /// while the other stays null.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_dateComponentId, out StepEntity? dateComponentEntity) &&
                dateComponentEntity is CalendarDate dateComponent)
                DateComponent = dateComponent;

            if (entityMap.TryGetValue(_timeComponentId, out StepEntity? timeComponentEntity) &&
                timeComponentEntity is LocalTime timeComponent)
                TimeComponent = timeComponent;
        }

        internal override string ToDisplayString()
        {
            // Uses each part's own display text, falling back to Unknown Date or Unknown Time for
            // a part that did not resolve.
            return $"DATE_AND_TIME {DateComponent?.ToDisplayString() ?? "Unknown Date"} {TimeComponent?.ToDisplayString() ?? "Unknown Time"}";
        }
    }
}
