/*
 * An abstract parametric surface whose shared geometric queries are built on its abstract
 * evaluation, iso-curve, knot, degree and point-solver members. Size estimates measure iso curves
 * through the domain midpoint, and area comes from Romberg integration over u. Bounding boxes are
 * read from the top node of the surface cache tree and padded. Continuity at knots is found by
 * sampling iso curves across the other direction and keeping the weakest value at each knot. Cubic
 * Bezier patches are built from corner positions, tangents and twists scaled to the UV domain.
 */
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using System;


namespace Teltazo.SolidsSharp.Surface
{
	[Serializable]
	[PersistedContract("psiw.solidsharp.surface.iwsurface", 1)]
	public abstract partial class IwSurface : IwAObject
	{
		[PersistedIgnore]
		private object m_pOwner;

		/// <summary>
		/// ThreadStatic scratch storage: each thread gets its own slot, which starts null on every
		/// thread, so these buffers need no locking but must be created on each thread before use.
		/// </summary>
		[ThreadStatic] private static IwVector3d[] s_aDropPoints;

		[ThreadStatic] private static IwVector2d[] s_aDroppedUVs;

		[ThreadStatic] private static IwVector3d[,] s_aScratchDerivatives1;

		[ThreadStatic] private static IwVector3d[,] s_aScratchDerivatives2;

		[ThreadStatic] private static IwVector3d[,] s_aScratchDerivatives3;

		[ThreadStatic] private static IwVector3d[,] s_aScratchDerivatives4;

		[ThreadStatic] private static IwTArray<double> s_aScratchValues1;

		[ThreadStatic] private static IwTArray<double> s_aScratchValues2;

		[ThreadStatic] private static IwSPGlobalSolverRef s_pointSolver;

		[ThreadStatic] private static IwExtentNd s_solveDomain;

		[ThreadStatic] private static IwTArray<bool> s_solvePeriodic;

		[ThreadStatic] private static IwTArray<double> s_aSolveGuess;

		[ThreadStatic] private static IwTArray<double> s_aSolveResult;

		[ThreadStatic] private static IwFindPSNormalENFO s_normalENFO;

		[ThreadStatic] private static IwLocalSolveNd s_localSolveNd;

		[ThreadStatic] private static IwTArray<double> s_aKnotBuffer;

		[ThreadStatic] private static int[,] s_alMinUVIndex;

		[ThreadStatic] private static int[,] s_alMaxUVIndex;

		[ThreadStatic] private static double[] s_adMinDistSq;

		[ThreadStatic] private static double[] s_adMaxDistSq;

		[ThreadStatic] private static IwVector2d[] s_aGuessUVs;

		protected override void Dispose(bool disposing)
		{
			// The IsDisposed guard makes a second Dispose call do nothing.
			if (!this.IsDisposed)
			{
				if (disposing)
				{
					// Observers get the destruction notice while the owner is still set; the owner
					// is cleared only afterwards.
					this.Notify(IwNotifyOperation.DestructionNotification, null, null);
					this.m_pOwner = null;
				}
				base.Dispose(disposing);
				// The flag is set after base disposal, so base code still sees the object as not
				// yet disposed.
				this.IsDisposed = true;
			}
		}

		/// <summary>
		/// A new placement is built on each read.
		/// </summary>
		public virtual IwAxis2Placement Position
		{
			get
			{
				return new IwAxis2Placement(false);
			}
		}

		/// <summary>
		/// Both constructors only run the library check; the copy constructor reads nothing from
		/// its source.
		/// </summary>
		public IwSurface()
		{
			IwAssert.CheckSolidsSharpTimeBomb();
		}

		public IwSurface(IwSurface crSourceSurface)
		{
			IwAssert.CheckSolidsSharpTimeBomb();
		}

		public virtual void AdjustSTEPUVDomain(IwExtent2d crNewSTEPUVDomain)
		{
			// The base version asserts failure, so it can only be used where a subclass overrides
			// it.
			IwAssert.Fails();
		}

