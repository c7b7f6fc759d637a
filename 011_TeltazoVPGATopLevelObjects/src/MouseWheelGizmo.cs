using Avalonia.Input;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using static Teltazo.OpenGL.BuiltInVulkanEffects;

namespace Teltazo.VPGATopLevelObjects;

public class MouseWheelGizmo : Gizmo
{
  #region variables and properties

  public delegate void UpdatedCallback(object graphicObject, MouseWheelGizmo wheelGizmo);
  public delegate void QueryDataCallback(Gizmo gizmo, out double editValue, ref IwAxis2Placement basePositionInNodeSpace);

  public UpdatedCallback? UpdateEditValueEvent;
  public QueryDataCallback? QueryObjectEvent;

  private double editValue = 1;

  public bool isIntegerValue = true;

  private double valueDelta;
  private double originalEditValue;
  private bool displayUpDownArrows; // = false;

  public bool wheelSelected;

  public double OffsetAlongZAxisRelativeToGizmoSize { get; set; }

  public double EditValue                                                               //Editvalue variables that sets the value for the mouse. Also sets if Integer
  {
    get => editValue;
    set
    {
      if (isIntegerValue)
      {
        // In integer mode the value is truncated toward zero. For example, 2.9 becomes 2 and -2.9
        // becomes -2.
        editValue = (int)value;
        return;
      }
      editValue = value;
    }
  }

  public bool ToggleBall;                       //This variable is to toggle the gizmos to act as a ball instead of a mouse wheel

  public int PixelsPerOneUnit;                  //This variable determines how many works are /px

  public double RadiusScale { get; set; } = 1;     //These variable handles the size and drawings of the gizmos
  private double radius = 1;

  private bool needsUpdate;

  public bool NeedsUpdate {
    get { return needsUpdate; }
    set { needsUpdate = value; }
  }

  private double Radius {
    get { return radius; }
    set
    {
      if (value != radius)
        needsUpdate = true;

      radius = value;
    }
  }

  private int lastMouseX;
  private int lastMouseY;
  private ScreenSpaceEdgeGCM? wheel;
  private ScreenSpaceEdgeGCM? upArrow;
  private ScreenSpaceEdgeGCM? downArrow;
  private ScreenSpacePointGCM? ball;

  private Cursor? myCursor;

  /// <summary>
  /// What a wheel edits: a whole number of segments, or a continuous pinch amount.
  /// </summary>
  public enum GizmoType
  {
    kNumberOfSegments,
    kPinchSegments
  }

  #endregion

  #region Constructors

  /// <summary>
  /// A segment count moves one step per 20 pixels; a continuous value takes 100 pixels per unit
  /// and is not truncated.
  /// </summary>
  public MouseWheelGizmo(string gizmoName, GraphNode owner, AbsGeometricObject nodeToEdit, object commandMode, GizmoType gizmoType, UpdatedCallback? gizmoCallback, bool continuous)
    : this(gizmoName, owner, nodeToEdit, commandMode, continuous ? 100 : 20, gizmoCallback)
  {
    isIntegerValue = !continuous;
  }

