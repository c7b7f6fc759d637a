using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Sketch;

// This namespace keeps older enums under the kernel's names, so the kernel's are named apart.
using SketchConstraintType = Teltazo.SolidsSharp.Sketch.IwConstraintType;
using SketchVertexType = Teltazo.SolidsSharp.Sketch.IwSketchVertexType;

namespace Teltazo.SketchingKernel
{
    /// <summary>
    /// The sketch's geometric constraint solver. It reads every constraint and dimension of an
    /// <see cref="IwSketch"/> as equations over what is free to move (vertex positions in the
    /// sketch plane and circle radii; an arc's radius is the distance from its centre to its start,
    /// and every other edge follows its vertices), solves them with a damped Gauss-Newton iteration
    /// of minimum-norm steps, and writes the result back through the vertices' and edges' own
    /// members. Fixed points, frozen or derived vertices and locked-down edges are held where they
    /// are.
    /// </summary>
    public class IwSketchInterface
    {
        /// <summary>Iterations before a solve that has not reached the tolerance gives up.</summary>
        private const int m_maximumIterations = 100;

        /// <summary>Largest damping tried before a step that does not improve counts as failure.</summary>
        private const double m_maximumDamping = 1.0e10;

        /// <summary>Converged residuals are below this times the sketch size.</summary>
        private const double m_relativeTolerance = 1.0e-9;

        /// <summary>
        /// A constraint whose (normalised) row of the Jacobian lies within this of the others' span
        /// repeats them.
        /// </summary>
        private const double m_rankTolerance = 1.0e-5;

        /// <summary>
        /// A value is determined when free motion moves it by less than this (squared, relative).
        /// </summary>
        private const double m_determinedTolerance = 1.0e-6;

        private readonly IwSketch m_sketch;

        // The model of the sketch that Load builds.
        private readonly List<SolverPoint> m_points = new List<SolverPoint>();
        private readonly Dictionary<IwSketchVertex, SolverPoint> m_pointOfVertex = new Dictionary<IwSketchVertex, SolverPoint>();
        private readonly Dictionary<IwSketchEdge, SolverValue> m_circleRadius = new Dictionary<IwSketchEdge, SolverValue>();
        private readonly List<Equation> m_equations = new List<Equation>();
        private double[] m_x = Array.Empty<double>();
        private double m_scale = 1.0;
        private bool m_heldConflict;

        public IwSketchInterface(IwSketch sketch)
        {
            m_sketch = sketch;
        }

        #region Public methods

        /// <summary>
        /// Solves the sketch's constraints and dimensions. Ok and Redundant (constraints that repeat
        /// each other but all hold) write the solved geometry back; DidNotConverge (constraints in
        /// conflict, or an iteration that fails) leaves the geometry as it was. The result is also
        /// left in the sketch's ConstraintsConverge and ConstraintsRedundant flags.
        /// </summary>
        public SolverResultFlag LoadConstraintsAndSolve()
        {
            Load(0.0);

            SolverResultFlag result;
            if (m_heldConflict || !Solve())
            {
                result = SolverResultFlag.DidNotConverge;
            }
            else
            {
                result = IsRedundant() ? SolverResultFlag.Redundant : SolverResultFlag.Ok;
                WriteBack();
            }

            m_sketch.ConstraintsConverge = result == SolverResultFlag.Ok;
            m_sketch.ConstraintsRedundant = result == SolverResultFlag.Redundant;
            return result;
        }

        /// <summary>
        /// Sets IsFullyConstrained on every vertex and edge of the sketch: true where the
        /// constraints leave no free motion. The test is made on the constraints' linearisation at
        /// the current geometry; size (the sketch's extent) is the length scale of the probe steps
        /// and of the angle constraints.
        /// </summary>
        public void FindAndMarkConstrainedEntities(double size)
        {
            Load(size);
            bool[] determined = DeterminedVariables();

            foreach (SolverPoint point in m_points)
            {
                point.Vertex.IsFullyConstrained = IsDetermined(point.X, determined) && IsDetermined(point.Y, determined);
            }

            IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
            m_sketch.GetEdges(edges, false);
            foreach (IwSketchEdge edge in edges)
            {
                // A mirror edge is set by its reference and mirror points and keeps its own mark.
                if (edge is IwSketchMirrorEdge)
                    continue;

                IwTArray<IwSketchVertex> vertices = edge.Vertices;
                bool constrained = vertices.Size > 0;
                foreach (IwSketchVertex vertex in vertices)
                {
                    constrained &= vertex.IsFullyConstrained;
                }
                if (m_circleRadius.TryGetValue(edge, out SolverValue radius))
                {
                    constrained &= IsDetermined(radius, determined);
                }
                edge.IsFullyConstrained = constrained;
            }
        }

        #endregion

        #region Model

        /// <summary>
        /// One solver quantity: a variable (Index into the value vector) or a held value.
        /// </summary>
        private sealed class SolverValue
        {
            public int Index = -1;
            public double Held;
        }

        /// <summary>
        /// A sketch vertex in the sketch plane.
        /// </summary>
        private sealed class SolverPoint
        {
            public IwSketchVertex Vertex;
            public SolverValue X;
            public SolverValue Y;
        }

        /// <summary>
        /// A circle (centre and radius value) or an arc (start, centre, end; its radius is the
        /// centre-to-start distance). From and To are the arc's ends in its curve's direction.
        /// </summary>
        private sealed class Round
        {
            public SolverPoint Center;
            public SolverValue Radius;
            public SolverPoint From;
            public SolverPoint To;
        }

        /// <summary>
        /// One scalar equation: Residual is zero when it holds. Variables are the value indices it
        /// reads.
        /// </summary>
        private sealed class Equation
        {
            public int[] Variables;
            public Func<double> Residual;
        }

        /// <summary>
        /// A vector in the sketch plane.
        /// </summary>
        private readonly struct Vec
        {
            public readonly double X;
            public readonly double Y;

            public Vec(double x, double y)
            {
                X = x;
                Y = y;
            }

            public static Vec operator +(Vec a, Vec b) => new Vec(a.X + b.X, a.Y + b.Y);
            public static Vec operator -(Vec a, Vec b) => new Vec(a.X - b.X, a.Y - b.Y);
            public static Vec operator *(double s, Vec a) => new Vec(s * a.X, s * a.Y);

            public double Dot(Vec b) => X * b.X + Y * b.Y;
            public double Cross(Vec b) => X * b.Y - Y * b.X;
            public double Length() => Math.Sqrt(X * X + Y * Y);
            public Vec Perpendicular() => new Vec(-Y, X);

            /// <summary>The unit vector, or zero for a zero vector.</summary>
            public Vec Unit()
            {
                double length = Length();
                return length > 1.0e-300 ? new Vec(X / length, Y / length) : new Vec(0.0, 0.0);
            }
        }

