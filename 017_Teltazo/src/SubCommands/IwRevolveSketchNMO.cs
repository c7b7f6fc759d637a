/*
 * Sweeps a set of curves around an axis, between a start angle and an end angle, into a brep. The
 * constructor turns the two angles into a positive span and reverses the axis when the end lies
 * below the start. Execution sweeps that span from the curves' own position and then rotates the
 * brep by the start angle. When exactly two curve ends lie on the axis, a tagged line joining them
 * is added to the curves before the sweep.
 */
using System;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Construction;

namespace Teltazo.SubCommands
{
    [Serializable()]
    [PersistedValueContract("psiw.subcommands.iwrevolvesketchnmo", 1)]
    public class IwRevolveSketchNMO : IwNurbsModelerOperation
    {
        double endRevolveAngle;
        double startRevolveAngle;
        double totalRevolveAngle;
        bool capEnds;

        IwVector3d revolveAxis;
        IwVector3d revolvePoint;
        IwTArray<IwCurve> curves;

        public IwRevolveSketchNMO(IwTArray<IwCurve> curvesToRevolve, IwVector3d axis, IwVector3d point, double startAngleDeg, double endAngleDegrees,bool capEnds)
        {
            curves = curvesToRevolve;
            revolveAxis = axis;
            revolvePoint = point;
            endRevolveAngle = endAngleDegrees;
            startRevolveAngle = startAngleDeg;
            this.capEnds = capEnds;
            // Example: a start of 90 and an end of 30 give a span of 60, and the check below
            // reverses the axis.
            totalRevolveAngle = Math.Abs(endRevolveAngle - startRevolveAngle);

            if (endRevolveAngle < startRevolveAngle)
            {
                revolveAxis = -revolveAxis; //flip the axis
                totalRevolveAngle = Math.Abs(startRevolveAngle - endRevolveAngle);
            }

            // Only an exact span of 360, such as 0 to 360, turns capping off, since a full turn
            // leaves no open ends to cap.
            if (totalRevolveAngle == 360)
            {
                this.capEnds = false;
            }
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep)
        {
            IwPrimitiveCreation primCreation = new IwPrimitiveCreation(brep.InfiniteRegion);

            IwTArray<IwVector3d> p = new IwTArray<IwVector3d>();
            IwVector3d start, end;

            foreach (IwCurve c in curves)
            {
                c.GetEnds(out start, out end);

                double startDist,endDist;
                // Measures the distance from each curve end to the axis line through revolvePoint.
                // Ends closer than the brep tolerance count as lying on the axis.
                IwGeometryUtilities.LinePointDistance(revolvePoint, revolveAxis, start, out startDist);
                IwGeometryUtilities.LinePointDistance(revolvePoint, revolveAxis, end, out endDist);

                if (startDist < brep.Tolerance)
                {
                    p.Add(start);
                }
                if (endDist < brep.Tolerance)
                {
                    p.Add(end);
                }
            }
            // Exactly two on-axis ends are required. With none, one, or more than two, no join
            // line is added.
            if (p.Size > 1 && p.Size <= 2)
            {
                IwLine join = new IwLine(3, p[0], p[1]);
                IwTagAttribute tag = new IwTagAttribute(0, Guid.Empty, 100000);
                join.AddAttribute(tag);
                
                // The line is appended to the stored array, which is the caller's own array
                // because the constructor does not copy it.
                curves.Add(join);

            }
           
            primCreation.CreateRotationalSweep(curves, revolvePoint, revolveAxis, totalRevolveAngle, 1, capEnds);
            IwAxis2Placement transformation = new IwAxis2Placement(false);
            // With the reversed axis the start angle is negated, so the result is the same turn
            // about the original axis. For 90 to 30, the sweep spans 60 about the reversed axis,
            // and a turn of -90 about that axis brings it to 90, so it covers 90 down to 30.
            transformation.RotateAboutAxisAtPointDegrees(endRevolveAngle < startRevolveAngle ? -startRevolveAngle : startRevolveAngle, revolvePoint, revolveAxis);
            brep.Transform(transformation, null);
            
            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Update(IwBrep brep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
