using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Xunit;

namespace Teltazo.Tests.Kernel
{
	/// <summary>
	/// An exact circle (IwBSCircle) through the kernel's own curve code: NURBS evaluation, the
	/// global curve/curve intersection and the global closest-point solve.
	/// </summary>
	public class CircleCurveSolveTests
	{
		[Fact]
		public void BSCircle_EvaluatesOnItsRadius_CrossesALineTwice_AndFindsItsClosestPoint()
		{
			var center = new IwVector3d(1, 2, 0);
			var circle = new IwBSCircle(center, new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0), new IwExtent1d(0, 360), 2.0);
			IwExtent1d domain = circle.NaturalInterval;

			// Any point lies at the radius, the tangent is normal to the radius, the curvature is 1/r.
			var d = new IwVector3d[3];
			circle.Evaluate(domain.Evaluate(0.37), 2, false, d);
			Assert.Equal(2.0, (d[0] - center).Length(), 9);
			Assert.Equal(0.0, (d[0] - center).Dot(d[1]) / d[1].Length(), 9);
			Assert.Equal(0.5, IwVector3d.Cross(d[1], d[2]).Length() / Math.Pow(d[1].Length(), 3), 9);

			// The line y = 2.5 from x = -5 to 5 meets it at x = 1 -+ sqrt(3.75); its parameter is x + 5.
			var line = new IwLine(3, new IwVector3d(-5, 2.5, 0), new IwVector3d(5, 2.5, 0));
			var crossings = new IwSolutionArray();
			circle.GlobalCurveIntersect(domain, line, line.NaturalInterval, 1e-6, crossings);
			Assert.Equal(2, crossings.Size);
			double[] expected = { 6 + Math.Sqrt(3.75), 6 - Math.Sqrt(3.75) };
			for (int i = 0; i < 2; i++)
			{
				var p = new IwVector3d[1];
				circle.Evaluate(crossings[i].m_vStart[0], 0, false, p);
				Assert.Equal(2.5, p[0].y, 6);
				Assert.Equal(p[0].x + 5, crossings[i].m_vStart[1], 6);
				Assert.Equal(expected[i], crossings[i].m_vStart[1], 6);
			}

			// The closest point to (1, 7) is the top of the circle, 3 away.
			var closest = new IwSolutionArray();
			circle.GlobalPointSolve(domain, IwSolverOperationType.Minimize, new IwVector3d(1, 7, 0), 1e-6, null, null, IwSolutionRequestedType.Single, closest);
			Assert.Equal(1, closest.Size);
			Assert.Equal(3.0, closest[0].m_vStart.m_dSolutionValue, 6);
			var top = new IwVector3d[1];
			circle.Evaluate(closest[0].m_vStart[0], 0, false, top);
			Assert.True(top[0].DistanceBetween(new IwVector3d(1, 4, 0)) < 1e-6);
		}

		[Fact]
		public void WeightedAverage_OfAPlainCurveWithAllOfACircle_IsThatCircle()
		{
			// A quarter circle of radius 1 and a non-rational curve on its knots and control points;
			// a weight of 0 takes everything from the circle, weights included.
			var frame = new IwAxis2Placement(new IwVector3d(0, 0, 0), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
			IwBSplineCurve.CreateCircleSegment(3, frame, 1.0, 0.0, 90.0, IwNurbCircleParam.Quadric, out IwBSplineCurve circle);
			var points = new IwTArray<IwVector3d>();
			var mults = new IwTArray<int>();
			var knots = new IwTArray<double>();
			circle.GetCanonical(out int dim, out int degree, points, out IwBSplineCurveForm form, mults, knots, out IwKnotType knotType, new IwTArray<double>());
			IwBSplineCurve.CreateCanonical(dim, degree, points, form, mults, knots, knotType, null, null, out IwBSplineCurve plain);

			plain.CreateByWeightedAverage(circle, 0.0, out IwBSplineCurve average);
			for (int k = 0; k <= 8; k++)
			{
				average.EvaluatePoint(average.NaturalInterval.Evaluate(k / 8.0), out IwVector3d p);
				Assert.Equal(1.0, p.Length(), 9);
			}
		}
	}
}
