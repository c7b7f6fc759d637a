/*
 * Describes an edge end for the constructor's SetLimits: m_lType 1 holds a curve parameter, 0 a 3D
 * point, and 2 a UV point stored as x, y with z zero.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Brep
{
    public class IwVertexNode
    {
        public int m_lType;
        public double m_dParameter;
        public IwVector3d m_vPoint;

        public IwVertexNode(double dParameter)
        {
            m_lType = 1;
            m_dParameter = dParameter;
            m_vPoint = new IwVector3d(0.0, 0.0, 0.0);
        }

        public IwVertexNode(IwVector3d cr3DPoint)
        {
            m_lType = 0;
            m_dParameter = 0.0;
            m_vPoint = new IwVector3d(cr3DPoint);
        }

        public IwVertexNode(IwVector2d crUVPoint)
        {
            m_lType = 2;
            m_dParameter = 0.0;
            m_vPoint = new IwVector3d(crUVPoint.x, crUVPoint.y, 0.0);
        }
    }
}
