using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Xunit;

namespace Teltazo.Tests.Kernel
{
	/// <summary>
	/// Periodic intervals, the Bezier-to-power conversion of NURBS spans, and the dense and sparse
	/// solvers the fitting code calls.
	/// </summary>
	public class PeriodicAndSolverMathTests
	{
		[Fact]
		public void PeriodicExtent_WrapsAcrossThePeriod()
		{
			// 300 to 60 on a 360 period holds 330 and 30 but not 180.
			var arc = new IwPeriodicExtent1d(300, 60, 360);
			Assert.Equal(120, arc.GetLength(), 12);
			Assert.True(arc.ContainsValue(330));
			Assert.True(arc.ContainsValue(30 + 720));
			Assert.False(arc.ContainsValue(180));
			Assert.Equal(60, arc.ClampValue(170));
			Assert.Equal(300, arc.ClampValue(200));
			Assert.Equal(-5, arc.FindClosest(10, 355), 12);
			Assert.True(new IwPeriodicExtent1d(0, 360, 360).ContainsFullPeriod());
		}

		[Fact]
		public void PeriodicExtent_IntersectionFindsBothPiecesOnTheCircle()
		{
			var arc = new IwPeriodicExtent1d(300, 60, 360);
			var first = new IwPeriodicExtent1d(360.0);
			var second = new IwPeriodicExtent1d(360.0);

			arc.Intersect(new IwPeriodicExtent1d(30, 320, 360), ref first, ref second, out var type);
			Assert.Equal(IwPeriodicExtentIntersectionType.IntersectsOnTwoRegions, type);
			Assert.Equal(300, first.Min, 12);
			Assert.Equal(320, first.Max, 12);
			Assert.Equal(30, second.Min - 360, 12);
			Assert.Equal(60, second.Max - 360, 12);

			// Meeting only at an end is a point, and touching.
			var touching = new IwPeriodicExtent1d(60, 100, 360);
			arc.Intersect(touching, ref first, ref second, out type);
			Assert.Equal(IwPeriodicExtentIntersectionType.SinglePointIntersection, type);
			Assert.True(arc.AreTouching(touching, 1e-9));
			Assert.True(arc.AreDisjoint(new IwPeriodicExtent1d(61, 100, 360)));
		}

		[Fact]
		public void BernsteinMatrix_TurnsBezierPointsIntoPowerCoefficients()
		{
			// B(t) = (1-t)^2 P0 + 2t(1-t) P1 + t^2 P2 with P = 0, 2, 0 is 4t - 4t^2.
			IwMatrix.ComputeBernsteinMatrix(2, out double[][] bernstein);
			var points = new[] { new[] { new IwVector4d(0, 0, 0, 1) }, new[] { new IwVector4d(2, 0, 0, 1) }, new[] { new IwVector4d(0, 0, 0, 1) } };
			IwVector4d[][] power = IwMatrix.MatrixMultiplyTranspose(bernstein, points);
			Assert.Equal(0, power[0][0].x, 12);
			Assert.Equal(4, power[1][0].x, 12);
			Assert.Equal(-4, power[2][0].x, 12);
			// The weights sum to one at every t, so only the constant term is left.
			Assert.Equal(1, power[0][0].w, 12);
			Assert.Equal(0, power[1][0].w, 12);
			Assert.Equal(6, IwMatrix.GetPascalsTrianglePositive(4)[4][2]);
		}

		[Fact]
		public void LUFactor_SolvesWithPivoting()
		{
			// The zero in the corner forces a row swap.
			double[][] m = { new double[] { 0, 2, 1 }, new double[] { 1, 1, 0 }, new double[] { 2, 0, 3 } };
			var x = new[] { new IwVector3d(1, 0, 0), new IwVector3d(2, 1, 0), new IwVector3d(-1, 0, 1) };
			var b = new IwVector3d[3];
			for (int i = 0; i < 3; i++)
				b[i] = m[i][0] * x[0] + m[i][1] * x[1] + m[i][2] * x[2];
			IwNurbsMatrix.MatrixLU_factor(ref m, out int[] pivots, out double sign);
			IwNurbsMatrix.MatrixLU_solve(ref m, ref pivots, ref b);
			for (int i = 0; i < 3; i++)
				Assert.True(b[i].DistanceBetween(x[i]) < 1e-12);
		}

		[Fact]
		public void SparseMatrix_FromNestedMatrix_SolvesEachCoordinate()
		{
			var k = new IwNestedMatrix(3, 3, 2, 2);
			double[,] values = { { 4, 1, 0 }, { 1, 3, 1 }, { 0, 1, 2 } };
			for (int i = 0; i < 3; i++)
				for (int j = 0; j < 3; j++)
					k[i, j] = values[i, j];
			var bx = new IwTArray<double> { 5, 5, 3 };
			var by = new IwTArray<double> { 4, 1, 0 };
			var bz = new IwTArray<double> { 0, 0, 0 };
			var x = new IwTArray<double>();
			var y = new IwTArray<double>();
			var z = new IwTArray<double>();
			Assert.True(new IwSparseMatrix(k, 3, 3).SolveBiCGStab(bx, by, bz, x, y, z));
			for (int i = 0; i < 3; i++)
			{
				Assert.Equal(1, x[i], 9);
				Assert.Equal(0, z[i], 9);
			}
			Assert.Equal(1, y[0], 9);
		}

		[Fact]
		public void InterpolatingCurve_ThroughPointsOfAPlane_StaysInTheirPlaneAndOnTheirArc()
		{
			// The variational fit behind the interpolation weighs its point constraints ten orders
			// above its bending terms; ten points of a quarter circle in the plane x = 2.
			var points = new IwTArray<IwVector3d>();
			for (int i = 0; i < 10; i++)
			{
				double a = System.Math.PI / 2 * i / 9.0;
				points.Add(new IwVector3d(2, 0.5 * System.Math.Sin(a), 0.5 * System.Math.Cos(a)));
			}
			IwBSplineCurve.InterpolatePoints(points, null, 3, null, null, false, IwCurveParameterizationType.ChordLength, out IwBSplineCurve curve);
			for (int k = 0; k <= 16; k++)
			{
				curve.EvaluatePoint(curve.NaturalInterval.Evaluate(k / 16.0), out IwVector3d p);
				Assert.Equal(2, p.x, 9);
				Assert.Equal(0.5, System.Math.Sqrt(p.y * p.y + p.z * p.z), 0.001);
			}
		}

		[Fact]
		public void UnitsAndAxisSnapping()
		{
			Assert.Equal(25.4, IwMath.ConversionScale(IwUnits.Inches, IwUnits.Millimeters), 9);
			// 0.05 of 1 is under sin(5 degrees), so that coordinate snaps to 0 and the length is kept.
			var snapped = new IwVector3d(0.05, 0, 1).SnapToOrthogonalPlanes(5.0);
			Assert.Equal(0, snapped.x);
			Assert.Equal(new IwVector3d(0.05, 0, 1).Length(), snapped.Length(), 12);
			Assert.Equal(0.1, new IwVector3d(0.1, 0, 1).SnapToOrthogonalPlanes(5.0).x);
		}
	}
}
