using System;
using System.IO;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.Imaging
{
    /// <summary>
    /// Reads Radiance RGBE files: a text header ending in a "-Y h +X w" line, then either flat
    /// 4-byte pixels or new-style run-length scanlines, converted to linear floats.
    /// </summary>
    public class IwHDRIReader
    {
        private const int cMaxCharsInHeaderLine = 128;
        private const int cLineBeginLength = 2;
        private const string cFormatString = "FORMAT=32-bit_rle_rgbe";
        private const string cLineResolutionBegin = "-Y ";
        private const string cLineResolutionSecond = "+X ";
        private const int cMinRLELength = 8;
        private const int cMaxRLELength = 32767;
        private const int cRLEMarker = 2;
        private const int cNumChannelsInRgbe = 4;
        private const int cRedChannel = 0;
        private const int cGreenChannel = 1;
        private const int cBlueChannel = 2;
        private const int cExponent = 3;
        private const int cScanlineMask = 128;
        private const int cConversionFactor = 128;
        private const int RLEThreshold = 128;

        /// <summary>
        /// read data from file, return true if all data read.
        /// </summary>
        /// <param name="binaryStream">open file</param>
        /// <param name="numberOfPixels">number of pixels to read</param>
        /// <param name="rgbe">read</param>
        /// <param name="startIndex">first pixel index to write</param>
        /// <returns>true if all data read</returns>
        public static bool ReadPixels(Stream binaryStream, int numberOfPixels, IwVector4f[] rgbe, int startIndex)
        {
            // Rejects negative counts and any write past the end of rgbe; the long cast keeps
            // startIndex + numberOfPixels from wrapping.
            if (numberOfPixels < 0 || startIndex < 0 || (long)startIndex + numberOfPixels > rgbe.Length)
            {
                return false;
            }

            // Four bytes per pixel; checked throws OverflowException rather than allocating a
            // wrapped size.
            int dataLength = checked(4*numberOfPixels);
            // read _numberOfPixels
            byte[] data = new byte[dataLength];

            int index = 0;
            do
            {
                // ReadByte returns -1 at end of stream, which the cast stores as 255, so a
                // truncated file still fills the buffer and reports true.
                data[index++] = (byte)binaryStream.ReadByte();
                if (index > dataLength)
                {
                    return false;
                }
            } while (index != dataLength);

            // The buffer is interleaved: four consecutive bytes per pixel.
            // For 3 pixels, pixel 1 takes bytes 4, 5, 6 and 7.
            int pixelIndex = 0;
            for (int i = 0; i < numberOfPixels; i++)
            {
                rgbe[pixelIndex + startIndex].x = Convert.ToInt32(data[4 * i]);
                rgbe[pixelIndex + startIndex].y = Convert.ToInt32(data[4 * i + 1]);
                rgbe[pixelIndex + startIndex].z = Convert.ToInt32(data[4 * i + 2]);
                rgbe[pixelIndex + startIndex].w = Convert.ToInt32(data[4 * i + 3]);
                ++pixelIndex;
            }
            return true;
        }

        /// Read cRgbe from file, return true if all data read.
        public static bool ReadRGBE(Stream binaryStream, int[] rgbe)
        {
            // Reads exactly one 4-byte RGBE group, such as the 2,2,hi,lo marker that opens an RLE
            // scanline.
            int dataLength = 4;
            byte[] data = new byte[dataLength];

            int index = 0;

            do
            {
                data[index++] = (byte)binaryStream.ReadByte();
                if (index > dataLength)
                {
                    return false;
                }
            } while (index != dataLength);

            for (int i = 0; i < dataLength; i++)
            {
                rgbe[i] = Convert.ToInt32(data[i]);
            }
            return true;
        }

        /// Read a text line from file, not reading '\n'.
        public static bool ReadLine(Stream binaryStream, char[] charString)
        {
            // A line longer than cMaxCharsInHeaderLine bytes fails; the newline itself is stored
            // in the buffer.
            byte[] data = new byte[cMaxCharsInHeaderLine];

            int index = 0;
            do
            {
                data[index++] = (byte)binaryStream.ReadByte();
                if (Convert.ToChar(data[index - 1]) == '\n')
                {
                    break;
                }

                if (index >= cMaxCharsInHeaderLine)
                    return false;
            } while (true);

            // Copies the whole 128-byte buffer, so bytes after the newline are zero and later
            // string searches see trailing '\0' characters.
            for (int i = 0; i < cMaxCharsInHeaderLine; i++)
            {
                charString[i] = Convert.ToChar(data[i]);
            }

            return true;
        }

        /// <summary>
        /// Read the header of a radiance HDR file
        /// </summary>
        /// <param name="binaryStream">an opened HDR file</param>
        /// <param name="width">image width</param>
        /// <param name="height">image height</param>
        /// <param name="header">header information</param>
        /// <returns>Success if the header was read</returns>
        public static ReturnStatus ReadHeader(Stream binaryStream, out int width, out int height, out RgbeHeader header)
        {
            width = height = 0;

            header = new RgbeHeader();

            // HACK: hard coded 128 Byte!!
            char[] theLine = new char[cMaxCharsInHeaderLine];

            // The first line must start with "#?", the Radiance magic.
            if (!ReadLine(binaryStream, theLine))
            {
                // to few chars in file
                return ReturnStatus.Failure;
            }

            if (theLine[0] != '#' ||
                theLine[1] != '?')
            {
                // first the must be '#?'
                return ReturnStatus.Failure;
            }

            int copyIndex = 0;

            // read program type from the line, stop until '\0' character or white space
            for (; copyIndex < header.programtype.Length - 1; copyIndex++)
            {
                // The program type runs from offset 2 up to the first NUL or whitespace and is
                // truncated to fit programtype, leaving room for the terminator.
                if (theLine[copyIndex + cLineBeginLength] == '\0' || char.IsWhiteSpace(theLine[copyIndex + cLineBeginLength]))
                    break;
                header.programtype[copyIndex] = theLine[copyIndex + cLineBeginLength];
            }

            // The terminator stored here is '\n', not '\0'.
            header.programtype[copyIndex] = '\n';

            // find remaining string which should be 'FORMAT=32-bit_rle_rgbe'
            string remainingString = new string(theLine, 0, cMaxCharsInHeaderLine);

            // FORMAT may be on the first line or on any of the next 100 lines; more header lines
            // than that fail.
            if (!remainingString.Contains(cFormatString))
            {
                // search 100 lines if 'FORMAT=..' is maybe in a next line
                bool noFormatLineFound = false;

                // search for 100 loops, if 'FORMAT=..' is maybe in a next line
                for (int counter = 0; counter < 100; counter++)
                {
                    if (!ReadLine(binaryStream, theLine))
                    {
                        return ReturnStatus.Failure;
                    }

                    remainingString = new string(theLine, 0, cMaxCharsInHeaderLine);

                    if (remainingString.Contains(cFormatString))
                    {
                        noFormatLineFound = true;
                        break;
                    }
                }

                // no format line found
                if (!noFormatLineFound)
                {
                    return ReturnStatus.Failure;
                }
            }

            // read empty line to clear line feed
            if (!ReadLine(binaryStream, theLine))
            {
                // Consumes the blank line that ends the header block.
                return ReturnStatus.Failure;
            }

            // read resolution string, look for "-Y "
            int indexY;
            int indexX;

            string resolutionString = null;
            indexY = -1;

            // Skips lines until one contains "-Y "; a file without it fails only when ReadLine
            // fails.
            do
            {
                if (!ReadLine(binaryStream, theLine))
                {
                    return ReturnStatus.Failure;
                }

                resolutionString = new string(theLine, 0, cMaxCharsInHeaderLine);
                indexY = resolutionString.IndexOf(cLineResolutionBegin);
            } while (indexY == -1);

            indexX = resolutionString.IndexOf(cLineResolutionSecond);
            int strPos = resolutionString.IndexOf("\n");
            // Requires "-Y " before "+X ", and "+X " before the newline, each followed by at least
            // the 3-character tag. For "-Y 512 +X 768\n", height is "512 " and width is "768".
            if (indexX < indexY + 3 || strPos < indexX + 3)
            {
                return ReturnStatus.Failure;
            }

            string heightString = new string(theLine, indexY + 3, (indexX - (indexY + 3)));
            string widthString = new string(theLine, indexX + 3, (strPos - (indexX + 3)));

            // convert strings to numbers
            int parsedHeight;
            if (!int.TryParse(heightString, out parsedHeight))
            {
                return ReturnStatus.Failure;
            }

            int parsedWidth;
            if (!int.TryParse(widthString, out parsedWidth))
            {
                return ReturnStatus.Failure;
            }

            // Zero or negative sizes are rejected so later width*height products stay positive.
            if (parsedWidth <= 0 || parsedHeight <= 0)
            {
                return ReturnStatus.Failure;
            }

            // header valid flags ok
            header.valid = InfoFlags.RGBE_VALID_PROGRAMTYPE;

            width = parsedWidth;
            height = parsedHeight;

            // read header successful
            return ReturnStatus.Success;
        }

        /// Read the pixels of a rle compressed hdr picture.
        public static ReturnStatus ReadPixelsRLE(Stream binaryStream, IwVector4f[] data, int widthOfScanline, int numScanlines, out float maxIntensity)
        {
            maxIntensity = 0.0f;
            int[,] scanlineBuffer;

            // data must hold every pixel; the long product avoids int overflow.
            if (widthOfScanline <= 0 || numScanlines <= 0 || (long)widthOfScanline * numScanlines > data.Length)
            {
                return ReturnStatus.Failure;
            }

            int numScanlinesBytes = widthOfScanline * numScanlines;

            // Scanlines narrower than 8 or wider than 32767 cannot use new-style RLE and are read
            // flat. The ReadPixels result is ignored here.
            if (widthOfScanline < cMinRLELength || widthOfScanline > cMaxRLELength)
            {
                // run length encoding not supported, read old :(
                ReadPixels(binaryStream, numScanlinesBytes, data, 0);
            }
            else
            {
                /* read in each successive scanline */
                int scanLineIndex;
                int[] rgbeVector = new int[cNumChannelsInRgbe];

                for (scanLineIndex = 0; scanLineIndex < numScanlines; scanLineIndex++)
                {
                    // A scanline not starting with 2,2 and a blue byte below 128 is old-style
                    // data; the four bytes already read become the scanline's first pixel and the
                    // rest is read flat.
                    if (!ReadRGBE(binaryStream, rgbeVector) ||
                        rgbeVector[cRedChannel] != cRLEMarker ||
                        rgbeVector[cGreenChannel] != cRLEMarker ||
                        (rgbeVector[cBlueChannel] & cScanlineMask) != 0)
                    {
                        int start = scanLineIndex * widthOfScanline;
                        data[start].x = rgbeVector[cRedChannel];
                        data[start].y = rgbeVector[cGreenChannel];
                        data[start].z = rgbeVector[cBlueChannel];
                        data[start].w = rgbeVector[cExponent];

                        if (!ReadPixels(binaryStream, numScanlinesBytes - start - 1, data, start + 1))
                        {
                            return ReturnStatus.Failure;
                        }

                        break;
                    }

                    // The encoded width is blue*256 + exponent. For width 1024 the bytes are 4 and
                    // 0.
                    if (((rgbeVector[cBlueChannel] << 8) | (rgbeVector[cExponent])) != widthOfScanline)
                    {
                        // wrong scan width
                        return ReturnStatus.Failure;
                    }

                    // Holds channels as planes [channel, column], matching the encoded order of R,
                    // G, B, then E runs.
                    scanlineBuffer = new int[4, widthOfScanline];

                    if (ReadScanLine(binaryStream, widthOfScanline, scanlineBuffer) != ReturnStatus.Success)
                    {
                        return ReturnStatus.Failure;
                    }

                    // copy byte data to output
                    for (int counter = 0; counter < widthOfScanline; counter++)
                    {
                        IwVector4f pixel;
                        pixel.x = scanlineBuffer[0, counter];
                        pixel.y = scanlineBuffer[1, counter];
                        pixel.z = scanlineBuffer[2, counter];
                        pixel.w = scanlineBuffer[3, counter];
                        data[scanLineIndex * widthOfScanline + counter] = pixel;
                    }
                }
            }

            #region "Create the float image"

            // convert image to floating point
            double maxf = 0.0f;
            for (int imageIndex = 0; imageIndex < widthOfScanline * numScanlines; imageIndex++)
            {
                IwVector4f pixel;
                double fs;
                pixel = data[imageIndex];

                // Scale is 2^(E - 136), which is 2^(E-128) for the exponent and 1/256 for the
                // mantissa. For E=129 and mantissa 128, the value is 128 * 2^-7 = 1.0.
                fs = Math.Pow(2.0, (int)(pixel.w - (cConversionFactor + cMinRLELength)));

                pixel.x *= (float)fs;
                pixel.y *= (float)fs;
                pixel.z *= (float)fs;
                IwVector3d cvect = new IwVector3d(pixel.x, pixel.y, pixel.z);

                // maxIntensity is the largest decoded channel over the whole image, usable for
                // normalisation.
                maxf = Math.Max(maxf, cvect.MaxDimension);
                data[imageIndex] = pixel;
            }

            maxIntensity = (float)maxf;

            #endregion

            return ReturnStatus.Success;
        }

        /// Read two bytes from HDR file.
        public static void ReadTwoInts(Stream binaryStream, out int firstInt, out int secondInt)
        {
            // End of stream gives -1, which is stored as 255.
            byte x = ((byte)binaryStream.ReadByte());
            byte y = ((byte)binaryStream.ReadByte());

            firstInt = Convert.ToInt32(x);
            secondInt = Convert.ToInt32(y);
        }

        /// Read a single byte from HDR file.
        public static void ReadOneInt(Stream binaryStream, out int firstInt)
        {
            byte x = ((byte)binaryStream.ReadByte());

            firstInt = Convert.ToInt32(x);
        }

        /// Read a run-length encoded scanline.
        public static ReturnStatus ReadScanLine(Stream binaryStream, int widthOfScanLine, int[,] scanBuffer)
        {
            // Each channel of a scanline is encoded separately: a byte above 128 starts a run of
            // (byte-128) copies of the next byte, and a byte from 1 to 128 starts that many
            // literal bytes.
            int byteValue;   // value of the following byte
            int numberOfTimesToRepeat;
            int channelIndex;

            for (channelIndex = 0; channelIndex < 4; ++channelIndex)
            {
                int currentScanWidth = 0;
                while (currentScanWidth < widthOfScanLine)
                {
                    // read two bytes from scanline
                    int firstValue;   // first byte (byteValue > Threshold, repeat of byteValue)
                    int secondValue;   // second byte if firstValue > Threshold

                    ReadTwoInts(binaryStream, out firstValue, out secondValue);

                    if (firstValue > RLEThreshold)
                    {
                        // For example, 131 followed by 7 writes three 7s.
                        numberOfTimesToRepeat = firstValue - RLEThreshold;

                        // Zero-length runs and runs past the scanline width fail, which keeps
                        // writes inside scanBuffer.
                        if ((numberOfTimesToRepeat == 0) || (numberOfTimesToRepeat + currentScanWidth > widthOfScanLine))
                        {
                            // wrong segment length
                            return ReturnStatus.Failure;
                        }

                        while (numberOfTimesToRepeat-- > 0)
                        {
                            scanBuffer[channelIndex, currentScanWidth++] = secondValue;
                        }
                    }
                    else
                    {
                        // The second byte already read is the first literal, so only byteValue-1
                        // more bytes are read.
                        byteValue = firstValue;
                        if ((byteValue == 0) || (byteValue + currentScanWidth > widthOfScanLine))
                            return ReturnStatus.Failure;   // bad scanline data

                        scanBuffer[channelIndex, currentScanWidth++] = secondValue;
                        if (--byteValue > 0)
                        {
                            while (byteValue-- > 0)
                            {
                                ReadOneInt(binaryStream, out secondValue);
                                scanBuffer[channelIndex, currentScanWidth++] = secondValue;
                            }
                        }
                    }
                }
            }

            return ReturnStatus.Success;
        }
    }
}
