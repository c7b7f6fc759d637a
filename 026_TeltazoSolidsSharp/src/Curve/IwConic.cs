using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// A conic section in the XY plane, given by its type and two semi-axes and placed by a
	/// rotation about the origin followed by a translation (Transform2D). In the local frame:
	/// an ellipse is (A cos t, B sin t) for t in [0, 2 pi]; a hyperbola is the branch
	/// (A cosh t, B sinh t) for t in [-HyperbolaRange, HyperbolaRange]; a line is (A, t) for t in
	/// [-LineRange * A, LineRange * A]; a parabola is (A t^2, 2 A t) for t in
	/// [-ParabolaRange, ParabolaRange]. Parameters and angles are in radians. The surface
	/// intersector builds Dupin indicatrices of this class and intersects them.
	/// </summary>
	[Serializable]
	public class IwConic : IwCurve
	{
		/// <summary>
		/// Half length of the hyperbola branch's parameter interval: at t = 6 the branch is within
		/// 1e-5 radians of its asymptote.
		/// </summary>
		public const double HyperbolaRange = 6.0;

		/// <summary>
		/// Half length of a line's parameter interval, in multiples of its distance A from the
		/// origin.
		/// </summary>
		public const double LineRange = 1000.0;

		public const double ParabolaRange = 100.0;

		private IwConicType m_eConicType;
		private double m_dA;
		private double m_dB;
		private double m_dAngle;
		private IwVector2d m_vTranslation;

		public IwConic(IwConicType eConicType, double dA, double dB)
			: base(2)
		{
			m_eConicType = eConicType;
			m_dA = dA;
			m_dB = dB;
			m_dAngle = 0.0;
			m_vTranslation = new IwVector2d(0.0, 0.0);
		}

		public IwConic(IwConic crSource)
			: base(crSource)
		{
			m_eConicType = crSource.m_eConicType;
			m_dA = crSource.m_dA;
			m_dB = crSource.m_dB;
			m_dAngle = crSource.m_dAngle;
			m_vTranslation = crSource.m_vTranslation;
		}

		public IwConicType ConicType => m_eConicType;

		public override void Copy(out IwCurve rpNewCurve)
		{
			rpNewCurve = new IwConic(this);
		}

		/// <summary>
		/// Rotates the conic by dAngle radians about the origin, then moves it by crTranslation.
		/// </summary>
		public void Transform2D(double dAngle, IwVector2d crTranslation)
		{
			double dCos = Math.Cos(dAngle);
			double dSin = Math.Sin(dAngle);
			m_vTranslation = new IwVector2d(dCos * m_vTranslation.x - dSin * m_vTranslation.y + crTranslation.x,
				dSin * m_vTranslation.x + dCos * m_vTranslation.y + crTranslation.y);
			m_dAngle += dAngle;
		}

		public override IwExtent1d NaturalInterval
		{
			get
			{
				switch (m_eConicType)
				{
					case IwConicType.Ellipse:
						return new IwExtent1d(0.0, 2.0 * Math.PI);
					case IwConicType.Hyperbola:
						return new IwExtent1d(-HyperbolaRange, HyperbolaRange);
					case IwConicType.Line:
						return new IwExtent1d(-LineRange * Math.Abs(m_dA), LineRange * Math.Abs(m_dA));
					default:
						return new IwExtent1d(-ParabolaRange, ParabolaRange);
				}
			}
		}

		public override bool IsAnalytic => true;

		public override int Degree => m_eConicType == IwConicType.Line ? 1 : 2;

		/// <summary>
		/// The k-th derivative of the local form, rotated into place; the point also gets the
		/// translation.
		/// </summary>
		public override void Evaluate(double dParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
		{
			double dCos = Math.Cos(m_dAngle);
			double dSin = Math.Sin(m_dAngle);
			for (int k = 0; k <= lNumDerivatives; k++)
			{
				LocalDerivative(dParameter, k, out double x, out double y);
				IwVector3d v = new IwVector3d(dCos * x - dSin * y, dSin * x + dCos * y, 0.0);
				if (k == 0)
				{
					v.x += m_vTranslation.x;
					v.y += m_vTranslation.y;
				}
				aPointAndDerivatives[k] = v;
			}
		}

		public override void EvaluatePoint(double dParameter, out IwVector3d rPoint)
		{
			IwVector3d[] a = new IwVector3d[1];
			Evaluate(dParameter, 0, true, a);
			rPoint = a[0];
		}

		private void LocalDerivative(double t, int k, out double x, out double y)
		{
			switch (m_eConicType)
			{
				case IwConicType.Ellipse:
					x = m_dA * Math.Cos(t + k * Math.PI / 2.0);
					y = m_dB * Math.Sin(t + k * Math.PI / 2.0);
					return;
				case IwConicType.Hyperbola:
					x = m_dA * ((k & 1) == 0 ? Math.Cosh(t) : Math.Sinh(t));
					y = m_dB * ((k & 1) == 0 ? Math.Sinh(t) : Math.Cosh(t));
					return;
				case IwConicType.Line:
					x = k == 0 ? m_dA : 0.0;
					y = k == 0 ? t : (k == 1 ? 1.0 : 0.0);
					return;
				default:
					x = k == 0 ? m_dA * t * t : (k == 1 ? 2.0 * m_dA * t : (k == 2 ? 2.0 * m_dA : 0.0));
					y = k == 0 ? 2.0 * m_dA * t : (k == 1 ? 2.0 * m_dA : 0.0);
					return;
			}
		}

		/// <summary>
		/// The point moved back into the conic's local frame.
		/// </summary>
		private void ToLocal(IwVector3d crPoint, out double x, out double y)
		{
			double dx = crPoint.x - m_vTranslation.x;
			double dy = crPoint.y - m_vTranslation.y;
			double dCos = Math.Cos(m_dAngle);
			double dSin = Math.Sin(m_dAngle);
			x = dCos * dx + dSin * dy;
			y = -dSin * dx + dCos * dy;
		}

		/// <summary>
		/// The implicit equation of the full conic at a point: zero on it, of opposite signs on
		/// its two sides.
		/// </summary>
		private double ImplicitValue(IwVector3d crPoint)
		{
			ToLocal(crPoint, out double x, out double y);
			switch (m_eConicType)
			{
				case IwConicType.Ellipse:
					return x * x / (m_dA * m_dA) + y * y / (m_dB * m_dB) - 1.0;
				case IwConicType.Hyperbola:
					return x * x / (m_dA * m_dA) - y * y / (m_dB * m_dB) - 1.0;
				case IwConicType.Line:
					return x - m_dA;
				default:
					return y * y - 4.0 * m_dA * x;
			}
		}

		/// <summary>
		/// The parameter of the point of this conic nearest the given point in closed form, or
		/// false where the point is on the other hyperbola branch.
		/// </summary>
		private bool InvertPoint(IwVector3d crPoint, out double rdParameter)
		{
			ToLocal(crPoint, out double x, out double y);
			rdParameter = 0.0;
			switch (m_eConicType)
			{
				case IwConicType.Ellipse:
					rdParameter = Math.Atan2(y / m_dB, x / m_dA);
					if (rdParameter < 0.0)
					{
						rdParameter += 2.0 * Math.PI;
					}
					return true;
				case IwConicType.Hyperbola:
					if (x * m_dA <= 0.0)
					{
						return false;
					}
					rdParameter = Math.Asinh(y / m_dB);
					return true;
				case IwConicType.Line:
					rdParameter = y;
					return true;
				default:
					rdParameter = y / (2.0 * m_dA);
					return true;
			}
		}

		/// <summary>
		/// Intersects this conic with another in the same plane. The other conic's equation is
		/// sampled along this one; sign changes are refined by bisection and near-touching minima
		/// by golden section search. Each hit is kept when the other conic has a parameter in its
		/// interval whose point lies within dDistanceTolerance. Solutions hold this conic's
		/// parameter in m_vStart[0] and the other's in m_vStart[1].
		/// </summary>
		public void IntersectConic(IwExtent1d crInterval, IwConic crOtherConic, IwExtent1d crOtherInterval, double dDistanceTolerance, IwSolutionArray rSolutions)
		{
			rSolutions.ReSet();
			const int lNumSamples = 256;
			double[] adT = new double[lNumSamples + 1];
			double[] adF = new double[lNumSamples + 1];
			for (int i = 0; i <= lNumSamples; i++)
			{
				adT[i] = crInterval.Evaluate((double)i / lNumSamples);
				EvaluatePoint(adT[i], out IwVector3d point);
				adF[i] = crOtherConic.ImplicitValue(point);
			}
			for (int i = 0; i <= lNumSamples; i++)
			{
				double dRoot;
				if (adF[i] == 0.0)
				{
					dRoot = adT[i];
				}
				else if (i < lNumSamples && adF[i] * adF[i + 1] < 0.0)
				{
					double dLo = adT[i], dHi = adT[i + 1], dFLo = adF[i];
					for (int lIter = 0; lIter < 100 && dHi - dLo > 1E-15 * (1.0 + Math.Abs(dLo)); lIter++)
					{
						double dMid = 0.5 * (dLo + dHi);
						EvaluatePoint(dMid, out IwVector3d midPoint);
						double dFMid = crOtherConic.ImplicitValue(midPoint);
						if (dFMid * dFLo <= 0.0)
						{
							dHi = dMid;
						}
						else
						{
							dLo = dMid;
							dFLo = dFMid;
						}
					}
					dRoot = 0.5 * (dLo + dHi);
				}
				else if (i > 0 && i < lNumSamples && Math.Abs(adF[i]) < Math.Abs(adF[i - 1]) && Math.Abs(adF[i]) <= Math.Abs(adF[i + 1])
					&& adF[i - 1] * adF[i] > 0.0 && adF[i] * adF[i + 1] > 0.0)
				{
					dRoot = MinimizeImplicit(crOtherConic, adT[i - 1], adT[i + 1]);
				}
				else
				{
					continue;
				}
				AddIntersection(dRoot, crOtherConic, crOtherInterval, dDistanceTolerance, rSolutions);
			}
		}

		private double MinimizeImplicit(IwConic crOtherConic, double dLo, double dHi)
		{
			double dRatio = (Math.Sqrt(5.0) - 1.0) / 2.0;
			for (int lIter = 0; lIter < 100; lIter++)
			{
				double d1 = dHi - dRatio * (dHi - dLo);
				double d2 = dLo + dRatio * (dHi - dLo);
				EvaluatePoint(d1, out IwVector3d p1);
				EvaluatePoint(d2, out IwVector3d p2);
				if (Math.Abs(crOtherConic.ImplicitValue(p1)) < Math.Abs(crOtherConic.ImplicitValue(p2)))
				{
					dHi = d2;
				}
				else
				{
					dLo = d1;
				}
			}
			return 0.5 * (dLo + dHi);
		}

		private void AddIntersection(double dParameter, IwConic crOtherConic, IwExtent1d crOtherInterval, double dDistanceTolerance, IwSolutionArray rSolutions)
		{
			EvaluatePoint(dParameter, out IwVector3d point);
			if (!crOtherConic.InvertPoint(point, out double dOtherParameter) || !crOtherInterval.ContainsValue(dOtherParameter))
			{
				return;
			}
			crOtherConic.EvaluatePoint(dOtherParameter, out IwVector3d otherPoint);
			double dDistance = point.DistanceBetween(otherPoint);
			if (dDistance > dDistanceTolerance)
			{
				return;
			}
			for (int i = 0; i < rSolutions.Size; i++)
			{
				EvaluatePoint(rSolutions[i].m_vStart[0], out IwVector3d oldPoint);
				if (oldPoint.DistanceBetween(point) <= dDistanceTolerance)
				{
					return;
				}
			}
			IwSolution rSolution = default(IwSolution);
			rSolution.m_eSolutionType = IwSolutionType.SingleValue;
			rSolution.m_lNumObjects = 2;
			rSolution.m_apObjects[0] = this;
			rSolution.m_apObjects[1] = crOtherConic;
			rSolution.m_lNumVariables = 2;
			rSolution.m_vStart[0] = dParameter;
			rSolution.m_vStart[1] = dOtherParameter;
			rSolution.m_vStart.m_dSolutionValue = dDistance;
			rSolutions.Add(rSolution);
		}
	}
}
