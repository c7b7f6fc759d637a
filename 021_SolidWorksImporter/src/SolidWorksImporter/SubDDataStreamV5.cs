/*
 * Defines the on-disk layout of one SubD object's settings. The format is simply the fixed order
 * of writes in WriteToDB, and ReadFromDB reads the same fields back in the same order. Each
 * optional object is preceded by an int flag, where 0 means absent. WriteToStream writes a count
 * followed by that many records. ReadFromStram and ReadFromFile read the count and then call
 * ReadFromDB once per record.
 */
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System.Linq;

namespace SolidWorksImporter
{
    public class SubDDataStreamV5
    {
        /// <summary>
        /// The control mesh is written first and has no presence flag, so it must be set before
        /// WriteToDB is called.
        /// </summary>
        public IwPolyBrep m_controlMesh;
        public IwMesh m_refMesh;
        public IwBrep m_constraintBrep;
        public string m_name;
        public string m_fileName;
        /// <summary>
        /// Stored in the file as one int per byte, not as raw bytes.
        /// </summary>
        public byte[] m_featurePid;
        public double m_transparency;

        public IwBrepTags m_newTagMap;
        public bool m_usingSymmetry;
        public bool m_bothSidesOfSymmetry;
        public IwAxis2Placement m_symmetryPlane;
        public int m_solidworksFeatureType;
        public int m_subdivisionType;
        public int m_displayMode;
        public bool m_hideFaces;
        public bool m_hideEdges;
        public bool m_hideVertices;
        public int m_subdConversionQuality;
        public IwSubdivisionTweakerVersion2 m_lodTweaker;
        public IwSubdivisionTweakerVersion2 m_refMeshTweaker;
        public int m_manualSubdivisionLevels;
        public int m_manualFinerSubdivisionLevels;
        public int m_shrinkWrapLevels;
        public bool m_shrinkWrapShowColors;
        public bool m_shrinkWrapAutoSmoothing;
        public bool m_shrinkWrapCurvatureGrouping;
        public int m_subdConversionType;
        public int m_vertexAdjustment;
        public int m_postProcess;
        public IwExtent3d m_localBBox;
        public bool m_drawOverReferenceMesh;

        /// <summary>
        /// The order of writes in this method is the file format. Any field added, removed or moved
        /// here must be changed the same way in ReadFromDB, or every field after it will be read
        /// wrongly.
        /// </summary>
        public void WriteToDB(IwDatabaseIO sDB)
        {
            SubDDataStreamV5 stream = this;
            stream.m_controlMesh.WriteToDB(sDB);

            //Write if optional mesh exists or not
            if (stream.m_refMesh == null)
            {
                sDB.WriteInt(0);
            }
            else
            {
                sDB.WriteInt(1);
                stream.m_refMesh.WriteToDB(IwMesh.CurrentVersion, sDB);
            }
            if (stream.m_constraintBrep == null)
            {
                sDB.WriteInt(0);
            }
            else
            {
                sDB.WriteInt(1);
                stream.m_constraintBrep.WriteToDB(sDB);
            }

            // A null name is written with length 0, so it is stored the same way as an empty
            // string.
            int nameLength = 0;
            if (stream.m_name != null)
                nameLength = stream.m_name.Length;
            sDB.ABWriteString(nameLength, stream.m_name);

            int filenameLength = 0;
            if (stream.m_fileName != null)
                filenameLength = stream.m_fileName.Length;
            sDB.ABWriteString(filenameLength, stream.m_fileName);

            // Widens each byte to an int. Example: a 16-byte id is written as a 16-element int
            // array, and ReadFromDB casts each element back to byte.
            IwTArray<int> tempArray = new IwTArray<int>();
            for (int i = 0; i < m_featurePid.Length; i++)
            {
                tempArray.Add((int)m_featurePid[i]);
            }
            sDB.WriteIntArray(tempArray);
            sDB.WriteDouble(stream.m_transparency);

            if (stream.m_newTagMap == null)
            {
                sDB.WriteInt(0);
            }
            else
            {
                sDB.WriteInt(1);
                stream.m_newTagMap.WriteToDB(sDB);
            }

            sDB.WriteBoolean(stream.m_usingSymmetry);
            sDB.WriteBoolean(stream.m_bothSidesOfSymmetry);
            sDB.ABWriteAxis2Placement(stream.m_symmetryPlane);
            sDB.WriteInt(stream.m_solidworksFeatureType);
            sDB.WriteInt(stream.m_subdivisionType);
            // The hide flags are written before m_displayMode, even though the fields are declared
            // in a different order. Only this write order counts for the format.
            sDB.WriteBoolean(stream.m_hideFaces);
            sDB.WriteBoolean(stream.m_hideEdges);
            sDB.WriteBoolean(stream.m_hideVertices);
            sDB.WriteInt(stream.m_displayMode);
            sDB.WriteInt(stream.m_subdConversionQuality);

            // The two tweakers use the same 0/1 presence flag as the meshes and the tag map.
            if (m_lodTweaker == null)
            {
                sDB.WriteInt(0);
            }
            else
            {
                sDB.WriteInt(1);
                m_lodTweaker.WriteToDB(sDB);
            }
            if (m_refMeshTweaker == null)
            {
                sDB.WriteInt(0);
            }
            else
            {
                sDB.WriteInt(1);
                m_refMeshTweaker.WriteToDB(sDB);
            }

            sDB.WriteInt(m_manualSubdivisionLevels);
            sDB.WriteInt(m_manualFinerSubdivisionLevels);
            sDB.WriteInt(m_shrinkWrapLevels);
            sDB.WriteBoolean(stream.m_shrinkWrapShowColors);
            sDB.WriteBoolean(stream.m_shrinkWrapAutoSmoothing);
            sDB.WriteBoolean(stream.m_shrinkWrapCurvatureGrouping);
            sDB.WriteInt(stream.m_subdConversionType);
            sDB.WriteInt(stream.m_vertexAdjustment);
            sDB.WriteInt(stream.m_postProcess);
            // The bounding box is stored as two vectors, minimum then maximum. ReadFromDB rebuilds
            // the extent from them.
            sDB.WriteIwVector3d(this.m_localBBox.Min);
            sDB.WriteIwVector3d(this.m_localBBox.Max);
            sDB.WriteBoolean(stream.m_drawOverReferenceMesh);
        }

