/*
 * Provides the static ribbon command handlers and RibbonCommand definitions for editing a SubD
 * object: adding reference or constraint geometry, choosing a construction plane, flattening and
 * aligning geometry, and creating, editing, removing and displaying symmetry. Most handlers return
 * at once when SubdObject is null. After that check they do one of two things. Some build a
 * topology command over SubdExecutive, call Send, then invalidate the SubD's surface attributes
 * and geometry and repaint all views. Others push a command mode and return, leaving the work to
 * that mode. Dialog-style input comes from GlobalFramework.UICallback through ref or out
 * arguments, and every command property creates its RibbonCommand lazily in a static field.
 */
using System.Windows.Input;
using Teltazo.enums;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Tolerance;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Teltazo.CoreSubD;
using Teltazo.CoreSubD.SubDCommandModes;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.WPFSubD;

public partial class UISubDModelingCommands
{
    #region SubD import reference command

    /// <summary>
    /// Attaches reference geometry to the current SubD by one of two paths, chosen by the
    /// IwgfxInterface check. On the first path it fills the constraint brep through the UI callback
    /// and refreshes its display wrapper. On the second it stores the SubD and starts an
    /// interactive face pick.
    /// </summary>
    public static void SubDImportReference(object sender, ExecutedRoutedEventArgs e)
    {
        // On this path surfaces are requested from the UI callback and the display wrapper is set
        // up synchronously, all inside this handler.
        if (IwgfxInterface.GetUsingSolidworks())
        {
            if (SubdObject == null)
            {
                return;
            }
            var subdObj = SubdObject;
            // The constraint brep is created only when the executive has none; later calls skip
            // this block and reuse the existing brep and its tolerance.
            if (subdObj.SubDExec.ConstraintBrep == null)
            {
                subdObj.SubDExec.SetConstraintBrep(new IwBrep());
                IwExtent3d extent = new();
                subdObj.SubDExec.ControlMesh.CalculateBoundingBox(ref extent);
                // The tolerance scales with the model: one hundred-thousandth of the control mesh
                // bounding-box diagonal. For a mesh spanning 100 by 100 by 0 the diagonal is about
                // 141.4, so the tolerance is about 0.0014. A mesh ten times larger gets a
                // tolerance ten times larger.
                var tolerance = extent.DiagonalVector.Length() * 1e-05;
                subdObj.SubDExec.ConstraintBrep.SetTolerance(tolerance);
            }
            var referenceGeometry = subdObj.SubDExec.ConstraintBrep;

            var flatSurfaces = false;
            // A second, empty brep is passed to the callback as its target, and it is given the
            // constraint brep's tolerance before the callback runs.
            var origFlatSurfaceBrep = new IwBrep();
            origFlatSurfaceBrep.SetTolerance(referenceGeometry.Tolerance);

            // These start at their defaults and are passed by reference so the callback can fill
            // them together with the flatSurfaces flag.
            IwTArray<object> surfaces = default;
            IwTArray<IwAxis2Placement> planes = default;
            IwTArray<string> names = default;

            GlobalFramework.UICallback.GetSurfacesForConstraint(
                origFlatSurfaceBrep,
                ref flatSurfaces,
                ref surfaces,
                ref planes,
                ref names);

            // The display wrapper for the constraint brep is built only once per SubD. On later
            // imports the existing wrapper is invalidated instead of being replaced.
            if (subdObj.ConstraintGeometry == null)
            {
                var consGeom = new VPGABrepObject(Global.OpenContext.GraphicObjContainer, subdObj.SubDExec.ConstraintBrep)
                    {
                        ObjectColor = Global.PlatformSettings.BrepDefaultColor,
                        HideFaces = false,
                        HideEdges = false,
                        HideVertices = false,
                        SurfaceInfoDisplay = SurfaceInfoDisplayType.surfDisplayAll
                    };
                // This assignment runs after the initializer set HideFaces to false, so the
                // wrapper ends with faces hidden while edges and vertices stay visible.
                consGeom.HideFaces = true;
                subdObj.ConstraintGeometry = consGeom;
                // The wrapper is removed from the object graph right after it is created, and the
                // SubD keeps it through ConstraintGeometry.
                consGeom.RemoveFromGraph();
            }
            else
            {
                // Gotta Invalidate existing refernce geometry
                // to prevent it from being added to the view twice
                var brepObj = subdObj.ConstraintGeometry;
                // Surface attributes and geometry are invalidated in one call. The observers are
                // invalidated in a separate call after it.
                brepObj.Invalidate(
                      ValidationTypes.SURFACE_ATTRS |
                      ValidationTypes.GEOMETRY);
                brepObj.Invalidate(ValidationTypes.OBSERVERS);
            }

            // Both branches above reach this repaint, so a new wrapper or a refreshed one shows in
            // every view.
            Global.RepaintAllViews();
        }
        else
        {
            if (SubdObject == null)
            {
                return;
            }

            // The current SubD is stored in the shared m_savedSubD field before the mode is
            // pushed. The handler then returns, and face picking continues inside
            // TransientFaceSelectionCommandMode, which is given GeomInsertAfterDonePicking and
            // CanPickBrepObject as its two callbacks.
            m_savedSubD = SubdObject;
            Global.CommandModeController.PushCommandMode(new TransientFaceSelectionCommandMode(GeomInsertAfterDonePicking,
                                                                                               CanPickBrepObject));
        }
    }

