/*
 * How sketch geometry is imported: projected, intersected, or kept in world space.
 */
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedEnum("psiw.solidsharp.core.iwsketchimportoperation")]
public enum IwSketchImportOperation
{
    Projection,
    Intersection,
    AsWorldSpace
}
