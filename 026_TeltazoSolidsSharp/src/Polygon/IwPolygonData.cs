/*
 * Reads and writes the records of a polygon mesh (vertices, loops, faces, shells and regions) to
 * and from a database stream, in text or binary form. Each record class pairs a WriteToDB with a
 * ReadFromDB. Both branch on the stream's file type and on a database version number, so whether a
 * field is present depends on that number, and the read order must mirror the write order field
 * for field. Loops, faces, shells and regions hold integer start indices and counts rather than
 * object references. Every write ends with the record's indexed attributes; reads resolve them
 * against a caller-supplied attribute array, and only for versions above 30.
 */
using System;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon;

// ==========================================================================
// Polygon data structures for DB I/O
// ==========================================================================

internal class IwPolyVertexData : IwAttributeData
{
    /// <summary>
    /// Tolerance, set to zero by the constructor and written first in both formats.
    /// </summary>
    internal double m_tol;
    internal IwVector3d m_point;
    internal int m_edgeList;
    internal int m_userLong1;
    internal int m_uniqueId;
    internal int m_materialId;
    /// <summary>
    /// Sixty-four-bit flags, written with WriteLong; the text reader fills them only for versions
    /// above 45.
    /// </summary>
    internal long m_bitFlags;
    internal int m_persistentID;

    /// <summary>
    /// Builds a one-line summary for display; m_tol and m_bitFlags are left out.
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.AppendFormat("UniqueID = {0}, edge List: {1}, point: {2}, id = {3}, materialId = {4}",
            m_uniqueId, m_edgeList, m_point, m_persistentID, m_materialId);
        return sb.ToString();
    }

    internal void WriteToDB(int lDBVersionNumber, IwDatabaseIO dataBase)
    {
        if (dataBase.FileType == IwFileType.ASCIIFileType)
        {
            // write the data out to the file, text format
            var write = dataBase.OutStreamPtr;
            // The F20 format writes fixed-point numbers with 20 decimals, so 0.5 becomes
            // 0.50000000000000000000, keeping more digits than the default format.
            write.WriteLine(" {0:F20} {1}", m_tol, m_edgeList);
            write.WriteLine("{0:F20} {1:F20} {2:F20}", m_point.x, m_point.y, m_point.z);
            // In text the material id is written for every version, while the binary branch writes
            // it only from version 48.
            write.WriteLine("{0} {1} {2}", m_bitFlags, m_uniqueId, m_materialId);
            if (lDBVersionNumber >= 48)
            {
                write.WriteLine(" {0}", m_persistentID);
            }
        }
        else
        {
            // write the data out to the file, binary format
            dataBase.WriteDouble(m_tol);
            dataBase.WriteInt(m_edgeList);
            dataBase.WriteDouble(m_point.x);
            dataBase.WriteDouble(m_point.y);
            dataBase.WriteDouble(m_point.z);
            dataBase.WriteLong(m_bitFlags);
            dataBase.WriteInt(m_uniqueId);
            // The binary order puts the persistent id before the material id, the reverse of the
            // text order; ReadFromDB mirrors each order separately.
            if (lDBVersionNumber >= 48)
            {
                dataBase.WriteInt(m_persistentID);
                dataBase.WriteInt(m_materialId);
            }
        }
        // Attributes follow the fields for every version and format.
        IwAttribute.WriteIndexedAttributesToDB(m_attributes, dataBase);
    }

    internal void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
    {
        if (dataBase.FileType == IwFileType.ASCIIFileType)
        {
            // read the data of the file, text format
            int iIndexOfPrimitive = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_tol = Convert.ToDouble(dataBase.ReadNextTextToken());
            m_edgeList = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_point.x = Convert.ToDouble(dataBase.ReadNextTextToken());
            m_point.y = Convert.ToDouble(dataBase.ReadNextTextToken());
            m_point.z = Convert.ToDouble(dataBase.ReadNextTextToken());
            // For versions 45 and below the text record ends after the point, so flags, unique id
            // and material id keep their prior values (zero on a new instance).
            if (lDBVersionNumber > 45)
            {
                m_bitFlags = Convert.ToInt64(dataBase.ReadNextTextToken());
                m_uniqueId = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_materialId = Convert.ToInt32(dataBase.ReadNextTextToken());
                if (lDBVersionNumber >= 48)
                {
                    m_persistentID = Convert.ToInt32(dataBase.ReadNextTextToken());
                }
            }
        }
        else
        {
            // read the data of the file, binary format
            dataBase.ReadDouble(out m_tol);
            dataBase.ReadInt(out m_edgeList);
            // Reads as one vector the three coordinates that WriteToDB writes as separate doubles.
            dataBase.ReadIwVector3d(out m_point);
            // The binary reader reads flags and unique id with no version check, matching the
            // unconditional writes.
            dataBase.ReadLong(out m_bitFlags);
            dataBase.ReadInt(out m_uniqueId);
            if (lDBVersionNumber >= 48)
            {
                dataBase.ReadInt(out m_persistentID);
                dataBase.ReadInt(out m_materialId);
            }
        }
        // For versions 30 and below no attributes are read, and m_attributes keeps whatever it
        // held.
        if (lDBVersionNumber > 30)
        {
            IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
        }
    }

    internal IwPolyVertexData()
    {
        m_tol = 0.0;
    }
}

