/*
 * Builds a trimmed parabola from four picks. The second pick is the frame's origin, the direction
 * from the first to the second and its in-plane perpendicular give the axes, and the negated
 * distance between them is passed as the focal value. The parameters nearest the third and fourth
 * picks bound the trim, and those two vertices are moved onto the curve. Picking stops at four
 * vertices.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;

/// <summary>
/// Sketch edge whose geometry is a parabola built from the first two picked vertices and trimmed
/// to the projections of the last two, which are moved onto the curve.
/// </summary>
[PersistedContract("psiw.solidsharp.sketch.iwsketchparabolaedge", 1)]
public class IwSketchParabolaEdge : IwSketchEdge
{
    /// <summary>Creates an empty edge and allocates its data arrays.</summary>
    public IwSketchParabolaEdge()
    {
        AllocateDataArrays(10, 10, 10, 0, 0);
    }

    /// <summary>Constructs the edge for the specified sketch executive.</summary>
    public IwSketchParabolaEdge(
        IwSketch? executive,
        IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve)
        : this()
    {
        Initialize(IwSketchEdgeType.Parabola, classType, executive);
    }

    /// <inheritdoc />
    public override IwSketchEdge? Copy()
    {
        IwSketchParabolaEdge copy = new IwSketchParabolaEdge();
        copy.Initialize(IwSketchEdgeType.Parabola, Classification, Sketch);
        copy.CopyDataFrom(this);
        return copy;
    }

    /// <inheritdoc />
    public override bool NeedsMorePoints()
    {
        if (Vertices.Size >= 4)
            return false;
        return true;
    }

    /// <inheritdoc />
    public override bool CanTakeMorePoints(out bool rbClosedLoop)
    {
        rbClosedLoop = false;
        if (Vertices.Size == 4)
            return false;
        return true;
    }

    /// <inheritdoc />
    public override void UpdateCurve()
    {
        IwTArray<IwSketchVertex> vertices = Vertices;
        IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
        GetVertexPoints(points);
        IwCurve? curve = Curve;
        if (points.Size < 4)
        {
            Curve = curve;
            curve = null;
            return;
        }
        IwVector3d normal = new IwVector3d(0.0, 0.0, 1.0);
        IwVector3d point3d = points[0];
        IwVector3d point3d1 = points[1];
        IwVector3d point3d2 = points[2];
        IwVector3d vector3d = points[3];
        IwVector3d pntDir = point3d1 - point3d;
        double focalDistance = point3d1.DistanceBetween(point3d);
        pntDir.Unitize();
        // Cross product with +Z, so the second axis lies in the XY plane, at right angles to
        // pntDir.
        IwVector3d iwVector3d = normal * pntDir;
        iwVector3d.Unitize();
        IwExtent1d interval = new IwExtent1d(-100.0, 100.0);
        IwBSParabola iwBSParabola = new IwBSParabola(point3d1, pntDir, iwVector3d, interval, -focalDistance, 3);
        double thirdPickParam = iwBSParabola.ClosestPoint(point3d2);
        double fourthPickParam = iwBSParabola.ClosestPoint(vector3d);
        // The extent orders the two values: parameters 5 and -2 give Min -2 and Max 5.
        IwExtent1d trimExtent = new IwExtent1d(thirdPickParam);
        trimExtent.AddValue(fourthPickParam);
        // Evaluates both trim ends, so the moved vertices sit exactly at the ends of the trimmed
        // curve.
        iwBSParabola.EvaluatePoint(trimExtent.Min, out IwVector3d point);
        iwBSParabola.EvaluatePoint(trimExtent.Max, out IwVector3d point1);
        // Vertex 2 takes the lower-parameter end, so in that example it moves onto the projection
        // of the fourth pick.
        vertices[2].Point = point;
        vertices[3].Point = point1;
        // Equal parameters would make an empty trim, so the parabola is then left at its -100 to
        // 100 range.
        if (Math.Abs(trimExtent.Min - trimExtent.Max) > 1E-12)
        {
            iwBSParabola.Trim(ref trimExtent);
        }
        Curve = iwBSParabola;
        TrimInterval = iwBSParabola.NaturalInterval;
        if (Curve is not null)
        {
            IwGuidAttribute guidAttribute = new IwGuidAttribute(UniqueGUID);
            Curve.AddAttribute(guidAttribute);
        }
    }
}
