/*
 * Defines the ribbon commands for brep modeling and binds them to WPF command routing.
 * InitializeComponent pairs each lazily created static RibbonCommand with an Executed handler and,
 * for most commands, a CanExecute predicate that checks the current selection or the object being
 * edited. Most Executed handlers build a command-mode object from the selection, push it onto
 * Global.CommandModeController (or onto the edited brep's own CommandModeManager), then repaint
 * all views; MergeFaces and BrepSave act on the brep directly instead. All state is read from
 * globals: Global.OpenContext.ObjectExec for selection, Global.CurrentEditingObject for the object
 * in edit, and the command-mode controller, so the handlers assume an open context exists whenever
 * they run.
 */
using ActiproSoftware.Windows.Controls;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Teltazo.CoreBrep;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using System;
using System.Windows.Input;
using System.Windows.Resources;

namespace Teltazo.WPFBrep {
  public class UIBrepModelingCommands {
    #region Routed Events
    /// <summary>
    /// Registers every command with the given binding collection, normally a window's
    /// CommandBindings, so that ribbon buttons route here; until this runs, the commands have no
    /// handlers. Each command getter creates its RibbonCommand on first access, so calling this
    /// also creates them. MergeFaces and ShowOpenEdges are bound without a CanExecute handler, so
    /// WPF treats them as always enabled.
    /// </summary>
    public static void InitializeComponent(CommandBindingCollection commandBindings) {
      commandBindings.Add(new CommandBinding(MergeFacesCommand, MergeFaces));
      commandBindings.Add(new CommandBinding(ShowOpenEdgesCommand, ShowOpenEdges));
      commandBindings.Add(new CommandBinding(EdgeAnalyzeCommand, EdgeAnalyze, CanExecuteHaveSelectedEdges));
      commandBindings.Add(new CommandBinding(BrepShellCommand, BrepShell, CanExecuteSingleBrepSelectedCommand));
      commandBindings.Add(new CommandBinding(BrepToSubDCommand, BrepToSubD, CanExecuteAllBrepsSelectedCommand));
      commandBindings.Add(new CommandBinding(BrepToMeshCommand, BrepToMesh, CanExecuteAllBrepsSelectedCommand));
      commandBindings.Add(new CommandBinding(BrepSaveCommand, BrepSave, CanExecuteSingleBrepSelectedCommand));
      commandBindings.Add(new CommandBinding(BrepFilletCommand, BrepFillet, CanExecuteSingleBrepSelectedCommand));

      commandBindings.Add(new CommandBinding(ExtrudeSketchCommand, ExtrudeSketch, IsSketchSelected));
      commandBindings.Add(new CommandBinding(RevolveSketchCommand, RevolveSketch, IsSketchSelected));
      //  boolean
      commandBindings.Add(new CommandBinding(BrepBooleanCommand, BrepBoolean, CanExecuteSingleBrepOrSubDSelectedCommand));
      commandBindings.Add(new CommandBinding(BrepCutterCommand, BrepCutter, CanExecuteAllBrepOrSubDSelectedCommand));
      commandBindings.Add(new CommandBinding(BrepTrimAndSewCommand, TrimAndSew, CanExecuteAllBrepOrSubDSelectedCommand));
      commandBindings.Add(new CommandBinding(SubDToBrepCommand, SubDToBrep, CanExecuteAllSubDSelectedCommand));
    }

    /// <summary>
    /// Enabled only when exactly one brep is selected, as reported by GetSingleSelectedBrepObject.
    /// Starting with Handled=false leaves the routed CanExecute event free to keep bubbling to
    /// other bindings when this one does not apply.
    /// </summary>
    public static void CanExecuteSingleBrepSelectedCommand(object sender, CanExecuteRoutedEventArgs e) {
      e.Handled = false;
      e.CanExecute = false;
      if (Global.OpenContext.ObjectExec.GetSingleSelectedBrepObject() == null) {
        return;
      }
      e.Handled = true;
      e.CanExecute = true;
    }

