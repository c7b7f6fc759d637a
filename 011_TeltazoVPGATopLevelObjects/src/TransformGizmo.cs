/*
 * Provides a 3D manipulator with arrow, ring, bar, square and quarter-disc handles that translate,
 * rotate and scale an edited node when dragged or given a typed value. The constructor creates
 * nineteen sub-meshes and tags each with a SubIndex equal to its SubGizmoIndex value. Pick reports
 * the closest sub-mesh, and OnBegin turns that index into SelectionFlags and records the drag's
 * starting state. OnMove then converts mouse rays into a delta placement and raises the
 * translation, rotation or scale callbacks, and OnEnd clears the selection and the running totals.
 * Render first calls ValidateGizmoDisplay to fill DisplayFlags from the view direction, Dimension
 * and suppression flags, then rebuilds geometry with CreateGizmoMesh when needsUpdate is set, then
 * colors and draws the visible handles.
 */
using Avalonia.Input;
using Avalonia.Media;

using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

using System;


namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// This class implements the transform gizmo for IwObjects.
/// </summary>
public class TransformGizmo : Gizmo
{

    #region Enums and Delegates

    // The delegate to be called when the transform gizmo is called
    public delegate void UpdateTransformGizmoCallback(object node,
                                                      TransformGizmo gizmo,
                                                      bool executeTransformOneTime);

    /// <summary>
    /// Raised at the end of every OnMove with executeTransformOneTime false, and at the end of
    /// SetValue with true, after the specific translation, rotation or scale callback for that step
    /// has already run.
    /// </summary>
    public UpdateTransformGizmoCallback UpdateTransformGizmoEvent;

    /// <summary>
    /// Receives the pivot, the axis and the angle in degrees of one rotation increment;
    /// RotateAboutAxis raises it before it updates the gizmo's own placement.
    /// </summary>
    public delegate void UpdateGizmoRotationCallback (object   node,
                                                      IwVector3d pnt,
                                                      IwVector3d axis,
                                                      double   rotationAngleDeg);

    /// <summary>
    /// Raised once per applied rotation step from RotateAboutAxis. It is not raised when angle
    /// snapping leaves deltaAngle at zero.
    /// </summary>
    public UpdateGizmoRotationCallback UpdateGizmoRotationEvent;

    /// <summary>
    /// Receives the movement of a single translation step, not the running total; the placement has
    /// already been updated when it fires.
    /// </summary>
    public delegate void UpdateGizmoTranslationCallback(object   node,
                                                        IwVector3d movement);

    /// <summary>
    /// Raised by OnMove for axis and plane drags, and by SetValue for a single selected axis.
    /// </summary>
    public UpdateGizmoTranslationCallback UpdateGizmoTranslationEvent;

    /// <summary>
    /// Receives per-component scale factors measured from the start of the drag, for example (1.5,
    /// 1.5, 1.0) for an XY plane scale, not an increment since the last call.
    /// </summary>
    public delegate void UpdateGizmoScaleCallback(object   node,
                                                  IwVector3d scale);

    /// <summary>
    /// Raised by OnMove and SetValue whenever a scale handle is active and a new factor is
    /// computed.
    /// </summary>
    public UpdateGizmoScaleCallback UpdateGizmoScaleEvent;

    /// <summary>
    /// Each value is an index into SelectionFlags and DisplayFlags, which both hold 20 entries, and
    /// it is also the SubIndex given to the matching sub-mesh in the constructor, so the numbers
    /// must stay in the range 0 to 19 and match those assignments.
    /// </summary>
    [PersistedEnum("psiw.vpgatoplevelobjects.transformgizmo.subgizmoindex")]
    public enum SubGizmoIndex
    {
        /// <summary>
        /// Handled in OnBegin by returning right after all selection flags have been cleared, so no
        /// per-mode drag state is set up.
        /// </summary>
        None = 0,  // no selection

        /// <summary>
        /// Single-axis translation arrows; a drag along one of them makes NumberSelectedAxes return
        /// 1.
        /// </summary>
        XTrans = 1,
        YTrans = 2,
        ZTrans = 3,

        /// <summary>
        /// Plane translation handles; OnBegin also sets the two matching axis flags, so
        /// NumberSelectedAxes returns 2 and OnMove takes its plane branch.
        /// </summary>
        XYTrans = 4,
        YZTrans = 5,
        ZXTrans = 6,

        /// <summary>
        /// Ring rotation handles; the drag angle is measured around the ring's center in the ring's
        /// plane.
        /// </summary>
        XRot = 7,
        YRot = 8,
        ZRot = 9,

        /// <summary>
        /// Straight rotation bars beyond the rings; ValidateGizmoDisplay shows one in place of its
        /// ring when that axis lies roughly in the screen plane.
        /// </summary>
        XRotIso = 10,
        YRotIso = 11,
        ZRotIso = 12,

        /// <summary>
        /// Single-axis scale bars; the scale factor comes from how far the mouse ray's closest
        /// point on the axis moves.
        /// </summary>
        XScale = 13,
        YScale = 14,
        ZScale = 15,

        /// <summary>
        /// Uniform scale dot at the gizmo origin; OnBegin also sets all three axis scale flags when
        /// it is picked.
        /// </summary>
        XYZScale = 16,
        /// <summary>
        /// Plane scale squares; DualAxisScaleIsSelected reports which component stays at 1.0, which
        /// for XY is Z.
        /// </summary>
        XYScale = 17,
        YZScale = 18,
        ZXScale = 19

    }

    /// <summary>
    /// One bit per handle group; ValidateGizmoDisplay clears the DisplayFlags entry for every bit
    /// set in ComponentSuppressionFlags, after the view-angle and Dimension rules have run.
    /// </summary>
    [PersistedEnum("psiw.vpgatoplevelobjects.transformgizmo.suppresssubgizmoflags"),
     Flags]
    public enum SuppressSubGizmoFlags
    {
        None = 0,

        /// <summary>
        /// The Dual bits hide the plane translation handles XYTrans, YZTrans and ZXTrans.
        /// </summary>
        SuppressDualXY = 1,
        SuppressDualYZ = 2,
        SuppressDualZX = 4,

        SuppressTransX = 8,
        SuppressTransY = 16,
        SuppressTransZ = 32,

        SuppressRotX = 64,
        SuppressRotY = 128,
        SuppressRotZ = 256,

        SuppressScaleX = 512,
        SuppressScaleY = 1024,
        SuppressScaleZ = 2048,

        SuppressScaleXYZ = 4096,
        SuppressScaleXY = 8192,
        SuppressScaleYZ = 16384,
        SuppressScaleZX = 32768,

        SuppressIsoRotX = 65536,
        SuppressIsoRotY = 131072,
        SuppressIsoRotZ = 262144,

        /// <summary>
        /// Covers only the three rings; the straight iso rotation bars have their own
        /// SuppressIsoRot bits.
        /// </summary>
        SuppressRotation = SuppressRotX | SuppressRotY | SuppressRotZ,

        /// <summary>
        /// All seven scale bits, including the uniform dot.
        /// </summary>
        SuppressScale = SuppressScaleX | SuppressScaleY | SuppressScaleZ |
            SuppressScaleXY | SuppressScaleYZ | SuppressScaleZX | SuppressScaleXYZ,

        /// <summary>
        /// The same as SuppressScale but without SuppressScaleXYZ, so the uniform scale dot can
        /// still be shown.
        /// </summary>
        SuppressNonUniformScale = SuppressScaleX | SuppressScaleY | SuppressScaleZ |
                                  SuppressScaleXY | SuppressScaleYZ | SuppressScaleZX,

        /// <summary>
        /// Leaves only the X and Y arrows, the XY plane handle and the iso rotation bars subject to
        /// the other display rules.
        /// </summary>
        Move2dOnlyXY = (SuppressTransZ | SuppressScale | SuppressRotation |
                        SuppressDualYZ | SuppressDualZX),

        /// <summary>
        /// Leaves the three arrows, the three plane translation handles and the iso rotation bars.
        /// </summary>
        MoveOnly = (SuppressScale | SuppressRotation),

        /// <summary>
        /// Leaves the X and Y arrows, the XY plane handle, the Z ring, and the X, Y and XY scale
        /// handles.
        /// </summary>
        Planar2dXY = SuppressDualYZ | SuppressDualZX | SuppressTransZ |
                     SuppressRotX | SuppressRotY |
                     SuppressScaleZ | SuppressScaleXYZ | SuppressScaleYZ | SuppressScaleZX |
                     SuppressIsoRotX | SuppressIsoRotY | SuppressIsoRotZ,

        /// <summary>
        /// Planar2dXY contains the SuppressTransZ bit (32), so the XOR clears just that bit and
        /// brings the Z arrow back while keeping every other suppression.
        /// </summary>
        Planar2dXYPlusZ = Planar2dXY ^ SuppressTransZ,

        /// <summary>
        /// Every axis, plane, rotation and scale handle; only the center handle stays.
        /// </summary>
        All = SuppressDualXY | SuppressDualYZ | SuppressDualZX | SuppressTransX | SuppressTransY | SuppressTransZ |
              SuppressRotation | SuppressScale | SuppressIsoRotX | SuppressIsoRotY | SuppressIsoRotZ,

    }

    #endregion

    #region Constructors/Destructors

    /// <summary>
    /// Creates every handle mesh up front, so later code can use them without null checks. Either
    /// callback may be null; adding null to a delegate field leaves it unchanged.
    /// </summary>
    public TransformGizmo(string gizmoName, GraphNode owner,
                          object nodeToEdit, object commandMode,
                          UpdateTransformGizmoCallback gizmoCallback = null,
                          UpdateGizmoRotationCallback rotationGizmoCallback = null):
        base(gizmoName, owner, nodeToEdit, commandMode)
    {
        // Starts editable; SetComponentVisibility can turn editing off later, and then Pick,
        // OnMove and ValidateGizmoDisplay reduce the gizmo to its arrows and center.
        EnableGizmoEditing = true;

        ObjectColor = ConvertColors.IwColorFromWMColor(Colors.Purple);

        // Dimension 3 matches none of the 0, 1 or 2 cases in ValidateGizmoDisplay, so no handle is
        // hidden for dimensional reasons until SetDimension is called.
        Dimension = 3;
        DimensionVector = new IwVector3d(1.0, 1.0, 1.0);

        // Subscribes the optional callbacks given to the constructor; others can be added later
        // through the public delegate fields.
        UpdateTransformGizmoEvent += gizmoCallback;
        UpdateGizmoRotationEvent += rotationGizmoCallback;

        m_localPlacement.Translate(new IwVector3d(0, 0, 0));

        // Going through the Radius setter sets needsUpdate when the value differs from the default
        // 0, so the first Render builds the meshes.
        Radius = OnePixelSize * Global.PlatformSettings.GizmoSize * RadiusScale;

        // Init the subgizmos: The numbers at the end of the Creates below match what's
        //    in the SubGizmoIndex enum above
        XTrans = ScreenSpaceEdgeGCM.CreateInFactory(
            ConvertColors.IwColorFromWMColor(Colors.Red),
            GraphicsCacheObjType.Gizmo, true);
        // This number is what Pick reports and what OnBegin switches on, so it must equal
        // SubGizmoIndex.XTrans; a mismatch would make a click select the wrong handle.
        XTrans.SubIndex = 1;
        XTrans.Owner = this;

        YTrans = ScreenSpaceEdgeGCM.CreateInFactory(
            ConvertColors.IwColorFromWMColor(Colors.Green),
            GraphicsCacheObjType.Gizmo, true);
        YTrans.SubIndex = 2;
        YTrans.Owner = this;

        ZTrans = ScreenSpaceEdgeGCM.CreateInFactory(
            ConvertColors.IwColorFromWMColor(Colors.Blue),
            GraphicsCacheObjType.Gizmo, true);
        ZTrans.SubIndex = 3;
        ZTrans.Owner = this;

        // The ring meshes start empty; CreateGizmoMesh fills them from the arcs built by
        // CreateRotationCircle.
        XRot = ScreenSpaceEdgeGCM.CreateInFactory(
            ConvertColors.IwColorFromWMColor(Colors.Red),
            GraphicsCacheObjType.Gizmo, true);
        XRot.SubIndex = 7;
        XRot.Owner = this;

        YRot = ScreenSpaceEdgeGCM.CreateInFactory(
            ConvertColors.IwColorFromWMColor(Colors.Green),
            GraphicsCacheObjType.Gizmo, true);
        YRot.SubIndex = 8;
        YRot.Owner = this;

        ZRot = ScreenSpaceEdgeGCM.CreateInFactory(
            ConvertColors.IwColorFromWMColor(Colors.Blue),
            GraphicsCacheObjType.Gizmo, true);
        ZRot.SubIndex = 9;
        ZRot.Owner = this;

        // The iso bars get their cylinder geometry in CreateGizmoMesh, placed past the rings on
        // whichever side of each axis is displayed.
        XRotIso = ScreenSpaceEdgeGCM.CreateInFactory(
            ConvertColors.IwColorFromWMColor(Colors.Red),
            GraphicsCacheObjType.Gizmo, true);
        XRotIso.SubIndex = 10;
        XRotIso.Owner = this;

        YRotIso = ScreenSpaceEdgeGCM.CreateInFactory(
            ConvertColors.IwColorFromWMColor(Colors.Green),
            GraphicsCacheObjType.Gizmo, true);
        YRotIso.SubIndex = 11;
        YRotIso.Owner = this;

        ZRotIso = ScreenSpaceEdgeGCM.CreateInFactory(
            ConvertColors.IwColorFromWMColor(Colors.Blue),
            GraphicsCacheObjType.Gizmo, true);
        ZRotIso.SubIndex = 12;
        ZRotIso.Owner = this;

        XScale = ScreenSpaceEdgeGCM.CreateInFactory(
            ConvertColors.IwColorFromWMColor(Colors.Red),
            GraphicsCacheObjType.Gizmo, true);
        XScale.SubIndex = 13;
        XScale.Owner = this;

        YScale = ScreenSpaceEdgeGCM.CreateInFactory(
            ConvertColors.IwColorFromWMColor(Colors.Green),
            GraphicsCacheObjType.Gizmo, true);
        YScale.SubIndex = 14;
        YScale.Owner = this;

        ZScale = ScreenSpaceEdgeGCM.CreateInFactory(
            ConvertColors.IwColorFromWMColor(Colors.Blue),
            GraphicsCacheObjType.Gizmo, true);
        ZScale.SubIndex = 15;
        ZScale.Owner = this;

        // The shaded plane meshes are created without geometry and filled through GenerateMesh in
        // CreateGizmoMesh; the green given here is replaced by SetMeshColor before each draw.
        XYScale = new ShadedGraphicsCacheMesh(null,
            ConvertColors.IwColorFromWMColor(Colors.Green),
            GraphicsCacheObjType.Gizmo, true);
        XYScale.SubIndex = 17;
        XYScale.Owner = this;

        YZScale = new ShadedGraphicsCacheMesh(null,
            ConvertColors.IwColorFromWMColor(Colors.Green),
            GraphicsCacheObjType.Gizmo, true);
        YZScale.SubIndex = 18;
        YZScale.Owner = this;

        ZXScale = new ShadedGraphicsCacheMesh(null,
            ConvertColors.IwColorFromWMColor(Colors.Green),
            GraphicsCacheObjType.Gizmo, true);
        ZXScale.SubIndex = 19;
        ZXScale.Owner = this;

        XYTrans = new ShadedGraphicsCacheMesh(null,
            ConvertColors.IwColorFromWMColor(Colors.Green),
            GraphicsCacheObjType.Gizmo, true);
        XYTrans.SubIndex = 4;
        XYTrans.Owner = this;

        YZTrans = new ShadedGraphicsCacheMesh(null,
            ConvertColors.IwColorFromWMColor(Colors.Green),
            GraphicsCacheObjType.Gizmo, true);
        YZTrans.SubIndex = 5;
        YZTrans.Owner = this;

        ZXTrans = new ShadedGraphicsCacheMesh(null,
            ConvertColors.IwColorFromWMColor(Colors.Green),
            GraphicsCacheObjType.Gizmo, true);
        ZXTrans.SubIndex = 6;
        ZXTrans.Owner = this;

        // All handles start on the positive side of their axes; SetOptimalViewingOrientation flips
        // them once the view direction is known.
        displayNegXTrans = false;
        displayNegYTrans = false;
        displayNegZTrans = false;


        // The uniform scale handle is a screen-space point; CreateGizmoMesh gives it a single
        // vertex at the origin and a size of 12 pixels.
        XYZScale = ScreenSpacePointGCM.CreateInFactory(
            ConvertColors.IwColorFromWMColor(Colors.Gray),
            GraphicsCacheObjType.Gizmo);
                XYZScale.SubIndex = 16;
        XYZScale.Owner = this;
    }

    /// <summary>
    /// Releases every sub-mesh and clears all four callback fields, so subscribers are no longer
    /// referenced from this gizmo, before the base class releases its own state.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (XRot != null)      { XRot.Dispose();      }
            if (YRot != null)      { YRot.Dispose();      }
            if (ZRot != null)      { ZRot.Dispose();      }
            if (XScale != null)    { XScale.Dispose();    }
            if (YScale != null)    { YScale.Dispose();    }
            if (ZScale != null)    { ZScale.Dispose();    }
            if (XYZScale != null)  { XYZScale.Dispose();  }
            if (XYScale != null)   { XYScale.Dispose();   }
            if (YZScale != null)   { YZScale.Dispose();   }
            if (ZXScale != null)   { ZXScale.Dispose();   }
            if (XTrans != null)    { XTrans.Dispose();    }
            if (YTrans != null)    { YTrans.Dispose();    }
            if (ZTrans != null)    { ZTrans.Dispose();    }
            if (XYTrans != null)   { XYTrans.Dispose();   }
            if (YZTrans != null)   { YZTrans.Dispose();   }
            if (ZXTrans != null)   { ZXTrans.Dispose();   }
            if (XRotIso != null)   { XRotIso.Dispose();   }
            if (YRotIso != null)   { YRotIso.Dispose();   }
            if (ZRotIso != null)   { ZRotIso.Dispose();   }

