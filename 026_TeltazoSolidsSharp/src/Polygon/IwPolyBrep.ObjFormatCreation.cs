using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;

// ********************************************************************
// A B S T R A C T
// ********************************************************************
// IwPolyBrep class is a polygon B-REP solids container.  It is the root
// level object which contains all other polygon solids member objects.
// Polygon solids are also referred to as tessellated, faceted or
// polytopes.
// ********************************************************************
namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
	/// IwPolyBrep class is a polygon B-REP solids container.  It is the root
	///  level object which contains all other polygon solids member objects.
	/// </summary>
    public partial class IwPolyBrep : IwListOwner, ISerializable
    {
        // ********************************************************************
        // section: Static methods
        // ********************************************************************

        // *****************************************************************************
        // abstract: The CreateUsingWavefrontObjFormat() method is used internally to create a seperate IwPolyBrep for each Group, Object
        // or any combination of Group & Object.  This method should not be used externally.  Use the CreatePolyBrepsUsingWavefrontObjFormat()
        // method to create IwPolyBrep's.
        // *****************************************************************************
        public static IwPolyBrep CreateUsingWavefrontObjFormat(double relativeTolerance, IwTArray<string> objectNames, IwTArray<int> objectFaceCounts, IwTArray<string> materialNames, IwTArray<IwVector3d> vertexPoints, IwTArray<IwVector3d> textureCoordinates, IwTArray<IwVector3d> normalVectors, IwTArray<int> faceVertexCounts, IwTArray<int> faceMaterialIDs, IwTArray<int> faceSmoothingGroups, IwTArray<int> faceVertexIndicies, IwTArray<int> faceTextureIndices, IwTArray<int> faceNormalIndicies, Dictionary<IwIntPair, double> edgeWeights = null, Dictionary<int, double> vertWeights = null)
        {
            // The extent spans every imported vertex, so the tolerance scales with the whole model
            // rather than with any one face.
            var exts = new IwExtent3d(); exts.Init();
            foreach (var item in vertexPoints)
            {
                exts.AddPoint3d(item);
            }

            // Absolute tolerance is relative tolerance times the bounding-box diagonal; e.g. 1e-6
            // on a box with a 1000-unit diagonal gives 0.001. With no vertices, or all vertices at
            // one point, the diagonal length is zero and so is the tolerance.
            var tol = relativeTolerance * exts.DiagonalVector.Length(); // tolerance used for all constructions
            var pbrep = new IwPolyBrep(tol);

            var orgPolyVerts = new IwTArray<IwPolyVertex>();
            orgPolyVerts.SetSize(vertexPoints.Size);
            // polyVerts is the backing array of orgPolyVerts, so writes through either name are
            // seen by both and by later lookups of the same OBJ vertex.
            var polyVerts = orgPolyVerts.DataArray;

            var vertexPointsData = vertexPoints.DataArray;
            for (var i = 0; i < vertexPoints.Size; i++)
            {
                // One IwPolyVertex is made per OBJ vertex up front so that faces which reference
                // the same index share a single vertex object.
                orgPolyVerts[i] = IwPolyVertex.Recycle(vertexPoints[i], tol);
                pbrep.VertexListHead.PostInsert(orgPolyVerts[i]);
                // UserIndex1 keeps the zero-based OBJ index so the vertex can be mapped back to
                // its source position.
                orgPolyVerts[i].UserIndex1 = i;
            }

            var normalVectorData = normalVectors.DataArray;
            var faceVertexCountsData = faceVertexCounts.DataArray;
            var faceVertexIndiciesData = faceVertexIndicies.DataArray;

            // we need some default arrays to be safe
            var faceNormalIndiciesData = (int[])null;

            if (faceNormalIndicies != null)
            {
                faceNormalIndiciesData = faceNormalIndicies.DataArray;
            }

            IwPolyShell newPolyShell = null;

            // Material IDs are optional: an empty array means none are assigned, but a non-empty
            // one has to hold exactly one entry per face or the import is aborted.
            if (faceMaterialIDs.Size > 0)
            {
                if (faceMaterialIDs.Size != faceVertexCounts.Size)
                {
                    IwAssert.Fails();
                    return null;
                }
            }

            // Smoothing groups that do not hold one entry per face are dropped rather than failing
            // the import, unlike material IDs.
            if (faceSmoothingGroups.Size > 0)
            {
                if (faceSmoothingGroups.Size != faceVertexCounts.Size)
                {
                    faceSmoothingGroups.ReSet();
                }
            }

            // Set the new face attribute values
            var iMatIndex = 0;

            IwVector3d start_pt = new IwVector3d(), end_pt = new IwVector3d();
            IwVector3d cross = new IwVector3d(), norm = new IwVector3d();

            IwPolyVertex start_pv = null, end_pv = null;

            for (var iCount = 0; iCount < faceVertexCounts.Size; iCount++)
            {
                // Every face after the first is placed in the shell created by the first one; a
                // null shell asks the face constructor to make a new one.
                var newPolyFace = new IwPolyFace(tol, pbrep, null, newPolyShell);
                if (newPolyShell == null)
                {
                    newPolyShell = newPolyFace.PolyShell;
                }

                if (faceMaterialIDs.Size > 0)
                {
                    newPolyFace.MaterialID = faceMaterialIDs[iCount];
                }

                newPolyFace.StartEdgeLoop(out IwPolyLoop polyLoop);

                // aCrossPrev is carried by reference through every AddEdge call of the loop and
                // then handed to FinishEdgeLoop, so it has to be reset per face.
                var aCrossPrev = new IwVector3d();

                IwPolyVertex newStartPV = null;

                var vertCount = faceVertexCounts[iCount];
                for (var j = 0; j < vertCount; j++)
                {
                    var nextVertIndex = j + iMatIndex + 1;
                    var currVertIndex = j + iMatIndex;
                    // The last corner wraps to the face's first corner, closing the loop; e.g. a
                    // triangle at offset 6 produces edges 6→7, 7→8 and 8→6.
                    if (j == vertCount - 1)
                    {
                        nextVertIndex = iMatIndex;
                    }

                    // faceVertexIndicies are 1 based - decrement by 1
                    var v0 = faceVertexIndiciesData[currVertIndex] - 1;
                    var v1 = faceVertexIndiciesData[nextVertIndex] - 1;
                    start_pt = vertexPointsData[v0];
                    end_pt = vertexPointsData[v1];
                    start_pv = polyVerts[v0];
                    end_pv = polyVerts[v1];
                    polyLoop.AddEdge(tol, start_pt, end_pt, start_pv, end_pv, pbrep, out IwPolyEdge polyEdge, ref aCrossPrev, newStartPV, out newStartPV);
                    // The edge tolerance may reach at most twice the brep tolerance; anything
                    // larger is reported by assertion but construction carries on.
                    if (polyEdge.Tolerance > pbrep.Tolerance * 2)  // should never fail
                    {
                        IwAssert.Fails();
                    }

                    // Apply the edge's weight
                    if (edgeWeights != null && ApplyEdgeWeightCallback != null)
                    {
                        var iwIntPair = new IwIntPair(v0, v1);
                        if (edgeWeights.ContainsKey(iwIntPair))
                        {
                            ApplyEdgeWeightCallback(polyEdge, edgeWeights[iwIntPair]);
                        }
                    }

                    // Because of the "consecutive duplicate vertex" cleanup in the CW faceVertexIndicies parser,
                    // the smvOldToNewVertexMap[] Identity Lookup Table no longer returns a 1 for Duplicate Vertices
                    // (i.e. The first and Last index of a Fanned Quad or Tri are identical).  Therefore, the
                    // startPV that is returned from the AddEdge() only has a Zero UserIndex1.  The correct startPV
                    // is reused as described in step 4 in the method summary.
                    if (start_pv == null)
                    {
                        start_pv = polyEdge.StartVertex;
                        polyVerts[v0] = start_pv;
                        var tmpdist = start_pv.Point.DistanceBetween(vertexPoints[v0]);
                        if (tmpdist > 0.000000000001)
                        {
                            IwAssert.Fails();
                        }
                    }

                    // Apply the start vertex 1's weight
                    //
                    // NOTE:  Gaurds should be in place to insure that the start_pt & end_pt vertex weights
                    //        will not be applied more than once per vertex.
                    if (vertWeights != null && ApplyVertexWeightCallback != null)
                    {
                        if (start_pv != null)
                        {
                            if (vertWeights.ContainsKey(v0))
                            {
                                ApplyVertexWeightCallback(start_pv, vertWeights[v0]);
                                vertWeights.Remove(v0);
                            }
                        }

                        if (end_pv != null)
                        {
                            if (vertWeights.ContainsKey(v1))
                            {
                                ApplyVertexWeightCallback(end_pv, vertWeights[v1]);
                                vertWeights.Remove(v1);
                            }
                        }
                    }

                    // Initialize texture coordiates & normals
                    var testTexcoordIndex = false;
                    norm.Set(0, 0, 0);
                    cross.Set(0, 0, 0);

                    // Texture and normal indices are one-based like the vertex indices; zero or a
                    // negative value means the corner has none, and an array shorter than the
                    // corner index is treated the same way.
                    if (faceTextureIndices != null)
                    {
                        if (faceTextureIndices.Size > 0)
                        {
                            if (faceTextureIndices.Size > currVertIndex)
                            {
                                var texcoordIndex = faceTextureIndices[currVertIndex];
                                if (texcoordIndex > 0)
                                {
                                    testTexcoordIndex = true;
                                    cross = textureCoordinates[texcoordIndex - 1];
                                }
                            }
                        }
                    }

                    var testNormalIndex = false;
                    if (faceNormalIndicies != null)
                    {
                        if (faceNormalIndicies.Size > 0)
                        {
                            if (faceNormalIndicies.Size > currVertIndex)
                            {
                                var normalIndex = faceNormalIndiciesData[currVertIndex];
                                if (normalIndex > 0)
                                {
                                    testNormalIndex = true;
                                    norm = normalVectorData[normalIndex - 1];
                                }
                            }
                        }
                    }

                    // Set the IwPolyVertex Normal & Texture Coordinates
                    if (testTexcoordIndex || testNormalIndex)
                    {
                        var pPVAD = new IwPolyVertAuxData();
                        pPVAD.m_vNormal = norm;
                        // Only x and y of the texture coordinate are kept; any third component is
                        // discarded.
                        pPVAD.m_vUV.x = cross.x;
                        pPVAD.m_vUV.y = cross.y;
                        polyEdge.SetAuxData(pPVAD);
                    }
                }

                // Advance past this face's corners even when the face is deleted below, so the
                // next face still reads its own indices.
                iMatIndex += vertCount;

                polyLoop.FinishEdgeLoop(pbrep, aCrossPrev);

                // Face measurement filter
                var isNegative = false;
                newPolyFace.GetNormal(true, false, out IwVector3d vFaceCross, out isNegative);
                newPolyFace.m_dMaxDeviation = 0;

                // A face whose normal has squared length below 1e-24, i.e. length below 1e-12, or
                // whose measure is negative, is degenerate or inverted and is removed before
                // sewing.
                if ((vFaceCross.LengthSquared() < 1e-24) || isNegative)
                {
                    lock (pbrep) // no other thread can delete the PolyBrep's Shell
                    {
                        pbrep.DeletePolyFace(newPolyFace, false, true, false);
                        // Deleting the last face can dispose the shared shell; the reference is
                        // cleared so the next face starts a new shell instead of joining a
                        // disposed one.
                        if (newPolyShell.IsDisposed)
                        {
                            newPolyShell = null;
                        }
                    }
                }
            }

            // I hate using multiple variable names for one object type, but we don't want to suggest
            // that the IwPolyFaces are mutable & renamed them accordingly.
            var oldPolyVertArray = new IwTArray<IwPolyEdge>();

            // Get IwPolyEdge list reference from faces
            pbrep.GetPolyEdges(oldPolyVertArray);

            // Connect the faces together and update their geometry.
            pbrep.SewWithTopologyOnlyParallel(oldPolyVertArray, pbrep.Tolerance, out bool ok, out int dead_ent_cnt);
            // Faces are sewn only after every face exists, so edges shared between faces are
            // matched across the whole brep at once.
            return pbrep;
        }
        // section: Static methods
        // ********************************************************************


        // ********************************************************************
        // section: Public methods
        // ********************************************************************

        // *****************************************************************************
        // abstract:  Tri-Strip IwPolyFace(s) are for display purposes only.  Connections
        //             to other faces is not intended to be probable.
        //
        // time complexity: n
        // space complexity: c
        //
        // *****************************************************************************
        public void CreateTriStripFaces(IwTArray<IwVector3d> rTriStripPnts, IwPolyShell pOptShell, IwTArray<IwPolyFace> pOptNewFaces)
        {
            var iPntCount = rTriStripPnts.Size;
            // A strip needs at least three points; n points produce n - 2 triangles.
            IwAssert.IsTrue(iPntCount >= 3);

            var newPolyShell = pOptShell;  // PolyShell for all faces

            var dTol = Tolerance;
            var eOriOp = IwOrientationType.SameOrientation;
            IwPolyEdge pPolyEdgeSeed = null;
            IwVector3d normal;
            normal = new IwVector3d();

            // CCW orientation
            for (var iPnt = 0; iPnt < iPntCount - 2; iPnt++)
            {
                var polyFace = new IwPolyFace(dTol, this, null, newPolyShell);

                if (newPolyShell == null)
                {
                    newPolyShell = polyFace.PolyShell;
                    IwAssert.NotNull(newPolyShell);
                }

                polyFace.StartEdgeLoop(out IwPolyLoop polyLoop);

                int iPntB, iPntC;
                // Winding alternates per triangle by swapping the second and third points, so all
                // triangles face the same way; e.g. points 0..4 give triangles (0,1,2), (1,3,2),
                // (2,3,4).
                if (eOriOp == IwOrientationType.SameOrientation)
                {
                    iPntB = iPnt + 1;
                    iPntC = iPnt + 2;
                    eOriOp = IwOrientationType.OppositeOrientation;
                }
                else
                {
                    iPntB = iPnt + 2;
                    iPntC = iPnt + 1;
                    eOriOp = IwOrientationType.SameOrientation;
                }

                IwVector3d aCross;
                aCross = new IwVector3d();
                IwPolyVertex newStartPV = null;
                polyLoop.AddEdge(dTol, rTriStripPnts[iPnt], rTriStripPnts[iPntB], null, null, this, out IwPolyEdge polyEdgeA, ref aCross, newStartPV, out newStartPV);
                polyLoop.AddEdge(dTol, rTriStripPnts[iPntB], rTriStripPnts[iPntC], null, null, this, out IwPolyEdge polyEdgeB, ref aCross, newStartPV, out newStartPV);
                polyLoop.AddEdge(dTol, rTriStripPnts[iPntC], rTriStripPnts[iPnt], null, null, this, out IwPolyEdge polyEdgeC, ref aCross, newStartPV, out newStartPV);
                polyLoop.FinishEdgeLoop(this, aCross);

                polyFace.GetNormal(false, false, out normal);

                // Each triangle after the first is glued to the previous one's middle edge. On
                // even steps that shared edge is this triangle's first edge, on odd steps its
                // third, owing to the swapped winding.
                if (pPolyEdgeSeed != null)
                {
                    if (iPnt % 2 == 0)
                    {
                        GlueEdges(polyEdgeA, pPolyEdgeSeed, IwOrientationType.OppositeOrientation, null, null);
                    }
                    else
                    {
                        GlueEdges(polyEdgeC, pPolyEdgeSeed, IwOrientationType.OppositeOrientation, null, null);
                    }
                }

                // Edge B always runs between the two newest points, which is the edge the next
                // triangle shares.
                pPolyEdgeSeed = polyEdgeB;

                if (pOptNewFaces != null)
                {
                    pOptNewFaces.Add(polyFace);
                }
            }
        }

        // *****************************************************************************
        // abstract: Separates the IwPolyShells of a multishelled B-Rep is possible.
        //
        // time complexity: n
        // space complexity: 1
        //
        // *****************************************************************************
        public void SeparateShells()
        {
            // structure that will hold all polyfaces to be sorted thru into new shells
            var polyFaceArray = new IwTArray<IwPolyFace>();

            // resulting new shell ownership
            this.GetPolyFaces(polyFaceArray);

            var identityTable = new Dictionary<object, object>();
            var polyRegion = new IwPolyRegion(this);

            var originalFaceCount = polyFaceArray.Size;
            for (var i = 0; i < originalFaceCount; i++)
            {
                var seedFaceArray = new IwTArray<IwPolyFace>();
                // Faces already collected into an earlier shell are recorded in identityTable, so
                // a later seed that reaches them returns an empty set and no duplicate shell is
                // created.
                IwPolyMerge.my_collect_faces(polyFaceArray[i], identityTable, seedFaceArray);

                if (seedFaceArray.Size > 0)
                {
                    IwPolyShell newPolyShell = null;
                    for (var j = 0; j < seedFaceArray.Size; j++)
                    {
                        var poly_face = seedFaceArray[j];
                        var shell = poly_face.PolyShell;

                        // PolyFace is already owned by an existing PolyShell, we need
                        // to remove it from its existing PolyShell before relocating
                        if (shell != null)
                        {
                            // A face leaves its old shell before insertion; a shell left empty is
                            // notified and disposed so no empty shells remain.
                            shell.Remove(poly_face);
                            if (shell.ListCount == 0)
                            {
                                shell.Notify(IwNotifyOperation.DestructionNotification);
                                shell.Dispose();
                            }
                        }

                        // Relocating all polyfaces that need to be transferred to a new shell
                        if (newPolyShell == null)
                        {
                            newPolyShell = new IwPolyShell(polyRegion);
                        }
                        newPolyShell.PreInsert(poly_face);
                    }
                }
            }
        }

        // *****************************************************************************
        // abstract:  Creates an IwPolyBrep for each object described by the Wavefront OBJ
        // data and returns them together with their object names.
        //
        // *****************************************************************************
        public static IwStatus CreatePolyBrepsUsingWavefrontObjFormat(double relativeTolerance, IwTArray<string> objectNames, IwTArray<int> objectFaceCounts, IwTArray<string> materialNames, IwTArray<IwVector3d> vertexPoints,
            IwTArray<IwVector3d> textureCoordinates, IwTArray<IwVector3d> normalVectors, IwTArray<int> faceVertexCounts, IwTArray<int> faceMaterialIDs,
            IwTArray<int> faceSmoothingGroups, IwTArray<int> faceVertexIndicies, IwTArray<int> faceTextureIndices, IwTArray<int> faceNormalIndicies, Dictionary<IwIntPair, double> edgeWeights,
            Dictionary<int, double> vertWeights, IwTArray<IwPolyBrep> polyBreps, IwTArray<string> polyBrepNames)
        {
            polyBreps.ReSet();
            polyBrepNames.ReSet();

            // Unlike the single-brep builder, here a smoothing-group count mismatch is an error as
            // well as a material-ID mismatch, and nothing is returned in either case.
            if (faceMaterialIDs.Size > 0)
            {
                if (faceMaterialIDs.Size != faceVertexCounts.Size)
                {
                    IwAssert.Fails();
                    return IwStatus.Error;
                }
            }

            if (faceSmoothingGroups.Size > 0)
            {
                if (faceSmoothingGroups.Size != faceVertexCounts.Size)
                {
                    IwAssert.Fails();
                    return IwStatus.Error;
                }
            }

            var tmpPolyBreps = new IwTArray<IwPolyBrep>();
            var tmpPolyBrepNames = new IwTArray<string>();
            // Construction runs under the invariant culture; the caller's culture is restored in
            // the finally block even when an exception escapes.
            var oldThreadCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = LanguageHelper.InvariantCulture;
            try
            {
                // Return the IwPolyBrep(s)
                var orgPolyVerts = new IwTArray<IwPolyVertex>();
                orgPolyVerts.SetSize(vertexPoints.Size);

                var exts = new IwExtent3d(); exts.Init();
                foreach (var item in vertexPoints)
                {
                    exts.AddPoint3d(item);
                }

                // One tolerance from the extent of all vertices is used for every object, so
                // separate objects are built to the same absolute tolerance.
                var tol = relativeTolerance * exts.DiagonalVector.Length(); // tolerance used for all constructions

                var faceIdx = 0;
                var faceVertIdx = 0;
                for (var objIdx = 0; objIdx < objectFaceCounts.Size; objIdx++)
                {
                    // Create the IwPolyBrep and add it to Return List
                    var newPolyBrep = new IwPolyBrep(tol);
                    tmpPolyBreps.Add(newPolyBrep);
                    if (objectNames.Size > objIdx)
                    {
                        tmpPolyBrepNames.Add(objectNames[objIdx]);
                    }
                    else
                    {
                        tmpPolyBrepNames.Add(null);
                    }

                    IwPolyShell newPolyShell = null;

                    IwVector3d startPnt, endPnt, crossAndUV, normal;
                    startPnt = new IwVector3d();
                    endPnt = new IwVector3d();
                    crossAndUV = new IwVector3d();
                    normal = new IwVector3d();

                    IwPolyVertex startPolyVert = null, endPolyVert = null;

                    var faceCount = objectFaceCounts[objIdx];
                    // An object with zero faces turns every OBJ vertex into a standalone vertex of
                    // its brep and returns at once. Any objects after it are not built, and the
                    // culture is still restored by the finally block.
                    if (faceCount == 0)
                    {
                        foreach (var item in vertexPoints)
                        {
                            newPolyBrep.MakeStandalonePolyVertex(item, tol, out IwPolyVertex poly_vert_ptr);
                        }

                        var append = polyBreps.Append(tmpPolyBreps);
                        var append2 = polyBrepNames.Append(tmpPolyBrepNames);

                        return IwStatus.Success;
                    }

                    for (var faceCnt = 0; faceCnt < faceCount; faceCnt++) // number of faces in obj
                    {
                        var polyFace = new IwPolyFace(tol, newPolyBrep, null, newPolyShell);
                        if (newPolyShell == null)
                        {
                            newPolyShell = polyFace.PolyShell;
                        }

                        // A short material ID array only leaves the later faces without a
                        // material; faceIdx plus faceCnt is the face's index across all objects.
                        if (faceMaterialIDs.Size > faceCnt + faceIdx)
                        {
                            polyFace.MaterialID = faceMaterialIDs[faceCnt + faceIdx];
                        }

                        polyFace.StartEdgeLoop(out IwPolyLoop polyLoop);

                        IwVector3d aCrossPrev;
                        aCrossPrev = new IwVector3d();

                        IwPolyVertex newStartPV = null;

                        // faceIdx must count every face read so far from the flat arrays; it is
                        // advanced further down by the number of faces read for each object,
                        // including faces that are later deleted.
                        var vertCount = faceVertexCounts[faceCnt + faceIdx];
                        for (var j = 0; j < vertCount; j++)
                        {
                            var nextVertIndex = j + faceVertIdx + 1;
                            var currVertIndex = j + faceVertIdx;

                            if (j == vertCount - 1)
                            {
                                // If were at the end of the face loop start over
                                nextVertIndex = faceVertIdx;
                            }

                            // faceVertexIndicies are 1 based - decrement by 1
                            var v0 = faceVertexIndicies[currVertIndex] - 1;
                            var v1 = faceVertexIndicies[nextVertIndex] - 1;
                            startPnt = vertexPoints[v0];
                            endPnt = vertexPoints[v1];

                            startPolyVert = orgPolyVerts[v0];
                            endPolyVert = orgPolyVerts[v1];

                            polyLoop.AddEdge(tol, startPnt, endPnt, startPolyVert, endPolyVert, newPolyBrep, out IwPolyEdge polyEdge, ref aCrossPrev, newStartPV, out newStartPV);

                            if (polyEdge.Tolerance > newPolyBrep.Tolerance * 2)  // should never fail
                            {
                                IwAssert.Fails();
                            }

                            // Apply the edge's weight
                            if (edgeWeights != null && ApplyEdgeWeightCallback != null)
                            {
                                var iwIntPair = new IwIntPair(v0, v1);
                                if (edgeWeights.ContainsKey(iwIntPair))
                                {
                                    ApplyEdgeWeightCallback(polyEdge, edgeWeights[iwIntPair]);
                                }
                            }

                            // Because of the "consecutive duplicate vertex" cleanup in the CW faceVertexIndicies parser,
                            // the smvOldToNewVertexMap[] Identity Lookup Table no longer returns a 1 for Duplicate Vertices
                            // (i.e. The first and Last index of a Fanned Quad or Tri are identical).  Therefore, the
                            // startPV that is returned from the AddEdge() only has a Zero UserIndex1.  The correct startPV
                            // is reused as described in step 4 in the method summary.
                            if (startPolyVert == null)
                            {
                                startPolyVert = polyEdge.StartVertex;
                                orgPolyVerts[v0] = startPolyVert;

                                var tmpdist = startPolyVert.Point.DistanceBetween(vertexPoints[v0]);
                                if (tmpdist > 0.000000000001)
                                {
                                    IwAssert.Fails();
                                }
                            }

                            // Apply the start vertex 1's weight
                            //
                            // NOTE:  Gaurds should be in place to insure that the start_pt & end_pt vertex weights
                            //        will not be applied more than once per vertex.
                            if (vertWeights != null && ApplyVertexWeightCallback != null)
                            {
                                if (startPolyVert != null)
                                {
                                    if (vertWeights.ContainsKey(v0))
                                    {
                                        ApplyVertexWeightCallback(startPolyVert, vertWeights[v0]);
                                        vertWeights.Remove(v0);
                                    }
                                }

                                if (endPolyVert != null)
                                {
                                    if (vertWeights.ContainsKey(v1))
                                    {
                                        ApplyVertexWeightCallback(endPolyVert, vertWeights[v1]);
                                        vertWeights.Remove(v1);
                                    }
                                }
                            }

                            // Initialize texture coordiates & normals
                            var testTexcoordIndex = false;
                            crossAndUV.Set(0, 0, 0);
                            // Unlike the single-brep builder, the texture and normal index arrays
                            // are dereferenced without a null check here, so callers must pass
                            // empty arrays rather than null.
                            if (faceTextureIndices.Size > currVertIndex)
                            {
                                var tc_idx = faceTextureIndices[currVertIndex];
                                if (tc_idx > 0)
                                {
                                    crossAndUV = textureCoordinates[tc_idx - 1];
                                    testTexcoordIndex = true;
                                }
                            }

                            var testNormalIndex = false;
                            normal.Set(0, 0, 0);
                            if (faceNormalIndicies.Size > currVertIndex)
                            {
                                var normalIndex = faceNormalIndicies[currVertIndex];
                                if (normalIndex > 0)
                                {
                                    testNormalIndex = true;
                                    normal = normalVectors[normalIndex - 1];
                                }
                            }

                            // Set the IwPolyVertex Normal & Texture Coordinates
                            if (testTexcoordIndex || testNormalIndex)
                            {
                                var newPolyVertAuxData = new IwPolyVertAuxData();

                                newPolyVertAuxData.m_vNormal = normal;
                                newPolyVertAuxData.m_vUV.x = crossAndUV.x;
                                newPolyVertAuxData.m_vUV.y = crossAndUV.y;

                                polyEdge.SetAuxData(newPolyVertAuxData);
                            }
                        }

                        faceVertIdx += vertCount;

                        polyLoop.FinishEdgeLoop(newPolyBrep, aCrossPrev);
                    }

                    var faceAreaResults = new IwTArray<IwPolyFace>();

                    // Get all of the IwPolyFace objects registered with the IwPolyBrep
                    var polyFaces = newPolyBrep.GetPolyFaces();
                    var polyFacesSize = polyFaces.Size;

                    // Number of processors available
                    var processorCount = Environment.ProcessorCount;

                    // Create a fixed size Partition.
                    var PartitionSize = Math.Max(1, polyFacesSize / processorCount);

                    // Divide the loop evenly for the number of processors available.
                    Parallel.ForEach(Partitioner.Create(0, objectFaceCounts[objIdx], PartitionSize), tup =>
                    {
                        // Loop through the tuple starting and ending positions (value from the Partitioner itself).
                        for (var i = tup.Item1; i < tup.Item2; i++)
                        {
                            // Small Loop Sane Normal Check Filter
                            var bNegativeMeasure = false;
                            polyFaces[i].GetNormal(false, false, out IwVector3d vFaceCross, out bNegativeMeasure);

                            // Here the squared-length threshold is IwConstants.IW_RES rather than
                            // the 1e-24 used by the single-brep builder.
                            if ((vFaceCross.LengthSquared() < IwConstants.IW_RES) || bNegativeMeasure)
                            {
                                // Reset the deviation
                                polyFaces[i].m_dMaxDeviation = 0;

                                // The result list is shared by all partitions, so additions are
                                // serialized; faces are only collected in parallel and deleted
                                // afterwards on one thread, as deleting changes the brep's face
                                // list.
                                lock (faceAreaResults)
                                {
                                    faceAreaResults.Add(polyFaces[i]);
                                }
                            }
                        }
                    });
                    polyFaces.Dispose();

                    if (faceAreaResults.Size > 0)
                    {
                        foreach (var pPolyFace in faceAreaResults) // delete the old face
                        {
                            newPolyBrep.DeletePolyFace(pPolyFace, false /* no sew */, true /* reallocate poly faces */, true);
                        }
                    }
                    faceAreaResults.Dispose();

                    var localPolyFaces = newPolyBrep.GetPolyFaces();
                    // faceIdx advances by every face read for this object, deleted or not.
                    faceIdx += faceCount;
                    localPolyFaces.Dispose();

                    // I hate using multiple variable names for one object type, but we don't want to suggest
                    // that the IwPolyFaces are mutable & renamed them accordingly.
                    var polyEdges = new IwTArray<IwPolyEdge>();

                    // Get IwPolyEdge list reference from faces
                    newPolyBrep.GetPolyEdges(polyEdges);

                    // Connect the faces together and update their geometry.
                    newPolyBrep.SewWithTopologyOnly(polyEdges, newPolyBrep.Tolerance, true /* make the matches */, false /* matching thresh case */, 0.0 /* matching thresh */, out bool ok, out int dead_ent_cnt);

                    polyEdges.Dispose();
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oldThreadCulture;
            }

            var append3 = polyBreps.Append(tmpPolyBreps);
            var append4 = polyBrepNames.Append(tmpPolyBrepNames);

            return IwStatus.Success;
        }
        // ********************************************************************

        // *****************************************************************************
        // abstract:  Creates wires on all found laminas.
        //
        // *****************************************************************************
        public void CreateWireEdgesOnLaminas()
        {
            // I hate using multiple variable names for one object type, but we don't want to suggest
            // that the IwPolyFaces are mutable & renamed them accordingly.
            var polyEdges = new IwTArray<IwPolyEdge>();

            // Get IwPolyEdge list reference from faces
            this.GetPolyEdges(polyEdges);

            foreach (var polyEdge in polyEdges)
            {
                // Only open boundary edges without a radial partner get a wire; an edge that
                // already has a wire is skipped, so repeated calls do not stack wires.
                if (polyEdge.IsLamina() && polyEdge.Radial == null)
                {
                    this.CreateWireEdgeOnLamina(polyEdge, out IwPolyEdge wire_edge);
                }
            }
        }
        // ********************************************************************

        // *****************************************************************************
        // abstract:  Cleanup wires that share a common lamina edge.
        //
        // *****************************************************************************
        public void CleanupWires()
        {
            // Step 1: Save the vertices.
            var verts = new IwTArray<IwPolyVertex>();

            // Step 2: Save the wires.
            var wire_polyedges = new IwTArray<IwPolyEdge>();
            this.GetWirePolyEdges(wire_polyedges);

            // Step 3: Delete the wire topologies (retaining radial faceted wires).
            foreach (var wire_polyedge in wire_polyedges)
            {
                // Retain wire if its edge is faceted.
                if (wire_polyedge.Radial != null && wire_polyedge.Radial.IsWire() == false)
                {
                    continue;
                }

                // Save vertex before deleting wire topolgy.
                verts.Add(wire_polyedge.StartVertex);

                this.DeleteWireEdge(wire_polyedge);
            }

            // Step 4: Delete standalone vertices that used to be attached to wire topologies.
            foreach (var vert in verts)
            {
                // The vertices will not have an IwPolyEdge if this wasn't a "closed wire loop", or
                // if they weren't shared with a face. In this case we'll delete them so that we aren't
                // left with a model inside a model, for instance a wire within a wire loop.

                if (vert.IsStandaloneVertex())
                {
                    this.DeleteStandalonePolyVertex(vert);
                }
            }
        }
        // ********************************************************************

        // *****************************************************************************
        // abstract:  Returns true if there are any wires still attached.
        //
        // *****************************************************************************
        public bool HaveWireEdges()
        {
            var wire_polyedges = new IwTArray<IwPolyEdge>();
            this.GetWirePolyEdges(wire_polyedges);

            // Radial wires shouldn't remain. If we were deleting wire polyedges,
            // then radial wires would normally be faceted.
            foreach (var wire_polyedge in wire_polyedges)
            {
                // A wire counts only when it has no radial partner or that partner is itself a
                // wire; wires paired with faceted edges are ignored.
                if (wire_polyedge.IsWire() &&
                    (wire_polyedge.Radial == null || wire_polyedge.Radial.IsWire()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the largest deviation of the vertex from any of the given faces, and 0 for an
        /// empty array.
        /// </summary>
        private static double GetMaxFaceDeviation(IwPolyVertex this_pv, IwTArray<IwPolyFace> pPolyFaceArray)
        {
            double max_dev = 0.0;
            for (var i = 0; i < pPolyFaceArray.Size; i++)
            {
                var pf1 = pPolyFaceArray[i];
                var dev = this_pv.GetFaceDeviation(pf1);
                if (dev > max_dev)
                {
                    max_dev = dev;
                }
            }
            return max_dev;
        }

        // ********************************************************************
        // abstract: CombineCoincidentVerticesInFace collapses the two passed
        //           vertices into one vertex, then communicates to the IwPolyVertexes
        //           that one of the vertices is "going away".
        // ********************************************************************
        public void CombineCoincidentVerticesInFace(IwPolyEdge pSurvivingVertexEdge, IwPolyEdge pVertexToDeleteEdge)
        {
            var polyLoop = pSurvivingVertexEdge.PolyLoop;
            var pf = polyLoop.PolyFace;

            var this_pLoop = pVertexToDeleteEdge.PolyLoop;
            var that_pFace = this_pLoop.PolyFace;

            // Both edges must belong to the same face; otherwise an InvalidData exception is
            // thrown before anything is changed.
            if (pf != that_pFace)
            {
                IwAssert.Throw(IwThrowExceptions.InvalidData);
            }

            // Get a reference to the nearest neighbors of the affected vertices cw (in list)
            var surv_cw_pe = pSurvivingVertexEdge.CWPolyEdge;  // #surviving
            var that_cw_pe = pVertexToDeleteEdge.CWPolyEdge; // #NOTsurviving

            // Exchange the PolyEdge's CW PolyEdges so that we are "removing" the
            // Vertex which is to be deleted from the "PolyFace Loop"
            pSurvivingVertexEdge.CWPolyEdge = that_cw_pe;
            that_cw_pe.CCWPolyEdge = pSurvivingVertexEdge;

            pVertexToDeleteEdge.CWPolyEdge = surv_cw_pe;
            surv_cw_pe.CCWPolyEdge = pVertexToDeleteEdge;

            // Save a list of PolyEdges to the Vertex which is being deleted
            var StartingPolyEdges = new IwTArray<IwPolyEdge>();
            pVertexToDeleteEdge.StartVertex.GetStartingPolyEdges(StartingPolyEdges);

            var Vert_To_Delete = pVertexToDeleteEdge.StartVertex;

            // Every edge starting at the doomed vertex is moved to the survivor before disposal so
            // no edge is left pointing at a disposed vertex.
            foreach (var pe in StartingPolyEdges)
            {
                Vert_To_Delete.RemovePolyEdge(pe);
                pSurvivingVertexEdge.StartVertex.AddPolyEdge(pe);
            }

            // Now Dispose of the Vertex which is being deleted
            Vert_To_Delete.Notify(IwNotifyOperation.DestructionNotification);
            Vert_To_Delete.Dispose();

            // For a single loop the swap split it in two, so the part holding the removed vertex's
            // edge is given its own new loop. For two loops, they are now joined, so the surviving
            // loop takes all edges and the other loop is emptied and disposed.
            if (polyLoop == this_pLoop)
            {
                var dummyPolyLoop = new IwPolyLoop(pf);

                // Let the PolyLoop know that the Vertex for PolyEdge_To_Delete(Vert_To_Delete) is being deleted
                dummyPolyLoop.UpdateList(pVertexToDeleteEdge);

                // Update the relevant PolyEdge
                polyLoop.UpdateList(pSurvivingVertexEdge);
            }
            else
            {
                // Update the relevant PolyEdge
                polyLoop.UpdateList(pSurvivingVertexEdge);

                // Now Dispose of the PolyLoop of the PolyEdge which is being deleted
                this_pLoop.ClearList();

                this_pLoop.Notify(IwNotifyOperation.DestructionNotification);
                this_pLoop.Dispose();
            }
        }
    }
    // ********************************************************************
}
// ********************************************************************
