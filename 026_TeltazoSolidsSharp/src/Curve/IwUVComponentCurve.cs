using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// One piece of an IwUVCompositeCurve: a UV curve over CurveInterval, traversed forward
	/// (SameOrientation) or backward, shifted by whole periods of the surface domain, with the
	/// domain side it lies on (if any), its tolerance and data the tessellator attaches (AuxData).
	/// Index is its position in the composite.
	/// </summary>
	[Serializable]
	public class IwUVComponentCurve
	{
		public IwCurve Curve;
		public IwExtent1d CurveInterval;
		public IwSrfParamType? LiesOnBoundary;
		public int UOffset;
		public int VOffset;
		public IwOrientationType Orientation;
		public double Tolerance;
		public object AuxData;
		public int Index;
		internal IwVector3d m_vShift;

		public IwUVComponentCurve(IwCurve pCurve, IwExtent1d crCurveInterval, IwSrfParamType? eLiesOnBoundary, int lUOffset, int lVOffset,
			IwOrientationType eOrientation, double dTolerance, object pAuxData, IwVector3d crShift)
		{
			Curve = pCurve;
			CurveInterval = crCurveInterval;
			LiesOnBoundary = eLiesOnBoundary;
			UOffset = lUOffset;
			VOffset = lVOffset;
			Orientation = eOrientation;
			Tolerance = dTolerance;
			AuxData = pAuxData;
			m_vShift = crShift;
		}

		public IwUVComponentCurve(IwUVComponentCurve crSource)
			: this(crSource.Curve, crSource.CurveInterval, crSource.LiesOnBoundary, crSource.UOffset, crSource.VOffset,
				crSource.Orientation, crSource.Tolerance, crSource.AuxData, crSource.m_vShift)
		{
		}

		/// <summary>
		/// Point and derivatives at s in [0, 1] along the component, in its direction of travel;
		/// derivatives are with respect to s.
		/// </summary>
		public void Evaluate(double s, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
		{
			bool reversed = Orientation == IwOrientationType.OppositeOrientation;
			double length = CurveInterval.Max - CurveInterval.Min;
			Curve.Evaluate(CurveInterval.Evaluate(reversed ? 1.0 - s : s), lNumDerivatives, reversed ? !bFromLeft : bFromLeft, aPointAndDerivatives);
			aPointAndDerivatives[0] = aPointAndDerivatives[0] + m_vShift;
			double scale = 1.0;
			for (int k = 1; k <= lNumDerivatives; k++)
			{
				scale *= reversed ? -length : length;
				aPointAndDerivatives[k] = aPointAndDerivatives[k] * scale;
			}
		}

		public void GetEnds(out IwVector3d rStartPoint, out IwVector3d rEndPoint)
		{
			IwVector3d[] point = new IwVector3d[1];
			Evaluate(0.0, 0, false, point);
			rStartPoint = point[0];
			Evaluate(1.0, 0, true, point);
			rEndPoint = point[0];
		}
	}
}
