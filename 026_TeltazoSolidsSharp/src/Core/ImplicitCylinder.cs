/*
 * Represents a cylindrical patch of radius Radius around the axis from Origin along Axis, spanning
 * Length and an angle from 0 to AngleSpan measured from XAxis, and can build an equivalent NURBS
 * surface. Distance and normal queries ignore the length and angle limits and work on the infinite
 * cylinder. ComputeShiftAndParameters returns the mean radial offset and the axial parameter range
 * of a point set, which ShiftAndExtend then applies to move Origin and set Length.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Surface;
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedContract("psiw.solidsharp.core.implicitcylinder", 1)]
public class ImplicitCylinder : ImplicitSurfaceDefinition
{
    [field: PersistedField(1)]
    public override IwVector3d Origin { get; set; }

    [field: PersistedField(2)]
    public override IwVector3d Axis { get; set; }

    [field: PersistedField(3)]
    public double Radius { get; set; }

    [field: PersistedField(4)]
    public IwVector3d XAxis { get; set; }

    [field: PersistedField(5)]
    public double AngleSpan { get; set; }

    [field: PersistedField(6)]
    public double Length { get; set; }

    /// <summary>
    /// Recomputed from Axis and XAxis on every read and normalised, so it stays consistent after
    /// either one changes.
    /// </summary>
    public IwVector3d YAxis
    {
        get
        {
            IwVector3d vector = Axis * XAxis;
            vector.Unitize();
            return vector;
        }
    }

    public override void CreateExplicitSurface()
    {
        if (ExplicitSurface != null)
        {
            ExplicitSurface.Dispose();
            ExplicitSurface = null;
        }
        IwBSCylinder bSCylinder = new IwBSCylinder(Origin, XAxis, YAxis, Radius, 0.0, AngleSpan, Length, false, false, true);
        bSCylinder.MakeNurb();
        ExplicitSurface = bSCylinder;
    }

    public override double UnboundedPointDistance(IwVector3d point)
    {
        // Absolute difference between the point's distance from the axis line and Radius; a point
        // 7 from the axis of a radius-5 cylinder gives 2.
        double radius = Math.Abs((point - IwGeometryUtilities.LineClosestPoint(Origin, Axis, point)).Length() - Radius);
        return radius;
    }

    public override IwVector3d UnboundedNormalAt(IwVector3d point)
    {
        IwVector3d surfacePt = point - IwGeometryUtilities.LineClosestPoint(Origin, Axis, point);
        surfacePt.Unitize();
        return surfacePt;
    }

    public void ShiftAndExtend(IwVector3d shiftVector, double minParam, double maxParam)
    {
        IwVector3d totalHeight = Axis * Length;
        Origin = Origin + shiftVector;
        IwVector3d endBegin = Origin + minParam * totalHeight;
        IwVector3d endEnd = Origin + maxParam * totalHeight;
        // Origin is rebased to minParam and Length spans to maxParam, where 0 and 1 are the old
        // ends; Radius is left unchanged.
        Origin = endBegin;
        Length = endEnd.DistanceBetween(endBegin);
    }

    public override IwVector3d ComputeShiftAndParameters(IwTArray<IwVector3d> points, out double averageRadiusDiff, out double maxRadiusDiff, out double minParam, out double maxParam)
    {
        maxRadiusDiff = 0.0;
        minParam = 1.7976931348623158e+307;
        maxParam = -1.7976931348623158e+307;
        IwVector3d deviations = IwVector3d.Zero;
        double totalDev = 0.0;
        IwVector3d totalHeight = Axis * Length;
        foreach (IwVector3d point in points)
        {
            double param;
            // param counts in multiples of Axis * Length, so 0 is at Origin and 1 is at the far
            // end.
            IwGeometryUtilities.LineClosestPoint(Origin, totalHeight, point, out param);
            minParam = Math.Min(minParam, param);
            maxParam = Math.Max(maxParam, param);
            IwVector3d coneAxisPt = Origin + param * totalHeight;
            IwVector3d normal = point - coneAxisPt;
            double realRadDiff = Math.Abs(normal.Length() - Radius);
            maxRadiusDiff = Math.Max(maxRadiusDiff, realRadDiff);
            totalDev += realRadDiff;
            normal.Unitize();
            normal *= Radius;
            IwVector3d surfacePt = coneAxisPt + normal;
            IwVector3d dev = point - surfacePt;
            deviations += dev;
        }
        IwVector3d result = deviations / points.Size;
        averageRadiusDiff = totalDev / points.Size;
        return result;
    }
}
