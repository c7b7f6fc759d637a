/*
 * Holds the turntable render settings and validates them. It turns frame and shutter-sample
 * indices into eased rotation angles, names frame files, and builds a Windows batch script that
 * encodes the frames into MP4 with FFmpeg. ValidatedCopy checks every range and returns a separate
 * instance with a normalized folder path. VideoCommand validates before building its script, while
 * the angle methods check only their indices.
 */
using System.Globalization;
using System.IO;

namespace Teltazo.AvaloniaUI;

internal sealed class TurntableRenderSettings
{
  public int FrameCount { get; set; } = 120;
  public int FramesPerSecond { get; set; } = 30;
  public int TemporalSamples { get; set; } = 8;
  public bool MotionBlurEnabled { get; set; }
  public string Axis { get; set; } = "Z";
  public bool Clockwise { get; set; }
  public double EaseInPercent { get; set; }
  public double EaseOutPercent { get; set; }
  public TurntableOutputMode OutputMode { get; set; }
  public string OutputParentDirectory { get; set; } = "";

  /// <summary>
  /// Throws on the first rule broken. The result is a new object, so later edits to this instance
  /// do not change it; its folder is made absolute with GetFullPath.
  /// </summary>
  public TurntableRenderSettings ValidatedCopy()
  {
    if (FrameCount is < 2 or > 10000)
      throw new ArgumentOutOfRangeException(nameof(FrameCount),
        "Choose between 2 and 10,000 frames.");
    if (FramesPerSecond is < 1 or > 120)
      throw new ArgumentOutOfRangeException(nameof(FramesPerSecond),
        "Choose between 1 and 120 frames per second.");
    if (TemporalSamples is < 1 or > 64)
      throw new ArgumentOutOfRangeException(nameof(TemporalSamples), "Choose between 1 and 64 temporal samples.");
    if (Axis is not ("X" or "Y" or "Z"))
      throw new ArgumentException("Choose the X, Y or Z turntable axis.");
    if (!double.IsFinite(EaseInPercent) || EaseInPercent is < 0 or > 100)
      throw new ArgumentOutOfRangeException(nameof(EaseInPercent), "Ease In must be between 0% and 100%.");
    if (!double.IsFinite(EaseOutPercent) || EaseOutPercent is < 0 or > 100)
      throw new ArgumentOutOfRangeException(nameof(EaseOutPercent), "Ease Out must be between 0% and 100%.");
    // Keeping the sum at or under 100% keeps EasedDistance's divisor at 0.5 or more.
    if (EaseInPercent + EaseOutPercent > 100)
      throw new ArgumentException("Ease In and Ease Out cannot total more than 100%.");
    if (!Enum.IsDefined(OutputMode))
      throw new ArgumentOutOfRangeException(nameof(OutputMode));
    if (string.IsNullOrWhiteSpace(OutputParentDirectory) ||
      !Path.IsPathFullyQualified(OutputParentDirectory))
      throw new ArgumentException("Choose an absolute output folder.");
    return new TurntableRenderSettings
    {
      FrameCount = FrameCount,
      FramesPerSecond = FramesPerSecond,
      TemporalSamples = TemporalSamples,
      MotionBlurEnabled = MotionBlurEnabled,
      Axis = Axis,
      Clockwise = Clockwise,
      EaseInPercent = EaseInPercent,
      EaseOutPercent = EaseOutPercent,
      OutputMode = OutputMode,
      OutputParentDirectory = Path.GetFullPath(OutputParentDirectory)
    };
  }

  /// <summary>Angle of an animation frame in degrees.</summary>
  public double AngleForFrame(int index)
  {
    // Frames span the turn inclusively: frame 0 is at 0° and the last frame at a full ±360°. With
    // 120 frames, frame 60 is at normalized time 60/119.
    if (FrameCount < 2 || index < 0 || index >= FrameCount)
      throw new ArgumentOutOfRangeException(nameof(index));
    return AngleForNormalizedTime(index / (double)(FrameCount - 1));
  }

