/*
 * Merges two polygonal breps that touch along nearly coincident surfaces by labelling each brep's
 * vertices against the other and cutting away faces. For each brep,
 * FindPointsOfMaximalCoincidentDistance samples edges against the other brep and finds where the
 * distance crosses the tolerance, SplitEdge inserts vertices there, ClassifyTopology labels every
 * vertex, PropagateEdges pairs those vertices within each face and CreateNewEdges cuts the face
 * between each pair. BooleanOperationSubtraction then deletes faces around chosen vertex labels in
 * each brep and reverses the second. ExecuteTriangulation moves the remaining faces into one brep,
 * joins lamina loops and triangulates. Results pass between steps through the two
 * IwCoincidentPolyContainer objects and the shared NearCoincidentVertices and newEdgesCreated
 * arrays, so the steps must run in this order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.BrepOperations
{
    /// <summary>
    /// An instance keeps state between calls: NearCoincidentVertices and newEdgesCreated are only
    /// added to or trimmed here, never cleared, so reusing an instance carries them into the next
    /// run.
    /// </summary>
    internal class IwPolyCoincidentMerge
    {

        /// <summary>
        /// When true, the steps also dump or draw breps, and TestFunction triangulates both breps
        /// before its analysis.
        /// </summary>
        private bool debugFlag = false; 
        /// <summary>
        /// Receives the tolerance-crossing points from the latest
        /// FindPointsOfMaximalCoincidentDistance call and is overwritten by each
        /// ExecuteFindPointsOfMCD.
        /// </summary>
        private IwTArray<IwVector3d> pointArray;
        internal IwCoincidentPolyContainer m_Container2;
        internal IwCoincidentPolyContainer m_Container1;
        /// <summary>
        /// Container1 exposes m_Container2, which wraps the constructor's brep argument, and
        /// Container2 exposes m_Container1, which wraps pOtherBrep. Some methods use the fields and
        /// others the properties, so check which brep a line touches before changing it.
        /// </summary>
        internal IwCoincidentPolyContainer Container1 { get { return m_Container2; } }
        internal IwCoincidentPolyContainer Container2 { get { return m_Container1; } }
        /// <summary>
        /// Chooses the stage TestFunction runs; ExecuteCoincidentBoolean does not read it.
        /// </summary>
        private Operation m_Op;
        /// <summary>
        /// Distance below which a point counts as touching the other brep; it also sets the sample
        /// spacing along edges, the box padding in the interference tests and, at a quarter, the
        /// lamina-loop tolerance.
        /// </summary>
        private double m_tolerance;
        /// <summary>
        /// Vertices inserted by SplitEdge; ClassifyTopology doubles the classification band for any
        /// vertex found here.
        /// </summary>
        internal IwTArray<IwPolyVertex> NearCoincidentVertices = new IwTArray<IwPolyVertex>();
        /// <summary>
        /// Edges made by CreateNewEdges; BooleanOperationSubtraction drops edges that bound deleted
        /// faces, and the debug drawing shows what remains.
        /// </summary>
        internal IwTArray<IwPolyEdge> newEdgesCreated = new IwTArray<IwPolyEdge>();
        /// <summary>
        /// Relative half-width of the near-tolerance band in DecideClassification: with tolerance
        /// 0.01, 0.05 gives the band 0.0095 to 0.0105, and SplitEdge vertices use twice this.
        /// </summary>
        private double boundaryTol = 0.05;

        /// <summary>
        /// The first brep goes into m_Container2 and the other into m_Container1, so through the
        /// properties Container1 is brep and Container2 is pOtherBrep; nothing is computed until an
        /// Execute or Test method runs.
        /// </summary>
        internal IwPolyCoincidentMerge(IwPolyBrep brep, IwPolyBrep pOtherBrep,
            Operation operation, double tolerance)
        {
            m_Container2 = new IwCoincidentPolyContainer(brep);
            m_Container1 = new IwCoincidentPolyContainer(pOtherBrep);
            m_Op = operation;
            m_tolerance = tolerance;
        }
        /// <summary>
        /// Runs the full merge and returns the constructor's brep, which by the end also holds the
        /// faces moved from pOtherBrep.
        /// </summary>
        internal IwPolyBrep ExecuteCoincidentBoolean()
        {
            IwPolyBrep firstBrep = Container1.GetBrep();
            IwPolyBrep secondBrep = Container2.GetBrep();
            // Both breps are analysed before any face is deleted, because
            // BooleanOperationSubtraction looks up every vertex of each brep in its container's
            // classification map.
            ExecuteFindPointsOfMCD(firstBrep, Container1, Container2);
            ExecuteFindPointsOfMCD(secondBrep, Container2, Container1);
            
            BooleanOperationSubtraction();
            if(debugFlag)
            {
                Container2.GetBrep().Dump();
                Container1.GetBrep().Dump();
            }
            // Runs after subtraction, so only the faces that survived are moved into firstBrep and
            // triangulated.
            ExecuteTriangulation();
            return firstBrep;

        }
        /// <summary>
        /// Runs only the stage matching m_Op; UpdateBooleanOperationAndTolerance can switch it
        /// between calls so the stages can be run one at a time.
        /// </summary>
        internal void TestFunction()
        {
            if(m_Op == Operation.FindPointsOfMaximalCoincidence)
            {
                IwPolyBrep firstBrep = Container1.GetBrep();
                IwPolyBrep secondBrep = Container2.GetBrep();
                // A difference boolean is run on the two breps first, and the analysis below then
                // walks each container's m_disjointFaceGroups instead of the whole breps.
                IwPolyBoolean op = new IwPolyBoolean(firstBrep, secondBrep, firstBrep.Tolerance, 0.3490658503988659, 2);
                op.DoBoolean(Operation.Diff);

                //
                // Triangulate the first Poly Brep
                //
                if(debugFlag)
                {
                    IwTArray<IwPolyFace> triangulatedFaceArray = new IwTArray<IwPolyFace>();
                    IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
                    firstBrep.GetPolyFaces(faceArray);
                    foreach (IwPolyFace checkFace in faceArray)
                    {
                        if (!checkFace.IsTriangle())
                            checkFace.TriangulateNonPlanar(triangulatedFaceArray);
                    }
                    //
                    // Triangulate second Poly Brep
                    //
                    secondBrep.GetPolyFaces(faceArray);
                    foreach (IwPolyFace checkFace in faceArray)
                    {
                        if (!checkFace.IsTriangle())
                            checkFace.TriangulateNonPlanar(triangulatedFaceArray);
                    }
                }
                // Each disjoint face group is analysed against the other container's whole brep,
                // and every group's results accumulate in the same container maps.
                foreach (IwPolyBrep brep in Container1.m_disjointFaceGroups)
                {
                    ExecuteFindPointsOfMCD(brep, Container1, Container2);
                }
                foreach (IwPolyBrep otherBrep in Container2.m_disjointFaceGroups)
                {
                    ExecuteFindPointsOfMCD(otherBrep, Container2, Container1);
                }

            }
            if (m_Op == Operation.Diff)
            {
                BooleanOperationSubtraction();
            }
            if(m_Op == Operation.Triangulate)
            {
                ExecuteTriangulation();
            }
        }
        /// <summary>
        /// Runs the per-brep pipeline for brep against sCont's brep and stores each intermediate
        /// result in fCont. Order matters: SplitEdge reads EdgePointMap, ClassifyTopology must see
        /// the vertices SplitEdge added and their entries in NearCoincidentVertices, PropagateEdges
        /// reads vertClassificationMap, and CreateNewEdges reads pointsToConnect.
        /// </summary>
        internal void ExecuteFindPointsOfMCD(IwPolyBrep brep, IwCoincidentPolyContainer fCont, IwCoincidentPolyContainer sCont)
        {
            IwPolyBrep firstBrep = fCont.GetBrep();
            IwPolyBrep secondBrep = sCont.GetBrep();
            // Distances are measured from brep's vertices and edge samples to the other brep; the
            // crossing points go into the pointArray field and the per-edge lists are copied into
            // fCont.EdgePointMap below.
            FindPointsOfMaximalCoincidentDistance(brep, sCont.GetBrep(), m_tolerance, out pointArray, out var edgeMapToPointArray, out var verticesToDistance,
                out var pointsDistanceMap);
            
            // EdgePointMap gets one entry for each edge that has at least one crossing, and
            // SplitEdge reads it next.
            foreach (var Edges in edgeMapToPointArray)
            {
                fCont.EdgePointMap.Add(Edges.Key, Edges.Value);
            }
            foreach(var vert in verticesToDistance) { fCont.VerticesToDistanceMap.Add(vert.Key, vert.Value); }
            SplitEdge(brep, fCont);
            if(debugFlag)
            {
                IwTArray<IwPolyEdge> allEdges = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyFace> allFaces = new IwTArray<IwPolyFace>();
                brep.GetPolyEdges(allEdges);
                brep.GetPolyFaces(allFaces);
            }
            // Classification runs after splitting so the new vertices get labels, which
            // PropagateEdges compares when pairing vertices.
            ClassifyTopology(brep, sCont.GetBrep(), m_tolerance, out var VertclassificationMap, out var edgeClassificationMap);
            foreach(var vertex in VertclassificationMap)
            {
                fCont.vertClassificationMap.Add(vertex.Key, vertex.Value);
            }
            foreach(var edge in edgeClassificationMap)
            {
                fCont.EdgeClassificationMap.Add(edge.Key, edge.Value);
            }
            fCont.reversebrepToBrepMap = fCont.CreateReverseMap(fCont.brepToBrepMap);
            // Vertices are returned in pairs as consecutive entries, which CreateNewEdges consumes
            // two at a time.
            PropagateEdges(brep, fCont, out var Points);
            fCont.pointsToConnect = Points;
            CreateNewEdges(brep, fCont);
            if (debugFlag)
            {
                IwTArray<IwPolyEdge> allEdges = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyFace> allFaces = new IwTArray<IwPolyFace>();
                brep.GetPolyEdges(allEdges);
                brep.GetPolyFaces(allFaces);
            }

            if (debugFlag)
            {
                
                foreach (IwPolyEdge E in newEdgesCreated)
                {
                    GfxShortcuts.Red();
                    E.Draw();
                }
                GfxShortcuts.Show();
            }


        }
        /// <summary>
        /// Moves every face of pOtherBrep (m_Container1) into brep (m_Container2), joins lamina
        /// loops on the combined brep with a quarter of m_tolerance (0.0025 for 0.01), then
        /// triangulates each face that is not already a triangle.
        /// </summary>
        internal void ExecuteTriangulation()
        {
            IwTArray<IwPolyFace> aFaceCopy = new IwTArray<IwPolyFace>();
            m_Container1.GetBrep().GetPolyFaces(aFaceCopy);
            m_Container1.GetBrep().MoveFaces(aFaceCopy, m_Container2.GetBrep());
            IwPolyLaminaLoopConnector loopConnector = new IwPolyLaminaLoopConnector(m_Container2.GetBrep(), m_tolerance*0.25);
            loopConnector.ConnectLaminaLoops();
            IwTArray<IwPolyFace> allFaces = new IwTArray<IwPolyFace>();
            m_Container2.GetBrep().GetPolyFaces(allFaces);
            // allFaces is captured before triangulating, so triangles produced in this loop are
            // not visited again.
            foreach (IwPolyFace checkFace in allFaces)
            {
                if (!checkFace.IsTriangle())
                {
                    IwTArray<IwPolyFace> newTriangles = new IwTArray<IwPolyFace>();
                    checkFace.TriangulateNonPlanar(newTriangles);
                }
            }
            
        }
        /// <summary>
        /// Changes the stage TestFunction runs and the tolerance used by later steps; boundaryTol
        /// and the results already stored in the containers stay as they are.
        /// </summary>
        internal void UpdateBooleanOperationAndTolerance(Operation op, double tolerance)
        {
            m_Op = op;
            m_tolerance = tolerance;
        }
        /// <summary>
        /// Deletes from Container1 (brep) every face touching a vertex labelled Coincident,
        /// CoincidentInside or Inside. It also deletes from Container2 (pOtherBrep) every face
        /// touching a vertex with any label except Inside or CoincidentInside, then reverses
        /// Container2's orientation. Every vertex of both breps must already have a label, so
        /// ExecuteFindPointsOfMCD has to run on both breps first.
        /// </summary>
        internal void BooleanOperationSubtraction()
        {
            // Collect the faces around the relevant vertices of both breps,
            // then delete the collected faces.
            foreach (IwPolyVertex pOtherBrepVertex in Container1.GetBrep().GetPolyVertices())
            {
                IwPolyVertex Tempvertex = pOtherBrepVertex;
                // One qualifying vertex is enough to remove a face, so a face of the first brep
                // survives only if all its vertices are Outside or CoincidentOutside.
                if (Container1.vertClassificationMap[Tempvertex] == Classification.Coincident ||
                    (Container1.vertClassificationMap[Tempvertex] == Classification.CoincidentInside) ||
                    (Container1.vertClassificationMap[Tempvertex] == Classification.Inside))
                {
                    IwTArray<IwPolyFace> tFace = new IwTArray<IwPolyFace>();
                    pOtherBrepVertex.GetPolyFaces(tFace);
                    foreach (IwPolyFace face in tFace)
                    {
                        // faceHashSet holds each face once even when several of its vertices
                        // qualify, so each face is deleted once.
                        if(Container1.faceHashSet.Contains(face) == false)
                            Container1.faceHashSet.Add(face);
                    }
                }
            }
            IwTArray<IwPolyFace> TArrayForNormals = new IwTArray<IwPolyFace>();
            foreach (IwPolyVertex brepVertex in Container2.GetBrep().GetPolyVertices())
            {
                IwPolyVertex Tempvertex = brepVertex;
                // This test is the inverse of the first brep's, with Coincident faces removed too,
                // so a face of the second brep survives only if all its vertices are Inside or
                // CoincidentInside.
                if (Container2.vertClassificationMap[Tempvertex] != Classification.CoincidentInside &&
                    (Container2.vertClassificationMap[Tempvertex] != Classification.Inside))
                {
                    IwTArray<IwPolyFace> tFace = new IwTArray<IwPolyFace>();
                    brepVertex.GetPolyFaces(tFace);
                    foreach (IwPolyFace face in tFace)
                    {
                        if (!TArrayForNormals.DoesContainElement(face))
                        {
                            TArrayForNormals.Add(face);
                        }
                        if (Container2.faceHashSet.Contains(face) == false)
                            Container2.faceHashSet.Add(face);
                    }
                }
            }
            IwTArray<IwPolyEdge> BoundEdgeTArray = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> BackEdgeTArray = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace checkFace in Container2.faceHashSet)
            {
                checkFace.GetPolyEdges(BackEdgeTArray);
                foreach (IwPolyEdge checkEdge in BackEdgeTArray)
                {
                    // Edges bounding a face about to be deleted are dropped from newEdgesCreated
                    // before the face goes.
                    newEdgesCreated.RemoveElement(checkEdge);
                }
                Container2.GetBrep().DeletePolyFace(checkFace, false, true, true);
            }
            foreach(IwPolyFace checkFace in Container1.faceHashSet)
            {
                checkFace.GetPolyEdges(BackEdgeTArray);
                foreach(IwPolyEdge checkEdge in BackEdgeTArray)
                {
                    newEdgesCreated.RemoveElement(checkEdge);
                }
                Container1.GetBrep().DeletePolyFace(checkFace, false, true, true);
            }
            // The kept part of the second brep is flipped before ExecuteTriangulation moves its
            // faces into the first brep.
            Container2.GetBrep().ReverseOrientation();
            if(debugFlag)
            {
                GfxShortcuts.Erase();
                Container1.GetBrep().Draw();
                Container2.GetBrep().Draw();
                GfxShortcuts.Show();
            }
            
        }
        /// <summary>
        /// Cuts a face between each pair of vertices in container.pointsToConnect: entries 0 and 1,
        /// then 2 and 3, and so on. For each pair it finds a face around both vertices and calls
        /// MakeEdgeInFace to split that face. A pair with no shared face is skipped. PropagateEdges
        /// adds vertices two at a time, so the list length is even and i + 1 stays in range.
        /// </summary>
        internal void CreateNewEdges(IwPolyBrep Brep, IwCoincidentPolyContainer container)
        {
            int numedges = 0;
            IwTArray<IwPolyVertex> pointsToConnect = container.pointsToConnect;
            IwTArray<IwPolyVertex> vert = Brep.GetPolyVertices();
            bool found_common_face = false;
            
            IwPolyFace NoFace = new IwPolyFace();
            IwPolyEdge NewEdge = new IwPolyEdge(0.001);
            IwPolyLoop NewLoop;
            IwPolyFace NewFace = new IwPolyFace();
            bool exitLoop = false;

            IwTArray<IwPolyFace> TArrayCommon = new IwTArray<IwPolyFace>();

            for (int i = 0; i < pointsToConnect.Size; i += 2)
            {
                HashSet<IwPolyFace> commonFaceSet = new HashSet<IwPolyFace>();
                IwTArray<IwPolyFace> FirstVertexConnectedFaces = new IwTArray<IwPolyFace>();
                IwPolyFace commonFace = new IwPolyFace();
                exitLoop = false;
                pointsToConnect[i].GetPolyFaces(TArrayCommon);
                foreach (IwPolyFace face in TArrayCommon)
                {
                    commonFaceSet.Add(face);
                }

                pointsToConnect[i + 1].GetPolyFaces(FirstVertexConnectedFaces);
                int j = 0;
                // Scans the second vertex's faces in order and stops at the first one that is also
                // around the first vertex; exitLoop marks that none matched. found_common_face is
                // false at the start of every pair, because it is reset after each edge is made
                // and never set when no face matches.
                while (!found_common_face)
                {
                    if (j == FirstVertexConnectedFaces.Size)
                    {
                        exitLoop = true;
                        break;
                    }
                    if (commonFaceSet.Contains(FirstVertexConnectedFaces[j]))
                    {
                        commonFace = FirstVertexConnectedFaces[j];
                        found_common_face = true;
                    }
                    j++;
                }
                if (!exitLoop)
                {
                    if (pointsToConnect[i] == null)
                    {
                        break;
                    }
                    // The new edge splits commonFace between the two vertices and is recorded so
                    // BooleanOperationSubtraction can drop it if its face is deleted.
                    Brep.MakeEdgeInFace(commonFace, pointsToConnect[i], pointsToConnect[i + 1],
                        0.001, out NewEdge, out NewLoop,
                        out NewFace, false, false);
                    newEdgesCreated.Add(NewEdge);
                    numedges++;
                    found_common_face = false;
                }
            }

        }
        /// <summary>
        /// Walks each face's edges counterclockwise, looking for vertices where consecutive edges
        /// meet at an angle of exactly 0, such as a vertex inserted on a straight edge. It pairs
        /// the last such vertex before a corner with the next such vertex after that corner that
        /// has the same classification. Each pair is appended to points as two consecutive entries.
        /// Both vertices are marked visited so neither becomes a first vertex again in that face.
        /// The walk makes pvTArray.Size/2 passes of peTemp.Size-1 steps.
        /// </summary>
        internal void PropagateEdges(IwPolyBrep Brep, IwCoincidentPolyContainer container, out IwTArray<IwPolyVertex> points)
        {
            IwTArray<int> visited = new IwTArray<int>();
            IwPolyEdge start_edge = new IwPolyEdge(0.001);
            IwPolyEdge CCW_start_edge = new IwPolyEdge(0.001);

            IwTArray<IwPolyFace> pfTArray = Brep.GetPolyFaces();

            IwVector3d tempVector3D = new IwVector3d(0.0, 0.0, 0.0);
            points = new IwTArray<IwPolyVertex>();

            bool foundLoopFlag = false;

            foreach (IwPolyFace face in pfTArray)
            {
                HashSet<IwPolyVertex> visitedVert = new HashSet<IwPolyVertex>();
                IwTArray<IwPolyVertex> pvTArray = face.GetPolyVertices();
                IwTArray<IwPolyEdge> peTemp = new IwTArray<IwPolyEdge>();
                face.GetPolyEdges(peTemp);
                IwPolyVertex firstVert = new IwPolyVertex(tempVector3D, 0.001);
                IwPolyVertex secondVert = new IwPolyVertex(tempVector3D, 0.001);
                bool firstVertFlag = false;
                bool secondVertFlag = false;
                // Each face starts at its first edge; start_edge then keeps advancing across
                // passes instead of restarting.
                start_edge = peTemp[0];
                for (int j = 0; j < pvTArray.Size/2; j++)
                {
                    secondVertFlag = false;
                    firstVertFlag = false;
                    foundLoopFlag = false;
                    for (int i = 0; i < peTemp.Size - 1; i++)
                    {
                        CCW_start_edge = start_edge.CCWPolyEdge;
                        double angle = start_edge.AngleBetweenInDegrees(CCW_start_edge);
                        // We need to consider the angle that might be planar 
                        // But points to 2 different faces which are close
                        // If there is a match, we have a common vertex that we need to connect
                        if (angle == 0 && !foundLoopFlag && !visitedVert.Contains(start_edge.EndVertex))
                        {
                            firstVert = start_edge.EndVertex;
                            firstVertFlag = true;
                        }
                        else
                        {
                            if (firstVertFlag && angle != 0)
                                foundLoopFlag = true;
                        }
                        if (foundLoopFlag && (angle == 0) && firstVertFlag
                            && (container.vertClassificationMap[firstVert] == container.vertClassificationMap[start_edge.EndVertex]))
                        {
                            // check if it creates a loop 
                            secondVert = start_edge.EndVertex;
                            secondVertFlag = true;
                        }
                        // After a pair is stored, the flags reset so the search for the next pair
                        // continues from the current edge.
                        if (firstVertFlag & secondVertFlag)
                        {

                            points.Add(firstVert);
                            points.Add(secondVert);
                            visitedVert.Add(firstVert);
                            visitedVert.Add(secondVert);
                            secondVertFlag = false;
                            firstVertFlag = false;
                            foundLoopFlag = false;
                        }
                        start_edge = CCW_start_edge;
                    }
                }
            }
        }
        /// <summary>
        /// Debug drawing for the given merge: shows both breps, then Container2's vertices coloured
        /// by label, yellow for CoincidentInside or CoincidentOutside, cyan for Inside or Outside,
        /// red for Coincident.
        /// </summary>
        internal void test(IwPolyCoincidentMerge merge)
        {
            IwPolyBrep firstBrep = merge.Container1.GetBrep();
            IwPolyBrep secondBrep = merge.Container2.GetBrep();
            
            GfxShortcuts.Erase();
            firstBrep.Draw();
            GfxShortcuts.Show();
            secondBrep.Draw();
            GfxShortcuts.Show();
            foreach (var i in merge.Container2.vertClassificationMap)
            {
                if (i.Value == Classification.CoincidentInside || i.Value == Classification.CoincidentOutside)
                {
                    GfxShortcuts.Yellow(); i.Key.Draw();
                }
                if (i.Value == Classification.Inside || i.Value == Classification.Outside)
                {
                    GfxShortcuts.Cyan(); i.Key.Draw();
                }
                if (i.Value == Classification.Coincident)
                {
                    GfxShortcuts.Red(); i.Key.Draw();
                }
            }
            GfxShortcuts.Show();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();      
            secondBrep.GetPolyEdges(edges);
            foreach(var edge in edges)
            {
            }
        }
        /// <summary>
        /// Inserts a vertex on each edge in container.EdgePointMap at each listed point of that
        /// edge. A point within 1e-12 of either current end of the key edge is skipped, since a
        /// vertex is already there. All points of one entry are split on the same key edge, in the
        /// stored order from the end toward the start. Every new vertex is added to
        /// NearCoincidentVertices for ClassifyTopology.
        /// </summary>
        internal void SplitEdge(IwPolyBrep brep, IwCoincidentPolyContainer container)
        {
            IwTArray<IwPolyVertex> verticesToBeFound = new IwTArray<IwPolyVertex>();

            HashSet<IwPolyVertex> visitedVertices = new HashSet<IwPolyVertex>();

            foreach (var item in container.EdgePointMap)
            {
                IwPolyEdge edge;
                IwPolyVertex newVertex;
                foreach (var vector in item.Value)
                {
                    if (vector.DistanceBetween(item.Key.StartPoint) < 1e-12 ||
                        vector.DistanceBetween(item.Key.EndPoint) < 1e-12)
                        continue;
                    else
                    {
                        brep.MakeVertexSplitPolyEdge(item.Key, vector, null, out edge, out newVertex);
                        IwPolyEdge e = item.Key;
                        NearCoincidentVertices.Add(newVertex);
                    }
                }
            }
        }

        /// <summary>
        /// Labels each vertex of Brep by its nearest entity on otherBrep. PolyBrepPointSolve
        /// minimises the distance from the vertex to otherBrep and returns a single solution. Its
        /// SolutionValue is the distance and its first object is the closest face, edge or vertex.
        /// DecideClassification turns these into a label stored in vertClassificationMap.
        /// </summary>
        internal void ClassifyTopology(IwPolyBrep Brep, IwPolyBrep otherBrep, double tolerance, out Dictionary<IwPolyVertex, Classification> vertClassificationMap, out Dictionary<IwPolyEdge, Classification> edgeClassificationMap)
        {
            edgeClassificationMap = new();
            vertClassificationMap = new();
            // get All the vertices and edges from the brep 
            IwTArray<IwPolyVertex> vertexArray = Brep.GetPolyVertices();
            IwTArray<IwPolyEdge> edgeArray = Brep.GetPolyEdges();


            // check the distance between the vertex and the other brep 
            Dictionary<IwPolyVertex, double> vTolMap = new Dictionary<IwPolyVertex, double>();
            
            foreach (IwPolyVertex vertex in vertexArray)
            {
                double calcTol = boundaryTol;
                IwSolutionArray TempSol = new IwSolutionArray(4);
                IwPolySolver.PolyBrepPointSolve(
                    otherBrep,
                    vertex.Point,
                    IwSolverOperationType.Minimize,
                    IwSolutionRequestedType.Single,
                    tolerance,
                    1.7976931348623158e+307,
                    null,
                    TempSol);
                IwSolution sol = TempSol[0];
                double solValue = sol.StartValues.SolutionValue;
                vTolMap.Add(vertex, solValue);
                object[] solutions = sol.Objects;
                object objFirst = solutions[0];
                double objDist = sol.StartValues.SolutionValue;
                // SplitEdge vertices lie where the interpolated distance equals tolerance, so
                // their band is doubled from 0.05 to 0.1, which is ±10% of tolerance.
                if(NearCoincidentVertices.DoesContainElement(vertex))
                {
                    calcTol = boundaryTol * 2.0;
                }
                Classification found = DecideClassification(objFirst, objDist, tolerance, calcTol, vertex,sol);
                vertClassificationMap.Add(vertex, found);
            }
        }
        /// <summary>
        /// Picks one of five labels from the distance and the side of the vertex, with band b =
        /// toleranceMultiplier. A distance in [tolerance·(1−b), tolerance·(1+b)] gives
        /// CoincidentInside or CoincidentOutside. Otherwise a distance below tolerance gives
        /// Coincident, and a larger one gives Inside or Outside. Example with tolerance 0.01 and b
        /// 0.05: 0.0099 is in the band, 0.008 gives Coincident, and 0.02 gives Inside or Outside by
        /// side.
        /// </summary>
        private Classification DecideClassification(
            object obj,
            double dist,
            double tolerance,
            double toleranceMultiplier,
            IwPolyVertex vert,
            IwSolution Sol)
        {
            IwPolyFace checkFace = obj as IwPolyFace;
            IwPolyEdge checkEdge = obj as IwPolyEdge;
            IwPolyVertex checkVertex = obj as IwPolyVertex;
            IwVector3d vect = new IwVector3d();
            IwVector3d normal = new IwVector3d();
            double Tol = toleranceMultiplier;

            if (checkFace != null)
            {
                IwVector3d random3dVector;
                random3dVector = checkFace.GetFirstPolyEdge().StartPoint;
                normal = checkFace.GetNormal();
                // vect runs from the vertex to its foot on the face plane, taken through the start
                // of the face's first edge with the face normal. An angle of exactly 0 to the
                // normal means the vertex lies on the side opposite the normal, which is labelled
                // Inside.
                vect = vert.Point.ProjectPointToPlane(random3dVector, normal) - vert.Point;
                if (dist <= tolerance + Tol * tolerance &&
                   dist >= tolerance - Tol * tolerance)
                {
                    if (vect.AngleBetweenInDegrees(normal) == 0)
                    {
                        return Classification.CoincidentInside;
                    }
                    else return Classification.CoincidentOutside;
                }
                // The band was tested first, so only distances below tolerance·(1−b) reach
                // Coincident here; the test also admits values up to 1e-12 over tolerance.
                if (Math.Abs(dist) - tolerance < 1e-12)
                {
                    return Classification.Coincident;
                }
                else if (vect.AngleBetweenInDegrees(normal) == 0)
                {
                    return Classification.Inside;
                }
                else
                    return Classification.Outside;
            }
            else if (checkEdge != null)
            {
                // For a closest edge, the side is taken from the binormals of the edge and of its
                // Radial edge. A vertex inside the sector they bound is Outside or
                // CoincidentOutside, and one outside it is Inside or CoincidentInside, the reverse
                // sense of the face test.
                IwPolyEdge radialEdge = checkEdge.Radial;
                
                IwVector3d WFTang = checkEdge.ComputeBinormal();
                IwVector3d WWFTang = radialEdge.ComputeBinormal();
                
                IwVector3d edgeTangent = checkEdge.EndPoint - checkEdge.StartPoint;
                IwVector3d random3dVector = new IwVector3d();
                // The reference point is built from start values 3 to 5 of the solution, and vect
                // points from it to the vertex.
                random3dVector.x = Sol.StartValues[3];
                random3dVector.y = Sol.StartValues[4];
                random3dVector.z = Sol.StartValues[5];

                vect = vert.Point - random3dVector;
                double distanceFromLine = vect.Length();
                bool isPointInSector = vect.IsInsideSector(WFTang, edgeTangent * WFTang, WWFTang);

                if (dist <= tolerance + Tol * tolerance &&
                    dist >= tolerance - Tol * tolerance)
                {
                    if (isPointInSector)
                    {
                        return Classification.CoincidentOutside;
                    }
                    else return Classification.CoincidentInside;
                }
                if (Math.Abs(dist) - tolerance < 1e-12)
                {
                    return Classification.Coincident;
                }
                else if (!isPointInSector)
                {
                    return Classification.Inside;
                }
                else
                    return Classification.Outside;

            }
            // Any closest object that is neither a face nor an edge reaches here and is used as a
            // vertex; the test mirrors the face case with the plane through that vertex and its
            // average normal.
            normal = checkVertex.ComputeAverageNormal(true);
            vect = vert.Point.ProjectPointToPlane(checkVertex.Point, normal) - vert.Point;
            if (dist <= tolerance + Tol * tolerance &&
                  dist >= tolerance - Tol * tolerance)
            {
                if (vect.AngleBetweenInDegrees(normal) == 0)
                {
                    return Classification.CoincidentInside;
                }
                else return Classification.CoincidentOutside;    
            }
            if (Math.Abs(dist) - tolerance < 1e-12)
            {
                return Classification.Coincident;
            }
            else if (vect.AngleBetweenInDegrees(normal) == 0)
            {
                return Classification.Inside;
            }
            else
                return Classification.Outside;
        }

        /// <summary>
        /// Reports whether a box lies close to pBrep2. The face tree returns the faces, edges or
        /// vertices whose boxes overlap bbox, and each one is measured from the box's min and max
        /// corners. A face uses the distance to its plane, an edge the distance to the closest
        /// point LineClosestPoint gives on its line, and a vertex the direct distance. The result
        /// is true as soon as one corner is within 1.5·m_tolerance, which is 0.015 for 0.01.
        /// </summary>
        private bool DidBoundingBoxIntersectBrep(IwExtent3d bbox,
            IwPolyBrep brep, IwTree<IwAObject> pFaceTree)
        {
            double face_tol = 1.5 * m_tolerance;
            IwTArray<IwAObject> returnedObjects = new IwTArray<IwAObject>();
            pFaceTree.GetObjectsInBox(bbox, returnedObjects);
            if (returnedObjects.Size == 0)
                return false;
            IwVector3d minPt = bbox.Min;
            IwVector3d maxPt = bbox.Max;
            int numReturned = returnedObjects.Size;
            for (int i = 0; i < numReturned; i++)
            {
                IwPolyFace checkFace = returnedObjects[i] as IwPolyFace;
                IwPolyEdge checkEdge = returnedObjects[i] as IwPolyEdge;
                IwPolyVertex checkVertex = returnedObjects[i] as IwPolyVertex;
                if (checkFace != null)
                {
                    IwVector3d faceNormal = checkFace.GetNormal();
                    IwVector3d ptOnFace = checkFace.GetPoint();
                    IwVector3d projectedMinPt = minPt.ProjectPointToPlane(ptOnFace, faceNormal);
                    IwVector3d projectedMaxPt = maxPt.ProjectPointToPlane(ptOnFace, faceNormal);
                    IwVector3d differenceMinPt = projectedMinPt - minPt;
                    IwVector3d differenceMaxPt = projectedMaxPt - maxPt;
                    double diffMin = differenceMinPt.Length();
                    double diffMax = differenceMaxPt.Length();
                    if (diffMin < face_tol || diffMax < face_tol)
                        return true;
                }
                else if (checkEdge != null)
                {
                    IwVector3d edgeTangent = checkEdge.EndPoint - checkEdge.StartPoint;
                    IwVector3d edgeStart = checkEdge.StartPoint;
                    // MinBox
                    IwVector3d edgeMinPt = edgeTangent;
                    IwGeometryUtilities.LineClosestPoint(edgeStart, edgeMinPt, minPt, out double u);
                    double differenceMinPt = ((edgeStart + edgeMinPt * u) - minPt).Length();
                    // MaxBox
                    IwVector3d edgeMaxPt = edgeTangent;
                    IwGeometryUtilities.LineClosestPoint(edgeStart, edgeMaxPt, maxPt, out double u2);
                    double differenceMaxPt = ((edgeStart + edgeMaxPt * u2) - maxPt).Length();
                    if (differenceMinPt < face_tol || differenceMaxPt < face_tol)
                        return true;
                }
                else if (checkVertex != null)
                {
                    // MinBox
                    double differenceMinPt = minPt.DistanceBetween(checkVertex.Point);
                    // MaxBox
                    double differenceMaxPt = maxPt.DistanceBetween(checkVertex.Point);
                    if (differenceMinPt < face_tol || differenceMaxPt < face_tol)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same corner measures as DidBoundingBoxIntersectBrep for one object and returns
        /// the smaller of the min-corner and max-corner distances instead of comparing them with a
        /// tolerance. Any object that is neither a face nor an edge is treated as a vertex.
        /// </summary>
        private double FindShorterDistance(object obj, IwExtent3d bbox)
        {
            IwVector3d minPt = bbox.Min;
            IwVector3d maxPt = bbox.Max;
            IwPolyFace checkFace = obj as IwPolyFace;
            IwPolyEdge checkEdge = obj as IwPolyEdge;
            IwPolyVertex checkVertex = obj as IwPolyVertex;

            if (checkFace != null)
            {
                IwVector3d faceNormal = checkFace.GetNormal();
                IwVector3d ptOnFace = checkFace.GetPoint();
                IwVector3d projectedMinPt = minPt.ProjectPointToPlane(ptOnFace, faceNormal);
                IwVector3d projectedMaxPt = maxPt.ProjectPointToPlane(ptOnFace, faceNormal);
                IwVector3d differenceMinPt = projectedMinPt - minPt;
                IwVector3d differenceMaxPt = projectedMaxPt - maxPt;
                double diffMin = differenceMinPt.Length();
                double diffMax = differenceMaxPt.Length();
                if (diffMin > diffMax)
                    return diffMax;
                else return diffMin;
            }
            else if (checkEdge != null)
            {
                IwVector3d edgeTangent = checkEdge.EndPoint - checkEdge.StartPoint;
                IwVector3d edgeStart = checkEdge.StartPoint;
                // MinBox
                IwVector3d edgeMinPt = edgeTangent;
                IwGeometryUtilities.LineClosestPoint(edgeStart, edgeMinPt, minPt, out double u);
                IwVector3d differenceMinPt = (edgeStart + edgeMinPt * u) - minPt;
                double diffMin = differenceMinPt.Length();
                // MaxBox
                IwVector3d edgeMaxPt = edgeTangent;
                IwGeometryUtilities.LineClosestPoint(edgeStart, edgeMaxPt, maxPt, out double u2);
                IwVector3d differenceMaxPt = (edgeStart + edgeMaxPt * u2) - maxPt;
                double diffMax = differenceMaxPt.Length();
                if (diffMin > diffMax)
                    return diffMax;
                else return diffMin;
            }
            else
            {
                // MinBox
                double differenceMinPt = (minPt.DistanceBetween(checkVertex.Point));
                // MaxBox
                double differenceMaxPt = (maxPt.DistanceBetween(checkVertex.Point));
                if (differenceMinPt > differenceMaxPt)
                    return differenceMaxPt;
                else return differenceMinPt;
            }
        }
        
        /// <summary>
        /// Coarse filter that pads the edge's box by m_tolerance on every side and returns true if
        /// brep's cached surface tree holds any entry overlapping it. It compares boxes only, not
        /// actual distances.
        /// </summary>
        private bool CanEdgeIntersectPolyBrep(IwPolyEdge edge, IwPolyBrep brep
            , Dictionary<IwPolyVertex, double> map)
        {
            IwExtent3d ExtentOfEdge = new IwExtent3d();
            edge.CalculateBoundingBox(ref ExtentOfEdge);
            ExtentOfEdge.ExpandAbsolute(m_tolerance);
            IwBrepCache pBrepCache = (IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, brep);
            IwTree<IwAObject> pFaceTree = pBrepCache.SurfaceTree;
            IwTArray<IwAObject> returnedObjects = new IwTArray<IwAObject>();
            pFaceTree.GetObjectsInBox(ExtentOfEdge, returnedObjects);
            
            if (returnedObjects.Size == 0)
                return false;
            return true;
        }


        /// <summary>
        /// Finds where the distance from pBrep1's edges to pBrep2 crosses tolerance. Each vertex
        /// distance is solved once. Each edge, taken once with its radials, is sampled unless both
        /// ends are within tolerance or its padded box misses pBrep2. Neighbouring samples on
        /// opposite sides of tolerance are linearly interpolated to a crossing point, stored in
        /// pointArray and, reversed, in edgePointMap under that edge.
        /// </summary>
        internal void FindPointsOfMaximalCoincidentDistance(IwPolyBrep pBrep1, IwPolyBrep pBrep2, double tolerance,
            out IwTArray<IwVector3d> pointArray, out Dictionary<IwPolyEdge, IwTArray<IwVector3d>> edgePointMap, out Dictionary<IwPolyVertex,
            double> verticesDistanceMap, out Dictionary<IwVector3d,double> pointDistMap)
        {
            IwBrepCache pBrepCache = (IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, pBrep2);
            IwTree<IwAObject> pFaceTree = pBrepCache.SurfaceTree;
            pointDistMap = new();
            IwTArray<int> iSolutionArray = new IwTArray<int>();
            HashSet<IwPolyEdge> visited = new HashSet<IwPolyEdge>();
            edgePointMap = new Dictionary<IwPolyEdge, IwTArray<IwVector3d>>();
            pointArray = new IwTArray<IwVector3d>();
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> VertexArray = new IwTArray<IwPolyVertex>();
            edgeArray = pBrep1.GetPolyEdges();
            IwTArray<IwPolyVertex> vBrepVertices = pBrep1.GetPolyVertices();
            verticesDistanceMap = new Dictionary<IwPolyVertex, double>();
            IwTArray<IwVector3d> PointTArray = new IwTArray<IwVector3d>();
            IwTArray<IwPolyEdge> traversedRadials = new IwTArray<IwPolyEdge>();

            IwSolverOperationType op = IwSolverOperationType.Minimize;
            IwSolutionRequestedType requested = IwSolutionRequestedType.Single;
            double dLimit = 1.7976931348623158e+307;
            // Vertex distances are solved first because every edge reads its two end distances
            // from verticesDistanceMap.
            foreach (IwPolyVertex vertex in vBrepVertices)
            {
                IwSolutionArray TempSol = new IwSolutionArray(64);
                IwPolySolver.PolyBrepPointSolve(
                    pBrep2,
                    vertex.Point,
                    op,
                    requested,
                    tolerance,
                    dLimit,
                    null,
                    TempSol);


                IwSolution sol = TempSol[0];
                double solValue = sol.StartValues.SolutionValue;
                verticesDistanceMap[vertex] = solValue;
                pointDistMap[vertex.Point] = solValue;
            }
            foreach (IwPolyEdge edge in edgeArray)
            {
                // Marking the edge and all its radials visited means only the first edge met in
                // each radial group is sampled and can become a key of edgePointMap.
                if (!visited.Contains(edge))
                {
                    IwTArray<IwPolyEdge> pRadialEdges = new IwTArray<IwPolyEdge>();
                    edge.GetAllRadials(pRadialEdges);
                    visited.Add(edge);
                    foreach (IwPolyEdge eH in pRadialEdges)
                    {
                        visited.Add(eH);
                    }
                    IwTArray<double> tArray = new IwTArray<double>();
                    IwTArray<double> solvedDistance = new IwTArray<double>();
                    IwTArray<double> triangleDist = new IwTArray<double>();
                    IwTArray<IwVector3d> pointsToProject = new IwTArray<IwVector3d>();

                    // If both end distances are less than the tolerance,
                    // they are coincident vertices

                    double dStart = verticesDistanceMap[edge.StartVertex];
                    double dEnd = verticesDistanceMap[edge.EndVertex];
                    // When both ends are within tolerance, up to 1e-12 over, the edge is taken as
                    // coincident and gets no crossing points.
                    double v1 = dStart - tolerance;
                    double v2 = dEnd - tolerance;
                    if (v1 < 1e-12 && v2 < 1e-12)
                        continue;

                    // Construct a bounding box and check the intersection 
                    if (!CanEdgeIntersectPolyBrep(edge, pBrep2, verticesDistanceMap))
                        continue;
                        IwVector3d startVertex = edge.StartPoint;
                        IwVector3d endVertex = edge.EndPoint;
                        double edgeLength = edge.Length();
                    
                        // Samples are spaced one tolerance apart: DivisionFactor = length /
                        // tolerance, and each pass uses parameters i/DivisionFactor and
                        // (i+1)/DivisionFactor, clamped to 1. Example: length 0.05 with tolerance
                        // 0.01 gives 5, so i = 1, 3, 5 yields 0.2 and 0.4, 0.6 and 0.8, then 1.0
                        // and 1.0. An edge shorter than tolerance still gets one pass, and a
                        // zero-length edge gets none.
                        double DivisionFactor = edge.Length() / tolerance;

                        double deltaDivisonInverseFactor = 1.0 / DivisionFactor;

                        for(int i = 1; i < DivisionFactor + 1.0; i+=2)
                    {

                        double currentDivision = i * deltaDivisonInverseFactor;
                        double nextDivision = (i + 1) * deltaDivisonInverseFactor;
                        if (currentDivision > 1.0)
                            currentDivision = 1.0;
                        if (nextDivision > 1.0)
                        {
                            nextDivision = 1.0;
                        }
                        IwVector3d vectorDifference = edge.EndPoint - edge.StartPoint;
                       
                        IwVector3d evaluationPoint = edge.StartPoint + (currentDivision * vectorDifference);
                        IwVector3d evaluationPoint2 = edge.StartPoint + (nextDivision * vectorDifference);
                        //INTERFERENCE DETECTION:
                        IwExtent3d extBBox = new IwExtent3d();
                        extBBox.Init();
                        extBBox.AddPoint3d(evaluationPoint);
                        extBBox.AddPoint3d(evaluationPoint2);
                        extBBox.ExpandAbsolute(0.5 * m_tolerance);
                        IwSolutionArray TempSol = new IwSolutionArray(128);
                        bool newBool = DidBoundingBoxIntersectBrep(extBBox, pBrep2, pFaceTree);
                        tArray.Add(currentDivision);
                        tArray.Add(nextDivision);
                        IwPolySolver.PolyBrepPointSolve(
                            pBrep2,
                            evaluationPoint,
                            op,
                            requested,
                            tolerance,
                            dLimit,
                            null,
                            TempSol);


                        IwSolution sol = TempSol[0];
                        double solValue = sol.StartValues.SolutionValue;

                        solvedDistance.Add(solValue);
                        // pointDistMap keeps the first distance stored under a point; a later
                        // sample with an equal key does not replace it, whereas the vertex loop
                        // above overwrites.
                        if (!pointDistMap.ContainsKey(evaluationPoint))
                        {
                            pointDistMap.Add(evaluationPoint, solValue);
                        }
                        IwPolySolver.PolyBrepPointSolve(
                            pBrep2,
                            evaluationPoint2,
                            op,
                            requested,
                            tolerance,
                            dLimit,
                            null,
                            TempSol);

                        sol = TempSol[0];
                        double solValue2 = sol.StartValues.SolutionValue;

                        solvedDistance.Add(solValue2);
                        if (!pointDistMap.ContainsKey(evaluationPoint2))
                        {
                            pointDistMap.Add(evaluationPoint2, solValue2);
                        }
                    }
                    // Only an edge whose sampling loop never ran, such as a zero-length edge, has
                    // no samples, and it is skipped.
                    if (solvedDistance.Size < 1)
                        continue;
                    // Adding t = 0 and t = 1 with the end-vertex distances frames the samples and
                    // keeps tArray and solvedDistance index-aligned. In the 0.05 example, t
                    // becomes 0, 0.2, 0.4, 0.6, 0.8, 1.0, 1.0, 1.0.
                    tArray.InsertAt(0, 0.0);
                    tArray.Add(1.0);
                    solvedDistance.InsertAt(0, verticesDistanceMap[edge.StartVertex]);
                    solvedDistance.Add(verticesDistanceMap[edge.EndVertex]);
                    for (int i = 1; i < solvedDistance.Size; i++)
                    {
                        double prevRange = solvedDistance[i - 1];
                        double currRange = solvedDistance[i];
                        bool previous = prevRange < tolerance;
                        bool current = currRange < tolerance;
                        // A crossing is where one neighbour is below tolerance and the other is
                        // not, so their distances differ and the divisor is never zero. Example:
                        // tolerance 0.01 with distance 0.005 at t 0.2 and 0.015 at t 0.4 gives
                        // fraction (0.01−0.005)/(0.015−0.005) = 0.5, so t = 0.3, which is
                        // evaluated on the edge.
                        if (previous != current)
                        {
                            IwVector3d point3D = new IwVector3d();

                            double denominator = (tolerance - prevRange) / (currRange - prevRange);
                            double resP = tArray[i - 1] + (denominator * (tArray[i] - tArray[i - 1]));
                            edge.EvaluatePoint(resP, out point3D);
                            pointArray.Add(point3D);
                            pointsToProject.Add(point3D);
                            triangleDist.Add(resP);
                        }
                        
                    }
                    if(pointsToProject.Size > 0)
                    {
                        int pointCount = pointsToProject.Size;
                        // Reversing lists the crossings from the end of the edge back toward its
                        // start, which is the order in which SplitEdge splits them on the key
                        // edge.
                        pointsToProject.ReverseArray(0, pointCount);
                        edgePointMap.Add(edge, pointsToProject);
                    }
                }
            }
        }
    }
}