        private double Get(SolverValue value) => value.Index >= 0 ? m_x[value.Index] : value.Held;

        private Vec Pos(SolverPoint point) => new Vec(Get(point.X), Get(point.Y));

        private double RadiusOf(Round round) => round.Radius != null ? Get(round.Radius) : (Pos(round.From) - Pos(round.Center)).Length();

        private static double Sign(double value) => value < 0.0 ? -1.0 : 1.0;

        /// <summary>The angle brought into (-pi, pi].</summary>
        private static double WrapAngle(double angle)
        {
            angle = Math.IEEERemainder(angle, 2.0 * Math.PI);
            return angle <= -Math.PI ? angle + 2.0 * Math.PI : angle;
        }

        /// <summary>
        /// Builds the model: the variables (every vertex that is not held, every circle radius that
        /// is not locked) and the equations of every constraint and dimension. A positive size
        /// replaces the sketch's own extent as the length scale.
        /// </summary>
        private void Load(double size)
        {
            m_points.Clear();
            m_pointOfVertex.Clear();
            m_circleRadius.Clear();
            m_equations.Clear();
            m_heldConflict = false;

            IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();
            m_sketch.GetVertices(vertices, false);
            IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
            m_sketch.GetEdges(edges, false);
            IwTArray<IwConstraintOrDimensionAbstract> constraints = m_sketch.GetConstraintsAndDimensions();

            // The length scale: the extent of the vertices and circles.
            IwExtent3d box = new IwExtent3d();
            box.Init();
            foreach (IwSketchVertex vertex in vertices)
            {
                box.AddPoint3d(new IwVector3d(vertex.Point.x, vertex.Point.y, 0.0));
            }
            double extent = vertices.Size > 0 ? box.DiagonalVector.Length() : 0.0;
            foreach (IwSketchEdge edge in edges)
            {
                if (edge is IwSketchCircleEdge)
                    extent = Math.Max(extent, 2.0 * Math.Abs(edge.Radius));
            }
            m_scale = size > 0.0 ? size : Math.Max(extent, 1.0e-3);

            // Held vertices and radii: frozen and derived vertices where they are, fixed points at
            // their fixed point, locked-down edges as they stand.
            var heldAt = new Dictionary<IwSketchVertex, Vec>();
            var lockedRadius = new HashSet<IwSketchEdge>();
            foreach (IwSketchVertex vertex in vertices)
            {
                if (vertex.IsFrozen || vertex.VertexType == SketchVertexType.Derived)
                    heldAt[vertex] = new Vec(vertex.Point.x, vertex.Point.y);
            }
            foreach (IwConstraintOrDimensionAbstract constraint in constraints)
            {
                if (!IsSolved(constraint))
                    continue;
                if (constraint.ConstraintType == SketchConstraintType.FixPoint)
                {
                    foreach (IwSketchVertex vertex in constraint.Vertices)
                    {
                        Vec at = vertex.IsFrozen ? new Vec(vertex.Point.x, vertex.Point.y) : new Vec(constraint.FixedPoint.x, constraint.FixedPoint.y);
                        Hold(heldAt, vertex, at);
                    }
                }
                else if (constraint.ConstraintType == SketchConstraintType.LockDown)
                {
                    foreach (IwSketchEdge edge in constraint.Edges)
                    {
                        foreach (IwSketchVertex vertex in edge.Vertices)
                        {
                            if (!heldAt.ContainsKey(vertex))
                                heldAt[vertex] = new Vec(vertex.Point.x, vertex.Point.y);
                        }
                        lockedRadius.Add(edge);
                    }
                }
            }

            var values = new List<double>();
            foreach (IwSketchVertex vertex in vertices)
            {
                if (!m_pointOfVertex.ContainsKey(vertex))
                    AddPoint(vertex, heldAt, values);
            }
            foreach (IwSketchEdge edge in edges)
            {
                if (edge is IwSketchCircleEdge && edge.Vertices.Size > 0)
                {
                    var radius = new SolverValue { Held = edge.Radius };
                    if (!lockedRadius.Contains(edge))
                    {
                        radius.Index = values.Count;
                        values.Add(edge.Radius);
                    }
                    m_circleRadius[edge] = radius;
                }
            }
            m_x = values.ToArray();

            // An arc's end lies on the circle through its start.
            foreach (IwSketchEdge edge in edges)
            {
                Round arc = edge is IwSketchArcEdge ? RoundOf(edge) : null;
                if (arc != null)
                    AddEquation(() => (Pos(arc.To) - Pos(arc.Center)).Length() - (Pos(arc.From) - Pos(arc.Center)).Length(), true, arc);
            }

            foreach (IwConstraintOrDimensionAbstract constraint in constraints)
            {
                if (IsSolved(constraint))
                    AddConstraintEquations(constraint);
            }
        }

        /// <summary>
        /// Reference (driven) dimensions, operations such as fillets and the types no longer used
        /// are no equations.
        /// </summary>
        private static bool IsSolved(IwConstraintOrDimensionAbstract constraint)
        {
            if (constraint.IsDisposed)
                return false;
            if (constraint.ConstraintClass != IwConstraintClass.StandardConstraint)
                return false;
            return constraint.ConstraintType != SketchConstraintType.EqualValue &&
                   constraint.ConstraintType != SketchConstraintType.FilletVertexOperation;
        }

        private void Hold(Dictionary<IwSketchVertex, Vec> heldAt, IwSketchVertex vertex, Vec at)
        {
            // Two fixed points on one vertex that name different places cannot both hold.
            if (heldAt.TryGetValue(vertex, out Vec already) && (already - at).Length() > m_relativeTolerance * m_scale)
                m_heldConflict = true;
            heldAt[vertex] = at;
        }

        private SolverPoint AddPoint(IwSketchVertex vertex, Dictionary<IwSketchVertex, Vec> heldAt, List<double> values)
        {
            var point = new SolverPoint { Vertex = vertex, X = new SolverValue(), Y = new SolverValue() };
            if (heldAt != null && heldAt.TryGetValue(vertex, out Vec at))
            {
                point.X.Held = at.X;
                point.Y.Held = at.Y;
            }
            else if (values != null)
            {
                point.X.Index = values.Count;
                values.Add(vertex.Point.x);
                point.Y.Index = values.Count;
                values.Add(vertex.Point.y);
            }
            else
            {
                point.X.Held = vertex.Point.x;
                point.Y.Held = vertex.Point.y;
            }
            m_points.Add(point);
            m_pointOfVertex[vertex] = point;
            return point;
        }

