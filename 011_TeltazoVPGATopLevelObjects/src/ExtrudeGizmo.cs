/*
 * A drag handle that moves an edited node along its local Z axis, drawn as one arrow mesh and
 * reporting its progress through a callback. OnBegin records the mouse position and current
 * placement, and selects the arrow when the hit's sub-cache index is 0. OnMove projects the
 * previous and current pick rays onto the world Z axis, turns the change into a local translation,
 * composes it onto the placement, and keeps a signed running distance shown near the cursor.
 * SetValue applies a typed distance along the same axis. Render rebuilds the arrow when Radius has
 * changed and colours it yellow when selected, blue otherwise, while OnEnd clears the selection
 * and the running distance.
 */
using System;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects;

public class ExtrudeGizmo : Gizmo
{
    [PersistedEnum("psiw.vpgatoplevelobjects.extrudegizmo.displaysubgizmoindex")]
    public enum DisplaySubGizmoIndex
    {
        DisplayTransZ
    }

    /// <summary>
    /// Holds one flag, index 0 matching DisplayTransZ; ValidateGizmoDisplay and CreateGizmoMesh set
    /// it to true.
    /// </summary>
    public IwTArray<bool> DisplayFlags { get; set; } = new IwTArray<bool>(1, 1);

    /// <summary>
    /// Multiplies Radius to give the arrow's height in CreateGizmoMesh.
    /// </summary>
    public double LengthScale { get; set; } = 1.0;

    /// <summary>
    /// Multiplies the platform gizmo thickness to give the arrow's shaft radius.
    /// </summary>
    public double ThicknessScale { get; set; } = 1.0;

    public bool displayTranslate = true;

    /// <summary>
    /// OnMove uses the returned value as the new running distance unless it equals
    /// 1.7976931348623157E+307, which leaves the distance unchanged; SetValue ignores the return.
    /// </summary>
    public delegate double UpdateExtrudeGizmoCallback(object node, ExtrudeGizmo gizmo);

    public UpdateExtrudeGizmoCallback UpdateExtrudeGizmoEvent;

    /// <summary>
    /// Backing field for Radius; changing it through the property sets needsUpdate so Render
    /// rebuilds the arrow.
    /// </summary>
    private double radius;

    private bool needsUpdate;

    /// <summary>
    /// Mouse position from the previous event, used to build the earlier pick ray in OnMove.
    /// </summary>
    private int lastMouseX;

    private int lastMouseY;

    private IwAxis2Placement m_offset = new IwAxis2Placement(false);

    private IwVector3d m_scale = new IwVector3d(1.0, 1.0, 1.0);

    /// <summary>
    /// The arrow mesh; sub-cache index 0 in a hit refers to it.
    /// </summary>
    private ScreenSpaceEdgeGCM zTrans;

    public bool zTransformSelected;

    /// <summary>
    /// Signed distance dragged since OnBegin, shown near the cursor and reset in OnEnd.
    /// </summary>
    private double totalAxisMove;

    private int Dimension
    {
        get;
        set;
    }

    private IwVector3d DimensionVector
    {
        get;
        set;
    }

    public IwAxis2Placement NodesObjectOffset
    {
        get
        {
            return m_offset;
        }
        set
        {
            m_offset = value;
        }
    }

    public IwVector3d Scale
    {
        get
        {
            return m_scale;
        }
        set
        {
            m_scale = value;
        }
    }

    /// <summary>
    /// Scales the arrow's start point along Z; as an auto property it defaults to 0, so the arrow
    /// starts at the origin until set.
    /// </summary>
    public double OffsetMultiplier
    {
        get;
        set;
    }

    public bool NeedsUpdate
    {
        get => needsUpdate;
        set => needsUpdate = value;
    }

    /// <summary>
    /// The setter flags needsUpdate only when the value really changes, so assigning the same
    /// radius does not force a mesh rebuild.
    /// </summary>
    public double Radius
    {
        get
        {
            return radius;
        }
        set
        {
            if (value != radius)
            {
                needsUpdate = true;
            }

            radius = value;
        }
    }

