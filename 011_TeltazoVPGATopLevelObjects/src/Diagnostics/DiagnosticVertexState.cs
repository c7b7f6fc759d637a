/*
 * Holds one vertex's ID and coordinate. Validate checks a recorded vertex list and returns an
 * error message, or null when the list is acceptable.
 */
namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>Coordinate and stable vertex ID.</summary>
public sealed class DiagnosticVertexState
{
    /// <summary>Unique ID of the corresponding vertex.</summary>
    public int Id { get; set; }
    public double[]? Position { get; set; }

    /// <summary>
    /// Copies x, y and z into a new three-element array.
    /// </summary>
    internal static DiagnosticVertexState Capture(int id, Teltazo.SolidsSharp.Core.IwVector3d point)
        => new() { Id = id, Position = new[] { point.x, point.y, point.z } };

    /// <summary>
    /// The count must be non-negative and equal to the array length, where a null array counts as
    /// zero. For example, a count of 3 with 2 vertices fails. A null array with a count of zero is
    /// valid. Each ID must be positive and unique, and each position must be three finite values.
    /// </summary>
    internal static string? Validate(int count, DiagnosticVertexState[]? vertices)
    {
        if (count < 0 || count != (vertices?.Length ?? 0))
            return "Vertex count does not match the recorded coordinates.";
        if (vertices is null)
            return null; // Valid: this object type has no vertex graph.
        var ids = new HashSet<int>();
        foreach (var vertex in vertices)
        {
            if (vertex is null || vertex.Id <= 0 || !ids.Add(vertex.Id))
                return "Missing, invalid or duplicate vertex ID.";
            if (vertex.Position is null || vertex.Position.Length != 3 || vertex.Position.Any(n => !double.IsFinite(n)))
                return $"Invalid coordinates for vertex {vertex.Id}";
        }
        return null;
    }
}
