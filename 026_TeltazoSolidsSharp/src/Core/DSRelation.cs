namespace Teltazo.SolidsSharp.Core
{
    //used by IwDisjointSets
    sealed partial class DSRelation
    {
        /// <summary>
        /// At a root this holds every vertex index of its set; a fresh relation holds only its own
        /// index.
        /// </summary>
        public int[] VertIndexes;
        public IwVector3d AveragePoint;
        public double Weight;
        #region Constructors
        public DSRelation()
        {
            VertIndexes = null;
            // The parameterless form has no vertex indexes, so reading VertIndexes.Length on it
            // throws.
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
    }
}
