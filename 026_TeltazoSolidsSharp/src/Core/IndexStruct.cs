namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// One link of a voxel's node list (TessGrid): the node index and the position of the
    /// previous link of the same voxel (-1 at the end).
    /// </summary>
    public struct IndexStruct
    {
        public int lNodeIndex;

        public int previousLink;
    }
}
