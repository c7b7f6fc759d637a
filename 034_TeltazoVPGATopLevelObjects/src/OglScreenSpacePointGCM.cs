/*
 * Keeps a set of points drawn as fixed-pixel-size spheres through OpenGL and gives each point a
 * color slot from the hover, selection and constraint state of a sketch, solid or poly brep.
 * GenerateMesh pushes Points into the mesh and resets the attribute buffer. The SetAttributes
 * overloads then write one slot number per entry and rebuild one index list per slot, and
 * OnDrawingInternal sizes, colors and shows those slots before Draw hands off to the OglCommon
 * helper. An entry of int.MaxValue marks a hidden point, which classification and JoinWith skip.
 */
using Teltazo;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Teltazo.VPGATopLevelObjects
{

    /// <summary>
    /// OpenGL based Graphics cache node for a set of display-size-consistent points.
    /// </summary>
    public class OglScreenSpacePointGCM : AbsScreenSpacePointGCM
    {
        /// <summary>
        /// Attribute ids looked up on poly vertices; when a brep constraint is active, a vertex
        /// carrying either one is drawn in the constrained slot 6.
        /// </summary>
        private const int AttributeParasolidVertexIndex = 325;
        private const int AttributeParasolidEdgeCurveId = 328;

        /// <summary>
        /// Holds the mesh and its per-vertex attribute manager, and is the target of every draw,
        /// index and dispose call. This initializer starts it without a mesh. The copy constructor
        /// replaces the whole helper, while the other constructor only assigns a mesh into it.
        /// </summary>
        readonly OglCommon m_gl = new OglCommon(null, MeshPrimitiveType.TriangleList, true);
        /// <summary>
        /// Get the building-block mesh that's under the hood-allows control of sphere-size system wide
        /// </summary>
        public IndexedOpenGLMesh Mesh { get { return m_gl.Mesh; } }

        /// <summary>
        /// Number of vertices displayed in this screenspace graphic item.
        /// </summary>
        public int NumSpheres
        {
            get
            {
                // Counts the vertices held by the mesh, not the entries of Points, so it trails
                // Points until GenerateMesh or UpdateVertexPositions has pushed them.
                return Mesh.GetVertexCount();
            }
        }

        /// <summary>
        /// Ctor for copying the rendering setup from another screen space graphic.
        /// </summary>
        /// <param name="referencedCache"></param>
        /// <param name="baseColor"></param>
        public OglScreenSpacePointGCM(OglScreenSpacePointGCM referencedCache, IwColor baseColor, GraphicsCacheObjType cacheType)
            : base(baseColor, cacheType)
        {
            // The new mesh is built from the referenced cache's mesh, and its gizmo flag follows
            // the referenced cache's type rather than the cacheType argument.
            var polyMesh = referencedCache.Mesh;
            var guestMesh = new IndexedOpenGLMesh(MeshPrimitiveType.TriangleList, polyMesh, false);
            m_gl = new OglCommon(guestMesh, MeshPrimitiveType.TriangleList, referencedCache.CacheType==GraphicsCacheObjType.Gizmo);

            // Clears the index lists and then copies the referenced mesh's indices into slot 0, so
            // every copied point starts in the base color.
            Mesh.ResetIndices();

            var inds = new IwTArray<int>();
            polyMesh.GetIndices(inds);

            Mesh.AddIndices(0, inds);

            // Takes its own copy of the point list so later edits to this object's Points do not
            // change the referenced cache's list.
            Points = new IwTArray<IwVector3f>();
            Points.Append(referencedCache.Points);

            var attr = m_gl.Attribs;
            // Sizes the attribute buffer to one entry per copied point. The SetAttributes
            // overloads iterate this buffer, so its size sets how many points they classify.
            attr.Attributes.ReSet();
            attr.Attributes.SetSize(Points.Size);

            SizeInPixelUnits = Global.PlatformSettings.VertexSizePixels;

            IwColor selectionColor = Global.PlatformSettings.SubObjHighlightColor,
                hoverColor = Global.PlatformSettings.HoverColor,
                hoverHighlightColor = Global.PlatformSettings.HoverHighlightColor,
                singularityVertex = Global.PlatformSettings.SingularityVertexColor,
                constrainedColor = Global.PlatformSettings.ConstrainedVertexColor;

            // Registers slots 0, 1, 2, 5 and 6 with colors from the platform settings, and shows
            // only base slot 0 until SetAttributes finds selected or hovered points. Slots 3 and 4
            // first receive colors in OnDrawingInternal.
            attr.AddMaterial(0, BaseColor.ToVector3d(), 0);
            attr.AddMaterial(1, selectionColor.ToVector3d(), 0);
            attr.AddMaterial(2, hoverColor.ToVector3d(), 0);
            attr.AddMaterial(5, singularityVertex.ToVector3d(), 0);
            attr.AddMaterial(6, constrainedColor.ToVector3d(), 0);
            Mesh.SetMaterialVisibility(0, true);
            Mesh.SetMaterialVisibility(1, false);
            Mesh.SetMaterialVisibility(2, false);
            Mesh.SetMaterialVisibility(5, false);
            Mesh.SetMaterialVisibility(6, false);
            Transparency = 0;
        }

        /// <summary>
        /// Base class ctor for individual graphics items.
        /// </summary>
        /// <param name="baseColor"></param>
        public OglScreenSpacePointGCM(IwColor baseColor, GraphicsCacheObjType cacheType)
            : base(baseColor, cacheType)
        {
            this.CacheType = cacheType;
            // Creates an empty mesh. Its gizmo flag comes from the cache type, and it stays empty
            // until Points is set and GenerateMesh runs.
            var polyMesh = new IndexedOpenGLMesh(MeshPrimitiveType.TriangleList, cacheType == GraphicsCacheObjType.Gizmo);
            m_gl.Mesh = polyMesh;

            SizeInPixelUnits = Global.PlatformSettings.VertexSizePixels;
            IwColor selectionColor = Global.PlatformSettings.SubObjHighlightColor,
                hoverColor = Global.PlatformSettings.HoverColor,
                hoverHighlightColor = Global.PlatformSettings.HoverHighlightColor,
                singularityVertex = Global.PlatformSettings.SingularityVertexColor,
                constrainedColor = Global.PlatformSettings.ConstrainedVertexColor;

            // Uses the same slot layout as the copy constructor: five colors registered and only
            // base slot 0 visible.
            TAttributeManager attrMgr = m_gl.Attribs;
            attrMgr.AddMaterial(0, BaseColor.ToVector3d(), 0);
            attrMgr.AddMaterial(1, selectionColor.ToVector3d(), 0);
            attrMgr.AddMaterial(2, hoverColor.ToVector3d(), 0);
            attrMgr.AddMaterial(5, singularityVertex.ToVector3d(), 0);
            attrMgr.AddMaterial(6, constrainedColor.ToVector3d(), 0);
            Mesh.SetMaterialVisibility(0, true);
            Mesh.SetMaterialVisibility(1, false);
            Mesh.SetMaterialVisibility(2, false);
            Mesh.SetMaterialVisibility(5, false);
            Mesh.SetMaterialVisibility(6, false);
            Transparency = 0;
        }

        /// <summary>
        /// Applies the model view matrix to the mesh.
        /// </summary>
        /// <param name="modelView"></param>
        public override void SetModelViewMatrix(double[] modelView)
        {
            // Skips the transform when there is no mesh.
            if (Mesh != null)
                Mesh.ObjectToWorldTransform(modelView);
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the OpenGL resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Releases the OpenGL helper only on explicit disposal. The finalizer path leaves it
            // untouched.
            if (disposing)
            {
                m_gl.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Instructs the OpenGL machinery to draw the screen spaced points.
        /// </summary>
        /// <param name="worldTransform"></param>
        public override void Draw(IwMatrix worldTransform, GraphicObject graphicNode = null)
        {
            // Delegates to the helper and passes this object so it can read the cache's state
            // while drawing.
            m_gl.DrawOgl(this, worldTransform, graphicNode);
        }

        /// <summary>
        /// Resets the 'VertexAttribBuffer'.
        /// </summary>
        public override void ResetAttributeBuffer()
        {
            m_gl.ResetAttributeBufferOgl(this);
        }

        /// <summary>
        /// Returns the index buffer
        /// </summary>
        /// <returns></returns>
        public override IwTArray<int> GetIndices()
        {
            return m_gl.GetIndicesOgl(this);
        }

        /// <summary>
        /// Sets the base color in the vertex attrib buff
        /// </summary>
        /// <param name="color">new color</param>
        protected override void SetBaseColor(IwColor color)
        {
            TAttributeManager attrMgr = m_gl.Attribs;
            // Converts 0–255 color bytes to the 0–1 floats the material expects; for example,
            // (255, 128, 0) becomes (1, 0.502, 0). The null-conditional call makes this a no-op
            // when no attribute manager exists.
            attrMgr?.SetMaterial(0, new IwVector3f(color.R / 255f, color.G / 255f, color.B / 255f), 0);
        }

        /// <summary>
        /// Hook up with the drawing system by setting color terms and other context dependent settings on OpenGL
        /// </summary>
        public override void OnDrawingInternal(GraphicObject graphicNode)
        {
            bool thereIs_G_Node = graphicNode != null;
            bool drawOverReferenceGeom = DrawOverReferenceGeom;
            bool draw = true;
            // Every cache is flagged to draw as a gizmo here, whatever its type. The type only
            // decides which of the two branches below runs.
            Mesh.DrawAsGizmo(true);
            // Gizmo caches size only slot 0 and return early, so none of the slot sizes,
            // transparency or colors below apply to them.
            if (CacheType == GraphicsCacheObjType.Gizmo) // Axis-vertices
            {
                Mesh.DrawPointsAsSpheres(true);
                if (!IwgfxInterface.IsUsingShaders(CacheType == GraphicsCacheObjType.Gizmo))
                {
                    // Without shaders the sphere size comes from the node's radius and is halved
                    // by the scale call. With shaders it is a fixed fraction of the gizmo size;
                    // for example, a gizmo size of 35 gives 10.
                    float radiusPix = (float)ComputeNodeSpaceRadius(graphicNode);
                    Mesh.SetVertexSize(0, radiusPix);
                    Mesh.ScaleVertexSize(0, 0.5f); // The full diameter is too large when dealing with interference
                }
                else
                {
                    Mesh.SetVertexSize(0, Global.PlatformSettings.GizmoSize / 3.5f);
                }


                // Rebuilds slot 0 to cover every attribute entry, 0 to n-1, including any entries
                // marked hidden. A buffer of 4 entries gives indices 0, 1, 2, 3.
                var verticesRange = m_gl.Attribs.Attributes.Size;
                Mesh.SetMaterialVisibility(0, true);
                Mesh.ResetIndices();
                var inds = new IwTArray<int>(verticesRange, verticesRange);
                for (int i = 0; i < verticesRange; i++)
                {
                    inds[i] = i;
                }
                Mesh.AddIndices(0, inds);
                return;
            }

            if (IwgfxInterface.GetUsingSolidworks())
                Mesh.DrawPointsAsSpheres(true);
            else Mesh.DrawPointsAsSpheres(true);

            // Re-reads the vertex size on every call, so a change to the platform setting shows up
            // on the next draw.
            SizeInPixelUnits = Global.PlatformSettings.VertexSizePixels;

            float radiusInPixels = (float)(SizeInPixelUnits);
            // Base, wire (4), singularity (5) and constrained (6) slots use the plain radius.
            // Selection uses 1.4 times it, and hover (2) and hover-highlight (3) use twice it.
            // With 6 pixels the sizes are 6, 8.4 and 12.
            Mesh.SetVertexSize(0, radiusInPixels);
            Mesh.SetVertexSize(1, radiusInPixels * 1.4f);
            Mesh.SetVertexSize(3, radiusInPixels * 2.0f);
            Mesh.SetVertexSize(5, radiusInPixels);
            Mesh.SetVertexSize(4, radiusInPixels);
            Mesh.SetVertexSize(6, radiusInPixels);
            Mesh.SetVertexSize(2, radiusInPixels * 2.0f);

            // Transparency is applied only when back edges are disabled. A graphic node with
            // positive transparency and UseTransparency on takes precedence over this cache's own
            // value. Both are percentages, so 40 becomes 0.4.
            if (!IwgfxInterface.BackEdgesAreEnabled())
            {
                if (graphicNode != null && graphicNode.Transparency > 0 && graphicNode.UseTransparency)
                    Mesh.SetTransparency(graphicNode.Transparency / 100d);
                else
                    Mesh.SetTransparency(Transparency / 100d);
            }

            Mesh.SetMaterialVisibility(0, draw);
            // The singularity slot is shown only when a graphic node is supplied.
            Mesh.SetMaterialVisibility(5, draw && thereIs_G_Node);

            // These three flags come from the most recent SetAttributes call, so visibility
            // reflects the last classification.
            Mesh.SetMaterialVisibility(3, m_anyHilightHovered);
            Mesh.SetMaterialVisibility(1, m_anySelected);
            Mesh.SetMaterialVisibility(2, m_anyHovered);

            IwColor selectionColor = Global.PlatformSettings.SubObjHighlightColor,
                hoverColor = Global.PlatformSettings.HoverColor,
                hoverHighlightColor = Global.PlatformSettings.HoverHighlightColor,
                singularityVertex = Global.PlatformSettings.SingularityVertexColor,
                constrainedColor = Global.PlatformSettings.ConstrainedVertexColor;

            TAttributeManager attrMgr = m_gl.Attribs;

            // Re-applies all slot colors from the settings on each call. Wire slot 4 takes the
            // singularity color.
            attrMgr.SetMaterial(0, BaseColor.ToVector3d(), 0);
            attrMgr.SetMaterial(1, selectionColor.ToVector3d(), 0);
            attrMgr.SetMaterial(3, hoverHighlightColor.ToVector3d(), 0);
            attrMgr.SetMaterial(2, hoverColor.ToVector3d(), 0);
            attrMgr.SetMaterial(5, singularityVertex.ToVector3d(), 0);
            attrMgr.SetMaterial(4, singularityVertex.ToVector3d(), 0);
            attrMgr.SetMaterial(6, constrainedColor.ToVector3d(), 0);

            Mesh.SetBackwardOffset(0);
            Mesh.DrawOverReferenceGeom(drawOverReferenceGeom);
        }

        /// <summary>
        /// Gets a copy of the attributes data.
        /// </summary>
        /// <returns></returns>
        public override int[] GetAttributes()
        {
            // Returns a copy, so callers such as JoinWith can read it while the live buffer is
            // changed. It returns null when there is no mesh or the buffer is empty.
            TAttributeManager attrMan = m_gl.Attribs;
            if (Mesh != null && attrMan.Attributes.Size > 0)
            {
                return attrMan.Attributes.CreateArrayCopy();
            }
            return null;
        }


        /// <summary>
        /// Returns a point for each point in the graphics object.
        /// </summary>
        public override IwTArray<IwVector3d> GetPoints()
        {
            // The capacity comes from the mesh vertex count, but the content comes from Points,
            // widened from float to double vectors.
            var points = new IwTArray<IwVector3d>(m_gl.Mesh.GetVertexCount());
            foreach (var pnt in Points)
                points.Add(new IwVector3d(pnt));
            return points;
        }

        /// <summary>
        /// Hook up method for editing commands that move the vertices around.
        /// </summary>
        public override void UpdateVertexPositions()
        {
            // Pushes edited positions without touching the attribute buffer, so slot assignments
            // survive a move. The flag is raised because vertex positions changed.
            Mesh.SetVertices(Points);
            m_forceTreeRebuild = true;
        }

        /// <summary>
        /// Computes the 'perpendicular tolerance' to the viewing ray at the given location.
        /// </summary>
        /// <param name="pointOnObject">Point on the object.</param>
        /// <returns>Tolerance in model space.</returns>
        public override double ComputePickTolerance(IwVector3d pointOnObject)
        {
            // Casts world rays through pixels (0,0) and (1,1). The distance between their closest
            // points to pointOnObject is about one pixel's diagonal at that depth.
            IwVector3d orig00, dir00;
            Global.ActiveViewport.CreateWorldSpaceRay(0, 0, out orig00, out dir00);

            // A NaN ray origin means the viewport could not give a ray, and 1.0 is returned as a
            // fallback tolerance.
            if (Double.IsNaN(orig00.x))
                return 1.0;

            IwVector3d orig11, dir11;
            Global.ActiveViewport.CreateWorldSpaceRay(1, 1, out orig11, out dir11);

            IwVector3d point1 = IwGeometryUtilities.LineClosestPoint(orig00, dir00, pointOnObject);
            IwVector3d point2 = IwGeometryUtilities.LineClosestPoint(orig11, dir11, pointOnObject);

            double dist = point1.DistanceBetween(point2);

            // Dividing by 1.414 (about √2) turns the diagonal into one pixel's width, which is
            // then scaled by the snap size and 2.5. For example, a distance of 0.01414 with a snap
            // size of 10 gives 10 × 0.01 × 2.5 = 0.25 model units.
            var lastPickTolerance = Global.SnapSizePixels * (dist / 1.414) * 2.5;

            return lastPickTolerance;
        }

        /// <summary>
        /// Generate mesh corresponding to 'Points'
        /// </summary>
        public override void GenerateMesh(IwMatrix mirror = null)
        {
            // An empty point list leaves the mesh, the attributes and the mirror id unchanged.
            if (Points.Size == 0)
                return;

            // 99999999 is the marker for "no mirror split". JoinWith treats any FirstMirrorId
            // below it as a split.
            FirstMirrorId = 99999999;
            Mesh.SetVertices(Points);
            // Resetting the attribute buffer after the vertices change keeps one entry per point,
            // so every later SetAttributes call starts from this fresh buffer.
            ResetAttributeBuffer();
            m_forceTreeRebuild = true;
        }

        /// <summary>
        /// Creates a new screenspace point-gcm as a merger of 2 existing ones.
        /// </summary>
        /// <param name="otherGCM">The other ssp-gcm</param>
        public override AbsScreenSpaceMesh JoinWith(AbsScreenSpaceMesh otherGCM)
        {
            if (otherGCM == null)
                throw new ArgumentNullException("other");

            // Expects the other mesh to be an OglScreenSpacePointGCM, since its Mapper and
            // vertex-id lookups are used directly. This object's attribute buffer must hold an
            // entry for each of its points.
            var otherOGL = otherGCM as OglScreenSpacePointGCM;
            var resGCM = new OglScreenSpacePointGCM(BaseColor, otherOGL.CacheType);
            var otherUniqueIds = otherOGL.Mapper.GetAllUniqueIds();
            var attribs = GetAttributes();
            IwTArray<IwVector3f> points = new IwTArray<IwVector3f>();
            IwTArray<int> attributesCat = new IwTArray<int>();
            int index = 0;

            // When the other cache has a mirror split, each point list is treated as two halves.
            // Both first halves are written before both second halves, so the mirrored copies end
            // up together after firstMirrorSplit.
            if (otherGCM.FirstMirrorId < 99999999)
            {
                int lastMirrorMeshPoint = Points.Size / 2;
                for (int i = 0; i < lastMirrorMeshPoint; i++)
                {
                    // Points of this cache that are marked hidden are dropped from the merge. Each
                    // kept point's unique id is mapped to its new position index.
                    if (attribs[i] == int.MaxValue)
                        continue;
                    points.Add(Points[i]);
                    int uniqueId = GetVertexIDofMeshFace(i);
                    resGCM.Mapper.AddMapping(uniqueId, index++);
                    attributesCat.Add(attribs[i]);
                }

                var otherLastMirrorMeshPoint = otherGCM.Points.Size / 2;
                for (int i = 0; i < otherLastMirrorMeshPoint; i++)
                {
                    // All of the other cache's points are taken, and each starts with base
                    // attribute 0 whatever its former state.
                    points.Add(otherGCM.Points[i]);
                    int uniqueId = otherOGL.GetVertexIDofMeshFace(i);
                    resGCM.Mapper.AddMapping(uniqueId, index++);
                    attributesCat.Add(0);
                }

                // Example: this cache has 6 points (3 + 3) with one hidden in the first half, and
                // the other has 4 points (2 + 2). The first halves give 2 + 2, so the split is 4,
                // and the result holds 9 points.
                int firstMirrorSplit = index;
                for (int i = lastMirrorMeshPoint; i < Points.Size; i++)
                {
                    if (attribs[i] == int.MaxValue)
                        continue;
                    points.Add(Points[i]);
                    int uniqueId = GetVertexIDofMeshFace(i);
                    resGCM.Mapper.AddMapping(uniqueId, index++);
                    attributesCat.Add(attribs[i]);
                }

                for (int i = otherLastMirrorMeshPoint; i < otherGCM.Points.Size; i++)
                {
                    points.Add(otherGCM.Points[i]);
                    int uniqueId = otherOGL.GetVertexIDofMeshFace(i);
                    resGCM.Mapper.AddMapping(uniqueId, index++);
                    attributesCat.Add(0);
                }

                resGCM.Points = points;
                resGCM.GenerateMesh();
                // The mirror split is set after GenerateMesh, because GenerateMesh resets
                // FirstMirrorId to the sentinel. The split is the number of points kept from the two first halves.
                resGCM.FirstMirrorId = firstMirrorSplit;

            }
            else
            {
                // Without a mirror split, this cache's visible points come first and the other
                // cache's points follow, with mapping indices counting up in that order.
                for (int i = 0; i < Points.Size; i++)
                {
                    if (attribs[i] == int.MaxValue)
                        continue;
                    points.Add(Points[i]);
                    int uniqueId = GetVertexIDofMeshFace(i);
                    resGCM.Mapper.AddMapping(uniqueId, index++);
                    attributesCat.Add(attribs[i]);
                }

                for (int i = 0; i < otherGCM.Points.Size; i++)
                {
                    points.Add(otherGCM.Points[i]);
                    int uniqueId = otherOGL.GetVertexIDofMeshFace(i);
                    resGCM.Mapper.AddMapping(uniqueId, index++);
                    attributesCat.Add(0);
                }

                resGCM.Points = points;
                resGCM.GenerateMesh();
            }


            // The collected attributes are appended only after GenerateMesh, which calls
            // ResetAttributeBuffer on the result.
            resGCM.m_gl.Attribs.Attributes.Append(attributesCat);

            return resGCM;
        }

        #region SetAttributes

        /// <summary>
        /// Sets the attributes for each control vertex depending on the selection state of the sketch.
        /// </summary>
        /// <param name="sketch"></param>
        public override void SetAttributes(IwSketch sketch, HashSet<int> highlightedVerticesIDs, HashSet<int> hoveredVertices, bool objectBeingEdited)
        {
            // Sketch classification: hover outranks selection, and every other found vertex goes
            // to base slot 0. Hidden entries and ids the sketch does not resolve keep their old
            // value and get no index, so they are not drawn.
            if (Mesh == null)
                return;

            m_anyHovered = false;
            m_anySelected = false;
            int normalCount = 0;

            Mesh.ResetIndices();
            IwTArray<int> vertexIndices = new IwTArray<int>();
            IwTArray<int> motionIndices = new IwTArray<int>();
            IwTArray<int> dofIndices = new IwTArray<int>();
            TAttributeManager attrMgr = m_gl.Attribs;
            for (int attrId = 0; attrId < attrMgr.Attributes.Size; attrId++)
            {
                if (attrMgr.Attributes[attrId] == int.MaxValue)
                    continue;

                int uniqueId = GetVertexIDofMeshFace(attrId);
                IwSketchVertex vertex = sketch.GetVertexFromID(uniqueId);
                if (vertex == null)
                    continue;

                if (hoveredVertices != null && hoveredVertices.Contains(vertex.UniqueId))
                {
                    m_anyHovered = true;
                    attrMgr.Attributes[attrId] = 2; // hover color
                    dofIndices.Add(attrId);
                }
                else if (highlightedVerticesIDs != null && highlightedVerticesIDs.Contains(vertex.UniqueId))
                {
                    m_anySelected = true;
                    attrMgr.Attributes[attrId] = 1; // selection color
                    motionIndices.Add(attrId);
                }
                else
                {
                    attrMgr.Attributes[attrId] = 0;
                    vertexIndices.Add(attrId);
                    normalCount++;
                }
            }

            // Each slot is shown only if it received at least one point, and wire slot 4 is always
            // hidden for sketches.
            Mesh.SetMaterialVisibility(0, normalCount > 0);
            Mesh.SetMaterialVisibility(1, m_anySelected);
            Mesh.SetMaterialVisibility(2, m_anyHovered);
            Mesh.SetMaterialVisibility(4, false);

            // Each slot's index list is rebuilt from scratch, so a point appears in exactly one
            // slot.
            Mesh.ResetIndices();
            Mesh.AddIndices(0, vertexIndices);
            Mesh.AddIndices(1, motionIndices);
            Mesh.AddIndices(2, dofIndices);
        }

        /// <summary>
        /// Sets the attributes for each control vertex depending on the selection state of the solid.
        /// </summary>
        /// <param name="brep"></param>
        public override void SetAttributes(IwBrep brep, HashSet<int> highlightedVerticesIDs, HashSet<int> hoveredVertices, bool objectBeingEdited)
        {
            // Brep classification: if the mapper has no ids, or the brep is not being edited, or
            // it is null, every visible entry goes to base.
            if (Mesh == null)
                return;

            m_anyHovered = false;
            m_anySelected = false;
            bool standAloneVertexFound = false;

            int normalCount = 0;

            Mesh.ResetIndices();
            IwTArray<int> vertexIndices = new IwTArray<int>();
            IwTArray<int> motionIndices = new IwTArray<int>();
            IwTArray<int> dofIndices = new IwTArray<int>();
            IwTArray<int> standAloneIndices = new IwTArray<int>();
            TAttributeManager attrMgr = m_gl.Attribs;
            for (int attrId = 0; attrId < attrMgr.Attributes.Size; attrId++)
            {
                if (attrMgr.Attributes[attrId] == int.MaxValue)
                    continue;

                if (Mapper.MeshIdToUniqueId.Size == 0)
                {
                    attrMgr.Attributes[attrId] = 0;
                    vertexIndices.Add(attrId);
                    normalCount++;
                }
                else if (objectBeingEdited && brep != null)
                {

                    // While editing, the order of precedence is hover, then selection, then wire
                    // vertex (slot 4), then base. Entries whose id the brep does not resolve are
                    // skipped without an index.
                    int uniqueId = GetVertexIDofMeshFace(attrId);
                    var ctrl = brep.GetVertexFromID(uniqueId);
                    if (ctrl == null)
                        continue;

                    if (hoveredVertices != null && hoveredVertices.Contains(ctrl.UniqueId))
                    {
                        attrMgr.Attributes[attrId] = 2; // hover color
                        dofIndices.Add(attrId);
                        m_anyHovered = true;
                    }
                    else if (highlightedVerticesIDs != null && highlightedVerticesIDs.Contains(ctrl.UniqueId))
                    {
                        attrMgr.Attributes[attrId] = 1; // selection color
                        motionIndices.Add(attrId);
                        m_anySelected = true;
                    }
                    else if (ctrl.IsWireVertex())
                    {
                        attrMgr.Attributes[attrId] = 4; // wire vertex
                        standAloneIndices.Add(attrId);
                        standAloneVertexFound = true;
                    }
                    else
                    {
                        attrMgr.Attributes[attrId] = 0;
                        vertexIndices.Add(attrId);
                        normalCount++;
                    }
                }
                else
                {
                    attrMgr.Attributes[attrId] = 0;
                    vertexIndices.Add(attrId);
                    normalCount++;
                }

            }

            Mesh.SetMaterialVisibility(0, normalCount > 0);
            Mesh.SetMaterialVisibility(1, m_anySelected);
            Mesh.SetMaterialVisibility(2, m_anyHovered);
            // The wire slot is shown only when at least one wire vertex was found.
            Mesh.SetMaterialVisibility(4, standAloneVertexFound);

            Mesh.ResetIndices();
            Mesh.AddIndices(0, vertexIndices);
            Mesh.AddIndices(1, motionIndices);
            Mesh.AddIndices(2, dofIndices);
            Mesh.AddIndices(4, standAloneIndices);
        }


        /// <summary>
        /// Sets the attributes for each control vertex depending on the selection state of the poly brep.
        /// </summary>
        /// <param name="polyBrep"></param>
        public override void SetAttributes(IwPolyBrep polyBrep, HashSet<int> highlightedVerticesIDs, HashSet<int> hoveredVertices, bool hasBrepConstraint, bool objectBeingEdited)
        {
            if (Mesh == null)
                return;

            // Retopologizing is read from the object currently being edited. It is true only for a
            // SubD object in reference-mesh mode.
            var subD = Global.CurrentEditingObject as VPGASubDObject;
            bool retopologizing = false;
            if (subD != null)
                retopologizing = subD.inRefMeshMode;

            m_anyHovered = false;
            m_anySelected = false;

            // Valences are computed only while editing, which is the only case where the valence
            // test below is reached.
            if (objectBeingEdited)
                ComputeValences(polyBrep);

            // Colors:
            // 0 = base color
            // 1 = highlighted vertices color
            // 2 = hover color
            // 3 = hilight hover highlight color
            // 4 = wire vertex color
            // 5 = singularity vertex color
            // 6 = constrained vertex color

            int normalCount = 0, selectionCount = 0, hoverCount = 0,
                hoverHighlightCount = 0, standAloneCount = 0, singularityCount = 0, constrainedCount = 0;

            var attributeMgr = m_gl.Attribs;
            int attrsCount = attributeMgr.Attributes.Size;
            if (attrsCount == 0)                // 'SetAttributes' can be called before mesh is build
                return;

            // Writes classifications straight into the live attribute array, so results persist in
            // the buffer as well as in the index lists.
            int[] attrArr = attributeMgr.Attributes.DataArray;

            Mesh.ResetIndices();
            // initial size is equal to object size.
            IwTArray<int> vertexIndices = new IwTArray<int>(attrsCount, attrsCount);
            int[] vertexIndicesArray = vertexIndices.DataArray;
            IwTArray<int> motionIndices = new IwTArray<int>();
            IwTArray<int> hoverIndices = new IwTArray<int>();
            IwTArray<int> dofIndices = new IwTArray<int>();
            IwTArray<int> standAloneIndices = new IwTArray<int>();
            IwTArray<int> singularityIndices = new IwTArray<int>();
            IwTArray<int> constrainedIndices = new IwTArray<int>();

            var cpuCount = Environment.ProcessorCount;
            // Splits the entries into contiguous ranges of about attrsCount / cpuCount: 1000
            // entries on 8 cores give 8 ranges of 125, and 5 entries give 5 ranges of 1. Each
            // range writes only its own slots of attrArr.
            Parallel.ForEach(Partitioner.Create(0, attrsCount, Math.Max(1, attrsCount / cpuCount)), (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    var attr = attrArr[i];
                    if (attr == int.MaxValue)
                        continue;  // Hidden or not to drawn

                    int uniqueId = GetVertexIDofMeshFace(i);

                    var polyVert = polyBrep.IDMappersGetPolyVertex(uniqueId);
                    // Visible entries are set to base before the lookup, so an id with no poly
                    // vertex still ends up drawn in the base color.
                    attrArr[i] = 0;
                    if (polyVert == null)
                        continue;

                    // Embedded pcurve vertices should look constrained.
                    if (polyVert.IsConstrainedToReference && objectBeingEdited)
                    {
                        attrArr[i] = 6;
                    }

                    // Outside editing, every found vertex stays in base slot 0 and none of the
                    // state checks below run.
                    if (!objectBeingEdited)
                        continue;

                    double crease = 0.0;
                    bool isDartCrease = polyVert.IsSubDCrease(ref crease);

                    // Precedence while editing: hover, or hover-highlight (3) if also selected,
                    // then selection, dart crease, brep-constraint attributes, constrained during
                    // retopology, non-4 valence as singularity (5), symmetry plane, then base.
                    if (hoveredVertices != null && hoveredVertices.Contains(polyVert.UniqueId))
                    {
                        attrArr[i] = 2; // hover color

                        if (highlightedVerticesIDs != null && highlightedVerticesIDs.Contains(polyVert.UniqueId))
                        {
                            attrArr[i] = 3; // hover highlight color
                        }

                    }
                    else if (highlightedVerticesIDs != null && highlightedVerticesIDs.Contains(polyVert.UniqueId))
                    {
                        attrArr[i] = 1; // selection color
                    }
                    else if (isDartCrease)
                        attrArr[i] = 6;
                    else if (hasBrepConstraint && (polyVert.FindAttribute(AttributeParasolidVertexIndex) != null || polyVert.FindAttribute(AttributeParasolidEdgeCurveId) != null))
                    {
                        attrArr[i] = 6;
                    }
                    else if (polyVert.IsConstrainedToReference && retopologizing)
                    {
                        attrArr[i] = 6;
                    }
                    else if (m_vertexValences.ContainsKey(polyVert) && m_vertexValences[polyVert] != 4)
                    {
                        attrArr[i] = 5;
                    }
                    else if (polyVert.IsOnAnySymmetryPlane)
                    {
                        attrArr[i] = 6;
                    }
                    else
                    {
                        attrArr[i] = 0;
                    }
                }
            }
            );

            // The serial pass turns slot numbers into per-slot index lists and counts in ascending
            // entry order, so list order does not depend on how the parallel ranges were
            // scheduled.
            for (int i = 0; i < attrsCount; i++)
            {
                switch (attrArr[i])
                {
                    case int.MaxValue:
                        continue;
                    case 2:
                        hoverIndices.Add(i);
                        hoverCount++;
                        m_anyHovered = true;
                        break;
                    case 1:
                        motionIndices.Add(i);
                        selectionCount++;
                        m_anySelected = true;
                        break;
                    case 4:
                        standAloneCount += 1;
                        standAloneIndices.Add(i);
                        m_anyStandAlone = true;
                        break;
                    case 6:
                        constrainedCount += 1;
                        constrainedIndices.Add(i);
                        break;
                    case 0:
                        // Base indices are written by position into the pre-sized array instead of
                        // being appended.
                        vertexIndices[normalCount++] = i;
                        break;
                    case 5:
                        singularityIndices.Add(i);
                        singularityCount += 1;
                        break;
                    case 3:
                        dofIndices.Add(i);
                        hoverHighlightCount += 1;
                        m_anyHilightHovered = true;
                        break;

                }
            }

            // A null check is needed here because in some situations the loop above
            // destroys the mesh. calling SetMaterialVisibility on a destroyed mesh
            // triggers a debug assert.
            if (Mesh == null)
                return;


            Mesh.SetMaterialVisibility(0, normalCount > 0);
            Mesh.SetMaterialVisibility(1, selectionCount > 0);
            Mesh.SetMaterialVisibility(3, hoverHighlightCount > 0);
            Mesh.SetMaterialVisibility(2, hoverCount > 0);
            Mesh.SetMaterialVisibility(4, standAloneCount > 0);
            Mesh.SetMaterialVisibility(5, singularityCount > 0);
            Mesh.SetMaterialVisibility(6, constrainedCount > 0);

            // Index lists are replaced only after visibility is set, and the base list is first
            // cut to the number of base entries written.
            Mesh.ResetIndices();
            vertexIndices.SetSize(normalCount);
            Mesh.AddIndices(0, vertexIndices);
            Mesh.AddIndices(1, motionIndices);
            Mesh.AddIndices(3, dofIndices);
            Mesh.AddIndices(2, hoverIndices);
            Mesh.AddIndices(4, standAloneIndices);
            Mesh.AddIndices(5, singularityIndices);
            Mesh.AddIndices(6, constrainedIndices);

            Mesh.OverrideColor(1, false); // In case the vertex colors got overwritten by SetVertexColor below

            // Color weighted vertices depending on what is in the weighting dictionary.
            if (selectionCount > 0)
                ColorWeightedVertices();
        }

        /// <summary>
        /// Changes the colors of the weighted vertices. This is complicated.
        /// </summary>
        private void ColorWeightedVertices()
        {
            var cmdMode = Global.GetSelectionCmdMode();
            // Applies only while soft selection is on. The selection slot's color override is
            // turned on, and per-vertex colors or weights then replace the flat selection color.
            if (cmdMode != null && cmdMode.SoftSelectionEnabled)
            {
                Mesh.OverrideColor(1, true);
                if (Global.CurrentEditingObject is VPGASubDObject subD)
                {
                    var weightedVertices = subD.AbsExecutive.CurrentSelection.GetWeightedPolyVertices();
                    IwTArray<int> meshIds = null;
                    int count;
                    foreach (var weight in weightedVertices)
                    {
                        // One unique vertex can map to several mesh ids, and each of them gets the
                        // same color or weight.
                        meshIds = Mapper.GetCorrespondingMeshIDs(weight.Vertex.UniqueId);
                        count = meshIds.Size;
                        if (!IwgfxInterface.IsUsingShaders(false))
                        {
                            // Without shaders, colors are computed on the CPU from a hue of (1 −
                            // weight) × 200. A weight of 1 gives hue 0, which is red (1, 0, 0),
                            // and a weight of 0 gives hue 200, which is (0, 0.667, 1). With
                            // shaders, the raw weight is passed to the mesh.
                            var tmpC = HSVtoRGB(((1.0f - (float)weight.Weight)) * 200.0f, 1.0f, 1.0f);
                            for (int j = 0; j < count; ++j)
                                Mesh.SetVertexColor(meshIds[j], tmpC);
                        }
                        else
                        {
                            for (int j = 0; j < count; ++j)
                                Mesh.SetVertexWeight(meshIds[j], (float)weight.Weight);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Converts hue in degrees, with saturation and value in 0–1, to RGB after clamping each
        /// input. Example: hue 100 → 100/60 = 1.667, so i = 1 and f = 0.667. With s = v = 1 this
        /// gives q = 0.333 and p = 0, so case 1 returns (0.333, 1, 0).
        /// </summary>
        private IwVector3f HSVtoRGB(float h, float s, float v)
        {
            h = (float)Math.Max(0, Math.Min(360, h));
            s = (float)Math.Max(0, Math.Min(1, s));
            v = (float)Math.Max(0, Math.Min(1, v));

            if (s == 1e-12)
            {
                return new IwVector3f(v, v, v);
            }

            // Dividing by 60 selects one of six 60-degree sectors, and f is the position within
            // that sector. p, q and t are the falling and rising channel values for that sector.
            h /= 60.0f;
            int i = (int)Math.Floor(h);
            float f = h - i;
            float p = v * (1.0f - s);
            float q = v * (1.0f - s * f);
            float t = v * (1.0f - s * (1.0f - f));

            switch (i)
            {
                case 0: return new IwVector3f(v, t, p);
                case 1: return new IwVector3f(q, v, p);
                case 2: return new IwVector3f(p, v, t);
                case 3: return new IwVector3f(p, q, v);
                case 4: return new IwVector3f(t, p, v);
                default: return new IwVector3f(v, p, q);
            }
        }

        /// <summary>
        /// Marks the given entries as hidden.
        /// </summary>
        /// <param name="facesToHide"></param>
        public override void HideFaces(IwTArray<int> facesToHide)
        {
            // Hidden entries get int.MaxValue, which every SetAttributes overload and JoinWith
            // skip. Nothing is marked while the attribute buffer is empty.
            TAttributeManager attrMan = m_gl.Attribs;
            if (attrMan.Attributes.Size > 0)
            {
                foreach (int faceId in facesToHide)
                    attrMan.Attributes[faceId] = int.MaxValue;
            }
        }

        /// <summary>
        /// Remove highlights on all vertices.
        /// </summary>
        /// <param name="removeHiddenAlso"></param>
        public override void RemoveHighlights(bool removeHiddenAlso)
        {
            var attrMan = m_gl.Attribs;
            for (int i = 0; i < attrMan.Attributes.Size; i++)
            {
                // Hidden entries keep their marker unless removeHiddenAlso is set, in which case
                // they are also reset to base 0.
                if (attrMan.Attributes[i] != int.MaxValue | removeHiddenAlso)
                    attrMan.Attributes[i] = 0;
            }
        }
        #endregion
    }
}
