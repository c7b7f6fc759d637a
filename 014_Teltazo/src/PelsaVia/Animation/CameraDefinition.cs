/*
 * Lets the user define one camera interactively in the active viewport. StartFrom captures the
 * viewport camera through the read delegate, keeps a return view, sets the distance, height and up
 * locks, and takes over the viewport's navigation controls. Navigation updates from the static
 * NavigationUpdating event reach ViewChanged, which re-fits the navigated view around the stored
 * target under those locks and writes it back through apply. The gizmo, distance, height and up
 * edits all change Pose in the same way and raise Changed. Accept saves the pose through
 * saveCamera or the editor, Finish leaves the viewport at the defined view, and Cancel restores
 * the return view.
 */
using System;
using System.IO;
using Teltazo.SolidsSharp.Core;
using IwAnimation = Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.Cyborg3D.Animation;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.PelsaVia.Animation
{
    /// <summary>Interactively defines one camera in the active viewport, for the sequence or for a scene.</summary>
    internal sealed class CameraDefinition : IDisposable, Teltazo.VPGATopLevelObjects.ICameraNavigationControls
    {
        private readonly AnimationEditor editor;
        /// <summary>
        /// Returns the viewport camera, or null when there is none; every method that writes the
        /// camera checks this first and also takes the aspect ratio from it.
        /// </summary>
        private readonly Func<IwCamera?> read;
        private readonly Action<IwCamera> apply;
        /// <summary>
        /// When set, the definition counts as a scene camera and Accept passes the pose, the name
        /// and the lock settings here instead of to the editor.
        /// </summary>
        private readonly Action<IwAnimation.IwCameraPose, string?, IwAnimation.CameraLockSettings?>? saveCamera;
        /// <summary>
        /// The camera captured by StartFrom, which Cancel writes back; Accept with keepCreating
        /// moves it to the pose just saved.
        /// </summary>
        private IwCamera? returnView;
        /// <summary>
        /// True while this class writes the camera itself, so that ViewChanged ignores the
        /// navigation update that the write causes.
        /// </summary>
        private bool applying;
        /// <summary>
        /// The viewport camera whose NavigationControlsOverride points at this instance, kept so
        /// the override can be removed again.
        /// </summary>
        private Teltazo.VPGATopLevelObjects.Camera? navigationCamera;
        /// <summary>
        /// A non-null Pose is what makes the definition active; Finish and Cancel set it back to
        /// null.
        /// </summary>
        internal IwAnimation.IwCameraPose? Pose { get; private set; }
        internal bool Active => Pose != null;
        internal bool IsSceneCamera => saveCamera != null;
        internal string? DraftName { get; private set; }
        internal bool Inspecting { get; private set; }
        internal event System.Action? Changed;
        internal bool LockDistance { get; set; } = true;
        internal bool LockHeight { get; private set; }
        /// <summary>
        /// The signed projection of the eye onto HeightAxis; while LockHeight is on, ConstrainEye
        /// pins the eye to it.
        /// </summary>
        internal double Height { get; private set; }
        /// <summary>
        /// Null means there is no up constraint; HeightAxis then falls back to +Y, so height still
        /// has an axis.
        /// </summary>
        internal IwAnimation.IwCameraVector? UpLock { get; private set; } = new IwAnimation.IwCameraVector(0, 1, 0);
        private IwAnimation.IwCameraVector HeightAxis => UpLock ?? new IwAnimation.IwCameraVector(0, 1, 0);
        private static double Dot(IwAnimation.IwCameraVector a, IwAnimation.IwCameraVector b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        internal IwAnimation.CameraLockSettings LockSettings => new(LockDistance, LockHeight, UpLock, Height);
        IwAnimation.IwCameraVector? Teltazo.VPGATopLevelObjects.ICameraNavigationControls.UpLock => UpLock;
        bool Teltazo.VPGATopLevelObjects.ICameraNavigationControls.LockHeight => LockHeight;
        bool Teltazo.VPGATopLevelObjects.ICameraNavigationControls.LockDistance => LockDistance;
        void Teltazo.VPGATopLevelObjects.ICameraNavigationControls.SetUpLock(IwAnimation.IwCameraVector? up) => SetUpLock(up);
        void Teltazo.VPGATopLevelObjects.ICameraNavigationControls.SetHeightLock(bool enabled) => SetHeightLock(enabled);
        /// <summary>
        /// Unlike SetHeightLock, this toggle works even when no definition is active.
        /// </summary>
        void Teltazo.VPGATopLevelObjects.ICameraNavigationControls.SetDistanceLock(bool enabled) { LockDistance = enabled; Changed?.Invoke(); }

        /// <summary>
        /// Subscribes to the static navigation event; Dispose is the matching unsubscribe.
        /// </summary>
        internal CameraDefinition(AnimationEditor editor, Func<IwCamera?> read, Action<IwCamera> apply, Action<IwAnimation.IwCameraPose, string?, IwAnimation.CameraLockSettings?>? saveCamera = null)
        { this.editor = editor; this.read = read; this.apply = apply; this.saveCamera = saveCamera; Teltazo.VPGATopLevelObjects.Camera.NavigationUpdating += NavigationUpdating; }

        /// <summary>Starts defining a camera from the current view.</summary>
        internal void Start()
        { StartFrom(null, null); }

        /// <summary>
        /// Does nothing while a definition is already running; the locks are validated before any
        /// other step.
        /// </summary>
        internal void StartFrom(IwAnimation.IwCameraPose? initialView, string? name, IwAnimation.CameraLockSettings? locks = null)
        {
            if (Active)
            {
                return;
            }
            locks?.Validate();
            editor.RequestPause();
            editor.InspectCameraPath(false);
            // Without a readable camera it only reports a status, so Pose stays null and the
            // definition stays inactive.
            IwCamera? device = read();
            if (device == null)
            {
                editor.SetStatus("Activate a model viewport before defining a camera.");
                return;
            }
            editor.EnableCameraFollowingForOperation();
            // The return view is captured from the device before Pose may be replaced by
            // initialView.
            returnView = IwAnimation.IwCameraPose.Capture(device).ToCamera(device.AspectRatio);
            Pose = initialView ?? IwAnimation.IwCameraPose.Capture(device);
            DraftName = name;
            if (locks != null)
            {
                UpLock = locks.UpLock; LockDistance = locks.LockDistance; LockHeight = locks.LockHeight;
                // The stored height is used only when the height lock is on; otherwise it is taken
                // from the eye. In this branch the pose is not passed through ConstrainUp.
                Height = LockHeight ? locks.Height : Dot(Pose.Eye, HeightAxis);
            }
            else
            {
                // A scene camera keeps its own up direction and starts with only the distance locked.
                if (IsSceneCamera) { LockDistance = true; LockHeight = false; }
                // A sequence camera takes the sequence's up lock, or +Y when that is absent.
                UpLock = IsSceneCamera ? null : editor.Sequence.CameraUpLock?.Direction ?? new IwAnimation.IwCameraVector(0, 1, 0);
                Pose = ConstrainUp(Pose);
                Height = Dot(Pose.Eye, HeightAxis);
            }
            Inspecting = false;
            // Reuse the normal navigation contract for the active viewport's camera.
            Teltazo.VPGATopLevelObjects.Camera? active = Teltazo.VPGATopLevelObjects.Global.ActiveViewport?.Camera;
            // Navigation is taken over only when the active viewport's camera is the one that read
            // returns.
            if (active?.CameraDefinition == device)
            {
                navigationCamera = active;
                navigationCamera.NavigationControlsOverride = this;
            }
            Apply(Pose);
            Changed?.Invoke();
            editor.SetStatus("Define camera: orbit around the target with distance locked. Use Edit points in 3D for the eye and target gizmos, then save the view.");
        }

        /// <summary>
        /// Returns the pose unchanged when no up lock is set.
        /// </summary>
        private IwAnimation.IwCameraPose ConstrainUp(IwAnimation.IwCameraPose pose)
        {
            return UpLock is { } up ? pose.WithUpVector(up, true) : pose;
        }

        /// <summary>
        /// Example: axis +Y, Height 2, target at the origin, radius 5, eye (3,7,1). The eye drops
        /// to (3,2,1) and axial is 2. The horizontal part (3,0,1) is scaled to length √21, which
        /// gives a distance of √(4+21)=5.
        /// </summary>
        private IwAnimation.IwCameraVector ConstrainEye(IwAnimation.IwCameraVector eye, IwAnimation.IwCameraVector target, double? radius, bool zoom = false)
        {
            // Height is the absolute signed coordinate on the locked Up axis.
            var axis = HeightAxis;
            if (LockHeight) eye += axis * (Height - Dot(eye, axis));
            // With no radius, only the height constraint applies.
            if (radius == null) return eye;
            var delta = eye - target;
            if (!LockHeight)
            {
                // Without a height lock, the eye slides along its current direction to the
                // requested radius; coincident points throw.
                double length = Math.Sqrt(delta.LengthSquared());
                if (!double.IsFinite(length) || length <= 1e-10) throw new InvalidDataException("Eye and target must be separate.");
                return target + delta * (radius.Value / length);
            }

            double axial = Height - Dot(target, axis);
            double requested = radius.Value;
            // When zooming, the radius is raised to just above the axial offset, so zooming in
            // stops at the closest reachable distance instead of failing.
            if (zoom) requested = Math.Max(requested, Math.Abs(axial) + Math.Max(1e-7, Math.Abs(axial) * 1e-7));
            // No point at this height lies within a radius smaller than the axial offset.
            if (requested < Math.Abs(axial)) throw new InvalidDataException("This height is outside the locked distance. Increase the distance or unlock it first.");
            // Removes the axial part to get the horizontal direction from the target to the eye.
            var plane = delta - axis * Dot(delta, axis);
            // When the eye lies on the axis through the target, the horizontal direction of the
            // stored eye is used instead.
            if (plane.LengthSquared() < 1e-20)
            {
                plane = Pose!.Eye - target; plane -= axis * Dot(plane, axis);
            }
            // If that is also degenerate, the X axis is used, or Z when the axis is mostly X,
            // projected onto the plane.
            if (plane.LengthSquared() < 1e-20)
            {
                var arbitrary = Math.Abs(axis.X) < .8 ? new IwAnimation.IwCameraVector(1, 0, 0) : new IwAnimation.IwCameraVector(0, 0, 1);
                plane = arbitrary - axis * Dot(arbitrary, axis);
            }
            // The axial offset plus a horizontal offset of length √(r²−a²) puts the eye exactly at
            // the requested distance.
            return target + axis * axial + plane * (Math.Sqrt(Math.Max(0, requested * requested - axial * axial)) / Math.Sqrt(plane.LengthSquared()));
        }

        private void Apply(IwAnimation.IwCameraPose pose)
        {
            IwCamera? camera = read();
            if (camera == null) { return; }
            applying = true;
            // The applying flag stays set only for the duration of the write, even if apply
            // throws.
            try { apply(pose.ToCamera(camera.AspectRatio)); }
            finally { applying = false; }
        }

        /// <summary>Reads the navigated view and constrains it around the current target and locks.</summary>
        internal void ViewChanged()
        {
            // Navigation is ignored while inactive, while the overview is shown, and during this
            // class's own writes.
            if (!Active || Inspecting || applying) { return; }
            IwCamera? camera = read();
            if (camera == null) { return; }
            try
            {
                IwAnimation.IwCameraPose oriented = IwAnimation.IwCameraPose.Capture(camera);
                // Only the navigated direction and distance are kept; the eye is placed around the
                // stored target, so navigation orbits a fixed look-at point.
                var direction = (oriented.Eye - oriented.LookAt) * (1.0 / oriented.TargetDistance);
                // The radius is the navigated distance, and zoom mode clamps it instead of
                // rejecting it.
                var eye = ConstrainEye(Pose!.LookAt + direction * oriented.TargetDistance, Pose.LookAt, oriented.TargetDistance, zoom: true);
                // The navigated orientation is kept, but the eye and target are replaced.
                oriented = oriented.WithPoints(eye, Pose.LookAt);
                Pose = ConstrainUp(oriented);
                // Height follows the eye only while the height lock is off.
                if (!LockHeight) Height = Dot(Pose.Eye, HeightAxis);
                Apply(Pose);
                Changed?.Invoke();
            }
            catch (InvalidDataException error) { editor.SetStatus(error.Message); }
        }
        private void NavigationUpdating(Teltazo.VPGATopLevelObjects.Camera camera)
                 { if (camera.CameraDefinition == read()) ViewChanged(); }

        /// <summary>Moves a camera gizmo and refreshes the lens; with the distance locked the eye keeps the target distance.</summary>
        internal void MovePoint(bool eye, IwAnimation.IwCameraVector point)
        {
            if (!Active) { return; }
            try
            {
                // The point that is not being dragged stays where it is.
                var fixedPoint = eye ? Pose!.LookAt : Pose!.Eye;
                var delta = point - fixedPoint;
                // Moving the eye goes through ConstrainEye, with the current distance as the
                // radius only while the distance lock is on.
                if (eye) point = ConstrainEye(point, fixedPoint, LockDistance ? Pose.TargetDistance : null);
                else if (LockDistance)
                {
                    double length = Math.Sqrt(delta.LengthSquared());
                    if (!double.IsFinite(length) || length <= 1e-10) throw new InvalidDataException("Eye and target must be separate.");
                    // Example: eye (0,0,10) at distance 10 with the target dragged to (0,0,4).
                    // Delta is (0,0,-6) with length 6, so the target lands at (0,0,0), which keeps
                    // the distance.
                    point = fixedPoint + delta * (Pose.TargetDistance / length);
                }
                Pose = ConstrainUp(Pose.WithPoints(eye ? point : Pose.Eye, eye ? Pose.LookAt : point));
                if (!LockHeight) Height = Dot(Pose.Eye, HeightAxis);
                // While the overview is shown, only the stored pose changes; the viewport keeps
                // the overview.
                if (!Inspecting) Apply(Pose);
                Changed?.Invoke();
            }
            catch (InvalidDataException error) { editor.SetStatus(error.Message); }
        }

        /// <summary>Moves the target along the view direction to the given distance from the eye.</summary>
        internal void SetDistance(double distance)
        {
            // Distances that are not finite, are near zero or exceed 1e15 are ignored silently.
            if (!Active || !double.IsFinite(distance) || distance <= 1e-10 || distance > 1e15) return;
            try
            {
                // A unit vector from the target toward the eye; the eye stays fixed and the target
                // moves along the same line.
                var direction = (Pose!.Eye - Pose.LookAt) * (1.0 / Pose.TargetDistance);
                Pose = ConstrainUp(Pose.WithPoints(Pose.Eye, Pose.Eye - direction * distance));
                if (!Inspecting) Apply(Pose);
                Changed?.Invoke();
            }
            catch (InvalidDataException error) { editor.SetStatus(error.Message); }
        }

        /// <summary>
        /// The pose is used as given, without ConstrainUp or ConstrainEye, and Height is recomputed
        /// from its eye.
        /// </summary>
        internal void RestorePose(IwAnimation.IwCameraPose pose)
                 { Pose = pose; Height = Dot(pose.Eye, HeightAxis); if (!Inspecting) Apply(pose); Changed?.Invoke(); }

        /// <summary>Turns the height lock on or off without changing the current height.</summary>
        internal void SetHeightLock(bool enabled)
        {
            if (!Active) return;
            // The height is sampled before the toggle, so turning the lock on pins the current eye
            // height.
            Height = Dot(Pose!.Eye, HeightAxis);
            LockHeight = enabled;
            Changed?.Invoke();
        }

        /// <summary>Applies a new signed height using the active locks.</summary>
        internal void SetHeight(double height)
        {
            if (!Active || !double.IsFinite(height) || Math.Abs(height) > 1e15) return;
            // The lock is forced on so that ConstrainEye applies the new height even when the
            // height lock is off. The finally block restores the lock flag, and the catch block
            // restores the old height.
            double saveHeight = Height; bool saveLock = LockHeight;
            try
            {
                Height = height; LockHeight = true;
                var eye = ConstrainEye(Pose!.Eye, Pose.LookAt, LockDistance ? Pose.TargetDistance : null);
                Pose = ConstrainUp(Pose.WithPoints(eye, Pose.LookAt));
                if (!Inspecting) Apply(Pose);
            }
            catch (InvalidDataException error) { Height = saveHeight; editor.SetStatus(error.Message); }
            finally { LockHeight = saveLock; Changed?.Invoke(); }
        }

        /// <summary>Changes the unit direction that must remain above or below the look-at target.</summary>
        internal void SetUpLock(IwAnimation.IwCameraVector? up)
        {
            if (!Active) { return; }
            try
            {
                // The constrained pose is computed before UpLock changes, so a failure there
                // leaves the old lock in place.
                var constrained = up is { } direction ? Pose!.WithUpVector(direction, true) : Pose!;
                // The up direction is stored scaled to unit length.
                UpLock = up is { } normalized ? normalized * (1 / Math.Sqrt(normalized.LengthSquared())) : null;
                // Height is re-measured along the new axis.
                Pose = constrained; Height = Dot(Pose.Eye, HeightAxis);
                if (!Inspecting) Apply(Pose);
                Changed?.Invoke();
            }
            catch (InvalidDataException error) { editor.SetStatus(error.Message); }
        }

        /// <summary>Toggles a temporary overview without discarding the editable camera frame.</summary>
        internal void Inspect(bool inspect)
        {
            if (!Active || inspect == Inspecting) { return; }
            // Before switching to the overview, the latest navigated view is folded into Pose.
            if (!Inspecting) { ViewChanged(); }
            Inspecting = inspect;
            if (inspect)
            {
                IwCamera? device = read();
                if (device != null)
                {
                    // A one-keyframe path around the current pose supplies the overview camera.
                    using var frame = new Teltazo.VPGATopLevelObjects.Animation.IwCameraKeyframe { View = Pose! };
                    applying = true;
                    try { apply(CameraPathGeometry.Create(new[] { frame }).Overview(device.AspectRatio)); }
                    finally { applying = false; }
                }
            }
            else { Apply(Pose!); }
            if (navigationCamera != null)
            {
                // While the overview is shown, the override is removed so the viewport navigates
                // normally; it is restored when inspection ends.
                if (inspect && navigationCamera.NavigationControlsOverride == this) navigationCamera.NavigationControlsOverride = null;
                else if (!inspect) navigationCamera.NavigationControlsOverride = this;
            }
            Changed?.Invoke();
        }

        /// <summary>Saves the defined camera; with keepCreating the definition stays open for the next view.</summary>
        internal bool Accept(string name, bool keepCreating = false)
        {
            if (!Active) { return false; }
            try
            {
                // Pulls in the latest navigation, except in overview mode, where the viewport does
                // not show the edited camera.
                if (!Inspecting) { ViewChanged(); }
                if (saveCamera != null) { saveCamera(Pose!, name, LockSettings); }
                else editor.CaptureComposition(Pose!, Teltazo.Cyborg3D.Animation.CompositionCaptureKind.Save, name: name);
                if (keepCreating)
                {
                    IwCamera? device = read();
                    // A later Cancel then returns to the last saved view instead of the starting
                    // one.
                    if (device != null) returnView = Pose!.ToCamera(device.AspectRatio);
                    Changed?.Invoke();
                    editor.SetStatus("Camera saved. Move to the next view and Accept again, or Cancel to finish.");
                    return true;
                }
                Finish();
                return true;
            }
            catch (InvalidDataException error) { editor.SetStatus(error.Message); return false; }
        }

        /// <summary>Ends camera definition and leaves the view at the defined camera without disturbing the animation clock.</summary>
        internal void Finish()
        {
            if (!Active) { return; }
            IwAnimation.IwCameraPose keep = Pose!;
            // Pose is cleared first, so the definition is already inactive while its last pose is
            // written.
            Pose = null;
            Inspecting = false;
            Apply(keep);
            ReleaseNavigationControls();
            returnView = null;
            Changed?.Invoke();
        }

        /// <summary>Restores the original camera without disturbing the animation clock.</summary>
        internal void Cancel()
        {
            if (!Active) { return; }
            Pose = null;
            Inspecting = false;
            // The return view is written only when a camera can still be read, and it is guarded
            // by applying like other writes.
            if (returnView != null && read() != null) { applying = true; try { apply(returnView); } finally { applying = false; } }
            ReleaseNavigationControls();
            returnView = null;
            Changed?.Invoke();
        }

        private void ReleaseNavigationControls()
        {
            // Clears the override only if it still points at this instance, so another owner's
            // setting is left alone.
            if (navigationCamera?.NavigationControlsOverride == this)
            {
                navigationCamera.NavigationControlsOverride = null;
            }
            navigationCamera = null;
        }

        /// <summary>
        /// Cancels any running definition, so disposal restores the return view, then detaches from
        /// navigation.
        /// </summary>
        public void Dispose()
                 { Cancel(); ReleaseNavigationControls(); Teltazo.VPGATopLevelObjects.Camera.NavigationUpdating -= NavigationUpdating; }
    }
}
