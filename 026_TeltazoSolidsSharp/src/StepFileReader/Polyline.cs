using System.Collections.Generic;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a Polyline curve entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class Polyline : BoundedCurve
    {
        /// <summary>
        /// Filled only by ResolveReferences, in the order of the parsed ids.
        /// </summary>
        internal List<CartesianPoint> Points { get; set; } = new List<CartesianPoint>();

        // Private field to temporarily hold reference IDs during parsing
        private List<long> _pointIds = new List<long>();

        internal Polyline(long id) : base(id, "POLYLINE")
        {
        }

        internal void SetReferences(List<long> pointIds)
        {
            _pointIds = pointIds;
        }

        /// <summary>
        /// Resolves point references
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Clearing first keeps a repeated resolve from duplicating points.
            Points.Clear();
            foreach (var pointId in _pointIds)
            {
                // Unresolved ids and entities that are not points are dropped silently, so
                // Points.Count can be lower than the number of ids in the file.
                if (entityMap.TryGetValue(pointId, out var entity) && entity is CartesianPoint point)
                    Points.Add(point);
            }
        }

        /// <summary>
        /// Returns a formatted string representation of this curve
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"POLYLINE '{Id}' '{Name}' with {Points.Count} points";
        }

    }
}
