/*
 * A point given by (u, v) parameters on a surface, with the surface referenced by id until
 * ResolveReferences runs.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class PointOnSurface(long id) : StepEntity(id, "POINT_ON_SURFACE")
{
    private int _basisSurfaceId;

    internal Surface BasisSurface { get; set; } = null!;
    internal double PointParameterU { get; set; }
    internal double PointParameterV { get; set; }

    /// <summary>
    /// Both parameters are stored directly; only the surface id is deferred to ResolveReferences.
    /// </summary>
    internal void SetReferences(int basisSurfaceId, double pointParameterU, double pointParameterV)
    {
        _basisSurfaceId = basisSurfaceId;
        PointParameterU = pointParameterU;
        PointParameterV = pointParameterV;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // The entity must be a Surface to be kept; otherwise BasisSurface stays as it was.
        if (entityMap.TryGetValue(_basisSurfaceId, out StepEntity? basisSurface))
        {
            if (basisSurface is Surface surface)
            {
                BasisSurface = surface;
            }
        }
    }

    internal override string ToDisplayString()
    {
        // Shows the parameters as a pair, for example "at (0.5, 1)".
        return $"POINT_ON_SURFACE '{Id}' '{Name}' at ({PointParameterU}, {PointParameterV})";
    }
}