  /// <summary>Evenly distributed shutter samples across the current frame interval.</summary>
  public double AngleForTemporalSample(int frameIndex, int sampleIndex)
  {
    // Sample offsets are centred inside the frame: 4 samples give −0.375, −0.125, 0.125 and 0.375
    // frames. Time can leave 0–1 at the ends, so whole turns are split off with Floor. With 120
    // frames and no easing, frame 0's first sample maps to −360° plus about 358.9°, roughly −1.1°,
    // continuing smoothly across the loop.
    if (FrameCount < 2 || frameIndex < 0 || frameIndex >= FrameCount)
      throw new ArgumentOutOfRangeException(nameof(frameIndex));
    var samples = EffectiveTemporalSamples;
    if (sampleIndex < 0 || sampleIndex >= samples)
      throw new ArgumentOutOfRangeException(nameof(sampleIndex));
    var offset = (sampleIndex + 0.5) / samples - 0.5;
    var time = (frameIndex + offset) / (FrameCount - 1);
    var turn = Math.Floor(time);
    var local = time - turn;
    return turn * (Clockwise ? -360.0 : 360.0) + AngleForNormalizedTime(local);
  }

  /// <summary>Disabled motion blur renders the frame exactly once.</summary>
  public int EffectiveTemporalSamples => MotionBlurEnabled ? TemporalSamples : 1;

  /// <summary>
  /// Counter-clockwise is positive and clockwise negative.
  /// </summary>
  private double AngleForNormalizedTime(double time)
  {
    // Exact endpoints guarantee that first/final poses never accumulate floating-point error.
    if (time <= 0)
      return 0;
    if (time >= 1)
      return Clockwise ? -360 : 360;

    var ease = EaseInPercent / 100.0;
    var decay = EaseOutPercent / 100.0;
    var eased = EasedDistance(time, ease, decay);

    return (Clockwise ? -360.0 : 360.0) * eased;
  }

  /// <summary>
  /// The velocity rises linearly during ease-in, stays constant in the middle and falls linearly
  /// during ease-out. Dividing by the area under that profile makes the distance reach 1 at time 1.
  /// With ease-in 0.2, the divisor is 0.9 and time 0.2 gives 0.111 from both the ramp and the
  /// linear formula, so the curve is continuous.
  /// </summary>
  private static double EasedDistance(double time, double easeIn, double easeOut)
  {
    var numerator = 1.0 - (easeIn + easeOut) * 0.5;
    if (easeIn > 0 && time < easeIn)
      return time * time / (2 * easeIn * numerator);
    if (easeOut <= 0 || time <= 1 - easeOut)
      return (time - easeIn * 0.5) / numerator;

    // Time spent inside the ease-out span. With ease-out 0.2 and time 1 the result is (0.8 + 0.2 −
    // 0.1) / 0.9 = 1.
    var eventualSlowdown = time - (1 - easeOut);
    return (1 - easeOut - easeIn * 0.5 + eventualSlowdown - eventualSlowdown * eventualSlowdown / (2 * easeOut)) /
      numerator;
  }

  /// <summary>
  /// Names are one-based with six digits, so index 0 gives frame_000001.png. This matches the
  /// script's -start_number 1 and frame_%06d pattern.
  /// </summary>
  public static string FrameFileName(int index)
  {
    if (index < 0 || index >= 10000)
      throw new ArgumentOutOfRangeException(nameof(index));
    return "frame_" + (index + 1).ToString("D6", CultureInfo.InvariantCulture) + ".png";
  }

  /// <summary>
  /// Throws for invalid settings, like ValidatedCopy. %~dp0 resolves to the script's own folder, so
  /// the script must sit beside the frames. -n refuses to overwrite an existing turntable.mp4. The
  /// pad filter rounds odd dimensions up to even, as yuv420p requires. FFmpeg's exit code becomes
  /// the script's.
  /// </summary>
  public string VideoCommand()
  {
    var validated = ValidatedCopy();
    return "@echo off\r\n" +
      "setlocal DisableDelayedExpansion\r\n" +
      "where ffmpeg >nul 2>nul\r\n" +
      "if errorlevel 1 (\r\n" +
      "  echo FFmpeg was not found. Install FFmpeg and add its bin folder to PATH.\r\n" +
      "  exit /b 1\r\n" +
      ")\r\n" +
      "ffmpeg -n -framerate " + validated.FramesPerSecond.ToString(CultureInfo.InvariantCulture) +
      " -start_number 1 -i \"%~dp0frame_%%06d.png\" " +
      "-vf \"pad=ceil(iw/2)*2:ceil(ih/2)*2\" -c:v libx264 -crf 18 -pix_fmt yuv420p -movflags +faststart \"%~dp0turntable.mp4\"\r\n" +
      "exit /b %errorlevel%\r\n";
  }
}
