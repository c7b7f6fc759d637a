/*
 * A wireframe graphics cache that hands drawing, index queries and attribute resets to an
 * OglCommon built over a line-primitive mesh. Gizmo caches pass lazyLoad, so a null mesh is left
 * null; other cache types get a new mesh when none is given. OnDrawingInternal, which OglCommon
 * calls just before drawing, sets the mesh's transparency and turns lighting off. OnDrawnInternal
 * turns lighting back on.
 */
using Teltazo.Graphics;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    public class OglWireframeGraphicsCacheMesh : AbsWireframeGraphicsCacheMesh
    {
        private OglCommon m_gl;

        public IndexedOpenGLMesh Mesh
        {
            get { return m_gl.Mesh; }
            set { m_gl.Mesh = value; }
        }

        public OglWireframeGraphicsCacheMesh(IndexedOpenGLMesh mesh, IwColor baseColor, GraphicsCacheObjType cacheType,
                                             bool visible = true)
            : base(baseColor, cacheType, visible)
        { 
            // Only the Gizmo cache type loads lazily; every other type gets a mesh created when
            // mesh is null.
            m_gl = new OglCommon(mesh, MeshPrimitiveType.PrimitiveLines, 
                                 (cacheType == GraphicsCacheObjType.Gizmo) ? true : false);
        }

        #region IwAObject Implementations

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing m_gl disposes its attribute manager, which removes the mesh.
                m_gl.Dispose();
            }
        }

        #endregion

        #region AbsGraphicsCacheMesh Implementations

        public override void Draw(IwMatrix worldTransform, GraphicObject graphicNode = null)
        {
            m_gl.DrawOgl(this, worldTransform, graphicNode);
        }

        public override IwTArray<int> GetIndices()
        {
            return m_gl.GetIndicesOgl(this);
        }

        public override IwTArray<IwVector3d> GetPoints()
        {
            // The array's capacity is preset to the vertex count, and each float vertex is widened
            // to an IwVector3d.
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>(m_gl.Mesh.GetVertexCount());

            foreach (IwVector3f v in m_gl.Mesh.GetVertices())
            {
                points.Add(new IwVector3d(v));
            }

            return points;
        }

        public override double ComputePickTolerance(IwVector3d pointOnObject)
        {
            // The pick tolerance is one and a half pixels in world units; for example, a one-pixel
            // size of 0.0707 gives about 0.106.
            return OglCommon.ComputeOnePixelSize(pointOnObject) * 1.5;
        }

        public override void SetModelViewMatrix(double[] modelView)
        {
            if (Mesh != null)
            {
                Mesh.ObjectToWorldTransform(modelView);
            }
        }

        public override void ResetAttributeBuffer()
        {
            m_gl.ResetAttributeBufferOgl(this);
        }

        #endregion

        public override void OnDrawingInternal(GraphicObject graphicNode)
        {
            // Node transparency wins only when it is above zero and UseTransparency is set;
            // otherwise the cache's own Transparency is used. Both are percentages, so 40 becomes
            // 0.4.
            if ((graphicNode != null) && (graphicNode.Transparency > 0) && (graphicNode.UseTransparency))
            {
                Mesh.SetTransparency(graphicNode.Transparency / 100.0);
            }
            else
            {
                Mesh.SetTransparency(Transparency / 100.0);
            }

            // Lighting is switched off here, before OglCommon.DrawOgl calls Mesh.Draw.
            IwgfxInterface.DisableLighting();
        }

        protected override void OnDrawnInternal(GraphicObject graphicNode)
        {
            IwgfxInterface.EnableLighting();
        }
    }
}