		/// <summary>
		/// Each size is measured along the iso curve through the domain midpoint. The constant-u
		/// curve runs in v, so its length goes into y, and the constant-v curve's length goes into
		/// x. Example: for domain [0,2]x[0,4] the midpoint is (1,2), and y is the length of u=1
		/// over v in [0,4].
		/// </summary>
		public void ApproximateUVSizeOnDomain(IwExtent2d domain, out IwVector2d rUVSize)
		{
			rUVSize = default(IwVector2d);
			double dHalf = 0.5;
			IwVector2d sMidUV = domain.Evaluate(dHalf, dHalf);
			IwCurve pIsoCurve;
			this.CreateIsoParametricCurve(IwSrfParamType.UDirection, sMidUV.x, 0.0, out pIsoCurve);
			// Only the part of the iso curve inside the requested v range is measured, with 8 as
			// the sampling argument.
			double dLength = pIsoCurve.ApproximateLength(new IwExtent1d(domain.Min.y, domain.Max.y), 8);
			rUVSize.y += dLength;
			this.CreateIsoParametricCurve(IwSrfParamType.VDirection, sMidUV.y, 0.0, out pIsoCurve);
			dLength = pIsoCurve.ApproximateLength(new IwExtent1d(domain.Min.x, domain.Max.x), 8);
			rUVSize.x += dLength;
		}

		/// <summary>
		/// Works like ApproximateUVSizeOnDomain on the natural domain, but measures each iso curve
		/// over its whole natural interval and not over a sub-range.
		/// </summary>
		public void ApproximateUVSize(out IwVector2d rUVSize)
		{
			rUVSize = default(IwVector2d);
			IwExtent2d naturalUVDomain = this.NaturalUVDomain;
			double dHalf = 0.5;
			IwVector2d sMidUV = naturalUVDomain.Evaluate(dHalf, dHalf);
			IwCurve pIsoCurve;
			this.CreateIsoParametricCurve(IwSrfParamType.UDirection, sMidUV.x, 0.0, out pIsoCurve);
			double dLength = pIsoCurve.ApproximateLength(pIsoCurve.NaturalInterval, 8);
			rUVSize.y += dLength;
			this.CreateIsoParametricCurve(IwSrfParamType.VDirection, sMidUV.y, 0.0, out pIsoCurve);
			dLength = pIsoCurve.ApproximateLength(pIsoCurve.NaturalInterval, 8);
			rUVSize.x += dLength;
		}

		public virtual void Area(IwExtent2d crUVDomain, double dDesiredAccuracy, out double rdArea)
		{
			IwExtent3d sBox = default(IwExtent3d);
			// The box diagonal sets the scale for the accuracy check, so a tolerance that is too
			// small for the part's size fails the assertion.
			this.CalculateBoundingBox(crUVDomain, ref sBox);
			double dDiagonal = sBox.Min.DistanceBetween(sBox.Max);
			IwAssert.IsTrue(dDesiredAccuracy * dDiagonal > 1E-08);
			double dArea = 0.0;
			// The integrand receives the whole domain and a tolerance 100 times tighter than the
			// outer one. The outer Romberg integral runs over the u range only.
			IwIntegrator integrator = new IwIntegrator(new IwAreaIFEO(this, crUVDomain, dDesiredAccuracy / 100.0));
			integrator.IntegrateIt(crUVDomain.Min.x, crUVDomain.Max.x, IwIntegratorAlgorithmType.RombergIntegration, dDesiredAccuracy, out dArea);
			rdArea = dArea;
		}

		/// <summary>
		/// Tessellates the curve, drops each sample point onto the surface and keeps the largest
		/// minimum distance. Points with no solution are skipped, and an empty tessellation leaves
		/// the result at 0.
		/// </summary>
		public virtual void ApproximateMaxCurveDistance(IwCurve cr3dCurve, double dChordHeightTolerance, double dAngleTolDeg, int lMinPoints, out double rdMaxDistToSurf)
		{
			IwTArray<IwVector3d> aPoints = new IwTArray<IwVector3d>(256);
			cr3dCurve.Tessellate(cr3dCurve.NaturalInterval, dChordHeightTolerance, dAngleTolDeg, lMinPoints, null, aPoints);
			IwSolutionArray sSolutions = new IwSolutionArray(16);
			rdMaxDistToSurf = 0.0;
			for (int i = 0; i < aPoints.Size; i++)
			{
				// The solve tolerance is one tenth of the chord height, and it runs over the whole
				// natural domain.
				this.GlobalPointSolve(this.NaturalUVDomain, IwSolverOperationType.Minimize, aPoints[i], dChordHeightTolerance / 10.0, null, IwSolutionRequestedType.Single, sSolutions);
				if (sSolutions.Size > 0)
				{
					IwSolution sSolution = sSolutions[0];
					double dDistance = sSolution.m_vStart.m_dSolutionValue;
					if (dDistance > rdMaxDistToSurf)
					{
						rdMaxDistToSurf = dDistance;
					}
				}
			}
		}

