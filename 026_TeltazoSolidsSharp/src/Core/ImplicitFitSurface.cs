/*
 * Stands for a freeform surface fitted through FitPoints and FitNormals rather than a closed-form
 * shape. Every query works on the fitted ExplicitSurface and builds it first when it is null; a
 * distance or normal comes from the surface's closest point to the query point.
 * ComputeShiftAndParameters always returns a zero shift and leaves the parameter range at its
 * sentinels. It fills only the average and maximum distance, which it gathers in parallel chunks.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Surface;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedContract("psiw.solidsharp.core.implicitfitsurface", 1)]
public class ImplicitFitSurface : ImplicitSurfaceDefinition
{
    [field: PersistedField(1)]
    public IwTArray<IwVector3d> FitPoints { get; set; }

    [field: PersistedField(2)]
    public IwTArray<IwVector3d> FitNormals { get; set; }

    /// <summary>
    /// Passed to the progressive fitting call as its subdivision count; defaults to 3.
    /// </summary>
    [field: PersistedField(3)]
    public int SubDivisions { get; set; } = 3;

    [field: PersistedField(4)]
    public IwExtent2d Domain { get; set; }

    public override double UnboundedPointDistance(IwVector3d point)
    {
        if (ExplicitSurface == null)
        {
            CreateExplicitSurface();
        }
        // The uv of the closest point is evaluated again to get the 3D surface point, and the
        // distance is taken to that point.
        ExplicitSurface.ClosestPoint(point, out bool _, out double _, out IwVector2d uv);
        ExplicitSurface.EvaluatePoint(uv, out IwVector3d p);
        double distance = (point - p).Length();
        return distance;
    }

    public override IwVector3d UnboundedNormalAt(IwVector3d point)
    {
        if (ExplicitSurface == null)
        {
            CreateExplicitSurface();
        }
        ExplicitSurface.ClosestPoint(point, out bool _, out double _, out IwVector2d uv);
        ExplicitSurface.EvaluateNormal(uv, true, true, out IwVector3d unitNormal);
        return unitNormal;
    }

    public override void CreateExplicitSurface()
    {
        if (ExplicitSurface != null)
        {
            ExplicitSurface.Dispose();
            ExplicitSurface = null;
        }
        IwVector3d avgNormal = IwVector3d.Zero;
        foreach (IwVector3d normal in FitNormals)
        {
            avgNormal += normal;
        }
        avgNormal /= FitNormals.Size;
        avgNormal.Unitize();
        IwVector3d start = IwVector3d.Zero;
        IwVector3d other = IwVector3d.Zero;
        // The axis used for the cross product depends on the smallest normal component; ties fall
        // through to a diagonal vector.
        if (Math.Abs(avgNormal.z) > Math.Abs(avgNormal.x) && Math.Abs(avgNormal.y) > Math.Abs(avgNormal.x))
        {
            other = new IwVector3d(1.0, 0.0, 0.0);
        }
        else if (Math.Abs(avgNormal.z) > Math.Abs(avgNormal.y) && Math.Abs(avgNormal.x) > Math.Abs(avgNormal.y))
        {
            other = new IwVector3d(0.0, 1.0, 0.0);
        }
        else if (Math.Abs(avgNormal.x) > Math.Abs(avgNormal.z) && Math.Abs(avgNormal.y) > Math.Abs(avgNormal.z))
        {
            other = new IwVector3d(0.0, 0.0, 1.0);
        }
        else
        {
            other = new IwVector3d(1.0, 1.0, 1.0);
            other.Unitize();
        }
        // Crossing the average normal with other, then with the normal again, keeps the part of
        // other perpendicular to the normal. For a normal along Z no test above is strictly true,
        // so other is the diagonal and start lies along (1, 1, 0). For (0.6, 0, 0.8) other is the
        // Y axis, and start equals it.
        start = avgNormal * other * avgNormal;
        IwSurface surface = IwSurfaceFitting.CreateProgressiveFittedSurfaceFromPointsAndNormals(FitPoints, FitNormals, SubDivisions, 0.0, 0.01, 1.0, true, avgNormal, start);
        ExplicitSurface = surface;
    }

    public override IwVector3d ComputeShiftAndParameters(IwTArray<IwVector3d> points, out double averageRadiusDiff, out double maxRadiusDiff, out double minParam, out double maxParam)
    {
        averageRadiusDiff = 0.0;
        maxRadiusDiff = 0.0;
        double myMaxRadiusDiff = 0.0;
        minParam = 1.7976931348623158e+307;
        maxParam = -1.7976931348623158e+307;
        IwVector3d result = IwVector3d.Zero;
        if (ExplicitSurface == null)
        {
            CreateExplicitSurface();
        }
        IwSurface explSurface = ExplicitSurface;
        if (explSurface == null)
        {
            return result;
        }
        int totalPoints = points.Size;
        int processorCount = Environment.ProcessorCount;
        // Splits the indices into roughly one chunk per processor, with at least one index per
        // chunk; 1000 points on 8 processors give chunks of 125.
        OrderablePartitioner<Tuple<int, int>> chunkPartitioner = Partitioner.Create(0, totalPoints, Math.Max(1, totalPoints / processorCount));
        IwTArray<double> totalDistances = new IwTArray<double>();
        IwTArray<int> numDistances = new IwTArray<int>();
        Parallel.ForEach(chunkPartitioner, delegate (Tuple<int, int> range)
        {
            int start = range.Item1;
            int end = range.Item2;
            double localMax = 0.0;
            double localTotal = 0.0;
            int localCount = 0;
            for (int i = start; i < end; i++)
            {
                explSurface.ClosestPoint(points[i], out bool _, out double distance, out IwVector2d _);
                localMax = Math.Max(localMax, Math.Abs(distance));
                localTotal += Math.Abs(distance);
                localCount++;
            }
            // Each chunk merges its partial results once, under a lock on the surface object,
            // which serialises updates to the shared maximum and the two lists.
            lock (explSurface)
            {
                myMaxRadiusDiff = Math.Max(localMax, myMaxRadiusDiff);
                totalDistances.Add(localTotal);
                numDistances.Add(localCount);
            }
        });
        int allSum = 0;
        double distSum = 0.0;
        for (int i = 0; i < totalDistances.Size; i++)
        {
            distSum += totalDistances[i];
            allSum += numDistances[i];
        }
        // Divides by the full point count, so this is the mean absolute closest-point distance
        // over all points.
        averageRadiusDiff = distSum / points.Size;
        maxRadiusDiff = myMaxRadiusDiff;
        return result;
    }
}
