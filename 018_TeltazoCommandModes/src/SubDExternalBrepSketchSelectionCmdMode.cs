/*
 * Round-trips the sketch selection held in a SubD container's ExternalSelection2 through the
 * current command; the container is the parent of the command's parent VPGASubDObject. BeginMode
 * swaps the command's selection for a new one built from ExternalSelection2. EndMode, unless
 * cancelled, swaps ExternalSelection2 for one built from the command's selection and invalidates
 * the container's geometry so it recomputes. Old selections are disposed before being replaced,
 * and EndMode disposes the command after the base class ends the mode.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    public class SubDExternalBrepSketchSelectionCmdMode : ExternalSelectionCmdMode
    {
        public SubDExternalBrepSketchSelectionCmdMode(AbstractTopLevelCommand command) : base(command)
        {

        }

        public override void BeginMode()
        {
            base.BeginMode();
            // When the command has no selection, nothing is loaded from the container and the
            // selection stays null.
            if (CurrentCommand.ExternalSelection != null)
            {
                SubDContainerCmd subDContainer = (CurrentCommand.Parent as VPGASubDObject).Parent as SubDContainerCmd;

                CurrentCommand.ExternalSelection?.Dispose();

                CurrentCommand.ExternalSelection = new(subDContainer.ExternalSelection2);
                CurrentCommand.UpdateAllCommandSelectionLists();
            }            
            Global.RepaintAllViews();
        }

        public override void EndMode(bool cancelCommand = false)
        {
            if (cancelCommand == false)
            {
                var subDContainer = (CurrentCommand.Parent as VPGASubDObject).Parent as SubDContainerCmd;
                if (subDContainer.ExternalSelection2 != null)
                {
                    subDContainer.ExternalSelection2.Dispose();
                    subDContainer.ExternalSelection2 = null;
                }
                subDContainer.ExternalSelection2 = new(CurrentCommand.ExternalSelection);
                subDContainer.Invalidate(ValidationTypes.Geometry);
                subDContainer.UpdateCommandIfInvalid();
            }
            base.EndMode(cancelCommand);
            CurrentCommand?.Dispose();
            Global.RepaintAllViews();
        }


    }
}
