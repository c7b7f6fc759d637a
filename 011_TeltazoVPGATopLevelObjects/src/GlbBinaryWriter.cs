using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Collects the export's binary payload (vertex data, indices, embedded images) in one buffer
    /// and writes the document either as a GLB container or as .gltf JSON plus a .bin file.
    /// </summary>
    public sealed class GlbBinaryWriter
    {
        private const uint GlbMagic = 0x46546C67; // "glTF"
        private const uint GlbVersion = 2;
        private const uint ChunkJson = 0x4E4F534A; // "JSON"
        private const uint ChunkBin = 0x004E4942; // "BIN\0"

        private static readonly JsonSerializerOptions s_jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private readonly MemoryStream m_buffer = new MemoryStream();

        /// <summary>Bytes in the buffer so far, alignment padding included.</summary>
        public int Length => (int)m_buffer.Length;

        /// <summary>
        /// Appends bytes at the next 4-byte boundary (so every accessor's data is aligned to its
        /// component size) and returns the offset they start at.
        /// </summary>
        public int Append(byte[] bytes)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            while (m_buffer.Length % 4 != 0)
                m_buffer.WriteByte(0);
            var offset = (int)m_buffer.Length;
            m_buffer.Write(bytes, 0, bytes.Length);
            return offset;
        }

        public static byte[] SerializeJson(GltfRoot document) =>
            JsonSerializer.SerializeToUtf8Bytes(document, s_jsonOptions);

        /// <summary>
        /// GLB: 12-byte header (magic, version 2, total length), then the JSON chunk padded with
        /// spaces and, when there is payload, the BIN chunk padded with zeros, each to 4 bytes.
        /// </summary>
        public void WriteGlb(string filePath, GltfRoot document)
        {
            var json = SerializeJson(document);
            var jsonPadded = (json.Length + 3) & ~3;
            var bin = m_buffer.ToArray();
            var binPadded = (bin.Length + 3) & ~3;
            var total = 12 + 8 + jsonPadded + (bin.Length > 0 ? 8 + binPadded : 0);

            using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
            var word = new byte[4];
            void WriteUInt(uint value)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(word, value);
                stream.Write(word);
            }

            WriteUInt(GlbMagic);
            WriteUInt(GlbVersion);
            WriteUInt((uint)total);

            WriteUInt((uint)jsonPadded);
            WriteUInt(ChunkJson);
            stream.Write(json, 0, json.Length);
            for (var i = json.Length; i < jsonPadded; i++)
                stream.WriteByte((byte)' ');

            if (bin.Length > 0)
            {
                WriteUInt((uint)binPadded);
                WriteUInt(ChunkBin);
                stream.Write(bin, 0, bin.Length);
                for (var i = bin.Length; i < binPadded; i++)
                    stream.WriteByte(0);
            }
        }

        /// <summary>
        /// Separate-file glTF: the JSON document at filePath and the payload, if any, at binFilePath
        /// (the document's buffer uri names it).
        /// </summary>
        public void WriteGltf(string filePath, GltfRoot document, string binFilePath)
        {
            File.WriteAllBytes(filePath, SerializeJson(document));
            if (m_buffer.Length > 0)
                File.WriteAllBytes(binFilePath, m_buffer.ToArray());
        }
    }
}
