/*
 * Collects the segments of a COMPOSITE_CURVE_ON_SURFACE. SetReferences records the segment ids,
 * and ResolveReferences turns them into CompositeCurveSegment objects from the entity map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class CompositeCurveOnSurface(long id) : StepEntity(id, "COMPOSITE_CURVE_ON_SURFACE")
{
    internal bool SelfIntersect { get; set; }

    // Resolved references
    internal List<CompositeCurveSegment> Segments { get; set; } = new List<CompositeCurveSegment>();

    // Temporary storage during parsing
    private List<long> _segmentIds = new List<long>();

    internal void SetReferences(List<long> segmentIds)
    {
        // A null list becomes empty, so resolution then yields zero segments.
        _segmentIds = segmentIds ?? new List<long>();
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Clearing first lets resolution run again without duplicating segments. Order is kept:
        // for ids [5, 9, 12], where 9 is missing or not a segment, Segments holds two entries.
        Segments.Clear();
        
        foreach (long segmentId in _segmentIds)
        {
            if (entityMap.TryGetValue(segmentId, out StepEntity? segment))
            {
                if (segment is CompositeCurveSegment curveSegment)
                {
                    Segments.Add(curveSegment);
                }
            }
        }
    }

    internal override string ToDisplayString()
    {
        return $"COMPOSITE_CURVE_ON_SURFACE '{Id}' '{Name}' with {Segments.Count} segments";
    }
}
