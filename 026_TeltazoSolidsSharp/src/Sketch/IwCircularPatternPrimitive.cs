/*
 * Builds a sketch primitive that repeats the curves of linked sub-objects around a vertex,
 * rotating them about the Z axis. The constructor stores the count, the angle, the mirror flag and
 * the direction flag in the base class's data arrays. It then inserts itself into the sketch,
 * links the optional origin vertex first and each sub-object after it, and calls UpdateCurves.
 * UpdateCurves reads those links back in the same order, copies the input curves and adds the
 * rotated copies as graphic curves. If CreateDependentCurves is set, it then turns the graphic
 * curves into dependent curves.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch
{
    [PersistedContract("psiw.solidsharp.sketch.iwcircularpatternprimitive", 1)]
    public class IwCircularPatternPrimitive : IwSketchPrimitive
    {
        /// <summary>
        /// Number of pattern steps, kept in Integers[2]; with 0 or 1 the loop in UpdateCurves does
        /// not run, so no copies are produced.
        /// </summary>
        public int Count
        {
            get
            {
                return Integers[2];
            }
            set
            {
                Integers[2] = value;
            }
        }

        public bool Mirror
        {
            get
            {
                return Booleans[1];
            }
            set
            {
                Booleans[1] = value;
            }
        }

        public bool ReverseDirection
        {
            get
            {
                return Booleans[2];
            }
            set { Booleans[2] = value; }
        }

        /// <summary>
        /// Total pattern angle in degrees, kept in Doubles[0]; UpdateCurves divides it by Count to
        /// get the step.
        /// </summary>
        public double Angle
        {
            get
            {
                return Doubles[0];
            }
            set
            {
                Doubles[0] = value;
            }
        }

        /// <summary>
        /// Allocates the data arrays that the properties index into; the full constructor chains
        /// here so the slots exist before it assigns them.
        /// </summary>
        public IwCircularPatternPrimitive() : base()
        {
            AllocateDataArrays(10, 10, 10, 10, 10);
        }

        public IwCircularPatternPrimitive( IwSketch sketch,IwSketchVertex rotationOrigin, IwTArray<IwSketchSubObject> subObjects, int count, double rotationAngleDeg, bool mirror, bool reverseDirection) :this()
        {
            PrimitiveType = IwSketchPrimitiveType.CircularPatternPrimitive;
            Sketch = sketch;

            Angle = rotationAngleDeg;
            Count = count;
            Mirror = mirror;
            ReverseDirection = reverseDirection;

            sketch.InsertSketchPrimitive(this);

            sketch.IDMappersGenerateUniqueIDs();

            // The origin is linked before any sub-object because UpdateCurves treats the first
            // linked object as the origin only when it is a vertex.
            if (rotationOrigin != null)
            {
                LinkInputReference(rotationOrigin);
            }
            foreach (IwSketchSubObject o in subObjects)
            {
                LinkInputReference(o);
            }
            sketch.IDMappersGenerateUniqueIDs();
            UpdateCurves();
        }

        public override void UpdateCurves()
        {
            ClearGraphics();

            IwTArray<IwDataBaseObject> relevantDBObjects = GetAllInputReferenceObjects();

            // The first input is taken as the rotation origin. The constructor links the origin
            // first only when it is given; without it, the first input is a sub-object, which is
            // kept in the pattern, and no rotated copies are made.
            IwSketchVertex originVertex = relevantDBObjects[0] as IwSketchVertex;
            if (originVertex != null)
            {
                relevantDBObjects.RemoveFirst();
            }

            IwTArray<IwCurve> workingCurves = new IwTArray<IwCurve>();

            for (int i = 0; i < relevantDBObjects.Size ; i++)
            {
                IwTArray<IwCurve> curves = (relevantDBObjects[i] as IwSketchSubObject).GetCopiesOfCurves();
                workingCurves.Append(curves);
            }

            // Example: Angle 90 and Count 4 give a step of 22.5, so copies are made at 22.5, 45
            // and 67.5 degrees; the unrotated input curves themselves are never added as graphics.
            double angleInc = Angle / Count;
            for (int i = 1; i < Count && originVertex != null; i++)
            {

                double angle = angleInc * i;

                IwAxis2Placement curvePlacement = new IwAxis2Placement(false);
                // ReverseDirection negates the step angle; the mirrored placement uses the
                // negation of that, so with Mirror set each step yields one copy on each side
                // whichever direction is chosen.
                if(ReverseDirection)
                {
                    angle = -angle;
                }
                curvePlacement.RotateAboutAxisAtPointDegrees(angle,originVertex.Point,IwVector3d.UnitZ);
                IwAxis2Placement curvePlacementMirrored = new IwAxis2Placement(false);
                curvePlacementMirrored.RotateAboutAxisAtPointDegrees(  -angle, originVertex.Point, IwVector3d.UnitZ);

                foreach (IwCurve curve in workingCurves)
                {
                    // Each copy is taken from the untransformed working curve, so rotations do not
                    // accumulate from step to step.
                    curve.Copy(out IwCurve rotatedCurve);
                    rotatedCurve.Transform(curvePlacement);
                    AddGraphicCurve(rotatedCurve);

                    if(Mirror)
                    {
                        curve.Copy(out IwCurve rotatedMirroredCurve);
                        rotatedMirroredCurve.Transform(curvePlacementMirrored);
                        AddGraphicCurve(rotatedMirroredCurve);
                    }
                }
            }


            AssignGuidsToGraphicCurves();

            ClearDependentCurves();

            // When dependent curves are wanted, the graphic curves are converted and then cleared,
            // so the result is kept in only one of the two forms.
            if (CreateDependentCurves)
            {

                CreateDependentCurvesFromGraphicCurves();
                ClearGraphics();

            }
        }


    }

}
