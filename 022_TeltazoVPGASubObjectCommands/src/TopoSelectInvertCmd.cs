/*
 * Inverts the current selection in place by toggling each non-hidden ID from 1 up to the
 * selection's highest unique ID, and restores the earlier IDs on undo. Execute refuses to run
 * without a selection, because the kind of item to invert comes from it.
 */
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoSelectInvertCmd : AbstractSubObjectCommand
    {
        private IwTArray<int> undoSelectedIDs;

        public TopoSelectInvertCmd(AbstractExecutive executive) : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing && this.undoSelectedIDs != null)
                {
                    this.undoSelectedIDs.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new TopoSelectInvertCmd(this.AbsExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (this.AbsExec.CurrentSelection == null)
            {
                throw new InvalidSubdCommandException<TopoSelectInvertCmd>("Cannot invert an empty selection because a selection type has to be defined");
            }
            // Saved before any toggling so that undo can rebuild the exact earlier set.
            this.undoSelectedIDs = this.AbsExec.CurrentSelection.GetSelectedIds();
            this.undoSelectedIDs.CreateHashSet();
            // The bound is inclusive and re-read on each pass. With a maximum of 5, selection {2}
            // and ID 4 hidden, the result is {1,3,5}; a hidden ID keeps whatever state it had.
            for (int i = 1; i <= this.AbsExec.CurrentSelection.GetMaxUniqueId(); i++)
            {
                if (!this.AbsExec.CurrentSelection.IsSubObjectHidden(i))
                {
                    this.AbsExec.CurrentSelection.ToggleIndex(i);
                }
            }

            // The selection changed in place, so no NewSelection is set.
            return new GeomCommandExecutionResult(GeomOperationTypes.SelectionChange);


        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // With no selection, undo changes nothing and reports None.
            if (this.AbsExec.CurrentSelection == null)
            {
                return GeomOperationTypes.None;
            }
            // Clears the selection and re-adds the saved IDs into the same object.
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

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.InvertSelection;
        }
    }
}
