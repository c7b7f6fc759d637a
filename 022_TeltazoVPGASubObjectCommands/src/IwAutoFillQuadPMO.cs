/*
 * Serializable poly-modeling operation that holds row and column counts, a view point, a view
 * vector and a SubDExecutive. Its Undo rebuilds the poly brep from the undo stream.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwAutoFillQuadPMO : IwPolyModelingOperation
    {
        public int numRows;
        public int numCols;
        public IwVector3d viewPoint;
        public IwVector3d viewVectr;

        public SubDExecutive subd;

        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            return UpdatePolyBrepFromUndoStream(polyBrep);
        }
    }
}
