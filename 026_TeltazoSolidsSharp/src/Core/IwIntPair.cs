namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// An ordered pair of integers, e.g. the two vertex indices of an edge used as a dictionary
    /// key; (a, b) and (b, a) are different pairs.
    /// </summary>
    public struct IwIntPair
    {
        public int x;

        public int y;

        public IwIntPair(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
