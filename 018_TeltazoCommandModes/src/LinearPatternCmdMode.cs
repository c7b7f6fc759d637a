/*
 * Drives interactive editing of a two-direction linear pattern command. BeginMode executes the
 * command once while repaints are held back, then attaches OnPropertyChange, and EndMode detaches
 * it. Each property change updates the previous brep operand's visibility and clears both
 * suppression lists when counts or mirror flags change. Unless updates are disabled, it also
 * forces the command and the commands after it in the stack to recompute before repainting.
 * Keyboard shortcuts toggle the reverse, mirror, intersection and suppression flags, and every key
 * still reaches the base mode.
 */
using System.ComponentModel;
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    public class LinearPatternCmdMode : AbstractAxisSelectionOperationCmdMode<LinearPatternCmd>
    {
        public LinearPatternCmd LinearPattern
        {
            // The as-cast yields null when CurrentCommand is not a LinearPatternCmd, and the
            // members below use the result unchecked.
            get => CurrentCommand as LinearPatternCmd;
            set => CurrentCommand = value;
        }

        public LinearPatternCmdMode(LinearPatternCmd optExistingLinearPatternCommand, bool isNewCommand = false) : base(optExistingLinearPatternCommand, isNewCommand)
        {
            // The command is reassigned only when one was passed, so a null argument keeps what
            // the base constructor set up.
            if (optExistingLinearPatternCommand != null)
            {
                this.CurrentCommand = optExistingLinearPatternCommand;
            }
        }

        public void OnPropertyChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (propChangeArg.PropertyName == "PostCreationOperation")
            {
                // With no post-creation operation the previous brep is shown, and with any other
                // operation it is hidden. Only this property triggers the object viewer refresh.
                if (this.LinearPattern.PostCreationOperation == IwPostCreationOperation.NoOperations)
                {
                    AbstractTopLevelCommand prevBrepOperand =
                        this.LinearPattern.FindPreviousBrepOperandInPart(this.LinearPattern.OwningPart);

                    if ((prevBrepOperand != null))
                    {
                        prevBrepOperand.IsNodeVisible = true;
                    }
                }
                else
                {
                    AbstractTopLevelCommand prevBrepOperand =
                        this.LinearPattern.FindPreviousBrepOperandInPart(this.LinearPattern.OwningPart);

                    if ((prevBrepOperand != null))
                    {
                        prevBrepOperand.IsNodeVisible = false;
                    }
                }

                GlobalCore.UICallback.RefreshObjectViewer();
            }

            // A change to any of these four names clears the suppression lists of both directions
            // together, even if only one direction changed.
            if (propChangeArg.PropertyName == "CountDirectino1" ||
				propChangeArg.PropertyName == "CountDirection2" ||
                propChangeArg.PropertyName == "MirrorAxis1" ||
				propChangeArg.PropertyName == "MirrorAxis2")
            {
                // suppressions reset
                this.LinearPattern.SuppressionIndices1.ReSet();
                this.LinearPattern.SuppressionIndices2.ReSet();
            }

            // With DisableCommandUpdateMethod set, the change is only repainted. Otherwise the
            // command is revalidated, the commands below it are updated, and it is made visible
            // again.
            if (!this.CurrentTopLevelCommand.DisableCommandUpdateMethod)
            {
                this.UpdateMyCommandByForce();

                var asTopLevelCommand = this.CurrentCommand as AbstractTopLevelCommand;

                asTopLevelCommand.UpdateBelowMeInCommandStack();
                asTopLevelCommand.IsNodeVisible = true;
            }

            Global.RepaintAllViews();
        }

        /// <summary>
        /// Unlike the single-list patterns, both arguments are used: index1 is recorded for
        /// direction 1 and index2 for direction 2.
        /// </summary>
        public override void AddSuppressionIndices(int index1, int index2)
        {
            this.LinearPattern.SuppressionIndices1.Add(index1);
            this.LinearPattern.SuppressionIndices2.Add(index2);
        }

        public override void KeyDownTopLevel(object sender, KeyEventArgs e)
        {
            LinearPatternCmd linearPattern = this.LinearPattern;

            // R and S reverse axes 1 and 2, X and Y mirror them, O toggles ObjectsMayIntersect,
            // and P toggles the suppression mode. Handled stays false for other keys, and the base
            // handler runs in every case.
            e.Handled = false;

            if (e.Key == Key.R)
			{
				linearPattern.ReverseAxis1 = !linearPattern.ReverseAxis1;

				e.Handled = true;
			}
			else if (e.Key == Key.S)
			{
				linearPattern.ReverseAxis2 = !linearPattern.ReverseAxis2;

				e.Handled = true;
			}
			else if (e.Key == Key.X)
			{
				linearPattern.MirrorAxis1 = !linearPattern.MirrorAxis1;

				e.Handled = true;
			}
			else if (e.Key == Key.Y)
			{
				linearPattern.MirrorAxis2 = !linearPattern.MirrorAxis2;

				e.Handled = true;
			}
			else if (e.Key == Key.O)
			{
				linearPattern.ObjectsMayIntersect = !linearPattern.ObjectsMayIntersect;

				e.Handled = true;
			}
			else if (e.Key == Key.P)
			{
				linearPattern.SupressObjectsMode = !linearPattern.SupressObjectsMode;

				e.Handled = true;
			}

			base.KeyDownTopLevel(sender, e);
        }

        public override void UpdateMyCommandByForce()
        {
            LinearPatternCmd linearPattern = this.LinearPattern;

            // Recomputes only when the command is invalid, then invalidates everything downstream
            // and repaints.
            linearPattern.UpdateCommandIfInvalid();
            this.CurrentCommand.NotifyForward(Notification.InvalidateAll);
            Global.RepaintAllViews();
        }

		#region Overrides of CmdMode

		public override void BeginMode()
        {
			// Repaints are suppressed during startup, and the finally block restores them and
			// draws once, even on an exception.
			GlobalCore.RepaintAllViewsDisabled = true;

			try
			{
				base.BeginMode();
				// Cleared so that property changes from here on trigger a forced update in
				// OnPropertyChange.
				this.CurrentTopLevelCommand.DisableCommandUpdateMethod = false;

				// The first external selection group is made active before the command's first
				// execution.
				this.CurrentTopLevelCommand.SetActiveExternalSelection(0, false);
				this.LinearPattern.PublicExecuteInternal();

                // Attached after the initial execution, so changes raised by that run are not
                // handled here.
                CurrentCommand.PropertyChanged +=
					new System.ComponentModel.PropertyChangedEventHandler(this.OnPropertyChange);
			}
			finally
			{
				GlobalCore.RepaintAllViewsDisabled = false;

				Global.RepaintAllViews();
			}
		}

        public override void EndMode(bool cancelCommand = false)
        {
            // A new delegate with the same target and method matches and removes the one added in
            // BeginMode.
            CurrentCommand.PropertyChanged -=
                new PropertyChangedEventHandler(this.OnPropertyChange);

            base.EndMode(cancelCommand);
        }

        #endregion
    }
}
