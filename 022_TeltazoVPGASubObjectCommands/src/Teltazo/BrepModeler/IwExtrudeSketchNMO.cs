/*
 * Builds a swept solid from a set of sketch curves into the brep's infinite region. It makes a
 * straight extrusion along a direction, or a drafted one when an angle is given, and can cap the
 * ends. All parameters are captured at construction and serialized with the operation.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Construction;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.BrepModeler
{
    [Serializable]
    public class IwExtrudeSketchNMO : IwNurbsModelerOperation
    {
        double extrudeDistance;
        double draftingAngle;
        IwVector3d extrudeDirection;
        IwTArray<IwCurve> curves;
        bool capEnds;

        public IwExtrudeSketchNMO(IwTArray<IwCurve> curvesToExtrude, IwVector3d direction, double distance,
            double angle, bool capEnds)
        {
            curves = curvesToExtrude;
            extrudeDirection = direction;
            extrudeDistance = distance;
            draftingAngle = angle;
            this.capEnds = capEnds;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep)
        {
            // A distance within tolerance in either direction does nothing and still reports
            // Success. For example, with tolerance 0.001 and distance -5, the check |-5| > 0.001
            // passes, so a sweep of -5 runs.
            if (Math.Abs(extrudeDistance) > brep.Tolerance)
            {
                IwPrimitiveCreation primCreation = new IwPrimitiveCreation(brep.InfiniteRegion);
                IwTArray<IwCurve> unsweepCurves = new IwTArray<IwCurve>(curves.Size);

                IwCurve copiedCurve = null;
                // The sweep receives copies collected in a new array, not the stored curves.
                foreach (IwCurve crv in curves)
                {
                    crv.Copy(ref copiedCurve);
                    unsweepCurves.Add(copiedCurve);
                }

                // Only an angle of exactly 0.0 selects the linear sweep; any other value, however
                // small, goes to the draft sweep.
                if (draftingAngle == 0.0)
                    primCreation.CreateLinearSweep(unsweepCurves, extrudeDirection, extrudeDistance, 1, capEnds);
                else
                    primCreation.CreateDraftSweep(unsweepCurves, extrudeDirection, extrudeDistance, draftingAngle, capEnds);
            }

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwBrep brep)
        {
            return IwModelerErrorCodes.Success;
        }

    }
}
