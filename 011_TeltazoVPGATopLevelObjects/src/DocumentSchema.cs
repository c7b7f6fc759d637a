using System;
using System.IO;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Versioned public document boundary. This layer owns product header metadata.
/// Unsupported formats and generations fail explicitly while reading the header.
/// </summary>
public static class DocumentSchema
{
    /// <summary>Stable application contract for the first schema-document container.</summary>
    public const int FormatVersion = 1;
    /// <summary>
    /// Mismatched files are rejected in ReadHeader, so changing this value makes every existing
    /// file unreadable.
    /// </summary>
    public static readonly Guid Generation = new("d15dcdd5-6505-4527-88ce-a6d50803076a");
    /// <summary>
    /// Eight ASCII bytes at offset 0, the first field of the header.
    /// </summary>
    private static readonly byte[] Magic = "PWRSCM01"u8.ToArray();

    /// <summary>Assemblies whose explicit attributes make up the current experimental generation.</summary>
    private static readonly string[] Assemblies =
    {
        "Teltazo.SolidsSharp", "Teltazo.SketchingKernel", "Teltazo.SubCommands", "Teltazo.VPGATopLevelObjects",
        "Teltazo.CommandModes", "Teltazo.AvaloniaUI", "Teltazo.Kinematics"
    };

    /// <summary>Discovers explicit schema contributions; unmarked runtime types are never persisted.</summary>
    public static SolidsSharp.Core.Persistence.PersistedContractRegistry CreateRegistry()
        => SolidsSharp.Core.Persistence.PersistedContractRegistry.FromAssemblies(AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => Assemblies.Contains(assembly.GetName().Name, StringComparer.Ordinal)).ToArray());

    /// <summary>Peeks the envelope magic without consuming the stream, allowing callers to reject a saved context.</summary>
    public static bool IsSchemaDocument(Stream stream)
    {
        long start = stream.Position;
        // Needs a seekable stream. The position is restored even when the read throws, and fewer
        // than 8 bytes returns false.
        try { Span<byte> actual = stackalloc byte[8]; return stream.ReadAtLeast(actual, actual.Length, false) == actual.Length && actual.SequenceEqual(Magic); }
        finally { stream.Position = start; }
    }

    /// <summary>Writes a versioned pure-managed document header and registers the public schema on the database.</summary>
    public static void WriteHeader(IwDatabaseIO database, DocumentFileHeader header)
    {
        using var writer = new BinaryWriter(database.BinaryStream, Encoding.UTF8, leaveOpen: true);
        // Header layout: 8 magic bytes, Int32 version, 16 generation bytes, then two
        // length-prefixed UTF-8 texts.
        writer.Write(Magic);
        writer.Write(header.Version);
        writer.Write(Generation.ToByteArray());
        WriteText(writer, header.ProductName);
        WriteText(writer, header.TimeSaved);
        // The same registry is set on read, so both directions resolve identical persisted
        // contracts.
        database.SchemaRegistry = CreateRegistry();
    }

    /// <summary>Reads the only generation supported by this experimental format; no pre-schema fallback exists.</summary>
    public static DocumentFileHeader ReadHeader(IwDatabaseIO database)
    {
        using var reader = new BinaryReader(database.BinaryStream, Encoding.UTF8, leaveOpen: true);
        // The magic is checked first, so foreign files fail before any field is interpreted.
        if (!reader.ReadBytes(8).AsSpan().SequenceEqual(Magic) || reader.ReadInt32() != DocumentSchema.FormatVersion)
            throw new InvalidDataException("Unsupported Power Surfacing document format. Only the current schema format can be opened; pre-schema documents are not supported.");
        byte[] generationBytes = reader.ReadBytes(16);
        // A file truncated inside the generation field fails here, and is not parsed as a short
        // Guid.
        if (generationBytes.Length != 16) throw new EndOfStreamException();
        var generation = new Guid(generationBytes);
        if (generation != Generation) throw new InvalidDataException($"Unsupported experimental schema generation {generation}; only the current pre-release generation is supported.");
        string productName = ReadText(reader), timeSaved = ReadText(reader);
        database.SchemaRegistry = CreateRegistry();
        return new DocumentFileHeader(DocumentSchema.FormatVersion, productName, timeSaved, generation);
    }

    private static void WriteText(BinaryWriter writer, string text)
    {
        // Null is written as length -1 with no bytes, so it stays distinct from "", which is
        // written as length 0.
        if (text is null) { writer.Write(-1); return; }
        var bytes = Encoding.UTF8.GetBytes(text);
        // The 4096 limit applies to UTF-8 bytes, not characters. ReadText enforces the same bound.
        if (bytes.Length > 4096) throw new InvalidDataException("Document header text is too long.");
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    private static string ReadText(BinaryReader reader)
    {
        int length = reader.ReadInt32();
        if (length == -1) return null;
        // Also rejects lengths larger than the bytes left in the stream, so a corrupt prefix
        // cannot trigger a large allocation.
        if (length is < 0 or > 4096 || length > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Invalid document header text length.");
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        // This decoder throws on invalid UTF-8 instead of substituting characters.
        return new UTF8Encoding(false, true).GetString(bytes);
    }
}
