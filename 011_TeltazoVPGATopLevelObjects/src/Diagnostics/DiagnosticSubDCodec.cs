/*
 * Turns Sub-D object commands into JSON-ready diagnostic records and rebuilds them from those
 * records. Capture reads a live command's parameters, its persisted fields and the executive's
 * current selection, and Encode turns each value into a JsonElement. Create makes an empty command
 * by name, and Restore then applies the recorded selection, parameters and fields to it, using
 * Decode to map each element back to the type of its target. The same Fields walk and Key naming
 * serve Capture, Restore, CaptureFields, SetInputs and Describe, so a record's field keys match
 * the command's fields only while both sides see the same command type. Values these methods do
 * not handle go to DiagnosticSketchCodec.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using System.Collections.Generic;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

internal static class DiagnosticSubDCodec
{
    /// <summary>
    /// Commands added through Register, keyed by simple type name. Capture, Create and Describe
    /// check this table before the built-in Commands catalog, so an entry here takes precedence
    /// over a built-in type of the same name.
    /// </summary>
    static readonly Dictionary<string, (System.Type Type, System.Func<AbstractExecutive, AbstractSubObjectCommand> Create)> AdditionalCommands = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Registering a second type with the same simple name replaces the earlier entry rather than
    /// throwing.
    /// </summary>
    internal static void Register<T>(System.Func<AbstractExecutive, T> create) where T : AbstractSubObjectCommand => AdditionalCommands[typeof(T).Name] = (typeof(T), exec => create(exec));
    /// <summary>
    /// Auto-property backing field names are reduced to the property name, e.g.
    /// "&lt;Radius&gt;k__BackingField" gives "Radius"; other names pass through unchanged.
    /// </summary>
    static string Name(FieldInfo field) => field.Name.StartsWith('<') ? field.Name[1..field.Name.IndexOf('>')] : field.Name;
    /// <summary>
    /// The declaring type is prefixed so that same-named fields at different inheritance levels get
    /// distinct keys, e.g. "TopoInsertCmd.Radius" rather than just "Radius".
    /// </summary>
    static string Key(FieldInfo field) => field.DeclaringType.Name + "." + Name(field);
    /// <summary>
    /// Catalog of replayable commands, built once by scanning the assembly of SubDCommand. It keeps
    /// concrete sub-object commands that are not sketch commands and that have a constructor taking
    /// SubDExecutive or AbstractExecutive, plus the three types that Create builds explicitly.
    /// ToDictionary throws when the class is first used if two such types share a simple name.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, System.Type> Commands =
        typeof(SubDCommand).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && typeof(AbstractSubObjectCommand).IsAssignableFrom(t)
                && !typeof(AbstractSketchSubObjectCmd).IsAssignableFrom(t)
                && t != typeof(TransformSelectedSketchCmd))
            .Where(t => t.GetConstructor(new[] { typeof(SubDExecutive) }) is not null
                || t.GetConstructor(new[] { typeof(AbstractExecutive) }) is not null
                || t == typeof(TopoSnapGeometryToPlaneCmd) || t == typeof(TopoMoveVerticesCmd) || t == typeof(TopoInsertCmd))
            .ToDictionary(t => t.Name, System.StringComparer.Ordinal);
    /// <summary>
    /// DeclaredOnly makes each level of the Fields walk return only its own fields, so no field is
    /// reported twice.
    /// </summary>
    static readonly BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
    /// <summary>
    /// Field names left out of the record even when marked persisted; they are matched after the
    /// backing-field name is reduced.
    /// </summary>
    static readonly HashSet<string> Caches = new(System.StringComparer.Ordinal) {
        "m_selectedFaceIds", "selectedIds", "m_savedLODTweakTable", "m_savedBrepTweakTable", "m_savedRefMeshTweakTable", "m_vertexMovements", "m_edgeIDs",
        "m_vertIDs", "NewStartVertex", "NewEndVertex", "NewVertex", "RemovedTopLevelAttributes", "TopLevelRemovedDuringExecute", "VertexMoves",
        "m_savedConstraintBrepStream", "previousNumberSegments", "surfaceCreated", "undoSelectedIDs", "m_undoUniqueIDs", "m_undoSymmetryPlane",
        "m_undoSymmetryType" };
    /// <summary>
    /// Types that Encode and Decode treat member by member through Members, not as opaque values.
    /// </summary>
    static readonly HashSet<System.Type> ValueTypes = new() {
        typeof(EdgeSubDAttr), typeof(FaceSubDAttr), typeof(VertexSubDAttr), typeof(Teltazo.SolidsSharp.Construction.IwTwistDeformer),
        typeof(Teltazo.SolidsSharp.Construction.IwBendDeformer), typeof(Teltazo.SolidsSharp.Construction.IwTaperDeformer),
        typeof(IwFaceBuildDescriptor), typeof(IwEdgeBuildDescriptor), typeof(IwVertexBuildDescriptor)
    };
    /// <summary>
    /// The check is recursive over generic arguments, so a field such as a list of IwMeshOperation
    /// is excluded as well as a field of that type itself.
    /// </summary>
    static bool IsExecutionCache(System.Type type) => typeof(IwUndoableOperation).IsAssignableFrom(type) || typeof(IwMeshOperation).IsAssignableFrom(type)
        || typeof(AbstractSubObjectCommand).IsAssignableFrom(type) || type.IsGenericType && type.GenericTypeArguments.Any(IsExecutionCache);
    /// <summary>
    /// Yields a command's recorded input fields, from the concrete type up to but not including
    /// AbstractSubObjectCommand, most derived level first.
    /// </summary>
    static IEnumerable<FieldInfo> Fields(System.Type type)
    {
        for (var level = type; level != null && level != typeof(AbstractSubObjectCommand); level = level.BaseType)
            foreach (var field in level.GetFields(Declared))
            {
                // The attribute is matched by name only, so any attribute type with that name
                // counts.
                var included = field.CustomAttributes.Any(a => a.AttributeType.Name == "PersistedFieldAttribute");
                // These four field names are recorded even without the attribute.
                if (!included && field.Name is "InteractiveCreation" or "m_polyBrepToBeInserted" or "vertexParameters" or "edgesToExtend") included = true;
                // Exclusion wins over inclusion: a marked field is still dropped if its type is an
                // execution cache or its name is in Caches.
                if (included && !IsExecutionCache(field.FieldType) && !Caches.Contains(Name(field))) yield return field;
            }
    }
    /// <summary>
    /// Only a type test against five creation commands; nothing about the command's state is
    /// checked.
    /// </summary>
    internal static bool IsAcceptedPrimitive(AbstractSubObjectCommand command) => command is CreateBoxCmd or CreateRectangleCmd or CreateCylinderCmd or CreateConeCmd or CreateSubDTorusCmd;
    internal static DiagnosticSubDData Capture(AbstractSubObjectCommand command, long id, string action)
    {
        // Resolves the catalog type for the command's name, with registered types first.
        var type = AdditionalCommands.TryGetValue(command.GetType().Name, out var additional) ? additional.Type : Commands.GetValueOrDefault(command.GetType().Name);
        // A command whose name is missing from both tables gives null here and so is rejected too,
        // as is a different type that happens to share a catalog name.
        if (type != command.GetType()) throw new NotSupportedException("Sub-D command has no replay constructor: " + command.GetType().Name);
        var selection = command.AbsExec.CurrentSelection;
        // SelectionType 0 marks "no selection", which RestoreSelection turns back into a null
        // selection.
        var payload = new DiagnosticSketchData {
            CommandId = id, Command = type!.Name, Action = action, SelectionType = selection is null ? 0 : (int)selection.SelectionType, Selection = selection?.GetSelectedIds().ToArray() ?? []
        };
        using IwTArray<string> parameterNames = [];
        using var parameters = command.GetAllParameters(parameterNames);
        // Parameter names and values come back as parallel arrays from GetAllParameters, so index
        // i pairs a name with its value.
        for (var i = 0; i < parameterNames.Size; i++) payload.Parameters.Add(parameterNames[i], Encode(parameters[i].Value));
        // Field values are keyed by Key, matching what Restore and SetInputs look up.
        foreach (var field in Fields(type)) payload.Fields.Add(Key(field), Encode(field.GetValue(command)));
        // With no selection, the transform recorded is the identity placement. RestoreSelection
        // accepts it only as exactly twelve finite numbers.
        return new DiagnosticSubDData { Inputs = payload, SoftSelection = selection?.SoftSelectionEnabled == true, SoftSelectionRings = selection?.SoftSelectionRings ?? 0, FirstSelected = selection?.FirstObjectSelected ?? 0, SecondSelected = selection?.SecondObjectSelected ?? 0,
            SelectionTransform = JsonSerializer.Deserialize<double[]>(DiagnosticSketchCodec.Encode(selection?.FirstObjectTransform ?? IwAxis2Placement.Identity)) };
    }
    /// <summary>
    /// Builds a fresh command for replay; the recorded inputs are applied afterwards by Restore.
    /// </summary>
    internal static AbstractSubObjectCommand Create(string name, AbstractExecutive executive)
    {
        // Registered factories receive the executive as given; only built-in types need a
        // SubDExecutive.
        if (name is not null && AdditionalCommands.TryGetValue(name, out var additional)) return additional.Create(executive);
        if (name is null || !Commands.TryGetValue(name, out var type)) throw new InvalidDataException("Unknown Sub-D command: " + name);
        var exec = executive as SubDExecutive ?? throw new InvalidDataException("A Sub-D command requires a Sub-D target.");
        // These three types are built with explicit second arguments because they are admitted to
        // the catalog by name rather than by a one-argument constructor.
        if (type == typeof(TopoMoveVerticesCmd)) return new TopoMoveVerticesCmd(exec, new());
        if (type == typeof(TopoInsertCmd)) return new TopoInsertCmd(exec, null);
        if (type == typeof(TopoSnapGeometryToPlaneCmd)) return new TopoSnapGeometryToPlaneCmd(exec, IwAxis2Placement.Identity);
        // The SubDExecutive constructor is preferred; the catalog filter guarantees one of the two
        // exists for every other type.
        return (AbstractSubObjectCommand)(type.GetConstructor([typeof(SubDExecutive)]) ?? type.GetConstructor([typeof(AbstractExecutive)]))!.Invoke([exec]);
    }
    /// <summary>
    /// map translates recorded Guids to the current session's Guids and is passed through to
    /// DiagnosticSketchCodec for any Guid values.
    /// </summary>
    internal static void Restore(AbstractSubObjectCommand command, DiagnosticSubDData data, Func<System.Guid, System.Guid> map)
    {
        var payload = data.Inputs ?? throw new InvalidDataException("Missing Sub-D inputs.");
        // The payload must name exactly this command type and carry a positive id and all
        // collections, or nothing is changed.
        if (payload.CommandId <= 0 || payload.Command != command.GetType().Name || payload.Fields is null || payload.Parameters is null || payload.Selection is null
            || !Enum.IsDefined(typeof(TopologyType), payload.SelectionType) || !double.IsFinite(data.SoftSelectionRings))
            throw new InvalidDataException("Invalid Sub-D command inputs.");
        // The selection is applied before the parameter and field checks, so a later mismatch
        // exception still leaves the new selection in place on the executive.
        RestoreSelection(command.AbsExec, data);
        using (IwTArray<string> parameterNames = [])
        using (var parameters = command.GetAllParameters(parameterNames))
        {
            // The recorded parameter names must equal the command's names exactly; extra or
            // missing names both fail before any parameter is set.
            if (!parameterNames.ToHashSet(System.StringComparer.Ordinal).SetEquals(payload.Parameters.Keys)) throw new InvalidDataException("Unknown or missing Sub-D parameters.");
            for (var i = 0; i < parameterNames.Size; i++)
            {
                var parameter = parameters[i]; var value = payload.Parameters[parameterNames[i]];
                // The target type is taken from the current value, falling back to a property of
                // the same name when the value is null.
                parameter.Value = Decode(value, parameter.Value?.GetType() ?? command.GetType().GetProperty(parameterNames[i])?.PropertyType, map, command.SubDExec);
            }
        }
        // Keys are built with Key so they line up with the ones Capture wrote; duplicate keys
        // would throw here.
        var fields = Fields(command.GetType()).ToDictionary(Key);
        // As with parameters, the field key sets must match exactly before any field is assigned.
        if (!fields.Keys.ToHashSet(System.StringComparer.Ordinal).SetEquals(payload.Fields.Keys)) throw new InvalidDataException("Unknown or missing Sub-D input fields.");
        foreach (var field in fields) field.Value.SetValue(command, Decode(payload.Fields[field.Key], field.Value.FieldType, map, command.SubDExec));
    }
    /// <summary>
    /// The recorded input fields of a command, keyed as Capture keys them.
    /// </summary>
    internal static JsonElement CaptureFields(AbstractSubObjectCommand command)
        => JsonSerializer.SerializeToElement(Fields(command.GetType()).ToDictionary(Key, f => Encode(f.GetValue(command)), System.StringComparer.Ordinal));
    /// <summary>
    /// Sets only the parameters and fields named in the two JSON objects (either may be absent);
    /// a name the command does not have is rejected before that value is set.
    /// </summary>
    internal static void SetInputs(AbstractSubObjectCommand command, JsonElement parameters, JsonElement fields)
    {
        // An absent or non-object element leaves all parameters untouched.
        if (parameters.ValueKind == JsonValueKind.Object)
        {
            using IwTArray<string> parameterNames = [];
            using var values = command.GetAllParameters(parameterNames);
            // Maps each parameter name to its index in the parallel arrays.
            var index = Enumerable.Range(0, parameterNames.Size).ToDictionary(i => parameterNames[i], System.StringComparer.Ordinal);
            foreach (var item in parameters.EnumerateObject())
            {
                // Parameters earlier in the JSON object have already been set when an unknown name
                // throws.
                if (!index.TryGetValue(item.Name, out int i)) throw new ArgumentException("Unknown Sub-D parameter: " + item.Name);
                var parameter = values[i];
                // The identity map is used, so Guids are applied as written.
                parameter.Value = Decode(item.Value, parameter.Value?.GetType() ?? command.GetType().GetProperty(item.Name)?.PropertyType, id => id, command.SubDExec);
            }
        }
        if (fields.ValueKind == JsonValueKind.Object)
        {
            // Fields are matched by the same declaring-type-prefixed keys that Capture and
            // CaptureFields produce.
            var known = Fields(command.GetType()).ToDictionary(Key);
            foreach (var item in fields.EnumerateObject())
            {
                if (!known.TryGetValue(item.Name, out var field)) throw new ArgumentException("Unknown Sub-D input field: " + item.Name);
                field.SetValue(command, Decode(item.Value, field.FieldType, id => id, command.SubDExec));
            }
        }
    }
    /// <summary>
    /// The parameters ([Param] properties with title, type, enum values and default) and input
    /// fields of a cataloged command, read from its type without creating it.
    /// </summary>
    internal static object Describe(string name)
    {
        // Registered types are looked up first, then the built-in catalog; a null name falls
        // through to the exception.
        var type = name is not null && AdditionalCommands.TryGetValue(name, out var additional) ? additional.Type
            : name is not null && Commands.TryGetValue(name, out var builtIn) ? builtIn
            : throw new ArgumentException("Unknown Sub-D command: " + name);
        // Nullable enums are unwrapped, so a property of type Alignment? still lists the enum
        // names; non-enum types give null.
        static string[]? EnumValues(System.Type t) => (Nullable.GetUnderlyingType(t) ?? t).IsEnum ? Enum.GetNames(Nullable.GetUnderlyingType(t) ?? t) : null;
        return new
        {
            commandId = type.Name,
            parameters = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => (Property: p, Param: p.GetCustomAttribute<ParamAttribute>()))
                .Where(p => p.Param is not null)
                .OrderBy(p => p.Property.Name, System.StringComparer.Ordinal)
                .Select(p => new { name = p.Property.Name, title = p.Param!.Title, type = p.Property.PropertyType.Name, enumValues = EnumValues(p.Property.PropertyType), defaultValue = p.Param.Default?.ToString() })
                .ToArray(),
            fields = Fields(type).Select(f => new { name = Key(f), type = f.FieldType.Name, enumValues = EnumValues(f.FieldType) }).ToArray()
        };
    }
    /// <summary>
    /// Rebuilds the executive's current selection and soft-selection state from a record; Restore
    /// calls it, and it can also be called on its own.
    /// </summary>
    internal static void RestoreSelection(AbstractExecutive exec, DiagnosticSubDData data)
    {
        var payload = data.Inputs;
        // The transform must be exactly twelve finite numbers, and the selection type must be a
        // defined TopologyType value.
        if (payload?.Selection is null || !Enum.IsDefined(typeof(TopologyType), payload.SelectionType) || !double.IsFinite(data.SoftSelectionRings) || data.SelectionTransform is not { Length: 12 }
            || data.SelectionTransform.Any(v => !double.IsFinite(v))) throw new InvalidDataException("Invalid Sub-D selection.");
        // Selection type 0 clears the selection instead of creating one.
        var selection = payload.SelectionType == 0 ? null : exec.CreateSelection((TopologyType)payload.SelectionType);
        if (selection is not null)
        {
            // Ids are added in recorded order.
            foreach (var id in payload.Selection)
                selection.Add(id, null);
            selection.FirstObjectSelected = data.FirstSelected;
            selection.SecondObjectSelected = data.SecondSelected;
            // The twelve numbers are turned back into a placement through DiagnosticSketchCodec,
            // with the identity map.
            selection.FirstObjectTransform = (IwAxis2Placement)DiagnosticSketchCodec.Decode(JsonSerializer.SerializeToElement(data.SelectionTransform), typeof(IwAxis2Placement), id => id);
            selection.SoftSelectionEnabled = data.SoftSelection;
            selection.SoftSelectionRings = data.SoftSelectionRings;
        }
        // The executive's soft-selection flag and rings are set even when the selection is null.
        exec.CurrentSelection = selection;
        exec.SoftSelectionEnabled = data.SoftSelection;
        exec.SoftSelectionRings = data.SoftSelectionRings;
        // Vertex weights are computed only when there is a selection and soft selection is on.
        if (selection is not null && data.SoftSelection)
        {
            // A MeshExecutive uses MeshSoftSel; every other executive uses SoftSel. Either is
            // created when absent, and its expansion factor is set to the ring count before
            // weights are computed.
            if (exec is MeshExecutive mesh)
            {
                mesh.MeshSoftSel ??= new();
                exec.MeshSoftSel.ExpansionFactor = data.SoftSelectionRings;
                selection.ComputeVertexWeights(exec.MeshSoftSel);
            }
            else
            {
                exec.SoftSel ??= new();
                exec.SoftSel.ExpansionFactor = data.SoftSelectionRings;
                selection.ComputeVertexWeights(exec.SoftSel);
            }
        }
    }
    /// <summary>
    /// Public instance fields and read-write, non-indexed properties declared on the type itself,
    /// except NewFace, in one ordinal name order. Encode and Decode both use this list, so the JSON
    /// keys and the members assigned stay in step.
    /// </summary>
    static IEnumerable<MemberInfo> Members(System.Type type) => type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Cast<MemberInfo>()
        .Concat(type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.Name != nameof(IwFaceBuildDescriptor.NewFace))).OrderBy(m => m.Name, System.StringComparer.Ordinal);
    /// <summary>
    /// Turns a captured value into a JsonElement. Case order matters: the first matching case wins,
    /// so specific types must stay ahead of the general IEnumerable case.
    /// </summary>
    static JsonElement Encode(object? value)
    {
        switch (value)
        {
            // Vertices and edges are stored as their integer UniqueId; Decode looks them up again
            // in the current control mesh.
            case IwVector2d b: return JsonSerializer.SerializeToElement(new[] { b.x, b.y }); case IwPolyVertex v: return JsonSerializer.SerializeToElement(v.UniqueId); case IwPolyEdge e: return JsonSerializer.SerializeToElement(e.UniqueId);
            // Vertex-keyed dictionaries become an array of Id and Value pairs sorted by UniqueId,
            // giving the same output for the same contents regardless of insertion order.
            case IDictionary dict when value.GetType().IsGenericType && value.GetType().GenericTypeArguments[0] == typeof(IwPolyVertex):
                return JsonSerializer.SerializeToElement(dict.Keys.Cast<IwPolyVertex>().OrderBy(v => v.UniqueId).Select(v => new { Id = v.UniqueId, Value = Encode(dict[v]) })); case IwBSplineCurve curve:
            { using var p = new IwTArray<IwVector3d>(); using var m = new IwTArray<int>(); using var k = new IwTArray<double>(); using var w = new IwTArray<double>();
              int dim = 0, deg = 0; IwBSplineCurveForm form = default; IwKnotType type = default;
              curve.GetCanonical(out dim, out deg, p, out form, m, k, out type, w);
              return JsonSerializer.SerializeToElement(new { Kind = "BSpline", Dimension = dim, Degree = deg, Form = (int)form, Points = Encode(p), Multiplicities = m.ToArray(), Knots = k.ToArray(), Weights = w.ToArray(), KnotType = (int)type, Interval = Encode(curve.NaturalInterval) }); }
            // Law curves are stored as a dictionary of all instance fields from LawFields, each
            // encoded recursively.
            case IwLinearLawCurve or IwBSplineLawCurve: return JsonSerializer.SerializeToElement(LawFields(value.GetType()).ToDictionary(f => f.Name, f => Encode(f.GetValue(value))));
            // A poly-brep is written to a memory stream and stored as one Base64 string.
            case IwPolyBrep brep: brep.WritePolyBrepToMemoryStream(out var stream, 50); using (stream) return JsonSerializer.SerializeToElement(System.Convert.ToBase64String(stream.ToArray()));
            // Integer-keyed point tables and tweak tables are sorted by key so the output is
            // stable.
            case Dictionary<int, IwVector3d> table: return JsonSerializer.SerializeToElement(table.OrderBy(p => p.Key).Select(p => new { Id = p.Key, Point = new[] { p.Value.x, p.Value.y, p.Value.z } }));
            case IwSubdivisionTweaker tweaker: return JsonSerializer.SerializeToElement(tweaker.m_tweakTable.OrderBy(p => p.Key, System.StringComparer.Ordinal).Select(p => new { Key = p.Key, Point = new[] { p.Value.x, p.Value.y, p.Value.z } }));
            case IwExtent1d extent: return JsonSerializer.SerializeToElement(new[] { extent.Min, extent.Max });
            case IwCircle circle: { var placement = IwAxis2Placement.Identity; double radius = 0; circle.GetCanonical(ref placement, out radius);
              return JsonSerializer.SerializeToElement(new { Kind = "Circle", Placement = DiagnosticSketchCodec.Encode(placement), Radius = radius, Min = circle.AnalyticInterval.Min, Max = circle.AnalyticInterval.Max, Dimension = circle.Dimension }); }
            // Listed value types become an object of their Members, each encoded recursively.
            case not null when ValueTypes.Contains(value.GetType()):
                return JsonSerializer.SerializeToElement(Members(value.GetType()).ToDictionary(m => m.Name, m => Encode(m is FieldInfo f ? f.GetValue(value) : ((PropertyInfo)m).GetValue(value)), System.StringComparer.Ordinal));
            // Strings are excluded so they reach DiagnosticSketchCodec as text rather than as an
            // array of characters.
            case IEnumerable items and not string: return JsonSerializer.SerializeToElement(items.Cast<object?>().Select(Encode).ToArray());
            default: return DiagnosticSketchCodec.Encode(value);
        }
    }
    /// <summary>
    /// Instance fields from IwLawCurve followed by those declared on the concrete law type, sorted
    /// by name so Encode and Decode use one set of keys.
    /// </summary>
    static FieldInfo[] LawFields(System.Type type) => typeof(IwLawCurve).GetFields(Declared).Concat(type.GetFields(Declared)).Where(f => !f.IsStatic).OrderBy(f => f.Name, System.StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Maps a JsonElement back to the requested type. Types are matched exactly, not by
    /// assignability, except IwCurve, which picks a concrete curve from the recorded Kind. Vertex
    /// and edge lookups need exec.
    /// </summary>
    static object? Decode(JsonElement value, System.Type? type, Func<System.Guid, System.Guid> map, SubDExecutive? exec = null)
    {
        // Nulls are delegated before any type handling, so no branch below ever sees a null
        // element.
        if (value.ValueKind == JsonValueKind.Null) return DiagnosticSketchCodec.Decode(value, type, map);
        if (type == typeof(IwVector2d)) { var d = JsonSerializer.Deserialize<double[]>(value); return d is { Length: 2 } && !d.Any(n => !double.IsFinite(n)) ? new IwVector2d(d[0], d[1]) : throw new InvalidDataException("Invalid Sub-D UV position."); }
        // A missing executive or an unknown id both give InvalidDataException; two vertices with
        // the same id make SingleOrDefault throw instead.
        if (type == typeof(IwPolyVertex)) return exec?.ControlMesh.GetPolyVertices().SingleOrDefault(v => v.UniqueId == value.GetInt32()) ?? throw new InvalidDataException("Missing Sub-D vertex input.");
        if (type == typeof(IwPolyEdge)) return exec?.ControlMesh.GetPolyEdges().SingleOrDefault(e => e.UniqueId == value.GetInt32()) ?? throw new InvalidDataException("Missing Sub-D edge input.");
        // A dictionary of the requested type is created and filled pair by pair; a repeated vertex
        // id throws from Add.
        if (type?.IsGenericType == true && type.GetGenericTypeDefinition() == typeof(Dictionary<,>) && type.GenericTypeArguments[0] == typeof(IwPolyVertex))
        { var dict = (System.Collections.IDictionary)Activator.CreateInstance(type)!; foreach (var p in value.EnumerateArray()) dict.Add(Decode(p.GetProperty("Id"), typeof(IwPolyVertex), map, exec)!, Decode(p.GetProperty("Value"), type.GenericTypeArguments[1], map, exec)); return dict; }
        // Only "Circle" and "BSpline" kinds are supported; the chosen type then falls into its own
        // branch below.
        if (type == typeof(IwCurve)) { var kind = value.GetProperty("Kind").GetString(); type = kind == "Circle" ? typeof(IwCircle) : kind == "BSpline" ? typeof(IwBSplineCurve) : throw new InvalidDataException("Unsupported Sub-D curve input."); }
        if (type == typeof(IwBSplineCurve))
        {
            // Control points are decoded through the IwTArray branch further down.
            using var points = (IwTArray<IwVector3d>)Decode(value.GetProperty("Points"), typeof(IwTArray<IwVector3d>), map, exec)!; using var mults = new IwTArray<int>(JsonSerializer.Deserialize<int[]>(value.GetProperty("Multiplicities"))!);
            using var knots = new IwTArray<double>(JsonSerializer.Deserialize<double[]>(value.GetProperty("Knots"))!); using var weights = new IwTArray<double>(JsonSerializer.Deserialize<double[]>(value.GetProperty("Weights"))!);
            var dim = value.GetProperty("Dimension").GetInt32(); var degree = value.GetProperty("Degree").GetInt32();
            // Degree must be below the point count, e.g. a cubic (degree 3) needs at least four
            // points, and knots and multiplicities must pair one to one.
            if (dim is < 1 or > 3 || degree < 1 || degree >= points.Size || knots.Size != mults.Size || knots.Any(k => !double.IsFinite(k)) || weights.Any(w => !double.IsFinite(w)))
                throw new InvalidDataException("Invalid Sub-D spline input.");
            IwBSplineCurve? curve = null;
            IwBSplineCurve.CreateCanonical(dim, degree, points, (IwBSplineCurveForm)value.GetProperty("Form").GetInt32(), mults, knots, (IwKnotType)value.GetProperty("KnotType").GetInt32(), weights, (IwExtent1d)Decode(value.GetProperty("Interval"), typeof(IwExtent1d), map, exec), out curve);
            // CreateCanonical may leave curve null, which is reported as unconstructable input.
            return curve ?? throw new InvalidDataException("Could not construct Sub-D spline input.");
        }
        if (type == typeof(IwLinearLawCurve) || type == typeof(IwBSplineLawCurve))
        {
            var fields = LawFields(type);
            // The recorded names must match the law type's fields exactly.
            if (!fields.Select(f => f.Name).ToHashSet().SetEquals(value.EnumerateObject().Select(p => p.Name))) throw new InvalidDataException("Invalid Sub-D law curve.");
            // A zero-argument instance is created, then every field is overwritten from the
            // record.
            var law = type == typeof(IwLinearLawCurve) ? (object)new IwLinearLawCurve(0, 0, null) : new IwBSplineLawCurve(0, 0, 0, 0, 0, 0, null);
            foreach (var field in fields) field.SetValue(law, Decode(value.GetProperty(field.Name), field.FieldType, map, exec)); return law;
        }
        // On a read failure the partly filled brep is disposed before the exception propagates.
        if (type == typeof(IwPolyBrep)) { using var stream = new System.IO.MemoryStream(value.GetBytesFromBase64(), false); var brep = new IwPolyBrep(1e-6); try { brep.ReadPolyBrepFromMemoryStream(stream); return brep; } catch { brep.Dispose(); throw; } }
        if (type == typeof(Dictionary<int, IwVector3d>) && value.ValueKind != JsonValueKind.Null) return value.EnumerateArray().ToDictionary(p => p.GetProperty("Id").GetInt32(), p => (IwVector3d)DiagnosticSketchCodec.Decode(p.GetProperty("Point"), typeof(IwVector3d), map)!);
        // Both tweaker types decode to a new IwSubdivisionTweakerVersion2 whose table is rebuilt
        // from the Key and Point pairs.
        if (type == typeof(IwSubdivisionTweaker) || type == typeof(IwSubdivisionTweakerVersion2)) { var result = new IwSubdivisionTweakerVersion2(); result.m_tweakTable = value.EnumerateArray().ToDictionary(p => p.GetProperty("Key").GetString()!, p => (IwVector3d)DiagnosticSketchCodec.Decode(p.GetProperty("Point"), typeof(IwVector3d), map)!); return result; }
        if (type == typeof(IwExtent1d)) { var d = JsonSerializer.Deserialize<double[]>(value); return d is { Length: 2 } && !d.Any(n => !double.IsFinite(n)) ? new IwExtent1d(d[0], d[1]) : throw new InvalidDataException("Invalid Sub-D interval."); }
        // The circle is rebuilt from the placement's origin and X and Y axes, the recorded
        // interval, radius and dimension.
        if (type == typeof(IwCircle)) { var p = (IwAxis2Placement)DiagnosticSketchCodec.Decode(value.GetProperty("Placement"), typeof(IwAxis2Placement), map)!; return new IwCircle(p.Origin, p.XAxis, p.YAxis, new(value.GetProperty("Min").GetDouble(), value.GetProperty("Max").GetDouble()), value.GetProperty("Radius").GetDouble(), value.GetProperty("Dimension").GetInt32()); }
        if (type != null && ValueTypes.Contains(type))
        {
            // Member names must match the recorded keys exactly; the type needs a parameterless
            // constructor.
            var members = Members(type).ToArray(); if (!members.Select(m => m.Name).ToHashSet().SetEquals(value.EnumerateObject().Select(p => p.Name))) throw new InvalidDataException("Invalid Sub-D value fields.");
            var instance = Activator.CreateInstance(type)!;
            foreach (var member in members)
            {
                var field = member as FieldInfo;
                if (field is not null) field.SetValue(instance, Decode(value.GetProperty(member.Name), field.FieldType, map, exec));
                else { var property = (PropertyInfo)member; property.SetValue(instance, Decode(value.GetProperty(member.Name), property.PropertyType, map, exec)); }
            }
            return instance;
        }
        // Generic IwTArray values are rebuilt element by element through their Add method found by
        // reflection.
        if (type?.IsGenericType == true && type.GetGenericTypeDefinition() == typeof(IwTArray<>))
        {
            var item = type.GenericTypeArguments[0]; var list = Activator.CreateInstance(type)!; var add = type.GetMethod("Add", [item])!;
            foreach (var element in value.EnumerateArray()) add.Invoke(list, [Decode(element, item, map, exec)]);
            return list;
        }
        // Anything not handled above, including Guids, goes to DiagnosticSketchCodec with the same
        // map.
        return DiagnosticSketchCodec.Decode(value, type, map);
    }
}
