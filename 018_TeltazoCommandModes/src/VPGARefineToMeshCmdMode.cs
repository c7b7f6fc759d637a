using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;
using Teltazo.SubCommands;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Mode that builds and sends a RefineToMeshCmd.
    /// </summary>
    public class VPGARefineToMeshCmdMode : VPGATopLevelObjects.VPGACommandModeDistributor.VPGAEditableCommandCmdMode<RefineToMeshCmd>
    {

        /// <summary>
        /// Constructor.
        /// </summary>
        public VPGARefineToMeshCmdMode() : base()
        {
        }

        private IwAxis2Placement LastTransform
        {
            get;
            set;
        }

        /// <summary>
        /// Override for ending this mode.
        /// </summary>
        /// <param name="cancelCommand">True if we want to cancel current command.</param>
        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
        }

        /// <summary>
        /// Override for MouseDown.
        /// </summary>
        /// <param name="mData">Mouse data.</param>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            // The press point and the last move point both start at the press position, so the
            // first drag step from here measures zero.
            base.MouseDownPt = new IwVector2d(mData.X, mData.Y);
            base.LastMouseMove = new IwVector2d(mData.X, mData.Y);
        }

        /// <summary>
        /// Override for MouseUp.
        /// </summary>
        /// <param name="mData">Mouse data.</param>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            // Release only clears the held flag; no command is sent from here.
            base.MouseButtonHeld = false;
        }

        /// <summary>
        /// Override for OnCommandPropChange.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="propChangeArg">Property change arguments.</param>
        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            base.OnCommandPropChange(sender, propChangeArg);
        }

        /// <summary>
        /// Override for rendering.
        /// </summary>
        /// <param name="viewport">Viewport that should be rendered.</param>
        public override void Render(Viewport viewport)
        {
            base.Render(viewport);
        }

        protected override GeomOperationTypes SendNewCommand()
        {
            // A fresh command is built on every send, so settings from an earlier send don't carry
            // over into this one.
            base.WorkingCommand = CreateCommand();
            if(GeomObject.ReferenceGeometry != null)
            {
                // Only one refinement pass is requested when reference geometry exists; otherwise
                // the count keeps whatever CreateCommand set.
                base.WorkingCommand.NumberRefinements = 1;
            }
            var retcode = WorkingCommand.Send();
            // The repaint comes after Send so the main window draws the result of the command that
            // just ran.
            GlobalCore.UICallback.RepaintMainWindow();
            return retcode;
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            base.BeginMode(workingCommand);
        }

    }
}
