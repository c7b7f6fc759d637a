using System.Windows;
using Teltazo.Compute;
using Teltazo.Core;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGASubObjectCommands.GlobalLibrary;
using Teltazo.VPGASubObjectCommands.GlobalLibrary.TopologyOperations;
using Teltazo.VPGASubObjectCommands.GlobalLibrary.TopologyOperations.SubDOperations;
using Teltazo.VPGASubObjectCommands.Utilities;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGACoreSubD.Commands;
using Matrix = Teltazo.SolidsSharp.Core.Matrix;
using Point = Teltazo.SolidsSharp.Core.Point;
using Vector = Teltazo.SolidsSharp.Core.Vector;

namespace Teltazo.CoreSubD
{
	/// <summary>
	/// Base class which deals wtih SubD point collection commands
	/// </summary>
	public abstract class VPGASubDPointCollectionCmdMode : VPGAAbstractPointCollectionCmdMode
	{
		#region Properties

		/// <summary>
		/// Holds the edge which should be angle snapped
		/// </summary>
		public IwPolyEdge AngleSnapEdge
		{
			get;
			set;
		}

		/// <summary>
		/// Holds the edge which should be parallel snapped
		/// </summary>
		public IwPolyEdge ParallelSnapEdge
		{
			get;
			set;
		}

		#endregion

		#region Base class overrides

		public VPGASubDPointCollectionCmdMode()
		{
			// This starts collection at the first point. The one-pixel world distance is measured
			// at the model's bounding box center, but only when SubDObject exists at construction.
			FirstPoint = true;

			if (SubDObject != null)
			{
				dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(SubDObject.WorldSpaceBoundingBox.Evaluate(.5, .5, .5));
			}
		}

		public override void BeginMode(AbstractSubObjectCommand workingCommand)
		{

			base.BeginMode(workingCommand);
		}

		public override void Accept()
		{
			Global.CommandModeController.PopCommandMode();
			Global.RepaintAllViews();
		}

		public override bool HasCommandFocusLocked()
		{
			// Focus stays locked to this mode until Accept pops it from the controller.
			return true;
		}
		#endregion

		#region Custom methods
		/// <summary>
		/// This method determines the translation necessary to move edgeToModify into the position defined by snapEdge
		/// Instead of applying the difference vector directly, create a snap edge command to do the actual scene modification
		/// This is also used for angle snap
		/// </summary>
		/// <param name="edgeToModify">The edge which will ultimately be snapped based on the snapEdge data</param>
		/// <param name="snapEdge">The snap edge location which should be used for the taret</param>
		public void SendSnapEdgeToEdgeCommand(IwPolyEdge edgeToModify, IwPolyEdge snapEdge)
		{

			// The pairing with the smaller summed endpoint distance is chosen. If start-to-end
			// plus end-to-start is shorter, the edge is snapped reversed, so it does not flip
			// across itself.
			double testParallelDist = edgeToModify.StartPoint.DistanceBetween(snapEdge.StartPoint)
									  + edgeToModify.EndPoint.DistanceBetween(snapEdge.EndPoint);
			double testInvParallelDist = edgeToModify.StartPoint.DistanceBetween(snapEdge.EndPoint)
										 + edgeToModify.EndPoint.DistanceBetween(snapEdge.StartPoint);
			bool useParallelSnap = true;
			if (testParallelDist > testInvParallelDist)
			{
				useParallelSnap = false;
			}
			SnapEdgesCmd snapEdgesCmd = new SnapEdgesCmd(SubDObject.SubDExec, edgeToModify, snapEdge, useParallelSnap);
			// The created SnapEdgesCmd is sent directly.
			snapEdgesCmd.Send();
			SubDObject.Invalidate(ValidationTypes.VectorDisplay);
			SubDModelViewManager.MeshUpdateOptions mOptions = new SubDModelViewManager.MeshUpdateOptions();
			mOptions.ForceFullUpdate = true;
			// Display meshes are rebuilt fully but without subdivision meshes, so the snapped edge
			// shows at once at lower cost.
			mOptions.UpdateSubdivisionMeshes = false;
			SubDObject.SubDModelViewManager.UpdateMeshes(mOptions);
			Global.RepaintAllViews();
		}
		#endregion
	}
}
