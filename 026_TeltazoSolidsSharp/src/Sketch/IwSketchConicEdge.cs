using System;
using Teltazo.SolidsSharp.Core;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;

/// <summary>
/// Sketch edge whose geometry is a conic section (ellipse, parabola or hyperbola) fitted through
/// four picked vertices.
/// </summary>
[PersistedContract("psiw.solidsharp.sketch.iwsketchconicedge", 1)]
public class IwSketchConicEdge : IwSketchEdge
{
    /// <summary>Creates an empty edge and allocates its data arrays.</summary>
    public IwSketchConicEdge()
    {
        // The five counts size the base-class data arrays; the fillet edge differs only in the
        // fourth, which is 3 instead of 0.
        AllocateDataArrays(10, 10, 10, 0, 0);
    }

    /// <summary>Constructs the edge for the specified sketch executive.</summary>
    public IwSketchConicEdge(
        IwSketch? executive,
        IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve)
        : this()
    {
        Initialize(IwSketchEdgeType.Conic, classType, executive);
    }

    /// <inheritdoc />
    public override IwSketchEdge? Copy()
    {
        // The parameterless constructor is used so that Initialize runs exactly once with this
        // edge's own classification and sketch before the data is copied over.
        IwSketchConicEdge copy = new IwSketchConicEdge();
        copy.Initialize(IwSketchEdgeType.Conic, Classification, Sketch);
        copy.CopyDataFrom(this);
        return copy;
    }

    /// <inheritdoc />
    public override bool NeedsMorePoints()
    {
        // Four picks define the conic: two chord ends, a shoulder point and a fourth point that
        // selects the conic type.
        if (Vertices.Size >= 4)
            return false;
        return true;
    }

