/*
 * Paves the faces of a polygonal brep with quads ring by ring, classifies paving nodes by the
 * turning angle at each vertex, tidies the finished mesh and draws debug views of it.
 * PaveFacesOnMeshWithQuads drives the work: it calls StartupPaving, then calls GeneratePavedMesh
 * repeatedly with the boundary of the first seed face, stopping on a ring limit or a
 * boundary-growth check, and finally runs a chain of brep cleanup operations. ClassifyNode maps
 * the angle from ComputeNodeAngle onto row classes. The two static helpers collapse runs of
 * consecutive edges that a face shares with one neighbour. The members share state in PolyBrep,
 * quadFaces, quadAgeMap, boundaryEdges and CurrentPaveLevel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using static Teltazo.SolidsSharp.Core.IwExtent3d;
using static Teltazo.SolidsSharp.BrepOperations.NodeClassification;
namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessHardSurface : IwQuadTessellatorCommon
    {
        /// <summary>
        /// Measures the angle at the start vertex of an edge, from that edge to its clockwise
        /// neighbour, counter-clockwise about the vertex normal. Both edge vectors are first
        /// projected onto the plane of the unit normal. Any degenerate input (an invalid or zero
        /// normal, or a vector that projects to zero) gives 180, which callers treat as a straight
        /// boundary.
        /// </summary>
        internal double ComputeEdgeAngleDeg(IwPolyEdge reflectedEdge)
        {
            var processedEdge = reflectedEdge;
            var comprisingEdge = processedEdge.CWPolyEdge;
            bool isInvalid;
            IwVector3d normal = ComputeVertexNormal(processedEdge, out isInvalid);
            if (isInvalid)
            {
                IwAssert.Message("dip: Invalid Normal");
                return 180.0;
            }
            if (normal.IsZeroVector())
            {
                return 180.0;
            }
            // The normal must be unit length before ProjectToPlane, so that the projections drop
            // exactly the out-of-plane part of each vector.
            normal.Unitize();
            IwVector3d reflectedVector = processedEdge.CCWVector.ProjectToPlane(normal);
            IwVector3d comprisingVector = comprisingEdge.CWVector.ProjectToPlane(normal);
            // A projection is zero when an edge runs parallel to the normal; such an edge has no
            // in-plane direction to measure.
            if (normal.IsZeroVector() || reflectedVector.IsZeroVector() || comprisingVector.IsZeroVector())
            {
                IwAssert.Message("dip: null Vectors/Normal?");
                return 180.0;
            }
            return normal.CCWPositiveAngleBetweenInDegrees(reflectedVector, comprisingVector);
        }
        /// <summary>
        /// Buckets the node angle by testing upper bounds in ascending order, so the first bound
        /// that the angle does not exceed decides the class. Each bound is a multiple of 90 degrees
        /// widened by its tolerance. The fallback angle of 180 therefore lands in RowSide whenever
        /// 180 lies inside the tolerance window around 180.
        /// </summary>
        internal override void ClassifyNode(IwPavingNode node)
        {
            node.AngleAtStartDeg = ComputeNodeAngle(node);
            var angle = node.AngleAtStartDeg;

            if (angle <= 90.0 + RowEndTolDeg)
            {
                node.NodeClass = RowEnd;
            }
            // - - - - Row End/Side - - - 
            else if (angle <= 180.0 - RowSideLowerTolDeg)
            {
                node.NodeClass = RowEndOrSide;
            }
            // - - - - Row Side- - - - 
            else if (angle <= 180.0 + RowSideUpperTolDeg)
            {
                node.NodeClass = RowSide;
            }
            else if (angle <= 270.0 - RowCornerLowerTolDeg)
            {
                // In the band between side and corner, a node with three edges counts as a plain
                // side. Other nodes stay ambiguous as RowSideOrCorner.
                if (node.NumEdges == 3)
                    node.NodeClass = RowSide;
                else
                    node.NodeClass = RowSideOrCorner;
            }
            else if (angle <= 270.0 + RowCornerUpperTolDeg)
            {
                node.NodeClass = RowCorner;
            }
            else if (angle < 360.0 - RowReversalTolDeg)
            {
                // Near a full turn, a node with more than two edges is taken as a corner. Only a
                // node with two edges may still be a reversal.
                if (node.NumEdges > 2)
                    node.NodeClass = RowCorner;
                else
                    node.NodeClass = RowCornerOrReversal;
            }
            else
            {
                node.NodeClass = RowReversal;
            }

            // The Age-0 maximal edge concept does not handle the following case
            // where one of the sides is a valence 2 vertex.
            // Correct here by overriding to a RowEnd.

            if (node.PolyEdge.StartVertex.GetAge() == 0)
            {
                if (node.PolyEdge.CWPolyEdge.StartVertex.GetAge() == 1)
                {
                    node.NodeClass = RowEnd;
                }
            }
        }
        public override double ComputeNodeAngle(IwPavingNode node)
        {
            return ComputeEdgeAngleDeg(node.PolyEdge);
        }
        /// <summary>
        /// Deletes the quad records of the faces on both sides of the edge and then asks the brep
        /// to merge those faces across the edge. It returns early when the edge has no face. The
        /// result of the merge is not checked.
        /// </summary>
        private void RemoveEdgeBetweenCoplanarQuads(IwPolyEdge edgeOfPavingLeftIn)
        {
            if (edgeOfPavingLeftIn.PolyFace == null)
            {
                return;
            }
            RemoveQuad(edgeOfPavingLeftIn.PolyFace);
            IwPolyEdge rad = edgeOfPavingLeftIn.Radial;
            if (rad != null)
            {
                RemoveQuad(rad.PolyFace);
            }
            IwTArray<IwPolyEdge> tmp = new IwTArray<IwPolyEdge>();
            bool ok = PolyBrep.RemoveEdgeBetweenCoplanarFaces(edgeOfPavingLeftIn, true, tmp);
        }
        /// <summary>
        /// Paves every face of the given brep. On a boundary blow-up it sets
        /// growingBoundaryProblem, deletes the seed faces and returns without cleanup. When
        /// GeneratePavedMesh reports a problem it asserts and returns, also without cleanup.
        /// </summary>
        public void PaveFacesOnMeshWithQuads(IwPolyBrep polyBrep, out bool problemFound, out bool growingBoundaryProblem)
        {
            growingBoundaryProblem = false;
            problemFound = false;

            var faces = polyBrep.GetPolyFaces();

            // Accumulates the union of all face boxes. Union writes into extTemp1, which is then
            // copied back into the running extent.
            IwExtent3d commonBoundsForFaces = default(IwExtent3d);
            commonBoundsForFaces.Init();

            IwExtent3d extTemp1 = default(IwExtent3d);
            IwExtent3d extTemp2 = default(IwExtent3d);

            foreach (var f in faces)
            {
                f.CalculateBoundingBox(ref extTemp2);
                commonBoundsForFaces.Union(extTemp2, ref extTemp1);
                commonBoundsForFaces = extTemp1;
            }

            // The total edge count of the input faces is the first reference value for the
            // boundary-growth check inside the loop.
            int numInitialBoundaryEdges = 0;
            foreach (var f in faces)
            {
                var numPolyEdges = f.GetNumberOfPolyEdges();
                numInitialBoundaryEdges += numPolyEdges;
            }

            StartupPaving(polyBrep);

            // The seed faces start as a copy of the input face list. The same array is used for
            // the ring limit, the growth check and the boundary of each step.
            IwTArray<IwPolyFace> seedFaces = new IwTArray<IwPolyFace>();
            int num = seedFaces.Append(faces);

            // The post-increment test lets the loop run at most 1000 times, for cp values 0 to
            // 999.
            for (int cp = 0; cp++ < 1000;)
            {
                CurrentPaveLevel++;
                // A positive NumberRings caps the number of paving levels. When the cap is passed,
                // the remaining seed faces are deleted before the loop ends.
                if (NumberRings > 0)
                {
                    if (CurrentPaveLevel > NumberRings)
                    {
                        PolyBrep.DeletePolyFaces(seedFaces, false, true, true);
                        break;
                    }
                }
                int numBoundaryAtStep = 0;
                foreach (var f in seedFaces)
                {
                    numBoundaryAtStep += f.GetNumberOfPolyEdges();
                }
                // Aborts when the seed boundary has grown past three times the reference and past
                // 40 edges. With a reference of 30, a step with 80 edges aborts (80 > 90 is false,
                // so 100 edges would be needed), while a step with 95 edges does abort.
                if (numBoundaryAtStep > numInitialBoundaryEdges * 3 && numBoundaryAtStep > 40)
                {
                    IwAssert.Message("Paving: crazy # of outboundary Edges");
                    growingBoundaryProblem = true;
                    PolyBrep.DeletePolyFaces(seedFaces, false, true, true);
                    return;
                }
                else if (numBoundaryAtStep < numInitialBoundaryEdges)
                {
                    numInitialBoundaryEdges = Math.Max(20, numBoundaryAtStep);
                }
                // Only the edges of the first seed face become the working boundary for this
                // paving step.
                boundaryEdges.ReSet();
                seedFaces[0].GetPolyEdges(boundaryEdges);

                bool hopelessStatus = false;
                GeneratePavedMesh(out problemFound, out hopelessStatus);

                // The hopeless flag is checked before problemFound, so a hopeless step leaves the
                // loop and still reaches cleanup even when problemFound is also set.
                if (hopelessStatus)
                    break;
                if (problemFound)
                {
                    IwAssert.Fails();
                    return;
                }
            }

            PolyBrep.RemoveValence2VerticesAndDeleteDuplicateFaces();

            var tmpArray1 = IwPolyEdge.Bin.RecycleArray();
            var tmpArray3 = IwPolyVertex.Bin.RecycleArray();

            var resultFaces = new IwTArray<IwPolyFace>();
            PolyBrep.GetPolyFaces(resultFaces);
            var resultFacesCount = resultFaces.Size;

            bool deletedFaces = false;
            // Walks a snapshot of the result faces. When a face has more edges than the vertices
            // GetPolyVertices reports for it, the face is dropped from quadFaces and deleted.
            // Every other face has its runs of edges shared with one neighbour collapsed.
            for (int i = 0; i < resultFacesCount; i++)
            {
                var pFace = resultFaces[i];

                var edgeCount = pFace.GetNumberOfPolyEdges();
                pFace.GetPolyVertices(tmpArray3);

                if (edgeCount > tmpArray3.Size)
                {
                    if (quadFaces.FindElement(pFace, out var index))
                    {
                        quadFaces.RemoveAt(index);
                    }
                    PolyBrep.DeletePolyFace(pFace, false, true, true);
                    deletedFaces = true;
                    continue;
                }

                var ok = FixConsecutiveEdgesSharedBySameAdjacentPolygon2(pFace, out var fixed_);
            }
            // Deleting faces opens holes in the brep, so the brep is sewn again with its own
            // tolerance before the remaining cleanup runs.
            if (deletedFaces)
            {
                PolyBrep.Sew(PolyBrep.Tolerance, true, false, true, out var resultNumberOriginalEdgesLeftToSew, out var resultNumberEdgesArtificiallySplit, false, false);
            }

            // Runs the topology cleanups in this order, then repeats valence-2 removal, because
            // splitting five-sided faces can leave new vertices of valence 2.
            PolyBrep.RemoveHShapedEdges();
            PolyBrep.SplitFiveSidedFaces();
            PolyBrep.RemoveValence2VerticesAndDeleteDuplicateFaces();

            var ok3 = PolyBrep.CleanDiamondPolygons();

            TakeAShot(PolyBrep.GetPolyVertices(), 1, true);
        }


        /// <summary>
        /// Collects the maximal run of consecutive edges of the edge's face whose radial face is
        /// the same neighbour as the given edge, ordered counter-clockwise around the face. The
        /// output is left empty for lamina or wire edges, for an edge whose two sides belong to the
        /// same face, and for a run made of the given edge alone.
        /// </summary>
        public static IwStatus FindConsecutiveEdgesSharedBySameAdjacentPolygon2(IwPolyEdge pEdge, IwTArray<IwPolyEdge> rConEdges)
        {
            rConEdges.ReSet();
            if (pEdge.IsLamina() || pEdge.IsWire())
                return IwStatus.Success;
            IwPolyFace adjFace = pEdge.Radial.PolyFace;
            if (pEdge.PolyFace == adjFace)
                return IwStatus.Success;
            IwTArray<IwPolyEdge> edgesBefore = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> edgesAfter = IwPolyEdge.Bin.RecycleArray();
            int count = 0;

            // start with edge and go Counter-Clocwise around the face

            IwPolyEdge curEdge = pEdge;
            bool break2 = false;
            // break2 is never set, so this walk ends only at one of the breaks. Each walk stops
            // after 101 collected edges. An edge is checked for lamina before its Radial is read.
            for (; !break2;)
            {
                if (count > 100)
                    break; // "don't run forever"
                var ceCCWed = curEdge.CCWPolyEdge;
                if (ceCCWed == pEdge)
                    break;                                      // "got back to the start edge, we are done"
                if (ceCCWed.IsLamina())
                    break;
                if (ceCCWed.Radial.PolyFace != adjFace)
                    break;
                edgesBefore.Add(ceCCWed);
                curEdge = ceCCWed;
                count++;
            }

            count = 0;
            curEdge = pEdge;

            // now go clockwise around face

            for (; !break2;)
            {
                if (count > 100)
                    break; // "don't run forever"
                var ceCWed = curEdge.CWPolyEdge;
                if (ceCWed == pEdge)
                    break;                                      // "got back to the start edge, we are done"
                if (ceCWed.IsLamina())
                    break;
                if (ceCWed.Radial.PolyFace != adjFace)
                    break;
                edgesAfter.Add(ceCWed);
                curEdge = ceCWed;
                count++;
            }
            // A lone shared edge needs no merging, so the output stays empty rather than holding
            // only the start edge.
            if (edgesAfter.Size == 0)
            {
                if (edgesBefore.Size == 0)
                    return IwStatus.Success;
            }

            // now order them for return CCW around the face

            if (edgesAfter.Size > 0)
            {
                edgesAfter.ReverseArray();
                var nop = rConEdges.Append(edgesAfter);
            }
            rConEdges.Add(pEdge);
            if (edgesBefore.Size > 0)
            {
                var nop = rConEdges.Append(edgesBefore);
            }
            return IwStatus.Success;
        }
        /// <summary>
        /// Deletes the vertices inside each run of consecutive edges that the face shares with one
        /// neighbour, so each run is reduced to a single edge. rbFixed reports whether any run was
        /// found. The method always returns Success.
        /// </summary>
        public static IwStatus FixConsecutiveEdgesSharedBySameAdjacentPolygon2(IwPolyFace pFace, out bool rbFixed)
        {
            rbFixed = false;

            IwTArray<IwPolyEdge> localEdges = IwPolyEdge.Bin.RecycleArray();

            IwPolyBrep pBody = pFace.PolyBrep;
            pFace.GetPolyEdges(localEdges);
            int nedges = localEdges.Size;
            IwTArray<IwPolyEdge> removedEdges = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> moreRemovedEdges = IwPolyEdge.Bin.RecycleArray();

            IwTArray<IwPolyVertex> vertArray = IwPolyVertex.Bin.RecycleArray();

            // The edge list is a snapshot taken before any deletions. Every edge of a processed
            // run, and every edge without a run, goes into this set so that it is not looked up
            // again.
            HashSet<IwPolyEdge> broDontGetNone = new HashSet<IwPolyEdge>();

            for (int iEdge = 0; iEdge < nedges; iEdge++)
            {
                var rEdge = localEdges[iEdge];
                if (broDontGetNone.Contains(rEdge))
                    continue;

                var ok = FindConsecutiveEdgesSharedBySameAdjacentPolygon2(rEdge, removedEdges);
                if (removedEdges.Size > 0)
                {
                    int sizeRemoved = removedEdges.Size;
                    for (int i = 0; i < sizeRemoved; i++)
                    {
                        broDontGetNone.Add(removedEdges[i]);
                    }

                    // Only the end vertices of the run's edges, except the last one, lie between
                    // two shared edges. For the run e1, e2, e3, these are the end vertices of e1
                    // and e2.
                    vertArray.ReSet();
                    for (int j = 0; j < sizeRemoved - 1; j++)
                        vertArray.Add(removedEdges[j].EndVertex);
                    var nVertices = vertArray.Size;

                    for (int iRemoved = 0; iRemoved < nVertices; iRemoved++)
                    {
                        IwPolyVertex pVtxep = vertArray[iRemoved];
                        pBody.DeleteTopologicalVertex(pVtxep, moreRemovedEdges);
                    }
                    rbFixed = true;
                }
                else
                {
                    broDontGetNone.Add(rEdge);
                }
            }
            return IwStatus.Success;
        }
        /// <summary>
        /// Draws debug views chosen by flag. Every flag except 2 and 3 draws the brep, with faces
        /// missing from quadAgeMap drawn in yellow. Flag 1 adds UserIndex1 labels, flags 2 and 3
        /// draw in red each edge that has at least one endpoint of nonzero age, and flag 5 adds
        /// vertex age labels. Text sizes scale with the diagonal of the bounding box. Unlike
        /// Draw(), this method does not call Gfx.Show.
        /// </summary>
        public override void Draw(int flag)
        {
            IwExtent3d extTemp = new IwExtent3d();
            PolyBrep.CalculateBoundingBox(ref extTemp);
            var dim = extTemp.DiagonalVector.Length();

            Gfx.Erase();

            if (flag != 2 && flag != 3)
            {
                PolyBrep.Draw();

                IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
                PolyBrep.GetPolyFaces(faces);

                foreach (var face in faces)
                {
                    if (!quadAgeMap.ContainsKey(face))
                    {
                        Gfx.Yellow();
                        face.Draw();
                    }
                }
            }
            if (flag == 1)
            {
                IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
                PolyBrep.GetPolyVertices(vertices);
                foreach (var node in vertices)
                {
                    StringBuilder s = new StringBuilder();
                    s.AppendFormat("{0}", node.UserIndex1);
                    Gfx.DrawString(s.ToString(), node.Point, dim / 100);
                }
            }
            if (flag == 2 || flag == 3)
            {
                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                PolyBrep.GetPolyEdges(edges);
                foreach (var edge in edges)
                {
                    if (edge.StartVertex.GetAge() != 0 || edge.EndVertex.GetAge() != 0)
                    {
                        edge.EvaluatePoint(0.3, out var midBasePoint);

                        Gfx.Red();

                        StringBuilder ss = new StringBuilder();
                        edge.Draw();
                        if (flag == 3)
                        {
                            Gfx.DrawString(ss.ToString(), midBasePoint, dim / 1000);
                        }
                    }
                }
            }
            if (flag == 5)
            {
                IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
                PolyBrep.GetPolyVertices(vertices);
                var nv = vertices.Size;
                for (int i = 0; i < nv; i++)
                {
                    var v = vertices[i];

                    var age = v.GetAge();

                    StringBuilder s = new StringBuilder();
                    s.AppendFormat("{0}", age);
                    Gfx.DrawString(s.ToString(), v.Point, dim / 100);
                }
            }
        }
        /// <summary>
        /// Draws the brep over the current picture without erasing it. For each quad in quadAgeMap
        /// it draws a blue point at the average of the quad's corner points, then draws the edges
        /// from GetBadSizedEdges and shows the result.
        /// </summary>
        public override void Draw()
        {
            IwExtent3d extTemp = new IwExtent3d();
            PolyBrep.CalculateBoundingBox(ref extTemp);
            var dim = extTemp.DiagonalVector.Length();

            PolyBrep.Draw();

            Gfx.Blue();

            IwTArray<IwPolyVertex> corners = new IwTArray<IwPolyVertex>();

            foreach (var pf in quadAgeMap)
            {
                var quad = pf.Key;

                quad.GetPolyVertices(corners);

                IwVector3d centroid = IwVector3d.Zero;

                foreach (var pv in corners)
                {
                    centroid = centroid + pv.Point;
                }
                centroid = centroid / corners.Size;
                centroid.Draw();
            }
            IwPolyEdge.DrawArray(GetBadSizedEdges());
            Gfx.Show();
        }
    }

}