		/// <summary>
		/// Each convenience overload below sends its call to the seven-argument version. Boxes the
		/// caller did not ask for go in as local dummies with their flag set to false.
		/// </summary>
		public virtual void CalculateBoundingBox(ref IwExtent3d bbox)
		{
			IwPolarBox sPolarBox = default(IwPolarBox);
			IwPseudoBox sPseudoBox = default(IwPseudoBox);
			this.CalculateBoundingBox(this.NaturalUVDomain, true, ref bbox, false, ref sPseudoBox, false, ref sPolarBox);
		}

		public IwExtent3d CalculateBoundingBox()
		{
			IwExtent3d result = default(IwExtent3d);
			this.CalculateBoundingBox(ref result);
			return result;
		}

		public void CalculateBoundingBox(IwExtent2d crUVDomain, ref IwExtent3d pNormalBox)
		{
			IwPolarBox sPolarBox = default(IwPolarBox);
			IwPseudoBox sPseudoBox = default(IwPseudoBox);
			this.CalculateBoundingBox(crUVDomain, true, ref pNormalBox, false, ref sPseudoBox, false, ref sPolarBox);
		}

		public void CalculateBoundingBox(IwExtent2d crUVDomain, ref IwPseudoBox pPseudoBox)
		{
			IwPolarBox sPolarBox = default(IwPolarBox);
			IwExtent3d sNormalBox = default(IwExtent3d);
			this.CalculateBoundingBox(crUVDomain, false, ref sNormalBox, true, ref pPseudoBox, false, ref sPolarBox);
		}

		public void CalculateBoundingBox(IwExtent2d crUVDomain, ref IwPolarBox pPolarBox)
		{
			IwPseudoBox sPseudoBox = default(IwPseudoBox);
			IwExtent3d sNormalBox = default(IwExtent3d);
			this.CalculateBoundingBox(crUVDomain, false, ref sNormalBox, false, ref sPseudoBox, true, ref pPolarBox);
		}

		public void CalculateBoundingBox(IwExtent2d crUVDomain, ref IwExtent3d pNormalBox, ref IwPseudoBox pPseudoBox, ref IwPolarBox pPolarBox)
		{
			this.CalculateBoundingBox(crUVDomain, true, ref pNormalBox, true, ref pPseudoBox, true, ref pPolarBox);
		}

		public void CalculateBoundingBox(IwExtent2d crUVDomain, ref IwExtent3d pNormalBox, ref IwPseudoBox pPseudoBox)
		{
			IwPolarBox sPolarBox = default(IwPolarBox);
			this.CalculateBoundingBox(crUVDomain, true, ref pNormalBox, true, ref pPseudoBox, false, ref sPolarBox);
		}

		public virtual void CalculateBoundingBox(IwExtent2d crUVDomain, bool bDoNormalBox, ref IwExtent3d pNormalBox, bool bDoPseudoBox, ref IwPseudoBox pPseudoBox, bool bDoPolarBox, ref IwPolarBox pPolarBox)
		{
			// At least one box type must be requested.
			IwAssert.IsTrue(bDoNormalBox | bDoPseudoBox | bDoPolarBox);
			IwSurfaceCacheRef surfaceCacheRef = IwSurface.GetSurfaceCacheRef(this);
			IwAssert.NotNull(surfaceCacheRef);
			int topNode = surfaceCacheRef.Tree.TopNode;
			// Every box comes from the root of the cached tree, which covers the whole surface.
			IwTreeNodeRef<int> topNodeRef = surfaceCacheRef.Tree.m_pNodes[topNode];
			if (bDoNormalBox)
			{
				pNormalBox = topNodeRef.m_sBBox;
				IwVector3d vCenter = default(IwVector3d);
				double dRadius;
				pNormalBox.ComputeSphereBound(out vCenter, out dRadius);
				// Pads the box by one twentieth of its bounding-sphere radius. Example: radius 10
				// gives a pad of 0.5 on every side.
				pNormalBox.ExpandAbsolute(dRadius / 20.0);
			}
			if (bDoPseudoBox)
			{
				pPseudoBox = surfaceCacheRef.GetNodePseudoBox(topNode);
				IwVector3d vCenter = default(IwVector3d);
				double dRadius;
				// The pseudo box gets the same padding, worked out from the normal box of the top
				// node.
				topNodeRef.m_sBBox.ComputeSphereBound(out vCenter, out dRadius);
				pPseudoBox.ExpandAbsolute(dRadius / 20.0);
			}
			if (bDoPolarBox)
			{
				// The polar box is returned as cached, with no padding.
				pPolarBox = surfaceCacheRef.GetNodePolarBox(topNode);
			}
		}

