/*
 * Checks the JSON arguments of sketch commands and turns them into typed values before they are
 * written onto command objects. Validate allows only the command's catalog member names plus a few
 * shared keys. It decodes each supplied member by its reflected type through Decode and the small
 * parsers, and applies ParamAttribute and count limits. ValidateGeometry then checks cross-field
 * rules such as point counts, selection kinds and required targets. Assign writes the decoded
 * values onto the command, and refills getter-only array properties in place.
 */
namespace Teltazo.AvaloniaUI;
using SolidsSharp.Core;
using SolidsSharp.Sketch;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using VPGATopLevelObjects;

public static class McpSketchInputs {
  public static string Text(JsonElement value,string name)=>value.TryGetProperty(name,out var p)&&p.ValueKind==JsonValueKind.String&&!string.IsNullOrWhiteSpace(p.GetString())?p.GetString()!:throw new ArgumentException($"Missing string: {name}");
  public static void Fields(JsonElement value,params string[] allowed)=>Fields(value,(IEnumerable<string>)allowed);
  /// <summary>
  /// Rejects non-objects, then any property name not in the allowed list or seen twice, compared
  /// with ordinal case-sensitive matching; an empty object passes.
  /// </summary>
  public static void Fields(JsonElement value,IEnumerable<string> allowed){if(value.ValueKind!=JsonValueKind.Object)throw new ArgumentException("Expected a JSON object.");var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var property in value.EnumerateObject())if(!allowed.Contains(property.Name)||!seen.Add(property.Name))throw new ArgumentException($"Unknown or duplicate input: {property.Name}");}
  /// <summary>
  /// Numbers must be finite and within ±10,000,000, so 1e7 passes and 1.5e7 or a JSON string "5"
  /// throws.
  /// </summary>
  public static double Number(JsonElement value)=>value.ValueKind==JsonValueKind.Number&&value.TryGetDouble(out var n)&&double.IsFinite(n)&&Math.Abs(n)<=10_000_000.0?n:throw new ArgumentException("Expected a finite number with magnitude <= 10000000.");
  /// <summary>
  /// The all-zero GUID is rejected, as is any non-string value.
  /// </summary>
  public static Guid Id(JsonElement value)=>value.ValueKind==JsonValueKind.String&&Guid.TryParse(value.GetString(),out var id)&&id!=Guid.Empty?id:throw new ArgumentException("Expected a nonempty entity GUID.");
  public static bool Bool(JsonElement value)=>value.ValueKind is JsonValueKind.True or JsonValueKind.False?value.GetBoolean():throw new ArgumentException("Expected a boolean.");
  public static IwVector3d Vector(JsonElement value)=>value.ValueKind==JsonValueKind.Array&&value.GetArrayLength()==3?new IwVector3d(Number(value[0]),Number(value[1]),Number(value[2])):throw new ArgumentException("Expected [x,y,z].");
  /// <summary>
  /// Only origin is required, and GetProperty throws if it is absent; the axes default to UnitX and
  /// UnitY. Both axes must have length 1 and a dot product of 0, each within 1e-6, so xAxis [1,0,0]
  /// with yAxis [0,0.6,0.8] passes, and [1,0,0] with [1,1,0] fails.
  /// </summary>
  public static IwAxis2Placement Placement(JsonElement value){Fields(value,["origin","xAxis","yAxis"]);var origin=Vector(value.GetProperty("origin"));var x=value.TryGetProperty("xAxis",out var xv)?Vector(xv):IwVector3d.UnitX;var y=value.TryGetProperty("yAxis",out var yv)?Vector(yv):IwVector3d.UnitY;if(Math.Abs(x.Length()-1)>1e-6||Math.Abs(y.Length()-1)>1e-6||Math.Abs(x.x*y.x+x.y*y.y+x.z*y.z)>1e-6)throw new ArgumentException("xAxis and yAxis must be perpendicular unit vectors.");return new IwAxis2Placement(origin,x,y);}
  /// <summary>
  /// Accepts either a bare [x,y,z] array or an object with a "point" field. In a 2D sketch the
  /// coordinates are plane-local, so any Z beyond 1e-8 is refused.
  /// </summary>
  public static IwSketchVertexCreationInfo Point(JsonElement value,VPGASketchObject body){IwVector3d p=value.ValueKind==JsonValueKind.Array?Vector(value):Vector(value.GetProperty("point"));if(!body.Is3DSketch&&Math.Abs(p.z)>1e-8)throw new ArgumentException("Sketch point Z must be zero unless Is3DSketch is enabled (coordinates are local to its plane).");
    // The info starts unattached, with an empty GUID and Unknown topology. An optional entityId
    // snaps it to an edge or vertex of this sketch. The edge wins when both lookups succeed, and
    // "parameter" is read only together with entityId.
    var info=new IwSketchVertexCreationInfo(p,Guid.Empty,TopologyType.Unknown);if(value.ValueKind==JsonValueKind.Object){Fields(value,["point","entityId","parameter"]);if(value.TryGetProperty("entityId",out var entity)){var id=Id(entity);var edge=body.Sketch.GetEdgeFromGuid(id);var vertex=body.Sketch.GetVertexFromGuid(id);if(edge is null&&vertex is null)throw new ArgumentException("Point entityId must belong to the target sketch.");info.SubObjectGuid=id;info.SubObjectType=edge is null?TopologyType.Vertex:TopologyType.Edge;info.SubObjectUniqueID=edge?.UniqueId??vertex!.UniqueId;info.ObjectGuid=body.UniqueGUID;if(value.TryGetProperty("parameter",out var param))info.FirstParameter=Number(param);}}return info;}
  /// <summary>
  /// Each element goes through Point, so one bad element fails the whole array of 1 to 2048 points.
  /// </summary>
  public static IwTArray<IwSketchVertexCreationInfo> Points(JsonElement value,VPGASketchObject body)=>value.ValueKind!=JsonValueKind.Array||value.GetArrayLength() is < 1 or >2048?throw new ArgumentException("Supply 1..2048 sketch points."):new IwTArray<IwSketchVertexCreationInfo>(value.EnumerateArray().Select(p=>Point(p,body)).ToArray());
  /// <summary>
  /// Gives human-readable type labels and unwraps nullable types first, so Angle? reads as
  /// "degrees".
  /// </summary>
  public static string TypeName(Type type)=>Nullable.GetUnderlyingType(type) is {} u?TypeName(u):type==typeof(Distance)?"distance (document units)":type==typeof(Angle)?"degrees":type==typeof(Percent)?"percent 0..100":type==typeof(IwSketchVertexCreationInfo)?"sketch point":type==typeof(IwTArray<IwSketchVertexCreationInfo>)?"sketch point array":type==typeof(IwTArray<Guid>)?"GUID array":type==typeof(IwAxis2Placement)?"{origin:[x,y,z],xAxis:[x,y,z],yAxis:[x,y,z]}":type==typeof(IwVector3d)?"[x,y,z]":type.IsEnum?"enum":type.Name;
  /// <summary>
  /// JSON null is accepted only for nullable types. A GUID is checked against the sketch by its
  /// input name: names with "Dimension" look up dimensions, names with "Constraint" look up
  /// constraints, and all others look up edges. Enum names must match exactly, including case.
  /// </summary>
  public static object? Decode(JsonElement value,Type type,VPGASketchObject body,string name){if(Nullable.GetUnderlyingType(type) is {} u)return value.ValueKind==JsonValueKind.Null?null:Decode(value,u,body,name);if(type==typeof(bool))return Bool(value);if(type==typeof(string))return value.ValueKind==JsonValueKind.String&&value.GetString()!.Length<=8192?value.GetString()!:throw new ArgumentException($"Expected a string of at most 8192 characters: {name}");if(type==typeof(Guid)){var id=Id(value);var found=name.Contains("Dimension",StringComparison.OrdinalIgnoreCase)?(object?)body.Sketch.GetDimensionFromGuid(id):name.Contains("Constraint",StringComparison.OrdinalIgnoreCase)?body.Sketch.GetConstraintFromGuid(id):body.Sketch.GetEdgeFromGuid(id);return found is null?throw new ArgumentException($"{name} does not belong to the target sketch or has the wrong entity type."):id;}if(type.IsEnum)return value.ValueKind==JsonValueKind.String&&Enum.GetNames(type).Contains(value.GetString()!)?Enum.Parse(type,value.GetString()!):throw new ArgumentException($"Invalid enum: {name}");if(type==typeof(IwVector3d))return Vector(value);if(type==typeof(IwAxis2Placement))return Placement(value);if(type==typeof(IwSketchVertexCreationInfo))return Point(value,body);if(type==typeof(IwTArray<IwSketchVertexCreationInfo>))return Points(value,body);
    // GUID lists are also routed by name, where "Dimension" means dimensions, "Vert" means
    // vertices, and anything else means edges, and duplicates are refused. Remaining types start
    // from Number, so an int input of 3.0 becomes 3 and 3.5 throws. The ±1e7 bound keeps the
    // checked cast within int range.
    if(type==typeof(IwTArray<Guid>)){if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()>2048)throw new ArgumentException("Expected at most 2048 GUIDs.");var ids=value.EnumerateArray().Select(Id).ToArray();if(ids.Distinct().Count()!=ids.Length)throw new ArgumentException("Duplicate entity IDs.");foreach(var id in ids){bool found=name.Contains("Dimension",StringComparison.OrdinalIgnoreCase)?body.Sketch.GetDimensionFromGuid(id)!=null:name.Contains("Vert",StringComparison.OrdinalIgnoreCase)?body.Sketch.GetVertexFromGuid(id)!=null:body.Sketch.GetEdgeFromGuid(id)!=null;if(!found)throw new ArgumentException($"Unknown {name} entity: {id}");}return new IwTArray<Guid>(ids);}var number=Number(value);if(type==typeof(Distance))return new Distance(DistanceUnits.Relative,number);if(type==typeof(Angle))return new Angle(AngleUnits.Degrees,number);if(type==typeof(Percent))return number is<0 or>100?throw new ArgumentException("Percent outside 0..100."):new Percent(number);if(type==typeof(int))return number==Math.Truncate(number)?checked((int)number):throw new ArgumentException($"Expected integer: {name}");if(type==typeof(double))return number;throw new ArgumentException($"Unsupported input type: {name}");}
  /// <summary>
  /// Besides the command's own members, every command accepts sketchId, selection and
  /// scaleWholeSketch. Certain edit commands also accept primitiveId, trim accepts trimPoints, and
  /// delete accepts confirm.
  /// </summary>
  public static Dictionary<string,object?> Validate(McpSketchCatalog.Command command,JsonElement values,VPGASketchObject body){var allowed=command.Names.Concat(new[]{"sketchId","selection","scaleWholeSketch"}).ToList();if(command.Id is "edit_text" or "edit_linear_pattern" or "edit_circular_pattern" or "edit_curve_pattern" or "edit_offset")allowed.Add("primitiveId");if(command.Id=="trim")allowed.Add("trimPoints");if(command.Id=="delete")allowed.Add("confirm");
    // Missing members are skipped unless they are sketch points, which are always required.
    // ParamAttribute Min and Max apply only when the JSON value is a number. Count-like names must
    // fall within 1..1000 after decoding, and the pattern product is computed as a long, so 200 ×
    // 60 = 12000 is rejected.
    Fields(values,allowed);var inputs=new Dictionary<string,object?>();foreach(var name in command.Names){var member=command.Member(name);var type=McpSketchCatalog.MemberType(member);if(!values.TryGetProperty(name,out var element)){if(type==typeof(IwSketchVertexCreationInfo)||type==typeof(IwTArray<IwSketchVertexCreationInfo>))throw new ArgumentException($"Missing {name}");continue;}var value=Decode(element,type,body,name);var param=member.GetCustomAttribute<ParamAttribute>();if(element.ValueKind==JsonValueKind.Number&&param!=null){var n=Number(element);if((param.Min!=null&&n<Convert.ToDouble(param.Min,CultureInfo.InvariantCulture))||(param.Max!=null&&n>Convert.ToDouble(param.Max,CultureInfo.InvariantCulture)))throw new ArgumentException($"Value outside command limits: {name}");}if(name is"Count"or"WidthCount"or"HeightCount"or"NumberVertices"or"NumberOfSides"&&((int)value!<1||(int)value!>1000))throw new ArgumentException($"Count must be in 1..1000: {name}");inputs.Add(name,value);}if(inputs.GetValueOrDefault("WidthCount") is int width&&inputs.GetValueOrDefault("HeightCount") is int height&&(long)width*height>10_000)throw new ArgumentException("Pattern is limited to 10000 copies.");
    // Geometry checks run last because they read the decoded dictionary.
    ValidateGeometry(command,values,inputs);return inputs;}
  /// <summary>
  /// Takes the single-point inputs and refuses the case where two or more of them all collapse to
  /// one location under the vector type's equality.
  /// </summary>
  static void ValidateGeometry(McpSketchCatalog.Command command,JsonElement values,Dictionary<string,object?> inputs){var created=inputs.Values.OfType<IwSketchVertexCreationInfo>().Select(p=>p.Point).ToArray();if(created.Length>=2&&created.Distinct().Count()<2)throw new ArgumentException("Creation points must not all coincide.");
    // Point lists need 2 points for the listed commands and 3 for every other command. A control
    // spline also needs more points than its degree, which defaults to 3, so 4 points is the
    // minimum at the default degree.
    if(inputs.TryGetValue("VertexInfos",out var infos)){int count=((IwTArray<IwSketchVertexCreationInfo>)infos!).Size;int minimumPoints=command.Id is "text"or"polyline"or"offset"or"linear_pattern"or"circular_pattern"or"curve_pattern"?2:3;if(count<minimumPoints)throw new ArgumentException($"{command.Id} requires at least {minimumPoints} points.");if(command.Id=="control_spline"&&count<=(inputs.GetValueOrDefault("DegreeOfCurve") is int degree?degree:3))throw new ArgumentException("Control spline requires more points than its degree.");}
    // Any of these target IDs that the command declares must be supplied.
    foreach(var target in new[]{"DimensionID","ConstraintID","FilletDimensionID","EdgeUniqueId"})if(command.Names.Contains(target)&&!inputs.ContainsKey(target))throw new ArgumentException($"Missing target {target}");
    // Every scale component must be strictly positive, so a zero or mirrored scale is refused.
    if(inputs.GetValueOrDefault("Scale") is IwVector3d scale&&(scale.x<=0||scale.y<=0||scale.z<=0))throw new ArgumentException("Scale factors must be positive.");
    if(command.Id=="transform"&&!inputs.ContainsKey("Transform")&&!inputs.ContainsKey("Scale"))throw new ArgumentException("Supply Transform or Scale.");
    // A "kind" string is required only when selection.ids is a non-empty array. Commands listed in
    // the switch must then use one of their permitted kinds, and commands not listed accept any
    // kind.
    int selectedCount=values.TryGetProperty("selection",out var selection)&&selection.TryGetProperty("ids",out var ids)&&ids.ValueKind==JsonValueKind.Array?ids.GetArrayLength():0;string? selectedKind=selectedCount>0?Text(selection,"kind"):null;string[]? requiredKind=command.Id switch{"perpendicular"or"parallel"or"equal"or"twin_lines"or"concentric"or"lock_curve"or"collinear"or"midpoints"or"construction_edges"or"nonconstruction_edges"or"unlock_curve"=>["Edge"],"coincident"or"merge_vertices"or"remove_on_edge"=>["Vertex"],"equal_dimensions"=>["Dimension"],"transform"=>["Edge","Vertex","Dimension"],"fillet"or"tangent"=>["Edge","Vertex"],"extend"=>["Edge","Vertex","SectionEdge"],_=>null};if(requiredKind!=null&&selectedCount>0&&!requiredKind.Contains(selectedKind))throw new ArgumentException($"{command.Id} selection must be {string.Join(" or ",requiredKind)}");
    // The minimum counts selected IDs, EdgeIDs and VertIDs together. For example, parallel with
    // one selected edge and one EdgeIDs entry meets its minimum of 2.
    var edgeIds=inputs.GetValueOrDefault("EdgeIDs") as IwTArray<Guid>;int edgeCount=edgeIds?.Size??0;var vertIds=inputs.GetValueOrDefault("VertIDs") as IwTArray<Guid>;int vertCount=vertIds?.Size??0;int minimum=command.Id switch{"perpendicular"or"parallel"or"equal"or"equal_dimensions"or"twin_lines"or"concentric"or"coincident"or"collinear"or"merge_vertices"=>2,"vertical"or"horizontal"or"lock_curve"or"midpoints"or"transform"or"remove_on_edge"or"unlock_curve"or"construction_edges"or"nonconstruction_edges"or"fillet"or"extend"or"delete"or"tangent"=>1,_=>0};if(selectedCount+edgeCount+vertCount<minimum)throw new ArgumentException($"{command.Id} requires at least {minimum} selected/input entities.");
    // Dimension commands other than trim and extend need at least one edge or vertex ID, and
    // selection alone is not enough.
    if(typeof(AbstractCreateSketchDimensionCmd).IsAssignableFrom(command.Type)&&command.Id is not"trim"and not"extend"&&edgeCount+vertCount==0)throw new ArgumentException("Supply EdgeIDs and/or VertIDs for the dimension/extend command.");
    if(command.Id is"point_on_edge"or"midpoint_constraint"or"mirror_vertices"){if(edgeCount<1||vertCount<1)throw new ArgumentException($"{command.Id} requires an edge and vertex IDs.");}
    // Mirroring edges needs exactly two axis vertices and a source, given either as edge IDs or as
    // a selection of kind "Primitive".
    if(command.Id=="mirror_edges"){if(vertCount!=2||(edgeCount==0&&(selectedCount==0||selection.GetProperty("kind").GetString()!="Primitive")))throw new ArgumentException("Mirror requires two axis vertex IDs plus source edge IDs or a primitive selection.");}
    if(command.Id=="fix_point"&&vertCount<1)throw new ArgumentException("Fix point requires vertex IDs.");
    // Every command whose id starts with "fit_" needs a non-empty selection.
    if(command.Id.StartsWith("fit_",StringComparison.Ordinal)&&selectedCount==0)throw new ArgumentException("Select section edges/vertices for curve fitting.");}
  /// <summary>
  /// Fields and settable properties are assigned directly. Getter-only point or GUID arrays are
  /// cleared and then appended to, so the command keeps its own array instance; any other read-only
  /// member throws.
  /// </summary>
  public static void Assign(object target,MemberInfo member,object? value){if(member is FieldInfo field){field.SetValue(target,value);return;}var prop=(PropertyInfo)member;if(prop.SetMethod is not null){prop.SetValue(target,value);return;}if(prop.GetValue(target) is IwTArray<Guid> ids){ids.ReSet();ids.Append((IwTArray<Guid>)value!);return;}if(prop.GetValue(target) is IwTArray<IwSketchVertexCreationInfo> infos){infos.ReSet();infos.Append((IwTArray<IwSketchVertexCreationInfo>)value!);return;}throw new ArgumentException($"Input is not assignable: {member.Name}");}
}
