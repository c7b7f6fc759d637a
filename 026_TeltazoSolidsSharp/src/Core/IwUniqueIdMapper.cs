using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Maps objects by their UniqueId. Ids run from 1 (0 marks an object without an id), and
    /// ObjectArray[id] holds the object with that id or null where the id is free. Released ids
    /// are handed out again by AssignID.
    /// </summary>
    public class IwUniqueIdMapper<T> : IwAObject where T : class, IIdentifiable
    {
        private IwTArray<T> m_aObjects = new IwTArray<T>(1, 1);

        private IwTArray<int> m_aFreeIds = new IwTArray<int>();

        private Dictionary<int, int> m_graphicIds;

        public IwUniqueIdMapper()
        {
        }

        /// <summary>
        /// Maps the objects by the ids they already carry (see GenerateUsingExistingIDS).
        /// </summary>
        public IwUniqueIdMapper(IwTArray<T> objects) : this(objects, 0)
        {
        }

        /// <summary>
        /// Maps the objects by the ids they already carry, with room for ids below
        /// capacity; the unused ids below it are free.
        /// </summary>
        public IwUniqueIdMapper(IwTArray<T> objects, int capacity)
        {
            m_aObjects.SetSize(Math.Max(capacity, 1));
            GenerateUsingExistingIDS(objects, false);
        }

        /// <summary>
        /// The objects by id; index 0 and free ids hold null.
        /// </summary>
        public IwTArray<T> ObjectArray
        {
            get { return m_aObjects; }
        }

        /// <summary>
        /// The object with the id, or null.
        /// </summary>
        public T this[int id]
        {
            get { return id > 0 && id < m_aObjects.Size ? m_aObjects[id] : null; }
        }

        /// <summary>
        /// The largest id the map covers.
        /// </summary>
        public int GetMaxUniqueID()
        {
            return m_aObjects.Size - 1;
        }

        /// <summary>
        /// Empties the map.
        /// </summary>
        public void ClearMap()
        {
            m_aObjects.SetSizeExact(1);
            m_aObjects[0] = null;
            m_aFreeIds.ReSet();
            m_graphicIds = null;
        }

        /// <summary>
        /// Numbers the objects afresh 1, 2, ... in array order.
        /// </summary>
        public void Generate(IwTArray<T> objects)
        {
            ClearMap();
            foreach (T obj in objects)
            {
                obj.UniqueId = m_aObjects.Size;
                m_aObjects.Add(obj);
            }
        }

        /// <summary>
        /// Numbers the objects afresh like Generate and keeps each object's former id as its
        /// graphic id (GetGraphicID), e.g. the id of the original that a copy was made from.
        /// </summary>
        public void GenerateWithGraphicID(IwTArray<T> objects)
        {
            Dictionary<int, int> graphicIds = new Dictionary<int, int>(objects.Size);
            for (int i = 0; i < objects.Size; i++)
            {
                graphicIds[i + 1] = objects[i].UniqueId;
            }
            Generate(objects);
            m_graphicIds = graphicIds;
        }

        /// <summary>
        /// The graphic id saved for an id by GenerateWithGraphicID, else the id itself.
        /// </summary>
        public int GetGraphicID(int uniqueId)
        {
            return m_graphicIds != null && m_graphicIds.TryGetValue(uniqueId, out int graphicId) ? graphicId : uniqueId;
        }

        /// <summary>
        /// Maps the objects by the ids they carry. Objects with id 0 are left without one; an
        /// object whose id is taken by an earlier one gets a new id.
        /// </summary>
        public void GenerateUsingExistingIDS(IwTArray<T> objects)
        {
            GenerateUsingExistingIDS(objects, true);
        }

        private void GenerateUsingExistingIDS(IwTArray<T> objects, bool clear)
        {
            if (clear)
            {
                ClearMap();
            }
            IwTArray<T> clashes = new IwTArray<T>();
            foreach (T obj in objects)
            {
                int id = obj.UniqueId;
                if (id <= 0)
                {
                    continue;
                }
                if (id >= m_aObjects.Size)
                {
                    m_aObjects.SetSize(id + 1);
                }
                if (m_aObjects[id] == null)
                {
                    m_aObjects[id] = obj;
                }
                else if (m_aObjects[id] != obj)
                {
                    clashes.Add(obj);
                }
            }
            m_aFreeIds.ReSet();
            for (int id = m_aObjects.Size - 1; id > 0; id--)
            {
                if (m_aObjects[id] == null)
                {
                    m_aFreeIds.Push(id);
                }
            }
            foreach (T obj in clashes)
            {
                AssignID(obj);
            }
        }

        /// <summary>
        /// Gives the object a free id (a released one first, lowest first after a
        /// GenerateUsingExistingIDS), stores it and returns the id.
        /// </summary>
        public int AssignID(T obj)
        {
            int id;
            while (m_aFreeIds.Pop(out id))
            {
                if (id < m_aObjects.Size && m_aObjects[id] == null)
                {
                    m_aObjects[id] = obj;
                    obj.UniqueId = id;
                    return id;
                }
            }
            id = m_aObjects.Size;
            m_aObjects.Add(obj);
            obj.UniqueId = id;
            return id;
        }

        /// <summary>
        /// Stores the object under the id it carries; an object without an id, or whose id is
        /// held by another object, gets a new id.
        /// </summary>
        public void AssignUsingExistingID(T obj)
        {
            int id = obj.UniqueId;
            if (id <= 0)
            {
                AssignID(obj);
                return;
            }
            if (id >= m_aObjects.Size)
            {
                int oldSize = m_aObjects.Size;
                m_aObjects.SetSize(id + 1);
                for (int free = id - 1; free >= oldSize; free--)
                {
                    m_aFreeIds.Push(free);
                }
            }
            if (m_aObjects[id] == null || m_aObjects[id] == obj)
            {
                m_aObjects[id] = obj;
            }
            else
            {
                AssignID(obj);
            }
        }

        /// <summary>
        /// Frees an id; the object keeps its UniqueId value.
        /// </summary>
        public void ReleaseId(int id)
        {
            if (id > 0 && id < m_aObjects.Size && m_aObjects[id] != null)
            {
                m_aObjects[id] = null;
                m_aFreeIds.Push(id);
            }
        }

        /// <summary>
        /// The mapped objects in id order.
        /// </summary>
        public IwTArray<T> GetObjectList()
        {
            IwTArray<T> objects = new IwTArray<T>(m_aObjects.Size);
            foreach (T obj in m_aObjects)
            {
                if (obj != null)
                {
                    objects.Add(obj);
                }
            }
            return objects;
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed && disposing)
            {
                m_aObjects.Dispose();
                m_aFreeIds.Dispose();
                m_graphicIds = null;
            }
            base.Dispose(disposing);
        }
    }
}