        /// <summary>
        /// Builds a new instance from the reader's current position. The flags for the reference
        /// mesh, constraint brep and tag map treat 0 as absent and any other value as present. The
        /// two tweaker flags treat only 1 as present.
        /// </summary>
        public static SubDDataStreamV5 ReadFromDB(IwDatabaseIO sDB)
        {
            SubDDataStreamV5 stream = new SubDDataStreamV5();

            stream.m_controlMesh = IwPolyBrep.ReadFromDB(sDB);

            int inputCheck;
            sDB.ReadInt(out inputCheck);
            if (inputCheck == 0)
            {
                stream.m_refMesh = null;
            }
            else
            {
                IwMesh mesh = new IwMesh();
                mesh.ReadFromDB(1, sDB);
                stream.m_refMesh = mesh;
            }

            sDB.ReadInt(out inputCheck);
            if (inputCheck == 0)
            {
                stream.m_constraintBrep = null;
            }
            else
            {
                IwBrep brep = IwBrep.ReadFromDB(sDB);
                stream.m_constraintBrep = brep;
            }

            int nameLength;
            string name;
            // The length that was read is discarded and only the string is kept.
            sDB.ABReadString(out nameLength, out name);
            stream.m_name = name;

            int filenameLength;
            string filename;
            sDB.ABReadString(out filenameLength, out filename);
            stream.m_fileName = filename;

            IwTArray<int> tempArray = sDB.ReadIntArray();
            stream.m_featurePid = new byte[tempArray.Size];
            for (int i = 0; i < tempArray.Size; i++)
            {
                // Each stored int is narrowed to a byte, reversing the widening done in WriteToDB.
                stream.m_featurePid[i] = (byte)tempArray[i];
            }

            double tempTransparency;
            sDB.ReadDouble(out tempTransparency);
            stream.m_transparency = tempTransparency;

            int tagMapCheck;
            sDB.ReadInt(out tagMapCheck);
            if (tagMapCheck == 0)
            {
                stream.m_newTagMap = null;
            }
            else
            {
                stream.m_newTagMap = IwBrepTags.ReadFromDB(sDB);
            }

            // Values are read directly into the fields through ref and out, in exactly the order
            // WriteToDB wrote them.
            sDB.ReadBoolean( ref stream.m_usingSymmetry );
            sDB.ReadBoolean( ref stream.m_bothSidesOfSymmetry );
            sDB.ABReadAxis2Placement( ref stream.m_symmetryPlane );
            sDB.ReadInt( out stream.m_solidworksFeatureType );
            sDB.ReadInt( out stream.m_subdivisionType );
            sDB.ReadBoolean( ref stream.m_hideFaces );
            sDB.ReadBoolean( ref stream.m_hideEdges );
            sDB.ReadBoolean( ref stream.m_hideVertices );
            sDB.ReadInt( out stream.m_displayMode );
            sDB.ReadInt( out stream.m_subdConversionQuality );

            int inputExists;
            sDB.ReadInt( out inputExists );
            if (inputExists == 1)
            {
                stream.m_lodTweaker = IwSubdivisionTweakerVersion2.ReadFromDB( sDB );
            }
            else
            {
                stream.m_lodTweaker = null;
            }
            int input2Exists;
            sDB.ReadInt( out input2Exists );
            if (input2Exists == 1)
            {
                stream.m_refMeshTweaker = IwSubdivisionTweakerVersion2.ReadFromDB( sDB );
            }
            else
            {
                stream.m_refMeshTweaker = null;
            }

            sDB.ReadInt( out stream.m_manualSubdivisionLevels );
            sDB.ReadInt( out stream.m_manualFinerSubdivisionLevels );
            sDB.ReadInt( out stream.m_shrinkWrapLevels );
            sDB.ReadBoolean( ref stream.m_shrinkWrapShowColors );
            sDB.ReadBoolean( ref stream.m_shrinkWrapAutoSmoothing );
            sDB.ReadBoolean( ref stream.m_shrinkWrapCurvatureGrouping );
            sDB.ReadInt( out stream.m_subdConversionType );
            sDB.ReadInt( out stream.m_vertexAdjustment );
            sDB.ReadInt( out stream.m_postProcess );
            IwVector3d vec1 = new IwVector3d();
            IwVector3d vec2 = new IwVector3d();
            sDB.ReadIwVector3d( ref vec1 );
            sDB.ReadIwVector3d( ref vec2 );
            stream.m_localBBox = new IwExtent3d( vec1, vec2 );
            sDB.ReadBoolean( ref stream.m_drawOverReferenceMesh );
            return stream;
        }

