/*
 * Geometry kind an operation works on: unknown, NURBS brep, polygonal or subdivided mesh.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.operationgeometrytype")]
public enum OperationGeometryType
{
    Unknown,
    NURBSBrep,
    PolygonalMesh,
    SubdividedMesh
}
