/*
 * Models one iso-parameter segment of a B-spline surface: a parameter held constant, start and end
 * values in the other parameter (in either order), which side of the domain the constant lies on,
 * and the surface it belongs to. The two-point constructor first tries to match the points to
 * domain corners and one-unit steps from them. Failing that, it locates their UV values and
 * compares them, reporting a mismatch through an out flag. Index helpers turn a knot value or an
 * (along, off-edge) index pair into surface (u,v) control point indices, taking into account both
 * the segment's direction and its edge side. The get, set, move and projection methods and
 * CreateNurb all go through those helpers, and several queries flip their results when
 * StartParameter exceeds EndParameter.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Construction;

namespace Teltazo.SolidsSharp.Construction
{
    // Iso curves on surfaces and the start and end parameters on the surface.
    // Also indicate which parameter is non-iso and whether the non-iso value is
    // near zero or not.
    public class IwSurfaceIsoSegment
    {
        /// <summary>
        /// U means the segment varies in u with v held constant; V means the reverse.
        /// NonIsoParameter and all index mapping depend on this value.
        /// </summary>
        IwSrfParamType isoCurveDirection;
        /// <summary>
        /// True when the constant parameter sits on the low side of its range. In a corner match
        /// that is the domain minimum; in the fallback it means below the domain midpoint. Index
        /// lookups start from index 0 when true and from the last control point otherwise.
        /// </summary>
        bool isMinNonIsoParameter;
        double constParameter;
        /// <summary>
        /// Control point count of the surface in the iso direction, as stored by the constructor.
        /// </summary>
        int numIsoCurveCtrlPts;
        /// <summary>
        /// Start and end may come in either order. StartParameter greater than EndParameter marks a
        /// segment running toward decreasing parameter, which GetUVPoint, GetIsoSegOrientedKnots,
        /// GetOrientedPoints, MoveIndices and both GetControlPointIndex overloads check.
        /// </summary>
        double startParameter;
        double endParameter;
        IwBSplineSurface nurbSurface;

        /// <summary>
        /// Copies every property of targetSeg through its setter, including the NurbSurface value.
        /// </summary>
        public IwSurfaceIsoSegment(IwSurfaceIsoSegment targetSeg)
        {
            this.IsoCurveDirection = targetSeg.IsoCurveDirection;
            this.NonIsoCurveIsMin = targetSeg.NonIsoCurveIsMin;
            this.ConstantParameter = targetSeg.ConstantParameter;
            this.NumIsoCurveCtrlPts = targetSeg.NumIsoCurveCtrlPts;
            this.StartParameter = targetSeg.StartParameter;
            this.EndParameter = targetSeg.EndParameter;
            this.NurbSurface = targetSeg.NurbSurface;
        }

        /// <summary>
        /// Fits the segment between firstPoint and secondPoint on nurbSurface. failsConstruction
        /// stays false on success. When the two points share neither a u nor a v value, a
        /// U-direction segment is still filled in but the flag is set true.
        /// </summary>
        public IwSurfaceIsoSegment(IwBSplineSurface nurbSurface,
            IwVector3d firstPoint, IwVector3d secondPoint, double tolerance, out bool failsConstruction)
        {
            failsConstruction = false;

            // Start with a surface of arbitrarily orientation.
            this.NurbSurface = nurbSurface;
            IwExtent2d uvDomain = nurbSurface.NaturalUVDomain;
            IwVector2d firstUV;
            IwVector2d cand1UV, cand2UV, secondUV;
            IwVector3d candPt;

            // Tries each of the four corner points given by uvDomain.Evaluate(i, j) as the start.
            // A corner within tolerance of firstPoint is stepped by 1.0 in x; if that stays in the
            // domain and lands within tolerance of secondPoint, the segment is a U-direction edge.
            for (int i = 0; i <= 1; i++)
            {
                for (int j = 0; j <= 1; j++)
                {
                    cand1UV = uvDomain.Evaluate(i, j);
                    nurbSurface.EvaluatePoint(cand1UV, out candPt);
                    if (candPt.DistanceBetween(firstPoint) <= tolerance)
                    {
                        cand2UV = cand1UV;
                        // The step is +1 from an i == 0 corner and -1 from an i == 1 corner, so it
                        // points into the domain. Example: on domain [0,1]x[0,1], corner (1,0)
                        // gives candidate (0,0).
                        if (i == 0)
                        {
                            cand2UV.x += 1.0;
                        }
                        else
                        {
                            cand2UV.x -= 1.0;
                        }
                        // A step that leaves the domain is rejected, e.g. from corner x = 0 on a
                        // domain only 0.5 wide in x, where x = 1.0 lies outside.
                        if (uvDomain.ContainsPoint2d(cand2UV))
                        {
                            firstUV = cand1UV;
                            nurbSurface.EvaluatePoint(cand2UV, out candPt);
                            // The second point must be strictly closer than tolerance, while the
                            // corner match above also accepts equality.
                            if (candPt.DistanceBetween(secondPoint) < tolerance)
                            {
                                this.IsoCurveDirection = IwSrfParamType.UDirection;
                                this.NumIsoCurveCtrlPts = this.NurbSurface.GetNumberControlPoints(IwSrfParamType.UDirection);
                                this.ConstantParameter = firstUV.y;
                                this.StartParameter = firstUV.x;
                                this.EndParameter = cand2UV.x;
                                // j == 0 means the held v is the low end of the domain.
                                if (j == 0)
                                {
                                    this.NonIsoCurveIsMin = true;
                                }
                                else
                                {
                                    this.NonIsoCurveIsMin = false;
                                }

                                return;
                            }
                        }

                        // If the x step did not match, the same corner is tried with a 1.0 step in
                        // y, giving a V-direction edge whose constant is the corner's u.
                        cand2UV = cand1UV;
                        if (j == 0)
                        {
                            cand2UV.y += 1.0;
                        }
                        else
                        {
                            cand2UV.y -= 1.0;
                        }
                        if (uvDomain.ContainsPoint2d(cand2UV))
                        {
                            firstUV = cand1UV;
                            nurbSurface.EvaluatePoint(cand2UV, out candPt);
                            if (candPt.DistanceBetween(secondPoint) < tolerance)
                            {
                                this.IsoCurveDirection = IwSrfParamType.VDirection;
                                this.NumIsoCurveCtrlPts = this.NurbSurface.GetNumberControlPoints(IwSrfParamType.VDirection);
                                this.ConstantParameter = firstUV.x;
                                this.StartParameter = firstUV.y;
                                this.EndParameter = cand2UV.y;
                                if (i == 0)
                                {
                                    this.NonIsoCurveIsMin = true;
                                }
                                else
                                {
                                    this.NonIsoCurveIsMin = false;
                                }

                                return;
                            }
                        }
                    }
                }
            }

            // No corner pair matched, so each point is mapped to UV with DropPoint. Each
            // coordinate is then snapped to a domain end within 1e-6, so points lying on an edge
            // get equal constant values.
            nurbSurface.DropPoint(firstPoint, out firstUV);
            nurbSurface.DropPoint(secondPoint, out secondUV);
            IwExtent1d xDomain = new IwExtent1d(uvDomain.Min.x, uvDomain.Max.x);
            firstUV.x = xDomain.SnapToEnd(firstUV.x, 1.0e-6);
            secondUV.x = xDomain.SnapToEnd(secondUV.x, 1.0e-6);
            IwExtent1d yDomain = new IwExtent1d(uvDomain.Min.y, uvDomain.Max.y);
            firstUV.y = yDomain.SnapToEnd(firstUV.y, 1.0e-6);
            secondUV.y = yDomain.SnapToEnd(secondUV.y, 1.0e-6);
            // Equal u (within 1e-6) means a line of constant u, i.e. a V-direction segment.
            // NonIsoCurveIsMin is decided by which half of the domain u falls in. Example: with u
            // in [0,4], u = 1 is below the midpoint 2 and gives true.
            if (Math.Abs(firstUV.x - secondUV.x) < 1.0e-6)
            {
                this.IsoCurveDirection = IwSrfParamType.VDirection;
                this.NumIsoCurveCtrlPts = this.NurbSurface.GetNumberControlPoints(IwSrfParamType.VDirection);
                this.ConstantParameter = firstUV.x;
                if (firstUV.x < uvDomain.Evaluate(0.5, 0.5).x)
                {
                    this.NonIsoCurveIsMin = true;
                }
                else
                {
                    this.NonIsoCurveIsMin = false;
                }

                this.StartParameter = firstUV.y;
                this.EndParameter = secondUV.y;
            }
            else if (Math.Abs(firstUV.y - secondUV.y) < 1.0e-6)
            {
                // Equal v gives a U-direction segment, with the side decided the same way on v.
                this.IsoCurveDirection = IwSrfParamType.UDirection;
                this.NumIsoCurveCtrlPts = this.NurbSurface.GetNumberControlPoints(IwSrfParamType.UDirection);
                this.ConstantParameter = firstUV.y;
                if (firstUV.y < uvDomain.Evaluate(0.5, 0.5).y)
                {
                    this.NonIsoCurveIsMin = true;
                }
                else
                {
                    this.NonIsoCurveIsMin = false;
                }

                this.StartParameter = firstUV.x;
                this.EndParameter = secondUV.x;
            }
            else
            {
                // Neither coordinate matches. A U-direction segment with v taken from firstUV is
                // stored anyway, and failsConstruction reports the mismatch.
                this.IsoCurveDirection = IwSrfParamType.UDirection;
                this.NumIsoCurveCtrlPts = this.NurbSurface.GetNumberControlPoints(IwSrfParamType.UDirection);
                this.ConstantParameter = firstUV.y;
                if (firstUV.y < uvDomain.Evaluate(0.5, 0.5).y)
                {
                    this.NonIsoCurveIsMin = true;
                }
                else
                {
                    this.NonIsoCurveIsMin = false;
                }

                this.StartParameter = firstUV.x;
                this.EndParameter = secondUV.x;
                failsConstruction = true;
            }
        }

        // Iso curve direction (U or V).
        public IwSrfParamType IsoCurveDirection
        {
            get { return isoCurveDirection; }
            set { isoCurveDirection = value; }
        }

        public bool NonIsoCurveIsMin
        {
            get { return isMinNonIsoParameter; }
            set { isMinNonIsoParameter = value; }
        }

        public double ConstantParameter
        {
            get { return constParameter; }
            set { constParameter = value; }
        }

        public int NumIsoCurveCtrlPts
        {
            get { return numIsoCurveCtrlPts; }
            set { numIsoCurveCtrlPts = value; }
        }

        public double StartParameter
        {
            get { return startParameter; }
            set { startParameter = value; }
        }

        public double EndParameter
        {
            get { return endParameter; }
            set { endParameter = value; }
        }

        public IwBSplineSurface NurbSurface
        {
            get { return nurbSurface; }
            set { nurbSurface = value; }
        }

        /// <summary>
        /// The parameter that varies off the segment: V for a U segment, U otherwise.
        /// </summary>
        public IwSrfParamType NonIsoParameter
        {
            get
            {
                if (this.IsoCurveDirection == IwSrfParamType.UDirection)
                {
                    return IwSrfParamType.VDirection;
                }
                else
                {
                    return IwSrfParamType.UDirection;
                }
            }
        }

        // Get the point that corresponds to the parameter, paramAlong, along
        // the constant parameter curve.
        public IwVector2d GetUVPoint(double paramAlong)
        {
            // paramAlong is an offset in surface parameter units from StartParameter. It is
            // negated for a decreasing segment, so a positive value always moves toward
            // EndParameter. Example: start 1.0, end 0.0, paramAlong 0.25 gives 0.75.
            if (this.StartParameter > this.EndParameter)
            {
                paramAlong = -paramAlong;
            }

            double computedParameter = this.StartParameter + paramAlong;
            if (this.IsoCurveDirection == IwSrfParamType.UDirection)
            {
                return new IwVector2d(computedParameter, this.ConstantParameter);
            }
            else
            {
                return new IwVector2d(this.ConstantParameter, computedParameter);
            }
        }

        /// <summary>
        /// Steps paramAlong off the segment at its start, in the non-iso parameter. The step is
        /// added when the constant is on the low side and subtracted otherwise, so a positive value
        /// moves toward the domain's middle. Example: U segment, v constant 1.0, NonIsoCurveIsMin
        /// false, paramAlong 0.2 gives (StartParameter, 0.8).
        /// </summary>
        public IwVector2d GetUVPointOtherDirection(double paramAlong)
        {
            IwExtent2d uvDomain = this.NurbSurface.NaturalUVDomain;
            IwVector2d uvCenter = uvDomain.Evaluate(0.5, 0.5);
            double numericSign = 1.0;
            if (!this.NonIsoCurveIsMin)
            {
                numericSign = -1.0;
            }

            if (this.IsoCurveDirection == IwSrfParamType.UDirection)
            {
                return new IwVector2d(this.StartParameter, this.ConstantParameter + paramAlong * numericSign);
            }
            else
            {
                return new IwVector2d(this.ConstantParameter + paramAlong * numericSign, this.StartParameter);
            }
        }

        /// <summary>
        /// Fills knots with the surface knot vector in the iso direction. For a decreasing segment
        /// the vector is reversed and each knot k becomes firstKnot - k, so values grow from the
        /// segment start; the assert requires the original first knot to be zero. Example: [0, 1,
        /// 3] reverses to [3, 1, 0], then becomes [0, 2, 3].
        /// </summary>
        public void GetIsoSegOrientedKnots(IwTArray<double> knots)
        {
            // The knots are the knots on the surface in the line's direction.
            // Get the surface knots.
            this.NurbSurface.GetKnots(this.IsoCurveDirection, knots);
            if (this.StartParameter > this.EndParameter)
            {
                knots.ReverseArray();
                double lastKnot = knots.LastElement;
                double firstKnot = knots[0];
                IwAssert.IsTrue(Math.Abs(lastKnot) < 1.0e-12);
                for (int i = 0; i < knots.Size; i++)
                {
                    knots[i] = firstKnot - knots[i];
                }
            }
        }

        public void GetOrientedPoints(double isoOrientedParameter, bool reverseDirection, IwExtent1d ivl1,
            out IwVector3d corner, out IwVector3d tangent, out IwVector3d binormal, out IwVector3d twist)
        {
            // All four outputs are assigned first, so the failing path also leaves them set.
            corner = tangent = binormal = twist = new IwVector3d();

            // assert: isoOrientedParameter lies on a given knot.
            double oriented = isoOrientedParameter;
            // isoOrientedParameter is measured from the segment start. For a decreasing segment it
            // is turned back into a surface parameter as ivl1.Max minus it. Example: ivl1.Max 3
            // and oriented value 1 give 2.
            if (this.StartParameter > this.EndParameter)
            {
                oriented = ivl1.Max - isoOrientedParameter;
            }

            int reverseDirectionFactor = 1;
            if (reverseDirection)
            {
                reverseDirectionFactor = -1;
            }

            int uIndex, vIndex;
            double weight;
            // corner is the edge control point for that knot. tangent is its neighbour one step
            // along, in the sense MoveIndices gives a positive step, or the other way when
            // reverseDirection is set. binormal is one step into the surface and twist is the
            // diagonal neighbour. All four are control point positions, not differences.
            if (this.GetControlPointIndex(oriented, out uIndex, out vIndex))
            {
                this.NurbSurface.GetControlPoint(IwControlPointFormType.NonRational, uIndex, vIndex, out corner, out weight);
                int deltaAlong = 1;
                int deltaInto = 0;
                int movedUIndex, movedVIndex;
                this.MoveIndices(reverseDirectionFactor * deltaAlong, deltaInto, uIndex, vIndex,
                    out movedUIndex, out movedVIndex);
                int anchorUIndex, anchorVIndex;
                this.MoveIndices(0, 1, uIndex, vIndex, out anchorUIndex, out anchorVIndex);
                int accrossUIndex, accrossVIndex;
                this.MoveIndices(reverseDirectionFactor, 1, uIndex, vIndex,
                    out accrossUIndex, out accrossVIndex);

                this.NurbSurface.GetControlPoint(IwControlPointFormType.NonRational, movedUIndex, movedVIndex,
                    out tangent, out weight);
                this.NurbSurface.GetControlPoint(IwControlPointFormType.NonRational, anchorUIndex, anchorVIndex,
                    out binormal, out weight);
                this.NurbSurface.GetControlPoint(IwControlPointFormType.NonRational, accrossUIndex, accrossVIndex,
                    out twist, out weight);
            }
            else
            {
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// Offsets a (u,v) index pair in segment terms. A positive deltaAlong raises the
        /// iso-direction index for an increasing segment and lowers it for a decreasing one. A
        /// positive deltaInto moves the non-iso index away from the edge. Example: U segment,
        /// NonIsoCurveIsMin false, currV 5, deltaInto 1 gives 4. Results are not range-checked.
        /// </summary>
        public void MoveIndices(int deltaAlong, int deltaInto, int currUIndex, int currVIndex,
            out int movedUIndex, out int movedVIndex)
        {
            movedUIndex = currUIndex;
            movedVIndex = currVIndex;

            if (deltaAlong != 0)
            {
                if (this.StartParameter < this.EndParameter)
                {
                    if (this.IsoCurveDirection == IwSrfParamType.UDirection)
                    {
                        movedUIndex = currUIndex + deltaAlong;
                    }
                    else
                    {
                        movedVIndex = currVIndex + deltaAlong;
                    }
                }
                else
                {
                    if (this.IsoCurveDirection == IwSrfParamType.UDirection)
                    {
                        movedUIndex = currUIndex - deltaAlong;
                    }
                    else
                    {
                        movedVIndex = currVIndex - deltaAlong;
                    }
                }
            }

            if (deltaInto != 0)
            {
                if (this.NonIsoCurveIsMin)
                {
                    if (this.IsoCurveDirection == IwSrfParamType.UDirection)
                    {
                        movedVIndex = currVIndex + deltaInto;
                    }
                    else
                    {
                        movedUIndex = currUIndex + deltaInto;
                    }
                }
                else
                {
                    if (this.IsoCurveDirection == IwSrfParamType.UDirection)
                    {
                        movedVIndex = currVIndex - deltaInto;
                    }
                    else
                    {
                        movedUIndex = currUIndex - deltaInto;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the 4x4 block addressed by GetCtrlPnt into a new surface, with the first array
        /// index running along the segment and the second away from its edge. Weights are not
        /// carried over, since points are read in non-rational form. An unmapped index goes to
        /// IwAssert.Throw inside GetCtrlPnt.
        /// </summary>
        public IwBSplineSurface CreateNurb()
        {
            // Get the control points.
            IwBSplineSurface newNurb;
            IwVector3d[,] ctrlPts = new IwVector3d[4, 4];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    ctrlPts[i, j] = this.GetCtrlPnt(i, j);
                }
            }

            IwBSplineSurface.CreateControlPointSurface(4, 4,
                ctrlPts, out newNurb);
            return newNurb;
        }

        /// <summary>
        /// Maps (along, off-edge) indices to a surface control point through GetControlPointIndex
        /// and returns its non-rational position. The return after IwAssert.Throw gives every path
        /// a value.
        /// </summary>
        public IwVector3d GetCtrlPnt(int isoIndexAlong, int isoIndexOff)
        {
            int uIndex, vIndex;
            double weight = 1.0;
            if (this.GetControlPointIndex(isoIndexAlong, isoIndexOff, out uIndex, out vIndex))
            {
                IwVector3d ctrlPt;
                this.NurbSurface.GetControlPoint(IwControlPointFormType.NonRational, uIndex, vIndex,
                    out ctrlPt, out weight);
                return ctrlPt;
            }
            else
            {
                IwAssert.Throw(IwThrowExceptions.ComputationError);
                return new IwVector3d(0.0, 0.0, 0.0);
            }
        }

        /// <summary>
        /// Writes newCtrlPt at the mapped index with weight 1.0, in place of whatever weight was
        /// stored.
        /// </summary>
        public void SetCtrlPnt(int isoIndexAlong, int isoIndexOff, IwVector3d newCtrlPt)
        {
            int uIndex, vIndex;
            double weight = 1.0;
            if (this.GetControlPointIndex(isoIndexAlong, isoIndexOff, out uIndex, out vIndex))
            {
                this.NurbSurface.SetControlPoint(IwControlPointFormType.NonRational, uIndex, vIndex,
                    newCtrlPt, weight);
                return;
            }
            else
            {
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }
        }

        /// <summary>
        /// Adds delta to the control point's position and writes back the weight that was read, so
        /// the stored weight is kept.
        /// </summary>
        public void MoveCtrlPnt(int isoIndexAlong, int isoIndexOff, IwVector3d delta)
        {
            int uIndex, vIndex;
            double weight = 1.0;
            if (this.GetControlPointIndex(isoIndexAlong, isoIndexOff, out uIndex, out vIndex))
            {
                IwVector3d currPos;
                this.NurbSurface.GetControlPoint(IwControlPointFormType.NonRational,
                    uIndex, vIndex, out currPos, out weight);
                IwVector3d movedPos = currPos + delta;
                this.NurbSurface.SetControlPoint(IwControlPointFormType.NonRational,
                    uIndex, vIndex, movedPos, weight);
                return;
            }
            else
            {
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }
        }

        /// <summary>
        /// Replaces the control point with its closest point on the line linePoint + t * lineVec,
        /// keeping its weight; param is the t returned by LineClosestPoint. An unmapped index
        /// leaves the surface unchanged and raises nothing.
        /// </summary>
        public void ProjectCtrlPnt(
            int isoIndexAlong, int isoIndexOff, IwVector3d linePoint, IwVector3d lineVec)
        {
            int uIndex, vIndex;
            double weight = 1.0;
            if (this.GetControlPointIndex(isoIndexAlong, isoIndexOff, out uIndex, out vIndex))
            {
                IwVector3d currPos;
                this.NurbSurface.GetControlPoint(IwControlPointFormType.NonRational,
                    uIndex, vIndex, out currPos, out weight);
                double param;
                IwGeometryUtilities.LineClosestPoint(linePoint, lineVec, currPos, out param);
                IwVector3d movedPos = linePoint + param * lineVec;
                this.NurbSurface.SetControlPoint(IwControlPointFormType.NonRational,
                    uIndex, vIndex, movedPos, weight);
            }
        }

        /// <summary>
        /// Same pattern as ProjectCtrlPnt, but the point is projected onto the plane through
        /// planePoint with normal planeNorm.
        /// </summary>
        public void PlaneProjectCtrlPt(
            int isoIndexAlong, int isoIndexOff, IwVector3d planePoint, IwVector3d planeNorm)
        {
            int uIndex, vIndex;
            double weight = 1.0;
            if (this.GetControlPointIndex(isoIndexAlong, isoIndexOff, out uIndex, out vIndex))
            {
                IwVector3d currPos;
                this.NurbSurface.GetControlPoint(IwControlPointFormType.NonRational,
                    uIndex, vIndex, out currPos, out weight);
                IwVector3d movedPos;
                IwGeometryUtilities.PointProjectToPlane(currPos, planePoint, planeNorm, out movedPos);
                this.NurbSurface.SetControlPoint(IwControlPointFormType.NonRational,
                    uIndex, vIndex, movedPos, weight);
            }
        }

        /// <summary>
        /// Returns false when knotParam lies outside the domain interval in the iso direction. The
        /// non-iso index is fixed at the edge: 0 when the constant is on the low side, otherwise
        /// the last index in that direction.
        /// </summary>
        public bool GetControlPointIndex(double knotParam, out int uIndex, out int vIndex)
        {
            uIndex = 0;
            vIndex = 0;
            if (!this.NonIsoCurveIsMin)
            {
                uIndex = this.NurbSurface.GetNumberControlPoints(IwSrfParamType.UDirection) - 1;
                vIndex = this.NurbSurface.GetNumberControlPoints(IwSrfParamType.VDirection) - 1;
            }

            IwExtent2d uvExtent = this.NurbSurface.NaturalUVDomain;
            IwExtent1d ivl = uvExtent.GetXInterval();
            if (this.IsoCurveDirection == IwSrfParamType.VDirection)
            {
                ivl = uvExtent.GetYInterval();
            }

            if (!ivl.ContainsValue(knotParam))
            {
                return false;
            }

            int outIndex;
            bool isLeft = true;
            if (this.EndParameter < this.StartParameter)
            {
                isLeft = false;
            }

            this.NurbSurface.FindSpan(this.IsoCurveDirection, knotParam, isLeft, out outIndex);
            // FindSpan's index is rounded down to a multiple of 3: rightIndex is that multiple and
            // leftIndex the multiple below it. Example: outIndex 7 gives 7 / 3 = 2, so leftIndex 3
            // and rightIndex 6. An increasing segment takes leftIndex, a decreasing one
            // rightIndex.
            int leftIndex = 3 * ((outIndex / 3) - 1);
            int rightIndex = 3 * (outIndex / 3);
            int indexAlong = 0;
            if (this.StartParameter < this.EndParameter)
            {
                indexAlong = leftIndex;
            }
            else
            {
                indexAlong = rightIndex;
            }

            if (this.IsoCurveDirection == IwSrfParamType.UDirection)
            {
                uIndex = indexAlong;
            }
            else
            {
                vIndex = indexAlong;
            }

            return true;
        }

        /// <summary>
        /// outFromIndex counts away from the edge. It is used directly on a low-side edge and
        /// counted back from the last index otherwise. Example: 7 control points in V, U segment,
        /// NonIsoCurveIsMin false, outFromIndex 1 gives vIndex 5.
        /// </summary>
        public bool GetControlPointIndex(int alongIndex, int outFromIndex, out int uIndex, out int vIndex)
        {
            uIndex = outFromIndex;
            vIndex = outFromIndex;
            if (!this.NonIsoCurveIsMin)
            {
                if (this.IsoCurveDirection == IwSrfParamType.UDirection)
                {
                    vIndex = this.NurbSurface.GetNumberControlPoints(IwSrfParamType.VDirection)
                        - 1 - outFromIndex;
                }
                else
                {
                    uIndex = this.NurbSurface.GetNumberControlPoints(IwSrfParamType.UDirection)
                        - 1 - outFromIndex;
                }
            }

            bool isLeft = true;
            double knot = (this.StartParameter + this.EndParameter) / 2.0;
            int outIndex;
            this.NurbSurface.FindSpan(this.IsoCurveDirection, knot, isLeft, out outIndex);
            // The span is found at the segment midpoint, so only the span holding the middle of the
            // segment is addressed: its four control points run from outIndex - 3 to outIndex.
            int leftIndex = outIndex - 3;
            int rightIndex = outIndex;
            // alongIndex counts from the segment start: forward from leftIndex when increasing,
            // backward from rightIndex when decreasing. Example: outIndex 6 and alongIndex 1 give
            // 4 if increasing, 5 if decreasing.
            int indexAlong = 0;
            if (this.StartParameter < this.EndParameter)
            {
                indexAlong = leftIndex + alongIndex;
            }
            else
            {
                indexAlong = rightIndex - alongIndex;
            }

            if (this.IsoCurveDirection == IwSrfParamType.UDirection)
            {
                uIndex = indexAlong;
            }
            else
            {
                vIndex = indexAlong;
            }

            // Returns false when either index falls outside the surface's control point counts.
            if (uIndex < 0 || uIndex >= this.NurbSurface.GetNumberControlPoints(IwSrfParamType.UDirection))
            {
                return false;
            }

            if (vIndex < 0 || vIndex >= this.NurbSurface.GetNumberControlPoints(IwSrfParamType.VDirection))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same point as Evaluate(0): the UV point at StartParameter.
        /// </summary>
        public IwVector2d GetStartUV()
        {
            if (this.IsoCurveDirection == IwSrfParamType.UDirection)
            {
                return new IwVector2d(this.StartParameter,
                    this.ConstantParameter);
            }
            else
            {
                return new IwVector2d(this.ConstantParameter,
                    this.StartParameter);
            }
        }

        // parameter goes from 0 -> 1.
        public IwVector2d Evaluate(double normalizedParameter)
        {
            // Linear map from [0,1] onto start..end, which also holds for a decreasing segment.
            // Example: start 0.8, end 0.2, input 0.25 gives 0.8 + 0.25 * -0.6 = 0.65.
            double realParameter = this.StartParameter + normalizedParameter
                * (this.EndParameter - this.StartParameter);

            if (this.IsoCurveDirection == IwSrfParamType.UDirection)
            {
                return new IwVector2d(realParameter, this.ConstantParameter);
            }
            else
            {
                return new IwVector2d(this.ConstantParameter, realParameter);
            }
        }

        /// <summary>
        /// Samples 101 evenly spaced points, from normalized 0 to 1 inclusive, on the given surf
        /// rather than on NurbSurface, and draws them as one polyline through Gfx.
        /// </summary>
        public void Draw(IwSurface surf)
        {
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            for (int i = 0; i <= 100; i++)
            {
                double perc = (1.0 * i) / 100.0;
                IwVector3d currPt;
                surf.EvaluatePoint(this.Evaluate(perc), out currPt);
                pts.Add(currPt);
            }

            Gfx.DrawPolyLine(pts);
        }
    }
}
