/*
 * Cleans up a mostly-quad polygon brep that wraps a surface mesh by merging, splitting and
 * re-triangulating faces that are not quads, or that have corners near 180°. Every vertex moved
 * here is set to the midpoint of its neighbours and then projected back onto mshSurface.
 * RemoveRedundantTriangleEdges and RemovePentagonFaces merge faces across edges and pass the
 * resulting six-sided faces to CollapseTriangleCorners, which may call RepairSplitFace.
 * RepaveFacePatches and OptimizeTriangleFlowAreas work on groups of nearby faces found by
 * FindExtendablePentagons. All methods change the brep in place, so edges and faces held from
 * before an edit may be disposed, which is why the code checks IsDisposed.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsApplications
{
    public partial class IwQuadWrapCleanup
    {
        /// <summary>
        /// Splits a face that has exactly two wide corners, two edges apart, into quads. First each
        /// corner wider than 135° is pulled to the midpoint of its two neighbours. A face without
        /// exactly two such corners is triangulated instead. The new vertices on the two edges that
        /// follow the second wide corner are projected along the face normal, not the vertex
        /// normal.
        /// </summary>
        internal static void RepairSplitFace(IwPolyFace face, IwPolyBrep pbBrep, IwMesh mshSurface)
        {
            IwTArray<IwPolyEdge> aarPolyEdges = face.GetPolyEdges();
            IwVector3d vcNormal = face.GetNormal(true);
            IwTArray<IwPolyEdge> aarBadEdges = IwPolyEdge.CreateArray();
            foreach (IwPolyEdge pePolyEdge in aarPolyEdges)
            {
                // The angle belongs to the edge's start vertex, which is the vertex moved two
                // lines below.
                if (pePolyEdge.CalculatePositiveCCWAngleDeg() > 135.0)
                {
                    aarBadEdges.Add(pePolyEdge);
                    IwVector3d vcU = (pePolyEdge.EndPoint + pePolyEdge.CWPolyEdge.StartPoint) / 2.0;
                    vcU = ProjectToMeshAlongVertexNormal(vcU, pePolyEdge, mshSurface);
                    pePolyEdge.StartVertex.Point = vcU;                    
                }
            }
            // Zero, one or three or more wide corners do not fit the split pattern below.
            // TriangulateOptimally is the fallback for all of them, and its status is not checked.
            if (aarBadEdges.Size != 2)
            {
                IwTArray<IwPolyFace> aaf = IwPolyFace.CreateArray();
                IwStatus stat = face.TriangulateOptimally(aaf);
                return;
            }
            // The pattern needs the second bad edge to start where the edge after the first one
            // ends, so the two wide corners sit two steps apart. If the order fails, the array is
            // reversed and checked once more.
            if (aarBadEdges[0].CCWPolyEdge.EndVertex != aarBadEdges[1].StartVertex)
            {
                aarBadEdges.ReverseArray();
                if(aarBadEdges[0].CCWPolyEdge.EndVertex != aarBadEdges[1].StartVertex)
                {
                    IwAssert.Fails(face.GetHashCode() + " v " + aarBadEdges[0].CCWPolyEdge.StartVertex.GetHashCode() + " v " + aarBadEdges[1].EndVertex.GetHashCode());
                }
            }
            // pe1 and pe2 are the two edges that come after the second wide corner. Each is split
            // at its midpoint.
            IwPolyEdge pe1 = aarBadEdges[1].CCWPolyEdge;
            IwPolyEdge pe2 = pe1.CCWPolyEdge;
            IwPolyEdge peSplit2Start = aarBadEdges[0];
            IwPolyEdge peSplit2End = aarBadEdges[1];
            // We are going to split edge 1 in two, then split the middle
            // segment left behind.
            IwVector3d vcStart = pe1.Evaluate(0.5);
            IwVector3d vcEnd = pe2.Evaluate(0.5);
            vcStart = ProjectToMeshAlongFaceNormal(vcStart, pe1, mshSurface);
            vcEnd = ProjectToMeshAlongFaceNormal(vcEnd, pe2, mshSurface);
            
            // now split
            IwPolyVertex v;
            IwPolyEdge peStart1;
            IwPolyEdge peStart2;
            // The same out vertex v is reused for both splits. Only the new edges peStart1 and
            // peStart2 are used later.
            pbBrep.MakeVertexSplitPolyEdge(pe1, vcStart, out peStart1, out v);
            pbBrep.MakeVertexSplitPolyEdge(pe2, vcEnd, out peStart2, out v);

            IwPolyEdge peDShaped;
            IwPolyEdge pe3Split;
            IwPolyLoop lo;
            IwPolyFace newFace;
            
            // now we need to do the 'D' shaped face.  If we split the CCW edge of peStart1 with the 
            // beginning of the right side of the quad, we shouldn't be in bad shape.
            peSplit2Start.PolyFace.MakeManifoldEdge(peSplit2Start, peStart1, false, out peDShaped, out lo, out newFace);

            // The new vertex on peDShaped is the average of four points: its two ends, the new
            // point on pe2, and the start of the second wide-corner edge. This places it near the
            // centre of the region that is left.
            IwVector3d vc2 = (peDShaped.StartPoint + peDShaped.EndPoint + vcEnd + peSplit2End.StartPoint) / 4.0;
            pbBrep.MakeVertexSplitPolyEdge(peDShaped, vc2, out pe3Split, out v);
            IwPolyEdge peCCrosser = peDShaped.Radial;
            // The radial of peDShaped is peCCrosser, which then has a CCW loop which will become the C face.
            // the last bit needed to make the quad complete is the peStart1 split from peSplit2Start to peCCrossers
            // other (non-split) end
            IwPolyEdge peStart1Split;
            // These two calls link the inner vertex to the pe2 split and to the second wide
            // corner. The out edge of the first call is overwritten by the second and is not used.
            peStart2.PolyFace.MakeManifoldEdge(peStart2, pe3Split, false, out peStart1Split, out lo, out newFace);
            peCCrosser.PolyFace.MakeManifoldEdge(peCCrosser, peSplit2End, false, out peStart1Split, out lo, out newFace);

            // After the split, a collapsible edge on the neighbour across pe1, or across pe2 when
            // pe1's neighbour is not collapsible, is handled as a T-vertex. Any edges this creates
            // are then smoothed.
            if (pe1.IsManifold())
            {
                IwTArray<IwPolyEdge> newEdges = IwPolyEdge.CreateArray();
                if (IsCollapsibleEdge(pe1.Radial, 0.0))
                {
                    bool ret = TryFixFaceTVertex(pe1.Radial.PolyFace, pbBrep, mshSurface, newEdges, 0.0);
                }
                else if (pe2.IsManifold())
                {
                    if (IsCollapsibleEdge(pe2.Radial, 0.0))
                    {
                        bool ret = TryFixFaceTVertex(pe2.Radial.PolyFace, pbBrep, mshSurface, newEdges, 0.0);
                    }
                }
                if (newEdges.Size > 0)
                    SmoothTVerticesInPlace(pbBrep, mshSurface, newEdges);
            }
        }
  
        /// <summary>
        /// Looks at pairs of triangles that share an edge and lie close to flat. When one shared
        /// vertex of the pair is almost straight (combined angle 155–210°) and a quad lies next to
        /// it, the pair is merged with that quad. The face that results is then collapsed into
        /// quads.
        /// </summary>
        internal static void RemoveRedundantTriangleEdges(IwPolyBrep brep, IwMesh mshSurface)
        {
            IwTArray<IwPolyEdge> aarBadEdges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> aarEdges = brep.GetPolyEdges();
            IwTArray<IwPolyEdge> aarBadPolys = IwPolyEdge.CreateArray();
            // Holds the radial partner of each pair already seen, so a shared edge is judged once
            // and not again from the other triangle.
            HashSet<IwPolyEdge> processed = new HashSet<IwPolyEdge>();

            foreach (IwPolyEdge peProcess in aarEdges)
            {
                if (peProcess.IsDisposed) continue;
                if(processed.Contains(peProcess))
                {
                    continue;
                }
                if (peProcess.PolyFace.GetNumberOfPolyEdges() != 3)
                    continue;
                if (!peProcess.IsManifold())
                    continue;

                IwPolyEdge peOtherPoly = peProcess.Radial;
                // The partner is marked before the checks below, so a pair that fails them is not
                // tried again from the other side.
                bool newProcess = processed.Add(peOtherPoly);
                if (peOtherPoly.PolyFace.GetNumberOfPolyEdges() != 3)
                    continue;

                // Pairs whose faces bend by more than 45° across the shared edge are left alone.
                if (peProcess.CalculateFaceDifferenceRadialAngleInDegrees() > 45)
                    continue;
                
                // These are the corners facing the shared edge in each triangle. If they add up to
                // more than 120°, the pair is kept.
                double angle = peProcess.CWPolyEdge.CalculatePositiveCCWAngleDeg();
                double angle2 = peOtherPoly.CWPolyEdge.CalculatePositiveCCWAngleDeg();
                if (angle + angle2 > 120)
                    continue;

                // angle11 + angle22 is the combined angle of the two triangles at peProcess's
                // start vertex. otherangle1 + otherangle2 is the same at its end vertex. The edge
                // that starts at the larger corner becomes swapEdge. For example, 100+80 at the
                // start and 40+30 at the end keeps peProcess with a sum of 180.
                double angle11 = peProcess.CalculatePositiveCCWAngleDeg();
                double angle22 = peOtherPoly.CCWPolyEdge.CalculatePositiveCCWAngleDeg();

                double otherangle1 = peOtherPoly.CalculatePositiveCCWAngleDeg();
                double otherangle2 = peProcess.CCWPolyEdge.CalculatePositiveCCWAngleDeg();

                IwPolyEdge swapEdge = peProcess;
                if ((angle11 + angle22) < (otherangle1 + otherangle2))
                {
                    swapEdge = peOtherPoly;
                    angle11 = otherangle1;
                    angle22 = otherangle2;
                }

                double avg = angle11 + angle22;
                // A combined corner between 155° and 210° is close to straight, so merging the two
                // triangles there would leave a flat vertex.
                if ((avg >= 155) && (avg <= 210))
                {
                    // The edge to remove next is the longer of swapEdge's next edge and the
                    // previous edge of its radial triangle. It must be manifold, close to flat,
                    // and border a quad.
                    IwPolyEdge peToSplit = swapEdge.CCWPolyEdge;
                    IwPolyEdge pp = swapEdge.Radial.CWPolyEdge;
                    double pelen = peToSplit.Length();
                    double pplen = pp.Length();
                    if (pplen > pelen)
                        peToSplit = pp;
                    if (!peToSplit.IsManifold())
                        continue;

                    if (peToSplit.CalculateFaceDifferenceRadialAngleInDegrees() > 45)
                        continue;

                    if (peToSplit.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                        continue;

                    // Edges and vertices are stored before the removals, which may dispose
                    // swapEdge, peToSplit and their faces.
                    IwPolyEdge radial1First = swapEdge.CWPolyEdge;
                    IwPolyEdge radial1Second = swapEdge.Radial.CCWPolyEdge;
                    IwPolyEdge radial2Second = peToSplit.Radial.CCWPolyEdge;

                    IwPolyVertex swapStartVertex = swapEdge.StartVertex;
                    IwPolyVertex swapEndVertex = swapEdge.EndVertex;
                    IwPolyVertex endStartVertex = peToSplit.EndVertex;

                    double length = Math.Max(swapEdge.Length(), peToSplit.Length());
                    // Two triangles merged over swapEdge make a quad (3+3−2 = 4 edges). Merged
                    // with the quad over peToSplit, that gives a six-sided face (4+4−2 = 6). This
                    // is the size tested further down.
                    if (HasUniqueRadialFace(swapEdge, brep))
                        brep.RemoveEdgeBetweenCoplanarFaces(swapEdge, true);
                    if(HasUniqueRadialFace(peToSplit, brep))
                        brep.RemoveEdgeBetweenCoplanarFaces(peToSplit, true);
                    // The three vertices touched by the removals may now have valence 2 or 3. They
                    // are cleaned before the merged face is found again.
                    CleanLowValenceVertex(swapStartVertex, brep, mshSurface, length);
                    CleanLowValenceVertex(swapEndVertex, brep, mshSurface, length);
                    CleanLowValenceVertex(endStartVertex, brep, mshSurface, length);
                    // One of the stored edges that was not removed is used to find the merged
                    // face. If all three are disposed, the pair is skipped.
                    if (radial1First.IsDisposed)
                    {
                        radial1First = radial1Second;
                        if (radial1First.IsDisposed)
                            radial1First = radial2Second;
                        if (radial1First.IsDisposed)
                            continue;
                    }
                    if(radial1First.PolyFace.GetNumberOfPolyEdges() == 6)
                        CollapseTriangleCorners(radial1First.PolyFace, brep, mshSurface);
                }
            }
        }
        
        /// <summary>
        /// Returns true only when peToSplit is manifold and no other edge of its face borders the
        /// same radial face. In other words, the two faces meet along this one edge only.
        /// </summary>
        internal static bool HasUniqueRadialFace(IwPolyEdge peToSplit, IwPolyBrep brep)
        {
            if (!peToSplit.IsManifold())
                return false;
            IwPolyFace faceSource = peToSplit.PolyFace;
            IwPolyFace faceTarget = peToSplit.Radial.PolyFace;
            foreach (IwPolyEdge pe in peToSplit.PolyFace.GetPolyEdges())
            {
                if (pe == peToSplit)
                    continue;
                if (pe.IsManifold())
                {
                    if (pe.Radial.PolyFace == faceTarget)
                        return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// For valence 2 (and not on a lamina boundary) the vertex is removed. For valence 3 it is
        /// moved to the midpoint of its neighbours, projected, whenever one of its corners is wider
        /// than 135°. Valence 0, 1 or above 3 leaves it unchanged.
        /// </summary>
        internal static void CleanLowValenceVertex(IwPolyVertex v, IwPolyBrep brep, IwMesh mshSurface, double max)
        {
            int valence = v.ComputeValence();
            if (valence > 3)
                return;
            if (valence == 2)
            {
                if (!v.IsLaminaVertex())
                {
                    bool ret = brep.RemoveValence2Vertex(v);
                }
            }
            else if (valence == 3)
            {
                IwTArray<IwPolyEdge> newPts = IwPolyEdge.CreateArray();
                // Every edge in newPts starts at v, so each wide corner moves v again. Later
                // angles are measured from the position already updated.
                v.GetStartingPolyEdges(newPts);
                foreach (IwPolyEdge pe in newPts)
                {
                    double ccwAngle = pe.CalculatePositiveCCWAngleDeg();
                    if (ccwAngle > 135)
                    {
                        IwVector3d vcN = (pe.CWPolyEdge.StartPoint + pe.EndPoint) / 2.0;
                        vcN = ProjectToMeshAlongVertexNormal(vcN, pe, mshSurface);
                        pe.StartVertex.Point = vcN;
                    }
                }

            }

        }

        /// <summary>
        /// Moves the start vertex of the edge to the midpoint of the previous edge's start and this
        /// edge's end, projected onto the mesh along the vertex normal.
        /// </summary>
        internal static void SmoothEdgeMidpoint(IwPolyEdge peSourceForOut, IwPolyBrep brep, IwMesh mshSurface)
        {
            IwVector3d v1 = (peSourceForOut.CWPolyEdge.StartPoint + peSourceForOut.EndPoint) / 2.0;
            v1 = ProjectToMeshAlongVertexNormal(v1, peSourceForOut, mshSurface);
            peSourceForOut.StartVertex.Point = v1;
        }
        
        /// <summary>
        /// Turns a six-sided face into quads, guided by its valence-3 corners that stay close to
        /// straight (135–225°). One such corner gives a split across to the opposite corner. Two
        /// adjacent ones lead to an edge being squeezed. Two that are two apart go to
        /// RepairSplitFace. Two that are opposite are joined by an edge. Anything else is
        /// triangulated.
        /// </summary>
        internal static void CollapseTriangleCorners(IwPolyFace decoit, IwPolyBrep brep, IwMesh mshSurface)
        {
            IwTArray<IwPolyEdge> paasBadTriSeq = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> pee = decoit.GetPolyEdges();
            int iidx = 0;
            for (iidx = 0; iidx < pee.Size; iidx++)
            {
                IwPolyEdge pe = pee[iidx];
                if (pe.StartVertex.ComputeValence() != 3)
                {
                    continue;
                }
                // Each straight-looking valence-3 corner is smoothed first. The angle is then
                // measured again, and only corners still between 135° and 225° after the move
                // count as bad.
                double angle = pe.CalculatePositiveCCWAngleDeg();
                if (angle > 135 && angle < 225)
                    SmoothEdgeMidpoint(pe, brep, mshSurface);

                double otherangle = pe.CalculatePositiveCCWAngleDeg();
                if (otherangle > 135 && otherangle < 225)
                    paasBadTriSeq.Add(pe);

            }
            IwTArray<IwPolyFace> aaf;
            // Only a hexagon fits the patterns below. Other sizes are triangulated without
            // checking the status.
            if (pee.Size != 6)
            {
                aaf = IwPolyFace.CreateArray();
                IwStatus stat = decoit.TriangulateOptimally(aaf);
                return;
            }

            if (paasBadTriSeq.Size > 2 || paasBadTriSeq.Size < 1)
            {
                aaf = IwPolyFace.CreateArray();
                IwStatus stat = decoit.TriangulateOptimally(aaf);
                return;
            }
            if (paasBadTriSeq.Size == 1)
            {
                IwPolyEdge paasBT1 = paasBadTriSeq[0];
                // Three CCW steps in a hexagon lead to the edge starting at the opposite corner.
                // Splitting between opposite corners makes two quads (3+1 edges each side). If an
                // edge already joins the pair, the loop turns both edges one step, up to three
                // times.
                IwPolyEdge splitPE = paasBT1.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
                for (int ipe2 = 0; ipe2 < 3; ipe2++)
                {
                    IwPolyEdge peBetween;
                    paasBT1.StartVertex.FindPolyEdgeBetween(splitPE.StartVertex, out peBetween);
                    if (peBetween == null)
                    {
                        IwPolyEdge peDp;
                        IwPolyLoop peLp;
                        IwPolyFace fcOn;
                        paasBT1.PolyFace.MakeManifoldEdge(paasBT1, splitPE, false, out peDp, out peLp, out fcOn);
                        break;
                    }
                    paasBT1 = paasBT1.CCWPolyEdge;
                    splitPE = splitPE.CCWPolyEdge;
                }
                return;
            }
            // This puts the pair in CCW order so that paasBadTriSeq[1] comes one, two or three
            // steps after paasBadTriSeq[0]. The tests below rely on that order.
            if (paasBadTriSeq[1].CCWPolyEdge == paasBadTriSeq[0] || paasBadTriSeq[1].CCWPolyEdge.CCWPolyEdge == paasBadTriSeq[0])
                paasBadTriSeq.ReverseArray();

            // The bad corners are next to each other. v1 is the midpoint of the vertex before the
            // first corner and the vertex after the second, and the surviving corner is moved
            // there after the squeeze.
            if (paasBadTriSeq[0].CCWPolyEdge == paasBadTriSeq[1])
            {
                IwVector3d vcN = decoit.GetNormal(true);
                IwPolyEdge middle1 = paasBadTriSeq[0];
                IwPolyEdge middle2 = paasBadTriSeq[1];
                IwPolyEdge peSourceForOut = middle1.CWPolyEdge;

                IwVector3d v1 = (peSourceForOut.StartPoint + middle2.EndPoint) / 2.0;
                v1 = ProjectToMeshAlongVertexNormal(v1, middle1, mshSurface);
                // An edge whose other side is a triangle is preferred for squeezing: first the
                // edge before the first corner, then middle1, then middle2. If none fits, middle1
                // is squeezed anyway.
                if(peSourceForOut.IsManifold())
                {
                    if (peSourceForOut.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
                    {
                        brep.SqueezeEdgeAndFaces(peSourceForOut, peSourceForOut.StartPoint, false, false, true);
                        middle2.StartVertex.Point = v1;
                        return;
                    }
                }
                if (middle1.IsManifold())
                {
                    if (middle1.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
                    {
                        brep.SqueezeEdgeAndFaces(middle1, middle1.EndPoint, false, false, true);
                        middle2.StartVertex.Point = v1;
                        return;
                    }
                }
                if (middle2.IsManifold())
                {
                    if (middle2.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
                    {
                        brep.SqueezeEdgeAndFaces(middle2, middle2.EndPoint, false, false, true);
                        peSourceForOut.EndVertex.Point = v1;
                        return;
                    }
                }
                {
                    brep.SqueezeEdgeAndFaces(middle1, middle1.EndPoint, false, false, true);
                    middle2.StartVertex.Point = v1;
                    return;
                }
            }

            // The corners are two steps apart, which is the pattern RepairSplitFace expects.
            if (paasBadTriSeq[0].CCWPolyEdge.CCWPolyEdge == paasBadTriSeq[1])
            {
                RepairSplitFace(decoit, brep, mshSurface);
                return;
            }
            // The corners are opposite. Both are smoothed again, and an edge is then made between
            // them. If one exists already, the pair is turned CCW, up to three times.
            if (paasBadTriSeq[0].CCWPolyEdge.CCWPolyEdge.CCWPolyEdge == paasBadTriSeq[1])
            {
                IwVector3d vcN = decoit.GetNormal(true);
                IwPolyEdge middle1 = paasBadTriSeq[0];
                IwPolyEdge middle2 = paasBadTriSeq[1];
                IwVector3d v1 = (middle1.CWPolyEdge.StartPoint + middle1.EndPoint) / 2.0;
                IwVector3d v2 = (middle2.CWPolyEdge.StartPoint + middle2.EndPoint) / 2.0;
                v1 = ProjectToMeshAlongVertexNormal(v1, middle1, mshSurface);
                middle1.StartVertex.Point = v1;
                v2 = ProjectToMeshAlongVertexNormal(v2, middle2, mshSurface);
                middle2.StartVertex.Point = v2;
                for (int iii = 0; iii < 3;iii++)
                {
                    IwPolyEdge peBetween;
                    middle1.StartVertex.FindPolyEdgeBetween(middle2.StartVertex, out peBetween);
                    if (peBetween == null)
                    {
                        IwPolyEdge peD;
                        IwPolyLoop lp;
                        IwPolyFace fc;
                        middle1.PolyFace.MakeManifoldEdge(middle1, middle2, false, out peD, out lp, out fc);
                        return;
                    }
                    middle1 = middle1.CCWPolyEdge;
                    middle2 = middle2.CCWPolyEdge;
                }
                return;
            }
            // No count or spacing of two corners reaches this point other than those handled
            // above.
            IwAssert.Fails(decoit.GetHashCode() + " x " + paasBadTriSeq.Size);
        }

        /// <summary>
        /// Deals with pentagons whose five corners all have valence 4. If such a pentagon borders a
        /// triangle, the two are merged into a hexagon and collapsed. If not, pentagonal neighbours
        /// are first treated as T-vertex faces, and then the pentagon itself is split at its edge
        /// midpoints, or collapsed if it is no longer a pentagon.
        /// </summary>
        internal static void RemovePentagonFaces(IwPolyBrep brep, IwMesh msmMesh, double ccwAngleThreshold)
        {
            IwTArray<IwPolyEdge> aarBadEdges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> aarPolyEdges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyFace> aarFaces = brep.GetPolyFaces();
            IwTArray<IwPolyFace> aarPolyJunkers = IwPolyFace.CreateArray();
            IwTArray<IwPolyEdge> aarJunkEdges = IwPolyEdge.CreateArray();
            // Pentagons that do not have valence 4 at every corner but do touch another pentagon
            // are collected here, and the loop moves on.
            IwTArray<IwPolyFace> fAdjFaces = new IwTArray<IwPolyFace>();
            foreach (IwPolyFace face in aarFaces)
            {
                if (face.IsDisposed) continue;
                if(face.GetNumberOfPolyEdges() == 5)
                {
                    // aarPolyEdges and aarPolyJunkers are reused for every face, so they are
                    // refilled or reset at the start of each pentagon.
                    face.GetPolyEdges(aarPolyEdges);
                    int isafe5 = 0;
                    int iquad4 = 0;
                    int itri3 = 0;
                    int ipent5 = 0;
                    IwPolyEdge peStart = null;
                    aarPolyJunkers.ReSet();
                    bool found5 = false;
                    foreach (IwPolyEdge pe in aarPolyEdges)
                    {
                        if (pe.IsDisposed)
                            continue;
                        if (pe.StartVertex.ComputeValence() == 4)
                            isafe5++;
                        if (pe.IsManifold())
                        {
                            IwPolyFace fcOnOther = pe.Radial.PolyFace;
                            if (fcOnOther.GetNumberOfPolyEdges() == 5)
                                found5 = true;
                            aarPolyJunkers.Add(fcOnOther);
                            int jx = pe.Radial.PolyFace.GetNumberOfPolyEdges();
                            
                            if (jx == 3)
                            {
                                itri3++;
                                // When several neighbours are triangles, the last one found across
                                // its shared edge is used.
                                peStart = pe;
                            }
                            if (jx == 4) iquad4++;
                            if (jx == 5) ipent5++;

                        }

                    }
                    if (isafe5 != 5 && found5)
                    {
                        fAdjFaces.Add(face);
                        continue;
                    }
                    if(isafe5 == 5 && peStart != null)
                    {
                        // The next edge is taken before the merge, so the merged face can be found
                        // from it. A pentagon plus a triangle gives 5+3−2 = 6 edges, the input
                        // CollapseTriangleCorners expects.
                        IwPolyEdge ppeStart = peStart.CCWPolyEdge;
                        bool ret = brep.RemoveEdgeBetweenCoplanarFaces(peStart, true);
                        CollapseTriangleCorners(ppeStart.PolyFace, brep, msmMesh);
                        continue;
                    }
                    if(isafe5 == 5)
                    {
                        // Fixing the pentagonal neighbours may change this face as well, so its
                        // edge count is checked again before choosing between a split and a
                        // collapse.
                        foreach (IwPolyFace fd5 in aarPolyJunkers)
                        {
                            if (fd5.GetNumberOfPolyEdges() != 5)
                                continue;
                            double iim = 0;
                            bool bRet = TryFixFaceTVertex(fd5, brep, msmMesh, aarJunkEdges, iim);
                        }
                        if (face.GetNumberOfPolyEdges() == 5)
                            SplitFaceAtEdgeMidpoints(face, brep, msmMesh);
                        else
                            CollapseTriangleCorners(face, brep, msmMesh);
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs up to five passes. Each pass gathers the faces that own edges found by
        /// FindExtendablePentagons, and keeps those touching another such face. It then tries to
        /// fix one T-vertex inside each small cluster of up to four of them.
        /// </summary>
        internal static void RepaveFacePatches(IwPolyBrep brep, IwMesh msmMesh)
        {
            for (int isx = 0; isx < 5; isx++)
            {
                bool processExtra = false;
                HashSet<IwPolyFace> faceSetDone = new HashSet<IwPolyFace>();
                IwTArray<IwPolyFace> fAdjFaces = IwPolyFace.CreateArray();
                IwTArray<IwPolyEdge> aarPolyEdges = IwPolyEdge.CreateArray();
                IwTArray<IwPolyEdge> aarJunkEdges = IwPolyEdge.CreateArray();
                IwTArray<IwPolyEdge> aarBadEdges = FindExtendablePentagons(30.0, brep);
                HashSet<IwPolyFace> fLocalFaces = new HashSet<IwPolyFace>();
                foreach (IwPolyEdge mm in aarBadEdges)
                    fLocalFaces.Add(mm.PolyFace);

                IwTArray<IwPolyFace> badFaces = IwPolyFace.CreateArray();
                // A face counts as bad only when it borders another face from the same set, so a
                // lone pentagon is not repaved here.
                using (HashSet<IwPolyFace>.Enumerator mm = fLocalFaces.GetEnumerator())
                {
                    while (mm.MoveNext())
                    {
                        IwPolyFace face = mm.Current;
                        face.GetPolyEdges(aarPolyEdges);
                        fAdjFaces.ReSet();
                        bool bhasBad = false;
                        foreach (IwPolyEdge pe in aarPolyEdges)
                        {
                            if (pe.IsManifold())
                            {
                                IwPolyFace hasBad = pe.Radial.PolyFace;
                                if (fLocalFaces.Contains(hasBad))
                                    bhasBad = true;
                            }
                        }
                        if (bhasBad) badFaces.Add(face);
                    }
                }
                IwTArray<IwPolyFace> refreshQueue = IwPolyFace.CreateArray();
                foreach (IwPolyFace face in badFaces)
                {
                    if (faceSetDone.Contains(face))
                        continue;
                    if (face.IsDisposed)
                        continue;
                    if (face.GetNumberOfPolyEdges() != 5)
                        continue;
                    refreshQueue.ReSet();
                    refreshQueue.Add(face);
                    // The cluster is this face plus its neighbours from the set. Those neighbours
                    // are marked done so they do not start clusters of their own in this pass.
                    face.GetAdjacentPolyFaces(false, 0, fAdjFaces);
                    bool in5 = true;
                    foreach (IwPolyFace hasBad in fAdjFaces)
                    {
                        if (fLocalFaces.Contains(hasBad))
                        {
                            refreshQueue.Add(hasBad);
                            faceSetDone.Add(hasBad);
                        }
                    }

                    if (refreshQueue.Size == 1)
                        continue;
                    if (refreshQueue.Size <= 4 && in5)
                    {
                        for (int iijj = 0; iijj < refreshQueue.Size; iijj++)
                        {
                            IwPolyFace jjj = refreshQueue[iijj];
                            if (jjj.IsDisposed)
                                break;
                            // The edge returned must have non-lamina sides on itself and on its
                            // previous edge, and one of their radial faces must be in the cluster.
                            // Only then is the face passed to TryFixFaceTVertex. The first fix
                            // ends the search within that cluster.
                            IwPolyEdge rg = FindPentagonSmoothEdge(jjj, 30.0);
                            if (rg == null || rg.IsLamina() || rg.CWPolyEdge.IsLamina())
                                break;
                            if (refreshQueue.DoesContainElement(rg.Radial.PolyFace) || refreshQueue.DoesContainElement(rg.CWPolyEdge.Radial.PolyFace))
                            {
                                if (IsCollapsibleEdge(rg, 0.0))
                                {
                                    bool d = TryFixFaceTVertex(jjj, brep, msmMesh, aarJunkEdges, 0.0);
                                    processExtra = true;
                                    break;
                                }
                            }
                        }
                    }
                    // Once a cluster yields no fix, this pass stops looking at other clusters. The
                    // outer loop then begins a new pass.
                    if (!processExtra)
                        break;
                    // aarJunkEdges builds up across the clusters of one pass, so edges from
                    // earlier fixes are smoothed again here.
                    if (aarJunkEdges.Size > 0)
                        SmoothTVerticesInPlace(brep, msmMesh, aarJunkEdges);
                }
            }
        }
        
        /// <summary>
        /// Each triangle, together with its neighbours, seeds a flow area. The area is filled in
        /// and then repaved by the shared optimizer, which was given the edges from
        /// FindExtendablePentagons.
        /// </summary>
        internal static void OptimizeTriangleFlowAreas(IwPolyBrep brep, IwMesh msmMesh)
        {
            IwTArray<IwPolyEdge> badAngleEdges = FindExtendablePentagons(30.0, brep);
            IwQuadWrapOptimizer sampson = new IwQuadWrapOptimizer(brep, msmMesh, badAngleEdges);
            IwTArray<IwPolyFace> fTearopArea = IwPolyFace.CreateArray();
            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            // The face list is read once at the start. Faces disposed by earlier repaving are
            // skipped by the IsDisposed check.
            foreach (IwPolyFace fc in brep.GetPolyFaces())
            {
                if (fc.IsDisposed)
                    continue;
                if (fc.GetNumberOfPolyEdges() != 3)
                    continue;
                fTearopArea.ReSet();
                fTearopArea.Add(fc);
                fc.GetPolyEdges(edges);
                foreach (IwPolyEdge pe in edges)
                {
                    if (pe.IsManifold())
                        fTearopArea.AddUnique(pe.Radial.PolyFace);
                }
                IwFlowTransitionArea area = new IwFlowTransitionArea(sampson, fTearopArea);
                IwTArray<IwFlowTransitionArea> modifiedAreas = new IwTArray<IwFlowTransitionArea>();
                area.FillInConcaveAreas(modifiedAreas); 
                // Areas that grow past 30 faces after filling in, or whose CCW boundary cannot be
                // found within the 10000 limit, are disposed without repaving. Every path disposes
                // the area.
                if (area.FacesInArea.Count > 30) {
                    area.Dispose();
                    continue; 
                }
                if (area.FindCCWBoundaryEdges(10000) != IwStatus.OK)
                {
                    area.Dispose();
                    continue; 
                }
                sampson.RepaveFlowTransitionArea(area);
                area.Dispose();
            }
        }
    }
}
