/*
 * Builds a (SegmentCount+1)×(SegmentCount+1) grid of points lying on a B-spline surface and
 * interpolates a new B-spline surface through it, so the result follows the input surface with
 * roughly equal spacing between grid points. CreateWrappingSurface runs the whole sequence. It
 * extends the input surface and cuts a section through the two given points, then splits that
 * section at its arc-length midpoint into two extended halves. It also cuts two curves
 * perpendicular to the first half, giving four primary curves. Each adjacent pair of primary
 * curves seeds one quadrant grid, which is filled row by row from points already placed; the four
 * quadrants are then reoriented, merged, smoothed and interpolated. ExtendedSurface, the bounding
 * box, LengthTolerance, DesiredEdgeLength and SegmentCount are shared state set in that order, so
 * the helpers only give meaningful results after those steps have run.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Math = System.Math;

namespace Teltazo.SolidsSharp.Surface
{
   public class IwSurfaceWrapExec
   {
        /// <summary>
        /// The input surface. The bounding box, the first snapping attempt in UpdateGridPointUV and
        /// the accuracy test use it; most other geometry queries go to ExtendedSurface instead.
        /// </summary>
        private IwBSplineSurface SurfaceToWrap { get; set; }
        /// <summary>
        /// Assigned only at the end of CreateWrappingSurface and read by
        /// TestWrappingSurfaceAccuracy, so that test needs a completed wrap first.
        /// </summary>
        public IwBSplineSurface WrappingSurface { get; set; }
        /// <summary>
        /// Set in CreateWrappingSurface from SurfaceToWrap's own UV domain. Its diagonal length
        /// scales every tolerance in this class, and it sizes the cutting planes.
        /// </summary>
        private IwExtent3d SurfaceToWrapBoundingBox { get; set; }

        /// <summary>
        /// The section between FirstPoint and SecondPoint becomes primary curves 0 and 2. Their
        /// distance times the extension factor sets how far each half reaches past the points.
        /// </summary>
        private IwVector3d FirstPoint { get; set; }
        private IwVector3d SecondPoint { get; set; }

        /// <summary>
        /// Edges per side of the final grid. Each quadrant has SegmentCount/2 edges per side by
        /// integer division; for example, 8 gives 5×5-point quadrants and a 9×9 combined grid.
        /// </summary>
        public int SegmentCount { get; set; }
        /// <summary>
        /// SurfaceToWrap enlarged in UV with G1 continuity, so intersections, projections and
        /// marching can run past the input's border. A grid point that cannot be snapped onto it is
        /// flagged NoSurfaceUnderPoint.
        /// </summary>
        private IwSurface ExtendedSurface { get; set; }

        /// <summary>
        /// Equals 1e-5 times the bounding-box diagonal; for example, a diagonal of 200 gives 0.002.
        /// It is used for arc-length queries, and divided by 100 it is the snapping threshold.
        /// </summary>
        private double LengthTolerance { get; set; }

        /// <summary>
        /// Target distance between neighboring grid points. Only CreateTopAndBottomPrimaryCurves
        /// assigns it, so any method that reads it must run after that one.
        /// </summary>
        private double DesiredEdgeLength { get;set; }

        /// <summary>
        /// Four slots filled by role. Slot 0 runs from the section midpoint past SecondPoint, and
        /// slot 2 runs from the midpoint past FirstPoint. Slots 1 and 3 are the perpendicular cuts
        /// to the left and right. Quadrant grids use the pairs 0-1, 1-2, 2-3 and 3-0.
        /// </summary>
        private IwTArray<IwBSplineCurve> PrimaryCurves { get; set; }
        /// <summary>
        /// Parameters of equally spaced points on the curve in the same slot. Draw marks these
        /// points, and the perpendicular cuts start at the first entry of slot 0.
        /// </summary>
        private IwTArray<IwTArray<double>> PrimaryCurveParameters { get; set; }
        

        public IwSurfaceWrapExec(IwBSplineSurface surfaceToWrap, IwVector3d point1, IwVector3d point2)
        {
            SurfaceToWrap           = surfaceToWrap;
            FirstPoint                  = point1;
            SecondPoint                 = point2;
            PrimaryCurveParameters      = new IwTArray<IwTArray<double>>();
            PrimaryCurves               = new IwTArray<IwBSplineCurve>();
            // SetSize(4) creates the four slots that the rest of the class indexes directly as
            // 0–3; Draw checks each curve slot for null before using it.
            PrimaryCurveParameters.SetSize(4);
            PrimaryCurves.SetSize(4);
        }


        /// <summary>
        /// Projects both points onto ExtendedSurface and samples the normal at 11 parameters, i/10
        /// for i = 0..10, along the straight UV segment between them; both endpoints are included.
        /// The normals are summed and the sum is unitized, which gives the direction of their mean.
        /// </summary>
        public IwVector3d ComputeAverageNormalBetweenTwoPoints(IwVector3d point1, IwVector3d point2)
        {
           IwVector2d uv1, uv2;

            ExtendedSurface.DropPoint(point1, out uv1);
            ExtendedSurface.DropPoint(point2, out uv2);

            IwVector3d avgNrm = IwVector3d.Zero;
            for (int i = 0; i <= 10; i++)
            {
                double percent = 1.0*i/10.0;
                // The interpolation runs in UV, not by 3D arc length; for example, i = 5 gives the
                // UV midpoint, which need not be the halfway point along the surface.
                IwVector2d uvMid = uv1 + percent * (uv2 - uv1);

                IwVector3d ptMid;
                ExtendedSurface.EvaluatePoint(uvMid, out ptMid);

                IwVector3d nrmMid;
                ExtendedSurface.EvaluateNormal(uvMid, true, true, out nrmMid);
                
                avgNrm += nrmMid; 
            }
            avgNrm.Unitize();
            return avgNrm;
        }

        /// <summary>
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="parameter"></param>
        /// <param name="leftSide"></param>
        /// <returns></returns>
        public IwBSplineCurve CreateCurvePerpendicularToCurve(IwCurve curve, double parameter, bool leftSide)
        {           
            // Cuts ExtendedSurface with a plane through curve(parameter) built from the curve
            // tangent, so the cut crosses the curve there. The result starts at that point, runs
            // to the requested side and is trimmed to DesiredEdgeLength × SegmentCount / 2. It
            // returns null, after an assertion, if the cut or the projection of the point onto it
            // fails.
            IwVector3d pntOnCurve, tanOnCurve;
            curve.Evaluate1st(parameter, true, out pntOnCurve, out tanOnCurve);

            IwVector2d uvOnCurve;
            ExtendedSurface.DropPoint(pntOnCurve, out uvOnCurve);
            IwVector3d nrmOnCurve;
            ExtendedSurface.EvaluateNormal(uvOnCurve, true, true, out nrmOnCurve);                
                
            IwExtent3d extendedBox = SurfaceToWrapBoundingBox;
            // The box is enlarged a hundredfold before it sizes the plane, so the plane patch
            // spans ExtendedSurface, which is larger than SurfaceToWrap's box.
            extendedBox.ExpandRelative(100.0);

            IwBSPlane plane = new IwBSPlane(pntOnCurve, tanOnCurve, extendedBox);

            IwBSplineCurve curveOnSurface = IntersectWithPlane(plane, pntOnCurve, true);
            if (curveOnSurface == null)
            {
               IwAssert.Fails();
               return null;
            }

            bool ok;
            double curveParamOnCurve, curveDistann;
            // Finds the section parameter at the start point; this parameter is needed both for
            // the side test and for cutting off the part of the section before that point.
            curveOnSurface.DropPoint(pntOnCurve, LengthTolerance, out ok, out curveParamOnCurve, out curveDistann);

            if (!ok)
            {
               IwAssert.Fails();
               return null;
            }

            IwVector3d curveSegPnt, curveSegTan;
            curveOnSurface.Evaluate1st(curveParamOnCurve, true, out curveSegPnt, out curveSegTan);
            IwVector3d crossVector = tanOnCurve * curveSegTan;
            if (crossVector.Dot(nrmOnCurve) > 0) // the direction vector of the second curve is to the left of the first
            {
                if (!leftSide)
                {
                    // Reversing the section flips curveSegTan and so the sign of the side test,
                    // which means one reversal puts the curve on the requested side. The point is
                    // then located again because reversal changes its parameter.
                    curveOnSurface.ReverseParameterization();
                   curveOnSurface.DropPoint(pntOnCurve, LengthTolerance, out ok, out curveParamOnCurve, out curveDistann);
                   if (!ok)
                   {
                      IwAssert.Fails();
                      return null;
                   }
                }
            }
            else if(leftSide)
            {
                curveOnSurface.ReverseParameterization();
               curveOnSurface.DropPoint(pntOnCurve, LengthTolerance, out ok, out curveParamOnCurve, out curveDistann);
               if (!ok)
               {
                  IwAssert.Fails();
                  return null;
               }
            }
           
            IwExtent1d ext1D = curveOnSurface.NaturalInterval;
            // Raising the interval's minimum to the located parameter discards the part behind the
            // start point, so the curve begins at pntOnCurve and heads only to the chosen side.
            ext1D.Min = curveParamOnCurve;
            curveOnSurface.Trim(ref ext1D);

            
            double length;
            curveOnSurface.Length(curveOnSurface.NaturalInterval, LengthTolerance, out length);
            // Makes this cut as long as each extended half of the section, SegmentCount/2 edges of
            // DesiredEdgeLength; for example, 2.5 × 8 / 2 = 10.
            double desiredLength = DesiredEdgeLength * SegmentCount / 2.0;
            if (length < desiredLength)
            {
               IwBSplineCurve extendedCurve;
               ext1D = curveOnSurface.NaturalInterval;
               // If the section ends too early, for example at the border of ExtendedSurface, it
               // is extended past its end by ten times its own parameter span with G1 continuity.
               // This gives the arc-length trim below enough curve to reach desiredLength.
               double newMax = ext1D.Max + 10 * ext1D.Length;
               curveOnSurface.CreateExtendedCurve(newMax, IwContinuityType.GeometricContinuity1,out extendedCurve, false);
               curveOnSurface = extendedCurve;
            }

            ext1D = curveOnSurface.NaturalInterval;
            double endParam;
            // Marches desiredLength of arc length from the start and cuts the curve there, so the
            // returned curve has exactly the target length.
            curveOnSurface.FindEndParameterByLength(ext1D.Min, desiredLength, LengthTolerance, out endParam);
            ext1D.Max = endParam;
            curveOnSurface.Trim(ref ext1D);

            double dbg;
            curveOnSurface.Length(curveOnSurface.NaturalInterval, LengthTolerance, out dbg);

            return curveOnSurface;
        }

        /// <summary>
        /// </summary>
        /// <param name="plane"></param>
        /// <returns></returns>
        public IwBSplineCurve IntersectWithPlane(IwBSPlane plane, IwVector3d pointOnOriginOfPlane, bool useExtendedSurface)
        {
            // The distance tolerance is 1e-6 times the bounding-box diagonal; for example, a
            // diagonal of 100 gives 1e-4. If the cut yields several curves, the one that passes
            // near pointOnOriginOfPlane is preferred.
            double distTol = SurfaceToWrapBoundingBox.DiagonalVector.Length()*0.000001;

            // the parameter moduler
            bool[] extendIt = {true,true};

            IwTArray<IwTsectCurveType> curveTypeArray = new IwTArray<IwTsectCurveType>();
            IwTArray<IwCurve> crvArrayU = new IwTArray<IwCurve>();
            IwTArray<IwCurve> crvArrayV = new IwTArray<IwCurve>();
            IwTArray<IwCurve> curve = new IwTArray<IwCurve>();
            IwTArray<IwCurve> solpoints = new IwTArray<IwCurve>();
            IwTArray<IwCurve> out_crvarray_v = new IwTArray<IwCurve>();
            IwTArray<double> angleTol = new IwTArray<double>();

            // The angular tolerance passed to the intersection is 20 degrees converted to radians.
            double angTolDeg = IwMath.DegreesToRadians(20.0);

            // The flag chooses whether the extended surface or the input surface is cut; every
            // call in this class passes true.
            if(useExtendedSurface)
                ExtendedSurface.GlobalSurfaceIntersect(ExtendedSurface.NaturalUVDomain, plane, plane.NaturalUVDomain, extendIt, distTol, angTolDeg, curve, crvArrayU, crvArrayV, curveTypeArray, angleTol);
            else
                SurfaceToWrap.GlobalSurfaceIntersect(SurfaceToWrap.NaturalUVDomain, plane, plane.NaturalUVDomain, extendIt, distTol, angTolDeg, curve, crvArrayU, crvArrayV, curveTypeArray, angleTol);

            // With no section, the method asserts and returns null; each caller here checks for
            // null before going on.
            if (curve.Size == 0)
            {
                IwAssert.Fails();
                return null;
            }
            else if (curve.Size == 1)
            {
                return curve.FirstElement as IwBSplineCurve;
            }
            else if(curve.Size>1)
            {
                //Try to match the intersection with the desired points of intersection
                // in case there are more than one. This is an indirect way. 
                foreach (IwCurve crv in curve)
                {
                    bool ok;
                    double param, d;
                    // The match tolerance is a hundred times the intersection tolerance. The first
                    // curve onto which the plane's origin point projects within that tolerance is
                    // returned.
                    crv.DropPoint(pointOnOriginOfPlane, distTol*100, out ok, out param, out d);
                    if (ok)
                    {
                        return crv as IwBSplineCurve;
                    }

                }
            }
            // If no curve passes near the point, the first one is returned; the `as` cast yields
            // null if that curve is not an IwBSplineCurve.
            return curve.FirstElement as IwBSplineCurve;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pnt1">
        ///     1st  point of the curve ("right" point of the surace diagonal, closer to point1)    </param>
        /// <param name="pnt2"> 2nd point of the curve ("left" point of the surace diagonal, closer to point2)    </param>
        /// <returns></returns>
        public IwBSplineCurve CreateCurveBetweenTwoPoints(IwVector3d pnt1, IwVector3d pnt2, out IwExtent1d interval)
        {
            // The interval is reset here and later receives only the two located parameters, so on
            // success it spans exactly the stretch between pnt1 and pnt2.
            interval = new IwExtent1d();
            interval.Init();

            IwVector2d uv1, uv2;
            ExtendedSurface.DropPoint(pnt1, out uv1);
            ExtendedSurface.DropPoint(pnt2, out uv2);
            double distTol = SurfaceToWrapBoundingBox.DiagonalVector.Length()*0.000001;


            IwVector3d avgNormal = ComputeAverageNormalBetweenTwoPoints(pnt1, pnt2);

            // Unit chord direction pointing from pnt2 to pnt1.
            IwVector3d normalVector = pnt1 - pnt2;
            normalVector.Unitize();

            // The cross product with the average normal is perpendicular to both the chord and the
            // mean normal. Used as the plane normal, it makes the plane contain the chord and the
            // normal, so the section runs across the surface from pnt1 to pnt2.
            IwVector3d tangent = avgNormal * normalVector;
            tangent.Unitize();

            IwVector3d tangentVector = tangent * normalVector * tangent;

            // 5. pnt1 <=origin of plane; normal to plane <=resulting vector after crossing
            IwBSPlane plane = new IwBSPlane(pnt1, tangent, SurfaceToWrapBoundingBox);

            // 6. intersect with surface
            IwBSplineCurve curve = IntersectWithPlane(plane, pnt1, true);
            if (curve == null)
            {
                interval = new IwExtent1d();
                IwAssert.Fails();
                return null;
            }

            bool ok1, ok2;
            double param1, param2;
            double dist1, dist2;
            // Both points must lie within 100 × distTol of the section; if either does not, the
            // method returns null.
            curve.DropPoint(pnt1, distTol * 100, out ok1, out param1,out dist1);
            curve.DropPoint(pnt2, distTol * 100, out ok2, out param2, out dist2);

            if (!ok1 || !ok2)
            {
                IwAssert.Fails();
                return null;
            }

            // Reverses the curve so that pnt1 has the smaller parameter, then locates both points
            // again. Callers rely on interval.Min being the pnt1 end when they split at the
            // midpoint.
            if (param1 > param2)
            {
                curve.ReverseParameterization();
                curve.DropPoint(pnt1, distTol * 100, out ok1, out param1, out dist1);
                curve.DropPoint(pnt2, distTol * 100, out ok2, out param2, out dist2);
                if ((!ok1) || (!ok2))
                {
                    IwAssert.Fails();
                    return null;
                }
            }

           
            if ((!ok1) || (!ok2))
            {
               IwAssert.Fails();
               return null;
            }

            // The result is interval = [param1, param2]; for example, parameters 0.2 and 0.7 give
            // [0.2, 0.7].
            interval.AddValue(param1);
            interval.AddValue(param2);

            return curve;
        }

        public void Draw()
        {
            // Draws the input surface, then each non-null primary curve in a new color with a
            // point mark at each stored parameter, and shows the result once all are drawn.
            SurfaceToWrap.Draw();
            for (int i = 0; i < 4; ++i)
            {
               Gfx.ChangeCurrentColor();
               if (PrimaryCurves[i] != null)
               {
                  PrimaryCurves[i].Draw();
                  for (int j = 0; j < PrimaryCurveParameters[i].Size; j++)
                  {
                     IwVector3d pnt;
                     PrimaryCurves[i].EvaluatePoint(PrimaryCurveParameters[i][j], out pnt);
                     pnt.Draw();
                  }
               }
            }
            Gfx.Show();
        }

        public void CreateLeftAndRightPrimaryCurves()
        {
            // Needs slot 0 and its parameters from CreateTopAndBottomPrimaryCurves. Both cuts
            // start at the same point, the first stored parameter of curve 0. The one heading left
            // goes to slot 1 and the one heading right goes to slot 3.
            IwBSplineCurve curve = CreateCurvePerpendicularToCurve(PrimaryCurves[0], PrimaryCurveParameters[0].FirstElement, true);
            PrimaryCurves[1] = curve;
            IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
            IwTArray<double> parms = new IwTArray<double>();
            // Stores the parameters of SegmentCount/2 equally spaced points, the same count the
            // top and bottom curves use.
            curve.EquallySpacedPoints(curve.NaturalInterval.Min, curve.NaturalInterval.Max, SegmentCount/2, LengthTolerance, pnts, parms);
            PrimaryCurveParameters[1] = parms;


            IwBSplineCurve curve3 = CreateCurvePerpendicularToCurve(PrimaryCurves[0], PrimaryCurveParameters[0].FirstElement, false);
            PrimaryCurves[3] = curve3;
            IwTArray<IwVector3d> pnts3 = new IwTArray<IwVector3d>();
            IwTArray<double> parms3 = new IwTArray<double>();
            curve3.EquallySpacedPoints(curve3.NaturalInterval.Min, curve3.NaturalInterval.Max , SegmentCount/2, LengthTolerance, pnts3, parms3);
            PrimaryCurveParameters[3] = parms3;

            Draw();
        }

        public void CreateTopAndBottomPrimaryCurves(double distanceToExtend)
        {
            IwExtent1d interval;
           // Cuts the section through FirstPoint and SecondPoint. On failure it returns early,
           // which leaves slot 0 empty; CreateWrappingSurface checks that slot and reports Error.
           IwBSplineCurve orgCurve = CreateCurveBetweenTwoPoints(FirstPoint, SecondPoint, out interval);
            if (orgCurve == null)
            {
                IwAssert.Fails();
                return;
            }
            double fullLength;
            // The full length is measured only over the interval between the two points, not over
            // the whole section.
            orgCurve.Length(interval, LengthTolerance, out fullLength);

            double halfLength = fullLength/2;
            double midParameter;
            // Finds the parameter half of fullLength from the FirstPoint end; for example,
            // fullLength 10 puts midParameter 5 units along the section.
            orgCurve.FindEndParameterByLength(interval.Min, halfLength, LengthTolerance, out midParameter);

            // The copy lets the FirstPoint half be trimmed to end at the midpoint while the
            // original is trimmed to start there.
            IwBSplineCurve leftCurve = new IwBSplineCurve(orgCurve);
            IwExtent1d leftExt = leftCurve.NaturalInterval;
            leftExt.Max = midParameter;
            leftCurve.Trim(ref leftExt);
            IwBSplineCurve rightCurve = orgCurve;
            IwExtent1d rightExt = rightCurve.NaturalInterval;
            rightExt.Min = midParameter;
            rightCurve.Trim(ref rightExt);

            //Extended in the 2 outside directions
            IwBSplineCurve leftCurveExtended;
            // The right half is extended past its far end, and the left half before its start,
            // each by four times its parameter span. This lets each half grow by distanceToExtend
            // even when the section stops near the surface border.
            rightCurve.CreateExtendedCurve(rightExt.Max + 4 * (rightExt.Max - rightExt.Min), IwContinuityType.GeometricContinuity1, out leftCurveExtended, false);
            rightCurve.Dispose();
            rightCurve = leftCurveExtended;
            IwBSplineCurve leftCurveExtended1;
            leftCurve.CreateExtendedCurve(leftExt.Min - 4 * (leftExt.Max - leftExt.Min), IwContinuityType.GeometricContinuity1, out leftCurveExtended1, false);
            leftCurve.Dispose();
            leftCurve = leftCurveExtended1;

            double endParamLeftCurve;
            // A negative length marches backward from the left half's maximum, the midpoint,
            // toward and past FirstPoint. Both halves become halfLength + distanceToExtend long,
            // measured from the midpoint; for example, 5 + 5 = 10.
            leftCurve.FindEndParameterByLength(leftCurve.NaturalInterval.Max, -(halfLength + distanceToExtend), LengthTolerance, out endParamLeftCurve);
            double endParamRightCurve;
            rightCurve.FindEndParameterByLength(rightCurve.NaturalInterval.Min, distanceToExtend + halfLength, LengthTolerance, out endParamRightCurve);

            // to trim
            rightExt = rightCurve.NaturalInterval;
            rightExt.Max = endParamRightCurve;
            rightCurve.Trim(ref rightExt);
            leftExt = leftCurve.NaturalInterval;
            leftExt.Min = endParamLeftCurve;
            leftCurve.Trim(ref leftExt);                


            DesiredEdgeLength = fullLength / SegmentCount;

            //AverageLength
            double r,l;
            rightCurve.Length(rightCurve.NaturalInterval, LengthTolerance, out r);
            leftCurve.Length(leftCurve.NaturalInterval, LengthTolerance, out l);
            double t = r + l;
            // The edge length is the measured length of both trimmed halves divided by
            // SegmentCount, so each half holds SegmentCount/2 edges; for example, r = l = 10 with
            // SegmentCount 8 gives 2.5.
            DesiredEdgeLength = t/SegmentCount;

            PrimaryCurves[0] = rightCurve;
            leftCurve.ReverseParameterization();  // for the two loops to have the same direction on the surface
            PrimaryCurves[2] = leftCurve;


            IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
            IwTArray<double> parms = new IwTArray<double>();
            // Stores equally spaced parameters for slots 0 and 2. A fresh parameter array is made
            // for the second curve, so the two slots do not share one list.
            rightCurve.EquallySpacedPoints(rightCurve.NaturalInterval.Min, rightCurve.NaturalInterval.Max , SegmentCount/2, LengthTolerance, pnts, parms);
            PrimaryCurveParameters[0] = parms;
             pnts.Dispose();
             parms = new IwTArray<double>();
             pnts = new IwTArray<IwVector3d>();
             leftCurve.EquallySpacedPoints(leftCurve.NaturalInterval.Min, leftCurve.NaturalInterval.Max , SegmentCount/2, LengthTolerance, pnts, parms);
             PrimaryCurveParameters[2] = parms;
        }

        public void DrawPointGrid(IwVector3d[,] pointGrid)
        {

            // Draws every row edge, then every column edge, in black. The cyan point at [0,0] and
            // its first row edge show the grid's orientation, which requires at least two columns.
            int rowCount = pointGrid.GetLength(0);
            int colCount = pointGrid.GetLength(1);

            Gfx.Black();
            for (int row = 0; row < rowCount; row++)
            {
                for (int col = 1; col < colCount; col++)
                {
                    IwVector3d p1 = pointGrid[row, col - 1];
                    IwVector3d p2 = pointGrid[row, col];
                    p1.Draw();
                    p2.Draw();
                    Gfx.DrawLine(p1, p2);
                }
            }
            for (int col = 0; col < colCount; col++)
            {
                for (int row = 1; row < rowCount; row++)
                {
                    IwVector3d p1 = pointGrid[row - 1, col];
                    IwVector3d p2 = pointGrid[row, col];
                    p1.Draw();
                    p2.Draw();
                    Gfx.DrawLine(p1, p2);
                }
            }
            Gfx.Cyan();
            pointGrid[0, 0].Draw();
            Gfx.DrawLine(pointGrid[0, 0], pointGrid[0, 1]);
            Gfx.Show();

        }

        public void DrawGrid(IwGridPoint[,] grid)
        {
           Gfx.Black();
           // The loop bounds come from SegmentCount/2 + 1, so this method draws quadrant-sized
           // grids. Cells that are null are skipped.
           for (int row = 0; row < 1 + SegmentCount / 2; row++)
            {
                for (int col = 1; col < 1+SegmentCount/2; col++)
                {
                    IwGridPoint p1 = grid[row, col - 1];
                    if (p1 != null)
                    {
                        IwGridPoint p2 = grid[row, col];
                        if (p2 != null)
                        {
                            // Points that lie on the surface are drawn from their UV on
                            // ExtendedSurface, so a stale 3D position is not shown. Points without
                            // surface keep their stored position and are drawn in blue.
                            IwVector3d pnt1 = p1.Point; 
                            if(!p1.NoSurfaceUnderPoint)
                               ExtendedSurface.EvaluatePoint(p1.UVPoint, out pnt1);

                            IwVector3d pnt2 = p2.Point;
                            if(!p2.NoSurfaceUnderPoint)
                               ExtendedSurface.EvaluatePoint(p2.UVPoint, out pnt2);

                            Gfx.Black();
                            if(p1.NoSurfaceUnderPoint)
                                Gfx.Blue();
                            pnt1.Draw();
                            Gfx.Black();
                            if(p2.NoSurfaceUnderPoint)
                                Gfx.Blue();
                            pnt2.Draw();
                            Gfx.DrawLine(pnt1, pnt2);
                        }
                    }
                }
            }
            for (int col = 0; col < 1 + SegmentCount / 2; col++)
            {
                for (int row = 1; row < 1 + SegmentCount / 2; row++)
                {
                    IwGridPoint p1 = grid[row - 1, col];
                    if (p1 != null)
                    {
                        IwGridPoint p2 = grid[row, col];
                        if (p2 != null)
                        {
                            IwVector3d pnt1 = p1.Point; 
                            if(!p1.NoSurfaceUnderPoint)
                               ExtendedSurface.EvaluatePoint(p1.UVPoint, out pnt1);

                            IwVector3d pnt2 = p2.Point;
                            if(!p2.NoSurfaceUnderPoint)
                               ExtendedSurface.EvaluatePoint(p2.UVPoint, out pnt2);

                            Gfx.Black();
                            if(p1.NoSurfaceUnderPoint)
                                Gfx.Blue();
                            pnt1.Draw();
                            Gfx.Black();
                            if(p2.NoSurfaceUnderPoint)
                                Gfx.Blue();
                            pnt2.Draw();
                            Gfx.DrawLine(pnt1, pnt2);
                        }
                    }
                }
            }
            Gfx.Cyan();
            // The cyan orientation mark needs grid[0,0] to be set; the edge to grid[0,1] is drawn
            // only if that cell exists.
            grid[0, 0].Point.Draw();
            if (grid[0, 1] != null)
            {
                Gfx.DrawLine(grid[0, 0].Point, grid[0, 1].Point);
            }
            Gfx.Show();

        }

        public double PointToPointDistance(IwGridPoint p1, IwGridPoint p2)
        {
            // If either point has no surface, the straight-line distance is returned. Otherwise
            // the UV segment is lifted onto ExtendedSurface and that curve's length is measured,
            // which gives a distance along the surface.
            if (p1.NoSurfaceUnderPoint || p2.NoSurfaceUnderPoint)
            {
                return p1.Point.DistanceBetween(p2.Point);
            }
            IwBSplineCurve crv;
            IwBSplineCurve.CreateLineSegment(2, (IwVector3d)p1.UVPoint, (IwVector3d)p2.UVPoint, out crv);
            IwCrvOnSurf crvOnSrf = new IwCrvOnSurf(crv, ExtendedSurface, null, 1);
            double len;
            crvOnSrf.Length(crvOnSrf.NaturalInterval, LengthTolerance, out len);
            crv.Dispose();
            crvOnSrf.Dispose();
            return len;

        }

        public IwGridPoint GetPointAtDistanceAlong(double distance, IwGridPoint p1, IwGridPoint p2)
        {
            // Without surface under either point, the result steps distance along the straight
            // line from p1 toward p2.
            if (p1.NoSurfaceUnderPoint || p2.NoSurfaceUnderPoint)
            {
                IwVector3d nrm = p2.Point - p1.Point;
                nrm.Unitize();
                return new IwGridPoint (p1.Point +  distance*nrm );
            }
            IwBSplineCurve crv;
            IwBSplineCurve.CreateLineSegment(2, (IwVector3d)p1.UVPoint, (IwVector3d)p2.UVPoint, out crv);
            IwCrvOnSurf crvOnSrf = new IwCrvOnSurf(crv, ExtendedSurface, null, 1);
            // Otherwise a curve-on-surface from p1 toward p2 is cut to the given length along the
            // surface. It is extended within the UV domain if it is too short, and the result is
            // its end point with matching UV.
            SetCurveLength(crvOnSrf, distance);
            IwExtent1d ext = crvOnSrf.NaturalInterval;
            IwVector3d pnt;
            crvOnSrf.EvaluatePoint(ext.Max, out pnt);
            IwVector2d p;
            crvOnSrf.UVCurve.EvaluatePoint2d(ext.Max, out p);
            crv.Dispose();
            crvOnSrf.Dispose();
            return new IwGridPoint (pnt, p);
        }

        public IwGridPoint IntersectWithLine(IwVector3d linePnt, IwVector3d lineVec)
        {
           // Intersects a line with ExtendedSurface and keeps the hit whose line parameter,
           // StartValues[0], has the smallest absolute value, meaning the hit nearest linePnt
           // along the line. StartValues[1] and [2] hold that hit's UV.
           IwSolutionArray solution = new IwSolutionArray(3);

            ExtendedSurface.GlobalLineIntersect(ExtendedSurface.NaturalUVDomain, linePnt, lineVec, null, false, LengthTolerance, solution);

            if (solution.Size >= 1)
            {
                IwSolution sol = solution[0];
                double minSol = Math.Abs(sol.StartValues[0]);
                for (int i = 1; i < solution.Size; i++)
                {
                    IwSolution current = solution[i];
                    double abs = Math.Abs(current.StartValues[0]);
                    if (abs < minSol)
                    {
                        minSol = abs;
                        sol = current;
                    }
                }
                // A hit is accepted only if its line parameter is below DesiredEdgeLength, which
                // measures distance when lineVec has unit length. Otherwise the method returns
                // null, as it also does when there is no hit.
                if (minSol < DesiredEdgeLength)
                {
                    IwVector3d pnt =linePnt + sol.StartValues[0] * lineVec;
                    IwVector2d uvPnt = new IwVector2d(sol.StartValues[1], sol.StartValues[2]);
                    return new IwGridPoint(pnt, uvPnt);
                }
            }
            return null;
        }

        public IwGridPoint ComputeEqualDistantGridPoint(IwGridPoint[,] grid, int row, int col)
        {
            // Places the point at (row, col) from neighbors already filled. U is in the previous
            // row at the same column, V is in the same row at the previous column, and UV is the
            // diagonal between them; UU is the next point in U's row, if one exists.
            int i = col;
            int j = row;
            IwGridPoint pointU = grid[j - 1, i];
            IwGridPoint pointV = grid[j, i - 1];

            IwGridPoint pointUV = grid[j - 1, i-1];

            IwGridPoint pointUU = null;
            if (grid.GetLength(1) > i+1)
            {
                pointUU = grid[j - 1, i + 1];
            }

            // newPoint is a good point with a normal	

            if (!(pointUV.NoSurfaceUnderPoint || pointU.NoSurfaceUnderPoint || pointV.NoSurfaceUnderPoint))
            {
                
                //leftPoint is a good point to estimate the normal at newPoint
                // compute tangentVector
                IwVector3d tangentVector = pointU.Point - pointUV.Point;
                // The tangent along the previous row is averaged with its next segment when UU
                // exists, which smooths the direction at U.
                IwVector3d tanVector2 = tangentVector;

                if (pointUU != null)
                {
                    IwVector3d tangentVectorUU = pointUU.Point - pointU.Point;
                    tanVector2 = (tangentVector + tangentVectorUU) / 2;
                }
                tanVector2.Unitize();

                // compute a plane
                IwVector3d pntP1 = pointU.Point;

                IwVector3d tanVectorP1 = pointV.Point - pointUV.Point;
                tanVectorP1.Unitize();
                IwVector3d pntP2 = pointV.Point;

                // compute line of intersection
                IwVector3d lVec, lPnt;
                // The line where two planes meet: one given by pointV and the V−UV direction, the
                // other by pointU and the row tangent. Where this line crosses the surface is the
                // first candidate.
                IwGeometryUtilities.IntersectTwoPlanes(pntP2, tanVectorP1, pntP1, tanVector2, out lPnt, out lVec);

                // intersect with surface in order to find the candidates

                IwGridPoint ptest1 = IntersectWithLine(lPnt, lVec); 

                if (ptest1 != null)
                {
                    double dist1, dist2;
                    dist1 = ptest1.Point.DistanceBetween(pointU.Point);
                    dist2 = ptest1.Point.DistanceBetween(pointV.Point);

                    // A candidate is accepted if it is at least 0.9 × DesiredEdgeLength from both
                    // U and V; for example, 2.5 gives 2.25.
                    if (Math.Min(dist1, dist2) > DesiredEdgeLength * 0.9)
                    {
                        return ptest1;
                    }

                    // If the candidate is too close to U, the line is moved DesiredEdgeLength from
                    // pointU along the V−UV direction projected into the row-tangent plane, and
                    // the intersection is tried again.
                    if (dist1 < DesiredEdgeLength * 0.9)
                    {
                        IwVector3d vecL;
                        IwGeometryUtilities.VectorProjectToPlane(tanVectorP1, tanVector2, out vecL);
                        vecL.Unitize();
                        lPnt = pntP1 + DesiredEdgeLength * vecL;

                        ptest1 = IntersectWithLine(lPnt, lVec); 

                        if (ptest1 != null)
                        {
                            dist1 = ptest1.Point.DistanceBetween(pointU.Point);
                            dist2 = ptest1.Point.DistanceBetween(pointV.Point);
                            if ((dist1 > DesiredEdgeLength * 0.9) &&
                                (dist2 > DesiredEdgeLength * 0.9))
                            {
                                return ptest1;
                            }

                            // If the second candidate is too close to V, the line is moved
                            // DesiredEdgeLength from pointV in the direction from V to that
                            // candidate, and the intersection is tried a third time.
                            if (dist2 < DesiredEdgeLength * 0.9)
                            {
                                // 5. intersect with a parallel plane at a distance == desiredEdgeLength

                                vecL = ptest1.Point - pointV.Point;
                                vecL.Unitize();

                                lPnt = pntP2 + DesiredEdgeLength * vecL;

                                // 6.Take the intersection point with the minimum distance between the 2 points
                                ptest1 = IntersectWithLine(lPnt, lVec); 

                                if (ptest1 != null)
                                {									
                                    dist1 = ptest1.Point.DistanceBetween(pointU.Point);
                                    dist2 = ptest1.Point.DistanceBetween(pointV.Point);
                                    if (Math.Min(dist1, dist2) > DesiredEdgeLength * 0.9)
                                    {
                                        return ptest1;
                                    }
                                }
                            }	
                        }
                    }
                }

                //Less preferible points
                IwExtent2d surRange = ExtendedSurface.NaturalUVDomain;

                // The fallback completes a parallelogram in UV: the corner V.uv + (U.uv − UV.uv).
                // It is used only if that corner lies inside ExtendedSurface's domain.
                IwVector2d uvGrad = pointU.UVPoint-pointUV.UVPoint;
                IwVector2d uvGrad0 = new IwVector2d (pointV.UVPoint + uvGrad);
                if ((surRange.ContainsPoint2d(uvGrad0)))
                {
                    IwBSplineCurve curve1;
                    IwBSplineCurve.CreateLineSegment(2, (IwVector3d)pointV.UVPoint, (IwVector3d)uvGrad0, out curve1);
                    IwCrvOnSurf crv1 = new IwCrvOnSurf(curve1, ExtendedSurface, null, 1);
                            
                    // Walks exactly DesiredEdgeLength along the surface from V toward that corner.
                    // If SetCurveLength returns Error, meaning the domain border cuts the walk
                    // short, this branch is abandoned.
                    if (SetCurveLength(crv1, DesiredEdgeLength) == IwStatus.Success)
                    {
                        IwVector3d uvLast = crv1.UVCurve.EndPoint;

                        // find another point by intersecting the curve from left side
                        IwBSplineCurve curve2;
                        // From U, walks DesiredEdgeLength toward the end of the first walk; the
                        // end of this second walk is the UV candidate.
                        IwBSplineCurve.CreateLineSegment(2, (IwVector3d)pointU.UVPoint, uvLast, out curve2);
                        IwCrvOnSurf crv2 = new IwCrvOnSurf(curve2, ExtendedSurface, null, 1);
                        if (SetCurveLength(crv2, DesiredEdgeLength) == IwStatus.Success)
                        {
                            IwVector3d p2 = crv2.UVCurve.EndPoint;
                            crv1.Dispose();
                            IwBSplineCurve.CreateLineSegment(2, (IwVector3d)pointV.UVPoint, p2, out curve1);
                            crv1 = new IwCrvOnSurf(curve1, ExtendedSurface, null, 1);

                            double len1, len2;
                            crv1.Length(crv1.NaturalInterval, LengthTolerance, out len1);
                            crv2.Length(crv2.NaturalInterval, LengthTolerance, out len2);
                            double dif = Math.Abs(len1 - len2);

                            IwVector3d tang1, tang2, ptmp;
                            crv1.Evaluate1stNormalized(1, true, out ptmp, out tang1);
                            crv2.Evaluate1stNormalized(1, true, out ptmp, out tang2);
                            double ang = tang1.AngleBetweenInDegrees(tang2);

                            IwVector3d uvToEval = crv2.UVCurve.EndPoint;
                            IwVector2d secondChoice = new IwVector2d (uvToEval);
                            if (surRange.ContainsPoint2d(secondChoice))
                            {
                                IwVector3d pnt;
                                ExtendedSurface.EvaluatePoint(secondChoice, out pnt);
                                IwGridPoint secondChoicePoint = new IwGridPoint(pnt, secondChoice);
                                        
                                double d1 = PointToPointDistance(secondChoicePoint, grid[row - 1, col - 1]);
                                double d2 = PointToPointDistance(grid[row, col - 1], grid[row - 1, col]);
                                // Compares the two diagonals of the cell, new point to UV and V to
                                // U. If they differ by more than 5% of their sum, the point is
                                // moved to make the new diagonal their mean; for example, d1 = 3.2
                                // and d2 = 2.8 differ by 0.4 > 0.3, so the target is 3.0.
                                if (Math.Abs(d1 - d2) > 0.05 * (d1 + d2))
                                {
                                    double targetDist = (d1 + d2) / 2;
                                    return GetPointAtDistanceAlong(targetDist, grid[row - 1, col - 1], secondChoicePoint);
                                }

                                return (new IwGridPoint(pnt, secondChoice));
                            }						
                        }
                    }
                }
            }

            // The last fallback uses pnt1 and pnt2, which both equal U + V − UV, so p is the 3D
            // parallelogram corner. This path is also taken directly when U, V or UV has no
            // surface under it.
            IwVector3d vec1 = pointU.Point - pointUV.Point;
            IwVector3d vec2 = pointV.Point - pointUV.Point;
            IwVector3d pnt1 = pointV.Point + vec1;
            IwVector3d pnt2 = pointU.Point + vec2;
            IwGridPoint p = new IwGridPoint((pnt1 + pnt2) / 2);

            // A percentOfDel of 0.01 accepts a snap onto the extended surface only if
            // ClosestPoint's distance value is below a hundredth of DesiredEdgeLength; otherwise
            // the point is marked as having no surface.
            UpdateGridPointUV(p,0.01);
            return p;
        }

        public IwStatus SetCurveLength(IwCrvOnSurf crv, double desiredLength)
        {
            double len;
            // Measures the curve. If it is shorter than the target, its UV line is replaced by one
            // from the same start in the same direction, stretched to the border of the base
            // surface's domain.
            crv.Length(crv.NaturalInterval, LengthTolerance/10.0, out len);

            if (len < desiredLength)
            {
                IwExtent1d Ext = crv.UVCurve.NaturalInterval;

                IwExtent2d surrange = crv.BaseSurface.NaturalUVDomain;

                IwVector3d p0 ,p1;
                crv.UVCurve.EvaluatePointNormalized(0, out p0);
                crv.UVCurve.EvaluatePointNormalized(1, out p1);
                // The direction is scaled by 1000 so that the trimmed range's maximum reaches the
                // domain border; the new end is pnt0 + range.Max × uv0.
                IwVector2d uv0 = new IwVector2d(p1 - p0);
                uv0 *= 1000;
                IwVector2d pnt0 = new IwVector2d(p0);
                IwExtent1d range;
                range = new IwExtent1d();
                bool ok;
                surrange.TrimLine2d(pnt0, uv0, out ok, ref range);
                if (!ok)
                {
                    IwAssert.Fails();
                }
                IwVector2d end = pnt0 + range.Max * uv0;
                IwBSplineCurve crv2d;
                IwBSplineCurve.CreateLineSegment(2, p0, (IwVector3d)end, out crv2d);
                crv.UVCurve.Dispose();
                crv.UVCurve = crv2d;
                // Clearing NurbsCurve and calling MakeNurbCurve rebuilds the 3D curve from the new
                // UV line, so the length measured next reflects the extension.
                crv.NurbsCurve = null;
                crv.MakeNurbCurve();
            }

            crv.Length(crv.NaturalInterval, LengthTolerance/10.0, out len);
            // Success is returned only when the curve is longer than the target and has been cut
            // to it. For example, length 3 and target 5 extends the curve; if it then measures 8
            // it is cut to 5 and the method succeeds, but if it measures 4 the method returns
            // Error.
            if (len > desiredLength)
            {
                IwExtent1d ext = crv.NaturalInterval;
                double endParam;
                crv.FindEndParameterByLength(ext.Min, desiredLength, LengthTolerance, out endParam);
                ext.Max = endParam;
                crv.Trim(ref ext);
                return IwStatus.Success;
            }
            return IwStatus.Error;
        }

        public IwGridPoint[,] FillInUVPoints(int rightIndex, int topIndex)
        {
            // The quadrant grid has n+1 by n+1 points with n = SegmentCount/2. Row 0 is marched
            // along the first curve and column 0 along the second, so both curves must start at
            // the shared corner [0,0].
            IwGridPoint[,] grid = new IwGridPoint[1 + SegmentCount / 2, (1 + SegmentCount / 2)];

            IwBSplineCurve rightCurve = this.PrimaryCurves[rightIndex];
            IwBSplineCurve topCurve = this.PrimaryCurves[topIndex];
            IwVector3d p1;
            rightCurve.EvaluatePointNormalized(0, out p1);
            IwVector2d uv;
            ExtendedSurface.DropPoint(p1, out uv);
            grid[0, 0] = new IwGridPoint(p1, uv);
            IwVector3d pnt;
            int sizeU = SegmentCount / 2;
            double param1 = rightCurve.NaturalInterval.Min;
            for (int u = 1; u < sizeU + 1; u++)
            {
                double endParam;
                // Each step moves DesiredEdgeLength of arc length from the previous parameter; for
                // example, 2.5 gives points 2.5, 5, 7.5 and 10 along the curve. Each point is then
                // snapped and given UV.
                rightCurve.FindEndParameterByLength(param1, this.DesiredEdgeLength, LengthTolerance, out endParam);
                param1 = endParam;
                rightCurve.EvaluatePoint(endParam, out pnt);
                grid[0, u] = new IwGridPoint(pnt);
                UpdateGridPointUV(grid[0, u],1);
            }

            param1 = topCurve.NaturalInterval.Min;
            for (int v = 1; v < sizeU + 1; v++)
            {
                double endParam;
                topCurve.FindEndParameterByLength(param1, this.DesiredEdgeLength, LengthTolerance, out endParam);
                param1 = endParam;
                topCurve.EvaluatePoint(endParam, out pnt);
                grid[v, 0] = new IwGridPoint(pnt);
                UpdateGridPointUV(grid[v, 0],1);
            }

            //Start using the Dynamic programming concept
            for (int v = 1; v < sizeU + 1; v++)
            {
                for (int u = 1; u < sizeU + 1; u++)
                {
                    // Every interior point depends on the points above and to its left, so rows
                    // and columns must be filled in increasing order.
                    grid[v, u] = ComputeEqualDistantGridPoint(grid, v, u);
                }
                // Each row is smoothed as soon as it is complete, before the next row reads it as
                // its U neighbors.
                SmoothGridRow(grid, v);
            }

            Gfx.Erase();
            Gfx.Yellow();
            ExtendedSurface.Draw();
            Gfx.Black();
            DrawGrid(grid); 
            Gfx.Show();
            return grid;								
        }

        public void SmoothGridRow(IwGridPoint[,] grid, int row)
        {
            // Makes one pass of the 1-2-1 average, (left + 2·center + right)/4, over the row's
            // interior points; the end columns stay fixed. All averages are computed into a buffer
            // first, so updated points do not feed into their neighbors' averages, and each moved
            // point is snapped back to the surface.
            int smoothingIterations = 1;
            IwVector3d[] pntMid = new IwVector3d[grid.GetLength(1)];
            for (int i = 0; i < smoothingIterations; i++)
            {
                for (int col = 1; col < (grid.GetLength(1) - 1); col++)
                {
                    pntMid[col] = ((grid[row, col - 1].Point + 2 * grid[row, col].Point + grid[row, col + 1].Point) / 4);
                }
                for (int col = 1; col < (grid.GetLength(1) - 1); col++)
                {
                    grid[row, col].Point = pntMid[col];
                    UpdateGridPointUV(grid[row, col], 1);
                }
            }
        }

        public void SmoothGrid(IwGridPoint[,] grid)
        {
            // Makes 20 passes, each moving every non-corner point 30% of the way toward its
            // neighbor average; for example, a point at 0 with neighbor average 1 moves to 0.3.
            // Corners never move. Border points average their two neighbors along the border, and
            // interior points average their four neighbors. Every moved point is snapped back to
            // the surface.
            int smoothingIterations = 20;
            double weight = 0.3;

            IwVector3d[,] pntsMid = new IwVector3d[grid.GetLength(0), grid.GetLength(1)];
            for (int i = 0; i < smoothingIterations; i++)
            {
                for (int row = 0; row < grid.GetLength(0); row++)
                {
                    bool cornerLeft = false;
                    if (row == 0 || row == grid.GetLength(0) - 1)
                    {
                        cornerLeft = true;
                    }
                    for (int col = 0; col < grid.GetLength(1); col++)
                    {
                        bool cornerRight = false;
                        if (col == 0 || col == grid.GetLength(1) - 1)
                        {
                            cornerRight = true;
                        }
                        // Corner cells are skipped because both flags are set there. A border cell
                        // has one flag, which selects whether its neighbors lie along the row or
                        // along the column.
                        if (!(cornerLeft && cornerRight))
                        {
                            if (cornerLeft || cornerRight)
                            {
                                if (cornerLeft)
                                {
                                    IwVector3d pnt = (grid[row, col + 1].Point + grid[row, col - 1].Point) / 2;
                                    pntsMid[row, col] = pnt;
                                }
                                if (cornerRight)
                                {
                                    IwVector3d pnt = (grid[row - 1, col].Point + grid[row + 1, col].Point) / 2;
                                    pntsMid[row, col] = pnt;
                                }
                            }
                        }
                    }
                }
                for (int row = 0; row < grid.GetLength(0); row++)
                {
                    bool cornerLeft = false;
                    if (row == 0 || row == grid.GetLength(0) - 1)
                    {
                        cornerLeft = true;
                    }
                    for (int col = 0; col < grid.GetLength(1); col++)
                    {
                        bool cornerRight = false;
                        if (col == 0 || col == grid.GetLength(1) - 1)
                        {
                            cornerRight = true;
                        }
                        if (!(cornerLeft && cornerRight))
                        {
                            if (cornerLeft || cornerRight)
                            {
                                grid[row, col].Point = (1 - weight) * grid[row, col].Point + weight * pntsMid[row, col];
                                UpdateGridPointUV(grid[row, col],1);
                            }
                        }
                    }
                }
                // Interior averages are taken after the border has moved in the same pass, so they
                // use the updated border positions.
                for (int row = 1; row < grid.GetLength(0) - 1; row++)
                {
                    for (int col = 1; col < grid.GetLength(1) - 1; col++)
                    {
                        IwVector3d pnt = (((grid[row - 1, col].Point + grid[row + 1, col].Point + grid[row, col - 1].Point + grid[row, col + 1].Point)) / 4);
                        pntsMid[row, col] = pnt;
                    }
                }
                for (int row = 1; row < grid.GetLength(0) - 1; row++)
                {
                    for (int col = 1; col < grid.GetLength(1) - 1; col++)
                    {
                        grid[row, col].Point = (1 - weight) * grid[row, col].Point + weight * pntsMid[row, col];
                        UpdateGridPointUV(grid[row, col],1);
                    }
                }


            }
        }

        public void UpdateGridPointUV(IwGridPoint gridPoint, double percentOfDel)
        {
            bool adj1;
            double parms;
            IwVector2d param;
            // First tries the input surface. Its closest point is taken when the grid point lies
            // on the surface normal line there, within LengthTolerance/100. The grid point then
            // moves onto the surface and takes that UV.
            SurfaceToWrap.ClosestPoint(gridPoint.Point, out adj1, out parms, out param);
            IwVector3d pntOrg;
            SurfaceToWrap.EvaluatePoint(param, out pntOrg);
            IwVector3d nrm;
            SurfaceToWrap.EvaluateNormal(param, true,true, out nrm);
            double d;
            IwGeometryUtilities.LinePointDistance(pntOrg, nrm, gridPoint.Point, out d);
            if (d < LengthTolerance / 100.0)
            {
                gridPoint.UVPoint = param;
                gridPoint.Point = pntOrg;
                gridPoint.NoSurfaceUnderPoint = false;
                return;
            }

            bool adj;
            double parm;
            IwVector2d param1;
            ExtendedSurface.ClosestPoint(gridPoint.Point, out adj, out parm, out param1);
            IwVector3d pnt;
            ExtendedSurface.EvaluatePoint(param1, out pnt);
            IwVector3d nrm1;
            ExtendedSurface.EvaluateNormal(param1, true,true, out nrm1);
            double d1;
            IwGeometryUtilities.LinePointDistance(pnt, nrm1, gridPoint.Point, out d1);
            
            // Next tries ExtendedSurface with the same normal-line test. It also requires
            // ClosestPoint's distance value to be below DesiredEdgeLength × percentOfDel; if this
            // fails too, the point keeps its position and is marked as having no surface.
            if (d1 < (LengthTolerance / 100.0) && parm < (DesiredEdgeLength * percentOfDel))
            {
                gridPoint.UVPoint = param1;
                gridPoint.Point = pnt;
                gridPoint.NoSurfaceUnderPoint = false;
                return;
            }
            
            gridPoint.NoSurfaceUnderPoint = true;
        }

        
        public IwStatus CreateWrappingSurface(int segmentCount, double extensionFactor)
        {
            // The order of calls below matters. The extended surface, box and tolerance must exist
            // before the top and bottom curves are cut. Those curves set DesiredEdgeLength, which
            // the perpendicular cuts and the grid filling then use.
            SegmentCount = segmentCount;
            IwExtent2d uvExtent = SurfaceToWrap.NaturalUVDomain;
            // Enlarges the UV domain by a relative 0.1 before the extended surface is built, so
            // marching can pass the input's border.
            uvExtent.ExpandRelative(0.1);

            IwSurface surf;
            SurfaceToWrap.CreateExtendedTrimmedSurface(uvExtent, IwContinuityType.GeometricContinuity1, out surf);
            ExtendedSurface = surf;
            IwExtent3d ext3D = new IwExtent3d();
            SurfaceToWrap.CalculateBoundingBox(SurfaceToWrap.NaturalUVDomain, ref ext3D);

            SurfaceToWrapBoundingBox = ext3D;
            
            LengthTolerance = SurfaceToWrapBoundingBox.DiagonalVector.Length()*0.000001 * 10;
            double distance = FirstPoint.DistanceBetween(  SecondPoint);
            // Each half of the section reaches past its point by the point-to-point distance times
            // extensionFactor; for example, a distance of 10 with factor 0.5 adds 5.
            CreateTopAndBottomPrimaryCurves(distance * extensionFactor);
            if (PrimaryCurves[0] == null)
                return IwStatus.Error;
            CreateLeftAndRightPrimaryCurves();
            Gfx.Erase();
            Draw();
            // Each quadrant is filled from a pair of adjacent primary curves in turn around the
            // midpoint, so that neighboring quadrants share a border curve.
            IwGridPoint[,] grid01 = FillInUVPoints(0, 1);
            IwGridPoint[,] grid12 = FillInUVPoints(1, 2);
            IwGridPoint[,] grid23 = FillInUVPoints(2, 3);
            IwGridPoint[,] grid30 = FillInUVPoints(3, 0);
            IwGridPoint[,] combine = CombinePointGrids(grid01, grid12, grid23, grid30);

            SmoothGrid(combine);

            IwBSplineSurface srf;
            IwVector3d[,] globalIntPnts = new IwVector3d[combine.GetLength(0), combine.GetLength(1)];
            for (int i = 0; i < combine.GetLength(0); i++)
            {
                for (int j = 0; j < combine.GetLength(1); j++)
                {
                    globalIntPnts[i, j] = combine[i, j].Point;
                }
            }

            // Interpolates SegmentCount+1 points in each direction with uniform parameterization;
            // the result is stored in WrappingSurface and drawn over the input surface.
            IwBSplineSurface.InterpolatePoints(globalIntPnts, SegmentCount+1, SegmentCount+1, 3,3, null, null, null, IwCurveParameterizationType.Uniform, out srf);
            this.WrappingSurface = srf;
            Gfx.Erase();
            Gfx.Black();
            SurfaceToWrap.Draw();
            Gfx.Blue();
            srf.DrawWithKnots();
            Gfx.Red();
            Gfx.Show();
            return IwStatus.Success;
        }

        public double TestWrappingSurfaceAccuracy(int testingCountUV)
        {
            // Samples count × count points of the input surface at normalized parameters i/count
            // (for example, 0, 0.25, 0.5 and 0.75 for count 4) and finds the closest point on
            // WrappingSurface for each. A sample can raise maxDev only if ClosestPoint reports
            // adj, its distance value is at least the current maximum, and the sample lies within
            // 1e-12 of the wrapping surface's normal line at that closest point.
            IwExtent2d domain = SurfaceToWrap.NaturalUVDomain;
            double maxDev = 0.0;
            int count = testingCountUV;
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < count; j++)
                {
                    double uParam = i * 1.0 / count;
                    double vParam = j * 1.0 / count;
                    IwVector2d uvParm = domain.Evaluate(uParam, vParam);
                    IwVector3d pnt;
                    SurfaceToWrap.EvaluatePoint(uvParm, out pnt);

                    bool adj;
                    double parm;
                    IwVector2d uvFctrPnt;
                    WrappingSurface.ClosestPoint(pnt, out adj, out parm, out uvFctrPnt);
                    if (adj && (parm >= maxDev))
                    {
                        IwVector3d nrm;
                        WrappingSurface.EvaluateNormal(uvFctrPnt, true,true, out nrm);
                        IwVector3d pndOrg;
                        WrappingSurface.EvaluatePoint(uvFctrPnt, out pndOrg);
                        double dist;
                        IwGeometryUtilities.LinePointDistance(pndOrg, nrm, pnt, out dist);
                        if (!(dist > 0.000000000001))
                            maxDev = parm;
                    }
                }
            }
            // Returns 0 when no sample qualifies.
            return maxDev;
        }

        public void ReverseColumnsOfGrid(IwGridPoint[,] grid)
        {
            // Reverses each row of a quadrant grid by swapping column j with column segCount−1−j;
            // for an odd width the middle column stays in place. The size is taken from
            // SegmentCount, not from the array, so the grid must be quadrant-sized.
            int segCount = (SegmentCount / 2) + 1;
            for (int i = 0; i < segCount; i++)
            {
                for (int j = 0; j < segCount/2; j++)
                {
                    IwGridPoint p = grid[i, j];
                    IwGridPoint p1 = grid[i, segCount - j - 1];
                    grid[i, j] = p1;
                    grid[i, segCount - j - 1] = p;
                }
            }
        }

        public void ReverseRowsOfGrid(IwGridPoint[,] grid)
        {
            // Does the same reversal for rows, swapping row j with row segCount−1−j in every
            // column.
            int segCount = (SegmentCount / 2) + 1;
            for (int i = 0; i < segCount; i++)
            {
                for (int j = 0; j < segCount/2; j++)
                {
                    IwGridPoint p = grid[j, i];
                    IwGridPoint p1 = grid[segCount - j - 1, i];
                    grid[j, i] = p1;
                    grid[segCount - j - 1, i] = p;
                }
            }
        }

        public void MirrorGrid(IwGridPoint[,] grid)
        {
            // Transposes the quadrant in place by swapping [j,i] with [i,j]. Only pairs with i ≥ j
            // are visited, so each pair is swapped once and the diagonal is left unchanged.
            int segCount = (SegmentCount / 2) + 1;
            for (int i = 0; i < segCount; i++)
            {
                for (int j = 0; j < segCount; j++)
                {
                    if (i < j)
                        continue;
                    IwGridPoint p = grid[j, i];
                    IwGridPoint p1 = grid[i, j];
                    grid[j, i] = p1;
                    grid[i, j] = p;
                }
            }
        }

        private IwGridPoint[,] CombinePointGrids(IwGridPoint[,] grid01, IwGridPoint[,] grid12, IwGridPoint[,] grid23, IwGridPoint[,] grid30)
        {
            // Every quadrant grid has its shared corner [0,0] at the midpoint. The grids are
            // reoriented so that this corner lands on the center cell [n, n] of the combined grid.
            IwGridPoint[,] grid = new IwGridPoint[SegmentCount + 1, SegmentCount + 1];
            int segCount = (SegmentCount / 2) + 1;
            // Reversing grid01's rows and columns moves its center corner to [n, n], which places
            // it as the top-left block.
            ReverseRowsOfGrid(grid01);
            ReverseColumnsOfGrid(grid01);
            // grid12 is column-reversed and transposed to become the top-right block, and grid30
            // is row-reversed and transposed to become the bottom-left block. grid23 already has
            // its center at [0,0], which is where the bottom-right block starts.
            ReverseColumnsOfGrid(grid12);
            MirrorGrid(grid12);
            ReverseRowsOfGrid(grid30);
            MirrorGrid(grid30);

            for (int i = 0; i < segCount; i++)
            {
                for (int j = 0; j < segCount; j++)
                {
                    grid[i, j] = grid01[i, j];
                }
            }
            for (int i = 0; i < segCount; i++)
            {
                for (int j = 1; j < segCount; j++)
                {
                    // Column 0 of grid12 is skipped because it repeats grid01's last column. With
                    // SegmentCount 8, n = 4, so its columns 1–4 land at 5–8.
                    grid[i, j + (segCount - 1)] = grid12[i, j]; 
                }
            }
            // Rows starting at 1 skip the border row that grid30 and grid23 share with the blocks
            // above them. The combined grid fills completely when SegmentCount is even, since 2n +
            // 1 = SegmentCount + 1.
            for (int i = 1; i < segCount; i++)
            {
                for (int j = 0; j < segCount; j++)
                {
                    grid[i + (segCount - 1), j] = grid30[i, j]; 
                }
            }
            for (int i = 1; i < segCount; i++)
            {
                for (int j = 1; j < segCount; j++)
                {
                    grid[i + (segCount - 1), j + (segCount - 1)] = grid23[i, j]; 
                }
            }
            return grid;
        }
    }
}
