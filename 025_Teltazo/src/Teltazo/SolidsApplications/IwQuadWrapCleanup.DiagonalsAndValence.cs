/*
 * Runs cleanup passes on a polygon brep of mostly quads, each a static method that edits the
 * IwPolyBrep in place. The passes change triangles, pentagons, bent quads and edges between
 * valence-5 and valence-3 vertices, and some of them move vertices toward their neighbours.
 * Topology changes go through the brep's own operators: MakeManifoldEdge, MakeVertexSplitPolyEdge,
 * RemoveSmoothQuadWrapEdge and RemoveEdgeBetweenCoplanarFaces. FlipTriangleDiagonals and
 * SplitValenceMismatchEdges gather their candidates first and edit afterwards, while
 * AddDiagonalsAtBentQuads splits faces as it walks them. Vertex valence comes from ComputeValence
 * or from the count of a vertex's starting edges. SplitValenceMismatchEdges calls
 * MoveVertexToEdgeAverage after each edge it removes, and nothing shown here fixes an order
 * between the passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace Teltazo.SolidsApplications
{
    public partial class IwQuadWrapCleanup
    {

        /// <summary>
        /// Works in two phases. A scan over the triangles picks at most one candidate edge per
        /// triangle, and the candidates are removed only after the scan, so removals cannot change
        /// what the scan sees. A triangle gives no candidate when no edge passes the valence and
        /// neighbour tests, or when its faces touch a lamina edge or a lamina vertex.
        /// </summary>
        internal static void FlipTriangleDiagonals(IwPolyBrep polyBrep, IwMesh mesh, double angleTolDegrees)
        {
            var polyfaces = polyBrep.GetPolyFaces();

            IwTArray<IwPolyEdge> earWrapEdges = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyEdge> prongEdges = new IwTArray<IwPolyEdge>();

            IwPolyFace polyface;

            foreach (var pf in polyfaces)
            {
                polyface = pf;

                if (polyface.GetNumberOfPolyEdges() == 3)
                {
                    polyface.GetPolyEdges(prongEdges);

                    IwPolyEdge earWrapEdge = null; // The edge to remove to fix the wrap.
                    // Starts above any real angle, so the first match found by the second test
                    // below always wins its angle comparison.
                    double earWrapAngleTol = 1.7976931348623158e+307;

                    // Consider each manifold edge of the prong as a possible ear wrap.
                    foreach (var pe in prongEdges)
                    {
                        if (pe.IsManifold())
                        {
                            double subdCreaseAngle;

                            // Crease edges are never candidates; subdCreaseAngle is only the out
                            // value of the test.
                            if (!pe.IsSubDCrease(out subdCreaseAngle))
                            {
                                // lastEarEdge and aboveNextEarEdge are the triangle's other two
                                // edges; all three edges must be manifold before any Radial is
                                // followed below.
                                var lastEarEdge = pe.CWPolyEdge;
                                if (lastEarEdge.IsManifold())
                                {
                                    var aboveNextEarEdge = pe.CCWPolyEdge;
                                    if (aboveNextEarEdge.IsManifold())
                                    {
                                        // Determine if this manifold edge cuts a quad in an ear wrap. It does if one end of the edge has a valence
                                        // above 4, the other ends have a valence of at most 4 and the neighbouring faces are quads.
                                        if (pe.StartVertex.ComputeValence() > 4)
                                        {
                                            if (pe.EndVertex.ComputeValence() <= 4)
                                            {
                                                if (lastEarEdge.StartVertex.ComputeValence() <= 4)
                                                {
                                                    if (pe.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                                                    {
                                                        continue;
                                                    }

                                                    // The quad on the far side is reached through the
                                                    // radial face of pe and that face's CCW edge, and it
                                                    // must also be a quad.
                                                    var oppEarEdge = pe.Radial.CCWPolyEdge;
                                                    if (!oppEarEdge.IsManifold() || (oppEarEdge.Radial.PolyFace.GetNumberOfPolyEdges() != 4))
                                                    {
                                                        continue;
                                                    }

                                                    // pe's own radial face angle becomes the score that
                                                    // a later second-test match has to beat.
                                                    earWrapAngleTol = pe.CalculateFaceDifferenceRadialAngleInDegrees();
                                                    earWrapEdge = pe;
                                                }
                                            }
                                        }

                                        // Second test, the mirror case with the high valence at
                                        // pe's end. The score comes from lastEarEdge rather than
                                        // pe, and only a smaller score replaces the candidate.
                                        // Example: a first-test match scored 30 degrees is
                                        // replaced by a second-test match scoring 20, but not by
                                        // one scoring 35.
                                        if (pe.EndVertex.ComputeValence() > 4)
                                        {
                                            if (pe.StartVertex.ComputeValence() <= 4)
                                            {
                                                if (aboveNextEarEdge.EndVertex.ComputeValence() <= 4)
                                                {
                                                    if (pe.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                                                    {
                                                        // The far quad for this case is reached through
                                                        // lastEarEdge's radial face and that face's CW edge.
                                                        var oppLastEarEdge = lastEarEdge.Radial.CWPolyEdge;
                                                        if (oppLastEarEdge.IsManifold())
                                                        {
                                                            if (oppLastEarEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                                                            {
                                                                double faceTol = lastEarEdge.CalculateFaceDifferenceRadialAngleInDegrees();
                                                                if (faceTol < earWrapAngleTol)
                                                                {
                                                                    earWrapAngleTol = faceTol;
                                                                    earWrapEdge = pe;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // If we find an ear wrap edge, make sure the wrap quad doesn't contain any laminar edges.
                    if (earWrapEdge != null)
                    {
                        // prongEdges can be reused here because the loop over it has finished; it
                        // now holds the triangle's edges, and below it holds the radial face's
                        // edges.
                        earWrapEdge.PolyFace.GetPolyEdges(prongEdges);
                        {
                            // One lamina edge, or one edge starting at a lamina vertex, in either
                            // of the two faces is enough to drop the candidate.
                            bool hasLaminaEdge = false;
                            foreach (var subedge in prongEdges)
                            {
                                if (subedge.IsLamina())
                                {
                                    hasLaminaEdge = true;
                                }
                                if (subedge.StartVertex.IsLaminaVertex())
                                {
                                    hasLaminaEdge = true;
                                }
                            }

                            earWrapEdge.Radial.PolyFace.GetPolyEdges(prongEdges);
                            foreach (var subedge in prongEdges)
                            {
                                if (subedge.IsLamina())
                                {
                                    hasLaminaEdge = true;
                                }
                                if (subedge.StartVertex.IsLaminaVertex())
                                {
                                    hasLaminaEdge = true;
                                }
                            }

                            if (hasLaminaEdge)
                            {
                                earWrapEdge = null;
                            }
                        }


                        if (earWrapEdge != null)
                        {
                            if (earWrapEdge.Radial.PolyFace.GetNumberOfPolyEdges() > 4)
                            {
                                earWrapEdge = null;
                            }
                        }
                    }

                    if (earWrapEdge != null)
                    {
                        // At most one edge is added per triangle.
                        earWrapEdges.Add(earWrapEdge);
                    }
                }
            }

            // Remove each ear wrap edge.
            foreach (var earWrapEdge in earWrapEdges)
            {
                // These checks read the faces as they stand now, after any removals made earlier
                // in this loop; an edge without a face is skipped.
                if (earWrapEdge.PolyFace != null)
                {
                    // Tries the candidate itself, then its CCW neighbour, then its CW neighbour.
                    // The first whose two faces each have at most four edges goes to
                    // RemoveSmoothQuadWrapEdge, and the result is not used. If none qualifies, the
                    // candidate is left unchanged.
                    if (earWrapEdge.PolyFace.GetNumberOfPolyEdges() <= 4)
                    {
                        if ((earWrapEdge.Radial != null) && (earWrapEdge.Radial.PolyFace.GetNumberOfPolyEdges() <= 4))
                        {
                            bool g1 = RemoveSmoothQuadWrapEdge(polyBrep, earWrapEdge);
                            continue;
                        }
                    }

                    if ((earWrapEdge.CCWPolyEdge.PolyFace.GetNumberOfPolyEdges() <= 4))
                    {
                        if ((earWrapEdge.CCWPolyEdge.Radial != null) && (earWrapEdge.CCWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() <= 4))
                        {
                            bool g1 = RemoveSmoothQuadWrapEdge(polyBrep, earWrapEdge.CCWPolyEdge);
                            continue;
                        }
                    }

                    if ((earWrapEdge.CWPolyEdge.PolyFace.GetNumberOfPolyEdges() <= 4))
                    {
                        if ((earWrapEdge.CWPolyEdge.Radial != null) && (earWrapEdge.CWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() <= 4))
                        {
                            bool g1 = RemoveSmoothQuadWrapEdge(polyBrep, earWrapEdge.CWPolyEdge);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Adds one diagonal to each quad whose corner normals at opposite edges differ by more
        /// than tolAngleDegrees, turning it into two triangles. Faces are split while the loop over
        /// GetPolyFaces runs, and the break after each split limits each quad to one diagonal.
        /// </summary>
        internal static void AddDiagonalsAtBentQuads(IwPolyBrep polyBrep, IwMesh mesh, double tolAngleDegrees)
        {
            // One array is reused for the edges of every quad.
            IwTArray<IwPolyEdge> subedges = IwPolyEdge.CreateArray();

            foreach (var polyface in polyBrep.GetPolyFaces())
            {
                IwPolyFace face = polyface;



                if (face.GetNumberOfPolyEdges() == 4)
                {



                    face.GetPolyEdges(subedges);

                    // Compare the corner normals at two opposite edges of the quad.
                    for (int i = 0; i < 2; i++)
                    {
                        var edge1 = subedges[i];
                        var edge2 = subedges.GetWithWrapAround(i + 2);

                        // For each edge of the pair, the vector before it and the vector after its
                        // CW neighbour are combined with the * operator to give the normal at that
                        // corner.
                        var prevEdge1 = edge1.CCWVector;
                        var prevEdge2 = edge2.CCWVector;
                        var nextEdge1 = edge1.CWPolyEdge.CWVector;
                        var nextEdge2 = edge2.CWPolyEdge.CWVector;

                        var ang1 = prevEdge1 * nextEdge1;
                        var ang2 = prevEdge2 * nextEdge2;

                        // A squared length at or below 1e-24 leaves the corner without a usable
                        // direction, so the pair is not compared.
                        if (ang1.LengthSquared() > 0.000000000000000000000001)
                        {
                            if (ang2.LengthSquared() > 0.000000000000000000000001)
                            {
                                var angleDeg = ang1.AngleBetweenInDegrees(ang2);

                                if (angleDeg > tolAngleDegrees)
                                {
                                    // The quad is bent: split it with a diagonal.
                                    // Choose the diagonal by the adjacent face angles at its corners.

                                    var vert1a = edge1.StartVertex;
                                    // vert1a and vert1b, the start vertices of the opposite edges,
                                    // form one diagonal; vert2a and vert2b, their end vertices,
                                    // form the other.
                                    var vert1b = edge2.StartVertex;
                                    var vert2a = edge1.EndVertex;
                                    var vert2b = edge2.EndVertex;

                                    var maxAngle1a = MaxAdjacentFaceAngle(vert1a);
                                    var maxAngle1b = MaxAdjacentFaceAngle(vert1b);
                                    var maxAngle2a = MaxAdjacentFaceAngle(vert2a);
                                    var maxAngle2b = MaxAdjacentFaceAngle(vert2b);

                                    IwPolyEdge bisectEdge;
                                    IwPolyLoop newLoop;
                                    IwPolyFace newFace;

                                    {
                                        IwPolyEdge edgea;
                                        // A diagonal whose two corners already share an edge is
                                        // never added, because the new edge would duplicate that
                                        // existing one.
                                        vert1a.FindPolyEdgeBetween(vert1b, out edgea);

                                        IwPolyEdge edgeb;
                                        vert2a.FindPolyEdgeBetween(vert2b, out edgeb);

                                        // Picks the vert1 diagonal when it has no edge yet and
                                        // either its corner angle sum is larger or the vert2
                                        // diagonal already exists. Example: sums of 170 and 150
                                        // with neither edge present give the vert1 diagonal. Equal
                                        // sums with neither present match neither branch, and the
                                        // quad is left whole; the same happens when both edges
                                        // exist.
                                        if ((edgea == null) && ((maxAngle1a + maxAngle1b > maxAngle2a + maxAngle2b) || (edgeb == null)))
                                        {


                                            {
                                                {
                                                    face.MakeManifoldEdge(edge1, edge2, false, out bisectEdge, out newLoop, out newFace);
                                                }
                                            }

                                            // Leaves the pair loop, so the second pair is not
                                            // tested on the changed face.
                                            break;

                                        }
                                        else if ((edgeb == null) && ((maxAngle2a + maxAngle2b > maxAngle1a + maxAngle1b) || (edgea == null)))
                                        {
                                            {

                                                {
                                                    // Mirror case for the vert2 diagonal, built through
                                                    // the CW neighbours of edge1 and edge2; it is taken
                                                    // when its sum is larger or the vert1 diagonal
                                                    // already exists.
                                                    face.MakeManifoldEdge(edge1.CWPolyEdge, edge2.CWPolyEdge, false, out bisectEdge, out newLoop, out newFace);
                                                }
                                            }

                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Marks vertices around valence-4 vertices whose opposite edges are unbalanced. It then
        /// runs six rounds: marked vertices move a quarter of the way to their neighbour average,
        /// valence-3 vertices on pentagons are moved, and SmoothTVerticesInPlace runs on the marked
        /// set.
        /// </summary>
        internal static void SmoothVertexPositions(IwPolyBrep polyBrep, IwMesh mesh)
        {
            // Opposite edge lengths count as unbalanced above this ratio. Example: 2.0 against 1.0
            // is over it (2.0 > 1.75); 1.7 against 1.0 is not.
            double laplacianRatio = 1.75;

            // Using a set means a vertex reached from several unbalanced centres is stored, and
            // smoothed, once per round.
            HashSet<IwPolyVertex> polyVertsToFix = new HashSet<IwPolyVertex>();

            var polyVerts = polyBrep.GetPolyVertices();

            // The neighbour walk is three levels deep, and each level keeps its own edges while
            // the level inside it fills another array.
            IwTArray<IwPolyEdge> startPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> startPolyEdges2 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> startPolyEdges3 = new IwTArray<IwPolyEdge>();


            foreach (var pv in polyVerts)
            {
                IwPolyVertex polyVertex = pv;

                polyVertex.GetStartingPolyEdges(startPolyEdges);
                if (startPolyEdges.Size == 4)
                {
                    if (!polyVertex.IsLaminaVertex())
                    {
                        // Starting edges 0 and 2 form one pair and 1 and 3 the other; either pair
                        // out of ratio marks the vertex.
                        var len1 = startPolyEdges[0].Length();
                        var len2 = startPolyEdges[1].Length();
                        var len3 = startPolyEdges[2].Length();
                        var len4 = startPolyEdges[3].Length();


                        if ((len1 > laplacianRatio * len3) || (len3 > laplacianRatio * len1) ||
                            (len2 > laplacianRatio * len4) || (len4 > laplacianRatio * len2))

                        {
                            var g = polyVertsToFix.Add(polyVertex);

                            foreach (var polyEdge in startPolyEdges)
                            {
                                // Marks non-lamina neighbours up to two edges away, skipping any
                                // with three starting edges. A skipped valence-3 neighbour also
                                // ends the walk on that path.
                                if (!polyEdge.EndVertex.IsLaminaVertex())
                                {
                                    polyEdge.EndVertex.GetStartingPolyEdges(startPolyEdges2);
                                    if (startPolyEdges2.Size != 3)
                                    {
                                        var g2 = polyVertsToFix.Add(polyEdge.EndVertex);


                                        foreach (var polyEdge2 in startPolyEdges2)
                                        {
                                            if (!polyEdge2.EndVertex.IsLaminaVertex())
                                            {
                                                polyEdge2.EndVertex.GetStartingPolyEdges(startPolyEdges3);
                                                if (startPolyEdges3.Size != 3)
                                                {
                                                    var g3 = polyVertsToFix.Add(polyEdge2.EndVertex);
                                                }
                                            }
                                        }
                                    }
                                }
                            }


                        }
                    }
                }
            }

            // The set is copied into an indexable array so that pointsArray lines up with the
            // vertices by index.
            IwTArray<IwPolyVertex> polyverts2 = new IwTArray<IwPolyVertex>(polyVertsToFix);

            IwTArray<IwVector3d> pointsArray = new IwTArray<IwVector3d>();

            pointsArray.SetSize(polyverts2.Size);

            // Each round runs the blend, then the pentagon move, then the T-vertex pass, in that
            // order.
            for (int i = 0; i < 6; i++)
            {
                {
                    // All new points are computed from the current positions before any is
                    // written, so a round does not depend on the order of the vertices. Example: a
                    // vertex at (0,0,0) whose neighbours average (4,0,0) moves to (1,0,0).
                    for (int j = 0; j < polyverts2.Size; j++)
                    {
                        var vert = polyverts2[j];
                        vert.GetStartingPolyEdges(startPolyEdges);
                        IwVector3d centerSum = IwVector3d.Zero;
                        foreach (var sttPolyEdge in startPolyEdges)
                        {
                            centerSum = centerSum + sttPolyEdge.EndPoint;
                        }

                        // The neighbour count is read from the vertex's starting edges in this
                        // round.
                        centerSum = centerSum / (double)startPolyEdges.Size;

                        var newPoint = (3 * vert.Point + centerSum) / 4;

                        pointsArray[j] = newPoint;
                    }

                    for (int j = 0; j < polyverts2.Size; j++)
                    {
                        polyverts2[j].Point = pointsArray[j];
                    }
                }

                {
                    // This step covers every vertex of the brep, not only the marked ones.
                    foreach (var pv in polyVerts)
                    {
                        IwPolyVertex polyVertex = pv;

                        polyVertex.GetStartingPolyEdges(startPolyEdges);
                        if (startPolyEdges.Size == 3)
                        {
                            foreach (var peg in startPolyEdges)
                            {
                                {
                                    // Only the first starting edge whose face is a pentagon is
                                    // used; the break stops the search there.
                                    if (peg.PolyFace.GetNumberOfPolyEdges() == 5)
                                    {
                                        {
                                            // Moves the vertex to the midpoint of peg's end point
                                            // and the start point of peg's CW edge.
                                            polyVertex.Point = (peg.EndPoint + peg.CWPolyEdge.StartPoint) / 2.0;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Runs once per round on the marked vertices, after both moves above.
                SmoothTVerticesInPlace(polyBrep, mesh, polyverts2);
            }
        }


        /// <summary>
        /// Finds pairs of pentagons that share an edge and splits the shared edge at its midpoint.
        /// Each of the two faces, now six-sided, is then cut with a new edge from the split. Whole
        /// passes repeat until a pass makes no split or ten passes have run.
        /// </summary>
        internal static void SplitEdgesNextToPentagons(IwPolyBrep polyBrep, double faceFlipBrepRatioTol)
        {
            bool allFacesDone = false;
            int iterCount = 0;
            while (!allFacesDone)
            {

                // Ten is the cap on passes, so a mesh that keeps producing splits still ends.
                iterCount++;
                if (iterCount > 10)
                {
                    break;
                }
                allFacesDone = true;

                // Pentagons are gathered before any split, so faces created in this pass are first
                // seen in the next pass.
                HashSet<IwPolyFace> facesToHandle = new HashSet<IwPolyFace>();

                foreach (var polyface in polyBrep.GetPolyFaces())
                {
                    {
                        if (polyface.GetNumberOfPolyEdges() == 5)
                        {
                            var f = facesToHandle.Add(polyface);
                        }
                    }
                }

                IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
                foreach (var polyface in facesToHandle)
                {
                    polyface.GetPolyEdges(faceEdges);
                    foreach (var pe in faceEdges)
                    {
                        if (pe.IsManifold())
                        {
                            if (pe.Radial.PolyFace != null)
                            {
                                if (pe.Radial.PolyFace.GetNumberOfPolyEdges() == 5)
                                {
                                    // e1 is three CCW steps from pe in its pentagon, and e2 is
                                    // three CCW steps from pe's radial in the other pentagon; the
                                    // new edges are made through these.
                                    var e1 = pe.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
                                    var e2 = pe.Radial.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;

                                    // The split is refused if any of the four vertices at the ends
                                    // of e1 and e2 has valence 3.
                                    if ((e1.EndVertex.ComputeValence() != 3) && (e1.CWPolyEdge.StartVertex.ComputeValence() != 3) &&
                                      (e2.EndVertex.ComputeValence() != 3) && (e2.CWPolyEdge.StartVertex.ComputeValence() != 3))
                                    {
                                        var n1 = e1.PolyFace.GetNormal(true);
                                        var n2 = e2.PolyFace.GetNormal(true);

                                        // Both corner angles must lie between 135 and 200 degrees
                                        // inclusive. Example: 140 and 190 pass; 130 or 210 fails.
                                        double angle1 = e1.CalculatePositiveCCWAngleDeg();
                                        double angle2 = e2.CalculatePositiveCCWAngleDeg();

                                        // Only when the corner angles are within a usable range
                                        if (!(angle1 < 135.0) && !(angle1 > 200.0) &&
                                            !(angle2 < 135.0) && !(angle2 > 200.0))
                                        {
                                            // That aren't too short already
                                            if (!(pe.Length() < faceFlipBrepRatioTol))
                                            {
                                                IwVector3d eval = pe.Evaluate(0.5);

                                                IwPolyVertex sv;
                                                IwPolyEdge newPolyEdge;
                                                // Splitting pe adds one edge to each pentagon, so
                                                // both have six edges before the cuts below.
                                                polyBrep.MakeVertexSplitPolyEdge(pe, eval, out newPolyEdge, out sv);

                                                IwPolyLoop newLoop;
                                                IwPolyFace newFace;
                                                IwPolyEdge bisectEdge;

                                                // Each cut stays inside one face: the first runs
                                                // from newPolyEdge to e1, the second from pe's
                                                // radial to e2.
                                                newPolyEdge.PolyFace.MakeManifoldEdge(newPolyEdge, e1, false, out bisectEdge, out newLoop, out newFace);
                                                pe.Radial.PolyFace.MakeManifoldEdge(pe.Radial, e2, false, out bisectEdge, out newLoop, out newFace);

                                                // Any split asks for another pass.
                                                allFacesDone = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the blend in SmoothVertexPositions, this moves the vertex all the way to the
        /// plain average of its neighbours, and lamina vertices stay where they are. Example:
        /// neighbours at (0,0,0), (2,0,0), (0,2,0) and (2,2,0) put it at (1,1,0).
        /// </summary>
        internal static void MoveVertexToEdgeAverage(IwPolyVertex polyVertex)
        {
            if (polyVertex.IsLaminaVertex())
            {
                return;
            }

            IwTArray<IwPolyEdge> startPolyEdges = new IwTArray<IwPolyEdge>();
            polyVertex.GetStartingPolyEdges(startPolyEdges);
            var centerSum = IwVector3d.Zero;
            foreach (var sttPolyEdge in startPolyEdges)
            {
                centerSum = centerSum + sttPolyEdge.EndPoint;
            }

            centerSum = centerSum / (double)startPolyEdges.Size;

            polyVertex.Point = centerSum;
        }

        /// <summary>
        /// Handles edges between two quads whose end vertices have valences 5 and 3. The edges on
        /// either side of such a knife edge are split at their midpoints and joined to the knife
        /// with new edges. The knife edge is then removed, and its end vertex is moved to its
        /// neighbour average.
        /// </summary>
        internal static void SplitValenceMismatchEdges(IwPolyBrep polyBrep)
        {
            EdgeSets edgeSets = new EdgeSets();
            IwTArray<IwPolyEdge> peg1 = new IwTArray<IwPolyEdge>();

            // EdgeSets.CollectKnifeEdges scans index ranges of FirstEdges in parallel, and the
            // loop below reads its results from SecondEdges.
            edgeSets.FirstEdges = polyBrep.GetPolyEdges();

            edgeSets.SecondEdges = new IwTArray<IwPolyEdge>();

            // Bundle this up into parts as a way of speeding up our computation.
            int numProcs = Environment.ProcessorCount;
            int pairCount = edgeSets.FirstEdges.Size;
            // Each range is the edge count divided by the processor count, with a minimum of 1.
            // Example: 1000 edges on 8 processors give ranges of 125, and 5 edges give ranges of
            // 1. Parallel.ForEach returns only after every range has run.
            ParallelLoopResult s1 = Parallel.ForEach(
                Partitioner.Create(0, pairCount, Math.Max(1, pairCount / (numProcs))),
                (range, loopState) => { edgeSets.CollectKnifeEdges(range, loopState); });

            foreach (var polyedge in edgeSets.SecondEdges)
            {
                if (polyedge.IsManifold())
                {
                    if (polyedge.PolyFace.GetNumberOfPolyEdges() == 4)
                    {
                        if (polyedge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                        {
                            // A start valence of 4 rules the edge out at once; otherwise only the
                            // orders 5 then 3 and 3 then 5 yield a knife.
                            int v1a = polyedge.StartVertex.ComputeValence();
                            if (v1a != 4)
                            {
                                int v2a = polyedge.EndVertex.ComputeValence();

                                IwPolyEdge aknife = null;

                                // The edge itself is used for 5 then 3 and its radial for 3 then
                                // 5, so the code below handles both orders.
                                if ((v1a == 5) && (v2a == 3))
                                {
                                    aknife = polyedge;
                                }
                                if ((v1a == 3) && (v2a == 5))
                                {
                                    aknife = polyedge.Radial;
                                }

                                if (aknife != null)
                                {
                                    // bel1 lies in aknife's face and bel2 in the radial face. The
                                    // face beyond each of them must also be a quad.
                                    var bel1 = aknife.CWPolyEdge;
                                    var bel2 = aknife.Radial.CCWPolyEdge;

                                    if (bel1.Radial != null)
                                    {
                                        if (bel1.Radial.PolyFace != null)
                                        {
                                            if (bel1.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                                            {
                                                if (bel2.Radial != null)
                                                {
                                                    if (bel2.Radial.PolyFace != null)
                                                    {
                                                        if (bel2.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                                                        {
                                                            // The end vertex is captured before any edit because
                                                            // aknife is removed below.
                                                            var vertToSmooth = aknife.EndVertex;

                                                            // Splits bel1 at its midpoint and cuts its face from
                                                            // the split to aknife's CCW edge; splitEdge is
                                                            // passed in and then overwritten by the out value.
                                                            IwVector3d param3d = bel1.Evaluate(0.5);

                                                            IwPolyEdge splitEdge;
                                                            IwPolyVertex splitVertex;
                                                            polyBrep.MakeVertexSplitPolyEdge(bel1, param3d, out splitEdge, out splitVertex);

                                                            IwPolyLoop newLoop;
                                                            IwPolyFace newFace;

                                                            splitEdge.PolyFace.MakeManifoldEdge(splitEdge, aknife.CCWPolyEdge, false, out splitEdge, out newLoop, out newFace);

                                                            // Does the same on the other side: bel2 is split and
                                                            // its face is cut from the split to aknife's radial.
                                                            IwVector3d param3d2 = bel2.Evaluate(0.5);
                                                            polyBrep.MakeVertexSplitPolyEdge(bel2, param3d2, out splitEdge, out splitVertex);

                                                            splitEdge.PolyFace.MakeManifoldEdge(splitEdge, aknife.Radial, false, out splitEdge, out newLoop, out newFace);


                                                            // With both sides cut, the knife edge is removed;
                                                            // the returned flag is not checked.
                                                            bool b1 = polyBrep.RemoveEdgeBetweenCoplanarFaces(aknife, true, peg1);

                                                            // The vertex captured before the edits is moved once
                                                            // the topology changes are done.
                                                            MoveVertexToEdgeAverage(vertToSmooth);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
