/*
 * Draws an editable circle around a node and lets the user change its radius by dragging.
 * QueryAndUpdate pulls the radius, angle range and placement from the edited object through
 * QueryObjectEvent. OnBegin snapshots that radius. OnMove recomputes the radius from how far the
 * cursor's hit on the circle's plane has moved from the centre, and the Radius setter sends each
 * change out through UpdatedEvent. Render rebuilds the circle mesh on every visible frame from
 * NodePlacement and draws it scaled by OnePixelSize.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System.ComponentModel;
using System.Numerics;
using static Teltazo.OpenGL.BuiltInVulkanEffects;

namespace Teltazo.VPGATopLevelObjects;

public class CircleGizmo : NodeSpaceGizmo
{
  #region variables and properties

  /// <summary>
  /// Set whenever Radius changes, and cleared by Render after it rebuilds the mesh.
  /// </summary>
  public bool needsUpdate;
  public delegate void UpdatedCallback(object displayNode, CircleGizmo gizmo);

  /// <summary>
  /// Supplies the edited object's current radius, its angle range in degrees and its placement; the
  /// placement is passed by ref, so the callee fills a value the caller built.
  /// </summary>
  public delegate void QueryDataCallback
  (
    Gizmo gizmo,
    out double radius,
    out double startAngleDeg,
    out double endAngleDeg,
    ref IwAxis2Placement placement
  );

  public UpdatedCallback? UpdatedEvent;

  /// <summary>
  /// Line mesh that CreateGizmoMesh refills and Render draws; it is disposed along with the gizmo.
  /// </summary>
  public ScreenSpaceEdgeGCM circleMesh;

  public QueryDataCallback? QueryObjectEvent;

  private double m_radius;
  private double m_originalRadius;

  private double startAngleDeg;
  public double StartAngleDeg {
    get => startAngleDeg;
    set => startAngleDeg = value;
  }

  /// <summary>
  /// Defaults to 360, so with a start of 0 CreateCircle spans the full circle.
  /// </summary>
  private double endAngleDeg = 360;

  public double EndAngleDeg {
    get => endAngleDeg;
    set => endAngleDeg = value;
  }

  [Category("Editing Data")]
  [Description("CircleRadius to Edit")]

  public double Radius
  {
    get => m_radius;
    set
    {
      // Only a real change marks the mesh stale and fires Updated, so assigning the same value
      // raises no callback.
      if (m_radius != value)
      {
        m_radius = value;
        needsUpdate = true;
        Updated();
      }
    }
  }

  #endregion

  #region Constructors

  public CircleGizmo(string gizmoName, GraphNode owner, AbsGeometricObject displayNode, object commandMode, QueryDataCallback queryCallback = null, UpdatedCallback updateCallback = null, double? radius = null)
    : base(gizmoName, owner, displayNode, commandMode)
  {
    UpdatedEvent = updateCallback;
    QueryObjectEvent = queryCallback;
    // Without a radius argument the gizmo starts at 10.
    if (radius is not null)
      m_radius = radius.Value;
    else
      m_radius = 10.0;

    circleMesh = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Blue), GraphicsCacheObjType.Gizmo, true);
    circleMesh.Owner = this;

    Invalidate(ValidationTypes.None | ValidationTypes.AllGraphics);
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing && circleMesh is not null)
      circleMesh.Dispose();

    base.Dispose(disposing);
  }

  #endregion

  #region Public Functions

  public override void Render(Viewport viewport)
  {
    if (!IsNodeVisible)
      return;

    if (!GizmoCommandMode.DisplayEditingGizmos)
      return;

    if (GizmoContainer.DraggingGizmo && Global.OpenContext.GizmoObjContainer.ActiveGizmo != this)
      return;  // But you can continue "dragging" in the 3D space outside of the gizmo
    // intentionally

    if (BaseEditingNode is AbsGeometricObject geomObj && !m_originalPlacement.Equals(geomObj))
      Invalidate(ValidationTypes.None | ValidationTypes.AllGraphics);

    // The matrix is read once, so the same matrix is set, drawn with and set again in the finally
    // block even if drawing throws.
    IwMatrix wXformMatrix = WorldTransformMatrix;

    try
    {
      Global.SetCurrentWorldTransform(wXformMatrix);
      UpdateGraphicCache();
      GraphicCache.Draw(viewport, this);

      // The circle mesh is rebuilt on every visible frame from the current placement, not only
      // when needsUpdate is set.
      CreateGizmoMesh(NodePlacement);
      needsUpdate = false;

      Invalidate(ValidationTypes.AllGraphics | ValidationTypes.None);

      viewport.DrawMesh(this, circleMesh, wXformMatrix, false, false);
    }
    finally
    {
      Global.SetCurrentWorldTransform(wXformMatrix);
    }

    base.Render(viewport);
  }

  public void UpdateGizmo()
  {
  }

  public void CreateGizmoMesh(IwAxis2Placement nodePlacement)
  {
    //Mesh is created along the curve
    circleMesh.Mesh!.VBMesh.Vertices.ReSet();
    circleMesh.Mesh!.VBMesh.AuxData1f.ReSet();

    // The drawn world radius is Radius times OnePixelSize, so a Radius of 10 at a pixel size of
    // 0.02 gives a circle of 0.2 world units that keeps its on-screen size while zooming.
    IwBSCircle.CreateCanonical(nodePlacement, OnePixelSize * Radius, out IwBSCircle circle);
    GetCircleMesh(circleMesh, circle, 8.0);
    circleMesh.GenerateMesh(BuiltInVulkanEffects.Gizmo);

    circle.Dispose(); //Circle has to be disposed of to release memory
  }

  public override void OnEnd()
  {
    base.OnEnd();

    // Invalidates only if a drag actually began, then clears the flag so a repeated OnEnd does
    // nothing further.
    if (m_hasBegun)
      Invalidate(ValidationTypes.None | ValidationTypes.AllGraphics);

    m_hasBegun = false;
  }

  //Queries the primary node and gets the data for radius 
  public override void QueryAndUpdate()
  {
    double startAngleDeg, endAngleDeg, radius;

    IwAxis2Placement wp = new(false);

    if (QueryObjectEvent is not null)
    {
      QueryObjectEvent(this, out radius, out startAngleDeg, out endAngleDeg, ref wp);

      // Graphics are invalidated and state is replaced only when some queried value differs from
      // the stored one.
      if (!m_localPlacement.Equals(wp) ||
          this.startAngleDeg != startAngleDeg ||
          this.endAngleDeg != endAngleDeg ||
          Radius != radius
         )
      {
        Invalidate(ValidationTypes.AllGraphics | ValidationTypes.None);

        // Radius is written first through its setter, so the Updated callback it raises runs
        // before the new angles and placement are stored.
        Radius = radius;
        this.startAngleDeg = startAngleDeg;
        this.endAngleDeg = endAngleDeg;
        m_localPlacement = wp;
      }
    }
  }

  public override void OnBegin(int x, int y, SelectionHit hit)  //This function grabs the gizmo and moves it
  {
    base.OnBegin(x, y, hit);
    QueryAndUpdate();
    // Querying first makes this snapshot match the object's current data; OnMove measures each
    // drag from these original values rather than adding up per-event changes.
    m_originalPlacement = m_localPlacement;
    m_originalRadius = m_radius;
    Invalidate(ValidationTypes.None | ValidationTypes.AllGraphics);
  }

  //this function handles where things go depending on an event
  public override void OnMove(int x, int y, double t)
  {
    base.OnMove(x, y, t);
    GizmoContainer.Acceleration = 1;
    GizmoContainer.EditOffset = false;

    if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey))
      GizmoContainer.Acceleration = 0.5;

    if (NativeMethods.IsKeyDown(WindowsKey.ControlKey))
      GizmoContainer.Acceleration = 2;

    // This check comes last, so Shift plus Ctrl overrides the 0.5 and 2 set by the single-key
    // checks.
    if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey) && NativeMethods.IsKeyDown(WindowsKey.ControlKey))
      GizmoContainer.Acceleration = 0.1;

    Viewport vp = Global.ActiveViewport;

    // Both the press point and the current point are cast as rays and hit against the circle's
    // world plane; a missed or parallel hit leaves the radius unchanged.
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

    // Calculate Origins                            //Origins are calculated here. Calculates origin wherever the mouse is and where it was last
    IwVector3d pt1 = rayOrigin1 + t1 * rayDir1;
    IwVector3d pt2 = rayOrigin2 + t2 * rayDir2;

    // Get distances                                //Distance between points are calulated
    double distOffset1 = wp.Origin.DistanceBetween(pt1);
    double distOffset2 = wp.Origin.DistanceBetween(pt2);

    // The radius grows by how much farther from the centre the cursor lands now than where the
    // drag began. With an original radius of 5, a press hit at distance 3 and a current hit at
    // 4.5, the result is 6.5; a current distance of 0.5 gives 2.5, and anything below zero is
    // clamped to 0.
    Radius = m_originalRadius + distOffset2 - distOffset1;
    if (Radius < 0.0)
      Radius = 0.0;
    circle.Dispose();

    Updated();
  }

  /// <summary>
  /// Invalidates this gizmo and its graphics, then passes the edited node and this gizmo to
  /// UpdatedEvent if one is set.
  /// </summary>
  public void Updated()
  {
    //Rebuild mesh
    Invalidate(ValidationTypes.None);

    // Update the parent
    Invalidate(ValidationTypes.AllGraphics | ValidationTypes.None);

    if (UpdatedEvent is not null)
      UpdatedEvent(BaseEditingNode, this);
  }

  /// <summary>
  /// Builds a circle of the current Radius at the default placement and trims it to the
  /// StartAngleDeg to EndAngleDeg interval; the caller must dispose it.
  /// </summary>
  public IwBSCircle CreateCircle()
  {
    IwBSCircle.CreateCanonical(new IwAxis2Placement(false), Radius, out IwBSCircle retVal);
    IwExtent1d ext = new(StartAngleDeg, EndAngleDeg);
    retVal.AdjustSTEPInterval(ext);

    return retVal;
  }

  #endregion
}
