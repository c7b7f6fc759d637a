using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Elementary;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Trimmed;
using Teltazo.SolidsSharp.Facet;
using Teltazo.SolidsSharp.Performance;
using Teltazo.DataSource;
using Teltazo.SolidsApplications;
using Adjacency;


namespace Teltazo.BrepOperations
{
    /// <summary>
    /// Welds two polygon solids that nearly touch at the welding distance held in m_dTolerance.
    /// Each container keeps the per-brep maps (edge points, vertex distances, classifications,
    /// faces to delete). They are filled by ExecuteFindPointsOfMCD and then read by
    /// BooleanOperationSubtraction and ExecuteTriangulation.
    /// </summary>
    public class IwPolyCoincidentMerge
    {
        #region private member variables



        private IwTArray<IwVector3d> m_PointArray;
        

        
        private Operation m_CurrentOperation;
        public IwCoincidentPolyContainer m_Container2;
        public IwCoincidentPolyContainer m_Container1;
        
        /// <summary>
        /// The welding distance. Every distance test below is measured against it, so it must be
        /// positive for the band checks and the edge sampling to make sense.
        /// </summary>
        private double m_dTolerance;
        private bool m_bDrawing = false;
        /// <summary>
        /// Vertices made by SplitEdge. ClassifyTopology widens the coincidence band for these
        /// vertices only.
        /// </summary>
        public IwTArray<IwPolyVertex> NearCoincidentVertices = new IwTArray<IwPolyVertex>();
        public IwTArray<IwPolyEdge> newEdgesCreated = new IwTArray<IwPolyEdge>();
        /// <summary>
        /// The band half-width as a fraction of the tolerance. With tolerance 2, 0.05 gives the
        /// band [1.9, 2.1].
        /// </summary>
        private double ESTIMATED_DISTANCE_TOLERANCE_FACTOR = 0.05;

        #endregion

        #region public methods

        //Constructor for a coincidentPolyMerge, containing initial preparation for Boolean operation. Dependant on an operationType (Self/Shared Object)
        public IwPolyCoincidentMerge(IwPolyBrep pBrep, IwPolyBrep pOtherBrep, Operation operation, double tolerance)
        {
            m_Container2 = new IwCoincidentPolyContainer(pBrep);
            m_Container1 = new IwCoincidentPolyContainer(pOtherBrep);
            m_CurrentOperation = operation;
            m_dTolerance = tolerance;
        }

        //This property is used to obtain the perspective container that we are in from outside of our class-
        //We mainly use this to test if our coincident points are being located correctly
        public IwCoincidentPolyContainer Container1
        {
            // Container1 returns m_Container2, which wraps pBrep, the first constructor argument.
            // So Container1 always refers to the first brep passed in.
            get { return m_Container2; }
        }

        public IwCoincidentPolyContainer Container2
        {
            // Container2 wraps pOtherBrep, the second constructor argument.
            get { return m_Container1; }
        }

        //This function first obtains our points of interest, both MCD and otherwise required for a subtraction operation.
        //It then follows that we only need to 1) Find intersections, points where a segment split has resulted in being at a MCD
        // 2) extrapolate edges from these intersections,  3) call a subtraction in order to perform boolean property and return the results.
        public IwPolyBrep ExecuteCoincidentBoolean()
        {


            IwPolyBrep pBrep1 = Container1.GetBrep();
            IwPolyBrep pBrep2 = Container2.GetBrep();

            // The first brep is measured against the second, then the second against the first.
            // Each pass splits and classifies only its own brep. The second pass therefore
            // measures against a first brep that has already been split.
            ExecuteFindPointsOfMCD(pBrep1, Container1, Container2);
            ExecuteFindPointsOfMCD(pBrep2, Container2, Container1);

            
                // Needs a classification for every vertex of both breps, so both passes above must
                // run first. Otherwise the map lookups throw.
                BooleanOperationSubtraction();
           

           

            if (m_bDrawing)
            {
                Container2.GetBrep().Dump();
                Container1.GetBrep().Dump();

            }

            // Moves the faces of the second brep into the first, so the result ends up in pBrep1.
            ExecuteTriangulation();

            // pBrep1 is Container1's brep, which now holds the merged faces.
            return pBrep1;
        }


        //This test function was used in order to test different operations between
        //poly coincident objects
        public void TestFunction()
        {
            //This first function utilizes our original algorithms, in order to obtain our MCD, points which are bound by significant welding-
            //criteria, as well as the points where a MCD bounded point meets other intersections.
            if (m_CurrentOperation == Operation.FindPointsOfMaximalCoincidence)
            {
                IwPolyBrep Brep1 = Container1.GetBrep();
                IwPolyBrep Brep2 = Container2.GetBrep();
                
                IwPolyBoolean objPolyBoolean = new IwPolyBoolean(Brep1, Brep2, Brep1.Tolerance, 0.3490658503988659, 2d);
                
                IwPolyBrep CIBBrep = objPolyBoolean.DoBoolean(Operation.Diff);
                if (m_bDrawing)
                {
                    IwTArray<IwPolyFace> TriangleArray = new IwTArray<IwPolyFace>();
                    IwTArray<IwPolyFace> FaceArray = new IwTArray<IwPolyFace>();
                    Brep1.GetPolyFaces(FaceArray);
                    foreach (IwPolyFace currentFace in FaceArray)
                    {
                        if (!(currentFace.IsTriangle()))
                        {
                            IwStatus StatusOfTriangulation = currentFace.TriangulateNonPlanar(TriangleArray);
                        }
                    }

                    Brep2.GetPolyFaces(FaceArray);
                    foreach (IwPolyFace currentFace in FaceArray)
                    {
                        if (!(currentFace.IsTriangle()))
                        {
                            IwStatus StatusOfTriangulation = currentFace.TriangulateNonPlanar(TriangleArray);
                        }
                    }
                }

                foreach (IwPolyBrep UnifiedFaces in Container1.m_disjointFaceGroups)
                {
                    
                    ExecuteFindPointsOfMCD(UnifiedFaces, Container1, Container2);
                  
                }

                foreach (IwPolyBrep UnifiedFaces in Container2.m_disjointFaceGroups)
                {

                    ExecuteFindPointsOfMCD(UnifiedFaces, Container2, Container1);

                }

            }

            //After utitlizing the first function to find our MCD and Intersection points, this function assumes we have these points, and utilizes
            //the points in order to perform a subtraction operation on our objects
            if (m_CurrentOperation == Operation.Diff)
            {
               BooleanOperationSubtraction();
            }

            //Lastly, if we have operated on our objects, we still require a triangulation to be performed in order to allow them to be printed
            if (m_CurrentOperation == Operation.Triangulate)
            {
                ExecuteTriangulation();
            }
        }

