/*
 * Holds a SEAM_CURVE's 3D curve, its associated pcurves and the master representation text.
 * SetReferences stores the ids, and ResolveReferences looks them up in the entity map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class SeamCurve(long id) : StepEntity(id, "SEAM_CURVE")
{
    private int _curve3DId;
    private List<long> _associatedGeometryIds = new();

    internal StepEntity Curve3D { get; set; } = null!;
    internal List<Pcurve> AssociatedGeometry { get; set; } = new();
    internal string MasterRepresentation { get; set; } = "";

    internal void SetReferences(int curve3DId, List<long> associatedGeometryIds)
    {
        _curve3DId = curve3DId;
        // A null id list becomes empty.
        _associatedGeometryIds = associatedGeometryIds ?? new List<long>();
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Resolve 3D curve
        if (entityMap.TryGetValue(_curve3DId, out StepEntity? curve3d))
        {
            Curve3D = curve3d;
        }

        // Resolve associated geometry (PCurves)
        AssociatedGeometry.Clear();
        // Each id adds exactly one entry, in order, whether or not the lookup finds a Pcurve. So
        // AssociatedGeometry.Count and the displayed count always equal the number of stored ids.
        foreach (long geoId in _associatedGeometryIds)
        {
            entityMap.TryGetValue(geoId, out StepEntity? geo);
            AssociatedGeometry.Add((geo as Pcurve)!);
        }
    }

    internal override string ToDisplayString()
    {
        return $"SEAM_CURVE '{Id}' '{Name}' with {AssociatedGeometry.Count} associated pcurves - representation: {MasterRepresentation}";
    }
}
