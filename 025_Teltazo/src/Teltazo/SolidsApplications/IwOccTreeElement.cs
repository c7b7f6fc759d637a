/*
 * Pairs a mesh face index with the face's bounding extent; the constructor stores both values
 * exactly as passed, without checking them.
 */
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using static Teltazo.SolidsSharp.Core.TessellatedTriangle;

namespace Teltazo.SolidsApplications
{
    public class IwOccTreeElement
    {
        public IwExtent3d m_sBBox;

        public int m_meshFaceIndex;

        public IwOccTreeElement(int faceIndex, IwExtent3d faceBox)
        {
            m_sBBox = faceBox;
            m_meshFaceIndex = faceIndex; 
        }

    }
}
