/*
 * Stores a table of string keys mapped to vectors and moves it between memory, streams, files and
 * .NET binary serialization, always in one layout: an entry count, each key written with its
 * length, then all vectors as one array in matching order. Every writer first flattens the
 * dictionary into two parallel arrays, and every reader rebuilds it by pairing the i-th key with
 * the i-th vector. The file methods and the ISerializable path both go through a memory stream
 * holding that layout. The readers leave the table null when the vector array is missing, when its
 * size differs from the count, or when the count is zero or less.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    [Serializable]
    public class IwSubdivisionTweakerVersion2 : IwSubdivisionTweaker, ISerializable
    {
        public IwSubdivisionTweakerVersion2()
        {
        }
        /// <summary>
        /// Builds a new dictionary from the original's entries, so adding or removing keys on one
        /// tweaker does not change the other. A null original or a null table leaves this table as
        /// the base class left it.
        /// </summary>
        public IwSubdivisionTweakerVersion2(IwSubdivisionTweaker original)
        {
            if (original != null)
            {
                if (original.m_tweakTable != null)
                {
                    m_tweakTable = new Dictionary<string, IwVector3d>(original.m_tweakTable);
                }
            }
        }
        /// <summary>
        /// The formatter calls this for data produced by GetObjectData. It reads the version
        /// number, then decodes the stored byte block with the same count, keys, vectors layout
        /// that ReadFromStream uses.
        /// </summary>
        public IwSubdivisionTweakerVersion2(SerializationInfo info, StreamingContext context)
        {
            m_tweakTable = new Dictionary<string, IwVector3d>();
            int version = info.GetInt32(A.ac.ij(14899));
            
            byte[] data = (byte[])info.GetValue(A.ac.ij(16231), typeof(byte[]));
            IwTArray<string> tweakkeys = new IwTArray<string>();
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (IwDatabaseIO dbio = new IwDatabaseIO(IwIOType.ReadFromDatabase, ms))
                {
                    int sizeTable;
                    dbio.ReadInt(out sizeTable);
                    for (int i = 0; i < sizeTable; i++)
                    {
                        string str;
                        int strLen;
                        dbio.ABReadString(out strLen, out str);
                        tweakkeys.Add(str);
                    }
                    IwTArray<IwVector3d> values = dbio.ReadIwVector3dArray(true);
                    // An empty table is written as count 0, and here it comes back as null rather
                    // than as an empty dictionary.
                    if (values == null || values.Size != sizeTable || sizeTable <= 0)
                    {
                        m_tweakTable = null;
                    }
                    else
                    {
                        for (int i = 0; i < sizeTable; i++)
                        {
                            // Dictionary.Add throws if the stored keys contain a duplicate.
                            m_tweakTable.Add(tweakkeys[i], values[i]);
                        }
                    }
                    if (tweakkeys != null)
                        tweakkeys.Dispose();
                    if (values != null)
                        values.Dispose();
                }
            }
        }
        /// <summary>
        /// This number is written next to the byte block by GetObjectData and read back first by
        /// the serialization constructor.
        /// </summary>
        private static int tweakTableArrayVersion = 1;
        /// <summary>
        /// Writes into an IwDatabaseIO that the caller owns, with no memory stream in between. For
        /// example, {"a"→v1, "b"→v2} writes 2, then "a" and "b", then [v1, v2]. A null table writes
        /// 0 and an empty array.
        /// </summary>
        public void WriteToDB(IwDatabaseIO db)
        {
            IwTArray<string> tweakkeys = new IwTArray<string>();
            IwTArray<IwVector3d> tweakvalues = new IwTArray<IwVector3d>();
            if (m_tweakTable != null)
            {
                foreach (KeyValuePair<string,IwVector3d> kvp in m_tweakTable)
                {
                    tweakkeys.Add(kvp.Key);
                    tweakvalues.Add(kvp.Value);
                }
            }
            db.WriteInt(tweakkeys.Size);
            for (int i = 0; i < tweakkeys.Size; i++)
            {
                db.ABWriteString(tweakkeys[i].Length, tweakkeys[i]);
            }
            db.WriteIwVector3dArray(tweakvalues);
        }
        /// <summary>
        /// Reads the layout that WriteToDB produces, at the reader's current position. A table that
        /// was empty or null when written comes back as null.
        /// </summary>
        public static IwSubdivisionTweakerVersion2 ReadFromDB(IwDatabaseIO db)
        {
            IwSubdivisionTweakerVersion2 result = new IwSubdivisionTweakerVersion2();
            result.m_tweakTable = new Dictionary<string, IwVector3d>();
            IwTArray<string> tweakkeys = new IwTArray<string>();
            int sizeTable;
            db.ReadInt(out sizeTable);
            for (int i = 0; i < sizeTable; i++)
            {
                string str;
                int strLen;
                db.ABReadString(out strLen, out str);
                tweakkeys.Add(str);
            }
            IwTArray<IwVector3d> values = db.ReadIwVector3dArray(true);
            if (values == null || values.Size != sizeTable || sizeTable <= 0)
            {
                result.m_tweakTable = null;
            }
            else
            {
                for (int i = 0; i < sizeTable; i++)
                {
                    result.m_tweakTable.Add(tweakkeys[i], values[i]);
                }
            }
            if (tweakkeys != null)
                tweakkeys.Dispose();
            if (values != null)
                values.Dispose();
            return result;
        }
        /// <summary>
        /// In append mode the record is added after any bytes already in the file. Otherwise an
        /// existing file is deleted and recreated. The record is built in memory first and then
        /// copied into the file in one pass.
        /// </summary>
        public void WriteToFile(string fileName, bool appendToFile)
        {
            FileStream fwr = null;
            if (appendToFile)
            {
                if (File.Exists(fileName))
                {
                    fwr = new FileStream(fileName, FileMode.Append);
                }
                else
                {
                    fwr = new FileStream(fileName, FileMode.Create);
                }
            }
            else
            {
                if (File.Exists(fileName))
                    File.Delete(fileName);
                fwr = new FileStream(fileName, FileMode.Create);
            }
            MemoryStream memStream = new MemoryStream();
            this.WriteToStream(memStream);
            // The position is rewound because WriteToStream leaves it at the end, and CopyTo
            // copies from the current position.
            memStream.Position = 0;
            memStream.CopyTo(fwr);
            fwr.Flush();
            memStream.Dispose();
            fwr.Close();
            fwr.Dispose();
        }
        /// <summary>
        /// Returns null when the file is missing. Otherwise it loads the whole file into memory and
        /// decodes one record starting at byte 0, so any records appended after the first are not
        /// read.
        /// </summary>
        public static IwSubdivisionTweakerVersion2 ReadFromFile(string fileName)
        {
            if (!File.Exists(fileName))
                return null;
            Stream frd = File.OpenRead(fileName);
            MemoryStream memStream = new MemoryStream();
            frd.Position = 0;
            frd.CopyTo(memStream);
            memStream.Position = 0;
            IwSubdivisionTweakerVersion2 tweak = new IwSubdivisionTweakerVersion2();
            tweak.ReadFromStream(memStream);
            frd.Dispose();
            memStream.Dispose();
            return tweak;
        }
        /////////////////////////////////////
        //ISerializable
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Flattens the table like WriteToStream does, but stores the encoded bytes as one
            // block in the serialization info instead of in a caller's stream.
            IwTArray<string> tweakkeys = new IwTArray<string>();
            IwTArray<IwVector3d> tweakvalues = new IwTArray<IwVector3d>();
            if (m_tweakTable != null)
            {
                foreach (KeyValuePair<string, IwVector3d> kvp in m_tweakTable)
                {
                    tweakkeys.Add(kvp.Key);
                    tweakvalues.Add(kvp.Value);
                }
            }
            using (MemoryStream ms = new MemoryStream())
            {
                using (IwDatabaseIO dbio = new IwDatabaseIO(IwIOType.WriteToDatabase, ms))
                {
                    dbio.WriteInt(tweakkeys.Size);
                    for (int i = 0; i < tweakkeys.Size; i++)
                    {
                        dbio.ABWriteString(tweakkeys[i].Length, tweakkeys[i]);
                    }
                    dbio.WriteIwVector3dArray(tweakvalues);
                    ms.Flush();
                    ms.Position = 0;
                    byte[] bb = ms.ToArray();
                    // The block and the version are stored under keys that the serialization
                    // constructor reads with the same lookups.
                    info.AddValue(A.ac.ij(16231), bb);

                    info.AddValue(A.ac.ij(14899), tweakTableArrayVersion);
                }
            }
        }
        /// <summary>
        /// Writes at the stream's current position and leaves the position after the last byte
        /// written. WriteToFile rewinds the stream afterward before copying it.
        /// </summary>
        public void WriteToStream(MemoryStream stream)
        {
            IwTArray<string> tweakkeys = new IwTArray<string>();
            IwTArray<IwVector3d> tweakvalues = new IwTArray<IwVector3d>();
            if (m_tweakTable != null)
            {
                foreach (KeyValuePair<string, IwVector3d> kvp in m_tweakTable)
                {
                    tweakkeys.Add(kvp.Key);
                    tweakvalues.Add(kvp.Value);
                }
            }
            using (IwDatabaseIO dbio = new IwDatabaseIO(IwIOType.WriteToDatabase, stream))
            {
                dbio.WriteInt(tweakkeys.Size);
                for (int i = 0; i < tweakkeys.Size; i++)
                {
                    dbio.ABWriteString(tweakkeys[i].Length, tweakkeys[i]);
                }
                dbio.WriteIwVector3dArray(tweakvalues);
                // The stream reference is cleared before the using block disposes dbio, because
                // the caller still reads this stream after the method returns.
                dbio.BinaryStream = null;
            }
        }
        /// <summary>
        /// Reads one record from the stream's current position and replaces the table with the
        /// decoded entries, or with null under the same rule as the other readers.
        /// </summary>
        public void ReadFromStream(MemoryStream stream)
        {
            IwTArray<string> tweakkeys = new IwTArray<string>();
            using (IwDatabaseIO dbio = new IwDatabaseIO(IwIOType.ReadFromDatabase, stream))
            {
                int sizeTable;
                dbio.ReadInt(out sizeTable);
                for (int i = 0; i < sizeTable; i++)
                {
                    string str;
                    int strLen;
                    dbio.ABReadString(out strLen, out str);
                    tweakkeys.Add(str);
                }
                IwTArray<IwVector3d> values = dbio.ReadIwVector3dArray(true);
                if (values == null || values.Size != sizeTable || sizeTable <= 0)
                {
                    m_tweakTable = null;
                }
                else
                {
                    for (int i = 0; i < sizeTable; i++)
                    {
                        m_tweakTable.Add(tweakkeys[i], values[i]);
                    }
                }
                tweakkeys.Dispose();
                if (values != null)
                    values.Dispose();
            }
        }
    }
}
