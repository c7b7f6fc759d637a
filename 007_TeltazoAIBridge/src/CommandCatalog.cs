/*
 * Builds a registry, on first use, that maps string ids to command types and to factories that
 * build those commands against a part history container. EnsureInitialized runs each registration
 * group once, and each group calls Register or RegisterSubDPrimitive. Both of those call
 * BuildDescriptor, which reflects over a type's attributed properties and turns each into a
 * ParameterDescriptor with a kind, units and normalized default/min/max/inc values. Lookups go
 * through two case-insensitive dictionaries, one keyed by catalog id and one by CLR name, then
 * fall back to a scan by display name. Sub-D entries share SubDContainerCmd as their runtime type
 * and carry an adapter and a default result name.
 */
using System.Reflection;

namespace Teltazo.AIBridge;

/// <summary>
/// Single source of truth for what the bridge knows how to execute.
///
/// Descriptors are derived from command-class reflection (property types + ParamAttribute
/// subclasses + enum reflected values): Title, default, min/max/inc, units, read-only, and enum values.
/// </summary>
public sealed class CommandCatalog
{
    /// <summary>
    /// Primary index, keyed by catalog id with case-insensitive comparison, so "BREP.Create_Box"
    /// finds "brep.create_box". Registering an id a second time replaces the earlier entry instead
    /// of failing.
    /// </summary>
    private readonly Dictionary<string, RegisteredCommand> _byId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Secondary index: each Register call adds both the short type name and the full type name as
    /// keys. If two registered types share a short name, the one registered last wins that key.
    /// RegisterSubDPrimitive never writes here.
    /// </summary>
    private readonly Dictionary<string, RegisteredCommand> _byClrName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only after every registration group has finished. If a group throws, the flag stays
    /// false and the next access runs all groups again from the start, overwriting earlier entries.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Returns a new list on each read, sorted by Id, so callers get a snapshot rather than a live
    /// view of the dictionary.
    /// </summary>
    public IReadOnlyCollection<CommandDescriptor> Commands
    {
        get
        {
            EnsureInitialized();
            return _byId.Values.Select(r => r.Descriptor).OrderBy(d => d.Id).ToList();
        }
    }

    /// <summary>Registers built-in command types on first access. Idempotent.</summary>
    public void EnsureInitialized()
    {
        // Makes repeated calls cheap. Every public read path calls this method first, so
        // registration happens lazily on the first lookup.
        if (_initialized)
        {
            return;
        }

        // Groups run in a fixed order. The order only matters when ids or CLR names collide, in
        // which case the later registration overwrites the earlier one.
        RegisterPrimitives();
        RegisterSubDPrimitives();
        RegisterOperations();
        RegisterSketchBased();
        RegisterPatterns();
        RegisterConstruction();
        _initialized = true;
    }

    /// <summary>Looks up a descriptor by catalog id, primitive identifier, CLR name, or full CLR type name.</summary>
    public CommandDescriptor? GetDescriptor(string commandIdOrName)
    {
        // The null-forgiving operator holds because TryGetRegistration returns true only after
        // assigning a non-null registration.
        return TryGetRegistration(commandIdOrName, out var registration) ? registration!.Descriptor : null;
    }

    /// <summary>
    /// Resolves the input in three steps: catalog id, then short or full CLR name, then display
    /// name. The input is trimmed at each step. For example, "  CreateBrepBoxCmd " misses _byId,
    /// then hits _byClrName under the short name.
    /// </summary>
    public bool TryGetRegistration(string commandIdOrName, out RegisteredCommand? registration)
    {
        EnsureInitialized();
        registration = null;
        // Null, empty or whitespace input returns false with registration left null, before any
        // dictionary is touched.
        if (string.IsNullOrWhiteSpace(commandIdOrName))
        {
            return false;
        }

        if (_byId.TryGetValue(commandIdOrName.Trim(), out registration))
        {
            return true;
        }

        // Reached only when the id lookup misses. Sub-D entries can never match here because they
        // are absent from _byClrName.
        if (_byClrName.TryGetValue(commandIdOrName.Trim(), out registration))
        {
            return true;
        }

        // Final fallback: display name (e.g. "Create Box", "Boolean"), case-insensitive.
        registration = _byId.Values.FirstOrDefault(r =>
            string.Equals(r.Descriptor.DisplayName, commandIdOrName.Trim(), StringComparison.OrdinalIgnoreCase));
        // The display-name scan walks _byId values in dictionary enumeration order, so if two
        // entries share a display name, the first one enumerated is returned. This is the only way
        // to reach Sub-D entries by a name other than their id, for example "Sub-D Box".
        return registration != null;
    }