		/// <summary>
		/// Starts from a default guess for each knot: Discontinuous at the two ends and
		/// GeometricContinuity1 inside. It then samples iso curves across the other direction and
		/// lowers each knot's value to the weakest one found. An early return keeps whatever has
		/// been built up to that point.
		/// </summary>
		public virtual void CalculateContinuities(IwSrfParamType eSurfParam, out IwContinuityType reMinContinuityInSurfaceKnot, IwTArray<IwContinuityType> rContinuitiesAtKnots)
		{
			reMinContinuityInSurfaceKnot = IwContinuityType.MathContinuity0;
			rContinuitiesAtKnots.ReSet();
			IwTArray<double> aKnots = new IwTArray<double>();
			IwTArray<double> aOtherKnots = new IwTArray<double>();
			IwTArray<int> aIndices = new IwTArray<int>();
			IwTArray<IwContinuityType> aCurveContinuities = new IwTArray<IwContinuityType>(256);
			try
			{
				this.GetKnots(eSurfParam, aKnots);
				for (int i = 0; i < aKnots.Size; i++)
				{
					if (i == 0 || i == aKnots.Size - 1)
					{
						rContinuitiesAtKnots.Add(IwContinuityType.Discontinuous);
					}
					else
					{
						rContinuitiesAtKnots.Add(IwContinuityType.GeometricContinuity1);
					}
					reMinContinuityInSurfaceKnot = IwContinuityType.GeometricContinuity1;
				}
				// A degree-1 direction with only its two end knots keeps the default values.
				if (rContinuitiesAtKnots.Size == 2 && this.GetDegree(eSurfParam) == 1)
				{
					return;
				}
				IwSrfParamType eOtherParam = (eSurfParam == IwSrfParamType.UDirection) ? IwSrfParamType.VDirection : IwSrfParamType.UDirection;
				this.GetKnots(eOtherParam, aOtherKnots);
				// With only two knots across, degree below 3 samples just the midpoint. Higher
				// degree appends the midpoint as a third sample, after both ends.
				if (aOtherKnots.Size == 2)
				{
					if (this.GetDegree(eOtherParam) < 3)
					{
						double dMid = 0.5 * (aOtherKnots[0] + aOtherKnots[1]);
						aOtherKnots.ReSet();
						aOtherKnots.Add(dMid);
					}
					else
					{
						aOtherKnots.SetSize(3);
						aOtherKnots[2] = 0.5 * (aOtherKnots[0] + aOtherKnots[1]);
					}
				}
				// More than five knots are reduced to five samples at fractions 0, 0.345, 0.5,
				// 0.845 and 1 of the span. Example: knots from 0 to 10 give 0, 3.45, 5, 8.45, 10.
				// Index 4 is written first from the last knot, because the later lines read it.
				if (aOtherKnots.Size > 5)
				{
					aOtherKnots[4] = aOtherKnots.LastElement;
					aOtherKnots[3] = aOtherKnots[0] + 0.845 * (aOtherKnots[4] - aOtherKnots[0]);
					aOtherKnots[2] = 0.5 * (aOtherKnots[0] + aOtherKnots[4]);
					aOtherKnots[1] = aOtherKnots[0] + 0.345 * (aOtherKnots[4] - aOtherKnots[0]);
					aOtherKnots.SetSize(5);
				}
				bool bFirst = true;
				for (int j = 0; j < aOtherKnots.Size; j++)
				{
					double dParam = aOtherKnots[j];
					IwCurve pIsoCurve;
					this.CreateIsoParametricCurve(eOtherParam, dParam, 0.0, out pIsoCurve);
					if (pIsoCurve.IsDegenerate())
					{
						// If no usable curve has been found yet, retries halfway between the
						// previous sample and this one. A curve that stays degenerate is skipped.
						if (j > 0 && bFirst)
						{
							dParam = (aOtherKnots[j - 1] + aOtherKnots[j]) / 2.0;
							this.CreateIsoParametricCurve(eOtherParam, dParam, 0.0, out pIsoCurve);
						}
						if (pIsoCurve.IsDegenerate())
						{
							continue;
						}
					}
					IwContinuityType eMinContinuity;
					if (bFirst)
					{
						bFirst = false;
						pIsoCurve.CalculateContinuities(out eMinContinuity, aCurveContinuities);
						// The first usable curve replaces the defaults only when its knot count
						// matches. Otherwise the defaults are returned unchanged.
						if (aCurveContinuities.Size == rContinuitiesAtKnots.Size)
						{
							rContinuitiesAtKnots.ReSet();
							rContinuitiesAtKnots.Append(aCurveContinuities);
							reMinContinuityInSurfaceKnot = eMinContinuity;
							continue;
						}
						return;
					}
					else
					{
						pIsoCurve.CalculateContinuities(out eMinContinuity, aCurveContinuities);
						// A later curve with a different knot count ends the scan, keeping the
						// values found so far.
						if (aCurveContinuities.Size != rContinuitiesAtKnots.Size)
						{
							return;
						}
						if (eMinContinuity < reMinContinuityInSurfaceKnot)
						{
							reMinContinuityInSurfaceKnot = eMinContinuity;
						}
						// Keeps the smaller enum value at each knot, so the weakest continuity
						// over all sampled curves wins.
						for (int k = 0; k < aCurveContinuities.Size; k++)
						{
							if (aCurveContinuities[k] < rContinuitiesAtKnots[k])
							{
								rContinuitiesAtKnots[k] = aCurveContinuities[k];
							}
						}
					}
				}
				if (rContinuitiesAtKnots.Size == 0)
				{
					IwAssert.Fails();
				}
				// A single result is duplicated so the caller always gets at least two entries.
				if (rContinuitiesAtKnots.Size == 1)
				{
					rContinuitiesAtKnots.Add(rContinuitiesAtKnots[0]);
				}
			}
			finally
			{
				aKnots.Dispose();
				aOtherKnots.Dispose();
				aIndices.Dispose();
			}
		}

