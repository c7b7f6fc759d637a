using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Builds features on a brep from shape sets: each profile is swept into a solid (the kernel's
    /// linear sweep), whose faces are tagged with the feature's GUID, and the solid is applied to
    /// the brep by the shape set's operation (the kernel's boolean).
    /// </summary>
    public class IwFeatureExecutive
    {
        private IwBrep m_pBrep;
        private Guid m_gFeatureGUID;
        private IwTArray<IwFeatureShapeSet> m_aShapeSets = new IwTArray<IwFeatureShapeSet>();

        /// <summary>pBrep is the brep the features apply to (it may be null when only the swept
        /// solids are built); gFeatureGUID names the feature in the tags of its faces.</summary>
        public IwFeatureExecutive(IwBrep pBrep, Guid gFeatureGUID)
        {
            m_pBrep = pBrep;
            m_gFeatureGUID = gFeatureGUID;
        }

        public void AddShapeSet(IwFeatureShapeSet pShapeSet)
        {
            IwAssert.NotNull(pShapeSet);
            m_aShapeSets.Add(pShapeSet);
        }

        /// <summary>
        /// Sweeps the profile of crShapeSet (one of this executive's shape sets) along its
        /// direction far enough to pass through the whole of crBox (or between its start and end
        /// distances, where they are given). With bApplyToBrep the swept solid is applied to the
        /// executive's brep by the shape set's operation and rpResult is the changed brep (the
        /// executive's brep itself); otherwise rpResult is the swept solid. bCapEnds closes the
        /// sweep with the profile at both ends. rpResult is null when nothing could be built.
        /// </summary>
        public void BuildSweepThroughBox(double dTolerance, IwExtent3d crBox, IwFeatureShapeSet crShapeSet, bool bApplyToBrep,
            bool bCapEnds, ref IwBrep rpResult)
        {
            rpResult = null;
            IwAssert.IsTrue(m_aShapeSets.DoesContainElement(crShapeSet));
            if (crShapeSet.m_eSweepType != IwShapeSweepType.Parallel || crShapeSet.m_aProfileCurves == null
                || crShapeSet.m_aProfileCurves.Size == 0)
            {
                IwAssert.Fails();
                return;
            }
            IwVector3d sDirection = crShapeSet.m_sSweepDirection;
            if (sDirection.Length() < 1e-12)
            {
                IwAssert.Fails();
                return;
            }
            sDirection.Unitize();

            // Distances along the direction from the profile plane: those of the profile itself
            // and those of the box; the sweep runs from where the profile's far side meets the
            // box's near side to where its near side leaves the box's far side.
            IwVector3d sPlaneOrigin = crShapeSet.m_sProfilePlane.Origin;
            IwExtent3d sProfileBox = new IwExtent3d();
            sProfileBox.Init();
            for (int i = 0; i < crShapeSet.m_aProfileCurves.Size; i++)
            {
                IwExtent3d sCurveBox = new IwExtent3d();
                IwCurve pCurve = crShapeSet.m_aProfileCurves[i];
                pCurve.CalculateBoundingBox(pCurve.NaturalInterval, ref sCurveBox);
                sProfileBox.Union(sCurveBox, ref sProfileBox);
            }
            DistanceRange(sProfileBox, sPlaneOrigin, sDirection, out double dProfileMin, out double dProfileMax);
            double dStart, dEnd;
            if (crShapeSet.m_dStartDistance != 0.0 || crShapeSet.m_dEndDistance != 0.0)
            {
                dStart = crShapeSet.m_dStartDistance;
                dEnd = crShapeSet.m_dEndDistance;
            }
            else
            {
                DistanceRange(crBox, sPlaneOrigin, sDirection, out double dBoxMin, out double dBoxMax);
                // A hundredth of the box's size more at either end, so that the sweep's end faces
                // lie clear of the box's faces.
                double dMargin = 0.01 * crBox.DiagonalVector.Length() + dTolerance;
                dStart = dBoxMin - dProfileMax - dMargin;
                dEnd = dBoxMax - dProfileMin + dMargin;
            }
            if (dEnd - dStart <= dTolerance)
            {
                IwAssert.Fails();
                return;
            }

            // The profile moved to the start of the sweep.
            IwAxis2Placement sToStart = new IwAxis2Placement(dStart * sDirection);
            IwTArray<IwCurve> aCurves = new IwTArray<IwCurve>();
            for (int i = 0; i < crShapeSet.m_aProfileCurves.Size; i++)
            {
                crShapeSet.m_aProfileCurves[i].Copy(out IwCurve pCopy);
                pCopy.Transform(sToStart);
                aCurves.Add(pCopy);
            }

            IwBrep pSweep = new IwBrep();
            pSweep.SetTolerance(dTolerance, false);
            new IwPrimitiveCreation(pSweep.InfiniteRegion).CreateLinearSweep(aCurves, sDirection, dEnd - dStart, 1, bCapEnds);
            if (pSweep.GetFaces().Size == 0)
            {
                pSweep.Dispose();
                return;
            }
            TagFeatureFaces(pSweep);

            if (!bApplyToBrep)
            {
                rpResult = pSweep;
                return;
            }
            if (m_pBrep == null || crShapeSet.m_eFeatureOperation != IwFeatureOperationType.CutHoles)
            {
                IwAssert.Fails();
                pSweep.Dispose();
                return;
            }
            // The angular tolerance of the boolean, 20 degrees, as the pattern commands use.
            using (IwMerge pMerge = new IwMerge(m_pBrep, pSweep, dTolerance, (20d / 180d) * Math.PI))
            {
                pMerge.ManifoldBoolean(IwBooleanOperationType.Difference, out rpResult);
            }
        }

        // The least and greatest distance of the corners of crBox from crOrigin along crDirection.
        private static void DistanceRange(IwExtent3d crBox, IwVector3d crOrigin, IwVector3d crDirection, out double rdMin,
            out double rdMax)
        {
            rdMin = double.MaxValue;
            rdMax = -double.MaxValue;
            for (int i = 0; i < 8; i++)
            {
                IwVector3d sCorner = crBox.Evaluate((i & 1) != 0 ? 1.0 : 0.0, (i & 2) != 0 ? 1.0 : 0.0, (i & 4) != 0 ? 1.0 : 0.0);
                double d = (sCorner - crOrigin).Dot(crDirection);
                rdMin = Math.Min(rdMin, d);
                rdMax = Math.Max(rdMax, d);
            }
        }

        // Tags each face of the swept solid with the feature's GUID (ordinal: the face's 1-based index).
        private void TagFeatureFaces(IwBrep pSweep)
        {
            IwTArray<IwFace> aFaces = new IwTArray<IwFace>();
            pSweep.GetFaces(aFaces);
            for (int i = 0; i < aFaces.Size; i++)
            {
                aFaces[i].AddAttribute(new IwTagAttribute(IwTagAttribute.TypeTag.CreatedBy, m_gFeatureGUID, i + 1));
            }
        }
    }
}
