/*
 * Builds a control-point B-spline from the edge's vertex points, with Degree and Periodic kept in
 * slots of the base edge's data arrays. Picking follows the same rules as the interpolating edges:
 * two vertices suffice, and input stops once the last vertex equals the first. UpdateCurve first
 * drops consecutive near-duplicate points and clamps the degree to the number left. It allows
 * periodicity only when the end vertices coincide, then calls
 * IwBSplineCurve.CreateControlPointCurve and sets TrimInterval and a GUID attribute on the result.
 */
using Teltazo.SolidsSharp.Core;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;

/// <summary>
/// Sketch edge whose geometry is a B-spline control-point curve through its picked vertices.
/// </summary>
[PersistedContract("psiw.solidsharp.sketch.iwsketchcontrolnurbsedge", 1)]
public class IwSketchControlNurbsEdge : IwSketchEdge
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

    /// <summary>Creates an empty edge and allocates its data arrays.</summary>
    public IwSketchControlNurbsEdge()
    {
        AllocateDataArrays(10, 10, 10, 0, 0);
    }

    /// <summary>Constructs the edge for the specified sketch executive.</summary>
    public IwSketchControlNurbsEdge(
        IwSketch? sketch,
        IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve)
        : this()
    {
        Initialize(IwSketchEdgeType.ControlNurbs, classType, sketch);
    }

    /// <inheritdoc />
    public override IwSketchEdge? Copy()
    {
        IwSketchControlNurbsEdge copy = new IwSketchControlNurbsEdge();
        copy.Initialize(IwSketchEdgeType.ControlNurbs, Classification, Sketch);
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
        bool removedOne;
        int degree;
        // Each pass removes the first point lying within 1E-12 of its predecessor and restarts.
        // Example: A, A, B, B loses one A, then one B, and a third pass finds nothing, leaving A,
        // B.
        do
        {
            removedOne = false;
            int pointIndex = 1;
            while (pointIndex < points.Size)
            {
                // The squared-distance limit 1E-24 matches a plain distance of 1E-12.
                if (points[pointIndex - 1].DistanceBetweenSquared(points[pointIndex]) >= 1E-24)
                {
                    pointIndex++;
                }
                else
                {
                    points.RemoveAt(pointIndex);
                    removedOne = true;
                    break;
                }
            }
        } while (removedOne);
        // If fewer than two points remain after duplicates are removed, the old Curve is kept.
        if (points.Size < 2)
        {
            Curve = curve;
            curve = null;
            return;
        }
        // Example: Degree 3 with 3 distinct points left is clamped to 2.
        degree = Degree;
        if (degree > points.Size - 1)
        {
            degree = points.Size - 1;
        }
        bool periodic = false;
        // Compares the vertices' own end points, not the filtered list, so Periodic applies only
        // to a closed run of vertices.
        if (vertices[0].Point.DistanceBetween(vertices.LastElement.Point) < 1E-12)
        {
            periodic = Periodic;
        }
        IwBSplineCurve.CreateControlPointCurve(3, degree, points, null, periodic, out IwBSplineCurve? bsplineCurve);
        // On a null result the assertion fires and Curve is not replaced.
        if (bsplineCurve is null)
        {
            IwAssert.Fails();
        }
        else
        {
            TrimInterval = bsplineCurve.NaturalInterval;
            Curve = bsplineCurve;
        }
        if (Curve is not null)
        {
            IwGuidAttribute guidAttribute = new IwGuidAttribute(UniqueGUID);
            Curve.AddAttribute(guidAttribute);
        }
    }
}
