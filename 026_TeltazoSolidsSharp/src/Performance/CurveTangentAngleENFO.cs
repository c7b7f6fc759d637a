/*
 * Gives a two-variable solver two residuals and their optional 2x2 Jacobian, both vanishing where
 * two curves meet at a target angle. F0 = T1 · T2 - cos(angle), with T1 and T2 the unit tangents
 * at parameters crX[0] and crX[1], and F1 is the squared distance between the two curve points.
 */
using System;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
	internal sealed class CurveTangentAngleENFO : IwEvalNFunctionsObject
	{
		private CurveTangentAngleENFO()
		{
		}

		public static CurveTangentAngleENFO Instance
		{
			get
			{
				if (CurveTangentAngleENFO.s_instance == null)
				{
					CurveTangentAngleENFO.s_instance = new CurveTangentAngleENFO();
				}
				return CurveTangentAngleENFO.s_instance;
			}
		}

		/// <summary>
		/// Returns true without writing rF when either tangent's squared length is below 1e-12, and
		/// false after filling rF.
		/// </summary>
		public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
		{
			IwAssert.IsTrue(crX.Size == 2);
			IwAssert.IsTrue(rF.Size == 2);
			if (pOptJacobian != null)
			{
				IwAssert.IsTrue(pOptJacobian.NumberRows == 2);
				IwAssert.IsTrue(pOptJacobian.NumberColumns == 2);
			}
			rbFoundAnswer = false;
			this.m_curve1.Evaluate(crX[0], 2, true, this.m_derivatives1);
			if (this.m_derivatives1[1].LengthSquared() < 1E-12)
			{
				return true;
			}
			this.m_curve2.Evaluate(crX[1], 2, true, this.m_derivatives2);
			if (this.m_derivatives2[1].LengthSquared() < 1E-12)
			{
				return true;
			}
			IwVector3d unitTangent1 = this.m_derivatives1[1];
			unitTangent1.Unitize();
			IwVector3d unitTangent2 = this.m_derivatives2[1];
			unitTangent2.Unitize();
			IwVector3d unitTangentDerivative1 = this.m_derivatives1[1].UnitizedDerivative(this.m_derivatives1[2]);
			IwVector3d unitTangentDerivative2 = this.m_derivatives2[1].UnitizedDerivative(this.m_derivatives2[2]);
			IwVector3d difference = this.m_derivatives1[0] - this.m_derivatives2[0];
			// Row 0 differentiates the tangent dot product through the unitized tangent
			// derivatives. Row 1 differentiates |P1 - P2|^2, giving 2 C1' · d for the first
			// parameter and -2 C2' · d for the second.
			if (pOptJacobian != null)
			{
				pOptJacobian[0, 0] = unitTangentDerivative1.Dot(unitTangent2);
				pOptJacobian[0, 1] = unitTangent1.Dot(unitTangentDerivative2);
				pOptJacobian[1, 0] = 2.0 * this.m_derivatives1[1].Dot(difference);
				pOptJacobian[1, 1] = -2.0 * this.m_derivatives2[1].Dot(difference);
			}
			rF[0] = unitTangent1.Dot(unitTangent2) - this.m_cosineAngle;
			rF[1] = difference.Dot(difference);
			return false;
		}

		[ThreadStatic]
		public static CurveTangentAngleENFO s_instance;

		private IwCurve m_curve1;

		private IwCurve m_curve2;

		private double m_tolerance;

		private double m_cosineAngle;

		private IwVector3d[] m_derivatives1 = new IwVector3d[4];

		private IwVector3d[] m_derivatives2 = new IwVector3d[4];
	}
}
