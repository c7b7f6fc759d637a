/*
 * Wraps a mesh operation as an undoable sub-object command. ExecuteInternal creates an
 * IwFlipNormalsMO, runs it on the executive's mesh and stores it in a persisted field.
 * UndoInternal calls Undo on that same stored object, and Dispose releases it. UndoInternal
 * therefore depends on ExecuteInternal having run first.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;

namespace Teltazo.CommandModes;

[Serializable]
[PersistedContract("psiw.commandmodes.topoflipallnormalsmeshcmd", 1)]
public class TopoFlipAllNormalsMeshCmd : AbstractSubObjectCommand
{
   #region Private  Fields
   
   [PersistedField(1)]
   private IwFlipNormalsMO m_flipNormalsCMD = null;

   #endregion

   #region Constructors
   public TopoFlipAllNormalsMeshCmd(AbstractExecutive executive) : base(executive){}

   #endregion

   #region Disposing

   protected override void Dispose(bool disposing)
   {
      if(IsDisposed == false)
      {
         if(disposing)
         {
            if (m_flipNormalsCMD != null)
               m_flipNormalsCMD.Dispose();
         }

         base.Dispose(disposing);
      }
   }

   #endregion


   #region ICommand

   protected override GeomCommandExecutionResult ExecuteInternal()
   {
      m_flipNormalsCMD = new IwFlipNormalsMO();
      m_flipNormalsCMD.ExecuteCommand(MeshExec.Mesh);

      // Reports no operation type and replaces the selection with a fresh MeshFaceSelection on the
      // same executive.
      GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.None);

      var newSelection = new MeshFaceSelection(MeshExec);

      result.NewSelection = newSelection;

      return result;
   }

   protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
   {
      m_flipNormalsCMD.Undo(MeshExec.Mesh);

      return GeomOperationTypes.None;
   }

   public override string GetName() => "Flip All Normals";

   #endregion
}
