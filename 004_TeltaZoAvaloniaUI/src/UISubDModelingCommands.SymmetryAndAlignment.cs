/*
 * Connects the SubD modeling ribbon commands for reference geometry, constraints, flattening,
 * alignment and symmetry to handlers that act on the current SubD object. Each UiCommand property
 * builds its command on the first read and keeps it in a static backing field, so later reads
 * return that same instance. Every handler with a body first returns when SubdObject is null. It
 * then does one of three things: sends a command object built on SubdExecutive, pushes an
 * interactive command mode that does the work after the handler returns, or asks the UI callback
 * for input before acting. Handlers that change the SubD directly end by invalidating it and then
 * repainting all views, in that order.
 */
namespace Teltazo.AvaloniaUI;

public partial class UISubDModelingCommands
{
    #region SubD Stuff

    /// <summary>
    /// Ribbon command for picking a whole Brep as a reference. The getter constructs it only when
    /// the backing field is still null, so every later read gets the cached instance.
    /// </summary>
    public static UiCommand? SubDAddBrepAsReferenceCommand
    {
        get
        {
            // The null test alone decides whether to construct; once the field is set, this branch
            // is never taken again for the life of the process.
            if (subDAddBrepAsReferenceCommand is null)
            {
                // The arguments are a command name, the Ribbon type, a label, two avares image
                // URIs (Avalonia resource paths, here the same file twice) and a description
                // string.
                subDAddBrepAsReferenceCommand = new("SubDAddBrepAsReference",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Add Brep",
                    "avares://PowerSurfacingStudio/Resources/Sketch/Import_Reference_Body_32.png",
                    "avares://PowerSurfacingStudio/Resources/Sketch/Import_Reference_Body_32.png",
                    "Select an entire Brep object to be used as a refererence. [SubD command: requires one or more Brep objects in model.]");
            }
            // Returns the cached instance whether it was built just now or on an earlier read.
            return subDAddBrepAsReferenceCommand;
        }
    }

    /// <summary>
    /// Starts interactive face picking on Brep objects for use as reference surfaces. With no
    /// current SubD it returns without pushing any mode.
    /// </summary>
    public static void SubDAddSurfaceAsReference(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // Keeps the current SubD in the shared m_savedSubD field before picking begins. The
        // handler returns as soon as the mode is pushed, so the picking finishes later and cannot
        // use this method's locals.
        m_savedSubD = SubdObject;
        // Pushes a transient face-selection mode on the global CommandModeController, not on the
        // SubD's own CommandModeManager used by the symmetry handlers. GeomInsertAfterDonePicking
        // and CanPickBrepObject are handed to the mode as delegates.
        Teltazo.VPGATopLevelObjects.Global.CommandModeController.PushCommandMode(new Teltazo.VPGATopLevelObjects.TransientFaceSelectionCommandMode(GeomInsertAfterDonePicking, CanPickBrepObject));
    }

    /// <summary>
    /// Command for picking individual surfaces of a Brep as a reference; it is built once and then
    /// cached like the other command properties.
    /// </summary>
    public static UiCommand? SubDAddSurfaceAsReferenceCommand
    {
        get
        {
            if (subDAddSurfaceAsReferenceCommand is null)
            {
                // Both image slots point to the same sub-object import image; the description
                // names one or more surfaces rather than a whole Brep.
                subDAddSurfaceAsReferenceCommand = new("SubDAddSurfaceAsReference",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Add Surfaces",
                    "avares://PowerSurfacingStudio/Resources/Sketch/Import_Reference_SubObj_32.png",
                    "avares://PowerSurfacingStudio/Resources/Sketch/Import_Reference_SubObj_32.png",
                    "Select one or more surfaces of a Brep object to be used as a reference.  [SubD command: requires one or more Brep objects in model.]");
            }
            return subDAddSurfaceAsReferenceCommand;
        }
    }

    /// <summary>
    /// Runs exactly the same steps as SubDAddSurfaceAsReference: it saves the current SubD and
    /// pushes the same face-selection mode with the same two delegates. Both ribbon entries
    /// therefore lead into one picking flow.
    /// </summary>
    public static void SubDImportReference(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // Same shared field as in SubDAddSurfaceAsReference; whichever of the two handlers runs
        // last determines the SubD stored there.
        m_savedSubD = SubdObject;
        Teltazo.VPGATopLevelObjects.Global.CommandModeController.PushCommandMode(new Teltazo.VPGATopLevelObjects.TransientFaceSelectionCommandMode(GeomInsertAfterDonePicking, CanPickBrepObject));
    }

