/*
 * Holds two IwSparseSolver references and two arrays; ClearMemory sets all four to null, releasing
 * this object's hold on them.
 */
using System;


namespace Teltazo.SolidsSharp.Core
    {
    [CLSCompliant(false)]
    public class IwSparseSolverNumeric
        {
        public IwSparseSolver L;
        public IwSparseSolver U;
        public int[] pinv;
        public double[] B;
        public IwSparseSolverNumeric()
            {
            }
        public void ClearMemory()
            {
            L = null;
            U = null;
            pinv = null;
            B = null;
            }
        }
    }
