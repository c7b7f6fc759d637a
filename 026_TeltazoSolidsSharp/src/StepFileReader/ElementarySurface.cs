using System.Collections.Generic;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Base class for Elementary Surface entities in STEP format.
    /// Elementary surfaces are analytical surfaces with simple mathematical definitions.
    /// </summary>
    internal abstract class ElementarySurface : Surface
    {
        /// <summary>
        /// Stored as int although the entity map is keyed by long; it widens on lookup.
        /// </summary>
        private int _positionId;
        
        /// <summary>
        /// Reference to the position coordinate system
        /// </summary>
        internal Axis2Placement3D? Position { get; set; }
        
        protected ElementarySurface(long id, string entityType)
            : base(id, entityType)
        {
        }

        /// <summary>
        /// Sets position reference for later resolution
        /// </summary>
        internal void SetPositionReference(int positionId)
        {
            _positionId = positionId;
        }

        /// <summary>
        /// Resolves entity references after parsing
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Position stays null or keeps its earlier value when the id is missing or the entity
            // is not an Axis2Placement3D.
            if (entityMap.TryGetValue(_positionId, out var posEntity))
            {
                if (posEntity is Axis2Placement3D position)
                    Position = position;
            }
        }
    }
}
