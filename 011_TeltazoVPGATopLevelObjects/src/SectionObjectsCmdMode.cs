/*
 * Lets the user turn on and position a section cut through the open document's graphics. Every
 * parameter property reads and writes the sectioning state of
 * `Global.OpenContext.GraphicObjContainer` directly, so that container owns the settings, and they
 * outlast this mode. The constructor fits the section bounding box to the world boxes of the
 * selected objects. It places the section origin at that box's center only when no section bounds
 * existed before. `BeginMode` builds a transform gizmo at the current section transformation. The
 * gizmo's end event writes the dragged placement back to the container and then refreshes the
 * views. `EndMode` removes the gizmo, clears the property grid and pops this mode, and it switches
 * sectioning off only when the command is cancelled.
 */
namespace Teltazo.VPGATopLevelObjects;

using Teltazo.SolidsSharp.Core;
using System;

public class SectionObjectsCmdMode : AbstractTopLevelInteractiveCommandMode
{
    /// <summary>
    /// These properties carry no backing fields, so changes made in the dialog go straight to the
    /// container and are seen by any other reader of it.
    /// </summary>
    [ParamAttribute(Title = "Sectioning Active", Default = true )]
    [DialogDefaultable]
    public bool SectioningActive
    {
        get => Global.OpenContext.GraphicObjContainer.SectioningActive;
        set => Global.OpenContext.GraphicObjContainer.SectioningActive = value;
    }

    [ParamAttribute(Title = "Cut Away Mode", Default = true)]
    [DialogDefaultable]
    public bool CutawayMode
    {
        get => Global.OpenContext.GraphicObjContainer.SectionShowCutaway;
        set => Global.OpenContext.GraphicObjContainer.SectionShowCutaway = value;
    }

    [ParamAttribute(Title = "Show Section Cap", Default = true)]
    [DialogDefaultable]
    public bool ShowSectionCap
    {
        get => Global.OpenContext.GraphicObjContainer.SectionShowCap;
        set => Global.OpenContext.GraphicObjContainer.SectionShowCap = value;
    }
    [ParamAttribute(Title = "X-Ray Mode", Default = false)]
    [DialogDefaultable]
    public bool XRayMode
    {
        get => Global.OpenContext.GraphicObjContainer.SectionXRayMode;
        set => Global.OpenContext.GraphicObjContainer.SectionXRayMode = value;
    }

    [ParamAttribute(Title = "Flip Direction", Default = false)]
    [DialogDefaultable]
    public bool FlipDirection
    {
        get => Global.OpenContext.GraphicObjContainer.SectionFlipCutaway;
        set => Global.OpenContext.GraphicObjContainer.SectionFlipCutaway = value;
    }

    /// <summary>
    /// The 1 to 1000 range is parameter metadata for the dialog. The setter passes any value
    /// through without clamping.
    /// </summary>
    [ParamAttribute(Title = "NumberSections", Default = 1, Min = 1, Max = 1000, Inc = 1)]
    [DialogDefaultable]
    public int NumberSections
    {
        get => Global.OpenContext.GraphicObjContainer.SectionNumberOfSections;
        set => Global.OpenContext.GraphicObjContainer.SectionNumberOfSections = value;
    }

    [ParamAttribute(Title = "Section Z-Axis", Default = true)]
    [DialogDefaultable]
    public bool SectionZAxis
    {
        get => Global.OpenContext.GraphicObjContainer.SectionZAxis;
        set 
		{
			Global.OpenContext.GraphicObjContainer.SectionZAxis = value;
			// After each axis change, this object is handed to the property grid again, so the
			// grid is given the values as they now stand.
			GlobalCore.UICallback.SetPropertyGridObject(this);
		}        
    }
    [ParamAttribute(Title="Section X-Axis", Default = false)]
    [DialogDefaultable]
    public bool SectionXAxis
    {
        get => Global.OpenContext.GraphicObjContainer.SectionXAxis;
        set
		{
			Global.OpenContext.GraphicObjContainer.SectionXAxis = value;
			GlobalCore.UICallback.SetPropertyGridObject(this);
		}
    }
    [ParamAttribute(Title="Section Y-Axis", Default = false)]
    [DialogDefaultable]
    public bool SectionYAxis
    {
        get => Global.OpenContext.GraphicObjContainer.SectionYAxis;
        set
		{
			Global.OpenContext.GraphicObjContainer.SectionYAxis = value;
			GlobalCore.UICallback.SetPropertyGridObject(this);
		}
    }

    /// <summary>
    /// The gizmo is static, so at most one section gizmo is held across instances. `CreateGizmos`
    /// disposes of any earlier one before it builds a new one.
    /// </summary>
    static public TransformGizmo    SectionGizmo        {get; set;}
    private IwTArray<AbsGeometricObject> SectionObjects = [];
    public IwVector3d               SavedCenterOfRotation = new (0.0, 0.0, 0.0);
    public double                   beginTransformScale; 
    public int                      LastMouseX = 0;
    public int                      LastMouseY = 0;

