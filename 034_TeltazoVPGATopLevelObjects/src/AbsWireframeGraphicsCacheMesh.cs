/*
 * Base class for wireframe cache meshes. It passes colour, cache type and visibility (visible by
 * default) to AbsGraphicsCacheMesh, and overrides HideFaces and RemoveHighlights with empty
 * bodies, so those calls do nothing on wireframe meshes.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.DataStructures;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.NURBSLocals;
using Teltazo.SolidsSharp.NURBS;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surfaces;
using Teltazo.SolidsSharp.MultiBreps;
using Teltazo.SolidsSharp.SubD;

namespace Teltazo.VPGATopLevelObjects
{
    public abstract class AbsWireframeGraphicsCacheMesh : AbsGraphicsCacheMesh
    {
        public AbsWireframeGraphicsCacheMesh(IwColor baseColor, GraphicsCacheObjType cacheType, bool visible = true)
            : base(baseColor, cacheType, visible)
        { }
        
        public override void HideFaces(IwTArray<int> facesToHide) { }
        
        public override void RemoveHighlights(bool removeHiddenAlso) { }
    }
}
