/*
 * Stores one traced point as a list node: its curve parameter, fixed-size vector arrays for 3D, uv
 * and surface values, a deviation, a point type and user slots.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Construction
{
    public class IwTracePnt : IwTListNode  
    {
        public double m_dCurveParameter;

        public IwVector3d[] m_v3DCurvePV = new IwVector3d[3];
        public IwVector2d[] m_vUVCurvePV = new IwVector2d[3];
        public IwVector3d[,] m_vSurfacePV = new IwVector3d[3,3];

        public double m_dDeviation;

        public IwTracePointType m_ePointType;
        public int m_lUserLong;

        public double m_dUserDouble1;
        public double m_dUserDouble2;

        public IwTracePnt()
        {
        }
    }
}
