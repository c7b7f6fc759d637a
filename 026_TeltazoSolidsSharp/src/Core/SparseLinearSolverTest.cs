/*
 * Builds a 4 × 4 system with eleven nonzero entries and four right-hand values, runs BiCGradSolve
 * and prints the solver's x to the console; nothing is compared with an expected answer.
 */
using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// A test class for checking sparse linear solver.
    /// </summary>
    public class SparseLinearSolverTest
    {
        public SparseLinearSolverTest()
        {
        }

        public static void Test()
        {
            IwSparseLinearSolver Solver = new IwSparseLinearSolver(4);
            
            Solver.PushElement(0, 0, 1);
            Solver.PushElement(0, 1, 2);
            Solver.PushElement(0, 2, 6);
            Solver.PushElement(1, 1, 6);
            Solver.PushElement(1, 3, 5);
            // The matrix is not symmetric: entry (0,2) is 6 while entry (2,0) is 9.
            Solver.PushElement(2, 0, 9);
            Solver.PushElement(2, 1, 3);
            Solver.PushElement(2, 2, 2);
            Solver.PushElement(2, 3, 1);
            Solver.PushElement(3, 0, 6);
            Solver.PushElement(3, 2, 7);
            Solver.b[0] = 1;
            Solver.b[1] = -5;
            Solver.b[2] = 0;
            Solver.b[3] = 2;

            Solver.BiCGradSolve(0);

            Console.WriteLine(Solver.x);
        }
    }
}
