/*
 * Wires SubD editing into the Avalonia UI as a component. The constructor registers every SubD
 * command mode first and then adds the SubD UI component. When the host asks for a top-level mode
 * for a graph node, only a SubDContainerCmd yields one. That mode is built around the node's
 * resulting SubD object, and the same object is stored as the global edit object.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.CommandModes.SubDCommandModes;
using Teltazo.CommandModes;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
	public class ComponentSubD : AbstractComponent
	{

         
        public ComponentSubD()
        {
			CreateCommandModes();
			UIComponents.Add(new UIComponentSubD());
        }

        #region Implementation of Components

        /// <summary>
        /// Returns null for any node that is not a SubDContainerCmd, so callers get no SubD mode
        /// for other node types.
        /// </summary>
        public override AbstractTopLevelCommandMode CreateTLCommandMode(Teltazo.SolidsSharp.Core.GraphNode cmd)
        {
            if (cmd is SubDContainerCmd)
            {
				// The `as` casts give null when the resulting object is not a VPGASubDObject, and
				// that null is then passed to the distributor and to EditObject unchanged.
				var obj = (cmd as SubDContainerCmd).ResultingGraphicObject as VPGASubDObject;   
				var mode = new VPGACommandModeDistributor(obj);

				// Creating the mode also switches the shared open context to edit this object, so
				// asking for a mode changes global state as a side effect.
				Global.OpenContext.GraphicObjContainer.EditObject = obj;

				return mode;
			} 
            return null;
        }


		/// <summary>
		/// Registers 41 command modes, each as a freshly constructed instance, in this fixed order;
		/// the constructor calls this before the UI component is added.
		/// </summary>
		public void CreateCommandModes()
		{
			RegisterCommandMode(new VPGAConstraintOffsetCmdMode());
			RegisterCommandMode(new VPGARelaxSelectedCmdMode());
			RegisterCommandMode(new VPGASewSelectedCmdMode());
			RegisterCommandMode(new VPGASubObjectSelectionCmdMode());
			RegisterCommandMode(new VPGASubDSubObjectSelectionCmdMode());
			RegisterCommandMode(new VPGAMeshSubObjectSelectionCmdMode());
			RegisterCommandMode(new VPGASketchSubObjectSelectionCmdMode());
			RegisterCommandMode(new VPGAImagePlaneSubObjectSelectionCmdMode());
			RegisterCommandMode(new VPGABrepSubObjectSelectionCmdMode());
			RegisterCommandMode(new VPGANormalPushCmdMode());
			RegisterCommandMode(new VPGAFaceThickenCmdMode());
			RegisterCommandMode(new VPGAFaceBevelCmdMode());
			RegisterCommandMode(new VPGAFaceSliceCmdMode());
			RegisterCommandMode(new VPGAFaceExtrudeCmdMode());
			RegisterCommandMode(new VPGASetAttributesCmdMode());
			RegisterCommandMode(new VPGASetAngleAlignCmdMode());
			RegisterCommandMode(new VPGASetLengthDistCmdMode());
			RegisterCommandMode(new VPGAInsertLoopsCmdMode());
			RegisterCommandMode(new VPGAEdgeQuickConnectCmdMode());
			RegisterCommandMode(new VPGAEdgeExtrudeCmdMode());
			RegisterCommandMode(new VPGAEdgeChamferCmdMode());
			RegisterCommandMode(new VPGACreatePolyVerticesCmdMode());
			RegisterCommandMode(new VPGAVertexExtrudeCmdMode());
			RegisterCommandMode(new VPGAQuickSliceCmdMode());
			RegisterCommandMode(new VPGAFaceHingeCmdMode());
			RegisterCommandMode(new VPGAExtendCmdMode());
			RegisterCommandMode(new VPGABridgeCmdMode());
			RegisterCommandMode(new PolyMeshCheckCommandMode());
			RegisterCommandMode(new VPGABendTransformCmdMode());
			RegisterCommandMode(new VPGATwistTranformCmdMode());
			RegisterCommandMode(new VPGATaperCmdMode());
			RegisterCommandMode(new VPGAFaceGroupWithAngleCmdMode());
			RegisterCommandMode(new VPGACurveDeformCmdMode());
			RegisterCommandMode(new VPGASymmetryCmdMode());
			RegisterCommandMode(new VPGAEditSymmetryPlaneCmdMode());
			RegisterCommandMode(new VPGACircleConstraintCmdMode());
			RegisterCommandMode(new VPGALevelOfDetailCmdMode());
			RegisterCommandMode(new VPGAImportReferenceSurfaceCmdMode());
			RegisterCommandMode(new VPGAOverrideConstraintCmdMode());
			RegisterCommandMode(new VPGCurveSelectedCmdMode());
			RegisterCommandMode(new VPGASelectCreasesCmdMode());	

		}
		#endregion
	}
}
