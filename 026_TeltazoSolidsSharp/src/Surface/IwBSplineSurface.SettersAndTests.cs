/*
 * Adds the editing, splitting, trimming, inversion, testing, text and file, and drawing members of
 * a B-spline surface that wraps an `IwNurbsSurface` held in `m_pNurb`. The setters that reshape
 * the surface either replace `m_pNurb` or change it in place, and most of them bracket the change
 * with a pre-edit and a post-edit `Notify` call so that listeners see a consistent before and
 * after. Members that change the knot structure call `ResetKnotTypes` first. `SplitAt` and
 * `TrimWithDomain` first move the requested parameters onto nearby knots and only then hand them
 * to the NURBS object. The static helpers at the end read control rows, sample points and measure
 * deviation for building surfaces from cross-section and rail curves.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
    public partial class IwBSplineSurface : IwSurface
    {
        /// <summary>
        /// Over the whole surface the boxes come from the control net (convex hull property), as
        /// the surface cache reads its leaf boxes from here; a smaller domain is read from the cache.
        /// </summary>
        public override void CalculateBoundingBox(IwExtent2d crUVDomain, bool bDoNormalBox, ref IwExtent3d pNormalBox, bool bDoPseudoBox, ref IwPseudoBox pPseudoBox, bool bDoPolarBox, ref IwPolarBox pPolarBox)
        {
            // If the requested domain does not cover the whole natural domain, the control net's
            // hull would be too loose, so the generic base computation is used instead.
            if (!NaturalUVDomain.IsContainedBy(crUVDomain))
            {
                base.CalculateBoundingBox(crUVDomain, bDoNormalBox, ref pNormalBox, bDoPseudoBox, ref pPseudoBox, bDoPolarBox, ref pPolarBox);
                return;
            }
            // The request covers the whole surface, so the NURBS object fills only the box kinds
            // whose flags are set, working from its control points.
            m_pNurb.ComputeBoundingVolumes(bDoNormalBox, ref pNormalBox, bDoPseudoBox, ref pPseudoBox, bDoPolarBox, ref pPolarBox);
        }

        public void SetControlPoint(IwControlPointFormType eCtrlPointForm, int lUIndex, int lVIndex, IwVector3d crControlPoint, double dWeight)
        {
            // Only a post-edit notification is sent here; no pre-edit notification comes before
            // the change.
            m_pNurb.SetControlPoint(eCtrlPointForm, lUIndex, lVIndex, crControlPoint, dWeight);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        public void SetExpert(int lUDegree, int lVDegree, IwBSplineSurfaceForm eBSplineSurfaceForm, IwEndKnotFormType eEndKnotForm, int lUNumKnots, double[] cadUKnots, int lVNumKnots, double[] cadVKnots, IwControlPointFormType eCtrlPointForm, int lCtrlPointUStride, int lCtrlPointVStride, double[] cadCtrlPoints)
        {
            // This guards on the exact runtime type name. When it does not match, the assertion
            // fires, but execution still continues into the rebuild.
            if (GetType().ToString() != A.ac.ij(10201))
            {
                IwAssert.Fails();
            }
            // Unclamped input gets one extra knot at each end. The end knots are repeated: with
            // degree 2 and cadUKnots {0,1,2,3}, the count becomes 6, giving 3 control points and
            // the knots [0,0,1,2,3,3].
            if (eEndKnotForm == IwEndKnotFormType.UnClamppedKnots)
            {
                lUNumKnots += 2;
                lVNumKnots += 2;
            }
            // This is the standard B-spline relation: control points = knots − degree − 1. It is
            // computed after the +2 adjustment, so for unclamped input it counts the padded knots.
            int numUCtrlPts = lUNumKnots - lUDegree - 1;
            int numVCtrlPts = lVNumKnots - lVDegree - 1;
            double[] uKnots = new double[lUNumKnots];
            double[] vKnots = new double[lVNumKnots];
            IwVector3d[,] ctrlPoints = new IwVector3d[numUCtrlPts, numVCtrlPts];
            double[,] weights = new double[numUCtrlPts, numVCtrlPts];
            int uIndex = 0;
            int vIndex = 0;
            if (eEndKnotForm == IwEndKnotFormType.UnClamppedKnots)
            {
                uKnots[uIndex++] = cadUKnots[0];
                vKnots[vIndex++] = cadVKnots[0];
                // The counts are restored to the caller's lengths so that the copy loops below
                // read only the supplied knots. `uIndex` and `vIndex` are already 1, so these
                // knots land after the duplicated first knot.
                lUNumKnots -= 2;
                lVNumKnots -= 2;
            }
            for (int i = 0; i < lUNumKnots; i++)
            {
                uKnots[uIndex++] = cadUKnots[i];
            }
            for (int j = 0; j < lVNumKnots; j++)
            {
                vKnots[vIndex++] = cadVKnots[j];
            }
            if (eEndKnotForm == IwEndKnotFormType.UnClamppedKnots)
            {
                // This uses the restored count, so the last supplied knot is written a second time
                // into the final padded slot.
                uKnots[uIndex] = cadUKnots[lUNumKnots - 1];
                vKnots[vIndex] = cadVKnots[lVNumKnots - 1];
            }
            for (int k = 0; k < numUCtrlPts; k++)
            {
                for (int l = 0; l < numVCtrlPts; l++)
                {
                    // Each point starts at k·uStride + l·vStride in the flat array, with x, y, z
                    // in the next three slots. A rational form also reads a weight from the fourth
                    // slot, so each stride must leave room for it.
                    int offset = k * lCtrlPointUStride + l * lCtrlPointVStride;
                    double x = cadCtrlPoints[offset];
                    double y = cadCtrlPoints[offset + 1];
                    double z = cadCtrlPoints[offset + 2];
                    double weight = 1.0;
                    weight = ((eCtrlPointForm != IwControlPointFormType.NonRational) ? cadCtrlPoints[offset + 3] : 1.0);
                    // Euclidean rational input is turned into weighted coordinates by multiplying
                    // by the weight. The other rational form is taken as already weighted and
                    // stored as is.
                    if (eCtrlPointForm == IwControlPointFormType.EuclidianRational)
                    {
                        x *= weight;
                        y *= weight;
                        z *= weight;
                    }
                    ctrlPoints[k, l].x = x;
                    ctrlPoints[k, l].y = y;
                    ctrlPoints[k, l].z = z;
                    weights[k, l] = weight;
                }
            }
            // The pre-edit notification comes only after all input has been read, just before the
            // wrapped NURBS object is replaced.
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            if (eCtrlPointForm == IwControlPointFormType.NonRational)
            {
                // A non-rational surface is built with no weight array at all, even though every
                // weight was set to 1 above.
                weights = null;
            }
            m_pNurb = new IwNurbsSurface(uKnots, vKnots, lUDegree, lVDegree, ctrlPoints, weights);
            m_eBSplineSurfaceForm = eBSplineSurfaceForm;
            // The new NURBS object is built here and is not borrowed. The cached knot types are
            // set to unspecified because the new knots come from raw data.
            m_bNurbIsBorrowed = false;
            m_eUKnotType = IwKnotType.UnspecifiedKnots;
            m_eVKnotType = IwKnotType.UnspecifiedKnots;
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <summary>
        /// Takes a caller-supplied NURBS surface as the new geometry and sends edit notifications
        /// around the swap.
        /// </summary>
        public void SetFromNurbs(IwNurbsSurface pNurbsSurface)
        {
            ResetKnotTypes();
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            if (m_pNurb != null)
            {
                // The previous NURBS object is disposed before the new one is stored. The object
                // passed in must therefore not be the one currently held.
                m_pNurb.Dispose();
            }
            m_pNurb = null;
            m_pNurb = pNurbsSurface;
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <summary>
        /// This swaps the wrapped object without disposing the old one and without sending any
        /// notification. `SwapNurbs` relies on this and sends its own notifications.
        /// </summary>
        public void SetNurbPointer(IwNurbsSurface pNurbSurface)
        {
            ResetKnotTypes();
            m_pNurb = pNurbSurface;
        }

        public void SetBSplineSurfaceForm(IwBSplineSurfaceForm eSurfaceForm)
        {
            // Only the form flag is stored. The control net and knots are not checked or changed,
            // and no notification is sent.
            m_eBSplineSurfaceForm = eSurfaceForm;
        }

        public override void SplitAt(double dParam, IwSrfParamType eSurfParam, out IwSurface rpLeftSurface, out IwSurface rpRightSurface)
        {
            rpLeftSurface = null;
            rpRightSurface = null;
            ResetKnotTypes();
            // The tolerance grows with the size of the parameter: dParam = 2 gives 1E-10 × 3 =
            // 3E-10. It is used to snap the split onto an interior knot that is that close.
            double tolerance = 1E-10 * (1.0 + Math.Abs(dParam));
            IwExtent2d naturalUVDomain = NaturalUVDomain;
            IwNurbsSurface rpLeftNurb;
            IwNurbsSurface rpRightNurb;
            if (eSurfParam == IwSrfParamType.UDirection)
            {
                double min = naturalUVDomain.Min.x;
                IwVector2d max = naturalUVDomain.Max;
                // A parameter outside the natural interval of the chosen direction fires the
                // assertion, and both outputs stay null.
                if (!new IwExtent1d(min, max.x).ContainsValue(dParam))
                {
                    IwAssert.Fails();
                    return;
                }
            }
            else
            {
                double min2 = naturalUVDomain.Min.y;
                IwVector2d max2 = naturalUVDomain.Max;
                if (!new IwExtent1d(min2, max2.y).ContainsValue(dParam))
                {
                    IwAssert.Fails();
                    return;
                }
            }
            // Snapping first avoids a split that leaves a sliver piece between the parameter and a
            // nearby knot.
            dParam = m_pNurb.SnapToInteriorKnots(eSurfParam, dParam, tolerance);
            m_pNurb.Split(eSurfParam, dParam, out rpLeftNurb, out rpRightNurb);
            // Each half is wrapped in a new B-spline surface. This surface keeps its own NURBS
            // object unchanged.
            rpLeftSurface = new IwBSplineSurface(rpLeftNurb, false);
            rpRightSurface = new IwBSplineSurface(rpRightNurb, false);
        }

        /// <summary>
        /// Finds the UV parameter of a point on the surface and classifies it as interior, on a U
        /// or V seam, on both, or at a pole.
        /// </summary>
        public virtual void STEPInversion(IwExtent2d crAnalDomain, IwVector3d crPointOnSurf, double dDistanceTolerance, out IwVector2d rdAnalUVParameter, out IwLocationType reLocation)
        {
            rdAnalUVParameter = default(IwVector2d);
            reLocation = IwLocationType.Interior;
            IwSolutionArray aCurvSolutions = IwSolutionArray.RecycleSolution();
            try
            {
                // Every solution is asked for, so a point on a seam of a closed surface can report
                // more than one parameter.
                GlobalPointSolve(crAnalDomain, IwSolverOperationType.Intersect, crPointOnSurf, dDistanceTolerance, default(double?), IwSolutionRequestedType.All, aCurvSolutions);
                // If there are no solutions the assertion fires and the default outputs are
                // returned.
                if (aCurvSolutions.Size == 0)
                {
                    IwAssert.Fails();
                    return;
                }

                // The first solution's start vector provides the UV answer whatever the total
                // count is.
                var solution = aCurvSolutions[0];
                rdAnalUVParameter.x = solution.m_vStart[0];
                solution = aCurvSolutions[0];
                rdAnalUVParameter.y = solution.m_vStart[1];
                // A single solution is taken as an interior point, so seam and pole checks run
                // only when several parameters matched.
                if (aCurvSolutions.Size == 1)
                {
                    return;
                }
                if (IsClosed(crAnalDomain, IwSrfParamType.UDirection))
                {
                    double min = crAnalDomain.Min.x;
                    IwVector2d max = crAnalDomain.Max;
                    if (new IwExtent1d(min, max.x).IsValueOnBoundary(rdAnalUVParameter.x))
                    {
                        reLocation = IwLocationType.USeam;
                    }
                }
                if (IsClosed(crAnalDomain, IwSrfParamType.VDirection))
                {
                    double min2 = crAnalDomain.Min.y;
                    IwVector2d max2 = crAnalDomain.Max;
                    if (new IwExtent1d(min2, max2.y).IsValueOnBoundary(rdAnalUVParameter.y))
                    {
                        // A point already marked as a U seam that also lies on the V boundary
                        // becomes a UV seam.
                        reLocation = ((reLocation == IwLocationType.Interior) ? IwLocationType.VSeam : IwLocationType.UVSeam);
                    }
                }
                if (IsSingularity(rdAnalUVParameter, out IwSrfParamType _))
                {
                    // A singular parameter overrides any seam result and is reported as a pole.
                    reLocation = IwLocationType.Pole;
                }
            }
            finally
            {
                // The solution array goes back to the recycle pool even on an early return or an
                // exception.
                IwSolutionArray.RecycleSolution(aCurvSolutions);
            }
        }

        /// <summary>
        /// Exchanges the NURBS objects of two surfaces, with both pre-edit notifications sent
        /// before the swap and both post-edit notifications after it.
        /// </summary>
        public void SwapNurbs(IwBSplineSurface otherSurface)
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            otherSurface.Notify(IwNotifyOperation.PreEditNotification, null, null);
            IwNurbsSurface nurbPointer = NurbPointer;
            IwNurbsSurface nurbPointer2 = otherSurface.NurbPointer;
            // The swap uses `SetNurbPointer`, so nothing is disposed, and each surface ends up
            // owning what the other held.
            SetNurbPointer(nurbPointer2);
            otherSurface.SetNurbPointer(nurbPointer);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
            otherSurface.Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        public override void SwapUV()
        {
            IwTArray<IwVector3d> ctrlPoints = new IwTArray<IwVector3d>();
            IwTArray<double> uKnots = new IwTArray<double>();
            IwTArray<double> vKnots = new IwTArray<double>();
            IwTArray<double> weights = new IwTArray<double>();
            IwTArray<int> uMultiplicities = new IwTArray<int>();
            IwTArray<int> vMultiplicities = new IwTArray<int>();
            // The canonical form gives degrees, knots, multiplicities and a flat control-point
            // array, so swapping U and V becomes a matter of transposing and swapping arguments.
            GetCanonical(out int degU, out int degV, ctrlPoints, out IwBSplineSurfaceForm surfaceForm, uMultiplicities, vMultiplicities, uKnots, vKnots, out IwKnotType knotType, weights);
            // The row length for the transpose is the V control-point count. Weights are
            // transposed with the same count so they stay paired with their points.
            int numberControlPoints = GetNumberControlPoints(IwSrfParamType.VDirection);
            ctrlPoints.Transpose(numberControlPoints);
            if (weights.Size != 0)
            {
                weights.Transpose(numberControlPoints);
                // Degrees, multiplicities and knot vectors are passed back with U and V exchanged
                // so they match the transposed net.
                SetCanonical(degV, degU, ctrlPoints, surfaceForm, vMultiplicities, uMultiplicities, vKnots, uKnots, knotType, weights);
            }
            else
            {
                // An empty weight array means the surface is non-rational, so null is passed
                // rather than an empty array.
                SetCanonical(degV, degU, ctrlPoints, surfaceForm, vMultiplicities, uMultiplicities, vKnots, uKnots, knotType, null);
            }
        }

        public bool TestDegenerate(double Tolerance, out int rNu, out int rNv)
        {
            rNu = 0;
            rNv = 0;
            IwAssert.Fails();
            return false;
        }

        /// <summary>
        /// Evaluates first derivatives at the four corners in normalized order (0,0), (0,1), (1,1),
        /// (1,0). The assertion fires at each corner where the two derivative outputs are nearly
        /// parallel or zero.
        /// </summary>
        public void TestCornerNormals(double Tol)
        {
            IwVector2d uv = default(IwVector2d);
            IwVector3d pt2 = default(IwVector3d);
            IwVector3d point = default(IwVector3d);
            IwVector3d normal = default(IwVector3d);
            // The tolerance is compared squared, which avoids a square root: Tol = 1E-3 flags
            // products whose squared length is below 1E-6.
            double tolSquared = Tol * Tol;
            IwExtent2d naturalUVDomain = NaturalUVDomain;
            uv = naturalUVDomain.Evaluate(0.0, 0.0);
            Evaluate1stDerivatives(uv, true, true, out pt2, out point, out normal);
            // As in `DrawNonPlanarCorner`, `*` between two vectors is used as the cross product,
            // so a short result means there is no well-defined normal at that corner.
            IwVector3d cross = point * normal;
            if (cross.LengthSquared() < tolSquared)
            {
                IwAssert.Fails();
            }
            uv = naturalUVDomain.Evaluate(0.0, 1.0);
            Evaluate1stDerivatives(uv, true, true, out pt2, out point, out normal);
            cross = point * normal;
            if (cross.LengthSquared() < tolSquared)
            {
                IwAssert.Fails();
            }
            uv = naturalUVDomain.Evaluate(1.0, 1.0);
            Evaluate1stDerivatives(uv, true, true, out pt2, out point, out normal);
            cross = point * normal;
            if (cross.LengthSquared() < tolSquared)
            {
                IwAssert.Fails();
            }
            uv = naturalUVDomain.Evaluate(1.0, 0.0);
            Evaluate1stDerivatives(uv, true, true, out pt2, out point, out normal);
            cross = point * normal;
            if (cross.LengthSquared() < tolSquared)
            {
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// Checks whether the surface sweeps one fillet cross-section type along a rail in U or in
        /// V. On success it reports the section type, the solver kind, the rail direction and the
        /// normal orientation.
        /// </summary>
        public void TestForFilletSurface(double d3DTolerance, out bool rbIsFilletSurface, out int rlFilletCrossSection, out int rlFilletSolverType, out IwSrfParamType reFilletRailDirection, out bool rbNormalIsOutward)
        {
            rbIsFilletSurface = false;
            rlFilletCrossSection = 0;
            rlFilletSolverType = 0;
            reFilletRailDirection = IwSrfParamType.UDirection;
            rbNormalIsOutward = false;
            IwBSplineCurve firstBoundary = null;
            IwBSplineCurve secondBoundary = null;
            double startRadius = 0.0;
            double endRadius = 0.0;
            double auxValue = 1.0;
            bool startRadiusConstant = true;
            bool endRadiusConstant = true;
            IwAxis2Placement rCrvPlacement = new IwAxis2Placement(false);
            // U is tried first. The first direction whose boundaries and interior iso-curves are
            // all fillets of one type wins.
            for (int j = 0; j < 2; j++)
            {
                IwSrfParamType a_eParamDirFixed = ((j == 0) ? IwSrfParamType.UDirection : IwSrfParamType.VDirection);
                CreateIsoBoundaries(a_eParamDirFixed, 1E-12, out IwCurve rOutCurve, out IwCurve rOutCurve2);
                firstBoundary = rOutCurve.GetNURBS(true);
                secondBoundary = rOutCurve2.GetNURBS(true);
                // The first boundary sets the reference section type and radii. If it is not a
                // fillet, this direction is skipped.
                firstBoundary.TestForFilletCrossSection(d3DTolerance, out bool bIsFilletCurve, out int crossSectionType, out startRadius, out endRadius, out auxValue, ref rCrvPlacement);
                if (!bIsFilletCurve)
                {
                    continue;
                }
                // The opposite boundary must be a fillet of the same type. Its radii only decide
                // whether the start and end radii stay constant.
                secondBoundary.TestForFilletCrossSection(d3DTolerance, out bIsFilletCurve, out int otherCrossSectionType, out double rdStartRadius, out double rdEndRadius, out auxValue, ref rCrvPlacement);
                if (!bIsFilletCurve || crossSectionType != otherCrossSectionType)
                {
                    continue;
                }
                if (Math.Abs(startRadius - rdStartRadius) > d3DTolerance)
                {
                    startRadiusConstant = false;
                }
                // A zero end radius always counts as non-constant, which rules out solver type 0.
                if (endRadius == 0.0 || Math.Abs(endRadius - rdEndRadius) > d3DTolerance)
                {
                    endRadiusConstant = false;
                }
                IwTArray<double> knots = new IwTArray<double>();
                GetKnots(a_eParamDirFixed, knots);
                bool allIsoCurvesAreFillets = true;
                // Only interior knots are tested: the first and last knot lie on the boundaries
                // already checked.
                for (int i = 1; i < knots.Size - 1; i++)
                {
                    CreateIsoParametricCurve(a_eParamDirFixed, knots[i], 1E-12, out IwCurve rOutCurve3);
                    rOutCurve3.GetNURBS(true).TestForFilletCrossSection(d3DTolerance, out bIsFilletCurve, out int isoCrossSectionType, out double rdStartRadius2, out double rdEndRadius2, out auxValue, ref rCrvPlacement);
                    if (!bIsFilletCurve)
                    {
                        allIsoCurvesAreFillets = false;
                        break;
                    }
                    if (crossSectionType != isoCrossSectionType)
                    {
                        allIsoCurvesAreFillets = false;
                        break;
                    }
                    if (Math.Abs(startRadius - rdStartRadius2) > d3DTolerance)
                    {
                        startRadiusConstant = false;
                    }
                    if (endRadius == 0.0 || Math.Abs(endRadius - rdEndRadius2) > d3DTolerance)
                    {
                        endRadiusConstant = false;
                    }
                }
                if (!allIsoCurvesAreFillets)
                {
                    continue;
                }
                IwVector3d rNormal = default(IwVector3d);
                // The surface normal at the domain minimum is compared with the first boundary's
                // second derivative at its start. A negative dot product means the normal points
                // away from the section's curvature, which is reported as outward.
                EvaluateNormal(NaturalUVDomain.Min, true, true, out rNormal);
                IwVector3d[] derivatives = new IwVector3d[3];
                firstBoundary.Evaluate(firstBoundary.NaturalInterval.Min, 2, true, derivatives);
                if (rNormal.Dot(derivatives[2]) < 0.0)
                {
                    rbNormalIsOutward = true;
                }
                else
                {
                    rbNormalIsOutward = false;
                }
                // Solver type 0 is chosen when the end radius is constant, type 1 when only the
                // start radius is constant, and type 2 when neither is.
                rlFilletSolverType = 2;
                if (endRadiusConstant)
                {
                    rlFilletSolverType = 0;
                }
                else if (startRadiusConstant)
                {
                    rlFilletSolverType = 1;
                }
                rbIsFilletSurface = true;
                rlFilletCrossSection = crossSectionType;
                reFilletRailDirection = a_eParamDirFixed;
                break;
            }
        }

        public override string ToString()
        {
            if (NurbPointer == null)
            {
                // A surface with no NURBS object prints only its type name and node number.
                return GetType().ToString() + A.ac.ij(9044) + NodeNumber;
            }
            // Knot counts and the natural domain are shown only when the NURBS object exists.
            return string.Format(A.ac.ij(10286), GetType().ToString(), NodeNumber, m_pNurb.NumUKnots, m_pNurb.NumVKnots) + NaturalUVDomain.ToString();
        }

        public override string ToStringDetailed(int mode)
        {
            IwNurbsSurface nurbPointer = NurbPointer;
            if (nurbPointer != null)
            {
                // The detailed form adds the NURBS object's text dump, with its detail level set
                // by `mode`, after the summary.
                return ToString() + nurbPointer.AsciiDump(mode);
            }
            return ToString();
        }

        public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale = null)
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            // The placement and optional scale are applied directly to the control data, with edit
            // notifications around the change.
            m_pNurb.Scale(crRotateNMove, cpOptScale);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        public override void TrimWithDomain(IwExtent2d rTrimDomain)
        {
            var diagonalVector = rTrimDomain.DiagonalVector;
            // A domain with a width or height below 1E-12 in either direction is rejected before
            // any notification or reset.
            if (diagonalVector.x < 1E-12 || diagonalVector.y < 1E-12)
            {
                IwAssert.Message(A.ac.ij(10369));
                IwAssert.Fails();
                return;
            }
            ResetKnotTypes();
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            IwExtent2d naturalUVDomain = NaturalUVDomain;
            if (!rTrimDomain.IsContainedBy(naturalUVDomain))
            {
                IwAssert.Message(A.ac.ij(10414));
                IwAssert.Fails();
                return;
            }
            // A trim domain that covers the whole natural domain leaves the surface as it is. The
            // post-edit notification still pairs with the pre-edit one already sent.
            if (naturalUVDomain.IsContainedBy(rTrimDomain))
            {
                Notify(IwNotifyOperation.PostEditNotification, null, null);
                return;
            }
            // prepare new parametric extent
            var min = rTrimDomain.Min;
            double x = min.x;
            var max = rTrimDomain.Max;
            double x2 = max.x;
            var min2 = rTrimDomain.Min;
            double y = min2.y;
            var max2 = rTrimDomain.Max;
            double y2 = max2.y;
            // The snap tolerance is 1E-8 × (1 + |value|). A bound of 0.5 gets a tolerance of about
            // 1.5E-8.
            double tolerance_from_prior = 1E-06 * (1.0 + Math.Abs(x)) / 100.0;
            double tolerance_from_later = 1E-06 * (1.0 + Math.Abs(x2)) / 100.0;
            IwTArray<double> uKnots = new IwTArray<double>();
            GetKnots(IwSrfParamType.UDirection, uKnots);
            int i;
            for (i = 0; i < uKnots.Size; i++)
            {
                double knot = uKnots[i];
                // A lower bound at or above a nearby knot snaps onto it. One just below the knot
                // moves down 10 tolerances so the piece before the knot is kept, clamped at the
                // previous knot. With knots {0, 0.5, 1} and x = 0.49999999, x becomes 0.5 − 1.5E-7
                // = 0.49999985.
                if (Math.Abs(knot - x) < tolerance_from_prior)
                {
                    if (x >= knot || i == 0)
                    {
                        x = knot;
                    }
                    else
                    {
                        x = knot - 10.0 * tolerance_from_prior;
                        if (x < uKnots[i - 1])
                        {
                            x = uKnots[i - 1];
                        }
                    }
                }
                if (Math.Abs(knot - x2) < tolerance_from_later)
                {
                    // The upper bound mirrors the lower one. At or below a nearby knot it snaps
                    // on. Just above, it moves up 10 tolerances, clamped at the next knot.
                    if (x2 <= knot || i == uKnots.Size - 1)
                    {
                        x2 = knot;
                    }
                    else
                    {
                        x2 = knot + 10.0 * tolerance_from_later;
                        if (x2 > uKnots[i + 1])
                        {
                            x2 = uKnots[i + 1];
                        }
                    }
                }
            }
            // verify that we didn't crush both to the same value
            if (Math.Abs(x2 - x) < tolerance_from_prior + tolerance_from_later)
            {
                IwAssert.Fails();
            }
            double tolerance_from_prior2 = 1E-06 * (1.0 + Math.Abs(y)) / 100.0;
            double tolerance_from_later2 = 1E-06 * (1.0 + Math.Abs(y2)) / 100.0;
            IwTArray<double> vKnots = new IwTArray<double>();
            GetKnots(IwSrfParamType.VDirection, vKnots);
            for (i = 0; i < vKnots.Size; i++)
            {
                double knot = vKnots[i];
                // The V bounds follow the same snapping rules as U, with their own tolerances
                // taken from y and y2.
                if (Math.Abs(knot - y) < tolerance_from_prior2)
                {
                    if (y >= knot || i == 0)
                    {
                        y = knot;
                    }
                    else
                    {
                        y = knot - 10.0 * tolerance_from_prior2;
                        if (y < vKnots[i - 1])
                        {
                            y = vKnots[i - 1];
                        }
                    }
                }
                if (Math.Abs(knot - y2) < tolerance_from_later2)
                {
                    if (y2 <= knot || i == vKnots.Size - 1)
                    {
                        y2 = knot;
                    }
                    else
                    {
                        y2 = knot + 10.0 * tolerance_from_later2;
                        if (y2 > vKnots[i + 1])
                        {
                            y2 = vKnots[i + 1];
                        }
                    }
                }
            }
            // verify that we didn't crush both to the same value
            if (Math.Abs(y2 - y) < tolerance_from_prior2 + tolerance_from_later2)
            {
                IwAssert.Fails();
            }
            // The snapped bounds are written back into the domain object, and that object is then
            // passed to the trim.
            rTrimDomain.SetMinMax(new IwVector2d(x, y), new IwVector2d(x2, y2));
            m_pNurb.Trim(rTrimDomain);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        public void WriteToFile(string sOutputFileName, bool bSkipHeaderWrite, bool bNewFile)
        {
            try
            {
                // The file is opened for writing. `bNewFile` is passed through to decide whether a
                // new file is started.
                IwDatabaseIO dbIO = new IwDatabaseIO(sOutputFileName, IwFileType.ASCIIFileType, IwIOType.WriteToDatabase, bNewFile);
                if (!bSkipHeaderWrite)
                {
                    // A header line is written first unless the caller skips it. This lets several
                    // surfaces go into one file after a single header.
                    dbIO.OutStreamPtr.WriteLine(A.ac.ij(10554));
                }
                // Only the NURBS data is written, so a surface read back by `ReadFromFile` is
                // rebuilt from it alone.
                m_pNurb.BinaryWrite(dbIO);
            }
            catch
            {
                // Any exception while opening or writing is caught and reported through the
                // assertion. Nothing is thrown to the caller.
                IwAssert.Message(A.ac.ij(10623));
                IwAssert.Fails();
            }
        }

        public static void ReadFromFile(string sInputFileName, out IwBSplineSurface rpNewBSplineSurface, int lFileOffsetInBytes)
        {
            rpNewBSplineSurface = null;
            IwNurbsSurface a_Surface = null;
            try
            {
                IwDatabaseIO dbIO = new IwDatabaseIO(sInputFileName, IwFileType.ASCIIFileType, IwIOType.ReadFromDatabase, false);
                // The NURBS data is read from the start of the opened file through the database
                // reader.
                a_Surface = IwNurbsSurface.BinaryRead(dbIO);
            }
            catch
            {
                IwAssert.Message(A.ac.ij(10662));
                IwAssert.Fails();
            }
            rpNewBSplineSurface = new IwBSplineSurface(a_Surface);
            // Every validity check is run on the new surface. A failure is reported and its
            // detailed dump is printed, but the surface is still returned.
            if (!rpNewBSplineSurface.PassesValidityCheck(IwValidityCheckType.CheckAll, out IwValidityCheckType _))
            {
                IwAssert.Message(A.ac.ij(10703));
                IwAssert.Fails();
                rpNewBSplineSurface.Dump();
            }
        }

        public override void Dump()
        {
            IwAssert.Message(ToStringDetailed(0));
        }

        public void DrawPointGrid(int numPoints = 10, bool drawNormals = false, bool drawDU = false, bool drawDV = false)
        {
            m_pNurb.DrawPointGrid(numPoints, drawNormals, drawDU, drawDV);
        }

        public override void Draw()
        {
            // The default drawing uses a 10 by 10 parameter grid.
            DrawUV(10, 10);
        }

        public override void DrawPolygon()
        {
            // The control polygon is drawn first, then the control points on top. Calling `Show`
            // afterwards displays them.
            m_pNurb.DrawControlPolygon();
            m_pNurb.DrawControlPoints();
            Gfx.Show(false);
        }

        /// <summary>
        /// Takes four control-point index pairs forming a corner. If the fourth point lies more
        /// than 1E-06 off the plane through the other three, it is drawn in green and its
        /// projection onto that plane in red.
        /// </summary>
        private void DrawNonPlanarCorner(int u0, int v0, int u1, int v1, int u2, int v2, int u3, int v3)
        {
            // Only the third and fourth index pairs are bounds-checked, so the first two must
            // already be in range.
            if (u2 < 0 || v2 < 0)
            {
                return;
            }
            if (u3 >= GetNumberControlPoints(IwSrfParamType.UDirection) || v3 >= GetNumberControlPoints(IwSrfParamType.VDirection))
            {
                return;
            }
            GetControlPoint(IwControlPointFormType.NonRational, u0, v0, out IwVector3d rCtrlPoint, out _);
            GetControlPoint(IwControlPointFormType.NonRational, u1, v1, out IwVector3d rCtrlPoint2, out _);
            GetControlPoint(IwControlPointFormType.NonRational, u2, v2, out IwVector3d rCtrlPoint3, out _);
            GetControlPoint(IwControlPointFormType.NonRational, u3, v3, out IwVector3d rCtrlPoint4, out _);
            IwVector3d firstEdge = default(IwVector3d);
            IwVector3d secondEdge = default(IwVector3d);
            IwVector3d planeNormal = default(IwVector3d);
            // The plane normal is the unit cross product of the two edges leaving the first point
            // toward the second and third points.
            firstEdge = rCtrlPoint2 - rCtrlPoint;
            secondEdge = rCtrlPoint3 - rCtrlPoint;
            planeNormal = firstEdge * secondEdge;
            planeNormal.Unitize();
            IwGeometryUtilities.PlanePointDistance(rCtrlPoint, planeNormal, rCtrlPoint4, out double rdDistance);
            if (rdDistance > 1E-06)
            {
                IwGeometryUtilities.PointProjectToPlane(rCtrlPoint4, rCtrlPoint, planeNormal, out IwVector3d rPointProjection);
                Gfx.Red();
                rPointProjection.Draw();
                Gfx.Green();
                rCtrlPoint4.Draw();
            }
        }

        private static void EvaluateCurvesAtParameter(IwTArray<IwBSplineCurve> curves, double parameter, IwTArray<IwVector3d> points)
        {
            points.ReSet();
            // The output is cleared first and then gets one point per curve, in curve order.
            for (int count = curves.Size, index = 0; index < count; index++)
            {
                curves[index].EvaluatePoint(parameter, out IwVector3d rPoint);
                points.Add(rPoint);
            }
        }

        /// <summary>
        /// Collects the control point at position `Index` from each cross-section, in weighted
        /// (homogeneous) form, into one row. The row is sized to the number of curves, and weights
        /// are appended when a weight array is given.
        /// </summary>
        public static void GetRowCtlPntsFromCurves(IwTArray<IwBSplineCurve> crossSections, int Index, IwTArray<IwVector3d> rRowCPnts, IwTArray<double> optRowWeights = null, IwTArray<int> optDegenerateCrvIndices = null)
        {
            rRowCPnts.ReSet();
            int size = crossSections.Size;
            rRowCPnts.SetSize(size);
            if (optRowWeights != null)
            {
                optRowWeights.ReSet();
            }
            for (int i = 0; i < size; i++)
            {
                IwBSplineCurve crossSection = crossSections[i];
                IwVector3d rCtrlPoint = default(IwVector3d);
                int lCtrlPointIndex = Index;
                // A curve listed as degenerate is read at index 0 instead of `Index`.
                if (optDegenerateCrvIndices != null && optDegenerateCrvIndices.FindElement(i, out int _))
                {
                    lCtrlPointIndex = 0;
                }
                crossSection.GetControlPoint(IwControlPointFormType.HomogeneousRational, lCtrlPointIndex, ref rCtrlPoint, out double rdWeight);
                rRowCPnts[i] = rCtrlPoint;
                optRowWeights?.Add(rdWeight);
            }
        }

        private static void ComputeMaxCurveDeviation(IwTArray<IwBSplineCurve> curves, IwBSplineSurface surface, int numSegments, out double maxDistance)
        {
            maxDistance = 0.0;
            int curveCount = curves.Size;
            IwTArray<IwVector3d> samplePoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> surfacePoints = default(IwTArray<IwVector3d>);
            double largestDistance = default(double);
            for (int j = 0; j < curveCount; j++)
            {
                IwBSplineCurve curve = curves[j];
                IwExtent1d naturalInterval = curve.NaturalInterval;
                // Each curve is sampled at numSegments + 1 evenly spaced parameters including both
                // ends. An interval of [0, 2] with numSegments = 4 gives 0, 0.5, 1, 1.5 and 2.
                double step = naturalInterval.Length / numSegments;
                var min = naturalInterval.Min;
                for (int k = 0; k <= numSegments; k++)
                {
                    double a_dU = min + k * step;
                    curve.EvaluatePoint(a_dU, out IwVector3d rPoint);
                    samplePoints.Add(rPoint);
                }
            }
            surfacePoints = new IwTArray<IwVector3d>();
            largestDistance = 0.0;
            for (int l = 0; l < samplePoints.Size; l++)
            {
                IwVector3d crPointOnSurf = samplePoints[l];
                // Each sample is dropped onto the surface, and the largest drop distance over all
                // curves becomes the result.
                surface.DropPoint(crPointOnSurf, out IwVector2d rUVParameter, out double rdDistance);
                if (rdDistance > largestDistance)
                {
                    largestDistance = rdDistance;
                }
                surface.EvaluatePoint(rUVParameter, out IwVector3d rPoint2);
                surfacePoints.Add(rPoint2);
            }
            maxDistance = largestDistance;
        }

        /// <summary>
        /// Turns weighted control points back into Euclidean ones in place, by dividing each point
        /// by its weight. A non-rational surface uses weight 1, so its points stay the same.
        /// </summary>
        private static void DivideControlPointsByWeights(IwBSplineSurface surface)
        {
            IwNurbsSurface nurbPointer = surface.NurbPointer;
            bool isRational = nurbPointer.IsRational();
            int numUCtrlPts = nurbPointer.NumUCtrlPts;
            int numVCtrlPts = nurbPointer.NumVCtrlPts;
            for (int i = 0; i < numUCtrlPts; i++)
            {
                for (int j = 0; j < numVCtrlPts; j++)
                {
                    IwVector3d ctrlPoint = nurbPointer.ControlPoints[i, j];
                    double weight = 1.0;
                    if (isRational)
                    {
                        weight = nurbPointer.Weights[i, j];
                    }
                    ctrlPoint /= weight;
                    // The write goes straight into the NURBS control array, with no edit
                    // notification.
                    nurbPointer.ControlPoints[i, j] = ctrlPoint;
                }
            }
        }

        public static IwStatus CreateRailsSweeperSurface(IwTArray<IwBSplineCurve> railCurves, IwTArray<IwBSplineCurve> crossSections, out IwBSplineSurface rpNewSurf, IwTArray<IwBSplineCurve> optNewRailCrvs)
        {
            // The work is passed to the rational cross-section sweeper with its final flag set to
            // false. Success is returned once the new surface is known to be non-null.
            CreateRationalCrosssectionsSweeperSurface(railCurves, crossSections, out rpNewSurf, optNewRailCrvs, false);
            IwAssert.NotNull(rpNewSurf);
            return IwStatus.Success;
        }
    }
}
