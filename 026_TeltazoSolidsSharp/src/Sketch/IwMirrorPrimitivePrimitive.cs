/*
 * Builds a sketch primitive that reflects the curves of other primitives across a plane defined by
 * sketch vertices. The constructor links the start and end vertices first and then each source
 * primitive. UpdateCurves separates these inputs again by type: the points of the vertex inputs
 * feed IwSketch.CreateMirrorPlaneFromPoints. The curves of every other input are copied, mirrored
 * across that plane and added as graphic curves.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using System;
using System.Linq;

namespace Teltazo.SolidsSharp.Sketch
{
    [PersistedContract("psiw.solidsharp.sketch.iwmirrorprimitiveprimitive", 1)]
    public class IwMirrorPrimitivePrimitive : IwSketchPrimitive
    {
        public IwMirrorPrimitivePrimitive() : base()
        {
            AllocateDataArrays(10, 10, 10, 10, 10); 

        }

        public IwMirrorPrimitivePrimitive(IwSketch sketch, IwTArray<IwSketchPrimitive> subObjects, IwSketchVertex startV, IwSketchVertex endV) : this()
        {
            PrimitiveType = IwSketchPrimitiveType.MirrorPrimitivesPrimitive;
            Sketch = sketch;
            sketch.InsertSketchPrimitive(this);

            sketch.IDMappersGenerateUniqueIDs();

            // The two plane vertices are linked before the sources; UpdateCurves collects the
            // point of every vertex among the inputs, in link order.
            LinkInputReference(startV);
            LinkInputReference(endV);
            foreach (IwSketchPrimitive o in subObjects)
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

            //find mirror plane//

            IwTArray<IwVector3d> directionPoints = new IwTArray<IwVector3d>();

            for (int i = 0; i < relevantDBObjects.Size; i++)
            {
                if (relevantDBObjects[i] is IwSketchVertex)
                {
                    directionPoints.Add((relevantDBObjects[i] as IwSketchVertex).Point);
                }

            }
            IwAxis2Placement mirrorPlane = IwSketch.CreateMirrorPlaneFromPoints(directionPoints);

            IwTArray<IwCurve> workingCurves = new IwTArray<IwCurve>();

            double workingTol = 0.0;
            for (int i = 0; i < relevantDBObjects.Size; i++)
            {
                IwSketchSubObject subObject = relevantDBObjects[i] as IwSketchSubObject;
                // Vertex inputs only define the plane and contribute no curves.
                if ((subObject is IwSketchVertex)) continue;
                
                foreach (IwCurve subObjectCurve in subObject.GetCopiesOfCurves())
                {
                    subObjectCurve.GetEnds(out IwVector3d start, out IwVector3d end);

                    workingTol = Math.Max(workingTol, start.MaxDimension);
                    workingTol = Math.Max(workingTol, end.MaxDimension);

                   // Only the mirrored curve is kept: the copy it was made from is disposed right
                   // after, so the output holds the reflections but not the source curves.
                   subObjectCurve.CreateMirrorCurve(mirrorPlane,out IwCurve mirrorCurve);
                    subObjectCurve.Dispose();

                   workingCurves.Add(mirrorCurve);
                }
            }

            foreach (IwCurve curve in workingCurves)
            {
                AddGraphicCurve(curve);
            }

            AssignGuidsToGraphicCurves();

            ClearDependentCurves();

            // When dependent curves are wanted, the graphic curves are converted and then cleared,
            // so the result is kept in only one form.
            if (CreateDependentCurves)
            {

                CreateDependentCurvesFromGraphicCurves();
                ClearGraphics();

            }
        }
    }

}
