/*
 * Converts between the modeling camera and a stored, platform-neutral camera pose for animation
 * keyframes. The rotation struct turns an axis frame into a unit quaternion and back into axes,
 * blends two rotations, and re-aims a rotation at a new viewing direction. The pose record derives
 * new poses through those helpers and validates each result. Capture and ToCamera are inverse
 * mappings that treat the placement origin as the target and put the eye TargetDistance along its
 * Z axis.
 */
namespace Teltazo.VPGATopLevelObjects.Animation;

using System.Text.Json.Serialization;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

/// <summary>Platform-neutral view pose. Rotation is a unit (X,Y,Z,W) quaternion.</summary>
public readonly record struct IwCameraRotation(double X, double Y, double Z, double W) {
    double Dot(IwCameraRotation b) => X * b.X + Y * b.Y + Z * b.Z + W * b.W;
    IwCameraRotation Scale(double s) => new(X * s, Y * s, Z * s, W * s);
    IwCameraRotation Add(IwCameraRotation b) => new(X + b.X, Y + b.Y, Z + b.Z, W + b.W);
    IwCameraRotation Unit() => Scale(1 / Math.Sqrt(Dot(this)));
    /// <summary>
    /// The squared norm must be within 1e-6 of 1, so only unit quaternions pass.
    /// </summary>
    internal bool Valid() => double.IsFinite(Dot(this)) && Math.Abs(Dot(this) - 1) < 1e-6;

    internal static IwCameraRotation From(IwAxis2Placement frame) {
        IwVector3d x = frame.XAxis, y = frame.YAxis, z = frame.ZAxis;
        double trace = x.x + y.y + z.z;
        IwCameraRotation q;
        // The branch follows the largest of the trace and diagonal terms, so the square-root
        // argument stays well above zero; the final Unit removes rounding drift.
        if (trace > 0) {
            double s = 2 * Math.Sqrt(trace + 1);
            q = new((y.z - z.y) / s, (z.x - x.z) / s, (x.y - y.x) / s, s / 4);
        } else if (x.x > y.y && x.x > z.z) {
            double s = 2 * Math.Sqrt(1 + x.x - y.y - z.z);
            q = new(s / 4, (y.x + x.y) / s, (z.x + x.z) / s, (y.z - z.y) / s);
        } else if (y.y > z.z) {
            double s = 2 * Math.Sqrt(1 + y.y - x.x - z.z);
            q = new((y.x + x.y) / s, s / 4, (z.y + y.z) / s, (z.x - x.z) / s);
        } else {
            double s = 2 * Math.Sqrt(1 + z.z - x.x - y.y);
            q = new((z.x + x.z) / s, (z.y + y.z) / s, s / 4, (x.y - y.x) / s);
        }
        return q.Unit();
    }
    /// <summary>
    /// These are the rotated frame axes; for the identity (0,0,0,1) they are the world X, Y and Z
    /// axes.
    /// </summary>
    internal (IwVector3d X, IwVector3d Y, IwVector3d Z) Axes() => (
        new IwVector3d(1 - 2 * (Y*Y+Z*Z), 2*(X*Y+W*Z), 2*(X*Z-W*Y)),
        new IwVector3d(2*(X*Y-W*Z), 1 - 2*(X*X+Z*Z), 2*(Y*Z+W*X)),
        new IwVector3d(2*(X*Z+W*Y), 2*(Y*Z-W*X), 1 - 2*(X*X+Y*Y)));
    internal static IwCameraRotation Interpolate(IwCameraRotation a, IwCameraRotation b, double t) {
        double dot = a.Dot(b);
        // Since q and -q are the same rotation, flipping b makes the blend take the shorter path.
        if (dot < 0) { b = b.Scale(-1); dot = -dot; }
        // When the rotations nearly coincide, sin(th) approaches zero, so a normalized linear
        // blend replaces the spherical formula.
        if (dot > .9995) return a.Scale(1 - t).Add(b.Scale(t)).Unit();
        double th = Math.Acos(Math.Clamp(dot, -1, 1));
        return a.Scale(Math.Sin((1 - t) * th) / Math.Sin(th))
            .Add(b.Scale(Math.Sin(t * th) / Math.Sin(th))).Unit();
    }
    internal IwCameraRotation Aim(IwVector3d back) {
        var f = Axes();
        double d = Math.Clamp(f.Z.Dot(back), -1, 1);
        IwVector3d c = f.Z * back;
        // The general formula divides by 1 + d, so when the current Z and back are almost opposite
        // the vector is instead turned half a turn about the current Y axis.
        IwVector3d Turn(IwVector3d v) => d < -.9999999999 ? 2 * f.Y.Dot(v) * f.Y - v : v + c * v + (1 / (1 + d)) * (c * (c * v));
        // Removing the component along back keeps x perpendicular to the new viewing axis despite
        // rounding.
        IwVector3d x = Turn(f.X); x -= x.Dot(back) * back; x.Unitize();
        IwAxis2Placement p = new();
        p.SetCanonical(IwVector3d.Zero, x, back * x);
        return From(p);
    }
}

