/*
 * Holds the camera state that SpaceMouse navigation callbacks edit and the UI applies.
 * SpaceMouseNavigationState runs every change under Gate. Update edits a copy of the camera,
 * validates the step, then commits it and, outside a transaction, publishes a snapshot. TryTake
 * gives the UI the newest snapshot and a gesture-finish flag; snapshots it never took are
 * replaced. SpaceMouseCamera wraps a copied IwCamera with checked setters, and SpaceMouseMatrix
 * converts between the four-column navigation matrix and a camera placement.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.Cyborg3D {

    /// <summary>
    /// Coalesced authoritative SpaceMouse state. Client threads and UI reads
    /// share one lock-protected camera value, so callbacks never touch stale
    /// cached camera state and readers never observe a half-applied update.
    /// </summary>
    internal sealed class SpaceMouseNavigationState {
        /// <summary>
        /// The members that change state lock this object, and so do Read, HasPending and
        /// Statistics; the counter and Motion getters do not.
        /// </summary>
        internal readonly object Gate = new();
        /// <summary>
        /// Camera that Update edits; it is null until Synchronize or Reset receives a camera, and
        /// Read and Update throw while it is null.
        /// </summary>
        private SpaceMouseCamera camera;
        /// <summary>
        /// Snapshot waiting for TryTake; replacing one that was not taken counts as Coalesced.
        /// </summary>
        private SpaceMouseCamera pending;
        /// <summary>
        /// While this is true, Update commits without publishing; ending the transaction publishes
        /// all the accumulated changes once.
        /// </summary>
        private bool transaction;
        /// <summary>
        /// Set by each committed Update and cleared by Publish, so a Publish with nothing new does
        /// nothing.
        /// </summary>
        private bool changed;
        /// <summary>
        /// Tells the consumer that the gesture ended, even when no new camera is pending; TryTake
        /// clears it.
        /// </summary>
        private bool finish;

        internal bool Motion { get; private set; }
        internal long Updates { get; private set; }
        internal long Frames { get; private set; }
        internal long Attempts { get; private set; }
        internal long Rejected { get; private set; }
        internal long Published { get; private set; }
        internal long Coalesced { get; private set; }
        internal bool HasPending { get { lock (Gate) return pending != null || finish; } }
        internal string Statistics { get { lock (Gate) return
            "callbacks=" + Attempts + " accepted=" + Updates + " rejected=" + Rejected +
            " completed=" + Published + " coalesced=" + Coalesced + " applied=" + Frames; } }

        internal void Synchronize(IwCamera current) {
            // Skipped while a gesture, transaction, snapshot or finish is outstanding, so the UI
            // camera cannot overwrite navigation that has not been applied yet.
            lock (Gate) if (!Motion && !transaction && pending == null && !finish)
                camera = new SpaceMouseCamera(current);
        }

        internal T Read<T>(Func<SpaceMouseCamera, T> read) {
            lock (Gate) return read(camera ?? throw new InvalidOperationException("No active camera."));
        }

        internal void Update(Action<SpaceMouseCamera> update) {
            lock (Gate) {
                if (camera == null)
                    throw new InvalidOperationException("No active camera.");
                ++Attempts;
                // The callback edits a copy. If the callback or the validation throws, camera
                // stays unchanged, Rejected goes up and the exception is rethrown.
                SpaceMouseCamera next = new(camera.CameraDefinition);
                try {
                    update(next);
                    next.ValidateNavigationStep(camera);
                }
                catch {
                    ++Rejected;
                    throw;
                }
                camera = next;
                changed = true;
                ++Updates;
                if (!transaction)
                    Publish();
            }
        }

        internal void SetTransaction(bool begin) {
            lock (Gate) {
                transaction = begin;
                if (!begin)
                    Publish();
            }
        }

        /// <summary>
        /// When motion ends, any open transaction is closed, the last change is published and
        /// finish is raised. Starting motion only sets the flag.
        /// </summary>
        internal void SetMotion(bool active) {
            lock (Gate) {
                if (!active && Motion) {
                    transaction = false;
                    Publish();
                    finish = true;
                }
                Motion = active;
            }
        }

        /// <summary>
        /// Caller must hold Gate. Publish copies the camera so later Updates do not change the
        /// snapshot. For example, three Updates outside a transaction before one TryTake give
        /// Published 3, Coalesced 2 and Frames 1.
        /// </summary>
        private void Publish() {
            if (!changed)
                return;
            if (pending != null) ++Coalesced;
            ++Published;
            pending = new SpaceMouseCamera(camera.CameraDefinition);
            changed = false;
        }

        /// <summary>
        /// Returns true when there is a camera or a finish to apply. Both are cleared, so each is
        /// delivered only once.
        /// </summary>
        internal bool TryTake(out SpaceMouseCamera latest, out bool finishGesture) {
            lock (Gate) {
                latest = pending;
                finishGesture = finish;
                pending = null;
                finish = false;
                if (latest != null) ++Frames;
                return latest != null || finishGesture;
            }
        }

        /// <summary>
        /// The counters are kept; passing null makes Read and Update throw until Synchronize
        /// supplies a camera.
        /// </summary>
        internal void Reset(IwCamera current = null) {
            lock (Gate) {
                camera = current == null ? null : new SpaceMouseCamera(current);
                pending = null;
                transaction = changed = finish = Motion = false;
            }
        }
    }

    internal sealed class SpaceMouseCamera {
        /// <summary>
        /// Lower limit for the target distance and the divisor used in the step checks.
        /// </summary>
        private const double MinimumDistance = 1e-11;
        internal IwCamera CameraDefinition { get; }
        internal SpaceMouseCamera(IwCamera source) {
            // ViewSize is assigned explicitly on top of the copy constructor.
            CameraDefinition = new IwCamera(source) { ViewSize = source.ViewSize };
        }

        internal IwAxis2Placement CameraPlacement {
            get => CameraDefinition.CameraPlacement;
            set => CameraDefinition.CameraPlacement = value;
        }
        /// <summary>
        /// The eye lies on the placement's +Z axis, at the target distance from the look-at origin.
        /// With origin (0,0,0), Z (0,0,1) and distance 5, the eye is at (0,0,5).
        /// </summary>
        internal IwVector3d EyePoint => LookAtPoint + GetTargetDistance() * CameraPlacement.ZAxis;
        internal IwVector3d LookAtPoint => CameraPlacement.Origin;
        internal bool IsPerspectiveProjection => CameraDefinition.IsPerspectiveProjection;
        internal double ViewAngle {
            get => CameraDefinition.ViewAngleDeg;
            set {
                // Accepts 0.01 to 179 degrees.
                if (!double.IsFinite(value) || value < 0.01 || value > 179)
                    throw new ArgumentException("Invalid SpaceMouse field of view.");
                CameraDefinition.ViewAngleDeg = value;
            }
        }

        internal double GetTargetDistance() => CameraDefinition.TargetDistance;
        internal void SetTargetDistance(double value) {
            if (!double.IsFinite(value) || value <= 0)
                throw new ArgumentException("Invalid SpaceMouse target distance.");
            // A tiny positive value such as 1e-15 is raised to 1e-11.
            CameraDefinition.TargetDistance = Math.Max(MinimumDistance, value);
        }

        internal static bool IsFinite(IwVector3d value) =>
            double.IsFinite(value.x) && double.IsFinite(value.y) && double.IsFinite(value.z);

        /// <summary>
        /// Rejects the step if the distance is below the limit or changed by more than 1000 times
        /// either way, if the eye moved more than 1000 times the previous distance, or if any point
        /// or axis is not finite. For example, a distance going from 2 to 3000 gives a ratio of
        /// 1500 and is rejected.
        /// </summary>
        internal void ValidateNavigationStep(SpaceMouseCamera previous) {
            double distance = GetTargetDistance();
            double previousDistance = Math.Max(MinimumDistance, previous.GetTargetDistance());
            if (!double.IsFinite(distance) || distance < MinimumDistance ||
                distance / previousDistance > 1000 || previousDistance / distance > 1000 ||
                !IsFinite(LookAtPoint) || !IsFinite(EyePoint) ||
                (EyePoint - previous.EyePoint).Length() / previousDistance > 1000 ||
                !IsFinite(CameraPlacement.XAxis) || !IsFinite(CameraPlacement.YAxis))
                throw new ArgumentException("Rejected invalid SpaceMouse camera jump (distance " +
                    previousDistance.ToString("G6") + " -> " + distance.ToString("G6") + ").");
        }

        internal void SetTarget(IwVector3d target) {
            if (!IsFinite(target))
                throw new ArgumentException("Invalid SpaceMouse target.");
            // The eye stays fixed and the look-at point moves along the view axis to the target's
            // depth. With eye (0,0,10), Z (0,0,1) and target (3,0,4), the distance is 6 and the
            // origin becomes (0,0,4). The origin is computed before the distance changes, so
            // EyePoint still gives the old eye.
            IwVector3d toEye = EyePoint - target;
            double distance = toEye.Dot(CameraPlacement.ZAxis);
            if (!double.IsFinite(distance) || distance <= MinimumDistance)
                throw new ArgumentException("SpaceMouse target is behind or at the eye.");
            IwAxis2Placement placement = CameraPlacement;
            placement.Origin = EyePoint - distance * placement.ZAxis;
            SetTargetDistance(distance);
            CameraPlacement = placement;
        }

        /// <summary>
        /// right, up and back become the X, Y and Z axes. The eye is kept, and the origin is placed
        /// the current target distance along -back from it.
        /// </summary>
        internal void SetFrame(IwVector3d right, IwVector3d up, IwVector3d back, IwVector3d eye) {
            if (!IsFinite(right) || !IsFinite(up) || !IsFinite(back) || !IsFinite(eye) ||
                right.IsZeroVector() || up.IsZeroVector() || back.IsZeroVector())
                throw new ArgumentException("The SpaceMouse camera basis is invalid. " + DescribeBasis(right, up, back));
            IwVector3d originalRight = right, originalUp = up, originalBack = back;
            right.Unitize();
            up.Unitize();
            back.Unitize();
            // After unitizing, right and up must be perpendicular within 1e-5, and right × up must
            // point along back within the same tolerance.
            if (Math.Abs(right.Dot(up)) > 1e-5 || (right * up).Dot(back) < 0.99999)
                throw new ArgumentException("The SpaceMouse camera basis must be orthonormal and right-handed. " +
                    DescribeBasis(originalRight, originalUp, originalBack));
            IwAxis2Placement placement = new();
            placement.SetCanonical(eye - GetTargetDistance() * back, right, up);
            CameraPlacement = placement;
        }

        internal static string DescribeBasis(IwVector3d right, IwVector3d up, IwVector3d back) =>
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"basis right=({right.x:G17},{right.y:G17},{right.z:G17}) up=({up.x:G17},{up.y:G17},{up.z:G17}) " +
                $"back=({back.x:G17},{back.y:G17},{back.z:G17}) dots=({right.Dot(up):G17},{right.Dot(back):G17},{up.Dot(back):G17}) " +
                $"lengths=({right.Length():G17},{up.Length():G17},{back.Length():G17}) det={(right * up).Dot(back):G17}");

        internal void GetWidthAndHeight(out double width, out double height) {
            // Returns half-extents at the target plane, using 100 when the view is degenerate. At
            // 90° and distance 10, halfHeight is 10; aspect 2 gives width 20 and height 10, while
            // aspect 0.5 gives width 10 and height 20.
            double halfHeight = Math.Tan(IwMath.DegreesToRadians(ViewAngle) / 2) * GetTargetDistance();
            if (halfHeight < 1.0e-12)
                halfHeight = 100;
            double aspect = Math.Max(1.0e-12, CameraDefinition.AspectRatio);
            width = aspect > 1 ? halfHeight * aspect : halfHeight;
            height = aspect > 1 ? halfHeight : halfHeight / aspect;
        }

        internal void SetExtents(double minX, double minY, double maxX, double maxY) {
            if (!double.IsFinite(minX) || !double.IsFinite(minY) ||
                !double.IsFinite(maxX) || !double.IsFinite(maxY) ||
                !double.IsFinite(maxX - minX) || !double.IsFinite(maxY - minY) ||
                maxX <= minX || maxY <= minY)
                throw new ArgumentException("Invalid SpaceMouse view extents.");
            // The smaller half-extent sets the distance, as in GetWidthAndHeight. With aspect 2, x
            // from -4 to 4 and y from -2 to 2 at 90°, halfHeight is 2 and the distance becomes 2.
            double halfHeight = CameraDefinition.AspectRatio > 1 ? (maxY - minY) / 2 : (maxX - minX) / 2;
            if (!double.IsFinite(halfHeight) || halfHeight <= 0)
                throw new ArgumentException("SpaceMouse extents overflowed.");
            double tangent = Math.Tan(IwMath.DegreesToRadians(ViewAngle) / 2);
            if (tangent <= 1e-12)
                throw new ArgumentException("Invalid camera field of view.");
            IwAxis2Placement placement = CameraPlacement;
            // Moves the look-at point to the centre of the extents in camera X/Y.
            placement.Origin += (minX + maxX) / 2 * placement.XAxis + (minY + maxY) / 2 * placement.YAxis;
            CameraPlacement = placement;
            SetTargetDistance(halfHeight / tangent);
        }

        internal double GetNearClip() {
            // Orthographic views use a wide range scaled by the larger half-extent: w=20 and h=10
            // give near -200000 and far 4000.
            if (IsPerspectiveProjection)
                return CameraDefinition.ClipPlanes.Min;
            GetWidthAndHeight(out double w, out double h);
            return -10000 * Math.Max(w, h);
        }

        internal double GetFarClip() {
            if (IsPerspectiveProjection)
                return CameraDefinition.ClipPlanes.Max;
            GetWidthAndHeight(out double w, out double h);
            return 200 * Math.Max(w, h);
        }
    }

    /// <summary>
    /// Four columns (right, up, back and eye), each with a W component, stored in the same order
    /// that Describe prints.
    /// </summary>
    internal struct SpaceMouseMatrix {
        internal const int NavLibOptions = 0;
        public double RightX, RightY, RightZ, RightW;
        public double UpX, UpY, UpZ, UpW;
        public double BackX, BackY, BackZ, BackW;
        public double EyeX, EyeY, EyeZ, EyeW;

        internal SpaceMouseMatrix(
            double r0, double r1, double r2, double r3,
            double u0, double u1, double u2, double u3,
            double b0, double b1, double b2, double b3,
            double e0, double e1, double e2, double e3) {
            RightX = r0;
            RightY = r1;
            RightZ = r2;
            RightW = r3;
            UpX = u0;
            UpY = u1;
            UpZ = u2;
            UpW = u3;
            BackX = b0;
            BackY = b1;
            BackZ = b2;
            BackW = b3;
            EyeX = e0;
            EyeY = e1;
            EyeZ = e2;
            EyeW = e3;
        }

        /// <summary>
        /// Direction columns get W 0 and the eye gets W 1, which is the layout ApplyTo accepts.
        /// </summary>
        internal static SpaceMouseMatrix FromCamera(IwAxis2Placement placement, IwVector3d eye) =>
            new(placement.XAxis.x, placement.XAxis.y, placement.XAxis.z, 0,
                placement.YAxis.x, placement.YAxis.y, placement.YAxis.z, 0,
                placement.ZAxis.x, placement.ZAxis.y, placement.ZAxis.z, 0,
                eye.x, eye.y, eye.z, 1);

        internal void ApplyTo(SpaceMouseCamera camera) {
            // Rejects any W other than 0, 0, 0, 1 within 1e-8; SetFrame then checks that the basis
            // is orthonormal.
            if (!double.IsFinite(RightW) || !double.IsFinite(UpW) || !double.IsFinite(BackW) ||
                !double.IsFinite(EyeW) || Math.Abs(RightW) > 1e-8 || Math.Abs(UpW) > 1e-8 ||
                Math.Abs(BackW) > 1e-8 || Math.Abs(EyeW - 1) > 1e-8)
                throw new ArgumentException("The SpaceMouse matrix is not affine. " + Describe() + " " +
                    SpaceMouseCamera.DescribeBasis(
                        new IwVector3d(RightX, RightY, RightZ),
                        new IwVector3d(UpX, UpY, UpZ),
                        new IwVector3d(BackX, BackY, BackZ)));
            camera.SetFrame(
                new IwVector3d(RightX, RightY, RightZ),
                new IwVector3d(UpX, UpY, UpZ),
                new IwVector3d(BackX, BackY, BackZ),
                new IwVector3d(EyeX, EyeY, EyeZ));
        }

        internal string Describe() =>
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"columnMajor=[{RightX:G17},{RightY:G17},{RightZ:G17},{RightW:G17};{UpX:G17},{UpY:G17},{UpZ:G17},{UpW:G17};{BackX:G17},{BackY:G17},{BackZ:G17},{BackW:G17};{EyeX:G17},{EyeY:G17},{EyeZ:G17},{EyeW:G17}]");
    }
} // namespace Teltazo.Cyborg3D
