/*
 * Finds defects in a polygon mesh held as an IwPolyBrep and repairs some of them in place. The
 * constructor stores the mesh and a flag set of checks. ExecuteMeshChecker runs the selected
 * checks, fills the result lists and raises the counters, which callers then read through the
 * getters and public fields. The repair methods move vertices to a shared point, call
 * GlueVertices, delete faces, or rebuild faces around lamina loops. GlueSkinnyFaces works only on
 * the faces that an earlier FindSkinnyTriangles call collected, and m_laminaEdges is shared by the
 * checker and FixStarShapedLoop, which empties it as it works.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{
    public class IwTriangularMeshProblemFinder
    {
        /// <summary>
        /// Filled by ExecuteMeshChecker and again by FixStarShapedLoop; FixStarShapedLoop removes
        /// each edge as it handles it, so the list is empty when its first loop finishes.
        /// </summary>
        readonly IwTArray<IwPolyEdge> m_laminaEdges = new IwTArray<IwPolyEdge>();
        readonly IwTArray<IwPolyFace> m_degenerateFaces = new IwTArray<IwPolyFace>();
        /// <summary>
        /// Holds one edge for each pair of overlapping faces, namely the edge the two faces share.
        /// </summary>
        readonly IwTArray<IwPolyEdge> m_edgeWithOverlappingFaces = new IwTArray<IwPolyEdge>();
        /// <summary>
        /// Not readonly because ExecuteMeshChecker swaps in the array that FindZeroLengthEdges
        /// returns, so a reference from GetDegenerateEdges taken before a check goes stale.
        /// </summary>
        IwTArray<IwPolyEdge> m_zeroLengthEdges = new IwTArray<IwPolyEdge>();
        readonly IwTArray<IwPolyFace> m_nonTriangularFaces = new IwTArray<IwPolyFace>();
        /// <summary>
        /// Filled by FindSkinnyTriangles and read by GlueSkinnyFaces, so FindSkinnyTriangles must
        /// run first or the glue pass does nothing.
        /// </summary>
        readonly private IwTArray<IwPolyFace> m_skinnyTriangles = new IwTArray<IwPolyFace>();
        readonly private IwTArray<IwPolyFace> m_selfintersectingFaces = new IwTArray<IwPolyFace>();
        readonly private IwTArray<IwLineSegClass> m_lineSegs = new IwTArray<IwLineSegClass>();
        /// <summary>
        /// Left null by the parameterless constructor, and every check and repair dereferences it
        /// without a test, so that constructor gives an object whose methods fail until a mesh is
        /// supplied.
        /// </summary>
        private IwPolyBrep m_brep;
        /// <summary>
        /// Reset to zero at the start of each ExecuteMeshChecker run, unlike the per-kind counters
        /// below, which add up across runs.
        /// </summary>
        public int numBadTopology;
        public int numLamins;
        public int numDegenFaces;
        public int numEdgesWithOverlappingFaces;
        public int numDegenEdges;
        public int numSelfIntersectingFaces;
        /// <summary>
        /// Bit flags; each check in ExecuteMeshChecker runs only when its bit is set, so several
        /// checks can be chosen together.
        /// </summary>
        private TopologyToCheck m_topoToChcek;

        public IwTriangularMeshProblemFinder()
        { }

        public IwTriangularMeshProblemFinder(IwPolyBrep brep, TopologyToCheck topologyToCheck)
        {
            m_brep = brep;
            m_topoToChcek = topologyToCheck;
            numBadTopology = 0;
        }

        public IwTArray<IwPolyEdge> GetLaminaEdges()
        {
            return m_laminaEdges;
        }
        public IwTArray<IwPolyEdge> GetDegenerateEdges()
        {
            return m_zeroLengthEdges;
        }
        public IwTArray<IwPolyFace> GetDegenerateFaces()
        {
            return m_degenerateFaces;
        }
        public IwTArray<IwPolyFace> GetSelfintersectingFaces()
        {
            return m_selfintersectingFaces;
        }
        public IwTArray<IwLineSegClass> GetLineSegs()
        {
            return m_lineSegs;
        }
        public IwTArray<IwPolyEdge> GetEdgesWithOverlappingFaces()
        {
            return m_edgeWithOverlappingFaces;
        }

        /// <summary>
        /// Clears the four result lists and the total, but leaves the per-kind counters, the skinny
        /// triangle list and the self-intersecting face list as they are.
        /// </summary>
        public void ResetFields()
        {
            numBadTopology = 0;
            m_laminaEdges.Clear();
            m_degenerateFaces.Clear();
            m_edgeWithOverlappingFaces.Clear();
            m_zeroLengthEdges.Clear();
            m_nonTriangularFaces.Clear();
        }

        /// <summary>
        /// Function to check the tolerance of the given polybrep.
        /// </summary>
        /// <param name="tol">User needs to input the tolerance.</param>
        internal void CheckTolerance(double tol)
        {
            // The same strict test is used for faces, then edges, then vertices: a tolerance above
            // tol counts as an issue, and one equal to tol passes. For example, with tol 0.01 a
            // face at 0.01 passes and an edge at 0.011 is an issue.
            double PassedentCount = 0;
            double NumOfIssues = 0;
            IwTArray<IwPolyFace> PolyFace = [];//Tolerance Check
            IwTArray<IwPolyVertex> Vertices = [];
            IwTArray<IwPolyEdge> Edges = [];
            m_brep.GetPolyFaces(PolyFace);
            m_brep.GetPolyVertices(Vertices);
            m_brep.GetPolyEdges(Edges);
            foreach (var Faces in PolyFace)
            {
                if (Faces.Tolerance > tol)
                {
                    NumOfIssues++;
                }
                else
                    PassedentCount++;
            }
            foreach (var e in Edges)
            {
                if (e.Tolerance > tol)
                {
                    NumOfIssues++;
                }
                else
                    PassedentCount++;
            }
            foreach (var vert in Vertices)
            {
                if (vert.Tolerance > tol)
                {
                    NumOfIssues++;
                }
                else
                    PassedentCount++;
            }
        }

        /// <summary>
        /// Function to check the given brep for the below set of faults:
        /// 1. Lamina Edges
        /// 2. Zero Length Edges
        /// 3. Edges with overlapping faces
        /// 4. Degenerate faces
        /// </summary>
        public void ExecuteMeshChecker()
        {
            // Only the total starts again at zero here; numLamins, numDegenEdges,
            // numEdgesWithOverlappingFaces and numDegenFaces keep the counts from earlier runs.
            numBadTopology = 0;
            if ((m_topoToChcek & TopologyToCheck.LaminaEdges) != 0)
            {
                m_brep.GetLaminaEdges(m_laminaEdges);
                numBadTopology += m_laminaEdges.Size;
                numLamins += m_laminaEdges.Size;
            }

            if ((m_topoToChcek & TopologyToCheck.ZeroLengthEdges) != 0)
            {
                // Replaces the list object rather than filling it, so the edges of an earlier run
                // are not kept here.
                m_zeroLengthEdges = m_brep.FindZeroLengthEdges();
                numBadTopology += m_zeroLengthEdges.Size;
                numDegenEdges += m_zeroLengthEdges.Size;
            }

            if ((m_topoToChcek & TopologyToCheck.OverlappingFaces) != 0)
            {
                IwTArray<IwPolyFace> facesWithOverlappingFace = [];
                // The faces come back in pairs, each face beside the face it overlaps, so the loop
                // below steps by two and treats entries i and i+1 as one pair.
                facesWithOverlappingFace = DoesMeshHaveOverlappingFaces();
                for (int i = 0; i < facesWithOverlappingFace.Size; i += 2)
                {
                    IwTArray<IwPolyEdge> polyEdge1 = [], polyEdge2 = [];
                    facesWithOverlappingFace[i].GetPolyEdges(polyEdge1);
                    facesWithOverlappingFace[i + 1].GetPolyEdges(polyEdge2);
                    IwTArray<IwPolyEdge> CommonEdges = [];
                    // Two overlapping faces are expected to share exactly one edge; any other
                    // count trips the assertion, and that edge is what gets recorded.
                    polyEdge1.FindCommonElements(polyEdge2, CommonEdges);
                    if (CommonEdges.Size != 1)
                    {
                        IwAssert.Fails();
                    }
                    m_edgeWithOverlappingFaces.Add(CommonEdges[0]);
                    numBadTopology++;
                    numEdgesWithOverlappingFaces++;
                }
            }

            if ((m_topoToChcek & TopologyToCheck.DegenerateFaces) != 0)
            {
                IwTArray<IwPolyFace> temp = [];
                m_brep.GetPolyFaces(temp);
                foreach (var polyFace in temp)
                {
                    // A face that passes IsDegenerate(false) is listed but does not raise either
                    // counter; only faces caught by the second test are counted.
                    if (polyFace.IsDegenerate(false))
                    {
                        m_degenerateFaces.Add(polyFace);
                    }
                    else if (polyFace.IsDegenerateWithGoodEdgeLength())
                    {
                        m_degenerateFaces.Add(polyFace);
                        numBadTopology++;
                        numDegenFaces++;
                    }
                    else continue;
                }
            }
        }

        //<summary>
        /// Function to fix a star shaped lamina loop by folding it correctly. For this function to work correctly a star shaped lamina
        /// loop will need to be resized first.
        /// </summary>
        internal void FixStarShapedLoop()
        {
            #region First, create faces for lamina loop

            // Each pass of the while loop takes one lamina loop out of these edges. A two-edge
            // loop whose edges join the same two vertices in opposite directions is a slit and is
            // glued straight away. Any other loop is wrapped in an IwPolyLaminaLoopArray for the
            // star-shape step.
            m_brep.GetLaminaEdges(m_laminaEdges);
            IwTArray<IwPolyLaminaLoopArray> laminaLoopArray = [];
            IwTArray<IwPolyEdge> holdEdge, onlyOneEdge;
            IwTArray<IwPolyFace> degenerate;
            while (m_laminaEdges.Size > 0)
            {
                IwTArray<IwPolyEdge> laminaEdgeLoop = [];
                IwPolyBrep.FindLaminaLoop(m_laminaEdges, null, laminaEdgeLoop, false);
                if (laminaEdgeLoop.Size == 2 && laminaEdgeLoop[0].StartVertex == laminaEdgeLoop[1].EndVertex &&
                    laminaEdgeLoop[0].EndVertex == laminaEdgeLoop[1].StartVertex)
                {
                    m_brep.GlueSimple(laminaEdgeLoop[0], laminaEdgeLoop[1]);
                    foreach (var ed in laminaEdgeLoop)
                    {
                        // The loop's edges must be removed from the list, or FindLaminaLoop would
                        // find the same loop again and the while loop would never end.
                        m_laminaEdges.RemoveElement(ed);
                    }
                    continue;
                }
                IwPolyLaminaLoopArray loopArray = new IwPolyLaminaLoopArray(m_brep, laminaEdgeLoop);
                foreach (var ed in laminaEdgeLoop)
                {
                    m_laminaEdges.RemoveElement(ed);
                }
                laminaLoopArray.Add(loopArray);
            }

            foreach (var lerlArray in laminaLoopArray)
            {
                // IsStarShaped sets loopType, so it has to run before the flag is tested on the
                // next line.
                lerlArray.IsStarShaped();
                if ((lerlArray.loopType & TypeOfLoop.StarShaped) != 0)
                    lerlArray.FixStarShapedLaminaLoops();
            }
            #endregion

            #region Fix any functions left over.
            m_brep.GetLaminaEdges(m_laminaEdges);
            holdEdge = new IwTArray<IwPolyEdge>();
            m_brep.GetPolyEdges(holdEdge);
            onlyOneEdge = new IwTArray<IwPolyEdge>();
            foreach (var ed in holdEdge)
            {
                onlyOneEdge.Clear();
                ed.StartVertex.FindPolyEdgesBetween(ed.EndVertex, onlyOneEdge);
                // Four edges between the same two vertices mark a spot where the star fix left
                // extra edges; a face is built from the two end points and its edges are glued.
                if (onlyOneEdge.Size == 4)
                {
                    IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
                    IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
                    verts.Add(ed.StartVertex);
                    verts.Add(ed.EndVertex);
                    points.Add(ed.StartPoint);
                    points.Add(ed.EndPoint);
                    IwPolyFace newFace = new IwPolyFace();
                    IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                    m_brep.CreateFaceAndGlueEdges(points, verts, out polyEdges);
                }
            }

            //throw out degenerated or duplicated faceEdges
            degenerate = new IwTArray<IwPolyFace>();
            // Faces that fail IsDegenerate(true) are deleted before the vertices are merged, so
            // GlueCoincidentVertices does not work on collapsed faces.
            m_brep.GetPolyFaces(degenerate);
            foreach (var face in degenerate)
            {
                if (face.IsDegenerate(true))
                    m_brep.DeletePolyFace(face, false);
            }

            GlueCoincidentVertices();
            #endregion
        }
        internal void FindSkinnyTriangles()
        {
            int numSkintTriangles = 0;
            IwTArray<IwPolyFace> temp = new IwTArray<IwPolyFace>();
            m_brep.GetPolyFaces(temp);
            foreach (var polyFace in temp)
            {
                IwTArray<IwPolyVertex> findFaceVertices = new IwTArray<IwPolyVertex>();
                polyFace.GetPolyVertices(findFaceVertices); //Doesn't do anything

                IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
                polyFace.GetPolyEdges(faceEdges);

                // The test only makes sense for triangles; any other edge count trips the
                // assertion.
                if (faceEdges.Size != 3)
                {
                    IwAssert.Fails();
                }
                double len1 = faceEdges[0].Length();
                double len2 = faceEdges[1].Length();
                double len3 = faceEdges[2].Length();
                // Both values start at zero, so when no edge is strictly the longest, for example
                // lengths 5, 5 and 1, no branch runs and 0 < 0 leaves the face unflagged.
                var longLen = 0.0; var shortLen = 0.0;
                if (len1 > len2 && len1 > len3) // edge 0 is the longest
                {
                    var edge1 = faceEdges[1];
                    var edge2 = faceEdges[2];
                    if (len2 < len3)
                    {
                        shortLen = len2;
                        longLen = len3;
                    }
                    else
                    {
                        shortLen = len3;
                        longLen = len2;
                    }
                }
                else if (len2 > len1 && len2 > len3) // edge 1 is the longest
                {
                    var edge1 = faceEdges[0];
                    var edge2 = faceEdges[2];
                    if (len1 < len3)
                    {
                        shortLen = len1;
                        longLen = len3;
                    }
                    else
                    {
                        shortLen = len3;
                        longLen = len1;
                    }
                }
                else if (len3 > len1 && len3 > len2) // edge 2 is the longest
                {
                    var edge1 = faceEdges[0];
                    var edge2 = faceEdges[1];
                    if (len1 < len2)
                    {
                        shortLen = len1;
                        longLen = len2;
                    }
                    else
                    {
                        shortLen = len2;
                        longLen = len1;
                    }
                }
                // shortLen and longLen are the two edges other than the longest one. For lengths
                // 10, 0.4 and 9.8, edge 0 is the longest, so shortLen is 0.4 and longLen is 9.8.
                // Since 0.4 is below 0.05 × 9.8 = 0.49, the face is flagged and drawn in red.
                if (shortLen < 0.05 * longLen)
                {
                    numSkintTriangles++;
                    m_skinnyTriangles.Add(polyFace);
                    Gfx.Red();
                    polyFace.Draw();
                }
            }
        }
        internal void GlueSkinnyFaces()
        {
            // Collects the faces this pass has already deleted, so a later skinny triangle that
            // was one of them is skipped instead of being used again.
            HashSet<IwPolyFace> deletedFaceHolder = new HashSet<IwPolyFace>();
            foreach (var face in m_skinnyTriangles)
            {
                if (!deletedFaceHolder.Contains(face))
                {
                    IwTArray<IwPolyEdge> polyEdgeTemp = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyVertex> polyVertTemp = new IwTArray<IwPolyVertex>();
                    face.GetPolyEdges(polyEdgeTemp);
                    face.GetPolyVertices(polyVertTemp);
                    var twoShortestEdge = FindTwoShortestEdges(face, out var shorterEdge, out var longerEdge);
                    // The same 5 percent ratio as FindSkinnyTriangles, worked out again because
                    // earlier glues in this loop may have moved vertices.
                    if (shorterEdge.Length() < 0.05 * longerEdge.Length())
                    {
                        // A non-null result means the shorter edge is about zero length (under
                        // 1e-12), so deleting the face is enough and nothing needs collapsing.
                        if (twoShortestEdge != null)
                        {
                            m_brep.DeletePolyFace(twoShortestEdge, false);
                        }
                        else
                        {
                            // Collapses the short edge: both ends go to its midpoint, so ends at
                            // (0,0,0) and (0.2,0,0) both become (0.1,0,0). The two faces on either
                            // side of the edge are then deleted and the two vertices glued into
                            // one.
                            IwVector3d midPoint = (shorterEdge.StartPoint + shorterEdge.EndPoint) / 2;
                            Gfx.Cyan();
                            face.Draw();
                            Gfx.Show();
                            shorterEdge.StartVertex.Point = midPoint;
                            shorterEdge.EndVertex.Point = midPoint;
                            shorterEdge.IsLamina();
                            var startPo = shorterEdge.StartVertex;
                            var endPo = shorterEdge.EndVertex;
                            // Radial is read for the face on the other side of the edge; both
                            // faces are taken before any deletion changes the topology.
                            var radEdge = shorterEdge.Radial;
                            var faceTriangle1 = shorterEdge.PolyFace;
                            var faceTriangle2 = radEdge.PolyFace;
                            deletedFaceHolder.Add(faceTriangle1);
                            deletedFaceHolder.Add(faceTriangle2);
                            m_brep.DeletePolyFace(faceTriangle1, false);
                            m_brep.DeletePolyFace(faceTriangle2, false);
                            IwTArray<IwPolyEdge> toIgnore = new IwTArray<IwPolyEdge>();
                            IwTArray<IwPolyFace> toClear = new IwTArray<IwPolyFace>();
                            m_brep.GlueVertices(startPo, endPo, toIgnore, toClear);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the face itself when its shorter non-longest edge is under 1e-12 long, and null
        /// otherwise, and always passes out the two edges other than the longest. The &gt;= tests
        /// settle ties by picking the first longest edge, so lengths 3, 3, 1 make edge 0 the
        /// longest, with edge 2 shorter and edge 1 longer.
        /// </summary>
        internal IwPolyFace? FindTwoShortestEdges(IwPolyFace face, out IwPolyEdge shorterEdge,
            out IwPolyEdge longerEdge)
        {
            IwPolyFace? returnFace = null;
            // The null-forgiving value is always replaced, because the three >= branches between
            // them cover every order of lengths.
            shorterEdge = null!;
            longerEdge = null!;
            IwTArray<IwPolyEdge> polyEdgeTemp = new IwTArray<IwPolyEdge>();
            face.GetPolyEdges(polyEdgeTemp);
            var distance1 = polyEdgeTemp[0].Length();
            var distance2 = polyEdgeTemp[1].Length();
            var distance3 = polyEdgeTemp[2].Length();
            IwPolyEdge holdEdge1, holdEdge2;
            var holdShorter = 0.0;
            if (distance1 >= distance2 && distance1 >= distance3)
            {
                holdEdge1 = polyEdgeTemp[1];
                holdEdge2 = polyEdgeTemp[2];
                if (distance2 < distance3)
                {
                    shorterEdge = holdEdge1;
                    longerEdge = holdEdge2;
                    holdShorter = distance2;
                }
                else
                {
                    shorterEdge = holdEdge2;
                    longerEdge = holdEdge1;
                    holdShorter = distance3;
                }
            }
            else if (distance2 >= distance1 && distance2 >= distance3)
            {
                holdEdge1 = polyEdgeTemp[0];
                holdEdge2 = polyEdgeTemp[2];
                if (distance1 < distance3)
                {
                    shorterEdge = holdEdge1;
                    longerEdge = holdEdge2;
                    holdShorter = distance1;
                }
                else
                {
                    shorterEdge = holdEdge2;
                    longerEdge = holdEdge1;
                    holdShorter = distance3;
                }
            }
            else if (distance3 >= distance1 && distance3 >= distance2)
            {
                holdEdge1 = polyEdgeTemp[0];
                holdEdge2 = polyEdgeTemp[1];
                if (distance1 < distance2)
                {
                    shorterEdge = holdEdge1;
                    longerEdge = holdEdge2;
                    holdShorter = distance1;
                }
                else
                {
                    shorterEdge = holdEdge2;
                    longerEdge = holdEdge1;
                    holdShorter = distance2;
                }
            }
            if (holdShorter < 0.000000000001)
            {
                returnFace = face;
            }
            return returnFace;
        }

        //<summary>
        /// This function is used when the manifolding process can not be completed otherwise.
        /// It groups together vertices that are close to each other along lamina edges.
        /// </summary>
        internal void GlueSkinnyHoles(bool onlyLamina)
        {
            // Loops over ordered pairs of vertices, so each unordered pair is visited twice; with
            // onlyLamina the candidates shrink to the vertices of the lamina loops.
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            m_brep.GetPolyFaces(faces);
            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
            m_brep.GetPolyVertices(verts);
            if (onlyLamina)
            {
                IwTArray<IwPolyEdge> laminaEdges1 = new IwTArray<IwPolyEdge>();
                m_brep.GetLaminaEdges(laminaEdges1);
                IwPolyLaminaLoopArray lal = new IwPolyLaminaLoopArray(m_brep, laminaEdges1);
                verts = lal.GetPolyVertices();
            }
            foreach (var v in verts)
            {
                foreach (var v2 in verts)
                {
                    bool skip = false;
                    bool v1v2 = false;
                    bool v2v1 = false;
                    if (v != v2)
                    {
                        IwTArray<IwPolyVertex> v1_adjacent = new IwTArray<IwPolyVertex>();
                        IwTArray<IwPolyVertex> v2_adjacent = new IwTArray<IwPolyVertex>();
                        IwTArray<IwPolyVertex> commonAdj = new IwTArray<IwPolyVertex>();
                        v1_adjacent = GetAdjacentVertices(v);
                        v2_adjacent = GetAdjacentVertices(v2);
                        // A neighbour joined by more than one edge shows up once per edge in
                        // GetAdjacentVertices, so the common list is thinned of duplicates next.
                        v1_adjacent.FindCommonElements(v2_adjacent, commonAdj);
                        IwTArray<IwPolyVertex> duplicates = new IwTArray<IwPolyVertex>();
                        foreach (var nodup in commonAdj.FindDuplicates()) { commonAdj.RemoveElement(nodup); }

                        // Iterates over a copy because shared vertices are removed from commonAdj
                        // inside the loop.
                        foreach (var shared in new IwTArray<IwPolyVertex>(commonAdj))
                        {
                            IwTArray<IwPolyEdge> v1ToCommonV = new IwTArray<IwPolyEdge>();
                            v.FindPolyEdgesBetween(shared, v1ToCommonV);
                            foreach (var cf in v1ToCommonV)
                            {
                                // A common neighbour counts only if the edges from v to it are
                                // lamina; a non-lamina edge drops it from commonAdj and clears the
                                // flag.
                                if (!cf.IsLamina())
                                {
                                    v1v2 = false;
                                    commonAdj.RemoveElement(shared);
                                    continue;
                                }
                                else
                                {
                                    v1v2 = true;
                                }
                            }
                            v2.FindPolyEdgesBetween(shared, v1ToCommonV);
                            foreach (var cf in v1ToCommonV)
                            {
                                if (!cf.IsLamina())
                                {
                                    v2v1 = false;
                                    commonAdj.RemoveElement(shared);
                                    continue;
                                }
                                else
                                {
                                    v2v1 = true;
                                }
                            }
                            // The pair is skipped when one side's edges to the neighbour are
                            // lamina and the other's are not, or when neither side's are.
                            if (v1v2 != v2v1 || v1v2 == false && v2v1 == false) { skip = true; }
                            if (commonAdj.Size == 0) { break; }
                        }
                        if (!skip)
                        {
                            #region Remove start and end
                            // v and v2 can be each other's neighbours and so appear in the common
                            // list; they are taken out so that commonAdj[0] is a third vertex.
                            if (commonAdj.DoesContainElement(v))
                            {
                                commonAdj.RemoveElement(v);
                            }
                            if (commonAdj.DoesContainElement(v2))
                            {
                                commonAdj.RemoveElement(v2);
                            }
                            #endregion
                            if (commonAdj.Size != 0)
                            {
                                #region Calculate
                                IwTArray<IwPolyEdge> v1ToCommonEdges = new IwTArray<IwPolyEdge>();
                                IwTArray<IwPolyEdge> v2ToCommonEdges = new IwTArray<IwPolyEdge>();
                                IwTArray<IwPolyEdge> holdCommonEdges = new IwTArray<IwPolyEdge>();
                                v.FindPolyEdgesBetween(commonAdj[0], holdCommonEdges);
                                v1ToCommonEdges.Append(holdCommonEdges);
                                // FindPolyEdgesBetween resets holdCommonEdges, so the second
                                // Append carries only the edges from v2.
                                v2.FindPolyEdgesBetween(commonAdj[0], holdCommonEdges);
                                v2ToCommonEdges.Append(holdCommonEdges);
                                var len1 = v1ToCommonEdges[0].Length();
                                var len2 = v2ToCommonEdges[0].Length();
                                // The smaller of the two edge lengths to the first common
                                // neighbour sets the scale.
                                var condensedNum = len1 < len2 ? len1 : len2;
                                #endregion
                                // Glues when the gap is at most 10 percent of that scale; the
                                // negated greater-than also accepts exact equality. With edges of
                                // 2 and 3 the limit is 0.2, so vertices 0.15 apart are moved to
                                // their midpoint and glued.
                                if (!(v.Point.DistanceBetween(v2.Point) > (condensedNum * 0.1)))
                                {
                                    IwVector3d midPoint = (v.Point + v2.Point) / 2;
                                    Gfx.Cyan();
                                    v.Draw();
                                    v2.Draw();
                                    v.Point = midPoint;
                                    v2.Point = midPoint;
                                    IwTArray<IwPolyEdge> union = new IwTArray<IwPolyEdge>();
                                    IwTArray<IwPolyFace> facesToClear = new IwTArray<IwPolyFace>();
                                    m_brep.GlueVertices(v, v2, union, facesToClear);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Get vertices connected to the given vertex
        public IwTArray<IwPolyVertex> GetAdjacentVertices(IwPolyVertex v)
        {
            // Lists the far end of each edge at v; a neighbour reached through several edges
            // appears once for each.
            IwTArray<IwPolyVertex> adjacentVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            v.GetPolyEdges(edges);
            foreach (var edge in edges)
            {
                // Both ends are tested, not just the one that differs from the start, so the
                // direction of each edge does not matter.
                if (edge.StartVertex != v)
                {
                    adjacentVertices.Add(edge.StartVertex);
                }
                if (edge.EndVertex != v)
                {
                    adjacentVertices.Add(edge.EndVertex);
                }
            }
            return adjacentVertices;
        }

        /// <summary>
        /// Function to locate coincident vertices and remove any issues around them.
        /// </summary>
        public void GlueCoincidentVertices()
        {
            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
            m_brep.GetPolyVertices(verts);
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>(); //get resized verts from lamina edges and modify the verts list.
            m_brep.GetLaminaEdges(laminaEdges);
            IwPolyLaminaLoopArray lal = new IwPolyLaminaLoopArray(m_brep, laminaEdges);
            // The candidate list is replaced by the vertices of the lamina loops, so only vertices
            // on open boundaries are compared.
            verts = lal.GetPolyVertices();

            // Holds each vertex that has been glued away, so that it is not compared or glued
            // again in later pairs.
            HashSet<IwPolyVertex> holdEdge = new HashSet<IwPolyVertex>();
            //Find two verts that are very close to each other, might need to be optimized
            foreach (var v in verts)
            {
                foreach (var v2 in verts)
                {
                    if (v != v2 && !holdEdge.Contains(v) && !holdEdge.Contains(v2))
                    {
                        var distanceBetween = v.Point - v2.Point;
                        var length = distanceBetween.Length();
                        var tol = m_brep.Tolerance;


                        // The threshold is 100 times the brep tolerance; with a tolerance of 1e-6,
                        // vertices closer than 1e-4 are merged.
                        var altTol = tol * 100;
                        if (v.Point.DistanceBetween(v2.Point) < altTol) //the brep tolerance alone is too small for this
                        {
                            // v2 is moved onto v before the glue, so the merged vertex stays at
                            // v's position.
                            v2.Point = v.Point;
                            IwTArray<IwPolyEdge> edgeHolder = new IwTArray<IwPolyEdge>();
                            IwTArray<IwPolyFace> faceHolder = new IwTArray<IwPolyFace>();
                            m_brep.GlueVertices(v, v2, edgeHolder, faceHolder);
                            holdEdge.Add(v2);
                        }
                    }
                }
            }
        }

        internal bool ThereAreTooManyEdges()
        {
            var isValidMesh = false;
            IwTArray<IwPolyEdge> lEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> bachelor = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> tempFaces = new IwTArray<IwPolyFace>();
            m_brep.GetPolyEdges(lEdges);
            foreach (var edge in lEdges)
            {
                bachelor.Clear();
                // More than two edges between the same two vertices means more than two faces meet
                // along that span; such edges are reported and drawn in cyan.
                edge.StartVertex.FindPolyEdgesBetween(edge.EndVertex, bachelor);
                if (bachelor.Size > 2)
                {
                    Console.WriteLine("22");
                    Gfx.Cyan();
                    edge.Draw();
                }
            }
            // isValidMesh is never set after it is declared, so the method returns false in every
            // case and its only effect is the output.
            return isValidMesh;
        }
        public void UpdateTopologyToCheck(TopologyToCheck nTopologyToCheck)
        {
            m_topoToChcek = nTopologyToCheck;
        }
        internal IwTArray<IwPolyFace> DoesMeshHaveOverlappingFaces()
        {
            IwTArray<IwPolyFace> badFaces = new IwTArray<IwPolyFace>();
            IwTArray<SubDCageProblem> cageProb;
            IwTArray<IwTArray<IwPolyFace>> overlappingFacesArray = new IwTArray<IwTArray<IwPolyFace>>();
            // The SubD validity check gives back a list of problem kinds and a parallel list of
            // face groups; the face group at index i belongs to problem i.
            IwQuadMeshToNurbs.IsValidSubDForConversion(m_brep, out cageProb, out overlappingFacesArray);
            if (overlappingFacesArray != null)
            {
                for (int i = 0; i < cageProb.Size; i++)
                {
                    // Only the first group marked OverlappingFaces is copied; the break stops the
                    // search there.
                    if (cageProb[i] == SubDCageProblem.OverlappingFaces)
                    {
                        for (int j = 0; j < overlappingFacesArray[i].Size; j++)
                        {
                            badFaces.Add(overlappingFacesArray[i][j]);
                        }
                        break;
                    }
                }
            }
            return badFaces;
        }
    }

}
