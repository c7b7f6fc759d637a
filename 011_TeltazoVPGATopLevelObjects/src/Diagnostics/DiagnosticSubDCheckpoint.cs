/*
 * Captures a Sub-D body's symmetry settings and control mesh as two parallel arrays, structure
 * strings and numeric values, for comparing checkpoints. Symmetry comes first, then vertices,
 * edges and faces, each sorted by UniqueId, with each element's Sub-D attributes appended right
 * after it. Two captures of the same mesh therefore line up entry by entry, and non-finite values
 * are rejected.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
namespace Teltazo.VPGATopLevelObjects.Diagnostics;

public sealed class DiagnosticSubDCheckpoint
{
    public string[] Structure { get; set; }
    public double[] Values { get; set; }
    internal static DiagnosticSubDCheckpoint Capture(VPGASubDObject body)
    {
        var structure = new List<string>();
        var values = new List<double>();
        // Checks face, edge and vertex attributes in that fixed order. Each one found adds one
        // structure string and one value, so a value's index depends on how many attributes came
        // before it.
        void Attributes(IwAObject obj)
        {
            if (obj.FindAttribute((int)Teltazo.SolidsSharp.Polygon.IwPolyAttributeIDs.FaceSubD) is FaceSubDAttr f)
            {
                structure.Add($"face-style:{(int)f.Style}:{f.CutOutLevel}:{(int)f.FilletMagnitudeType}");
                values.Add(f.FilletOffsetDistance);
            }
            if (obj.FindAttribute((int)Teltazo.SolidsSharp.Polygon.IwPolyAttributeIDs.EdgeSubD) is EdgeSubDAttr e)
            {
                structure.Add($"edge-style:{(int)e.Style}:{e.CutOutLevel}");
                values.Add(e.CreaseStrength);
            }
            if (obj.FindAttribute((int)Teltazo.SolidsSharp.Polygon.IwPolyAttributeIDs.VertexSubD) is VertexSubDAttr v)
            {
                structure.Add("vertex-crease");
                values.Add(v.CreaseStrength);
            }
        }

        var exec = body.SubDExec;
        var mesh = exec.ControlMesh;
        structure.Add($"symmetry:{(int)exec.SymmetryType}:{exec.SymmetryForAllBodies}:{exec.BothSidesOfSymmetryAreVisible}:{exec.NumberSymmetryRotations}");
        values.Add(exec.SymmetryRotationalAngle);
        // The plane matrix values are added only when symmetry is in use, so the length of Values
        // varies with that setting.
        if (exec.UsingSymmetry) values.AddRange(AssemblyTransforms.Pack(exec.SymmetryPlane.GetIwMatrixWithScale()));
        using var vertices = mesh.GetPolyVertices();
        using var edges = mesh.GetPolyEdges();
        using var faces = mesh.GetPolyFaces();
        foreach (var vertex in vertices.OrderBy(v => v.UniqueId))
        {
            structure.Add($"v:{vertex.UniqueId}:{vertex.IsVisible}:{vertex.MaterialID}");
            Attributes(vertex);
        }
        foreach (var edge in edges.OrderBy(e => e.UniqueId))
        {
            // Null links appear as empty fields, for example "e:5::7::3:True:0".
            structure.Add($"e:{edge.UniqueId}:{edge.StartVertex?.UniqueId}:{edge.CCWPolyEdge?.UniqueId}:{edge.Radial?.UniqueId}:{edge.PolyFace?.UniqueId}:{edge.IsVisible}:{edge.MaterialID}");
            Attributes(edge);
        }
        foreach (var face in faces.OrderBy(f => f.UniqueId))
        {
            using var loop = face.GetPolyEdges();
            // Loop edge IDs are sorted so the capture does not depend on the loop's starting edge,
            // for example "f:3:True:0:1,4,9".
            structure.Add($"f:{face.UniqueId}:{face.IsVisible}:{face.MaterialID}:{string.Join(",", loop.Select(e=>e.UniqueId).Order())}");
            Attributes(face);
        }
        // Checked once over all values at the end, after every element has been appended.
        if (values.Any(v => !double.IsFinite(v))) throw new InvalidDataException("Non-finite Sub-D control values.");
        return new DiagnosticSubDCheckpoint { Structure = structure.ToArray(), Values = values.ToArray() };
    }
}
