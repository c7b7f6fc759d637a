using System;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations
{
    [Serializable]
    public enum IwTextureMapGeometry
    {
        PlaneMap,
        CylinderMap,
        SphereMap,
        BoxMap
    };

    /// <summary>
    /// Value type, so copying it copies the placement, tile size and flip flags together; the
    /// fields are public and unchecked here.
    /// </summary>
    [Serializable]
    public struct IwTextureMapper
    {
        public IwTextureMapGeometry geometry;              // Shape used to map to the Brep
        public IwAxis2Placement positionOfGeometry;       // The placement of the above geometry
        public IwVector3d tileSize;                       // The size of a tile for the above geometry
        public bool flipXTile;                         // Flips mapping across X axis
        public bool flipYTile;                         // Flips mapping across Y axis
        /// <summary>
        /// Flips mapping across Z axis, the counterpart of the X and Y flags.
        /// </summary>
        public bool flipZTile; 
    }
}
