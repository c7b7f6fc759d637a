/*
 * Wraps an IwRecalculateNormalsMO as an undoable command on the executive's mesh, taking no input
 * from the selection. ExecuteInternal creates and runs the operation and stores it in a persisted
 * field. UndoInternal reverses it through that same object, and Dispose releases it.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;

namespace Teltazo.CommandModes;

[Serializable]
[PersistedContract("psiw.commandmodes.toporebuildallnormalsmeshcmd", 1)]
public class TopoRebuildAllNormalsMeshCmd : AbstractSubObjectCommand
{
   #region Private  Fields
   
   [PersistedField(1)]
   private IwRecalculateNormalsMO m_rebuildNormalsCMD = null;

   #endregion

   #region Constructors
   public TopoRebuildAllNormalsMeshCmd(AbstractExecutive executive) : base(executive){}

   #endregion

   #region Disposing

   /// <summary>
   /// The IsDisposed guard means the held operation is disposed at most once, and only on the
   /// disposing path. Within the guard, the base Dispose is always called.
   /// </summary>
   protected override void Dispose(bool disposing)
   {
      if(IsDisposed == false)
      {
         if(disposing)
         {
            if (m_rebuildNormalsCMD != null)
               m_rebuildNormalsCMD.Dispose();
         }

         base.Dispose(disposing);
      }
   }

   #endregion


   #region ICommand

   protected override GeomCommandExecutionResult ExecuteInternal()
   {
      m_rebuildNormalsCMD = new IwRecalculateNormalsMO();
      m_rebuildNormalsCMD.ExecuteCommand(MeshExec.Mesh);

      GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.None);

      var newSelection = new MeshFaceSelection(MeshExec);

      result.NewSelection = newSelection;

      return result;
   }

   protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
   {
      m_rebuildNormalsCMD.Undo(MeshExec.Mesh);

      return GeomOperationTypes.None;
   }

   public override string GetName() => "Rebuild Normals";

   #endregion
}
