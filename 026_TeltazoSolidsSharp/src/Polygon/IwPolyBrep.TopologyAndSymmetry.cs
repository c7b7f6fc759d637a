/*
 * Rebuilds a polygon brep's linked topology from flat index-based data, and edits that topology in
 * place: merging shells and wire vertices, mirroring, collecting faces and vertices, and expanding
 * a symmetric part into a full body. MakeTopologyFromData works in dependency order. It creates
 * vertices, then edges, faces and loops, regions and shells, and only then resolves the index
 * links between them, because those indices may point forward into arrays that are not yet filled.
 * The two Explode methods share one pattern: copy faces into a temporary brep, transform it, strip
 * attribute 325, copy the faces back into this brep, sew, and chain the two copy maps into one map
 * per pass. MergeShells reuses the shared m_threadPolyFaces array as scratch space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyBrep : IwListOwner, ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// <para>Imports topology from an IwPolyBrepData.</para>
        /// </summary>
        public void MakeTopologyFromData(IwPolyBrepData pPolyBrepData, IwTArray<IwAttribute> rAllAttributes)
        {
            // Every cross reference in the data (start vertex, loop range, edge range, shell
            // range, face range, mate, radial, next-edge) is an index into the matching data
            // array. Each new object is therefore stored at the same index as its data record, so
            // those indices resolve directly into vArray, eColl and polyFaceArray.
            IwPolyBrepData ptrBData = pPolyBrepData;
            m_lNextPersistentID = pPolyBrepData.m_lNextPersistentId;
            m_isNonManifold = pPolyBrepData.m_isNonManifold;
            bool hasAttributes = false;

            // An empty attribute table turns off every attribute copy below, including the
            // per-vertex, per-edge, per-face, per-loop, per-region and per-shell copies, since all
            // of them check this flag.
            if (rAllAttributes.Size > 0)
            {
                hasAttributes = true;
            }

            // m_Attribute holds indices into rAllAttributes. Each referenced attribute is attached
            // to the brep itself, and AddAttributeUniquely keeps an index listed twice from
            // attaching the same attribute twice.
            var lpAllAttributeIndexes = ptrBData.m_Attribute;

            if (hasAttributes && lpAllAttributeIndexes != null)
            {
                for (int i = 0; i < lpAllAttributeIndexes.Size; ++i)
                {
                    int iAttIndex = lpAllAttributeIndexes[i];
                    var pAttribute = rAllAttributes[iAttIndex];
                    AddAttributeUniquely(pAttribute);
                }
            }

            m_dTolerance = ptrBData.m_Tolerance;

            // pIwArray serves as the index-to-vertex table for edge start vertices and vertex edge
            // lists, and it is later handed to the vertex id mapper.
            int iNVerts = ptrBData.m_Vertex.Size;
            var pIwArray = new IwTArray<IwPolyVertex>();
            pIwArray.SetSize(iNVerts);
            IwPolyVertex[] vArray = pIwArray.DataArray;

            IwPolyVertexData[] v = ptrBData.m_Vertex.DataArray;
            IwPolyEdgeData[] e = ptrBData.m_Edge.DataArray;
            IwPolyLoopData[] l = ptrBData.m_Loop.DataArray;
            IwPolyFaceData[] f = ptrBData.m_Face.DataArray;
            int maxUniqId1 = 0;

            for (int i = 0; i < iNVerts; i++)
            {
                IwVector3d vec3Point = v[i].m_point;
                double dTol = v[i].m_tol;
                IwPolyVertex pNewPolyVert = new IwPolyVertex(vec3Point, dTol);
                pNewPolyVert.UniqueId = v[i].m_uniqueId;

                pNewPolyVert.PersistentID = v[i].m_persistentID;
                // The highest stored unique id is tracked so that the id mapper built after the
                // edge loop can cover every existing id.
                maxUniqId1 = Math.Max(maxUniqId1, pNewPolyVert.UniqueId);
                pNewPolyVert.SetAllFlags((ListNodeBitFlags)v[i].m_bitFlags);


                if (hasAttributes)
                {
                    IwTopology.CopyAttributesToObject(pNewPolyVert, v[i].m_attributes, rAllAttributes);

                }

                // PostInsert appends the vertex to the brep's vertex list, so the list keeps the
                // same order as the data.
                this.m_pVertexListHead.PostInsert(pNewPolyVert);

                vArray[i] = pNewPolyVert;

            }

            // iterate through the Edge data
            int iNEs = ptrBData.m_Edge.Size;
            IwTArray<IwPolyEdge> iwEdgeArray = new IwTArray<IwPolyEdge>();
            iwEdgeArray.SetSize(iNEs);
            IwPolyEdge[] eColl = iwEdgeArray.DataArray;

            int maxUniqueEdgeId = 0;
            for (int i = 0; i < iNEs; i++)
            {
                // Edges are created with their radial and at-vertex links cleared. The real links
                // are set in the last loop of this method, once every edge in eColl exists.
                IwPolyEdge pNewE = new IwPolyEdge(e[i].m_Tolerance);
                eColl[i] = pNewE;
                pNewE.SetAllFlags((ListNodeBitFlags)e[i].m_lFlags);

                if (hasAttributes)
                {
                    IwTopology.CopyAttributesToObject(pNewE, e[i].m_attributes, rAllAttributes);

                }
                pNewE.m_lUniqueId = e[i].m_lUniqueId;
                pNewE.PersistentID = e[i].m_lPersistentID;


                pNewE.m_pNextRadialE = null;
                pNewE.m_pLastRadialE = null;
                pNewE.m_pNextEdgeAtV = null;
                pNewE.m_pLastRadialE = null;
                // m_lStartVertex indexes the vertex array built above, so it must be below
                // iNVerts.
                int ccVertIndex = e[i].m_lStartVertex;
                IwPolyVertex pCurrVert = vArray[ccVertIndex];
                pNewE.m_pVertex = pCurrVert;


                // Auxiliary vertex-normal data is attached only for an index from 1 to 99999998;
                // 0, negative values and 99999999 leave m_pAuxData unset. AddUser records that
                // this edge now also refers to the shared entry.
                int iAuxolyD = e[i].m_nFormatVertNormal;
                if ((iAuxolyD > 0) && (iAuxolyD < 99999999))
                {
                    pNewE.m_pAuxData = ptrBData.m_VertNormal[iAuxolyD];
                    ptrBData.m_VertNormal[iAuxolyD].AddUser();
                }



                maxUniqueEdgeId = Math.Max(maxUniqueEdgeId, pNewE.m_lUniqueId);
            }

            // The mapper bound is the larger of the highest id seen and the count plus one. For
            // example, 10 vertices with ids up to 4 give 11, while ids up to 25 give 25.
            maxUniqId1 = Math.Max(maxUniqId1, pIwArray.Size + 1);
            this.VertexIdMapper = new IwUniqueIdMapper<IwPolyVertex>(pIwArray, maxUniqId1);

            int maxFaceId = 0;
            // edgeMax ends as the highest edge index used by any loop, or -1 if no loop has edges.
            // Every edge after it is treated as a wire edge further down.
            int edgeMax = -1;
            IwTArray<IwPolyFace> iwPolyFaceArray = new IwTArray<IwPolyFace>();
            int ccNFs = ptrBData.m_Face.Size;
            iwPolyFaceArray.SetSize(ccNFs);

            IwPolyFace[] polyFaceArray = iwPolyFaceArray.DataArray;
            for (int j = 0; j < ccNFs; j++)
            {
                IwPolyFace pNewF = new IwPolyFace(f[j].m_tol, null, null, null);
                polyFaceArray[j] = pNewF;
                pNewF.SetAllFlags((ListNodeBitFlags)f[j].m_bitFlags);


                if (hasAttributes)
                {
                    IwTopology.CopyAttributesToObject(pNewF, f[j].m_attributes, rAllAttributes);
                }
                pNewF.m_lUserLong1 = f[j].m_userLong1;
                pNewF.UniqueId = f[j].m_uniqueId;
                pNewF.PersistentID = f[j].m_persistantID;
                maxFaceId = Math.Max(maxFaceId, pNewF.UniqueId);


                pNewF.m_lSmoothGroup = f[j].m_smoothGroup;
                pNewF.m_vNormal = f[j].m_normal;
                pNewF.m_vSphereCenter = f[j].m_center;
                pNewF.m_dMaxDeviation = f[j].m_maxDeviation;
                pNewF.m_mate = null;

                // A face's loops occupy a contiguous run of the loop array, starting at
                // m_startPolyLoop. For example, start 3 with count 2 uses loops 3 and 4. Each
                // loop's edges are likewise a contiguous run beginning at m_startPolyEdge.
                int loopsCount = f[j].m_numPolyLoops;
                int iBLoop = f[j].m_startPolyLoop;
                for (int k = 0; k < loopsCount; k++)
                {
                    int loopIndex = iBLoop + k;
                    var pNewL = new IwPolyLoop(pNewF);
                    pNewL.SetAllFlags((ListNodeBitFlags)l[loopIndex].m_bitFlags);
                    if (hasAttributes)
                        IwTopology.CopyAttributesToObject(pNewL, l[loopIndex].m_attributes, rAllAttributes);
                    // Only the outer loop keeps the face's orientation. Every other loop of the
                    // face is marked opposite.
                    pNewL.m_eOrientation = IwOrientationType.SameOrientation;
                    if (!l[loopIndex].m_outerLoop)
                    {
                        pNewL.m_eOrientation = IwOrientationType.OppositeOrientation;
                    }

                    pNewL.m_bClosed = l[loopIndex].m_closed;

                    int ccNEs = l[loopIndex].m_numPolyEdge;
                    int ccBE = l[loopIndex].m_startPolyEdge;
                    for (int m = 0; m < ccNEs; m++)
                    {
                        int ccCurrEIndex = ccBE + m;
                        edgeMax = Math.Max(edgeMax, ccCurrEIndex);

                        IwPolyEdge pCurrE = eColl[ccCurrEIndex];
                        // Appending in data order rebuilds each loop's edge sequence exactly as
                        // stored.
                        pNewL.PostInsert(pCurrE);
                    }

                }
            }

            // Mates are resolved only after all faces exist, because a mate index may refer to a
            // later face. In a non-manifold brep every face must have a mate, and -1 triggers the
            // assertion.
            if (this.m_isNonManifold)
            {
                for (int i = 0; i < ccNFs; i++)
                {
                    int ccMatedIndex = f[i].m_mate;
                    if (ccMatedIndex != -1)
                    {
                        polyFaceArray[i].m_mate = polyFaceArray[ccMatedIndex];
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
            }

            maxFaceId = Math.Max(maxFaceId, iwPolyFaceArray.Size + 1);
            // The face mapper is built only after the mate pass, using the same max rule as for
            // vertices.
            FaceIdMapper = new IwUniqueIdMapper<IwPolyFace>(iwPolyFaceArray, maxFaceId);

            // iterate throug the region data
            for (int i = 0; i < ptrBData.m_Regions.Size; i++)
            {
                // Each region takes a contiguous run of shell records, and each shell takes a
                // contiguous run of faces from polyFaceArray, in the same way loops take edges.
                IwPolyRegion polyRegion = new IwPolyRegion(this);
                polyRegion.SetAllFlags((ListNodeBitFlags)ptrBData.m_Regions[i].m_bitFlags);
                if (hasAttributes)
                    IwTopology.CopyAttributesToObject(polyRegion, ptrBData.m_Regions[i].m_attributes, rAllAttributes);
                var ccShellCount = ptrBData.m_Regions[i].m_numPolyShells;
                for (int k = 0; k < ccShellCount; k++)
                {

                    IwPolyShell polyShell = new IwPolyShell(polyRegion);

                    int ccShellIndex = ptrBData.m_Regions[i].m_startPolyShell + k;
                    polyShell.SetAllFlags((ListNodeBitFlags)ptrBData.m_Shell[ccShellIndex].m_bitFlags);
                    if (hasAttributes)
                        IwTopology.CopyAttributesToObject(polyShell, ptrBData.m_Shell[ccShellIndex].m_attributes, rAllAttributes);
                    var ccNhells = ptrBData.m_Shell[ccShellIndex].m_numPolyFaces;
                    var ccBF = ptrBData.m_Shell[ccShellIndex].m_startPolyFace;
                    for (int count8 = ccBF; count8 < ccBF + ccNhells; count8++)
                    {
                        IwPolyFace polyFace = polyFaceArray[count8];
                        polyShell.PostInsert(polyFace);
                    }
                }
            }

            // This relies on all loop edges being stored before any wire edge. For example, with
            // 12 edges and loops reaching index 8, edges 9 to 11 go to the wire list. If no loop
            // has edges, all 12 do.
            if (edgeMax + 1 < iNEs)
            {
                for (int i = edgeMax + 1; i < iNEs; i++)
                {
                    IwPolyEdge pCurrE = eColl[i];
                    this.m_pWireEdgesListHead.PostInsert(pCurrE);
                }
            }

            maxUniqueEdgeId = Math.Max(maxUniqueEdgeId, iwEdgeArray.Size + 1);
            EdgeIdMapper = new IwUniqueIdMapper<IwPolyEdge>(iwEdgeArray, maxUniqueEdgeId);

            for (int i = 0; i < iNVerts; i++)
            {
                IwPolyVertex pCurrV = pIwArray[i];
                int ccEIndex = v[i].m_edgeList;
                // A vertex edge index of -1 or 99999999 leaves the vertex with no edge list; any
                // other value must index eColl.
                if (ccEIndex != -1 && ccEIndex != 99999999)
                {
                    pCurrV.m_pEdgeList = eColl[ccEIndex];
                }
                else
                {
                    pCurrV.m_pEdgeList = null;
                }
            }

            for (int i = 0; i < iNEs; i++)
            {
                IwPolyEdge pCurrE = eColl[i];
                IwPolyEdgeData pCurrEData = e[i];
                // In a manifold brep, setting the forward radial link also sets the partner's back
                // link to this edge. In a non-manifold brep, both links are read from the data
                // (m_lRadialRev below), and a missing forward link triggers the assertion.
                int iBe = pCurrEData.m_lRadialFwd;
                if (iBe != -1)
                {
                    IwPolyEdge pLinkEdge = eColl[iBe];
                    pCurrE.m_pNextRadialE = pLinkEdge;
                    if (!this.m_isNonManifold)
                    {
                        pLinkEdge.m_pLastRadialE = pCurrE;
                    }
                }
                else
                {
                    if (this.m_isNonManifold)
                    {
                        IwAssert.Fails();
                    }
                    pCurrE.m_pNextRadialE = null;
                    pCurrE.m_pLastRadialE = null;
                }


                if (this.m_isNonManifold)
                {
                    int ccMateIndex = pCurrEData.m_lRadialRev;
                    if (ccMateIndex != -1)
                    {
                        pCurrE.m_pLastRadialE = eColl[ccMateIndex];
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }

                // Every edge must carry a valid next-edge index, since it is used without a range
                // check. Setting both directions here makes the at-vertex links doubly linked.
                int ccNextE = pCurrEData.m_lNextEdgeId;
                IwPolyEdge pNextE = eColl[ccNextE];
                pCurrE.m_pNextEdgeAtV = pNextE;
                pNextE.m_pPrevEdgeAtV = pCurrE;

            }
        }

        /// <summary>
        /// Moves every face of pOtherShell into pShell, then disposes pOtherShell, and also
        /// disposes its region if that region's list is left empty. The face list goes into the
        /// shared m_threadPolyFaces scratch array, which is created with capacity 64 on first use
        /// and reused on later calls.
        /// </summary>
        public void MergeShells(IwPolyShell pShell, IwPolyShell pOtherShell)
        {
            // grab all the pFaces from other shell
            if (m_threadPolyFaces == null)
            {
                m_threadPolyFaces = new IwTArray<IwPolyFace>(64);
            }
            IwTArray<IwPolyFace> pFaceArray = m_threadPolyFaces;
            pOtherShell.GetPolyFaces(pFaceArray);

            int i = 0;
            while (i < pFaceArray.Size)
            {
                IwPolyFace face = pFaceArray[i];
                pOtherShell.Remove(face);
                pShell.PostInsert(face);

                i++;
            }

            // check if region is empty
            IwPolyRegion region = pOtherShell.PolyRegion;

            pOtherShell.Dispose();

            if (region.ListCount == 0)
                region.Dispose();
        }

        /// <summary>
        /// Merge vertices that are connected by ONLY WIRE EDGES. Assumes:
        /// 1. They are connected, and connected by more than one edge.
        /// 2. Only disjointed wire edges.
        /// 3. All of the shared edges are wire edges.
        /// deleteVert gets combined into survivingVert. newPoint is what we're going to set the surviving vertex to.
        /// </summary>
        public void MergeWireVertices(IwPolyVertex survivingVert, IwPolyVertex deleteVert, IwVector3d newPoint)
        {
            // All edges starting at deleteVert are moved to survivingVert. The point is assigned
            // inside that loop, so if deleteVert has no starting edges the surviving point stays
            // unchanged.
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            deleteVert.GetStartingPolyEdges(edges);

            foreach (IwPolyEdge edge in edges)
            {
                deleteVert.RemovePolyEdge(edge);
                survivingVert.AddPolyEdge(edge);
                survivingVert.Point = newPoint;
            }

            DeleteStandalonePolyVertex(deleteVert);

            IwTArray<IwPolyVertex> connectedVerts = new IwTArray<IwPolyVertex>();
            // After the merge, edge.Radial.StartVertex gives each edge's other end. An end equal
            // to survivingVert means the edge collapsed onto itself. An end already seen means a
            // second edge to the same neighbour. Only the first edge to each neighbour is kept.
            survivingVert.GetStartingPolyEdges(edges);

            IwTArray<IwPolyEdge> edgesToDelete = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge edge in edges)
            {
                IwPolyVertex otherVert = edge.Radial.StartVertex;

                // For a collapsed edge, only one of each radial pair is queued: the edge is
                // skipped if its partner is already in edgesToDelete. For example, two wire edges
                // A–B merged into A give two collapsed pairs, and one edge from each pair is
                // queued.
                if (otherVert == survivingVert)
                {
                    if (!edgesToDelete.DoesContainElement(edge.Radial))
                        edgesToDelete.AddUnique(edge);
                }
                else if (connectedVerts.Contains(otherVert))
                {
                    edgesToDelete.AddUnique(edge);
                }
                else
                {
                    connectedVerts.Add(otherVert);
                }
            }

            // Deletion waits until the scan is finished so that the edge array being iterated is
            // not changed mid-loop.
            foreach (IwPolyEdge edge in edgesToDelete)
            {
                DeleteWireEdge(edge);
            }
        }

        /// <summary>
        /// Reflects every vertex through crMirrorPlane and then reverses every face. A reflection
        /// flips the handedness of each loop, so without the reversal the faces would keep the
        /// wrong facing after the move.
        /// </summary>
        public void Mirror(IwAxis2Placement crMirrorPlane)
        {
            IwTArray<IwPolyVertex> allVerts = new IwTArray<IwPolyVertex>(256);
            this.GetPolyVertices(allVerts);

            int i = 0;
            while (i < allVerts.Size)
            {
                IwPolyVertex vert = allVerts[i];
                IwVector3d currPoint = vert.Point;
                IwVector3d mirroredPoint = crMirrorPlane.MirrorPoint(currPoint);
                vert.Point = mirroredPoint;

                i++;
            }

            IwTArray<IwPolyFace> allFaces = new IwTArray<IwPolyFace>(256);
            this.GetPolyFaces(allFaces);

            i = 0;
            while (i < allFaces.Size)
            {
                allFaces[i].ReverseOrientation();
                i++;
            }
        }

        /// <summary>
        /// Seeds a set with the faces of every edge starting at the given vertices, skipping wire
        /// edges, whose PolyFace is null. The seed set is passed to GetAllConnectedFaces with
        /// false, and the result is returned as a new set; an empty vertex list gives an empty
        /// seed.
        /// </summary>
        public static HashSet<IwPolyFace> GetConnectedFacesOfVertices(IEnumerable<IwPolyVertex> vertices)
        {
            HashSet<IwPolyFace> allConnectedFaces = new HashSet<IwPolyFace> { };
            IwTArray<IwPolyEdge> edgesOfVertex = new IwTArray<IwPolyEdge>();

            foreach (IwPolyVertex vert in vertices)
            {
                vert.GetStartingPolyEdges(edgesOfVertex);

                foreach (IwPolyEdge edge in edgesOfVertex)
                {
                    // edgesOfVertex will return vert as a starting vert,
                    // so this will normacase be because we hit the end vert
                    // or a wire edge.
                    if (edge.PolyFace != null)
                    {
                        allConnectedFaces.Add(edge.PolyFace);
                    }
                }
            }

            return GetAllConnectedFaces(allConnectedFaces, false).CreateHashSet();
        }

        /// <summary>
        /// Every loop edge starts at one of its face's vertices, so collecting start vertices
        /// covers all vertices of each face. The set drops vertices shared between faces.
        /// </summary>
        public static HashSet<IwPolyVertex> GetVerticesOfFaces(IEnumerable<IwPolyFace> faces)
        {
            HashSet<IwPolyVertex> verticesOfFaces = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> edgesOfFace = new IwTArray<IwPolyEdge>();

            foreach (IwPolyFace face in faces)
            {

                face.GetPolyEdges(edgesOfFace);

                foreach (IwPolyEdge edge in edgesOfFace)
                {
                    verticesOfFaces.Add(edge.StartVertex);
                }
            }

            return verticesOfFaces;
        }

        /// <summary>
        /// Runs NumberSymmetryRotations passes. Pass i rotates by (i + 1) times
        /// SymmetryRotationalAngle about the symmetry plane's Z axis through its origin; for
        /// example, 3 passes at 90 give 90, 180 and 270 degrees. Each pass returns one dictionary
        /// in forwardUnifyPointersArray, in pass order.
        /// </summary>
        public void ExplodeRotationalSymmetry(SymmetryDescription sym, out IwTArray<Dictionary<object, object>> forwardUnifyPointersArray, HashSet<int> faceIds, bool skipSewing = false)
        {
            forwardUnifyPointersArray = new IwTArray<Dictionary<object, object>>();
            int numberOfRotatedBodies = sym.NumberSymmetryRotations;

            IwTArray<IwPolyBrep> rotatedBrepArray = new IwTArray<IwPolyBrep>();
            IwTArray<Dictionary<object, object>> rotatedForwardUnifyPointersArray = new IwTArray<Dictionary<object, object>>();

            IwTArray<IwPolyEdge> edgesTemp = new IwTArray<IwPolyEdge>();

            for (int i = 0; i < numberOfRotatedBodies; i++)
            {
                var myRotMat = new IwAxis2Placement(false);
                double angle = (i + 1) * sym.SymmetryRotationalAngle;
                myRotMat.RotateAboutAxisAtPointDegrees(angle, sym.SymmetryPlane.Origin, sym.SymmetryPlane.ZAxis);

                IwPolyBrep rotatedBrep = new IwPolyBrep(this.Tolerance);
                rotatedBrepArray.Add(rotatedBrep);

                Dictionary<object, object> facetUnifyPointers = new Dictionary<object, object>();
                rotatedForwardUnifyPointersArray.Add(facetUnifyPointers);

                // The face list is read afresh on every pass, so from the second pass on it also
                // contains the faces copied back by earlier passes.
                var allFaces = this.GetPolyFaces();

                HashSet<IwPolyFace> faceSet = null;

                // for not the first rotated body, take everything
                // for the first rotated body, copy over only the flipped faces and user faces
                if (i == 0)
                {
                    IwTArray<IwPolyFace> flippedFaces = new IwTArray<IwPolyFace>();
                    foreach (IwPolyFace face in allFaces)
                    {
                        if (face.IsMirrored)
                        {
                            flippedFaces.Add(face);
                        }
                    }

                    // On the first pass only faces flagged IsMirrored are copied. A non-empty
                    // faceIds narrows them further to matching unique ids, while null or empty
                    // faceIds keeps all of them.
                    if (faceIds == null || faceIds.Count == 0)
                    {
                        faceSet = flippedFaces.CreateHashSet();
                    }
                    else
                    {
                        faceSet = new HashSet<IwPolyFace>();
                        foreach (IwPolyFace face in flippedFaces)
                        {
                            if (faceIds.Contains(face.UniqueId))
                            {
                                faceSet.Add(face);
                            }
                        }

                    }
                }
                else
                {
                    faceSet = allFaces.CreateHashSet();
                }

                rotatedBrep.CopyFacesFrom(this, faceSet, true, true, null, facetUnifyPointers, false, false);

                // Unique-id mappers are regenerated from the existing ids once, right after the
                // first copy out of this brep.
                if (i == 0)
                {
                    this.IDMappersGenerateUsingExistingUniqueIDs();
                }

                // The scale of (1, 1, 1) applies the rotation alone, with no resizing.
                rotatedBrep.Transform(myRotMat, new IwVector3d(1, 1, 1));

                // clear out MirrorUserData since the brep is now transformed
                var allMirroredFaces = rotatedBrep.GetPolyFaces();
                // Attribute 325 is removed from every face, from each face's edges, and from every
                // vertex of the rotated copy before the copy is merged back.
                foreach (var face in allMirroredFaces)
                {
                    var att = face.FindAttribute(325);
                    if (att != null)
                    {
                        face.RemoveAttribute(att);
                    }

                    face.GetPolyEdges(edgesTemp);

                    foreach (IwPolyEdge edge in edgesTemp)
                    {
                        var edgeAttribute = edge.FindAttribute(325);
                        if (edgeAttribute != null)
                        {
                            edge.RemoveAttribute(edgeAttribute);
                        }
                    }
                }

                foreach (IwPolyVertex vtx in rotatedBrep.GetPolyVertices())
                {
                    var attribute = vtx.FindAttribute(325);
                    if (attribute != null)
                    {
                        vtx.RemoveAttribute(attribute);
                    }
                }

                Dictionary<object, object> facetPointers = new Dictionary<object, object>();

                CopyFacesFrom(rotatedBrep, allMirroredFaces, true, true, null, facetPointers, false, false);

                // The sew threshold is the larger of the two tolerances. With skipSewing set, the
                // copied faces are added but left unjoined.
                double sewThreshold = rotatedBrep.Tolerance;

                if (!skipSewing)
                {
                    sewThreshold = Math.Max(sewThreshold, this.Tolerance);

                    int numRemoveVert;
                    int numDeleteEdges;
                    Sew(sewThreshold, true, false, false, out numRemoveVert, out numDeleteEdges, true, false, null, true);
                }

                this.SetTolerance(this.Tolerance, true);

                Dictionary<object, object> faceTotUnifyPtrs = new Dictionary<object, object>();

                // Chains the two copy maps: each value of facetUnifyPointers is looked up as a key
                // in facetPointers. A value missing there makes the Dictionary indexer throw
                // KeyNotFoundException, and a duplicate key makes Add throw.
                foreach (var pointerPair in facetUnifyPointers)
                {
                    object value = facetPointers[pointerPair.Value];
                    faceTotUnifyPtrs.Add(pointerPair.Key, value);
                }

                // destroy the brep, it's done
                rotatedBrep.Dispose();
                forwardUnifyPointersArray.Add(faceTotUnifyPtrs);
            }

            // Once all passes are merged, every vertex, including the copies, has all three
            // symmetry-plane flags cleared.
            foreach (IwPolyVertex vert in this.GetPolyVertices())
            {
                vert.IsOnSymmetryZPlane = false;
                vert.IsOnSymmetryXPlane = false;
                vert.IsOnSymmetryYPlane = false;
            }

            // we actually want to hit this, because we have a chunk we want to generate ID's for after deep copying
            IDMapperGenerateUniqueIDsAndSaveToGraphicID();
        }

        /// <summary>
        /// Same flow as ExplodeRotationalSymmetry, but each pass mirrors instead of rotating. The
        /// pass count is 1, 2 for ZXSymmetry or 3 for ZXYSymmetry. Pass 0 negates the local Z
        /// scale, pass 1 the local X scale and pass 2 the local Y scale, each in a placement built
        /// from the symmetry plane's origin, X axis and Y axis.
        /// </summary>
        public void ExplodeSymmetry(SymmetryDescription sym, out IwTArray<Dictionary<object, object>> forwardUnifyPointersArray, HashSet<int> faceIds, bool skipSewing = false)
        {
            forwardUnifyPointersArray = new IwTArray<Dictionary<object, object>>();
            int numberOfRotatedBodies = 1;
            if (sym.SymmetryType == IwSymmetryType.ZXSymmetry)
                numberOfRotatedBodies = 2;
            if (sym.SymmetryType == IwSymmetryType.ZXYSymmetry)
                numberOfRotatedBodies = 3;

            IwTArray<IwPolyBrep> rotatedBrepArray = new IwTArray<IwPolyBrep>();
            IwTArray<Dictionary<object, object>> rotatedForwardUnifyPointersArray = new IwTArray<Dictionary<object, object>>();

            IwTArray<IwPolyEdge> edgesTemp = new IwTArray<IwPolyEdge>();

            for (int i = 0; i < numberOfRotatedBodies; i++)
            {
                IwPolyBrep rotatedBrep = new IwPolyBrep(this.Tolerance);
                rotatedBrepArray.Add(rotatedBrep);

                Dictionary<object, object> facetUnifyPointers = new Dictionary<object, object>();
                rotatedForwardUnifyPointersArray.Add(facetUnifyPointers);

                var allFaces = this.GetPolyFaces();

                HashSet<IwPolyFace> faceSet = null;

                // for not the first rotated body, take everything
                // for the first rotated body, copy over only the flipped faces and user faces
                if (i == 0)
                {
                    IwTArray<IwPolyFace> flippedFaces = new IwTArray<IwPolyFace>();
                    foreach (IwPolyFace face in allFaces)
                    {
                        if (face.IsMirrored)
                        {
                            flippedFaces.Add(face);
                        }
                    }

                    if (faceIds == null || faceIds.Count == 0)
                    {
                        faceSet = flippedFaces.CreateHashSet();
                    }
                    else
                    {
                        faceSet = new HashSet<IwPolyFace>();
                        foreach (IwPolyFace face in flippedFaces)
                        {
                            if (faceIds.Contains(face.UniqueId))
                            {
                                faceSet.Add(face);
                            }
                        }
                    }
                }
                else
                {
                    faceSet = allFaces.CreateHashSet();
                }

                rotatedBrep.CopyFacesFrom(this, faceSet, true, true, null, facetUnifyPointers, false, false);

                if (i == 0)
                {
                    this.IDMappersGenerateUsingExistingUniqueIDs();
                }

                if (i == 0)
                {
                    var xyMirror = new IwAxis2Placement(sym.SymmetryPlane.Origin, sym.SymmetryPlane.XAxis, sym.SymmetryPlane.YAxis);
                    xyMirror.Scale = new IwVector3d(1, 1, -1);
                    // Mirror also reverses every face of the copy, so the mirrored faces end up
                    // with corrected orientation before they are merged back.
                    rotatedBrep.Mirror(xyMirror);
                }

                if (i == 1)
                {
                    var yzMirror = new IwAxis2Placement(sym.SymmetryPlane.Origin, sym.SymmetryPlane.XAxis, sym.SymmetryPlane.YAxis);
                    yzMirror.Scale = new IwVector3d(-1, 1, 1);
                    rotatedBrep.Mirror(yzMirror);
                }

                if (i == 2)
                {
                    var xzMirror = new IwAxis2Placement(sym.SymmetryPlane.Origin, sym.SymmetryPlane.XAxis, sym.SymmetryPlane.YAxis);
                    xzMirror.Scale = new IwVector3d(1, -1, 1);
                    rotatedBrep.Mirror(xzMirror);
                }

                // clear out MirrorUserData since the brep is now transformed
                var allMirroredFaces = rotatedBrep.GetPolyFaces();
                foreach (var face in allMirroredFaces)
                {
                    // Negating the persistent id sets copies apart from their sources; for
                    // example, 42 becomes -42. A pass that copies an earlier copy negates that
                    // face's id again.
                    face.PersistentID = -face.PersistentID;

                    var att = face.FindAttribute(325);
                    if (att != null)
                    {
                        face.RemoveAttribute(att);
                    }

                    face.GetPolyEdges(edgesTemp);

                    foreach (IwPolyEdge edge in edgesTemp)
                    {
                        var edgeAttribute = edge.FindAttribute(325);
                        if (edgeAttribute != null)
                        {
                            edge.RemoveAttribute(edgeAttribute);
                        }
                    }
                }

                foreach (IwPolyVertex vtx in rotatedBrep.GetPolyVertices())
                {
                    var attribute = vtx.FindAttribute(325);
                    if (attribute != null)
                    {
                        vtx.RemoveAttribute(attribute);
                    }
                }

                Dictionary<object, object> facetPointers = new Dictionary<object, object>();

                CopyFacesFrom(rotatedBrep, allMirroredFaces, true, true, null, facetPointers, false, false);

                double sewThreshold = rotatedBrep.Tolerance;

                if (!skipSewing)
                {
                    sewThreshold = Math.Max(sewThreshold, this.Tolerance);

                    int numRemoveVert;
                    int numDeleteEdges;
                    Sew(sewThreshold, true, false, false, out numRemoveVert, out numDeleteEdges, true, false, null, true);
                }

                this.SetTolerance(this.Tolerance, true);

                Dictionary<object, object> faceTotUnifyPtrs = new Dictionary<object, object>();

                foreach (var pointerPair in facetUnifyPointers)
                {
                    object value = facetPointers[pointerPair.Value];
                    faceTotUnifyPtrs.Add(pointerPair.Key, value);
                }

                // destroy the brep, it's done
                rotatedBrep.Dispose();
                forwardUnifyPointersArray.Add(faceTotUnifyPtrs);
            }

            foreach (IwPolyVertex vert in this.GetPolyVertices())
            {
                vert.IsOnSymmetryZPlane = false;
                vert.IsOnSymmetryXPlane = false;
                vert.IsOnSymmetryYPlane = false;
            }

            // we actually want to hit this, because we have a chunk we want to generate ID's for after deep copying
            IDMapperGenerateUniqueIDsAndSaveToGraphicID();
        }

        /// <summary>
        /// Sends each edge that is not disposed to RemoveEdgeBetweenCoplanarFaces. The disposed
        /// check matters because removing one edge can dispose another edge later in the same
        /// sequence.
        /// </summary>
        public void RemoveEdges(IEnumerable<IwPolyEdge> removeEdges)
        {
            foreach (IwPolyEdge edge in removeEdges)
            {
                // might be zombie
                if (!edge.IsDisposed)
                {
                    bool deleted = RemoveEdgeBetweenCoplanarFaces(edge, true, null);
                }
            }
        }
    }
}