    /// <summary>
    /// Passes no node to the base and records initialPlace as the original display placement
    /// instead.
    /// </summary>
    public ExtrudeGizmo(string gizmoName, GraphNode owner, IwAxis2Placement initialPlace, object commandMode, UpdateExtrudeGizmoCallback gizmoCallback = null)
        : base(gizmoName, owner, null, commandMode)
    {
        OriginalDisplayNodePlacement = initialPlace;
        Dimension = 3;
        DimensionVector = new IwVector3d(1.0, 1.0, 1.0);
        UpdateExtrudeGizmoEvent = gizmoCallback;
        m_localPlacement.Translate(new IwVector3d(0.0, 0.0, 0.0));
        // The radius field starts at 0, so any nonzero pixel size times gizmo size changes it and
        // marks the mesh for building on first Render.
        Radius = OnePixelSize * Global.PlatformSettings.GizmoSize;
        zTrans = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Colors.Yellow), GraphicsCacheObjType.Gizmo);
        zTrans.Owner = this;
    }

    /// <summary>
    /// Edits an existing node, so no original display placement is recorded here.
    /// </summary>
    public ExtrudeGizmo(string gizmoName, GraphNode owner, AbsGeometricObject nodeToEdit, object commandMode, UpdateExtrudeGizmoCallback gizmoCallback = null)
        : base(gizmoName, owner, nodeToEdit, commandMode)
    {
        Dimension = 3;
        DimensionVector = new IwVector3d(1.0, 1.0, 1.0);
        UpdateExtrudeGizmoEvent = gizmoCallback;
        m_localPlacement.Translate(new IwVector3d(0.0, 0.0, 0.0));
        Radius = OnePixelSize * Global.PlatformSettings.GizmoSize;
        zTrans = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Colors.Yellow), GraphicsCacheObjType.Gizmo);
        zTrans.Owner = this;
    }

    public override void ClearSelections()
    {
        zTransformSelected = false;
    }

    /// <summary>
    /// Releases the arrow mesh and drops the callback so the gizmo no longer calls into its owner.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (zTrans != null)
            {
                zTrans.Dispose();
            }

            UpdateExtrudeGizmoEvent = null;
        }

        base.Dispose(disposing);
    }

    public override void OnEnd()
    {
        base.OnEnd();
        zTransformSelected = false;
        totalAxisMove = 0.0;
        GlobalCore.UICallback.CloseNumberWindow();
    }

    public void SetDimension(int dimension, IwVector3d dimensionVector)
    {
        Dimension = dimension;
        DimensionVector = dimensionVector;
    }

    /// <summary>
    /// Moves val units along the local Z axis, e.g. val 5 gives translation (0,0,5) in local terms;
    /// the result becomes the new original placement so later moves stack on it, and the delta is
    /// stored for the callback, which runs before and after the graphics invalidation.
    /// </summary>
    public override void SetValue(double val)
    {
        IwVector3d translation = GetSelectedAxisInLocalSpace() * val;
        var iwAxis2Placement = new IwAxis2Placement(translation);
        m_originalPlacement.TransformAxis2Placement(iwAxis2Placement, ref m_localPlacement);
        m_originalPlacement = m_localPlacement;
        m_deltaLocalPlacement = iwAxis2Placement;
        if (UpdateExtrudeGizmoEvent != null)
        {
            UpdateExtrudeGizmoEvent(BaseEditingNode, this);
        }

        Invalidate(ValidationTypes.AllGraphics);
        if (UpdateExtrudeGizmoEvent != null)
        {
            UpdateExtrudeGizmoEvent(BaseEditingNode, this);
        }
    }

    /// <summary>
    /// Without Ctrl held the previous selection is cleared first; with Ctrl a selected arrow stays
    /// selected even when another part is hit.
    /// </summary>
    public override void OnBegin(int x, int y, SelectionHit hit)
    {
        base.OnBegin(x, y, hit);
        m_originalPlacement = m_localPlacement;
        lastMouseX = x;
        lastMouseY = y;
        if (!NativeMethods.IsKeyDown(WindowsKey.ControlKey))
        {
            zTransformSelected = false;
        }

        if (hit.subCacheIndex == 0)
        {
            zTransformSelected = true;
        }
    }

    /// <summary>
    /// Only the Z arrow can be selected, so this returns 0 or 1.
    /// </summary>
    public int NumberSelectedAxes()
    {
        int result = 0;
        if (zTransformSelected)
        {
            result++;
        }

        return result;
    }

    /// <summary>
    /// Asserts exactly one selection; with none it returns a zero vector.
    /// </summary>
    public IwVector3d GetSelectedAxisInWorldSpace()
    {
        if (NumberSelectedAxes() != 1)
        {
            IwAssert.Fails();
        }

        if (zTransformSelected)
        {
            return GetWorldPlacement().ZAxis;
        }

        return new IwVector3d();
    }

    public IwVector3d GetSelectedAxisInLocalSpace()
    {
        if (NumberSelectedAxes() != 1)
        {
            IwAssert.Fails();
        }

        if (zTransformSelected)
        {
            return LocalPlacement.ZAxis;
        }

        return new IwVector3d();
    }

    public override bool IsAnythingInGizmoSelected()
    {
        if (zTransformSelected)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// With the mouse up the arrow is visible; with it down it stays visible only if it is the
    /// selected part.
    /// </summary>
    public void SetComponentVisibility(bool mouseIsDown)
    {
        zTrans.Visible = !mouseIsDown;
        if (mouseIsDown && zTransformSelected)
        {
            zTrans.Visible = true;
        }
    }

    public override void OnMove(int x, int y, double t)
    {
        base.OnMove(x, y, t);
        GizmoContainer.Acceleration = 1.0;
        GizmoContainer.EditOffset = false;
        Viewport activeViewport = Global.ActiveViewport;
        // Rays for the previous and current mouse positions; their difference along the axis gives
        // this step's movement.
        activeViewport.CreateWorldSpaceRay64(lastMouseX, lastMouseY, out var pickLineStart, out var pickLineEnd);
        activeViewport.CreateWorldSpaceRay64(x, y, out var result, out var result2);
        if (NumberSelectedAxes() == 1)
        {
            IwVector3d origin = GetWorldPlacement().Origin;
            IwVector3d selectedAxisInWorldSpace = GetSelectedAxisInWorldSpace();
            IwVector3d selectedAxisInLocalSpace = GetSelectedAxisInLocalSpace();
            // s and s2 are the parameters along the axis closest to each ray, so with s 2 and s2 5
            // the translation is 3 units of local Z.
            IwGeometryUtilities.LineLineClosestPoint(origin, selectedAxisInWorldSpace, pickLineStart, pickLineEnd, out var s, out var _);
            IwGeometryUtilities.LineLineClosestPoint(origin, selectedAxisInWorldSpace, result, result2, out var s2, out _);
            IwVector3d iwVector3d = s * selectedAxisInLocalSpace;
            IwVector3d iwVector3d2 = s2 * selectedAxisInLocalSpace;
            IwVector3d translation = iwVector3d2 - iwVector3d;
            // The sign comes from comparing lengths: s 2 to s2 5 adds 3, s 5 to s2 2 subtracts 3,
            // and s -2 to s2 -5 also adds 3.
            if (iwVector3d.Length() > iwVector3d2.Length())
            {
                totalAxisMove -= translation.Length();
            }
            else
            {
                totalAxisMove += translation.Length();
            }

            IwAxis2Placement iwAxis2Placement = new IwAxis2Placement(translation);
            m_originalPlacement.TransformAxis2Placement(iwAxis2Placement, ref m_localPlacement);
            // As in SetValue, the composed placement becomes the base for the next move.
            m_originalPlacement = m_localPlacement;
            m_deltaLocalPlacement = iwAxis2Placement;
            if (UpdateExtrudeGizmoEvent != null)
            {
                double num = UpdateExtrudeGizmoEvent(BaseEditingNode, this);
                if (num != 1.7976931348623157E+307)
                {
                    totalAxisMove = num;
                }
            }

            GlobalCore.UICallback.ShowInInfoDisplayNearCursor(totalAxisMove, GizmoUnits);
        }

        // Stored after the move so the next OnMove measures only the new step.
        lastMouseX = x;
        lastMouseY = y;
        Invalidate(ValidationTypes.Geometry);
    }

    /// <summary>
    /// Rescales only when the pixel size drifts by more than 10%, e.g. 0.01 to 0.012 is 20%; the
    /// radius is then the mean window dimension times pixel size times 0.08, so 1000 by 800 at 0.01
    /// gives 900 times 0.01 times 0.08, which is 0.72.
    /// </summary>
    public override void ValidateScreenSize(Viewport viewport)
    {
        IwVector3d origin = m_localPlacement.Origin;
        double onePixelSizeInWorldSpace = viewport.GetOnePixelSizeInWorldSpace(origin);
        if (Math.Abs(onePixelSizeInWorldSpace - OnePixelSize) / OnePixelSize > 0.1)
        {
            Invalidate(ValidationTypes.Geometry);
            OnePixelSize = onePixelSizeInWorldSpace;
            GlobalCore.UICallback.GetWindowSize(out var width, out var height);
            double axis2PlacementWindowWidth = (width + height) / 2.0;
            Radius = axis2PlacementWindowWidth * OnePixelSize * 0.08;
        }
    }

    /// <summary>
    /// Draws nothing when the node is hidden, active gizmos are not displayed, or another gizmo is
    /// being dragged.
    /// </summary>
    public override void Render(Viewport viewport)
    {
        if (!IsNodeVisible)
        {
            return;
        }

        if (!GizmoCommandMode.DisplayActiveGizmos)
        {
            return;
        }

        if (GizmoContainer.DraggingGizmo && Global.OpenContext.GizmoObjContainer.ActiveGizmo != this)
        {
            return;
        }

        ValidateScreenSize(viewport);
        AbsGeometricObject item = BaseEditingNode as AbsGeometricObject;
        if (!m_originalPlacement.Equals(item))
        {
            Invalidate(ValidationTypes.Geometry);
        }

        IwMatrix worldTransformMatrix = WorldTransformMatrix;
        try
        {
            Global.SetCurrentWorldTransform(worldTransformMatrix);
            // The mesh is rebuilt only when a radius change or an outside request flagged it.
            if (needsUpdate)
            {
                CreateGizmoMesh();
                needsUpdate = false;
            }

            if (zTransformSelected)
            {
                zTrans.BaseColor = ConvertColors.IwColorFromWMColor(Colors.Yellow);
            }
            else
            {
                zTrans.BaseColor = ConvertColors.IwColorFromWMColor(Colors.Blue);
            }

            viewport.DrawMesh(this, zTrans, worldTransformMatrix);
        }
        finally
        {
            Global.SetCurrentWorldTransform(worldTransformMatrix);
        }
    }

    public void ValidateGizmoDisplay(IwVector3d pt, IwVector3d vec)
    {
        double num = OnePixelSize * Global.PlatformSettings.GizmoSize;
        if (num != Radius)
        {
            Radius = num;
        }

        IwAxis2Placement worldPlacement = GetWorldPlacement();
        vec.AngleBetweenInDegrees(worldPlacement.XAxis);
        vec.AngleBetweenInDegrees(worldPlacement.YAxis);
        vec.AngleBetweenInDegrees(worldPlacement.ZAxis);
        DisplayFlags[0] = true;
    }

    /// <summary>
    /// Shaft radius is the scaled thickness t, body radius 2t, head radius Radius times 0.4, height
    /// Radius times LengthScale; with Radius 0.72 and LengthScale 1, height is 0.72 and head radius
    /// 0.288.
    /// </summary>
    public void CreateGizmoMesh()
    {
        DisplayFlags[0] = true;
        Invalidate(ValidationTypes.Geometry);
        float num = (float)(Global.PlatformSettings.GizmoThickness * ThicknessScale);
        double num2 = OnePixelSize * Global.PlatformSettings.GizmoSize;
        if (num2 != Radius)
        {
            Radius = num2;
        }

        // Clears old vertices so the new arrow replaces, rather than adds to, the previous one.
        InitMeshes();
        double height = Radius * LengthScale;
        double radius = num;
        double bodyRadius = num + num;
        double radius2 = Radius * 0.2 * 2.0;
        zTrans.SizeInPixelUnitsScaleFactor = 2.0;
        zTrans.Add3DVector(IwVector3d.UnitZ * height * OffsetMultiplier, IwVector3d.UnitZ, height, radius, radius2, bodyRadius);
        zTrans.GenerateMesh();
    }

    public void InitMeshes()
    {
        zTrans.Mesh.VBMesh.Vertices.ReSet();
    }

    /// <summary>
    /// Applies the same selected and unselected colours that Render sets.
    /// </summary>
    public void SetMeshColor()
    {
        if (zTransformSelected)
        {
            zTrans.BaseColor = ConvertColors.IwColorFromWMColor(Colors.Yellow);
        }
        else
        {
            zTrans.BaseColor = ConvertColors.IwColorFromWMColor(Colors.Blue);
        }
    }
}
