/*
 * Defines sketch constraints. Every constructor chains to the parameterless one, sets the type,
 * sketch and value fields, and registers itself with InsertIntoCorrectList before linking the
 * vertices, edges or dimensions it constrains. A LockDown on a line or circle edge also builds
 * helper objects (hidden vertices, fix-point and point-on-line constraints, or a radial
 * dimension), and each of those registers itself in the sketch. Reading goes through the base
 * reader and then inserts the constraint into the sketch's list. Disposal removes it from the
 * sketch's constraint guid mapper.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
    [PersistedContract("psiw.solidsharp.sketch.iwsketchconstraint", 1)]
    public class IwSketchConstraint : IwConstraintOrDimensionAbstract
    {
        /// <summary>
        /// Every other constructor chains here, so each constraint gets its five data arrays, each
        /// sized 10, before any field is set.
        /// </summary>
        public IwSketchConstraint() : base()
        {
            this.AllocateDataArrays(10,10,10,10,10);
        }

        /// <summary>
        /// Registers an empty constraint with the sketch: Value 0, nothing linked, and
        /// ConstraintType left as the base sets it.
        /// </summary>
        public IwSketchConstraint(IwSketch p) : this()
        {
            this.m_sketch = p;
            this.Value = 0.0;
            this.OnlyOneThingConstrained = false;
            InsertIntoCorrectList(p);
        }

        /// <summary>
        /// The parameterless constructor never calls InsertIntoCorrectList, so the copy is not put
        /// in any sketch list by construction; it only gets what CopyDataFrom transfers.
        /// </summary>
        public IwSketchConstraint Copy()
        {
            IwSketchConstraint newIwSketchConstraint = new IwSketchConstraint();
            newIwSketchConstraint.CopyDataFrom(this);
            return newIwSketchConstraint;
        }

        public IwSketchConstraint(IwSketch p, IwConstraintType constraintConstraintType) : this()
        {
            this.ConstraintType = constraintConstraintType;
            this.m_sketch = p;
            this.Value = 0.0;
            this.OnlyOneThingConstrained = false;
            InsertIntoCorrectList(p);
        }

        // One things constrained constructor
        public IwSketchConstraint(IwSketch sketch, IwSketchVertex vert, IwVector3d pt) : this()
        {
            Sketch = sketch;
            ConstraintType = IwConstraintType.FixPoint;
            // FixPoint with a single linked vertex; the LockDown constructor below uses this form
            // to pin hidden endpoint vertices and the circle centre.
            OnlyOneThingConstrained = true;
            // The target point is stored in FixedPoint, and the vertex is linked only after the
            // constraint is in the sketch's list.
            this.FixedPoint = pt;
            InsertIntoCorrectList(sketch);
            LinkToToOtherObject(vert, IwObjectRelationType.Equal);
        }

        // standard line constraint constructor
        public IwSketchConstraint(IwConstraintType type, IwSketch sketch, IwSketchEdge edge) : this()
        {
            this.m_sketch = sketch;
            ConstraintType = type;
            OnlyOneThingConstrained = true;
            InsertIntoCorrectList(sketch);
            LinkToToOtherObject(edge, IwObjectRelationType.Equal);

            // For a line edge, LockDown becomes helper objects: two hidden, unselectable vertices
            // at the current start and end points, each pinned by a FixPoint constraint and tied
            // to the edge by a PointOnLine constraint. Each helper registers itself in the sketch,
            // so the locals are not kept.
            if ((ConstraintType == IwConstraintType.LockDown) && ((edge as IwSketchLineEdge) != null))
            {
                IwSketchVertex vts = new IwSketchVertex(sketch, edge.StartPoint);
                IwSketchVertex vte = new IwSketchVertex(sketch, edge.EndPoint);
                vts.IsVisible = false;
                vts.IsSelectable = false;
                vte.IsVisible = false;
                vte.IsSelectable = false;
                IwSketchConstraint fixstart = new IwSketchConstraint(sketch, vts, edge.StartPoint);
                IwSketchConstraint fixend = new IwSketchConstraint(sketch, vte, edge.EndPoint);
                fixstart.IsVisible = false;
                fixend.IsVisible = false;
                fixstart.IsSelectable = false;
                fixend.IsSelectable = false;
                // These use the vertex-and-edge constructor, so they carry its default Value of -1
                // and ValueIsConstant false.
                IwSketchConstraint pointsonline = new IwSketchConstraint(IwConstraintType.PointOnLine, sketch, vts, edge);
                IwSketchConstraint pointsonline2 = new IwSketchConstraint(IwConstraintType.PointOnLine, sketch, vte, edge);
                pointsonline.IsVisible = false;
                pointsonline2.IsVisible = false;
                pointsonline.IsSelectable = false;
                pointsonline2.IsSelectable = false;

                // The helper vertices are also appended to the edge's own vertex list, after any
                // vertices it already has.
                edge.Vertices.Add(vts);
                edge.Vertices.Add(vte);
            }
            // support of constructing a circle with center lock down using a single circle edge to describe that
            if ((ConstraintType == IwConstraintType.LockDown) && ((edge as IwSketchCircleEdge) != null))
            {
                // a circle has one vertex
                IwSketchVertex vtcenter = edge.Vertices[0];
                // radius is the only that the edge needs
                double radius = edge.RadiusOfCirOrArc;

                // create a constraint to fix the center to a point
                // Intentionally throw away the constraint created - since it gets added to the sketch and then we get it back later.
                // Note also that linking an object to the constraint automatically adds it to the constraint
                // I don't want to have to write special case for reading in the constraint to put in that circle case that gets regenerated.
                // This is the only way it gets created and I didn't build any other methods of construction for a circle with a center lock down.
                new IwSketchConstraint(sketch, vtcenter, edge.StartPoint);

                // No vertices are passed, so the radial dimension links to the circle edge only.
                IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();
                IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
                edges.Add(edge);

                // The dimension is placed along the 45-degree direction from the centre, at 1.5
                // times the radius. With radius 2, vec becomes (1.414, 1.414, 0) and the start
                // point lands at centre + (2.121, 2.121, 0), a distance of 3.
                IwVector3d vec = new IwVector3d(1,1,0);
                vec.Unitize();
                vec *= radius;

                // Take the circle radius vector and scale it by 1.5
                IwVector3d startPoint = vtcenter.Point + (vec + (vec*0.5));

                // The dimension is seeded with the circle's current radius.
                double value = radius;

                IwSketchDimension radiusdimension = new IwSketchDimension(sketch, edges, vertices, startPoint, IwConstraintType.RadialDimension, value);
                radiusdimension.IsVisible = true;
            }
        }

        /// <summary>
        /// Builds a constraint over one or more dimensions. Value, Value2, the time stamp and the
        /// constant flag are copied from the first dimension only, and then every dimension is
        /// linked.
        /// </summary>
        public IwSketchConstraint(IwConstraintType type, IwSketch sketch, IwTArray<IwSketchDimension> dimensions) : this()
        {
            if(dimensions.Size > 0)
            {
                this.Value = dimensions.FirstElement.Value;
                this.ValueTimeStamp = dimensions.FirstElement.ValueTimeStamp;
                this.Value2 = dimensions.FirstElement.Value2;
                this.ValueIsConstant = dimensions.FirstElement.ValueIsConstant;
            }
            else
            {
                // An empty array reaches IwAssert.Fails. If execution continues, the value fields
                // keep their defaults and nothing is linked.
                IwAssert.Fails();
            }
            m_sketch = sketch;
            ConstraintType = type;
            OnlyOneThingConstrained = false;
            InsertIntoCorrectList(sketch);
            foreach(var dim in dimensions)
            {
                LinkToToOtherObject(dim, IwObjectRelationType.Equal); 
            }
        }

        /// <summary>
        /// General single-vertex constraint with Value 0; the caller supplies the type.
        /// </summary>
        public IwSketchConstraint(IwConstraintType type, IwSketch sketch, IwSketchVertex vertex) : this()
        {
            Value = 0.0;
            m_sketch = sketch;
            ConstraintType = type;
            OnlyOneThingConstrained = false;
            InsertIntoCorrectList(sketch);
            LinkToToOtherObject(vertex, IwObjectRelationType.Equal);
        }

        /// <summary>
        /// Two-edge constraint; the edges are linked in argument order after the constraint joins
        /// the sketch list.
        /// </summary>
        public IwSketchConstraint(IwConstraintType type, IwSketch sketch, IwSketchEdge edge0, IwSketchEdge edge1) : this()
        {
            m_sketch = sketch;
            ConstraintType = type;
            OnlyOneThingConstrained = false;
            InsertIntoCorrectList(sketch);
            LinkToToOtherObject(edge0, IwObjectRelationType.Equal);
            LinkToToOtherObject(edge1, IwObjectRelationType.Equal);
        }

        public IwSketchConstraint(IwConstraintType type, IwSketch sketch, IwSketchVertex vert0, IwSketchVertex vert1) : this()
        {
            m_sketch = sketch;
            ConstraintType = type;
            OnlyOneThingConstrained = false;
            InsertIntoCorrectList(sketch);
            LinkToToOtherObject(vert0, IwObjectRelationType.Equal);
            LinkToToOtherObject(vert1, IwObjectRelationType.Equal);
        }

        /// <summary>
        /// Links two vertices and then one edge, in that order.
        /// </summary>
        public IwSketchConstraint(IwConstraintType type, IwSketch sketch, IwSketchVertex vert, IwSketchVertex vert2, IwSketchEdge edge) : this()
        {
            m_sketch = sketch;
            ConstraintType = type;
            OnlyOneThingConstrained = false;
            InsertIntoCorrectList(sketch);
            LinkToToOtherObject(vert, IwObjectRelationType.Equal);
            LinkToToOtherObject(vert2, IwObjectRelationType.Equal);
            LinkToToOtherObject(edge, IwObjectRelationType.Equal);
        }

        /// <summary>
        /// Vertex-and-edge constraint with an optional value. The default -1 is stored as is, and
        /// the flag goes into ValueIsConstant.
        /// </summary>
        public IwSketchConstraint(  IwConstraintType type, 
                                    IwSketch sketch, 
                                    IwSketchVertex vert, 
                                    IwSketchEdge edge, 
                                    double value = -1, 
                                    bool valIsConstraint = false
                                  ) : this()
        {
            this.Value = value;
            this.ValueIsConstant = valIsConstraint;
            m_sketch = sketch;
            ConstraintType = type;
            OnlyOneThingConstrained = false;
            InsertIntoCorrectList(sketch);
            LinkToToOtherObject(vert, IwObjectRelationType.Equal);
            LinkToToOtherObject(edge, IwObjectRelationType.Equal);
        }


        /// <summary>
        /// The IsDisposed check makes repeated calls do nothing. On explicit disposal, a LockDown
        /// constraint also disposes every vertex in its Vertices list; the constraint then leaves
        /// the sketch's constraint guid mapper before the base class releases the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (ConstraintType == IwConstraintType.LockDown)
                    {
                        foreach(var item in Vertices)
                        {
                            item.Dispose();
                        }
                    }
                    Sketch.ConstraintGuidMapper.RemoveObject(this);
                }
                base.Dispose(disposing); 
            }
        }

        /// <summary>
        /// The base reader fills the fields and records pending relation indices, and then the
        /// constraint is put into the sketch's constraint list. When ReadSketchFromDB is the
        /// caller, AddAllRelations attaches the links afterwards, so none exist yet at insertion.
        /// </summary>
        public override void ReadFromDB(IwDatabaseIO db, object sketchObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
        {
            base.ReadFromDB(db, sketchObj, relationIndicesDictionary, attributeIndexArray);
            (sketchObj as IwSketch).InsertSketchConstraint(this, null);
        }

        /// <summary>
        /// Diagnostic text of the form "Constraint &lt;UniqueId&gt; &lt;ConstraintType&gt;
        /// &lt;ConstraintClass&gt;".
        /// </summary>
        public override string ToString()
        {
            return "Constraint " +
                this.UniqueId.ToString() + " " +
                this.ConstraintType.ToString() + " " +
                this.ConstraintClass.ToString();
        }
    }
}
