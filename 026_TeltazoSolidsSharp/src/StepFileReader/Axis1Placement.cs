/*
 * Models a STEP axis placement made of a location point and a direction, and converts it into the
 * geometry core's IwAxis2Placement. SetReferences stores raw IDs, and ResolveReferences turns them
 * into CartesianPoint and Direction objects. ToIwAxis2Placement can run only after that.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents an AXIS1_PLACEMENT STEP Entity.
    /// </summary>
    internal class Axis1Placement : StepEntity
    {
        internal CartesianPoint? Location { get; set; }
        internal Direction? Axis { get; set; }

        private int _locationId;
        private int _axisId;

        internal Axis1Placement(long id) : base(id, "AXIS1_PLACEMENT") { }

        /// <summary>
        /// Requires both Location and Axis to be resolved, because the null-forgiving operators
        /// make a null value throw here. The zAxis and xAxis derived from the direction become the
        /// placement's axes; the yAxis output is not used.
        /// </summary>
        internal IwAxis2Placement ToIwAxis2Placement()
        {
            IwVector3d axisVector = Axis!.ToIwVector3d();
            axisVector.MakeUnitOrthoVectors(null, out IwVector3d xAxis, out IwVector3d yAxis, out IwVector3d zAxis);

            return new IwAxis2Placement(Location!.ToIwVector3d(), zAxis, xAxis);
        }

        internal void SetReferences(int locationId, int axisId)
        {
            _locationId = locationId;
            _axisId = axisId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_locationId, out StepEntity? locationEntity) && locationEntity is CartesianPoint location)
                Location = location;

            if (entityMap.TryGetValue(_axisId, out StepEntity? axisEntity) && axisEntity is Direction axis)
                Axis = axis;
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' AXIS1_PLACEMENT '{Name}' at {Location?.ToDisplayString() ?? "Unknown Location"}";
        }
    }
}