/// <summary>Platform-neutral camera view pose. It deliberately
/// excludes the viewport's transient aspect ratio and time-bearing motion.
/// </summary>
public sealed record IwCameraPose {
    public IwCameraVector Eye { get; init; }
    public IwCameraRotation Rotation { get; init; } = new(0, 0, 0, 1);
    public double TargetDistance { get; init; } = 25.0;
    public double ViewAngle { get; init; } = 20.0;
    public double ViewSize { get; init; } = 1.0;
    public bool Perspective { get; init; }
    /// <summary>
    /// Z points from the target back toward the eye: with Eye (0,0,25), identity rotation and
    /// distance 25, LookAt is the origin.
    /// </summary>
    [JsonIgnore] public IwCameraVector LookAt => Eye - IwCameraVector.From(Rotation.Axes().Z) * TargetDistance;
    [JsonIgnore] public IwCameraVector Up => IwCameraVector.From(Rotation.Axes().Y);

    public IwCameraPose WithUpVector(IwCameraVector direction, bool stabilizePole = false) {
        if (!direction.Valid() || direction.LengthSquared() <= 1e-20)
            throw new InvalidDataException("Enter a finite, nonzero camera up vector.");
        var axes = Rotation.Axes();
        IwVector3d projected = direction.ToVector() / Math.Sqrt(direction.LengthSquared());
        // After the part along the view axis is removed, the remaining length, sine, is the sine
        // of the angle between the requested up and that axis.
        projected -= projected.Dot(axes.Z) * axes.Z;
        double sine = projected.Length();
        if (sine < 1e-8) {
            // With stabilizePole, a request nearly parallel to the view axis keeps the current
            // pose rather than failing.
            if (stabilizePole) return this;
            throw new InvalidDataException("Choose an up vector that is not parallel to the camera's viewing direction.");
        }
        projected /= sine;
        IwVector3d right = projected * axes.Z; right.Unitize();
        IwAxis2Placement target = new(); target.SetCanonical(IwVector3d.Zero, right, axes.Z * right);
        IwCameraRotation sourceQuaternion = Rotation, targetQuaternion = IwCameraRotation.From(target);
        if (stabilizePole && sine < 2e-2) {
            // Smoothstep weight: sine 0.01 gives tw 0.5 and stays 0.5, while sine 0.005 gives 0.25
            // and then 0.15625, so the turn fades out near the pole instead of snapping.
            double tw = Math.Clamp(sine / 2e-2, 0, 1); tw *= tw * (3 - 2 * tw);
            targetQuaternion = IwCameraRotation.Interpolate(sourceQuaternion, targetQuaternion, tw);
        }
        var next = this with { Rotation = targetQuaternion };
        next.Validate();
        return next;
    }
    public IwCameraPose WithPoints(IwCameraVector eye, IwCameraVector lookAt) {
        var back = eye - lookAt; double distance = Math.Sqrt(back.LengthSquared());
        if (!eye.Valid() || !lookAt.Valid() || distance <= 1e-10)
            throw new InvalidDataException("The eye and look-at points must be finite and separate.");
        // Aim turns the current frame onto the new direction; for example, eye (0,0,10) and
        // look-at at the origin give distance 10 and back (0,0,1).
        var next = this with { Eye = eye, TargetDistance = distance, Rotation = Rotation.Aim(back.ToVector() / distance) };
        next.Validate();
        return next;
    }

    public static IwCameraPose Capture(IwCamera camera) {
        var placement = camera.CameraPlacement;
        var pose = new IwCameraPose {
            Eye = IwCameraVector.From(placement.Origin + camera.TargetDistance * placement.ZAxis),
            Rotation = IwCameraRotation.From(placement), TargetDistance = camera.TargetDistance,
            ViewAngle = camera.ViewAngleDeg, ViewSize = camera.ViewSize,
            Perspective = camera.IsPerspectiveProjection,
        };
        pose.Validate();
        return pose;
    }

    /// <summary>
    /// The aspect ratio is a parameter because the pose does not store it.
    /// </summary>
    public IwCamera ToCamera(double aspectRatio) {
        var axes = Rotation.Axes();
        IwAxis2Placement frame = new();
        frame.SetCanonical(Eye.ToVector() - TargetDistance * axes.Z, axes.X, axes.Y);
        return new IwCamera {
            CameraPlacement = frame, TargetDistance = TargetDistance, ViewAngleDeg = ViewAngle,
            ViewSize = ViewSize, IsPerspectiveProjection = Perspective, AspectRatio = aspectRatio,
        };
    }

    public void Validate() {
        // Accepted ranges are TargetDistance in (0, 1e15], ViewAngle in [0.01, 179] and ViewSize
        // in (0, 1e15].
        if (!Eye.Valid() || !Rotation.Valid() || !double.IsFinite(TargetDistance)
            || TargetDistance <= 0 || TargetDistance > 1e15 || !double.IsFinite(ViewAngle)
            || ViewAngle < .01 || ViewAngle > 179 || !double.IsFinite(ViewSize)
            || ViewSize <= 0 || ViewSize > 1e15)
            throw new InvalidDataException("Invalid camera view in animation keyframe.");
    }
}
