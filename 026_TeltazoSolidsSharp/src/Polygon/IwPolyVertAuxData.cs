/*
 * Vertex data that adds a UV pair, a color and a UV-plus-occlusion vector to the normal and
 * integer value of its base.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    [System.Serializable()]
    public class IwPolyVertAuxData : IwPolyVertNormal
    {
        public IwVector2d m_vUV;
        public IwVector3d m_vColor;
        /// <summary>UV in x and y, ambient occlusion in z.</summary>
        public IwVector3d m_UVA;

        public IwPolyVertAuxData()
        { }

        /// <summary>
        /// Copies every field directly but starts with zero users, like the base copy constructor.
        /// </summary>
        public IwPolyVertAuxData(IwPolyVertAuxData crPVAuxData)
        {
            this.m_lNumUsers = 0;
            this.m_lLongValue = crPVAuxData.m_lLongValue;
            this.m_vNormal = crPVAuxData.m_vNormal;
            this.m_vUV = crPVAuxData.m_vUV;
            this.m_vColor = crPVAuxData.m_vColor;
            this.m_UVA = crPVAuxData.m_UVA;
        }

    }
}
