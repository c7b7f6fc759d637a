namespace Teltazo.SolidsSharp.Core;

// "Monostate enumeration that specifies the set of
//  all possible filtering options that can be assigned
//  to individual objects.  These control what can
//  get selected.
//  IW_TOP_LEVEL_OBJECT sets whether or not the top level
//  object of the node tree can get selected or not.";
[Flags]
[PersistedEnum("psiw.solidsharp.core.iwsubobjectfiltertype")]
public enum IwSubObjectFilterType
{
    /// <summary>
    /// None is 0; members are single bits and may be combined.
    /// </summary>
    None = 0,
    Vertex = 1 << 0,
    Edge = 1 << 1,
    Face = 1 << 2,
    Constraint = 1 << 3,
    Dimension = 1 << 4,
    Primitive = 1 << 5,
    SectionEdge = 1 << 6,
    SectionVertex = 1 << 7,
    MeshRegionGeometry = 1 << 8,
    MeshRegionFaces = 1 << 9,
    /// <summary>
    /// TopLevelObject is left out of AllSubObjectTypes, so selecting all sub-objects does not allow
    /// the top-level object.
    /// </summary>
    TopLevelObject = 1 << 10,
    /// <summary>
    /// Bits 0 to 9, value 1023.
    /// </summary>
    AllSubObjectTypes = Vertex | Edge | Face | Constraint | Dimension | Primitive
                        | SectionEdge | SectionVertex | MeshRegionGeometry | MeshRegionFaces
}
