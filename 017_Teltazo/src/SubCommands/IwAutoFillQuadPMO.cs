/*
 * Records an auto-fill quad operation for undo, persisting its row and column counts, view point,
 * view vector and SubD executive. Executing and updating change nothing and report success. Undo
 * restores the brep from the undo stream, which this class never writes to itself, so it restores
 * whatever that stream already holds.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SubCommands
{
  [Serializable]
  [PersistedContract("psiw.subcommands.iwautofillquadpmo", 1)]
  public class IwAutoFillQuadPMO : IwPolyModelingOperation
  {
    [PersistedField(1)]
    public int numRows;
    [PersistedField(2)]
    public int numCols;
    [PersistedField(3)]
    public IwVector3d viewPoint;
    [PersistedField(4)]
    public IwVector3d viewVectr;
    [PersistedField(5)]
    public SubDExecutive subd;

    /// <summary>
    /// Changes nothing: the grid fill itself is made by the caller, this operation only records it for undo.
    /// </summary>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      return IwModelerErrorCodes.Success;
    }

    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
      return IwModelerErrorCodes.Success;
    }

    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
      return UpdatePolyBrepFromUndoStream(polyBrep);
    }
  }
}
