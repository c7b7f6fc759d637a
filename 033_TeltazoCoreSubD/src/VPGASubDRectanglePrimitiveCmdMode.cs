/*
 * Runs a mode that creates a rectangular SubD primitive through a CreateRectangleCmd whose
 * properties drive the mesh. BeginMode builds the command with a default size, one segment per
 * side, zero position and lower-left anchoring, hands it to the base mode, and sends it at once
 * through FinishCommand so a rectangle exists before any edit. Later property changes rebuild the
 * mesh through Update. EndMode detaches the handler, pops the mode, and either opens the object
 * for editing or, on cancel, disposes its first input.
 */
using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CoreSubD
{
    public class VPGASubDRectanglePrimitiveCmdMode : VPGAAbstractPointCollectionCmdMode
    {
        /// <summary>
        /// When true, OnCommandPropChange ignores property changes; FinishCommand clears it after
        /// sending.
        /// </summary>
        protected bool PropertyChangeDisabled { get; set; }
        public CreateRectangleCmd CreateRectangleCommand { get; set; }


        public VPGASubDRectanglePrimitiveCmdMode()
        {

        }


        public override string ToString()
        {
            return "Box Creation:";
        }

        public override void SendCommand()
        {
            double measures = Math.Abs(CreateRectangleCommand.XLength.InUniversal()) + Math.Abs(CreateRectangleCommand.YWidth.InUniversal());

            CreateRectangleCommand.Send();
        }

        public override void Render(VPGATopLevelObjects.Viewport viewport)
        {
            // Help strings go only to the active viewport.
            if (viewport == Teltazo.VPGATopLevelObjects.Global.ActiveViewport)
                Viewport.DrawHelpStringsOnScreen(new string[] {
                                                            "Adjust Box Parameters",
                                                            "Right Click to Accept",
                                                            },
                5, 30, VPGATopLevelObjects.Global.PlatformSettings.TextColor);


            double epsilon = 1e-6 * (1 + Math.Abs(CreateRectangleCommand.XLength.InUniversal()) + Math.Abs(CreateRectangleCommand.YWidth.InUniversal()));


        }

        /// <summary>
        /// Sends the command, then gives the control mesh unique IDs and resets display flags so
        /// the new mesh shows edges and vertices with no highlight and no offset.
        /// </summary>
        public void FinishCommand()
        {

            SendCommand();


            SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();

            this.SubDObject.HideEdges = false;
            this.SubDObject.HideVertices = false;
            this.SubDObject.HighlightSubDMesh = false;

            SubDObject.ObjectOffset = ObjectOffsetType.NONE;

            SubDObject.Invalidate(ValidationTypes.EVSubDAll);

            this.PropertyChangeDisabled = false;
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }

        /// <summary>
        /// Rebuilds the rectangle on each grid edit, after invalidating the object; skipped while
        /// disabled or when there is no SubD object.
        /// </summary>
        public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeDisabled)
                return;
            if (SubDObject == null)
                return;

            SubDObject.Invalidate(ValidationTypes.EVSubDAll);
            this.CreateRectangleCommand.Update();

            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
            Teltazo.VPGATopLevelObjects.Global.ActiveViewport.Zoom(false, false);
        }


        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {

            m_selectedPoints.Clear();

            // A command left from an earlier run is disposed before the new one replaces it.
            if (CreateRectangleCommand != null)
                CreateRectangleCommand.Dispose();

            // Default side length in universal units: 10, or 100 when the model units are meters.
            double bigNumber = 10;

            if (Teltazo.VPGATopLevelObjects.Global.OpenContext.ModelUnits == IwUnits.Meters)
                bigNumber = 100;


            CreateRectangleCommand = new CreateRectangleCmd(SubDExec);
            CreateRectangleCommand.XLength = new Distance(DistanceUnits.UNIVERSAL, bigNumber);
            CreateRectangleCommand.YWidth = new Distance(DistanceUnits.UNIVERSAL, bigNumber);
            CreateRectangleCommand.XSegments = 1;
            CreateRectangleCommand.YSegments = 1;
            CreateRectangleCommand.XPosition = new Distance(DistanceUnits.UNIVERSAL, 0);
            CreateRectangleCommand.YPosition = new Distance(DistanceUnits.UNIVERSAL, 0);
            CreateRectangleCommand.ZPosition = new Distance(DistanceUnits.UNIVERSAL, 0);
            CreateRectangleCommand.RelativeRectanglePosition = IwRelativeRectanglePosition.kRelLowerLeft;
            CreateRectangleCommand.Placement = new IwAxis2Placement(false);

            // Attached before base.BeginMode and FinishCommand, so edits made from then on reach
            // OnCommandPropChange.
            CreateRectangleCommand.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);

            base.BeginMode(CreateRectangleCommand);

            FinishCommand();

            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
            Teltazo.VPGATopLevelObjects.Global.ActiveViewport.Zoom(false, false);

        }
        public override void EndMode(bool cancelCommand = false)
        {
            // The handler is detached before the command reference is dropped, so later changes to
            // that command do not reach this mode.
            CreateRectangleCommand.PropertyChanged -= OnCommandPropChange;

            CreateRectangleCommand = null;

            Teltazo.VPGATopLevelObjects.Global.CommandModeController.PopCommandMode(false, false);



            if (SubDObject != null)
            {
                // Accepting opens the object for editing; cancelling disposes the object's first
                // input and turns editing off in the UI.
                if (!cancelCommand)
                {
                    SubDObject.Edit(EditOptionsFlags.EO_None);
                }
                else
                {
                    SubDObject.GetInputs()[0].Dispose();

                    GlobalFramework.UICallback.DisableEditing();
                }
            }



        }

        /// <summary>
        /// Pausing only redraws; the command and its handler stay in place.
        /// </summary>
        public override void PauseMode()
        {
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }

    }
}
