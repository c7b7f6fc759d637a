/*
 * Describes a plane through Origin with normal Axis, an in-plane frame of XAxis and the derived
 * YAxis, and a 2D Domain in that frame. Placement rebuilds the frame from the current Origin on
 * each read, so code that moves Origin must fetch it again. ComputeDomainWithPoints fits Origin
 * and Domain to a point set, and CreateExplicitSurface turns them into a NURBS plane.
 * ComputeShiftAndParameters reports the mean and maximum offset of points from the plane.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Surface;
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedContract("psiw.solidsharp.core.implicitplane", 1)]
public class ImplicitPlane : ImplicitSurfaceDefinition
{
    [field: PersistedField(1)]
    public override IwVector3d Origin { get; set; }

    [field: PersistedField(2)]
    public override IwVector3d Axis { get; set; }

	[field: PersistedField(3)]
	public IwVector3d XAxis { get; set; }

    public IwVector3d YAxis
    {
        get
        {
            IwVector3d vector = Axis * XAxis;
            vector.Unitize();
            return vector;
        }
    }

    [field: PersistedField(4)]
    public IwExtent2d Domain { get; set; }

    public IwAxis2Placement Placement
    {
        get
        {
            return new IwAxis2Placement(Origin, XAxis, YAxis);
        }
    }

    public override void CreateExplicitSurface()
    {
        if (ExplicitSurface != null)
        {
            ExplicitSurface.Dispose();
            ExplicitSurface = null;
        }
        IwBSPlane plane = new IwBSPlane(Origin, XAxis, YAxis, new IwVector2d(1.0, 1.0), Domain);
        plane.MakeNurb();
        ExplicitSurface = plane;
    }

    public override IwVector3d ComputeShiftAndParameters(IwTArray<IwVector3d> points, out double averageRadiusDiff, out double maxRadiusDiff, out double minParam, out double maxParam)
    {
        maxRadiusDiff = 0.0;
        minParam = 1.7976931348623158e+307;
        maxParam = -1.7976931348623158e+307;
        IwVector3d deviations = IwVector3d.Zero;
        double totalDev = 0.0;
        IwAxis2Placement placement = Placement;
        foreach (IwVector3d point in points)
        {
            // Inverting to 2D and evaluating back gives the plane point matching this point's 2D
            // coordinates, so currentDev is the point's offset from the plane.
            IwVector2d param = placement.InvertPoint2d(point);
            IwVector3d planePt = placement.EvaluatePoint2d(param);
            IwVector3d currentDev = point - planePt;
            deviations += currentDev;
            double realDev = currentDev.Length();
            maxRadiusDiff = Math.Max(maxRadiusDiff, realDev);
            totalDev += realDev;
        }
        IwVector3d result = deviations / points.Size;
        averageRadiusDiff = totalDev / points.Size;
        return result;
    }

    public override double UnboundedPointDistance(IwVector3d point)
    {
        double distance = IwGeometryUtilities.PlanePointDistance(Origin, Axis, point);
        return distance;
    }

    public override IwVector3d UnboundedNormalAt(IwVector3d point)
    {
        // The normal is the same everywhere, so the query point is not used.
        return Axis;
    }

    public void ComputeDomainWithPoints(IwTArray<IwVector3d> points)
    {
        IwAxis2Placement placement = Placement;
        IwExtent2d extent = new IwExtent2d();
        extent.Init();
        foreach (IwVector3d point in points)
        {
            IwVector2d pt2d = placement.InvertPoint2d(point);
            extent.AddPoint2d(pt2d);
        }
        // First pass: Origin moves to the 3D point at the centre of the points' 2D bounding
        // extent.
        IwVector3d centerPt = placement.EvaluatePoint2d(extent.Evaluate(0.5, 0.5));
        Origin = centerPt;
        placement = Placement;
        double totalDist = 0.0;
        foreach (IwVector3d point2 in points)
        {
            // The second pass averages each point's parameter along the normal, e.g. points at
            // heights 1 and 3 move Origin to height 2.
            IwGeometryUtilities.LineClosestPoint(centerPt, placement.ZAxis, point2, out var parameter);
            totalDist += parameter;
        }
        double averageDist = totalDist / points.Size;
        Origin = centerPt + placement.ZAxis * averageDist;
        // The extent is rebuilt in the final frame, because the first move shifted every point's
        // 2D coordinates.
        extent.Init();
        placement = Placement;
        foreach (IwVector3d point3 in points)
        {
            IwVector2d pt2d2 = placement.InvertPoint2d(point3);
            extent.AddPoint2d(pt2d2);
        }
        Domain = extent;
    }
}
