/*
 * Records a sketch command's inputs and replays them for diagnostics. Capture turns a live
 * command's executive settings, named parameters and chosen reflected fields into a
 * DiagnosticSketchData holding JSON values. Create builds a fresh command of the recorded class
 * from its name, and Restore then writes the recorded state back into it. Encode and Decode
 * convert between supported values and JsonElement, and every GUID read while decoding goes
 * through a caller-supplied map. Both sides build the same Key strings, so the recorded field set
 * must match exactly on replay.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

internal static class DiagnosticSketchCodec
{
    /// <summary>
    /// DeclaredOnly returns just the fields a type declares itself, so the hand-written base-type
    /// walk in InputFields visits each field once; private fields are included.
    /// </summary>
    private static readonly BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Built once when the class is first used, keyed by simple type name without namespace, so two
    /// qualifying types with the same name would make ToDictionary throw.
    /// TransformSelectedSketchCmd and TopoDeleteCmd are listed by hand alongside the
    /// AbstractSketchSubObjectCmd subclasses.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, Type> Commands = typeof(AbstractSketchSubObjectCmd).Assembly.GetTypes()
        .Where(t => !t.IsAbstract && (typeof(AbstractSketchSubObjectCmd).IsAssignableFrom(t) || t == typeof(TransformSelectedSketchCmd) || t == typeof(TopoDeleteCmd)))
        .Where(t => !t.Name.StartsWith("Abstract", StringComparison.Ordinal))
        .ToDictionary(t => t.Name, t => t, StringComparer.Ordinal);
    /// <summary>
    /// Field names left out of recordings even when they are persisted; lookups use FieldName, so
    /// an auto-property is excluded under its property name.
    /// </summary>
    private static readonly HashSet<string> Caches = new(StringComparer.Ordinal)
    {
        "UndoMemStream", "savedSel", "m_newEdgeIDs", "m_newVertIDs",
        "SavedPrimitiveValues", "SketchMoveOperation", "SketchMoveDimensionsOperation",
        "DynamicUndoStream", "MoveOperation", "m_deleteModCmd", "m_deleteNurbsCmd",
        "m_deleteSketchCmd", "m_deleteMeshCmd", "selectedIds", "m_savedLODTweakTable",
        "m_savedBrepTweakTable", "m_savedRefMeshTweakTable", "m_undoValue",
        "m_undoFixedValue", "m_undoEquationString"
    };
    /// <summary>
    /// Strips compiler backing-field naming, e.g. "&lt;Value&gt;k__BackingField" becomes "Value";
    /// other names pass through unchanged.
    /// </summary>
    private static string FieldName(FieldInfo field) => field.Name.StartsWith('<') ? field.Name[1..field.Name.IndexOf('>')] : field.Name;
    private static IEnumerable<FieldInfo> InputFields(Type type)
    {
        // Walks from the concrete class up through its bases and stops before
        // AbstractSubObjectCommand, so fields declared there or higher are never recorded.
        for (var level = type; level != null && level != typeof(AbstractSubObjectCommand); level = level.BaseType)
        {
            // These two levels are skipped entirely while the walk continues to their bases.
            if (level == typeof(InteractiveSubDCommand) || level == typeof(SubDCommand)) continue;
            foreach (var field in level.GetFields(Declared))
            {
                // The attribute is matched by its type name only, not by a type reference.
                var stored = field.CustomAttributes.Any(a => a.AttributeType.Name == "PersistedFieldAttribute");
                // These four names are recorded even without the attribute; they are compared
                // against the raw field name, not FieldName.
                if (!stored && field.Name is "PreExistingEdge" or "m_bCreateCircleDimension" or "m_bCreateArcDimension" or "FinishedDynamicSketch") stored = true;
                if (stored && !Caches.Contains(FieldName(field))) yield return field;
            }
        }
    }
    /// <summary>
    /// Qualifying by declaring type keeps same-named fields at different inheritance levels apart,
    /// e.g. "SomeCmd.m_x" and "BaseCmd.m_x".
    /// </summary>
    private static string Key(FieldInfo field) => field.DeclaringType!.Name + "." + FieldName(field);

    internal static DiagnosticSketchData Capture(AbstractSubObjectCommand command, long id, string action)
    {
        // Requires the registered type to be the exact runtime type, so an unregistered class that
        // happens to share a registered name is rejected.
        if (!Commands.TryGetValue(command.GetType().Name, out var type) || type != command.GetType())
            throw new NotSupportedException("Sketch recording does not support " + command.GetType().Name);
        var exec = (SketchExecutive)command.AbsExec;
        var data = new DiagnosticSketchData
        {
            CommandId = id,
            Command = type.Name,
            Action = action,
            SelectionType = (int?)exec.CurrentSelection?.SelectionType ?? 0,
            Selection = exec.CurrentSelection?.GetSelectedIds().ToArray() ?? Array.Empty<int>(),
            AutoConstraints = new[] { exec.HorVertAutoConstrain, exec.LengthAutoDimension, exec.ArcAutoDimension, exec.CircleAutoDimension },
            Plane = Placement(exec.Sketch.SketchPlane)
        };
        // GetAllParameters fills names and values as parallel arrays indexed by i; both are
        // disposed when the method returns.
        using var names = new IwTArray<string>();
        using var values = command.GetAllParameters(names);
        for (var i = 0; i < names.Size; i++) data.Parameters.Add(names[i], Encode(values[i].Value));
        foreach (var field in InputFields(type)) data.Fields.Add(Key(field), Encode(field.GetValue(command)));
        // Stored under a plain key outside the Key scheme, as the hit's GUID or null.
        if (command is AbstractCreateSketchDimensionCmd create) data.Fields.Add("LastSubObjectHit", Encode(create.LastSubObjectHit?.UniqueGUID));
        return data;
    }

    internal static AbstractSubObjectCommand Create(string name, SketchExecutive exec)
    {
        // A null name is rejected before the lookup.
        if (name == null || !Commands.TryGetValue(name, out var type)) throw new InvalidDataException("Unknown sketch command: " + name);
        // A constructor taking SketchExecutive is preferred, and one taking AbstractExecutive is
        // the fallback.
        var constructor = type.GetConstructor(new[] { typeof(SketchExecutive) }) ?? type.GetConstructor(new[] { typeof(AbstractExecutive) });
        return constructor == null ? throw new NotSupportedException("Sketch command has no replay constructor: " + name)
                                   : (AbstractSubObjectCommand)constructor.Invoke(new object?[] { exec });
    }

    internal static void Restore(AbstractSubObjectCommand command, DiagnosticSketchData data, Func<Guid, Guid> map)
    {
        if (data.Command != command.GetType().Name || data.CommandId <= 0L || data.Fields == null || data.Parameters == null)
            throw new InvalidDataException("Invalid sketch command inputs.");
        var exec = (SketchExecutive)command.AbsExec;
        // Exactly 4 auto-constraint flags and 12 placement numbers are required, matching what
        // Capture writes.
        if (data.AutoConstraints is not { Length: 4 } || data.Plane is not { Length: 12 } || data.Selection == null || !Enum.IsDefined(typeof(TopologyType), data.SelectionType))
            throw new InvalidDataException("Invalid sketch environment.");
        // The executive environment is applied before parameters and fields are restored.
        exec.HorVertAutoConstrain = data.AutoConstraints[0]; exec.LengthAutoDimension = data.AutoConstraints[1];
        exec.ArcAutoDimension = data.AutoConstraints[2]; exec.CircleAutoDimension = data.AutoConstraints[3];
        exec.Sketch.SketchPlane = Placement(data.Plane);
        // Type 0 clears the selection. Otherwise a new selection is created and the recorded ids
        // are added; the null-conditional skips adding when there is no selection.
        exec.CurrentSelection = data.SelectionType == 0 ? null : exec.CreateSelection((TopologyType)data.SelectionType);
        foreach (var id in data.Selection) exec.CurrentSelection?.Add(id);
        using var names = new IwTArray<string>();
        using var values = command.GetAllParameters(names);
        // Parameter names must match exactly, so an unknown or missing name fails before anything
        // is assigned.
        if (!names.ToHashSet(StringComparer.Ordinal).SetEquals(data.Parameters.Keys)) throw new InvalidDataException("Unknown or missing sketch parameters.");
        // The target type comes from the current value's runtime type, or failing that from a
        // public property with the parameter's name.
        for (var i = 0; i < names.Size; i++) values[i].Value = Decode(data.Parameters[names[i]], values[i].Value?.GetType() ?? command.GetType().GetProperty(names[i])?.PropertyType, map);
        var fields = InputFields(command.GetType()).ToDictionary(Key);
        var expected = fields.Keys.ToHashSet(StringComparer.Ordinal);
        // Only dimension-creating commands expect the extra hit key, matching Capture.
        if (command is AbstractCreateSketchDimensionCmd) expected.Add("LastSubObjectHit");
        if (!expected.SetEquals(data.Fields.Keys)) throw new InvalidDataException("Unknown or missing sketch input fields.");
        foreach (var pair in fields)
        {
            var v = data.Fields[pair.Key];
            // Sketch sub-object fields hold a GUID that is mapped and looked up among the current
            // sketch's entities; if nothing matches, the field is set to null.
            object? value = typeof(IwSketchSubObject).IsAssignableFrom(pair.Value.FieldType) && v.ValueKind != JsonValueKind.Null
                ? Entities(exec.Sketch).FirstOrDefault(e => e.UniqueGUID == map(v.GetGuid())) : Decode(v, pair.Value.FieldType, map);
            pair.Value.SetValue(command, value);
        }
        if (command is AbstractCreateSketchDimensionCmd create)
        {
            // Decode already applies map to the GUID, so the result is compared directly without
            // mapping again.
            var hit = (Guid?)Decode(data.Fields["LastSubObjectHit"], typeof(Guid?), map);
            create.LastSubObjectHit = hit.HasValue ? Entities(exec.Sketch).FirstOrDefault(e => e.UniqueGUID == hit.Value) : null;
        }
    }

    /// <summary>
    /// Enumerates vertices, edges, faces, constraints, dimensions and primitives in that order, so
    /// FirstOrDefault lookups prefer earlier kinds when GUIDs repeat.
    /// </summary>
    internal static IEnumerable<IwSketchSubObject> Entities(IwSketch sketch) =>
        sketch.GetVertices().Cast<IwSketchSubObject>().Concat(sketch.GetEdges()).Concat(sketch.GetFaces()).Concat(sketch.GetConstraints()).Concat(sketch.GetDimensions()).Concat(sketch.GetPrimitives());

    /// <summary>
    /// Snapshots each entity's runtime type name, numeric id and GUID, in Entities order.
    /// </summary>
    internal static DiagnosticSketchIdentity[] Identities(IwSketch sketch) => Entities(sketch).Select(e => new DiagnosticSketchIdentity
    {
        Kind = e.GetType().Name, Id = e.UniqueId, Guid = e.UniqueGUID
    }).ToArray();

    internal static JsonElement Encode(object? value)
    {
        // Arm order matters: string is matched before the IEnumerable arm, because otherwise it
        // would encode as a character array. Enums are stored as Int32, and collections are
        // encoded element by element. Any other type throws.
        object? wire = value switch
        {
            null => null,
            Distance d => d.InUniversal(),
            Angle a => a.InDegrees(),
            Percent p => p.PercentValue,
            IwVector3d v => new[] { v.x, v.y, v.z },
            IwAxis2Placement p => Placement(p),
            IwMatrix m => AssemblyTransforms.Pack(m),
            IwSketchVertexCreationInfo v => new { v.ObjectGuid, Point = new[] { v.Point.x, v.Point.y, v.Point.z }, v.SubObjectGuid, v.SubObjectUniqueID, SubObjectType = (int)v.SubObjectType, v.FirstParameter, v.SecondParameter },
            MemoryStream m => Convert.ToBase64String(m.ToArray()),
            IwSketchSubObject e => e.UniqueGUID.ToString("D"),
            Enum e => Convert.ToInt32(e),
            Guid g => g.ToString("D"),
            bool or int or long or double or float or string => value,
            System.Collections.IEnumerable values => values.Cast<object?>().Select(Encode).ToArray(),
            _ => throw new NotSupportedException("Unmapped sketch input type " + value.GetType().FullName)
        };
        return JsonSerializer.SerializeToElement(wire);
    }

    internal static object? Decode(JsonElement value, Type? type, Func<Guid, Guid> map)
    {
        if (value.ValueKind == JsonValueKind.Null)
        {
            // A JSON null is rejected only for non-nullable value types; reference and Nullable
            // targets receive null.
            if (type is { IsValueType: true } && Nullable.GetUnderlyingType(type) == null) throw new InvalidDataException("Null sketch value.");
            return null;
        }
        // Unwraps Nullable targets, e.g. Guid? is decoded as Guid.
        type = Nullable.GetUnderlyingType(type!) ?? type;
        if (type == typeof(Guid)) return map(value.GetGuid());
        if (type == typeof(bool)) return value.GetBoolean();
        if (type == typeof(string)) return value.GetString();
        if (type == typeof(int)) return value.GetInt32();
        if (type == typeof(long)) return value.GetInt64();
        // Numbers must be finite. Distance is rebuilt in millimeters and Angle in degrees, and
        // float targets are narrowed from the double.
        if (type == typeof(double) || type == typeof(float) || type == typeof(Distance) || type == typeof(Angle) || type == typeof(Percent))
        {
            var n = value.GetDouble();
            if (!double.IsFinite(n)) throw new InvalidDataException("Non-finite sketch value.");
            if (type == typeof(Distance)) return new Distance(DistanceUnits.Millimeters, n);
            if (type == typeof(Angle)) return new Angle(AngleUnits.Degrees, n);
            if (type == typeof(Percent)) return new Percent(n);
            return type == typeof(float) ? (object)(float)n : n;
        }
        // Enum.ToObject accepts integers that are not defined members of the enum.
        if (type?.IsEnum == true) return Enum.ToObject(type, value.GetInt32());
        if (type == typeof(IwVector3d))
        {
            var p = JsonSerializer.Deserialize<double[]>(value);
            if (p?.Length != 3 || p.Any(n => !double.IsFinite(n))) throw new InvalidDataException("Invalid sketch point.");
            return new IwVector3d(p[0], p[1], p[2]);
        }
        // Placement(double[]) checks the length and finiteness of the numbers.
        if (type == typeof(IwAxis2Placement)) return Placement(JsonSerializer.Deserialize<double[]>(value));
        if (type == typeof(IwMatrix)) return AssemblyTransforms.Unpack(JsonSerializer.Deserialize<double[]>(value));
        if (type == typeof(IwSketchVertexCreationInfo))
        {
            // Both GUIDs go through map; a missing property makes GetProperty throw.
            return new IwSketchVertexCreationInfo
            {
                ObjectGuid = map(value.GetProperty("ObjectGuid").GetGuid()), Point = (IwVector3d)Decode(value.GetProperty("Point"), typeof(IwVector3d), map)!,
                SubObjectGuid = map(value.GetProperty("SubObjectGuid").GetGuid()), SubObjectUniqueID = value.GetProperty("SubObjectUniqueID").GetInt32(),
                SubObjectType = (TopologyType)value.GetProperty("SubObjectType").GetInt32(), FirstParameter = value.GetProperty("FirstParameter").GetDouble(),
                SecondParameter = value.GetProperty("SecondParameter").GetDouble()
            };
        }
        // The decoded stream is created non-writable.
        if (type == typeof(MemoryStream)) return new MemoryStream(value.GetBytesFromBase64(), false);
        // IwTArray targets are built by reflection through a parameterless constructor and their
        // Add method, decoding each item with the array's element type.
        if (type is { IsGenericType: true } && type.GetGenericTypeDefinition() == typeof(IwTArray<>))
        {
            var itemType = type.GenericTypeArguments[0];
            var array = Activator.CreateInstance(type)!;
            var add = type.GetMethod("Add", new[] { itemType })!;
            foreach (var item in value.EnumerateArray()) add.Invoke(array, new[] { Decode(item, itemType, map) });
            return array;
        }
        throw new NotSupportedException("Unsupported sketch input type: " + type);
    }
    /// <summary>
    /// Layout is origin, X axis, Y axis, scale; e.g. an identity placement packs to [0,0,0, 1,0,0,
    /// 0,1,0, 1,1,1].
    /// </summary>
    private static double[] Placement(IwAxis2Placement p) => new[] { p.Origin.x, p.Origin.y, p.Origin.z, p.XAxis.x, p.XAxis.y, p.XAxis.z, p.YAxis.x, p.YAxis.y, p.YAxis.z, p.Scale.x, p.Scale.y, p.Scale.z };
    private static IwAxis2Placement Placement(double[]? a)
    {
        // Rejects null, any length other than 12, and NaN or infinite numbers.
        if (a?.Length != 12 || a.Any(n => !double.IsFinite(n))) throw new InvalidDataException("Invalid sketch placement.");
        return new IwAxis2Placement(false) { Origin = new IwVector3d(a[0], a[1], a[2]), XAxis = new IwVector3d(a[3], a[4], a[5]), YAxis = new IwVector3d(a[6], a[7], a[8]), Scale = new IwVector3d(a[9], a[10], a[11]) };
    }
}
