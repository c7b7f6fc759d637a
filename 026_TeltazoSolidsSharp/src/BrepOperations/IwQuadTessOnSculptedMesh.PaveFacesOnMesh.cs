/*
 * Quad paving on a polygon mesh: nodes on the paving front get an interior angle measured in the
 * local tangent plane, and that angle and the vertex ages sort each node into a row end, side,
 * corner or reversal class. PaveFacesOnMeshWithQuads calls StartupPaving and then drives
 * PaveOneLevel one level at a time, sharing CurrentPaveLevel, boundaryEdges and PolyBrep with it.
 * It stops at a ring limit, an edge-growth limit or a finished report, then cleans the mesh.
 * Static helpers find runs of edges that border the same two faces and delete the vertices inside
 * each run. The Draw overloads render the mesh, ages and quadAgeMap faces for debugging.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Text;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessOnSculptedMesh : IwQuadTessellatorCommon
    {
        /// <summary>
        /// The angle is measured at the edge's start vertex, between this edge's CCW vector and its
        /// CW neighbour's CW vector, after both are projected into the plane normal to the node
        /// normal. Degenerate cases return 180, which ClassifyNode reads as a straight row side.
        /// </summary>
        internal double ComputeInteriorNodeAngleDeg(IwPolyEdge polyEdge)
        {
            IwPolyEdge pPolyEdge = polyEdge;
            IwPolyEdge CWPolyEdge = pPolyEdge.CWPolyEdge;
            bool bFlipFacing;
            IwVector3d iwVector3d = ComputeNodeNormal(pPolyEdge, out bFlipFacing);
            // A flipped node normal gives no reliable plane orientation, so the neutral 180 is
            // returned.
            if (bFlipFacing)
            {
                IwAssert.Message("Weird case");
                return (180.0);
            }
            System.Boolean v = iwVector3d.IsZeroVector();
            if (v)
            {
                return (180.0);
            }
            // Normalised so the projections below use a unit plane normal.
            iwVector3d.Unitize();
            IwVector3d u = pPolyEdge.CCWVector.ProjectToPlane(iwVector3d);
            IwVector3d v2 = CWPolyEdge.CWVector.ProjectToPlane(iwVector3d);
            // A projected vector is zero when its edge runs along the normal, which leaves no
            // in-plane direction to measure.
            if (iwVector3d.IsZeroVector() || u.IsZeroVector() || v2.IsZeroVector())
            {
                IwAssert.Message("Node angle computation failed - vector alignment");
                return (180.0);
            }
            double pPositiveAngleDeg = iwVector3d.CCWPositiveAngleBetweenInDegrees(u, v2);
            // A reflex result is capped by the angle that the other edge fans at the vertex leave
            // free. For example, a raw 250 with the other fans summing to 140 gives 360 - 140 =
            // 220, and 220 is returned because it is smaller than 250.
            if (pPositiveAngleDeg > 180.0)
            {
                IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>();
                polyEdge.StartVertex.GetStartingPolyEdges(iwTArray);
                double v3 = 0.0;
                foreach (IwPolyEdge cCW in iwTArray)
                {
                    // The edge being measured is skipped, so only the angles of the other fans at
                    // the start vertex are summed.
                    if (cCW != pPolyEdge)
                    {
                        v3 += cCW.CalculatePositiveCCWAngleDeg();
                    }
                }
                if (360.0 - v3 < pPositiveAngleDeg)
                {
                    return (360.0 - v3);
                }
                return (pPositiveAngleDeg);
            }
            return (pPositiveAngleDeg);
        }

        /// <summary>
        /// Guarded cases are tested top-down, so each band covers the angles above the previous
        /// bound and up to its own bound. With the tolerances added, the bounds sit near 90, 180,
        /// 270 and 360.
        /// </summary>
        internal override void ClassifyNode(IwPavingNode pavingNode)
        {
            pavingNode.AngleAtStartDeg = ComputeNodeAngle(pavingNode);
            double angleAtStartDeg = pavingNode.AngleAtStartDeg;
            switch (angleAtStartDeg)
            {
                case var v when v <= 90.0 + RowEndTolDeg:
                    pavingNode.NodeClass = NodeClassification.RowEnd;
                    break;
                case var v when v <= 180.0 - RowSideLowerTolDeg:
                    pavingNode.NodeClass = NodeClassification.RowEndOrSide;
                    break;
                case var v when v <= 180.0 + RowSideUpperTolDeg:
                    pavingNode.NodeClass = NodeClassification.RowSide;
                    break;
                // Between the side band and the corner band the vertex valence decides. With
                // exactly 3 edges the node is still taken as a row side.
                case var v when v <= 270.0 - RowCornerLowerTolDeg:
                    // Row side break or corner
                    if (pavingNode.NumEdges == 3)
                    {
                        pavingNode.NodeClass = NodeClassification.RowSide;
                    }
                    else
                    {
                        pavingNode.NodeClass = NodeClassification.RowSideOrCorner;
                    }
                    break;
                case var v when v <= 270.0 + RowCornerUpperTolDeg:
                    // Row corner specifically
                    pavingNode.NodeClass = NodeClassification.RowCorner;
                    break;
                // The bound is strict, so an angle equal to 360 - RowReversalTolDeg falls to the
                // reversal case. With more than 2 edges the node counts as a corner rather than a
                // possible reversal.
                case var v when v < 360.0 - RowReversalTolDeg:
                    // Row corner break or reversal
                    if (pavingNode.NumEdges > 2)
                    {
                        pavingNode.NodeClass = NodeClassification.RowCorner;
                    }
                    else
                    {
                        pavingNode.NodeClass = NodeClassification.RowCornerOrReversal;
                    }
                    break;
                default:
                    // Major reversal
                    pavingNode.NodeClass = NodeClassification.RowReversal;
                    break;
            }

            // A node of age 0 followed by a node of age 1 ends the row
            if (MyExtensionsQuadTess.GetAge(pavingNode.PolyEdge.StartVertex) == 0)
            {
                // This check runs after the angle bands, so it overrides whatever class they
                // chose.
                if (MyExtensionsQuadTess.GetAge(pavingNode.PolyEdge.CWPolyEdge.StartVertex) == 1)
                {
                    pavingNode.NodeClass = NodeClassification.RowEnd;
                }
            }
        }

        /// <summary>
        /// Forwards to the interior angle, so the paving base class and ClassifyNode both see the
        /// same tangent-plane measure.
        /// </summary>
        public override double ComputeNodeAngle(IwPavingNode node)
        {
            return ComputeInteriorNodeAngleDeg(node.PolyEdge);
        }

        /// <summary>
		/// Remove quad from the edge and its radial partner
		/// and remove the edge between the coplanar faces
		/// </summary>
		/// <param name="clearedEdge"></param>
		private void ZapPolyFacesFromEdge_Q(IwPolyEdge clearedEdge)
        {
            IwPolyFace commonPolyFace = clearedEdge.PolyFace;

            // An edge with no face on this side removes nothing, and its edge is not deleted
            // either.
            if (commonPolyFace == null)
                return;

            RemoveQuad(commonPolyFace);

            IwPolyEdge radialEdge = clearedEdge.Radial;

            // A boundary edge has no radial partner, so only the quad on this side is removed.
            if (radialEdge != null)
                RemoveQuad(radialEdge.PolyFace);

            // Remove the edge between the coplanar faces
            IwTArray<IwPolyEdge> deletedPolyEdges = new IwTArray<IwPolyEdge>();
            // The coplanar-edge removal fills deletedPolyEdges, but that array is local and
            // dropped when the method returns.
            bool bEdgeRemoved = PolyBrep.RemoveEdgeBetweenCoplanarFaces(clearedEdge, true, deletedPolyEdges);
        }

        /// <summary>
        /// Project pPolyVertex to the computed plane defined by the polygon's points.
        /// </summary>
        private void ProjectPaveVertexToPolygonPlane(IwPolyVertex polyVertex, IwVector3d polygonPlaneNormal)
        {
            // The vertex keeps its position unless the projection helper reports success.
            if (PaveVertexProjectsToPolygonPlane(polyVertex, polygonPlaneNormal, out IwVector3d projectedPoint))
            {
                polyVertex.Point = projectedPoint;
            }
        }

        /// <summary>
        /// Moves vertices of short pave edges along their longer neighbouring edges.
        /// </summary>
        private void RelaxShortPaveEdges()
        {
            // Runs three passes over the loop edges of one pave face, so later passes see the
            // positions moved in earlier ones. An edge counts as short when it is under a quarter
            // of a neighbour's length. For example, an edge of length 1 beside a CCW neighbour of
            // length 8 qualifies because 1 < 2, and the neighbour's start vertex is targeted at
            // parameter 0.25 along it, 2 units from its start.
            IwPolyFace paveFace = BuildSinglePaveFaceFromLargeLoops(0);
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (IwPolyEdge polyEdge in paveFace.GetPolyEdges())
                {
                    if (polyEdge.IsFrozen)
                        continue;

                    IwPolyEdge ccwEdge = polyEdge.CCWPolyEdge;
                    // The length is read once before either move, so the CW test below uses the
                    // pre-move length even if the CCW move changed it.
                    double edgeLength = polyEdge.Length();
                    // Frozen edges or vertices and negative-age vertices are never moved, and
                    // IsEdgeMovable must also agree.
                    if (!ccwEdge.IsFrozen && !ccwEdge.StartVertex.IsFrozen)
                    {
                        double ccwLength = ccwEdge.Length();
                        if (edgeLength < ccwLength / 4.0
                            && MyExtensionsQuadTess.GetAge(ccwEdge.StartVertex) >= 0
                            && IsEdgeMovable(ccwEdge))
                        {
                            IwVector3d newPoint = ccwEdge.Evaluate(0.25);
                            ProjectPaveVertexToPolygonPlane(ccwEdge.StartVertex, newPoint);
                        }
                    }

                    // On the CW side it is this edge's own start vertex that is targeted, at
                    // parameter 0.75 on the CW neighbour.
                    IwPolyEdge cwEdge = polyEdge.CWPolyEdge;
                    if (!cwEdge.IsFrozen && !polyEdge.StartVertex.IsFrozen)
                    {
                        double cwLength = cwEdge.Length();
                        if (edgeLength < cwLength / 4.0
                            && MyExtensionsQuadTess.GetAge(polyEdge.StartVertex) >= 0
                            && IsEdgeMovable(cwEdge))
                        {
                            IwVector3d newPoint = cwEdge.Evaluate(0.75);
                            ProjectPaveVertexToPolygonPlane(polyEdge.StartVertex, newPoint);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// growingBoundaryProblem is only ever set to false here. A failure status or an unfinished
        /// level that reports a problem returns Error at once, before any cleanup.
        /// </summary>
        public IwStatus PaveFacesOnMeshWithQuads(IwPolyBrep polyBrep, out bool problemFound, out bool growingBoundaryProblem)
        {
            growingBoundaryProblem = false;
            problemFound = false;
            var allFaces = polyBrep.GetPolyFaces();
            var oBoundaryFaces = new IwTArray<IwPolyFace>();

            var extentUnion = new IwExtent3d();
            extentUnion.Init();
            var extent = new IwExtent3d();
            var unionExtent = new IwExtent3d();

            foreach (var polyFace in allFaces)
            {
                // Union writes into unionExtent, which is copied back, so extentUnion grows over
                // every face's box.
                polyFace.CalculateBoundingBox(ref extent);
                extentUnion.Union(extent, ref unionExtent);
                extentUnion = unionExtent;
            }
            StartupPaving(polyBrep);
            int numPolyEdges = polyBrep.GetPolyEdges().Size;
            oBoundaryFaces = new IwTArray<IwPolyFace>();
            int iErrorCount = oBoundaryFaces.Append(allFaces);
            int iCycle = 0;
            // The 1000-cycle cap guarantees termination even if PaveOneLevel never reports
            // finished. Hitting the cap still falls through to cleanup and returns Success.
            while (iCycle++ < 1000)
            {
                ++CurrentPaveLevel;
                // A positive NumberRings caps the number of levels. Once past it, the remaining
                // boundary faces are deleted and paving stops.
                if (NumberRings > 0)
                {
                    if (CurrentPaveLevel > NumberRings)
                    {
                        PolyBrep.DeletePolyFaces(oBoundaryFaces, false, true, true);
                        break;
                    }
                }
                int iPolyEdges = polyBrep.GetPolyEdges().Size;
                // Growth guard: with 10 initial edges the loop stops once the edge count passes
                // 500. The second condition keeps tiny meshes from tripping it below 41 edges.
                if (iPolyEdges > numPolyEdges * 50 && iPolyEdges > 40)
                {
                    break;
                }

                this.boundaryEdges.ReSet();
                // The front is reloaded each level from the first boundary face, so at least one
                // face must exist.
                oBoundaryFaces[0].GetPolyEdges(boundaryEdges);
                bool finished = false;
                var status = PaveOneLevel(out problemFound, out finished);
                if (status != IwStatus.Success)
                    return (IwStatus.Error);
                if (finished)
                    break;
                else if (problemFound)
                {
                    IwAssert.Fails();
                    return (IwStatus.Error);
                }
            }

            // The cleanup passes run in a fixed order. Valence-2 removal runs both before and
            // after the H-edge and five-sided passes, then diamonds are cleaned and rung points
            // are moved back onto the original facets.
            PolyBrep.RemoveValence2VerticesAndDeleteDuplicateFaces();
            var polyEdges = IwPolyEdge.Bin.RecycleArray();
            var deletedVertices = IwPolyVertex.Bin.RecycleArray();
            var polyFaces = new IwTArray<IwPolyFace>();
            PolyBrep.GetPolyFaces(polyFaces);
            int iNumPolyFaces = polyFaces.Size;
            PolyBrep.RemoveHShapedEdges();
            if (Triangulate5Sided)
            {
                PolyBrep.SplitFiveSidedFaces();
            }
            PolyBrep.RemoveValence2VerticesAndDeleteDuplicateFaces();
            var statusClean = PolyBrep.CleanDiamondPolygons();
            MoveRungPointsOntoOriginalFacet(PolyBrep.GetPolyVertices(), 1, true);
            return (IwStatus.Success);
        }

        /// <summary>
        /// This routine will identify that a given polyedge and all the
        /// edges in either its CW or CCW direction are all shared by the
        /// same two polygon faces.  If found these are stored in rConEdges in the
        /// dual function below.
        /// </summary>
        /// <param name="pEdge"></param>
        /// <param name="rConEdges"></param>
        /// <returns></returns>
        public static IwStatus FindConsecutiveEdgesSharedBySameAdjacentPolygon2(IwPolyEdge pEdge, IwTArray<IwPolyEdge> rConEdges)
        {
            // The output is reset first, so an early return always leaves it empty.
            rConEdges.ReSet();
            if (pEdge.IsLamina() || pEdge.IsWire())
                return IwStatus.Success;

            // Get the radial poly face
            // If the edge is on the boundary, it might be void
            IwPolyFace pAdjPolygon = pEdge.Radial.PolyFace;

            // When both sides of the edge lie on one face, there is no second polygon to share a
            // run with.
            if (pEdge.PolyFace == pAdjPolygon)
                return (IwStatus.Success);

            IwTArray<IwPolyEdge> CWEdges = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> CCWEdges = IwPolyEdge.Bin.RecycleArray();

            int iCycle = 0;
            var pPolyEdge = pEdge;
            bool director = false;
            // director is never set, so each walk ends only through one of its breaks: the
            // 100-step cap, a return to pEdge, a lamina edge or a different radial face.
            while (!director)
            {
                if (iCycle > 100)
                    break;

                var pEdgeCCW = pPolyEdge.CCWPolyEdge;
                if (pEdgeCCW == pEdge)
                {
                    break;
                }

                if (pEdgeCCW.IsLamina())
                    break;

                if (pEdgeCCW.Radial.PolyFace != pAdjPolygon)
                    break;

                CCWEdges.Add(pEdgeCCW);

                pPolyEdge = pEdgeCCW;

                iCycle++;
            }

            iCycle = 0;
            pPolyEdge = pEdge;
            while (!director)
            {
                if (iCycle > 100)
                    break;
                IwPolyEdge pEdgeCW = pPolyEdge.CWPolyEdge;
                if (pEdgeCW == pEdge)
                {
                    break;
                }
                if (pEdgeCW.IsLamina())
                    break;
                if (pEdgeCW.Radial.PolyFace != pAdjPolygon)
                    break;

                CWEdges.Add(pEdgeCW);
                pPolyEdge = pEdgeCW;
                iCycle++;
            }

            // A lone shared edge is not a run, so the output stays empty unless a neighbour
            // qualifies.
            if (CWEdges.Size == 0 && CCWEdges.Size == 0)
                return (IwStatus.Success);

            // The CW edges are reversed so the result is in loop order. If the CW walk found a
            // then b and the CCW walk found c then d, the result is b, a, pEdge, c, d.
            CWEdges.ReverseArray();
            rConEdges.Append(CWEdges);
            rConEdges.Add(pEdge);

            rConEdges.Append(CCWEdges);
            return (IwStatus.Success);
        }

        public static IwStatus FixConsecutiveEdgesSharedBySameAdjacentPolygon2(IwPolyFace pFace, out bool rbFixed)
        {
            rbFixed = false;
            // The edge list is taken once before any deletion. alreadyMerged stops edges already
            // in a handled run from being walked again.
            IwTArray<IwPolyEdge> oPolyEdges = IwPolyEdge.Bin.RecycleArray();
            IwPolyBrep polyBrep = pFace.PolyBrep;
            pFace.GetPolyEdges(oPolyEdges);
            int numEdges = oPolyEdges.Size;
            IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> DeletedPolyEdges = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyVertex> oDeletedVertices = IwPolyVertex.Bin.RecycleArray();
            var alreadyMerged = new System.Collections.Generic.HashSet<IwPolyEdge>();
            for (int i = 0; i < numEdges; i++)
            {
                var pPolyEdge = oPolyEdges[i];
                if (!alreadyMerged.Contains(pPolyEdge))
                {
                    var sStatus = FindConsecutiveEdgesSharedBySameAdjacentPolygon2(pPolyEdge, polyEdges);
                    if (polyEdges.Size > 0)
                    {
                        int j = polyEdges.Size;
                        for (int k = 0; k < j; k++)
                        {
                            var b = alreadyMerged.Add(polyEdges[k]);
                        }

                        // Need to remove all the start vertices of these edges except one
                        oDeletedVertices.ReSet();
                        // The end vertices of all edges except the last are collected. Because the
                        // run is in loop order, these are the joints inside the run. A run of 3
                        // edges gives 2 vertices, and its two outer endpoints stay.
                        for (int k = 0; k < j - 1; k++)
                        {
                            oDeletedVertices.Add(polyEdges[k].EndVertex);
                        }

                        j = oDeletedVertices.Size;

                        // Let the delete tool do the work, this should remove the duplicate edges
                        for (int k = 0; k < j; k++)
                        {
                            IwPolyVertex lVertex = oDeletedVertices[k];
                            polyBrep.DeleteTopologicalVertex(lVertex, DeletedPolyEdges);
                        }
                        // Set when any run is found, even if deleting its vertices changes
                        // nothing.
                        rbFixed = true;
                    }
                    else
                    {
                        var bl = alreadyMerged.Add(pPolyEdge);
                    }
                }
            }
            return (IwStatus.Success);
        }

        /// <summary>
        /// Draw the mesh.
        /// 1: Point numbers
        /// 2: Boundary Lines
        /// 3: Inside Lines
        /// 5: Ages
        /// </summary>
        public override void Draw(int flag)
        {
            IwExtent3d meshExtent = new IwExtent3d();
            PolyBrep.CalculateBoundingBox(ref meshExtent);
            // Label height scales with the bounding-box diagonal: 1/100 of it for vertex labels
            // and 1/1000 for edge labels.
            double textSize = meshExtent.DiagonalVector.Length();

            Gfx.Erase();

            // Apart from flags 2 and 3, the whole brep is drawn, and faces missing from quadAgeMap
            // are highlighted in yellow.
            if (flag != 2 && flag != 3)
            {
                PolyBrep.Draw();
                IwTArray<IwPolyFace> oQuads = new IwTArray<IwPolyFace>();
                PolyBrep.GetPolyFaces(oQuads);
                foreach (IwPolyFace poly in oQuads)
                {
                    if (!quadAgeMap.ContainsKey(poly))
                    {
                        Gfx.Yellow();
                        poly.Draw();
                    }
                }
            }
            if (flag == 1) // Point numbers
            {
                IwTArray<IwPolyVertex> gPolyVertices = new IwTArray<IwPolyVertex>();
                PolyBrep.GetPolyVertices(gPolyVertices);
                foreach (IwPolyVertex polyVertex in gPolyVertices)
                {
                    StringBuilder s = new StringBuilder();
                    var k = s.AppendFormat("{0}", polyVertex.UserIndex1);
                    Gfx.DrawString(s.ToString(), polyVertex.Point, textSize / 100.0);
                }
            }
            if (flag == 2 || flag == 3) // Boundary and Inside lines
            {
                IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                PolyBrep.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    int a0 = MyExtensionsQuadTess.GetAge(polyEdge.StartVertex);
                    int a1 = MyExtensionsQuadTess.GetAge(polyEdge.EndVertex);

                    // Only edges with at least one endpoint of nonzero age are drawn, in red.
                    if ((a0 != 0 || a1 != 0))
                    {
                        polyEdge.EvaluatePoint(0.3, out IwVector3d pos);
                        Gfx.Red();
                        StringBuilder s = new StringBuilder();

                        polyEdge.Draw();
                        if (flag == 3)
                            Gfx.DrawString(s.ToString(), pos, textSize / 1000);
                    }
                }
            }

            if (flag == 5) // Ages
            {
                IwTArray<IwPolyVertex> gPolyVertices = new IwTArray<IwPolyVertex>();
                PolyBrep.GetPolyVertices(gPolyVertices);
                int size = gPolyVertices.Size;
                for (int i = 0; i < size; ++i)
                {
                    IwPolyVertex polyVertex = gPolyVertices[i];

                    int age = MyExtensionsQuadTess.GetAge(polyVertex);

                    StringBuilder sv = new StringBuilder();
                    var k = sv.AppendFormat("{0}", age);
                    Gfx.DrawString(sv.ToString(), polyVertex.Point, textSize / 100.0);
                }
            }
        }

        /// <summary>
        /// Draws the brep, then marks each face in quadAgeMap with a blue point at the mean of its
        /// vertex points. For example, corners (0,0), (2,0), (2,2) and (0,2) give (1,1).
        /// </summary>
        public override void Draw()
        {
            IwExtent3d meshExtent = new IwExtent3d();
            PolyBrep.CalculateBoundingBox(ref meshExtent);
            double textSize = meshExtent.DiagonalVector.Length();

            PolyBrep.Draw();
            Gfx.Blue();
            IwTArray<IwPolyVertex> vertsCounter = new IwTArray<IwPolyVertex>();
            foreach (var kvp in this.quadAgeMap)
            {
                kvp.Key.GetPolyVertices(vertsCounter);
                IwVector3d sum = IwVector3d.Zero;
                foreach (IwPolyVertex vert in vertsCounter)
                {
                    sum = sum + vert.Point;
                }
                sum /= vertsCounter.Size;
                sum.Draw();
            }
            Gfx.Show(false);
        }
    }
}
