namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a CALENDAR_DATE STEP entity, which defines a date in the format year-month-day.
    /// </summary>
    internal class CalendarDate : StepEntity
    {
        /// <summary>
        /// All three parts default to 0, so a date that is never filled in prints as 0000-00-00.
        /// </summary>
        internal int YearComponent { get; set; } = 0;
        internal int MonthComponent { get; set; } = 0;
        internal int DayComponent { get; set; } = 0;

        internal CalendarDate(long id) : base(id, "CALENDAR_DATE") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // No references to resolve
        }

        internal override string ToDisplayString()
        {
            // D4 and D2 zero-pad each part, so 2024, 3 and 7 print as 2024-03-07.
            return $"CALENDAR_DATE {YearComponent:D4}-{MonthComponent:D2}-{DayComponent:D2}";
        }
    }
}