        /// <summary>
        /// The solver point of a vertex; one that the sketch does not list is held where it is.
        /// </summary>
        private SolverPoint PointOf(IwSketchVertex vertex)
        {
            if (vertex == null)
                return null;
            return m_pointOfVertex.TryGetValue(vertex, out SolverPoint point) ? point : AddPoint(vertex, null, null);
        }

        /// <summary>The two ends of a line edge, or false.</summary>
        private bool LineOf(IwSketchEdge edge, out SolverPoint start, out SolverPoint end)
        {
            start = end = null;
            if (edge == null || !edge.IsLine)
                return false;
            IwTArray<IwSketchVertex> vertices = edge.Vertices;
            if (vertices.Size < 2 || vertices.FirstElement == vertices.LastElement)
                return false;
            start = PointOf(vertices.FirstElement);
            end = PointOf(vertices.LastElement);
            return true;
        }

        /// <summary>The circle or arc of an edge, or null.</summary>
        private Round RoundOf(IwSketchEdge edge)
        {
            if (edge is IwSketchCircleEdge && m_circleRadius.TryGetValue(edge, out SolverValue radius))
            {
                return new Round { Center = PointOf(edge.Vertices.FirstElement), Radius = radius };
            }
            if (edge is IwSketchArcEdge && edge.Vertices.Size == 3)
            {
                IwTArray<IwSketchVertex> vertices = edge.Vertices;
                // The curve runs from the start to the end, or back when its orientation is opposite.
                bool opposite = edge.Orientation == IwOrientationType.OppositeOrientation;
                return new Round
                {
                    Center = PointOf(vertices[1]),
                    From = PointOf(opposite ? vertices[2] : vertices[0]),
                    To = PointOf(opposite ? vertices[0] : vertices[2]),
                };
            }
            return null;
        }

        /// <summary>The two points a distance-type constraint measures between.</summary>
        private bool PointPairOf(IwConstraintOrDimensionAbstract constraint, out SolverPoint first, out SolverPoint second)
        {
            first = second = null;
            IwTArray<IwSketchVertex> vertices = constraint.Vertices;
            if (vertices.Size == 2)
            {
                first = PointOf(vertices[0]);
                second = PointOf(vertices[1]);
            }
            else if (constraint.Edges.Size == 1)
            {
                first = PointOf(constraint.Edges[0].StartVertex);
                second = PointOf(constraint.Edges[0].EndVertex);
            }
            return first != null && second != null && first != second;
        }

        /// <summary>
        /// Adds an equation over the variables of the given points, values and rounds. An equation
        /// with no variable is checked at once: it either holds and is dropped, or conflicts.
        /// isInternal marks an arc's own consistency, which is no constraint of the user's.
        /// </summary>
        private void AddEquation(Func<double> residual, bool isInternal, params object[] parts)
        {
            var variables = new List<int>();
            void Use(SolverValue value)
            {
                if (value != null && value.Index >= 0 && !variables.Contains(value.Index))
                    variables.Add(value.Index);
            }
            void UsePoint(SolverPoint point)
            {
                if (point != null)
                {
                    Use(point.X);
                    Use(point.Y);
                }
            }
            foreach (object part in parts)
            {
                switch (part)
                {
                    case SolverPoint point:
                        UsePoint(point);
                        break;
                    case SolverValue value:
                        Use(value);
                        break;
                    case Round round:
                        UsePoint(round.Center);
                        Use(round.Radius);
                        UsePoint(round.From);
                        UsePoint(round.To);
                        break;
                }
            }

            if (variables.Count == 0)
            {
                // An arc held whole keeps the shape it has; anything else held must hold.
                if (!isInternal && Math.Abs(residual()) > Tolerance)
                    m_heldConflict = true;
                return;
            }
            m_equations.Add(new Equation { Variables = variables.ToArray(), Residual = residual });
        }

        private void AddEquation(Func<double> residual, params object[] parts) => AddEquation(residual, false, parts);

        /// <summary>
        /// Adds the equation of a measured quantity. A dimension holds its Value (degrees for
        /// angles, which measure in radians); a constraint of a dimension's type holds the value
        /// measured as the sketch stands, so the quantity keeps its size through the solve.
        /// </summary>
        private void AddValueEquation(IwConstraintOrDimensionAbstract constraint, Func<double> measure, bool isAngle, params object[] parts)
        {
            double target;
            if (constraint is IwSketchDimension)
                target = isAngle ? IwMath.DegreesToRadians(constraint.Value) : constraint.Value;
            else
                target = measure();

            if (isAngle)
                AddEquation(() => m_scale * WrapAngle(measure() - target), parts);
            else
                AddEquation(() => measure() - target, parts);
        }

        private double Tolerance => m_relativeTolerance * m_scale;

        #endregion

        #region Constraint equations

