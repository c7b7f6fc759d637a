using System;
using System.Text;
using A;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// Per-patch bookkeeping kept beside each tree node; analytic and subdivided patches look up a
    /// node's UV domain through the aux index stored in that node.
    /// </summary>
    public struct IwAuxDataRef
    {
        public int                                      m_lPatchIndex;                      // Index of Patch this aux data corresponds to
        public IwSrfParamType                           m_eSplitDir;                        // Split direction that created this patch
        public bool                                     m_bIsMarked;                        // True if this patch has already been visited in a tree search
        public IwNodeClassType                          m_eNodeClass;
        public IwAObject                                m_pFace;
        public IwSurface                                m_pSurface;                         // Surface used in subpatch, can be an analytic surface.
        public bool                                     m_bChordHeightSatisfied;            // True if Patch has met Chord height criteria.
        public bool                                     m_bAngleTolSatisfied;               // True if Patch has met Max Normal Angle Deflection criteria.
        public IwExtent2d                               m_sUVDomain;
        public int                                      m_lVertexList;                      // list of indices for the subpatch's polygon
        public int                                      m_lCurveList;                       // list of indices for the subpatch's foi curves
        public int                                      m_lUserInt;

        public override string ToString()
        {
            // To string is used to output this structure in the debugger data visualizer
            StringBuilder strBuilder = new StringBuilder();
            // The format string comes from ac.ij and is not spelled out here; only the patch index
            // is passed to it.
            strBuilder.AppendFormat(ac.ij(9838), m_lPatchIndex);
            // Patches without a surface print only the index line, so the debugger view never
            // throws on a null surface.
            if (m_pSurface != null)
            {
                string surfaceString = m_pSurface.ToString();
                strBuilder.AppendLine(surfaceString);
            }
            return strBuilder.ToString();
        }
    }
}
