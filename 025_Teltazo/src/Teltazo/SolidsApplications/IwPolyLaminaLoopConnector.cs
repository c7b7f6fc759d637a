/*
 * Bridges pairs of boundary (lamina) loops of a polygon brep with new faces. The constructor
 * splits the brep's lamina edges into closed loops and pairs each loop with the unused loop whose
 * farthest vertex pair is nearest. For each pair, ConnectLaminaLoops glues four-sided faces
 * between the edges that FindSimilarEdge matches and fills what is left of the combined boundary
 * with new faces. It then collects the first-loop and second-loop vertex runs around the last fill
 * face and hands them to FindBestTriangle, which cuts that face with edges chosen by a decision
 * tree. The working state (cLoop, the loop edge lists, the vertex runs and initialTriangularFace)
 * lives in fields, so these methods depend on being called in that order.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.Applications
{
    class IwPolyLaminaLoopConnector
    {
        /// <summary>
        /// When true, ConnectLaminaLoops erases the display before filling each hole, then draws
        /// the first loop's vertices in yellow, the second loop's in cyan, and the brep.
        /// </summary>
        private bool debugFlag = false;

        private IwTArray<IwPolyLaminaLoopArray> m_laminaLoopArray = new IwTArray<IwPolyLaminaLoopArray>();
        /// <summary>
        /// Maps each lamina loop to its partner; only one loop of each pair appears as a key, so
        /// ConnectLaminaLoops handles each pair once.
        /// </summary>
        private Dictionary<IwPolyLaminaLoopArray, IwPolyLaminaLoopArray> m_laminaLoopToLoopMap = new Dictionary<IwPolyLaminaLoopArray, IwPolyLaminaLoopArray>();
        /// <summary>
        /// Combined boundary of the pair being connected: edges are added and removed as faces are
        /// glued, and FillLaminaLoopHole consumes what remains.
        /// </summary>
        private IwPolyLaminaLoopArray cLoop = new IwPolyLaminaLoopArray();
        /// <summary>
        /// Edges queued by AddNewEdgesToArrayToCrateMiddleEdgesOn; a glued edge is queued from one
        /// side only.
        /// </summary>
        private IwTArray<IwPolyEdge> edgesToCreateMidpoints = new IwTArray<IwPolyEdge>();
        private HashSet<IwPolyFace> processedFaces = new HashSet<IwPolyFace>();
        /// <summary>
        /// Vertices made by CreateHalfWayVertex, in the order the edges were split.
        /// </summary>
        private IwTArray<IwPolyVertex> midPoints = new IwTArray<IwPolyVertex>();
        private IwPolyFace newlyCreatedFace;
        /// <summary>
        /// Fill faces from FillLaminaLoopHole whose orientation was set, gathered across all pairs.
        /// </summary>
        private IwTArray<IwPolyFace> facesBetweenLaminaLoops = new IwTArray<IwPolyFace>();
        private IwPolyBrep brep;
        #region Triangulation Variables
        /// <summary>
        /// Last bridging face from FindPointsAndCreateNewTriangularFaces; its normal seeds the
        /// decision tree in FindBestTriangle.
        /// </summary>
        private IwPolyFace initialTriangularFace;
        private IwTArray<IwPolyFace> rNewSideFaces = new IwTArray<IwPolyFace>();
        private IwTArray<IwPolyFace> rNewInsideFaces = new IwTArray<IwPolyFace>();
        private IwTArray<IwPolyEdge> firstLoop = new IwTArray<IwPolyEdge>();
        private IwTArray<IwPolyEdge> secondLoop = new IwTArray<IwPolyEdge>();
        private IwTArray<IwPolyFace> tempFacesCreatedArray = new IwTArray<IwPolyFace>();
        private IwTArray<IwPolyEdge> newMiddleEdgesCreated = new IwTArray<IwPolyEdge>();
        /// <summary>
        /// Tolerance handed to FindSimilarEdge when matching edges of the two loops; the
        /// constructor argument replaces this starting value.
        /// </summary>
        private double m_tolerance = 1.0;
        #endregion
        private IwTArray<IwPolyEdge> cFirstLoop = new IwTArray<IwPolyEdge>();
        /// <summary>
        /// Start vertices of the first loop's edges, used as a membership set while walking around
        /// the fill face.
        /// </summary>
        private IwTArray<IwPolyVertex> verticesOfcFirstLoop = new IwTArray<IwPolyVertex>();
        private IwTArray<IwPolyEdge> cSecondLoop = new IwTArray<IwPolyEdge>();
        private IwTArray<IwPolyVertex> verticesOfcSecondLoop = new IwTArray<IwPolyVertex>();
        /// <summary>
        /// Runs of fill-face vertices on the first loop (outside) and on the second loop (inside);
        /// FindBestTriangle indexes them with the index pairs from its leaf nodes.
        /// </summary>
        private IwTArray<IwPolyVertex> outsideVerts = new IwTArray<IwPolyVertex>();
        private IwTArray<IwPolyVertex> insideVerts= new IwTArray<IwPolyVertex>();
        


        /// <summary>
        /// Finds the lamina loops in the brep and pairs them. Each pass pulls one closed loop out
        /// of the remaining lamina edges and removes its edges, so the next pass starts on another
        /// loop. Loops are then paired greedily in list order, skipping any loop already taken as a
        /// partner: with loops A, B, C, D where A picks C, B can only pick D.
        /// </summary>
        internal IwPolyLaminaLoopConnector(IwPolyBrep Brep, double tolerance)
        {
            m_tolerance = tolerance;
            m_laminaLoopArray.Clear();
            m_laminaLoopToLoopMap.Clear();
            HashSet<IwPolyLaminaLoopArray> usedLaminaLoops = new HashSet<IwPolyLaminaLoopArray>();
            brep = Brep;
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            brep.GetLaminaEdges(laminaEdges);
            while (laminaEdges.Size != 0)
            {
                IwTArray<IwPolyEdge> loopEdges = new IwTArray<IwPolyEdge>();
                IwPolyBrep.FindLaminaLoop(laminaEdges, null, loopEdges);
                foreach (IwPolyEdge edge in loopEdges)
                    laminaEdges.RemoveElement(edge);
                m_laminaLoopArray.Add(new IwPolyLaminaLoopArray(Brep, loopEdges));
            }
            // Pairing is one-to-one, so with an odd count the last loop finds no unused partner
            // and is mapped to the placeholder that FindClosestLaminaLoop returns.
            if (m_laminaLoopArray.Size % 2 == 1)
                Console.WriteLine("---------ODD NUMBER OF LAMINA LOOPS----------");
            foreach (IwPolyLaminaLoopArray Lamina in m_laminaLoopArray)
            {
                if (!usedLaminaLoops.Contains(Lamina))
                {
                    IwPolyLaminaLoopArray otherLoop = FindClosestLaminaLoop(Lamina, usedLaminaLoops);
                    usedLaminaLoops.Add(Lamina);
                    usedLaminaLoops.Add(otherLoop);
                    m_laminaLoopToLoopMap.Add(Lamina, otherLoop);
                }
            }
        }
        /// <summary>
        /// Scores each other loop by the largest distance between any of its vertices and any
        /// vertex of laminaLoop, and returns the unused loop with the smallest score. Example on a
        /// line: laminaLoop has vertices at x=0 and x=1; loop B, at x=3 and x=4, scores 4; loop C,
        /// at x=10, scores 10; so B wins. Ties keep the loop met first. If no unused loop remains,
        /// a new loop array built with null edges is returned.
        /// </summary>
        internal IwPolyLaminaLoopArray FindClosestLaminaLoop(IwPolyLaminaLoopArray laminaLoop, HashSet<IwPolyLaminaLoopArray> usedLoops)
        {
            IwTArray<IwPolyVertex> loopArrayVert = new IwTArray<IwPolyVertex>();
            loopArrayVert = laminaLoop.GetPolyVertices();
            // Starting score; the first finite score below it replaces it.
            double shortestDist = 1.7976931348623158e+307;
            IwPolyLaminaLoopArray closestLaminaLoop = new IwPolyLaminaLoopArray(laminaLoop.GetPolyBrep(), null);
            foreach (var ll in m_laminaLoopArray)
            {
                if(laminaLoop != ll)
                {
                    double dist = 0.0;
                    IwTArray<IwPolyVertex> otherLoopVert = new IwTArray<IwPolyVertex>();
                    otherLoopVert = ll.GetPolyVertices();
                    foreach (IwPolyVertex fVert in loopArrayVert)
                    { 
                        foreach (IwPolyVertex lVert in otherLoopVert)
                        {
                            double distbetween = (lVert.Point - fVert.Point).Length();
                            if(distbetween> dist)
                                dist = distbetween;
                        }
                    }
                    if (dist < shortestDist && !usedLoops.Contains(ll))
                    {
                        shortestDist = dist;
                        closestLaminaLoop = ll;
                    }
                }
            }
            return closestLaminaLoop;
        }
        /// <summary>
        /// For each pair, builds the joint boundary in cLoop, bridges the matching edges, fills the
        /// remaining hole and triangulates the fill face. A pair is skipped when no fill face is
        /// made or when no edge of the fill face enters the first loop as required.
        /// </summary>
        internal void ConnectLaminaLoops()
        {
            foreach (KeyValuePair<IwPolyLaminaLoopArray, IwPolyLaminaLoopArray> keyValue in m_laminaLoopToLoopMap)
            {
                foreach (IwPolyEdge edge in keyValue.Key.m_laminaLoop)
                    cLoop.Add(edge);
                foreach (IwPolyEdge edge in keyValue.Value.m_laminaLoop)
                    cLoop.Add(edge);
                // Edge lists taken before bridging changes cLoop; their start vertices make up the
                // two vertex sets below.
                firstLoop = keyValue.Key.GetPolyEdges();
                secondLoop = keyValue.Value.GetPolyEdges();
                initialTriangularFace = FindSimilarEdgesAndTriangulate(keyValue.Key, keyValue.Value);
                IwTArray<IwPolyEdge> nonManifoldEdges = new IwTArray<IwPolyEdge>();
                // Edges that the bridging faces have glued on both sides no longer bound the hole,
                // so the list gathers the edges that are now manifold and they are taken out of
                // cLoop before filling.
                foreach (IwPolyEdge edge in cLoop.m_laminaLoop)
                {
                    if (edge.IsManifold())
                        nonManifoldEdges.Add(edge);
                }
                foreach (IwPolyEdge edge in nonManifoldEdges)
                    cLoop.RemoveElement(edge);
                verticesOfcFirstLoop.Clear();
                verticesOfcSecondLoop.Clear();
                foreach (IwPolyEdge edge in firstLoop)
                    verticesOfcFirstLoop.Add(edge.StartVertex);
                foreach (IwPolyEdge edge in secondLoop)
                    verticesOfcSecondLoop.Add(edge.StartVertex);
                if (debugFlag)
                {
                    GfxShortcuts.Erase();
                    foreach (var vert in verticesOfcFirstLoop)
                    {
                        GfxShortcuts.Yellow();
                        vert.Draw();
                    }
                    foreach (var vert in verticesOfcSecondLoop)
                    {
                        GfxShortcuts.Cyan();
                        vert.Draw();
                    }
                    brep.Draw();
                    GfxShortcuts.Show();
                }
                // Covers everything left in cLoop; only the last face made is used below.
                newlyCreatedFace = FillLaminaLoopHole(cLoop);
                if (newlyCreatedFace == null)
                    continue;
                IwPolyEdge newEdge = newlyCreatedFace.GetFirstPolyEdge();
                IwPolyEdge firstEdge = newEdge;
                bool bFound = true;
                // Walks the fill face to the edge that enters the first loop from outside it and
                // whose next edge stays on the first loop; this fixes where both vertex runs
                // begin. The pair is skipped if no such edge exists.
                while (!(verticesOfcFirstLoop.DoesContainElement(newEdge.EndVertex)
                                && !verticesOfcFirstLoop.DoesContainElement(newEdge.StartVertex) &&
                                verticesOfcFirstLoop.DoesContainElement(newEdge.CCWPolyEdge.EndVertex)))
                {
                    newEdge = newEdge.CCWPolyEdge;
                    if (newEdge == firstEdge)
                    {
                        bFound = false;
                        break;
                    }
                }
                if (!bFound)
                    continue;
                // From the found edge, walks counterclockwise collecting end vertices while they
                // stay on the first loop, then clockwise collecting start vertices while they stay
                // on the second loop. Both walks begin at newEdge, so outsideVerts[0] and
                // insideVerts[0] are the two ends of newEdge, each added before any membership
                // check.
                var tmpedge = newEdge;
                outsideVerts.Clear();
                insideVerts.Clear();
                do
                {
                    outsideVerts.Add(tmpedge.EndVertex);
                    tmpedge = tmpedge.CCWPolyEdge;
                }
                while (verticesOfcFirstLoop.DoesContainElement(tmpedge.EndVertex));
                tmpedge = newEdge;
                do
                {
                    insideVerts.Add(tmpedge.StartVertex);
                    tmpedge = tmpedge.CWPolyEdge;
                }
                while (verticesOfcSecondLoop.DoesContainElement(tmpedge.StartVertex));
                IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyFace> allFaces = brep.GetPolyFaces();
                IwTArray<IwPolyEdge> triangleEdges = new IwTArray<IwPolyEdge>();
                bool bflip = false;
                // Reads outsideVerts, insideVerts and initialTriangularFace, so it must follow the
                // bridging step and the two walks above.
                FindBestTriangle(newlyCreatedFace, out bflip);               
            }
        }
        
        /// <summary>
        /// Splits edge at parameter 0.5, the point returned by Evaluate, and records the new vertex
        /// in midPoints; the new edge returned by the split is not kept.
        /// </summary>
        internal void CreateHalfWayVertex(IwPolyEdge edge)
        {
            IwPolyEdge newEdge;
            IwPolyVertex newVertex;
            IwVector3d midpoint = edge.Evaluate(0.5);
            brep.MakeVertexSplitPolyEdge(edge, midpoint, out newEdge, out newVertex);
            midPoints.Add(newVertex);
        }
        /// <summary>
        /// Consumes the loop's edge list. Each pass extracts one closed lamina loop, removes its
        /// edges and makes a face through their start vertices, reusing the existing vertices so
        /// the face glues to its neighbours. Returns the last face made, or null when no loop had
        /// at least two points.
        /// </summary>
        internal IwPolyFace FillLaminaLoopHole(IwPolyLaminaLoopArray loopArray)
        {
            IwTArray<IwPolyEdge> localLoop = loopArray.m_laminaLoop;
            IwTArray<IwPolyEdge> loopEdges = new IwTArray<IwPolyEdge>();
            IwPolyFace newFace = null;
            while (localLoop.Size != 0)
            {
                IwTArray<IwVector3d> pointArray = new IwTArray<IwVector3d>();
                IwTArray<IwPolyVertex> startVertexArray = new IwTArray<IwPolyVertex>();
                IwPolyBrep.FindLaminaLoop(localLoop, null, loopEdges);
                foreach (IwPolyEdge edge in loopEdges)
                {
                    localLoop.RemoveElement(edge);
                    pointArray.Add(edge.StartPoint);
                    startVertexArray.Add(edge.StartVertex);
                }
                IwTArray<IwPolyEdge> newMiddleEdges = new IwTArray<IwPolyEdge>();
                if (pointArray.Size >= 2)
                {
                    newFace = brep.CreateFaceAndGlueEdges(pointArray, startVertexArray, out newMiddleEdges);
                    // A normal shorter than 1e-12 gives no usable orientation, so this face is
                    // neither oriented nor recorded.
                    if(newFace.GetNormal(true).Length() < 1e-12)
                    {
                        IwAssert.Fails();
                        continue;
                    }
                    // Neighbouring faces must run along a shared edge in opposite directions: the
                    // partner half-edge on the existing face should start where the new edge ends;
                    // otherwise the new face is turned over.
                    if (newMiddleEdges[0].Radial.StartVertex != newMiddleEdges[0].EndVertex)
                        newFace.ReverseOrientation();
                    facesBetweenLaminaLoops.Add(newFace);
                }
            }
            return newFace;
        }
        /// <summary>
        /// Matches edges of the two loops with FindSimilarEdge within m_tolerance and removes each
        /// matched pair from cLoop, since a bridging face will cover them. It then bridges the
        /// pairs and returns the last bridging face, or null when nothing matched.
        /// </summary>
        internal IwPolyFace FindSimilarEdgesAndTriangulate(IwPolyLaminaLoopArray firstLoop, IwPolyLaminaLoopArray secondLoop)
        {
            Dictionary<IwPolyEdge, IwPolyEdge> usedEdgesMap = new Dictionary<IwPolyEdge, IwPolyEdge>();
            
            Dictionary<IwPolyEdge, double> aveLengthMap = new Dictionary<IwPolyEdge, double>();

            Dictionary<IwPolyEdge, IwPolyEdge> similarEdgesMap = new Dictionary<IwPolyEdge, IwPolyEdge>();
            Dictionary<IwPolyEdge, IwPolyEdge> triangleConnectMap = new Dictionary<IwPolyEdge, IwPolyEdge>();

            IwPolyLaminaLoopArray fLoop = firstLoop;
            IwPolyLaminaLoopArray sLoop = secondLoop;

            Dictionary<IwPolyEdge, IwPolyEdge> laminaEdgeMap = fLoop.FindSimilarEdge(sLoop, m_tolerance);
            
            foreach(var edge in laminaEdgeMap)
            {
                similarEdgesMap.Add(edge.Key, edge.Value);
                cLoop.RemoveElement(edge.Key);
                cLoop.RemoveElement(edge.Value);
            }
            return FindPointsAndCreateNewTriangularFaces(similarEdgesMap);
            
        }
       /// <summary>
       /// Builds one four-vertex face per matched pair: the key edge's start, the value-edge vertex
       /// nearer to it, the other value vertex, then the key edge's end, so the outline does not
       /// cross itself. Example: key (0,0,0)→(1,0,0) and value (1,1,0)→(0,1,0) give a = 1.414 and b
       /// = 1, so the order is (0,0,0), (0,1,0), (1,1,0), (1,0,0). Equal distances take the second
       /// order.
       /// </summary>
       internal IwPolyFace FindPointsAndCreateNewTriangularFaces(Dictionary<IwPolyEdge,IwPolyEdge> similarEdgeMap)
        {
            IwTArray<IwPolyFace> newFaceArray = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyVertex> edgePointVertexArray = new IwTArray<IwPolyVertex>();
            IwTArray<IwVector3d> trianglePointArray = new IwTArray<IwVector3d>();
            IwTArray<IwPolyEdge> newMiddleEdges = new IwTArray<IwPolyEdge>();
            IwPolyFace newFace = null;
            foreach (var edgePair in similarEdgeMap)
            {
                edgePointVertexArray.Clear();
                trianglePointArray.Clear();

                IwPolyVertex vf = edgePair.Key.StartVertex;
                IwPolyVertex vs1 = edgePair.Value.StartVertex;
                IwPolyVertex vs2 = edgePair.Value.EndVertex;
                
                double a = vf.Point.DistanceBetween(vs1.Point);
                double b = vf.Point.DistanceBetween(vs2.Point);
                if( a< b)
                {
                    edgePointVertexArray.Add(vf);
                    edgePointVertexArray.Add(vs1);
                    edgePointVertexArray.Add(vs2);
                    edgePointVertexArray.Add(edgePair.Key.EndVertex);
                }
                else
                {
                    edgePointVertexArray.Add(vf);
                    edgePointVertexArray.Add(vs2);
                    edgePointVertexArray.Add(vs1);
                    edgePointVertexArray.Add(edgePair.Key.EndVertex);
                }
                    
                // Add Vector3's from the existing IwPolyVertex Array in brep.
                trianglePointArray.Add(edgePointVertexArray[0].Point);
                trianglePointArray.Add(edgePointVertexArray[1].Point);
                trianglePointArray.Add(edgePointVertexArray[2].Point);
                trianglePointArray.Add(edgePointVertexArray[3].Point);
                newFace = brep.CreateFaceAndGlueEdges(trianglePointArray, edgePointVertexArray,
                    out newMiddleEdges);
                // Set the Orientation of the newly created face.
                int c = 0;
                for (c = 0; c < newMiddleEdges.Size; c++)
                {
                    if (newMiddleEdges[c].IsManifold())
                        break;
                }
                if (newMiddleEdges[c].Radial.StartVertex != newMiddleEdges[c].EndVertex)
                    newFace.ReverseOrientation();
                // Sides of the new face that are still open join cLoop, so they become part of the
                // hole filled later.
                IwTArray<IwPolyEdge> supersetEdges = new IwTArray<IwPolyEdge>();
                newFace.GetPolyEdges(supersetEdges);
                {
                    foreach (var edge in supersetEdges)
                    {
                        if (edge.IsLamina())
                            cLoop.Add(edge);
                    }
                }
            }
            // Only the last face made is passed on for edge queuing.
            if (newFace != null)
                newFaceArray.Add(newFace); // Add the last newly created face.
            
            AddNewEdgesToArrayToCrateMiddleEdgesOn(newFaceArray);
            return newFace;
        }
        /// <summary>
        /// Queues edges of the given faces. Open (lamina) edges are always queued. A glued edge is
        /// queued only when its partner is not already queued and does not lie on one of the
        /// original lamina loops.
        /// </summary>
        internal void AddNewEdgesToArrayToCrateMiddleEdgesOn(IwTArray<IwPolyFace> faceArray)
        {
            HashSet<IwPolyEdge> visitedEdge = new HashSet<IwPolyEdge>();
            foreach (IwPolyFace face in faceArray)
            {
                IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
                face.GetPolyEdges(edgeArray);
                foreach (IwPolyEdge edge in edgeArray)
                {
                    bool bIsForALoopFace = false;
                    if (edge.IsLamina())
                    {
                        edgesToCreateMidpoints.Add(edge);
                        continue;
                    }
                    if (edgesToCreateMidpoints.DoesContainElement(edge.Radial))
                        continue;
                    foreach (IwPolyLaminaLoopArray laminaArr in m_laminaLoopArray)
                    {
                        if (laminaArr.ContainsElement(edge.Radial))
                            bIsForALoopFace = true;
                    }
                    if (!bIsForALoopFace)
                        edgesToCreateMidpoints.Add(edge);
                }
            }
        }
        #region Triangulation helper functions
        /// <summary>
        /// Solves a decision tree over outsideVerts and insideVerts, seeded with the normal of
        /// initialTriangularFace. It then cuts face once per returned leaf node, with an edge from
        /// outsideVerts[index1] to insideVerts[index2]. When the face just cut reports fewer than
        /// three edges, later cuts go into MiddleFace instead. bSuccess is set to true after all
        /// nodes are processed.
        /// </summary>
        internal void FindBestTriangle(IwPolyFace face, out bool bSuccess)
        {
            int nIter = 0;

            TriangulationDecisionTree dTree = new TriangulationDecisionTree(outsideVerts, insideVerts);
            TriangulationDecisionNode rootNode = new TriangulationDecisionNode(null, dTree);
            IwVector3d normal = initialTriangularFace.GetNormal();
            rootNode.SetNormal(normal);
            dTree.AddToSortedLeafNodes(rootNode);
            IwTArray<TriangulationDecisionNode> leafNodes = dTree.SolveWrapper();

            IwPolyFace prevFace = face;
            bool bFlip = false;
            foreach (TriangulationDecisionNode node in leafNodes)
            {
                nIter++;
                bFlip = !bFlip;
                int index1, index2;
                node.GetIndex(out index1, out index2);
                IwPolyVertex newver1 = outsideVerts[index1];
                IwPolyVertex newver2 = insideVerts[index2];
                IwPolyEdge MiddleEdge;
                IwPolyLoop MiddleLoop;
                IwPolyFace MiddleFace;
                brep.MakeEdgeInFace(prevFace, newver1, newver2, brep.Tolerance, out MiddleEdge, out MiddleLoop, out MiddleFace);
                IwTArray<IwPolyEdge> prevfaceEdges = new IwTArray<IwPolyEdge>();
                prevFace.GetPolyEdges(prevfaceEdges);
                if (prevfaceEdges.Size < 3)
                    prevFace = MiddleFace;
            }
            bSuccess = true;
        }
        /// <summary>
        /// Returns false when the vertex shared by e1 and e2 is in concVertices. Example: e1 A→B
        /// and e2 B→C share B, so the result is false only if B is in the set. The two edges are
        /// expected to share exactly one vertex; otherwise an assertion fails.
        /// </summary>
        internal bool IsTrianglepointValid(IwPolyEdge e1, IwPolyEdge e2, HashSet<IwPolyVertex> concVertices)
        {
            IwTArray<IwPolyVertex> e1Verts = new IwTArray<IwPolyVertex>();
            e1Verts.Add(e1.StartVertex);
            e1Verts.Add(e1.EndVertex);
            IwTArray<IwPolyVertex> e2Verts = new IwTArray<IwPolyVertex>();
            e2Verts.Add(e2.StartVertex);
            e2Verts.Add(e2.EndVertex);
            IwTArray<IwPolyVertex> commonVerts = new IwTArray<IwPolyVertex>();
            e1Verts.FindCommonElements(e2Verts, commonVerts);
            if (commonVerts.Size != 1)
                IwAssert.Fails();
            if (concVertices.Contains(commonVerts[0]))
                return false;
            return true;
        }
        /// <summary>
        /// Builds a frame from the two edges and delegates to IwVector3d.IsInsideSector. rpl is the
        /// second edge's direction. bis is perpendicular to both edges, so normal, being
        /// perpendicular to bis and rpl, is a unit vector in the plane of the edges at right angles
        /// to rpl. span points back along the first edge.
        /// </summary>
        internal bool IsInsideSector(IwVector3d testVect, IwPolyEdge fEdge, IwPolyEdge sEdge, IwVector3d avgNormal)
        {
            IwVector3d lpl = fEdge.EndPoint - fEdge.StartPoint;
            lpl.Unitize();
            IwVector3d rpl = sEdge.EndPoint - sEdge.StartPoint;

            IwVector3d bis = new IwVector3d();
            rpl.CrossProduct(-lpl, out bis);
            IwVector3d normal = new IwVector3d();
            bis.CrossProduct(rpl, out normal);
            normal.Unitize();
            IwVector3d span = fEdge.StartPoint - fEdge.EndPoint;

            return (testVect.IsInsideSector(rpl, normal, span));
        }
        #endregion
    }
}
