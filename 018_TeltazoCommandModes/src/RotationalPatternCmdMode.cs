/*
 * Drives interactive editing of a rotational pattern command. BeginMode executes the command once
 * while repaints are held back, then attaches OnPropertyChange, and EndMode detaches it. Each
 * property change adjusts the previous brep operand's visibility. On Count or MirrorPattern
 * changes it clears suppressions and re-executes the command. Unless updates are disabled, it then
 * forces the command and the commands after it to recompute before repainting. Keys toggle the
 * direction, mirror, move-only, intersection and suppression flags, and every key then reaches the
 * base mode.
 */
using Avalonia.Input;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using System.ComponentModel;

namespace Teltazo.CommandModes
{
    public class RotationalPatternCmdMode : AbstractAxisSelectionOperationCmdMode<RotationalPatternCmd>
    {
        public RotationalPatternCmd RotationalPattern
        {
            // The as-cast yields null when CurrentCommand is not a RotationalPatternCmd, and the
            // members below use it unchecked.
            get => CurrentCommand as RotationalPatternCmd;
            set => CurrentCommand = value;
        }

        public RotationalPatternCmdMode(RotationalPatternCmd optExistingRevolveCommand, bool isNewCommand = false) : base(optExistingRevolveCommand, isNewCommand)
        {
            // The reassignment runs only for a non-null argument, so a null leaves the base
            // constructor's setup in place.
            if (optExistingRevolveCommand != null)
            {
                this.CurrentCommand = optExistingRevolveCommand;
            }
        }

        public void OnPropertyChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (propChangeArg.PropertyName == "PostCreationOperation")
            {
                // With no post-creation operation the previous brep is shown, and with any other
                // operation it is hidden. The object viewer is refreshed only for this property.
                if (this.RotationalPattern.PostCreationOperation == IwPostCreationOperation.NoOperations)
                {
                    AbstractTopLevelCommand prevBrepOperand =
                        this.RotationalPattern.FindPreviousBrepOperandInPart(this.RotationalPattern.OwningPart);

                    if ((prevBrepOperand != null))
                    {
                        prevBrepOperand.IsNodeVisible = true;
                    }
                }
                else
                {
                    AbstractTopLevelCommand prevBrepOperand =
                        this.RotationalPattern.FindPreviousBrepOperandInPart(this.RotationalPattern.OwningPart);

                    if ((prevBrepOperand != null))
                    {
                        prevBrepOperand.IsNodeVisible = false;
                    }
                }

                GlobalCore.UICallback.RefreshObjectViewer();
            }

            // Count and MirrorPattern change which instances exist, so old suppression indices are
            // cleared.
            if (propChangeArg.PropertyName == "Count" ||
                propChangeArg.PropertyName == "MirrorPattern")
            {
                // suppressions reset
                this.RotationalPattern.SuppressionIndices.ReSet();

                // The command executes here regardless of DisableCommandUpdateMethod, so a Count
                // or MirrorPattern change recomputes it even when the forced update below is
                // skipped.
                this.RotationalPattern.PublicExecuteInternal();
            }

            // With updates enabled, the command is revalidated, the commands after it are updated,
            // and it is made visible.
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
        /// A rotational pattern keeps one suppression list, so only index1 is stored and index2 is
        /// ignored.
        /// </summary>
        public override void AddSuppressionIndices(int index1, int index2)
        {
            this.RotationalPattern.SuppressionIndices.Add(index1);
        }

        public override void KeyDownTopLevel(object sender, KeyEventArgs e)
        {
            RotationalPatternCmd rotationalPattern = this.RotationalPattern;

            // R toggles ReverseDirection, X toggles MirrorPattern, J toggles OnlyMoveObject, O
            // toggles ObjectsMayIntersect, and P toggles the suppression mode. Other keys stay
            // unhandled, and the base handler runs in every case.
            e.Handled = false;

            if (e.Key == Key.R)
            {
                rotationalPattern.ReverseDirection = !rotationalPattern.ReverseDirection;

                e.Handled = true;
            }
            else if (e.Key == Key.X)
            {
                rotationalPattern.MirrorPattern = !rotationalPattern.MirrorPattern;

                e.Handled = true;
            }

			else if (e.Key == Key.J)
			{
				rotationalPattern.OnlyMoveObject = !rotationalPattern.OnlyMoveObject;

				e.Handled = true;
			}
			else if (e.Key == Key.O)
			{
				rotationalPattern.ObjectsMayIntersect = !rotationalPattern.ObjectsMayIntersect;

				e.Handled = true;
			}
			else if (e.Key == Key.P)
			{
				rotationalPattern.SupressObjectsMode = !rotationalPattern.SupressObjectsMode;

				e.Handled = true;
			}

			base.KeyDownTopLevel(sender, e);
        }

        public override void UpdateMyCommandByForce()
        {
            RotationalPatternCmd rotationalPattern = this.RotationalPattern;

            // Recomputes only if the command is invalid, then invalidates everything downstream
            // and repaints.
            rotationalPattern.UpdateCommandIfInvalid();
            this.CurrentCommand.NotifyForward(Notification.InvalidateAll);
            Global.RepaintAllViews();
        }

		#region Overrides of CmdMode

		public override void BeginMode()
        {
			// Repaints are held back during startup, and the finally block re-enables them and
			// draws once, even if a step throws.
			GlobalCore.RepaintAllViewsDisabled = true;

			try
			{
				base.BeginMode();
				// Cleared so that later property changes lead to a forced update in
				// OnPropertyChange.
				this.CurrentTopLevelCommand.DisableCommandUpdateMethod = false;

				// The first external selection group becomes active before the initial execution.
				this.CurrentTopLevelCommand.SetActiveExternalSelection(0, false);
				this.RotationalPattern.PublicExecuteInternal();

                // Attached after the first execution, so changes raised during that run are not
                // handled.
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
            // A new delegate for the same target and method matches and removes the one added in
            // BeginMode.
            CurrentCommand.PropertyChanged -=
                new PropertyChangedEventHandler(this.OnPropertyChange);

            base.EndMode(cancelCommand);
        }

        #endregion
    }
}