    // command definition
    private static RibbonCommand subDImportReferenceCommand;
    /// <summary>
    /// The first read creates the command and stores it in the static field, and later reads return
    /// that same instance. Every command property in this file uses the same lazy pattern, so a
    /// command's label, images and tip are fixed when it is first read.
    /// </summary>
    public static RibbonCommand SubDImportReferenceCommand
    {
        get
        {
            // command declaration
            if (subDImportReferenceCommand == null)
            {
                subDImportReferenceCommand = new RibbonCommand("SubDImportReference",
                                                         typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                         CommandLabels.AddSurfaceConstraint,
                                                         "pack://application:,,,/Cyborg3D;component/Resources/select_constraint_objects_24.png",
                                                         "pack://application:,,,/Cyborg3D;component/Resources/select_constraint_objects_24.png",
                                                         CommandStrings.Tip_AddSurfaceToReferenceSurfaces);
            }
            return subDImportReferenceCommand;
        }
    }
    #endregion

    #region SubD add plane as constraint command
    public static void SubDAddPlaneAsConstraint(object sender, ExecutedRoutedEventArgs e)
    {

    }

    private static RibbonCommand subDAddPlaneAsConstraintCommand;
    public static RibbonCommand SubDAddPlaneAsConstraintCommand
    {
        get
        {
            // command declaration
            if (subDAddPlaneAsConstraintCommand == null)
            {
                subDAddPlaneAsConstraintCommand = new RibbonCommand("SubDAddPlaneAsConstraint",
                                                         typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                         CommandLabels.AddPlaneConstraint,
                                                         "pack://application:,,,/Cyborg3D;component/Resources/select_constraint_objects_24.png",
                                                         "pack://application:,,,/Cyborg3D;component/Resources/select_constraint_objects_24.png",
                                                         "Add plane as constraint");
            }
            return subDAddPlaneAsConstraintCommand;
        }
    }
    #endregion

    #region SubD add curve as constraint command
    /// <summary>
    /// Requests constraint curves and a placement from the UI callback. If the callback leaves rslt
    /// false, the handler returns before touching the SubD. Otherwise it invalidates the SubD's
    /// surface attributes and geometry and repaints all views.
    /// </summary>
    public static void SubDAddCurveAsConstraint(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }

        // rslt starts false, so a callback that never sets it sends the handler down the
        // early-return path.
        var rslt = false;
        IwTArray<IwCurve> curves = default;
        IwAxis2Placement place = default;

