namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// A relation as read from a file before the related object exists: the index of the other
    /// object in the file's object list and the kind of relation. Once all objects are read the
    /// index is resolved to the object.
    /// </summary>
    public struct IwRelationIndexStruct
    {
        public int m_lObjectIndex;

        public IwObjectRelationType m_eRelationType;

        public IwRelationIndexStruct(int lObjectIndex, IwObjectRelationType eRelationType)
        {
            m_lObjectIndex = lObjectIndex;
            m_eRelationType = eRelationType;
        }
    }
}
