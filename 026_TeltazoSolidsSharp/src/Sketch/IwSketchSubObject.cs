/*
 * Serves as the base for objects owned by a sketch. It keeps a non-persisted reference to the
 * owning sketch, which is restored on read and cleared on dispose. It exposes typed views of the
 * object's relations: output dependents, input references and related objects, each filtered by
 * element type from the relation data. The Vertices setter swaps one set of Equal-linked vertices
 * for another.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
namespace Teltazo.SolidsSharp.Sketch;

[PersistedContract("psiw.solidsharp.sketch.iwsketchsubobject", 1)]
public class IwSketchSubObject : IwDataBaseObject {

  /// <summary>
  /// Not serialized; ReadFromDB restores it from the sketch object, and Dispose sets it to null.
  /// </summary>
  [NonSerialized]
  protected IwSketch m_sketch;
  public IwSketch Sketch {
    get => m_sketch;
    set => m_sketch = value;
  }
  /// <summary>
  /// Subclasses must override this; the base only asserts and returns null.
  /// </summary>
  public virtual IwTArray<IwCurve> GetCopiesOfCurves() {
    IwAssert.Fails();
    return null;
  }
  // sketch impacting side
  public IwTArray<IwSketchEdge> OutputDependentEdges => GetOutputDependentObjects<IwSketchEdge>();
  //基于当前sketch主体，通过关系映射找到对应的dimension和edge以及其他primaries等，包括已经生成的和未生成的
  public IwTArray<IwSketchDimension> OutputDependentDimensions => GetOutputDependentObjects<IwSketchDimension>();
  /// <summary>
  /// These are the objects this one takes input from, filtered by type.
  /// </summary>
  public IwTArray<IwSketchDimension> InputReferenceDimensions => GetInputReferenceObjects<IwSketchDimension>();
  public IwTArray<IwSketchEdge> InputReferenceEdges => GetInputReferenceObjects<IwSketchEdge>();
  public IwTArray<IwSketchPrimitive> InputReferencePrimities => GetInputReferenceObjects<IwSketchPrimitive>();

  // model related items
  public IwTArray<IwSketchEdge> Edges => GetRelatedObjects<IwSketchEdge>();
  public IwTArray<IwSketchVertex> Vertices {
    get => GetRelatedObjects<IwSketchVertex>(); // 获取所有相关的顶点数组
    // First removes the Equal link to each currently related vertex, then adds an Equal link to
    // each vertex in value. value must not be null.
    set {
      // 先断开左侧存储顶点的数据和右边顶点的Equal映射关系
      foreach(IwSketchVertex vertex in Vertices) {
        UnlinkObjects(vertex, IwObjectRelationType.Equal);
      }
      // 将右侧替换后设置到左边，并且调整左侧Equal关系
      foreach(IwSketchVertex vertex in value) {
        LinkToToOtherObject(vertex, IwObjectRelationType.Equal);
      }
    }
  }
  public IwTArray<IwSketchConstraint> Constraints => GetRelatedObjects<IwSketchConstraint>();
  public IwTArray<IwSketchDimension> Dimensions => GetRelatedObjects<IwSketchDimension>();
  public IwTArray<IwSketchPrimitive> Primitives => GetRelatedObjects<IwSketchPrimitive>();

  protected override void Dispose(bool disposing) {
    if (!IsDisposed) {
      if (disposing) {
        // The sketch reference is dropped before the base Dispose runs; subclasses that need
        // Sketch during disposal must use it before calling base.
        this.Sketch = null;
      }
      base.Dispose(disposing);
    }
  }
  public override void ReadFromDB(IwDatabaseIO db, object sketchObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray) {
    base.ReadFromDB(db, sketchObj, relationIndicesDictionary, attributeIndexArray);
    // The as cast leaves Sketch null if the object passed is not an IwSketch.
    this.Sketch = sketchObj as IwSketch;
  }
  /// <summary>
  /// points is cleared first, so afterwards it holds only the current vertex points, in Vertices
  /// order.
  /// </summary>
  public void GetVertexPoints(IwTArray<IwVector3d> points) {
    points.ReSet();
    IwTArray<IwSketchVertex> vertices = this.Vertices;
    for (int i = 0; i < vertices.Size; i++) {
      IwSketchVertex v = vertices[i];
      points.Add(v.Point);
    }
  }
}
