using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// A profile that a feature is swept from: its closed planar curves, the plane they were drawn
    /// on, how and along which direction they are swept, and the operation the swept solid applies
    /// to the feature executive's brep.
    /// </summary>
    public class IwFeatureShapeSet
    {
        public IwTArray<IwCurve> m_aProfileCurves;
        public IwAxis2Placement m_sProfilePlane;
        public IwShapeSweepType m_eSweepType;
        public IwVector3d m_sSweepDirection;
        // Where the sweep starts and ends, measured along the direction from the profile plane.
        // When both are zero the sweep runs through the whole box it is built for.
        public double m_dStartDistance;
        public double m_dEndDistance;
        public IwFeatureOperationType m_eFeatureOperation;

        public IwFeatureShapeSet(IwTArray<IwCurve> crProfileCurves, IwAxis2Placement crProfilePlane, IwShapeSweepType eSweepType,
            IwVector3d crSweepDirection, double dStartDistance, double dEndDistance)
        {
            m_aProfileCurves = crProfileCurves;
            m_sProfilePlane = crProfilePlane;
            m_eSweepType = eSweepType;
            m_sSweepDirection = crSweepDirection;
            m_dStartDistance = dStartDistance;
            m_dEndDistance = dEndDistance;
            m_eFeatureOperation = IwFeatureOperationType.CutHoles;
        }
    }
}
