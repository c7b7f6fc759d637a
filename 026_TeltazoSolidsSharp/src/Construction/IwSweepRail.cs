using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// One rail of a surface sweep: the rail curve, its optional derivative (sliding) surface,
    /// how the profile turns along it, the morph applied where swept profiles meet it, and the
    /// part of the profile it drives. The backward interval runs across the profile from the
    /// previous rail up to this rail's crossing parameter, the forward interval from it on to
    /// the next rail.
    /// </summary>
    public class IwSweepRail
    {
        internal IwBSplineCurve m_pCurve;
        internal IwSurface m_pDerivSurface;
        internal IwRailRotationType m_eRotationType;
        internal IwVector3d m_vRotationAxis;
        internal int m_lMorphType;
        internal int m_lMorphControlPoints;
        internal int m_lMorphFallOff;
        internal double m_dMorphStrength;
        internal int m_lRailUsage;
        IwExtent1d m_vBackwardIvl;
        IwExtent1d m_vForwardIvl;

        // Rotation-minimizing frame samples along the rail (parameter, point, tangent, normal).
        const int NUMBER_FRAME_SAMPLES = 64;
        double[] m_adFrameParams;
        IwVector3d[] m_avFramePoints, m_avFrameTangents, m_avFrameNormals;

        public IwSweepRail(IwBSplineCurve pCurve, IwSurface pDerivSurface, IwRailRotationType eRotationType, IwVector3d crRotationAxis,
            IwExtent1d crBackwardIvl, IwExtent1d crForwardIvl)
        {
            m_pCurve = pCurve;
            m_pDerivSurface = pDerivSurface;
            m_eRotationType = eRotationType;
            m_vRotationAxis = crRotationAxis;
            m_vBackwardIvl = crBackwardIvl;
            m_vForwardIvl = crForwardIvl;
            m_dMorphStrength = 1.0;
            ComputeFrames();
        }

        public IwBSplineCurve Curve => m_pCurve;

        /// <summary>Profile interval from the previous rail to this rail; Max is where this rail crosses the profile.</summary>
        public IwExtent1d GetBackwardInterval() { return m_vBackwardIvl; }

        /// <summary>Profile interval from this rail to the next one; Min is where this rail crosses the profile.</summary>
        public IwExtent1d GetForwardInterval() { return m_vForwardIvl; }

        public void EvaluatePoint(double dParameter, out IwVector3d rPoint)
        {
            m_pCurve.EvaluatePoint(m_pCurve.NaturalInterval.ClampValue(dParameter), out rPoint);
        }

        public IwVector3d EvaluateTangent(double dParameter)
        {
            IwVector3d[] aPD = new IwVector3d[2];
            m_pCurve.Evaluate(m_pCurve.NaturalInterval.ClampValue(dParameter), 1, true, aPD);
            IwVector3d vT = aPD[1];
            vT.UnitizeIfNonZero();
            return vT;
        }

        /// <summary>
        /// Frame of the rail at a parameter: origin on the rail, X along the tangent, Y the normal
        /// chosen by the rotation type (derivative surface normal, rotation axis, rotation
        /// minimizing normal, or fixed global axes when there is no rotation).
        /// </summary>
        public IwAxis2Placement GetFrame(double dParameter)
        {
            IwVector3d vPoint;
            EvaluatePoint(dParameter, out vPoint);
            if (m_eRotationType == IwRailRotationType.NoRotation)
            {
                return new IwAxis2Placement(vPoint);
            }
            IwVector3d vT = EvaluateTangent(dParameter);
            IwVector3d vN = new IwVector3d();
            bool bHaveNormal = false;
            if (m_pDerivSurface != null)
            {
                IwVector2d vUV;
                m_pDerivSurface.DropPoint(vPoint, out vUV);
                IwVector3d vSrfPoint;
                m_pDerivSurface.EvaluateNormal(vUV, true, true, out vSrfPoint, out vN);
                bHaveNormal = OrthogonalizeTo(vT, ref vN);
            }
            else if (m_eRotationType == IwRailRotationType.UseRotationAxis)
            {
                vN = m_vRotationAxis;
                bHaveNormal = OrthogonalizeTo(vT, ref vN);
            }
            if (!bHaveNormal)
            {
                vN = RotationMinimizingNormal(dParameter, vPoint, vT);
            }
            return new IwAxis2Placement(vPoint, vT, vN);
        }

        static bool OrthogonalizeTo(IwVector3d crT, ref IwVector3d rN)
        {
            rN = rN - crT * rN.Dot(crT);
            if (rN.Length() < 1.0e-9)
            {
                return false;
            }
            rN.Unitize();
            return true;
        }

        void ComputeFrames()
        {
            IwExtent1d ivl = m_pCurve.NaturalInterval;
            m_adFrameParams = new double[NUMBER_FRAME_SAMPLES + 1];
            m_avFramePoints = new IwVector3d[NUMBER_FRAME_SAMPLES + 1];
            m_avFrameTangents = new IwVector3d[NUMBER_FRAME_SAMPLES + 1];
            m_avFrameNormals = new IwVector3d[NUMBER_FRAME_SAMPLES + 1];
            for (int i = 0; i <= NUMBER_FRAME_SAMPLES; i++)
            {
                double t = ivl.Evaluate((double)i / NUMBER_FRAME_SAMPLES);
                m_adFrameParams[i] = t;
                m_pCurve.EvaluatePoint(t, out m_avFramePoints[i]);
                m_avFrameTangents[i] = EvaluateTangent(t);
                if (i == 0)
                {
                    m_avFrameNormals[0] = new IwAxis2Placement(m_avFramePoints[0], m_avFrameTangents[0]).XAxis;
                }
                else
                {
                    m_avFrameNormals[i] = DoubleReflect(m_avFramePoints[i - 1], m_avFrameTangents[i - 1], m_avFrameNormals[i - 1], m_avFramePoints[i], m_avFrameTangents[i]);
                }
            }
        }

        IwVector3d RotationMinimizingNormal(double dParameter, IwVector3d crPoint, IwVector3d crTangent)
        {
            int i = 0;
            while (i < NUMBER_FRAME_SAMPLES - 1 && m_adFrameParams[i + 1] <= dParameter)
            {
                i++;
            }
            return DoubleReflect(m_avFramePoints[i], m_avFrameTangents[i], m_avFrameNormals[i], crPoint, crTangent);
        }

        /// <summary>Carries a normal from one rail point to the next by the double reflection rule.</summary>
        static IwVector3d DoubleReflect(IwVector3d r0, IwVector3d t0, IwVector3d n0, IwVector3d r1, IwVector3d t1)
        {
            IwVector3d v1 = r1 - r0;
            double c1 = v1.Dot(v1);
            IwVector3d nL = n0, tL = t0;
            if (c1 > 1.0e-24)
            {
                nL = n0 - v1 * (2.0 / c1 * v1.Dot(n0));
                tL = t0 - v1 * (2.0 / c1 * v1.Dot(t0));
            }
            IwVector3d v2 = t1 - tL;
            double c2 = v2.Dot(v2);
            IwVector3d n1 = c2 > 1.0e-24 ? nL - v2 * (2.0 / c2 * v2.Dot(nL)) : nL;
            if (!OrthogonalizeTo(t1, ref n1))
            {
                n1 = new IwAxis2Placement(r1, t1).XAxis;
            }
            return n1;
        }
    }
}
