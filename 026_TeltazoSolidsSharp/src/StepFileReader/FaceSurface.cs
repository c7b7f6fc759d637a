/*
 * Links a FACE_SURFACE to its bounds and its geometry. SetReferences stores the ids, and
 * ResolveReferences fills Bounds with the FaceBound entities it finds and sets FaceGeometry.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.StepFileReader;

internal class FaceSurface(long id) : StepEntity(id, "FACE_SURFACE")
{
    // Resolved references
    internal List<FaceBound> Bounds { get; set; } = new List<FaceBound>();
    internal StepEntity FaceGeometry { get; set; } = null!;
    internal bool SameSense { get; set; } = true;

    // Temporary storage during parsing
    private List<long> _boundIds = new List<long>();
    private int _faceGeometryId;

    internal void SetReferences(List<long> boundIds, int faceGeometryId)
    {
        _boundIds = boundIds;
        _faceGeometryId = faceGeometryId;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Only entities that are FaceBound are kept, in id order; any others are skipped.
        Bounds.Clear();
        
        foreach (long boundId in _boundIds)
        {
            if (entityMap.TryGetValue(boundId, out StepEntity? bound))
            {
                if (bound is FaceBound faceBound)
                {
                    Bounds.Add(faceBound);
                }
            }
        }

        // Unlike the bounds, a missing geometry id is not skipped silently. The method returns on
        // success and otherwise reaches IwAssert.Fails().
        if (entityMap.TryGetValue(_faceGeometryId, out StepEntity? geometry))
        {
            FaceGeometry = geometry;
            return;
        }
        IwAssert.Fails();
    }

    internal override string ToDisplayString()
    {
        // When FaceGeometry is null the text falls back to the stored id, for example
        // "Surface#42".
        return $"FACE_SURFACE '{Id}' '{Name}' with {Bounds.Count} bounds on {FaceGeometry?.EntityType ?? $"Surface#{_faceGeometryId}"}";
    }
}