/// <summary>
/// Holds an edge start index and count plus outer-loop and closed flags; both formats carry the
/// flags as integers.
/// </summary>
internal class IwPolyLoopData : IwAttributeData
{
    internal long m_bitFlags;
    internal int m_startPolyEdge;
    internal int m_numPolyEdge;
    internal bool m_outerLoop;
    internal bool m_closed;

    internal void WriteToDB(int lDBVersionNumber, IwDatabaseIO dataBase)
    {
        // Booleans are encoded as 1 for true and 0 for false before writing.
        int bits1 = 0;
        if (m_outerLoop)
            bits1 = 1;
        int bits2 = 0;
        if (m_closed)
            bits2 = 1;

        if (dataBase.FileType == IwFileType.ASCIIFileType)
        {
            // write the data out to the file, text format
            var write = dataBase.OutStreamPtr;
            // The text order is count then start; the reader consumes them in the same order.
            write.WriteLine(" {0} {1} {2} {3} {4}",
              m_numPolyEdge, m_startPolyEdge, bits1, bits2, m_bitFlags);
        }
        else
        {
            // write the data out to the file, binary format
            dataBase.WriteInt(m_numPolyEdge);
            dataBase.WriteInt(m_startPolyEdge);
            dataBase.WriteInt(bits1);
            dataBase.WriteInt(bits2);
            dataBase.WriteLong(m_bitFlags);
        }
        IwAttribute.WriteIndexedAttributesToDB(m_attributes, dataBase);
    }

    internal void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
    {
        // Both branches assign these before the conversions below use them.
        int bits1, bits2;
        if (dataBase.FileType == IwFileType.ASCIIFileType)
        {
            // read the data of the file, text format
            int iIndexOfPrimitive = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_numPolyEdge = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_startPolyEdge = Convert.ToInt32(dataBase.ReadNextTextToken());
            bits1 = Convert.ToInt32(dataBase.ReadNextTextToken());
            bits2 = Convert.ToInt32(dataBase.ReadNextTextToken());
            if (lDBVersionNumber > 45)
            {
                m_bitFlags = Convert.ToInt64(dataBase.ReadNextTextToken());
            }
        }
        else
        {
            // read the data of the file, binary format
            dataBase.ReadInt4(out m_numPolyEdge, out m_startPolyEdge, out bits1, out bits2);
            dataBase.ReadLong(out m_bitFlags);
        }
        m_outerLoop = false;
        // Only exactly 1 gives true; any other stored value, such as 2 or -1, gives false.
        if (bits1 == 1)
            m_outerLoop = true;
        m_closed = false;
        if (bits2 == 1)
            m_closed = true;
        if (lDBVersionNumber > 30)
        {
            IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
        }
    }
}

internal class IwPolyFaceData : IwAttributeData
{
    internal long m_bitFlags;
    internal double m_tol;
    internal int m_startPolyLoop;
    internal int m_numPolyLoops;
    internal int m_persistantID;
    internal int m_userLong1;
    internal int m_materialId;
    internal int m_uniqueId;
    internal int m_smoothGroup;
    internal double m_maxDeviation;
    internal IwVector3d m_normal;
    internal IwVector3d m_center;
    /// <summary>
    /// Readers set this to -1 when the version predates the mate field (below 49).
    /// </summary>
    internal int m_mate;

