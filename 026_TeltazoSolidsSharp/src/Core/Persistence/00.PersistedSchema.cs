/*
 * Persists objects derived from IwAObject under explicit, id-keyed schemas: each class in the
 * object's inheritance chain has its own contract block, with the most-derived class nearest the
 * end. Each block lists its fields as an id, a wire-type string and a required flag, and each
 * value sits in its own stream section. Unknown optional fields from a newer writer are kept per
 * instance in a weak table and written back on the next save, so they survive a round trip through
 * this reader. Small value types go through a separate codec keyed by their value contract, and
 * PersistedFieldWireTypes maps CLR types to the wire-type strings that name them.
 */
namespace Teltazo.SolidsSharp.Core.Persistence;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>Opt-in explicit schema for persisted inheritance.</summary>
public static class PersistedDatabaseContracts
{
    /// <summary>
    /// Framing marker written before the framing version and contract count, and checked first on
    /// read.
    /// </summary>
    private const int Magic = 0x46435350;
    /// <summary>
    /// Upper bound on the inheritance depth a single object may persist; checked after the contract
    /// chain is built.
    /// </summary>
    private const int MaximumContracts = 128;
    private const int MaximumFields = 10000;
    /// <summary>
    /// Cap on the total bytes of unknown optional fields kept for one object (64 MiB), counted
    /// across all of its contract blocks.
    /// </summary>
    private const int MaximumUnknownBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Preserved blocks keyed by object reference; a ConditionalWeakTable does not keep its keys
    /// alive, so an entry goes away when its object is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Dictionary<string, SavedBlock>> Extensions = new();

    /// <summary>
    /// A field this reader has no schema for, kept as its wire-type string and raw section bytes so
    /// it can be written back unchanged.
    /// </summary>
    private sealed record OpaqueField(int Id, string WireType, byte[] Payload);
    /// <summary>
    /// What was read for one contract: the saved version and minimum reader version, plus any
    /// fields that had to be kept opaque.
    /// </summary>
    private sealed record SavedBlock(int Version, int MinimumReader, List<OpaqueField> Fields);