    /// <summary>
    /// Enabled when a single brep, a single SubD or a single mesh is selected, with the checks made
    /// in that order. BrepBoolean looks up its reference object through the same three getters in
    /// the same order, so the command is enabled exactly when that handler will find an object to
    /// work on.
    /// </summary>
    public static void CanExecuteSingleBrepOrSubDSelectedCommand(object sender, CanExecuteRoutedEventArgs e) {
      e.Handled = false;
      e.CanExecute = false;
      if (Global.OpenContext.ObjectExec.GetSingleSelectedBrepObject() == null &&
          Global.OpenContext.ObjectExec.GetSingleSelectedSubDObject() == null &&
          Global.OpenContext.ObjectExec.GetSingleSelectedMeshObject() == null) {
        return;
      }
      e.Handled = true;
      e.CanExecute = true;
    }

    /// <summary>
    /// Reads the selection from the brep currently being edited rather than from the scene
    /// selection. It enables only when that selection yields at least one edge, so a face-only
    /// selection still counts if GetEdgesOfSelection returns edges for it.
    /// </summary>
    public static void CanExecuteHaveSelectedEdges(object sender, CanExecuteRoutedEventArgs e) {
      e.Handled = false;
      e.CanExecute = false;
      VPGABrepObject brepObject = Global.CurrentEditingObject as VPGABrepObject;
      if (brepObject == null) {
        return;
      }
      // The cast fails, and the command stays disabled, when the executive's current selection is
      // not an AbstractBrepSelection.
      var selection = brepObject.BrepExec.CurrentSelection as AbstractBrepSelection;
      if (selection == null) {
        return;
      }
      if (selection.GetEdgesOfSelection().Size > 0) {
        e.Handled = true;
        e.CanExecute = true;
      }
    }

    /// <summary>
    /// Checks the sketch currently being edited, obtained through the UI callback, and enables the
    /// command only when the edges surrounding its current selection number more than zero.
    /// </summary>
    public static void CanExecuteSketchEdgeSelectedCommand(object sender, CanExecuteRoutedEventArgs e) {
      e.Handled = false;
      e.CanExecute = false;
      VPGASketchObject sketchObj = GlobalFramework.UICallback.GetEditingObject() as VPGASketchObject;
      if (sketchObj == null) {
        return;
      }
      AbstractSketchSelection selection = sketchObj.Executive.CurrentSelection as AbstractSketchSelection;
      if (selection == null) {
        return;
      }
      if (selection.GetEdgesSurroundingSelection().Size > 0) {
        e.Handled = true;
        e.CanExecute = true;
      }
    }

    /// <summary>
    /// Requires a non-empty selection made up entirely of SubD objects; the first object of any
    /// other type disables the command. An empty selection is rejected explicitly, because
    /// otherwise the loop would pass vacuously.
    /// </summary>
    public static void CanExecuteAllSubDSelectedCommand(object sender, CanExecuteRoutedEventArgs e) {
      e.Handled = false;
      e.CanExecute = false;
      IwTArray<GraphicObject> selectedObjects = Global.OpenContext.ObjectExec.GetSelectedGraphicObjects();
      if (selectedObjects.Size == 0) {
        return;
      }

      foreach (var graphicObject in selectedObjects) {
        if (!(graphicObject is VPGASubDObject)) {
          return;
        }
      }
      e.Handled = true;
      e.CanExecute = true;
    }

    /// <summary>
    /// Requires a non-empty selection in which every object is either a brep or a reference object
    /// whose referenced object is a brep. For example, [brep, ref→brep] enables the command, while
    /// [brep, ref→SubD] or [brep, mesh] disables it. This matches GetAllSelectedBrepObjectsOrRefs,
    /// which the ToMesh and ToSubD handlers pass to their command modes.
    /// </summary>
    public static void CanExecuteAllBrepsSelectedCommand(object sender, CanExecuteRoutedEventArgs e) {
      e.Handled = false;
      e.CanExecute = false;
      IwTArray<GraphicObject> selectedObjects = Global.OpenContext.ObjectExec.GetSelectedGraphicObjects();
      if (selectedObjects.Size == 0) {
        return;
      }

      foreach (var graphicObject in selectedObjects) {
        if (!(graphicObject is VPGABrepObject)) {
          // Reached only for non-brep objects; the short-circuiting means ObjectBeingReferenced is
          // read only after the object is known to be a reference object.
          if (!(graphicObject is VPGARefObject) || !((graphicObject as VPGARefObject).ObjectBeingReferenced is VPGABrepObject)) {
            return;
          }
        }
      }
      e.Handled = true;
      e.CanExecute = true;
    }

