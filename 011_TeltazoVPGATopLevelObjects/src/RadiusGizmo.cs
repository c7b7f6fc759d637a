/*
 * Draws an arc of the current radius around the edited node's origin and lets the user drag its
 * rim to change the radius while the centre stays put. OnBegin marks the rim selected when the hit
 * falls in sub-cache 0 to 3 and snapshots the radius. OnMove derives a new radius from the press
 * point and the current cursor hit on the node's plane. Each change flows through the Radius
 * setter and Updated to UpdateRadiusGizmoEvent. Render rebuilds the line mesh on every frame and
 * colours it yellow while selected, lawn green otherwise.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System.Numerics;
using static Teltazo.OpenGL.BuiltInVulkanEffects;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// The user can just drag the radius, and not the center.
/// </summary>
public class RadiusGizmo : Gizmo
{
  #region variables and properties

  //Radius handling
  public delegate void UpdateRadiusGizmoCallback(object node, RadiusGizmo gizmo);

  /// <summary>
  /// Receives the edited node and this gizmo after each radius change; it is set to null on
  /// dispose.
  /// </summary>
  public UpdateRadiusGizmoCallback? UpdateRadiusGizmoEvent;

  private double m_radius;
  /// <summary>
  /// Radius at drag start; OnMove adds the cursor's distance change to this value rather than to
  /// the live one.
  /// </summary>
  private double m_originalRadius;
  private IwAxis2Placement m_offset = new(false);
  private double startAngleDeg;

  public double StartAngleDeg
  {
    get => startAngleDeg;
    set => startAngleDeg = value;
  }

  /// <summary>
  /// Defaults to 360, so with a start of 0 the arc is a full circle in both CreateCircle and
  /// CreateRotationCircleA.
  /// </summary>
  private double endAngleDeg = 360;

  public double EndAngleDeg
  {
    get => endAngleDeg;
    set => endAngleDeg = value;
  }

  public double Radius
  {
    get => m_radius;
    set
    {
      // Only an actual change calls Updated, so repeated equal values fire no callback.
      if (m_radius != value)
      {
        m_radius = value;

        Updated();
      }
    }
  }

  public ScreenSpaceEdgeGCM meshA;

  public bool needsUpdate;

  /// <summary>
  /// Set by OnBegin for a hit on the rim parts and cleared by OnEnd or ClearSelections; it drives
  /// selection priority and the mesh colour.
  /// </summary>
  public bool radiusSelected;

  public override void ClearSelections() => radiusSelected = false;

  #endregion

  #region Constructors

  public RadiusGizmo(string gizmoName, GraphNode owner, AbsGeometricObject nodeToEdit, object commandMode, UpdateRadiusGizmoCallback gizmoCallback)
    : base(gizmoName, owner, nodeToEdit, commandMode)
  {
    UpdateRadiusGizmoEvent = gizmoCallback;
    // The mesh starts yellow, but Render overwrites its colour on every frame from radiusSelected.
    meshA = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Yellow), GraphicsCacheObjType.Gizmo, true);

    meshA.Owner = this;
  }

  #endregion

  #region Public Functions

  public override bool IsAnythingInGizmoSelected() //This override will determine what gets preselected
  {
    if (radiusSelected)
      return true;
    return false;
  }

  /// <summary>
  /// Returns a canonical circle at the default placement, trimmed to the angle range; callers must
  /// dispose it.
  /// </summary>
  public IwBSCircle CreateCircle()
  {
    IwBSCircle.CreateCanonical(new IwAxis2Placement(false), Radius, out IwBSCircle retVal);
    IwExtent1d ext = new(StartAngleDeg, EndAngleDeg);
    retVal.AdjustSTEPInterval(ext);

    return retVal;
  }

  /// <summary>
  /// Invalidates the gizmo and its graphics, then hands the edited node and this gizmo to the
  /// callback when one is set.
  /// </summary>
  public void Updated()
  {
    Invalidate(ValidationTypes.None);
    // Update the parent
    Invalidate(ValidationTypes.AllGraphics | ValidationTypes.None);

    if (UpdateRadiusGizmoEvent is not null)
    {
      UpdateRadiusGizmoEvent(BaseEditingNode, this);
    }
  }

  #endregion

  #region Public Virtual Functions

  /// <summary>
  /// Releases the mesh and drops the callback, so a disposed gizmo no longer calls back into the
  /// edited node.
  /// </summary>
  protected override void Dispose(bool disposing)
  {
    if (disposing)
    {
      if (meshA is not null)
        meshA.Dispose();

      UpdateRadiusGizmoEvent = null;
    }

    base.Dispose(disposing);
  }

  public override void OnEnd()
  {
    base.OnEnd();

    // Selection and graphics are reset only when a drag had begun; the flag is then cleared either
    // way.
    if (m_hasBegun)
    {
      radiusSelected = false;
      Invalidate(ValidationTypes.AllGraphics);
    }

    m_hasBegun = false;
  }

  public override void OnBegin(int x, int y, SelectionHit hit)
  {
    base.OnBegin(x, y, hit);
    m_originalPlacement = m_localPlacement;
    m_originalRadius = m_radius;

    // Selection starts cleared and is set only for sub-cache indices 0 to 3, so a hit on any other
    // part begins a drag without selecting the rim.
    radiusSelected = false;

    if (hit.subCacheIndex == 0 || // radius object
        hit.subCacheIndex == 1 || // radianvalue
        hit.subCacheIndex == 2 || // value
        hit.subCacheIndex == 3)   // arrow
      radiusSelected = true;

    Invalidate(ValidationTypes.AllGraphics);
  }

  public bool RotationAxisIsSelected()
  {
    if (radiusSelected)
      return true;
    return false;
  }

  public IwBSCircle CreateRotationCircleA()
  {
    // The drawn arc is the current Radius plus a thousandth of the gizmo's world size. For
    // example, GizmoSize 100 at a pixel size of 0.01 gives fPixelCircleSize 1 and adds 0.001.
    float fPixelCircleSize = (float)(Global.PlatformSettings.GizmoSize * OnePixelSize);
    IwBSCircle.CreateCanonical(new IwAxis2Placement(new IwVector3d(0.0, 0.0, 0.0), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0)), fPixelCircleSize / 1.3, out IwBSCircle circle1);
    circle1.Dispose();

    //Circle had to be made around its radius to make the geometry work
    IwBSCircle circle2 = new(new IwVector3d(0, 0, 0), IwVector3d.UnitX, IwVector3d.UnitY, new IwExtent1d(StartAngleDeg, EndAngleDeg), Radius + fPixelCircleSize / 1000, 3);
    return circle2;
  }

  public override void OnMove(int x, int y, double t)
  {
    base.OnMove(x, y, t);
    GizmoContainer.Acceleration = 1;
    GizmoContainer.EditOffset = false;

    if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey))
      GizmoContainer.Acceleration = 0.5;

    if (NativeMethods.IsKeyDown(WindowsKey.ControlKey))
      GizmoContainer.Acceleration = 2;

    // This check comes last, so Shift plus Ctrl overrides the single-key values.
    if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey) && NativeMethods.IsKeyDown(WindowsKey.ControlKey))
      GizmoContainer.Acceleration = 0.1;

    Viewport vp = Global.ActiveViewport;

    // Rays from the press point and the current point are hit against the node's world plane; if
    // either misses or runs parallel, the radius stays as it was.
    vp.CreateWorldSpaceRay64(OriginalX, OriginalY, out IwVector3d rayOrigin1, out IwVector3d rayDir1);
    vp.CreateWorldSpaceRay64(x, y, out IwVector3d rayOrigin2, out IwVector3d rayDir2);

    IwBSCircle circle = CreateCircle();
    IwAxis2Placement wp = GetWorldPlacement();

    if (!IwGeometryUtilities.LinePlaneIntersect(rayOrigin1, rayDir1, wp.Origin, wp.ZAxis, out double t1,
      out bool isParallel))
      return;

    if (isParallel)
      return;

    if (!IwGeometryUtilities.LinePlaneIntersect(rayOrigin2, rayDir2, wp.Origin, wp.ZAxis, out double t2,
      out isParallel))
      return;

    if (isParallel)
      return;

    // Calculate Origins 
    IwVector3d pt1 = rayOrigin1 + t1 * rayDir1;
    IwVector3d pt2 = rayOrigin2 + t2 * rayDir2;

    // Get distances
    double distOffset1 = wp.Origin.DistanceBetween(pt1);
    double distOffset2 = wp.Origin.DistanceBetween(pt2);

    // With an original radius of 5, a press hit at distance 3 and a current hit at 4.5, the new
    // radius is 6.5; a negative result is clamped to 0.
    Radius = m_originalRadius + distOffset2 - distOffset1;
    if (Radius < 0.0)
      Radius = 0.0;
    circle.Dispose();

    Updated();
  }

  public override void ValidateScreenSize(Viewport viewport)
  {
    IwVector3d viewTestPt = m_localPlacement.Origin;

    double newOnePixelSize = viewport.GetOnePixelSizeInWorldSpace(viewTestPt);

    // The pixel size is refreshed only after a change of more than 10 percent. A move from 0.02 to
    // 0.023 is 15 percent and invalidates the graphics; a move to 0.021 is 5 percent and keeps the
    // old value.
    if ((Math.Abs(newOnePixelSize - OnePixelSize) / OnePixelSize) > 0.1) // 10% test
    {
      Invalidate(ValidationTypes.AllGraphics);
      OnePixelSize = newOnePixelSize;
    }
  }

  public override void Render(Viewport viewport)
  {
    if (!IsNodeVisible)
      return;

    if (!GizmoCommandMode.DisplayActiveGizmos)
      return;

    if (GizmoContainer.DraggingGizmo && Global.OpenContext.GizmoObjContainer.ActiveGizmo != this)
      return;  // But you can continue "dragging" in the 3D space outside of the gizmo
    // intentionally

    ValidateScreenSize(viewport);

    if (BaseEditingNode is AbsGeometricObject geomObj && !m_originalPlacement.Equals(geomObj))
      Invalidate(ValidationTypes.None | ValidationTypes.AllGraphics);

    // The same matrix is set before drawing and again in the finally block, so it is in place even
    // if drawing throws.
    IwMatrix wXformMatrix = WorldTransformMatrix;

    try
    {
      Global.SetCurrentWorldTransform(wXformMatrix);
      UpdateGraphicCache();

      // The mesh is rebuilt on every visible frame, so radius and angle changes show without a
      // separate dirty flag.
      CreateGizmoMesh();

      if (radiusSelected)
        meshA.BaseColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Yellow);
      else
        meshA.BaseColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.LawnGreen);

      viewport.DrawMesh(this, meshA, wXformMatrix, false, false);
    }
    finally
    {
      Global.SetCurrentWorldTransform(wXformMatrix);
    }
  }

  private void CreateGizmoMesh()
  {
    meshA.Mesh!.VBMesh.Vertices.ReSet();
    meshA.Mesh.VBMesh.AuxData1f.ReSet();

    IwBSCircle circle = CreateRotationCircleA();
    IwTArray<IwVector3d> pts = new(64);
    // Tessellates the whole arc into points in pts; the circle is disposed once the points are
    // taken.
    circle.Tessellate(circle.NaturalInterval, 0.0, 8, 1, null, pts);
    circle.Dispose();
    float thick = Global.PlatformSettings.GizmoThickness;
    // Each neighbouring pair of points becomes one line segment, so n points yield n-1 segments
    // and 2(n-1) vertices. Every vertex gets a matching thickness entry, which keeps Vertices and
    // AuxData1f the same length.
    for (int i = 1; i < pts.Size; i++)
    {
      meshA.Mesh.VBMesh.Vertices.Add(pts[i - 1]);
      meshA.Mesh.VBMesh.AuxData1f.Add(thick);

      meshA.Mesh.VBMesh.Vertices.Add(pts[i]);
      meshA.Mesh.VBMesh.AuxData1f.Add(thick);
    }

    meshA.DrawAsArrows(false);
  }

  #endregion
}
