/*
 * Builds the add-in's SolidWorks command menus and two flyout buttons: retopology, reference-mesh,
 * dialog and alignment groups under a shared drop-down title. Each group builder asks CmdGrpMgr
 * for a group, adds items in display order with spacers between clusters, then calls
 * FinalizeGroup. Items bind to callbacks by name string. Many strings carry a command label as an
 * argument, such as "ExecuteCommand(label)", so one handler method name serves many items, told
 * apart by the label in parentheses. The flyout callbacks fill their flyout groups from iCmdMgr
 * only once. Their paired Enable methods enable a flyout button when any of the commands they
 * check is enabled.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorksTools;
using SolidWorksTools.File;

using Teltazo.VPGASubObjectCommands.Resources.Images;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObject;

namespace SolidWorksImporter
{
	public partial class SwAddin : SolidWorks.Interop.swpublished.ISwAddin, SolidWorks.Interop.swpublished.ISwComFeature
	{
		/// <summary>
		/// Adds the retopo menu using the CommandGroupManager helper class
		/// </summary>
		/// <returns>the retopo menu CommandGroup object</returns>
		private CommandGroup AddRetopoMenu()
		{
			// The group path joins the drop-down title and the retopo group title with a
			// backslash, placing this group as a sub-menu under the shared drop-down; "RE Tools"
			// is passed as the second argument. Items appear in the order they are added below.
			CommandGroup group = CmdGrpMgr.CreateCommandGroup(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UI_DropdownTitle + "\\" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UI_RetopoGroupTitle, "RE Tools");

			// The five-argument AddCommandItem names the execute and enable callbacks directly;
			// its enable check requires editing mode with a reference mesh present, the same check
			// the delete item at the end of this group uses.
			group.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_EditReferenceMesh,
				Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_EditReferenceMesh,
				168, "EditReferenceMesh", "IsEditingModeAndHasReferenceMesh");

			// AddCommandItemRetopo takes a command label as its last argument instead of callback
			// names; that label, not the visible text, decides which command the item runs.
			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_MeshOffset,
				Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIMesh_Tip_MeshOffset,
				49, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.MeshOffset);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_MeshSmooth,
				Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIMesh_Tip_MeshSmooth,
				48, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.MeshSmooth);

			// Spacers only split the group into visual clusters; moving one changes the grouping
			// on screen, not which commands exist.
			group.AddSpacer();

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_NewPolyWithReference,
				Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_NewPolyWithReference,
				127, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.NewPolyWithReference);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_AddToMesh, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubdMod_Tip_AddToMesh,
				136, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AddToMesh);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_NewPolyFromReference, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_NewPolyFromReference,
				128, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.NewPolyFromReference);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_CreateBoundingBox, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_CreateBoundingBox,
				132, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.CreateBoundingBox);

			group.AddSpacer();

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_QuadWrap, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_QuadWrap,
				202, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.QuadWrap);

			group.AddSpacer();

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_AddReferenceConstraint, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_AddReferenceConstraint,
				124, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AddReferenceConstraint);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_RemoveReferenceConstraint, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_RemoveReferenceConstraint,
				125, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RemoveReferenceConstraint);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDModeling_Lbl_SnapToRefGeo, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_SnapVertsToRefGeo,
				135, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SnapToReferenceGeometry);

			group.AddSpacer();

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_DrawEdges, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.PMP_DrawEdgesInstrText,
				180, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.DrawEdges);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_PaintFaces, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.PMP_PaintFacesInstrText,
						119, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.PaintFaces);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_FaceGrid, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_FaceGrid,
						120, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceGrid);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_QuadFill, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_QuadFill,
						46, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.QuadFill);

			group.AddSpacer();

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_MergeVerts, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_MergeVerts,
						34, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.MergeVertices);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPolyMod_Lbl_InsertEdges, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPolyMod_Tip_InsertEdges,
						33, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.InsertEdges);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_Bridge, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_Bridge,
						44, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Bridge);

			group.AddSpacer();

			// The WrapAround label is paired with the auto-fill-grid tooltip, and the next item
			// pairs the SubDQuadFill label with the SubDSmartFill command label; in each case the
			// last argument picks the command.
			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_WrapAround, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_AutoFillGrid,
						121, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.WrapAround);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_SubDQuadFill, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_SubDSmartFill,
						122, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SubDSmartFill);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_GlueEdgeList, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_GlueEdgeGroups,
						123, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.GlueEdgeGroups);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_SubDSmooth, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_SubDSmooth,
						207, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SubDSmooth);

			group.AddSpacer();

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_IsolateOpenEdges,
											   Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_IsolateOpenEdges,
											   209, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.IsolateOpenEdges);

			group.AddCommandItemRetopo(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_IsolateSelfIntersections,
											   Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_IsolateSelfIntersections,
											   210, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.IsolateSelfIntersections);

			// Unlike its neighbours, RelaxSelected uses the plain four-argument AddCommandItem
			// with a command label, the same form the reference-mesh and alignment groups use,
			// rather than the retopo helper.
			group.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_RelaxSelected,
											   Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_RelaxSelected,
											   187, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RelaxSelected);

			group.AddSpacer();


			// Callback names here are built as "ExecuteInterpolation(label)" and
			// "EnableInterpolation(label)", so one pair of handler methods serves several items,
			// distinguished by the label inside the parentheses.
			group.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Lbl_AddInterpolationMesh,
								Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_AddInterpolationMesh,
								138, "ExecuteInterpolation(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AddInterpolation + ")", "EnableInterpolation(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AddInterpolation + ")");

			// The execute callback carries UpdateShrinkWrap, but the enable callback carries
			// AddInterpolation, so this item is enabled exactly when the add-interpolation item
			// above is.
			group.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Lbl_UpdateShrinkWrap,
								Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_UpdateShrinkWrap,
								60, "ExecuteInterpolation(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.UpdateShrinkWrap + ")", "EnableInterpolation(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AddInterpolation + ")");

			group.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_BrepTweakRemoveAll,
								Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_BrepTweakRemoveAll,
								164, "ExecuteInterpolation(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.BrepTweakRemoveAll + ")", "EnableInterpolation(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.BrepTweakRemoveAll + ")");

			// This item routes to a different handler pair, ExecuteShader and EnableShader,
			// passing the distance-display label as the argument.
			group.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIViewing_Title_Distance,
								Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIViewing_Distance,
								142, "ExecuteShader(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ShaderDisplayDistance + ")", "EnableShader(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ShaderDisplayDistance + ")");

			group.AddSpacer();

			// Clearing the reference mesh is gated by the same IsEditingModeAndHasReferenceMesh
			// check as the edit item at the top of the group.
			group.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_DeleteRefMesh,
								Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_DeleteRefMesh,
								14, "ClearReferenceMesh", "IsEditingModeAndHasReferenceMesh");

			// Every item is added before FinalizeGroup is called, and each group builder in this
			// class keeps that order; the finished group is returned to the caller.
			group.FinalizeGroup();

			return group;
		}

		/// <summary>
		/// Adds the Reference Mesh menu using the CommandGroupManager helper class
		/// </summary>
		private void AddRefMeshGroup()
		{
			// Same build pattern as the retopo group, under the reference-mesh title. Nothing is
			// returned, so the caller gets no handle to this group. No spacers are added, so all
			// items form one run.
			CommandGroup group = CmdGrpMgr.CreateCommandGroup(CommandStrings.UI_DropdownTitle + "\\" + CommandStrings.UI_RefMeshToolsGroupTitle, "Reference Mesh Tools");

			// Several items here pass a CommandLabels value both as the visible label and as the
			// command. The two flip items also share one tooltip, so only their labels tell them
			// apart.
			group.AddCommandItem(CommandLabels.FlipAllMeshFaces,
											   CommandStrings.UISubDMod_Tip_FlipRefMeshNormals,
											   82, CommandLabels.FlipAllMeshFaces);

			group.AddCommandItem(CommandLabels.FlipSelectedMeshFaces,
											   CommandStrings.UISubDMod_Tip_FlipRefMeshNormals,
											   175, CommandLabels.FlipSelectedMeshFaces);


			group.AddCommandItem(CommandLabels.AlignToXAxis,
								CommandStrings.UISubDMod_Tip_AlignToX,
								169, CommandLabels.AlignToXAxis);

			group.AddCommandItem(CommandLabels.AlignToYAxis,
								CommandStrings.UISubDMod_Tip_AlignToY,
								170, CommandLabels.AlignToYAxis);

			group.AddCommandItem(CommandLabels.AlignToZAxis,
								CommandStrings.UISubDMod_Tip_AlignToZ,
								171, CommandLabels.AlignToZAxis);

			// The negative-axis items reuse the integer arguments of their positive counterparts
			// (169, 170, 171), while their command labels differ, so each still runs its own
			// command.
			group.AddCommandItem(CommandLabels.AlignToNegXAxis,
								CommandStrings.UISubDMod_Tip_AlignToNegX,
								169, CommandLabels.AlignToNegXAxis);

			group.AddCommandItem(CommandLabels.AlignToNegYAxis,
								CommandStrings.UISubDMod_Tip_AlignToNegY,
								170, CommandLabels.AlignToNegYAxis);

			group.AddCommandItem(CommandLabels.AlignToNegZAxis,
								CommandStrings.UISubDMod_Tip_AlignToNegZ,
								171, CommandLabels.AlignToNegZAxis);

			group.AddCommandItem(CommandLabels.MoveToOrigin,
								CommandStrings.UISubDMod_Tip_MoveToOrigin,
								172, CommandLabels.MoveToOrigin);

			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_OrientToPlane,
								CommandStrings.UISubDMod_Tip_OrientToPlane,
								171, CommandLabels.OrientToPlane);

			// This snap item binds SnapMeshGeomToPlane, whereas the alignment group's item with
			// the same label and tooltip binds SnapGeomToPlane; the two menu entries run different
			// commands.
			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_SnapGeomToPlane,
							   CommandStrings.UISubDMod_Tip_SnapGeomToPlane,
							   77, CommandLabels.SnapMeshGeomToPlane);

			group.FinalizeGroup();
		}

		/// <summary>
		/// Adds the Dialog menu using the CommandGroupManager helper class
		/// </summary>
		/// <returns>the Dialog menu CommandGroup object</returns>
		private CommandGroup AddDialogMenu()
		{
			// Here and in the alignment group, a third argument of 0 is passed to
			// CreateCommandGroup, which the retopo and reference-mesh groups do not pass.
			CommandGroup group = CmdGrpMgr.CreateCommandGroup(CommandStrings.UI_DropdownTitle + "\\" + CommandStrings.UI_DialogsGroupTitle, "Dialogs", 0);

			// Each dialog item names its own click callback, but all of them share the
			// IsEditingModeAndNotCreating enable check, so the whole group is disabled together
			// when that check fails.
			group.AddCommandItem(CommandStrings.PMP_SelectionFilters,
											   CommandStrings.PMP_SelectionOptions,
											   117, "SoftSelBoxClicked", "IsEditingModeAndNotCreating");

			// Several items in this group pass the same string as both label and tooltip.
			group.AddCommandItem(CommandStrings.UIAdvGrp_SelectedVertexEditor,
											   CommandStrings.UIAdvGrp_SelectedVertexEditor,
											   86, "VertEditorClicked", "IsEditingModeAndNotCreating");

			group.AddCommandItem(CommandStrings.UISectionGrp_SectionOptions,
											   CommandStrings.UISectionGrp_SectionOptions,
											   84, "SectionClicked", "IsEditingModeAndNotCreating");

			// The triad item follows the same pattern, with its header string used as both label
			// and tooltip.
			group.AddCommandItem(CommandStrings.UIAdvTriad_Header, CommandStrings.UIAdvTriad_Header, 88, "TriadClicked", "IsEditingModeAndNotCreating");

			group.AddCommandItem(CommandStrings.UI_AlignmentToolsGroupTitle,
								CommandStrings.UI_AlignmentToolsGroupTitle,
								83, "AlignmentClicked", "IsEditingModeAndNotCreating");

			group.AddCommandItem(CommandStrings.UIAdvGrp_SelectionSetManager,
								CommandStrings.UIAdvGrp_SelectionSetManager, 141, "SelectionSetManagerClicked", "IsEditingModeAndNotCreating");

			group.AddCommandItem(CommandStrings.ScriptPlayer_Lbl_CmdStackPlayer,
							   CommandStrings.ScriptPlayer_Tip_CmdStackPlayer, 199, "CommandStackPlayer", "IsEditingModeAndNotCreating");

			group.AddCommandItem(CommandStrings.UIAdvGrp_SubDChecker,
								CommandStrings.UIAdvGrp_SubDChecker_Tip,
								203, "SubDCheckerClicked", "IsEditingModeAndNotCreating");

			group.FinalizeGroup();

			return group;
		}

		/// <summary>
		/// Adds the Align menu using the CommandGroupManager helper class
		/// </summary>
		/// <returns>the Align menu CommandGroup object</returns>
		private CommandGroup AddAlignMenu()
		{
			// The title reuses UI_AlignmentToolsGroupTitle, the same string the dialog group shows
			// as the label of its AlignmentClicked item.
			CommandGroup group = CmdGrpMgr.CreateCommandGroup(CommandStrings.UI_DropdownTitle + "\\" + CommandStrings.UI_AlignmentToolsGroupTitle, "Alignment Tools", 0);

			// Items bind by command label through the four-argument AddCommandItem. Spacers
			// separate the axis alignments, the relational alignments, the flatten commands and
			// the final plane snap.
			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_AlignXAxis,
								CommandStrings.UISubDMod_Tip_AlignXAxis,
							   73, CommandLabels.AlignX);

			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_AlignYAxis,
								CommandStrings.UISubDMod_Tip_AlignYAxis,
							  74, CommandLabels.AlignY);

			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_AlignZAxis,
								CommandStrings.UISubDMod_Tip_AlignZAxis,
							75, CommandLabels.AlignZ);

			group.AddSpacer();

			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_AlignLinear,
											   CommandStrings.UISubDMod_Tip_AlignLinear,
											   71, CommandLabels.AlignLinear);

			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_AlignParallel,
											   CommandStrings.UISubDMod_Tip_AlignParallel,
											   69, CommandLabels.AlignParallel);

			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_AlignPerp,
											   CommandStrings.UISubDMod_Tip_AlignPerp,
											   70, CommandLabels.AlignPerpendicular);

			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_AlignEqLength,
											   CommandStrings.UISubDMod_Tip_AlignEqLength,
											   72, CommandLabels.AlignEqualLength);

			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_AlignCoplanar,
											   CommandStrings.UISubDMod_Tip_AlignCoplanar,
											   81, CommandLabels.AlignCoplanar);

			group.AddSpacer();

			// Flatten, followed by the axis-specific FlattenX, FlattenY and FlattenZ, each with
			// its own command label.
			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_Flatten,
											   CommandStrings.UISubDMod_Tip_Flatten,
											   35, CommandLabels.Flatten);

			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_FlattenX,
											   CommandStrings.UISubDMod_Tip_FlattenX,
											   36, CommandLabels.FlattenX);

			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_FlattenY,
											   CommandStrings.UISubDMod_Tip_FlattenY,
											   37, CommandLabels.FlattenY);

			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_FlattenZ,
											   CommandStrings.UISubDMod_Tip_FlattenZ,
											   38, CommandLabels.FlattenZ);

			group.AddSpacer();

			group.AddCommandItem(CommandStrings.UISubDMod_Lbl_SnapGeomToPlane,
							   CommandStrings.UISubDMod_Tip_SnapGeomToPlane,
							   77, CommandLabels.SnapGeomToPlane);

			group.FinalizeGroup();

			return group;
		}

		/// <summary>
		/// Adds a callback for the right-click flyout menu. 
		/// </summary>
		public void AddNormalsFlyoutCallback()
		{
			// The flyout group is looked up here, not created, through the stored
			// flipNormalsFlyoutGroupID, so a group with that ID has to exist before this callback
			// runs.
			SolidWorks.Interop.sldworks.FlyoutGroup flyGroup = iCmdMgr.GetFlyoutGroup(flipNormalsFlyoutGroupID);


			// A non-zero button count means an earlier call already filled the flyout, so repeated
			// calls return without adding duplicate buttons. On the first call the count is 0 and
			// the code falls through.
			if (flyGroup.ButtonCount > 0)
				return;		// already initialized.
			// Clearing first makes the two additions below the only items in the group.
			flyGroup.RemoveAllCommandItems();

			// Flyout items use the string-encoded callback form, routing through ExecuteCommand
			// and EnableFunction with the label as the argument. AddNormalsFlyoutEnable calls the
			// same EnableFunction directly for its checks.
			flyGroup.AddCommandItem(CommandLabels.FlipAllMeshFaces,
								CommandStrings.UISubDMod_Tip_FlipRefMeshNormals,
								82, "ExecuteCommand(" + CommandLabels.FlipAllMeshFaces + ")", "EnableFunction(" + CommandLabels.FlipAllMeshFaces + ")");


			flyGroup.AddCommandItem(CommandLabels.FlipSelectedMeshFaces,
											   CommandStrings.UISubDMod_Tip_FlipSelectedRefMeshNormals,
											   175, "ExecuteCommand(" + CommandLabels.FlipSelectedMeshFaces + ")", "EnableFunction(" + CommandLabels.FlipSelectedMeshFaces + ")");


			// The Favorite style from swCommandFlyoutStyle_e is set after the items are added.
			flyGroup.FlyoutType = (int)swCommandFlyoutStyle_e.swCommandFlyoutStyle_Favorite;
		}

		/// <summary>
		/// flyout Enable() callback function.
		/// </summary>
		public int AddNormalsFlyoutEnable()
		{
			// The button is enabled if any one of three commands is enabled. The || stops at the
			// first ENABLED result, so later EnableFunction calls are skipped. RebuildMeshNormals
			// is checked here even though the flyout callback adds no item for it, so it alone can
			// enable the button.
			if (EnableFunction(CommandLabels.FlipAllMeshFaces) == (int)swEnableSetting.ENABLED ||
				 EnableFunction(CommandLabels.FlipSelectedMeshFaces) == (int)swEnableSetting.ENABLED ||
				 EnableFunction(CommandLabels.RebuildMeshNormals) == (int)swEnableSetting.ENABLED)
				return (int)swEnableSetting.ENABLED;
			// This is reached only when none of the three checks returned ENABLED; any other value
			// returned by EnableFunction counts as not enabled.
			return (int)swEnableSetting.DISABLED;

		}

		// Edit Mesh commands drop-down button and its callbacks
		public void AddEditMeshFlyoutCallback()
		{
			// Uses the same once-only fill as the normals flyout, but looks up the group by
			// editMeshFlyoutGroupID.
			SolidWorks.Interop.sldworks.FlyoutGroup flyGroup = iCmdMgr.GetFlyoutGroup(editMeshFlyoutGroupID);

			// A second call finds buttons already present and leaves the flyout unchanged.
			if (flyGroup.ButtonCount > 0)
				return;		// already initialized.
			flyGroup.RemoveAllCommandItems();

			// Adds three plane-related commands, each with ExecuteCommand and EnableFunction named
			// by its own command label.
			flyGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_OrientToPlane,
								CommandStrings.UISubDMod_Tip_OrientToPlane,
								171, "ExecuteCommand(" + CommandLabels.OrientToPlane + ")", "EnableFunction(" + CommandLabels.OrientToPlane + ")");

			flyGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_CenterSelection,
							   CommandStrings.UISubDMod_Tip_CenterSelection,
							   172, "ExecuteCommand(" + CommandLabels.CenterSelectionOnPlane + ")", "EnableFunction(" + CommandLabels.CenterSelectionOnPlane + ")");

			// The snap entry binds SnapMeshGeomToPlane, matching the reference-mesh group rather
			// than the alignment group.
			flyGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_SnapGeomToPlane,
							   CommandStrings.UISubDMod_Tip_SnapGeomToPlane,
							   77, "ExecuteCommand(" + CommandLabels.SnapMeshGeomToPlane + ")", "EnableFunction(" + CommandLabels.SnapMeshGeomToPlane + ")");

			// As with the normals flyout, the Favorite style is applied only after the items are
			// in place.
			flyGroup.FlyoutType = (int)swCommandFlyoutStyle_e.swCommandFlyoutStyle_Favorite;
		}

		/// <summary>
		/// flyout Enable() callback function.
		/// </summary>
		public int AddEditMeshFlyoutEnable()
		{
			// Unlike the normals flyout, the three labels checked here match exactly the three
			// items added by AddEditMeshFlyoutCallback, so the button is enabled whenever at least
			// one of its entries is. Evaluation stops at the first ENABLED result.
			if (EnableFunction(CommandLabels.OrientToPlane) == (int)swEnableSetting.ENABLED ||
				 EnableFunction(CommandLabels.CenterSelectionOnPlane) == (int)swEnableSetting.ENABLED ||
				 EnableFunction(CommandLabels.SnapMeshGeomToPlane) == (int)swEnableSetting.ENABLED)
				return (int)swEnableSetting.ENABLED;
			// This is the default when all three checks return something other than ENABLED.
			return (int)swEnableSetting.DISABLED;
		}

	}
} //end namespace
