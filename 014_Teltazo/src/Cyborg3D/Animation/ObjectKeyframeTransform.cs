namespace Teltazo.Cyborg3D.Animation;

using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;

// How a rotation bubble's number maps onto the object's stored rotation basis.
//
// A test rotation is fed through the preview's evaluation and compared to the zero test to
// recover the additional world rotation it produces; the change is conjugated into the stored
// field's own basis.
internal static class ObjectKeyframeTransform
{
    // Whether the object keyframe can enter this mode: object keyframes whose track stores a
    // rotation in one of the first two transform modes.
    internal static bool CanRotate(AnimationPathOverlay.Handle handle) =>
        handle is
        {
            Kind: AnimationPathOverlay.HandleKind.Keyframe,
            Key: IwObjectTransformKeyframe
            {
                Track.TransformMode: IwObjectTransformMode.Shared
            }
        };

    // Builds the frame for one member of the keyed track: the rotation it takes at the stored
    // identity, and the basis recovered from two quarter-turn test rotations about X and Y.
    internal static Frame CreateFrame(
        AnimationEditor editor,
        PlatformContext context,
        IwObjectTransformKeyframe key,
        Guid? objectId)
    {
        var member = ObjectPathGeometry.Members(context, key.Track)
            .First(item => !objectId.HasValue || item.UniqueGUID == objectId);
        var identity = Rotation(new IwCameraRotation(0, 0, 0, 1));
        var half = Math.Sqrt(0.5);
        return new Frame(
            Basis: IwObjectTransformPose.FromPlacement(new IwAxis2Placement(
                IwVector3d.Zero,
                Axis(new IwCameraRotation(half, 0, 0, half)),
                Axis(new IwCameraRotation(0, half, 0, half)))).Rotation,
            AtIdentity: identity);

        IwVector3d Axis(IwCameraRotation probe)
        {
            // Removing the identity-test rotation leaves only the extra world rotation the probe
            // caused.
            var delta = Multiply(Rotation(probe), Inverse(identity));
            var sign = delta.W < 0 ? -1 : 1;
            // Half-angle quaternion of a quarter turn has W and vector length both sqrt(0.5);
            // flipping by W's sign picks the short-way representative, and dividing by half scales
            // the vector part to roughly unit length before Unitize.
            var axis = new IwVector3d(delta.X, delta.Y, delta.Z) * (sign / half);
            axis.Unitize();
            return axis;
        }

        // World rotation of the edited member for one test rotation: what the preview keys it to.
        IwCameraRotation Rotation(IwCameraRotation rotation)
        {
            var deltas = ObjectTransformAnimation.EvaluatePreviewDeltas(
                editor.Sequence,
                context,
                key.Time,
                key.Track,
                key.Pose with { Rotation = rotation },
                (track, at) => track == key.Track ? at : editor.ObjectPreviewTime(track, at),
                ignoreOverridePlaybackState: true);
            var placement = AssemblyTransforms.EditingPlacement(AssemblyTransforms.WorldAt(member, deltas));
            return IwObjectTransformPose.FromPlacement(new IwAxis2Placement(
                IwVector3d.Zero,
                placement.XAxis,
                placement.YAxis)).Rotation;
        }
    }

    // world = B * authored * B~ * I and authored = B~ * world * I~ * B, where B is the basis,
    // I the rotation at the stored identity and ~ the inverse.
    internal sealed record Frame(IwCameraRotation Basis, IwCameraRotation AtIdentity)
    {
        internal IwCameraRotation WorldRotation(IwCameraRotation authored) =>
            Multiply(Multiply(Multiply(Basis, authored), Inverse(Basis)), AtIdentity);

        /// <summary>
        /// Inverse of WorldRotation: feeding its result back through WorldRotation returns the same
        /// world rotation.
        /// </summary>
        internal IwCameraRotation AuthoredRotation(IwCameraRotation world) =>
            Multiply(Multiply(Inverse(Basis), Multiply(world, Inverse(AtIdentity))), Basis);
    }

    /// <summary>
    /// Conjugate; equals the inverse only for unit quaternions, which every rotation built here is
    /// expected to be.
    /// </summary>
    internal static IwCameraRotation Inverse(IwCameraRotation q) =>
        new(-q.X, -q.Y, -q.Z, q.W);

    /// <summary>
    /// Hamilton product a*b with components in X, Y, Z, W order; order matters, so a*b differs from
    /// b*a.
    /// </summary>
    internal static IwCameraRotation Multiply(IwCameraRotation a, IwCameraRotation b) =>
        new(
            a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
            a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
            a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
            a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
}
