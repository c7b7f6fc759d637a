using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;

namespace Teltazo.CommandModes {
    public abstract class VPGASubDPointCollectionCmdMode : AbstractSubObjectPointCollectionCmdMode {
        // holds where in the first selected hit there was edge on edge snapping
        public IwPolyEdge AngleSnapEdge { get; set; } = null;
        // holds where in the first selected hit there was edge on edge snapping
        public IwPolyEdge ParallelSnapEdge { get; set; } = null;
        /// <summary>
        /// VPGASubDPointCollectionCmdMode
        /// </summary>
        public VPGASubDPointCollectionCmdMode() : base() {
            // The mode starts waiting for the first point of a pick sequence.
            FirstPoint = true;
            if (SubDObject != null) {
                // Pixel size is taken at the bounding box centre, the 0.5 parameters on each axis.
                dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(SubDObject.WorldSpaceBoundingBox.Evaluate(0.5, 0.5, 0.5));
            }
        }

        /// <summary>
        /// BeginMode
        /// </summary>
        /// <param name="workingCommand"></param>
        public override void BeginMode(CommandWithParameters workingCommand) {
            base.BeginMode(workingCommand);
        }

        /// <summary>
        /// Ends the command
        /// </summary>
        public override void Accept() {
            Global.CommandModeController.PopCommandMode();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Allows a command to finish the operation even with explicit user commands.
        /// </summary>
        public override bool HasCommandFocusLocked() {
            return true;
        }

        public void SendSnapEdgeToEdgeCommand(IwPolyEdge edgeToModify, IwPolyEdge snapEdge) {
            // choose an orientation of the two edges based on the distance between their end points
            double dist1 = edgeToModify.StartPoint.DistanceBetween(snapEdge.StartPoint) + edgeToModify.EndPoint.DistanceBetween(snapEdge.EndPoint);
            double dist2 = edgeToModify.StartPoint.DistanceBetween(snapEdge.EndPoint) + edgeToModify.EndPoint.DistanceBetween(snapEdge.StartPoint);
            bool makeEndMatchStart = true;
            if (dist1 > dist2) {
                makeEndMatchStart = false;
            }
            SnapEdgesCmd moveEdges = new SnapEdgesCmd(SubDObject.SubDExec, edgeToModify, snapEdge, makeEndMatchStart);
            // The mesh update below skips the subdivision meshes and only forces a full update of
            // the rest.
            moveEdges.Send();
            SubDObject.Invalidate(ValidationTypes.Geometry);
            SubDModelViewManager.MeshUpdateOptions options = new SubDModelViewManager.MeshUpdateOptions();
            options.ForceFullUpdate = true;
            options.UpdateSubdivisionMeshes = false;
            SubDObject.SubDModelViewManager.UpdateMeshes(SubDObject, options);
            Global.RepaintAllViews();
        }
    }
}
