using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects.Animation;

[Serializable]
[PersistedContract("psiw.animation-rotation-cycle", 1)]
public sealed class IwAnimationRotationCycle : GraphNode
{
    [PersistedField(1, "[0,0,1]")]
    private IwVector3d axis = new(0, 0, 1);
    [PersistedField(2, "180")]
    private double degrees = 180;
    [PersistedField(3, "false")]
    private bool individualCenters;

    public IwAnimationRotationCycle() : this(null) { }
    public IwAnimationRotationCycle(GraphNode? parent) : base(parent) { Name = "Rotation cycle"; IsCollapsedInTree = true; }
    public IwVector3d Axis { get => axis; set => axis = value; }
    public double Degrees { get => degrees; set => degrees = value; }
    public bool IndividualCenters { get => individualCenters; set => individualCenters = value; }

    /// <summary>
    /// Only a childless cycle on a Shared-mode object track, with a unit axis and a
    /// finite, non-zero angle of at most 36000 degrees, is accepted.
    /// </summary>
    internal void Validate()
    {
        // Cycle is object actual-correction state, not a keyframe path or camera state.
        if (Parent is not IwAnimationTrack track || track.Kind != IwAnimationTrackKind.Objects ||
            track.TransformMode != IwObjectTransformMode.Shared || GetChildren().Size != 0 ||
            !double.IsFinite(degrees) || degrees == 0 || Math.Abs(degrees) > 36000 ||
            !double.IsFinite(axis.x) || !double.IsFinite(axis.y) || !double.IsFinite(axis.z) ||
            Math.Abs(axis.Dot(axis) - 1) > 1E-6)
        {
            throw new InvalidDataException("Invalid rotation cycle settings.");
        }
    }

    /// <summary>
    /// Returns identity during the first cycle, when repeat is off, or with mirror playback;
    /// afterwards it adds degrees once for each completed cycle.
    /// </summary>
    public IwCameraRotation AccumulatedRotation(double time)
    {
        // Prefix repeats; forward repeat source stays within one cycle. Emit cumulative exact rotation.
        if (Parent is not IwAnimationTrack track || !track.RepeatPlayback || track.MirrorPlayback ||
            time <= track.CycleEnd)
        {
            return new IwCameraRotation(0, 0, 0, 1);
        }

        time = Math.Min(time, track.PlaybackEnd);
        double period = track.CycleEnd - track.Start + track.RepeatDelay;
        if (period <= 0) return new IwCameraRotation(0, 0, 0, 1);
        // Start 0, cycle end 2, delay 1 gives a period of 3, so a time of 7 counts 2 completed
        // cycles.
        double completedCycles = Math.Floor((time - track.Start) / period);
        // At an exact period boundary the mapped time still sits at the cycle end, so that cycle
        // is not counted yet.
        if (completedCycles > 0 && (time - track.Start) % period < 1E-10 &&
            track.MapRepeatTime(time) >= track.CycleEnd - 1E-10)
        {
            completedCycles--;
        }
        // The angle is taken mod 360 and then halved into radians for the quaternion; 540 degrees
        // becomes 180, giving a half angle of pi/2.
        double rotation = completedCycles * degrees % 360 * Math.PI / 360;
        double half = Math.Sin(rotation);
        return new IwCameraRotation(axis.x * half, axis.y * half, axis.z * half, Math.Cos(rotation));
    }
}
