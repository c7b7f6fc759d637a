namespace Teltazo.SolidsSharp.Core;

/// <summary>
/// One sample per triangle: the centroid, the unit normal and the area as weight.
/// </summary>
public struct TriangleSampleCentroidNormal
{
    public IwVector3d P;   // centroid point
    public IwVector3d N;   // unit normal
    public double W;       // area weight

    /// <summary>
    /// Creates a triangle sample at the centroid.
    /// </summary>
    /// <param name="v0">First vertex.</param>
    /// <param name="v1">Second vertex.</param>
    /// <param name="v2">Third vertex.</param>
    /// <returns>Centroid point, unit normal, and area weight.</returns>
    public static TriangleSampleCentroidNormal SampleFromTri(
        IwVector3d v0, IwVector3d v1, IwVector3d v2)
    {
        var e1 = v1 - v0;
        var e2 = v2 - v0;

        // This relies on IwVector3d's * operator being the cross product. Its length is twice the
        // triangle area.
        var nCross = e1 * e2;
        var len = nCross.Length();
        // Degenerate triangles get a +Z normal. Their weight, half of a near-zero length, is near
        // zero.
        var n = len > 1e-12 ? (nCross / len) : IwVector3d.UnitZ;
        var p0 = (v0 + v1 + v2) / 3.0;
        var w = 0.5 * len;
        return new TriangleSampleCentroidNormal { P = p0, N = n, W = w };
    }
}
