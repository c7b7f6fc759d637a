/*
 * Defines sketch dimensions on the same base as constraints. Each constructor chains to the
 * parameterless one, sets the type, value and sketch, registers with InsertIntoCorrectList, links
 * the measured edges and vertices, and derives OffsetVector where a position is given. The fillet
 * form creates an operational dimension that the chosen vertices link to, and it places the offset
 * along the bisector of the two edges meeting at the first vertex. Reading inserts the dimension
 * into the sketch's dimension list. Disposal removes it from the dimension guid mapper when the
 * sketch has one.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
    [PersistedContract("psiw.solidsharp.sketch.iwsketchdimension", 1)]
    public class IwSketchDimension : IwConstraintOrDimensionAbstract
    {
        public IwSketchDimension() : base()
        {        
            // Five data arrays of size 10 each, allocated before any constructor sets fields.
            AllocateDataArrays(10,10,10,10,10);
        }

        /// <summary>
        /// Registers an empty dimension with Value 0 and nothing linked.
        /// </summary>
        public IwSketchDimension(IwSketch p) : this()
        {
            this.m_sketch = p;
            this.Value = 0.0;
            this.OnlyOneThingConstrained = false;
            InsertIntoCorrectList(p);
        }

        public IwSketchDimension(IwSketch p, IwConstraintType constraintConstraintType) : this()
        {
            this.ConstraintType = constraintConstraintType;
            this.m_sketch = p;
            this.Value = 0.0;
            this.OnlyOneThingConstrained = false;
            InsertIntoCorrectList(p);
        }

        /// <summary>
        /// Fillet operation dimension: Value holds the radius, Value2 the fillet type, and
        /// ConstraintClass is OperationalConstraint rather than StandardConstraint.
        /// </summary>
        public IwSketchDimension(IwSketch sketch, IwTArray<IwSketchVertex> verticesToFillet, double filletRadius, double filletType) : this()
        {
            IwExtent3d bbox = new IwExtent3d();
            sketch.CalculateBoundingBox(ref bbox, false);
            // The offset length is a twentieth of the sketch's bounding-box diagonal; for example,
            // a diagonal of 100 gives 5.
            double smallSize = bbox.DiagonalVector.Length() / 20; 
            
            this.Sketch = sketch;
            ConstraintClass = IwConstraintClass.OperationalConstraint;
            ConstraintType = IwConstraintType.FilletVertexOperation;
            this.Value = filletRadius;
            this.Value2 = filletType;
            InsertIntoCorrectList(sketch);

            // First Associate all of the constraints and dimensions to the objects
            foreach (var vertex in verticesToFillet)
            {
                // Here the vertices link to the dimension rather than the reverse. The next step
                // reads this dimension's Vertices list, so it depends on these links having filled
                // it.
                vertex.LinkToToOtherObject(this, IwObjectRelationType.Equal);
            }

            IwSketchVertex pVertex = this.Vertices.FirstElement;
            var edges = new IwTArray<IwSketchEdge>();
            var indices = new IwTArray<int>();
            pVertex.GetNonConstructionSketchEdges(edges, indices);
            // OffsetVector stays zero unless the first vertex has exactly two non-construction
            // edges and both tangent computations succeed.
            this.OffsetVector = IwVector3d.Zero;
            if(edges.Size == 2)
            {
                IwVector3d firstPt, firstTangent;
                IwVector3d secondPt, secondTangent;

                var status = edges.FirstElement.ComputeIntoCurveTangentAt(pVertex, out firstPt, out firstTangent);
                var status2 = edges.LastElement.ComputeIntoCurveTangentAt(pVertex, out secondPt, out secondTangent);
                if(status == IwStatus.IW_SUCCESS && status2 == IwStatus.IW_SUCCESS)
                {
                    firstTangent.Unitize();
                    secondTangent.Unitize();
                    // Worked case: tangents (1,0,0) and (0,1,0) average to (0.5,0.5,0). Negated
                    // and unitized they give (-0.707,-0.707,0), and with smallSize 5 the offset is
                    // about (-3.54,-3.54,0).
                    IwVector3d firstBy2 = (firstTangent + secondTangent) / 2.0;
                    // going from vertex into fillet
                    firstBy2 = -firstBy2;
                    firstBy2.Unitize();
                    OffsetVector = smallSize * firstBy2;
                }
            }
        }

        /// <summary>
        /// General form, used by the circle LockDown in IwSketchConstraint. Edges are linked before
        /// vertices, and UpdateOffsetVector runs only after all links are made.
        /// </summary>
        public IwSketchDimension(IwSketch sketch, IwTArray<IwSketchEdge> edges, IwTArray<IwSketchVertex> verts, IwVector3d pos, IwConstraintType type, double value) : this()
        {
            this.Sketch = sketch;
            ConstraintClass = IwConstraintClass.StandardConstraint;
            ConstraintType = type;
            OnlyOneThingConstrained = false;
            Value = value;
            InsertIntoCorrectList(sketch);

            // First Associate all of the constraints and dimensions to the objects
            foreach (var edge in edges)
            {
                LinkToToOtherObject(edge, IwObjectRelationType.Equal);
            }
            foreach (var vert in verts)
            {
                LinkToToOtherObject(vert, IwObjectRelationType.Equal);
            }

            UpdateOffsetVector(pos);
        }

        /// <summary>
        /// Dimension between two edges; no position is given, so OffsetVector is left as the base
        /// sets it.
        /// </summary>
        public IwSketchDimension(IwConstraintType type, IwSketch sketch, IwSketchEdge edge0, IwSketchEdge edge1, double value = 0.0) : this()
        {
            Value = value;
            this.m_sketch = sketch;
            ConstraintType = type;
            OnlyOneThingConstrained = false;
            InsertIntoCorrectList(sketch);
            LinkToToOtherObject(edge0, IwObjectRelationType.Equal);
            LinkToToOtherObject(edge1, IwObjectRelationType.Equal);
        }

        public IwSketchDimension(IwConstraintType type, IwSketch sketch, IwSketchVertex vert0, IwSketchVertex vert1, double value = 0.0) : this()
        {
            Value = value;
            this.m_sketch = sketch;
            ConstraintType = type;
            OnlyOneThingConstrained = false;
            InsertIntoCorrectList(sketch);
            LinkToToOtherObject(vert0, IwObjectRelationType.Equal);
            LinkToToOtherObject(vert1, IwObjectRelationType.Equal);
        }


        public IwSketchDimension(IwSketch sketch, IwSketchVertex vert0, IwSketchVertex vert1, IwVector3d pos, IwConstraintType type, double value) : this()
        {
            Sketch = sketch;
            ConstraintType = type;
            OnlyOneThingConstrained = false;
            this.Value = value;
            // The offset is measured from the midpoint along one axis: y for HorizontalDimension
            // and x for every other type. For example, vertices (0,0) and (4,0) with pos (2,3)
            // give midpoint (2,0) and OffsetVector (0,3,0).
            IwVector3d midPoint = (vert0.Point + vert1.Point) / 2.0;

            if (type == IwConstraintType.HorizontalDimension)
            {
                double offset = pos.y - midPoint.y;
                OffsetVector = new IwVector3d(0.0, offset, 0.0);
            }
            else
            {
                double offset = pos.x - midPoint.x;
                OffsetVector = new IwVector3d(offset, 0.0, 0.0);
            }
            InsertIntoCorrectList(sketch);

            LinkToToOtherObject(vert0, IwObjectRelationType.Equal);
            LinkToToOtherObject(vert1, IwObjectRelationType.Equal);
        }

        /// <summary>
        /// Single-edge dimension, the only form in this class that sets OnlyOneThingConstrained
        /// true; the position becomes an offset after the edge is linked.
        /// </summary>
        public IwSketchDimension(IwConstraintType type, IwSketch sketch, IwSketchEdge edge, double value, IwVector3d pos) : this()
        {
            Value = value;
            this.m_sketch = sketch;
            ConstraintType = type;
            OnlyOneThingConstrained = true;
            InsertIntoCorrectList(sketch);
            LinkToToOtherObject(edge, IwObjectRelationType.Equal);

            UpdateOffsetVector(pos);
        }


        /// <summary>
        /// Repeated calls do nothing once IsDisposed is set. The null-conditional lets disposal
        /// continue when the sketch has no dimension guid mapper.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    Sketch.DimensionGuidMapper?.RemoveObject(this);

                }
                base.Dispose(disposing);
            }
        }

        public bool IsAngleDimension()
        { 
            if (ConstraintType == IwConstraintType.AngleDimension)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Nine dimension types count as distances, including radial and diameter. Any other type,
        /// such as AngleDimension, returns false.
        /// </summary>
        public bool IsDistanceDimension()
        {
            switch (ConstraintType)
            {
                case IwConstraintType.CirclesDistanceDimension:
                case IwConstraintType.RadialDimension:
                case IwConstraintType.EdgeLengthDimension:
                case IwConstraintType.PointCircleDistanceDimension:
                case IwConstraintType.PointLineDistanceDimension:
                case IwConstraintType.PointsDistanceDimension:
                case IwConstraintType.HorizontalDimension:
                case IwConstraintType.VerticalDimension:
                case IwConstraintType.DiameterDimension:
                    return true;
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// The base read runs first, then the dimension is inserted into the sketch's dimension
        /// list. When the sketch reader is the caller, relations are attached later by
        /// AddAllRelations.
        /// </summary>
        public override void ReadFromDB(IwDatabaseIO db, object sketchObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
        {
            base.ReadFromDB(db, sketchObj, relationIndicesDictionary, attributeIndexArray);
            (sketchObj as IwSketch).InsertSketchDimension(this, null);
        }

        /// <summary>
        /// Diagnostic text of the form "Dimension &lt;UniqueId&gt; &lt;ConstraintType&gt;
        /// &lt;ConstraintClass&gt;".
        /// </summary>
        public override string ToString()
        {
            return    "Dimension " + 
                    this.UniqueId.ToString() + " " +
                    this.ConstraintType.ToString() + " " +
                    this.ConstraintClass.ToString();
        }
    }
}
