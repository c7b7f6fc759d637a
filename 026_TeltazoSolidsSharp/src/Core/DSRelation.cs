/*
 * Keeps, for one disjoint set, the member vertex indexes, their weighted average point and their
 * total weight. IwDisjointSets starts each vertex with its own single-member relation, and Union
 * swaps in the GetAverage result under the surviving root.
 */
namespace Teltazo.SolidsSharp.Core
{
    //used by IwDisjointSets
    sealed partial class DSRelation
    {
        public int[] VertIndexes;
        public IwVector3d AveragePoint;
        public double Weight;
        #region Constructors
        public DSRelation()
        {
            VertIndexes = null;
            AveragePoint = IwVector3d.Zero;
            Weight = 1.0;
        }
        public DSRelation(int setValue, IwVector3d avgPoint, double weight)
        {
            VertIndexes = new int[1];
            VertIndexes[0] = setValue;
            AveragePoint = avgPoint;
            Weight = weight;
        }
        #endregion Constructors
        /// <summary>
        /// The relation of the union of two sets: both index lists, the weight-averaged point and
        /// the summed weight.
        /// </summary>
        public DSRelation GetAverage(DSRelation other)
        {
            DSRelation merged = new DSRelation();
            merged.VertIndexes = new int[VertIndexes.Length + other.VertIndexes.Length];
            VertIndexes.CopyTo(merged.VertIndexes, 0);
            other.VertIndexes.CopyTo(merged.VertIndexes, VertIndexes.Length);
            merged.Weight = Weight + other.Weight;
            // Each point counts in proportion to its weight, e.g. weights 1 and 3 at x=0 and x=4
            // give (1*0+3*4)/4 = 3.
            merged.AveragePoint = (Weight * AveragePoint + other.Weight * other.AveragePoint) / merged.Weight;
            return merged;
        }
    }
}
