/*
 * Serializes subdivision-surface records to and from an IwDatabaseIO in one fixed field order.
 * WriteToDB emits the control mesh, then the optional meshes and brep, then the names, feature id,
 * settings, optional tweakers and local bounding box. ReadFromDB consumes the same sequence into a
 * new instance. Each optional member is preceded by an int presence flag. WriteToStream prefixes a
 * list of records with its count, and ReadFromStram and ReadFromFile read that count and then that
 * many records, returning null when the database cannot be opened.
 */
using System;
using System.IO;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Holds one subdivision body's persisted state. The order used in WriteToDB and ReadFromDB is the
/// stored layout, so adding or reordering a field must change both methods in exactly the same way.
/// </summary>
[Serializable]
class SubDDataStream
{
    internal IwPolyBrep m_controlMesh;
    internal IwMesh? m_refMesh;
    internal IwBrep? m_constraintBrep;
    internal string m_name;
    internal string m_fileName;
    /// <summary>
    /// Kept as bytes but written as an int array; on read each int is cast back to byte, so only
    /// values 0 to 255 round-trip unchanged.
    /// </summary>
    internal byte[] m_featurePid;
    internal double m_transparency;
    internal bool m_usingSymmetry;
    internal bool m_bothSidesOfSymmetry;
    internal IwAxis2Placement m_symmetryPlane;
    internal int m_solidworksFeatureType;
    internal int m_subdivisionType;
    internal int m_displayMode;
    internal bool m_hideFaces;
    internal bool m_hideEdges;
    internal bool m_hideVertices;
    internal int m_subdConversionQuality;
    internal IwSubdivisionTweakerVersion2? m_lodTweaker;
    internal IwSubdivisionTweakerVersion2? m_refMeshTweaker;
    internal int m_manualSubdivisionLevels;
    internal int m_manualFinerSubdivisionLevels;
    internal int m_shrinkWrapLevels;
    internal bool m_shrinkWrapShowColors;
    internal bool m_shrinkWrapAutoSmoothing;
    internal bool m_shrinkWrapCurvatureGrouping;
    internal int m_subdConversionType;
    internal int m_vertexAdjustment;
    internal int m_postProcess;
    /// <summary>
    /// Persisted as its Min and Max vectors and rebuilt with the IwExtent3d constructor on read.
    /// </summary>
    internal IwExtent3d m_localBBox;
    internal bool m_drawOverReferenceMesh;
    /// <summary>
    /// Leaves every field at its default; ReadFromDB fills them one by one.
    /// </summary>
    internal SubDDataStream()
    {

    }

    /// <summary>
    /// Writes fields in the exact order ReadFromDB reads them; if the two disagree, every later
    /// field is read from the wrong position.
    /// </summary>
    internal void WriteToDB(IwDatabaseIO sDB)
    {
        SubDDataStream data = this;
        data.m_controlMesh.WriteToDB(sDB);
        // Presence flag: 0 means absent; 1 means a mesh follows, written at IwMesh.CurrentVersion.
        if (data.m_refMesh == null)
        {
            sDB.WriteInt(0);
        }
        else
        {
            sDB.WriteInt(1);
            data.m_refMesh.WriteToDB(IwMesh.CurrentVersion, sDB);
        }

        if (data.m_constraintBrep == null)
        {
            sDB.WriteInt(0);
        }
        else
        {
            sDB.WriteInt(1);
            data.m_constraintBrep.WriteToDB(sDB);
        }

        // A null name is written with a character count of 0.
        int numberChars = 0;
        if (data.m_name != null)
        {
            numberChars = data.m_name.Length;
        }
        sDB.ABWriteString(numberChars, data.m_name);

        int fileNameChars = 0;
        if (data.m_fileName != null)
        {
            fileNameChars = data.m_fileName.Length;
        }

        sDB.ABWriteString(fileNameChars, data.m_fileName);

        // Each byte is widened to an int so the id can go through WriteIntArray; ReadFromDB
        // narrows them back.
        IwTArray<int> pid = new IwTArray<int>();
        for (int i = 0; i < m_featurePid.Length; i++)
        {
            pid.Add(m_featurePid[i]);
        }
        sDB.WriteIntArray(pid);

        sDB.WriteDouble(data.m_transparency);
        sDB.WriteBoolean(data.m_usingSymmetry);
        sDB.WriteBoolean(data.m_bothSidesOfSymmetry);
        sDB.ABWriteAxis2Placement(data.m_symmetryPlane);
        sDB.WriteInt(data.m_solidworksFeatureType);
        sDB.WriteInt(data.m_subdivisionType);
        sDB.WriteBoolean(data.m_hideFaces);
        sDB.WriteBoolean(data.m_hideEdges);
        sDB.WriteBoolean(data.m_hideVertices);
        // Display mode follows the three hide flags here and in ReadFromDB, not the field
        // declaration order.
        sDB.WriteInt(data.m_displayMode);
        sDB.WriteInt(data.m_subdConversionQuality);

        // Same 0/1 presence flag scheme as the reference mesh and constraint brep.
        if(m_lodTweaker == null)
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
        sDB.WriteBoolean(data.m_shrinkWrapShowColors);
        sDB.WriteBoolean(data.m_shrinkWrapAutoSmoothing);
        sDB.WriteBoolean(data.m_shrinkWrapCurvatureGrouping);

        sDB.WriteInt(data.m_subdConversionType);
        sDB.WriteInt(data.m_vertexAdjustment);
        sDB.WriteInt(data.m_postProcess);

        // The extent is stored as two vectors, minimum corner first.
        sDB.WriteIwVector3d(m_localBBox.Min);
        sDB.WriteIwVector3d(m_localBBox.Max);

        sDB.WriteBoolean(data.m_drawOverReferenceMesh);
    }