		/// <summary>
		/// Measures chained chord length across crInterval at lNumSamplesAlong positions and
		/// returns the largest total. The positions lie on the domain diagonal, with both
		/// coordinates at the same fraction.
		/// </summary>
		public void CalculateApproxIsoCurveDistance(IwSrfParamType eSurfParam, IwExtent2d crDomain, IwExtent1d crInterval, int lNumSamplesAlong, int lNumSamplesBetween, out double rdDistance)
		{
			rdDistance = 0.0;
			double dMaxDistance = 0.0;
			IwVector3d pnt = default(IwVector3d);
			for (int i = 0; i < lNumSamplesAlong; i++)
			{
				// Example: with 3 samples along, the fractions are 0, 0.5 and 1.
				double dAlong = 1.0 * i / (lNumSamplesAlong - 1.0);
				IwVector2d uv = crDomain.Evaluate(dAlong, dAlong);
				if (eSurfParam == IwSrfParamType.UDirection)
				{
					// The start point fixes the varied coordinate at the interval minimum, so each
					// polyline starts at the interval's start.
					uv.x = crInterval.Min;
				}
				else
				{
					uv.y = crInterval.Min;
				}
				IwVector3d pnt2 = default(IwVector3d);
				this.EvaluatePoint(uv, out pnt2);
				double dTotal = 0.0;
				// The steps j = 1 to lNumSamplesBetween-1 reach the interval end. Example: 5 gives
				// fractions 0.25, 0.5, 0.75 and 1.
				for (int j = 1; j < lNumSamplesBetween; j++)
				{
					double dBetween = j * 1.0 / (lNumSamplesBetween - 1.0);
					if (eSurfParam == IwSrfParamType.UDirection)
					{
						uv.x = crInterval.Evaluate(dBetween);
					}
					else
					{
						uv.y = crInterval.Evaluate(dBetween);
					}
					this.EvaluatePoint(uv, out pnt);
					double dStep = pnt.DistanceBetween(pnt2);
					// Each step runs from the previous point, so dTotal is the length of the
					// polyline.
					pnt2 = pnt;
					dTotal += dStep;
				}
				if (dTotal > dMaxDistance)
				{
					dMaxDistance = dTotal;
				}
			}
			rdDistance = dMaxDistance;
		}

