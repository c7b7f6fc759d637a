/*
 * Builds and cleans an initial quad surface that wraps a mesh, using an occupancy octree, plus
 * helpers that edit the resulting poly brep. CreateAndSmoothInitialQuadWrap sizes the octree from
 * the mesh bounding box and EdgeSize, and fills it with every mesh face. It then marks and repairs
 * nodes and extracts a poly brep from the outer node faces. Next it cleans diamond polygons,
 * removes single-face extrusions through RemoveOneFaceExtrudes, and smooths the vertices. A face's
 * subdivision level is stored in its MaterialID in steps of 1000; GetFaceSubDLevel reads it and
 * SubdivideFaceComplex raises it.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Materials;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// IwQuadWrapWithOccTree
    /// </summary>
    public partial class IwQuadWrapWithOccTree
    {
        /// <summary>
        /// RemoveOneFaceExtrudes
        /// </summary>
        public static void RemoveOneFaceExtrudes(IwPolyBrep polyBrep)
        {
            // Candidate corners are interior (non-lamina) vertices with exactly three edges; a
            // quad face qualifies only if all four of its corners are in this set.
            HashSet<IwPolyVertex> vertices = new HashSet<IwPolyVertex>();
            foreach (IwPolyVertex v in polyBrep.GetPolyVertices())
            {
                if (!v.IsLaminaVertex())
                {
                    if (v.ComputeValence() == 3)
                    {
                        vertices.Add(v);
                    }
                }
            }

            IwTArray<IwPolyEdge> edges1 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> polyFaces = polyBrep.GetPolyFaces();
            IwTArray<IwPolyFace> polyFaces2 = new IwTArray<IwPolyFace>();

            // A face is kept only if it has four edges and, for every edge, the start vertex is a
            // candidate corner, the face across the edge is also a quad, the angle difference
            // across the edge is at most 20 degrees, and the far side of that neighbor quad
            // touches no candidate corner. Any failed test stops the edge loop and drops the face.
            foreach (IwPolyFace face in polyFaces)
            {
                face.GetPolyEdges(edges1);
                if (edges1.Size == 4)
                {
                    Boolean okay = true;
                    foreach (IwPolyEdge e in edges1)
                    {
                        if (!vertices.Contains(e.StartVertex))
                        {
                            okay = false;
                            break;
                        }
                        if ((e.Radial == null) || (e.Radial.PolyFace == null) || (e.Radial.PolyFace.GetNumberOfPolyEdges() != 4))
                        {
                            okay = false;
                            break;
                        }
                        if (e.CalculateFaceDifferenceRadialAngleInDegrees() > 20)
                        {
                            okay = false;
                            break;
                        }
                        // The checks at the earlier test already rejected a missing radial or
                        // radial face, so this block runs whenever it is reached.
                        if (e.Radial != null)
                        {
                            if (e.Radial.PolyFace != null)
                            {
                                // In a quad neighbor, Radial.CCWPolyEdge.CCWPolyEdge is the side
                                // opposite the shared edge.
                                IwPolyEdge radCWCCW = e.Radial.CCWPolyEdge.CCWPolyEdge;
                                if ((vertices.Contains(radCWCCW.StartVertex)) || (vertices.Contains(radCWCCW.EndVertex)))
                                {
                                    okay = false;
                                    break;
                                }
                            }
                        }
                    }
                    if (okay)
                    {
                        polyFaces2.Add(face);
                    }
                }
            }

            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

            // The removal list holds each selected face's own edges plus, for each manifold edge,
            // the edge following its radial in the neighbor face (Radial.CCWPolyEdge).
            foreach (IwPolyFace pf in polyFaces2)
            {
                pf.GetPolyEdges(edges1);
                edges.Append(edges1);
                foreach (IwPolyEdge pe in edges1)
                {
                    if (pe.IsManifold())
                    {
                        IwPolyEdge radCWCCW = pe.Radial.CCWPolyEdge;
                        edges.Add(radCWCCW);
                    }
                }
            }

            // Removing one edge can dispose others still in the list, so disposed edges are
            // skipped instead of being passed again.
            foreach (IwPolyEdge e in edges)
            {
                if (!e.IsDisposed)
                {
                    Boolean rr = polyBrep.RemoveEdgeBetweenCoplanarFaces(e, true);
                }
            }
        }

        /// <summary>
        /// SubdivideFaceComplex
        /// </summary>
        public static void SubdivideFaceComplex(IwPolyFace f)
        {
            // The level comes from MaterialID / 1000; at the end the face and every face it
            // produces are set to level + 1.
            int level = GetFaceSubDLevel(f);
            IwTArray<IwPolyEdge> pEdges = f.GetPolyEdges();
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> axes = new IwTArray<IwVector3d>();

            // Collects one point per side of the face, moving j past extra edges when a finer
            // neighbor has split that side.
            for (int j = 0; j < pEdges.Size; j++)
            {
                IwPolyEdge pe = pEdges[j];
                IwPolyEdge radial = pe.Radial;

                // Boundary edge: its midpoint is used.
                if (radial == null)
                {
                    points.Add(pe.Evaluate(0.5));
                    continue;
                }

                IwPolyFace neighbor = radial.PolyFace;
                // nbLevel is read before the recursive call, so a coarser neighbor is subdivided
                // first (recursing through its own coarser neighbors) and then still takes the
                // midpoint branch below.
                int nbLevel = GetFaceSubDLevel(neighbor);

                if (nbLevel < level)
                {
                    SubdivideFaceComplex(neighbor);
                }

                if (nbLevel <= level)
                {
                    points.Add(pe.Evaluate(0.5));
                }
                else if (nbLevel == level + 1)
                {
                    // Neighbor one level finer: the side is treated as two edges on this face, so
                    // this edge's end point is the side's middle and the next edge is skipped.
                    // Example: at j = 2, pe.EndPoint is taken, j becomes 3, and the loop's j++
                    // moves on to 4.
                    points.Add(pe.EndPoint);
                    j++;
                }
                else if (nbLevel == level + 2)
                {
                    // Two levels finer: the side is treated as four edges; the end of the
                    // following edge is the middle, and j += 3 skips the three remaining edges.
                    points.Add(pe.CCWPolyEdge.EndPoint);
                    j += 3;
                }
                else
                {
                    // A neighbor three or more levels finer has no branch.
                    IwAssert.Fails();
                }
            }

            // With fewer than three points, the face is left unsplit and keeps its level.
            if (points.Size < 3)
            {
                IwAssert.Message("SubdivideFace: pts got lots");
                return;
            }

            // The center is the plain average of the collected points; for example, side points
            // (0,1), (1,0), (2,1), (1,2) give (1,1).
            IwVector3d avgPt = IwVector3d.Zero;
            foreach (IwVector3d v in points)
            {
                avgPt += v;
            }

            avgPt /= points.Size;

            // One axis entry per point, all equal to the center, pairing each side point with the
            // center.
            foreach (IwVector3d v in points)
            {
                axes.Add(avgPt);
            }

            IwTArray<IwPolyEdge> resultEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> resultFaces = new IwTArray<IwPolyFace>();
            IwStatus sc = f.MergeLineSegmentsIntoFace(points, axes, resultEdges, resultFaces, true);

            // New faces and the original face all get (level + 1) * 1000; level 1 gives 2000, and
            // any remainder below 1000 in the old ID is dropped.
            foreach (IwPolyFace rf in resultFaces)
            {
                rf.MaterialID = (level + 1) * 1000;
            }

            f.MaterialID = (level + 1) * 1000;
        }

        /// <summary>
        /// GetFaceSubDLevel
        /// </summary>
        public static int GetFaceSubDLevel(IwPolyFace f)
        {
            // Integer division: MaterialID 0 to 999 is level 0, and 2500 is level 2.
            return f.MaterialID / 1000;
        }

        /// <summary>
        /// CreateAndSmoothInitialQuadWrap
        /// </summary>
        public IwStatus CreateAndSmoothInitialQuadWrap(IwProgressTracker progress)
        {
            // Starting from 80% of the box diagonal, the side length is halved until it is at most
            // EdgeSize, with each halving counting one level. Example: diagonal 10 and EdgeSize
            // 1.5 give 8, 4, 2, 1, so three levels and minSideLen 1.
            IwExtent3d bb = Mesh.GetOrCalculateBoundingBox(false, false);

            int addedLevel = 0;
            IwVector3d diag = bb.DiagonalVector;
            double minSideLen = diag.Length() * 0.8;

            while (minSideLen > EdgeSize)
            {
                minSideLen /= 2.0;
                addedLevel++;
            }

            // After at least one halving, minSideLen lies in (EdgeSize/2, EdgeSize], so relEx is
            // in [0, 1). In the example relEx = 0.5, and the box grows by 0.125 relative.
            double relEx = EdgeSize / minSideLen - 1;
            bb.ExpandRelative(relEx / 4.0);

            int octreeDepth = addedLevel;
            // The tree is built with up to two extra levels beyond octreeDepth, while marking,
            // repair and extraction below all use octreeDepth.
            addedLevel += Math.Min(2, ExtraSubdivisionLevels);

            // Further padding shrinks as depth grows; depths below 3 get none.
            if (octreeDepth == 3)
            {
                bb.ExpandRelative(0.1);
            }
            else if (octreeDepth == 4)
            {
                bb.ExpandRelative(0.07);
            }
            else if (octreeDepth == 5)
            {
                bb.ExpandRelative(0.03);
            }
            else if (octreeDepth == 6)
            {
                bb.ExpandRelative(0.02);
            }
            else if (octreeDepth >= 7)
            {
                bb.ExpandRelative(0.01);
            }

            IwOccTree occTree = new IwOccTree(bb, addedLevel);

            IwTArray<int> faceIndices = new IwTArray<int>();

            // Every mesh face index is inserted, using Grid and a 1e-12 tolerance.
            for (int faceIndex = 0, nbFaces = Mesh.NumberOfFaces; faceIndex < nbFaces; faceIndex++)
            {
                faceIndices.Add(faceIndex);
            }

            progress.UpdateCurrentTaskPercentage(0.13);

            IwStatus success1 = occTree.InputMeshFacesIntoOccTree(Mesh, faceIndices, Grid, 1.0e-12);

            progress.UpdateCurrentTaskPercentage(0.20);

            // Outside marking comes first, then repair of non-manifold edge nodes and then vertex
            // nodes, all at octreeDepth; the repaired tree is stored in OccTree before extraction.
            occTree.InitalOutsideMark(octreeDepth);
            occTree.FixNonManifoldEdgeNodes(octreeDepth);
            occTree.FixNonManifoldVertexNodes(octreeDepth);
            OccTree = occTree;

            progress.UpdateCurrentTaskPercentage(0.42);
            IwPolyBrep pb;
            if (CreatePolyBrepFromExternalFacesOfMarkedOccTreeNodes(octreeDepth, out pb, progress) != IwStatus.IW_SUCCESS)
            {
                return IwStatus.IW_FAIL;
            }

            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            // A non-manifold edge right after extraction asserts and fails; the same check after
            // diamond snapping fails without asserting.
            if (CollectNonManifoldEdges(pb, edges))
            {
                IwAssert.Fails();
                return IwStatus.IW_FAIL;
            }

            IwStatus cp3 = pb.CleanDiamondPolygons();
            RemoveOneFaceExtrudes(pb);

            IwTArray<IwPolyFace> diamondFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            pb.GetPolyFaces(faces);

            IwPolyVertex cc0 = null, cc2 = null;
            // Diamond faces are gathered after RemoveOneFaceExtrudes, so only those that survive
            // it are snapped.
            for (int i = 0; i < faces.Size; i++)
            {
                IwPolyFace fc = faces[i];
                if (IwPolyBrep.IsDiamondPolygon(fc, ref cc0, ref cc2))
                {
                    diamondFaces.Add(fc);
                }
            }

            if (pb.SnapDiamondFaces(diamondFaces) != IwStatus.IW_SUCCESS)
            {
                return IwStatus.IW_FAIL;
            }

            progress.UpdateCurrentTaskPercentage(0.47);

            if (CollectNonManifoldEdges(pb, edges))
            {
                return IwStatus.IW_FAIL;
            }

            // Progress climbs from 0.47 to 0.66 over the five passes, 0.038 per pass.
            int nbOpt = 5;
            double startSmooth = 0.47;
            double stepSmooth = 0.19000000000000006 / nbOpt;

            IwTArray<IwPolyVertex> vs = pb.GetPolyVertices();
            HiPerfTimer at;
            at = new HiPerfTimer();
            at.Start();

            // Each pass relaxes with Mu, then relaxes in parallel with Lamda; one last relax with
            // factor 1.0 follows the loop.
            for (int itter = 0; itter < nbOpt; itter++)
            {
                IwStatus bgt = RelaxBrepVertices(null, Mu);
                IwStatus gbd = ParallelRelaxVertices(null, Lamda);

                progress.UpdateCurrentTaskPercentage(startSmooth + (itter + 1) * stepSmooth);
            }
            IwStatus tbg = RelaxBrepVertices(null, 1.0);

            at.ShowAndReStart(" (exterior poly brep smooth)");

            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// Runs up to five passes; each pass re-reads vertices from PolyBrep, gathers interior
        /// vertices of valence six or more, and stops early when there are none. Around each such
        /// vertex it then either glues two vertices of one face together or merges faces and
        /// re-splits them through a new vertex.
        /// </summary>
        public void FixHighValenceVertices()
        {
            IwPolyFace newFace = null;

            for (int loops = 0; loops < 5; loops++)
            {
                IwTArray<IwPolyVertex> vertices = PolyBrep.GetPolyVertices();

                IwTArray<IwPolyVertex> ok = new IwTArray<IwPolyVertex>();
                IwTArray<IwPolyVertex> hs = new IwTArray<IwPolyVertex>();
                foreach (IwPolyVertex v in vertices)
                {
                    if (!v.IsLaminaVertex())
                    {
                        int val = v.ComputeValence();
                        if (val >= 6)
                        {
                            hs.Add(v);
                        }
                    }
                }

                if (hs.Size == 0)
                {
                    break;
                }

                IwTArray<IwPolyEdge> pes = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> f = new IwTArray<IwPolyEdge>();
                IwTArray<double> c = new IwTArray<double>();
                IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyEdge> wholeFaces = new IwTArray<IwPolyEdge>();

                foreach (IwPolyVertex v in hs)
                {
                    v.GetStartingPolyEdges(pes);

                    // Both minimums start at float.MaxValue, so any measured angle replaces them;
                    // as a result, minE2 is non-null whenever mi2 < 50.
                    double mi1 = float.MaxValue;
                    IwPolyEdge minE1 = null;

                    double mi2 = float.MaxValue;
                    IwPolyEdge minE2 = null;

                    foreach (IwPolyEdge p in pes)
                    {
                        IwVector3d v1 = p.CCWVector;
                        // Each Radial-then-CCW step moves to the next edge leaving the same
                        // vertex, so p3 is the third edge around from p; a1 is the angle between
                        // p's CCW vector and p3's CW vector.
                        IwPolyEdge p3 = p.Radial.CCWPolyEdge.Radial.CCWPolyEdge.Radial.CCWPolyEdge;
                        IwVector3d v2 = p3.CWVector;
                        double a1 = v1.AngleBetweenInDegrees(v2);

                        IwPolyEdge CW = p.CWPolyEdge;

                        double e2 = p.CalculatePositiveCCWAngleDeg();

                        // Glue candidate: the corner with the smallest positive CCW angle among
                        // those whose two side vertices (end of p, start of its CW edge) have
                        // valences summing to at most 7.
                        if (((p.EndVertex.ComputeValence() + CW.StartVertex.ComputeValence()) <= 7))
                            if (e2 < mi2)
                            {
                                minE2 = p;
                                mi2 = e2;
                            }

                        // Split candidate: the smallest a1 among edges whose end vertex and p3's
                        // end vertex both have valence below 5.
                        if (p.EndVertex.ComputeValence() < 5)
                        {
                            if ((p3.EndVertex.ComputeValence() < 5) && (a1 < mi1))
                            {
                                minE1 = p;
                                mi1 = a1;
                            }
                        }
                    }

                    // Gluing is chosen when the best corner is under 50 degrees, or when only a
                    // glue candidate exists; a 40-degree corner is glued even if a split candidate
                    // exists.
                    if ((mi2 < 50) || ((minE2 != null) && (minE1 == null)))
                    {
                        IwPolyEdge CW1 = minE2.CWPolyEdge;
                        IwPolyVertex c1 = minE2.CCWPolyEdge.EndVertex;
                        // Both side vertices of the face at v move to their midpoint before they
                        // are glued into one vertex.
                        IwVector3d npp = (minE2.EndPoint + CW1.StartPoint) / 2.0;
                        IwPolyVertex e1 = minE2.EndVertex;
                        IwPolyVertex e2 = CW1.StartVertex;
                        e1.Point = npp;
                        e2.Point = npp;

                        IwTArray<IwPolyFace> ff = new IwTArray<IwPolyFace>();
                        IwTArray<IwPolyEdge> ff2 = new IwTArray<IwPolyEdge>();

                        PolyBrep.GlueVerticesOnFaceWithCleanup(minE2.CCWPolyEdge, CW1, ff, ff2);

                        // If the corner opposite v ends up with two edges, both edges are removed.
                        if (c1.ComputeValence() == 2)
                        {
                            IwPolyEdge e = c1.FirstPolyEdge;
                            IwPolyEdge e1w = e.CWPolyEdge;

                            Boolean r5 = PolyBrep.RemoveEdgeBetweenCoplanarFaces(e, true);
                            Boolean r6 = PolyBrep.RemoveEdgeBetweenCoplanarFaces(e1w, true);
                        }
                    }
                    else if (minE1 != null)
                    {
                        // Two edges beside minE1's CW edge are removed to merge faces, then a new
                        // vertex at cc is made inside minE1's face and joined by new manifold
                        // edges.
                        IwPolyEdge CWR = minE1.CWPolyEdge.Radial;
                        IwPolyEdge CWRCW = CWR.CWPolyEdge.Radial;
                        Boolean r3 = PolyBrep.RemoveEdgeBetweenCoplanarFaces(CWR, true);
                        Boolean r4 = PolyBrep.RemoveEdgeBetweenCoplanarFaces(CWRCW, true);

                        IwPolyEdge CWCWN = minE1.CCWPolyEdge;
                        // The sum weights minE1's start point (the high-valence vertex) twice
                        // against two other corners, so cc lies halfway toward v.
                        IwVector3d cc = (minE1.StartPoint + minE1.StartPoint + minE1.CCWPolyEdge.CCWPolyEdge.EndPoint + minE1.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.EndPoint) / 4.0;
                        IwPolyVertex e3; IwPolyEdge e4; IwPolyLoop e5;
                        minE1.PolyFace.MakeSingleVertexLoop(cc, minE1.Tolerance, out e3, out e4, out e5);
                        minE1.PolyFace.MakeEdgeToSingleVertexLoop(minE1.EndVertex, e3, true, ref e4);

                        minE1.PolyFace.MakeManifoldEdgeAdvanced(PolyBrep, e4, minE1.CWPolyEdge, false, true, true, ref e4, ref e5, ref newFace, false);

                        IwPolyEdge cwm = CWCWN.CCWPolyEdge.CCWPolyEdge;
                        IwPolyEdge cwcq = cwm.CCWPolyEdge;

                        CWCWN.PolyFace.MakeManifoldEdgeAdvanced(PolyBrep, CWCWN.CWPolyEdge, cwm, false, true, true, ref e4, ref e5, ref newFace, false);

                        IwPolyEdge cwcwc = cwm.CCWPolyEdge.CCWPolyEdge;

                        cwcq.PolyFace.MakeManifoldEdgeAdvanced(PolyBrep, cwm.CWPolyEdge, cwcwc, false, true, true, ref e4, ref e5, ref newFace, false);
                    }
                }
            }
        }

        public void AddSubdividedFace(IwPolyFace face, HashSet<IwPolyFace> subdividedFaces, int currentLevel)
        {
            // Locking on the set serializes adds from concurrent callers that lock the same set.
            lock (subdividedFaces)
            {
                if (!subdividedFaces.Contains(face))
                {
                    Boolean fg = subdividedFaces.Add(face);
                }
            }
        }

        public void DrawSubdividedFaces(HashSet<IwPolyFace> faces)
        {
            // Each face is drawn, then Gfx.Show(false) is called once after the loop.
            foreach (IwPolyFace face in faces)
            {
                face.Draw();
            }
            Gfx.Show(false);
        }
    }
}
