namespace Teltazo.SolidsSharp.Polygon;

[PersistedEnum("psiw.solidsharp.polygon.iwpolyvertexclass")]
internal enum IwPolyVertexClass
{
    /// <summary>
    /// NotComputed is 0, so default entries mark vertices not yet classified, unlike Unknown.
    /// </summary>
    NotComputed,
    Unknown,
    SimpleInterior,
    BoundaryVertex,

    /// <summary>
    ///     Interior grid point between feature endpoints.
    /// </summary>
    InteriorBetweenFeatureEdges,

    /// <summary>
    ///     Vertex between three or more feature edges.
    /// </summary>
    CornerBetween3OrMoreFeatureEdges
}