  public MouseWheelGizmo(string gizmoName, GraphNode owner, AbsGeometricObject nodeToEdit, object commandMode, int pixelsPerOneUnit, UpdatedCallback? gizmoCallback = null, bool toggleBall = false)
    : base(gizmoName, owner, nodeToEdit, commandMode)
  {
    UpdateEditValueEvent = gizmoCallback;
    m_localPlacement.Translate(new IwVector3d(0, 0, 0));
    OffsetAlongZAxisRelativeToGizmoSize = 0;

    IwAxis2Placement placement = new();
    LocalPlacement = placement;

    Radius = OnePixelSize * Global.PlatformSettings.GizmoSize / 3;
    ToggleBall = toggleBall;
    PixelsPerOneUnit = pixelsPerOneUnit;

    wheel = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Yellow), GraphicsCacheObjType.Gizmo, true);
    wheel.Owner = this;

    upArrow = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Yellow), GraphicsCacheObjType.Gizmo, true);
    downArrow = ScreenSpaceEdgeGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Yellow), GraphicsCacheObjType.Gizmo, true);
    ball = ScreenSpacePointGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Yellow), GraphicsCacheObjType.Gizmo);
  }

  #endregion

  #region Public Functions

  public override Cursor GetGizmoCursor()
  {
    if (myCursor == null)
      myCursor = Cursors.SizeNS;
    return myCursor;
  }
  protected override void Dispose(bool disposing)        //Disposes the gizmo afterwards
  {
    if (disposing)
    {
      if (wheel is not null)
        wheel.Dispose();
      if (upArrow is not null)
        upArrow.Dispose();
      if (downArrow is not null)
        downArrow.Dispose();
      if (ball is not null)
        ball.Dispose();

      UpdateEditValueEvent = null;
      QueryObjectEvent = null;
    }

    base.Dispose(disposing);
  }

  public override void OnEnd()                //When the left mouse is let go, sort of like a reset function which turns things off and resets them back to 0
  {
    displayUpDownArrows = false;

    wheelSelected = false;

    // The current value becomes the new baseline and the delta is cleared for the next drag.
    originalEditValue = EditValue;
    valueDelta = 0;

    // The number window is only closed when the viewport is not in curvature display.
    if (!Global.ActiveViewport.CurvatureDisplay)
      GlobalCore.UICallback.CloseNumberWindow();

    m_hasBegun = false;

    base.OnEnd();
  }

  public override void SetValue(double val)       //Forces a gizmos value to certain one
  {
    // Baseline, delta and value are all reset together, so the next move is relative to the forced
    // value.
    originalEditValue = val;                      //sets necessary functions
    valueDelta = 0;
    EditValue = val;

    Invalidate(ValidationTypes.None);

    if (UpdateEditValueEvent is not null)
      UpdateEditValueEvent(BaseEditingNode, this);     //updates the node so live scrolling works
  }
  public override void OnBegin(int x, int y, SelectionHit hit)
  {
    // The original value is captured before the base call, so any move starts from the value as it
    // was at the press.
    originalEditValue = EditValue;
    valueDelta = 0;
    base.OnBegin(x, y, hit);
    m_originalPlacement = m_localPlacement;

    displayUpDownArrows = false;

    wheelSelected = false;

    lastMouseX = x;                 //Mouse pos
    lastMouseY = y;

    // These flags are cleared and then set to true, so after a press they always end up true.
    displayUpDownArrows = true;

    wheelSelected = true;
  }

  public void SetComponentVisibility(bool mouseIsDown)
  {
    if (!ToggleBall)
      wheel!.Visible = true;
    if (ToggleBall)
      ball!.Visible = true;

    upArrow!.Visible = mouseIsDown;
    downArrow!.Visible = mouseIsDown;
  }

  public override void OnMove(int x, int y, double t)     //Live scrolling event that handles the movement of the mouse wheel
  {
    base.OnMove(x, y, t);
    // Moving the mouse up, which lowers y, increases the value. For example, with 10 pixels per
    // unit, a 25 pixel rise adds 2.5. A PixelsPerOneUnit of zero makes the division give infinity
    // or NaN.
    double mouseYDelta = (lastMouseY - y) / (double)PixelsPerOneUnit;
    valueDelta += mouseYDelta;

    // The value is rebuilt from the press-time value plus the running delta, so integer truncation
    // does not throw away small moves between frames.
    EditValue = originalEditValue + valueDelta;

    if (displayUpDownArrows)
    {
      m_originalPlacement = m_localPlacement;

      if (UpdateEditValueEvent is not null)
        UpdateEditValueEvent(BaseEditingNode, this);   //*** The important bit. This invocations the scrolling function and updates the value

      if (wheelSelected)
      {
        GlobalCore.UICallback.SetUpDownArrowCursor();
      }
    }

    lastMouseX = x;           //This saves the last mouse position for future frames
    lastMouseY = y;
  }

  public override void ValidateScreenSize(Viewport viewport)
  {
    IwVector3d viewTestPt = m_localPlacement.Origin;

    double newOnePixelSize = viewport.GetOnePixelSizeInWorldSpace(viewTestPt);

    // The pixel size is refreshed only on a change of more than 10%. GizmoSize is compared against
    // Radius, but Radius is stored as GizmoSize/3, so the rebuild flag is set whenever the setting
    // is non-zero.
    if (Math.Abs(newOnePixelSize - OnePixelSize) / OnePixelSize > 0.1) // 10 percent test
    {
      Invalidate(ValidationTypes.AllGraphics);
      OnePixelSize = newOnePixelSize;

      double wheelScale = Global.PlatformSettings.GizmoSize;
      if (wheelScale != Radius)
      {
        Radius = wheelScale / 3;
        needsUpdate = true;
      }
    }
  }

  public override void Render(Viewport viewport) //Draws the mouse wheel. Updated once a frame
  {
    if (!IsNodeVisible)
      return;

    if (!GizmoCommandMode.DisplayActiveGizmos)
      return;

    if (GizmoContainer.DraggingGizmo && Global.OpenContext.GizmoObjContainer.ActiveGizmo != this)
      return;

    if (KeyboardInput is not null && KeyboardInput.Length > 0)
    {
      Viewport.DrawStringOnScreen("Value: " + KeyboardInput, lastMouseX + 25, lastMouseY + 40, Global.PlatformSettings.MouseTextColor.ToSystemDrawing()!, 12);
    }

    ValidateScreenSize(viewport);

    IwMatrix wXformMatrix = WorldTransformMatrix;

    try
    {
      // The mesh is only rebuilt when the radius changed or the flag was set from outside.
      if (needsUpdate)
      {
        CreateGizmoMesh();

        needsUpdate = false;
      }

      SetMeshColor();

      Global.SetCurrentWorldTransform(wXformMatrix);
      UpdateGraphicCache();

      if (!ToggleBall)
      {
        viewport.DrawMesh(this, wheel!, wXformMatrix, true, true);
      }
      if (ToggleBall)
      {
        viewport.DrawMesh(this, ball!, wXformMatrix, true, true);
      }

      if (displayUpDownArrows)
      {
        viewport.DrawMesh(this, upArrow!, wXformMatrix, true, true);
        viewport.DrawMesh(this, downArrow!, wXformMatrix, true, true);
      }
    }
    finally
    {
      Global.SetCurrentWorldTransform(wXformMatrix);
    }
  }

  public void CreateGizmoMesh()
  {
    Invalidate(ValidationTypes.AllGraphics);
    InitMeshes();

    if (ToggleBall)
    {
      float pixelSizeBallSize = 10;

      // Set up the ball on the mouse wheel
      ball!.SizeInPixelUnits = pixelSizeBallSize;

      ball.Mesh!.VBMesh.Vertices.ReSet();
      // Two vertices at the origin give the point mesh its single ball at the gizmo centre.
      ball.Mesh.VBMesh.Vertices.Add(new IwVector3f(0, 0, 0));
      ball.Mesh.VBMesh.Vertices.Add(new IwVector3f(0, 0, 0));

      ball.UpdateVertexPositions();
      ball.GenerateMesh(BuiltInVulkanEffects.FlatPoint);
    }

    if (!ToggleBall)
    {
      Invalidate(ValidationTypes.AllGraphics);

      // This may update OnePixelSize, which must happen before the ring sizes below are computed
      // from it.
      ValidateScreenSize(Global.ActiveViewport);
      InitMeshes();

      RadiusScale = Global.PlatformSettings.GizmoSize / 3;
      RadiusScale *= OnePixelSize;

      // Determines where the arrowheads will be on the gizmo.  It basically determines where min/max value will be on the mouse wheel
      double topOfWheel = Global.PlatformSettings.GizmoSize * OffsetAlongZAxisRelativeToGizmoSize * OnePixelSize;


      // The second ring sits one gizmo thickness, in pixels, below the first, which gives the
      // wheel its depth.
      double bottomOfWheel = topOfWheel + 1 * OnePixelSize * Global.PlatformSettings.GizmoThickness;

      IwBSCircle wheelWireCircleRing = CreateRotationCircle(RadiusScale, topOfWheel);

      // Both rings are added to the same wheel mesh before it is generated once.
      GetCircleMesh(wheel!, wheelWireCircleRing, 15);

      wheelWireCircleRing = CreateRotationCircle(RadiusScale, bottomOfWheel);

      GetCircleMesh(wheel!, wheelWireCircleRing, 15);

      wheel!.GenerateMesh(BuiltInVulkanEffects.Gizmo);
    }
  }

  public override bool IsAnythingInGizmoSelected() //This is used for prioritizing what the user is trying to grab
  {
    if (wheelSelected) //If wheel or arrow is selected, it returns true
      return true;

    return false;
  }

  public void InitMeshes() //Just clears the meshes.
  {
    if (!ToggleBall)
    {
      wheel!.Mesh!.VBMesh.Vertices.ReSet();
      upArrow!.Mesh!.VBMesh.Vertices.ReSet();
      downArrow!.Mesh!.VBMesh.Vertices.ReSet();

      wheel.Mesh!.VBMesh.AuxData1f.ReSet();
      upArrow.Mesh!.VBMesh.AuxData1f.ReSet();
      downArrow.Mesh!.VBMesh.AuxData1f.ReSet();
    }

    if (ToggleBall)
    {
      ball!.Mesh!.VBMesh.Vertices.ReSet();
    }
  }

  public void SetMeshColor() //Handling the color of the mouse wheel based off if it is selected
  {
    // The wheel turns yellow only while it is being dragged in wheel mode, and the ball only in
    // ball mode. Otherwise both are red.
    if (wheelSelected && !ToggleBall)
    {
      wheel!.BaseColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Yellow);
    }
    else
    {
      wheel!.BaseColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Red);
    }

    if (wheelSelected && ToggleBall)
    {
      ball!.BaseColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Yellow);
    }
    else
    {
      ball!.BaseColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Red);
    }
  }

  public IwBSCircle CreateRotationCircle(double radius, double Zoffset) //Little function that spits out circle rotation values cox I didnt want to write it out every time
  {
    IwBSCircle Circle = new IwBSCircle(new IwVector3d(0, 0, Zoffset), IwVector3d.UnitX, IwVector3d.UnitY, new IwExtent1d(0, 360), radius, 3);

    return Circle;
  }

  #endregion
}
