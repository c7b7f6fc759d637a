/*
 * Prepares polygon faces for quad paving in two ways. Faces whose edges cross, or that hold inner
 * contours, are joined across a nearest edge pair through MakeEdges and ConnectEdges and then
 * paved again. Runs of loop edges that are too long or too short for their base length are turned
 * into corners by splitting or collapsing vertices. EachFaceTest classifies edges with
 * IsProperRadial, gathers same-kind runs and passes them to BuildCorner, which edits the mesh
 * through ApplyBoundaryLevel or ApplyCornerLevel. The steps share boundaryEdgeLengthMap,
 * quadAgeMap and per-vertex age and level values, so a stored edge length must be moved or cleared
 * when its edge is split or collapsed.
 */
#region Using directives
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
#endregion

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessellator : IwQuadTessellatorCommon
    {
        #region Quad Tree Synchronization

        /// <summary>
        /// Joins each inner contour of face a to its outer contour and paves the new faces. Returns
        /// false when the face has fewer than two loops, and true otherwise, whether or not any
        /// inner loop was joined.
        /// </summary>
        private bool MakePeelBackLoop(IwPavingRow pr, IwPolyFace a)
        {
            // This is nonmanifold
            IwTArray<IwPolyLoop> pls = new IwTArray<IwPolyLoop>();
            IwTArray<IwPolyEdge> ples = new IwTArray<IwPolyEdge>();
            a.GetPolyLoops(pls);

            if (pls.Size < 2)
                return false;


            // The first SameOrientation loop is rotated to the front so that the outer box and
            // edge list are set before any other loop is tested against them.
            for (int i = 0; i < pls.Size; i++)
            {
                if (pls[i].Orientation == IwOrientationType.SameOrientation)
                {
                    pls.RotateArray(i);
                    break;
                }
            }
            IwExtent3d outterBox = new IwExtent3d();
            IwTArray<IwPolyEdge> closestLoop = null;

            // Each loop's box is the union of its edge boxes, grown from an Init box.
            foreach (IwPolyLoop pl in pls)
            {
                pl.GetPolyEdges(ples);
                IwExtent3d plBox = new IwExtent3d();
                plBox.Init();
    
                foreach (IwPolyEdge pe in ples)
                {
                    IwExtent3d box = new IwExtent3d();
                    box.Init();
                    pe.CalculateBoundingBox(ref box);
                    plBox.Union(box, ref plBox);
                }
                
                // The outer loop is only recorded; only loops whose box lies inside its box are
                // joined.
                if (pl.Orientation == IwOrientationType.SameOrientation)
                {
                    outterBox = plBox;
                    closestLoop = new IwTArray<IwPolyEdge>(ples);
                    continue;
                }

                if (plBox.IsContainedBy(outterBox))
                {
                    // find closest vertex on outter to inner
                    double distance = 1.7976931348623158e+307;
                    IwPolyEdge outterEdge = null, innerEdge = null;
                    foreach (IwPolyEdge outer in closestLoop)
                    {
                        foreach (IwPolyEdge inner in ples)
                        {
                            double d = GetPoint(outer.StartVertex).DistanceBetweenSquared(GetPoint(inner.EndVertex));
                            if (d < distance)
                            {
                                innerEdge = inner;
                                outterEdge = outer;
                                distance = d;
                            }
                        }
                    }
                    IwTArray<IwPolyFace> newPolyFaces = new IwTArray<IwPolyFace>();
                    IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
                    IwPolyEdge start;
                    IwPolyEdge end;
                    double b;
                    // MakeEdges turns the nearest pair into the two edges to connect, and the
                    // faces that ConnectEdges produces are paved at once.
                    MakeEdges(innerEdge, outterEdge, out start, out end, out b);
                    ConnectEdges(start, end, newPolyFaces);
                    IwTArray<IwPolyFace> newPolyFaces2 = new IwTArray<IwPolyFace>();
                    bool b2 = Pave(newPolyFaces, true, true, true);
                }
            }

            return true;
        }
        /// <summary>
        /// Builds templates from the edges around v: those that start at v, plus any lamina edge
        /// whatever its direction.
        /// </summary>
        private void TraverseAndFetchEdgesFromVertex(IwPolyVertex v)
        {
            IwTArray<IwPolyEdge> ples = new IwTArray<IwPolyEdge>();
            v.GetPolyEdges(ples);
            foreach (IwPolyEdge pe in ples)
            {
                if (pe.StartVertex != v && !pe.IsLamina())
                    continue;

                ConstructTemplateFromLightBulb(pe);
            }
        }
        /// <summary>
        /// Finds the pair of crossing, non-adjacent edges of face a with the smallest joining
        /// distance, connects them and paves the new faces, which are also left in newPolyFaces.
        /// Returns false when no crossing pair exists or when both chosen start vertices have age
        /// 0; otherwise returns the result of Pave.
        /// </summary>
        private bool MakePeelBackLoop1(IwPavingRow pr, IwPolyFace a, IwTArray<IwPolyFace> newPolyFaces)
        {
            newPolyFaces.ReSet();
            
            IwTArray<IwPolyEdge> ples = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> newPolyEdges = new IwTArray<IwPolyEdge>(200);

            a.GetPolyEdges(ples);
            
            IwTArray<double> allIntersections = new IwTArray<double>();
            IwTArray<double> lastIntersections = new IwTArray<double>();
            IwTArray<double> lastths = new IwTArray<double>();
            IwPolyEdge minChild = null;
            IwPolyEdge minParent = null;
            double minDist = 1.7976931348623158e+307;
            IwExtent3d rangeFace = new IwExtent3d();
            // The tree's range is the face box, grown relatively by 0.01.
            a.CalculateBoundingBox(ref rangeFace);
            rangeFace.ExpandRelative(0.01);

            bool firstIteration = false;
            IwTree<IwPolyEdge> mycTreePolyEdges = null;
            do
            {
                firstIteration = false;

                if (mycTreePolyEdges != null)
                    mycTreePolyEdges.Dispose();
                mycTreePolyEdges = new IwTree<IwPolyEdge>(rangeFace);
                mycTreePolyEdges.MaxElementsPerNode = 10;
                // Each edge is queried against the edges already in the tree before it is inserted
                // itself, so every unordered pair is checked once.
                for (int i = 0; i < ples.Size && firstIteration == false; i++)
                {
                    IwPolyEdge child = ples[i];
                    IwExtent3d sameFaceTreeBox = new IwExtent3d(child.StartPoint);
                    sameFaceTreeBox.AddPoint3d(child.EndPoint);
                    mycTreePolyEdges.GetObjectsInBox(sameFaceTreeBox, newPolyEdges);
                    sameFaceTreeBox.ExpandRelative(child.Tolerance);
                    mycTreePolyEdges.AddToSpatialTree(sameFaceTreeBox, child);
                    // The loop neighbours share a vertex with child, so they are skipped along
                    // with child itself.
                    IwPolyEdge prev = child.CCWPolyEdge;
                    IwPolyEdge next = child.CWPolyEdge;
                    for (int j = 0; j < newPolyEdges.Size; j++)
                    {
                        IwPolyEdge parent = newPolyEdges[j];
                        if (parent == prev || parent == next || parent == child)
                            continue;
                        IwExtent3d boxtemp = new IwExtent3d(parent.StartPoint);
                        boxtemp.AddPoint3d(parent.EndPoint);
                        // The parent box is widened by 1e-12, so the flat box of an axis-aligned
                        // segment still has some extent in the disjoint test.
                        boxtemp.ExpandAbsolute(1e-12);
                        if (boxtemp.AreDisjoint(sameFaceTreeBox) == true)
                            continue;


                        child.IntersectSegment(parent.StartPoint, parent.EndPoint, a.Tolerance, allIntersections, lastths, lastIntersections);
                        // Pairs with no intersection, and then pairs that share any vertex, are
                        // dropped, so only crossings of separate edges become candidates.
                        if (allIntersections.Size == 0)
                            continue;
                        if (child.StartVertex == parent.StartVertex || child.StartVertex == parent.EndVertex || child.EndVertex == parent.StartVertex || child.EndVertex == parent.EndVertex)
                            continue;

                        IwPolyEdge y;
                        IwPolyEdge x;
                        double totalDist;
                        // MakeEdges returns the edge pair to join and its total distance, and the
                        // smallest distance over all candidates is kept; for example, candidates
                        // of 2.0 and 0.5 leave the 0.5 pair.
                        MakeEdges(child, parent, out y, out x, out totalDist);
                        if (totalDist < minDist)
                        {
                            minDist = totalDist;
                            minChild = y;
                            minParent = x;
                        }
                    }
                }
            } while (firstIteration);
            mycTreePolyEdges.Dispose();
            if (minChild == null)
                return false; // Didn't find any edges that were on interior contours, so we have a single contour

            if (MyExtensionsQuadTess.GetAge(minChild.StartVertex) == 0 && MyExtensionsQuadTess.GetAge(minParent.StartVertex) == 0)
                return false;

            ConnectEdges(minChild, minParent, newPolyFaces);
            return Pave(newPolyFaces, true, true, true);
        }

        /// <summary>
        /// Runs MakePeelBackLoop1 over pfs as a worklist, taking faces from the end. Faces produced
        /// by a successful split are appended and processed in turn, while faces that cannot be
        /// split are set aside. On return pfs holds only the faces that failed, and the result is
        /// true if any split succeeded.
        /// </summary>
        private bool SynchronizedPave(IwPavingRow pr, IwTArray<IwPolyFace> pfs)
        {
            bool iResult = false;
            IwTArray<IwPolyFace> newPolyFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> notMade = new IwTArray<IwPolyFace>();
            while (pfs.Size > 0)
            {
                IwPolyFace child = pfs.LastElement;
                pfs.RemoveLast();

                bool overRelax = false;
                if (MakePeelBackLoop1(pr, child, newPolyFaces))
                {
                    if (!overRelax)
                    {
                        iResult = true;
                        int c1 = pfs.Append(newPolyFaces);
                        continue;
                    }
                }
                notMade.Add(child);
            }
            pfs.ReSet();
            // readd faces not made
            int c2 = pfs.Append(notMade);
            return iResult;
        }

        /// <summary>
        /// Collapses a corner at the start vertex of startingPolyEdge, which must have exactly
        /// three starting edges; otherwise both outputs stay null and nothing changes. The edge and
        /// the CW neighbour of its CW edge's radial are both squeezed toward s1, and
        /// RemoveEdgeBetweenCoplanarFaces is then applied to the CW edge between them. firstVertex
        /// is the end vertex of the first squeezed edge and secondVertex the start vertex of the
        /// second, each read before its squeeze, so callers can drop them from their vertex lists.
        /// </summary>
        private void ApplyCornerLevel(IwPolyEdge startingPolyEdge, out IwPolyVertex firstVertex, out IwPolyVertex secondVertex)
        {
            firstVertex = null;
            secondVertex = null;
            IwTArray<IwPolyEdge> ipes = new IwTArray<IwPolyEdge>(8);
            startingPolyEdge.StartVertex.GetStartingPolyEdges(ipes);
            if (ipes.Size != 3)
                return;
            IwPolyVertex s1 = startingPolyEdge.StartVertex;
            IwPolyVertex s2 = startingPolyEdge.EndVertex;
            IwPolyEdge s2CW = startingPolyEdge.CWPolyEdge;
            IwPolyEdge s2CWRadialCW = s2CW.Radial.CWPolyEdge;
            // Stored boundary lengths for both edges are cleared before the squeezes alter them.
            ClearBoundaryEdgeLength(s2CWRadialCW);
            ClearBoundaryEdgeLength(startingPolyEdge);
            firstVertex = s2;
            startingPolyEdge.PolyBrep.SqueezeEdge(startingPolyEdge, s1, false, false);
            secondVertex = s2CWRadialCW.StartVertex;
            s2CWRadialCW.PolyBrep.SqueezeEdge(s2CWRadialCW, s1, false, false);
            IwTArray<IwPolyEdge> deletedEdges = new IwTArray<IwPolyEdge>();
            bool removeEdgeBetweenCoplanarFaces = s2CW.PolyBrep.RemoveEdgeBetweenCoplanarFaces(s2CW, false, deletedEdges);
        }

        /// <summary>
        /// Inserts a corner on a convex run. The edge is split at vec, one third along it, and
        /// again at a point taken from its CW edge's line, and a manifold edge then cuts a new quad
        /// off the face. The start vertex is moved to sw, two thirds along the neighbouring edge.
        /// Every vertex touched gets two thirds of the start vertex's original level, and newEnd1
        /// and newEnd2 are the two inserted vertices.
        /// </summary>
        private void ApplyBoundaryLevel(IwPolyEdge startingPolyEdge, out IwPolyVertex newEnd1, out IwPolyVertex newEnd2)
        {
            // len stays 0 when the radial edge has no stored boundary length, which also skips the
            // remapping at the end.
            double len = 0;
            if (boundaryEdgeLengthMap.ContainsKey(startingPolyEdge.Radial))
            {
                len = boundaryEdgeLengthMap[startingPolyEdge.Radial];
            }
            IwVector3d vec;
            startingPolyEdge.EvaluatePoint(1.0 / 3.0, out vec);
            // The level is read once, before the start vertex changes; a level of 3 gives 2 to
            // each vertex set below.
            double points = GetVertexLevel(startingPolyEdge.StartVertex) * 2.0 / 3.0;
            IwVector3d start;
            IwVector3d end;
            startingPolyEdge.CWPolyEdge.GetLine(out start, out end);
            start = startingPolyEdge.StartPoint + (1.0 / 3.0) * end;
            IwVector3d sw;
            startingPolyEdge.CWPolyEdge.Radial.CWPolyEdge.EvaluatePoint(2.0 / 3.0, out sw);
            IwPolyEdge newEdge1;
            startingPolyEdge.PolyFace.MakeVertexSplitPolyEdge(startingPolyEdge, vec, out newEdge1, out newEnd1);
            ApplyCornerLevel(startingPolyEdge.StartVertex, newEnd1);
            MakeVertexLevel(newEnd1, points);
            IwPolyEdge newEdge2;
            startingPolyEdge.PolyFace.MakeVertexSplitPolyEdge(startingPolyEdge, start, out newEdge2, out newEnd2);
            ApplyCornerLevel(startingPolyEdge.StartVertex, newEnd2);
            MakeVertexLevel(newEnd2, points);
            // newEnd2 is moved off its split point: starting from the CW edge's start point, it is
            // offset by 0.6 times the sum of the offsets to vec and sw. With that start at the
            // origin, vec at (3,0,0) and sw at (0,3,0), dir is (3,3,0), scaled to (1.8,1.8,0).
            IwVector3d dir = vec + sw - 2.0 * startingPolyEdge.CWPolyEdge.StartPoint;
            dir *= 0.6;
            newEnd2.Point = startingPolyEdge.CWPolyEdge.StartPoint + dir;
            IwPolyEdge sp1 = startingPolyEdge.CWPolyEdge;
            IwPolyEdge sp2 = newEdge1;

            IwPolyLoop pl;
            IwPolyFace pf;
            IwPolyEdge pe;
            // The manifold edge between newEdge1 and the CW edge creates face pf, which is
            // registered as a quad.
            startingPolyEdge.PolyFace.MakeManifoldEdge(sp2, sp1, true, out pe, out pl, out pf, false);
            AddQuad(pf);
            // The start vertex is moved only after vec, start and sw were all computed from the
            // original positions.
            startingPolyEdge.StartVertex.Point = sw;
            MakeVertexLevel(startingPolyEdge.StartVertex, points);
            // The stored length is assigned to the radials of both the original edge and newEdge2;
            // existing entries are removed first so that Add never meets a duplicate key.
            if (len > 0)
            {
                if (boundaryEdgeLengthMap.ContainsKey(startingPolyEdge.Radial))
                {
                    boundaryEdgeLengthMap.Remove(startingPolyEdge.Radial);
                }
                if (boundaryEdgeLengthMap.ContainsKey(newEdge2.Radial))
                {
                    boundaryEdgeLengthMap.Remove(newEdge2.Radial);
                }
                boundaryEdgeLengthMap.Add(startingPolyEdge.Radial, len);
                boundaryEdgeLengthMap.Add(newEdge2.Radial, len);
            }
        }

        /// <summary>
        /// Decides whether iPE, with its CW edge, forms a turn worth a corner. It needs a nonzero
        /// vertex age, a base length, a radial edge on a quad face and nonzero edge lengths, and
        /// the average 3D length of the two edges must lie outside the normal band around the base
        /// length. A turn of at most 177 degrees with a short average is concave; a turn of at
        /// least 183 with a long average is convex only if that average also exceeds the radial
        /// neighbours' average by the upper factor.
        /// </summary>
        private bool IsProperRadial(IwPolyEdge iPE, out bool isConVex, out double degreeTurn)
        {
            isConVex = true;
            degreeTurn = 0;
            bool result = false;
            if (MyExtensionsQuadTess.GetAge(iPE.StartVertex) == 0)
            {
                return false;
            }
            // The normal band is 0.80 to 1.25 times the base length, widened to 0.5 to 1.75 for
            // age 1. With base 1.0 and age 2, an average of 0.9 lies inside the band and returns
            // false, while 0.7 lies below it.
            double boundaryLevel = 1.25;
            double boundaryLevel2 = 0.80;
            int age = MyExtensionsQuadTess.GetAge(iPE.StartVertex);
            if (age == 1)
            {
                boundaryLevel = 1.75;
                boundaryLevel2 = 0.5;
            }
            double xLength;
            double xLengthC = (Get3DLengthOf2DPolyEdge(iPE) + Get3DLengthOf2DPolyEdge(iPE.CWPolyEdge)) / 2.0;


            if (!DoesEdgeHaveBaseLength(iPE, out xLength))
            {
                return result;
            }
            if (xLengthC < xLength * boundaryLevel && xLengthC > xLength * boundaryLevel2)
            {
                return result;
            }

            IwPolyEdge iPE2 = iPE.Radial;
            if (iPE2 == null)
            {
                return result;
            }
            if (quadAgeMap.ContainsKey(iPE2.PolyFace) == false)
            {
                return result; // This is not a quad
            }
            if (iPE.Length() < 1e-12 || iPE.CWPolyEdge.Length() < 1e-12)
            {
                return false;
            }
            degreeTurn = iPE.CalculatePositiveCCWAngleDeg();
            if (degreeTurn <= 177 && xLengthC <= xLength * boundaryLevel2)
            {
                isConVex = false;
            }
            else if (degreeTurn >= 183 &&
                xLengthC >= xLength * boundaryLevel)
            {
                double xLengthP = (Get3DLengthOf2DPolyEdge(iPE.Radial.CCWPolyEdge) + Get3DLengthOf2DPolyEdge(iPE.Radial.CWPolyEdge)) / 2.0;
                if (xLengthC > xLengthP * boundaryLevel)
                    isConVex = true;
                else
                    return false;
            }
            else
            {
                return false;
            }

            // Returns the deviation from straight: 170 degrees gives 10, and 190 gives -10.
            degreeTurn = 180 - degreeTurn;
            result = true;
            return result;
        }

        /// <summary>
        /// Turns a run of same-kind edges into corner edits and discards runs of fewer than three
        /// edges. The edit count maxwidth is the summed turn over 90 degrees, or one per 15 edges
        /// if that is larger, and at least 1. Convex runs get ApplyBoundaryLevel on each chosen
        /// edge's radial, adding both new vertices to tPolyVertices; concave runs get
        /// ApplyCornerLevel, removing its two vertices. polyEdges and intersections are emptied on
        /// every path so the caller starts a new run.
        /// </summary>
        private void BuildCorner(bool isConVex, IwTArray<IwPolyEdge> polyEdges, IwTArray<double> intersections, IwTArray<IwPolyVertex> tPolyVertices, out bool foundCorner)
        {
            tPolyVertices.ReSet();
            foundCorner = false;
            if (polyEdges.Size < 3)
            {
                // Failed
                polyEdges.ReSet();
                intersections.ReSet();
                return;
            }
            double totalDegrees = 0;
            // The first edge's turn is left out of the total, and every run edge's start vertex is
            // listed.
            for (int i = 0; i < polyEdges.Size; i++)
            {
                if (i > 0)
                {
                    totalDegrees += Math.Abs(intersections[i]);
                }
                tPolyVertices.Add(polyEdges[i].StartVertex);
            }

            // Turns totalling 178 degrees give (178 + 2) / 90, truncated to 2.
            int maxwidth = (int)((totalDegrees + 2) / 90);

            int subdivideLevel = polyEdges.Size / 15;
            maxwidth = Math.Max(maxwidth, subdivideLevel);
            if (maxwidth == 0)
                maxwidth = 1;
            // When the run closes on its first edge, that edge is appended again so the pair from
            // last to first is scanned too.
            if (polyEdges.LastElement == polyEdges[0].CWPolyEdge)
            {
                // fix the topology
                IwPolyEdge first = polyEdges[0];
                polyEdges.Add(first);
            }

            IwTArray<IwPolyEdge> hitPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> factor = new IwTArray<IwPolyEdge>();
            for (int i = 1; i < polyEdges.Size && hitPolyEdges.Size < maxwidth; i++)
            {
                IwVector3d ccw = polyEdges[i - 1].CCWVector;
                IwVector3d cw = polyEdges[i].CCWVector;
                // 1 - |x/y| is positive for a vector steeper than 45 degrees and negative for a
                // shallower one, so a negative product marks a pair that crosses the diagonal. The
                // edge whose value is nearer zero, the one nearer 45 degrees, is chosen.
                double ccwxy = 1.0 - Math.Abs(ccw.x / ccw.y);
                double cwxy = 1.0 - Math.Abs(cw.x / cw.y);
                // Not colinear
                if ((ccwxy * cwxy) < 0)
                {
                    if (Math.Abs(ccwxy) < Math.Abs(cwxy))
                        hitPolyEdges.Add(polyEdges[i - 1]);
                    else
                        hitPolyEdges.Add(polyEdges[i]);
                    // Stepping over the next index keeps two chosen edges from being adjacent.
                    i += 1;
                }
            }
            if (hitPolyEdges.Size == 0)
            {
                // Grab indexing factors
                maxwidth = Math.Min(polyEdges.Size, maxwidth);
                int a = polyEdges.Size / maxwidth;
                for (int i = 0; i < maxwidth; i++)
                {
                    int indexme = ((a * i) + (a / 2));
                    if (indexme > polyEdges.Size - 1)
                    {
                        IwAssert.Fails();
                    }
                    hitPolyEdges.Add(polyEdges[indexme]);
                }
            }

            foreach (IwPolyEdge p in hitPolyEdges)
            {
                if (p.PolyBrep == null)
                    continue;
                if (isConVex == true)
                {
                    IwPolyVertex a;
                    IwPolyVertex b;
                    ApplyBoundaryLevel(p.Radial, out a, out b);
                    tPolyVertices.Add(a);
                    tPolyVertices.Add(b);
                    foundCorner = true;

                }
                else
                {
                    IwPolyVertex a;
                    IwPolyVertex b;
                    ApplyCornerLevel(p.Radial, out a, out b);
                    // Null outputs mean the start vertex did not have three starting edges and
                    // nothing was collapsed.
                    if (a != null && b != null)
                    {
                        bool asdn = tPolyVertices.RemoveElement(a);
                        bool aasdn = tPolyVertices.RemoveElement(b);
                        foundCorner = true;
                    }
                }
            }
            polyEdges.ReSet();
            intersections.ReSet();
        }


        /// <summary>
        /// Scans every face with at least five edges for turns and builds corners from them.
        /// Consecutive edges accepted by IsProperRadial gather in busEdges with their turns while
        /// their kind stays the same. A change of kind, a rejected edge or the end of a loop sends
        /// the run to BuildCorner, which empties it. Vertices from every corner made are collected
        /// and re-tessellated in one call at the end.
        /// </summary>
        private bool EachFaceTest(IwTArray<IwPolyFace> iPFs)
        {
            bool result = false;

            bool madeCorner;
            bool foundPast = false;
            IwTArray<IwPolyEdge> busEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> myPE = new IwTArray<IwPolyEdge>();
            IwTArray<double> busArrayDegrees = new IwTArray<double>();
            IwTArray<IwPolyLoop> myLoops = new IwTArray<IwPolyLoop>();
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> tempVertices = new IwTArray<IwPolyVertex>();
            // Iterate all faces and try to make corners
            foreach (IwPolyFace iPF in iPFs)
            {
                if (iPF.GetNumberOfPolyEdges() < 5)
                    continue;
                iPF.GetPolyLoops(myLoops);
                busEdges.ReSet();
                foreach (IwPolyLoop iPL in myLoops)
                {
                    iPL.GetPolyEdges(myPE);
                    for (int i = 0; i < myPE.Size; i++)
                    {
                        IwPolyEdge iPE = myPE[i];
                        if (iPE.IsDisposed)
                            continue;
                        bool funnelEdge = false;
                        double dTurn;
                        // Test if this edge is an inside/outside corner whether convex or concave corner and whether within a range
                        if (IsProperRadial(iPE, out funnelEdge, out dTurn))
                        {
                            // BuildCorner gets the old kind, so the finished run is treated as it
                            // was gathered, and the flag then switches; a run of fewer than three
                            // edges is discarded there.
                            if (funnelEdge != foundPast)
                            {
                                // It forces us to create a corner
                                BuildCorner(foundPast, busEdges, busArrayDegrees, tempVertices, out madeCorner);
                                if (madeCorner)
                                {
                                    result = true;
                                    vertices.Append(tempVertices);
                                }
                                foundPast = funnelEdge; // flag whether it is convex or concave
                            }
                            busEdges.Add(iPE); // Continue to add so long as we have the same turn.
                            busArrayDegrees.Add(dTurn);
                        }
                        else // We dont have a Radial edge here
                        {
                            // Try to make a corner from the last contiguous portion
                            BuildCorner(foundPast, busEdges, busArrayDegrees, tempVertices, out madeCorner);
                            if (madeCorner)
                            {
                                result = true;
                                vertices.Append(tempVertices);
                            }
                        }
                    }
                    // Flushes the run left at the end of the loop so it does not join edges of the
                    // next loop.
                    BuildCorner(foundPast, busEdges, busArrayDegrees, tempVertices, out madeCorner);
                    if (madeCorner)
                    {
                        result = true;
                        vertices.Append(tempVertices);
                    }
                }
            }
            if (result)
            {
                QuadTessellateAndCollectPrimaryAndSecondaryVertices(vertices, SmoothingVertexLevels, false);
            }
            return result;
        }

        /// <summary>
        /// Of the index-matched parent and child edges, picks the pair whose start vertices have
        /// the smallest combined count of starting edges. Adjacent pairs are skipped, as are pairs
        /// the parent face cannot join with a manifold edge, and on a tie the earlier pair stays.
        /// MakeBoundaryEdge joins the chosen start vertices, and both resulting faces are
        /// registered as quads. Returns false if no pair qualifies or the edge cannot be made.
        /// </summary>
        private bool MakeBestManifoldEdge(IwTArray<IwPolyEdge> parents, IwTArray<IwPolyEdge> children)
        {
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            IwPolyEdge bestParent = null;
            IwPolyEdge bestChild = null;
            int minValence = 1000;
            for (int i = 0; i < parents.Size; i++)
            {
                IwPolyEdge parent = parents[i];
                parent.StartVertex.GetStartingPolyEdges(startingEdges);
                // parentValence is read before startingEdges is refilled for the child.
                int parentValence = startingEdges.Size;
                IwPolyEdge child = children[i];
                if (parent.CCWPolyEdge == child || child.CCWPolyEdge == parent)
                    continue;
                child.StartVertex.GetStartingPolyEdges(startingEdges);
                int valence = parentValence + startingEdges.Size;
                IwPolyEdge firstEdge;
                IwPolyEdge secondEdge;
                if (!parent.PolyFace.CanMakeManifoldEdge(parent.StartVertex, child.StartVertex, out firstEdge, out secondEdge))
                    continue;
                if (valence < minValence)
                {
                    minValence = valence;
                    bestParent = parent;
                    bestChild = child;
                }
            }
            if (bestParent == null)
                return false;

            // The parent's face is captured before MakeBoundaryEdge runs, so it can be registered
            // together with newPolyFace.
            IwPolyFace prevFace = bestParent.PolyFace;
            IwPolyEdge newEdge;
            IwPolyFace newPolyFace;
            if (!MakeBoundaryEdge(bestParent.PolyFace, bestParent.StartVertex, bestChild.StartVertex, out newEdge, out newPolyFace))
                return false;

            AddQuad(newPolyFace);
            AddQuad(prevFace);
            return true;
        }

        /// <summary>
        /// Adds a vertex at the centroid of the three edges' start points and joins each start
        /// vertex to it. The three resulting faces are registered as quads, and the vertex is
        /// registered at CurrentPaveLevel. Start points (0,0,0), (3,0,0) and (0,3,0) give a centre
        /// at (1,1,0). Always returns true.
        /// </summary>
        private bool MakeCenterVertexQuads(IwPolyEdge first, IwPolyEdge second, IwPolyEdge third)
        {
            IwVector3d center = (first.StartPoint + second.StartPoint + third.StartPoint) / 3.0;
            IwPolyVertex centerVertex;
            IwPolyEdge pe;
            IwPolyLoop pl;
            IwPolyFace secondFace;
            IwPolyFace thirdFace;
            IwPolyFace firstFace = first.PolyFace;
            // The centre first becomes a single-vertex loop in the first face, and the first
            // joining edge attaches it; the other two edges are then made in the faces of second
            // and third.
            firstFace.MakeSingleVertexLoop(center, first.Tolerance, out centerVertex, out pe, out pl);
            firstFace.MakeEdgeToSingleVertexLoop(first.StartVertex, centerVertex, true, out pe);
            first.PolyBrep.MakeEdgeInFace(second.PolyFace, second.StartVertex, centerVertex, second.Tolerance, out pe, out pl, out secondFace, false, false);
            third.PolyBrep.MakeEdgeInFace(third.PolyFace, third.StartVertex, centerVertex, third.Tolerance, out pe, out pl, out thirdFace, false, false);
            AddQuad(firstFace);
            AddQuad(secondFace);
            AddQuad(thirdFace);
            AddVertex(centerVertex, CurrentPaveLevel, null);
            return true;
        }
        #endregion
    }
}
