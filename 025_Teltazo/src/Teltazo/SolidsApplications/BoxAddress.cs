/*
 * Holds the integer x, y and z address of a box, with an equality test on all three components.
 */
namespace Teltazo.SolidsSharp.Applications
{
    public struct BoxAddress
    {
        public int x;
        public int y;
        public int z;

        /// <summary>
        /// Returns true only when x, y and z all match.
        /// </summary>
        public bool Equal(BoxAddress other)
        {
            if (x == other.x)
            {
                if (y == other.y && z == other.z)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
