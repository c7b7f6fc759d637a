/*
 * Builds a schema registry by reflecting over types that carry persistence-contract attributes.
 * The constructor checks their identifiers, versions and field metadata and indexes contracts by
 * type and by identifier, along with enum and value-contract identities. All indexing happens in
 * the constructor; the lookup methods only read those dictionaries and throw when a type or id is
 * not registered. CreateManifest turns the registered schema into deterministic JSON, and
 * ValidateCompatibility compares a saved baseline manifest against it, throwing on the first
 * change that would break already-written data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace Teltazo.SolidsSharp.Core.Persistence;

public sealed class PersistedContractRegistry
{
    /// <summary>
    /// Distinct value-contract types; they are checked for identifier clashes in the constructor
    /// and listed in the manifest, but never looked up by id.
    /// </summary>
    private readonly Type[] valueTypes;

    /// <summary>
    /// Holds the same Contract instances as byId, keyed by the exact CLR type rather than by
    /// identifier.
    /// </summary>
    private readonly Dictionary<Type, Contract> byType = new();

    private readonly Dictionary<string, Contract> byId = new(StringComparer.Ordinal);

    private readonly Dictionary<string, Type> enumsById = new(StringComparer.Ordinal);

    /// <summary>
    /// Registration runs in a fixed order: object contracts first, then enums, then value
    /// contracts, because each later stage checks its identifiers against the dictionaries filled
    /// by the earlier ones. Null enum or value-type sequences are treated as empty.
    /// </summary>
    public PersistedContractRegistry(
        IEnumerable<Type> types,
        IEnumerable<Type> enumTypes = null,
        IEnumerable<Type> valueTypes = null)
    {
        ArgumentNullException.ThrowIfNull(types);
        this.valueTypes = (valueTypes ?? []).Distinct().ToArray();
        foreach (Type type in types.Distinct())
        {
            // Passing false means the attribute must be declared on this type itself; a contract
            // on a base class does not make a derived class a contract.
            var attribute = type.GetCustomAttribute<PersistedContractAttribute>(false);
            if (attribute == null) throw new InvalidOperationException($"{type} has no declared persistence contract.");
            ValidateId(attribute.Id);
            // A reader version above the writer version is rejected; for example, Version 3 with
            // MinimumReaderVersion 2 passes, but MinimumReaderVersion 4 does not.
            if (attribute.Version < 1 || attribute.MinimumReaderVersion < 1 || attribute.MinimumReaderVersion > attribute.Version)
                throw new InvalidOperationException("Invalid versions for " + attribute.Id + ".");

            var retired = type.GetCustomAttribute<PersistedRetiredFieldsAttribute>()?.Ids ?? [];
            // Retired ids must be positive and each may appear only once.
            if (retired.Any(id => id <= 0) || retired.Distinct().Count() != retired.Length)
                throw new InvalidOperationException("Invalid retired field identifiers on " + attribute.Id + ".");
            var fields = new List<Field>();
            // DeclaredOnly keeps each contract to the fields of its own class level, so inherited
            // fields are not listed again here.
            foreach (var item in type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var field = item.GetCustomAttribute<PersistedFieldAttribute>();
                bool ignored = item.IsNotSerialized || item.IsDefined(typeof(PersistedIgnoreAttribute), false);
                // Because && binds tighter than ||, this rejects an annotated field that is
                // static, or readonly without AllowReadOnlyInitialization, or marked ignored.
                if (field != null && (item.IsStatic || item.IsInitOnly && !field.AllowReadOnlyInitialization || ignored))
                    throw new InvalidOperationException($"Persisted field {type}.{item.Name} is static, readonly or ignored.");
                // Every instance field that is not ignored must be annotated explicitly, so adding
                // a field can never silently change or skip the stored layout. Unannotated static
                // fields are allowed.
                if (!item.IsStatic && !ignored)
                {
                    if (field == null) throw new InvalidOperationException($"{type}.{item.Name} needs PersistedField or PersistedIgnore.");
                    // Field ids must be positive, unique within this type, and must not reuse a
                    // retired id.
                    if (field.Id <= 0 || retired.Contains(field.Id) || fields.Any(f => f.Id == field.Id))
                        throw new InvalidOperationException($"Duplicate, retired or invalid field {field.Id} in {attribute.Id}.");
                    // SinceVersion must fall between 1 and the contract's Version; a contract at
                    // version 3 accepts 1, 2 or 3.
                    if (field.SinceVersion < 1 || field.SinceVersion > attribute.Version)
                        throw new InvalidOperationException($"Invalid introduction version on {attribute.Id}/{field.Id}.");
                    var persisted = new Field(item, field);
                    // The declared default is decoded once here and the result discarded, so a
                    // malformed default fails at registration rather than when old data is read. A
                    // field that is not Required has to carry a default.
                    if (persisted.DefaultJson != null) persisted.Default();
                    else if (!persisted.Required) throw new InvalidOperationException($"Optional field {type}.{item.Name} needs a historical default.");
                    fields.Add(persisted);
                }
            }
            // Fields and retired ids are sorted so that the manifest order does not depend on
            // reflection order.
            var contract = new Contract(type, attribute, [.. fields.OrderBy(f => f.Id)], [.. retired.OrderBy(id => id)]);
            // The identifier is claimed before the type is indexed, so a duplicate id throws
            // before anything is added to byType.
            if (!byId.TryAdd(attribute.Id, contract)) throw new InvalidOperationException("Duplicate persistence type identifier: " + attribute.Id + ".");
            byType.Add(type, contract);
        }
        // Enums are gathered from every persisted field type, including array elements and generic
        // arguments, plus any passed explicitly. Distinct ensures each enum is registered once.
        foreach (Type enumType in byType.Values.SelectMany(c => c.Fields).SelectMany(f => ComponentTypes(f.Member.FieldType))
            .Where(t => t.IsEnum).Concat(enumTypes ?? []).Distinct())
        {
            string id = enumType.GetCustomAttribute<PersistedEnumAttribute>()?.Id;
            if (id == null) throw new InvalidOperationException($"Enum {enumType} needs a permanent identity.");
            ValidateId(id);
            // An enum id may not match a contract id, nor the id of a different enum.
            if (byId.ContainsKey(id) || enumsById.TryGetValue(id, out var old) && old != enumType) throw new InvalidOperationException("Duplicate enum/contract identifier: " + id + ".");
            enumsById[id] = enumType;
        }
        var valueIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (Type type in this.valueTypes)
        {
            // The null-forgiving operator assumes each value type declares
            // PersistedValueContractAttribute itself; FromAssemblies selects only such types.
            var attribute = type.GetCustomAttribute<PersistedValueContractAttribute>(false)!;
            ValidateId(attribute.Id);
            // Value-contract ids must be unique among themselves and distinct from every contract
            // and enum id.
            if (attribute.Version < 1 || !valueIds.Add(attribute.Id) || byId.ContainsKey(attribute.Id) || enumsById.ContainsKey(attribute.Id))
                throw new InvalidOperationException("Invalid or duplicate value contract " + attribute.Id + ".");
        }
    }

    /// <summary>
    /// Enums with open generic parameters are skipped. Contract and value types use the same
    /// non-inherited attribute check that the constructor applies.
    /// </summary>
    public static PersistedContractRegistry FromAssemblies(params Assembly[] assemblies)
    {
        Type[] all = assemblies.Distinct().SelectMany(a => a.GetTypes()).ToArray();
        return new PersistedContractRegistry(all.Where(t => t.IsDefined(typeof(PersistedContractAttribute), false)),
            all.Where(t => t.IsEnum && !t.ContainsGenericParameters && t.IsDefined(typeof(PersistedEnumAttribute), false)),
            all.Where(t => t.IsDefined(typeof(PersistedValueContractAttribute), false)));
    }

    /// <summary>
    /// Yields the type itself first and then recurses depth-first; for example,
    /// Dictionary&lt;string, Mode[]&gt; yields the dictionary type, string, Mode[] and then Mode.
    /// </summary>
    private static IEnumerable<Type> ComponentTypes(Type type)
    {
        yield return type;
        if (type.HasElementType)
        {
            foreach (Type inner in ComponentTypes(type.GetElementType()!))
                yield return inner;
        }
        if (!type.IsGenericType) yield break;
        foreach (Type argument in type.GetGenericArguments())
        {
            foreach (Type inner in ComponentTypes(argument))
                yield return inner;
        }
    }

    internal static void ValidateId(string id)
    {
        // \A and \z anchor the whole string, so a trailing newline fails too. "scene.node-v2"
        // passes; "Scene" and "2d.shape" fail.
        if (id == null || id.Length > 200 || !Regex.IsMatch(id, @"\A[a-z][a-z0-9.-]*\z", RegexOptions.CultureInvariant))
            throw new InvalidOperationException("Invalid permanent persistence identifier: " + id + ".");
    }

    /// <summary>
    /// The match is on the exact type; an unregistered subclass does not fall back to its base
    /// class's contract.
    /// </summary>
    internal Contract Get(Type type)
    {
        if (!byType.TryGetValue(type, out var c)) throw new InvalidOperationException($"No registered declared contract for {type}.");
        return c;
    }

    public string GetContractId(Type type) => Get(type).Id;

    public Type ResolveContract(string id)
    {
        // Unknown ids raise InvalidDataException because they come from stored data, while
        // registration problems raise InvalidOperationException.
        if (!byId.TryGetValue(id, out var c)) throw new InvalidDataException("Unknown required object contract " + id + "; use a compatible reader.");
        return c.Type;
    }

    public string GetEnumId(Type type)
    {
        string id = type.GetCustomAttribute<PersistedEnumAttribute>()?.Id;
        // The id found on the attribute must map back to this same type, so an enum that merely
        // copies a registered id is rejected.
        if (id == null || !enumsById.TryGetValue(id, out var found) || found != type) throw new InvalidDataException($"Unregistered parameter enum {type}.");
        return id;
    }

    public Type ResolveEnum(string id)
    {
        if (!enumsById.TryGetValue(id, out var type)) throw new InvalidDataException("Unknown required parameter enum " + id + ".");
        return type;
    }

    public string GetCustomLayout(Type type)
    {
        var layouts = new List<string>();
        // Walks from the given type up through base classes while they stay assignable to
        // IwAObject, most derived first. A Derived ("shape.box", layout 2) over a Base
        // ("shape.base", layout 1) gives "shape.box:2;shape.base:1", and no custom layouts give an
        // empty string.
        for (Type current = type; current != null && typeof(IwAObject).IsAssignableFrom(current); current = current.BaseType)
        {
            var custom = current.GetCustomAttribute<PersistedCustomDataAttribute>(false);
            if (custom != null)
            {
                if (custom.Version < 1) throw new InvalidOperationException($"Invalid custom layout version on {current}.");
                // Get throws if a level that declares custom data is not itself a registered
                // contract.
                layouts.Add(Get(current).Id + ":" + custom.Version);
            } 
            else if (current.GetMethod("WriteToDB", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, [typeof(IwDatabaseIO)], null) != null)
            {
                throw new InvalidOperationException($"{current} needs a PersistedCustomData version for its explicit writer.");
            }
        }
        return string.Join(";", layouts);
    }

    public string CreateManifest()
    {
        // The anonymous type's property names become the JSON keys that ValidateCompatibility
        // reads back. Each default is re-parsed into a JsonElement so it is embedded as JSON
        // rather than as a string, and enum values go through decimal so every signed or unsigned
        // 64-bit value fits exactly.
        var manifest = new
        {
            ManifestVersion = 1,
            Warning = "Declared contract blocks only; not a complete scene format",
            Contracts = byId.Values.OrderBy(c => c.Id, StringComparer.Ordinal).Select(c => new
            {
                c.Id,
                c.Version,
                c.MinimumReaderVersion,
                BaseContract = c.Type.BaseType?.GetCustomAttribute<PersistedContractAttribute>(false)?.Id,
                CustomDataVersion = c.Type.GetCustomAttribute<PersistedCustomDataAttribute>(false)?.Version,
                Fields = c.Fields.Select(f => new
                {
                    f.Id,
                    f.Member.Name,
                    f.WireType,
                    f.SinceVersion,
                    f.Required,
                    Default = JsonSerializer.Deserialize<JsonElement>(f.DefaultJson ?? "null")
                }).ToArray(),
                c.RetiredFields
            }).ToArray(),
            ValueContracts = valueTypes.OrderBy(t => t.GetCustomAttribute<PersistedValueContractAttribute>(false)!.Id, StringComparer.Ordinal)
                .Select(t => new { Id = t.GetCustomAttribute<PersistedValueContractAttribute>(false)!.Id, Version = t.GetCustomAttribute<PersistedValueContractAttribute>(false)!.Version }).ToArray(),
            Enums = enumsById.Values.OrderBy(t => t.GetCustomAttribute<PersistedEnumAttribute>()!.Id, StringComparer.Ordinal).Select(t => new
            {
                Id = t.GetCustomAttribute<PersistedEnumAttribute>()!.Id,
                Flags = t.IsDefined(typeof(FlagsAttribute), false),
                Values = Enum.GetNames(t).OrderBy(n => n, StringComparer.Ordinal).Select(n => new
                {
                    Name = n,
                    Value = Convert.ToDecimal(Enum.Parse(t, n))
                }).ToArray()
            }).ToArray()
        };
        // Line endings are first collapsed to \n so that existing \r\n does not become \r\r\n,
        // then all expanded to CRLF with a trailing CRLF, which makes the text identical on every
        // platform.
        return JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }).Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n";
    }

    public void ValidateCompatibility(string baselineJson)
    {
        using var before = JsonDocument.Parse(baselineJson);
        using var after = JsonDocument.Parse(CreateManifest());
        var old = before.RootElement;
        var current = after.RootElement;
        // Only the baseline's version is checked, since CreateManifest always writes version 1.
        if (old.GetProperty("ManifestVersion").GetInt32() != 1) throw new InvalidDataException("Unsupported schema manifest version.");

        var currentContracts = current.GetProperty("Contracts").EnumerateArray()
            .ToDictionary(x => x.GetProperty("Id").GetString()!, StringComparer.Ordinal);
        foreach (var contract in old.GetProperty("Contracts").EnumerateArray())
        {
            string id = contract.GetProperty("Id").GetString()!;
            if (!currentContracts.TryGetValue(id, out var now)) throw new InvalidDataException($"Persistence contract {id} was removed or renamed.");
            // These layout properties must match exactly, including null; a baseline without the
            // property skips the check.
            foreach (string rigid in new[] { "BaseContract", "CustomDataVersion" })
            {
                if (contract.TryGetProperty(rigid, out var previous) && !JsonElement.DeepEquals(previous, now.GetProperty(rigid)))
                    throw new InvalidDataException($"{rigid} changed for {id}; the object layout needs an explicit migration and reviewed schema reset.");
            }
            int oldVersion = contract.GetProperty("Version").GetInt32();
            int newVersion = now.GetProperty("Version").GetInt32();
            int oldReader = contract.GetProperty("MinimumReaderVersion").GetInt32();
            int newReader = now.GetProperty("MinimumReaderVersion").GetInt32();
            if (newVersion < oldVersion || newReader < oldReader) throw new InvalidDataException($"Persistence version decreased for {id}.");

            var oldFields = contract.GetProperty("Fields").EnumerateArray()
                .ToDictionary(f => f.GetProperty("Id").GetInt32());
            var newFields = now.GetProperty("Fields").EnumerateArray()
                .ToDictionary(f => f.GetProperty("Id").GetInt32());
            var oldRetired = contract.GetProperty("RetiredFields").EnumerateArray().Select(v => v.GetInt32()).ToHashSet();
            var newRetired = now.GetProperty("RetiredFields").EnumerateArray().Select(v => v.GetInt32()).ToHashSet();
            // Starts as changed if the reader version moved or the retired set differs; the later
            // checks can only set it to true.
            bool changed = newReader != oldReader || !newRetired.SetEquals(oldRetired);
            // Once retired, an id stays retired forever, so its slot cannot be reused with a new
            // meaning.
            foreach (int retired in oldRetired)
                if (!newRetired.Contains(retired)) throw new InvalidDataException($"Retired identifier {id}/{retired} was reused or forgotten.");
            foreach (var oldField in oldFields)
            {
                // A field may disappear only by becoming retired, and that counts as a schema
                // change.
                if (!newFields.TryGetValue(oldField.Key, out var field))
                {
                    if (!newRetired.Contains(oldField.Key)) throw new InvalidDataException($"Removed field {id}/{oldField.Key} must remain retired.");
                    changed = true;
                    continue;
                }
                // A surviving field must keep its wire type, introduction version, required flag
                // and default exactly.
                foreach (string rigid in new[] { "WireType", "SinceVersion", "Required", "Default" })
                {
                    if (!JsonElement.DeepEquals(oldField.Value.GetProperty(rigid), field.GetProperty(rigid)))
                        throw new InvalidDataException($"Incompatible {rigid} change at {id}/{oldField.Key}; use a new identifier and an explicit migration.");
                }
            }
            // With old Version 2, a new required field needs SinceVersion 3 and
            // MinimumReaderVersion at least 3. Together with the check below that, Version must
            // then also reach at least 3.
            foreach (var field in newFields.Where(f => !oldFields.ContainsKey(f.Key)))
            {
                changed = true;
                if (field.Value.GetProperty("SinceVersion").GetInt32() <= oldVersion)
                    throw new InvalidDataException($"New field {id}/{field.Key} needs a new SinceVersion.");
                if (field.Value.GetProperty("Required").GetBoolean() && newReader <= oldVersion)
                    throw new InvalidDataException($"New required field {id}/{field.Key} must raise MinimumReaderVersion.");
            }
            // Any change recorded above needs a higher contract version than the baseline.
            if (changed && newVersion <= oldVersion)
                throw new InvalidDataException($"Schema changed without increasing {id}'s contract version.");
        }
        // Baselines without a ValueContracts section skip this check. Otherwise each old value
        // contract must still exist with an equal or higher version.
        if (old.TryGetProperty("ValueContracts", out var oldValues))
        {
            var currentValues = current.GetProperty("ValueContracts").EnumerateArray().ToDictionary(v => v.GetProperty("Id").GetString()!, StringComparer.Ordinal);
            foreach (var value in oldValues.EnumerateArray())
            {
                string id = value.GetProperty("Id").GetString()!;
                if (!currentValues.TryGetValue(id, out var now) || now.GetProperty("Version").GetInt32() < value.GetProperty("Version").GetInt32())
                    throw new InvalidDataException($"Value contract {id} was removed or its version decreased.");
            }
        }
        // Enums may gain names, but every old name must keep its numeric value, and the Flags
        // interpretation may not change.
        var currentEnums = current.GetProperty("Enums").EnumerateArray().ToDictionary(e => e.GetProperty("Id").GetString()!, StringComparer.Ordinal);
        foreach (var oldEnum in old.GetProperty("Enums").EnumerateArray())
        {
            string id = oldEnum.GetProperty("Id").GetString()!;
            if (!currentEnums.TryGetValue(id, out var now) || oldEnum.GetProperty("Flags").GetBoolean() != now.GetProperty("Flags").GetBoolean())
                throw new InvalidDataException($"Enum contract {id} was removed or changed interpretation.");
            var currentValues = now.GetProperty("Values").EnumerateArray().ToDictionary(v => v.GetProperty("Name").GetString()!, v => v.GetProperty("Value").GetDecimal());
            foreach (var value in oldEnum.GetProperty("Values").EnumerateArray())
            {
                if (!currentValues.TryGetValue(value.GetProperty("Name").GetString()!, out var decimalValue) || decimalValue != value.GetProperty("Value").GetDecimal())
                    throw new InvalidDataException($"Enum {id}/{value.GetProperty("Name").GetString()} was removed or renumbered.");
            }
        }
    }

    /// <summary>
    /// Immutable snapshot of one contract's attribute values together with its sorted fields and
    /// retired ids.
    /// </summary>
    internal sealed class Contract(Type type, PersistedContractAttribute attribute, Field[] fields, int[] retired)
    {
        public Type Type { get; } = type;
        public string Id { get; } = attribute.Id;
        public int Version { get; } = attribute.Version;
        public int MinimumReaderVersion { get; } = attribute.MinimumReaderVersion;
        public Field[] Fields { get; } = fields;
        public int[] RetiredFields { get; } = retired;
    }

    internal sealed class Field
    {
        public Field(FieldInfo member, PersistedFieldAttribute attribute)
        {
            Member = member; Id = attribute.Id; DefaultJson = attribute.DefaultJson;
            Required = attribute.Required; SinceVersion = attribute.SinceVersion;
            // The wire type is computed from the field's declared type once, when the field is
            // registered, and is compared across manifests.
            WireType = PersistedValueCodec.WireType(member.FieldType);
        }
        public FieldInfo Member { get; }
        public int Id { get; }
        public string WireType { get; }
        public string DefaultJson { get; }
        public int SinceVersion { get; }
        public bool Required { get; }
        /// <summary>
        /// Decodes DefaultJson on every call rather than caching the result; a field without a
        /// default throws InvalidDataException.
        /// </summary>
        public object Default()
        {
            return DefaultJson != null
                ? PersistedValueCodec.Default(Member.FieldType, DefaultJson)
                : throw new InvalidDataException($"Required field {Member.DeclaringType}.{Member.Name} has no default.");
        }
    }
}
