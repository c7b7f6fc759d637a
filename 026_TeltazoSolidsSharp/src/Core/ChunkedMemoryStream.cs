/*
 * Keeps the stream's bytes in a list of equal chunks and maps each position to a chunk index and
 * an offset inside that chunk. SetLength is the only place that adds or drops chunks, and it keeps
 * unused bytes at zero. Write calls SetLength first whenever the write ends past the length, so
 * the chunks it copies into always exist. Read and Write copy in pieces so one call can cross
 * chunk boundaries.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// A readable, writable and seekable in-memory stream that keeps its bytes in fixed-size chunks
    /// instead of one growing array, so a large model written through an IwDatabaseIO is never
    /// copied into ever larger buffers.
    /// </summary>
    public class ChunkedMemoryStream : Stream
    {
        /// <summary>
        /// 65536 bytes, and every chunk in the list has exactly this length.
        /// </summary>
        private const int m_lChunkSize = 64 * 1024;
        private readonly List<byte[]> m_chunks = new List<byte[]>();
        /// <summary>
        /// The chunk list always covers this length, rounded up to whole chunks.
        /// </summary>
        private long m_lLength;
        /// <summary>
        /// This may lie past the length after Seek or a Position set. Nothing is allocated until a
        /// later write.
        /// </summary>
        private long m_lPosition;
        private bool m_bDisposed;

        public override bool CanRead => !m_bDisposed;
        public override bool CanSeek => !m_bDisposed;
        public override bool CanWrite => !m_bDisposed;

        public override long Length
        {
            get { ThrowIfDisposed(); return m_lLength; }
        }

        public override long Position
        {
            get { ThrowIfDisposed(); return m_lPosition; }
            set
            {
                ThrowIfDisposed();
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(value));
                m_lPosition = value;
            }
        }

        /// <summary>
        /// Every byte already lives in the chunks, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            ValidateBuffer(buffer, offset, count);
            ThrowIfDisposed();
            // Reading at or past the end gives 0 bytes.
            int lRead = (int)Math.Max(0, Math.Min(count, m_lLength - m_lPosition));
            for (int lDone = 0; lDone < lRead;)
            {
                // For example, position 70000 maps to chunk 1 at offset 4464. That piece holds at
                // most 61072 bytes before the loop moves on to chunk 2.
                int lChunk = (int)(m_lPosition / m_lChunkSize);
                int lInChunk = (int)(m_lPosition % m_lChunkSize);
                int lPart = Math.Min(lRead - lDone, m_lChunkSize - lInChunk);
                Buffer.BlockCopy(m_chunks[lChunk], lInChunk, buffer, offset + lDone, lPart);
                lDone += lPart;
                m_lPosition += lPart;
            }
            return lRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            ValidateBuffer(buffer, offset, count);
            ThrowIfDisposed();
            // Writing past the end first extends the stream, so the gap reads back as zeros.
            long lEnd = m_lPosition + count;
            if (lEnd > m_lLength)
                SetLength(lEnd);
            for (int lDone = 0; lDone < count;)
            {
                // This uses the same position mapping as Read. The chunk always exists because
                // SetLength ran above when the write ended past the old length.
                int lChunk = (int)(m_lPosition / m_lChunkSize);
                int lInChunk = (int)(m_lPosition % m_lChunkSize);
                int lPart = Math.Min(count - lDone, m_lChunkSize - lInChunk);
                Buffer.BlockCopy(buffer, offset + lDone, m_chunks[lChunk], lInChunk, lPart);
                lDone += lPart;
                m_lPosition += lPart;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            ThrowIfDisposed();
            long lTarget = origin switch
            {
                SeekOrigin.Begin => offset,
                SeekOrigin.Current => m_lPosition + offset,
                SeekOrigin.End => m_lLength + offset,
                _ => throw new ArgumentException("Unknown seek origin.", nameof(origin))
            };
            // A target past the end is accepted. A following read then returns 0 bytes, and a
            // write fills the gap with zeros.
            if (lTarget < 0)
                throw new IOException("Seek before the start of the stream.");
            m_lPosition = lTarget;
            return m_lPosition;
        }

        public override void SetLength(long value)
        {
            ThrowIfDisposed();
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value));
            // This rounds up to whole chunks. For 100000 bytes it gives (100000 + 65535) / 65536 =
            // 2 chunks, and a length of 0 needs none.
            long lChunksNeeded = (value + m_lChunkSize - 1) / m_lChunkSize;
            while (m_chunks.Count < lChunksNeeded)
                m_chunks.Add(new byte[m_lChunkSize]);
            if (m_chunks.Count > lChunksNeeded)
                m_chunks.RemoveRange((int)lChunksNeeded, m_chunks.Count - (int)lChunksNeeded);
            // Bytes cut off from the last kept chunk are cleared, so growing the stream again
            // reads them back as zeros.
            if (value < m_lLength && value % m_lChunkSize != 0)
            {
                // For example, shrinking from 100000 to 70000 keeps 4464 bytes of chunk 1 and
                // clears the other 61072.
                int lKeep = (int)(value % m_lChunkSize);
                Array.Clear(m_chunks[m_chunks.Count - 1], lKeep, m_lChunkSize - lKeep);
            }
            m_lLength = value;
        }

        protected override void Dispose(bool disposing)
        {
            // From here on, Length, Position, Read, Write, Seek and SetLength throw
            // ObjectDisposedException. CanRead, CanSeek and CanWrite report false.
            m_bDisposed = true;
            m_chunks.Clear();
            base.Dispose(disposing);
        }

        private static void ValidateBuffer(byte[] buffer, int offset, int count)
        {
            ArgumentNullException.ThrowIfNull(buffer);
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
                throw new ArgumentOutOfRangeException(nameof(count));
        }

        private void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(m_bDisposed, this);
        }
    }
}
