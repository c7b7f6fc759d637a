using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Surface
{
	public abstract partial class IwSurface : IwAObject
	{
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
		/// The point and the unit normal Su x Sv from the first partials.
		/// </summary>
		public virtual void EvaluateNormal(IwVector2d crUV, bool bUFromLeft, bool bVFromLeft, out IwVector3d rSurfacePoint, out IwVector3d rSurfaceNormal)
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
