/*
 * Builds and maintains the GPU display caches of a subdivision object. There are three caches per
 * MeshTypes handle: a shaded face cache, a screen-space edge cache and a screen-space point cache,
 * stored in a mesh collection, with cross-section caches added while sectioning is active.
 * CreateMesh builds the three caches from a poly brep and stores them through
 * AssignMeshCollection. SplitMesh then hides chosen faces, with their edges and vertices, in the
 * stored caches, and JoinMeshes merges a split collection back into the base one and clears the
 * split handle. UpdateMeshGeometry and UpdateScreenSpaceMeshes refresh positions, normals or
 * colours and rebuild the line and point caches from a subdivided brep. Each cache carries a
 * mapper from graphic element index to the UniqueId of the control face, edge or vertex it draws,
 * and the hide calls rely on these mappers.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace Teltazo.VPGATopLevelObjects
{
    public partial class VPGASubDObject : AbsGeometricObject
    {
        #region "Mesh Display"

        /// <summary>
        /// Create a ScreenSpacePoint: A VertexBufferObject with specified vertex colors through the
        /// GraphicsCacheObjectFactory. 
        /// </summary>
        public ScreenSpacePointGCM CreateScreenPointGCM(MeshTypes hMeshToCreate,
            IwPolyBrep pMeshData, IwTArray<IwPolyFace> faceSubset = null)
        {
            var Data = this;
            var aFacesToUse = new IwTArray<IwPolyFace>();
            // bShowEdges takes the value of HideVertices; when it is true, the vertex loop and
            // GenerateMesh below are skipped, so an empty point cache is returned.
            bool bShowEdges = Data.HideVertices;

            IwTArray<IwPolyFace> aVisibleFaces = null;
            // Without a subset every face of the mesh is considered; with one, only the given
            // faces are.
            if (faceSubset == null)
            {
                aVisibleFaces = pMeshData.GetPolyFaces();
            }
            else
            {
                aVisibleFaces = faceSubset;
            }

            // Only visible faces are kept. This filtered list feeds the subset branch below, which
            // draws just the vertices of these faces.
            foreach (IwPolyFace face in aVisibleFaces)
            {
                if (face.IsVisible)
                {
                    aFacesToUse.Add(face);
                }
            }

            // The factory call creates the point cache with the platform's LowValenceVertexColor
            // and the Points object type.
            var pMesh = ScreenSpacePointGCM.CreateInFactory(Global.PlatformSettings.LowValenceVertexColor,
                GraphicsCacheObjType.Points);

            pMesh.DrawOverReferenceGeom = Data.DrawOverReferenceMesh;

            var aVertices = new IwTArray<IwPolyVertex>();
            var aVisibleVertices = new IwTArray<IwPolyVertex>();
            // With no subset, every visible vertex of the mesh is drawn in the order
            // GetPolyVertices returns them, including a visible vertex whose faces are all hidden.
            if (faceSubset == null)
            {
                pMeshData.GetPolyVertices(aVisibleVertices);
                foreach (IwPolyVertex polyVertex in aVisibleVertices)
                {
                    if (polyVertex.IsVisible)
                    {
                        aVertices.Add(polyVertex);
                    }
                }
            }
            else
            {
                // The set removes repeats, since a vertex shared by several visible faces is
                // returned once per face, while aVertices keeps first-seen order. Example: two
                // quads sharing an edge give 8 vertex visits but 6 entries.
                var vertexSet = new HashSet<IwPolyVertex>();
                for (int f = 0; f < aFacesToUse.Size; f++)
                {
                    aFacesToUse[f].GetPolyVertices(aVisibleVertices);
                    for (int v = 0; v < aVisibleVertices.Size; v++)
                    {
                        IwPolyVertex vertex = aVisibleVertices[v];
                        if (vertex.IsVisible)
                        {
                            if (!vertexSet.Contains(vertex))
                            {
                                vertexSet.Add(vertex);
                                aVertices.Add(vertex);
                            }
                        }
                    }
                }
            }

            if (!bShowEdges)
            {
                // Cache vertex i is the i-th collected vertex. The mapper ties index i to the
                // graphic ID that VertexIdMapper gives for that vertex's UniqueId, so a drawn
                // point can be traced back to its control vertex.
                for (int i = 0; i < aVertices.Size; i++)
                {
                    pMesh.Mesh.VBMesh.Vertices.Add((IwVector3f)aVertices[i].Point);
                    pMesh.Mapper.AddMapping(pMeshData.VertexIdMapper.GetGraphicID(aVertices[i].UniqueId), i);
                }

                // GenerateMesh runs only after all vertices and mappings are in place.
                pMesh.GenerateMesh(BuiltInVulkanEffects.FlatPoint);
            }

            return pMesh;
        }

        /// <summary>
        /// Creates the flat-shaded face cache of the given control mesh faces. Hidden faces are
        /// skipped; each visible face is fanned into triangles from its first vertex, grouped by
        /// material as in CreateShadedFaceGCMForSSBrep, and every triangle maps back to its face.
        /// </summary>
        public ShadedGraphicsCacheMesh CreateShadedFaceGCM(MeshTypes hMeshToCreate,
            IwPolyBrep pMeshData, IwTArray<IwPolyFace> aFacesToDraw)
        {
            // SortedDictionary keeps material IDs in ascending order; hidden faces are dropped
            // before grouping.
            var facesByMaterial = new SortedDictionary<int, List<IwPolyFace>>();
            foreach (IwPolyFace face in aFacesToDraw)
            {
                if (!face.IsVisible)
                    continue;
                if (!facesByMaterial.TryGetValue(face.MaterialID, out List<IwPolyFace> faces))
                    facesByMaterial[face.MaterialID] = faces = new List<IwPolyFace>();
                faces.Add(face);
            }

            var points = new IwTArray<IwVector3f>();
            var normals = new IwTArray<IwVector3f>();
            var indices = new IwTArray<int>();
            var materialStartIndices = new IwTArray<int>();
            var meshMapper = new MeshMapper();
            var faceVertices = new IwTArray<IwPolyVertex>();
            // The slot loop covers every ID from 0 up to the highest one used. With no visible
            // faces, maxMaterial is 0, so one empty slot is written.
            int maxMaterial = facesByMaterial.Count == 0 ? 0 : facesByMaterial.Keys.Max();
            // Example: one quad with material 0 and one triangle with material 2 give start
            // entries 0, 6 and 6, then the closing 9, so material 1 covers the empty range 6 to 6.
            // Faces with a MaterialID below 0 are grouped, but no slot reaches them.
            for (int material = 0; material <= maxMaterial; material++)
            {
                // One start entry per material slot, empty slots included.
                materialStartIndices.Add(indices.Size);
                if (!facesByMaterial.TryGetValue(material, out List<IwPolyFace> faces))
                    continue;
                foreach (IwPolyFace face in faces)
                {
                    // Each face gets its own copies of its vertex points, all carrying the face
                    // normal, so neighbouring faces share no vertex and each face is shaded flat.
                    face.GetPolyVertices(faceVertices);
                    var normal = (IwVector3f)face.GetNormal();
                    int first = points.Size;
                    foreach (IwPolyVertex vertex in faceVertices)
                    {
                        points.Add((IwVector3f)vertex.Point);
                        normals.Add(normal);
                    }
                    // Fan triangulation from the first vertex turns an n-sided face into n-2
                    // triangles. For a quad at first = 10 this adds (10,11,12) and (10,12,13). A
                    // face with fewer than three vertices adds points but no triangles.
                    for (int i = 1; i + 1 < faceVertices.Size; i++)
                    {
                        // indices.Size / 3 is read before the three indices are added, so it is
                        // the index of the triangle about to be written; each triangle therefore
                        // maps to its control face's UniqueId.
                        meshMapper.AddMapping(face.UniqueId, indices.Size / 3);
                        indices.Add(first);
                        indices.Add(first + i);
                        indices.Add(first + i + 1);
                    }
                }
            }
            // The closing entry ends the range of the last material.
            materialStartIndices.Add(indices.Size);
            // Compaction runs once, after every triangle mapping has been added.
            meshMapper.CompactMappping();

            // The cache receives the material instances together with the per-slot start entries,
            // so the triangles of slot k are the index range between entries k and k+1.
            var shadedMesh = new ShadedGraphicsCacheMesh(MaterialInstances.GetChildren<IwMaterialInstance>(), materialStartIndices,
                indices, points, normals, null, ObjectColor, GraphicsCacheObjType.Faces, true)
            {
                Mapper = meshMapper,
            };
            // Only the first subset receives the object's front and back face colours, copied
            // component by component.
            shadedMesh.Mesh.Subsets[0].Color = new ColorVector4f(ObjectColor.RF, ObjectColor.GF, ObjectColor.BF, ObjectColor.AF);
            shadedMesh.Mesh.Subsets[0].ColorBack = new ColorVector4f(ObjectColorBackFaces.RF, ObjectColorBackFaces.GF, ObjectColorBackFaces.BF, ObjectColorBackFaces.AF);
            return shadedMesh;
        }

        /// <summary>
        /// Creates the shaded face, screen space edge and screen space point caches for the mesh
        /// and assigns them to the mesh collection. While sectioning is active the cross-section
        /// caches are created as well.
        /// </summary>
        public void CreateMesh(
            MeshTypes hMeshToCreate,
             IwPolyBrep pMeshData,
             IwTArray<IwPolyFace> faceSubset = null,
            bool showControlFacesDuringSectioning = false)    // For Sectioning only! this parameter will cause the control to be updated for the duration of cross-section graphic creation. 
        {
            VPGASubDObject Data = this;

            // The edge and point caches are built directly from faceSubset. The shaded cache gets
            // either the subset or all faces, and CreateShadedFaceGCM filters out hidden faces
            // itself.
            var edgeGCM = CreateScreenEdgeGCM(hMeshToCreate, pMeshData, faceSubset);
            var pointGCM = CreateScreenPointGCM(hMeshToCreate, pMeshData, faceSubset);

            IwTArray<IwPolyFace> aFacesToDraw = null;
            if (faceSubset == null)
            {
                aFacesToDraw = pMeshData.GetPolyFaces();
            }
            else
            {
                aFacesToDraw = faceSubset;
            }

            var shadedMeshGCM = CreateShadedFaceGCM(hMeshToCreate, pMeshData, aFacesToDraw);
            
            //Section
            ShadedGraphicsCacheMesh Sec_FaceGCM = null;
            ScreenSpaceEdgeGCM Sec_EdgeGCM = null;

            // Cross-section caches are made only while sectioning is on; otherwise both stay null
            // and the collection is assigned without them. showControlFacesDuringSectioning is
            // passed straight to that call.
            bool isSectioningActive = Global.OpenContext.GraphicObjContainer.SectioningActive;
            if (isSectioningActive)
            {
                Sec_EdgeGCM = GraphicObjContainer.CreateCrossSectionMesh(shadedMeshGCM, edgeGCM, pointGCM, showControlFacesDuringSectioning, out Sec_FaceGCM, this);
            }
            // AssignMeshCollection stores all five caches under hMeshToCreate.
            Data.AssignMeshCollection(hMeshToCreate, shadedMeshGCM, edgeGCM, pointGCM, Sec_EdgeGCM, Sec_FaceGCM);
        }
        public void DeleteMesh(MeshTypes hMeshToDelete)
        {
            ClearMeshCollection(hMeshToDelete);
        }

        /// <summary>
        /// Hides the faces in aSplitFaceIDs in the caches of the mesh identified by hBaseMesh,
        /// together with the edges and vertices of those faces in the screen space caches.
        /// </summary>
        /// <param name="hBaseMesh"></param>
        /// <param name="aSplitFaceIDs"></param>
        /// <param name="hSplitMesh"></param>
        public void SplitMesh(MeshTypes hBaseMesh,
            HashSet<int> aSplitFaceIDs, MeshTypes hSplitMesh, MeshTypes hRestoreData)
        {
            // If there is no collection under hBaseMesh, or it holds no shaded cache, nothing is
            // hidden.
            var meshCollection = GetMeshCollection(hBaseMesh);
            if (meshCollection == null)
            {
                return;
            }

            var baseShadedGCM = meshCollection.ShadedMeshGCM;

            //We show the wires from both the base and the split mesh. There is a question of how extrusions work,
            //congruent or not.
            var baseScreenMeshEdgeGCM = meshCollection.ScreenMeshEdgeGCM;
            var baseScreenMeshPointGCM = meshCollection.ScreenMeshPointGCM;

            //Active Sectioning
            var sectionScreenMeshEdgeGCM = meshCollection.AuxScreenMeshEdgeGCM;

            if (baseShadedGCM == null)
            {
                //Nothing to Split!
                return;
            }

            // The face IDs are copied into an IwTArray because the mapper lookups take that array
            // type; the set's iteration order decides the copy order.
            IwTArray<int> aSplitFaceArray = new();
            foreach (int s in aSplitFaceIDs)
            {
                aSplitFaceArray.Add(s);
            }

            var shadedGCMList = new IwTArray<ShadedGraphicsCacheMesh>();

            // A joined mesh holds several shaded caches, and a face may lie in any of them, so
            // every child cache is searched with the same face IDs.
            if (baseShadedGCM is CompositeShadedGraphicsCacheMesh)
            {
                //this mesh has been joined and is actually composed of multiple ShadedGCMs
                var compMesh = baseShadedGCM as CompositeShadedGraphicsCacheMesh;
                shadedGCMList.Append(compMesh.ShadedCaches);
            }
            else
            {
                shadedGCMList.Add(baseShadedGCM);
            }

            //we have to go through and hide the faces in all shaded mehses
            foreach (var shadedGCM in shadedGCMList)
            {
                // The mapper turns control face UniqueIds into the cache's own element IDs, and
                // those elements are then hidden.
                var glMeshIDs = shadedGCM.Mapper.GetCorrespondingMeshIDs(aSplitFaceArray);
                shadedGCM.HideEntities(glMeshIDs);
            }

            //and for screen mesh edges
            if (sectionScreenMeshEdgeGCM != null)
            {
                // The section edge cache is searched with the same face IDs as the shaded caches.
                var sectionGlMeshIDs = sectionScreenMeshEdgeGCM.Mapper.GetCorrespondingMeshIDs(aSplitFaceArray);
                sectionScreenMeshEdgeGCM.HideEntities(sectionGlMeshIDs);
            }

            //Replacing Control Mesh
            if (baseScreenMeshEdgeGCM != null)
            {
                // Edges are taken from SubDExec.ControlMesh rather than from the collection; any
                // face ID that resolves to no face is skipped.
                var baseControlMesh = SubDExec.ControlMesh;
                var edgeSet = new HashSet<int>();
                var aTmpEdges = new IwTArray<IwPolyEdge>(8);
                foreach (int faceID in aSplitFaceIDs)
                {
                    var face = baseControlMesh.IDMappersGetPolyFace(faceID);
                    if (face != null)
                    {
                        face.GetPolyEdges(aTmpEdges);
                        for (int eid = 0; eid < aTmpEdges.Size; eid++)
                        {
                            var edge = aTmpEdges[eid];
                            // The radial partner's ID is gathered as well, because
                            // UpdateScreenSpaceMeshes may register a line under either side's
                            // UniqueId. The set keeps each ID once, so an edge shared by two split
                            // faces is looked up only once.
                            if (edge.Radial != null)
                            {
                                if (!edgeSet.Contains(edge.Radial.UniqueId))
                                {
                                    edgeSet.Add(edge.Radial.UniqueId);
                                }
                            }
                            if (!edgeSet.Contains(edge.UniqueId))
                            {
                                edgeSet.Add(edge.UniqueId);
                            }
                        }
                    }
                }
                {
                    var aCage = new IwTArray<int>();
                    foreach (int edgeId in edgeSet)
                    {
                        // One edge ID may map to several graphic elements; all of them are
                        // collected before a single HideEntities call.
                        var glIDs = baseScreenMeshEdgeGCM.GetMeshFacesOfPolyEdge(edgeId);
                        foreach (var id in glIDs)
                        {
                            aCage.Add(id);
                        }
                    }

                    baseScreenMeshEdgeGCM.HideEntities(aCage);
                    SetScreenSpaceEdgeMeshAttributes(hBaseMesh);
                }
            }
            if (baseScreenMeshPointGCM != null)
            {
                var baseControlMesh = SubDExec.ControlMesh;
                // vertexSet drops repeated vertex objects and vertexMap drops repeated UniqueIds.
                // As a SortedList, vertexMap also yields the IDs in ascending order for the
                // lookups below.
                var vertexSet = new HashSet<IwPolyVertex>();
                var vertexMap = new SortedList<int, int>();
                var aVertices = new IwTArray<IwPolyVertex>(8);

                foreach (int faceID in aSplitFaceIDs)
                {
                    var face = baseControlMesh.IDMappersGetPolyFace(faceID);
                    if (face != null)
                    {
                        face.GetPolyVertices(aVertices);
                        for (int eid = 0; eid < aVertices.Size; eid++)
                        {
                            var vertex = aVertices[eid];

                            if (!vertexSet.Contains(vertex))
                            {
                                vertexSet.Add(vertex);

                                if (!vertexMap.ContainsKey(vertex.UniqueId))
                                {
                                    vertexMap.Add(vertex.UniqueId, vertex.UniqueId);
                                }
                            }
                        }
                    }
                }

                {
                    var aCage = new IwTArray<int>();
                    var aTempFaceArray = new IwTArray<int>();
                    foreach (int vid in vertexMap.Values)
                    {
                        // GetMeshFacesOfPolyVertex fills aTempFaceArray for one vertex, and its
                        // contents are appended to aCage before the next vertex reuses the array.
                        baseScreenMeshPointGCM.GetMeshFacesOfPolyVertex(vid, aTempFaceArray);
                        aCage.Append(aTempFaceArray);
                    }

                    baseScreenMeshPointGCM.HideEntities(aCage);
                    SetScreenSpaceVertexMeshAttributes(hBaseMesh);
                }
            }
            // These lines read the base edge cache only when it is present. A collection that
            // has points but no edge cache yields zero here.
            int meshid = baseScreenMeshEdgeGCM?.Mapper.MeshIdToUniqueId.Size ?? 0;
            int numCylinders = baseScreenMeshEdgeGCM?.NumCylinders ?? 0;
        }

        public ShadedGraphicsCacheMesh JoinShadedMeshes(MeshTypes hBaseMesh,
            ShadedGraphicsCacheMesh baseShadedGCM,
            ShadedGraphicsCacheMesh splitShadedGCM)
        {
            // Joining is delegated to the base cache's JoinWith, with the split cache as the
            // argument.
            return baseShadedGCM.JoinWith(splitShadedGCM);
        }

        /// <summary>
        /// Joins the object in hSplitMeshOrRestoreData with the object identified by hBaseMesh
        /// and clears the hSplitMesh handle on this VPGASubDObject.
        /// </summary>
        public void JoinMeshes(MeshTypes hBaseMesh, MeshTypes hSplitMeshOrRestoreData, HashSet<int> aSplitFaceIDs)
        {
            var splitMeshCollection = GetMeshCollection(hSplitMeshOrRestoreData);
            var baseMeshCollection = GetMeshCollection(hBaseMesh);

            // If either collection is missing, both handles are cleared and nothing is joined.
            if (splitMeshCollection == null || baseMeshCollection == null)
            {
                ClearMeshCollection(hSplitMeshOrRestoreData);
                ClearMeshCollection(hBaseMesh);
                return;
            }

            var splitShadedGCM = splitMeshCollection.ShadedMeshGCM;
            var baseShadedGCM = baseMeshCollection.ShadedMeshGCM;
            var shadedMeshGCM = JoinShadedMeshes(hBaseMesh, baseShadedGCM, splitShadedGCM);

            var screenMeshEdgeGCMSplit = splitMeshCollection.ScreenMeshEdgeGCM;
            var screenMeshEdgeGCMBase = baseMeshCollection.ScreenMeshEdgeGCM;

            var screenMeshEdgeGCM = screenMeshEdgeGCMBase;

            // Lines are joined only when the split has an edge cache and the base cache has at
            // least one cylinder. Otherwise the base edge cache is kept as it is and the split
            // edge cache is not carried over.
            if (screenMeshEdgeGCMSplit != null && screenMeshEdgeGCMBase.NumCylinders > 0)
            {
                screenMeshEdgeGCM = screenMeshEdgeGCMBase.JoinWith(screenMeshEdgeGCMSplit) as ScreenSpaceEdgeGCM;
                // The joined cache gets DrawOverReferenceGeom set again from this object.
                screenMeshEdgeGCM.DrawOverReferenceGeom = DrawOverReferenceMesh;
            }

            var screenMeshPointGCMSplit = splitMeshCollection.ScreenMeshPointGCM;
            var screenMeshPointGCMBase = baseMeshCollection.ScreenMeshPointGCM;

            var screenMeshPointGCM = screenMeshPointGCMBase;
            // Points follow the same rule, using the base cache's vertex count in place of the
            // cylinder count.
            if (screenMeshPointGCMSplit != null && screenMeshPointGCMBase.Mesh.VBMesh.Vertices.Size > 0)
            {
                screenMeshPointGCM = screenMeshPointGCMBase.JoinWith(screenMeshPointGCMSplit) as ScreenSpacePointGCM;
                screenMeshPointGCM.DrawOverReferenceGeom = DrawOverReferenceMesh;
            }

            int meshid = screenMeshEdgeGCM.Mapper.MeshIdToUniqueId.Size;
            int numCylinders = screenMeshEdgeGCM.NumCylinders;

            //Active Sectioning
            ScreenSpaceEdgeGCM Sec_ScreenGCM = null;
            ShadedGraphicsCacheMesh Sec_ShadedGCM = null;
            // Cross sections are rebuilt only for the StaticControlMesh and StaticSubDMesh
            // handles, always with control faces shown. For any other handle, or with sectioning
            // off, the section caches are assigned as null.
            if (Global.OpenContext.GraphicObjContainer.SectioningActive)
            {
                if (hBaseMesh == MeshTypes.StaticControlMesh)
                {
                    Sec_ScreenGCM = GraphicObjContainer.CreateCrossSectionMesh(shadedMeshGCM, screenMeshEdgeGCM, screenMeshPointGCM, true, out Sec_ShadedGCM, this);
                }
            }
            if (Global.OpenContext.GraphicObjContainer.SectioningActive)
            {
                if (hBaseMesh == MeshTypes.StaticSubDMesh)
                {
                    Sec_ScreenGCM = GraphicObjContainer.CreateCrossSectionMesh(shadedMeshGCM, screenMeshEdgeGCM, screenMeshPointGCM, true, out Sec_ShadedGCM, this);
                }
            }
            // The base handle is reassigned first, and the split handle is cleared last, after all
            // of its caches have been read.
            AssignMeshCollection(hBaseMesh,
                shadedMeshGCM, screenMeshEdgeGCM, screenMeshPointGCM, Sec_ScreenGCM, Sec_ShadedGCM);

            SetScreenSpaceEdgeMeshAttributes(hBaseMesh);

            ClearMeshCollection(hSplitMeshOrRestoreData);
        }

        public void UpdateScreenSpaceMeshes(IwSSBrep pMeshData,
            ScreenSpacePointGCM screenPointGCM, ScreenSpaceEdgeGCM screenEdgeGCM,
            IwTArray<IwSSFace> faceSubSet)
        {
            // The SubDCage display mode hides both lines and points, whatever HideEdges and
            // HideVertices hold.
            bool bHideEdges = HideEdges || DisplayMode == SubDDisplayMode.SubDCage;
            bool bHideVertices = HideVertices || DisplayMode == SubDDisplayMode.SubDCage;

            // Both caches are cleared up front, so a hidden kind ends up empty rather than keeping
            // its earlier contents.
            screenEdgeGCM.Clear();
            screenPointGCM.Clear();

            IwTArray<IwVector3f> aEdgeVertices = null;
            if (bHideEdges == false)
            {
                // aEdgeVertices is the cache's own vertex array, so adding to it fills the cache
                // directly. It stays null when edges are hidden, and every use below is guarded by
                // the same flag.
                aEdgeVertices = screenEdgeGCM.Mesh.VBMesh.Vertices;
            }

            IwTArray<IwVector3f> aPointVertices = null;
            if (bHideVertices == false)
            {
                aPointVertices = screenPointGCM.Mesh.VBMesh.Vertices;
            }

            IwTArray<IwSSFace> aFaces = null;
            var pAllSSEdges = new IwTArray<IwSSEdge>();
            var pTmp = new IwTArray<IwSSEdge>();
            // With a subset, edges are gathered face by face, so an edge seen from two faces
            // appears twice. That is harmless, because the loop below only resets a flag on each
            // one.
            if (faceSubSet == null)
            {
                aFaces = new IwTArray<IwSSFace>();
                pMeshData.GetSSFaces(aFaces, true);
                //After the above, aFaces holds faces that are both visible and not -visible
                //This method is also getting all edges including duplicates and hidden edges.
                pMeshData.GetSSEdges(pAllSSEdges);
            }
            else
            {
                aFaces = faceSubSet;
                for (int i = 0; i < aFaces.Size; i++)
                {
                    aFaces[i].GetSSEdges(pTmp);
                    for (int j = 0; j < pTmp.Size; j++)
                    {
                        pAllSSEdges.Add(pTmp[j]);
                    }
                }
            }

            int numFaces = aFaces.Size;
            IwSSFace[] pFaces = aFaces.DataArray;

            int numEdges = pAllSSEdges.Size;
            IwSSEdge[] pAllSSEdgesArray = pAllSSEdges.DataArray;
            for (int i = 0; i < numEdges; i++)
            {
                // m_long serves as a visited flag: 0 means not yet handled and 99 means handled.
                // Every edge in scope is reset first so that values left from an earlier pass
                // don't cause edges to be skipped.
                pAllSSEdgesArray[i].m_long = 0;
            }

            int idx = 0;
            int idx2 = 0; // Seperate index counter for each as they are considerably different traversals
            var vVisitedVerts = new HashSet<IwSSVertex>();
            for (int i = 0; i < numFaces; i++)
            {
                var pFace = pFaces[i];
                //there was a limit to one subD per execution, so the controlmesh set on exec was always the same as the one for 
                //this data. Now I have to make sure we are drawing the right edges.
                if (((pFace.ControlMeshParent as IwPolyFace)).IsVisible)
                {
                    pFace.GetSSEdges(pTmp);
                    int numEdgesTmp = pTmp.Size;
                    IwSSEdge[] pEdges = pTmp.DataArray;
                    for (int j = 0; j < numEdgesTmp; j++)
                    {
                        var pEdge = pEdges[j];
                        // Marking both the edge and its Mate means the line between two faces is
                        // emitted only once, from whichever face is reached first.
                        if (pEdge.m_long == 0)
                        {
                            pEdge.m_long = 99;
                            IwSSEdge pMateEdge = pEdge.Mate;
                            if (pMateEdge != null)
                                pMateEdge.m_long = 99;

                            // Only edges whose ControlMeshParent is an IwPolyEdge become lines.
                            // Other edges are still marked and can still add a vertex.
                            if (!bHideEdges && pEdge.ControlMeshParent is IwPolyEdge)
                            {
                                var nextEdge = pEdge.ControlMeshParent as IwPolyEdge;

                                //!! Hacked radial...should never happen
                                if (nextEdge.Radial != null && (nextEdge.UniqueId > nextEdge.Radial.UniqueId)
                                    && nextEdge.Radial.PolyFace != null)
                                {
                                    nextEdge = nextEdge.Radial;
                                }
                                // Line idx runs from the edge's m_vertex to the m_vertex of its
                                // CCWE, which gives two vertices per line, each with an AuxData1f
                                // value of 1.0 alongside.
                                screenEdgeGCM.Mapper.AddMapping(nextEdge.UniqueId, idx++);
                                aEdgeVertices.Add((IwVector3f)pEdge.m_vertex.m_point);
                                aEdgeVertices.Add((IwVector3f)pEdge.CCWE.m_vertex.m_point);

                                screenEdgeGCM.Mesh.VBMesh.AuxData1f.Add(1.0f);
                                screenEdgeGCM.Mesh.VBMesh.AuxData1f.Add(1.0f);
                            }
                            if (!bHideVertices)
                            {
                                // Each edge contributes its start vertex. vVisitedVerts keeps a
                                // vertex that starts several edges from being added twice, and
                                // only vertices with an IwPolyVertex parent are drawn and mapped
                                // to that parent's UniqueId.
                                IwSSVertex next = pEdge.m_vertex;
                                var mapPoint = pEdge.m_vertex.ControlMeshParent as IwPolyVertex;
                                if (mapPoint != null && !vVisitedVerts.Contains(next))
                                {
                                    vVisitedVerts.Add(next);
                                    aPointVertices.Add((IwVector3f)pEdge.m_vertex.m_point);
                                    screenPointGCM.Mapper.AddMapping(mapPoint.UniqueId, idx2++);
                                }
                            }
                        }
                    }
                }
            }
            // GenerateMesh turns the collected vertices into rounded lines or flat points, and
            // runs only for the kinds that are not hidden.
            if (!bHideEdges)
            {
                screenEdgeGCM.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
            }
            if (!bHideVertices)
            {
                screenPointGCM.GenerateMesh(BuiltInVulkanEffects.FlatPoint);
            }
        }


        /// <summary>
        /// Updates the VBMesh caches for the ShadedGridMeshes and Screen Space Meshes.
        /// This does not do any topological editing to the mesh and instead just
        /// pulls new geometric data from the sub division entity and updates the 
        /// vertex buffer cache. This method does assume that the number of 
        /// vertices and triangles are the same in the Sub Division entity and 
        /// the shaded grid mesh cache. It also assumes it is called from the OpenGL thread.
        /// 
        /// It assumes that the topology is being left alone. This is for use in 
        /// the editing mode (e.g. interactive editing of vertices in SubD mode or Trans editing).
        /// </summary>
        public void UpdateMeshGeometry(MeshTypes meshType, IwSSBrep pMeshData)
        {
            var meshCollection = GetMeshCollection(meshType);
            if (meshCollection == null)
            {
                return;
            }

            bool bHideEdges = HideEdges || DisplayMode == SubDDisplayMode.SubDCage;

            // The screen caches are rebuilt only when lines or points are showing; with both
            // hidden this step is skipped.
            if ((HideVertices || DisplayMode == SubDDisplayMode.SubDCage) && bHideEdges == true)
            {
                //noop
            }
            else
            {
                var screenMeshEdgeGCM = meshCollection.ScreenMeshEdgeGCM;
                var screenMeshPointGCM = meshCollection.ScreenMeshPointGCM;

                UpdateScreenSpaceMeshes(pMeshData, screenMeshPointGCM, screenMeshEdgeGCM, null);

            }

            var aColors = new IwTArray<IwVector3d>();
            var symDesc = SubDExec.GetSymmetryDescription();
            // Normals are recalculated with the symmetry description first. Positions are then
            // copied into an array of preset size, so point i matches SS vertex i, which the
            // shaded cache's fixed vertex count relies on.
            pMeshData.CalculateVertexNormals(true, symDesc, null);
            IwTArray<IwSSVertex> aVertices = pMeshData.GetSSVertexArray();
            var aPoints = new IwTArray<IwVector3f>(aVertices.Size, aVertices.Size);
            for (int i = 0; i < aVertices.Size; i++)
            {
                aPoints[i] = (IwVector3f)aVertices[i].m_point;
            }


            // Curvature and Distance modes fill aColors with one colour per vertex; other modes
            // leave it empty.
            if (ShaderDisplay == ShaderDisplayStyle.Curvature)
            {
                HSLColor.CalculateCurvatureColorsForSSVertices(aVertices, pMeshData, aColors);
            }
            else if (ShaderDisplay == ShaderDisplayStyle.Distance)
            {
                var aDistance = new IwTArray<IwVector3d>(aVertices.Size, aVertices.Size);
                HSLColor.CalculateDistanceColorsBetweenSSVertexAndReferenceGeometry(SubDExec.ControlMesh, aVertices,
                    aColors, aDistance);
            }

            IwMatrix transformMatrix = null;
            // The mirror transform is used only when symmetry is on and both sides are visible;
            // otherwise null is passed to SetVertices.
            if (SubDExec.UsingSymmetry == true && SubDExec.BothSidesOfSymmetryAreVisible == true)
            {
                transformMatrix = GetMirrorTransform(2);
            }

            // In these two modes the colour array replaces m_vertexNormals on the brep, so
            // SetVertices below receives colours where the normals go.
            if (ShaderDisplay == ShaderDisplayStyle.Curvature
                || ShaderDisplay == ShaderDisplayStyle.Distance)
            {
                int count = aPoints.Size;
                pMeshData.m_vertexNormals = aColors;
            }

            var shadedGridMesh = meshCollection.ShadedMeshGCM;

            if (shadedGridMesh != null)
            {
                //Sets vertices and vertex normals, using the mirror transform when both sides of the symmetry are visible.
                shadedGridMesh.SetVertices(aPoints, ExtensionMethodsTopLevel.GetIwVector3fArray(pMeshData.m_vertexNormals), null, transformMatrix);

                // When the collection holds a section edge cache, that cache is cleared and the
                // cross section is rebuilt from the updated caches.
                if (meshCollection.AuxScreenMeshEdgeGCM != null)
                {
                    meshCollection.AuxScreenMeshEdgeGCM.Clear();

                    ShadedGraphicsCacheMesh aux_FaceGCM = null;
                    var aux_EdgeGCM = GraphicObjContainer.CreateCrossSectionMesh(
                            meshCollection.ShadedMeshGCM, meshCollection.ScreenMeshEdgeGCM,
                            meshCollection.ScreenMeshPointGCM,
                            true, out aux_FaceGCM, this);

                    //Swap out the caches with the new ones.
                    var swapMeshCollection = new MeshCollection(this, meshCollection.MeshType);
                    swapMeshCollection.ScreenMeshEdgeGCM = meshCollection.ScreenMeshEdgeGCM;
                    meshCollection.ScreenMeshEdgeGCM = null;

                    swapMeshCollection.ScreenMeshPointGCM = meshCollection.ScreenMeshPointGCM;
                    meshCollection.ScreenMeshPointGCM = null;

                    swapMeshCollection.ShadedMeshGCM = meshCollection.ShadedMeshGCM;
                    // The shaded cache moves to the new collection as well. The old reference is
                    // set to null only when a new section face cache was built; otherwise both
                    // collections point to the same shaded cache at assignment.
                    if (aux_FaceGCM != null)
                    {
                        swapMeshCollection.AuxShadedMeshGCM = aux_FaceGCM;
                        meshCollection.ShadedMeshGCM = null;
                    }

                    if (aux_EdgeGCM != null)
                    {
                        swapMeshCollection.AuxScreenMeshEdgeGCM = aux_EdgeGCM;
                    }

                    // The new collection is assigned under the same meshType that the old one was
                    // read from.
                    AssignMeshCollection(meshType, swapMeshCollection);
                }
            }
        }

        #endregion //mesh display

        #region "Subdivision Conversion"

        /// <summary>
        /// A BackgroundWorker subclass that carries the conversion inputs and result slots as
        /// public fields, so one object serves as both the worker and its argument set.
        /// </summary>
        public class BrepFromSubDArguments : BackgroundWorker
        {
            public VPGASubDObject subD;

            public SubDConversionType conversionType;

            public IwSSExec.SubDQuality subdivisionQuality;

            /// <summary>
            /// Number of iterations of subdivision to perform. Equally used for all surfaces.
            /// </summary>
            public int subdivisionLevels;

            /// <summary>
            /// Same as subdivisionLevels, normally 1 extra subdivision.
            /// </summary>
            public int finerSubdivisionLevels;

            public bool optimizeForShrinkWrap;

            public IwBrep resultBrep;

            public IwSubDToBrepTags subdToBrepTags;

        }

        #endregion //conversion

    }
}
