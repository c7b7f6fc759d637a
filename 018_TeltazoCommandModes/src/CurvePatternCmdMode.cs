/*
 * Drives interactive editing of a curve pattern command. BeginMode runs the command once while
 * repaints are held back, then attaches OnPropertyChange to the command's PropertyChanged event,
 * and EndMode detaches it. On each property change the handler sets the previous brep operand's
 * visibility, clears suppressions when the instance layout changes, and forces the command and the
 * commands after it to update. It then repaints. The O and P keys toggle flags on the command, and
 * the event still goes on to the base mode.
 */
using Avalonia.Input;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using System.ComponentModel;

namespace Teltazo.CommandModes
{
    public class CurvePatternCmdMode : AbstractAxisSelectionOperationCmdMode<CurvePatternCmd>
    {
        public CurvePatternCmd CurvePattern
        {
            // The as-cast yields null when CurrentCommand is not a CurvePatternCmd, and the
            // members below use the result without a null check.
            get => CurrentCommand as CurvePatternCmd;
            set => CurrentCommand = value;
        }

        public CurvePatternCmdMode(CurvePatternCmd optExistingRevolveCommand, bool isNewCommand = false) : base(optExistingRevolveCommand, isNewCommand)
        {
            // The reassignment runs only when a command was passed, so a null argument leaves
            // whatever the base constructor set up.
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
                // operation it is hidden. Only this property name triggers the object viewer
                // refresh.
                if (this.CurvePattern.PostCreationOperation == IwPostCreationOperation.NoOperations)
                {
                    AbstractTopLevelCommand prevBrepOperand =
                        this.CurvePattern.FindPreviousBrepOperandInPart(this.CurvePattern.OwningPart);

                    if ((prevBrepOperand != null))
                    {
                        prevBrepOperand.IsNodeVisible = true;
                    }
                }
                else
                {
                    AbstractTopLevelCommand prevBrepOperand =
                        this.CurvePattern.FindPreviousBrepOperandInPart(this.CurvePattern.OwningPart);

                    if ((prevBrepOperand != null))
                    {
                        prevBrepOperand.IsNodeVisible = false;
                    }
                }

                GlobalCore.UICallback.RefreshObjectViewer();
            }

            // Count and MirrorPattern change which instances exist, so earlier suppression indices
            // are cleared instead of being carried over.
            if (propChangeArg.PropertyName == "Count" ||
                propChangeArg.PropertyName == "MirrorPattern")
            {
                // suppressions reset
                this.CurvePattern.SuppressionIndices.ReSet();
            }

            // While DisableCommandUpdateMethod is set, a change only causes a repaint. Otherwise
            // the command is revalidated, the commands below it in the stack are updated, and it
            // is made visible.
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
        /// A curve pattern has a single suppression list, so only index1 is stored and index2 is
        /// ignored.
        /// </summary>
        public override void AddSuppressionIndices(int index1, int index2)
        {
            this.CurvePattern.SuppressionIndices.Add(index1);
        }

        public override void KeyDownTopLevel(object sender, KeyEventArgs e)
        {
            CurvePatternCmd rotationalPattern = this.CurvePattern;

            // Starts unhandled so that keys this mode does not claim are left for the base mode,
            // which is called for every key, including O and P.
            e.Handled = false;

            if (e.Key == Key.O)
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
            CurvePatternCmd rotationalPattern = this.CurvePattern;

            // Recomputes only if the command reports itself invalid, then invalidates everything
            // downstream before repainting.
            rotationalPattern.UpdateCommandIfInvalid();
            this.CurrentCommand.NotifyForward(Notification.InvalidateAll);
            Global.RepaintAllViews();
        }

		#region Overrides of CmdMode

		public override void BeginMode()
        {
			// Repaints stay suppressed while the mode starts, and the finally block re-enables
			// them and draws once, even if a step throws.
			GlobalCore.RepaintAllViewsDisabled = true;

			try
			{
				base.BeginMode();
				// Cleared so that later property changes reach UpdateMyCommandByForce through
				// OnPropertyChange.
				this.CurrentTopLevelCommand.DisableCommandUpdateMethod = false;

				this.CurrentTopLevelCommand.SetActiveExternalSelection(0, false);
				this.CurvePattern.PublicExecuteInternal();

                // Attached after the initial execution, so property changes raised during that run
                // do not reach OnPropertyChange.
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
            // A freshly created delegate removes the earlier one because delegates with the same
            // target and method compare equal.
            CurrentCommand.PropertyChanged -=
                new PropertyChangedEventHandler(this.OnPropertyChange);

            base.EndMode(cancelCommand);
        }

        #endregion
    }
}
