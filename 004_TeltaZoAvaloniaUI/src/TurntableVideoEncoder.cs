/*
 * Turns a folder of equally sized PNG frames into an H.264 MP4 through MediaFoundation on Windows,
 * and adds helpers that read the folder's Turntable.json and manage its thumbnail. The public and
 * async entry points run CreateMp4 on a worker thread. CreateMp4 locates frames with FindFrames,
 * probes the first frame for its size and configures a sink writer. It then decodes each frame to
 * BGRA with LoadFrame, converts it to NV12 and writes one timed sample. Output goes to a temporary
 * file beside the target and is moved into place only after finalizing, while EncodeAsync adds
 * frame-count progress, a cancelling notice and thumbnail saving on top of that path.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using NAudio.MediaFoundation;

namespace Teltazo.AvaloniaUI
{
    // Converts separately rendered turntable frames into an H.264 MP4. The MP4 is
    // published only after every animation frame has been encoded; partially encoded
    // output is deleted if loading or MediaFoundation encoding fails.
    public static class TurntableVideoEncoder
    {
        /// <summary>
        /// These identifiers are used as a media subtype or as attribute keys on the
        /// MediaFoundation media types built in CreateMp4.
        /// </summary>
        private static readonly Guid H264 = new("34363248-0000-0010-8000-00AA00389B71");
        private static readonly Guid Nv12 = new("3231564E-0000-0010-8000-00AA00389B71");
        private static readonly Guid FrameSize = new("1652C33D-D6B2-4012-B834-72030849A37D");
        private static readonly Guid FrameRate = new("C459A2E8-3D2C-4E44-B132-FEE5156C7BB0");
        private static readonly Guid PixelAspectRatio = new("C6376A1E-8D0A-4027-BE45-6D9A0AD39BB6");
        private static readonly Guid InterlaceMode = new("E2724BB8-E676-4806-B4B2-A8D6EFB44CCD");
        private static readonly Guid DefaultStride = new("644B4E48-1E02-4516-B0EB-C01CA9D49AC6");
        /// <summary>
        /// Sample times and durations are expressed in these units, ten million per second; see the
        /// timestamp arithmetic in the frame loop.
        /// </summary>
        private const long MediaTimeUnitsPerSecond = 10_000_000L;
        /// <summary>
        /// This value is written under InterlaceMode on both the input and the output media type.
        /// </summary>
        private const int ProgressiveInterlaceMode = 2;

        internal static Task<string> CreateMp4Async(
            string directory,
            int framesPerSecond,
            Action<int, string>? reportProgress,
            CancellationToken cancellationToken)
        {
            // Internal shortcut that always writes turntable.mp4 inside the frame folder itself.
            return CreateMp4AtPathAsync(directory, Path.Combine(directory, "turntable.mp4"), framesPerSecond, reportProgress, cancellationToken);
        }

        public static Task<string> CreateMp4AtPathAsync(
            string sourceDirectory, string outputPath, int framesPerSecond,
            Action<int, string>? reportProgress, CancellationToken cancellationToken)
        {
            // Runs the blocking encoder on the thread pool; if the token is already cancelled,
            // Task.Run returns a cancelled task without starting the encode.
            return Task.Run(() => CreateMp4(sourceDirectory, outputPath, framesPerSecond, reportProgress, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Returns the frame paths in encoding order, or throws when the folder is missing or holds
        /// fewer than two usable images.
        /// </summary>
        internal static string[] FindFrames(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                throw new DirectoryNotFoundException("The animation image folder is unavailable.");

            // Files named frame_*.png take precedence. Ordering is a case-insensitive string sort,
            // so frame_10.png comes before frame_2.png, and numbers need equal width to play in
            // sequence.
            var frames = Directory.EnumerateFiles(directory, "frame_*.png", SearchOption.TopDirectoryOnly)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (frames.Length == 0)
            {
                // Only when no frame_*.png exists does any top-level PNG count, except files
                // ending in .clipping.png.
                frames = Directory.EnumerateFiles(directory, "*.png", SearchOption.TopDirectoryOnly)
                    .Where(path => !path.EndsWith(".clipping.png", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }

            if (frames.Length < 2)
                throw new InvalidOperationException("The folder must contain at least two PNG animation frames.");
            return frames;
        }

        /// <summary>
        /// Validates its inputs, configures the writer and encodes every frame in order. It returns
        /// the final path, which can differ from outputPath by an appended .mp4 extension.
        /// </summary>
        private static string CreateMp4(
            string directory,
            string outputPath,
            int framesPerSecond,
            Action<int, string>? reportProgress,
            CancellationToken cancellationToken)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("This MP4 encoder requires Windows.");
            // This is the same 1 to 120 range that ReadFrameRate accepts from the manifest.
            if (framesPerSecond is < 1 or > 120)
                throw new ArgumentOutOfRangeException(nameof(framesPerSecond));

            string[] frames = FindFrames(directory);
            cancellationToken.ThrowIfCancellationRequested();
            reportProgress?.Invoke(1, "Preparing Windows H.264 MP4 encoder...");

            // The first frame fixes the source size that every later frame must match.
            BitmapFrame probe = LoadFrame(frames[0]);
            int sourceWidth = probe.PixelWidth;
            int sourceHeight = probe.PixelHeight;
            if (sourceWidth < 2 || sourceHeight < 2)
                throw new InvalidOperationException("Turntable frames must be at least 2 × 2 pixels.");
            // Odd sizes are rounded up to even because each NV12 chroma pair covers a 2×2 block;
            // for example, 641×361 becomes 642×362, and ConvertToNv12 fills the extra column and
            // row.
            int width = sourceWidth + sourceWidth % 2;
            int height = sourceHeight + sourceHeight % 2;

            // Relative paths are rejected, and a name without .mp4 gets it appended, so movie
            // becomes movie.mp4.
            if (string.IsNullOrWhiteSpace(outputPath) || !Path.IsPathFullyQualified(outputPath))
                throw new ArgumentException("Choose an absolute MP4 output path.", nameof(outputPath));
            outputPath = Path.GetFullPath(outputPath);
            if (!string.Equals(Path.GetExtension(outputPath), ".mp4", StringComparison.OrdinalIgnoreCase))
                outputPath += ".mp4";
            string? publishDirectory = Path.GetDirectoryName(outputPath);
            if (publishDirectory == null)
                throw new ArgumentException("The MP4 output path needs a parent folder.", nameof(outputPath));
            // Ensures the target folder exists so the temporary file can be created beside the
            // final one.
            Directory.CreateDirectory(publishDirectory);
            // A unique name in the same folder leaves any existing file at outputPath untouched
            // until the move at the end.
            string tempPath = Path.Combine(publishDirectory, ".turntable_" + Guid.NewGuid().ToString("N") + ".mp4");
            // These start as null so the finally block can release whatever was created before a
            // failure; Release ignores nulls.
            IMFSinkWriter? writer = null;
            IMFMediaType? inputType = null;
            IMFMediaType? outputType = null;
            IMFAttributes? attributes = null;
            // These flags record which cleanup steps apply: Shutdown runs only after a successful
            // Startup, and the temporary file is deleted only when the encode did not finish.
            bool mediaFoundationStarted = false;
            bool completed = false;

            try
            {
                MediaFoundationApi.Startup();
                mediaFoundationStarted = true;

                attributes = MediaFoundationApi.CreateAttributes(2);
                attributes.SetUINT32(MediaFoundationAttributes.MF_SINK_WRITER_DISABLE_THROTTLING, 1);
                attributes.SetUINT32(MediaFoundationAttributes.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1);
                MediaFoundationInterop.MFCreateSinkWriterFromURL(tempPath, null, attributes, out writer);

                outputType = MediaFoundationApi.CreateMediaType();
                outputType.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
                outputType.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, H264);
                // The bitrate scales with pixels per second; BitRate applies the lower and upper
                // clamp.
                outputType.SetUINT32(MediaFoundationAttributes.MF_MT_AVG_BITRATE,
                                    BitRate(width, height, framesPerSecond));
                outputType.SetUINT32(InterlaceMode, ProgressiveInterlaceMode);
                SetSize(outputType, FrameSize, width, height);
                SetRatio(outputType, FrameRate, framesPerSecond, 1);
                SetRatio(outputType, PixelAspectRatio, 1, 1);
                // The H.264 output stream is added first, and the returned index addresses it in
                // SetInputMediaType and in every WriteSample.
                writer.AddStream(outputType, out int streamIndex);

                // The input type describes the NV12 buffers built by ConvertToNv12: its stride
                // equals the padded width, and it uses the same size, rate and aspect ratio as the
                // output.
                inputType = MediaFoundationApi.CreateMediaType();
                inputType.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
                inputType.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, Nv12);
                inputType.SetUINT32(InterlaceMode, ProgressiveInterlaceMode);
                inputType.SetUINT32(DefaultStride, width);
                SetSize(inputType, FrameSize, width, height);
                SetRatio(inputType, FrameRate, framesPerSecond, 1);
                SetRatio(inputType, PixelAspectRatio, 1, 1);
                writer.SetInputMediaType(streamIndex, inputType, null);
                // BeginWriting must follow both media type settings and precede the first
                // WriteSample.
                writer.BeginWriting();

                for (int index = 0; index < frames.Length; index++)
                {
                    // Cancellation is checked once per frame, so it takes effect between samples.
                    // The resulting OperationCanceledException is not caught below, and the
                    // finally block still deletes the temporary file.
                    cancellationToken.ThrowIfCancellationRequested();
                    BitmapFrame frame = LoadFrame(frames[index]);
                    // The comparison uses the unpadded size, since padding is derived from the
                    // first frame only.
                    if (frame.PixelWidth != sourceWidth || frame.PixelHeight != sourceHeight)
                        throw new InvalidOperationException("All turntable frames must have the same pixel size.");

                    byte[] nv12 = ConvertToNv12(frame, width, height);
                    IMFMediaBuffer? buffer = null;
                    IMFSample? sample = null;
                    try
                    {
                        buffer = MediaFoundationApi.CreateMemoryBuffer(nv12.Length);
                        // The locked length is checked before copying so Marshal.Copy never writes
                        // past the buffer, and Unlock runs in finally even if that check throws.
                        buffer.Lock(out IntPtr data, out int maxLength, out _);
                        try
                        {
                            if (maxLength < nv12.Length)
                                throw new InvalidOperationException("Windows could not allocate a video frame buffer.");
                            Marshal.Copy(nv12, 0, data, nv12.Length);
                            buffer.SetCurrentLength(nv12.Length);
                        }
                        finally { buffer.Unlock(); }

                        sample = MediaFoundationApi.CreateSample();
                        sample.AddBuffer(buffer);
                        // Timestamps come from the frame index rather than from summed durations,
                        // so rounding never drifts. At 30 fps, frame 1 spans 333,333 to 666,666
                        // and frame 2 spans 666,666 to 1,000,000, giving durations of 333,333 and
                        // 333,334.
                        long startTime = index * MediaTimeUnitsPerSecond / framesPerSecond;
                        long nextStartTime = (index + 1) * MediaTimeUnitsPerSecond / framesPerSecond;
                        sample.SetSampleTime(startTime);
                        sample.SetSampleDuration(nextStartTime - startTime);
                        writer.WriteSample(streamIndex, sample);
                    }
                    finally
                    {
                        // These per-frame objects are released on each iteration rather than left
                        // for the final cleanup.
                        Release(sample);
                        Release(buffer);
                    }

                    // The percent counts finished frames: with 120 frames, the first reports 1 and
                    // the last reports 100.
                    reportProgress?.Invoke((int)Math.Round(100.0 * (index + 1) / frames.Length),
                        $"Encoding MP4 frame {index + 1}/{frames.Length}...");
                }

                // The file is marked complete only after finalizing, so the finally block keeps
                // it.
                writer.DoFinalize();
                completed = true;
                // The writer is released and set to null before the move, so the finally block
                // does not release it a second time.
                Release(writer);
                writer = null;
                // The move overwrites any existing file at outputPath.
                File.Move(tempPath, outputPath, true);
                reportProgress?.Invoke(100, "Created " + Path.GetFileName(outputPath) + ".");
                return outputPath;
            }
            catch (COMException ex)
            {
                // Any COM failure is reported with this message and keeps the original error as
                // the inner exception; the finally block still cleans up.
                throw new InvalidOperationException(
                    "Windows H.264 MP4 encoding is unavailable. On a Windows N edition, install the Windows Media Feature Pack.", ex);
            }
            finally
            {
                // Cleanup runs in this order: remove an unfinished temporary file, release the COM
                // objects, then shut MediaFoundation down last.
                if (!completed) TryDelete(tempPath);
                Release(writer); Release(inputType); Release(outputType); Release(attributes);
                if (mediaFoundationStarted) MediaFoundationApi.Shutdown();
            }
        }

        /// <summary>
        /// Decodes the first image in the file and returns it as Bgra32, converting other formats,
        /// so ConvertToNv12 can rely on four bytes per pixel.
        /// </summary>
        private static BitmapFrame LoadFrame(string path)
        {
            using var stream = File.OpenRead(path);
            // OnLoad reads all pixel data while the stream is open, so the bitmap stays usable
            // after the using statement disposes the stream.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            BitmapSource source = decoder.Frames[0];
            BitmapSource bgra = source.Format == PixelFormat.Bgra32
                ? source
                : new FormatConvertedBitmap(source, PixelFormat.Bgra32, null, 0);
            if (bgra.CanFreeze) bgra.Freeze();
            return BitmapFrame.Create(bgra);
        }

        /// <summary>
        /// Builds one NV12 frame: a luma plane of width×height bytes followed by an interleaved U,V
        /// plane half that size, with one pair per 2×2 block. Width and height must be the even,
        /// padded sizes; 642×362 gives 232,404 luma bytes and 348,606 bytes in all.
        /// </summary>
        private static byte[] ConvertToNv12(BitmapFrame frame, int width, int height)
        {
            int sourceWidth = frame.PixelWidth;
            int sourceHeight = frame.PixelHeight;
            int sourceStride = checked(sourceWidth * 4);
            var source = new byte[checked(sourceStride * sourceHeight)];
            frame.CopyPixels(source, sourceStride, 0);

            // Store each pixel as B,G,R,A. Pad odd dimensions by repeating the
            // final column/row, which avoids a black seam in the MP4.
            var padded = new byte[checked(width * height * 4)];
            for (int y = 0; y < sourceHeight; y++)
            {
                // Rows are written at the padded row length of width×4, so when the width was
                // padded each source row falls 4 bytes short of it.
                Array.Copy(source, y * sourceStride, padded, y * width * 4, sourceStride);
                if (width != sourceWidth)
                    Array.Copy(padded, y * width * 4 + sourceStride - 4, padded, y * width * 4 + sourceStride, 4);
            }
            if (height != sourceHeight)
                Array.Copy(padded, (sourceHeight - 1) * width * 4, padded, sourceHeight * width * 4, width * 4);

            int lumaCount = checked(width * height);
            var output = new byte[checked(lumaCount + lumaCount / 2)];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int p = (y * width + x) * 4;
                    double red = padded[p + 2], green = padded[p + 1], blue = padded[p];
                    // Luma for each pixel starts at an offset of 16: black gives 16, and white
                    // gives 16 + 0.859×255 ≈ 235.
                    output[y * width + x] = ToByte(16 + 0.257 * red + 0.504 * green + 0.098 * blue);
                }
            }

            for (int y = 0; y < height; y += 2)
            {
                for (int x = 0; x < width; x += 2)
                {
                    // Chroma sums the four pixels of the block and divides by 4 inside the
                    // formula, which averages them. Uniform white sums to 1020 per channel, the
                    // weights cancel to 0, and both bytes come out as 128.
                    double red = 0, green = 0, blue = 0;
                    for (int yy = 0; yy < 2; yy++)
                        for (int xx = 0; xx < 2; xx++)
                        {
                            int p = ((y + yy) * width + x + xx) * 4;
                            blue += padded[p]; green += padded[p + 1]; red += padded[p + 2];
                        }
                    // Because x is even, U lands on an even offset and V on the next byte, so each
                    // chroma row holds width bytes for width/2 pairs.
                    int uvIndex = lumaCount + (y / 2) * width + x;
                    output[uvIndex] = ToByte(128 + (-0.148 * red - 0.291 * green + 0.439 * blue) / 4);
                    output[uvIndex + 1] = ToByte(128 + (0.439 * red - 0.368 * green - 0.071 * blue) / 4);
                }
            }
            return output;
        }

        /// <summary>
        /// Rounds to the nearest integer and clamps to 0..255, so formula overshoot cannot wrap
        /// around.
        /// </summary>
        private static byte ToByte(double value) => (byte)Math.Clamp((int)Math.Round(value), 0, 255);

        /// <summary>
        /// Uses 0.12 bit per pixel per frame, clamped between 2,000,000 and 50,000,000. For
        /// example, 1920×1080 at 30 fps gives 7,464,960, while 640×480 at 30 fps gives 1,105,920
        /// and is raised to 2,000,000.
        /// </summary>
        private static int BitRate(int width, int height, int framesPerSecond)
            => (int)Math.Clamp(Math.Round((double)width * height * framesPerSecond * 0.12), 2_000_000, 50_000_000);

        private static void SetSize(IMFAttributes attributes, Guid key, int width, int height)
            => attributes.SetUINT64(key, PackPair(width, height));
        private static void SetRatio(IMFAttributes attributes, Guid key, int numerator, int denominator)
            => attributes.SetUINT64(key, PackPair(numerator, denominator));
        /// <summary>
        /// Puts the first value in the upper 32 bits and the second in the lower 32 bits of one
        /// 64-bit attribute, so 1920 and 1080 become 1920×2^32 + 1080.
        /// </summary>
        private static long PackPair(int high, int low) => ((long)(uint)high << 32) | (uint)low;

        /// <summary>
        /// Fully releases a COM object and ignores null and non-COM values, which is why the
        /// cleanup code can pass every variable unconditionally.
        /// </summary>
        private static void Release(object? value)
        {
            if (OperatingSystem.IsWindows() && value != null && Marshal.IsComObject(value))
                Marshal.FinalReleaseComObject(value);
        }
        private static void TryDelete(string path)
        {
            // Failures are swallowed so that cleanup never replaces the exception that triggered
            // it.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception) { /* Best-effort cleanup. */ }
        }

        /// <summary>
        /// What a turntable folder's Turntable.json says about the sequence: the fraction of the
        /// requested frames that finished, and the frame size. Both are null when the manifest is
        /// missing or lacks them.
        /// </summary>
        internal static TurntableQuality QualityReport(string directory)
        {
            // A null directory becomes an empty string, which leaves just Turntable.json relative
            // to the working directory.
            string path = Path.Combine(directory ?? string.Empty, "Turntable.json");
            if (!File.Exists(path))
                return new TurntableQuality(null, null);
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                var root = document.RootElement;
                // The fraction is totalFrames divided by requestedFrames and needs both as
                // integers with a positive count; 90 of 120 gives 0.75, and values above 1 are
                // clamped.
                double? fraction = root.TryGetProperty("totalFrames", out var total) && total.TryGetInt32(out int completed)
                    && root.TryGetProperty("requestedFrames", out var requested) && requested.TryGetInt32(out int count) && count > 0
                        ? Math.Clamp(completed / (double)count, 0.0, 1.0)
                        : null;
                // A label such as 1920×1080 is produced only when both width and height are
                // integers.
                string? resolution = root.TryGetProperty("width", out var width) && width.TryGetInt32(out int pixelsWide)
                    && root.TryGetProperty("height", out var height) && height.TryGetInt32(out int pixelsHigh)
                        ? pixelsWide + "×" + pixelsHigh
                        : null;
                return new TurntableQuality(fraction, resolution);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                // An unreadable or malformed manifest gives the same empty report as a missing
                // one, while other exception types propagate.
                return new TurntableQuality(null, null);
            }
        }

        /// <summary>
        /// Encodes the folder's frames at the frame rate its Turntable.json records (30 without
        /// one). The displayed frame, when given, becomes the folder's thumbnail once the MP4 is
        /// saved. Cancellation is reported as the "Cancelling" phase before it is thrown.
        /// </summary>
        internal static async Task<string> EncodeAsync(
            string sourceDirectory,
            string outputPath,
            CancellationToken cancellationToken,
            Action<TurntableEncodingProgress>? reportProgress,
            BitmapSource? displayedFrame = null)
        {
            // Counting the frames first fails fast on a bad folder before any task starts, and it
            // lets a percent be turned into a frame number.
            int frameCount = FindFrames(sourceDirectory).Length;
            // The registration is disposed when the method ends, so a later cancellation of the
            // same token reports nothing.
            using var cancelling = cancellationToken.Register(
                () => reportProgress?.Invoke(new TurntableEncodingProgress("Cancelling", 0, 0)));
            // The percent is mapped onto frames: 50 percent of 120 frames reports frame 60 and a
            // fraction of 0.5.
            string saved = await CreateMp4AtPathAsync(
                sourceDirectory, outputPath, ReadFrameRate(sourceDirectory),
                (percent, text) => reportProgress?.Invoke(new TurntableEncodingProgress(
                    text, (int)Math.Round(percent / 100.0 * frameCount), percent / 100.0)),
                cancellationToken);
            // This is reached only after the MP4 was saved, because a failed or cancelled encode
            // throws out of the await first; any existing thumbnail is overwritten.
            if (displayedFrame != null)
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(displayedFrame));
                using var stream = File.Create(Path.Combine(sourceDirectory, ThumbnailFileName));
                encoder.Save(stream);
            }
            return saved;
        }

        /// <summary>Whether a complete MP4 of this folder sits at outputPath.</summary>
        internal static bool IsBuilt(string sourceDirectory, string outputPath)
        {
            // Applies the same .mp4 appending rule as CreateMp4, so it checks the path the encoder
            // would have produced, and a zero-length file counts as not built.
            if (string.IsNullOrWhiteSpace(outputPath))
                return false;
            string path = string.Equals(Path.GetExtension(outputPath), ".mp4", StringComparison.OrdinalIgnoreCase)
                ? outputPath : outputPath + ".mp4";
            return File.Exists(path) && new FileInfo(path).Length > 0 && Directory.Exists(sourceDirectory);
        }

        /// <summary>
        /// Copies the frame at frameIndex (clamped to the sequence) to the folder's thumbnail.
        /// </summary>
        internal static void SaveThumbnail(string directory, int frameIndex)
        {
            // For example, with 120 frames an index of -5 picks the first frame and 500 picks the
            // last.
            string[] frames = FindFrames(directory);
            string frame = frames[Math.Clamp(frameIndex, 0, frames.Length - 1)];
            // Copies the PNG bytes unchanged and overwrites any existing thumbnail.
            File.Copy(frame, Path.Combine(directory, ThumbnailFileName), true);
        }

        /// <summary>Not a frame_*.png name, so a turntable folder's frames never include it.</summary>
        private const string ThumbnailFileName = "Thumbnail.png";

        /// <summary>
        /// Returns the manifest's frameRate when it is an integer from 1 to 120. Otherwise, or when
        /// the file is missing or cannot be read or parsed, it returns 30.
        /// </summary>
        private static int ReadFrameRate(string directory)
        {
            try
            {
                string path = Path.Combine(directory, "Turntable.json");
                if (File.Exists(path))
                {
                    using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                    if (document.RootElement.TryGetProperty("frameRate", out var rate) && rate.TryGetInt32(out int value)
                        && value is >= 1 and <= 120)
                        return value;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
            return 30;
        }
    }

    /// <summary>Completed fraction of the requested frames and the frame size label.</summary>
    internal sealed record TurntableQuality(double? Fraction, string? ResolutionLabel);

    /// <summary>One encoding step: its phase text, the frames done and the fraction done.</summary>
    internal sealed record TurntableEncodingProgress(string Phase, int Frame, double Fraction);
}
