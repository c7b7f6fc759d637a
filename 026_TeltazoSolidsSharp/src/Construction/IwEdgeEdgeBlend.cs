/*
 * Holds the option set for an edge-to-edge blend as public fields on a [Serializable] class, with
 * defaults assigned in the constructor and no behavior of its own.
 */
using System;

namespace Teltazo.SolidsSharp.Construction
{
    [Serializable]
    public class IwEdgeEdgeBlend
    {
        /// <summary>
        /// Not assigned in the constructor, so it keeps the default value of its type.
        /// </summary>
        public IwSurfaceInterpolationType m_eSurfaceInterpolation;

        public bool m_skipSyncronizations;

        // Blend type
        public int m_blendType;

        // Approximation tolerance
        public double m_approximationTol;

        // Angle tolerance
        public double m_angleTol;

        // Crosscurve usage
        public int m_railUsage;

        // Blendscale
        public double m_blendScale;

        // Blend direction angle
        public double m_angleEdge1;
        public double m_angleEdge2;

        // Blend control strengths
        public double m_strengthEdge1;
        public double m_strengthEdge2;

        // Two-sided blend
        public bool m_twoSidedBlend;
        public double m_twoSidedMiddleBulge;
        public double m_twoSidedStartSize;
        public double m_twoSidedEnsize;

        // Prevent inflection blend
        public bool m_preventInflection;

        public IwEdgeEdgeBlend()
        {
            m_skipSyncronizations = false;
            // Blend type and rail usage are stored as plain ints cast from IwSpineBlendType and
            // IwSpineCrossCurveUsage, so any int can be stored in them, including values with no
            // enum member.
            m_blendType = (int)IwSpineBlendType.IwSpineBlend_SmoothTransition;
            m_approximationTol = 0.0;
            m_angleTol = 2.0;
            m_railUsage = (int)IwSpineCrossCurveUsage.IwSpineBlend_CombineCurveUsage;
            m_blendScale = 1.0;
            m_angleEdge1 = 0.0;
            m_angleEdge2 = 0.0;
            m_strengthEdge1 = 1.0;
            m_strengthEdge2 = 1.0;
            m_twoSidedBlend = false;
            m_twoSidedMiddleBulge = 0.0;
            m_twoSidedStartSize = 10.0;
            m_twoSidedEnsize = 10.0;
            m_preventInflection = false;
        }
    }
}
