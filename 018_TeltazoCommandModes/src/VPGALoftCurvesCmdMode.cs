/*
 * Edits a loft-through-curves command whose profiles are picked into an external selection list.
 * The constructor reuses a given LoftCurvesCmd or creates a new one on the part returned for
 * geometry creation. BeginMode makes sure a selection list exists, activates entry 0, subscribes
 * to property changes and executes once, so the result shows immediately. Each mouse-up and each
 * property change re-runs the command, and E toggles end capping.
 */
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Avalonia.Input;

namespace Teltazo.CommandModes
{
    public class VPGALoftCurvesCmdMode : ExternalSelectionCmdMode
    {
        public LoftCurvesCmd LoftCommand
        {
            get { return CurrentCommand as LoftCurvesCmd; }
            set { CurrentCommand = value; }
        }

        public override void KeyDownTopLevel(object sender, KeyEventArgs e)
        {
            LoftCurvesCmd t = CurrentCommand as LoftCurvesCmd;
            e.Handled = false;

            // After CapEnds is toggled, E still reaches the base handler, just as other keys do.
            if (e.Key == Key.E)
            {
                t.CapEnds = !t.CapEnds;
                e.Handled = true;
            }

            base.KeyDownTopLevel(sender, e);
        }

        public VPGALoftCurvesCmdMode(LoftCurvesCmd optExistingCommand)
            : base(optExistingCommand)
        {
            if (optExistingCommand != null)
            {
                CurrentCommand = optExistingCommand;
            }
            else
            {
                var sb = Global.OpenContext.GetPartForGeometryCreation(null);
                CurrentCommand = new LoftCurvesCmd(sb, null);
            }
        }

        public override void Render(Viewport viewport)
        {
            base.Render(viewport);
            if (Global.PlatformSettings.DisplayCommandModeHelp &&
                (viewport == Global.ActiveViewport))
            {
                string s1 = "Right Click to Accept";
                Viewport.DrawHelpStringsOnScreen(new string[] { s1 }, 5, 30, Global.PlatformSettings.TextColor);
            }
        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
            // The base handles the click first, so the loft is re-executed with whatever state the
            // base left.
            base.MouseUp(sender, mData);
            LoftCommand.PublicExecuteInternal();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Any property change, whichever property it is, re-snaps the gizmos and forces a command
        /// update.
        /// </summary>
        public void OnPropertyChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            SnapGizmoPlacements();
            UpdateMyCommandByForce();
        }

        public override void BeginMode()
        {
            base.BeginMode();
            // The picks go to the command's one selection list, "Lofting Profiles".
            LoftCommand.ExternalSelection ??= new ExternalSelectionsList();
            LoftCommand.SetActiveExternalSelection(0);

            CurrentCommand.PropertyChanged += OnPropertyChange;
            // The resulting part is made visible before the first execution, so the loft appears
            // as soon as the mode starts.
            LoftCommand.ResultingPartBrep.IsNodeVisible = true;
            LoftCommand.PublicExecuteInternal();
            Global.RepaintAllViews();
        }

        public override void EndMode(bool cancelCommand)
        {
            // The handler added in BeginMode is removed before base.EndMode runs.
            CurrentCommand.PropertyChanged -= OnPropertyChange;
            base.EndMode(cancelCommand);
        }
    }
}
