/*
 * A point given by a parameter value on a curve, with the curve referenced by id until resolution.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class PointOnCurve(long id) : StepEntity(id, "POINT_ON_CURVE")
{
    private int _basisCurveId;

    internal Curve BasisCurve { get; set; } = null!;
    internal double PointParameter { get; set; }

    /// <summary>
    /// The parameter is stored at once because it needs no lookup; only the curve id waits for
    /// ResolveReferences.
    /// </summary>
    internal void SetReferences(int basisCurveId, double pointParameter)
    {
        _basisCurveId = basisCurveId;
        PointParameter = pointParameter;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // BasisCurve is set only when the entity found is a Curve; otherwise it keeps its previous
        // value.
        if (entityMap.TryGetValue(_basisCurveId, out StepEntity? basisCurve))
        {
            if (basisCurve is Curve curve)
            {
                BasisCurve = curve;
            }
        }
    }

    internal override string ToDisplayString()
    {
        return $"POINT_ON_CURVE '{Id}' '{Name}' at parameter {PointParameter}";
    }
}