        private void AddConstraintEquations(IwConstraintOrDimensionAbstract constraint)
        {
            IwTArray<IwSketchEdge> edges = constraint.Edges;
            IwTArray<IwSketchVertex> vertices = constraint.Vertices;
            IwSketchEdge edge0 = edges.Size > 0 ? edges[0] : null;
            IwSketchEdge edge1 = edges.Size > 1 ? edges[1] : null;

            switch (constraint.ConstraintType)
            {
                case SketchConstraintType.HorizontalConstraint:
                case SketchConstraintType.VerticalConstraint:
                {
                    // A line's two ends, or every vertex with the first, share y (horizontal) or x.
                    bool horizontal = constraint.ConstraintType == SketchConstraintType.HorizontalConstraint;
                    var points = new List<SolverPoint>();
                    if (edge0 != null && edge0.StartVertex != null && edge0.EndVertex != null)
                    {
                        points.Add(PointOf(edge0.StartVertex));
                        points.Add(PointOf(edge0.EndVertex));
                    }
                    else
                    {
                        foreach (IwSketchVertex vertex in vertices)
                            points.Add(PointOf(vertex));
                    }
                    for (int i = 1; i < points.Count; i++)
                    {
                        SolverPoint a = points[0], b = points[i];
                        if (a == b)
                            continue;
                        if (horizontal)
                            AddEquation(() => Get(b.Y) - Get(a.Y), a, b);
                        else
                            AddEquation(() => Get(b.X) - Get(a.X), a, b);
                    }
                    break;
                }

                case SketchConstraintType.Parallel:
                case SketchConstraintType.Perpendicular:
                {
                    if (!LineOf(edge0, out SolverPoint a, out SolverPoint b) || !LineOf(edge1, out SolverPoint c, out SolverPoint d))
                        break;
                    if (constraint.ConstraintType == SketchConstraintType.Parallel)
                        AddEquation(() => m_scale * (Pos(b) - Pos(a)).Unit().Cross((Pos(d) - Pos(c)).Unit()), a, b, c, d);
                    else
                        AddEquation(() => m_scale * (Pos(b) - Pos(a)).Unit().Dot((Pos(d) - Pos(c)).Unit()), a, b, c, d);
                    break;
                }

                case SketchConstraintType.Collinear:
                {
                    // Both ends of the second line lie on the first line.
                    if (!LineOf(edge0, out SolverPoint a, out SolverPoint b) || !LineOf(edge1, out SolverPoint c, out SolverPoint d))
                        break;
                    AddPointOnLine(c, a, b);
                    AddPointOnLine(d, a, b);
                    break;
                }

                case SketchConstraintType.TwinLines:
                {
                    // Parallel, of equal length, and with the ends facing each other across the
                    // lines: the second line is the first one moved square to its direction.
                    if (!LineOf(edge0, out SolverPoint a, out SolverPoint b) || !LineOf(edge1, out SolverPoint c, out SolverPoint d))
                        break;
                    if ((Pos(b) - Pos(a)).Dot(Pos(d) - Pos(c)) < 0.0)
                        (c, d) = (d, c);
                    SolverPoint c0 = c, d0 = d;
                    AddEquation(() => (Pos(d0) - Pos(c0) - (Pos(b) - Pos(a))).X, a, b, c0, d0);
                    AddEquation(() => (Pos(d0) - Pos(c0) - (Pos(b) - Pos(a))).Y, a, b, c0, d0);
                    AddEquation(() => (Pos(b) - Pos(a)).Unit().Dot(Pos(c0) - Pos(a)), a, b, c0);
                    break;
                }

                case SketchConstraintType.Equal:
                {
                    if (LineOf(edge0, out SolverPoint a, out SolverPoint b) && LineOf(edge1, out SolverPoint c, out SolverPoint d))
                    {
                        AddEquation(() => (Pos(b) - Pos(a)).Length() - (Pos(d) - Pos(c)).Length(), a, b, c, d);
                        break;
                    }
                    Round round0 = RoundOf(edge0), round1 = RoundOf(edge1);
                    if (round0 != null && round1 != null)
                        AddEquation(() => RadiusOf(round0) - RadiusOf(round1), round0, round1);
                    break;
                }

                case SketchConstraintType.PointsCoincident:
                {
                    if (vertices.Size >= 2)
                    {
                        SolverPoint first = PointOf(vertices[0]);
                        for (int i = 1; i < vertices.Size; i++)
                        {
                            SolverPoint other = PointOf(vertices[i]);
                            if (other == first)
                                continue;
                            AddEquation(() => Get(other.X) - Get(first.X), first, other);
                            AddEquation(() => Get(other.Y) - Get(first.Y), first, other);
                        }
                    }
                    else if (vertices.Size == 1 && edge0 != null)
                    {
                        // A vertex coincident with an edge lies on it.
                        AddPointOnEdge(constraint, vertices[0], edge0);
                    }
                    break;
                }

                case SketchConstraintType.PointOn:
                case SketchConstraintType.PointOnLine:
                {
                    if (vertices.Size > 0 && edge0 != null)
                        AddPointOnEdge(constraint, vertices[0], edge0);
                    break;
                }

                case SketchConstraintType.MirrorPoints:
                {
                    // The two vertices are mirror images across the line: their midpoint lies on
                    // it and the segment between them is square to it.
                    if (vertices.Size != 2 || !LineOf(edge0, out SolverPoint a, out SolverPoint b))
                        break;
                    SolverPoint p = PointOf(vertices[0]), q = PointOf(vertices[1]);
                    AddEquation(() => (Pos(b) - Pos(a)).Unit().Cross(0.5 * (Pos(p) + Pos(q)) - Pos(a)), a, b, p, q);
                    AddEquation(() => (Pos(b) - Pos(a)).Unit().Dot(Pos(q) - Pos(p)), a, b, p, q);
                    break;
                }

                case SketchConstraintType.Tangent:
                    AddTangentEquations(constraint, edges, vertices);
                    break;

                case SketchConstraintType.FixPoint:
                case SketchConstraintType.LockDown:
                    // Held in Load.
                    break;

                default:
                    AddDimensionEquations(constraint, edges, vertices);
                    break;
            }
        }

        /// <summary>The point lies on the (unbounded) line through a and b.</summary>
        private void AddPointOnLine(SolverPoint p, SolverPoint a, SolverPoint b)
        {
            if (p == a || p == b)
                return;
            AddEquation(() => (Pos(b) - Pos(a)).Unit().Cross(Pos(p) - Pos(a)), p, a, b);
        }

        /// <summary>
        /// The vertex lies on the edge: at the constraint's Value as a normalised parameter when
        /// ValueIsConstant marks one (0.5 is the middle), anywhere on it otherwise. A free-form
        /// edge's curve is taken as it stands.
        /// </summary>
        private void AddPointOnEdge(IwConstraintOrDimensionAbstract constraint, IwSketchVertex vertex, IwSketchEdge edge)
        {
            SolverPoint p = PointOf(vertex);
            bool atParameter = constraint.ValueIsConstant && constraint.Value >= 0.0 && constraint.Value <= 1.0 &&
                               constraint.ConstraintType != SketchConstraintType.PointOnLine;
            double t = constraint.Value;

            if (LineOf(edge, out SolverPoint a, out SolverPoint b))
            {
                if (p == a || p == b)
                    return;
                if (atParameter)
                {
                    AddEquation(() => (Pos(p) - (Pos(a) + t * (Pos(b) - Pos(a)))).X, p, a, b);
                    AddEquation(() => (Pos(p) - (Pos(a) + t * (Pos(b) - Pos(a)))).Y, p, a, b);
                }
                else
                {
                    AddPointOnLine(p, a, b);
                }
                return;
            }

            Round round = RoundOf(edge);
            if (round != null)
            {
                if (p == round.From || p == round.To || p == round.Center)
                    return;
                if (atParameter)
                {
                    Func<Vec> target = () =>
                    {
                        Vec center = Pos(round.Center);
                        double radius = RadiusOf(round);
                        double angle;
                        if (round.From == null)
                        {
                            // A full circle starts on +X.
                            angle = 2.0 * Math.PI * t;
                        }
                        else
                        {
                            Vec from = Pos(round.From) - center, to = Pos(round.To) - center;
                            double sweep = Math.Atan2(from.Cross(to), from.Dot(to));
                            if (sweep <= 0.0)
                                sweep += 2.0 * Math.PI;
                            angle = Math.Atan2(from.Y, from.X) + t * sweep;
                        }
                        return center + radius * new Vec(Math.Cos(angle), Math.Sin(angle));
                    };
                    AddEquation(() => (Pos(p) - target()).X, p, round);
                    AddEquation(() => (Pos(p) - target()).Y, p, round);
                }
                else
                {
                    AddEquation(() => (Pos(p) - Pos(round.Center)).Length() - RadiusOf(round), p, round);
                }
                return;
            }

            IwCurve curve = edge.Curve;
            if (curve == null || edge.Vertices.FindElement(vertex, out _))
                return;
            if (atParameter)
            {
                curve.EvaluatePointNormalized(t, out IwVector3d onCurve);
                AddEquation(() => Get(p.X) - onCurve.x, p);
                AddEquation(() => Get(p.Y) - onCurve.y, p);
            }
            else
            {
                // The distance along the curve's normal at the nearest point.
                Vec start = Pos(p);
                double parameter = curve.ClosestPoint(new IwVector3d(start.X, start.Y, vertex.Point.z));
                curve.Evaluate1st(parameter, false, out IwVector3d nearest, out IwVector3d tangent);
                Vec normal = new Vec(tangent.x, tangent.y).Unit().Perpendicular();
                double z = vertex.Point.z;
                AddEquation(() =>
                {
                    Vec at = Pos(p);
                    curve.EvaluatePoint(curve.ClosestPoint(new IwVector3d(at.X, at.Y, z)), out IwVector3d near);
                    return normal.Dot(at - new Vec(near.x, near.y));
                }, p);
            }
        }

