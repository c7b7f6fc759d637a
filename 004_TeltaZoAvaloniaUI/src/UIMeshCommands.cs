/*
 * Defines the mesh-editing ribbon commands and the routed handlers that decide when they are
 * enabled and what they do. Each command is a UiCommand built on the first read of its static
 * property and then cached in a static field. The same instance therefore serves the ribbon and
 * the bindings that InitializeCommandBindings adds, and handlers shared by several commands tell
 * them apart with ReferenceEquals. CanExecute handlers gate commands on three things: whether a
 * VPGAMeshObject is being edited, whether its selection is non-empty, and whether it is locked for
 * reverse engineering. Reverse engineering sets that lock, which disables most editing commands
 * and enables auto face grouping. Transform handlers read a frame from SelectionMeshPlane, swap in
 * a select-all selection, send TransformSelectedMeshCmd, restore the old selection, invalidate and
 * repaint.
 */
namespace Teltazo.AvaloniaUI
{
	using System;
	using Avalonia;
	using Avalonia.Controls;
	using Avalonia.Input;
	using Avalonia.Interactivity;
	using ActiproSoftware.UI.Avalonia.Controls.Bars;

	using CommandModes;
	using SubCommands;
	using SolidsSharp;
	using SolidsSharp.Core;
	using SolidsSharp.Mesh;
	using SolidsSharp.Polygon;
	
	using VPGATopLevelObjects;

	/// <summary>
	/// Every member is static, so the class holds no per-instance state; the cached commands and
	/// the handlers bound to them are shared by every caller in the process.
	/// </summary>
	public class UIMeshCommands
	{
		/// <summary>
		/// Backing field for the face group edit command; null until MeshFaceGroupEditCommand is
		/// first read, then reused so that reference comparisons against the property keep
		/// matching.
		/// </summary>
		static UiCommand meshFaceGroupEditCommand = null;

		/// <summary>
		/// Backing fields for the nine selection-mode commands that share
		/// meshSelectionRibbonCmd_Execute and meshSelectionRibbonCmd_CanExecute; each is a distinct
		/// instance, which is what those handlers compare.
		/// </summary>
		static UiCommand meshFaceClusterSelectionRibbonCmd = null;
		static UiCommand meshPlanarFaceGroupSelectionRibbonCmd = null;
		static UiCommand meshCylindricalFaceGroupSelectionRibbonCmd = null;
		static UiCommand meshPlaneCylSphereFaceGroupSelectionRibbonCmd = null;
		static UiCommand meshConicalFaceGroupSelectionRibbonCmd = null;
		static UiCommand meshSphericalFaceGroupSelectionRibbonCmd = null;
		static UiCommand meshFaceGroupSelectionRibbonCmd = null;
		static UiCommand meshFaceSelectionRibbonCmd = null;
		static UiCommand meshElementSelectionRibbonCmd = null;

		/// <summary>
		/// Backing fields for the three visibility toggles; all three are bound to one execute and
		/// one can-execute handler.
		/// </summary>
		static UiCommand showFaceGroupsRibbonCmd = null;
		static UiCommand showPlanarFaceGroupsRibbonCmd = null;
		static UiCommand showCylindricalFaceGroupsRibbonCmd = null;

		/// <summary>
		/// Backing field for the crease edge command, enabled only while the edited mesh is
		/// unlocked.
		/// </summary>
		static UiCommand findCreaseEdgesRibbonCmd = null;

		/// <summary>
		/// Backing fields for commands that start a mesh operation; decimate, retriangulate, smooth
		/// and offset take caption, icons and tooltip from static getters on their command classes.
		/// </summary>
		static UiCommand paintOnMeshRibbonCmd = null;
		static UiCommand decimateMeshCmd = null;
		static UiCommand retriangulateMeshCmd = null;
		static UiCommand smoothMeshCmd = null;
		static UiCommand reverseEngineerMeshRibbonCmd = null;
		static UiCommand offsetMeshCmd = null;
		
		/// <summary>
		/// Auto face grouping runs only on a locked mesh, while orient needs an unlocked one; the
		/// two fields back those commands.
		/// </summary>
		static UiCommand autoFaceGroupingRibbonCmd = null;
		static UiCommand orientMeshRibbonCmd = null;

		/// <summary>
		/// Backing fields for the flip and edit commands; the two that act on selected faces
		/// require a non-empty selection.
		/// </summary>
		static UiCommand flipAllMeshFacesRibbonCmd = null;
		static UiCommand flipSelectedMeshFacesRibbonCmd = null;
		static UiCommand editSelectedMeshFacesRibbonCmd = null;

		/// <summary>
		/// Backing fields for commands that move or rotate the whole mesh relative to the frame
		/// from SelectionMeshPlane.
		/// </summary>
		static UiCommand centerSelectionRibbonCmd = null;
		static UiCommand snapToPlaneRibbonCmd = null;
		static UiCommand orientToPlaneRibbonCmd = null;

		/// <summary>
		/// Backing fields for the face group creation commands, each of which pushes a command mode
		/// on the edited mesh.
		/// </summary>
		static UiCommand createOffsetPlanarFaceGroupRibbonCmd = null;
		static UiCommand createPlanarFaceGroupRibbonCmd = null;
		static UiCommand createConicalFaceGroupRibbonCmd = null;
		static UiCommand createCylindricalFaceGroupRibbonCmd = null;
		static UiCommand createOffsetCylindricalFaceGroupRibbonCmd = null;
		static UiCommand createSphericalFaceGroupRibbonCmd = null;
		static UiCommand createFitSurfaceFaeGroupRibbonCmd = null;
		static UiCommand createUnknownFaceGroupRibbonCmd = null;

		/// <summary>
		/// Backing fields for the axis alignment commands and move-to-origin, all of which share
		/// the two-route enable check.
		/// </summary>
		static UiCommand alignToXAxisRibbonCmd = null;
		static UiCommand alignToZAxisRibbonCmd = null;
		static UiCommand alignToYAxisRibbonCmd = null;
		static UiCommand alignToNegXAxisRibbonCmd = null;
		static UiCommand alignToNegZAxisRibbonCmd = null;
		static UiCommand moveToOriginRibbonCmd = null;
		static UiCommand alignToNegYAxisRibbonCmd = null;

		static UiCommand sectionRibbonCmd = null;

		/// <summary>
		/// Backing fields for hiding selected faces and unhiding every face.
		/// </summary>
		static UiCommand hideMeshFacesRibbonCmd = null;
		static UiCommand unhideAllMeshFacesRibbonCmd = null;