        /// <summary>
        /// Runs the whole per-brep pipeline in a fixed order: sample distances, split edges at the
        /// crossings, classify vertices, pair vertices, cut faces. Each step reads the vertices or
        /// edges made by the step before it.
        /// </summary>
        public void ExecuteFindPointsOfMCD(IwPolyBrep brep, IwCoincidentPolyContainer fCont, IwCoincidentPolyContainer sCont)
        {


            IwPolyBrep brep1 = fCont.GetBrep();
            IwPolyBrep brep2 = sCont.GetBrep();


            //Variable declarations:

            Dictionary<IwPolyEdge, IwTArray<IwVector3d>> edgePointMap;
            Dictionary<IwPolyVertex, double> verticesDistanceMap;
            Dictionary<IwVector3d, double> pointDistMap;


            //here is our first function call, in which we obtain our point array (points of MCD), Edge to point mapping, Vertices to the distances of each of
            //the two objects points on each vertex respectively (our means of comparison), and the points in which are of MCD obtained through a previous map.
            FindPointsOfMaximalCoincidentDistance(brep, sCont.GetBrep(), m_dTolerance, out m_PointArray, out edgePointMap, out verticesDistanceMap, out pointDistMap);

            //within our class, inorder to obtain the points of intersections, we have to utilize this outside function, which binds the points of interest in their
            //respective edges (after splitting the edges on the points of MCD), in our containter object

            foreach (KeyValuePair<IwPolyEdge, IwTArray<IwVector3d>> info in edgePointMap)
            {
                // Dictionary.Add throws on a duplicate key. This method is therefore meant to run
                // once per container for the same brep.
                fCont.EdgePointMap.Add(info.Key, info.Value);
            }
            foreach (KeyValuePair<IwPolyVertex, double> info in verticesDistanceMap)
            {
                fCont.VerticesToDistanceMap.Add(info.Key, info.Value);
            }


            //having acquired the points of interest, our updating container for thebrepd, now has a dictionary which links edges to their points of interst


            //we split our edges on the dictionary
            SplitEdge(brep, fCont);

            if (m_bDrawing)
            {
                IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyFace> FaceArray = new IwTArray<IwPolyFace>();
                brep.GetPolyEdges(edgeArray);
                brep.GetPolyFaces(FaceArray);

            }

            Dictionary<IwPolyVertex, Classification> vertClassificationMap;
            Dictionary<IwPolyEdge, Classification> edgeClassificationMap;
            //Now we can classify toplogy at the ploy brep level
            ClassifyTopology(brep, sCont.GetBrep(), m_dTolerance, out vertClassificationMap, out edgeClassificationMap);
            foreach (KeyValuePair<IwPolyVertex, Classification> pair in vertClassificationMap)
            {
                fCont.vertClassificationMap.Add(pair.Key, pair.Value);
            }

            foreach (KeyValuePair<IwPolyEdge, Classification> pair in edgeClassificationMap)
            {
                fCont.EdgeClassificationMap.Add(pair.Key, pair.Value);
            }

            // Rebuilt after classification, so the reverse map matches the current brepToBrepMap.
            fCont.reversebrepToBrepMap = fCont.CreateReverseMap(fCont.brepToBrepMap);


            //Here is our propogation process in which we decide on the vertices in which we would like to connect, and the faces in which we would like to connect
            IwTArray<IwPolyVertex> rPoints;
            PropagateEdges(brep, fCont, out rPoints);
            // rPoints holds vertices in consecutive pairs. CreateNewEdges reads them two at a
            // time.
            fCont.pointsToConnect = rPoints;
            //Now we make our split into two new faces and insert and edge through the face in which we plan to split
            CreateNewEdges(brep, fCont);



            if (m_bDrawing)
            {
                IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyFace> FaceArray = new IwTArray<IwPolyFace>();
                brep.GetPolyEdges(edgeArray);
                brep.GetPolyFaces(FaceArray);

            }
            if (m_bDrawing)
            {
                foreach (IwPolyEdge currlEdge in newEdgesCreated)
                {
                    DebugDraw.red();
                    currlEdge.Draw();
                }
                DebugDraw.s();
            }


        }

        
        /// <summary>
        /// Moves every face of the second brep into the first. Faces are then regularized with a
        /// quarter of the welding distance as the merge tolerance. Faces that are not triangles are
        /// triangulated after that.
        /// </summary>
        public void ExecuteTriangulation()
        {
            IwTArray<IwPolyFace> FaceArray = new IwTArray<IwPolyFace>();
            Container2.GetBrep().GetPolyFaces(FaceArray);
            Container2.GetBrep().MoveFaces(FaceArray, Container1.GetBrep());
            // A quarter of the tolerance: with tolerance 2, loops are built with 0.5.
            LaminaLoopBuilder regManager = new LaminaLoopBuilder(Container1.GetBrep(), m_dTolerance * 0.25);
            regManager.RegularizeFaces();
            IwTArray<IwPolyFace> faceTestArray = new IwTArray<IwPolyFace>();
            Container1.GetBrep().GetPolyFaces(faceTestArray);
            //Checks if some faces need to be triangulated, and triangulates the non triangular ones
            foreach (IwPolyFace Face in faceTestArray)
            {
                if (!(Face.IsTriangle()))
                {
                    IwTArray<IwPolyFace> TriangleArray = new IwTArray<IwPolyFace>();
                    IwStatus StatusOfTriangulation = Face.TriangulateNonPlanar(TriangleArray);
                }
            }
        }

        //this function allows the user to re input their preferred operation and tolerance, and is required when the user wants different operations performed on the same
        //input breps over the same time frame.

        
        public void UpdateBooleanOperationAndTolerance(Operation op, double tolerance)
        {
            m_CurrentOperation = op;
            m_dTolerance = tolerance;
        }

