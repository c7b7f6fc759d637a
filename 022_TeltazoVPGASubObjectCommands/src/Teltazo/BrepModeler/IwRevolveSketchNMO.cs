/*
 * Sweeps a set of curves around an axis through a point into the brep's infinite region,
 * optionally capping the ends. The angle and capping are normalized once, at construction.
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
    public class IwRevolveSketchNMO : IwNurbsModelerOperation
    {
        double revolveAngle;
        bool capEnds;
        IwVector3d revolveAxis;
        IwVector3d revolvePoint;
        IwTArray<IwCurve> curves;

        public IwRevolveSketchNMO(IwTArray<IwCurve> curvesToRevolve, IwVector3d axis, IwVector3d point,
            double angleDegrees, bool capEnds)
        {
            curves = curvesToRevolve;
            revolveAxis = axis;
            revolvePoint = point;
            revolveAngle = angleDegrees;
            this.capEnds = capEnds;

            // A negative angle becomes the same turn in the other direction: -90 about +Z is
            // stored as 90 about -Z.
            if (revolveAngle < 0)
            {
                revolveAxis *= -1;
                revolveAngle *= -1;
            }

            // This check runs after normalizing, so -360 also lands here; at 0 or 360, capping is
            // turned off whatever the caller asked for.
            if (revolveAngle == 360 || revolveAngle == 0)
                this.capEnds = false; 
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep)
        {
            IwPrimitiveCreation primCreation = new IwPrimitiveCreation(brep.InfiniteRegion);
            // The stored curves are passed to the sweep directly, not copied.
            primCreation.CreateRotationalSweep(curves, revolvePoint, revolveAxis, revolveAngle, 1, capEnds);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwBrep brep)
        {
            return IwModelerErrorCodes.Success;
        }

    }
}
