/*
 * Serializes a loop record whose layout depends on m_loopType. Type 0 carries a count and a
 * starting index of edge-uses, type 1 carries a single vertex, and any other value writes or reads
 * no type-specific fields at all. After the base IwTopologyData part and this variable part,
 * versions above 30 add three indexed attribute lists in a fixed order: the loop's own list, then
 * the upper and then the lower loop-use list. Each reader picks its branch from the type it has
 * just read, so writer and readers must agree on the type codes and on the field order within each
 * branch.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.IO;
using System.Text;

namespace Teltazo.SolidsSharp.Brep
{
    internal class IwLoopData : IwTopologyData
    {
        internal int m_loopType;
        internal int m_vertex;
        internal int m_startEU;
        internal int m_numEU;
        /// <summary>
        /// Null after construction; the readers fill it only for versions above 30.
        /// </summary>
        internal IwTArray<int> m_loopUseUpperAttributes;
        internal IwTArray<int> m_loopUseLowerAttributes;
        internal IwLoop m_loop;

        internal IwLoopData() : base()
        {
            m_loop = null;
            m_loopUseUpperAttributes = null;
            m_loopUseLowerAttributes = null;
        }

        internal override void WriteToDB(int lDBVersionNumber, IwDatabaseIO dataBase)
        {
            base.WriteToDB(lDBVersionNumber, dataBase);

            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
                StreamWriter outFmcp = dataBase.OutStreamPtr;

                // Any exception raised while writing the ASCII line is caught here, and
                // IwAssert.Fails is called.
                try
                {
                    switch (m_loopType)
                    {
                        case 0:
                            // The edge-use count comes before the start index; for example, a loop
                            // of 4 edge-uses starting at 10 is written as "0 4 10".
                            outFmcp.WriteLine("{0} {1} {2}", m_loopType, m_numEU, m_startEU);
                            break;

                        case 1:
                            // A vertex loop on vertex 7 is written as "1 7".
                            outFmcp.WriteLine("{0} {1}", m_loopType, m_vertex);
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
                // In binary the type value is written inside each case, so for any other type no
                // type value is written either.
                switch (m_loopType)
                {
                    case 0:
                        dataBase.WriteInt(m_loopType);
                        dataBase.WriteInt(m_numEU);
                        dataBase.WriteInt(m_startEU);
                        break;

                    case 1:
                        dataBase.WriteInt(m_loopType);
                        dataBase.WriteInt(m_vertex);
                        break;
                }
            }

            // The order of the three lists matters, because the readers assign them in this same
            // sequence.
            if (lDBVersionNumber > 30)
            {
                IwAttribute.WriteIndexedAttributesToDB(m_attributes, dataBase);
                IwAttribute.WriteIndexedAttributesToDB(m_loopUseUpperAttributes, dataBase);
                IwAttribute.WriteIndexedAttributesToDB(m_loopUseLowerAttributes, dataBase);
            }
        }

        internal void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
        {
            base.ReadFromDB(lDBVersionNumber, dataBase);

            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
                // The leading token is read and dropped before the loop type.
                Convert.ToInt32(dataBase.ReadNextTextToken());
                m_loopType = Convert.ToInt32(dataBase.ReadNextTextToken());

                // For a type other than 0 or 1 no further token is read, so the next data read is
                // the attribute data.
                switch (m_loopType)
                {
                    case 0:
                        m_numEU = Convert.ToInt32(dataBase.ReadNextTextToken());
                        m_startEU = Convert.ToInt32(dataBase.ReadNextTextToken());
                        break;

                    case 1:
                        m_vertex = Convert.ToInt32(dataBase.ReadNextTextToken());
                        break;
                }
            }
            else
            {
                dataBase.ReadInt(out m_loopType);

                switch (m_loopType)
                {
                    case 0:
                        dataBase.ReadInt(out m_numEU);
                        dataBase.ReadInt(out m_startEU);
                        break;

                    case 1:
                        dataBase.ReadInt(out m_vertex);
                        break;
                }
            }

            if (lDBVersionNumber > 30)
            {
                IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
                IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_loopUseUpperAttributes, dataBase);
                IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_loopUseLowerAttributes, dataBase);
            }
        }

        internal void ReadFromDBSMS(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
        {
            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
                Convert.ToInt32(dataBase.ReadNextTextToken());
                // Base data is read after the leading token in this method, unlike in ReadFromDB.
                base.ReadFromDBSMS(lDBVersionNumber, dataBase);
                m_loopType = Convert.ToInt32(dataBase.ReadNextTextToken());

                switch (m_loopType)
                {
                    case 0:
                        m_numEU = Convert.ToInt32(dataBase.ReadNextTextToken());
                        m_startEU = Convert.ToInt32(dataBase.ReadNextTextToken());
                        break;

                    case 1:
                        m_vertex = Convert.ToInt32(dataBase.ReadNextTextToken());
                        break;
                }
            }
            else
            {
                base.ReadFromDBSMS(lDBVersionNumber, dataBase);

                dataBase.ReadInt(out m_loopType);

                switch (m_loopType)
                {
                    case 0:
                        dataBase.ReadInt(out m_numEU);
                        dataBase.ReadInt(out m_startEU);
                        break;

                    case 1:
                        dataBase.ReadInt(out m_vertex);
                        break;
                }
            }

            if (lDBVersionNumber > 30)
            {
                IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
                IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_loopUseUpperAttributes, dataBase);
                IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_loopUseLowerAttributes, dataBase);
            }
        }
    }
}
