/*
 * Keeps a triangle mesh for OpenGL shaded drawing, with one attribute per triangle that chooses
 * which material slot draws it, and turns selection, hover, hiding, smoothing-group and material
 * state into per-slot index sets. Constructors, GenerateMesh or GenerateJoinedMesh fill the vertex
 * data, PolyVertexIndices (three vertex indices per triangle) and an attribute array with one
 * entry per triangle. SetAttributes classifies the triangles in parallel, then sorts each
 * triangle's three indices into its slot's list and rebuilds the mesh's index sets.
 * OnDrawingInternal pushes colors, transparency and depth push-back to the mesh before drawing,
 * and JoinWith merges two caches into a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using Teltazo.OpenGL.ObjectRendering;
using Teltazo.SolidsApplications.NativeTypes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGAGraphicsManager;
using Teltazo.OpenGL;
using Teltazo.VPGASubObjectCommands;
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;


namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Each triangle has one int in the attribute manager's Attributes array, at the same position
    /// as its three entries in PolyVertexIndices. The value is a BuiltInEffects slot, 11 + i for
    /// the i-th material of the drawn object, or int.MaxValue for a hidden triangle. Methods that
    /// change geometry set m_forceTreeRebuild, a flag held by the base class.
    /// </summary>
    public class OglShadedGraphicsCacheMesh : AbsShadedGraphicsCacheMesh
    {
        /// <summary>
        /// Holds the OpenGL mesh and its attribute manager: per-triangle Attributes, plus Colors
        /// and TextureIDs keyed by slot number. Every mesh and attribute call in this class goes
        /// through it, and Dispose releases it.
        /// </summary>
        OglCommon m_gl;
        /// <summary>
        /// Three vertex indices per triangle, so triangle t uses entries 3t, 3t+1 and 3t+2.
        /// SetAttributes reads it to rebuild the per-slot index sets and JoinWith reads it to merge
        /// caches, so it has to stay in step with the attribute array, which holds Size / 3
        /// entries.
        /// </summary>
        public IwTArray<int> PolyVertexIndices;

        /// <summary>
        /// Reads and writes the mesh held by m_gl, so assigning a new mesh changes what drawing,
        /// picking and attribute updates act on.
        /// </summary>
        public IndexedOpenGLMesh Mesh
        {
            get { return m_gl.Mesh; }
            set
            {
                // The harmless expressions of the form:
                //     "obj.Handle"
                // are here for breakpointing purposes.
                if (m_gl.Mesh != null)
                    _ = m_gl.Mesh.Handle;
                else if (value != null)
                    _ = value.Handle;
                // And do the assignment.
                m_gl.Mesh = value;
            }
        }

        /// <summary>
        /// Builds a triangle mesh from referencedCache's mesh, takes over its vertex index list and
        /// cache type, and gives the copy its own colors. The Mapper starts as a new MeshMapper,
        /// not as a copy of the reference's mapping.
        /// </summary>
        public OglShadedGraphicsCacheMesh(OglShadedGraphicsCacheMesh referencedCache, IwColor color, bool visible = true) :
            base(color, referencedCache.CacheType, visible)
        {
            var referenceMesh = referencedCache.Mesh;
            // The new IndexedOpenGLMesh is built from the reference mesh, with false as the third
            // argument. The indices, attributes and materials set below belong to this cache
            // alone.
            var mesh = new IndexedOpenGLMesh(MeshPrimitiveType.Triangles, referenceMesh, false);
            // Create the OGL Common object.
            m_gl = new OglCommon(mesh, MeshPrimitiveType.Triangles, CacheType == GraphicsCacheObjType.Gizmo);

            // Each time caller calls for data while in object mode the indices first
            // need to be reset at the start of every call to OnDrawObject().
            Mesh.ResetIndices();

            // A fresh array filled by Append, so reassigning either cache's PolyVertexIndices
            // later leaves the other untouched. All of its triangles start in the Object index
            // set.
            PolyVertexIndices = new IwTArray<int>();
            PolyVertexIndices.Append(referencedCache.PolyVertexIndices);
            Mesh.AddIndices((int)BuiltInEffects.Object, PolyVertexIndices);
            var attribs = m_gl.Attribs;
            attribs.Attributes.ReSet();
            // One attribute per triangle, sized after ReSet: 36 indices give 12 entries.
            attribs.Attributes.SetSize(PolyVertexIndices.Size / 3);

            Visible = visible;
            Mapper = new MeshMapper();

            var hlColor = Global.PlatformSettings.SubObjHighlightColor;
            var hoverColor = Global.PlatformSettings.HoverColor;
            var hoverHlColor = Global.PlatformSettings.HoverHighlightColor;
            var pfColor = Global.PlatformSettings.PlanarFaceColor;

            // Smoothing-group slots are darker copies of the base color. A base of (0.8, 0.4, 0.2)
            // gives (0.6, 0.3, 0.15), (0.4, 0.2, 0.1) and (0.2, 0.1, 0.05) for groups 1, 2 and 3.
            IwVector3d baseColorV = color.ToVector3d();
            IwVector3d smooth1 = baseColorV * .75;
            IwVector3d smooth2 = baseColorV * .5;
            IwVector3d smooth3 = baseColorV * .25;

            attribs.AddMaterial((int)BuiltInEffects.Object, baseColorV);
            attribs.AddMaterial((int)BuiltInEffects.SmoothingGroup1, smooth1);
            attribs.AddMaterial((int)BuiltInEffects.SmoothingGroup2, smooth2);
            attribs.AddMaterial((int)BuiltInEffects.SmoothingGroup3, smooth3);
            // The highlight slot is 30% of the platform sub-object highlight color, while the
            // other state slots take their platform colors unscaled. OnDrawingInternal replaces
            // these values in its non-gizmo path.
            attribs.AddMaterial((int)BuiltInEffects.Hilite, hlColor.ToVector3d() * 0.3);
            attribs.AddMaterial((int)BuiltInEffects.Hover, hoverColor.ToVector3d());
            attribs.AddMaterial((int)BuiltInEffects.HoverHilite, hoverHlColor.ToVector3d());
            attribs.AddMaterial((int)BuiltInEffects.Plane, pfColor.ToVector3d());
            // Opaque by default. The non-gizmo draw path divides this value by 100, so it is read
            // on a 0 to 100 scale there.
            Transparency = 0.0;
        }

        /// <summary>
        /// Builds the mesh directly from flat vertex, normal and UV buffers plus a triangle index
        /// buffer, then registers the same material colors as the copying constructor.
        /// </summary>
        public OglShadedGraphicsCacheMesh(IwTArray<int> indexBuffer, IwTArray<IwVector3f> vertexBuffer,
                                          IwTArray<IwVector3f> normalBuffer, IwTArray<IwVector2f> uvBuffer,
                                          IwColor color, GraphicsCacheObjType cacheType, bool visible = true) :
                                          base(color, cacheType, visible)
        {
            var mesh = new IndexedOpenGLMesh(MeshPrimitiveType.Triangles, false);
            // Vertices are loaded first; after that the index sets are reset and the Object slot
            // gets the whole of indexBuffer.
            mesh.AddUVTriangles(vertexBuffer, normalBuffer, uvBuffer);
            mesh.ResetIndices();
            mesh.AddIndices((int)BuiltInEffects.Object, indexBuffer);
            // Create the OGL Common object.
            m_gl = new OglCommon(mesh, MeshPrimitiveType.Triangles, cacheType == GraphicsCacheObjType.Gizmo);

            Visible = visible;
            Mapper = new MeshMapper();
            
            PolyVertexIndices = new IwTArray<int>();
            // PolyVertexIndices gets its own array holding indexBuffer's values, and its Size / 3
            // fixes the attribute count set next.
            PolyVertexIndices.Append(indexBuffer);
            
            var attribs = m_gl.Attribs;
            attribs.Attributes.ReSet();
            attribs.Attributes.SetSize(PolyVertexIndices.Size / 3);

            var hlColor = Global.PlatformSettings.SubObjHighlightColor;
            var hoverColor = Global.PlatformSettings.HoverColor;
            var hoverHlColor = Global.PlatformSettings.HoverHighlightColor;
            var pfColor = Global.PlatformSettings.PlanarFaceColor;

            IwVector3d baseColorV = color.ToVector3d();
            IwVector3d smooth1 = baseColorV * .75;
            IwVector3d smooth2 = baseColorV * .50;
            IwVector3d smooth3 = baseColorV * .25;

            attribs.AddMaterial((int)BuiltInEffects.Object, baseColorV);
            attribs.AddMaterial((int)BuiltInEffects.SmoothingGroup1, smooth1);
            attribs.AddMaterial((int)BuiltInEffects.SmoothingGroup2, smooth2);
            attribs.AddMaterial((int)BuiltInEffects.SmoothingGroup3, smooth3);
            attribs.AddMaterial((int)BuiltInEffects.Hilite, hlColor.ToVector3d() * 0.3);
            attribs.AddMaterial((int)BuiltInEffects.Hover, hoverColor.ToVector3d());
            attribs.AddMaterial((int)BuiltInEffects.HoverHilite, hoverHlColor.ToVector3d());
            attribs.AddMaterial((int)BuiltInEffects.Plane, pfColor.ToVector3d());
            Transparency = 0.0;
        }

        /// <summary>
        /// Wraps an existing mesh, or a new empty triangle mesh when mesh is null. Unlike the other
        /// constructors it leaves PolyVertexIndices unset and the attribute array unsized.
        /// GenerateMesh or GenerateJoinedMesh therefore has to run before SetAttributes finds
        /// anything to classify, and JoinWith follows exactly this sequence.
        /// </summary>
        public OglShadedGraphicsCacheMesh(IndexedOpenGLMesh mesh, IwColor color, GraphicsCacheObjType cacheType, bool visible = true) :
            base(color, cacheType, visible)
        {
            if (mesh == null)
                mesh = new IndexedOpenGLMesh(MeshPrimitiveType.Triangles, false);
            // Create the OGL Common object.
            m_gl = new OglCommon(mesh, MeshPrimitiveType.Triangles, CacheType == GraphicsCacheObjType.Gizmo);

            Visible = visible;
            Mapper = new MeshMapper();

            var hlColor = Global.PlatformSettings.SubObjHighlightColor;
            var hoverColor = Global.PlatformSettings.HoverColor;
            var hoverHlColor = Global.PlatformSettings.HoverHighlightColor;
            var pfColor = Global.PlatformSettings.PlanarFaceColor;

            // Materials are registered on m_gl's attribute manager with the same color scheme as
            // the other constructors.
            var attribs = m_gl.Attribs;
            IwVector3d baseColorV = color.ToVector3d();
            IwVector3d smooth1 = baseColorV * .75;
            IwVector3d smooth2 = baseColorV * .5;
            IwVector3d smooth3 = baseColorV * .25;

            attribs.AddMaterial((int)BuiltInEffects.Object, baseColorV);
            attribs.AddMaterial((int)BuiltInEffects.SmoothingGroup1, smooth1);
            attribs.AddMaterial((int)BuiltInEffects.SmoothingGroup2, smooth2);
            attribs.AddMaterial((int)BuiltInEffects.SmoothingGroup3, smooth3);
            attribs.AddMaterial((int)BuiltInEffects.Hilite, hlColor.ToVector3d() * 0.3);
            attribs.AddMaterial((int)BuiltInEffects.Hover, hoverColor.ToVector3d());
            attribs.AddMaterial((int)BuiltInEffects.HoverHilite, hoverHlColor.ToVector3d());
            attribs.AddMaterial((int) BuiltInEffects.Plane, pfColor.ToVector3d());
            Transparency = 0.0;
        }

        /// <summary>
        /// Releases the OpenGL objects behind m_gl only on an explicit dispose; with disposing
        /// false nothing is done here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_gl.Dispose();
        }

        public override void ResetAttributeBuffer()
        {
            m_gl.ResetAttributeBufferOgl(this);
        }

        /// <summary>
        /// Drawing is handed to OglCommon.DrawOgl, which receives this cache, the world transform
        /// and the optional node.
        /// </summary>
        public override void Draw(IwMatrix worldTransform, GraphicObject graphicNode = null)
        {
            m_gl.DrawOgl(this, worldTransform, graphicNode);
        }

        /// <summary>
        /// Called by viewers that aren't native.
        /// </summary>
        /// <param name="modelView"></param>
        public override void SetModelViewMatrix(double[] modelView)
        {
            // Does nothing when no mesh is set.
            if (Mesh != null)
            {
                Mesh.ObjectToWorldTransform(modelView);
            }
        }

        public override IwTArray<int> GetIndices()
        {
            // Returns the index list that OglCommon reports for this cache, not PolyVertexIndices
            // itself.
            return m_gl.GetIndicesOgl(this);
        }

        public override IwTArray<IwVector3d> GetPoints()
        {
            // The list is sized up front to the vertex count, then each single-precision vertex is
            // widened to an IwVector3d in mesh order.
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>(m_gl.Mesh.GetVertexCount());
            foreach (var pt in m_gl.Mesh.GetVertices())
                points.Add(new IwVector3d(pt));
            return points;
        }

        public override void SetMaterialVisibility(bool visibility)
        {
            // Toggles only the Object slot. A missing mesh raises an assertion and changes
            // nothing.
            if (Mesh != null)
            {
                Mesh.SetMaterialVisibility((int)BuiltInEffects.Object, visibility);
            }
            else
            {
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// Writes the Object slot color as 0 to 1 floats: R = 255 becomes 1.0 and R = 51 becomes
        /// 0.2. It is skipped when m_gl or its attribute manager is not set.
        /// </summary>
        protected override void SetBaseColor(IwColor color)
        {
            if (m_gl != null)
            {
                var attrManager = m_gl.Attribs;
                if (attrManager != null)
                    attrManager.SetMaterial((int)BuiltInEffects.Object,
                                            new IwVector3f(color.R / 255.0f, color.G / 255.0f, color.B / 255.0f));
            }
        }

        /// <summary>
        /// With no mesh the call is ignored. Otherwise points and normals go to the mesh through
        /// AddTriangles and the rebuild flag is raised. Index sets and attributes are left as they
        /// are, so they still have to fit the new vertices.
        /// </summary>
        public override void SetVertices(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals,
            IwTArray<IwVector2f> uvs, IwMatrix mirror = null)
        {
            if (Mesh == null)
            {
                return;
            }

            Mesh.AddTriangles(points, normals);
            m_forceTreeRebuild = true;
        }

        /// <summary>
        /// Changes only the attribute manager's entry for the slot. The mesh receives manager
        /// colors in OnDrawingInternal, whose non-gizmo path first overwrites the built-in slots
        /// from node and platform colors.
        /// </summary>
        public void SetColor(int attrib, IwVector3f color)
        {
            m_gl.Attribs.SetMaterial(attrib, color);
        }

        public IEnumerable<int> GetMeshEdges(int iControlID)
        {
            return null;
        }

        public int GetMeshVertex(int iControlID)
        {
            return 0;
        }

        public int GetVertexControlID(int iPlatformID)
        {
            return 0;
        }

        /// <summary>
        /// Replaces the vertex data and index list and resizes the attribute array, marking the
        /// cache as having no mirrored half.
        /// </summary>
        public override void GenerateMesh(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals,
            IwTArray<IwVector2f> optUVs, IwTArray<int> indices, IwMatrix mirror = null)
        {
            // 99999999 is the value JoinWith tests against (FirstMirrorId < 99999999) to decide
            // whether the mesh has mirrored triangles, so a freshly generated mesh takes the
            // no-mirror path.
            FirstMirrorId = 99999999;

            PolyVertexIndices = indices;
            // UVs win over normals, and normals over bare points. With non-empty optUVs the
            // normals are passed along too, while null or empty UVs and normals fall back to
            // positions only.
            if (optUVs != null && optUVs.Size > 0)
                Mesh.AddUVTriangles(points, normals, optUVs);
            else if (normals != null && normals.Size > 0)
                Mesh.AddTriangles(points, normals);
            else
                Mesh.AddTriangles(points);

            // Each time caller calls for data while in object mode the indices first
            // need to be reset at the start of every call to OnDrawObject().
            Mesh.ResetIndices();
            Mesh.AddIndices((int) BuiltInEffects.Object, indices);
            var attribs = m_gl.Attribs;
            attribs.Attributes.ReSet();
            // One attribute slot per triangle: 30 indices give 10 entries. Their values are
            // assigned later by SetAttributes.
            attribs.Attributes.SetSize(indices.Size / 3);

            m_forceTreeRebuild = true;
        }

        public override double ComputePickTolerance(IwVector3d pointOnObject)
        {
            // Scales the world size of one screen pixel at the point by the platform picking
            // tolerance. For example, 0.01 units per pixel with a tolerance of 5 gives 0.05.
            return OglCommon.ComputeOnePixelSize(pointOnObject) * Global.PlatformSettings.PickingTolerance;
        }

        /// <summary>
        /// Draws each triangle's outline and a "uniqueId - meshIndex" label at its centroid for
        /// inspection. It needs GetTriangles to return a non-null attribute array, and
        /// Mapper.MeshIdToUniqueId to have an entry for every triangle index.
        /// </summary>
        public void DrawDebug()
        {
            IwTArray<int> indices;
            int[] attributes;
            IwVector3f[] vertices;
            GetTriangles(out indices, out attributes, out vertices);

            for (int j = 0; j < attributes.Length; j++)
            {
                int G = indices[j*3];
                int H = indices[j*3 + 1];
                int I = indices[j*3 + 2];

                var p1 = new IwVector3d(vertices[G]);
                var p2 = new IwVector3d(vertices[H]);
                var p3 = new IwVector3d(vertices[I]);

                var u = p2 - p1;
                var v = p3 - p1;
                // The product u*v, named normal, and the edge u are turned into a unit frame by
                // MakeUnitOrthoVectors. That frame's ww and vv orient the label's placement.
                var normal = u*v;
                IwVector3d uu = default(IwVector3d);
                IwVector3d vv = default(IwVector3d);
                IwVector3d ww = default(IwVector3d);
                normal.MakeUnitOrthoVectors(u, ref uu, ref vv, ref ww);

                Gfx.DrawLine(p1, p2);
                Gfx.DrawLine(p2, p3);
                Gfx.DrawLine(p3, p1);

                var center = (p1 + p2 + p3)/3;
                // Text size is one thirtieth of the perimeter, so a 3-4-5 triangle with perimeter
                // 12 gets labels of size 0.4.
                var size = p1.DistanceBetween(p2) + p2.DistanceBetween(p3) + p3.DistanceBetween(p1);
                size /= 30;

                var str = new StringBuilder();
                str.AppendFormat("{0} - {1}", Mapper.MeshIdToUniqueId[j], j);
                Gfx.DrawString(str.ToString(), new IwAxis2Placement(center, ww, vv), size);
            }
        }

        /// <summary>
        /// Fills copies of attributes, indices and vertices. A null mesh asserts yet returns true
        /// with all three outputs null, and a mesh without vertices returns false, so callers have
        /// to null-check the outputs even on true. Otherwise the result is false only when OpenGL
        /// reports an error.
        /// </summary>
        public override bool GetTriangles(out IwTArray<int> indices, out int[] attributes, out IwVector3f[] vertices)
        {
            attributes = null;
            indices = null;
            vertices = null;
            if (Mesh == null)
            {
                IwAssert.Fails("Null OGL Mesh");
                return true;
            }
            attributes = GetAttributes();
            indices = GetIndices();
            var verticesArray = Mesh.GetVertices();
            if (verticesArray == null || verticesArray.Size == 0)
                return false;
            vertices = verticesArray.CreateArrayCopy();
            return !Teltazo.OpenGL.IwgfxInterface.OpenGLErrorOccurred();
        }
        /// <summary>
        /// Unlike the three-output overload, this one makes no null-mesh or empty-vertex check. It
        /// also copies the per-vertex normals, and its result again reflects only the OpenGL error
        /// state.
        /// </summary>
        public override bool GetTriangles(out IwTArray<int> indices,
                                          out int[] attributes,
                                          out IwVector3f[] vertices,
                                          out IwVector3f[] normals)
        {
            attributes = GetAttributes();
            indices = GetIndices();
            vertices = Mesh.GetVertices().CreateArrayCopy();
            normals = Mesh.GetVertexNormals().CreateArrayCopy();
            return !Teltazo.OpenGL.IwgfxInterface.OpenGLErrorOccurred();
        }

        public virtual IwVector3f GetMeshVertexPosition(int vertexID)
        {
            return Mesh.GetVertexPosition(vertexID);
        }

        /// <summary>
        /// Returns a copy of the per-triangle attributes, so writing to the result does not change
        /// drawing. It returns null when there is no mesh or the array is empty.
        /// </summary>
        public override int[] GetAttributes()
        {
            var attribMgr = m_gl.Attribs;

            if ((null != Mesh) && (attribMgr.Attributes.Size > 0))
            {
                return attribMgr.Attributes.CreateArrayCopy();
            }

            return null;
        }
        /// <summary>
        /// Replaces the attribute array with the given values in order. The caller has to pass one
        /// value per triangle, since SetAttributes walks this array alongside PolyVertexIndices.
        /// </summary>
        public override void SetAttributeArray(int[] attributes)
        {
            var attribMgr = m_gl.Attribs;
            attribMgr.Attributes.ReSet();
            foreach (var val in attributes)
            {
                attribMgr.Attributes.Add(val);
            }
        }

        public virtual Tuple<IwVector3f, IwVector3f> GetMeshEdgeEndPoints(int edgeID)
        {
            var idx = edgeID;
            // edgeID is a corner index into the triangle list. The edge runs to the next corner of
            // the same triangle and wraps from the third back to the first, so 7 pairs with 8 and
            // 8 pairs with 6.
            var idx2 = (idx % 3 == 2) ? idx - 2 : idx + 1; // if model vertex index, use next index

            var vertex = GetMeshVertexPosition(idx);
            var vertex2 = GetMeshVertexPosition(idx2); // other edge vertex

            return Tuple.Create(vertex, vertex2);
        }
            
        /// <summary>
        /// Marks each listed triangle index as hidden with int.MaxValue. SetAttributes leaves such
        /// entries alone and puts them in no index set, so the triangle is not drawn after the next
        /// attribute update.
        /// </summary>
        public override void HideFaces(IwTArray<int> facesToHide)
        {
            var attribMgr = m_gl.Attribs;
            for (int i = 0; i < facesToHide.Size; ++i)
            {
                attribMgr.Attributes[facesToHide[i]] = int.MaxValue;
            }
        }
        /// <summary>
        /// Hidden triangles return to the Object slot, not to whatever slot they had before hiding.
        /// All other entries are left as they are.
        /// </summary>
        public virtual void UnhideAllFaces()
        {
            var attribMgr = m_gl.Attribs;
            for (int i = 0; i < attribMgr.Attributes.Size; ++i)
            {
                if (attribMgr.Attributes[i] == int.MaxValue)
                    attribMgr.Attributes[i] = (int) BuiltInEffects.Object;
            }
        }
        /// <summary>
        /// Puts entries back to Object: every visible triangle, and the hidden ones too when
        /// removeHiddenAlso is true, which therefore also unhides them.
        /// </summary>
        public override void RemoveHighlights(bool removeHiddenAlso)
        {
            var attribMgr = m_gl.Attribs;
            for (int i = 0; i < attribMgr.Attributes.Size; ++i)
            {
                if (attribMgr.Attributes[i] != int.MaxValue || removeHiddenAlso)
                {
                    attribMgr.Attributes[i] = (int) BuiltInEffects.Object;
                }
            }
        }

        // A version of GenerateMesh where you supply the meshes to be joined.
        public void GenerateJoinedMesh(IndexedOpenGLMesh mesh1, IndexedOpenGLMesh mesh2, IwTArray<int> indices)
        {
            // Copies vertices from mesh1, then from mesh2 with the flag set to true, and installs
            // indices unchanged as the Object index set. JoinWith builds indices so that the
            // second mesh's entries are shifted by the first mesh's face count.
            PolyVertexIndices = indices;
            Mesh.CopyVerticesIntoFrom(mesh1.Handle, false);
            Mesh.CopyVerticesIntoFrom(mesh2.Handle, true);

            Mesh.ResetIndices();
            Mesh.AddIndices((int)BuiltInEffects.Object, indices);
            var attribs = m_gl.Attribs;
            attribs.Attributes.ReSet();
            attribs.Attributes.SetSize(indices.Size / 3);
            m_forceTreeRebuild = true;
        }

        /// <summary>
        /// Appends the specified mesh and returns it as the caller's cache to keep as its representation.
        /// </summary>
        /// <param name="absOtherMesh">The Mesh to append to this one.</param>
        /// <returns>The new joined mesh to be used in place of the receiver.</returns>
        public override AbsShadedGraphicsCacheMesh JoinWith(AbsShadedGraphicsCacheMesh absOtherMesh)
        {
            // absOtherMesh has to be an OglShadedGraphicsCacheMesh, because the as-cast gives null
            // for any other type and otherCache is dereferenced right away. The receiver also
            // needs a non-empty attribute array: GetAttributes returns null otherwise, and its
            // Length is read below.
            OglShadedGraphicsCacheMesh otherCache = absOtherMesh as OglShadedGraphicsCacheMesh;

            otherCache.PolyVertexIndices.SetDataSize(otherCache.PolyVertexIndices.Size);
            // u is the other cache's raw index array, read three entries per triangle.
            var u = otherCache.PolyVertexIndices.DataArray;
            
            // This cache's attributes decide which of its triangles survive. Entries equal to
            // int.MaxValue (hidden) are dropped from the join, while the other cache's triangles
            // are kept without checking their attributes.
            var uAttxri = GetAttributes();

            PolyVertexIndices.SetDataSize(PolyVertexIndices.Size);
            int[] idxAR = PolyVertexIndices.DataArray;
            int idxARSize = PolyVertexIndices.Size;
            // This count is added to every index taken from the other cache.
            int numTrianglesInMesh = Mesh.GetFaceCount(toPrintDebug: false);

            // Capacity covers every triangle of both caches. The array is trimmed to the number of
            // indices actually written once the loops finish.
            var pviArray = new IwTArray<int>(idxARSize + otherCache.PolyVertexIndices.Size, idxARSize + otherCache.PolyVertexIndices.Size);
            int[] pviArrayAr = pviArray.DataArray;
            int pviIdx = 0;
            int numFacesInIndices = idxARSize / 3;

            // The result starts as an empty, visible Faces cache with this cache's base color and
            // the other cache's DrawOverReferenceGeom flag.
            var newMesh = new OglShadedGraphicsCacheMesh((IndexedOpenGLMesh)null, BaseColor, GraphicsCacheObjType.Faces, true);
            newMesh.DrawOverReferenceGeom = absOtherMesh.DrawOverReferenceGeom;
            // The mapper is sized for all triangles of both caches, for example 4 + 6 = 10 mesh
            // IDs, and trimmed to the written count later. New mesh ID k maps to the unique ID of
            // the triangle written at position k.
            newMesh.Mapper.SetMaxMeshId(numFacesInIndices + (otherCache.PolyVertexIndices.Size / 3));
            newMesh.Mapper.MeshIdToUniqueId.SetSizeExact(newMesh.Mapper.MeshIdToUniqueId.Size);
            var newMeshIdToUniqueIdAr = newMesh.Mapper.MeshIdToUniqueId.DataArray;

            Mapper.MeshIdToUniqueId.SetSizeExact(Mapper.MeshIdToUniqueId.Size);
            var meshIdToUniqueIdAr = Mapper.MeshIdToUniqueId.DataArray;
            otherCache.Mapper.MeshIdToUniqueId.SetSizeExact(otherCache.Mapper.MeshIdToUniqueId.Size);
            var otherMeshIdToUniqueIdAr = otherCache.Mapper.MeshIdToUniqueId.DataArray;

            // Mirror layout: each cache's triangles are split into a first half and a second half,
            // and the output takes this-first, other-first, this-second, other-second, so all
            // first halves come before all second halves. With 4 triangles here and 6 there, the
            // order is this 0-1, other 0-2, this 2-3, other 3-5, giving 10 triangles and
            // FirstMirrorId 5.
            if (otherCache.FirstMirrorId < 99999999)
            {
                var tempidx = 0;
                // ucount is half of this cache's triangle count, rounded down, so an odd count
                // puts the extra triangle in the later loop.
                var ucount = uAttxri.Length / 2;
                for (int i = 0; i < ucount; ++i)
                {
                    if (uAttxri[i] != int.MaxValue)
                    {
                        pviArrayAr[pviIdx + 0] = idxAR[(i * 3) + 0];
                        pviArrayAr[pviIdx + 1] = idxAR[(i * 3) + 1];
                        pviArrayAr[pviIdx + 2] = idxAR[(i * 3) + 2];
                        pviIdx += 3;
                        newMeshIdToUniqueIdAr[tempidx++] = meshIdToUniqueIdAr[i];
                    }
                }

                // The other cache's triangles are split at acount / 2 in the same way.
                var acount = otherCache.PolyVertexIndices.Size / 3;
                var acount2 = acount / 2;
                for (int i = 0; i < acount2; ++i)
                {
                    pviArrayAr[pviIdx + 0] = u[(i * 3) + 0] + numTrianglesInMesh;
                    pviArrayAr[pviIdx + 1] = u[(i * 3) + 1] + numTrianglesInMesh;
                    pviArrayAr[pviIdx + 2] = u[(i * 3) + 2] + numTrianglesInMesh;
                    pviIdx += 3;
                    newMeshIdToUniqueIdAr[tempidx++] = otherMeshIdToUniqueIdAr[i];
                }
                
                for (int i = ucount; i < uAttxri.Length; ++i)
                {
                    if (uAttxri[i] != int.MaxValue)
                    {
                        pviArrayAr[pviIdx + 0] = idxAR[(i * 3) + 0];
                        pviArrayAr[pviIdx + 1] = idxAR[(i * 3) + 1];
                        pviArrayAr[pviIdx + 2] = idxAR[(i * 3) + 2];
                        pviIdx += 3;
                        newMeshIdToUniqueIdAr[tempidx++] = meshIdToUniqueIdAr[i];
                    }
                }
                
                for (int i = acount2; i < acount; ++i)
                {
                    pviArrayAr[pviIdx + 0] = u[(i * 3) + 0] + numTrianglesInMesh;
                    pviArrayAr[pviIdx + 1] = u[(i * 3) + 1] + numTrianglesInMesh;
                    pviArrayAr[pviIdx + 2] = u[(i * 3) + 2] + numTrianglesInMesh;
                    pviIdx += 3;
                    newMeshIdToUniqueIdAr[tempidx++] = otherMeshIdToUniqueIdAr[i];
                }

                // The new mesh's mirror start is half the number of triangles written, so 10
                // written gives 5.
                newMesh.FirstMirrorId = tempidx / 2;
                newMesh.Mapper.MeshIdToUniqueId.SetSizeExact(tempidx);
            }
            else
            // Without mirrors.
            {
                // Without a mirror in the other cache, this cache's visible triangles come first,
                // in order, followed by all of the other cache's triangles with their indices
                // shifted.
                var tempidx = 0;

                for (int i = 0; i < uAttxri.Length; ++i)
                {
                    if (uAttxri[i] != int.MaxValue)
                    {
                        pviArrayAr[pviIdx + 0] = idxAR[(i * 3) + 0];
                        pviArrayAr[pviIdx + 1] = idxAR[(i * 3) + 1];
                        pviArrayAr[pviIdx + 2] = idxAR[(i * 3) + 2];
                        pviIdx += 3;
                        newMeshIdToUniqueIdAr[tempidx++] = meshIdToUniqueIdAr[i];
                    }
                }

                var acount = otherCache.PolyVertexIndices.Size / 3;

                for (int i = 0; i < acount; ++i)
                {
                    pviArrayAr[pviIdx + 0] = u[(i * 3) + 0] + numTrianglesInMesh;
                    pviArrayAr[pviIdx + 1] = u[(i * 3) + 1] + numTrianglesInMesh;
                    pviArrayAr[pviIdx + 2] = u[(i * 3) + 2] + numTrianglesInMesh;
                    pviIdx += 3;
                    newMeshIdToUniqueIdAr[tempidx++] = otherMeshIdToUniqueIdAr[i];
                }

                newMesh.Mapper.MeshIdToUniqueId.SetSizeExact(tempidx);
            }
            // Trims the joined index list to what was written, so 10 triangles leave 30 entries.
            pviArray.SetSize(pviIdx);
            
            // Invalidate runs once the new mapper's MeshIdToUniqueId table is final.
            newMesh.Mapper.Invalidate();

            // GenerateJoinedMesh loads vertices from both source meshes and installs the joined
            // indices on the new cache, which the caller then keeps in place of the receiver.
            newMesh.GenerateJoinedMesh(Mesh, otherCache.Mesh, pviArray);

            return newMesh;
        }

        /// <summary>
        /// Derives a depth push-back amount from a bounding box and the platform ZBufferFactor.
        /// Worked for a unit cube (diagonal 1, 1, 1), with the graphics interface's host check
        /// returning false and ZBufferFactor 50: 1.732 / 0.44 * 200 = 787.3, times 3 = 2362,
        /// divided by 2000 = 1.181, then times the factor 1 + 30 / 6 = 6 gives about 7.09.
        /// </summary>
        public static double CalculateBackwardOffsetValue(IwExtent3d bbox)
        {
            // The push-back offset is scaled by the size of the model's bounding box.
            double basebackwardOffset = 0.0;
            double maxComedownSize = 0.44;
            double nativeZPushBackToErrorApplyValue = 200.0;

            IwVector3d diag = bbox.DiagonalVector;
            double lengthOfBBoxDiagonal = diag.Length();
            double max = Math.Max(diag.x, Math.Max(diag.y, diag.z));
            double min = Math.Min(diag.x, Math.Min(diag.y, diag.z));
            // Flat or long boxes use the longest side with divisor 0.254. A diagonal of (10, 1, 1)
            // has ratio 10, so 10 / 0.254 * 200 * 3 gives 23622 before scaling. A near-zero extent
            // on any axis also takes this branch.
            if (min < 0.000000000001 || max / min >= 10.0)
            {
                // Large aspect ratio, use the longest side instead of the diagonal.
                maxComedownSize = 0.254;
                lengthOfBBoxDiagonal = max;
            }
            // The divisor and the factor of 200 turn the box size into a raw offset, which is
            // tripled next.
            basebackwardOffset = lengthOfBBoxDiagonal / maxComedownSize * nativeZPushBackToErrorApplyValue;

            basebackwardOffset *= 3.0;

            // Clamp very large offsets.
            if (basebackwardOffset >= 200000.0)
                basebackwardOffset = 200000.0;

            // Scale.
            if (!Teltazo.OpenGL.IwgfxInterface.GetUsingSolidworks())
                basebackwardOffset /= (250.0 * 4.0 * 2);
            else
                basebackwardOffset /= 1.0;

            // The ZBufferFactor multiplier is piecewise linear: 0 gives 0.025, 10 gives 0.4, 20
            // gives 1, 50 gives 6, 80 gives 10, 90 gives 30, and 100 or more gives 100.
            var scaleVersusZBufferFactorBackwardOffset = 1.0;
            if (Global.PlatformSettings.ZBufferFactor < 20)
            {
                // Here we are increasing the zFactor from 0.025 (min) up to 20,
                // and decreasing with lower values (which lower the stair steps).
                scaleVersusZBufferFactorBackwardOffset = ((Global.PlatformSettings.ZBufferFactor / 20.0) * (0.75)) + 0.025;
            }
            else if (Global.PlatformSettings.ZBufferFactor >= 20 && Global.PlatformSettings.ZBufferFactor < 80)
            {
                scaleVersusZBufferFactorBackwardOffset = 1 + ((Global.PlatformSettings.ZBufferFactor - 20) / 6.0);
            }
            else if (Global.PlatformSettings.ZBufferFactor >= 80 && Global.PlatformSettings.ZBufferFactor < 100)
            {
                scaleVersusZBufferFactorBackwardOffset = 10 + ((Global.PlatformSettings.ZBufferFactor - 80) * 2.0);
            }
            else if (Global.PlatformSettings.ZBufferFactor >= 100)
            {
                scaleVersusZBufferFactorBackwardOffset = 100;
            }

            // The 200000 clamp acts before the host and factor scaling, so it limits the raw value
            // rather than the returned result.
            basebackwardOffset *= scaleVersusZBufferFactorBackwardOffset;

            return basebackwardOffset;
        }

        /// <summary>
        /// Pushes this cache's drawing state to the mesh: wireframe overlay and edge radius, gizmo
        /// mode, slot colors and textures, transparency and depth push-back. Gizmos keep their
        /// stored Object color and get no push-back, while other caches recolor the built-in slots
        /// from the node on every call.
        /// </summary>
        public override void OnDrawingInternal(GraphicObject graphicNode)
        {
            if (!graphicNode.HideTriangles)
            {
                // Edge cylinders get an eighth of the node-space radius: radius 8 gives 4 after
                // halving and 1 after the 0.25 factor. This is skipped when triangles are hidden,
                // which also turns the wireframe overlay off below.
                SizeInPixelUnits = Global.PlatformSettings.EdgeThicknessPixels;
                var nodeSpaceRadiusOfObject = ComputeNodeSpaceRadius(graphicNode) / 2.0;
                Mesh.SetCylinderRadius(nodeSpaceRadiusOfObject * 0.25);
            }

            IwColor hlColor;
            // The sub-object highlight color comes from the platform settings only when shaders
            // are in use; the other path uses cyan.
            if (Teltazo.OpenGL.IwgfxInterface.IsUsingShaders(CacheType == GraphicsCacheObjType.Gizmo))
            {
                hlColor = Global.PlatformSettings.SubObjHighlightColor;
            }
            else
            {
                hlColor = (IwColor)System.Windows.Media.Colors.Cyan;
            }
            var hlTransColor = Global.PlatformSettings.ObjectHighlightColor;
            var hoverColor = Global.PlatformSettings.HoverColor;
            var hoverHlColor = Global.PlatformSettings.HoverHighlightColor;

            Mesh.SetDrawWireframeOverlay(!graphicNode.HideTriangles);
            Mesh.DrawAsGizmo(CacheType == GraphicsCacheObjType.Gizmo);

            // Fallback object color, with a slightly different value for reference faces. A
            // non-null graphicNode replaces both with its ObjectColor.
            IwVector3d objColor = new IwVector3d(0.86274509803921573, 0.94117647409439087, 1);
            if (CacheType == GraphicsCacheObjType.ReferenceFaces)
            {
                objColor = new IwVector3d(0.86274510622024536, 0.94117647409439087, 1);
            }
            if (graphicNode != null)
                objColor = graphicNode.ObjectColor.ToVector3d();

            // Gizmo path: only the Object slot is set on the mesh, and its index set is rebuilt
            // from PolyVertexIndices on every draw, covering all triangles whatever their
            // attributes. The method returns early when the attribute manager is missing.
            if (CacheType == GraphicsCacheObjType.Gizmo)
            {
                var attribManager = m_gl.Attribs;
                if (attribManager == null)
                    return;
                // Set the attributes for gizmo everytime there's a change.
                Mesh.SetMaterial((int)BuiltInEffects.Object, attribManager.Colors[(int)BuiltInEffects.Object], attribManager.TextureIDs[(int)BuiltInEffects.Object]);
                Mesh.ResetIndices();
                Mesh.AddIndices((int)BuiltInEffects.Object, PolyVertexIndices);

                // Gizmo transparency is passed unscaled, while the non-gizmo path below divides it
                // by 100. A node's own transparency takes precedence only when it is positive and
                // UseTransparency is set.
                if (graphicNode != null && graphicNode.Transparency > 0.0 && graphicNode.UseTransparency)
                {
                    Mesh.SetTransparency(graphicNode.Transparency);
                }
                else
                {
                    Mesh.SetTransparency(Transparency);
                }
                Mesh.DrawOverReferenceGeom(DrawOverReferenceGeom);

                Mesh.SetBackwardOffset(0.0);
            }
            else // not gizmo
            {
                var attribManager = m_gl.Attribs;
                
                if (CacheType != GraphicsCacheObjType.Gizmo)
                {
                    // The built-in colors in the attribute manager are overwritten from the node
                    // color each draw, with smoothing groups at 75%, 50% and 25%, keeping the
                    // texture ID already stored for each slot.
                    attribManager.SetMaterial((int)BuiltInEffects.Object, objColor, attribManager.TextureIDs[(int)BuiltInEffects.Object]);
                    attribManager.SetMaterial((int)BuiltInEffects.SmoothingGroup1, objColor * 0.75, attribManager.TextureIDs[(int)BuiltInEffects.SmoothingGroup1]);
                    attribManager.SetMaterial((int)BuiltInEffects.SmoothingGroup2, objColor * 0.5, attribManager.TextureIDs[(int)BuiltInEffects.SmoothingGroup2]);
                    attribManager.SetMaterial((int)BuiltInEffects.SmoothingGroup3, objColor * 0.25, attribManager.TextureIDs[(int)BuiltInEffects.SmoothingGroup3]);
                }
                attribManager.SetMaterial((int)BuiltInEffects.Hilite, hlColor.ToVector3d(), attribManager.TextureIDs[(int)BuiltInEffects.Hilite]);
                attribManager.SetMaterial((int)BuiltInEffects.Hover, hoverColor.ToVector3d(), attribManager.TextureIDs[(int)BuiltInEffects.Hover]);
                attribManager.SetMaterial((int)BuiltInEffects.HoverHilite, hoverHlColor.ToVector3d(), attribManager.TextureIDs[(int)BuiltInEffects.HoverHilite]);
                // The Plane slot takes ObjectHighlightColor here, replacing the PlanarFaceColor
                // set by the constructors.
                attribManager.SetMaterial((int)BuiltInEffects.Plane, hlTransColor.ToVector3d(), attribManager.TextureIDs[(int)BuiltInEffects.Plane]);

                // Material slot i is number 11 + i. The first draw that sees a diffuse color
                // creates the slot, and later draws update its color while keeping its texture ID.
                if (graphicNode.DisplayMaterials)
                {
                    for (var i = 0; i < graphicNode.Materials.Size; ++i)
                    {
                        var mi = graphicNode.Materials[i];
                        if (mi.BaseMaterial.MaterialInformation != null)
                        {
                            var diffuse = mi.BaseMaterial.MaterialInformation.DiffuseColor;
                            if (diffuse != null) //i.e., the color isn't empty
                            {
                                if (!attribManager.TextureIDs.ContainsKey(11 + i))
                                {
                                    attribManager.AddMaterial(11 + i, diffuse.Value);
                                }
                                else
                                {
                                    attribManager.SetMaterial(11 + i, diffuse.Value, attribManager.TextureIDs[11 + i]);
                                }
                            }
                        }
                    }
                }
                // Copies each built-in slot's color and texture ID from the attribute manager to
                // the mesh, now that the manager holds this draw's values.
                Mesh.SetMaterial((int)BuiltInEffects.Object, attribManager.Colors[(int)BuiltInEffects.Object], attribManager.TextureIDs[(int)BuiltInEffects.Object]);
                Mesh.SetMaterial((int)BuiltInEffects.SmoothingGroup1, attribManager.Colors[(int)BuiltInEffects.SmoothingGroup1], attribManager.TextureIDs[(int)BuiltInEffects.SmoothingGroup1]);
                Mesh.SetMaterial((int)BuiltInEffects.SmoothingGroup2, attribManager.Colors[(int)BuiltInEffects.SmoothingGroup2], attribManager.TextureIDs[(int)BuiltInEffects.SmoothingGroup2]);
                Mesh.SetMaterial((int)BuiltInEffects.SmoothingGroup3, attribManager.Colors[(int)BuiltInEffects.SmoothingGroup3], attribManager.TextureIDs[(int)BuiltInEffects.SmoothingGroup3]);
                Mesh.SetMaterial((int)BuiltInEffects.Hilite, attribManager.Colors[(int)BuiltInEffects.Hilite], attribManager.TextureIDs[(int)BuiltInEffects.Hilite]);
                Mesh.SetMaterial((int)BuiltInEffects.Hover, attribManager.Colors[(int)BuiltInEffects.Hover], attribManager.TextureIDs[(int)BuiltInEffects.Hover]);
                Mesh.SetMaterial((int)BuiltInEffects.HoverHilite, attribManager.Colors[(int)BuiltInEffects.HoverHilite], attribManager.TextureIDs[(int)BuiltInEffects.HoverHilite]);
                Mesh.SetMaterial((int)BuiltInEffects.Plane, attribManager.Colors[(int)BuiltInEffects.Plane], attribManager.TextureIDs[(int)BuiltInEffects.Plane]);
                if (graphicNode.DisplayMaterials)
                {
                    for (var i = 0; i < graphicNode.Materials.Size; ++i)
                    {
                        var mi = graphicNode.Materials[i];
                        IwVector3f clr = new IwVector3f(1.0f, 1.0f, 1.0f);
                        int texId = 0;
                        var idx = i + 11; // Material colors are stored after the core colors, starting with idx 11.
                        // A null entry, or a material without information, is drawn white with
                        // texture 0. Otherwise the stored color and texture ID are used where
                        // present.
                        if (mi != null && mi.BaseMaterial.MaterialInformation != null) // if the MaterialInformation is empty, we'll use the default.
                        {
                            if (attribManager.Colors.ContainsKey(idx))
                                clr = attribManager.Colors[idx];
                            if (attribManager.TextureIDs.ContainsKey(idx))
                                texId = attribManager.TextureIDs[idx];
                        }
                        Mesh.SetMaterial(idx, clr, texId);
                    }
                }

                if (graphicNode != null && graphicNode.Transparency > 0.0 && graphicNode.UseTransparency)
                {
                    // Transparency is given on a 0 to 100 scale here, so 40 becomes 0.4 for the
                    // mesh.
                    Mesh.SetTransparency(graphicNode.Transparency / 100);
                }
                else
                {
                    Mesh.SetTransparency(Transparency / 100);
                }
                Mesh.DrawOverReferenceGeom(DrawOverReferenceGeom);

                // Depth push-back by node mode. SomeDepthOffset scales
                // CalculateBackwardOffsetValue by the context's object scale, BigDepthOffset
                // multiplies it by 4 and the reference-mesh scale, and any other mode or a null
                // node uses none. With a computed value of 7.09 and scales of 1, these give 7.09
                // and 28.36.
                if (graphicNode != null && graphicNode.DepthMode == DepthMode.SomeDepthOffset)
                {
                    var importanceScaleForAssignedOffset = OglShadedGraphicsCacheMesh.CalculateBackwardOffsetValue(graphicNode.WorldSpaceBoundingBox);
                    Mesh.SetBackwardOffset(importanceScaleForAssignedOffset * Global.OpenContext.ObjectZPushBackScale);
                }
                else if (graphicNode != null && graphicNode.DepthMode == DepthMode.BigDepthOffset)
                {
                    // Big Z-Offset for reference geometry, since not knowing anything about its size, let's just use 4 times the default (a little arbitrary)
                    var importanceScaleForAssignedOffset = OglShadedGraphicsCacheMesh.CalculateBackwardOffsetValue(graphicNode.WorldSpaceBoundingBox);
                    Mesh.SetBackwardOffset((importanceScaleForAssignedOffset * 4.0) * Global.OpenContext.ReferenceMeshZPushBackScale);
                }
                else
                {
                    Mesh.SetBackwardOffset(0.0);
                }

            }
        }
        /// <summary>
        /// Same effect as SetMaterialVisibility on the Object slot, but without its null-mesh
        /// assertion.
        /// </summary>
        public override void SetStandardAttributeVisible(bool isVisible)
        {
            Mesh.SetMaterialVisibility((int)BuiltInEffects.Object, isVisible);
        }
        
        /// <summary>
        /// Assigns the face attributes of this cache from the selection, hover and material state
        /// and rebuilds the index sets of the OpenGL mesh for each attribute.
        /// </summary>
        public void SetAttributesA(GraphicObject go,
                                  object topLevelObj,
                                  IwTArray<MaterialInstance> materials,
                                  AbstractTopologySelection selection,
                                  bool objectIsSelected,
                                  IwTArray<int> hoveredIDs,
                                  bool allHovered,
                                  bool hasBrepConstraint,
                                  bool objectBeingEdited,
                                  HashSet<int> idsToUpdate = null,
                                  IwTArray<int> secondaryIDs = null)
        {
            // A cache without a mesh keeps its attributes as they are.
            if (Mesh == null)
                return;

            IwTArray<int> uniqueToMaterialMap = null;
            // The unique-ID-to-material map exists only when the node displays materials and
            // materials were given. It is indexed by a triangle's unique ID, and values above -1
            // select a material.
            if (go != null && go.DisplayMaterials && materials != null && materials.Size > 0)
            {
                uniqueToMaterialMap = go.GetUniqueIDToMaterialIndexMap(materials.Size);
            }

            // Determine whether to use smoothing group shading on the shaded mesh, otherwise we always use the default object color.
            VPGAMeshObject meshObj = go as VPGAMeshObject;
            // Smoothing-group shading is used only for VPGAMeshObject nodes whose mesh has at
            // least one non-zero group. A mesh whose groups are all 0 keeps the plain Object
            // color.
            bool haveNonZeroSmoothingGroup = false;
            if (meshObj != null)
            {
                IwMesh realizedMesh = meshObj.Mesh;
                if (realizedMesh.FaceSmoothingGroups.Size > 0)
                {
                    var expdVal = realizedMesh.FaceSmoothingGroups.DataArray;
                    var count = realizedMesh.FaceSmoothingGroups.Size;
                    for (int i = 0; i < count; ++i)
                    {
                        if (expdVal[i] != 0)
                        {
                            haveNonZeroSmoothingGroup = true;
                            break;
                        }
                    }
                }
            }

            // Any hovered ID enables the per-face hover checks below.
            bool someHovered = false;
            if (hoveredIDs != null && hoveredIDs.Size > 0)
            {
                someHovered = true;
            }

            bool someSelected = false;
            if (selection != null)
                someSelected = selection.GetSelectionCount() > 0;

            // The unique-ID table is expected to hold at least one entry per triangle in the
            // mesh's index list; a shorter table asserts. An empty table makes every triangle's
            // unique ID 0.
            var triangleCount = Mesh.GetIndicesCount() / 3;
            int meshIdsize = Mapper.MeshIdToUniqueId.Size;
            int[] MeshIDToUniqueIdAr = null;
            if (meshIdsize > 0)
            {
                MeshIDToUniqueIdAr = Mapper.MeshIdToUniqueId.DataArray;
                if (meshIdsize < triangleCount)
                    IwAssert.Fails();
            }

            // Displaying materials suppresses whole-object selection and hover coloring, so faces
            // keep their material colors while the object is selected or hovered.
            if (go != null && go.DisplayMaterials)
            {
                allHovered = false;
                objectIsSelected = false;
            }

            var attribs = m_gl.Attribs;
            // The parallel pass writes into faceAttributes and the bucketing pass reads it back;
            // nothing is copied back to attribs.Attributes.
            int[] faceAttributes = attribs.Attributes.DataArray;
            HashSet<int> hoveredMeshIds = null;
            // Hovered unique IDs are translated to mesh IDs only when the mapper has entries. The
            // per-face checks below test triangle indices against this set.
            if (someHovered && meshIdsize > 0)
                hoveredMeshIds = Mapper.GetCorrespondingMeshIDsHashSet(hoveredIDs);

            var attributesSize = attribs.Attributes.Size;
            if (attributesSize > 0)
            {
                // Selected IDs are looked up in a hash set, once for each run of triangles sharing
                // a unique ID within a range.
                HashSet<int> selIdHash = null;
                if (selection != null && selection.GetSelectionCount() > 0)
                    selIdHash = selection.GetSelectedIdsHash();

                int[] polyVertexIndexAr = PolyVertexIndices.DataArray;
                int numProcs = Environment.ProcessorCount;
                // Triangles are split into ranges of about n / processor count, at least 1: 100
                // triangles on 8 processors give eight ranges of 12 and a final range of 4. Each
                // triangle's entry is written by exactly one range, so the pass needs no locking.
                Parallel.ForEach(Partitioner.Create(0, attributesSize, Math.Max(1, attributesSize / numProcs)),
                    (range, loopState) =>
                    {
                        // Per-range memo: consecutive triangles with the same unique ID reuse the
                        // previous result. It is local to the lambda, so it never crosses ranges,
                        // and -99 marks that there is no previous triangle yet.
                        int lastMeshID = -99;
                        int lastAttribute = (int)BuiltInEffects.Object;
                        for (var i = range.Item1; i < range.Item2; ++i)
                        {
                            // Hidden triangles (int.MaxValue) are skipped and keep that value.
                            if (faceAttributes[i] != int.MaxValue)
                            {
                                // Whole-object states win first. A selected, unhovered object
                                // draws every visible triangle in Plane, and an object hovered as
                                // a whole with nothing selected draws them in Hover; neither case
                                // updates the memo.
                                if (objectIsSelected && !someHovered)
                                {
                                    faceAttributes[i] = (int)BuiltInEffects.Plane;
                                }
                                // Needs to require not selected to not draw as hilited when the
                                // object the user just selected is hovered.
                                else if (allHovered && !someSelected)
                                {
                                    faceAttributes[i] = (int)BuiltInEffects.Hover;
                                }
                                else
                                {
                                    // With an empty mapper, meshID stays 0, the memo is never
                                    // consulted and each triangle is evaluated on its own.
                                    var meshID = 0;
                                    if (meshIdsize > 0)
                                    {
                                        meshID = MeshIDToUniqueIdAr[i];
                                        if (meshID == lastMeshID)
                                        {
                                            faceAttributes[i] = lastAttribute;
                                            continue;
                                        }
                                    }

                                    lastMeshID = meshID;

                                    // Per-face priority: whole-object hover (HoverHilite on
                                    // selected faces, Hover on the rest), then whole-object
                                    // selection (Plane), then a selected face (Hilite, or
                                    // HoverHilite when also hovered), then a secondary ID (Hover),
                                    // then a hovered face (Hover), else Object.
                                    if (allHovered)
                                    {
                                        if ((someSelected) && selIdHash != null && selIdHash.Contains(meshID))
                                            faceAttributes[i] = (int)BuiltInEffects.HoverHilite;
                                        else
                                            faceAttributes[i] = (int)BuiltInEffects.Hover;
                                    }
                                    else if (objectIsSelected)
                                    {
                                        faceAttributes[i] = (int)BuiltInEffects.Plane;
                                    }
                                    else if (someSelected && selIdHash != null && selIdHash.Contains(meshID))
                                    {
                                        faceAttributes[i] = (int)BuiltInEffects.Hilite;
                                        if (someHovered && hoveredMeshIds.Contains(i))
                                            faceAttributes[i] = (int)BuiltInEffects.HoverHilite;
                                    }
                                    else if (someSelected && secondaryIDs != null && secondaryIDs.Contains(meshID))
                                        faceAttributes[i] = (int)BuiltInEffects.Hover;
                                    else if (someHovered && hoveredMeshIds.Contains(i))
                                        faceAttributes[i] = (int)BuiltInEffects.Hover;
                                    else
                                        faceAttributes[i] = (int)BuiltInEffects.Object;

                                    // Only faces still in Object can switch to a material slot, so
                                    // a unique ID above 0 mapped to index 2 gives attribute 13.
                                    // While the object is being edited, faces keep the Object
                                    // color.
                                    if (uniqueToMaterialMap != null && faceAttributes[i] == (int)BuiltInEffects.Object)
                                    {
                                        if (meshID > 0 && !objectBeingEdited)
                                        {
                                            var matIndex = uniqueToMaterialMap[meshID];
                                            if (matIndex > -1)
                                            {
                                                faceAttributes[i] = 11 + matIndex;
                                            }
                                        }
                                    }

                                    // Smoothing groups are read at unique ID minus 1, so IDs are
                                    // taken as 1-based here. Only Object faces change: group 1
                                    // goes to SmoothingGroup1, 2 to SmoothingGroup2, 3 or more to
                                    // SmoothingGroup3, and group 0 stays Object.
                                    if (haveNonZeroSmoothingGroup)
                                    {
                                        var smoothingGroup = meshObj.Mesh.FaceSmoothingGroups[meshID - 1];
                                        if (faceAttributes[i] == (int)BuiltInEffects.Object)
                                        {
                                            if (smoothingGroup == 1)
                                                faceAttributes[i] = (int)BuiltInEffects.SmoothingGroup1;
                                            else if (smoothingGroup == 2)
                                                faceAttributes[i] = (int)BuiltInEffects.SmoothingGroup2;
                                            else if (smoothingGroup >= 3)
                                                faceAttributes[i] = (int)BuiltInEffects.SmoothingGroup3;
                                        }
                                    }

                                    // With shrink-wrap display on for a sub-division object, the
                                    // last two digits of the control face's MaterialID pick a
                                    // state color for Object faces. For example, 101 gives Hover,
                                    // 202 gives HoverHilite, 3 gives Plane, and other remainders
                                    // leave the face as it is.
                                    if (OglCommon.ShowShrinkWrapAreas && go is VPGASubDObject)
                                    {
                                        var vpgaSubDObject = (go as VPGASubDObject);
                                        var polyFace = vpgaSubDObject.SubDExec.ControlMesh.IDMappersGetPolyFace(meshID);
                                        if (polyFace != null)
                                        {
                                            if (faceAttributes[i] == (int)BuiltInEffects.Object)
                                            {
                                                if (polyFace.MaterialID % 100 == 1)
                                                    faceAttributes[i] = (int)BuiltInEffects.Hover;
                                                else if (polyFace.MaterialID % 100 == 2)
                                                    faceAttributes[i] = (int)BuiltInEffects.HoverHilite;
                                                else if (polyFace.MaterialID % 100 == 3)
                                                    faceAttributes[i] = (int)BuiltInEffects.Plane;
                                            }
                                        }
                                    }
                                    // Stored so that the next triangle with the same unique ID
                                    // copies it.
                                    lastAttribute = faceAttributes[i];
                                }
                            }
                        }
                    }
                );

                // Single-threaded second pass: each triangle's three indices go to the index list
                // of its slot. Object always gets an array pre-sized to three entries per
                // triangle. Hover and Plane are pre-sized only when allHovered or objectIsSelected
                // is set, and the other lists grow by Add.
                IwTArray<int> objGeom_Bar = new IwTArray<int>(attributesSize * 3, attributesSize * 3);
                int[] objGeomAr = objGeom_Bar.DataArray;
                var smggeom1_Bar = new IwTArray<int>();
                var smggeom2_Bar = new IwTArray<int>();
                var smggeom3_Bar = new IwTArray<int>();
                var hilitegeom_Bar = new IwTArray<int>();
                var hovergeom_Bar = new IwTArray<int>();
                var hoverhlgeom_Bar = new IwTArray<int>();

                int[] hovergeom_Ar = null;
                if (allHovered)
                {
                    hovergeom_Bar.SetSize(attributesSize * 3);
                    hovergeom_Ar = hovergeom_Bar.DataArray;
                }

                var planegeom_Bar = new IwTArray<int>();
                int[] planegeom_Ar = null;
                if (objectIsSelected)
                {
                    planegeom_Bar.SetSize(attributesSize * 3);
                    planegeom_Ar = planegeom_Bar.DataArray;
                }

                // One index list per material, in materials order, used for slot 11 + i.
                IwTArray<IwTArray<int>> objectGeom_Bar = null;
                if (uniqueToMaterialMap != null)
                {
                    objectGeom_Bar = new IwTArray<IwTArray<int>>();
                    for (var i = 0; i < materials.Size; ++i)
                    {
                        objectGeom_Bar.Add(new IwTArray<int>());
                    }
                }

                int objGeomSize = 0;
                int hovergeomSize = 0;
                int planegeomSize = 0;

                for (int i = 0; i < attributesSize; ++i)
                {
                    int ptr = i * 3;
                    switch (faceAttributes[i])
                    {
                        case (int)BuiltInEffects.Object:
                            objGeomAr[objGeomSize++] = polyVertexIndexAr[ptr + 0];
                            objGeomAr[objGeomSize++] = polyVertexIndexAr[ptr + 1];
                            objGeomAr[objGeomSize++] = polyVertexIndexAr[ptr + 2];
                            break;
                        case (int)BuiltInEffects.SmoothingGroup1:
                            smggeom1_Bar.Add(polyVertexIndexAr[ptr + 0]);
                            smggeom1_Bar.Add(polyVertexIndexAr[ptr + 1]);
                            smggeom1_Bar.Add(polyVertexIndexAr[ptr + 2]);
                            break;
                        case (int)BuiltInEffects.SmoothingGroup2:
                            smggeom2_Bar.Add(polyVertexIndexAr[ptr + 0]);
                            smggeom2_Bar.Add(polyVertexIndexAr[ptr + 1]);
                            smggeom2_Bar.Add(polyVertexIndexAr[ptr + 2]);
                            break;
                        case (int)BuiltInEffects.SmoothingGroup3:
                            smggeom3_Bar.Add(polyVertexIndexAr[ptr + 0]);
                            smggeom3_Bar.Add(polyVertexIndexAr[ptr + 1]);
                            smggeom3_Bar.Add(polyVertexIndexAr[ptr + 2]);
                            break;
                        case (int)BuiltInEffects.Hilite:
                            hilitegeom_Bar.Add(polyVertexIndexAr[ptr + 0]);
                            hilitegeom_Bar.Add(polyVertexIndexAr[ptr + 1]);
                            hilitegeom_Bar.Add(polyVertexIndexAr[ptr + 2]);
                            break;
                        case (int)BuiltInEffects.Hover:
                            if (hovergeom_Ar != null)
                            {
                                hovergeom_Ar[hovergeomSize++] = polyVertexIndexAr[ptr + 0];
                                hovergeom_Ar[hovergeomSize++] = polyVertexIndexAr[ptr + 1];
                                hovergeom_Ar[hovergeomSize++] = polyVertexIndexAr[ptr + 2];
                            }
                            else
                            {
                                hovergeom_Bar.Add(polyVertexIndexAr[ptr + 0]);
                                hovergeom_Bar.Add(polyVertexIndexAr[ptr + 1]);
                                hovergeom_Bar.Add(polyVertexIndexAr[ptr + 2]);
                            }
                            break;
                        case (int)BuiltInEffects.HoverHilite:
                            hoverhlgeom_Bar.Add(polyVertexIndexAr[ptr + 0]);
                            hoverhlgeom_Bar.Add(polyVertexIndexAr[ptr + 1]);
                            hoverhlgeom_Bar.Add(polyVertexIndexAr[ptr + 2]);
                            break;
                        case (int)BuiltInEffects.Plane:
                            if (planegeom_Ar != null)
                            {
                                planegeom_Ar[planegeomSize++] = polyVertexIndexAr[ptr + 0];
                                planegeom_Ar[planegeomSize++] = polyVertexIndexAr[ptr + 1];
                                planegeom_Ar[planegeomSize++] = polyVertexIndexAr[ptr + 2];
                            }
                            else
                            {
                                planegeom_Bar.Add(polyVertexIndexAr[ptr + 0]);
                                planegeom_Bar.Add(polyVertexIndexAr[ptr + 1]);
                                planegeom_Bar.Add(polyVertexIndexAr[ptr + 2]);
                            }
                            break;
                        default:
                            {
                                // Material slots map back by subtracting 11, so attribute 13 goes
                                // to list 2. Hidden triangles, and any unlisted value when there
                                // is no material map, go into no list.
                                if (uniqueToMaterialMap != null && faceAttributes[i] < int.MaxValue)
                                {
                                    var matIndex = faceAttributes[i] - 11;
                                    var bar = objectGeom_Bar[matIndex];
                                    bar.Add(polyVertexIndexAr[ptr + 0]);
                                    bar.Add(polyVertexIndexAr[ptr + 1]);
                                    bar.Add(polyVertexIndexAr[ptr + 2]);
                                }
                                break;
                            }
                    }
                }

                // Registers a color slot for each material with a diffuse color that has no
                // texture ID entry yet, so OnDrawingInternal finds the slot in later draws.
                if (uniqueToMaterialMap != null)
                {
                    for (var i = 0; i < materials.Size; ++i)
                    {
                        if (!attribs.TextureIDs.ContainsKey(11 + i))
                        {
                            var mat = materials[i];
                            if (mat.BaseMaterial.MaterialInformation != null)
                            {
                                var diffuse = mat.BaseMaterial.MaterialInformation.DiffuseColor;
                                if (diffuse != null && !attribs.TextureIDs.ContainsKey(11 + i))
                                {
                                    attribs.AddMaterial(11 + i, diffuse.Value);
                                }
                            }
                        }
                    }
                }

                // Each built-in slot is passed SmoothingGroup3 through the mesh's SetMaterial
                // overload that takes an effect.
                if (Mesh != null)
                {
                    Mesh.SetMaterial((int)BuiltInEffects.Object, BuiltInEffects.SmoothingGroup3);
                    Mesh.SetMaterial((int)BuiltInEffects.SmoothingGroup1, BuiltInEffects.SmoothingGroup3);
                    Mesh.SetMaterial((int)BuiltInEffects.SmoothingGroup2, BuiltInEffects.SmoothingGroup3);
                    Mesh.SetMaterial((int)BuiltInEffects.SmoothingGroup3, BuiltInEffects.SmoothingGroup3);
                    Mesh.SetMaterial((int)BuiltInEffects.Hilite, BuiltInEffects.SmoothingGroup3);
                    Mesh.SetMaterial((int)BuiltInEffects.Hover, BuiltInEffects.SmoothingGroup3);
                    Mesh.SetMaterial((int)BuiltInEffects.HoverHilite, BuiltInEffects.SmoothingGroup3);
                    Mesh.SetMaterial((int)BuiltInEffects.Plane, BuiltInEffects.SmoothingGroup3);
                }

                // Pre-sized arrays are trimmed to the count written, so 5 Object triangles keep 15
                // of the reserved entries.
                objGeom_Bar.SetSize(objGeomSize);
                if (planegeom_Ar != null)
                    planegeom_Bar.SetSize(planegeomSize);
                if (hovergeom_Ar != null)
                    hovergeom_Bar.SetSize(hovergeomSize);

                // A slot is shown only when it received at least one triangle. Material slots are
                // toggled only for materials with a diffuse texture.
                if (Mesh != null)
                {
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.Object, objGeomSize > 0);
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.SmoothingGroup1, smggeom1_Bar.Size > 0);
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.SmoothingGroup2, smggeom2_Bar.Size > 0);
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.SmoothingGroup3, smggeom3_Bar.Size > 0);
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.Hilite, hilitegeom_Bar.Size > 0);
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.Hover, hovergeom_Bar.Size > 0);
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.HoverHilite, hoverhlgeom_Bar.Size > 0);
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.Plane, planegeom_Bar.Size > 0);
                    if (uniqueToMaterialMap != null)
                    {
                        for (var i = 0; i < materials.Size; ++i)
                        {
                            var mat = materials[i].BaseMaterial;
                            if (mat.MaterialInformation != null && mat.MaterialInformation.DiffuseTexture != null)
                            {
                                var bar = objectGeom_Bar[i];
                                Mesh.SetMaterialVisibility(11 + i, bar.Size > 0);
                            }
                        }
                    }
                }
                if (PolyVertexIndices == null)
                {
                    IwAssert.Throw(IwThrowExceptions.IwThrowNulls);
                }

                // The index sets are rebuilt after ResetIndices: the state slots first, Object
                // after the smoothing groups, and material slots only when the material has a
                // diffuse texture.
                if (Mesh != null)
                {
                    Mesh.ResetIndices();
                    Mesh.AddIndices((int)BuiltInEffects.Hilite, hilitegeom_Bar);
                    Mesh.AddIndices((int)BuiltInEffects.Hover, hovergeom_Bar);
                    Mesh.AddIndices((int)BuiltInEffects.HoverHilite, hoverhlgeom_Bar);
                    Mesh.AddIndices((int)BuiltInEffects.Plane, planegeom_Bar);
                    Mesh.AddIndices((int)BuiltInEffects.SmoothingGroup1, smggeom1_Bar);
                    Mesh.AddIndices((int)BuiltInEffects.SmoothingGroup2, smggeom2_Bar);
                    Mesh.AddIndices((int)BuiltInEffects.SmoothingGroup3, smggeom3_Bar);
                    Mesh.AddIndices((int)BuiltInEffects.Object, objGeom_Bar);
                    if (uniqueToMaterialMap != null)
                    {
                        for (var i = 0; i < materials.Size; ++i)
                        {
                            var bar = objectGeom_Bar[i];
                            var mat = materials[i].BaseMaterial;
                            if (mat.MaterialInformation != null && mat.MaterialInformation.DiffuseTexture != null)
                            {
                                Mesh.AddIndices(11 + i, bar);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same face classification, bucketing and index rebuild as SetAttributesA. It
        /// differs in the effect passed at the mesh SetMaterial step, which is SmoothingGroup2
        /// here. This is the override of the base member.
        /// </summary>
        public override void SetAttributes(GraphicObject go,
                                           object topLevelObj,
                                           IwTArray<MaterialInstance> materials,
                                           AbstractTopologySelection selection,
                                           bool objectIsSelected,
                                           IwTArray<int> hoveredIDs,
                                           bool allHovered,
                                           bool hasBrepConstraint,
                                           bool objectBeingEdited,
                                           HashSet<int> idsToUpdate = null,
                                           IwTArray<int> secondaryIDs = null)
        {
            // Without a mesh there is nothing to classify, and the attributes stay unchanged.
            if (Mesh == null)
                return;

            IwTArray<int> uniqueToMaterialMap = null;
            if (go != null && go.DisplayMaterials && materials != null && materials.Size > 0)
            {
                uniqueToMaterialMap = go.GetUniqueIDToMaterialIndexMap(materials.Size);
            }

            // Determine whether to use smoothing group shading on the shaded mesh, otherwise we always use the default object color.
            VPGAMeshObject meshObj = go as VPGAMeshObject;
            // haveNonZeroSmoothingGroup is set only when some face has a non-zero group. For a
            // non-mesh node it stays false and meshObj is null, and the per-face loop reads
            // meshObj only when the flag is set.
            bool haveNonZeroSmoothingGroup = false;
            if (meshObj != null)
            {
                IwMesh realizedMesh = meshObj.Mesh;
                if (realizedMesh.FaceSmoothingGroups.Size > 0)
                {
                    var expdVal = realizedMesh.FaceSmoothingGroups.DataArray;
                    var count = realizedMesh.FaceSmoothingGroups.Size;
                    for (int i = 0; i < count; ++i)
                    {
                        if (expdVal[i] != 0)
                        {
                            haveNonZeroSmoothingGroup = true;
                            break;
                        }
                    }
                }
            }

            bool someHovered = false;
            if (hoveredIDs != null && hoveredIDs.Size > 0)
            {
                someHovered = true;
            }

            bool someSelected = false;
            if (selection != null)
                someSelected = selection.GetSelectionCount() > 0;

            // triangleCount comes from the mesh's current index count and serves only the
            // table-size assertion.
            var triangleCount = Mesh.GetIndicesCount() / 3;
            int meshIdsize = Mapper.MeshIdToUniqueId.Size;
            int[] MeshIDToUniqueIdAr = null;
            if (meshIdsize > 0)
            {
                MeshIDToUniqueIdAr = Mapper.MeshIdToUniqueId.DataArray;
                if (meshIdsize < triangleCount)
                    IwAssert.Fails();
            }

            // Material display clears the whole-object selected and hovered flags for this call
            // only.
            if (go != null && go.DisplayMaterials)
            {
                allHovered = false;
                objectIsSelected = false;
            }

            var attribs = m_gl.Attribs;
            int[] faceAttributes = attribs.Attributes.DataArray;
            HashSet<int> hoveredMeshIds = null;
            if (someHovered && meshIdsize > 0)
                hoveredMeshIds = Mapper.GetCorrespondingMeshIDsHashSet(hoveredIDs);

            var attributesSize = attribs.Attributes.Size;
            if (attributesSize > 0)
            {
                HashSet<int> selIdHash = null;
                if (selection != null && selection.GetSelectionCount() > 0)
                    selIdHash = selection.GetSelectedIdsHash();

                int[] polyVertexIndexAr = PolyVertexIndices.DataArray;
                int numProcs = Environment.ProcessorCount;
                // Example ranges: 10 triangles on 4 processors give a range size of 2 and five
                // ranges, and 3 triangles on 8 processors have their size raised to the minimum of
                // 1.
                Parallel.ForEach(Partitioner.Create(0, attributesSize, Math.Max(1, attributesSize / numProcs)),
                    (range, loopState) =>
                    {
                        // The memo starts fresh in each range, so results from other threads are
                        // never reused.
                        int lastMeshID = -99;
                        int lastAttribute = (int)BuiltInEffects.Object;
                        for (var i = range.Item1; i < range.Item2; ++i)
                        {
                            if (faceAttributes[i] != int.MaxValue)
                            {
                                // Example: with objectIsSelected true and no hovered IDs, every
                                // visible triangle becomes Plane and the unique-ID lookups below
                                // are skipped.
                                if (objectIsSelected && !someHovered)
                                {
                                    faceAttributes[i] = (int)BuiltInEffects.Plane;
                                }
                                // Needs to require not selected to not draw as hilited when the
                                // object the user just selected is hovered.
                                else if (allHovered && !someSelected)
                                {
                                    faceAttributes[i] = (int)BuiltInEffects.Hover;
                                }
                                else
                                {
                                    var meshID = 0;
                                    if (meshIdsize > 0)
                                    {
                                        meshID = MeshIDToUniqueIdAr[i];
                                        // Triangles 4, 5 and 6 sharing unique ID 12 in one range
                                        // are evaluated once, at 4. Triangles 5 and 6 copy its
                                        // final attribute, including any material, smoothing or
                                        // shrink-wrap change.
                                        if (meshID == lastMeshID)
                                        {
                                            faceAttributes[i] = lastAttribute;
                                            continue;
                                        }
                                    }

                                    lastMeshID = meshID;

                                    // allHovered reaches this point only when something is
                                    // selected, so selected faces show HoverHilite.
                                    if (allHovered)
                                    {
                                        if ((someSelected) && selIdHash != null && selIdHash.Contains(meshID))
                                            faceAttributes[i] = (int)BuiltInEffects.HoverHilite;
                                        else
                                            faceAttributes[i] = (int)BuiltInEffects.Hover;
                                    }
                                    else if (objectIsSelected)
                                    {
                                        faceAttributes[i] = (int)BuiltInEffects.Plane;
                                    }
                                    else if (someSelected && selIdHash != null && selIdHash.Contains(meshID))
                                    {
                                        faceAttributes[i] = (int)BuiltInEffects.Hilite;
                                        if (someHovered && hoveredMeshIds.Contains(i))
                                            faceAttributes[i] = (int)BuiltInEffects.HoverHilite;
                                    }
                                    else if (someSelected && secondaryIDs != null && secondaryIDs.Contains(meshID))
                                        faceAttributes[i] = (int)BuiltInEffects.Hover;
                                    else if (someHovered && hoveredMeshIds.Contains(i))
                                        faceAttributes[i] = (int)BuiltInEffects.Hover;
                                    else
                                        faceAttributes[i] = (int)BuiltInEffects.Object;

                                    // Example: matIndex 0 puts the face in slot 11, the first
                                    // material slot, while a unique ID of 0 or a map value of -1
                                    // keeps Object.
                                    if (uniqueToMaterialMap != null && faceAttributes[i] == (int)BuiltInEffects.Object)
                                    {
                                        if (meshID > 0 && !objectBeingEdited)
                                        {
                                            var matIndex = uniqueToMaterialMap[meshID];
                                            if (matIndex > -1)
                                            {
                                                faceAttributes[i] = 11 + matIndex;
                                            }
                                        }
                                    }

                                    // A face with unique ID 7 uses FaceSmoothingGroups[6]. Group 2
                                    // gives SmoothingGroup2 only if the face is still Object after
                                    // the material step.
                                    if (haveNonZeroSmoothingGroup)
                                    {
                                        var smoothingGroup = meshObj.Mesh.FaceSmoothingGroups[meshID - 1];
                                        if (faceAttributes[i] == (int)BuiltInEffects.Object)
                                        {
                                            if (smoothingGroup == 1)
                                                faceAttributes[i] = (int)BuiltInEffects.SmoothingGroup1;
                                            else if (smoothingGroup == 2)
                                                faceAttributes[i] = (int)BuiltInEffects.SmoothingGroup2;
                                            else if (smoothingGroup >= 3)
                                                faceAttributes[i] = (int)BuiltInEffects.SmoothingGroup3;
                                        }
                                    }

                                    // Shrink-wrap coloring runs after smoothing, so it applies
                                    // only to faces still in Object. For example, MaterialID 303
                                    // gives Plane.
                                    if (OglCommon.ShowShrinkWrapAreas && go is VPGASubDObject)
                                    {
                                        var vpgaSubDObject = (go as VPGASubDObject);
                                        var polyFace = vpgaSubDObject.SubDExec.ControlMesh.IDMappersGetPolyFace(meshID);
                                        if (polyFace != null)
                                        {
                                            if (faceAttributes[i] == (int)BuiltInEffects.Object)
                                            {
                                                if (polyFace.MaterialID % 100 == 1)
                                                    faceAttributes[i] = (int)BuiltInEffects.Hover;
                                                else if (polyFace.MaterialID % 100 == 2)
                                                    faceAttributes[i] = (int)BuiltInEffects.HoverHilite;
                                                else if (polyFace.MaterialID % 100 == 3)
                                                    faceAttributes[i] = (int)BuiltInEffects.Plane;
                                            }
                                        }
                                    }
                                    lastAttribute = faceAttributes[i];
                                }
                            }
                        }
                    }
                );

                // Object's array reserves three entries for every triangle, the most any slot can
                // receive.
                IwTArray<int> objGeom_Bar = new IwTArray<int>(attributesSize * 3, attributesSize * 3);
                int[] objGeomAr = objGeom_Bar.DataArray;
                var smggeom1_Bar = new IwTArray<int>();
                var smggeom2_Bar = new IwTArray<int>();
                var smggeom3_Bar = new IwTArray<int>();
                var hilitegeom_Bar = new IwTArray<int>();
                var hovergeom_Bar = new IwTArray<int>();
                var hoverhlgeom_Bar = new IwTArray<int>();

                int[] hovergeom_Ar = null;
                if (allHovered)
                {
                    hovergeom_Bar.SetSize(attributesSize * 3);
                    hovergeom_Ar = hovergeom_Bar.DataArray;
                }

                var planegeom_Bar = new IwTArray<int>();
                int[] planegeom_Ar = null;
                if (objectIsSelected)
                {
                    planegeom_Bar.SetSize(attributesSize * 3);
                    planegeom_Ar = planegeom_Bar.DataArray;
                }

                IwTArray<IwTArray<int>> objectGeom_Bar = null;
                if (uniqueToMaterialMap != null)
                {
                    objectGeom_Bar = new IwTArray<IwTArray<int>>();
                    for (var i = 0; i < materials.Size; ++i)
                    {
                        objectGeom_Bar.Add(new IwTArray<int>());
                    }
                }

                int objGeomSize = 0;
                int hovergeomSize = 0;
                int planegeomSize = 0;

                // Triangle i contributes PolyVertexIndices entries 3i to 3i+2, so triangle 4 adds
                // entries 12, 13 and 14.
                for (int i = 0; i < attributesSize; ++i)
                {
                    switch (faceAttributes[i])
                    {
                        case (int)BuiltInEffects.Object:
                            objGeomAr[objGeomSize++] = polyVertexIndexAr[i * 3 + 0];
                            objGeomAr[objGeomSize++] = polyVertexIndexAr[i * 3 + 1];
                            objGeomAr[objGeomSize++] = polyVertexIndexAr[i * 3 + 2];
                            break;
                        case (int)BuiltInEffects.SmoothingGroup1:
                            smggeom1_Bar.Add(polyVertexIndexAr[i * 3 + 0]);
                            smggeom1_Bar.Add(polyVertexIndexAr[i * 3 + 1]);
                            smggeom1_Bar.Add(polyVertexIndexAr[i * 3 + 2]);
                            break;
                        case (int)BuiltInEffects.SmoothingGroup2:
                            smggeom2_Bar.Add(polyVertexIndexAr[i * 3 + 0]);
                            smggeom2_Bar.Add(polyVertexIndexAr[i * 3 + 1]);
                            smggeom2_Bar.Add(polyVertexIndexAr[i * 3 + 2]);
                            break;
                        case (int)BuiltInEffects.SmoothingGroup3:
                            smggeom3_Bar.Add(polyVertexIndexAr[i * 3 + 0]);
                            smggeom3_Bar.Add(polyVertexIndexAr[i * 3 + 1]);
                            smggeom3_Bar.Add(polyVertexIndexAr[i * 3 + 2]);
                            break;
                        case (int)BuiltInEffects.Hilite:
                            hilitegeom_Bar.Add(polyVertexIndexAr[i * 3 + 0]);
                            hilitegeom_Bar.Add(polyVertexIndexAr[i * 3 + 1]);
                            hilitegeom_Bar.Add(polyVertexIndexAr[i * 3 + 2]);
                            break;
                        case (int)BuiltInEffects.Hover:
                            if (hovergeom_Ar != null)
                            {
                                hovergeom_Ar[hovergeomSize++] = polyVertexIndexAr[i * 3 + 0];
                                hovergeom_Ar[hovergeomSize++] = polyVertexIndexAr[i * 3 + 1];
                                hovergeom_Ar[hovergeomSize++] = polyVertexIndexAr[i * 3 + 2];
                            }
                            else
                            {
                                hovergeom_Bar.Add(polyVertexIndexAr[i * 3 + 0]);
                                hovergeom_Bar.Add(polyVertexIndexAr[i * 3 + 1]);
                                hovergeom_Bar.Add(polyVertexIndexAr[i * 3 + 2]);
                            }
                            break;
                        case (int)BuiltInEffects.HoverHilite:
                            hoverhlgeom_Bar.Add(polyVertexIndexAr[i * 3 + 0]);
                            hoverhlgeom_Bar.Add(polyVertexIndexAr[i * 3 + 1]);
                            hoverhlgeom_Bar.Add(polyVertexIndexAr[i * 3 + 2]);
                            break;
                        case (int)BuiltInEffects.Plane:
                            if (planegeom_Ar != null)
                            {
                                planegeom_Ar[planegeomSize++] = polyVertexIndexAr[i * 3 + 0];
                                planegeom_Ar[planegeomSize++] = polyVertexIndexAr[i * 3 + 1];
                                planegeom_Ar[planegeomSize++] = polyVertexIndexAr[i * 3 + 2];
                            }
                            else
                            {
                                planegeom_Bar.Add(polyVertexIndexAr[i * 3 + 0]);
                                planegeom_Bar.Add(polyVertexIndexAr[i * 3 + 1]);
                                planegeom_Bar.Add(polyVertexIndexAr[i * 3 + 2]);
                            }
                            break;
                        default:
                            {
                                // Attribute 11 + i feeds objectGeom_Bar[i]; without a material map
                                // such values are dropped.
                                if (uniqueToMaterialMap != null && faceAttributes[i] < int.MaxValue)
                                {
                                    var matIndex = faceAttributes[i] - 11;
                                    var bar = objectGeom_Bar[matIndex];
                                    bar.Add(polyVertexIndexAr[i * 3 + 0]);
                                    bar.Add(polyVertexIndexAr[i * 3 + 1]);
                                    bar.Add(polyVertexIndexAr[i * 3 + 2]);
                                }
                                break;
                            }
                    }
                }

                // Existing texture ID entries are kept, so a slot is added only the first time a
                // material with a diffuse color is seen.
                if (uniqueToMaterialMap != null)
                {
                    for (var i = 0; i < materials.Size; ++i)
                    {
                        if (!attribs.TextureIDs.ContainsKey(11 + i))
                        {
                            var mat = materials[i];
                            if (mat.BaseMaterial.MaterialInformation != null)
                            {
                                var diffuse = mat.BaseMaterial.MaterialInformation.DiffuseColor;
                                if (diffuse != null && !attribs.TextureIDs.ContainsKey(11 + i))
                                {
                                    attribs.AddMaterial(11 + i, diffuse.Value);
                                }
                            }
                        }
                    }
                }

                // Each built-in slot is passed SmoothingGroup2 through the mesh's effect-based
                // SetMaterial overload.
                if (Mesh != null)
                {
                    Mesh.SetMaterial((int)BuiltInEffects.Object, BuiltInEffects.SmoothingGroup2);
                    Mesh.SetMaterial((int)BuiltInEffects.SmoothingGroup1, BuiltInEffects.SmoothingGroup2);
                    Mesh.SetMaterial((int)BuiltInEffects.SmoothingGroup2, BuiltInEffects.SmoothingGroup2);
                    Mesh.SetMaterial((int)BuiltInEffects.SmoothingGroup3, BuiltInEffects.SmoothingGroup2);
                    Mesh.SetMaterial((int)BuiltInEffects.Hilite, BuiltInEffects.SmoothingGroup2);
                    Mesh.SetMaterial((int)BuiltInEffects.Hover, BuiltInEffects.SmoothingGroup2);
                    Mesh.SetMaterial((int)BuiltInEffects.HoverHilite, BuiltInEffects.SmoothingGroup2);
                    Mesh.SetMaterial((int)BuiltInEffects.Plane, BuiltInEffects.SmoothingGroup2);
                }

                // Only the pre-sized arrays need trimming; lists built with Add already have their
                // exact size.
                objGeom_Bar.SetSize(objGeomSize);
                if (planegeom_Ar != null)
                    planegeom_Bar.SetSize(planegeomSize);
                if (hovergeom_Ar != null)
                    hovergeom_Bar.SetSize(hovergeomSize);

                // Visibility follows content: a slot left with no triangles after this update is
                // hidden, and one with triangles is shown.
                if (Mesh != null)
                {
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.Object, objGeomSize > 0);
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.SmoothingGroup1, smggeom1_Bar.Size > 0);
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.SmoothingGroup2, smggeom2_Bar.Size > 0);
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.SmoothingGroup3, smggeom3_Bar.Size > 0);
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.Hilite, hilitegeom_Bar.Size > 0);
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.Hover, hovergeom_Bar.Size > 0);
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.HoverHilite, hoverhlgeom_Bar.Size > 0);
                    Mesh.SetMaterialVisibility((int)BuiltInEffects.Plane, planegeom_Bar.Size > 0);
                    if (uniqueToMaterialMap != null)
                    {
                        for (var i = 0; i < materials.Size; ++i)
                        {
                            var mat = materials[i].BaseMaterial;
                            if (mat.MaterialInformation != null && mat.MaterialInformation.DiffuseTexture != null)
                            {
                                var bar = objectGeom_Bar[i];
                                Mesh.SetMaterialVisibility(11 + i, bar.Size > 0);
                            }
                        }
                    }
                }
                if (PolyVertexIndices == null)
                {
                    IwAssert.Throw(IwThrowExceptions.IwThrowNulls);
                }

                // Index sets are replaced in full on each call, so a triangle appears in at most
                // one slot's set and in none when hidden.
                if (Mesh != null)
                {
                    Mesh.ResetIndices();
                    Mesh.AddIndices((int)BuiltInEffects.Hilite, hilitegeom_Bar);
                    Mesh.AddIndices((int)BuiltInEffects.Hover, hovergeom_Bar);
                    Mesh.AddIndices((int)BuiltInEffects.HoverHilite, hoverhlgeom_Bar);
                    Mesh.AddIndices((int)BuiltInEffects.Plane, planegeom_Bar);
                    Mesh.AddIndices((int)BuiltInEffects.SmoothingGroup1, smggeom1_Bar);
                    Mesh.AddIndices((int)BuiltInEffects.SmoothingGroup2, smggeom2_Bar);
                    Mesh.AddIndices((int)BuiltInEffects.SmoothingGroup3, smggeom3_Bar);
                    // Object comes last among the built-in slots. Material lists follow, and only
                    // those for materials with a diffuse texture are installed.
                    Mesh.AddIndices((int)BuiltInEffects.Object, objGeom_Bar);
                    if (uniqueToMaterialMap != null)
                    {
                        for (var i = 0; i < materials.Size; ++i)
                        {
                            var bar = objectGeom_Bar[i];
                            var mat = materials[i].BaseMaterial;
                            if (mat.MaterialInformation != null && mat.MaterialInformation.DiffuseTexture != null)
                            {
                                Mesh.AddIndices(11 + i, bar);
                            }
                        }
                    }
                }
            }
        }
    }
}