    internal void WriteToDB(int lDBVersionNumber, IwDatabaseIO dataBase)
    {
        if (dataBase.FileType == IwFileType.ASCIIFileType)
        {
            // write the data out to the file, text format
            var write = dataBase.OutStreamPtr;
            // The text line carries the mate and material id for every version, while the binary
            // branch writes them only from version 49.
            write.WriteLine(" {0:F20} {1} {2} {3} {4} {5} {6} {7} {8} {9}",
              m_tol, m_numPolyLoops, m_startPolyLoop, m_persistantID, m_userLong1, m_uniqueId,
              m_smoothGroup, m_bitFlags, m_mate, m_materialId);
            write.WriteLine("{0:F20} {1:F20} {2:F20} {3:F20} {4:F20} {5:F20} {6:F20}",
              m_normal.x, m_normal.y, m_normal.z, m_center.x, m_center.y, m_center.z, m_maxDeviation);
        }
        else
        {
            // write the data out to the file, binary format
            dataBase.WriteDouble(m_tol);
            dataBase.WriteInt(m_numPolyLoops);
            dataBase.WriteInt(m_startPolyLoop);
            dataBase.WriteInt(m_persistantID);
            dataBase.WriteInt(m_userLong1);
            dataBase.WriteInt(m_uniqueId);
            dataBase.WriteInt(m_smoothGroup);
            dataBase.WriteLong(m_bitFlags);
            // Version 49 added the mate and material id between the flags and the normal; the
            // reader checks the same threshold at the same point.
            if (lDBVersionNumber >= 49)
            {
                dataBase.WriteInt(m_mate);
                dataBase.WriteInt(m_materialId);
            }
            dataBase.WriteDouble(m_normal.x);
            dataBase.WriteDouble(m_normal.y);
            dataBase.WriteDouble(m_normal.z);
            dataBase.WriteDouble(m_center.x);
            dataBase.WriteDouble(m_center.y);
            dataBase.WriteDouble(m_center.z);
            dataBase.WriteDouble(m_maxDeviation);
        }
        IwAttribute.WriteIndexedAttributesToDB(m_attributes, dataBase);
    }

    internal void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
    {
        if (dataBase.FileType == IwFileType.ASCIIFileType)
        {
            // read the data of the file, text format
            int iIndexOfPrimitive = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_tol = Convert.ToDouble(dataBase.ReadNextTextToken());
            m_numPolyLoops = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_startPolyLoop = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_persistantID = Convert.ToInt32(dataBase.ReadNextTextToken());
            // For versions 45 and below the text record jumps from the persistent id to the
            // center, so user value, unique id, smoothing group, flags, mate and normal are not
            // read, and m_mate is not set to -1.
            if (lDBVersionNumber > 45)
            {
                m_userLong1 = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_uniqueId = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_smoothGroup = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_bitFlags = Convert.ToInt64(dataBase.ReadNextTextToken());
                if (lDBVersionNumber >= 49)
                {
                    m_mate = Convert.ToInt32(dataBase.ReadNextTextToken());
                    m_materialId = Convert.ToInt32(dataBase.ReadNextTextToken());
                }
                else
                {
                    // No mate field exists in this version, so -1 is stored.
                    m_mate = -1;
                }
                m_normal.x = Convert.ToDouble(dataBase.ReadNextTextToken());
                m_normal.y = Convert.ToDouble(dataBase.ReadNextTextToken());
                m_normal.z = Convert.ToDouble(dataBase.ReadNextTextToken());
            }
            m_center.x = Convert.ToDouble(dataBase.ReadNextTextToken());
            m_center.y = Convert.ToDouble(dataBase.ReadNextTextToken());
            m_center.z = Convert.ToDouble(dataBase.ReadNextTextToken());
            m_maxDeviation = Convert.ToDouble(dataBase.ReadNextTextToken());
        }
        else
        {
            // read the data of the file, binary format
            dataBase.ReadDouble(out m_tol);
            // Each ReadInt3 consumes three ints in write order: count, start, persistent id, then
            // user value, unique id, smoothing group.
            dataBase.ReadInt3(out m_numPolyLoops, out m_startPolyLoop, out m_persistantID);
            dataBase.ReadInt3(out m_userLong1, out m_uniqueId, out m_smoothGroup);
            dataBase.ReadLong(out m_bitFlags);
            if (lDBVersionNumber >= 49)
            {
                dataBase.ReadInt(out m_mate);
                dataBase.ReadInt(out m_materialId);
            }
            else
            {
                m_mate = -1;
            }
            // Normal and center are read as vectors; WriteToDB writes them as six separate
            // doubles.
            dataBase.ReadIwVector3d(out m_normal);
            dataBase.ReadIwVector3d(out m_center);
            dataBase.ReadDouble(out m_maxDeviation);
        }
        if (lDBVersionNumber > 30)
        {
            IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
        }
    }

