using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Objects kept in consecutive groups: NewGroup starts a group and AddObjectToCurrentGroup
    /// adds to the last one. The objects are stored in one array, so a group is a range
    /// StartIndex(g) up to (not including) EndIndex(g) of the indexer.
    /// </summary>
    public class IwTGroups<T> : IwAObject
    {
        private IwTArray<T> m_aObjects = new IwTArray<T>();

        private IwTArray<int> m_aGroupStarts = new IwTArray<int>();

        public IwTGroups()
        {
        }

        public IwTGroups(IwTGroups<T> source)
        {
            Copy(source);
        }

        /// <summary>
        /// The number of groups.
        /// </summary>
        public int Size
        {
            get { return m_aGroupStarts.Size; }
        }

        /// <summary>
        /// The object at a position of the whole object array (see StartIndex).
        /// </summary>
        public T this[int index]
        {
            get { return m_aObjects[index]; }
        }

        public void NewGroup()
        {
            m_aGroupStarts.Add(m_aObjects.Size);
        }

        public void AddObjectToCurrentGroup(T pObject)
        {
            m_aObjects.Add(pObject);
        }

        /// <summary>
        /// The position of the group's first object.
        /// </summary>
        public int StartIndex(int groupIndex)
        {
            return m_aGroupStarts[groupIndex];
        }

        /// <summary>
        /// The position just past the group's last object.
        /// </summary>
        public int EndIndex(int groupIndex)
        {
            return groupIndex + 1 < m_aGroupStarts.Size ? m_aGroupStarts[groupIndex + 1] : m_aObjects.Size;
        }

        public int GetGroupSize(int groupIndex)
        {
            return EndIndex(groupIndex) - StartIndex(groupIndex);
        }

        /// <summary>
        /// Refills rObjects with the objects of one group.
        /// </summary>
        public void GetObjectsInGroup(int groupIndex, IwTArray<T> rObjects)
        {
            rObjects.ReSet();
            for (int i = StartIndex(groupIndex), end = EndIndex(groupIndex); i < end; i++)
            {
                rObjects.Add(m_aObjects[i]);
            }
        }

        /// <summary>
        /// Removes all groups.
        /// </summary>
        public void ReSet()
        {
            m_aObjects.ReSet();
            m_aGroupStarts.ReSet();
        }

        /// <summary>
        /// Makes these groups a copy of source.
        /// </summary>
        public void Copy(IwTGroups<T> source)
        {
            m_aObjects.CopyFromFast(source.m_aObjects);
            m_aGroupStarts.CopyFromFast(source.m_aGroupStarts);
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed && disposing)
            {
                m_aObjects.Dispose();
                m_aGroupStarts.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
