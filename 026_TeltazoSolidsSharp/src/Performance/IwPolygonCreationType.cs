namespace Teltazo.SolidsSharp.Performance;

// monostate enumeration describing how polygons are created.
[PersistedEnum("psiw.solidsharp.performance.iwpolygoncreationtype")]
public enum IwPolygonCreationType
{
    /// <summary>
    ///     Triangular facets only.
    /// </summary>
    TrianglesOnly,

    /// <summary>
    ///     Create planar quadrilaterals whenever possible.
    /// </summary>
    QuadsIfPlanar,

    /// <summary>
    ///     Create quad facets when possible.
    /// </summary>
    QuadsIfPossible,

    /// <summary>
    ///     Try to create n-gons along the boundary (IwCurves) of a new grid -faced mesh.  Only creates
    ///     planar n-gons.
    /// </summary>
    NGonIfPlanar,

    /// <summary>
    ///     Creates quad facets with special edge pattern to support quad subdivision algorithm.
    /// </summary>
    SubDMesh
}
