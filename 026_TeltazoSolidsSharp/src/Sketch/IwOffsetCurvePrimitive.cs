/*
 * Builds a sketch primitive whose curves are offsets of linked edges, faces or primitives. The
 * constructor stores the distance, side and corner type in the base data arrays, links the
 * accepted inputs and calls UpdateCurves. UpdateCurves copies the input curves and derives a
 * tolerance from their coordinate size and total length. It chains the curves into composite
 * curves and offsets each composite about the Z axis to the chosen side. The resulting B-spline
 * curves become graphic curves or, when requested, dependent curves.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch
{
    [PersistedContract("psiw.solidsharp.sketch.iwoffsetcurveprimitive", 1)]
    public class IwOffsetCurvePrimitive : IwSketchPrimitive
    {
        /// <summary>
        /// Kept in Doubles[0]; the setter writes only when the value differs.
        /// </summary>
        public double OffsetDistance {
            get {
                return Doubles[0];
            } set{
                if (value != Doubles[0]) {
                    Doubles[0] = value;
                } 
            }
        }

        /// <summary>
        /// The direction and corner enums are stored as plain integers in Integers[2] and
        /// Integers[3] and cast back on read.
        /// </summary>
        public IwOffsetDirectionType OffsetDirection
        {
            get
            {
                return (IwOffsetDirectionType)Integers[2];
            }
            set
            {
                Integers[2] = (int)value;
            }
        }
        public IwOffsetCornerType OffsetCorner
        {
            get
            {
                return (IwOffsetCornerType)Integers[3];
            }
            set
            {
                Integers[3] = (int)value;
            }
        }

        public IwOffsetCurvePrimitive() : base()
        {
            AllocateDataArrays(10, 10, 10, 10, 10);

        }

        public IwOffsetCurvePrimitive(IwSketch sketch, IwTArray<IwSketchSubObject> subObjects , double offsetDistance , IwOffsetDirectionType offsetDirection,IwOffsetCornerType offsetCorner) : this()
        {
            PrimitiveType = IwSketchPrimitiveType.OffsetCurvePrimitive;
            Sketch = sketch;
            
            OffsetDistance = offsetDistance;
            OffsetDirection = offsetDirection;
            OffsetCorner = offsetCorner;

            sketch.InsertSketchPrimitive(this);

            sketch.IDMappersGenerateUniqueIDs();
            // Only edges, faces and primitives are linked; a sub-object of any other type is
            // skipped without error.
            foreach (IwSketchSubObject so in subObjects)
            {

                if (so is IwSketchEdge)
                {
                    LinkInputReference(so);
                }

                else if (so is IwSketchFace)
                {

                    IwSketchFace face = so as IwSketchFace;
                    LinkInputReference(face);

                }
                else
                {
                    IwSketchPrimitive prim = so as IwSketchPrimitive;
                    if (prim != null)
                    {
                        LinkInputReference(prim);
                    }
                }

            }
            
            sketch.IDMappersGenerateUniqueIDs();
            UpdateCurves();
        }

        public override void UpdateCurves()
        {
            ClearGraphics();

            IwTArray<IwDataBaseObject> relevantDBObjects = GetAllInputReferenceObjects();

            IwTArray<IwCurve> workingCurves = new IwTArray<IwCurve>();

            double workingTol = 0.0;
            double curveLength = 0;
            for (int i = 0; i < relevantDBObjects.Size; i++)
            {
                IwSketchSubObject subObject = relevantDBObjects[i] as IwSketchSubObject;
                // Face curves join the working set but add nothing to the length or size sums, so
                // only edge and primitive inputs shape the tolerance.
                if (subObject is IwSketchFace)
                {
                    IwSketchFace f = subObject as IwSketchFace;
                    IwTArray<IwCurve> curves = f.GetCopiesOfCurves();
                    workingCurves.Append(curves);
                   
                }
                else
                {
                IwTArray<IwCurve> curves = subObject.GetCopiesOfCurves();

                workingCurves.Append(curves);

                foreach (IwCurve c in curves)
                {

                    curveLength += c.ApproximateLength(5);
                    c.GetEnds(out IwVector3d start, out IwVector3d end);

                    workingTol = System.Math.Max(workingTol, start.MaxDimension);
                    workingTol = System.Math.Max(workingTol, end.MaxDimension);


                    }

                }
            }

            // Example: coordinates up to 100 give straightTol 1.01e-4, and a total length of 50
            // gives 5.1e-5, so shapeTol becomes 10 × 5.1e-5 = 5.1e-4; with no input it falls to
            // 1e-5.
            double straightTol = 1e-6 * (1.0 + workingTol);
            double shapeTol = 1e-6 * (1.0 + curveLength);

            shapeTol = 10.0 * System.Math.Min(straightTol, shapeTol);

            IwTArray<IwCompositeCurve> compCurves = new IwTArray<IwCompositeCurve>();
            // All working curves are chained into composites, using 1e-12 for the first tolerance
            // and shapeTol for the others.
            IwCompositeCurve.BuildCompositesFromCurves(workingCurves, false, 1e-12, shapeTol, shapeTol, shapeTol, shapeTol, shapeTol, compCurves);

            IwTArray<int> sides = new IwTArray<int>();
            // One side entry per composite, the same for all; any direction other than left or
            // right offsets to both sides.
            for (int i = 0; i < compCurves.Size; i++)
            {
                if (OffsetDirection == IwOffsetDirectionType.LeftHandSide)
                {
                    sides.Add((int)IwSide.kLeft);
                }
                else if (OffsetDirection == IwOffsetDirectionType.RightHandSide)
                {
                    sides.Add((int)IwSide.kRight);
                }
                else
                {
                    sides.Add((int)IwSide.kBoth);
                }
            }

            IwTArray<IwBSplineCurve>offsetCurves=new IwTArray<IwBSplineCurve>();
           // Offsets are taken with Z as the plane normal, using the chosen corner type and
           // OffsetDistance, and are returned as B-spline curves.
           IwCompositeCurve.CreateOffsetsOfManyCurves(compCurves, sides,   shapeTol, IwVector3d.UnitZ, OffsetCorner, true, OffsetDistance,offsetCurves);


            foreach (IwCurve curve in offsetCurves)
            {
                AddGraphicCurve(curve);
            }


            AssignGuidsToGraphicCurves();

            ClearDependentCurves();

            // When dependent curves are wanted, the graphic curves are converted and then cleared.
            if(CreateDependentCurves)
            { 
                CreateDependentCurvesFromGraphicCurves();
                ClearGraphics();
            }


        }
    }

   
}
