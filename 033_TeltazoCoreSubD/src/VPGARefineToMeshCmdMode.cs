/*
 * Builds a RefineToMeshCmd for the current geometry object and sends it, with most mode behaviour
 * inherited from VPGAEditableCommandCmdMode. The mouse handlers only record the press point and
 * clear a held flag, and mouse movement does nothing. SendNewCommand creates the command, sets
 * refinements to one when reference geometry exists, sends it and repaints the main window.
 */
using Teltazo.SolidsSharp.Geom;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.NURBSInterface;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;
using Teltazo.VPGATopLevelObjects.ObjectPrimitives;
using Teltazo.VPGATopLevelObjects.ObjectPrimitives.Geometry.NURBS_SS;
using Teltazo.VPGATopLevelObjects.Viewing.EditingViews;
using Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;

namespace Teltazo.CoreSubD
{    
    /// <summary>
    /// Document Modelling >> Transform >> SubD >>   Refine SubD to mesh mode
    /// </summary>
    public class VPGARefineToMeshCmdMode : VPGAEditableCommandCmdMode<RefineToMeshCmd>
    {
        private IwAxis2Placement LastTransform { get; set; }

        public VPGARefineToMeshCmdMode()
            : base()
        {
        }

        public bool MouseButtonHeld { get; set; }

        /// <summary>
        /// Reports that this mode supplies no gizmos.
        /// </summary>
        public override bool HasGizmos()
        {
            return false;
        }

        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
        }

        /// <summary>
        /// Stores the press point in MouseDownPt and lastMouseMove and its X in lastX;
        /// SendNewCommand reads none of them.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            this.MouseDownPt = new IwVector2d(mData.X, mData.Y);
            lastX = mData.X;
            lastMouseMove = new IwVector2d(mData.X, mData.Y);
        }

        IwVector2d lastMouseMove;
        public double lastLineParam;

        double lastX;

        /// <summary>
        /// Only clears MouseButtonHeld; releasing the button sends no command.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            MouseButtonHeld = false;
        }

        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            base.OnCommandPropChange(sender, propChangeArg);
        }

        public override void MouseMove(object sender, IwMouseData mData)
        {

        }

        public IwVector2d MouseDownPt { get; private set; }

        public override void Render(Viewport viewport)
        {
            base.Render(viewport);

            if (Global.PlatformSettings.DisplayCommandModeHelp)
            {
            }
        }

        protected override GeomOperationTypes SendNewCommand()
        {
            // Each call replaces WorkingCommand with a new command from CreateCommand.
            WorkingCommand = CreateCommand();
            if (this.GeomObject.ReferenceGeometry != null)
            {
                // With reference geometry present the refinement count is forced to 1; otherwise
                // the value CreateCommand gave is kept.
                WorkingCommand.NumberRefinements = 1;

            }
            GeomOperationTypes ret = WorkingCommand.Send();
            // Repaints after Send so the main window shows the result before the operation type is
            // returned.
            VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
            return ret;
        }

        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            base.BeginMode(workingCommand);
        }
    }
}
