/*
 * Keeps per-face graphics caches for a brep and finds them by face ID, through a map from face ID
 * to an index into m_faceCaches. GetCacheFromFaceID reads that map. ResetMapping rebuilds both the
 * list and the map from a new cache list and disposes caches that drop out, and Clear disposes and
 * empties everything. For .NET serialization only the face caches go out, packed by IwDatabaseIO
 * into one byte array; the serialization constructor reads them back and rebuilds the face map
 * from read order. ReadFromDB points the database back pointer at this container while the base
 * class reads, then restores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.Serialization;
using System.IO;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Brep
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.brep.iwbrepgraphicscachecontainer", 1)]
    public class IwBrepGraphicsCacheContainer : IwAObject, ISerializable
    {
        [PersistedField(1)]
        public IwTArray<IwVector3f> m_vertexPoints = new IwTArray<IwVector3f>();
        [PersistedField(2)]
        public IwTArray<int> m_vertexIDs = new IwTArray<int>();

        [PersistedField(3)]
        public IwTArray<int> m_edgeIDS = new IwTArray<int>();
        [PersistedField(4)]
        public IwTArray<IwEdgeType> m_edgeTypes = new IwTArray<IwEdgeType>();
        [PersistedField(5)]
        public IwTArray<int> m_edgePointCounts = new IwTArray<int>();
        [PersistedField(6)]
        public IwTArray<IwVector3f> m_edgePoints = new IwTArray<IwVector3f>();
        [PersistedField(7)]
        public IwTArray<IwFaceGraphicsCacheAttribute> m_faceCaches = new IwTArray<IwFaceGraphicsCacheAttribute>();

        /// <summary>
        /// Maps a face ID to a position in m_faceCaches; GetObjectData expects exactly one entry
        /// per cache.
        /// </summary>
        [PersistedField(8)]
        public Dictionary<int, int> m_mapFaceToCache = new Dictionary<int, int>();

        public IwBrepGraphicsCacheContainer() {}

        #region Serialization

        [PersistedIgnore]
        bool m_serialized = false;
        public IwBrepGraphicsCacheContainer(SerializationInfo info, StreamingContext context)
        {
            // The version is read but nothing branches on it; GetObjectData writes 1.
            int versionID = info.GetInt32("CacheContainerVersion");

            // deserialize Caches
            byte[] savedData = (byte[])info.GetValue("GraphicsCaches", typeof(byte[]));
            MemoryStream mStream = new MemoryStream(savedData);
            IwDatabaseIO dbin = new IwDatabaseIO(IwIOType.ReadFromDatabase, mStream);
            this.m_mapFaceToCache = new Dictionary<int, int>();
            this.m_faceCaches = new IwTArray<IwFaceGraphicsCacheAttribute>();
            int size;
            dbin.ReadInt(out size);
            for (int i = 0; i < size; i++)
            {
                IwFaceGraphicsCacheAttribute attribute =
                    IwFaceGraphicsCacheAttribute.ReadFromDB(this, dbin);
                // A face ID seen again replaces its earlier entry, so the last cache read for a
                // face wins: face IDs 5, 7, 5 map 5 to 2 and 7 to 1.
                if (m_mapFaceToCache.ContainsKey(attribute.m_faceId))
                    m_mapFaceToCache.Remove(attribute.m_faceId);
                // The map stores read order i as the cache index that GetCacheFromFaceID later
                // applies to m_faceCaches.
                m_mapFaceToCache.Add(attribute.m_faceId, i);
            }
        }

        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            this.m_serialized = false;
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (m_serialized)
                return;
            m_serialized = true;

            int versionID = 1;

            // serialize caches
            using (MemoryStream mStream = new MemoryStream())
            {
                using (IwDatabaseIO dbout = new IwDatabaseIO(IwIOType.WriteToDatabase, mStream))
                {
                    int faceTotal = m_faceCaches.Size;
                    // A count mismatch is asserted, but writing still goes on using the size of
                    // the caches array.
                    if (faceTotal != m_mapFaceToCache.Count)
                        IwAssert.Fails();
                    dbout.WriteInt(faceTotal);
                    for (int i = 0; i < faceTotal; i++)
                    {
                        m_faceCaches[i].WriteTopLevelToDB(dbout);
                    }

                    // The bytes are taken while both streams are still open, and they are stored
                    // under the same keys the serialization constructor reads.
                    byte[] data = mStream.ToArray();
                    info.AddValue("GraphicsCaches", data);
                    info.AddValue("CacheContainerVersion", versionID);
                }
            }
        }

        #endregion

        /// <summary>
        /// The face caches are read while the back pointer names this container, so each is made
        /// by its constructor that takes its owning container, as the serialization constructor
        /// above makes them.
        /// </summary>
        public override void ReadFromDB(IwDatabaseIO db, object topObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
        {
            // The previous back pointer is kept so that the outer reader gets its own owner back
            // afterwards.
            object backPointer = db.BackPointer;
            try
            {
                db.BackPointer = this;
                base.ReadFromDB(db, topObj, relationIndicesDictionary, attributeIndexArray);
            }
            finally
            {
                // Restored in finally so a failed read does not leave this container as the back
                // pointer for later reads.
                db.BackPointer = backPointer;
            }
        }

        /// <summary>
        /// Get face cache
        /// </summary>
        /// <param name="faceId"></param>
        /// <returns></returns>
        public IwFaceGraphicsCacheAttribute GetCacheFromFaceID(int faceId)
        {
            // Null is returned both for a face with no entry and for an index past the end of
            // m_faceCaches.
            if (!m_mapFaceToCache.ContainsKey(faceId))
                return null; // face not active

            int cacheIndex = m_mapFaceToCache[faceId];
            if (cacheIndex >= m_faceCaches.Size)
                return null;

            return m_faceCaches[cacheIndex];
        }

        /// <summary>
        /// Every current cache starts in the removal set, and each cache found again in the new
        /// list is taken out; whatever remains is disposed after the list and map are rebuilt from
        /// the new caches in order. Example: old A, B and new B, C dispose only A, then map B's
        /// face to 0 and C's face to 1.
        /// </summary>
        public void ResetMapping(IwTArray<IwFaceGraphicsCacheAttribute> caches)
        {
            // Remove caches out of date
            HashSet<IwFaceGraphicsCacheAttribute> cachesToRemove = new HashSet<IwFaceGraphicsCacheAttribute>();
            foreach (IwFaceGraphicsCacheAttribute cache in this.m_faceCaches)
                if (!cachesToRemove.Contains(cache))
                    cachesToRemove.Add(cache);

            // Update mapping with respect to new caches
            m_faceCaches.ReSet();
            m_mapFaceToCache.Clear();

            for (int i = 0; i < caches.Size; i++)
            {
                IwFaceGraphicsCacheAttribute cache = caches[i];
                if (cachesToRemove.Contains(cache)) // Don't remove cache still in use!
                    cachesToRemove.Remove(cache);
                m_faceCaches.Add(cache);
                // Dictionary.Add throws if two caches in the new list share a face ID.
                m_mapFaceToCache.Add(cache.m_faceId, i);
            }

            // Delete unused caches
            foreach (IwFaceGraphicsCacheAttribute cache in cachesToRemove)
                cache.Dispose();
        }

        public void Clear()
        {
            foreach (IwFaceGraphicsCacheAttribute attr in m_faceCaches)
            {
                if (attr != null)
                    attr.Dispose();
            }
            m_faceCaches.ReSet();
            m_mapFaceToCache.Clear();
        }

        public void UpdateFaceCacheMapping()
        {
        }
    }
}
