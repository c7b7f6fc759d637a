using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// A triangle (or polygon) of the graphics cache, stored in its spatial tree: indices into
    /// the cache's shared point array, and the squared radius around the first point that holds
    /// the whole face.
    /// </summary>
    public class CacheFacePrimitive : CachePrimitive
    {
        public int[] Indices { get; }

        public double RadiusFromFirstPointSquared { get; }

        /// <summary>
        /// The face with the given point indices; without dRadiusFromFirstPointSquared the radius
        /// is measured from the cache's points.
        /// </summary>
        public CacheFacePrimitive(SolverCacheBase pSolverBase, int[] aIndices, int lMeshId, double? dRadiusFromFirstPointSquared)
            : base(pSolverBase, lMeshId)
        {
            Indices = aIndices;
            if (dRadiusFromFirstPointSquared.HasValue)
            {
                RadiusFromFirstPointSquared = dRadiusFromFirstPointSquared.Value;
                return;
            }
            for (int i = 1; i < aIndices.Length; i++)
            {
                double dDistSq = GetPoint(0).DistanceBetweenSquared(GetPoint(i));
                if (dDistSq > RadiusFromFirstPointSquared)
                {
                    RadiusFromFirstPointSquared = dDistSq;
                }
            }
        }

        public IwVector3d GetPoint(int lIndex)
        {
            return SolverBase.points[Indices[lIndex]].GetVector3d();
        }

        public override void CalculateBoundingBox(ref IwExtent3d rBox)
        {
            rBox.Init();
            for (int i = 0; i < Indices.Length; i++)
            {
                rBox.AddPoint3d(GetPoint(i));
            }
        }
    }
}
