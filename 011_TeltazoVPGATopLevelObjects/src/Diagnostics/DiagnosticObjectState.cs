/*
 * Builds a per-object snapshot of every non-temporary geometric object in a document. Capture
 * walks the document recursively and passes each node to CaptureObject. CaptureObject records
 * identity, transforms, tessellation settings, face count, bounds, vertices and type-specific
 * checkpoints. Vertices are gathered first, so VertexCount and Vertices come from the same array.
 * DiagnosticVertexState.Validate then checks them, and an invalid capture throws instead of being
 * returned. Settings also supplies the tessellation array recorded by DiagnosticCreatedObject.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>
/// Repeated 3D identity state.  Brep Vertex IDs are always the authoritative
/// vertex IDs.
/// </summary>
public sealed class DiagnosticObjectState
{
    public string? Path { get; set; }
    public string? Type { get; set; }
    public string? StandardConstructionPlaneName { get; set; }
    /// <summary>Absolute target of a reference when the referenced target still
    /// belongs to the captured document; independently proves model topology.</summary>
    public string? ReferencedPath { get; set; }
    public double[]? LocalTransform { get; set; }
    public double[]? WorldTransform { get; set; }
    /// <summary>Max tolerance, chord height, max edge length, polygon type,
    /// performance, view-based enabled, view-based tightness, micro-fillets,
    /// and micro-fillet size.</summary>
    public double[]? Tessellation { get; set; }
    public int FaceCount { get; set; }
    public double[]? GeometryBounds { get; set; }
    public int VertexCount { get; set; }
    public DiagnosticVertexState[]? Vertices { get; set; }
    /// <summary>Bounded authored shape graph used by interactive geometry.</summary>
    public DiagnosticShapeCheckpoint? Shape { get; set; }
    public DiagnosticSketchCheckpoint? Sketch { get; set; }
    public DiagnosticSubDCheckpoint? SubD { get; set; }
    public DiagnosticMeshCheckpoint? Mesh { get; set; }
    public System.Text.Json.JsonElement? Materials { get; set; }
    /// <summary>Exact replayable inputs and geometric state of a clipper.  This
    /// also serves as its calculated bounds, but without heavy comparison.</summary>
    public System.Text.Json.JsonElement? VolumeClipper { get; set; }
    /// <summary>[object, body, face, edge].</summary>
    public bool[]? DisplayVisibility { get; set; }

    /// <summary>
    /// Sorting by path with ordinal comparison makes the result independent of enumeration order
    /// and culture, so two captures of the same model line up entry by entry.
    /// </summary>
    public static DiagnosticObjectState[] Capture(PlatformContext document)
        => document.GetChildrenRecursive<AbsGeometricObject>()
            .Where(node => node is not VPGATemporaryBrepObject)
            .Select(node => CaptureObject(node))
            .OrderBy(state => state.Path, StringComparer.Ordinal)
            .ToArray();

    internal static DiagnosticObjectState CaptureObject(AbsGeometricObject node)
    {
        var vertices = CaptureVertices(node);
        // FaceCount is zero for construction planes, for a B-rep without a Brep, for a Sub-D
        // without a control mesh, for a mesh without a Mesh and for every other type.
        // VolumeClipper is serialized only when the clipper has a command attached.
        var state = new DiagnosticObjectState
        {
            Path = node.OccurrencePath.ToString(),
            Type = node.GetType().FullName,
            StandardConstructionPlaneName = DiagnosticConstructionPlanes.StandardName(node),
            ReferencedPath = (node as VPGAReferenceObject)?.ObjectBeingReferenced?.OccurrencePath.ToString(),
            LocalTransform = AssemblyTransforms.Pack(node.LocalTransformMatrix),
            WorldTransform = AssemblyTransforms.Pack(node.AuthoredWorldTransformMatrix),
            Tessellation = node is VPGABrepObject body ? Settings(body) : null,
            FaceCount = node is VPGAConstructionPlane ? 0
                : node is VPGABrepObject b ? b.Brep?.GetFaces().Count() ?? 0
                : node is VPGASubDObject s ? s.SubDExec?.ControlMesh?.GetNumberPolyFaces() ?? 0
                : (node as VPGAMeshObject)?.Mesh?.NumberOfFaces ?? 0,
            GeometryBounds = Bounds(node),
            VertexCount = vertices?.Length ?? 0,
            Vertices = vertices,
            Shape = DiagnosticShapeCheckpoint.Capture(node),
            DisplayVisibility = DiagnosticVisibility.Capture(node),
            Sketch = node is VPGASketchObject sketchObject ? DiagnosticSketchCheckpoint.Capture(sketchObject.Sketch) : null,
            SubD = node is VPGASubDObject subdObject ? DiagnosticSubDCheckpoint.Capture(subdObject) : null,
            Mesh = node is VPGAMeshObject meshObject ? DiagnosticMeshCheckpoint.Capture(meshObject) : null,
            Materials = DiagnosticMaterialJournal.CaptureCheckpoint(node),
            VolumeClipper = node is VolumeClipperGraphicObject clipper && clipper.Command is not null
                ? System.Text.Json.JsonSerializer.SerializeToElement(DiagnosticVolumeClipperScript.Capture(clipper.Command))
                : null
        };
        // An inconsistent vertex list, such as a null or duplicate ID, makes this throw
        // InvalidDataException naming the object path rather than returning the state.
        var error = DiagnosticVertexState.Validate(state.VertexCount, state.Vertices);
        if (error is not null)
            throw new System.IO.InvalidDataException($"Cannot capture vertices at {state.Path}: {error}");
        return state;
    }

    /// <summary>
    /// Returns null for construction planes and unrecognized types, which Validate accepts with a
    /// count of zero. Returns an empty array when a supported type has no geometry. B-rep, Sub-D
    /// and sketch vertices keep their UniqueId and are sorted by it.
    /// </summary>
    private static DiagnosticVertexState[]? CaptureVertices(AbsGeometricObject node)
    {
        if (node is VPGAConstructionPlane)
            return null;
        if (node is VPGABrepObject body)
        {
            if (body.Brep is null)
                return Array.Empty<DiagnosticVertexState>();
            // The vertex collection is disposable; ToArray materializes the result before the
            // using scope disposes it.
            using var vertices = body.Brep.GetVertices();
            return vertices.Select(v => DiagnosticVertexState.Capture(v.UniqueId, v.Point))
                .OrderBy(v => v.Id).ToArray();
        }
        if (node is VPGASubDObject subd)
        {
            if (subd.SubDExec?.ControlMesh is null)
                return Array.Empty<DiagnosticVertexState>();
            using var vertices = subd.SubDExec.ControlMesh.GetPolyVertices();
            return vertices.Select(v => DiagnosticVertexState.Capture(v.UniqueId, v.Point))
                .OrderBy(v => v.Id).ToArray();
        }
        if (node is VPGASketchObject sketch)
        {
            return sketch.Sketch.GetVertices()
                .Select(v => DiagnosticVertexState.Capture(v.UniqueId, v.Point))
                .OrderBy(v => v.Id).ToArray();
        }
        if (node is VPGAMeshObject meshObject)
        {
            // Mesh vertices have no stored ID, so each one takes its position plus one: index 0
            // becomes ID 1 and the third point becomes ID 3. Validate rejects IDs of zero or less.
            // Order follows VertexPoints, and a null Mesh yields an empty array.
            return meshObject.Mesh?.VertexPoints
                .Select((p, i) => DiagnosticVertexState.Capture(i + 1, p))
                .ToArray() ?? Array.Empty<DiagnosticVertexState>();
        }
        return null;
    }

    /// <summary>
    /// Returns null for construction planes and for geometry with no faces. Otherwise returns six
    /// values: minimum x, y, z followed by maximum x, y, z. B-rep and Sub-D bounds are filled
    /// through the ref box; meshes return theirs directly.
    /// </summary>
    private static double[]? Bounds(AbsGeometricObject node)
    {
        if (node is VPGAConstructionPlane)
            return null;
        var box = new IwExtent3d();
        if (node is VPGABrepObject body && body.Brep?.GetFaces().Count() > 0)
            body.Brep.CalculateBoundingBox(ref box);
        else if (node is VPGASubDObject subd && subd.SubDExec?.ControlMesh?.GetNumberPolyFaces() > 0)
            subd.SubDExec.ControlMesh.CalculateBoundingBox(ref box);
        else if (node is VPGAMeshObject mesh && mesh.Mesh?.NumberOfFaces > 0)
            box = mesh.Mesh.GetOrCalculateBoundingBox(false, false);
        else
            return null;
        return new[] { box.Min.x, box.Min.y, box.Min.z, box.Max.x, box.Max.y, box.Max.z };
    }

    /// <summary>
    /// Packs nine tessellation settings into doubles in a fixed order. Enums are cast to int and
    /// booleans become 1 or 0, so two arrays can be compared element by element.
    /// </summary>
    internal static double[] Settings(VPGABrepObject body)
        => new[]
        {
            body.AngleToleranceDeg,
            body.ChordHeightPercent,
            body.MaxEdgeLengthAbsolute,
            (int)body.PolygonCreationType,
            (int)body.TessellationPerformance,
            body.UsingViewBasedTessellation ? 1 : 0,
            body.ViewBasedTessellationChordHeightToleranceScale,
            body.CreateMicroFillets ? 1 : 0,
            body.MicroFilletSize,
        };
}
