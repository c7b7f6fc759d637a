/*
 * Holds the stored form of one edge use record and moves it between memory and a database stream,
 * as ASCII text or binary. WriteToDB and ReadFromDB share one layout: the base class data (twice
 * for version 40), then from version 32 the mate flags and two mate user indices, then a type code
 * that picks which link indices follow, then from version 31 the attribute index lists of the use
 * and of its mate. ReadFromDBSMS reads a variant of that layout. Fields are read back purely by
 * position, so every reader must consume tokens in the same order the writer produced them.
 */
using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Brep;

/// <summary>
/// Links to other topology are kept as integer indices; the object references m_edgeuse1,
/// m_edgeuse2, m_vertexuse1 and m_vertexuse2 start null and none of the read or write methods here
/// touch them.
/// </summary>
internal class IwEUData : IwTopologyData
{
    /// <summary>
    /// Type code 0 to 3 that drives every switch below and decides which link indices are stored;
    /// for example type 2 stores m_edge and m_shell but no loop or vertex.
    /// </summary>
    internal int m_edgeUseType;
    internal int m_edge;
    internal int m_vertex;
    internal int m_shell;
    internal int m_loop;
    /// <summary>
    /// Stored as 1 or 0 in ASCII text and as a boolean in binary.
    /// </summary>
    internal bool m_orientation;
    internal int m_UVCurve;
    /// <summary>
    /// m_nextEU and m_mateNextEU are written and read only for type 0.
    /// </summary>
    internal int m_nextEU;
    internal int m_mateNextEU;
    /// <summary>
    /// Written and read right after m_attributes, as indices resolved against the shared attribute
    /// list given to the readers; stays null unless a read from a version above 30 fills it.
    /// </summary>
    internal IwTArray<int> m_mateAttributes;
    /// <summary>
    /// Present in the stream only from version 32; ReadFromDB sets it and both user indices to zero
    /// for older versions.
    /// </summary>
    internal int m_mateFlags;
    internal int m_mateUserIndex1;
    internal int m_mateUserIndex2;
    internal IwEdgeuse m_edgeuse1;
    internal IwEdgeuse m_edgeuse2;
    internal IwVertexuse m_vertexuse1;
    internal IwVertexuse m_vertexuse2;

    /// <summary>
    /// The index fields keep their default of zero; only the references and the mate data are set
    /// here.
    /// </summary>
    internal IwEUData()
    {
        m_edgeuse1 = null;
        m_edgeuse2 = null;
        m_vertexuse1 = null;
        m_vertexuse2 = null;
        m_mateAttributes = null;
        m_mateFlags = 0;
        m_mateUserIndex1 = 0;
        m_mateUserIndex2 = 0;
    }


