/*
 * Runs an interactive command mode that builds a subdivision-surface cone. BeginMode configures a
 * CreateConeCmd with default sizes chosen by model units, subscribes to its property changes,
 * starts the base point-collection mode with it, and sends it at once through FinishCommand. Later
 * property edits invalidate the object and update the command, unless PropertyChangeDisabled is
 * set. EndMode unsubscribes, pops this mode, and then either opens the object for editing or, on
 * cancel, disposes its first input and disables editing.
 */
using Teltazo.VPGASubObjectCommands;
using SSCore = Teltazo.SolidsSharp.Core;
using SSBrep = Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;

namespace Teltazo.CoreSubD
{
    public class VPGASubDConePrimitiveCmdMode : VPGASubDPointCollectionCmdMode
    {
        public CreateConeCmd CreateConeCommand { get; set; }
        public VPGASubDConePrimitiveCmdMode()
            : base ()
        {
        }

        SSCore.IwAxis2Placement LastTransform { get; set; }
        protected bool PropertyChangeDisabled { get; set; }

        public override string ToString()
        {
            return "Cone Creation";
        }

        public override void SendCommand()
        {
            // CreateConeCommand is only set between BeginMode and EndMode, so calling this outside
            // that span dereferences null.
            CreateConeCommand.Send();
        }

        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                // Help text is drawn only in the active viewport, at screen offset 5, 30.
                Viewport.DrawHelpStringsOnScreen(new string[] { "Adjust Cone Parameters",
                                                                "Right Click to Accept" },
                                                                5, 30, Global.PlatformSettings.TextColor);
            }
        }

        public void FinishCommand()
        {
            SendCommand();
            SelectedPoints.ReSet();
            SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();

            SubDObject.HideEdges = false;
            SubDObject.HighlightSubDMesh = false;
            SubDObject.ObjectOffset = ObjectOffsetType.OffsetByModelPosition;
            SubDObject.Invalidate();

            SelectedPoints.ReSet();
            // Clearing the flag lets later edits reach the update path in OnCommandPropChange.
            PropertyChangeDisabled = false;
            Global.RepaintAllViews();
        }

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (!PropertyChangeDisabled && SubDObject != null)
            {
                SubDObject.Invalidate();
                CreateConeCommand.Update();
            }
            // The repaint and zoom run even when the update was skipped.
            Global.RepaintAllViews();
            Global.ActiveViewport.Zoom(false, false);
        }

        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // Defaults scale from this base size: 10 gives bottom radius 10, top radius 5 and
            // height 20, while millimetre models use 100, giving 100, 50 and 200.
            double onePercentWorldSize = 10;
            if (Global.OpenContext.ModelUnits == SSBrep.IwUnits.MM)
            {
                onePercentWorldSize = 100;
            }

            CreateConeCommand = new CreateConeCmd(SubDExec);
            CreateConeCommand.BottomRadius = new SSCore.Distance(SSCore.DistanceUnits.Model, onePercentWorldSize);
            CreateConeCommand.TopRadius = new SSCore.Distance(SSCore.DistanceUnits.Model, onePercentWorldSize / 2.0);
            CreateConeCommand.ZHeight = new SSCore.Distance(SSCore.DistanceUnits.Model, onePercentWorldSize * 2.0);

            CreateConeCommand.ConcentricSegments = 2;
            CreateConeCommand.ZSegments = 4;
            CreateConeCommand.NumSides = 8;

            CreateConeCommand.StartAngle = 0.0;
            CreateConeCommand.EndAngle = 360.0;

            CreateConeCommand.XPosition = new SSCore.Distance(SSCore.DistanceUnits.Model, 0.0);
            CreateConeCommand.YPosition = new SSCore.Distance(SSCore.DistanceUnits.Model, 0.0);
            CreateConeCommand.ZPosition = new SSCore.Distance(SSCore.DistanceUnits.Model, 0.0);

            CreateConeCommand.RelativePosition = IwRelativePrimitivePosition.RelativeToTransform;
            CreateConeCommand.Placement = new SSCore.IwAxis2Placement(false);

            // This subscription is removed in EndMode, so each BeginMode must be paired with one
            // EndMode or the handler would fire more than once per change.
            CreateConeCommand.PropertyChanged += OnCommandPropChange;

            base.BeginMode(CreateConeCommand);

            FinishCommand();

            Global.RepaintAllViews();
            Global.ActiveViewport.Zoom(false, false);
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // Unsubscribing must come before the reference is cleared, since the handler can't be
            // detached afterwards.
            CreateConeCommand.PropertyChanged -= OnCommandPropChange;
            CreateConeCommand = null;
            Global.CommandModeController.PopCommandMode(false, false);

            if (SubDObject != null)
            {
                if (!cancelCommand)
                {
                    SubDObject.Edit(EditOptionsFlags.None);
                }
                else
                {
                    // On cancel, the object's first input is disposed and editing is turned off
                    // instead of opening an edit session.
                    SubDObject.GetInputs()[0].Dispose();
                    GlobalFramework.UICallback.DisableEditing();
                }
            }
        }

        public double RecomputeRadius()
        {
            var extents = SubDObject.LocalBoundingBox;
            double pixelSize = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(extents.Evaluate(0.5, 0.5, 0.5));

            // Returns a world-space size that stays a fixed number of pixels on screen: GizmoSize
            // 50 and a pixel size of 0.1 at the box centre give 2 × 50 × 0.1 = 10.
            return (2.0 * Global.PlatformSettings.GizmoSize * pixelSize);
        }
    }
}