    /// <summary>
    /// Requires a non-empty selection in which every object is a brep or a SubD. Reference objects
    /// are not unwrapped here, so a selected reference disables the command.
    /// </summary>
    public static void CanExecuteAllBrepOrSubDSelectedCommand(object sender, CanExecuteRoutedEventArgs e) {
      e.Handled = false;
      e.CanExecute = false;
      IwTArray<GraphicObject> selectedObjects = Global.OpenContext.ObjectExec.GetSelectedGraphicObjects();
      if (selectedObjects.Size == 0) {
        return;
      }

      foreach (var graphicObject in selectedObjects) {
        if (!(graphicObject is VPGABrepObject) && !(graphicObject is VPGASubDObject)) {
          return;
        }
      }
      e.Handled = true;
      e.CanExecute = true;
    }

    /// <summary>
    /// Enabled whenever the object being edited is a brep, no matter what it contains.
    /// </summary>
    public static void CanExecuteBrepCommand(object sender, CanExecuteRoutedEventArgs e) {
      e.Handled = false;
      e.CanExecute = false;
      if (BrepObject == null) {
        return;
      }
      e.Handled = true;
      e.CanExecute = true;
    }

    /// <summary>
    /// Builds a fresh array, fills it with every edge of the edited brep, and enables the command
    /// only if at least one edge exists.
    /// </summary>
    public static void CanExecuteBrepEdgeCommand(object sender, CanExecuteRoutedEventArgs e) {
      e.Handled = false;
      e.CanExecute = false;
      if (BrepObject == null) {
        return;
      }
      var edges = new IwTArray<IwEdge>();
      BrepObject.BrepExec.Brep.GetEdges(edges);
      if (edges.Size > 0) {
        e.Handled = true;
        e.CanExecute = true;
      }
    }

    /// <summary>
    /// Same test as the edge variant, but counts faces; it also stays disabled when the brep object
    /// has no executive.
    /// </summary>
    public static void CanExecuteBrepFaceCommand(object sender, CanExecuteRoutedEventArgs e) {
      e.Handled = false;
      e.CanExecute = false;
      if (BrepObject == null || BrepObject.BrepExec == null) {
        return;
      }
      var faces = new IwTArray<IwFace>();
      BrepObject.BrepExec.Brep.GetFaces(faces);
      if (faces.Size > 0) {
        e.Handled = true;
        e.CanExecute = true;
      }
    }

    /// <summary>
    /// Counts the vertices of the edited brep, enabling the command when there is at least one and
    /// staying disabled when there is no brep or no executive.
    /// </summary>
    public static void CanExecuteBrepVertexCommand(object sender, CanExecuteRoutedEventArgs e) {
      e.Handled = false;
      e.CanExecute = false;
      if (BrepObject == null || BrepObject.BrepExec == null) {
        return;
      }
      var verts = new IwTArray<IwVertex>();
      BrepObject.BrepExec.Brep.GetVertices(verts);
      if (verts.Size > 0) {
        e.Handled = true;
        e.CanExecute = true;
      }
    }
    #endregion

    //  interface elements
    public static VPGABrepObject BrepObject {
      // Null whenever nothing is being edited or the edited object is not a brep; the CanExecute
      // handlers above depend on this null to disable their commands.
      get { return Global.CurrentEditingObject as VPGABrepObject; }
    }

    /// <summary>
    /// Null-guarded shortcut to the edited brep's executive, returning null instead of throwing
    /// when no brep is in edit.
    /// </summary>
    static BrepExecutive BrepExecutive {
      get {
        if (BrepObject == null) {
          return null;
        }
        return BrepObject.BrepExec;
      }
    }