    /// <summary>
    /// Gives target its own copy of the dictionary of source's preserved blocks; the SavedBlock
    /// records inside are shared, not cloned. If source has no preserved data, target's existing
    /// entry is left as it is.
    /// </summary>
    public static void CopyPreservedData(object source, object target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // A null source or copying an object onto itself is a no-op; only a null target throws.
        if (source is null || ReferenceEquals(source, target))
            return;

        if (Extensions.TryGetValue(source, out Dictionary<string, SavedBlock>? blocks))
        {
            // Remove before Add because ConditionalWeakTable.Add throws when the key already
            // exists.
            _ = Extensions.Remove(target);
            Extensions.Add(target, new Dictionary<string, SavedBlock>(blocks, StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Writes or reads every contract block of instance. Non-collection field values are left to
    /// valueCodec, which must move exactly one field's value through the database, inside the field
    /// section this method has opened.
    /// </summary>
    public static void ReadWrite(object instance, IwDatabaseIO database, bool writing, Action<FieldInfo> valueCodec)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(valueCodec);

        PersistedContractRegistry registry = database.SchemaRegistry
            ?? throw new InvalidOperationException("No database schema registry was assigned.");
        List<PersistedContractRegistry.Contract> contracts = [];
        // Collects contracts from the concrete type upward and stops at the first base type not
        // assignable to IwAObject; the reversal below puts the base-most contract first.
        for (Type? type = instance.GetType(); type is not null && typeof(IwAObject).IsAssignableFrom(type); type = type.BaseType)
            contracts.Add(registry.Get(type));
        contracts.Reverse();
        if (contracts.Count > MaximumContracts)
            throw new InvalidDataException("Too many inherited contracts.");

        using BinaryWriter? writer = writing ? new BinaryWriter(database.BinaryStream, Encoding.UTF8, true) : null;
        using BinaryReader? reader = writing ? null : new BinaryReader(database.BinaryStream, Encoding.UTF8, true);

        // Both writer and reader are created with leaveOpen true, so disposing them at the end of
        // the method leaves database.BinaryStream open for the caller.
        if (writing)
        {
            writer!.Write(Magic);
            // Framing version; the reader accepts only 1.
            writer.Write(1);
            writer.Write(contracts.Count);
            _ = Extensions.TryGetValue(instance, out Dictionary<string, SavedBlock>? savedBlocks);
            foreach (PersistedContractRegistry.Contract contract in contracts)
            {
                // The block preserved from the last read of this object, if any, supplies unknown
                // fields and possibly a newer version.
                SavedBlock? saved = null; _ = savedBlocks?.TryGetValue(contract.Id, out saved);
                // Saved fields whose ids the current contract now knows are dropped, because the
                // live member values are written for them instead.
                OpaqueField[] unknown = saved?.Fields.Where(@field => !contract.Fields.Any(known => known.Id == @field.Id)).ToArray() ?? [];
                PersistedStreamSection.WriteText(writer, contract.Id, 200);
                // Taking the larger version keeps a block that came from a newer writer marked
                // newer; for example, a saved version 3 with a contract version 2 is written as 3.
                writer.Write(Math.Max(contract.Version, saved?.Version ?? 1));
                writer.Write(Math.Max(contract.MinimumReaderVersion, saved?.MinimumReader ?? 1));
                // The count covers both known and preserved fields, matching the two loops below.
                writer.Write(contract.Fields.Length + unknown.Length);
                foreach (PersistedContractRegistry.Field fieldSchema in contract.Fields)
                {
                    RequireCollectionCodec(fieldSchema.Member);
                    bool collection = PersistedCollectionCodec.CanHandle(fieldSchema.Member.FieldType);
                    // The codec family prefix is part of the wire type, so moving a field between
                    // collection and plain value coding counts as a representation change on read.
                    WriteFieldHeader(writer, fieldSchema.Id, (collection ? "database-collections-v1:" : "database-v1:") + fieldSchema.WireType, fieldSchema.Required);
                    using PersistedStreamSection section = PersistedStreamSection.Begin(database, "field." + fieldSchema.Id, 1, true);
                    if (collection) ReadWriteCollection(instance, fieldSchema.Member, database, true);
                    else valueCodec(fieldSchema.Member);
                }
                // Preserved fields are always written as optional, and their payload bytes are
                // copied back unchanged.
                foreach (OpaqueField? field in unknown)
                {
                    WriteFieldHeader(writer, field.Id, field.WireType, false);
                    using var section = PersistedStreamSection.Begin(database, "field." + field.Id, 1, true);
                    database.BinaryStream.Write(field.Payload);
                }
            }
            return;
        }

        // Magic and framing version are checked before any contract data is read.
        if (reader!.ReadInt32() != Magic || reader.ReadInt32() != 1)
            throw new InvalidDataException("Unsupported database field framing.");
        int savedCount = reader.ReadInt32();
        // Only the count is compared here; the ids are matched one by one in the loop below.
        if (savedCount != contracts.Count)
            throw new InvalidDataException("The object's inheritance contract changed; an explicit migration is required.");

        // Each saved id must remove an entry from this map, so an unknown id or the same id twice
        // both fail.
        Dictionary<string, PersistedContractRegistry.Contract> remaining = contracts.ToDictionary(contract => contract.Id, StringComparer.Ordinal);
        Dictionary<string, SavedBlock> blocks = new(StringComparer.Ordinal);
        long unknownBytes = 0;
        for (int contractIndex = 0; contractIndex < savedCount; contractIndex++)
        {
            string id = PersistedValueCodec.ReadString(reader, 200);
            if (!remaining.Remove(id, out PersistedContractRegistry.Contract? declaring))
                throw new InvalidDataException($"Unknown or repeated declaring contract {id}.");
            int savedVersion = reader.ReadInt32();
            int savedMinimum = reader.ReadInt32();
            int fieldCount = reader.ReadInt32();
            // Rejects versions below 1, a minimum above its own version, and data whose minimum
            // reader is newer than this contract; a saved version above the contract is accepted.
            if (savedVersion < 1 || savedMinimum < 1 || savedMinimum > savedVersion || savedMinimum > declaring.Version)
                throw new InvalidDataException($"Unsupported version of {id}; saved version {savedVersion}, minimum reader {savedMinimum}.");
            if (fieldCount < 0 || fieldCount > MaximumFields)
                throw new InvalidDataException("Invalid schema field count.");
            // Known fields are removed as they are read, so whatever remains at the end was absent
            // from the saved block.
            Dictionary<int, PersistedContractRegistry.Field> known = declaring.Fields.ToDictionary(@field => @field.Id);
            HashSet<int> seen = [];
            List<OpaqueField> unknown = [];
            for (int fieldIndex = 0; fieldIndex < fieldCount; fieldIndex++)
            {
                int fieldId = reader.ReadInt32();
                string wire = PersistedValueCodec.ReadString(reader, 4096);
                byte required = reader.ReadByte();
                // Field ids start at 1, must not repeat within a block, and the required byte may
                // only be 0 or 1.
                if (fieldId < 1 || !seen.Add(fieldId) || required > 1)
                    throw new InvalidDataException("Invalid or repeated schema field.");
                using PersistedStreamSection section = PersistedStreamSection.Begin(database, "field." + fieldId, 1, false);
                // A known field must match both the expected wire string and the required flag, or
                // a migration is demanded.
                if (known.Remove(fieldId, out PersistedContractRegistry.Field? fieldSchema))
                {
                    RequireCollectionCodec(fieldSchema.Member);
                    bool collection = PersistedCollectionCodec.CanHandle(fieldSchema.Member.FieldType);
                    string expected = (collection ? "database-collections-v1:" : "database-v1:") + fieldSchema.WireType;
                    if (wire != expected || (required == 1) != fieldSchema.Required)
                        throw new InvalidDataException($"Field {id}/{fieldId} changed representation; a migration is required.");
                    if (collection) ReadWriteCollection(instance, fieldSchema.Member, database, false);
                    else valueCodec(fieldSchema.Member);
                }
                else
                {
                    // An unknown field marked required cannot be skipped, so only optional unknown
                    // fields are preserved.
                    if (required == 1)
                        throw new InvalidDataException($"Unknown required field {id}/{fieldId}; a newer reader is required.");
                    // The payload size is the stream length reported once the field section has
                    // begun; checked arithmetic turns an overflow into an exception instead of
                    // wrapping.
                    long length = database.BinaryStream.Length;
                    unknownBytes = checked(unknownBytes + length);
                    if (unknownBytes > MaximumUnknownBytes)
                        throw new InvalidDataException("Unknown optional data exceeds the preservation limit; use a newer reader.");
                    byte[] payload = new byte[checked((int)length)];
                    database.BinaryStream.ReadExactly(payload);
                    unknown.Add(new OpaqueField(fieldId, wire, payload));
                }
                // Each field section must be fully consumed, whether it was decoded or copied
                // opaque.
                section.ValidateComplete();
            }
            foreach (PersistedContractRegistry.Field missing in known.Values)
            {
                // Since && binds tighter than ||, this throws when a required field was missing
                // from a saved version at or after its SinceVersion, or when the field has no
                // default at all. For example, a required field with SinceVersion 3 and a default
                // may be absent from saved version 2 and is then filled with its default.
                if (missing.Required && savedVersion >= missing.SinceVersion || missing.DefaultJson is null)
                    throw new InvalidDataException($"Required field {id}/{missing.Id} is missing.");
                missing.Member.SetValue(instance, missing.Default());
            }
            blocks.Add(id, new SavedBlock(savedVersion, savedMinimum, unknown));
        }
        // Old preserved data is always cleared, and a new entry is stored only when some block
        // holds unknown fields or a version newer than this contract's.
        _ = Extensions.Remove(instance);
        if (blocks.Any(pair => pair.Value.Fields.Count > 0 || pair.Value.Version > contracts.Single(contract => contract.Id == pair.Key).Version))
            Extensions.Add(instance, blocks);
    }

    /// <summary>
    /// Header layout: int32 id, length-capped wire text, then one byte for required; the reader
    /// takes them in the same order.
    /// </summary>
    private static void WriteFieldHeader(BinaryWriter writer, int id, string wire, bool required)
    {
        writer.Write(id);
        PersistedStreamSection.WriteText(writer, wire, 4096);
        writer.Write((byte)(required ? 1 : 0));
    }

    /// <summary>
    /// Moves a collection-typed field through PersistedCollectionCodec; on read, the decoded
    /// collection replaces the field's value.
    /// </summary>
    private static void ReadWriteCollection(
        object instance,
        FieldInfo member,
        IwDatabaseIO database,
        bool writing)
    {
        System.Collections.Generic.List<System.IDisposable>? created = null;
        try
        {
            object? collection = PersistedCollectionCodec.ReadWrite(
                member.FieldType,
                writing ? member.GetValue(instance) : null,
                database,
                writing,
                (type, element) =>
                {
                    object? value = PersistedCollectionLeaves.ReadWrite(type, element, database, writing);
                    // Disposable leaves created while reading are tracked so that a failure part
                    // way through does not leave them undisposed.
                    if (!writing && value is System.IDisposable disposable)
                        (created ??= []).Add(disposable);
                    return value;
                });
            if (!writing) member.SetValue(instance, collection);
        }
        catch
        {
            // Disposes in reverse creation order and ignores dispose errors so that the original
            // exception is the one rethrown.
            if (created is not null)
                for (int index = created.Count - 1; index >= 0; index--)
                    try { created[index].Dispose(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Fails before any bytes are written or read when a collection type lacks a field codec
    /// according to PersistedCodecAudit.
    /// </summary>
    private static void RequireCollectionCodec(FieldInfo member)
    {
        if (PersistedCollectionCodec.Handles(member.FieldType) && !PersistedCodecAudit.Describe(member.FieldType).HasFieldCodec)
            throw new System.NotSupportedException($"No collection field codec for {member.DeclaringType}.{member.Name}: {member.FieldType}.");
    }
}

internal static class PersistedDatabaseValueCodec
{
    /// <summary>
    /// A type qualifies only if it is a closed, concrete class implementing
    /// IPersistedDatabaseValue, is not an IwAObject, declares PersistedValueContractAttribute
    /// itself (inherited attributes do not count) and has a public parameterless constructor for
    /// reading.
    /// </summary>
    public static bool Supports(System.Type type) =>
        typeof(IPersistedDatabaseValue).IsAssignableFrom(type) &&
        type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters &&
        !typeof(IwAObject).IsAssignableFrom(type) &&
        type.IsDefined(typeof(PersistedValueContractAttribute), false) &&
        type.GetConstructor(System.Type.EmptyTypes) is not null;

    /// <summary>
    /// Writes or reads one nullable value as a presence marker followed by a section named by the
    /// value contract's id and version.
    /// </summary>
    public static object? ReadWrite(System.Type type, object? value, IwDatabaseIO database, bool writing)
    {
        if (database.SchemaRegistry is null || !Supports(type))
            throw new System.NotSupportedException($"No explicit schema value codec for {type}.");
        PersistedValueContractAttribute contract = type.GetCustomAttribute<PersistedValueContractAttribute>(false)!;
        PersistedContractRegistry.ValidateId(contract.Id);
        if (contract.Version < 1)
            throw new InvalidDataException($"Invalid schema value version for {type}.");
        if (writing)
        {
            // Subclasses are rejected, because reading always constructs exactly the declared
            // type.
            if (value is not null && value.GetType() != type)
                throw new System.NotSupportedException($"Schema value must have its declared type {type}.");
            database.WriteBoolean(value is not null);
            if (value is null)
                return null;
            using PersistedStreamSection section = PersistedStreamSection.Begin(database, contract.Id, contract.Version, true);
            ((IPersistedDatabaseValue)value).WriteSchemaValue(database);
            return value;
        }

        // A marker of 0 means null and 1 means a value follows; any other number is rejected.
        database.ReadInt(out int marker);
        if (marker == 0)
            return null;
        if (marker != 1)
            throw new InvalidDataException("Invalid schema value presence marker.");
        using PersistedStreamSection reading = PersistedStreamSection.Begin(database, contract.Id, contract.Version, false);
        // The parameterless constructor checked by Supports creates the instance that
        // ReadSchemaValue then fills.
        IPersistedDatabaseValue result = (IPersistedDatabaseValue)System.Activator.CreateInstance(type)!;
        try
        {
            result.ReadSchemaValue(database);
            reading.ValidateComplete();
            return result;
        }
        catch
        {
            // A partially read value is disposed if it can be, before the original exception is
            // rethrown.
            if (result is System.IDisposable disposable)
                try { disposable.Dispose(); } catch { }
            throw;
        }
    }
}

/// <summary>
/// Maps CLR types to the wire-type strings recorded in persisted schemas.
/// </summary>
internal static class PersistedFieldWireTypes
{
    /// <summary>
    /// Lookups here match the exact type only; a derived type falls through to the rules in Get.
    /// </summary>
    private static readonly Dictionary<Type, string> Values = new()
    {
        [typeof(byte)] = "u8", [typeof(sbyte)] = "i8", [typeof(short)] = "i16", [typeof(ushort)] = "u16",
        [typeof(uint)] = "u32", [typeof(ulong)] = "u64", [typeof(float)] = "f32", [typeof(char)] = "char16",
        [typeof(decimal)] = "decimal128", [typeof(System.DateTime)] = "datetime-v1", [typeof(object)] = "variant-v1", [typeof(MemoryStream)] = "bytes-stream-v1", [typeof(IwVector2d)] = "vec2:f64",
        [typeof(IwVector3f)] = "vec3:f32", [typeof(IwColor)] = "color-v1", [typeof(IwAxis2Placement)] = "placement-v1", [typeof(IwMatrix)] = "matrix-v1",
        [typeof(IwExtent1d)] = "extent1-v1", [typeof(IwExtent2d)] = "extent2-v1", [typeof(IwExtent3d)] = "extent3-v1", [typeof(IwPeriodicExtent1d)] = "periodic-extent1-v1",
        [typeof(IwPeriodicUVDomain)] = "periodic-uv-v1", [typeof(IwPolarBox)] = "polar-box-v1", [typeof(Distance)] = "distance-v1", [typeof(Angle)] = "angle-v1",
        [typeof(Percent)] = "percent-v1", [typeof(Time)] = "time-v1", [typeof(SymmetryDescription)] = "symmetry-v1", [typeof(IwDraftAngleDisplayInformation)] = "draft-display-v1",
        [typeof(IwSnappingParameters)] = "snapping-v1", [typeof(IwSketchVertexCreationInfo)] = "sketch-vertex-creation-v1", [typeof(IwSectionDescription)] = "section-description-v1",
        // Kernel geometry, topology and deformers that persisted fields name; they declare no contracts.
        [typeof(Brep.IwBrep)] = "brep-v1", [typeof(Polygon.IwPolyBrep)] = "poly-brep-v1", [typeof(Polygon.IwPolyEdge)] = "poly-edge-v1",
        [typeof(Polygon.IwPolyFace)] = "poly-face-v1", [typeof(Polygon.IwPolyVertex)] = "poly-vertex-v1", [typeof(Brep.IwEdgeuse)] = "edgeuse-v1", [typeof(Curve.IwBSplineCurve)] = "bspline-curve-v1",
        [typeof(Surface.IwBSplineSurface)] = "bspline-surface-v1", [typeof(Construction.IwBendDeformer)] = "bend-deformer-v1",
        [typeof(Construction.IwTaperDeformer)] = "taper-deformer-v1", [typeof(Construction.IwTwistDeformer)] = "twist-deformer-v1",
    };

    /// <summary>
    /// Tries the fixed table, then Nullable, one-dimensional arrays, known generic collections,
    /// object contracts and value contracts in that order, and throws if none applies.
    /// </summary>
    public static string Get(Type type)
    {
        if (Values.TryGetValue(type, out string? value)) return value;
        Type? nullable = Nullable.GetUnderlyingType(type);
        if (nullable is not null) return "nullable:" + PersistedValueCodec.WireType(nullable);
        // Multi-dimensional arrays do not match here, so they fall through to the attribute checks
        // and usually to the final exception.
        if (type.IsArray && type.GetArrayRank() == 1) return "vector:" + PersistedValueCodec.WireType(type.GetElementType()!);
        if (type.IsGenericType)
        {
            Type definition = type.GetGenericTypeDefinition();
            // Element types are named by PersistedValueCodec.WireType, so List<T> becomes "list:("
            // followed by the name of T and ")", with one comma-separated entry per generic
            // argument.
            string? prefix =
                definition == typeof(IwTArray<>) ? "array" :
                definition == typeof(List<>) ? "list" :
                definition == typeof(HashSet<>) ? "set" :
                definition == typeof(Dictionary<,>) ? "map" :
                definition == typeof(KeyValuePair<,>) ? "pair" :
                definition == typeof(LinkedList<>) ? "linked-list" :
                definition == typeof(IwDictionary<,>) ? "iw-map" :
                definition == typeof(IwRelation<,>) ? "relation" :
                null;
            if (prefix is not null)
                return prefix + ":(" + string.Join(",", type.GetGenericArguments().Select(PersistedValueCodec.WireType)) + ")";
        }
        // Object contracts are named by id alone; their version is not part of the wire type.
        if (type.GetCustomAttribute<PersistedContractAttribute>(false) is { } objectContract)
            return "object:" + objectContract.Id;
        if (type.GetCustomAttribute<PersistedValueContractAttribute>(false) is { } valueContract)
        {
            PersistedContractRegistry.ValidateId(valueContract.Id);
            if (valueContract.Version < 1) throw new System.InvalidOperationException($"Invalid value version for {type}.");
            // Value contracts include their version; for example, id "foo" at version 2 becomes
            // "custom:foo:v2", followed by the generic arguments when the type is generic.
            return "custom:" + valueContract.Id + ":v" + valueContract.Version +
                (type.IsGenericType ? ":(" + string.Join(",", type.GetGenericArguments().Select(PersistedValueCodec.WireType)) + ")" : "");
        }
        throw new System.InvalidOperationException($"No schema value identity is defined for {type}.");
    }
}
