using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>
    /// Pairs a mesh face index with its bounding box so spatial searches can test boxes before
    /// faces.
    /// </summary>
    class IwOccTreeElement
    {
        internal IwExtent3d m_boundingBox;      // extent of the mesh face
        internal int m_meshFaceIndex;       // index of the face in the mesh

        internal IwOccTreeElement(int faceIndex, IwExtent3d faceBox)
        {
            // The box is stored as passed; no check ties it to the face at faceIndex.
            m_boundingBox = faceBox;
            m_meshFaceIndex = faceIndex;
        }
    }
}
