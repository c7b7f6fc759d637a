/*
 * Models a 2D STEP placement that holds a location point and a reference direction. Both arrive as
 * raw IDs through SetReferences and are turned into objects by ResolveReferences.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents an AXIS2_PLACEMENT_2D STEP Entity.
    /// </summary>
    internal class Axis2Placement2D : StepEntity
    {
        internal CartesianPoint? Location { get; set; }
        internal Direction? RefDirection { get; set; }

        private int _locationId;
        private int _refDirectionId;

        internal Axis2Placement2D(long id) : base(id, "AXIS2_PLACEMENT_2D") { }

        internal void SetReferences(int locationId, int refDirectionId)
        {
            _locationId = locationId;
            _refDirectionId = refDirectionId;
        }

        /// <summary>
        /// Each reference is set only when its ID is present and of the expected type. A wrong type
        /// or a missing ID leaves the property null, and the display string then reads Unknown
        /// Location.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_locationId, out StepEntity? locationEntity) &&
                locationEntity is CartesianPoint location)
                Location = location;

            if (entityMap.TryGetValue(_refDirectionId, out StepEntity? refDirectionEntity) &&
                refDirectionEntity is Direction refDirection)
                RefDirection = refDirection;
        }

        internal override string ToDisplayString()
        {
            return $"AXIS2_PLACEMENT_2D '{Id}' '{Name}' at {Location?.ToDisplayString() ?? "Unknown Location"}";
        }
    }
}
