/*
 * Abstract NxN corner base: passes the constructor arguments to IwFilletCorner and supplies an
 * AdjustTopology that does nothing and a GetName that assigns its name string to its parameter.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SolidsSharp.Fillet
{
    public abstract class IwFilletNxNCorner : IwFilletCorner
    {
        public IwFilletNxNCorner( IwVertex                 cpVertex,
            IwTArray<IwEdgeuse>  pSolverEUs, 
            IwTArray<IwEdgeuse>  pAllEUs,
            IwFilletExecutive    pExec,  
            double                 d3DApproximationTol,
            double                 dTangencyTolRadians)
            :base(cpVertex, pSolverEUs, pAllEUs, pExec, d3DApproximationTol, dTangencyTolRadians)
        { }

        public override void     AdjustTopology() {; }
        public override void     GetName(String pcMyName)
        {
            pcMyName = "iwFilletNxNCorner";
        }
    }
}