        /// <summary>
        /// Tangency: between two edges (line, circle or arc), or at a vertex between the two edges
        /// that meet there, or between its edge and the edge it is placed on. A tangent dimension
        /// (a fillet turned into arcs) also holds its arc's radius at Value.
        /// </summary>
        private void AddTangentEquations(IwConstraintOrDimensionAbstract constraint, IwTArray<IwSketchEdge> edges, IwTArray<IwSketchVertex> vertices)
        {
            if (constraint is IwSketchDimension && constraint.Value > 0.0)
            {
                foreach (IwSketchEdge edge in edges)
                {
                    Round round = RoundOf(edge);
                    if (round == null)
                        continue;
                    double radius = constraint.Value;
                    AddEquation(() => RadiusOf(round) - radius, round);
                    break;
                }
            }

            if (edges.Size >= 2)
            {
                AddEdgeTangency(edges[0], edges[1]);
                return;
            }

            foreach (IwSketchVertex vertex in vertices)
            {
                var meeting = new List<IwSketchEdge>();
                foreach (IwSketchEdge edge in vertex.Edges)
                {
                    if (edge.IsLineOrCircleOrArc && !meeting.Contains(edge))
                        meeting.Add(edge);
                }
                if (meeting.Count == 1)
                {
                    foreach (IwSketchConstraint placed in vertex.Constraints)
                    {
                        if ((placed.ConstraintType == SketchConstraintType.PointOn || placed.ConstraintType == SketchConstraintType.PointOnLine) &&
                            placed.Edges.Size > 0 && placed.Edges[0] != meeting[0] && placed.Edges[0].IsLineOrCircleOrArc)
                        {
                            meeting.Add(placed.Edges[0]);
                            break;
                        }
                    }
                }
                if (meeting.Count >= 2)
                    AddTangencyAtPoint(PointOf(vertex), meeting[0], meeting[1]);
            }
        }

        /// <summary>The direction of an edge at a point on it, or false.</summary>
        private bool DirectionAt(IwSketchEdge edge, SolverPoint p, out Func<Vec> direction, out object part)
        {
            direction = null;
            part = null;
            if (LineOf(edge, out SolverPoint a, out SolverPoint b))
            {
                direction = () => (Pos(b) - Pos(a)).Unit();
                part = new[] { a, b };
                return true;
            }
            Round round = RoundOf(edge);
            if (round != null)
            {
                direction = () => (Pos(p) - Pos(round.Center)).Unit().Perpendicular();
                part = round;
                return true;
            }
            return false;
        }

        private void AddTangencyAtPoint(SolverPoint p, IwSketchEdge edge0, IwSketchEdge edge1)
        {
            if (!DirectionAt(edge0, p, out Func<Vec> t0, out object part0) || !DirectionAt(edge1, p, out Func<Vec> t1, out object part1))
                return;
            var parts = new List<object> { p };
            foreach (object part in new[] { part0, part1 })
            {
                if (part is SolverPoint[] ends)
                    parts.AddRange(ends);
                else
                    parts.Add(part);
            }
            AddEquation(() => m_scale * t0().Cross(t1()), parts.ToArray());
        }

        /// <summary>
        /// An end that two edges share (a circle has no ends, an arc's centre is none), or null.
        /// </summary>
        private SolverPoint SharedEnd(IwSketchEdge edge0, IwSketchEdge edge1)
        {
            bool IsEnd(IwSketchEdge edge, IwSketchVertex vertex)
            {
                if (edge is IwSketchCircleEdge)
                    return false;
                IwTArray<IwSketchVertex> vertices = edge.Vertices;
                if (edge is IwSketchArcEdge)
                    return vertices.Size == 3 && (vertices[0] == vertex || vertices[2] == vertex);
                return vertices.FindElement(vertex, out _);
            }
            foreach (IwSketchVertex vertex in edge0.Vertices)
            {
                if (IsEnd(edge0, vertex) && IsEnd(edge1, vertex))
                    return PointOf(vertex);
            }
            return null;
        }

        private void AddEdgeTangency(IwSketchEdge edge0, IwSketchEdge edge1)
        {
            // Edges that meet at an end are tangent there. (Measured as distances, the touch would
            // be a maximum of the residual, whose slope vanishes at the solution.)
            SolverPoint shared = SharedEnd(edge0, edge1);
            if (shared != null)
            {
                AddTangencyAtPoint(shared, edge0, edge1);
                return;
            }

            bool isLine0 = LineOf(edge0, out SolverPoint a, out SolverPoint b);
            bool isLine1 = LineOf(edge1, out SolverPoint c, out SolverPoint d);
            Round round0 = RoundOf(edge0), round1 = RoundOf(edge1);

            if (isLine0 && isLine1)
            {
                AddEquation(() => m_scale * (Pos(b) - Pos(a)).Unit().Cross((Pos(d) - Pos(c)).Unit()), a, b, c, d);
            }
            else if ((isLine0 && round1 != null) || (isLine1 && round0 != null))
            {
                // The centre lies its radius from the line, on the side it is on.
                SolverPoint s = isLine0 ? a : c, e = isLine0 ? b : d;
                Round round = isLine0 ? round1 : round0;
                Func<double> side = () => (Pos(e) - Pos(s)).Unit().Cross(Pos(round.Center) - Pos(s));
                double sign = Sign(side());
                AddEquation(() => sign * side() - RadiusOf(round), s, e, round);
            }
            else if (round0 != null && round1 != null)
            {
                // Touching from outside (centres the sum of the radii apart) or inside (the
                // difference), whichever the sketch is nearer to.
                Func<double> distance = () => (Pos(round1.Center) - Pos(round0.Center)).Length();
                double centers = distance(), radius0 = RadiusOf(round0), radius1 = RadiusOf(round1);
                if (Math.Abs(centers - (radius0 + radius1)) <= Math.Abs(centers - Math.Abs(radius0 - radius1)))
                {
                    AddEquation(() => distance() - (RadiusOf(round0) + RadiusOf(round1)), round0, round1);
                }
                else
                {
                    double sign = Sign(radius0 - radius1);
                    AddEquation(() => distance() - sign * (RadiusOf(round0) - RadiusOf(round1)), round0, round1);
                }
            }
        }

