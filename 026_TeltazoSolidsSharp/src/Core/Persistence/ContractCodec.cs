/*
 * Writes and reads a versioned contract record as a binary envelope (a tag value, format version,
 * body length, body), and maps record fields to and from object members through a registry. The
 * record constructor validates the identifier, the versions, the field count, unique field ids and
 * an estimated size, so hand-built records and records read from a stream pass the same checks.
 * Capture re-encodes the instance's known members over a previous record and keeps the fields this
 * reader does not know. Apply decodes every known field before assigning any of them. Both go
 * through CheckTarget and ValidateReadable before touching fields.
 */
using System.Text;

namespace Teltazo.SolidsSharp.Core.Persistence;

public sealed class PersistedContractRecord
{
    /// <summary>
    /// Written as the first int32 of every envelope; Read rejects a stream whose first value
    /// differs.
    /// </summary>
    private const int Magic = 0x54435350;
    public const int FormatVersion = 1;
    /// <summary>
    /// Bounds both the declared body length in Read and the constructor's size estimate.
    /// </summary>
    public const int MaximumRecordBytes = 64 * 1024 * 1024;
    private const int MaximumFields = 10_000;

    private readonly PersistedFieldRecord[] fields;

    public PersistedContractRecord(
        string contractId,
        int version,
        int minimumReaderVersion,
        IEnumerable<PersistedFieldRecord> fields)
    {
        // The registry validation remains authoritative for live contracts. A
        // record may name a type that is absent from the current process, but
        // it must still be a safe identifier before it is trusted as a key.
        try { PersistedContractRegistry.ValidateId(contractId); }
        catch (InvalidOperationException ex) { throw new InvalidDataException("Invalid persisted contract identifier.", ex); }
        if (version < 1 || minimumReaderVersion < 1 || minimumReaderVersion > version) throw new InvalidDataException("Invalid persisted contract versions.");
        ArgumentNullException.ThrowIfNull(fields);
        // Taking one more than the cap detects an oversized sequence without enumerating all of
        // it. Copying to an array keeps later changes to the caller's collection out of the
        // record.
        this.fields = fields.Take(MaximumFields + 1).ToArray();
        // Unique ids matter because Capture and Apply build dictionaries keyed by Id, and
        // ToDictionary throws on duplicate keys.
        if (this.fields.Length > MaximumFields || this.fields.Any(f => f is null) || this.fields.Select(f => f.Id).Distinct().Count() != this.fields.Length)
            throw new InvalidDataException("Too many, null or duplicate persisted fields.");
        // The estimate is 1024 bytes of overhead plus the payload, the UTF-8 wire-type bytes and
        // 16 bytes per field. For example, two fields with 100-byte payloads and 5-byte wire types
        // give 1024 + 2 × 121 = 1266. A long keeps the sum from overflowing.
        long measured = 1024;
        foreach (var field in this.fields) measured += field.Payload.Length + Encoding.UTF8.GetByteCount(field.WireType) + 16;
        if (measured > MaximumRecordBytes) throw new InvalidDataException("Persisted contract is too large.");
        ContractId = contractId; Version = version; MinimumReaderVersion = minimumReaderVersion;
    }

    public string ContractId { get; }
    public int Version { get; }
    public int MinimumReaderVersion { get; }
    public IReadOnlyList<PersistedFieldRecord> Fields => Array.AsReadOnly(fields);

    public void Write(Stream destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // The body is built in memory first so its length can be written ahead of it in the
        // envelope.
        using var body = new MemoryStream();
        // leaveOpen is true, so disposing the writer flushes into body without closing it; body is
        // read again below.
        using (var writer = new BinaryWriter(body, new UTF8Encoding(false), true))
        {
            PersistedValueCodec.WriteString(writer, ContractId, int.MaxValue);
            writer.Write(Version);
            writer.Write(MinimumReaderVersion);
            writer.Write(fields.Length);
            foreach (var field in fields)
            {
                writer.Write(field.Id);
                PersistedValueCodec.WriteString(writer, field.WireType, int.MaxValue);
                // Required is stored as a single byte, 0 or 1, and Read rejects any other value.
                writer.Write(field.Required ? (byte)1 : (byte)0);
                writer.Write(field.Payload.Length);
                writer.Write(field.Payload);
            }
        }
        using var envelope = new BinaryWriter(destination, new UTF8Encoding(false), true);
        // The checked cast throws OverflowException instead of writing a wrapped length for a body
        // beyond int range.
        envelope.Write(Magic); envelope.Write(FormatVersion); envelope.Write(checked((int)body.Length));
        // Writing left the position at the end, so it must be rewound before copying.
        body.Position = 0; body.CopyTo(destination);
    }