    /// <summary>
    /// A null or whitespace category returns every descriptor. Otherwise the category must match
    /// exactly, ignoring case, so "BREP.PRIMITIVE" matches but "brep" does not.
    /// </summary>
    public IEnumerable<CommandDescriptor> List(string? category = null)
    {
        EnsureInitialized();
        IEnumerable<CommandDescriptor> result = _byId.Values.Select(r => r.Descriptor);
        if (!string.IsNullOrWhiteSpace(category))
        {
            result = result.Where(d => string.Equals(d.Category, category, StringComparison.OrdinalIgnoreCase));
        }

        // Materialized so the caller's enumeration does not depend on the dictionaries afterwards.
        return result.OrderBy(d => d.Id).ToList();
    }

    /// <summary>Registers an arbitrary command type. Public so consumers can add their own entries.</summary>
    public void Register(
        string id,
        Type commandType,
        string category,
        string displayName,
        string description,
        Func<Teltazo.VPGATopLevelObjects.PartHistoryContainer, Teltazo.SolidsSharp.Core.CommandWithParameters> factory)
    {
        // Only the type, the factory and the id are checked. A null category, display name or
        // description is accepted because BuildDescriptor substitutes fallbacks for them.
        if (commandType == null)
        {
            throw new ArgumentNullException(nameof(commandType));
        }

        if (factory == null)
        {
            throw new ArgumentNullException(nameof(factory));
        }

        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("Command id is required.", nameof(id));
        }

