// Stand-in for the TinyEXR .NET binding's data types (namespace TinyEXR), which NuGet doesn't serve here:
// the version, header, channel and image records that 002 and 004 pass to and get from Exr, with only
// the members those callers use (and the ones Exr needs to read and write the file).
using System.Collections.Generic;

namespace TinyEXR
{
	public enum ResultCode
	{
		Success = 0,
		InvalidMagicNumber = -1,
		InvalidExrVersion = -2,
		InvalidArgument = -3,
		InvalidData = -4,
		InvalidFile = -5,
		CantOpenFile = -7,
		InvalidHeader = -9,
		UnsupportedFeature = -10,
		CantWriteFile = -11,
	}

	/// <summary>The sample types, numbered as the file stores them.</summary>
	public enum ExrPixelType
	{
		UINT = 0,
		HALF = 1,
		FLOAT = 2,
	}

	/// <summary>The compressions, numbered as the file stores them.</summary>
	public enum CompressionType
	{
		NONE = 0,
		RLE = 1,
		ZIPS = 2,
		ZIP = 3,
		PIZ = 4,
		PXR24 = 5,
		B44 = 6,
		B44A = 7,
	}

	public enum LineOrderType
	{
		INCREASING_Y = 0,
		DECREASING_Y = 1,
		RANDOM_Y = 2,
	}

	public struct ExrVersion
	{
		public int Version { get; set; }
		public bool Tiled { get; set; }
		public bool LongName { get; set; }
		public bool NonImage { get; set; }
		public bool Multipart { get; set; }
	}

	/// <summary>An inclusive pixel rectangle.</summary>
	public struct ExrBox2i
	{
		public ExrBox2i(int xMin, int yMin, int xMax, int yMax)
		{
			XMin = xMin;
			YMin = yMin;
			XMax = xMax;
			YMax = yMax;
		}

		public int XMin { get; set; }
		public int YMin { get; set; }
		public int XMax { get; set; }
		public int YMax { get; set; }
		public int Width => XMax - XMin + 1;
		public int Height => YMax - YMin + 1;
	}

	public class ExrChannel
	{
		public ExrChannel(string name, ExrPixelType pixelType, ExrPixelType requestedPixelType, int samplingX, int samplingY, byte linear)
		{
			Name = name;
			PixelType = pixelType;
			RequestedPixelType = requestedPixelType;
			SamplingX = samplingX;
			SamplingY = samplingY;
			Linear = linear;
		}

		public string Name { get; set; }

		/// <summary>The type the file stores.</summary>
		public ExrPixelType PixelType { get; set; }

		/// <summary>The type the pixels are loaded as.</summary>
		public ExrPixelType RequestedPixelType { get; set; }

		public int SamplingX { get; set; }
		public int SamplingY { get; set; }
		public byte Linear { get; set; }
	}

	public class ExrHeader
	{
		public string Name { get; set; }
		public CompressionType Compression { get; set; }
		public LineOrderType LineOrder { get; set; }
		public float PixelAspectRatio { get; set; } = 1f;
		public ExrBox2i DataWindow { get; set; }
		public ExrBox2i DisplayWindow { get; set; }
		public bool HasLongNames { get; set; }
		public List<ExrChannel> Channels { get; } = new List<ExrChannel>();
	}

	/// <summary>One channel's pixels, row after row, as samples of PixelType.</summary>
	public class ExrImageChannel
	{
		public ExrImageChannel(ExrChannel channel, ExrPixelType pixelType, byte[] data)
		{
			Channel = channel;
			PixelType = pixelType;
			Data = data;
		}

		public ExrChannel Channel { get; }
		public ExrPixelType PixelType { get; }
		public byte[] Data { get; }
	}

	public class ExrImage
	{
		public ExrImage(int width, int height, IList<ExrImageChannel> channels)
		{
			Width = width;
			Height = height;
			Channels = new List<ExrImageChannel>(channels);
		}

		public int Width { get; }
		public int Height { get; }
		public IReadOnlyList<ExrImageChannel> Channels { get; }
	}
}
