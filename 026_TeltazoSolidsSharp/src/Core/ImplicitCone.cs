/*
 * Models a cone around Origin and Axis whose radius runs linearly from StartRadius at Origin to
 * EndRadius at Origin + Axis * Height, and builds a NURBS surface for it on demand. Distance and
 * normal queries use the infinite slanted line through matching points of the two end circles, so
 * the cone's ends do not limit them. ComputeShiftAndParameters returns a mean offset and the
 * parameter range of a point set, which are the same inputs ShiftAndExtend takes to move and
 * resize the cone.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Surface;
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedContract("psiw.solidsharp.core.implicitcone", 1)]
public class ImplicitCone : ImplicitSurfaceDefinition
{
    [field: PersistedField(1)]
    public override IwVector3d Origin { get; set; }

    [field: PersistedField(2)]
    public IwVector3d Tip { get; set; }

    [field: PersistedField(3)]
    public override IwVector3d Axis { get; set; }

    [field: PersistedField(4)]
    public double ConicAngle { get; set; }

    [field: PersistedField(5)]
    public double StartDistance { get; set; }

    [field: PersistedField(6)]
    public double StartRadius { get; set; }

    [field: PersistedField(7)]
    public double EndRadius { get; set; }

    [field: PersistedField(8)]
    public double Height { get; set; }

    [field: PersistedField(9)]
    public double EndDistance { get; set; }

    [field: PersistedField(10)]
    public IwVector3d StartDirection { get; set; }

    [field: PersistedField(11)]
    public double EndAngle { get; set; }

    public override void CreateExplicitSurface()
    {
        if (ExplicitSurface != null)
        {
            ExplicitSurface.Dispose();
            ExplicitSurface = null;
        }
        IwVector3d yAxis = Axis * StartDirection;
        IwBSCone bSCone = new IwBSCone(Origin, StartDirection, yAxis, StartRadius, EndRadius, 0.0, EndAngle, Height, false, false, true);
        bSCone.MakeNurb();
        ExplicitSurface = bSCone;
    }

    public override double UnboundedPointDistance(IwVector3d point)
    {
        IwVector3d coneAxisPt = IwGeometryUtilities.LineClosestPoint(Origin, Axis, point);
        IwVector3d normal = point - coneAxisPt;
        normal.Unitize();
        IwVector3d coneCirclePtStart = Origin + normal * StartRadius;
        // Despite its name this is the direction from the start-circle point to the end-circle
        // point, and it is used as the slanted line's direction.
        IwVector3d coneCirclePtEnd = (Origin + Axis * Height + normal * EndRadius) - coneCirclePtStart;
        IwVector3d coneEdge = IwGeometryUtilities.LineClosestPoint(coneCirclePtStart, coneCirclePtEnd, point);
        IwVector3d surfacePt = point - coneEdge;
        return surfacePt.Length();
    }

    public override IwVector3d UnboundedNormalAt(IwVector3d point)
    {
        IwVector3d o = IwGeometryUtilities.LineClosestPoint(Origin, Axis, point);
        IwVector3d xVector = point - o;
        xVector.Unitize();
        IwVector3d b = Origin + xVector * StartRadius;
        IwVector3d a = (Origin + Axis * Height + xVector * EndRadius) - b;
        // Crossing a with xVector and then crossing the result with a again yields a vector
        // perpendicular to the slant line, lying in the plane of a and xVector.
        IwVector3d normal = a * xVector * a;
        normal.Unitize();
        return normal;
    }

    /// <summary>
    /// Shifts Origin, then rebases it to minParam, and re-evaluates Height and both radii at
    /// minParam and maxParam, where 0 and 1 are the old end circles. With a unit Axis, Height 10
    /// and radii 2 to 4, params -0.1 and 1.2 give Height 13 and radii 1.8 and 4.4.
    /// </summary>
    public void ShiftAndExtend(IwVector3d shiftVector, double minParam, double maxParam)
    {
        IwVector3d totalHeight = Axis * Height;
        Origin = Origin + shiftVector;
        IwVector3d endBegin = Origin + minParam * totalHeight;
        IwVector3d endEnd = Origin + maxParam * totalHeight;
        Origin = endBegin;
        Height = endEnd.DistanceBetween(endBegin);
        double start = StartRadius + minParam * (EndRadius - StartRadius);
        double end = StartRadius + maxParam * (EndRadius - StartRadius);
        StartRadius = start;
        EndRadius = end;
    }

    public override IwVector3d ComputeShiftAndParameters(IwTArray<IwVector3d> points, out double averageRadiusDiff, out double maxRadiusDiff, out double minParam, out double maxParam)
    {
        maxRadiusDiff = 0.0;
        minParam = 1.7976931348623158e+307;
        maxParam = -1.7976931348623158e+307;
        IwVector3d deviations = IwVector3d.Zero;
        double totalDev = 0.0;
        IwVector3d totalHeight = Axis * Height;
        foreach (IwVector3d point in points)
        {
            double param;
            IwGeometryUtilities.LineClosestPoint(Origin, totalHeight, point, out param);
            minParam = Math.Min(minParam, param);
            maxParam = Math.Max(maxParam, param);
            IwVector3d coneAxisPt = Origin + param * totalHeight;
            // Expected radius at this axial position, e.g. 3 at param 0.5 on radii 2 to 4; the
            // residual is measured perpendicular to the axis, not along the slanted normal.
            double currentRadius = StartRadius + param * (EndRadius - StartRadius);
            IwVector3d normal = point - coneAxisPt;
            double realRadDiff = Math.Abs(normal.Length() - currentRadius);
            maxRadiusDiff = Math.Max(maxRadiusDiff, realRadDiff);
            totalDev += realRadDiff;
            normal.Unitize();
            normal *= currentRadius;
            IwVector3d surfacePt = coneAxisPt + normal;
            IwVector3d dev = point - surfacePt;
            deviations += dev;
        }
        averageRadiusDiff = totalDev / points.Size;
        return deviations / points.Size;
    }
}
