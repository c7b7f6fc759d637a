/*
 * Records an object's topology and definition as text entries and its geometry as arrays of finite
 * doubles, both keyed by path, then compares an expected checkpoint with an actual one. Capture
 * writes a "Kind" entry and, for anything other than a construction plane, passes the checkpoint
 * to a DiagnosticTopologyCheckpoint helper, which fills it through Text, Numbers, Point, Interval
 * and Domain. Difference checks version and nulls first, then unverified entries, then text
 * entries, then numeric arrays within tolerances. It returns a message for the first mismatch
 * found, or null when the two checkpoints agree.
 */
using System.Text.Json.Serialization;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

public sealed class DiagnosticShapeCheckpoint
{
    /// <summary>
    /// Difference rejects either side whose Version is not CurrentVersion.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;

    public const int CurrentVersion = 1;

    /// <summary>
    /// Keys are compared ordinally. Text adds with Add, so recording the same path twice throws an
    /// ArgumentException.
    /// </summary>
    public SortedDictionary<string, string> Structure { get; set; } =
        new(StringComparer.Ordinal);

    public SortedDictionary<string, double[]> Values { get; set; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Any entry on either side makes Difference report these entries instead of comparing anything
    /// else.
    /// </summary>
    public List<string> Unverified { get; set; } = new();

    /// <summary>
    /// Labels are not serialized, so a deserialized checkpoint has none. Describe reads them only
    /// from the actual checkpoint to annotate paths.
    /// </summary>
    [JsonIgnore]
    public SortedDictionary<string, string> Labels { get; set; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Invariant culture keeps formatted numbers identical whatever the machine's locale is.
    /// </summary>
    internal void Text(string path, object value) =>
        Structure.Add(path,
            Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "<null>");

    /// <summary>
    /// Stored arrays are guaranteed finite: a null array or any NaN or infinity throws
    /// InvalidDataException before anything is added.
    /// </summary>
    internal void Numbers(string path, params double[] values)
    {
        if (values is null || values.Any(v => !double.IsFinite(v)))
            throw new InvalidDataException("Invalid geometry at " + path + ".");
        Values.Add(path, values);
    }

    /// <summary>
    /// Point stores three values (x, y, z), Interval two (Min, Max) and Domain four (Min.x, Min.y,
    /// Max.x, Max.y), all through Numbers.
    /// </summary>
    internal void Point(string path, SolidsSharp.Core.IwVector3d value) =>
        Numbers(path, value.x, value.y, value.z);

    internal void Interval(string path, SolidsSharp.Core.IwExtent1d value) =>
        Numbers(path, value.Min, value.Max);

    internal void Domain(string path, SolidsSharp.Core.IwExtent2d value) =>
        Numbers(path, value.Min.x, value.Min.y, value.Max.x, value.Max.y);

    public string Difference(DiagnosticShapeCheckpoint actual)
    {
        if (actual is null || Version != CurrentVersion ||
            actual.Version != CurrentVersion || Structure is null ||
            actual.Structure is null || Values is null || actual.Values is null ||
            Unverified is null || actual.Unverified is null)
            return "Missing or unsupported topology/geometry checkpoint.";

        if (Unverified.Count > 0 || actual.Unverified.Count > 0)
            return "Unverified geometry: " +
                   string.Join("; ", Unverified.Concat(actual.Unverified).Distinct());

        // Walking the union of both key sets in ordinal order makes the reported first difference
        // deterministic and catches keys present on only one side.
        foreach (var key in
            Structure.Keys.Union(actual.Structure.Keys).Order(StringComparer.Ordinal))
        {
            if (!Structure.TryGetValue(key, out var expected) ||
                !actual.Structure.TryGetValue(key, out var observed))
                return Describe(key, actual) + ": topology/definition entry missing.";
            if (expected is null || observed is null || expected != observed)
                return Describe(key, actual) + ": expected " + expected +
                       ", actual " + observed + ".";
        }

        // When the expected Kind is the sketch object's full type name, every value uses the
        // looser sketch tolerance below.
        var construction = Structure.TryGetValue("Kind", out var kind) &&
                           kind == typeof(VPGASketchObject).FullName;

        foreach (var key in
            Values.Keys.Union(actual.Values.Keys).Order(StringComparer.Ordinal))
        {
            if (!Values.TryGetValue(key, out var expectedValues) ||
                !actual.Values.TryGetValue(key, out var observedValues) ||
                expectedValues is null || observedValues is null ||
                expectedValues.Length != observedValues.Length)
                return Describe(key, actual) +
                       ": geometry value or array dimension missing/different.";

            for (var i = 0; i < expectedValues.Length; i++)
            {
                // Keys count as parameters when they contain any of these words, matched as
                // case-insensitive substrings anywhere in the path.
                var parameter = key.Contains("Interval", StringComparison.OrdinalIgnoreCase) ||
                                key.Contains("Domain", StringComparison.OrdinalIgnoreCase) ||
                                key.Contains("knots", StringComparison.OrdinalIgnoreCase) ||
                                key.Contains("weights", StringComparison.OrdinalIgnoreCase) ||
                                key.Contains("Angle", StringComparison.OrdinalIgnoreCase);

                // Example for a key that is neither a sketch key nor a parameter: expected 1000
                // and actual 1000.000001 give tolerance 1e-8 + 1e-10 × 1000.000001 ≈ 1.1e-7, and
                // the difference of 1e-6 exceeds it, so a mismatch is returned.
                var tolerance = construction
                    ? 9.999999999999999e-06
                    : parameter ? 1.0e-10 : 1.0e-8;

                tolerance += 1.0e-10 *
                             Math.Max(Math.Abs(expectedValues[i]),
                                      Math.Abs(observedValues[i]));

                // Arrays assigned directly to Values never pass through Numbers, so a non-finite
                // value still counts as a difference here.
                if (!double.IsFinite(expectedValues[i]) ||
                    !double.IsFinite(observedValues[i]) ||
                    Math.Abs(expectedValues[i] - observedValues[i]) > tolerance)
                    return FormattableString.Invariant(
                        $"{ValueLocation(key, i, actual)}: expected {expectedValues[i]:G17}, actual {observedValues[i]:G17}; tolerance {tolerance:G6}.");
            }
        }

        return null;
    }

    /// <summary>
    /// Picks the longest label key that, followed by "/", prefixes the path. With labels "Faces"
    /// and "Faces/3", the path "Faces/3/Normal" is shown with the "Faces/3" label.
    /// </summary>
    private string Describe(string path, DiagnosticShapeCheckpoint actual)
    {
        var prefix = actual.Labels?
            .Keys
            .Where(k => path.StartsWith(k + "/", StringComparison.Ordinal))
            .OrderByDescending(k => k.Length)
            .FirstOrDefault();

        return prefix == null
            ? path
            : path + " (" + actual.Labels[prefix] + ")";
    }

    /// <summary>
    /// Coordinates arrays hold xyz triples. Index 7 becomes "owner[2].Y". With a "4x5" Shape entry,
    /// index 37 is point 12, which gives row 2 and column 2, so it becomes "owner[2,2].Y".
    /// </summary>
    private string ValueLocation(string path, int index,
        DiagnosticShapeCheckpoint actual)
    {
        if (!path.EndsWith("/Coordinates", StringComparison.Ordinal))
            return Describe(path, actual) + "[" + index + "]";

        var owner = path[..^"/Coordinates".Length];
        var item = (index / 3).ToString(
            System.Globalization.CultureInfo.InvariantCulture);

        if (Structure.TryGetValue(owner + "/Shape", out var shape))
        {
            // Each part of the Shape text goes through int.Parse, so a non-numeric part throws
            // FormatException.
            var dimensions = shape.Split('x').Select(int.Parse).ToArray();
            if (dimensions.Length == 2 && dimensions[1] > 0)
                item = (index / 3 / dimensions[1]) + "," +
                       (index / 3 % dimensions[1]);
        }

        return Describe(owner, actual) + "[" + item + "]." + "XYZ"[index % 3];
    }

    internal static DiagnosticShapeCheckpoint Capture(AbsGeometricObject obj)
    {
        var checkpoint = new DiagnosticShapeCheckpoint();

        // Construction planes get a fixed Kind and no other entries. Other objects use their full
        // type name, which Difference also compares.
        checkpoint.Text("Kind",
            obj is VPGAConstructionPlane ? "ConstructionPlane" : obj.GetType().FullName);

        if (!(obj is VPGAConstructionPlane))
        {
            // Object types not matched here contribute only the Kind entry.
            switch (obj)
            {
                case VPGASketchObject sketch:
                    DiagnosticTopologyCheckpoint.Sketch(
                        checkpoint, sketch.Sketch);
                    break;

                case VPGASubDObject subD:
                    // A missing SubDExec passes a null control mesh to the helper.
                    DiagnosticTopologyCheckpoint.SubD(
                        checkpoint, subD.SubDExec?.ControlMesh);
                    break;

                case VPGAMeshObject mesh:
                    DiagnosticTopologyCheckpoint.Mesh(checkpoint, mesh);
                    break;

                case VPGABrepObject brep:
                    DiagnosticTopologyCheckpoint.Brep(checkpoint, brep.Brep);
                    break;
            }
        }

        return checkpoint;
    }
}
