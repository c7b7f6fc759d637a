/*
 * Declares enumerations naming the options for camera up-axis, camera and composition capture,
 * explosion and rotation settings, and input matching; they carry no logic.
 */
namespace Teltazo.Cyborg3D.Animation
{
    public enum CameraUpAxis
    {
        /// <summary>
        /// Free is the first member, so an unset CameraUpAxis value defaults to it.
        /// </summary>
        Free,
        PositiveX, PositiveY, PositiveZ,
        NegativeX, NegativeY, NegativeZ,
    }

    public enum CameraCaptureKind { Initial, AtPlayhead, ReplaceSelected }

    public enum CompositionCaptureKind { Save, Update, Keyframe }

    internal enum ExplosionCenter { EntireModel, SelectedObjects }
    internal enum ExplosionTiming { Simultaneous, Sequential }
    internal enum ExplosionTracks { SingleTrack, TrackPerObject }
    internal enum RotationCenter { FirstSelected, Combined, EachObject }
}

namespace Teltazo.Cyborg3D
{
    public enum MatchType
    {
        /// <summary>
        /// IgnoreInput is the first member and thus the default for an unset MatchType.
        /// </summary>
        IgnoreInput,
        PreserveInput,
        ClosestToInput,
    }
}