        GlobalFramework.UICallback.GetCurvesForConstraint(ref rslt, ref curves, ref place);
        if (!rslt)
        {
            return;
        }
        // SubdObject is read only after the callback has returned, so the object that gets
        // invalidated is whichever SubD is current at that moment.
        var subdObj = SubdObject;

        subdObj.Invalidate(ValidationTypes.SURFACE_ATTRS |
                              ValidationTypes.GEOMETRY);

        Global.RepaintAllViews();
    }
    private static RibbonCommand subDAddCurveAsConstraintCommand;
    public static RibbonCommand SubDAddCurveAsConstraintCommand
    {
        get
        {
            // command declaration
            if (subDAddCurveAsConstraintCommand == null)
            {
                subDAddCurveAsConstraintCommand = new RibbonCommand("SubDAddCurveAsConstraint",
                                                         typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                         CommandLabels.AddCurveConstraint,
                                                         "pack://application:,,,/Cyborg3D;component/Resources/Flatten_24.png",
                                                         "pack://application:,,,/Cyborg3D;component/Resources/Flatten_24.png",
                                                         "Add curve as constraint");
            }
            return subDAddCurveAsConstraintCommand;
        }
    }
    #endregion

    #region SubD update surface constrain
    /// <summary>
    /// Hands the current SubD to the UI callback, which reports back through updated. This handler
    /// invalidates and repaints only when updated comes back false. When it comes back true,
    /// nothing more is done here.
    /// </summary>
    public static void SubDUpdateSurfaceConstraint(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        var subdObj = SubdObject;
        var updated = false;
        // updated is an out argument, so the callback must assign it, and its initial false value
        // is always overwritten.
        GlobalFramework.UICallback.UpdateSurfaceConstraints(subdObj, out updated);
        if (!updated)
        {
            subdObj.Invalidate(ValidationTypes.SURFACE_ATTRS |
                               ValidationTypes.GEOMETRY);
            Global.RepaintAllViews();
        }

    }

    private static RibbonCommand subDUpdateSurfaceConstraintCommand;

    public static RibbonCommand SubDUpdateSurfaceConstraintCommand
    {
        get
        {
            // command declaration
            if (subDUpdateSurfaceConstraintCommand == null)
            {
                // The command's name string differs from this property's name, so anything that
                // looks the command up by name must use the string given here.
                subDUpdateSurfaceConstraintCommand = new RibbonCommand("SubDAddSurfaceAsConstraint",
                                                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                         CommandLabels.UpdateSurfaceConstraint,
                                                        "pack://application:,,,/Cyborg3D;component/Resources/Flatten_24.png",
                                                        "pack://application:,,,/Cyborg3D;component/Resources/Flatten_24.png",
                                                        "Add surface as constraint");
            }
            return subDUpdateSurfaceConstraintCommand;
        }
    }
    #endregion

    #region SubDCreateConstraintGeometryFromSketch 


    /// <summary>
    /// Follows the same sequence as SubDAddCurveAsConstraint. It calls the same callback, returns
    /// early when rslt stays false, and otherwise invalidates the SubD and repaints.
    /// </summary>
    public static void SubDCreateConstraintGeometryFromSketch(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }

        var rslt = false;
        IwTArray<IwCurve> curves = default;
        IwAxis2Placement place = default;

        GlobalFramework.UICallback.GetCurvesForConstraint(ref rslt, ref curves, ref place);

        if (!rslt)
        {
            return;
        }
        var subdObj = SubdObject;

        subdObj.Invalidate(ValidationTypes.SURFACE_ATTRS |
                              ValidationTypes.GEOMETRY);

        Global.RepaintAllViews();
    }

    // command definition
    private static RibbonCommand subDCreateConstraintGeometryFromSketchCommand;
    public static RibbonCommand SubDCreateConstraintGeometryFromSketchCommand
    {
        get
        {
            // command declaration
            if (subDCreateConstraintGeometryFromSketchCommand == null)
            {
                subDCreateConstraintGeometryFromSketchCommand = new RibbonCommand("SubDCreateConstraintGeometryFromSketchCommand",
                                                         typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                         CommandLabels.CreateConstraintGeometryFromSketch,
                                                         "pack://application:,,,/Cyborg3D;component/Resources/Flatten_24.png",
                                                         "pack://application:,,,/Cyborg3D;component/Resources/Flatten_24.png",
                                                         CommandStrings.UISubDMod_Tip_SnapGeomToPlane);
            }
            return subDCreateConstraintGeometryFromSketchCommand;
        }
    }
    #endregion

    #region SubD snap geometry command

    /// <summary>
    /// Asks the UI for a construction plane and stores it on the SubD's executive. It then sends
    /// the snap-to-plane command, re-places the selection gizmo, invalidates the SubD and repaints.
    /// If no valid plane comes back, the handler returns and nothing is changed or redrawn.
    /// </summary>
    public static void SubDSnapGeometryToPlane(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }

        bool plnValid = false;
        IwAxis2Placement plnPlacement = default;
        // plnValid starts false and the third argument is null. The command goes on only if the
        // callback sets plnValid to true.
        GlobalFramework.UICallback.GetConstructionPlane(ref plnValid, ref plnPlacement, null);

        if (plnValid == false)
            return;

        // The plane is assigned before the snap command is created and sent. It also remains the
        // SubD's construction plane after this handler ends.
        SubdObject.AbsExecutive.ConstructionPlane = plnPlacement;

        new TopoSnapGeometryToPlaneCmd(SubdExecutive).Send();

        // The gizmo is re-placed after the geometry has moved so that it follows the snapped
        // selection. The null-conditional call skips this step when no selection command mode is
        // returned.
        var selection = Global.GetSelectionCmdMode();
        selection?.SnapGizmoPlacementToSelection(bUseExistingGizmo: false, bOverrideUseGizmoRotation: false);

        // Invalidation follows the snap and the gizmo update, so the repaint below draws the moved
        // geometry.
        SubdObject.Invalidate(ValidationTypes.SURFACE_ATTRS |
                              ValidationTypes.GEOMETRY);

        Global.RepaintAllViews();
    }

    // command definition
    private static RibbonCommand subDSnapGeometryToPlaneCommand;
    public static RibbonCommand SubDSnapGeometryToPlaneCommand
    {
        get
        {
            // command declaration
            if (subDSnapGeometryToPlaneCommand == null)
            {
                subDSnapGeometryToPlaneCommand = new RibbonCommand("SubDSnapGeometryToPlaneCommand",
                                                         typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                         CommandLabels.SnapGeomToPlane,
                                                         "pack://application:,,,/Cyborg3D;component/Resources/Flatten_24.png",
                                                         "pack://application:,,,/Cyborg3D;component/Resources/Flatten_24.png",
                                                         CommandStrings.UISubDMod_Tip_SnapGeomToPlane);
            }
            return subDSnapGeometryToPlaneCommand;
        }
    }
    #endregion

    #region SubD set construction plane command

    /// <summary>
    /// Replaces the construction plane only when the callback confirms a valid plane. Unlike
    /// SubDSnapGeometryToPlane, it repaints in both cases and does not change the geometry.
    /// </summary>
    public static void SubDSetConstructionPlane(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }

        bool plnValid = false;
        IwAxis2Placement plnPlacement = default;
        GlobalFramework.UICallback.GetConstructionPlane(ref plnValid, ref plnPlacement, null);
        if (plnValid == true)
            SubdObject.AbsExecutive.ConstructionPlane = plnPlacement;

        Global.RepaintAllViews();
    }

    // command definition
    private static RibbonCommand subDSetConstructionPlaneCommand;

    public static RibbonCommand SubDSetConstructionPlaneCommand
    {
        get
        {
            // command declaration
            if (subDSetConstructionPlaneCommand == null)
            {
                subDSetConstructionPlaneCommand = new RibbonCommand("SubDSetConstructionPlaneCommand",
                                                         typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                         CommandLabels.SetConstructionPlane,
                                                         "pack://application:,,,/Cyborg3D;component/Resources/Flatten_24.png",
                                                         "pack://application:,,,/Cyborg3D;component/Resources/Flatten_24.png",
                                                         CommandStrings.UISubDMod_Tip_SetConstrPlane);
            }
            return subDSetConstructionPlaneCommand;
        }
    }
    #endregion
    #region SubD make planar command

    /// <summary>
    /// Sends TopoMakePlanarCmd over SubdExecutive, then invalidates surface attributes and geometry
    /// so the repaint shows the flattened result. The X, Y and Z planar handlers and the alignment
    /// handlers below use the same three steps with their own command types.
    /// </summary>
    public static void SubDMakePlanar(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }

        // The command is created and sent in one expression and no reference is kept, so the
        // handler does not read any result from it.
        new TopoMakePlanarCmd(SubdExecutive).Send();

        SubdObject.Invalidate(ValidationTypes.SURFACE_ATTRS |
                              ValidationTypes.GEOMETRY);

        Global.RepaintAllViews();
    }

    // command definition
    private static RibbonCommand subDMakePlanarCommand;
    public static RibbonCommand SubDMakePlanarCommand
    {
        get
        {
            if (subDMakePlanarCommand == null)
            {
                // Unlike the constraint commands, which use one image for both arguments, this
                // command passes two differently sized images.
                subDMakePlanarCommand = new RibbonCommand("SubDMakePlanarCommand",
                                                         typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                         CommandLabels.Flatten,
                                                         "pack://application:,,,/Cyborg3D;component/Resources/S_Flatten_32.png",
                                                         "pack://application:,,,/Cyborg3D;component/Resources/S_Flatten_24.png",
                                                         CommandStrings.UISubDMod_Tip_Flatten);
            }
            return subDMakePlanarCommand;
        }
    }
    #endregion
    #region SubD align group command
    // command definition
    private static RibbonCommand subDAlignGroupCommand;
    /// <summary>
    /// Built lazily like the others. Its name string contains a space, unlike the other command
    /// names in this file.
    /// </summary>
    public static RibbonCommand SubDAlignGroupCommand
    {
        get
        {
            if (subDAlignGroupCommand == null)
            {
                subDAlignGroupCommand = new RibbonCommand("Align Group",
                                                         typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                         CommandLabels.AlignGroup,
                                                         "pack://application:,,,/Cyborg3D;component/Resources/align_equal_24.png",
                                                         "pack://application:,,,/Cyborg3D;component/Resources/align_equal_24.png",
                                                         CommandStrings.UISubDMod_Tip_AlignCoplanar);
            }
            return subDAlignGroupCommand;
        }
    }
    #endregion

    #region Remove symmetry command
    /// <summary>
    /// Sends the remove-symmetry command and then resets the executive's symmetry type to none. It
    /// does not check SubdObject for null first, so SubdObject and SubdExecutive must both be set
    /// when this handler runs.
    /// </summary>
    public static void RemoveSymmetry(object sender, ExecutedRoutedEventArgs e)
    {
        // send symmetry command
        new RemoveSymmetryCmd(SubdExecutive).Send();

        // make sure the symmetry attribute is changed on the SubD object
        SubdObject.SubDExec.SymmetryType = IwSymmetryType.SUBD_SYMMETRY_NONE;

        // invalidate graph object, setting symmetry changes many things
        SubdObject.Invalidate(ValidationTypes.SURFACE_ATTRS |
                              ValidationTypes.GEOMETRY);

        // The repaint comes after the invalidation, so the views redraw from the regenerated SubD
        // data.
        Global.RepaintAllViews();
    }
    #endregion

    #region Unify symmetry
    /// <summary>
    /// Unifies the SubD's symmetry while reference-geometry constraint is switched off for the
    /// duration of the command. Like RemoveSymmetry, it has no null check, so SubdExecutive and
    /// SubdObject must be set.
    /// </summary>
    public static void UnifySymmetry(object sender, ExecutedRoutedEventArgs e)
    {
        // The current constraint flag is saved before it is cleared, so it can be restored
        // afterwards.
        var constrain = SubdExecutive.IsConstrainedToReferenceGeometry;
        // Unify symmetry command may fail when applied to 
        // surfaces that are deformed by a constraint brep
        SubdExecutive.IsConstrainedToReferenceGeometry = false;
        new UnifySymmetryCmd(SubdExecutive).Send();
        // The saved value is written back right after Send. If constraint was true it returns to
        // true, and if it was already false it stays false.
        SubdExecutive.IsConstrainedToReferenceGeometry = constrain;

        // invalidate graph object, setting symmetry changes many things
        SubdObject.Invalidate(ValidationTypes.SURFACE_ATTRS |
                              ValidationTypes.GEOMETRY);

        Global.RepaintAllViews();


    }

    #endregion

    #region Toggle symmetry display
    /// <summary>
    /// Flips the setting that shows both sides of the symmetry, so two calls in a row return it to
    /// its starting value. The SubD is invalidated first and the flag is flipped before the
    /// repaint.
    /// </summary>
    public static void ToggleSymmetryDisplay(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        var subd = SubdObject;

        subd.Invalidate(ValidationTypes.SURFACE_ATTRS |
                                         ValidationTypes.GEOMETRY);

        SubdExecutive.BothSidesOfSymmetryAreVisible = !SubdExecutive.BothSidesOfSymmetryAreVisible;
        Global.RepaintAllViews();
    }
    #endregion

    #region SubDMAke symmetrical command
    /// <summary>
    /// Pushes VPGASymmetryCmdMode onto the SubD's own command mode manager and returns. The
    /// symmetry is set up inside that mode, not in this handler.
    /// </summary>
    public static void SubDCreateSymmetry(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<VPGASymmetryCmdMode>();
    }
    #endregion

    #region SubD make rotational symmetrical command
    /// <summary>
    /// Works like SubDCreateSymmetry, but pushes VPGARotationalSymmetryCmdMode.
    /// </summary>
    public static void SubDCreateRotationalSymmetry(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<VPGARotationalSymmetryCmdMode>();
    }
    #endregion


    #region SubD edit symmetry plane command


    /// <summary>
    /// Pushes VPGAEditSymmetryPlaneCmdMode onto the SubD's command mode manager. The plane is
    /// edited interactively after this handler returns.
    /// </summary>
    public static void SubDEditSymmetryPlane(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<VPGAEditSymmetryPlaneCmdMode>();
    }
    #endregion
    #region SubD on to symmetry plane command
    /// <summary>
    /// Sends OnToSymmetryPlaneCmd, invalidates the SubD and repaints. Unlike most handlers here, it
    /// also asks the UI callback to repaint the main window after the views.
    /// </summary>
    public static void SubDOnToSymmetryPlane(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        new OnToSymmetryPlaneCmd(SubdExecutive).Send();

        SubdObject.Invalidate(ValidationTypes.SURFACE_ATTRS |
                              ValidationTypes.GEOMETRY);

        Global.RepaintAllViews();
        GlobalFramework.UICallback.RepaintMainWindow();
    }

    #endregion
    #region SubD off symmetry plane
    /// <summary>
    /// Mirrors SubDOnToSymmetryPlane with OffSymmetryPlaneCmd. It uses the same invalidation and
    /// both the view repaint and the main window repaint.
    /// </summary>
    public static void SubDOffSymmetryPlane(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        new OffSymmetryPlaneCmd(SubdExecutive).Send();

        SubdObject.Invalidate(ValidationTypes.SURFACE_ATTRS |
                              ValidationTypes.GEOMETRY);

        Global.RepaintAllViews();
        GlobalFramework.UICallback.RepaintMainWindow();
    }

    #endregion
    #region SubD set properties command



    // command definition
    private static RibbonCommand subDSetPropertiesCommand;
    /// <summary>
    /// This command is built with a label but with null and an empty string where the other
    /// commands pass images and a tip.
    /// </summary>
    public static RibbonCommand SubDSetPropertiesCommand
    {
        get
        {
            // command declaration
            if (subDSetPropertiesCommand == null)
            {
                subDSetPropertiesCommand = new RibbonCommand("SubDSetPropertiesCommand",
                                                         typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                         CommandLabels.SubDSetProps,
                                                         null,
                                                         "");
            }
            // The cached instance is returned through a local variable, which makes no difference
            // to what callers receive.
            RibbonCommand command = subDSetPropertiesCommand;
            return command;
        }
    }

    /// <summary>
    /// Pushes VPGASetAttributesCmdMode onto the SubD's command mode manager. Attribute editing then
    /// happens inside that mode.
    /// </summary>
    public static void SubDSetProperties(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<VPGASetAttributesCmdMode>();
    }
    #endregion

    #region Make X Planar Command

    private static RibbonCommand subDMakeXPlanarCommand;

    public static RibbonCommand SubDMakeXPlanarCommand
    {
        get
        {
            // command declaration
            if (subDMakeXPlanarCommand == null)
            {
                subDMakeXPlanarCommand = new RibbonCommand("SubDMakeXPlanarCommand",
                                                         typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                         CommandLabels.FlattenX,
                                                         "pack://application:,,,/Cyborg3D;component/Resources/S_FlattenX_32.png",
                                                         "pack://application:,,,/Cyborg3D;component/Resources/S_FlattenX_24.png",
                                                         CommandStrings.UISubDMod_Tip_FlattenX);
            }
            return subDMakeXPlanarCommand;
        }
    }

    /// <summary>
    /// Sends TopoMakeXPlanarCmd, then invalidates surface attributes and geometry and repaints. It
    /// follows the same pattern as SubDMakePlanar.
    /// </summary>
    public static void SubDMakeXPlanar(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }

        new TopoMakeXPlanarCmd(SubdExecutive).Send();

        SubdObject.Invalidate(ValidationTypes.SURFACE_ATTRS | ValidationTypes.GEOMETRY);

        Global.RepaintAllViews();
    }

    #endregion

    #region Make Y Planar Command

    private static RibbonCommand subDMakeYPlanarCommand;

    public static RibbonCommand SubDMakeYPlanarCommand
    {
        get
        {
            // command declaration
            if (subDMakeYPlanarCommand == null)
            {
                subDMakeYPlanarCommand = new RibbonCommand("SubDMakeYPlanarCommand",
                                                         typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                          CommandLabels.FlattenY,
                                                         "pack://application:,,,/Cyborg3D;component/Resources/S_FlattenY_32.png",
                                                         "pack://application:,,,/Cyborg3D;component/Resources/S_FlattenY_24.png",
                                                         CommandStrings.UISubDMod_Tip_FlattenY);
            }
            return subDMakeYPlanarCommand;
        }
    }

    /// <summary>
    /// Sends TopoMakeYPlanarCmd. The null check, invalidation and repaint are the same as in the X
    /// variant.
    /// </summary>
    public static void SubDMakeYPlanar(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }

        new TopoMakeYPlanarCmd(SubdExecutive).Send();

        SubdObject.Invalidate(ValidationTypes.SURFACE_ATTRS | ValidationTypes.GEOMETRY);

        Global.RepaintAllViews();
    }
    #endregion

    #region Make Z Planar Command

    // command definition
    private static RibbonCommand subDMakeZPlanarCommand;

    public static RibbonCommand SubDMakeZPlanarCommand
    {
        get
        {
            // command declaration
            if (subDMakeZPlanarCommand == null)
            {
                subDMakeZPlanarCommand = new RibbonCommand("SubDMakeZPlanarCommand",
                                                         typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                         CommandLabels.FlattenZ,
                                                         "pack://application:,,,/Cyborg3D;component/Resources/S_FlattenZ_32.png",
                                                         "pack://application:,,,/Cyborg3D;component/Resources/S_FlattenZ_24.png",
                                                         CommandStrings.UISubDMod_Tip_FlattenZ);
            }
            return subDMakeZPlanarCommand;
        }
    }

    /// <summary>
    /// Sends TopoMakeZPlanarCmd and follows the same sequence as the X and Y variants.
    /// </summary>
    public static void SubDMakeZPlanar(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }

        new TopoMakeZPlanarCmd(SubdExecutive).Send();

        SubdObject.Invalidate(ValidationTypes.SURFACE_ATTRS | ValidationTypes.GEOMETRY);

        Global.RepaintAllViews();
    }

    #endregion

    #region Make Linear Align

    // command definition
    private static RibbonCommand subDMakeLinearAlignCommand;

    public static RibbonCommand SubDMakeLinearAlignCommand
    {
        get
        {
            // command declaration
            if (subDMakeLinearAlignCommand == null)
            {
                subDMakeLinearAlignCommand = new RibbonCommand("SubDMakeLinearAlignCommand",
                                                         typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                         CommandLabels.AlignLinear,
                                                         "pack://application:,,,/Cyborg3D;component/Resources/S_AlignLinear_32.png",
                                                         "pack://application:,,,/Cyborg3D;component/Resources/S_AlignLinear_24.png",
                                                         CommandStrings.UISubDMod_Tip_AlignLinear);
            }
            return subDMakeLinearAlignCommand;
        }
    }

    /// <summary>
    /// Sends TopoMakeLinearAlignCmd over SubdExecutive, then invalidates surface attributes and
    /// geometry and repaints all views.
    /// </summary>
    public static void SubDMakeLinearAlign(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }

        new TopoMakeLinearAlignCmd(SubdExecutive).Send();

        SubdObject.Invalidate(ValidationTypes.SURFACE_ATTRS|ValidationTypes.GEOMETRY);

        Global.RepaintAllViews();
    }

    #endregion

    #region Make Parallel Align

    // command definition
    private static RibbonCommand subDMakeParallelAlignCommand;

    public static RibbonCommand SubDMakeParallelAlignCommand
    {
        get
        {
            // command declaration
            if (subDMakeParallelAlignCommand == null)
            {
                subDMakeParallelAlignCommand = new RibbonCommand("SubDMakeParallelAlignCommand",
                                                         typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                         CommandLabels.AlignParallel,
                                                         "pack://application:,,,/Cyborg3D;component/Resources/S_AlignParallel_32.png",
                                                         "pack://application:,,,/Cyborg3D;component/Resources/S_AlignParallel_24.png",
                                                         CommandStrings.UISubDMod_Tip_AlignParallel);
            }
            return subDMakeParallelAlignCommand;
        }
    }

    /// <summary>
    /// Sends TopoMakeParallelAlignCmd and follows the same invalidate-and-repaint sequence as the
    /// linear alignment handler.
    /// </summary>
    public static void SubDMakeParallelAlign(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }

        new TopoMakeParallelAlignCmd(SubdExecutive).Send();

        SubdObject.Invalidate(ValidationTypes.SURFACE_ATTRS |
                              ValidationTypes.GEOMETRY);

        Global.RepaintAllViews();
    }


    #endregion

    #region Make Perpendicular Align

    /// <summary>
    /// Sends TopoMakePerpendicularAlignCmd after the null check, then invalidates the SubD and
    /// repaints. This is the same sequence as the other alignment handlers.
    /// </summary>
    public static void SubDMakePerpendicularAlign(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }

        new TopoMakePerpendicularAlignCmd(SubdExecutive).Send();

        SubdObject.Invalidate(ValidationTypes.SURFACE_ATTRS |
                              ValidationTypes.GEOMETRY);

        Global.RepaintAllViews();
    }

    #endregion

}
