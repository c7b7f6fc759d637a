using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.SolidsSharp.Surface
{
		/// <summary>
		/// Base class for all surface types. Instances of derivatives of this base class are 
		/// generally constructed via a call to static method IwBrep::CreateSurfaceByType or 
		/// cast to a pointer of the derivative type via method IwAObject::DowncastByType, using 
		/// base class instance of the surface that can be passed through IwDispatch.
		/// </summary>
	    public abstract partial class IwSurface : IwAObject
        {
	        /// <summary>
            /// Get the point-based curve of intersection between two surfaces. 
            /// This method may potentially be used for any surface-surface intersection, but is easiest 
            /// to use when either or both of the surfaces form a cylindrical shape in one dimension. When 
            /// crUVSurface1Points and crUvSurface2Points are specified, the resulting UV curve will go 
            /// through the UV coordinates of these surfaces. The geometric intersect curve will go through 
            /// the 3D surface representations of these points. Additional 3D through points may be specified for either or both surfaces, 
            /// via crOptSurface1ThroughPoints and crOptSurface2ThroughPoints. The UV curve or curves resulting from the same 
            /// 3D through points are included as the last argument to this method.
	        /// 
	        /// The 3D points specified for either surface can also be included in the intersect curve as uv points. 
	        /// For instance, if the interested is supposed to go through the corners of surface A, and you know that 
	        /// coordinates (0, 0) is a corner of surface A, you can include UV coordinates (0, 0) in the set of points 
	        /// specified for surface A, as well as 3D point that evaluates to 0,0 on surface A. Alternately, if you know 
	        /// that UV point (0, 0) on A intersects with UV coordinates (0, 2) on surface B, you can include these two 
	        /// coordinates on the same index of the UV points arrays for surface A and surface B.
	        /// 
	        /// The number of UV points in surface A's list may match the number of 3D points added to surface A. The 
	        /// same will apply for surface B. When the curve intersects with a periodic seam, extra 3D or UV points 
	        /// may need to be added. For instance, on a sphere where extents are [0-360, 0-180], the intersect curve 
	        /// may need to go through 180 (and therefore the 360/0 lines of longitude) on several occasions, so an 
	        /// extra point may be added to force the curve through the 180 seam.
            /// </summary>
            public void PointBasedSurfaceIntersect(IwExtent2d crUVDomain, IwSurface crOtherSurface, IwExtent2d crOtherUVDomain,
            IwTArray<IwVector2d> crSurface1Points, IwTArray<IwVector2d> crSurface2Points, bool bExtendBeforeStart,
            bool bExtendAfterEnd, Nullable<IwVector3d> pOptStartDirection, Nullable<double> pdOpt3DApproximationTol,
            Nullable<double> pdOptAngleTolRadians, bool bAllowCurveCrossSeam, out IwBSplineCurve rp3DCurve, out IwBSplineCurve rpSurface1UVCurve,
            out IwBSplineCurve rpSurface2UVCurve, out IwTsectCurveType reCurveType, out double rdDeviation)
            {
                rp3DCurve = null;
                rpSurface1UVCurve = null;
                rpSurface2UVCurve = null;
                reCurveType = IwTsectCurveType.Crossing;
                rdDeviation = 0;
                
		        // Entry i pairs crSurface1Points[i] with crSurface2Points[i] as the UV images of
		        // one crossing point. crSurface2Points must therefore hold at least as many
		        // entries as crSurface1Points, and any extra entries in it are ignored.
		        IwTArray<IwTsectPnt> acInputPointsArray = new IwTArray<IwTsectPnt>(10);
		        for (int i=0; i<crSurface1Points.Size; ++i)
		        {
			        IwTsectPnt tsectPnt = new IwTsectPnt();
			        tsectPnt.m_vUVCurvePV[0, 0] = crSurface1Points[i];
			        tsectPnt.m_vUVCurvePV[1, 0] = crSurface2Points[i];
			        acInputPointsArray.Add(tsectPnt);
		        }

		        // The seam flag is set only when requested, so the intersector otherwise keeps its
		        // own default for seam crossing.
		        IwAdvSurfaceIntersection pIntersect = new IwAdvSurfaceIntersection(this, crUVDomain, crOtherSurface, crOtherUVDomain);
		        if (bAllowCurveCrossSeam)
		        {
			        pIntersect.SetAllowCurveCrossSeam(true);
		        }

		        pIntersect.DoPointIntersection(acInputPointsArray, bExtendBeforeStart, bExtendAfterEnd, pOptStartDirection, 
                     pdOpt3DApproximationTol, pdOptAngleTolRadians, out rp3DCurve, out rpSurface1UVCurve, out rpSurface2UVCurve, out reCurveType, out rdDeviation);
            }

	        /// <summary>
	        /// Get the point-based curve of intersection with another surface. The optional crthroughPoints argument represents a list 
	        /// of 3D points that the resulting curve will go through. The resulting curve is returned via rp3DCurve. The UVCurves of both intersected surfaces are returned as well,
	        /// via rpSurface1UVCurve and rpSurface2UVCurve.nstdSolution represents an assembly of non-standard intersection data fed back from the Intersect call. 
	        /// pdOpt3DApproximationTol is the three-dimensional tolerance in which the output curve may be approximated, leading to a curve with fewer spans.
	        /// pdAngleTolRadians is the angle tolerance in which output curve may be approximated, leading to a curve with fewer spans. This argument may only be specified when pdOpt3DApproximationTol is also specified.
	        /// </summary>
	        public void PointBasedSurfaceIntersect(IwSurface crOtherSurface, IwTArray<IwVector3d> throughPoints, Nullable<double> pdOpt3DApproximationTol, Nullable<double> pdOptAngleTolRadians,
			    out IwBSplineCurve rp3DCurve, out IwBSplineCurve rpSurface1UVCurve, out IwBSplineCurve rpSurface2UVCurve, out double rdDeviation)
	        {
		        // Convert through points to UV points on both surfaces.
		        IwTArray<IwVector2d> surface1UVPoints = new IwTArray<IwVector2d>();
		        IwTArray<IwVector2d> surface2UVPoints = new IwTArray<IwVector2d>();
		        foreach(IwVector3d throughPoint in throughPoints)
		        {
			        IwVector2d tempUVPoint;
			        DropPoint(throughPoint, out tempUVPoint);
			        surface1UVPoints.Add(tempUVPoint);

			        crOtherSurface.DropPoint(throughPoint, out tempUVPoint);
			        surface2UVPoints.Add(tempUVPoint);
		        }

		        // Derive the direction from the first to second through point, and use it as the starting direction for the intersect operation.
		        IwVector3d throughDirection = throughPoints[1] - throughPoints[0];
		        // The start direction is throughPoints[1] - throughPoints[0], so at least two
		        // through points are required. Every through point is dropped onto both surfaces,
		        // so the UV arrays passed on always match in length.
		        IwTsectCurveType eCurveType;
		        // Both natural domains are used, the curve is never extended past its end points,
		        // and seam crossing is not allowed in this overload.
		        PointBasedSurfaceIntersect(NaturalUVDomain, crOtherSurface, crOtherSurface.NaturalUVDomain, surface1UVPoints, surface2UVPoints, 
			        false, false, throughDirection, pdOpt3DApproximationTol, pdOptAngleTolRadians, false,
				    out rp3DCurve, out rpSurface1UVCurve, out rpSurface2UVCurve, out eCurveType, out rdDeviation);
	        }

	        /// <summary>
	        /// Reverse the parameter direction specified.
	        /// </summary>
	        public virtual void Reverse(IwSrfParamType eSurfParam)
	        {
		        IwAssert.Fails();
	        }

	        /// <summary>
	        /// Reparameterizes the surface so its natural parameter domain is the interval specified. This causes surface parameter 
	        /// interval 0-1 to be mapped to a new parameter range.
	        /// </summary>
	        public virtual void Reparameterize(IwExtent2d crNewDomain)
	        {
		        IwAssert.Fails();
	        }


	        /// <summary>
	        /// Set an owner for this surface.
	        /// The owner is used in the client application by IgSrfSurfaceIntersect function.
	        /// ARGUMENTS:
	        /// pNewOwner - owner of the surface.
	        /// </summary>
	        public void SetOwner(Object pNewOwner)
	        {
		        m_pOwner = pNewOwner;
	        }

	        /// <summary>
	        /// Used by the simple coincidence checker to see if a curve lies on this surface.
	        /// </summary>
	        public virtual void SimpleCoincidenceChecker(IwExtent2d crUVDomain, IwCurve crCurve, IwExtent1d crInterval, double d3dTolerance,
		        out bool rbFoundCoincidence, ref IwSolution rSolution)
	        {
		        rbFoundCoincidence = false;
        		
		        // Evaluate a mid point on the curve and look for a match.
		        IwVector3d vMidCurvePoint = new IwVector3d();
		        crCurve.EvaluatePoint(crInterval.Evaluate(0.5), out vMidCurvePoint);

                // The solution array comes from a recycle pool. The finally block hands it back on
                // every early return as well as on success.
                IwSolutionArray soln200 = IwSolutionArray.RecycleSolution();
                try
                {
		            // A single global hit near the curve midpoint seeds the local solves below.
		            // Without any hit there is nothing to march from, so the method reports no
		            // coincidence.
		            GlobalPointSolve(crUVDomain, IwSolverOperationType.Intersect, vMidCurvePoint, d3dTolerance, null, IwSolutionRequestedType.Single, soln200);
		            if (soln200.Size == 0)
		            {
			            return;
		            }

		            // Operate with UV curves instead of single points to get better results.
		            IwVector2d uvFoundStart = new IwVector2d(soln200[0].m_vStart[0], soln200[0].m_vStart[1]);
		            // The start and end seeds both begin at the midpoint's UV. Each then walks
		            // outward, reusing the previous step's result as the next seed.
		            IwVector2d uvFoundEnd = new IwVector2d(uvFoundStart);
		            double rdFoundStart = 0;
		            double rdFoundEnd = 0;
		            // The sample pairs widen symmetrically about the midpoint. For a degree-3
		            // curve there are 8 steps. Step 0 tests t = 0.4375 and 0.5625, step 1 tests
		            // 0.375 and 0.625, and the last step is pinned to exactly 0 and 1 so the curve
		            // ends are always checked.
		            int nIteratedPoints = crCurve.Degree + 5;
		            for (int i=0; i<nIteratedPoints; ++i)
		            {
			            double t1 = 0.5 - ((i + 1.0) / nIteratedPoints) / 2.0;
			            double t2 = 0.5 + ((i + 1.0) / nIteratedPoints) / 2.0;
			            if (i == nIteratedPoints - 1)
			            {
				            t1 = 0;
				            t2 = 1;
			            }

			            // Finding the starting U, V position of this curve. Make sure that if an exact
			            // solution is not found, at least the slope of the curves is continuous.
			            IwVector3d vP1;
			            crCurve.EvaluatePoint(crInterval.Evaluate(t1), out vP1);
			            bool bFound;
			            IwSolution currentSolution = new IwSolution();
			            LocalPointSolve(crUVDomain, IwSolverOperationType.Minimize, vP1, uvFoundStart, out bFound, ref currentSolution);
			            // If the local minimizer fails or lands outside tolerance, a global
			            // intersect is tried before giving up. This lets the walk recover when the
			            // seed is in the wrong region.
			            if ((bFound == false) || (currentSolution.m_vStart.m_dSolutionValue > d3dTolerance))
			            {
				            // Sometimes the point is outside of the surface. Accept the first point
				            // we find as a valid coincidence point in this case.
				            GlobalPointSolve(crUVDomain, IwSolverOperationType.Intersect, vP1, d3dTolerance, null, IwSolutionRequestedType.Single, soln200);
				            if (soln200.Size > 0)
				            {
					            currentSolution = soln200[0];
				            }
				            // ...otherwise abort the check.
				            else
                            {
					            return;
                            }
			            }
			            uvFoundStart.x = currentSolution.m_vStart[0];
			            uvFoundStart.y = currentSolution.m_vStart[1];
			            rdFoundStart = currentSolution.m_vStart.m_dSolutionValue;
			            // Every sampled point must lie within d3dTolerance of the surface. The
			            // first point that does not ends the check with rbFoundCoincidence still
			            // false.
			            if (rdFoundStart > d3dTolerance)
			            {
				            return;
			            }

			            // Finding the ending U, V position of this curve.
			            IwVector3d vP2;
			            crCurve.EvaluatePoint(crInterval.Evaluate(t2), out vP2);
			            LocalPointSolve(crUVDomain, IwSolverOperationType.Minimize, vP2, uvFoundEnd, out bFound, ref currentSolution);
			            if ((bFound == false) || (currentSolution.m_vStart.m_dSolutionValue > d3dTolerance))
			            {
				            // Sometimes the point is outside of the surface. Accept the first point
				            // we find as a valid coincidence point in this case.
				            GlobalPointSolve(crUVDomain, IwSolverOperationType.Intersect, vP2, d3dTolerance, null, IwSolutionRequestedType.Single, soln200);
				            if (soln200.Size > 0)
				            {
					            currentSolution = soln200[0];
				            }
				            // ...otherwise abort the check.
				            else
                            {
					            return;
                            }
			            }
			            uvFoundEnd.x = currentSolution.m_vStart[0];
			            uvFoundEnd.y = currentSolution.m_vStart[1];
			            rdFoundEnd = currentSolution.m_vStart.m_dSolutionValue;
			            if (rdFoundEnd > d3dTolerance)
			            {
				            return;
			            }
		            }

		            // Success if we reach this far.
		            rbFoundCoincidence = true;
		            // Solution layout: index 0 holds the curve parameter (the interval ends), and
		            // indices 1 and 2 hold the surface U and V found at that end. m_dSolutionValue
		            // holds the distance at that end.
		            rSolution.m_eSolutionType = IwSolutionType.RangeOfValues;
		            rSolution.m_vStart.m_dSolutionValue = rdFoundStart;
		            rSolution.m_vStart[0] = crInterval.Min;
		            rSolution.m_vStart[1] = uvFoundStart.x;
		            rSolution.m_vStart[2] = uvFoundStart.y;
		            rSolution.m_vEnd.m_dSolutionValue = rdFoundEnd;
		            rSolution.m_vEnd[0] = crInterval.Max;
		            rSolution.m_vEnd[1] = uvFoundEnd.x;
		            rSolution.m_vEnd[2] = uvFoundEnd.y;
                }
                finally
                {
                    IwSolutionArray.RecycleSolution(soln200);
                }
	        }

	        /// <summary>
	        /// Snaps the uv-coordinate passed in to knots on this surface. If an associated uv knot is found within the uv tolerance passed
	        /// in then the value is snapped.
	        /// </summary>
	        public void SnapToKnots(IwVector2d crUVOriginal, Double dUVSnapTolerance, ref IwVector2d rUVSnapped)
	        {
		        // s_aKnotBuffer is a shared buffer reused across calls and refilled by GetKnots, first for U
		        // and then for V.
		        if (s_aKnotBuffer == null)
			        s_aKnotBuffer = new IwTArray<double>(256);
    		
		        rUVSnapped = crUVOriginal;

		        // This is a sentinel larger than any real distance. A knot is taken only if it is
		        // strictly within dUVSnapTolerance and closer than any earlier candidate, so on a
		        // tie the first knot wins. If no knot qualifies, the coordinate is left unchanged.
		        double dClosestDistUDirection = 1.7976931348623158e+307;
		        IwTArray<double> aUKnots = s_aKnotBuffer;
		        GetKnots(IwSrfParamType.UDirection, aUKnots);
		        for(int i=0;i < aUKnots.Size;i++)
		        {
			        double dDistFromTarget;
			        dDistFromTarget = Math.Abs(aUKnots[i] - crUVOriginal.x);
			        if ((dDistFromTarget < dClosestDistUDirection) && (dDistFromTarget < dUVSnapTolerance))
			        {
				        rUVSnapped.x = aUKnots[i];
				        dClosestDistUDirection = dDistFromTarget;
			        }
		        }

		        double dClosestDistVDirection = 1.7976931348623158e+307;
		        GetKnots(IwSrfParamType.VDirection, aUKnots);
		        for(int i=0;i < aUKnots.Size;i++)
		        {
			        double dDistFromTarget;
			        dDistFromTarget = Math.Abs(aUKnots[i] - crUVOriginal.y);
			        if ((dDistFromTarget < dClosestDistVDirection) && (dDistFromTarget < dUVSnapTolerance))
			        {
				        rUVSnapped.y = aUKnots[i];
				        dClosestDistVDirection = dDistFromTarget;
			        }
		        }
	        }

	        /// <summary>
	        /// Split at a specific U or V value.
	        /// </summary>
	        public virtual void SplitAt(double dParam, IwSrfParamType eSurfParam, out IwSurface rpLeftSurface, out IwSurface rpRightSurface)
	        {
		        IwAssert.Fails();
		        rpLeftSurface = null;
		        rpRightSurface = null;
	        }

	        /// <summary>
	        /// Convert a UV curve to be within the domain, including a portion that extends into an adjacent 
	        /// domain if the curve crosses a seam. pUVCurve is the UV curve owned by this surface that 
	        /// needs to be cast. pUVCurve may also represent a point on a seam or corner, in which case 
	        /// a UV curve is created from that point to a valid location on the surface. d3dTolerance is the 
	        /// three-dimensional tolerance to use to help determine if the curve falls on a seam or not. The 
	        /// composite UV curve is returned through rpUVCCurve which must reference the UVCurve returned 
	        /// by this method. For curves that use individual UV points as curve knots rather than parameter 
	        /// knots, see also method IwUVCompositeCurve::SegmentByBoundaryWithDomains.
	        ///
	        /// The knots of the composite curve may not exactly match the knots of a single curve that would 
	        /// fall exactly on the parameter space including images of itself on the other side of seams, as 
	        /// knots are not added at points further away than on the other side of seams, as the curve is 
	        /// not synchronized across seams. Regardless, the composite curve will describe the a curve as 
	        /// desired from the standpoint that the curve falls on the desired part of the surface, though it 
	        /// may not be ideal for cloning as its parameterization is simply padded against the seam.
	        /// </summary>
	        public void SubdivideUVCurveToDomain(IwCurve pUVCurve, IwOrientationType eOrientation, double d3dTolerance,
		        out IwCurve rpUVCCurve)
	        {
		        IwAssert.IsTrue(pUVCurve.Dimension == 2);
		        rpUVCCurve = null;
		        IwUVCompositeCurve pCompUVCurve = new IwUVCompositeCurve(this);
		        IwPeriodicUVDomain periodicDomain = PeriodicUVDomain;
		        // A direction counts as periodic here only when its interval spans a full period.
		        // A partial periodic range is treated like an ordinary bounded one.
		        bool bIsPeriodicU = (periodicDomain.IsPeriodicU && periodicDomain.UInterval.IsFullPeriod);
		        bool bIsPeriodicV = (periodicDomain.IsPeriodicV && periodicDomain.VInterval.IsFullPeriod);
		        // With no full-period direction there are no seams to split at, so the input curve
		        // itself is returned.
		        if (!bIsPeriodicU && !bIsPeriodicV)
		        {
			        rpUVCCurve = pUVCurve;
			        return;
		        }

		        // Figure out the edgeCheckCompensationFactor, which is used to determine if any given knot of a curve falls on the 
		        // seam for non-Cartesian uv spaces, like sphere and cones. For the periodic surface, specify a d3dTolerance relative
		        // to the minimum dpdu and dpdv dimension. For instance, on a sphere, the radius may be 10. Going one degree in any
		        // direction will give a 10 * Math.Sin(1) = .174 object space length in that direction. Going half a degree will give
		        // a length in space that is half that. On a hemisphere, half a degree near the seam is enough to get back to the 
		        // seam as the radius is very small. If the object space tolerance of 1e-12 is used in this check, this check will 
		        // fail. The edgeCheckCompensationFactor is therefore used to tolerance the d3dTolerance specified for such non-Cartesian
		        // surface spaces, allowing the .174 dimension in the first example to be multiplied by a factor of 1e-12 to pass the
		        // test. If the tolerance was .174 * .0001 (.0000174), this check would still pass, but the resulting curves would not
		        // be that accurate.
		        IwVector2d point = new IwVector2d(pUVCurve.StartPoint);
		        IwVector3d ptOnSurface;
		        IwVector3d uTangent;
		        IwVector3d vTangent;
		        Evaluate1stDerivatives(point, false, false, out ptOnSurface, out uTangent, out vTangent);
		        IwSrfParamType eSingularity;	// Start point is a singularity (the lower left corner usually)?
		        // At a singular point one tangent collapses, which would make the tolerance factor
		        // below meaningless. The curve midpoint is used instead.
		        if (IsSingularity(point, out eSingularity))
		        {
			        // Pick a point in the middle of the curve to ensure better results.
			        pUVCurve.EvaluatePoint(pUVCurve.NaturalInterval.Evaluate(.5), out point);
                    Evaluate1stDerivatives(point, false, false, out ptOnSurface, out uTangent, out vTangent);
		        }

		        // The 3D tolerance is converted to a UV tolerance through the shorter tangent. For
		        // example, a 3D tolerance of 1e-6 with a shortest tangent length of 10 gives a UV
		        // tolerance of 1e-7.
		        double dTangentLength = Math.Min(uTangent.Length(), vTangent.Length());
		        double edgeCheckCompensationFactorU = d3dTolerance / dTangentLength;

		        // Set up a stack of curves/offsetsToDomain arrays to hold the raw data to process. Wrap this processing in a while loop until
		        // all curves on the stack are processed and handled.
		        IwTArray<IwCurve> oStack = new IwTArray<IwCurve>();
		        // Each stacked curve carries two offsets, its U and V period counts. Push and pop
		        // must stay in mirrored order because the stack is last-in, first-out.
		        IwTArray<int> oStackOffsetsToDomain = new IwTArray<int>();

		        oStack.Add(pUVCurve);
		        oStackOffsetsToDomain.Add(0);
		        oStackOffsetsToDomain.Add(0);

		        // Loop through all entries on the stack, splitting curves at the seams and adding them back to the stack until.
		        // Additional portions of curve are involved. Resulting curves will fall completely within the domain and will
		        // include the proper addition of UV subcurves into the curve and the best parameterization possible for the
		        // composite curve.
		        IwExtent2d domain = NaturalUVDomain;
		        IwBSplineCurve boundaryCurve = null;

                // Polygon used to represent the boundary of the domain. This polygon is sent to IwCurve::GlobalCurveIntersect 
                // to determine curve-surface intersections. It is additionally used if the start point of the UVCurve is not 
                // on the domain, which may happen if only an end cap of the boundaries of a surface is used to generate 
                // curve-surface intersections in the first place. For instance, consider a UV curve with points (-1,0.5) and 
                // (2,0.5) on a surface with domain [(0.25,0.25), (1.25,0.75)]. Normally curve-surface intersections on the 
                // boundary of a surface would be used to subdivide the curve at around parameters (.1875) and (2.8125/3)
                // of the UV curve, given the domain of the surface. The first subdivided curve might have points (0.25,0.5)
                // and (2,0.5), and have the properties of being on the boundary already. In situations where no boundary
                // intersection is detected, like in the above example, the resulting curves could extend into the domain at 
                // all. An additional check and subdivision call to TrimWithDomain would occur in this case, causing different 
                // results. Either of these cases could theoretically occur, and the approach of checking here makes it so that 
                // either case is handled correctly. 
		        IwTArray<IwVector3d> vertices = new IwTArray<IwVector3d>(4);
		        // The corners run (umin,vmin), (umin,vmax), (umax,vmax), (umax,vmin). The code
		        // below reads the integer part of a boundary parameter as the edge index.
		        // Parameters 0–1 are the umin edge, 1–2 the vmax edge, 2–3 the umax edge, and 3–4
		        // the vmin edge.
		        vertices.Add((IwVector3d)domain.Min);
		        vertices.Add(new IwVector3d(domain.Min.x, domain.Max.y, 0));
		        vertices.Add((IwVector3d)domain.Max);
                vertices.Add(new IwVector3d(domain.Max.x, domain.Min.y, 0));
		        IwTArray<double> weights = new IwTArray<double>(4);
                for (int i=0; i<4; i++)
		        {
			        weights.Add(1.0);	// NURBS weight
		        }
                // The polygon is closed so that crossings on the last edge, from (umax,vmin) back
                // to (umin,vmin), are also found.
                IwBSplineCurve.CreateCardinalSpline(vertices, weights, true, out boundaryCurve);

		        while (oStack.Size != 0)
		        {
			        IwCurve pCurrCurve;
			        oStack.Pop(out pCurrCurve);
			        int nCurrCUOffset;
			        oStackOffsetsToDomain.Pop(out nCurrCUOffset);
			        int nCurrCVOffset;
			        oStackOffsetsToDomain.Pop(out nCurrCVOffset);

			        // Cast the current curve by the number of offsets currently specified. This is used when subdividing curves
			        // that extend beyond U=0 to U=-.25, for instance. In such cases, the curve is first completely subdivided,
			        // then the left-most curve that falls on U=-.25 to U=0 is moved into the first parameter to yield U=0 to U=.25.
			        // It is necessary to store an original offset of 1 with the curve that was found to fall on U=-.25 to U=0 to
			        // ensure the resulting composite curve is correctly offset to U=0 to U=.25.
			        IwVector3d vCurveStart, vStartUVTangent;
                    pCurrCurve.Evaluate1st(pCurrCurve.NaturalInterval.Evaluate(0), false, out vCurveStart, out vStartUVTangent);
			        IwVector2d vCurveStart2D = new IwVector2d(vCurveStart.x, vCurveStart.y);
                    // Normalizing the start point brings it into the base period. If it then lies
                    // on a seam while heading outward, it is moved to the opposite seam so that
                    // the curve runs into the domain rather than straight out of it.
                    IwVector2d vStartPoint = periodicDomain.NormalizePoint(vCurveStart2D);
                    if (IwMath.AreSame(vStartPoint.x, domain.Min.x, edgeCheckCompensationFactorU) && periodicDomain.IsPeriodicU)
			        {
				        if (vStartUVTangent.x < -1e-12)
				        {
                            vStartPoint.x = domain.Max.x;
				        }
			        }
			        else if (IwMath.AreSame(vStartPoint.x, domain.Max.x, edgeCheckCompensationFactorU) && periodicDomain.IsPeriodicU)
			        {
				        if (vStartUVTangent.x > 1e-12)
				        {
                            vStartPoint.x = domain.Min.x;
				        }
			        }
			        else if (IwMath.AreSame(vStartPoint.y, domain.Min.y, edgeCheckCompensationFactorU) && periodicDomain.IsPeriodicV)
			        {
				        if (vStartUVTangent.y < -1e-12)
				        {
					        vStartPoint.y = domain.Max.y;
				        }
			        }
			        else if (IwMath.AreSame(vStartPoint.y, domain.Max.y, edgeCheckCompensationFactorU) && periodicDomain.IsPeriodicV && vStartUVTangent.y > 1e-12)
			        {
                        vStartPoint.y = domain.Min.y;
			        }

			        if (vStartPoint.Equals(vCurveStart2D) == false)
			        {
				        IwVector3d vTranslateVector = (IwVector3d)(vStartPoint - vCurveStart2D);
				        if (bIsPeriodicU)
				        {
					        // Translating by +1 period lowers the stored offset by 1. This way the
					        // composite curve can still map the shifted piece back to its true
					        // position.
					        nCurrCUOffset -= (int)Math.Round(vTranslateVector.x / periodicDomain.UPeriod);
				        }
				        if (bIsPeriodicV)
				        {
					        nCurrCVOffset -= (int)Math.Round(vTranslateVector.y / periodicDomain.VPeriod);
				        }
				        IwAxis2Placement axis2p = new IwAxis2Placement(false);
				        axis2p.Translate(vTranslateVector);
                        pCurrCurve.Transform(axis2p);
			        }

                    IwSolutionArray arIntersections = new IwSolutionArray(16);
			        IwSolutionArray arTempIntersections = new IwSolutionArray(16);		// List of intersections after unique subdivision curves are taken into account.

			        // Compute a UV intersect curve to divide this curve into discrete parts at various UV boundary intersections. Wrap calls to obtain intersections
			        // in a while loop until no duplicate crossing points are found. This is to deal with the situation where there are extremely steep slopes in
			        // the UVCurve, which can cause a single curve crossing to be described as multiple points resulting from the subdivided curves. The only
			        // way to avoid that appears to be to combine this code with some sort of extrapolation of steep slopes.
			        pCurrCurve.GlobalCurveIntersect(pCurrCurve.NaturalInterval, boundaryCurve, boundaryCurve.NaturalInterval, edgeCheckCompensationFactorU, 
				        arIntersections);

			        // Look for inexact matches.
			        if (arIntersections.Size > 1)
			        {
				        bool bRequiresRecompute = false;

				        // Find a difference between the distance from one parameter to the next in order to help determine if solution points are identical or nearly identical.
				        IwPeriodicUVDomain tempDomain = PeriodicUVDomain;
				        IwVector2d vTempDiagonal = tempDomain.DiagonalVector;
				        // The duplicate tolerance is 0.1% of the domain diagonal plus a floor. A
				        // 360 by 180 domain gives a U tolerance of 0.361 and a V tolerance of
				        // 0.181.
				        double uEpsilon = .001 * (1.0 + vTempDiagonal.x);
				        double vEpsilon = .001 * (1.0 + vTempDiagonal.y);

				        // Each pass removes at most one near-duplicate and then starts over. The
				        // loop ends on the first pass that finds none.
				        while (!bRequiresRecompute)
				        {
					        bRequiresRecompute = true;

					        for(int iter = 0;
						        iter < arIntersections.Size;
						        iter++)
					        {
						        IwVector2d currentPoint = new IwVector2d(arIntersections[iter].m_vStart[0], arIntersections[iter].m_vStart[1]);
								
						        for(int substeps = iter + 1;
							        substeps < arIntersections.Size;
							        substeps++)
						        {
							        IwVector2d nextPoint = new IwVector2d(arIntersections[substeps].m_vStart[0], arIntersections[substeps].m_vStart[1]);

							        if ((Math.Abs(currentPoint.x - nextPoint.x) < uEpsilon) && (Math.Abs(currentPoint.y - nextPoint.y) < vEpsilon))
							        {
								        bRequiresRecompute = false;
								        arIntersections.RemoveAt(substeps, 1);
								        break;
							        }
						        }

						        if (!bRequiresRecompute)
							        break;
					        }
				        }
			        }

			        // Remove any curves found to extend beyond the parameter range of the current curve. 
			        for(int i=0;
				        i < arIntersections.Size;
				        i++)
			        {
				        if (!(pCurrCurve.NaturalInterval.ContainsValue(arIntersections[i].m_vStart[0])))
				        {
					        // The index is stepped back so that the element shifted into slot i is
					        // also tested.
					        arIntersections.RemoveAt(i--);
				        }
			        }

			        // arTempIntersections may grow while it is being iterated, because seam-end
			        // entries are appended below.
			        int nNumTempSolutions = arTempIntersections.Append(arIntersections);

			        bool bPushNewCurves = false;
			        if (arTempIntersections.Size > 0)
			        {
				        IwExtent1d currCurveParamExtent = pCurrCurve.NaturalInterval;
				        // The split tolerance is relative to the curve's parameter length. A curve
				        // on [0, 2] gets 2e-5.
				        double dTolerance = currCurveParamExtent.Length * .00001;	// Describes how much length tolerance is allowed in finding common points in curves.
				        for(int iter = 0;
					        iter < arTempIntersections.Size;
					        iter++)
				        {
					        IwSolution tempIntersect = arTempIntersections[iter];
					        IwCurve pNewUVCurve = null;

					        double solnU = tempIntersect.m_vStart[0];
					        double solnV = tempIntersect.m_vStart[1];

					        if (tempIntersect.m_eSolutionType == IwSolutionType.RangeOfValues)
					        {
						        bool bMatched = false;

						        double dIntersectLowV = solnV;
						        double dIntersectHighV = tempIntersect.m_vEnd[1];
						        double dIntersectMidV = (dIntersectLowV + dIntersectHighV) / 2.0;

						        // First, check for a range of intersections that starts and ends at the same curve parameter. Such a range
						        // is treated as a single crossing point and processed again as such.
						        if (IwMath.AreSame(solnU, tempIntersect.m_vEnd[0], dTolerance))
						        {
							        tempIntersect.m_eSolutionType = IwSolutionType.SingleValue;
							        arTempIntersections[iter] = tempIntersect;
							        // A range that starts and ends at the same curve parameter is
							        // rewritten as a single point. The same index is then
							        // revisited so it takes the single-value branch.
							        iter--;
							        continue;
						        }

						        // Only ranges that lie on a single side of the boundary are processed further. For such a range the
						        // side determines which seam direction the range runs along.
						        IwSrfParamType? setStartPad = null;
						        IwExtent1d tempExtent = new IwExtent1d(dIntersectLowV);
						        tempExtent.AddValue(dIntersectHighV);
						        tempExtent.ContractRelative(.001);
						        // After a 0.1% inward contraction, both range ends must fall
						        // within the same boundary edge. Ranges that span a corner are
						        // skipped.
						        if ((int)(tempExtent.Min) != (int)(tempExtent.Max))
						        {
							        continue;
						        }

						        // If the assignment of eSrfParamType value is less clear, as when
						        // dIntersectMidV is 1.9999, it is assumed that it is safer to split the surface in the U direction
						        // for a closed edge, as opposed to the short segment of curve that would result from a split
						        // in the V direction. 
						        if ((dIntersectMidV > 1.0 && dIntersectMidV < 2.0) ||
							        (dIntersectMidV > 3.0 && dIntersectMidV < 4.0)
						        )
						        {
							        if (!bIsPeriodicV)
							        {
								        bMatched = true;
							        }
							        setStartPad = IwSrfParamType.VDirection;
						        }
						        else
						        {
							        if (!bIsPeriodicU)
							        {
								        bMatched = true;
							        }
							        setStartPad = IwSrfParamType.UDirection;
						        }

						        // Here the range lies along an edge that is not a periodic seam.
						        // Its ends are only requeued as single points, so real seam
						        // crossings there still split the curve.
						        if (bMatched)
						        {
							        // If the curve starts exactly on the seam, include a 0 extent to NaturalSurfaceDomain curve in addition to
							        // a 0 extent to PeriodicUVDomain portion of the same subcurve.
							        if (Math.Abs(dIntersectLowV - (int)dIntersectLowV) < 1e-12)
							        {
								        IwSolution additionalSolution = new IwSolution();
								        additionalSolution.CopyDataFrom(tempIntersect);
								        additionalSolution.m_eSolutionType = IwSolutionType.SingleValue;
								        arTempIntersections.Add(additionalSolution);
							        }

							        // If the curve ends exactly on the seam, include a subcurve that is exactly 0 extent to the
							        // NaturalSurfaceDomain curve.
							        if (Math.Abs(dIntersectHighV - (int)dIntersectHighV) < 1e-12)
							        {
								        IwSolution additionalSolution = new IwSolution();
								        additionalSolution.CopyDataFrom(tempIntersect);
								        additionalSolution.m_eSolutionType = IwSolutionType.SingleValue;
								        additionalSolution.m_vStart = tempIntersect.m_vEnd;
								        arTempIntersections.Add(additionalSolution);
							        }
							        continue;
						        }

						        // Split the current curve at the start and at the end of the range, where each lies inside the curve
						        // by more than the tolerance. The portion before the range and the portion along the range are added
						        // to the composite curve; the portion after the range is handled as a changeup below.
						        IwCurve insideCurve = null;
						        IwCurve outsideCurve = null;
						        IwCurve testCurve = pCurrCurve;
						        double dRangeStart = tempIntersect.m_vStart[0];
						        double dRangeEnd = tempIntersect.m_vEnd[0];

						        if (pCurrCurve.NaturalInterval.ContainsValue(dRangeStart - dTolerance) &&
							        pCurrCurve.NaturalInterval.ContainsValue(dRangeStart + dTolerance))
						        {
							        testCurve.CreateBySplitCurve(dRangeStart, out insideCurve);
							        pCompUVCurve.AddUVComponent(testCurve, testCurve.NaturalInterval, null, nCurrCUOffset, nCurrCVOffset,
								        eOrientation, edgeCheckCompensationFactorU, null);
						        }
						        else
						        {
							        insideCurve = testCurve;
						        }

						        if (insideCurve.NaturalInterval.ContainsValue(dRangeEnd - dTolerance) &&
							        insideCurve.NaturalInterval.ContainsValue(dRangeEnd + dTolerance))
						        {
							        insideCurve.CreateBySplitCurve(dRangeEnd, out outsideCurve);
							        pNewUVCurve = outsideCurve;
						        }

						        pCompUVCurve.AddUVComponent(insideCurve, insideCurve.NaturalInterval, setStartPad, nCurrCUOffset, nCurrCVOffset,
							        eOrientation, edgeCheckCompensationFactorU, null);

						        // Without a trailing portion the whole curve has been added
						        // already. The curve is marked as handled so it is not added again
						        // below.
						        if (pNewUVCurve == null)
						        {
							        bPushNewCurves = true;
							        break;
						        }
					        }
					        else if (tempIntersect.m_eSolutionType == IwSolutionType.SingleValue)
					        {
						        // Remove any error case where the solution point is very close to the start or end of the actual subcurve. 
						        if (Math.Abs(solnU - pCurrCurve.NaturalInterval.Min) < dTolerance)
						        {
							        continue;
						        }
						        if (Math.Abs(solnU - pCurrCurve.NaturalInterval.Max) < dTolerance)
						        {
							        continue;
						        }

						        // Split the given parameter, using cubic spline rules where the curves are split with smaller subcurves on either side of
						        // the value or using linear split rules elsewhere. A smaller subcurve should be wrapped into the next section of parameters in
						        // to a composite curve via the eOrientation.
						        double eighthDivSize = solnU / 100.0;
						        double tempParamLower = solnU - eighthDivSize;
						        double tempParamUpper = solnU + eighthDivSize;

						        IwVector3d tempPtTest1, tempPtTest2;
						        pCurrCurve.EvaluatePoint(tempParamLower, out tempPtTest1);
						        pCurrCurve.EvaluatePoint(tempParamUpper, out tempPtTest2);
						        bool bCrossedU = periodicDomain.IsLineCrossingUPeriod(tempPtTest1.x, tempPtTest2.x);
						        bool bCrossedV = periodicDomain.IsLineCrossingVPeriod(tempPtTest1.y, tempPtTest2.y);
						        // A boundary touch whose two sides do not straddle a period is not
						        // a seam crossing, so the curve is not split there.
						        if ( (bCrossedU == false) && (bCrossedV == false) )
						        {
							        continue;
						        }

						        // After the split, pCurrCurve keeps the part before solnU, which
						        // is added now. The rest goes back onto the stack.
						        pCurrCurve.CreateBySplitCurve(solnU, out pNewUVCurve);
						        pCompUVCurve.AddUVComponent(pCurrCurve, pCurrCurve.NaturalInterval, null, nCurrCUOffset, nCurrCVOffset, 
							        eOrientation, edgeCheckCompensationFactorU, null);
					        }

					        // Handle changeups. A changeup is where the curve of interest to be subdivided crosses the seam u=0.25, and somewhere later crosses 
					        // the seam u=-.25, for instance, with nothing else in between. The results here will be the necessity to add an additional offset in
					        // the winding of the composite curve and a translation of one of subcurves that will cause a flat spot at exactly u=0.,0
					        if (pNewUVCurve != null)
					        {
						        IwVector3d translationVector = new IwVector3d(0,0,0);
						        int nNumUAddition = nCurrCUOffset;
						        int nNumVAddition = nCurrCVOffset;

						        // The edge hit decides which way the remainder is shifted back
						        // into the domain. Crossing umin shifts by +UPeriod, vmax by
						        // −VPeriod, umax by −UPeriod, and vmin by +VPeriod. Each offset
						        // moves opposite to the translation.
						        if (solnV <= 1.0 && bIsPeriodicU)
						        {
							        translationVector = new IwVector3d(periodicDomain.UPeriod, 0, 0);
							        nNumUAddition--;
						        }
						        else if (solnV <= 2.0 && bIsPeriodicV)
						        {
							        translationVector = new IwVector3d(0, -periodicDomain.VPeriod, 0);
							        nNumVAddition++;
						        }
						        else if (solnV <= 3.0 && bIsPeriodicU)
						        {
							        translationVector = new IwVector3d(-periodicDomain.UPeriod, 0, 0);
							        nNumUAddition++;
						        }
						        else if (bIsPeriodicV)
						        {
							        translationVector = new IwVector3d(0, periodicDomain.VPeriod, 0);
							        nNumVAddition--;
						        }
						        else
						        {
							        IwAssert.Fails();
						        }

						        IwAxis2Placement axis2p = new IwAxis2Placement(false);
						        axis2p.Translate(translationVector);
						        pNewUVCurve.Transform(axis2p);
						        oStack.Add(pNewUVCurve);
						        // V is pushed before U so that the U offset pops first, matching
						        // the pops at the top of the loop.
						        oStackOffsetsToDomain.Add(nNumVAddition);
						        oStackOffsetsToDomain.Add(nNumUAddition);
						        bPushNewCurves = true;

						        // Only the first effective split is processed. The remainder is
						        // revisited from the stack with fresh intersections in its new
						        // position.
						        break;
					        }
				        }

			        }
        			
			        // This curve was already consumed by splits, so it must not also be added
			        // whole.
			        if (bPushNewCurves == true)
			        {
				        continue;
			        }

			        // Curve is currently bounded. Add it to the composite curve.
			        pCompUVCurve.AddUVComponent(pCurrCurve, pCurrCurve.NaturalInterval, null, nCurrCUOffset, nCurrCVOffset, eOrientation, edgeCheckCompensationFactorU, null);

		        }


                // A single component is returned only if it lies on a boundary. Otherwise the
                // original curve is handed back unchanged. The loop always adds at least one
                // component, so Components[0] exists.
                if ((pCompUVCurve.NumComponents > 1) || (pCompUVCurve.Components[0].LiesOnBoundary != null))
                {
                    // Composite UV curve to return is done.
                    rpUVCCurve = pCompUVCurve;
                }
                else
                {
                    // There are seams in the surface domain but the curve does not cross them so we return the original curve.
                    rpUVCCurve = pUVCurve;
                }
	        }

	        /// <summary>
	        /// Swaps the u and v directions of this surface, causing them to represent the v and u directions, respectively.
	        /// </summary>
	        public virtual void SwapUV()
	        {
		        IwAssert.Fails();
	        }

	        /// <summary>
	        /// Apply a transformation to the surface. The optional arguments crRotateNMove and cpOptScale can 
	        /// be specified to rotate and move or schew the surface respectively.
	        /// </summary>
	        public virtual void Transform(IwAxis2Placement crRotateNMove, Nullable<IwVector3d> cpOptScale = null)
	        {
		        IwAssert.Fails();
	        }

	        /// <summary>
	        /// Trim the surface with a UV domain. This is generally only used on a temporary basis when crossing 
	        /// seams is possible, to avoid self-intersection testing. The UV domain passed in will be used as the 
	        /// space for the new surface, which will have control points located where they are, and which may 
	        /// be parameterized differently than the original surface. To include crossing of seams as part of 
	        /// the boundary, use SubdivideUVCurveToDomain instead to compute composite UV curves with seams.
	        /// </summary>
	        public virtual void TrimWithDomain(IwExtent2d crTrimUVDomain)
	        {
		        IwAssert.Fails();
	        }

	        /// <summary>
	        /// Trim a uv curve with the specified domain. 
	        /// </summary>
	        public static void TrimUVCurveToDomain(IwBSplineCurve pUVCurve, double dParamInside, IwExtent2d rTrimDomain)
	        {
	        }

	        /// <summary>
	        /// Identify if this surface share a coincident boundary with surface pSurface, and if so modify this
	        /// surface and modify this surface to have a boundary that matches or is larger than that of surface 
	        /// pSurface. The modification of this surface will preserve its topology and geometry as much as possible.
	        /// For instance, UVCurves might be added to preserve the existing geometry while forcing the boundary to
	        /// match. Only the boundary geometry that corresponds to pSurface's boundaries is specifically guaranteed 
	        /// to match pSurface. For instance, if pSurface has a boundary that only matches this surface on one side,
	        /// it will be assumed that this is an inner hole and that boundary curve will not be clipped.
	        ///
	        /// Currently this method only supports the case where the domains are equal. More complex coincidences may
	        /// be supported by this method in the future.
	        /// </summary>
	        public virtual void UnionCoincidenceDomains(IwSurface pSurface, out bool rbSuccess)
	        {
		        rbSuccess = false;

		        IwExtent2d thisUVDomain = NaturalUVDomain;
		        IwExtent2d otherUVDomain = pSurface.NaturalUVDomain;
		        // Both domain corners must match to within 1e-12, so only equal domains are
		        // accepted.
		        if (thisUVDomain.Min.DistanceBetween(otherUVDomain.Min) > 1e-12)
		        {
			        return;
		        }

		        if (thisUVDomain.Max.DistanceBetween(otherUVDomain.Max) > 1e-12)
		        {
			        return;
		        }

		        // Temporary implementation to allow this operation in the field, but force it to only work when the 
		        // surfaces have an equal domain. Otherwise they are not really compatible for joining. The current
		        // implementation will not really make any geometric changes to this surface in such a case, as currently
		        // there are no IwBSplineSurface or IwBSplineCurve instances that have a boundary with a larger domain
		        // (but different topology, etc) than that of this surface. If such changes are required, the method
		        // implemented in this derivative method will need to be revised.
		        rbSuccess = true;
	        }

	        /// <summary>
	        /// Write output to a file
	        /// </summary>
	        public virtual void WriteToFile(char cOutputFileName, bool bSkipHeaderWrite, bool bNewFile)
	        {
		        IwAssert.Fails();
	        }

	    }
}
