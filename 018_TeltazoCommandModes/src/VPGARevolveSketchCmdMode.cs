/*
 * Interactive mode that revolves a sketch. It either edits an existing RevolveSketchCmd or creates
 * a new one in the part chosen for geometry creation. BeginMode runs the command once with
 * repaints held off and subscribes to its property changes; EndMode unsubscribes. Keys R and E
 * toggle direction and end capping, and mouse movement picks a boolean target first, then the
 * sketch, then construction lines.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Avalonia.Input;
using System.Collections.Generic;

namespace Teltazo.CommandModes
{
    public class VPGARevolveSketchCmdMode : BrepSketchBasedCmdModes
    {
        /// <summary>
        /// Passing the existing command to the base lets an edit session reuse it; when null, a
        /// fresh command is built below.
        /// </summary>
        public VPGARevolveSketchCmdMode(VPGASketchObject sketchObject, RevolveSketchCmd optExistingRevolveCommand) : base(optExistingRevolveCommand)
        {
            if (optExistingRevolveCommand != null)
            {
                CurrentCommand = optExistingRevolveCommand;
            }
            else
            {
                // The sketch's owning part is handed to the open context, which picks the part
                // that will own the new revolve.
                GraphNode owner = Global.OpenContext.GetPartForGeometryCreation(sketchObject.ContainerCmd.OwningPart);

                CurrentCommand = new RevolveSketchCmd(owner, sketchObject);
            }
        }

        public RevolveSketchCmd RevolveSketch 
        { 
            get
            {
                return CurrentCommand as RevolveSketchCmd;
            }
            set
            {
                CurrentCommand = value;
            }
        }

        public override void KeyDownTopLevel(object sender, KeyEventArgs e)
        {
            RevolveSketchCmd revolve = CurrentCommand as RevolveSketchCmd;
            // Reset first so that only R or E mark the key handled. The base handler still runs
            // afterwards and sees that flag.
            e.Handled = false;
            if (e.Key == Key.R)
            {
                revolve.ReverseDirection = !revolve.ReverseDirection;
                e.Handled = true;
            }
            else if (e.Key == Key.E)
            {
                revolve.CapEnds = !revolve.CapEnds;
                e.Handled = true;
            }
            base.KeyDownTopLevel(sender, e);
        }

        public override void UpdateMyCommandByForce()
        {
            // Invalidating before UpdateCommandIfInvalid forces the update to recompute; without
            // it the update could find nothing invalid and skip.
            RevolveSketch.Invalidate(ValidationTypes.None | ValidationTypes.None | ValidationTypes.None);
            RevolveSketch.UpdateCommandIfInvalid();
            CurrentCommand.NotifyForward(Notification.InvalidateAll);
            Global.RepaintAllViews();
        }

        public override void MouseMoveXY(int screenX, int screenY, bool leftButtonPressed)
        {
            // With no open context nothing is picked. A successful boolean-target pick ends
            // handling before other hits are cleared.
            if (Global.OpenContext != null)
            {
                if (PickBooleanTarget(screenX, screenY))
                {
                    return;
                }
            }
            else
            {
                return;
            }
        
            Global.ClearSelectionHits();
            bool prevSelectionHit = false;
        
            // A hit on the sketch takes precedence: construction lines are tested only when the
            // sketch was not hit.
            if(SketchObj != null)
            {
                if(SketchObj.Pick(screenX, screenY))
                {
                    prevSelectionHit = true;
                }
            }

            bool repaint = false;

            if (!prevSelectionHit)
            {
                IEnumerable<AbsGeometricObject> geoms = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree();
                foreach (var geom in geoms)
                {

                    if (geom is VPGAConstructionLine)
                    {
                        VPGAConstructionLine constLine = geom as VPGAConstructionLine;
                        // Only visible, selectable construction lines are picked, and every such
                        // line is tested, not just the first hit.
                        if (constLine.IsNodeVisible && constLine.IsNodeSelectable && constLine.Pick(screenX, screenY, constLine))
                        {
                            prevSelectionHit = true;
                        }
                    }
                }
            }
        
            if(prevSelectionHit)
            {
                // The closest of the hits recorded since ClearSelectionHits becomes the hover
                // target.
                Global.HitUnderMouse = Global.GetClosestSelectionHit();
            }
            else
            {
                Global.HitUnderMouse = null;
            }
        
            if(repaint)
            {
                Global.RepaintAllViews();
            }
        }

        public override void BeginMode()
        {
            // Repaints are suppressed during setup and re-enabled in finally, so a throwing setup
            // still restores repainting and draws once.
            GlobalCore.RepaintAllViewsDisabled = true;

            try
            {
                base.BeginMode();
                CurrentTopLevelCommand.SetActiveExternalSelection(EXTERNAL_GEOMETRY_SELECTION.EGS_CLOSED, false);

                RevolveSketch.PublicExecuteInternal();

                CurrentCommand.PropertyChanged += OnPropertyChange;
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
        }

        public override void EndMode(bool cancelCommand)
        {
            // Removes the handler added in BeginMode before the base ends the mode.
            RevolveSketch.PropertyChanged -= OnPropertyChange;

            base.EndMode(cancelCommand);
        }
    }
}