        /// <summary>
        /// The dimension types: each measures a quantity that must equal Value.
        /// </summary>
        private void AddDimensionEquations(IwConstraintOrDimensionAbstract constraint, IwTArray<IwSketchEdge> edges, IwTArray<IwSketchVertex> vertices)
        {
            IwSketchEdge edge0 = edges.Size > 0 ? edges[0] : null;
            IwSketchEdge edge1 = edges.Size > 1 ? edges[1] : null;

            switch (constraint.ConstraintType)
            {
                case SketchConstraintType.EdgeLengthDimension:
                {
                    if (LineOf(edge0, out SolverPoint a, out SolverPoint b))
                        AddValueEquation(constraint, () => (Pos(b) - Pos(a)).Length(), false, a, b);
                    break;
                }

                case SketchConstraintType.PointsDistanceDimension:
                {
                    if (PointPairOf(constraint, out SolverPoint a, out SolverPoint b))
                        AddValueEquation(constraint, () => (Pos(b) - Pos(a)).Length(), false, a, b);
                    break;
                }

                case SketchConstraintType.HorizontalDimension:
                case SketchConstraintType.VerticalDimension:
                {
                    // The distance along x (horizontal) or y, the two points keeping their order.
                    if (!PointPairOf(constraint, out SolverPoint a, out SolverPoint b))
                        break;
                    bool horizontal = constraint.ConstraintType == SketchConstraintType.HorizontalDimension;
                    Func<double> difference = horizontal ? () => Get(b.X) - Get(a.X) : () => Get(b.Y) - Get(a.Y);
                    double sign = Sign(difference());
                    AddValueEquation(constraint, () => sign * difference(), false, a, b);
                    break;
                }

                case SketchConstraintType.RadialDimension:
                case SketchConstraintType.DiameterDimension:
                {
                    Round round = RoundOf(edge0);
                    if (round == null)
                        break;
                    double factor = constraint.ConstraintType == SketchConstraintType.DiameterDimension ? 2.0 : 1.0;
                    AddValueEquation(constraint, () => factor * RadiusOf(round), false, round);
                    break;
                }

                case SketchConstraintType.AngleDimension:
                    AddAngleEquation(constraint, edge0, edge1);
                    break;

                case SketchConstraintType.PointLineDistanceDimension:
                {
                    // A vertex and a line, or (no vertex) the second edge's start and the first line.
                    SolverPoint p = null;
                    if (vertices.Size > 0)
                        p = PointOf(vertices[0]);
                    else if (edge1 != null)
                        p = PointOf(edge1.StartVertex);
                    if (p == null || !LineOf(edge0, out SolverPoint a, out SolverPoint b))
                        break;
                    Func<double> side = () => (Pos(b) - Pos(a)).Unit().Cross(Pos(p) - Pos(a));
                    double sign = Sign(side());
                    AddValueEquation(constraint, () => sign * side(), false, p, a, b);
                    break;
                }

                case SketchConstraintType.PointCircleDistanceDimension:
                {
                    Round round = RoundOf(edge0);
                    if (vertices.Size == 0 || round == null)
                        break;
                    SolverPoint p = PointOf(vertices[0]);
                    Func<double> gap = () => (Pos(p) - Pos(round.Center)).Length() - RadiusOf(round);
                    double sign = Sign(gap());
                    AddValueEquation(constraint, () => sign * gap(), false, p, round);
                    break;
                }

                case SketchConstraintType.LineCircleDistanceDimension:
                {
                    // The line and the circle come in either order.
                    IwSketchEdge lineEdge = edge0 != null && edge0.IsLine ? edge0 : edge1;
                    IwSketchEdge roundEdge = lineEdge == edge0 ? edge1 : edge0;
                    Round round = RoundOf(roundEdge);
                    if (round == null || !LineOf(lineEdge, out SolverPoint a, out SolverPoint b))
                        break;
                    Func<double> side = () => (Pos(b) - Pos(a)).Unit().Cross(Pos(round.Center) - Pos(a));
                    double sign = Sign(side());
                    AddValueEquation(constraint, () => sign * side() - RadiusOf(round), false, a, b, round);
                    break;
                }

                case SketchConstraintType.CirclesDistanceDimension:
                {
                    Round round0 = RoundOf(edge0), round1 = RoundOf(edge1);
                    if (round0 == null || round1 == null)
                        break;
                    // The gap between the circles, or inside the larger one when one holds the other.
                    Func<double> distance = () => (Pos(round1.Center) - Pos(round0.Center)).Length();
                    double centers = distance(), radius0 = RadiusOf(round0), radius1 = RadiusOf(round1);
                    Func<double> gap;
                    if (radius1 > centers + radius0)
                        gap = () => RadiusOf(round1) - RadiusOf(round0) - distance();
                    else if (radius0 > centers + radius1)
                        gap = () => RadiusOf(round0) - RadiusOf(round1) - distance();
                    else
                        gap = () => distance() - RadiusOf(round0) - RadiusOf(round1);
                    AddValueEquation(constraint, gap, false, round0, round1);
                    break;
                }
            }
        }