		/// <summary>
		/// A global minimizing solve over the natural domain with tolerance 1e-6. On failure,
		/// rbSuccess stays false, the distance stays near double.MaxValue and the UV stays zero.
		/// </summary>
		public void ClosestPoint(IwVector3d crPointToDrop, out bool rbSuccess, out double rdDistance, out IwVector2d rUV)
		{
			rbSuccess = false;
			rdDistance = 1.7976931348623158E+307;
			rUV = default(IwVector2d);
			IwExtent2d naturalUVDomain = this.NaturalUVDomain;
			IwSolutionArray sSolutions = new IwSolutionArray(4);
			this.GlobalPointSolve(naturalUVDomain, IwSolverOperationType.Minimize, crPointToDrop, 1E-06, null, IwSolutionRequestedType.Single, sSolutions);
			if (sSolutions.Size > 0)
			{
				rbSuccess = true;
				IwSolution sSolution = sSolutions[0];
				rdDistance = sSolution.m_vStart.m_dSolutionValue;
				sSolution = sSolutions[0];
				// The solution's start vector holds u and v at indices 0 and 1, and the distance
				// in m_dSolutionValue.
				double dU = sSolution.m_vStart[0];
				sSolution = sSolutions[0];
				rUV.Set(dU, sSolution.m_vStart[1]);
			}
		}

		/// <summary>
		/// A local solve that starts from crGuess. On failure, rUV keeps the value the caller
		/// passed in.
		/// </summary>
		public void ClosestPointWithGuess(IwVector2d crGuess, IwVector3d crPointToDrop, out bool rbSuccess, out double rdDistance, ref IwVector2d rUV)
		{
			rbSuccess = false;
			rdDistance = 1.7976931348623158E+307;
			IwExtent2d naturalUVDomain = this.NaturalUVDomain;
			IwSolution sSolution = default(IwSolution);
			bool bFound;
			this.LocalPointSolve(naturalUVDomain, IwSolverOperationType.Minimize, crPointToDrop, crGuess, out bFound, ref sSolution);
			if (bFound)
			{
				rbSuccess = true;
				rdDistance = sSolution.m_vStart.m_dSolutionValue;
				rUV.Set(sSolution.m_vStart[0], sSolution.m_vStart[1]);
			}
		}

		/// <summary>
		/// The natural domains must match within 1e-12 at both corners, so that both surfaces can
		/// be evaluated at the same UV. rbOppositeOrientation is always left false here.
		/// </summary>
		public virtual void CoincidenceCheck(IwSurface crSurface, double d3DTolerance, out bool rbAreCoincident, out double rMaxDistanceBetween, out bool rbOppositeOrientation)
		{
			rbOppositeOrientation = false;
			rbAreCoincident = false;
			rMaxDistanceBetween = 1.7976931348623158E+307;
			IwExtent2d naturalUVDomain = this.NaturalUVDomain;
			IwExtent2d otherUVDomain = crSurface.NaturalUVDomain;
			if (naturalUVDomain.Min.DistanceBetween(otherUVDomain.Min) > 1E-12)
			{
				return;
			}
			if (naturalUVDomain.Max.DistanceBetween(otherUVDomain.Max) > 1E-12)
			{
				return;
			}
			IwTArray<double> aUKnots = new IwTArray<double>();
			this.GetKnots(IwSrfParamType.UDirection, aUKnots);
			IwTArray<double> aVKnots = new IwTArray<double>();
			this.GetKnots(IwSrfParamType.VDirection, aVKnots);
			// The grid density is knot count times degree, taken from this surface only. Example:
			// 4 u-knots of degree 3 give 12 intervals, so 13 sample columns.
			int lUSamples = aUKnots.Size * this.GetDegree(IwSrfParamType.UDirection);
			int lVSamples = aVKnots.Size * this.GetDegree(IwSrfParamType.VDirection);
			double dMaxDistance = 0.0;
			for (int i = 0; i <= lUSamples; i++)
			{
				for (int j = 0; j <= lVSamples; j++)
				{
					IwVector2d uv = naturalUVDomain.Evaluate(i * 1.0 / lUSamples, j * 1.0 / lVSamples);
					IwVector3d vPoint = default(IwVector3d);
					IwVector3d vOtherPoint = default(IwVector3d);
					this.EvaluatePoint(uv, out vPoint);
					crSurface.EvaluatePoint(uv, out vOtherPoint);
					double dDistance = vPoint.DistanceBetween(vOtherPoint);
					// The first sample beyond tolerance returns at once as not coincident, with
					// the maximum distance left near double.MaxValue.
					if (dDistance > d3DTolerance)
					{
						return;
					}
					if (dDistance > dMaxDistance)
					{
						dMaxDistance = dDistance;
					}
				}
			}
			rbAreCoincident = true;
			rMaxDistanceBetween = dMaxDistance;
		}