    #region Extrude and Cut Sketch

    /// <summary>
    /// Backing field that the getter fills on first access. The constructor receives the routing
    /// name, the owner type, the label, two image pack URIs and the tooltip text, and every command
    /// in this class follows the same pattern.
    /// </summary>
    static RibbonCommand extrudeSketchCommand;
    public static RibbonCommand ExtrudeSketchCommand {
      get {
        if (extrudeSketchCommand == null) {
          extrudeSketchCommand = new RibbonCommand(
            "ExtrudeSketchCommand",
            typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
            "Extrude Sketch",
            "pack://application:,,,/Cyborg3D;component/Resources/extrude_24.png",
            "pack://application:,,,/Cyborg3D;component/Resources/extrude_24.png",
            "Create a new brep by extruding a sketch");
        }
        return extrudeSketchCommand;
      }
    }

    /// <summary>
    /// Enabled only when the selection holds exactly one sketch object; both sketch commands use
    /// this check.
    /// </summary>
    public static void IsSketchSelected(object sender, CanExecuteRoutedEventArgs e) {
      e.Handled = false;
      e.CanExecute = false;
      if (Global.OpenContext.ObjectExec.GetSingleSelectedObject<VPGASketchObject>() == null) {
        return;
      }
      e.Handled = true;
      e.CanExecute = true;
    }

    /// <summary>
    /// Clears the global command stack before starting, so extrusion begins from an empty mode
    /// stack instead of stacking on a previous tool.
    /// </summary>
    public static void ExtrudeSketch(object sender, ExecutedRoutedEventArgs e) {
      VPGASketchObject sketchObj = Global.OpenContext.ObjectExec.GetSingleSelectedSketchObject();
      if (sketchObj == null) {
        IwAssert.Fails();
      }
      Global.CommandModeController.ClearCommandStack();
      // The extrude mode takes a list of sketches, so the single selected sketch is wrapped in a
      // one-element array.
      IwTArray<VPGASketchObject> objs = new IwTArray<VPGASketchObject>();
      objs.Add(sketchObj);

      VPGAExtrudeSketchCmdMode mode = new VPGAExtrudeSketchCmdMode(objs, null);
      Global.CommandModeController.PushCommandMode(mode);
    }
    #endregion

    #region Revolve Sketch

    static RibbonCommand revolveSketchCommand;
    public static RibbonCommand RevolveSketchCommand {
      get {
        if (revolveSketchCommand == null) {
          revolveSketchCommand = new RibbonCommand(
            "RevolveSketchCommand",
            typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
            "Revolve Sketch",
            "pack://application:,,,/Cyborg3D;component/Resources/bend_24.png",
            "pack://application:,,,/Cyborg3D;component/Resources/bend_24.png",
            "Create a new brep by revolving a sketch");
        }
        return revolveSketchCommand;
      }
    }

    /// <summary>
    /// Always leaves the command disabled, whatever is selected.
    /// </summary>
    public static void IsSketchEdgeSelected(object sender, CanExecuteRoutedEventArgs e) {
      e.Handled = false;
      e.CanExecute = false;
    }

    /// <summary>
    /// Unlike extrusion, asks the open context to clean up before the command stack is cleared, and
    /// passes the single sketch straight to the revolve mode.
    /// </summary>
    public static void RevolveSketch(object sender, ExecutedRoutedEventArgs e) {
      VPGASketchObject sketchObj = Global.OpenContext.ObjectExec.GetSingleSelectedSketchObject();
      if (sketchObj == null) {
        IwAssert.Fails();
      }
      Global.OpenContext.CleanupBeforeNewCommand();
      Global.CommandModeController.ClearCommandStack();
      IwTArray<VPGASketchObject> objs = new IwTArray<VPGASketchObject>();
      objs.Add(sketchObj);

      VPGARevolveSketchCmdMode mode = new VPGARevolveSketchCmdMode(sketchObj, null);
      Global.CommandModeController.PushCommandMode(mode);
    }
    #endregion

