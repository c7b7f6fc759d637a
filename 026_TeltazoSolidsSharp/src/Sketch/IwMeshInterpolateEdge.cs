/*
 * Builds an interpolating B-spline through the edge's vertex points each time UpdateCurve runs,
 * with its settings held in slots of the base edge's Integers and Booleans arrays. While picking,
 * two vertices satisfy NeedsMorePoints, and CanTakeMorePoints stops input once the last vertex
 * equals the first, reporting a closed loop. UpdateCurve reads the points, caps the degree, calls
 * IwBSplineCurve.InterpolatePoints and, on success, sets TrimInterval to the curve's natural
 * interval and tags it with the edge's UniqueGUID. When there are too few or coincident points, or
 * the fit fails, the previous Curve stays.
 */
using Teltazo.SolidsSharp.Core;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;

/// <summary>
/// Mesh interpolate sketch edge: a cubic B-spline interpolating its picked vertices.
/// </summary>
[PersistedContract("psiw.solidsharp.sketch.iwmeshinterpolateedge", 1)]
public class IwMeshInterpolateEdge : IwSketchEdge
{
    /// <summary>Subdivision refinement count (<c>Integers[6]</c> slot).</summary>
    public int SubdivisionRefinements
    {
        get => Integers[6];
        set => Integers[6] = value;
    }

    /// <summary>Spline degree (<c>Integers[4]</c> slot).</summary>
    public int Degree
    {
        get => Integers[4];
        set => Integers[4] = value;
    }

    /// <summary>Whether the curve is periodic (<c>Booleans[1]</c> slot).</summary>
    public bool Periodic
    {
        get => Booleans[1];
        set => Booleans[1] = value;
    }

    /// <summary>Curve parameterization scheme (<c>Integers[5]</c> slot).</summary>
    public IwCurveParameterizationType Parameterization
    {
        get => (IwCurveParameterizationType)Integers[5];
        set => Integers[5] = (int)value;
    }

    /// <summary>Creates an empty edge and allocates its data arrays.</summary>
    public IwMeshInterpolateEdge()
    {
        // Copy also builds through this constructor, so every slot-backed property depends on this
        // allocation being in place before Initialize runs.
        AllocateDataArrays(10, 10, 10, 0, 0);
    }

    /// <summary>Constructs the edge for the specified sketch.</summary>
    public IwMeshInterpolateEdge(
        IwSketch? sketch,
        IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve)
        : this()
    {
        Initialize(IwSketchEdgeType.Interpolate, classType, sketch);
    }

    /// <inheritdoc />
    public override IwSketchEdge? Copy()
    {
        IwMeshInterpolateEdge copy = new IwMeshInterpolateEdge();
        copy.Initialize(IwSketchEdgeType.Interpolate, Classification, Sketch);
        copy.CopyDataFrom(this);
        return copy;
    }

    /// <inheritdoc />
    public override bool HasControlEdgesToDraw()
    {
        return true;
    }

    /// <inheritdoc />
    public override bool CanInsertVerticesToThisEdge()
    {
        return true;
    }

    /// <inheritdoc />
    public override bool NeedsMorePoints()
    {
        if (Vertices.Size >= 2)
            return false;
        return true;
    }

    /// <inheritdoc />
    public override bool CanTakeMorePoints(out bool rbClosedLoop)
    {
        rbClosedLoop = false;
        IwTArray<IwSketchVertex> vertices = Vertices;
        // Uses == on the vertex objects, not a point distance, so a loop closes when the first
        // vertex itself is picked again as the last.
        if (vertices.Size > 1 && vertices[0] == vertices.LastElement)
        {
            rbClosedLoop = true;
            return false;
        }
        return true;
    }

    /// <inheritdoc />
    public override void UpdateCurve()
    {
        IwTArray<IwSketchVertex> vertices = Vertices;
        IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
        GetVertexPoints(points);
        IwCurve? curve = Curve;
        if (points.Size < 2)
        {
            Curve = curve;
            curve = null;
            return;
        }
        // Degree starts at cubic and drops when there are few points: 3 points give 2, 2 points
        // give 1, and 4 or more stay at 3.
        int degree = 3;
        if (degree > points.Size - 1)
        {
            degree = points.Size - 1;
        }
        _ = new IwTArray<IwVector3d>();
        bool periodic = false;
        // Periodic only takes effect when the first and last points lie within 1E-12; otherwise an
        // open curve is built.
        if (Periodic)
        {
            if (points[0].DistanceBetween(points.LastElement) < 1E-12)
            {
                periodic = true;
            }
        }
        // Two coincident points leave nothing to interpolate, so the old curve is kept.
        if (points.Size == 2 && points[0].DistanceBetween(points[1]) < 1E-12)
        {
            Curve = curve;
            curve = null;
            return;
        }
        IwBSplineCurve.InterpolatePoints(
            points,
            null,
            degree,
            null,
            null,
            periodic,
            Parameterization,
            out IwBSplineCurve? bsplineCurve);
        if (bsplineCurve is null)
        {
            Curve = curve;
            curve = null;
            return;
        }
        TrimInterval = bsplineCurve.NaturalInterval;
        Curve = bsplineCurve;
        if (Curve is not null)
        {
            IwGuidAttribute guidAttribute = new IwGuidAttribute(UniqueGUID);
            Curve.AddAttribute(guidAttribute);
        }
    }
}
