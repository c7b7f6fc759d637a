/*
 * Holds a single location point for a placement. SetReferences stores it as a raw ID, and
 * ResolveReferences turns it into a CartesianPoint.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a PLACEMENT STEP Entity.
    /// </summary>
    internal class Placement : StepEntity
    {
        internal CartesianPoint? Location { get; set; }

        private int _locationId;

        internal Placement(long id) : base(id, "PLACEMENT") { }

        internal void SetReferences(int locationId)
        {
            _locationId = locationId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_locationId, out StepEntity? locationEntity) && locationEntity is CartesianPoint location)
                Location = location;
        }

        internal override string ToDisplayString()
        {
            // Uses the point's own display text, or Unknown Location when the ID did not resolve
            // to a CartesianPoint.
            return $"#'{Id}' PLACEMENT '{Name}' at {Location?.ToDisplayString() ?? "Unknown Location"}";
        }
    }
}
