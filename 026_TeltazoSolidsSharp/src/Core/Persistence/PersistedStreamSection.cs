/*
 * Frames part of the database binary stream as a self-describing section: a marker, a
 * length-prefixed UTF-8 identifier, a version and a 64-bit payload length, followed by the
 * payload. Begin checks the definition, then writes or verifies the header. It then swaps
 * database.BinaryStream for a bounded SectionStream, so reads and writes through it in between
 * stay within the payload. Dispose restores the previous stream, patches the length when writing,
 * and leaves the outer stream just past the section. Because the current BinaryStream becomes the
 * parent, a section begun inside another nests within the outer section's bounds.
 */
using System;
using System.IO;

namespace Teltazo.SolidsSharp.Core.Persistence;

public sealed class PersistedStreamSection : IDisposable
{
    private const int Magic = 0x53435350; // PSCS in little-endian bytes.
    public const long MaximumBytes = 8L * 1024 * 1024 * 1024;
    private readonly IwDatabaseIO database;
    private readonly Stream parent;
    private readonly long sizePosition;
    private readonly long payloadStart;
    private readonly bool writing;
    private bool disposed;
    private readonly SectionStream stream;

    private PersistedStreamSection(IwDatabaseIO database, string id, int version, bool writing)
    {
        this.database = database;
        this.writing = writing;
        parent = database.BinaryStream;
        if (!parent.CanSeek) throw new NotSupportedException("Schema persistence requires a seekable stream.");
        if (writing)
        {
            using var header = new BinaryWriter(parent, System.Text.Encoding.UTF8, true);
            header.Write(Magic); WriteText(header, id, 512); header.Write(version);
            // The length is first written as a 0 placeholder at sizePosition and patched in
            // Dispose. For example, a header at offset 0 with id "abc" takes 4 + 4 + 3 + 4 bytes,
            // so sizePosition is 15 and payloadStart is 23.
            sizePosition = parent.Position; header.Write(0L); payloadStart = parent.Position;
            stream = new SectionStream(parent, payloadStart, 0, true);
        }
        else
        {
            using var header = new BinaryReader(parent, System.Text.Encoding.UTF8, true);
            if (header.ReadInt32() != Magic) throw new InvalidDataException("Invalid schema section marker.");
            // ReadString turns a -1 length into null, and a null identifier then fails the
            // equality test below.
            string actualId = PersistedValueCodec.ReadString(header, 512)!;
            int actualVersion = header.ReadInt32();
            long length = header.ReadInt64();
            if (actualId != id || actualVersion != version)
                throw new InvalidDataException($"Unsupported schema section {actualId} version {actualVersion}; expected {id} version {version}.");
            // The length must also fit in what remains of the parent, so a truncated stream fails
            // here rather than during payload reads.
            if (length < 0 || length > MaximumBytes || length > parent.Length - parent.Position) throw new InvalidDataException("Invalid schema section length.");
            payloadStart = parent.Position;
            stream = new SectionStream(parent, payloadStart, length, false);
        }
        database.BinaryStream = stream;
    }

    public static PersistedStreamSection Begin(IwDatabaseIO database, string id, int version, bool writing)
    {
        ArgumentNullException.ThrowIfNull(database);
        if (string.IsNullOrWhiteSpace(id) || System.Text.Encoding.UTF8.GetByteCount(id) > 512 || version < 1)
            throw new ArgumentException("Invalid schema section definition.");
        return new PersistedStreamSection(database, id, version, writing);
    }

    internal static void WriteText(BinaryWriter writer, string value, int maximumBytes)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        if (bytes.Length > maximumBytes) throw new InvalidDataException("Schema identifier is too long.");
        writer.Write(bytes.Length); writer.Write(bytes);
    }

    /// <summary>
    /// Applies only when reading: it throws when the payload was not consumed to its last byte, and
    /// writing sections always pass.
    /// </summary>
    public void ValidateComplete()
    {
        if (!writing && stream.Position != stream.Length)
            throw new InvalidDataException("The schema codec did not consume its complete section.");
    }

    private static void SetPositionIfNeeded(Stream stream, long position)
    {
        if (stream.Position != position) stream.Position = position;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        database.BinaryStream = parent;
        if (writing)
        {
            // Continuing the example, 100 payload bytes give end = 123. The length is written at
            // offset 15 and the parent is left at 123 for whatever follows.
            long end = checked(payloadStart + stream.Length);
            SetPositionIfNeeded(parent, sizePosition);
            using var size = new BinaryWriter(parent, System.Text.Encoding.UTF8, true);
            size.Write(stream.Length); SetPositionIfNeeded(parent, end);
        }
        else SetPositionIfNeeded(parent, checked(payloadStart + stream.Length));
    }

    /// <summary>
    /// Exposes the parent region that begins at start as a stream of its own, with positions
    /// relative to start. It tracks its own position and moves the parent to start + position
    /// before every read or write, so other use of the parent in between does not misplace data.
    /// </summary>
    private sealed class SectionStream : Stream
    {
        private readonly Stream parent;
        private readonly long start;
        private readonly bool writing;
        private long length;
        private long position;

        public SectionStream(Stream parent, long start, long length, bool writing)
        { this.parent = parent; this.start = start; this.length = length; this.writing = writing; }

        public override bool CanRead => !writing && parent.CanRead;
        public override bool CanSeek => parent.CanSeek;
        public override bool CanWrite => writing && parent.CanWrite;
        public override long Length => length;
        public override long Position
        {
            get => position;
            // Positions are limited to 0..length, so a seek can never jump past the written end
            // and leave a gap.
            set { if (value < 0 || value > length) throw new IOException("Seek outside schema section."); position = value; }
        }
        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public override int Read(Span<byte> buffer)
        {
            if (!CanRead) throw new NotSupportedException();
            // Reads are clipped to the bytes left in the section; at the end count is 0 and 0 is
            // returned.
            int count = (int)Math.Min(buffer.Length, length - position);
            SetPositionIfNeeded(parent, checked(start + position));
            int read = parent.Read(buffer[..count]);
            position += read;
            return read;
        }
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            if (!CanWrite) throw new NotSupportedException();
            long end = checked(position + buffer.Length);
            if (end > MaximumBytes) throw new InvalidDataException("Schema section exceeds the supported size.");
            SetPositionIfNeeded(parent, checked(start + position));
            parent.Write(buffer);
            // Writing inside the current length overwrites; writing past it extends the length, up
            // to MaximumBytes (8 GiB).
            position = end; length = Math.Max(length, position);
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            long basePosition = origin switch { SeekOrigin.Begin => 0, SeekOrigin.Current => position, SeekOrigin.End => length, _ => throw new ArgumentOutOfRangeException(nameof(origin)) };
            Position = checked(basePosition + offset); return position;
        }
        public override void Flush() => parent.Flush();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// Does nothing, so disposing a SectionStream leaves the parent open.
        /// </summary>
        protected override void Dispose(bool disposing) { }
    }
}
