/*
 * Holds the in-memory model of parsed STEP entities and the summaries built from them. Entities
 * are resolved in two passes: SetReferences stores the numeric ids of referenced entities, and
 * ResolveReferences later looks those ids up in a map from id to entity and keeps only entries of
 * the expected type. Anything that reads a resolved property (ToIwAxis2Placement, ToIwVector3d,
 * CreateIwCurve and some ToDisplayString overrides) therefore needs ResolveReferences to have run
 * first. CreateIwCurve turns a resolved curve entity into an IwCurve, and for a complex entity it
 * assembles one B-spline from several sub-entities. AssemblyInfo links components and
 * relationships only by name strings.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.StepFileReader;

/// <summary>
/// A container for STEP (ISO 10303-21) file data.
/// </summary>
public partial class StepFileData
{ 
    private sealed partial class ShapeDefinitionRepresentationMatcher
    {
        /// <summary>
        /// The representation definition that Matches looks for; it must be set before Matches is
        /// called.
        /// </summary>
        public ProductDefinitidorviRia shape;

        /// <summary>
        /// True only when the entity is a ShapeDefinitionRepresentation whose Definition compares
        /// equal with == to shape; any other entity type, including null, gives false.
        /// </summary>
        internal bool Matches(StepEntity e)
        {
            ShapeDefinitionRepresentation answer = e as ShapeDefinitionRepresentation;
            return answer != null && answer.Definition == shape;
        }

    }

    private sealed class RepresentationRelationshipMatcher
    {
        /// <summary>
        /// Must be set, with a non-null UsedRepresentation, before Matches is called, because
        /// Matches reads its id without a null check.
        /// </summary>
        public ShapeDefinitionRepresentation shapeDefRep;

        public RepresentationRelationshipMatcher()
        {
        }

        /// <summary>
        /// Matches a ShapeRepresentationRelationship whose Rep2 has the same id as the used
        /// representation of shapeDefRep. Entities are matched by id, not by reference.
        /// </summary>
        internal bool Matches(StepEntity e)
        {
            ShapeRepresentationRelationship answer = e as ShapeRepresentationRelationship;
            if (answer != null)
            {
                // A missing Rep2 gives a null id here, and comparing null with a long gives false,
                // so such relationships never match.
                long? rep2Id = answer.Rep2?.Id;
                long usedRepId = shapeDefRep.UsedRepresentation.Id;
                return rep2Id == usedRepId;
            }

            return false;
        }
    }
}

/// <summary>
/// Represents B-Rep topology information for a product.
/// </summary>
internal class BRepTopologyInfo
{
    internal int FaceCount { get; set; }
    internal int EdgeCount { get; set; }
    internal int VertexCount { get; set; }
    internal int ShellCount { get; set; }
    internal int LoopCount { get; set; }

    /// <summary>
    /// Shell and loop counts are not included in this text.
    /// </summary>
    public override string ToString() => $"Faces: {FaceCount}, Edges: {EdgeCount}, Vertices: {VertexCount}";
}

/// <summary>
/// Represents assembly hierarchy and relationship information.
/// </summary>
internal class AssemblyInfo
{
    /// <summary>
    /// Components and relationships refer to each other only through the Name strings in
    /// ParentComponent and ChildComponent, so two components with the same name cannot be told
    /// apart.
    /// </summary>
    internal List<AssemblyComponent> Components { get; set; } = new();
    internal List<AssemblyRelationship> Relationships { get; set; } = new();
    internal int TotalComponents => Components.Count;
    internal int TotalRelationships => Relationships.Count;
    /// <summary>
    /// Stays 0 until CalculateMaxDepth runs; it is not updated when the lists change.
    /// </summary>
    internal int MaxDepth { get; set; }

    /// <summary>
    /// Gets the root assembly (component not referenced by others).
    /// </summary>
    internal AssemblyComponent? GetRootAssembly()
    {
        // Any component named as a child in some relationship is not a root; the parent side is
        // ignored.
        var referencedComponents = new HashSet<string>();

        foreach (var rel in Relationships)
        {
            referencedComponents.Add(rel.ChildComponent);
        }

        // Gives the first unreferenced component in list order, or null when the list is empty or
        // every component is some relationship's child.
        return Components.FirstOrDefault(c => !referencedComponents.Contains(c.Name));
    }

    /// <summary>
    /// Gets all top-level components (not referenced by any other component).
    /// </summary>
    internal List<AssemblyComponent> GetTopLevelAssemblies()
    {
        var referencedComponents = new HashSet<string>();

        foreach (var rel in Relationships)
        {
            referencedComponents.Add(rel.ChildComponent);
        }

        // Same test as GetRootAssembly, but keeps every unreferenced component in list order; the
        // result is empty when every component is referenced.
        return Components.Where(c => !referencedComponents.Contains(c.Name)).ToList();
    }

    /// <summary>
    /// Calculates the maximum depth of the assembly tree.
    /// </summary>
    internal int CalculateMaxDepth()
    {
        // Top-level components count as depth 1. For example, with relationships A→B and B→C and
        // only A unreferenced, the depth is 3. If every component is referenced, as in a pure
        // cycle, the loop does not run and the result is 0.
        var topLevel = GetTopLevelAssemblies();
        int maxDepth = 0;

        foreach (var component in topLevel)
        {
            int depth = CalculateDepth(component.Name, 1);
            maxDepth = Math.Max(maxDepth, depth);
        }

        // Updates the stored MaxDepth as a side effect as well as returning it.
        MaxDepth = maxDepth;
        return maxDepth;
    }

    private int CalculateDepth(string componentName, int currentDepth)
    {
        // Each walk from a top-level component starts with an empty set of names on the current
        // path.
        return CalculateDepth(componentName, currentDepth, new HashSet<string>());
    }

    /// <summary>
    /// Depth-first walk that returns the deepest level reachable from componentName. visited holds
    /// only the names on the current path, because each name is removed again on the way back. A
    /// component reached through two parents is therefore walked once along each path.
    /// </summary>
    private int CalculateDepth(string componentName, int currentDepth, HashSet<string> visited)
    {
        // Guard against circular references
        if (visited.Contains(componentName))
        {
            // A name already on the path ends the walk and still counts one level. For A→B→A
            // starting at depth 1, B is at 2 and the repeated A returns 3.
            return currentDepth;
        }

        visited.Add(componentName);

        // Scans every relationship for each visited node, matching parents by name.
        var childRelationships = Relationships.Where(r => r.ParentComponent == componentName).ToList();
        if (!childRelationships.Any())
        {
            // Leaves the current depth and pops this name so that sibling branches can still reach
            // it.
            visited.Remove(componentName);
            return currentDepth;
        }

        // Starts at the node's own depth, so the result is never less than currentDepth.
        int maxChildDepth = currentDepth;
        foreach (var rel in childRelationships)
        {
            int depth = CalculateDepth(rel.ChildComponent, currentDepth + 1, visited);
            maxChildDepth = Math.Max(maxChildDepth, depth);
        }

        // Removed before returning so that visited reflects only the path back to the caller.
        visited.Remove(componentName);
        return maxChildDepth;
    }

    /// <summary>
    /// Gets component reference counts (how many times each component is instantiated).
    /// </summary>
    internal Dictionary<string, int> GetComponentCounts()
    {
        // Counts how often each name appears as a child. Names that are never a child, such as
        // top-level components, are absent rather than 0. Two relationships with child "Bolt" give
        // Bolt → 2.
        var counts = new Dictionary<string, int>();

        foreach (var rel in Relationships)
        {
            if (counts.ContainsKey(rel.ChildComponent))
            {
                counts[rel.ChildComponent]++;
            }
            else
            {
                counts[rel.ChildComponent] = 1;
            }
        }

        return counts;
    }
}

/// <summary>
/// Represents a component in an assembly.
/// </summary>
internal class AssemblyComponent
{
    /// <summary>
    /// String properties start as empty strings, so they are non-null unless a caller assigns null.
    /// </summary>
    internal string Name { get; set; } = "";
    internal string Description { get; set; } = "";
    internal string ProductId { get; set; } = "";
    internal bool HasGeometry { get; set; }
    internal BRepTopologyInfo GeometryInfo { get; set; } = new();

    public override string ToString() => $"{Name} ({(HasGeometry ? "with geometry" : "no geometry")})";
}

/// <summary>
/// Represents a relationship between two assembly components.
/// </summary>
internal class AssemblyRelationship
{
    internal string ParentComponent { get; set; } = "";
    internal string ChildComponent { get; set; } = "";
    internal string RelationshipType { get; set; } = "";
    internal string ReferenceDesignator { get; set; } = "";
    internal bool HasTransformation { get; set; }

    /// <summary>
    /// Shows the parent and child names with the relationship type, in the form "Parent → Child
    /// (Type)".
    /// </summary>
    public override string ToString() => $"{ParentComponent} → {ChildComponent} ({RelationshipType})";
}

/// <summary>
/// Base class for all STEP entities.
/// </summary>
public abstract class StepEntity
{
    /// <summary>
    /// Set by MoveAttributesTo to the Iw object created from this entity.
    /// </summary>
    internal IwAObject? IwObjectReference { get; set; }
    internal string? Name { get; set; }
    internal long Id { get; set; }
    public string? EntityType { get; set; }
    internal List<string> RawParameters { get; set; } = new();
    internal HashSet<int> ParametersPresent { get; set; } = new();
    internal bool IsSubEntity { get; set; }

    /// <summary>
    /// Sets the id and the STEP entity type name; every subclass passes its own fixed or given type
    /// string.
    /// </summary>
    protected StepEntity(long id, string entityType)
    {
        Id = id;
        EntityType = entityType;
    }
    
    /// <summary>
    /// Records iwObject as this entity's counterpart and copies the entity name onto it as a string
    /// attribute. Names that are null, empty, or exactly "NONE", "none" or "None" add no attribute;
    /// any other spelling, such as "NoNe", is copied.
    /// </summary>
    internal void MoveAttributesTo(IwAObject iwObject)
    {
        IwObjectReference = iwObject;
        if (Name != null && Name != "" && Name != "NONE" && Name != "none" && Name != "None")
        {
            var attrib = new IwStringAttribute(114, Name, IwAttributeBehaviorType.Copy);
            iwObject.AddAttribute(attrib);
        }
    }

    /// <summary>
    /// Resolves internal entity references using the entity map.
    /// </summary>
    internal abstract void ResolveReferences(Dictionary<long, StepEntity> entityMap);

    /// <summary>
    /// Gets a human-readable representation of this entity.
    /// </summary>
    internal abstract string ToDisplayString();

    /// <summary>
    /// Uses each subclass's display form, so ToString needs the same resolved references that the
    /// subclass's ToDisplayString reads.
    /// </summary>
    public override string ToString() => ToDisplayString();

    /// <summary>
    /// Converts a resolved curve entity into an IwCurve. The result is null for any type without a
    /// case here, so callers must handle null.
    /// </summary>
    public IwCurve CreateIwCurve()
    {
        // Type patterns are tested from top to bottom, and the first match wins, so an entity that
        // fits several cases takes the earliest.
        switch (this)
        {
            case Line l:
                // The line's direction is the full Vector, so its Magnitude scales the direction
                // that is passed on.
                IwLine.CreateCanonical(l.Point.ToIwVector3d(), l.Direction.ToIwVector3d(), out var line);
                return line;
            case Circle c:
                // Circle, ellipse, parabola and hyperbola all take their frame from
                // ToIwAxis2Placement and then add their own size values.
                IwBSCircle.CreateCanonical(c.ToIwAxis2Placement(), c.Radius, out var circle);
                return circle;
            case Ellipse e:
                IwBSEllipse.CreateCanonical(e.ToIwAxis2Placement(), e.SemiAxis1, e.SemiAxis2, out var ellipse);
                return ellipse;
            case Parabola p:
                IwBSParabola.CreateCanonical(p.ToIwAxis2Placement(),p.FocalDistance, out var parabola);
                return parabola;
            case Hyperbola h:
                IwBSHyperbola.CreateCanonical(h.ToIwAxis2Placement(), h.SemiAxis, h.SemiImagAxis, out var hyperbola);
                return hyperbola;
            case BezierCurve b:
                // A Bezier curve is built from its control points, degree and closed flag alone;
                // no knots or weights are passed.
                var bcv = new IwTArray<IwVector3d>();
                foreach (var cp in b.ControlPoints)
                    bcv.Add(cp.ToIwVector3d());
                IwBSplineCurve.CreateControlPointCurve(
                    3, b.Degree, bcv, 
                    null, b.ClosedCurve, 
                    out var bezier);

                return bezier;
            case RationalBSplineCurve rb:
                // A rational spline passes its own control polygon, knots, multiplicities, weights
                // and form.
                var rationalControlPolygon = rb.GetIwControlPolygon();
                var rationalKnots = rb.GetIwKnots();
                var rationalKnotMults = rb.GetIwKnotMultiplicities();
                var rationalWeights = rb.GetIwWeights();
                var rationalForm = rb.GetIwForm();
                IwBSplineCurve.CreateCanonical(
                    3, rb.Degree, rationalControlPolygon, rationalForm, 
                    rationalKnotMults, rationalKnots, IwKnotType.UnspecifiedKnots, 
                    rationalWeights, null, out var rationalSpline);
                return rationalSpline;
            case QuasiUniformCurve qu:
                // Built like the Bezier case, from control points, degree and closed flag only.
                var qucv = new IwTArray<IwVector3d>();
                foreach (var cp in qu.ControlPoints)
                    qucv.Add(cp.ToIwVector3d());
                IwBSplineCurve.CreateControlPointCurve(
                    3, qu.Degree, qucv,
                    null, qu.ClosedCurve,
                    out var quasiUniform);

                return quasiUniform;
            case UniformCurve un:
                // Control points are converted one by one, while knots and multiplicities come
                // from the entity; the knot type passed is QuasiUniformKnots.
                var uncv = new IwTArray<IwVector3d>();
                foreach (var cp in un.ControlPoints)
                    uncv.Add(cp.ToIwVector3d());
                var unknots = un.GetIwKnots();
                var unknotMults = un.GetIwKnotMultiplicities();
                IwBSplineCurve.CreateCanonical(
                    3, un.Degree, uncv, 
                    IwBSplineCurveForm.Unspecified, unknotMults, unknots,
                    IwKnotType.QuasiUniformKnots, null, 
                    null, out var uniform);

                return uniform;
            case BSplineCurveWithKnots bs:
                // A non-rational spline with explicit knots passes null for weights.
                var bscv = bs.GetIwControlPolygon();
                var bsknots = bs.GetIwKnots();
                var bsknotMults = bs.GetIwKnotMultiplicities();
                var bsform = bs.GetIwForm();
                IwBSplineCurve.CreateCanonical(
                    3, bs.Degree, bscv, bsform,
                    bsknotMults, bsknots, IwKnotType.UnspecifiedKnots, 
                    null, null, out var spline);
                return spline;
            // A complex entity spreads one B-spline across several sub-entities. This case
            // collects each piece, fills in the rest, validates the result, and builds a single
            // curve.
            case ComplexEntity ce:
                IwTArray<IwVector3d>? composedControlPolygon = null;
                IwTArray<int>? composedKnotMultiplicities = null;
                IwTArray<double>? composedKnots = null;
                IwTArray<double>? composedWeights = null;
                // Starts from degree 3, Unspecified form and unspecified knot type, which stay in
                // place if no BSplineCurve sub-entity or synthesized knots replace them.
                int composedDegree = 3;
                bool implicitlyQuasiUniform = false;
                IwBSplineCurveForm composedForm = IwBSplineCurveForm.Unspecified;
                IwKnotType composedKnotType = IwKnotType.UnspecifiedKnots;

                // When two sub-entities supply the same piece, the later one overwrites the
                // earlier.
                foreach (var subEntity in ce.SubEntities)
                {
                    // Uses an exact type test, so subclasses of RationalBSplineCurve do not supply
                    // weights here.
                    if (subEntity.Entity.GetType() == typeof(RationalBSplineCurve))
                    {
                        composedWeights = ((RationalBSplineCurve)subEntity.Entity).GetIwWeights();
                    }
                    else if (subEntity.Entity is QuasiUniformCurve)
                    {
                        // The check uses is, so subclasses also count. This only marks that knots
                        // may be generated below.
                        implicitlyQuasiUniform = true;
                    }
                    else if (subEntity.Entity.GetType() == typeof(BSplineCurveWithKnots))
                    {
                        // Explicit knots and multiplicities come only from an exact
                        // BSplineCurveWithKnots.
                        var knotData = (BSplineCurveWithKnots)subEntity.Entity;
                        composedKnotMultiplicities = knotData.GetIwKnotMultiplicities();
                        composedKnots = knotData.GetIwKnots();
                    }
                    else if (subEntity.Entity.GetType() == typeof(BSplineCurve))
                    {
                        // Degree, form and control points come only from an exact BSplineCurve.
                        var splineData = (BSplineCurve)subEntity.Entity;
                        composedDegree = splineData.Degree;
                        composedForm = splineData.GetIwForm();
                        composedControlPolygon = splineData.GetIwControlPolygon();
                    }
                }

                // Requires at least degree + 1 control points and a degree of 1 or more; otherwise
                // it throws before any knot work.
                if (composedControlPolygon == null || composedDegree < 1 || composedControlPolygon.Size <= composedDegree)
                    throw new InvalidDataException($"STEP complex curve #{Id} has missing or invalid B-spline control points or degree.");

                // Knots are generated only when a quasi-uniform marker is present and neither
                // knots nor multiplicities were supplied.
                if (implicitlyQuasiUniform && composedKnots == null && composedKnotMultiplicities == null)
                {
                    // For example, 5 control points at degree 3 give 2 spans, so the knots are 0,
                    // 0.5 and 1 with multiplicities 4, 1 and 4. That sums to 9, which equals
                    // points + degree + 1.
                    int internalSpanCount = composedControlPolygon.Size - composedDegree;
                    composedKnots = new IwTArray<double>(internalSpanCount + 1);
                    composedKnotMultiplicities = new IwTArray<int>(internalSpanCount + 1);
                    for (int i = 0; i <= internalSpanCount; i++)
                    {
                        // Knots are spaced evenly over the range 0 to 1.
                        composedKnots.Add(i / (double)internalSpanCount);
                        // The end knots repeat degree + 1 times so the curve reaches its first and
                        // last control points, and inner knots appear once.
                        composedKnotMultiplicities.Add(i == 0 || i == internalSpanCount ? composedDegree + 1 : 1);
                    }
                    composedKnotType = IwKnotType.QuasiUniformKnots;
                }

                // Also rejects data where only one of knots or multiplicities was supplied, or
                // where their counts differ.
                if (composedKnots == null || composedKnotMultiplicities == null ||
                    composedKnots.Size < 2 || composedKnots.Size != composedKnotMultiplicities.Size)
                    throw new InvalidDataException($"STEP complex curve #{Id} has missing, unsupported, or inconsistent B-spline knot data.");

                // Weights are optional; without them the curve is built as non-rational.
                if (composedWeights != null)
                {
                    if (composedWeights.Size != composedControlPolygon.Size)
                        throw new InvalidDataException($"STEP complex curve #{Id} has a weight count that does not match its control points.");
                    // Each control point is multiplied by its weight in place before the weights
                    // are also passed to CreateCanonical.
                    for (int i = 0; i < composedWeights.Size; i++)
                        composedControlPolygon[i] = composedControlPolygon[i] * composedWeights[i];
                }

                // composedKnotType is QuasiUniformKnots only when the knots were generated above;
                // otherwise it stays unspecified.
                IwBSplineCurve.CreateCanonical(
                    3, composedDegree, composedControlPolygon, composedForm,
                    composedKnotMultiplicities, composedKnots, composedKnotType,
                    composedWeights, null, out var curve);
                return curve;
            // Covers every other entity type, including the plain Curve and BoundedCurve bases.
            default:
                return null; // not yet supported
        }
    }
}

/// <summary>
/// Represents a CARTESIAN_POINT entity.
/// </summary>
internal class CartesianPoint : StepEntity
{
    internal double X { get; set; }
    internal double Y { get; set; }
    internal double Z { get; set; }

    /// <summary>
    /// With only an id, the coordinates start at 0 until they are assigned.
    /// </summary>
    internal CartesianPoint(long id) : base(id, "CARTESIAN_POINT") { }
    internal CartesianPoint(long id, IwVector3d pnt) : base(id, "CARTESIAN_POINT")
    {
        X = pnt.x;
        Y = pnt.y;
        Z = pnt.z;
    }
        
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // No references to resolve
    }

    /// <summary>
    /// Overwrites all three coordinates with those of pnt.
    /// </summary>
    internal void FromIwVector3d( IwVector3d pnt)
    {
        X = pnt.x;
        Y = pnt.y;
        Z = pnt.z;
    }
        
    internal IwVector3d ToIwVector3d()
    {
        return new IwVector3d(X, Y, Z);
    }
        
    /// <summary>
    /// Coordinates are shown with three decimals, so 1.23456 appears as 1.235.
    /// </summary>
    internal override string ToDisplayString() =>
        $"CARTESIAN_POINT '{Id}' '{Name}' at ({X:F3}, {Y:F3}, {Z:F3})";
}

/// <summary>
/// Represents a DIRECTION entity.
/// </summary>
internal class Direction : StepEntity
{
    /// <summary>
    /// Components are stored exactly as given; nothing here scales them to unit length.
    /// </summary>
    internal double X { get; set; }
    internal double Y { get; set; }
    internal double Z { get; set; }

    internal Direction(long id) : base(id, "DIRECTION") { }
    internal Direction(long id, IwVector3d dir) : base(id, "DIRECTION")
    {
        X = dir.x;
        Y = dir.y;
        Z = dir.z;
    }

    internal IwVector3d ToIwVector3d()
    {
        return new IwVector3d(X, Y, Z);
    }

    internal void FromIwVector3d(IwVector3d pnt)
    {
        X = pnt.x;
        Y = pnt.y;
        Z = pnt.z;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // No references to resolve
    }

    internal override string ToDisplayString() =>
        $"DIRECTION '{Id}' '{Name}' vector ({X:F3}, {Y:F3}, {Z:F3})";
}

/// <summary>
/// Represents a VECTOR entity.
/// </summary>
internal class Vector : StepEntity
{
    /// <summary>
    /// Id of the Direction entity, kept until ResolveReferences replaces it with the entity itself.
    /// </summary>
    private int _orientationId;

    internal Direction Orientation { get; set; }
    internal double Magnitude { get; set; }

    /// <summary>
    /// Orientation multiplied by Magnitude; Orientation must already be resolved.
    /// </summary>
    internal IwVector3d ToIwVector3d()
    {
        return Orientation.ToIwVector3d() * Magnitude;
    }

    internal Vector(long id) : base(id, "VECTOR") { }

    internal void SetReferences(int orientationId)
    {
        _orientationId = orientationId;
    }

    /// <summary>
    /// Orientation is set only when the id is in the map and the entry is a Direction; otherwise it
    /// keeps its previous value.
    /// </summary>
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (entityMap.TryGetValue(_orientationId, out var entity) &&
            entity is Direction dir)
        {
            Orientation = dir;
        }
    }

    /// <summary>
    /// Shows the raw id as "#id" when the orientation has not been resolved.
    /// </summary>
    internal override string ToDisplayString() =>
        $"VECTOR '{Id}' '{Name}' magnitude {Magnitude:F3} in direction {Orientation?.ToDisplayString() ?? $"#{_orientationId}"}";
}


/// <summary>
/// Represents an AXIS2_PLACEMENT_3D entity.
/// </summary>
internal class Axis2Placement3D : StepEntity
{
    /// <summary>
    /// Ids of the referenced location and directions, stored by SetReferences and used by
    /// ResolveReferences.
    /// </summary>
    private int _locationId;
    private int _axisId;
    private int _refDirectionId;

    internal CartesianPoint Location { get; set; }
    internal Direction Axis { get; set; }
    internal Direction RefDirection { get; set; }

    internal Axis2Placement3D(long id) : base(id, "AXIS2_PLACEMENT_3D") { }

    /// <summary>
    /// Builds the frame from Axis and the optional RefDirection. MakeUnitOrthoVectors receives null
    /// when there is no reference direction, and the placement uses Location with the second and
    /// third vectors it returns. Axis and Location must both be resolved.
    /// </summary>
    internal IwAxis2Placement ToIwAxis2Placement()
    {
        IwVector3d? dir; 
        dir = null;
        
        if (RefDirection != null)
        {
            dir = RefDirection.ToIwVector3d();
        }
            
        Axis.ToIwVector3d().MakeUnitOrthoVectors(dir, out IwVector3d v0, out IwVector3d v1, out IwVector3d v2 );
        return new IwAxis2Placement(Location.ToIwVector3d(), v1,v2);
    }

    internal void SetReferences(int locationId, int axisId, int refDirectionId)
    {
        _locationId = locationId;
        _axisId = axisId;
        _refDirectionId = refDirectionId;
    }

    /// <summary>
    /// Each lookup is independent, so a missing or wrongly typed entry leaves only that property
    /// unchanged.
    /// </summary>
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (entityMap.TryGetValue(_locationId, out var locEntity) &&
            locEntity is CartesianPoint point)
        {
            Location = point;
        }

        if (entityMap.TryGetValue(_axisId, out var axisEntity) &&
            axisEntity is Direction axisDir)
        {
            Axis = axisDir;
        }

        if (entityMap.TryGetValue(_refDirectionId, out var refEntity) &&
            refEntity is Direction refDir)
        {
            RefDirection = refDir;
        }
    }

    internal override string ToDisplayString() {

        // Builds the placement for display, so this needs Axis and Location resolved just as
        // ToIwAxis2Placement does.
        var answer = $"#'{Id}' AXIS2_PLACEMENT_3D '{Id}' '{Name}' {ToIwAxis2Placement().ToString()}";

        return answer;
    }
}

/// <summary>
/// Represents a base GEOMETRIC_REPRESENTATION_ITEM entity.  Most subclasses do not have any additional information.
/// </summary>
internal class GeometricRepresentationItem : StepEntity
{
    /// <summary>
    /// A generic entity that carries only its id and type string and holds no references.
    /// </summary>
    internal GeometricRepresentationItem(long id, string entityType) : base(id, entityType) { }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

    internal override string ToDisplayString() =>
        $"'{Id}' GEOMETRIC_REPRESENTATION_ITEM '{Name}' ";
}

/// <summary>
/// Represents a base CURVE entity.  Most subclasses do not have any additional information.
/// </summary>
internal class Curve : GeometricRepresentationItem
{
    /// <summary>
    /// Plain curve entity that passes its type string through and has no references.
    /// </summary>
    internal Curve(long id, string entityType) : base(id, entityType) { }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

    internal override string ToDisplayString() =>
        $"'{Id}' CURVE '{Name}' ";
}

/// <summary>
/// Represents a base BOUNDED_CURVE entity.  Most subclasses do not have any additional information.
/// </summary>
internal class BoundedCurve : Curve
{
    /// <summary>
    /// Plain bounded curve entity with no references of its own.
    /// </summary>
    internal BoundedCurve(long id, string entityType) : base(id, entityType) { }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

    internal override string ToDisplayString() =>
        $"'{Id}' BOUNDEDCURVE '{Name}' ";
}

/// <summary>
/// Represents a LINE entity.
/// </summary>
internal class Line : Curve
{
    private int _pointId;
    private int _directionId;

    internal CartesianPoint Point { get; set; }
    /// <summary>
    /// A Vector rather than a Direction, so the line's direction also carries a magnitude.
    /// </summary>
    internal Vector Direction { get; set; }

    internal Line(long id) : base(id, "LINE") { }

    internal void SetReferences(int pointId, int directionId)
    {
        _pointId = pointId;
        _directionId = directionId;
    }

    /// <summary>
    /// Point and Direction are set only when their ids map to a CartesianPoint and a Vector.
    /// </summary>
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (entityMap.TryGetValue(_pointId, out var pointEntity) &&
            pointEntity is CartesianPoint point)
        {
            Point = point;
        }

        if (entityMap.TryGetValue(_directionId, out var dirEntity) &&
            dirEntity is Vector dir)
        {
            Direction = dir;
        }
    }

    /// <summary>
    /// Shows the point's display text, or "Point#id" when the point has not been resolved.
    /// </summary>
    internal override string ToDisplayString() =>
        $"LINE '{Id}' '{Name}' from {Point?.ToDisplayString() ?? $"Point#{_pointId}"}";
}

/// <summary>
/// Represents a Conic
/// </summary>
internal abstract class Conic : Curve
{
    /// <summary>
    /// Shared placement id for circles and ellipses, set through SetPositionReference.
    /// </summary>
    private int _positionId;
    internal Axis2Placement3D? Position { get; set; }
    internal Axis2Placement2D? Position2D { get; private set; }
    /// <summary>
    /// Prefers the id of the resolved 3D placement, then the resolved 2D placement, then the stored
    /// raw id.
    /// </summary>
    internal long PositionId => Position?.Id ?? Position2D?.Id ?? _positionId;

    /// <summary>
    /// A 3D placement takes priority. Otherwise a 2D placement is lifted into the XY plane, and it
    /// throws when neither placement has been resolved.
    /// </summary>
    internal IwAxis2Placement ToIwAxis2Placement()
    {
        if (Position != null)
            return Position.ToIwAxis2Placement();
        if (Position2D?.Location == null)
            throw new InvalidOperationException($"{EntityType} #{Id} has an unresolved placement.");

        // The x axis falls back to (1, 0, 0) when the 2D placement has no reference direction.
        var xAxis = Position2D.RefDirection?.ToIwVector3d() ?? new IwVector3d(1, 0, 0);
        // Dropping z and unitizing keeps the axis in the XY plane. For example, (3, 4, 7) becomes
        // (0.6, 0.8, 0).
        xAxis.z = 0;
        xAxis.Unitize();
        // The y axis is x turned a quarter turn in the plane, so (0.6, 0.8, 0) gives (-0.8, 0.6,
        // 0).
        return new IwAxis2Placement(Position2D.Location.ToIwVector3d(), xAxis, new IwVector3d(-xAxis.y, xAxis.x, 0));
    }

    protected Conic(long id, string entityType) : base(id, entityType) { }

    internal void SetPositionReference(int positionId)
    {
        _positionId = positionId;
    }

    /// <summary>
    /// Looks up the stored id once and keeps a 3D placement if one is found, returning right away.
    /// </summary>
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (entityMap.TryGetValue(_positionId, out var posEntity) &&
            posEntity is Axis2Placement3D pos)
        {
            Position = pos;
            return;
        }

        // posEntity is null when the lookup failed, so this only sets Position2D when the id
        // exists and names a 2D placement.
        if (posEntity is Axis2Placement2D pos2D)
            Position2D = pos2D;
    }
}

/// <summary>
/// Represents a CIRCLE entity.
/// </summary>
internal class Circle : Conic
{ 

    internal double Radius { get; set; }

    internal Circle(long id) : base(id, "CIRCLE") { }

    /// <summary>
    /// Circles and ellipses share the placement id logic from Conic.
    /// </summary>
    internal void SetReferences(int positionId)
    {
        SetPositionReference(positionId);
    }

    /// <summary>
    /// Only a 3D placement's location is shown, so a circle placed in 2D displays "unknown
    /// position".
    /// </summary>
    internal override string ToDisplayString() =>
        $"CIRCLE '{Id}' '{Name}' radius {Radius:F3} at {Position?.Location?.ToDisplayString() ?? "unknown position"}";
}

/// <summary>
/// Represents an ELLIPSE entity.
/// </summary>
internal class Ellipse : Conic
{ 

    /// <summary>
    /// Both semi-axes are passed unchanged to the ellipse constructor in CreateIwCurve.
    /// </summary>
    internal double SemiAxis1 { get; set; }
    internal double SemiAxis2 { get; set; }

    internal Ellipse(long id) : base(id, "ELLIPSE") { }

    internal void SetReferences(int positionId)
    {
        SetPositionReference(positionId);
    }

    /// <summary>
    /// Shows both semi-axes with three decimals but not the placement.
    /// </summary>
    internal override string ToDisplayString() =>
        $"ELLIPSE '{Id}' '{Name}' semi-axes ({SemiAxis1:F3}, {SemiAxis2:F3})";
}
