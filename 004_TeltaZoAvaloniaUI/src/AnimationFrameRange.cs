/*
 * Maps an animation of a given duration and frame rate onto 1-based frame numbers and picks an
 * inclusive span of them, chosen either by frame numbers or by a time interval. Frame k samples
 * time (k-1)/fps, capped at the duration. Both factories check the span against the frame total
 * from CountFrames before calling the private constructor. TimeAt turns a position inside the span
 * back into seconds.
 */
namespace Teltazo.AvaloniaUI;

internal sealed record AnimationFrameRange
{
    private AnimationFrameRange(double durationSeconds, int framesPerSecond, int firstFrame, int lastFrame)
    {
        DurationSeconds = durationSeconds;
        FramesPerSecond = framesPerSecond;
        FirstFrame = firstFrame;
        LastFrame = lastFrame;
    }

    internal double DurationSeconds { get; }
    internal int FramesPerSecond { get; }
    internal int FirstFrame { get; }
    internal int LastFrame { get; }
    internal int FrameCount => LastFrame - FirstFrame + 1;

    internal double TimeAt(int index)
    {
        if (index < 0 || index >= FrameCount)
            throw new ArgumentOutOfRangeException(nameof(index));

        // Subtracting 1 turns the 1-based frame number into a 0-based source index; at 2 fps with
        // FirstFrame 3, index 1 samples source index 3, which is 1.5 s.
        return SampleTime(FirstFrame - 1 + index, DurationSeconds, FramesPerSecond);
    }

    internal static AnimationFrameRange FromFrames(double durationSeconds, int framesPerSecond, int firstFrame, int lastFrame)
    {
        int total = CountFrames(durationSeconds, framesPerSecond);
        if (firstFrame < 1 || firstFrame > total)
            throw new ArgumentOutOfRangeException(nameof(firstFrame));
        if (lastFrame < firstFrame || lastFrame > total)
            throw new ArgumentOutOfRangeException(nameof(lastFrame));
        return new AnimationFrameRange(durationSeconds, framesPerSecond, firstFrame, lastFrame);
    }

    internal static AnimationFrameRange FromTimes(
        double durationSeconds,
        int framesPerSecond,
        double startTime,
        double endTime)
    {
        int total = CountFrames(durationSeconds, framesPerSecond);
        if (!double.IsFinite(startTime) || startTime < 0.0 || startTime > durationSeconds)
            throw new ArgumentOutOfRangeException(nameof(startTime));
        if (!double.IsFinite(endTime) || endTime < startTime || endTime > durationSeconds)
            throw new ArgumentOutOfRangeException(nameof(endTime));

        // Binary search over the source indices 0..total-1, valid because SampleTime never
        // decreases as the index grows. With after false it finds the first index whose time is at
        // least the given time; with after true, the first whose time is strictly greater; if no
        // index qualifies it returns total.
        int Boundary(double time, bool after)
        {
            int low = 0;
            int high = total;
            while (low < high)
            {
                int mid = low + ((high - low) / 2);
                double t = SampleTime(mid, durationSeconds, framesPerSecond);
                if (t < time || (after && t == time)) low = mid + 1; else high = mid;
            }
            return low;
        }

        // Together these form a half-open index range [first, last): 2 s at 2 fps gives times 0,
        // 0.5, 1, 1.5, 2, so start 0.3 and end 1.0 give first 1 and last 3, which are frames 2..3
        // at 0.5 s and 1.0 s.
        int first = Boundary(startTime, false);
        int last = Boundary(endTime, true);
        // Happens when no sample time falls inside the interval, e.g. 0.6 to 0.9 s at 2 fps makes
        // first and last both 2.
        if (first >= last)
            throw new ArgumentException("The selected time interval contains no animation frames.");
        return new AnimationFrameRange(durationSeconds, framesPerSecond, first + 1, last);
    }

    private static int CountFrames(double durationSeconds, int framesPerSecond)
    {
        if (!double.IsFinite(durationSeconds) || durationSeconds < 0.0)
            throw new ArgumentOutOfRangeException(nameof(durationSeconds));
        if (framesPerSecond <= 0)
            throw new ArgumentOutOfRangeException(nameof(framesPerSecond));
        // The +1 counts both endpoints, and the ceiling adds a frame for a partial last interval:
        // 2.3 s at 2 fps gives ceil(4.6) = 5, so 6 frames, with the last capped at 2.3 s. A zero
        // duration gives one frame at time 0.
        double exact = Math.Ceiling(durationSeconds * framesPerSecond);
        if (!double.IsFinite(exact) || exact > int.MaxValue - 1)
            throw new ArgumentOutOfRangeException(nameof(durationSeconds), "The animation contains too many frames.");
        return checked((int)exact + 1);
    }

    private static double SampleTime(int sourceIndex, double durationSeconds, int framesPerSecond)
    {
        // The cap keeps the last frame on the duration and keeps times non-decreasing for the
        // search in FromTimes.
        return Math.Min(durationSeconds, sourceIndex / (double)framesPerSecond);
    }
}