    /// <summary>
    /// Builds a new instance by reading fields in the order WriteToDB wrote them, so the database
    /// must be positioned at the start of a record.
    /// </summary>
    internal static SubDDataStream ReadFromDB(IwDatabaseIO sDB)
    {
        SubDDataStream subDStream = new SubDDataStream();
        subDStream.m_controlMesh = IwPolyBrep.ReadFromDB(sDB);

        int hasRefMesh;
        sDB.ReadInt(out hasRefMesh);
        // Any nonzero flag counts as present here.
        if (hasRefMesh == 0)
        {
            subDStream.m_refMesh = null;
        }
        else
        {
            IwMesh refMesh = new IwMesh();
            refMesh.ReadFromDB(1, sDB);
            subDStream.m_refMesh = refMesh;
        }

        int hasConstraintBrep = 0;
        sDB.ReadInt(out hasConstraintBrep);
        if(hasConstraintBrep == 0)
        {
            subDStream.m_constraintBrep = null;
        }
        else
        {
            IwBrep constraintBrep = IwBrep.ReadFromDB(sDB);
            subDStream.m_constraintBrep = constraintBrep;
        }

        int numberChars;
        string data;
        // The returned character count is not used; only the string is kept.
        sDB.ABReadString(out numberChars, out data);
        subDStream.m_name = data;

        sDB.ABReadString(out numberChars, out data);
        subDStream.m_fileName = data;

        // Each int is narrowed with a byte cast that keeps its low 8 bits; for example, 300 would
        // become 44.
        IwTArray<int> pid = sDB.ReadIntArray(false);
        subDStream.m_featurePid = new byte[pid.Size];
        for (int i = 0; i < pid.Size; i++)
        {
            subDStream.m_featurePid[i] = (byte)pid[i];
        }
        double transparency;
        sDB.ReadDouble(out transparency);
        subDStream.m_transparency = transparency;
        sDB.ReadBoolean(out subDStream.m_usingSymmetry);
        sDB.ReadBoolean(out subDStream.m_bothSidesOfSymmetry);
        sDB.ABReadAxis2Placement(out subDStream.m_symmetryPlane);
        sDB.ReadInt(out subDStream.m_solidworksFeatureType);
        sDB.ReadInt(out subDStream.m_subdivisionType);
        sDB.ReadBoolean(out subDStream.m_hideFaces);
        sDB.ReadBoolean(out subDStream.m_hideEdges);
        sDB.ReadBoolean(out subDStream.m_hideVertices);
        sDB.ReadInt(out subDStream.m_displayMode);
        sDB.ReadInt(out subDStream.m_subdConversionQuality);

        int hasLodTweaker;
        sDB.ReadInt(out hasLodTweaker);
        // Only a flag of exactly 1 reads a tweaker; any other value leaves it null.
        if(hasLodTweaker == 1)
        {
            subDStream.m_lodTweaker = IwSubdivisionTweakerVersion2.ReadFromDB(sDB);
        }
        else
        {
            subDStream.m_lodTweaker = null;
        }

        int hasRefMeshTweaker;
        sDB.ReadInt(out hasRefMeshTweaker);
        if (hasRefMeshTweaker == 1)
        {
            subDStream.m_refMeshTweaker = IwSubdivisionTweakerVersion2.ReadFromDB(sDB);
        }
        else
        {
            subDStream.m_refMeshTweaker = null;
        }

        sDB.ReadInt(out subDStream.m_manualSubdivisionLevels);
        sDB.ReadInt(out subDStream.m_manualFinerSubdivisionLevels);
        sDB.ReadInt(out subDStream.m_shrinkWrapLevels);
        sDB.ReadBoolean(out subDStream.m_shrinkWrapShowColors);
        sDB.ReadBoolean(out subDStream.m_shrinkWrapAutoSmoothing);
        sDB.ReadBoolean(out subDStream.m_shrinkWrapCurvatureGrouping);

        sDB.ReadInt(out subDStream.m_subdConversionType);
        sDB.ReadInt(out subDStream.m_vertexAdjustment);
        sDB.ReadInt(out subDStream.m_postProcess);

        IwVector3d minLocalBBox;
        IwVector3d maxLocalBBox;
        sDB.ReadIwVector3d(out minLocalBBox);
        sDB.ReadIwVector3d(out maxLocalBBox);
        // Rebuilds the extent from the two stored corners.
        subDStream.m_localBBox = new IwExtent3d(minLocalBBox,maxLocalBBox);

        sDB.ReadBoolean(out subDStream.m_drawOverReferenceMesh);

        return subDStream;
    }