        /// <summary>
        /// Marks faces for deletion, then deletes them. In the first brep, faces touching
        /// Coincident, CoincidentInside or Inside vertices are removed. In the second brep, faces
        /// touching any vertex other than CoincidentInside or Inside are removed. A face is removed
        /// as soon as one of its vertices qualifies.
        /// </summary>
        public void BooleanOperationSubtraction()
        {
            // Iterate over all vertices in the first container's brep.
            foreach (IwPolyVertex currVertex in Container1.GetBrep().GetPolyVertices())
            {
                // Check if the current vertex is classified as "Coincident", "CoincidentInside" or "Inside".
                // This classification indicates that the vertex is part of the intersection or maximal coincidence points.
                if (Container1.vertClassificationMap[currVertex] == Classification.Coincident || Container1.vertClassificationMap[currVertex] == Classification.CoincidentInside
                    || Container1.vertClassificationMap[currVertex] == Classification.Inside)
                {
                    // Retrieve all faces connected to the current vertex.
                    IwTArray<IwPolyFace> currFacesArray = new IwTArray<IwPolyFace>();
                    currVertex.GetPolyFaces(currFacesArray);
                    // Iterate through each face connected to the vertex.
                    foreach (IwPolyFace Face in currFacesArray)
                    {
                        // If the face is not already in the container's face hash set, add it to the set.
                        // This step ensures that the face will be deleted from its container in the future.
                        if (!Container1.faceHashSet.Contains(Face))
                        {
                            Container1.faceHashSet.Add(Face);
                        }
                    }
                }
            }
            IwTArray<IwPolyFace> addTheseFaces = new IwTArray<IwPolyFace>();
            // Iterate over all vertices in the second container's brep.
            foreach (IwPolyVertex currVertex in Container2.GetBrep().GetPolyVertices())
            {
                // Check if the current vertex is NOT classified as "CoincidentInside"
                // This classification indicates that the vertex is one of the faces in which we do not record for deletion
                if (Container2.vertClassificationMap[currVertex] != Classification.CoincidentInside)
                {
                    // Retrieve all faces connected to the current vertex.
                    if (Container2.vertClassificationMap[currVertex] != Classification.Inside)
                    {
                        IwTArray<IwPolyFace> currFacesArray = new IwTArray<IwPolyFace>();
                        currVertex.GetPolyFaces(currFacesArray);
                        // Iterate through each face connected to the vertex.
                        foreach (IwPolyFace Face in currFacesArray)
                        {
                            if (!addTheseFaces.DoesContainElement(Face))
                            {
                                addTheseFaces.Add(Face);
                            }
                            // If the face is not already in container2's face hash set, add it to the set.
                            // This step ensures that it will be deleted from it's container in the future.
                            if (!Container2.faceHashSet.Contains(Face))
                            {
                                Container2.faceHashSet.Add(Face);
                            }
                        }
                    }
                }
            }
            IwTArray<IwPolyEdge> combinedBrepEdgeArray = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> samebrepEdgeArray = new IwTArray<IwPolyEdge>();
                
                //Get faces to be deleted first
                foreach (IwPolyFace belong in Container2.faceHashSet)
                {
                    // The edges are read before the face is deleted, because deleting the face may
                    // delete its edges. The edges are taken out of newEdgesCreated so the list
                    // only keeps edges that survive.
                    belong.GetPolyEdges(samebrepEdgeArray);
                    foreach (IwPolyEdge edg in samebrepEdgeArray)
                    {
                        newEdgesCreated.RemoveElement(edg);
                    }
                    Container2.GetBrep().DeletePolyFace(belong, false, true, true);

                }

                //Finally, finishing a boolean operation requires us to prime our faces for the next operation 
                //in order to do this, all we need to do is clean any faces which have not been deleted (which are needed for the finishing of the operation-
                //and their edges from our edge array
                foreach (IwPolyFace belong in Container1.faceHashSet)
                {   
                    belong.GetPolyEdges(samebrepEdgeArray);
                    foreach (IwPolyEdge edg in samebrepEdgeArray)
                    {
                        newEdgesCreated.RemoveElement(edg);
                    }
                    Container1.GetBrep().DeletePolyFace(belong, false, true, true);
                }

            // The kept part of the second solid bounds the removed region, so its orientation is
            // flipped to face the other way in the result.
            Container2.GetBrep().ReverseOrientation();
                if (m_bDrawing)
                {
                DebugDraw.e();
                Container1.GetBrep().Draw();
                Container2.GetBrep().Draw();

                DebugDraw.s();

            }
        }
        /// <summary>
        /// Cuts a new edge through the face shared by each vertex pair in pointsToConnect. Walks
        /// the array in steps of two, so the array must hold an even number of entries.
        /// </summary>
        public void CreateNewEdges(IwPolyBrep Brep, IwCoincidentPolyContainer container)
        {
            int count = 0;
            IwTArray<IwPolyVertex> pointArrayToConnect = container.pointsToConnect;
            IwTArray<IwPolyVertex> brepArray = Brep.GetPolyVertices();
            bool bisect = false;
            IwPolyFace face = new IwPolyFace();
            
            IwPolyEdge edge = new IwPolyEdge(0.001);
            IwPolyLoop loop = default(IwPolyLoop);
            IwPolyFace newFace = new IwPolyFace();
            bool noFace = false;

            IwTArray<IwPolyFace> testingSub = new IwTArray<IwPolyFace>();
            // With an odd count, index i + 1 would run past the end on the last step.
            for (int i = 0; i < pointArrayToConnect.Size; i += 2)
            {
                HashSet<IwPolyFace> set1 = new HashSet<IwPolyFace>();
                IwTArray<IwPolyFace> adjFaceArray = new IwTArray<IwPolyFace>();
                IwPolyFace desiredFace = new IwPolyFace();
                noFace = false;
                // GetPolyFaces resets testingSub, so only faces of the current first vertex are in
                // the lookup set.
                pointArrayToConnect[i].GetPolyFaces(testingSub);
                foreach (IwPolyFace Face in testingSub)
                {
                    set1.Add(Face);
                }
                pointArrayToConnect[i + 1].GetPolyFaces(adjFaceArray);
            int j = 0;
                // Takes the first face of the second vertex that is also a face of the first
                // vertex. If none exists, noFace is set and this pair gets no edge.
                while (!bisect)
                {
                    if (j >= adjFaceArray.Size)
                    {
                        noFace = true;
                        break;
                    }
                    if (set1.Contains(adjFaceArray[j]))
                    {
                        desiredFace = adjFaceArray[j];
                        bisect = true;
                    }

                    ++j;
                }
                if(!noFace)
                { 
                    if (pointArrayToConnect[i] == null)
                    {
                        break;
                    }
                    // The face is split by the new edge. The edge is recorded so the subtraction
                    // can drop it again when its face is deleted.
                    Brep.MakeEdgeInFace(desiredFace, pointArrayToConnect[i], pointArrayToConnect[i + 1], 0.001, ref edge, ref loop, ref newFace, false, false);
                    newEdgesCreated.Add(edge);
                    count++;


                    bisect = false;
                }

            }

        }
        //Propogating Edges is a function which organizes exactly which edges should be connecting to which other edges when created

       
        public void PropagateEdges(IwPolyBrep Brep, IwCoincidentPolyContainer container, out IwTArray<IwPolyVertex> rPoints)
        {
            IwTArray<int> faceCount = new IwTArray<int>();
            IwPolyEdge prevEdge = new IwPolyEdge(0.001);
            IwPolyEdge otherPrevEdge = new IwPolyEdge(0.001);
            IwTArray < IwPolyFace > Faces = Brep.GetPolyFaces();
            IwVector3d zero = new IwVector3d(0, 0, 0);
            rPoints = new IwTArray<IwPolyVertex>();
            bool flag = false;

            foreach (IwPolyFace currFace in Faces)
            {
                HashSet<IwPolyVertex> hashSetOfVertices = new HashSet<IwPolyVertex>();
                IwTArray<IwPolyVertex> FecVerticesArray = currFace.GetPolyVertices();
                IwTArray<IwPolyEdge> edgesArray = new IwTArray<IwPolyEdge>();
                currFace.GetPolyEdges(edgesArray);
                IwPolyVertex firstVert = new IwPolyVertex(zero, 0.001);
                IwPolyVertex otherVert = new IwPolyVertex(zero, 0.001);

                bool firstMade = false;
                bool otherMade = false;
                
                // Assumes every face has at least one edge.
                prevEdge = edgesArray[0];
                // Half the vertex count in passes, since each pair uses two vertices. The counters
                // reset each pass so a new pair can start.
                for (int j = 0; j < FecVerticesArray.Size / 2; j++)
                {
                    otherMade = false;
                    firstMade = false;
                    flag = false;
                    for (int k = 0; k < edgesArray.Size-1; k++)
                    {
                        otherPrevEdge = prevEdge.CCWPolyEdge;
                        double angle = prevEdge.AngleBetweenInDegrees(otherPrevEdge);
                        // An exact zero compare: only edges the library reports as exactly
                        // parallel count as one straight run.
                        if (angle == 0)
                        {
                            if (!flag)
                            {
                                if (!(hashSetOfVertices.Contains(prevEdge.EndVertex)))
                                {
                                    firstVert = prevEdge.EndVertex;
                                    firstMade = true;
                                }
                            }
                        }
                        else
                        {
                            if (firstMade)
                            {
                                flag = true;
                            }
                        }
                        
                        if (flag)
                        {
                            if (angle == 0)
                            {
                                if (firstMade)
                                {
                                    // Only vertices with the same classification are joined, so a
                                    // cut never links a coincident-inside side to an outside side.
                                    if (container.vertClassificationMap[firstVert] == container.vertClassificationMap[prevEdge.EndVertex])
                                    {
                                        otherVert = prevEdge.EndVertex;
                                        otherMade = true;
                                    }
                                }
                            }
                        }
                        if (firstMade && otherMade)
                        { 
                            //found all required information, add information to inside array
                            rPoints.Add(firstVert);
                            rPoints.Add(otherVert); 
                            // Stops a vertex from being used as the start of a second pair in the
                            // same face.
                            hashSetOfVertices.Add(firstVert);
                            hashSetOfVertices.Add(otherVert);
                            otherMade = false;
                            firstMade = false;
                            flag = false;
                        }
                        prevEdge = otherPrevEdge;
                    }
                }
            }
        }

