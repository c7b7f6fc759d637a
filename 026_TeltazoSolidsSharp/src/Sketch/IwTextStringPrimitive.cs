/*
 * Turns a text string into sketch geometry placed along a two-vertex reference line. The
 * constructor builds construction geometry: a reference line edge, a perpendicular line whose
 * length is the text height, a perpendicular constraint, and a length dimension that drives
 * TextHeight. UpdateCurves renders the text to a Skia glyph path, moves it onto the reference
 * line, and converts each path segment into lines or cubic B-splines in GraphicCurves. It then
 * stamps GUIDs on those curves and optionally turns them into dependent sketch edges.
 * Output-dependent edge order matters: index 0 is the reference line, index 1 is the height line,
 * and later indices are text edges.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using SkiaSharp;

namespace Teltazo.SolidsSharp.Sketch;

[PersistedContract("psiw.solidsharp.sketch.iwtextstringprimitive", 1)]
public class IwTextStringPrimitive : IwSketchPrimitive {
  // text specific relations
  public string TextString {
    get => Strings[0];
    set => Strings[0] = value;
  }
  public string TextFont {
    get => Strings[1];
    set => Strings[1] = value;
  }
  /// <summary>
  /// The getter first copies the height dimension's value into Doubles[0], so an edited dimension
  /// takes precedence. The setter pushes a changed value out to the dimension.
  /// </summary>
  public double TextHeight {
    get {
      // 判断output dependent里有没有IwSketchDimension，如果有的话，从输出的依赖尺寸查询
      UpdateValueFromDimension();
      return Doubles[0];
    }
    set {
      // Writing only on change avoids rewriting the dimension when the value is the same.
      if (value != Doubles[0]) {
        Doubles[0] = value;
        UpdateDimensionFromValue();
      }
    }
  }
  /// <summary>
  /// While the constructor runs TextHeight = textHeight, no dimension is linked yet, so this call
  /// does nothing then.
  /// </summary>
  public void UpdateDimensionFromValue() {
    IwTArray<IwSketchDimension> outputDependentDimension = base.OutputDependentDimensions;
    if (outputDependentDimension != null && outputDependentDimension.Size > 0) {
        // 假设第一个dimension为文本高度dimension
        var heightDimension = outputDependentDimension[0];
        heightDimension.Value = Doubles[0];
    }
  }
  public void UpdateValueFromDimension() {
    IwTArray<IwSketchDimension> outputDependentDimension = base.OutputDependentDimensions;
     if (outputDependentDimension != null && outputDependentDimension.Size > 0) {
        // 假设第一个dimension为文本高度dimension
        var heightDimension = outputDependentDimension[0];
        Doubles[0] = heightDimension.Value;
    }
  }
  /// <summary>
  /// Used as a horizontal stretch factor on the glyph path; the vertical size comes from
  /// TextHeight.
  /// </summary>
  public double TextScale {
    get => Doubles[1];
    set => Doubles[1] = value;
  }
  public double TextSpacing {
    get => Doubles[2];
    set => Doubles[2] = value;
  }
  /// <summary>
  /// Bit value 1 selects bold and bit value 2 selects italic, as read in
  /// CreateTextPathFromTextDimension.
  /// </summary>
  public int TextStyleFlag {
    get => Integers[2];
    set => Integers[2] = value;
  }

  public IwTextStringPrimitive() {
    // Allocates the inherited data arrays so that the slot indices the properties use exist.
    this.AllocateDataArrays(10, 10, 10, 10, 10);
  }

  public IwTextStringPrimitive(IwSketch sketch, IwVector3d startPnt, IwVector3d endPnt, Guid startVertID, Guid endVertID, string textString, string textFont, double textHeight, double textScale, double textCharacterSpacing, int textStyleFlag)
      : this() {
    PrimitiveType = IwSketchPrimitiveType.TextStringPrimitive;

    TextString = textString;
    TextFont = textFont;
    TextHeight = textHeight;
    TextScale = textScale;
    TextSpacing = textCharacterSpacing;
    TextStyleFlag = textStyleFlag;
    

    Sketch = sketch;

    // start by inserting into the sketch to gnerate an id
    if (startPnt.DistanceBetween(endPnt) < 1e-12) {
      IwAssert.Fails();
      return;
    }

    // Insertion comes before any vertex lookups and links, so the primitive belongs to the sketch
    // when its dependents are attached.
    sketch.InsertSketchPrimitive(this);

    IwSketchVertex startVert = null;
    IwSketchVertex endVert = null;
    // Existing vertices are reused by GUID. Only vertices created here are linked as output
    // dependents of this primitive.
    startVert = sketch.GetVertexFromGuid(startVertID);
    endVert = sketch.GetVertexFromGuid(endVertID);
    if (startVert == null) {
      startVert = new IwSketchVertex(sketch, startPnt);
      this.LinkOutputDependent(startVert);
    }
    if (endVert == null) {
      endVert = new IwSketchVertex(sketch, endPnt);
      this.LinkOutputDependent(endVert);
    }

    // This is linked as the first output-dependent edge; CreateTextPathFromTextDimension and
    // ClearDependentCurves treat index 0 as this reference line.
    IwSketchEdge referencedlineEdge = new IwSketchLineEdge(sketch, IwSketchEdgeClassification.StandardCurve);
    this.LinkOutputDependent(referencedlineEdge);
    referencedlineEdge.AddSketchVertex(startVert);
    referencedlineEdge.AddSketchVertex(endVert);
    referencedlineEdge.Classification = IwSketchEdgeClassification.ConstructionCurve;

    //额外绘制垂直线，便于理解角度方向和尺寸约束
    IwVector3d referencedlineVector = endVert.Point - startVert.Point;
    // This product is used as the in-plane direction perpendicular to the reference line. It is
    // then scaled to TextHeight, so the height line has the text's height as its length.
    IwVector3d verticalUnitVector = IwVector3d.UnitZ * referencedlineVector;
    verticalUnitVector.Unitize();
    verticalUnitVector *= TextHeight;

    IwVector3d endPoint = startVert.Point + verticalUnitVector;
    IwSketchVertex verticalendVert = new IwSketchVertex(sketch, endPoint);
    this.LinkOutputDependent(verticalendVert);
    IwSketchEdge verticalLineEdge = new IwSketchLineEdge(sketch, IwSketchEdgeClassification.StandardCurve);
    this.LinkOutputDependent(verticalLineEdge);
    verticalLineEdge.AddSketchVertex(startVert);
    verticalLineEdge.AddSketchVertex(verticalendVert);
    verticalLineEdge.Classification = IwSketchEdgeClassification.ConstructionCurve;

    //施加垂直线的垂直约束和长度尺寸
    IwSketchConstraint verticalConstraint = new IwSketchConstraint(IwConstraintType.Perpendicular, sketch, verticalLineEdge, referencedlineEdge);
    this.LinkOutputDependent(verticalConstraint);
    IwVector3d dimMidPoint = (startVert.Point + verticalendVert.Point) / 2;
    IwVector3d tempVec = referencedlineVector;
    tempVec.Unitize();
    dimMidPoint = dimMidPoint - tempVec * 3 * TextHeight;
    // An exactly axis-aligned reference line also gets a vertical or horizontal constraint. Equal
    // x coordinates are checked first, so that case wins.
    if (Math.Abs(startVert.Point.x - endVert.Point.x) < 1e-12) {
      IwSketchConstraint vertical = new IwSketchConstraint(IwConstraintType.VerticalConstraint, sketch, referencedlineEdge);
      this.LinkOutputDependent(vertical);
    } else if (Math.Abs(startVert.Point.y - endVert.Point.y) < 1e-12) {
      IwSketchConstraint horizontal = new IwSketchConstraint(IwConstraintType.HorizontalConstraint, sketch, referencedlineEdge);
      this.LinkOutputDependent(horizontal);
    }
    // This is the only dimension linked here, so it is the first output-dependent dimension that
    // the TextHeight getter and setter read and write.
    IwSketchDimension heightDim = new(IwConstraintType.EdgeLengthDimension, sketch, verticalLineEdge, TextHeight, dimMidPoint);
    this.LinkOutputDependent(heightDim);

    // IDs are generated before UpdateCurves, which assigns GUIDs and may create more dependent
    // edges.
    sketch.IDMappersGenerateUniqueIDs();
    this.UpdateCurves();
  }

  public override void ClearDependentCurves() {
    IwTArray<IwSketchEdge> outputDependentEdge = OutputDependentEdges;
    // 跳过0,1的index，即Reference line和height line都不删除
    for (int i = 2; i < outputDependentEdge.Size; i++) {
        outputDependentEdge[i].Dispose();
    }
  }

  public SKPath CreateTextPathFromTextDimension() {
    // Empty text or a height of 1e-12 or less gives an empty path. A missing or wrong construction
    // edge gives null after an assertion.
    if (string.IsNullOrEmpty(TextString) || TextHeight <= 1e-12) {
      return new SKPath();
    }

    var textScale = (float)TextScale;

    // Reference-line中包含了startPoint和endPoint，用以确定文本起始结束位置处和方向
    IwTArray<IwSketchEdge> textSketchEdge = OutputDependentEdges;
    if (textSketchEdge.Size < 2) {
        IwAssert.Fails();
        return null;
    }
    if (textSketchEdge[0] is not IwSketchLineEdge referencedLineEdge || textSketchEdge[1] is not IwSketchLineEdge) {
        IwAssert.Fails();
        return null;
    }
    IwVector3d textStartPoint = referencedLineEdge.StartPoint;
    IwVector3d textEndPoint = referencedLineEdge.EndPoint;
    IwVector3d textDirection = textEndPoint - textStartPoint;

    bool isBold = (TextStyleFlag & 1) != 0;
    bool isItalic = (TextStyleFlag & 2) != 0;
    // Bold and italic come from the style flag bits. A blank font name is passed as null.
    SKTypeface typeface = SKTypeface.FromFamilyName(
        string.IsNullOrWhiteSpace(TextFont) ? null : TextFont,
        isBold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
        SKFontStyleWidth.Normal,
        isItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
    // Falls back to the default typeface when no match is returned.
    typeface ??= SKTypeface.Default;

    SKPath path;
    try {
      // The font size is TextHeight with a horizontal scale of 1 and no skew; width scaling is
      // applied later with a matrix.
      using var font = new SKFont(typeface, (float)TextHeight, 1f, 0f);
      path = font.GetTextPath(TextString, SKPoint.Empty);
    } finally {
      // The shared default typeface is not disposed; only one created here is.
      if (!ReferenceEquals(typeface, SKTypeface.Default)) {
        typeface.Dispose();
      }
    }

    if (path == null || path.IsEmpty) {
      return path ?? new SKPath();
    }

    // Blazor/Skia Y coordinates are downward; solid sketch curves use the original glyph orientation.
    SKMatrix flipY = SKMatrix.CreateScale(1f, -1f);
    path.Transform(in flipY);

    // The bounds are taken after the flip but before the width scale, so the translation uses the
    // unscaled left and top. For example, with Left = 1, Top = -3 and the start point at (10, 5),
    // the translation is (9, 8), which moves the corner (1, -3) to (10, 5).
    SKRect originalBounds = path.Bounds;
    float originalLeft = originalBounds.Left;
    float originalTop = originalBounds.Top;
    SKMatrix widthScale = SKMatrix.CreateScale(textScale, 1f);
    path.Transform(in widthScale);
    double translateX = textStartPoint.x - originalLeft;
    double translateY = textStartPoint.y - originalTop;
    SKMatrix translation = SKMatrix.CreateTranslation((float)translateX, (float)translateY);
    path.Transform(in translation);

    // The counter-clockwise angle from +X to the reference direction about Z rotates the placed
    // text around the start point to follow the line.
    double rotationDegrees = IwVector3d.UnitZ.CCWAngleBetweenInDegrees(IwVector3d.UnitX, textDirection);
    IwAxis2Placement transform = new IwAxis2Placement();
    transform.RotateAboutAxisAtPointDegrees(rotationDegrees, textStartPoint, IwVector3d.UnitZ);

    IwVector3d transformedXAxis = transform.XAxis;
    IwVector3d transformedYAxis = transform.YAxis;
    IwVector3d transformedOrigin = transform.Origin;
    // Builds a 2D affine matrix whose columns are the placement's X axis, Y axis and origin,
    // giving the same rotation for the Skia path.
    SKMatrix transformMatrix = new SKMatrix {
      ScaleX = (float)transformedXAxis.x,
      SkewY = (float)transformedXAxis.y,
      SkewX = (float)transformedYAxis.x,
      ScaleY = (float)transformedYAxis.y,
      TransX = (float)transformedOrigin.x,
      TransY = (float)transformedOrigin.y,
      Persp2 = 1
    };
    path.Transform(in transformMatrix);

    return path;
  }

  public override void UpdateCurves() {
    // Rebuild order: clear the old curves, build the path, convert the outlines, stamp GUIDs,
    // remove the old text edges, then optionally make new edges. When CreateDependentCurves is
    // set, the graphic curves are cleared afterwards, so the edges hold the geometry.
    this.ClearGraphics();
    using SKPath textPath = CreateTextPathFromTextDimension();
    // A null path means the construction edges were missing or of the wrong type; the old curves
    // have already been cleared at this point.
    if (textPath == null) {
      IwAssert.Fails();
      return;
    }

    // 最终将生成出来的所有curve保存在graphic curve中
    AddTextOutlineCurves(textPath);
    AssignGuidsToGraphicCurves();
    // 删除已有的dependentcurve
    ClearDependentCurves();
    // 创建可视化的dependent curve
    if (CreateDependentCurves) {
      // 把上面生成的加入到dependent curve
      CreateDependentCurvesFromGraphicCurves();
      ClearGraphics();
    }
  }

  /// <summary>
  /// Walks the path's raw verbs until Done. Each Close adds a closing line from the current point
  /// back to the contour start; zero-length lines are skipped by AddTextOutlineLine.
  /// </summary>
  void AddTextOutlineCurves(SKPath path) {
    using SKPath.RawIterator iterator = path.CreateRawIterator();
    // Sized for four points, which a cubic verb needs.
    var points = new SKPoint[4];
    SKPoint contourStart = SKPoint.Empty;
    SKPoint currentPoint = SKPoint.Empty;
    bool hasCurrentPoint = false;

    SKPathVerb verb;
    do {
      verb = iterator.Next(points);
      switch (verb) {
        case SKPathVerb.Move:
          contourStart = points[0];
          currentPoint = points[0];
          hasCurrentPoint = true;
          break;
        case SKPathVerb.Line:
          AddTextOutlineLine(points[0], points[1]);
          currentPoint = points[1];
          hasCurrentPoint = true;
          break;
        case SKPathVerb.Quad:
          AddTextOutlineQuadratic(points[0], points[1], points[2]);
          currentPoint = points[2];
          hasCurrentPoint = true;
          break;
        case SKPathVerb.Conic:
          AddTextOutlineConic(points[0], points[1], points[2], iterator.ConicWeight());
          currentPoint = points[2];
          hasCurrentPoint = true;
          break;
        case SKPathVerb.Cubic:
          AddTextOutlineCubic(points[0], points[1], points[2], points[3]);
          currentPoint = points[3];
          hasCurrentPoint = true;
          break;
        case SKPathVerb.Close:
          if (hasCurrentPoint) {
            AddTextOutlineLine(currentPoint, contourStart);
            currentPoint = contourStart;
          }
          break;
      }
    } while (verb != SKPathVerb.Done);
  }

  /// <summary>
  /// Points are placed at z = 0 in the sketch plane. Segments of length 1e-12 or less are not
  /// added.
  /// </summary>
  void AddTextOutlineLine(SKPoint start, SKPoint end) {
    var startPoint = new IwVector3d(start.X, start.Y, 0);
    var endPoint = new IwVector3d(end.X, end.Y, 0);
    if (startPoint.DistanceBetween(endPoint) > 1e-12) {
      AddGraphicCurve(new IwLine(3, startPoint, endPoint));
    }
  }

  /// <summary>
  /// Each cubic control point lies two thirds of the way from an endpoint toward the quadratic
  /// control. For example, start (0,0), control (3,3) and end (6,0) give cubic controls (2,2) and
  /// (4,2).
  /// </summary>
  void AddTextOutlineQuadratic(SKPoint start, SKPoint control, SKPoint end) {
    // Rebuild quadratic text contours as cubic B-splines using the standard Bezier control-point conversion.
    var firstControl = new SKPoint(start.X + (2f * (control.X - start.X) / 3f), start.Y + (2f * (control.Y - start.Y) / 3f));
    var secondControl = new SKPoint(end.X + (2f * (control.X - end.X) / 3f), end.Y + (2f * (control.Y - end.Y) / 3f));
    AddTextOutlineCubic(start, firstControl, secondControl, end);
  }

  /// <summary>
  /// Samples 16 points with the weight clamped to at least 1e-12, then joins them with lines. For
  /// example, at t = 0.5 with weight 1 the denominator is 0.25 + 0.5 + 0.25 = 1, so the point is
  /// 0.25·start + 0.5·control + 0.25·end.
  /// </summary>
  void AddTextOutlineConic(SKPoint start, SKPoint control, SKPoint end, float weight) {
    // Approximate conic contours with line samples through the rational parametric equation.
    SKPoint previousPoint = start;
    double rationalWeight = Math.Max(weight, 1e-12);
    int segmentCount = 16;
    for (int i = 1; i <= segmentCount; i++) {
      double t = i / (double)segmentCount;
      double u = 1d - t;
      double denominator = (u * u) + (2d * rationalWeight * u * t) + (t * t);
      double x = ((u * u * start.X) + (2d * rationalWeight * u * t * control.X) + (t * t * end.X)) / denominator;
      double y = ((u * u * start.Y) + (2d * rationalWeight * u * t * control.Y) + (t * t * end.Y)) / denominator;
      var currentPoint = new SKPoint((float)x, (float)y);
      AddTextOutlineLine(previousPoint, currentPoint);
      previousPoint = currentPoint;
    }
  }

  /// <summary>
  /// The four Bezier points become the control points of one B-spline curve. The temporary
  /// control-point array is disposed in the finally block even if curve creation throws.
  /// </summary>
  void AddTextOutlineCubic(SKPoint start, SKPoint firstControl, SKPoint secondControl, SKPoint end) {
    // Store each Skia text contour directly as a native cubic B-spline so curves remain parameterized.
    var controlPoints = new IwTArray<IwVector3d>();
    try {
      controlPoints.Add(new IwVector3d(start.X, start.Y, 0));
      controlPoints.Add(new IwVector3d(firstControl.X, firstControl.Y, 0));
      controlPoints.Add(new IwVector3d(secondControl.X, secondControl.Y, 0));
      controlPoints.Add(new IwVector3d(end.X, end.Y, 0));

      IwBSplineCurve curve;
      IwBSplineCurve.CreateControlPointCurve(3, 3, controlPoints, null, false, out curve);
      AddGraphicCurve(curve);
    } finally {
      controlPoints.Dispose();
    }
  }
}
