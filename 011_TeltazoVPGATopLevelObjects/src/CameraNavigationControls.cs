/*
 * Keeps a camera's navigation within optional constraints: a fixed up direction, a fixed eye
 * height along that direction, and a fixed eye-to-target distance. Reanchor records the camera
 * definition object, its pose, the eye height and the distance. Apply then reshapes the current
 * pose to meet the active locks, writes it back through WritePose and refreshes those anchors. The
 * lock setters reanchor first, so each lock holds the values the camera has when it is turned on.
 */
using System;
using System.IO;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.VPGATopLevelObjects;

internal sealed class CameraNavigationControls : ICameraNavigationControls
{
    private readonly Camera camera;
    private IwCamera anchoredCamera;
    private double height;
    private double distance;
    private IwCameraPose lastPose;

    public CameraNavigationControls(Camera camera) => this.camera = camera;

    public IwCameraVector? UpLock { get; private set; }
    public bool LockHeight { get; private set; }
    public bool LockDistance { get; private set; }
    /// <summary>
    /// Heights are measured along the locked up direction, or along world Y when no up lock is set.
    /// </summary>
    private IwCameraVector HeightAxis => UpLock ?? new(0d, 1d, 0d);

    private static double Dot(IwCameraVector a, IwCameraVector b) =>
        a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    internal void Reanchor()
    {
        anchoredCamera = camera.CameraDefinition;
        lastPose = IwCameraPose.Capture(anchoredCamera);
        height = Dot(lastPose.Eye, HeightAxis);
        distance = lastPose.TargetDistance;
    }

    public void SetUpLock(IwCameraVector? up)
    {
        var pose = IwCameraPose.Capture(camera.CameraDefinition);
        if (up is { } v)
            pose = pose.WithUpVector(v, true);
        // Stored normalized so that dot products with it give true heights, and set before
        // Reanchor so the anchored height uses the new axis.
        UpLock = up is { } w ? w * (1d / Math.Sqrt(w.LengthSquared())) : null;
        WritePose(pose);
        Reanchor();
    }

    public void SetHeightLock(bool enabled)
    {
        // Anchoring before the flag changes makes the lock hold the camera's current height (and
        // distance, in the setter below).
        Reanchor();
        LockHeight = enabled;
    }

    public void SetDistanceLock(bool enabled)
    {
        Reanchor();
        LockDistance = enabled;
    }

    internal void Apply(bool zoom)
    {
        if (UpLock is null && !LockHeight && !LockDistance)
            return;
        // A replaced camera definition object would leave the stored anchors stale, so they are
        // taken again from the new one.
        if (!ReferenceEquals(anchoredCamera, camera.CameraDefinition))
            Reanchor();
        try
        {
            var pose = IwCameraPose.Capture(camera.CameraDefinition);
            var eye = pose.Eye;
            var look = pose.LookAt;
            var up = HeightAxis;
            if (LockHeight)
                eye = eye + up * (height - Dot(eye, up));
            if (LockDistance)
            {
                // During a zoom the camera's new distance is accepted instead of the anchored one.
                var d = zoom ? pose.TargetDistance : distance;
                var offset = eye - look;
                if (LockHeight)
                {
                    // The eye's required height above the target: with height 5 and the target at
                    // 2, eh is 3, and with d = 5 the horizontal offset below is scaled to length
                    // 4.
                    var eh = height - Dot(look, up);
                    // A zoom closer than the vertical gap is clamped to just above it rather than
                    // rejected.
                    if (zoom)
                        d = Math.Max(d, Math.Abs(eh) + 1e-7);
                    if (d < Math.Abs(eh))
                        throw new InvalidDataException("Navigation exceeds the locked height and distance.");
                    // The horizontal part of the eye offset; when the eye sits straight above or
                    // below the target, it is taken from the last pose, and failing that from an
                    // axis perpendicular to up.
                    var radial = offset - up * Dot(offset, up);
                    if (radial.LengthSquared() < 1e-20)
                    {
                        radial = lastPose.Eye - look;
                        radial -= up * Dot(radial, up);
                    }
                    if (radial.LengthSquared() < 1e-20)
                    {
                        // X is used unless up lies close to it, in which case Z keeps the
                        // projection from vanishing.
                        var helper = Math.Abs(up.X) < .8 ? new IwCameraVector(1, 0, 0) : new IwCameraVector(0, 0, 1);
                        radial = helper - up * Dot(helper, up);
                    }
                    eye = look + up * eh + radial *
                        (Math.Sqrt(Math.Max(0d, d * d - eh * eh)) / Math.Sqrt(radial.LengthSquared()));
                }
                else
                {
                    if (offset.LengthSquared() < 1e-20)
                        throw new InvalidDataException("Eye and target must be separate.");
                    // Rescales the offset to length d; an offset of length 10 with d = 4 is scaled
                    // by 0.4.
                    eye = look + offset * (d / Math.Sqrt(offset.LengthSquared()));
                }
            }
            pose = pose.WithPoints(eye, look);
            if (UpLock is { } axis)
                pose = pose.WithUpVector(axis, true);
            WritePose(pose);
            lastPose = pose;
            if (!LockHeight)
                height = Dot(pose.Eye, up);
            // Anchors follow the camera for every lock that is off, and a zoom also re-anchors the
            // distance.
            if (!LockDistance || zoom)
                distance = pose.TargetDistance;
        }
        catch (InvalidDataException)
        {
            // Any InvalidDataException, including the two thrown above, puts the camera back at
            // the last accepted pose.
            WritePose(lastPose);
        }
    }

    private void WritePose(IwCameraPose pose)
    {
        var (xAxis, yAxis, _) = pose.Rotation.Axes();
        var p = new IwAxis2Placement();
        // The placement is positioned at the look-at point with the pose's x and y axes, and the
        // target distance is written beside it.
        p.SetCanonical(pose.LookAt.ToVector(), xAxis, yAxis);
        camera.CameraDefinition.CameraPlacement = p;
        camera.CameraDefinition.TargetDistance = pose.TargetDistance;
    }
}