        #endregion

        public void DrawCoincidentBreps(IwPolyCoincidentMerge merge)
        {
            //Vertices Coloring
            IwPolyBrep brep1 = merge.Container1.GetBrep();
            IwPolyBrep brep2 = merge.Container2.GetBrep();
            DebugDraw.e();

            brep1.Draw();
            DebugDraw.s();
            brep2.Draw();
            DebugDraw.s();
            
            foreach (KeyValuePair<IwPolyVertex, Classification> pair in merge.Container2.vertClassificationMap)
            {
                if ((pair.Value == Classification.CoincidentInside) || (pair.Value == Classification.CoincidentOutside))
                {
                    DebugDraw.yellow();
                    pair.Key.Draw();
                }
                if ((pair.Value == Classification.Outside) || (pair.Value == Classification.Inside))
                {
                    DebugDraw.cyan();
                    pair.Key.Draw();
                }
                if (pair.Value == Classification.Coincident)
                {
                    DebugDraw.red();
                    pair.Key.Draw();
                }
            }
            DebugDraw.s();
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            brep2.GetPolyEdges(edgeArray);
            foreach (IwPolyEdge currEdge in edgeArray)
            {
            }
        }

        /// <summary>
        /// Splits each mapped edge at its stored points. Points within 1e-12 of an edge end are
        /// skipped, because a vertex already exists there.
        /// </summary>
        public void SplitEdge(IwPolyBrep brep, IwCoincidentPolyContainer container)
        {
            IwTArray<IwPolyVertex> newVertexArray = new IwTArray<IwPolyVertex>();
            HashSet<IwPolyVertex> hashSetOfVertices = new HashSet<IwPolyVertex>();
            IwPolyEdge newEdge = null;
            IwPolyVertex newVertex = null;
            KeyValuePair<IwPolyEdge, IwTArray<IwVector3d>> info = new KeyValuePair<IwPolyEdge, IwTArray<IwVector3d>>();
            foreach (KeyValuePair < IwPolyEdge, IwTArray < IwVector3d >> pair  in container.EdgePointMap)
            {
                info = pair;
                foreach (var point in info.Value)
                {
                    if ((point.DistanceBetween(info.Key.StartPoint) < 1e-12))
                    {
                        continue;
                    }
                    if ((point.DistanceBetween(info.Key.EndPoint) < 1e-12))
                    {
                        continue;
                    }

                    // The key edge is split again for each point. The points were stored in
                    // reverse parameter order by FindPointsOfMaximalCoincidentDistance, and this
                    // loop relies on that order.
                    brep.MakeVertexSplitPolyEdge(info.Key, point, true, ref newEdge, ref newVertex);
                    IwPolyEdge edg = info.Key;
                    // Recorded so ClassifyTopology uses the wider band for these vertices.
                    NearCoincidentVertices.Add(newVertex);
                }
            }
        }

