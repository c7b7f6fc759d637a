/*
 * Assigns one material id to every face in the current face selection through a single undoable
 * mesh operation. ExecuteInternal builds and runs that operation with MaterialId and keeps it in a
 * persisted field, and UndoInternal and Dispose act on that same instance.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  [PersistedContract("psiw.subcommands.setmaterialidscmd", 1)]
  [Serializable]
  public class SetMaterialIdsCmd : SubDCommand
  {
    /// <summary>
    /// MaterialId must be set before execution, since ExecuteInternal reads it when building the
    /// operation.
    /// </summary>
    [field: PersistedField(1)]
    public int MaterialId { get; set; }
    [PersistedField(2)]
    protected IwSetMaterialPMO m_setFaceMaterialIds;

    public override bool IsGeometricOnly
    {
      get
      {
        return true;
      }
    }
    
    
    public SetMaterialIdsCmd(SubDExecutive executive)
      : base(executive)
    {
    }

    protected override void Dispose(bool disposing)
    {
      if (!this.IsDisposed)
      {
        if (disposing)
        {
          if( m_setFaceMaterialIds != null )
            m_setFaceMaterialIds.Dispose();
        }

        base.Dispose(disposing);
      }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      PolyFaceSelection pfs = this.SubDExec.CurrentSelection as PolyFaceSelection;
      // A selection of any other kind casts to null and fails this assert.
      IwAssert.NotNull(pfs);

      IwTArray<IwPolyFace> selectedFaces = pfs.GetSelectedFaces();

      m_setFaceMaterialIds = new IwSetMaterialPMO(selectedFaces, MaterialId);
      m_setFaceMaterialIds.ExecuteCommand(SubDExec.ControlMesh);

      GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.Topology);
      return result;
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      if (m_setFaceMaterialIds != null)
        m_setFaceMaterialIds.Undo(SubDExec.ControlMesh);

      return GeomOperationTypes.Topology;
    }
  }
}
