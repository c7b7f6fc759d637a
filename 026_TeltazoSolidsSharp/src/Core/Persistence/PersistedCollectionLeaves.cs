/*
 * Encodes the single values found at the leaves of persisted collections. Each leaf takes one of
 * four paths: a registered per-type codec, enum encoding through PersistedValueCodec,
 * PersistedDatabaseValueCodec, or the generic IwAObject object record. The static constructor
 * fills the Codecs table once. Add turns typed read and write delegates into object-typed ones,
 * and AddBinary does the same for values encoded with a BinaryWriter or BinaryReader over the
 * database stream. Supports reports whether ReadWrite can take a type, and
 * PersistedCollectionCodec relies on it to accept element types.
 */
#pragma warning disable IDE0044
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Core.Persistence;

internal static class PersistedCollectionLeaves
{
    private sealed record Codec(Action<IwDatabaseIO, object?> Write, Func<IwDatabaseIO, object?> Read);
    /// <summary>
    /// Keyed by exact type, except that CodecType first maps every curve and surface subclass to
    /// its base.
    /// </summary>
    private static readonly Dictionary<Type, Codec> Codecs = new();
    static PersistedCollectionLeaves()
    {
        Add<int>((d, v) => d.WriteInt(v), d => { d.ReadInt(out int v); return v; });
        Add<long>((d, v) => d.WriteLong(v), d => { d.ReadLong(out long v); return v; });
        Add<double>((d, v) => d.WriteDouble(v), d => { d.ReadDouble(out double v); return v; });
        Add<float>((d, v) => d.WriteFloat(v), d => { d.ReadFloat(out float v); return v; });
        Add<short>((d, v) => d.WriteShort(v), d => { d.ReadShort(out short v); return v; });
        // Only bytes 0 and 1 are accepted on read, so a stray byte or end of stream (-1) fails
        // instead of being read as true.
        Add<bool>((d, v) => d.BinaryStream.WriteByte(v ? (byte)1 : (byte)0),
            d => d.BinaryStream.ReadByte() is int b && b is 0 or 1 ? b == 1 : throw new InvalidDataException("Invalid Boolean value."));
        // ReadByte returns -1 at end of stream, and that case becomes an EndOfStreamException.
        Add<byte>((d, v) => d.BinaryStream.WriteByte(v), d => d.BinaryStream.ReadByte() is int b and >= 0 ? (byte)b : throw new EndOfStreamException());
        // A char is stored as its 16-bit code unit.
        AddBinary<char>((w, v) => w.Write((ushort)v), r => (char)r.ReadUInt16());
        AddBinary<sbyte>((w, v) => w.Write(v), r => r.ReadSByte());
        AddBinary<ushort>((w, v) => w.Write(v), r => r.ReadUInt16());
        AddBinary<uint>((w, v) => w.Write(v), r => r.ReadUInt32());
        AddBinary<ulong>((w, v) => w.Write(v), r => r.ReadUInt64());
        AddBinary<decimal>((w, v) => w.Write(v), r => r.ReadDecimal());
        // ToBinary packs ticks and Kind into one long, so FromBinary restores both.
        AddBinary<DateTime>((w, v) => w.Write(v.ToBinary()), r => DateTime.FromBinary(r.ReadInt64()));
        Add<Guid>((d, v) => d.WriteGuid(v), d => { d.ReadGuid(out Guid v); return v; });
        // Strings are capped at 16,777,216 in both directions. The wrappers leave the database
        // stream open when they are disposed.
        Add<string>((d, v) => { using var w = new BinaryWriter(d.BinaryStream, Encoding.UTF8, leaveOpen: true); PersistedValueCodec.WriteString(w, v, 16_777_216); },
            d => { using var r = new BinaryReader(d.BinaryStream, Encoding.UTF8, leaveOpen: true); return PersistedValueCodec.ReadString(r, 16_777_216); });
        Add<IwVector2d>((d, v) => d.WriteIwVector2d(v), d => { d.ReadIwVector2d(out IwVector2d v); return v; });
        Add<IwVector3d>((d, v) => d.WriteIwVector3d(v), d => { d.ReadIwVector3d(out IwVector3d v); return v; });
        Add<IwVector3f>((d, v) => d.WriteIwVector3f(v), d => { d.ReadIwVector3f(out IwVector3f v); return v; });
        Add<IwVector4d>((d, v) => d.WriteIwVector4d(v), d => { d.ReadIwVector4d(out IwVector4d v); return v; });
        Add<IwColor>((d, v) => d.WriteIwColor(v), d => { d.ReadIwColor(out IwColor v); return v; });
        Add<IwAxis2Placement>((d, v) => d.ABWriteAxis2PlacementFull(v), d => { d.ABReadAxis2PlacementFull(out IwAxis2Placement v); return v; });
        Add<IwExtent1d>((d, v) => d.ABWriteExtent1d(v), d => { d.ABReadExtent1d(out IwExtent1d v); return v; });
        Add<IwExtent2d>((d, v) => d.ABWriteExtent2d(v), d => { d.ABReadExtent2d(out IwExtent2d v); return v; });
        Add<IwExtent3d>((d, v) => d.ABWriteExtent3d(v), d => { d.ABReadExtent3d(out IwExtent3d v); return v; });
        // The value is read into a default instance that ReadFromDB then fills.
        Add<IwSketchVertexCreationInfo>((d, v) => v.WriteToDB(d), d => { IwSketchVertexCreationInfo v = default; v.ReadFromDB(d); return v; });
        Add<Distance>((d, v) => v.DirectWrite(d), Distance.DirectRead);
        // A MemoryStream is stored as a long length followed by its raw bytes; see WriteStream and
        // ReadStream.
        Add<MemoryStream>(WriteStream, ReadStream);
        // Curves and surfaces of every kind are the kernel's own curve and surface records
        // (IwBrepData), preceded by whether there is one.
        Add<IwCurve>((d, v) => { d.WriteBoolean(v != null); if (v != null) IwBrepData.WriteCurveToDB(v, IwBrepData.CurrentVersion, d); },
            d => { d.ReadBoolean(out bool present); IwCurve? v = null; if (present) IwBrepData.ReadCurveFromDB(3, IwBrepData.CurrentVersion, new IwTArray<IwAttribute>(), out v, d); return v; });
        Add<IwSurface>((d, v) => { d.WriteBoolean(v != null); if (v != null) IwBrepData.WriteSurfaceToDB(v, IwBrepData.CurrentVersion, d); },
            d => { d.ReadBoolean(out bool present); IwSurface? v = null; if (present) IwBrepData.ReadSurfaceFromDB(IwBrepData.CurrentVersion, new IwTArray<IwAttribute>(), out v, d); return v; });
        // A vertex, edge or face of a poly brep is kept as its UniqueId (0 for none), as the
        // modeling operations, selections and TopoMoveVerticesCmd's moves keep topology. A
        // command's history is read before the mesh it points into, so the reference opens
        // empty; the command finds its topology by id again when it runs.
        Add<IwPolyVertex>((d, v) => d.WriteInt(v?.UniqueId ?? 0), d => { d.ReadInt(out int _); return null; });
        Add<IwPolyEdge>((d, v) => d.WriteInt(v?.UniqueId ?? 0), d => { d.ReadInt(out int _); return null; });
        Add<IwPolyFace>((d, v) => d.WriteInt(v?.UniqueId ?? 0), d => { d.ReadInt(out int _); return null; });
    }
    /// <summary>
    /// Wraps the typed delegates so callers work with object. Registering the same type twice would
    /// make Dictionary.Add throw during static initialization.
    /// </summary>
    private static void Add<T>(Action<IwDatabaseIO, T> write, Func<IwDatabaseIO, T> read) =>
        Codecs.Add(typeof(T), new(
            (db, value) => write(db, (T)value!),
            db => read(db)));

