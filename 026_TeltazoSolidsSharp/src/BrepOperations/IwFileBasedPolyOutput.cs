using System;
using Teltazo.SolidsSharp.Core;
using System.IO;


namespace Teltazo.SolidsSharp.BrepOperations
{
    // Summary:
    //     An output callback class that outputs the incoming polygonal data to a file.
    //     
    //
    // Remarks:
    //     This is intended to be the base class for all callback classes that output mesh data
    //     to physical files. The file type is selectable upon construction.
    //     
    public class IwFileBasedPolyOutput : IwPolygonOutputCallback, IDisposable
    {
        // Summary:
        //     The database to which data is output to file.
        //     
        protected IwDatabaseIO m_dataBase;
        //
        // Summary:
        //     Counts the number of surfaces during a piecemeal export.
        //     
        protected long m_lSurfaceCounter;
        //
        // Summary:
        //     The requested output file type.
        //     
        protected IwFileType m_eFileType;
        //
        // Summary:
        //     Counts the total number of vertices exported during the current export.
        //     This is used for VRML files for VRML indexing.
        //     
        protected long m_lTotalVertices;
        //
        // Summary:
        //     Counts the total number of normals exported during the current export.
        //     This is used for VRML files for VRML indexing.
        //     
        protected long m_lTotalNormals;
        //
        // Summary:
        //     Counts the total number of UVs exported during the current export. This is
        //     used for VRML files for VRML indexing.
        //     
        protected long m_lTotalUVs;
        //
        // Summary:
        //     The name of the output file
        //     
        protected string m_pOutputFileName;

        // Summary:
        //     Constructor for the class.
        //
        // Parameters:
        //   memStream:
        //     the output stream to use
        //
        //   eType:
        //     The file type to create.
        //
        //   rbFailure:
        //     Bool indicating success or failure.To
        //     check the state of this object after running this ctor, you may also refer
        //     to IsValidAndReadyForWriting.
        public IwFileBasedPolyOutput(MemoryStream memStream, IwFileType eType, out bool rbFailure)
        {
            // This constructor never sets m_pOutputFileName, so it stays null for in-memory
            // output.
            m_eFileType = eType;

            StreamWriter stream = new StreamWriter(memStream);
            m_dataBase = new IwDatabaseIO(stream);
            m_dataBase.WritesPlainText = true;
            // The output type is always TriangleMesh, whatever file type was chosen.
            m_eOutputType = IwPolygonOutputType.TriangleMesh;
            rbFailure = false;
            // The object is still built when the writer is not ready; callers must check rbFailure
            // before sending polygons.
            if (!m_dataBase.IsValidAndReadyForWriting())
            {
                rbFailure = true;
                return;
            }
        }

        //
        // Summary:
        //     Constructor of class.
        //     
        //
        // Parameters:
        //   cOutputFileName:
        //     The name of the output file to create.
        //
        //   eType:
        //     The file type to create.
        //
        //   createNewFile:
        //     bool indicating whether or not to create a new file
        //
        //   rbFailure:
        //     Bool indicating success or failure.To
        //     check the state of this object after running this ctor, you may also refer
        //     to IsValidAndReadyForWriting.
        public IwFileBasedPolyOutput(String cOutputFileName, IwFileType eType, bool createNewFile, out bool rbFailure)
        {
            m_pOutputFileName = cOutputFileName;
            m_eFileType = eType;
            m_dataBase = new IwDatabaseIO(cOutputFileName, eType, IwIOType.WriteToDatabase, createNewFile);
            // The polygon files (OBJ, MTL, STL) are plain text, not a database of records.
            m_dataBase.WritesPlainText = true;
            m_eOutputType = IwPolygonOutputType.TriangleMesh;
            rbFailure = false;
            // As in the stream constructor, a failed open only sets rbFailure, so callers must
            // check it before writing.
            if (!m_dataBase.IsValidAndReadyForWriting())
            {
                rbFailure = true;
                return;
            }
        }

        // Summary:
        //     Gets the database
        //
        // Return Values:
        //     An object of type IwDatabaseIO
        public IwDatabaseIO DataBase
        {
            get { return m_dataBase; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The database is released only on an explicit Dispose; with disposing false nothing
            // is done.
            if (disposing)
            {
                // Null here means the writer was already released, for example by
                // CompletedPolygonOutput.
                if (m_dataBase != null)
                {
                    m_dataBase.Dispose();
                }
            }
        }

        // Summary:
        //     Performs any necessary clean up when all surfaces have been processed and
        //     all callbacks have been completed.
        public override void CompletedPolygonOutput()
        {
            // Closing and releasing here leaves DataBase null afterwards, so call this only once
            // per instance and don't use DataBase after it.
            m_dataBase.CloseFile();
            m_dataBase.Dispose();
            // With the field cleared, a later Dispose skips the database, so it is never released
            // twice.
            m_dataBase = null;
        }
    }
}