    /// <summary>
    /// Ribbon command for adding surface constraints. It is built on first read and cached
    /// afterwards.
    /// </summary>
    public static UiCommand? SubDImportReferenceCommand
    {
        get
        {
            if (subDImportReferenceCommand is null)
            {
                // The label differs from SubDAddSurfaceAsReferenceCommand, but the description
                // text is identical to that command's description.
                subDImportReferenceCommand = new("SubDImportReference",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Add Surface Constraint",
                    "avares://PowerSurfacingStudio/Resources/SubD/select_constraint_objects_24.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/select_constraint_objects_24.png",
                    "Select one or more surfaces of a Brep object to be used as a reference.  [SubD command: requires one or more Brep objects in model.]");
            }
            return subDImportReferenceCommand;
        }
    }

    public static void SubDAddPlaneAsConstraint(object sender, ExecutedRoutedEventArgs e)
    {
    }

    /// <summary>
    /// Ribbon command for a plane constraint. It uses the same constraint image as
    /// SubDImportReferenceCommand in both slots.
    /// </summary>
    public static UiCommand? SubDAddPlaneAsConstraintCommand
    {
        get
        {
            if (subDAddPlaneAsConstraintCommand is null)
            {
                // The description here is a short phrase without the bracketed SubD requirement
                // note that most other commands carry.
                subDAddPlaneAsConstraintCommand = new("SubDAddPlaneAsConstraint",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Add Plane Constraint",
                    "avares://PowerSurfacingStudio/Resources/SubD/select_constraint_objects_24.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/select_constraint_objects_24.png",
                    "Add plane as constraint");
            }
            return subDAddPlaneAsConstraintCommand;
        }
    }

