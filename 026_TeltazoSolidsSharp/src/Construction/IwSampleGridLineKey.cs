/*
 * Value key that names one sampled grid line by its u index, its v index and the parameter
 * direction the line runs in.
 */
namespace Teltazo.SolidsSharp.Construction
{
    internal struct IwSampleGridLineKey
    {
        public int m_iUIndex;
        public int m_iVIndex;
        public Teltazo.SolidsSharp.Surface.IwSrfParamType m_eDirection;
        public IwSampleGridLineKey(int iUIndex, int iVIndex, Teltazo.SolidsSharp.Surface.IwSrfParamType eDirection)
        {
            this.m_iUIndex = iUIndex;
            this.m_iVIndex = iVIndex;
            this.m_eDirection = eDirection;
        }
    }
}
