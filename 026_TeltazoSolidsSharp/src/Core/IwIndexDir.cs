using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// A segment of a point grid: the grid position (UIndex, VIndex) of its first point and the
    /// parameter direction in which it runs to the next point.
    /// </summary>
    public struct IwIndexDir
    {
        public int UIndex;

        public int VIndex;

        public IwSrfParamType ParamType;

        public IwIndexDir(int uIndex, int vIndex, IwSrfParamType paramType)
        {
            UIndex = uIndex;
            VIndex = vIndex;
            ParamType = paramType;
        }
    }
}
