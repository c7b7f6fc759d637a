/*
 * Keeps an interpolating B-spline through the edge's vertex points up to date, storing Degree,
 * Periodic and Parameterization in slots of the base edge's data arrays. During picking, two
 * vertices are enough, and further points are refused once the last vertex equals the first, which
 * is reported as a closed loop. UpdateCurve gathers the vertex points, sets the degree to at most
 * 3, and lets IwBSplineCurve.InterpolatePoints build the curve. It then sets TrimInterval and adds
 * a GUID attribute; any early exit keeps the previous Curve.
 */
using Teltazo.SolidsSharp.Core;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;

/// <summary>
/// Sketch edge whose geometry is a cubic B-spline interpolating its picked vertices.
/// </summary>
[PersistedContract("psiw.solidsharp.sketch.iwsketchinterpolateedge", 1)]
public class IwSketchInterpolateEdge : IwSketchEdge
{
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
    public IwSketchInterpolateEdge()
    {
        AllocateDataArrays(10, 10, 10, 0, 0);
    }

    /// <summary>Constructs the edge for the specified sketch.</summary>
    public IwSketchInterpolateEdge(
        IwSketch? sketch,
        IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve)
        : this()
    {
        Initialize(IwSketchEdgeType.Interpolate, classType, sketch);
    }

    /// <inheritdoc />
    public override IwSketchEdge? Copy()
    {
        IwSketchInterpolateEdge copy = new IwSketchInterpolateEdge();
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
        // With fewer than two vertices no spline can be built, so picking continues.
        if (Vertices.Size >= 2)
            return false;
        return true;
    }

    /// <inheritdoc />
    public override bool CanTakeMorePoints(out bool rbClosedLoop)
    {
        rbClosedLoop = false;
        IwTArray<IwSketchVertex> vertices = Vertices;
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
        // With one point or none, the current Curve is reassigned unchanged and nothing is built.
        if (points.Size < 2)
        {
            Curve = curve;
            curve = null;
            return;
        }
        // Example: with 3 points the degree becomes 2, and with 2 points it becomes 1, a straight
        // segment.
        int degree = 3;
        if (degree > points.Size - 1)
        {
            degree = points.Size - 1;
        }
        _ = new IwTArray<IwVector3d>();
        bool periodic = false;
        if (Periodic)
        {
            if (points[0].DistanceBetween(points.LastElement) < 1E-12)
            {
                periodic = true;
            }
        }
        // This is checked after the periodic test: a two-point edge whose points coincide would
        // give a zero-length curve.
        if (points.Size == 2 && points[0].DistanceBetween(points[1]) < 1E-12)
        {
            Curve = curve;
            curve = null;
            return;
        }
        // The stored Parameterization chooses how parameters are spread over the points; a null
        // result is handled below as a failed fit.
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
        // The whole natural interval is used, so the edge spans the full spline.
        TrimInterval = bsplineCurve.NaturalInterval;
        Curve = bsplineCurve;
        if (Curve is not null)
        {
            // Tags the new curve with this edge's UniqueGUID.
            IwGuidAttribute guidAttribute = new IwGuidAttribute(UniqueGUID);
            Curve.AddAttribute(guidAttribute);
        }
    }
}