    public static PersistedContractRecord Read(Stream source)
    {
        ArgumentNullException.ThrowIfNull(source);
        using var envelope = new BinaryReader(source, new UTF8Encoding(false), true);
        // The || short-circuits, so the format version is only read when the tag matches.
        if (envelope.ReadInt32() != Magic || envelope.ReadInt32() != FormatVersion) throw new InvalidDataException("Unsupported tagged contract format.");
        var length = envelope.ReadInt32();
        // The length is bounded by the cap and, on seekable streams, by the bytes remaining before
        // ReadBytes allocates.
        if (length < 0 || length > MaximumRecordBytes || (source.CanSeek && length > source.Length - source.Position)) throw new InvalidDataException("Invalid tagged contract length.");
        var body = envelope.ReadBytes(length);
        // ReadBytes returns fewer bytes at end of stream instead of throwing, so truncation must
        // be detected here.
        if (body.Length != length) throw new EndOfStreamException();
        using var stream = new MemoryStream(body, false);
        using var reader = new BinaryReader(stream, new UTF8Encoding(false), true);
        // A record can name a contract we do not have; allow such a name here
        // because the constructor still validates the identifier.
        var contract = PersistedValueCodec.ReadString(reader, 200);
        var version = reader.ReadInt32();
        var minimum = reader.ReadInt32();
        var count = reader.ReadInt32();
        if (count < 0 || count > MaximumFields) throw new InvalidDataException("Invalid persisted field count.");
        var fieldRecords = new List<PersistedFieldRecord>();
        for (var i = 0; i < count; i++)
        {
            var id = reader.ReadInt32();
            var wire = PersistedValueCodec.ReadString(reader, 300);
            var flags = reader.ReadByte(); if (flags > 1) throw new InvalidDataException("Unsupported persisted field flags.");
            // Each payload is limited to a quarter of the record cap (16 MiB) and to the bytes
            // left in the body.
            var l = reader.ReadInt32(); if (l < 0 || l > PersistedContractRecord.MaximumRecordBytes / 4 || l > stream.Length - stream.Position) throw new InvalidDataException("Invalid persisted field length.");
            fieldRecords.Add(new PersistedFieldRecord(id, wire, flags == 1, reader.ReadBytes(l)));
        }
        // Bytes left over after the last declared field make the record invalid.
        if (stream.Position != stream.Length) throw new InvalidDataException("Trailing data in tagged contract.");
        return new PersistedContractRecord(contract, version, minimum, fieldRecords);
    }
}

public sealed class PersistedContractCodec
{
    private readonly PersistedContractRegistry registry;
    public PersistedContractCodec(PersistedContractRegistry registry) => this.registry = registry ?? throw new ArgumentNullException(nameof(registry));

    public PersistedContractRecord Capture(object instance, Type declaringContract, PersistedContractRecord? previous = null)
    {
        var contract = CheckTarget(instance, declaringContract);
        // Preserve required fields known to newer peers only when this reader
        // understands the old record; otherwise the migration would be ignored.
        if (previous != null) ValidateReadable(contract, previous);
        // Without a previous record this starts empty. Otherwise the previous fields that the
        // contract lacks carry over unchanged.
        var existing = previous?.Fields.ToDictionary(f => f.Id) ?? [];
        foreach (var field in contract.Fields)
        {
            // Known fields are re-encoded from the instance; fields unknown to this reader keep their saved payload.
            if (existing.TryGetValue(field.Id, out var old)) CheckWire(field, old);
            existing[field.Id] = new PersistedFieldRecord(field.Id, field.WireType, field.Required,
                PersistedValueCodec.Encode(field.Member.FieldType, field.Member.GetValue(instance)));
        }
        // Version and minimum reader version never go below the previous record's; for example,
        // contract version 2 over a previous version 3 stays 3. Ordering by Id makes the field
        // order deterministic.
        return new PersistedContractRecord(contract.Id, Math.Max(contract.Version, previous?.Version ?? 1),
            Math.Max(contract.MinimumReaderVersion, previous?.MinimumReaderVersion ?? 1), existing.Values.OrderBy(f => f.Id));
    }

    public void Apply(object instance, Type declaringContract, PersistedContractRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var contract = CheckTarget(instance, declaringContract);
        ValidateReadable(contract, record);
        var records = record.Fields.ToDictionary(f => f.Id);
        var decoded = new List<(PersistedContractRegistry.Field Field, object? Value)>();
        foreach (var field in contract.Fields)
        {
            if (records.TryGetValue(field.Id, out var saved))
            {
                CheckWire(field, saved);
                decoded.Add((field, PersistedValueCodec.Decode(field.Member.FieldType, saved.Payload)));
            }
            else if (field.Required && record.Version >= field.SinceVersion) throw new InvalidDataException($"Required field {contract.Id}/{field.Id} is missing.");
            else decoded.Add((field, field.Default()));
        }
        // Assignment starts only after every field has decoded, so a decoding failure or a missing
        // required field leaves the instance unchanged.
        foreach (var item in decoded) item.Field.Member.SetValue(instance, item.Value);
    }

    private PersistedContractRegistry.Contract CheckTarget(object instance, Type declaration)
    {
        ArgumentNullException.ThrowIfNull(instance); ArgumentNullException.ThrowIfNull(declaration);
        if (!declaration.IsInstanceOfType(instance)) throw new ArgumentException("The target does not implement this declaring contract.");
        return registry.Get(declaration);
    }

    private static void ValidateReadable(PersistedContractRegistry.Contract contract, PersistedContractRecord record)
    {
        if (record.ContractId != contract.Id) throw new InvalidDataException("The record belongs to a different persistence contract.");
        // The record can set a minimum reader version higher than this contract's version, and
        // then it is refused.
        if (record.MinimumReaderVersion > contract.Version) throw new InvalidDataException($"{record.ContractId} requires reader version {record.MinimumReaderVersion}.");
        var known = contract.Fields.Select(f => f.Id).ToHashSet();
        // A required field this reader does not know would be lost or misread on rewrite, so the
        // whole record is refused.
        if (record.Fields.Any(f => f.Required && !known.Contains(f.Id))) throw new InvalidDataException("The record contains an unknown required field; it cannot be edited by this reader.");
    }

    private static void CheckWire(PersistedContractRegistry.Field field, PersistedFieldRecord saved)
    {
        // The wire type and the requirement must both match the saved ones; any difference needs a
        // migration.
        if (field.WireType != saved.WireType || field.Required != saved.Required)
            throw new InvalidDataException($"Persistence field {field.Id} changed type or requirement; a migration is required.");
    }
}