        /// <summary>
        /// The angle between two lines, each taken pointing away from the ends where they come
        /// nearest (as the dimension measures it), on the side it lies now; or an arc's sweep.
        /// </summary>
        private void AddAngleEquation(IwConstraintOrDimensionAbstract constraint, IwSketchEdge edge0, IwSketchEdge edge1)
        {
            if (edge1 == null)
            {
                Round arc = RoundOf(edge0);
                if (arc == null || arc.From == null)
                    return;
                Func<double> sweep = () =>
                {
                    Vec from = Pos(arc.From) - Pos(arc.Center), to = Pos(arc.To) - Pos(arc.Center);
                    return Math.Atan2(from.Cross(to), from.Dot(to));
                };
                AddValueEquation(constraint, sweep, true, arc);
                return;
            }

            if (!LineOf(edge0, out SolverPoint a, out SolverPoint b) || !LineOf(edge1, out SolverPoint c, out SolverPoint d))
                return;
            double startStart = (Pos(a) - Pos(c)).Length();
            double startEnd = (Pos(a) - Pos(d)).Length();
            double endStart = (Pos(b) - Pos(c)).Length();
            double endEnd = (Pos(b) - Pos(d)).Length();
            bool flip0, flip1;
            if (startStart < startEnd && startStart < endStart && startStart < endEnd)
            {
                flip0 = false;
                flip1 = false;
            }
            else if (startEnd < endStart && startEnd < endEnd)
            {
                flip0 = false;
                flip1 = true;
            }
            else if (endStart < endEnd)
            {
                flip0 = true;
                flip1 = false;
            }
            else
            {
                flip0 = true;
                flip1 = true;
            }
            Func<Vec> u = flip0 ? () => (Pos(a) - Pos(b)).Unit() : () => (Pos(b) - Pos(a)).Unit();
            Func<Vec> v = flip1 ? () => (Pos(c) - Pos(d)).Unit() : () => (Pos(d) - Pos(c)).Unit();
            double sign = Sign(u().Cross(v()));
            AddValueEquation(constraint, () => Math.Atan2(sign * u().Cross(v()), u().Dot(v())), true, a, b, c, d);
        }

        #endregion

        #region Solving

        private double[] Residuals()
        {
            var residuals = new double[m_equations.Count];
            for (int i = 0; i < residuals.Length; i++)
                residuals[i] = m_equations[i].Residual();
            return residuals;
        }

        private static double SumOfSquares(double[] values)
        {
            double sum = 0.0;
            foreach (double value in values)
                sum += value * value;
            return sum;
        }

        private static double MaximumAbsolute(double[] values)
        {
            double maximum = 0.0;
            foreach (double value in values)
                maximum = Math.Max(maximum, Math.Abs(value));
            return maximum;
        }

        /// <summary>
        /// The Jacobian by central differences, one row per equation, each aligned with the
        /// equation's Variables.
        /// </summary>
        private double[][] ComputeJacobian()
        {
            double step = 1.0e-7 * m_scale;
            var rows = new double[m_equations.Count][];
            for (int i = 0; i < rows.Length; i++)
            {
                Equation equation = m_equations[i];
                rows[i] = new double[equation.Variables.Length];
                for (int k = 0; k < equation.Variables.Length; k++)
                {
                    int index = equation.Variables[k];
                    double saved = m_x[index];
                    m_x[index] = saved + step;
                    double plus = equation.Residual();
                    m_x[index] = saved - step;
                    double minus = equation.Residual();
                    m_x[index] = saved;
                    rows[i][k] = (plus - minus) / (2.0 * step);
                }
            }
            return rows;
        }

        /// <summary>
        /// The rows of the given Jacobian rows that read each variable (rows that are null are left
        /// out).
        /// </summary>
        private Dictionary<int, List<(int Row, double Value)>> RowsOfVariables(double[][] jacobian)
        {
            var rowsOfVariable = new Dictionary<int, List<(int Row, double Value)>>();
            for (int i = 0; i < jacobian.Length; i++)
            {
                if (jacobian[i] == null)
                    continue;
                int[] variables = m_equations[i].Variables;
                for (int k = 0; k < variables.Length; k++)
                {
                    if (!rowsOfVariable.TryGetValue(variables[k], out var list))
                        rowsOfVariable[variables[k]] = list = new List<(int Row, double Value)>();
                    list.Add((i, jacobian[i][k]));
                }
            }
            return rowsOfVariable;
        }

        /// <summary>
        /// J Jt from the rows that share variables.
        /// </summary>
        private static double[,] NormalMatrix(int m, Dictionary<int, List<(int Row, double Value)>> rowsOfVariable)
        {
            var normal = new double[m, m];
            foreach (var list in rowsOfVariable.Values)
            {
                foreach (var (row, value) in list)
                {
                    foreach (var (other, otherValue) in list)
                        normal[row, other] += value * otherValue;
                }
            }
            return normal;
        }

        /// <summary>
        /// The Cholesky factor of the symmetric matrix a (plus shift on its diagonal), row by row
        /// and within each row's envelope: a row's entries left of its first nonzero stay zero in
        /// the factor, so the sparse structure of a sketch costs little. A row whose pivot is not
        /// above smallestPivot (a row that depends on the rows before it) is dropped: its factor
        /// row stays empty, and it is counted. Row i of the factor holds columns 0 to i.
        /// </summary>
        private static double[][] Factor(double[,] a, double shift, double smallestPivot, out int[] first, out int dropped)
        {
            int m = a.GetLength(0);
            var l = new double[m][];
            first = new int[m];
            dropped = 0;
            for (int i = 0; i < m; i++)
            {
                int start = 0;
                while (start < i && a[i, start] == 0.0)
                    start++;
                first[i] = start;
                l[i] = new double[i + 1];
                for (int j = start; j < i; j++)
                {
                    if (l[j][j] == 0.0)
                        continue;
                    double sum = a[i, j];
                    for (int k = Math.Max(start, first[j]); k < j; k++)
                        sum -= l[i][k] * l[j][k];
                    l[i][j] = sum / l[j][j];
                }
                double pivot = a[i, i] + shift;
                for (int k = start; k < i; k++)
                    pivot -= l[i][k] * l[i][k];
                if (pivot > smallestPivot)
                {
                    l[i][i] = Math.Sqrt(pivot);
                }
                else
                {
                    Array.Clear(l[i]);
                    dropped++;
                }
            }
            return l;
        }

        /// <summary>
        /// Solves L z = b in place of b, from row from on (b is zero before it); dropped rows give
        /// zero.
        /// </summary>
        private static void ForwardSubstitute(double[][] l, int[] first, double[] b, int from)
        {
            for (int i = from; i < b.Length; i++)
            {
                if (l[i][i] == 0.0)
                {
                    b[i] = 0.0;
                    continue;
                }
                double sum = b[i];
                for (int k = Math.Max(first[i], from); k < i; k++)
                    sum -= l[i][k] * b[k];
                b[i] = sum / l[i][i];
            }
        }

        /// <summary>
        /// Solves (a + shift I) x = b in place of b by Cholesky; false when the matrix is not
        /// positive definite.
        /// </summary>
        private static bool CholeskySolve(double[,] a, double shift, double[] b)
        {
            double[][] l = Factor(a, shift, 0.0, out int[] first, out int dropped);
            if (dropped > 0)
                return false;
            ForwardSubstitute(l, first, b, 0);
            for (int i = b.Length - 1; i >= 0; i--)
            {
                b[i] /= l[i][i];
                for (int k = first[i]; k < i; k++)
                    b[k] -= l[i][k] * b[i];
            }
            return true;
        }

