/*
 * Grows a paving front across a mesh face: from a front node it proposes where a new point should
 * go and connects that point into the mesh with new vertices, edges and quads. The node-based
 * SplitPlanarEdge rotates the edge direction to propose an offset and falls back to other
 * candidates when that offset points inward. The point-based SplitPlanarEdge then shortens a
 * segment until points projected along it stop turning sharply on the mesh. CanConnect drives the
 * work: it adjusts the offset through several distance tests, then connects existing vertices
 * directly, splits a face along an edge it crosses, or drops a new vertex into the face and links
 * it. TestMissTest checks new segments against edges already held in edgesIntersectedChecked, a
 * list the caller passes in and CanConnect extends, while SetCurrentControlGeometry, AddVertex,
 * AddTopEdge and AddQuad record results in state shared across the tessellator.
 */
#region
using System;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
#endregion

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessOnMesh : IwQuadTessellator
    {
        /// <summary>
        /// Returns an offset from the node's start point to a proposed new point. The edge vector w
        /// is rotated about the edge tangent u by splitLength times the node's start angle, so
        /// splitLength 0.5 at a 90 degree node rotates by 45 degrees. The seven-argument overload
        /// is then asked for a point in that direction, first with 45 and again with 90 if the
        /// result is shorter than Minimum3DEdgeLength. efprint, when given, is a preferred
        /// direction that can replace the result.
        /// </summary>
        private IwVector3d SplitPlanarEdge(IwPavingNode node, double splitLength, IwVector3d? efprint = null)
        {
            // mh, the minimum edge length at the start vertex, is passed as a size to every
            // candidate search and also sets the thresholds of the efprint checks.
            double mh = GetMinimumEdgeLength(node.PolyEdge.StartVertex);

            // Attempt to construct the new end point by using the 
            // angle from the centerline. 
            IwVector3d u;
            bool failed;
            // A failed tangent only asserts; execution goes on with whatever vector came back.
            u = EdgeTangent(node.PolyEdge, out failed);
            if (failed)
                IwAssert.Fails();
            u.Unitize();
            IwVector3d w = GetPoint(node.PolyEdge.EndVertex) - GetPoint(node.PolyEdge.StartVertex);

            // The rotation angle is in degrees and scales with splitLength, so splitLength 0
            // leaves w unrotated.
            IwAxis2Placement a2p = new IwAxis2Placement(false);
            a2p.RotateAboutAxisDegrees(splitLength * node.AngleAtStartDeg, u);
            IwVector3d relEdgePoint = a2p.TransformVector(w);
            relEdgePoint.Unitize();

            double effectiveTolerance = node.PolyEdge.Tolerance;
            IwVector3d suggestedAddPoint = SplitPlanarEdge(node.PolyEdge.StartPoint, effectiveTolerance,
                relEdgePoint, u, mh, 45.0, false) - node.PolyEdge.StartPoint;
            if (suggestedAddPoint.Length() < Minimum3DEdgeLength)
            {
                suggestedAddPoint = SplitPlanarEdge(node.PolyEdge.StartPoint, effectiveTolerance,
                    relEdgePoint, u, mh, 90.0, false) - node.PolyEdge.StartPoint;
            }


            // newCenterline, built from u and the clockwise neighbour's CCW vector, is the side
            // the new point must lie on; a point with a non-positive dot product against it is
            // treated as pointing inward.
            IwVector3d newCenterline = u * node.PolyEdge.CWPolyEdge.CCWVector;
            // For a non-manifold clockwise edge this stays zero, so its dot product is 0 and the
            // second half of the inward test can never fire.
            IwVector3d newCenterline2 = IwVector3d.Zero;
            if (node.PolyEdge.CWPolyEdge.IsManifold())
            {
                newCenterline2 = node.PolyEdge.CWPolyEdge.Radial.CWPolyEdge.CCWVector;
            }
            // If the new centerline would be inwards, we have a problem 
            if (newCenterline.Dot(suggestedAddPoint) <= 0.0 || newCenterline2.Dot(suggestedAddPoint) < 0.0)
            {
                // First try 45 with a forced 90, should find a good bend point
                if ((1.0 - splitLength) * node.AngleAtStartDeg < 180.0)
                {
                    suggestedAddPoint = SplitPlanarEdge(node.PolyEdge.StartPoint, effectiveTolerance,
                        relEdgePoint, u, mh, 45.0, true) - node.PolyEdge.StartPoint;
                    // A huge sentinel angle means a candidate of near-zero length cannot win the
                    // comparison below.
                    double minAngToNewVector = 1.7976931348623158E+307;
                    if (suggestedAddPoint.LengthSquared() > 1E-24)
                    {
                        minAngToNewVector = newCenterline.AngleBetweenInDegrees(suggestedAddPoint);
                    }
                    // The second candidate mirrors the first by searching along -relEdgePoint.
                    IwVector3d asp2 = SplitPlanarEdge(node.PolyEdge.StartPoint, effectiveTolerance,
                        -relEdgePoint, u, mh, 45.0, true) - node.PolyEdge.StartPoint;
                    double minAngToNewVector2 = 1.7976931348623158E+307;
                    if (asp2.LengthSquared() > 1E-24)
                    {
                        minAngToNewVector2 = newCenterline.AngleBetweenInDegrees(asp2);
                    }

                    // The third candidate follows the edge two steps clockwise from the node's
                    // edge.
                    IwVector3d cwEdgeDir = node.PolyEdge.CWPolyEdge.CWPolyEdge.CWVector;
                    cwEdgeDir.Unitize();
                    IwVector3d asp3 = SplitPlanarEdge(node.PolyEdge.StartPoint,
                        effectiveTolerance,
                        cwEdgeDir, u, mh, 45.0, true) - node.PolyEdge.StartPoint;
                    double minAngToNewVector3 = 1.7976931348623158E+307;
                    if (asp3.LengthSquared() > 1E-24)
                    {
                        minAngToNewVector3 = newCenterline.AngleBetweenInDegrees(asp3);
                    }

                    // asp3 wins only when it is strictly closest to newCenterline. asp2 is then
                    // compared only with the first candidate, so asp2 replaces whatever is held,
                    // asp3 included, whenever it beats the first.
                    if (minAngToNewVector3 < minAngToNewVector2 && minAngToNewVector3 < minAngToNewVector)
                    {
                        suggestedAddPoint = asp3;
                    }
                    if (minAngToNewVector2 < minAngToNewVector)
                    {
                        suggestedAddPoint = asp2;
                    }
                }
            }

            // Check make sure that the new angle doesn't make this unacceptable.

            if (efprint != null)
            {
                // The efprint result is rejected if it points against efprint, turns more than 60
                // degrees while shorter than half of mh, or is shorter than Minimum3DEdgeLength.
                bool efpBad = false;
                // Do not let it go backwards 
                if (efprint.Value.Dot(suggestedAddPoint) < 0.0)
                {
                    efpBad = true;
                }
                // Do not let it go too big an angle 
                double len = suggestedAddPoint.Length();
                if (len < 0.5 * mh)
                {
                    if (efprint.Value.AngleBetweenInDegrees(suggestedAddPoint) > 60.0)
                    {
                        efpBad = true;
                    }
                }
                if (len < Minimum3DEdgeLength)
                {
                    efpBad = true;
                }
                // This check overrides every reason above: when efprint lies on the inward side of
                // newCenterline, the suggested point is always kept.
                if (newCenterline.Dot(efprint.Value) < 0.0)
                {
                    efpBad = false;
                }
                if (efpBad)
                {
                    // The replacement is start point plus efprint, snapped to the mesh within
                    // mh/2. If that projection fails, the suggested point stays unchanged.
                    IwVector3d spoint = node.PolyEdge.StartPoint + efprint.Value;
                    IwVector3d projected;
                    if (CanGetClosestPointOnMeshWithRadius(spoint, mh / 2.0, 1E-12, out projected))
                    {
                        suggestedAddPoint = projected - node.PolyEdge.StartPoint;
                    }
                }
            }


            return suggestedAddPoint;
        }

        /// <summary>
        /// Measures how much a straight segment bends once laid on the mesh. Points at 25, 50 and
        /// 75 percent along it are projected within twice the segment length, and the turning
        /// angles of the polyline from startp through those points to tryn are summed. A flat face
        /// gives about 0. Points that fail to project are skipped, so the polyline may have fewer
        /// than five points.
        /// </summary>
        private double GetPlanarSplitLine(IwVector3d startp, IwVector3d tryn)
        {
            double length = startp.DistanceBetween(tryn);
            double[] splits = new double[] { 0.25, 0.5, 0.75 };
            var ptArray = new IwTArray<IwVector3d>();
            ptArray.Add(startp);
            for (int i = 0; i < 3; i++)
            {
                IwVector3d midpt;
                IwVector3d diff = tryn - startp;
                midpt = startp + (splits[i]) * diff;
                IwVector3d proj;
                if (CanGetClosestPointOnMeshWithRadius(midpt, length * 2, PolyBrep.Tolerance, out proj))
                {
                    ptArray.Add(proj);
                }
            }
            ptArray.Add(tryn);
            double angleTotal = 0.0;

            // Counting starts at index 2 because each turning angle needs three consecutive
            // points.
            for (int i = 2; i < ptArray.Size; i++)
            {
                IwVector3d prev = ptArray[i - 1] - ptArray[i - 2];
                IwVector3d current = ptArray[i] - ptArray[i - 1];
                if (prev.LengthSquared() > 1E-24 || current.LengthSquared() > 1E-24)
                    angleTotal += prev.AngleBetweenInDegrees(current);
            }
            return angleTotal;
        }

        /// <summary>
        /// Shortens the segment from startPoint toward the absolute point relEdgepoint until
        /// GetPlanarSplitLine reports no more than MaximumAngleDeg of turning. efPrintVertex, if
        /// given, receives the final length as control geometry.
        /// </summary>
        private IwVector3d SplitPlanarEdge(IwVector3d startPoint, IwVector3d relEdgepoint,
            IwPolyVertex efPrintVertex = null)
        {
            IwVector3d tryEndPoint = relEdgepoint;
            IwVector3d d = (relEdgepoint - startPoint);
            double orient = 0.0;
            // With scale 1.0 the first trial end point is relEdgepoint itself and d is the full
            // segment.
            var scale = 1.0;

            tryEndPoint = startPoint + scale * d;

            d = tryEndPoint - startPoint;

            // Check the projection angle compared to this initial 
            orient = GetPlanarSplitLine(startPoint, tryEndPoint);
            // distance is a percentage of d. It drops by 10 down to 10 (100, 90, …, 10), then by 1
            // down to 1, so the shortest trial is 1 percent of the original segment.
            double distance = 100.0;

            // This function generates test points between startPoint and tryEndPoint,
            // then projects them onto the face.The angles between the projected test 
            // line segments can be checked for excessive turns.
            if (MaximumAngleDeg > 1E-12)
            {
                while (orient > MaximumAngleDeg && distance > 1.0)
                {
                    if (distance > 10.1)
                    {
                        distance -= 10.0;
                    }
                    else
                    {
                        distance -= 1.0;
                    }
                    tryEndPoint = startPoint + distance * d / 100.0;
                    orient = GetPlanarSplitLine(startPoint, tryEndPoint);
                }
            }
            // tml matches the length of the returned segment, since tryEndPoint was built from the
            // same distance.
            IwVector3d testLength = distance * d / 100.0;
            double tml = testLength.Length();


            if (efPrintVertex != null)
            {
                SetCurrentControlGeometry(efPrintVertex, tml);
            }
            return tryEndPoint;
        }


        /// <summary>
        /// Reports whether segment proj–projlast crosses or runs too close to the interior of
        /// intersectedge. Boxes around both segments, grown by 20 percent, give a cheap early
        /// reject. The closest-point routine then reports up to four hits. For each hit, the first
        /// two output arrays are read as parameters on the two segments and the third as a
        /// separation.
        /// </summary>
        private bool TestMissTest(IwVector3d proj, IwVector3d projlast, IwPolyEdge intersectedge)
        {
            var ext = new IwExtent3d(intersectedge.StartPoint);
            ext.AddPoint3d(intersectedge.EndPoint);
            ext.ExpandRelative(0.2);
            var ext2 = new IwExtent3d(proj);
            ext2.AddPoint3d(projlast);
            ext2.ExpandRelative(0.2);
            if (ext.AreDisjoint(ext2))
            {
                return false;
            }
            double[] distance = new double[4];
            double[] parameters = new double[4];
            double[] parameters2 = new double[4];
            int numhits = 0;
            IwGeometryUtilities
                .SegmentSegmentClosestPoint(
                    proj, projlast, intersectedge.StartPoint,
                    intersectedge.EndPoint, (intersectedge.Tolerance),
                    out numhits, distance, parameters, parameters2);

            if (numhits == 0)
            {
                return false;
            }


            for (int i = 0; i < numhits; i++)
            {

                double p0 = distance[i];
                double p1 = parameters[i];

                // Strict bounds of 1E-12 away from 0 and 1 mean touching either segment at an
                // endpoint never counts as a hit.
                bool internalp0 = false;
                if ((p0 > 1E-12) && (p0 < (1.0 - 1E-12)))
                {
                    internalp0 = true;
                }
                bool internalp1 = false;
                if ((p1 > 1E-12) && (p1 < (1.0 - 1E-12)))
                {
                    internalp1 = true;
                }

                double dist = parameters2[i];
                if (dist < Maximum3DEdgeLength / 5.0)
                {
                    double tab = intersectedge.Length();
                    double testinglen = proj.DistanceBetween(projlast);
                    // The proximity threshold is a tenth of the longer segment; for example an
                    // edge of 4 and a test segment of 2 give max(0.4, 0.2) = 0.4.
                    double tstlentab = (Math.Max(tab / 10.0, testinglen / 10.0));

                    if (dist < tstlentab)
                    {
                        if (internalp0 && internalp1)
                        {
                            return true;
                        }
                    }
                }

                if (internalp0 && internalp1)
                {
                    double tabl = intersectedge.Length();
                    double testinglenl = proj.DistanceBetween(projlast);
                    double tstlentabl = (Math.Max(tabl / 10.0, testinglenl / 10.0));

                    if (dist < tstlentabl)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when any listed edge is hit; an empty list always gives false.
        /// </summary>
        private bool TestMissTest(IwVector3d proj, IwVector3d projlast, IwTArray<IwPolyEdge> intersectedges)
        {
            for (int i = 0; i < intersectedges.Size; i++)
            {
                if (TestMissTest(proj, projlast, intersectedges[i]))
                {
                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Walks up to numedgestests steps from firstEdge around its loop, counter-clockwise or
        /// clockwise, and reports whether secondEdge is reached. The first step is not compared, so
        /// with 4 steps only edges two to four steps away count.
        /// </summary>
        private bool IterSearchPluses(IwPolyEdge firstEdge, IwPolyEdge secondEdge, int numedgestests, bool ccw)
        {
            bool found = false;
            IwPolyEdge current = firstEdge;
            if (ccw)
            {
                for (int i = 0; i < numedgestests; i++)
                {
                    current = current.CCWPolyEdge;
                    if (i != 0)
                    {
                        if (current == secondEdge)
                        {
                            found = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < numedgestests; i++)
                {
                    current = current.CWPolyEdge;
                    if (i != 0)
                    {
                        if (current == secondEdge)
                        {
                            found = true;
                            break;
                        }
                    }
                }

            }
            return found;

        }


        /// <summary>
        /// Tries to connect the front node to the edge two steps clockwise from it. It returns
        /// Success after adding edges, vertices or quads and Error otherwise. topproj is set when a
        /// new segment would cross a recorded edge, or when a split leaves a non-quad face.
        /// thirdquad is set only by the face-split branch. plusnode may be changed temporarily but
        /// is restored before any return.
        /// </summary>
        private IwStatus CanConnect(IwPavingNode plusnode, double rpemult, bool testedge, out IwPolyFace thirdquad,
            IwTArray<IwPolyEdge> edgesIntersectedChecked, out bool topproj)
        {
            topproj = false;
            thirdquad = null;
            IwPolyEdge tce = plusnode.PolyEdge; // the edge with end to patch
            IwPolyEdge cwtcek = tce.CWPolyEdge; // the not-to-test on this edge.
            IwVector3d sptce = tce.StartPoint;
            IwPolyVertex cwtcek_2e_sv = cwtcek.CWPolyEdge.StartVertex;
            double angcwk = EdgeVertexAngleDeg(cwtcek);
            // A corner wider than 150 degrees at the clockwise edge is rejected outright.
            if (angcwk > 150)
            {
                return IwStatus.Error;
            }
            // The test edge
            double eptcwtcek;
            double toprod;
            // The second output of DropPoint, eptcwtcek, is used below as a length and compared
            // with the minimum edge size.
            cwtcek.DropPoint(cwtcek_2e_sv.Point, out toprod, out eptcwtcek);
            double meminln = GetMinimumEdgeLength(plusnode.PolyEdge.StartVertex);
            // It is much cleaner if we can do this:
            if (eptcwtcek < (meminln * 0.8))
            {
                // When that length is under 0.8 of the minimum, sharp corners under 60 degrees
                // take it as the new size; wider ones use the larger of the minimum and 1.5 times
                // it.
                if (angcwk < 60.0)
                {
                    SetCurrentControlGeometry(plusnode.PolyEdge.StartVertex, eptcwtcek);
                }
                else
                {
                    SetCurrentControlGeometry(plusnode.PolyEdge.StartVertex, Math.Max(meminln, eptcwtcek * 1.5));
                }
            }
            IwPolyEdge ponecwtce = (cwtcek).CWPolyEdge;
            double lenponecwtce = ponecwtce.Length();
            // The size is capped at 1.3 times the next clockwise edge; for example a size of 2
            // next to an edge of 1 becomes 1.3.
            if (meminln > (lenponecwtce * 1.3))
            {
                meminln = lenponecwtce * (1.3);
                SetCurrentControlGeometry(plusnode.PolyEdge.StartVertex, meminln);
            }
            // The size is also floored at Minimum3DEdgeLength so later offsets cannot shrink to
            // nothing.
            if (meminln < Minimum3DEdgeLength)
            {
                meminln = Minimum3DEdgeLength;
                SetCurrentControlGeometry(plusnode.PolyEdge.StartVertex, meminln);
            }

            // coplat refers to the same edge as ponecwtce.
            IwPolyEdge coplat = (cwtcek).CWPolyEdge;
            double lencoplat = coplat.Length();

            // Mesh projections in the fallback path search within 1.5 times the coplat length.
            double lentcecoplat = 1.5 * lencoplat;
            IwVector3d stpplus = IwVector3d.Zero;
            IwVector3d hdone = IwVector3d.Zero;
            IwVector3d init_dir = coplat.CWVector;
            double mindval;
            double mvec;

            IwTArray<IwVector3d> ptArray;
            IwPolyVertex sppv;
            IwPolyEdge ncpe;
            IwPolyLoop nplp;
            IwVector3d scverprj;
            IwVector3d tstdiv;
            IwVector3d cwref;
            IwPolyEdge nbcoe;
            // Every path through the first pass either breaks or returns, so the loop settles on
            // its first iteration.
            int iter = 10;
            for (int ijt = 0; ijt < iter; ijt++)
            {
                // Until any edge has been recorded, the offset is computed without a preferred
                // direction; after that, coplat's CW vector steers it.
                if (edgesIntersectedChecked.Size == 0)
                {
                    hdone = SplitPlanarEdge(plusnode, rpemult);
                }
                else
                {
                    hdone = SplitPlanarEdge(plusnode, rpemult, init_dir);
                }
                stpplus = sptce + hdone;
                #region Check we are not passing through the card
                IwVector3d g = cwtcek.CCWVector;
                IwVector3d scerp = stpplus - coplat.StartPoint;
                // The offset is accepted as soon as the point lies on the forward side of cwtcek
                // and agrees with init_dir.
                if (g.Dot(scerp) >= 0.0)
                {
                    if (init_dir.Dot(hdone) >= 0.0)
                    {
                        break;
                    }
                }
                #endregion
                #region Test 1
                if (ijt == 0)
                {
                    // Otherwise the point becomes the one halfway along cwtcek's CCW vector from
                    // ponecwtce's start.
                    IwVector3d pbs = cwtcek.CCWVector;
                    IwVector3d midpt = ponecwtce.StartPoint + (0.5 * pbs);

                    // The new test edge should be within the face
                    if (!IsPolyEdgeInside(midpt, plusnode.PolyEdge.StartPoint))
                    {
                        // If that midpoint is outside the face, the node is moved to its clockwise
                        // edge and its angle recomputed so the free edge can be extended. The
                        // original edge and angle are put back on both outcomes before CanConnect
                        // retries with the original arguments.
                        IwTArray<IwPolyEdge> freeEdgeTest = new IwTArray<IwPolyEdge>();
                        bool efpIsBad;
                        IwPolyEdge swap = plusnode.PolyEdge;
                        plusnode.PolyEdge = swap.CWPolyEdge;
                        double tswp = plusnode.AngleAtStartDeg;
                        plusnode.AngleAtStartDeg = ComputeNodeAngle(plusnode);
                        if (ExtendFreeEdgeToIntersection(plusnode, 0.5, 2.0 / 3.0, freeEdgeTest, out efpIsBad) ==
                            IwStatus.Error)
                        {
                            plusnode.PolyEdge = swap;
                            plusnode.AngleAtStartDeg = tswp;
                            return IwStatus.Error;
                        }
                        plusnode.PolyEdge = swap;
                        plusnode.AngleAtStartDeg = tswp;
                        return CanConnect(plusnode, rpemult, testedge, out thirdquad, edgesIntersectedChecked,
                            out topproj);
                    }
                    stpplus = midpt;
                    hdone = stpplus - sptce;
                    break;
                }
                rpemult *= 0.9;
            }
            // A zero offset means no usable direction was found; it asserts but continues.
            if (hdone.LengthSquared() < 1.0E-24)
            {
                IwAssert.Fails();
            }
            #endregion

            #region Test 2
            // Test 2: a point closer to the far vertex than a quarter of cwtcek's length has its
            // offset halved.
            double curlng = cwtcek_2e_sv.Point.DistanceBetween(stpplus);
            if (curlng < cwtcek.Length() / 4.0)
            {
                hdone *= 0.5;
                stpplus = sptce + hdone;
            }
            #endregion

            #region Test 3
            // Test 3: a point nearly on ponecwtce is moved a third of the way along cwtcek's CCW
            // vector from ponecwtce's start.
            IwGeometryUtilities.SegmentPointDistance(ponecwtce.StartPoint, ponecwtce.EndPoint, stpplus,
                out mindval, out mvec);
            if (mindval < Minimum3DEdgeLength / 3.0)
            {
                IwVector3d scpt = cwtcek.CCWVector;
                scpt /= 3.0;
                stpplus = ponecwtce.StartPoint + scpt;
            }
            #endregion

            #region Test 4
            // Test 4 applies the same fallback when the new segment passes too close to
            // ponecwtce's start vertex.
            IwGeometryUtilities.SegmentPointDistance(plusnode.PolyEdge.StartPoint, stpplus, ponecwtce.StartPoint,
                out mindval, out mvec);
            if (mindval < Minimum3DEdgeLength / 3.0)
            {
                IwVector3d scpt = cwtcek.CCWVector;
                scpt /= 3.0;
                stpplus = ponecwtce.StartPoint + scpt;
            }
            #endregion

            #region Post-test Preparation
            // The intersection tolerance is 1E-4 of the shorter of ponecwtce and the offset.
            double tlenft = Math.Min(ponecwtce.Length(), hdone.Length()) * 0.0001;
            ptArray = new IwTArray<IwVector3d>();
            IwGeometryUtilities.SegmentSegmentIntersect(ponecwtce.StartPoint,
               ponecwtce.EndPoint,
               sptce, stpplus, tlenft, ptArray);
            // With no hit on ponecwtce, the next clockwise edge is tried as well.
            if (ptArray.Size == 0)
            {
                IwPolyEdge ponecwl = ponecwtce.CWPolyEdge;
                IwGeometryUtilities.SegmentSegmentIntersect(ponecwl.StartPoint,
                    ponecwl.EndPoint,
                    sptce, stpplus, tlenft, ptArray);
            }
            // Two or more crossings leave no single connection point and give Error.
            if (ptArray.Size >= 2)
            {
                IwAssert.Fails();
                return IwStatus.Error;
            }
            // Add three paving edges + 1 edge. 
            if (ptArray.Size == 1)
            {
                double tcangcw = EdgeVertexAngleDeg(coplat);
                if ((tcangcw < 170) && (tcangcw > 10))
                {
                    IwPolyEdge tstrflag = null;
                    IwPolyFace tstrf2 = null;
                    if (TestMissTest(cwtcek_2e_sv.Point, tce.StartPoint, edgesIntersectedChecked))
                    {
                        topproj = true;
                        return IwStatus.Error;
                    }
                    if (FaceContainsProjectionPoints(tce.PolyFace, cwtcek_2e_sv, tce.StartVertex,
                            out tstrflag, out tstrf2, false))
                    {
                        // The radial swap keeps the top edge on the face other than the new quad.
                        if (tstrflag.PolyFace == tstrf2)
                        {
                            tstrflag = tstrflag.Radial;
                        }
                    }

                    if (tstrflag == null || tstrf2 == null)
                    {
                        return IwStatus.Error;
                    }
                    // pre-add next lap empty side
                    AddTopEdge(tstrflag, cwtcek);
                    AddQuad(tstrf2);
                    return IwStatus.Success;
                }
                return IwStatus.Error;
            }
            #endregion

            // From the initial test (test 1), test the new direction for 
            //non-penetration
            //
            IwPolyFace cwp = tce.PolyFace;
            // Both arrays come from recycle bins and are filled by IntersectSegment with crossing
            // points and the edges crossed.
            IwTArray<IwVector3d> prtdone = IwVector3d.Bin.RecycleArray();
            IwTArray<IwPolyEdge> ecprt = IwPolyEdge.Bin.RecycleArray();
            // nudge the projection test in by a small amount to stop boundary problems
            cwp.IntersectSegment(sptce + 1.0E-6 * hdone, stpplus, tce.Tolerance, prtdone, ecprt);
            if (prtdone.Size > 0)
            {
                IwPolyEdge fe = ecprt.FirstElement;
                // The first crossed edge must lie two to four steps from tce, in either direction,
                // for the face-split branch to run.
                bool sidflip = IterSearchPluses(tce, fe, 4, true);
                if (!sidflip)
                {
                    sidflip = IterSearchPluses(tce, fe, 4, false);
                }
                if (sidflip)
                {
                    IwPolyVertex epvf = fe.StartVertex;
                    IwVector3d ffph = fe.StartPoint - sptce;
                    IwVector3d ptgh = fe.EndPoint - sptce;
                    IwVector3d refq = tce.CCWVector;
                    IwVector3d ntxp = tce.CWPolyEdge.CWVector;
                    // Twist angles of the whole corner and of the directions to each end of fe
                    // choose an endpoint. For example, tmpTot 90, tmp1 30 and tmp2 60 give r1 0.5
                    // and r2 2; since 0.5 is not above 1, the start vertex is kept.
                    double tmpTot = EdgeFaceTwistAngleDeg(tce, refq, ntxp);
                    double tmp1 = EdgeFaceTwistAngleDeg(tce, refq, ffph);
                    double tmp2 = EdgeFaceTwistAngleDeg(tce, refq, ptgh);
                    if (tmpTot > tmp1 && tmpTot > tmp2)
                    {
                        double r1 = tmp1 / (tmpTot - tmp1);
                        double r2 = tmp2 / (tmpTot - tmp2);
                        if (Math.Abs(1.0 - r1) > Math.Abs(1.0 - r2))
                        {
                            epvf = fe.EndVertex;
                        }
                        // are we traversing an edge or a vertex?
                        // we need to know, because we may wrap around a patch
                        if (TestMissTest(tce.StartPoint, epvf.Point, edgesIntersectedChecked))
                        {
                            topproj = true;
                            return IwStatus.Error;
                        }
                        IwPolyEdge tpce;
                        IwPolyFace ipfpce;
                        bool onedge = FaceContainsProjectionPoints(cwp, tce.StartVertex, epvf, out tpce, out ipfpce,
                            false);
                        edgesIntersectedChecked.Add(tpce);
                        if (ipfpce != null)
                        {
                            // When both faces have at least 10 edges and either has more than one
                            // loop, the new edge is removed again, merging the faces, and the
                            // split is redone from the other vertex.
                            if (cwp.GetNumberOfPolyEdges() >= 10 && ipfpce.GetNumberOfPolyEdges() >= 10)
                            {
                                if ((cwp.GetNumberOfLoops() > 1) || ipfpce.GetNumberOfLoops() > 1)
                                {
                                    edgesIntersectedChecked.RemoveLast();
                                    IwPolyFace nFace;
                                    bool bRet = cwp.PolyBrep.RemoveEdgeBetweenCoplanarFaces(tpce, true, cwp.GetNormal(), null,
                                        out nFace);
                                    cwp = nFace;
                                    bool onedge2 = FaceContainsProjectionPoints(cwp, epvf, tce.StartVertex, out tpce,
                                        out ipfpce, false);
                                    edgesIntersectedChecked.Add(tpce);
                                    if (cwp.GetNumberOfPolyEdges() >= 10 && ipfpce.GetNumberOfPolyEdges() >= 10)
                                    {
                                        if ((cwp.GetNumberOfLoops() > 1) || ipfpce.GetNumberOfLoops() > 1)
                                        {
                                            IwPolyFace pv;
                                            bRet = cwp.PolyBrep.RemoveEdgeBetweenCoplanarFaces(tpce, true, cwp.GetNormal(),
                                                null,
                                                out pv);
                                            cwp = nFace;
                                            ipfpce = null;
                                        }
                                    }
                                }
                            }
                        }
                        // Add 3 quads or edges
                        IwPolyFace rgtpf = ipfpce;
                        // The face with more edges becomes thirdquad. The other becomes a quad
                        // only if it has exactly four edges; otherwise topproj is set but Success
                        // is still returned.
                        if (ipfpce != null)
                        {
                            int numed = ipfpce.GetNumberOfPolyEdges();
                            int pfced = cwp.GetNumberOfPolyEdges();
                            if (numed > pfced)
                            {
                                thirdquad = ipfpce;
                                rgtpf = cwp;
                            }
                            else
                            {
                                thirdquad = cwp;
                                rgtpf = ipfpce;
                            }

                            if (rgtpf.GetNumberOfPolyEdges() == 4)
                            {
                                AddQuad(rgtpf);
                            }
                            else
                            {
                                topproj = true;
                            }
                            return IwStatus.Success;
                        }
                    }
                }
            }
            // Fallback path: the start is snapped to the mesh, the segment to stpplus is shortened
            // by the point-based SplitPlanarEdge (which also records control geometry), and the
            // end is snapped again.
            if (!CanGetClosestPointOnMeshWithRadius(sptce, lentcecoplat, tce.PolyBrep.Tolerance, out sptce))
            {
                return IwStatus.Error;
            }
            scverprj = SplitPlanarEdge(sptce, stpplus, plusnode.PolyEdge.StartVertex);
            if (!CanGetClosestPointOnMeshWithRadius(scverprj, lentcecoplat, tce.PolyBrep.Tolerance, out scverprj))
            {
                return IwStatus.Error;
            }
            cwref = ponecwtce.CCWVector;
            tstdiv = scverprj - ponecwtce.StartPoint;

            // Sometimes the projection can be wrong. This helps (I think).
            if (cwref.AngleBetweenInDegrees(tstdiv) < 30.0)
            {
                // The corrected point is the start of ponecwtce plus half of tce's clockwise edge
                // vector, projected onto the mesh again.
                scverprj = ponecwtce.StartPoint + 0.5 * tce.CWPolyEdge.CCWVector;
                if (!CanGetClosestPointOnMeshWithRadius(scverprj, lentcecoplat, tce.PolyBrep.Tolerance, out scverprj))
                {
                    return IwStatus.Error;
                }
            }
            // Both crossing checks run before any topology is created, so an Error here leaves the
            // mesh untouched.
            if (TestMissTest(scverprj, tce.StartPoint, edgesIntersectedChecked))
            {
                topproj = true;
                return IwStatus.Error;
            }
            if (testedge)
            {
                if (TestMissTest(scverprj, cwtcek_2e_sv.Point, edgesIntersectedChecked))
                {
                    topproj = true;
                    return IwStatus.Error;
                }
            }

            // A new vertex is placed inside tce's face as its own loop, and FaceAndLapToPolyEdge
            // then links it to tce with an edge that is recorded for later crossing tests.
            tce.PolyFace.MakeSingleVertexLoop(scverprj, tce.Tolerance, out sppv, out ncpe, out nplp);

            FaceAndLapToPolyEdge(sppv, tce, out nbcoe);
            edgesIntersectedChecked.Add(nbcoe);
            ncpe = nbcoe;

            // A vertex that falls on the far vertex is nudged slightly along the offset so the two
            // stay distinct.
            if (cwtcek_2e_sv.Point.DistanceBetween(scverprj) < 1.0E-12)
            {
                scverprj += hdone * 1.0E-12 * 10.0;
                sppv.Point = scverprj;
            }
            IwPolyEdge tppf = null;
            IwPolyFace rgtqd = null;
            // With testedge, the far vertex is also joined to the new vertex, and the resulting
            // face is added as a quad.
            if (testedge)
            {
                if (FaceContainsProjectionPoints(tce.PolyFace, cwtcek_2e_sv, sppv, out tppf, out rgtqd, false))
                {
                    if (tppf.PolyFace == rgtqd)
                    {
                        tppf = tppf.Radial;
                    }
                }
                if (tppf != null)
                {
                    edgesIntersectedChecked.Add(tppf);
                }
            }
            // Prepare
            plusnode.ConnectingPolyEdge = ncpe;
            AddVertex(sppv, CurrentPaveLevel);
            if (testedge)
            {
                if (tppf != null)
                {
                    AddTopEdge(tppf, cwtcek);
                    AddQuad(rgtqd);
                }
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// Checks that a four-point polygon turns consistently. A corner vector is built at each of
        /// the four corners from consecutive edge vectors. The result is true only when all six
        /// pairs of corner vectors have non-negative dot products, meaning every corner turns to
        /// the same side.
        /// </summary>
        private bool TestMissTest(IwVector3d pta, IwVector3d ptb, IwVector3d ptc, IwVector3d ptd)
        {
            IwVector3d delAB = ptb - pta;
            IwVector3d delBC = ptc - ptb;
            IwVector3d delCD = ptd - ptc;
            IwVector3d delDA = pta - ptd;

            IwVector3d cABC = -delAB * delBC;
            IwVector3d cBCD = -delBC * delCD;
            IwVector3d cCDA = -delCD * delDA;
            IwVector3d cDAB = -delDA * delAB;

            if (cABC.Dot(cCDA) < 0.0)
            {
                return false;
            }
            if (cBCD.Dot(cDAB) < 0.0)
            {
                return false;
            }
            if (cABC.Dot(cBCD) < 0.0)
            {
                return false;
            }
            if (cBCD.Dot(cCDA) < 0.0)
            {
                return false;
            }
            if (cCDA.Dot(cDAB) < 0.0)
            {
                return false;
            }
            if (cDAB.Dot(cABC) < 0.0)
            {
                return false;
            }
            return true;
        }



        /// <summary>
        /// Splits faceToMod with an edge from sv to ev. Any exception from the feasibility query is
        /// swallowed and treated as failure, which asserts. With topview set, the quad next to the
        /// found edge must also pass the four-point test, or false is returned without asserting.
        /// Returns true only when the new edge exists, and lgoft receives the face produced by the
        /// split.
        /// </summary>
        private bool FaceContainsProjectionPoints(IwPolyFace faceToMod, IwPolyVertex sv, IwPolyVertex ev, out IwPolyEdge tEdge, out IwPolyFace lgoft, bool topview = false)
        {
            tEdge = null;
            lgoft = null;
            IwPolyEdge outsidetest = null;
            IwPolyEdge lgofoej = null;
            bool searchGood = false;
            try
            {
                searchGood = faceToMod.CanMakeManifoldEdgeNonPlanar(sv, ev, out outsidetest, out lgofoej);
                if (topview && searchGood)
                {
                    if (!TestMissTest(outsidetest.StartPoint, outsidetest.EndPoint, outsidetest.CCWPolyEdge.EndPoint, outsidetest.CCWPolyEdge.CCWPolyEdge.EndPoint))
                        return false;
                }

            }
            catch
            {
            }
            if (searchGood)
            {
                IwPolyLoop rl;
                faceToMod.MakeManifoldEdgeAdvanced(faceToMod.PolyBrep, outsidetest, lgofoej, false, true, true, out tEdge, out rl, out lgoft);
                if (tEdge != null)
                {
                    return true;
                }
            }
            else
            {
                IwAssert.Fails();
            }
            return false;
        }



        /// <summary>
        /// Closes a quad from t1e only when neither corner angle exceeds 180 degrees, their sum
        /// stays within 270 (100 plus 120 passes, 150 plus 130 does not), and the face still has
        /// more than four edges to split.
        /// </summary>
        private bool FaceContainsProjectionPoints2(IwPolyEdge t1e, IwPolyFace tface, IwPolyVertex startp, IwPolyVertex endp, out IwPolyEdge outsidetest, out bool bad)
        {
            bad = false;
            outsidetest = null;
            double t1angle = EdgeVertexAngleDeg(t1e);
            IwPolyEdge t1nedge = t1e.CCWPolyEdge;
            double t2angnle = EdgeVertexAngleDeg(t1nedge);

            if ((t2angnle > 180) || (t1angle > 180))
            {
                return false;
            }
            if ((t1angle + t2angnle) > 270)
            {
                return false;
            }

            if (tface.GetNumberOfPolyEdges() <= 4)
            {
                return false;
            }
            IwPolyFace newa;
            bool search_good = FaceContainsProjectionPoints(tface, startp, endp, out outsidetest, out newa);
            if (!search_good)
            {
                return false;
            }

            if (outsidetest.PolyFace == newa)
            {
                outsidetest = outsidetest.Radial;
            }
            AddTopEdge(outsidetest, t1e);
            AddQuad(newa);
            return true;

        }

        /// <summary>
        /// Splits tface like the overload above, then splits the new edge at its midpoint and
        /// returns the second half in lgofoej. It adds a top edge and a quad, and always leaves
        /// topview false.
        /// </summary>
        private bool FaceContainsProjectionPoints(IwPolyEdge t1e, IwPolyFace tface, IwPolyVertex startp, IwPolyVertex endp, out IwPolyEdge outsidetest, out IwPolyEdge lgofoej, out bool topview)
        {
            topview = false;
            outsidetest = null;
            lgofoej = null;
            if (tface.GetNumberOfPolyEdges() <= 4)
            {
                return false;
            }
            IwPolyFace newFace;
            bool search_good = FaceContainsProjectionPoints(tface, startp, endp, out outsidetest, out newFace, false);
            if (!search_good)
            {
                return false;
            }
            IwVector3d midpt = (outsidetest.StartPoint + outsidetest.EndPoint) / 2.0;
            IwPolyEdge lgoftce;
            IwPolyVertex midpointw;
            t1e.PolyBrep.MakeVertexSplitPolyEdge(outsidetest, midpt, out lgoftce, out midpointw);
            lgofoej = lgoftce;
            // Change Radial if face order is incorrect.
            if (outsidetest.PolyFace == newFace)
            {
                outsidetest = outsidetest.Radial;
                lgofoej = lgofoej.Radial;
            }
            AddTopEdge(outsidetest, t1e);
            AddQuad(newFace);
            return true;


        }



    }
}
