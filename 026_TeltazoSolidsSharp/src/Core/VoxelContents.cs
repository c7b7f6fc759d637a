namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// One entry of a grid cell's linked list (IwPolygonGrid2D): the object index and the index
    /// of the next entry of the same cell (-1 at the end).
    /// </summary>
    public struct VoxelContents
    {
        public int m_objectIndex;

        public int m_nextContent;
    }
}
