/*
 * Plugs subdivision-surface editing into the host's component system. Construction adds one
 * subdivision UI component. CreateTLCommandMode answers only a CreateSubDCommand: it wraps the
 * command's resulting object in a distributor mode and makes that object the open context's edit
 * object. CreateCommandModes registers one fresh instance of each editing mode, in listed order.
 */
using Teltazo.CoreSubD;
using Teltazo.CoreSubD.SubDCommandModes;
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFCommon;

namespace Teltazo.WPFSubD
{
	public class ComponentSubD : AbstractComponent
	{ 
		public ComponentSubD()
		{
			UIComponents.Add(new UIComponentSubD());
		}
		
		public override AbstractTopLevelCommandMode CreateTLCommandMode(AbstractTopLevelCommand cmd)
		{
			// Any other command falls to the else branch and gets null, so this component supplies
			// no mode for it.
			if (cmd is CreateSubDCommand)
			{
				// The `as` casts yield null when the result is not a VPGASubDObject, and that null
				// is passed on unchanged to the distributor and edit object.
				VPGASubDObject subD = (cmd as CreateSubDCommand).ResultingGraphicObject as VPGASubDObject;
				VPGACommandModeDistributor distributor = new VPGACommandModeDistributor(subD);
				// Besides returning the distributor, this switches the shared open context so the
				// newly created object is the one being edited.
				Global.OpenContext.GraphicObjContainer.EditObject = subD;
				return distributor;
			}
			else
				return null;
		}
		
		/// <summary>
		/// Each call below constructs a new mode instance, so every registration gets its own
		/// object.
		/// </summary>
		public override void CreateCommandModes()
		{
			RegisterCommandMode(new VPGAConstraintOffsetCmdMode());
			RegisterCommandMode(new VPGARelaxSelectedCmdMode());
			RegisterCommandMode(new VPGASewSelectedCmdMode());
			RegisterCommandMode(new VPGASubObjectSelectionCmdMode());
			RegisterCommandMode(new VPGANormalPushCmdMode());
			RegisterCommandMode(new VPGAFaceThickenCmdMode());
			RegisterCommandMode(new VPGAFaceBevelCmdMode());
			RegisterCommandMode(new VPGAFaceSliceCmdMode());
			RegisterCommandMode(new VPGAFaceExtrudeCmdMode());
			RegisterCommandMode(new VPGAFaceInsetCmdMode());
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
			RegisterCommandMode(new VPGASymmetryCmdMode());
			RegisterCommandMode(new VPGAEditSymmetryPlaneCmdMode());
			RegisterCommandMode(new VPGACircleConstraintCmdMode());
			RegisterCommandMode(new VPGAConeConstraintCmdMode());
			RegisterCommandMode(new VPGALevelOfDetailCmdMode());
			RegisterCommandMode(new VPGAImportReferenceSurfaceCmdMode());
			RegisterCommandMode(new VPGAOverrideConstraintCmdMode());
			RegisterCommandMode(new VPGCurveSelectedCmdMode());
			RegisterCommandMode(new VPGASelectCreasesCmdMode());
		}
	}
}