    /// <summary>
    /// Asks the UI for constraint curves and a placement. On success it marks the SubD invalid and
    /// repaints; on a false result it leaves the model and views untouched.
    /// </summary>
    public static void SubDAddCurveAsConstraint(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // C# requires the called method to assign every out argument, so these three starting
        // values are always overwritten by the call below.
        bool result = false;
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Curve.IwCurve> curves = default;
        Teltazo.SolidsSharp.Core.IwAxis2Placement resultingPlacement = default;
        // The callback returns success in result, plus a curve array and an axis placement, all
        // through out parameters.
        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.GetCurvesForConstraint(out result, out curves, out resultingPlacement);
        // A false result stops here, before any invalidation or repaint, so nothing visible
        // changes.
        if (!result)
        {
            return;
        }
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        // ORing Geometry with itself adds nothing, so the mask passed is Geometry | Shader. This
        // marks both kinds of state on the SubD invalid.
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        // Runs after Invalidate, so the repaint happens with the object already marked invalid.
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Ribbon command for curve constraints. It shares the Flatten_24 image with several later
    /// commands.
    /// </summary>
    public static UiCommand? SubDAddCurveAsConstraintCommand
    {
        get
        {
            if (subDAddCurveAsConstraintCommand is null)
            {
                subDAddCurveAsConstraintCommand = new("SubDAddCurveAsConstraint",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Add Curve Constraint",
                    "avares://PowerSurfacingStudio/Resources/SubD/Flatten_24.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/Flatten_24.png",
                    "Add curve as constraint");
            }
            return subDAddCurveAsConstraintCommand;
        }
    }

    /// <summary>
    /// Hands the current SubD to the UI callback to update its surface constraints; the callback
    /// reports its outcome through update.
    /// </summary>
    public static void SubDUpdateSurfaceConstraint(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // Local alias so the same SubD reference is passed to the callback and later invalidated.
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        bool update;
        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.UpdateSurfaceConstraints(subdob, out update);
        // The invalidation and repaint run only when update comes back false. When it is true,
        // this handler does nothing further.
        if (!update)
        {
            subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }
    }

    /// <summary>
    /// Ribbon command labelled Update Constraint. It is built on first read and cached afterwards.
    /// </summary>
    public static UiCommand? SubDUpdateSurfaceConstraintCommand
    {
        get
        {
            if (subDUpdateSurfaceConstraintCommand is null)
            {
                // Uses the Flatten_24 image in both slots, like the curve-constraint command.
                subDUpdateSurfaceConstraintCommand = new("SubDAddSurfaceAsConstraint",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Update Constraint",
                    "avares://PowerSurfacingStudio/Resources/SubD/Flatten_24.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/Flatten_24.png",
                    "Add surface as constraint");
            }
            return subDUpdateSurfaceConstraintCommand;
        }
    }

    /// <summary>
    /// Same flow as SubDAddCurveAsConstraint. It gets curves and a placement from the UI callback,
    /// stops when result is false, and otherwise marks the SubD invalid and repaints all views.
    /// </summary>
    public static void SubDCreateConstraintGeometryFromSketch(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        bool result = false;
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Curve.IwCurve> curves = default;
        Teltazo.SolidsSharp.Core.IwAxis2Placement resultingPlacement = default;
        // The success flag is the only output tested below; the handler's next step depends on it
        // alone.
        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.GetCurvesForConstraint(out result, out curves, out resultingPlacement);
        if (!result)
        {
            return;
        }
        // Reached only after the callback reported success.
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Ribbon command for creating constraint geometry from a sketch. It is built once and cached.
    /// </summary>
    public static UiCommand? SubDCreateConstraintGeometryFromSketchCommand
    {
        get
        {
            if (subDCreateConstraintGeometryFromSketchCommand is null)
            {
                // The description string is word for word the one used by
                // SubDSnapGeometryToPlaneCommand.
                subDCreateConstraintGeometryFromSketchCommand = new("SubDCreateConstraintGeometryFromSketchCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Create Constraint From Sketch",
                    "avares://PowerSurfacingStudio/Resources/SubD/Flatten_24.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/Flatten_24.png",
                    "Snap currently selected geometry to a plane. [SubD command: ]");
            }
            return subDCreateConstraintGeometryFromSketchCommand;
        }
    }

    /// <summary>
    /// Snaps the current selection to a construction plane chosen through the UI. The sender is
    /// declared nullable here, unlike most handlers in this class.
    /// </summary>
    public static void SubDSnapGeometryToPlane(object? sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        bool result = false;
        Teltazo.SolidsSharp.Core.IwAxis2Placement plane = default;
        // Asks the UI for a construction plane, passing null as the third argument. A false result
        // means no plane came back.
        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.GetConstructionPlane(out result, out plane, null);
        // Without a plane there is nothing to snap to, so the handler ends before sending any
        // command.
        if (!result)
        {
            return;
        }
        // The snap command takes both the SubD executive and the chosen plane; Send applies it.
        Teltazo.SubCommands.TopoSnapGeometryToPlaneCmd cmd = new Teltazo.SubCommands.TopoSnapGeometryToPlaneCmd(SubdExecutive, plane);
        cmd.Send();

        //Update the gizmo to reflect new selection
        Teltazo.VPGATopLevelObjects.VPGASubObjectSelectionCmdMode selCmdMode = Teltazo.VPGATopLevelObjects.Global.GetSelectionCmdMode();
        // GetSelectionCmdMode may return null. In that case the gizmo step is skipped and only the
        // invalidation and repaint below run.
        if (selCmdMode != null)
        {
            // Runs after Send, so the gizmo placement is computed from geometry that has already
            // been snapped.
            selCmdMode.SnapGizmoPlacementToSelection(false, false);
        }
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        // Invalidation comes after both the snap and the gizmo update, and the repaint follows it.
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Ribbon command for snapping to a plane. The label is written without spaces, unlike the
    /// other labels in this class.
    /// </summary>
    public static UiCommand? SubDSnapGeometryToPlaneCommand
    {
        get
        {
            if (subDSnapGeometryToPlaneCommand is null)
            {
                subDSnapGeometryToPlaneCommand = new("SubDSnapGeometryToPlaneCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "SnapGeometryToPlane",
                    "avares://PowerSurfacingStudio/Resources/SubD/Flatten_24.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/Flatten_24.png",
                    "Snap currently selected geometry to a plane. [SubD command: ]");
            }
            return subDSnapGeometryToPlaneCommand;
        }
    }

    /// <summary>
    /// Flattens the current selection by sending TopoMakePlanarCmd on SubdExecutive. The handler
    /// checks only that a SubD exists; the selection requirements named in the tooltip are not
    /// tested here.
    /// </summary>
    public static void SubDMakePlanar(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.SubCommands.TopoMakePlanarCmd cmd = new Teltazo.SubCommands.TopoMakePlanarCmd(SubdExecutive);
        // Send applies the flatten before the invalidation, so the repaint that follows shows the
        // flattened vertices.
        cmd.Send();
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Ribbon command labelled Flatten. It is built once and cached.
    /// </summary>
    public static UiCommand? SubDMakePlanarCommand
    {
        get
        {
            if (subDMakePlanarCommand is null)
            {
                // Unlike the earlier commands, the two image URIs point to different files, with
                // 32 and 24 in their names.
                subDMakePlanarCommand = new("SubDMakePlanarCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Flatten",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_Flatten_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_Flatten_24.png",
                    "Flatten the vertices of current selection. [SubD command: requires selected vertices, edges or faces.]");
            }
            return subDMakePlanarCommand;
        }
    }

    /// <summary>
    /// Align Group command. Its command name string is identical to its label; no handler for it
    /// appears among these methods.
    /// </summary>
    public static UiCommand? SubDAlignGroupCommand
    {
        get
        {
            if (subDAlignGroupCommand is null)
            {
                subDAlignGroupCommand = new("Align Group",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Align Group",
                    "avares://PowerSurfacingStudio/Resources/SubD/align_equal_24.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/align_equal_24.png",
                    "Align all selected faces coplanar to the first face selected. [SubD command: requires two or more selected faces.]");
            }
            return subDAlignGroupCommand;
        }
    }

    /// <summary>
    /// Removes symmetry from the current SubD and redraws.
    /// </summary>
    public static void RemoveSymmetry(object? sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.SubCommands.RemoveSymmetryCmd cmd = new Teltazo.SubCommands.RemoveSymmetryCmd(SubdExecutive);
        // The command is sent first; the symmetry type is set to NoSymmetry only after Send
        // returns.
        cmd.Send();
        // The type is written through SubdObject.SubDExec, not through SubdExecutive as the
        // command above uses.
        SubdObject.SubDExec.SymmetryType = Teltazo.SolidsSharp.Core.IwSymmetryType.NoSymmetry;

        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Unifies the symmetric halves of the SubD while temporarily turning off the constraint to
    /// reference geometry.
    /// </summary>
    public static void UnifySymmetry(object? sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // Saves the user's current constraint setting so it can be put back once the command has
        // run.
        bool savedConstrainValue = SubdExecutive.IsConstrainedToReferenceGeometry;
        // Turns off the reference-geometry constraint for the duration of this one command only.
        SubdExecutive.IsConstrainedToReferenceGeometry = false;
        Teltazo.SubCommands.UnifySymmetryCmd cmd = new Teltazo.SubCommands.UnifySymmetryCmd(SubdExecutive);
        cmd.Send();

        // Restores the saved value. Without this line, the constraint would stay off after every
        // unify.
        SubdExecutive.IsConstrainedToReferenceGeometry = savedConstrainValue;
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Flips whether both sides of the symmetry are shown, then repaints.
    /// </summary>
    public static void ToggleSymmetryDisplay(object? sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        // The invalidation runs before the flag flips. Both steps happen before RepaintAllViews,
        // so the repaint sees the new visibility value.
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        // A plain toggle: each call reverses the previous state, so two calls in a row restore the
        // original display.
        SubdExecutive.BothSidesOfSymmetryAreVisible = !SubdExecutive.BothSidesOfSymmetryAreVisible;
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Pushes the symmetry creation mode on the SubD's own CommandModeManager by type. The mode
    /// does the work later, so this handler neither invalidates nor repaints.
    /// </summary>
    public static void SubDCreateSymmetry(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<Teltazo.CommandModes.VPGASymmetryCmdMode>();
    }

    /// <summary>
    /// Same as SubDCreateSymmetry but pushes the rotational symmetry mode.
    /// </summary>
    public static void SubDCreateRotationalSymmetry(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<Teltazo.CommandModes.VPGARotationalSymmetryCmdMode>();
    }

    /// <summary>
    /// Pushes the mode for editing the symmetry plane; as with the other mode pushes, no redraw
    /// happens here.
    /// </summary>
    public static void SubDEditSymmetryPlane(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<Teltazo.CommandModes.VPGAEditSymmetryPlaneCmdMode>();
    }

    /// <summary>
    /// Sends OnToSymmetryPlaneCmd, then invalidates and repaints. It also calls RepaintMainWindow,
    /// which the flatten and align handlers do not.
    /// </summary>
    public static void SubDOnToSymmetryPlane(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.SubCommands.OnToSymmetryPlaneCmd cmd = new Teltazo.SubCommands.OnToSymmetryPlaneCmd(SubdExecutive);
        cmd.Send();
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        // An extra main-window repaint on top of RepaintAllViews, run last.
        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.RepaintMainWindow();
    }

    /// <summary>
    /// Mirror of SubDOnToSymmetryPlane with OffSymmetryPlaneCmd, including the extra main-window
    /// repaint at the end.
    /// </summary>
    public static void SubDOffSymmetryPlane(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.SubCommands.OffSymmetryPlaneCmd cmd = new Teltazo.SubCommands.OffSymmetryPlaneCmd(SubdExecutive);
        cmd.Send();
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.RepaintMainWindow();
    }


    /// <summary>
    /// Opens the attribute-setting mode on the current SubD; the actual property changes happen
    /// inside that mode.
    /// </summary>
    public static void SubDSetProperties(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.VPGATopLevelObjects.VPGASubDObject subD = SubdObject;
        // The mode is pushed on the SubD's own manager, the same way the symmetry handlers push
        // theirs.
        subD.CommandModeManager.PushCommandMode<Teltazo.CommandModes.SubDCommandModes.VPGASetAttributesCmdMode>();
    }

    /// <summary>
    /// Ribbon command for setting SubD properties. It is built once and cached.
    /// </summary>
    public static UiCommand? SubDSetPropertiesCommand
    {
        get
        {
            if (subDSetPropertiesCommand is null)
            {
                // Passes five arguments instead of six: null and a string follow the label, and no
                // image URI is given.
                subDSetPropertiesCommand = new("SubDSetPropertiesCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "SubD Set Properties",
                    null,
                    "");
            }
            return subDSetPropertiesCommand;
        }
    }

    /// <summary>
    /// X variant of SubDMakePlanar. It follows the same guard, send, invalidate and repaint
    /// sequence, using TopoMakeXPlanarCmd.
    /// </summary>
    public static void SubDMakeXPlanar(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.SubCommands.TopoMakeXPlanarCmd cmd = new Teltazo.SubCommands.TopoMakeXPlanarCmd(SubdExecutive);
        cmd.Send();
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Flattens the current selection in the X direction
    /// </summary>
    public static UiCommand? SubDMakeXPlanarCommand
    {
        get
        {
            // Built on the first read; later reads skip construction.
            if (subDMakeXPlanarCommand is null)
            {
                subDMakeXPlanarCommand = new("SubDMakeXPlanarCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Flatten X",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_FlattenX_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_FlattenX_24.png",
                    "Flatten the vertices of current selection in the X direction. [SubD command: requires selected vertices, edges or faces.]");
            }
            return subDMakeXPlanarCommand;
        }
    }

    /// <summary>
    /// Y variant of SubDMakePlanar, sending TopoMakeYPlanarCmd and then invalidating and
    /// repainting.
    /// </summary>
    public static void SubDMakeYPlanar(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.SubCommands.TopoMakeYPlanarCmd cmd = new Teltazo.SubCommands.TopoMakeYPlanarCmd(SubdExecutive);
        cmd.Send();
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Flattens the current selection in the Y direction
    /// </summary>
    public static UiCommand? SubDMakeYPlanarCommand
    {
        get
        {
            // Built on the first read; later reads skip construction.
            if (subDMakeYPlanarCommand is null)
            {
                subDMakeYPlanarCommand = new("SubDMakeYPlanarCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Flatten Y",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_FlattenY_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_FlattenY_24.png",
                    "Flatten the vertices current selection in the Y direction. [SubD command: requires selected vertices, edges or faces.]");
            }
            return subDMakeYPlanarCommand;
        }
    }

    /// <summary>
    /// Z variant of SubDMakePlanar, sending TopoMakeZPlanarCmd and then invalidating and
    /// repainting.
    /// </summary>
    public static void SubDMakeZPlanar(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.SubCommands.TopoMakeZPlanarCmd cmd = new Teltazo.SubCommands.TopoMakeZPlanarCmd(SubdExecutive);
        cmd.Send();
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Flattens the current selection in the Z direction
    /// </summary>
    public static UiCommand? SubDMakeZPlanarCommand
    {
        get
        {
            // Built on the first read; later reads skip construction.
            if (subDMakeZPlanarCommand is null)
            {
                subDMakeZPlanarCommand = new("SubDMakeZPlanarCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Flatten Z",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_FlattenZ_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_FlattenZ_24.png",
                    "Flatten the vertices current selection in the Z direction. [SubD command: requires selected vertices, edges or faces.]");
            }
            return subDMakeZPlanarCommand;
        }
    }

    /// <summary>
    /// Sends TopoMakeLinearAlignCmd. Which vertices or edges count as the first ones is left to
    /// that command; this handler only checks that a SubD exists.
    /// </summary>
    public static void SubDMakeLinearAlign(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.SubCommands.TopoMakeLinearAlignCmd cmd = new Teltazo.SubCommands.TopoMakeLinearAlignCmd(SubdExecutive);
        cmd.Send();
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Align the current selection linearly relative to the first edge or first two
    /// vertices. [SubD command: requires three or more selected vertices or two or
    /// more selected edges.]
    /// </summary>
    public static UiCommand? SubDMakeLinearAlignCommand
    {
        get
        {
            // Built on the first read; later reads skip construction.
            if (subDMakeLinearAlignCommand is null)
            {
                subDMakeLinearAlignCommand = new("SubDMakeLinearAlignCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Align Linear",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_AlignLinear_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_AlignLinear_24.png",
                    "Align the current selection linearly relative to the first edge or first two vertices selected. [SubD command: requires three or more selected vertices or two or more selected edges.]");
            }
            return subDMakeLinearAlignCommand;
        }
    }

    /// <summary>
    /// Sends TopoMakeParallelAlignCmd, then invalidates and repaints in the usual order.
    /// </summary>
    public static void SubDMakeParallelAlign(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.SubCommands.TopoMakeParallelAlignCmd cmd = new Teltazo.SubCommands.TopoMakeParallelAlignCmd(SubdExecutive);
        cmd.Send();
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Align the current selection parallel to the first selected edge or face. [SubD
    /// command: requires two or more selected edges or faces.]
    /// </summary>
    public static UiCommand? SubDMakeParallelAlignCommand
    {
        get
        {
            // Built on the first read; later reads skip construction.
            if (subDMakeParallelAlignCommand is null)
            {
                subDMakeParallelAlignCommand = new("SubDMakeParallelAlignCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Align Parallel",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_AlignParallel_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_AlignParallel_24.png",
                    "Align the current selection parallel to the first selected edge or face. [SubD command: requires two or more selected edges or faces.]");
            }
            return subDMakeParallelAlignCommand;
        }
    }

    /// <summary>
    /// Sends TopoMakePerpendicularAlignCmd, then invalidates and repaints in the usual order.
    /// </summary>
    public static void SubDMakePerpendicularAlign(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.SubCommands.TopoMakePerpendicularAlignCmd cmd = new Teltazo.SubCommands.TopoMakePerpendicularAlignCmd(SubdExecutive);
        cmd.Send();
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Align the current selection perpendicular to the first selected edge or face.
    /// [SubD command: requires two or more selected edges or faces.]
    /// </summary>
    public static UiCommand? SubDMakePerpendicularAlignCommand
    {
        get
        {
            if (subDMakePerpendicularAlignCommand is null)
            {
                // Same six-argument construction as the other commands, written on a single line.
                subDMakePerpendicularAlignCommand = new("SubDMakePerpendicularAlignCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), "Align Perpendicular", "avares://PowerSurfacingStudio/Resources/SubD/S_AlignPerpendicular_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_AlignPerpendicular_24.png", "Align the current selection perpendicular to the first selected edge or face. [SubD command: requires two or more selected edges or faces.]");
            }
            return subDMakePerpendicularAlignCommand;
        }
    }

    /// <summary>
    /// Sends TopoMakeEqualLengthAlignCmd; the reference edge is chosen by the command, not here.
    /// </summary>
    public static void SubDMakeEqualLengthAlign(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.SubCommands.TopoMakeEqualLengthAlignCmd cmd = new Teltazo.SubCommands.TopoMakeEqualLengthAlignCmd(SubdExecutive);
        cmd.Send();
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Pushes the angle-setting mode instead of sending a command. The angle is entered and applied
    /// inside that mode, so no redraw happens here.
    /// </summary>
    public static void SubDSetAngleAlign(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<Teltazo.CommandModes.SubDCommandModes.VPGASetAngleAlignCmdMode>();
    }

    /// <summary>
    /// Make selected edges equal length to the first selected edge.
    /// [SubD command: ]
    /// </summary>
    public static UiCommand? SubDMakeEqualLengthAlignCommand
    {
        get
        {
            if (subDMakeEqualLengthAlignCommand is null)
            {

                // Built on the first read; later reads skip construction.
                subDMakeEqualLengthAlignCommand = new("SubDMakeEqualLengthAlignCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Align Equal Length",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_AlignEqualLength_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_AlignEqualLength_24.png",
                    "Make selected edges equal length to the first selected edge. [SubD command: ]");
            }
            return subDMakeEqualLengthAlignCommand;
        }
    }

    /// <summary>
    /// Set the angle between two faces or edges.
    /// [SubD command: requires two selected faces.]
    /// </summary>
    public static UiCommand? SubDSetAngleAlignCommand
    {
        get
        {
            if (subDSetAngleAlignCommand is null)
            {
                // The image URIs for this command sit directly under Resources rather than in the
                // SubD folder used by its neighbours.
                subDSetAngleAlignCommand = new("SubDSetAngleAlignCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Set Angle",
                    "avares://PowerSurfacingStudio/Resources/S_SetAngle_32.png",
                    "avares://PowerSurfacingStudio/Resources/S_SetAngle_24.png",
                    "Set the angle between two faces or edges. [SubD command: requires two selected faces.]");
            }
            return subDSetAngleAlignCommand;
        }
    }

    /// <summary>
    /// Pushes the length and distance setting mode; as with the other mode pushes, no redraw
    /// happens here.
    /// </summary>
    public static void SubDSetLengthDist(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<Teltazo.CommandModes.SubDCommandModes.VPGASetLengthDistCmdMode>();
    }

    /// <summary>
    /// Ribbon command labelled Set Length. It is built once and cached.
    /// </summary>
    public static UiCommand? SubDSetLengthDistCommand
    {
        get
        {
            if (subDSetLengthDistCommand is null)
            {
                // Reuses the 32 equal-length image in both slots.
                subDSetLengthDistCommand = new("SubDSetLengthDistCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Set Length",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_AlignEqualLength_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_AlignEqualLength_32.png",
                    "Set the length between two vertices or edges. [SubD command: requires two or move vertices or one or more edges.]");
            }
            return subDSetLengthDistCommand;
        }
    }

    /// <summary>
    /// Sends TopoMakeCoPlanarAlignCmd, then invalidates and repaints in the usual order.
    /// </summary>
    public static void SubDMakeCoplanarAlign(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.SubCommands.TopoMakeCoPlanarAlignCmd cmd = new Teltazo.SubCommands.TopoMakeCoPlanarAlignCmd(SubdExecutive);
        cmd.Send();
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Sends TopoMakeXAxisAlignCmd to align the selection to the X axis, then invalidates and
    /// repaints.
    /// </summary>
    public static void SubDMakeXAxisAlign(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.SubCommands.TopoMakeXAxisAlignCmd cmd = new Teltazo.SubCommands.TopoMakeXAxisAlignCmd(SubdExecutive);
        cmd.Send();
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Ribbon command labelled Align X-Axis. It is built once and cached.
    /// </summary>
    public static UiCommand? SubDMakeXAxisAlignCommand
    {
        get
        {
            if (subDMakeXAxisAlignCommand is null)
            {
                // The description lists the selection this alignment expects, but the handler
                // itself does not test it.
                subDMakeXAxisAlignCommand = new("SubDMakeXAxisAlignCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Align X-Axis",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_AlignXAxis_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_AlignXAxis_24.png",
                    "Align the current selection to the X Axis. [SubD command: requires two or more selected vertices or one or more selected edges]");
            }
            return subDMakeXAxisAlignCommand;
        }
    }

    /// <summary>
    /// Y-axis counterpart of SubDMakeXAxisAlign, sending TopoMakeYAxisAlignCmd and then
    /// invalidating and repainting.
    /// </summary>
    public static void SubDMakeYAxisAlign(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        Teltazo.SubCommands.TopoMakeYAxisAlignCmd cmd = new Teltazo.SubCommands.TopoMakeYAxisAlignCmd(SubdExecutive);
        cmd.Send();
        Teltazo.VPGATopLevelObjects.VPGASubDObject subdob = SubdObject;
        subdob.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry | Teltazo.SolidsSharp.Core.ValidationTypes.Shader | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }
    #endregion
}
