/*
 * Solves one fixed 5×5 sparse system with 12 nonzeros: the entries are pushed one by one,
 * compressed by column, solved with cs_qrsol, and b, which then holds the answer, is printed.
 */
using System;

namespace Teltazo.SolidsSharp.Core
    {
    public class SparseSolverTest
        {
        public SparseSolverTest()
            {
            }
        static public void Test()
            {
            IwSparseSolver A = new IwSparseSolver(5, 5, 12, true, true);
            A.PushElement(0, 0, 2);
            A.PushElement(1, 0, 3);
            A.PushElement(0, 1, 3);
            A.PushElement(2, 1, -1);
            A.PushElement(4, 1, 4);
            A.PushElement(1, 2, 4);
            A.PushElement(2, 2, -3);
            A.PushElement(3, 2, 1);
            A.PushElement(4, 2, 2);
            A.PushElement(2, 3, 2);
            A.PushElement(1, 4, 6);
            A.PushElement(4, 4, 1);
            double[] b = new double[5];
            // Reading each PushElement as (row, column, value), A·(1, 2, 3, 4, 5) equals this b;
            // e.g. row 1 gives 3 + 12 + 30 = 45, so 1 to 5 should print.
            b[0] = 8;
            b[1] = 45;
            b[2] = -3;
            b[3] = 3;
            b[4] = 19;
            IwSparseSolver Acc = A.CreateColumnCompressedMatrix();
            int statuscode = IwSparseSolver.cs_qrsol(3, Acc, b);
            Console.WriteLine("x = {0}, {1}, {2}, {3}, {4}", b[0], b[1], b[2], b[3], b[4]);
            }
        }
    }
