/*
 * Loads a radiance-style HDR image into a flat row-major array of float pixels and derives two
 * lighting bitmaps from it: a specular map and a blurred, downsampled grayscale diffuse map.
 * ReadFile or the (width, height, data) constructor fills ImageData and then calls Initialize,
 * which computes the mean and standard deviation of the per-pixel channel sum. The specular map,
 * the diffuse map and tone-mapped reads all divide by twice that mean, so Initialize must run
 * before any of them. Setting the diffuse or specular tuning properties rebuilds the matching map
 * right away while Notifications is true. Show and DrawBitmap put results in WinForms windows.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Header values that travel with the RGBE data; IwHDRIReader.ReadHeader returns one through an
    /// out parameter.
    /// </summary>
    public class RgbeHeader
    {
        public InfoFlags valid;              /* which fields are valid in this header? */
        public char[] programtype = new char[16];
        public float gamma;
        public float exposure;     /* other potentially useful values, any may be 0 */

        /// <summary>
        /// Starts with no valid flags, neutral gamma and exposure of 1, and a '\0' in the first
        /// slot of programtype.
        /// </summary>
        public RgbeHeader()
        {
            valid = 0;
            gamma = exposure = 1.0f;
            programtype[0] = '\0';
        }
    };

    /// <summary>
    /// Only the file name, tuning properties and dimensions take part in serialization; ImageData
    /// and both bitmaps are [NonSerialized], so a deserialized instance has null pixel data until
    /// ReadFile runs again.
    /// </summary>
    [Serializable]
    public class IwHDRIImage
    {
        /// <summary>
        /// Deep-copies the pixel array and dimensions but not MeanIntensity or StandardDeviation,
        /// so the copy needs Initialize before any mean-based call (CreateDiffuseMap does this).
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
        /// Only records the path; no data is loaded and no statistics exist until ReadFile is
        /// called.
        /// </summary>
        public IwHDRIImage(String fileName)
        {
            HDRIFIleName = fileName;
        }

        /// <summary>
        /// Adopts the given array as ImageData without copying, then computes statistics;
        /// data.Length must be at least width * numberOfScanlines.
        /// </summary>
        public IwHDRIImage(int width, int numberOfScanlines, IwVector4f[] data)
        {
            WidthOfScanLine = width;
            NumberOfScanlines = numberOfScanlines;
            ImageData = data;
            Initialize();
        }
        public String HDRIFIleName { get; set; }
        /// <summary>
        /// When false, changes to the diffuse and specular tuning properties only store the value,
        /// and the maps stay as they were until CreateDiffuseMap or CreateSpecularMap is called
        /// directly.
        /// </summary>
        public bool Notifications { get; set; } = true;
        private Color m_materialColor = Color.Beige;
        public Color MaterialColor
        {
            get { return m_materialColor; }
            set { m_materialColor = value; }
        }
        /// <summary>
        /// Extra halvings added to the automatic ones in CreateDiffuseMap; each step quarters the
        /// pixel count of the image that is blurred.
        /// </summary>
        private int m_diffuseSpread = 2;
        public int DiffuseSpread
        {
            get { return m_diffuseSpread; }
            set 
            { 
                if (value != m_diffuseSpread)
                {
                    m_diffuseSpread = value;
                    if(Notifications)
                        CreateDiffuseMap(); 
                } 
            }
        }
        private double m_diffuseStrength = 1.0;

        /// <summary>
        /// Exposure multiplier handed to GetToneMappedPixel for the diffuse map; negatives clamp to
        /// 0, and any real change rebuilds the diffuse map.
        /// </summary>
        public double DiffuseStrength
        {
            get { return m_diffuseStrength; }
            set {
                if (value != m_diffuseStrength)
                {
                    m_diffuseStrength = value;
                    if (m_diffuseStrength < 0.0)
                        m_diffuseStrength = 0.0;
                    if(Notifications)
                        CreateDiffuseMap();
                }
            }
        }
        private double m_diffuseGamma = 2.2;

        /// <summary>
        /// Gamma for the diffuse map; the tone mapper raises values to 1/gamma, so 2.2 lifts a mid
        /// value of 0.5 to about 0.73.
        /// </summary>
        public double DiffuseGamma
        {
            get { return m_diffuseGamma; }
            set {
                if (value != m_diffuseGamma)
                {
                    m_diffuseGamma = value;
                    if (m_diffuseGamma < 0.0)
                        m_diffuseGamma = 0.0;
                    if(Notifications)
                        CreateDiffuseMap();
                }
            }
        }
        private double m_diffuseRough = 0.1;

        /// <summary>
        /// Stored and clamped at 0 only; no map is rebuilt when it changes.
        /// </summary>
        public double DiffuseRough
        {
            get { return m_diffuseRough; }
            set 
            { 
                if (value != m_diffuseRough)
                {
                    m_diffuseRough = value;
                    if (m_diffuseRough < 0.0)
                        m_diffuseRough = 0.0;
                } 
            }
        }
        private double m_specularRough;

        public double SpecularRough
        {
            get { return m_specularRough; }
            set 
            { 
                if (value != m_specularRough)
                {
                    m_specularRough = value;
                    if (m_specularRough < 0.0)
                        m_specularRough = 0.0;
                } 
            }
        }
        private double m_specularStrength = 1.0;

        /// <summary>
        /// Multiplies each channel in CreateSpecularMap before the gamma step; clamped at 0.
        /// </summary>
        public double SpecularStrength
        {
            get { return m_specularStrength; }
            set { 
                if (value != m_specularStrength)
                {
                    m_specularStrength = value;
                    if (m_specularStrength < 0.0)
                        m_specularStrength = 0.0;
                    if (Notifications)
                            CreateSpecularMap();
                } 
            }
        }
        private double m_specularGamma = 1.0;

        /// <summary>
        /// The specular map raises values to 1/SpecularGamma, so the default 1.0 leaves them
        /// linear.
        /// </summary>
        public double SpecularGamma
        {
            get { return m_specularGamma; }
            set { 
                if (value != m_specularGamma)
                {
                    m_specularGamma = value;
                    if (m_specularGamma < 0.0)
                        m_specularGamma = 0.0;
                    if (Notifications)
                        CreateSpecularMap();
                } 
            }
        }
        private double m_mapRotation;

        public double MapRotation
        {
            get { return m_mapRotation; }
            set { 
                if (value != m_mapRotation)
                {
                    m_mapRotation = value;
                } 
            }
        }
        private double m_mapTilt;

        public double MapTilt
        {
            get { return m_mapTilt; }
            set { 
                if (value != m_mapTilt)
                {
                    m_mapTilt = value;
                } 
            }
        }
        private int m_quality = 2;

        /// <summary>
        /// Kept in the range 0..4, so setting 7 stores 4 and setting -1 stores 0.
        /// </summary>
        public int Quality
        {
            get { return m_quality; }
            set { 
                if (value != m_quality)
                {
                    m_quality = value;
                    if (m_quality > 4)
                        m_quality = 4;
                    if (m_quality < 0)
                        m_quality = 0;
                } 
            }
        }

        /// <summary>
        /// Row-major pixels: pixel (x, y) sits at y * WidthOfScanLine + x; its w component is 1 for
        /// pixels written by SetPixel.
        /// </summary>
        [NonSerialized]
        public IwVector4f[] ImageData;
        public int WidthOfScanLine { get; set; }
        public int NumberOfScanlines { get; set; }
        /// <summary>
        /// Stored by the copy constructor only.
        /// </summary>
        float MaxIntensity { get; set; }
        /// <summary>
        /// Mean of x + y + z over all pixels, not of a single channel; set by Initialize.
        /// </summary>
        float MeanIntensity { get; set; }
        /// <summary>
        /// Population standard deviation of the per-pixel x + y + z around MeanIntensity.
        /// </summary>
        float StandardDeviation { get; set; }

        [NonSerialized]
        public Bitmap SpecularMap;

        [NonSerialized]
        public Bitmap DiffuseMap;

        
        /// <summary>
        /// If the path is missing, falls back to tiger.hdr in the folder of the executing assembly,
        /// and returns leaving the instance unchanged if that is missing too.
        /// </summary>
        public void ReadFile()
        {
            if (!File.Exists(HDRIFIleName))
            {
                var rootFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                HDRIFIleName = rootFolder + @"\tiger.hdr";
                if(!File.Exists(HDRIFIleName))
                    return;
            }
            IwVector4f[] data;
            int width, numScanLines;
            using (FileStream fs = File.OpenRead(HDRIFIleName))
            {
                RgbeHeader header;
                ReturnStatus status = IwHDRIReader.ReadHeader(fs, out width, out numScanLines, out header);
                float maxIntensity;

                // The product is formed in long so a header such as 70000 x 70000 (4.9e9 pixels)
                // is caught before allocation instead of overflowing int.
                long pixelCount = (long)width * numScanLines;
                if (width <= 0 || numScanLines <= 0 || pixelCount > int.MaxValue)
                    return;

                data = new IwVector4f[pixelCount];
                status = IwHDRIReader.ReadPixelsRLE(fs, data, width, numScanLines, out maxIntensity);
            }
            // Dimensions and data are assigned together after the stream closes, and Initialize
            // then recomputes the statistics for the new pixels.
            WidthOfScanLine = width;
            NumberOfScanlines = numScanLines;
            ImageData = data;
            Initialize();
        }
        /// <summary>
        /// Two parallel passes over scanline ranges: the first sums x + y + z to get the mean, the
        /// second sums squared differences from that mean, so the second pass depends on the first
        /// having finished.
        /// </summary>
        public void Initialize()
        {
            double sumOfIntensity = 0;
            object sumLock = new object();
            int processorCount = Environment.ProcessorCount;
            // Splits rows into ranges of NumberOfScanlines / ProcessorCount, at least 1; for
            // example 1000 rows on 8 cores gives ranges of 125 rows.
            var piecesOfWork = Partitioner.Create(0, NumberOfScanlines, Math.Max(1, NumberOfScanlines / processorCount));
            var result = Parallel.ForEach(
               piecesOfWork,
               (maxMin) =>
               {
                   double maxIntensity = 0;
                   double partialSum = 0;
                   for (int i = maxMin.Item1; i < maxMin.Item2; i++)
                   {
                       for (int j = 0; j < WidthOfScanLine; j++)
                       {
                           var pixel = GetPixel(j, i);
                           if (pixel.x > maxIntensity)
                               maxIntensity = pixel.x;
                           if (pixel.y > maxIntensity)
                               maxIntensity = pixel.y;
                           if (pixel.z > maxIntensity)
                               maxIntensity = pixel.z;
                           partialSum += (pixel.x + pixel.y + pixel.z);
                       }
                   }
                   // Each range sums privately and adds into the shared total once under the lock,
                   // keeping lock traffic to one entry per range.
                   lock (sumLock)
                       sumOfIntensity += partialSum;
               });

            // Dividing by the pixel count gives the mean channel sum; for example two pixels with
            // sums 0.5 and 1.5 give 1.0.
            MeanIntensity = (float)(sumOfIntensity / (this.NumberOfScanlines * this.WidthOfScanLine));
            double sum = 0.0;
            var result1 = Parallel.ForEach(
               piecesOfWork,
               (maxMin) =>
                   {
                       double partialSum = 0;
                       for (int i = maxMin.Item1; i < maxMin.Item2; i++)
                       {
                           for (int j = 0; j < WidthOfScanLine; j++)
                           {
                               var pixel = GetPixel(j, i);
                               partialSum += Math.Pow((pixel.x + pixel.y + pixel.z) - MeanIntensity, 2.0);
                           }
                       }
                       lock (sumLock)
                           sum += partialSum;
                   });
            // With the two pixels above, squared deviations 0.25 and 0.25 average to 0.25, so the
            // deviation is 0.5.
            StandardDeviation = (float)(Math.Sqrt(sum / (this.NumberOfScanlines * this.WidthOfScanLine)));
        }

        /// <summary>
        /// Wraps coordinates onto the image as a torus; with width 100, pixel -1 becomes 99 and
        /// pixel 205 becomes 5.
        /// </summary>
        public IwVector4f GetPixelWithWrap(int pixel, int scanline)
        {
            while (pixel < 0)
            {
                pixel = pixel + WidthOfScanLine;
            }
            while (pixel >= WidthOfScanLine)
            {
                pixel = pixel - WidthOfScanLine;
            }
            while (scanline < 0)
            {
                scanline = scanline + NumberOfScanlines;
            }
            while (scanline >= NumberOfScanlines)
            {
                scanline = scanline - NumberOfScanlines;
            }
            return GetPixel(pixel, scanline);
        }

        /// <summary>
        /// Wraps with this image's dimensions but indexes with the given width, so width and data
        /// must describe an image the same size as this one.
        /// </summary>
        public IwVector4f GetPixelWithWrap(int pixel, int scanline, int width, IwVector4f[] data)
        {
            while (pixel < 0)
            {
                pixel = pixel + WidthOfScanLine;
            }
            while (pixel >= WidthOfScanLine)
            {
                pixel = pixel - WidthOfScanLine;
            }
            while (scanline < 0)
            {
                scanline = scanline + NumberOfScanlines;
            }
            while (scanline >= NumberOfScanlines)
            {
                scanline = scanline - NumberOfScanlines;
            }
            return GetPixelWithData(pixel, scanline, width, data);
        }

        /// <summary>
        /// Writes w as 1.0 so every pixel it stores carries full weight.
        /// </summary>
        public void SetPixel(int pixel, int scanline, IwVector3f newPoint)
        {
            ImageData[scanline * WidthOfScanLine + pixel] = new IwVector4f(newPoint.x, newPoint.y, newPoint.z, 1.0f);
        }

        /// <summary>
        /// Index is scanline * WidthOfScanLine + pixel; with width 100, (3, 2) reads element 203.
        /// </summary>
        public IwVector4f GetPixel(int pixel, int scanline)
        {
            return ImageData[scanline * WidthOfScanLine + pixel];
        }

        public IwVector4f GetPixelWithData(int pixel, int scanline, int width, IwVector4f[] data)
        {
            return data[scanline * width + pixel];
        }
        public void SetPixelWithData(IwVector4f newPixel, int pixel, int scanline, int width, IwVector4f[] data)
        {
            data[scanline * width + pixel] = newPixel;
        }
        /// <summary>
        /// Accumulates into the destination element; DownSampleImage relies on this to sum four
        /// source pixels into one.
        /// </summary>
        public void AddPixelWithData(IwVector4f newPixel, int pixel, int scanline, int width, IwVector4f[] data)
        {
            data[scanline * width + pixel] += newPixel;
        }

        /// <summary>
        /// Halves both dimensions once per pass, each output pixel taking a quarter of each of its
        /// four source pixels, so 8x4 becomes 4x2 after one pass and 2x1 after two. The first pass
        /// reads data with this image's dimensions, so data must match them, and numDownSamples
        /// must be at least 1 because newData is otherwise null when the result is built.
        /// </summary>
        public IwHDRIImage DownSampleImage(int numDownSamples, IwVector4f[] data)
        {
            var originalData = data;
            IwVector4f[] newData = null;
            var originalWidth = WidthOfScanLine;
            var originalNumberScanLines = NumberOfScanlines;

            int width = originalWidth;
            int numberScanLines = originalNumberScanLines;

            for (int numDown = 0; numDown < numDownSamples; numDown++)
            {
                width = originalWidth / 2;
                numberScanLines = originalNumberScanLines / 2;
                newData = new IwVector4f[width * numberScanLines];
                // Loops cover only 2 * width columns and 2 * height rows, so with odd sizes the
                // last column or row is left out (a width of 9 uses columns 0..7).
                for (int i = 0; i < width * 2; i++)
                {
                    for (int j = 0; j < numberScanLines * 2; j++)
                    {
                        var temp = GetPixelWithData(i, j, originalWidth, originalData);
                        AddPixelWithData(temp / 4.0f, i / 2, j / 2, width, newData);
                    }
                }
                originalData = newData;
                originalWidth = width;
                originalNumberScanLines = numberScanLines;
            }
            // The constructor runs Initialize, so the returned image already has its own mean and
            // deviation.
            return new IwHDRIImage(width, numberScanLines, newData);
        }

        /// <summary>
        /// Box-averages every pixel over a disc around it, wrapping at the edges, into a new array
        /// and leaves ImageData as it is. A sample counts when its distance + 0.5 is below the
        /// radius, so radius 5 takes offsets up to 4.5 away, and radius 1 takes only the centre
        /// pixel.
        /// </summary>
        public IwVector4f[] BlurrImage(int radiusOfSample)
        {
            IwVector4f[] data = new IwVector4f[ImageData.Length];
            double radius = 1.0 * radiusOfSample;
            for (int i = 0; i < WidthOfScanLine; i++)
            {
                for (int j = 0; j < NumberOfScanlines; j++)
                {
                    IwVector4f tempPixel = new IwVector4f(0, 0, 0, 0);
                    int totalSample = 0;
                    for (int k = -radiusOfSample; k <= radiusOfSample; k++)
                    {
                        for (int l = -radiusOfSample; l <= radiusOfSample; l++)
                        {
                            double tempK = 1.0 * k;
                            double tempL = 1.0 * l;
                            if (Math.Sqrt(tempK * tempK + tempL * tempL) + .5 < radius)
                            {
                                totalSample++;
                                tempPixel += GetPixelWithWrap(i + k, j + l, WidthOfScanLine, ImageData);
                            }
                        }
                    }
                    // Averages by the number of samples inside the disc, not the full square.
                    tempPixel /= (float)totalSample;
                    SetPixelWithData(tempPixel, i, j, WidthOfScanLine, data);
                }
            }
            return data;
        }
        public IwVector3f GetFullColorPixel(int pixel, int scanline)
        {
            var point = GetPixel(pixel, scanline);
            return new IwVector3f(point.x, point.y, point.z);
        }
        public IwVector3f GetFullColorPixelWithData(int pixel, int scanline, int width, IwVector4f[] data)
        {
            var point = GetPixelWithData(pixel, scanline, width, data);
            return new IwVector3f(point.x, point.y, point.z);
        }

        /// <summary>
        /// Per channel: divide by twice the mean channel sum, scale by SpecularStrength, raise to
        /// 1/SpecularGamma and cap at 1. For example with a mean of 0.5, strength 1 and gamma 1, a
        /// channel of 0.25 stays 0.25.
        /// </summary>
        public void CreateSpecularMap()
        {
            IwVector4f[] data = new IwVector4f[ImageData.Length];
            int processorCount = Environment.ProcessorCount;
            var piecesOfWork = Partitioner.Create(0, NumberOfScanlines, Math.Max(1, NumberOfScanlines / processorCount));
            var result = Parallel.ForEach(
               piecesOfWork,
               (range) =>
               {
                   for (int i = range.Item1; i < range.Item2; i++)
                   {
                       for (int j = 0; j < WidthOfScanLine; j++)
                       {
                           var point = GetPixel(j, i);
                           var newPoint = new IwVector3f(point.x, point.y, point.z);
                           // MeanIntensity must already be set by Initialize, since this step
                           // divides by it.
                           newPoint /= (float)(MeanIntensity * 2);
                           newPoint.x = (float)(newPoint.x * SpecularStrength);
                           newPoint.y = (float)(newPoint.y * SpecularStrength);
                           newPoint.z = (float)(newPoint.z * SpecularStrength);
                           newPoint.x = (float)Math.Pow(newPoint.x, 1/SpecularGamma);
                           newPoint.y = (float)Math.Pow(newPoint.y, 1/SpecularGamma);
                           newPoint.z = (float)Math.Pow(newPoint.z, 1/SpecularGamma);
                           if (newPoint.x > 1.0)
                               newPoint.x = 1.0f;
                           if (newPoint.y > 1.0)
                               newPoint.y = 1.0f;
                           if (newPoint.z > 1.0)
                               newPoint.z = 1.0f;
                           IwVector4f pixel = new IwVector4f(newPoint.x, newPoint.y, newPoint.z, 1.0f);
                           SetPixelWithData(pixel, j, i, WidthOfScanLine, data);
                       }
                   }
               });
            // The bitmap has this image's full size, as CreateBitmap reads WidthOfScanLine and
            // NumberOfScanlines.
            SpecularMap = CreateBitmap(data);
        }
        /// <summary>
        /// Reduces the image, blurs it with radius 5, tone-maps each pixel with the diffuse
        /// settings and keeps only the brightest channel as a gray value. The working image is a
        /// separate instance, so this image's data and statistics stay untouched.
        /// </summary>
        public void CreateDiffuseMap()
        {
            int countDown = 0;
            int numberOfScalines = WidthOfScanLine;
            // Counts automatic halvings until the width is at most 1024; a width of 4096 gives 2,
            // so with the default spread of 2 the image is halved 4 times to 256 wide.
            while (numberOfScalines > 1024)
            {
                numberOfScalines = numberOfScalines/2;
                countDown++;
            }
            IwHDRIImage downSampledImage = null;

            if (DiffuseSpread+countDown > 0)
            {
                downSampledImage = DownSampleImage(DiffuseSpread + countDown, ImageData);
            }
            else
            {
                // A total of zero halvings uses a copy instead, and the copy needs Initialize
                // because the copy constructor does not carry the mean.
                downSampledImage = new IwHDRIImage(this);
                downSampledImage.Initialize();
            }
            IwVector4f[] blurredImage = downSampledImage.BlurrImage(5);

            // The mean used by the tone mapping below is still the one computed before the blur.
            downSampledImage.ImageData = blurredImage;

            IwVector4f[] data = new IwVector4f[downSampledImage.ImageData.Length];
            for (int i = 0; i < downSampledImage.NumberOfScanlines; i++)
            {
                for (int j = 0; j < downSampledImage.WidthOfScanLine; j++)
                {
                    // Each output pixel is the largest of the three tone-mapped channels repeated
                    // in x, y and z, giving a grayscale map.
                    var point = downSampledImage.GetToneMappedPixel(j, i, (float)this.DiffuseStrength,(float)this.DiffuseGamma);
                    float maxIntensity = Math.Max(point.x, Math.Max(point.y, point.z));
                    IwVector4f pixel = new IwVector4f(maxIntensity, maxIntensity, maxIntensity, 1.0f);
                    SetPixelWithData(pixel, j, i, downSampledImage.WidthOfScanLine, data);
                }
            }
            downSampledImage.ImageData = data;
            // The diffuse map has the downsampled size, not this image's size.
            DiffuseMap = downSampledImage.CreateBitmap(downSampledImage.ImageData);
        }
        /// <summary>
        /// Overwrites ImageData in place: each channel is raised to 1/gamma and then mapped by 1 -
        /// exp(-value * exposure), so 1.0 with gamma 1 and exposure 1 becomes about 0.632. The
        /// statistics from Initialize are not updated, so call it again if later steps need them to
        /// match the mapped data.
        /// </summary>
        public void ToneMap(double exposure, double gamma)
        {
            for (int i = 0; i < NumberOfScanlines; i++)
            {
                for (int j = 0; j < WidthOfScanLine; j++)
                {
                    var point = GetPixel(j, i);
                    var newPoint = new IwVector3d(point.x, point.y, point.z);
                    var newVector = IwVector3d.Zero;
                    newPoint.x = Math.Pow(newPoint.x, 1 / gamma);
                    newPoint.y = Math.Pow(newPoint.y, 1 / gamma);
                    newPoint.z = Math.Pow(newPoint.z, 1 / gamma);
                    newPoint.x = 1 - Math.Exp(-newPoint.x * exposure);
                    newPoint.y = 1 - Math.Exp(-newPoint.y * exposure);
                    newPoint.z = 1 - Math.Exp(-newPoint.z * exposure);

                    IwVector3f finalPoint = new IwVector3f((float)newPoint.x, (float)newPoint.y, (float)newPoint.z);
                    if (finalPoint.x > 1.0)
                        finalPoint.x = 1.0f;
                    if (finalPoint.y > 1.0)
                        finalPoint.y = 1.0f;
                    if (finalPoint.z > 1.0)
                        finalPoint.z = 1.0f;
                    SetPixel(j, i, finalPoint);
                }
            }
        }
        /// <summary>
        /// Reads one pixel without changing it: divides by twice the mean channel sum, scales by
        /// exposure, raises to 1/gamma and clamps to 0..1. For example with a mean of 1.5, a
        /// channel of 1.5 becomes 0.5 and with gamma 2.2 about 0.73.
        /// </summary>
        public IwVector3f GetToneMappedPixel(int pixel, int scanline, float exposure = 1.0f, float gamma = 1.0f)
        {
            var point = GetPixel(pixel, scanline);
            var newPoint = new IwVector3f(point.x, point.y, point.z);
            newPoint /= (float)(MeanIntensity*2);
            newPoint.x = newPoint.x * exposure;
            newPoint.y = newPoint.y * exposure;
            newPoint.z = newPoint.z * exposure;
            newPoint.x = (float)(Math.Pow(newPoint.x, 1.0f / gamma));
            newPoint.y = (float)(Math.Pow(newPoint.y, 1.0f / gamma));
            newPoint.z = (float)(Math.Pow(newPoint.z, 1.0f / gamma));
            if (newPoint.x > 1.0)
                newPoint.x = 1.0f;
            if (newPoint.y > 1.0)
                newPoint.y = 1.0f;
            if (newPoint.z > 1.0)
                newPoint.z = 1.0f;
            if (newPoint.x < 0.0)
                newPoint.x = 0.0f;
            if (newPoint.y < 0.0)
                newPoint.y = 0.0f;
            if (newPoint.z < 0.0)
                newPoint.z = 0.0f;
            return newPoint;
        }
        /// <summary>
        /// Treats the image as a latitude-longitude map: the angle from +Z picks the row and the
        /// counter-clockwise angle around Z from +X picks the column, and the pixel's color is
        /// returned.
        /// </summary>
        public IwVector3f ComputeSpecularColor(IwVector3f vector)
        {
            var axis = IwVector3d.UnitZ;
            var baseVect = IwVector3d.UnitZ;
            double angle = baseVect.AngleBetweenInDegreesUnitizedVectors(vector);
            double scanline = 0.0;
            double pixel = 0.0;
            // 0 to 180 degrees maps to 0..1 of the height; 90 degrees lands on row
            // NumberOfScanlines / 2, and 180 is clamped to the last row below.
            scanline = angle / 180.0;

            baseVect = IwVector3d.UnitZ;
            var secondBase = IwVector3d.UnitX;
            angle = baseVect.CCWAngleBetweenInDegrees(secondBase, vector);
            // A negative angle is moved into 0..360, so -90 becomes 270 and maps to 0.75 of the
            // width.
            if (angle < 0)
                angle = 360 + angle;
            pixel = angle / 360.0;
            int scalineNum = Math.Min((int)((scanline) * NumberOfScanlines), NumberOfScanlines - 1);
            int pixelNum = (int)((pixel) * WidthOfScanLine);

            var temp = GetFullColorPixel(pixelNum, scalineNum);
            return temp;
        }

        /// <summary>
        /// Screen position for the next DrawBitmap window, shared by all instances; each call moves
        /// it down and right.
        /// </summary>
        static int bmm = 10;
        static int bmn = 10;
        /// <summary>
        /// Converts data to colors in parallel by scanline range, then writes the bitmap from a
        /// single thread. data must be laid out with this image's width and height, and each
        /// channel must lie in 0..1 (a value above about 1.0 gives a component over 255, which
        /// Color.FromArgb rejects with an exception).
        /// </summary>
        public Bitmap CreateBitmap(IwVector4f[] data)
        {
            int processorCount = Environment.ProcessorCount;
            var piecesOfWork = Partitioner.Create(0, NumberOfScanlines, Math.Max(1, NumberOfScanlines / processorCount));
            var colors = new Color[data.Length];
            var result = Parallel.ForEach(
                piecesOfWork,
                (maxMin) =>
                {
                    for (int i = maxMin.Item1; i < maxMin.Item2; i++)
                    {
                        for (int j = 0; j < WidthOfScanLine; j++)
                        {
                            // Channels are truncated, not rounded: 0.5 becomes 127.
                            Color tempColor = Color.FromArgb((int)(data[i*WidthOfScanLine+j].x*255),(int)(data[i * WidthOfScanLine + j].y * 255), (int)(data[i * WidthOfScanLine + j].z * 255));
                            colors[i * WidthOfScanLine + j] = tempColor;
                        }
                    }
                });
            var bmp = new Bitmap(WidthOfScanLine, NumberOfScanlines, PixelFormat.Format24bppRgb);
            for (int i = 0; i < NumberOfScanlines; i++)
            {
                for (int j = 0; j < WidthOfScanLine; j++)
                {
                    bmp.SetPixel(j, i, colors[i * WidthOfScanLine + j]);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Shows the bitmap in a new non-modal form sized 20 wider and 50 taller than the image,
        /// placed at the shared position.
        /// </summary>
        public static void DrawBitmap(Bitmap bmp)
        {
            int width = bmp.Width;
            int height = bmp.Height;
            PictureBox picBox = new PictureBox();
            Form form = new Form() { Size = new Size(width + 20, height + 50) };
            form.Text = "HDR Viewer";

            picBox.Image = bmp;
            picBox.Dock = DockStyle.Fill;
            form.Controls.Add(picBox);
            form.BringToFront();
            form.Show();
            picBox.Image = bmp;
            form.Location = new Point(bmn, bmm);
            // The next window opens below this one by its height plus 50 and 30 pixels further
            // right.
            bmm = bmm + height + 50;
            bmn = bmn + 30;
            form.Refresh();
        }

        /// <summary>
        /// Renders raw or tone-mapped pixels (tone mapping with exposure and gamma of 1),
        /// optionally recolored by their distance from the mean channel sum, and then opens the
        /// result with DrawBitmap. deviations 0 shows the image unchanged; other values not handled
        /// below also leave it unchanged.
        /// </summary>
        public void Show(int deviations = 0, bool showToneMap = false)
        {
            int width, height;
            width = WidthOfScanLine;
            height = NumberOfScanlines;
            Bitmap bmp = new Bitmap(width, height);
            var data = new IwVector3d(1.0, 1.0, 1.0);
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    var temp3 = IwVector3d.Zero;
                    if (showToneMap)
                    {
                        var temp2 = GetToneMappedPixel(j, i);
                        temp3 = new IwVector3d(temp2);
                    }
                    else
                    {
                        var temp = GetFullColorPixel(j, i);
                        temp3 = new IwVector3d(temp);
                    }
                    // Mode 1 bands the absolute channel sum, not its distance from the mean,
                    // against multiples of the deviation: above 6 red, above 5 white, above 4
                    // light red, above 2 and up to 4 cyan, above 1 dark cyan, otherwise black.
                    if (deviations == 1)
                    {
                        double temp; temp = temp3.x + temp3.y + temp3.z;
                        if (Math.Abs(temp) > 6 * StandardDeviation)
                        {
                            temp3.x = 1.0; temp3.z = temp3.y = 0.0;
                        }
                        else if (Math.Abs(temp) > 5 * StandardDeviation)
                        {
                            temp3.x = 1.0; temp3.z = temp3.y = 1.0;
                        }
                        else if (Math.Abs(temp) > 4 * StandardDeviation)
                        {
                            temp3.x = 1.0; temp3.z = temp3.y = 0.5;
                        }
                        else if (Math.Abs(temp) > 3 * StandardDeviation)
                        {
                            temp3.x = 0.0; temp3.z = temp3.y = 1.0;
                        }
                        else if (Math.Abs(temp) > 2 * StandardDeviation)
                        {
                            temp3.x = 0.0; temp3.y = 1.0; temp3.z = 1.0;
                        }
                        else if (Math.Abs(temp) > StandardDeviation)
                        {
                            temp3.x = 0.0; temp3.z = temp3.y = 0.5;
                        }
                        else
                        {
                            temp3.x = 0.0; temp3.z = temp3.y = temp3.y = 0.0;
                        }
                    }
                    // Negative modes -1 to -5 black out every pixel within that many deviations of
                    // the mean, leaving only the outliers visible.
                    if (deviations == -1)
                    {
                        double temp; temp = temp3.x + temp3.y + temp3.z;
                        if (Math.Abs(temp - this.MeanIntensity) < this.StandardDeviation)
                        {
                            temp3.z = temp3.y = temp3.x = 0.0;
                        }
                    }
                    // Modes 2 and 3 mark pixels beyond 2 or 3 deviations as pure red when above
                    // the mean and pure green when below, and leave the rest as they were.
                    if (deviations == 2)
                    {
                        var temp5 = temp3.x + temp3.y + temp3.z;
                        double temp = temp5;
                        if (Math.Abs(temp - this.MeanIntensity) > 2 * this.StandardDeviation)
                        {
                            temp5 = temp3.x + temp3.y + temp3.z;
                            temp3.z = temp3.y = temp3.x = 0.0;
                            if ( temp5 > this.MeanIntensity)
                            {
                                temp3.x = 1.0;
                            }
                            if (temp5 < this.MeanIntensity)
                            {
                                temp3.y = 1.0;
                            }
                        }
                    }
                    if (deviations == -2)
                    {
                        double temp; temp = temp3.x + temp3.y + temp3.z;
                        if (Math.Abs(temp - this.MeanIntensity) < 2 * this.StandardDeviation)
                        {
                            temp3.z = temp3.y = temp3.x = 0.0;
                        }
                    }
                    if (deviations == 3)
                    {
                        var temp5 = temp3.x + temp3.y + temp3.z;
                        double temp = temp5;
                        if (Math.Abs(temp - this.MeanIntensity) > 3 * this.StandardDeviation)
                        {
                            temp5 = temp3.x + temp3.y + temp3.z;
                            temp3.z = temp3.y = temp3.x = 0.0;
                            if (temp5 > this.MeanIntensity)
                            {
                                temp3.x = 1.0;
                            }
                            if (temp5 < this.MeanIntensity)
                            {
                                temp3.y = 1.0;
                            }
                        }
                    }
                    if (deviations == -3)
                    {
                        double temp; temp = temp3.x + temp3.y + temp3.z;
                        if (Math.Abs(temp - this.MeanIntensity) < 3 * this.StandardDeviation)
                        {
                            temp3.z = temp3.y = temp3.x = 0.0;
                        }
                    }
                    if (deviations == -4)
                    {
                        double temp; temp = temp3.x + temp3.y + temp3.z;
                        if (Math.Abs(temp - this.MeanIntensity) < 4 * this.StandardDeviation)
                        {
                            temp3.z = temp3.y = temp3.x = 0.0;
                        }
                    }
                    if (deviations == -5)
                    {
                        double temp; temp = temp3.x + temp3.y + temp3.z;
                        if (Math.Abs(temp - this.MeanIntensity) < 5 * this.StandardDeviation)
                        {
                            temp3.z = temp3.y = temp3.x = 0.0;
                        }
                    }
                    // Clamping to 0..1 keeps the scaled components within 0..255 for
                    // Color.FromArgb.
                    if (temp3.x > 1.0)
                        temp3.x = 1.0;
                    if (temp3.y > 1.0)
                        temp3.y = 1.0;
                    if (temp3.z > 1.0)
                        temp3.z = 1.0;
                    if (temp3.x < 0.0)
                        temp3.x = 0.0;
                    if (temp3.y < 0.0)
                        temp3.y = 0.0;
                    if (temp3.z < 0.0)
                        temp3.z = 0.0;
                    Color col = Color.FromArgb((int)(temp3.x * 255), (int)(temp3.y * 255), (int)(temp3.z * 255));
                    bmp.SetPixel(j, i, col);
                }
            }
            DrawBitmap(bmp);
        }
    }
}
