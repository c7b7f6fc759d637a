/*
 * Computes geometry for micro-fillets along B-rep edges. TryEdgeSense takes the two upward
 * edgeuses of an edge at a curve parameter and flips a normal when its face's upward shell is not
 * in the brep's infinite region. From those normals and the binormals it reports a sense of -1 or
 * 1 and a radius ratio derived from the angle between the normals. TryProject uses a sense, a set
 * of surface normals and, for three or more distinct normals, that ratio to move a point along a
 * corner direction by a scaled step. TryUnit guards both against degenerate vectors.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.BrepOperations;

internal static class IwMicroFilletGeometry
{
    /// <summary>
    /// Returns false when the edge lacks exactly two upward edgeuses, a vector cannot be unitized,
    /// the normals are nearly opposite, or the two binormal tests disagree. A true result with
    /// sense 0 and an infinite ratio means both uses lie on one face, or the normals are within
    /// 1e-10 of parallel.
    /// </summary>
    internal static bool TryEdgeSense(IwEdge edge, double curveParameter, out int sense, out double radiusRatio)
    {
        sense = 0;
        radiusRatio = double.PositiveInfinity;

        using var edgeuses = new IwTArray<IwEdgeuse>();
        edge.GetEdgeuses(edgeuses);
        var upward = new System.Collections.Generic.List<IwEdgeuse>();
        foreach (var edgeuse in edgeuses)
        {
            if (edgeuse.Face is not null && ReferenceEquals(edgeuse.Faceuse, edgeuse.Face.UpwardFaceuse))
                upward.Add(edgeuse);
        }

        if (upward.Count != 2)
            return false;
        if (ReferenceEquals(upward[0].Face, upward[1].Face))
            return true;

        var normals = new IwVector3d[2];
        var binormals = new IwVector3d[2];
        for (var index = 0; index < 2; index++)
        {
            var edgeuse = upward[index];
            edgeuse.EvaluateBinormal(curveParameter, false, out _, out binormals[index], out _, out normals[index]);
            if (!TryUnit(ref normals[index]) || !TryUnit(ref binormals[index]))
                return false;

            if (!ReferenceEquals(edgeuse.Face.UpwardFaceuse.Shell.Region, edgeuse.Face.Brep.InfiniteRegion))
                normals[index] = -normals[index];
        }

        var cosine = normals[0].Dot(normals[1]);
        if (cosine > 1.0 - 1e-10)
            return true;
        if (cosine < -1.0 + 1e-8)
            return false;

        var leftSide = normals[1].Dot(binormals[0]);
        var rightSide = normals[0].Dot(binormals[1]);
        // A sense is assigned only when each normal lies on the same side of the other use's
        // binormal by more than 1e-8.
        if (leftSide < -1e-8 && rightSide < -1e-8)
            sense = -1;
        else if (leftSide > 1e-8 && rightSide > 1e-8)
            sense = 1;
        else
            return false;

        // Equals cot(θ/2) for the angle θ between the normals: cosine 0 gives 1, and cosine 0.5
        // gives √3 ≈ 1.732.
        radiusRatio = Math.Sqrt((1.0 + cosine) / (1.0 - cosine));
        return true;
    }

    /// <summary>
    /// Deduplicates unit normals within 1e-10 and needs at least two distinct ones. On early
    /// failure the result stays equal to original, and true is returned only when the moved point
    /// is finite.
    /// </summary>
    internal static bool TryProject(IwVector3d original, System.Collections.Generic.IReadOnlyList<IwVector3d> surfaceNormals,
        int sense, double stepBack, out IwVector3d result, double cornerRadiusRatio)
    {
        result = original;
        if ((sense != -1 && sense != 1) || !double.IsFinite(stepBack) || stepBack <= 0)
            return false;

        var normals = new System.Collections.Generic.List<IwVector3d>();
        foreach (var supplied in surfaceNormals)
        {
            var normal = supplied;
            if (!TryUnit(ref normal))
                return false;
            if (normals.Exists(n => n.Dot(normal) > 1.0 - 1e-10))
                continue;
            normals.Add(normal);
        }

        if (normals.Count < 2)
            return false;

        // Two normals use the two-plane correction; three or more normals
        // use the corner-radius construction.
        IwVector3d edgeDirection;
        double cosine;
        double area;
        double distance;
        if (normals.Count == 2)
        {
            cosine = normals[0].Dot(normals[1]);
            if (cosine is <= -1.0 + 1e-8 or >= 1.0 - 1e-10)
                return false;
            var sineSquared = (1.0 - cosine) * (1.0 + cosine);
            var sine = Math.Sqrt(sineSquared);
            // Example: perpendicular normals give cosine 0 and sine 1, a direction n0+n1 of length
            // √2 and area 1, so the step factor is 1/(√2(√2+1)) ≈ 0.293.
            edgeDirection = (normals[0] + normals[1]) * (sense / sine);
            area = Math.Abs(normals[0].Dot(edgeDirection));
        }
        else
        {
            if (!double.IsFinite(cornerRadiusRatio) || cornerRadiusRatio <= 0)
                return false;
            var bestArea = 0.0;
            edgeDirection = IwVector3d.Zero;
            for (var first = 0; first < normals.Count - 2; first++)
            {
                for (var second = first + 1; second < normals.Count - 1; second++)
                {
                    for (var third = second + 1; third < normals.Count; third++)
                    {
                        // Keeps the triple whose absolute determinant is largest and above 1e-8;
                        // on ties the first one found stays.
                        var determinant = normals[first].Dot(normals[second] * normals[third]);
                        if (Math.Abs(determinant) <= Math.Max(bestArea, 1e-8))
                            continue;
                        bestArea = Math.Abs(determinant);
                        // Dividing this dual vector by the determinant gives a direction whose dot
                        // product with each chosen normal is meant to equal sense; the loop below
                        // checks this for all normals.
                        var dual = normals[second] * normals[third] + normals[third] * normals[first] +
                            normals[first] * normals[second];
                        edgeDirection = dual * (sense / determinant);
                    }
                }
            }

            if (bestArea == 0)
                return false;
            // Any normal outside the chosen triple that disagrees with sense by more than 1e-7
            // rejects the corner.
            foreach (var normal in normals)
            {
                if (Math.Abs(normal.Dot(edgeDirection) - sense) > 1e-7)
                    return false;
            }
            edgeDirection *= cornerRadiusRatio;
            cosine = normals[0].Dot(edgeDirection);
            area = Math.Abs(cosine);
        }
        distance = edgeDirection.Length();
        if (!double.IsFinite(distance) || !double.IsFinite(area) || area <= 0 || distance <= area)
            return false;
        var normalisedCosine = normals.Count == 2 ? 1.0 / (distance * (distance + area)) : 1.0 - area / distance;

        result = original + edgeDirection * (stepBack * normalisedCosine);
        return double.IsFinite(result.x) && double.IsFinite(result.y) && double.IsFinite(result.z);
    }

    /// <summary>
    /// Rejects non-finite vectors and those no longer than 1e-12, then unitizes in place.
    /// </summary>
    private static bool TryUnit(ref IwVector3d value)
    {
        var lengthSquared = value.LengthSquared();
        if (!double.IsFinite(lengthSquared) || lengthSquared <= 1e-24)
            return false;
        value.Unitize();
        return true;
    }
}
