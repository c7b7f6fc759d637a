/*
 * Serializes the stored fields of a B-rep edge record to and from an IwDatabaseIO, as ASCII text
 * or binary: tolerance, curve, start and end vertex, primary edge-use, parameter interval and, in
 * newer versions, unique and material ids. Each method lets the IwTopologyData base handle its
 * part of the stream first, then handles the edge fields in one fixed order, then the indexed
 * attribute list when the version is above 30. The set of fields grows with the version number, so
 * writer and readers must apply the same thresholds of 48 and 51 for the stream to stay aligned.
 * ReadFromDBSMS reads a layout that has no material id.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.IO;
using System.Text;

namespace Teltazo.SolidsSharp.Brep
{
    internal class IwEdgeData : IwTopologyData
    {
        internal double m_tol;
        /// <summary>
        /// Stored as two doubles, min then max, and rebuilt with SetMinMax once both have been
        /// read.
        /// </summary>
        internal IwExtent1d m_interval;
        internal int m_curve;
        internal int m_startVertex;
        internal int m_endVertex;
        internal int m_primEU;
        internal int m_uniqueId;
        internal int m_materialId;
        /// <summary>
        /// Cleared in the constructor and never written or read here; only the numeric fields above
        /// go to the stream.
        /// </summary>
        internal IwEdge m_edge;

        internal IwEdgeData() : base()
        {
            m_edge = null;
            m_tol = 0.0;
        }

        internal override void WriteToDB(int lDBVersionNumber, IwDatabaseIO dataBase)
        {
            base.WriteToDB(lDBVersionNumber, dataBase);

            // The interval is split into its bounds because both formats store min and max as
            // separate doubles.
            double min = m_interval.Min;
            double max = m_interval.Max;

            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
                StreamWriter outFmcp = dataBase.OutStreamPtr;

                // ASCII rows have nine fields from version 51, eight for versions 48 to 50 (no
                // material id) and seven before that; for example, version 50 writes tolerance
                // through max plus the unique id. F20 prints doubles in fixed-point form with
                // twenty decimals.
                if (lDBVersionNumber >= 51)
                {
                    outFmcp.WriteLine("{0:F20} {1} {2} {3} {4} {5:F20} {6:F20} {7} {8}", m_tol, m_curve, m_startVertex,
                        m_endVertex, m_primEU, min, max, m_uniqueId, m_materialId);
                }
                else if (lDBVersionNumber >= 48)
                {
                    outFmcp.WriteLine("{0:F20} {1} {2} {3} {4} {5:F20} {6:F20} {7}", m_tol, m_curve, m_startVertex, m_endVertex,
                        m_primEU, min, max, m_uniqueId);
                }
                else
                {
                    outFmcp.WriteLine("{0:F20} {1} {2} {3} {4} {5:F20} {6:F20}", m_tol, m_curve, m_startVertex,
                        m_endVertex, m_primEU, min, max);
                }
            }
            else
            {
                dataBase.WriteDouble(m_tol);
                dataBase.WriteInt(m_curve);
                dataBase.WriteInt(m_startVertex);
                dataBase.WriteInt(m_endVertex);
                dataBase.WriteInt(m_primEU);
                dataBase.WriteDouble(min);
                dataBase.WriteDouble(max);

                // Binary records grow the same way, with the unique id from 48 and the material id
                // from 51, both appended after the interval bounds.
                if (lDBVersionNumber >= 48)
                {
                    dataBase.WriteInt(m_uniqueId);
                }

                if (lDBVersionNumber >= 51)
                {
                    dataBase.WriteInt(m_materialId);
                }
            }

            // Attributes are stored only above version 30, so a version-30 record ends with the
            // interval.
            if (lDBVersionNumber > 30)
            {
                IwAttribute.WriteIndexedAttributesToDB(m_attributes, dataBase);
            }
        }

        internal void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
        {
            base.ReadFromDB(lDBVersionNumber, dataBase);

            Double min = 0.0;
            Double max = 0.0;

            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
                // The first ASCII token after the base data is read and its value dropped; it must
                // still be consumed so that the next token read is the tolerance.
                Convert.ToInt32(dataBase.ReadNextTextToken());
                m_tol = Convert.ToDouble(dataBase.ReadNextTextToken());
                m_curve = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_startVertex = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_endVertex = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_primEU = Convert.ToInt32(dataBase.ReadNextTextToken());
                min = Convert.ToDouble(dataBase.ReadNextTextToken());
                max = Convert.ToDouble(dataBase.ReadNextTextToken());

                if (lDBVersionNumber >= 48)
                {
                    m_uniqueId = Convert.ToInt32(dataBase.ReadNextTextToken());
                }

                // Before version 51 there is no material-id token, so the field is set to 0
                // instead of being read.
                m_materialId = (lDBVersionNumber >= 51) ? Convert.ToInt32(dataBase.ReadNextTextToken()) : 0;
            }
            else
            {
                dataBase.ReadDouble(out m_tol);
                dataBase.ReadInt(out m_curve);
                dataBase.ReadInt(out m_startVertex);
                dataBase.ReadInt(out m_endVertex);
                dataBase.ReadInt(out m_primEU);
                dataBase.ReadDouble(out min);
                dataBase.ReadDouble(out max);

                if (lDBVersionNumber >= 48)
                {
                    dataBase.ReadInt(out m_uniqueId);
                }

                if (lDBVersionNumber >= 51)
                {
                    dataBase.ReadInt(out m_materialId);
                }
                else
                {
                    m_materialId = 0;

                }
            }

            // The bounds are read into locals and applied together once both are known.
            m_interval.SetMinMax(min, max);

            if (lDBVersionNumber > 30)
            {
                IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
            }
        }

        internal void ReadFromDBSMS(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
        {
            Double min = 0.0;
            Double max = 0.0;

            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
                // In ASCII the leading token is consumed before the base reader runs, which is the
                // reverse of ReadFromDB; in binary the base reader runs first.
                Convert.ToInt32(dataBase.ReadNextTextToken());
                base.ReadFromDBSMS(lDBVersionNumber, dataBase);

                m_tol = Convert.ToDouble(dataBase.ReadNextTextToken());
                m_curve = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_startVertex = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_endVertex = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_primEU = Convert.ToInt32(dataBase.ReadNextTextToken());
                min = Convert.ToDouble(dataBase.ReadNextTextToken());
                max = Convert.ToDouble(dataBase.ReadNextTextToken());

                // This layout has no material-id field at any version, so m_materialId keeps
                // whatever value it already had.
                if (lDBVersionNumber >= 48)
                {
                    m_uniqueId = Convert.ToInt32(dataBase.ReadNextTextToken());
                }
            }
            else
            {
                base.ReadFromDBSMS(lDBVersionNumber, dataBase);

                dataBase.ReadDouble(out m_tol);
                dataBase.ReadInt(out m_curve);
                dataBase.ReadInt(out m_startVertex);
                dataBase.ReadInt(out m_endVertex);
                dataBase.ReadInt(out m_primEU);
                dataBase.ReadDouble(out min);
                dataBase.ReadDouble(out max);

                if (lDBVersionNumber >= 48)
                {
                    dataBase.ReadInt(out m_uniqueId);
                }
            }

            m_interval.SetMinMax(min, max);

            if (lDBVersionNumber > 30)
            {
                IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
            }
        }
    }
}
