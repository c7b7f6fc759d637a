/*
 * Keeps screen-space line geometry for edges. Each consecutive pair of vertices in the mesh vertex
 * buffer is one segment, and the segment index (vertex index / 2) keys both a per-segment shader
 * flag word and, through Mapper, a control id. The constructors choose a pixel thickness from the
 * cache type and create the edge mesh. Geometry is appended by the Add methods or directly,
 * GenerateMesh then builds indices and marks the pick tree stale, and BuildTree rebuilds that tree
 * from the visible, unmirrored segments. The SetAttributes overloads recompute flag words from
 * selection, hover, highlight sets and the source sketch, brep or polybrep, while HideEntities,
 * RemoveHighlights and JoinWith edit or merge the flags and mappings directly.
 */
using System;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Mesh;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.VPGATopLevelObjects
{
    public class ScreenSpaceEdgeGCM : AbsScreenSpaceMesh
    {
        /// <summary>
        /// Flag word that marks a segment as hidden. BuildTree, JoinWith and RemoveHighlights
        /// compare the whole word against it, so any other value counts as visible there; the
        /// SetAttributes overloads test with PrimitiveFlags.IsHidden instead.
        /// </summary>
        private const uint HiddenEdgeFlag = 0x7fffffff;
        /// <summary>
        /// Attribute class id looked up on poly edges by the polybrep SetAttributes overload to
        /// find a BrepConstraintAttribute.
        /// </summary>
        private const int BrepConstraintAttributeClassId = 325;

        /// <summary>
        /// Shared by every instance: each constructor increments it once, so it holds the number of
        /// caches built so far.
        /// </summary>
        private static int sseCounter = 0;
        public bool IsSilhouetteCurve { get; set; }

        /// <summary>
        /// Creation sequence number, copied from sseCounter as the last step of construction, so
        /// the first cache built gets 1.
        /// </summary>
        private int Count { get; set; }

        /// <summary>
        /// Per-segment edge classification, indexed like the flag words. The brep SetAttributes
        /// overload reads an entry only when the array is long enough and otherwise treats the
        /// segment as Wire.
        /// </summary>
        public IwTArray<IwEdgeType> EdgeTypes { get; protected set; }
        /// <summary>
        /// Segment count that JoinWith uses as the upper loop bound when copying mappings and
        /// flags.
        /// </summary>
        public int NumCylinders { get; protected set; }

        #region Constructors
        /// <summary> Creates a shallow copy of referencedCache. The raw mesh data is not copied.</summary>
        public ScreenSpaceEdgeGCM(ScreenSpaceEdgeGCM referencedCache, IwColor baseColor
          , GraphicsCacheObjType cacheType = GraphicsCacheObjType.Unknown, bool shadingEnabled = true)
            : this(baseColor, cacheType, shadingEnabled)
        {
            // Runs after the chained constructor has already set thickness, material slot and an
            // empty edge mesh. This body replaces the mesh, mapper and flags with ones built from
            // referencedCache.
            this.UseBrepSizeSettings = referencedCache.UseBrepSizeSettings;
            IsSilhouetteCurve = referencedCache.IsSilhouetteCurve;
            ShaderIBMesh oMesh = referencedCache.Mesh;

            // The gizmo choice follows referencedCache's cache type, not the cacheType argument
            // given to this constructor.
            Mesh = MeshFactory.Instance.CreateMesh(this, MeshPrimitiveType.MeshEdge, oMesh
              , referencedCache.CacheType == GraphicsCacheObjType.Gizmo);

            // The mapper made by the chained constructor is disposed before the copy takes its
            // place. The copy covers every mesh id from 0 up to the referenced mapper's size.
            Mapper.Dispose();
            Mapper = referencedCache.Mapper.Copy(Enumerable.Range(0, referencedCache.Mapper.MeshIdToUniqueId.Size));
            // Indices are read from the source mesh and applied to the new one, so the segment
            // order matches referencedCache.
            IwTArray<int> newIndices = oMesh.GetIndices();
            Mesh.IsSelectable = IsSelectable;
            Mesh.SetIndices(newIndices);
            Mesh.ShaderFlags.ReSet();
            // The flag words start over at one word per vertex pair: 10 vertices give 5 words,
            // which keeps the segment index equal to the flag index.
            Mesh.ShaderFlags.SetSizeExact(Mesh.VBMesh.Vertices.Size / 2);
            // Thickness is applied again because UseBrepSizeSettings, copied above, can change the
            // configured size.
            ApplyConfiguredSizeInPixelUnits();
            Transparency = 0;
            sseCounter++;
            Count = sseCounter;
        }

        /// <summary>
        /// The base always receives true for shading; the shadingEnabled argument is not passed on
        /// here.
        /// </summary>
        public ScreenSpaceEdgeGCM(IwColor baseColor, GraphicsCacheObjType cacheType = GraphicsCacheObjType.Unknown,
          bool shadingEnabled = true)
          : base(baseColor, cacheType, true)
        {
            // Gizmos and sketch edges each have their own thickness setting, and every other cache
            // type uses the general edge thickness.
            if (cacheType == GraphicsCacheObjType.Gizmo)
            {
                this.SizeInPixelUnits = Global.PlatformSettings.GizmoThickness;
            }
            else if (cacheType == GraphicsCacheObjType.SketchEdges)
            {
                SizeInPixelUnits = Global.PlatformSettings.SketchEdgeThicknessPixels;
            }
            else
            {
                SizeInPixelUnits = Global.PlatformSettings.EdgeThicknessPixels;
            }
            EdgeTypes = new IwTArray<IwEdgeType>();

            // One material slot, matching the single subset whose colour is set below and whose
            // width and material the SetAttributes overloads write at index 0.
            Materials.SetSize(1);

            bool makeGizmo = cacheType == GraphicsCacheObjType.Gizmo;
            Mesh = MeshFactory.Instance.CreateMesh(this, MeshPrimitiveType.MeshEdge, null, makeGizmo);
            Mesh.IsSelectable = IsSelectable;
            // Called only after Mesh exists, since applying the thickness acts on the mesh.
            this.ApplyConfiguredSizeInPixelUnits();
            // Subset 0 takes the base colour as float components, alpha included.
            Mesh.Subsets[0].Color = new ColorVector4f(baseColor.RF, baseColor.GF, baseColor.BF, baseColor.AF);

            Transparency = 0;
            sseCounter++;
            Count = sseCounter;
        }

        /// <summary>
        /// Forwards all three arguments unchanged to the main constructor.
        /// </summary>
        public static ScreenSpaceEdgeGCM CreateInFactory(IwColor baseColor, GraphicsCacheObjType cacheType = GraphicsCacheObjType.Unknown,
          bool shadingEnabled = true)
        {
	        return new ScreenSpaceEdgeGCM(baseColor, cacheType, shadingEnabled);
        }

        #endregion Constructors

        public override void Clear()
        {
            base.Clear();
        }

        /// <summary>
        /// Rebuilds the pick tree. The old tree is always disposed first, so when there are no flag
        /// words the method returns with CacheTree left null.
        /// </summary>
        public void BuildTree(AbsGeometricObject graphObj = null)
        {
            if (CacheTree != null)
            {
                CacheTree.Dispose();
                CacheTree = null;
            }

            uint[] thisCacheAttributes = GetAttributes();

            if (thisCacheAttributes == null)
            {
                return;
            }

            CacheTree = new SolverCacheBase(this);
            CacheTree.cacheAttributes = thisCacheAttributes;
            IwTArray<IwVector3f> vertAr = Mesh.VBMesh.Vertices;
            IwExtent3d ext = new IwExtent3d(); ext.Init();
            IwTArray<CacheEdgePrimitive> allPrims = new IwTArray<CacheEdgePrimitive>();


            int vtsz = vertAr.Size;
            int faceAttrSize = CacheTree.cacheAttributes.Length;

            for (int i = 0; i < vtsz; i++)
            {
                // Vertices come in pairs, so vertices 4 and 5 form segment 2.
                int meshFaceId = i / 2;

                // A hidden segment's first vertex is skipped here, and its second vertex is
                // skipped by the same test on the next pass, since it has the same i / 2. Segments
                // past the end of the flag array count as visible.
                if (meshFaceId < faceAttrSize && CacheTree.cacheAttributes[meshFaceId] == HiddenEdgeFlag)// check to see if edge is hidden
                {
                    continue;
                }
                // Segments at or after FirstMirrorId are kept out of the tree. GenerateMesh resets
                // FirstMirrorId to 99999999, which leaves every ordinary segment in.
                if (meshFaceId >= FirstMirrorId)
                {
                    continue;
                }
                CacheEdgePrimitive facePrim = null;
                facePrim = new CacheEdgePrimitive(CacheTree, vertAr[i].GetVector3d(), vertAr[i + 1].GetVector3d(), meshFaceId);
                // Steps past the pair's second vertex, so the next pass starts on the next
                // segment.
                i++;

                ext.AddPoint3d(facePrim.Start);
                ext.AddPoint3d(facePrim.End);
                allPrims.Add(facePrim);
            }
            // The whole tree extent is padded by 5% of its diagonal and each primitive's box by a
            // hundredth of that pad: a diagonal of 10 gives 0.5 and 0.005.
            double expandBy = 0.05 * ext.DiagonalVector.Length();
            ext.ExpandAbsolute(expandBy);
            CacheTree.tree = new IwTree<IwAObject>(ext);



            for (int i = 0; i < allPrims.Size; i++)
            {
                IwExtent3d extFace = new IwExtent3d(); extFace.Init();
                allPrims[i].CalculateBoundingBox(ref extFace);
                extFace.ExpandAbsolute(expandBy / 100);
                CacheTree.tree.AddToSpatialTree(extFace, allPrims[i]);
            }

            // Clears the rebuild request raised by GenerateMesh and UpdateVertexPositions.
            m_forceTreeRebuild = false;
        }

        /// <summary>
        /// EdgeTypes is released, and base.Dispose is called, only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (EdgeTypes != null)
                {
                    EdgeTypes.Dispose();
                    EdgeTypes = null;
                }
                base.Dispose(disposing);
            }
        }

        public override void SetModelViewMatrix(double[] modelView)
        {
            if (Mesh != null)
            {
                // Passes the double-precision model-view matrix straight to the mesh; with no mesh
                // the call does nothing.
                Mesh.SetObjectToWorldTransformDouble(modelView);
            }
        }

        /// <summary>
        /// Collects every mesh segment mapped to the control edge into a new array, which is empty
        /// when the id has no mapping.
        /// </summary>
        public IEnumerable<int> GetMeshFacesOfPolyEdge(int iControlEdgeID)
        {
            IwTArray<int> meshFaceIDs = new IwTArray<int>();
            foreach (var meshEdgeID in Mapper.GetCorrespondingMeshIDs(iControlEdgeID))
            {
                meshFaceIDs.Add(meshEdgeID);
            }
            return meshFaceIDs;
        }

        public IEnumerable<int> GetMeshFacesOfPolyFace(int iControlFaceID)
        {
            // Faces are looked up under the negated control id. Pairing each id with Range(0, 1)
            // adds 0, so ids {4, 7} come back as 4, 7; the sequence is lazy and reads the mapper
            // when it is enumerated.
            return Mapper.GetCorrespondingMeshIDs(-iControlFaceID).SelectMany(
              platformID => Enumerable.Range(0, 1),
              (platformID, i) => platformID + i);
        }

        /// <summary>
        /// Segment index to control id. The SetAttributes overloads treat -1 as a segment with no
        /// control id.
        /// </summary>
        public int GetEdgeIDofMeshFace(int iMeshFace)
        {
            return Mapper.GetCorrespondingUniqueID(iMeshFace);
        }

        /// <summary>
        /// The tolerance is the configured pixel value and does not depend on where on the object
        /// the pick lands.
        /// </summary>
        public override double ComputePickTolerance(IwVector3d pointOnObject)
        {
            return Global.PlatformSettings.PickingToleranceInPixels;
        }

        public override uint[] GetAttributes()
        {
            // Returns the flag storage's DataArray only when there is at least one word. BuildTree
            // relies on the null result to skip building a tree.
            if (Mesh != null && Mesh.ShaderFlags.Size > 0)
            {
                return Mesh.ShaderFlags.DataArray;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the mesh vertices as 3D points.
        /// </summary>
        /// <returns>Array of 3D points.</returns>
        public override IwTArray<IwVector3d> GetPoints()
        {
            // Converts each float vertex to double precision. Both ends of every segment are
            // included, so a shared endpoint appears once per segment that uses it.
            IwTArray<IwVector3d> retPts = new IwTArray<IwVector3d>(Mesh.VBMesh.Vertices.Size);
            foreach (IwVector3f vertex in Mesh.VBMesh.Vertices)
            {
                retPts.Add(new IwVector3d(vertex));
            }
            return retPts;
        }

        /// <summary>
        /// Appends eight vertices, that is four segments, each vertex with one aux float. With
        /// bodyLength 10 and tipLength 2 the points lie at 0, 0.01, 10, 10.01 and 12 along the unit
        /// direction, the aux values running baseLen, bodyRadius along the body, then tipRadius to
        /// baseLen at the tip. No flag words or indices are added, so GenerateMesh has to run
        /// afterwards.
        /// </summary>
        public void Add3DVector(IwVector3d startPnt, IwVector3d direction, double bodyLength, double bodyRadius, double tipLength, double tipRadius)
        {
            // The arithmetic below treats lengths as distances along the direction, so it must
            // have unit length.
            direction.Unitize();
            // A thousandth of the body length, used both as the short lead-in and lead-out steps
            // and as the aux value at the two outer ends.
            double baseLen = bodyLength / 1000.0;
            Mesh.VBMesh.Vertices.Add(startPnt);
            Mesh.VBMesh.AuxData1f.Add((float)baseLen);

            Mesh.VBMesh.Vertices.Add(startPnt + baseLen * direction);
            Mesh.VBMesh.AuxData1f.Add((float)bodyRadius);

            Mesh.VBMesh.Vertices.Add(startPnt + baseLen * direction);
            Mesh.VBMesh.AuxData1f.Add((float)bodyRadius);

            Mesh.VBMesh.Vertices.Add(startPnt + (bodyLength) * direction);
            Mesh.VBMesh.AuxData1f.Add((float)bodyRadius);

            Mesh.VBMesh.Vertices.Add(startPnt + (bodyLength) * direction);
            Mesh.VBMesh.AuxData1f.Add((float)bodyRadius);

            Mesh.VBMesh.Vertices.Add(startPnt + (bodyLength + baseLen) * direction);
            Mesh.VBMesh.AuxData1f.Add((float)tipRadius);

            Mesh.VBMesh.Vertices.Add(startPnt + (bodyLength + baseLen) * direction);
            Mesh.VBMesh.AuxData1f.Add((float)tipRadius);

            Mesh.VBMesh.Vertices.Add(startPnt + (bodyLength + tipLength) * direction);
            Mesh.VBMesh.AuxData1f.Add((float)baseLen);
        }

        /// <summary>
        /// Appends one segment with the same aux value at both ends and switches subset 0 to the
        /// cylindrical line effect. Indices still come from GenerateMesh.
        /// </summary>
        public void AddCylinder(IwVector3d startPnt, IwVector3d direction, double bodyLength, double bodyRadius)
        {
            direction.Unitize();
            Mesh.VBMesh.Vertices.Add(startPnt);
            Mesh.VBMesh.AuxData1f.Add((float)bodyRadius);

            Mesh.VBMesh.Vertices.Add(startPnt + bodyLength * direction);
            Mesh.VBMesh.AuxData1f.Add((float)bodyRadius);

            Mesh.Subsets[0].Effect = BuiltInVulkanEffects.CylindricalLine;
        }

        /// <summary>
        /// Segment 3 reads vertices 6 and 7. The id must be below half the vertex count, because no
        /// bounds check happens here.
        /// </summary>
        public void GetMeshEdgeEndPoints(int edgeID, out IwVector3d startPnt, out IwVector3d endPnt)
        {
            IwVector3f startV, endV;
            startV = Mesh.VBMesh.Vertices[edgeID * 2];
            endV = Mesh.VBMesh.Vertices[edgeID * 2 + 1];
            startPnt = new IwVector3d(startV.x, startV.y, startV.z);
            endPnt = new IwVector3d(endV.x, endV.y, endV.z);
        }
        #region Highlighting, Resizing, Surfacing
        /// <summary>Turned off selecting and hovering on this cache.</summary>
        public override void RemoveHighlights(bool removeHiddenAlso)
        {
            for (int i = 0; i < Mesh.ShaderFlags.Size; ++i)
            {
                //if this edge is marked hidden, keep it hidden.
                if (Mesh.ShaderFlags[i] != HiddenEdgeFlag | removeHiddenAlso)
                {
                    // Zeroing the whole word clears hover, boundary and colour bits together. With
                    // removeHiddenAlso true, hidden segments are zeroed as well and become visible
                    // again.
                    Mesh.ShaderFlags[i] = 0;
                }
            }
            // Raised once after the loop, even when no word actually changed.
            Mesh.ShaderFlagsModified = true;
        }

        public override void UpdateVertexPositions()
        {
            IwAssert.Fails();
            // Past the assertion call, an empty vertex list leaves everything untouched; otherwise
            // only a tree rebuild is requested.
            if (Mesh.VBMesh.Vertices.Size == 0)
            {
                return;
            }

            m_forceTreeRebuild = true;
        }
        public override void GenerateMesh(BuiltInVulkanEffects effect = BuiltInVulkanEffects.RoundedLine)
        {
            // Fewer than two vertices cannot form a segment, so indices, flags and FirstMirrorId
            // stay as they were.
            if (Mesh.VBMesh.Vertices.Size < 2)
            {
                return;
            }

            // Resets the mirror split to the value JoinWith reads as no mirrored part. A caller
            // that needs a split has to set FirstMirrorId after this call, as JoinWith does.
            FirstMirrorId = 99999999;

            Mesh.MakeEdgeIndices(effect);

            if (Mesh.VBMesh.Vertices.Size == 0)
            {
                IwAssert.Fails();
            }

            // Both change flags are raised, and the pick tree is marked stale because the indices
            // were rebuilt.
            Mesh.IndicesModified = true;
            Mesh.VBMesh.VerticesHaveChanged = true;

            m_forceTreeRebuild = true;
        }

        public void DrawAsArrows(bool pointOnBothEnds = false)
        {
            // Rebuilds the indices with the cylindrical effect and then reshapes the final
            // segment. After Add3DVector with tipRadius 0.5, the tip runs from radius 1.0 down to
            // 0, forming a point. The aux list needs at least two entries.
            this.GenerateMesh(BuiltInVulkanEffects.CylindricalLine);
            int sz = Mesh.VBMesh.AuxData1f.Size;
            Mesh.VBMesh.AuxData1f[sz - 1] = (0);
            Mesh.VBMesh.AuxData1f[sz - 2] = (Mesh.VBMesh.AuxData1f[sz - 2] * 2);
        }
        #region Hiding

        /// <summary>
        /// All listed edges get the hidden sentinel flag. Ids index the flags directly, so they
        /// must be below the flag count.
        /// </summary>
        public override void HideEntities(IwTArray<int> entitiesToHide)
        {
            foreach (int edgeId in entitiesToHide)
            {
                Mesh.ShaderFlags[edgeId] = HiddenEdgeFlag;
            }
            // Duplicate ids in the list are harmless, because the same sentinel is written again;
            // the change flag is raised once.
            Mesh.ShaderFlagsModified = true;
        }
        #endregion

        public override AbsScreenSpaceMesh JoinWith(AbsScreenSpaceMesh otherGCM)
        {
            // A null argument throws before anything is built.
            if (otherGCM == null)
            {
                throw new ArgumentNullException("other");
            }

            // An argument of another mesh type gives null here, and the first access to other.Mesh
            // then throws.
            ScreenSpaceEdgeGCM other = (otherGCM) as ScreenSpaceEdgeGCM;
            // The result takes this cache's colour, cache type and size settings, and holds
            // nothing from either source yet.
            ScreenSpaceEdgeGCM resultGCM = new ScreenSpaceEdgeGCM(BaseColor, CacheType, false);
            resultGCM.UseBrepSizeSettings = this.UseBrepSizeSettings;
            resultGCM.ApplyConfiguredSizeInPixelUnits();

            // When either side has no indices the result stays empty, so joining a filled cache
            // with an empty one does not copy the filled one.
            if (other.Mesh.Indices.Size == 0 || Mesh.Indices.Size == 0)
            {
                return resultGCM;
            }

            // Control ids the other cache already draws. This cache's segments with these ids are
            // dropped from both the vertices and the flags so that no edge appears twice.
            var controlCacheIds = new HashSet<int>(other.Mapper.GetAllUniqueIds());

            IwTArray<IwVector3f> newVertPositions = new IwTArray<IwVector3f>();

            uint[] oldAttrs = this.GetAttributes();

            // Other has a mirrored part. Vertices are written as this cache's first half, then
            // other's first half, then the two second halves, so both unmirrored parts come before
            // both mirrored parts.
            if (other.FirstMirrorId < 99999999)//make sure we take notes of sketch mirroring.
            {
                // Half the vertex count. Within this half, i / 2 gives the segment index used for
                // the hidden and duplicate tests.
                int thisQuadFaceCount = this.Mesh.VBMesh.Vertices.Size / 2;
                for (int i = 0; i < thisQuadFaceCount; ++i)
                {
                    int attrIndex = i / 2;

                    if (oldAttrs[attrIndex] != HiddenEdgeFlag)
                    {
                        int controlID = this.GetEdgeIDofMeshFace(i / 2);

                        if (controlCacheIds.Contains(controlID))
                        {
                            //If the other cache contains the poly edge, don't add the vertex position of this cache
                            //to the points list, otherwise we would have duplicates.
                            continue;
                        }

                        IwVector3f v = this.Mesh.VBMesh.Vertices[i];

                        newVertPositions.Add(v);
                    }
                }

                // The other cache's vertices are copied without hidden or duplicate tests.
                int otherQuadFaceCount = other.Mesh.VBMesh.Vertices.Size / 2;
                for (int i = 0; i < otherQuadFaceCount; ++i)
                {
                    newVertPositions.Add(other.Mesh.VBMesh.Vertices[i]);
                }
                // This cache's remaining vertices, with the same hidden and duplicate tests as the
                // first half.
                for (int i = thisQuadFaceCount; i < this.Mesh.VBMesh.Vertices.Size; i++)
                {
                    if (oldAttrs[i / 2] != HiddenEdgeFlag)
                    {
                        int controlID = this.GetEdgeIDofMeshFace(i / 2);

                        if (controlCacheIds.Contains(controlID))
                        {
                            //If the other cache contains the poly edge, don't add the vertex position of this cache
                            //to the points list, otherwise we would have duplicates.
                            continue;
                        }
                        IwVector3f v = this.Mesh.VBMesh.Vertices[i];

                        newVertPositions.Add(v);
                    }
                }

                for (int i = otherQuadFaceCount; i < other.Mesh.VBMesh.Vertices.Size; i++)
                {
                    newVertPositions.Add(other.Mesh.VBMesh.Vertices[i]);
                }

            }
            else
            {
                // Without a mirrored part, this cache's filtered vertices are followed by all of
                // other's. For example, 3 segments here with one dropped, plus 2 in other, give 8
                // vertices.
                for (int i = 0; i < this.Mesh.VBMesh.Vertices.Size; ++i)
                {
                    int attrIndex = i / 2;

                    if (oldAttrs[attrIndex] != HiddenEdgeFlag)
                    {
                        int controlID = this.GetEdgeIDofMeshFace(i / 2);

                        if (controlCacheIds.Contains(controlID))
                        {
                            //If the other cache contains the poly edge, don't add the vertex position of this cache
                            //to the points list, otherwise we would have duplicates.
                            continue;
                        }

                        IwVector3f v = this.Mesh.VBMesh.Vertices[i];

                        newVertPositions.Add(v);
                    }
                }

                newVertPositions.Append(other.Mesh.VBMesh.Vertices);
            }

            // The result's vertex list is replaced wholesale by the merged positions.
            resultGCM.Mesh.VBMesh.Vertices.ReSet();
            resultGCM.Mesh.VBMesh.Vertices.Append(newVertPositions);

            //CopyIndices
            IwTArray<uint> newAttrs = new IwTArray<uint>();
            // Counts merged segments in order. Each AddMapping binds a control id to the next
            // result index, so the mapping order has to follow the vertex order built above.
            int cacheIndex = 0;
            if (otherGCM.FirstMirrorId < 99999999) //sketch
            {
                // A quarter of the vertex count is half of the segments, splitting this cache's
                // flags into unmirrored and mirrored parts.
                int thisQuadFaceCount = Mesh.VBMesh.Vertices.Size / 4;
                for (int i = 0; i < thisQuadFaceCount; ++i)
                {
                    if (oldAttrs[i] != HiddenEdgeFlag)
                    {
                        int controlID = this.GetEdgeIDofMeshFace(i);

                        if (controlCacheIds.Contains(controlID))
                        {
                            continue;
                        }
                        newAttrs.Add(this.Mesh.ShaderFlags[i]);
                        resultGCM.Mapper.AddMapping(controlID, cacheIndex++);

                    }
                }

                int otherQuadFaceCount = other.Mesh.VBMesh.Vertices.Size / 4;
                for (int i = 0; i < otherQuadFaceCount; ++i)
                {
                    int controlID = other.GetEdgeIDofMeshFace(i);

                    resultGCM.Mapper.AddMapping(controlID, cacheIndex++);
                    newAttrs.Add(other.Mesh.ShaderFlags[i]);
                }
                // The number of merged segments before any mirrored one. With 4 segments here,
                // none dropped, and 2 in other, this gives 2 + 1 = 3.
                int firstMirrorSplit = cacheIndex;
                for (int i = thisQuadFaceCount; i < this.Mesh.Indices.Size / 2; ++i)
                {
                    if (oldAttrs[i] != HiddenEdgeFlag)
                    {
                        int controlID = this.GetEdgeIDofMeshFace(i);

                        if (controlCacheIds.Contains(controlID))
                        {
                            continue;
                        }
                        newAttrs.Add(this.Mesh.ShaderFlags[i]);
                        resultGCM.Mapper.AddMapping(controlID, cacheIndex++);
                    }
                }
                for (int i = otherQuadFaceCount; i < other.NumCylinders; ++i)
                {
                    int controlID = other.GetEdgeIDofMeshFace(i);

                    resultGCM.Mapper.AddMapping(controlID, cacheIndex++);
                    newAttrs.Add(other.Mesh.ShaderFlags[i]);
                }
                // The split is set after GenerateMesh because GenerateMesh resets FirstMirrorId.
                resultGCM.GenerateMesh();
                resultGCM.FirstMirrorId = firstMirrorSplit;
            }
            else
            {
                // This cache's segments up to NumCylinders are filtered as in the vertex pass; the
                // other cache's mappings are added in full and its flag words appended whole.
                for (int i = 0; i < this.NumCylinders; ++i)
                {
                    if (oldAttrs[i] != HiddenEdgeFlag)
                    {
                        int controlID = this.GetEdgeIDofMeshFace(i);

                        if (controlCacheIds.Contains(controlID))
                        {
                            continue;
                        }
                        newAttrs.Add(this.Mesh.ShaderFlags[i]);
                        resultGCM.Mapper.AddMapping(controlID, cacheIndex++);

                    }
                }

                for (int i = 0; i < other.NumCylinders; ++i)
                {
                    int controlID = other.GetEdgeIDofMeshFace(i);

                    resultGCM.Mapper.AddMapping(controlID, cacheIndex++);
                }
                newAttrs.Append(other.Mesh.ShaderFlags);
                resultGCM.GenerateMesh();
            }

            // The merged flag list is written into the result cache's mesh.
            resultGCM.Mesh.ShaderFlags.Clear();
            // The merged words are written only after GenerateMesh has rebuilt the indices.
            resultGCM.Mesh.ShaderFlags.Append(newAttrs);
            resultGCM.Mesh.ShaderFlags.SetSizeExact(resultGCM.Mesh.ShaderFlags.Size);
            return resultGCM;

        }
        #endregion highlighting, resizing, surfacing
        #region attributeSetting

        /// <summary>
        /// Sets one flag word per segment for sketch drawing. Unmapped segments are skipped; with a
        /// null sketch no word changes, but the width and material are still reset.
        /// </summary>
        public void SetAttributes(IwSketch sketch, IwPolyBrep sketchSection, bool dimensions, HashSet<int> highlightedEdgesControlIDs, HashSet<int> hoveredEdges
                                            , bool objectSelected, bool objectHovered, bool objectIsBeingEdited)
        {
            if (this.Mesh == null)
            {
                return;
            }


            uint[] attrsArr = this.Mesh.ShaderFlags.DataArray;
            IwTArray<IwPolyEdge> ends = new IwTArray<IwPolyEdge>();
            for (int i = 0; i < this.Mesh.VBMesh.Vertices.Size / 2; ++i)
            {
                bool isControlEdge, isMirroredTwiceOnZ, hovered, isEdited;
                isControlEdge = isMirroredTwiceOnZ = hovered = isEdited = false;

                bool isMirrored, partOfBoundary;
                isMirrored = partOfBoundary = false;
                byte colorValue = 0, highlightColor = 0;

                int controlID = this.GetEdgeIDofMeshFace(i);

                if (controlID == -1)
                {
                    continue;
                }

                if (sketch != null)
                {
                    IwSketchEdge sEdgePntr = null;
                    IwSketchDimension sDimPntr = null;
                    bool underconstratined = false;
                    bool overconstrained = false;

                    // Applies only to mapped sketch-edge caches with a sketch section open.
                    // Because the parameter itself is overwritten, objectSelected stays false for
                    // every later segment in this call too.
                    if (controlID >= 0 && this.CacheType == GraphicsCacheObjType.SketchEdges && sketchSection != null)
                    {
                        objectSelected = false;
                        highlightColor = 2;//code for coloring sketch edges in sketch section editor
                        int meshID = GetEdgeIDofMeshFace(i);
                        IwPolyEdge sketchEdge = sketchSection.IDMappersGetPolyEdge(meshID);
                        // The number of edges starting at each endpoint decides the flags: 1 marks
                        // an open end as boundary, and more than 2 sets the overconstrained case,
                        // so a vertex shared by three edges sets it.
                        sketchEdge.StartVertex.GetStartingPolyEdges(ends);
                        if (ends.Size == 1)
                        {
                            partOfBoundary = true;
                        }
                        else if (ends.Size > 2)
                        {
                            overconstrained = true;
                        }
                        sketchEdge.EndVertex.GetStartingPolyEdges(ends);
                        if (ends.Size == 1)
                        {
                            partOfBoundary = true;
                        }
                        else if (ends.Size > 2)
                        {
                            overconstrained = true;
                        }
                    }

                    bool showBrepEdgesAsPrimitives = false;

                    // Primitive caches always take the overconstrained colour and skip the edge
                    // and dimension lookups below.
                    if (this.CacheType == GraphicsCacheObjType.SketchPrimitives)
                    {
                        showBrepEdgesAsPrimitives = true;
                        overconstrained = true;
                    }

                    // While editing, a StandardCurve classification sets the underconstrained case
                    // and IsFullyConstrained sets the overconstrained one. Outside editing only
                    // the classification is checked.
                    if (objectIsBeingEdited)
                    {
                        if (!dimensions && !showBrepEdgesAsPrimitives)
                        {
                            if (sketchSection == null)
                            {
                                sEdgePntr = sketch.GetEdgeFromID(controlID);
                                if (sEdgePntr != null && sEdgePntr.Classification == IwSketchEdgeClassification.StandardCurve)
                                {
                                    underconstratined = true;
                                }
                                if (sEdgePntr != null && sEdgePntr.IsFullyConstrained)
                                {
                                    overconstrained = true;
                                }
                            }
                        }
                        else if (!showBrepEdgesAsPrimitives)
                        {
                            if (sketchSection == null)
                            {
                                sDimPntr = sketch.GetDimensionFromID(controlID);
                            }
                        }
                    }
                    else
                    {
                        if (!dimensions && !showBrepEdgesAsPrimitives && sketchSection == null)
                        {
                            sEdgePntr = sketch.GetEdgeFromID(controlID);
                            if (sEdgePntr != null && sEdgePntr.Classification == IwSketchEdgeClassification.StandardCurve)
                            {
                                underconstratined = true;
                            }
                        }
                    }


                    // Priority runs object hover, object selection, edge hover, edge highlight,
                    // then constraint colour. Under wins over over, so a segment with both gets 8
                    // rather than 28.
                    if (objectHovered)
                    {
                        if (objectSelected)
                        {
                            hovered = true;
                            partOfBoundary = true;
                        }
                        else
                        {
                            hovered = true;
                        }
                    }
                    else
                    {
                        if (objectSelected)
                        {
                            partOfBoundary = true;
                        }
                        else if (hoveredEdges != null && hoveredEdges.Contains(controlID))
                        {
                            if (highlightedEdgesControlIDs != null && highlightedEdgesControlIDs.Contains(controlID))
                            {
                                hovered = true;
                                partOfBoundary = true;
                                highlightColor = 6;
                            }
                            else
                            {
                                hovered = true;
                                highlightColor = 6;
                            }
                        }
                        else if (highlightedEdgesControlIDs != null && highlightedEdgesControlIDs.Contains(controlID))
                        {
                            partOfBoundary = true;
                            highlightColor = 6;
                        }
                        else if (underconstratined)
                        {
                            colorValue = 8;
                        }
                        else if (overconstrained)
                        {
                            colorValue = 28;
                        }
                    }
                    uint attr = PrimitiveFlags.MakeFlags(hovered, partOfBoundary, colorValue, isControlEdge, isMirrored
                                                                            , isMirroredTwiceOnZ, isEdited, highlightColor);

                    // Only changed words are written, so the change flag stays down when nothing
                    // differs.
                    if (attr != attrsArr[i])
                    {
                        this.Mesh.ShaderFlagsModified = true;
                        attrsArr[i] = attr;
                    }
                }
            }
            // Width and material of subset 0 are reset on every call, taking any change in
            // configured size.
            SizeInPixelUnits = GetConfiguredSizeInPixelUnits();
            this.Mesh.SetEdgeWidth(0, (float)SizeInPixelUnits);
            this.Mesh.SetMaterial(0, BuiltInVulkanEffects.RoundedLine);
        }
        /// <summary>
        /// Every visible segment gets the same word, because only object-level hover and selection
        /// feed it; hidden words are left untouched.
        /// </summary>
        public void SetAttributes(AbsGeometricObject node, IwColor baseColor, double scale, bool objectSelected, bool objectHovered)
        {
            if (this.Mesh == null)
            {
                return;
            }


            uint[] attrsArr = this.Mesh.ShaderFlags.DataArray;
            for (int i = 0; i < this.Mesh.VBMesh.Vertices.Size / 2; ++i)
            {
                if (PrimitiveFlags.IsHidden(attrsArr[i]) == true)
                {
                    continue;
                }

                bool isControlEdge, isMirroredTwiceOnZ, hovered, isEdited;
                isControlEdge = isMirroredTwiceOnZ = hovered = isEdited = false;

                bool isMirrored, partOfBoundary;
                isMirrored = partOfBoundary = false;
                byte colorValue = 0, emptyBits = 0;

                if (objectHovered)
                {
                    if (objectSelected)
                    {
                        hovered = true;
                        partOfBoundary = true;
                    }
                    else
                    {
                        hovered = true;
                    }
                }
                else
                {
                    if (objectSelected)
                    {
                        partOfBoundary = true;
                    }
                }

                {
                    uint attr = PrimitiveFlags.MakeFlags(hovered, partOfBoundary, colorValue, isControlEdge, isMirrored
                                                                            , isMirroredTwiceOnZ, isEdited, emptyBits);

                    if (attr != attrsArr[i])
                    {
                        this.Mesh.ShaderFlagsModified = true;
                        attrsArr[i] = attr;
                    }
                }
            }

            // When hovered the width doubles, so a 2-pixel edge draws at 4 pixels.
            BaseColor = baseColor;
            SizeInPixelUnits = GetConfiguredSizeInPixelUnits();
            if (objectHovered)
            {
                this.Mesh.SetEdgeWidth(0, 2 * (float)SizeInPixelUnits);
            }
            else
            {
                this.Mesh.SetEdgeWidth(0, (float)SizeInPixelUnits);
            }
            this.Mesh.SetMaterial(0, BuiltInVulkanEffects.RoundedLine);
        }
        public void SetAttributes(IwBrep brep, HashSet<int> highlightedEdgesControlIDs, HashSet<int> hoveredEdges
                                                    , bool objectSelected, bool objectHovered, bool objectIsBeingEdited, bool showColors)
        {
            if (this.Mesh == null)
            {
                return;
            }

            // Runs before the flags are read, on every call.
            TopologyViewportMaterials.Update(this, true);

            uint[] attrsArr = this.Mesh.ShaderFlags.DataArray;
            for (int i = 0; i < this.Mesh.VBMesh.Vertices.Size / 2; ++i)
            {
                if (PrimitiveFlags.IsHidden(attrsArr[i]) == true)
                {
                    continue;
                }

                bool isControlEdge, isMirroredTwiceOnZ, hovered, isEdited;
                isControlEdge = isMirroredTwiceOnZ = hovered = isEdited = false;
                bool isMirrored, partOfBoundary;
                isMirrored = partOfBoundary = false;
                byte colorValue = 0, highlightColor = 0;
                // Segments without an EdgeTypes entry count as Wire and get no colour value.
                var edgeType = IwEdgeType.Wire;

                if (EdgeTypes != null && EdgeTypes.Size > i)
                {
                    edgeType = this.EdgeTypes[i];
                }

                int controlID = this.GetEdgeIDofMeshFace(i);

                if (controlID == -1)
                    continue;

                {
                    #region coloring code
                    {
                        if (objectHovered) // hovering can occur on solids that are already selected so defaut to hover state
                        {
                            if (objectSelected)
                            {
                                hovered = true;
                                partOfBoundary = true;
                            }
                            else
                            {
                                hovered = true;
                            }
                        }
                        else
                        {
                            if (objectSelected)
                            {
                                partOfBoundary = true;
                            }
                            else if (hoveredEdges != null && hoveredEdges.Contains(controlID))
                            {
                                if (highlightedEdgesControlIDs != null && highlightedEdgesControlIDs.Contains(controlID))
                                {
                                    hovered = true;
                                    partOfBoundary = true;
                                    highlightColor = 10;
                                }
                                else
                                {
                                    hovered = true;
                                    highlightColor = 8;
                                }
                            }
                            else if (highlightedEdgesControlIDs != null && highlightedEdgesControlIDs.Contains(controlID))
                            {
                                partOfBoundary = true;
                                highlightColor = 8;
                            }
                            else if (showColors)
                            {
                                if (edgeType == IwEdgeType.Lamina)
                                {
                                    colorValue = 7;
                                }
                                else if (edgeType == (IwEdgeType.Manifold) || edgeType == (IwEdgeType.Manifold))
                                {
                                    colorValue = 8;
                                }
                            }
                        }
                        uint attr = PrimitiveFlags.MakeFlags(hovered, partOfBoundary, colorValue, isControlEdge, isMirrored
                                                                                , isMirroredTwiceOnZ, isEdited, highlightColor);
                        if (attr != attrsArr[i])
                        {
                            this.Mesh.ShaderFlagsModified = true;
                            attrsArr[i] = attr;
                        }
                    }
                    #endregion colorcode block
                }
            }
            SizeInPixelUnits = GetConfiguredSizeInPixelUnits();
            this.Mesh.SetEdgeWidth(0, (float)SizeInPixelUnits);
            this.Mesh.SetMaterial(0, BuiltInVulkanEffects.RoundedLine);
        }
        public void SetAttributes(IwPolyBrep polyBrep, HashSet<int> highlightedEdgesControlIDs, HashSet<int> hoveredEdges
                                                      , bool objectSelected, bool objectHovered, bool objectIsBeingEdited, bool hasBrepConstraint, bool showColors)
        {
            // Any exception inside is caught and discarded; words written before it stay written,
            // and the width and material may not be reset.
            try
            {
                if (this.Mesh == null)
                {
                    return;
                }

                TopologyViewportMaterials.Update(this, true);

                int numAttrs = this.Mesh.ShaderFlags.Size;
                var attrsArr = this.Mesh.ShaderFlags.DataArray;
                int meshSize = Mesh.VBMesh.Vertices.Size / 2;
                // A flag array whose length differs from the segment count is resized. The
                // DataArray is read again afterwards, since resizing can change it.
                if (numAttrs != meshSize)
                {
                    this.Mesh.ShaderFlagsModified = true;
                    this.Mesh.ShaderFlags.SetSizeExact(meshSize);
                    numAttrs = this.Mesh.ShaderFlags.Size;
                    attrsArr = this.Mesh.ShaderFlags.DataArray;
                }
                // Read once as an array: index i is the segment and the value is its control id.
                var MeshIDToUniqueIdAr = Mapper.MeshIdToUniqueId.DataArray;

                var edgeIdMapper = polyBrep.EdgeIdMapper;
                // Unique ids on the polybrep are generated on first use when no edge mapper exists
                // yet.
                if (edgeIdMapper == null)
                {
                    polyBrep.IDMappersGenerateUniqueIDs();
                    edgeIdMapper = polyBrep.EdgeIdMapper;
                }
                IwPolyEdge[] edgeIdArray = edgeIdMapper.ObjectArray.DataArray;
                int edgeIdLength = edgeIdArray.Length;
                // Filled below with the final word of each mapped segment, indexed by control id.
                uint[] idToAttr = new uint[edgeIdLength];
                for (int i = 0; i < edgeIdLength; ++i)
                {
                    idToAttr[i] = 0;
                }

                // With no flag words nothing is processed, and the width and material stay as they
                // were.
                if (numAttrs > 0)
                {
                    int processorCount = Environment.ProcessorCount;
                    // Ranges of max(1, count / cores) segments: 1000 segments on 8 cores give
                    // ranges of 125, and 5 segments give ranges of 1. Each index belongs to one
                    // range, so writes to the flag array never overlap, and the change flag is
                    // only ever set to true.
                    Parallel.ForEach(
                        Partitioner.Create(0, numAttrs, Math.Max(1, numAttrs / processorCount)), range =>
                        {
                            int start = range.Item1;
                            int endEx = range.Item2;
                            for (int i = start; i < endEx; ++i)
                            {
                                if (PrimitiveFlags.IsHidden(attrsArr[i]) == true)
                                {
                                    continue;
                                }

                                bool isControlEdge, isMirroredTwiceOnZ, hovered, isEdited;
                                isControlEdge = isMirroredTwiceOnZ = hovered = isEdited = false;
                                bool isMirrored, partOfBoundary;
                                isMirrored = partOfBoundary = false;
                                byte colorValue = 0, highlightColor = 0;

                                // Indices rise within a range, so once one is past the mapper
                                // array all later ones are as well, and the range can stop early.
                                if (i >= MeshIDToUniqueIdAr.Length)
                                {
                                    break;
                                }
                                int controlID = MeshIDToUniqueIdAr[i];

                                if (controlID != -1)
                                {
                                    if (polyBrep == null)
                                    {
                                        continue;
                                    }
                                    IwPolyEdge polyEdge = null;
                                    // Control ids beyond the edge array, or pointing at a null
                                    // edge, leave the segment's word unchanged.
                                    if (controlID >= edgeIdLength)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        polyEdge = edgeIdArray[controlID];
                                    }

                                    if (polyEdge == null)
                                    {
                                        continue;
                                    }

                                    // Invisible poly edges set the control-edge bit whatever else
                                    // applies.
                                    if (!polyEdge.IsVisible)
                                    {
                                        isControlEdge = true;
                                    }

                                    {
                                        if (objectHovered) // hovering can occur on solids that are already selected so defaut to hover state
                                        {
                                            if (objectSelected)
                                            {
                                                hovered = true;
                                                partOfBoundary = true;
                                            }
                                            else
                                            {
                                                hovered = true;
                                            }
                                        }
                                        else if (objectSelected)
                                        {
                                            partOfBoundary = true;
                                        }
                                        else
                                        {
                                            {
                                                // goCrazy turns false once the edge is hovered and
                                                // lessCrazy once it is highlighted. Constraint and
                                                // topology colours apply only while both stay true.
                                                bool goCrazy = true;
                                                bool lessCrazy = true;

                                                if (hoveredEdges != null)
                                                {
                                                    // The radial partner's id counts as well, so
                                                    // hovering either half-edge of a pair lights this
                                                    // segment.
                                                    if (hoveredEdges.Contains(polyEdge.UniqueId) ||
                                                        (polyEdge.Radial != null && hoveredEdges.Contains(polyEdge.Radial.UniqueId)))
                                                    {
                                                        goCrazy = false;
                                                        hovered = true;
                                                        highlightColor = 8;
                                                        if (highlightedEdgesControlIDs != null && highlightedEdgesControlIDs.Contains(polyEdge.UniqueId))
                                                        {
                                                            partOfBoundary = true;
                                                            highlightColor = 10;

                                                        }
                                                    }
                                                }
                                                if (goCrazy && highlightedEdgesControlIDs != null && highlightedEdgesControlIDs.Contains(polyEdge.UniqueId))
                                                {
                                                    lessCrazy = false;
                                                    partOfBoundary = true;
                                                    highlightColor = 8;
                                                }

                                                // Colours also need showColors and an active edit.
                                                // The chain, checked in order, is brep constraint
                                                // (12, or 11 with a positive curve edge id), SubD
                                                // crease (9 at a multiplier of 100 or more, else 8),
                                                // lamina (10 when both ends lie on the same symmetry
                                                // plane, else 7), non-manifold 8, then face checks.
                                                if (showColors && goCrazy && lessCrazy && objectIsBeingEdited)
                                                {
                                                    double thicknessMultiplier = 0;
                                                    if (hasBrepConstraint && polyEdge.FindAttribute(BrepConstraintAttributeClassId) != null)
                                                    {
                                                        BrepConstraintAttribute constraintAttr = polyEdge.FindAttribute(BrepConstraintAttributeClassId) as BrepConstraintAttribute;
                                                        colorValue = 12;
                                                        highlightColor = 7;
                                                        if (constraintAttr.CurveEdgeID > 0)
                                                        {
                                                            colorValue = 11;
                                                            highlightColor = 7;
                                                        }
                                                    }
                                                    else if (polyEdge.IsSubDCrease(out thicknessMultiplier))
                                                    {
                                                        if (thicknessMultiplier >= 100)
                                                        {
                                                            colorValue = 9;
                                                        }
                                                        else
                                                        {
                                                            colorValue = 8;
                                                        }
                                                    }
                                                    else if (polyEdge.IsLamina())

                                                    {
                                                        if (polyEdge.StartVertex.IsOnSymmetryZPlane && polyEdge.EndVertex.IsOnSymmetryZPlane)
                                                        {
                                                            colorValue = 10;
                                                        }
                                                        else if (polyEdge.StartVertex.IsOnSymmetryXPlane && polyEdge.EndVertex.IsOnSymmetryXPlane)
                                                        {
                                                            colorValue = 10;
                                                        }
                                                        else if (polyEdge.StartVertex.IsOnSymmetryYPlane && polyEdge.EndVertex.IsOnSymmetryYPlane)
                                                        {
                                                            colorValue = 10;
                                                        }
                                                        else
                                                        {
                                                            colorValue = 7;
                                                        }

                                                    }
                                                    else if (polyEdge.IsNonManifold())
                                                    {
                                                        colorValue = 8;
                                                    }
                                                    else
                                                    {
                                                        // An edge whose radial lies on the same face gets
                                                        // the hover and boundary bits; a material change
                                                        // across the edge gets colour 10.
                                                        if (polyEdge.Radial != null && polyEdge.PolyFace == polyEdge.Radial.PolyFace)
                                                        {
                                                            hovered = true;
                                                            partOfBoundary = true;
                                                        }
                                                        else if (polyEdge.Radial != null)
                                                        {
                                                            IwPolyFace faceStart = polyEdge.PolyFace;
                                                            if (faceStart != null)
                                                            {
                                                                IwPolyFace faceEnd = polyEdge.Radial.PolyFace;
                                                                if (faceStart.MaterialID != faceEnd.MaterialID)
                                                                {
                                                                    colorValue = 10;
                                                                }
                                                            }
                                                        }
                                                    }

                                                }
                                            }
                                        }
                                        uint attr = PrimitiveFlags.MakeFlags(hovered, partOfBoundary, colorValue, isControlEdge, isMirrored
                                                                                , isMirroredTwiceOnZ, isEdited, highlightColor);
                                        if (attr != attrsArr[i])
                                        {
                                            this.Mesh.ShaderFlagsModified = true;
                                            attrsArr[i] = attr;
                                        }

                                        // Runs for every mapped, non-hidden segment, whether or
                                        // not its word changed.
                                        idToAttr[controlID] = attrsArr[i];
                                    }
                                }
                            }
                        });

                    // Runs once all ranges are done, and only when there were flag words.
                    SizeInPixelUnits = GetConfiguredSizeInPixelUnits();
                    this.Mesh.SetEdgeWidth(0, (float)SizeInPixelUnits);
                    this.Mesh.SetMaterial(0, BuiltInVulkanEffects.RoundedLine);
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// The mesh, sets and state flags are not read. The call only marks the flags changed and
        /// resets the edge width and material.
        /// </summary>
        public void SetAttributes(IwMesh mesh, HashSet<int> highlightedEdgesControlIDs, HashSet<int> hoveredEdges
                                                    , bool objectSelected, bool objectHovered, bool objectIsBeingEdited, bool hasBrepConstraint)
        {

            if (this.Mesh == null)
            {
                return;
            }
            this.Mesh.ShaderFlagsModified = true;
            SizeInPixelUnits = GetConfiguredSizeInPixelUnits();
            this.Mesh.SetEdgeWidth(0, (float)SizeInPixelUnits);
            this.Mesh.SetMaterial(0, BuiltInVulkanEffects.RoundedLine);
        }

        public void SetAttributes(IwTArray<int> laminaEdges)
        {
            IwAssert.Fails();
        }
        #endregion attributeSetting
    }
}