    internal IwPolyFaceData()
    {
        m_tol = 0.0;
    }
}

/// <summary>
/// Holds a face start index and count plus flags, which exist only from version 46.
/// </summary>
internal class IwPolyShellData : IwAttributeData
{
    internal long m_bitFlags;
    internal int m_startPolyFace;
    internal int m_numPolyFaces;

    internal void WriteToDB(int lDBVersionNumber, IwDatabaseIO dataBase)
    {
        if (dataBase.FileType == IwFileType.ASCIIFileType)
        {
            // write the data out to the file, text format
            var write = dataBase.OutStreamPtr;
            // From version 46 the flags follow the start index in both formats, and the reader
            // uses the same threshold.
            if (lDBVersionNumber >= 46)
            {
                write.WriteLine(" {0} {1} {2}", m_numPolyFaces, m_startPolyFace, m_bitFlags);
            }
            else
            {
                write.WriteLine(" {0} {1}", m_numPolyFaces, m_startPolyFace);
            }
        }
        else
        {
            // write the data out to the file, binary format
            dataBase.WriteInt(m_numPolyFaces);
            dataBase.WriteInt(m_startPolyFace);
            if (lDBVersionNumber >= 46)
            {
                dataBase.WriteLong(m_bitFlags);
            }
        }
        IwAttribute.WriteIndexedAttributesToDB(m_attributes, dataBase);
    }

    internal void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
    {
        if (dataBase.FileType == IwFileType.ASCIIFileType)
        {
            // read the data of the file, text format
            int iIndexOfPrimitive = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_numPolyFaces = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_startPolyFace = Convert.ToInt32(dataBase.ReadNextTextToken());
            if (lDBVersionNumber >= 46)
            {
                m_bitFlags = Convert.ToInt64(dataBase.ReadNextTextToken());
            }
        }
        else
        {
            // read the data of the file, binary format
            dataBase.ReadInt(out m_numPolyFaces);
            dataBase.ReadInt(out m_startPolyFace);
            if (lDBVersionNumber >= 46)
            {
                dataBase.ReadLong(out m_bitFlags);
            }
        }
        if (lDBVersionNumber > 30)
        {
            IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
        }
    }
}

/// <summary>
/// Holds a shell start index and count plus flags.
/// </summary>
internal class IwPolyRegionData : IwAttributeData
{
    internal long m_bitFlags;
    internal int m_startPolyShell;
    internal int m_numPolyShells;

    internal void WriteToDB(int lDBVersionNumber, IwDatabaseIO dataBase)
    {
        if (dataBase.FileType == IwFileType.ASCIIFileType)
        {
            // write the data out to the file, text format
            dataBase.OutStreamPtr.WriteLine(" {0} {1} {2}", m_numPolyShells, m_startPolyShell, m_bitFlags);
        }
        else
        {
            // write the data out to the file, binary format
            dataBase.WriteInt(m_numPolyShells);
            dataBase.WriteInt(m_startPolyShell);
            dataBase.WriteLong(m_bitFlags);
        }
        IwAttribute.WriteIndexedAttributesToDB(m_attributes, dataBase);
    }

    internal void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
    {
        if (dataBase.FileType == IwFileType.ASCIIFileType)
        {
            // read the data of the file, text format
            int iIndexOfPrimitive = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_numPolyShells = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_startPolyShell = Convert.ToInt32(dataBase.ReadNextTextToken());
            if (lDBVersionNumber >= 46)
            {
                m_bitFlags = Convert.ToInt64(dataBase.ReadNextTextToken());
            }
        }
        else
        {
            // read the data of the file, binary format
            dataBase.ReadInt(out m_numPolyShells);
            dataBase.ReadInt(out m_startPolyShell);
            if (lDBVersionNumber >= 46)
            {
                dataBase.ReadLong(out m_bitFlags);
            }
        }
        // Attributes are read only above version 30, although WriteToDB writes them for every
        // version.
        if (lDBVersionNumber > 30)
        {
            IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
        }
    }
}
