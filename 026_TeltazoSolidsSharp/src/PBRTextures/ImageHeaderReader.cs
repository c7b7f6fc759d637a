/*
 * Identifies an image container from its leading bytes and reads width, height, bit depth, channel
 * count and a few flags from the header, without decoding pixels. TryRead(string) opens the file
 * and hands the stream to TryRead(Stream). That overload reads up to 32 signature bytes, picks a
 * format with DetectFormat, falls back to the extension hint only for TGA, and dispatches to one
 * per-format parser. Each parser seeks relative to the stream's starting position, reads big- or
 * little-endian fields through the shared integer helpers, and builds an ImageInfo. The stream
 * position is restored afterwards, so callers can keep using the stream.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace PBRTextures;

/// <summary>
/// A dependency-free reader for image headers and a small number of explicit
/// metadata fields that are critical for PBR texture assignment and authoring.
/// </summary>
/// <remarks>
/// The reader deliberately does not decode pixels. It verifies file signatures
/// and extracts dimensions/channel metadata where the container makes that possible.
/// </remarks>
public static class ImageHeaderReader
{
    /// <summary>
    /// Case-insensitive set holding the same extensions that FormatFromExtension maps to a known
    /// format. Membership only means a header parser exists, not that a given file will parse.
    /// </summary>
    public static readonly IReadOnlyCollection<string> SupportedExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".jpe", ".bmp", ".dib", ".gif", ".tif", ".tiff",
            ".tga", ".targa", ".vda", ".icb", ".vst", ".dds", ".ktx2", ".hdr", ".pic",
            ".exr", ".webp", ".psd", ".psb"
        };

    /// <summary>
    /// Maps an extension or a path to a format by its extension alone, without touching the file.
    /// Example: "albedo.PNG" has no leading dot, so Path.GetExtension yields ".PNG", which is
    /// lowered to ".png" and gives Png. A path without an extension gives an empty string and
    /// therefore Unknown.
    /// </summary>
    public static ImageFormat FormatFromExtension(string pathOrExtension)
    {
        string extension = pathOrExtension.StartsWith('.')
            ? pathOrExtension
            : Path.GetExtension(pathOrExtension);

        // Lowering with the invariant culture keeps the match independent of the current culture.
        return extension.ToLowerInvariant() switch
        {
            ".png" => ImageFormat.Png,
            ".jpg" or ".jpe" or ".jpeg" => ImageFormat.Jpeg,
            ".bmp" or ".dib" => ImageFormat.Bmp,
            ".gif" => ImageFormat.Gif,
            ".tif" or ".tiff" => ImageFormat.Tiff,
            ".tga" or ".targa" or ".vda" or ".icb" or ".vst" => ImageFormat.Tga,
            ".dds" => ImageFormat.Dds,
            ".ktx2" => ImageFormat.Ktx2,
            ".hdr" or ".pic" => ImageFormat.Hdr,
            ".exr" => ImageFormat.Exr,
            ".webp" => ImageFormat.WebP,
            ".psd" or ".psb" => ImageFormat.Psd,
            _ => ImageFormat.Unknown
        };
    }

    /// <summary>
    /// Opens the file read-only while letting other handles read and write it. I/O and permission
    /// failures become a false result, while other exceptions, such as a null path, still
    /// propagate.
    /// </summary>
    public static bool TryRead(string filePath, out ImageInfo info)
    {
        info = default;
        try
        {
            using FileStream stream = new(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                bufferSize: 4096,
                FileOptions.SequentialScan);
            // The extension is only a hint: the content signature decides the format, except for
            // TGA.
            return TryRead(stream, Path.GetExtension(filePath), out info);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// All parser offsets are taken relative to the stream's current position, not zero. A
    /// non-seekable stream throws, because parsers jump to fixed offsets. The finally block puts
    /// the position back on success, on failure and after an IOException alike.
    /// </summary>
    public static bool TryRead(Stream stream, string extensionHint, out ImageInfo info)
    {
        ArgumentNullException.ThrowIfNull(stream);
        info = default;

        if (!stream.CanSeek)
            throw new ArgumentException("A seekable stream is required.", nameof(stream));

        long origin = stream.Position;
        try
        {
            // 32 bytes cover the longest signature checks, which use 12 bytes for WebP and KTX2.
            // Reads shorter than 8 bytes are rejected before any detection.
            byte[] signature = new byte[32];
            stream.Position = origin;
            int read = stream.Read(signature, 0, signature.Length);
            if (read < 8)
                return false;

            ImageFormat format = DetectFormat(signature, read);
            // DetectFormat has no TGA check, so TGA is only tried when detection fails and the
            // hint maps to Tga. TryReadTga then validates the header fields itself.
            if (format == ImageFormat.Unknown && !string.IsNullOrEmpty(extensionHint) &&
                FormatFromExtension(extensionHint) == ImageFormat.Tga)
            {
                format = ImageFormat.Tga;
            }

            // Any format without a case returns false. Each parser seeks from origin itself, so
            // the bytes already consumed by the signature read do not matter.
            return format switch
            {
                ImageFormat.Png => TryReadPng(stream, origin, out info),
                ImageFormat.Jpeg => TryReadJpeg(stream, origin, out info),
                ImageFormat.Bmp => TryReadBmp(stream, origin, out info),
                ImageFormat.Gif => TryReadGif(stream, origin, out info),
                ImageFormat.Tiff => TryReadTiff(stream, origin, out info),
                ImageFormat.Tga => TryReadTga(stream, origin, out info),
                ImageFormat.Dds => TryReadDds(stream, origin, out info),
                ImageFormat.Ktx2 => TryReadKtx2(stream, origin, out info),
                ImageFormat.Hdr => TryReadHdr(stream, origin, out info),
                ImageFormat.Exr => TryReadExr(stream, origin, out info),
                ImageFormat.WebP => TryReadWebP(stream, origin, out info),
                ImageFormat.Psd => TryReadPsd(stream, origin, out info),
                _ => false
            };
        }
        catch (IOException)
        {
            return false;
        }
        finally
        {
            // Restores the caller's position even when a parser returns early or has seeked past
            // the end.
            stream.Position = origin;
        }
    }

    // ------------------------------------------------------------------
    // Signature detection

    private static ImageFormat DetectFormat(byte[] sig, int length)
    {
        // Checks run in order and the first match wins. Each length guard makes sure the compared
        // bytes were actually read, since the buffer is always 32 bytes and unread slots stay
        // zero.
        if (length >= 8 && sig[0] == 0x89 && sig[1] == 0x50 && sig[2] == 0x4E && sig[3] == 0x47 &&
            sig[4] == 0x0D && sig[5] == 0x0A && sig[6] == 0x1A && sig[7] == 0x0A)
            return ImageFormat.Png;

        if (length >= 3 && sig[0] == 0xFF && sig[1] == 0xD8 && sig[2] == 0xFF)
            return ImageFormat.Jpeg;

        if (length >= 2 && sig[0] == 0x42 && sig[1] == 0x4D) // BM
            return ImageFormat.Bmp;

        if (length >= 6 && sig[0] == (byte)'G' && sig[1] == (byte)'I' && sig[2] == (byte)'F')
            return ImageFormat.Gif;

        if (length >= 4 &&
            ((sig[0] == 0x49 && sig[1] == 0x49 && sig[2] == 0x2A && sig[3] == 0x00) ||
             (sig[0] == 0x4D && sig[1] == 0x4D && sig[2] == 0x00 && sig[3] == 0x2A)))
            return ImageFormat.Tiff;

        if (length >= 4 && sig[0] == (byte)'D' && sig[1] == (byte)'D' && sig[2] == (byte)'S' && sig[3] == 0x20)
            return ImageFormat.Dds;

        if (length >= 12 && sig[0] == 0xAB && sig[1] == (byte)'K' && sig[2] == (byte)'T' && sig[3] == (byte)'X' &&
            sig[4] == (byte)' ' && sig[5] == (byte)'2' && sig[6] == (byte)'0' && sig[7] == 0xBB)
            return ImageFormat.Ktx2;

        // Only the first two bytes are compared, though at least 10 must have been read.
        if (length >= 10 && sig[0] == (byte)'#' && sig[1] == (byte)'?')
            return ImageFormat.Hdr;

        if (length >= 4 && sig[0] == 0x76 && sig[1] == 0x2F && sig[2] == 0x31 && sig[3] == 0x01)
            return ImageFormat.Exr;

        // WebP needs bytes 0–3 and 8–11 to match; bytes 4–7 are not examined.
        if (length >= 12 && sig[0] == (byte)'R' && sig[1] == (byte)'I' && sig[2] == (byte)'F' &&
            sig[3] == (byte)'F' && sig[8] == (byte)'W' && sig[9] == (byte)'E' &&
            sig[10] == (byte)'B' && sig[11] == (byte)'P')
            return ImageFormat.WebP;

        if (length >= 4 && sig[0] == (byte)'8' && sig[1] == (byte)'B' && sig[2] == (byte)'P' && sig[3] == (byte)'S')
            return ImageFormat.Psd;

        return ImageFormat.Unknown;
    }

    // ------------------------------------------------------------------
    // PNG

    private static bool TryReadPng(Stream s, long origin, out ImageInfo info)
    {
        info = default;
        // Layout: 8 signature bytes, 4 length, IHDR, width, height, bit depth, colour type.
        s.Position = origin + 16;
        // The four bytes at offset 12 are skipped without comparison. Width and height are then
        // read as big-endian uint32 values.
        if (!TryReadUInt32(s, bigEndian: true, out uint width) ||
            !TryReadUInt32(s, bigEndian: true, out uint height))
            return false;

        int bitDepth = s.ReadByte();
        int colorType = s.ReadByte();
        // ReadByte returns -1 at end of stream, so a header cut off before these two bytes fails.
        if (bitDepth < 0 || colorType < 0)
            return false;

        (int channels, bool alpha) = colorType switch
        {
            0 => (1, false),
            2 => (3, false),
            3 => (3, false), // indexed; expanded RGB for assignment purposes
            4 => (2, true),  // grayscale + alpha
            6 => (4, true),  // truecolour + alpha
            _ => (0, false)
        };

        // Colour types outside the table give 0 channels, and whether the result is accepted is
        // left to ImageInfo.IsValid.
        info = new ImageInfo(ImageFormat.Png, (int)width, (int)height, bitDepth, channels, alpha, false);
        return info.IsValid;
    }

    // ------------------------------------------------------------------
    // JPEG

    private static bool TryReadJpeg(Stream s, long origin, out ImageInfo info)
    {
        info = default;
        // Starts right after the two leading bytes that DetectFormat already matched.
        s.Position = origin + 2;

        while (true)
        {
            // Bytes other than 0xFF between segments are skipped one at a time until a marker
            // prefix appears.
            int marker = s.ReadByte();
            if (marker < 0)
                return false;
            if (marker != 0xFF)
                continue;

            int code;
            // Consecutive 0xFF bytes are fill; the first byte that is not 0xFF is the marker code.
            do
            {
                code = s.ReadByte();
            }
            while (code == 0xFF);

            if (code < 0)
                return false;
            // These codes carry no length field, so scanning resumes directly after them.
            if (code == 0x01 || code is >= 0xD0 and <= 0xD9)
                continue; // standalone marker

            if (code == 0xDA)
                return false; // start of scan without SOF: no usable header

            // The segment length counts its own two bytes, so any value below 2 is malformed.
            if (!TryReadUInt16(s, bigEndian: true, out int segmentLength) || segmentLength < 2)
                return false;

            // Frame codes are 0xC0–0xCF minus 0xC4, 0xC8 and 0xCC. The first frame marker found
            // ends the scan.
            bool isFrame = code is >= 0xC0 and <= 0xCF && code != 0xC4 && code != 0xC8 && code != 0xCC;
            if (isFrame)
            {
                int precision = s.ReadByte();
                if (precision < 0)
                    return false;
                // Frame headers store height before width, both big-endian. Precision becomes the
                // bit depth and the component count becomes the channel count.
                if (!TryReadUInt16(s, bigEndian: true, out int height) ||
                    !TryReadUInt16(s, bigEndian: true, out int width))
                    return false;
                int componentCount = s.ReadByte();
                if (componentCount < 0)
                    return false;

                info = new ImageInfo(ImageFormat.Jpeg, width, height, precision, componentCount, false, false);
                return info.IsValid;
            }

            // Skips the rest of a non-frame segment. Example: for a length of 16 the two length
            // bytes were already read, so 14 more are skipped. Seeking past the end makes the next
            // ReadByte return -1, which ends the method with false.
            s.Position += segmentLength - 2;
        }
    }

    // ------------------------------------------------------------------
    // BMP

    private static bool TryReadBmp(Stream s, long origin, out ImageInfo info)
    {
        info = default;
        // BITMAPFILEHEADER is 14 bytes; DIB width/height begin at origin+18.
        s.Position = origin + 14;
        // The DIB header size picks the layout. A size of 12 means 16-bit unsigned width and
        // height; any other size is read as signed 32-bit fields.
        if (!TryReadUInt32(s, bigEndian: false, out uint dibSize))
            return false;

        int width, height, bitsPerPixel;
        if (dibSize == 12) // BITMAPCOREHEADER
        {
            // The 16-bit field between height and bit count is read and discarded.
            if (!TryReadUInt16(s, false, out int w) ||
                !TryReadUInt16(s, false, out int h) ||
                !TryReadUInt16(s, false, out _) ||
                !TryReadUInt16(s, false, out int bpp))
                return false;
            width = w;
            height = h;
            bitsPerPixel = bpp;
        }
        else
        {
            if (!TryReadInt32(s, false, out int w) ||
                !TryReadInt32(s, false, out int h) ||
                !TryReadUInt16(s, false, out _) ||
                !TryReadUInt16(s, false, out int bpp))
                return false;
            width = w;
            // Example: a stored height of -512 is reported as 512.
            height = Math.Abs(h); // negative height indicates top-down rows
            bitsPerPixel = bpp;
        }

        // 16-bit and 24-bit pixels count as 3 channels and 32-bit as 4. Any other depth above 8
        // falls back to 1.
        int channels = bitsPerPixel switch
        {
            <= 8 => 1,
            16 => 3,
            24 => 3,
            32 => 4,
            _ => 1
        };

        // Depths of 24 and above report 8 bits per channel, while lower depths report the whole
        // pixel depth. Only 32-bit pixels are flagged as having alpha.
        info = new ImageInfo(ImageFormat.Bmp, width, height,
            bitsPerPixel >= 24 ? 8 : bitsPerPixel, channels, bitsPerPixel == 32, false);
        return info.IsValid;
    }

    // ------------------------------------------------------------------
    // GIF

    private static bool TryReadGif(Stream s, long origin, out ImageInfo info)
    {
        info = default;
        s.Position = origin + 6; // signature: GIF87a or GIF89a
        // Width and height are little-endian 16-bit values. Bit depth and channels are fixed at 8
        // and 3 whatever the file contains.
        if (!TryReadUInt16(s, false, out int width) || !TryReadUInt16(s, false, out int height))
            return false;

        info = new ImageInfo(ImageFormat.Gif, width, height, 8, 3, false, false);
        return info.IsValid;
    }

    // ------------------------------------------------------------------
    // TIFF

    private static bool TryReadTiff(Stream s, long origin, out ImageInfo info)
    {
        info = default;
        s.Position = origin;
        byte[] order = new byte[2];
        if (s.Read(order, 0, 2) != 2)
            return false;

        // A first byte of 'M' selects big-endian and anything else little-endian. DetectFormat
        // only lets the two byte-order marks through.
        bool be = order[0] == (byte)'M';
        // Bytes 4–7 hold the offset of the first directory, relative to origin; a zero offset is
        // rejected.
        s.Position = origin + 4;
        if (!TryReadUInt32(s, be, out uint ifdOffset) || ifdOffset == 0)
            return false;

        // Only the first directory is read. Its entry count is a 16-bit value.
        s.Position = origin + ifdOffset;
        if (!TryReadUInt16(s, be, out int entryCount))
            return false;

        int width = 0, height = 0, bitsPerSample = 0, channels = 0;
        bool alpha = false;

        for (int i = 0; i < entryCount; i++)
        {
            // Every entry is 12 bytes: tag, type, count, then a 4-byte value or offset.
            // Remembering the start lets the loop resync to the next entry whatever ReadTiffValue
            // consumed.
            long entryStart = s.Position;
            if (!TryReadUInt16(s, be, out int tag) ||
                !TryReadUInt16(s, be, out int type) ||
                !TryReadUInt32(s, be, out uint count))
                return false;

            int value = ReadTiffValue(s, be, type, count, origin);

            // Tags 256, 257, 258 and 277 feed width, height, bits per sample and channel count.
            // For tag 338 only a non-zero count is checked, not the stored value.
            switch (tag)
            {
                case 256: width = value; break;
                case 257: height = value; break;
                case 258: bitsPerSample = value; break;
                case 277: channels = value; break;
                case 338: alpha = (int)count > 0; break;
            }

            s.Position = entryStart + 12;
        }

        // Non-positive dimensions reject the file. Unlike the other parsers, success here does not
        // consult ImageInfo.IsValid.
        if (width <= 0 || height <= 0)
            return false;

        // Alpha is also inferred from 2 or 4 channels, and a zero bits-per-sample defaults to 8.
        info = new ImageInfo(ImageFormat.Tiff, width, height,
            bitsPerSample > 0 ? bitsPerSample : 8,
            channels,
            alpha || channels == 4 || channels == 2,
            false);
        return true;
    }

    /// <summary>
    /// Returns the first value of a field, or 0 if it cannot be read. The stream position is put
    /// back to where it was after any offset word was read.
    /// </summary>
    private static int ReadTiffValue(Stream s, bool bigEndian, int type, uint count, long origin)
    {
        // The unit size of the field type decides whether the value is stored inline.
        int unitSize = type switch
        {
            1 or 2 or 6 or 7 => 1,
            3 or 8 => 2,
            4 or 9 or 11 => 4,
            _ => 8
        };

        // Example: type 3 with count 1 needs 2 bytes and is read from the entry itself. Type 3
        // with count 3 needs 6 bytes, so the 4-byte field is an offset from origin, and the first
        // of the three values is returned.
        bool inline = unitSize * count <= 4;
        long valueOffset;
        if (inline)
        {
            valueOffset = s.Position;
        }
        else
        {
            if (!TryReadUInt32(s, bigEndian, out uint offset))
                return 0;
            valueOffset = origin + offset;
        }

        long resume = s.Position;
        s.Position = valueOffset;
        // Type 3 reads a 16-bit value and type 4 a 32-bit value cast to int. Every other type is
        // also read as a 16-bit value.
        int value = type switch
        {
            3 => TryReadUInt16(s, bigEndian, out int v) ? v : 0,
            4 => TryReadUInt32(s, bigEndian, out uint v) ? (int)v : 0,
            _ => TryReadUInt16(s, bigEndian, out int v) ? v : 0
        };
        s.Position = resume;
        return value;
    }

    // ------------------------------------------------------------------
    // TGA

    private static bool TryReadTga(Stream s, long origin, out ImageInfo info)
    {
        info = default;
        s.Position = origin;
        // The 18-byte header is read in one piece. With no signature to match, the range checks
        // below are what reject arbitrary files.
        byte[] header = new byte[18];
        if (s.Read(header, 0, header.Length) != header.Length)
            return false;

        byte colorMapType = header[1];
        byte imageType = header[2];
        if (colorMapType > 1)
            return false;

        // 0-3 uncompressed, 9/10/11 RLE, 32/33 compressed colour-mapped.
        if (imageType is not (<= 3 or (>= 9 and <= 11) or 32 or 33))
            return false;

        // Width and height are little-endian 16-bit values; for example, bytes 0x00 0x04 give
        // 1024.
        int width = header[12] | (header[13] << 8);
        int height = header[14] | (header[15] << 8);
        byte pixelDepth = header[16];
        if (pixelDepth is not 8 and not 15 and not 16 and not 24 and not 32)
            return false;

        int channels = pixelDepth switch
        {
            15 or 16 => 3,
            24 => 3,
            32 => 4,
            _ => 1
        };

        // Depths below 24 (8, 15, 16) report the whole depth as bits per channel; depths of 24 and
        // 32 report 8.
        int bitsPerChannel = pixelDepth < 24 ? pixelDepth : 8;
        // Alpha is reported for 32-bit pixels, or when the low four bits of byte 17 are non-zero.
        info = new ImageInfo(ImageFormat.Tga, width, height, bitsPerChannel, channels,
            pixelDepth == 32 || (header[17] & 0x0F) > 0, false);
        return info.IsValid;
    }

    // ------------------------------------------------------------------
    // DDS

    private static bool TryReadDds(Stream s, long origin, out ImageInfo info)
    {
        info = default;
        // "DDS " + DDS_HEADER (124 bytes). Width/height live after the caps and reserved fields.
        s.Position = origin + 4;
        // The field after the signature must be 124, the only header size accepted.
        if (!TryReadUInt32(s, false, out uint headerSize) || headerSize != 124)
            return false;

        // Offset 12 holds height followed by width, both little-endian.
        s.Position = origin + 4 + 8;
        if (!TryReadUInt32(s, false, out uint height) || !TryReadUInt32(s, false, out uint width))
            return false;

        // Pixel format flags, fourCC and RGB bit count follow the pixel format size field.
        s.Position = origin + 80;
        if (!TryReadUInt32(s, false, out uint pfFlags) ||
            !TryReadUInt32(s, false, out uint fourCc) ||
            !TryReadUInt32(s, false, out uint rgbBitCount))
            return false;

        // A set 0x4 flag with a non-zero fourCC counts as compressed. Compressed files then report
        // 8 bits, 4 channels and alpha whatever the bit count says.
        bool compressed = (pfFlags & 0x4) != 0 && fourCc != 0;
        int bitsPerChannel = compressed ? 8 : (rgbBitCount >= 8 ? 8 : (int)rgbBitCount);
        // Uncompressed files map the bit count to channels, and unlisted counts give 0. Bits per
        // channel caps at 8, so a count of 16 reports 8 bits and 2 channels.
        int channels = compressed ? 4 : rgbBitCount switch
        {
            32 => 4,
            24 => 3,
            16 => 2,
            8 => 1,
            _ => 0
        };

        // For uncompressed files, alpha comes from bit 0x1 of the pixel format flags.
        info = new ImageInfo(ImageFormat.Dds, (int)width, (int)height,
            bitsPerChannel, channels, (pfFlags & 0x1) != 0 || compressed, compressed);
        return info.IsValid;
    }

    // ------------------------------------------------------------------
    // KTX2

    private static bool TryReadKtx2(Stream s, long origin, out ImageInfo info)
    {
        info = default;
        // Identifier is 12 bytes; vkFormat immediately follows.
        s.Position = origin + 12;
        // Reads four consecutive little-endian uint32 fields: vkFormat, type size, width and
        // height.
        if (!TryReadUInt32(s, false, out uint vkFormat) ||
            !TryReadUInt32(s, false, out uint typeSize) ||
            !TryReadUInt32(s, false, out uint width) ||
            !TryReadUInt32(s, false, out uint height))
            return false;

        // Bits per channel is the type size times 8, so 2 gives 16 and 0 gives 8. Channels are
        // left at 0. vkFormat == 0 is passed in the position where TryReadDds passes its
        // compressed flag.
        info = new ImageInfo(ImageFormat.Ktx2, (int)width, (int)height,
            typeSize > 0 ? (int)typeSize * 8 : 8, 0, false, vkFormat == 0);
        return info.IsValid;
    }

    // ------------------------------------------------------------------
    // Radiance HDR

    private static bool TryReadHdr(Stream s, long origin, out ImageInfo info)
    {
        info = default;
        s.Position = origin;
        // Only the first 4096 bytes are examined. A header whose blank line or size line lies
        // beyond them fails.
        byte[] buffer = new byte[4096];
        int read = s.Read(buffer, 0, buffer.Length);
        if (read <= 0)
            return false;

        // ASCII decoding also turns any pixel bytes in the buffer into text, but only the line
        // after the first blank line is parsed.
        string text = Encoding.ASCII.GetString(buffer, 0, read);
        string[] lines = text.Split('\n');
        bool headerComplete = false;
        foreach (string rawLine in lines)
        {
            string line = rawLine.TrimEnd('\r');
            // Every line before the first empty one, including the signature line, is skipped
            // without interpretation.
            if (!headerComplete)
            {
                if (line.Length == 0)
                    headerComplete = true;
                continue;
            }

            // The line after the blank line must split into exactly four tokens.
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4)
                return false;

            int width = 0, height = 0;
            // Tokens 1 and 3 are parsed as integers and assigned according to whether tokens 0 and
            // 2 end in Y or X. Example: "-Y 512 +X 1024" gives height 512 and width 1024, and the
            // signs are ignored.
            for (int i = 0; i < 4; i += 2)
            {
                if (!int.TryParse(parts[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                    return false;
                if (parts[i].EndsWith('Y'))
                    height = value;
                else if (parts[i].EndsWith('X'))
                    width = value;
            }

            // Always reported as 32 bits and 3 channels without alpha.
            info = new ImageInfo(ImageFormat.Hdr, width, height, 32, 3, false, false);
            return info.IsValid;
        }

        // Reached when no blank line occurs in the bytes read.
        return false;
    }

    // ------------------------------------------------------------------
    // OpenEXR

    private static bool TryReadExr(Stream s, long origin, out ImageInfo info)
    {
        info = default;
        s.Position = origin + 8; // EXR magic + version word

        int channels = 0, width = 0, height = 0;
        // Header attributes: null-terminated name, null-terminated type, uint32 size, bytes.
        const int maxAttributes = 256;
        // At most 256 attributes are read. If no empty name is seen by then, the result is built
        // from whatever was found.
        for (int attribute = 0; attribute < maxAttributes; attribute++)
        {
            // A name or type that is cut off by the end of stream or has no terminator within 256
            // bytes makes ReadNullTerminated return null, and the read fails.
            string? name = ReadNullTerminated(s, 256);
            if (name == null)
                return false;
            if (name.Length == 0)
                break; // end of header

            string? type = ReadNullTerminated(s, 256);
            if (type == null)
                return false;
            // The attribute size is a signed little-endian int, and negative sizes are rejected.
            if (!TryReadInt32(s, false, out int size) || size < 0)
                return false;

            // Saving the data start lets every attribute be skipped by its declared size, whether
            // or not its contents were parsed.
            long dataStart = s.Position;
            if (name == "dataWindow" && type == "box2i" && size >= 16)
            {
                if (!TryReadInt32(s, false, out int xMin) ||
                    !TryReadInt32(s, false, out int yMin) ||
                    !TryReadInt32(s, false, out int xMax) ||
                    !TryReadInt32(s, false, out int yMax))
                    return false;
                // The window bounds are inclusive: xMin 0 and xMax 1023 give a width of 1024.
                width = xMax - xMin + 1;
                height = yMax - yMin + 1;
            }
            else if (name == "channels" && type == "chlist")
            {
                // Each channel entry is a name followed by 16 fixed bytes. An empty name ends the
                // list before the declared size is used up.
                while (s.Position < dataStart + size)
                {
                    string? channelName = ReadNullTerminated(s, 256);
                    if (string.IsNullOrEmpty(channelName))
                        break;
                    channels++;
                    s.Position += 16; // type + pLinear/reserved + xSampling + ySampling
                }
            }

            s.Position = dataStart + size;
        }

        // Bit depth is always reported as 16, and four or more channels are taken to mean alpha.
        info = new ImageInfo(ImageFormat.Exr, width, height, 16, channels, channels >= 4, false);
        return info.IsValid;
    }

    // ------------------------------------------------------------------
    // WebP

    private static bool TryReadWebP(Stream s, long origin, out ImageInfo info)
    {
        info = default;
        // Offset 12 is the first chunk's fourCC, which follows the 12 bytes DetectFormat matched.
        // The chunk's 4-byte size is read and ignored.
        s.Position = origin + 12;
        byte[] fourCc = new byte[4];
        if (s.Read(fourCc, 0, 4) != 4)
            return false;
        if (!TryReadUInt32(s, false, out _))
            return false;

        // Ten bytes cover every variant's fields. Each case checks the read count separately,
        // because a short file fills fewer bytes.
        byte[] payload = new byte[10];
        int read = s.Read(payload, 0, payload.Length);
        string chunk = Encoding.ASCII.GetString(fourCc);

        switch (chunk)
        {
            case "VP8 ":
                // Lossy keyframe: 3-byte frame tag, 3-byte start code, then width/height with scale bits masked.
                if (read < 10 || payload[3] != 0x9D || payload[4] != 0x01 || payload[5] != 0x2A)
                    break;

                {
                    // Only the low 14 bits of each little-endian 16-bit value are used; the top
                    // two bits are masked off.
                    int width = ((payload[6] | (payload[7] << 8)) & 0x3FFF);
                    int height = ((payload[8] | (payload[9] << 8)) & 0x3FFF);
                    info = new ImageInfo(ImageFormat.WebP, width, height, 8, 3, false, false);
                    return info.IsValid;
                }
            case "VP8L":
                if (read < 5 || payload[0] != 0x2F)
                    break;

                {
                    // After the 0x2F byte, one little-endian 32-bit word packs width-1 in bits
                    // 0–13, height-1 in bits 14–27 and the alpha flag in bit 28. Example: a
                    // 1024×512 image stores 1023 and 511.
                    int bits = payload[1] | (payload[2] << 8) | (payload[3] << 16) | (payload[4] << 24);
                    int width = (bits & 0x3FFF) + 1;
                    int height = ((bits >> 14) & 0x3FFF) + 1;
                    bool alpha = ((bits >> 28) & 1) != 0;
                    info = new ImageInfo(ImageFormat.WebP, width, height, 8, alpha ? 4 : 3, alpha, false);
                    return info.IsValid;
                }
            case "VP8X":
                if (read < 10)
                    break;

                {
                    // Bit 0x10 of the first payload byte is the alpha flag. Bytes 4–6 and 7–9 are
                    // 24-bit little-endian sizes minus one, so bytes FF 03 00 give 1024.
                    bool alpha = (payload[0] & 0x10) != 0;
                    int width = (payload[4] | (payload[5] << 8) | (payload[6] << 16)) + 1;
                    int height = (payload[7] | (payload[8] << 8) | (payload[9] << 16)) + 1;
                    info = new ImageInfo(ImageFormat.WebP, width, height, 8, alpha ? 4 : 3, alpha, false);
                    return info.IsValid;
                }
        }

        // Unknown chunk types, and any case whose checks fail, end here.
        return false;
    }

    // ------------------------------------------------------------------
    // PSD

    private static bool TryReadPsd(Stream s, long origin, out ImageInfo info)
    {
        info = default;
        // 8BPS signature, version, reserved(6), channels, height, width, depth.
        s.Position = origin + 12;
        // The fields after the 12 skipped bytes are big-endian, and height comes before width.
        if (!TryReadUInt16(s, true, out int channels) ||
            !TryReadUInt32(s, true, out uint height) ||
            !TryReadUInt32(s, true, out uint width) ||
            !TryReadUInt16(s, true, out int depth))
            return false;

        // Four or more channels are taken to mean alpha, and depth is reported as stored.
        info = new ImageInfo(ImageFormat.Psd, (int)width, (int)height, depth, channels, channels >= 4, false);
        return info.IsValid;
    }

    // ------------------------------------------------------------------
    // Integer helpers

    private static string? ReadNullTerminated(Stream s, int maxLength)
    {
        // Each byte becomes one char directly, without a text decoder. Returns null at end of
        // stream or when maxLength bytes pass without a zero. An immediate zero yields an empty
        // string, which TryReadExr treats as the end of the header.
        StringBuilder sb = new();
        for (int i = 0; i < maxLength; i++)
        {
            int b = s.ReadByte();
            if (b < 0)
                return null;
            if (b == 0)
                return sb.ToString();
            sb.Append((char)b);
        }
        return null;
    }

    /// <summary>
    /// The result is widened to int and always lies between 0 and 65535. Little-endian example:
    /// bytes 0x34, 0x12 give 0x1234.
    /// </summary>
    private static bool TryReadUInt16(Stream s, bool bigEndian, out int value)
    {
        value = 0;
        int a = s.ReadByte();
        int b = s.ReadByte();
        if (a < 0 || b < 0)
            return false;
        value = bigEndian ? (a << 8) | b : (b << 8) | a;
        return true;
    }

    private static bool TryReadUInt32(Stream s, bool bigEndian, out uint value)
    {
        value = 0;
        // Fails if a single Read returns fewer than four bytes.
        Span<byte> b = stackalloc byte[4];
        if (s.Read(b) != 4)
            return false;
        value = bigEndian
            ? (uint)((b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3])
            : (uint)((b[3] << 24) | (b[2] << 16) | (b[1] << 8) | b[0]);
        return true;
    }

    /// <summary>
    /// Reinterprets the unsigned bits, so 0xFFFFFFFF becomes -1. The value is 0 when the read
    /// fails.
    /// </summary>
    private static bool TryReadInt32(Stream s, bool bigEndian, out int value)
    {
        bool ok = TryReadUInt32(s, bigEndian, out uint u);
        value = (int)u;
        return ok;
    }
}
