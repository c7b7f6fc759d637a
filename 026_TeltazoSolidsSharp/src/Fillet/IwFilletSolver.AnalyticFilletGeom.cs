/*
 * Builds the fillet surface and its two rail curves for a solver that works on two offset
 * surfaces. CalcSurfaceFilletGeom finds one point where the offset surfaces meet. It starts from
 * two UV guesses and, if that fails, refines them by alternating closest-point solves. It then
 * traces the intersection from that point, gives each rail a UV line at a V boundary of the fillet
 * surface, and splits and trims the result. The plane, cylinder and torus-or-cone builders read
 * the first and last entries of rTsectPnts and build a bilinear patch or a surface of revolution
 * directly. They return Error when their edge or generator checks fail or when anything throws.
 * Rail points come from evaluating between SetSurfacesToZeroOffset and ReloadSurfaceOffsets, so
 * they lie on the base surfaces, while center points are evaluated with offsets in force.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Fillet
{

    #region IwFilletSolver class

    /// <summary>Base class for fillet solvers.</summary>
    public abstract partial class IwFilletSolver : IwAObject
    {
        /// <summary>Calculate surface fillet.</summary>
        public virtual void CalcSurfaceFilletGeom(IwVector2d sUVGuess1, IwVector2d sUVGuess2, IwBoundaryTrimmingType eTrimType)
        {
            IwOffsetSurface pOffsetSurface = GetSurface(0);
            IwOffsetSurface pOffsetSurface2 = GetSurface(1);
            IwSurface baseSurface1 = pOffsetSurface.BaseSurface;
            IwAssert.NotNull(baseSurface1);
            IwSurface baseSurface2 = pOffsetSurface2.BaseSurface;
            IwAssert.NotNull(baseSurface2);

            IwExtent2d domain1 = baseSurface1.NaturalUVDomain;
            IwExtent2d domain2 = baseSurface2.NaturalUVDomain;
            IwTsectPnt startPnt = new IwTsectPnt();
            // Slot [i,0] holds the UV guess on surface i, and slot [i,1] is zeroed for both
            // surfaces.
            startPnt.m_vUVCurvePV[0, 0] = sUVGuess1;
            startPnt.m_vUVCurvePV[0, 1] = new IwVector2d(0.0, 0.0);
            startPnt.m_vUVCurvePV[1, 0] = sUVGuess2;
            startPnt.m_vUVCurvePV[1, 1] = new IwVector2d(0.0, 0.0);
            IwVector3d point1 = default(IwVector3d);
            IwVector3d point2 = default(IwVector3d);
            pOffsetSurface.EvaluatePoint(sUVGuess1, out point1);
            pOffsetSurface2.EvaluatePoint(sUVGuess2, out point2);
            // The 3D seed is the midpoint of the two guessed points on the offset surfaces.
            startPnt.m_v3DCurvePV[0] = (point1 + point2) / 2.0;
            IwVector3d normal1 = default(IwVector3d);
            IwVector3d normal2 = default(IwVector3d);
            pOffsetSurface.EvaluateNormal(sUVGuess1, true, true, out normal1);
            pOffsetSurface2.EvaluateNormal(sUVGuess2, true, true, out normal2);
            // The second 3D entry is the product of the two unit normals. Its squared length must
            // not fall below 1E-24, which is a magnitude of 1E-12, or the assertion fires.
            startPnt.m_v3DCurvePV[1] = normal1 * normal2;
            if (startPnt.m_v3DCurvePV[1].LengthSquared() < 1E-24)
            {
                IwAssert.Fails();
            }
            // stepSize is passed by ref, so the retry below starts from whatever step the first
            // StepSolve left behind.
            double stepSize = 0.0001;
            bool bSolved;
            bool bStepFlag1;
            bool bStepFlag2;
            IwTsectPnt solvedPnt = new IwTsectPnt();
            StepSolve(startPnt, ref stepSize, domain1, domain2, out bSolved, out bStepFlag1, out bStepFlag2, solvedPnt);
            if (!bSolved)
            {
                IwSolution sol = default(IwSolution);
                // Three rounds of alternating projection: the point on surface 2 is pulled onto
                // surface 1, then the updated surface 1 point is pulled onto surface 2. A failed
                // solve keeps the previous UV, and sol is reused across all six calls.
                for (int i = 0; i < 3; i++)
                {
                    IwVector3d pointOnSurface2 = default(IwVector3d);
                    IwVector3d pointOnSurface1 = default(IwVector3d);
                    pOffsetSurface2.EvaluatePoint(startPnt.m_vUVCurvePV[1, 0], out pointOnSurface2);
                    pOffsetSurface.LocalPointSolve(domain1, IwSolverOperationType.Minimize, pointOnSurface2, startPnt.m_vUVCurvePV[0, 0], out bool bSolve, ref sol);
                    if (bSolve)
                    {
                        startPnt.m_vUVCurvePV[0, 0] = new IwVector2d(sol.m_vStart[0], sol.m_vStart[1]);
                    }
                    pOffsetSurface.EvaluatePoint(startPnt.m_vUVCurvePV[0, 0], out pointOnSurface1);
                    pOffsetSurface2.LocalPointSolve(domain2, IwSolverOperationType.Minimize, pointOnSurface1, startPnt.m_vUVCurvePV[1, 0], out bSolve, ref sol);
                    if (bSolve)
                    {
                        startPnt.m_vUVCurvePV[1, 0] = new IwVector2d(sol.m_vStart[0], sol.m_vStart[1]);
                    }
                }
                // A second failure returns with no fillet geometry set up, so callers see no error
                // status here.
                StepSolve(startPnt, ref stepSize, domain1, domain2, out bSolved, out bStepFlag1, out bStepFlag2, solvedPnt);
                if (!bSolved)
                {
                    return;
                }
            }
            // The single solved point is the only seed passed to DoPointIntersection below.
            IwTArray<IwTsectPnt> tsectPnts = new IwTArray<IwTsectPnt>(4);
            tsectPnts.Add(solvedPnt);
            // The domains are updated with SurfaceExtensionFactor only after the start point is
            // found, so the start search stayed inside the natural domains while tracing can use
            // the updated ones.
            SetupOffsetExtension(baseSurface1, ref domain1, SurfaceExtensionFactor);
            SetupOffsetExtension(baseSurface2, ref domain2, SurfaceExtensionFactor);
            if (m_vFilletGeoms.Size == 0)
            {
                return;
            }
            // Exactly one fillet geometry is expected here; zero already returned above.
            IwAssert.IsTrue(m_vFilletGeoms.Size == 1);
            IwFilletGeom filletGeom = m_vFilletGeoms[0];
            filletGeom.FilletGeomType = IwFilletGeomType.IW_FG_SURFACE;
            IwFilletBrep pseudoBrep = m_pExecutive.PseudoBrep;
            IwFace[] originalFaces = new IwFace[2];
            // Each original face is the owner of a base surface. The C# cast throws if that owner
            // is not an IwFace, and this method has no catch.
            originalFaces[0] = (IwFace)pOffsetSurface.BaseSurface.SurfaceOwner;
            IwAssert.NotNull(originalFaces[0]);
            originalFaces[1] = (IwFace)pOffsetSurface2.BaseSurface.SurfaceOwner;
            IwAssert.NotNull(originalFaces[1]);
            // Rail j is created in the pseudo brep and bound to the face of surface j, so rail
            // index and surface index match.
            for (int j = 0; j < 2; j++)
            {
                IwFilletEdge pEdge = null;
                filletGeom.MakeRailEdge(pseudoBrep, j, out pEdge);
                pEdge.SetOriginalFace(originalFaces[j]);
            }
            // The fillet surface is read from filletGeom after this intersection runs, and the
            // assertion below requires that it has been set by then.
            IwFilletIntersection intersection = new IwFilletIntersection(pOffsetSurface, domain1, pOffsetSurface2, domain2, this, null);
            IwBSplineCurve pCommonCurve3D = null;
            IwBSplineCurve pCommonCurveUV = null;
            double approxTol = ApproximationTol;
            double angleTol = AngleTolerance;
            intersection.DoPointIntersection(tsectPnts, true, true, null, approxTol, angleTol, out pCommonCurve3D, out pCommonCurveUV, out var _, out IwTsectCurveType tsectType, out double tbnext);
            IwBSplineSurface pFilletSurface = filletGeom.FilletSurface;
            IwAssert.NotNull(pFilletSurface);
            // The degeneracy check runs before the fillet domain is read, because the domain used
            // for the rails must be the one left after the check.
            my_check_n_fix_fillet_degeneracy(approxTol, filletGeom);
            IwExtent2d filletDomain = pFilletSurface.NaturalUVDomain;
            IwVector2d max = filletDomain.Max;
            IwVector2d min = filletDomain.Min;
            // Rail 0 lies at the fillet surface's V minimum and rail 1 at its V maximum.
            double[] railV = new double[2]
            {
            filletDomain.Min.y,
            filletDomain.Max.y
            };
            for (int k = 0; k < 2; k++)
            {
                IwFilletEdge rail = filletGeom.GetRail(k);
                // Each UV rail is a straight line across the full U range at constant V. For
                // example, a domain of U [0,1] and V [0,2] gives rail 0 from (0,0) to (1,0) and
                // rail 1 from (0,2) to (1,2).
                IwVector3d pControl = new IwVector3d(min.x, railV[k], 0.0);
                IwVector3d pControl2 = new IwVector3d(max.x, railV[k], 0.0);
                IwBSplineCurve pCurve = null;
                IwBSplineCurve.CreateLineSegment(2, pControl, pControl2, out pCurve);
                IwAssert.NotNull(pCurve);
                IwExtent1d paramInterval = new IwExtent1d(min.x, max.x);
                // Reparameterizing to [min.x, max.x] makes the curve parameter equal to the
                // surface U value.
                pCurve.EditParameterization(paramInterval);
                ((IwFilletEdgeuse)rail.PrimaryEdgeuse).CurveUV = pCurve;
            }
            // Splits and trims fillet geometry 0, the only one this method allows.
            SplitAndTrimFilletSurface(0, eTrimType);
        }

        /// <summary>Calculates plane fillet.</summary>
        public virtual IwStatus CalcPlaneFilletGeom(IwTArray<IwTsectPnt> rTsectPnts, IwFilletGeom pFilletGeom)
        {
            try
            {
                IwCurve pCurve = this.GetEdgeuse(0).Edge.Curve;
                IwAssert.NotNull(pCurve);
                double sTol = 1E-08;
                IwVector3d pDir;
                IwVector3d lineDir;

                // A plane fillet is built only for a Linear generator along an edge that is a line
                // within 1E-08. Any other case returns Error without changing the fillet.
                if (m_pFSG.FilletSurfaceGeneratorType != IwFilletSurfaceGeneratorType.Linear
                    || !pCurve.IsLine(3, sTol, out pDir, out lineDir))
                {
                    return IwStatus.Error;
                }

                // Only the first and last intersection points are used; the points in between do
                // not affect the plane.
                int index = rTsectPnts.Size - 1;
                IwOffsetSurface pOffsetSurface = GetSurface(0);
                IwOffsetSurface pOffsetSurface2 = GetSurface(1);
                IwVector2d sTartUV = rTsectPnts[0].m_vUVCurvePV[0, 0];
                IwVector2d sTartUV2 = rTsectPnts[0].m_vUVCurvePV[1, 0];
                IwVector2d itsectUV = rTsectPnts[index].m_vUVCurvePV[0, 0];
                IwVector2d itsectUV2 = rTsectPnts[index].m_vUVCurvePV[1, 0];
                IwVector3d startPoint1 = default(IwVector3d);
                IwVector3d startPoint2 = default(IwVector3d);
                IwVector3d endPoint1 = default(IwVector3d);
                IwVector3d endPoint2 = default(IwVector3d);
                // The corners are evaluated at zero offset so they lie on the base surfaces, and
                // the offsets are restored right after.
                SetSurfacesToZeroOffset();
                pOffsetSurface.EvaluatePoint(sTartUV, out startPoint1);
                pOffsetSurface2.EvaluatePoint(sTartUV2, out startPoint2);
                pOffsetSurface.EvaluatePoint(itsectUV, out endPoint1);
                pOffsetSurface2.EvaluatePoint(itsectUV2, out endPoint2);
                ReloadSurfaceOffsets();
                // One extension vector, taken from surface 1's span and scaled by the factor,
                // moves both rails by the same amount. For example, a span of length 10 with
                // factor 0.1 moves each extended end by 1.
                IwVector3d extension = (endPoint1 - startPoint1) * m_dSurfaceExtensionFactor;
                if (m_bExtendBefore)
                {
                    startPoint1 -= extension;
                    startPoint2 -= extension;
                }
                if (m_bExtendAfter)
                {
                    endPoint1 += extension;
                    endPoint2 += extension;
                }
                IwBSplineSurface pSurface = null;
                IwBSplineSurface.CreateBilinearSurface(startPoint1, endPoint1, startPoint2, endPoint2, out pSurface);
                IwAssert.NotNull(pSurface);
                // A null pFilletGeom falls back to the first fillet geometry of this solver.
                if (pFilletGeom == null)
                {
                    pFilletGeom = m_vFilletGeoms[0];
                }
                pFilletGeom.m_pFilletSurface = pSurface;
                IwExtent2d surfaceDomain = pSurface.NaturalUVDomain;
                IwFilletEdge rail = pFilletGeom.GetRail(0);
                IwFilletEdge rail2 = pFilletGeom.GetRail(1);
                IwCurve pSpaceCurve = null;
                // The surface's V-min and V-max iso-curves become rails 0 and 1. Each rail owns
                // its curve, and its interval covers the whole curve.
                pSurface.CreateIsoParametricCurve(IwSrfParamType.V, surfaceDomain.Min.y, 0.0, out pSpaceCurve);
                rail.Curve = pSpaceCurve;
                pSpaceCurve.SetOwner(rail);
                IwExtent1d naturalInterval = pSpaceCurve.NaturalInterval;
                rail.Interval = naturalInterval;
                // The variable is reset before reuse, because it is the out target of the next
                // call.
                pSpaceCurve = null;
                pSurface.CreateIsoParametricCurve(IwSrfParamType.V, surfaceDomain.Max.y, 0.0, out pSpaceCurve);
                rail2.Curve = pSpaceCurve;
                pSpaceCurve.SetOwner(rail2);
                naturalInterval = pSpaceCurve.NaturalInterval;
                rail2.Interval = naturalInterval;
                return IwStatus.Success;
            }
            catch
            {
                return IwStatus.Error;
            }
        }

        /// <summary> Calculates cylinder fillet.</summary>
        public virtual IwStatus CalcCylinderFilletGeom(IwTArray<IwTsectPnt> rTsectPnts, IwFilletGeom pFilletGeom)
        {
            try
            {
                IwCurve pCurve = this.GetEdgeuse(0).Edge.Curve;
                IwAssert.NotNull(pCurve);
                double sTol = 1E-08;
                IwVector3d pDir;
                IwVector3d lineDir;

                // A cylinder fillet needs a Circular generator and an edge that is a line within
                // 1E-08.
                if (m_pFSG.FilletSurfaceGeneratorType != IwFilletSurfaceGeneratorType.Circular
                    || !pCurve.IsLine(3, sTol, out pDir, out lineDir))
                {
                    return IwStatus.Error;
                }

                double startOffset;
                double endOffset;
                int index = rTsectPnts.Size - 1;
                IwOffsetSurface pOffsetSurface = GetSurface(0);
                IwOffsetSurface pOffsetSurface2 = GetSurface(1);
                IwVector2d itsectUV = rTsectPnts[0].m_vUVCurvePV[0, 0];
                IwVector2d itsectUV2 = rTsectPnts[0].m_vUVCurvePV[1, 0];
                IwVector2d itsectUV3 = rTsectPnts[index].m_vUVCurvePV[0, 0];
                IwVector3d centerStart = default(IwVector3d);
                IwVector3d centerEnd = default(IwVector3d);
                // Each center is evaluated on offset surface 1 right after SetupOffsetValues for
                // the same intersection point, so the centers use the offsets set for those
                // points.
                SetupOffsetValues(rTsectPnts[0], out startOffset);
                pOffsetSurface.EvaluatePoint(itsectUV, out centerStart);
                SetupOffsetValues(rTsectPnts[index], out endOffset);
                pOffsetSurface.EvaluatePoint(itsectUV3, out centerEnd);
                IwVector3d railStart1 = default(IwVector3d);
                IwVector3d railStart2 = default(IwVector3d);
                IwVector3d railEnd1 = default(IwVector3d);
                // Rail points are taken at zero offset on the base surfaces. The second rail is
                // not evaluated here, because it comes from the revolution below.
                SetSurfacesToZeroOffset();
                pOffsetSurface.EvaluatePoint(itsectUV, out railStart1);
                pOffsetSurface2.EvaluatePoint(itsectUV2, out railStart2);
                pOffsetSurface.EvaluatePoint(itsectUV3, out railEnd1);
                ReloadSurfaceOffsets();
                IwVector3d toStart1 = railStart1 - centerStart;
                IwVector3d toStart2 = railStart2 - centerStart;
                IwVector3d axisDir = centerEnd - centerStart;
                axisDir.Unitize();
                // This is the signed CCW angle about the axis from the first rail direction to the
                // second. Angles within 1E-06 of 0 or of π are rejected, because they leave no
                // usable sweep.
                axisDir.CCWAngleBetweenInRadians(toStart1, toStart2, out var ccwAngleInRadians);
                if (Math.Abs(ccwAngleInRadians) < 1E-06)
                {
                    return IwStatus.Error;
                }
                if (Math.Abs(ccwAngleInRadians) > Math.PI - 1E-06)
                {
                    return IwStatus.Error;
                }
                // Flipping the axis makes the sweep positive. For example, -1.2 rad becomes +1.2
                // rad once it is measured again about the reversed axis.
                if (ccwAngleInRadians < 0.0)
                {
                    axisDir = -axisDir;
                }
                axisDir.CCWAngleBetweenInRadians(toStart1, toStart2, out ccwAngleInRadians);
                if (ccwAngleInRadians < 1E-12)
                {
                    IwAssert.Fails();
                }
                // The sweep is converted to degrees before it is written into the revolution's
                // domain.
                ccwAngleInRadians = IwMath.RadiansToDegrees(ccwAngleInRadians);
                IwVector3d extension = (railEnd1 - railStart1) * m_dSurfaceExtensionFactor;
                double extensionLength = extension.Length();
                // An extension shorter than the start offset is scaled by (1 + offset/length). For
                // example, a length of 0.5 with an offset of 2 gives a factor of 5, so the
                // extension becomes 2.5.
                if (extensionLength < startOffset)
                {
                    extension = (1.0 + startOffset / extensionLength) * extension;
                }
                if (m_bExtendBefore)
                {
                    railStart1 -= extension;
                }
                if (m_bExtendAfter)
                {
                    railEnd1 += extension;
                }
                IwVector3d lineDirection = railEnd1 - railStart1;
                double length = lineDirection.Length();
                lineDirection /= length;
                // With a unit direction and interval [0, length], the line parameter equals
                // distance from railStart1.
                IwExtent1d paramInterval = new IwExtent1d(0.0, length);
                IwLine pSpaceCurve = new IwLine(railStart1, lineDirection, paramInterval, 1.0, 3);
                IwBSSurfOfRevolution pSurface = null;
                // Revolving the rail line about the center axis through centerStart gives the
                // cylindrical fillet.
                IwBSSurfOfRevolution.CreateCanonical(pSpaceCurve, centerStart, axisDir, out pSurface);
                IwAssert.NotNull(pSurface);
                IwExtent2d stepDomain = pSurface.STEPUVDomain;
                IwVector2d max = stepDomain.Max;
                max.x = ccwAngleInRadians;
                stepDomain.SetMinMax(stepDomain.Min, max);
                pSurface.AdjustSTEPUVDomain(stepDomain);
                // SwapUV exchanges the parameters, so the sweep angle set on x before the swap
                // runs along V afterwards. The rails are therefore read at V boundaries.
                pSurface.SwapUV();
                if (pFilletGeom == null)
                {
                    pFilletGeom = m_vFilletGeoms[0];
                }
                pFilletGeom.m_pFilletSurface = pSurface;
                IwExtent2d naturalDomain = pSurface.NaturalUVDomain;
                IwFilletEdge rail = pFilletGeom.GetRail(0);
                IwFilletEdge rail2 = pFilletGeom.GetRail(1);
                IwCurve railCurve = null;
                // Rail 0 is a copy of the generating line, reparameterized to the surface's
                // natural U range. Rail 1 is the iso-curve at V maximum.
                pSurface.GetGenCurve().Copy(out railCurve);
                IwExtent1d railInterval = new IwExtent1d(naturalDomain.Min.x, naturalDomain.Max.x);
                railCurve.EditParameterization(railInterval);
                rail.Curve = (railCurve as IwBSplineCurve);
                railCurve.SetOwner(rail);
                IwExtent1d naturalInterval = railCurve.NaturalInterval;
                rail.Interval = naturalInterval;
                IwCurve isoCurve = null;
                pSurface.CreateIsoParametricCurve(IwSrfParamType.V, naturalDomain.Max.y, 0.0, out isoCurve);
                rail2.Curve = isoCurve;
                isoCurve.SetOwner(rail2);
                naturalInterval = isoCurve.NaturalInterval;
                rail2.Interval = naturalInterval;
                // The center line is extended at both ends whatever the extend flags say. It is
                // then reparameterized to the rail interval, so center and rail parameters
                // correspond.
                extension = (centerEnd - centerStart) * m_dSurfaceExtensionFactor;
                centerStart -= extension;
                centerEnd += extension;
                IwCurve centerLine = null;
                IwCurve.CreateLineSegment(3, true, centerStart, centerEnd, out centerLine);
                centerLine.EditParameterization(railInterval);
                pFilletGeom.m_pCenterLineCurve = centerLine;
                return IwStatus.Success;
            }
            catch
            {
                return IwStatus.Error;
            }
        }

        /// <summary>Calculates torus or cone fillet</summary>
        public virtual IwStatus CalcTorusOrConeFilletGeom(IwTArray<IwTsectPnt> rTsectPnts, IwFilletGeom pFilletGeom)
        {
            try
            {
                IwBSplineCurve edgeCurve = (IwBSplineCurve)this.GetEdgeuse(0).Edge.Curve;
                IwAssert.NotNull(edgeCurve);
                double sTol = 1E-08;
                double pRadius;
                double pParamLength;
                IwAxis2Placement pPlacement = new IwAxis2Placement(bIninitializeCanonical: false);
                // Only an edge recognised as an arc within 1E-08 qualifies, and its placement
                // supplies the revolution origin and axis.
                if (!edgeCurve.IsArc(11, sTol, ref pPlacement, out pRadius, out pParamLength, out var _))
                {
                    return IwStatus.Error;
                }
                if (pFilletGeom == null)
                {
                    pFilletGeom = m_vFilletGeoms[0];
                }
                IwVector3d zAxis = pPlacement.ZAxis;
                IwVector3d origin = pPlacement.Origin;
                int index = rTsectPnts.Size - 1;
                // pRadius from IsArc is overwritten by the offset at the first point. Both end
                // offsets must be positive and equal within 1E-12, so the fillet has a constant
                // radius.
                SetupOffsetValues(rTsectPnts[0], out pRadius);
                SetupOffsetValues(rTsectPnts[index], out double offsetDist);
                if (pRadius < 1E-12 || Math.Abs(offsetDist - pRadius) > 1E-12)
                {
                    return IwStatus.Error;
                }
                IwBSCircle pCenterLine = null;
                IwBSCircle.CreateCanonical(pPlacement, pRadius, out pCenterLine);
                IwOffsetSurface pOffsetSurface = GetSurface(0);
                IwOffsetSurface pOffsetSurface2 = GetSurface(1);
                IwVector2d itsectUV = rTsectPnts[0].m_vUVCurvePV[0, 0];
                IwVector2d itsectUV2 = rTsectPnts[0].m_vUVCurvePV[1, 0];
                IwVector3d railPoint1 = default(IwVector3d);
                IwVector3d railPoint2 = default(IwVector3d);
                SetSurfacesToZeroOffset();
                pOffsetSurface.EvaluatePoint(itsectUV, out railPoint1);
                pOffsetSurface2.EvaluatePoint(itsectUV2, out railPoint2);
                ReloadSurfaceOffsets();
                IwCurve profileCurve = null;
                // The profile runs from the rail point on surface 1 to the one on surface 2. For a
                // Circular generator it is an arc around the center evaluated on offset surface 1;
                // for a Linear generator it is a straight segment.
                if (m_pFSG.FilletSurfaceGeneratorType == IwFilletSurfaceGeneratorType.Circular)
                {
                    IwVector3d arcCenter = default(IwVector3d);
                    pOffsetSurface.EvaluatePoint(itsectUV, out arcCenter);
                    IwBSplineCurve arcCurve;
                    IwBSplineCurve.CreateArcFromPoints(3, arcCenter, railPoint1, railPoint2, IwNurbCircleParam.Quadric, out arcCurve);
                    profileCurve = arcCurve;
                }
                else if (m_pFSG.FilletSurfaceGeneratorType == IwFilletSurfaceGeneratorType.Linear)
                {
                    IwCurve.CreateLineSegment(3, true, railPoint1, railPoint2, out profileCurve);
                }
                else
                {
                    IwAssert.Fails();
                }
                IwVector3d startPoint = default(IwVector3d);
                IwVector3d endPoint = default(IwVector3d);
                bool bFound = false;

                // The first base surface that is a cone, directly or recognised from NURBS, gives
                // the sweep endpoints, and planes are skipped. A base surface that is not an
                // IwBSplineSurface makes the cast throw, which returns Error.
                for (int i = 0; i < 2; i++)
                {
                    IwBSplineSurface baseSurface = (IwBSplineSurface)this.GetSurface(i).BaseSurface;
                    IwAssert.NotNull(baseSurface);
                    IwBSCone pResultCone = null;

                    if (!(baseSurface is IwBSCone))
                    {
                        if (baseSurface.GetType() == typeof(IwBSPlane))
                        {
                            continue;
                        }
                        if (!IwBSCone.IsNurbSurfaceCone(baseSurface, out pResultCone, 1.0))
                        {
                            continue;
                        }
                    }
                    baseSurface.EvaluatePoint(rTsectPnts[0].m_vUVCurvePV[i, 0], out startPoint);
                    baseSurface.EvaluatePoint(rTsectPnts[index].m_vUVCurvePV[i, 0], out endPoint);
                    bFound = true;
                    break;
                }
                if (!bFound)
                {
                    IwAssert.Fails();
                }
                // The sweep is the CCW angle about the arc axis between the two endpoints. Near
                // zero it is taken as a full turn, and a negative value is moved into range. For
                // example, -π/2 becomes 3π/2, which is 270 degrees.
                IwVector3d startDir = startPoint - origin;
                IwVector3d endDir = endPoint - origin;
                double radians = 0.0;
                zAxis.CCWAngleBetweenInRadians(startDir, endDir, out radians);
                if (Math.Abs(radians) < sTol)
                {
                    radians = Math.PI * 2.0;
                }
                else if (radians < 0.0)
                {
                    radians = Math.PI * 2.0 + radians;
                }
                radians = IwMath.RadiansToDegrees(radians);
                // Each extended side adds a quarter of the remaining gap, and only when the sweep
                // is below 350 degrees. For example, 270 degrees leaves a gap of 90, so 22.5
                // degrees is added per side, and both flags give 315.
                double extensionAngle = (360.0 - radians) / 4.0;
                if (radians < 350.0)
                {
                    if (m_bExtendAfter)
                    {
                        radians += extensionAngle;
                    }
                    if (m_bExtendBefore)
                    {
                        radians += extensionAngle;
                    }
                }
                // The sweep is clamped so the revolution never exceeds a full turn.
                if (radians > 360.0)
                {
                    radians = 360.0;
                }
                IwBSSurfOfRevolution pSurface = null;
                IwBSSurfOfRevolution.CreateCanonical(profileCurve, origin, zAxis, out pSurface);
                IwAssert.NotNull(pSurface);
                IwExtent2d stepDomain = pSurface.STEPUVDomain;
                IwVector2d max = stepDomain.Max;
                max.x = radians;
                stepDomain.SetMinMax(stepDomain.Min, max);
                pSurface.AdjustSTEPUVDomain(stepDomain);
                // Translate, rotate, translate turns the surface about the arc axis through
                // origin. Starting it extensionAngle earlier puts the extra angle added for the
                // before side ahead of the start point.
                if (m_bExtendBefore)
                {
                    IwAxis2Placement rotation = new IwAxis2Placement(bIninitializeCanonical: false);
                    rotation.Translate(-origin);
                    rotation.RotateAboutAxisDegrees(0.0 - extensionAngle, zAxis);
                    rotation.Translate(origin);
                    pSurface.Transform(rotation, null);
                }
                pFilletGeom.m_pFilletSurface = pSurface;
                IwFilletEdge rail = pFilletGeom.GetRail(0);
                IwFilletEdge rail2 = pFilletGeom.GetRail(1);
                IwExtent2d naturalDomain = pSurface.NaturalUVDomain;
                IwCurve railCurve = null;
                // As in the plane case, the V-min and V-max iso-curves of the revolved surface
                // become rails 0 and 1.
                pSurface.CreateIsoParametricCurve(IwSrfParamType.V, naturalDomain.Min.y, 0.0, out railCurve);
                rail.Curve = railCurve;
                railCurve.SetOwner(rail);
                IwExtent1d naturalInterval = railCurve.NaturalInterval;
                rail.Interval = naturalInterval;
                railCurve = null;
                pSurface.CreateIsoParametricCurve(IwSrfParamType.V, naturalDomain.Max.y, 0.0, out railCurve);
                rail2.Curve = railCurve;
                railCurve.SetOwner(rail2);
                naturalInterval = railCurve.NaturalInterval;
                rail2.Interval = naturalInterval;
                return IwStatus.Success;
            }
            catch
            {
                return IwStatus.Error;
            }
        }

        #region # properties
        /// <summary>Returns <c>false</c>.</summary>
        public virtual bool CanMakeAnalyticFlag
        {
            // The base class always reports false; the property is virtual, so derived solvers can
            // override it.
            get { return false; }
        }
        #endregion
    }

    #endregion
}