        //Our general method is to classify polygon topology into a few different types
        //Final Classifications: Inside, Coincident, Outside, Coincident_InSide, Coincident_OutSide

        
        public void ClassifyTopology(IwPolyBrep Brep, IwPolyBrep otherBrep, double tolerance, out Dictionary<IwPolyVertex, Classification> vertClassificationMap,
            out Dictionary<IwPolyEdge, Classification> edgeClassificationMap)
        {
            double ESTIMATED_TOLERANCE_FACTOR = ESTIMATED_DISTANCE_TOLERANCE_FACTOR;
            edgeClassificationMap = new Dictionary<IwPolyEdge, Classification>();
            vertClassificationMap = new Dictionary<IwPolyVertex, Classification>();
            //Obtain an array reference to all polyvertices in first container
            IwTArray<IwPolyVertex> vArray = Brep.GetPolyVertices();
            //Get an array reference to all polyedges in our first container
            IwTArray<IwPolyEdge> edgeArray = Brep.GetPolyEdges();

            Dictionary<IwPolyVertex, double> DistMap = new Dictionary<IwPolyVertex, double>();


            //Now, with all information iterate through all polyvertices in our first brep/container,
            //determining whether they are in the other brep classification
            //We utilize the minimal distance of each polyvertex within our array
            //in order to classify the position of the polyVertex to the other polybrep


            foreach (IwPolyVertex currPolyVertex in vArray)
            {
                double estimatedDistanceTolerance = ESTIMATED_TOLERANCE_FACTOR;
                IwSolutionArray solutionArray = new IwSolutionArray(4);

                //Calculate the minimum between our two breps
                IwPolySolver.PolyBrepPointSolve(otherBrep, currPolyVertex.Point, IwSolverOperationType.PointMinimumDistance, IwSolutionRequestedType.Near,
                   tolerance, 1.7976931348623158e+307, null, solutionArray);

                IwSolution firstSolution = solutionArray[0];
                double dist = firstSolution.m_vStart.m_dSolutionValue;
                DistMap.Add(currPolyVertex, dist);

                object entity = firstSolution.m_apObjects[0];

                object entity2 = firstSolution.m_apObjects[0];
                object entity3 = firstSolution.m_apObjects[0];

                if (NearCoincidentVertices.DoesContainElement(currPolyVertex))
                {
                    // Doubled for split vertices: with tolerance 2, the band widens from [1.9,
                    // 2.1] to [1.8, 2.2].
                    estimatedDistanceTolerance = ESTIMATED_DISTANCE_TOLERANCE_FACTOR * 2;
                }

                Classification Type = ClassifyPolyBrepVertex(firstSolution.m_apObjects[0], dist, tolerance, estimatedDistanceTolerance, currPolyVertex, firstSolution);
                vertClassificationMap.Add(currPolyVertex, Type);
            }

        }


        //Classification of polygon Breps
        //Coincident: points which lie on an MCD within a tolerance
        //OutSide: Not Specifically Coincident, however Outside
        //Inside: Within the bounds of the other object
        //InsideCoincident: Points within a near proximity to the MCD of an object
        //OutsideCoincident: Points which lie outside of the object, however they are also near proximity to the MCD of an object

        
        private Classification ClassifyPolyBrepVertex(object entity, double dist, double tolerance, double estimatedDistanceTolerance, IwPolyVertex PolyVert,
        IwSolution solution)
        {
            IwPolyFace f = entity as IwPolyFace;
            IwPolyEdge edge = entity as IwPolyEdge;
            IwPolyVertex v = entity as IwPolyVertex;


            IwVector3d normal;
            normal = new IwVector3d();

            IwVector3d pointOnEntity;
            IwVector3d nonCoincidentVector;


            if (f != null)
            {
                pointOnEntity = new IwVector3d();
                pointOnEntity = f.GetFirstPolyEdge().StartPoint;
                normal = f.GetNormal();

                IwVector3d PointofMinDist = PolyVert.Point;

                // The vector from the vertex to its projection on the face plane. It is parallel
                // to the normal exactly when the vertex lies behind the face.
                nonCoincidentVector = PointofMinDist.ProjectPointToPlane(pointOnEntity, normal) - PolyVert.Point;
                //we clasify the plane to be coincident with the other brep on the basis of whether the distance of minimal distance is within
                //an estimated tolerance band around the tolerance
                if ((dist <= tolerance + estimatedDistanceTolerance * tolerance) && (dist >= tolerance - estimatedDistanceTolerance * tolerance))
                {
                    if (nonCoincidentVector.AngleBetweenInDegrees(normal) == 0)
                    {
                        return Classification.CoincidentInside;
                    }
                    return Classification.CoincidentOutside;
                }

                if (Math.Abs(dist) - (tolerance) < 1e-12)
                {
                    return Classification.Coincident;
                }






                if (nonCoincidentVector.AngleBetweenInDegrees(normal) == 0)
                {
                    return Classification.Inside;
                }
                return Classification.Outside;

            }


            if (edge != null)
            {
                /*USE ANGLE SIGN WITH REGARD TO THE BINORMAL OF THE CURRENT FACE TO DETERMINE IF THE NEAREST POINT IS WITHIN THE EDGE OF OUR FACE*/
                //get neighbors from edge
                IwPolyFace npface = edge.PolyFace;
                IwPolyEdge npAdjEdge = edge.Radial;
                IwPolyFace npAdjFace = npAdjEdge.PolyFace;
                //BinormalVector
                IwVector3d Binormal1 = edge.ComputeBinormal();

                IwVector3d firstRadialBinormal = npAdjEdge.ComputeBinormal();
                //StartPoint -> EndPoint Vector
                IwVector3d firstRadialStartEndPoint = edge.EndPoint - edge.StartPoint;
                IwVector3d ourPointOfInterest;

                ourPointOfInterest = new IwVector3d();

                // Entries 3 to 5 of m_vStart are used as the coordinates of the nearest point on
                // the edge.
                ourPointOfInterest.x = solution.m_vStart[3];
                ourPointOfInterest.y = solution.m_vStart[4];
                ourPointOfInterest.z = solution.m_vStart[5];
                nonCoincidentVector = PolyVert.Point - ourPointOfInterest;




                double est = nonCoincidentVector.Length();
                // Tests whether the offset points into the wedge between the two faces sharing the
                // edge. Here a hit means outside, which is the opposite of the face and vertex
                // branches.
                bool insideTriangle = nonCoincidentVector.IsInsideSector(Binormal1, firstRadialStartEndPoint * Binormal1, firstRadialBinormal);





                if ((dist <= tolerance + estimatedDistanceTolerance * tolerance) && (dist >= tolerance - estimatedDistanceTolerance * tolerance))
            {
                if (insideTriangle)
                {
                    return Classification.CoincidentOutside;
                }
                return Classification.CoincidentInside;
            }


            if (Math.Abs(dist) - (tolerance) < 1e-12)
            {
                return Classification.Coincident;
            }




            if (insideTriangle)
            {
                    return Classification.Outside;
            }
            return Classification.Inside;
            }

            // Any entity that is not a face or an edge is treated as a vertex. v is used without a
            // null check.
            pointOnEntity = v.Point;
            normal = v.ComputeAverageNormal( true);

            IwVector3d PointofMinDist2 = PolyVert.Point;

            nonCoincidentVector = PointofMinDist2.ProjectPointToPlane(pointOnEntity, normal) - PolyVert.Point;
            if ((dist <= tolerance + estimatedDistanceTolerance * tolerance) && (dist >= tolerance - estimatedDistanceTolerance * tolerance))
            {
                if (nonCoincidentVector.AngleBetweenInDegrees(normal) == 0)
                {
                    return Classification.CoincidentInside;
                }
                return Classification.CoincidentOutside;
            }


            if (Math.Abs(dist) - (tolerance) < 1e-12)
            {
                return Classification.Coincident;
            }


            //if point vector parrallel to normal point inside
            if (nonCoincidentVector.AngleBetweenInDegrees(normal) == 0)
            {
                return Classification.Inside;
            }
            return Classification.Outside;

        }