		/// <summary>
		/// Gives true only when a selection command mode exists and its filter options equal
		/// SelectGroup; no mode, or any other option, gives false.
		/// </summary>
		static bool UsingClusterSelection()
		{
			VPGASubObjectSelectionCmdMode selectionCmdMode = Global.GetSelectionCmdMode();

			if (selectionCmdMode != null)
			{
				if (selectionCmdMode.ActiveFilterOptions == SubObjectOptions.SelectGroup)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The edited object seen as a mesh, or null when nothing is edited or the edited object is
		/// another type. Each read goes back to Global.CurrentEditingObject, so a handler that
		/// reads it several times sees any change in between.
		/// </summary>
		static VPGAMeshObject MeshObject
		{
			get
			{
				return Global.CurrentEditingObject as VPGAMeshObject;
			}
		}

		/// <summary>
		/// Reference frame for the transform commands, rebuilt on every read. A single selected
		/// face group with a plane uses the plane's placement. With a cylinder, the frame is built
		/// from the cylinder's origin, X axis and Y axis. In all other cases it comes from the
		/// mesh's current selection. Callers must read it before replacing that selection.
		/// </summary>
		static IwAxis2Placement SelectionMeshPlane
		{
			get
			{
				// Identity is only a starting value; each branch below overwrites it.
				IwAxis2Placement selectionMeshPlane = IwAxis2Placement.Identity;

				ImplicitSurfaceDefinition surfaceDef = GetImplicitSurface();

				// A non-null surface means exactly one face-group object is selected;
				// GetImplicitSurface returns null for every other selection.
				if ((null != surfaceDef))
				{
					if (surfaceDef is ImplicitPlane)
					{
						IwVector3d pntToUse = new IwVector3d(0.0, 0.0, 0.0);

						selectionMeshPlane = (surfaceDef as ImplicitPlane).Placement;
					}
					else if (surfaceDef is ImplicitCylinder)
					{
						// The cylinder's own origin and X and Y axes form the frame, so its
						// placement follows the cylinder rather than the selection.
						var cylSurf = surfaceDef as ImplicitCylinder;

						selectionMeshPlane = new IwAxis2Placement(cylSurf.Origin, cylSurf.XAxis, cylSurf.YAxis);
					}
					else
					{
						// Spheres, cones and other surfaces fall back to the selection transform;
						// only the returned frame is kept, and the id and point outputs are
						// discarded.
						int selectionId = 0;
						IwVector3d selectionPoint = default(IwVector3d);

						selectionMeshPlane = MeshObject.AbsExecutive.CurrentSelection.GetSelectionTransform(MeshObject.NodePlacement, out selectionId, out selectionPoint);
					}
				}
				else
				{
					// Same fallback, reached when no single face group with an implicit surface is
					// selected; it reads CurrentSelection, which is why callers read this property
					// before swapping selections.
					int selectionId = 0;
					IwVector3d selectionPoint = default(IwVector3d);

					selectionMeshPlane = MeshObject.AbsExecutive.CurrentSelection.GetSelectionTransform(MeshObject.NodePlacement, out selectionId, out selectionPoint);
				}

				return selectionMeshPlane;
			}
		}

		/// <summary>
		/// Registers each command with its execute and can-execute handlers. Reading each command
		/// property here creates and caches the command instance. Groups of commands share
		/// handlers: the three visibility toggles share one pair, and the nine selection modes
		/// share another, each dispatching on e.Command.
		/// </summary>
		public static void InitializeCommandBindings(CommandBindingCollection commandBindings)
		{
			// Commands for modifying Meshes and Face Groups (MeshObjects)

			// auto face group command
			commandBindings.Add(new CommandBinding(UIMeshCommands.AutoFaceGroupingRibbonCmd, UIMeshCommands.AutoFaceGrouping, UIMeshCommands.CanExecuteLockDownMeshCmd));

			// reverse engineering command
			commandBindings.Add(new CommandBinding(UIMeshCommands.ReverseEngineerMeshRibbonCmd, UIMeshCommands.ReverseEngineerMesh, UIMeshCommands.CanExecuteMeshCmd));

			//region creation commands
			commandBindings.Add(new CommandBinding(UIMeshCommands.CreateFitSurfaceFaceGroupRibbonCmd, UIMeshCommands.CreateFitSurfaceFaceGroup, UIMeshCommands.CanExecuteSelectedMeshFacesCmdEitherLockedOrNot));
			// All region-creation commands use the check that ignores the reverse-engineering
			// lock, so they stay enabled on a locked mesh as long as faces are selected.
			commandBindings.Add(new CommandBinding(UIMeshCommands.CreateUnknownFaceGroupRibbonCmd, UIMeshCommands.CreateUnknownRegion, UIMeshCommands.CanExecuteSelectedMeshFacesCmdEitherLockedOrNot));
			commandBindings.Add(new CommandBinding(UIMeshCommands.CreateSphericalFaceGroupRibbonCmd, UIMeshCommands.CreateSphericalRegion, UIMeshCommands.CanExecuteSelectedMeshFacesCmdEitherLockedOrNot));
			commandBindings.Add(new CommandBinding(UIMeshCommands.CreateConicalFaceGroupRibbonCmd, UIMeshCommands.CreateConicalRegion, UIMeshCommands.CanExecuteSelectedMeshFacesCmdEitherLockedOrNot));
			commandBindings.Add(new CommandBinding(UIMeshCommands.CreateCylindricalFaceGroupRibbonCmd, UIMeshCommands.CreateCylindricalRegion, UIMeshCommands.CanExecuteSelectedMeshFacesCmdEitherLockedOrNot));
			commandBindings.Add(new CommandBinding(UIMeshCommands.CreateOffsetCylindricalFaceGroupRibbonCmd, UIMeshCommands.CreateOffsetCylindricalRegion, UIMeshCommands.CanExecuteSelectedMeshFacesCmdEitherLockedOrNot));
			commandBindings.Add(new CommandBinding(UIMeshCommands.CreatePlanarFaceGroupRibbonCmd, UIMeshCommands.CreatePlanarRegion, UIMeshCommands.CanExecuteSelectedMeshFacesCmdEitherLockedOrNot));
			commandBindings.Add(new CommandBinding(UIMeshCommands.CreateOffsetPlanarFaceGroupRibbonCmd, UIMeshCommands.CreateOffsetPlanarRegion, UIMeshCommands.CanExecuteSelectedMeshFacesCmdEitherLockedOrNot));

			// Orient, offset, smooth, decimate and retriangulate need one editing, selected or
			// hovered mesh that is not locked.
			commandBindings.Add(new CommandBinding(UIMeshCommands.OrientMeshRibbonCmd, UIMeshCommands.OrientMesh, UIMeshCommands.CanExecuteMeshSelectedCmd));

			// The three toggles share handlers that pick which flag to flip or report by comparing
			// e.Command with each cached instance.
			commandBindings.Add(new CommandBinding(UIMeshCommands.ShowFaceGroupsRibbonCmd, UIMeshCommands.showFaceGroupsRibbonCmd_Execute, UIMeshCommands.showFaceGroupsRibbonCmd_CanExecute));
			commandBindings.Add(new CommandBinding(UIMeshCommands.ShowPlanarFaceGroupsRibbonCmd, UIMeshCommands.showFaceGroupsRibbonCmd_Execute, UIMeshCommands.showFaceGroupsRibbonCmd_CanExecute));
			commandBindings.Add(new CommandBinding(UIMeshCommands.ShowCylindricalFaceGroupsRibbonCmd, UIMeshCommands.showFaceGroupsRibbonCmd_Execute, UIMeshCommands.showFaceGroupsRibbonCmd_CanExecute));

			// Center, snap, orient and every align and move command use the two-route check, so a
			// selected planar or cylindrical face group enables them even on a locked mesh.
			commandBindings.Add(new CommandBinding(UIMeshCommands.CenterSelectionRibbonCmd, UIMeshCommands.CenterSelection, UIMeshCommands.CanExecuteSelectedMeshFacesOrFaceGroupCmd));
			commandBindings.Add(new CommandBinding(UIMeshCommands.SnapToPlaneRibbonCmd, UIMeshCommands.SnapToPlane, UIMeshCommands.CanExecuteSelectedMeshFacesOrFaceGroupCmd));
			commandBindings.Add(new CommandBinding(UIMeshCommands.OrientToPlaneRibbonCmd, UIMeshCommands.OrientToPlane, UIMeshCommands.CanExecuteSelectedMeshFacesOrFaceGroupCmd));

			commandBindings.Add(new CommandBinding(UIMeshCommands.AlignToXAxisRibbonCmd, UIMeshCommands.AlignToXAxis, UIMeshCommands.CanExecuteSelectedMeshFacesOrFaceGroupCmd));
			commandBindings.Add(new CommandBinding(UIMeshCommands.AlignToYAxisRibbonCmd, UIMeshCommands.AlignToYAxis, UIMeshCommands.CanExecuteSelectedMeshFacesOrFaceGroupCmd));
			commandBindings.Add(new CommandBinding(UIMeshCommands.AlignToZAxisRibbonCmd, UIMeshCommands.AlignToZAxis, UIMeshCommands.CanExecuteSelectedMeshFacesOrFaceGroupCmd));
			commandBindings.Add(new CommandBinding(UIMeshCommands.AlignToNegXAxisRibbonCmd, UIMeshCommands.AlignToNegXAxis, UIMeshCommands.CanExecuteSelectedMeshFacesOrFaceGroupCmd));
			commandBindings.Add(new CommandBinding(UIMeshCommands.AlignToNegYAxisRibbonCmd, UIMeshCommands.AlignToNegYAxis, UIMeshCommands.CanExecuteSelectedMeshFacesOrFaceGroupCmd));
			commandBindings.Add(new CommandBinding(UIMeshCommands.AlignToNegZAxisRibbonCmd, UIMeshCommands.AlignToNegZAxis, UIMeshCommands.CanExecuteSelectedMeshFacesOrFaceGroupCmd));
			commandBindings.Add(new CommandBinding(UIMeshCommands.MoveToOriginRibbonCmd, UIMeshCommands.MoveToOrigin, UIMeshCommands.CanExecuteSelectedMeshFacesOrFaceGroupCmd));

			// Section and unhide-all need only an unlocked edited mesh; hide also needs a
			// non-empty selection.
			commandBindings.Add(new CommandBinding(UIMeshCommands.SectionRibbonCmd, UIMeshCommands.SectionMesh, UIMeshCommands.CanExecuteMeshCmd));
			commandBindings.Add(new CommandBinding(UIMeshCommands.HideMeshFacesRibbonCmd, UIMeshCommands.HideFacesOfMesh, UIMeshCommands.CanExecuteSelectedMeshFacesCmdNotLocked));
			commandBindings.Add(new CommandBinding(UIMeshCommands.UnHideAllMeshFacesRibbonCmd, UIMeshCommands.UnHideAllFacesOfMesh, UIMeshCommands.CanExecuteMeshCmd));

			// Flipping or editing selected faces requires a non-empty selection on an unlocked
			// mesh; flipping all faces needs no selection.
			commandBindings.Add(new CommandBinding(UIMeshCommands.FlipSelectedMeshFacesRibbonCmd, UIMeshCommands.FlipSelectedMeshFaces, UIMeshCommands.CanExecuteSelectedMeshFacesCmdNotLocked));
			commandBindings.Add(new CommandBinding(UIMeshCommands.EditSelectedMeshFacesRibbonCmd, UIMeshCommands.EditSelectedMeshFaces, UIMeshCommands.CanExecuteSelectedMeshFacesCmdNotLocked));
			commandBindings.Add(new CommandBinding(UIMeshCommands.FlipAllMeshFacesRibbonCmd, UIMeshCommands.FlipAllMeshFaces, UIMeshCommands.CanExecuteMeshCmd));

			commandBindings.Add(new CommandBinding(UIMeshCommands.OffsetMeshRibbonCmd, UIMeshCommands.OffsetMesh, UIMeshCommands.CanExecuteMeshSelectedCmd));
			commandBindings.Add(new CommandBinding(UIMeshCommands.SmoothMeshRibbonCmd, UIMeshCommands.SmoothMesh, UIMeshCommands.CanExecuteMeshSelectedCmd));
			// Decimation is bound only when its command reports it is available; otherwise this
			// collection has no binding for it, and DecimateMesh keeps its own availability test.
			if (MeshDecimateCmd.IsAvailable)
			{
				commandBindings.Add(new CommandBinding(UIMeshCommands.DecimateMeshRibbonCmd, UIMeshCommands.DecimateMesh, UIMeshCommands.CanExecuteMeshSelectedCmd));
			}
			commandBindings.Add(new CommandBinding(UIMeshCommands.RetriangulateMeshRibbonCmd, UIMeshCommands.RetriangulateMesh, UIMeshCommands.CanExecuteMeshSelectedCmd));
			// Crease finding and painting need only an edited mesh that is not locked.
			commandBindings.Add(new CommandBinding(UIMeshCommands.FindCreaseEdgesRibbonCmd, UIMeshCommands.FindCreaseEdges, UIMeshCommands.CanExecuteMeshCmd));
			commandBindings.Add(new CommandBinding(UIMeshCommands.PaintOnMeshRibbonCmd, UIMeshCommands.PaintOnMesh, UIMeshCommands.CanExecuteMeshCmd));


			// face selection type commands
			commandBindings.Add(new CommandBinding(UIMeshCommands.MeshFaceClusterSelectionRibbonCmd, UIMeshCommands.meshSelectionRibbonCmd_Execute, UIMeshCommands.meshSelectionRibbonCmd_CanExecute));
			// Each selection mode shares the same execute and can-execute handlers, which map the
			// command instance to a filter option and a checked state.
			commandBindings.Add(new CommandBinding(UIMeshCommands.MeshFaceGroupSelectionRibbonCmd, UIMeshCommands.meshSelectionRibbonCmd_Execute, UIMeshCommands.meshSelectionRibbonCmd_CanExecute));
			commandBindings.Add(new CommandBinding(UIMeshCommands.MeshFaceSelectionRibbonCmd, UIMeshCommands.meshSelectionRibbonCmd_Execute, UIMeshCommands.meshSelectionRibbonCmd_CanExecute));
			commandBindings.Add(new CommandBinding(UIMeshCommands.MeshPlanarFaceGroupSelectionRibbonCmd, UIMeshCommands.meshSelectionRibbonCmd_Execute, UIMeshCommands.meshSelectionRibbonCmd_CanExecute));
			commandBindings.Add(new CommandBinding(UIMeshCommands.MeshCylindricalFaceGroupSelectionRibbonCmd, UIMeshCommands.meshSelectionRibbonCmd_Execute, UIMeshCommands.meshSelectionRibbonCmd_CanExecute));
			commandBindings.Add(new CommandBinding(UIMeshCommands.MeshConicalFaceGroupSelectionRibbonCmd, UIMeshCommands.meshSelectionRibbonCmd_Execute, UIMeshCommands.meshSelectionRibbonCmd_CanExecute));
			commandBindings.Add(new CommandBinding(UIMeshCommands.MeshSphericalFaceGroupSelectionRibbonCmd, UIMeshCommands.meshSelectionRibbonCmd_Execute, UIMeshCommands.meshSelectionRibbonCmd_CanExecute));
			commandBindings.Add(new CommandBinding(UIMeshCommands.MeshPlaneCylSphereFaceGroupSelectionRibbonCmd, UIMeshCommands.meshSelectionRibbonCmd_Execute, UIMeshCommands.meshSelectionRibbonCmd_CanExecute));
			commandBindings.Add(new CommandBinding(UIMeshCommands.MeshElementSelectionRibbonCmd, UIMeshCommands.meshSelectionRibbonCmd_Execute, UIMeshCommands.meshSelectionRibbonCmd_CanExecute));

			// face group edit command
			commandBindings.Add(new CommandBinding(UIMeshCommands.MeshFaceGroupEditCommand, UIMeshCommands.meshFaceGruopEditCmd_Execute, UIMeshCommands.meshFaceGroupEditCmd_CanExecute));
		}

		// mesh face group edit command
		private static void meshFaceGruopEditCmd_Execute(Object sender, ExecutedRoutedEventArgs e)
		{
			// Opens the selected face group for editing. It requires the edited mesh's current
			// selection to be a face-group selection holding exactly one item; otherwise it
			// returns with no effect.
			VPGAMeshObject meshObject = Global.CurrentEditingObject as VPGAMeshObject;

			if (null == meshObject)
				return;

			// The as-cast gives null for any other selection type, which ends the command.
			MeshFaceGroupSelection shellFaceGroupSelection = meshObject.MeshExec.CurrentSelection as MeshFaceGroupSelection;

			if (null == shellFaceGroupSelection)
				return;

			// Zero or several selected groups leave things unchanged; only a single selection
			// proceeds.
			if (shellFaceGroupSelection.GetSelectionCount() == 1)
			{
				IwTArray<IIdentifiable> selectedObjs = shellFaceGroupSelection.GetSelectedObjects();

				MeshFaceGroup mfg = selectedObjs.FirstElement as MeshFaceGroup;

				// The selected MeshFaceGroup is mapped to its face-group object, and that object's
				// parent is the one put into edit.
				meshObject.GetFaceGroupObjectOfFaceGroup(mfg).Parent.Edit();

			}
		}
		/// <summary>
		/// Enabled by either of two routes. The first is a single editing, selected or hovered
		/// geometric object that is a face-group object other than the edited mesh. The second is
		/// an edited mesh whose face-group selection holds exactly one MeshFaceGroup. Later steps
		/// only ever set the flags to true, so the first route's result survives the early returns.
		/// </summary>
		private static void meshFaceGroupEditCmd_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
		{
			// Starts disabled and unhandled, so routing continues when neither route applies.
			e.Handled = false;
			e.CanExecute = false;

			VPGAMeshObject meshObject = Global.CurrentEditingObject as VPGAMeshObject;

			var geom = Global.GetSingleEditingSelectedOrHoveredObject<AbsGeometricObject>();
			// A face-group object found this way enables the command even when no mesh is being
			// edited.
			if (null != geom && geom != meshObject && geom is VPGAMeshFaceGroupObject)
			{
				e.Handled = true;
				e.CanExecute = true;
			}
				
			// Returning here keeps whatever the first route decided.
			if (null == meshObject)
				return;

			MeshFaceGroupSelection shellFaceGroupSelection = meshObject.MeshExec.CurrentSelection as MeshFaceGroupSelection;

			if (null == shellFaceGroupSelection)
				return;

			if (shellFaceGroupSelection.GetSelectionCount() == 1)
			{
				IwTArray<IIdentifiable> selectedObjs = shellFaceGroupSelection.GetSelectedObjects();

				// The Size test guards FirstElement against an empty array, and the type test
				// rejects non-group items.
				if (selectedObjs.Size > 0 && selectedObjs.FirstElement is MeshFaceGroup)
				{
					e.Handled = true;
					e.CanExecute = true;
				}
			}
		}

		// mesh face group edit command
		public static UiCommand MeshFaceGroupEditCommand
		{
			get
			{
				// Created on first read and cached; every later read returns the same instance,
				// which the ReferenceEquals dispatch in the shared handlers relies on. The same
				// pattern holds for every command property below.
				if (null == meshFaceGroupEditCommand)
					meshFaceGroupEditCommand = new UiCommand("MeshFaceGroupEditCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						 "Edit Face Group", "avares://PowerSurfacingStudio/Resources/SubD/A_FaceSel_32.png",
						 "avares://PowerSurfacingStudio/Resources/SubD/A_FaceSel_24.png", "Edit the surface of the selected face group.");

				return meshFaceGroupEditCommand;
			}
		}

		//
		// Face selection mode commands
		//

		public static UiCommand MeshFaceClusterSelectionRibbonCmd
		{
			get
			{
				// The cluster command has no branch of its own in the execute handler; its checked
				// state uses the same Face and SelectGroup test as the face group command.
				if (null == meshFaceClusterSelectionRibbonCmd)
					meshFaceClusterSelectionRibbonCmd = new UiCommand("MeshFaceClusterSelectionRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						 "Connected Faces", "avares://PowerSurfacingStudio/Resources/SubD/A_FaceSel_32.png",
						 "avares://PowerSurfacingStudio/Resources/SubD/A_FaceSel_24.png", "Switch to face cluster selection");

				return meshFaceClusterSelectionRibbonCmd;
			}
		}

		public static UiCommand MeshPlanarFaceGroupSelectionRibbonCmd
		{
			get
			{
				if (null == meshPlanarFaceGroupSelectionRibbonCmd)
					meshPlanarFaceGroupSelectionRibbonCmd = new UiCommand("MeshPlanarFaceGroupSelectionRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						 "Planar Faces", "avares://PowerSurfacingStudio/Resources/Mesh/Select_Planar_32.png",
						 "avares://PowerSurfacingStudio/Resources/Mesh/Select_Planar_24.png", "Select a Group of Mesh Faces that lie approximately on the same plane");

				return meshPlanarFaceGroupSelectionRibbonCmd;
			}
		}
		public static UiCommand MeshCylindricalFaceGroupSelectionRibbonCmd
		{
			get
			{
				if (null == meshCylindricalFaceGroupSelectionRibbonCmd)
					meshCylindricalFaceGroupSelectionRibbonCmd = new UiCommand("MeshCylindricalFaceGroupSelectionRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Cylindrical Faces", "avares://PowerSurfacingStudio/Resources/Mesh/Select_Cylindrical_32.png",
							"avares://PowerSurfacingStudio/Resources/Mesh/Select_Cylindrical_24.png", "Select a Group of Mesh Faces that lie approximately on the same cylinder");

				return meshCylindricalFaceGroupSelectionRibbonCmd;
			}
		}

		public static UiCommand MeshPlaneCylSphereFaceGroupSelectionRibbonCmd
		{
			get
			{
				// Both icon arguments point to the same 32-pixel image.
				if (null == meshPlaneCylSphereFaceGroupSelectionRibbonCmd)
					meshPlaneCylSphereFaceGroupSelectionRibbonCmd = new UiCommand("MeshPlaneCylSphereFaceGroupSelectionRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
						"Plane/Cyl/Sph Faces", "avares://PowerSurfacingStudio/Resources/Mesh/Cylinder_Sphere_Plane_32.png",
						"avares://PowerSurfacingStudio/Resources/Mesh/Cylinder_Sphere_Plane_32.png", "Select a Group of Mesh Faces that lie on a Plane, Cylinder or Sphere");

				return meshPlaneCylSphereFaceGroupSelectionRibbonCmd;
			}
		}
		public static UiCommand MeshConicalFaceGroupSelectionRibbonCmd
		{
			get
			{
				if (null == meshConicalFaceGroupSelectionRibbonCmd)
					meshConicalFaceGroupSelectionRibbonCmd = new UiCommand("MeshConicalFaceGroupSelectionRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
									"Conical Faces", "avares://PowerSurfacingStudio/Resources/Mesh/Select_Conical_32.png",
									"avares://PowerSurfacingStudio/Resources/Mesh/Select_Conical_24.png", "Select a Group of Mesh Faces that lie on a Cone");

				return meshConicalFaceGroupSelectionRibbonCmd;
			}
		}
		public static UiCommand MeshSphericalFaceGroupSelectionRibbonCmd
		{
			get
			{
				if (null == meshSphericalFaceGroupSelectionRibbonCmd)
					meshSphericalFaceGroupSelectionRibbonCmd = new UiCommand("MeshSphericalFaceGroupSelectionRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Spherical Faces", "avares://PowerSurfacingStudio/Resources/Mesh/Select_Spherical_32.png",
							"avares://PowerSurfacingStudio/Resources/Mesh/Select_Spherical_24.png", "Select a Group of Mesh Faces that lie on a Sphere");

				return meshSphericalFaceGroupSelectionRibbonCmd;
			}
		}
		public static UiCommand MeshFaceGroupSelectionRibbonCmd
		{
			get
			{
				if (null == meshFaceGroupSelectionRibbonCmd)
					meshFaceGroupSelectionRibbonCmd = new UiCommand("MeshFaceGroupSelectionRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Face Group", "avares://PowerSurfacingStudio/Resources/SubD/S_FaceGrid_32.png",
							"avares://PowerSurfacingStudio/Resources/SubD/S_FaceGrid_24.png", "Select a previously created Face Group if selected or a Face Cluster if not.");

				return meshFaceGroupSelectionRibbonCmd;
			}
		}
		public static UiCommand MeshFaceSelectionRibbonCmd
		{
			get
			{
				if (null == meshFaceSelectionRibbonCmd)
					meshFaceSelectionRibbonCmd = new UiCommand("MeshFaceGroupSelectionRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Face Cluster", "avares://PowerSurfacingStudio/Resources/SubD/A_FaceSel_32.png",
							"avares://PowerSurfacingStudio/Resources/SubD/A_FaceSel_24.png", "Ignore Face Groups and select a cluster of Mesh Faces using face normals");

				return meshFaceSelectionRibbonCmd;
			}
		}
		public static UiCommand MeshElementSelectionRibbonCmd
		{
			get
			{
				if (null == meshElementSelectionRibbonCmd)
					meshElementSelectionRibbonCmd = new UiCommand("MeshElementSelectionRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Select Body", "avares://PowerSurfacingStudio/Resources/SubD/A_ElementSel_32.png",
							"avares://PowerSurfacingStudio/Resources/SubD/A_ElementSel_24.png", "Switch to body selection");

				return meshElementSelectionRibbonCmd;
			}
		}

		public static UiCommand ShowFaceGroupsRibbonCmd
		{
			get
			{
				// Both icon arguments use the 32-pixel image for this and the other two visibility
				// toggles.
				if (null == showFaceGroupsRibbonCmd)
					showFaceGroupsRibbonCmd = new UiCommand("ShowFaceGroupsRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Face Groups", "avares://PowerSurfacingStudio/Resources/Mesh/all_facegroups_visible_32.png",
							"avares://PowerSurfacingStudio/Resources/Mesh/all_facegroups_visible_32.png", "Show or Hide All Face Groups");

				return showFaceGroupsRibbonCmd;
			}
		}

		public static UiCommand ShowPlanarFaceGroupsRibbonCmd
		{
			get
			{
				if (null == showPlanarFaceGroupsRibbonCmd)
					showPlanarFaceGroupsRibbonCmd = new UiCommand("ShowPlanarFaceGroupsRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Planar Face Groups", "avares://PowerSurfacingStudio/Resources/Mesh/planar_facegroup_visible_32.png",
							"avares://PowerSurfacingStudio/Resources/Mesh/planar_facegroup_visible_32.png", "Show or Hide All Planar Face Groups");

				return showPlanarFaceGroupsRibbonCmd;
			}
		}
		public static UiCommand ShowCylindricalFaceGroupsRibbonCmd
		{
			get
			{
				if (null == showCylindricalFaceGroupsRibbonCmd)
					showCylindricalFaceGroupsRibbonCmd = new UiCommand("ShowCylindricalFaceGroupsRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Cylindrical Face Groups", "avares://PowerSurfacingStudio/Resources/Mesh/cylindrical_facegroup_visible_32.png",
							"avares://PowerSurfacingStudio/Resources/Mesh/cylindrical_facegroup_visible_32.png", "Show or Hide All Cylindrical Face Groups");

				return showCylindricalFaceGroupsRibbonCmd;
			}
		}

		/// <summary>
		/// Switches the sub-object selection mode of the edited object. It needs an edit object and
		/// a selection command mode; without either it does nothing. Options are reset to None,
		/// then the branch matching e.Command sets the Face filter and that button's option,
		/// notifies the mesh, and shows faces.
		/// </summary>
		private static void meshSelectionRibbonCmd_Execute(Object sender, ExecutedRoutedEventArgs e)
		{
			GlobalCore.UICallback.ClearContextMenu(false);

			// The edit object comes from the open context's graphic container, not from
			// Global.CurrentEditingObject as in the other handlers.
			AbsGeometricObject mesh = Global.OpenContext.GraphicObjContainer.EditObject;

			if (null != mesh)
			{
				VPGASubObjectSelectionCmdMode selectionCmdMode = Global.GetSelectionCmdMode();

				if (selectionCmdMode != null)
				{
					// The existing selection is kept only when the filter is already Face, so
					// switching between face-based modes preserves it; coming from any other
					// filter clears it.
					bool deselect = true;

					if (selectionCmdMode.ActiveSelectionFilter == TopologyType.Face)
					{
						deselect = false;
					}

					if (deselect == true)
						selectionCmdMode.ClearSelection();

					// The gizmo is hidden and options reset before any branch runs, so a command
					// that matches no branch ends with options at None.
					selectionCmdMode.SetGizmoVisibility(false);
					selectionCmdMode.ActiveFilterOptions = SubObjectOptions.None;

					// The face and element tests are separate if statements ahead of the else-if
					// chain that starts at the face group test; since e.Command is one instance,
					// at most one branch matches.
					if (ReferenceEquals(e.Command, MeshFaceSelectionRibbonCmd))
					{
						selectionCmdMode.ActiveSelectionFilter = TopologyType.Face;
						selectionCmdMode.ActiveFilterOptions = SubObjectOptions.SelectGroup;

						// The mesh is told the new filter and whether the selection was cleared
						// above.
						mesh.OnCurrentSubobjectSelectionTypeChanged(selectionCmdMode.ActiveSelectionFilter, deselect);

						// Faces hidden on the mesh are made visible again on entering any face
						// mode.
						if (mesh.HideFaces)
							mesh.HideFaces = false;
					}
					if (ReferenceEquals(e.Command, MeshElementSelectionRibbonCmd))
					{
						selectionCmdMode.ActiveSelectionFilter = TopologyType.Face;
						selectionCmdMode.ActiveFilterOptions = SubObjectOptions.SelectElement;

						mesh.OnCurrentSubobjectSelectionTypeChanged(selectionCmdMode.ActiveSelectionFilter, deselect);

						if (mesh.HideFaces)
							mesh.HideFaces = false;
					}
					if (ReferenceEquals(e.Command, MeshFaceGroupSelectionRibbonCmd))
					{
						selectionCmdMode.ActiveSelectionFilter = TopologyType.Face;
						selectionCmdMode.ActiveFilterOptions = SubObjectOptions.SelectGroup;

						mesh.OnCurrentSubobjectSelectionTypeChanged(selectionCmdMode.ActiveSelectionFilter, deselect);

						if (mesh.HideFaces)
							mesh.HideFaces = false;
					}
					else if (ReferenceEquals(e.Command, MeshPlanarFaceGroupSelectionRibbonCmd))
					{
						selectionCmdMode.ActiveSelectionFilter = TopologyType.Face;
						selectionCmdMode.ActiveFilterOptions = SubObjectOptions.SelectPlane;

						mesh.OnCurrentSubobjectSelectionTypeChanged(selectionCmdMode.ActiveSelectionFilter, deselect);

						if (mesh.HideFaces)
							mesh.HideFaces = false;
					}
					else if (ReferenceEquals(e.Command, MeshCylindricalFaceGroupSelectionRibbonCmd))
					{
						selectionCmdMode.ActiveSelectionFilter = TopologyType.Face;
						selectionCmdMode.ActiveFilterOptions = SubObjectOptions.SelectCylinder;

						mesh.OnCurrentSubobjectSelectionTypeChanged(selectionCmdMode.ActiveSelectionFilter, deselect);

						if (mesh.HideFaces)
							mesh.HideFaces = false;
					}
					else if (ReferenceEquals(e.Command, MeshSphericalFaceGroupSelectionRibbonCmd))
					{
						selectionCmdMode.ActiveSelectionFilter = TopologyType.Face;
						selectionCmdMode.ActiveFilterOptions = SubObjectOptions.SelectSphere;

						mesh.OnCurrentSubobjectSelectionTypeChanged(selectionCmdMode.ActiveSelectionFilter, deselect);

						if (mesh.HideFaces)
							mesh.HideFaces = false;
					}
					else if (ReferenceEquals(e.Command, MeshConicalFaceGroupSelectionRibbonCmd))
					{
						selectionCmdMode.ActiveSelectionFilter = TopologyType.Face;
						selectionCmdMode.ActiveFilterOptions = SubObjectOptions.SelectCone;

						mesh.OnCurrentSubobjectSelectionTypeChanged(selectionCmdMode.ActiveSelectionFilter, deselect);

						if (mesh.HideFaces)
							mesh.HideFaces = false;
					}
					else if (ReferenceEquals(e.Command, MeshPlaneCylSphereFaceGroupSelectionRibbonCmd))
					{
						selectionCmdMode.ActiveSelectionFilter = TopologyType.Face;
						selectionCmdMode.ActiveFilterOptions = SubObjectOptions.SelectAnyAnalytic;

						mesh.OnCurrentSubobjectSelectionTypeChanged(selectionCmdMode.ActiveSelectionFilter, deselect);

						if (mesh.HideFaces)
							mesh.HideFaces = false;
					}
					// Runs once after whichever branch applied, followed by a repaint of the main
					// window.
					mesh.SetAllMeshesAttributes(true);
					GlobalCore.UICallback.RepaintMainWindow();
				}
			}
		}
		/// <summary>
		/// Enables every selection-mode button while an edit object and a selection command mode
		/// exist. Each button's checked state is derived from the mode's current filter and
		/// options.
		/// </summary>
		private static void meshSelectionRibbonCmd_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
		{
			// Without an open context there is nothing to select in, so the command is disabled
			// and left unhandled.
			if (null == Global.OpenContext)
			{
				e.Handled = false;
				e.CanExecute = false;
			}
			else
			{
				if (null != Global.OpenContext.GraphicObjContainer.EditObject)
				{
					VPGASubObjectSelectionCmdMode selectionCmdMode = Global.GetSelectionCmdMode();

					if (selectionCmdMode != null)
					{
						// The checked state can be set only when e.Source supports it; other
						// sources just get CanExecute.
						ICheckableCommandParameter checkablePara = e.Source as ICheckableCommandParameter;

						e.Handled = true;
						e.CanExecute = true;

						if (checkablePara != null)
						{
							// Marks the checked state as handled before setting it for the matched
							// command.
							CheckableCommandState.SetHandled(checkablePara);

							if (ReferenceEquals(e.Command, MeshFaceSelectionRibbonCmd))
							{
								// The face button is checked only while options are None and the
								// filter is Face; with any option set it shows unchecked.
								if (selectionCmdMode.ActiveFilterOptions == SubObjectOptions.None)
									CheckableCommandState.SetIsChecked(checkablePara, selectionCmdMode.ActiveSelectionFilter == TopologyType.Face);
								else
									CheckableCommandState.SetIsChecked(checkablePara, false);
							}
							else if (ReferenceEquals(e.Command, MeshFaceClusterSelectionRibbonCmd))
							{
								// Cluster and face group buttons test the same pair, Face with
								// SelectGroup. After the face group button runs, both show checked
								// together.
								CheckableCommandState.SetIsChecked(checkablePara, (selectionCmdMode.ActiveSelectionFilter == TopologyType.Face) && 
									(selectionCmdMode.ActiveFilterOptions == SubObjectOptions.SelectGroup));
							}
							else if (ReferenceEquals(e.Command, MeshElementSelectionRibbonCmd))
							{
								// Element mode is checked when the filter is Face and the option
								// is SelectElement, matching what the execute handler sets for
								// that button.
								CheckableCommandState.SetIsChecked(checkablePara, (selectionCmdMode.ActiveSelectionFilter == TopologyType.Face)
									&& (selectionCmdMode.ActiveFilterOptions == SubObjectOptions.SelectElement));
							}
							else if (ReferenceEquals(e.Command, MeshFaceGroupSelectionRibbonCmd))
							{
								CheckableCommandState.SetIsChecked(checkablePara, (selectionCmdMode.ActiveSelectionFilter == TopologyType.Face) && 
									(selectionCmdMode.ActiveFilterOptions == SubObjectOptions.SelectGroup));
							}
							else if (ReferenceEquals(e.Command, MeshPlanarFaceGroupSelectionRibbonCmd))
							{
								// Each shape button is checked when the filter is Face and the
								// options equal its own value. Example: after the planar button
								// runs, only the planar button shows checked.
								CheckableCommandState.SetIsChecked(checkablePara, (selectionCmdMode.ActiveSelectionFilter == TopologyType.Face) &&
									(selectionCmdMode.ActiveFilterOptions == SubObjectOptions.SelectPlane));
							}
							else if (ReferenceEquals(e.Command, MeshCylindricalFaceGroupSelectionRibbonCmd))
							{
								CheckableCommandState.SetIsChecked(checkablePara, (selectionCmdMode.ActiveSelectionFilter == TopologyType.Face) && 
									(selectionCmdMode.ActiveFilterOptions == SubObjectOptions.SelectCylinder));
							}
							else if (ReferenceEquals(e.Command, MeshConicalFaceGroupSelectionRibbonCmd))
							{
								CheckableCommandState.SetIsChecked(checkablePara, (selectionCmdMode.ActiveSelectionFilter == TopologyType.Face) 
									&& (selectionCmdMode.ActiveFilterOptions == SubObjectOptions.SelectCone));
							}
							else if (ReferenceEquals(e.Command, MeshSphericalFaceGroupSelectionRibbonCmd))
							{
								CheckableCommandState.SetIsChecked(checkablePara, (selectionCmdMode.ActiveSelectionFilter == TopologyType.Face) 
									&& (selectionCmdMode.ActiveFilterOptions == SubObjectOptions.SelectSphere));
							}
							else if (ReferenceEquals(e.Command, MeshPlaneCylSphereFaceGroupSelectionRibbonCmd))
							{
								CheckableCommandState.SetIsChecked(checkablePara, (selectionCmdMode.ActiveSelectionFilter == TopologyType.Face) 
									&& (selectionCmdMode.ActiveFilterOptions == SubObjectOptions.SelectAnyAnalytic));
							}
						}
					}
					else
					{
						// A missing selection mode disables the command and leaves it unhandled so
						// that routing can continue.
						e.Handled = false;
						e.CanExecute = false;
					}
				}
				else
				{
					e.Handled = false;
					e.CanExecute = false;
				}
			}
		}

		/// <summary>
		/// Toggles one of three face-group visibility flags on the mesh's container command; which
		/// flag is chosen by comparing e.Command with each cached instance. Nothing happens unless
		/// the edited object is a mesh whose ContainerCmd is a MeshContainerCmd.
		/// </summary>
		private static void showFaceGroupsRibbonCmd_Execute(Object sender, ExecutedRoutedEventArgs e)
		{
			VPGAMeshObject meshObject = Global.CurrentEditingObject as VPGAMeshObject;

			if (null == meshObject)
				return;

			MeshContainerCmd meshObjContainerCmd = meshObject.ContainerCmd as MeshContainerCmd;

			if (null == meshObjContainerCmd)
				return;

			if (ReferenceEquals(e.Command, ShowFaceGroupsRibbonCmd))
			{
				// The current value is read and its negation written back, so true becomes false
				// and the reverse; every toggle then repaints all views.
				bool visible = meshObjContainerCmd.MeshFaceGroupsVisible;

				meshObjContainerCmd.MeshFaceGroupsVisible = !visible;

				Global.RepaintAllViews();
			}
			// These are separate if statements, but e.Command can match at most one of the three
			// instances.
			if (ReferenceEquals(e.Command, ShowPlanarFaceGroupsRibbonCmd))
			{
				bool visible = meshObjContainerCmd.MeshPlanarFaceGroupsVisible;

				meshObjContainerCmd.MeshPlanarFaceGroupsVisible = !visible;

				Global.RepaintAllViews();
			}
			if (ReferenceEquals(e.Command, ShowCylindricalFaceGroupsRibbonCmd))
			{
				bool visible = meshObjContainerCmd.MeshCylindricalFaceGroupsVisible;

				meshObjContainerCmd.MeshCylindricalFaceGroupsVisible = !visible;

				Global.RepaintAllViews();
			}
		}
		/// <summary>
		/// Disabled unless the same mesh and container command exist as in the execute handler.
		/// Then only the matched toggle is enabled, and its checked state mirrors its flag, so the
		/// button shows on while those groups are visible.
		/// </summary>
		private static void showFaceGroupsRibbonCmd_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
		{
			e.Handled = false;
			e.CanExecute = false;

			VPGAMeshObject meshObject = Global.CurrentEditingObject as VPGAMeshObject;

			if (null == meshObject)
				return;

			MeshContainerCmd meshObjContainerCmd = meshObject.ContainerCmd as MeshContainerCmd;

			if (null == meshObjContainerCmd)
				return;

			// Cast as for the selection buttons; the result goes straight to CheckableCommandState
			// for the matched toggle.
			ICheckableCommandParameter checkablePara = e.Source as ICheckableCommandParameter;

			if (ReferenceEquals(e.Command, ShowFaceGroupsRibbonCmd))
			{
				e.Handled = true;
				e.CanExecute = true;

				CheckableCommandState.SetHandled(checkablePara);
				CheckableCommandState.SetIsChecked(checkablePara, meshObjContainerCmd.MeshFaceGroupsVisible);
			}
			else if (ReferenceEquals(e.Command, ShowPlanarFaceGroupsRibbonCmd))
			{
				e.Handled = true;
				e.CanExecute = true;

				CheckableCommandState.SetHandled(checkablePara);
				CheckableCommandState.SetIsChecked(checkablePara, meshObjContainerCmd.MeshPlanarFaceGroupsVisible);
			}
			else if (ReferenceEquals(e.Command, ShowCylindricalFaceGroupsRibbonCmd))
			{
				e.Handled = true;
				e.CanExecute = true;

				CheckableCommandState.SetHandled(checkablePara);
				CheckableCommandState.SetIsChecked(checkablePara, meshObjContainerCmd.MeshCylindricalFaceGroupsVisible);
			}
		}

		//
		//  Select Crease Edges command
		//
		public static UiCommand FindCreaseEdgesRibbonCmd
		{
			get
			{
				if (null == findCreaseEdgesRibbonCmd)
					findCreaseEdgesRibbonCmd = new UiCommand("FindCreaseEdgesRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Find Crease Edges", "avares://PowerSurfacingStudio/Resources/SubD/S_FlipFaces_32.png",
							"avares://PowerSurfacingStudio/Resources/SubD/S_FlipFaces_24.png", "Find Crease Edges by Angle and Material ID Boundary");

				return findCreaseEdgesRibbonCmd;
			}
		}
		/// <summary>
		/// Builds crease edge strings on the edited mesh with 30.0 as the argument, then turns edge
		/// display on and invalidates the geometry. It relies on CanExecuteMeshCmd having found an
		/// unlocked edited mesh before this runs.
		/// </summary>
		public static void FindCreaseEdges(Object sender, ExecutedRoutedEventArgs e)
		{
			MeshObject.Mesh.CreateCreaseEdgeStrings(30.0);
			// Edges are unhidden and open edges displayed, so the strings just found can be seen.
			MeshObject.HideEdges = false;
			MeshObject.DisplayOpenEdge = true;
			MeshObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
		}

		//
		//  Paint On Mesh command
		//
		public static UiCommand PaintOnMeshRibbonCmd
		{
			get
			{
				if (null == paintOnMeshRibbonCmd)
					paintOnMeshRibbonCmd = new UiCommand("PaintOnMeshRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
												   "Paint On Mesh", "avares://PowerSurfacingStudio/Resources/S_PaintSelection_32.png",
												   "avares://PowerSurfacingStudio/Resources/S_PaintSelection_24.png", "Paint on the Mesh");

				return paintOnMeshRibbonCmd;
			}
		}
		/// <summary>
		/// Pushes the paint mode onto the edited mesh's own command mode manager. The snapping
		/// change that follows applies to the same object, reached again through
		/// Global.CurrentEditingObject.
		/// </summary>
		public static void PaintOnMesh(Object sender, ExecutedRoutedEventArgs e)
		{
			if (null == MeshObject)
				return;

			MeshObject.CommandModeManager.PushCommandMode<VPGAPaintOnMeshCmdMode>();

			((VPGAMeshObject)Global.CurrentEditingObject).SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);

		}

		//
		//  Mesh Decimate Command
		//
		public static UiCommand DecimateMeshRibbonCmd
		{
			get
			{
				// Caption, icon URIs and tooltip come from MeshDecimateCmd; the URIs are turned
				// into strings because UiCommand takes strings here.
				if (null == decimateMeshCmd)
					decimateMeshCmd = new UiCommand("DecimateMeshRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							MeshDecimateCmd.GetCommandName(), MeshDecimateCmd.GetURI32Resource().ToString(),
							MeshDecimateCmd.GetURI24Resource().ToString(), MeshDecimateCmd.GetToolTip());

				return decimateMeshCmd;
			}
		}
		/// <summary>
		/// Starts interactive decimation. A MeshDecimateCmd is built for the single editing,
		/// selected or hovered mesh and its owning part, wrapped in a MeshDecimateCmdMode, and
		/// pushed on the global controller. The method is public, so it tests availability itself
		/// and reports an error instead of building the command.
		/// </summary>
		public static void DecimateMesh(Object sender, ExecutedRoutedEventArgs e)
		{
			if (!MeshDecimateCmd.IsAvailable)
			{
				GlobalCore.UICallback.DisplayError("Mesh decimation is not included in this build.");
				return;
			}

			VPGAMeshObject meshObj = Global.GetSingleEditingSelectedOrHoveredObject<VPGAMeshObject>();

			if (null == meshObj)
				return;

			// The owning part is reached through the mesh's parent as a top-level command; both
			// the command and its mode receive it.
			PartHistoryContainer ph = (meshObj.Parent as AbstractTopLevelCommand).OwningPart;

			MeshDecimateCmd simpCmd = new MeshDecimateCmd(ph, meshObj);

			MeshDecimateCmdMode simpMode = new MeshDecimateCmdMode(ph, simpCmd);
			// The mode goes on Global.CommandModeController, not on the mesh's own
			// CommandModeManager used by the paint, section and region commands.
			Global.CommandModeController.PushCommandMode(simpMode);

			Global.RepaintAllViews();
		}

		//
		//  Mesh Retriangulate Command
		//
		public static UiCommand RetriangulateMeshRibbonCmd
		{
			get
			{
				if (null == retriangulateMeshCmd)
					retriangulateMeshCmd = new UiCommand("RetriangulateMeshRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							MeshReTriangulateCmd.GetCommandName(), MeshReTriangulateCmd.GetURI32Resource().ToString(),
							MeshReTriangulateCmd.GetURI24Resource().ToString(), MeshReTriangulateCmd.GetToolTip());

				return retriangulateMeshCmd;
			}
		}
		/// <summary>
		/// Same sequence as decimation but with no availability test: a command for the single mesh
		/// and its part, a mode wrapping it, pushed on the global controller, and all views
		/// repainted.
		/// </summary>
		public static void RetriangulateMesh(Object sender, ExecutedRoutedEventArgs e)
		{
			VPGAMeshObject meshObj = Global.GetSingleEditingSelectedOrHoveredObject<VPGAMeshObject>();

			if (null == meshObj)
				return;

			PartHistoryContainer ph = (meshObj.Parent as AbstractTopLevelCommand).OwningPart;

			MeshReTriangulateCmd simpCmd = new MeshReTriangulateCmd(ph, meshObj);

			MeshRetriangulateCmdMode simpMode = new MeshRetriangulateCmdMode(ph, simpCmd);
			Global.CommandModeController.PushCommandMode(simpMode);

			Global.RepaintAllViews();
		}

		//
		//  Mesh Smooth Command
		//
		public static UiCommand SmoothMeshRibbonCmd
		{
			get
			{
				if (null == smoothMeshCmd)
					smoothMeshCmd = new UiCommand("SmoothMeshRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							MeshSmoothCmd.GetCommandName(), MeshSmoothCmd.GetURI32Resource().ToString(),
							MeshSmoothCmd.GetURI24Resource().ToString(), MeshSmoothCmd.GetToolTip());

				return smoothMeshCmd;
			}
		}
		/// <summary>
		/// Smoothing follows the same pattern: MeshSmoothCmd is built for the mesh and its owning
		/// part, then wrapped in MeshSmoothCmdMode and pushed globally.
		/// </summary>
		public static void SmoothMesh(Object sender, ExecutedRoutedEventArgs e)
		{
			VPGAMeshObject meshObj = Global.GetSingleEditingSelectedOrHoveredObject<VPGAMeshObject>();

			if (null == meshObj)
				return;

			PartHistoryContainer ph = (meshObj.Parent as AbstractTopLevelCommand).OwningPart;

			MeshSmoothCmd simpCmd = new MeshSmoothCmd(ph, meshObj);

			MeshSmoothCmdMode simpMode = new MeshSmoothCmdMode(ph, simpCmd);
			Global.CommandModeController.PushCommandMode(simpMode);

			Global.RepaintAllViews();
		}

		//
		//  Reverse Engineer Command
		//
		public static UiCommand ReverseEngineerMeshRibbonCmd
		{
			get
			{
				if (null == reverseEngineerMeshRibbonCmd)
					reverseEngineerMeshRibbonCmd = new UiCommand("ReverseEngineerMeshRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
															"Lock and Rev Eng",
															"avares://PowerSurfacingStudio/Resources/SubD/A_LockGizmo_32.png",
															"avares://PowerSurfacingStudio/Resources/SubD/A_LockGizmo_32.png",
															"Lock down the mesh to prevent editing and start reverse engineering it");

				return reverseEngineerMeshRibbonCmd;
			}
		}
		/// <summary>
		/// Locks the single editing, selected or hovered mesh, computes per-vertex curvatures,
		/// stores them on the mesh, and makes it the edit object. After the lock, CanExecuteMeshCmd
		/// and the other unlocked checks disable the editing commands, this one included, while
		/// CanExecuteLockDownMeshCmd enables auto face grouping.
		/// </summary>
		public static void ReverseEngineerMesh(Object sender, ExecutedRoutedEventArgs e)
		{
			VPGAMeshObject vpgaMesh = Global.GetSingleEditingSelectedOrHoveredObject<VPGAMeshObject>();

			if (null == vpgaMesh)
				return;

			// prevent editing
			vpgaMesh.LockedDownForReverseEngineering = true;

			// compute and show curvatures
			IwTArray<double> minKs;
			IwTArray<double> maxKs;
			IwTArray<IwVector3d> minKdirs;
			IwTArray<IwVector3d> maxKdirs;

			// MeshCurvature reads one normal per vertex, as the curvature display and the STL import
			// give it.
			vpgaMesh.Mesh.CreateOneToOneNormalPointMapping();
			var meshCurv = new MeshCurvature(vpgaMesh.Mesh);

			// The filter radius scale of 4.0 and the 20 surrounding vertices are fixed here;
			// ComputeCurvatures fills the four output arrays.
			meshCurv.FilterRadiusScale = 4.0;
			meshCurv.NumSurroundingVertices = 20;

			meshCurv.ComputeCurvatures(out minKs, out maxKs, out minKdirs, out maxKdirs);

			// Only the minimum and maximum curvature magnitudes are stored on the mesh; the two
			// direction arrays are not kept.
			vpgaMesh.Mesh.VertexCurvaturesMinK = minKs;
			vpgaMesh.Mesh.VertexCurvaturesMaxK = maxKs;

			// The mesh becomes the edit object only after its curvatures are in place, and all
			// views are then repainted.
			AbstractUIComponent.SetEditObject(vpgaMesh);

			Global.RepaintAllViews();
		}


		//
		//  Mesh Offset
		//
		public static UiCommand OffsetMeshRibbonCmd
		{
			get
			{
				if (null == offsetMeshCmd)
					offsetMeshCmd = new UiCommand("OffsetMeshRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							MeshOffsetCmd.GetCommandName(), MeshOffsetCmd.GetURI32Resource().ToString(),
							MeshOffsetCmd.GetURI24Resource().ToString(), MeshOffsetCmd.GetToolTip());

				return offsetMeshCmd;
			}
		}
		/// <summary>
		/// Builds MeshOffsetCmd for the single mesh and its owning part, wraps it in
		/// MeshOffsetCmdMode, and pushes that on the global controller before repainting.
		/// </summary>
		public static void OffsetMesh(object sender, ExecutedRoutedEventArgs e)
		{
			VPGAMeshObject meshObj = Global.GetSingleEditingSelectedOrHoveredObject<VPGAMeshObject>();

			if (null == meshObj)
				return;

			PartHistoryContainer ph = (meshObj.Parent as AbstractTopLevelCommand).OwningPart;

			MeshOffsetCmd offCmd = new MeshOffsetCmd(ph, meshObj);
			MeshOffsetCmdMode offMode = new MeshOffsetCmdMode(ph, offCmd);

			Global.CommandModeController.PushCommandMode(offMode);
			Global.RepaintAllViews();
		}


		//
		//  Auto Face Group
		//	
		public static UiCommand AutoFaceGroupingRibbonCmd
		{
			get
			{
				if (null == autoFaceGroupingRibbonCmd)
					autoFaceGroupingRibbonCmd = new UiCommand("AutoMeshFaceGroupRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							AutoFaceGroupingCmd.GetCommandName(), AutoFaceGroupingCmd.GetURI32Resource().ToString(),
							AutoFaceGroupingCmd.GetURI24Resource().ToString(), AutoFaceGroupingCmd.GetToolTip());

				return autoFaceGroupingRibbonCmd;
			}
		}
		/// <summary>
		/// Needs a single editing, selected or hovered mesh, then pushes AutoFaceGroupingCmdMode on
		/// the edited mesh's CommandModeManager. Its binding enables it only while the mesh is
		/// locked, that is, after ReverseEngineerMesh.
		/// </summary>
		public static void AutoFaceGrouping(Object sender, ExecutedRoutedEventArgs e)
		{
			VPGAMeshObject vpgaMesh = Global.GetSingleEditingSelectedOrHoveredObject<VPGAMeshObject>();
			if (null == vpgaMesh)
				return;

			AutoFaceGroupingCmdMode mode = new AutoFaceGroupingCmdMode(null);

			MeshObject.CommandModeManager.PushCommandMode<AutoFaceGroupingCmdMode>();

			Global.RepaintAllViews();
		}


		//
		//  Orient Mesh Command
		//
		public static UiCommand OrientMeshRibbonCmd
		{
			get
			{
				if (null == orientMeshRibbonCmd)
					orientMeshRibbonCmd = new UiCommand("OrientMeshRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							OrientMeshCmd.GetCommandName(), OrientMeshCmd.GetURI32Resource().ToString(),
							OrientMeshCmd.GetURI24Resource().ToString(), OrientMeshCmd.GetToolTip());

				return orientMeshRibbonCmd;
			}
		}
		/// <summary>
		/// Wraps the single mesh in OrientMeshCmdMode directly, with no part and no separate
		/// command object, and pushes it on the global controller.
		/// </summary>
		public static void OrientMesh(object sender, ExecutedRoutedEventArgs e)
		{
			VPGAMeshObject meshObj = Global.GetSingleEditingSelectedOrHoveredObject<VPGAMeshObject>();

			if (null == meshObj)
				return;

			OrientMeshCmdMode orientMesh = new OrientMeshCmdMode(meshObj);

			Global.CommandModeController.PushCommandMode(orientMesh);

			Global.RepaintAllViews();
		}

		/// <summary>
		/// Enabled only while a mesh is edited and not locked for reverse engineering; otherwise
		/// the command is disabled and unhandled, so routing continues.
		/// </summary>
		private static void CanExecuteMeshCmd(Object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = false;
			e.Handled = false;

			if (null != MeshObject)
			{
				if (MeshObject.LockedDownForReverseEngineering == false)	// prevent editing of mesh
				{
					e.CanExecute = true;
					e.Handled = true;
				}
			}
		}
		/// <summary>
		/// Mirror of CanExecuteMeshCmd: enabled only while the edited mesh is locked, so its
		/// commands become available once ReverseEngineerMesh has run.
		/// </summary>
		private static void CanExecuteLockDownMeshCmd(Object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = false;
			e.Handled = false;

			if (null != MeshObject)
			{
				if (MeshObject.LockedDownForReverseEngineering == true)	// prevent editing of mesh
				{
					e.CanExecute = true;
					e.Handled = true;
				}
			}
		}
		/// <summary>
		/// Uses the single editing, selected or hovered mesh rather than MeshObject, and requires
		/// it to be unlocked.
		/// </summary>
		private static void CanExecuteMeshSelectedCmd(Object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = false;
			e.Handled = false;

			VPGAMeshObject vpgaMesh = Global.GetSingleEditingSelectedOrHoveredObject<VPGAMeshObject>();

			if ((null != vpgaMesh) && (vpgaMesh.LockedDownForReverseEngineering == false))
			{
				e.CanExecute = true;
				e.Handled = true;
			}
		}
		/// <summary>
		/// Two independent routes enable the command. One is a non-empty selection on an unlocked
		/// edited mesh. The other is a single selected face group whose implicit surface is a plane
		/// or cylinder. The second route also needs a mesh to be edited.
		/// </summary>
		private static void CanExecuteSelectedMeshFacesOrFaceGroupCmd(Object sender, CanExecuteRoutedEventArgs e)
		{
			// With no open context the command is disabled before any selection is read.
			if (null == Global.OpenContext)
			{
				e.Handled = false;
				e.CanExecute = false;
			}
			else
			{
				// Route one reads the count from AbsExecutive.CurrentSelection; a null selection
				// counts as empty, and a locked mesh stops this route.
				e.CanExecute = false;
				e.Handled = false;

				if ((null != MeshObject) && (null != MeshObject.AbsExecutive.CurrentSelection) && (MeshObject.AbsExecutive.CurrentSelection.GetSelectionCount() > 0))
				{
					if (MeshObject.LockedDownForReverseEngineering == false)
					{
						e.CanExecute = true;
						e.Handled = true;
					}
				}

				// Route two runs even when route one already enabled the command; it can set the
				// flags to true but never back to false.
				IwTArray<AbsGeometricObject> selObjs = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();

				if (selObjs.Size == 1)
				{
					var vpgaMeshRegion = selObjs.FirstElement as VPGAMeshFaceGroupObject;

					if ((null != vpgaMeshRegion) && (null != MeshObject))
					{
						ImplicitSurfaceDefinition surfaceDef = vpgaMeshRegion.GetMeshFaceGroup().ImplicitSurface;

						// A face group with no implicit surface ends the check and keeps route
						// one's result.
						if (null == surfaceDef)
						{
							return;
						}
						else if ((surfaceDef is ImplicitPlane) || (surfaceDef is ImplicitCylinder))
						{
							// Spheres, cones and other surfaces do not enable this route, leaving
							// route one's result in place.
							e.CanExecute = true;
							e.Handled = true;
						}
					}
				}
			}
		}
		/// <summary>
		/// Enabled by a non-empty selection on the edited mesh, ignoring the reverse-engineering
		/// lock, so region creation still works on a locked mesh.
		/// </summary>
		private static void CanExecuteSelectedMeshFacesCmdEitherLockedOrNot(Object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = false;
			e.Handled = false;

			if ((null != MeshObject) && (null != MeshObject.AbsExecutive.CurrentSelection) && (MeshObject.AbsExecutive.CurrentSelection.GetSelectionCount() > 0))
			{
				e.CanExecute = true;
				e.Handled = true;
			}
		}
		/// <summary>
		/// Same selection test as the previous check, plus the requirement that the mesh is not
		/// locked.
		/// </summary>
		private static void CanExecuteSelectedMeshFacesCmdNotLocked(Object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = false;
			e.Handled = false;

			VPGAMeshObject vpgaMesh = MeshObject;
			if ((null != vpgaMesh) && (null != vpgaMesh.AbsExecutive.CurrentSelection) && (vpgaMesh.AbsExecutive.CurrentSelection.GetSelectionCount() > 0)
				&& (vpgaMesh.LockedDownForReverseEngineering == false))
			{
				e.CanExecute = true;
				e.Handled = true;
			}
		}

		public static UiCommand FlipAllMeshFacesRibbonCmd
		{
			get
			{
				if (null == flipAllMeshFacesRibbonCmd)
					flipAllMeshFacesRibbonCmd = new UiCommand("FlipAllMeshFacesRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Flip All Faces", "avares://PowerSurfacingStudio/Resources/SubD/S_FlipFaces_32.png",
							"avares://PowerSurfacingStudio/Resources/SubD/S_FlipFaces_24.png", "Flip the Orientation of All Mesh Faces");

				return flipAllMeshFacesRibbonCmd;
			}
		}
		/// <summary>
		/// Sends TopoFlipAllNormalsMeshCmd through the mesh's AbsExecutive, recomputes normals with
		/// 30.0 as the argument, and invalidates geometry and normal graphics before repainting.
		/// </summary>
		public static void FlipAllMeshFaces(Object sender, ExecutedRoutedEventArgs e)
		{
			VPGAMeshObject vpgaMesh = MeshObject;

			if (null == vpgaMesh)
				return;

			TopoFlipAllNormalsMeshCmd flipCmd = new TopoFlipAllNormalsMeshCmd(vpgaMesh.AbsExecutive);

			flipCmd.Send();

			// Normals are recomputed here after the flip; the selected-face flip below does not
			// recompute them.
			vpgaMesh.Mesh.ComputeNormals(30.0);

			vpgaMesh.Invalidate(ValidationTypes.Geometry | ValidationTypes.NormalsGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		public static UiCommand FlipSelectedMeshFacesRibbonCmd
		{
			get
			{
				if (null == flipSelectedMeshFacesRibbonCmd)
					flipSelectedMeshFacesRibbonCmd = new UiCommand("FlipSelectedMeshFacesRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Flip Selected Faces", "avares://PowerSurfacingStudio/Resources/SubD/S_FlipSelFaces_32.png",
							"avares://PowerSurfacingStudio/Resources/SubD/S_FlipSelected_24.png", "Flip the Orientation and Normals of Selected Mesh Faces");

				return flipSelectedMeshFacesRibbonCmd;
			}
		}
		/// <summary>
		/// Sends TopoFlipSpecifiedNormalsMeshCmd through AbsExecutive; its binding enables it only
		/// with a non-empty selection on an unlocked mesh.
		/// </summary>
		public static void FlipSelectedMeshFaces(Object sender, ExecutedRoutedEventArgs e)
		{
			VPGAMeshObject vpgaMesh = MeshObject;

			if (null == vpgaMesh)
				return;

			TopoFlipSpecifiedNormalsMeshCmd flipCmd = new TopoFlipSpecifiedNormalsMeshCmd(vpgaMesh.AbsExecutive);

			flipCmd.Send();

			vpgaMesh.Invalidate(ValidationTypes.Geometry | ValidationTypes.NormalsGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		public static UiCommand EditSelectedMeshFacesRibbonCmd
		{
			get
			{
				if (null == editSelectedMeshFacesRibbonCmd)
					editSelectedMeshFacesRibbonCmd = new UiCommand("EditSelectedMeshFacesRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
															   "Edit Selected Faces", "avares://PowerSurfacingStudio/Resources/S_Edit_32.png",
															   "avares://PowerSurfacingStudio/Resources/S_Edit_24.png", "Edit the Selected Mesh Faces using the SubD Commands");

				return editSelectedMeshFacesRibbonCmd;
			}
		}
		/// <summary>
		/// Moves the selected faces out of the mesh into a new SubD object and starts editing it.
		/// The steps run in a fixed order: copy the faces, delete them from the mesh, and clear the
		/// selection and end the selection mode. A poly brep is then built from the copy, added as
		/// a SubD object linked back to the mesh, and put into edit.
		/// </summary>
		public static void EditSelectedMeshFaces(Object sender, ExecutedRoutedEventArgs e)
		{
			if (null == MeshObject)	// nothing to edit
				return;
			
			// When a selection command mode exists, its saved selection mode values are pushed
			// before the selection is cleared and the mode is ended further down.
			Global.GetSelectionCmdMode()?.PushSelectionModeValues();

			VPGAMeshObject curMeshObj = MeshObject;

			// first get the selected faces as a mesh

			IwTArray<int> meshSelIds = curMeshObj.MeshExec.CurrentSelection.GetSelectedIds();

			// Each selected id is decremented in place before CopyFaces uses it. Example: ids 1
			// and 5 become 0 and 4.
			for (int i = 0; i < meshSelIds.Size; i++)
			{
				meshSelIds[i] -= 1;
			}

			// The copy is taken before the delete, so it still holds every selected face.
			IwMesh newMesh = curMeshObj.Mesh.CopyFaces(meshSelIds);

			// now delete the faces

			TopoDeleteCmd deleteCmd = new TopoDeleteCmd(curMeshObj.AbsExecutive);

			// The mesh command stack is cleared before the delete is sent, so earlier mesh
			// commands are gone from it when the delete runs.
			curMeshObj.MeshExec.CommandStack.Clear(false);

			// The delete is sent while the selection is still set; ClearSelection comes only
			// afterwards.
			deleteCmd.Send();

			curMeshObj.MeshExec.ClearSelection();

			curMeshObj.Invalidate(ValidationTypes.Geometry | ValidationTypes.NormalsGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);

			curMeshObj.ClearSubObjectsUnderCursor(false, true);

			GlobalCore.UICallback.ClearContextMenu(true);

			// deactivate the mesh selection mode
			VPGASubObjectSelectionCmdMode selCmdMode = Global.GetSelectionCmdMode();

			// Without a selection mode, no mode is ended and the views are not repainted here.
			// With one, KeepCommandStack is true only while EndMode(false) runs and is false again
			// right after.
			if (selCmdMode != null)
			{
				if (selCmdMode.IsAnythingSelected())
					selCmdMode.ClearSelection();

				curMeshObj.MeshExec.KeepCommandStack = true;
				selCmdMode.EndMode(false);
				curMeshObj.MeshExec.KeepCommandStack = false;
				Global.RepaintAllViews();
			}

			// now edit the object

			IwPolyBrep newBrep = newMesh.CreatePolyBrepFromMesh(true);

			// The temporary mesh is disposed once the brep exists; only newBrep is used from here
			// on.
			newMesh.Dispose();

			VPGASubDObject newDesignObj = Global.OpenContext.AddSubDObjectFromPolyBrep(newBrep, Global.OpenContext.GraphicObjContainer);

			// The new SubD object is marked as an edit of the reference mesh and points back to
			// it, and the mesh records the SubD object's parent as an output, linking the two in
			// both directions.
			newDesignObj.IsEditOfReferenceMesh = true;
			newDesignObj.MeshBeingEdited = curMeshObj;

			curMeshObj.AddOutput(newDesignObj.Parent);

			// Edit runs last, after both links are set.
			newDesignObj.Edit();

			GlobalCore.UICallback.RepaintMainWindow();
		}

		//
		//  Center Selection Command
		//
		public static UiCommand CenterSelectionRibbonCmd
		{
			get
			{
				// No icon paths are given for this command, only a caption and tooltip.
				if (null == centerSelectionRibbonCmd)
					centerSelectionRibbonCmd = new UiCommand("CenterSelectionCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Center Selection", "", "", "Moves the center of the selection over the origin of the construction plane.");

				return centerSelectionRibbonCmd;
			}
		}
		/// <summary>
		/// Returns the implicit surface of the face group when exactly one geometry object is
		/// selected and it is a face-group object. Zero objects, several objects, or a
		/// non-face-group object all give null, as does a group without a surface.
		/// SelectionMeshPlane uses this method to choose its frame.
		/// </summary>
		public static ImplicitSurfaceDefinition GetImplicitSurface()
		{
			IwTArray<AbsGeometricObject> selObjs = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();

			if (selObjs.Size == 1)
			{
				var vpFaceGroup = selObjs.FirstElement as VPGAMeshFaceGroupObject;

				if (null != vpFaceGroup)
				{
					return vpFaceGroup.GetMeshFaceGroup().ImplicitSurface;
				}
			}

			return null;
		}
		/// <summary>
		/// Moves the whole mesh so the origin of SelectionMeshPlane lands on the world origin.
		/// Example: a frame origin of (5, -2, 3) gives a translation of (-5, 2, -3).
		/// </summary>
		private static void CenterSelection(Object sender, ExecutedRoutedEventArgs e)
		{
			IwAxis2Placement newPlacement = IwAxis2Placement.Identity;

			// SelectionMeshPlane is read before the selection is swapped, since its fallback
			// branch reads the current selection.
			IwVector3d translation = new IwVector3d(0.0, 0.0, 0.0) - SelectionMeshPlane.Origin;

			newPlacement.Translate(translation);

			// The old selection is saved, a MeshFaceGroup-type selection selects everything so the
			// whole mesh is transformed, and the saved selection is restored after the send.
			AbstractTopologySelection oldSelection = MeshObject.MeshExec.CurrentSelection;

			MeshObject.MeshExec.CurrentSelection = AbstractTopologySelection.CreateSelection(MeshObject.MeshExec, TopologyType.MeshFaceGroup);

			MeshObject.MeshExec.CurrentSelection.SelectAll();

			TransformSelectedMeshCmd transCmd = new TransformSelectedMeshCmd(MeshObject.MeshExec);

			transCmd.NodeTransformWithScale = MeshObject.NodePlacement;
			transCmd.Transform = newPlacement;

			transCmd.Send();

			MeshObject.MeshExec.CurrentSelection = oldSelection;

			MeshObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.NormalsGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);

			Global.RepaintAllViews();
			e.Handled = true;
		}

		//
		//  Snap To Plane Command
		//
		public static UiCommand SnapToPlaneRibbonCmd
		{
			get
			{
				if (null == snapToPlaneRibbonCmd)
					snapToPlaneRibbonCmd = new UiCommand("SnapToPlaneCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Snap Mesh To Plane", "avares://PowerSurfacingStudio/Resources/snapToPlane_32.png",
							"avares://PowerSurfacingStudio/Resources/snapToPlane_32.png", "Moves the center of the selection to the currently selected construction plane.");

				return snapToPlaneRibbonCmd;
			}
		}
		/// <summary>
		/// Translates the whole mesh so the SelectionMeshPlane origin moves to snapPoint.
		/// MoveToOrigin passes the zero vector, which gives a translation of minus the origin. A
		/// Face-type select-all selection is swapped in around the send, and the previous selection
		/// is restored afterwards.
		/// </summary>
		private static void SnapToPoint(IwVector3d snapPoint)
		{
			// The frame is read before the selection is replaced, so it still reflects the user's
			// selection.
			IwVector3d translation = snapPoint - SelectionMeshPlane.Origin;

			IwAxis2Placement newPlacement = IwAxis2Placement.Identity;

			newPlacement.Translate(translation);

			AbstractTopologySelection oldSelection = MeshObject.MeshExec.CurrentSelection;

			MeshObject.MeshExec.CurrentSelection = AbstractTopologySelection.CreateSelection(MeshObject.MeshExec, TopologyType.Face);

			MeshObject.MeshExec.CurrentSelection.SelectAll();

			TransformSelectedMeshCmd transCmd = new TransformSelectedMeshCmd(MeshObject.MeshExec);

			transCmd.Transform = newPlacement;
			transCmd.NodeTransformWithScale = MeshObject.NodePlacement;

			transCmd.Send();

			MeshObject.MeshExec.CurrentSelection = oldSelection;

			MeshObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.NormalsGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);

			Global.RepaintAllViews();
		}


		/// <summary>
		/// Projects the selection frame's origin onto the construction plane and moves the mesh by
		/// the difference. It returns with no change when the plane cannot be read.
		/// </summary>
		private static void SnapToPlane(Object sender, ExecutedRoutedEventArgs e)
		{
			bool readPlaneOk = false;
			IwAxis2Placement readPlane = default(IwAxis2Placement);

			GlobalCore.UICallback.GetConstructionPlane(out readPlaneOk, out readPlane, null);

			if (!readPlaneOk)
				return;

			// transform the origin to the construction plane

			IwVector3d targetPlaneOrig = readPlane.InvertPoint3d(SelectionMeshPlane.Origin);

			targetPlaneOrig.z = 0.0;

			targetPlaneOrig = readPlane.TransformPoint(targetPlaneOrig);

			// SelectionMeshPlane is rebuilt here from the same, still unchanged selection, so it
			// yields the same origin as before.
			IwVector3d translation = targetPlaneOrig - SelectionMeshPlane.Origin;

			IwAxis2Placement newPlacement = IwAxis2Placement.Identity;

			newPlacement.Translate(translation);

			AbstractTopologySelection oldSelection = MeshObject.MeshExec.CurrentSelection;

			// As in SnapToPoint, a Face-type select-all selection stands in during the send, and
			// the saved one is put back after it.
			MeshObject.MeshExec.CurrentSelection = AbstractTopologySelection.CreateSelection(MeshObject.MeshExec, TopologyType.Face);

			MeshObject.MeshExec.CurrentSelection.SelectAll();

			TransformSelectedMeshCmd transCmd = new TransformSelectedMeshCmd(MeshObject.MeshExec);

			transCmd.Transform = newPlacement;
			transCmd.NodeTransformWithScale = MeshObject.NodePlacement;

			transCmd.Send();

			MeshObject.MeshExec.CurrentSelection = oldSelection;

			MeshObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.NormalsGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);

			Global.RepaintAllViews();
			e.Handled = true;
		}


		//
		//  Orient To Plane Command
		//
		public static UiCommand OrientToPlaneRibbonCmd
		{
			get
			{
				if (null == orientToPlaneRibbonCmd)
					orientToPlaneRibbonCmd = new UiCommand("OrientToPlaneCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Orient To Plane", "avares://PowerSurfacingStudio/Resources/orientToPlane_32.png",
							"avares://PowerSurfacingStudio/Resources/orientToPlane_32.png", "Rotates the selection so that it's average normal is parallel to the currently selected construction plane.");

				return orientToPlaneRibbonCmd;
			}
		}
		/// <summary>
		/// Rotates the whole mesh about the selection frame's origin so that the frame's Z axis
		/// turns onto the construction plane's Z axis. It returns with no change when the plane
		/// cannot be read.
		/// </summary>
		private static void OrientToPlane(Object sender, ExecutedRoutedEventArgs e)
		{
			bool readPlaneOk = false;
			IwAxis2Placement readPlane = default(IwAxis2Placement);

			GlobalCore.UICallback.GetConstructionPlane(out readPlaneOk, out readPlane, null);

			if (!readPlaneOk)
				return;

			// rotate the Z axis normal to it

			IwVector3d rotAxis = SelectionMeshPlane.ZAxis * readPlane.ZAxis;

			if (!rotAxis.IsZeroVector())
			{
				rotAxis.Unitize();

				// The angle is measured counterclockwise about the unit axis, from the selection Z
				// to the plane Z. Example: selection Z (0,0,1) and plane Z (1,0,0) give axis
				// (0,1,0) and 90 degrees.
				double rotAngle = rotAxis.CCWAngleBetweenInDegrees(SelectionMeshPlane.ZAxis, readPlane.ZAxis);

				IwAxis2Placement worldOrient = IwAxis2Placement.Identity;
				IwAxis2Placement selectionOrient = IwAxis2Placement.Identity;

				selectionOrient.RotateAboutAxisAtPointDegrees(rotAngle, SelectionMeshPlane.Origin, rotAxis);
				
				// worldOrient is the identity, so inverting it and composing with it leave
				// selectionOrient's rotation as the transform that is sent.
				IwAxis2Placement invWorldOrient = worldOrient.Invert();

				invWorldOrient = invWorldOrient.TransformAxis2Placement(selectionOrient);

				IwAxis2Placement newPlacement = invWorldOrient.TransformAxis2Placement(worldOrient);
				
				// All reads of SelectionMeshPlane above happen before this swap; the select-all
				// Face selection covers the whole mesh for the send.
				AbstractTopologySelection oldSelection = MeshObject.MeshExec.CurrentSelection;

				MeshObject.MeshExec.CurrentSelection = AbstractTopologySelection.CreateSelection(MeshObject.MeshExec, TopologyType.Face);
				MeshObject.MeshExec.CurrentSelection.SelectAll();

				TransformSelectedMeshCmd transCmd = new TransformSelectedMeshCmd(MeshObject.MeshExec);

				transCmd.Transform = newPlacement;
				transCmd.NodeTransformWithScale = MeshObject.NodePlacement;

				transCmd.Send();

				MeshObject.MeshExec.CurrentSelection = oldSelection;

				MeshObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.NormalsGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);

				Global.RepaintAllViews();
			}

			e.Handled = true;
		}


		// 
		//  Create Offset Planar Face Group Command
		//
		public static UiCommand CreateOffsetPlanarFaceGroupRibbonCmd
		{
			get
			{
				// Caption, icons and tooltip come from CreateOffsetPlanarFaceGroupCmd's static
				// getters, as with the other region commands below.
				if (null == createOffsetPlanarFaceGroupRibbonCmd)
					createOffsetPlanarFaceGroupRibbonCmd = new UiCommand("CreateOffsetPlanarFaceGroupRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							CreateOffsetPlanarFaceGroupCmd.GetCommandName(), CreateOffsetPlanarFaceGroupCmd.GetURI32Resource().ToString(),
							CreateOffsetPlanarFaceGroupCmd.GetURI24Resource().ToString(), CreateOffsetPlanarFaceGroupCmd.GetToolTip());

				return createOffsetPlanarFaceGroupRibbonCmd;
			}
		}
		/// <summary>
		/// Pushes the offset planar mode on the edited mesh's CommandModeManager and marks the
		/// event handled. The binding's check has already required an edited mesh with a non-empty
		/// selection.
		/// </summary>
		private static void CreateOffsetPlanarRegion(Object sender, ExecutedRoutedEventArgs e)
		{
			MeshObject.CommandModeManager.PushCommandMode<CreateOffsetPlanarFaceGroupCmdMode>();
			e.Handled = true;
			Global.RepaintAllViews();

		}

		// 
		// Create Planar Face Group Command
		//
		public static UiCommand CreatePlanarFaceGroupRibbonCmd
		{
			get
			{
				if (null == createPlanarFaceGroupRibbonCmd)
					createPlanarFaceGroupRibbonCmd = new UiCommand("CreatePlanarFaceGroupRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							CreatePlanarFaceGroupCmd.GetCommandName(), CreatePlanarFaceGroupCmd.GetURI32Resource().ToString(),
							CreatePlanarFaceGroupCmd.GetURI24Resource().ToString(), CreatePlanarFaceGroupCmd.GetToolTip());

				return createPlanarFaceGroupRibbonCmd;
			}
		}
		private static void CreatePlanarRegion(Object sender, ExecutedRoutedEventArgs e)
		{
			// Same pattern for planar face groups; only the mode type is given to PushCommandMode.
			MeshObject.CommandModeManager.PushCommandMode<CreatePlanarFaceGroupCmdMode>();

			e.Handled = true;

			Global.RepaintAllViews();
		}

		// 
		// Create Conical Face Group Command
		//
		public static UiCommand CreateConicalFaceGroupRibbonCmd
		{
			get
			{
				if (null == createConicalFaceGroupRibbonCmd)
					createConicalFaceGroupRibbonCmd = new UiCommand("CreateConicalFaceGroupRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							CreateConicalFaceGroupCmd.GetCommandName(), CreateConicalFaceGroupCmd.GetURI32Resource().ToString(),
							CreateConicalFaceGroupCmd.GetURI24Resource().ToString(), CreateConicalFaceGroupCmd.GetToolTip());

				return createConicalFaceGroupRibbonCmd;
			}
		}
		private static void CreateConicalRegion(Object sender, ExecutedRoutedEventArgs e)
		{
			// Conical face groups use the same push on the edited mesh's manager, followed by a
			// repaint of all views.
			MeshObject.CommandModeManager.PushCommandMode<CreateConicalFaceGroupCmdMode>();
			e.Handled = true;
			Global.RepaintAllViews();
		}

		// 
		//  Create Cylindrical Face Group Command
		//
		public static UiCommand CreateCylindricalFaceGroupRibbonCmd
		{
			get
			{
				if (null == createCylindricalFaceGroupRibbonCmd)
					createCylindricalFaceGroupRibbonCmd = new UiCommand("CreateCylindricalFaceGroupRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							CreateCylindricalFaceGroupCmd.GetCommandName(), CreateCylindricalFaceGroupCmd.GetURI32Resource().ToString(),
							CreateCylindricalFaceGroupCmd.GetURI24Resource().ToString(), CreateCylindricalFaceGroupCmd.GetToolTip());

				return createCylindricalFaceGroupRibbonCmd;
			}
		}
		private static void CreateCylindricalRegion(Object sender, ExecutedRoutedEventArgs e)
		{
			// Cylindrical face groups push CreateCylindricalFaceGroupCmdMode with the same handled
			// flag and repaint.
			MeshObject.CommandModeManager.PushCommandMode<CreateCylindricalFaceGroupCmdMode>();
			e.Handled = true;
			Global.RepaintAllViews();
		}

		// 
		//  Create Offset Cylindrical Face Group Command
		//
		public static UiCommand CreateOffsetCylindricalFaceGroupRibbonCmd
		{
			get
			{
				if (null == createOffsetCylindricalFaceGroupRibbonCmd)
					createOffsetCylindricalFaceGroupRibbonCmd = new UiCommand("CreateOffsetCylindricalFaceGroupRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							CreateOffsetCylindricalFaceGroupCmd.GetCommandName(), CreateOffsetCylindricalFaceGroupCmd.GetURI32Resource().ToString(),
							CreateOffsetCylindricalFaceGroupCmd.GetURI24Resource().ToString(), CreateOffsetCylindricalFaceGroupCmd.GetToolTip());

				return createOffsetCylindricalFaceGroupRibbonCmd;
			}
		}
		private static void CreateOffsetCylindricalRegion(Object sender, ExecutedRoutedEventArgs e)
		{
			// The offset cylindrical variant follows the planar offset handler, with its own mode
			// type.
			MeshObject.CommandModeManager.PushCommandMode<CreateOffsetCylindricalFaceGroupCmdMode>();
			e.Handled = true;
			Global.RepaintAllViews();
		}

		// 
		//  Create Spherical Face Group Command
		//
		public static UiCommand CreateSphericalFaceGroupRibbonCmd
		{
			get
			{
				if (null == createSphericalFaceGroupRibbonCmd)
					createSphericalFaceGroupRibbonCmd = new UiCommand("CreateSphericalFaceGroupRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							CreateSphericalFaceGroupCmd.GetCommandName(), CreateSphericalFaceGroupCmd.GetURI32Resource().ToString(),
							CreateSphericalFaceGroupCmd.GetURI24Resource().ToString(), CreateSphericalFaceGroupCmd.GetToolTip());

				return createSphericalFaceGroupRibbonCmd;
			}
		}
		private static void CreateSphericalRegion(Object sender, ExecutedRoutedEventArgs e)
		{
			// Spherical face groups push CreateSphericalFaceGroupCmdMode; the selection test in
			// the binding is the only precondition.
			MeshObject.CommandModeManager.PushCommandMode<CreateSphericalFaceGroupCmdMode>();
			e.Handled = true;
			Global.RepaintAllViews();
		}

		// 
		// Create Fit Surface Face Group Command
		//
		public static UiCommand CreateFitSurfaceFaceGroupRibbonCmd
		{
			get
			{
				if (null == createFitSurfaceFaeGroupRibbonCmd)
					createFitSurfaceFaeGroupRibbonCmd = new UiCommand("CreateFitSurfaceFaceGroupRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							CreateFitSurfaceFaceGroupCmd.GetCommandName(), CreateFitSurfaceFaceGroupCmd.GetURI32Resource().ToString(),
							CreateFitSurfaceFaceGroupCmd.GetURI24Resource().ToString(), CreateFitSurfaceFaceGroupCmd.GetToolTip());

				return createFitSurfaceFaeGroupRibbonCmd;
			}
		}
		private static void CreateFitSurfaceFaceGroup(Object sender, ExecutedRoutedEventArgs e)
		{
			// Fit-surface face groups push CreateFitSurfaceFaceGroupCmdMode on the edited mesh's
			// manager.
			MeshObject.CommandModeManager.PushCommandMode<CreateFitSurfaceFaceGroupCmdMode>();
			e.Handled = true;
			Global.RepaintAllViews();
		}

		// 
		//  Create Unknown Face Group Command
		//
		public static UiCommand CreateUnknownFaceGroupRibbonCmd
		{
			get
			{
				if (null == createUnknownFaceGroupRibbonCmd)
					createUnknownFaceGroupRibbonCmd = new UiCommand("CreateUnknownFaceGroupRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							CreateUnknownFaceGroupCmd.GetCommandName(), CreateUnknownFaceGroupCmd.GetURI32Resource().ToString(),
							CreateUnknownFaceGroupCmd.GetURI24Resource().ToString(), CreateUnknownFaceGroupCmd.GetToolTip());

				return createUnknownFaceGroupRibbonCmd;
			}
		}
		private static void CreateUnknownRegion(Object sender, ExecutedRoutedEventArgs e)
		{
			// Face groups of unknown shape push CreateUnknownFaceGroupCmdMode, with the same
			// handled flag and repaint.
			MeshObject.CommandModeManager.PushCommandMode<CreateUnknownFaceGroupCmdMode>();
			e.Handled = true;
			Global.RepaintAllViews();
		}

		//
		//  Align to X-axis Command
		//
		public static UiCommand AlignToXAxisRibbonCmd
		{
			get
			{
				if (null == alignToXAxisRibbonCmd)
					alignToXAxisRibbonCmd = new UiCommand("AlignToXAxisRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Align to X-Axis", "avares://PowerSurfacingStudio/Resources/SubD/S_AlignXAxis_32.png",
							"avares://PowerSurfacingStudio/Resources/SubD/S_AlignXAxis_24.png", "Aligns the selection with the X axis of the world coordinate system.");

				return alignToXAxisRibbonCmd;
			}
		}
		/// <summary>
		/// Rotates the mesh so the selection frame's Z axis points along +X; AlignToAxis does the
		/// work, and this handler marks the event handled and repaints.
		/// </summary>
		private static void AlignToXAxis(Object sender, ExecutedRoutedEventArgs e)
		{
			AlignToAxis(IwVector3d.UnitX);

			e.Handled = true;
			Global.RepaintAllViews();
		}

		//
		//  Align to Z-axis Command
		//
		public static UiCommand AlignToZAxisRibbonCmd
		{
			get
			{
				if (null == alignToZAxisRibbonCmd)
					alignToZAxisRibbonCmd = new UiCommand("AlignToZAxisRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"To Z-Axis", "avares://PowerSurfacingStudio/Resources/SubD/S_AlignZAxis_32.png",
							"avares://PowerSurfacingStudio/Resources/SubD/S_AlignZAxis_24.png", "Aligns the selection with the Z axis of the world coordinate system.");

				return alignToZAxisRibbonCmd;
			}
		}
		private static void AlignToZAxis(Object sender, ExecutedRoutedEventArgs e)
		{
			// Same as the X case, with +Z as the target direction.
			AlignToAxis(IwVector3d.UnitZ);

			e.Handled = true;
			Global.RepaintAllViews();
		}

		//
		//  Align to Y-axis Command
		//
		public static UiCommand AlignToYAxisRibbonCmd
		{
			get
			{
				if (null == alignToYAxisRibbonCmd)
					alignToYAxisRibbonCmd = new UiCommand("AlignYAxisCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Align to Y-Axis", "avares://PowerSurfacingStudio/Resources/SubD/S_AlignYAxis_32.png",
							"avares://PowerSurfacingStudio/Resources/SubD/S_AlignYAxis_24.png", "Aligns the selection with the Y axis of the world coordinate system.");

				return alignToYAxisRibbonCmd;
			}
		}
		private static void AlignToYAxis(Object sender, ExecutedRoutedEventArgs e)
		{
			// Same as the X case, with +Y as the target direction.
			AlignToAxis(IwVector3d.UnitY);

			e.Handled = true;
			Global.RepaintAllViews();
		}

		//
		//  Align to X Negative-axis Command
		//
		public static UiCommand AlignToNegXAxisRibbonCmd
		{
			get
			{
				if (null == alignToNegXAxisRibbonCmd)
					alignToNegXAxisRibbonCmd = new UiCommand("AlignToXNegAxisRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"To Negative X-Axis", "avares://PowerSurfacingStudio/Resources/SubD/S_AlignXAxis_32.png",
							"avares://PowerSurfacingStudio/Resources/SubD/S_AlignXAxis_24.png", "Aligns the selection with the negative X axis of the world coordinate system.");

				return alignToNegXAxisRibbonCmd;
			}
		}
		private static void AlignToNegXAxis(Object sender, ExecutedRoutedEventArgs e)
		{
			// Negating the unit vector gives the opposite target. A frame Z that already points
			// along +X is then opposite, and it takes the half-turn branch in AlignToAxis.
			AlignToAxis(-IwVector3d.UnitX);

			e.Handled = true;
			Global.RepaintAllViews();
		}

		//
		//  Align to Z Negative-axis Command
		//
		public static UiCommand AlignToNegZAxisRibbonCmd
		{
			get
			{
				if (null == alignToNegZAxisRibbonCmd)
					alignToNegZAxisRibbonCmd = new UiCommand("AlignToNegZAxisRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"To Negative Z-Axis", "avares://PowerSurfacingStudio/Resources/SubD/S_AlignZAxis_32.png",
							"avares://PowerSurfacingStudio/Resources/SubD/S_AlignZAxis_24.png", "Aligns the selection with the negative Z axis of the world coordinate system.");

				return alignToNegZAxisRibbonCmd;
			}
		}
		private static void AlignToNegZAxis(Object sender, ExecutedRoutedEventArgs e)
		{
			// Target is -Z; a frame Z of (0,0,1) is opposite to it and gets the 180 degree turn.
			AlignToAxis(-IwVector3d.UnitZ);

			e.Handled = true;
			Global.RepaintAllViews();
		}

		//
		//  Move To Origin Command
		//
		public static UiCommand MoveToOriginRibbonCmd
		{
			get
			{
				if (null == moveToOriginRibbonCmd)
					moveToOriginRibbonCmd = new UiCommand("MoveToOriginRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Move to Origin", "avares://PowerSurfacingStudio/Resources/moveToOrigin_32.png",
							"avares://PowerSurfacingStudio/Resources/moveToOrigin_32.png", "Move the selection center to the world origin.");

				return moveToOriginRibbonCmd;
			}
		}
		/// <summary>
		/// Calls SnapToPoint with the zero vector. Example: a frame origin of (2, 0, -1) moves by
		/// (-2, 0, 1). Unlike CenterSelection, the select-all selection used is of type Face.
		/// </summary>
		private static void MoveToOrigin(Object sender, ExecutedRoutedEventArgs e)
		{
			SnapToPoint(IwVector3d.Zero);

			e.Handled = true;
			Global.RepaintAllViews();
		}

		//
		//  Align to Y Negative-axis Command
		//
		public static UiCommand AlignToNegYAxisRibbonCmd
		{
			get
			{
				if (null == alignToNegYAxisRibbonCmd)
					alignToNegYAxisRibbonCmd = new UiCommand("AlignToNegYAxisRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"To Negative Y-Axis", "avares://PowerSurfacingStudio/Resources/SubD/S_AlignYAxis_32.png",
							"avares://PowerSurfacingStudio/Resources/SubD/S_AlignYAxis_24.png", "Aligns the selection with the negative Y axis of the world coordinate system.");

				return alignToNegYAxisRibbonCmd;
			}
		}
		private static void AlignToNegYAxis(Object sender, ExecutedRoutedEventArgs e)
		{
			// Target is -Y; the rotation is built and applied by AlignToAxis exactly as for the
			// other five directions.
			AlignToAxis(-IwVector3d.UnitY);

			e.Handled = true;
			Global.RepaintAllViews();
		}

		/// <summary>
		/// Builds a rotation R about the selection frame's origin that carries its Z axis onto the
		/// given axis. It then applies R to the whole mesh with a select-all MeshFaceGroup
		/// selection swapped in around the send. The busy cursor is shown for the duration.
		/// </summary>
		private static void AlignToAxis(IwVector3d axis)
		{
			GlobalCore.UICallback.SetBusyCursor();

			// The Z axis is read once; SelectionMeshPlane is rebuilt for the origin and X axis
			// below, and every read happens before the selection swap.
			IwVector3d oldZAxis = SelectionMeshPlane.ZAxis;
			IwVector3d rotAxis = new IwVector3d(axis * oldZAxis);
			IwAxis2Placement R = IwAxis2Placement.Identity;

			// A squared length above 1e-24, that is a length above 1e-12, means the two directions
			// are not parallel. Example: old Z (0,0,1) and target (1,0,0) give the product
			// (0,-1,0) as the rotation axis.
			if (rotAxis.LengthSquared() > 1e-24)
			{
				rotAxis.Unitize();

				double rotA = rotAxis.CCWAngleBetweenInDegrees(oldZAxis, axis);

				R.RotateAboutAxisAtPointDegrees(rotA, SelectionMeshPlane.Origin, rotAxis);
			}
			else if (axis.Dot(oldZAxis) < 1e-12)
			{
				R.RotateAboutAxisAtPointDegrees(180.0, SelectionMeshPlane.Origin, SelectionMeshPlane.XAxis);
			}

			// The selection swap follows the same save, select all, send and restore order as the
			// other transform commands.
			AbstractTopologySelection oldSelection = MeshObject.MeshExec.CurrentSelection;

			MeshObject.MeshExec.CurrentSelection = AbstractTopologySelection.CreateSelection(MeshObject.MeshExec, TopologyType.MeshFaceGroup);

			MeshObject.MeshExec.CurrentSelection.SelectAll();
			
			TransformSelectedMeshCmd transCmd = new TransformSelectedMeshCmd(MeshObject.MeshExec);

			transCmd.NodeTransformWithScale = MeshObject.NodePlacement;
			transCmd.Transform = R;

			transCmd.Send();

			MeshObject.MeshExec.CurrentSelection = oldSelection;

			MeshObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.NormalsGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);

			Global.RepaintAllViews();
			GlobalCore.UICallback.SetDefaultCursor();
		}

