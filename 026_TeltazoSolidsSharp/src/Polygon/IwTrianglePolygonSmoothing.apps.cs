namespace Teltazo.SolidsSharp.Polygon
{
    using Core;
    using Mesh;

    public partial class IwTrianglePolygonSmoothing
    {
        /// <summary>
        /// Smooths only the sharp vertices, those with an adjacent face leaning more than
        /// sharpAngle degrees from the vertex's average normal (lamina vertices excluded), as
        /// <see cref="SmoothSharpEdgesWithVertexAveraging"/> finds them but without growing a
        /// neighbourhood around them; returns them.
        /// </summary>
        public IwTArray<IwPolyVertex> SmoothSharpVerticesOnly(double sharpAngle, bool isShellToInside, bool isShellToOutside,
            int smoothingPasses, IwMesh baseMesh, double offsetDistance)
        {
            this.TriangleBrep.UpdateNormalInformation();
            var polyEdges = IwPolyEdge.CreateArray();
            var sharpVertices = new IwTArray<IwPolyVertex>();
            foreach (var v in this.TriangleBrep.GetPolyVertices())
            {
                if (v.IsLaminaVertex())
                    continue;
                var vn = v.ComputeAverageNormal();
                if (vn.LengthSquared() < 1e-24)
                    continue;
                v.GetStartingPolyEdges(polyEdges);
                foreach (var e in polyEdges)
                {
                    if (e.PolyFace == null)
                        continue;
                    var fn = e.PolyFace.GetNormal();
                    if (fn.LengthSquared() >= 1e-24 && fn.AngleBetweenInDegrees(vn) > sharpAngle)
                    {
                        sharpVertices.Add(v);
                        break;
                    }
                }
            }
            this.TriangleBrep.SimpleTriangleSmooth(
                null, sharpVertices, smoothingPasses, 1, 0.5,
                isShellToInside, isShellToOutside, this.MeanEdgeLength,
                baseMesh, offsetDistance);
            return sharpVertices;
        }
    }
}
