/*
 * Builds a full ellipse from three picked vertices. The first is the centre, the second gives the
 * first axis and its radius, and the third's offset from that axis gives the second radius.
 * Picking ends at three vertices and never reports a closed loop. UpdateCurve clears Curve and
 * restores the old curve on an early exit; once a new ellipse replaces the old curve, it disposes
 * the old one.
 */
using Teltazo.SolidsSharp.Core;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;

/// <summary>
/// Sketch edge whose geometry is an ellipse fitted through three picked vertices.
/// </summary>
[PersistedContract("psiw.solidsharp.sketch.iwsketchellipseedge", 1)]
public class IwSketchEllipseEdge : IwSketchEdge
{
    /// <summary>Creates an empty edge and allocates its data arrays.</summary>
    public IwSketchEllipseEdge()
    {
        AllocateDataArrays(10, 10, 10, 0, 0);
    }

    /// <summary>Constructs the edge for the specified sketch executive.</summary>
    public IwSketchEllipseEdge(
        IwSketch? executive,
        IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve)
        : this()
    {
        Initialize(IwSketchEdgeType.Ellipse, classType, executive);
    }

    /// <inheritdoc />
    public override IwSketchEdge? Copy()
    {
        IwSketchEllipseEdge copy = new IwSketchEllipseEdge();
        copy.Initialize(IwSketchEdgeType.Ellipse, Classification, Sketch);
        copy.CopyDataFrom(this);
        return copy;
    }

    /// <inheritdoc />
    public override bool NeedsMorePoints()
    {
        if (Vertices.Size >= 3)
            return false;
        return true;
    }

    /// <inheritdoc />
    public override bool CanTakeMorePoints(out bool rbClosedLoop)
    {
        rbClosedLoop = false;
        if (Vertices.Size >= 3)
            return false;
        return true;
    }

    /// <inheritdoc />
    public override void UpdateCurve()
    {
        // The finally block disposes this old curve unless an early exit has handed it back and
        // cleared the local.
        IwCurve? curve = Curve;
        try
        {
            Curve = null;
            IwTArray<IwSketchVertex> vertices = Vertices;
            if (vertices.Size < 3)
            {
                Curve = curve;
                curve = null;
                return;
            }
            IwVector3d point3d = vertices[0].Point;
            IwVector3d point3d1 = vertices[1].Point;
            IwVector3d point3d2 = vertices[2].Point;
            IwAxis2Placement iwAxis2Placement = new IwAxis2Placement();
            IwVector3d pntPart = point3d1 - point3d;
            pntPart.Unitize();
            // Splits the third pick's offset into a part along the first axis and the
            // perpendicular rest. Example: centre (0,0,0), second (4,0,0) and third (1,2,0) give
            // axis (1,0,0), radii 4 and 2, and y direction (0,2,0).
            IwVector3d axis1Pnt = pntPart.Dot(point3d2 - point3d) * pntPart;
            IwVector3d point3d3 = point3d2 - axis1Pnt - point3d;
            double firstRadius = point3d1.DistanceBetween(point3d);
            double secondRadius = (point3d2 - axis1Pnt).DistanceBetween(point3d);
            // A third pick on the first axis line gives no second radius, so the old curve is
            // kept.
            if (secondRadius < 1E-12)
            {
                Curve = curve;
                curve = null;
                return;
            }
            point3d3.Unitize();
            // The frame sits at the centre, with x along the first axis and y toward the third
            // pick's side.
            iwAxis2Placement.SetCanonical(point3d, pntPart, point3d3);
            IwBSEllipse iwBSEllipse;
            IwBSEllipse.CreateCanonical(iwAxis2Placement, firstRadius, secondRadius, out iwBSEllipse);
            Curve = iwBSEllipse;
            TrimInterval = iwBSEllipse.NaturalInterval;
        }
        finally
        {
            curve?.Dispose();
        }
        if (Curve is not null)
        {
            IwGuidAttribute guidAttribute = new IwGuidAttribute(UniqueGUID);
            Curve.AddAttribute(guidAttribute);
        }
    }
}