        /// <summary>
        /// Damped Gauss-Newton: each step is the minimum-norm solution of J dx = -F, found from
        /// (J Jt + damping) y = -F and dx = Jt y; the damping grows while steps fail to reduce the
        /// residuals and shrinks when they do. The values change only in the solver's own vector.
        /// Returns whether every equation holds within the tolerance.
        /// </summary>
        private bool Solve()
        {
            int m = m_equations.Count;
            double[] residuals = Residuals();
            double sumOfSquares = SumOfSquares(residuals);
            double damping = 1.0e-12;

            for (int iteration = 0; iteration < m_maximumIterations; iteration++)
            {
                // Within the tolerance, steps go on only while they still polish the result.
                if (MaximumAbsolute(residuals) <= 1.0e-4 * Tolerance)
                    return true;

                double[][] jacobian = ComputeJacobian();
                double[,] normal = NormalMatrix(m, RowsOfVariables(jacobian));
                double largestDiagonal = 0.0;
                for (int i = 0; i < m; i++)
                    largestDiagonal = Math.Max(largestDiagonal, normal[i, i]);
                if (largestDiagonal <= 0.0)
                    break;

                double[] saved = (double[])m_x.Clone();
                bool improved = false;
                while (!improved)
                {
                    var multipliers = new double[m];
                    for (int i = 0; i < m; i++)
                        multipliers[i] = -residuals[i];
                    if (CholeskySolve(normal, damping * largestDiagonal, multipliers))
                    {
                        // dx = Jt y
                        for (int i = 0; i < m; i++)
                        {
                            int[] variables = m_equations[i].Variables;
                            for (int k = 0; k < variables.Length; k++)
                                m_x[variables[k]] += jacobian[i][k] * multipliers[i];
                        }
                        double[] trial = Residuals();
                        double trialSumOfSquares = SumOfSquares(trial);
                        if (trialSumOfSquares < sumOfSquares)
                        {
                            residuals = trial;
                            sumOfSquares = trialSumOfSquares;
                            damping = Math.Max(damping / 10.0, 1.0e-15);
                            improved = true;
                            continue;
                        }
                        Array.Copy(saved, m_x, m_x.Length);
                    }
                    if (MaximumAbsolute(residuals) <= Tolerance)
                        return true;
                    damping *= 10.0;
                    if (damping > m_maximumDamping)
                        return false;
                }
            }
            return MaximumAbsolute(residuals) <= Tolerance;
        }

        /// <summary>
        /// The Jacobian at the current values with each row normalised; rows that are zero (an
        /// equation that moves nothing here) are null. The Gram matrix of the rows is factored in
        /// order, so a row that lies in the span of the rows before it is dropped from the factor.
        /// </summary>
        private double[][] FactorRowSpace(out double[][] rows, out int[] first, out int dropped)
        {
            rows = ComputeJacobian();
            for (int i = 0; i < rows.Length; i++)
            {
                double sum = 0.0;
                foreach (double value in rows[i])
                    sum += value * value;
                double norm = Math.Sqrt(sum);
                if (norm < 1.0e-12)
                {
                    rows[i] = null;
                    continue;
                }
                for (int k = 0; k < rows[i].Length; k++)
                    rows[i][k] /= norm;
            }
            double[,] gram = NormalMatrix(rows.Length, RowsOfVariables(rows));
            // A zero row has a zero pivot; it is no dependent row and is not counted.
            int zeroRows = 0;
            foreach (double[] row in rows)
            {
                if (row == null)
                    zeroRows++;
            }
            double[][] l = Factor(gram, 0.0, m_rankTolerance * m_rankTolerance, out first, out dropped);
            dropped -= zeroRows;
            return l;
        }

        /// <summary>
        /// Whether some constraint repeats others at the solution: its row of the Jacobian adds no
        /// direction to theirs.
        /// </summary>
        private bool IsRedundant()
        {
            FactorRowSpace(out _, out _, out int dropped);
            return dropped > 0;
        }

        /// <summary>
        /// Whether each variable is determined: no free motion (no direction that keeps every
        /// equation) moves it, that is, its unit direction lies in the span of the equations' rows.
        /// Its squared projection on that span is |z|^2 with L z = its column of the rows.
        /// </summary>
        private bool[] DeterminedVariables()
        {
            double[][] l = FactorRowSpace(out double[][] rows, out int[] first, out _);
            var determined = new bool[m_x.Length];
            var column = new double[rows.Length];
            foreach (var entry in RowsOfVariables(rows))
            {
                Array.Clear(column);
                int from = rows.Length;
                foreach (var (row, value) in entry.Value)
                {
                    column[row] = value;
                    from = Math.Min(from, row);
                }
                ForwardSubstitute(l, first, column, from);
                double inSpan = 0.0;
                for (int i = from; i < column.Length; i++)
                    inSpan += column[i] * column[i];
                determined[entry.Key] = 1.0 - inSpan < m_determinedTolerance;
            }
            return determined;
        }

        private static bool IsDetermined(SolverValue value, bool[] determined) => value.Index < 0 || determined[value.Index];

        /// <summary>
        /// Writes the solved positions and radii back through the vertices' and edges' own
        /// members. Derivative handles go last, as moving the vertex they hang from carries them
        /// along; an arc takes the radius its centre and start give.
        /// </summary>
        private void WriteBack()
        {
            var moved = new HashSet<IwSketchVertex>();
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (SolverPoint point in m_points)
                {
                    IwSketchVertex vertex = point.Vertex;
                    bool isHandle = vertex.VertexType >= SketchVertexType.FirstDeriv && vertex.VertexType <= SketchVertexType.AccelDerivIn;
                    if (isHandle != (pass == 1) || vertex.IsFrozen)
                        continue;
                    IwVector3d old = vertex.Point;
                    double x = Get(point.X), y = Get(point.Y);
                    if (old.x != x || old.y != y)
                    {
                        vertex.Point = new IwVector3d(x, y, old.z);
                        moved.Add(vertex);
                    }
                }
            }

            foreach (KeyValuePair<IwSketchEdge, SolverValue> circle in m_circleRadius)
            {
                double radius = Get(circle.Value);
                if (circle.Key.Radius != radius)
                    circle.Key.Radius = radius;
            }

            IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
            m_sketch.GetEdges(edges, false);
            foreach (IwSketchEdge edge in edges)
            {
                if (edge is not IwSketchArcEdge || edge.Vertices.Size != 3)
                    continue;
                bool anyMoved = false;
                foreach (IwSketchVertex vertex in edge.Vertices)
                    anyMoved |= moved.Contains(vertex);
                if (anyMoved)
                    edge.Radius = edge.Vertices[0].Point.DistanceBetween(edge.Vertices[1].Point);
            }
        }

        #endregion
    }
}
