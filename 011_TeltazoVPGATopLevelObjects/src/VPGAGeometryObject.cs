/*
 * A geometric object whose owner-based constructor turns on depth testing and triangle hiding,
 * culls clockwise faces and uses no depth offset.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    public class VPGAGeometryObject : AbsGeometricObject
    {
       
        #region Constructor/Destructor
        /// <summary>
        /// Create a new geometry object.
        /// </summary>
        public VPGAGeometryObject(GraphNode owner)
            : base(owner)
        {
            ZBufferEnabled = true;
            HideTrianglesBit = true;
            CullMode = CullDirectionMode.Clockwise;
            DepthMode = DepthMode.NoDepthOffset;
        }
        /// <summary>
        /// Sets no render flags itself, so a copy gets only what the base copy constructor carries
        /// over for the given flags.
        /// </summary>
        public VPGAGeometryObject(GraphNode source, CopyConstructorFlags flags)
            : base(source, flags)
        {

        }
        #endregion
    }
}