    /// <summary>
    /// Writes in the exact order ReadFromDB consumes, so any change here needs the same change in
    /// both readers.
    /// </summary>
    internal override void WriteToDB(int lDBVersionNumber, IwDatabaseIO dataBase)
    {
        int g;

        // call base class version
        base.WriteToDB(lDBVersionNumber, dataBase);

        IwFileType DBFormat = dataBase.FileType;
        // The base data is written a second time because ReadFromDB reads it twice for this
        // version; dropping either side shifts every later field.
        if (lDBVersionNumber == 40)
        {
            // version 40 holds the superclass data twice
            base.WriteToDB(lDBVersionNumber, dataBase);
        }

        if (lDBVersionNumber > 31)
        {
            if (DBFormat == IwFileType.ASCIIFileType)
            {
                // The trailing space keeps the edge use values on the same text line as these
                // three numbers.
                dataBase.OutStreamPtr.Write("{0} {1} {2} ",
                        m_mateFlags,
                        m_mateUserIndex1,
                        m_mateUserIndex2
                       );
            }
            else
            {
                dataBase.WriteInt(m_mateFlags);
                dataBase.WriteInt(m_mateUserIndex1);
                dataBase.WriteInt(m_mateUserIndex2);
            }
        }

        if (DBFormat == IwFileType.ASCIIFileType)
        {
            // get an I/O stream
            StreamWriter fp = dataBase.OutStreamPtr;

            // g is the orientation as an integer, 1 for true and 0 for false, for the text form.
            g = 0;
            if (m_orientation == true)
                g = 1;

            // Any exception raised by the text writes is caught here and handed to IwAssert.Fails.
            try
            {
                switch (m_edgeUseType)
                {
                    case 0: // Edge Use
                        // Example: edge 12, loop 3, orientation true, UV curve 7, next 15 and mate
                        // next 16 give the line "0 12 3 1 7 15 16".
                        fp.WriteLine("{0} {1} {2} {3} {4} {5} {6}",
                                             m_edgeUseType, m_edge, m_loop, g, m_UVCurve,
                                             m_nextEU, m_mateNextEU);
                        break;

                    case 1: // Point Use
                        fp.WriteLine("{0} {1} {2} {3} {4}",
                                             m_edgeUseType, m_vertex, m_loop, g, m_UVCurve);
                        break;

                    case 2: // Iso Trim
                        fp.WriteLine("{0} {1} {2} {3} {4}",
                                             m_edgeUseType, m_edge, m_shell, g, m_UVCurve);
                        break;

                    case 3: // Surface Singularity
                        fp.WriteLine("{0} {1} {2} {3} {4}",
                                             m_edgeUseType, m_vertex, m_loop, g, m_UVCurve);
                        break;

                    // For a type outside 0 to 3 no line is written, not even the type code.
                    default:
                        break;
                }
            }
            catch
            {
                IwAssert.Fails();
            }
        }
        else
        {
            // The type code goes first and unconditionally so the reader can pick the branch
            // before reading the link indices.
            dataBase.WriteInt(m_edgeUseType);

            switch (m_edgeUseType)
            {
                case 0: // Edge Use
                    dataBase.WriteInt(m_edge);
                    dataBase.WriteInt(m_loop);
                    dataBase.WriteBoolean(m_orientation);
                    dataBase.WriteInt(m_UVCurve);
                    dataBase.WriteInt(m_nextEU);
                    dataBase.WriteInt(m_mateNextEU);
                    break;

                case 1: // Point Use
                    dataBase.WriteInt(m_vertex);
                    dataBase.WriteInt(m_loop);
                    dataBase.WriteBoolean(m_orientation);
                    dataBase.WriteInt(m_UVCurve);
                    break;

                case 2: // Iso Trim
                    dataBase.WriteInt(m_edge);
                    dataBase.WriteInt(m_shell);
                    dataBase.WriteBoolean(m_orientation);
                    dataBase.WriteInt(m_UVCurve);
                    break;

                case 3: // Surface Singularity
                    dataBase.WriteInt(m_vertex);
                    dataBase.WriteInt(m_loop);
                    dataBase.WriteBoolean(m_orientation);
                    dataBase.WriteInt(m_UVCurve);
                    break;
            }
        }

        // The use's own list is written before the mate's, and both readers read them in that
        // order.
        if (lDBVersionNumber > 30)
        {
            IwAttribute.WriteIndexedAttributesToDB(m_attributes, dataBase);
            IwAttribute.WriteIndexedAttributesToDB(m_mateAttributes, dataBase);
        }

    }


