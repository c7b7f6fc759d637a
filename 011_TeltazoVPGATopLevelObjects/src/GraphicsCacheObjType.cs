/*
 * Kinds of objects held in the graphics cache, from points, edges and sketch parts to faces,
 * gizmos and text; Unknown is zero.
 */
namespace Teltazo.VPGATopLevelObjects;


[PersistedEnum("psiw.vpgatoplevelobjects.graphicscacheobjtype")]
public enum GraphicsCacheObjType {
   Unknown,
   Points,
   SketchVertices,
   Edges,
   Constraints,
   SketchEdges,
   SketchConstraints,
   SketchDimensions,
   SketchPrimitives,
   ColoredEdges,
   Faces,
   SketchFaces,
   Section,
   CrossHatch,
   Gizmo,
   ReferenceFaces,
   OpenMeshEdges,
   StrokesOnMesh,
   MeshSurfacesEdges,
   TextString, // 2d viewport text (Markup)
}
