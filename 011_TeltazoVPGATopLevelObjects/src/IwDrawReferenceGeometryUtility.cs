using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Builds a smooth curve on a reference mesh from two picked screen points, either by firing
    /// rays sampled between the points or by cutting the mesh with a plane and chaining,
    /// gap-filling and fitting the cut pieces. All methods are static and read the active viewport
    /// through Global.
    /// </summary>
    public class IwDrawReferenceGeometryUtility
    {
        /// <summary>
        /// Function that divides the sorted select points array into group such that the select points in the same group are at the same side of the picking direction. 
        /// Note that the select points are facing towards user.
        /// </summary>
        /// <param name="distanceTolerance">in: Tolerance used to divide front back.</param>
        /// <param name="selectPnts">in: the sorted selected points array that is sorted front to back.</param>
        /// <param name="rFrontBackPntGroups">out: Output points in groups. Points in the same group are either towards the eye or away from the eye.</param>
        /// <param name="sIsFrontGroups">out: Init existing array.</param>
        /// <returns> Return kSuccess if it is properly divided.</returns>
        private static IwStatus DivideSortedSelectedPointsIntoFrontBackPointGroups(double distanceTolerance, IwTArray<IwSelectedPoint> selectPnts, IwTGroups<IwSelectedPoint> rFrontBackPntGroups, IwTArray<bool> sIsFrontGroups)
        {
            // The output groups are cleared first, but sIsFrontGroups is only appended to, so the
            // caller must pass it empty to keep one flag per group.
            rFrontBackPntGroups.ReSet();
            int nPnts = selectPnts.Size;
            // With fewer than two points there is no step between points to classify, so this is
            // reported as a failure rather than as one group.
            if (nPnts <= 1)
            {
                return IwStatus.Error;
            }

            // Only the ray through the first point is used. Every point is assumed to share its
            // view direction, which holds for a parallel projection and is only approximate for a
            // perspective one.
            Global.ActiveViewport.CreateWorldSpaceRay64(selectPnts[0].ScreenX, selectPnts[0].ScreenY, out IwVector3d ptOnRay, out IwVector3d rayDirection);

            // A zero-length ray direction cannot be unitized, so it fails here instead of
            // producing NaN dot products below.
            if (rayDirection.Length() <= 1e-12)
            {
                return IwStatus.Error;
            }
            rayDirection.Unitize();

            // Put the first point to the first group.
            rFrontBackPntGroups.NewGroup();
            // The first group starts out flagged as front. It can be turned to back at line 74
            // once a later step moves toward the eye.
            sIsFrontGroups.Add(true);
            for (int i = 1; i < nPnts; i++)
            {
                IwSelectedPoint preSelectPt = selectPnts[i - 1];
                IwSelectedPoint curSelectPt = selectPnts[i];
                // Each point is added to the group that is open when it is reached, so a point
                // that triggers a new group still belongs to the old one. The new group begins
                // with that same point on the next pass.
                rFrontBackPntGroups.AddObjectToCurrentGroup(preSelectPt);

                IwVector3d preCoord = preSelectPt.ClosestPointOnObject;
                // Consecutive samples closer than the tolerance count as the same surface spot and
                // never open a new group.
                if (preCoord.DistanceBetween(curSelectPt.ClosestPointOnObject) < distanceTolerance)
                {
                    continue;
                }
                IwVector3d curVector = curSelectPt.ClosestPointOnObject - preSelectPt.ClosestPointOnObject;
                // The dot product is the signed depth change along the view ray. A negative value
                // means the next point is nearer the eye.
                double cosangle = curVector.Dot(rayDirection);
                bool bFront = false;
                if (cosangle < 0.0)
                {
                    bFront = true;
                    cosangle *= -1.0;
                }
                // The same distanceTolerance is also used as the depth threshold, so a sideways
                // move with less depth change than that stays in the current group.
                if (cosangle < distanceTolerance)
                {
                    continue;
                }

                rFrontBackPntGroups.NewGroup();
                if (bFront)
                {
                    // When a step moves toward the eye, the group just closed is relabelled as
                    // back and the new one as front. A step away from the eye leaves the closed
                    // group's flag alone and flags the new group false.
                    sIsFrontGroups[sIsFrontGroups.Size - 1] = false;
                }
                sIsFrontGroups.Add(bFront);
            }

            // A special case: the last point can be connected to the last point. 
            // we simply extend the last group to include this point.
            rFrontBackPntGroups.AddObjectToCurrentGroup(selectPnts.LastElement);

            // On success the number of groups always equals sIsFrontGroups.Size, which
            // GetFrontConnectedSelectedPoints relies on.
            return IwStatus.Success;
        }

        /// <summary>
        /// Function that sorted the select points into connected groups. Each group can only represents part of reference geometry.
        /// </summary>
        /// <param name="distanceTolerance">in: tolerance to determine </param>
        /// <param name="selectPnts">in: Input all the selected points.</param>
        /// <param name="rFrontConnectedPntGroups">out: The output selected point groups.</param>
        /// <returns>Completed state</returns>
        public static IwStatus GetFrontConnectedSelectedPoints(double distanceTolerance, IwTArray<IwSelectedPoint> selectPnts, IwTGroups<IwSelectedPoint> rFrontConnectedPntGroups)
        {
            // Splits the picked points into groups that each lie on one connected front-facing
            // stretch of the reference geometry. Back groups are dropped whenever there is more
            // than one group.
            rFrontConnectedPntGroups.ReSet();

            // First, we need to split the selected points into separate groups so that each group will only be in a single side along the ray pointing to the world.
            // Here we assume that the ray is pointing to the same direction for all the selected points.
            IwTGroups<IwSelectedPoint> frontBackPointGroups = new IwTGroups<IwSelectedPoint>();
            IwTArray<bool> IsFrontGroups = new IwTArray<bool>();
            // This fails for fewer than two points, so a ray sweep that hits the mesh once or not
            // at all produces no curve.
            if (DivideSortedSelectedPointsIntoFrontBackPointGroups(distanceTolerance, selectPnts, frontBackPointGroups, IsFrontGroups) != IwStatus.Success)
            {
                return IwStatus.Error;
            }

            int numGroups = IsFrontGroups.Size;
            // A single depth group is returned as it is, whatever its front flag is.
            if (numGroups <= 1)
            {
                rFrontConnectedPntGroups.Copy(frontBackPointGroups);
                return IwStatus.Success;
            }

            // merge the front groups to connected front groups for surface
            int iStartFrontGroupIndex = -1;
            // usedHash stops a front group from being added twice, because each group can be both
            // the current group of one pass and the start group of the next.
            HashSet<int> usedHash = new HashSet<int>();
            IwTGroups<int> frontConnectedIndices = new IwTGroups<int>();
            frontConnectedIndices.NewGroup();

            // bAllFront stays true only when at most one front group was found. In that case the
            // loop adds nothing, and line 161 adds that one group by itself.
            bool bAllFront = true;
            for (int i = 0; i < numGroups; i++)
            {
                int iCurFrontGroupIndex = i;
                if (IsFrontGroups[i] == false)
                {
                    continue;
                }

                if (iStartFrontGroupIndex == -1)
                {
                    iStartFrontGroupIndex = iCurFrontGroupIndex;
                    continue;
                }

                bAllFront = false;
                // Each front group is measured from the last point of the front group before it;
                // iStartFrontGroupIndex moves forward at the end of each pass.
                int preFrontGroupLastIndex = frontBackPointGroups.EndIndex(iStartFrontGroupIndex) - 1;
                int curFrontGroupStartIndex = frontBackPointGroups.StartIndex(iCurFrontGroupIndex);

                IwVector3d prePt = frontBackPointGroups[preFrontGroupLastIndex].ClosestPointOnObject;
                IwVector3d curPt = frontBackPointGroups[curFrontGroupStartIndex].ClosestPointOnObject;
                double dist = prePt.DistanceBetween(curPt);

                if (!usedHash.Contains(iStartFrontGroupIndex))
                {
                    usedHash.Add(iStartFrontGroupIndex);
                    frontConnectedIndices.AddObjectToCurrentGroup(iStartFrontGroupIndex);
                }

                // A gap larger than the tolerance between the end of the start group and the start
                // of the current group begins a new connected group before the current group is
                // added.
                if (dist > distanceTolerance)
                {
                    frontConnectedIndices.NewGroup();
                }

                if (!usedHash.Contains(iCurFrontGroupIndex))
                {
                    usedHash.Add(iCurFrontGroupIndex);
                    frontConnectedIndices.AddObjectToCurrentGroup(iCurFrontGroupIndex);
                }
                iStartFrontGroupIndex = iCurFrontGroupIndex;
            }
            // When no front group exists, nothing is added, and the output ends up as one empty
            // group created at line 117.
            if (bAllFront && iStartFrontGroupIndex != -1)
            {
                frontConnectedIndices.AddObjectToCurrentGroup(iStartFrontGroupIndex);
            }

            // Expands each connected list of group indices back into the points those groups hold,
            // keeping the original front-to-back order.
            IwTArray<int> frontArray = new IwTArray<int>();
            for (int i = 0; i < frontConnectedIndices.Size; i++)
            {
                frontConnectedIndices.GetObjectsInGroup(i, frontArray);
                rFrontConnectedPntGroups.NewGroup();
                for (int j = 0; j < frontArray.Size; j++)
                {
                    int groupIndex = frontArray[j];
                    int groupStartIndex = frontBackPointGroups.StartIndex(groupIndex);
                    int groupEndIndex = frontBackPointGroups.EndIndex(groupIndex) - 1;

                    for (int k = groupStartIndex; k <= groupEndIndex; k++)
                    {
                        rFrontConnectedPntGroups.AddObjectToCurrentGroup(frontBackPointGroups[k]);
                    }
                }
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// Function that creates a 3D unpeirodic curve by selecting two screen points on the reference geometry. 
        /// </summary>
        /// <param name="selectPnt1">in: First select point.</param>
        /// <param name="selectPnt2">in: Second select point.</param>
        /// <param name="refGeometryContainer">in: The point will be connected on the reference geometry.</param>
        /// <param name="distanceTolerance">in: Distance tolerance that pick points are connected.</param>
        /// <param name="lSampleNum">in: Maximum sample number on the line.</param>
        /// <returns>3D output curve. null if it is not created.</returns>
        public static IwBSplineCurve CreateSplineCurveOnReferenceMeshFromTwoPoints(IwSelectedPoint selectPnt1, IwSelectedPoint selectPnt2, IwReferenceGeometryContainer refGeometryContainer, double distanceTolerance, int lSampleNum)
        {
            // The rays through screen pixels (0,0) and (1,1) are used to measure how many world
            // units one pixel spans at the ray origin. That size scales the snap radius given to
            // each ray query.
            IwVector3d ptOnRay1, rayDirection1;
            IwVector3d ptOnRay2, rayDirection2;
            Global.ActiveViewport.CreateWorldSpaceRay64(0, 0, out ptOnRay1, out rayDirection1);
            Global.ActiveViewport.CreateWorldSpaceRay64(1, 1, out ptOnRay2, out rayDirection2);
            IwVector3d closestPointOnPick1Pick2 = IwGeometryUtilities.LineClosestPoint(ptOnRay1, rayDirection1, ptOnRay2);
            // The distance across the (1,1) diagonal divided by about √2 gives one pixel's world
            // size. It is then multiplied by the snap pixel count and by a 1.5 margin. For
            // example, 0.02 units per pixel × 10 snap pixels × 1.5 gives 0.3.
            double screenSnapSize = Global.SnapSizePixels * (closestPointOnPick1Pick2.DistanceBetween(ptOnRay2) / 1.414) * 1.5;
            IwVector3d ptOnRay, rayDirection;
            Global.ActiveViewport.CreateWorldSpaceRay64(selectPnt1.ScreenX, selectPnt1.ScreenY, out ptOnRay, out rayDirection);
            Global.ActiveViewport.CreateWorldSpaceRay64(selectPnt2.ScreenX, selectPnt2.ScreenY, out IwVector3d ptOnRay2nd, out IwVector3d rayDirection2nd);
            // Sampling runs along the straight line between the two ray origins, and every sample
            // is fired along the first pick's direction, not along its own ray.
            IwVector3d pt1 = ptOnRay;
            IwVector3d pt2 = ptOnRay2nd;
            IwVector3d directionVector = pt2 - pt1;
            // When both picks give the same ray origin, there is no line to sample, so no curve is
            // made.
            if (directionVector.Length() <= 1e-12)
            {
                return null;
            }
            directionVector.Unitize();
            // sample on the line and generate points on actualmesh face.

            // Compute a sample distance and nubmer of interpolating points.
            double sampleSize = pt2.DistanceBetween(pt1) / lSampleNum;
            IwAxis2Placement objectPlacement = new IwAxis2Placement();
            IwTArray<IwSelectedPoint> selectPnts = new IwTArray<IwSelectedPoint>();
            // lSampleNum + 1 samples include both end points. For example, lSampleNum 20 gives 21
            // rays.
            for (int i = 0; i < lSampleNum + 1; i++)
            {
                IwVector3d testRayPt = pt1 + i * sampleSize * directionVector;

                // we only need a ray:
                double rFarthestIntersectionScreenDistance = screenSnapSize;

                // Samples whose ray misses the geometry within the snap distance are skipped, so
                // holes in the mesh shorten the point list instead of stopping the method.
                if (!refGeometryContainer.RayFireInScreenSpaceDirection(testRayPt, rayDirection, 1.7976931348623158e+307, rFarthestIntersectionScreenDistance, out _, out IwVector3d closestPointToRay))
                {
                    continue;
                }

                IwVector3d iwVector = closestPointToRay - testRayPt;
                // Screen coordinates are set to 0 because these samples are not tied to real
                // pixels. Only ClosestPointOnObject is read from them further on.
                IwSelectedPoint pickedPoint = new IwSelectedPoint(0, 0, testRayPt, iwVector, closestPointToRay, objectPlacement);
                selectPnts.Add(pickedPoint);
            }
            IwTGroups<IwSelectedPoint> frontConnectedPntGroups = new IwTGroups<IwSelectedPoint>();
            if (GetFrontConnectedSelectedPoints(distanceTolerance, selectPnts, frontConnectedPntGroups) != IwStatus.Success)
            {
                return null;
            }
            // Only a single connected front stretch is accepted. If the sweep crosses a gap or
            // goes behind the surface, null is returned rather than an ambiguous curve.
            if (frontConnectedPntGroups.Size != 1)
            {
                return null;
            }

            IwTArray<IwVector3d> bspline_pts = new IwTArray<IwVector3d>();
            // selectPnts is reused as the buffer for the points of the one surviving group.
            frontConnectedPntGroups.GetObjectsInGroup(0, selectPnts);
            int pnt_sz = selectPnts.Size;
            bspline_pts.SetSize(pnt_sz);
            for (int i = 0; i < pnt_sz; i++)
            {
                IwSelectedPoint selpnt = selectPnts[i];
                bspline_pts[i] = selpnt.ClosestPointOnObject;
            }

            IwBSplineCurve bsplineCurve3D = null;
            // The curve is a degree-3 natural-parameter interpolation through every kept sample,
            // with no end tangents. It is null if the library cannot build it.
            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 3, bspline_pts, null, null, true, out bsplineCurve3D);

            return bsplineCurve3D;
        }

        /// <summary>
        /// Cuts the mesh with a plane that holds the start-to-end direction and the view direction
        /// at the screen midpoint. The plane is anchored at the surface sample nearest to that mid
        /// ray, which is also returned as closestPointToEye.
        /// </summary>
        private static bool FindTwoPointsPlaneMeshIntersection(IwSelectedPoint selectStartPt, IwSelectedPoint selectEndPt, IwReferenceGeometryContainer referenceGeoContainer, int lSampleNumber, IwSnappingParameters snapParameters, IwTArray<FaceIntersectionSegment> intersectionSegments, out IwVector3d closestPointToEye)
        {
            intersectionSegments.ReSet();
            closestPointToEye = IwVector3d.Zero;
            bool bIntersect = false;
            IwVector3d startSegPt = selectStartPt.ClosestPointOnObject;
            IwVector3d dir = selectEndPt.ClosestPointOnObject - startSegPt;
            double segLength = dir.Length();
            // If both picks lie at the same surface point, no plane direction can be formed, and
            // the method returns false with closestPointToEye at zero.
            if (segLength <= 1e-12)
            {
                return bIntersect;
            }
            dir.Unitize();
            // lSampleNumber must be positive, or the step becomes infinite or negative.
            double step = segLength / lSampleNumber;
            // Integer division rounds the midpoint pixel toward zero, which is finer than any
            // picking tolerance.
            int midScreenX = (selectStartPt.ScreenX + selectEndPt.ScreenX) / 2;
            int midScreenY = (selectStartPt.ScreenY + selectEndPt.ScreenY) / 2;
            Global.ActiveViewport.CreateWorldSpaceRay64(midScreenX, midScreenY, out IwVector3d ptOnMidRay, out IwVector3d viewDir);
            double closestDis1ToMidRay = 1.7976931348623158e+307;

            IwVector3d closestMidPnt = new IwVector3d();
            IwSelectionType selectionType = IwSelectionType.None;
            IwProjectionPlaneType planeType = IwProjectionPlaneType.ViewportPlane;
            bool intersected = false;
            for (int i = 0; i < lSampleNumber + 1; i++)
            {
                IwVector3d rPnt = startSegPt + i * step * dir;

                // Each sample on the 3D chord is projected back to the screen and picked again
                // with snapping, so the midpoint search only uses points that are really on
                // visible geometry.
                IwVector3d rScreenv3 = Global.ActiveViewport.ProjectWorldToScreen(rPnt);
                Selection selection = new Selection((int)rScreenv3.x, (int)rScreenv3.y, planeType, selectionType, Global.ActiveViewport);
                IwSelectedPoint selectPnt = selection.PickAndSnap(snapParameters, null);
                if (selectPnt.ObjectHit == null)
                {
                    continue;
                }
                intersected = true;
                // The sample nearest the mid-screen ray becomes the plane origin. This places the
                // cut where the user sees the middle of the stroke.
                IwGeometryUtilities.LineClosestPoint(ptOnMidRay, viewDir, selectPnt.ClosestPointOnObject, out double distToRay);
                if (distToRay >= closestDis1ToMidRay)
                {
                    continue;
                }
                closestDis1ToMidRay = distToRay;
                closestMidPnt = selectPnt.ClosestPointOnObject;
            }

            // If no sample hit anything, there is no valid origin for the plane.
            if (!intersected)
            {
                return bIntersect;
            }

            // The operator * is used here as a cross product. The result is zero when the pick
            // direction lies along the view direction, and then no cut is made and false is
            // returned.
            IwVector3d planeNormal = dir * viewDir;
            if (planeNormal.Length() > 1e-12)
            {
                planeNormal.Unitize();
                // Only mesh containers support the plane cut. Any other container returns false.
                if (referenceGeoContainer is not IwMeshClassReferenceGeometryContainer meshGeoC)
                {
                    return false;
                }
                IwAxis2Placement meshPlane = new IwAxis2Placement(closestMidPnt, planeNormal);
                // The segments come back in no particular order or orientation. The chaining code
                // that follows sorts and orients them.
                meshGeoC.PlaneIntersect(meshPlane, null, intersectionSegments);
                bIntersect = true;
            }
            closestPointToEye = closestMidPnt;

            return bIntersect;
        }

        /// <summary>
        /// Function that computes if the the isct segment connects to the reference group.
        /// </summary>
        /// <param name="tolerance">in: distance tolerance for connecting segment to the reference group.</param>
        /// <param name="startPt1">in: start point of segment one.</param>
        /// <param name="endPt1">in: end point of segment one.</param>
        /// <param name="startPt2">in: start point of the segment intended to connected to segment one.</param>
        /// <param name="endPt2">in: end point of the segment intended to connected to segment one.</param>
        /// <param name="rSameOrient">out: if the two points has the same orientation.</param>
        /// <param name="rConnectToEnd">out: segment two connects to the end or the start of segment one.</param>
        /// <returns>Return whether it connects successfully</returns>
        private static bool IsSegConnected(double tolerance, IwVector3d startPt1, IwVector3d endPt1, IwVector3d startPt2, IwVector3d endPt2, out bool rSameOrient, out bool rConnectToEnd)
        {
            // Compares the chain's two free ends with both ends of a candidate segment. The
            // outputs say whether the candidate must be reversed and which end of the chain it
            // joins.
            bool bConnect = true;
            rSameOrient = true;
            rConnectToEnd = true;

            // Squared distances are compared with the squared tolerance to avoid a square root on
            // every test.
            double squaredDistTolerance = tolerance * tolerance;
            // The end-to-start case keeps the default outputs: same orientation, appended at the
            // end.
            if (endPt1.DistanceBetweenSquared(startPt2) <= squaredDistTolerance)
            {
            }
            else if (endPt1.DistanceBetweenSquared(endPt2) <= squaredDistTolerance)
            {
                rSameOrient = false;
            }
            else if (startPt1.DistanceBetweenSquared(startPt2) <= squaredDistTolerance)
            {
                rSameOrient = false;
                rConnectToEnd = false;
            }
            else if (startPt1.DistanceBetweenSquared(endPt2) <= squaredDistTolerance)
            {
                rConnectToEnd = false;
            }
            else
            {
                bConnect = false;
            }
            return bConnect;
        }

        /// <summary>
        /// Function that finds the valid connected segment in the all Intersection segments.
        /// </summary>
        /// <param name="tolerance">in: connecting tolerance.</param>
        /// <param name="initIndex">in: start segment index.</param>
        /// <param name="AllSegs">in: all the intersection segments.</param>
        /// <param name="usedIndexHash">in: existing used index of all Segs.</param>
        /// <param name="rSortSegs">out: The intersection segments in right order.</param>
        /// <param name="rSegFlipNorms">out: if the normal is flipped.</param>
        /// <param name="rbIsClosed">out: if the segments is closed.</param>
        private static void FindConnectedIsctSegsFlow(double tolerance, int initIndex, IwTArray<FaceIntersectionSegment> AllSegs, HashSet<int> usedIndexHash,
                                                    IwTArray<int> rSortSegs, IwTArray<bool> rSegFlipNorms, out bool rbIsClosed)
        {
            // Grows one chain from initIndex in both directions, taking one matching unused
            // segment at a time, until nothing else connects or the two ends meet.
            rbIsClosed = false;
            rSortSegs.ReSet();
            rSegFlipNorms.ReSet();
            // add the first segment into the list;
            rSortSegs.Add(initIndex);
            rSegFlipNorms.Add(false);
            int nSegs = AllSegs.Size;
            // Only the chain's outer end points are tracked. Segments in the middle are never
            // compared again.
            var firstSeg = AllSegs[initIndex];
            IwVector3d firstStartPt = firstSeg.startPoint;
            IwVector3d lastEndPt = firstSeg.endPoint;
            bool bNotDone = false;
            // bNotDone never changes, so the loop ends only through the break when nothing
            // connects or the return when the chain closes.
            while (!bNotDone)
            {
                bool bConnected = false;
                // Each pass rescans every segment from index 0 and accepts the first match, so
                // joining n segments takes O(n²) tests.
                for (int i = 0; i < nSegs; i++)
                {
                    int iNextSegIndex = i;
                    if (usedIndexHash.Contains(iNextSegIndex))
                    {
                        continue;
                    }

                    var nextSeg = AllSegs[iNextSegIndex];
                    IwVector3d nextStartPt = nextSeg.startPoint;
                    IwVector3d nextEndPt = nextSeg.endPoint;
                    bool bSameOrient;
                    bool bConnectToEnd;
                    if (!IsSegConnected(tolerance, firstStartPt, lastEndPt, nextStartPt, nextEndPt, out bSameOrient, out bConnectToEnd))
                    {
                        continue;
                    }

                    bConnected = true;
                    usedIndexHash.Add(iNextSegIndex);
                    bool bSegFlipNorm = false;
                    if (!bSameOrient)
                    {
                        // reverse the orientation so that it can be the same as other segments.
                        nextSeg.SwapPoints();
                        bSegFlipNorm = true;
                        AllSegs[iNextSegIndex] = nextSeg;
                    }
                    if (bConnectToEnd)
                    {
                        rSortSegs.Add(iNextSegIndex);
                        lastEndPt = nextSeg.endPoint;
                        rSegFlipNorms.Add(bSegFlipNorm);
                        break;
                    }
                    // Prepending keeps rSortSegs and rSegFlipNorms aligned, with one flip flag per
                    // index in chain order.
                    rSortSegs.InsertAt(0, iNextSegIndex);
                    firstStartPt = nextSeg.startPoint;
                    rSegFlipNorms.InsertAt(0, bSegFlipNorm);
                    break;
                }
                if (!bConnected)
                {
                    break;
                }

                // The chain is closed once its two free ends meet within the tolerance, and no
                // more segments are taken for it.
                if (firstStartPt.DistanceBetweenSquared(lastEndPt) <= tolerance * tolerance)
                {
                    rbIsClosed = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Function that find all the connected segment Without FillingThe Gap.
        /// </summary>
        /// <param name="AllIsctSegs">all the input segment.</param>
        /// <param name="dToleranceForSegmentConnection">tolerance for segment connection.</param>
        /// <param name="rConnectedSegs">the result connected segments.</param>
        /// <param name="rIsGroupClosed">if the segment group is closed.</param>
        private static void FindConnectedSegsFromIntersectionArrayWithoutFillingGap(IwTArray<FaceIntersectionSegment> AllIsctSegs, double dToleranceForSegmentConnection,
                                                                IwTGroups<int> rConnectedSegs, IwTArray<bool> rIsGroupClosed)
        {
            // rIsGroupClosed is appended to and never cleared, so it must come in empty to stay
            // aligned with the groups.
            rConnectedSegs.ReSet();
            HashSet<int> usedIndexHash = new HashSet<int>();
            int nSegs = AllIsctSegs.Size;

            IwTArray<int> tempArray = new IwTArray<int>();
            IwTArray<bool> bTempArray = new IwTArray<bool>();
            // Every segment ends up in exactly one group. A segment that connects to nothing
            // becomes a group of its own, marked open.
            for (int i = 0; i < nSegs; i++)
            {
                int curIndex = i;
                if (usedIndexHash.Contains(curIndex))
                {
                    continue;
                }
                usedIndexHash.Add(curIndex);
                FindConnectedIsctSegsFlow(dToleranceForSegmentConnection, curIndex, AllIsctSegs, usedIndexHash, tempArray, bTempArray, out bool bIsClosed);
                rConnectedSegs.NewGroup();
                int tempSize = tempArray.Size;
                for (int j = 0; j < tempSize; j++)
                {
                    rConnectedSegs.AddObjectToCurrentGroup(tempArray[j]);
                }
                rIsGroupClosed.Add(bIsClosed);
            }
        }

        /// <summary>
        /// Function that finds all the connected segments from the intersection array. It will fill the gap between the segments.
        /// </summary>
        /// <param name="AllIsctSegs">in: All the input segments.</param>
        /// <param name="dToleranceForSegmentConnection">in: connecting tolerance.</param>
        /// <param name="dToleranceForCrossingHoles">in: tolerance for filling the gap.</param>
        /// <param name="rConnectedSegs">out: The result connected segments.</param>
        private static void FindConnectedSegsFromIntersectionArray(IwTArray<FaceIntersectionSegment> AllIsctSegs, double dToleranceForSegmentConnection, double dToleranceForCrossingHoles, 
                                                                    IwTGroups<int> rConnectedSegs)
        {
            // step1: find connected segments groups.
            IwTGroups<int> connectedSegs = new IwTGroups<int>();
            IwTArray<bool> bIsGroupClosed = new IwTArray<bool>();
            // Step 1 chains segments that touch within the small tolerance. Any group that is
            // still open is then bridged to others across holes.
            FindConnectedSegsFromIntersectionArrayWithoutFillingGap(AllIsctSegs, dToleranceForSegmentConnection, connectedSegs, bIsGroupClosed);
            if (connectedSegs.Size == 1)
            {
                rConnectedSegs.Copy(connectedSegs);
                return;
            }
            // go through each group, to connect then seperated groups.
            var newTempConnectedSegs = new IwTArray<int>();
            var bridgeSegs = new IwTArray<FaceIntersectionSegment>();
            // Each open group is stood in for by a bridge segment from its first start point to
            // its last end point. Chaining the bridges orders whole groups. Closed groups are kept
            // as they are, with no bridge.
            for (int i = 0; i < bIsGroupClosed.Size; i++)
            {
                bool bIsClosed = bIsGroupClosed[i];
                if (bIsClosed)
                {
                    continue;
                }
                // newTempConnectedSegs maps a bridge index to the index of its group in
                // connectedSegs.
                newTempConnectedSegs.Add(i);
                int groupStartIndex = connectedSegs.StartIndex(i);
                int groupEndIndex = connectedSegs.EndIndex(i) - 1;
                FaceIntersectionSegment firstSeg = AllIsctSegs[connectedSegs[groupStartIndex]];
                FaceIntersectionSegment lastSeg = AllIsctSegs[connectedSegs[groupEndIndex]];
                IwVector3d firstStartPt = firstSeg.startPoint;
                IwVector3d lastEndPt = lastSeg.endPoint;
                FaceIntersectionSegment bridgeSeg = new FaceIntersectionSegment
                {
                    startPoint = firstStartPt,
                    endPoint = lastEndPt
                };
                bridgeSegs.Add(bridgeSeg);
            }
            // With at most one open group there is nothing to bridge.
            if (newTempConnectedSegs.Size <= 1)
            {
                rConnectedSegs.Copy(connectedSegs);
                return;
            }
            // find a tolerance to fill the gap.
            double dCrossHoleTolerance = 1.7976931348623158e+307;
            int nBridgeSegs = bridgeSegs.Size;
            for (int i = 0; i < nBridgeSegs; i++)
            {
                IwVector3d aStartPt = bridgeSegs[i].startPoint;
                IwVector3d aEndPt = bridgeSegs[i].endPoint;
                double currentLength = aStartPt.DistanceBetween(aEndPt);
                if (currentLength < dCrossHoleTolerance)
                {
                    dCrossHoleTolerance = currentLength;
                }
            }

            if (dCrossHoleTolerance * 0.5 < dToleranceForCrossingHoles)
            {
                dToleranceForCrossingHoles = dCrossHoleTolerance * 0.5;
            }

            HashSet<int> connectedIndexHash = new();
            IwTArray<int> sortAllConnectedSegs = new IwTArray<int>();
            IwTArray<bool> segFlipNorms = new IwTArray<bool>();
            IwTArray<int> groupArray = new IwTArray<int>();
            IwTArray<int> allGroups = new IwTArray<int>();
            // The output holds only the bridged open groups. Closed groups are left out of
            // rConnectedSegs at this point.
            for (int i = 0; i < nBridgeSegs; i++)
            {
                if (connectedIndexHash.Contains(i))
                {
                    continue;
                }
                int curIndex = i;
                connectedIndexHash.Add(curIndex);
                FindConnectedIsctSegsFlow(dToleranceForCrossingHoles, curIndex, bridgeSegs, connectedIndexHash, sortAllConnectedSegs, segFlipNorms, out bool bIsClosed);
                for (int j = 0; j < sortAllConnectedSegs.Size; j++)
                {
                    int bridgeIndex = sortAllConnectedSegs[j];
                    int index = newTempConnectedSegs[bridgeIndex];
                    bool bSegFlipNorm = segFlipNorms[j];
                    connectedSegs.GetObjectsInGroup(index, groupArray);
                    // A flipped bridge means its whole group must run backwards. Every segment in
                    // it is swapped in place, and the index order is reversed.
                    if (bSegFlipNorm)
                    {
                        for (int gi = 0; gi < groupArray.Size; gi++)
                        {
                            int gInd = groupArray[gi];
                            FaceIntersectionSegment gSeg = AllIsctSegs[gInd];
                            gSeg.SwapPoints();
                            AllIsctSegs[gInd] = gSeg;
                        }
                        groupArray.ReverseArray();
                    }

                    allGroups.Append(groupArray);
                }

                rConnectedSegs.NewGroup();
                for (int i1 = 0; i1 < allGroups.Size; i1++)
                {
                    rConnectedSegs.AddObjectToCurrentGroup(allGroups[i1]);
                }

                // The buffers are cleared so the next merged group starts empty. GetObjectsInGroup
                // refills groupArray for each group.
                groupArray.ReSet();
                allGroups.ReSet();
            }
        }

        /// <summary>
        /// Function that finds the connected curves that have the closet sample point compared to the point on the eye.
        /// </summary>
        /// <param name="loopSelectionPoint">in: point in 3D object space used to compare to the intersection points.</param>
        /// <param name="allIsctSegs">in: all the intersection segments.</param>
        /// <param name="connectedLoopGroup">connection between intersection.</param>
        /// <param name="dDrawCurveTolerance">in: tolerance used for loop comparison: not used now.</param>
        /// <param name="inRangeGroupIndices">out: the indices of group that containes the closest point.</param>
        ///
        private static void ClosestToPoint(IwVector3d loopSelectionPoint, IwTArray<FaceIntersectionSegment> allIsctSegs, IwTGroups<int> connectedLoopGroup, double dDrawCurveTolerance,
                                           IwTArray<int> inRangeGroupIndices)
        {
            // Picks the one group that holds the segment nearest to loopSelectionPoint.
            // dDrawCurveTolerance is not read.
            inRangeGroupIndices.ReSet();
            // If there are no groups, index 0 is still returned, and the caller must then handle a
            // missing group 0.
            int closestIndex = 0;
            double dClosestDistance = 1.7976931348623158e+307;
            IwTArray<int> connectedSegIndex = new IwTArray<int>();
            for (int i = 0; i < connectedLoopGroup.Size; i++)
            {
                // operate on each group
                connectedLoopGroup.GetObjectsInGroup(i, connectedSegIndex);
                // compute the closest point distance in this group.
                int cSize = connectedSegIndex.Size;
                for (int j = 0; j < cSize; j++)
                {
                    int theSegIndex = connectedSegIndex[j];
                    var seg2 = allIsctSegs[theSegIndex];
                    IwVector3d segStartPt = seg2.startPoint;
                    IwVector3d segEndPt = seg2.endPoint;
                    // The distance is to the nearest point on each segment, not to its end points,
                    // so long segments are measured correctly.
                    IwGeometryUtilities.SegmentPointDistance(segStartPt, segEndPt, loopSelectionPoint, out double dist, out _);
                    if (dist < dClosestDistance)
                    {
                        dClosestDistance = dist;
                        closestIndex = i;
                    }
                }
            }

            inRangeGroupIndices.Add(closestIndex);
        }

        /// <summary>
        /// Function that create a single 3D curve from the connected segments.
        /// </summary>
        /// <param name="dToleranceForSegmentConnection">in: Connecting the segments.</param>
        /// <param name="dToleranceForCrossingHoles">in: Connecting the holes.</param>
        /// <param name="dAverageSegmentLength">in: The average segment length.</param>
        /// <param name="allIsctSegs">in: All the intersection segments.</param>
        /// <param name="connectedIndices">in: The connected segment indices.</param>
        /// <param name="rCurve">Out: The 3D unconstrained version of curve.</param>
        /// <param name="rIsPeriodic">Out: If it is periodic.</param>
        private static IwStatus CreateCurveFromConnectedSegs(double dToleranceForSegmentConnection, double dToleranceForCrossingHoles, double dAverageSegmentLength,
                                         IwTArray<FaceIntersectionSegment> allIsctSegs, IwTArray<int> connectedIndices, out IwBSplineCurve rCurve, out bool rIsPeriodic)
        {
            // Turns one ordered chain of segment indices into a cubic B-spline. If the chain's
            // ends meet within the hole tolerance, it is treated as a closed loop.
            rCurve = null;
            rIsPeriodic = false;
            IwTArray<IwVector3d> bSplinePoints = new IwTArray<IwVector3d>();
            int connectLength = connectedIndices.Size;
            // The approximation uses at least 10 control points, and about one per three segments
            // for longer chains. For example, 60 segments gives 20.
            int nApproxPts = Math.Max(10, connectLength / 3);
            for (int i = 0; i < connectLength; i++)
            {
                int groupIndex = connectedIndices[i];
                FaceIntersectionSegment groupSeg = allIsctSegs[groupIndex];
                // A start point is skipped when it matches the last point already added, so shared
                // joints are not duplicated. Across a gap, both sides of the gap are kept.
                if (i == 0 || groupSeg.startPoint.DistanceBetween(bSplinePoints.LastElement) > dToleranceForSegmentConnection)
                {
                    bSplinePoints.Add(groupSeg.startPoint);
                }
                bSplinePoints.Add(groupSeg.endPoint);
            }

            int lastIndex = connectedIndices.LastElement;
            IwVector3d endPointOfLastSeg = allIsctSegs[lastIndex].endPoint;
            IwTArray<IwVector3d> bTangent = null;

            // The first point is compared with the last segment's end, using the looser hole
            // tolerance, so a loop with a small crack still counts as closed.
            if (bSplinePoints.FirstElement.DistanceBetweenSquared(endPointOfLastSeg) <= dToleranceForCrossingHoles * dToleranceForCrossingHoles)
            {

                // rotate array 
                // make sure the shape is closed and continuous.
                double rotatedSizeRatio = 0.8;
                // A seam point is wanted where the loop is not densely sampled, with at least one
                // neighbour at 80% of the average segment length or farther. Among those points,
                // the one whose two neighbour gaps are most even is chosen, so the seam falls on a
                // smooth stretch.
                double rotateAverageLength = dAverageSegmentLength * rotatedSizeRatio;
                int rotatedIndex = 99999999;
                double minClosedRatio = 1.7976931348623158e+307;
                // we don't know how the order will change, we just rotate a reference point.
                int ptsize = bSplinePoints.Size;
                for (int i = 0; i < ptsize; i++)
                {
                    IwVector3d prePt = i == 0 ? bSplinePoints.LastElement : bSplinePoints[i - 1];
                    IwVector3d nextPt = i == ptsize - 1 ? bSplinePoints[0] : bSplinePoints[i + 1];
                    IwVector3d curPt = bSplinePoints[i];
                    double preDist = curPt.DistanceBetween(prePt);
                    double nextDist = curPt.DistanceBetween(nextPt);
                    // Points where both neighbours are closer than the threshold are skipped. If
                    // every point is that close, no seam is found and the method fails.
                    if (preDist < rotateAverageLength && nextDist < rotateAverageLength)
                    {
                        continue;
                    }

                    // compute ratio between the two distance.
                    double dDistRatio = Math.Abs(nextDist / preDist - 1.0);
                    if (dDistRatio < minClosedRatio)
                    {
                        minClosedRatio = dDistRatio;
                        rotatedIndex = i;
                    }
                }

                if (rotatedIndex == 99999999)
                {
                    return IwStatus.Error;
                }

                // 2. rotate the bsplinePoints.
                bSplinePoints.RotateArray(rotatedIndex);
                // The first point is repeated at the end so the fitted curve starts and ends at
                // the same place.
                bSplinePoints.Add(bSplinePoints.FirstElement);

                IwBSplineCurve rotateCurve = null;
                // A first fit is made only to read the tangents at its two ends.
                IwBSplineCurve.CreateApproximatingCurve(nApproxPts, IwCurveParameterizationType.Uniform, 3, 3, bSplinePoints, null, null, null, out rotateCurve, false);
                rotateCurve.Evaluate1st(rotateCurve.NaturalInterval.Min, true, out IwVector3d pnt1, out IwVector3d tangent1);
                rotateCurve.Evaluate1st(rotateCurve.NaturalInterval.Max, true, out IwVector3d pnt2, out IwVector3d tangent2);

                // Averaging the two end tangents and then pinning both ends to that tangent makes
                // the seam smooth in the final fit.
                IwVector3d extraTangent = (tangent1 + tangent2) / 2.0;

                bTangent = new IwTArray<IwVector3d>();
                bTangent.Add(extraTangent);
                bTangent.Add(extraTangent);

                rIsPeriodic = true;
            }

            //Approximate the bsplinePoints as 3D curve
            IwBSplineCurve bsplineCurve3D = null;
            // For an open chain bTangent is null, and the ends are left free.
            IwBSplineCurve.CreateApproximatingCurve(nApproxPts, IwCurveParameterizationType.Uniform, 3, 3, bSplinePoints, null, bTangent, null, out bsplineCurve3D, false);
            if (bsplineCurve3D == null)
            {
                return IwStatus.Error;
            }
            rCurve = bsplineCurve3D;
            return IwStatus.Success;
        }

        /// <summary>
        /// Function that creates 3D curve based on the In Range connected group.
        /// </summary>
        /// <remarks>
        /// The point, edge and face are required under its original format.
        /// </remarks>
        /// <param name="dToleranceForSegmentConnection">in: connect the component of segments.</param>
        /// <param name="dToleranceForCrossingHoles">in: fill the small holes or cracks between the intersection segments.</param>
        /// <param name="dAverageSegmentLength">in: Average intersection segment length.</param>
        /// <param name="allIsctSegs">in: All the intersection segments.</param>
        /// <param name="ConnectedSegsIndices">in: The connected segment indices.</param>
        /// <param name="inRangeGroupIndices">in: The in-Range group indices.</param>
        /// <param name="curves">out: The list containing the created curves.</param>
        /// <param name="periodics">out: The list of whether the curve is periodic.</param>
        public static IwStatus CreateCurvesFromInRangeConnectedSegs(double dToleranceForSegmentConnection, double dToleranceForCrossingHoles, double dAverageSegmentLength,
                                            IwTArray<FaceIntersectionSegment> allIsctSegs, IwTGroups<int> ConnectedSegsIndices, IwTArray<int> inRangeGroupIndices, IwTArray<IwBSplineCurve> curves, IwTArray<bool> periodics)
        {

            // Builds one curve for each in-range group. Groups whose fit fails are skipped, so
            // curves and periodics can be shorter than inRangeGroupIndices but always match each
            // other.
            curves.ReSet();
            periodics.ReSet();
            int nSize = inRangeGroupIndices.Size;
            IwTArray<int> groupArray = new IwTArray<int>();
            for (int i = 0; i < nSize; i++)
            {
                int currragedIndex = inRangeGroupIndices[i];
                ConnectedSegsIndices.GetObjectsInGroup(currragedIndex, groupArray);
                IwBSplineCurve bsplineCurves = null;
                if (CreateCurveFromConnectedSegs(dToleranceForSegmentConnection, dToleranceForCrossingHoles, dAverageSegmentLength, allIsctSegs, groupArray, out bsplineCurves, out bool bIsPeriodic)
                    != IwStatus.Success)
                {
                    continue;
                }
                if (bsplineCurves == null)
                {
                    continue;
                }
                curves.Add(bsplineCurves);
                periodics.Add(bIsPeriodic);
            }
            // Fails only when no group produced a curve.
            if (curves.Size <= 0)
            {
                return IwStatus.Error;
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// Function that creates plane cut wrap around curves from Two Selected screen points in the current session.
        /// </summary>
        /// <remarks>
        /// The sketching operation with wrap around curves interval. 
        /// </remarks>
        /// <param name="selectPnt1">in: The starting screen point.</param>
        /// <param name="selectPnt2">in: The second screen point.</param>
        /// <param name="referenceGeoContainer">in: Reference container that refer to the intersection objects.</param>
        /// <param name="lSampleNumber">in: Number of samples to search for plane cuts.</param>
        /// <param name="dDrawCurveTolerance">in: TBD.</param>
        /// <param name="snapParameters">in: TBD.</param>
        /// <param name="rWrapAroundCurves">Out: Return the wraparound curves.</param>
        /// <param name="rWrapAroundCurvePeriodics">Out: Return whether it is periodic.</param>
        /// <param name="dCrossingHoleToleranceScale">in, optional: tolerance for filling gaps.</param>
        /// <returns>IwStatus of the command.</returns>
        public static IwStatus CreatePlaneCutWrapAroundCurvesFromTwoSelectedPoints(IwSelectedPoint selectPnt1, IwSelectedPoint selectPnt2, IwReferenceGeometryContainer referenceGeoContainer, int lSampleNumber, 
                    double dDrawCurveTolerance, IwSnappingParameters snapParameters, IwTArray<IwBSplineCurve> rWrapAroundCurves, IwTArray<bool> rWrapAroundCurvePeriodics, double dCrossingHoleToleranceScale = 0.1)
        {
            // Flow: cut the mesh with a plane, chain the cut segments, choose the chain nearest to
            // the picked middle, and fit it as an open or closed curve.
            rWrapAroundCurves.ReSet();
            rWrapAroundCurvePeriodics.ReSet();
            var intersectionSegments = new IwTArray<FaceIntersectionSegment>();
            if (!FindTwoPointsPlaneMeshIntersection(selectPnt1, selectPnt2, referenceGeoContainer, lSampleNumber, snapParameters, intersectionSegments, out IwVector3d closestPointToEye ))
            {
                return IwStatus.Error;
            }

            double allSegsLength = GetTotalLengthFromSegments(intersectionSegments);
            // intersectionSegments is known to be non-empty here only if the plane cut returned
            // any segments. With none, this average is 0/0, which is NaN.
            double avegSegsLength = allSegsLength / intersectionSegments.Size;
            // The joint tolerance is a fixed fraction of the total cut length, so it scales with
            // model size. For example, a total length of 500 gives 5e-6.
            double dSquareDistTolerance = allSegsLength * 1e-8;
            // With the default scale of 0.1, holes of up to 10% of the total cut length can be
            // bridged. This value is capped again later from the actual group spans.
            double crossingHoleTolerance = allSegsLength * dCrossingHoleToleranceScale;
            IwTGroups<int> connectedSegsIndices = new IwTGroups<int>();
            FindConnectedSegsFromIntersectionArray(intersectionSegments, 
                                                    dSquareDistTolerance,
                                                    crossingHoleTolerance, connectedSegsIndices);
            IwTArray<int> inRangeGroupIndices = new IwTArray<int>();
            // Only the chain nearest to the mid-stroke surface point is kept, so other loops on
            // the same plane are ignored.
            ClosestToPoint(closestPointToEye, intersectionSegments, connectedSegsIndices, dDrawCurveTolerance, inRangeGroupIndices);

            IwTArray<IwBSplineCurve> curves = new IwTArray<IwBSplineCurve>();
            IwTArray<bool> periodics = new IwTArray<bool>();
            if (CreateCurvesFromInRangeConnectedSegs(
                                                    dSquareDistTolerance,
                                                    crossingHoleTolerance,
                                                    avegSegsLength, intersectionSegments, connectedSegsIndices, inRangeGroupIndices,
                                                    curves, periodics) != IwStatus.Success)
            {
                return IwStatus.Error;
            }

            rWrapAroundCurves.Append(curves);
            rWrapAroundCurvePeriodics.Append(periodics);
            return IwStatus.Success;
        }

        /// <summary>
        /// Function that computes the total length of a list of Segments.
        /// </summary>
        /// <param name="segments">in: interval curve.</param>
        /// <returns>The total length.</returns>
        public static double GetTotalLengthFromSegments(IwTArray<FaceIntersectionSegment> segments)
        {
            // Sums the straight-line length of each segment. Empty input gives 0.
            double totalLength = 0.0;
            int nSeg = segments.Size;
            for (int i = 0; i < nSeg; i++)
            {
                FaceIntersectionSegment currentSeg = segments[i];
                double dsegLength = currentSeg.startPoint.DistanceBetween(currentSeg.endPoint);
                totalLength += dsegLength;
            }
            return totalLength;
        }

        /// <summary>
        /// Function that computes the average length of a list of Segments.
        /// </summary>
        /// <param name="segments">in: interval curve.</param>
        /// <returns>The average length.</returns>
        public static double GetAverageLengthFromSegments(IwTArray<FaceIntersectionSegment> segments)
        {
            int nSeg = segments.Size;
            // Empty input returns 0 instead of dividing by zero.
            if (nSeg == 0)
            {
                return 0.0;
            }
            double dTotalLength = GetTotalLengthFromSegments(segments);
            return dTotalLength / nSeg;
        }

        /// <summary>
        /// Function that computes the total length of points in a PointArray.
        /// </summary>
        /// <param name="pointArray">in: point array will be computed.</param>
        /// <returns>The total length.</returns>
        public static double GetTotalLengthOfPointArray(IwTArray<IwVector3d> pointArray)
        {
            double totalLength = 0.0;
            int nPt = pointArray.Size;
            // Fewer than two points have no length.
            if (nPt <= 1)
            {
                return totalLength;
            }

            // This is the open polyline length. The step from the last point back to the first is
            // not counted.
            for (int i = 0; i < nPt - 1; i++)
            {
                double distance = pointArray[i].DistanceBetween(pointArray[i + 1]);
                totalLength += distance;
            }
            return totalLength;
        }
    }
}