    /// <summary>
    /// Fills the fields from a stream laid out by WriteToDB; rAllAttributes is the list that stored
    /// attribute indices are resolved against.
    /// </summary>
    internal void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
    {
        int checkVersion;

        // call base class version
        base.ReadFromDB(lDBVersionNumber, dataBase);
        // Matches the doubled base data that WriteToDB emits for version 40.
        if (lDBVersionNumber == 40)
        {
            // version 40 holds the superclass data twice
            base.ReadFromDB(lDBVersionNumber, dataBase);
        }

        IwFileType DBFormat = dataBase.FileType;

        if (lDBVersionNumber > 31)
        {
            if (DBFormat == IwFileType.ASCIIFileType)
            {
                m_mateFlags = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_mateUserIndex1 = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_mateUserIndex2 = Convert.ToInt32(dataBase.ReadNextTextToken());
            }
            else
            {
                dataBase.ReadInt(out m_mateFlags);
                dataBase.ReadInt(out m_mateUserIndex1);
                dataBase.ReadInt(out m_mateUserIndex2);
            }
        }
        else
        {
            // Zeroing keeps values from an earlier read of this object from surviving when the
            // stream has no mate data.
            m_mateFlags = 0;
            m_mateUserIndex1 = 0;
            m_mateUserIndex2 = 0;
        }

        if (DBFormat == IwFileType.ASCIIFileType)
        {
            checkVersion = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_edgeUseType = Convert.ToInt32(dataBase.ReadNextTextToken());

            switch (m_edgeUseType)
            {
                case 0: // Edge Use
                    m_edge = Convert.ToInt32(dataBase.ReadNextTextToken());
                    m_loop = Convert.ToInt32(dataBase.ReadNextTextToken());
                    // Only a token of exactly 1 gives true; 0, 2 or any other integer gives false.
                    if (Convert.ToInt32(dataBase.ReadNextTextToken()) == 1)
                        m_orientation = true;
                    else
                        m_orientation = false;
                    m_UVCurve = Convert.ToInt32(dataBase.ReadNextTextToken());
                    m_nextEU = Convert.ToInt32(dataBase.ReadNextTextToken());
                    m_mateNextEU = Convert.ToInt32(dataBase.ReadNextTextToken());
                    break;

                case 1: // Point Use
                    m_vertex = Convert.ToInt32(dataBase.ReadNextTextToken());
                    m_loop = Convert.ToInt32(dataBase.ReadNextTextToken());
                    if (Convert.ToInt32(dataBase.ReadNextTextToken()) == 1)
                        m_orientation = true;
                    else
                        m_orientation = false;
                    m_UVCurve = Convert.ToInt32(dataBase.ReadNextTextToken());
                    break;

                case 2: // Iso Trim
                    m_edge = Convert.ToInt32(dataBase.ReadNextTextToken());
                    m_shell = Convert.ToInt32(dataBase.ReadNextTextToken());
                    if (Convert.ToInt32(dataBase.ReadNextTextToken()) == 1)
                        m_orientation = true;
                    else
                        m_orientation = false;
                    m_UVCurve = Convert.ToInt32(dataBase.ReadNextTextToken());
                    break;

                case 3: // Surface Singularity
                    m_vertex = Convert.ToInt32(dataBase.ReadNextTextToken());
                    m_loop = Convert.ToInt32(dataBase.ReadNextTextToken());
                    if (Convert.ToInt32(dataBase.ReadNextTextToken()) == 1)
                        m_orientation = true;
                    else
                        m_orientation = false;
                    m_UVCurve = Convert.ToInt32(dataBase.ReadNextTextToken());
                    break;

                // For an unknown type no further tokens are read and all link fields keep their
                // earlier values.
                default:
                    break;
            }
        }
        else  // Binary
        {
            // The binary switch has no default; an unknown type likewise reads nothing more.
            dataBase.ReadInt(out m_edgeUseType);

            switch (m_edgeUseType)
            {
                case 0: // Edge Use
                    dataBase.ReadInt(out m_edge);
                    dataBase.ReadInt(out m_loop);
                    dataBase.ReadBoolean(out m_orientation);
                    dataBase.ReadInt(out m_UVCurve);
                    dataBase.ReadInt(out m_nextEU);
                    dataBase.ReadInt(out m_mateNextEU);
                    break;

                case 1: // Point Use
                    dataBase.ReadInt(out m_vertex);
                    dataBase.ReadInt(out m_loop);
                    dataBase.ReadBoolean(out m_orientation);
                    dataBase.ReadInt(out m_UVCurve);
                    break;

                case 2: // Iso Trim
                    dataBase.ReadInt(out m_edge);
                    dataBase.ReadInt(out m_shell);
                    dataBase.ReadBoolean(out m_orientation);
                    dataBase.ReadInt(out m_UVCurve);
                    break;

                case 3: // Surface Singularity
                    dataBase.ReadInt(out m_vertex);
                    dataBase.ReadInt(out m_loop);
                    dataBase.ReadBoolean(out m_orientation);
                    dataBase.ReadInt(out m_UVCurve);
                    break;
            }
        }

        // ATTRIBUTES
        if (lDBVersionNumber > 30)
        {
            // initialize pointer array
            IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
            // Read second, after the use's own attribute list, mirroring the write order.
            IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_mateAttributes, dataBase);
         }
    }

    /// <summary>
    /// Variant reader: the mate flags and user indices are read for every version, and version 40
    /// gets no second base read; the type switch and attribute reads match ReadFromDB.
    /// </summary>
    internal void ReadFromDBSMS(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
    {
        if (dataBase.FileType == IwFileType.ASCIIFileType)
        {
            int checkVersion = Convert.ToInt32(dataBase.ReadNextTextToken());

            // call base class version
            base.ReadFromDBSMS(lDBVersionNumber, dataBase);
            // In this layout the mate fields follow the base data without a version check.
            m_mateFlags = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_mateUserIndex1 = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_mateUserIndex2 = Convert.ToInt32(dataBase.ReadNextTextToken());

            m_edgeUseType = Convert.ToInt32(dataBase.ReadNextTextToken());

            switch (m_edgeUseType)
            {
                case 0: // Edge Use
                    m_edge = Convert.ToInt32(dataBase.ReadNextTextToken());
                    m_loop = Convert.ToInt32(dataBase.ReadNextTextToken());
                    if (Convert.ToInt32(dataBase.ReadNextTextToken()) == 1)
                        m_orientation = true;
                    else
                        m_orientation = false;
                    m_UVCurve = Convert.ToInt32(dataBase.ReadNextTextToken());
                    m_nextEU = Convert.ToInt32(dataBase.ReadNextTextToken());
                    m_mateNextEU = Convert.ToInt32(dataBase.ReadNextTextToken());
                    break;

                case 1: // Point Use
                    m_vertex = Convert.ToInt32(dataBase.ReadNextTextToken());
                    m_loop = Convert.ToInt32(dataBase.ReadNextTextToken());
                    if (Convert.ToInt32(dataBase.ReadNextTextToken()) == 1)
                        m_orientation = true;
                    else
                        m_orientation = false;
                    m_UVCurve = Convert.ToInt32(dataBase.ReadNextTextToken());
                    break;

                case 2: // Iso Trim
                    m_edge = Convert.ToInt32(dataBase.ReadNextTextToken());
                    m_shell = Convert.ToInt32(dataBase.ReadNextTextToken());
                    if (Convert.ToInt32(dataBase.ReadNextTextToken()) == 1)
                        m_orientation = true;
                    else
                        m_orientation = false;
                    m_UVCurve = Convert.ToInt32(dataBase.ReadNextTextToken());
                    break;

                case 3: // Surface Singularity
                    m_vertex = Convert.ToInt32(dataBase.ReadNextTextToken());
                    m_loop = Convert.ToInt32(dataBase.ReadNextTextToken());
                    if (Convert.ToInt32(dataBase.ReadNextTextToken()) == 1)
                        m_orientation = true;
                    else
                        m_orientation = false;
                    m_UVCurve = Convert.ToInt32(dataBase.ReadNextTextToken());
                    break;

                default:
                    break;
            }
        }
        else  // Binary
        {
            // The binary form starts directly with the base data, with no leading token.
            base.ReadFromDBSMS(lDBVersionNumber, dataBase);
            dataBase.ReadInt(out m_mateFlags);
            dataBase.ReadInt(out m_mateUserIndex1);
            dataBase.ReadInt(out m_mateUserIndex2);

            dataBase.ReadInt(out m_edgeUseType);

            switch (m_edgeUseType)
            {
                case 0: // Edge Use
                    dataBase.ReadInt(out m_edge);
                    dataBase.ReadInt(out m_loop);
                    dataBase.ReadBoolean(out m_orientation);
                    dataBase.ReadInt(out m_UVCurve);
                    dataBase.ReadInt(out m_nextEU);
                    dataBase.ReadInt(out m_mateNextEU);
                    break;

                case 1: // Point Use
                    dataBase.ReadInt(out m_vertex);
                    dataBase.ReadInt(out m_loop);
                    dataBase.ReadBoolean(out m_orientation);
                    dataBase.ReadInt(out m_UVCurve);
                    break;

                case 2: // Iso Trim
                    dataBase.ReadInt(out m_edge);
                    dataBase.ReadInt(out m_shell);
                    dataBase.ReadBoolean(out m_orientation);
                    dataBase.ReadInt(out m_UVCurve);
                    break;

                case 3: // Surface Singularity
                    dataBase.ReadInt(out m_vertex);
                    dataBase.ReadInt(out m_loop);
                    dataBase.ReadBoolean(out m_orientation);
                    dataBase.ReadInt(out m_UVCurve);
                    break;
            }
        }

        // ATTRIBUTES
        if (lDBVersionNumber > 30)
        {
            // initialize pointer array
            IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
            // Mate attributes again come after the use's own list.
            IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_mateAttributes, dataBase);
        }
    }
}
