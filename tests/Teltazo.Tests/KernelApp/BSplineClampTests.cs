using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Xunit;

namespace Teltazo.Tests.KernelApp
{
	/// <summary>
	/// The curve-deform command's clamp/unclamp of a fitted periodic B-spline (domain [0,1]): the
	/// shape over the domain is kept, and a clamped end lies on its end control point.
	/// </summary>
	public class BSplineClampTests
	{
		static IwBSplineCurve PeriodicCurve()
		{
			IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
			for (int i = 0; i <= 16; i++)
			{
				double a = 2.0 * Math.PI * i / 16;
				points.Add(new IwVector3d(Math.Cos(a) * (2 + 0.3 * Math.Sin(3 * a)), Math.Sin(a) * 2, 0.2 * Math.Cos(2 * a)));
			}
			points[16] = points[0];
			IwBSplineCurve.CreateApproximatingCurvePeriodic(8, IwCurveParameterizationType.ChordLength, 3, 3, points, out IwBSplineCurve curve);
			Assert.NotNull(curve);
			return curve;
		}

		/// <summary>
		/// Points at 0, 0.1, ... 0.9 (the periodic curve's own evaluation at exactly 1 is not used).
		/// </summary>
		static IwVector3d[] Sample(IwCurve curve)
		{
			IwVector3d[] result = new IwVector3d[10];
			for (int i = 0; i < 10; i++)
				curve.EvaluatePoint(i / 10.0, out result[i]);
			return result;
		}

		static IwVector3d ControlPoint(IwBSplineCurve curve, int index)
		{
			IwVector3d point = IwVector3d.Zero;
			curve.GetControlPoint(IwControlPointFormType.EuclidianRational, index, ref point, out double _);
			return point;
		}

		static void AssertSame(IwVector3d[] expected, IwVector3d[] actual)
		{
			for (int i = 0; i < expected.Length; i++)
				Assert.True(expected[i].DistanceBetween(actual[i]) < 1e-9, $"sample {i} moved");
		}

		[Fact]
		public void ClampCurve_Both_KeepsShapeAndEndsOnEndControlPoints()
		{
			IwBSplineCurve curve = PeriodicCurve();
			IwVector3d[] before = Sample(curve);

			curve.ClampCurve(IwCurveEnd.Both);

			Assert.Equal(0.0, curve.NaturalInterval.Min, 12);
			Assert.Equal(1.0, curve.NaturalInterval.Max, 12);
			AssertSame(before, Sample(curve));
			curve.EvaluatePoint(1.0, out IwVector3d end);
			Assert.True(before[0].DistanceBetween(ControlPoint(curve, 0)) < 1e-9);
			Assert.True(end.DistanceBetween(ControlPoint(curve, curve.NumberControlPoints - 1)) < 1e-9);
			Assert.True(end.DistanceBetween(before[0]) < 1e-9, "the closed curve ends where it starts");
		}

		[Fact]
		public void UnClampCurve_OfClampedCurve_KeepsShapeAndLeavesEndControlPoints()
		{
			IwBSplineCurve curve = PeriodicCurve();
			curve.ClampCurve(IwCurveEnd.Both);
			IwVector3d[] before = Sample(curve);

			Assert.Equal(IwStatus.Success, curve.UnClampCurve(IwCurveEnd.Both));

			AssertSame(before, Sample(curve));
			Assert.True(before[0].DistanceBetween(ControlPoint(curve, 0)) > 1e-6);
		}
	}
}