            // Assigning null drops every subscriber at once, including any added after
            // construction.
            UpdateTransformGizmoEvent  = null;
            UpdateGizmoRotationEvent   = null;
            UpdateGizmoTranslationEvent = null;
            UpdateGizmoScaleEvent = null;
        }
        base.Dispose(disposing);
    }

    #endregion

    #region Methods
    /// <summary>
    /// Order matters: the cursor readout is cleared, the base class ends the edit, and the
    /// selection is dropped, so the next Render shows every handle in its default color.
    /// </summary>
    public override void OnEnd()
    {
        CommandWithParameters.InfoDisplayNearCursor = null;
        base.OnEnd();
        ClearSelections();

        // The running totals and the number window are only reset when a drag actually began, so
        // the totals for the next drag's readout start from zero.
        if (m_hasBegun)
        {
            totalRotationAngle = 0;
            snappedRotationAngle = 0;
            totalAxisMove = 0;
            totalScaleValue = 0;
            totalDualAxisMove = new IwVector3d(0, 0, 0);

            GlobalCore.UICallback.CloseNumberWindow();
        }
        m_hasBegun = false;
    }

    /// <summary>
    /// Hit testing goes through PickingExecutive rather than the given screen coordinates. The
    /// closest mesh's SubIndex goes into the selection hit, and nothing is reported while editing
    /// is disabled.
    /// </summary>
    public override bool Pick(int screenX, int screenY, AbsGeometricObject objectToHilight = null)
    {
        if (EnableGizmoEditing)
        {
            AbsGraphicsCacheMesh closestMesh;
            double closestParam;
            closestMesh = PickingExecutive.Instance.FindClosestGizmoMesh(this, out closestParam);
            if (closestMesh != null)
            {
                Global.AddSelectionHit(new SelectionHit(closestMesh.SubIndex, 0, closestParam,
                                                         this, closestMesh.CacheType));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Dimension 0 hides every scale handle. Dimension 1 keeps only the scale bar along
    /// dimensionVector; for example (1,0,0) hides the Y and Z bars and all plane squares. Dimension
    /// 2 treats the vector as a plane normal; for (1,0,0) it hides the X bar and the XY and ZX
    /// squares and keeps the YZ square.
    /// </summary>
    public void SetDimension(int dimension, IwVector3d dimensionVector)
    {
        Dimension = dimension;
        DimensionVector = dimensionVector;
    }

    /// <summary>
    /// An axis counts as pointing away from the viewer when its dot product with the unit view ray
    /// exceeds 0.01. Looking along world -Z at an unrotated gizmo gives Z·ray = -1, so the Z
    /// handles stay on +Z; looking along +Z gives +1 and moves them to -Z, which then faces the
    /// camera.
    /// </summary>
    public void SetOptimalViewingOrientation(IwVector3d rayIntoScreen)
    {
        IwAxis2Placement cs = GetWorldPlacement();

        rayIntoScreen.Unitize();
        // These locals shadow the fields of the same names; the fields themselves are only changed
        // by the overload called below.
        bool displayNegZTrans = rayIntoScreen.Dot(cs.ZAxis) > 0.01;
        bool displayNegXTrans = rayIntoScreen.Dot(cs.XAxis) > 0.01;
        bool displayNegYTrans = rayIntoScreen.Dot(cs.YAxis) > 0.01;

        SetOptimalViewingOrientation(displayNegXTrans, displayNegYTrans, displayNegZTrans);
    }

    /// <summary>
    /// Flips each axis's displayed side independently and raises NeedsUpdate only on an actual
    /// change, so steady viewing does not force a mesh rebuild every frame. Setting
    /// DisableOrientationUpdate freezes the current sides.
    /// </summary>
    public void SetOptimalViewingOrientation(bool xAwayFromViewer,
                                             bool yAwayFromViewer,
                                             bool zAwayFromViewer)
    {
        if (DisableOrientationUpdate)
        {
            return;
        }

        // Choose a quadrant of axes for display
        // Only change the state when necessary to make it easier on the cache
        if (xAwayFromViewer && !displayNegXTrans)
        {
            displayNegXTrans = true;
            NeedsUpdate = true;
        }
        else if (!xAwayFromViewer && displayNegXTrans)
        {
            displayNegXTrans = false;
            NeedsUpdate = true;
        }

        if (yAwayFromViewer && !displayNegYTrans)
        {
            displayNegYTrans = true;
            NeedsUpdate = true;
        }
        else if (!yAwayFromViewer && displayNegYTrans)
        {
            displayNegYTrans = false;
            NeedsUpdate = true;
        }

        if (zAwayFromViewer && !displayNegZTrans)
        {
            displayNegZTrans = true;
            NeedsUpdate = true;
        }
        else if (!zAwayFromViewer && displayNegZTrans)
        {
            displayNegZTrans = false;
            NeedsUpdate = true;
        }
    }

    /// <summary>
    /// Returns the factor from the most recent scale step; OnBegin resets it to (1,1,1) when a
    /// scale handle is picked.
    /// </summary>
    public IwVector3d GetLastScale()
    {
        return lastScale;
    }

    public void ResetLastScale()
    {
        lastScale = new IwVector3d(1.0, 1.0, 1.0);
    }

    /// <summary>
    /// Applies a typed number to whatever is selected: degrees for rings, a factor for scale
    /// handles, a distance for a single translation axis. The scale branches and the translation
    /// branch are checked separately, and the final callback always fires with
    /// executeTransformOneTime true.
    /// </summary>
    public override void SetValue(double val)
    {
        // Do the rotation first, since the spin the translation gizmo along with
        // rotated object
        if (SelectionFlags[(int)SubGizmoIndex.XRot])
        {
            IwAxis2Placement cs = LocalPlacement;
            RotateAboutAxis(val, cs.Origin, cs.XAxis);
        }
        if (SelectionFlags[(int)SubGizmoIndex.YRot])
        {
            IwAxis2Placement cs = LocalPlacement;
            RotateAboutAxis(val, cs.Origin, cs.YAxis);
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZRot])
        {
            IwAxis2Placement cs = LocalPlacement;
            RotateAboutAxis(val, cs.Origin, cs.ZAxis);
        }

        // Filled by DualAxisScaleIsSelected with the index of the component that stays at 1.0.
        int dualAxisScaleIndex = 0;

        // Uniform scale is checked first because picking the dot also sets the X, Y and Z scale
        // flags, which would otherwise send it into the single-axis branch.
        if (ScaleAllIsSelected())
        {
            // Factors near zero are ignored so the object can't collapse; for example a typed
            // 0.005 leaves everything unchanged, and the remaining steps of SetValue do not run.
            if (System.Math.Abs(val) < 0.01)
                return;

            IwAxis2Placement newLocal =
                    new IwAxis2Placement(false);
            // A typed 2 gives a uniform factor of (2,2,2), which becomes both the delta
            // placement's scale and lastScale.
            IwVector3d newScale = new IwVector3d(1.0, 1.0, 1.0) * val;
            IwVector3d moveVec = newScale;
            newLocal.Scale = newScale;
            m_deltaLocalPlacement = newLocal;

            lastScale = newScale;

            if (UpdateGizmoScaleEvent != null)
                UpdateGizmoScaleEvent(BaseEditingNode, moveVec);
        }
        else if (DualAxisScaleIsSelected(out dualAxisScaleIndex))
        {
            if (System.Math.Abs(val) < 0.01)
                return;

            IwAxis2Placement newLocal =
                    new IwAxis2Placement(false);
            IwVector3d newScale = new IwVector3d(1.0, 1.0, 1.0) * val;
            IwVector3d moveVec = newScale;

            // Pins the unselected component: for the XY square the index is 2, so a typed 1.5
            // gives (1.5, 1.5, 1.0).
            if (dualAxisScaleIndex == 0)
            {
                moveVec.x = 1.0;
            }
            else if (dualAxisScaleIndex == 1)
            {
                moveVec.y = 1.0;
            }
            else if (dualAxisScaleIndex == 2)
            {
                moveVec.z = 1.0;
            }
            newLocal.Scale = moveVec;
            m_deltaLocalPlacement = newLocal;

            lastScale = moveVec;

            if (UpdateGizmoScaleEvent != null)
                UpdateGizmoScaleEvent(BaseEditingNode, moveVec);
        }
        else if (ScaleAxisIsSelected())
        {
            if (System.Math.Abs(val) < 0.01)
                return;

            // A canonical unit vector such as (0,1,0), so the arithmetic below changes only that
            // component.
            IwVector3d axis = GetSelectedLocalScaledAxis();

            IwAxis2Placement newLocal =
                    new IwAxis2Placement(false);
            IwVector3d newScale = new(1.0, 1.0, 1.0);
            // Keeps 1.0 on the other axes and puts val on the chosen one: with axis (0,1,0) and
            // val 2 the result is (1,1,1) - (0,1,0) + (0,2,0) = (1,2,1).
            IwVector3d fullValue = newScale - axis + axis * val;

            if (ScaleAllIsSelected())
            {
                fullValue = newScale * val;
            }

            IwVector3d moveVec = fullValue;
            newLocal.Scale = moveVec;
            m_deltaLocalPlacement = newLocal;

            lastScale = fullValue;

            if (UpdateGizmoScaleEvent != null)
                UpdateGizmoScaleEvent(BaseEditingNode, moveVec);
        }

        // Only a single translation axis takes a typed distance; a plane selection counts as two
        // axes and is skipped here.
        if (NumberSelectedAxes() == 1)
        {
            IwVector3d axis = GetSelectedAxisInLocalSpace();
            IwVector3d vec = axis * val;
            // A placement built from a vector acts as a pure translation, here val units along the
            // selected local axis.
            IwAxis2Placement newLocal = new IwAxis2Placement(vec);

            // Applies the step to the placement captured at the previous step, then makes the
            // result the new base, so repeated typed values accumulate.
            m_originalPlacement.TransformAxis2Placement(newLocal, ref m_localPlacement);

            m_originalPlacement = m_localPlacement;
            m_deltaLocalPlacement = newLocal;

            if (UpdateGizmoTranslationEvent != null)
                UpdateGizmoTranslationEvent(BaseEditingNode, vec);
        }
        // Marks the geometry stale so the moved, rotated or scaled gizmo is redrawn.
        Invalidate(ValidationTypes.Geometry);

        if (UpdateTransformGizmoEvent != null)
            UpdateTransformGizmoEvent(BaseEditingNode, this, true);
    }

    /// <summary>
    /// Prepares a drag: snapshots the placement, records the press position as the first previous
    /// mouse point, rebuilds SelectionFlags from the hit, then stores the reference values the
    /// selected mode needs in OnMove.
    /// </summary>
    public override void OnBegin(int x, int y, SelectionHit hit)
    {
        base.OnBegin(x, y, hit);

        m_originalPlacement = m_localPlacement;

        lastMouseX = x; lastMouseY = y;

        // All twenty flags are cleared so nothing from an earlier drag survives into the new
        // selection.
        for (int i = 0; i < SelectionFlags.Size; i++)
        {
            SelectionFlags[i] = false;
        }

        switch (hit.cacheIndex)
        {
            // Nothing selected: the method returns before any rotation, iso rotation or scale
            // state is set up.
            case (int)SubGizmoIndex.None:
                return;

            case (int)SubGizmoIndex.XTrans:
                SelectionFlags[(int)SubGizmoIndex.XTrans] = true;
                break;

            case (int)SubGizmoIndex.YTrans:
                SelectionFlags[(int)SubGizmoIndex.YTrans] = true;
                break;

            case (int)SubGizmoIndex.ZTrans:
                SelectionFlags[(int)SubGizmoIndex.ZTrans] = true;
                break;

            // A plane drag sets both axis flags as well as the plane flag, so NumberSelectedAxes
            // returns 2 and GetNonSelectedAxisInWorldSpace can return the plane's normal.
            case (int)SubGizmoIndex.XYTrans:
                SelectionFlags[(int)SubGizmoIndex.YTrans] = true;
                SelectionFlags[(int)SubGizmoIndex.XTrans] = true;
                SelectionFlags[(int)SubGizmoIndex.XYTrans] = true;
                break;

            case (int)SubGizmoIndex.YZTrans:
                SelectionFlags[(int)SubGizmoIndex.YTrans] = true;
                SelectionFlags[(int)SubGizmoIndex.ZTrans] = true;
                SelectionFlags[(int)SubGizmoIndex.YZTrans] = true;
                break;

            case (int)SubGizmoIndex.ZXTrans:
                SelectionFlags[(int)SubGizmoIndex.ZTrans] = true;
                SelectionFlags[(int)SubGizmoIndex.XTrans] = true;
                SelectionFlags[(int)SubGizmoIndex.ZXTrans] = true;
                break;

            case (int)SubGizmoIndex.XRot:
                SelectionFlags[(int)SubGizmoIndex.XRot] = true;
                break;

            case (int)SubGizmoIndex.YRot:
                SelectionFlags[(int)SubGizmoIndex.YRot] = true;
                break;

            case (int)SubGizmoIndex.ZRot:
                SelectionFlags[(int)SubGizmoIndex.ZRot] = true;
                break;

            case (int)SubGizmoIndex.XRotIso:
                SelectionFlags[(int)SubGizmoIndex.XRotIso] = true;
                break;

            case (int)SubGizmoIndex.YRotIso:
                SelectionFlags[(int)SubGizmoIndex.YRotIso] = true;
                break;

            case (int)SubGizmoIndex.ZRotIso:
                SelectionFlags[(int)SubGizmoIndex.ZRotIso] = true;
                break;

            case (int)SubGizmoIndex.XScale:
                SelectionFlags[(int)SubGizmoIndex.XScale] = true;
                break;

            case (int)SubGizmoIndex.YScale:
                SelectionFlags[(int)SubGizmoIndex.YScale] = true;
                break;

            case (int)SubGizmoIndex.ZScale:
                SelectionFlags[(int)SubGizmoIndex.ZScale] = true;
                break;

            // Uniform scale also flags all three axes, which makes NumberSelectedScaleAxes return
            // 3 and highlights all three bars in SetMeshColor.
            case (int)SubGizmoIndex.XYZScale:
                SelectionFlags[(int)SubGizmoIndex.XYZScale] = true;
                SelectionFlags[(int)SubGizmoIndex.XScale] = true;
                SelectionFlags[(int)SubGizmoIndex.YScale] = true;
                SelectionFlags[(int)SubGizmoIndex.ZScale] = true;
                break;

            // A plane scale also flags its two axes, so ScaleAxisIsSelected is true and both bars
            // are drawn and highlighted during the drag.
            case (int)SubGizmoIndex.XYScale:
                SelectionFlags[(int)SubGizmoIndex.XYScale] = true;
                SelectionFlags[(int)SubGizmoIndex.XScale] = true;
                SelectionFlags[(int)SubGizmoIndex.YScale] = true;
                break;

            case (int)SubGizmoIndex.YZScale:
                SelectionFlags[(int)SubGizmoIndex.YZScale] = true;
                SelectionFlags[(int)SubGizmoIndex.YScale] = true;
                SelectionFlags[(int)SubGizmoIndex.ZScale] = true;
                break;

            case (int)SubGizmoIndex.ZXScale:
                SelectionFlags[(int)SubGizmoIndex.ZXScale] = true;
                SelectionFlags[(int)SubGizmoIndex.XScale] = true;
                SelectionFlags[(int)SubGizmoIndex.ZScale] = true;
                break;
        }

        // Stores where the press ray meets the selected ring's plane in world space; OnMove
        // measures each angle step from this point around the ring's center.
        if (RotationAxisIsSelected())
        {
            IwBSCircle rCircle = CreateSelectedRotationCircle();
            // The arc is built in gizmo coordinates, so it is moved into world space before its
            // plane is intersected with a world ray.
            rCircle.Transform(GetWorldPlacement());

            IwAxis2Placement cs = rCircle.Position;

            IwAxis2Placement NodePlace = LocalPlacement;
            IwVector3d nodeOrigin = LocalPlacement.Origin;

            IwVector3d newPnt, newVec;

            Global.ActiveViewport.CreateWorldSpaceRay64(x, y, out newPnt, out newVec);

            double newParam;
            bool paralell;
            // The plane normal is the arc's Position.ZAxis, which equals the rotation axis;
            // IwAssert.Fails is reached when no intersection is reported.
            if (!IwGeometryUtilities.LinePlaneIntersect(newPnt, newVec,
                                                          cs.Origin, cs.ZAxis,
                                                          out newParam, out paralell))
            {
                IwAssert.Fails();
            }
            IwVector3d newPoint = newPnt + newVec * newParam;

            lastRotPoint = newPoint;

            rCircle.Dispose();
        }

        // Stores the parameter along the world axis of the point closest to the press ray. The
        // current copy changes on every move, while the Orig copy stays fixed as the divisor that
        // turns motion into degrees.
        if (IsoRotationAxisIsSelected())
        {
            IwVector3d origin = GetWorldPlacement().Origin;
            IwVector3d axis = GetSelectedIsoRotationAxisInWorldSpace();
            IwVector3d localAxis = GetSelectedLocalIsoRotationAxis();

            IwAxis2Placement nodePlace = LocalPlacement;

            double gizmoParam, nodeParam;

            IwVector3d newPnt, newVec;
            Global.ActiveViewport.CreateWorldSpaceRay64(x, y, out newPnt, out newVec);

            IwGeometryUtilities.LineLineClosestPoint(origin, axis,
                                                     newPnt, newVec,
                                                     out nodeParam, out gizmoParam);
            lastIsoRotAxisParam = nodeParam;
            lastIsoRotAxisParamOrig = nodeParam;
        }

        // Each scale drag starts from an identity lastScale, so GetLastScale reports (1,1,1) until
        // the first move.
        if (ScaleAxisIsSelected())
        {
            lastScale = new IwVector3d(1.0, 1.0, 1.0);
        }
    }

    /// <summary>
    /// Return the number of axes in the gizmo that are selected
    /// </summary>
    public int NumberSelectedAxes()
    {
        // Counts only the three translation-axis flags: a single arrow gives 1, a plane handle
        // gives 2, and rotation or scale selections give 0.
        int count = 0;

        if (SelectionFlags[(int)SubGizmoIndex.XTrans])
            count++;

        if (SelectionFlags[(int)SubGizmoIndex.YTrans])
            count++;

        if (SelectionFlags[(int)SubGizmoIndex.ZTrans])
            count++;

        return count;
    }

    /// <summary>
    /// True for a drag on the X arrow and also for the XY or ZX plane handles, since OnBegin sets
    /// the X flag for those too.
    /// </summary>
    public bool IsXTransformSelected()
    {
        if (SelectionFlags[(int)SubGizmoIndex.XTrans])
        {
            return true;
        }
        return false;
    }

    public bool IsYTransformSelected()
    {
        if (SelectionFlags[(int)SubGizmoIndex.YTrans])
        {
            return true;
        }
        return false;
    }

    public bool IsZTransformSelected()
    {
        if (SelectionFlags[(int)SubGizmoIndex.ZTrans])
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uniform scale returns 3 straight away; otherwise each scale bar flag adds 1, so a plane
    /// square gives 2 and a single bar gives 1.
    /// </summary>
    public int NumberSelectedScaleAxes()
    {
        if (SelectionFlags[(int)SubGizmoIndex.XYZScale])
        {
            return 3;
        }

        int count = 0;

        if (SelectionFlags[(int)SubGizmoIndex.XScale])
            count++;

        if (SelectionFlags[(int)SubGizmoIndex.YScale])
            count++;

        if (SelectionFlags[(int)SubGizmoIndex.ZScale])
            count++;

        return count;
    }

    /// <summary>
    /// Expects exactly one translation axis and asserts otherwise. Axes are checked in X, Y, Z
    /// order, and a zero vector is returned when none is set.
    /// </summary>
    public IwVector3d GetSelectedAxisInWorldSpace()
    {
        if (NumberSelectedAxes() != 1)
        {
            IwAssert.Fails();
        }
        if (SelectionFlags[(int)SubGizmoIndex.XTrans])
        {
            return GetWorldPlacement().XAxis;
        }
        if (SelectionFlags[(int)SubGizmoIndex.YTrans])
        {
            return GetWorldPlacement().YAxis;
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZTrans])
        {
            return GetWorldPlacement().ZAxis;
        }
        return new IwVector3d();
    }

    /// <summary>
    /// Same as the world-space variant but reads LocalPlacement, which is the frame in which
    /// translation steps are applied to m_localPlacement.
    /// </summary>
    public IwVector3d GetSelectedAxisInLocalSpace()
    {
        if (NumberSelectedAxes() != 1)
        {
            IwAssert.Fails();
        }
        if (SelectionFlags[(int)SubGizmoIndex.XTrans])
        {
            return LocalPlacement.XAxis;
        }
        if (SelectionFlags[(int)SubGizmoIndex.YTrans])
        {
            return LocalPlacement.YAxis;
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZTrans])
        {
            return LocalPlacement.ZAxis;
        }
        return new IwVector3d();
    }

    /// <summary>
    /// Returns a canonical unit vector rather than a placement axis, because the scale is written
    /// component by component, as in (1, 1+d, 1) for the Y bar.
    /// </summary>
    public IwVector3d GetSelectedLocalScaledAxis()
    {
        if (NumberSelectedScaleAxes() != 1)
        {
            IwAssert.Fails();
        }
        if (SelectionFlags[(int)SubGizmoIndex.XScale])
        {
            return new IwVector3d(1.0, 0, 0);
        }
        if (SelectionFlags[(int)SubGizmoIndex.YScale])
        {
            return new IwVector3d(0, 1.0, 0);
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZScale])
        {
            return new IwVector3d(0, 0, 1.0);
        }
        return new IwVector3d();
    }

    /// <summary>
    /// Gives the world direction of the chosen scale bar; OnMove projects the original and current
    /// mouse rays onto it to measure stretch.
    /// </summary>
    public IwVector3d GetSelectedScaleAxisInWorldSpace()
    {
        if (NumberSelectedScaleAxes() != 1)
        {
            IwAssert.Fails();
        }
        if (SelectionFlags[(int)SubGizmoIndex.XScale])
        {
            return GetWorldPlacement().XAxis;
        }
        if (SelectionFlags[(int)SubGizmoIndex.YScale])
        {
            return GetWorldPlacement().YAxis;
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZScale])
        {
            return GetWorldPlacement().ZAxis;
        }
        return new IwVector3d();
    }

    /// <summary>
    /// Unlike the translation getters, no count check is made; with no iso bar selected this
    /// returns the zero vector.
    /// </summary>
    public IwVector3d GetSelectedLocalIsoRotationAxis()
    {
        if (SelectionFlags[(int)SubGizmoIndex.XRotIso])
        {
            return new IwVector3d(1.0, 0, 0);
        }
        if (SelectionFlags[(int)SubGizmoIndex.YRotIso])
        {
            return new IwVector3d(0, 1.0, 0);
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZRotIso])
        {
            return new IwVector3d(0, 0, 1.0);
        }
        return new IwVector3d();
    }

    /// <summary>
    /// Gives the world line along which OnBegin and OnMove find the closest point to the mouse ray
    /// for iso rotation.
    /// </summary>
    public IwVector3d GetSelectedIsoRotationAxisInWorldSpace()
    {
        if (SelectionFlags[(int)SubGizmoIndex.XRotIso])
        {
            return GetWorldPlacement().XAxis;
        }
        if (SelectionFlags[(int)SubGizmoIndex.YRotIso])
        {
            return GetWorldPlacement().YAxis;
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZRotIso])
        {
            return GetWorldPlacement().ZAxis;
        }
        return new IwVector3d();
    }

    /// <summary>
    /// Used by OnBegin and OnMove to choose the linear-drag rotation path.
    /// </summary>
    public bool IsoRotationAxisIsSelected()
    {
        if (SelectionFlags[(int)SubGizmoIndex.XRotIso])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.YRotIso])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZRotIso])
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Used by OnBegin and OnMove to choose the ring-drag rotation path.
    /// </summary>
    public bool RotationAxisIsSelected()
    {
        if (SelectionFlags[(int)SubGizmoIndex.XRot])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.YRot])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZRot])
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// axisIndex names the component held at 1.0: the XY square gives 2 (Z), YZ gives 0 (X), and ZX
    /// gives 1 (Y). When false it is left at 0, so callers must check the return value first.
    /// </summary>
    public bool DualAxisScaleIsSelected(out int axisIndex)
    {
        axisIndex = 0;
        if (SelectionFlags[(int)SubGizmoIndex.XYScale])
        {
            axisIndex = 2;
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.YZScale])
        {
            axisIndex = 0;
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZXScale])
        {
            axisIndex = 1;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only the uniform dot's own flag is tested; the axis flags it also sets are ignored here.
    /// </summary>
    public bool ScaleAllIsSelected()
    {
        if (SelectionFlags[(int)SubGizmoIndex.XYZScale])
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Also true while a plane square or the uniform dot is dragged, because OnBegin sets the
    /// matching axis flags too.
    /// </summary>
    public bool ScaleAxisIsSelected()
    {
        if (SelectionFlags[(int)SubGizmoIndex.XScale])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.YScale])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZScale])
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears indices 1 to 19 and leaves the None slot untouched.
    /// </summary>
    public override void ClearSelections()
    {
        SelectionFlags[(int)SubGizmoIndex.XRot] = false;
        SelectionFlags[(int)SubGizmoIndex.YRot] = false;
        SelectionFlags[(int)SubGizmoIndex.ZRot] = false;

        SelectionFlags[(int)SubGizmoIndex.XScale] = false;
        SelectionFlags[(int)SubGizmoIndex.YScale] = false;
        SelectionFlags[(int)SubGizmoIndex.ZScale] = false;
        SelectionFlags[(int)SubGizmoIndex.XYZScale] = false;
        SelectionFlags[(int)SubGizmoIndex.XYScale] = false;
        SelectionFlags[(int)SubGizmoIndex.YZScale] = false;
        SelectionFlags[(int)SubGizmoIndex.ZXScale] = false;

        SelectionFlags[(int)SubGizmoIndex.XTrans] = false;
        SelectionFlags[(int)SubGizmoIndex.YTrans] = false;
        SelectionFlags[(int)SubGizmoIndex.ZTrans] = false;
        SelectionFlags[(int)SubGizmoIndex.XYTrans] = false;
        SelectionFlags[(int)SubGizmoIndex.YZTrans] = false;
        SelectionFlags[(int)SubGizmoIndex.ZXTrans] = false;

        SelectionFlags[(int)SubGizmoIndex.XRotIso] = false;
        SelectionFlags[(int)SubGizmoIndex.YRotIso] = false;
        SelectionFlags[(int)SubGizmoIndex.ZRotIso] = false;
    }

    /// <summary>
    /// Sets the three translation flags from outside a drag. A true flag also makes that arrow
    /// visible, while false leaves its visibility as it was.
    /// </summary>
    public void SetTransformSelections(bool xSelected, bool ySelected, bool zSelected)
    {
        SelectionFlags[(int)SubGizmoIndex.XTrans] = xSelected;
        SelectionFlags[(int)SubGizmoIndex.YTrans] = ySelected;
        SelectionFlags[(int)SubGizmoIndex.ZTrans] = zSelected;

        if (SelectionFlags[(int)SubGizmoIndex.XTrans])
        {
            XTrans.Visible = true;
        }

        if (SelectionFlags[(int)SubGizmoIndex.YTrans])
        {
            YTrans.Visible = true;
        }

        if (SelectionFlags[(int)SubGizmoIndex.ZTrans])
        {
            ZTrans.Visible = true;
        }

    }

    /// <summary>
    /// True when any handle flag from 1 to 19 is set, including the extra axis flags set for plane
    /// and uniform selections.
    /// </summary>
    public override bool IsAnythingInGizmoSelected()
    {
        if (SelectionFlags[(int)SubGizmoIndex.XRotIso])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.YRotIso])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZRotIso])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.XRot])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.YRot])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZRot])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.XScale])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.YScale])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZScale])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.XYZScale])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.XYScale])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.YZScale])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZXScale])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.XTrans])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.YTrans])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZTrans])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.XYTrans])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.YZTrans])
        {
            return true;
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZXTrans])
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds a 60° arc from 15° to 75° of radius Radius * 3.5 in the plane perpendicular to the
    /// axis, then turns it in 90° steps so it sits between the displayed halves of the other two
    /// axes. For X, 0° is along Y and 90° along Z; with only Y flipped the arc becomes 105° to
    /// 165°, between +Z and -Y.
    /// </summary>
    public IwBSCircle CreateRotationCircle(IwAxisType axis)
    {
        float circleRadiusInPixels = (float)(Global.PlatformSettings.GizmoSize * OnePixelSize) / 2.0f;
        // With a start offset of 0 every arc is centered on the gizmo origin.
        double startPos = 0.0;

        // Resets the multiplier used as the ring radius on every call, so all three rings share
        // the radius 3.5 * Radius.
        rotationRad = 3.5;

        if (axis == IwAxisType.XAxis)
        {
            double startAng = 15.0;
            double endAng = 75.0;
            if (displayNegYTrans && !displayNegZTrans)
            {
                startAng += 90; endAng += 90;
            }
            else if (displayNegYTrans && displayNegZTrans)
            {
                startAng += 180; endAng += 180;
            }
            else if (!displayNegYTrans && displayNegZTrans)
            {
                startAng += 270; endAng += 270;
            }

            // Y and Z span the arc's plane, so its Position.ZAxis, which OnBegin and OnMove use as
            // the plane normal, is the X rotation axis.
            return new IwBSCircle(IwVector3d.Zero + IwVector3d.UnitX * startPos,
                                  IwVector3d.UnitY, IwVector3d.UnitZ,
                                  new IwExtent1d(startAng, endAng),
                                  Radius * rotationRad);
        }

        if (axis == IwAxisType.YAxis)
        {
            double startAng = 15.0;
            double endAng = 75.0;

            if (displayNegZTrans && !displayNegXTrans)
            {
                startAng += 90; endAng += 90;
            }
            else if (displayNegZTrans && displayNegXTrans)
            {
                startAng += 180; endAng += 180;
            }
            else if (!displayNegZTrans && displayNegXTrans)
            {
                startAng += 270; endAng += 270;
            }

            // Z gives 0° and X gives 90°, which puts the Y axis along the arc's normal.
            return new IwBSCircle(IwVector3d.Zero + IwVector3d.UnitY * startPos,
                                  IwVector3d.UnitZ, IwVector3d.UnitX,
                                  new IwExtent1d(startAng, endAng),
                                  Radius * rotationRad);
        }

        if (axis == IwAxisType.ZAxis)
        {
            double startAng = 15.0;
            double endAng = 75.0;
            if (displayNegXTrans && !displayNegYTrans)
            {
                startAng += 90; endAng += 90;
            }
            else if (displayNegXTrans && displayNegYTrans)
            {
                startAng += 180; endAng += 180;
            }
            else if (!displayNegXTrans && displayNegYTrans)
            {
                startAng += 270; endAng += 270;
            }


            // X gives 0° and Y gives 90°, which puts the Z axis along the arc's normal.
            return new IwBSCircle(IwVector3d.Zero + IwVector3d.UnitZ * startPos,
                                  IwVector3d.UnitX, IwVector3d.UnitY,
                                  new IwExtent1d(startAng, endAng),
                                  Radius * rotationRad);
        }

        // Reached for any other axis type; the caller then receives null.
        IwAssert.Fails();
        return null;
    }

    /// <summary>
    /// These multipliers of Radius lay out the handles radially: arrows start at 0.35, plane
    /// handles span 0.9 to 1.5, scale bars 2.8 to 3.5, rings have radius 3.5, and iso bars span 3.8
    /// to 4.2. With Radius 10 a scale bar runs from 28 to 35 along its axis.
    /// </summary>
    private double startTransPos = 0.35;
    private double startDualPos = 0.9;
    private double endDualPos = 1.5;
    private double startScalePos = 2.8;
    private double endScalePos = 3.5;
    private double rotationRad = 3.5;

    private double startIsoRotPos = 3.8;
    private double endIsoRotPos = 4.2;
    /// <summary>
    /// Picks the arc for the first ring flag set, in X, Y, Z order; callers dispose the returned
    /// circle.
    /// </summary>
    public IwBSCircle CreateSelectedRotationCircle()
    {
        if (SelectionFlags[(int)SubGizmoIndex.XRot])
        {
            return CreateRotationCircle(IwAxisType.XAxis);
        }
        if (SelectionFlags[(int)SubGizmoIndex.YRot])
        {
            return CreateRotationCircle(IwAxisType.YAxis);
        }
        if (SelectionFlags[(int)SubGizmoIndex.ZRot])
        {
            return CreateRotationCircle(IwAxisType.ZAxis);
        }
        IwAssert.Fails();
        return null;
    }

    /// <summary>
    /// Get the relevant cursor for the gizmo
    /// </summary>
    public override Cursor GetGizmoCursor()
    {
        // The uniform and plane scale modes follow vertical mouse motion (OriginalY - y in
        // OnMove), so they get a vertical resize cursor; every other mode gets a hand.
        if (SelectionFlags[(int)SubGizmoIndex.XYZScale] ||
             SelectionFlags[(int)SubGizmoIndex.XYScale] ||
             SelectionFlags[(int)SubGizmoIndex.YZScale] ||
             SelectionFlags[(int)SubGizmoIndex.ZXScale])
        {
            // The cursor is looked up once and cached in myCursor.
            if (myCursor == null)
            {
                myCursor = Cursors.SizeNS;
            }
            return myCursor;
        }
        else
        {
            return Cursors.Hand;
        }
    }

    /// <summary>
    /// Return the world space axis that is not selected
    /// </summary>
    public IwVector3d GetNonSelectedAxisInWorldSpace()
    {
        // Expects a plane translation, where exactly two axis flags are set, and returns the third
        // world axis as the plane's normal; for the XY handle that is the Z axis.
        if (NumberSelectedAxes() != 2)
        {
            IwAssert.Fails();
        }

        if (!SelectionFlags[(int)SubGizmoIndex.XTrans])
        {
            return GetWorldPlacement().XAxis;
        }

        if (!SelectionFlags[(int)SubGizmoIndex.YTrans])
        {
            return GetWorldPlacement().YAxis;
        }

        if (!SelectionFlags[(int)SubGizmoIndex.ZTrans])
        {
            return GetWorldPlacement().ZAxis;
        }
        return new IwVector3d();
    }

    // Set the visibility of the individual components of the gizmo
    public void SetComponentVisibility(bool mouseIsDown, bool enableGizmoEditing)
    {
        // While the mouse is down every handle is hidden except those of the active selection. The
        // arrows and the center dot stay visible when ForceOriginVisible is set. With editing
        // disabled, everything but the arrows and the center dot is turned off.
        EnableGizmoEditing = enableGizmoEditing;

        // Get default component visibility
        XRotIso.Visible = !mouseIsDown;
        YRotIso.Visible = !mouseIsDown;
        ZRotIso.Visible = !mouseIsDown;

        XRot.Visible = !mouseIsDown;
        YRot.Visible = !mouseIsDown;
        ZRot.Visible = !mouseIsDown;

        XScale.Visible = !mouseIsDown;
        YScale.Visible = !mouseIsDown;
        ZScale.Visible = !mouseIsDown;

        XYZScale.Visible = !mouseIsDown || ForceOriginVisible;

        if (XYScale == null)
        {
            CreateGizmoMesh();
        }

        XYScale.Visible = !mouseIsDown;
        YZScale.Visible = !mouseIsDown;
        ZXScale.Visible = !mouseIsDown;

        XTrans.Visible = !mouseIsDown || ForceOriginVisible;
        YTrans.Visible = !mouseIsDown || ForceOriginVisible;
        ZTrans.Visible = !mouseIsDown || ForceOriginVisible;
        XYTrans.Visible = !mouseIsDown;
        YZTrans.Visible = !mouseIsDown;
        ZXTrans.Visible = !mouseIsDown;

        if (mouseIsDown)
        {
            // Dragging an iso bar reveals the ring of the same axis rather than the bar itself, so
            // the user sees the rotation plane during the drag.
            if (SelectionFlags[(int)SubGizmoIndex.XRotIso]) { XRot.Visible = true; }
            if (SelectionFlags[(int)SubGizmoIndex.YRotIso]) { YRot.Visible = true; }
            if (SelectionFlags[(int)SubGizmoIndex.ZRotIso]) { ZRot.Visible = true; }

            if (SelectionFlags[(int)SubGizmoIndex.XRot]) { XRot.Visible = true; }
            if (SelectionFlags[(int)SubGizmoIndex.YRot]) { YRot.Visible = true; }
            if (SelectionFlags[(int)SubGizmoIndex.ZRot]) { ZRot.Visible = true; }

            if (SelectionFlags[(int)SubGizmoIndex.XScale]) { XScale.Visible = true; }
            if (SelectionFlags[(int)SubGizmoIndex.YScale]) { YScale.Visible = true; }
            if (SelectionFlags[(int)SubGizmoIndex.ZScale]) { ZScale.Visible = true; }
            // Uniform scale also keeps all three bars visible, matching the flags OnBegin set for
            // it.
            if (SelectionFlags[(int)SubGizmoIndex.XYZScale])
            {
                XYZScale.Visible = true;
                XScale.Visible = true;
                YScale.Visible = true;
                ZScale.Visible = true;
            }
            if (SelectionFlags[(int)SubGizmoIndex.XYScale])
            {
                XScale.Visible = true;
                YScale.Visible = true;
                XYScale.Visible = true;
            }
            if (SelectionFlags[(int)SubGizmoIndex.YZScale])
            {
                YScale.Visible = true;
                ZScale.Visible = true;
                YZScale.Visible = true;
            }
            if (SelectionFlags[(int)SubGizmoIndex.ZXScale])
            {
                XScale.Visible = true;
                ZScale.Visible = true;
                ZXScale.Visible = true;
            }

            if (SelectionFlags[(int)SubGizmoIndex.XTrans]) { XTrans.Visible = true; }
            if (SelectionFlags[(int)SubGizmoIndex.YTrans]) { YTrans.Visible = true; }
            if (SelectionFlags[(int)SubGizmoIndex.ZTrans]) { ZTrans.Visible = true; }

            if (SelectionFlags[(int)SubGizmoIndex.ZXTrans]) { ZXTrans.Visible = true; }
            if (SelectionFlags[(int)SubGizmoIndex.YZTrans]) { YZTrans.Visible = true; }
            if (SelectionFlags[(int)SubGizmoIndex.XYTrans]) { XYTrans.Visible = true; }
        }

        // If editing is not currently enabled turn off all the components except for
        // the origin
        if (!enableGizmoEditing)
        {
            // This runs after the mouse-down rules, so a disabled gizmo hides handles even if they
            // are part of the current selection.
            XRotIso.Visible = false;
            YRotIso.Visible = false;
            ZRotIso.Visible = false;
            XRot.Visible = false;
            YRot.Visible = false;
            ZRot.Visible = false;
            XScale.Visible = false;
            YScale.Visible = false;
            ZScale.Visible = false;
            // The center dot is forced visible here regardless of mouse state.
            XYZScale.Visible = true;

            if (XYScale == null)
            {
                CreateGizmoMesh();
            }

            XYScale.Visible = false;
            YZScale.Visible = false;
            ZXScale.Visible = false;

            XTrans.Visible = !mouseIsDown || ForceOriginVisible;
            YTrans.Visible = !mouseIsDown || ForceOriginVisible;
            ZTrans.Visible = !mouseIsDown || ForceOriginVisible;
            XYTrans.Visible = false;
            YZTrans.Visible = false;
            ZXTrans.Visible = false;
        }
    }

    /// <summary>
    /// Handles one drag step. Three rays are built: through the press point, the previous mouse
    /// point and the current one. Translation, scale and rotation branches each turn these into an
    /// increment. lastMouseX/Y is updated only at the end, so an early return measures the next
    /// step from the older position.
    /// </summary>
    public override void OnMove(int x, int y, double t)
    {
        if (!EnableGizmoEditing)
        {
            return;
        }
        base.OnMove(x, y, t);

        // Acceleration is reset to 1.0 on every move, so the multiplications by it below leave the
        // movement unchanged.
        GizmoContainer.Acceleration = 1.0;
        GizmoContainer.EditOffset = false;

        Viewport cdw = Global.ActiveViewport;

        IwVector3d origPnt, origVec;
        cdw.CreateWorldSpaceRay64(OriginalX, OriginalY, out origPnt, out origVec);

        IwVector3d oldPnt, oldVec;
        cdw.CreateWorldSpaceRay64(lastMouseX, lastMouseY, out oldPnt, out oldVec);

        IwVector3d newPnt, newVec;
        cdw.CreateWorldSpaceRay64(x, y, out newPnt, out newVec);

        // For a single arrow the movement is the change in the closest-point parameter on the axis
        // between the previous and current rays, taken along the local axis. Going from parameter
        // 2 to 3 moves one unit.
        if (NumberSelectedAxes() == 1)
        {
            IwVector3d origin = GetWorldPlacement().Origin;
            IwVector3d axis = GetSelectedAxisInWorldSpace();
            IwVector3d localAxis = GetSelectedAxisInLocalSpace();

            double gizmoParam1, gizmoParam2;

            IwGeometryUtilities.LineLineClosestPoint(origin, axis,
                                                     oldPnt, oldVec,
                                                     out gizmoParam1, out gizmoParam2);
            IwVector3d oldPoint = gizmoParam1 * localAxis;


            double gizmoParam3;
            IwGeometryUtilities.LineLineClosestPoint(origin, axis,
                                                     newPnt, newVec,
                                                     out gizmoParam3, out gizmoParam2);
            IwVector3d newPoint = gizmoParam3 * localAxis;

            IwVector3d movementVector;
            movementVector = newPoint - oldPoint;
            movementVector *= GizmoContainer.Acceleration;

            // In sensitive mode every step is divided by SensitiveTransformFactor; with a factor
            // of 10 a one-unit drag moves 0.1.
            bool useSensitiveTransforms = Global.OpenContext.UseSensitiveTransforms;
            if (useSensitiveTransforms)
            {
                movementVector /= Global.OpenContext.SensitiveTransformFactor;
            }

            // The readout total grows when the drag moves outward from the origin and shrinks when
            // it moves back, using the step's length as its size.
            if (oldPoint.Length() > newPoint.Length())
            {
                totalAxisMove -= movementVector.Length();
            }
            else
            {
                totalAxisMove += movementVector.Length();
            }

            // A pure translation placement for this step. It is applied to the previous placement,
            // the result becomes the new base, and the delta keeps only this step, so steps add up
            // without drifting from the press point.
            IwAxis2Placement newLocal = new IwAxis2Placement(movementVector);

            m_originalPlacement.TransformAxis2Placement(newLocal, ref m_localPlacement);

            m_originalPlacement = m_localPlacement;
            m_deltaLocalPlacement = newLocal;

            if (UpdateGizmoTranslationEvent != null)
                UpdateGizmoTranslationEvent (BaseEditingNode, movementVector);

            // Shows the signed running distance next to the cursor.
            GlobalCore.UICallback.ShowInInfoDisplayNearCursor(
                totalAxisMove, UICallbackClass.UnitType.None);
        }
        else  if (NumberSelectedAxes() == 2)
        {
            IwVector3d origin = GetWorldPlacement().Origin;
            // A plane drag moves within the plane through the gizmo origin whose normal is the
            // unselected axis.
            IwVector3d axis = GetNonSelectedAxisInWorldSpace();

            double oldParam, newParam;
            bool paralell;

            // Oldpoint points are in World Space
            if (!IwGeometryUtilities.LinePlaneIntersect(oldPnt, oldVec,
                                                          origin, axis,
                                                          out oldParam, out paralell))
            {
                return;
            }
            if (paralell)
            {
                return;
            }

            if (!IwGeometryUtilities.LinePlaneIntersect(newPnt, newVec,
                                                          origin, axis,
                                                          out newParam, out paralell))
            {
                return;
            }
            if (paralell)
            {
                return;
            }

            // Oldpoint and newpoints are in Gizmo Space
            IwVector3d oldPoint = oldPnt + oldVec * oldParam;
            IwVector3d newPoint = newPnt + newVec * newParam;

            //make new points relative to the Matrix
            IwAxis2Placement matrix = NodePlacement.Invert();
            IwVector3d newPoint2 = matrix.TransformPoint(newPoint);
            IwVector3d oldPoint2 = matrix.TransformPoint(oldPoint);

            IwVector3d movementVector = newPoint2 - oldPoint2;
            movementVector *= GizmoContainer.Acceleration;
            totalDualAxisMove += movementVector;

            bool useSensitiveTransforms = Global.OpenContext.UseSensitiveTransforms;
            if (useSensitiveTransforms)
            {
                movementVector /= Global.OpenContext.SensitiveTransformFactor;
            }

            IwAxis2Placement newLocal = new IwAxis2Placement(movementVector);

            m_originalPlacement.TransformAxis2Placement(newLocal, ref m_localPlacement);

            m_originalPlacement = m_localPlacement;
            m_deltaLocalPlacement = newLocal;

            if (UpdateGizmoTranslationEvent != null)
                UpdateGizmoTranslationEvent (BaseEditingNode, movementVector);
        }

        int axisIndex;
        // Uniform and plane scale use vertical mouse distance from the press point, so the factor
        // is absolute for the whole drag. Moving up 250 pixels gives di 0.5 and a factor of 1.5;
        // moving down 500 pixels gives -1, which the clamp raises to -0.99.
        if (ScaleAllIsSelected() || DualAxisScaleIsSelected(out axisIndex))
        {
            IwVector3d origin = GetWorldPlacement().Origin;

            double di = (OriginalY - y) * 1.0 / 500.0;

            bool sensitiveTransforms = Global.OpenContext.UseSensitiveTransforms;
            if (sensitiveTransforms)
            {
                di /= Global.OpenContext.SensitiveTransformFactor;
            }

            // The clamp keeps the factor at 0.01 or more, so the scale never reaches zero or turns
            // negative.
            if (di < -0.99)
            {
                di = -0.99;
            }

            IwAxis2Placement newLocal = new IwAxis2Placement(false);
            IwVector3d newScale = new IwVector3d(1.0, 1.0, 1.0) + new IwVector3d(1.0, 1.0, 1.0) * di;
            totalScaleValue = 1.0 + di;
            IwVector3d moveVec = newScale;

            // Plane scale pins the third component: the XY square with di 0.5 produces (1.5, 1.5,
            // 1.0).
            if (DualAxisScaleIsSelected(out axisIndex))
            {
                if (axisIndex == 0)
                {
                    moveVec.x = 1.0;
                }
                else if (axisIndex == 1)
                {
                    moveVec.y = 1.0;
                }
                else if (axisIndex == 2)
                {
                    moveVec.z = 1.0;
                }
            }
            // Scale only sets the delta placement and lastScale; m_localPlacement is not changed,
            // so the gizmo itself keeps its size while the callback scales the node.
            newLocal.Scale = moveVec;
            m_deltaLocalPlacement = newLocal;

            lastScale = moveVec;

            if (UpdateGizmoScaleEvent != null)
                UpdateGizmoScaleEvent(BaseEditingNode, moveVec);

            GlobalCore.UICallback.ShowInInfoDisplayNearCursor(
                totalScaleValue, UICallbackClass.UnitType.None);

        }
        else if (ScaleAxisIsSelected())
        {
            // Single-axis scale compares where the press ray and the current ray meet the world
            // scale axis, so the factor stays relative to the press point for the whole drag.
            IwVector3d origin = GetWorldPlacement().Origin;

            IwVector3d axis = GetSelectedScaleAxisInWorldSpace();
            IwVector3d localAxis = GetSelectedLocalScaledAxis();

            double gizmoParamOrig, gizmoParamOther;

            IwGeometryUtilities.LineLineClosestPoint(origin, axis, origPnt, origVec,
                                                     out gizmoParamOrig, out gizmoParamOther);

            double gizmoParamNew;
            IwGeometryUtilities.LineLineClosestPoint(origin, axis, newPnt, newVec,
                                                     out gizmoParamNew, out gizmoParamOther);
            IwAxis2Placement cs = new IwAxis2Placement(IwVector3d.Zero,
                                                        GetWorldPlacement().XAxis,
                                                        GetWorldPlacement().YAxis);

            IwVector3d newScale = new IwVector3d(1.0, 1.0, 1.0);

            // The relative stretch is divided by 4 to soften it: a press at parameter 30 and a
            // current parameter of 42 give (12/30)/4 = 0.1, so X scales by 1.1. A handle shown on
            // the negative side gives -30 and -42, which yields the same 0.1.
            double di = (gizmoParamNew - gizmoParamOrig) / gizmoParamOrig;
            di = di / 4.0; // scale it down a little

            bool useSensitiveTransforms = Global.OpenContext.UseSensitiveTransforms;
            if (useSensitiveTransforms)
            {
                di /= Global.OpenContext.SensitiveTransformFactor;
            }

            // As with uniform scale, the factor is kept at 0.01 or more.
            if (di <= -0.99)
            {
                di = -0.99;
            }

            IwVector3d scale = IwVector3d.Zero;
            scale = new IwVector3d(1.0, 1.0, 1.0) + localAxis * di;
            totalScaleValue = 1.0 + di;
            IwVector3d moveVec = scale;

            // Because cs carries the gizmo's world X and Y directions, the per-component factors
            // act along the gizmo's own axes.
            cs.Scale = moveVec;  //local to the current placement

            m_deltaLocalPlacement = cs;

            lastScale = scale;

            if (UpdateGizmoScaleEvent != null)
                UpdateGizmoScaleEvent(BaseEditingNode, moveVec);

            GlobalCore.UICallback.ShowInInfoDisplayNearCursor(
                totalScaleValue, UICallbackClass.UnitType.None);

        }

        // Ring rotation measures the signed angle around the ring normal between the previous and
        // current hits on the ring's plane. It then snaps the running total and turns the node
        // only by the part of the snapped total not yet applied.
        if (RotationAxisIsSelected())
        {
            IwBSCircle rCircle = CreateSelectedRotationCircle();
            IwAxis2Placement matrix = NodePlacement.Invert();

            IwAxis2Placement NodePlace = LocalPlacement;

            // The arc is built in gizmo coordinates and transformed so its center and normal are
            // in world space, matching the world-space mouse ray.
            rCircle.Transform(GetWorldPlacement());

            IwAxis2Placement cs = rCircle.Position;

            IwVector3d newPnt2;

            double gizmoParam;
            bool paralell;
            newPnt2 = cs.Origin;
            // If the ray does not meet the ring's plane the step is skipped, and lastRotPoint
            // keeps its previous value.
            if (!IwGeometryUtilities.LinePlaneIntersect(newPnt, newVec,
                                                          newPnt2, cs.ZAxis,
                                                          out gizmoParam, out paralell))
            {
                return;
            }
            IwVector3d newPoint = newPnt + newVec * gizmoParam;

            IwVector3d newPointVec = newPnt2 - newPoint;
            IwVector3d oldPointVec = newPnt2 - lastRotPoint;
            // lastRotPoint advances on every successful step, even when snapping applies no
            // rotation, so the raw angle keeps accumulating in totalRotationAngle.
            lastRotPoint = newPoint;

            double moveAngle = cs.ZAxis.CCWAngleBetweenInDegrees(oldPointVec, newPointVec);

            if (Global.OpenContext.UseSensitiveTransforms)
            {
                double val = (double)AngleLockDivide / Global.OpenContext.SensitiveTransformFactor;
                lockedTotalAngle = SnapAngle(
                    (totalRotationAngle + moveAngle)/Global.OpenContext.SensitiveTransformFactor, val);
            }
            else
            {
                lockedTotalAngle = SnapAngle(totalRotationAngle + moveAngle, AngleLockDivide);
            }

            // deltaAngle is the snapped total minus what has already been applied: if the snapped
            // total is 30 and 15 was applied earlier, the node turns 15 more and
            // snappedRotationAngle becomes 30.
            deltaAngle = lockedTotalAngle - snappedRotationAngle;
            totalRotationAngle += moveAngle;

            // The rotation axis comes from the local placement: Z by default, replaced by X or Y
            // when that ring is selected.
            IwVector3d axis = NodePlace.ZAxis;

            if (SelectionFlags[(int)SubGizmoIndex.XRot])
                axis = NodePlace.XAxis;

            if (SelectionFlags[(int)SubGizmoIndex.YRot])
                axis = NodePlace.YAxis;

            GlobalCore.UICallback.ShowInInfoDisplayNearCursor(
                lockedTotalAngle, UICallbackClass.UnitType.Angle);

            // With no snapped change, the method returns before RotateAboutAxis, before
            // lastMouseX/Y are updated and before the final callback.
            if (deltaAngle == 0.0)
            {
                return;
            }

            RotateAboutAxis(deltaAngle, NodePlace.Origin, axis);
            snappedRotationAngle += deltaAngle;
            rCircle.Dispose();
        }

        // Iso rotation turns linear motion along a bar into degrees: the change in the
        // closest-point parameter is divided by the parameter at the press and multiplied by 45.
        // With a press parameter of 40, moving 8 units outward gives (8/40) * 45 = 9°, which then
        // goes through the same snapping as the rings.
        if (IsoRotationAxisIsSelected())
        {
            IwVector3d origin = GetWorldPlacement().Origin;
            IwVector3d axis = GetSelectedIsoRotationAxisInWorldSpace();
            IwVector3d localAxis = GetSelectedLocalIsoRotationAxis();

            IwAxis2Placement nodePlace = LocalPlacement;

            double gizmoParam, nodeParam;
            IwGeometryUtilities.LineLineClosestPoint(origin, axis, newPnt, newVec,
                                                     out nodeParam, out gizmoParam);
            IwVector3d gizmoPoint = origin + nodeParam * axis;

            double moveAngle = nodeParam - lastIsoRotAxisParam;
            // The divisor is the press parameter stored in OnBegin, so dragging out by as far
            // again as the press point was from the origin rotates 45°.
            moveAngle = (moveAngle / lastIsoRotAxisParamOrig) * 45.0;
            lastIsoRotAxisParam = nodeParam;

            if (Global.OpenContext.UseSensitiveTransforms)
            {
                double val = (double)AngleLockDivide / Global.OpenContext.SensitiveTransformFactor;
                lockedTotalAngle = SnapAngle(
                    totalRotationAngle + (moveAngle/Global.OpenContext.SensitiveTransformFactor), val);
            }
            else
            {
                lockedTotalAngle = SnapAngle(totalRotationAngle + moveAngle, AngleLockDivide);
            }

            deltaAngle = lockedTotalAngle - snappedRotationAngle;
            totalRotationAngle += moveAngle;

            // The rotation is applied about the local axis matching the selected bar, pivoting on
            // the local origin.
            IwVector3d axis2 = nodePlace.ZAxis;

            if (SelectionFlags[(int)SubGizmoIndex.XRotIso])
                axis2 = nodePlace.XAxis;

            if (SelectionFlags[(int)SubGizmoIndex.YRotIso])
                axis2 = nodePlace.YAxis;

            GlobalCore.UICallback.ShowInInfoDisplayNearCursor(
                lockedTotalAngle, UICallbackClass.UnitType.Angle);

            if (deltaAngle == 0.0)
            {
                return;
            }

            RotateAboutAxis(deltaAngle, nodePlace.Origin, axis2);
            snappedRotationAngle += deltaAngle;
        }

        // Becomes the previous mouse point for the next step; Render also uses it to place the
        // typed-dimension text.
        lastMouseX = x; lastMouseY = y;

        // false marks a drag step, as opposed to SetValue's one-time typed transform.
        if (UpdateTransformGizmoEvent != null)
            UpdateTransformGizmoEvent(BaseEditingNode, this, false);
    }

    /// <summary>
    /// Builds a rotation placement of angleDeg about axis through origin, tells subscribers first,
    /// then applies it to the previous placement and makes the result the new base. The delta keeps
    /// only this rotation.
    /// </summary>
    public void RotateAboutAxis(double angleDeg, IwVector3d origin, IwVector3d axis)
    {
        IwAxis2Placement newLocal = new IwAxis2Placement(false);

        newLocal.RotateAboutAxisAtPointDegrees(angleDeg, origin, axis);

        if (UpdateGizmoRotationEvent != null)
            UpdateGizmoRotationEvent(BaseEditingNode, origin, axis, angleDeg);

        // A placement whose X and Y axes are both zero cannot be transformed meaningfully, so in
        // that case it is seeded from the current local placement first.
        if (m_originalPlacement.XAxis.IsZeroVector())
        {
            if (m_originalPlacement.YAxis.IsZeroVector())
            {
                m_originalPlacement = m_localPlacement;
            }
        }
        m_originalPlacement.TransformAxis2Placement (newLocal, ref m_localPlacement);
        m_originalPlacement = m_localPlacement;

        m_deltaLocalPlacement = newLocal;
    }

    /// <summary>
    /// Recomputes the size of one pixel at the gizmo origin and reacts only to changes above 10%.
    /// For example, going from 0.010 to 0.012 is a 20% change. Radius then becomes the average
    /// window dimension times the pixel size times 0.08 times RadiusScale: a 1600 x 900 window with
    /// a 0.01 pixel size gives 1250 * 0.01 * 0.08 = 1.0.
    /// </summary>
    public override void ValidateScreenSize(Viewport viewport)
    {
        IwVector3d pnt = GetWorldPlacement().Origin;
        double newOnePixelSize = viewport.GetOnePixelSizeInWorldSpace(pnt);

        if (System.Math.Abs(newOnePixelSize - OnePixelSize) / OnePixelSize > 0.10)
        {
            // Invalidating all graphics, together with the Radius setter raising needsUpdate,
            // makes the next draw rebuild the handles at the new size.
            Invalidate(ValidationTypes.AllGraphics);
            OnePixelSize = newOnePixelSize;
            double height, width;
            GlobalCore.UICallback.GetWindowSize(
                out width, out height);
            double windowSize = (width + height) / 2.0;
            Radius = windowSize * OnePixelSize * 0.08 * RadiusScale;
        }
    }

    public override void Render(Viewport viewport)
    {
        // Hidden nodes and a globally disabled gizmo display draw nothing; during a drag only the
        // gizmo being dragged is drawn.
        if (!IsNodeVisible)
            return;

        if (!GizmoCommandMode.DisplayActiveGizmos)
            return;

        if (GizmoContainer.DraggingGizmo)
        {
            if (Global.OpenContext.GizmoObjContainer.ActiveGizmo != this)
            {
                return;  // Just render the active gizmo
            }
        }

        ValidateScreenSize(viewport);
        {
            // Typed digits are shown as a label offset 25 pixels right and 30 pixels up from the
            // last mouse position.
            if (KeyboardInput?.Length > 0)
            {
                Viewport.DrawStringOnScreen("Dim = " + KeyboardInput,
                                            lastMouseX + 25, lastMouseY - 30,
                                            Global.PlatformSettings.MouseTextColor.ToSystemDrawing(),
                                            Global.PlatformSettings.MouseTextSize,
                                            ViewportFontStyle.Regular);
            }

            IwMatrix worldMatrix = WorldTransformMatrix;

            try
            {

                // The ray through the viewport's center stands in for the view direction, both for
                // choosing which handles to display and for choosing which side of each axis they
                // face.
                viewport.CreateWorldSpaceRay64(
                    (int)(viewport.Width / 2.0), (int)(viewport.Height / 2.0),
                    out IwVector3d pnt, out IwVector3d vec);

                // Display flags are computed before the rebuild because ValidateGizmoDisplay may
                // change Radius, which raises needsUpdate.
                ValidateGizmoDisplay(pnt, vec);

                // Geometry is rebuilt only when the radius or a displayed side has changed, and
                // the flag is cleared straight after.
                if (needsUpdate)
                {
                    CreateGizmoMesh();
                    needsUpdate = false;
                }

                SetMeshColor();
                // Called after the rebuild, so a side flip detected here sets NeedsUpdate and
                // takes effect on the next Render.
                SetOptimalViewingOrientation(vec);

                Global.SetCurrentWorldTransform(worldMatrix);

                UpdateGraphicCache();

                // Unselected plane handles are drawn with this transparency; the selected one is
                // always set to 0.0.
                double dualTransparency = 0;

                if (displayTranslate)
                {
                    if (DisplayFlags[(int)SubGizmoIndex.XTrans])
                        viewport.DrawMesh(this, XTrans, worldMatrix, true, true);

                    if (DisplayFlags[(int)SubGizmoIndex.YTrans])
                        viewport.DrawMesh(this, YTrans, worldMatrix, true, true);

                    if (DisplayFlags[(int)SubGizmoIndex.ZTrans])
                        viewport.DrawMesh(this, ZTrans, worldMatrix, true, true);
                }

                // Both the rings and the iso bars depend on displayRotation; DisplayFlags then
                // chooses between them per axis.
                if (displayRotation)
                {
                    if (DisplayFlags[(int)SubGizmoIndex.XRot])
                        viewport.DrawMesh(this, XRot, worldMatrix, true, true);

                    if (DisplayFlags[(int)SubGizmoIndex.YRot])
                        viewport.DrawMesh(this, YRot, worldMatrix, true, true);

                    if (DisplayFlags[(int)SubGizmoIndex.ZRot])
                        viewport.DrawMesh(this, ZRot, worldMatrix, true, true);
                }

                if (displayRotation)
                {
                    if (DisplayFlags[(int)SubGizmoIndex.XRotIso])
                        viewport.DrawMesh(this, XRotIso, worldMatrix, true, true);

                    if (DisplayFlags[(int)SubGizmoIndex.YRotIso])
                        viewport.DrawMesh(this, YRotIso, worldMatrix, true, true);

                    if (DisplayFlags[(int)SubGizmoIndex.ZRotIso])
                        viewport.DrawMesh(this, ZRotIso, worldMatrix, true, true);
                }

                if (displayScale)
                {
                    if (DisplayFlags[(int)SubGizmoIndex.XScale])
                        viewport.DrawMesh(this, XScale, worldMatrix, true, true);

                    if (DisplayFlags[(int)SubGizmoIndex.YScale])
                        viewport.DrawMesh(this, YScale, worldMatrix, true, true);

                    if (DisplayFlags[(int)SubGizmoIndex.ZScale])
                        viewport.DrawMesh(this, ZScale, worldMatrix, true, true);

                    if (DisplayFlags[(int)SubGizmoIndex.XYZScale])
                        viewport.DrawMesh(this, XYZScale, worldMatrix, true, true);

                    // The shaded squares have their material turned on and transparency set just
                    // before each draw, and are drawn with different final flags from the edge
                    // meshes.
                    if (DisplayFlags[(int)SubGizmoIndex.XYScale])
                    {
                        XYScale.SetMaterialVisibility(true);

                        if (SelectionFlags[(int)SubGizmoIndex.XYScale])
                            XYScale.Transparency = 0.0;
                        else
                            XYScale.Transparency = dualTransparency;

                        XYScale.Mesh.Subsets[0].OverrideColor = true;
                        viewport.DrawMesh(this, XYScale, worldMatrix, true, false);
                    }
                    if (DisplayFlags[(int)SubGizmoIndex.YZScale])
                    {
                        YZScale.SetMaterialVisibility(true);
                        if (SelectionFlags[(int)SubGizmoIndex.YZScale])
                            YZScale.Transparency = 0.0;
                        else
                            YZScale.Transparency = dualTransparency;
                        YZScale.Mesh.Subsets[0].OverrideColor = true;
                        viewport.DrawMesh(this, YZScale, worldMatrix, true, false);
                    }
                    if (DisplayFlags[(int)SubGizmoIndex.ZXScale])
                    {
                        ZXScale.SetMaterialVisibility(true);
                        if (SelectionFlags[(int)SubGizmoIndex.ZXScale])
                            ZXScale.Transparency = 0.0;
                        else
                            ZXScale.Transparency = dualTransparency;
                        ZXScale.Mesh.Subsets[0].OverrideColor = true;
                        viewport.DrawMesh(this, ZXScale, worldMatrix, true, false);
                    }
                }
                if (displayDualAxisTransform)
                {
                    // The plane translation handles also require Visible, so
                    // SetComponentVisibility can hide them during another handle's drag.
                    if (DisplayFlags[(int)SubGizmoIndex.XYTrans] && XYTrans.Visible)
                    {
                        XYTrans.SetMaterialVisibility(true);
                        if (SelectionFlags[(int)SubGizmoIndex.XYTrans])
                            XYTrans.Transparency = 0.0;
                        else
                            XYTrans.Transparency = dualTransparency;
                        XYTrans.Mesh.Subsets[0].OverrideColor = true;
                        viewport.DrawMesh(this, XYTrans, worldMatrix, true, false);
                    }
                    if (DisplayFlags[(int)SubGizmoIndex.YZTrans] && YZTrans.Visible)
                    {
                        YZTrans.SetMaterialVisibility(true);
                        if (SelectionFlags[(int)SubGizmoIndex.YZTrans])
                            YZTrans.Transparency = 0.0;
                        else
                            YZTrans.Transparency = dualTransparency;
                        YZTrans.Mesh.Subsets[0].OverrideColor = true;
                        viewport.DrawMesh(this, YZTrans, worldMatrix, true, false);
                    }
                    if (DisplayFlags[(int)SubGizmoIndex.ZXTrans] && ZXTrans.Visible)
                    {
                        ZXTrans.SetMaterialVisibility(true);
                        if (SelectionFlags[(int)SubGizmoIndex.ZXTrans])
                            ZXTrans.Transparency = 0.0;
                        else
                            ZXTrans.Transparency = dualTransparency;
                        ZXTrans.Mesh.Subsets[0].OverrideColor = true;
                        viewport.DrawMesh(this, ZXTrans, worldMatrix, true, false);
                    }
                }

            }
            finally
            {
                // The same world transform is set again here, even when drawing throws.
                Global.SetCurrentWorldTransform(worldMatrix);
            }
        }
    }

    /// <summary>
    /// Fills DisplayFlags in stages: first from the view angle to each axis, then from Dimension,
    /// then from the suppression flags, and finally from the editing state. Each stage mostly
    /// clears flags, so earlier stages decide what later ones can still hide. The one exception is
    /// Dimension 0 or 1 with soft selection, which turns rings back on.
    /// </summary>
    public void ValidateGizmoDisplay(IwVector3d pt, IwVector3d vec)
    {
        // Keeps Radius in step with the pixel size; a change triggers a mesh rebuild through the
        // setter.
        double newRad = OnePixelSize * Global.PlatformSettings.GizmoSize * RadiusScale;

        if (newRad != Radius)
            Radius = newRad;

        IwAxis2Placement cs = GetWorldPlacement();

        //first check if vector is near parallel or perpendicular to each axis to see if that should be displayed
        double deg1 = vec.AngleBetweenInDegrees(cs.XAxis);
        double deg2 = vec.AngleBetweenInDegrees(cs.YAxis);
        double deg3 = vec.AngleBetweenInDegrees(cs.ZAxis);

        // Uniform and plane scale start enabled here; only the later rules turn them off.
        DisplayFlags[(int)SubGizmoIndex.None]    = false;
        DisplayFlags[(int)SubGizmoIndex.XYZScale] = true;
        DisplayFlags[(int)SubGizmoIndex.XYScale]  = true;
        DisplayFlags[(int)SubGizmoIndex.YZScale]  = true;
        DisplayFlags[(int)SubGizmoIndex.ZXScale]  = true;

        // An axis within 10° of the view ray, either way, points almost straight into the screen,
        // so its arrow and scale bar are hidden. Viewing along -Z gives 180° for Z and hides both.
        if (deg1 > 170.0 || deg1 < 10.0)
        {
            DisplayFlags[(int)SubGizmoIndex.XTrans] = false;
            DisplayFlags[(int)SubGizmoIndex.XScale] = false;
        }
        else
        {
            DisplayFlags[(int)SubGizmoIndex.XTrans] = true;
            DisplayFlags[(int)SubGizmoIndex.XScale] = true;
        }

        if (deg2 > 170.0 || deg2 < 10.0)
        {
            DisplayFlags[(int)SubGizmoIndex.YTrans] = false;
            DisplayFlags[(int)SubGizmoIndex.YScale] = false;
        }
        else
        {
            DisplayFlags[(int)SubGizmoIndex.YTrans] = true;
            DisplayFlags[(int)SubGizmoIndex.YScale] = true;
        }

        if (deg3 > 170.0 || deg3 < 10.0)
        {
            DisplayFlags[(int)SubGizmoIndex.ZTrans] = false;
            DisplayFlags[(int)SubGizmoIndex.ZScale] = false;
        }
        else
        {
            DisplayFlags[(int)SubGizmoIndex.ZTrans] = true;
            DisplayFlags[(int)SubGizmoIndex.ZScale] = true;
        }

        // An axis between 80° and 100° from the view ray lies nearly in the screen plane, so its
        // ring would be seen edge-on; the straight iso bar replaces it. Viewing along -Z gives 90°
        // for X and Y, so those two use bars while Z keeps its ring.
        if (deg1 > 80.0 && deg1 < 100.0)
        {
            DisplayFlags[(int)SubGizmoIndex.XRot] = false;
            DisplayFlags[(int)SubGizmoIndex.XRotIso] = true;
        }
        else
        {
            DisplayFlags[(int)SubGizmoIndex.XRot] = true;
            DisplayFlags[(int)SubGizmoIndex.XRotIso] = false;
        }

        if (deg2 > 80.0 && deg2 < 100.0)
        {
            DisplayFlags[(int)SubGizmoIndex.YRot] = false;
            DisplayFlags[(int)SubGizmoIndex.YRotIso] = true;
        }
        else
        {
            DisplayFlags[(int)SubGizmoIndex.YRot] = true;
            DisplayFlags[(int)SubGizmoIndex.YRotIso] = false;
        }

        if (deg3 > 80.0 && deg3 < 100.0)
        {
            DisplayFlags[(int)SubGizmoIndex.ZRot] = false;
            DisplayFlags[(int)SubGizmoIndex.ZRotIso] = true;
        }
        else
        {
            DisplayFlags[(int)SubGizmoIndex.ZRot] = true;
            DisplayFlags[(int)SubGizmoIndex.ZRotIso] = false;
        }

        double deg4 = vec.AngleBetweenInDegrees(cs.YAxis);
        // When Y lies nearly in the screen plane the view direction lies nearly in the ZX plane,
        // so the ZX handles would be seen edge-on and are hidden. The next two checks do the same
        // for XY against Z and YZ against X.
        if (deg4 > 80.0 && deg4 < 100.0)
        {
            DisplayFlags[(int)SubGizmoIndex.ZXTrans] = false;
            DisplayFlags[(int)SubGizmoIndex.ZXScale] = false;
        }
        else
        {
            DisplayFlags[(int)SubGizmoIndex.ZXTrans] = true;
            DisplayFlags[(int)SubGizmoIndex.ZXScale] = true;
        }

        double deg5 = vec.AngleBetweenInDegrees(cs.ZAxis);
        if (deg5 > 80.0 && deg5 < 100.0)
        {
            DisplayFlags[(int)SubGizmoIndex.XYTrans] = false;
            DisplayFlags[(int)SubGizmoIndex.XYScale] = false;
        }
        else
        {
            DisplayFlags[(int)SubGizmoIndex.XYTrans] = true;
            DisplayFlags[(int)SubGizmoIndex.XYScale] = true;
        }

        double deg6 = vec.AngleBetweenInDegrees(cs.XAxis);
        if (deg6 > 80.0 && deg6 < 100.0)
        {
            DisplayFlags[(int)SubGizmoIndex.YZTrans] = false;
            DisplayFlags[(int)SubGizmoIndex.YZScale] = false;
        }
        else
        {
            DisplayFlags[(int)SubGizmoIndex.YZTrans] = true;
            DisplayFlags[(int)SubGizmoIndex.YZScale] = true;
        }

        // Dimension 0 hides every scale handle. The rings are shown or hidden as a group by
        // softSelectionEnabled, which overrides the view-angle choice above.
        if (Dimension == 0)
        {//none
            DisplayFlags[(int)SubGizmoIndex.XScale] = false;
            DisplayFlags[(int)SubGizmoIndex.YScale] = false;
            DisplayFlags[(int)SubGizmoIndex.ZScale] = false;

            if (softSelectionEnabled)
            {
                DisplayFlags[(int)SubGizmoIndex.XRot] = true;
                DisplayFlags[(int)SubGizmoIndex.YRot] = true;
                DisplayFlags[(int)SubGizmoIndex.ZRot] = true;
            }
            else
            {
                DisplayFlags[(int)SubGizmoIndex.XRot] = false;
                DisplayFlags[(int)SubGizmoIndex.YRot] = false;
                DisplayFlags[(int)SubGizmoIndex.ZRot] = false;
            }

            DisplayFlags[(int)SubGizmoIndex.XYZScale] = false;
            DisplayFlags[(int)SubGizmoIndex.XYScale] = false;
            DisplayFlags[(int)SubGizmoIndex.YZScale] = false;
            DisplayFlags[(int)SubGizmoIndex.ZXScale] = false;
        }

        // Dimension 1 keeps only the scale bar that lies within about 0.000001 of parallel to
        // DimensionVector, and hides all plane squares.
        if (Dimension == 1)
        {//axis
            //x
            if (System.Math.Abs(DimensionVector.Dot(cs.XAxis)) > (1.0 - 0.000001))
            {
                DisplayFlags[(int)SubGizmoIndex.YScale] = false;
                DisplayFlags[(int)SubGizmoIndex.ZScale] = false;

                if (softSelectionEnabled)
                {
                    DisplayFlags[(int)SubGizmoIndex.XRot] = true;
                }
                else
                {
                    DisplayFlags[(int)SubGizmoIndex.XRot] = false;
                }

                DisplayFlags[(int)SubGizmoIndex.XYScale] = false;
                DisplayFlags[(int)SubGizmoIndex.YZScale] = false;
                DisplayFlags[(int)SubGizmoIndex.ZXScale] = false;
            }

            //y
            if (System.Math.Abs(DimensionVector.Dot(cs.YAxis)) > (1.0 - 0.000001))
            {
                DisplayFlags[(int)SubGizmoIndex.XScale] = false;
                DisplayFlags[(int)SubGizmoIndex.ZScale] = false;

                if (softSelectionEnabled)
                {
                    DisplayFlags[(int)SubGizmoIndex.YRot] = true;
                }
                else
                {
                    DisplayFlags[(int)SubGizmoIndex.YRot] = false;
                }

                DisplayFlags[(int)SubGizmoIndex.XYScale] = false;
                DisplayFlags[(int)SubGizmoIndex.YZScale] = false;
                DisplayFlags[(int)SubGizmoIndex.ZXScale] = false;
            }

            //z
            if (System.Math.Abs(DimensionVector.Dot(cs.ZAxis)) > (1.0 - 0.000001))
            {
                DisplayFlags[(int)SubGizmoIndex.XScale] = false;
                DisplayFlags[(int)SubGizmoIndex.YScale] = false;

                if (softSelectionEnabled)
                {
                    DisplayFlags[(int)SubGizmoIndex.ZRot] = true;
                }
                else
                {
                    DisplayFlags[(int)SubGizmoIndex.ZRot] = false;
                }
                DisplayFlags[(int)SubGizmoIndex.XYScale] = false;
                DisplayFlags[(int)SubGizmoIndex.YZScale] = false;
                DisplayFlags[(int)SubGizmoIndex.ZXScale] = false;
            }
        }

        // Dimension 2 treats DimensionVector as a plane normal and hides the bar along it and the
        // two squares that include that axis.
        if (Dimension == 2)
        {//planar
            //x
            if (System.Math.Abs(DimensionVector.Dot(cs.XAxis)) > (1.0 - 0.000001))
            {
                DisplayFlags[(int)SubGizmoIndex.XScale] = false;

                DisplayFlags[(int)SubGizmoIndex.XYScale] = false;
                DisplayFlags[(int)SubGizmoIndex.ZXScale] = false;
            }

            //y
            if (System.Math.Abs(DimensionVector.Dot(cs.YAxis)) > (1.0 - 0.000001))
            {
                DisplayFlags[(int)SubGizmoIndex.YScale] = false;

                DisplayFlags[(int)SubGizmoIndex.XYScale] = false;
                DisplayFlags[(int)SubGizmoIndex.YZScale] = false;
            }

            //z
            if (System.Math.Abs(DimensionVector.Dot(cs.ZAxis)) > (1.0 - 0.000001))
            {
                DisplayFlags[(int)SubGizmoIndex.ZScale] = false;

                DisplayFlags[(int)SubGizmoIndex.YZScale] = false;
                DisplayFlags[(int)SubGizmoIndex.ZXScale] = false;
            }
        }

        // Runs after the view and Dimension rules, so a suppressed handle stays hidden even where
        // those rules would show it.
        if (ComponentSuppressionFlags != SuppressSubGizmoFlags.None)
        {
            //Disable translation on certain axes
            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressDualXY) == SuppressSubGizmoFlags.SuppressDualXY)
            {
                DisplayFlags[(int)SubGizmoIndex.XYTrans] = false;
            }
            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressDualYZ) == SuppressSubGizmoFlags.SuppressDualYZ)
            {
                DisplayFlags[(int)SubGizmoIndex.YZTrans] = false;
            }
            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressDualZX) == SuppressSubGizmoFlags.SuppressDualZX)
            {
                DisplayFlags[(int)SubGizmoIndex.ZXTrans] = false;
            }

            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressRotX) == SuppressSubGizmoFlags.SuppressRotX)
            {
                DisplayFlags[(int)SubGizmoIndex.XRot] = false;
            }
            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressRotY) == SuppressSubGizmoFlags.SuppressRotY)
            {
                DisplayFlags[(int)SubGizmoIndex.YRot] = false;
            }
            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressRotZ) == SuppressSubGizmoFlags.SuppressRotZ)
            {
                DisplayFlags[(int)SubGizmoIndex.ZRot] = false;
            }

            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressIsoRotX) == SuppressSubGizmoFlags.SuppressIsoRotX)
            {
                DisplayFlags[(int)SubGizmoIndex.XRotIso] = false;
            }
            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressIsoRotY) == SuppressSubGizmoFlags.SuppressIsoRotY)
            {
                DisplayFlags[(int)SubGizmoIndex.YRotIso] = false;
            }
            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressIsoRotZ) == SuppressSubGizmoFlags.SuppressIsoRotZ)
            {
                DisplayFlags[(int)SubGizmoIndex.ZRotIso] = false;
            }

            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressScaleX) == SuppressSubGizmoFlags.SuppressScaleX)
            {
                DisplayFlags[(int)SubGizmoIndex.XScale] = false;
            }
            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressScaleY) == SuppressSubGizmoFlags.SuppressScaleY)
            {
                DisplayFlags[(int)SubGizmoIndex.YScale] = false;
            }
            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressScaleZ) == SuppressSubGizmoFlags.SuppressScaleZ)
            {
                DisplayFlags[(int)SubGizmoIndex.ZScale] = false;
            }

            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressScaleXY) == SuppressSubGizmoFlags.SuppressScaleXY)
            {
                DisplayFlags[(int)SubGizmoIndex.XYScale] = false;
            }
            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressScaleYZ) == SuppressSubGizmoFlags.SuppressScaleYZ)
            {
                DisplayFlags[(int)SubGizmoIndex.YZScale] = false;
            }
            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressScaleZX) == SuppressSubGizmoFlags.SuppressScaleZX)
            {
                DisplayFlags[(int)SubGizmoIndex.ZXScale] = false;
            }
            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressScaleXYZ) == SuppressSubGizmoFlags.SuppressScaleXYZ)
            {
                DisplayFlags[(int)SubGizmoIndex.XYZScale] = false;
            }

            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressTransX) == SuppressSubGizmoFlags.SuppressTransX)
            {
                DisplayFlags[(int)SubGizmoIndex.XTrans] = false;
            }
            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressTransY) == SuppressSubGizmoFlags.SuppressTransY)
            {
                DisplayFlags[(int)SubGizmoIndex.YTrans] = false;
            }
            if ((ComponentSuppressionFlags & SuppressSubGizmoFlags.SuppressTransZ) == SuppressSubGizmoFlags.SuppressTransZ)
            {
                DisplayFlags[(int)SubGizmoIndex.ZTrans] = false;
            }
        }

        // A disabled gizmo keeps only the three arrows and the uniform dot in DisplayFlags.
        if (!EnableGizmoEditing)
        {
            DisplayFlags[(int)SubGizmoIndex.XYTrans] = false;
            DisplayFlags[(int)SubGizmoIndex.YZTrans] = false;
            DisplayFlags[(int)SubGizmoIndex.ZXTrans] = false;
            DisplayFlags[(int)SubGizmoIndex.XRot] = false;
            DisplayFlags[(int)SubGizmoIndex.YRot] = false;
            DisplayFlags[(int)SubGizmoIndex.ZRot] = false;
            DisplayFlags[(int)SubGizmoIndex.XRotIso] = false;
            DisplayFlags[(int)SubGizmoIndex.YRotIso] = false;
            DisplayFlags[(int)SubGizmoIndex.ZRotIso] = false;
            DisplayFlags[(int)SubGizmoIndex.XScale] = false;
            DisplayFlags[(int)SubGizmoIndex.YScale] = false;
            DisplayFlags[(int)SubGizmoIndex.ZScale] = false;
            DisplayFlags[(int)SubGizmoIndex.XYScale] = false;
            DisplayFlags[(int)SubGizmoIndex.YZScale] = false;
            DisplayFlags[(int)SubGizmoIndex.ZXScale] = false;
        }
    }

    /// <summary>
    /// Rebuilds every handle's geometry in gizmo coordinates from Radius and the current displayed
    /// sides. Buffers are emptied first, then rings, iso bars, scale bars, scale squares, the
    /// center dot, arrows and plane quarter-discs are added. Render calls it whenever needsUpdate
    /// is set.
    /// </summary>
    public void CreateGizmoMesh()
    {
        IwColor yellow = ConvertColors.IwColorFromWMColor(Colors.Yellow);
        IwColor red = ConvertColors.IwColorFromWMColor(Colors.Red);
        IwColor green = ConvertColors.IwColorFromWMColor(Colors.LimeGreen);
        IwColor blue = ConvertColors.IwColorFromWMColor(Colors.Blue);

        Invalidate(ValidationTypes.AllGraphics);

        float linePixelThickness = Global.PlatformSettings.GizmoThickness;

        // Recomputes the radius so all handles are sized against the current pixel size.
        double rad = OnePixelSize * Global.PlatformSettings.GizmoSize * RadiusScale;

        if (rad != Radius)
            Radius = rad;

        // The quarter-disc radius is (1.5 - 0.9) * Radius = 0.6 * Radius; with Radius 10 that is
        // 6.
        double dualPlanarWidth = ((endDualPos * Radius) - (startDualPos * Radius));

        // Arrow parameters derived from Radius: 1.6 * Radius, with an arrow size of 0.4 * Radius
        // and band widths of one and two line thicknesses.
        double circleRadius = Radius * 0.8 * 2;
        double bandWidth = linePixelThickness;
        double flippedBandWidth = linePixelThickness + linePixelThickness;
        double arrowSize = Radius * 0.2 * 2;

        // Emptied first so the geometry added below is not appended to the previous build.
        InitMeshes();

        IwBSCircle TransCircle;
        if (displayRotation)
        {
            // Each ring reuses the arc from CreateRotationCircle, so the drawn ring matches the
            // plane used for picking angles; every arc is disposed once its mesh has been made.
            TransCircle = CreateRotationCircle(IwAxisType.XAxis);
            GetRotationMesh(XRot, TransCircle);
            TransCircle.Dispose();

            TransCircle = CreateRotationCircle(IwAxisType.YAxis);
            GetRotationMesh(YRot, TransCircle);
            TransCircle.Dispose();

            TransCircle = CreateRotationCircle(IwAxisType.ZAxis);
            GetRotationMesh(ZRot, TransCircle);
            TransCircle.Dispose();

            XRot.GenerateMesh(BuiltInVulkanEffects.OrenNayer);
            YRot.GenerateMesh(BuiltInVulkanEffects.OrenNayer);
            ZRot.GenerateMesh(BuiltInVulkanEffects.OrenNayer);

            // Iso bars are 0.4 * Radius long and start at 3.8 * Radius, just outside the rings at
            // 3.5 * Radius, on the displayed side of each axis.
            double rotIsoCylLength = Radius * (endIsoRotPos - startIsoRotPos);

            if (displayNegXTrans)
            {
                XRotIso.AddCylinder(IwVector3d.Zero + startIsoRotPos * Radius * -IwVector3d.UnitX,
                    -IwVector3d.UnitX, rotIsoCylLength, linePixelThickness);
            }
            else
            {
                XRotIso.AddCylinder(IwVector3d.Zero + startIsoRotPos * Radius * IwVector3d.UnitX,
                    IwVector3d.UnitX, rotIsoCylLength, linePixelThickness);
            }
            XRotIso.GenerateMesh(BuiltInVulkanEffects.OrenNayer);

            if (displayNegYTrans)
            {
                YRotIso.AddCylinder(IwVector3d.Zero + startIsoRotPos * Radius * -IwVector3d.UnitY,
                    -IwVector3d.UnitY, rotIsoCylLength, linePixelThickness);
            }
            else
            {
                YRotIso.AddCylinder(IwVector3d.Zero + startIsoRotPos * Radius * IwVector3d.UnitY,
                    IwVector3d.UnitY, rotIsoCylLength, linePixelThickness);
            }
            YRotIso.GenerateMesh(BuiltInVulkanEffects.OrenNayer);

            if (displayNegZTrans)
            {
                ZRotIso.AddCylinder(IwVector3d.Zero + startIsoRotPos * Radius * -IwVector3d.UnitZ,
                    -IwVector3d.UnitZ, rotIsoCylLength, linePixelThickness);
            }
            else
            {
                ZRotIso.AddCylinder(IwVector3d.Zero + startIsoRotPos * Radius * IwVector3d.UnitZ,
                    IwVector3d.UnitZ, rotIsoCylLength, linePixelThickness);
            }
            ZRotIso.GenerateMesh(BuiltInVulkanEffects.OrenNayer);
        }

        if (displayScale)
        {
            // Scale bars are 0.7 * Radius long, from 2.8 to 3.5 times Radius along the displayed
            // direction.
            double sCylLength = Radius * (endScalePos - startScalePos);
            double coneLength = (endScalePos - startScalePos) / 2.0;

            if (displayNegXTrans)
            {
                XScale.AddCylinder(IwVector3d.Zero + -IwVector3d.UnitX * startScalePos * Radius,
                                   -IwVector3d.UnitX, sCylLength, linePixelThickness);
            }
            else
            {
                XScale.AddCylinder(IwVector3d.Zero + IwVector3d.UnitX * startScalePos * Radius,
                                   IwVector3d.UnitX, sCylLength, linePixelThickness);
            }
            XScale.GenerateMesh(BuiltInVulkanEffects.OrenNayer);
            XScale.DrawAsArrows(false);

            if (displayNegYTrans)
            {
                YScale.AddCylinder(IwVector3d.Zero + -IwVector3d.UnitY * startScalePos * Radius,
                                   -IwVector3d.UnitY, sCylLength, linePixelThickness);
            }
            else
            {
                YScale.AddCylinder(IwVector3d.Zero + IwVector3d.UnitY * startScalePos * Radius,
                                   IwVector3d.UnitY, sCylLength, linePixelThickness);
            }
            YScale.GenerateMesh(BuiltInVulkanEffects.OrenNayer);
            YScale.DrawAsArrows(false);

            if (displayNegZTrans)
            {
                IwVector3d shiftedUnitZ = new IwVector3d(0.001, 0.001, -1.0);
                ZScale.AddCylinder(IwVector3d.Zero + shiftedUnitZ * startScalePos * Radius,
                                   shiftedUnitZ, sCylLength, linePixelThickness);
            }
            else
            {
                ZScale.AddCylinder(IwVector3d.Zero + IwVector3d.UnitZ * startScalePos * Radius,
                                   IwVector3d.UnitZ, sCylLength, linePixelThickness);
            }
            ZScale.GenerateMesh(BuiltInVulkanEffects.OrenNayer);
            ZScale.DrawAsArrows(false);

            // The squares' inner corners sit at 1.8 * Radius on both axes of their plane, in the
            // displayed quadrant. With Radius 10 the XY square starts at (18, 18) and has sides of
            // 0.4 * 7 = 2.8.
            double dualScaleStart = startDualPos * 2.0 * Radius;

            IwVector3d scaleX;
            if (displayNegXTrans)
            {
                scaleX = new IwVector3d(-1.0, 0, 0);
            }
            else
            {
                scaleX = new IwVector3d(1.0, 0, 0);
            }
            IwVector3d scaleY;
            if (displayNegYTrans)
            {
                scaleY = new IwVector3d(0, -1.0, 0);
            }
            else
            {
                scaleY = new IwVector3d(0, 1.0, 0);
            }
            IwVector3d scaleZ;
            if (displayNegZTrans)
            {
                scaleZ = new IwVector3d(0, 0, -(1.0));
            }
            else
            {
                scaleZ = new IwVector3d(0, 0, 1.0);
            }

            IwVector3d scalePosXY =
                IwVector3d.Zero + scaleX * dualScaleStart + scaleY * dualScaleStart;
            IwVector3d scalePosYZ =
                IwVector3d.Zero + scaleY * dualScaleStart + scaleZ * dualScaleStart;
            IwVector3d scalePosZX =
                IwVector3d.Zero + scaleZ * dualScaleStart + scaleX * dualScaleStart;

            IwTArray<IwVector3f> points1 = new IwTArray<IwVector3f>(4, 4);
            IwTArray<IwVector3f> points2 = new IwTArray<IwVector3f>(4, 4);
            IwTArray<IwVector3f> points3 = new IwTArray<IwVector3f>(4, 4);

            // Each edge offset is flipped along with its axis, so the square grows away from the
            // origin in whichever quadrant the handles face.
            float pointsOffset = 0.4f * (float)sCylLength;
            float pointsOffsetNegX;
            if (displayNegXTrans)
            {
                pointsOffsetNegX = -pointsOffset;
            }
            else
            {
                pointsOffsetNegX = pointsOffset;
            }
            float pointsOffsetNegY;
            if (displayNegYTrans)
            {
                pointsOffsetNegY = -pointsOffset;
            }
            else
            {
                pointsOffsetNegY = pointsOffset;
            }
            float pointsOffsetNegZ;
            if (displayNegZTrans)
            {
                pointsOffsetNegZ = -pointsOffset;
            }
            else
            {
                pointsOffsetNegZ = pointsOffset;
            }

            points1[0] = new IwVector3f((float)scalePosXY.x,
                                               (float)scalePosXY.y,
                                               (float)scalePosXY.z);

            points1[1] = new IwVector3f((float)scalePosXY.x + pointsOffsetNegX,
                                               (float)scalePosXY.y,
                                               (float)scalePosXY.z);

            points1[2] = new IwVector3f((float)scalePosXY.x + pointsOffsetNegX,
                                               (float)scalePosXY.y + pointsOffsetNegY,
                                               (float)scalePosXY.z);

            points1[3] = new IwVector3f((float)scalePosXY.x,
                                               (float)scalePosXY.y + pointsOffsetNegY,
                                               (float)scalePosXY.z);

            points2[0] = new IwVector3f((float)scalePosYZ.x,
                                               (float)scalePosYZ.y,
                                               (float)scalePosYZ.z);

            points2[1] = new IwVector3f((float)scalePosYZ.x,
                                               (float)scalePosYZ.y + pointsOffsetNegY,
                                               (float)scalePosYZ.z);

            points2[2] = new IwVector3f((float)scalePosYZ.x,
                                               (float)scalePosYZ.y + pointsOffsetNegY,
                                               (float)scalePosYZ.z + pointsOffsetNegZ);

            points2[3] = new IwVector3f((float)scalePosYZ.x,
                                               (float)scalePosYZ.y,
                                               (float)scalePosYZ.z + pointsOffsetNegZ);

            points3[0] = new IwVector3f((float)scalePosZX.x,
                                               (float)scalePosZX.y,
                                               (float)scalePosZX.z);

            points3[1] = new IwVector3f((float)scalePosZX.x,
                                               (float)scalePosZX.y,
                                               (float)scalePosZX.z + pointsOffsetNegZ);

            points3[2] = new IwVector3f((float)scalePosZX.x + pointsOffsetNegX,
                                               (float)scalePosZX.y,
                                               (float)scalePosZX.z + pointsOffsetNegZ);

            points3[3] = new IwVector3f((float)scalePosZX.x + pointsOffsetNegX,
                                               (float)scalePosZX.y,
                                               (float)scalePosZX.z);

            // Two triangles, 0-1-2 and 0-2-3, cover the quad whose corners are listed in order
            // around its edge.
            IwTArray<int> triangleIndices;
            triangleIndices = new IwTArray<int>(6, 6);
            triangleIndices[0] = 0;
            triangleIndices[1] = 1;
            triangleIndices[2] = 2;
            triangleIndices[3] = 0;
            triangleIndices[4] = 2;
            triangleIndices[5] = 3;

            // Each square gets one fixed normal along its plane's normal axis; SetMeshColor copies
            // the front color to the back, so the square looks the same from either side.
            IwTArray<IwVector3f> normals1 = new IwTArray<IwVector3f>(4, 4);
            normals1[0] = new IwVector3f(0, 0, 1.0f);
            normals1[2] = normals1[1] = normals1[3] = normals1[0];

            IwTArray<IwVector3f> normals2 = new IwTArray<IwVector3f>(4, 4);
            normals2[0] = new IwVector3f(1.0f, 0, 0);
            normals2[2] = normals2[1] = normals2[3] = normals2[0];

            IwTArray<IwVector3f> normals3 = new IwTArray<IwVector3f>(4, 4);
            normals3[0] = new IwVector3f(0, 1.0f, 0);
            normals3[2] = normals3[1] = normals3[3] = normals3[0];

            XYScale.GenerateMesh(points1, normals1, null, triangleIndices);
            YZScale.GenerateMesh(points2, normals2, null, triangleIndices);
            ZXScale.GenerateMesh(points3, normals3, null, triangleIndices);

            // The uniform scale dot is a single vertex at the origin drawn 12 pixels wide with the
            // mesh's base color.
            XYZScale.Mesh.VBMesh.Vertices.ReSet();

            new IwTArray<IwVector3f>();

            XYZScale.Mesh.VBMesh.Vertices.Add(new IwVector3f(0.0f, 0.0f, 0.0f));
            XYZScale.SizeInPixelUnits = 12;
            XYZScale.UpdateVertexPositions();
            XYZScale.GenerateMesh(BuiltInVulkanEffects.ColoredVertices);

            XYZScale.Mesh.Subsets[0].Color =
                new ColorVector4f(XYZScale.BaseColor);
            XYZScale.Mesh.Subsets[0].ScreenSizeInPixels = (float)XYZScale.SizeInPixelUnits;
        }
        else
        {
            // With scale handles off, the squares are laid out only in the positive quadrant, with
            // sides of 0.4 times the scale bar length.
            double dualScaleStart = startDualPos * 2.0 * Radius;
            double dualScaleWidth = Radius * (endScalePos - startScalePos);

            IwVector3d scalePosXYMin = IwVector3d.Zero +
                IwVector3d.UnitX * dualScaleStart + IwVector3d.UnitY * dualScaleStart;

            IwVector3d scalePosYZMin = IwVector3d.Zero +
                IwVector3d.UnitY * dualScaleStart + IwVector3d.UnitZ * dualScaleStart;

            IwVector3d scalePosZXMin = IwVector3d.Zero +
                IwVector3d.UnitZ * dualScaleStart + IwVector3d.UnitX * dualScaleStart;

            IwTArray<IwVector3f> points1 = new IwTArray<IwVector3f>(4, 4);
            IwTArray<IwVector3f> points2 = new IwTArray<IwVector3f>(4, 4);
            IwTArray<IwVector3f> points3 = new IwTArray<IwVector3f>(4, 4);

            float pointsOffset = 0.4f * (float)dualScaleWidth;

            points1[0] = new IwVector3f((float)scalePosXYMin.x,
                                               (float)scalePosXYMin.y,
                                               (float)scalePosXYMin.z);

            points1[1] = new IwVector3f((float)scalePosXYMin.x + pointsOffset,
                                               (float)scalePosXYMin.y,
                                               (float)scalePosXYMin.z);

            points1[2] = new IwVector3f((float)scalePosXYMin.x + pointsOffset,
                                               (float)scalePosXYMin.y + pointsOffset,
                                               (float)scalePosXYMin.z);

            points1[3] = new IwVector3f((float)scalePosXYMin.x,
                                               (float)scalePosXYMin.y + pointsOffset,
                                               (float)scalePosXYMin.z);

            points2[0] = new IwVector3f((float)scalePosYZMin.x,
                                               (float)scalePosYZMin.y,
                                               (float)scalePosYZMin.z);

            points2[1] = new IwVector3f((float)scalePosYZMin.x,
                                               (float)scalePosYZMin.y + pointsOffset,
                                               (float)scalePosYZMin.z);

            points2[2] = new IwVector3f((float)scalePosYZMin.x,
                                               (float)scalePosYZMin.y + pointsOffset,
                                               (float)scalePosYZMin.z + pointsOffset);

            points2[3] = new IwVector3f((float)scalePosYZMin.x,
                                               (float)scalePosYZMin.y,
                                               (float)scalePosYZMin.z + pointsOffset);

            points3[0] = new IwVector3f((float)scalePosZXMin.x,
                                               (float)scalePosZXMin.y,
                                               (float)scalePosZXMin.z);

            points3[1] = new IwVector3f((float)scalePosZXMin.x,
                                               (float)scalePosZXMin.y,
                                               (float)scalePosZXMin.z + pointsOffset);

            points3[2] = new IwVector3f((float)scalePosZXMin.x + pointsOffset,
                                               (float)scalePosZXMin.y,
                                               (float)scalePosZXMin.z + pointsOffset);

            points3[3] = new IwVector3f((float)scalePosZXMin.x + pointsOffset,
                                               (float)scalePosZXMin.y,
                                               (float)scalePosZXMin.z);

            IwTArray<int> triangleIndices;
            triangleIndices = new IwTArray<int>(6, 6);
            triangleIndices[0] = 0;
            triangleIndices[1] = 1;
            triangleIndices[2] = 2;
            triangleIndices[3] = 0;
            triangleIndices[4] = 2;
            triangleIndices[5] = 3;

            IwTArray<IwVector3f> normals1 = new IwTArray<IwVector3f>(4, 4);
            normals1[0] = new IwVector3f(0, 0, 1.0f);
            normals1[2] = normals1[1] = normals1[3] = normals1[0];

            IwTArray<IwVector3f> normals2 = new IwTArray<IwVector3f>(4, 4);
            normals2[0] = new IwVector3f(1.0f, 0, 0);
            normals2[2] = normals2[1] = normals2[3] = normals2[0];

            IwTArray<IwVector3f> normals3 = new IwTArray<IwVector3f>(4, 4);
            normals3[0] = new IwVector3f(0, 1.0f, 0);
            normals3[2] = normals3[1] = normals3[3] = normals3[0];

            XYScale.GenerateMesh(points1, normals1, null, triangleIndices);
            XYScale.GenerateMesh(points2, normals2, null, triangleIndices);
            XYScale.GenerateMesh(points3, normals3, null, triangleIndices);
        }

        // Arrows start at 0.35 * Radius on the displayed side of each axis. rad equals Radius at
        // this point because Radius was set to rad above.
        if (displayTranslate)
        {
            if (displayNegXTrans)
            {
                XTrans.Add3DVector(IwVector3d.Zero + startTransPos * rad * -IwVector3d.UnitX,
                    -IwVector3d.UnitX, circleRadius, bandWidth, arrowSize, flippedBandWidth);
            }
            else
            {
                XTrans.Add3DVector(IwVector3d.Zero + startTransPos * Radius * IwVector3d.UnitX,
                    IwVector3d.UnitX, circleRadius, bandWidth, arrowSize, flippedBandWidth);
            }
            XTrans.GenerateMesh(BuiltInVulkanEffects.OrenNayer);
        }
        if (displayTranslate)
        {
            if (displayNegYTrans)
            {
                YTrans.Add3DVector(IwVector3d.Zero + startTransPos * rad * -IwVector3d.UnitY,
                    -IwVector3d.UnitY, circleRadius, bandWidth, arrowSize, flippedBandWidth);
            }
            else
            {
                YTrans.Add3DVector(IwVector3d.Zero + startTransPos * Radius * IwVector3d.UnitY,
                    IwVector3d.UnitY, circleRadius, bandWidth, arrowSize, flippedBandWidth);
            }
            YTrans.GenerateMesh(BuiltInVulkanEffects.OrenNayer);
        }
        if (displayTranslate)
        {
            if (displayNegZTrans)
            {
                ZTrans.Add3DVector(IwVector3d.Zero + startTransPos * Radius * -IwVector3d.UnitZ,
                    -IwVector3d.UnitZ + new IwVector3d(0.001, 0.001, 0), circleRadius, bandWidth, arrowSize, flippedBandWidth);
            }
            else
            {
                ZTrans.Add3DVector(IwVector3d.Zero + startTransPos * Radius * IwVector3d.UnitZ,
                    IwVector3d.UnitZ, circleRadius, bandWidth, arrowSize, flippedBandWidth);
            }
            ZTrans.GenerateMesh(BuiltInVulkanEffects.OrenNayer);
        }

        // This local shadows the radius field; it holds the 0.9 multiplier, while Radius still
        // reads the property.
        double radius = startDualPos;
        if (displayDualAxisTransform)
        {
            // Vertex 0 is the quarter-disc's corner, and vertices 1 to 24 sweep its 90° arc.
            int pointNum = 25;
            IwVector3d Xaxis;
            if (displayNegXTrans)
            {
                Xaxis = new IwVector3d(-1.0, 0, 0);
            }
            else
            {
                Xaxis = new IwVector3d(1.0, 0, 0);
            }
            IwVector3d Yaxis;
            if (displayNegYTrans)
            {

                Yaxis = new IwVector3d(0, -1.0, 0);
            }
            else
            {
                Yaxis = new IwVector3d(0, 1.0, 0);
            }
            IwVector3d Zaxis;
            if (displayNegZTrans)
            {
                Zaxis = new IwVector3d(0.001, 0.001, -1.0);
            }
            else
            {

                Zaxis = new IwVector3d(0, 0, 1.0);
            }

            // The corner sits at 0.9 * Radius on both axes of the plane, in the displayed
            // quadrant.
            IwVector3d startXY = IwVector3d.Zero + Xaxis * radius * Radius + Yaxis * radius * Radius;
            IwVector3d startYZ = IwVector3d.Zero + Yaxis * radius * Radius + Zaxis * radius * Radius;
            IwVector3d startZX = IwVector3d.Zero + Zaxis * radius * Radius + Xaxis * radius * Radius;



            IwTArray<IwVector3f> pointsXY = new IwTArray<IwVector3f>(pointNum, pointNum);
            IwTArray<IwVector3f> pointsYZ = new IwTArray<IwVector3f>(pointNum, pointNum);
            IwTArray<IwVector3f> pointsZX = new IwTArray<IwVector3f>(pointNum, pointNum);
            IwTArray<IwVector3f> normalsXY = new IwTArray<IwVector3f>(pointNum, pointNum);
            IwTArray<IwVector3f> normalsYZ = new IwTArray<IwVector3f>(pointNum, pointNum);
            IwTArray<IwVector3f> normalsZX = new IwTArray<IwVector3f>(pointNum, pointNum);

            pointsXY[0] = new IwVector3f((float)startXY.x, (float)startXY.y, (float)startXY.z);
            pointsYZ[0] = new IwVector3f((float)startYZ.x, (float)startYZ.y, (float)startYZ.z);
            pointsZX[0] = new IwVector3f((float)startZX.x, (float)startZX.y, (float)startZX.z);
            // The plane normal flips sign when either of its two axes is displayed on the negative
            // side.
            if (displayNegXTrans || displayNegYTrans)
            {
                normalsXY[0] = new IwVector3f(0, 0, -1.0f);
            }
            else
            {
                normalsXY[0] = new IwVector3f(0, 0, 1.0f);
            }
            if (displayNegYTrans || displayNegZTrans)
            {
                normalsYZ[0] = new IwVector3f(-1.0f, 0, 0);
            }
            else
            {
                normalsYZ[0] = new IwVector3f(1.0f, 0, 0);
            }
            if (displayNegZTrans || displayNegXTrans)
            {
                normalsZX[0] = new IwVector3f(0, -1.0f, 0);
            }
            else
            {
                normalsZX[0] = new IwVector3f(0, 1.0f, 0);
            }
            for (int i = 1; i < pointNum; i++)
            {
                // Angles run from 0° at i = 1 to 90° at i = 24 in 23 equal steps of 90/23°.
                double angle = (((i - 1) / ((double)pointNum - 2)) * 90.0);
                angle = IwMath.DegreesToRadians(angle);

                float xPointOffsetTemp = (float)(System.Math.Cos(angle));
                float yPointOffsetTemp = (float)(System.Math.Sin(angle));

                xPointOffsetTemp = 1.0f * xPointOffsetTemp * (float)dualPlanarWidth;
                yPointOffsetTemp = 1.0f * yPointOffsetTemp * (float)dualPlanarWidth;

                float xyOffsetX, xyOffsetY, yzOffsetY, yzOffsetZ, zxOffsetX, zxOffsetZ;
                // Each flipped axis mirrors its coordinate, keeping the quarter-disc in the
                // displayed quadrant.
                if (displayNegXTrans)
                {
                    xyOffsetX = -xPointOffsetTemp;
                    zxOffsetX = -yPointOffsetTemp;
                }
                else
                {
                    zxOffsetX = yPointOffsetTemp;
                    xyOffsetX = xPointOffsetTemp;
                }
                if (displayNegYTrans)
                {
                    xyOffsetY = -yPointOffsetTemp;
                    yzOffsetY = -xPointOffsetTemp;
                }
                else
                {
                    xyOffsetY = yPointOffsetTemp;
                    yzOffsetY = xPointOffsetTemp;
                }
                if (displayNegZTrans)
                {
                    yzOffsetZ = -yPointOffsetTemp;
                    zxOffsetZ = -xPointOffsetTemp;
                }
                else
                {
                    zxOffsetZ = xPointOffsetTemp;
                    yzOffsetZ = yPointOffsetTemp;
                }

                pointsXY[i] = new IwVector3f((float)startXY.x + xyOffsetX,
                                                    (float)startXY.y + xyOffsetY,
                                                    (float)startXY.z);

                pointsYZ[i] = new IwVector3f((float)startYZ.x,
                                                    (float)startYZ.y + yzOffsetY,
                                                    (float)startYZ.z + yzOffsetZ);

                pointsZX[i] = new IwVector3f((float)startZX.x + zxOffsetX,
                                                    (float)startZX.y,
                                                    (float)startZX.z + zxOffsetZ);
                if (displayNegXTrans || displayNegYTrans)
                {
                    normalsXY[i] = new IwVector3f(0, 0, -1.0f);
                }
                else
                {
                    normalsXY[i] = new IwVector3f(0, 0, 1.0f);
                }
                if (displayNegYTrans || displayNegZTrans)
                {
                    normalsYZ[i] = new IwVector3f(-1.0f, 0, 0);
                }
                else
                {
                    normalsYZ[i] = new IwVector3f(1.0f, 0, 0);
                }
                if (displayNegZTrans || displayNegXTrans)
                {
                    normalsZX[i] = new IwVector3f(0, -1.0f, 0);
                }
                else
                {
                    normalsZX[i] = new IwVector3f(0, 1.0f, 0);
                }
            }
            // A fan of 23 triangles needs (25 - 2) * 3 = 69 indices, which matches the array size.
            pointNum = (pointNum - 2) * 3;
            IwTArray<int> triangleIndices = new IwTArray<int>(69, 69);
            int count = 1;
            // Produces 0,1,2, 0,2,3, and so on up to 0,23,24: every triangle shares the corner
            // vertex 0 with two neighbouring arc points.
            for (int i = 0; i < pointNum; i++)
            {
                if ((i + 1) % 3 == 1)
                {
                    triangleIndices[i] = 0;
                }
                if (i % 3 == 1)
                {
                    triangleIndices[i] = count;
                    count++;
                }
                if (i % 3 == 2)
                {
                    triangleIndices[i] = count;
                }
            }
            XYTrans.GenerateMesh(pointsXY, normalsXY, null, triangleIndices);
            YZTrans.GenerateMesh(pointsYZ, normalsYZ, null, triangleIndices);
            ZXTrans.GenerateMesh(pointsZX, normalsZX, null, triangleIndices);
        }
    }

    /// <summary>
    /// Empties the vertex, auxiliary and normal buffers of every handle so the next CreateGizmoMesh
    /// starts from empty meshes instead of adding to the old geometry.
    /// </summary>
    public void InitMeshes()
    {
        XRot.Mesh.VBMesh.Vertices.ReSet();
        YRot.Mesh.VBMesh.Vertices.ReSet();
        ZRot.Mesh.VBMesh.Vertices.ReSet();
        XRot.Mesh.VBMesh.AuxData1f.ReSet();
        YRot.Mesh.VBMesh.AuxData1f.ReSet();
        ZRot.Mesh.VBMesh.AuxData1f.ReSet();

        XRotIso.Mesh.VBMesh.Vertices.ReSet();
        YRotIso.Mesh.VBMesh.Vertices.ReSet();
        ZRotIso.Mesh.VBMesh.Vertices.ReSet();
        XRotIso.Mesh.VBMesh.AuxData1f.ReSet();
        YRotIso.Mesh.VBMesh.AuxData1f.ReSet();
        ZRotIso.Mesh.VBMesh.AuxData1f.ReSet();

        XScale.Mesh.VBMesh.Vertices.ReSet();
        XScale.Mesh.VBMesh.AuxData1f.ReSet();
        YScale.Mesh.VBMesh.Vertices.ReSet();
        YScale.Mesh.VBMesh.AuxData1f.ReSet();
        ZScale.Mesh.VBMesh.Vertices.ReSet();
        ZScale.Mesh.VBMesh.AuxData1f.ReSet();

        XTrans.Mesh.VBMesh.Vertices.ReSet();
        YTrans.Mesh.VBMesh.Vertices.ReSet();
        ZTrans.Mesh.VBMesh.Vertices.ReSet();
        XTrans.Mesh.VBMesh.AuxData1f.ReSet();
        YTrans.Mesh.VBMesh.AuxData1f.ReSet();
        ZTrans.Mesh.VBMesh.AuxData1f.ReSet();

        XYZScale.Mesh.VBMesh.Vertices.ReSet();

        XYTrans.Mesh.VBMesh.Vertices.ReSet();
        XYTrans.Mesh.VBMesh.Normals.ReSet();

        YZTrans.Mesh.VBMesh.Vertices.ReSet();
        YZTrans.Mesh.VBMesh.Normals.ReSet();

        ZXTrans.Mesh.VBMesh.Vertices.ReSet();
        ZXTrans.Mesh.VBMesh.Normals.ReSet();

        XYScale.Mesh.VBMesh.Vertices.ReSet();
        XYScale.Mesh.VBMesh.Normals.ReSet();
        YZScale.Mesh.VBMesh.Vertices.ReSet();
        YZScale.Mesh.VBMesh.Normals.ReSet();
        ZXScale.Mesh.VBMesh.Vertices.ReSet();
        ZXScale.Mesh.VBMesh.Normals.ReSet();
    }

    /// <summary>
    /// Colors each handle by its axis: red for X, green for Y, blue for Z, and the plane handles by
    /// their normal axis. Selected handles become yellow, and sensitive mode switches to darker
    /// shades. Combined selections are handled after the single bars, so they can turn their bars
    /// yellow.
    /// </summary>
    public void SetMeshColor()
    {
        IwColor yellow = ConvertColors.IwColorFromWMColor(Colors.Yellow);
        IwColor red = ConvertColors.IwColorFromWMColor(Colors.Red);
        IwColor green = ConvertColors.IwColorFromWMColor(Colors.LimeGreen);
        IwColor blue = ConvertColors.IwColorFromWMColor(Colors.Blue);
        IwColor gray = ConvertColors.IwColorFromWMColor(Colors.DarkGray);

        bool sensitiveTransforms = Global.OpenContext.UseSensitiveTransforms;
        if (sensitiveTransforms)
        {
            yellow = ConvertColors.IwColorFromWMColor(Colors.DarkGoldenrod);
            blue = ConvertColors.IwColorFromWMColor(Colors.DarkBlue);
            red = ConvertColors.IwColorFromWMColor(Colors.DarkRed);
            green = ConvertColors.IwColorFromWMColor(Colors.DarkGreen);
            gray = ConvertColors.IwColorFromWMColor(Colors.DarkSlateGray);
        }

        if (SelectionFlags[(int)SubGizmoIndex.XRot])
            XRot.BaseColor = yellow;
        else
            XRot.BaseColor = red;

        if (SelectionFlags[(int)SubGizmoIndex.YRot])
            YRot.BaseColor = yellow;
        else
            YRot.BaseColor = green;

        if (SelectionFlags[(int)SubGizmoIndex.ZRot])
            ZRot.BaseColor = yellow;
        else
            ZRot.BaseColor = blue;

        if (SelectionFlags[(int)SubGizmoIndex.XRotIso])
            XRotIso.BaseColor = yellow;
        else
            XRotIso.BaseColor = red;

        if (SelectionFlags[(int)SubGizmoIndex.YRotIso])
            YRotIso.BaseColor = yellow;
        else
            YRotIso.BaseColor = green;

        if (SelectionFlags[(int)SubGizmoIndex.ZRotIso])
            ZRotIso.BaseColor = yellow;
        else
            ZRotIso.BaseColor = blue;

        if (SelectionFlags[(int)SubGizmoIndex.XScale])
            XScale.BaseColor = yellow;
        else
            XScale.BaseColor = red;

        if (SelectionFlags[(int)SubGizmoIndex.YScale])
            YScale.BaseColor = yellow;
        else
            YScale.BaseColor = green;

        if (SelectionFlags[(int)SubGizmoIndex.ZScale])
            ZScale.BaseColor = yellow;
        else
            ZScale.BaseColor = blue;

        // Runs after the per-bar colors, so a uniform selection turns all three bars yellow. The
        // dot's materials are set up again because its base color was just changed.
        if (SelectionFlags[(int)SubGizmoIndex.XYZScale])
        {
            XScale.BaseColor = yellow;
            YScale.BaseColor = yellow;
            ZScale.BaseColor = yellow;

            XYZScale.BaseColor = yellow;
            XYZScale.SetupMaterials();
        }
        else
        {
            XYZScale.BaseColor = gray;
            XYZScale.SetupMaterials();
        }

        // The XY square takes blue, YZ red and ZX green, matching the normal axes Z, X and Y.
        if (SelectionFlags[(int)SubGizmoIndex.XYScale])
        {
            XScale.BaseColor = yellow;
            YScale.BaseColor = yellow;
            if (XYScale != null)
            {
                XYScale.BaseColor = yellow;
            }
        }
        else if (XYScale != null)
        {
            XYScale.BaseColor = blue;
        }

        if (SelectionFlags[(int)SubGizmoIndex.YZScale])
        {
            YScale.BaseColor = yellow;
            ZScale.BaseColor = yellow;
            if (YZScale != null)
            {
                YZScale.BaseColor = yellow;
            }
        }
        else if (YZScale != null)
        {
            YZScale.BaseColor = red;
        }

        if (SelectionFlags[(int)SubGizmoIndex.ZXScale])
        {
            XScale.BaseColor = yellow;
            ZScale.BaseColor = yellow;
            if (ZXScale != null)
            {
                ZXScale.BaseColor = yellow;
            }
        }
        else
        {
            ZXScale.BaseColor = green;
        }

        if (SelectionFlags[(int)SubGizmoIndex.XTrans])
            XTrans.BaseColor = yellow;
        else
            XTrans.BaseColor = red;

        if (SelectionFlags[(int)SubGizmoIndex.YTrans])
            YTrans.BaseColor = yellow;
        else
            YTrans.BaseColor = green;

        if (SelectionFlags[(int)SubGizmoIndex.ZTrans])
            ZTrans.BaseColor = yellow;
        else
            ZTrans.BaseColor = blue;

        // Plane translation handles are only recolored while they are being displayed.
        if (displayDualAxisTransform)
        {
            if (SelectionFlags[(int)SubGizmoIndex.XYTrans])
                XYTrans.BaseColor = yellow;
            else
                XYTrans.BaseColor = blue;

            if (SelectionFlags[(int)SubGizmoIndex.YZTrans])
                YZTrans.BaseColor = yellow;
            else
                YZTrans.BaseColor = red;

            if (SelectionFlags[(int)SubGizmoIndex.ZXTrans])
                ZXTrans.BaseColor = yellow;
            else
                ZXTrans.BaseColor = green;
        }

        // Copies each plane handle's front color to its back, so it shows the same color whichever
        // face is toward the camera.
        SyncTwoSidedColor(XYScale);
        SyncTwoSidedColor(YZScale);
        SyncTwoSidedColor(ZXScale);
        SyncTwoSidedColor(XYTrans);
        SyncTwoSidedColor(YZTrans);
        SyncTwoSidedColor(ZXTrans);
    }

    /// <summary>
    /// Copy the front color of the mesh's first subset to its back color.
    /// </summary>
    private static void SyncTwoSidedColor(ShadedGraphicsCacheMesh mesh)
    {
        // The null-conditional chain makes the comparison false when the wrapper or its mesh is
        // null, and an empty subset list also fails the test, so nothing is copied in those cases.
        if (mesh?.Mesh?.Subsets.Size > 0)
        {
            mesh.Mesh.Subsets[0].ColorBack = mesh.Mesh.Subsets[0].Color;
        }
    }

    /// <summary>
    /// Clears the list and fills it with six points at plus and minus size along world X, Y and Z.
    /// With origin (0,0,0) and size 2 it yields (2,0,0), (-2,0,0), (0,2,0), (0,-2,0), (0,0,2) and
    /// (0,0,-2).
    /// </summary>
    public void LoadSphereSelectionPoints(IwVector3d origin, double size,
                                          IwTArray<IwVector3d> points)
    {
        points.ReSet();

        points.Add (origin + IwVector3d.UnitX * size);
        points.Add (origin - IwVector3d.UnitX * size);

        points.Add (origin + IwVector3d.UnitY * size);
        points.Add (origin - IwVector3d.UnitY * size);

        points.Add (origin + IwVector3d.UnitZ * size);
        points.Add (origin - IwVector3d.UnitZ * size);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Stored for callers; nothing in this class reads it.
    /// </summary>
    public IwAxis2Placement NodesObjectOffset
    {
        get => m_offset;
        set => m_offset = value;
    }

    public IwVector3d Scale
    {
        get => m_scale;
        set => m_scale = value;
    }

    /// <summary>
    /// When true, the view-based overload of SetOptimalViewingOrientation leaves the displayed
    /// sides of the axes unchanged.
    /// </summary>
    public bool DisableOrientationUpdate { get; set; }

    /// <summary>
    /// Read at the end of ValidateGizmoDisplay; None skips every suppression test.
    /// </summary>
    public SuppressSubGizmoFlags ComponentSuppressionFlags { get; set; }
    /// <summary>
    /// Multiplies every Radius computation, so 2.0 draws all handles twice as far out and twice as
    /// large.
    /// </summary>
    public double RadiusScale { get; set; } = 1.0;

    /// <summary>
    /// Read in Render to decide whether CreateGizmoMesh must run; SetOptimalViewingOrientation and
    /// the Radius setter set it.
    /// </summary>
    public bool NeedsUpdate
    {
        get => needsUpdate;
        set => needsUpdate = value;
    }

    /// <summary>
    /// Any different value, compared exactly, marks the meshes for rebuilding; assigning the same
    /// value changes nothing.
    /// </summary>
    public double Radius
    {
        get => radius;
        set
        {
            if (value != radius)
            {
                needsUpdate = true;
            }

            radius = value;
        }
    }

    IwAxis2Placement m_offset = new(false);
    IwVector3d m_scale = new(1.0, 1.0, 1.0);

    /// <summary>
    /// Set through SetDimension; 3 means no dimensional hiding.
    /// </summary>
    private int Dimension { get; set; }
    private IwVector3d DimensionVector { get; set; }

    public bool EnableGizmoEditing { get; set; }

    /// <summary>
    /// Both arrays have one slot for each SubGizmoIndex value from 0 to 19; DisplayFlags is
    /// refilled every frame, and SelectionFlags changes on begin, end and external selection.
    /// </summary>
    public IwTArray<bool> DisplayFlags = new(20, 20);
    public IwTArray<bool> SelectionFlags = new(20, 20);

    /// <summary>
    /// These four switches decide both whether each handle group's geometry is built and whether it
    /// is drawn.
    /// </summary>
    public bool displayRotation = true;
    public bool displayDualAxisTransform = true;
    public bool displayTranslate = true;
    public bool displayScale = true;

    #endregion

    #region Variables

    private double radius;
    private bool needsUpdate;
    /// <summary>
    /// In the Dimension 0 and 1 cases of ValidateGizmoDisplay this decides whether the rings stay
    /// available.
    /// </summary>
    public bool softSelectionEnabled;
    /// <summary>
    /// The previous mouse position of the current drag; OnBegin sets it to the press point and
    /// OnMove advances it after each handled step.
    /// </summary>
    public int lastMouseX;
    public int lastMouseY;
    /// <summary>
    /// The last scale factor produced by OnMove or SetValue, exposed through GetLastScale.
    /// </summary>
    IwVector3d lastScale;
    /// <summary>
    /// World-space point on the active ring's plane from the previous step; OnBegin seeds it.
    /// </summary>
    IwVector3d lastRotPoint;

    /// <summary>
    /// The current parameter along the iso axis, and the press parameter used as the divisor for
    /// converting motion into degrees.
    /// </summary>
    double lastIsoRotAxisParam, lastIsoRotAxisParamOrig;
    /// <summary>
    /// True places that axis's arrows, bars, squares and ring arc on the negative side of the
    /// gizmo.
    /// </summary>
    public bool displayNegXTrans, displayNegYTrans, displayNegZTrans;

    //renderables
    ScreenSpaceEdgeGCM XRot;
    /// <summary>
    /// Each field holds one handle's geometry; Dispose releases them all, and InitMeshes empties
    /// them before each rebuild.
    /// </summary>
    ScreenSpaceEdgeGCM YRot;
    ScreenSpaceEdgeGCM ZRot;

    ScreenSpaceEdgeGCM XRotIso;
    ScreenSpaceEdgeGCM YRotIso;
    ScreenSpaceEdgeGCM ZRotIso;

    ScreenSpaceEdgeGCM XScale;
    ScreenSpaceEdgeGCM YScale;
    ScreenSpaceEdgeGCM ZScale;
    ScreenSpacePointGCM XYZScale;

    ShadedGraphicsCacheMesh XYScale;
    ShadedGraphicsCacheMesh YZScale;
    ShadedGraphicsCacheMesh ZXScale;

    ScreenSpaceEdgeGCM XTrans;
    ScreenSpaceEdgeGCM YTrans;
    ScreenSpaceEdgeGCM ZTrans;

    ShadedGraphicsCacheMesh XYTrans;
    ShadedGraphicsCacheMesh YZTrans;
    ShadedGraphicsCacheMesh ZXTrans;

    /// <summary>
    /// The snapped increment applied in the latest rotation step.
    /// </summary>
    public double deltaAngle;
    /// <summary>
    /// Raw, unsnapped angle accumulated over the current drag; OnEnd resets it.
    /// </summary>
    public double totalRotationAngle;
    /// <summary>
    /// Snapped running angle shown next to the cursor.
    /// </summary>
    public double lockedTotalAngle;
    /// <summary>
    /// Sum of the increments actually applied this drag, subtracted from the snapped total to get
    /// the next increment.
    /// </summary>
    double snappedRotationAngle = 0.0;
    /// <summary>
    /// Factor shown next to the cursor during scale drags, 1.0 + di.
    /// </summary>
    double totalScaleValue = 0.0;
    /// <summary>
    /// Signed running distance of a single-axis drag shown next to the cursor.
    /// </summary>
    public double totalAxisMove = 0;

    /// <summary>
    /// Cached resize cursor returned by GetGizmoCursor.
    /// </summary>
    Cursor myCursor;
    /// <summary>
    /// Keeps the arrows and center dot visible while the mouse is down, including when editing is
    /// disabled.
    /// </summary>
    public bool ForceOriginVisible;
    /// <summary>
    /// Running total of plane-drag movement in the node's frame; OnEnd sets it back to zero.
    /// </summary>
    [NonSerialized] public IwVector3d totalDualAxisMove = new(0, 0, 0);
    #endregion
}
