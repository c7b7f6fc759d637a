/*
 * Converts command input values to and from JsonElement for recorded diagnostic sessions, and
 * defines the shape a recorded command's inputs are stored in. Encode writes points and extents as
 * flat number arrays and selection aux data as a named object. Listed record types become a
 * dictionary keyed by declaring type and field name, other sequences become arrays, and everything
 * else goes to DiagnosticSketchCodec. Decode reverses each case for a requested type and raises
 * InvalidDataException on wrong lengths, non-finite numbers or mismatched record fields. It passes
 * the map delegate down through every nested call to the sketch codec.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Teltazo.SolidsSharp.Core;
namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>
/// Serialised inputs of one command. Parameters and Fields are SortedDictionary with ordinal
/// ordering, so keys always come out in the same order.
/// </summary>
public sealed class DiagnosticCommandInputs
{
    public DiagnosticCommandInputLink[] Links { get; set; } = [];
    public string Action { get; set; } = "Execute";
    public bool IsActiveEditor { get; set; }
    public string? ParentPath { get; set; }
    public bool Existing { get; set; }
    public bool DynamicMode { get; set; }
    public bool GeometryInvalid { get; set; }
    public Guid Gesture { get; set; }
    public SortedDictionary<string,JsonElement> Parameters { get; set; } = new(StringComparer.Ordinal);
    public SortedDictionary<string,JsonElement> Fields { get; set; } = new(StringComparer.Ordinal);
    public JsonElement[]? Selections { get; set; }
    public string? PolygonSelectionPath { get; set; }
    public DiagnosticSubDData? PolygonSelection { get; set; }
    public DiagnosticVolumeClipperInputs? Clipper { get; set; }
}
public sealed record DiagnosticCommandInputLink(string Path,string Name);

public static class DiagnosticCommandValueCodec
{
    /// <summary>
    /// Types written field by field through reflection rather than in a fixed shape. Encode and
    /// Decode both test membership in this set, so they stay in step.
    /// </summary>
    static readonly HashSet<Type> Records = new()
    {
        typeof(ExternalSelectionsList), typeof(IwSelectionGroup), typeof(IwSelectionTag), typeof(IwTagAttribute),
        typeof(CFilletGroup), typeof(CFilletTarget), typeof(CBooleanHistory), typeof(CBooleanGroup)
    };

    /// <summary>
    /// DeclaredOnly keeps each class level's fields to that level, so walking the base chain in
    /// PersistedFields yields no inherited field twice.
    /// </summary>
    const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>
    /// A name starting with '&lt;', as auto-property backing fields are named, is cut to the text
    /// before the first '&gt;'. For example, "&lt;Radius&gt;k__BackingField" becomes "Radius".
    /// </summary>
    public static string FieldName(FieldInfo field) => field.Name.StartsWith('<')
        ? field.Name[1..field.Name.IndexOf('>')]: field.Name;
    /// <summary>
    /// Prefixing the declaring type keeps same-named fields on a base and a derived class apart. A
    /// field Radius declared on Shape gives "Shape.Radius".
    /// </summary>
    public static string FieldKey(FieldInfo field) => field.DeclaringType!.Name + "." + FieldName(field);

    public static IEnumerable<FieldInfo> PersistedFields(Type type, Type? stop)
    {
        // Walks from the type up its base chain and stops before reaching stop or object, so
        // stop's own fields are excluded. Each level is sorted by key for a fixed order. The
        // attribute is matched by type name rather than by type.
        for(var level=type;level!=null && level!=stop && level!=typeof(object);level=level.BaseType)
            foreach(var field in level.GetFields(Declared).OrderBy(FieldKey,StringComparer.Ordinal))
                if(field.CustomAttributes.Any(a=>a.AttributeType.Name=="PersistedFieldAttribute"))
                    yield return field;
    }

    /// <summary>
    /// Record fields end below IwAObject. IwSelectionTag's Tessellation field is dropped, so it is
    /// neither written nor expected back by Decode.
    /// </summary>
    static FieldInfo[] RecordFields(Type type) => PersistedFields(type,typeof(IwAObject))
        .Where(f=>type != typeof(IwSelectionTag) || FieldName(f) != "Tessellation").ToArray();

    public static JsonElement Encode(object? value)
    {
        if(value is IwVector2d p) return JsonSerializer.SerializeToElement(new[]{p.x,p.y});
        if(value is IwExtent2d e) return JsonSerializer.SerializeToElement(new[]{e.Min.x,e.Min.y,e.Max.x,e.Max.y});
        if(value is IwExtent3d x) return JsonSerializer.SerializeToElement(new[]{x.Min.x,x.Min.y,x.Min.z,x.Max.x,x.Max.y,x.Max.z});
        // The point goes back through Encode, and Decode reads it as IwVector3d under the "Point"
        // key.
        if(value is IwSelectionAuxData aux) return JsonSerializer.SerializeToElement(new{aux.SelectionQualifier,aux.UserLong1,aux.UserLong2,aux.UserDouble1,aux.UserDouble2,Point=Encode(aux.Point3d)});
        if(value!=null && Records.Contains(value.GetType()))
            return JsonSerializer.SerializeToElement(RecordFields(value.GetType())
                .ToDictionary(FieldKey,f=>Encode(f.GetValue(value))));
        // Strings are IEnumerable but are excluded here, so they reach the sketch codec instead of
        // becoming character arrays.
        if(value is IEnumerable sequence and not string)
            return JsonSerializer.SerializeToElement(sequence.Cast<object?>().Select(Encode).ToArray());
        return DiagnosticSketchCodec.Encode(value);
    }

    public static object? Decode(JsonElement value,Type type,Func<Guid,Guid> map)
    {
        if(type==null) throw new InvalidDataException("Unknown command parameter type.");
        // JSON null is not interpreted here. The sketch codec decides what null means for each
        // type.
        if(value.ValueKind==JsonValueKind.Null) return DiagnosticSketchCodec.Decode(value,type,map);
        if(type == typeof(IwVector2d))
        {
            // Needs exactly two finite numbers. [1.5,2] gives IwVector2d(1.5,2), while [1,2,3] is
            // rejected.
            var xy=JsonSerializer.Deserialize<double[]>(value); if(xy==null||xy.Length!=2||xy.Any(v=>!double.IsFinite(v))) throw new InvalidDataException("Invalid command point.");
            return new IwVector2d(xy[0],xy[1]);
        }
        if(type == typeof(IwExtent2d))
        {
            var value4=JsonSerializer.Deserialize<double[]>(value); if(value4==null||value4.Length!=4||value4.Any(v=>!double.IsFinite(v))) throw new InvalidDataException("Invalid command extent.");
            // Same order as Encode: min x, min y, max x, max y.
            return new IwExtent2d(new IwVector2d(value4[0],value4[1]),new IwVector2d(value4[2],value4[3]));
        }
        if(type == typeof(IwExtent3d))
        {
            var xyz=JsonSerializer.Deserialize<double[]>(value); if(xyz==null||xyz.Length!=6||xyz.Any(v=>!double.IsFinite(v))) throw new InvalidDataException("Invalid command extent.");
            return new IwExtent3d(new IwVector3d(xyz[0],xyz[1],xyz[2]),new IwVector3d(xyz[3],xyz[4],xyz[5]));
        }
        if(type == typeof(IwSelectionAuxData))
        {
            // GetProperty throws on a missing member, so every key Encode writes is required. Both
            // doubles must also be finite.
            var result=new IwSelectionAuxData{SelectionQualifier=value.GetProperty("SelectionQualifier").GetInt64(),UserLong1=value.GetProperty("UserLong1").GetInt64(),UserLong2=value.GetProperty("UserLong2").GetInt64(),
                UserDouble1=Number(value.GetProperty("UserDouble1")),UserDouble2=Number(value.GetProperty("UserDouble2")),Point3d=(IwVector3d)Decode(value.GetProperty("Point"),typeof(IwVector3d),map)!};
            return result;
        }
        if(Records.Contains(type))
        {
            var fields=RecordFields(type);
            // The JSON member names must equal the field keys as a set. One extra or missing key
            // fails, but order does not matter.
            if(value.ValueKind!=JsonValueKind.Object || !fields.Select(FieldKey).ToHashSet(StringComparer.Ordinal).SetEquals(value.EnumerateObject().Select(p=>p.Name))) throw new InvalidDataException("Unknown or missing " + type.Name + " input fields.");
            // nonPublic allows a non-public parameterless constructor. Fields are then assigned
            // directly by reflection.
            var record=Activator.CreateInstance(type,nonPublic:true)!;
            foreach(var field in fields) field.SetValue(record,Decode(value.GetProperty(FieldKey(field)),field.FieldType,map));
            return record;
        }
        if(type.IsGenericType && type.GetGenericTypeDefinition()==typeof(IwTArray<>))
        {
            // Rejects non-arrays and lists longer than one million elements before any element is
            // decoded.
            if(value.ValueKind!=JsonValueKind.Array || value.GetArrayLength()>1_000_000) throw new InvalidDataException("Invalid input array.");
            var element=type.GenericTypeArguments[0];
            // Elements are added one at a time through the Add overload that takes the element
            // type.
            var array=Activator.CreateInstance(type)!; var add=type.GetMethod("Add",[element])!;
            foreach(var item in value.EnumerateArray()) add.Invoke(array,[Decode(item,element,map)]);
            return array;
        }
        if(type.IsArray)
        {
            // Plain arrays are sized from the JSON length, and GetArrayLength throws if the
            // element is not a JSON array.
            var element=type.GetElementType()!; var array=Array.CreateInstance(element,value.GetArrayLength()); var index=0;
            foreach(var item in value.EnumerateArray()) array.SetValue(Decode(item,element,map),index++);
            return array;
        }
        return DiagnosticSketchCodec.Decode(value,type,map);
    }
    /// <summary>
    /// GetDouble throws on a non-number, and this adds a rejection of infinities and NaN.
    /// </summary>
    static double Number(JsonElement value){var number=value.GetDouble();if(!double.IsFinite(number))throw new InvalidDataException("Non-finite command input.");return number;}
}
