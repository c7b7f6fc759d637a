using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using System.Drawing;

namespace Teltazo.SolidsSharp.Surface
{
	/// <summary>
	/// This class is implemented by the kernel classes that represent surfaces.
	/// This class defines the basic operations that can be performed on IwSurfaces.
	/// While most of these operations are not actually implemented in IwSurface, 
	/// the user can NOT instantiate this class.
	/// </summary>
	public abstract partial class IwSurface
		: IwAObject
	{
		// ================
		//	Public Methods
		// ================
		/// <summary>
		/// Draws the graphical representation of the derivatives.
		/// Code to draw the surface should be implemented in a derived class.
		/// </summary>
		public void DrawAt(
			IwVector2d sUV,
			int lNumDeriv = 0
		)
		{
			// Get the point on the surface
			IwVector3d sP;
			IwVector3d sU;
			IwVector3d sV;
			IwVector3d sW;
			IwVector3d sUU;
			IwVector3d sUV2;
			Evaluate2ndDerivatives(sUV, true, true, out sP, out sU, out sV, out sW, out sUU, out sUV2);

			sP.Draw();

			// Draw the derivatives based on the flags passed in
			if (lNumDeriv == 0)
				return;

			// Modes 3 and 4 draw only the unit normal, with no U or V derivatives.
			if ((lNumDeriv == 3) || (lNumDeriv == 4))
			{
				// Draw the normal 
				IwVector3d sN;
				EvaluateNormal(sUV, true, true, out sN);

				IwExtent3d sBoundingBox = CalculateBoundingBox();
				IwVector3d sDiagonalVec = sBoundingBox.DiagonalVector;
				double dFactor = sDiagonalVec.Length() / 50;

				// Make it fixed length
				sN.Unitize();
				sN.Draw(sP);
				return;
			}

			// Draw the U deriv
			sU.Draw(sP);
			// Also draw an arrow head on the end
			IwVector3d sUEnd = sP + 0.5 * sU;
			sUEnd.Draw();

			// Draw the V deriv
			sV.Draw(sP);

			if (lNumDeriv == 1)
				return;

			// Draw the UU deriv
			sUU.Draw(sP);

			// Draw the UV deriv
			sUV2.Draw(sP);
		}
		/// <summary>
		/// Draw the vector field defined by the derivatives. 
		/// </summary>
		public void DrawVectorField(
			IwExtent2d	crUVDomain,
			int	lNumUPoints,
			int	lNumVPoints,
			int	lMode
		)
		{
			for (int ul = 0; ul < lNumUPoints; ul++)
			{
				for (int vl = 0; vl < lNumVPoints; vl++)
				{
					// The samples run over [0,1] inclusive and are then mapped into crUVDomain. A
					// count of 1 divides zero by zero and yields NaN.
					double u = ul * 1.0 / (lNumUPoints - 1);
					double v = vl * 1.0 / (lNumVPoints - 1);
					IwVector2d sUV = new IwVector2d(u, v);
					// Mode 4 skips interior samples and draws only those on the domain boundary.
					if ((lMode == 4) && (ul > 0) && (ul < lNumUPoints - 1) && (vl > 0) && (vl < lNumVPoints - 1)) continue;
					DrawAt(crUVDomain.Evaluate(sUV.x, sUV.y), lMode);
				}
			}
		}
		/// <summary>
		/// Draws the trimmed with domain.
		/// </summary>
		public void DrawTrimmed(
				double dTrimBack,
				int lNumBetweenU,
				int lNumBetweenV)
		{
			// Ok, now we need to trim this pretties thing
			// take dTrimBack < 0.5
			IwAssert.IsTrue(dTrimBack < 0.5);
			// Get the current domain
			IwExtent2d sNewDomain = this.NaturalUVDomain;
			// Make the domain smaller
			// Construct UV extent
			IwExtent2d sDomain = new IwExtent2d(
				sNewDomain.Evaluate(dTrimBack, dTrimBack),
				sNewDomain.Evaluate(1 - dTrimBack, 1 - dTrimBack));

			IwSurface pSurfaceCopy;
			// A copy is trimmed so that this surface's domain is left unchanged, and the copy is
			// disposed after drawing.
			this.Copy(out pSurfaceCopy);
			pSurfaceCopy.TrimWithDomain(sDomain);

			// Then call draw UV
			pSurfaceCopy.DrawUV(lNumBetweenU, lNumBetweenV);

			// Delete this thing
			pSurfaceCopy.Dispose();
		}
		/// <summary>
		/// Draws the wireframe surface without holes.
		/// The natural 2D domain is used to determine the mesh lines.
		/// </summary>
		public virtual void DrawUV(
			int	lNumBetweenU,
			int	lNumBetweenV)
		{
			IwExtent2d sUVDomain = NaturalUVDomain;
			IwVector2d sUVDomainMin = sUVDomain.Min;
			IwVector2d sUVDomainMax = sUVDomain.Max;
			long	lLengthU = (int)(lNumBetweenU * (sUVDomainMax.x - sUVDomainMin.x));
			long	lLengthV = (int)(lNumBetweenV * (sUVDomainMax.y - sUVDomainMin.y));

			// Put back to original
			lLengthU = lNumBetweenU;
			lLengthV = lNumBetweenV;

			double	dIncU;
			dIncU = (sUVDomainMax.x - sUVDomainMin.x) / lLengthU;
			for (int l2 = 0; l2 <= lLengthU; l2++)
			{
				double dNewval = sUVDomainMin.x + dIncU * l2;
				// The last line snaps to the domain maximum, so accumulated rounding cannot leave
				// the edge undrawn.
				if (l2 == lLengthU)
				{
					dNewval = sUVDomainMax.x;
				}
				IwIsoCurve pCurve = new IwIsoCurve(this, IwSrfParamType.UDirection, dNewval, true);
				// Degenerate isolines, such as those at a pole, collapse to a point and are
				// skipped.
				if (pCurve.IsDegenerate())
					continue;
				pCurve.DrawWDeriv(pCurve.NaturalInterval, 0);
			}
			dIncU = (sUVDomainMax.y - sUVDomainMin.y) / lLengthV;
			for (int l2 = 0; l2 <= lLengthV; l2++)
			{
				double dNewval = sUVDomainMin.y + dIncU * l2;
				if (l2 == lLengthV)
				{
					dNewval = sUVDomainMax.y;
				}
				IwIsoCurve pCurve = new IwIsoCurve(this, IwSrfParamType.VDirection, dNewval, true);
				if (pCurve.IsDegenerate())
					continue;
				pCurve.DrawWDeriv(
					pCurve.NaturalInterval,
					0);
			}
		}
		/// <summary>
		/// Tessellates the	wireframe surface without holes.
		/// </summary>
		public void GetTessellatedPolylinesForDrawing(
			int	numUBetweenKnots,
			int	numVBetweenKnots,
			IwTArray<int>	numPolyLinePoints,
			IwTArray<IwVector3d>	polyLinePoints)
		{
			// Sanity
			numPolyLinePoints.ReSet();
			polyLinePoints.ReSet();

			// Even though this surface may have holes, we just get the points to draw the surface
			// without considering the holes

			// Lets extract the points for the U lines
			IwTArray<double> aUKnots = new IwTArray<double>();
			IwTArray<IwVector3d>	aPolyPoints = new IwTArray<IwVector3d>();
			this.GetKnots(IwSrfParamType.UDirection, aUKnots);

			// See if we need to put down any intermediate lines
			for (int l1 = 0; l1 < aUKnots.Size; l1++)
			{
				double dU = aUKnots[l1];
				IwIsoCurve pCurve = new IwIsoCurve(this, IwSrfParamType.UDirection, dU, true);
				if (!pCurve.IsDegenerate())
				{
					pCurve.GetTessellatedPointsForDrawing(aPolyPoints);

					// Add the size and the points
					numPolyLinePoints.Add(aPolyPoints.Size);
					polyLinePoints.Append(aPolyPoints);
				}

				// See how many we need to place between this and the next knot
				if (l1 >= 1)
				{
					IwExtent1d domain = new IwExtent1d(aUKnots[l1 - 1], aUKnots[l1]);

					// Make lines between this and the next one
					for (int l2 = 0; l2 < numUBetweenKnots; l2++)
					{
						// For n lines between two knots, the fractions are 1/(n+1) through
						// n/(n+1), so knots are never drawn twice. For example, n = 2 gives 1/3
						// and 2/3.
						dU = (double)(l2 + 1.0) / (double)(numUBetweenKnots + 1.0);
						pCurve = new IwIsoCurve(this, IwSrfParamType.UDirection, domain.Evaluate(dU), true);
						if (pCurve.IsDegenerate())
							continue;

						pCurve.GetTessellatedPointsForDrawing(aPolyPoints);

						// Add the size and the points
						numPolyLinePoints.Add(aPolyPoints.Size);
						polyLinePoints.Append(aPolyPoints);
					}
				}
			}

			// Now do the V lines
			this.GetKnots(IwSrfParamType.VDirection, aUKnots);

			// See if we need to put down any intermediate lines
			for (int l1 = 0; l1 < aUKnots.Size; l1++)
			{
				double dU = aUKnots[l1];
				IwIsoCurve pCurve = new IwIsoCurve(this, IwSrfParamType.VDirection, dU, true);
				if (!pCurve.IsDegenerate())
				{
					pCurve.GetTessellatedPointsForDrawing(aPolyPoints);

					// Add the size and the points
					numPolyLinePoints.Add(aPolyPoints.Size);
					polyLinePoints.Append(aPolyPoints);
				}

				// See how many we need to place between this and the next knot
				if (l1 >= 1)
				{
					IwExtent1d domain = new IwExtent1d(aUKnots[l1 - 1], aUKnots[l1]);

					// Make lines between this and the next one
					for (int l2 = 0; l2 < numVBetweenKnots; l2++)
					{
						dU = (double)(l2 + 1.0) / (double)(numVBetweenKnots + 1.0);
						pCurve = new IwIsoCurve(this, IwSrfParamType.VDirection, domain.Evaluate(dU), true);
						if (pCurve.IsDegenerate())
							continue;

						pCurve.GetTessellatedPointsForDrawing(aPolyPoints);

						// Add the size and the points
						numPolyLinePoints.Add(aPolyPoints.Size);
						polyLinePoints.Append(aPolyPoints);
					}
				}
			}
		}
		/// <summary>
		/// Same as DrawUV, but draws iso curves at interior knots.
		/// </summary>
		public void DrawWithKnots(
			int	numUBetweenKnots,
			int	numVBetweenKnots)
		{
			// Lets extract the points for the U lines
			IwTArray<double> aUKnots = new IwTArray<double>();
			GetKnots(IwSrfParamType.UDirection, aUKnots);

			// See if we need to put down any intermediate lines
			for (int l1 = 0; l1 < aUKnots.Size; l1++)
			{
				double dU = aUKnots[l1];
				IwIsoCurve pCurve = new IwIsoCurve(this, IwSrfParamType.UDirection, dU, true);
				if (!pCurve.IsDegenerate())
					pCurve.DrawWDeriv(pCurve.NaturalInterval, 0);

				// See how many we need to place between this and the next knot
				if (l1 >= 1)
				{
					IwExtent1d domain = new IwExtent1d(aUKnots[l1 - 1], aUKnots[l1]);

					// Make lines between this and the next one
					for (int l2 = 0; l2 < numUBetweenKnots; l2++)
					{
						dU = (double)(l2 + 1.0) / (double)(numUBetweenKnots + 1.0);
						pCurve = new IwIsoCurve(this, IwSrfParamType.UDirection, domain.Evaluate(dU), true);
						if (pCurve.IsDegenerate())
							continue;
						pCurve.DrawWDeriv(pCurve.NaturalInterval, 0);
					}
				}
			}

			// Now do the V lines
			this.GetKnots(IwSrfParamType.VDirection, aUKnots);

			// See if we need to put down any intermediate lines
			for (int l1 = 0; l1 < aUKnots.Size; l1++)
			{
				double dU = aUKnots[l1];
				IwIsoCurve pCurve = new IwIsoCurve(this, IwSrfParamType.VDirection, dU, true);
				if (!pCurve.IsDegenerate())
					pCurve.DrawWDeriv(pCurve.NaturalInterval, 0);

				// See how many we need to place between this and the next knot
				if (l1 >= 1)
				{
					IwExtent1d domain = new IwExtent1d(aUKnots[l1 - 1], aUKnots[l1]);

					// Make lines between this and the next one
					for (int l2 = 0; l2 < numVBetweenKnots; l2++)
					{
						dU = (double)(l2 + 1.0) / (double)(numVBetweenKnots + 1.0);
						pCurve = new IwIsoCurve(this, IwSrfParamType.VDirection, domain.Evaluate(dU), true);
						if (pCurve.IsDegenerate())
							continue;

						pCurve.DrawWDeriv(pCurve.NaturalInterval, 0);
					}
				}
			}
		}
		public void DrawWithKnots()
		{
			DrawWithKnots(0, 0);
		}
		public void DrawZoom()
		{
			IwExtent3d sBB = this.CalculateBoundingBox();
			IwVector3d sSphereCenter;
			double dSphereRadius;
			sBB.ComputeSphereBound(out sSphereCenter, out dSphereRadius);
			Gfx.HighPrecisionCenter(true, sSphereCenter, dSphereRadius);
			DrawWithKnots();
		}

		//================================
		// Drawing Utility Functions below
		//================================
		public static void my_draw_UV_curve(
			IwSurface 	pSurface,
			IwVector2d 	crUVStart,
			IwVector2d 	crUVEnd,
			double		dChordHeightTolerance,
			double		dAngleToleranceDeg)
		{
			// Assume a vertical or horiz line instead of using UV
			if (IwMath.AreSame(crUVStart.x, crUVEnd.x))
			{
				IwCurve pOutCurve;
				pSurface.CreateIsoParametricCurve(
					IwSrfParamType.UDirection,
					crUVStart.x,
					0.0,
					out pOutCurve);
				pOutCurve.Draw();
				pOutCurve.Dispose();
			}
			else
			{
				IwCurve pOutCurve;
				pSurface.CreateIsoParametricCurve(
					IwSrfParamType.VDirection,
					crUVStart.y,
					0.0,
					out pOutCurve);
				pOutCurve.Draw();
				pOutCurve.Dispose();
			}
		}
		/// <summary>
		/// Draws UV lines on a surface which is shrunk by the given ratio in proportion to its 2D domain.
		/// </summary>
		public void DrawShrunk(
			int 	numU,
			int 	numV,
			double 	shrinkRatio)
		{
			// Make a copy of this surface 
			IwSurface pSurfaceCopy;
			this.Copy(out pSurfaceCopy);

			// Get the domain and shrink it by the ratio
			IwExtent2d sParamBox = pSurfaceCopy.NaturalUVDomain;
			// A negative relative expansion shrinks the box on each side in proportion to its
			// size.
			sParamBox.ExpandRelative(-shrinkRatio);

			// Change the surface to the smaller domain
			pSurfaceCopy.TrimWithDomain(sParamBox);

			// Draw it in the smaller domain
			pSurfaceCopy.DrawUV(numU, numV);
		}
		public static void DrawArray(System.Collections.Generic.IEnumerable<IwSurface> surfaces)
		{
			using (var surfs = surfaces.GetEnumerator())
			{
				while (surfs.MoveNext())
				{
					surfs.Current.Draw();
				}
			}
		}
		public virtual void Draw()
		{
			this.DrawUV(10, 10);
		}

		/// <summary>
		/// This functions displays the front-back gaps between 
		/// a UV curve on a surface and another curve in 3d.
		/// </summary>
		/// <param name="crCurve"></param>
		/// <param name="curve3d"></param>
		/// <param name="tolerance"></param>
		public void DrawUVCurveGaps(
		  IwCurve crCurve,
		  IwCurve curve3d,
		  double tolerance
		   )
		{
			IwExtent1d uvInt = crCurve.NaturalInterval;
			Gfx.Black();
			DrawUVCurve(crCurve);
			Gfx.Blue();
			curve3d.Draw(uvInt, 0.0, 0.04);
			int sampleIndex = 0;
			while (sampleIndex <= 50)
			{
				// There are 51 evenly spaced samples, both ends included.
				double uValue = uvInt.Evaluate(sampleIndex / 50.0);
				IwVector3d pt;
				crCurve.EvaluatePoint(uValue, out pt);
				// The curve's x and y are read as surface u and v, and z is ignored.
				IwVector2d uv = new IwVector2d(pt.x, pt.y);
				EvaluatePoint(uv, out pt);
				IwVector3d pt2;
				curve3d.EvaluatePoint(uValue, out pt2);
				// Colours band the gap by decade of the tolerance: green below tol/10, yellow
				// below tol, cyan below 10·tol, and red beyond that.
				if (pt.DistanceBetween(pt2) < tolerance / 10.0)
				{
					Gfx.Green();
				}
				else
				{
					if (pt.DistanceBetween(pt2) < tolerance)
						Gfx.Yellow();
					else
					{
						if (pt.DistanceBetween(pt2) < tolerance * 10.0)
							Gfx.Cyan();
						else
							Gfx.Red();
					}
				}
				pt.Draw();
				pt2.Draw();
				Gfx.DrawLine(pt, pt2);
				sampleIndex++;
			}
		}
		public void DrawUVCurve(IwCurve crCurve)
		{
			IwExtent1d uvInt = crCurve.NaturalInterval;
			IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
			for (int i = 0; i <= 1000; i++)
			{
				IwVector3d pt;
				pt = default(IwVector3d);
				crCurve.EvaluatePoint(uvInt.Evaluate(i / 1000.0), out pt);
				IwVector2d uv = new IwVector2d(pt.x, pt.y);
				EvaluatePoint(uv, out pt);
				pts.Add(pt);
			}
			Gfx.DrawPolyLine(pts);
		}

		/// <summary>
		/// Not implemented
		/// </summary>
		public virtual void DrawPolygon()
		{
			// Not implemented
		}
		// ================
		//	Static methods
		// ================
		/// <summary>
		/// Surface Cache
		/// </summary>
		public static IwSurfaceCacheRef GetSurfaceCacheRef(IwSurface cpSurface)
		{
			IwSurfaceCacheRef pSurfaceCache = (IwSurfaceCacheRef)IwCacheMgr.GetOrCreateObjectCache(
				IwObjectCacheType.TrimmedSurface,
				cpSurface);
			
			// A trimmed-surface cache is preferred, and the plain surface cache is used only when
			// none exists for this surface.
			if (pSurfaceCache == null)
				pSurfaceCache = (IwSurfaceCacheRef )IwCacheMgr.GetOrCreateObjectCache(
					IwObjectCacheType.Surface,
					cpSurface);
			
			return pSurfaceCache;
		}
		public static IwVector3d iwsurf_LiftSecondDerivative(
			IwVector3d	crUVFirstDeriv,
			IwVector3d	crUVSecondDeriv,
			IwVector3d	crDU,
			IwVector3d	crDV,
			IwVector3d	crDUV,
			IwVector3d	crDUU,
			IwVector3d	crDVV)
		{
			double	u = crUVFirstDeriv.x;
			double	v = crUVFirstDeriv.y;
			return u * u * crDUU + 2.0 * u * v * crDUV + v * v * crDVV + crUVSecondDeriv.x * crDU + crUVSecondDeriv.y * crDV;
		}
		public static void iwsurf_EvaluateGeometric(
										  IwVector3d[,] aEval,
		out double rdGaussianCurvature,
		out double rdNormalCurvature,
		out double rdPrincipleCurvature1,
		out double rdPrincipleCurvature2,
		out IwVector3d rEFGOfFirstFundForm,
		out IwVector3d rLMNOfSecondFundForm,
		out IwVector3d rPrincipleCurvatureVector1,
		out IwVector3d rPrincipleCurvatureVector2
		 )
		{
			// Column 0 of aEval indexes the U derivative order and row 1 the V order, so [1,0] is
			// dS/du, [0,1] is dS/dv and [1,1] is the mixed derivative.
			IwVector3d pVU = aEval[1, 0];
			IwVector3d pVV = aEval[0, 1];
			IwVector3d pVUV = aEval[1, 1];
			IwVector3d pVUU = aEval[2, 0];
			IwVector3d pVVV = aEval[0, 2];
			// Here the * operator on two vectors is the cross product, so pN is the unnormalised
			// surface normal, and it is zero wherever the surface is degenerate.
			IwVector3d pN = pVU * pVV;
			if (pN.LengthSquared() < 1E-24)
			{
				// At a degenerate point the fallback normal is read from aEval[2,2], so callers
				// must fill that slot whenever the first derivatives can be parallel or zero.
				pN = aEval[2, 2];
				if (pN.LengthSquared() < 1E-24)
				{
					IwAssert.Fails();
				}
			}
			pN.Unitize();
			// A vanishing first derivative is replaced by a tangent built from the normal and the
			// other derivative, so the first fundamental form below stays non-singular.
			if (pVU.LengthSquared() < 1E-24)
			{
				pVU = pVV * pN;
			}
			if (pVV.LengthSquared() < 1E-24)
			{
				pVV = pN * pVU;
			}
			double dE = rEFGOfFirstFundForm.x = pVU.Dot(pVU);
			double dF = rEFGOfFirstFundForm.y = pVU.Dot(pVV);
			double dG = rEFGOfFirstFundForm.z = pVV.Dot(pVV);
			double dL = rLMNOfSecondFundForm.x = pVUU.Dot(pN);
			double dM = rLMNOfSecondFundForm.y = pVUV.Dot(pN);
			double dN = rLMNOfSecondFundForm.z = pVVV.Dot(pN);
			// Gaussian curvature is K = (LN - M^2) / (EG - F^2). For a unit-radius sphere
			// parametrised with E = G = 1, F = 0 and L = N = 1, M = 0, this gives K = 1.
			double dGauss = rdGaussianCurvature = (dL * dN - dM * dM) / (dE * dG - dF * dF);
			// Mean curvature is H = (EN - 2FM + GL) / (2(EG - F^2)). The result is returned
			// through the parameter named rdNormalCurvature.
			double dMean = rdNormalCurvature = (dE * dN - 2.0 * dF * dM + dG * dL) / (2.0 * (dE * dG - dF * dF));
			double dDisc = dMean * dMean - dGauss;
			// A slightly negative discriminant from rounding at an umbilic point is clamped to
			// zero, so the square root below never sees a negative argument.
			if (dDisc < 0.0)
			{
				dDisc = 0.0;
			}
			double dRoot = IwMath.Sqrt(dDisc);
			double dK1 = dMean - dRoot;
			double dK2 = dMean + dRoot;
			// This swap keeps rdPrincipleCurvature1 as the larger principal curvature. For
			// example, with H = 2 and K = 3, the discriminant is 1, which gives k1 = 3 and k2 = 1.
			if (dK2 > dK1)
			{
				double dTemp = dK1;
				dK1 = dK2;
				dK2 = dTemp;
			}
			rdPrincipleCurvature1 = dK1;
			rdPrincipleCurvature2 = dK2;
			double dScale = 1.0 + Math.Abs(dK1) + Math.Abs(dK2);
			// When the two curvatures are equal, every direction is principal, so any orthonormal
			// pair in the tangent plane will do. This branch returns before the quadratic below
			// would degenerate to 0 = 0.
			if (Math.Abs(dK1 - dK2) < dScale * 1E-06)
			{
				rPrincipleCurvatureVector1 = pVU;
				rPrincipleCurvatureVector1.Unitize();
				rPrincipleCurvatureVector2 = rPrincipleCurvatureVector1 * pVV * rPrincipleCurvatureVector1;
				rPrincipleCurvatureVector2.Unitize();
				return;
			}
			double[] aCoeffs = new double[3];

			double[] aRoots = new double[2];
			// These are the coefficients of the principal-direction equation in the ratio dv/du. A
			// root r gives the direction pVU + r * pVV.
			aCoeffs[0] = dE * dM - dF * dL;
			aCoeffs[1] = dE * dN - dG * dL;
			aCoeffs[2] = dF * dN - dG * dM;

			int lNumRoots;
			IwPolynomial.SolveQuadricEqn(aCoeffs, 1E-12, out lNumRoots, aRoots);
			// When the quadratic has no roots, the U tangent and its in-plane perpendicular are
			// used as a fallback frame.
			if (lNumRoots < 1)
			{
				rPrincipleCurvatureVector1 = pVU;
				rPrincipleCurvatureVector2 = pN * rPrincipleCurvatureVector1;
			}
			else
			{
				rPrincipleCurvatureVector1 = pVU + aRoots[0] * pVV;
				if (rPrincipleCurvatureVector1.LengthSquared() < 1E-24)
				{
					rPrincipleCurvatureVector1 = pVU;
				}
				rPrincipleCurvatureVector2 = pN * rPrincipleCurvatureVector1;
			}
			// The normal-section curvatures along the pure U and V isolines are computed and
			// signed by the normal. They decide which principal vector is paired with which
			// curvature value.
			IwVector3d pA = pN * pN.Dot(pVUU);
			IwVector3d pR = pVU * pA;
			double dLengthU = pVU.Length();
			double dCurvatureU = pR.Length() / (dLengthU * dLengthU * dLengthU);
			IwVector3d pT = pN * pN.Dot(pVVV);
			IwVector3d sCross = pVV * pT;
			double dLengthV = pVV.Length();
			double dCurvatureV = sCross.Length() / (dLengthV * dLengthV * dLengthV);
			if (pVUU.Dot(pN) < -1E-12)
			{
				dCurvatureU = -dCurvatureU;
			}
			if (pVVV.Dot(pN) < -1E-12)
			{
				dCurvatureV = -dCurvatureV;
			}
			// When the root's magnitude is below one, the first direction leans toward U and is
			// compared with the U isoline curvature. When it is above one, it leans toward V
			// instead. At a magnitude of about one, no swap is made.
			if (Math.Abs(aRoots[0]) < 0.999999999999)
			{
				if (Math.Abs(dK1 - dCurvatureU) + Math.Abs(dK2 - dCurvatureV) > Math.Abs(dK2 - dCurvatureU) + Math.Abs(dK1 - dCurvatureV))
				{
					IwVector3d sTemp = rPrincipleCurvatureVector1;
					rPrincipleCurvatureVector1 = rPrincipleCurvatureVector2;
					rPrincipleCurvatureVector2 = sTemp;
				}
			}
			else if (Math.Abs(aRoots[0]) > 1.000000000001 && Math.Abs(dK1 - dCurvatureV) + Math.Abs(dK2 - dCurvatureU) > Math.Abs(dK2 - dCurvatureV) + Math.Abs(dK1 - dCurvatureU))
			{
				IwVector3d sTemp = rPrincipleCurvatureVector1;
				rPrincipleCurvatureVector1 = rPrincipleCurvatureVector2;
				rPrincipleCurvatureVector2 = sTemp;
			}
			if (rPrincipleCurvatureVector1.LengthSquared() > 1E-24)
			{
				rPrincipleCurvatureVector1.Unitize();
			}
			if (rPrincipleCurvatureVector2.LengthSquared() > 1E-24)
			{
				rPrincipleCurvatureVector2.Unitize();
			}
			sCross = rPrincipleCurvatureVector1 * rPrincipleCurvatureVector2;
			// The second vector is flipped so that the pair (v1, v2, N) forms a right-handed
			// frame.
			if (sCross.Dot(pN) < 0.0)
			{
				rPrincipleCurvatureVector2 = -rPrincipleCurvatureVector2;
			}
		}
		public static void iwsurf_EvaluateNormalSection(
			IwVector3d[,] aEval,
					   IwVector3d crDirection,
		ref IwVector3d rTangentPlaneDirection,
					   out double rdCurvatureValue
		)
		{
			rdCurvatureValue = 0;
			rTangentPlaneDirection.Set(0.0, 0.0, 0.0);

			#region Variables...

			double dGaussianCurvature;
			double dNormalCurvature;
			double dPrincipleCurvature1;
			double dPrincipleCurvature2;
			IwVector3d sEFGOfFirstFundForm;
			IwVector3d sLMNOfSecondFundForm;
			IwVector3d sPV1dU;
			IwVector3d sPV2dV;
			#endregion

			// Eval this crossector
			iwsurf_EvaluateGeometric(aEval,
				out dGaussianCurvature,
				out dNormalCurvature,
				out dPrincipleCurvature1,
				out dPrincipleCurvature2,
				out sEFGOfFirstFundForm,
				out sLMNOfSecondFundForm,
				out sPV1dU,
				out sPV2dV
				);

			if (sPV1dU.LengthSquared() > 1e-24)
				sPV1dU.Unitize();

			if (sPV2dV.LengthSquared() > 1e-24)
				sPV2dV.Unitize();

			// Make the vector in the 2d plane
			IwVector3d sVec = sPV1dU * (sPV1dU.Dot(crDirection)) + (sPV2dV) * (sPV2dV.Dot(crDirection));

			// Get the planar vector angle and the curvatures
			if (sVec.LengthSquared() < 1e-24)
				return;

			sVec.Unitize();
			rTangentPlaneDirection = sVec;

			double dAngle;
			sVec.AngleBetweenInRadians(sPV1dU, out dAngle);

			double cos = System.Math.Cos(dAngle);
			double sin = System.Math.Sin(dAngle);
			// This is Euler's formula, k(θ) = k1·cos²θ + k2·sin²θ. At 45° between principal
			// curvatures 2 and 0, it gives 1.
			rdCurvatureValue =
				(dPrincipleCurvature1 * cos * cos + dPrincipleCurvature2 * sin * sin);
		}
		public static void iwsurf_DropVector(
			IwVector3d		rDU,
			IwVector3d		rDV,
			IwVector3d		caVectorToDrop,
			ref	IwVector2d	aResultingUVVector)
		{
			IwVector3d[] caVectorsToDrop = new IwVector3d[1];
			IwVector2d[] aResultingUVVectors = new IwVector2d[1];
			caVectorsToDrop[0] = caVectorToDrop;

			IwStatus iStatus = iwsurf_DropVectors(rDU, rDV, 1, caVectorsToDrop, aResultingUVVectors);
			aResultingUVVector = aResultingUVVectors[0];
		}
		public static IwStatus iwsurf_DropVectors(
			IwVector3d		rDU,
			IwVector3d		rDV,
			int				lNumVectorsToDrop,
			IwVector3d[]	caVectorsToDrop,
			IwVector2d[]	aResultingUVVectors)
		{
			const	double	ZeroVal = 0.000000000001;
			const	double	ZeroValSquared = 1.0e-24;
			IwVector3d v1 = rDU;
			IwVector3d v2 = rDV;
			// A zero partial derivative cannot span the tangent plane, so every result is zeroed
			// and Error is returned. Callers that ignore the status will read (0, 0).
			if(
				v1.LengthSquared() < ZeroValSquared ||
				v2.LengthSquared() < ZeroValSquared 
			)
			{
				// Set to zero
				for(int n = 0; n < lNumVectorsToDrop; n++)
				{
					aResultingUVVectors[n].x = 0.0;
					aResultingUVVectors[n].y = 0.0;
				}
				return IwStatus.Error;
			}

			// Make a coordinate system, plane at the owner point
			// and drop each input vector down to the 2D tangent U/V plane!
			if (v1.LengthSquared() < ZeroVal)
				v1.Unitize();

			if (v2.LengthSquared() < ZeroVal)
				v2.Unitize();

			// Get a vector normal to the surface at the tangent point
			IwVector3d rNorm = v1 * v2;
			if (rNorm.LengthSquared() < ZeroValSquared)
			{
				v1.Unitize();
				v2.Unitize();
				rNorm = v1 * v2;

				if (rNorm.LengthSquared() < ZeroValSquared)
				{
					// The near-zero normal is scaled up so that its squared length can pass the
					// threshold below; it is unitized afterwards.
					rNorm *= 1.0e7;
				}
			}
			if (rNorm.LengthSquared() < ZeroValSquared)
				return IwStatus.Error;

			rNorm.Unitize();

			// Create a transformation that will take a 3d point to the *local* U/V space on the surface
			// first create a plane at this point -- the z axis will be the 
			// normal to the surface at the U/V point
			IwAxis2Placement sPlanePlacement = new IwAxis2Placement(false);
			IwVector3d Origin = new IwVector3d(0.0, 0.0, 0.0);
			sPlanePlacement.SetSTEPCanonical(
				Origin,
				rNorm,
				v1);

			// Drop the U and V vectors onto this coordinate system
			// We are working in a plane - so u will map to x and v will map to y
			for (int n = 0; n < lNumVectorsToDrop; n++)
			{
				// Check for zero
				if (caVectorsToDrop[n].LengthSquared() < ZeroValSquared)
				{
					aResultingUVVectors[n].x = 0.0;
					aResultingUVVectors[n].y = 0.0;
					continue;
				}

				IwVector2d UVectorDrop = IwGeometryUtilities.PlaneDropPoint(
					sPlanePlacement,
					v1
				);

				IwVector2d VVectorDrop = IwGeometryUtilities.PlaneDropPoint(
					sPlanePlacement,
					v2
				);

				// We now have the two surface basis vectors on the plane, we can now solve
				// by equating VertU * SU + VertV * SV = VectorDrop ONLY IF VVectorDrop.x is not 0
				// If it is 0, then we are edge on and we can drop it a different way
				double len = v2.Length();
				// When v2 has no x component in this frame, the 2×2 system is treated as
				// degenerate, and the vector is instead resolved by separate dot-product
				// projections onto v1 and v2.
				if (Math.Abs(VVectorDrop.x) < ZeroVal * (1.0 + len))
				{
					// We are basically edge on to the plane.
					// Make a perpendicular VectorDrop to the surface normal - this vector is in our -- plane
					IwVector3d eVector1 = caVectorsToDrop[n].ProjectToPlane(rNorm);
					// Each component is the projection onto one basis vector divided by its
					// squared length. This is exact only when v1 and v2 are orthogonal.
					double number2 = eVector1.Dot(v1) / v1.LengthSquared();
					double number3 = eVector1.Dot(v2) / v2.LengthSquared();
					aResultingUVVectors[n].x = number2;
					aResultingUVVectors[n].y = number3;
				}
				else
				{
					// Not edge on
					// Make a 2d vector to drop onto the surface
					IwVector2d VectorDrop = IwGeometryUtilities.PlaneDropPoint(
						sPlanePlacement,
						caVectorsToDrop[n]
					);

					// Write out the equations
					IwVector3d Row0 = new IwVector3d();
					IwVector3d Row1 = new IwVector3d();

					// Each row holds one frame axis of the system a·U + b·V = D, and the solution
					// (a, b) is the UV-space vector.
					Row0.x = UVectorDrop.x;
					Row0.y = VVectorDrop.x;
					Row0.z = VectorDrop.x;
					Row1.x = UVectorDrop.y;
					Row1.y = VVectorDrop.y;
					Row1.z = VectorDrop.y;

					// Now solve the linear system
					double x;
					double y;
					Row0.SolveTwoLinearEquations(Row1, out x, out y);

					// We now have the two components to the U and V vectors.
					aResultingUVVectors[n].x = x;
					aResultingUVVectors[n].y = y;
				}
			}
			return IwStatus.Success;
		}
		public static IwLocalSurfaceType iwsurf_ComputeSurfacePointType(
									   IwVector3d crNormal,
									   IwVector3d crDUU,
									   IwVector3d crDVV,
		out IwSurfaceSideType pOptSurfSideDUU,
		out IwSurfaceSideType pOptSurfSideDVV
		 )
		{
			pOptSurfSideDUU = IwSurfaceSideType.AboveSurfaceSide;
			pOptSurfSideDVV = IwSurfaceSideType.AboveSurfaceSide;

			// The tolerance scales with the input magnitudes, so the classification is relative: a
			// scale of 1 + 3 unit vectors gives a tolerance of about 4e-5.
			double dTol = 9.999999999999999e-06 * (1.0 + crNormal.Length() + crDUU.Length() + crDVV.Length());

			double dDotUU = crNormal.Dot(crDUU);
			double dDotVV = crNormal.Dot(crDVV);
			// The sign of each second derivative along the normal says whether the surface bends
			// toward the normal side or away from it. Agreeing signs give an elliptical point,
			// opposite signs a hyperbolic one, and one zero a cylindrical one.
			if (Math.Abs(dDotUU) < dTol)
			{
				pOptSurfSideDUU = IwSurfaceSideType.OnSurfaceSide;
				if (Math.Abs(dDotVV) < dTol)
				{
					pOptSurfSideDVV = IwSurfaceSideType.OnSurfaceSide;
					return IwLocalSurfaceType.Planar;
				}
				if (dDotVV >= dTol)
				{
					pOptSurfSideDVV = IwSurfaceSideType.AboveSurfaceSide;
					return IwLocalSurfaceType.Cylindrical;
				}
				if (dDotVV <= -dTol)
				{
					pOptSurfSideDVV = IwSurfaceSideType.BelowSurfaceSide;
					return IwLocalSurfaceType.Cylindrical;
				}
			}
			if (dDotUU >= dTol)
			{
				pOptSurfSideDUU = IwSurfaceSideType.AboveSurfaceSide;
				if (Math.Abs(dDotVV) < dTol)
				{
					pOptSurfSideDVV = IwSurfaceSideType.OnSurfaceSide;
					return IwLocalSurfaceType.Cylindrical;
				}
				if (dDotVV >= dTol)
				{
					pOptSurfSideDVV = IwSurfaceSideType.AboveSurfaceSide;
					return IwLocalSurfaceType.Elliptical;
				}
				if (dDotVV <= -dTol)
				{
					pOptSurfSideDVV = IwSurfaceSideType.BelowSurfaceSide;
					return IwLocalSurfaceType.Hyperbolic;
				}
			}
			if (dDotUU <= -dTol)
			{
				pOptSurfSideDUU = IwSurfaceSideType.BelowSurfaceSide;
				if (Math.Abs(dDotVV) < dTol)
				{
					pOptSurfSideDVV = IwSurfaceSideType.OnSurfaceSide;
					return IwLocalSurfaceType.Cylindrical;
				}
				if (dDotVV >= dTol)
				{
					pOptSurfSideDVV = IwSurfaceSideType.AboveSurfaceSide;
					return IwLocalSurfaceType.Hyperbolic;
				}
				if (dDotVV <= -dTol)
				{
					pOptSurfSideDVV = IwSurfaceSideType.BelowSurfaceSide;
					return IwLocalSurfaceType.Elliptical;
				}
			}

			// The three ranges cover every finite value, so this is reached only for NaN inputs,
			// and the result falls back to Hyperbolic.
			IwAssert.Message(A.ac.ij(1922));
			return IwLocalSurfaceType.Hyperbolic;
		}
		internal static IwSurface GetSurfaceFromNode(IwTreeNodeRef<int> node)
		{
            IwSurfaceCacheRef cacheRef = node.m_pTree.OwningTree as IwSurfaceCacheRef;
			IwAssert.NotNull(cacheRef);
            return cacheRef.Surface;            
        }
		internal static bool PointTestFromNode(IwTreeNodeRef<int> node, IwVector2d uv)
		{
            IwSurfaceCacheRef cacheRef = node.m_pTree.OwningTree as IwSurfaceCacheRef;
			IwAssert.NotNull(cacheRef);
			bool rbInside = true;
			// A failing point test is reported and then treated as inside, so tree traversal
			// continues rather than throwing.
			try
			{
				cacheRef.PointTest(uv, out  rbInside);   // returns true if inside.
			}
			catch
			{
				IwAssert.Message(A.ac.ij(1922));
				return true;
			}
			return rbInside;
        }
	}

}
