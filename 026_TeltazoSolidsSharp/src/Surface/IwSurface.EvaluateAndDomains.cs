using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Surface
{
	public abstract partial class IwSurface : IwAObject
	{
		/// <summary>
		/// The number that names this surface to the user (STEP surface mappings, diagnostics):
		/// the object's unique node number.
		/// </summary>
		public int SurfaceID
		{
			get { return NodeNumber; }
		}

		/// <summary>
		/// Entity id of the STEP face this surface was made from, or 0.
		/// </summary>
		[field: PersistedField(1)]
		public long StepSourceFaceEntityId { get; set; }

		/// <summary>
		/// Finds the split parameters for tessellation lines that run in direction eSurfParam: they
		/// are values of the other parameter (U gives v values), evenly spaced over crUVDomain, the
		/// two ends included. The count is the largest needed over three sampled iso-lines (at the
		/// start, middle and end of eSurfParam) to meet the chord height, the angle (degrees) and the
		/// maximum 3D edge length; a zero value sets no limit. dMinEdgeLengthUV, when above zero,
		/// caps the count so no step is shorter than it.
		/// </summary>
		public virtual void FindTessellationSplits(IwSrfParamType eSurfParam, IwExtent2d crUVDomain, double dChordHeight,
			double dAngleToleranceDeg, double dMaxEdgeLength3D, double dMinEdgeLengthUV, IwTArray<double> rSplits)
		{
			bool bAlongU = eSurfParam == IwSrfParamType.UDirection;
			IwExtent1d vAcross = bAlongU ? crUVDomain.GetXInterval() : crUVDomain.GetYInterval();
			IwExtent1d vSplit = bAlongU ? crUVDomain.GetYInterval() : crUVDomain.GetXInterval();
			const int nSamples = 32;
			double dCount = 1.0;
			for (int nRow = 0; nRow <= 2; nRow++)
			{
				double dFixed = vAcross.Evaluate(nRow / 2.0);
				double dLength = 0.0, dTurnDeg = 0.0;
				IwVector3d vPrev = new IwVector3d(), vPrevDir = new IwVector3d();
				for (int i = 0; i <= nSamples; i++)
				{
					double dT = vSplit.Evaluate((double)i / nSamples);
					EvaluatePoint(bAlongU ? new IwVector2d(dFixed, dT) : new IwVector2d(dT, dFixed), out IwVector3d vPoint);
					if (i > 0)
					{
						IwVector3d vDir = vPoint - vPrev;
						dLength += vDir.Length();
						if (i > 1 && vDir.Length() > 0.0 && vPrevDir.Length() > 0.0)
							dTurnDeg += vPrevDir.AngleBetweenInDegrees(vDir);
						vPrevDir = vDir;
					}
					vPrev = vPoint;
				}
				if (dAngleToleranceDeg > 0.0)
					dCount = Math.Max(dCount, dTurnDeg / dAngleToleranceDeg);
				// A span of length s turning by a radians sags about s * a / 8.
				if (dChordHeight > 0.0)
					dCount = Math.Max(dCount, Math.Sqrt(dLength * IwMath.DegreesToRadians(dTurnDeg) / (8.0 * dChordHeight)));
				if (dMaxEdgeLength3D > 0.0)
					dCount = Math.Max(dCount, dLength / dMaxEdgeLength3D);
			}
			int nCount = (int)Math.Ceiling(dCount);
			if (dMinEdgeLengthUV > 0.0)
				nCount = Math.Max(1, Math.Min(nCount, (int)(vSplit.Length / dMinEdgeLengthUV)));
			rSplits.ReSet();
			for (int i = 0; i <= nCount; i++)
				rSplits.Add(vSplit.Evaluate((double)i / nCount));
		}

		/// <summary>
		/// Evaluates the point and the partial derivatives up to the given orders: aDerivatives[i, j]
		/// is the i-th derivative in u and the j-th in v. With bOnlyUpperHalf only entries with
		/// i + j at most lHighestVDeriv are needed. Every concrete surface overrides this.
		/// </summary>
		public virtual void Evaluate(IwVector2d crUV, int lHighestUDeriv, int lHighestVDeriv, bool bUFromLeft, bool bVFromLeft, bool bOnlyUpperHalf, IwVector3d[,] aDerivatives)
		{
			IwAssert.Fails();
		}

		/// <summary>
		/// Curvature values at crUV from the second-order partials (iwsurf_EvaluateGeometric):
		/// Gaussian and normal curvature, the two principal curvatures, E F G of the first and
		/// L M N of the second fundamental form, and the two principal directions.
		/// </summary>
		public void EvaluateGeometric(IwVector2d crUV, bool bUFromLeft, bool bVFromLeft, out double rdGaussianCurvature, out double rdNormalCurvature,
			out double rdPrincipleCurvature1, out double rdPrincipleCurvature2, out IwVector3d rEFGOfFirstFundForm, out IwVector3d rLMNOfSecondFundForm,
			out IwVector3d rPrincipleCurvatureVector1, out IwVector3d rPrincipleCurvatureVector2)
		{
			IwVector3d[,] aEval = new IwVector3d[3, 3];
			Evaluate(crUV, 2, 2, bUFromLeft, bVFromLeft, true, aEval);
			iwsurf_EvaluateGeometric(aEval, out rdGaussianCurvature, out rdNormalCurvature, out rdPrincipleCurvature1, out rdPrincipleCurvature2,
				out rEFGOfFirstFundForm, out rLMNOfSecondFundForm, out rPrincipleCurvatureVector1, out rPrincipleCurvatureVector2);
		}

		/// <summary>
		/// The normal section at crUV along crDirection (iwsurf_EvaluateNormalSection): the unit
		/// direction of crDirection in the tangent plane, the section curvature along it, and the
		/// unit surface normal Su x Sv.
		/// </summary>
		public void EvaluateNormalSection(IwVector2d crUV, bool bUFromLeft, bool bVFromLeft, IwVector3d crDirection,
			out IwVector3d rTangentPlaneDirection, out double rdCurvatureValue, out IwVector3d rSurfaceNormal)
		{
			IwVector3d[,] aEval = new IwVector3d[3, 3];
			Evaluate(crUV, 2, 2, bUFromLeft, bVFromLeft, true, aEval);
			rTangentPlaneDirection = new IwVector3d();
			iwsurf_EvaluateNormalSection(aEval, crDirection, ref rTangentPlaneDirection, out rdCurvatureValue);
			rSurfaceNormal = aEval[1, 0] * aEval[0, 1];
			if (rSurfaceNormal.LengthSquared() > 1E-24)
			{
				rSurfaceNormal.Unitize();
			}
		}

		/// <summary>
		/// The point and the unit normal Su x Sv from the first partials. At a singular point (a
		/// pole, a collapsed edge) Su x Sv vanishes; the normal is then taken, as
		/// Evaluate1stDerivatives takes a zero tangent, at a point moved inward by 1e-8 of each span.
		/// </summary>
		public virtual void EvaluateNormal(IwVector2d crUV, bool bUFromLeft, bool bVFromLeft, out IwVector3d rSurfacePoint, out IwVector3d rSurfaceNormal)
		{
			IwVector3d[,] aDerivatives = new IwVector3d[2, 2];
			Evaluate(crUV, 1, 1, bUFromLeft, bVFromLeft, false, aDerivatives);
			rSurfacePoint = aDerivatives[0, 0];
			rSurfaceNormal = aDerivatives[1, 0] * aDerivatives[0, 1];
			if (rSurfaceNormal.LengthSquared() <= 1E-24)
			{
				IwExtent2d sDomain = NaturalUVDomain;
				IwVector2d sMoved = crUV;
				sMoved.x += (Math.Abs(sDomain.Min.x - crUV.x) < 1e-08 ? 1e-08 : -1e-08) * (sDomain.Max.x - sDomain.Min.x);
				sMoved.y += (Math.Abs(sDomain.Min.y - crUV.y) < 1e-08 ? 1e-08 : -1e-08) * (sDomain.Max.y - sDomain.Min.y);
				Evaluate(sMoved, 1, 1, bUFromLeft, bVFromLeft, false, aDerivatives);
				rSurfaceNormal = aDerivatives[1, 0] * aDerivatives[0, 1];
			}
			if (rSurfaceNormal.LengthSquared() > 1E-24)
			{
				rSurfaceNormal.Unitize();
			}
		}

		/// <summary>
		/// The quick normal used by tessellation: the point and the unit Su x Sv from the first
		/// partials, with none of the singular-point handling a surface's EvaluateNormal may add.
		/// </summary>
		public void EvaluateNormalApprox(IwVector2d crUV, bool bUFromLeft, bool bVFromLeft, out IwVector3d rSurfacePoint, out IwVector3d rSurfaceNormal)
		{
			IwVector3d[,] aDerivatives = new IwVector3d[2, 2];
			Evaluate(crUV, 1, 1, bUFromLeft, bVFromLeft, false, aDerivatives);
			rSurfacePoint = aDerivatives[0, 0];
			rSurfaceNormal = aDerivatives[1, 0] * aDerivatives[0, 1];
			if (rSurfaceNormal.LengthSquared() > 1E-24)
			{
				rSurfaceNormal.Unitize();
			}
		}

		/// <summary>
		/// The parameter domain of the surface. Every concrete surface overrides this.
		/// </summary>
		public virtual IwExtent2d NaturalUVDomain
		{
			get
			{
				IwAssert.Fails();
				return new IwExtent2d();
			}
		}

		/// <summary>
		/// The domain of the STEP parameterization; the natural one unless a surface has its own.
		/// </summary>
		public virtual IwExtent2d STEPUVDomain
		{
			get { return NaturalUVDomain; }
		}

		/// <summary>
		/// The natural domain with its period information; not periodic unless a surface says so.
		/// </summary>
		public virtual IwPeriodicUVDomain PeriodicUVDomain
		{
			get
			{
				IwExtent2d domain = NaturalUVDomain;
				return new IwPeriodicUVDomain(domain.Min, domain.Max);
			}
		}

		/// <summary>
		/// The domain without wrapping into the period; the natural one unless a surface is
		/// periodic.
		/// </summary>
		public virtual IwExtent2d PeriodicUVDomainUnbounded
		{
			get { return NaturalUVDomain; }
		}

		public virtual void EvaluateSTEP(IwVector2d crUV, int lHighestUDeriv, int lHighestVDeriv, bool bUFromLeft, bool bVFromLeft, bool bOnlyUpperHalf, IwVector3d[,] aDerivatives)
		{
			Evaluate(crUV, lHighestUDeriv, lHighestVDeriv, bUFromLeft, bVFromLeft, bOnlyUpperHalf, aDerivatives);
		}

		public virtual void EvaluateSTEPPoint(IwVector2d crUV, out IwVector3d rPoint)
		{
			EvaluatePoint(crUV, out rPoint);
		}

		/// <summary>
		/// The degree in one parameter direction; 3 unless a surface says otherwise, as for curves.
		/// </summary>
		public virtual int GetDegree(IwSrfParamType eSurfParam)
		{
			return 3;
		}

		/// <summary>
		/// The knots in one parameter direction. Surfaces without knots report the two ends of
		/// their domain.
		/// </summary>
		public virtual void GetKnots(IwSrfParamType eSurfParam, IwTArray<double> rKnots, IwTArray<int> pKnotMultiplicities)
		{
			rKnots.ReSet();
			IwExtent2d domain = NaturalUVDomain;
			IwExtent1d interval = eSurfParam == IwSrfParamType.UDirection ? domain.GetXInterval() : domain.GetYInterval();
			rKnots.Add(interval.Min);
			rKnots.Add(interval.Max);
			if (pKnotMultiplicities != null)
			{
				pKnotMultiplicities.ReSet();
				pKnotMultiplicities.Add(1);
				pKnotMultiplicities.Add(1);
			}
		}

		/// <summary>
		/// The knots in one parameter direction, without their multiplicities.
		/// </summary>
		public void GetKnots(IwSrfParamType eSurfParam, IwTArray<double> rKnots)
		{
			GetKnots(eSurfParam, rKnots, null);
		}

		/// <summary>
		/// The object that owns this surface (a face, or an offset surface built on it); see SetOwner.
		/// </summary>
		public object SurfaceOwner
		{
			get { return m_pOwner; }
		}

		public void SetSurfaceOwner(object pNewOwner)
		{
			SetOwner(pNewOwner);
		}

		/// <summary>
		/// Gives the analytic surface this one exactly is, where it is one; false otherwise.
		/// </summary>
		public virtual bool TryConvertToFullAnalytics(out IwAnalyticSurface rpAnalyticSurface)
		{
			rpAnalyticSurface = null;
			return false;
		}
	}
}
