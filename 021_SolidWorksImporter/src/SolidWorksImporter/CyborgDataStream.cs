/*
 * Holds a ChunkedMemoryStream that is either passed in or built from a platform context. For a
 * context, one new SubDDataStream is made for each child of the graphic object container, and the
 * array is written to the stream with BinaryFormatter. Both constructors are private.
 */
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsApplications;
using Teltazo.OpenGL;
using System.Runtime.Serialization.Formatters.Binary;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGABrepCmdModes;

namespace SolidWorksImporter
{
    public class CyborgDataStream
    {
        ChunkedMemoryStream m_memoryStream;
        PlatformContext m_pc;

        CyborgDataStream(ChunkedMemoryStream stream)
        {
            m_memoryStream = stream;
            m_pc = null;
        }

        CyborgDataStream(PlatformContext pc)
        {
            m_pc = pc;
            m_memoryStream = null;
            CreateStreamFromContext();
        }

        void CreateStreamFromContext()
        {
            IwTArray<SubDDataStream> dataStreams = new IwTArray<SubDDataStream>();
            try
            {
                var bodyCont = m_pc.GraphicObjContainer as Node;
                foreach (var child in bodyCont.Children)
                {
                    // Throws if a child is not a VPGASubDObject.
                    var obj = (VPGASubDObject)child;
                    SubDDataStream stream = new SubDDataStream();
                    dataStreams.Add(stream);
                }
            }
            finally
            {

                m_memoryStream = new ChunkedMemoryStream();
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(m_memoryStream, dataStreams);
                m_memoryStream.Flush();
            }
        }

        void CreateContextsFromStream()
        {
            
        }	
    }
}
