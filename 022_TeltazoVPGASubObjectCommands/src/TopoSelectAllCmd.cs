/*
 * Replaces the current selection with every item of one topology type and restores the earlier IDs
 * on undo. The type is fixed on the first execute from the current selection, with Objects serving
 * as an unset marker. If no selection exists, a face selection is created first. The earlier IDs
 * are saved before the selection object is replaced, and undo re-adds them to whatever selection
 * is current then.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Runtime.Serialization;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoSelectAllCmd : AbstractSubObjectCommand
    {
        private IwTArray<int> undoSelectedIDs;
        /// <summary>
        /// Objects means not yet chosen; once set, a later execute selects the same type even if
        /// the current selection's type has changed.
        /// </summary>
        private TopologyType m_selectionType;

        public TopoSelectAllCmd(AbstractExecutive executive) : base(executive)
        {
            this.m_selectionType = TopologyType.Objects;
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing && undoSelectedIDs != null)
                {
                    this.undoSelectedIDs.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            // The copy starts with the unset marker, so it picks its type from the selection at
            // its own execute.
            return new TopoSelectAllCmd(this.AbsExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (this.AbsExec.CurrentSelection == null)
            {
                this.AbsExec.CurrentSelection = AbstractTopologySelection.CreateSelection(this.AbsExec, TopologyType.Faces);
            }

            if (this.m_selectionType == TopologyType.Objects)
            {
                this.m_selectionType = this.AbsExec.CurrentSelection.SelectionType;
            }

            // Read before the new selection replaces the old one; read afterwards, the undo list
            // would hold every ID.
            this.undoSelectedIDs = this.AbsExec.CurrentSelection.GetSelectedIds();
            this.AbsExec.CurrentSelection = AbstractTopologySelection.CreateSelection(this.AbsExec, this.m_selectionType);
            this.AbsExec.CurrentSelection.SelectAll();

            return new GeomCommandExecutionResult(GeomOperationTypes.SelectionChange)
            {
                NewSelection = this.AbsExec.CurrentSelection
            };
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Restores membership into the selection object present at undo time, which is the
            // select-all one, rather than the object that was replaced.
            AbstractTopologySelection currentSelection = this.AbsExec.CurrentSelection;
            currentSelection.Clear();
            var count = this.undoSelectedIDs.Size;
            for (int i = 0; i < count; i++)
            {
                currentSelection.Add(this.undoSelectedIDs[i], null);
            }
            this.AbsExec.CurrentSelection = currentSelection;
            return GeomOperationTypes.All;
        }

        /// <summary>
        /// Deserialization does not run the constructor, so the marker is reset here to let the
        /// type be chosen again on execute.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializingInit(StreamingContext sc)
        {
            this.m_selectionType = TopologyType.Objects;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.SelectAll;
        }
    }
}
