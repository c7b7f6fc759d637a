/*
 * Keeps children registered in a unique-ID mapper alongside the child list, so a child can be
 * found by UniqueId and one child can be marked active. Adding a child registers it in the mapper
 * before the base class links it. RemoveChild clears the active mark, unlinks the child, then
 * releases its ID.
 */
using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Tree-structured node with many children.
    /// </summary>
    [Serializable]
    public class IwNodeContainer : IwNode
    {
        /// <summary>
        /// Holds the active child's UniqueId, with 0 meaning none; the getter resolves it through
        /// ContainerIDMapper.
        /// </summary>
        private int m_activeChildIndex; // this is a the 1 based index based on the the IDs

        /// <summary>
        /// Disposes the container once.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Setting IsDisposed after the base call also marks the container when disposing is
            // false, where the base leaves the flag unset.
            if (!IsDisposed)
            {
                base.Dispose(disposing);
                IsDisposed = true;
            }

        }


        /// <summary>
        /// Excluded from serialization; ContainerIDMapper recreates it whenever it is null.
        /// </summary>
        [NonSerialized]
            protected IwUniqueIdMapper<IwNode> m_containerIDMapper;
        //Mapper that maps IDs to container.

        public IwNode ActiveChild
        {
            get
            {
                if (m_activeChildIndex == 0)
                {
                    return null;
                }

                return ContainerIDMapper[m_activeChildIndex];
            }
            set
            {
                if (value == null)
                {
                    m_activeChildIndex = 0;
                    return;
                }

                m_activeChildIndex =value.UniqueId;
            }
        }
        public IwUniqueIdMapper<IwNode> ContainerIDMapper
        {
            get
            {
                //Guard in cases extended code is not hooked in. (IE during copy)
                if (m_containerIDMapper == null)
                {
                    m_containerIDMapper = new IwUniqueIdMapper<IwNode>();
                }

                return m_containerIDMapper;
            }
        }

        public IwNodeContainer(IwNodeContainer parent) : base(parent)
        {

        }

        public IwNodeContainer()
            :
            base(null) { }

        public void IDMapperUpdateWithExistingIDS()
        {
            ContainerIDMapper.GenerateUsingExistingIDS(Children);
        }

        /// <summary>
        /// Unlike AddChild, AssignID still runs after a child has been placed in its free slot.
        /// </summary>
        public override void InsertChild(IwNode child, int index)
        {
            
            //If it is already there map it, else it should get it in assignID()
            if ((child.UniqueId > 0) && (ContainerIDMapper.ObjectArray.Size > child.UniqueId) && (ContainerIDMapper.ObjectArray[child.UniqueId] == null))
            {
                ContainerIDMapper.ObjectArray[child.UniqueId] = child;
            }

            ContainerIDMapper.AssignID(child);

            base.InsertChild(child, index);
        }

        /// <summary>
        /// A child keeps its ID when the ID is positive, below the mapper array size, and its slot
        /// is empty: UniqueId 3 with an array of size 5 and slot 3 null lands in slot 3. An ID of
        /// 0, an ID of 5 or more, or a taken slot gets a new ID from AssignID.
        /// </summary>
        public override void AddChild(IwNode child)
        {
            //If the object already exist but not mapped, map it, else assign them an ID
            if ((child.UniqueId > 0) && (ContainerIDMapper.ObjectArray.Size > child.UniqueId) && (ContainerIDMapper.ObjectArray[child.UniqueId] == null))
            {
                ContainerIDMapper.ObjectArray[child.UniqueId] = child;
            }
            else
            {
                ContainerIDMapper.AssignID(child);
            }

            base.AddChild(child);
        }

        public override void RemoveChild(IwNode child)
        {
            // Cleared first so ActiveChild never resolves the ID released below.
            if (ActiveChild == child)
            {
                ActiveChild = null;
            }

            base.RemoveChild(child);
            ContainerIDMapper.ReleaseId(child.UniqueId);
        }

        public IwNode GetChildById(int uniqueId)
        {
            // Scans a copy of the children, not the mapper, and returns the first match or null.
            IwTArray<IwNode> children = new IwTArray<IwNode>();
            GetArrayOfChildren(children);
            foreach (IwNode child in children)
            {
                if (child.UniqueId == uniqueId)
                {
                    return child;
                }
            }

            return null;
        }

        public virtual void DeleteAllChildren()
        {
            // A copy is iterated because each child's Dispose removes it from this container
            // through RemoveFromGraph.
            var children = GetChildren();
            for (int i = 0; i < children.Size; i++)
            {
                IwNode child = children[i];
                if (child != null)
                {
                    child.Dispose();
                }

            }

        }
    }
}
