/*
 * Sweeps a stored set of curves into new geometry in a brep's infinite region. The constructor
 * only records the curves, direction, distance, draft angle and cap flag. ExecuteCommandInternal
 * later passes each curve through Copy and hands the results to a linear sweep when the angle is
 * exactly zero, or to a draft sweep otherwise. A distance no larger than the brep tolerance
 * creates nothing, and Update does no work; both return Success.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using static Teltazo.SolidsSharp.Core.IwModelerErrorCodes;


namespace Teltazo.SubCommands
{
    [Serializable]

    [PersistedValueContract("psiw.subcommands.iwextrudesketchnmo", 1)]
    public class IwExtrudeSketchNMO : IwNurbsModelerOperation
    {
        double extrudeDistance;
        double draftingAngle;
        IwVector3d extrudeDirection;
        IwTArray<IwCurve> curves;
        bool capExtrudeEnds;
        public IwExtrudeSketchNMO(IwTArray<IwCurve> curvesToExtrude, IwVector3d direction, double distance, double angle, bool capEnds)
        {
            curves = curvesToExtrude;
            extrudeDirection = direction;
            extrudeDistance = distance;
            draftingAngle = angle;
            capExtrudeEnds = capEnds;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep)
        {
            IwCurve curve = default;

            // The test uses the magnitude, so negative distances sweep too; with a tolerance of
            // 0.001, a distance of -0.0005 skips creation and still returns Success.
            if (Math.Abs(extrudeDistance) > brep.Tolerance)
            {
                IwPrimitiveCreation primitiveCreation = new IwPrimitiveCreation(brep.InfiniteRegion);
                IwTArray<IwCurve> iwCurves = new IwTArray<IwCurve>(curves.Size);
                foreach (IwCurve curveOriginal in curves)
                {
                    curveOriginal.Copy(out curve);
                    iwCurves.Add(curve);
                }
                // The comparison is exact, so any nonzero angle, however small, takes the draft
                // path.
                if (draftingAngle == 0.0)
                {
                    primitiveCreation.CreateLinearSweep(iwCurves, extrudeDirection, extrudeDistance, 1, capExtrudeEnds);
                }
                else
                {
                    primitiveCreation.CreateDraftSweep(iwCurves, extrudeDirection, extrudeDistance, draftingAngle, capExtrudeEnds);
                }
            }
            return IwModelerErrorCodes.Success;

        }

        public override IwModelerErrorCodes Update(IwBrep brep)
        {
            return IwModelerErrorCodes.Success;
        }


    }
}
