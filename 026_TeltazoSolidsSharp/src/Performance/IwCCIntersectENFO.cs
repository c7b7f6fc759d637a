/*
 * Gives a two-variable solver the residuals and Jacobian for intersecting two curves at parameters
 * crX[0] and crX[1]. Each Evaluate builds an orthonormal frame from the two tangents and returns
 * the components of P1 - P2 along its two in-plane axes. Both vanish where the points agree apart
 * from a component along the tangents' common normal. Init stores the curves on the per-thread
 * instance, and Terminate clears them.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Performance
{
	public class IwCCIntersectENFO : IwEvalNFunctionsObject
	{
		private IwCCIntersectENFO()
		{
		}

		public static IwCCIntersectENFO Instance
		{
			get
			{
				if (IwCCIntersectENFO.s_instance == null)
				{
					IwCCIntersectENFO.s_instance = new IwCCIntersectENFO();
				}
				return IwCCIntersectENFO.s_instance;
			}
		}

		public static void Init(IwCurve crCurve1, IwCurve crCurve2, double dSquaredTolerance, IwVector3d crProjectionPlaneX, IwVector3d crProjectionPlaneY)
		{
			// Requires orthonormal projection axes: a dot product under 1e-12 and unit squared
			// lengths.
			IwAssert.IsTrue(crProjectionPlaneY.Dot(crProjectionPlaneX) < 1E-12);
			IwAssert.IsTrue(IwMath.AreSame(crProjectionPlaneX.LengthSquared(), 1.0));
			IwAssert.IsTrue(IwMath.AreSame(crProjectionPlaneY.LengthSquared(), 1.0));
			IwCCIntersectENFO.Instance.m_curve1 = crCurve1;
			IwCCIntersectENFO.s_instance.m_curve2 = crCurve2;
			IwCCIntersectENFO.s_instance.m_squaredTolerance = dSquaredTolerance;
			IwCCIntersectENFO.s_instance.m_projectionX = crProjectionPlaneX;
			IwCCIntersectENFO.s_instance.m_projectionY = crProjectionPlaneY;
		}

		/// <summary>
		/// Expects Init to have created the instance on this thread first.
		/// </summary>
		public static void Terminate()
		{
			IwCCIntersectENFO.s_instance.m_curve1 = null;
			IwCCIntersectENFO.s_instance.m_curve2 = null;
		}

		/// <summary>
		/// Returns true, leaving rF unchanged, when the tangents are parallel (squared cross length
		/// at most 1e-24) or an axis degenerates; otherwise it fills rF and returns false. The axes
		/// it builds replace those given to Init.
		/// </summary>
		public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
		{
			double[] parameters = crX.DataArray;
			double[] values = rF.DataArray;
			rbFoundAnswer = false;
			this.m_curve1.Evaluate1st(parameters[0], true, out this.m_point1, out this.m_tangent1);
			this.m_curve2.Evaluate1st(parameters[1], true, out this.m_point2, out this.m_tangent2);
			IwVector3d normal = this.m_tangent1 * this.m_tangent2;
			double normalLengthSquared = normal.x * normal.x + normal.y * normal.y + normal.z * normal.z;
			if (normalLengthSquared > 1E-24)
			{
				normal /= Math.Sqrt(normalLengthSquared);
				// With y = n x T1 and x = y x n, x lies along T1 without its normal part, and y
				// lies in the tangent plane perpendicular to it.
				IwVector3d yAxis = normal * this.m_tangent1;
				IwVector3d xAxis = yAxis * normal;
				double xAxisLengthSquared = xAxis.x * xAxis.x + xAxis.y * xAxis.y + xAxis.z * xAxis.z;
				double yAxisLengthSquared = yAxis.x * yAxis.x + yAxis.y * yAxis.y + yAxis.z * yAxis.z;
				if (xAxisLengthSquared > 1E-24 && yAxisLengthSquared > 1E-24)
				{
					this.m_projectionX = xAxis / Math.Sqrt(xAxisLengthSquared);
					this.m_projectionY = yAxis / Math.Sqrt(yAxisLengthSquared);
				}
				else
				{
					return true;
				}
			}
			else
			{
				return true;
			}
			IwVector3d difference;
			difference.x = this.m_point1.x - this.m_point2.x;
			difference.y = this.m_point1.y - this.m_point2.y;
			difference.z = this.m_point1.z - this.m_point2.z;
			// The axes are held constant: the partial of (P1 - P2) · X by the first parameter is
			// T1 · X, and by the second it is -T2 · X.
			if (pOptJacobian != null)
			{
				pOptJacobian[0][0] = this.m_tangent1.x * this.m_projectionX.x + this.m_tangent1.y * this.m_projectionX.y + this.m_tangent1.z * this.m_projectionX.z;
				pOptJacobian[0][1] = -(this.m_tangent2.x * this.m_projectionX.x + this.m_tangent2.y * this.m_projectionX.y + this.m_tangent2.z * this.m_projectionX.z);
				pOptJacobian[1][0] = this.m_tangent1.x * this.m_projectionY.x + this.m_tangent1.y * this.m_projectionY.y + this.m_tangent1.z * this.m_projectionY.z;
				pOptJacobian[1][1] = -(this.m_tangent2.x * this.m_projectionY.x + this.m_tangent2.y * this.m_projectionY.y + this.m_tangent2.z * this.m_projectionY.z);
			}
			values[0] = difference.x * this.m_projectionX.x + difference.y * this.m_projectionX.y + difference.z * this.m_projectionX.z;
			values[1] = difference.x * this.m_projectionY.x + difference.y * this.m_projectionY.y + difference.z * this.m_projectionY.z;
			return false;
		}

		[ThreadStatic]
		private static IwCCIntersectENFO s_instance;

		private IwCurve m_curve1;

		private IwCurve m_curve2;

		private double m_squaredTolerance;

		private IwVector3d m_projectionX;

		private IwVector3d m_projectionY;

		private IwVector3d m_point1;

		private IwVector3d m_point2;

		private IwVector3d m_tangent1;

		private IwVector3d m_tangent2;
	}
}
