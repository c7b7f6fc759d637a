/*
 * Builds and edits polygon topology on an IwPolyBrep. It regroups faces into shells by
 * connectivity, makes box and swept solids, and builds faces and edge loops from point lists. It
 * also pairs and unpairs wire edges and builds quad and triangle strips between two rows of
 * vertices. The loop builders share one pattern: StartEdgeLoop, then one AddEdge per edge, then
 * FinishEdgeLoop. Each AddEdge passes the previous vertex in and gets the new one back, and a
 * running tangent is shared by ref. The wire-edge creators wrap their work in Pre/PostEdit
 * notifications and link edges into two-edge radial cycles. The strip builders finish by sewing
 * their new edges with SewWithTopologyOnly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyBrep : IwListOwner, ISerializable, IIdentifiableContainer, IDisposable
    {
        /********************************************* Methods Public*******************************************/
        public void CreateShellsFromConnectedFaceGroups()
        {
            // Rebuilds the shell structure from scratch. All existing shells and every region
            // except the first are discarded. The faces are then split into connected groups, and
            // each group goes into a new shell in the kept region. A brep with no faces returns at
            // once, leaving its shells and regions untouched.
            var allPolyFaces = this.GetPolyFaces();
            int numberOfFaces = allPolyFaces.Size;

            if (numberOfFaces == 0)
            {
                return;
            }

            // Clearing each face's list owner detaches it from its old shell, so no face still
            // points at a shell that is disposed below.
            foreach (var face in allPolyFaces)
            {
                face.ListOwner = null;
            }

            var allCurrentShells = new IwTArray<IwPolyShell>();
            this.GetPolyShells(allCurrentShells);

            foreach (var shell in allCurrentShells)
            {
                // The shell is taken out of its region and its face list is emptied by hand (head
                // null, count zero) before Dispose runs. Dispose therefore sees an empty list
                // while the faces themselves survive for reuse.
                shell.PolyRegion.Remove(shell);
                shell.ListHead = null;
                shell.ListCount = 0;
                shell.Dispose();
            }

            var allCurrentRegions = new IwTArray<IwPolyRegion>();
            this.GetPolyRegions(allCurrentRegions);

            // Only the first region is kept, and it becomes the owner of every new shell. All
            // later regions are removed from the brep and disposed.
            var theRegion = allCurrentRegions.FirstElement;
            allCurrentRegions.RemoveFirst();

            foreach (var region in allCurrentRegions)
            {
                this.Remove(region);

                region.Dispose();
            }

            // Records faces already placed in a shell. A face found here is skipped as a seed, so
            // each connected group produces one shell rather than one per member.
            var alreadyInTheList = new HashSet<IwPolyFace>();

            foreach (var aFace in allPolyFaces)
            {
                if (alreadyInTheList.Contains(aFace) == false)
                {
                    var faceList = new IwTArray<IwPolyFace>();
                    faceList.Add(aFace);
                    // Grows a group outward from the seed face, with the total face count passed
                    // for both numeric arguments. The seed is then added to the result. For
                    // example, if faces A and B share an edge and C stands alone, seeding with A
                    // gives a shell holding A and B. B is then skipped, and C gets its own shell.
                    var groupedFaces = RingExpandFaceGroup(this, faceList, numberOfFaces, numberOfFaces, true);
                    groupedFaces.Add(aFace);

                    var newShell = new IwPolyShell(theRegion);

                    foreach (var newShellFace in groupedFaces)
                    {
                        var isAdded = alreadyInTheList.Add(newShellFace);
                        newShell.PostInsert(newShellFace);
                    }
                }
            }

            GetPolyShells(allCurrentShells);
        }

        /// <summary>
        /// Builds a box as a rectangle swept along crPosition's Z axis, with an end cap. X and Y
        /// are swapped both in the placement's axes and in the size arguments to CreateRectangle,
        /// and the two swaps go together. When pOptPolyFaces is given, it receives the base
        /// rectangle first, followed by the faces returned by the sweep.
        /// </summary>
        static public void CreateBox(double dTolerance, double dXSize, double dYSize, double dZSize, IwAxis2Placement crPosition,
                                  out IwPolyBrep rpNewBrep, IwTArray<IwPolyFace> pOptPolyFaces = null)
        {
            // The test is strict, so a size equal to the tolerance passes. With a tolerance of
            // 0.01, a dZSize of 0.005 asserts while 0.01 does not.
            if ((dXSize < dTolerance) || (dYSize < dTolerance) || (dZSize < dTolerance))
            {
                // Tolerances being input to this method must result in real box sizes in all dimensions
                // Post an Error
                IwAssert.Fails();
            }

            // The face array is borrowed from the recycle bin, and the finally block returns it
            // even if construction throws.
            var faces = IwPolyFace.Bin.RecycleArray();

            try
            {
                var newBrep = new IwPolyBrep(dTolerance);

                IwPolyFace poly = null;
                IwAxis2Placement placement = new IwAxis2Placement(bIninitializeCanonical: false);
                placement.SetCanonical(crPosition.Origin, crPosition.YAxis, crPosition.XAxis);

                // This edge array is borrowed only to satisfy CreateRectangle's parameter and goes
                // back to the bin straight after. Its contents are never read.
                var polyEdges = IwPolyEdge.Bin.RecycleArray();
                newBrep.CreateRectangle(dTolerance, dYSize, dXSize, placement, makeTriangles: false, rpPolyFace: out poly,
                    pOptEdges: polyEdges, pOptVertTree: null);
                IwPolyEdge.Bin.RecycleArray(polyEdges);

                if (pOptPolyFaces != null)
                {
                    // The caller's array is cleared first, so index 0 always holds the base
                    // rectangle and the sweep faces follow it.
                    pOptPolyFaces.ReSet();
                    pOptPolyFaces.Add(poly);
                }

                // The sweep length equals dZSize only when crPosition's Z axis has unit length; a
                // Z axis of length 2 doubles the height.
                var sweepVector = crPosition.ZAxis * dZSize;

                // With the end cap requested, the sweep closes the far end, so the result is a
                // closed box and not an open tube.
                newBrep.LinearSweepFace(poly, sweepVector, bMakeEndCap: true, pPolyFaces: faces);
                if (pOptPolyFaces != null)
                {
                    var count = pOptPolyFaces.Append(faces);
                }

                rpNewBrep = newBrep;
            }
            finally
            {
                IwPolyFace.Bin.RecycleArray(faces);
            }
        }

        /// <summary>
        /// Builds a prism by making one face from crPoints in a fresh region and shell, then
        /// sweeping that face along crSweepVector with an end cap. The points are copied into a
        /// pooled array, so the caller's array is never reordered. Both pooled arrays are returned
        /// in finally.
        /// </summary>
        public static void CreateLinearSweeptSolid(double dTolerance, IwTArray<IwVector3d> crPoints,
            IwVector3d crSweepVector, out IwPolyBrep rpNewBrep)
        {
            var sweepfaces = IwPolyFace.Bin.RecycleArray();

            var points = IwVector3d.Bin.RecycleArray();

            try
            {
                rpNewBrep = new IwPolyBrep(dTolerance);

                // A new region and shell are created so that CreatePoly can place the base face in
                // the shell's region.
                var shell = new IwPolyShell(new IwPolyRegion(rpNewBrep));
                IwPolyFace poly = null;

                points.Append(crPoints);

                double signedArea;
                // The polygon's signed area is measured about the sweep direction. A positive area
                // (above 1e-12) reverses the copied points, so the base face is always built with
                // the non-positive orientation relative to the sweep. An area within ±1e-12, such
                // as when the sweep lies in the polygon's plane, fails the assertion.
                IwGeometryUtilities.PolygonArea(crPoints.DataArray, crPoints.Size, crSweepVector, out signedArea);
                if (signedArea > 1e-12)
                {
                    points.ReverseArray(0, points.Size);
                }
                else if (signedArea > -1e-12)
                {
                    IwAssert.Fails();
                }

                rpNewBrep.CreatePoly(shell, points, optAlreadyCreatedVertices: null, rpPolyFace: out poly);

                rpNewBrep.LinearSweepFace(poly, crSweepVector, true, sweepfaces);
            }
            finally
            {
                IwPolyFace.Bin.RecycleArray(sweepfaces);
                IwVector3d.Bin.RecycleArray(points);
            }
        }

        /// <summary>
        /// Builds one closed face in pShell from edges given as point pairs: rPnts[0..1] is edge 0,
        /// rPnts[2..3] is edge 1, and so on. rPnts must hold an even count of at least two. Each
        /// edge's start vertex is the previous edge's end vertex, and the last edge ends on a
        /// vertex made from rPnts[0]. For example, with 8 points, four edges are made. Edge 0 ends
        /// on a new vertex at rPnts[1], edge 1 starts there, and edge 3 ends on the vertex at
        /// rPnts[0].
        /// </summary>
        public void CreateEdgeLoopFromEdgePairPoints(IwPolyShell pShell, IwTArray<IwVector3d> rPnts)
        {
            double dTolerance = this.Tolerance;

            var tEdge = new IwPolyEdge(dTolerance);
            tEdge.Initialize();

            IwPolyFace pPolyFace = new IwPolyFace(dTolerance, this, null, pShell);

            // Add Edges
            IwPolyLoop pPolyLoop;
            pPolyFace.StartEdgeLoop(out pPolyLoop);

            IwVector3d vEdgeTangent = new IwVector3d();

            // pLastPolyVertex goes into each AddEdge call and receives that call's resulting
            // vertex, chaining consecutive edges together.
            IwPolyVertex pLastPolyVertex = null;

            var pFirstVertex = new IwPolyVertex(rPnts[0], dTolerance);
            IwPolyVertex pVertex1 = null;
            IwPolyVertex pVertex2 = null;
            for (int i = 0; i < rPnts.Size; i += 2)
            {
                // The first edge gets a null start vertex and is left to AddEdge. Every later edge
                // reuses the previous end vertex.
                if (i == 0)
                {
                    pVertex1 = null;
                }
                else
                {
                    pVertex1 = pVertex2;
                }

                if (i == rPnts.Size - 2)
                {
                    //for the last two vertices,      
                    pVertex2 = pFirstVertex;
                }
                else
                {
                    pVertex2 = new IwPolyVertex(rPnts[i + 1], dTolerance);
                }

                IwPolyEdge pEdge;
                pPolyLoop.AddEdge(dTolerance, rPnts[i], rPnts[i + 1], pVertex1, pVertex2, this, out pEdge,
                   ref vEdgeTangent,
                   prLastVertex: pLastPolyVertex, prPolyVertex: out pLastPolyVertex);
            }
            // The loop is closed with the tangent accumulated across all AddEdge calls. The
            // construction notification is sent only once the loop is complete.
            pPolyLoop.FinishEdgeLoop(this, vEdgeTangent);

            pPolyFace.Notify(IwNotifyOperation.ConstructionNotification);
        }

        /// <summary>
        /// Builds one closed face in pShell through consecutive points, wrapping the last point
        /// back to the first. Three points, for example, give edges 0→1, 1→2 and 2→0. No vertices
        /// are passed in, so vertex creation and reuse depend on AddEdge and the chained
        /// pLastPolyVertex.
        /// </summary>
        public void CreateEdgeLoopFromPoints(IwPolyShell pShell, IwTArray<IwVector3d> rPnts)
        {
            double dTolerance = this.Tolerance;

            var tEdge = new IwPolyEdge(dTolerance);
            tEdge.Initialize();

            IwPolyFace pPolyFace = new IwPolyFace(dTolerance, this, null, pShell);

            // Add Edges
            IwPolyLoop pPolyLoop;
            pPolyFace.StartEdgeLoop(out pPolyLoop);

            IwVector3d vEdgeTangent = new IwVector3d();

            IwPolyVertex pLastPolyVertex = null;
            int nIndex = 0;
            while (nIndex < rPnts.Size)
            {
                IwPolyEdge pEdge;
                int j = nIndex + 1;

                // The wrap-around edge ends at rPnts[0], so the loop closes without the caller
                // repeating the first point.
                if (nIndex == rPnts.Size - 1)
                {
                    j = 0;
                }

                pPolyLoop.AddEdge(dTolerance, rPnts[nIndex], rPnts[j], null, null, this, out pEdge,
                    ref vEdgeTangent,
                    prLastVertex: pLastPolyVertex, prPolyVertex: out pLastPolyVertex);
                nIndex++;
            }
            pPolyLoop.FinishEdgeLoop(this, vEdgeTangent);

            pPolyFace.Notify(IwNotifyOperation.ConstructionNotification);
        }

        /// <summary>
        /// Makes a new face in pShell's region (null when pShell is null) with one closed outer
        /// loop through rPnts. Because rpPolyFace is set to null first, a new face is always made
        /// and returned. The face's normal is computed before it is returned.
        /// </summary>
        public void CreatePoly(IwPolyShell pShell, IwTArray<IwVector3d> rPnts, IwTArray<IwPolyVertex> optAlreadyCreatedVertices, out IwPolyFace rpPolyFace)
        {
            rpPolyFace = null;

            double dTolerance = this.Tolerance;

            IwPolyFace pPolyFace = rpPolyFace;
            if (pPolyFace == null)
            {
                pPolyFace = new IwPolyFace(dTolerance, this, pShell?.PolyRegion, pShell);
            }

            // Add Edges
            IwPolyLoop pPolyLoop;
            pPolyFace.StartEdgeLoop(out pPolyLoop);

            var nVertexCount = rPnts.Size;
            IwVector3d vEdgeTangent = new IwVector3d();
            IwPolyVertex pLastPolyVertex = null;
            for (var i = 0; i < nVertexCount; i++)
            {
                // The modulo wraps the last edge back to index 0. With four points, i = 3 gives
                // the edge 3→0.
                var nIndexPlus1 = (i + 1) % nVertexCount;

                IwPolyEdge pEdge;

                IwPolyVertex startVertex = null;
                IwPolyVertex endVertex = null;
                // When vertices are supplied, the array must have at least rPnts.Size entries, and
                // entry k must sit at rPnts[k]. Neighbouring faces built from the same array then
                // share vertex objects.
                if (optAlreadyCreatedVertices != null)
                {
                    startVertex = optAlreadyCreatedVertices[i];
                    endVertex = optAlreadyCreatedVertices[nIndexPlus1];
                }

                pPolyLoop.AddEdge(dTolerance, rPnts[i], rPnts[nIndexPlus1], startVertex, endVertex, this, out pEdge,
                    ref vEdgeTangent,
                    prLastVertex: pLastPolyVertex, prPolyVertex: out pLastPolyVertex);
            }
            pPolyLoop.FinishEdgeLoop(this, vEdgeTangent);

            if (rpPolyFace == null)
            {
                IwVector3d vNormal = new IwVector3d();
                pPolyFace.GetNormal(false, false, out vNormal);

                rpPolyFace = pPolyFace;
            }
            pPolyFace.Notify(IwNotifyOperation.ConstructionNotification);
        }

        /// <summary>
        /// Builds a fence: quads between the polyline continousPoints and a copy offset by distance
        /// times directionVec. dTolerance is used only to decide whether the line is closed; the
        /// vertices are made with the brep's own Tolerance. rNewFaces is cleared first and receives
        /// the new faces.
        /// </summary>
        public void CreateFencePolygonsFromPoints(IwPolyShell pShell, double dTolerance, IwTArray<IwVector3d> continousPoints, IwVector3d directionVec,
                                                  double distance, IwTArray<IwPolyFace> rNewFaces, IwTArray<IwPolyVertex> optContinousPointVertices = null)
        {
            rNewFaces.ReSet();
            var isAClosedLoop = false;

            // A line is closed when its end lies within dTolerance of its start. In that case the
            // last vertices reuse the first ones, so the strip's final quad joins back to the
            // first.
            if (continousPoints.FirstElement.DistanceBetween(continousPoints.LastElement) <= dTolerance)
            {
                isAClosedLoop = true;
            }

            int ptCounts = continousPoints.Size;
            IwTArray<IwVector3d> distancedPoints = new IwTArray<IwVector3d>();
            distancedPoints.SetSize(ptCounts);

            for (int i =0; i< ptCounts; i++)
            {
                // With direction (0,0,1) and distance 2, the point (1,1,0) is paired with (1,1,2).
                distancedPoints[i] = continousPoints[i] + distance * directionVec;
            }

            var tol = this.Tolerance;
            var distancedVertices = new IwTArray<IwPolyVertex>();
            var continousPtVertices = new IwTArray<IwPolyVertex>();
            distancedVertices.SetSize(ptCounts);
            continousPtVertices.SetSize(ptCounts);
            for (int i = 0; i < ptCounts; i++)
            {
                IwPolyVertex theDistancedPolyVertex = null;
                IwPolyVertex theOriginalPolyVertex = null;
                // For a closed line of points A, B, C, A', index 3 takes the vertices made for
                // index 0. That gives three quads, A-B, B-C and C-A, with no seam of duplicate
                // vertices.
                if (isAClosedLoop && i == ptCounts - 1)
                {
                    theDistancedPolyVertex = distancedVertices.FirstElement;
                    theOriginalPolyVertex = continousPtVertices.FirstElement;
                }
                else
                {
                    this.MakeStandalonePolyVertex(distancedPoints[i], tol, out theDistancedPolyVertex);
                    this.MakeStandalonePolyVertex(continousPoints[i], tol, out theOriginalPolyVertex);
                }
                distancedVertices[i] = theDistancedPolyVertex;
                continousPtVertices[i] = theOriginalPolyVertex;
            }

            // The optional output receives the original-row vertices. For a closed line, its last
            // entry is the same object as its first.
            if (optContinousPointVertices != null)
            {
                optContinousPointVertices.ReSet();
                var count = optContinousPointVertices.Append(continousPtVertices);
            }

            // The offset row is passed as the top row and the original points as the bottom row.
            this.CreateQuadStripWithVertices(pShell, distancedVertices, continousPtVertices, rNewFaces);
        }

        /// <summary>
        /// Adds one more closed edge loop, such as a hole, to an existing face. It builds the loop
        /// the same way as CreatePoly. rpPolyFace must not be null, because the loop is started on
        /// it directly. Unlike CreatePoly, no construction notification is sent here.
        /// </summary>
        public void CreatePolyInnerLoop(IwTArray<IwVector3d> rPnts, IwTArray<IwPolyVertex> optAlreadyCreatedVertices, IwPolyFace rpPolyFace)
        {
            double dTolerance = this.Tolerance;

            IwPolyFace pPolyFace = rpPolyFace;

            // Add Edges
            IwPolyLoop pPolyLoop;
            pPolyFace.StartEdgeLoop(out pPolyLoop);

            var nVertexCount = rPnts.Size;
            IwVector3d vEdgeTangent = new IwVector3d();
            IwPolyVertex pLastPolyVertex = null;
            for (var i = 0; i < nVertexCount; i++)
            {
                var nIndexPlus1 = (i + 1) % nVertexCount;

                IwPolyEdge pEdge;

                IwPolyVertex startVertex = null;
                IwPolyVertex endVertex = null;
                if (optAlreadyCreatedVertices != null)
                {
                    startVertex = optAlreadyCreatedVertices[i];
                    endVertex = optAlreadyCreatedVertices[nIndexPlus1];
                }

                pPolyLoop.AddEdge(dTolerance, rPnts[i], rPnts[nIndexPlus1], startVertex, endVertex, this, out pEdge,
                    ref vEdgeTangent,
                    prLastVertex: pLastPolyVertex, prPolyVertex: out pLastPolyVertex);
            }
            pPolyLoop.FinishEdgeLoop(this, vEdgeTangent);

            if (rpPolyFace == null)
            {
                IwVector3d vNormal = new IwVector3d();
                pPolyFace.GetNormal(false, false, out vNormal);

                rpPolyFace = pPolyFace;
            }

        }

        /// <summary>
        /// Creates a new edge at endVertex and pairs it radially with wireEdge. Each edge's last
        /// and next radial links point at the other, forming a two-edge cycle. Any radial partner
        /// wireEdge had before drops out of its cycle. The new edge joins the wire-edge list, and
        /// wireEdge sends a copy notification naming the new edge.
        /// </summary>
        public void CreateWireEdgeOnWireEdgeHalf(IwPolyEdge wireEdge, IwPolyVertex endVertex, out IwPolyEdge newWireEdge)
        {
            this.Notify(IwNotifyOperation.PreEditNotification);
            {
                var startVertex = wireEdge.StartVertex;
                var nEndVertex = endVertex;

                IwPolyEdge pNewWireEdge = new IwPolyEdge(this.Tolerance);
                pNewWireEdge.PersistentID = this.GetNextPersistentID();

                // The new edge takes a fresh persistent ID before it is added to the vertex.
                nEndVertex.AddPolyEdge(pNewWireEdge);

                pNewWireEdge.m_pLastRadialE = wireEdge;
                pNewWireEdge.m_pNextRadialE = wireEdge;

                wireEdge.m_pLastRadialE = pNewWireEdge;
                wireEdge.m_pNextRadialE = pNewWireEdge;

                m_pWireEdgesListHead.PostInsert(pNewWireEdge);
                newWireEdge = pNewWireEdge;

                wireEdge.Notify(IwNotifyOperation.CopyNotification, newWireEdge);
            }
            this.Notify(IwNotifyOperation.PostEditNotification);
        }

        /// <summary>
        /// Same pairing as CreateWireEdgeOnLamina, except that the new wire edge carries the
        /// caller's uniqueID. It is also registered with EdgeIdMapper under that existing ID, in
        /// place of a copy notification.
        /// </summary>
        public void CreateWireEdgeOnLaminaWithID(IwPolyEdge laminaEdge, int uniqueID, out IwPolyEdge wireEdge)
        {
            this.Notify(IwNotifyOperation.PreEditNotification);
            {
                var startVertex = laminaEdge.StartVertex;
                var endVertex = laminaEdge.EndVertex;

                IwPolyEdge pWireEdge = new IwPolyEdge(this.Tolerance);
                pWireEdge.PersistentID = this.GetNextPersistentID();
                pWireEdge.UniqueId = uniqueID;

                // The wire edge is added to the lamina edge's end vertex, as CreateWireEdge does
                // for the mate at the far end.
                endVertex.AddPolyEdge(pWireEdge);

                pWireEdge.m_pLastRadialE = laminaEdge;
                pWireEdge.m_pNextRadialE = laminaEdge;

                laminaEdge.m_pLastRadialE = pWireEdge;
                laminaEdge.m_pNextRadialE = pWireEdge;

                m_pWireEdgesListHead.PostInsert(pWireEdge);
                wireEdge = pWireEdge;
                EdgeIdMapper.AssignUsingExistingID(pWireEdge);
            }
            this.Notify(IwNotifyOperation.PostEditNotification);
        }

        /// <summary>
        /// Gives a lamina edge a radial mate that belongs to no face. The new wire edge is added at
        /// the lamina's end vertex, linked with the lamina in a two-edge radial cycle, and put on
        /// the wire-edge list. The lamina edge then sends a copy notification naming it.
        /// </summary>
        public void CreateWireEdgeOnLamina(IwPolyEdge laminaEdge, out IwPolyEdge wireEdge)
        {
            this.Notify(IwNotifyOperation.PreEditNotification);
            {
                var startVertex = laminaEdge.StartVertex;
                var endVertex = laminaEdge.EndVertex;

                IwPolyEdge pWireEdge = new IwPolyEdge(this.Tolerance);
                pWireEdge.PersistentID = this.GetNextPersistentID();

                endVertex.AddPolyEdge(pWireEdge);

                pWireEdge.m_pLastRadialE = laminaEdge;
                pWireEdge.m_pNextRadialE = laminaEdge;

                laminaEdge.m_pLastRadialE = pWireEdge;
                laminaEdge.m_pNextRadialE = pWireEdge;

                m_pWireEdgesListHead.PostInsert(pWireEdge);
                wireEdge = pWireEdge;

                laminaEdge.Notify(IwNotifyOperation.CopyNotification, wireEdge);
            }
            this.Notify(IwNotifyOperation.PostEditNotification);
        }

        /// <summary>
        /// Undoes CreateWireEdgeOnLamina. The method does nothing unless the edge is a lamina whose
        /// radial mate is another edge and that mate is not part of a polygon loop. The early
        /// returns come before PreEdit, so they never send an unpaired PostEdit.
        /// </summary>
        public void RemoveWireEdgeFromLamina(IwPolyEdge laminaEdge)
        {
            {
                if (laminaEdge.IsLamina() == false)
                {
                    return;
                }

                // The mate is captured before the lamina's links are reset to itself. After the
                // reset, m_pNextRadialE no longer leads to it.
                IwPolyEdge radialEdge = laminaEdge.m_pNextRadialE;
                if (laminaEdge.m_pNextRadialE == laminaEdge)
                {
                    return;
                }

                if (laminaEdge.m_pNextRadialE.ListOwner is IwPolyLoop)
                {
                    return; // don't remove the mate to a polygon edge, only wire edges
                }

                this.Notify(IwNotifyOperation.PreEditNotification);

                // pull it out of the radial mate
                laminaEdge.m_pNextRadialE = laminaEdge;
                laminaEdge.m_pLastRadialE = laminaEdge;

                // An already disposed mate is skipped. Otherwise the mate is announced as
                // destroyed, removed from its start vertex's edge list and disposed.
                if (radialEdge.IsDisposed == false)
                {
                    radialEdge.Notify(IwNotifyOperation.DestructionNotification, this);
                    radialEdge.StartVertex.RemovePolyEdge(radialEdge);
                    radialEdge.Dispose(); // Already in a polyface have to remove manually 
                }
            }
            this.Notify(IwNotifyOperation.PostEditNotification);
        }

        /// <summary>
        /// Creates a free-standing pair of edges between two points. pEdge is added at the start
        /// vertex and pRadialMate at the end vertex, and each is the other's only radial neighbour.
        /// Both go on the wire-edge list. A null optional vertex is replaced by a new vertex at the
        /// given point, which is announced and added to the brep's vertex list.
        /// </summary>
        public void CreateWireEdge(IwVector3d startPoint, IwVector3d endPoint, IwPolyVertex optStartVertex, IwPolyVertex optEndVertex, out IwPolyEdge edge, out IwPolyEdge radialMate)
        {
            this.Notify(IwNotifyOperation.PreEditNotification);
            {
                var startVertex = optStartVertex;
                if (optStartVertex == null)
                {
                    startVertex = new IwPolyVertex(startPoint, this.Tolerance);
                    startVertex.Notify(IwNotifyOperation.ConstructionNotification);
                    m_pVertexListHead.PostInsert(startVertex);
                }

                var endVertex = optEndVertex;
                if (optEndVertex == null)
                {
                    endVertex = new IwPolyVertex(endPoint, this.Tolerance);
                    endVertex.Notify(IwNotifyOperation.ConstructionNotification);
                    m_pVertexListHead.PostInsert(endVertex);
                }

                // Each edge gets its own persistent ID, so one call draws two IDs.
                IwPolyEdge pEdge = new IwPolyEdge(this.Tolerance);
                pEdge.PersistentID = this.GetNextPersistentID();

                startVertex.AddPolyEdge(pEdge);

                IwPolyEdge pRadialMate = new IwPolyEdge(this.Tolerance);
                pRadialMate.PersistentID = this.GetNextPersistentID();

                endVertex.AddPolyEdge(pRadialMate);

                pEdge.m_pLastRadialE = pRadialMate;
                pEdge.m_pNextRadialE = pRadialMate;

                pRadialMate.m_pLastRadialE = pEdge;
                pRadialMate.m_pNextRadialE = pEdge;

                m_pWireEdgesListHead.PostInsert(pEdge);
                m_pWireEdgesListHead.PostInsert(pRadialMate);

                edge = pEdge;
                radialMate = pRadialMate;

                // The construction notifications are sent only after both edges and their radial
                // links exist.
                edge.Notify(IwNotifyOperation.ConstructionNotification, this);
                radialMate.Notify(IwNotifyOperation.ConstructionNotification, this);
            }
            this.Notify(IwNotifyOperation.PostEditNotification);

        }

        /// <summary>
        /// Joins two vertex rows of equal length with quads. Row length n gives n-1 quads, and quad
        /// i uses bottom[i-1], bottom[i], top[i] and top[i-1]. Four vertices per row, for example,
        /// give three quads and six edges to sew. Each quad's face is recorded through its first
        /// edge.
        /// </summary>
        public void CreateQuadStripWithVertices(IwPolyShell shell,IwTArray<IwPolyVertex> verticesOnTop, IwTArray<IwPolyVertex> verticesOnBottom,  IwTArray<IwPolyFace> facesCreated)
        {
            IwAssert.IsTrue(verticesOnTop.Size == verticesOnBottom.Size);
            var unHookableEdges = new IwTArray<IwPolyEdge>();

            for (int i = 1; i < verticesOnTop.Size; i++)
            {
                IwPolyEdge firstEdge, firstEdgeMate, secondEdge, secondEdgeMate;
                var p = this.CreateQuadPolyFromVertices(shell, verticesOnBottom[i - 1], verticesOnBottom[i], verticesOnTop[i],
                    verticesOnTop[i - 1],
                    out firstEdge, out firstEdgeMate, out secondEdge, out secondEdgeMate);

                // Only the two mate edges from each quad are handed to the sewing step, which
                // joins neighbouring quads along their shared sides.
                unHookableEdges.Add(firstEdgeMate);
                unHookableEdges.Add(secondEdgeMate);
                facesCreated.Add(firstEdge.PolyFace);

            }
            bool allReversed;
            int outsideEdges;
            // Sewing runs on topology alone, with no existing-loop check, no point correction and
            // zero joggle. Its two outputs are discarded.
            const bool checkForExistingFaceLoops = false;
            const bool fixEdgesPointsUsingFaceInfo = false;
            const double joggleToApply = 0.0;
            this.SewWithTopologyOnly(unHookableEdges, Tolerance, checkForExistingFaceLoops, fixEdgesPointsUsingFaceInfo,
                joggleToApply, out allReversed, out outsideEdges);
        }


        /// <summary>
        /// Triangulates between two vertex rows by working back from their ends. Each triangle
        /// removes the last vertex of one row, so the caller's arrays are shortened in place.
        /// Normals are applied to edges only when both normal arrays are given. They are indexed by
        /// the current row sizes, so each normal array must match its vertex row entry for entry
        /// when the call starts.
        /// </summary>
        public void CreateTriangleStripWithVertices(IwPolyShell shell, IwTArray<IwPolyVertex> verticesOnTop, IwTArray<IwPolyVertex> verticesOnBottom,
            IwTArray<IwVector3d> optNormalsOnTop, IwTArray<IwVector3d> optNormalsOnBot,
            IwTArray<IwPolyEdge> edgesCreatedAcrossLoop)
        {
            edgesCreatedAcrossLoop.ReSet();
            bool hasVectors = false;

            if (optNormalsOnTop != null)
            {
                if (optNormalsOnBot != null)
                {
                    hasVectors = true;
                }
            }
            
            IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();

            var previousNormalVec = new IwVector3d(0, 0, 0);
            int prevVertexCount = 0;
            // The loop runs until both rows are down to one vertex, or until a pass makes no
            // progress. When a triangle cannot be made, continue returns here with unchanged
            // counts. The progress check then breaks the loop, so a single failed triangle ends
            // the strip.
            while (verticesOnTop.Size > 1 || verticesOnBottom.Size > 1)
            {
                int currentCount = verticesOnBottom.Size + verticesOnTop.Size;
                if (currentCount == prevVertexCount)
                {
                    break;
                }
                prevVertexCount = currentCount;

                
                var previousPointOnTop = verticesOnTop.LastElement;
                var previousPointOnTopVec = IwVector3d.Zero;
                if (hasVectors)
                {
                    previousPointOnTopVec = optNormalsOnTop[verticesOnTop.Size - 1];
                }

                IwPolyVertex secondToLastPoint = null;
                IwVector3d secondToLastPointVec = IwVector3d.Zero;
                if (verticesOnTop.Size > 1)
                {
                    secondToLastPoint = verticesOnTop.NextToLastElement;
                    if (hasVectors)
                    {
                        secondToLastPointVec = optNormalsOnTop[verticesOnTop.Size - 2];
                    }
                }

                var previousOnBottom = verticesOnBottom.LastElement;
                var previousPointOnBottomVec = IwVector3d.Zero;
                if (hasVectors)
                {
                    previousPointOnBottomVec = optNormalsOnBot[verticesOnBottom.Size - 1];
                }

                IwPolyVertex secondToLastPointOnBottom = null;
                IwVector3d secondToLastPointOnBottomVec = IwVector3d.Zero;
                if (verticesOnBottom.Size > 1)
                {
                    secondToLastPointOnBottom = verticesOnBottom.NextToLastElement;
                    if (hasVectors)
                    {
                        secondToLastPointOnBottomVec = optNormalsOnBot[verticesOnBottom.Size - 2];
                    }
                }

                IwPolyEdge firstEdge = null;
                IwPolyEdge firstEdgeMate, secondEdge;
                // When the top row has only one vertex left, the triangle uses the bottom row's
                // last two vertices and the top's last, and consumes the bottom's last.
                if (secondToLastPoint == null)
                {
                    // create with the vertices expect the second last on top

                    var p = this.CreateTriPolyFromVertices(shell, secondToLastPointOnBottom, previousOnBottom, previousPointOnTop, out firstEdge,
                        out firstEdgeMate, out secondEdge);
                    if (p == null)
                    {
                        continue;
                    }
                    if (hasVectors)
                    {
                        firstEdge.SetNormal(secondToLastPointOnBottomVec);
                        firstEdgeMate.SetNormal(previousPointOnBottomVec);
                        secondEdge.SetNormal(previousPointOnTopVec);
                    }

                    // For a triangle that consumes a bottom vertex, the first edge's mate and the
                    // second edge are reported as crossing between the rows.
                    edgesCreatedAcrossLoop.Add(firstEdgeMate);
                    edgesCreatedAcrossLoop.Add(secondEdge);

                    verticesOnBottom.RemoveLast();
                    
                }
                else if (secondToLastPointOnBottom == null)
                {
                    // create with the vertices expect the second last  at bottom
                    var p = this.CreateTriPolyFromVertices(shell, previousOnBottom, previousPointOnTop, secondToLastPoint, out firstEdge, out firstEdgeMate,
                        out secondEdge);
                    if (p == null)
                    {
                        continue;
                    }

                    if (hasVectors)
                    {
                        firstEdge.SetNormal(previousPointOnBottomVec);
                        firstEdgeMate.SetNormal(previousPointOnTopVec);
                        secondEdge.SetNormal(secondToLastPointVec);
                    }
                    edgesCreatedAcrossLoop.Add(firstEdge);
                    edgesCreatedAcrossLoop.Add(secondEdge);

                    previousNormalVec = firstEdge.PolyFace.GetNormal();
                    verticesOnTop.RemoveLast();
                    
                }
                else
                {
                    // When both rows have two or more vertices, one of two diagonals must be
                    // chosen. The angle test applies only once a previous face normal exists and
                    // both candidate triangles are non-degenerate. The angle named "Top" is
                    // measured against the normal of the triangle that consumes a bottom vertex,
                    // and "Bottom" against the one that consumes a top vertex.
                    var prevNormalLengthSquared = previousNormalVec.LengthSquared();
                    double angleDiffTop = 0;
                    double angleDiffBottom = 0;

                    if (prevNormalLengthSquared > 1e-24)
                    {
                        
                        {
                            var bottomTri1Normal = secondToLastPointOnBottom.Point.CrossProductFromCCWPoints(previousOnBottom.Point, previousPointOnTop.Point);
                            var bottomTriNormal = previousOnBottom.Point.CrossProductFromCCWPoints(previousPointOnTop.Point, secondToLastPoint.Point);

                            if (bottomTri1Normal.LengthSquared() > 1e-24)
                            {
                                if (bottomTriNormal.LengthSquared() > 1e-24)
                                {
                                    angleDiffTop = previousNormalVec.AngleBetweenInDegrees(bottomTri1Normal);
                                    angleDiffBottom = previousNormalVec.AngleBetweenInDegrees(bottomTriNormal);
                                }
                            }
                        }
                    }

                    // distance is the diagonal of the triangle that consumes a bottom vertex, and
                    // distanceOnTop is the diagonal of the one that consumes a top vertex. Their
                    // ratio is folded to at most 1.
                    var distance = secondToLastPointOnBottom.Point.DistanceBetween(previousPointOnTop.Point);
                    var distanceOnTop = previousOnBottom.Point.DistanceBetween(secondToLastPoint.Point);

                    var ratio = distance / distanceOnTop;
                    if (ratio > 1.0)
                    {
                        ratio = 1.0 / ratio;
                    }
                    

                    // When the diagonals are within 25% of each other and the normals differ by
                    // more than 20°, the triangle closer to the previous face's normal wins.
                    // Otherwise the shorter diagonal wins. For example, diagonals of 1.3 and 1.0
                    // give a ratio of 0.77, and angles of 5° and 40° then pick the
                    // bottom-consuming triangle despite its longer diagonal. On the first pass
                    // both angles are 0, so length alone decides, and a tie goes to the
                    // top-consuming triangle.
                    if (ratio > 0.75 && Math.Abs(angleDiffTop - angleDiffBottom) > 20.0)
                    {
                        if (angleDiffTop < angleDiffBottom)
                        {
                            // create with the vertices expect the second last on top

                            var p = this.CreateTriPolyFromVertices(shell, secondToLastPointOnBottom, previousOnBottom, previousPointOnTop, out firstEdge,
                                out firstEdgeMate, out secondEdge);
                            if (p == null)
                            {
                                continue;
                            }
                            if (hasVectors)
                            {
                                firstEdge.SetNormal(secondToLastPointOnBottomVec);
                                firstEdgeMate.SetNormal(previousPointOnBottomVec);
                                secondEdge.SetNormal(previousPointOnTopVec);
                            }
                            edgesCreatedAcrossLoop.Add(firstEdgeMate);
                            edgesCreatedAcrossLoop.Add(secondEdge);

                            verticesOnBottom.RemoveLast();
                        }
                        else
                        {
                            // create with the vertices expect the second last  at bottom
                            var p = this.CreateTriPolyFromVertices(shell, previousOnBottom, previousPointOnTop, secondToLastPoint, out firstEdge, out firstEdgeMate,
                                out secondEdge);
                            if (p == null)
                            {
                                continue;
                            }

                            if (hasVectors)
                            {
                                firstEdge.SetNormal(previousPointOnBottomVec);
                                firstEdgeMate.SetNormal(previousPointOnTopVec);
                                secondEdge.SetNormal(secondToLastPointVec);
                            }
                            edgesCreatedAcrossLoop.Add(firstEdge);
                            edgesCreatedAcrossLoop.Add(secondEdge);

                            verticesOnTop.RemoveLast();
                        }
                    }
                    else if (distance < distanceOnTop)
                    {
                        // create with the vertices expect the second last on top

                        var p = this.CreateTriPolyFromVertices(shell, secondToLastPointOnBottom, previousOnBottom, previousPointOnTop, out firstEdge,
                            out firstEdgeMate, out secondEdge);
                        if (p == null)
                        {
                            continue;
                        }
                        if (hasVectors)
                        {
                            firstEdge.SetNormal(secondToLastPointOnBottomVec);
                            firstEdgeMate.SetNormal(previousPointOnBottomVec);
                            secondEdge.SetNormal(previousPointOnTopVec);
                        }
                        edgesCreatedAcrossLoop.Add(firstEdgeMate);
                        edgesCreatedAcrossLoop.Add(secondEdge);

                        verticesOnBottom.RemoveLast();
                    }
                    else
                    {
                        // create with the vertices expect the second last  at bottom
                        var p = this.CreateTriPolyFromVertices(shell, previousOnBottom, previousPointOnTop, secondToLastPoint, out firstEdge, out firstEdgeMate,
                            out secondEdge);
                        if (p == null)
                        {
                            continue;
                        }

                        if (hasVectors)
                        {
                            firstEdge.SetNormal(previousPointOnBottomVec);
                            firstEdgeMate.SetNormal(previousPointOnTopVec);
                            secondEdge.SetNormal(secondToLastPointVec);
                        }
                        edgesCreatedAcrossLoop.Add(firstEdge);
                        edgesCreatedAcrossLoop.Add(secondEdge);

                        verticesOnTop.RemoveLast();
                    }
                }

                // A non-null first edge means this pass made a triangle. Its three edges are
                // queued for sewing, and its normal becomes the reference for the next pass's
                // angle test.
                if (firstEdge != null)
                {
                    newEdges.Add(firstEdge);
                    newEdges.Add(firstEdgeMate);
                    newEdges.Add(secondEdge);
                    previousNormalVec = firstEdge.PolyFace.GetNormal();
                }
            }

            // Every triangle edge is sewn on topology alone, with the same settings as the quad
            // strip.
            bool allReversed;
            int outsideEdges;
            const bool checkForExistingFaceLoops = false;
            const bool fixEdgesPointsUsingFaceInfo = false;
            const double joggleToApply = 0.0;
            this.SewWithTopologyOnly(newEdges, Tolerance, checkForExistingFaceLoops, fixEdgesPointsUsingFaceInfo,
                joggleToApply, out allReversed, out outsideEdges);
        }
    }
}
