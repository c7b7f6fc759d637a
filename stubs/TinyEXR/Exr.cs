// Stand-in for the TinyEXR .NET binding (namespace TinyEXR), which NuGet doesn't serve here. It keeps
// only the calls that 002's IwHDRIImage and 004's KeyShot pass code make, written from those callers,
// and does the work in plain C#: it reads and writes single-part scanline OpenEXR files whose pixels
// are stored uncompressed or with RLE/ZIPS/ZIP (writing: uncompressed, ZIPS or ZIP). Tiled, deep,
// multipart, subsampled files and the other compressions (PIZ, PXR24, B44, DWA) are refused with
// ResultCode.UnsupportedFeature.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace TinyEXR
{
	/// <summary>
	/// Each public call reopens the file and reads the magic number and version flags again before
	/// the header, so LoadEXR reads the file three times. The header given to LoadEXRImageFromFile
	/// is used only for its channel count and for each channel's RequestedPixelType, matched by
	/// position against the channels read from the file. Pixels are read block by block through the
	/// offset table that follows the header, and each block is decoded into one plane per channel,
	/// passing every sample through a double on the way to the requested type. Saving builds the
	/// whole file in memory, writes a zeroed offset table, fills it in once the block positions are
	/// known, and then writes the file in one call.
	/// </summary>
	public static class Exr
	{
		private const int Magic = 20000630;
		private const int TiledFlag = 0x200, LongNameFlag = 0x400, NonImageFlag = 0x800, MultipartFlag = 0x1000;

		/// <summary>Loads the R, G, B and A channels (or a single grey channel) as interleaved RGBA floats.</summary>
		public static ResultCode LoadEXR(string fileName, out float[] rgba, out int width, out int height)
		{
			rgba = null;
			width = height = 0;
			var result = ParseEXRVersionFromFile(fileName, out var version);
			if (result != ResultCode.Success)
				return result;
			ExrHeader header = null;
			result = ParseEXRHeaderFromFile(fileName, ref version, ref header);
			if (result != ResultCode.Success)
				return result;
			foreach (var channel in header.Channels)
				channel.RequestedPixelType = ExrPixelType.FLOAT;
			result = LoadEXRImageFromFile(fileName, header, out var image);
			if (result != ResultCode.Success)
				return result;

			float[] Plane(string name) => image.Channels.FirstOrDefault(c => c.Channel.Name == name) is { } c ? ToFloats(c.Data) : null;
			var red = Plane("R");
			var green = Plane("G");
			var blue = Plane("B");
			var alpha = Plane("A");
			if (red == null || green == null || blue == null)
			{
				// A one-channel (or luminance) image is shown as grey.
				var grey = Plane("Y") ?? (image.Channels.Count == 1 ? ToFloats(image.Channels[0].Data) : null);
				if (grey == null)
					return ResultCode.InvalidData;
				red = green = blue = grey;
			}

			var count = image.Width * image.Height;
			rgba = new float[count * 4];
			for (var i = 0; i < count; i++)
			{
				rgba[i * 4] = red[i];
				rgba[i * 4 + 1] = green[i];
				rgba[i * 4 + 2] = blue[i];
				rgba[i * 4 + 3] = alpha?[i] ?? 1f;
			}
			width = image.Width;
			height = image.Height;
			return ResultCode.Success;
		}

		public static ResultCode ParseEXRVersionFromFile(string fileName, out ExrVersion version)
		{
			version = default;
			if (string.IsNullOrEmpty(fileName))
				return ResultCode.InvalidArgument;
			try
			{
				using var reader = new BinaryReader(File.OpenRead(fileName));
				return ReadVersion(reader, out version);
			}
			catch (EndOfStreamException)
			{
				return ResultCode.InvalidFile;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				return ResultCode.CantOpenFile;
			}
		}

		public static ResultCode ParseEXRHeaderFromFile(string fileName, ref ExrVersion version, ref ExrHeader header)
		{
			if (version.Multipart || version.NonImage)
				return ResultCode.UnsupportedFeature;
			try
			{
				using var reader = new BinaryReader(File.OpenRead(fileName));
				var result = ReadVersion(reader, out _);
				if (result == ResultCode.Success)
					result = ReadHeader(reader, out header);
				return result;
			}
			catch (EndOfStreamException)
			{
				return ResultCode.InvalidHeader;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				return ResultCode.CantOpenFile;
			}
		}

		/// <summary>Reads the pixels of every channel, each converted to its channel's RequestedPixelType.</summary>
		public static ResultCode LoadEXRImageFromFile(string fileName, ExrHeader header, out ExrImage image)
		{
			image = null;
			if (header == null)
				return ResultCode.InvalidArgument;
			try
			{
				using var reader = new BinaryReader(File.OpenRead(fileName));
				var result = ReadVersion(reader, out var version);
				if (result != ResultCode.Success)
					return result;
				if (version.Tiled || version.Multipart || version.NonImage)
					return ResultCode.UnsupportedFeature;
				result = ReadHeader(reader, out var fileHeader);
				if (result != ResultCode.Success)
					return result;
				if (fileHeader.Channels.Count != header.Channels.Count)
					return ResultCode.InvalidArgument;
				return ReadPixels(reader, fileHeader, header, out image);
			}
			catch (Exception exception) when (exception is EndOfStreamException or InvalidDataException or OverflowException or ArgumentException)
			{
				return ResultCode.InvalidData;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				return ResultCode.CantOpenFile;
			}
		}

		/// <summary>Writes the image's channels, each stored as its header channel's PixelType.</summary>
		public static ResultCode SaveEXRImageToFile(ExrImage image, ExrHeader header, string fileName)
		{
			if (image == null || header == null || string.IsNullOrEmpty(fileName) || image.Channels.Count == 0)
				return ResultCode.InvalidArgument;
			var linesPerBlock = header.Compression switch
			{
				CompressionType.NONE or CompressionType.ZIPS => 1,
				CompressionType.ZIP => 16,
				_ => 0
			};
			if (linesPerBlock == 0)
				return ResultCode.UnsupportedFeature;
			var width = header.DataWindow.Width;
			var height = header.DataWindow.Height;
			if (width != image.Width || height != image.Height)
				return ResultCode.InvalidArgument;

			// Channels are stored sorted by name, as the format requires.
			var channels = image.Channels.OrderBy(c => c.Channel.Name, StringComparer.Ordinal).ToList();
			foreach (var channel in channels)
			{
				if (channel.Data == null || channel.Data.Length < width * height * Size(channel.PixelType))
					return ResultCode.InvalidArgument;
			}

			try
			{
				using var stream = new MemoryStream();
				using var writer = new BinaryWriter(stream);
				var longNames = header.HasLongNames || channels.Any(c => c.Channel.Name.Length > 31) || (header.Name?.Length ?? 0) > 31;
				writer.Write(Magic);
				writer.Write(2 | (longNames ? LongNameFlag : 0));

				WriteAttribute(writer, "channels", "chlist", w =>
				{
					foreach (var channel in channels)
					{
						WriteString(w, channel.Channel.Name);
						w.Write((int)channel.Channel.PixelType);
						w.Write(channel.Channel.Linear);
						w.Write(new byte[3]);
						w.Write(1);
						w.Write(1);
					}
					w.Write((byte)0);
				});
				WriteAttribute(writer, "compression", "compression", w => w.Write((byte)header.Compression));
				WriteAttribute(writer, "dataWindow", "box2i", w => WriteBox(w, header.DataWindow));
				WriteAttribute(writer, "displayWindow", "box2i", w => WriteBox(w, header.DisplayWindow));
				WriteAttribute(writer, "lineOrder", "lineOrder", w => w.Write((byte)LineOrderType.INCREASING_Y));
				WriteAttribute(writer, "pixelAspectRatio", "float", w => w.Write(header.PixelAspectRatio));
				WriteAttribute(writer, "screenWindowCenter", "v2f", w => { w.Write(0f); w.Write(0f); });
				WriteAttribute(writer, "screenWindowWidth", "float", w => w.Write(1f));
				if (!string.IsNullOrEmpty(header.Name))
					WriteAttribute(writer, "name", "string", w => w.Write(Encoding.UTF8.GetBytes(header.Name)));
				writer.Write((byte)0);

				var blocks = (height + linesPerBlock - 1) / linesPerBlock;
				var tableStart = stream.Position;
				writer.Write(new byte[blocks * 8]);
				var offsets = new long[blocks];
				for (var block = 0; block < blocks; block++)
				{
					var firstLine = block * linesPerBlock;
					var lines = Math.Min(linesPerBlock, height - firstLine);
					var raw = new MemoryStream();
					for (var line = firstLine; line < firstLine + lines; line++)
					{
						foreach (var channel in channels)
						{
							for (var x = 0; x < width; x++)
								WriteSample(raw, ReadSample(channel.Data, line * width + x, channel.PixelType), channel.Channel.PixelType);
						}
					}
					var data = raw.ToArray();
					if (header.Compression != CompressionType.NONE)
					{
						var packed = Zip(data);
						// Data that does not shrink is stored as it is; readers recognise it by its size.
						if (packed.Length < data.Length)
							data = packed;
					}
					offsets[block] = stream.Position;
					writer.Write(header.DataWindow.YMin + firstLine);
					writer.Write(data.Length);
					writer.Write(data);
				}
				stream.Position = tableStart;
				foreach (var offset in offsets)
					writer.Write(offset);
				writer.Flush();
				File.WriteAllBytes(fileName, stream.ToArray());
				return ResultCode.Success;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				return ResultCode.CantWriteFile;
			}
		}

		private static ResultCode ReadVersion(BinaryReader reader, out ExrVersion version)
		{
			version = default;
			if (reader.BaseStream.Length < 8 || reader.ReadInt32() != Magic)
				return ResultCode.InvalidMagicNumber;
			var flags = reader.ReadInt32();
			if ((flags & 0xff) != 2)
				return ResultCode.InvalidExrVersion;
			version = new ExrVersion
			{
				Version = 2,
				Tiled = (flags & TiledFlag) != 0,
				LongName = (flags & LongNameFlag) != 0,
				NonImage = (flags & NonImageFlag) != 0,
				Multipart = (flags & MultipartFlag) != 0,
			};
			return ResultCode.Success;
		}

		private static ResultCode ReadHeader(BinaryReader reader, out ExrHeader header)
		{
			header = new ExrHeader();
			var seen = new HashSet<string>();
			while (true)
			{
				var name = ReadString(reader);
				if (name.Length == 0)
					break;
				ReadString(reader);
				var size = reader.ReadInt32();
				if (size < 0)
					return ResultCode.InvalidHeader;
				var value = new BinaryReader(new MemoryStream(reader.ReadBytes(size)));
				seen.Add(name);
				switch (name)
				{
					case "channels":
						for (var channelName = ReadString(value); channelName.Length > 0; channelName = ReadString(value))
						{
							var pixelType = (ExrPixelType)value.ReadInt32();
							var linear = value.ReadByte();
							value.ReadBytes(3);
							var channel = new ExrChannel(channelName, pixelType, pixelType, value.ReadInt32(), value.ReadInt32(), linear);
							header.Channels.Add(channel);
						}
						break;
					case "compression":
						header.Compression = (CompressionType)value.ReadByte();
						break;
					case "dataWindow":
						header.DataWindow = ReadBox(value);
						break;
					case "displayWindow":
						header.DisplayWindow = ReadBox(value);
						break;
					case "lineOrder":
						header.LineOrder = (LineOrderType)value.ReadByte();
						break;
					case "pixelAspectRatio":
						header.PixelAspectRatio = value.ReadSingle();
						break;
					case "name":
						header.Name = Encoding.UTF8.GetString(value.ReadBytes(size));
						break;
				}
				header.HasLongNames |= name.Length > 31 || header.Channels.Any(c => c.Name.Length > 31);
			}
			if (!seen.Contains("channels") || !seen.Contains("compression") || !seen.Contains("dataWindow")
				|| header.DataWindow.Width <= 0 || header.DataWindow.Height <= 0)
				return ResultCode.InvalidHeader;
			if (header.Channels.Any(c => !Enum.IsDefined(c.PixelType)))
				return ResultCode.InvalidHeader;
			return ResultCode.Success;
		}

		private static ResultCode ReadPixels(BinaryReader reader, ExrHeader fileHeader, ExrHeader requested, out ExrImage image)
		{
			image = null;
			var linesPerBlock = fileHeader.Compression switch
			{
				CompressionType.NONE or CompressionType.RLE or CompressionType.ZIPS => 1,
				CompressionType.ZIP => 16,
				_ => 0
			};
			if (linesPerBlock == 0 || fileHeader.Channels.Any(c => c.SamplingX != 1 || c.SamplingY != 1))
				return ResultCode.UnsupportedFeature;
			var width = fileHeader.DataWindow.Width;
			var height = fileHeader.DataWindow.Height;
			var channels = fileHeader.Channels;
			var lineBytes = channels.Sum(c => Size(c.PixelType)) * width;
			var planes = channels.Select((c, i) => new byte[checked(width * height * Size(requested.Channels[i].RequestedPixelType))]).ToList();
			var blocks = (height + linesPerBlock - 1) / linesPerBlock;
			var offsets = new long[blocks];
			for (var block = 0; block < blocks; block++)
				offsets[block] = reader.ReadInt64();
			foreach (var offset in offsets)
			{
				reader.BaseStream.Position = offset;
				var firstLine = reader.ReadInt32() - fileHeader.DataWindow.YMin;
				var size = reader.ReadInt32();
				if (firstLine < 0 || firstLine >= height || size < 0)
					return ResultCode.InvalidData;
				var lines = Math.Min(linesPerBlock, height - firstLine);
				var expected = lines * lineBytes;
				var data = reader.ReadBytes(size);
				if (size < expected)
					data = fileHeader.Compression == CompressionType.RLE ? UnRle(data, expected) : UnZip(data, expected);
				if (data.Length < expected)
					return ResultCode.InvalidData;
				var position = 0;
				for (var line = firstLine; line < firstLine + lines; line++)
				{
					for (var c = 0; c < channels.Count; c++)
					{
						for (var x = 0; x < width; x++)
						{
							var value = ReadSample(data, position, channels[c].PixelType, byteOffset: true);
							position += Size(channels[c].PixelType);
							WriteSample(planes[c], line * width + x, value, requested.Channels[c].RequestedPixelType);
						}
					}
				}
			}
			image = new ExrImage(width, height,
				channels.Select((c, i) => new ExrImageChannel(c, requested.Channels[i].RequestedPixelType, planes[i])).ToList());
			return ResultCode.Success;
		}

		private static int Size(ExrPixelType type) => type == ExrPixelType.HALF ? 2 : 4;

		/// <summary>Reads the sample at a pixel index (or, with byteOffset, at a byte offset) as a double.</summary>
		private static double ReadSample(byte[] data, int index, ExrPixelType type, bool byteOffset = false)
		{
			var at = byteOffset ? index : index * Size(type);
			return type switch
			{
				ExrPixelType.HALF => (double)BitConverter.UInt16BitsToHalf(BitConverter.ToUInt16(data, at)),
				ExrPixelType.FLOAT => BitConverter.ToSingle(data, at),
				_ => BitConverter.ToUInt32(data, at)
			};
		}

		private static void WriteSample(byte[] data, int index, double value, ExrPixelType type)
		{
			var span = data.AsSpan(index * Size(type));
			switch (type)
			{
				case ExrPixelType.HALF:
					BitConverter.TryWriteBytes(span, BitConverter.HalfToUInt16Bits((Half)value));
					break;
				case ExrPixelType.FLOAT:
					BitConverter.TryWriteBytes(span, (float)value);
					break;
				default:
					BitConverter.TryWriteBytes(span, (uint)Math.Clamp(value, 0, uint.MaxValue));
					break;
			}
		}

		private static void WriteSample(Stream stream, double value, ExrPixelType type)
		{
			var bytes = new byte[Size(type)];
			WriteSample(bytes, 0, value, type);
			stream.Write(bytes);
		}

		private static float[] ToFloats(byte[] data)
		{
			var values = new float[data.Length / 4];
			Buffer.BlockCopy(data, 0, values, 0, values.Length * 4);
			return values;
		}

		/// <summary>ZIP and ZIPS: bytes split into even and odd halves, delta-coded, then zlib-compressed.</summary>
		private static byte[] Zip(byte[] data)
		{
			var t = new byte[data.Length];
			var half = (data.Length + 1) / 2;
			for (var i = 0; i < data.Length; i++)
				t[(i & 1) == 0 ? i / 2 : half + i / 2] = data[i];
			for (var i = t.Length - 1; i > 0; i--)
				t[i] = (byte)(t[i] - t[i - 1] + 128);
			using var output = new MemoryStream();
			using (var zlib = new ZLibStream(output, CompressionLevel.Optimal))
				zlib.Write(t);
			return output.ToArray();
		}

		private static byte[] UnZip(byte[] data, int expected)
		{
			using var zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
			var t = new byte[expected];
			zlib.ReadExactly(t);
			return Unpredict(t);
		}

		private static byte[] UnRle(byte[] data, int expected)
		{
			var t = new byte[expected];
			int i = 0, o = 0;
			while (i < data.Length && o < expected)
			{
				var count = (sbyte)data[i++];
				if (count < 0)
				{
					for (var k = 0; k < -count; k++)
						t[o++] = data[i++];
				}
				else
				{
					for (var k = 0; k <= count; k++)
						t[o++] = data[i];
					i++;
				}
			}
			if (o != expected)
				throw new InvalidDataException("Truncated RLE block.");
			return Unpredict(t);
		}

		private static byte[] Unpredict(byte[] t)
		{
			for (var i = 1; i < t.Length; i++)
				t[i] = (byte)(t[i - 1] + t[i] - 128);
			var data = new byte[t.Length];
			var half = (t.Length + 1) / 2;
			for (var i = 0; i < t.Length; i++)
				data[i] = t[(i & 1) == 0 ? i / 2 : half + i / 2];
			return data;
		}

		private static string ReadString(BinaryReader reader)
		{
			var bytes = new List<byte>();
			for (var b = reader.ReadByte(); b != 0; b = reader.ReadByte())
				bytes.Add(b);
			return Encoding.UTF8.GetString(bytes.ToArray());
		}

		private static void WriteString(BinaryWriter writer, string text)
		{
			writer.Write(Encoding.UTF8.GetBytes(text));
			writer.Write((byte)0);
		}

		private static void WriteAttribute(BinaryWriter writer, string name, string type, Action<BinaryWriter> value)
		{
			var body = new MemoryStream();
			using (var w = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true))
				value(w);
			WriteString(writer, name);
			WriteString(writer, type);
			writer.Write((int)body.Length);
			writer.Write(body.ToArray());
		}

		private static ExrBox2i ReadBox(BinaryReader reader) =>
			new ExrBox2i(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());

		private static void WriteBox(BinaryWriter writer, ExrBox2i box)
		{
			writer.Write(box.XMin);
			writer.Write(box.YMin);
			writer.Write(box.XMax);
			writer.Write(box.YMax);
		}
	}
}
