namespace Teltazo.SolidsSharp.Sorting
{
    //Constants for use in this package. We do not export it from main Namespace.
    internal struct RecConst
    {
        /// <summary>
        /// Being const, the value is substituted at each use, so editing it changes every hash
        /// derived from it.
        /// </summary>
        public const int HASHFACTOR = 387281;
    }
}
