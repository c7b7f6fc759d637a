namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// The base of an object kept in an IwTList: the links to its neighbours on that list
    /// (null at the ends and while the node is on no list).
    /// </summary>
    public class IwTListNode
    {
        public IwTListNode m_pNext;

        public IwTListNode m_pPrev;
    }
}