    /// <inheritdoc />
    public override bool CanTakeMorePoints(out bool rbClosedLoop)
    {
        rbClosedLoop = false;
        // Exactly four vertices closes input; the conic never forms a closed loop, so rbClosedLoop
        // stays false.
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
        // With fewer than four points the previous curve is kept, and UpdateCurve returns before
        // tagging it with the GUID.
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
        // The fourth pick is projected onto the line from the chord midpoint through the third
        // pick, so only its position along that line matters.
        IwVector3d midpoint = (point3d + point3d1) / 2.0;
        IwVector3d point3d3 = point3d2 - midpoint;
        point3d3.Unitize();
        IwGeometryUtilities.LineClosestPoint(midpoint, point3d3, vector3d, out double lineParam);
        vector3d = midpoint + point3d3 * lineParam;
        double projectedDistance = vector3d.DistanceBetween(midpoint);
        double num2 = point3d2.DistanceBetween(midpoint);
        // The type is chosen by the ratio of projected-point distance to shoulder distance: above
        // 0.5 a hyperbola, exactly 0.5 a parabola, below 0.5 an ellipse. For example, shoulder
        // distance 4 and projected distance 2 give 0.5, a parabola.
        double distanceRatio = projectedDistance / num2;
        if (distanceRatio > 0.5)
        {
            // Hyperbola.
            IwVector3d point3d4 = point3d2 - vector3d;
            double num4 = vector3d.DistanceBetween(point3d2);
            IwVector3d point3d5 = point3d - point3d1;
            double num5 = point3d.DistanceBetween(point3d1) / 2.0;
            double[] intersectParams = new double[2];
            IwGeometryUtilities.LineSegmentIntersect(vector3d, point3d5, point3d2, point3d, 1E-12, out int numIntersections, intersectParams);
            // The frame sits at the hyperbola's centre, on the axis beyond the top by v * v / (H - 2v),
            // v the shoulder's distance from the top and H the top's from the chord.
            IwAxis2Placement axis2Placement = new IwAxis2Placement(point3d2 + point3d4 * (num4 / (num2 - 2.0 * num4)), point3d4, point3d5);
            // A degenerate axis would make the placement meaningless, so the old curve is restored
            // and no new one is built.
            if (point3d4.Length() < 1E-12)
            {
                Curve = curve;
                return;
            }
            point3d4.Unitize();
            if (point3d5.Length() < 1E-12)
            {
                Curve = curve;
                return;
            }
            point3d5.Unitize();
            axis2Placement.InvertPoint3d(vector3d);
            IwVector3d pnt3d = axis2Placement.InvertPoint3d(point3d);
            IwVector3d vector3d1 = axis2Placement.InvertPoint3d(point3d1);
            IwVector3d pnt3d1 = axis2Placement.InvertPoint3d(point3d2);
            // With the chord end and the top (where the end's tangent passes) expressed in the
            // centre's frame, these lines solve for the two hyperbola radii; a negative value under
            // Math.Sqrt yields NaN. The curve runs from the one chord end to the other.
            double slope = (pnt3d.y - pnt3d1.y) / (pnt3d.x - pnt3d1.x);
            num2 = pnt3d.x * pnt3d.x - pnt3d.y * pnt3d.x / slope;
            num5 = num2 * pnt3d.y * slope / pnt3d.x;
            num2 = Math.Sqrt(num2);
            num5 = Math.Sqrt(num5);
            IwVector3d point3d6 = point3d2 - vector3d;
            point3d6.Unitize();
            IwExtent1d iwExtent1d = new IwExtent1d(-Math.Asinh(pnt3d.y / num5), Math.Asinh(pnt3d.y / num5));
            IwBSHyperbola iwBSHyperbola = new IwBSHyperbola(IwVector3d.Zero, -IwVector3d.UnitX, IwVector3d.UnitY, iwExtent1d, num2, num5, 3);
            iwBSHyperbola.Transform(axis2Placement);
            Curve = iwBSHyperbola;
            TrimInterval = iwBSHyperbola.NaturalInterval;
        }
        else if (distanceRatio == 0.5)
        {
            // Parabola.
            IwVector3d point3d7 = point3d1 - point3d;
            point3d7.Unitize();
            IwVector3d point3d8 = point3d7 * normal;
            point3d8.Unitize();
            IwGeometryUtilities.LinePointDistance(point3d, point3d7, vector3d, out double vertexHeight);
            IwExtent1d iwExtent1d1 = new IwExtent1d(-100.0, 100.0);
            // The focal distance that takes the parabola from its vertex, vertexHeight above the chord, through
            // the chord ends: a quarter of the half chord squared over vertexHeight.
            IwBSParabola iwBSParabola = new IwBSParabola(vector3d, point3d8, point3d7, iwExtent1d1, point3d.DistanceBetweenSquared(point3d1) / (16.0 * vertexHeight), 3);
            double startParam = iwBSParabola.ClosestPoint(point3d);
            double endParam = iwBSParabola.ClosestPoint(point3d1);
            IwExtent1d iwExtent1d2 = new IwExtent1d(startParam);
            iwExtent1d2.AddValue(endParam);
            // The parabola is trimmed to the chord ends only when their parameters differ;
            // trimming to a zero-length extent is skipped.
            if (Math.Abs(iwExtent1d2.Min - iwExtent1d2.Max) > 1E-12)
            {
                iwBSParabola.Trim(ref iwExtent1d2);
            }
            Curve = iwBSParabola;
            TrimInterval = iwBSParabola.NaturalInterval;
        }
        else
        {
            // Ellipse.
            IwVector3d point3d10 = point3d - point3d2;
            IwVector3d point3d11 = point3d1 - point3d2;
            point3d10.Unitize();
            point3d11.Unitize();
            IwVector3d pntDir1;
            IwVector3d pntDir2;
            IwVector3d iwVector3d1 = point3d10 * point3d11;
            iwVector3d1.Unitize();
            // The cross product's sign decides which chord end becomes the first axis, which keeps
            // the frame counter-clockwise about +Z.
            if (iwVector3d1 == normal)
            {
                pntDir1 = point3d;
                pntDir2 = point3d1;
            }
            else
            {
                pntDir1 = point3d1;
                pntDir2 = point3d;
            }
            IwVector3d iwVector3d2 = pntDir1 - point3d2;
            IwVector3d pntDir21 = pntDir2 - point3d2;
            // The scale maps both chord ends to unit distance, so the fit below works in a
            // normalized frame where they sit at (1,0) and (0,1).
            IwVector3d scale = new IwVector3d(iwVector3d2.Length(), pntDir21.Length(), 1.0);
            pntDir21 = normal * iwVector3d2;
            iwVector3d2.Unitize();
            pntDir21.Unitize();
            IwAxis2Placement axis2Placement1 = new IwAxis2Placement(point3d2, iwVector3d2, pntDir21)
            {
                Scale = scale
            };
            // InvertPoint3d leaves the scale out, so it is divided out here.
            IwVector3d xyPoint = axis2Placement1.InvertPoint3d(vector3d);
            xyPoint = new IwVector3d(xyPoint.x / scale.x, xyPoint.y / scale.y, 0.0);
            // This solves for the ellipse, symmetric about the line y = x, that passes through
            // (1,0), (0,1) and the projected pick. Division by zero occurs when the pick lies on
            // either axis.
            double num10 = (-1.0 * xyPoint.x * xyPoint.x + 2.0 * xyPoint.x - xyPoint.y * xyPoint.y + 2.0 * xyPoint.y - 1.0) / (2.0 * xyPoint.x * xyPoint.y);
            double num11 = 0.5 * (-1.0 * Math.Sqrt(2.0) * Math.Sqrt(1.0 / (1.0 + num10)) * num10 - Math.Sqrt(2.0) * Math.Sqrt(1.0 / (1.0 + num10)) + 2.0) / (num10 + 1.0);
            double num12 = 0.5 * (Math.Sqrt(2.0) * Math.Sqrt(1.0 / (1.0 + num10)) * num10 + Math.Sqrt(2.0) * Math.Sqrt(1.0 / (1.0 + num10)) + 2.0) / (num10 + 1.0);
            IwVector3d point2d = new IwVector3d(num11, num12, 0.0);
            IwVector3d point3d12 = new IwVector3d(num12, num11, 0.0);
            IwVector3d center = (point2d + point3d12) / 2.0;
            double radiusAtXAxis = point2d.DistanceBetween(point3d12) / 2.0;
            double radiusAtYAxis = center.DistanceBetween(xyPoint);
            iwVector3d2 = new IwVector3d(1.0, -1.0, 0.0);
            iwVector3d2.Unitize();
            pntDir21 = new IwVector3d(1.0, 1.0, 0.0);
            pntDir21.Unitize();
            IwVector3d iwVector3d3 = IwVector3d.UnitY - center;
            IwVector3d pnt2d = IwVector3d.UnitX - center;
            iwVector3d3 += pntDir21 * (iwVector3d3.Dot(pntDir21) * (radiusAtXAxis / radiusAtYAxis - 1.0));
            pnt2d += pntDir21 * (pnt2d.Dot(pntDir21) * (radiusAtXAxis / radiusAtYAxis - 1.0));
            // The trim angles are measured from the (1,-1) major axis to the unit points, each
            // stretched along (1,1) by the radii's ratio to give the ellipse's own (eccentric)
            // angle, so the arc spans only between the two chord ends.
            double startAngle = normal.CCWAngleBetweenInDegrees(iwVector3d2, iwVector3d3);
            double endAngle = normal.CCWAngleBetweenInDegrees(iwVector3d2, pnt2d);
            IwExtent1d iwExtent1d3 = new IwExtent1d(startAngle, endAngle);
            IwBSEllipse iwBSEllipse = new IwBSEllipse(center, iwVector3d2, pntDir21, iwExtent1d3, radiusAtXAxis, radiusAtYAxis, 3, null);
            iwBSEllipse.Transform(axis2Placement1, scale);
            Curve = iwBSEllipse;
            TrimInterval = iwBSEllipse.NaturalInterval;
        }
        // Every curve that is built is tagged with the edge's GUID so that it can be traced back
        // to this edge.
        if (Curve is not null)
        {
            IwGuidAttribute guidAttribute = new IwGuidAttribute(UniqueGUID);
            Curve.AddAttribute(guidAttribute);
        }
    }
}
