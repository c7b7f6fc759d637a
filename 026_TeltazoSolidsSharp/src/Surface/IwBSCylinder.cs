/*
 * Models a cylinder as a cone whose two radii are equal, and adds cylinder-specific operations on
 * top of the cone's placement, angle range, height and NURBS data. CoincidenceCheck decides
 * whether two cylinders lie on one surface with nested angle ranges, and UnionCoincidenceDomains
 * then rewrites both of them in place as one common cylinder. GlobalLineIntersect intersects a
 * line or ray with the surface and reports each hit as a line parameter plus NURBS u,v.
 * IsNurbSurfaceCylinder recognises a rational NURBS surface as a cylinder and attaches its NURBS
 * data. Parameters pass through a STEP form (u an angle in degrees, v a height along the axis) and
 * a NURBS form via the polar converter.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
    public class IwBSCylinder : IwBSCone
    {
        #region construction:

        /// <summary>
        /// Passes dRadius to the base as both radii, so bottom and top radius stay equal.
        /// </summary>
        public IwBSCylinder(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis, double dRadius,
            double dStartAngle, double dEndAngle, double dHeight, bool bSwapUV, bool bInsideOut, bool bMakeNurbGenCurve)
            : base(crOrigin, crXAxis, crYAxis, dRadius, dRadius, dStartAngle, dEndAngle, dHeight, bSwapUV, bInsideOut,
                bMakeNurbGenCurve)
        {
        }

        /// <summary>
        /// Shorter form that passes a zero after the radius to the base; CreateCanonical uses it
        /// and then calls MakeNurb itself.
        /// </summary>
        public IwBSCylinder(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis, double dRadius, bool bSwapUV,
            bool bInsideOut) : base(crOrigin, crXAxis, crYAxis, dRadius, 0, bSwapUV, bInsideOut)
        {
        }

        public IwBSCylinder(IwBSCylinder crCylinder) : base(crCylinder)
        {
        }

        /// <summary>
        /// The result is a new IwBSCylinder made by the copy constructor, handed back typed as
        /// IwSurface.
        /// </summary>
        public override void Copy(out IwSurface rpNewSurface)
        {
            var pNewCylinder = new IwBSCylinder(this);
            IwAssert.NotNull(pNewCylinder);
            rpNewSurface = pNewCylinder;
        }

        public static void CreateCanonical(IwAxis2Placement crOrigin, double dRadius, out IwBSCylinder rpNewCylinder)
        {
            // Takes the origin and axes from the placement, with both the swap and inside-out
            // flags off.
            rpNewCylinder = new IwBSCylinder(crOrigin.Origin, crOrigin.XAxis, crOrigin.YAxis, dRadius, false, false);
            IwAssert.NotNull(rpNewCylinder);
            // MakeNurb builds the NURBS form, so callers receive a surface that is ready to
            // evaluate.
            rpNewCylinder.MakeNurb();
        }

        /// <summary>
        /// Creates a full cylinder (STEP cylindrical surface, which is unbounded) whose axial range
        /// just covers the model bounding box.
        /// </summary>
        public static IwBSCylinder CreateCylinderUsingBoundingBox(IwAxis2Placement placement, double dRadius, IwExtent3d bbox)
        {
            CreateCanonical(placement, dRadius, out IwBSCylinder cylinder);
            cylinder.AdjustSTEPUVDomain(AxialDomainOverBox(placement, bbox));
            return cylinder;
        }

        #endregion

        #region Coincidence:

        /// <summary>
        /// Reports coincidence only if the radii match, both ends of the other cylinder's axis lie
        /// near this axis, and one angle range holds the other.
        /// </summary>
        public override void CoincidenceCheck(IwSurface crSurface, double d3DTolerance,
                out bool rbAreCoincident, out double rdMaxDistanceBetween, out bool rbOppositeOrientation)
        {
            // All outputs get defaults first, so every early return below reports "not
            // coincident".
            rbAreCoincident = false;
            rdMaxDistanceBetween = 0;
            rbOppositeOrientation = false;
            var pCylinder = crSurface as IwBSCylinder;
            // A surface that is not a cylinder is never coincident.
            if (pCylinder == null) return;

            // Radii compare by absolute difference; radii 10 and 10.0005 pass with a tolerance of
            // 0.001.
            if (Math.Abs(BottomRadius - pCylinder.BottomRadius) > d3DTolerance) return;

            IwVector3d vZAxis = m_vPosition.ZAxis, vXAxis = m_vPosition.XAxis, vOrigin = m_vPosition.Origin,
                vOtherZAxis = pCylinder.Position.ZAxis, vOtherXAxis = pCylinder.Position.XAxis, vOtherOrigin = pCylinder.Position.Origin,
                vOtherTopPt = vOtherOrigin + pCylinder.Height * vOtherZAxis;

            double dParam;
            // The out value is used as the distance from the other cylinder's bottom origin to
            // this axis. It also seeds rdMaxDistanceBetween, so even a failed check reports how
            // far apart the axes are.
            IwGeometryUtilities.LinePointDistance(vOrigin, vZAxis, vOtherOrigin, out dParam); 
            rdMaxDistanceBetween = dParam;
            if (dParam > d3DTolerance) return;

            // The other cylinder's top point is tested as well, so a tilted axis fails even when
            // its bottom lies on this axis.
            IwGeometryUtilities.LinePointDistance(vOrigin, vZAxis, vOtherTopPt, out dParam);

            if (rdMaxDistanceBetween < dParam) rdMaxDistanceBetween = dParam;
            if (dParam > d3DTolerance) return;

            rbOppositeOrientation = false;
            // The orientation counts as opposite when the two axes point in opposite directions.
            if (vZAxis.Dot(vOtherZAxis) < 0.0) rbOppositeOrientation = true;

            // Each inside-out flag flips the orientation once, so two inside-out cylinders cancel.
            // Negating vZAxis also changes the direction in which the angle at the
            // CCWAngleBetweenInRadians call is measured.
            if (m_bInsideOut)
            {
                vZAxis = -vZAxis;
                rbOppositeOrientation = !rbOppositeOrientation;
            }

            if (pCylinder.m_bInsideOut) rbOppositeOrientation = !rbOppositeOrientation;

            // Angle ranges are compared only when the X axes differ by more than 1e-6; otherwise
            // the method falls straight through to coincident.
            if (vXAxis.DistanceBetween(vOtherXAxis) > 1.0e-6)
            {
                var dAngBeg1 = StartAngleInDegrees;
                var dAngEnd1 = EndAngleInDegrees;

                var dAngBeg2 = pCylinder.StartAngleInDegrees;
                var dAngEnd2 = pCylinder.EndAngleInDegrees;

                var dAngle1 = dAngEnd1 - dAngBeg1;
                var dAngle2 = dAngEnd2 - dAngBeg2;

                double dOtherXAngleToThisX;
                // The counterclockwise angle from this X axis to the other X axis, turned into
                // degrees, moves the other range into this frame. For example, an offset of 90
                // turns an other-range of [0,180] into [90,270].
                vZAxis.CCWAngleBetweenInRadians(vXAxis, vOtherXAxis, out dOtherXAngleToThisX);
                var dOffset = dOtherXAngleToThisX * 180.0 / Math.PI;

                if (!rbOppositeOrientation)
                {
                    dAngBeg2 += dOffset;
                    // A single wrap brings the shifted value back into [0,360]. This is enough
                    // because the offset and the stored angles each lie within one turn.
                    if (dAngBeg2 > 360.0) dAngBeg2 -= 360.0;
                    if (dAngBeg2 < 0.0) dAngBeg2 += 360.0;

                    dAngEnd2 += dOffset;
                    if (dAngEnd2 > 360.0) dAngEnd2 -= 360.0;
                    if (dAngEnd2 < 0.0) dAngEnd2 += 360.0;
                }
                else
                {
                    // With opposite orientation the other's angles run the other way, so the
                    // offset is subtracted and begin and end are swapped.
                    dAngBeg2 -= dOffset;
                    if (dAngBeg2 > 360.0) dAngBeg2 -= 360.0;
                    if (dAngBeg2 < 0.0) dAngBeg2 = 360.0 + dAngBeg2;
                    dAngEnd2 -= dOffset;
                    if (dAngEnd2 > 360.0) dAngEnd2 -= 360.0;
                    if (dAngEnd2 < 0.0) dAngEnd2 = 360.0 + dAngEnd2;
                    var dSwap = dAngBeg2;
                    dAngBeg2 = dAngEnd2;
                    dAngEnd2 = dSwap;
                }


                // Both ranges become periodic extents with period 360 before the overlap and
                // containment tests.
                var oAnglePeriodicDomain1 = new IwPeriodicExtent1d(dAngBeg1, dAngEnd1, 360.0);
                var oAnglePeriodicDomain2 = new IwPeriodicExtent1d(dAngBeg2, dAngEnd2, 360.0);

                if (oAnglePeriodicDomain1.AreDisjoint(oAnglePeriodicDomain2)) return;

                // The wider range must contain both endpoints of the narrower one.
                if (dAngle1 >= dAngle2)
                {
                    if (!oAnglePeriodicDomain1.ContainsValue(dAngBeg2)) return;
                    if (!oAnglePeriodicDomain1.ContainsValue(dAngEnd2)) return;
                    // In this branch the shifted other range is also rejected if its begin ends up
                    // above its end.
                    if (dAngBeg2 > dAngEnd2) return;
                }
                else
                {
                    if (!oAnglePeriodicDomain2.ContainsValue(dAngBeg1)) return;
                    if (!oAnglePeriodicDomain2.ContainsValue(dAngEnd1)) return;
                    // These are the offsets of this range's ends from the other's. The test
                    // rejects the case where this range starts before the other and ends after it.
                    dAngBeg1 -= dAngBeg2;
                    dAngEnd1 -= dAngEnd2;
                    if ((dAngBeg1 < 0.0) && (dAngEnd1 > 0.0)) return;
                }
            }

            // Reached only after the radius, the axis checks and any angle checks have all passed.
            rbAreCoincident = true;
        }

        #endregion


        public void GetCanonical(ref IwAxis2Placement rOrigin, out double rdRadius)
        {
            rOrigin = m_vPosition;
            rdRadius = RadiusOfCylinder;
        }

        /// <summary>
        /// Returns the cone's bottom radius, which the full constructor also sets as the top
        /// radius.
        /// </summary>
        public double RadiusOfCylinder => BottomRadius;


        /// <summary>
        /// Clears rSolutions, then adds either one range solution, for a line parallel to the axis
        /// that lies on the surface, or one single-value solution per accepted root of a quadratic
        /// in the cylinder's local frame. Every solution holds the line parameter, NURBS u and
        /// NURBS v.
        /// </summary>
        public override void GlobalLineIntersect(IwExtent2d crUVDomain, IwVector3d crLinePoint,
           IwVector3d crLineVector, IwExtent1d? cpOptLineInterval, bool bFireRay, double dDistanceTolerance,
           IwSolutionArray rSolutions)
        {
            IwAssert.NotZeroVector(crLineVector);

            // The polar converter is set up lazily from an iso circle through the origin, because
            // the STEP/NURBS conversions below depend on it.
            if (!HavePolarConversion())
            {
                IwCurve pIsoCurve;
                CreateIsoCircleFromPoint(Position.Origin, dDistanceTolerance, out pIsoCurve);
                m_vPolarConverter.SetUpPolarConversion(pIsoCurve.GetNURBS(true), Position);
            }

            rSolutions.ReSet();

            var dHeight = Height;

            IwVector2d oUV1, oUV2;
            // The domain is converted to STEP form, so its y bounds are axial heights that the
            // parallel case can project onto the line.
            ConvertUVFromNURBSToSTEP(crUVDomain.Min, out oUV1);
            ConvertUVFromNURBSToSTEP(crUVDomain.Max, out oUV2);
            var oStepUVDomain = new IwExtent2d(oUV1, oUV2);

            IwAssert.IsTrue(oStepUVDomain.IsValid());

            if (bFireRay)
            {
                // A ray with no interval gets [0, very large], so only points at or ahead of
                // crLinePoint count.
                if (!cpOptLineInterval.HasValue) cpOptLineInterval = new IwExtent1d(0, 1.7976931348623158e+307);
            }

            var vDir = new IwVector3d(crLineVector);
            vDir.Unitize();

            var vNorm = Position.ZAxis;

            var dDot = vDir.Dot(vNorm);

            // The line counts as parallel when |dot| is within 1e-12 of 1. bNorm marks the case
            // where the line runs opposite to the axis.
            if (Math.Abs(Math.Abs(dDot) - 1.0) < 1.0e-12)
            {
                var bNorm = dDot < 0.0;

                // For a parallel line, the distance from crLinePoint to its closest axis point is
                // the distance from the whole line to the axis.
                var axisPoint = IwGeometryUtilities.LineClosestPoint(Position.Origin, vNorm, crLinePoint);
                var dDistSq = axisPoint.DistanceBetweenSquared(crLinePoint);

                // The distance from the axis is compared against the radius within the distance
                // tolerance.
                if (IwMath.AreSame(Math.Sqrt(dDistSq), RadiusOfCylinder, dDistanceTolerance))
                {
                    double dParam1;
                    // Projects the domain's lowest and highest axial points onto the line and
                    // clamps them to the interval if one was given.
                    IwGeometryUtilities.LineClosestPoint(crLinePoint, crLineVector, Position.Origin + oStepUVDomain.Min.y * Position.ZAxis, out dParam1);
                    if (cpOptLineInterval.HasValue) dParam1 = cpOptLineInterval.Value.ClampValue(dParam1);

                    double dParam2;
                    IwGeometryUtilities.LineClosestPoint(crLinePoint, crLineVector, Position.Origin + oStepUVDomain.Max.y * Position.ZAxis, out dParam2);
                    if (cpOptLineInterval.HasValue) dParam2 = cpOptLineInterval.Value.ClampValue(dParam2);
                    // On an antiparallel line, height falls as the parameter rises, so swapping
                    // makes dParam1 the smaller value. For example, a line starting at height 0
                    // going down with heights [0,10] gives 0 and -10, which become -10 and 0.
                    if (bNorm) IwMath.Swap(ref dParam1, ref dParam2);

                    var oIntPoint1 = crLinePoint + dParam1 * crLineVector;
                    var oOriginVec = oIntPoint1 - Position.Origin;

                    // U is the counterclockwise angle of the start point about Z from the X axis,
                    // shifted into [0,360).
                    var dUClip = Position.ZAxis.CCWAngleBetweenInDegrees(Position.XAxis, oOriginVec);
                    if (dUClip < 0) dUClip += 360.0;

                    double dStartVParam = 0, dEndVParam = 0;

                    if (!cpOptLineInterval.HasValue)
                    {
                        dStartVParam = oStepUVDomain.Min.y;
                        dEndVParam = oStepUVDomain.Max.y;
                    }
                    else
                    {
                        var oTestPoint1 = crLinePoint + cpOptLineInterval.Value.Min * crLineVector;
                        var oTestPoint2 = crLinePoint + cpOptLineInterval.Value.Max * crLineVector;

                        // Because && binds tighter than ||, this reads "clamped to Min, or clamped
                        // to Max on an antiparallel line". In either case the clamped interval end
                        // is projected onto the axis to get the v bound.
                        if (IwMath.AreSame(dParam1, cpOptLineInterval.Value.Min) ||
                            IwMath.AreSame(dParam1, cpOptLineInterval.Value.Max) && bNorm)
                        {
                            IwGeometryUtilities.LineClosestPoint(Position.Origin, vNorm, oTestPoint1, out dStartVParam);
                        }
                        else
                        {
                            dStartVParam = oStepUVDomain.Min.y;
                        }

                        if (IwMath.AreSame(dParam2, cpOptLineInterval.Value.Max) ||
                            IwMath.AreSame(dParam2, cpOptLineInterval.Value.Min) && bNorm)
                        {
                            IwGeometryUtilities.LineClosestPoint(Position.Origin, vNorm, oTestPoint2, out dEndVParam);
                        }
                        else
                        {
                            dEndVParam = oStepUVDomain.Max.y;
                        }

                        // The two v values are ordered so that the start is the larger.
                        if (dStartVParam < dEndVParam) IwMath.Swap(ref dStartVParam, ref dEndVParam);
                    }

                    var oNurbUV1 = new IwVector2d(dUClip, dStartVParam);
                    var oNurbUV2 = new IwVector2d(dUClip, dEndVParam);

                    ConvertUVFromSTEPToNURBS(oNurbUV1, ref oNurbUV1);
                    ConvertUVFromSTEPToNURBS(oNurbUV2, ref oNurbUV2);

                    // A range solution covers the segment of the line lying on the surface: the
                    // line parameter, u and v at each end.
                    var oTempSolution = default(IwSolution);
                    oTempSolution.m_eSolutionType = IwSolutionType.RangeOfValues;
                    oTempSolution.m_lNumVariables = 3;
                    oTempSolution.m_lNumObjects = 0;
                    oTempSolution.m_vStart[0] = dParam1;
                    oTempSolution.m_vStart[1] = oNurbUV1.x;
                    oTempSolution.m_vStart[2] = oNurbUV1.y;
                    oTempSolution.m_vEnd[0] = dParam2;
                    oTempSolution.m_vEnd[1] = oNurbUV2.x;
                    oTempSolution.m_vEnd[2] = oNurbUV2.y;

                    rSolutions.Add(oTempSolution);
                }

                // The parallel case ends here whether or not the line lay on the surface.
                return;
            }

            // Moves the line into the cylinder's local frame, where the axis is z and the surface
            // is x²+y²=r².
            var oLocationSys = new IwAxis2Placement(false);
            Position.Invert(ref oLocationSys);

            var vTransLinePt = oLocationSys.TransformPoint(crLinePoint);
            var vTransLineVec = oLocationSys.TransformVector(crLineVector);

            var dCoeff = new double[3];
            var dLineParam = new double[2];

            // Substituting p+t·d gives c0 + c1·t + c2·t² = 0. For example, r=1, p=(-2,0,z),
            // d=(1,0,0) gives 3 − 4t + t² = 0, with roots t=1 and t=3 at x=-1 and x=1.
            dCoeff[0] = vTransLinePt.x * vTransLinePt.x + vTransLinePt.y * vTransLinePt.y - RadiusOfCylinder * RadiusOfCylinder;
            dCoeff[1] = 2.0 * (vTransLineVec.x * vTransLinePt.x + vTransLineVec.y * vTransLinePt.y);
            dCoeff[2] = vTransLineVec.x * vTransLineVec.x + vTransLineVec.y * vTransLineVec.y;

            int iNoOfRoots;
            // The tolerance is squared before it is passed to the quadratic solver.
            IwPolynomial.SolveQuadricEqn(dCoeff, dDistanceTolerance * dDistanceTolerance, out iNoOfRoots, dLineParam);

            var dLeastDistance = 1.7976931348623158e+307;

            for (var i = 0; i < iNoOfRoots; i++)
            {
                var vXSectBasePt = vTransLinePt + dLineParam[i] * vTransLineVec;
                // Roots outside the axial span [0, Height], with 1e-12 slack, are skipped.
                if (vXSectBasePt.z < -1.0e-12) continue;
                if (vXSectBasePt.z > dHeight + 1.0e-12) continue;

                if (cpOptLineInterval.HasValue)
                {
                    if (!cpOptLineInterval.Value.ContainsValue(dLineParam[i])) continue;
                }

                var oClipNorm = new IwExtent1d(-1.0, 1.0);

                // acos of x/r gives the angle in [0,180], and the clamp guards against rounding
                // beyond ±1. A negative y mirrors the angle, so (0,-r) gives acos 0 = 90, then
                // 270.
                var dUClip = IwMath.RadiansToDegrees(Math.Acos(oClipNorm.ClampValue(vXSectBasePt.x / RadiusOfCylinder)));
                if (Math.Asin(oClipNorm.ClampValue(vXSectBasePt.y / RadiusOfCylinder)) < 0.0) dUClip = 360.0 - dUClip;

                var oClipUV = new IwVector2d(dUClip, vXSectBasePt.z);
                // The STEP u,v is clamped to the analytic domain and then converted to NURBS.
                // dDist measures how far the surface point at the clamped u,v lies from the hit on
                // the line, and it is stored as the solution value.
                oClipUV = m_vAnalUVDomain.ClampPoint2d(oClipUV);

                ConvertUVFromSTEPToNURBS(oClipUV, ref oClipUV);

                var vModelXSectPt = crLinePoint + dLineParam[i] * crLineVector;
                IwVector3d vPt;
                EvaluatePoint(oClipUV, out vPt);
                var dDist = vModelXSectPt.DistanceBetween(vPt);


                var oTempSolution = default(IwSolution);
                oTempSolution.m_eSolutionType = IwSolutionType.SingleValue;
                oTempSolution.m_lNumObjects = 0;
                oTempSolution.m_lNumVariables = 3;
                oTempSolution.m_vStart[0] = dLineParam[i];
                oTempSolution.m_vStart[1] = oClipUV.x;
                oTempSolution.m_vStart[2] = oClipUV.y;
                oTempSolution.m_vStart.m_dSolutionValue = dDist;

                // For a ray, the first root is appended. A later root with a smaller dDist
                // overwrites slot 0, and one that is not smaller is appended after it.
                if (bFireRay && dDist < dLeastDistance)
                {
                    dLeastDistance = dDist;

                    if (rSolutions.Size > 0)
                    {
                        rSolutions[0] = oTempSolution;
                        continue;
                    }
                }

                rSolutions.Add(oTempSolution);
            }
        }

        public override bool IsCylinder()
        {
            return true;
        }

        /// <summary>
        /// Accepts a rational surface whose degrees sum to 3, with at most two control points in
        /// any linear direction. The arcs at both ends of the linear direction must match in
        /// angles, X axis and radius, and their centres must be offset along the arc normal. On
        /// success it returns a cylinder that carries the input's NURBS data.
        /// </summary>
        public static bool IsNurbSurfaceCylinder(IwBSplineSurface pNurbSurface,
            out IwBSCylinder rpCylinder, double dToleranceScale)
        {
            rpCylinder = null;

            var pNurbSrf = pNurbSurface;

            var iUDegree = pNurbSrf.GetDegree(IwSrfParamType.UDirection);
            var iVDegree = pNurbSrf.GetDegree(IwSrfParamType.VDirection);

            if (iUDegree + iVDegree != 3) return false;
            if (!pNurbSrf.IsRational()) return false;
            if (iUDegree == 1 && pNurbSrf.GetNumberControlPoints(IwSrfParamType.UDirection) > 2) return false;
            if (iVDegree == 1 && pNurbSrf.GetNumberControlPoints(IwSrfParamType.VDirection) > 2) return false;

            var oNatDomain = pNurbSrf.NaturalUVDomain;

            IwVector3d vSrfPt1, vSrfPt2;
            vSrfPt1 = vSrfPt2 = new IwVector3d();

            pNurbSrf.EvaluatePoint(oNatDomain.Min, out vSrfPt1);
            pNurbSrf.EvaluatePoint(oNatDomain.Max, out vSrfPt2);

            // The noise tolerance grows with model size. With a scale of 1 and both corner points
            // at a maximum dimension of 50, it is 1e-10·101 ≈ 1.01e-8.
            var dNoise = dToleranceScale * 1.0e-12 * 100.0 * (1.0 + vSrfPt1.MaxDimension + vSrfPt2.MaxDimension);

            double dStartRadius, dEndRadius, dStartAngle, dEndAngle, dAngle, dOtherAngle, dHeight;
            const double dDomainTol = 1.0e-06;

            var bReversed = false;

            IwCurve pCircEnd = null, pCircBeg = null;

            var oCircPosEnd = new IwAxis2Placement(false);
            var oCircPosBeg = new IwAxis2Placement(false);

            IwSrfParamType iTransDir;
            double dCheckBeg, dCheckEnd;

            // When U is the linear direction, bReversed is set; it is later passed as the swap-UV
            // argument.
            if (iUDegree == 1)
            {
                bReversed = true;
                iTransDir = IwSrfParamType.UDirection;
                dCheckBeg = oNatDomain.Min.x;
                dCheckEnd = oNatDomain.Max.x;
            }
            else
            {
                iTransDir = IwSrfParamType.VDirection;
                dCheckBeg = oNatDomain.Min.y;
                dCheckEnd = oNatDomain.Max.y;
            }

            // Iso curves taken at both ends of the linear direction run along the curved
            // direction, where the arcs are expected.
            pNurbSrf.CreateIsoParametricCurve(iTransDir, dCheckEnd, 0.0, out pCircEnd);

            if (pCircEnd.IsDegenerate(dNoise)) return false;

            if (!pCircEnd.IsArc(5, dNoise, ref oCircPosEnd, out dStartRadius, out dStartAngle, out dAngle)) return false;
            // An arc whose end value minus start value is under 5 is rejected.
            if (dAngle - dStartAngle < 5) return false;

            pNurbSrf.CreateIsoParametricCurve(iTransDir, dCheckBeg, 0.0, out pCircBeg);

            if (pCircBeg.IsDegenerate(dNoise)) return false;

            if (!pCircBeg.IsArc(5, dNoise, ref oCircPosBeg, out dEndRadius, out dEndAngle, out dOtherAngle)) return false;

            // Both arcs must share their start and end values to within 1e-6.
            if (Math.Abs(dStartAngle - dEndAngle) > dDomainTol || Math.Abs(dAngle - dOtherAngle) > dDomainTol) return false;

            var vOrigin = oCircPosEnd.Origin;
            var vXAxis = oCircPosEnd.XAxis;

            double dAngBetween;
            vXAxis.AngleBetweenInRadians(oCircPosBeg.XAxis, out dAngBetween);

            if (Math.Abs(dAngBetween) > dDomainTol) return false;

            var vPt2 = oCircPosBeg.Origin;

            // The offset from the begin arc's centre to the end arc's centre gives both the axis
            // direction and the height; a zero length is rejected.
            var vYAxis = vOrigin - vPt2;
            dHeight = vYAxis.Length();

            if (dHeight < 1.0e-12) return false;

            vYAxis.Unitize();

            if (!vYAxis.IsParallelTo(oCircPosBeg.ZAxis, dDomainTol)) return false;

            var bSwapUVFlag = false;
            // If the axis points against the begin arc's normal, this flag is set; it is passed as
            // the bInsideOut argument.
            if (vYAxis.Dot(oCircPosBeg.ZAxis) < 0.0) bSwapUVFlag = true;

            var vCross = vYAxis * vXAxis;

            // The two radii must agree to within the noise tolerance.
            if (Math.Abs(dEndRadius - dStartRadius) < dNoise)
            {
                dStartRadius = dEndRadius;
            }
            else
            {
                return false;
            }

            // The begin arc's centre becomes the origin and dAngle becomes the end angle. The last
            // argument turns off the generator-curve option.
            rpCylinder = new IwBSCylinder(vPt2, vXAxis, vCross,
                dEndRadius, dStartAngle, dAngle, dHeight,
                bReversed, bSwapUVFlag, false);

            if (rpCylinder == null) return false;

            // Without a generator curve the candidate is discarded and the method reports failure.
            if (rpCylinder.m_pGenCurve == null)
            {
                rpCylinder = null;
                return false;
            }

            // The cylinder takes over the input's NURBS data, so it keeps the input's
            // parameterisation rather than the one built from its own constructor arguments.
            rpCylinder.SetFromNurbs(new IwNurbsSurface(pNurbSrf.NurbPointer));

            pNurbSrf.Notify(IwNotifyOperation.CopyNotification, rpCylinder, null);

            // If conversion is not yet possible, the polar converter is set up from the begin arc.
            if (!rpCylinder.m_vPolarConverter.IsPolarConversionPossible())
            {
                rpCylinder.m_vPolarConverter.SetUpPolarConversion(pCircBeg.GetNURBS(true), rpCylinder.m_vPosition);
            }

            return true;
        }

        /// <summary>
        /// Rotates this cylinder's placement about its own axis through its origin, builds a
        /// canonical cylinder of the same radius there, and gives it this cylinder's STEP domain.
        /// </summary>
        public void RotationAboutAxisZ(double dAngleDeg, IwBSCylinder rpNewCylinder)
        {
            var vRotationAxis = new IwAxis2Placement(false);
            vRotationAxis.RotateAboutAxisAtPointDegrees(dAngleDeg, m_vPosition.Origin, m_vPosition.ZAxis);

            var vNewCylinderOrigin = new IwAxis2Placement(false);
            m_vPosition.TransformAxis2Placement(vRotationAxis, ref vNewCylinderOrigin);

            CreateCanonical(vNewCylinderOrigin, RadiusOfCylinder, out rpNewCylinder);

            rpNewCylinder.AdjustSTEPUVDomain(STEPUVDomain);
        }

        /// <summary>
        /// Builds an IwCylinder from the same placement, radius, angles, height and flags, and
        /// always reports success.
        /// </summary>
        public override bool TryConvertToFullAnalytics(out IwAnalyticSurface rpAnalyticSurface)
        {
            rpAnalyticSurface = null;

            var vPeriodicUVDomain = PeriodicUVDomain;

            var dStartAng = StartAngleInDegrees;
            var dEndAng = EndAngleInDegrees;
            var dHeight = Height;

            double dRadius;
            var vOrigin = new IwAxis2Placement(false);

            GetCanonical(ref vOrigin, out dRadius);

            rpAnalyticSurface = new IwCylinder(vOrigin.Origin, vOrigin.XAxis, vOrigin.YAxis, dRadius,
                dStartAng, dEndAng, dHeight, SwapUVFlag, InsideOutFlag);

            return true;

        }

        /// <summary>
        /// Turns both cylinders into the same cylinder covering both axial spans and one angle
        /// range. The cylinders are edited in place after pre-edit notifications.
        /// </summary>
        public override void UnionCoincidenceDomains(IwSurface pSurface, out bool rbSuccess)
        {
            rbSuccess = false;
            var pCylinder = pSurface as IwBSCylinder;
            if (pCylinder == null) return;

            Notify(IwNotifyOperation.PreEditNotification, null, null);
            pCylinder.Notify(IwNotifyOperation.PreEditNotification, null, null);

            IwVector3d vZAxis = m_vPosition.ZAxis, vXAxis = m_vPosition.XAxis, vYAxis = m_vPosition.YAxis,
                vOrigin = m_vPosition.Origin, vTopPt = vOrigin + Height * vZAxis,
                vOtherZAxis = pCylinder.Position.ZAxis, vOtherXAxis = pCylinder.Position.XAxis, vOtherYAxis = pCylinder.Position.YAxis,
                vOtherOrigin = pCylinder.Position.Origin, vOtherTopPt = vOtherOrigin + pCylinder.Height * vOtherZAxis;
            double dParam1, dParam2;

            // Projects the other cylinder's bottom and top onto this axis. If this cylinder has
            // height 10 and the other projects to 8..15, the union spans 0..15. A projection of
            // -3..4 gives -3..10: the origin moves down 3 and the height becomes 13.
            IwGeometryUtilities.LineClosestPoint(vOrigin, vZAxis, vOtherOrigin, out dParam1);
            IwGeometryUtilities.LineClosestPoint(vOrigin, vZAxis, vOtherTopPt, out dParam2);

            var dHeightMin = 0.0;
            dHeightMin = Math.Min(Math.Min(dParam1, dParam2), dHeightMin);

            var dHeightMax = Height;
            dHeightMax = Math.Max(Math.Max(dParam1, dParam2), dHeightMax);

            var vUnionOrigin = vOrigin + dHeightMin * vZAxis;

            // When the X axes agree, the union takes the smaller start angle and the larger end
            // angle.
            double dAngBeg = Math.Min(StartAngleInDegrees, pCylinder.StartAngleInDegrees),
                dAngEnd = Math.Max(EndAngleInDegrees, pCylinder.EndAngleInDegrees);

            // When the X axes differ, the union keeps the wider angle range whole. If the other's
            // range is wider, its axes, swap flag and inside-out flag are copied onto this
            // cylinder as well.
            if (vXAxis.DistanceBetween(vOtherXAxis) > 1.0e-6)
            {
                var dAngBeg1 = StartAngleInDegrees;
                var dAngEnd1 = EndAngleInDegrees;

                var dAngBeg2 = pCylinder.StartAngleInDegrees;
                var dAngEnd2 = pCylinder.EndAngleInDegrees;

                var dAngle1 = dAngEnd1 - dAngBeg1;
                var dAngle2 = dAngEnd2 - dAngBeg2;

                if (dAngle1 >= dAngle2)
                {
                    dAngBeg = StartAngleInDegrees;
                    dAngEnd = EndAngleInDegrees;
                }
                else
                {
                    dAngBeg = pCylinder.StartAngleInDegrees;
                    dAngEnd = pCylinder.EndAngleInDegrees;

                    vXAxis = vOtherXAxis;
                    vYAxis = vOtherYAxis;
                    SwapUVFlag = pCylinder.SwapUVFlag;
                    m_bInsideOut = pCylinder.m_bInsideOut;
                }

            }

            // Two identical temporaries are built, so each target receives its own NURBS and
            // generator-curve objects.
            var pNewCylinderThis = new IwBSCylinder(vUnionOrigin, vXAxis, vYAxis,
                BottomRadius, dAngBeg, dAngEnd, dHeightMax - dHeightMin, SwapUVFlag, m_bInsideOut, m_bMakeNurbGenCurve);
            pNewCylinderThis.MakeNurb();

            var pNewCylinderOther = new IwBSCylinder(vUnionOrigin, vXAxis, vYAxis,
                BottomRadius, dAngBeg, dAngEnd, dHeightMax - dHeightMin, SwapUVFlag, m_bInsideOut, m_bMakeNurbGenCurve);
            pNewCylinderOther.MakeNurb();

            // NURBS data is exchanged with the temporaries, and the fields that follow are copied
            // over. The generator curves are swapped so that the old ones end up in the
            // temporaries.
            SwapNurbs(pNewCylinderThis);
            pCylinder.SwapNurbs(pNewCylinderOther);

            m_eUKnotType = pNewCylinderThis.m_eUKnotType;
            pCylinder.m_eUKnotType = pNewCylinderOther.m_eUKnotType;

            m_eVKnotType = pNewCylinderThis.m_eVKnotType;
            pCylinder.m_eVKnotType = pNewCylinderOther.m_eVKnotType;

            m_eBSplineSurfaceForm = pNewCylinderThis.m_eBSplineSurfaceForm;
            pCylinder.m_eBSplineSurfaceForm = pNewCylinderOther.m_eBSplineSurfaceForm;

            var pSwapSave = m_pGenCurve;
            m_pGenCurve = pNewCylinderThis.m_pGenCurve;
            pNewCylinderThis.m_pGenCurve = pSwapSave;

            pSwapSave = pCylinder.m_pGenCurve;
            pCylinder.m_pGenCurve = pNewCylinderOther.m_pGenCurve;
            pNewCylinderOther.m_pGenCurve = pSwapSave;

            m_bPlanarGenerator = pNewCylinderThis.m_bPlanarGenerator;
            pCylinder.m_bPlanarGenerator = pNewCylinderThis.m_bPlanarGenerator;

            m_vPosition = pNewCylinderThis.m_vPosition;
            pCylinder.m_vPosition = pNewCylinderOther.m_vPosition;

            m_vAnalUVDomain = pNewCylinderThis.m_vAnalUVDomain;
            pCylinder.m_vAnalUVDomain = pNewCylinderOther.m_vAnalUVDomain;

            m_vPolarConverter = pNewCylinderThis.m_vPolarConverter;
            pCylinder.m_vPolarConverter = pNewCylinderOther.m_vPolarConverter;

            m_dBotRadius = pNewCylinderThis.m_dBotRadius;
            pCylinder.m_dBotRadius = pNewCylinderOther.m_dBotRadius;

            m_dSemiAngle = pNewCylinderThis.m_dSemiAngle;
            pCylinder.m_dSemiAngle = pNewCylinderOther.m_dSemiAngle;
 
            // Reassigned from the temporary, which was built from this object's flag, including
            // any value copied from the other cylinder above.
            m_bInsideOut = pNewCylinderThis.m_bInsideOut;
            pCylinder.m_bInsideOut = pNewCylinderOther.m_bInsideOut;


            rbSuccess = true;
        }
    }
}
