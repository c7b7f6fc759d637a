/*
 * Assigns MaterialId to every face in the current face selection of the SubD control mesh.
 * ExecuteInternal requires a face selection, applies one material PMO, and keeps it so that
 * UndoInternal can reverse it and Dispose can release it. Copy and WriteScript carry only the
 * MaterialId, so a copied or scripted command starts without a PMO and builds its own when
 * executed.
 */
using System;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// The command to set material ids that have already been created.
    /// </summary>
    [Serializable]
    public class SetMaterialIdsCmd : SubDCommand
    {
        /// <summary>
        /// This field is null until ExecuteInternal runs. Undo and Dispose check for null, so
        /// calling them on a command that never executed does nothing to the mesh.
        /// </summary>
        protected IwSetMaterialPMO m_setFaceMaterialIds = null;

        /// <summary>
        /// This is the id written to every selected face; the command does not create the material
        /// itself.
        /// </summary>
        public int MaterialId { get; set; }

        #region Constructor
        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="executive"></param>
        public SetMaterialIdsCmd(SubDExecutive executive)
            : base(executive)
        {
        }
#endregion

        public override AbstractSubObjectCommand Copy()
        {
            return new SetMaterialIdsCmd(this.SubDExec)
            {
                MaterialId = this.MaterialId,
            };
        }

        protected override void Dispose(bool disposing)
        {
            // Protect against disposing multiple times (if a subclass call this method, we don't want to dispose twice)
            if (disposed == false)
            {
                // If disposing equals true, dispose all managed
                // resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (m_setFaceMaterialIds != null)
                    {
                        m_setFaceMaterialIds.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        #region Execute
        /// <summary>
        /// Execute the command.
        /// </summary>
        /// <returns></returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            PolyFaceSelection currentFaceSelection;
            currentFaceSelection = SubDExec.CurrentSelection as PolyFaceSelection;
            // Any selection other than a face selection fails this assertion before any faces are
            // read.
            IwAssert.NotNull(currentFaceSelection);
            IwTArray<IwPolyFace> selectedFaces = currentFaceSelection.GetSelectedFaces();
            // The PMO is kept in the field rather than in a local variable because UndoInternal
            // and Dispose both need it later.
            m_setFaceMaterialIds = new IwSetMaterialPMO(selectedFaces, this.MaterialId);
            m_setFaceMaterialIds.ExecuteCommand(this.SubDExec.ControlMesh);

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }
        #endregion

        #region Undo

        /// <summary>
        /// Undo reports a full update, the same kind that ExecuteInternal returns.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (m_setFaceMaterialIds != null)
            {
                m_setFaceMaterialIds.Undo(this.SubDExec.ControlMesh);
            }

            return GeomOperationTypes.All;
        }

        #endregion

        #region Properties

        public override bool IsGeometricOnly
        {
            get { return true; }
        }

        #endregion

        #region ScriptManager methods

        /// <summary>
        /// The script sets only MaterialId on newCommand, between the standard start and end lines,
        /// for example "newCommand.MaterialId = 3;".
        /// </summary>
        public override void WriteScript(ScriptBuilder sb)
        {
            WriteScriptStart(sb);
            sb.AppendFormat("newCommand.MaterialId = {0};", this.MaterialId);

            WriteScriptEnd(sb);
        }
        #endregion
    }
}
