/*
 * These tests check the local N-dimensional and one-dimensional solvers, and the global solver's
 * sorted bookkeeping of solutions, against small functions whose answers are known exactly. Two
 * evaluator objects supply function values and derivatives, Box builds square search domains for
 * them, and Range and Value build the solution records fed to AddSortedSolution. Each solver
 * instance is reused across cases: Init, SetBoundaryHandler and SetSolverAlgorithm change it
 * between SolveIt calls. A fresh solutions array must be passed through SetSolutions before each
 * sequence.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Xunit;

namespace Teltazo.Tests.Solvers
{
	/// <summary>
	/// The local (Newton, Brent) solvers and the solution bookkeeping of the global solver.
	/// </summary>
	public class SolverTests
	{
		/// <summary>
		/// The unit circle meets the line y = x: F = (x² + y² - 1, x - y).
		/// </summary>
		private sealed class CircleLineENFO : IwEvalNFunctionsObject
		{
			/// <summary>
			/// The roots satisfy x = y and 2x² = 1, so they are (±√0.5, ±√0.5); only (√0.707,
			/// √0.707) lies in a nonnegative box. The Jacobian is filled only when a matrix is
			/// passed in, and no answer is ever reported early.
			/// </summary>
			public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
			{
				double x = crX[0], y = crX[1];
				rF[0] = x * x + y * y - 1.0;
				rF[1] = x - y;
				if (pOptJacobian != null)
				{
					// Row 0 is the gradient of x² + y² - 1, which is (2x, 2y); row 1 is the
					// gradient of x - y, which is (1, -1).
					pOptJacobian[0][0] = 2 * x;
					pOptJacobian[0][1] = 2 * y;
					pOptJacobian[1][0] = 1;
					pOptJacobian[1][1] = -1;
				}
				rbFoundAnswer = false;
				return false;
			}
		}

		/// <summary>
		/// f(t) = t² - 2.
		/// </summary>
		private sealed class SquareMinusTwoEFO : IwEvalFunctionObject
		{
			/// <summary>
			/// The derivative 2t feeds Newton's step.
			/// </summary>
			public override IwStatus Evaluate(double dT, out double rdFOfT, out double rdFPrimeOfT, out bool rbFoundAnswer)
			{
				rdFOfT = dT * dT - 2.0;
				rdFPrimeOfT = 2.0 * dT;
				rbFoundAnswer = false;
				return IwStatus.Success;
			}
		}

		/// <summary>
		/// Both coordinates get the same interval [min, max].
		/// </summary>
		private static IwExtentNd Box(double min, double max)
		{
			IwExtentNd domain = new IwExtentNd(2);
			domain[0] = new IwExtent1d(min, max);
			domain[1] = new IwExtent1d(min, max);
			return domain;
		}

		[Fact]
		public void LocalSolveNd_ConvergesToTheRoot_AndStopsOutOfBoundsWhenTheRootLiesOutside()
		{
			IwTArray<double> guess = new IwTArray<double>(2, 2);
			guess[0] = 1.0;
			guess[1] = 0.2;
			IwTArray<double> answer = new IwTArray<double>(2);
			IwLocalSolveNd solver = new IwLocalSolveNd(new CircleLineENFO(), Box(0, 2), new IwTArray<bool>(2, 2));
			solver.SolveIt(guess, 1e-9, out bool found, answer);
			Assert.True(found);
			Assert.Equal(Math.Sqrt(0.5), answer[0], 10);
			Assert.Equal(Math.Sqrt(0.5), answer[1], 10);

			guess[0] = 0.4;
			guess[1] = 0.4;
			// The root at about 0.7071 lies outside [0, 0.5]², so the solve must fail with
			// OutOfBounds, and the answer is left at the corner (0.5, 0.5).
			solver.Init(new CircleLineENFO(), Box(0, 0.5), new IwTArray<bool>(2, 2));
			solver.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 2);
			solver.SolveIt(guess, 1e-9, out found, answer);
			Assert.False(found);
			Assert.Equal(IwTerminationReasonType.OutOfBounds, solver.m_eTerminationReason);
			Assert.Equal(0.5, answer[0]);
			Assert.Equal(0.5, answer[1]);
		}

		[Fact]
		public void LocalSolve1d_FindsARootByNewton_AndAnExtremumByBrent()
		{
			IwLocalSolve1d solver = new IwLocalSolve1d(new SquareMinusTwoEFO(), new IwExtent1d(0, 3), false);
			// Newton from 2.5 steps to 2.5 - 4.25/5 = 1.65 and then converges to √2 ≈ 1.41421356.
			Assert.Equal(IwStatus.Success, solver.SolveIt(2.5, 1e-12, out bool found, out double root));
			Assert.True(found);
			Assert.Equal(Math.Sqrt(2.0), root, 10);

			// t² - 2 is smallest at t = 0.5 within [0.5, 3], and largest at 3.
			solver = new IwLocalSolve1d(new SquareMinusTwoEFO(), new IwExtent1d(0.5, 3), false);
			solver.SetSolverAlgorithm(IwLocalSolverAlgorithmType.BrentMinimize);
			solver.SolveIt(2.0, 1e-10, out found, out double minimum);
			Assert.True(found);
			// t² - 2 is increasing on [0.5, 3], so the minimum sits at the lower end.
			Assert.Equal(0.5, minimum, 6);
			solver.SetSolverAlgorithm(IwLocalSolverAlgorithmType.BrentMaximize);
			solver.SolveIt(2.0, 1e-10, out found, out double maximum);
			Assert.Equal(3.0, maximum, 6);
			// m_vCurr holds the last evaluated point, so its function value is f(3) = 9 - 2 = 7.
			Assert.Equal(7.0, solver.m_vCurr.m_dFOfT, 5);
		}

		private static IwSolution Range(double start, double end)
		{
			IwSolution solution = new IwSolution();
			solution.m_eSolutionType = IwSolutionType.RangeOfValues;
			solution.m_lNumVariables = 1;
			solution.m_vStart[0] = start;
			solution.m_vEnd[0] = end;
			return solution;
		}

		private static IwSolution Value(double parameter, double value)
		{
			IwSolution solution = new IwSolution();
			solution.m_eSolutionType = IwSolutionType.SingleValue;
			solution.m_lNumVariables = 1;
			solution.m_vStart[0] = parameter;
			// The parameter goes in m_vStart[0] and the function value in m_dSolutionValue, which
			// is what BySolutionValue sorts on.
			solution.m_vStart.m_dSolutionValue = value;
			return solution;
		}

		[Fact]
		public void AddSortedSolution_GluesTouchingRanges_AndKeepsOnlyNearBestMinima()
		{
			IwSolutionArray solutions = new IwSolutionArray();
			IwGlobalSolverRef solver = new IwGlobalSolverRef();
			solver.SetSolverOperation(IwSolverOperationType.Intersect);
			solver.SetSolutions(solutions);
			solver.AddSortedSolution(Range(1, 2), IwSortKeyType.ByFirstParameter);
			solver.AddSortedSolution(Value(5, 0), IwSortKeyType.ByFirstParameter);
			solver.AddSortedSolution(Range(0, 1), IwSortKeyType.ByFirstParameter);
			solver.AddSortedSolution(Value(1.5, 0), IwSortKeyType.ByFirstParameter);
			// [0, 1] touches [1, 2] at 1 and is glued into [0, 2]. The value at 1.5 falls inside
			// that range and adds nothing, which leaves [0, 2] and 5.
			Assert.Equal(2, solutions.Size);
			Assert.Equal(IwSolutionType.RangeOfValues, solutions[0].m_eSolutionType);
			Assert.Equal(0.0, solutions[0].m_vStart[0]);
			Assert.Equal(2.0, solutions[0].m_vEnd[0]);
			Assert.Equal(5.0, solutions[1].m_vStart[0]);

			solutions = new IwSolutionArray();
			solver.SetSolverOperation(IwSolverOperationType.Minimize);
			solver.Set3DTolerance(0.001);
			// Resetting the best answer keeps the first sequence's state out of this one.
			solver.SetBestAnswerSoFarSq(double.MaxValue);
			solver.SetSolutions(solutions);
			solver.AddSortedSolution(Value(0.1, 3.0), IwSortKeyType.BySolutionValue);
			solver.AddSortedSolution(Value(0.2, 1.0005), IwSortKeyType.BySolutionValue);
			solver.AddSortedSolution(Value(0.3, 1.0), IwSortKeyType.BySolutionValue);
			solver.AddSortedSolution(Value(0.4, 2.0), IwSortKeyType.BySolutionValue);
			// The best value is 1.0. Since 1.0005 is within the 0.001 tolerance of it, it is kept,
			// while 2.0 and 3.0 are dropped. The survivors are ordered by value, so 0.3 comes
			// before 0.2.
			Assert.Equal(2, solutions.Size);
			Assert.Equal(0.3, solutions[0].m_vStart[0]);
			Assert.Equal(0.2, solutions[1].m_vStart[0]);
			Assert.Equal(1.0, solver.m_dBestAnswerSoFarSq);
		}
	}
}
