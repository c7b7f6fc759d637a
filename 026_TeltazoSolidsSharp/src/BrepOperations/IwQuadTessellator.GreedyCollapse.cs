/*
 * Reduces polygon faces of a quad tessellation toward quads by greedily collapsing corner
 * vertices. GreedyCollapseFaces runs GreedyCollapseFace on each face; that method scores every
 * corner with GreedySmallVertex, collapses the best one through CollapseGreedyVertex, cuts
 * squeezed faces into quads with SplitFaceIntoQuads and retessellates the moved vertices,
 * repeating until the face has at most four edges. Corner turns are measured about the surface
 * normal. GetPoint maps a vertex's stored 2D coordinates onto Surface when one is set, so lengths
 * and angles are in 3D. The methods share Surface, PlaneNormal, vertex ages, vertex collapse ids
 * and m_iQuadRotationCallCount.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessellator : IwQuadTessellatorCommon
    {
        /// <summary>
        /// Checks whether the corner at the start of an edge can be collapsed and gives the turn angle there
        /// </summary>
        /// <param name="didCollapseOppEdge"> True if you've already removed one CW polyedge, or turned a triangle into a quad with subdivision or turned around some quad</param>
        private bool GreedySmallVertex(IwPolyEdge edge, IwVector3d normal, IwTArray<IwPolyEdge> startEdges, bool didCollapseOppEdge, bool diffSurfSide, out double out_angleChange, out bool out_HideEdgeLongShort, out bool hideOppEdge)
        {
            // All three outputs are set before any early return, so every rejection leaves them
            // false or zero.
            out_HideEdgeLongShort = false;
            hideOppEdge = false;
            out_angleChange = 0;

            // The corner under test is lesser.StartVertex, between lesser and its CW neighbour
            // oppEdge.
            var lesser = edge; var oppEdge = lesser.CWPolyEdge;

            // Both vectors are built to point away from the corner: along lesser, and back along
            // the CW edge toward its start vertex.
            IwVector3d edgeSize = GetPoint(lesser.EndVertex) - GetPoint(lesser.StartVertex);
            IwVector3d oppSize = GetPoint(oppEdge.StartVertex) - GetPoint(oppEdge.EndVertex);
            double a2 = edgeSize.LengthSquared();
            double b2 = oppSize.LengthSquared();
            // Squared lengths are compared with 1e-24, so any side shorter than 1e-12 makes the
            // corner unusable.
            if (a2 < 1e-12 * 1e-12 || b2 < 1e-12 * 1e-12)
                return false;

            // Ratio of the two side lengths. For sides 3 and 1 it is 3, above 2.5, so the corner
            // is flagged long/short; for sides 1 and 2 it is 0.5, which is inside the 0.4 to 2.5
            // band and not flagged.
            double faceEdgeSizesRatio = Math.Sqrt((a2 / b2));
            out_HideEdgeLongShort = (faceEdgeSizesRatio > 2.5 || faceEdgeSizesRatio < 1 / 2.5);

            // Signed CCW turn about the normal from lesser to the CW side; this is the score the
            // caller minimises unless an accept path below changes it.
            var faceAngle = normal.CCWAngleBetweenInDegrees(edgeSize, oppSize);
            out_angleChange = faceAngle;
            // Collects every edge touching the corner vertex into a fresh array with room for 64.
            IwTArray<IwPolyEdge> isEdgesOperatedByFaces = new IwTArray<IwPolyEdge>(64);
            lesser.StartVertex.GetPolyEdges(isEdgesOperatedByFaces);

            // Don't collapse the edges in a tri when the geometry is dumb; Increases chances of bugging up the vertex into a bunch of triangles
            for (int xx = 0; xx < isEdgesOperatedByFaces.Size; ++xx)
            {
                var op = isEdgesOperatedByFaces[xx];
                // Incoming edges shared with another face are dropped, so each interior edge is
                // counted once, by its outgoing half; xx is stepped back so the element shifted
                // into the freed slot is not skipped.
                if (op.EndVertex == lesser.StartVertex && op.Radial != null)
                {
                    isEdgesOperatedByFaces.RemoveAt(xx--);
                }
            }
            // With fewer than three edges left the vertex is too thinly connected to collapse.
            int opEdges = isEdgesOperatedByFaces.Size;
            if (opEdges < 3)
            {
                return false;
            }

            if (faceAngle < 0)
            {
                // Tri flip case
                if (lesser.Radial != null && oppEdge.Radial != null)
                {
                    // Uses the stored 2D points rather than GetPoint, so the degeneracy test here
                    // is in parameter space.
                    IwVector3d ab = (lesser.EndPoint - lesser.StartPoint);
                    IwVector3d ac = (oppEdge.StartPoint - lesser.StartPoint);
                    if (ab.LengthSquared() < 1e-12 * 1e-12 || ac.LengthSquared() < 1e-12 * 1e-12)
                    {
                        return false;
                    }
                    // Falls back to +Z when no plane normal has been set.
                    IwVector3d planeNormal = PlaneNormal ?? IwVector3d.UnitZ;

                    // Small angle should mean just the points are closeish together; Angle decreases when bring C to B.
                    var smallAngle = planeNormal.CCWAngleBetweenInDegrees(ab, ac);
                }
            }

            const double normalizedMaxTurnAtVertDeg = 60;
            const double maxAngPreventingSmooth_deg = 40;

            // A turn above 60 degrees is rejected at once.
            if (faceAngle > normalizedMaxTurnAtVertDeg) // Opposite turns are impossibile
            {
                return false;
            }

            // Turns between -120 and -60 are rejected at a vertex with exactly three edges unless
            // an opposite edge was already collapsed.
            if (faceAngle < -normalizedMaxTurnAtVertDeg && !didCollapseOppEdge && opEdges == 3) // Avoid creating overlaps in tri
            {
                return false;
            }

            // Anything tighter than -120 degrees is rejected in every case.
            if (faceAngle < -normalizedMaxTurnAtVertDeg * 2) // At most, can have 60+60 turns
            {
                return false;
            }

            if (didCollapseOppEdge && faceAngle < -120) // At most 60 turns
            {
                return false;
            }

            // The turn may cover at most 40 degrees, or 60 degrees at a vertex with 5+ starting edges
            lesser.StartVertex.GetStartingPolyEdges(startEdges);
            var vertStartEdges = startEdges.Size;

            double w_part3 = maxAngPreventingSmooth_deg;

            // Example: a 50 degree turn is rejected at a vertex with four starting edges but
            // allowed at one with five, where the limit rises from 40 to 60.
            if (vertStartEdges >= 5)
            {
                w_part3 = normalizedMaxTurnAtVertDeg;
            }

            if (faceAngle > w_part3)
            {
                return false;
            }
            // Age 0 marks a vertex as newly created. When both this corner and the far end of the
            // neighbouring face's next CCW edge are new, the two turns are added and a sum above
            // 120 is rejected; for example 50 plus 80 gives 130, which fails.
            if (MyExtensionsQuadTess.GetAge(lesser.StartVertex) == 0)
            {
                if (lesser.IsManifold())
                {
                    IwPolyEdge nextCCW = lesser.Radial.CCWPolyEdge;
                    if (MyExtensionsQuadTess.GetAge(nextCCW.EndVertex) == 0)
                    {
                        IwVector3d CCWVec = GetPoint(nextCCW.EndVertex) - GetPoint(nextCCW.StartVertex);

                        double change = normal.CCWAngleBetweenInDegrees(CCWVec, edgeSize);

                        if ((faceAngle + change) > 120)
                        {
                            return false;
                        }
                    }
                }
            }

            // True when the corner is new and at least one of its two neighbours along the face is
            // new as well.
            bool lesserStartSideCreated = MyExtensionsQuadTess.GetAge(lesser.StartVertex) == 0 && (MyExtensionsQuadTess.GetAge(lesser.EndVertex) == 0 || MyExtensionsQuadTess.GetAge(oppEdge.StartVertex) == 0);

            // Keep vertex created by subivsion isolated
            if (MyExtensionsQuadTess.GetAge(lesser.EndVertex) == 0 && MyExtensionsQuadTess.GetAge(oppEdge.StartVertex) == 0 && faceAngle > 0)
            {
                return false;
            }

            // Force collapse normal Coons (otherwise coons starts saw-toothing) via short edge
            if (lesserStartSideCreated && !diffSurfSide)
            {
                // Near-straight corners are accepted at once, and their score becomes the absolute
                // turn, so a turn of -8 ranks as 8.
                if (Math.Abs(faceAngle) < 10.0)
                {
                    out_angleChange = Math.Abs(faceAngle);
                    return true;
                }
                else
                {
                    // Eg. between this circle hole growing to cover a ring of triangles (remove an edge to the opposite side); 
                    // iterate until the ring turns into a quad, since that's now a better place to subdivide
                    if (MyExtensionsQuadTess.GetAge(lesser.EndVertex) == 0) // created by collapse from a neighbor
                    {
                        // This steps across the opposite radial and two edges further CCW to reach
                        // the far side of the neighbouring face. It is skipped when oppEdge.Radial
                        // is null.
                        IwPolyEdge edgeFarFace = oppEdge.Radial?.CCWPolyEdge.CCWPolyEdge;
                        if (edgeFarFace != null && OppFace(edgeFarFace))
                        {
                            // outwardDir runs from the far face's edge start to lesser's end
                            // vertex; the wedge angle it forms is compared with half the local
                            // corner angle at the next CCW edge.
                            IwVector3d outwardDir = (GetPoint(lesser.EndVertex) - GetPoint(edgeFarFace.StartVertex));
                            IwVector2d v1 = new IwVector2d(lesser.EndPoint);
                            IwVector3d v2 = GetPoint(lesser.StartVertex) - GetPoint(lesser.EndVertex);
                            double angle2d = CalcStraightenLocalizedCurveDistortionAngleChange(lesser.CCWPolyEdge) / 2; // Halfway between 2 opposite normals pointing towards each other

                            double angle = WedgeSineAndAngle(v1, v2, -outwardDir);

                            double diff = Math.Abs(angle2d - angle);
                            double avg3DLen = Get3DLengthOf2DPolyEdge(lesser) + Get3DLengthOf2DPolyEdge(lesser.CCWPolyEdge) / 2;
                            double collLen = outwardDir.Length();
                            // FaceTwistDif turns the average 3D edge length and the collapse
                            // length into the largest allowed angle error.
                            double dif = FaceTwistDif(avg3DLen, collLen);
                            if (diff > dif)
                            {
                                return false;
                            }

                            // A new far vertex needs a second angle check at that vertex; either
                            // way, passing means the opposite edge is marked to be hidden.
                            if (MyExtensionsQuadTess.GetAge(edgeFarFace.StartVertex) == 0)
                            {
                                IwVector2d p2 = new IwVector2d(edgeFarFace.StartPoint);
                                IwVector3d d2n4 = GetPoint(edgeFarFace.EndVertex) - GetPoint(edgeFarFace.StartVertex);

                                angle2d = CalcStraightenLocalizedCurveDistortionAngleChange(edgeFarFace);

                                angle = WedgeSineAndAngle(p2, outwardDir, d2n4);
                                if (Math.Abs(angle2d - angle) > dif)
                                {
                                    return false;
                                }
                                hideOppEdge = true;
                            }
                            else
                            {
                                hideOppEdge = true;
                            }
                        }
                    }
                    else
                    {
                        // Mirror case for an old end vertex: the far face is reached through
                        // lesser's own radial, and the check is skipped when the two faces already
                        // share the vertex.
                        IwPolyEdge edgeFarFace = lesser.Radial?.CCWPolyEdge.CCWPolyEdge;
                        if (edgeFarFace != null && OppFace(edgeFarFace))
                        {
                            if (oppEdge.StartVertex != edgeFarFace.EndVertex)
                            {
                                // Here outwardDir runs from the far edge's end vertex to the start
                                // of the CW edge, and the first angle is taken at the CW edge.
                                IwVector3d outwardDir = (GetPoint(oppEdge.StartVertex) - GetPoint(edgeFarFace.EndVertex));
                                IwVector2d v1 = new IwVector2d(lesser.CWPolyEdge.StartPoint);
                                IwVector3d v2 = GetPoint(oppEdge.CWPolyEdge.StartVertex) - GetPoint(oppEdge.StartVertex);
                                double angle2d = CalcStraightenLocalizedCurveDistortionAngleChange(lesser.CWPolyEdge);

                                double angle = WedgeSineAndAngle(v1, v2, -outwardDir);

                                double diff = Math.Abs(angle2d - angle);
                                double avg3DLen = Get3DLengthOf2DPolyEdge(lesser) + Get3DLengthOf2DPolyEdge(lesser.CCWPolyEdge) / 2;
                                double collLen = outwardDir.Length();
                                double dif = FaceTwistDif(avg3DLen, collLen);
                                if (diff > dif)
                                {
                                    return false;
                                }

                                if (MyExtensionsQuadTess.GetAge(edgeFarFace.StartVertex) == 0)
                                {
                                    IwVector2d p2 = new IwVector2d(edgeFarFace.StartPoint);
                                    IwVector3d d2n4 = GetPoint(edgeFarFace.StartVertex) - GetPoint(edgeFarFace.EndVertex);

                                    angle2d = CalcStraightenLocalizedCurveDistortionAngleChange(edgeFarFace.CCWPolyEdge);

                                    // The second check runs at the far edge's start with the
                                    // vectors in the opposite order from the first branch.
                                    angle = WedgeSineAndAngle(p2, d2n4, outwardDir);
                                    if (Math.Abs(angle2d - angle) > dif)
                                    {
                                        return false;
                                    }
                                    hideOppEdge = true;
                                }
                                else
                                {
                                    hideOppEdge = true;
                                }
                            }
                        }
                    }
                }
            }

            IwPolyEdge squeezedNeighborEdge = null;
            IwPolyVertex nextVertexMaybe = null;


            // When CalcSqueezedVertWeights reports a squeeze, the neighbour to squeeze is searched
            // only if the matching radial exists: lesser's own radial when edgeLen is above 1,
            // otherwise the CW edge's radial.
            if (CalcSqueezedVertWeights(lesser, faceAngle, out double edgeLen))
            {
                if (edgeLen > 1)
                {
                    if (lesser.Radial != null)
                    {
                        CalcClosestVert(lesser, edgeLen, out squeezedNeighborEdge, out nextVertexMaybe);
                    }
                }
                else if (lesser.CWPolyEdge.Radial != null)
                {
                    CalcClosestVert(lesser, edgeLen, out squeezedNeighborEdge, out nextVertexMaybe);
                }
            }

            bool squeezePreventionBody = SqueezePreventionMaxVertAngle(lesser.EndVertex, lesser.CWPolyEdge.StartVertex);

            if (squeezedNeighborEdge != null)
            {
                // This squeezes the found edge into its end vertex, so the check can change the
                // mesh even when it later returns false.
                PolyBrep.SqueezeEdge(squeezedNeighborEdge, squeezedNeighborEdge.EndVertex, false, false);
            }

            // Without squeeze prevention, a corner whose positive CCW angle lies strictly between
            // 0 and 80 degrees is refused.
            if (!squeezePreventionBody)
            {
                var tc1 = lesser.CalculatePositiveCCWAngleDeg();
                if (tc1 > 0 && tc1 < 80)
                {
                    return false;
                }
            }

            return true;
        }



        /// <summary>
        /// The angle at the start of an edge between its CW neighbour and the edge, measured about the surface normal
        /// </summary>
        private double CalcStraightenLocalizedCurveDistortionAngleChange(IwPolyEdge edge)
        {
            // Both vectors start at the edge's start vertex: one along the edge, one back to the
            // CW neighbour's start.
            IwVector3d edgeCCWV = GetPoint(edge.EndVertex) - GetPoint(edge.StartVertex);

            IwVector3d CWVec = GetPoint(edge.CWPolyEdge.StartVertex) - GetPoint(edge.StartVertex);

            if (edgeCCWV.LengthSquared() < 1e-12 * 1e-12
                || CWVec.LengthSquared() < 1e-12 * 1e-12)
            {
                // 360 is returned so the degenerate corner still yields a number, one far outside
                // any real wedge angle.
                IwAssert.Message("Length did not make much sense");
                return 360; // cant use the edge
            }

            // The angle is measured about the surface normal at the edge's 2D start point.
            double dif = WedgeSineAndAngle(new IwVector2d(edge.StartPoint), CWVec, edgeCCWV);

            return dif;
        }


        /// <summary>
        /// The angle between edge and opposite direction about the surface normal at the given point
        /// </summary>
        /// <param name="origin">2d coordinate of where you're angling into the face</param>
        /// <param name="oppVector3d">Direction towards the opposite side</param>
        /// <param name="edgeVector3d">Direction of the edge</param>
        /// <returns>The angle in degrees, or 360 when a direction is degenerate</returns>
        private double WedgeSineAndAngle(IwVector2d origin, IwVector3d oppVector3d, IwVector3d edgeVector3d)
        {
            IwVector3d faceNormal;
            // The normal comes from the surface at the 2D origin, so Surface must be set before
            // this is called.
            Surface.EvaluateNormal(origin, true, true, out faceNormal);

            // Project onto tangent plane of face
            IwVector3d edgeProj = faceNormal * edgeVector3d * faceNormal;
            IwVector3d oppEdgeProj = faceNormal * oppVector3d * faceNormal;

            if (edgeProj.LengthSquared() < 1e-12 * 1e-12 || oppEdgeProj.LengthSquared() < 1e-12 * 1e-12)
            {
                // The same 360 sentinel as CalcStraightenLocalizedCurveDistortionAngleChange, so
                // callers treat both degenerate cases alike.
                return 360;
            }

            double angle = faceNormal.CCWPositiveAngleBetweenInDegrees(edgeVector3d, oppVector3d);
            return angle;
        }


        // Squeezing is prevented between mini-triangles between quad wedges
        private double SqueezePreventionMaxVertAngle(IwPolyEdge wedge1, IwPolyEdge edge)
        {
            // Walks three steps CCW from wedge1; a new edge from wedge2's start back to wedge1's
            // start would cut the quad wedge1, edge2, edgeTri2 off the face.
            IwPolyEdge edge2 = wedge1.CCWPolyEdge;
            IwPolyEdge edgeTri2 = edge2.CCWPolyEdge;
            IwPolyEdge wedge2 = edgeTri2.CCWPolyEdge;

            bool isWedges = false;

            // The cut is scored only when it touches the given edge, either ending with it as
            // wedge2 or starting right after it; any other cut gets the very large cost.
            if (wedge2 == edge)
            {
                isWedges = true;
            }
            if (wedge1 == edge.CCWPolyEdge)
            {
                isWedges = true;
            }

            if (!isWedges)
            {
                return 1.7976931348623158e+307;
            }

            var firstAngle = wedge1.CalculatePositiveCCWAngleDeg();
            var lastAngle = wedge2.CalculatePositiveCCWAngleDeg();

            // The face must allow a new edge between the two wedge starts, or the cut cannot be
            // made.
            if (!wedge1.PolyFace.CanMakeEdgeBetweenVerts(wedge1.StartVertex, wedge2.StartVertex))
            {
                return 1.7976931348623158e+307;
            }

            IwVector3d normal = IwVector3d.UnitZ;
            if (Surface != null)
            {
                // The normal is taken at wedge1's start; without a surface it stays +Z.
                Surface.EvaluateNormal(new IwVector2d(wedge1.StartPoint), false, false, out normal);
            }

            var ccws = new IwTArray<IwVector3d>();

            // The four corner points are stored in loop order, and the first two are repeated so
            // that each of i = 1 to 4 has both a previous and a next point.
            ccws.Add(GetPoint(wedge1.StartVertex));
            ccws.Add(GetPoint(edge2.StartVertex));
            ccws.Add(GetPoint(edgeTri2.StartVertex));
            ccws.Add(GetPoint(wedge2.StartVertex));
            ccws.Add(ccws[0]);
            ccws.Add(ccws[1]);

            bool acceptableConvex = true;

            double total = 0;
            double returnAngle = 0;
            for (int i = 1; i < 5; i++)
            {
                IwVector3d inVec = ccws[i - 1] - ccws[i];
                IwVector3d outVec = ccws[i + 1] - ccws[i];
                // Interior CCW angle at corner i, from the outgoing side to the incoming side.
                double ccwAng = normal.CCWPositiveAngleBetweenInDegrees(outVec, inVec);

                returnAngle += ccwAng;
                // The cost adds each corner's distance from a right angle, so a perfect rectangle
                // costs 0.
                total += Math.Abs(90.0 - ccwAng);
                if (ccwAng > 180.01)
                {
                    acceptableConvex = true;
                }
                // A corner near zero means the quad collapses, so the cut is refused outright.
                if (ccwAng < 0.01)
                {
                    return 1.7976931348623158e+307;
                }

                // Sharp corners are penalised in 360 steps: below 30 adds 360, below 20 adds 720,
                // below 10 adds 1080.
                if (ccwAng < 30.0)
                {
                    total += 360;
                    if (ccwAng < 20.0)
                    {
                        total += 360;
                        if (ccwAng < 10.0)
                        {
                            total += 360;
                        }
                    }
                }

                // i == 3 is wedge2's start vertex. What is left of that face corner after the quad
                // takes its share is penalised the same way; for example 100 minus 85 leaves 15,
                // which adds 720.
                if (i == 3)
                {
                    double endGuy = lastAngle - ccwAng;

                    if (endGuy < 30.0)
                    {
                        total += 360;
                        if (endGuy < 20.0)
                        {
                            total += 360;

                            if (endGuy < 10.0)
                            {
                                total += 360;
                            }
                        }
                    }
                }
                // i == 4 wraps to wedge1's start vertex, so the leftover there is measured against
                // wedge1's own angle.
                if (i == 4)
                {
                    double endGuy = firstAngle - ccwAng;

                    if (endGuy < 30.0)
                    {
                        total += 360;
                        if (endGuy < 20.0)
                        {
                            total += 360;

                            if (endGuy < 10.0)
                            {
                                total += 360;
                            }
                        }
                    }
                }
            }

            // The interior angles of a simple convex quad add up to 360, so a sum above 370 means
            // the quad is folded or reflex and the cut is refused.
            if (returnAngle > 370)
            {
                return 1.7976931348623158e+307;
            }

            return total;
        }

        // Cuts quads off the face of the given edge until the rest is a quad
        private void SplitFaceIntoQuads(IwPolyEdge edge)
        {
            // face is read again on every pass, so each pass sees the face as the previous cut
            // left it.
            IwPolyFace face = edge.PolyFace;
            var faceEdges = new IwTArray<IwPolyEdge>();
            bool didSplit = false;

            while (true)
            {
                face.GetPolyEdges(faceEdges);
                // Once at most four edges remain, the face itself is registered as a quad and the
                // loop stops.
                if (faceEdges.Size <= 4)
                {
                    AddQuad(face);
                    break;
                }

                IwPolyEdge bestEdge = null;
                double bestCost = 1.7976931348623158e+307;
                IwPolyEdge newEdge;
                IwPolyLoop newLoop;
                IwPolyFace newFace;

                // Every edge of the face is tried as wedge1, and the cheapest cut wins; strict
                // less-than keeps the first of equal costs.
                foreach (IwPolyEdge faceEdge in faceEdges)
                {
                    double cost = SqueezePreventionMaxVertAngle(faceEdge, edge);
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        bestEdge = faceEdge;
                    }
                }

                // If every cut is refused, the method returns without registering the rest of the
                // face and without running FixupQuads.
                if (bestEdge == null)
                {
                    return;
                }

                didSplit = true;
                // The new edge joins bestEdge's start to the start of the edge three steps CCW,
                // and the face cut off this way is registered as a quad.
                face.MakeManifoldEdgeAdvanced(face.PolyBrep, bestEdge, bestEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, true, true, true, out newEdge, out newLoop, out newFace, false);
                AddQuad(newFace);
            }

            // FixupQuads runs only when the loop ended normally after at least one cut.
            if (didSplit)
            {
                bool changed;
                FixupQuads(out changed);
            }
        }

        /// <summary>
        /// Each edge's own face is split in turn, in list order.
        /// </summary>
        private void SplitFacesIntoQuads(IwTArray<IwPolyEdge> edges)
        {
            foreach (IwPolyEdge edge in edges)
            {
                SplitFaceIntoQuads(edge);
            }
        }

        /// <summary>
        /// Collapses the best small vertex of a face again and again until the face is a quad
        /// </summary>
        /// <returns>True if a collapse was done that did not hide the opposite edge</returns>
        private bool GreedyCollapseFace(IwPolyFace face, IwTArray<IwPolyFace> resultFaces, bool didCollapseOppEdge, bool diffSurfSide, bool option = false)
        {
            // didCollapse starts from the caller's flag and becomes true after the first collapse,
            // which loosens the turn limits in GreedySmallVertex.
            bool didCollapse = didCollapseOppEdge;
            bool changed = false;
            // resultFaces ends up holding only the latest version of the face, because it is reset
            // before each collapse and refilled afterwards.
            resultFaces.ReSet();
            resultFaces.Add(face);
            var squeezedEdges = new IwTArray<IwPolyEdge>();
            var faceEdges = new IwTArray<IwPolyEdge>();
            var startEdges = new IwTArray<IwPolyEdge>();
            var newFaces = new IwTArray<IwPolyFace>();
            var movedVerts = new IwTArray<IwPolyVertex>();
            int iterations = 0;
            // Stays +Z for every corner when there is no surface.
            IwVector3d normal = IwVector3d.UnitZ;
            // Collapse id of the vertex moved last; corners with this id are skipped on the next
            // pass so the same vertex is not collapsed twice in a row.
            int lastCollapseId = -1;
            bool repeat = true;

            while (repeat)
            {
                repeat = false;
                face.GetPolyEdges(faceEdges);
                if (faceEdges.Size <= 4)
                {
                    break;
                }

                double bestAngle = 1.7976931348623158e+307;
                IwPolyEdge bestEdge = null;
                double bestLongShortAngle = 1.7976931348623158e+307;
                IwPolyEdge bestLongShortEdge = null;
                IwPolyEdge chosenEdge = null;
                bool bestLongShortHideOpp = false;
                bool bestHideOpp = false;
                bool chosenHideOpp = false;

                foreach (IwPolyEdge faceEdge in faceEdges)
                {
                    if (Surface != null)
                    {
                        Surface.EvaluateNormal(new IwVector2d(faceEdge.StartPoint), false, false, out normal);
                    }
                    double angleChange;
                    bool hideLongShort, hideOppEdge;
                    if (GreedySmallVertex(faceEdge, normal, startEdges, didCollapse, diffSurfSide, out angleChange, out hideLongShort, out hideOppEdge))
                    {
                        // Accepted corners are kept in two lists: long/short corners and ordinary
                        // ones, each keeping its lowest score.
                        if (GetVertexCollapseId(faceEdge.StartVertex) != lastCollapseId)
                        {
                            if (hideLongShort)
                            {
                                if (angleChange < bestLongShortAngle)
                                {
                                    bestLongShortAngle = angleChange;
                                    bestLongShortEdge = faceEdge;
                                    bestLongShortHideOpp = hideOppEdge;
                                }
                            }
                            else if (angleChange < bestAngle)
                            {
                                bestAngle = angleChange;
                                bestEdge = faceEdge;
                                bestHideOpp = hideOppEdge;
                            }
                        }
                    }
                }

                // An ordinary corner always beats a long/short one; the long/short best is used
                // only when no ordinary corner was accepted.
                if (bestEdge != null)
                {
                    chosenEdge = bestEdge;
                    chosenHideOpp = bestHideOpp;
                }
                else
                {
                    chosenEdge = bestLongShortEdge;
                    chosenHideOpp = bestLongShortHideOpp;
                }

                if (chosenEdge != null)
                {
                    didCollapse = true;
                    // Only the last collapse decides the return value: it is true when that
                    // collapse did not hide the opposite edge.
                    changed = !chosenHideOpp;
                    repeat = true;
                    resultFaces.ReSet();
                    var collapsedEdges = new IwTArray<IwPolyEdge>();
                    // The rotation counter is cleared so each collapse starts its count from zero.
                    m_iQuadRotationCallCount = 0;
                    // bestLongShortAngle is passed whichever list won, so it keeps its large
                    // starting value when no long/short corner qualified.
                    CollapseGreedyVertex(chosenEdge, diffSurfSide, bestLongShortAngle, newFaces, movedVerts, squeezedEdges, collapsedEdges, option);
                    // Faces around edges squeezed during the collapse are cut into quads before
                    // the moved vertices are retessellated.
                    SplitFacesIntoQuads(squeezedEdges);
                    QuadTessellateAndCollectPrimaryAndSecondaryVertices(movedVerts, SmoothingVertexLevels, false);
                    // The id is read before movedVerts is cleared, because the list is reused on
                    // the next pass.
                    lastCollapseId = GetVertexCollapseId(movedVerts.LastElement);
                    movedVerts.ReSet();
                    // A collapse must leave exactly one face to keep working on; more than one is
                    // treated as invalid data, and none ends the work early.
                    if (newFaces.Size > 1)
                    {
                        IwAssert.Fails();
                        IwAssert.Throw(IwThrowExceptions.InvalidData);
                    }
                    if (newFaces.Size == 0)
                    {
                        return changed;
                    }
                    face = newFaces[0];
                    resultFaces.Add(face);
                    iterations++;
                    // After more than 20 collapses the method gives up and reports no change.
                    if (iterations > 20)
                    {
                        return false;
                    }
                }
            }

            return changed;
        }

        private bool GreedyCollapseFaces(IwTArray<IwPolyFace> faces, bool didCollapseOppEdge, bool diffSurfSide, bool option = false)
        {
            bool changed = false;
            // faceResults is reused for every face, and its contents are copied into allResults
            // after each call.
            var faceResults = new IwTArray<IwPolyFace>();
            var allResults = new IwTArray<IwPolyFace>();

            foreach (IwPolyFace face in faces)
            {
                bool faceChanged = GreedyCollapseFace(face, faceResults, didCollapseOppEdge, diffSurfSide, option);
                changed |= faceChanged;
                allResults.Append(faceResults);
            }

            // The input list is replaced in place by the cleaned list of resulting faces.
            CleanFaceList(allResults);
            faces.ReSet();
            faces.Append(allResults);
            return changed;
        }

        // True when the edges lie in different loops or an even number of steps apart in the same loop
        private bool IsEvenEdgeDistance(IwPolyEdge first, IwPolyEdge second)
        {
            // Edges in different loops always count as even.
            if (first.PolyLoop != second.PolyLoop)
            {
                return true;
            }

            // Counts the edges strictly between first and second going CCW. When second is first's
            // CCW neighbour the count is 0 (even, true); one edge further gives 1 (false).
            IwPolyEdge current = first.CCWPolyEdge;
            int steps = 0;
            while (current != second)
            {
                steps++;
                current = current.CCWPolyEdge;
            }

            if (steps % 2 == 1)
            {
                return false;
            }
            return true;
        }

        private void FindClosestStartVertices(IwPolyEdge first, IwPolyEdge second, out IwPolyEdge closestFirst, out IwPolyEdge closestSecond, out double distance)
        {
            closestFirst = null;
            closestSecond = null;
            // If no pair qualifies, both edges stay null and distance stays at this very large
            // value.
            double bestDistance = 1.7976931348623158e+307;

            var firstEdges = new IwTArray<IwPolyEdge>();
            var secondEdges = new IwTArray<IwPolyEdge>();
            // Candidates are each edge plus its CW and CCW neighbours, giving nine pairs in all.
            firstEdges.Add(first.CWPolyEdge);
            firstEdges.Add(first);
            firstEdges.Add(first.CCWPolyEdge);
            secondEdges.Add(second.CWPolyEdge);
            secondEdges.Add(second);
            secondEdges.Add(second.CCWPolyEdge);

            foreach (IwPolyEdge firstEdge in firstEdges)
            {
                foreach (IwPolyEdge secondEdge in secondEdges)
                {
                    // A pair is skipped when the edges are the same or adjacent in the loop.
                    if (firstEdge == secondEdge || firstEdge == secondEdge.CCWPolyEdge || firstEdge == secondEdge.CWPolyEdge)
                    {
                        continue;
                    }
                    // A pair is also skipped when the ages of either crosswise vertex pair add up
                    // to zero.
                    if (MyExtensionsQuadTess.GetAge(firstEdge.StartVertex) + MyExtensionsQuadTess.GetAge(secondEdge.EndVertex) == 0)
                    {
                        continue;
                    }
                    if (MyExtensionsQuadTess.GetAge(firstEdge.EndVertex) + MyExtensionsQuadTess.GetAge(secondEdge.StartVertex) == 0)
                    {
                        continue;
                    }

                    IwVector3d firstPoint = GetPoint(firstEdge.StartVertex);
                    double dist = firstPoint.DistanceBetween(GetPoint(secondEdge.StartVertex));
                    // Start vertices are compared by 3D distance through GetPoint, and a vertex is
                    // never paired with itself.
                    if (dist < bestDistance && firstEdge.StartVertex != secondEdge.StartVertex)
                    {
                        bestDistance = dist;
                        closestFirst = firstEdge;
                        closestSecond = secondEdge;
                    }
                }
            }

            distance = bestDistance;
        }

        internal IwVector3d GetEdgeVector(IwPolyEdge edge)
        {
            // Without a surface the edge's own CCW vector is used; with one, the vector between
            // the mapped end points.
            if (Surface == null)
            {
                return edge.CCWVector;
            }
            return GetPoint(edge.EndVertex) - GetPoint(edge.StartVertex);
        }

        public override IwVector3d GetPoint(IwPolyVertex vertex)
        {
            // With a surface, the vertex's stored point is read as 2D surface parameters and
            // evaluated to a 3D point.
            IwVector3d point = vertex.Point;
            if (Surface == null)
            {
                return point;
            }
            IwVector3d surfacePoint;
            Surface.EvaluatePoint(new IwVector2d(point), out surfacePoint);
            return surfacePoint;
        }

        private void CollapseEdgePair(IwPolyEdge first, IwPolyEdge second, IwTArray<IwPolyFace> faces)
        {
            IwPolyVertex startVertex = first.StartVertex;
            IwPolyVertex endVertex = second.EndVertex;
            // first's start and second's end must not both have age 0 before the edges are joined.
            IwAssert.IsTrue(MyExtensionsQuadTess.GetAge(startVertex) + MyExtensionsQuadTess.GetAge(endVertex) != 0);
            var edges = new IwTArray<IwPolyEdge>();
            JoinEdges(first, second, faces, edges);
        }
    }
}
