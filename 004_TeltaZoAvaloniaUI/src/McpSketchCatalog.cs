/*
 * Builds a fixed table of sketch command ids and their command classes. For each command it uses
 * reflection to collect the public instance fields and properties whose types the input decoder
 * can handle. Find looks a command up by id, and Member turns an input name into its reflected
 * member. Describe turns a command into an anonymous object listing each input's type text, enum
 * names and Param metadata. Decodable must come before Commands in the file, because static
 * initialisers run in textual order and each Command constructor calls Settable, which reads
 * Decodable.
 */
using System.Reflection;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// The native sketch commands the assistant may run, each under a stable id, with the command
/// members it may set.
/// </summary>
public static class McpSketchCatalog
{
    /// <summary>
    /// Names are the settable members of the command class (up to AbstractSubObjectCommand) whose
    /// type McpSketchInputs can decode.
    /// </summary>
    public sealed class Command
    {
        /// <summary>
        /// Keyed ordinally, so input names are case-sensitive and must match the member name
        /// exactly.
        /// </summary>
        private readonly Dictionary<string, MemberInfo> members;

        public string Id { get; }
        public Type Type { get; }
        public IReadOnlyList<string> Names { get; }

        public Command(string id, Type type)
        {
            Id = id;
            Type = type;
            members = new Dictionary<string, MemberInfo>(StringComparer.Ordinal);
            // Walks from the command type up its base chain and stops before
            // AbstractSubObjectCommand or object, so members declared on those types are never
            // exposed. Derived types are visited first and the ContainsKey check keeps the first
            // name seen, so a member redeclared on a derived class hides the base member of the
            // same name.
            for (var t = type; t != null && t != typeof(AbstractSubObjectCommand) && t != typeof(object); t = t.BaseType)
                foreach (var m in t.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (Settable(m) && !members.ContainsKey(m.Name))
                        members.Add(m.Name, m);
            // Taken once here; members is not changed after the constructor.
            Names = members.Keys.ToArray();
        }

        /// <summary>
        /// An unknown name throws rather than returning null, and the message carries the command
        /// id.
        /// </summary>
        public MemberInfo Member(string name) => members.TryGetValue(name, out var m) ? m : throw new ArgumentException($"Unknown input {name} for {Id}");
    }

    // Declared before Commands, whose members are read against it as it is built.
    private static readonly Type[] Decodable = { typeof(bool), typeof(string), typeof(Guid), typeof(int), typeof(double), typeof(Distance), typeof(Angle),
        typeof(Percent), typeof(IwVector3d), typeof(IwAxis2Placement), typeof(IwSketchVertexCreationInfo), typeof(IwTArray<IwSketchVertexCreationInfo>), typeof(IwTArray<Guid>) };

    /// <summary>
    /// Every pair becomes a Command when the class is first used, so the reflection over all
    /// command classes runs once, during type initialisation.
    /// </summary>
    public static readonly Command[] Commands = new (string, Type)[]
    {
        ("point", typeof(CreateSketchPointCmd)), ("line", typeof(CreateSketchLineCmd)), ("construction_line", typeof(CreateSketchConstructionLineCmd)),
        ("polyline", typeof(CreateSketchPolyLineCmd)), ("polygon", typeof(CreateSketchPolygonCmd)), ("circle", typeof(CreateSketchCircleCmd)),
        ("ellipse", typeof(CreateSketchEllipseCmd)), ("parabola", typeof(CreateSketchParabolaCmd)), ("conic", typeof(CreateSketchConicCmd)),
        ("bezier", typeof(CreateSketchBezierCmd)), ("three_point_arc", typeof(CreateSketchThreePointArcCmd)), ("center_point_arc", typeof(CreateSketchCenterPointArcCmd)),
        ("corner_rectangle", typeof(CreateSketchCornerRectangleCmd)), ("center_point_rectangle", typeof(CreateSketchCenterPointRectangleCmd)),
        ("straight_slot", typeof(CreateSketchStraightSlotCmd)), ("control_spline", typeof(CreateSketchControlNurbsCmd)),
        ("interpolating_spline", typeof(CreateSketchInterpolatingNurbsCmd)), ("text", typeof(CreateSketchTextCmd)), ("edit_text", typeof(EditSketchTextCmd)),
        ("offset", typeof(CreateSketchOffsetCurveCmd)), ("edit_offset", typeof(EditSketchOffsetCurveCmd)),
        ("linear_pattern", typeof(CreateSketchLinearPatternCmd)), ("edit_linear_pattern", typeof(EditSketchLinearPatternCmd)),
        ("circular_pattern", typeof(CreateSketchCircularPatternCmd)), ("edit_circular_pattern", typeof(EditSketchCircularPatternCmd)),
        ("curve_pattern", typeof(CreateSketchCurvePatternCmd)), ("edit_curve_pattern", typeof(EditSketchCurvePatternCmd)),
        ("mirror_edges", typeof(CreateSketchMirrorEdgesCmd)), ("mirror_vertices", typeof(CreateSketchMirrorVerticesCmd)),
        ("midpoints", typeof(CreateSketchMidPointsOnEdgesCmd)), ("transform", typeof(TransformSelectedSketchCmd)),
        ("trim", typeof(TrimCurvesCmd)), ("extend", typeof(ExtendEdgesCmd)), ("fillet", typeof(SketchFilletCmd)), ("fillet_to_arcs", typeof(SketchFilletToArcsCmd)),
        ("insert_vertex", typeof(InsertSketchVertexIntoEdgeCmd)), ("merge_vertices", typeof(MergeSketchVerticesCmd)), ("delete", typeof(TopoDeleteCmd)),
        ("construction_edges", typeof(SketchMakeConstructionEdgesCmd)), ("nonconstruction_edges", typeof(SketchMakeNonConstructionEdgesCmd)),
        ("coincident", typeof(CreateSketchPointCoincidenceConstraintCmd)), ("collinear", typeof(CreateCollinearLinesConstraintCmd)),
        ("concentric", typeof(MakeConcentricCmd)), ("equal", typeof(CreateSketchEqualConstraintCmd)), ("equal_dimensions", typeof(CreateSketchEqualValueConstraintCmd)),
        ("fix_point", typeof(CreateSketchFixPointConstraintCmd)), ("horizontal", typeof(CreateSketchHorizontalConstraintCmd)),
        ("vertical", typeof(CreateSketchVerticalConstraintCmd)), ("parallel", typeof(CreateSketchParallelConstraintCmd)),
        ("perpendicular", typeof(CreateSketchPerpendicularConstraintCmd)), ("tangent", typeof(CreateSketchTangentConstraintCmd)),
        ("twin_lines", typeof(CreateTwinLinesConstraintCmd)), ("lock_curve", typeof(CreateSketchLockDownCurveConstraintCmd)),
        ("unlock_curve", typeof(UnLockCurveConstraintCmd)), ("midpoint_constraint", typeof(CreateSketchMidPointConstraintCmd)),
        ("point_on_edge", typeof(CreateSketchPointsOnToEdgeConstraintCmd)), ("remove_on_edge", typeof(SketchVertexRemoveOnEdgeConstraintCmd)),
        ("dimension", typeof(CreateSketchGenericDimensionCmd)), ("length_dimension", typeof(CreateSketchLengthDimensionCmd)),
        ("horizontal_dimension", typeof(CreateSketchHorizontalDimensionCmd)), ("vertical_dimension", typeof(CreateSketchVerticalDimensionCmd)),
        ("angle_dimension", typeof(CreateSketchAngleDimensionCmd)), ("radius_dimension", typeof(CreateSketchArcRadiusDimensionCmd)),
        ("diameter_dimension", typeof(CreateSketchCircleDiameterDimensionCmd)),
        ("fit_line", typeof(CreateFitLineCmd)), ("fit_arc", typeof(CreateFitArcCmd)), ("fit_circle", typeof(CreateFitCircleCmd)),
        ("fit_single_circle", typeof(CreateFitSingleCircleCmd)), ("fit_arcs_to_circle", typeof(CreateFitArcsToCircleCmd)),
        ("fit_nurbs", typeof(CreateFitNurbCmd)), ("fit_auto_curves", typeof(CreateAutoFitCurvesCmd)),
    }.Select(c => new Command(c.Item1, c.Item2)).ToArray();