		/// <summary>
		/// Builds a 4x4 Bezier control net from Hermite data at the four corners. Derivatives are
		/// multiplied by the domain diagonal to turn them into unit-parameter derivatives. Edge
		/// points sit one third of the tangent in from the corner, and each inner point adds the
		/// twist divided by 9. The second index follows u and the first follows v.
		/// </summary>
		public void ComputeCubicBezierApprox(IwExtent2d crUVDomain, IwCubicBezierSurface rCB)
		{
			IwVector3d[,] aDerivatives = new IwVector3d[2, 2];
			IwVector2d sDiagonal = crUVDomain.DiagonalVector;
			IwVector3d vDu = default(IwVector3d);
			IwVector3d vDv = default(IwVector3d);
			IwVector3d vDuv = default(IwVector3d);
			// Fills the 2x2 array with the position, the u and v partials, and the mixed partial.
			this.Evaluate(crUVDomain.Min, 1, 1, true, true, false, aDerivatives);
			IwVector3d vP00 = aDerivatives[0, 0];
			vDu = aDerivatives[1, 0] * sDiagonal.x;
			vDv = aDerivatives[0, 1] * sDiagonal.y;
			vDuv = aDerivatives[1, 1] * sDiagonal.x * sDiagonal.y;
			IwVector3d vP01 = vP00 + vDu / 3.0;
			IwVector3d vP10 = vP00 + vDv / 3.0;
			// The twist is added here because both directions run forward from this corner.
			IwVector3d vP11 = vP10 + vP01 - vP00 + vDuv / 9.0;
			rCB.m_vP[0, 0] = vP00;
			rCB.m_vP[0, 1] = vP01;
			rCB.m_vP[1, 0] = vP10;
			rCB.m_vP[1, 1] = vP11;
			this.Evaluate(crUVDomain.Max, 1, 1, true, true, false, aDerivatives);
			IwVector3d vP33 = aDerivatives[0, 0];
			vDu = aDerivatives[1, 0] * sDiagonal.x;
			vDv = aDerivatives[0, 1] * sDiagonal.y;
			vDuv = aDerivatives[1, 1] * sDiagonal.x * sDiagonal.y;
			IwVector3d vP32 = vP33 - vDu / 3.0;
			IwVector3d vP23 = vP33 - vDv / 3.0;
			// At the far corner both directions are reversed, so the two sign flips cancel and the
			// twist is added again.
			IwVector3d vP22 = vP23 + vP32 - vP33 + vDuv / 9.0;
			rCB.m_vP[3, 3] = vP33;
			rCB.m_vP[3, 2] = vP32;
			rCB.m_vP[2, 3] = vP23;
			rCB.m_vP[2, 2] = vP22;
			this.Evaluate(crUVDomain.Evaluate(1.0, 0.0), 1, 1, true, true, false, aDerivatives);
			IwVector3d vP03 = aDerivatives[0, 0];
			vDu = aDerivatives[1, 0] * sDiagonal.x;
			vDv = aDerivatives[0, 1] * sDiagonal.y;
			vDuv = aDerivatives[1, 1] * sDiagonal.x * sDiagonal.y;
			IwVector3d vP13 = vP03 + vDv / 3.0;
			IwVector3d vP02 = vP03 - vDu / 3.0;
			// At the u-max, v-min corner only u is reversed, so the twist term is subtracted.
			IwVector3d vP12 = vP02 + vP13 - vP03 - vDuv / 9.0;
			rCB.m_vP[0, 3] = vP03;
			rCB.m_vP[0, 2] = vP02;
			rCB.m_vP[1, 3] = vP13;
			rCB.m_vP[1, 2] = vP12;
			this.Evaluate(crUVDomain.Evaluate(0.0, 1.0), 1, 1, true, true, false, aDerivatives);
			IwVector3d vP30 = aDerivatives[0, 0];
			vDu = aDerivatives[1, 0] * sDiagonal.x;
			vDv = aDerivatives[0, 1] * sDiagonal.y;
			vDuv = aDerivatives[1, 1] * sDiagonal.x * sDiagonal.y;
			IwVector3d vP31 = vP30 + vDu / 3.0;
			IwVector3d vP20 = vP30 - vDv / 3.0;
			// At the u-min, v-max corner only v is reversed, so the twist term is subtracted here
			// as well.
			IwVector3d vP21 = vP31 + vP20 - vP30 - vDuv / 9.0;
			rCB.m_vP[3, 0] = vP30;
			rCB.m_vP[2, 0] = vP20;
			rCB.m_vP[3, 1] = vP31;
			rCB.m_vP[2, 1] = vP21;
		}

