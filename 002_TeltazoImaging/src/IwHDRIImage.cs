/*
 * Loads a high-dynamic-range environment image from a Radiance .hdr or OpenEXR file into a
 * row-major float pixel array, then derives display and lighting data from it. ReadFile picks the
 * reader by file extension, and Initialize then computes the maximum, mean and standard deviation
 * of each pixel's r+g+b sum. The mean normalizes every radiance lookup made through
 * GetRadiancePixel. CreateSpecularMap tone-maps the full image, while CreateDiffuseMap shrinks a
 * copy by 2x2 box averaging, blurs it and turns it grey; each stores a float buffer and an
 * SKBitmap. Several setters rebuild these maps immediately while Notifications is true, so pixels
 * should be loaded before those settings change.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Teltazo.SolidsSharp.Core;
using SkiaSharp;
using TinyEXR;

namespace Teltazo.Imaging
{
    /// <summary>
    /// The pixel buffers, the bitmaps and the diffuse file names are NonSerialized, so binary
    /// serialization keeps only the settings and the source path, and pixels have to be read again
    /// with ReadFile afterwards.
    /// </summary>
    [Serializable]
    public class IwHDRIImage
    {

        /// <summary>
        /// Backing values for MapRotation and MapTilt; their setters pass new values through
        /// IwMath.SnapAndTruncate with no range limit.
        /// </summary>
        private double m_mapRotation;
        private double m_mapTilt;
        /// <summary>
        /// Source radiance in row-major order: column x of scanline y sits at index y *
        /// WidthOfScanLine + x. The w channel holds alpha from EXR files and 1 from SetPixel.
        /// </summary>
        [NonSerialized]
        public IwVector4f[] ImageData;

        /// <summary>
        /// Eight-bit bitmap built by CreateSpecularMap from the full-resolution, tone-mapped image.
        /// </summary>
        [NonSerialized]
        public SKBitmap SpecularMap;

        /// <summary>
        /// Grey bitmap built by CreateDiffuseMap at the reduced size held in DiffuseRadianceWidth
        /// and DiffuseRadianceHeight.
        /// </summary>
        [NonSerialized]
        public SKBitmap DiffuseMap;

        /// <summary>
        /// Path read by ReadFile, which overwrites it with the bundled fallback path when the named
        /// file does not exist.
        /// </summary>
        public string HDRIFIleName { get; set; }

        /// <summary>
        /// The field: target puts NonSerialized on the auto-property's backing field, because the
        /// attribute cannot be applied to a property itself.
        /// </summary>
        [field: NonSerialized]
        public string DiffuseHDRFileName { get; set; }

        [field: NonSerialized]
        public string DiffuseMapFileName { get; set; }

        private System.Drawing.Color m_materialColor = System.Drawing.Color.Beige;
        public System.Drawing.Color MaterialColor
        {
            get
            {
                return m_materialColor;
            }
            set
            {
                m_materialColor = value;
            }
        }

        /// <summary>
        /// Number of halvings CreateDiffuseMap applies on top of those needed to bring the width to
        /// 1024 or less, so each step up halves both sides of the diffuse map again.
        /// </summary>
        private int m_diffuseSpread = 2;

        public int DiffuseSpread
        {
            get
            {
                return m_diffuseSpread;
            }
            set
            {
                // Equal values return early, so the costly rebuild runs only on a real change. No
                // clamp is applied here; a negative spread can cancel the width-driven halvings,
                // in which case CreateDiffuseMap works on a full-size copy.
                if (value != m_diffuseSpread)
                {
                    m_diffuseSpread = value;
                    // Setting Notifications to false lets a caller change several settings and
                    // rebuild once; until then the maps keep reflecting the old values.
                    if (Notifications)
                    {
                        CreateDiffuseMap();
                    }
                }
            }
        }

        /// <summary>
        /// Passed as the exposure argument of GetRadiancePixel when the diffuse map is built.
        /// </summary>
        private double m_diffuseStrength = 1.0d;

        public double DiffuseStrength
        {
            get
            {
                return m_diffuseStrength;
            }
            set
            {
                // This setter does not rebuild the diffuse map; a new strength takes effect at the
                // next CreateDiffuseMap call.
                if (value != m_diffuseStrength)
                {
                    m_diffuseStrength = IwMath.SnapAndTruncate(value);
                    // Negative results clamp to zero, and a strength of zero turns every diffuse
                    // pixel black because zero raised to any positive power stays zero.
                    if (m_diffuseStrength < 0) m_diffuseStrength = 0;
                }
            }
        }

        /// <summary>
        /// GetRadiancePixel raises values to 1 / gamma, so the default 2.2 lifts mid tones.
        /// </summary>
        private double m_diffuseGamma = 2.2;

        public double DiffuseGamma
        {
            get
            {
                return m_diffuseGamma;
            }
            set
            {
                if (value != m_diffuseGamma)
                {
                    m_diffuseGamma = IwMath.SnapAndTruncate(value);
                    // A gamma of zero is stored as is, but GetRadiancePixel treats any
                    // non-positive gamma as 1.
                    if (m_diffuseGamma < 0) m_diffuseGamma = 0;
                    if (Notifications)
                    {
                        CreateDiffuseMap();
                    }
                }
            }
        }

        private double m_diffuseRough = 0.1d;

        /// <summary>
        /// The three Obsolete properties share the snap-and-clamp setter pattern, but none of them
        /// starts a map rebuild.
        /// </summary>
        [Obsolete("Viewport diffuse roughness is controlled by IwMaterialDefinition.RoughnessFactor.")]
        public double DiffuseRough
        {
            get
            {
                return m_diffuseRough;
            }
            set
            {
                if (value != m_diffuseRough)
                {
                    m_diffuseRough = IwMath.SnapAndTruncate(value);
                    if (m_diffuseRough < 0) m_diffuseRough = 0;
                }
            }
        }

        private double m_specularRough = 0.1d;

        [Obsolete("Viewport specular roughness is controlled by IwMaterialDefinition.RoughnessFactor.")]
        public double SpecularRough
        {
            get
            {
                return m_specularRough;
            }
            set
            {
                if (value != m_specularRough)
                {
                    m_specularRough = IwMath.SnapAndTruncate(value);
                    if (m_specularRough < 0) m_specularRough = 0;
                }
            }
        }

        private double m_specularStrength = 1.0d;

        [Obsolete("Viewport specular strength is controlled by IwMaterialDefinition.SpecularFactor.")]
        public double SpecularStrength
        {
            get
            {
                return m_specularStrength;
            }
            set
            {
                if (value != m_specularStrength)
                {
                    m_specularStrength = IwMath.SnapAndTruncate(value);
                    if (m_specularStrength < 0) m_specularStrength = 0;
                }
            }
        }


        /// <summary>
        /// CreateSpecularMap multiplies this by 0.2 before use, so the default 1 gives an effective
        /// exposure of 0.2.
        /// </summary>
        private double m_specularExposure = 1.0d;
        public double SpecularExposure
        {
            get
            {
                return m_specularExposure;
            }
            set
            {
                if (value != m_specularExposure)
                {
                    m_specularExposure = IwMath.SnapAndTruncate(value);
                    if (m_specularExposure < 0) m_specularExposure = 0;
                    if (Notifications)
                    {
                        CreateSpecularMap();
                    }
                }
            }
        }

        /// <summary>
        /// The default of 1 leaves the mean-normalized values linear in the specular map.
        /// </summary>
        private double m_specularGamma = 1.0d;

        public double SpecularGamma
        {
            get
            {
                return m_specularGamma;
            }
            set
            {
                if (value != m_specularGamma)
                {
                    m_specularGamma = IwMath.SnapAndTruncate(value);
                    if (m_specularGamma < 0) m_specularGamma = 0;
                    if (Notifications)
                    {
                        CreateSpecularMap();
                    }
                }
            }
        }

        /// <summary>
        /// View rotations are stored exactly as given, without the snapping used for MapRotation
        /// and MapTilt.
        /// </summary>
        public double ViewXRotRad { get; set; }

        public double ViewYRotRad { get; set; }

        public double ViewZRotRad { get; set; }

        public double MapRotation
        {
            get
            {
                return m_mapRotation;
            }
            set
            {
                if (value != m_mapRotation)
                {
                    m_mapRotation = IwMath.SnapAndTruncate(value);
                }
            }
        }

        public double MapTilt
        {
            get
            {
                return m_mapTilt;
            }
            set
            {
                if (value != m_mapTilt)
                {
                    m_mapTilt = IwMath.SnapAndTruncate(value);
                }
            }
        }

        /// <summary>
        /// The setter clamps to 0..8, so 12 becomes 8 and -3 becomes 0.
        /// </summary>
        private int m_quality = 2;
        public int Quality
        {
            get
            {
                return m_quality;
            }
            set
            {
                if (value != m_quality)
                {
                    m_quality = value;
                    if (m_quality > 8) m_quality = 8;
                    if (m_quality < 0) m_quality = 0;
                }
            }
        }

        /// <summary>
        /// Together with NumberOfScanlines this defines the layout that every index formula in the
        /// class assumes.
        /// </summary>
        public int WidthOfScanLine { get; set; }
        public int NumberOfScanlines { get; set; }
        /// <summary>
        /// Largest per-pixel r+g+b found by Initialize. It is merged with the value already held,
        /// so it starts from zero only on a fresh instance.
        /// </summary>
        private float MaxIntensity { get; set; }

        /// <summary>
        /// XmlIgnore keeps XmlSerializer from writing these derived buffers.
        /// </summary>
        [XmlIgnore]
        [field: NonSerialized]
        public IwVector4f[] SpecularRadiance { get; private set; }

        /// <summary>
        /// Grey diffuse values at DiffuseRadianceWidth by DiffuseRadianceHeight, smaller than the
        /// source whenever any downsampling took place.
        /// </summary>
        [XmlIgnore]
        [field: NonSerialized]
        public IwVector4f[] DiffuseRadiance { get; private set; }

        [XmlIgnore]
        [field: NonSerialized]
        public int DiffuseRadianceWidth { get; private set; }

        [XmlIgnore]
        [field: NonSerialized]
        public int DiffuseRadianceHeight { get; private set; }

        /// <summary>
        /// Mean of the r+g+b sum per pixel, not per channel. GetRadiancePixel divides each channel
        /// by it, so a pixel of (0.5, 0.5, 0.5) in an image whose mean is 1.5 becomes about 0.333
        /// per channel before exposure.
        /// </summary>
        private float MeanIntensity { get; set; }
        /// <summary>
        /// Population standard deviation of the r+g+b sums, divided by the pixel count.
        /// </summary>
        private float StandardDeviation { get; set; }

        public bool Notifications { get; set; } = true;

        /// <summary>
        /// Copies the dimensions, the pixels into a new array, and MaxIntensity. MeanIntensity and
        /// StandardDeviation stay zero, which is why CreateDiffuseMap calls Initialize on such a
        /// copy before reading its radiance.
        /// </summary>
        public IwHDRIImage(IwHDRIImage original)
        {
            ImageData = new IwVector4f[original.ImageData.Length];
            NumberOfScanlines = original.NumberOfScanlines;
            WidthOfScanLine = original.WidthOfScanLine;
            for (int i = 0; i < original.ImageData.Length; i++)
            {
                ImageData[i] = original.ImageData[i];
            }
            MaxIntensity = original.MaxIntensity;
        }

        /// <summary>
        /// Stores only the path; no file is touched until ReadFile.
        /// </summary>
        public IwHDRIImage(string fileName)
        {
            HDRIFIleName = fileName;
        }

        public void ReadFile()
        {
            // A missing file is replaced by a fixed image under PowerSurfaceExtraFiles/HDRI beside
            // the executing assembly, or under the app base directory when the assembly location
            // has no directory.
            if (!File.Exists(HDRIFIleName))
            {
                string exePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory;
                HDRIFIleName = Path.Combine(exePath, "PowerSurfaceExtraFiles", "HDRI", "hdre_111.hdr");
                if (!File.Exists(HDRIFIleName))
                {
                    // When the fallback is missing too, nothing is read and ImageData and the
                    // statistics keep their earlier values.
                    return;
                }
            }

            var extension = Path.GetExtension(HDRIFIleName);
            // Only a .exr extension, in any letter case, selects the OpenEXR reader; every other
            // extension is decoded as Radiance RGBE.
            if (extension.Equals(".exr", StringComparison.OrdinalIgnoreCase))
            {
                ReadOpenExrFile();
            }
            else
            {
                ReadRadianceHdrFile();
            }
            // The statistics are recomputed after every read because GetRadiancePixel depends on
            // MeanIntensity.
            Initialize();
        }

        private void ReadRadianceHdrFile()
        {
            using (Stream s = File.OpenRead(HDRIFIleName))
            {
                // Reads the header and leaves the stream at the pixel data for ReadPixelsRLE; the
                // parsed RgbeHeader is not used further here.
                IwHDRIReader.ReadHeader(s, out int ssx, out int sy, out RgbeHeader rgbeHeader);
                if (ssx <= 0 || sy <= 0)
                {
                    throw new InvalidDataException($"Radiance environment file '{HDRIFIleName}' has invalid dimensions {ssx}x{sy}.");
                }

                int pixelCount;
                try
                {
                    // checked turns an int overflow of width * height into an exception. For
                    // example, 50000 by 50000 exceeds int.MaxValue and would otherwise produce a
                    // wrapped size.
                    pixelCount = checked(ssx * sy);
                }
                catch (OverflowException)
                {
                    throw new InvalidDataException($"Radiance environment file '{HDRIFIleName}' has dimensions {ssx}x{sy} that are too large.");
                }

                var data = new IwVector4f[pixelCount];
                IwHDRIReader.ReadPixelsRLE(s, data, ssx, sy, out _);
                // Dimensions and data are assigned only after decoding finishes, so an exception
                // leaves the previous image in place.
                WidthOfScanLine = ssx;
                NumberOfScanlines = sy;
                ImageData = data;
            }
        }

        private void ReadOpenExrFile()
        {
            // TinyEXR returns interleaved float RGBA, with four values per pixel in row order.
            var result = Exr.LoadEXR(HDRIFIleName, out var rgba, out var width, out var height);
            if (result != ResultCode.Success || rgba == null || width <= 0 || height <= 0)
            {
                throw new InvalidDataException($"Unable to read OpenEXR environment file '{HDRIFIleName}': {result}.");
            }

            var pixelCount = checked(width * height);
            // Checks that the buffer holds at least pixelCount * 4 floats, so the copy loop cannot
            // index past its end.
            if (rgba.Length < checked(pixelCount * 4))
            {
                throw new InvalidDataException($"OpenEXR environment file '{HDRIFIleName}' returned incomplete pixel data.");
            }

            var data = new IwVector4f[pixelCount];
            for (int i = 0, rgbaIndex = 0; i < pixelCount; i++, rgbaIndex += 4)
            {
                data[i] = new IwVector4f(
                    rgba[rgbaIndex],
                    rgba[rgbaIndex + 1],
                    rgba[rgbaIndex + 2],
                    rgba[rgbaIndex + 3]);
            }

            WidthOfScanLine = width;
            NumberOfScanlines = height;
            ImageData = data;
        }

        public void WriteHdrFile(string fileName)
        {
            IwHDRIWriter.WriteFile(fileName, WidthOfScanLine, NumberOfScanlines, ImageData);
        }

        /// <summary>
        /// CreateDiffuseMap has to run first. Any missing folders are created, and the bitmap is
        /// written as PNG.
        /// </summary>
        public void WriteDiffuseMapFile(string fileName)
        {
            if (DiffuseMap is null)
            {
                throw new InvalidOperationException("The diffuse map has not been created.");
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException("A diffuse-map file name is required.", nameof(fileName));
            }

            var outputPath = Path.GetFullPath(fileName);
            // GetDirectoryName can return null or an empty string for a root path, so
            // CreateDirectory is only called with a real folder.
            var outputDirectory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrWhiteSpace(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            ViewportBitmapCodec.SavePng(DiffuseMap, outputPath);
        }

        /// <summary>
        /// Two passes are needed because the standard deviation uses the mean found in the first
        /// pass.
        /// </summary>
        public void Initialize()
        {
            double totalIntensity = 0;
            // An image with no scanlines returns early, keeping the earlier statistics and
            // avoiding the divisions by zero below.
            if (NumberOfScanlines == 0) return;
            int num_cores = Environment.ProcessorCount;
            // Scanlines are split into chunks of about NumberOfScanlines / ProcessorCount rows,
            // with a minimum of 1; for example, 1024 rows on 8 cores gives chunks of 128.
            var rangePartitioner = System.Collections.Concurrent.Partitioner.Create(0, NumberOfScanlines, Math.Max(1, NumberOfScanlines / num_cores));

            System.Threading.Tasks.Parallel.ForEach(
                rangePartitioner,
                (range) =>
                {
                    // Each chunk sums locally and merges once under the lock, so threads do not
                    // contend for every pixel.
                    double totalIntensity1 = 0;
                    double maxIntensity1 = 0;
                    for (int i = range.Item1, end = range.Item2; i < end; i++)
                    {
                        for (int j = 0; j < WidthOfScanLine; j++)
                        {
                            IwVector3f pixel = GetFullColorPixel(j, i);
                            var intensity = pixel.x + pixel.y + pixel.z;
                            maxIntensity1 = Math.Max(maxIntensity1, intensity);
                            totalIntensity1 += intensity;
                        }
                    }
                    lock (this)
                    {
                        MaxIntensity = (float)Math.Max(MaxIntensity, maxIntensity1);
                        totalIntensity += totalIntensity1;
                    }
                });

            // Divides by WidthOfScanLine * NumberOfScanlines, giving the mean r+g+b per pixel.
            MeanIntensity = (float)(totalIntensity / (NumberOfScanlines * WidthOfScanLine));
            double deviationTotal = 0;
            System.Threading.Tasks.Parallel.ForEach(
                rangePartitioner,
                (range) =>
                {
                    double deviationTotal1 = 0;
                    for (int i = range.Item1, end = range.Item2; i < end; i++)
                    {
                        for (int j = 0; j < WidthOfScanLine; j++)
                        {
                            IwVector3f pixel = GetFullColorPixel(j, i);
                            double val = MeanIntensity - pixel.x - pixel.y - pixel.z;
                            val = val * val;
                            deviationTotal1 += val;
                        }

                    }
                    lock (this)
                    {
                        deviationTotal += deviationTotal1;
                    }
                });

            StandardDeviation = (float)Math.Sqrt(deviationTotal / (NumberOfScanlines * WidthOfScanLine));
        }

        /// <summary>
        /// Uses the given array without copying it and computes statistics immediately, so data has
        /// to hold width * numberOfScanlines pixels.
        /// </summary>
        public IwHDRIImage(int width, int numberOfScanlines, IwVector4f[] data)
        {
            WidthOfScanLine = width;
            NumberOfScanlines = numberOfScanlines;
            ImageData = data;
            Initialize();
        }

        /// <summary>
        /// Wraps out-of-range coordinates so the image tiles in both directions. With width 512,
        /// column -1 becomes 511 and column 513 becomes 1. Each loop runs once per full width or
        /// height of offset.
        /// </summary>
        public IwVector4f GetPixelWithWrap(int pixel, int scanline)
        {

            while (pixel < 0)
            {
                pixel += WidthOfScanLine;
            }
            while (pixel >= WidthOfScanLine)
            {
                pixel -= WidthOfScanLine;
            }
            while (scanline < 0)
            {
                scanline += NumberOfScanlines;
            }
            while (scanline >= NumberOfScanlines)
            {
                scanline -= NumberOfScanlines;
            }
            IwVector4f pix = GetPixel(pixel, scanline);
            return pix;
        }

        /// <summary>
        /// Wrapping uses this image's own dimensions while indexing uses width, so data must have
        /// this image's size. BlurrImage passes ImageData with WidthOfScanLine.
        /// </summary>
        public IwVector4f GetPixelWithWrap(int pixel, int scanline, int width, IwVector4f[] data)
        {

            while (pixel < 0)
            {
                pixel += WidthOfScanLine;
            }
            while (pixel >= WidthOfScanLine)
            {
                pixel -= WidthOfScanLine;
            }
            while (scanline < 0)
            {
                scanline += NumberOfScanlines;
            }
            while (scanline >= NumberOfScanlines)
            {
                scanline -= NumberOfScanlines;
            }
            IwVector4f pix = GetPixelWithData(pixel, scanline, width, data);
            return pix;
        }

        public void SetPixel(int pixel, int scanline, IwVector3f newPoint)
        {
            // Alpha is always set to 1.
            ImageData[scanline * WidthOfScanLine + pixel] = new IwVector4f(newPoint.x, newPoint.y, newPoint.z, 1);
        }

        public IwVector4f GetPixel(int pixel, int scanline)
        {
            IwVector4f rgb4 = ImageData[scanline * WidthOfScanLine + pixel];
            return rgb4;
        }

        public IwVector4f GetPixelWithData(int pixel, int scanline, int width, IwVector4f[] data)
        {
            IwVector4f rgb4 = data[scanline * width + pixel];
            return rgb4;
        }

        public void SetPixelWithData(IwVector4f newPixel, int pixel, int scanline, int width, IwVector4f[] data)
        {
            data[scanline * width + pixel] = newPixel;
        }
        /// <summary>
        /// Adds to the existing value instead of replacing it; DownSampleImage relies on this to
        /// sum four source pixels into one target pixel.
        /// </summary>
        public void AddPixelWithData(IwVector4f newPixel, int pixel, int scanline, int width, IwVector4f[] data)
        {
            data[scanline * width + pixel] += newPixel;
        }

        /// <summary>
        /// Halves both sides numDownSamples times with a 2x2 box average. Integer halving drops an
        /// odd last column or row, so 1025 wide becomes 512. data is read with this image's
        /// dimensions, and the result is a new image whose constructor computes its statistics.
        /// </summary>
        public IwHDRIImage DownSampleImage(int numDownSamples, IwVector4f[] data)
        {
            IwVector4f[] currentData = data;
            IwVector4f[]? ds = null;
            int wid = WidthOfScanLine, numScanlines = NumberOfScanlines;
            int newWid = wid, newHei = numScanlines;

            for (int n = 0; n < numDownSamples; n++)
            {
                newWid = wid / 2;
                newHei = numScanlines / 2;
                // Each level gets a fresh zero-filled array, which the accumulation below needs.
                ds = new IwVector4f[newWid * newHei];
                int num_cores = Environment.ProcessorCount;
                // Chunks cover source columns; the chunk size is even, so no boundary splits a
                // column pair and each target pixel is written by one chunk only.
                var rangePartitioner = System.Collections.Concurrent.Partitioner.Create(0, newWid * 2, Math.Max(1, newWid / num_cores) * 2);
                System.Threading.Tasks.Parallel.ForEach(
                    rangePartitioner,
                    (range) =>
                    {
                        for (int i = range.Item1, end = range.Item2; i < end; i++)
                        {
                            for (int j = 0; j < newHei * 2; j++)
                            {
                                IwVector4f pix4 = GetPixelWithData(i, j, wid, currentData);
                                // Each of the four source pixels adds a quarter, so the target
                                // ends up holding their average.
                                AddPixelWithData(pix4 / 4, i / 2, j / 2, newWid, ds);

                            }
                        }
                    });

                // The next level reads from this level's output.
                currentData = ds;
                wid = newWid;
                numScanlines = newHei;
            }
            return new IwHDRIImage(newWid, newHei, ds);
        }

        /// <summary>
        /// Averages each pixel with every neighbour whose offset distance plus 0.5 is below the
        /// radius, wrapping at the edges. For radius 5 this keeps offsets closer than 4.5, a rough
        /// disc inside the 11x11 square. The method returns a new array and leaves ImageData
        /// unchanged.
        /// </summary>
        public IwVector4f[] BlurrImage(int radiusOfSample)
        {
            IwVector4f[] newData = new IwVector4f[ImageData.Length];
            double maxRadius = radiusOfSample * 1.0;
            for (int i = 0; i < WidthOfScanLine; i++)
            {
                for (int j = 0; j < NumberOfScanlines; j++)
                {
                    var newColor = new IwVector4f(0, 0, 0, 0);
                    int count = 0;
                    for (int k = -radiusOfSample; k <= radiusOfSample; k++)
                    {
                        for (int m = -radiusOfSample; m <= radiusOfSample; m++)
                        {
                            var x = k * 1.0;
                            var y = m * 1.0;
                            var dist = Math.Sqrt(x * x + y * y);
                            if (dist + 0.5 < maxRadius)
                            {
                                count++;
                                newColor += GetPixelWithWrap(i + k, j + m, WidthOfScanLine, ImageData);
                            }
                        }
                    }
                    // count is the same for every pixel, because the disc mask does not depend on
                    // position.
                    newColor /= count;
                    SetPixelWithData(newColor, i, j, WidthOfScanLine, newData);
                }
            }
            return newData;
        }

        public IwVector3f GetFullColorPixel(int pixel, int scanline)
        {
            var rgb4 = GetPixel(pixel, scanline);
            return new IwVector3f(rgb4.x, rgb4.y, rgb4.z);
        }

        public IwVector3f GetFullColorPixelWithData(int pixel, int scanline, int width, IwVector4f[] data)
        {
            var rgb4 = GetPixelWithData(pixel, scanline, width, data);
            return new IwVector3f(rgb4.x, rgb4.y, rgb4.z);
        }

        /// <summary>
        /// Builds the specular data at full resolution, keeping unclamped floats in
        /// SpecularRadiance and clamped 8-bit colour in SpecularMap.
        /// </summary>
        public void CreateSpecularMap()
        {

            IwVector4f[] specData = new IwVector4f[ImageData.Length];
            int num_cores = Environment.ProcessorCount;
            var rangePartitioner = System.Collections.Concurrent.Partitioner.Create(0, NumberOfScanlines, Math.Max(1, NumberOfScanlines / num_cores));
            System.Threading.Tasks.Parallel.ForEach(
                rangePartitioner,
                (range) =>
                {
                    for (int j = range.Item1, end = range.Item2; j < end; j++)
                    {
                        for (int pixel = 0; pixel < WidthOfScanLine; pixel++)
                        {
                            // Rows are processed in parallel chunks. Each pixel is written only by
                            // the chunk that owns its row, so specData needs no lock.
                            var pix = GetRadiancePixel(pixel, j, (float)SpecularExposure * 0.2f, (float)SpecularGamma);
                            var col1 = new IwVector4f(pix.x, pix.y, pix.z, 1);
                            SetPixelWithData(col1, pixel, j, WidthOfScanLine, specData);
                        }
                    }
                });

            SpecularMap = CreateBitmap(specData);
            SpecularRadiance = specData;
        }

        public void CreateDiffuseMap()
        {
            int numDownSamples = 0;
            int width = WidthOfScanLine;
            // Counts the halvings needed to bring the width to 1024 or less; 4096 takes two (4096
            // to 2048 to 1024). With the default DiffuseSpread of 2 the total is four, and the map
            // ends up 256 wide.
            while (width > 1024)
            {
                width /= 2;
                numDownSamples++;
            }

            IwHDRIImage data;
            // DownSampleImage is called only with a positive count. Otherwise a full copy is used,
            // and Initialize on the copy supplies the mean that GetRadiancePixel divides by.
            if (DiffuseSpread + numDownSamples > 0)
            {
                data = DownSampleImage(DiffuseSpread + numDownSamples, ImageData);
            }
            else
            {
                data = new IwHDRIImage(this);
                data.Initialize();
            }

            // The blur runs after downsampling, so its fixed radius of 5 pixels spans a larger
            // share of the panorama at smaller sizes.
            var newData = data.BlurrImage(5);
            data.ImageData = newData;

            var newData1 = new IwVector4f[data.ImageData.Length];
            for (int j = 0; j < data.NumberOfScanlines; j++)
            {
                for (int i = 0; i < data.WidthOfScanLine; i++)
                {
                    // Normalizes by data's own mean, which was computed before the blur by the
                    // downsampled image's constructor or by the Initialize call above.
                    var rgb3 = data.GetRadiancePixel(i, j, (float)DiffuseStrength, (float)DiffuseGamma);
                    // The largest of the three channels, not their average, becomes the grey
                    // level.
                    var avgCol = Math.Max(rgb3.x, Math.Max(rgb3.y, rgb3.z));
                    var col4 = new IwVector4f(avgCol, avgCol, avgCol, 1);
                    data.SetPixelWithData(col4, i, j, data.WidthOfScanLine, newData1);
                }
            }
            data.ImageData = newData1;
            // CreateBitmap is called on data so that its width and height match the reduced
            // buffer.
            DiffuseMap = data.CreateBitmap(data.ImageData);
            DiffuseRadiance = newData1;
            DiffuseRadianceWidth = data.WidthOfScanLine;
            DiffuseRadianceHeight = data.NumberOfScanlines;
        }

        /// <summary>
        ///   Apply exposure and a gamma
        /// </summary>
        public void ToneMap(double exposure, double gamma)
        {
            // Overwrites ImageData in place. Each channel is raised to 1 / gamma and then mapped
            // through 1 - exp(-x * exposure); for example, x = 1 with exposure 1 gives about
            // 0.632. The statistics are not recomputed afterwards.
            for (int j = 0; j < NumberOfScanlines; j++)
            {
                for (int i = 0; i < WidthOfScanLine; i++)
                {
                    var pix = GetPixel(i, j);//Radiance
                    IwVector3d col = new IwVector3d(pix.x, pix.y, pix.z);
                    //Apply Gamma
                    col.x = Math.Pow(col.x, 1 / gamma);
                    col.y = Math.Pow(col.y, 1 / gamma);
                    col.z = Math.Pow(col.z, 1 / gamma);
                    col.x = 1 - Math.Exp(-col.x * exposure);
                    col.y = 1 - Math.Exp(-col.y * exposure);
                    col.z = 1 - Math.Exp(-col.z * exposure);
                    var newPix = new IwVector3f((float)col.x, (float)col.y, (float)col.z);
                    if (newPix.x > 1)
                    {
                        newPix.x = 1;
                    }
                    if (newPix.y > 1)
                    {
                        newPix.y = 1;
                    }
                    if (newPix.z > 1)
                    {
                        newPix.z = 1;
                    }
                    SetPixel(i, j, newPix);
                }
            }
        }

        /// <summary>
        /// Returns the pixel with exposure and gamma applied, clamped to 1.
        /// </summary>
        public IwVector3f GetToneMappedPixel(int pixel, int scanline, float exposure = 1, float gamma = 1)
        {
            // Only the upper bound is clamped here, because GetRadiancePixel already returns
            // non-negative values.
            var mappedPixel = GetRadiancePixel(pixel, scanline, exposure, gamma);
            mappedPixel.x = Math.Min(mappedPixel.x, 1f);
            mappedPixel.y = Math.Min(mappedPixel.y, 1f);
            mappedPixel.z = Math.Min(mappedPixel.z, 1f);
            return mappedPixel;
        }

        /// <summary>
        /// Divides each channel by MeanIntensity, scales it by exposure and raises it to 1 / gamma.
        /// It returns black when the mean is not finite or is near zero, such as before Initialize
        /// has run or for an all-black image.
        /// </summary>
        private IwVector3f GetRadiancePixel(int pixel, int scanline, float exposure, float gamma)
        {
            var imagePixel = GetPixel(pixel, scanline);//Radiance
            IwVector3f col = new IwVector3f(imagePixel.x, imagePixel.y, imagePixel.z);
            var cur_mean = MeanIntensity;
            if (!float.IsFinite(cur_mean) || cur_mean <= 1e-12)
            {
                return new IwVector3f(0f, 0f, 0f);
            }

            col = col / cur_mean;

            col.x *= exposure;
            col.y *= exposure;
            col.z *= exposure;

            // A non-finite or non-positive gamma falls back to 1, which leaves values linear.
            var invGamma = float.IsFinite(gamma) && gamma > 0 ? 1f / gamma : 1f;
            // Negative channels are raised to zero before Math.Pow, since a fractional power of a
            // negative number is NaN.
            col.x = FiniteRadiance(Math.Pow(Math.Max(0f, col.x), invGamma));
            col.y = FiniteRadiance(Math.Pow(Math.Max(0f, col.y), invGamma));
            col.z = FiniteRadiance(Math.Pow(Math.Max(0f, col.z), invGamma));
            return col;
        }

        /// <summary>
        /// NaN and non-positive values become 0, and anything above float.MaxValue, including
        /// infinity, is capped at that value.
        /// </summary>
        private static float FiniteRadiance(double value)
        {
            if (double.IsNaN(value) || value <= 0)
            {
                return 0f;
            }

            return (float)Math.Min(value, float.MaxValue);
        }

        /// <summary>
        /// Finds the source pixel for a direction with an equirectangular mapping. The angle from
        /// +Z divided by 180 picks the row, and the counter-clockwise angle about Z from +X divided
        /// by 360 picks the column. A direction 90 degrees from +Z and 180 degrees round from +X
        /// reads the middle row at half the width.
        /// </summary>
        public IwVector3f ComputeSpecularColor(IwVector3f vector)
        {
            double aa = IwVector3d.UnitZ.AngleBetweenInDegreesUnitizedVectors(new IwVector3d(vector)) / 180;
            double polarAngle = IwVector3d.UnitZ.CCWAngleBetweenInDegrees(IwVector3d.UnitX, new IwVector3d(vector));
            if (polarAngle < 0)
            {
                // Moves negative angles into the 0..360 range, so -90 becomes 270.
                polarAngle = 360 + polarAngle;
            }
            double bb = polarAngle / 360.0;
            // A vector along -Z is held on the last row; one at exactly 360 degrees gives index
            // equal to the width, past the last column.
            var scanline = Math.Min((int)(aa * NumberOfScanlines), NumberOfScanlines - 1);
            var pixel = (int)(bb * WidthOfScanLine);
            var pix = GetFullColorPixel(pixel, scanline);

            return pix;
        }

        /// <summary>
        /// Converts float RGB laid out at this image's width and height into an opaque 8-bit BGRA
        /// bitmap, so data must match this instance's dimensions.
        /// </summary>
        public SKBitmap CreateBitmap(IwVector4f[] data)
        {
            int num_cores = Environment.ProcessorCount;
            var rangePartitioner = System.Collections.Concurrent.Partitioner.Create(0, NumberOfScanlines, Math.Max(1, NumberOfScanlines / num_cores));
            var bitmapColors = new System.Drawing.Color[data.Length];
            System.Threading.Tasks.Parallel.ForEach(
                rangePartitioner,
                (range) =>
                {
                    for (int j = range.Item1, end = range.Item2; j < end; j++)
                    {
                        for (int i = 0; i < WidthOfScanLine; i++)
                        {
                            IwVector3d col = new IwVector3d(GetFullColorPixelWithData(i, j, WidthOfScanLine, data));
                            if (col.x > 1)
                            {
                                col.x = 1;
                            }
                            if (col.y > 1)
                            {
                                col.y = 1;
                            }
                            if (col.z > 1)
                            {
                                col.z = 1;
                            }
                            if (col.x < 0)
                            {
                                col.x = 0;
                            }
                            if (col.y < 0)
                            {
                                col.y = 0;
                            }
                            if (col.z < 0)
                            {
                                col.z = 0;
                            }
                            // NaN passes the range checks above because every comparison with NaN
                            // is false, so it is caught here and drawn as white.
                            if (double.IsNaN(col.x) || double.IsNaN(col.y) || double.IsNaN(col.z))
                            {
                                col = new IwVector3d(1, 1, 1);
                            }
                            // The cast truncates: 0.5 becomes 127, and only exactly 1 reaches 255.
                            var col1 = System.Drawing.Color.FromArgb((int)(col.x * 255), (int)(col.y * 255), (int)(col.z * 255));
                            bitmapColors[j * WidthOfScanLine + i] = col1;
                        }
                    }
                });

            // Bgra8888 gives the B, G, R, A byte order that the loop below writes.
            SKBitmap bitmap = new SKBitmap(new SKImageInfo(WidthOfScanLine, NumberOfScanlines, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            Span<byte> pixels = bitmap.GetPixelSpan();
            for (int y = 0; y < NumberOfScanlines; y++)
            {
                for (int x = 0; x < WidthOfScanLine; x++)
                {
                    var color = bitmapColors[y * WidthOfScanLine + x];
                    // RowBytes is used as the row stride, since a bitmap row may be longer than
                    // width * 4 bytes.
                    int index = (y * bitmap.RowBytes) + (x * 4);
                    pixels[index] = color.B;
                    pixels[index + 1] = color.G;
                    pixels[index + 2] = color.R;
                    // Alpha is always 255; the w channel of the source is not used.
                    pixels[index + 3] = 255;
                }
            }

            return bitmap;
        }

    }
}