        //Boundary box classification


        
        private bool WithinBoundingBox(IwExtent3d BoundingBox, IwPolyBrep pBrep, IwTree<IwAObject> TreeOfEntities)
        {
            double dTolerance = 1.5 * m_dTolerance;

            IwTArray<IwAObject> EntityArray = new IwTArray<IwAObject>();
            TreeOfEntities.GetObjectsInBox(BoundingBox, EntityArray);
            if ((EntityArray.Size != 0))
            {
                IwVector3d MinimumTest = BoundingBox.Min;
                IwVector3d MaximumTest = BoundingBox.Max;

                for (int i = 0, size = EntityArray.Size; (i < size); i++)
                {
                    IwPolyFace f = EntityArray[i] as IwPolyFace;
                    IwPolyEdge edge = EntityArray[i] as IwPolyEdge;
                    IwPolyVertex v = EntityArray[i] as IwPolyVertex;

                    if ((f != null))
                    {
                        IwVector3d normal = f.GetNormal();
                        IwVector3d pointOnEntity = f.GetPoint();
                        IwVector3d  ProjectedMin = MinimumTest.ProjectPointToPlane(pointOnEntity, normal);
                        IwVector3d ProjectedMax = MaximumTest.ProjectPointToPlane(pointOnEntity, normal);

                        IwVector3d minimumDistance = ProjectedMin - MinimumTest;
                        IwVector3d maximumDistance = ProjectedMax - MaximumTest;
                        double FirstDist = minimumDistance.Length();
                        double SecondDist = maximumDistance.Length();

                        if (FirstDist < dTolerance || SecondDist < dTolerance)
                        {
                            return true;
                        }
                    }
                    else if (edge != null)
                    {
                       
                        IwVector3d tangent = edge.EndPoint - edge.StartPoint;
                        IwVector3d point = edge.StartPoint;
                        Double deriveScale;

                        // Measures to the infinite line through the edge, not to the segment, so
                        // points beyond the ends can still count.
                        IwGeometryUtilities.LineClosestPoint(point, tangent, MinimumTest, out deriveScale);

                        IwVector3d nearestPoint = point + (tangent * deriveScale);
                        IwVector3d distOfCoincidence = nearestPoint - MinimumTest;
                        double distOfCoincidence1 = distOfCoincidence.Length();

                        IwGeometryUtilities.LineClosestPoint(point, tangent, MaximumTest, out deriveScale);

                        nearestPoint = point + (tangent * deriveScale);
                        distOfCoincidence = nearestPoint - MaximumTest;
                        double distOfCoincidence2 = distOfCoincidence.Length();
                        if (distOfCoincidence1 < dTolerance || distOfCoincidence2 < dTolerance)
                        {
                            return true;
                        }

                    }
                    else if (v != null)
                    {
                        double dist1 = MinimumTest.DistanceBetween(v.Point);
                        double dist2 = MaximumTest.DistanceBetween(v.Point);
                        if (dist1 < dTolerance || dist2 < dTolerance)
                        {
                            return true;
                        }



                    }

                }

                return false;

            }

            return false;

        }
        //Distance Compute Function
        //Computing distances properly is a function of tolerance

