/*
 * Pairs an IndexedOpenGLMesh with a TAttributeManager and carries out the OpenGL draw, reset and
 * index-query steps that graphics cache meshes forward to it. The mesh is stored only inside
 * Attribs, so Mesh reads and writes go through it. DrawOgl loads the world matrix into the mesh,
 * applies the graphic node's depth and culling settings, lets the cache adjust state, draws, and
 * then calls an empty post-draw hook. Reset and index queries choose their element count or index
 * source by the cache's concrete type. ComputeOnePixelSize turns a one-pixel step on screen into a
 * world-space distance at a point.
 */
using Teltazo.Graphics;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    // Common code for all OpenGL graph-based objects.
    public class OglCommon : IwAObject
    {
        public static bool ShowShrinkWrapAreas { get; set; }


        public OglCommon(IndexedOpenGLMesh mesh, MeshPrimitiveType meshType,
                         bool lazyLoad = false)
        {
            Attribs = new TAttributeManager(mesh);

            // A mesh of the given primitive type is created only when none is passed and lazyLoad
            // is false. With lazyLoad the mesh stays null, and then DrawOgl draws nothing,
            // ResetAttributeBufferOgl returns at once and GetIndicesOgl returns null.
            if ((mesh == null) && !lazyLoad)
            {
                Attribs.Mesh = new IndexedOpenGLMesh(meshType, false);
            }
            else
            {
                Attribs.Mesh = mesh;
            }
        }

        public TAttributeManager Attribs { get; set; }

        public IndexedOpenGLMesh Mesh {
            get { return Attribs.Mesh; }
            set { Attribs.Mesh = value; }
        }

        // Let our internal objects go.
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (IsDisposed)
                {
                    // A second dispose trips IwAssert.Fails instead of disposing Attribs again.
                    IwAssert.Fails();
                }
                else
                {
                    // Disposing Attribs also removes the mesh through AttributeManager.Dispose.
                    Attribs.Dispose();

                    base.Dispose(disposing);
                }
            }
        }

        // Handle OpenGL drawing.
        public void DrawOgl(AbsGraphicsCacheMesh cache, IwMatrix worldMatrix, GraphicObject graphicNode = null)
        {
            if (cache.Visible && (Mesh != null))
            {
                // The world matrix is flattened with ToArray and loaded on every DrawOgl call,
                // before the state hooks and the draw.
                Mesh.ObjectToWorldTransform(worldMatrix.ToArray());

                OnDrawingOgl(graphicNode, cache);

                DrawInternalOgl(cache, graphicNode);

                OnDrawnOgl(graphicNode);
            }
        }

        private void OnDrawingOgl(GraphicObject graphicNode, AbsGraphicsCacheMesh cache)
        {
            // If we are within a GraphicObject, use its graphs to determine how we
            // draw ourself.
            if (graphicNode != null)
            {
                // Depth testing is on only when the node enables it and the cache has not set
                // DisableZBuffer.
                if (graphicNode.ZBufferEnabled && !cache.DisableZBuffer)
                {
                    Mesh.SetZBuffering(true);
                }
                else
                {
                    Mesh.SetZBuffering(false);
                }

                // Clockwise or Counterclockwise enables that one direction and disables the other;
                // any other mode disables both.
                if (graphicNode.CullMode == CullDirectionMode.Clockwise)
                {
                    Mesh.SetCWCulling(true);
                    Mesh.SetCCWCulling(false);
                }
                else if (graphicNode.CullMode == CullDirectionMode.Counterclockwise)
                {
                    Mesh.SetCCWCulling(true);
                    Mesh.SetCWCulling(false);
                }
                else
                {
                    Mesh.SetCCWCulling(false);
                    Mesh.SetCWCulling(false);
                }
            }

            // Without a graphic node, the mesh's depth and culling flags stay as they were, but
            // the cache's own hook still runs.
            cache.OnDrawingInternal(graphicNode);
        }

        protected virtual void DrawInternalOgl(AbsGraphicsCacheMesh cache, GraphicObject graphicNode)
        {
            if ((Mesh != null) && cache.Visible)
            {
                Mesh.Draw();
            }
        }

        private void OnDrawnOgl(GraphicObject graphicNode)
        {
            OnDrawnInternalOgl(graphicNode);
        }

        /// <summary>
        /// Empty; OnDrawnOgl calls it as the post-draw step.
        /// </summary>
        protected void OnDrawnInternalOgl(GraphicObject graphicNode)
        {
        }

        // Handle OpenGL reset.
        public void ResetAttributeBufferOgl(AbsGraphicsCacheMesh cache)
        {
            if (Mesh == null)
            {
                return;
            }

            // Shaded caches size attributes per face, screen-space point caches per vertex, and
            // screen-space edge caches per edge; any other cache type leaves attributes and
            // indices unchanged.
            if (cache is OglShadedGraphicsCacheMesh)
            {
                ResetAttributeInternalOgl(cache, Mesh.GetFaceCount(true));
            }
            else if (cache is OglScreenSpacePointGCM)
            {
                ResetAttributeInternalOgl(cache, Mesh.GetVertexCount());
            }
            else if (cache is OglScreenSpaceEdgeGCM)
            {
                ResetAttributeInternalOgl(cache, Mesh.GetEdgeCount(false));
            }
        }

        private void ResetAttributeInternalOgl(AbsGraphicsCacheMesh cache, int count)
        {
            // Reset also clears every color and texture ID, so materials must be added again
            // afterwards.
            Attribs.Reset(count);
            Mesh.ResetIndices();
        }

        public IwTArray<int> GetIndicesOgl(AbsGraphicsCacheMesh cache)
        {
            if (Mesh == null)
            {
                return null;
            }

            IwTArray<int> indices = new IwTArray<int>();

            // Returns a new array on each call. Shaded caches copy their own PolyVertexIndices,
            // point and edge caches read the mesh's indices, and any other type gets null.
            if (cache is OglShadedGraphicsCacheMesh)
            {
                OglShadedGraphicsCacheMesh sCache = cache as OglShadedGraphicsCacheMesh;
                indices.Append(sCache.PolyVertexIndices);

                return indices;
            }
            else if (cache is OglScreenSpacePointGCM)
            {
                Mesh.GetIndices(indices);
                return indices;
            }
            else if (cache is OglScreenSpaceEdgeGCM)
            {
                Mesh.GetIndices(indices);
                return indices;
            }

            return null;
        }

        public static double ComputeOnePixelSize(IwVector3d pointOnObject)
        {
            IwVector3d start, end;
            IwVector3d start2, end2;

            // Rays through pixels (0,0) and (1,1) are one pixel apart on each axis; a NaN x in the
            // first ray's start returns 1.0 instead.
            Global.ActiveViewport.CreateWorldSpaceRay(0, 0, out start, out end);

            if (double.IsNaN(start.x))
            {
                return 1.0;
            }

            Global.ActiveViewport.CreateWorldSpaceRay(1, 1, out start2, out end2);

            IwVector3d pointOnRay1 = IwGeometryUtilities.LineClosestPoint(start, end, pointOnObject);
            IwVector3d pointOnRay2 = IwGeometryUtilities.LineClosestPoint(start2, end2, pointOnObject);

            // The points on the two rays closest to pointOnObject lie one diagonal pixel apart at
            // that depth. Dividing by 1.414 (about √2) gives a single-pixel step, which
            // SnapSizePixels then scales. Example: points 0.02 apart with SnapSizePixels 5 give 5
            // × 0.02 / 1.414 ≈ 0.0707.
            return Global.SnapSizePixels * (pointOnRay1.DistanceBetween(pointOnRay2) / 1.414);
        }
    }
}
