using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyFace
    {
        /// <summary>
        /// True when an edge of either face crosses the other face (both taken as fans of
        /// triangles from their first corner). With bUseBox only crossings inside box count.
        /// rFirstHit and rLastHit are the first and last crossing points found.
        /// </summary>
        public bool IntersectWithPolyFace(IwPolyFace other, bool bUseBox, IwExtent3d box, out IwVector3d rFirstHit, out IwVector3d rLastHit)
        {
            rFirstHit = IwVector3d.Zero;
            rLastHit = IwVector3d.Zero;
            bool found = false;
            IwTArray<IwVector3d> pointsA = GetPoints(), pointsB = other.GetPoints();
            for (int pass = 0; pass < 2; pass++)
            {
                IwTArray<IwVector3d> edges = pass == 0 ? pointsA : pointsB;
                IwTArray<IwVector3d> tris = pass == 0 ? pointsB : pointsA;
                for (int i = 0; i < edges.Size; i++)
                {
                    IwVector3d start = edges[i], end = edges[(i + 1) % edges.Size];
                    for (int t = 2; t < tris.Size; t++)
                    {
                        IwGeometryUtilities.SegmentTriangleIntersection(start, end, tris[0], tris[t - 1], tris[t], out bool hit, out double param);
                        if (!hit)
                            continue;
                        IwVector3d point = start + (end - start) * param;
                        if (bUseBox && !box.ContainsPoint3d(point, m_dTolerance))
                            continue;
                        if (!found)
                            rFirstHit = point;
                        rLastHit = point;
                        found = true;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// True when every edge is longer than the face tolerance but the face is still flat as a
        /// line: twice its area over its longest edge (its height) is within the tolerance.
        /// </summary>
        public bool IsDegenerateWithGoodEdgeLength()
        {
            IwTArray<IwVector3d> points = GetPoints();
            if (points.Size < 3)
                return false;
            double longest = 0.0;
            IwVector3d areaVector = IwVector3d.Zero;
            for (int i = 0; i < points.Size; i++)
            {
                IwVector3d a = points[i], b = points[(i + 1) % points.Size];
                double length = a.DistanceBetween(b);
                if (length <= m_dTolerance)
                    return false;
                longest = Math.Max(longest, length);
                areaVector += IwVector3d.Cross(a - points[0], b - points[0]);
            }
            return areaVector.Length() / longest <= m_dTolerance;
        }

        /// <summary>
        /// Largest angle in degrees (0 to 90) between the face normal and the plane of any corner.
        /// </summary>
        public double ComputeFlatnessAngle()
        {
            IwVector3d normal = GetNormal(true);
            IwTArray<IwVector3d> points = GetPoints();
            double maxAngle = 0.0;
            for (int i = 0; i < points.Size; i++)
            {
                IwVector3d prev = points[(i + points.Size - 1) % points.Size], next = points[(i + 1) % points.Size];
                IwVector3d cornerNormal = IwVector3d.Cross(next - points[i], prev - points[i]);
                if (cornerNormal.Length() < 1e-12)
                    continue;
                double angle = cornerNormal.AngleBetweenInDegrees(normal);
                maxAngle = Math.Max(maxAngle, Math.Min(angle, 180.0 - angle));
            }
            return maxAngle;
        }
    }
}
