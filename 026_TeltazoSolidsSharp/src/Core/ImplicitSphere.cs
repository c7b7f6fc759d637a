/*
 * Represents a sphere of Radius around Origin, with Axis and XAxis fixing the frame of the NURBS
 * sphere built by CreateExplicitSurface. Distance and normal are both radial. The distance is the
 * gap between a point's distance from the centre and Radius, and the normal points from the centre
 * outward through the query point. ComputeShiftAndParameters averages each point's radial offset
 * and leaves the parameter range at its sentinels.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Surface;
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedContract("psiw.solidsharp.core.implicitsphere", 1)]
public class ImplicitSphere : ImplicitSurfaceDefinition
{
    [field: PersistedField(1)]
    public double Radius { get; set; }

    [field: PersistedField(2)]
    public override IwVector3d Origin { get; set; }

    [field: PersistedField(3)]
    public override IwVector3d Axis { get; set; }

    [field: PersistedField(4)]
    public IwVector3d XAxis { get; set; }

    /// <summary>
    /// Axis * XAxis, normalised and recomputed on each read, completes the frame used for the
    /// canonical sphere.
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

    [field: PersistedField(5)]
    public IwExtent2d Domain { get; set; }

    public override double UnboundedPointDistance(IwVector3d point)
    {
        double radius = Math.Abs((point - Origin).Length() - Radius);
        return radius;
    }

    public override IwVector3d UnboundedNormalAt(IwVector3d point)
    {
        IwVector3d surfacePt = point - Origin;
        surfacePt.Unitize();
        return surfacePt;
    }

    public override void CreateExplicitSurface()
    {
        if (ExplicitSurface != null)
        {
            ExplicitSurface.Dispose();
            ExplicitSurface = null;
        }
        IwBSSphere.CreateCanonical(new IwAxis2Placement(Origin, XAxis, YAxis), Radius, out var sphere);
        ExplicitSurface = sphere;
    }

    public override IwVector3d ComputeShiftAndParameters(IwTArray<IwVector3d> points, out double averageRadiusDiff, out double maxRadiusDiff, out double minParam, out double maxParam)
    {
        maxRadiusDiff = 0.0;
        minParam = 1.7976931348623158e+307;
        maxParam = -1.7976931348623158e+307;
        IwVector3d deviations = IwVector3d.Zero;
        double totalDev = 0.0;
        IwVector3d center = Origin;
        foreach (IwVector3d point in points)
        {
            IwVector3d currentSphereRadVec = point - center;
            // For Radius 5 and a point 6 from the centre, realRadDiff is 1, and dev below is a
            // length-1 vector pointing outward.
            double realRadDiff = Math.Abs(currentSphereRadVec.Length() - Radius);
            maxRadiusDiff = Math.Max(maxRadiusDiff, realRadDiff);
            totalDev += realRadDiff;
            currentSphereRadVec.Unitize();
            currentSphereRadVec *= Radius;
            IwVector3d surfacePt = center + currentSphereRadVec;
            IwVector3d dev = point - surfacePt;
            deviations += dev;
        }
        IwVector3d result = deviations / points.Size;
        averageRadiusDiff = totalDev / points.Size;
        return result;
    }
}