    /// <summary>
    /// Writes the record count as an int, then each record in array order, which is the layout
    /// ReadFromStram and ReadFromFile expect.
    /// </summary>
    internal static void WriteToStream(IwTArray<SubDDataStream> subdStreams, MemoryStream stream)
    {
        IwDatabaseIO outDB = null;
        try
        {
            outDB = new IwDatabaseIO(IwIOType.WriteToDatabase, stream);
        }
        catch
        {
            IwAssert.Message("Error opening stream");
            IwAssert.Fails();
        }

        int numSubdivReps = subdStreams.Size;
        outDB.WriteInt(numSubdivReps);
        for (int i = 0; i < numSubdivReps; i++)
        {
            subdStreams[i].WriteToDB(outDB);
        }
    }

    /// <summary>
    /// Reads a count and then that many records from data laid out by WriteToStream. Returns null
    /// if the database cannot be opened, and a count of 0 or less yields an empty array.
    /// </summary>
    internal static IwTArray<SubDDataStream>? ReadFromStram(MemoryStream stream)
    {
        IwDatabaseIO sDB = null;
        try
        {
            sDB = new IwDatabaseIO(IwIOType.ReadFromDatabase, stream);
        }
        catch
        {
            IwAssert.Message("Error opening file.");
            IwAssert.Fails();
            return null;
        }

        IwTArray<SubDDataStream> subDStreams = new IwTArray<SubDDataStream>();

        int numSubds;
        sDB.ReadInt(out numSubds);
        for (int i = 0; i < numSubds; i++)
        {
            SubDDataStream data = ReadFromDB(sDB);
            subDStreams.Add(data);
        }

        return subDStreams;
    }
    /// <summary>
    /// Same layout and result as ReadFromStram, but read from a binary file.
    /// </summary>
    internal static IwTArray<SubDDataStream>? ReadFromFile(string fileName)
    {
        IwDatabaseIO sDB = null;
        try
        {
            sDB = new IwDatabaseIO(fileName,IwFileType.BinaryFileType, IwIOType.ReadFromDatabase, false);
        }
        catch
        {
            IwAssert.Message("Error opening file.");
            IwAssert.Fails();
            return null;
        }
        // The file is closed when this method returns or throws.
        using IwDatabaseIO openFile = sDB;

        IwTArray<SubDDataStream> subDStreams = new IwTArray<SubDDataStream>();

        int numSubds;
        sDB.ReadInt(out numSubds);
        for (int i = 0; i < numSubds; i++)
        {
            SubDDataStream data = ReadFromDB(sDB);
            subDStreams.Add(data);
        }

        return subDStreams;
    }
}