    /// <summary>
    /// Each value gets a fresh writer or reader whose leaveOpen flag is true, so disposing it does
    /// not close the shared database stream.
    /// </summary>
    private static void AddBinary<T>(Action<BinaryWriter, T> write, Func<BinaryReader, T> read) =>
        Add<T>((db, value) => { using var writer = new BinaryWriter(db.BinaryStream, Encoding.UTF8, true); write(writer, value); },
            db => { using var reader = new BinaryReader(db.BinaryStream, Encoding.UTF8, true); return read(reader); });

    /// <summary>
    /// Model objects qualify only when marked with PersistedContractAttribute directly on the type
    /// and not being curves or surfaces (which have their own codecs above), topology or list owners.
    /// Marked values (IPersistedDatabaseValue) go through PersistedDatabaseValueCodec.
    /// </summary>
    public static bool Supports(Type type) => Codecs.ContainsKey(CodecType(type)) || type.IsEnum || PersistedDatabaseValueCodec.Supports(type) ||
        typeof(IwAObject).IsAssignableFrom(type) && !typeof(IwCurve).IsAssignableFrom(type) &&
        !typeof(IwSurface).IsAssignableFrom(type) && !typeof(IwTopology).IsAssignableFrom(type) &&
        !typeof(IwListOwner).IsAssignableFrom(type) && type.IsDefined(typeof(PersistedContractAttribute), false);
    /// <summary>
    /// Every kind of curve (IwBSplineCurve, IwLine...) is one kernel curve record, every kind of
    /// surface one surface record.
    /// </summary>
    private static Type CodecType(Type type) => typeof(IwCurve).IsAssignableFrom(type) ? typeof(IwCurve) :
        typeof(IwSurface).IsAssignableFrom(type) ? typeof(IwSurface) : type;
    /// <summary>
    /// Tries the paths in a fixed order: registered codec, enum, PersistedDatabaseValueCodec, then
    /// the IwAObject record. When writing, it returns the value it was given.
    /// </summary>
    public static object? ReadWrite(Type type, object? value, IwDatabaseIO db, bool writing)
    {
        if (Codecs.TryGetValue(CodecType(type), out var codec))
        {
            if (writing) { codec.Write(db, value); return value; }
            return codec.Read(db);
        }
        if (type.IsEnum)
        {
            // Enum values are validated before anything is written, and again after reading in
            // case the stream holds an undefined value.
            if (writing) { PersistedValueCodec.ValidateEnum(type, value); using var w = new BinaryWriter(db.BinaryStream, Encoding.UTF8, true); PersistedValueCodec.WriteEnum(w, type, value); return value; }
            using var r = new BinaryReader(db.BinaryStream, Encoding.UTF8, true);
            object parsed = PersistedValueCodec.ReadEnum(r, type);
            PersistedValueCodec.ValidateEnum(type, parsed);
            return parsed;
        }
        if (PersistedDatabaseValueCodec.Supports(type)) return PersistedDatabaseValueCodec.ReadWrite(type, value, db, writing);
        // Types that pass none of the earlier checks and are not a marked IwAObject subclass stop
        // here.
        if (!Supports(type)) throw new NotSupportedException($"No collection element codec for {type}.");
        if (writing) { IwAObject.WriteObjectToDB((IwAObject?)value, db); return value; }
        IwAObject? nested = IwAObject.ReadObjectFromDB(db);
        // A decoded object of the wrong type is disposed before throwing, so it is not left live.
        if (nested is not null && !type.IsInstanceOfType(nested))
        { nested.Dispose(); throw new InvalidDataException($"Object is not assignable to collection element {type}."); }
        return nested;
    }

    /// <summary>
    /// A null stream is written as length -1 with no bytes after it.
    /// </summary>
    private static void WriteStream(IwDatabaseIO db, MemoryStream? value)
    {
        db.WriteLong(value is null ? -1 : value.Length);
        if (value is null) return;
        // The copy starts at offset 0 regardless of where the caller left the stream; finally puts
        // the position back even if the copy throws.
        long position = value.Position;
        try { value.Position = 0; value.CopyTo(db.BinaryStream); }
        finally { value.Position = position; }
    }
    private static MemoryStream? ReadStream(IwDatabaseIO db)
    {
        db.ReadLong(out long length);
        if (length == -1) return null;
        // Besides the -1 marker, the length must fit a byte array and must not exceed what is left
        // of the database stream.
        if (length < 0 || length > int.MaxValue || length > db.BinaryStream.Length - db.BinaryStream.Position)
            throw new InvalidDataException("Invalid embedded database stream length.");
        byte[] data = new byte[(int)length];
        db.BinaryStream.ReadExactly(data);
        // A MemoryStream over a fixed byte array cannot grow past the bytes read here.
        return new MemoryStream(data, writable: true);
    }
}
