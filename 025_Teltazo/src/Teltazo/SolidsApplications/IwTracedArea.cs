/*
 * Re-meshes a patch of polygon faces taken from an IwQuadWrapAreaExec so that it becomes a clean
 * grid of mostly four-sided faces. The constructor registers the starting faces and adds the area
 * to Exec.Areas. RepaveFlowTransitionArea is the entry point: it sends four-sided areas to the
 * square or unequal repave and three- or five-sided areas to Fixup3And5SidedArea. Each repave
 * collects the area's interior edges and removes them from Exec.OrigPoly, leaving one large face
 * inside the BoundaryEdges loop. It then clears FacesInArea and paves that face recursively, each
 * time choosing the boundary side with the lowest ComputePaveQualityScore. It then rebuilds the
 * boundary with CreateBoundaryEdges and smooths the vertices. FacesInArea, BoundaryEdges and
 * Exec.OrigPoly are the state these steps share, and they must stay in step with each other.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

using Teltazo.SolidsSharp;

namespace Teltazo.SolidsApplications
{
    public partial class IwTracedArea : IwAObject
    {
        /// <summary>
        /// Shared by every instance and incremented once per construction, so successive areas get
        /// NodeNumber 1, 2, 3 and so on.
        /// </summary>
        public static int Counter;

        /// <summary>
        /// Only stored here; this class never reads it itself.
        /// </summary>
        public bool CanConvertToQuads { get; set; }

        public AreaType TypeOfArea { get; set; }

        public IwQuadWrapAreaExec Exec { get; set; }

        public HashSet<IwPolyFace> FacesInArea { get; set; }

        /// <summary>
        /// Ordered sides of the area's outer loop; for four-sided areas index 0..3 is read as
        /// bottom, right, top, left by the accessors below.
        /// </summary>
        public IwTArray<IwBoundaryEdge> BoundaryEdges { get; set; }

        public IwBSplineSurface ApproximatingSurface { get; set; }

        public IwBSplineSurface FinalSurface { get; set; }
        
        public HashSet<IwPolyVertex> AveragedVertices = new HashSet<IwPolyVertex>();

        public IwPolyBrep SubsetBrep { get; set; }
        /// <summary>
        /// Starts as an empty one-to-one relation; this class never fills or reads it.
        /// </summary>
        public IwRelation<object, object> OrigToSubsetRel { get; set; } = new IwRelation<object, object>(IwRelationCardinalityType.OneToOne);

        public IwTracedArea(IwQuadWrapAreaExec exec, IEnumerable<IwPolyFace> startingFaces)
        {
            // The counter is incremented before assignment, so the first area created gets
            // NodeNumber 1 rather than 0.
            Counter++;
            NodeNumber = Counter;
            Exec = exec;
            // Both collections exist before any face is added, and each repave later reuses them.
            BoundaryEdges = new IwTArray<IwBoundaryEdge>();
            FacesInArea = new HashSet<IwPolyFace>();

            foreach (var pf in startingFaces)
            {
                // AddFace reports failure with false; construction raises an assert but still goes
                // on with the remaining faces.
                if (AddFace(pf) == false)
                {
                    IwAssert.Fails();
                }
            }

            // The area is registered with the executor only after all its starting faces have been
            // processed.
            Exec.Areas.Add(this);
        }

        /// <summary>
        /// These accessors index straight into BoundaryEdges, so they assume at least four sides
        /// have been built.
        /// </summary>
        public IwBoundaryEdge BottomEdge => BoundaryEdges[0];
        public IwBoundaryEdge RightEdge => BoundaryEdges[1];
        public IwBoundaryEdge TopEdge => BoundaryEdges[2];
        public IwBoundaryEdge LeftEdge => BoundaryEdges[3];
        public int BottomEdgeCount => BoundaryEdges[0].Edges.Size;
        public int RightEdgeCount => BoundaryEdges[1].Edges.Size;
        public int TopEdgeCount => BoundaryEdges[2].Edges.Size;
        public int LeftEdgeCount => BoundaryEdges[3].Edges.Size;

        /// <summary>
        /// Replaces all faces inside a four-sided area whose opposite sides have equal edge counts
        /// with a freshly paved grid. The boundary polyedges themselves are kept.
        /// </summary>
        public void RepaveSquareFourSided()
        {
            // Every polyedge on the outer loop goes into a set so the removal pass below can skip
            // it.
            HashSet<IwPolyEdge> boundaryEdges = new HashSet<IwPolyEdge>();
            foreach (var be in BoundaryEdges)
            {
                foreach (var e in be.Edges)
                {
                    boundaryEdges.Add(e);    
                }
            }

            // An interior edge and its Radial twin are the same mesh edge, so only the first of
            // each pair is queued. For example, if e is seen first, e is queued and its twin r is
            // skipped later because r.Radial == e. Edges with no Radial lie on an open border and
            // are never removed.
            HashSet<IwPolyEdge> edgesToRemove = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            foreach (var pf in FacesInArea)
            {
                pf.GetPolyEdges(polyEdges);
                foreach (var pe in polyEdges)
                {
                    if (!boundaryEdges.Contains(pe) && pe.Radial != null)
                    {
                        if (!edgesToRemove.Contains(pe.Radial))
                        {
                            edgesToRemove.Add(pe);
                        }
                    }
                }
            }

            // Faces are detached from the optimizer before RemoveEdges changes them in OrigPoly.
            DisconnectFacesFromOptimizer();
            Exec.OrigPoly.RemoveEdges(edgesToRemove);
            
            // The old faces no longer exist after the edge removal; RecursivePave4Sided registers
            // the faces it creates through AddFace.
            FacesInArea.Clear();

            RecursivePave4Sided();

            // Paving changes the loop, so the sides are rebuilt before smoothing uses them.
            CreateBoundaryEdges(10000);
            SmoothVerticesOnMesh(10, 0.5);

            // Any three-sided face left by paving is reported with an empty assert message; the
            // mesh is left as it is.
            foreach (var pf in FacesInArea)
            {
                if (pf.GetNumberOfPolyEdges() == 3)
                {
                    IwAssert.Message("");
                }
            }
        }

        /// <summary>
        /// Decides whether an area whose opposite sides differ in edge count already holds an
        /// acceptable corner transition. If it does not, the method equalizes opposite sides and
        /// repaves it as a square.
        /// </summary>
        public void RepaveUnequalFourSided()
        {
            // Raises an assert when there are not four sides, but execution continues, and later
            // code indexes sides 0..3.
            if (BoundaryEdges.Size != 4)
            {
                IwAssert.Fails();
            }

            // Walks every non-quad face. triangleFound is set for any three-edged face, any face
            // with more than five edges, and any other non-quad that fails the transition test.
            // num4NodeCount counts faces that pass the test.
            int num4NodeCount = 0;
            bool triangleFound = false;
            foreach (var pf in FacesInArea)
            {
                var num = pf.GetNumberOfPolyEdges();
                if(num == 3) triangleFound = true;
                if (num != 4)
                {
                    if (num > 5)
                    {
                        triangleFound = true;
                    }
                    var pes = pf.GetPolyEdges();
                    int counter4 = 0;
                    int counter2 = 0;
                    foreach (var pe in pes)
                    {
                        // For each edge of the face, the valence of its start vertex decides what
                        // it counts toward: valence 4 raises counter4, and valence 3 raises
                        // counter2 only when the corner is nearly straight, between 150 and 210
                        // degrees.
                        var i = pe.StartVertex.ComputeValence();
                        if (i == 4)
                        {
                            counter4++;
                        }
                    
                        if (i == 3)
                        {
                            var angle = pe.CalculatePositiveCCWAngleDeg();
                            if (angle >= 180 - 30.0 && angle <= 180 + 30.0)
                            {
                                counter2++;
                            }
                        }
                    }

                    // A face passes as a transition face only with exactly one nearly straight
                    // valence-3 corner and exactly four valence-4 corners. A triangle can have at
                    // most three corners, so it never passes.
                    if (counter2 == 1 && counter4 == 4)
                    {
                        num4NodeCount++;
                    }
                    else
                    {
                        triangleFound = true;
                    }
                }
            }

            // The area is left unchanged only when exactly one transition face exists and no other
            // face was flagged.
            if (num4NodeCount == 1)
            {
                // The FacesInArea already have quad transition in the corner.  No changes needed.
                if (!triangleFound)
                {
                    return;
                }
            }

            int bottomCount = BoundaryEdges[0].Edges.Size;
            int rightCount = BoundaryEdges[1].Edges.Size;
            int topCount = BoundaryEdges[2].Edges.Size;
            int leftCount = BoundaryEdges[3].Edges.Size;

            // A quad corner is possible when one pair of opposite sides has one edge each and the
            // other pair has a 2:1 ratio. For example, bottom 1, top 1, right 4, left 2 qualifies,
            // while right 3, left 2 does not.
            bool quadCornerPossible = false;
            if (bottomCount == 1 && topCount == 1)
            {
                if (rightCount == leftCount*2 || rightCount*2 == leftCount)
                {
                    quadCornerPossible = true;
                }
            }
            if (rightCount == 1 && leftCount == 1)
            {
                if (bottomCount == topCount*2 || bottomCount*2 == topCount)
                {
                    quadCornerPossible = true;
                }
            }

            // In that case the area is left alone if every face already has five edges. One face
            // with any other count forces the repave.
            if (quadCornerPossible)
            {
                bool not5Count = false;
                foreach (var pf in FacesInArea)
                {
                    if (pf.GetNumberOfPolyEdges() != 5)
                    {
                        not5Count = true;
                    }
                }

                if (!not5Count)
                {
                    return;
                }
            }
        
            // Bottom is matched against top, and right against left, so the following square
            // repave sees equal opposite counts.
            SyncronizeBoundaryEdges(BoundaryEdges[0], BoundaryEdges[2]);
            SyncronizeBoundaryEdges(BoundaryEdges[1], BoundaryEdges[3]);

            RepaveSquareFourSided();
        }

        /// <summary>
        /// Makes two opposite sides have the same edge count by repeatedly splitting the largest
        /// edge on the shorter side. For example, sides with 5 and 3 edges cause two splits on the
        /// 3-edge side. Each loop ends only if SplitLargestEdge grows the count it tests.
        /// </summary>
        public void SyncronizeBoundaryEdges(IwBoundaryEdge edge, IwBoundaryEdge oppositeEdge)
        {
            if (edge.Edges.Size == oppositeEdge.Edges.Size)
            {
                return;
            }

            while (edge.Edges.Size > oppositeEdge.Edges.Size)
            {
                oppositeEdge.SplitLargestEdge();
            }

            while (oppositeEdge.Edges.Size > edge.Edges.Size)
            {
                edge.SplitLargestEdge();
            }
        }

        /// <summary>
        /// Single-face areas and null face sets are never repaved.
        /// </summary>
        public void RepaveFlowTransitionArea()
        {
            if (FacesInArea == null) return;
            
            // A four-sided area needs at least two faces. Equal opposite side counts go to the
            // square repave; anything else goes to the unequal-side check.
            if (FacesInArea.Count >= 2 && IsFourSided())
            {
                IwBoundaryEdge topOrBottom = BoundaryEdges.FirstElement;
                IwBoundaryEdge leftOrRight = BoundaryEdges[1];
                IwBoundaryEdge oppTopOrBottom = BoundaryEdges[2];
                IwBoundaryEdge oppLeftOrRight = BoundaryEdges[3];

                if (topOrBottom.Edges.Size == oppTopOrBottom.Edges.Size &&
                    leftOrRight.Edges.Size == oppLeftOrRight.Edges.Size)
                {
                    RepaveSquareFourSided();
                }
                else
                {
                    RepaveUnequalFourSided();
                }
            }
            else if (FacesInArea.Count > 1 && !IsFourSided())
            {
                // Areas that are not four-sided need a closed, chained boundary. After that, only
                // ThreeSided and FiveSided types are changed; other types pass through untouched.
                if (!IsValidForRepaving())
                {
                    return;
                }
                
                if (TypeOfArea == AreaType.ThreeSided || TypeOfArea == AreaType.FiveSided)
                {
                    Fixup3And5SidedArea();
                }
            }
        }

        /// <summary>
        /// Returns false when the sides do not form a closed chain, or when a three-sided area is
        /// already exactly three quads; otherwise true.
        /// </summary>
        public bool IsValidForRepaving()
        {
            // Check for any boundary edges that do not "chain" together.
            for (int i = 0; i < BoundaryEdges.Size; i++)
            {
                var currentBE = BoundaryEdges[i];
                // GetWithWrapAround makes the last side check against the first, so the loop tests
                // the whole ring. Each side's last polyedge must step CCW directly into the next
                // side's first polyedge.
                var followingBE = BoundaryEdges.GetWithWrapAround(i + 1);
                var lastEdge = currentBE.Edges.LastElement;
                var firstEdge = followingBE.Edges.FirstElement;
                if (lastEdge.CCWPolyEdge != firstEdge)
                {
                    return false;
                }
            }
            
            // Single 3 sided triangle
            if (BoundaryEdges.Size == 3 && FacesInArea.Count == 3 && TypeOfArea == AreaType.ThreeSided)
            {
                // all4Sides is never false at the check below, because the loop returns true on
                // the first non-quad face. Reaching the check therefore means all three faces are
                // quads.
                bool all4Sides = true;
                foreach (var face in FacesInArea)
                {
                    if (face.GetNumberOfPolyEdges() != 4)
                    {
                        all4Sides = false;
                        return true;
                    }
                }
                if (all4Sides) return false;
            }

            return true;
        }

        /// <summary>
        /// Repaves a three- or five-sided area. Interior edges are removed the same way as in
        /// RepaveSquareFourSided, and paving is chosen by TypeOfArea.
        /// </summary>
        public void Fixup3And5SidedArea()
        {
            HashSet<IwPolyEdge> boundaryEdges = new HashSet<IwPolyEdge>();
            foreach (var be in BoundaryEdges)
            {
                foreach (var e in be.Edges)
                {
                    boundaryEdges.Add(e);    
                }
            }

            HashSet<IwPolyEdge> edgesToRemove = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            foreach (var pf in FacesInArea)
            {
                pf.GetPolyEdges(polyEdges);
                foreach (var pe in polyEdges)
                {
                    if (!boundaryEdges.Contains(pe) && pe.Radial != null)
                    {
                        if (!edgesToRemove.Contains(pe.Radial))
                        {
                            edgesToRemove.Add(pe);
                        }
                    }
                }
            }

            DisconnectFacesFromOptimizer();
            Exec.OrigPoly.RemoveEdges(edgesToRemove);
            
            // Valence-2 vertices are taken off the sides before paving, so side edge counts
            // reflect real corners.
            RemoveValence2VerticesFromBoundaries();
            
            FacesInArea.Clear();
            if (TypeOfArea == AreaType.ThreeSided)
            {
                RecursivePave3Sided();
            }
            else
            {
                RecursivePave5Sided();
            }

            // This step runs after paving for both three- and five-sided areas. It removes
            // leftover interior valence-3 points next to five-edged faces before the inner
            // valence-2 cleanup.
            Extend5SidedToBoundary();
            RemoveValence2VerticesFromInside();

            // The boundary is rebuilt last, because the steps above insert and remove vertices.
            CreateBoundaryEdges(10000);
            
            SmoothVerticesOnMesh(10, 0.5);
        }

        /// <summary>
        /// Repeats passes until none makes a change. Each pass looks for an interior valence-3
        /// vertex that starts an edge into a five-edged face, and splits that face. After any
        /// change it restarts the scan, since the vertex list and boundary are stale.
        /// </summary>
        public void Extend5SidedToBoundary()
        {
            CreateBoundaryEdges(10000);
            bool done = false;
            while (!done)
            {
                done = true;
                foreach (var polyVertex in GetInteriorVertices())
                {
                    if (polyVertex.ComputeValence() == 3)
                    {
                        IwTArray<IwPolyEdge> outEdges = new IwTArray<IwPolyEdge>();
                        polyVertex.GetStartingPolyEdges(outEdges);
                        foreach (var outEdge in outEdges)
                        {
                            if (outEdge.PolyFace.GetNumberOfPolyEdges() == 5)
                            {
                                // The edge two CCW steps from outEdge is halved at its straight
                                // midpoint, which is not dropped onto the surface. Say the face is
                                // V,A,B,C,D with outEdge V->A. Splitting B->C at M gives six
                                // corners, and joining V to M yields two quads, V,A,B,M and
                                // M,C,D,V. V's valence rises from 3 to 4.
                                var splitEdge = outEdge.CCWPolyEdge.CCWPolyEdge;
                                IwVector3d split = (splitEdge.StartPoint + splitEdge.EndPoint)/2.0;
                                IwPolyEdge newPE;
                                IwPolyVertex newPV;
                                Exec.OrigPoly.MakeVertexSplitPolyEdge(splitEdge, split, out newPE, out newPV);
                                
                                IwPolyEdge resultPolyEdge;
                                IwPolyLoop resultPolyLoop;
                                IwPolyFace resultPolyFace;
                                splitEdge.PolyFace.MakeManifoldEdge(outEdge, splitEdge.CCWPolyEdge, false, out resultPolyEdge,
                                    out resultPolyLoop, out resultPolyFace, false);
                                
                                // The face created by the new edge is added to the area and the
                                // sides are rebuilt, then the inner loop breaks so the outer loop
                                // can start a fresh pass.
                                AddFace(resultPolyFace);
                                done = false;
                                CreateBoundaryEdges(10000);
                                break;
                                
                            }
                        }

                        if (!done) break;
                    }
                }
            }
        }

        /// <summary>
        /// Works like the parameterless version but removes edges and faces of another area, fta.
        /// Paving, boundary rebuild and smoothing still act on this instance's BoundaryEdges and
        /// FacesInArea, while the final triangle check reads fta's faces.
        /// </summary>
        public void RepaveSquareFourSided(IwTracedArea fta)
        {
            HashSet<IwPolyEdge> boundaryEdges = new HashSet<IwPolyEdge>();
            foreach (var be in fta.BoundaryEdges)
            {
                foreach (var e in be.Edges)
                {
                    boundaryEdges.Add(e);
                }
            }

            HashSet<IwPolyEdge> edgesToRemove = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            foreach (var pf in fta.FacesInArea)
            {
                pf.GetPolyEdges(polyEdges);
                foreach (var pe in polyEdges)
                {
                    if (!boundaryEdges.Contains(pe) && pe.Radial != null)
                    {
                        if (!edgesToRemove.Contains(pe.Radial))
                        {
                            edgesToRemove.Add(pe);
                        }
                    }
                }
            }

            fta.DisconnectFacesFromOptimizer();
            Exec.OrigPoly.RemoveEdges(edgesToRemove);

            fta.FacesInArea.Clear();

            RecursivePave4Sided();

            CreateBoundaryEdges(10000);
            SmoothVerticesOnMesh(10, 0.5);

            foreach (var pf in fta.FacesInArea)
            {
                if (pf.GetNumberOfPolyEdges() == 3)
                {
                    IwAssert.Message("");
                }
            }
        }

        /// <summary>
        /// Paves the single large face left inside a four-sided loop, one side per call, recursing
        /// until the face is small. It stops early on an empty boundary.
        /// </summary>
        public void RecursivePave4Sided()
        {
            int maxSides = 0;
            int minSides = 99999999;
            int numSides = 0;
            
            if (BoundaryEdges.Size == 0 || BoundaryEdges.FirstElement.Edges.Size == 0)
            {
                return;
            }
            
            var startEdge = BoundaryEdges.FirstElement.Edges.FirstElement;
            if (startEdge == null)
            {
                return;
            }

            // After edge removal, the face owning the first boundary polyedge is the large face to
            // be paved, and it is registered here.
            AddFace(startEdge.PolyFace);

            foreach (var be in BoundaryEdges)
            {
                int numEdges = be.Edges.Size;
                numSides += numEdges;
            }

            // Fewer than five boundary polyedges in total means the remaining face is already a
            // quad or smaller, so paving ends.
            if (numSides < 5)
            {
                return;
            }

            IwTArray<double> qualScores = new IwTArray<double>();
            IwTArray<int> paveSides = new IwTArray<int>();

            int j = 0;
            foreach (var be in BoundaryEdges)
            {
                int numEdges = be.Edges.Size;
                paveSides.Add(numEdges);
                double score = ComputePaveQualityScore(j);
                qualScores.Add(score);
                j++;

                maxSides = Math.Max(maxSides, numEdges);
                minSides = Math.Min(minSides, numEdges);
            }

            // When every side has exactly two edges (eight in total), the face is filled with a
            // star pattern instead of being paved.
            if (minSides == 2 && maxSides == 2) // Very Large Center area...
            {
                MakeStarInEightSided(BoundaryEdges[0].Edges[1]);
                return;
            }

            int beIndex = -1;
            // A very large starting value, so any real score beats it. A side can only be chosen
            // if neither neighbour has exactly two edges, and among those the lowest score wins.
            double beScore = 1.7976931348623158e+307;

            for (int i = 0; i < paveSides.Size; i++)
            {
                var a = paveSides.GetWithWrapAround(i-1);
                var b = paveSides.GetWithWrapAround(i+1);
                if (a != 2 && b != 2)
                {
                    if (qualScores[i] < beScore)
                    {
                        beIndex = i;
                        beScore = qualScores[i];
                    }
                }
            }

            // If no side qualifies, the recursion stops and leaves the current face as it is.
            if (beIndex == -1)
            {
                return;
            }

            PaveOneBoundaryEdge(beIndex);

            RecursivePave4Sided();
        }

        /// <summary>
        /// Paves the large face inside a five-sided loop. Small totals are filled directly: six
        /// edges with a six-sided star and eight with an eight-sided star. Totals below ten made
        /// only of one- and two-edge sides are first split up to ten.
        /// </summary>
        public void RecursivePave5Sided()
        {
            int maxSides = 0;
            int minSides = 99999999;
            int numSides = 0;

            IwPolyEdge pe = null;
            foreach (var be in BoundaryEdges)
            {
                int numEdges = be.Edges.Size;
                if (be.Edges.Size != 0)
                {
                    var pe2 = be.Edges.FirstElement;
                    if (pe == null) pe = pe2;
                    // The face of the first boundary polyedge is registered only while FacesInArea
                    // is still empty, and pe keeps the first non-empty side's first polyedge for
                    // the star fills.
                    if (FacesInArea.Count == 0 && numEdges > 0)
                    {
                        AddFace(pe2.PolyFace);
                    }
                    numSides += numEdges;
                }
            }

            if (numSides < 6)
            {
                return;
            }

            if (numSides == 6)
            {
                MakeStarInSixSided(pe);
                return;
            }

            if (numSides == 8)
            {
                MakeStarInEightSided(pe);
                return;
            }

            // For example, sides 2,2,2,2,1 total nine, so the single-edge side is split once. That
            // makes ten sides of two edges each, and the ten-sided star below is used. Sides
            // longer than two skip this step.
            if (numSides < 10)
            {
                bool needsSubdivide = false;
                foreach (var be in BoundaryEdges)
                {
                    if (be.Edges.Size > 2)
                    {
                        needsSubdivide = true;
                    }
                }

                if (!needsSubdivide)
                {
                    foreach (var be in BoundaryEdges)
                    {
                        if (be.Edges.Size == 1)
                        {
                            SplitEdgeInBoundaryEdge(be, 0);
                            numSides += 1;
                        }

                        if (numSides == 10) break;
                    }
                }
            }

            IwTArray<double> qualitScores = new IwTArray<double>();
            IwTArray<int> paveSides = new IwTArray<int>();

            int j = 0;
            foreach (var be in BoundaryEdges)
            {
                int numEdges = be.Edges.Size;
                paveSides.Add(numEdges);
                double score = ComputePaveQualityScore(j);
                qualitScores.Add(score);
                j++;

                maxSides = Math.Max(maxSides, numEdges);
                minSides = Math.Min(minSides, numEdges);
            }

            if (minSides == 2 && maxSides == 2) // Very Large Center area...
            {
                MakeStarInTenSided(BoundaryEdges[0].Edges[1]);
                return;
            }

            int beIndex = -1;
            double beScore = 1.7976931348623158e+307;
            for (int i = 0; i < paveSides.Size; i++)
            {
                var a = paveSides.GetWithWrapAround(i - 1);
                var b = paveSides.GetWithWrapAround(i + 1);
                if (a != 2 &&  b != 2)
                {
                    if (qualitScores[i] < beScore)
                    {
                        beIndex = i;
                        beScore = qualitScores[i];
                    }
                }
            }

            // If no side has non-two neighbours, the method picks the lowest-scoring side that has
            // a neighbour longer than two. It then splits a two-edge neighbour whose adjacent
            // faces are all quads, trying prev before next.
            if (beIndex == -1 && minSides == 2)
            {
                beScore = 1.7976931348623158e+307;
                for (int i = 0; i < paveSides.Size; i++)
                {
                    if (qualitScores[i] < beScore)
                    {
                        var a = paveSides.GetWithWrapAround(i - 1);
                        var b = paveSides.GetWithWrapAround(i + 1);
                        if (a > 2 || b > 2)
                        {
                            beIndex = i;
                            beScore = qualitScores[i];
                        }
                    }
                }

                if (beIndex != -1)
                {
                    var prev = BoundaryEdges.GetWithWrapAround(beIndex - 1);
                    var next = BoundaryEdges.GetWithWrapAround(beIndex + 1);

                    IwBoundaryEdge newEdgeToSplit = null;

                    if (prev.Edges.Size == 2 && prev.HasAllAdjacent4Sided())
                    {
                        newEdgeToSplit = prev;
                    }

                    if (newEdgeToSplit == null)
                    {
                        if (next.Edges.Size == 2 && next.HasAllAdjacent4Sided())
                        {
                            newEdgeToSplit = next;
                        }
                    }

                    if (newEdgeToSplit != null)
                    {
                        int maxLength = 0;
                        // The longer of the neighbour's two polyedges is split: index 1 if the
                        // last is longer, otherwise index 0.
                        if (newEdgeToSplit.Edges.LastElement.Length() > newEdgeToSplit.Edges.FirstElement.Length())
                        {
                            maxLength = 1;
                        }

                        SplitEdgeInBoundaryEdge(newEdgeToSplit, maxLength);
                    }
                    else
                    {
                        // With no neighbour fit to split, the pick is dropped so the last fallback
                        // below runs.
                        beIndex = -1;
                    }
                }
            }

            // Last fallback: walks the non-empty sides and replaces the pick whenever a side is
            // both shorter and scores lower than the current one.
            if (beIndex == -1)
            {
                double beScore1 = 1.7976931348623158e+307;
                int minSize = 99999999;
                int minIndex = -1;
                for (int i = 0; i < paveSides.Size; i++)
                {
                    if (paveSides[i] < minSize && paveSides[i] > 0)
                    {
                        if (qualitScores[i] < beScore1)
                        {
                            minSize = paveSides[i];
                            minIndex = i;
                            beScore1 = qualitScores[i];
                        }
                    }
                }

                beIndex = minIndex;
            }

            if (beIndex == -1)
            {
                // Reached only when every side is empty.
                IwAssert.Fails("Unable to Pave any Boundaries");
                return;
            }

            PaveOneBoundaryEdge(beIndex);

            RecursivePave5Sided();
        }

        /// <summary>
        /// Paves the large face inside a three-sided loop. This expects a non-empty first side,
        /// because that side's first polyedge is dereferenced without a check.
        /// </summary>
        public void RecursivePave3Sided()
        {
            int maxSides = 0;
            int minSides = 99999999;
            int numSides = 0;
            var startEdge = BoundaryEdges.FirstElement.Edges.FirstElement;
            AddFace(startEdge.PolyFace);

            foreach (var be in BoundaryEdges)
            {
                int numEdges = be.Edges.Size;
                numSides += numEdges;
            }

            // Paving ends once the face has fewer than six boundary polyedges; exactly six with
            // two per side becomes a six-sided star below.
            if (numSides < 6)
            {
                return;
            }

            IwTArray<double> qualityScores = new IwTArray<double>();
            IwTArray<int> paveSides = new IwTArray<int>();

            int j = 0;
            foreach (var be in BoundaryEdges)
            {
                int numEdges = be.Edges.Size;
                paveSides.Add(numEdges);
                double score = ComputePaveQualityScore(j);
                qualityScores.Add(score);
                j++;
                
                maxSides = Math.Max(maxSides, numEdges);
                minSides = Math.Min(minSides, numEdges);
            }

            if (minSides == 2 && maxSides == 2) // Very Large Center area...
            {
                MakeStarInSixSided(BoundaryEdges[0].Edges[1]);
                return;
            }

            int beIndex = -1;
            double beScore = 1.7976931348623158e+307;
            
            for (int i = 0; i < paveSides.Size; i++)
            {
                var a = paveSides.GetWithWrapAround(i - 1);
                var b = paveSides.GetWithWrapAround(i + 1);
                if (a != 2 && b != 2)
                {
                    if (qualityScores[i] < beScore)
                    {
                        // Unlike the four- and five-sided versions, only sides with the minimum
                        // edge count may be chosen.
                        if (paveSides[i] == minSides)
                        {
                            beIndex = i;
                            beScore = qualityScores[i];
                        }
                    }
                }
            }

            if (beIndex == -1 && minSides == 2)
            {
                beScore = 1.7976931348623158e+307;
                for (int i = 0; i < paveSides.Size; i++)
                {
                    if (qualityScores[i] < beScore)
                    {
                        var a = paveSides.GetWithWrapAround(i - 1);
                        var b = paveSides.GetWithWrapAround(i + 1);
                        if (a > 2 || b > 2)
                        {
                            beIndex = i;
                            beScore = qualityScores[i];
                        }
                    }
                }

                if (beIndex != -1)
                {
                    var prev = BoundaryEdges.GetWithWrapAround(beIndex - 1);
                    var next = BoundaryEdges.GetWithWrapAround(beIndex + 1);

                    IwBoundaryEdge newEdgeToSplit = null;

                    // Here the two-edge neighbour is split without checking its adjacent faces. If
                    // neither neighbour has two edges, an assert is raised and the chosen side is
                    // paved anyway.
                    if (prev.Edges.Size == 2)
                    {
                        newEdgeToSplit = prev;
                    }
                    else if (next.Edges.Size == 2)
                    {
                        newEdgeToSplit = next;
                    }

                    if (newEdgeToSplit != null)
                    {
                        int maxLength = 0;
                        if (newEdgeToSplit.Edges.LastElement.Length() > newEdgeToSplit.Edges.FirstElement.Length())
                        {
                            maxLength = 1;
                        }

                        SplitEdgeInBoundaryEdge(newEdgeToSplit, maxLength);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
            }

            // Recursion continues only while a side was chosen, so a -1 pick ends paving.
            if (beIndex >= 0)
            {
                PaveOneBoundaryEdge(beIndex);
                RecursivePave3Sided();
            }
        }
        
        /// <summary>
        /// edgeIndex must be a valid position in be.Edges; the new piece is inserted right after it
        /// by SplitEdge.
        /// </summary>
        public void SplitEdgeInBoundaryEdge(IwBoundaryEdge be, int edgeIndex)
        {
            var pe = be.Edges[edgeIndex];
            SplitEdge(pe, be);
        }

        /// <summary>
        /// Walks across Exec.Mesh from startPoint toward directionOfStep. It stops after at most
        /// ten MakeStep calls or when the stepper reports it is done, and returns the last point
        /// reached.
        /// </summary>
        public IwVector3d StepAlongMeshInDirection(IwVector3d startPoint, IwVector3d directionOfStep, double desiredLength)
        {
            double maxLength = 1.7976931348623158e+307;
            IwStepAlongMesh stepper = new IwStepAlongMesh(Exec.Mesh, startPoint, directionOfStep * desiredLength, maxLength, desiredLength, (desiredLength / 3.0));

            for (int i = 0; i < 10; i++)
            {
                stepper.MakeStep();
                if (stepper.m_doneStepping)
                {
                    break;
                }
            }

            return stepper.m_steppedPoints.LastElement;
        }

        /// <summary>
        /// Builds the Size+1 points that bound a new row of faces along one side. The first point
        /// is the start of the polyedge before the side, the last is the end of the polyedge after
        /// it, and one offset point is added per inner vertex. Returns null if either end polyedge
        /// is disposed.
        /// </summary>
        public IwTArray<IwVector3d> ComputeNewPavingPoints(int boundaryEdgeToPave)
        {
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();

            IwBoundaryEdge edge = BoundaryEdges[boundaryEdgeToPave];
            if (edge.Edges.FirstElement.IsDisposed || edge.Edges.LastElement.IsDisposed)
            {
                return null;
            }

            IwPolyEdge pe1 = edge.Edges.FirstElement.CWPolyEdge;
            IwPolyEdge pe2 = edge.Edges.LastElement.CCWPolyEdge;
            points.Add(pe1.StartPoint);

            var length1 = pe1.Length();
            // The offset length grows linearly from the leading neighbour's length toward the
            // trailing one's. With length1 2, pe2 length 5 and three edges, length2 is 1, so i=1
            // gives 4 and i=2 gives 5, which reaches pe2's length at the last inner point.
            var length2 = (pe2.Length() - length1) / edge.Edges.Size;

            for (int i = 1; i < edge.Edges.Size; i++)
            {
                IwPolyEdge polyEdge = edge.Edges[i];

                IwVector3d newPaveDirection = ComputeUnpavedEdgeOptimalDirection(polyEdge);
                var dl = length1 + length2 * (i + 1.0);
                IwVector3d newEnd = polyEdge.StartPoint + dl * newPaveDirection;
                
                IwVector3d startNormal;
                Exec.DropPointFindNormal(polyEdge.StartPoint, out startNormal);
                IwVector3d newNormal;
                newEnd = Exec.DropPointFindNormal(newEnd, out newNormal);
                var changeInAngle = newNormal.AngleBetweenInDegrees(startNormal);
                var distanceBetween = newEnd.DistanceBetween(polyEdge.StartPoint);
                // If the dropped point's normal turns more than 45 degrees or its distance misses
                // the target by over 20 percent, the point is recomputed by walking the mesh. A
                // near-zero direction (squared length at most 1e-24) keeps the dropped point.
                if (changeInAngle > 45.0 || distanceBetween < dl*0.8 || distanceBetween > dl*1.2)
                {
                    IwVector3d dir = newEnd - polyEdge.StartPoint;
                    if (dir.LengthSquared() > 1e-24)
                    {
                        dir.Unitize();
                        newEnd = StepAlongMeshInDirection(polyEdge.StartPoint, dir, dl);
                    }
                }

                points.Add(newEnd);
            }
            
            points.Add(pe2.EndPoint);

            return points;
        }

        /// <summary>
        /// Lower is better. An empty side scores the large sentinel and is never preferred; a
        /// single-edge side scores 0. Otherwise the score is the edge count plus twice each edge's
        /// size deviation from Exec.QuadSize, plus 100 per PavingLevel.
        /// </summary>
        public double ComputePaveQualityScore(int boundaryEdgeToPave)
        {
            IwBoundaryEdge edge = BoundaryEdges[boundaryEdgeToPave];
            if (edge.Edges.Size == 0)
            {
                return 1.7976931348623158e+307;
            }

            if (edge.Edges.Size == 1)
            {
                return 0;
            }

            // The paving points are computed only to find sides that cannot be paved (null); their
            // values are not used in the score.
            IwTArray<IwVector3d> newPaveEndPoints = ComputeNewPavingPoints(boundaryEdgeToPave);
            
            if (newPaveEndPoints == null)
            {
                return 1.7976931348623158e+307;
            }

            double score = edge.Edges.Size;

            for (int i = 0; i < edge.Edges.Size; i++)
            {
                double originalLength = edge.Edges[i].Length();
                var quotient = originalLength/Exec.QuadSize;
                // Inverting ratios below one penalises short and long edges equally. With QuadSize
                // 1, edges of 2 and 0.5 both give ratio 2, so a two-edge side scores 2+2+2 = 6, or
                // 106 at PavingLevel 1.
                if (quotient < 1)
                {
                    quotient = 1.0 / quotient;
                }
                score += (quotient - 1) * 2;
            }

            return score + 100.0 * edge.PavingLevel;
        }

        /// <summary>
        /// Sums the two end vertices' averaged normals and unitizes the sum only when it is
        /// non-zero. Opposite normals therefore return a zero vector.
        /// </summary>
        public IwVector3d ComputeEdgeMidpointNormal(IwPolyEdge edgeToSplit)
        {
            IwVector3d v1 = edgeToSplit.StartVertex.ComputeAverageNormal(true);
            IwVector3d v2 = edgeToSplit.EndVertex.ComputeAverageNormal(true);
            
            IwVector3d normalAverage = v1 + v2;
            normalAverage.UnitizeIfNonZero();

            return normalAverage;
        }

        /// <summary>
        /// Splits a polyedge at its midpoint, dropped onto the surface along the averaged normal,
        /// and keeps the side list in order by inserting the new piece right after the original. If
        /// the twin side of the split belongs to a face in this area, that face is split as well.
        /// </summary>
        public void SplitEdge(IwPolyEdge edgeToSplit, IwBoundaryEdge be)
        {
            var midPoint = edgeToSplit.Evaluate(0.5);
            midPoint = Exec.DropPointWithNormal(midPoint, ComputeEdgeMidpointNormal(edgeToSplit));

            IwPolyEdge newPE;
            IwPolyVertex newPV;
            Exec.OrigPoly.MakeVertexSplitPolyEdge(edgeToSplit, midPoint, out newPE, out newPV);

            if (be != null)
            {
                int newIndex;
                if (be.Edges.FindElement(edgeToSplit, out newIndex))
                {
                    be.Edges.InsertAt(newIndex + 1, newPE);
                }
            }

            // The split adds a vertex to the face on the other side. When that face is in this
            // area, the edge two steps past rad's CCW successor is also halved and joined to
            // radOneStep, cutting the face in two. The resulting face is then added to the area.
            var rad = newPE.Radial;
            if (rad != null)
            {
                if (FacesInArea.Contains(rad.PolyFace))
                {
                    var radOneStep = rad.CCWPolyEdge;
                    var radTwoSteps = radOneStep.CCWPolyEdge.CCWPolyEdge;
                    midPoint = radTwoSteps.Evaluate(0.5);
                    midPoint = Exec.DropPointWithNormal(midPoint, ComputeEdgeMidpointNormal(radTwoSteps));
                    IwPolyEdge newPE2;
                    IwPolyVertex newPV2;
                    Exec.OrigPoly.MakeVertexSplitPolyEdge(radTwoSteps, midPoint, out newPE2, out newPV2);

                    IwPolyEdge resultPE;
                    IwPolyLoop resultPL;
                    IwPolyFace resultPF;
                    radOneStep.PolyFace.MakeManifoldEdge(radOneStep, newPE2, false, out resultPE, out resultPL,
                        out resultPF, false);

                    AddFace(resultPF);
                }
            }
        }
    }
}
