/*
 * Wraps SubD command execution with control-mesh bookkeeping and manages undo of the three
 * subdivision tweak tables. Execute creates loggers on the current control mesh, runs
 * ExecuteInternal and optionally checks the result. It then stores the new selection as an
 * embedded SelectionCmd, repairs unique IDs if they became invalid, and deletes the loggers.
 * SetupTweakUndo replaces the Brep, level-of-detail and reference-mesh tweak tables through edit
 * commands that this command keeps in persisted fields. UndoTweakTableEdits undoes and releases
 * those edit commands, and Dispose releases any that remain.
 */
using System;

using Teltazo.SolidsSharp;


using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Core = Teltazo.SolidsSharp.Core;
using Polygon = Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands {
  [Serializable] 
  [PersistedContract("psiw.subcommands.subdcommand", 1)]
  [CLSCompliant(true)]
  public abstract class SubDCommand : AbstractSubObjectCommand
  {
    [PersistedField(1)]
    protected bool smartConstrain;

    /// <summary>
    /// This holds the edit command that last replaced the Brep constraint tweak table, or null.
    /// UndoTweakTableEdits undoes it and Dispose releases it.
    /// </summary>
    [PersistedField(2)]
    protected BrepTweakTableEditCmd m_brepTweakTableUndo;

    [PersistedField(3)]
    protected LevelOfDetailEditCmd m_lodTweakTableUndo;

    [PersistedField(4)]
    protected RefMeshTweakTableEditCmd m_refMeshTweakTableUndo;

    public SubDCommand(AbstractExecutive executive)  : base(executive)
    {
    }


    /// <summary>
    /// Override Execute in order to generate IDs for new Vertices, Paths, Polywebs.
    /// </summary>
    /// <returns></returns>
    internal override GeomOperationTypes Execute()
    {
      // This remembers which mesh received loggers, so they are deleted only while that same mesh
      // is still the control mesh.
      IwPolyBrep polyBrep = null;
      if (this.SubDExec != null)
      {
        polyBrep = this.SubDExec.ControlMesh;

        // Loggers exist before ExecuteInternal runs, so its changes to the mesh are recorded.
        polyBrep.CreateLoggers();
      }

      IwTArray<IIdentifiable> selectedObjects = null;

      GeomCommandExecutionResult result;

      GeomOperationTypes retValue;

      try
      {
        result = this.ExecuteInternal();

        // A temporary sketch never stores a selection, so no embedded SelectionCmd is built for it
        // below.
        if (this.AbsExec.IsTemporarySketch == false)
        {
          //Get selection and store
          if (result.NewSelection != null)
            selectedObjects = (result.NewSelection as AbstractTopologySelection).GetSelectedObjects();
        }

        // The validity check is skipped when the result reports no operation types or only
        // Topology.
        if ( ( result.OperationTypes != GeomOperationTypes.None ) &&
             ( result.OperationTypes != GeomOperationTypes.Topology ) &&
             ( result.OperationTypes != GeomOperationTypes.None )
           )
        {
          AbstractTopologySelection resultSelection;
          // The check runs only when the UI callback enables it. On failure an error is shown, and
          // a selection returned by the executive replaces the command's new selection.
          if ( Core.GlobalCore.UICallback.IsSubDCheckingAfterCommandsEnabled() &&
               ! this.AbsExec.IsValidExecuteResult(out resultSelection))
          {
            Core.GlobalCore.UICallback.DisplayError("Command Resulted in invalid Sub-D.");
            if ( resultSelection != null )
            {
              result.NewSelection = resultSelection;
            }
          }
        }

      }

      catch (IwException exc)
      {
        // When execution throws, the loggers created above are removed.
        if (polyBrep != null && SubDExec.ControlMesh == polyBrep)
          polyBrep.DeleteLoggers();
        // An IwException yields no operation types, and no selection is embedded.
        return 0;
      }

      //Store selection as command with handle on this command
      if (this.AbsExec.IsTemporarySketch == false && this.SubDExec != null && selectedObjects != null && selectedObjects.Size>0)
      {
        // selectedObjects is non-empty only when NewSelection was a topology selection, so
        // resultAsTopoSel is non-null here. The rebuilt selection keeps its FirstObjectTransform.
        AbstractPolySelection selection = AbstractPolySelection.CreateSelection(SubDExec, selectedObjects);
        AbstractTopologySelection resultAsTopoSel = result.NewSelection as AbstractTopologySelection;
        selection.FirstObjectTransform = resultAsTopoSel.FirstObjectTransform;
        // The selection command runs immediately. Undo in the base class also undoes it.
        this.EmbeddedSelectionCommand = new SelectionCmd(this.AbsExec, selection);
        this.EmbeddedSelectionCommand.Execute();
      }

      // This value may be widened below if IDs need repair.
      retValue = result.OperationTypes;

      if (this.SubDExec != null && this.SubDExec.ControlMesh != null)
      {
        if ( !this.SubDExec.ControlMesh.HasValidUniqueIDS() )
        {
          // The repair clears every ID mapper and regenerates IDs. Because existing IDs can
          // change, the return value becomes All plus SelectionChange, so callers refresh
          // everything.
          GlobalCore.UICallback.DisplayMessage( "Invalid UniqueID created by this command.  Attempting to fix the problem.", "Invalid UniqueID created by this command. Attempting to fix the issue." );
          this.SubDExec.ControlMesh.IDMappersClear();
          this.SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();

          retValue = (GeomOperationTypes.All | GeomOperationTypes.SelectionChange);
        }

        if (polyBrep != null)
        {
          // If ExecuteInternal replaced the control mesh, the old mesh's loggers are left in place
          // and the result is returned without deleting them.
          if (SubDExec.ControlMesh != polyBrep)
            return retValue;
          polyBrep.DeleteLoggers();
        }
      }

      return retValue;
    }

    /// <summary>
    /// IDispose.
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
      // The three tweak edit commands are disposed and nulled first. The base class then releases
      // the embedded selection and new-object arrays.
      if (!this.IsDisposed)
      {
        if (disposing)
        {
          if (this.m_brepTweakTableUndo != null)
          {
            this.m_brepTweakTableUndo.Dispose();
            this.m_brepTweakTableUndo = null;
          }

          if (this.m_lodTweakTableUndo != null)
          {
            this.m_lodTweakTableUndo.Dispose();
            this.m_lodTweakTableUndo = null;
          }


          if (this.m_refMeshTweakTableUndo != null)
          {
            this.m_refMeshTweakTableUndo.Dispose();
            this.m_refMeshTweakTableUndo = null;
          }
        }

        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// With a list, each non-empty table is copied and the tweaks of the listed objects are cleared
    /// from the copy. An edit command is installed only if the count changed: for a table of 5
    /// tweaks with 2 on listed objects, the copy has 3, so the command is made; if none match, the
    /// counts stay equal and the table is left alone. Without a list, every table gets an edit
    /// command unconditionally, with an unchanged copy or null.
    /// </summary>
    protected void SetupTweakUndo<TYPE>( IwTArray<TYPE> optObjectsToClearTweaks = null ) where TYPE : IIdentifiable
    {
      if ( optObjectsToClearTweaks != null )
      {
        IwTArray<IIdentifiable> selectedElements = new IwTArray<IIdentifiable>();
        // Append widens the TYPE array into the IIdentifiable array that ClearTweaksOfObjects
        // takes.
        selectedElements.Append( optObjectsToClearTweaks );
      
        if ( SubDExec.BrepConstraintTweaker != null && SubDExec.BrepConstraintTweaker.Count > 0 )
        {
          Polygon.IwSubdivisionTweaker newBrepTweaker = new Polygon.IwSubdivisionTweakerVersion2( SubDExec.BrepConstraintTweaker );
          newBrepTweaker.ClearTweaksOfObjects(selectedElements);

          // we didn't find any weights to clear so we don't need to setup this tweak command
          if ( newBrepTweaker.Count != SubDExec.BrepConstraintTweaker.Count )
          {
            // Each table's edit command is expected to be set at most once per command. A second
            // change to the same table trips the assert before the field is overwritten.
            if (this.m_brepTweakTableUndo != null)
              IwAssert.Fails();

            this.m_brepTweakTableUndo = new BrepTweakTableEditCmd( SubDExec );
            this.m_brepTweakTableUndo.NewBrepTweakTable = newBrepTweaker;
            // The new table is applied at once rather than waiting for the stack to run it.
            this.m_brepTweakTableUndo.PublicExecuteInternal();
          }
        }

        if ( SubDExec.LevelOfDetailTweaker != null && SubDExec.LevelOfDetailTweaker.Count > 0 )
        {
          Polygon.IwSubdivisionTweaker newLODTweaker = new Polygon.IwSubdivisionTweakerVersion2( SubDExec.LevelOfDetailTweaker );
          newLODTweaker.ClearTweaksOfObjects(selectedElements);

          // we didn't find any weights to clear so we don't need to setup this tweak command
          if ( newLODTweaker.Count != SubDExec.LevelOfDetailTweaker.Count )
          {
            if (this.m_lodTweakTableUndo != null)
              IwAssert.Fails();
            
            this.m_lodTweakTableUndo = new LevelOfDetailEditCmd( SubDExec );
            this.m_lodTweakTableUndo.NewLODTweakTable = newLODTweaker;
            this.m_lodTweakTableUndo.PublicExecuteInternal();
          }
        }

        if ( SubDExec.RefMeshConstraintTweaker != null && SubDExec.RefMeshConstraintTweaker.Count > 0 )
        {
          Polygon.IwSubdivisionTweaker newRefMeshTweaker = new Polygon.IwSubdivisionTweakerVersion2(SubDExec.RefMeshConstraintTweaker);
          newRefMeshTweaker.ClearTweaksOfObjects(selectedElements);

          // we didn't find any weights to clear so we don't need to setup this tweak command
          if ( newRefMeshTweaker.Count != SubDExec.RefMeshConstraintTweaker.Count )
          {
            if (this.m_refMeshTweakTableUndo != null)
              IwAssert.Fails();
            
            this.m_refMeshTweakTableUndo = new RefMeshTweakTableEditCmd( SubDExec );
            this.m_refMeshTweakTableUndo.NewRefMeshTweakTable = newRefMeshTweaker;
            this.m_refMeshTweakTableUndo.PublicExecuteInternal();
          }
        }
      }
      else
      {
        if ( SubDExec.BrepConstraintTweaker != null && SubDExec.BrepConstraintTweaker.Count > 0 )
        {
          Polygon.IwSubdivisionTweaker newBrepTweaker = new Polygon.IwSubdivisionTweakerVersion2( SubDExec.BrepConstraintTweaker );
          
          // This installs an unchanged copy of the table, giving UndoTweakTableEdits an edit
          // command it can undo for this table.
          this.m_brepTweakTableUndo = new BrepTweakTableEditCmd( SubDExec );
          this.m_brepTweakTableUndo.NewBrepTweakTable = newBrepTweaker;
          this.m_brepTweakTableUndo.PublicExecuteInternal();
        }
        else
        {
          // we don't have any, so setup an undo command that will set it back to null...
          this.m_brepTweakTableUndo = new BrepTweakTableEditCmd( SubDExec );
          // When the table is null or empty, the edit command sets it to null, so every table
          // still has an edit command.
          this.m_brepTweakTableUndo.NewBrepTweakTable = null;
          this.m_brepTweakTableUndo.PublicExecuteInternal();
        }


        if ( SubDExec.LevelOfDetailTweaker != null && SubDExec.LevelOfDetailTweaker.Count > 0 )
        {
          Polygon.IwSubdivisionTweaker newLODTweaker = new Polygon.IwSubdivisionTweakerVersion2( SubDExec.LevelOfDetailTweaker );
          
          this.m_lodTweakTableUndo = new LevelOfDetailEditCmd( SubDExec );
          this.m_lodTweakTableUndo.NewLODTweakTable = newLODTweaker;
          this.m_lodTweakTableUndo.PublicExecuteInternal();
        }
        else
        {
          // we don't have any, so setup an undo command that will set it back to null...
          this.m_lodTweakTableUndo = new LevelOfDetailEditCmd( SubDExec );
          this.m_lodTweakTableUndo.NewLODTweakTable = null;
          this.m_lodTweakTableUndo.PublicExecuteInternal();
        }


        if ( SubDExec.RefMeshConstraintTweaker != null && SubDExec.RefMeshConstraintTweaker.Count > 0 )
        {
          Polygon.IwSubdivisionTweaker newRefMeshTweaker = new Polygon.IwSubdivisionTweakerVersion2( SubDExec.RefMeshConstraintTweaker );

          this.m_refMeshTweakTableUndo = new RefMeshTweakTableEditCmd( SubDExec );
          this.m_refMeshTweakTableUndo.NewRefMeshTweakTable = newRefMeshTweaker;
          this.m_refMeshTweakTableUndo.PublicExecuteInternal();
        }
        else
        {
          // we don't have any, so setup an undo command that will set it back to null...
          this.m_refMeshTweakTableUndo = new RefMeshTweakTableEditCmd( SubDExec );
          this.m_refMeshTweakTableUndo.NewRefMeshTweakTable = null;
          this.m_refMeshTweakTableUndo.PublicExecuteInternal();
        }
      }
    }

    /// <summary>
    /// The edit commands are undone in the order reference mesh, Brep, level of detail. Each is
    /// disposed and nulled, so a repeated call does nothing.
    /// </summary>
    protected void UndoTweakTableEdits()
    {
      if ( this.m_refMeshTweakTableUndo != null)
      {
        this.m_refMeshTweakTableUndo.Undo();
        this.m_refMeshTweakTableUndo.Dispose();
        this.m_refMeshTweakTableUndo = null;
      }

      if (this.m_brepTweakTableUndo != null)
      {
        this.m_brepTweakTableUndo.Undo();
        this.m_brepTweakTableUndo.Dispose();
        this.m_brepTweakTableUndo = null;
      }

      if (this.m_lodTweakTableUndo != null)
      {
        this.m_lodTweakTableUndo.Undo();
        this.m_lodTweakTableUndo.Dispose();
        this.m_lodTweakTableUndo = null;
      }
    }
  }
}
