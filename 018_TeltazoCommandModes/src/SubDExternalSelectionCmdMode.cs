/*
 * Round-trips a SubD container's ExternalSelection through the current command; the container is
 * the parent of the command's parent VPGASubDObject. BeginMode replaces the command's selection
 * with a new one built from the container's. On accept, EndMode replaces the container's selection
 * with one built from the command's, then invalidates geometry and calls UpdateCommandIfInvalid so
 * the container recomputes. Each old selection is disposed before replacement, and the command
 * itself is disposed once the base EndMode has run.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    public class SubDExternalSelectionCmdMode : ExternalSelectionCmdMode
    {
        public SubDExternalSelectionCmdMode(AbstractTopLevelCommand command) : base(command)
        {
            
        }

        public override void BeginMode()
        {
            base.BeginMode();
            // Only a command that already holds a selection is reloaded from the container.
            if (CurrentCommand.ExternalSelection != null)
            { 
                SubDContainerCmd subDContainer = (CurrentCommand.Parent as VPGASubDObject).Parent as SubDContainerCmd;

                CurrentCommand.ExternalSelection?.Dispose();

                CurrentCommand.ExternalSelection = new(subDContainer.ExternalSelection);
                CurrentCommand.UpdateAllCommandSelectionLists();
            }
            Global.RepaintAllViews();
        }

        public override void EndMode(bool cancelCommand = false)
        {
            if (cancelCommand == false)
            {
                var subDContainer = (CurrentCommand.Parent as VPGASubDObject).Parent as SubDContainerCmd;
                if (subDContainer.ExternalSelection != null)
                {
                    subDContainer.ExternalSelection.Dispose();
                    subDContainer.ExternalSelection = null;
                }
                subDContainer.ExternalSelection = new(CurrentCommand.ExternalSelection);
                subDContainer.Invalidate(ValidationTypes.Geometry);
                subDContainer.UpdateCommandIfInvalid();
            }
            base.EndMode(cancelCommand);
            CurrentCommand?.Dispose();
            Global.RepaintAllViews();
        }


    }
}
