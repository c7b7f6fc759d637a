/*
 * Reapplies a recorded sub-object command after its parameters change. UpdateCommandIfInvalid runs
 * the update directly, or through SketchCommandDiagnostics.Update when a diagnostics hook is
 * registered. Unless DisableCommandUpdateMethod is set, the update makes sure a SubD control mesh
 * has a change logger. It then takes one of two paths: when CanUpdateInPlace allows it, the
 * command patches its own result; otherwise the executive steps back and forward through its undo
 * stack. Either way, the executive is then told which parts of the mesh changed.
 */
using System;

using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Core = Teltazo.SolidsSharp.Core;

namespace Teltazo.SubCommands
{

  [Serializable]
  [PersistedContract("psiw.subcommands.interactivesubdcommand", 1)]
  public abstract partial class InteractiveSubDCommand : SubDCommand
  {
    public InteractiveSubDCommand(AbstractExecutive executive) : base( executive )
    {
    }

    /// <summary>
    /// A command that can apply its changed parameters to the mesh it already made overrides both;
    /// otherwise UpdateCommandIfInvalid undoes and redoes it.
    /// </summary>
    protected virtual bool CanUpdateInPlace()
    {
      // The default is false, so a subclass that does not override this always takes the undo/redo
      // path in UpdateRecordedSketchCommand.
      return false;
    }

    protected virtual GeomOperationTypes UpdateInPlace()
    {
      // This is reached only when CanUpdateInPlace returns true. The types it returns are passed
      // on only to a SubD executive.
      return GeomOperationTypes.All;
    }

    /// <summary>
    /// The preview is always on in this base class, and the setter ignores any value given.
    /// </summary>
    public virtual bool ShowPreview
    {
      get
      {
        return true;
      }
      set
      {
        // nothing here
      }
    }

    /// <summary>
    /// UpdateCommandIfInvalid.
    /// </summary>
    public override void UpdateCommandIfInvalid()
    {
      // With no diagnostics hook registered, the update runs directly with no wrapping.
      if ( SketchCommandDiagnostics.BeginOperation == null )
      {
        UpdateRecordedSketchCommand();
        return;
      }

      SketchCommandDiagnostics.Update( this, UpdateRecordedSketchCommand );
    }

    private void UpdateRecordedSketchCommand()
    {
      // prevent infinite recursion
      if ( this.DisableCommandUpdateMethod == false )
      {
        if (this.SubDExec != null)
        {
          // The logger is created before either update path runs, so mesh changes made by the
          // update are recorded.
          if (this.SubDExec.ControlMesh.ChangeLogger == null)
          this.SubDExec.ControlMesh.ChangeLogger = new IwPolyBrep.IwPolyBrepChangeLogger();
        }

        if (this.CanUpdateInPlace() == true)
        {
          GeomOperationTypes types = this.UpdateInPlace();
          // A Brep or Mesh executive gets a fixed set of operation types, not the value from
          // UpdateInPlace.
          if (this.SubDExec != null)
            this.SubDExec.OnMeshModified(types);
          else if (this.BrepExec != null)
            this.BrepExec.OnMeshModified(GeomOperationTypes.Topology |GeomOperationTypes.ControlAndSubD | GeomOperationTypes.SelectionChange |GeomOperationTypes.ControlAndSubD);
          else if (this.MeshExec != null)
            this.MeshExec.OnMeshModified(GeomOperationTypes.Topology |GeomOperationTypes.ControlAndSubD | GeomOperationTypes.SelectionChange |GeomOperationTypes.ControlAndSubD);
        }
        else
        {
          if (this.SubDExec != null)
          {
            // The SubD path passes Update to both Undo and Redo. The Mesh and generic paths pass
            // MoveBack and MoveForward instead.
            this.SubDExec.Undo(CommandStack.StackChangeType.Update);
            this.SubDExec.Redo(CommandStack.StackChangeType.Update);

            // After an undo/redo the whole result may differ, so a SubD executive is notified with
            // All.
            this.SubDExec.OnMeshModified(GeomOperationTypes.All);
          }
          else if (this.MeshExec != null)
          {
            this.MeshExec.Undo(CommandStack.StackChangeType.MoveBack);
            this.MeshExec.Redo(CommandStack.StackChangeType.MoveForward);

            this.MeshExec.OnMeshModified(GeomOperationTypes.Topology| GeomOperationTypes.ControlAndSubD | GeomOperationTypes.SelectionChange |GeomOperationTypes.ControlAndSubD);
          }
          else if (this.AbsExec != null)
          {
            this.AbsExec.Undo(CommandStack.StackChangeType.MoveBack);
            this.AbsExec.Redo(CommandStack.StackChangeType.MoveForward);

            this.AbsExec.OnMeshModified(GeomOperationTypes.Topology | GeomOperationTypes.ControlAndSubD|GeomOperationTypes.SelectionChange|GeomOperationTypes.ControlAndSubD);
          }
        }
       }
    }
  }
}
