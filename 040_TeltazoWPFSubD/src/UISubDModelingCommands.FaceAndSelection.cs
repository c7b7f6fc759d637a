/*
 * Exposes the SubD modeling ribbon commands for face tools, selection modes, triad orientation and
 * mesh display, along with the execute handlers for face cutting, quick slicing, hinging and
 * flipping. Each command property builds its RibbonCommand on the first get and returns that same
 * cached instance on every later get, so everything that reads the property shares one command
 * object. Every handler starts from Global.CurrentEditingObject and does nothing unless it is a
 * VPGASubDObject. The interactive tools (cut, quick slice, hinge) first set display and snapping
 * state on that object and then push a command mode. The flip handlers instead send a one-shot
 * sub-object command, invalidate the object and repaint all views.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Teltazo.CoreSubD;
using Teltazo.VPGAGraphManager;

using Teltazo.VPGASubObjectCommands;

using Teltazo.SolidsApplications;
using Teltazo.VPGATopLevelObjects;
using Strings = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings;
using Labels = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels;

namespace Teltazo.WPFSubD
{
	/// <summary>
	/// Contains the commands that are available in the SubD Modeling Environment
	/// </summary>
	public partial class UISubDModelingCommands
	{

		/// <summary>
		/// Flip selected faces command
		/// </summary>
		public static RibbonCommand FlipSelectedFacesCommand
		{
			// Lazy creation: the first get builds the command from the routed name, the Ribbon
			// owner type, the localized label, the 32- and 24-pixel icon pack URIs and the
			// localized tooltip, and every later get returns the cached instance.
			get
			{
				// A null field means the command has not been built yet; nothing here sets it back
				// to null, so after the first get the same object is handed out.
				if (flipSelectedFacesCommand == null)
				{
					flipSelectedFacesCommand = new RibbonCommand("FlipSelectedFacesCommand", typeof(Ribbon), Labels.FlipSelectedFaces, "pack://application:,,,/Cyborg3D;component/Resources/S_FlipSelFaces_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_FlipSelected_24.png", Strings.UIPolyMod_Tip_FlipSelectedFaces);
				}
				return flipSelectedFacesCommand;
			}
		}

		/// <summary>
		/// Flip all faces command
		/// </summary>
		public static RibbonCommand FlipAllFacesCommand
		{
			get
			{
				// Same lazy pattern as FlipSelectedFacesCommand, with its own label, icons and
				// tooltip.
				if (flipAllFacesCommand == null)
				{
					flipAllFacesCommand = new RibbonCommand("FlipAllFacesCommand", typeof(Ribbon), Labels.FlipAllFaces, "pack://application:,,,/Cyborg3D;component/Resources/S_FlipFaces_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_FlipFaces_24.png", Strings.UIPolyMod_Tip_FlipAllFaces);
				}
				return flipAllFacesCommand;
			}
		}

		/// <summary>
		/// QuickSlice command.
		/// </summary>
		public static RibbonCommand QuickSliceCommand
		{
			get
			{
				if (quickSliceCommand == null)
				{
					// The tooltip here is a literal string rather than an entry from the Strings
					// resources, so it is not localized like the label.
					quickSliceCommand = new RibbonCommand("QuickSliceCommand", typeof(Ribbon), Labels.QuickSlice, "pack://application:,,,/Cyborg3D;component/Resources/S_PlanarSlice_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_PlanarSlice_24.png", "Slice the current selection");
				}
				return quickSliceCommand;
			}
		}
		/// <summary>
		/// FaceHinge command.
		/// </summary>
		public static RibbonCommand FaceHingeCommand
		{
			get
			{
				if (faceHingeCommand == null)
				{
					// Label comes from the resources while the tooltip is a literal; the icons are
					// the hinge images.
					faceHingeCommand = new RibbonCommand("FaceHingeCommand", typeof(Ribbon), Labels.FaceHinge,"pack://application:,,,/Cyborg3D;component/Resources/S_Hinge_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_Hinge_24.png", "Apply face hinge to current selection");
				}
				return faceHingeCommand;
			}
		}

		/// <summary>
		/// FaceCut command
		/// </summary>
		public static RibbonCommand FaceCutCommand
		{
			get
			{
				if (faceCutCommand == null)
				{
					// The tooltip literal is the same text QuickSliceCommand uses, so the two
					// commands show the same tip and are told apart by label and icon.
					faceCutCommand = new RibbonCommand("FaceCutCommand", typeof(Ribbon), Labels.FaceCut, "pack://application:,,,/Cyborg3D;component/Resources/cut_faces_32.png", "pack://application:,,,/Cyborg3D;component/Resources/cut_faces_24.png", "Slice the current selection");
				}
				return faceCutCommand;
			}


		}

		/// <summary>
		/// Cut faces based on a cutting line.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void CutFaces(Object sender, ExecutedRoutedEventArgs e)
		{
			// The as-cast yields null both when nothing is being edited and when the editing
			// object is not a SubD object; in either case the handler returns without touching
			// display state or pushing a mode.
			VPGASubDObject virtualObject = Global.CurrentEditingObject as VPGASubDObject;
			if (virtualObject == null)
			{
				return;
			}
			// Mesh highlighting is turned off and edges are made visible before the mode starts,
			// so edges are drawn while the cutting line is placed.
			virtualObject.HighlightSubDMesh = false;
			virtualObject.HideEdges = false;
			// Snapping is replaced with a fresh parameter set constrained to all entity types,
			// discarding whatever snapping the object had before this command.
			virtualObject.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.AllEntities);
			// Wireframe is switched on only for the active viewport; other viewports keep their
			// current display setting.
			Global.ActiveViewport.DisplayWireframe = true;

			// The mode is pushed last so it starts with the display and snapping state above
			// already in place; the handler returns at once and the actual cut is carried out by
			// VPGAFaceSliceCmdMode.
			virtualObject.CommandModeManager.PushCommandMode<VPGAFaceSliceCmdMode>();
		}


		/// <summary>
		/// Flip selected faces.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void FlipSelectedFaces(Object sender, ExecutedRoutedEventArgs e)
		{
			// Same guard as CutFaces: without an editable SubD object the flip is skipped
			// silently.
			VPGASubDObject virtualObject = Global.CurrentEditingObject as VPGASubDObject;
			if (virtualObject == null)
			{
				return;
			}

			// The command is built against the object's SubDExec, tying it to this object's SubD
			// data.
			AbstractSubObjectCommand flipFacesCmd = new FlipFacesCmd(virtualObject.SubDExec);
			// Send runs the flip; the invalidation that follows requests a rebuild of everything
			// derived from the mesh, and only after that are the views repainted, so the repaint
			// draws the updated data.
			flipFacesCmd.Send();
			virtualObject.Invalidate(ValidationTypes.ValidateEverything);
			Global.RepaintAllViews();
		}

		/// <summary>
		/// Flip all faces. 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void FlipAllFaces(Object sender, ExecutedRoutedEventArgs e)
		{
			// Same guard as the other handlers.
			VPGASubDObject virtualObject = Global.CurrentEditingObject as VPGASubDObject;
			if (virtualObject == null)
			{
				return;
			}

			// Same send, invalidate and repaint sequence as FlipSelectedFaces, with
			// FlipAllFacesCmd in place of FlipFacesCmd.
			AbstractSubObjectCommand flipAllFacesCmd = new FlipAllFacesCmd(virtualObject.SubDExec);
			flipAllFacesCmd.Send();
			virtualObject.Invalidate(ValidationTypes.ValidateEverything);
			Global.RepaintAllViews();
		}
		/// <summary>
		/// Quick slice faces based on a cutting line.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void QuickSlice(Object sender, ExecutedRoutedEventArgs e)
		{
			// Same guard as the other handlers: a missing or non-SubD editing object makes this a
			// no-op.
			VPGASubDObject virtualObject = Global.CurrentEditingObject as VPGASubDObject;
			if (virtualObject == null)
			{
				return;
			}
			// Same display and snapping setup as CutFaces; the only difference between the two
			// handlers is which command mode is pushed.
			virtualObject.HighlightSubDMesh = false;
			virtualObject.HideEdges = false;
			virtualObject.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.AllEntities);
			Global.ActiveViewport.DisplayWireframe = true;

			// Pushed after the setup lines so VPGAQuickSliceCmdMode starts with edges visible,
			// all-entity snapping and wireframe on.
			virtualObject.CommandModeManager.PushCommandMode<VPGAQuickSliceCmdMode>();
		}

		/// <summary>
		/// Face hinge faces based on a axis of the normal .
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void FaceHinge(Object sender, ExecutedRoutedEventArgs e)
		{
			// Same guard as the other handlers.
			VPGASubDObject virtualObject = Global.CurrentEditingObject as VPGASubDObject;
			if (virtualObject == null)
			{
				return;
			}
			// Same highlight, edge and snapping setup as CutFaces and QuickSlice.
			virtualObject.HighlightSubDMesh = false;
			virtualObject.HideEdges = false;
			virtualObject.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.AllEntities);
			// Unlike CutFaces and QuickSlice, wireframe display is turned off in the active
			// viewport before this mode starts.
			Global.ActiveViewport.DisplayWireframe = false;

			// VPGAFaceHingeCmdMode takes over from here; the handler itself returns right after
			// the push.
			virtualObject.CommandModeManager.PushCommandMode<VPGAFaceHingeCmdMode>();
		}

		/// <summary>
		/// Insert edges command
		/// </summary>
		public static RibbonCommand InsertEdgesCommand
		{
			get
			{
				if (insertEdgesCommand == null)
				{
					// The routed name carries a SubD prefix that the property name lacks, and the
					// tooltip is a literal rather than a resource string.
					insertEdgesCommand = new RibbonCommand("SubDInsertEdgesCommand", typeof(Ribbon), Labels.InsertEdges, "pack://application:,,,/Cyborg3D;component/Resources/S_InsertEdges_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_InsertEdges_24.png", "Insert edges in current object");
				}
				return insertEdgesCommand;
			}
		}
		/// <summary>
		/// Geom Orientation Ribbon command.
		/// </summary>
		public static RibbonCommand GeomOrientRibbonCmd
		{
			get
			{
				if (geomOrientRibbonCmd == null)
				{
					// First of four triad orientation commands (geometric, screen, lock, world)
					// that share this lazy pattern; their routed names are GeometryOrientation,
					// ScreenOrientation, LockOrientation and WorldOrientation.
					geomOrientRibbonCmd = new RibbonCommand("GeometryOrientation", typeof(Ribbon), Labels.GeometricTriad, "pack://application:,,,/Cyborg3D;component/Resources/S_GeometricTriad_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_GeometricTriad_24.png", Strings.UISelection_TriadGeom);
				}
				return geomOrientRibbonCmd;
			}
		}

		/// <summary>
		/// Screen Orientation Ribbon command.
		/// </summary>
		public static RibbonCommand ScreenOrientRibbonCmd
		{
			get
			{
				if (screenOrientRibbonCmd == null)
				{
					// Screen triad variant; only routed name, label, icons and tooltip differ from
					// the geometric one.
					screenOrientRibbonCmd = new RibbonCommand("ScreenOrientation", typeof(Ribbon), Labels.ScreenTriad, "pack://application:,,,/Cyborg3D;component/Resources/S_ScreenTriad_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ScreenTriad_24.png", Strings.UISelection_TriadScreen);
				}
				return screenOrientRibbonCmd;
			}
		}
		/// <summary>
		/// Lock Orientation Ribbon command.
		/// </summary>
		public static RibbonCommand LockOrientRibbonCmd
		{
			get
			{
				if (lockOrientRibbonCmd == null)
				{
					// Lock triad variant of the same pattern.
					lockOrientRibbonCmd = new RibbonCommand("LockOrientation", typeof(Ribbon), Labels.LockTriad, "pack://application:,,,/Cyborg3D;component/Resources/S_LockTriad_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_LockTriad_24.png", Strings.UISelection_TriadLock);
				}
				return lockOrientRibbonCmd;
			}
		}
		/// <summary>
		/// World Orientation Ribbon command
		/// </summary>
		public static RibbonCommand WorldOrientRibbonCmd
		{
			get
			{
				if (worldOrientRibbonCmd == null)
				{
					// World triad variant of the same pattern.
					worldOrientRibbonCmd = new RibbonCommand("WorldOrientation", typeof(Ribbon), Labels.WorldTriad, "pack://application:,,,/Cyborg3D;component/Resources/S_WorldTriad_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_WorldTriad_24.png", Strings.UISelection_TriadWorld);
				}
				return worldOrientRibbonCmd;
			}
		}
		/// <summary>
		/// Face Selection Ribbon Command.
		/// </summary>
		public static RibbonCommand FaceSelectionRibbonCmd
		{
			get
			{
				if (faceSelectionRibbonCmd == null)
				{
					// Face selection mode command, built lazily like the others.
					faceSelectionRibbonCmd = new RibbonCommand("FaceSelectionCommand", typeof(Ribbon), Labels.FaceSelection, "pack://application:,,,/Cyborg3D;component/Resources/S_FaceSelect_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_FaceSelect_24.png", Strings.UISubDApp_Tip_Faces);
				}
				return faceSelectionRibbonCmd;
			}
		}
		/// <summary>
		/// Face cluster selection Ribbon Command.
		/// </summary>
		public static RibbonCommand FaceClusterSelectionRibbonCmd
		{
			get
			{
				if (faceClusterSelectionRibbonCmd == null)
				{
					// Reuses the face selection icons, so on the ribbon this command differs from
					// FaceSelectionRibbonCmd only by label and tooltip.
					faceClusterSelectionRibbonCmd = new RibbonCommand("FaceClusterSelectionCommand", typeof(Ribbon), Labels.FaceClusterSelection, "pack://application:,,,/Cyborg3D;component/Resources/S_FaceSelect_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_FaceSelect_24.png", Strings.UISubDApp_Tip_FaceCluster);
				}
				return faceClusterSelectionRibbonCmd;
			}
		}
		/// <summary>
		/// Edge Selection Ribbon command.
		/// </summary>
		public static RibbonCommand EdgeSelectionRibbonCmd
		{
			get
			{
				if (edgeSelectionRibbonCmd == null)
				{
					// Edge selection mode command with its own label, icons and tooltip.
					edgeSelectionRibbonCmd = new RibbonCommand("EdgeSelectionCommand", typeof(Ribbon), Labels.EdgeSelection, "pack://application:,,,/Cyborg3D;component/Resources/S_EdgeSelect_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_EdgeSelect_24.png", Strings.UISubDApp_Tip_Edges);
				}
				return edgeSelectionRibbonCmd;
			}
		}
		/// <summary>
		/// Vertex Selection Ribbon Command.
		/// </summary>
		public static RibbonCommand VertexSelectionRibbonCmd
		{
			get
			{
				if (vertexSelectionRibbonCmd == null)
				{
					// Vertex selection mode command.
					vertexSelectionRibbonCmd = new RibbonCommand("VertexSelectionCommand", typeof(Ribbon), Labels.VertexSelection, "pack://application:,,,/Cyborg3D;component/Resources/S_VertexSelect_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_VertexSelect_24.png", Strings.UISubDApp_Tip_Verts);
				}
				return vertexSelectionRibbonCmd;
			}
		}

		/// <summary>
		/// Constraint Selection Ribbon Command.
		/// </summary>
		public static RibbonCommand ConstraintSelectionRibbonCmd
		{
			get
			{
				if (constraintSelectionRibbonCmd == null)
				{
					// Shares label, icons and tooltip with VertexSelectionRibbonCmd; only the
					// routed name ConstraintSelectionCommand sets it apart.
					constraintSelectionRibbonCmd = new RibbonCommand("ConstraintSelectionCommand", typeof(Ribbon), Labels.VertexSelection, "pack://application:,,,/Cyborg3D;component/Resources/S_VertexSelect_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_VertexSelect_24.png", Strings.UISubDApp_Tip_Verts);
				}
				return constraintSelectionRibbonCmd;
			}
		}

		/// <summary>
		/// Edge Ring Selection Ribbon Command.
		/// </summary>
		public static RibbonCommand EdgeRingSelectionRibbonCmd
		{
			get
			{
				if (edgeRingSelectionRibbonCmd == null)
				{
					// Edge ring selection command; the routed name is EdgeRingSelectionCommand.
					edgeRingSelectionRibbonCmd = new RibbonCommand("EdgeRingSelectionCommand", typeof(Ribbon), Labels.EdgeRingSelection, "pack://application:,,,/Cyborg3D;component/Resources/S_EdgeRingSelect_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_EdgeRingSelect_24.png", Strings.UISubDApp_Tip_ERing);
				}
				return edgeRingSelectionRibbonCmd;
			}
		}
		/// <summary>
		/// Edge Loop selection Ribbon Command.
		/// </summary>
		public static RibbonCommand EdgeLoopSelectionRibbonCmd
		{
			get
			{
				if (edgeLoopSelectionRibbonCmd == null)
				{
					// Edge loop selection command with its own icons.
					edgeLoopSelectionRibbonCmd = new RibbonCommand("EdgeLoopSelectionCommand", typeof(Ribbon), Labels.EdgeLoopSelection, "pack://application:,,,/Cyborg3D;component/Resources/S_EdgeLoopSelect_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_EdgeLoopSelect_24.png", Strings.UISubDApp_Tip_ELoop);
				}
				return edgeLoopSelectionRibbonCmd;
			}
		}
		/// <summary>
		/// Face Ring selection Ribbon Command.
		/// </summary>
		public static RibbonCommand FaceRingSelectionRibbonCmd
		{
			get
			{
				if (faceRingSelectionRibbonCmd == null)
				{
					// Face ring selection uses the face loop icon files.
					faceRingSelectionRibbonCmd = new RibbonCommand("FaceRingSelectionCommand", typeof(Ribbon), Labels.FaceRingSelection, "pack://application:,,,/Cyborg3D;component/Resources/S_FaceLoopSelect_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_FaceLoopSelect_24.png", Strings.UISubDApp_Tip_FRing);
				}
				return faceRingSelectionRibbonCmd;
			}
		}
		/// <summary>
		/// Element Selection Ribbon Command.
		/// </summary>
		public static RibbonCommand ElementSelectionRibbonCmd
		{
			get
			{
				if (elementSelectionRibbonCmd == null)
				{
					// Label is SelectGroup and the tooltip is the connected-group tip, although
					// the routed name is ElementSelectionCommand.
					elementSelectionRibbonCmd = new RibbonCommand("ElementSelectionCommand", typeof(Ribbon), Labels.SelectGroup, "pack://application:,,,/Cyborg3D;component/Resources/S_SelectElement_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_SelectElement_24.png", Strings.UISubDApp_Tip_SelectConnectedGroup);
				}
				return elementSelectionRibbonCmd;
			}
		}
		/// <summary>
		/// All Selection Ribbon Command.
		/// </summary>
		public static RibbonCommand AllSelectionRibbonCmd
		{
			get
			{
				if (allSelectionRibbonCmd == null)
				{
					// The routed name is GeomObjectSelectAnyCommand while the property is named
					// AllSelectionRibbonCmd; label and tooltip come from the SelectAny resources.
					allSelectionRibbonCmd = new RibbonCommand("GeomObjectSelectAnyCommand", typeof(Ribbon), Labels.SelectAny, "pack://application:,,,/Cyborg3D;component/Resources/S_SelectAny_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_SelectAny_24.png", Strings.UISubDApp_Tip_SelAny);
				}
				return allSelectionRibbonCmd;
			}
		}


		/// <summary>
		/// SelectAll selection command.
		/// </summary>
		public static RibbonCommand GeomObjSelectAllCommand
		{
			get
			{
				if (geomObjectSelectAllCommand == null)
				{
					// Backed by the geomObjectSelectAllCommand field, whose name differs from the
					// property name GeomObjSelectAllCommand.
					geomObjectSelectAllCommand = new RibbonCommand("GeomObjSelectAllCommand", typeof(Ribbon), Labels.SelectAll, "pack://application:,,,/Cyborg3D;component/Resources/S_SelectAll_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_SelectAll_24.png", Strings.UISubDApp_Tip_SelAll);
				}
				return geomObjectSelectAllCommand;
			}
		}

		/// <summary>
		/// ExpandSelection command.
		/// </summary>
		public static RibbonCommand ExpandSelectionCommand
		{
			get
			{
				if(expandSelectionCommand == null)
				{
					// The last argument is the label string again, so the tooltip text equals the
					// button text.
					expandSelectionCommand = new RibbonCommand("ExpandSelectionCommand", typeof(Ribbon), Labels.ExpandSelection, "pack://application:,,,/Cyborg3D;component/Resources/S_ExpandSelection_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ExpandSelection_24.png",Labels.ExpandSelection);
				}
				return expandSelectionCommand;
			}
		}
		/// <summary>
		/// ShrinkSelection command.
		/// </summary>
		public static RibbonCommand ShrinkSelectionCommand
		{
			get
			{
				if (shrinkSelectionCommand == null)
				{
					// Routed name says Shrink while the label and icons say Contract; as with
					// ExpandSelectionCommand the tooltip is the label itself.
					shrinkSelectionCommand = new RibbonCommand("ShrinkSelectionCommand", typeof(Ribbon), Labels.ContractSelection, "pack://application:,,,/Cyborg3D;component/Resources/S_ContractSelection_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ContractSelection_24.png", Labels.ContractSelection);
				}
				return shrinkSelectionCommand;
			}
		}

		/// <summary>
		/// Select Inverse command.
		/// </summary>
		public static RibbonCommand GeomObjSelectInvertCommand
		{
			get
			{
				if (geomObjSelectInvertCommand == null)
				{
					// Invert selection command with a localized tooltip.
					geomObjSelectInvertCommand = new RibbonCommand("GeomObjSelectInvertCommand", typeof(Ribbon), Labels.InvertSelection, "pack://application:,,,/Cyborg3D;component/Resources/S_InvertSelection_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_InvertSelection_24.png", Strings.UISubDApp_Tip_InvertSel);
				}
				return geomObjSelectInvertCommand;
			}
		}
		/// <summary>
		/// SelectPartialLoop command.
		/// </summary>
		public static RibbonCommand SelectPartialLoopCommand
		{
			get
			{
				if (selectPartialLoopCommand == null)
				{
					// Partial loop selection command; its icons are shared with
					// SelectCreasesCommand.
					selectPartialLoopCommand = new RibbonCommand("SelectPartialLoopCommand", typeof(Ribbon), Labels.SelectPartialLoop, "pack://application:,,,/Cyborg3D;component/Resources/S_PartialLoop_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_PartialLoop_24.png", Strings.UISubDApp_Tip_SelectPartialLoop);
				}
				return selectPartialLoopCommand;
			}
		}
		/// <summary>
		/// SelectCreases command.
		/// </summary>
		public static RibbonCommand SelectCreasesCommand
		{
			get
			{
				if (selectCreasesCommand == null)
				{
					// Reuses the partial loop icons, so on the ribbon only the label and tooltip
					// distinguish it from SelectPartialLoopCommand.
					selectCreasesCommand = new RibbonCommand("SelectCreasesCommand", typeof(Ribbon), Labels.SelectCreases, "pack://application:,,,/Cyborg3D;component/Resources/S_PartialLoop_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_PartialLoop_24.png", Strings.UISubDApp_Tip_SelectCreases);
				}
				return selectCreasesCommand;
			}
		}
		/// <summary>
		/// DisplaySubdToggle Ribbon command.
		/// </summary>
		public static RibbonCommand DisplaySubdToggleRibbonCmd
		{
			get
			{
				if (displaySubdToggleRibbonCmd == null)
				{
					// Both icon URIs point at the same 24-pixel control mesh image, so this
					// command has no separate 32-pixel icon.
					displaySubdToggleRibbonCmd = new RibbonCommand("DisplaySubDToggleCommand", typeof(Ribbon), Labels.DisplaySubDToggle, "pack://application:,,,/Cyborg3D;component/Resources/S_ControlMesh_24.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ControlMesh_24.png", Strings.UISubDApp_Tip_DisplaySubDToggle);
				}
				return displaySubdToggleRibbonCmd;
			}
		}
		/// <summary>
		/// DisplaySubd command.
		/// </summary>
		public static RibbonCommand DisplaySubdRibbonCmd
		{
			get
			{
				if (displaySubdRibbonCmd == null)
				{
					// Routed name DisplaySubdCommand, paired with the SubD mode icons.
					displaySubdRibbonCmd = new RibbonCommand("DisplaySubdCommand", typeof(Ribbon), Labels.DisplaySubDMesh, "pack://application:,,,/Cyborg3D;component/Resources/S_SubDMode_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_SubDMode_24.png", Strings.UISubDApp_Tip_SubD);
				}
				return displaySubdRibbonCmd;
			}
		}
		/// <summary>
		/// DisplayControl command.
		/// </summary>
		public static RibbonCommand DisplayControlRibbonCmd
		{
			get
			{
				if (displayControlRibbonCmd == null)
				{
					// Control mesh display command, built lazily like the other display commands.
					displayControlRibbonCmd = new RibbonCommand("DisplayControlCommand", typeof(Ribbon), Labels.DisplayControlMesh, "pack://application:,,,/Cyborg3D;component/Resources/S_CtrlMeshMode_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_CtrlMeshMode_24.png", Strings.UISubDApp_Tip_Control);
				}
				return displayControlRibbonCmd;
			}
		}
		/// <summary>
		/// DisplaySubdCageRibbon command.
		/// </summary>
		public static RibbonCommand DisplaySubdCageRibbonCmd
		{
			get
			{
				if (displaySubdCageRibbonCmd == null)
				{
					// SubD plus cage display command; icons are the SubDPlusCageMode images.
					displaySubdCageRibbonCmd = new RibbonCommand("DisplaySubdCageCommand", typeof(Ribbon), Labels.DisplaySubDCage, "pack://application:,,,/Cyborg3D;component/Resources/S_SubDPlusCageMode_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_SubDPlusCageMode_24.png", Strings.UISubDApp_Tip_SubDCage);
				}
				return displaySubdCageRibbonCmd;
			}
		}
		/// <summary>
		/// Show faces Ribbon command..
		/// </summary>
		public static RibbonCommand ShowFacesRibbonCmd
		{
			get
			{
				if (showFacesRibbonCmd == null)
				{
					// Last lazily built command in this part of the class; same pattern, with the
					// show-faces label, icons and tooltip.
					showFacesRibbonCmd = new RibbonCommand("ShowFacesCommand", typeof(Ribbon), Labels.ShowFaces, "pack://application:,,,/Cyborg3D;component/Resources/S_ShowFaces_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ShowFaces_24.png", Strings.UISubDApp_Tip_ShowFaces);
				}
				return showFacesRibbonCmd;
			}
		}

	}
}
