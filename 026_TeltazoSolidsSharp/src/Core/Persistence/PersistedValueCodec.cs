/*
 * Converts persisted field values between CLR objects and a little-endian byte form, one byte
 * array per value, and names each supported type with a wire-type string. Encode and Decode handle
 * the same fixed set of types in matching branches. Both enforce limits on size, element count,
 * finite numbers and enum validity. Default parses a JSON default for a field type and runs it
 * through Encode to apply the same checks. ReadString and WriteText-style helpers also serve
 * PersistedStreamSection headers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Teltazo.SolidsSharp.Core.Persistence;

internal static class PersistedValueCodec
{
    /// <summary>
    /// No byte order mark, and throwOnInvalidBytes is true: malformed UTF-8 on read, or a string
    /// holding an unpaired surrogate on write, throws instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    internal const int MaximumValueBytes = 16 * 1024 * 1024;
    private const int MaximumElements = 100000;

    public static string WireType(Type type)
    {
        if (type == typeof(bool)) return "bool";
        if (type == typeof(int)) return "i32";
        if (type == typeof(long)) return "i64";
        if (type == typeof(double)) return "f64";
        if (type == typeof(double?)) return "nullable:f64";
        if (type == typeof(string)) return "utf8";
        if (type == typeof(Guid)) return "uuid-dotnet";
        if (type == typeof(IwVector3d)) return "vec3:f64";
        if (type == typeof(IwVector4d)) return "vec4:f64";
        if (type == typeof(IwTArray<Guid>)) return "array:uuid-dotnet";
        if (type == typeof(IwTArray<string>)) return "array:utf8";
        // An enum's descriptor joins its underlying width with its PersistedEnum Id. For example,
        // an int-based enum tagged [PersistedEnum("shape.kind")] gives "enum:i32:shape.kind". Any
        // underlying type not matched above, including ushort, maps to "u16".
        if (type.IsEnum)
        {
            var attribute = type.GetCustomAttribute<PersistedEnumAttribute>() ?? throw new InvalidOperationException($"Enum {type} needs a permanent PersistedEnum identifier.");
            PersistedContractRegistry.ValidateId(attribute.Id);
            Type underlying = Enum.GetUnderlyingType(type);
            string representation = underlying == typeof(int) ? "i32" :
                                    underlying == typeof(long) ? "i64" :
                                    underlying == typeof(uint) ? "u32" :
                                    underlying == typeof(ulong) ? "u64" :
                                    underlying == typeof(byte) ? "u8" :
                                    underlying == typeof(sbyte) ? "i8" :
                                    underlying == typeof(short) ? "i16" : "u16";
            return "enum:" + representation + ":" + attribute.Id;
        }
        return PersistedFieldWireTypes.Get(type);
    }

    /// <summary>
    /// Sizes follow BinaryWriter: bool 1 byte, int 4, long and double 8, Guid 16, IwVector3d 24 and
    /// IwVector4d 32. A double? adds a 1-byte presence flag before the value.
    /// </summary>
    public static byte[] Encode(Type type, object? value)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Utf8, true))
        {
            // Arrays write an int count first, with -1 for null, so a null array takes 4 bytes and
            // a two-item Guid array takes 4 + 2·16 = 36. For enums, WireType runs only to require
            // the PersistedEnum attribute; its result is discarded.
            if (type == typeof(bool)) writer.Write((bool)value!);
            else if (type == typeof(int)) writer.Write((int)value!);
            else if (type == typeof(long)) writer.Write((long)value!);
            else if (type == typeof(double)) WriteDouble(writer, (double)value!);
            else if (type == typeof(double?))
            {
                writer.Write(value is not null);
                if (value is not null) WriteDouble(writer, (double)value);
            }
            else if (type == typeof(string)) WriteString(writer, (string?)value, MaximumValueBytes);
            else if (type == typeof(Guid)) writer.Write(((Guid)value!).ToByteArray());
            else if (type == typeof(IwVector3d)) { var v = (IwVector3d)value!; WriteDouble(writer, v.x); WriteDouble(writer, v.y); WriteDouble(writer, v.z); }
            else if (type == typeof(IwVector4d)) { var v = (IwVector4d)value!; WriteDouble(writer, v.x); WriteDouble(writer, v.y); WriteDouble(writer, v.z); WriteDouble(writer, v.w); }
            else if (type == typeof(IwTArray<Guid>)) { var array = (IwTArray<Guid>?)value; WriteCount(writer, array?.Size ?? -1); if (array is not null) foreach (var guid in array) writer.Write(guid.ToByteArray()); }
            else if (type == typeof(IwTArray<string>)) { var array = (IwTArray<string>?)value; WriteCount(writer, array?.Size ?? -1); if (array is not null) foreach (var text in array) WriteString(writer, text, MaximumValueBytes); }
            else if (type.IsEnum) { WireType(type); ValidateEnum(type, value!); WriteEnum(writer, type, value!); }
            else throw new InvalidOperationException($"Unsupported persistence value: {type}.");
            // This cap is checked only after the whole value is written. Strings are already
            // bounded while writing, because WriteString receives MaximumValueBytes as its
            // position limit.
            if (stream.Length > MaximumValueBytes) throw new InvalidDataException("Persisted field is too large.");
        }
        return stream.ToArray();
    }

    public static object? Decode(Type type, byte[] bytes)
    {
        if (bytes.Length > MaximumValueBytes) throw new InvalidDataException("Persisted field is too large.");
        using var stream = new MemoryStream(bytes, false);
        using var reader = new BinaryReader(stream, Utf8, true);
        object? value;
        // Each branch consumes exactly the bytes Encode wrote. C# evaluates arguments left to
        // right, so the chained ReadDouble calls fill vector components in written order.
        if (type == typeof(bool)) value = ReadBoolean(reader);
        else if (type == typeof(int)) value = reader.ReadInt32();
        else if (type == typeof(long)) value = reader.ReadInt64();
        else if (type == typeof(double)) value = ReadDouble(reader);
        else if (type == typeof(double?)) value = ReadBoolean(reader) ? ReadDouble(reader) : null;
        else if (type == typeof(string)) value = ReadString(reader);
        else if (type == typeof(Guid)) value = ReadGuid(reader);
        else if (type == typeof(IwVector3d)) value = new IwVector3d(ReadDouble(reader), ReadDouble(reader), ReadDouble(reader));
        else if (type == typeof(IwVector4d)) value = new IwVector4d(ReadDouble(reader), ReadDouble(reader), ReadDouble(reader), ReadDouble(reader));
        else if (type == typeof(IwTArray<Guid>))
        {
            // A count of -1 yields null and skips the loop; otherwise count items are read, at
            // most MaximumElements.
            int count = ReadCount(reader); var array = count < 0 ? null : new IwTArray<Guid>();
            for (int i = 0; i < count; i++) array!.Add(ReadGuid(reader));
            value = array;
        }
        else if (type == typeof(IwTArray<string>))
        {
            int count = ReadCount(reader); var array = count < 0 ? null : new IwTArray<string>();
            for (int i = 0; i < count; i++) array!.Add(ReadString(reader)!);
            value = array;
        }
        else if (type.IsEnum) { WireType(type); value = ReadEnum(reader, type); ValidateEnum(type, value); }
        else throw new InvalidOperationException($"Unsupported persistence value: {type}.");
        // Leftover bytes are rejected, so a payload longer than the type's encoding, such as 8
        // bytes decoded as an int, fails.
        if (stream.Position != stream.Length) throw new InvalidDataException("Trailing bytes in a persisted field.");
        return value;
    }

    /// <summary>
    /// A null json throws. Vectors need JSON arrays of exactly 3 or 4 numbers, for example "[0, 0,
    /// 1]" for IwVector3d. With any other element count no branch matches and the final throw is
    /// reached.
    /// </summary>
    public static object? Default(Type type, string? json)
    {
        if (json is null) throw new InvalidOperationException("Every persisted field needs an explicit JSON default.");
        using var document = JsonDocument.Parse(json);
        var element = document.RootElement;
        object? value;
        // JSON null is accepted only for these four types. For any other type it falls through to
        // a typed Get call, which throws.
        if (element.ValueKind == JsonValueKind.Null && (type == typeof(string) || type == typeof(double?) || type == typeof(IwTArray<Guid>) || type == typeof(IwTArray<string>))) value = null;
        else if (type == typeof(bool)) value = element.GetBoolean();
        else if (type == typeof(int)) value = element.GetInt32();
        else if (type == typeof(long)) value = element.GetInt64();
        else if (type == typeof(double) || type == typeof(double?)) value = element.GetDouble();
        else if (type == typeof(string)) value = element.GetString();
        else if (type == typeof(Guid)) value = element.GetGuid();
        else if (type == typeof(IwVector3d) && element.GetArrayLength() == 3) value = new IwVector3d(element[0].GetDouble(), element[1].GetDouble(), element[2].GetDouble());
        else if (type == typeof(IwVector4d) && element.GetArrayLength() == 4) value = new IwVector4d(element[0].GetDouble(), element[1].GetDouble(), element[2].GetDouble(), element[3].GetDouble());
        else if (type == typeof(IwTArray<Guid>)) { var array = new IwTArray<Guid>(); foreach (var item in element.EnumerateArray()) array.Add(item.GetGuid()); value = array; }
        else if (type == typeof(IwTArray<string>)) { var array = new IwTArray<string>(); foreach (var item in element.EnumerateArray()) array.Add(item.GetString()!); value = array; }
        else if (type.IsEnum) value = Enum.ToObject(type, JsonSerializer.Deserialize(element.GetRawText(), Enum.GetUnderlyingType(type))!);
        else throw new InvalidOperationException($"Invalid default for {type}: {json}.");
        // The encoded bytes are discarded. Encoding only applies the stored-value checks to the
        // default: finite doubles, string and array limits, and enum validity.
        Encode(type, value);
        return value;
    }

    /// <summary>
    /// A non-flags enum must equal a declared member. For a [Flags] enum every set bit must belong
    /// to some member: with members 1 and 4, known is 5, so 5 passes while 2 gives 2 &amp; ~5 = 2
    /// and throws.
    /// </summary>
    internal static void ValidateEnum(Type type, object value)
    {
        ulong bits = EnumBits(type, value); bool defined = Enum.IsDefined(type, value);
        if (type.IsDefined(typeof(FlagsAttribute), false))
        {
            ulong known = 0;
            foreach (object kept in Enum.GetValues(type)) known |= EnumBits(type, kept);
            defined = (bits & ~known) == 0;
        }
        if (!defined) throw new InvalidDataException($"Unknown value {bits} for {WireType(type)}; preserve the record without applying it.");
    }
    /// <summary>
    /// Signed values are sign-extended through long before reinterpretation, so -1 becomes
    /// 0xFFFFFFFFFFFFFFFF and is masked against members converted the same way.
    /// </summary>
    private static ulong EnumBits(Type type, object value) => Type.GetTypeCode(Enum.GetUnderlyingType(type)) is TypeCode.SByte or TypeCode.Int16 or TypeCode.Int32 or TypeCode.Int64 ? unchecked((ulong)Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture)) : Convert.ToUInt64(value, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Writes exactly the underlying type's width, 1 to 8 bytes, so ReadEnum must use the same enum
    /// type to stay aligned.
    /// </summary>
    internal static void WriteEnum(BinaryWriter writer, Type type, object value)
    {
        switch (Type.GetTypeCode(Enum.GetUnderlyingType(type)))
        {
            case TypeCode.Byte: writer.Write(Convert.ToByte(value)); break;
            case TypeCode.SByte: writer.Write(Convert.ToSByte(value)); break;
            case TypeCode.Int16: writer.Write(Convert.ToInt16(value)); break;
            case TypeCode.UInt16: writer.Write(Convert.ToUInt16(value)); break;
            case TypeCode.Int32: writer.Write(Convert.ToInt32(value)); break;
            case TypeCode.UInt32: writer.Write(Convert.ToUInt32(value)); break;
            case TypeCode.Int64: writer.Write(Convert.ToInt64(value)); break;
            case TypeCode.UInt64: writer.Write(Convert.ToUInt64(value)); break;
            default: throw new InvalidDataException("Unsupported enum representation.");
        }
    }

    internal static object ReadEnum(BinaryReader reader, Type type)
    {
        object raw = Type.GetTypeCode(Enum.GetUnderlyingType(type)) switch
        {
            TypeCode.Byte => reader.ReadByte(), TypeCode.SByte => reader.ReadSByte(), TypeCode.Int16 => reader.ReadInt16(),
            TypeCode.UInt16 => reader.ReadUInt16(), TypeCode.Int32 => reader.ReadInt32(), TypeCode.UInt32 => reader.ReadUInt32(),
            TypeCode.Int64 => reader.ReadInt64(), TypeCode.UInt64 => reader.ReadUInt64(), _ => throw new InvalidDataException("Unsupported enum representation.")
        };
        return Enum.ToObject(type, raw);
    }

    /// <summary>
    /// NaN and infinities are refused here and again by ReadDouble.
    /// </summary>
    private static void WriteDouble(BinaryWriter writer, double value)
    {
        if (!double.IsFinite(value)) throw new InvalidDataException("A persisted number must be finite.");
        writer.Write(value);
    }
    private static double ReadDouble(BinaryReader reader)
    {
        double value = reader.ReadDouble(); if (!double.IsFinite(value)) throw new InvalidDataException("A persisted number must be finite.");
        return value;
    }
    private static bool ReadBoolean(BinaryReader reader)
    {
        // Only 0 and 1 are accepted, so a stray byte cannot read as true.
        byte value = reader.ReadByte(); if (value > 1) throw new InvalidDataException("Invalid persisted Boolean.");
        return value == 1;
    }
    /// <summary>
    /// ReadBytes returns fewer than 16 bytes at end of stream instead of throwing, which the length
    /// check turns into EndOfStreamException.
    /// </summary>
    private static Guid ReadGuid(BinaryReader reader)
    { var bytes = reader.ReadBytes(16); if (bytes.Length != 16) throw new EndOfStreamException(); return new Guid(bytes); }
    /// <summary>
    /// Counts range from -1, the null marker, to MaximumElements, and are checked the same way on
    /// read.
    /// </summary>
    private static void WriteCount(BinaryWriter writer, int count)
    { if (count < -1 || count > MaximumElements) throw new InvalidDataException("Invalid persisted array length."); writer.Write(count); }
    private static int ReadCount(BinaryReader reader)
    { int count = reader.ReadInt32(); if (count < -1 || count > MaximumElements) throw new InvalidDataException("Invalid persisted array length."); return count; }
    /// <summary>
    /// maximumPosition bounds the absolute position in the base stream, not the string length. From
    /// position 0, a 5-byte string needs 4 + 5 = 9 bytes. The 4-byte prefix is checked before the
    /// null marker is written as well.
    /// </summary>
    internal static void WriteString(BinaryWriter writer, string? text, int maximumPosition = int.MaxValue)
    {
        if (writer.BaseStream.Position + 4 > maximumPosition) throw new InvalidDataException("Persisted field is too large.");
        if (text is null) { writer.Write(-1); return; }
        int length = Utf8.GetByteCount(text); if (length > MaximumValueBytes || writer.BaseStream.Position + 4 + length > maximumPosition) throw new InvalidDataException("Persisted string or field is too large.");
        writer.Write(length); writer.Write(Utf8.GetBytes(text));
    }
    internal static string? ReadString(BinaryReader reader, int maximumBytes = MaximumValueBytes)
    {
        // -1 means null. Any other length must be non-negative, within maximumBytes (512 for
        // section identifiers) and within the bytes left in the stream, so a corrupt length fails
        // before a buffer is allocated.
        int length = reader.ReadInt32(); if (length == -1) return null; if (length < 0 || length > maximumBytes || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Invalid persisted string length.");
        var bytes = reader.ReadBytes(length); if (bytes.Length != length) throw new EndOfStreamException(); return Utf8.GetString(bytes);
    }
}
