/*
 * Holds a vertex's tolerance, position, unique id and material id and moves them between memory
 * and a database stream, as ASCII text or binary. Each method handles the base class data first,
 * then the tolerance and the three coordinates, then from version 48 the ids, then from version 31
 * an attribute index list. ReadFromDBSMS reads the same sequence except that only the unique id
 * follows the point.
 */
using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Brep;

internal class IwVertexData : IwTopologyData
{
    /// <summary>
    /// Starts at 0.0 and is stored before the point in every format.
    /// </summary>
    internal double m_tol;
    internal IwVector3d m_point;
    internal IwVertex m_vertex;
    internal int m_uniqueId;
    /// <summary>
    /// Stored only from version 48; it keeps the constructor's zero when reading older data or the
    /// SMS variant.
    /// </summary>
    internal int m_materialId;

    internal IwVertexData()
    {
        m_vertex = null;

        m_tol = 0.0;
        m_materialId = 0;
    }


    internal override void WriteToDB(int lDBVersionNumber, IwDatabaseIO dataBase)
    {
        // call base class version
        base.WriteToDB(lDBVersionNumber, dataBase);

        IwFileType DBFormat = dataBase.FileType;

        if (DBFormat == IwFileType.ASCIIFileType)
        {
            // get an I/O stream
            StreamWriter fp = dataBase.OutStreamPtr;

            if (lDBVersionNumber >= 48)
            {
                // F20 prints 20 digits after the decimal point, so 1.5 is written as
                // 1.50000000000000000000.
                fp.WriteLine("{0:F20} {1:F20} {2:F20} {3:F20} {4} {5}",
                           m_tol, m_point.x, m_point.y, m_point.z, m_uniqueId, m_materialId);
            }
            else
            {
                // Versions before 48 carry no ids, only the tolerance and the point.
                fp.WriteLine("{0:F20} {1:F20} {2:F20} {3:F20}",
                           m_tol, m_point.x, m_point.y, m_point.z);
            }
        }
        else
        {

            // start FILE I/O
            dataBase.WriteDouble(m_tol);
            dataBase.WriteDouble(m_point.x);
            dataBase.WriteDouble(m_point.y);
            dataBase.WriteDouble(m_point.z);
            // Binary applies the same version 48 gate as the text form, so both formats hold the
            // same fields.
            if (lDBVersionNumber >= 48)
            {
                dataBase.WriteInt(m_uniqueId);
                dataBase.WriteInt(m_materialId);
            }
            // end FILE I/O
        }

        // Attribute indices are written only from version 31.
        if (lDBVersionNumber > 30)
            IwAttribute.WriteIndexedAttributesToDB(m_attributes, dataBase);
    }


    /// <summary>
    /// For versions before 48 neither id is read, so m_uniqueId and m_materialId keep whatever
    /// values they already had.
    /// </summary>
    internal void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
    {
        // call base class version
        base.ReadFromDB(lDBVersionNumber, dataBase);

        IwFileType DBFormat = dataBase.FileType;

        if (DBFormat == IwFileType.ASCIIFileType)
        {
            int checkVersion = Convert.ToInt32(dataBase.ReadNextTextToken());

            m_tol = Convert.ToDouble(dataBase.ReadNextTextToken());
            m_point.x = Convert.ToDouble(dataBase.ReadNextTextToken());
            m_point.y = Convert.ToDouble(dataBase.ReadNextTextToken());
            m_point.z = Convert.ToDouble(dataBase.ReadNextTextToken());
            if (lDBVersionNumber >= 48)
            {
                m_uniqueId = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_materialId = Convert.ToInt32(dataBase.ReadNextTextToken());
            }
        }
        else // Binary
        {
            // start FILE I/O
            dataBase.ReadDouble(out m_tol);
            dataBase.ReadDouble(out m_point.x);
            dataBase.ReadDouble(out m_point.y);
            dataBase.ReadDouble(out m_point.z);
            if (lDBVersionNumber >= 48)
            {
                dataBase.ReadInt(out m_uniqueId);
                dataBase.ReadInt(out m_materialId);
            }
            // end FILE I/O
        }

        if (lDBVersionNumber > 30)
        {
            IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
        }
    }

    internal void ReadFromDBSMS(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
    {
        if (dataBase.FileType == IwFileType.ASCIIFileType)
        {
            int checkVersion = Convert.ToInt32(dataBase.ReadNextTextToken());

            // call base class version
            base.ReadFromDBSMS(lDBVersionNumber, dataBase);
            m_tol = Convert.ToDouble(dataBase.ReadNextTextToken());
            m_point.x = Convert.ToDouble(dataBase.ReadNextTextToken());
            m_point.y = Convert.ToDouble(dataBase.ReadNextTextToken());
            m_point.z = Convert.ToDouble(dataBase.ReadNextTextToken());
            // Only the unique id is read here; m_materialId is left as it was.
            if (lDBVersionNumber >= 48)
                m_uniqueId = Convert.ToInt32(dataBase.ReadNextTextToken());
        }
        else // Binary
        {
            // call base class version
            base.ReadFromDBSMS(lDBVersionNumber, dataBase);

            // start FILE I/O
            dataBase.ReadDouble(out m_tol);
            dataBase.ReadDouble(out m_point.x);
            dataBase.ReadDouble(out m_point.y);
            dataBase.ReadDouble(out m_point.z);
            // Same gate as the text branch, again reading the unique id alone.
            if (lDBVersionNumber >= 48)
                dataBase.ReadInt(out m_uniqueId);
            // end FILE I/O
        }

        // The attribute list comes last, from version 31, as in ReadFromDB.
        if (lDBVersionNumber > 30)
        {
            IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
        }
    }
}
