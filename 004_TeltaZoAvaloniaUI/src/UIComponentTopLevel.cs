/*
 * Builds the top-level object ribbon tab and supplies the object-level hooks that the UI framework
 * calls through the overrides of AbstractUIComponent. CreateTab creates the tab, binds its buttons
 * to static command objects, hides some buttons, and stores the tab in a static field.
 * SetEditingObject reads that field and does nothing until CreateTab has run.
 * GetObjectLevelRightClickCommands turns a graph node into a list of command-name strings by
 * running a chain of type tests, most of which add entries and fall through to the next test.
 * InitializeCommandBindings registers three groups of bindings, tags them as general, and then,
 * only when asked, maps command-mode types to their UI groups.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Teltazo.CommandModes;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Curve;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using ActiproSoftware.UI.Avalonia.Controls.Bars;

namespace Teltazo.AvaloniaUI
{
    public class UIComponentTopLevel : AbstractUIComponent
    {
        /// <summary>
        /// Static, so every instance of this class shares one tab reference. Each CreateTab call
        /// replaces it, and SetEditingObject returns early while it is still null.
        /// </summary>
        public static WPFTabObjectLevelArtToPart? OLATPTab;

		/// <summary>
		/// Constructor
		/// </summary>
		public UIComponentTopLevel()
        {
		}

        /// <summary>
        /// Create the UI tab
        /// </summary>
        /// <returns></returns>
        public override RibbonTabItem CreateTab()
        {
            // A fresh tab is built on every call, and the static reference then points at this
            // newest tab.
            OLATPTab = new WPFTabObjectLevelArtToPart();

            OLATPTab.IsVisible = true;

            // Pattern, Boolean, trim-and-sew and Brep conversion buttons come from the Brep
            // modeling command set, while settings, AI, history and save buttons use the
            // application commands.
            OLATPTab.RotationalPatternButton.Command = UIBrepModelingCommands.RotationalPatternCommand;
            OLATPTab.LinearPatternButton.Command = UIBrepModelingCommands.LinearPatternCommand;
            OLATPTab.CurvePatternButton.Command = UIBrepModelingCommands.CurvePatternCommand;

            OLATPTab.ApplicationSettingsButton.Command = UISubdApplicationCommands.PlatformSettingsRibbonCmd;
            OLATPTab.DocumentSettingsButton.Command = UISubdApplicationCommands.DocumentSettingsRibbonCmd;

            OLATPTab.AICommandButton.Command = UISubdApplicationCommands.AiCommandRibbonCmd;
			OLATPTab.ClearHistoryButton.Command = UISubdApplicationCommands.ClearHistoryRibbonCmd;

            OLATPTab.BooleanObjectsButton.Command = UIBrepModelingCommands.BrepBooleanCommand;
            OLATPTab.TrimAndSewButton.Command = UIBrepModelingCommands.BrepTrimAndSewCommand;

            OLATPTab.SubDToMeshButton.Command = UIObjectLevelCommands.SubDToMeshCommand;
            OLATPTab.MeshToSubDButton.Command = UIObjectLevelCommands.MeshToSubDCommand;
            OLATPTab.BrepToMeshButton.Command = UIBrepModelingCommands.BrepToMeshCommand;
            OLATPTab.BrepToSubDButton.Command = UIBrepModelingCommands.BrepToSubDCommand;

            OLATPTab.AlignObjectsButton.Command = UIObjectLevelCommands.AlignObjectsRibbonCmd;
			OLATPTab.TransformObjectsButton.Command = UIObjectLevelCommands.TransformObjectsRibbonCmd;
			OLATPTab.deleteObjectsButton.Command = UIObjectLevelCommands.DeleteSelectedObjectsRibbonCmd;
            OLATPTab.deleteObjectsButton.Command = UIObjectLevelCommands.DeleteSelectedObjectsRibbonCmd;
            OLATPTab.editSelectedButton.Command = UIObjectLevelCommands.EditSelectedObjectRibbonCmd;

            OLATPTab.CopyObjectsButton.Command = UIObjectLevelCommands.CopyObjectsRibbonCmd;
            OLATPTab.VoiceInputToggleButton.Command = UIObjectLevelCommands.VoiceInputToggleRibbonCmd;
            // Voice input still gets its command but always starts hidden, so it only appears if
            // other code makes it visible again.
            OLATPTab.VoiceInputToggleButton.IsVisible = false;

            OLATPTab.SaveAndIncrementButton.Command = UISubdApplicationCommands.SaveAndIncrementFileRibbonCmd;
            OLATPTab.SaveAndIncrementButton.IsVisible = false;
            // The bitwise test hides scripting and save-and-increment unless the DebugTools
            // product flag is set.
            if ((Global.PlatformSettings.Products & PlatformSettings.StandaloneProductBitFlags.DebugTools) == 0)
            {
                // Scripting is hidden only in this branch, for example when the Products value
                // lacks the DebugTools bit and the AND gives 0.
                OLATPTab.Scripting.IsVisible = false;
                OLATPTab.SaveAndIncrementButton.IsVisible = false;

                OLATPTab.SaveAndIncrementButton.IsVisible = false;
            }

            return (OLATPTab);
        }

        /// <summary>
        /// Enables the button, sets its size, and copies the command's screen-tip description,
        /// header and footer onto it. A Medium size also clears the label, so a Large button keeps
        /// its label and a Medium one shows none.
        /// </summary>
        public void InitButton(BarButton button, UiCommand command, VariantSize varSize)
        {
            button.IsEnabled = true;
            button.VariantSize = varSize;
            ToolTip.SetTip(button, command.ScreenTipDescription);
            button.ScreenTipHeader = command.ScreenTipHeader;
            button.ScreenTipFooter = command.ScreenTipFooter;
            if (varSize == VariantSize.Medium)
            {
                button.Label = "";
            }
        }

		/// <summary>
		/// Load the right-click context menu
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override BarMenuFlyout? LoadContextMenu(object? obj)
        {
            // This component offers no right-click flyout, so callers get null for any object and
            // must handle that.
            return (null);
        }

		#region OBJECT_LEVEL_UI

		/// <summary>
		/// This method creates the right-click commands of the Part History 
		/// </summary>
		/// <param name="go"></param>
		/// <returns></returns>
		public override IwTArray<IwTArray<string>>? GetObjectLevelRightClickCommands(GraphNode? go)
        {
            // The result is an outer array with exactly one inner list, and every matched rule
            // appends command-name strings to that inner list.
            IwTArray<IwTArray<string>>? rightClickCommands = new IwTArray<IwTArray<string>>();
            IwTArray<string>? commands = new IwTArray<string>();
            rightClickCommands.Add(commands);

            // Assembly and reference objects get rollback entries but do not return, so a
            // reference object also reaches the Brep face checks further down.
            if (go is VPGAAssemblyObject || go is VPGAReferenceObject)
            {
                commands.Add("RollBackToCommand");
                commands.Add("MoveRollbackToEndCmd");
            }
            // Part history containers return a fixed list at once. RollBackToCommand comes first
            // only when the parent is an assembly, which gives 7 entries in that case and 6
            // otherwise.
            if (go is PartHistoryContainer)
            {
                if (go.Parent is VPGAAssemblyObject)
                {
                    commands.Add("RollBackToCommand");
                }
                commands.Add("EditSelectedObjectRibbonCmd");
                commands.Add("CreateNewPartCommand");
                commands.Add("DeletePartCommand");
                commands.Add("SetActivePartCommand");
                commands.Add("CopyPartCommand");
                commands.Add("RollForwardCommand");
                return (rightClickCommands);
            }

            // Material instances get only the texture-mapping entry and skip every later rule.
            if (go is IwMaterialInstance)
            {
                commands.Add("CreateTextureMappingCommand");
                return (rightClickCommands);
            }

            // Sketch and construction-plane entries need a face group with an implicit surface.
            // Without one, only the edit entry is added, and control falls through to the later
            // checks.
            if (go is MeshFaceGroupContainerCmd meshFaceGroupContainer)
            {
                commands.Add("EditSelectedObjectRibbonCmd");
                MeshFaceGroup? faceGroup = meshFaceGroupContainer.GetMeshFaceGroup();
                if (faceGroup != null &&  faceGroup.ImplicitSurface != null)
                {
                    commands.Add("NewSketchCommand");
                    commands.Add("CreateConstructionPlaneCommand");
                }

            }
            if (go is VPGAMeshFaceGroupObject meshFaceGroup)
            {
                commands.Add("EditSelectedObjectRibbonCmd");
                MeshFaceGroup? faceGroup = meshFaceGroup.GetMeshFaceGroup();
                if (faceGroup != null && faceGroup.ImplicitSurface != null)
                {
                    commands.Add("NewSketchCommand");
                    commands.Add("CreateConstructionPlaneCommand");
                }
            }
            if (go is VPGAMeshFaceGroupObject)
            {
                commands.Add("EditSelectedObjectRibbonCmd");
            }

            // Volume clippers stop here with just the edit entry.
            if (go is VolumeClipperGraphicObject)
            {
                commands.Add("EditSelectedObjectRibbonCmd");
                return (rightClickCommands);
            }

            // The container is swapped for its single plane child, so the plane rule below and all
            // later type tests see the plane instead of the container.
            if (go is ConstructionPlaneContainerCmd constructionPlaneContainerCmd)
            {
                go = constructionPlaneContainerCmd.GetSingleChild<VPGAConstructionPlane>();
            }

            if (go != null && go is VPGAConstructionPlane)
            {
                // Editing is offered only for planes whose parent is an editable
                // construction-plane command. All other planes still get the activate, sketch,
                // plane, box and rollback entries.
                if (go.Parent is EditableConstructionPlaneCmd)
                {
                    commands.Add("EditSelectedObjectRibbonCmd");
                }

                commands.Add("MakeActiveContructionPlaneCommand");
                commands.Add("NewSketchCommand");
                commands.Add("CreateConstructionPlaneCommand");
                commands.Add("SubDBoxCommand");
                commands.Add("RollBackToCommand");
            }


            // Top-level commands in the history can be edited, rolled back to, moved one step back
            // or forward, and copied.
            if (go is AbstractTopLevelCommand)
            {
                commands.Add("EditSelectedObjectRibbonCmd");
                commands.Add("RollBackToCommand");
                commands.Add("MoveBackOneCommand");
                commands.Add("MoveForwardOneCommand");
                commands.Add("CopyObjectCommand");
            }

            if (go is VPGAReferenceObject || go is ReferenceContainerCmd)
            {
                // The ?? uses the container's ReferenceObject when go is a container and go itself
                // otherwise. Fillet needs a resolved Brep, and the face entries also need a
                // current face selection with at least one face.
                VPGABrepObject? refBrep = AssemblyTransforms.BrepDefinition((go as ReferenceContainerCmd)?.ReferenceObject ?? go as AbsGeometricObject);
                if (refBrep?.Brep != null)
                {
                    commands.Add("BrepFilletCommand");
                    if (((go as ReferenceContainerCmd)?.ReferenceObject ?? (AbsGeometricObject)go).AbsExecutive?.CurrentSelection is FaceSelection faceSelection && faceSelection.GetSelectionCount() > 0)
                    {
                        commands.Add("BrepExtractFacesCommand");
                        commands.Add("BrepDeleteFacesCommand");
                    }
                }
            }

            // Exact type comparison means only these two runtime types enter this block; a type
            // derived from VPGABrepObject would pass an is test but not this one.
            if (go != null && (go.GetType() == typeof(VPGARealBrepObject) || go.GetType() == typeof(VPGABrepObject)))
            {
                VPGABrepObject? bObj = go as VPGABrepObject;
                if (bObj is not null && bObj.BrepExec != null)
                {
                    commands.Add("BrepFilletCommand");
                    // Editing is offered when a sub-object command is selected or hovered, or when
                    // the object viewer reports an edit target for this object.
                    if (bObj.GetSubObjectSelectedOrHoveredCommand() != null || UIObjectLevelCommands.GetObjectViewerEditTarget(bObj) != null)
                    {
                        commands.Add("EditSelectedObjectRibbonCmd");
                    }
                    // The single face is looked for first among selected faces, then as the only
                    // face under the mouse, then in the object's own under-cursor list. Two faces
                    // under the mouse give a count of 2, so that step is skipped.
                    IwFace? singleFace = bObj.BrepExec.GetSingleSelectedFace();

                    if (singleFace == null && Global.ObjectUnderMouse != null)
                    {
                        var subObjectsUnderCursor = Global.ObjectUnderMouse.GetSubObjectsUnderCursor<IwFace>();
                        if ((subObjectsUnderCursor != null) && subObjectsUnderCursor.Count == 1)
                        {
                            var firstSubObject = subObjectsUnderCursor.First();
                            singleFace = firstSubObject;
                        }
                    }

                    if (singleFace == null && bObj.SubObjectsUnderCursor.Size == 1)
                    {
                        singleFace = bObj.SubObjectsUnderCursor[0] as IwFace;
                    }

                    if (singleFace != null && singleFace.Surface != null)
                    {
                        commands.Add("NewSketchCommand");
                        commands.Add("CreateConstructionPlaneCommand");
                    }

                    // Unlike the sketch rule, any number of selected faces above zero enables
                    // deleting and extracting faces.
                    IwTArray<IwFace>? selectedFaces = bObj.BrepExec.GetSelectedFaces();
                    if (selectedFaces != null && selectedFaces.Size > 0)
                    {
                        commands.Add("BrepDeleteFacesCommand");
                        commands.Add("BrepExtractFacesCommand");
                    }

                    // An edge counts when exactly one is selected. Otherwise, including when two
                    // are selected or the result is null, the code falls back to a single edge
                    // under the mouse.
                    IwEdge? edge = null;
                    var edges = bObj.BrepExec.GetSelectedEdges();
                    if (edges != null && edges.Size == 1)
                    {
                        edge = edges[0];
                    }
                    else if (Global.ObjectUnderMouse != null)
                    {
                        var subEdgesUnderCursor = Global.ObjectUnderMouse.GetSubObjectsUnderCursor<IwEdge>();
                        if ((subEdgesUnderCursor != null) && subEdgesUnderCursor.Count == 1)
                        {
                            var firstSubEdge = subEdgesUnderCursor.First();
                            edge = firstSubEdge;
                        }
                    }

                    if (edge != null)
                    {
                        IwCurve curve = edge.Curve;

                        // Sketch and plane entries follow an elliptical edge. The edge curve
                        // either already is an IwBSEllipse or yields one when converted to an
                        // analytic curve over its natural interval.
                        if (curve is IwBSEllipse)
                        {
                            commands.Add("NewSketchCommand");
                            commands.Add("CreateConstructionPlaneCommand");
                        }
                        else
                        {
                            curve.CreateAnalyticCurve(curve.NaturalInterval, out IwCurve? analyticCrv);
                            if (analyticCrv != null && analyticCrv is IwBSEllipse)
                            {
                                commands.Add("NewSketchCommand");
                                commands.Add("CreateConstructionPlaneCommand");
                            }

                        }
                    }

                    // Rollback is added for every Brep object that has an executive, whatever its
                    // selection state.
                    commands.Add("RollBackToCommand");
                }
            }

            if (go is VPGASubDObject)
            {
                commands.Add("EditSelectedObjectRibbonCmd");
                commands.Add("RollBackToCommand");
            }

            // When nothing matched, for example when go is null and every type test is false, the
            // caller gets null instead of an empty list.
            if (commands.Size == 0)
            {
                return (null);
            }

            return (rightClickCommands);
        }
        #endregion

        /// <summary>
        /// This method is called when selection is changed
        /// </summary>
        /// <param name="selectedObjects"></param>
        public override void SetSelectedObjects(IwTArray<AbsGeometricObject> selectedObjects)
        {
            int selectedObjectCount = selectedObjects.Size;
        }

        /// <summary>
        /// This method is called to update the UI based on switching editing or non-editing top level
        /// object editing mode.
        /// </summary>
        /// <param name="editObject"></param>
        public override void SetEditingObject(object? editObject)
        {
            if (OLATPTab == null)
            {
                return;
            }

            // A null object or the selection mode means no top-level object is being edited. The
            // status bar colour is set every time this branch runs, but the creation tab is
            // selected only when this tab sits in a Ribbon and the container holds exactly 3
            // children.
            if (editObject == null || editObject is ObjectSelectionCommandMode)
            {
                if (OLATPTab.Parent is Ribbon && Global.OpenContext.GraphicObjContainer!.Children.Size == 3)
                {
                    BarsRibbonFactory.SelectTab(UIComponentCreation.CreationTab!);
                }
                GlobalCore.UICallback.SetStatusBarColor(new IwVector3d(1, 119, 255));
            }
        }

        /// <summary>
        /// This method initializes the bindings between a command and its respective UI component
        /// </summary>
        /// <param name="commandBindings"></param>
        public override void InitializeCommandBindings(CommandBindingCollection commandBindings, bool initWPFUI)
        {
            // The starting count lets RegisterAddedBindings tag only the bindings that the three
            // initializers below add.
            int oldCount = commandBindings.Count;

            UIObjectLevelCommands.InitializeCommandBindings(commandBindings);


            UIPrimitiveCommands.InitializeCommandBindings(commandBindings);

            UIPartHistoryCommands.InitializeCommandBindings(commandBindings);

            // Register the commands added above as our baseline "general" group
            // so utilities like CreateObjectSchematic can categorize them without
            // the catalog depending on UI-layer command static fields.
            CommandSubsystemCatalog.RegisterAddedBindings(commandBindings, oldCount, CommandSubsystem.General);

            // Without initWPFUI the bindings and their subsystem tags are still registered, but no
            // command-mode type gets a UI group.
            if (!initWPFUI)
            {
                return;
            }

            // Fixup for UI - set up the WPFGroup for each CommandMode type
            // Add the Type, WPFUiGrou pair to the Dictionary
            WpfGroup group = new WpfCopyObjectsGroup();
            // The group variables are numbered by creation, not by map order. For example, group3
            // is the selection group and group5 the hard-surface wrap group.
            WpfGroup group1 = new WpfTransformObjectsGroup();
            WpfGroup group2 = new WpfFitObjectsGroup();
            WpfGroup group3 = new WpfTopLevelSelectionGroup();
            WpfGroup group4 = new WpfMeshToSubDGroup();
            WpfGroup group5 = new WpfHardSurfaceWrapGroup();
            WpfGroup group6 = new WpfSubDToMeshGroup();
            WpfGroup group7 = new WpfAlignObjectsGroup();
            WpfGroup group8 = new WpfQuadWrapFixupGroup();

            // Each command-mode type is used as a key once. A second run of this branch would add
            // the same keys again, and a standard Dictionary rejects duplicate keys in Add, so
            // this branch expects to run once.
            CommandTypeToWpfGroupMap.Add(typeof(ObjectSelectionCommandMode), group3);
            CommandTypeToWpfGroupMap.Add(typeof(CopyObjectCmdMode), group);
            CommandTypeToWpfGroupMap.Add(typeof(TransformObjectsCmdMode), group1);
            CommandTypeToWpfGroupMap.Add(typeof(FitObjectsCmdMode), group2);
            CommandTypeToWpfGroupMap.Add(typeof(MeshToSubDCmdMode), group4);
            CommandTypeToWpfGroupMap.Add(typeof(QuadWrapFixupCmdMode), group8);
            CommandTypeToWpfGroupMap.Add(typeof(QuadWrapHardSurfaceCmdMode), group5);
            CommandTypeToWpfGroupMap.Add(typeof(SubDToMeshCmdMode), group6);
            CommandTypeToWpfGroupMap.Add(typeof(AlignObjectsCmdMode), group7);
        }


	}
}
