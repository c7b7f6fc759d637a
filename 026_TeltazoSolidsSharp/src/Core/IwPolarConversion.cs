using System;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Converts between the parameter of a NURBS circle (or arc) and its polar angle in degrees,
	/// measured about the placement's Z axis from its X axis. A surface of revolution keeps one to
	/// turn its angular NURBS parameter into the STEP angle and back.
	/// </summary>
	[Serializable]
	public struct IwPolarConversion
	{
		/// <summary>
		/// The NURBS circle; null until <see cref="SetUpPolarConversion"/>.
		/// </summary>
		private IwBSplineCurve m_pCircle;

		private IwAxis2Placement m_vAxis;

		/// <summary>
		/// The angle of the circle's start, in 0..360.
		/// </summary>
		private double m_dStartAngle;

		/// <summary>
		/// The angle swept from start to end: negative when the circle runs clockwise about Z.
		/// </summary>
		private double m_dSweep;

		/// <summary>
		/// True once a circle has been given.
		/// </summary>
		public bool IsPolarConversionPossible()
		{
			return m_pCircle != null;
		}

		/// <summary>
		/// Takes the NURBS circle and the placement whose axes measure its angles.
		/// </summary>
		public void SetUpPolarConversion(IwBSplineCurve pCircle, IwAxis2Placement crAxis)
		{
			m_pCircle = pCircle;
			m_vAxis = crAxis;
			if (pCircle == null)
				return;
			IwExtent1d interval = pCircle.NaturalInterval;
			m_dStartAngle = Wrap(AngleAt(interval.Min));
			// The sweep is followed in small steps, so a full circle gives 360 and not 0.
			double dSweep = 0.0;
			double dLast = m_dStartAngle;
			for (int i = 1; i <= 32; i++)
			{
				double dAngle = AngleAt(interval.Evaluate(i / 32.0));
				double dStep = Wrap(dAngle - dLast);
				dSweep += dStep > 180.0 ? dStep - 360.0 : dStep;
				dLast = dAngle;
			}
			m_dSweep = dSweep;
		}

		public void CopyFrom(IwPolarConversion crOther)
		{
			this = crOther;
		}

		/// <summary>
		/// The polar angle of the circle point at the NURBS parameter, counted on from the start
		/// angle in the circle's direction. rbFound is false without a circle.
		/// </summary>
		public void ConvertToPolarParameter(double dNURBSParameter, out double rdPolarParameter, out bool rbFound)
		{
			rdPolarParameter = 0.0;
			rbFound = m_pCircle != null;
			if (!rbFound)
				return;
			rdPolarParameter = m_dStartAngle + Math.Sign(m_dSweep) * SweptTo(dNURBSParameter);
		}

		/// <summary>
		/// The NURBS parameter of the circle point at the polar angle (or a whole turn away from it).
		/// rbFound is false without a circle or when the angle lies off the arc.
		/// </summary>
		public void ConvertToNURBSParameter(double dPolarParameter, out double rdNURBSParameter, out bool rbFound)
		{
			rdNURBSParameter = 0.0;
			rbFound = false;
			if (m_pCircle == null || m_dSweep == 0.0)
				return;
			IwExtent1d interval = m_pCircle.NaturalInterval;
			double dSweep = Math.Abs(m_dSweep);
			double dRaw = Math.Sign(m_dSweep) * (dPolarParameter - m_dStartAngle);
			double dTarget = Wrap(dRaw);
			if (dTarget > 360.0 - 1e-9)
				dTarget = 0.0;
			// On a full circle the start angle plus a turn is the end.
			if (dTarget < 1e-9 && dRaw > 180.0 && dSweep > 360.0 - 1e-6)
				dTarget = dSweep;
			if (dTarget > dSweep + 1e-9)
				return;
			rbFound = true;
			if (dTarget <= 1e-12)
			{
				rdNURBSParameter = interval.Min;
				return;
			}
			if (dTarget >= dSweep - 1e-12)
			{
				rdNURBSParameter = interval.Max;
				return;
			}
			// The angle grows with the parameter along the arc: bisect.
			double dLo = interval.Min;
			double dHi = interval.Max;
			for (int i = 0; i < 200 && dHi - dLo > 1e-15 * Math.Max(1.0, Math.Abs(dHi)); i++)
			{
				double dMid = 0.5 * (dLo + dHi);
				if (SweptTo(dMid) < dTarget)
					dLo = dMid;
				else
					dHi = dMid;
			}
			rdNURBSParameter = 0.5 * (dLo + dHi);
		}

		/// <summary>
		/// The angle swept from the start to the parameter, in 0..|sweep|.
		/// </summary>
		private double SweptTo(double dNURBSParameter)
		{
			IwExtent1d interval = m_pCircle.NaturalInterval;
			double dSweep = Math.Abs(m_dSweep);
			double dSwept = Wrap(Math.Sign(m_dSweep) * (AngleAt(dNURBSParameter) - m_dStartAngle));
			// Past the sweep (just below the start, or just past the end) and 0 at the end of a full
			// circle are read from the half of the parameter range the point lies in.
			bool bSecondHalf = dNURBSParameter > interval.Evaluate(0.5);
			if (dSwept > dSweep)
				return bSecondHalf ? dSweep : 0.0;
			if (dSwept < 1e-9 && bSecondHalf && dSweep > 360.0 - 1e-6)
				return dSweep;
			return dSwept;
		}

		/// <summary>
		/// The polar angle in degrees (-180..180) of the circle point at the parameter.
		/// </summary>
		private double AngleAt(double dNURBSParameter)
		{
			m_pCircle.EvaluatePoint(dNURBSParameter, out IwVector3d point);
			IwVector3d vLocal = point - m_vAxis.Origin;
			return IwMath.RadiansToDegrees(Math.Atan2(vLocal.Dot(m_vAxis.YAxis), vLocal.Dot(m_vAxis.XAxis)));
		}

		/// <summary>
		/// The angle moved by whole turns into [0, 360).
		/// </summary>
		private static double Wrap(double dAngle)
		{
			double dWrapped = dAngle - 360.0 * Math.Floor(dAngle / 360.0);
			return dWrapped >= 360.0 ? 0.0 : dWrapped;
		}
	}
}
