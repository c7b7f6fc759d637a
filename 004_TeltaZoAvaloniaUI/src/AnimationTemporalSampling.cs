using System;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Spreads samples evenly over one frame interval centered on the frame time.
/// A single sample returns the exact frame time.
/// </summary>
internal static class AnimationTemporalSampling {
    /// <summary>
    /// Valid only for 1 to 64 samples with sample in [0, samples); any other value throws, reported
    /// under the samples name.
    /// </summary>
    internal static double TimeAt(AnimationFrameRange range, int frame, int sample, int samples) {
        if (samples < 1 || samples > 64 || sample < 0 || sample >= samples) {
            throw new ArgumentOutOfRangeException(nameof(samples));
        }

        double exactTime = range.TimeAt(frame);
        if (samples == 1) {
            return exactTime;
        }

        // Offsets span ±half a frame; at 24 fps with 4 samples, sample 0 sits 0.375/24 s before
        // the frame.
        double offset = ((sample + 0.5) / samples - 0.5) / range.FramesPerSecond;
        // Clamping keeps edge samples inside the clip, so first and last frames may repeat times.
        return Math.Clamp(exactTime + offset, 0.0, range.DurationSeconds);
    }
}