    /// <summary>
    /// SingleOrDefault yields the one match or null, and null is turned into an ArgumentException
    /// that points to list_sketch_commands; two entries sharing an id would make SingleOrDefault
    /// throw instead.
    /// </summary>
    public static Command Find(string id) => Commands.SingleOrDefault(c => c.Id == id)
        ?? throw new ArgumentException("Unknown sketch command. Call list_sketch_commands for available ids.");

    /// <summary>
    /// Only fields and properties reach this point, because Settable admits nothing else; any other
    /// MemberInfo would fail the cast.
    /// </summary>
    public static Type MemberType(MemberInfo member) => member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType;

    /// <summary>
    /// Lists each input with the type text McpSketchInputs.TypeName gives and the command's own
    /// Param title, tooltip and limits.
    /// </summary>
    public static object Describe(Command command) => new
    {
        commandId = command.Id,
        type = command.Type.Name,
        parameters = command.Names.Select(n =>
        {
            var member = command.Member(n);
            var type = MemberType(member);
            // Null when the member has no ParamAttribute, which leaves title, tooltip, limits and
            // default null.
            var param = member.GetCustomAttribute<ParamAttribute>();
            // Unwraps Nullable<T>, so a nullable enum member still lists its enum names in values;
            // for non-enum types values is null.
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            return new { name = n, type = McpSketchInputs.TypeName(type), values = underlying.IsEnum ? Enum.GetNames(underlying) : null,
                title = param?.Title, toolTip = param?.ToolTip, min = param?.Min, max = param?.Max, defaultValue = param?.Default };
        }).ToArray()
    };

    // Get-only IwTArray members are filled in place by McpSketchInputs.Assign.
    private static bool Settable(MemberInfo m)
    {
        // Fields must be writable: readonly fields (IsInitOnly) and const fields (IsLiteral) are
        // excluded even when their type decodes.
        if (m is FieldInfo f) return !f.IsInitOnly && !f.IsLiteral && Decodes(f.FieldType);
        // Indexers and properties of undecodable types are rejected.
        if (m is not PropertyInfo p || p.GetIndexParameters().Length > 0 || !Decodes(p.PropertyType)) return false;
        // A property needs a public setter, with two exceptions: the two IwTArray types are
        // accepted even when get-only.
        return p.SetMethod is { IsPublic: true } || p.PropertyType == typeof(IwTArray<Guid>) || p.PropertyType == typeof(IwTArray<IwSketchVertexCreationInfo>);
    }

    /// <summary>
    /// Strips Nullable first, so int? counts as int; any enum decodes, and other types decode only
    /// if listed in Decodable.
    /// </summary>
    private static bool Decodes(Type t) => (Nullable.GetUnderlyingType(t) ?? t) is var u && (u.IsEnum || Decodable.Contains(u));
}
