/*
 * Checks the kernel's vector, placement, matrix, extent and polynomial types against hand-worked
 * values. Each test builds small inputs, calls the math directly and compares results through Near
 * or xUnit's precision overloads, and no test shares state with another.
 */
using Teltazo.SolidsSharp.Core;
using Xunit;

namespace Teltazo.Tests.Kernel
{
	/// <summary>
	/// Rules of the kernel's math types that the geometry rests on.
	/// </summary>
	public class KernelMathTests
	{
		/// <summary>
		/// Compares points by Euclidean distance with an absolute 1e-9 tolerance, so doubles never
		/// need to match exactly, and the failure message prints both vectors.
		/// </summary>
		private static void Near(IwVector3d expected, IwVector3d actual)
		{
			Assert.True(expected.DistanceBetween(actual) < 1e-9, expected + " != " + actual);
		}

		[Fact]
		public void Axis2Placement_MapsToWorldAndBack_AndComposesInApplicationOrder()
		{
			// With origin (1,2,3), x axis (0,1,0) and y axis (-1,0,0), z is x cross y, which is
			// (0,0,1). The local point then maps to (1,2,3) + 0.5·x − 2·y + 4·z = (3,2.5,7).
			var frame = new IwAxis2Placement(new IwVector3d(1, 2, 3), new IwVector3d(0, 1, 0), new IwVector3d(-1, 0, 0));
			Near(new IwVector3d(0, 0, 1), frame.ZAxis);
			var local = new IwVector3d(0.5, -2, 4);
			var world = frame.TransformPoint(local);
			Near(new IwVector3d(3, 2.5, 7), world);
			Near(local, frame.InvertPoint3d(world));
			Near(local, frame.Invert().TransformPoint(world));

			// a.TransformAxis2Placement(b) applies a, then b: move by -pivot, scale 2, move back.
			var pivot = new IwVector3d(1, 0, 0);
			var scaleOnly = new IwAxis2Placement(IwVector3d.Zero) { Scale = new IwVector3d(2, 2, 2) };
			// Traced on (2,0,0): subtracting the pivot gives (1,0,0), scaling by 2 gives (2,0,0),
			// and adding the pivot back gives (3,0,0).
			var aboutPivot = new IwAxis2Placement(-pivot).TransformAxis2PlacementWithScale(scaleOnly).TransformAxis2Placement(new IwAxis2Placement(pivot));
			Near(new IwVector3d(3, 0, 0), aboutPivot.GetIwMatrixWithScale().TransformPoint(new IwVector3d(2, 0, 0)));
		}

		[Fact]
		public void Matrix_OfScaledPlacement_InvertsAndReadsBack()
		{
			var placement = new IwAxis2Placement(new IwVector3d(5, 0, -1), new IwVector3d(1, 1, 0), new IwVector3d(0, 0, 1)) { Scale = new IwVector3d(3, 3, 3) };
			IwMatrix matrix = placement.GetIwMatrixWithScale();
			var p = new IwVector3d(1, 2, 3);
			// The matrix applies the uniform scale 3 before the rigid placement, so on p it
			// matches the placement applied to 3p, which is (3,6,9).
			Near(placement.TransformPoint(new IwVector3d(3, 6, 9)), matrix.TransformPoint(p));

			var inverse = new IwMatrix(matrix);
			Assert.True(inverse.Invert());
			Near(p, inverse.TransformPoint(matrix.TransformPoint(p)));

			IwAxis2Placement readBack = default;
			matrix.GetPlacementWithScale(ref readBack);
			Assert.True(readBack.Equals(placement));
			// Rows (1,2,3) and (2,4,6) are parallel, so the matrix is singular and Invert returns
			// false rather than throwing.
			Assert.False(new IwMatrix(new IwVector3d(1, 2, 3), new IwVector3d(2, 4, 6), new IwVector3d(0, 0, 1)).Invert());
		}

		[Fact]
		public void Extents_IntersectUnionAndContainment()
		{
			var a = new IwExtent1d(0, 10);
			var b = new IwExtent1d(5, 20);
			var overlap = new IwExtent1d();
			a.Intersect(b, ref overlap);
			Assert.Equal(5, overlap.Min);
			Assert.Equal(10, overlap.Max);
			var union = new IwExtent1d();
			a.Union(b, ref union);
			Assert.True(a.IsContainedBy(union) && b.IsContainedBy(union));
			Assert.False(a.AreDisjoint(new IwExtent1d(10, 11)));
			// The boundary tolerance lies between 1e-13 and 1e-6: the first offset still counts as
			// the end 10, the second does not.
			Assert.True(a.IsValueOnBoundary(10 + 1e-13) && !a.IsValueOnBoundary(10 + 1e-6));
			a.Inversion(2.5, out double t);
			Assert.Equal(2.5, a.Evaluate(t));

			var box = new IwExtent2d();
			box.Init();
			box.AddPoint2d(new IwVector2d(0, 0));
			box.AddPoint2d(new IwVector2d(4, 2));
			Assert.True(box.ContainsPoint2d(new IwVector2d(4, 1)) && !box.ContainsPoint2d(new IwVector2d(4.1, 1)));
			Assert.True(box.ContainsPoint2d(new IwVector2d(4.1, 1), 0.2));
			bool overlaps;
			var range = new IwExtent1d();
			// The line from (-2,1) along +x enters the box [0,4]×[0,2] at parameter 2 and leaves
			// it at 6.
			box.TrimLine2d(new IwVector2d(-2, 1), new IwVector2d(1, 0), out overlaps, ref range);
			Assert.True(overlaps);
			Assert.Equal(2, range.Min, 12);
			Assert.Equal(6, range.Max, 12);
			var clipped = new IwExtent2d();
			box.Intersect(new IwExtent2d(new IwVector2d(3, -1), new IwVector2d(9, 1)), ref clipped);
			Assert.True(clipped.IsContainedBy(box));
			// Clipping [3,9]×[-1,1] to [0,4]×[0,2] leaves [3,4]×[0,1], whose diagonal has an x
			// length of 1.
			Assert.Equal(1.0, clipped.DiagonalVector.x, 12);
		}

		[Fact]
		public void QuadraticRoots_AreAscending_AndDegenerateCasesCountRight()
		{
			var roots = new double[2];
			// Coefficients run from the constant term up, so this is -6 − x + x² = (x+2)(x−3), and
			// the roots come back ascending as -2 then 3.
			IwPolynomial.SolveQuadricEqn(new double[] { -6, -1, 1 }, 1e-12, out int count, roots);
			Assert.Equal(2, count);
			Assert.Equal(-2, roots[0], 12);
			Assert.Equal(3, roots[1], 12);
			IwPolynomial.SolveQuadricEqn(new double[] { 1, 0, 1 }, 1e-12, out count, roots);
			Assert.Equal(0, count);
			// A zero leading coefficient drops the equation to the linear 4 + 2x, which has the
			// single root -2.
			IwPolynomial.SolveQuadricEqn(new double[] { 4, 2, 0 }, 1e-12, out count, roots);
			Assert.Equal(1, count);
			Assert.Equal(-2, roots[0], 12);
		}
	}
}
