/*
 * The kernel's sparse solvers are checked two ways: by running their check programs with console
 * output captured and parsing the printed numbers, and by calling cs_qrsol directly on matrices
 * built from triplets. PrintedNumbers swaps Console.Out and the current culture for the whole
 * process, so this class runs in a collection that never overlaps with others.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Teltazo.SolidsSharp.Core;
using Xunit;

namespace Teltazo.Tests.Solvers
{
	/// <summary>
	/// Console.Out and CultureInfo.CurrentCulture are process-wide, so parallel tests could
	/// interleave their output or change the number format.
	/// </summary>
	[CollectionDefinition(nameof(SparseSolverTests), DisableParallelization = true)]
	public class SparseSolverTestsCollection
	{
	}

	/// <summary>
	/// The kernel's two sparse solvers, through the check programs the kernel ships with them
	/// (Core/SparseSolverTest and Core/SparseLinearSolverTest print their answers).
	/// </summary>
	[Collection(nameof(SparseSolverTests))]
	public class SparseSolverTests
	{
		/// <summary>
		/// Runs a check program and returns the numbers it printed.
		/// </summary>
		private static double[] PrintedNumbers(Action program, string pattern)
		{
			// The previous writer and culture are saved so the finally block can restore them even
			// when the program throws.
			TextWriter oldOut = Console.Out;
			CultureInfo oldCulture = CultureInfo.CurrentCulture;
			StringWriter output = new StringWriter();
			try
			{
				// The invariant culture prints decimals with '.', which the regex patterns and the
				// parse rely on.
				CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
				Console.SetOut(output);
				program();
			}
			finally
			{
				Console.SetOut(oldOut);
				CultureInfo.CurrentCulture = oldCulture;
			}
			return Regex.Matches(output.ToString(), pattern)
				.Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
		}

		[Fact]
		public void SparseSolverTest_QrSolvesTheFiveByFiveSystem()
		{
			// Each number followed by a comma or by the end of the text counts as one entry of x.
			double[] x = PrintedNumbers(SparseSolverTest.Test, @"(-?[0-9.]+(?:E[-+]?[0-9]+)?)(?:,|\s*$)");
			Assert.Equal(5, x.Length);
			for (int i = 0; i < 5; i++)
			{
				Assert.Equal(i + 1.0, x[i], 10);
			}
		}

		[Fact]
		public void SparseLinearSolverTest_BiConjugateGradientSolvesTheFourByFourSystem()
		{
			// Only numbers printed after an index in brackets and "= " are taken.
			double[] x = PrintedNumbers(SparseLinearSolverTest.Test, @"\[\d\] = (-?[0-9.]+(?:E[-+]?[0-9]+)?)");
			double[] expected = { 0.097276, -0.155642, 0.202335, -0.813230 };
			Assert.Equal(4, x.Length);
			for (int i = 0; i < 4; i++)
			{
				Assert.Equal(expected[i], x[i], 6);
			}
		}

		private static IwSparseSolver Compressed(int rows, int columns, params (int row, int column, double value)[] entries)
		{
			IwSparseSolver triplet = new IwSparseSolver(rows, columns, entries.Length, true, true);
			foreach (var (row, column, value) in entries)
			{
				triplet.PushElement(row, column, value);
			}
			// cs_qrsol works on the column-compressed form; a matrix left in triplet form is
			// refused.
			return triplet.CreateColumnCompressedMatrix();
		}

		[Fact]
		public void QrSolve_GivesLeastSquaresWhenTall_MinimumNormWhenWide_AndRefusesRankDeficiency()
		{
			// y = a + b t through (0, 1), (1, 3), (2, 5.2): a = 29/30, b = 2.1.
			IwSparseSolver tall = Compressed(3, 2, (0, 0, 1), (1, 0, 1), (2, 0, 1), (1, 1, 1), (2, 1, 2));
			double[] b = { 1, 3, 5.2 };
			// The normal equations are 3a + 3b = 9.2 and 3a + 5b = 13.4, so b = 2.1 and a = 2.9/3
			// = 29/30. The solution overwrites the first entries of the right-hand side, and the
			// call returns 1.
			Assert.Equal(1, IwSparseSolver.cs_qrsol(3, tall, b));
			Assert.Equal(29.0 / 30.0, b[0], 12);
			Assert.Equal(2.1, b[1], 12);

			// x1 + x2 = 2 has the shortest solution (1, 1).
			IwSparseSolver wide = Compressed(1, 2, (0, 0, 1), (0, 1, 1));
			// The right-hand side is sized to the column count, because the two-entry solution is
			// written back into it.
			double[] bw = { 2, 0 };
			Assert.Equal(1, IwSparseSolver.cs_qrsol(3, wide, bw));
			Assert.Equal(1.0, bw[0], 12);
			Assert.Equal(1.0, bw[1], 12);

			IwSparseSolver singular = Compressed(2, 2, (0, 0, 1), (1, 0, 1));
			// Both entries lie in column 0, so the matrix has rank 1 and the solve returns 0.
			Assert.Equal(0, IwSparseSolver.cs_qrsol(0, singular, new double[2]));
			// A triplet matrix is not solved.
			Assert.Equal(0, IwSparseSolver.cs_qrsol(0, new IwSparseSolver(2, 2, 2, true, true), new double[2]));
		}
	}
}
