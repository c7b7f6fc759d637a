/*
 * Holds a sketch primitive's generated graphic curves, with flags kept in the inherited Booleans
 * and Integers slots. Subclasses override UpdateCurves to rebuild GraphicCurves. GetCopiesOfCurves
 * calls UpdateCurves and returns copies, which GetTessellatedBoundary turns into point lists.
 * AssignGuidsToGraphicCurves pairs Guids[i] with curve i and stamps that GUID on the curve as an
 * attribute. CreateDependentCurvesFromGraphicCurves has the sketch build edges and vertices from
 * the curves, then links the resulting sketch edges as output dependents. On load, ReadFromDB
 * registers the primitive with its sketch again.
 */
using System;
using System.Numerics;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;

[PersistedContract("psiw.solidsharp.sketch.iwsketchprimitive", 1)]
public class IwSketchPrimitive : IwSketchSubObject {
  /// <summary>
  /// The "Txt" prefix is applied to every primitive's UniqueId, not only to text primitives.
  /// </summary>
  public string IDName => "Txt" + UniqueId;
  /// <summary>
  /// Uses slot 0 of the inherited Booleans array, so that array must already be allocated, as the
  /// text subclass constructor does.
  /// </summary>
  public bool CreateDependentCurves {
    get => Booleans[0];
    set => Booleans[0] = value;
  }
  /// <summary>
  /// Uses slot 1 of Integers, stored as an int. The text subclass uses slot 2 for its style flag.
  /// </summary>
  public IwSketchPrimitiveType PrimitiveType {
    get => (IwSketchPrimitiveType)Integers[1];
    set => Integers[1] = (int)value;
  }
  // The list of various curves in the primitive.
  // It might be a curve list for a rectangle, a three-point arc, and a NURBS circle.
  [NonSerialized]
  protected IwTArray<IwCurve> m_graphicCurves = new IwTArray<IwCurve>();
  /// <summary>
  /// The backing list is NonSerialized; its curves are derived data that UpdateCurves rebuilds.
  /// </summary>
  public IwTArray<IwCurve> GraphicCurves {
    get => m_graphicCurves;
    set => m_graphicCurves = value;
  }
  /// <summary>
  /// A null curve is ignored, so the list never holds null entries added through this method.
  /// </summary>
  public void AddGraphicCurve(IwCurve curve) {
    if (curve != null) {
      GraphicCurves.Add(curve);
    }
  }
  /// <summary>
  /// Returns one point list per graphic curve, in GraphicCurves order. Because it works on copies
  /// made after UpdateCurves, it reflects the current primitive data.
  /// </summary>
  public IwTArray<IwTArray<IwVector3d>> GetTessellatedBoundary() {
    var boundaryArray = new IwTArray<IwTArray<IwVector3d>>();
    var copiesOfCurveGraphics = GetCopiesOfCurves();
    // Tessellate each curve into points no more than 5 units apart.
    foreach(var curve in copiesOfCurveGraphics) {
        IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
        curve.Tessellate(curve.NaturalInterval, 0, 5, 4, null, points);
        boundaryArray.Add(points);
        /* Where:
         * 1. curve.NaturalInterval: can be left as is
         * 2. 0: The chord height tolerance. 0 means not to use the global chord height bounding. Only use segment length bounding.
         * 3. 5: the maximum segment length
         * 4. 4: The parameter angular tolerance (degrees). Keep the tight constraint for accurate geometry!
         * 5. null: can be left as is
         * 6. points: The standard TArray<IwVector3d> to populate.
         */
    }
    return boundaryArray;
  }
  /// <summary>
  /// Existing GUIDs are kept by index, so a curve's identity stays stable across rebuilds. For
  /// example, 3 curves and 1 GUID appends 2 new GUIDs, while 5 GUIDs and 3 curves truncates the
  /// list to 3.
  /// </summary>
  public void AssignGuidsToGraphicCurves() {
    if (Guids == null) {
      Guids = new IwTArray<Guid>();
    }
    if (Guids.Size < GraphicCurves.Size) {
      double numNeededGuids = GraphicCurves.Size - Guids.Size;
      for (int i = 0; i < numNeededGuids; i++) {
        Guids.Add(Guid.NewGuid());
      }
    } else if (Guids.Size > GraphicCurves.Size) {
      Guids.SetSize(GraphicCurves.Size);
    }
    for (int i = 0; i < GraphicCurves.Size; i++) {
      IwCurve curve = GraphicCurves[i];
      Guid guid = Guids[i];
      // Reuses the curve's existing GUID attribute if it has one; otherwise it attaches a new
      // attribute.
      if (curve.FindAttribute(IwAttribute.GuidID) is IwGuidAttribute guidAttribute) {
        guidAttribute.SetValue(guid);
      } else {
        var gA = new IwGuidAttribute(guid);
        curve.AddAttribute(gA);
      }
    }
  }
  /// <summary>
  /// The caller's bbox is reset even when there are no curves. Each curve's box is then unioned
  /// into it.
  /// </summary>
  public void CalculateBoundingBox(ref IwExtent3d bbox) {
    bbox.Init();
    if (GraphicCurves.Size > 0) {
      IwExtent3d bBox = new IwExtent3d();
      foreach (var curve in GraphicCurves) {
        curve.CalculateBoundingBox(ref bBox);
        bbox.Union(bBox, ref bbox);
      }
    }
  }
  /// <summary>
  /// The IsDisposed guard makes repeated calls do nothing. The curves are disposed before the list
  /// that holds them is emptied and disposed.
  /// </summary>
  protected override void Dispose(bool disposing) {
    if (!IsDisposed) {
      if (disposing) {
        GraphicCurves.DisposeContents<IwCurve>();
        GraphicCurves.ReSet();
        GraphicCurves.Dispose();
        // Sketch must still be set at this point, because the base Dispose called next clears it.
        this.Sketch.PrimitiveGuidMapper?.RemoveObject(this);
      }
      base.Dispose(disposing);
    }
  }
  /// <summary>
  /// Returns copies so the caller can keep or dispose them without touching the stored curves.
  /// </summary>
  public override IwTArray<IwCurve> GetCopiesOfCurves() {
    IwTArray<IwCurve> curveArray = new IwTArray<IwCurve>();
    UpdateCurves();
    for (int i = 0; i < GraphicCurves.Size; i++) {
      IwCurve c;
      GraphicCurves[i].Copy(out c);
      curveArray.Add(c);
    }
    return curveArray;
  }
  public void GenerateGraphics(double pixelSize) {

  }
  public override bool IsValid() {
    return true;
  }
  // update graphicCurves
  public virtual void UpdateCurves() {
    // The base class has no curve recipe, so reaching this is an assertion failure; any primitive
    // type that is used must override it.
    IwAssert.Fails();
  }
  /// <summary>
  /// Ends by assigning a fresh empty list, so GraphicCurves is non-null and empty afterwards even
  /// if it was null before.
  /// </summary>
  public void ClearGraphics() {
    if (GraphicCurves != null) {
      foreach (IwCurve curve in GraphicCurves) {
        curve.Dispose();
      }
      GraphicCurves.Dispose();
    }
    GraphicCurves = new IwTArray<IwCurve>();
  }
  /// <summary>
  /// Disposes every output-dependent edge. The text subclass overrides this to keep its first two
  /// construction edges.
  /// </summary>
  public virtual void ClearDependentCurves() {
    IwTArray<IwSketchEdge> outputDependentEdge = OutputDependentEdges;
    for (int i = 0; i < outputDependentEdge.Size; i++) {
        outputDependentEdge[i].Dispose();
    }
  }
  /// <summary>
  /// Each curve is paired with null selection data and a fresh GUID. Only the returned sketchEdges
  /// are linked here; the vertices and curveEdges are not.
  /// </summary>
  public void CreateDependentCurvesFromGraphicCurves() {
    // 将目标curve signature tupe并且存储
    var curveArray = new IwTArray<Tuple<IwCurve, IwSelectionAuxData, Guid>>();
    foreach (IwCurve curve in GraphicCurves) {
      curveArray.Add(new Tuple<IwCurve, IwSelectionAuxData, Guid>(curve, null, Guid.NewGuid()));
    }
    
    // 根据目标curve生成sketch edge,vertex,grapchi edge等几何实体，并且存储对应数组
    IwTArray<IwSketchEdge> sketchEdges;
    IwTArray<IwSketchVertex> sketchVertices;
    IwTArray<IwSketchEdge> curveEdges;
    this.Sketch.CreateDependentGeometryFromCurvesAndPoints(curveArray, null, out sketchEdges, out sketchVertices, out curveEdges);
    // 建立和主体对象的指针和连接，并且添加output dependents
    foreach (IwSketchEdge se in sketchEdges) {
      this.LinkOutputDependent(se);
    }
  }

  /// <summary>
  /// The base ReadFromDB sets Sketch first. sketchObj must be an IwSketch for the insertion call to
  /// work.
  /// </summary>
  public override void ReadFromDB(IwDatabaseIO db, object sketchObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray) {
    base.ReadFromDB(db, sketchObj, relationIndicesDictionary, attributeIndexArray);
    (sketchObj as IwSketch).InsertSketchPrimitive(this);
  }
}
