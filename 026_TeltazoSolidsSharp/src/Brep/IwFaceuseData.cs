/*
 * Serializes a face-use record, a face number plus an orientation flag, through an IwDatabaseIO as
 * ASCII text or binary. The base IwTopologyData part comes first, and indexed attributes follow
 * for versions above 30. WriteToDB and ReadFromDB are paired; ReadFromDBSMS reads the same fields
 * but consumes the leading ASCII token before calling the base reader.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.IO;
using System.Text;

namespace Teltazo.SolidsSharp.Brep
{
    internal class IwFaceuseData : IwTopologyData
    {
        internal int m_face;
        internal bool m_orientation;

        internal IwFaceuseData() : base()
        { }

        internal override void WriteToDB(int lDBVersionNumber, IwDatabaseIO dataBase)
        {
            base.WriteToDB(lDBVersionNumber, dataBase);

            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
                StreamWriter outFmcp = dataBase.OutStreamPtr;

                // The flag is written as 1 or 0 on one text line, after the face number.
                int j = 0;
                if (m_orientation)
                {
                    j = 1;
                }

                outFmcp.WriteLine("{0} {1}", m_face, j);
            }
            else
            {
                dataBase.WriteInt(m_face);
                dataBase.WriteBoolean(m_orientation);
            }

            if (lDBVersionNumber > 30)
            {
                IwAttribute.WriteIndexedAttributesToDB(m_attributes, dataBase);
            }
        }

        internal void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
        {
            base.ReadFromDB(lDBVersionNumber, dataBase);

            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
                // This token is read and discarded so that the face number is the next token
                // consumed.
                Convert.ToInt32(dataBase.ReadNextTextToken());
                m_face = Convert.ToInt32(dataBase.ReadNextTextToken());
                int enumAsInt = Convert.ToInt32(dataBase.ReadNextTextToken());

                // Only 1 gives true, so any other stored number reads back as false.
                m_orientation = (enumAsInt == 1);
            }
            else
            {
                dataBase.ReadInt(out m_face);
                dataBase.ReadBoolean(out m_orientation);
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
                Convert.ToInt32(dataBase.ReadNextTextToken());
                base.ReadFromDBSMS(lDBVersionNumber, dataBase);
                m_face = Convert.ToInt32(dataBase.ReadNextTextToken());
                int enumAsInt = Convert.ToInt32(dataBase.ReadNextTextToken());

                m_orientation = (enumAsInt == 1);
            }
            else
            {
                base.ReadFromDBSMS(lDBVersionNumber, dataBase);

                dataBase.ReadInt(out m_face);
                dataBase.ReadBoolean(out m_orientation);
            }

            if (lDBVersionNumber > 30)
            {
                IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
            }
        }
    }
}
