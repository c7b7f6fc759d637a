/*
 * Reads a Radiance RGBE image from a byte stream. ReadHeader is called first to consume the text
 * header and return the image size. ReadPixelsRLE then reads the pixel data that follows and turns
 * each pixel into floating-point colour. ReadLine, ReadRGBE, ReadPixels, ReadScanLine and the
 * small integer readers all read straight from the same stream, so the stream position carries the
 * parse state from one call to the next. Pixels travel as IwVector4f values: x, y and z hold the
 * colour mantissas and w the shared exponent until the final conversion.
 */
using System;

namespace Teltazo.SolidsSharp.Core
    {
    public partial class IwHDRIReader
        {
        public IwHDRIReader()
            {
            }



        /// <summary>
        /// Reads numberOfPixels flat four-byte pixels and stores them from rgbe[startIndex] onward.
        /// It returns false before reading anything if the array is null, if a count or start is
        /// negative, or if the pixels would run past the end of the array.
        /// </summary>
        static public bool ReadPixels(System.IO.Stream binaryStream, int numberOfPixels, IwVector4f[] rgbe, int startIndex)
            {
            if (rgbe == null || numberOfPixels < 0 || startIndex < 0 || (long)startIndex + numberOfPixels > rgbe.Length)
                return false;
            // The byte count is checked in long, so 600 million pixels (2.4 billion bytes) is
            // rejected instead of wrapping to a negative array size.
            if ((long)numberOfPixels * 4 > int.MaxValue)
                return false;
            int numberOfBytes = numberOfPixels * 4;  // R, G, B, and E
            byte[] array = new byte[numberOfBytes];
            int count = 0;
            do
                {
                array[count++] = (byte)binaryStream.ReadByte();
                if (count > numberOfBytes)
                    return false;
                } while (count != numberOfBytes);
            // The bytes are taken as interleaved: each pixel's R, G, B and E bytes lie together.
            // Pixel 1 takes bytes 4, 5, 6 and 7.
            for (int i = 0; i < numberOfPixels; i++)
                {
                // Each byte goes into its own component as an integer from 0 to 255; no scaling
                // happens here, because the exponent is applied later in ReadPixelsRLE.
                rgbe[i + startIndex].x = Convert.ToInt32(array[4 * i]);
                rgbe[i + startIndex].y = Convert.ToInt32(array[4 * i + 1]);
                rgbe[i + startIndex].z = Convert.ToInt32(array[4 * i + 2]);
                rgbe[i + startIndex].w = Convert.ToInt32(array[4 * i + 3]);
                }
            return true;
            }


        /// <summary>
        /// Reads exactly four bytes into rgbe[0..3] as integers from 0 to 255, so the caller must
        /// pass an array of at least four elements; ReadPixelsRLE uses it to fetch the four-byte
        /// header of each scanline.
        /// </summary>
        static public bool ReadRGBE(System.IO.Stream binaryStream, int[] rgbe)
            {
            int bytesRead = 4;
            byte[] array = new byte[bytesRead];
            int count = 0;
            do
                {
                array[count++] = (byte)binaryStream.ReadByte();
                if (count > bytesRead)
                    return false;
                } while (count != bytesRead);
            for (int i = 0; i < bytesRead; i++)
                rgbe[i] = Convert.ToInt32(array[i]);
            return true;
            }


        /// <summary>
        /// Reads bytes into a 128-byte buffer until a newline, then copies all 128 slots into
        /// charString, so the slots after the newline are zero characters. It returns false if no
        /// newline turns up within 128 bytes, and charString must hold at least 128 chars.
        /// </summary>
        static public bool ReadLine(System.IO.Stream binaryStream, char[] charString)
            {
            byte[] array = new byte[128];
            int count = 0;
            do
                {
                array[count++] = (byte)binaryStream.ReadByte();
                if (Convert.ToChar(array[count - 1]) == '\n')
                    break;
                } while (count < 128);

            if (Convert.ToChar(array[count - 1]) != '\n')
                return false;
            for (int i = 0; i < 128; i++)
                charString[i] = Convert.ToChar(array[i]);
            return true;
            }


        /// <summary>
        /// The first line must start with '#?', and the program-type text after it is copied into
        /// header. Lines are then skipped until one contains cFormatKeyword (at most 100 more), one
        /// further line is consumed, and lines are read until one contains cSizeXString. Any read
        /// or parse problem returns Failure, with width and height left at 0.
        /// </summary>
        static public ReturnStatus ReadHeader(System.IO.Stream binaryStream, out int width, out int height, out RgbeHeader header)
            {
            width = 0;
            height = 0;
            header = new RgbeHeader();
            char[] A = new char[128];
            if (!ReadLine(binaryStream, A))
                return ReturnStatus.Failure;
            if (A[0] != '#' || A[1] != '?')
                return ReturnStatus.Failure;

            // Copies the characters after the two-character signature until a zero char or
            // whitespace, stopping one short of the array so that the '\n' written after the loop
            // always fits.
            int I = 0;
            while (I < header.programtype.Length - 1)
                {
                if (A[I + 2] == 0 || Char.IsWhiteSpace(A[I + 2]))
                    break;
                header.programtype[I] = A[I + 2];
                I++;
                }
            header.programtype[I] = '\n';

            string bufferString = new string(A, 0, 128);
            // The first line may itself hold the keyword; otherwise up to 100 further lines are
            // searched, and the method gives up with Failure if none matches.
            if (!bufferString.Contains(cFormatKeyword))
                {
                bool bFound = false;
                for (int I1 = 0; I1 < 100; I1++)
                    {
                    if (!ReadLine(binaryStream, A))
                        return ReturnStatus.Failure;
                    bufferString = new string(A, 0, 128);
                    if (bufferString.Contains(cFormatKeyword))
                        {
                        bFound = true;
                        break;
                        }
                    }
                if (!bFound)
                    return ReturnStatus.Failure;
                }

            // Read the blank line.
            if (!ReadLine(binaryStream, A))
                return ReturnStatus.Failure;

            string sizeString = null;
            int xindex = -1;

            // Trying to se the x line that has the size.
            do
                {
                if (!ReadLine(binaryStream, A))
                    return ReturnStatus.Failure;
                sizeString = new string(A, 0, 128);
                xindex = sizeString.IndexOf(cSizeXString);
                } while (xindex == -1);

            // Get the size values that are in the string, x size, y size, and z size.
            int yindex = sizeString.IndexOf(cSizeYString);
            // Each number starts three characters past its marker and ends where the next marker
            // begins; e.g. with the X marker at 0 and the Y marker at 8, the first number is
            // characters 3 to 7. A missing marker (IndexOf gives -1) or one that sits too close
            // fails this test.
            if (yindex < xindex + 3)
                return ReturnStatus.Failure;
            string xString = new string(A, xindex + 3, yindex - (xindex + 3));
            // The third marker only bounds the second number; nothing after it is parsed.
            int zindex = sizeString.IndexOf(cSizeZString);
            if (zindex < yindex + 3)
                return ReturnStatus.Failure;
            string yString = new string(A, yindex + 3, zindex - (yindex + 3));

            int firstSize;
            int secondSize;
            if (!int.TryParse(xString, out firstSize))
                return ReturnStatus.Failure;
            if (!int.TryParse(yString, out secondSize))
                return ReturnStatus.Failure;
            // Both sizes must be positive, and their product, the pixel count that the caller
            // allocates for ReadPixelsRLE, must fit in an int.
            if (firstSize <= 0 || secondSize <= 0 || (long)firstSize * secondSize > int.MaxValue)
                return ReturnStatus.Failure;
            // Set the bits in the information flags.
            header.valid = InfoFlags.RGBE_VALID_PROGRAMTYPE;
            // The number after the first marker becomes height and the one after the second
            // becomes width; e.g. numbers 512 then 768 give height 512 and width 768.
            width = secondSize;
            height = firstSize;
            return ReturnStatus.Success;
            }


        /// <summary>
        /// Fills data with widthOfScanline × numScanlines pixels, converts them to floating point
        /// and reports the largest value seen in maxIntensity. data must already hold at least that
        /// many elements, and the width and height from ReadHeader are the expected arguments.
        /// </summary>
        static public ReturnStatus ReadPixelsRLE(System.IO.Stream binaryStream, IwVector4f[] data, int widthOfScanline, int numScanlines, out float maxIntensity)
            {
            maxIntensity = 0.0f;
            if (data == null || widthOfScanline < 0 || numScanlines < 0 || (long)widthOfScanline * numScanlines > data.Length)
                return ReturnStatus.Failure;
            // Widths under 8 or over 32767 are read as one block of flat four-byte pixels instead
            // of scanline by scanline.
            if (widthOfScanline < 8 || widthOfScanline > 32767)
                {
                bool a = ReadPixels(binaryStream, widthOfScanline * numScanlines, data, 0);
                } // drop through for uncorrelated colors
            else
                {
                int counter = 0;
                // if it is run length encoded
                int[] rgbe = new int[4];
                // Holds one scanline channel by channel, as ReadScanLine fills it: row 0 holds all
                // red mantissas, row 1 green, row 2 blue and row 3 the exponents.
                int[,] scanline_buffer = new int[4, widthOfScanline];
                for (; counter < numScanlines; counter++)
                    {
                    bool a = ReadRGBE(binaryStream, rgbe);
                    // A run-length scanline starts with bytes 2 and 2 followed by a width whose
                    // high bit is clear. Anything else means flat pixels, so these four bytes
                    // become the first pixel and the rest of the image is read flat.
                    if ((rgbe[0] != 2) || (rgbe[1] != 2) || ((rgbe[2] & 0x80) != 0))
                        {
                        /* this file is not run length encoded */
                        data[0].x = rgbe[0];
                        data[0].y = rgbe[1];
                        data[0].z = rgbe[2];
                        data[0].w = rgbe[3];
                        if (!ReadPixels(binaryStream, widthOfScanline * numScanlines - 1, data, 1))
                            return ReturnStatus.Failure;
                        return ReturnStatus.Success;
                        }
                    // The last two header bytes give the width, high byte first; e.g. width 1024
                    // is stored as 4 and 0, since 4 << 8 | 0 = 1024.
                    if ((rgbe[2] << 8 | rgbe[3]) != widthOfScanline)
                        {
                        return ReturnStatus.Failure;
                        }
                    if (ReadScanLine(binaryStream, widthOfScanline, scanline_buffer) != ReturnStatus.Success)
                        {
                        return ReturnStatus.Failure;
                        }
                    // Interleaves the four channel rows back into one pixel per column and places
                    // them in row counter of the flat data array.
                    for (int j = 0; j < widthOfScanline; j++)
                        {
                        IwVector4f temp = new IwVector4f();
                        temp.x = scanline_buffer[0, j];
                        temp.y = scanline_buffer[1, j];
                        temp.z = scanline_buffer[2, j];
                        temp.w = scanline_buffer[3, j];
                        data[counter * widthOfScanline + j] = temp;
                        }
                    } // for counter = 0 to number_of_scanlines - 1
                } // else it is run length encoded
            double m_Max_intensity = 0.0;
            #region convert_to_floating the rgb into floating point
            for (int j = 0; j < widthOfScanline * numScanlines; j++)
                {
                IwVector4f temp = data[j];
                // The scale factor is 2^(e − 136), that is 2^(e − 128) divided by 256, which turns
                // the 0–255 mantissas into real values; e.g. exponent 129 gives 2^−7, so mantissa
                // 128 becomes 1.0. The w component keeps the raw exponent.
                float f = (float)(1.0 * Math.Pow(2.0, (int)(temp.w - 128.0 - 8.0)));
                temp.x = temp.x * f;
                temp.y = temp.y * f;
                temp.z = temp.z * f;
                IwVector3d m_intTemp = new IwVector3d(temp.x, temp.y, temp.z);
                // Tracks the largest MaxDimension of any converted colour; it starts at 0, so an
                // empty image reports 0.
                m_Max_intensity = Math.Max(m_Max_intensity, m_intTemp.MaxDimension);
                data[j] = temp;
                }
            maxIntensity = (float)m_Max_intensity;
            #endregion
            return ReturnStatus.Success;
            }


        /// <summary>
        /// Reads two bytes in order as integers; ReadScanLine treats them as a count byte followed
        /// by a value byte.
        /// </summary>
        static public void ReadTwoInts(System.IO.Stream binaryStream, out int firstInt, out int secondInt)
            {
            byte a;
            byte b;

            a = (byte)binaryStream.ReadByte();
            b = (byte)binaryStream.ReadByte();

            firstInt = Convert.ToInt32(a);
            secondInt = Convert.ToInt32(b);
            return;
            }
        static public void ReadOneInt(System.IO.Stream binaryStream, out int firstInt)
            {
            byte a;
            a = (byte)binaryStream.ReadByte();

            firstInt = Convert.ToInt32(a);
            return;
            }

        /// <summary>
        /// Decodes one run-length scanline into scanBuffer, one channel after another for all four
        /// channels. A count above 128 means a run, and the next byte repeats count − 128 times;
        /// otherwise it starts a literal of count bytes. E.g. 130, 7 gives 7, 7, and 3, 10, 11, 12
        /// gives 10, 11, 12. A zero length, or one that runs past the width, returns Failure.
        /// </summary>
        static public ReturnStatus ReadScanLine(System.IO.Stream binaryStream, int widthOfScanLine, int[,] scanBuffer)
            {
            int i = 0;
            int j = 0;
            int code, val;

            for (i = 0; i < 4; i++)
                {
                j = 0;
                while (j < widthOfScanLine)
                    {
                    ReadTwoInts(binaryStream, out code, out val);
                    if (code > 128)
                        { // A run
                        code -= 128;
                        if (code == 0 || code + j > widthOfScanLine)
                            {
                            return ReturnStatus.Failure;
                            }
                        while (code-- > 0)
                            scanBuffer[i, j++] = val;
                        }
                    else
                        { // A non-run
                        int tempCode = code;
                        if (tempCode == 0 || tempCode + j > widthOfScanLine)
                            {
                            return ReturnStatus.Failure;
                            }
                        // The first byte of the literal was already read together with the count,
                        // so only count − 1 more are fetched one at a time.
                        scanBuffer[i, j++] = val;
                        tempCode--;
                        while (tempCode-- > 0)
                            {
                            ReadOneInt(binaryStream, out val);
                            scanBuffer[i, j++] = val;
                            }
                        }
                    }
                }
            return ReturnStatus.Success;
            }
        }
    }