        private double ComputeDistance(object entity, IwExtent3d BoundingBox)
        {
            IwVector3d Min = BoundingBox.Min;
            IwVector3d Max = BoundingBox.Max;
            //Based on the entity we can compute the distance between the two with different constraints

            IwPolyFace f = entity as IwPolyFace;
            IwPolyEdge edge = entity as IwPolyEdge;
            IwPolyVertex v = entity as IwPolyVertex;

            if (f != null)
            {

                IwVector3d Normal = f.GetNormal();
                IwVector3d PointOnFace = f.GetPoint();

                IwVector3d minDistance = Min.ProjectPointToPlane(PointOnFace, Normal);
                IwVector3d maxDistance = Max.ProjectPointToPlane(PointOnFace, Normal);

                minDistance = minDistance - Min;
                maxDistance = maxDistance - Max;

                double FirstDist = minDistance.Length();
                double SecondDist = maxDistance.Length();


                if (FirstDist > SecondDist)
                {
                    return SecondDist;

                }
                return FirstDist;

            }
            else if (edge != null)
            {
                IwVector3d tangent = edge.EndPoint - edge.StartPoint;
                IwVector3d point = edge.StartPoint;
                Double deriveScale;

                IwGeometryUtilities.LineClosestPoint(point, tangent, Min, out deriveScale);

                IwVector3d nearestPoint = point + (tangent * deriveScale);
                IwVector3d distOfCoincidence = nearestPoint - Min;
                double distOfCoincidence1 = distOfCoincidence.Length();
                IwGeometryUtilities.LineClosestPoint(point, tangent, Max, out deriveScale);

                nearestPoint = point + (tangent * deriveScale);
                distOfCoincidence = nearestPoint - Max;
                double distOfCoincidence2 = distOfCoincidence.Length();
                if (distOfCoincidence1 > distOfCoincidence2)
                {

                    return distOfCoincidence2;
                }

                return distOfCoincidence1;

            }


            double dist = Min.DistanceBetween(v.Point);
            double dist2 = Max.DistanceBetween(v.Point);
            if (dist > dist2)
            {

                return dist2;
            }

            return dist;


        }




