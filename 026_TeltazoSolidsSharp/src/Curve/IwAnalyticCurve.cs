using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// Base of the curves given by a formula in a local frame (IwLine, IwEllipse, IwCircle,
	/// IwParabola, IwHyperbola). The frame is m_vPosition; the curve runs over the analytic
	/// interval m_vAnalInterval, which is also its natural and STEP interval.
	/// </summary>
	[Serializable]
	public abstract class IwAnalyticCurve : IwCurve
	{
		protected IwAxis2Placement m_vPosition;

		protected IwPeriodicExtent1d m_vAnalInterval;

		/// <summary>
		/// The frame is set from the origin and the two axes; the interval is left empty for the
		/// subclass to fill.
		/// </summary>
		protected IwAnalyticCurve(int lDimension, IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis)
			: base(lDimension)
		{
			m_vPosition = new IwAxis2Placement(false);
			m_vPosition.SetCanonical(crOrigin, crXAxis, crYAxis);
			m_vAnalInterval = new IwPeriodicExtent1d(0.0, 0.0);
		}

		protected IwAnalyticCurve(IwAnalyticCurve crSource)
			: base(crSource)
		{
			m_vPosition = crSource.m_vPosition;
			m_vAnalInterval = crSource.m_vAnalInterval;
		}

		/// <summary>
		/// Copies the frame, interval and dimension into another analytic curve.
		/// </summary>
		public void CopyTo(IwAnalyticCurve result)
		{
			result.m_lDim = m_lDim;
			result.m_vPosition = m_vPosition;
			result.m_vAnalInterval = m_vAnalInterval;
		}

		/// <summary>
		/// The local frame of the curve. Setting it moves the curve without changing its shape.
		/// </summary>
		public IwAxis2Placement Position
		{
			get { return m_vPosition; }
			set
			{
				Notify(IwNotifyOperation.PreEditNotification, null, null);
				m_vPosition = value;
			}
		}

		public void SetPosition(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis)
		{
			Notify(IwNotifyOperation.PreEditNotification, null, null);
			m_vPosition.SetCanonical(crOrigin, crXAxis, crYAxis);
		}

		public IwPeriodicExtent1d AnalyticInterval
		{
			get { return m_vAnalInterval; }
		}

		public override IwExtent1d NaturalInterval
		{
			get { return new IwExtent1d(m_vAnalInterval.Min, m_vAnalInterval.Max); }
		}

		public override IwExtent1d STEPInterval
		{
			get { return NaturalInterval; }
		}

		public override bool IsAnalytic
		{
			get { return true; }
		}

		public override bool IsPeriodic()
		{
			return m_vAnalInterval.IsPeriodic && m_vAnalInterval.IsFullPeriod;
		}

		/// <summary>
		/// The analytic parameter is the STEP parameter, so a new STEP interval is a new analytic
		/// interval; the period settings are kept.
		/// </summary>
		public override void AdjustSTEPInterval(IwExtent1d crNewSTEPInterval)
		{
			Trim(ref crNewSTEPInterval);
		}

		/// <summary>
		/// Trims the analytic interval to the given one, keeping its period. A periodic interval
		/// whose new length is one period is marked as full.
		/// </summary>
		public override void Trim(ref IwExtent1d crTrimInterval)
		{
			Notify(IwNotifyOperation.PreEditNotification, null, null);
			m_vAnalInterval.SetMinMax(crTrimInterval.Min, crTrimInterval.Max);
			if (m_vAnalInterval.IsPeriodic)
			{
				m_vAnalInterval.IsFullPeriod = Math.Abs(m_vAnalInterval.GetLength() - m_vAnalInterval.Period) < 1E-12;
			}
		}

		/// <summary>
		/// Rigid move of the frame; a scale, where given, must be uniform and scales the origin.
		/// Subclasses with radii or lengths scale those as well.
		/// </summary>
		public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale)
		{
			Notify(IwNotifyOperation.PreEditNotification, null, null);
			double dScale = cpOptScale.HasValue ? cpOptScale.Value.x : 1.0;
			IwAxis2Placement scaled = new IwAxis2Placement(false);
			scaled.SetCanonical(m_vPosition.Origin * dScale, m_vPosition.XAxis, m_vPosition.YAxis);
			IwAxis2Placement moved = new IwAxis2Placement(false);
			scaled.TransformAxis2Placement(crRotateNMove, ref moved);
			m_vPosition = moved;
		}

		/// <summary>
		/// The point and its derivatives through the analytic evaluator: the STEP parameter is the
		/// analytic parameter.
		/// </summary>
		public override void EvaluateSTEP(double dSTEPParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
		{
			Evaluate(dSTEPParameter, lNumDerivatives, bFromLeft, aPointAndDerivatives);
		}

		public override void ConvertTo2D()
		{
			if (Dimension != 2)
			{
				Dimension = 2;
			}
		}

		public override void ConvertTo3D()
		{
			if (Dimension != 3)
			{
				Dimension = 3;
			}
		}
	}
}
