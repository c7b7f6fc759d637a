/*
 * Serializes a B-rep face record through an IwDatabaseIO in ASCII or binary form: tolerance,
 * surface, start loop, loop count, natural-trimming flag, UV domain and, from version 48, unique
 * and material ids. Each method lets the IwTopologyData base handle its part first, then the face
 * fields, then the indexed attributes for versions above 30. The two formats order the fields
 * differently: ASCII puts the scalar fields on one line and the UV domain on the next, while
 * binary writes the four domain bounds first. ReadFromDBSMS reads a variant with a unique id but
 * no material id.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.IO;
using System.Text;

namespace Teltazo.SolidsSharp.Brep
{
    internal class IwFaceData : IwTopologyData
    {
        internal double m_tol;
        internal int m_surface;
        internal int m_startLoop;
        internal int m_numLoops;
        internal IwExtent2d m_UVDomain;
        internal bool m_naturalTrimming;
        internal int m_uniqueId;
        internal int m_materialId;
        /// <summary>
        /// Cleared in the constructor and not part of the stored record.
        /// </summary>
        internal IwFace m_face;

        internal IwFaceData() : base()
        {
            m_face = null;
            m_tol = 0.0;
            m_materialId = 0;
        }

        internal override void WriteToDB(int lDBVersionNumber, IwDatabaseIO dataBase)
        {
            base.WriteToDB(lDBVersionNumber, dataBase);

            IwVector2d min = m_UVDomain.Min;
            IwVector2d max = m_UVDomain.Max;

            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
                StreamWriter outFmcp = dataBase.OutStreamPtr;

                // ASCII stores the flag as 1 for true and 0 for false.
                int j = 0;
                if (m_naturalTrimming)
                {
                    j = 1;
                }

                // From version 48 the first ASCII line gains the unique and material ids, giving
                // seven fields instead of five.
                if (lDBVersionNumber >= 48)
                {
                    outFmcp.WriteLine("{0:F20} {1} {2} {3} {4} {5} {6}", m_tol, m_surface, m_startLoop, 
                        m_numLoops, j, m_uniqueId, m_materialId);
                }
                else
                {
                    outFmcp.WriteLine("{0:F20} {1} {2} {3} {4}", m_tol, m_surface, m_startLoop, m_numLoops, j);
                }

                // The domain is written as min.x, max.x, min.y, max.y, so the bounds are grouped
                // per axis, not per corner.
                outFmcp.WriteLine("{0:F20} {1:F20} {2:F20} {3:F20}", min.x, max.x, min.y, max.y);
            }
            else
            {
                // In binary the domain comes first, ahead of the tolerance, and both readers
                // follow this order exactly.
                dataBase.WriteDouble(min.x);
                dataBase.WriteDouble(max.x);
                dataBase.WriteDouble(min.y);
                dataBase.WriteDouble(max.y);
                dataBase.WriteDouble(m_tol);
                dataBase.WriteInt(m_surface);
                dataBase.WriteInt(m_startLoop);
                dataBase.WriteInt(m_numLoops);
                dataBase.WriteBoolean(m_naturalTrimming);

                // Both ids start at the same version, so binary records below 48 end their face
                // fields with the flag.
                if (lDBVersionNumber >= 48)
                {
                    dataBase.WriteInt(m_uniqueId);
                    dataBase.WriteInt(m_materialId);
                }
            }

            if (lDBVersionNumber > 30)
            {
                IwAttribute.WriteIndexedAttributesToDB(m_attributes, dataBase);
            }
        }

        internal void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
        {
            base.ReadFromDB(lDBVersionNumber, dataBase);

            IwVector2d min = new IwVector2d();
            IwVector2d max = new IwVector2d();

            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
                // The leading token after the base data is consumed and ignored so that the next
                // token read is the tolerance.
                Convert.ToInt32(dataBase.ReadNextTextToken());
                m_tol = Convert.ToDouble(dataBase.ReadNextTextToken());
                m_surface = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_startLoop = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_numLoops = Convert.ToInt32(dataBase.ReadNextTextToken());
                int j = Convert.ToInt32(dataBase.ReadNextTextToken());

                // Only the token 1 means true; 0 or any other value, such as 2, gives false.
                m_naturalTrimming = (j == 1);

                // Below version 48 neither id is read, so both keep their current values, which is
                // 0 for the material id of a freshly constructed object.
                if (lDBVersionNumber >= 48)
                {
                    m_uniqueId = Convert.ToInt32(dataBase.ReadNextTextToken());
                    m_materialId = Convert.ToInt32(dataBase.ReadNextTextToken());
                }

                min.x = Convert.ToDouble(dataBase.ReadNextTextToken());
                max.x = Convert.ToDouble(dataBase.ReadNextTextToken());
                min.y = Convert.ToDouble(dataBase.ReadNextTextToken());
                max.y = Convert.ToDouble(dataBase.ReadNextTextToken());
            }
            else
            {
                dataBase.ReadDouble(out min.x);
                dataBase.ReadDouble(out max.x);
                dataBase.ReadDouble(out min.y);
                dataBase.ReadDouble(out max.y);
                dataBase.ReadDouble(out m_tol);
                dataBase.ReadInt(out m_surface);
                dataBase.ReadInt(out m_startLoop);
                dataBase.ReadInt(out m_numLoops);
                dataBase.ReadBoolean(out m_naturalTrimming);

                if (lDBVersionNumber >= 48)
                {
                    dataBase.ReadInt(out m_uniqueId);
                    dataBase.ReadInt(out m_materialId);
                }
            }

            // min and max are filled one component at a time, then applied as a single domain.
            m_UVDomain.SetMinMax(min, max);

            if (lDBVersionNumber > 30)
            {
                IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
            }
        }

        internal void ReadFromDBSMS(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
        {
            IwVector2d min = new IwVector2d();
            IwVector2d max = new IwVector2d();

            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
                Convert.ToInt32(dataBase.ReadNextTextToken());
                // Base data is read after the leading token here, which is the opposite order from
                // ReadFromDB.
                base.ReadFromDBSMS(lDBVersionNumber, dataBase);

                m_tol = Convert.ToDouble(dataBase.ReadNextTextToken());
                m_surface = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_startLoop = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_numLoops = Convert.ToInt32(dataBase.ReadNextTextToken());
                int j = Convert.ToInt32(dataBase.ReadNextTextToken());

                m_naturalTrimming = (j == 1);

                // This format carries only the unique id and no material-id token, so its ASCII
                // line is one token shorter than the one ReadFromDB reads for the same version.
                if (lDBVersionNumber >= 48)
                {
                    m_uniqueId = Convert.ToInt32(dataBase.ReadNextTextToken());
                }

                min.x = Convert.ToDouble(dataBase.ReadNextTextToken());
                max.x = Convert.ToDouble(dataBase.ReadNextTextToken());
                min.y = Convert.ToDouble(dataBase.ReadNextTextToken());
                max.y = Convert.ToDouble(dataBase.ReadNextTextToken());
            }
            else
            {
                base.ReadFromDBSMS(lDBVersionNumber, dataBase);

                dataBase.ReadDouble(out min.x);
                dataBase.ReadDouble(out max.x);
                dataBase.ReadDouble(out min.y);
                dataBase.ReadDouble(out max.y);
                dataBase.ReadDouble(out m_tol);
                dataBase.ReadInt(out m_surface);
                dataBase.ReadInt(out m_startLoop);
                dataBase.ReadInt(out m_numLoops);
                dataBase.ReadBoolean(out m_naturalTrimming);

                // The binary variant likewise stops after the unique id.
                if (lDBVersionNumber >= 48)
                {
                    dataBase.ReadInt(out m_uniqueId);
                }
            }

            m_UVDomain.SetMinMax(min, max);

            if (lDBVersionNumber > 30)
            {
                IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
            }
        }
    }
}