        //Classify if edge is within Boundary box classification


        
        private bool EdgeWithinBoundingBox(IwPolyEdge otherEdge, IwPolyBrep pBrep, Dictionary<IwPolyVertex, double> DistMap)
        {
            IwExtent3d Box = new IwExtent3d();
            otherEdge.CalculateBoundingBox(ref Box);
            Box.ExpandAbsolute(m_dTolerance);



            IwTree<IwAObject> TreeOfEntities = ((IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.TreeOfObjectInstances, pBrep)).SurfaceTree;

            IwTArray<IwAObject> EntityArray = new IwTArray<IwAObject>();

            TreeOfEntities.GetObjectsInBox(Box, EntityArray);
            if ((EntityArray.Size == 0))
            {
                return false;
            }
            return true;
            //If faces in BoundingBox, return true, else return false
        }


        
        /// <summary>
        /// Samples each edge of pBrep1 against pBrep2 and records where the distance crosses the
        /// tolerance. Every vertex distance is solved first, because the edge pass reads both end
        /// distances from verticesDistanceMap.
        /// </summary>
        public void FindPointsOfMaximalCoincidentDistance(IwPolyBrep pBrep1, IwPolyBrep pBrep2, double tolerance,
            out IwTArray<IwVector3d> pointArray, out Dictionary<IwPolyEdge, IwTArray<IwVector3d>> edgePointMap,
            out Dictionary<IwPolyVertex, double> verticesDistanceMap, out Dictionary<IwVector3d, double> pointDistMap)
        {



            //Predeterminined access to tree
            IwTree<IwAObject> TreeOfEntities = ((IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.TreeOfObjectInstances, pBrep2)).SurfaceTree;
            pointDistMap = new Dictionary<IwVector3d, double>();
            IwTArray<int> EdgePointCount = new IwTArray<int>();
            HashSet<IwPolyEdge> FoundEdges = new HashSet<IwPolyEdge>();

            //Initial Call

            edgePointMap = new Dictionary<IwPolyEdge, IwTArray<IwVector3d>>();
            pointArray = new IwTArray<IwVector3d>();




            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> VertexArray = new IwTArray<IwPolyVertex>();

            edgeArray = pBrep1.GetPolyEdges();

            IwTArray<IwPolyVertex> polyVertexArray = pBrep1.GetPolyVertices();
            verticesDistanceMap = new Dictionary<IwPolyVertex, double>();
            IwTArray<IwVector3d> rPointArray = new IwTArray<IwVector3d>();
            IwTArray<IwPolyEdge> radialEdges = new IwTArray<IwPolyEdge>();

            IwSolverOperationType SolverType = IwSolverOperationType.PointMinimumDistance;
            IwSolutionRequestedType SolutionToRequest = IwSolutionRequestedType.Near;
            double MaxDistFromStartingSolutionPoint = 1.7976931348623158e+307;

            //Solve for vertices of mesh

            foreach (IwPolyVertex vertex in polyVertexArray)
            {

                var pointOnBrep = vertex.Point;
                IwSolutionArray solutionArray = new IwSolutionArray(64);
                IwPolySolver.PolyBrepPointSolve(pBrep2, pointOnBrep, SolverType, SolutionToRequest, tolerance,
                    MaxDistFromStartingSolutionPoint, null, solutionArray);

                IwSolution firstSolution = solutionArray[0];
                double dist = firstSolution.m_vStart.m_dSolutionValue;


                // The indexer overwrites instead of throwing, so repeated vertices are harmless.
                verticesDistanceMap[vertex] = dist;
                pointDistMap[vertex.Point] = dist;
            }





            //Solve for points
            foreach (IwPolyEdge pEdge in edgeArray)
            {
                // Radial edges share the same geometry, so only one edge per radial group is
                // sampled. The others are marked as done here. This also keeps edgePointMap.Add
                // from seeing a key twice.
                if (!(FoundEdges.Contains(pEdge)))
                {
                    IwTArray<IwPolyEdge> AdjacentEdgesToEdge = new IwTArray<IwPolyEdge>();
                    pEdge.GetAllRadials(AdjacentEdgesToEdge);
                    bool added = FoundEdges.Add(pEdge);

                    foreach (IwPolyEdge currEdge in AdjacentEdgesToEdge)
                    {
                        added = FoundEdges.Add(currEdge);
                    }


                    IwTArray<double> SubsectionParameters;
                    IwTArray<double> ListOfDistances;
                    IwTArray<double> ClosestPointParams;
                    IwTArray<IwVector3d> PointsiBounds;

                    SubsectionParameters = new IwTArray<double>();
                    ListOfDistances = new IwTArray<double>();
                    ClosestPointParams = new IwTArray<double>();
                    PointsiBounds = new IwTArray<IwVector3d>();

  

                    double VertexdDistanceOne = verticesDistanceMap[pEdge.StartVertex];
                    double VertexDistanceTwo = verticesDistanceMap[pEdge.EndVertex];
                    double trueDistanceOne = VertexdDistanceOne - tolerance;
                    double trueDistanceTwo = VertexDistanceTwo - tolerance;

                    // The edge is skipped only when both ends are within the tolerance (plus
                    // 1e-12). An edge with one end beyond the tolerance may cross it.
                    if (!(trueDistanceOne < 1e-12) || !(trueDistanceTwo < 1e-12))
                    {

                        if (EdgeWithinBoundingBox(pEdge, pBrep2, verticesDistanceMap))
                        {

                            IwVector3d StartPoint = pEdge.StartPoint;
                            IwVector3d EndPoint = pEdge.EndPoint;
                            double edgeLength = pEdge.Length();
                            // Samples about one point per tolerance length. With edge length 10
                            // and tolerance 2, the count is 5 and the step is 0.2. The loop runs
                            // for i = 1, 3, 5 and gives the pairs (0.2, 0.4), (0.6, 0.8) and (1.0,
                            // 1.0). The last pair is clamped from 1.2 to 1.0.
                            double generalUndividedCount = pEdge.Length() / tolerance;


                            double generalCount = 1 / generalUndividedCount;

                            for (int iNumSubsections = 1; (iNumSubsections < (generalUndividedCount) + 1); iNumSubsections += 2)
                            {

                                //The universal width of a subsection
                                double width1 = iNumSubsections * generalCount;
                                double width2 = (iNumSubsections + 1) * generalCount;


                                //Halper variables
                                if (width1 > 1)
                                {
                                    width1 = 1;
                                }
                                if (width2 > 1)
                                {
                                    width2 = 1;
                                }
                                //The vector representing the traversal across the edge
                                IwVector3d WtoEdge = pEdge.EndPoint - pEdge.StartPoint;
                                IwVector3d SubsectionPosition1 = pEdge.StartPoint + (width1 * WtoEdge);
                                IwVector3d SubsectionPosition2 = pEdge.StartPoint + (width2 * WtoEdge);
                                IwExtent3d BoundingBox = new IwExtent3d();
                                BoundingBox.Init();
                                BoundingBox.AddPoint3d(SubsectionPosition1);
                                BoundingBox.AddPoint3d(SubsectionPosition2);
                                // The box is grown by half the tolerance around the sample span.
                                BoundingBox.ExpandAbsolute(.5 * m_dTolerance);


                                IwSolutionArray solutionArray = new IwSolutionArray(128);

                                bool coincidentsPlane = WithinBoundingBox(BoundingBox, pBrep2, TreeOfEntities);
                                {
                                    SubsectionParameters.Add(width1);
                                    SubsectionParameters.Add(width2);

                                    IwPolySolver.PolyBrepPointSolve(pBrep2, SubsectionPosition1, SolverType, SolutionToRequest, tolerance,
                                        MaxDistFromStartingSolutionPoint, null, solutionArray);

                                    IwSolution firstSolution = solutionArray[0];

                                    double dist = firstSolution.m_vStart.m_dSolutionValue;
                                    ListOfDistances.Add(dist);
                                    // Keyed by position. A repeated sample position keeps its
                                    // first distance.
                                    if (!pointDistMap.ContainsKey(SubsectionPosition1))
                                    {
                                        pointDistMap.Add(SubsectionPosition1, dist);
                                    }


                                    IwPolySolver.PolyBrepPointSolve(pBrep2, SubsectionPosition2, SolverType, SolutionToRequest, tolerance,
                                        MaxDistFromStartingSolutionPoint, null, solutionArray);

                                    IwSolution secondSolution = solutionArray[0];

                                    double dist2 = secondSolution.m_vStart.m_dSolutionValue;
                                    ListOfDistances.Add(dist2);
                                    if (!pointDistMap.ContainsKey(SubsectionPosition2))
                                    {
                                        pointDistMap.Add(SubsectionPosition2, dist2);
                                    }
                                }


                            }



                            // The end distances are added at parameters 0 and 1, so a crossing in
                            // the first or last span is also found.
                            if (ListOfDistances.Size >= 1)
                            {
                                //Insert the start value at the beginning and the end value at the end
                                SubsectionParameters.InsertAt(0, 0);
                                SubsectionParameters.Add(1);
                                ListOfDistances.InsertAt(0, verticesDistanceMap[pEdge.StartVertex]);
                                ListOfDistances.Add(verticesDistanceMap[pEdge.EndVertex]);

                                //Loop through length of subsections
                                for (int i = 1; i < ListOfDistances.Size; ++i)
                                {
                                    var dist1 = ListOfDistances[i - 1];
                                    var dist2 = ListOfDistances[i];

                                    var bIsPriorInTol = dist1 < tolerance;
                                    var bIsPostInTol = dist2 < tolerance;

                                    // A crossing is where one neighbour is below the tolerance and
                                    // the other is not.
                                    if (bIsPriorInTol != bIsPostInTol)
                                    {
                                        IwVector3d MaxTestPoint = new IwVector3d();
                                        //Alter based on the current distance
                                        double FractionalDist = (tolerance - dist1) / (dist2 - dist1);
                                        double ClosestPoint = SubsectionParameters[i - 1] + (FractionalDist * (SubsectionParameters[i] - SubsectionParameters[i - 1]));
                                        pEdge.EvaluatePoint(ClosestPoint, ref MaxTestPoint);
                                        pointArray.Add(MaxTestPoint);
                                        PointsiBounds.Add(MaxTestPoint);
                                        ClosestPointParams.Add(ClosestPoint);
                                    }




                                }
                            }
                            
                            if (PointsiBounds.Size > 0)
                            {
                                var iBoundsSize = PointsiBounds.Size;
                                // Stored from the highest parameter to the lowest, the order
                                // SplitEdge uses on the same key edge.
                                PointsiBounds.ReverseArray(0, PointsiBounds.Size);
                                edgePointMap.Add(pEdge, PointsiBounds);
                                
                            }

                        }
                    }
                }
            }
        }
    }
}
