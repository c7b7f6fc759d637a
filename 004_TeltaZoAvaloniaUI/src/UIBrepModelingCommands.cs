/*
 * Supplies the ribbon's solid-modeling commands as lazily created static UiCommand objects,
 * together with the routed handlers behind them. InitializeCommandBindings pairs each command with
 * an Executed handler and, for most, a CanExecute handler. The can-execute handlers read the
 * global editing object and selection and set Handled and CanExecute. The executed handlers
 * resolve their target again, usually clear or pop Global.CommandModeController's stack, build a
 * command mode, push it and repaint. GetSketchForBooleanOperation, GetPatternTarget and
 * GetBrepEditingTarget serve both sides, so enablement and execution resolve a target by the same
 * rules.
 */
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using System;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Avalonia.Controls;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Every member is static, so the class is used through its type name, and the cached commands
    /// and bindings are shared by the whole UI rather than held per window or document.
    /// </summary>
    public class UIBrepModelingCommands
    {
        // Modeling | Spaces
        private static UiCommand createTextureMappingCommand;
        /// <summary>
        /// Backing fields for the command properties below. Each starts null and is filled the
        /// first time its property is read; every later read returns that same UiCommand, so the
        /// instance registered in InitializeCommandBindings is the one any other reader of the
        /// property receives.
        /// </summary>
        private static UiCommand makeActiveConstructionPlaneCommand;
        private static UiCommand curvePatternCommand;
        private static UiCommand linearPatternCommand;
        private static UiCommand rotationalPatternCommand;
        private static UiCommand createConstructionPlaneCommand;


        // Curves or Splines
        private static UiCommand loftCurvesCommand;
        private static UiCommand extrudeCutCommand;


        // Sketch
        private static UiCommand extrudeSketchCommand;
        private static UiCommand revolveSketchCommand;


        // Brep Modeling | Primitives
        private static UiCommand createTorusCommand;
        private static UiCommand createSphereCommand;
        private static UiCommand createConstructionLineCommand;
        private static UiCommand createBoxCommand;
        private static UiCommand createConeCommand;
        private static UiCommand createCylinderCommand;

        // Brep Modeling | Core
        private static UiCommand brepBooleanCommand;
        private static UiCommand brepTrimAndSewCommand;
        private static UiCommand brepCutterCommand;
        private static UiCommand brepToMeshCommand;
        private static UiCommand brepToSubDCommand;
        private static UiCommand powerShellCommand;
        private static UiCommand powerThickenCommand;
        private static UiCommand brepThickenCommand;
        private static UiCommand brepShellCommand;
        private static UiCommand subdToBrepCommand;



        // Brep Modeling | Analysis
        private static UiCommand edgeAnalyzeCommand;
        private static UiCommand showOpenEdgesCommand;
        private static UiCommand mergeFacesCommand;
        private static UiCommand brepSaveCommand;
        private static UiCommand brepExtractFacesCommand;
        private static UiCommand brepDeleteFacesCommand;
        private static UiCommand brepFilletCommand;



        /// <summary>
        /// Resolves the one sketch that extrude and extrude-cut work from. Each selected node
        /// counts as a sketch directly or, for a sketch container, through its single sketch child;
        /// other nodes drop out as null. Distinct removes repeats, so a sketch picked both directly
        /// and through its container counts once when the container yields that same object. Two or
        /// more different sketches return null as ambiguous. Exactly one is returned. None falls
        /// back to the single editing, selected or hovered sketch.
        /// </summary>
        private static VPGASketchObject? GetSketchForBooleanOperation()
        {
            // Every link is null-conditional, so a missing context, executive or selection gives
            // null and skips straight to the fallback at the end.
            var selectedNodes = Global.OpenContext?.ObjectExec?.CurrentObjectSelection?.GetSelectedNodes();
            if (selectedNodes != null)
            {
                VPGASketchObject[] sketches = selectedNodes
                .Select(node =>
                {
                    if (node is VPGASketchObject sketch) return sketch;
                    if (node is SketchContainerCmd container) return container.GetSingleChild<VPGASketchObject>();
                    return null;
                })
                .Where(sketch => sketch != null)
                .Distinct()
                .ToArray();

                // Example: nodes {sketch A, container holding sketch B} map to [A, B]; a length of
                // 2 returns null at once, and the editing-or-hovered fallback is not tried.
                if (sketches.Length > 1)
                    return null;
                if (sketches.Length == 1)
                    return sketches[0];
            }

            // Reached when no selected node maps to a sketch, which includes having no selection
            // at all.
            return Global.GetSingleEditingSelectedOrHoveredObject<VPGASketchObject>();
        }

        /// <summary>
        /// The brep currently being edited, or null when nothing is edited or the editing object is
        /// of another kind. It is read from Global on every access and never cached here.
        /// </summary>
        public static VPGABrepObject? BrepObject
        {
            get
            {
                return Global.CurrentEditingObject as VPGABrepObject;
            }
        }

        /// <summary>
        /// Null-safe shortcut to the edited brep's executive. BrepObject is evaluated twice, and
        /// each evaluation reads Global.CurrentEditingObject again.
        /// </summary>
        private static BrepExecutive? BrepExecutive
        {
            get
            {
                if (BrepObject == null)
                    return null;

                return BrepObject.BrepExec;
            }
        }



        // Public method required for binding the events above.
        public static void InitializeCommandBindings(CommandBindingCollection commandBindings)
        {
            // Reading each property here creates its UiCommand if it does not exist yet. A binding
            // without a third argument has no can-execute handler of its own. Shared predicates
            // keep related commands consistent: the three pattern commands share the
            // pattern-target test, and fillet, delete faces and extract faces share the
            // GetBrepEditingTarget test their handlers also use.
            commandBindings.Add(new CommandBinding(CreateConstructionPlaneCommand, CreateConstructionPlane));
            commandBindings.Add(new CommandBinding(MakeActiveConstructionPlaneCommand, MakeActiveConstructionPlane));
            commandBindings.Add(new CommandBinding(RotationalPatternCommand, RotationalPattern, CanExecuteHaveSelectedOrInferredRealBrepObject));
            commandBindings.Add(new CommandBinding(LinearPatternCommand, LinearPattern, CanExecuteHaveSelectedOrInferredRealBrepObject));
            commandBindings.Add(new CommandBinding(CurvePatternCommand, CurvePattern, CanExecuteHaveSelectedOrInferredRealBrepObject));
            commandBindings.Add(new CommandBinding(MergeFacesCommand, MergeFaces));
            commandBindings.Add(new CommandBinding(ShowOpenEdgesCommand, ShowOpenEdges));
            commandBindings.Add(new CommandBinding(EdgeAnalyzeCommand, EdgeAnalyze, CanExecuteHaveSelectedEdges));
            commandBindings.Add(new CommandBinding(BrepShellCommand, BrepShell, CanExecuteSingleBrepSelectedCommand));
            commandBindings.Add(new CommandBinding(BrepThickenCommand, BrepThicken, CanExecuteSingleBrepSelectedCommand));
            commandBindings.Add(new CommandBinding(PowerShellCommand, PowerShell, CanExecuteSingleBrepSelectedCommand));
            commandBindings.Add(new CommandBinding(PowerThickenCommand, PowerThicken, CanExecuteSingleBrepSelectedCommand));
            commandBindings.Add(new CommandBinding(BrepToSubDCommand, BrepToSubD, CanExecuteAllBrepsSelectedCommand));
            commandBindings.Add(new CommandBinding(BrepToMeshCommand, BrepToMesh, CanExecuteAllBrepsSelectedCommand));
            commandBindings.Add(new CommandBinding(BrepSaveCommand, BrepSave, CanExecuteSingleBrepSelectedCommand));
            commandBindings.Add(new CommandBinding(BrepFilletCommand, BrepFillet, CanExecuteBrepEditingTargetCommand));
            commandBindings.Add(new CommandBinding(BrepDeleteFacesCommand, BrepDeleteFaces, CanExecuteBrepEditingTargetCommand));
            // The extract-faces command is bound to BrepCopyFaces.
            commandBindings.Add(new CommandBinding(BrepExtractFacesCommand, BrepCopyFaces, CanExecuteBrepEditingTargetCommand));
            commandBindings.Add(new CommandBinding(ExtrudeSketchCommand, ExtrudeSketch, IsSketchSelected));
            commandBindings.Add(new CommandBinding(ExtrudeCutCommand, ExtrudeCut, IsSketchSelected));
            commandBindings.Add(new CommandBinding(RevolveSketchCommand, RevolveSketch, IsSketchSelected));
            commandBindings.Add(new CommandBinding(LoftCurvesCommand, LoftCurves));
            commandBindings.Add(new CommandBinding(CreateTextureMappingCommand, CreateTextureMapping, CanExecuteCreateTextureMapping));
            commandBindings.Add(new CommandBinding(CreateSphereCommand, CreateSphere));
            commandBindings.Add(new CommandBinding(CreateTorusCommand, CreateTorus));
            commandBindings.Add(new CommandBinding(CreateBoxCommand, CreateBox));
            commandBindings.Add(new CommandBinding(CreateConstructionLineCommand, CreateConstructionLine));
            commandBindings.Add(new CommandBinding(CreateConeCommand, CreateCone));
            commandBindings.Add(new CommandBinding(CreateCylinderCommand, CreateCylinder));
            // Boolean has its own predicate, which also admits a single selected reference whose
            // brep definition resolves.
            commandBindings.Add(new CommandBinding(BrepBooleanCommand, BrepBoolean, CanExecuteBooleanOperandSelectedCommand));
            // The cutter's test accepts brep and SubD objects by their own type, not through brep
            // definitions.
            commandBindings.Add(new CommandBinding(BrepCutterCommand, BrepCutter, CanExecuteAllBrepOrSubDSelectedCommand));
            // Trim-and-sew shares the all-breps test with the mesh and SubD conversions; its
            // handler repeats the same test before building its mode.
            commandBindings.Add(new CommandBinding(BrepTrimAndSewCommand, TrimAndSew, CanExecuteAllBrepsSelectedCommand));
            commandBindings.Add(new CommandBinding(SubDToBrepCommand, SubDToBrep, CanExecuteSingleSubDSelectedCommand));
        }

        // 
        // Create Texture Mapping
        // 
        public static UiCommand CreateTextureMappingCommand
        {
            get
            {
                // The first read builds the command with a literal label and the same icon for
                // both sizes; the tooltip comes from TextureMappingCmd.
                if (createTextureMappingCommand == null)
                {
                    createTextureMappingCommand = new UiCommand("CreateTextureMappingCommand", typeof(Ribbon), "Create Texture Map",
                       "avares://PowerSurfacingStudio/Resources/Brep/Box_24.png",
                       "avares://PowerSurfacingStudio/Resources/Brep/Box_24.png",
                       TextureMappingCmd.GetToolTip());
                }
                return createTextureMappingCommand;
            }
        }

        /// <summary>
        /// Always marks the query as handled, so the result here is final. The command is enabled
        /// only when TryGetTextureMappingTarget finds both a material instance and its part.
        /// </summary>
        public static void CanExecuteCreateTextureMapping(object? sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = TryGetTextureMappingTarget(out _, out _);
        }

        public static void CreateTextureMapping(object? sender, ExecutedRoutedEventArgs e)
        {
            // The target is resolved again rather than taken from the last can-execute query, and
            // nothing happens when it can no longer be found.
            if (!TryGetTextureMappingTarget(out IwMaterialInstance? materialInstance, out PartHistoryContainer? owningPart))
            {
                return;
            }

            // The new command is tied to the owning part and the material instance. After the mode
            // is pushed, the object viewer and all views are refreshed.
            TextureMappingCmdMode mode = new TextureMappingCmdMode(new TextureMappingCmd(owningPart, materialInstance));
            Global.CommandModeController.PushCommandMode(mode);
            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Walks upward from the object viewer's selected node: the material instance, its
        /// material-instance container, the geometric object holding that container, then the
        /// top-level command holding that object, whose OwningPart is the result. Any missing link
        /// or link of another type turns the chain into null through the as-casts and
        /// null-conditionals, so the method returns false with owningPart null instead of throwing.
        /// </summary>
        private static bool TryGetTextureMappingTarget(out IwMaterialInstance? materialInstance, out PartHistoryContainer? owningPart)
        {
            materialInstance = ObjectViewer.SelectedNode as IwMaterialInstance;
            owningPart = null;
            // A disposed instance is rejected before the parent walk, as is an empty viewer
            // selection.
            if (materialInstance == null || materialInstance.IsDisposed)
            {
                return false;
            }

            AbstractTopLevelCommand? owningCommand = ((materialInstance.Parent as IwMaterialInstanceContainer)?.Parent as AbsGeometricObject)?.Parent as AbstractTopLevelCommand;
            owningPart = owningCommand?.OwningPart;
            return owningPart != null;
        }




        // 
        // Make Active Construction Plane
        // 
        public static UiCommand MakeActiveConstructionPlaneCommand
        {
            get
            {
                if (makeActiveConstructionPlaneCommand == null)
                {
                    makeActiveConstructionPlaneCommand = new UiCommand("MakeActiveContructionPlaneCommand", typeof(Ribbon), "Make Active CPlane",
                       EditableConstructionPlaneCmd.GetURI32Resource().ToString(),
                       EditableConstructionPlaneCmd.GetURI24Resource().ToString(),
                       "Make this construction plane the active construction plane");
                }
                return makeActiveConstructionPlaneCommand;
            }
        }

        public static void MakeActiveConstructionPlane(object? sender, ExecutedRoutedEventArgs e)
        {
            // The single editing, selected or hovered object is cast to a construction plane. Any
            // other kind of object, or no object, leaves the active plane unchanged and skips the
            // refresh.
            VPGAConstructionPlane? plane = Global.GetSingleEditingSelectedOrHoveredObject<AbsGeometricObject>() as VPGAConstructionPlane;
            if (plane != null)
            {
                // The active plane is stored on the open context, and the object viewer is
                // refreshed afterwards.
                Global.OpenContext.ActiveConstructionPlane = plane;
                GlobalCore.UICallback.RefreshObjectViewer();
            }
        }



        // 
        // Curve Patterns
        // 

        public static UiCommand CurvePatternCommand
        {
            get
            {
                if (curvePatternCommand == null)
                {
                    // Label, both icon URIs and the tooltip come from the command class's static
                    // accessors, so the ribbon text follows CurvePatternCmd; the linear and
                    // rotational properties below use the same scheme.
                    curvePatternCommand = new UiCommand("CurvePatternCommand", typeof(Ribbon), CurvePatternCmd.GetCommandName(),
                       CurvePatternCmd.GetURI32Resource().ToString(),
                       CurvePatternCmd.GetURI24Resource().ToString(),
                       CurvePatternCmd.GetToolTip());
                }
                return curvePatternCommand;
            }
        }

        // 
        // Linear Patterns
        // 

        public static UiCommand LinearPatternCommand
        {
            get
            {
                if (linearPatternCommand == null)
                {
                    linearPatternCommand = new UiCommand("LinearPatternCommand", typeof(Ribbon), LinearPatternCmd.GetCommandName(),
                       LinearPatternCmd.GetURI32Resource().ToString(), // largeImageSource
                       LinearPatternCmd.GetURI24Resource().ToString(), // smallImageSource
                       LinearPatternCmd.GetToolTip());
                }
                return linearPatternCommand;
            }
        }


        // 
        // Rotational Patterns
        // 

        public static UiCommand RotationalPatternCommand
        {
            get
            {
                if (rotationalPatternCommand == null)
                {
                    rotationalPatternCommand = new UiCommand("RotationalPatternCommand", typeof(Ribbon), RotationalPatternCmd.GetCommandName(),
                       RotationalPatternCmd.GetURI32Resource().ToString(), // largeImageSource
                       RotationalPatternCmd.GetURI24Resource().ToString(), // smallImageSource
                       RotationalPatternCmd.GetToolTip());
                }
                return rotationalPatternCommand;
            }
        }


        /// <summary>
        /// Shared by all three pattern commands. The command is enabled when GetPatternTarget finds
        /// either an explicit brep editing target or, when nothing at all is selected, a target
        /// inferred from the part history.
        /// </summary>
        public static void CanExecuteHaveSelectedOrInferredRealBrepObject(object? sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = GetPatternTarget() != null;
        }

        /// <summary>
        /// Returns the object a pattern should repeat. A valid brep editing target always wins.
        /// Otherwise inference runs only when the selection is empty, so a non-empty selection that
        /// failed GetBrepEditingTarget gives null instead of being replaced by a guess.
        /// </summary>
        private static AbsGeometricObject? GetPatternTarget()
        {
            AbsGeometricObject? brepTarget = GetBrepEditingTarget();
            if (brepTarget != null)
            {
                return brepTarget;
            }

            using IwTArray<AbsGeometricObject> selectedGeometryObjects = Global.OpenContext?.ObjectExec?.GetSelectedGeometryObjects();
            // Null means there is no context or executive. A Size above zero means something is
            // selected that GetBrepEditingTarget rejected, for example two breps at once.
            if (selectedGeometryObjects == null || selectedGeometryObjects.Size > 0)
            {
                return null;
            }

            using IwTArray<AbstractTopLevelCommand> geometryCommands = Global.OpenContext.ActivePart?.GetCommandsAboveRollback();
            // Only commands above the part's rollback point are scanned; with no active part there
            // is nothing to scan.
            if (geometryCommands == null)
            {
                return null;
            }

            // Scans from the newest command backward and returns the first visible geometry whose
            // brep definition has at least one face. Example: with history [box, hidden cylinder]
            // the hidden cylinder is skipped and the box is returned. An object with no resolvable
            // brep fails the test, because the null-conditional chain yields null and null > 0 is
            // false.
            for (int i = geometryCommands.Size - 1; i >= 0; i--)
            {
                brepTarget = geometryCommands[i].GeometryObject;
                if (brepTarget != null && brepTarget.IsVisible)
                {
                    VPGABrepObject? brep = AssemblyTransforms.BrepDefinition(brepTarget);
                    if (brep?.Brep?.GetFaces().Size > 0)
                    {
                        return brepTarget;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The pattern command is created in the part that owns the target's parent top-level
        /// command and wraps the target itself. The mode is flagged as a new command, pushed onto
        /// the global stack, and then the views are repainted.
        /// </summary>
        public static void CurvePattern(object? sender, ExecutedRoutedEventArgs e)
        {
            AbsGeometricObject selectedGeometryObject = GetPatternTarget();
            if (selectedGeometryObject == null)
            {
                return;
            }
            CurvePatternCmdMode curvePatternCmdMode = new CurvePatternCmdMode(new CurvePatternCmd(((AbstractTopLevelCommand)selectedGeometryObject.Parent).OwningPart, selectedGeometryObject), isNewCommand: true);
            Global.CommandModeController.PushCommandMode(curvePatternCmdMode);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Same flow as CurvePattern, using the linear pattern command and its mode.
        /// </summary>
        public static void LinearPattern(object? sender, ExecutedRoutedEventArgs e)
        {
            AbsGeometricObject selectedGeometryObject = GetPatternTarget();
            if (selectedGeometryObject == null)
            {
                return;
            }
            LinearPatternCmdMode linearPatternCmdMode = new LinearPatternCmdMode(new LinearPatternCmd(((AbstractTopLevelCommand)selectedGeometryObject.Parent).OwningPart, selectedGeometryObject), isNewCommand: true);
            Global.CommandModeController.PushCommandMode(linearPatternCmdMode);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Same flow as CurvePattern, using the rotational pattern command and its mode.
        /// </summary>
        public static void RotationalPattern(object? sender, ExecutedRoutedEventArgs e)
        {
            AbsGeometricObject selectedGeometryObject = GetPatternTarget();
            if (selectedGeometryObject == null)
            {
                return;
            }
            RotationalPatternCmdMode rotationalPatternCmdMode = new RotationalPatternCmdMode(new RotationalPatternCmd(((AbstractTopLevelCommand)selectedGeometryObject.Parent).OwningPart, selectedGeometryObject), isNewCommand: true);
            Global.CommandModeController.PushCommandMode(rotationalPatternCmdMode);
            Global.RepaintAllViews();
        }





        // 
        // Create Construction Plane
        // 
        public static UiCommand CreateConstructionPlaneCommand
        {
            get
            {
                if (createConstructionPlaneCommand == null)
                {
                    createConstructionPlaneCommand = new UiCommand("CreateConstructionPlaneCommand", typeof(Ribbon), EditableConstructionPlaneCmd.GetCommandName(),
                        EditableConstructionPlaneCmd.GetURI24Resource(),
                        EditableConstructionPlaneCmd.GetURI32Resource(),
                        EditableConstructionPlaneCmd.GetToolTip());
                }
                return createConstructionPlaneCommand;
            }
        }

        /// <summary>
        /// Creates a construction plane, parented to one object when one is available. The command
        /// stack is cleared first. The parent is then chosen in order: the single editing, selected
        /// or hovered object, else the object under the mouse, else none, which leaves the list
        /// empty. Editing ends before the command is built and sent. The mode is pushed only after
        /// Send, so it wraps a command that has already been issued.
        /// </summary>
        public static void CreateConstructionPlane(object? sender, ExecutedRoutedEventArgs e)
        {
            // Holds at most one parent object here; an empty list creates the plane without a
            // parent.
            IwTArray<AbsGeometricObject> selectedGeometryObjects = new IwTArray<AbsGeometricObject>();
            Global.CommandModeController.ClearCommandStack();

            AbsGeometricObject? selectedGeometryObject = Global.GetSingleEditingSelectedOrHoveredObject<AbsGeometricObject>();
            if (selectedGeometryObject == null)
            {
                if (Global.ObjectUnderMouse != null)   // If the mouse is hovering over an object in the graphics view, automatically use that object it as the parent of the cplane.
                    selectedGeometryObjects.Add(Global.ObjectUnderMouse);
            }
            else
                selectedGeometryObjects.Add(selectedGeometryObject);
            
            GlobalCore.UICallback.EndEditing(false);   // Close the edit mode of whatever object is being edited.
            // GetPartForGeometryCreation(null) decides which part the new plane is added to.
            EditableConstructionPlaneCmd cmd = new EditableConstructionPlaneCmd(Global.OpenContext.GetPartForGeometryCreation(null), selectedGeometryObjects);
            // The node is made visible before Send, so the plane enters the part already marked
            // visible.
            cmd.IsNodeVisible = true;
            cmd.Send();
            ConstructionPlaneCmdMode cpCmd = new ConstructionPlaneCmdMode(cmd);   // Set the active command
            Global.CommandModeController.PushCommandMode(cpCmd);
            cpCmd.DisableCommandUpdateMethod = false;   // Ensure that everything is intialized before doing this
            Global.RepaintAllViews();    // Ensure to update the geometry in case there is a preview attached.
        }




        // 
        // States 
        // 


        public static void CanExecuteSingleBrepSelectedCommand(object? sender, CanExecuteRoutedEventArgs e)
        {
            // Defaults to unhandled and disabled, so when no brep is found the query is left open
            // for other handlers. The command is enabled when
            // GetSingleEditingSelectedOrHoveredObject returns a brep object.
            e.Handled = false;
            e.CanExecute = false;

            var brep = Global.GetSingleEditingSelectedOrHoveredObject<VPGABrepObject>();
            if (brep == null)
            {
                return;
            }

            e.Handled = true;
            e.CanExecute = true;
        }

        public static void CanExecuteSingleBrepOrSubDSelectedCommand(object? sender, CanExecuteRoutedEventArgs e)
        {
            // Without an open context the query stays unhandled and disabled, and the executive is
            // never touched.
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            e.Handled = false;
            e.CanExecute = false;
            // Any one of the three single-selection queries is enough. A lone selected brep, SubD
            // or mesh enables the command.
            if (Global.OpenContext.ObjectExec.GetSingleSelectedBrepObject() == null &&
                Global.OpenContext.ObjectExec.GetSingleSelectedSubDObject() == null &&
                Global.OpenContext.ObjectExec.GetSingleSelectedMeshObject() == null)
            {
                return;
            }

            e.Handled = true;
            e.CanExecute = true;
        }

        public static void CanExecuteHaveSelectedEdges(object? sender, CanExecuteRoutedEventArgs e)
        {
            // Only the brep currently being edited is inspected, not the plain object selection.
            // The command is enabled when that brep's executive holds a brep selection that yields
            // at least one edge.
            e.Handled = false;
            e.CanExecute = false;

            VPGABrepObject? brepObject = Global.CurrentEditingObject as VPGABrepObject;
            if (brepObject != null)
            {
                AbstractBrepSelection? selection = brepObject.BrepExec.CurrentSelection as AbstractBrepSelection;
                if (selection != null && selection.GetEdgesOfSelection().Size > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }

        public static void CanExecuteSketchEdgeSelectedCommand(object? sender, CanExecuteRoutedEventArgs e)
        {
            // Sketch counterpart of the edge test. The editing object must be a sketch, and its
            // current selection must surround at least one edge.
            e.Handled = false;
            e.CanExecute = false;

            VPGASketchObject? sketchObject = GlobalCore.UICallback.GetEditingObject() as VPGASketchObject;
            if (sketchObject != null)
            {
                AbstractSketchSelection? sketchSelection = sketchObject.SketchExec.CurrentSelection as AbstractSketchSelection;
                if (sketchSelection != null && sketchSelection.GetEdgesSurroundingSelection().Size > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }

        // This is used to query if the current editing object or selected object is a subd.
        public static void CanExecuteSingleSubDSelectedCommand(object? sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            e.Handled = false;
            e.CanExecute = false;
            // Checks the editing object first, so editing a SubD enables the command even with
            // nothing selected. Otherwise the executive must report a single selected SubD.
            if (!(Global.CurrentEditingObject is VPGASubDObject) && Global.OpenContext.ObjectExec.GetSingleSelectedSubDObject() == null)
            {
                return;
            }

            e.Handled = true;
            e.CanExecute = true;
        }

        // This is used to query if the current editing object or selected object is a subd.
        public static void CanExecuteAllSubDSelectedCommand(object? sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            e.Handled = false;
            e.CanExecute = false;
            // While a SubD is being edited, the selection is not examined at all. Otherwise every
            // selected geometry object must be a SubD. An empty selection passes, because the loop
            // has nothing to reject.
            if (!(Global.CurrentEditingObject is VPGASubDObject))
            {
                IwTArray<AbsGeometricObject> objects = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
                foreach (var item in objects)
                {
                    if (!(item is VPGASubDObject))
                    {
                        return;
                    }
                }
            }

            e.Handled = true;
            e.CanExecute = true;
        }

        public static void CanExecuteAllBrepsSelectedCommand(object? sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            e.Handled = false;
            e.CanExecute = false;
            // Unlike the SubD test, an empty selection is rejected here.
            IwTArray<AbsGeometricObject> objects = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            if (objects.Size == 0)
            {
                return;
            }
            foreach (var item in objects)
            {
                // Each item goes through AssemblyTransforms.BrepDefinition, so a reference counts
                // when its definition resolves to an object with a Brep. The first item that fails
                // ends the query as disabled.
                var brepObject = AssemblyTransforms.BrepDefinition(item);
                if (brepObject?.Brep == null)
                {
                    return;
                }
            }

            e.Handled = true;
            e.CanExecute = true;
        }

        public static void CanExecuteAllBrepOrSubDSelectedCommand(object? sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            e.Handled = false;
            e.CanExecute = false;
            IwTArray<AbsGeometricObject> objects = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            if (objects.Size == 0)
            {
                return;
            }
            foreach (var item in objects)
            {
                // A plain type test on the selected objects themselves. Each must be a brep or
                // SubD object, so references are not resolved here, and an empty selection was
                // already rejected above.
                if (!(item is VPGABrepObject) && !(item is VPGASubDObject))
                {
                    return;
                }
            }

            e.Handled = true;
            e.CanExecute = true;
        }

        public static void CanExecuteBrepCommand(object? sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            // Enabled whenever any brep is being edited, whatever is selected.
            if (BrepObject == null)
            {
                return;
            }

            e.Handled = true;
            e.CanExecute = true;
        }

        public static void CanExecuteBrepEdgeCommand(object? sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (BrepObject == null)
            {
                return;
            }

            // A fresh array is filled with every edge of the edited brep on each query, and at
            // least one edge enables the command. The face and vertex tests below follow the same
            // pattern and also require the executive to be present.
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            BrepObject.BrepExec.Brep.GetEdges(edges);
            if (edges.Size > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        public static void CanExecuteBrepFaceCommand(object? sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (BrepObject == null || BrepObject.BrepExec == null)
            {
                return;
            }

            // Faces are collected into a new array each time, and a brep with no faces leaves the
            // command disabled.
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            BrepObject.BrepExec.Brep.GetFaces(faces);
            if (faces.Size > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        public static void CanExecuteBrepVertexCommand(object? sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (BrepObject == null || BrepObject.BrepExec == null)
            {
                return;
            }

            // Vertices are collected the same way, and a count above zero enables the command.
            IwTArray<IwVertex> vertices = new IwTArray<IwVertex>();
            BrepObject.BrepExec.Brep.GetVertices(vertices);
            if (vertices.Size > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        // 
        // Loft Spline
        // 
        public static UiCommand LoftCurvesCommand
        {
            get
            {
                if (loftCurvesCommand == null)
                {
                    loftCurvesCommand = new UiCommand("LoftCurvesCommand", typeof(Ribbon),
                        LoftCurvesCmd.GetCommandName(),
                        LoftCurvesCmd.GetURI32Resource().ToString(),
                        LoftCurvesCmd.GetURI24Resource().ToString(),
                        LoftCurvesCmd.GetToolTip());
                }
                return loftCurvesCommand;
            }
        }

        public static void LoftCurves(object? sender, ExecutedRoutedEventArgs e)
        {
            // Starts a loft with no sketch input. The current selection is read before the stack
            // is cleared, so the targets come from the selection as it stood when the command was
            // invoked.
            var objects = Global.OpenContext.ObjectExec.CurrentObjectSelection.GetSelectedNodes();
            var targets = BooleanTargetSelection.Expand(objects, null);
            Global.CommandModeController.ClearCommandStack();
            // The boolean targets are set between construction and PushCommandMode, so they are in
            // place by the time the mode becomes active. If the mode's top-level command is not a
            // brep command, the targets are dropped.
            VPGALoftCurvesCmdMode mode = new VPGALoftCurvesCmdMode(null);

            if (mode.CurrentTopLevelCommand is AbstractTopLevelBrepCommand b)
                b.SetBooleanTargets(targets);
            Global.CommandModeController.PushCommandMode(mode);
        }

        //
        // Extrude Cut Command
        // 
        public static UiCommand ExtrudeCutCommand
        {
            get
            {
                if (extrudeCutCommand == null)
                {
                    extrudeCutCommand = new UiCommand("ExtrudeCutCommand", typeof(Ribbon),
                        ExtrudeCutCmd.GetCommandName(),
                        ExtrudeCutCmd.GetURI32Resource().ToString(),
                        ExtrudeCutCmd.GetURI24Resource().ToString(),
                        ExtrudeCutCmd.GetToolTip());
                }
                return extrudeCutCommand;
            }
        }

        /// <summary>
        /// Resolves its sketch through GetSketchForBooleanOperation, the same route
        /// IsSketchSelected uses. The rest follows ExtrudeSketch: selected nodes are expanded into
        /// targets, the stack is cleared, and the targets are handed to the mode's brep command
        /// before it is pushed.
        /// </summary>
        public static void ExtrudeCut(object? sender, ExecutedRoutedEventArgs e)
        {
            VPGASketchObject? sketchObject = GetSketchForBooleanOperation();
            if (sketchObject == null)
            {
                IwAssert.Fails();
            }

            var objects = Global.OpenContext.ObjectExec.CurrentObjectSelection.GetSelectedNodes();
            var targets = BooleanTargetSelection.Expand(objects, null);
            Global.CommandModeController.ClearCommandStack();
            // The sketch is the cut profile, and the boolean targets set next are the bodies it
            // works against.
            VPGAExtrudeCutCmdMode mode = new VPGAExtrudeCutCmdMode(sketchObject, null);

            if (mode.CurrentTopLevelCommand is AbstractTopLevelBrepCommand b)
                b.SetBooleanTargets(targets);
            Global.CommandModeController.PushCommandMode(mode);
        }


        // 
        // Extrude Sketch Command
        // 
        public static UiCommand ExtrudeSketchCommand
        {
            get
            {
                if (extrudeSketchCommand == null)
                {
                    extrudeSketchCommand = new UiCommand("ExtrudeSketchCommand", typeof(Ribbon),
                        ExtrudeSketchCmd.GetCommandName(),
                        ExtrudeSketchCmd.GetURI32Resource().ToString(),
                        ExtrudeSketchCmd.GetURI24Resource().ToString(),
                        ExtrudeSketchCmd.GetToolTip());
                }
                return extrudeSketchCommand;
            }
        }

        // StateQuery to see if sketch is selected, for extrude.
        public static void IsSketchSelected(object? sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled when the resolved sketch has at least one visible edge classified as a
            // standard curve, or at least one visible primitive. Hidden geometry and edges of
            // other classifications alone leave it disabled. The loops do not stop early, so later
            // matches only set the same two values again.
            e.Handled = false;
            e.CanExecute = false;

            var sketch = GetSketchForBooleanOperation();
            if (sketch != null)
            {
                // Edges are tested first, then primitives; either kind can enable the command on
                // its own.
                foreach (var edge in sketch.Sketch.GetEdges())
                {
                    if (edge.IsVisible && edge.Classification == IwSketchEdgeClassification.StandardCurve)
                    {
                        e.Handled = true;
                        e.CanExecute = true;
                    }
                }

                foreach (var prim in sketch.Sketch.GetPrimitives())
                {
                    if (prim.IsVisible)
                    {
                        e.Handled = true;
                        e.CanExecute = true;
                    }
                }
            }
        }

        public static void ExtrudeSketch(object? sender, ExecutedRoutedEventArgs e)
        {
            // Uses the same sketch lookup as the can-execute test, so both see the same sketch.
            VPGASketchObject? sketchObject = GetSketchForBooleanOperation();
            if (sketchObject == null)
            {
                IwAssert.Fails();
            }

            var objects = Global.OpenContext.ObjectExec.CurrentObjectSelection.GetSelectedNodes();
            // The selected nodes, which may include the sketch itself, are expanded into the
            // bodies the extrude command receives as boolean targets.
            var targets = BooleanTargetSelection.Expand(objects, null);
            Global.CommandModeController.ClearCommandStack();
            VPGAExtrudeSketchCmdMode mode = new VPGAExtrudeSketchCmdMode( sketchObject, null);

            if (mode.CurrentTopLevelCommand is AbstractTopLevelBrepCommand b)
                b.SetBooleanTargets(targets);
            Global.CommandModeController.PushCommandMode(mode);
        }


        // 
        // Revove Sketch Commands
        // 
        public static UiCommand RevolveSketchCommand
        {
            get
            {
                if (revolveSketchCommand == null)
                {
                    revolveSketchCommand = new UiCommand("RevolveSketchCommand", typeof(Ribbon),
                        RevolveSketchCmd.GetCommandName(),
                        RevolveSketchCmd.GetURI32Resource().ToString(),
                        RevolveSketchCmd.GetURI24Resource().ToString(),
                        RevolveSketchCmd.GetToolTip());
                }
                return revolveSketchCommand;
            }
        }







        // 
        // Create Torus Commands
        // 
        public static UiCommand CreateTorusCommand
        {
            get
            {
                if (createTorusCommand == null)
                {
                    createTorusCommand = new UiCommand("CreateTorusCommand", typeof(Ribbon),
                        CreateBrepTorusCmd.GetCommandName(),
                        CreateBrepTorusCmd.GetURI32Resource().ToString(),
                        CreateBrepTorusCmd.GetURI24Resource().ToString(),
                        CreateBrepTorusCmd.GetToolTip());
                }
                return createTorusCommand;
            }
        }

        public static void CreateTorus(object? sender, ExecutedRoutedEventArgs e)
        {
            // Repaints stay switched off while the selection is read, the stack is cleared and the
            // mode is built and pushed. They are then switched back on and followed by one
            // explicit repaint, so the intermediate states are not drawn.
            GlobalCore.RepaintAllViewsDisabled = true;
            var objects = Global.OpenContext.ObjectExec.CurrentObjectSelection.GetSelectedNodes();
            // Selected nodes become boolean targets for the new primitive when its top-level
            // command is a brep command; the box, cone, cylinder and sphere handlers do the same.
            var targets = BooleanTargetSelection.Expand(objects, null);
            Global.CommandModeController.ClearCommandStack();
            VPGATorusCmdMode mode = new VPGATorusCmdMode(null);

            if (mode.CurrentTopLevelCommand is AbstractTopLevelBrepCommand b)
                b.SetBooleanTargets(targets);
            Global.CommandModeController.PushCommandMode(mode);
            GlobalCore.RepaintAllViewsDisabled = false;
            Global.RepaintAllViews();
        }

        // 
        // Create Sphere Commands
        // 

        public static UiCommand CreateSphereCommand
        {
            get
            {
                if (createSphereCommand == null)
                {
                    createSphereCommand = new UiCommand("CreateSphereCommand", typeof(Ribbon),
                        CreateBrepSphereCmd.GetCommandName(),
                        CreateBrepSphereCmd.GetURI32Resource().ToString(),
                        CreateBrepSphereCmd.GetURI24Resource().ToString(),
                        CreateBrepSphereCmd.GetToolTip());
                }
                return createSphereCommand;
            }
        }

        /// <summary>
        /// Same flow as CreateTorus, with the sphere mode.
        /// </summary>
        public static void CreateSphere(object? sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            var objects = Global.OpenContext.ObjectExec.CurrentObjectSelection.GetSelectedNodes();
            var targets = BooleanTargetSelection.Expand(objects, null);
            Global.CommandModeController.ClearCommandStack();
            VPGASphereCmdMode mode = new VPGASphereCmdMode(null);

            if (mode.CurrentTopLevelCommand is AbstractTopLevelBrepCommand b)
                b.SetBooleanTargets(targets);
            Global.CommandModeController.PushCommandMode(mode);
            GlobalCore.RepaintAllViewsDisabled = false;
            Global.RepaintAllViews();
        }





        // 
        // Create Construction Line
        // 
        public static UiCommand CreateConstructionLineCommand
        {
            get
            {
                if (createConstructionLineCommand == null)
                {
                    createConstructionLineCommand = new UiCommand("CreateConstructionLineCommand", typeof(Ribbon),
                        CreateConstructionLineCmd.GetCommandName(),
                        CreateConstructionLineCmd.GetURI32Resource().ToString(),
                        CreateConstructionLineCmd.GetURI24Resource().ToString(),
                        CreateConstructionLineCmd.GetToolTip());
                }
                return createConstructionLineCommand;
            }
        }

        /// <summary>
        /// Uses the same repaint suppression as the primitives, but sets no boolean targets: the
        /// construction line mode is pushed without reading the selection.
        /// </summary>
        public static void CreateConstructionLine(object? sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            Global.CommandModeController.ClearCommandStack();
            ConstructionLineCmdMode cLineMode = new ConstructionLineCmdMode(null);
            Global.CommandModeController.PushCommandMode(cLineMode);
            GlobalCore.RepaintAllViewsDisabled = false;
            Global.RepaintAllViews();
        }





        // 
        // Create Box Commands
        // 
        public static UiCommand CreateBoxCommand
        {
            get
            {
                if (createBoxCommand == null)
                {
                    createBoxCommand = new UiCommand("CreateBoxCommand", typeof(Ribbon),
                        CreateBrepBoxCmd.GetCommandName(),
                        CreateBrepBoxCmd.GetURI32Resource().ToString(),
                        CreateBrepBoxCmd.GetURI24Resource().ToString(),
                        CreateBrepBoxCmd.GetToolTip());
                }
                return createBoxCommand;
            }
        }

        /// <summary>
        /// Same flow as CreateTorus, with the box mode.
        /// </summary>
        public static void CreateBox(object? sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            var objects = Global.OpenContext.ObjectExec.CurrentObjectSelection.GetSelectedNodes();
            var targets = BooleanTargetSelection.Expand(objects, null);
            Global.CommandModeController.ClearCommandStack();
            VPGABoxCmdMode mode = new VPGABoxCmdMode(null);

            if (mode.CurrentTopLevelCommand is AbstractTopLevelBrepCommand b)
                b.SetBooleanTargets(targets);
            Global.CommandModeController.PushCommandMode(mode);
            GlobalCore.RepaintAllViewsDisabled = false;
            Global.RepaintAllViews();
        }




        // 
        // Create Cone Commands
        // 
        public static UiCommand CreateConeCommand
        {
            get
            {
                if (createConeCommand == null)
                {
                    createConeCommand = new UiCommand("CreateConeCommand", typeof(Ribbon),
                        CreateBrepConeCmd.GetCommandName(),
                        CreateBrepConeCmd.GetURI32Resource().ToString(),
                        CreateBrepConeCmd.GetURI24Resource().ToString(),
                        CreateBrepConeCmd.GetToolTip());
                }
                return createConeCommand;
            }
        }

        /// <summary>
        /// Same flow as CreateTorus, with the cone mode.
        /// </summary>
        public static void CreateCone(object? sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            var objects = Global.OpenContext.ObjectExec.CurrentObjectSelection.GetSelectedNodes();
            var targets = BooleanTargetSelection.Expand(objects, null);
            Global.CommandModeController.ClearCommandStack();
            VPGAConeCmdMode mode = new VPGAConeCmdMode(null);

            if (mode.CurrentTopLevelCommand is AbstractTopLevelBrepCommand b)
                b.SetBooleanTargets(targets);
            Global.CommandModeController.PushCommandMode(mode);
            GlobalCore.RepaintAllViewsDisabled = false;
            Global.RepaintAllViews();
        }




        // 
        // Create Cylinder Commands
        // 
        public static UiCommand CreateCylinderCommand
        {
            get
            {
                if (createCylinderCommand == null)
                {
                    createCylinderCommand = new UiCommand("CreateCylinderCommand", typeof(Ribbon),
                        CreateBrepCylinderCmd.GetCommandName(),
                        CreateBrepCylinderCmd.GetURI32Resource().ToString(),
                        CreateBrepCylinderCmd.GetURI24Resource().ToString(),
                        CreateBrepCylinderCmd.GetToolTip());
                }
                return createCylinderCommand;
            }
        }

        /// <summary>
        /// Same flow as CreateTorus, with the cylinder mode.
        /// </summary>
        public static void CreateCylinder(object? sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            var objects = Global.OpenContext.ObjectExec.CurrentObjectSelection.GetSelectedNodes();
            var targets = BooleanTargetSelection.Expand(objects, null);
            Global.CommandModeController.ClearCommandStack();
            VPGACylinderCmdMode mode = new VPGACylinderCmdMode(null);

            if (mode.CurrentTopLevelCommand is AbstractTopLevelBrepCommand b)
                b.SetBooleanTargets(targets);
            Global.CommandModeController.PushCommandMode(mode);
            GlobalCore.RepaintAllViewsDisabled = false;
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Always leaves the query unhandled and disabled, whatever is selected or edited.
        /// </summary>
        public static void IsSketchEdgeSelected(object? sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
        }

        public static void RevolveSketch(object? sender, ExecutedRoutedEventArgs e)
        {
            // Takes the sketch from the executive's single selected object of type
            // VPGASketchObject, instead of GetSketchForBooleanOperation, which its can-execute
            // test IsSketchSelected uses. Target expansion and the push then follow the extrude
            // flow, without repaint suppression.
            VPGASketchObject? sketchObject = Global.OpenContext.ObjectExec.GetSingleSelectedObjectOfType(typeof(VPGASketchObject)) as VPGASketchObject;
            if (sketchObject == null)
            {
                IwAssert.Fails();
            }

            var objects = Global.OpenContext.ObjectExec.CurrentObjectSelection.GetSelectedNodes();
            var targets = BooleanTargetSelection.Expand(objects, null);
            Global.CommandModeController.ClearCommandStack();
            VPGARevolveSketchCmdMode mode = new VPGARevolveSketchCmdMode(sketchObject, null);

            if (mode.CurrentTopLevelCommand is AbstractTopLevelBrepCommand b)
                b.SetBooleanTargets(targets);
            Global.CommandModeController.PushCommandMode(mode);
        }

        // 
        // Brep Commands
        // 

        // Brep Boolean Command
        public static UiCommand BrepBooleanCommand
        {
            get
            {
                // This only needs to be done once.
                if (brepBooleanCommand == null)
                {
                    brepBooleanCommand = new UiCommand("BrepBooleanCommand", typeof(Ribbon),
                        BrepBooleanCmd.GetCommandName(),
                        BrepBooleanCmd.GetURI32Resource().ToString(),
                        BrepBooleanCmd.GetURI24Resource().ToString(),
                        BrepBooleanCmd.GetToolTip());
                }
                return brepBooleanCommand;
            }
        }

        // Trim and Sew Command
        public static UiCommand BrepTrimAndSewCommand
        {
            get
            {
                if (brepTrimAndSewCommand == null)
                {
                    brepTrimAndSewCommand = new UiCommand("BrepTrimAndSewCommand", typeof(Ribbon),
                        BrepTrimAndSewCmd.GetCommandName(),
                        BrepTrimAndSewCmd.GetURI32Resource().ToString(),
                        BrepTrimAndSewCmd.GetURI24Resource().ToString(),
                        BrepTrimAndSewCmd.GetToolTip());
                }
                return brepTrimAndSewCommand;
            }
        }

        // Brep Cutter
        public static UiCommand BrepCutterCommand
        {
            get
            {
                // This only needs to be done once.
                if (brepCutterCommand == null)
                {
                    brepCutterCommand = new UiCommand("BrepCutterCommand", typeof(Ribbon),
                        BrepCutterCmd.GetCommandName(),
                        BrepCutterCmd.GetURI32Resource().ToString(),
                        BrepCutterCmd.GetURI24Resource().ToString(),
                        BrepCutterCmd.GetToolTip());
                }
                return brepCutterCommand;
            }
        }



        // 
        // Brep To Mesh Command
        // 

        public static UiCommand BrepToMeshCommand
        {
            get
            {
                if (brepToMeshCommand == null)
                {
                    brepToMeshCommand = new UiCommand("BrepToMeshCommand", typeof(Ribbon),
                        BrepToMeshCmd.GetCommandName(),
                        BrepToMeshCmd.GetURI32Resource().ToString(),
                        BrepToMeshCmd.GetURI24Resource().ToString(),
                        BrepToMeshCmd.GetToolTip());
                }
                return brepToMeshCommand;
            }
        }

        public static void BrepToMesh(object? sender, ExecutedRoutedEventArgs e)
        {
            // Converts every selected brep object or reference at once, because the mode receives
            // the whole list. The stack is not cleared first, so this mode is pushed on top of
            // whatever mode is active.
            BrepToMeshCmdMode mode = new BrepToMeshCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedBrepObjectsOrRefs(), null);
            Global.CommandModeController.PushCommandMode(mode);
            Global.RepaintAllViews();
        }



        // 
        // Brep To SubD (CAD) Command
        // 

        public static UiCommand BrepToSubDCommand
        {
            get
            {
                if (brepToSubDCommand == null)
                {
                    brepToSubDCommand = new UiCommand("BrepToSubDCommand", typeof(Ribbon),
                        BrepToSubDCmd.GetCommandName(),
                        BrepToSubDCmd.GetURI32Resource().ToString(),
                        BrepToSubDCmd.GetURI24Resource().ToString(),
                        BrepToSubDCmd.GetToolTip());
                }
                return brepToSubDCommand;
            }
        }

        public static void BrepToSubD(object? sender, ExecutedRoutedEventArgs e)
        {
            // Same as BrepToMesh, handing every selected brep object or reference to the SubD
            // conversion mode.
            BrepToSubDCmdMode mode = new BrepToSubDCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedBrepObjectsOrRefs(), null);
            Global.CommandModeController.PushCommandMode(mode);
            Global.RepaintAllViews();
        }




        // 
        // Power Shell Command
        // 

        public static UiCommand PowerShellCommand
        {
            get
            {
                if (powerShellCommand == null)
                {
                    powerShellCommand = new UiCommand("PowerShellCommand", typeof(Ribbon),
                        PowerShellCmd.GetCommandName(),
                        PowerShellCmd.GetURI32Resource().ToString(),
                        PowerShellCmd.GetURI24Resource().ToString(),
                        PowerShellCmd.GetToolTip());
                }
                return powerShellCommand;
            }
        }

        public static void PowerShell(object? sender, ExecutedRoutedEventArgs e)
        {
            // The generic argument limits the target to a real brep; any other editing, selected
            // or hovered object ends the handler.
            VPGARealBrepObject? sceneObj = Global.GetSingleEditingSelectedOrHoveredObject<VPGARealBrepObject>();
            if (sceneObj == null)
                return;

            // The command belongs to the part that owns the object's parent top-level command,
            // while the mode below is built with the context's active part. Without an active part
            // the handler returns without pushing.
            PowerShellCmd cmd = new PowerShellCmd(((sceneObj.Parent as AbstractTopLevelCommand).OwningPart), sceneObj);
            PartHistoryContainer activePart = Global.OpenContext.ActivePart;
            if (activePart == null)
                return;

            PowerShellCmdMode mode = new PowerShellCmdMode(activePart, cmd, isNewCommand: true);
            Global.CommandModeController.PushCommandMode(mode);
            Global.RepaintAllViews();
        }



        // 
        // Power Thicken Commands
        // 

        public static UiCommand PowerThickenCommand
        {
            get
            {
                if (powerThickenCommand == null)
                {
                    powerThickenCommand = new UiCommand("PowerThickenCommand", typeof(Ribbon),
                        PowerThickenCmd.GetCommandName(),
                        PowerThickenCmd.GetURI32Resource().ToString(),
                        PowerThickenCmd.GetURI24Resource().ToString(),
                        PowerThickenCmd.GetToolTip());
                }
                return powerThickenCommand;
            }
        }

        public static void PowerThicken(object? sender, ExecutedRoutedEventArgs e)
        {
            // Same flow as PowerShell, with the thicken command and its mode.
            VPGARealBrepObject? sceneObj = Global.GetSingleEditingSelectedOrHoveredObject<VPGARealBrepObject>();
            if (sceneObj == null)
                return;

            PowerThickenCmd cmd = new PowerThickenCmd(((sceneObj.Parent as AbstractTopLevelCommand).OwningPart), sceneObj);
            PartHistoryContainer activePart = Global.OpenContext.ActivePart;
            if (activePart == null)
                return;

            PowerThickenCmdMode mode = new PowerThickenCmdMode(activePart, cmd, isNewCommand: true);
            Global.CommandModeController.PushCommandMode(mode);
            Global.RepaintAllViews();
        }





        // 
        // Brep Thicken Commands
        // 

        public static UiCommand BrepThickenCommand
        {
            get
            {
                if (brepThickenCommand == null)
                {
                    brepThickenCommand = new UiCommand("BrepThickenCommand", typeof(Ribbon),
                        BrepThickenCmd.GetCommandName(),
                        BrepThickenCmd.GetURI32Resource().ToString(),
                        BrepThickenCmd.GetURI24Resource().ToString(),
                        BrepThickenCmd.GetToolTip());
                }
                return brepThickenCommand;
            }
        }

        public static void BrepThicken(object? sender, ExecutedRoutedEventArgs e)
        {
            // Same flow as PowerShell. This mode's constructor takes no isNewCommand argument.
            VPGARealBrepObject? sceneObj = Global.GetSingleEditingSelectedOrHoveredObject<VPGARealBrepObject>();
            if (sceneObj == null)
                return;

            BrepThickenCmd cmd = new BrepThickenCmd(((sceneObj.Parent as AbstractTopLevelCommand).OwningPart), sceneObj);
            PartHistoryContainer activePart = Global.OpenContext.ActivePart;
            if (activePart == null)
                return;

            BrepThickenCmdMode mode = new BrepThickenCmdMode(activePart, cmd);
            Global.CommandModeController.PushCommandMode(mode);
            Global.RepaintAllViews();
        }




        // 
        // Brep Shell Commands
        // 

        public static UiCommand BrepShellCommand
        {
            get
            {
                if (brepShellCommand == null)
                {
                    brepShellCommand = new UiCommand("BrepShellCommand", typeof(Ribbon),
                        BrepShellCmd.GetCommandName(),
                        BrepShellCmd.GetURI32Resource().ToString(),
                        BrepShellCmd.GetURI24Resource().ToString(),
                        BrepShellCmd.GetToolTip());
                }
                return brepShellCommand;
            }
        }

        public static void BrepShell(object? sender, ExecutedRoutedEventArgs e)
        {
            // Same flow as PowerShell, with the shell command and its mode flagged as new.
            VPGARealBrepObject? sceneObj = Global.GetSingleEditingSelectedOrHoveredObject<VPGARealBrepObject>();
            if (sceneObj == null)
                return;

            BrepShellCmd cmd = new BrepShellCmd(((sceneObj.Parent as AbstractTopLevelCommand).OwningPart), sceneObj);
            PartHistoryContainer activePart = Global.OpenContext.ActivePart;
            if (activePart == null)
                return;

            BrepShellCmdMode mode = new BrepShellCmdMode(activePart, cmd, isNewCommand: true);
            Global.CommandModeController.PushCommandMode(mode);
            Global.RepaintAllViews();
        }



        // 
        // SubD to Brep Command
        // 

        public static UiCommand SubDToBrepCommand
        {
            get
            {
                if (subdToBrepCommand == null)
                {
                    subdToBrepCommand = new UiCommand("SubDToCADCommand", typeof(Ribbon),
                        SubDToBrepCmd.GetCommandName(),
                        SubDToBrepCmd.GetURI32Resource().ToString(),
                        SubDToBrepCmd.GetURI24Resource().ToString(),
                        SubDToBrepCmd.GetToolTip());
                }
                return subdToBrepCommand;
            }
        }



        // 
        // Brep Edge Analyze Commands
        // 

        public static UiCommand EdgeAnalyzeCommand
        {
            get
            {
                if (edgeAnalyzeCommand == null)
                {
                    // Label, icons and tooltip are literals here rather than values from a command
                    // class.
                    edgeAnalyzeCommand = new UiCommand("EdgeAnalyzeCommand", typeof(Ribbon), "Edge Analyze",
                        "avares://PowerSurfacingStudio/Resources/Brep/S_EdgeEvaluate_32.png",   // largeImageSource
                        "avares://PowerSurfacingStudio/Resources/Brep/S_EdgeEvaluate_24.png",   // smallImageSource
                        "Analyze Deviation, Tangency, and Curvature along edges between faces. [Brep command: requires one or more edges to be selected.]");
                }
                return edgeAnalyzeCommand;
            }
        }

        public static void EdgeAnalyze(object? sender, ExecutedRoutedEventArgs e)
        {
            // Works only while a brep is being edited; with no brep in edit the handler does
            // nothing.
            VPGABrepObject? brepObject = Global.CurrentEditingObject as VPGABrepObject;
            if (brepObject == null)
                return;

            // The mode is pushed onto the edited brep's own CommandModeManager, not the global
            // controller, so it is stacked among that brep's modes.
            brepObject.CommandModeManager.PushCommandMode<EdgeAnalyzeCmdMode>();
            Global.RepaintAllViews();
        }




        public static UiCommand ShowOpenEdgesCommand
        {
            get
            {
                if (showOpenEdgesCommand == null)
                {
                    showOpenEdgesCommand = new UiCommand("EdgeAnalyzeCommand", typeof(Ribbon), "Show Open Edges",
                        "avares://PowerSurfacingStudio/Resources/Brep/S_EdgeEvaluate_32.png",   // largeImageSource
                        "avares://PowerSurfacingStudio/Resources/Brep/S_EdgeEvaluate_24.png",   // smallImageSource
                        "Highlight the open (lamina) edges with some graphics structures to make them easy to find. [Brep command: requires one or more edges to be selected.]");
                }
                return showOpenEdgesCommand;
            }
        }

        public static void MergeFaces(object? sender, ExecutedRoutedEventArgs e)
        {
            // Acts directly on the edited brep's geometry without creating a command mode or
            // touching the command stack.
            if (Global.CurrentEditingObject is not VPGABrepObject obj)
            {
                return;
            }

            obj.Brep.MergeFacesWhenPossible();
            // After the faces are merged, the object is invalidated for every validation type, and
            // then all views repaint.
            obj.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        public static UiCommand MergeFacesCommand
        {
            get
            {
                if (mergeFacesCommand == null)
                {
                    mergeFacesCommand = new UiCommand("MergeFacesCommand", typeof(Ribbon), "Merge Faces",
                        "avares://PowerSurfacingStudio/Resources/Brep/S_EdgeEvaluate_32.png",   // largeImageSource
                        "avares://PowerSurfacingStudio/Resources/Brep/S_EdgeEvaluate_24.png",   // smallImageSource
                        "Merge faces with common tangent edges starting from the smallest and working up. [Brep command:]");
                }
                return mergeFacesCommand;
            }
        }



        public static void ShowOpenEdges(object? sender, ExecutedRoutedEventArgs e)
        {
            // Same as EdgeAnalyze, pushing the open-edge display mode onto the edited brep's own
            // mode manager.
            VPGABrepObject? brepObject = Global.CurrentEditingObject as VPGABrepObject;
            if (brepObject == null)
                return;

            brepObject.CommandModeManager.PushCommandMode<ShowOpenEdgesCmdMode>();
            Global.RepaintAllViews();
        }

        public static void SubDToBrep(object? sender, ExecutedRoutedEventArgs e)
        {
            // There are two sources, checked in order: a SubD being edited, whose editing ends
            // before the mode is pushed, or else the single selected SubD. With neither, nothing
            // happens. The stack is not cleared, and no repaint is requested here.
            if (Global.CurrentEditingObject is VPGASubDObject obj)
            {
                VPGASubDObject subDo = obj;
                GlobalCore.UICallback.EndEditing(false);

                SubDToBrepCmdMode b = new SubDToBrepCmdMode(subDo, null);
                Global.CommandModeController.PushCommandMode(b);
            }
            else
            {
                var result = Global.OpenContext.ObjectExec.GetSingleSelectedSubDObject();
                if (result != null)
                {
                    SubDToBrepCmdMode b = new SubDToBrepCmdMode(result, null);
                    Global.CommandModeController.PushCommandMode(b);
                }
            }
        }


        // 
        //  Boolean
        // 

        public static void CanExecuteBooleanOperandSelectedCommand(object? sender, CanExecuteRoutedEventArgs e)
        {
            // Starts from the single brep, SubD or mesh test and can then only widen its result: a
            // single selected reference whose brep definition resolves also enables the command.
            // An enabled result from the first test is never turned off here.
            CanExecuteSingleBrepOrSubDSelectedCommand(sender, e);
            // The null-conditional on OpenContext covers the case with no open context, where the
            // first test has already left the query disabled.
            VPGAReferenceObject? reference = Global.OpenContext?.ObjectExec.GetSingleSelectedObject() as VPGAReferenceObject;
            if (reference != null && AssemblyTransforms.BrepDefinition(reference) != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        public static void BrepBoolean(object? sender, ExecutedRoutedEventArgs e)
        {
            // Pops modes until one is left, so the boolean mode sits directly above the bottom
            // mode. The single selected object, either a brep or a reference, becomes the operand.
            while (Global.CommandModeController.CommandStackCount > 1)
            {
                Global.CommandModeController.PopCommandMode(false, false);
            }

            BooleanCmdMode booleanCmdMode = new BooleanCmdMode(Global.OpenContext.ObjectExec.GetSingleSelectedObject(), null);
            Global.CommandModeController.PushCommandMode(booleanCmdMode);
            Global.RepaintAllViews();
        }

        // 
        // Brep Cutter Command
        // 

        public static void BrepCutter(object? sender, ExecutedRoutedEventArgs e)
        {
            // The loop pops at most nine modes, because count is decremented before the test and
            // the tenth pass breaks. Example: a stack of 12 loses 9 and ends at 3, and the cutter
            // mode is pushed on top of those.
            int count = 10;
            while (Global.CommandModeController.CommandStackCount > 1)
            {
                count--;
                if (count < 1)
                {
                    break;
                }
                Global.CommandModeController.PopCommandMode(false, false);
            }
            // Built from all selected brep objects, after the stack has been trimmed.
            CutterCmdMode cmCmd = new CutterCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedBrepObjects(), null);
            Global.CommandModeController.PushCommandMode(cmCmd);
            Global.RepaintAllViews();
        }


        // 
        // Trim And Sew Command
        // 

        public static void TrimAndSew(object? sender, ExecutedRoutedEventArgs e)
        {
            // Uses the same bounded unwinding as BrepCutter, with at most nine pops.
            int count = 10;
            while (Global.CommandModeController.CommandStackCount > 1)
            {
                count--;
                if (count < 1)
                {
                    break;
                }
                Global.CommandModeController.PopCommandMode(false, false);
            }
            IwTArray<AbsGeometricObject> geometries = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            // Repeats the all-breps test after the unwinding. An empty selection, or any item
            // without a resolvable brep, returns without pushing a mode.
            if (geometries.Size == 0 ||
                geometries.Any(input => AssemblyTransforms.BrepDefinition(input)?.Brep == null))
            {
                return;
            }
            // The mode receives the whole selection, so references pass through as references and
            // are resolved by their brep definitions.
            TrimAndSewCmdMode tasCmd = new TrimAndSewCmdMode(geometries, null);
            Global.CommandModeController.PushCommandMode(tasCmd);
            Global.RepaintAllViews();
        }


        // 
        // Brep Save Command
        // 

        public static UiCommand BrepSaveCommand
        {
            get
            {
                if (brepSaveCommand == null)
                {
                    brepSaveCommand = new UiCommand("BrepSaveCommand", typeof(Ribbon), "Save",
                        "avares://PowerSurfacingStudio/Resources/Save32.png",
                        "avares://PowerSurfacingStudio/Resources/Save32.png",
                        "Save SubD Mesh as *.obj or *.fbx");
                }
                return brepSaveCommand;
            }
        }


        // 
        // Brep Extract Faces Command
        // 

        public static UiCommand BrepExtractFacesCommand
        {
            get
            {
                if (brepExtractFacesCommand == null)
                {
                    brepExtractFacesCommand = new UiCommand("BrepExtractFacesCommand", typeof(Ribbon),
                        ExtractFacesOfBrepCmd.GetCommandName(),
                        ExtractFacesOfBrepCmd.GetURI32Resource().ToString(),
                        ExtractFacesOfBrepCmd.GetURI24Resource().ToString(),
                        ExtractFacesOfBrepCmd.GetToolTip());
                }
                return brepExtractFacesCommand;
            }
        }

        public static void BrepCopyFaces(object? sender, ExecutedRoutedEventArgs e)
        {
            // Extract-faces handler. Uses the same target resolution as its can-execute test and
            // returns quietly when no target is found.
            AbsGeometricObject? brepTarget = GetBrepEditingTarget();
            if (brepTarget == null)
            {
                return;
            }

            // The extraction command is created in the owning part of the target's parent command
            // and flagged as new. The null-forgiving operator only silences the compiler's
            // nullable warning, since GetBrepEditingTarget already required that parent type.
            ExtractFacesOfBrepCmdMode mode = new ExtractFacesOfBrepCmdMode(new ExtractFacesOfBrepCmd(((brepTarget.Parent as AbstractTopLevelCommand)!).OwningPart, brepTarget), isNewCommand: true);
            Global.CommandModeController.PushCommandMode(mode);
            Global.RepaintAllViews();
        }


        // 
        // Brep Delete Faces Command
        // 

        public static UiCommand BrepDeleteFacesCommand
        {
            get
            {
                if (brepDeleteFacesCommand == null)
                {
                    brepDeleteFacesCommand = new UiCommand("BrepDeleteFacesCommand", typeof(Ribbon),
                        DeleteFacesOfBrepCmd.GetCommandName(),
                        DeleteFacesOfBrepCmd.GetURI32Resource().ToString(),
                        DeleteFacesOfBrepCmd.GetURI24Resource().ToString(),
                        DeleteFacesOfBrepCmd.GetToolTip());
                }
                return brepDeleteFacesCommand;
            }
        }

        public static void BrepDeleteFaces(object? sender, ExecutedRoutedEventArgs e)
        {
            AbsGeometricObject? brepTarget = GetBrepEditingTarget();
            if (brepTarget == null)
            {
                return;
            }

            // Same construction as extract faces, with the delete-faces command and its mode.
            DeleteFacesOfBrepCmdMode mode = new DeleteFacesOfBrepCmdMode(new DeleteFacesOfBrepCmd(((brepTarget.Parent as AbstractTopLevelCommand)!).OwningPart, brepTarget), isNewCommand: true);
            Global.CommandModeController.PushCommandMode(mode);
            Global.RepaintAllViews();
        }


        // 
        // Brep Fillet Command
        // 

        public static UiCommand BrepFilletCommand
        {
            get
            {
                if (brepFilletCommand == null)
                {
                    brepFilletCommand = new UiCommand("BrepFilletCommand", typeof(Ribbon),
                        BrepFilletCmd.GetCommandName(),
                        BrepFilletCmd.GetURI32Resource().ToString(),
                        BrepFilletCmd.GetURI24Resource().ToString(),
                        BrepFilletCmd.GetToolTip());
                }
                return brepFilletCommand;
            }
        }
        /// <summary>
        /// Chooses an object and then filters it. With a non-empty selection, only a lone selected
        /// object is considered, and two or more give null. With no selection, the single editing,
        /// selected or hovered object is used instead.
        /// </summary>
        private static AbsGeometricObject? GetBrepEditingTarget()
        {
            using IwTArray<AbsGeometricObject> selectedGeometryObjects = Global.OpenContext?.ObjectExec?.GetSelectedGeometryObjects();
            AbsGeometricObject? obj = ((selectedGeometryObjects?.Size > 0) ? ((selectedGeometryObjects.Size == 1) ? selectedGeometryObjects[0] : null) : Global.GetSingleEditingSelectedOrHoveredObject<AbsGeometricObject>());
            VPGABrepObject? brepTarget = AssemblyTransforms.BrepDefinition(obj);
            // Rejects, in order: no object, or a parent that is not a top-level command; a command
            // with no owning part; a rolled-back object; a brep definition that is neither a
            // VPGARealBrepObject nor exactly VPGABrepObject; and a brep with no faces. A null
            // definition fails the type test, so its faces are never read. Example: one selected
            // real brep with 6 faces passes, and one with 0 faces is rejected.
            if (!(obj?.Parent is AbstractTopLevelCommand geometryCommand) || geometryCommand.OwningPart == null || HistoryRollback.IsRolledBack(obj) || ((!(brepTarget is VPGARealBrepObject) && brepTarget?.GetType() != typeof(VPGABrepObject)) || (brepTarget.Brep?.GetFaces().Size ?? 0) <= 0))
            {
                return null;
            }

            return obj;
        }

        public static void CanExecuteBrepEditingTargetCommand(object? sender, CanExecuteRoutedEventArgs e)
        {
            // Always handled. Fillet, delete faces and extract faces are enabled exactly when
            // GetBrepEditingTarget returns an object.
            e.Handled = true;
            e.CanExecute = GetBrepEditingTarget() != null;
        }

        public static void BrepSave(object? sender, ExecutedRoutedEventArgs e)
        {
            // Writes the single selected brep to a file chosen in a save dialog.
            VPGABrepObject? sceneObj = Global.OpenContext.ObjectExec.GetSingleSelectedBrepObject();
            if (sceneObj == null)
                return;

            string filePath = "";
            bool? result = false;

            var dlg = new SaveFileDialog();
            try
            {
                // The dialog appends the extension when the name lacks one, validates the name and
                // asks before overwriting an existing file.
                dlg.AddExtension = true;
                dlg.ValidateNames = true;
                dlg.OverwritePrompt = true;
                dlg.DefaultExt = "*.IwBrep";
                dlg.Filter = "IW Brep File |*.IwBrep";

                // Only an explicit true continues. False or null, as from a cancelled dialog,
                // returns without writing.
                result = dlg.ShowDialog(null);

                if (result == true)
                {
                    // Save document 
                    filePath = dlg.FileName;
                }
                else
                    return;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            // Written as ASCII to a new file at the path chosen in the dialog.
            sceneObj.BrepExec.Brep.WriteToFile(filePath, IwFileType.ASCIIFileType, bNewFile: true);
        }


        // 
        // Brep Fillet Command
        //

        public static void BrepFillet(object? sender, ExecutedRoutedEventArgs e)
        {
            AbsGeometricObject? brepTarget = GetBrepEditingTarget();
            if (brepTarget == null)
            {
                return;
            }
            // Unlike the face commands, the fillet mode receives the target's parent top-level
            // command itself rather than a new command built from its part.
            FilletCmdMode mode = new FilletCmdMode((brepTarget.Parent as AbstractTopLevelCommand)!, null);
            Global.CommandModeController.PushCommandMode(mode);
            Global.RepaintAllViews();
        }
    }
}
