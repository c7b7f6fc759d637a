using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// A cubic Hermite segment on [0, 1]: it starts at the start point with the start tangent as
	/// first derivative and ends at the end point with the end tangent. In power form
	/// P(t) = a t^3 + b t^2 + c t + d with d = P0, c = T0, b = 3 (P1 - P0) - 2 T0 - T1 and
	/// a = 2 (P0 - P1) + T0 + T1. The 2D constructor puts the curve in the XY plane.
	/// </summary>
	[Serializable]
	public class IwHermiteCurve : IwCurve
	{
		private IwVector3d m_vStartPoint;
		private IwVector3d m_vStartTangent;
		private IwVector3d m_vEndPoint;
		private IwVector3d m_vEndTangent;

		public IwHermiteCurve()
			: base(3)
		{
		}

		public IwHermiteCurve(IwVector3d crStartPoint, IwVector3d crStartTangent, IwVector3d crEndPoint, IwVector3d crEndTangent, int knotVectorLength)
			: base(3)
		{
			Init(crStartPoint, crStartTangent, crEndPoint, crEndTangent, knotVectorLength);
		}

		public IwHermiteCurve(IwVector2d crStartPoint, IwVector2d crStartTangent, IwVector2d crEndPoint, IwVector2d crEndTangent, int knotVectorLength)
			: base(2)
		{
			Init(new IwVector3d(crStartPoint), new IwVector3d(crStartTangent), new IwVector3d(crEndPoint), new IwVector3d(crEndTangent), knotVectorLength);
		}

		public IwHermiteCurve(IwHermiteCurve crSource)
			: base(crSource)
		{
			Init(crSource.m_vStartPoint, crSource.m_vStartTangent, crSource.m_vEndPoint, crSource.m_vEndTangent, 3);
		}

		/// <summary>
		/// Sets the end points and end tangents, so one curve can be reused. knotVectorLength is
		/// 3 at every caller and does not change the curve.
		/// </summary>
		public void Init(IwVector3d crStartPoint, IwVector3d crStartTangent, IwVector3d crEndPoint, IwVector3d crEndTangent, int knotVectorLength)
		{
			m_vStartPoint = crStartPoint;
			m_vStartTangent = crStartTangent;
			m_vEndPoint = crEndPoint;
			m_vEndTangent = crEndTangent;
		}

		public override void Copy(out IwCurve rpNewCurve)
		{
			rpNewCurve = new IwHermiteCurve(this);
		}

		public override IwExtent1d NaturalInterval => new IwExtent1d(0.0, 1.0);

		public override int Degree => 3;

		public override void Evaluate(double dParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
		{
			IwVector3d d = m_vStartPoint;
			IwVector3d c = m_vStartTangent;
			IwVector3d b = (m_vEndPoint - m_vStartPoint) * 3.0 - m_vStartTangent * 2.0 - m_vEndTangent;
			IwVector3d a = (m_vStartPoint - m_vEndPoint) * 2.0 + m_vStartTangent + m_vEndTangent;
			double t = dParameter;
			for (int k = 0; k <= lNumDerivatives; k++)
			{
				switch (k)
				{
					case 0: aPointAndDerivatives[k] = ((a * t + b) * t + c) * t + d; break;
					case 1: aPointAndDerivatives[k] = (a * (3.0 * t) + b * 2.0) * t + c; break;
					case 2: aPointAndDerivatives[k] = a * (6.0 * t) + b * 2.0; break;
					case 3: aPointAndDerivatives[k] = a * 6.0; break;
					default: aPointAndDerivatives[k] = new IwVector3d(0.0, 0.0, 0.0); break;
				}
			}
		}

		public override void EvaluatePoint(double dParameter, out IwVector3d rPoint)
		{
			IwVector3d[] a = new IwVector3d[1];
			Evaluate(dParameter, 0, true, a);
			rPoint = a[0];
		}

		/// <summary>
		/// The point at dNormalizedParameter of the natural interval (which is [0, 1]).
		/// </summary>
		public void EvaluatePointNormalized(double dNormalizedParameter, out IwVector3d rPoint)
		{
			EvaluatePoint(NaturalInterval.Evaluate(dNormalizedParameter), out rPoint);
		}

		/// <summary>
		/// The four control points of the same cubic in Bezier form.
		/// </summary>
		public void GetBezierPoints(out IwVector3d rP0, out IwVector3d rP1, out IwVector3d rP2, out IwVector3d rP3)
		{
			rP0 = m_vStartPoint;
			rP1 = m_vStartPoint + m_vStartTangent / 3.0;
			rP2 = m_vEndPoint - m_vEndTangent / 3.0;
			rP3 = m_vEndPoint;
		}

		/// <summary>
		/// The largest squared distance of the curve from the chord between its end points, found
		/// by sampling 64 spans and refining in the best one; rdParameter is where it occurs.
		/// </summary>
		public double ComputeChordHeightSquared(out double rdParameter)
		{
			IwVector3d chord = m_vEndPoint - m_vStartPoint;
			double chordLengthSquared = chord.LengthSquared();
			Func<double, double> distanceSquared = t =>
			{
				EvaluatePoint(t, out IwVector3d p);
				IwVector3d offset = p - m_vStartPoint;
				if (chordLengthSquared < 1.0E-24)
				{
					return offset.LengthSquared();
				}
				double along = offset.Dot(chord) / chordLengthSquared;
				return (offset - chord * along).LengthSquared();
			};
			const int samples = 64;
			rdParameter = 0.0;
			double best = distanceSquared(0.0);
			for (int i = 1; i <= samples; i++)
			{
				double value = distanceSquared((double)i / samples);
				if (value > best)
				{
					best = value;
					rdParameter = (double)i / samples;
				}
			}
			double low = Math.Max(0.0, rdParameter - 1.0 / samples), high = Math.Min(1.0, rdParameter + 1.0 / samples);
			for (int i = 0; i < 40; i++)
			{
				double m1 = low + (high - low) / 3.0, m2 = high - (high - low) / 3.0;
				if (distanceSquared(m1) < distanceSquared(m2))
				{
					low = m1;
				}
				else
				{
					high = m2;
				}
			}
			double refined = (low + high) / 2.0;
			double refinedValue = distanceSquared(refined);
			if (refinedValue > best)
			{
				best = refinedValue;
				rdParameter = refined;
			}
			return best;
		}
	}
}