    #region Boolean Commands
    static RibbonCommand brepBooleanCommand;
    public static RibbonCommand BrepBooleanCommand {
      get {
        if (brepBooleanCommand == null) {
          brepBooleanCommand = new RibbonCommand(
            "BrepBooleanCommand",
            typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
            CommandLabels.BrepBoolean,
            "pack://application:,,,/Cyborg3D;component/Resources/S_Boolean_32.png",
            "pack://application:,,,/Cyborg3D;component/Resources/S_Boolean_24.png",
            CommandStrings.UIBrepMod_Tip_BrepBoolean);
        }
        return brepBooleanCommand;
      }
    }

    static RibbonCommand brepTrimAndSewCommand;
    public static RibbonCommand BrepTrimAndSewCommand {
      get {
        if (brepTrimAndSewCommand == null) {
          brepTrimAndSewCommand = new RibbonCommand(
            "BrepTrimAndSewCommand",
            typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
            CommandLabels.TrimAndSew,
            "pack://application:,,,/Cyborg3D;component/Resources/S_TrimNSew_32.png",
            "pack://application:,,,/Cyborg3D;component/Resources/S_TrimNSew_24.png",
            CommandStrings.UIBrepMod_Tip_TrimAndSew);
        }
        return brepTrimAndSewCommand;
      }
    }

    static RibbonCommand brepCutterCommand;
    public static RibbonCommand BrepCutterCommand {
      get {
        if (brepCutterCommand == null) {
          brepCutterCommand = new RibbonCommand(
            "BrepCutterCommand",
            typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
            CommandLabels.BrepCutter,
            "pack://application:,,,/Cyborg3D;component/Resources/S_Cutter_24.png",
            "pack://application:,,,/Cyborg3D;component/Resources/S_Cutter_24.png",
            CommandStrings.UIBrepMod_Tip_BrepCutter);
        }
        return brepCutterCommand;
      }
    }

    static RibbonCommand brepToMeshCommand;
    public static RibbonCommand BrepToMeshCommand {
      get {
        if (brepToMeshCommand == null) {
          brepToMeshCommand = new RibbonCommand(
            "BrepToMeshCommand",
            typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
            CommandLabels.BrepToMesh,
            "pack://application:,,,/Cyborg3D;component/Resources/S_BrepToMesh_32.png",
            "pack://application:,,,/Cyborg3D;component/Resources/S_BrepToMesh_24.png",
            CommandStrings.UISubDMod_Tip_BrepToMesh);
        }
        return brepToMeshCommand;
      }
    }

    /// <summary>
    /// Passes every selected brep, including references to breps, to the conversion mode, then
    /// repaints so the mode's initial display is drawn.
    /// </summary>
    public static void BrepToMesh(object sender, ExecutedRoutedEventArgs e) {
      var brepToMeshMode = new BrepToMeshCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedBrepObjectsOrRefs());
      Global.CommandModeController.PushCommandMode(brepToMeshMode);
      Global.RepaintAllViews();
    }

    static RibbonCommand brepToSubDCommand;
    public static RibbonCommand BrepToSubDCommand {
      get {
        if (brepToSubDCommand == null) {
          brepToSubDCommand = new RibbonCommand(
            "BrepToSubDCommand",
            typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
            CommandLabels.BrepToSubD,
            "pack://application:,,,/Cyborg3D;component/Resources/S_BrepToSubD_32.png",
            "pack://application:,,,/Cyborg3D;component/Resources/S_BrepToSubD_24.png",
            CommandStrings.UISubDMod_Tip_BrepToSubD);
        }
        return brepToSubDCommand;
      }
    }