        // The descriptor is built from the command type's properties before anything is stored. If
        // reflection throws, neither index changes.
        var descriptor = BuildDescriptor(id, commandType, category, displayName, description);
        var registration = new RegisteredCommand(descriptor, commandType, factory);
        // Indexer assignment, not Add, so a duplicate id silently replaces the prior registration.
        _byId[id] = registration;
        _byClrName[commandType.Name] = registration;
        // When FullName is null, this falls back to Name, which writes the same key twice with the
        // same value.
        _byClrName[commandType.FullName ?? commandType.Name] = registration;
    }

    /// <summary>
    /// Each entry takes its display name and description from static GetCommandName/GetToolTip
    /// methods on the command class. The factory lambda creates a fresh command bound to the given
    /// part container.
    /// </summary>
    private void RegisterPrimitives()
    {
        Register(
            "brep.create_box",
            typeof(Teltazo.CommandModes.CreateBrepBoxCmd),
            "brep.primitive",
            Teltazo.CommandModes.CreateBrepBoxCmd.GetCommandName(),
            Teltazo.CommandModes.CreateBrepBoxCmd.GetToolTip(),
            part => new Teltazo.CommandModes.CreateBrepBoxCmd(part));
        Register(
            "brep.create_sphere",
            typeof(Teltazo.CommandModes.CreateBrepSphereCmd),
            "brep.primitive",
            Teltazo.CommandModes.CreateBrepSphereCmd.GetCommandName(),
            Teltazo.CommandModes.CreateBrepSphereCmd.GetToolTip(),
            part => new Teltazo.CommandModes.CreateBrepSphereCmd(part));
        Register(
            "brep.create_cone",
            typeof(Teltazo.CommandModes.CreateBrepConeCmd),
            "brep.primitive",
            Teltazo.CommandModes.CreateBrepConeCmd.GetCommandName(),
            Teltazo.CommandModes.CreateBrepConeCmd.GetToolTip(),
            part => new Teltazo.CommandModes.CreateBrepConeCmd(part));
        Register(
            "brep.create_cylinder",
            typeof(Teltazo.CommandModes.CreateBrepCylinderCmd),
            "brep.primitive",
            Teltazo.CommandModes.CreateBrepCylinderCmd.GetCommandName(),
            Teltazo.CommandModes.CreateBrepCylinderCmd.GetToolTip(),
            part => new Teltazo.CommandModes.CreateBrepCylinderCmd(part));
        Register(
            "brep.create_torus",
            typeof(Teltazo.CommandModes.CreateBrepTorusCmd),
            "brep.primitive",
            Teltazo.CommandModes.CreateBrepTorusCmd.GetCommandName(),
            Teltazo.CommandModes.CreateBrepTorusCmd.GetToolTip(),
            part => new Teltazo.CommandModes.CreateBrepTorusCmd(part));
    }

    /// <summary>
    /// Each call pairs a parameter schema type, used only for reflection, with an adapter object.
    /// Execution goes through SubDContainerCmd instead of the schema type.
    /// </summary>
    private void RegisterSubDPrimitives()
    {
        RegisterSubDPrimitive(
            "sub-d.create_box",
            "Sub-D Box",
            "Create a subdivision-surface box primitive.",
            typeof(Teltazo.SubCommands.CreateBoxCmd),
            new SubDBoxAdapter(),
            "Sub-D Box");
        RegisterSubDPrimitive(
            "sub-d.create_cylinder",
            "Sub-D Cylinder",
            "Create a subdivision-surface cylinder primitive.",
            typeof(Teltazo.SubCommands.CreateCylinderCmd),
            new SubDCylinderAdapter(),
            "Sub-D Cylinder");
        RegisterSubDPrimitive(
            "sub-d.create_plane",
            "Sub-D Plane",
            "Create a subdivision-surface plane (flat rectangle) primitive.",
            typeof(Teltazo.SubCommands.CreateRectangleCmd),
            new SubDPlaneAdapter(),
            "Sub-D Plane");
        RegisterSubDPrimitive(
            "sub-d.create_cone",
            "Sub-D Cone",
            "Create a subdivision-surface cone primitive.",
            typeof(Teltazo.SubCommands.CreateConeCmd),
            new SubDConeAdapter(),
            "Sub-D Cone");
        RegisterSubDPrimitive(
            "sub-d.create_torus",
            "Sub-D Torus",
            "Create a subdivision-surface torus primitive.",
            typeof(Teltazo.SubCommands.CreateSubDTorusCmd),
            new SubDTorusAdapter(),
            "Sub-D Torus");
    }

    /// <summary>
    /// Unlike Register, this does not validate its arguments. It indexes only by id, so CLR-name
    /// lookup never reaches these entries.
    /// </summary>
    private void RegisterSubDPrimitive(
        string id,
        string displayName,
        string description,
        Type parameterSchemaType,
        ISubDPrimitiveAdapter adapter,
        string defaultResultName)
    {
        // The descriptor's parameters come from the schema type's attributed properties, while the
        // category is fixed to "sub-d.primitive" whatever the schema type is.
        var descriptor = BuildDescriptor(id, parameterSchemaType, "sub-d.primitive", displayName, description);
        // The post-creation operation is exposed as a routing parameter on the descriptor.
        descriptor.Parameters.Add(BuildPostCreationOperationParameterDescriptor());
        // Every Sub-D entry records SubDContainerCmd as its command type and uses the same
        // factory. Only SubDAdapter and DefaultResultName distinguish them at execution time.
        var registration = new RegisteredCommand(
            descriptor,
            typeof(Teltazo.VPGATopLevelObjects.SubDContainerCmd),
            part => new Teltazo.VPGATopLevelObjects.SubDContainerCmd(part))
        {
            SubDAdapter = adapter,
            DefaultResultName = defaultResultName
        };
        _byId[id] = registration;
    }

    /// <summary>
    /// Appended after BuildDescriptor has already sorted, so it always ends up last in the
    /// parameter list. Its TabOrder of int.MaxValue keeps that position consistent with the sort
    /// rule. The default is the NoOperations name, and the allowed values are every name in
    /// IwPostCreationOperation.
    /// </summary>
    private static ParameterDescriptor BuildPostCreationOperationParameterDescriptor()
    {
        return new ParameterDescriptor
        {
            Name = "PostCreationOperation",
            Title = "Operation",
            ToolTip = "Combine with the previous object: cut/union/intersect, or create standalone.",
            Kind = "enum",
            ClrType = typeof(Teltazo.VPGATopLevelObjects.IwPostCreationOperation).FullName,
            Default = nameof(Teltazo.VPGATopLevelObjects.IwPostCreationOperation.NoOperations),
            TabOrder = int.MaxValue,
            EnumValues = Enum.GetNames(typeof(Teltazo.VPGATopLevelObjects.IwPostCreationOperation))
        };
    }

    /// <summary>
    /// Operation commands share the "brep.operation" category, so List("brep.operation") returns
    /// all ten of them.
    /// </summary>
    private void RegisterOperations()
    {
        Register(
            "brep.boolean",
            typeof(Teltazo.CommandModes.BrepBooleanCmd),
            "brep.operation",
            Teltazo.CommandModes.BrepBooleanCmd.GetCommandName(),
            Teltazo.CommandModes.BrepBooleanCmd.GetToolTip(),
            part => new Teltazo.CommandModes.BrepBooleanCmd(part));
        Register(
            "brep.cutter",
            typeof(Teltazo.CommandModes.BrepCutterCmd),
            "brep.operation",
            Teltazo.CommandModes.BrepCutterCmd.GetCommandName(),
            Teltazo.CommandModes.BrepCutterCmd.GetToolTip(),
            part => new Teltazo.CommandModes.BrepCutterCmd(part));
        Register(
            "brep.power_shell",
            typeof(Teltazo.CommandModes.PowerShellCmd),
            "brep.operation",
            Teltazo.CommandModes.PowerShellCmd.GetCommandName(),
            Teltazo.CommandModes.PowerShellCmd.GetToolTip(),
            part => new Teltazo.CommandModes.PowerShellCmd(part));
        Register(
            "brep.power_thicken",
            typeof(Teltazo.CommandModes.PowerThickenCmd),
            "brep.operation",
            Teltazo.CommandModes.PowerThickenCmd.GetCommandName(),
            Teltazo.CommandModes.PowerThickenCmd.GetToolTip(),
            part => new Teltazo.CommandModes.PowerThickenCmd(part));
        Register(
            "brep.shell",
            typeof(Teltazo.CommandModes.BrepShellCmd),
            "brep.operation",
            Teltazo.CommandModes.BrepShellCmd.GetCommandName(),
            Teltazo.CommandModes.BrepShellCmd.GetToolTip(),
            part => new Teltazo.CommandModes.BrepShellCmd(part));
        Register(
            "brep.thicken",
            typeof(Teltazo.CommandModes.BrepThickenCmd),
            "brep.operation",
            Teltazo.CommandModes.BrepThickenCmd.GetCommandName(),
            Teltazo.CommandModes.BrepThickenCmd.GetToolTip(),
            part => new Teltazo.CommandModes.BrepThickenCmd(part));
        Register(
            "brep.extract_faces",
            typeof(Teltazo.CommandModes.ExtractFacesOfBrepCmd),
            "brep.operation",
            Teltazo.CommandModes.ExtractFacesOfBrepCmd.GetCommandName(),
            Teltazo.CommandModes.ExtractFacesOfBrepCmd.GetToolTip(),
            part => new Teltazo.CommandModes.ExtractFacesOfBrepCmd(part));
        Register(
            "brep.delete_faces",
            typeof(Teltazo.CommandModes.DeleteFacesOfBrepCmd),
            "brep.operation",
            Teltazo.CommandModes.DeleteFacesOfBrepCmd.GetCommandName(),
            Teltazo.CommandModes.DeleteFacesOfBrepCmd.GetToolTip(),
            part => new Teltazo.CommandModes.DeleteFacesOfBrepCmd(part));
        Register(
            "brep.fillet",
            typeof(Teltazo.CommandModes.BrepFilletCmd),
            "brep.operation",
            Teltazo.CommandModes.BrepFilletCmd.GetCommandName(),
            Teltazo.CommandModes.BrepFilletCmd.GetToolTip(),
            part => new Teltazo.CommandModes.BrepFilletCmd(part));
        Register(
            "brep.trim_and_sew",
            typeof(Teltazo.CommandModes.BrepTrimAndSewCmd),
            "brep.operation",
            Teltazo.CommandModes.BrepTrimAndSewCmd.GetCommandName(),
            Teltazo.CommandModes.BrepTrimAndSewCmd.GetToolTip(),
            part => new Teltazo.CommandModes.BrepTrimAndSewCmd(part));
    }

    /// <summary>
    /// Sketch-driven commands are grouped under "brep.sketch".
    /// </summary>
    private void RegisterSketchBased()
    {
        Register(
            "brep.extrude_sketch",
            typeof(Teltazo.CommandModes.ExtrudeSketchCmd),
            "brep.sketch",
            Teltazo.CommandModes.ExtrudeSketchCmd.GetCommandName(),
            Teltazo.CommandModes.ExtrudeSketchCmd.GetToolTip(),
            part => new Teltazo.CommandModes.ExtrudeSketchCmd(part));
        Register(
            "brep.extrude_cut",
            typeof(Teltazo.CommandModes.ExtrudeCutCmd),
            "brep.sketch",
            Teltazo.CommandModes.ExtrudeCutCmd.GetCommandName(),
            Teltazo.CommandModes.ExtrudeCutCmd.GetToolTip(),
            part => new Teltazo.CommandModes.ExtrudeCutCmd(part));
        Register(
            "brep.loft_curves",
            typeof(Teltazo.CommandModes.LoftCurvesCmd),
            "brep.sketch",
            Teltazo.CommandModes.LoftCurvesCmd.GetCommandName(),
            Teltazo.CommandModes.LoftCurvesCmd.GetToolTip(),
            part => new Teltazo.CommandModes.LoftCurvesCmd(part));
        Register(
            "brep.revolve_sketch",
            typeof(Teltazo.CommandModes.RevolveSketchCmd),
            "brep.sketch",
            Teltazo.CommandModes.RevolveSketchCmd.GetCommandName(),
            Teltazo.CommandModes.RevolveSketchCmd.GetToolTip(),
            part => new Teltazo.CommandModes.RevolveSketchCmd(part));
    }

    /// <summary>
    /// Pattern commands are grouped under "brep.pattern".
    /// </summary>
    private void RegisterPatterns()
    {
        Register(
            "brep.linear_pattern",
            typeof(Teltazo.CommandModes.LinearPatternCmd),
            "brep.pattern",
            Teltazo.CommandModes.LinearPatternCmd.GetCommandName(),
            Teltazo.CommandModes.LinearPatternCmd.GetToolTip(),
            part => new Teltazo.CommandModes.LinearPatternCmd(part));
        Register(
            "brep.rotational_pattern",
            typeof(Teltazo.CommandModes.RotationalPatternCmd),
            "brep.pattern",
            Teltazo.CommandModes.RotationalPatternCmd.GetCommandName(),
            Teltazo.CommandModes.RotationalPatternCmd.GetToolTip(),
            part => new Teltazo.CommandModes.RotationalPatternCmd(part));
        Register(
            "brep.curve_pattern",
            typeof(Teltazo.CommandModes.CurvePatternCmd),
            "brep.pattern",
            Teltazo.CommandModes.CurvePatternCmd.GetCommandName(),
            Teltazo.CommandModes.CurvePatternCmd.GetToolTip(),
            part => new Teltazo.CommandModes.CurvePatternCmd(part));
    }

    /// <summary>
    /// Construction helpers are grouped under "brep.construction". The id "brep.create_axis" maps
    /// to CreateConstructionLineCmd.
    /// </summary>
    private void RegisterConstruction()
    {
        Register(
            "brep.create_axis",
            typeof(Teltazo.CommandModes.CreateConstructionLineCmd),
            "brep.construction",
            Teltazo.CommandModes.CreateConstructionLineCmd.GetCommandName(),
            Teltazo.CommandModes.CreateConstructionLineCmd.GetToolTip(),
            part => new Teltazo.CommandModes.CreateConstructionLineCmd(part));
        Register(
            "brep.construction_plane",
            typeof(Teltazo.CommandModes.EditableConstructionPlaneCmd),
            "brep.construction",
            Teltazo.CommandModes.EditableConstructionPlaneCmd.GetCommandName(),
            Teltazo.CommandModes.EditableConstructionPlaneCmd.GetToolTip(),
            part => new Teltazo.CommandModes.EditableConstructionPlaneCmd(part));
    }

    /// <summary>
    /// Internal and static so the same reflection rules apply to both ordinary and Sub-D
    /// registrations.
    /// </summary>
    internal static CommandDescriptor BuildDescriptor(
        string id,
        Type commandType,
        string category,
        string displayName,
        string description)
    {
        // The fallbacks chain: DisplayName uses the type name when displayName is null, and
        // Description tries description, then displayName, then the type name. Category becomes
        // "unknown" when it is null.
        var descriptor = new CommandDescriptor
        {
            Id = id,
            ClrTypeName = commandType.FullName ?? commandType.Name,
            DisplayName = displayName ?? commandType.Name,
            Description = description ?? displayName ?? commandType.Name,
            Category = category ?? "unknown",
            Parameters = new List<ParameterDescriptor>()
        };

        // Public instance properties include inherited ones, so attributed properties declared on
        // a base command class are reflected as well.
        var properties = commandType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.FlattenHierarchy);
        foreach (var property in properties)
        {
            // Skips get-only, set-only and indexed properties, because a parameter must be both
            // readable and writable by name.
            if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0)
            {
                continue;
            }

            // The attribute is looked up with inheritance enabled, so an attribute on an
            // overridden base property still counts. Properties without any ParamAttribute are
            // skipped.
            var attr = property.GetCustomAttribute<Teltazo.SolidsSharp.Core.ParamAttribute>(true);
            if (attr == null)
            {
                continue;
            }

            // A parameter is UI-only when its control flags include NameOfUIGrouping or LabelOnly.
            // It is still listed, just marked.
            var flags = attr.ControlFlags;
            var uiOnly = flags.HasFlag(Teltazo.SolidsSharp.Core.ParameterControlTypes.NameOfUIGrouping)
                         || flags.HasFlag(Teltazo.SolidsSharp.Core.ParameterControlTypes.NameOfUIGrouping)
                         || flags.HasFlag(Teltazo.SolidsSharp.Core.ParameterControlTypes.LabelOnly)
                         || flags.HasFlag(Teltazo.SolidsSharp.Core.ParameterControlTypes.LabelOnly)
                         || flags.HasFlag(Teltazo.SolidsSharp.Core.ParameterControlTypes.LabelOnly)
                         || flags.HasFlag(Teltazo.SolidsSharp.Core.ParameterControlTypes.NameOfUIGrouping);
            var readOnly = flags.HasFlag(Teltazo.SolidsSharp.Core.ParameterControlTypes.ReadOnly);

            // Classification also yields the units string through the out parameter, so kind and
            // units always come from the same branch.
            string kind = ClassifyKind(property.PropertyType, attr, out var units);
            string? clrType = property.PropertyType.FullName ?? property.PropertyType.Name;

            // Default, Min, Max and Inc each go through the same normalization, so for example a
            // Distance default and a raw double minimum both come out as doubles.
            var pd = new ParameterDescriptor
            {
                Name = property.Name,
                Title = attr.Title ?? property.Name,
                ToolTip = attr.ToolTip,
                Kind = kind,
                ClrType = clrType,
                Units = units,
                Default = NormalizeAttributeValue(attr.Default, property.PropertyType, attr),
                Min = NormalizeAttributeValue(attr.Min, property.PropertyType, attr),
                Max = NormalizeAttributeValue(attr.Max, property.PropertyType, attr),
                Inc = NormalizeAttributeValue(attr.Inc, property.PropertyType, attr),
                TabOrder = attr.TabOrder,
                ReadOnly = readOnly,
                UiOnly = uiOnly,
                EnumValues = property.PropertyType.IsEnum ? Enum.GetNames(property.PropertyType) : null
            };

            descriptor.Parameters.Add(pd);
        }

        // Parameters with a TabOrder of zero or less sort after all positive ones, with ties
        // broken by name ignoring case. Example: Width(2), Height(1), Name(0), Axis(0) becomes
        // Height, Width, Axis, Name.
        descriptor.Parameters = descriptor.Parameters
            .OrderBy(p => p.TabOrder <= 0 ? int.MaxValue : p.TabOrder)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return descriptor;
    }

    /// <summary>
    /// The attribute subclass is checked before the property type, so a DistanceParamAttribute on a
    /// plain double still yields "distance" with the attribute's unit.
    /// </summary>
    private static string ClassifyKind(
        Type propertyType,
        Teltazo.SolidsSharp.Core.ParamAttribute attr,
        out string? units)
    {
        units = null;
        if (attr is Teltazo.SolidsSharp.Core.DistanceParamAttribute distanceAttr)
        {
            units = distanceAttr.Unit.ToString();
            return "distance";
        }

        if (attr is Teltazo.SolidsSharp.Core.AngleParamAttribute angleAttr)
        {
            units = angleAttr.Unit.ToString();
            return "angle";
        }

        if (attr is Teltazo.SolidsSharp.Core.PercentParamAttribute)
        {
            units = "percent";
            return "percent";
        }

        // A Distance-typed property without a distance attribute is reported in Millimeters.
        // Likewise, Angle falls back to Degrees.
        if (propertyType == typeof(Teltazo.SolidsSharp.Core.Distance))
        {
            units = Teltazo.SolidsSharp.Core.DistanceUnits.Millimeters.ToString();
            return "distance";
        }

        if (propertyType == typeof(Teltazo.SolidsSharp.Core.Angle))
        {
            units = Teltazo.SolidsSharp.Core.AngleUnits.Degrees.ToString();
            return "angle";
        }

        // Reached only without a PercentParamAttribute, so the units stay null here, whereas the
        // attribute path sets "percent".
        if (propertyType == typeof(Teltazo.SolidsSharp.Core.Percent))
        {
            return "percent";
        }

        if (propertyType == typeof(bool))
        {
            return "bool";
        }

        if (propertyType == typeof(string))
        {
            return "string";
        }

        // Only int, long, float, double and decimal count as numbers. Types such as short, byte,
        // uint or nullable int fall through to "object".
        if (propertyType == typeof(int) || propertyType == typeof(long))
        {
            return "number";
        }

        if (propertyType == typeof(float) || propertyType == typeof(double) || propertyType == typeof(decimal))
        {
            return "number";
        }

        if (propertyType.IsEnum)
        {
            return "enum";
        }

        // Anything unmatched, including structs and reference types other than string, is reported
        // as "object".
        return "object";
    }

    /// <summary>
    /// Converts attribute-captured numeric values (raw doubles for DistanceParamAttribute/
    /// AngleParamAttribute/PercentParamAttribute) into JSON-serializable
    /// primitives, and property values (Distance/Angle/Percent/enum) into the same shape.
    /// </summary>
    private static object? NormalizeAttributeValue(object? value, Type propertyType, Teltazo.SolidsSharp.Core.ParamAttribute attr)
    {
        // Typed values are tested first, so the attribute kind only decides how untyped raw values
        // are treated.
        if (value == null)
        {
            return null;
        }

        if (value is Teltazo.SolidsSharp.Core.Distance d)
        {
            // Emits the magnitude in the value's own units as exposed by DistanceInUnits, without
            // converting between unit systems.
            return d.DistanceInUnits;
        }

        if (value is Teltazo.SolidsSharp.Core.Angle a)
        {
            return a.AngleInUnits;
        }

        if (value is Teltazo.SolidsSharp.Core.Percent p)
        {
            return p.PercentValue;
        }

        if (value is Enum e)
        {
            // Enums become their name. A flags combination gives the comma-separated names, and an
            // undefined value gives its digits.
            return e.ToString();
        }

        // Attribute-captured numeric: DistanceParamAttribute/AngleParamAttribute store raw double.
        if (attr is Teltazo.SolidsSharp.Core.DistanceParamAttribute && value is IConvertible)
        {
            try
            {
                return Convert.ToDouble(value);
            }
            catch
            {
                // fall through
            }
        }

        if (attr is Teltazo.SolidsSharp.Core.AngleParamAttribute && value is IConvertible)
        {
            try
            {
                return Convert.ToDouble(value);
            }
            catch
            {
                // fall through
            }
        }

        if (propertyType.IsEnum && value is string valueAsString)
        {
            // A string on an enum property is passed through as is, without checking it against
            // the enum's names.
            return valueAsString;
        }

        // All other values are returned unchanged, so an int default on an int property stays an
        // int.
        return value;
    }
}
