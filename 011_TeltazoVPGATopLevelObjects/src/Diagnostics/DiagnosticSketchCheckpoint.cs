/*
 * Flattens a sketch into a list of structure strings and a list of doubles. Vertices, edges,
 * constraints with dimensions, primitives and section-polygon items are each ordered by UniqueId,
 * so the output does not depend on enumeration order. Any non-finite collected value throws
 * instead of producing a checkpoint.
 */
namespace Teltazo.VPGATopLevelObjects.Diagnostics;

public sealed class DiagnosticSketchCheckpoint
{
    /// <summary>
    /// This is the same value that DiagnosticShapeCheckpoint.Difference uses as its sketch
    /// tolerance.
    /// </summary>
    internal const double ComparisonTolerance = 9.999999999999999e-06;

    public string[] Structure { get; set; }
    public double[] Values { get; set; }

    internal static DiagnosticSketchCheckpoint Capture(SolidsSharp.Sketch.IwSketch sketch)
    {
        var structure = new List<string>();
        var values = new List<double>();

        // Appends x, y and z in that order, so each point takes three consecutive slots.
        void Point(SolidsSharp.Core.IwVector3d p)
        {
            values.Add(p.x);
            values.Add(p.y);
            values.Add(p.z);
        }

        foreach (var v in sketch.GetVertices().OrderBy(v => v.UniqueId))
            structure.Add(
                $"Vertex:{v.UniqueId}:{(int)v.VertexType}:{v.IsFrozen}");

        foreach (var e in sketch.GetEdges().OrderBy(e => e.UniqueId))
        {
            structure.Add(
                $"Edge:{e.UniqueId}:{(int)e.EdgeType}:{(int)e.Classification}:{e.StartVertex?.UniqueId}:{e.EndVertex?.UniqueId}");
            if (e.Curve != null)
            {
                SolidsSharp.Core.IwVector3d q = default;
                // Samples the trim interval at 0, 0.25, 0.5, 0.75 and 1, adding 15 values per
                // edge. Edges without a curve add none, so value positions depend on which edges
                // have curves.
                for (var i = 0; i <= 4; i++)
                {
                    e.Curve.EvaluatePoint(
                        e.TrimInterval.Evaluate(i / 4.0), out q);
                    Point(q);
                }
            }
        }

        // Constraints and dimensions are merged and sorted together by UniqueId. Each one adds 11
        // values: Value, Value2 and three points.
        foreach (var c in sketch.GetConstraints()
                                .Cast<SolidsSharp.Sketch.IwConstraintOrDimensionAbstract>()
                                .Concat(sketch.GetDimensions())
                                .OrderBy(c => c.UniqueId))
        {
            var edges = string.Join(",", c.GetEdges().Select(e => e.UniqueId));
            var vertices = string.Join(",",
                c.GetVertices().Select(v => v.UniqueId));

            structure.Add(
                $"{c.GetType().Name}:{c.UniqueId}:{(int)c.ConstraintType}:{(int)c.ConstraintClass}:{c.ValueIsConstant}:{c.SolvingOptionIsSet}:{c.SolvingOption}:{edges}:{vertices}:{c.Equation}");

            values.Add(c.Value);
            values.Add(c.Value2);

            Point(c.FixedPoint);
            Point(c.FixedPoint2);
            Point(c.OffsetVector);
        }

        foreach (var p in sketch.GetPrimitives().OrderBy(p => p.UniqueId))
            structure.Add(
                $"{p.GetType().Name}:{p.UniqueId}");

        // Without a section polygon, no section entries or values are written.
        if (sketch.SectionPoly != null)
        {
            foreach (var v in sketch.SectionPoly.GetPolyVertices()
                                    .OrderBy(v => v.UniqueId))
            {
                structure.Add("SectionVertex:" + v.UniqueId);
                Point(v.Point);
            }

            foreach (var e in sketch.SectionPoly.GetPolyEdges()
                                    .OrderBy(e => e.UniqueId))
                structure.Add($"SectionEdge:{e.UniqueId}:{e.StartVertex?.UniqueId}:{e.EndVertex?.UniqueId}");
        }

        // Checked once after collection, so one bad value rejects the whole checkpoint.
        if (values.Any(v => !double.IsFinite(v)))
            throw new InvalidDataException(
                "Non-finite sketch checkpoint value.");

        return new DiagnosticSketchCheckpoint
        {
            Structure = structure.ToArray(),
            Values = values.ToArray()
        };
    }
}