        /// <summary>
        /// Writes a count prefix, then each record in array order. An empty array produces just the
        /// count 0. A failure to open the writer is reported through IwAssert.
        /// </summary>
        public static void WriteToStream(IwTArray<SubDDataStreamV5> subdStreams, ChunkedMemoryStream stream)
        {
            IwDatabaseIO streamIO = null;
            try
            {
                streamIO = new IwDatabaseIO(IwIOType.WriteOnly, stream);
            }
            catch
            {
                IwAssert.Message("Error opening stream");
                IwAssert.Fails();
            }
            int numSubds = subdStreams.Size;

            streamIO.WriteInt(numSubds);

            for (int i = 0; i < numSubds; i++)
            {
                subdStreams[i].WriteToDB(streamIO);
            }
        }

        /// <summary>
        /// Returns null if the reader cannot be opened. Otherwise it reads the count and then that
        /// many records, so a count of 0 gives an empty array.
        /// </summary>
        public static IwTArray<SubDDataStreamV5> ReadFromStram(ChunkedMemoryStream stream)
        {
            IwDatabaseIO streamIO = null;
            try
            {
                streamIO = new IwDatabaseIO(IwIOType.ReadOnly, stream);
            }
            catch
            {
                IwAssert.Message("Error opening file.");
                IwAssert.Fails();
                return null;
            }

            IwTArray<SubDDataStreamV5> subdStreams = new IwTArray<SubDDataStreamV5>();

            int numSubds;
            streamIO.ReadInt(out numSubds);

            for (int i = 0; i < numSubds; i++)
            {
                SubDDataStreamV5 tempSubDStream = ReadFromDB(streamIO);
                subdStreams.Add(tempSubDStream);
            }

            return subdStreams;
        }

        /// <summary>
        /// Reads the same count-plus-records layout from a native file. The finally block disposes
        /// the reader, if it is disposable, whether the read succeeds or throws.
        /// </summary>
        public static IwTArray<SubDDataStreamV5> ReadFromFile(string fileName)
        {
            IwDatabaseIO streamIO = null;
            try
            {
                streamIO = new IwDatabaseIO(fileName, IwFileType.Native, IwIOType.ReadOnly, false);
            }
            catch
            {
                IwAssert.Message("Error opening file.");
                IwAssert.Fails();
                return null;
            }

            try
            {
                IwTArray<SubDDataStreamV5> subdStreams = new IwTArray<SubDDataStreamV5>();

                int numSubds;
                streamIO.ReadInt(out numSubds);

                for (int i = 0; i < numSubds; i++)
                {
                    SubDDataStreamV5 tempSubDStream = ReadFromDB(streamIO);
                    subdStreams.Add(tempSubDStream);
                }

                return subdStreams;
            }
            finally
            {
                (streamIO as System.IDisposable)?.Dispose();
            }
        }
    }
}
