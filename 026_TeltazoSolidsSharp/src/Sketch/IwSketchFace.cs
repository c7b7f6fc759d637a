/*
 * Represents a sketch region whose boundary is a list of curve pieces stored as parallel arrays.
 * Each entry holds an ID, a primitive index, a parameter interval and an orientation flag. An
 * index of 0 means the ID names a sketch edge; otherwise the curve is taken from the curves listed
 * under that ID, at the index minus one. GetCopiesOfCurves turns the entries back into trimmed,
 * oriented curves, and the tessellation and drawing helpers build on it. The class also computes a
 * length-weighted centre and a bounding box from the edges, deletes the edges, vertices and
 * primitives behind a set of faces, and persists an optional surface after the base data.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Surface;
using System.Collections.Generic;
using System;

namespace Teltazo.SolidsSharp.Sketch
{
    [PersistedContract("psiw.solidsharp.sketch.iwsketchface", 1)]
    [PersistedCustomData(1)]
    public class IwSketchFace : IwSketchSubObject
    {
        /// <summary>
        /// One flag per boundary entry; false makes GetCopiesOfCurves reverse the trimmed curve.
        /// </summary>
        public IwTArray<bool> ReferenceCurveOrientations
        {
            get { return ArrayContainer.BooleanArrays[0]; }
            set { ArrayContainer.BooleanArrays[0] = value; }
        }

        /// <summary>
        /// Intervals are stored flattened as min, max pairs: [0,1] and [2,3.5] are kept as 0, 1, 2,
        /// 3.5. The getter builds a new array on each call, so editing what it returns changes
        /// nothing stored. The setter rewrites the whole flat array, creating it first if it is
        /// null.
        /// </summary>
        public IwTArray<IwExtent1d> ReferenceCurveIntervals
        {
            get
            {
                IwTArray<double> doubles = ArrayContainer.DoubleArrays[0];

                IwTArray<IwExtent1d> toReturn = new IwTArray<IwExtent1d>();
                for (int i = 0; i < doubles.Size; i += 2)
                {
                    IwExtent1d interval = new IwExtent1d(doubles[i], doubles[i + 1]);
                    toReturn.Add(interval);
                }
                return toReturn;
            }
            set
            {
                IwTArray<double> doubles = ArrayContainer.DoubleArrays[0];
                if(doubles == null)
                {
                    doubles = new IwTArray<double>();
                    ArrayContainer.DoubleArrays[0] = doubles;
                }

                doubles.ReSet();
                for(int i=0;i<value.Size;i++)
                {
                    IwExtent1d toAdd = value[i];
                    doubles.Add(toAdd.Min);
                    doubles.Add(toAdd.Max);
                }

            }
        }

        /// <summary>
        /// Shares the base Guids array, so it and Guids are the same storage.
        /// </summary>
        public IwTArray<Guid> ReferenceEdgeIDs
        {
            get { return Guids; }
            set { Guids = value; }
        }

        /// <summary>
        /// Entry i pairs with ReferenceEdgeIDs[i]: 0 selects a sketch edge, and any other value is
        /// used as a 1-based index into the curves listed under that ID.
        /// </summary>
        public IwTArray<int> ReferenceEdgePrimitiveIndex
        {
            get { return ArrayContainer.IntegerArrays[1]; }
            set { ArrayContainer.IntegerArrays[1] = value; }

        }

        /// <summary>
        /// Kept in integer slot 0 and cleared by Reset; nothing in this class reads it.
        /// </summary>
        public IwTArray<int> Loops
        {
            get { return ArrayContainer.IntegerArrays[0]; }
            set { ArrayContainer.IntegerArrays[0] = value; }

        }

        public IwSurface Surface
        {
            get
            {
                return m_surface;
            }

            set
            {
                m_surface = value;
            }
        }

        /// <summary>
        /// FaceArea, FaceCentroid and the surface are outside the array container; the surface is
        /// written separately by WriteToDB, and the other two are not persisted here.
        /// </summary>
        [NonSerialized]
        public double FaceArea;

        [NonSerialized]
        public IwVector3d FaceCentroid = new IwVector3d(0, 0, 0);

        [NonSerialized]
        IwSurface m_surface = null;

        /// <summary>
        /// The container has to provide the boolean, integer and double array slots that the
        /// properties above index into.
        /// </summary>
        public IwSketchFace()
        {
            AllocateDataArrays(10, 10, 10, 0, 0);
            AllocateArrayContainer(1, 2,1, 0);

        }

        /// <summary>
        /// Any earlier mapper entry for this face is removed before it is added, so the face is
        /// registered only once, and then it is inserted into the sketch.
        /// </summary>
        public IwSketchFace(IwSketch sketch) : this()
        {
            Sketch = sketch;
            Guids = new IwTArray<Guid>();
            if (Sketch.FaceGuidMapper != null)
            {

                if (sketch.FaceGuidMapper.ContainsObject(this))
                {
                    sketch.FaceGuidMapper.RemoveObject(this);

                }
                Sketch.FaceGuidMapper.AddObject(this);
            }

            this.Sketch.InsertSketchFace(this);
        }
        /// <summary>
        /// Returns one point list per boundary curve, taken over each curve's full natural
        /// interval; the copies are already trimmed to the face's intervals.
        /// </summary>
        public IwTArray<IwTArray<IwVector3d>> GetTessellatedBoundary()
        {
            IwTArray<IwTArray<IwVector3d>> toReturn = new IwTArray<IwTArray<IwVector3d>>();
            foreach (IwCurve curve in GetCopiesOfCurves())
            {
                IwTArray<IwVector3d> toAdd = new IwTArray<IwVector3d>();
                curve.Tessellate(curve.NaturalInterval,0.0,5,4,null,toAdd);
                toReturn.Add(toAdd);
            }

            return toReturn;
        }

        /// <summary>
        /// Gathers what to delete across all given faces into sets, so shared edges, vertices and
        /// primitives are disposed once. A vertex is collected only when its edge has a curve.
        /// Disposal runs over primitives, then edges, then vertices, and objects already disposed
        /// are skipped.
        /// </summary>
        public static void DeleteReferenceObjects(IwSketch sketch,IwTArray<IwSketchFace> facesToDelete)
        {
            IwTArray<IwCurve> curvesOfRemovedEdges = new IwTArray<IwCurve>();

            Dictionary<string, int> referenceCountDictionary = new Dictionary<string, int>();

            HashSet<IwSketchEdge> edgesToRemove = new HashSet<IwSketchEdge>();
            HashSet<IwSketchVertex> verticesToRemove= new HashSet<IwSketchVertex>();    
            HashSet<IwSketchPrimitive> primitivesToRemove = new HashSet<IwSketchPrimitive>();   
            foreach (IwSketchFace face in facesToDelete)
            {
                for (int i = 0; i < face.ReferenceEdgeIDs.Size; i++)
                {

                    Guid refEdgeID = face.ReferenceEdgeIDs[i];
                    int refEdgePrimitiveIndex = face.ReferenceEdgePrimitiveIndex[i];
                    IwExtent1d referenceCurveInterval = face.ReferenceCurveIntervals[i];
                    bool referenceCurveOrientation = face.ReferenceCurveOrientations[i];
                string refEdgeCompositeID = refEdgeID.ToString()+refEdgePrimitiveIndex.ToString();


                    if (!referenceCountDictionary.ContainsKey(refEdgeCompositeID))
                    {
                        referenceCountDictionary.Add(refEdgeCompositeID, 1);
                    }
                    else
                    {
                        int count = referenceCountDictionary[refEdgeCompositeID];
                        count++;
                        referenceCountDictionary.Remove(refEdgeCompositeID);
                        referenceCountDictionary.Add(refEdgeCompositeID, count);
                    }

                    // Entries with index 0 resolve an edge by Guid, while other entries look up a
                    // primitive by the index value itself.
                    if (refEdgePrimitiveIndex == 0)
                    {
                        IwSketchEdge edge = sketch.GetEdgeFromGuid(refEdgeID);

                        if (edge != null)
                        {
                            edgesToRemove.Add(edge);
                            if (edge.Curve != null)
                            { 
                            foreach (IwSketchVertex vertex in edge.Vertices)
                                verticesToRemove.Add(vertex);
                            }

                        }


                    }
                    else
                    {
                        IwSketchPrimitive primitive = sketch.GetPrimitiveFromID(refEdgePrimitiveIndex);

                        if (primitive != null)
                        {
                            primitivesToRemove.Add(primitive);
                        }
                    }
                }

            }

            foreach(IwSketchPrimitive primitive in primitivesToRemove)
            {
                if (!primitive.IsDisposed)
            {
                    primitive.Dispose();
                }
            }

            foreach (IwSketchEdge it in edgesToRemove)
            {
                if (!it.IsDisposed)
                {
                    it.Dispose();
                }
            }

            foreach(IwSketchVertex vertex in verticesToRemove)
            {
                if (!vertex.IsDisposed)
                {
                    vertex.Dispose();
                }
            }
        }

        public override IwTArray<IwCurve> GetCopiesOfCurves()
        {
            IwTArray<IwCurve> outputCurves = new IwTArray<IwCurve>();
            Dictionary<string, int> referenceCountDictionary = new Dictionary<string, int>();
            IwTArray<IwSketchFace> faceAsIwTArray = new IwTArray<IwSketchFace>();
            faceAsIwTArray.Add(this);
            // The primitive curves for this face are fetched once, keyed by ID, before the entries
            // are walked.
            Dictionary<Guid, IwTArray<IwCurve>> primitiveCurvesByGuid = Sketch.GetCurvesOfPrimitivesForFaces(faceAsIwTArray);

            for (int i = 0; i < ReferenceEdgeIDs.Size; i++)
            {
                Guid refEdgeID = ReferenceEdgeIDs[i];
                int refEdgePrimitiveIndex = ReferenceEdgePrimitiveIndex[i];
                IwExtent1d referenceCurveInterval = ReferenceCurveIntervals[i];
                bool referenceCurveOrientation = ReferenceCurveOrientations[i];
                string refEdgeCompositeID = refEdgeID.ToString() + refEdgePrimitiveIndex.ToString();


                if (!referenceCountDictionary.ContainsKey(refEdgeCompositeID))
                {
                    referenceCountDictionary.Add(refEdgeCompositeID, 1);
                }
                else
                {
                    int count = referenceCountDictionary[refEdgeCompositeID];
                    count++;
                    referenceCountDictionary.Remove(refEdgeCompositeID);
                    referenceCountDictionary.Add(refEdgeCompositeID, count);
                }


                IwCurve workingCurve = null;
                // A missing edge or edge curve skips the entry, so the result can hold fewer
                // curves than there are references. The copy's edge tag is replaced with one that
                // carries the edge's Guid.
                if (refEdgePrimitiveIndex == 0)
                {
                    IwSketchEdge edge = Sketch.GetEdgeFromGuid(refEdgeID);
                    if (edge == null || edge.Curve == null)
                    {
                        continue;
                    }

                    edge.Curve.Copy(out workingCurve);
                    workingCurve.RemoveAttributes(IwTagAttribute.TagEdgeIdentifier);
                    IwTagAttribute id = new IwTagAttribute(1, refEdgeID, 0);
                    workingCurve.AddAttributeErrorCheck(id);
                }
                else
                {
                    // The stored index is 1-based, so 1 picks the first curve listed under the ID.
                    primitiveCurvesByGuid[refEdgeID][refEdgePrimitiveIndex-1].Copy(out workingCurve);
                }

                    IwExtent1d natVolInterval = workingCurve.NaturalInterval;
                    // Only the interval maximum is checked. If it lies past the natural end of a
                    // periodic curve, the piece wraps around. Example: natural [0,10] with
                    // reference [8,12] gives [8,10] followed by [0,2], where 2 = 0 + (12 − 10). A
                    // non-periodic curve in this case triggers IwAssert.Fails.
                    if (!natVolInterval.ContainsValue(referenceCurveInterval.Max))
                    {
                        if (workingCurve.IsPeriodic())
                        {
                            double dTrimMax = (natVolInterval.Min) + (referenceCurveInterval.Max - natVolInterval.Max);
                            double dTrimMin = natVolInterval.Min;
                            IwCurve workingCurveCopy;
                            workingCurve.Copy(out workingCurveCopy);
                            IwExtent1d interval = new IwExtent1d(dTrimMin, dTrimMax);
                            workingCurveCopy.Trim(ref interval);
                            referenceCurveInterval.Max = natVolInterval.Max;
                            workingCurve.Trim(ref referenceCurveInterval);
                            // For a reversed reference both pieces are reversed and added in
                            // swapped order, so the boundary sequence stays continuous.
                            if (referenceCurveOrientation == false)
                            {
                                workingCurve.ReverseParameterization();
                                workingCurveCopy.ReverseParameterization();
                                outputCurves.Add(workingCurveCopy);
                                outputCurves.Add(workingCurve);
                            }
                            else
                            {
                                outputCurves.Add(workingCurve);
                                outputCurves.Add(workingCurveCopy);
                            }

                        }
                        else
                            IwAssert.Fails();
                    }
                    else
                    {
                        // In the usual case, the copy is trimmed to its reference interval and
                        // reversed when the orientation flag is false.
                        workingCurve.Trim(ref referenceCurveInterval);
                        if (referenceCurveOrientation == false)
                        {
                            workingCurve.ReverseParameterization();
                        }
                        outputCurves.Add(workingCurve);
                    }
                }
            
            return outputCurves;
        }

        public override bool IsValid()
        {
            return true;
        }

        /// <summary>
        /// Clears every reference array and releases the surface; the interval storage is cleared
        /// directly and skipped when it is null.
        /// </summary>
        public void Reset()
        {
            Loops.ReSet();
            ArrayContainer.DoubleArrays[0]?.ReSet();
            ReferenceCurveOrientations.ReSet();
            ReferenceEdgeIDs.ReSet();
            ReferenceEdgePrimitiveIndex.ReSet();
            Surface?.Dispose();
            Surface = null;
        }

        /// <summary>
        /// The face owns its surface and disposes it when disposed explicitly.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Surface?.Dispose();
                Surface = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Draws each boundary curve in black and its start point in blue, which shows the
        /// direction of each piece.
        /// </summary>
        public void Draw()
        {
            foreach (IwCurve curve in GetCopiesOfCurves())
            {
                Gfx.Black();
                curve.Draw();

                curve.EvaluatePointNormalized(0.0,out IwVector3d point);
                Gfx.Blue();
                point.Draw();
            }
        }
        /// <summary>
        /// Returns the length-weighted average of edge centres over their intervals. Example: an
        /// edge of length 2 centred at (0,0,0) and one of length 6 at (4,0,0) give (24,0,0)/8 =
        /// (3,0,0). Entries whose ID does not resolve to an edge are skipped.
        /// </summary>
        public IwVector3d CalculateCenter(out double perimeter)
        {
            IwVector3d toReturn = IwVector3d.Zero;
            perimeter = 0.0;

            for (int i = 0; i < ReferenceEdgeIDs.Size; i++)
            {
                Guid refEdgeID = ReferenceEdgeIDs[i];
                IwExtent1d referenceCurveInterval = ReferenceCurveIntervals[i];
                IwSketchEdge edge = Sketch.GetEdgeFromGuid(refEdgeID);
                if (edge != null)
                {

                    IwVector3d edgeCenter = edge.CalculateCenter(referenceCurveInterval, out double edgeLength);
                    toReturn += (edgeCenter * edgeLength);
                    perimeter += edgeLength;
                }
            }

            return toReturn / perimeter;
        }

        public void CalculateBoundingBox(ref IwExtent3d bbox)
        {
            IwExtent3d edgeBBox = new IwExtent3d();
            // The box is reset first and then widened by each resolved edge's box over its
            // interval.
            bbox.Init();
            for (int i = 0; i < ReferenceEdgeIDs.Size; i++)
            {
                Guid refEdgeID = ReferenceEdgeIDs[i];
                IwExtent1d referenceCurveInterval = ReferenceCurveIntervals[i];
                
                IwSketchEdge edge = Sketch.GetEdgeFromGuid(refEdgeID);
                if (edge != null)
                {

                    edge.CalculateBoundingBox(referenceCurveInterval, ref edgeBBox);
                    bbox.Union(edgeBBox, ref bbox);
                }
            }

        }

        public override string ToString()
        {
            return "IwSketchFace (" + UniqueId + ")  Num Edges = " + ReferenceEdgeIDs.Size ;
        }

        public override void WriteToDB(IwDatabaseIO db)
        {
            base.WriteToDB(db);

            // Writes a presence flag and then the surface only when it exists; ReadFromDB reads
            // the same two items in the same order.
            bool hasSurface = (Surface != null);
            db.WriteBoolean(hasSurface);
            if (hasSurface)
            {
                IwBrepData.WriteSurfaceToDB(Surface, IwBrepData.CurrentVersion, db);
            }
        }

        public override void ReadFromDB(IwDatabaseIO db, object sketchObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
        {
            IwSketch newSketch = sketchObj as IwSketch;
            base.ReadFromDB(db, sketchObj, relationIndicesDictionary, attributeIndexArray);
            // The face is inserted into the sketch being loaded right after the base data is read,
            // before its surface is read.
            newSketch.InsertSketchFace(this);

            Surface = null;
            db.ReadBoolean(out bool hasSurface);
            if (hasSurface)
            {
                IwBrepData.ReadSurfaceFromDB(IwBrepData.CurrentVersion, attributeIndexArray, out IwSurface readSurface, db);
                Surface = readSurface;
            }
        }
    }
}
