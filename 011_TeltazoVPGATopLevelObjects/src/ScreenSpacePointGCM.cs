/*
 * Keeps a screen-space point mesh in which each vertex is one drawn point with one shader-flag
 * word. A mapper links each mesh index to the unique id of a source vertex. The constructors build
 * the mesh through MeshFactory, either empty or from another cache's vertex buffer, mapper and
 * indices. The SetAttributes overloads take a sketch, B-rep or poly B-rep together with hover and
 * highlight sets, rewrite the flag of each point that is not hidden, and then set the point size
 * on screen. JoinWith merges two caches while keeping their mirrored halves in order, and
 * BuildTree puts the non-mirrored points into a spatial tree for picking. HideEntities writes
 * int.MaxValue into a flag, and JoinWith and RemoveHighlights treat that value as hidden.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Teltazo.SolidsSharp;
using Teltazo.Imaging;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using System.Threading.Tasks;
using Teltazo.SubCommands;
using Avalonia;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Screen-space point mesh held in a graphics cache.
    /// </summary>
    public class ScreenSpacePointGCM : AbsScreenSpaceMesh
    {
        /// <summary>
        /// The sketch, B-rep and poly B-rep SetAttributes overloads each reset this to false, and
        /// only the sketch overload sets it back to true when a point is selected.
        /// </summary>
        protected bool m_anySelected;
        protected bool m_anyHilightHovered;
        /// <summary>
        /// Reset by the same three overloads, and set true only by the sketch overload when a point
        /// ends up hovered.
        /// </summary>
        protected bool m_anyHovered;
        protected bool m_anyStandAlone;
        /// <summary>
        /// Valence of each poly vertex, filled once by ComputeValences and cleared in Dispose. The
        /// poly B-rep overload reads it to colour vertices whose valence is not 4.
        /// </summary>
        protected Dictionary<IwPolyVertex, int> m_vertexValences;

        /// <summary>
        /// Holds the value of counter just after each constructor increments it, so every instance
        /// records the counter value at the moment it was created.
        /// </summary>
        private int Count { get; set; } = 0;

        /// <summary>
        /// Each point is one vertex of the buffer, so the point count equals the vertex count.
        /// </summary>
        public int NumSpheres => Mesh.VBMesh.GetVertexCount();

        public void SetupMaterials()
        {
        }




        /// <summary>
        /// Builds a cache whose mesh is created from the referenced cache's mesh and that copies
        /// its mapper and index list. The gizmo argument comes from the referenced cache's type,
        /// not from cacheType.
        /// </summary>
        public ScreenSpacePointGCM(ScreenSpacePointGCM referencedCache, IwColor baseColor, GraphicsCacheObjType cacheType)
        : base(baseColor, cacheType, true)
        {
            // Copied first, so ApplyConfiguredSizeInPixelUnits further down uses the same
            // size-setting choice as the referenced cache.
            UseBrepSizeSettings = referencedCache.UseBrepSizeSettings;
            ShaderIBMesh refMesh = referencedCache.Mesh;
            Mesh = MeshFactory.Instance.CreateMesh(this,
                                                   MeshPrimitiveType.MeshVertex,
                                                   refMesh, referencedCache.CacheType == GraphicsCacheObjType.Gizmo);
            // The current mapper is disposed before it is replaced, so only the copied mapper
            // stays live on this instance.
            Mapper.Dispose();
            // The range covers every mesh id of the referenced mapper. For example, a size of 5
            // copies the mappings for ids 0 to 4.
            Mapper = referencedCache.Mapper.Copy(Enumerable.Range(0, referencedCache.Mapper.MeshIdToUniqueId.Size));
            Mesh.IsSelectable = IsSelectable;

            IwTArray<int> ind = refMesh.GetIndices();
            // The indices come from the referenced mesh, so this mesh draws the same points in the
            // same order.
            Mesh.SetIndices(ind);

            Mesh.ShaderFlags.ReSet();
            // The flag array is cleared and then sized to one word per vertex, so the
            // SetAttributes loops and HideEntities can index each point.
            Mesh.ShaderFlags.SetSizeExact(Mesh.VBMesh.Vertices.Size);

            SetupMaterials();
            ApplyConfiguredSizeInPixelUnits();

            // Subset 0 gets the base colour, passed as float RGBA components.
            Mesh.Subsets[0].Color = new ColorVector4f(baseColor.RF, baseColor.GF, baseColor.BF, baseColor.AF);
            Transparency = 0;

            // Both constructors increment counter and then store it in Count.
            counter++;
            Count = counter;
        }



        /// <summary>
        /// Builds an empty point cache. The factory gets no reference mesh, so the vertex buffer
        /// starts empty until vertices are appended and GenerateMesh is called, as JoinWith does.
        /// </summary>
        public ScreenSpacePointGCM(IwColor baseColor, GraphicsCacheObjType cacheType)
        : base(baseColor, cacheType, true)
        {
            CacheType = cacheType;
            bool isGizmoCache = cacheType == GraphicsCacheObjType.Gizmo;

            // The gizmo flag passed to the factory is derived from cacheType, which is Gizmo only
            // for gizmo caches.
            Mesh = MeshFactory.Instance.CreateMesh(this,
                                                   MeshPrimitiveType.MeshVertex,
                                                   null, isGizmoCache);
            Mesh.IsSelectable = IsSelectable;
            ApplyConfiguredSizeInPixelUnits();

            Mesh.Subsets[0].Color = new ColorVector4f(baseColor.RF, baseColor.GF, baseColor.BF, baseColor.AF);
            SetupMaterials();
            Transparency = 0;

            counter++;
            Count = counter;
        }




        /// <summary>
        /// Thin wrapper over the empty-cache constructor.
        /// </summary>
        public static ScreenSpacePointGCM CreateInFactory(IwColor baseColor, GraphicsCacheObjType cacheType)
        {
            return new ScreenSpacePointGCM(baseColor, cacheType);
        }




        /// <summary>
        /// This gets the associated IwPolyVertex ID for a particular mesh face ID.
        /// </summary>
        /// <param name="iMeshFace"></param>
        /// <returns></returns>
        public int GetVertexIDofMeshFace(int iMeshFace)
        {
            // Maps a mesh index to the source vertex unique id it was registered under. This is
            // the reverse of GetCorrespondingMeshIDs, which GetMeshFacesOfPolyVertex uses.
            return Mapper.GetCorrespondingUniqueID(iMeshFace);
        }




        /// <summary>
        /// Rebuilds the spatial picking tree. Any previous tree is disposed first, so the new
        /// SolverCacheBase never shares nodes with the old one.
        /// </summary>
        public void BuildTree(AbsGeometricObject graphObj = null)
        {
            if (CacheTree != null)
            {
                CacheTree.Dispose();
                CacheTree = null;
            }

            CacheTree = new SolverCacheBase(this);

            // With no vertices the method returns after creating the empty cache, leaving its tree
            // unset and m_forceTreeRebuild unchanged.
            if (Mesh.VBMesh.Vertices.Size == 0)
                return;

            IwTArray<IwVector3f> pts = Mesh.VBMesh.Vertices;
            IwExtent3d extnt = new IwExtent3d();
            IwTArray<CacheVertexPrimitive> cachePoints = new IwTArray<CacheVertexPrimitive>();
            for (int i = 0; i < pts.Size; i++)
            {
                // Only points below FirstMirrorId go into the tree, so mirrored copies are never
                // returned by tree queries. Each primitive keeps its mesh index i.
                if (i < FirstMirrorId)
                {
                    var cachePt = new CacheVertexPrimitive(CacheTree, pts[i].GetVector3d(), i);
                    extnt.AddPoint3d(cachePt.Point);
                    cachePoints.Add(cachePt);
                }
            }

            // The root extent is padded by 5% of its diagonal and each point box by 1/100 of that.
            // For example, a diagonal of 10 gives 0.5 of padding on the root and 0.005 on each
            // point.
            double offset = extnt.DiagonalVector.Length() * 0.05;
            extnt.ExpandAbsolute(offset);
            CacheTree.tree = new IwTree<IwAObject>(extnt);

            for (int i = 0; i < cachePoints.Size; i++)
            {
                IwExtent3d extend = new();
                cachePoints[i].CalculateBoundingBox(ref extend);
                extend.ExpandAbsolute(offset / 100);
                // Every point box is inserted into the tree only after the root extent is final,
                // because the tree is constructed from that extent.
                CacheTree.tree.AddToSpatialTree(extend, cachePoints[i]);
            }

            // Clears the flag that UpdateVertexPositions and GenerateMesh set, which marks the
            // tree as current again.
            m_forceTreeRebuild = false;
        }


        /// <summary>
        /// Fills meshFaces with every mesh index mapped to the given control vertex id.
        /// </summary>
        public void GetMeshFacesOfPolyVertex(int iControlVertexID, IwTArray<int> meshFaces)
        {
            // The output is reset first, so entries from a caller's earlier use never reach the
            // result.
            meshFaces.ReSet();
            foreach (int k in Mapper.GetCorrespondingMeshIDs(iControlVertexID))
            {
                meshFaces.Add(k);
            }
        }




        /// <summary>
        /// Computes valences only once per instance. Later calls return at once, even for a
        /// different polyBrep, until Dispose clears the dictionary.
        /// </summary>
        protected void ComputeValences(IwPolyBrep polyBrep)
        {
            if (m_vertexValences != null)
                return;

            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            polyBrep.GetPolyVertices(vertices);

            // The dictionary is given the vertex count as its capacity, and each vertex maps to
            // its own ComputeValence result.
            m_vertexValences = new Dictionary<IwPolyVertex, int>(vertices.Size);
            foreach (IwPolyVertex vertex in vertices)
            {
                m_vertexValences[vertex] = vertex.ComputeValence();
            }
        }




        public override void SetModelViewMatrix(double[] modelView)
        {
            // Without a mesh, the matrix is ignored.
            if (Mesh != null)
                Mesh.SetObjectToWorldTransformDouble(modelView);
        }



        protected override void Dispose(bool disposing)
        {
            // Drops the valence cache before base disposal, so nothing here keeps the poly
            // vertices alive.
            m_vertexValences = null;
            base.Dispose(disposing);
        }




        public override IwTArray<int> GetIndices()
        {
            // Delegates to GetIndicesOgl with this cache.
            return GetIndicesOgl(this);
        }


        public override uint[] GetAttributes()
        {
            // Returns null when there is no mesh or no flags. Otherwise it returns the flag
            // storage that the SetAttributes loops write into.
            if (Mesh != null && Mesh.ShaderFlags.Size > 0) return Mesh.ShaderFlags.DataArray;
            return null;
        }



        public override IwTArray<IwVector3d> GetPoints()
        {
            // Capacity is set to the vertex count up front. Each float vertex is widened into a
            // double-precision vector in buffer order.
            IwTArray<IwVector3d> pointArray = new IwTArray<IwVector3d>(Mesh.VBMesh.GetVertexCount());

            foreach (IwVector3f point in Mesh.VBMesh.Vertices)
            {
                pointArray.Add(new IwVector3d(point));
            }

            return pointArray;
        }



        /// <summary>
        /// Flags the vertex buffer as changed and requests a tree rebuild without regenerating
        /// indices, so it only fits position edits that keep the same point count.
        /// </summary>
        public override void UpdateVertexPositions()
        {
            if (Mesh == null || Mesh.VBMesh == null)
                return;

            Mesh.VBMesh.VerticesHaveChanged = true;
            m_forceTreeRebuild = true;
        }




        public override double ComputePickTolerance(IwVector3d pointOnObject)
        {
            // The tolerance is the platform setting in pixels and does not depend on
            // pointOnObject.
            return Global.PlatformSettings.PickingToleranceInPixels;
        }




        /// <summary>
        /// Rebuilds vertex indices for the given effect. It does nothing when there is no mesh, no
        /// vertex array, or no vertices.
        /// </summary>
        public override void GenerateMesh(BuiltInVulkanEffects effect = BuiltInVulkanEffects.FlatPoint)
        {
            if (Mesh == null || Mesh.VBMesh == null || Mesh.VBMesh.Vertices == null)
                return;

            if (Mesh.VBMesh.Vertices.Size == 0)
                return;

            Mesh.VBMesh.VerticesHaveChanged = true;
            Mesh.MakeVertexIndices(effect);
            // A new index layout means the picking tree is stale, so BuildTree must run again.
            m_forceTreeRebuild = true;
        }




        /// <summary>
        /// Builds a new cache holding this cache's points that are not hidden plus all of the other
        /// cache's points. Each kept point is mapped from its source unique id to its new index k,
        /// with k counting up from 0.
        /// </summary>
        public override AbsScreenSpaceMesh JoinWith(AbsScreenSpaceMesh otherGCM)
        {
            if (otherGCM == null)
            {
                throw new ArgumentNullException("other");
            }

            var other = otherGCM as ScreenSpacePointGCM;
            // The combined cache takes this cache's base colour and the other cache's type.
            ScreenSpacePointGCM combined = new ScreenSpacePointGCM(BaseColor, other.CacheType);
            combined.UseBrepSizeSettings = UseBrepSizeSettings;
            combined.ApplyConfiguredSizeInPixelUnits();

            other.Mapper.GetAllUniqueIds(); //We should do this to make sure that the IDs are settled.

            // Flags of this cache decide which of its points are dropped; the other cache's flags
            // are not consulted.
            uint[] attribs = GetAttributes();

            IwTArray<IwVector3f> verts = new IwTArray<IwVector3f>();
            IwTArray<UInt32> newAttribVector = new IwTArray<UInt32>();

            int k = 0;
            // A FirstMirrorId below 99999999 on the other cache selects the mirrored layout. In
            // that layout each vertex array is read as a first half of points followed by a second
            // half of mirrored copies.
            if (otherGCM.FirstMirrorId < 99999999)
            {
                // Half of this cache's vertex count, using integer division. For example, 6
                // vertices give 3 points in the first half.
                int combinedNumPoints = this.Mesh.VBMesh.Vertices.Size / 2;

                for (int i = 0; i < combinedNumPoints; i++)
                {
                    // Points carrying the hidden sentinel are left out, and their flags go with
                    // them.
                    if (attribs[i] != int.MaxValue)
                    {
                        verts.Add(Mesh.VBMesh.Vertices[i]);

                        int vertexID = GetVertexIDofMeshFace(i);
                        combined.Mapper.AddMapping(vertexID, k++);

                        newAttribVector.Add(attribs[i]);
                    }
                }

                int otherNumPoints = otherGCM.Mesh.VBMesh.Vertices.Size / 2;
                for (int i = 0; i < otherNumPoints; i++)
                {
                    // All of the other cache's first-half points are kept, and each gets flag 0.
                    verts.Add(otherGCM.Mesh.VBMesh.Vertices[i]);

                    int vertexID = other.GetVertexIDofMeshFace(i);
                    combined.Mapper.AddMapping(vertexID, k++);

                    newAttribVector.Add(0);
                }

                // Records how many first-half points were written from both caches before any
                // mirrored points are added.
                int firstMirrorSplit = k;
                // Second pass: this cache's mirrored half goes after both first halves, so every
                // mirrored point in the result lies at or beyond firstMirrorSplit.
                for (int i = combinedNumPoints; i < Mesh.VBMesh.Vertices.Size; i++)
                {
                    if (attribs[i] != int.MaxValue)
                    {
                        verts.Add(Mesh.VBMesh.Vertices[i]);

                        int vertexID = GetVertexIDofMeshFace(i);
                        combined.Mapper.AddMapping(vertexID, k++);

                        newAttribVector.Add(attribs[i]);
                    }
                }

                // The other cache's mirrored half comes last. Worked example: 6 points here (3 and
                // 3) with one hidden in the first half, and 4 on the other cache (2 and 2), give 2
                // + 2 = 4 as the split and 4 + 3 + 2 = 9 points in total.
                for (int i = otherNumPoints; i < otherGCM.Mesh.VBMesh.Vertices.Size; i++)
                {
                    verts.Add(otherGCM.Mesh.VBMesh.Vertices[i]);

                    int vertexID = other.GetVertexIDofMeshFace(i);
                    combined.Mapper.AddMapping(vertexID, k++);

                    newAttribVector.Add(0);
                }

                // Any vertices already in the combined mesh are cleared, so its buffer holds only
                // the points gathered above.
                combined.Mesh.VBMesh.Vertices.ReSet();
                combined.Mesh.VBMesh.Vertices.Append(verts);

                // Indices are generated before FirstMirrorId is assigned on the next line.
                combined.GenerateMesh(BuiltInVulkanEffects.FlatPoint);
                // The combined mirror boundary is the number of points written from the two first
                // halves.
                combined.FirstMirrorId = firstMirrorSplit;
            }
            else
            {
                // With no mirror split, all of this cache's visible points come first, followed by
                // all of the other cache's points.
                for (int i = 0; i < Mesh.VBMesh.Vertices.Size; i++)
                {
                    if (attribs[i] != int.MaxValue)
                    {
                        verts.Add(Mesh.VBMesh.Vertices[i]);

                        int vertexID = GetVertexIDofMeshFace(i);
                        combined.Mapper.AddMapping(vertexID, k++);

                        newAttribVector.Add(attribs[i]);
                    }
                }

                for (int i = 0; i < otherGCM.Mesh.VBMesh.Vertices.Size; i++)
                {
                    verts.Add(otherGCM.Mesh.VBMesh.Vertices[i]);

                    int vertexID = other.GetVertexIDofMeshFace(i);
                    combined.Mapper.AddMapping(vertexID, k++);

                    newAttribVector.Add(0);
                }

                combined.Mesh.VBMesh.Vertices.ReSet();
                combined.Mesh.VBMesh.Vertices.Append(verts);

                combined.GenerateMesh(BuiltInVulkanEffects.FlatPoint);
            }

            // The collected flags are written into the combined mesh.
            combined.Mesh.ShaderFlags.Clear();
            // newAttribVector was filled in step with verts, so flag j belongs to vertex j of the
            // combined mesh.
            combined.Mesh.ShaderFlags.Append(newAttribVector);
            // Sizes the array exactly to the number of flags just appended.
            combined.Mesh.ShaderFlags.SetSizeExact(combined.Mesh.ShaderFlags.Size);
            return combined;
        }






        /// <summary>
        /// This version of the attribute is used for objects like profiles and 2D PolyBrep constraints.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="baseColor"></param>
        public void SetAttributes(AbsGeometricObject node, IwColor baseColor, bool objectSelected, bool objectHovered)
        {
            // Gives every point that is not hidden the same flag, built from the object's hover
            // and selection state. A node that cannot be selected is passed in the
            // reference-geometry slot of MakeFlags.
            if (Mesh == null)
                return;

            uint[] attribs = Mesh.ShaderFlags.DataArray;
            for (int i = 0; i < Mesh.ShaderFlags.Size; i++)
            {
                if (!PrimitiveFlags.IsHidden(attribs[i]))
                {
                    uint newFlag = PrimitiveFlags.MakeFlags(objectHovered, objectSelected, 0, false, !node.IsNodeSelectable, false, false, 0);
                    // Only a changed word sets ShaderFlagsModified, so calling this again with the
                    // same state leaves the mesh unmarked.
                    if (attribs[i] != newFlag)
                    {
                        attribs[i] = newFlag;
                        Mesh.ShaderFlagsModified = true;
                    }
                }
            }

            BaseColor = baseColor;
            SizeInPixelUnits = GetConfiguredSizeInPixelUnits();

            // A hovered object is drawn at twice the configured size. For example, a size of 6
            // becomes 12 pixels.
            Mesh.SetScreenSizeInPixels(SizeInPixelUnits * (objectHovered ? 2 : 1));
        }

        /// <summary>
        /// This version of the attribute is used for sketch vertices and sketch sections.
        /// </summary>
        public void SetAttributes(VPGASketchObject sketchObj, IwSketch sketch, IwPolyBrep sketchSection, HashSet<int> highlightedVerticesIDs, HashSet<int> hoveredVertices, bool allSelected, bool allHovered, bool objectBeingEdited)
        {
            sketchObj.GetHoverHighlightHoverAndHilight(out _, out _, out _,
                                                       out _, out _, out _,
                                                       out double normalSize, out _, out _);

            if (Mesh == null)
                return;

            // Summary flags are cleared before the loop, so they describe only this pass.
            m_anyHovered = false;
            m_anySelected = false;
            m_anyHilightHovered = false;

            uint[] attribs = Mesh.ShaderFlags.DataArray;
            for (int i = 0; i < Mesh.ShaderFlags.Size; i++)
            {
                if (!PrimitiveFlags.IsHidden(attribs[i]))
                {
                    bool isEndVertex = false;
                    bool isCornerVertex = false;
                    bool isHidden = false;
                    bool isRefGeometryOrGizmo = false;
                    bool isSelected = false;
                    bool isHovered = false;
                    byte gBufferFlag = 0;
                    byte materialType = 0;
                    bool isMirrorPoint = false;
                    bool isGizmo = false;
                    int vertID = 0;
                    // Without a section, mesh indices are mapped to sketch vertex ids. With a
                    // section, they go through the section's poly-vertex mapper, and the end and
                    // corner tests are skipped.
                    if (sketchSection == null)
                    {
                        int sketchVertexID = GetVertexIDofMeshFace(i);
                        IwSketchVertex skVert = sketch.GetVertexFromID(sketchVertexID);
                        // A point whose source vertex cannot be found is skipped, and its old flag
                        // stays as it was.
                        if (skVert == null)
                            continue;

                        if (!skVert.IsVisible)
                            isHidden = true;

                        vertID = skVert.UniqueId;

                        // A vertex with exactly one edge, where that edge has more than one
                        // vertex, counts as an end. A vertex with more than two edges counts as a
                        // corner. Two edges give neither.
                        int numEdges = skVert.Edges.Size;
                        if (numEdges == 1)
                        {
                            if (skVert.Edges.FirstElement.Vertices.Size > 1)
                                isEndVertex = true;
                        }
                        else if (numEdges > 2)
                        {
                            isCornerVertex = true;
                        }
                    }
                    else
                    {
                        int polyVertID = GetVertexIDofMeshFace(i);
                        IwPolyVertex plyVert = sketchSection.IDMappersGetPolyVertex(polyVertID);
                        if (plyVert == null)
                            continue;

                        vertID = plyVert.UniqueId;
                    }

                    // Precedence runs from all-hovered, to all-selected, to per-vertex hover, to
                    // highlight, to end and corner shading. When both all-hovered and all-selected
                    // are set, the point is marked selected only.
                    if (allHovered)
                    {
                        if (allSelected)
                        {
                            m_anySelected = true;
                            isSelected = true;
                        }
                        else
                        {
                            m_anyHovered = true;
                            isHovered = true;
                        }
                    }
                    else if (allSelected)
                    {
                        m_anySelected = true;
                        isSelected = true;
                    }
                    else if (hoveredVertices != null && hoveredVertices.Contains(vertID))
                    {
                        m_anyHovered = true;

                        isHovered = true;
                        gBufferFlag = 7;
                    }
                    else if (highlightedVerticesIDs != null && highlightedVerticesIDs.Contains(vertID))
                    {
                        m_anySelected = true;
                        gBufferFlag = (byte)GBufferFlagConstants.highlightedComponent;
                        isSelected = true;
                    }
                    else if (isEndVertex)
                    {
                        materialType = (byte)materialShadingPreset.specificDefaultColorCoded;
                    }
                    else if (isCornerVertex)
                    {
                        materialType = (byte)materialShadingPreset.brepDiagnostic;
                    }

                    {
                        uint mask = Convert.ToUInt32(PrimitiveFlags.MakeFlags(isHovered, isSelected, materialType, isHidden, isRefGeometryOrGizmo, isMirrorPoint, isGizmo, gBufferFlag));
                        // The flag is written, and the mesh marked modified, only when the new
                        // value differs.
                        if (mask != attribs[i])
                        {
                            Mesh.ShaderFlagsModified = true;
                            attribs[i] = mask;
                        }
                    }
                }
            }

            // Reapplies the configured size and pushes it to the mesh. Unlike the generic
            // overload, hover does not enlarge the points here.
            ApplyConfiguredSizeInPixelUnits();
            float sizeInPixelUnitsMog = (float)(this.SizeInPixelUnits);
            Mesh.SetScreenSizeInPixels(sizeInPixelUnitsMog);
        }




        /// <summary>
        /// This version of the attribute for a BRep editing.
        /// </summary>
        public void SetAttributes(IwBrep brep, HashSet<int> highlightedVerticesIDs, HashSet<int> hoveredVertices, bool allSelected, bool allHovered, bool objectBeingEdited, bool showColors)
        {
            // B-rep overload: refreshes the topology materials and then rebuilds each visible
            // point's flag from B-rep vertex membership in the hover and highlight sets.
            if (Mesh == null)
                return;

            TopologyViewportMaterials.Update(this);
            m_anyHovered = false;
            m_anySelected = false;

            uint[] attribs = Mesh.ShaderFlags.DataArray;
            for (int i = 0; i < Mesh.ShaderFlags.Size; i++)
            {
                if (!PrimitiveFlags.IsHidden(attribs[i]))
                {
                    bool isHovered = false;
                    bool isSelected = false;

                    bool hidden = false;
                    bool refGeo = false;

                    byte shdPreset = 0;

                    byte gBufferFlag = 0;

                    bool isMirrorVertex = false;
                    bool isGizmo = false;

                    // When brep is null, every visible point gets the flag built from all-false
                    // inputs.
                    if (brep != null)
                    {
                        // The mapper gives the B-rep vertex id for this mesh index. A vertex that
                        // cannot be found is skipped and keeps its flag.
                        int meshIndex = GetVertexIDofMeshFace(i);

                        IwVertex v = brep.GetVertexFromID(meshIndex);
                        if (v == null)
                            continue;

                        // When both all-hovered and all-selected are set, this overload marks the
                        // point both hovered and selected, unlike the sketch overload.
                        if (allHovered)
                        {
                            if (allSelected)
                            {
                                isHovered = true;
                                isSelected = true;
                            }
                            else
                            {
                                isHovered = true;
                            }
                        }
                        else if (allSelected)
                        {
                            isSelected = true;
                        }
                        else if (hoveredVertices != null && hoveredVertices.Contains(v.UniqueId))
                        {
                            gBufferFlag = (byte)GBufferFlagConstants.customColor;
                            isHovered = true;
                        }
                        else if (highlightedVerticesIDs != null && highlightedVerticesIDs.Contains(v.UniqueId))
                        {
                            isSelected = true;
                            gBufferFlag = (byte)GBufferFlagConstants.highlightedComponent;
                        }

                    }
                    {
                        uint mask = Convert.ToUInt32(PrimitiveFlags.MakeFlags(isHovered, isSelected, shdPreset, hidden, refGeo, isMirrorVertex, isGizmo, gBufferFlag));
                        if (mask != attribs[i])
                        {
                            Mesh.ShaderFlagsModified = true;
                            attribs[i] = mask;
                        }
                    }
                }
            }

            // Point size is taken from the configured setting with no hover scaling.
            SizeInPixelUnits = GetConfiguredSizeInPixelUnits();

            float sizeInPixelUnitsMog = (float)(this.SizeInPixelUnits);
            Mesh.SetScreenSizeInPixels(sizeInPixelUnitsMog);
        }



        /// <summary>
        /// This version of the attribute is used for base cage meshes in SubD modeling.
        /// </summary>
        /// <param name="polyBrep"></param>
        /// <param name="highlightedVerticesIDs"></param>
        /// <param name="hasBrepConstraint"></param>
        public void SetAttributes(IwPolyBrep polyBrep, HashSet<int> highlightedVerticesIDs, HashSet<int> hoveredVertices, bool hasBrepConstraint, bool allSelected,
        bool allHovered, bool objectBeingEdited, bool showColors)
        {
            // Poly B-rep overload: rebuilds visible point flags in parallel, then lets
            // soft-selection weights overwrite them, then updates the point size.
            if (Mesh == null)
                return;

            TopologyViewportMaterials.Update(this);

            // A non-empty hover or highlight set forces editing mode, which turns on valence
            // computation and the per-vertex colouring branch.
            if (hoveredVertices != null && hoveredVertices.Count > 0)
            {
                objectBeingEdited = true;
            }

            if (highlightedVerticesIDs != null && highlightedVerticesIDs.Count > 0)
            {
                objectBeingEdited = true;
            }

            VPGASubDObject obj = Global.CurrentEditingObject as VPGASubDObject;
            // Retopology mode is read from the current editing object only when that object is a
            // SubD object, and is false otherwise.
            bool retopologizing = false;
            if (obj != null)
            {
                retopologizing = obj.inRefMeshMode;
            }

            m_anyHovered = false;
            m_anySelected = false;

            // Valences are filled only in editing mode. The editing branch that reads
            // m_vertexValences runs only under that same condition.
            if (objectBeingEdited)
                ComputeValences(polyBrep);

            int attrsSize = Mesh.ShaderFlags.Size;
            // With no flags the method returns before the soft-selection colouring and the size
            // update.
            if (attrsSize == 0)
                return; // Nothing to update

            uint[] attribs = Mesh.ShaderFlags.DataArray; // Direct array access

            int numCores = Environment.ProcessorCount;
            // Index ranges are split into chunks of at least one flag. For example, 1000 flags on
            // 8 cores give chunks of 125. Each index is written by exactly one range, and the
            // shared ShaderFlagsModified is only ever set to true.
            Parallel.ForEach(Partitioner.Create(0, attrsSize, Math.Max(1, attrsSize / numCores)), (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    if (!PrimitiveFlags.IsHidden(attribs[i])) // Hidden objects don't need updates
                    {
                        // The mesh index is mapped to the poly vertex through the mapper and the
                        // poly B-rep. A vertex that cannot be found is skipped with its flag
                        // untouched.
                        IwPolyVertex vertex = polyBrep.IDMappersGetPolyVertex(GetVertexIDofMeshFace(i));
                        if (vertex == null)
                            continue;

                        bool hidden = false;
                        bool refG = false;
                        bool isHovered = false;
                        bool isSelected = false;

                        byte pres = 0;
                        byte gBufferFlag = 0;

                        bool isMirrorPoint = false;
                        bool isGizmo = false;

                        if (!vertex.IsVisible)
                            hidden = true;

                        // Object-wide hover and selection set the base state. The editing branch
                        // below can still add hover, selection or a preset on top.
                        if (allHovered)
                        {
                            if (allSelected)
                            {
                                isHovered = true;
                                isSelected = true;
                                gBufferFlag = (byte)GBufferFlagConstants.defaultColor;
                            }
                            else
                            {
                                isHovered = true;
                                gBufferFlag = (byte)GBufferFlagConstants.defaultColor;
                            }
                        }
                        else if (allSelected)
                        {
                            isSelected = true;
                            gBufferFlag = (byte)GBufferFlagConstants.defaultColor;
                        }

                        if (objectBeingEdited)
                        {
                            // The green preset for reference-constrained vertices is set first.
                            // Any later branch that assigns a preset replaces it.
                            if (showColors && vertex.IsConstrainedToReference && objectBeingEdited)
                            {
                                pres = (byte)materialShadingPreset.unselectableColorCoded; //Green.
                            }

                            double creaseLen = 0;
                            bool isCrease = vertex.IsSubDCrease(out creaseLen);

                            // The per-vertex preset cases are tried in order: hover (adding
                            // selection when also highlighted), then highlight, symmetry plane,
                            // B-rep constraint, reference constraint during retopology, crease,
                            // and finally valence other than 4.
                            if (hoveredVertices != null && hoveredVertices.Contains(vertex.UniqueId))
                            {
                                isHovered = true;
                                gBufferFlag = (byte)GBufferFlagConstants.customColor;
                                if (highlightedVerticesIDs != null && highlightedVerticesIDs.Contains(vertex.UniqueId))
                                {
                                    isSelected = true;
                                    gBufferFlag = (byte)GBufferFlagConstants.customColor;
                                }
                            }
                            else if (highlightedVerticesIDs != null && highlightedVerticesIDs.Contains(vertex.UniqueId))
                            {
                                isSelected = true;
                                gBufferFlag = (byte)GBufferFlagConstants.highlightedComponent;
                            }
                            else if (showColors && vertex.IsOnAnySymmetryPlane)
                            {
                                pres = (byte)materialShadingPreset.symmetryBrep; //Magenta, variable intensity.
                            }
                            else if (showColors && hasBrepConstraint && vertex.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) != null)
                            {
                                BrepConstraintAttribute a = vertex.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) as BrepConstraintAttribute;

                                // The constraint kind is chosen by which id is positive: a point
                                // id first, then a curve id, and otherwise a surface.
                                if (a.PointVertexID > 0)
                                {
                                    pres = (byte)materialShadingPreset.brepPointColorCoded;
                                    gBufferFlag = (byte)GBufferFlagConstants.customColor;
                                }
                                else if (a.CurveEdgeID > 0)
                                {
                                    pres = (byte)materialShadingPreset.brepCurveColorCoded;
                                    gBufferFlag = (byte)GBufferFlagConstants.customColor;
                                }
                                else
                                {
                                    pres = (byte)materialShadingPreset.brepSurfaceColorCoded;
                                    gBufferFlag = (byte)GBufferFlagConstants.customColor;
                                }
                            }
                            else if (showColors && vertex.IsConstrainedToReference && retopologizing)
                            {
                                pres = (byte)materialShadingPreset.unselectableColorCoded; //Green
                                gBufferFlag = (byte)GBufferFlagConstants.highlightedComponent;
                                // During retopology, a constrained vertex whose valence is not 4
                                // gets the invalid-valence preset instead of green.
                                if (m_vertexValences.ContainsKey(vertex) && m_vertexValences[vertex] != 4)
                                {
                                    pres = (byte)materialShadingPreset.indalidValenceColorCoded;
                                }
                            }
                            else if (showColors && isCrease)
                            {
                                pres = (byte)materialShadingPreset.sketchDiagnostic;
                            }
                            else if (showColors && m_vertexValences.ContainsKey(vertex) && m_vertexValences[vertex] != 4)
                            {
                                pres = (byte)materialShadingPreset.brepDiagnostic; //Red
                            }
                        }

                        uint newFlag = PrimitiveFlags.MakeFlags(isHovered, isSelected, pres, hidden, refG, isMirrorPoint, isGizmo, gBufferFlag);
                        if (newFlag != attribs[i])
                        {
                            Mesh.ShaderFlagsModified = true;
                            attribs[i] = newFlag;
                        }
                    }
                }
            });
            // Runs after the parallel loop, so soft-selection weights overwrite the flags that
            // were just computed.
            ColorWeightedVertices();

            SizeInPixelUnits = GetConfiguredSizeInPixelUnits();
            float sizeInPixelUnitsMog = (float)(this.SizeInPixelUnits);
            Mesh.SetScreenSizeInPixels(sizeInPixelUnitsMog);
        }






        /// <summary>
        /// When soft selection is enabled, calls Mesh.OverrideColor(0, true) and gives every mesh
        /// index of each weighted vertex a selected flag from one of six presets, chosen by weight
        /// band.
        /// </summary>
        private void ColorWeightedVertices()
        {
            uint scOpts = PrimitiveFlags.MakeFlags(false, true, (byte)materialShadingPreset.SpecularMessage1, false, false, false, false, 7);
            uint s1Opts = PrimitiveFlags.MakeFlags(false, true, (byte)materialShadingPreset.SpecularMessage0, false, false, false, false, 7);
            uint s2Opts = PrimitiveFlags.MakeFlags(false, true, (byte)materialShadingPreset.onlyLight, false, false, false, false, 7);
            uint s3Opts = PrimitiveFlags.MakeFlags(false, true, (byte)materialShadingPreset.lightBlue, false, false, false, false, 7);
            uint s4Opts = PrimitiveFlags.MakeFlags(false, true, (byte)materialShadingPreset.lightBlue1, false, false, false, false, 7);
            uint s5Opts = PrimitiveFlags.MakeFlags(false, true, (byte)materialShadingPreset.lightBlue2, false, false, false, false, 7);

            // Without a selection mode, or with soft selection off, no flags are changed.
            VPGASubObjectSelectionCmdMode selMode = Global.GetSelectionCmdMode();
            if (selMode != null && selMode.SoftSelectionEnabled)
            {
                Mesh.OverrideColor(0, true);

                VPGASubDObject obj = Global.CurrentEditingObject as VPGASubDObject;
                if (obj == null)
                    return;

                IwTArray<WeightedPolyVertex> weightedVertices = obj.AbsExecutive.CurrentSelection.GetWeightedPolyVertices();
                IwTArray<int> wVertMeshFaceIDs = null;

                int n;
                foreach (WeightedPolyVertex wVert in weightedVertices)
                {
                    wVertMeshFaceIDs = Mapper.GetCorrespondingMeshIDs(wVert.Vertex.UniqueId);
                    n = wVertMeshFaceIDs.Size;
                    for (int i = 0; i < n; i++)
                    {
                        // Bands are tested from the top with strict comparisons. For example, a
                        // weight of 0.5 gets the onlyLight preset, and exactly 0.8 falls into the
                        // 0.6 band.
                        if (wVert.Weight > 0.8)
                        {
                            Mesh.ShaderFlags[wVertMeshFaceIDs[i]] = scOpts;
                        }
                        else if (wVert.Weight > 0.6)
                        {
                            Mesh.ShaderFlags[wVertMeshFaceIDs[i]] = s1Opts;
                        }
                        else if (wVert.Weight > 0.4)
                        {
                            Mesh.ShaderFlags[wVertMeshFaceIDs[i]] = s2Opts;
                        }
                        else if (wVert.Weight > 0.2)
                        {
                            Mesh.ShaderFlags[wVertMeshFaceIDs[i]] = s3Opts;
                        }
                        else if (wVert.Weight > 0.1)
                        {
                            Mesh.ShaderFlags[wVertMeshFaceIDs[i]] = s4Opts;
                        }
                        else
                        {
                            Mesh.ShaderFlags[wVertMeshFaceIDs[i]] = s5Opts;
                        }
                    }
                }
            }
        }





        /// <summary>
        /// Convert HSV to RGB.
        /// </summary>
        /// <param name="h">The hue in degrees.</param>
        /// <param name="s">The saturation between 0 and 1.</param>
        /// <param name="v">The value between 0 and 1.</param>
        /// <returns>The color as an RGB IwVector3f.</returns>
        IwVector3f HSVtoRGB(float h, float s, float v)
        {
            // Inputs are clamped first: hue to 0–360, and saturation and value to 0–1.
            h = (float)Math.Max(0, Math.Min(360, h)); // Clamp hue between 0 and 360
            s = (float)Math.Max(0, Math.Min(1, s));   // Clamp saturation between 0 and 1
            v = (float)Math.Max(0, Math.Min(1, v));   // Clamp value between 0 and 1

            if (s == 1e-12)
            {
                return new IwVector3f(v, v, v);
            }

            // Worked example: h = 90, s = 1, v = 1 gives h = 1.5, i = 1, f = 0.5, p = 0, q = 0.5
            // and t = 0.5. Case 1 then returns (0.5, 1, 0).
            h /= 60; // Convert hue to range [0, 6)
            int i = (int)Math.Floor(h);
            float f = h - i; // Fractional part of hue

            // p, q and t are the three channel levels used in each 60-degree sector: the lowest,
            // the falling one and the rising one.
            float p = v * (1 - s); // Compute full color or no color
            float q = v * (1 - s * f); // Decreasing color intensity
            float t = v * (1 - s * (1 - f)); // Increasing color intensity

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







        public override void HideEntities(IwTArray<int> entitiesToHide)
        {
            // The hidden sentinel, which JoinWith and RemoveHighlights test for.
            uint flags = int.MaxValue;

            // Nothing is written when the flag array is empty. Otherwise each listed mesh index
            // gets the sentinel, and the mesh is marked modified once.
            if (Mesh.ShaderFlags.Size > 0)
            {
                foreach (int v in entitiesToHide)
                {
                    Mesh.ShaderFlags[v] = flags;
                }

                Mesh.ShaderFlagsModified = true;
            }
        }

        /// <summary>
        /// Resets flags to 0. Hidden points keep their sentinel unless removeHiddenAlso is set, in
        /// which case every flag is cleared.
        /// </summary>
        public override void RemoveHighlights(bool removeHiddenAlso)
        {
            for (int i = 0; i < Mesh.ShaderFlags.Size; i++)
            {
                if (Mesh.ShaderFlags[i] != int.MaxValue || removeHiddenAlso)
                {
                    Mesh.ShaderFlags[i] = 0;
                }
            }
            // The mesh is marked modified even when no flag actually changed.
            Mesh.ShaderFlagsModified = true;
        }
    }
}