		/// <summary>
		/// Splits the patch at the middle of one direction, using fresh surface data on the split
		/// line. The first domain runs from the minimum to the far end of the split line, and the
		/// second from its near end to the maximum. Any other direction leaves the domains as
		/// passed and splits with zero vectors.
		/// </summary>
		public void ComputeCubicBezierSplit(IwExtent2d crUVDomain, IwSrfParamType eSplitDirection, IwCubicBezierSurface crCB, ref IwExtent2d rUVDomain1, ref IwExtent2d rUVDomain2, IwCubicBezierSurface rCB1, IwCubicBezierSurface rCB2)
		{
			IwVector3d[,] aDerivatives = new IwVector3d[2, 2];
			IwVector2d sDiagonal = crUVDomain.DiagonalVector;
			IwVector3d vStart = default(IwVector3d);
			IwVector3d vEnd = default(IwVector3d);
			IwVector3d vStartDu = default(IwVector3d);
			IwVector3d vStartDv = default(IwVector3d);
			IwVector3d vStartDuv = default(IwVector3d);
			IwVector3d vEndDu = default(IwVector3d);
			IwVector3d vEndDv = default(IwVector3d);
			IwVector3d vEndDuv = default(IwVector3d);
			if (eSplitDirection == IwSrfParamType.UDirection)
			{
				// Each half spans half the domain in the split direction, so its derivatives are
				// scaled by half the diagonal.
				sDiagonal.x = sDiagonal.x / 2.0;
				IwVector2d sSplitStart = crUVDomain.Evaluate(0.5, 0.0);
				this.Evaluate(sSplitStart, 1, 1, true, true, false, aDerivatives);
				rUVDomain2 = new IwExtent2d(sSplitStart, crUVDomain.Max);
				vStart = aDerivatives[0, 0];
				vStartDu = aDerivatives[1, 0] * sDiagonal.x;
				vStartDv = aDerivatives[0, 1] * sDiagonal.y;
				vStartDuv = aDerivatives[1, 1] * sDiagonal.x * sDiagonal.y;
				IwVector2d sSplitEnd = crUVDomain.Evaluate(0.5, 1.0);
				rUVDomain1 = new IwExtent2d(crUVDomain.Min, sSplitEnd);
				this.Evaluate(sSplitEnd, 1, 1, true, true, false, aDerivatives);
				vEnd = aDerivatives[0, 0];
				vEndDu = aDerivatives[1, 0] * sDiagonal.x;
				vEndDv = aDerivatives[0, 1] * sDiagonal.y;
				vEndDuv = aDerivatives[1, 1] * sDiagonal.x * sDiagonal.y;
			}
			if (eSplitDirection == IwSrfParamType.VDirection)
			{
				sDiagonal.y = sDiagonal.y / 2.0;
				IwVector2d sSplitStart = crUVDomain.Evaluate(0.0, 0.5);
				rUVDomain2 = new IwExtent2d(sSplitStart, crUVDomain.Max);
				this.Evaluate(sSplitStart, 1, 1, true, true, false, aDerivatives);
				vStart = aDerivatives[0, 0];
				vStartDu = aDerivatives[1, 0] * sDiagonal.x;
				vStartDv = aDerivatives[0, 1] * sDiagonal.y;
				vStartDuv = aDerivatives[1, 1] * sDiagonal.x * sDiagonal.y;
				IwVector2d sSplitEnd = crUVDomain.Evaluate(1.0, 0.5);
				rUVDomain1 = new IwExtent2d(crUVDomain.Min, sSplitEnd);
				this.Evaluate(sSplitEnd, 1, 1, true, true, false, aDerivatives);
				vEnd = aDerivatives[0, 0];
				vEndDu = aDerivatives[1, 0] * sDiagonal.x;
				vEndDv = aDerivatives[0, 1] * sDiagonal.y;
				vEndDuv = aDerivatives[1, 1] * sDiagonal.x * sDiagonal.y;
			}
			// The cubic patch splits itself, using the Hermite data at both ends of the split line
			// for the shared edge.
			crCB.Split(eSplitDirection, vStart, vStartDu, vStartDv, vStartDuv, vEnd, vEndDu, vEndDv, vEndDuv, rCB1, rCB2);
		}
	}
}