		public static UiCommand SectionRibbonCmd
		{
			get
			{
				// The caption is fixed text, both icons are empty, and the tooltip is looked up
				// under the STR_SECTION_TOOLTIP key.
				if (null == sectionRibbonCmd)
					sectionRibbonCmd = new UiCommand("SectionCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Get Cross Section", "", "", Teltazo.Languages.Instance["STR_SECTION_TOOLTIP"]);

				return sectionRibbonCmd;
			}
		}
		/// <summary>
		/// Pushes the section mode on the edited mesh's own CommandModeManager; it neither marks
		/// the event handled nor repaints.
		/// </summary>
		private static void SectionMesh(Object sender, ExecutedRoutedEventArgs e)
		{
			MeshObject.CommandModeManager.PushCommandMode<VPGAMeshSectionCmdMode>();
		}

		//
		//  Hide Mesh Faces command
		//
		public static UiCommand HideMeshFacesRibbonCmd
		{
			get
			{
				if (null == hideMeshFacesRibbonCmd)
					hideMeshFacesRibbonCmd = new UiCommand("HideMeshFacesCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), 
							"Hide Faces", "avares://PowerSurfacingStudio/Resources/S_HideSelection_32.png",
							"avares://PowerSurfacingStudio/Resources/S_HideSelection_32.png", "Hide the current selection");

				return hideMeshFacesRibbonCmd;
			}
		}
		/// <summary>
		/// Sends TopoHideFacesMeshCmd through AbsExecutive; the binding requires a non-empty
		/// selection on an unlocked mesh.
		/// </summary>
		private static void HideFacesOfMesh(Object sender, ExecutedRoutedEventArgs e)
		{
			VPGAMeshObject vpgaMesh = MeshObject;

			if (null == vpgaMesh)
				return;

			TopoHideFacesMeshCmd flipCmd = new TopoHideFacesMeshCmd(vpgaMesh.AbsExecutive);

			flipCmd.Send();

			// Geometry and normal graphics are invalidated before all views repaint, as after the
			// other topology commands.
			vpgaMesh.Invalidate(ValidationTypes.Geometry | ValidationTypes.NormalsGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}

		//
		//  Show Mesh Faces command
		//
		public static UiCommand UnHideAllMeshFacesRibbonCmd
		{
			get
			{
				if (null == unhideAllMeshFacesRibbonCmd)
					unhideAllMeshFacesRibbonCmd = new UiCommand("UnHideAllMeshFacesRibbonCmd", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
							"Unhide All Faces", "avares://PowerSurfacingStudio/Resources/S_UnhideAll_32.png",
							"avares://PowerSurfacingStudio/Resources/S_UnhideAll_32.png", "Unhide all");

				return unhideAllMeshFacesRibbonCmd;
			}
		}
		/// <summary>
		/// Unlike hide, the unhide command is built on MeshExec, and its binding needs only an
		/// unlocked edited mesh, not a selection.
		/// </summary>
		private static void UnHideAllFacesOfMesh(Object sender, ExecutedRoutedEventArgs e)
		{
			if (null == MeshObject)
				return;

			TopoUnHideAllMeshFacesCmd unHideCmd = new TopoUnHideAllMeshFacesCmd(MeshObject.MeshExec);

			unHideCmd.Send();

			MeshObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.NormalsGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry);
			Global.RepaintAllViews();
		}
	}
}
