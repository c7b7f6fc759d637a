using System.Collections.Generic;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Base class for surfaces that are swept by another entity (curve, surface, etc.).
    /// This includes linear extrusion and revolution surfaces.
    /// </summary>
    internal abstract class SweptSurface : Surface
    {
        /// <summary>
        /// Internal so subclasses and the parser can read the raw id.
        /// </summary>
        internal int _sweptCurveId;
        internal StepEntity? SweptCurve { get; set; }

        protected SweptSurface(long id, string entityType)
            : base(id, entityType)
        {
        }

        internal void SetSweptCurveReference(int sweptCurveId)
        {
            _sweptCurveId = sweptCurveId;
        }

        /// <summary>
        /// Resolves references to the swept entity
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Resolve swept curve reference
            if (entityMap.TryGetValue(_sweptCurveId, out var sweptEntity))
            {
                // Stored entries are checked for null so a null value in the map never replaces
                // SweptCurve.
                if (sweptEntity != null)
                {
                    StepEntity curve = sweptEntity;
                    SweptCurve = curve;
                }
            }
        }
    }
}