    public SectionObjectsCmdMode(IwTArray<AbsGeometricObject> selectedObjects) : 
                                  base(null)
    {
        GraphicObjContainer grCont = Global.OpenContext.GraphicObjContainer;
        // A zero-length diagonal counts as "no section bounds yet". This is read before the box is
        // overwritten further down.
        bool noSectionBounds = (grCont.SectionBoundingBox.DiagonalVector.Length() == 0.0);
        IwExtent3d SelectedObjectBbox = new();
        // `Init` prepares the box for union. If the selection is empty, or holds only construction
        // planes, no union happens and the `IsValid` check below skips the recentering.
        SelectedObjectBbox.Init();
        foreach (AbsGeometricObject obj in selectedObjects)
        {
            if (obj is not VPGAConstructionPlane)
            {
                SelectedObjectBbox.Union(obj.WorldSpaceBoundingBox, ref SelectedObjectBbox);
            }
        }

        // Changed to Next Command Type Because we want to keep the section on and not apply it to this objects only.
        PreviewCommand = true;
        // The bounds are replaced even when the new box is invalid. Only the move of the origin is
        // guarded.
        grCont.SectionBoundingBox = SelectedObjectBbox;
        if (noSectionBounds && SelectedObjectBbox.IsValid())
        {
            // The previous placement is read, only its origin is moved to the box center, and then
            // it is assigned back. This keeps the earlier orientation of the section plane.
            IwAxis2Placement lastTransformation = grCont.SectionTransformation;
            lastTransformation.Origin = SelectedObjectBbox.Center();
            grCont.SectionTransformation = lastTransformation;
        }
    }

    public override    void     UpdateMyCommandByForce()
    {
        if (PreviewCommand)
        {
            SetTransformGizmoValues();
        }
        Global.RepaintAllViews();
    }

    public override  void        PauseMode()
    {
        // Pausing only hides the gizmos. `BeginMode` builds them anew through `CreateGizmos`.
        HideGizmos();
        IwAssert.Message("Pause Mode");
    }

    public override string      GetTypeName() => "Section Objects";
    public override Uri         GetURI() => new Uri("avares://PowerSurfacingStudio/Resources/section_floater_24.png");
    public override void        BeginMode()
    {
        CreateGizmos();
        GlobalCore.UICallback.SetPropertyGridObject(this);
        Global.RepaintAllViews();
    }

    public override void        EndMode(bool cancelCommand = false)
    {
        DeleteGizmos(); // Not needed here but just in case the transform mode is replaced with paused mode
        GlobalCore.UICallback.SetPropertyGridObject(null);
        // The mode is popped before the cancel flag is checked.
        Global.CommandModeController.PopCommandMode(true, true);
		if (cancelCommand)
        {
			// On a normal end, sectioning stays active. Only a cancel turns it off.
			Global.OpenContext.GraphicObjContainer.SectioningActive = false;
		}
        Global.RepaintAllViews();
    }

    public override void        CreateGizmos()
    {
        if (null != SectionGizmo)
        {
            SectionGizmo.Dispose();
            SectionGizmo = null;
        }

        IwAxis2Placement sectionPlacement = Global.OpenContext.GraphicObjContainer.SectionTransformation;
        // `UpdateTransformGizmo` is registered as the gizmo's update callback.
        SectionGizmo = new TransformGizmo("SectionGizmo", Global.OpenContext.GizmoObjContainer, null, this, 
                                          UpdateTransformGizmo);
        SectionGizmo.GizmoOnBeginEvent  += BeginTransformEvent;
        SectionGizmo.GizmoOnEndEvent    += EndTransformEvent;
        // The gizmo starts at the stored section transformation, so a new drag continues from the
        // last placement that was committed.
        SectionGizmo.LocalPlacement  = sectionPlacement;
        SectionGizmo.NodePlacement   = new(false);
        // Non-uniform scaling is suppressed for the section gizmo.
        SectionGizmo.ComponentSuppressionFlags = TransformGizmo.SuppressSubGizmoFlags.SuppressNonUniformScale;
    }
    public override void        SnapGizmoPlacements() {}

    private void                SetTransformGizmoValues(){}

    public void                 UpdateTransformGizmo(object node, TransformGizmo gizmo, bool executeTransform)
    {
        // Reorientation happens only when the gizmo given is `TransformObjectsCmdMode.TransGizmo`.
        // The ray through pixel (0,0) of the active viewport supplies the view direction that is
        // passed to `SetOptimalViewingOrientation`.
        if (gizmo == TransformObjectsCmdMode.TransGizmo && null != gizmo)
        {
            // This demonstrates how you can change the orientation of the operation axes based on the view.
            Global.ActiveViewport.CreateWorldSpaceRay64(0, 0, out IwVector3d start, out IwVector3d dir);
            gizmo.SetOptimalViewingOrientation(dir);
        }
    }

    public override void        BeginTransformEvent(Gizmo gizmo, int x, int y)
    {

        if (null != SectionGizmo)
        {
            // The 5-degree angle lock is set again at the start of every drag. `NeedsUpdate` then
            // flags the gizmo for refresh.
            SectionGizmo.AngleLockTolerance = 5.0; // This example shows top you can apply different angle locks each time you begin an operation.
        }
        if (null != SectionGizmo)
        {
            SectionGizmo.NeedsUpdate = true;
        }
    }
    public override void        EndTransformEvent(Gizmo gizmo)
    {
        // The section transformation in the container is updated only here, when a gizmo operation
        // ends.
        Global.OpenContext.GraphicObjContainer.SectionTransformation = gizmo.LocalPlacement;
        // Without shader-based cutaway, all graphics are regenerated to show the new cut. With
        // shader cutaway, a repaint is enough.
        if (!Global.OpenContext.GraphicObjContainer.UsesShaderSectionCutaway)
        {
            Global.OpenContext.GraphicObjContainer.RegenerateAllGraphics();
        }
        else
        {
            Global.RepaintAllViews();
        }
    }

    public override void MouseMoveTopLevel(object sender, IwMouseData e)
    {
        // When mouse moves are globally disabled, neither the cursor position nor the base handler
        // is updated.
        if (Global.MouseMoveDisabled)
        {
            return;
        }
        // The last cursor position is recorded before the base handling runs.
        LastMouseX = e.X;
        LastMouseY = e.Y;
        base.MouseMoveTopLevel(sender, e);
    }

    override public string ToString() => "Sectioning Command Mode";
} // VPGASectionCmdMode
