/*
 * Runs an IwFlipSpecifiedNormalsMO on the executive's mesh as an undoable command, limited to the
 * face ids selected when ExecuteInternal runs. The operation object is created there and kept in a
 * persisted field. UndoInternal reverses it on the same mesh and Dispose releases it, so
 * UndoInternal must follow ExecuteInternal.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;

namespace Teltazo.CommandModes;

[Serializable]
[PersistedContract("psiw.commandmodes.topoflipspecifiednormalsmeshcmd", 1)]
public class TopoFlipSpecifiedNormalsMeshCmd : AbstractSubObjectCommand
{
   #region Private  Fields
   
   [PersistedField(1)]
   private IwFlipSpecifiedNormalsMO m_flipSpecifiedNormalsCMD = null;

   #endregion

   #region Constructors
   public TopoFlipSpecifiedNormalsMeshCmd(AbstractExecutive executive) : base(executive){}

   #endregion

   #region Disposing

   protected override void Dispose(bool disposing)
   {
      if(IsDisposed == false)
      {
         if(disposing)
         {
            if (m_flipSpecifiedNormalsCMD != null)
               m_flipSpecifiedNormalsCMD.Dispose();
         }

         base.Dispose(disposing);
      }
   }

   #endregion


   #region ICommand

   protected override GeomCommandExecutionResult ExecuteInternal()
   {
      var meshExec = (AbstractExecutive)MeshExec;
      // CurrentSelection is reached through AbstractExecutive, so MeshExec is cast first. The
      // selected ids are read at execute time, not when the command is constructed.
      var faceIds  = meshExec.CurrentSelection.GetSelectedIds();

      m_flipSpecifiedNormalsCMD = new IwFlipSpecifiedNormalsMO(faceIds);
      m_flipSpecifiedNormalsCMD.ExecuteCommand(MeshExec.Mesh);

      GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.None);

      // The command returns a new MeshFaceSelection on the same executive rather than the
      // selection it read the ids from.
      var newSelection = new MeshFaceSelection(MeshExec);

      result.NewSelection = newSelection;

      return result;
   }

   protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
   {
      m_flipSpecifiedNormalsCMD.Undo(MeshExec.Mesh);

      return GeomOperationTypes.None;
   }

   public override string GetName() => "Flip Specified Normals";

   #endregion
}