    /// <summary>
    /// Same flow as BrepToMesh, but pushes the SubD conversion mode for the same brep-or-reference
    /// selection.
    /// </summary>
    public static void BrepToSubD(object sender, ExecutedRoutedEventArgs e) {
      var brepToSubDCmd = new BrepToSubDCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedBrepObjectsOrRefs());
      Global.CommandModeController.PushCommandMode(brepToSubDCmd);
      Global.RepaintAllViews();
    }

    static RibbonCommand brepShellCommand;
    public static RibbonCommand BrepShellCommand {
      get {
        if (brepShellCommand == null) {
          brepShellCommand = new RibbonCommand(
            "BrepShellCommand",
            typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
            CommandLabels.BrepShell,
            "pack://application:,,,/Cyborg3D;component/Resources/S_BrepToSubD_32.png",
            "pack://application:,,,/Cyborg3D;component/Resources/S_BrepToSubD_24.png",
            CommandStrings.UISubDMod_Tip_BrepShell);
        }
        return brepShellCommand;
      }
    }

    /// <summary>
    /// Re-checks the single-brep selection even though CanExecute already did, returning silently
    /// if the selection changed between the enable check and the click.
    /// </summary>
    public static void BrepShell(object sender, ExecutedRoutedEventArgs e) {
      var obj = Global.OpenContext.ObjectExec.GetSingleSelectedBrepObject();
      if (obj == null) {
        return;
      }
      var shellCmd = new BrepShellCmdMode(obj);
      Global.CommandModeController.PushCommandMode(shellCmd);
      Global.RepaintAllViews();
    }

    static RibbonCommand subdToBrepCommand;
    public static RibbonCommand SubDToBrepCommand {
      get {
        if (subdToBrepCommand == null) {
          subdToBrepCommand = new RibbonCommand(
              "SubDToCADCommand",
              typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
              CommandLabels.SubDToBrep,
              "pack://application:,,,/Cyborg3D;component/Resources/S_SubDToBrep_32.png",
              "pack://application:,,,/Cyborg3D;component/Resources/S_SubDToBrep_24.png",
              CommandStrings.UISubDMod_Tip_SubDToBrep);
        }
        return subdToBrepCommand;
      }
    }

    #endregion

    #region  New
    static RibbonCommand edgeAnalyzeCommand;
    public static RibbonCommand EdgeAnalyzeCommand {
      get {
        if (edgeAnalyzeCommand == null) {
          edgeAnalyzeCommand = new RibbonCommand(
            "EdgeAnalyzeCommand",
            typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
            CommandLabels.EdgeAnalyze,
            "pack://application:,,,/Cyborg3D;component/Resources/S_EdgeEvaluate_32.png",
            "pack://application:,,,/Cyborg3D;component/Resources/S_EdgeEvaluate_24.png",
            CommandStrings.UISubDMod_Tip_EdgeAnalyze);
        }
        return edgeAnalyzeCommand;
      }
    }

    /// <summary>
    /// Pushes the edge analysis mode onto the edited brep's own command-mode manager rather than
    /// the global controller, so it acts inside the current brep edit session.
    /// </summary>
    public static void EdgeAnalyze(object sender, ExecutedRoutedEventArgs e) {
      var obj = Global.CurrentEditingObject as VPGABrepObject;
      if (obj == null) {
        return;
      }
      obj.CommandModeManager.PushCommandMode<EdgeAnalyzeCmdMode>();
      Global.RepaintAllViews();
    }

    static RibbonCommand showOpenEdgesCommand;
    public static RibbonCommand ShowOpenEdgesCommand {
      get {
        if (showOpenEdgesCommand == null) {
          showOpenEdgesCommand = new RibbonCommand(
            "EdgeAnalyzeCommand",
            typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
            CommandLabels.ShowOpenEdges,
            "pack://application:,,,/Cyborg3D;component/Resources/S_EdgeEvaluate_32.png",
            "pack://application:,,,/Cyborg3D;component/Resources/S_EdgeEvaluate_24.png",
            CommandStrings.UISubDMod_Tip_ShowOpenEdges);
        }
        return showOpenEdgesCommand;
      }
    }

    static RibbonCommand mergeFacesCommand;
    public static RibbonCommand MergeFacesCommand {
      get {
        if (mergeFacesCommand == null) {
          mergeFacesCommand = new RibbonCommand(
            "MergeFacesCommand",
            typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
            CommandLabels.MergeFaces,
            "pack://application:,,,/Cyborg3D;component/Resources/S_EdgeEvaluate_32.png",
            "pack://application:,,,/Cyborg3D;component/Resources/S_EdgeEvaluate_24.png",
            CommandStrings.UIBrep_Tip_MergeFaces);
        }
        return mergeFacesCommand;
      }
    }

    /// <summary>
    /// Changes the brep's topology in place and then invalidates the cached data that depends on
    /// it: edge curve estimates, edge data and both the brep and face tessellations. Without this
    /// invalidation, views would keep drawing the old faces and edges after the merge.
    /// </summary>
    public static void MergeFaces(object sender, ExecutedRoutedEventArgs e) {
      var obj = Global.CurrentEditingObject as VPGABrepObject;
      if (obj == null) {
        return;
      }
      obj.Brep.MergeFacesWhenPossible();
      // The validation flags are combined with bitwise OR so that a single Invalidate call marks
      // every affected cache.
      obj.Invalidate(ValidationTypes.G_EDGE_CURVE_ESTIMATE | ValidationTypes.G_EDGE_ALL |
        ValidationTypes.B_TESSELLATION | ValidationTypes.G_FACE_TESSELLATION);

      // The repaint comes after the invalidation, so the redraw rebuilds from the merged topology.
      Global.RepaintAllViews();
    }

    /// <summary>
    /// Like EdgeAnalyze, this pushes its mode onto the edited brep's own manager and does nothing
    /// when no brep is being edited.
    /// </summary>
    public static void ShowOpenEdges(object sender, ExecutedRoutedEventArgs e) {
      var obj = Global.CurrentEditingObject as VPGABrepObject;
      if (obj == null) {
        return;
      }
      obj.CommandModeManager.PushCommandMode<ShowOpenEdgesCmdMode>();
      Global.RepaintAllViews();
    }

    /// <summary>
    /// Hands every selected SubD object to the conversion mode; CanExecuteAllSubDSelectedCommand
    /// ensures the selection has only SubDs.
    /// </summary>
    public static void SubDToBrep(object sender, ExecutedRoutedEventArgs e) {
      var subDToBrepCmd = new SubDToBrepCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedSubDObjects());
      Global.CommandModeController.PushCommandMode(subDToBrepCmd);
      Global.RepaintAllViews();
    }

    /// <summary>
    /// Pops modes until exactly one remains, so the bottom mode on the stack survives and the
    /// boolean mode runs directly on top of it.
    /// </summary>
    public static void BrepBoolean(object sender, ExecutedRoutedEventArgs e) {
      while (Global.CommandModeController.CommandStackCount > 1) {
        Global.CommandModeController.PopCommandMode();
      }

      // The reference object is chosen by precedence: a single selected brep first, then a single
      // SubD, then a single mesh.
      AbstractGeomObject refObject = Global.OpenContext.ObjectExec.GetSingleSelectedBrepObject();
      if (refObject == null) {
        refObject = Global.OpenContext.ObjectExec.GetSingleSelectedSubDObject();
        if (refObject == null) {
          refObject = Global.OpenContext.ObjectExec.GetSingleSelectedMeshObject();
          if (refObject == null) {
            return;
          }
        }
      }
      BooleanCmdMode cmd = new BooleanCmdMode(refObject);
      Global.CommandModeController.PushCommandMode(cmd);
      Global.RepaintAllViews();
    }

    /// <summary>
    /// Pops modes until one is left, but the pre-decrement caps the loop: count goes 10→9 … 1→0,
    /// allowing at most nine pops before it stops.
    /// </summary>
    public static void BrepCutter(object sender, ExecutedRoutedEventArgs e) {
      int count = 10;
      while (Global.CommandModeController.CommandStackCount > 1 && --count > 0) {
        Global.CommandModeController.PopCommandMode();
      }

      // Collects the selected breps without unwrapping references, unlike the conversion commands,
      // and passes them to the cutter mode.
      var objects = Global.OpenContext.ObjectExec.GetAllSelectedBrepObjects();
      CutterCmdMode cmd = new CutterCmdMode(objects);
      Global.CommandModeController.PushCommandMode(cmd);
      Global.RepaintAllViews();
    }

    /// <summary>
    /// Uses the same capped unwinding of the stack as BrepCutter, then gives the whole raw
    /// selection to the mode without filtering by type.
    /// </summary>
    public static void TrimAndSew(object sender, ExecutedRoutedEventArgs e) {
      int count = 10;
      while (Global.CommandModeController.CommandStackCount > 1 && --count > 0) {
        Global.CommandModeController.PopCommandMode();
      }

      TrimAndSewCmdMode cmd = new TrimAndSewCmdMode(Global.OpenContext.ObjectExec.GetSelectedGraphicObjects());
      Global.CommandModeController.PushCommandMode(cmd);
      Global.RepaintAllViews();
    }
    #endregion

    #region Save
    static RibbonCommand brepSaveCommand;
    public static RibbonCommand BrepSaveCommand {
      get {
        if (brepSaveCommand == null) {
          brepSaveCommand = new RibbonCommand(
            "BrepSaveCommand",
            typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
            CommandLabels.SaveFile,
            "pack://application:,,,/Cyborg3D;component/Resources/Save32.png",
            "pack://application:,,,/Cyborg3D;component/Resources/Save32.png",
            CommandStrings.UI_Lbl_SaveSubDMesh);
        }
        return brepSaveCommand;
      }
    }

    /// <summary>
    /// Writes the single selected brep to a file the user chooses. If the dialog is cancelled, the
    /// method returns before anything is written.
    /// </summary>
    public static void BrepSave(object sender, ExecutedRoutedEventArgs e) {
      var brepObj = Global.OpenContext.ObjectExec.GetSingleSelectedBrepObject();
      if (brepObj == null) {
        return;
      }

      string filename = "";
      Microsoft.Win32.SaveFileDialog dlg = null;
      dlg = new Microsoft.Win32.SaveFileDialog();
      try {
        // AddExtension appends the default extension when the user types none, and OverwritePrompt
        // asks before an existing file is replaced.
        dlg.AddExtension = true;
        dlg.ValidateNames = true;
        dlg.OverwritePrompt = true;
        dlg.DefaultExt = "*.IwBrep";
        dlg.Filter = "IW Brep File |*.IwBrep";
        // ShowDialog returns a nullable bool, so comparing it with true treats both false (cancel)
        // and null as not confirmed.
        bool? result = dlg.ShowDialog();

        if (result == true) {
          filename = dlg.FileName;
        }
        else {
          return;
        }
      }
      catch (Exception ex) {
        Console.WriteLine(ex.Message);
      }
      // Saves through the brep's own writer, using the BREP file type.
      brepObj.BrepExec.Brep.WriteToFile(filename, IwFileType.BREP);
    }
    #endregion

    #region Fillet
    static RibbonCommand brepFilletCommand;
    public static RibbonCommand BrepFilletCommand {
      get {
        if (brepFilletCommand == null) {
          brepFilletCommand = new RibbonCommand(
            "BrepFilletCommand",
            typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
            CommandLabels.BrepFillet,
            "pack://application:,,,/Cyborg3D;component/Resources/S_Fillet_24.png",
            "pack://application:,,,/Cyborg3D;component/Resources/S_Fillet_24.png",
            CommandStrings.UIBrepMod_Tip_BrepFillet);
        }
        return brepFilletCommand;
      }
    }

    /// <summary>
    /// Like BrepShell, re-reads the single selected brep and exits quietly if it is gone, then
    /// starts the fillet mode on it and repaints.
    /// </summary>
    public static void BrepFillet(object sender, ExecutedRoutedEventArgs e) {
      var brepObj = Global.OpenContext.ObjectExec.GetSingleSelectedBrepObject();
      if (brepObj == null) {
        return;
      }
      FilletCmdMode filletCmd = new FilletCmdMode(brepObj);
      Global.CommandModeController.PushCommandMode(filletCmd);
      Global.RepaintAllViews();
    }
    #endregion
  }
}
