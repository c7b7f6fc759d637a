/*
 * Synchronizes the open model with a KeyShot LiveLink session: it pushes visible meshes and
 * materials, pushes or pulls the camera, and pulls KeyShot's material assignments into local
 * material slots. Static registries remember, per session generation, the fingerprint, name and
 * binding of each mesh part and material already sent, so later updates resend only what changed.
 * An update runs in a fixed order: open session, capture KeyShot assignments, begin update,
 * declare units, send materials, rebind, export parts inside the model group, end update, and
 * commit the registries only on success. Rejected update steps end by cancelling the update and
 * shutting the session down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Xml;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// All members are static, so the sync registries are shared by every document and command in
    /// the process. RunKeyShotCommand is the only gate against two commands running at once.
    /// </summary>
    public class KeyshotHighlevelInterface
    {
        // Fallback material for meshes whose own material cannot be resolved or sent.
        const string DefaultWhiteMaterialName = "__VPGA_KeyShot_Default_White";
        const string KeyShotMaterialNamePrefix = "__VPGA_KeyShot_Material_";
        /// <summary>
        /// Name of the folder node under the document's material container that holds materials
        /// created by a pull. GetOrCreateKeyShotSceneMaterial finds it by this exact,
        /// case-sensitive name, looking only at children that are not materials.
        /// </summary>
        const string KeyShotSceneMaterialsFolderName = "KeyShot Scene Materials";

        /// <summary>
        /// Last committed state of each material, keyed by its KeyShot material name. Entries are
        /// written only by CommitKeyShotSyncState and count only while their SessionGeneration
        /// equals keyShotSessionGeneration.
        /// </summary>
        static readonly Dictionary<string, KeyShotMaterialSyncState> keyShotMaterialSyncStates =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Last committed state of each mesh part, keyed by its sync key (source object GUID plus a
        /// length-prefixed subset slot key). It is rebuilt on each successful commit, so it holds
        /// only parts present in the last update. Material pulls also read it to find the owning
        /// object and material slot of each KeyShot object.
        /// </summary>
        static readonly Dictionary<string, KeyShotGeometrySyncState> keyShotGeometrySyncStates =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Path keys (group and object name) of the parts in the last committed update.
        /// GetMaterialBindingForObject returns no binding for a path found here, so a material
        /// assigned by hand in KeyShot is kept.
        /// </summary>
        static readonly HashSet<string> keyShotObjectNames =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Names of materials seen bound in KeyShot during a pull. ResetKeyShotSyncState clears
        /// them.
        /// </summary>
        static readonly HashSet<string> keyShotExternalMaterialNames =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Document context the registries belong to. It is compared by reference, so opening
        /// another document makes PrepareKeyShotSyncState reset everything and stops the automatic
        /// pull before an update.
        /// </summary>
        static object? keyShotSyncContext;
        /// <summary>
        /// Incremented by each reset. Every sync state records the generation it was written in,
        /// and a mismatch makes it count as absent: a state from generation 3 is ignored once a
        /// reset moves this to 4.
        /// </summary>
        static int keyShotSessionGeneration;
        /// <summary>
        /// True once KeyShot's object set is known, either after a commit or after a reset whose
        /// scene was empty. While it is false, new objects are bound to the default white material
        /// and stale deletion is skipped.
        /// </summary>
        static bool keyShotObjectRegistryInitialized;
        /// <summary>
        /// Update counter stamped on every diagnostic line. Only BeginKeyShotDiagnosticUpdate
        /// advances it, so lines written between updates, such as those of a manual pull, carry the
        /// previous number.
        /// </summary>
        static long keyShotDiagnosticUpdateNumber;
        /// <summary>
        /// Counter for material pulls, logged in each PULL line so the lines of one pull can be
        /// told apart.
        /// </summary>
        static long keyShotDiagnosticMaterialPullNumber;
        /// <summary>
        /// Lens of the last camera push, reused by a pull to restore the target distance,
        /// projection and angle. It is null until the first push, and in that case a pull keeps the
        /// viewport's own distance and lens.
        /// </summary>
        static KeyShotCameraLensState? lastPushedKeyShotCameraLens;
        /// <summary>
        /// Guards the log file append so concurrent diagnostic writes in this process do not
        /// interleave.
        /// </summary>
        static readonly object keyShotDiagnosticLogLock = new();
        // Serialize the public UI commands here; a command issued while another runs is ignored.
        static int keyShotCommandActive;
        /// <summary>
        /// File name of the diagnostic log that AppendKeyShotDiagnosticLine appends to.
        /// </summary>
        const string KeyShotDiagnosticLogFileName = "vpga_livelink.log";
        /// <summary>
        /// Appended to every material fingerprint. Its segments name the breakpoints of
        /// MapPowerSurfacingIorToKeyShot, and changing the text makes every material compare as
        /// changed, so each one is resent on the new IOR scale.
        /// </summary>
        const string KeyShotIorMappingVersion =
            "piecewise-ps5-ks1.29-ps20-ks2-ps50-ks3-ps90-ks5";

        /// <summary>
        /// Runs the command only when no other command holds the flag. CompareExchange turns 0 into
        /// 1 atomically, so a second caller sees 1 and returns without running or reporting
        /// anything. The finally block clears the flag even when the command throws.
        /// </summary>
        static void RunKeyShotCommand(System.Action command)
        {
            if (Interlocked.CompareExchange(ref keyShotCommandActive, 1, 0) != 0)
            {
                return; // do not re-enter the bridge
            }

            try
            {
                command();
            }
            finally
            {
                Interlocked.Exchange(ref keyShotCommandActive, 0);
            }
        }

        /// <summary>
        /// Casts between the axis index, KeyShotUpVector and WorldUpAxis, so all three must share
        /// the same numbering. The getter reads the effective up direction. The setter writes to
        /// the open document when there is one, otherwise to the platform settings, and the value
        /// is dropped when both are null.
        /// </summary>
        public static KeyShotUpVector SelectedUpVector
        {
            get => (KeyShotUpVector)WorldUpAxisUtility.GetAxisIndex(
                Global.EffectiveUpDirection);
            set
            {
                if (Global.OpenContext is not null)
                {
                    Global.OpenContext.UpDirection = (WorldUpAxis)value;
                }
                else if (Global.PlatformSettings is not null)
                {
                    Global.PlatformSettings.UpDirection = (WorldUpAxis)value;
                }
            }
        }

        /// <summary>
        /// Called at the start of every command so KeyShot reads the camera and geometry that
        /// follow with the current up axis.
        /// </summary>
        static void ApplySelectedUpVector()
        {
            KeyShotProvider.KeyShotSetUpVector((int)SelectedUpVector);
        }

        /// <summary>
        /// Log file in a fixed logs folder under the user's local application-data folder.
        /// </summary>
        static string KeyShotDiagnosticLogPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "Luxion", "KeyShot", "logs", KeyShotDiagnosticLogFileName);
            }
        }

        /// <summary>
        /// Prefixes the line with the current update number, writes it to Trace and appends it to
        /// the log file. Each channel has its own catch, so a failure in one still lets the other
        /// run, and no exception leaves this method.
        /// </summary>
        static void AppendKeyShotDiagnosticLine(string line)
        {
            line = $"[KeyShot update={keyShotDiagnosticUpdateNumber}] {line}";
            try
            {
                Trace.WriteLine(line);
            }
            catch
            {
                // Diagnostics must never affect geometry transactions.
            }

            try
            {
                string path = KeyShotDiagnosticLogPath;
                // Creates the logs folder on first use. CreateDirectory does nothing when the
                // folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                lock (keyShotDiagnosticLogLock)
                {
                    // Written as UTF-8 without a byte-order mark and ended with CRLF, one call per
                    // line.
                    File.AppendAllText(path, line + "\r\n", new UTF8Encoding(false));
                }
            }
            catch
            {
                // The trace above is the fallback diagnostic channel.
            }
        }

        /// <summary>
        /// Final failure path of the LiveLink commands after KeyShot refused an operation. It
        /// cancels the open update, shuts the session down, logs the stage together with whether
        /// the cancel was acknowledged, and shows the user a fixed message. The static sync
        /// registries are left untouched, so they still describe the last successful update.
        /// </summary>
        static void AbortRejectedKeyShotLiveLinkUpdate(string stage)
        {
            // Cancel the open update explicitly, then discard the session.
            bool cancelled = KeyShotProvider.KeyShotAbortUpdate();
            KeyShotProvider.KeyShotShutdownSession();
            AppendKeyShotDiagnosticLine($"ABORT stage={stage} reason=scene-api-rejected " +
                $"cancelAcknowledged={cancelled}");
            GlobalCore.UICallback.DisplayError(
                "KeyShot stopped accepting the LiveLink update. This usually happens " +
                "while its renderer is paused. LiveLink was stopped. Unpause the " +
                "renderer in KeyShot, then run Update KeyShot again.");
        }

        /// <summary>
        /// Marks the plan failed and unwinds with the stage name. UpdateKeyshotCore catches the
        /// exception and passes the stage to AbortRejectedKeyShotLiveLinkUpdate, so statements
        /// after a call to this method do not run.
        /// </summary>
        static void ThrowForRejectedKeyShotLiveLinkOperation(KeyShotExportPlan plan, string stage)
        {
            plan.Succeeded = false;
            throw new KeyShotLiveLinkAbortException(stage);
        }

        /// <summary>
        /// Makes any value safe to quote in a log line. Null becomes &lt;null&gt;, CR and LF become
        /// spaces, and double quotes become single quotes, so a name such as a"b stays inside its
        /// name="..." field on one line.
        /// </summary>
        static string GetKeyShotDiagnosticName(object? value)
        {
            string name = value?.ToString() ?? "<null>";
            return name.Replace("\r", " ").Replace("\n", " ").Replace("\"", "'");
        }

        /// <summary>
        /// Writes the placement's 4x4 matrix row by row, for example [1, 0, 0, 0; 0, 1, 0, 0; ...].
        /// The round-trip R format prints every digit, so this text also serves as the exact
        /// placement part of PlacementFingerprint.
        /// </summary>
        static string FormatKeyShotMatrix(IwAxis2Placement placement)
        {
            IwMatrix matrix = placement.GetIwMatrixWithScale();
            var builder = new StringBuilder(192);
            builder.Append('[');
            for (int row = 0; row < 4; row++)
            {
                if (row > 0)
                {
                    builder.Append("; ");
                }

                for (int column = 0; column < 4; column++)
                {
                    if (column > 0)
                    {
                        builder.Append(", ");
                    }

                    builder.Append(matrix[row, column].ToString("R",
                        CultureInfo.InvariantCulture));
                }
            }

            builder.Append(']');
            return builder.ToString();
        }

        /// <summary>
        /// Advances the update counter before logging, so the header and every later line of this
        /// update carry the new number. The blank line written first separates updates in the log.
        /// </summary>
        static void BeginKeyShotDiagnosticUpdate(
            bool sendMaterials,
            bool isFirstGeometryUpdate,
            double unitInMeters)
        {
            long updateNumber = ++keyShotDiagnosticUpdateNumber;
            AppendKeyShotDiagnosticLine(string.Empty);
            AppendKeyShotDiagnosticLine(
                $"=== VPGA KeyShot update {updateNumber} {DateTime.Now:O} " +
                $"sendMaterials={sendMaterials} firstGeometryUpdate={isFirstGeometryUpdate} " +
                $"session={keyShotSessionGeneration} " +
                $"upVector={SelectedUpVector} unitInMeters=" +
                unitInMeters.ToString("R", CultureInfo.InvariantCulture) + " ===");
        }

        /// <summary>
        /// Logs one object's name, GUIDs, optional prototype part id and full matrix. A missing
        /// part id prints as none.
        /// </summary>
        static void LogKeyShotPlacement(
            string role,
            string objectName,
            Guid objectId,
            Guid sourceId,
            int? prototypePartId,
            IwAxis2Placement placement)
        {
            string partText = prototypePartId?.ToString(CultureInfo.InvariantCulture) ?? "none";
            AppendKeyShotDiagnosticLine(
                $"{role} name=\"{GetKeyShotDiagnosticName(objectName)}\" " +
                $"objectGuid={objectId:N} sourceGuid={sourceId:N} prototypePartId={partText} " +
                $"matrix={FormatKeyShotMatrix(placement)}");
        }

        /// <summary>
        /// Last KeyShot viewport size read by a camera pull or an aspect query. Both values stay
        /// zero until then, which GetViewportAspectRatio treats as unknown.
        /// </summary>
        public static int KeyShotViewportWidth { get; private set; }
        public static int KeyShotViewportHeight { get; private set; }

        /// <summary>
        /// Points KeyShot at the scene file stored for the open document before a session is
        /// opened.
        /// </summary>
        static void PrepareKeyShotStartupScene()
        {
            KeyShotProvider.KeyShotSetStartupSceneFile(
                DocumentKeyShotSceneStore.GetSceneFilePath(Global.OpenContext));
        }

        /// <summary>
        /// Public entry. It runs through RunKeyShotCommand, so it is skipped while another command
        /// is running.
        /// </summary>
        public static void PullCameraFromKeyShot()
        {
            RunKeyShotCommand(PullCameraFromKeyShotCore);
        }

        /// <summary>
        /// Opens a session, reads KeyShot's eye, direction, up vector and viewport size, and
        /// applies them to the active viewport together with the lens cached by the last push, then
        /// renders. The finally block ends the session on every path once the session is open,
        /// including the early returns.
        /// </summary>
        static void PullCameraFromKeyShotCore()
        {
            ApplySelectedUpVector();
            var commandLine = GlobalCore.UICallback.GetExePath();
            PrepareKeyShotStartupScene();
            // When KeyShot cannot be reached no session is open yet, so the method returns before
            // the try block and has nothing to end.
            if (!KeyShotProvider.KeyShotCanBeginSession(commandLine))
            {
                GlobalCore.UICallback.DisplayError(KeyShotProvider.GetUnavailableMessage());
                return;
            }

            try
            {
                if (!KeyShotProvider.KeyShotGetCamera(out IwVector3d origin, out IwVector3d direction,
                    out IwVector3d up, out int width, out int height))
                {
                    GlobalCore.UICallback.DisplayError("Unable to read the KeyShot camera");
                    return;
                }

                // Cached so that a later push can use KeyShot's aspect ratio without asking
                // KeyShot again.
                KeyShotViewportWidth = width;
                KeyShotViewportHeight = height;
                if (!ApplyKeyShotCameraToViewport(
                    origin,
                    direction,
                    up,
                    lastPushedKeyShotCameraLens,
                    GetViewportAspectRatio(width, height)))
                {
                    GlobalCore.UICallback.DisplayError("Unable to apply the KeyShot camera");
                    return;
                }

                Global.ActiveViewport!.Render();
            }
            finally
            {
                KeyShotProvider.KeyShotEndSession();
            }
        }

        /// <summary>
        /// Rebuilds the viewport camera from KeyShot's eye frame. The view axis z is the reversed
        /// direction, x is up × z and y is z × x, both unitized, so an up vector tilted from the
        /// view is made orthogonal. Example: eye (0,0,10), direction (0,0,-1), up (0,1,0) and
        /// distance 10 give z (0,0,1), x (1,0,0), y (0,1,0) and a placement origin at (0,0,0).
        /// Returns false when there is no camera, when direction or up is zero, or when up is
        /// parallel to the direction.
        /// </summary>
        static bool ApplyKeyShotCameraToViewport(
            IwVector3d eye,
            IwVector3d direction,
            IwVector3d up,
            KeyShotCameraLensState? lensState,
            double? keyShotViewportAspectRatio)
        {
            var camera = Global.ActiveViewport?.Camera;
            if (camera is null)
            {
                return false;
            }

            direction.UnitizeIfNonZero();
            up.UnitizeIfNonZero();
            if (direction.IsZeroVector() || up.IsZeroVector())
            {
                return false;
            }

            IwVector3d zAxis = -direction;
            IwVector3d xAxis = up * zAxis;
            if (xAxis.IsZeroVector())
            {
                return false;
            }

            xAxis.Unitize();
            IwVector3d yAxis = zAxis * xAxis;
            yAxis.Unitize();

            // Preserve the local target distance. KeyShot sends an eye point, not VPGA's
            // look-at point.
            double targetDistance = lensState?.TargetDistance ?? camera.GetTargetDistance();
            // A cached distance of zero, or below 1e-12, would collapse the target onto the eye,
            // so the viewport's current distance is used instead.
            if (targetDistance < 1e-12)
            {
                targetDistance = camera.GetTargetDistance();
            }

            // The placement origin is the look-at point: the eye plus the distance along the unit
            // direction.
            IwVector3d target = eye + direction * targetDistance;
            var placement = new IwAxis2Placement();
            placement.SetCanonical(target, xAxis, yAxis);

            camera.CameraPlacement = placement;
            camera.SetTargetDistance(targetDistance);
            if (lensState is not null)
            {
                // Apply the lens from the last push, converting KeyShot's vertical angle to
                // this viewport's width-based angle.
                camera.IsPerspectiveProjection = lensState.IsPerspectiveProjection;
                camera.CameraDefinition.ViewAngleDeg = GetPowerSurfaceViewingAngle(
                    camera,
                    lensState.VerticalFovDegrees,
                    keyShotViewportAspectRatio);
            }

            // The camera is notified once, after placement, distance and lens have all been set.
            camera.CameraChanged();

            return true;
        }

        /// <summary>
        /// Public entry, serialized through RunKeyShotCommand like the other LiveLink commands.
        /// </summary>
        public static void PushCameraToKeyShot()
        {
            RunKeyShotCommand(PushCameraToKeyShotCore);
        }

        /// <summary>
        /// Pushes the active view to KeyShot without touching scene geometry. The steps are: open
        /// the session, begin an update without scene changes, declare units with the camera flag,
        /// send the camera and end the update. Any rejection goes through
        /// AbortRejectedKeyShotLiveLinkUpdate.
        /// </summary>
        static void PushCameraToKeyShotCore()
        {
            ApplySelectedUpVector();
            var commandLine = GlobalCore.UICallback.GetExePath();
            PrepareKeyShotStartupScene();
            if (!KeyShotProvider.KeyShotCanBeginSession(commandLine))
            {
                GlobalCore.UICallback.DisplayError(KeyShotProvider.GetUnavailableMessage());
                return;
            }

            // Camera updates do not require scene updates.
            if (!KeyShotProvider.KeyShotCanBeginUpdate(false))
            {
                // If KeyShot rejects the update, cancel it and report the failure.
                AbortRejectedKeyShotLiveLinkUpdate("camera-connect");
                return;
            }

            // Declares the model unit in meters with the camera flag set, before the camera itself
            // is sent.
            if (!KeyShotProvider.KeyShotInitialize(Global.GetUnitInMeters(GlobalCore.ModelUnits),
                true))
            {
                AbortRejectedKeyShotLiveLinkUpdate("camera-initialize");
                return;
            }

            // Prefers the size cached by an earlier pull or query and asks KeyShot only when no
            // size is known.
            double? viewportAspectRatio = GetCachedKeyShotViewportAspectRatio();
            SendViewportCameraToKeyShot(viewportAspectRatio ?? GetKeyShotViewportAspectRatio());
            // The push counts only once KeyShot accepts the end of the update.
            if (!KeyShotProvider.EndKeyShotUpdate())
            {
                AbortRejectedKeyShotLiveLinkUpdate("camera-finalize-update");
            }
        }

        /// <summary>
        /// Sends the eye, the eye-to-target direction and the up vector with the derived vertical
        /// angle, and records the lens in lastPushedKeyShotCameraLens. When eye and target
        /// coincide, the direction falls back to the negated placement z axis, and the recorded
        /// distance becomes that axis's length. Does nothing when there is no active camera.
        /// </summary>
        static void SendViewportCameraToKeyShot(double? keyShotViewportAspectRatio)
        {
            if (Global.ActiveViewport?.Camera is null)
            {
                return;
            }

            var camera = Global.ActiveViewport.Camera;
            IwVector3d eye = camera.EyePoint;
            IwVector3d target = camera.LookAtPoint;
            IwVector3d up = camera.UpVector;
            // Left unnormalized, because its length is the target distance recorded below.
            IwVector3d sendDirection = target - eye;
            if (sendDirection.Length() < 1e-12)
            {
                sendDirection = -camera.CameraPlacement.ZAxis;
            }

            // Record the eye-to-target distance with the lens so a pull restores it.
            double targetDistance = sendDirection.Length();

            // The field of view must be queried from the current render camera.
            double verticalFov = GetKeyShotVerticalFovDegrees(camera, keyShotViewportAspectRatio);
            KeyShotProvider.KeyShotSetCamera(
                eye,
                sendDirection,
                up,
                verticalFov,
                camera.IsPerspectiveProjection);
            // KeyShot accepts only a vertical angle. Cache the lens so pulling the camera
            // back from KeyShot restores this view.
            lastPushedKeyShotCameraLens = new KeyShotCameraLensState
            {
                TargetDistance = targetDistance,
                VerticalFovDegrees = verticalFov,
                IsPerspectiveProjection = camera.IsPerspectiveProjection
            };
        }

        /// <summary>
        /// Derives KeyShot's vertical field of view from the viewport's width-based field of
        /// view, widening it when KeyShot's window is narrower than the viewport.
        /// </summary>
        static double GetKeyShotVerticalFovDegrees(
            Camera camera,
            double? keyShotViewportAspectRatio)
        {
            // Example: viewport aspect 1.5 with a 60° horizontal angle gives a half width of tan
            // 30° ≈ 0.577 and a half height of ≈ 0.385. A KeyShot frame of aspect 1.0 is narrower,
            // so its half height becomes 0.577 / 1.0 and the result is 60°. A frame of aspect 2.0
            // keeps 0.385, which gives about 42.1°. The result is clamped to 1..179°.
            double powerSurfacingAspectRatio = GetPowerSurfaceViewportAspectRatio(camera);
            double powerSurfacingHalfWidth = Math.Tan(
                IwMath.DegreesToRadians(
                    RenderCoordinateSystem.HorizontalFieldOfViewDegrees(camera)) / 2.0);
            double keyShotHalfHeight = powerSurfacingHalfWidth / powerSurfacingAspectRatio;

            // Without a known KeyShot size, the KeyShot frame is assumed to have the viewport's
            // proportions.
            double frameAspectRatio = keyShotViewportAspectRatio ?? powerSurfacingAspectRatio;
            double keyShotVerticalExtent = frameAspectRatio < powerSurfacingAspectRatio
                ? powerSurfacingHalfWidth / frameAspectRatio
                : keyShotHalfHeight;
            return ClampFieldOfView(
                Math.Atan(keyShotVerticalExtent) * 2.0 * 180.0 / Math.PI);
        }

        /// <summary>
        /// Converts KeyShot's queried vertical angle to PowerSurfacing's render-only
        /// width-based angle.
        /// </summary>
        static double GetPowerSurfaceViewingAngle(
            Camera camera,
            double keyShotVerticalFovDegrees,
            double? keyShotViewportAspectRatio)
        {
            // Turns the KeyShot half height back into a half width. It scales by the KeyShot frame
            // aspect, or by the viewport aspect when the frame is narrower, then multiplies by the
            // camera's ViewSize (at least 1e-6) before converting to degrees. Example: 60°
            // vertical, frame aspect 1.0, viewport aspect 1.5 and ViewSize 1 give 0.577 × 1.5 ≈
            // 0.866, which is about 81.8°.
            double verticalFov = ClampFieldOfView(keyShotVerticalFovDegrees);
            double powerSurfacingAspectRatio = GetPowerSurfaceViewportAspectRatio(camera);
            double frameAspectRatio = keyShotViewportAspectRatio ?? powerSurfacingAspectRatio;

            double keyShotVerticalExtent = Math.Tan(
                IwMath.DegreesToRadians(verticalFov) / 2.0);
            double halfWidth = keyShotVerticalExtent * frameAspectRatio;
            if (frameAspectRatio < powerSurfacingAspectRatio)
            {
                halfWidth = keyShotVerticalExtent * powerSurfacingAspectRatio;
            }

            return ClampFieldOfView(
                Math.Atan(halfWidth * Math.Max(1e-6, camera.CameraDefinition.ViewSize)) *
                2.0 * 180.0 / Math.PI);
        }

        /// <summary>
        /// Asks KeyShot for its viewport size and caches it in KeyShotViewportWidth and
        /// KeyShotViewportHeight. Returns width / height, or null when the query fails or either
        /// side is not positive.
        /// </summary>
        static double? GetKeyShotViewportAspectRatio()
        {
            if (!KeyShotProvider.KeyShotGetViewportSize(
                out int width,
                out int height))
            {
                return null;
            }

            KeyShotViewportWidth = width;
            KeyShotViewportHeight = height;
            return GetViewportAspectRatio(width, height);
        }

        /// <summary>
        /// Aspect ratio from the cached size, without contacting KeyShot. It is null until a size
        /// has been read.
        /// </summary>
        static double? GetCachedKeyShotViewportAspectRatio()
        {
            return GetViewportAspectRatio(KeyShotViewportWidth, KeyShotViewportHeight);
        }

        /// <summary>
        /// Aspect ratio of the local viewport. It uses the pixel size when both sides are positive,
        /// otherwise the camera definition's ratio when that is above 1e-12, otherwise 1.
        /// </summary>
        static double GetPowerSurfaceViewportAspectRatio(Camera camera)
        {
            Viewport? viewport = camera.ViewPort;
            double? aspectRatio = GetViewportAspectRatio(
                viewport?.Width ?? 0,
                viewport?.Height ?? 0);
            if (aspectRatio.HasValue)
            {
                return aspectRatio.Value;
            }

            double cameraAspectRatio = camera.CameraDefinition.AspectRatio;
            return cameraAspectRatio > 1e-12 ? cameraAspectRatio : 1.0;
        }

        /// <summary>
        /// Example: 1920 × 1080 gives about 1.778. A zero or negative side gives null, so callers
        /// fall back to another source instead of dividing by zero.
        /// </summary>
        static double? GetViewportAspectRatio(double width, double height)
        {
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            return width / height;
        }

        /// <summary>
        /// Keeps angles inside 1..179° so the tangent used in the conversions stays finite and
        /// positive. For example, 0.2 becomes 1 and 185 becomes 179.
        /// </summary>
        static double ClampFieldOfView(double fovDegrees)
        {
            if (fovDegrees < 1.0)
            {
                return 1.0;
            }

            if (fovDegrees > 179.0)
            {
                return 179.0;
            }

            return fovDegrees;
        }

        /// <summary>
        /// Only the immediate parent is checked, so a hidden grandparent does not hide the node
        /// here.
        /// </summary>
        static bool IsVisibleForKeyShot(AbsGeometricObject? node)
        {
            // A hidden parent also hides the node.
            return node is not null && node.IsNodeVisible && (node.Parent is null || node.Parent.IsNodeVisible);
        }

        /// <summary>
        /// Example: a node named Face under a parent named Wheel gives Wheel. With a blank parent
        /// name it gives Face, then the node's ToString text, and finally Object when all of these
        /// are blank or whitespace.
        /// </summary>
        static string GetKeyShotGraphName(AbsGeometricObject node)
        {
            // A physical object or reference owns the user-facing KeyShot graph name. The
            // geometry below it may be one or many dynamically named mesh parts.
            string? groupName = node?.Parent?.Name;
            if (string.IsNullOrWhiteSpace(groupName))
            {
                groupName = node?.Name;
            }

            if (string.IsNullOrWhiteSpace(groupName))
            {
                groupName = node?.ToString();
            }

            return string.IsNullOrWhiteSpace(groupName) ? "Object" : groupName;
        }

        /// <summary>
        /// Accepts only a reference object that is the ReferenceObject of its parent
        /// ReferenceContainerCmd and still points at a referenced object. In every other case the
        /// out value is null, so callers treat the node as ordinary geometry.
        /// </summary>
        static bool TryGetKeyShotReferenceObject(
            AbsGeometricObject? node,
            out VPGAReferenceObject? referenceObject)
        {
            referenceObject = node as VPGAReferenceObject;
            var container = referenceObject?.Parent as ReferenceContainerCmd;
            if (container is null ||
                !ReferenceEquals(container.ReferenceObject, referenceObject) ||
                referenceObject!.ObjectBeingReferenced is null)
            {
                referenceObject = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Part 1, or any lower number, uses the bare prefix. Part 3 of Body gives Body_3.
        /// </summary>
        static string GetKeyShotPartName(string namePrefix, int partNumber)
        {
            return partNumber <= 1
                ? namePrefix
                : $"{namePrefix}_{partNumber}";
        }

        /// <summary>
        /// Writes the value as its length, a colon and the text, so keys built from several parts
        /// cannot collide. Group A with object B|C gives 1:A|3:B|C, which differs from group A|B
        /// with object C, giving 3:A|B|1:C. Null is written as 0:.
        /// </summary>
        static void AppendKeyShotSyncKeyPart(StringBuilder key, string? value)
        {
            value ??= string.Empty;
            key.Append(value.Length.ToString(CultureInfo.InvariantCulture));
            key.Append(':');
            key.Append(value);
        }

        /// <summary>
        /// Identifies one mesh part across updates: the owning object's GUID in N format, then the
        /// slot key, for example &lt;guid&gt;|31:MeshType:0|Role:Shaded|Subset:0.
        /// </summary>
        static string GetKeyShotGeometrySyncKey(Guid sourceObjectId, string subsetSlotKey)
        {
            var key = new StringBuilder(sourceObjectId.ToString("N"));
            key.Append('|');
            AppendKeyShotSyncKeyPart(key, subsetSlotKey);
            return key.ToString();
        }

        /// <summary>
        /// Identifies where a part sits in KeyShot, its group and object name, regardless of which
        /// source produced it.
        /// </summary>
        static string GetKeyShotGeometryPathKey(string groupName, string objectName)
        {
            var path = new StringBuilder();
            AppendKeyShotSyncKeyPart(path, groupName);
            path.Append('|');
            AppendKeyShotSyncKeyPart(path, objectName);
            return path.ToString();
        }

        /// <summary>
        /// Combines the material name with its IwMaterial GUID. A plan without an IwMaterial, such
        /// as the default white or a primitive material, contributes an empty GUID part. Renaming
        /// the material or switching to another source material therefore both change the key.
        /// </summary>
        static string GetKeyShotMaterialBindingKey(KeyShotMaterialPlan? material)
        {
            var value = new StringBuilder();
            AppendKeyShotSyncKeyPart(value, material?.Name);
            value.Append('|');
            AppendKeyShotSyncKeyPart(value, material?.Material?.UniqueGUID.ToString("N"));
            return value.ToString();
        }

        /// <summary>
        /// Chooses an object name that is unique within the group for this update. A part already
        /// sent in this session keeps its earlier name while that name is free, so renumbering does
        /// not rename it in KeyShot. Otherwise it tries the preferred name, then prefix parts
        /// counting up from nextPartNumber. Example: with Body already claimed, Body (part 1) is
        /// skipped and Body_2 is returned, and the shared counter has advanced for the next subset.
        /// </summary>
        static string ClaimKeyShotObjectName(
            KeyShotExportPlan plan,
            string groupName,
            string namePrefix,
            string preferredObjectName,
            string syncKey,
            ref int nextPartNumber)
        {
            // The claimed set is created on first use for each group and lives only as long as
            // this export plan.
            if (!plan.ClaimedObjectNamesByGroup.TryGetValue(
                groupName, out HashSet<string>? claimedNames))
            {
                claimedNames = new HashSet<string>(StringComparer.Ordinal);
                plan.ClaimedObjectNamesByGroup.Add(groupName, claimedNames);
            }

            // An existing mesh part retains its KeyShot name even when the part number shifts.
            if (keyShotGeometrySyncStates.TryGetValue(syncKey, out KeyShotGeometrySyncState? existing) &&
                existing.SessionGeneration == keyShotSessionGeneration &&
                string.Equals(existing.GroupName, groupName, StringComparison.Ordinal) &&
                claimedNames.Add(existing.ObjectName))
            {
                return existing.ObjectName;
            }

            // Each retry after the first advances the shared counter, so a free numbered name is
            // eventually reached.
            for (bool first = true;; first = false)
            {
                string candidate = first
                    ? preferredObjectName
                    : GetKeyShotPartName(namePrefix, nextPartNumber++);
                // A name claimed earlier in this update, by this part or another, is not reused
                // within the group.
                if (claimedNames.Contains(candidate))
                {
                    continue;
                }

                // A name still held in this session and group by another part's state is skipped,
                // so the new part does not take over an object that KeyShot holds for a different
                // part.
                bool usedByLiveCrossGroupObject = false;
                foreach (KeyValuePair<string, KeyShotGeometrySyncState> state
                    in keyShotGeometrySyncStates)
                {
                    KeyShotGeometrySyncState old = state.Value;
                    if (!string.Equals(state.Key, syncKey, StringComparison.Ordinal) &&
                        old.SessionGeneration == keyShotSessionGeneration &&
                        string.Equals(old.GroupName, groupName, StringComparison.Ordinal) &&
                        string.Equals(old.ObjectName, candidate, StringComparison.Ordinal))
                    {
                        usedByLiveCrossGroupObject = true;
                        break;
                    }
                }

                if (!usedByLiveCrossGroupObject)
                {
                    claimedNames.Add(candidate);
                    return candidate;
                }
            }
        }

        /// <summary>
        /// A material linked to KeyShot is sent under its KeyShot name, so it binds to the material
        /// already in the scene. Otherwise the local name is used.
        /// </summary>
        static string GetKeyShotMaterialName(IwMaterial material)
        {
            return string.IsNullOrWhiteSpace(material.KeyShotLinkedMaterialName)
                ? material.Name
                : material.KeyShotLinkedMaterialName;
        }

        /// <summary>
        /// Color sent alongside the material. Light-emitting materials use the emissive factor and
        /// other types use the base color. The channels count as linear when the definition sets an
        /// explicit factor, and KeyShotDisplayChannel converts them. Without a definition the
        /// fallback color is returned unchanged.
        /// </summary>
        static IwVector3f GetKeyShotMaterialColor(
            IwMaterial? material,
            IwVector3f fallbackColor)
        {
            IwMaterialDefinition? definition = material?.MaterialDef;
            if (definition is null)
            {
                return fallbackColor;
            }

            IwResolvedMaterialValues values = definition.ResolveValues();
            IwVector3d channels;
            bool sourceIsLinear;
            if (definition.MaterialType == IwMaterialType.LightEmitting)
            {
                channels = values.EmissiveFactor;
                sourceIsLinear = definition.EmissiveFactor is not null ||
                                 definition.EmissiveColor is null;
            }
            else
            {
                channels = new IwVector3d(values.BaseColor.x, values.BaseColor.y,
                    values.BaseColor.z);
                sourceIsLinear = definition.BaseColorFactor is not null;
            }

            return new IwVector3f(
                KeyShotDisplayChannel(channels.x, sourceIsLinear),
                KeyShotDisplayChannel(channels.y, sourceIsLinear),
                KeyShotDisplayChannel(channels.z, sourceIsLinear));
        }

        /// <summary>
        /// Clamps to 0..1, and a non-finite value becomes 0. Linear input is turned into a display
        /// value by its square root, so 0.25 becomes 0.5; display input passes through clamped.
        /// </summary>
        static float KeyShotDisplayChannel(double value, bool sourceIsLinear)
        {
            double clamped = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
            return (float)(sourceIsLinear ? Math.Sqrt(clamped) : clamped);
        }

        static void AppendKeyShotTextureFingerprint(
            StringBuilder fingerprint, string slotName, IwTextureMap? texture)
        {
            fingerprint.Append('|').Append(slotName).Append('=');
            string? path = texture?.FileName;
            if (string.IsNullOrWhiteSpace(path))
            {
                fingerprint.Append("<none>");
                return;
            }

            string normalized;
            try
            {
                // Normalizing makes relative and absolute spellings of the same file give the same
                // fingerprint.
                normalized = Path.GetFullPath(path);
            }
            catch
            {
                normalized = path;
            }

            fingerprint.Append(normalized);
            try
            {
                var file = new FileInfo(normalized);
                if (file.Exists)
                {
                    fingerprint.Append('|').Append(file.Length)
                        .Append('|').Append(file.LastWriteTimeUtc.Ticks);
                }
                else
                {
                    fingerprint.Append("|missing");
                }
            }
            catch
            {
                fingerprint.Append("|unavailable");
            }
        }

        static string GetKeyShotMaterialFingerprint(
            IwVector3f color,
            IwMaterialDefinition? materialDefinition)
        {
            var fingerprint = new StringBuilder();
            fingerprint.Append(BitConverter.SingleToInt32Bits(color.x)).Append('|')
                .Append(BitConverter.SingleToInt32Bits(color.y)).Append('|')
                .Append(BitConverter.SingleToInt32Bits(color.z));
            if (materialDefinition is not null)
            {
                IwResolvedMaterialValues values = materialDefinition.ResolveValues();
                fingerprint
                    .Append("|type=").Append((int)materialDefinition.MaterialType)
                    .Append("|finish=").Append((int)materialDefinition.MaterialFinish)
                    .Append("|alphaMode=").Append((int)values.AlphaMode)
                    .Append("|opacity=").Append(BitConverter.DoubleToInt64Bits(values.Opacity))
                    .Append("|alphaCutoff=")
                    .Append(BitConverter.DoubleToInt64Bits(values.AlphaCutoff))
                    .Append("|roughness=").Append(BitConverter.DoubleToInt64Bits(values.Roughness))
                    .Append("|metallic=").Append(BitConverter.DoubleToInt64Bits(values.Metallic))
                    .Append("|ior=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.IndexOfRefraction ?? double.NaN))
                    .Append("|keyShotIorMapping=").Append(KeyShotIorMappingVersion)
                    .Append("|clearcoat=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.ClearcoatFactor ?? double.NaN));
                if (materialDefinition.ClearcoatColor is not null)
                {
                    IwVector3d coatColor = materialDefinition.ClearcoatColor.Value;
                    fingerprint.Append("|clearcoatColor=")
                        .Append(BitConverter.DoubleToInt64Bits(coatColor.x)).Append(',')
                        .Append(BitConverter.DoubleToInt64Bits(coatColor.y)).Append(',')
                        .Append(BitConverter.DoubleToInt64Bits(coatColor.z));
                }
                else
                {
                    fingerprint.Append("|clearcoatColor=<none>");
                }

                fingerprint
                    .Append("|clearcoatThickness=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.ClearcoatThickness ?? double.NaN))
                    .Append("|clearcoatRoughness=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.ClearcoatRoughnessFactor ?? double.NaN))
                    .Append("|flakeSize=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.CarPaintFlakeSize ?? double.NaN))
                    .Append("|flakeDensity=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.CarPaintFlakeDensity ?? double.NaN))
                    .Append("|metalCoverage=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.CarPaintMetalCoverage ?? double.NaN))
                    .Append("|metalRoughness=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.CarPaintMetalRoughness ?? double.NaN))
                    .Append("|specular=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.SpecularFactor ?? double.NaN))
                    .Append("|specularTint=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.SpecularTint ?? double.NaN))
                    .Append("|transmissionRoughness=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.TransmissionRoughness ?? double.NaN))
                    .Append("|exteriorIor=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.ExteriorIndexOfRefraction ?? double.NaN))
                    .Append("|multipleScattering=")
                    .Append(materialDefinition.MultipleScattering is null
                        ? "<none>"
                        : (materialDefinition.MultipleScattering.Value ? "1" : "0"))
                    .Append("|subsurface=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.SubsurfaceFactor ?? double.NaN))
                    .Append("|scatteringAnisotropy=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.ScatteringAnisotropy ?? double.NaN))
                    .Append("|sheen=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.SheenFactor ?? double.NaN))
                    .Append("|sheenTint=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.SheenTint ?? double.NaN))
                    .Append("|diffuseSaturation=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.DiffuseSaturation ?? double.NaN))
                    .Append("|filmExtinction=")
                    .Append(BitConverter.DoubleToInt64Bits(
                        materialDefinition.ThinFilmExtinction ?? double.NaN))
                    .Append("|emissiveStrength=")
                    .Append(BitConverter.DoubleToInt64Bits(values.EmissiveStrength));
                AppendKeyShotColorFingerprint(fingerprint, "exteriorColor",
                    materialDefinition.ExteriorTransmissionColor);
                AppendKeyShotColorFingerprint(fingerprint, "subsurfaceColor",
                    materialDefinition.SubsurfaceColor);
            }

            AppendKeyShotTextureFingerprint(fingerprint, "diffuse", materialDefinition?.DiffuseTexture);
            AppendKeyShotTextureFingerprint(fingerprint, "normal", materialDefinition?.NormalMap);
            AppendKeyShotTextureFingerprint(fingerprint, "bump", materialDefinition?.BumpTexture);
            AppendKeyShotTextureFingerprint(fingerprint, "displacement", materialDefinition?.DisplacementTexture);
            AppendKeyShotTextureFingerprint(fingerprint, "roughness", materialDefinition?.RoughnessTexture);
            AppendKeyShotTextureFingerprint(fingerprint, "ao", materialDefinition?.AmbientOcclusionTexture);
            AppendKeyShotTextureFingerprint(fingerprint, "alpha", materialDefinition?.OpacityTexture);
            AppendKeyShotTextureFingerprint(fingerprint, "metalness", materialDefinition?.Metalness);
            AppendKeyShotTextureFingerprint(fingerprint, "emissive", materialDefinition?.EmissiveTexture);
            return fingerprint.ToString();
        }

        static void AppendKeyShotColorFingerprint(
            StringBuilder fingerprint,
            string name,
            IwVector3d? color)
        {
            fingerprint.Append('|').Append(name).Append('=');
            if (color is null)
            {
                fingerprint.Append("<none>");
                return;
            }

            IwVector3d value = color.Value;
            fingerprint.Append(BitConverter.DoubleToInt64Bits(value.x)).Append(',')
                .Append(BitConverter.DoubleToInt64Bits(value.y)).Append(',')
                .Append(BitConverter.DoubleToInt64Bits(value.z));
        }

        /// <summary>
        /// Forgets everything that was sent. It clears all four registries and advances the
        /// generation, so any state still holding the old number counts as absent.
        /// </summary>
        static void ResetKeyShotSyncState(bool keyShotSceneIsEmpty)
        {
            keyShotMaterialSyncStates.Clear();
            keyShotGeometrySyncStates.Clear();
            keyShotObjectNames.Clear();
            keyShotExternalMaterialNames.Clear();
            keyShotSessionGeneration++;

            // An incremental first update is valid only while the KeyShot scene itself
            // is empty.
            keyShotObjectRegistryInitialized = keyShotSceneIsEmpty;
        }

        /// <summary>
        /// Resets before a first geometry update, when the registry is initialized as empty, and
        /// whenever the open document changed since the last update. Otherwise the state from the
        /// last commit is kept for incremental comparison.
        /// </summary>
        static void PrepareKeyShotSyncState(bool isFirstGeometryUpdate)
        {
            object? openContext = Global.OpenContext;
            if (isFirstGeometryUpdate || !ReferenceEquals(keyShotSyncContext, openContext))
            {
                ResetKeyShotSyncState(isFirstGeometryUpdate);
                keyShotSyncContext = openContext;
            }
        }

        /// <summary>
        /// Adds each distinct IwMaterial used by the node's material instances to the plan once,
        /// keyed by its GUID, with its send name and color. Instances without a base material, or
        /// whose material has no definition, are skipped. A material already collected from another
        /// object is not added again.
        /// </summary>
        static void CollectKeyShotMaterials(KeyShotExportPlan plan, AbsGeometricObject materialNode)
        {
            IwTArray<IwMaterialInstance>? materials = materialNode?.MaterialInstances?.GetChildren<IwMaterialInstance>();
            if (materials is null)
            {
                return;
            }

            IwVector3f fallbackColor = materialNode!.ObjectColor.ToVector3f();
            foreach (IwMaterialInstance materialInstance in materials)
            {
                IwMaterial? material = materialInstance?.BaseMaterial;
                if (material?.MaterialDef is null ||
                    plan.MaterialsById.ContainsKey(material.UniqueGUID))
                {
                    continue;
                }

                plan.MaterialsById.Add(
                    material.UniqueGUID,
                    new KeyShotMaterialPlan(GetKeyShotMaterialName(material), material,
                        GetKeyShotMaterialColor(material, fallbackColor)));
            }
        }

        /// <summary>
        /// Maps a subset to its planned material, using the subset's TextureID to pick the
        /// instance. The default white plan is returned when the object has no instances or when
        /// the chosen instance's material was not collected.
        /// </summary>
        static KeyShotMaterialPlan ResolveKeyShotMaterial(
            KeyShotExportPlan plan,
            AbsGeometricObject materialNode,
            ShaderIBSubset subset)
        {
            IwTArray<IwMaterialInstance>? materials = materialNode?.MaterialInstances?.GetChildren<IwMaterialInstance>();
            if (materials is null || materials.Size == 0)
            {
                return plan.DefaultWhiteMaterial;
            }

            // Face material IDs and mesh subsets index the object's material instances.
            int materialIndex = GetKeyShotSourceMaterialIndex(materialNode!, subset);
            IwMaterial? material = materials[materialIndex]?.BaseMaterial;
            return material?.MaterialDef is not null &&
                   plan.MaterialsById.TryGetValue(material.UniqueGUID, out KeyShotMaterialPlan? planned)
                ? planned
                : plan.DefaultWhiteMaterial;
        }

        /// <summary>
        /// Wraps the subset's TextureID into the instance range: 4 with 3 instances gives 1, and -1
        /// gives 2. Returns -1 when there is no subset or no instances, and a pull later uses -1 as
        /// the object's catch-all slot.
        /// </summary>
        static int GetKeyShotSourceMaterialIndex(
            AbsGeometricObject materialNode,
            ShaderIBSubset? subset)
        {
            IwTArray<IwMaterialInstance>? materials = materialNode?.MaterialInstances?.GetChildren<IwMaterialInstance>();
            if (subset is null || materials is null || materials.Size == 0)
            {
                return -1;
            }

            int materialIndex = subset.TextureID % materials.Size;
            if (materialIndex < 0)
            {
                materialIndex += materials.Size;
            }

            return materialIndex;
        }

        /// <summary>
        /// A material may be bound by name only when KeyShot already has it: it is external, it was
        /// sent in this update, or it was sent earlier in the current session.
        /// </summary>
        static bool KeyShotMaterialIsAvailable(
            KeyShotExportPlan plan,
            KeyShotMaterialPlan material)
        {
            return material.IsExternal ||
                   plan.MaterialsSentThisUpdate.ContainsKey(material.Name) ||
                   (keyShotMaterialSyncStates.TryGetValue(material.Name, out KeyShotMaterialSyncState? state) &&
                    state.WasSent && state.SessionGeneration == keyShotSessionGeneration);
        }

        /// <summary>
        /// A material needs resending when it was not sent this session, when its revision differs,
        /// when it was edited after the recorded edit time, or when its fingerprint differs. The
        /// fingerprint check also catches edits to texture files.
        /// </summary>
        static bool KeyShotMaterialNeedsUpdate(KeyShotMaterialPlan material)
        {
            if (!keyShotMaterialSyncStates.TryGetValue(material.Name, out KeyShotMaterialSyncState? state) ||
                state.SessionGeneration != keyShotSessionGeneration)
            {
                return true;
            }

            // Editing material data advances Revision and LastEditedUtc.
            return state.MaterialRevision != material.MaterialRevision ||
                   material.LastEditedUtc > state.MaterialLastEditedUtc ||
                   !string.Equals(state.Fingerprint, material.Fingerprint, StringComparison.Ordinal);
        }

        /// <summary>
        /// Explains the decision of KeyShotMaterialNeedsUpdate for the log, listing every check
        /// that differs, for example revision,parameters-or-texture-file.
        /// </summary>
        static string GetKeyShotMaterialUpdateReason(KeyShotMaterialPlan material)
        {
            if (material.IsExternal)
            {
                return "external-KeyShot-material";
            }

            if (!keyShotMaterialSyncStates.TryGetValue(
                    material.Name, out KeyShotMaterialSyncState? state))
            {
                return "new-material";
            }

            if (state.SessionGeneration != keyShotSessionGeneration)
            {
                return "new-session";
            }

            var changes = new List<string>();
            if (state.MaterialRevision != material.MaterialRevision)
            {
                changes.Add("revision");
            }

            if (material.LastEditedUtc > state.MaterialLastEditedUtc)
            {
                changes.Add("edit-time");
            }

            if (!string.Equals(state.Fingerprint, material.Fingerprint, StringComparison.Ordinal))
            {
                changes.Add("parameters-or-texture-file");
            }

            return changes.Count == 0 ? "unchanged" : string.Join(",", changes);
        }

        /// <summary>
        /// Lists for the log every field that makes KeyShotGeometryNeedsUpdate true, in the same
        /// order as that check.
        /// </summary>
        static string GetKeyShotGeometryUpdateReason(KeyShotGeometryPlan geometry)
        {
            if (!keyShotGeometrySyncStates.TryGetValue(
                    geometry.SyncKey, out KeyShotGeometrySyncState? state))
            {
                return "new-mesh";
            }

            if (state.SessionGeneration != keyShotSessionGeneration)
            {
                return "new-session";
            }

            var changes = new List<string>();
            if (!string.Equals(state.PathKey, geometry.PathKey, StringComparison.Ordinal))
            {
                changes.Add("name-or-group");
            }

            if (!string.Equals(state.MaterialBindingKey, geometry.MaterialBindingKey,
                StringComparison.Ordinal))
            {
                changes.Add("material-binding");
            }

            if (state.GeometryFingerprint != geometry.GeometryFingerprint)
            {
                changes.Add("mesh-content");
            }

            if (state.GeometryLastEditedUtc != geometry.GeometryLastEditedUtc)
            {
                changes.Add("edit-time");
            }

            if (!string.Equals(state.PlacementFingerprint, geometry.PlacementFingerprint,
                StringComparison.Ordinal))
            {
                changes.Add("placement-or-units");
            }

            return changes.Count == 0 ? "unchanged" : string.Join(",", changes);
        }

        /// <summary>
        /// Counts and logs a material that is left as it is in KeyShot.
        /// </summary>
        static void LogKeyShotRetainedMaterial(KeyShotExportPlan plan, KeyShotMaterialPlan material)
        {
            plan.MaterialsRetained++;
            AppendKeyShotDiagnosticLine(
                $"MATERIAL skipped name=\"{GetKeyShotDiagnosticName(material.Name)}\" " +
                $"reason={GetKeyShotMaterialUpdateReason(material)} " +
                "textures=not-redeclared");
        }

        /// <summary>
        /// A part is pushed when it was not sent in this session, or when its path, binding, mesh
        /// fingerprint, edit time or placement text differs. Only an exact match on all of them
        /// lets it be skipped.
        /// </summary>
        static bool KeyShotGeometryNeedsUpdate(KeyShotGeometryPlan geometry)
        {
            return !keyShotGeometrySyncStates.TryGetValue(
                       geometry.SyncKey, out KeyShotGeometrySyncState? state) ||
                   state.SessionGeneration != keyShotSessionGeneration ||
                   !string.Equals(state.PathKey, geometry.PathKey, StringComparison.Ordinal) ||
                   !string.Equals(state.MaterialBindingKey, geometry.MaterialBindingKey,
                       StringComparison.Ordinal) ||
                   state.GeometryFingerprint != geometry.GeometryFingerprint ||
                   state.GeometryLastEditedUtc != geometry.GeometryLastEditedUtc ||
                   !string.Equals(state.PlacementFingerprint, geometry.PlacementFingerprint,
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// True only for a part already in KeyShot at the same path whose material binding key
        /// changed. New or renamed parts return false, because they are bound as part of being
        /// pushed.
        /// </summary>
        static bool KeyShotMaterialBindingNeedsUpdate(KeyShotGeometryPlan geometry)
        {
            return keyShotGeometrySyncStates.TryGetValue(
                       geometry.SyncKey, out KeyShotGeometrySyncState? state) &&
                   state.SessionGeneration == keyShotSessionGeneration &&
                   string.Equals(state.PathKey, geometry.PathKey, StringComparison.Ordinal) &&
                   !string.Equals(state.MaterialBindingKey, geometry.MaterialBindingKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the definition itself when it has no IOR. Otherwise it returns a new definition
        /// built from it, with the IOR mapped to KeyShot's scale, or with the IOR set to null when
        /// it is NaN or infinite. The IOR of the passed definition is not assigned here.
        /// </summary>
        static IwMaterialDefinition? PrepareKeyShotMaterialDefinition(
            IwMaterialDefinition? definition)
        {
            if (definition?.IndexOfRefraction is not { } powerSurfacingIor)
            {
                return definition;
            }

            var keyShotDefinition = new IwMaterialDefinition(definition)
            {
                IndexOfRefraction = double.IsFinite(powerSurfacingIor)
                    ? MapPowerSurfacingIorToKeyShot(powerSurfacingIor)
                    : null
            };
            return keyShotDefinition;
        }

        /// <summary>
        /// Maps PowerSurfacing's physical 1..90 IOR scale to KeyShot's 1..5 LiveLink scale.
        /// The dense low range preserves its perceptual differences around normal common IORs.
        /// </summary>
        static double MapPowerSurfacingIorToKeyShot(double powerSurfacingIor)
        {
            // The input is clamped to 1..90 and mapped through four linear segments. Example: 10
            // lies in 5..20, so it maps to 1.29 + (10 - 5) × 0.71 / 15 ≈ 1.527; 1.5 maps to about
            // 1.036; 90 or more maps to 5.
            double value = Math.Clamp(powerSurfacingIor, 1.0, 90.0);
            if (value <= 5.0)
            {
                return InterpolateIor(value, 1.0, 1.0, 5.0, 1.29);
            }

            if (value <= 20.0)
            {
                return InterpolateIor(value, 5.0, 1.29, 20.0, 2.0);
            }

            if (value <= 50.0)
            {
                return InterpolateIor(value, 20.0, 2.0, 50.0, 3.0);
            }

            return InterpolateIor(value, 50.0, 3.0, 90.0, 5.0);
        }

        /// <summary>
        /// Inverse of the piecewise-linear mapping above.
        /// </summary>
        static double MapKeyShotIorToPowerSurfacing(double keyShotIor)
        {
            // Clamps to 1..5 and runs the same segments backwards. Example: 1.5 lies in 1.29..2,
            // so it maps to 5 + 0.21 × 15 / 0.71 ≈ 9.44. The breakpoints map exactly, so 2 gives
            // 20.
            double value = Math.Clamp(keyShotIor, 1.0, 5.0);
            if (value <= 1.29)
            {
                return InterpolateIor(value, 1.0, 1.0, 1.29, 5.0);
            }

            if (value <= 2.0)
            {
                return InterpolateIor(value, 1.29, 5.0, 2.0, 20.0);
            }

            if (value <= 3.0)
            {
                return InterpolateIor(value, 2.0, 20.0, 3.0, 50.0);
            }

            return InterpolateIor(value, 3.0, 50.0, 5.0, 90.0);
        }

        /// <summary>
        /// Scales so that 0.15 in KeyShot reaches full roughness: 0.06 gives 0.4, anything from
        /// 0.15 up gives 1, and negative input gives 0.
        /// </summary>
        static double MapKeyShotRoughnessToPowerSurfacing(double keyShotRoughness)
        {
            return Math.Clamp(keyShotRoughness / 0.15, 0.0, 1.0);
        }

        /// <summary>
        /// Linear interpolation between (inputStart, outputStart) and (inputEnd, outputEnd). Every
        /// caller here passes distinct start and end inputs, so the divisor is not zero.
        /// </summary>
        static double InterpolateIor(
            double value,
            double inputStart,
            double outputStart,
            double inputEnd,
            double outputEnd)
        {
            return outputStart + (value - inputStart) * (outputEnd - outputStart) /
                   (inputEnd - inputStart);
        }

        /// <summary>
        /// Declares one material to KeyShot for this update and records it in
        /// MaterialsSentThisUpdate, which is what later allows meshes to be bound to it. External
        /// materials are only counted. A known library file is installed by file. Otherwise the
        /// color and the definition, with its IOR remapped, are pushed. A rejection marks the plan
        /// failed and throws, which ends the update.
        /// </summary>
        static void SendKeyShotMaterial(KeyShotExportPlan plan, KeyShotMaterialPlan material)
        {
            if (material.IsExternal)
            {
                // A material pulled from KeyShot is never replaced from Power Surfacing.
                plan.MaterialsRetained++;
                AppendKeyShotDiagnosticLine(
                    $"MATERIAL retained-external name=\"{GetKeyShotDiagnosticName(material.Name)}\"");
                return;
            }

            if (!string.IsNullOrWhiteSpace(material.LibraryFile))
            {
                // Prefer KeyShot's own library file when it is known.
                AppendKeyShotDiagnosticLine(
                    $"MATERIAL install-library name=\"{GetKeyShotDiagnosticName(material.Name)}\" " +
                    $"file=\"{GetKeyShotDiagnosticName(material.LibraryFile)}\"");
                if (KeyShotProvider.KeyShotAddMaterialFromLibraryFile(
                        material.Name, material.LibraryFile!))
                {
                    plan.MaterialsSentThisUpdate[material.Name] = material;
                    AppendKeyShotDiagnosticLine(
                        $"MATERIAL installed-library name=\"{GetKeyShotDiagnosticName(material.Name)}\"");
                    return;
                }

                plan.Succeeded = false;
                AppendKeyShotDiagnosticLine(
                    $"MATERIAL failed-library name=\"{GetKeyShotDiagnosticName(material.Name)}\" " +
                    $"file=\"{GetKeyShotDiagnosticName(material.LibraryFile)}\"");
                ThrowForRejectedKeyShotLiveLinkOperation(plan, "add-library-material");
                return;
            }

            string materialType = material.Definition?.MaterialType.ToString() ?? "DefaultWhite";
            IwMaterialDefinition? keyShotDefinition = PrepareKeyShotMaterialDefinition(
                material.Definition);
            AppendKeyShotDiagnosticLine(
                $"MATERIAL push name=\"{GetKeyShotDiagnosticName(material.Name)}\" " +
                $"type={materialType} " +
                $"revision={material.MaterialRevision} " +
                $"edited={material.LastEditedUtc:O} " +
                $"change={GetKeyShotMaterialUpdateReason(material)} " +
                $"ior={FormatKeyShotDiagnosticNumber(material.Definition?.IndexOfRefraction)} " +
                $"keyShotIor={FormatKeyShotDiagnosticNumber(keyShotDefinition?.IndexOfRefraction)} " +
                "(unchanged pushes redeclare a required transaction binding)");

            if (KeyShotProvider.KeyShotAddMaterial(
                    material.Name, material.Color, keyShotDefinition))
            {
                plan.MaterialsSentThisUpdate[material.Name] = material;
                AppendKeyShotDiagnosticLine(
                    $"MATERIAL sent name=\"{GetKeyShotDiagnosticName(material.Name)}\" " +
                    $"type={materialType}");
            }
            else
            {
                plan.Succeeded = false;
                AppendKeyShotDiagnosticLine(
                    $"MATERIAL failed name=\"{GetKeyShotDiagnosticName(material.Name)}\" " +
                    $"type={materialType}");
                ThrowForRejectedKeyShotLiveLinkOperation(plan, "add-material");
            }
        }

        /// <summary>
        /// Decides which materials to declare. Render-primitive materials go first and are sent
        /// when forced or changed. The default white is declared on every update, because any part
        /// may fall back to it. With sendMaterials every collected material is declared; otherwise
        /// only changed non-external ones are sent, and the rest are logged as retained.
        /// </summary>
        static void SendKeyShotMaterials(KeyShotExportPlan plan, bool sendMaterials)
        {
            KeyShotMaterialPlan defaultMaterial = plan.DefaultWhiteMaterial;

            // Materials of generated render primitives go first.
            foreach (KeyShotMaterialPlan material in plan.PrimitiveMaterials)
            {
                if (sendMaterials || KeyShotMaterialNeedsUpdate(material))
                {
                    SendKeyShotMaterial(plan, material);
                }
                else
                {
                    LogKeyShotRetainedMaterial(plan, material);
                }
            }

            // A material update resends everything. A geometry-only update sends new
            // or changed materials, while unchanged objects retain their current KeyShot binding.
            if (sendMaterials)
            {
                SendKeyShotMaterial(plan, defaultMaterial);
                foreach (KeyShotMaterialPlan material in plan.MaterialsById.Values)
                {
                    SendKeyShotMaterial(plan, material);
                }
            }
            else
            {
                SendKeyShotMaterial(plan, defaultMaterial);
                foreach (KeyShotMaterialPlan material in plan.MaterialsById.Values)
                {
                    if (!material.IsExternal && KeyShotMaterialNeedsUpdate(material))
                    {
                        SendKeyShotMaterial(plan, material);
                    }
                    else
                    {
                        LogKeyShotRetainedMaterial(plan, material);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the material name to bind a part to, or null to keep KeyShot's current assignment.
        /// In full material mode, or when the binding changed, it returns the planned name if
        /// KeyShot has that material, else default white. Otherwise it returns default white before
        /// the registry is known, null for a part already in KeyShot, and for a new part the
        /// external or freshly sent material name, falling back to default white.
        /// </summary>
        static string? GetMaterialBindingForObject(
            KeyShotExportPlan plan,
            KeyShotMaterialPlan material,
            string geometryPathKey,
            bool sendMaterials,
            bool forceMaterialBinding)
        {
            if (sendMaterials || forceMaterialBinding)
            {
                return KeyShotMaterialIsAvailable(plan, material)
                    ? material.Name
                    : plan.DefaultWhiteMaterial.Name;
            }

            // Name a material only when this concrete object must be bound now.
            if (!keyShotObjectRegistryInitialized)
            {
                return plan.DefaultWhiteMaterial.Name;
            }

            if (keyShotObjectNames.Contains(geometryPathKey))
            {
                // Preserve any manual KeyShot assignment until the material itself changes.
                return null;
            }

            if (material.IsExternal)
            {
                return material.Name;
            }

            return plan.MaterialsSentThisUpdate.ContainsKey(material.Name)
                ? material.Name
                : plan.DefaultWhiteMaterial.Name;
        }

        /// <summary>
        /// Makes the last successful update the new baseline. Sent materials get new states.
        /// Geometry states are rebuilt from the current plan: sent parts get fresh states and
        /// retained parts keep their same-session states, so parts missing from this update are
        /// dropped. The object registry becomes the current path keys and is marked initialized.
        /// </summary>
        static void CommitKeyShotSyncState(KeyShotExportPlan plan)
        {
            // Commit only after the update succeeds.
            DateTime sentUtc = DateTime.UtcNow;
            foreach (KeyShotMaterialPlan material in plan.MaterialsSentThisUpdate.Values)
            {
                keyShotMaterialSyncStates[material.Name] = new KeyShotMaterialSyncState(
                    material.Fingerprint,
                    keyShotSessionGeneration,
                    material.MaterialRevision,
                    material.LastEditedUtc,
                    sentUtc);
            }

            var nextGeometryStates = new Dictionary<string, KeyShotGeometrySyncState>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, KeyShotGeometryPlan> geometry in plan.CurrentGeometry)
            {
                if (plan.GeometrySentThisUpdate.TryGetValue(geometry.Key, out KeyShotGeometryPlan? sent))
                {
                    nextGeometryStates[geometry.Key] = new KeyShotGeometrySyncState(
                        sent, keyShotSessionGeneration, sentUtc);
                }
                else if (keyShotGeometrySyncStates.TryGetValue(geometry.Key, out KeyShotGeometrySyncState? retained) &&
                         retained.SessionGeneration == keyShotSessionGeneration)
                {
                    nextGeometryStates[geometry.Key] = retained;
                }
            }

            keyShotGeometrySyncStates.Clear();
            foreach (KeyValuePair<string, KeyShotGeometrySyncState> state in nextGeometryStates)
            {
                keyShotGeometrySyncStates.Add(state.Key, state.Value);
            }

            keyShotObjectNames.Clear();
            foreach (KeyShotGeometryPlan geometry in plan.CurrentGeometry.Values)
            {
                keyShotObjectNames.Add(geometry.PathKey);
            }

            keyShotObjectRegistryInitialized = true;
        }

        /// <summary>
        /// Derives a stable positive part id from the source GUID and part number with 32-bit
        /// FNV-1a, so the same part gets the same id across updates. The sign bit is masked off and
        /// 0 becomes 1. If the id is already used in this update, it moves to the next free value,
        /// wrapping from int.MaxValue to 1.
        /// </summary>
        static int GetKeyShotReferencePartId(Guid sourceId, int partNumber,
            HashSet<int> usedIds)
        {
            uint hash = 2166136261;
            byte[] bytes = sourceId.ToByteArray();
            foreach (byte value in bytes)
            {
                hash = unchecked((hash ^ value) * 16777619);
            }
            hash = unchecked((hash ^ (uint)partNumber) * 16777619);

            int id = unchecked((int)(hash & 0x7fffffff));
            if (id == 0)
            {
                id = 1;
            }

            while (!usedIds.Add(id))
            {
                id = id == int.MaxValue ? 1 : id + 1;
            }

            return id;
        }

        /// <summary>
        /// Lists the shaded meshes of a graphics cache that should be exported, each with a slot
        /// key that stays the same across updates. Meshes of a mesh collection are keyed by mesh
        /// type and role; other caches are keyed by cache type, sub-index and sync id. Children of
        /// a composite mesh are keyed by their first subset's material GUID plus an occurrence
        /// number: two children on material M give Material:M and Material:M#2.
        /// </summary>
        static List<KeyShotShadedMeshPlan> GetKeyShotShadedMeshPlans(GraphicsCache graphicsCache,
            bool hideFaces)
        {
            var meshes = new List<KeyShotShadedMeshPlan>();
            foreach (AbsGraphicsCacheMesh meshCache in graphicsCache.MeshCaches)
            {
                if (!RenderGeometryVisibility.ShouldExportSourceCache(
                    meshCache, hideFaces, graphicsCache.DisplayType))
                {
                    continue;
                }

                string cacheSlotKey;
                if (meshCache.Owner is MeshCollection collection)
                {
                    string role = ReferenceEquals(collection.ShadedMeshGCM, meshCache)
                        ? "Shaded"
                        : ReferenceEquals(collection.AuxShadedMeshGCM, meshCache)
                            ? "AuxShaded"
                            : "OtherShaded";
                    // Example: the auxiliary shaded mesh of a collection of type 2 gets
                    // MeshType:2|Role:AuxShaded.
                    cacheSlotKey = "MeshType:" + ((int)collection.MeshType)
                        .ToString(CultureInfo.InvariantCulture) + "|Role:" + role;
                }
                else
                {
                    cacheSlotKey = "CacheType:" + ((int)meshCache.CacheType)
                        .ToString(CultureInfo.InvariantCulture) + "|SubIndex:" +
                        meshCache.SubIndex.ToString(CultureInfo.InvariantCulture) +
                        "|CacheId:" + meshCache.GeometrySyncId.ToString("N");
                }

                if (meshCache is CompositeShadedGraphicsCacheMesh composite)
                {
                    int child = 0;
                    // Key each child by its first material and same-material occurrence number
                    // so the identity stays stable across restarts.
                    var groups = new Dictionary<string, int>(StringComparer.Ordinal);
                    foreach (ShadedGraphicsCacheMesh occurrence in composite.ShadedCaches)
                    {
                        child++;
                        string? materialSyncKey = null;
                        if (occurrence.Mesh?.Subsets is not null)
                        {
                            foreach (ShaderIBSubset subset in occurrence.Mesh.Subsets)
                            {
                                IwMaterial? material = subset.MaterialInstance?.BaseMaterial;
                                if (material is not null)
                                {
                                    materialSyncKey = "Material:" + material.UniqueGUID.ToString("N");
                                    break;
                                }
                            }
                        }

                        // A child whose subsets carry no material is keyed by its position among
                        // the children, for example Child:3.
                        materialSyncKey ??= "Child:" + child.ToString(CultureInfo.InvariantCulture);
                        groups.TryGetValue(materialSyncKey, out int previousOccurrences);
                        int materialOccurrence = previousOccurrences + 1;
                        groups[materialSyncKey] = materialOccurrence;
                        // The first occurrence keeps the bare key, so adding a second child with
                        // the same material does not rename the first one.
                        if (materialOccurrence > 1)
                        {
                            materialSyncKey +=
                                "#" + materialOccurrence.ToString(CultureInfo.InvariantCulture);
                        }

                        meshes.Add(new KeyShotShadedMeshPlan
                        {
                            Mesh = occurrence,
                            CacheSlotKey = cacheSlotKey + "|" + materialSyncKey,
                            IsVisible = composite.Visible && occurrence.Visible
                        });
                    }
                }
                else if (meshCache is ShadedGraphicsCacheMesh shaded)
                {
                    meshes.Add(new KeyShotShadedMeshPlan
                    {
                        Mesh = shaded,
                        CacheSlotKey = cacheSlotKey,
                        IsVisible = shaded.Visible
                    });
                }
            }

            return meshes;
        }

        /// <summary>
        /// Returns a node's mesh plans. They are built once per plan and cached by node GUID, so
        /// later calls see the same list and render primitives are not added twice. The first call
        /// also creates a generated primitive mesh for each source cache that yields one. It places
        /// that mesh in world space, registers it for disposal with the plan, and gives it its own
        /// material when the primitive carries a definition.
        /// </summary>
        static List<KeyShotShadedMeshPlan> GetKeyShotMeshPlans(
            AbsGeometricObject node,
            KeyShotExportPlan exportPlan)
        {
            if (exportPlan.MeshPlans.TryGetValue(node.UniqueGUID, out List<KeyShotShadedMeshPlan>? cached))
            {
                return cached;
            }

            GraphicsCache graphicsCache = node.GraphicCache;
            List<KeyShotShadedMeshPlan> meshes = GetKeyShotShadedMeshPlans(
                graphicsCache, node.HideFaces);
            exportPlan.MeshPlans.Add(node.UniqueGUID, meshes);

            // Size generated render primitives relative to this object.
            RenderPrimitiveContext primitiveContext = RenderPrimitiveContext.Capture(
                node,
                exportPlan.RenderSettings);
            foreach (AbsGraphicsCacheMesh source in graphicsCache.MeshCaches)
            {
                ShadedGraphicsCacheMesh? primitive = KeyShotRenderPrimitives.CreateWithOptions(
                    source,
                    graphicsCache.DisplayType,
                    node.HideEdges,
                    node.HideVertices,
                    exportPlan.RenderSettings,
                    primitiveContext);
                if (primitive is null)
                {
                    continue;
                }

                exportPlan.TemporaryMeshes.Add(primitive);
                // A primitive's material comes from whichever generator produced the mesh; the
                // first non-null result is used.
                IwMaterialDefinition? primitiveQuality =
                    RenderLineTubes.GetMaterial(primitive) ??
                    RenderVertexSpheres.GetMaterial(primitive);
                string sourceKey = KeyShotRenderPrimitives.SourceKey(source);
                KeyShotMaterialPlan? primitiveMaterial = null;
                if (primitiveQuality is not null)
                {
                    IwVector4d color = primitiveQuality.ResolveValues().BaseColor;
                    var displayColor = new IwVector3f(
                        KeyShotDisplayChannel(color.x, sourceIsLinear: true),
                        KeyShotDisplayChannel(color.y, sourceIsLinear: true),
                        KeyShotDisplayChannel(color.z, sourceIsLinear: true));
                    // Named from the node and source GUIDs, so the name is unique per primitive
                    // and stable across updates.
                    primitiveMaterial = new KeyShotMaterialPlan(
                        "__VPGA_KeyShot_Primitive_" + node.UniqueGUID.ToString("N") + "_" +
                        source.GeometrySyncId.ToString("N"),
                        null,
                        displayColor,
                        primitiveQuality);
                    exportPlan.PrimitiveMaterials.Add(primitiveMaterial);
                }

                meshes.Add(new KeyShotShadedMeshPlan
                {
                    Mesh = primitive,
                    CacheSlotKey = sourceKey,
                    IsVisible = true,
                    IsWorldSpace = true,
                    MaterialOverride = primitiveMaterial
                });
            }

            return meshes;
        }

        /// <summary>
        /// Rotates a placement about the turntable center by the configured angle. Non-finite
        /// angles and multiples of 360°, such as 0 or 720, return the placement untouched. The axis
        /// string X or Y is matched ignoring case, and anything else, including null, means Z.
        /// </summary>
        static IwAxis2Placement ApplyKeyShotTurntablePose(
            IwAxis2Placement placement,
            KeyShotExportPlan exportPlan)
        {
            double angle = exportPlan.RenderSettings?.TurntableAngleDegrees ?? 0.0;
            if (!double.IsFinite(angle) || Math.Abs(angle % 360.0) < 1e-10)
            {
                return placement;
            }

            IwVector3d zAxis = (exportPlan.RenderSettings!.TurntableAxis?.ToUpperInvariant()) switch
            {
                "X" => new IwVector3d(1.0, 0.0, 0.0),
                "Y" => new IwVector3d(0.0, 1.0, 0.0),
                _ => new IwVector3d(0.0, 0.0, 1.0)
            };

            // Convert the authored axis into the viewport's up convention before rotating
            // each occurrence about the turntable center.
            IwVector3d liveLinkAxis = RenderCoordinateSystem.FromZUp(
                zAxis,
                Global.EffectiveUpDirection);
            placement.RotateAboutAxisAtPointDegrees(
                angle,
                exportPlan.TurntableCenter,
                liveLinkAxis);
            return placement;
        }

        /// <summary>
        /// Runs before the model group is opened. For each visible subset already sent in this
        /// session whose planned binding key differs from the recorded one, it declares the new
        /// material now, because a part can be rebound only to a material declared in the same
        /// update. Here subsets are numbered by their position in the subset list.
        /// </summary>
        static void SendChangedKeyShotGeometryBindings(
            AbsGeometricObject geometryNode,
            AbsGeometricObject materialNode,
            KeyShotExportPlan exportPlan)
        {
            if (geometryNode?.GraphicCache?.MeshCaches is null)
            {
                return;
            }

            foreach (KeyShotShadedMeshPlan meshPlan in GetKeyShotMeshPlans(geometryNode, exportPlan))
            {
                if (!meshPlan.IsVisible || meshPlan.Mesh.Mesh?.Subsets is null)
                {
                    continue;
                }

                int localSubsetIndex = 0;
                foreach (ShaderIBSubset subset in meshPlan.Mesh.Mesh.Subsets)
                {
                    string subsetSlotKey = meshPlan.CacheSlotKey + "|Subset:" +
                                           localSubsetIndex++.ToString(CultureInfo.InvariantCulture);
                    string syncKey = GetKeyShotGeometrySyncKey(
                        geometryNode!.UniqueGUID, subsetSlotKey);
                    if (!keyShotGeometrySyncStates.TryGetValue(
                            syncKey, out KeyShotGeometrySyncState? state) ||
                        state.SessionGeneration != keyShotSessionGeneration)
                    {
                        continue;
                    }

                    KeyShotMaterialPlan material = meshPlan.MaterialOverride ??
                                                   ResolveKeyShotMaterial(
                        exportPlan, materialNode!, subset);
                    if (!string.Equals(
                            state.MaterialBindingKey,
                            GetKeyShotMaterialBindingKey(material),
                            StringComparison.Ordinal) &&
                        !exportPlan.MaterialsSentThisUpdate.ContainsKey(material.Name))
                    {
                        // A mesh can be rebound only to a material declared in this update.
                        SendKeyShotMaterial(exportPlan, material);
                    }
                }
            }
        }

        /// <summary>
        /// Handles parts that KeyShot holds but this update no longer produced. It does nothing
        /// before the registry is initialized or after a failure. A complete snapshot only counts
        /// and logs parts whose path is gone, since replacing the model group removes them.
        /// Otherwise stale same-session parts are grouped by group name and deleted inside that
        /// group, unless a current part still uses the same path.
        /// </summary>
        static void DeleteStaleKeyShotGeometry(KeyShotExportPlan exportPlan,
            bool completeSnapshot)
        {
            if (!keyShotObjectRegistryInitialized || !exportPlan.Succeeded)
            {
                return;
            }

            if (completeSnapshot)
            {
                // A complete snapshot replaces the model group; only count and log the
                // objects it no longer contains.
                foreach (KeyShotGeometrySyncState old in keyShotGeometrySyncStates.Values)
                {
                    if (old.SessionGeneration != keyShotSessionGeneration)
                    {
                        continue;
                    }

                    bool stillReferenced = false;
                    foreach (KeyShotGeometryPlan current in exportPlan.CurrentGeometry.Values)
                    {
                        if (string.Equals(current.PathKey, old.PathKey, StringComparison.Ordinal))
                        {
                            stillReferenced = true;
                            break;
                        }
                    }

                    if (!stillReferenced)
                    {
                        exportPlan.SnapshotRemovals++;
                        AppendKeyShotDiagnosticLine(
                            $"GEOMETRY removal-by-snapshot name=\"{GetKeyShotDiagnosticName(old.ObjectName)}\" " +
                            $"group=\"{GetKeyShotDiagnosticName(old.GroupName)}\" " +
                            "pending-transaction-commit");
                    }
                }

                return;
            }

            // An incremental update deletes only objects whose path is no longer in use.
            var staleByGroup = new Dictionary<string, List<KeyShotGeometrySyncState>>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, KeyShotGeometrySyncState> state in keyShotGeometrySyncStates)
            {
                KeyShotGeometrySyncState old = state.Value;
                // A state from an older session is not stale, and neither is one whose key is
                // still current at an unchanged path.
                if (old.SessionGeneration != keyShotSessionGeneration ||
                    exportPlan.CurrentGeometry.TryGetValue(
                        state.Key, out KeyShotGeometryPlan? current) &&
                    string.Equals(current.PathKey, old.PathKey, StringComparison.Ordinal))
                {
                    continue;
                }

                bool pathStillActive = false;
                foreach (KeyShotGeometryPlan active in exportPlan.CurrentGeometry.Values)
                {
                    if (string.Equals(active.PathKey, old.PathKey, StringComparison.Ordinal))
                    {
                        pathStillActive = true;
                        break;
                    }
                }

                if (pathStillActive)
                {
                    continue;
                }

                if (!staleByGroup.TryGetValue(old.GroupName, out List<KeyShotGeometrySyncState>? names))
                {
                    names = new List<KeyShotGeometrySyncState>();
                    staleByGroup.Add(old.GroupName, names);
                }

                names.Add(old);
            }

            foreach (KeyValuePair<string, List<KeyShotGeometrySyncState>> group in staleByGroup)
            {
                // The group is opened without replacing it, so only the named objects inside it
                // are removed.
                if (!KeyShotProvider.KeyShotBeginGroup(group.Key, false))
                {
                    exportPlan.Succeeded = false;
                    AppendKeyShotDiagnosticLine(
                        "GEOMETRY failed stage=begin-stale-group group=\"" +
                        GetKeyShotDiagnosticName(group.Key) + "\"");
                    ThrowForRejectedKeyShotLiveLinkOperation(exportPlan, "begin-stale-group");
                }

                foreach (KeyShotGeometrySyncState old in group.Value)
                {
                    bool deleted = KeyShotProvider.KeyShotDeleteObject(old.ObjectName);
                    AppendKeyShotDiagnosticLine(
                        $"GEOMETRY {(deleted ? "deleted" : "delete-failed")} " +
                        $"name=\"{GetKeyShotDiagnosticName(old.ObjectName)}\" " +
                        $"group=\"{GetKeyShotDiagnosticName(old.GroupName)}\"");
                    if (!deleted)
                    {
                        exportPlan.Succeeded = false;
                        ThrowForRejectedKeyShotLiveLinkOperation(
                            exportPlan, "delete-stale-object");
                    }
                    else
                    {
                        exportPlan.MeshesDeleted++;
                    }
                }

                KeyShotProvider.KeyShotEndGroup();
            }
        }

        /// <summary>
        /// Sends one node's visible meshes as one KeyShot object per non-empty extracted subset and
        /// records each part in the plan. Unchanged parts are skipped unless forceGeometry is set.
        /// The node's group is opened lazily before the first push and closed in the outer finally.
        /// Every extracted subset is disposed whether it was sent, skipped or interrupted. Returns
        /// prototype part ids when referenceSourceId is given, otherwise an empty list.
        /// </summary>
        static List<int> ExportKeyShotMesh(AbsGeometricObject geometryNode,
                                           AbsGeometricObject materialNode,
                                           string objectNamePrefix,
                                           IwAxis2Placement placement,
                                           bool sendMaterials,
                                           KeyShotExportPlan exportPlan,
                                           bool forceGeometry,
                                           bool installObjects,
                                           bool createGroups,
                                           Guid? referenceSourceId,
                                           HashSet<int> usedReferenceIds)
        {
            var referencePartIds = new List<int>();

            GraphicsCache graphicCache = geometryNode.GraphicCache;

            if (graphicCache?.MeshCaches is null)
            {
                return referencePartIds;
            }

            List<KeyShotShadedMeshPlan> meshPlans = GetKeyShotMeshPlans(
                geometryNode, exportPlan);

            // The graphics cache is extracted per material. KeyShot gets one object per
            // changed triangle subset.
            int nextPartNumber = 1;
            int subsetsSent = 0;
            bool topLevelGroupStarted = false;
            bool groupCreationFailed = false;

            try
            {
                foreach (KeyShotShadedMeshPlan cachedMesh in meshPlans)
                {
                    if (!cachedMesh.IsVisible)
                    {
                        continue;
                    }

                    // Generated primitives are already in world coordinates, so they get an
                    // identity placement instead of the node's placement.
                    IwAxis2Placement exportPlacement = cachedMesh.IsWorldSpace
                        ? new IwAxis2Placement()
                        : placement;
                    exportPlacement = ApplyKeyShotTurntablePose(
                        exportPlacement, exportPlan);

                    IwTArray<ExtractedSubset>? extractedSubsets = null;
                    // Index of the next subset not yet disposed. The outer finally disposes from
                    // this index on if the loop is left early.
                    int extractedDisposeIndex = 0;
                    try
                    {
                        // Subsets come in source order, which makes the sending order
                        // deterministic; empty ones are included so their geometry is observed.
                        extractedSubsets = cachedMesh.Mesh.ExtractSubsetMeshes(includeEmptySubsets: true);
                        for (int extractedIndex = 0; extractedIndex < extractedSubsets.Size;
                             extractedIndex++)
                        {
                            ExtractedSubset? extracted = extractedSubsets[extractedIndex];
                            try
                            {
                                string subsetSlotKey = cachedMesh.CacheSlotKey + "|Subset:" +
                                                       extracted.SourceSubsetIndex.ToString(
                                                           CultureInfo.InvariantCulture);
                                // The graphics cache assigns the subset's stable name and tracks
                                // the fingerprint and edit time of this slot. The extracted subset
                                // adopts these values, so the plan compares against the cache's
                                // record of the geometry.
                                GraphicsSubsetGeometryState geometryState =
                                    graphicCache.ObserveSubsetGeometry(
                                        subsetSlotKey, objectNamePrefix, extracted.GeometryFingerprint);
                                extracted.Subset.Name = geometryState.Name;
                                extracted.SubsetName = geometryState.Name;
                                extracted.GeometryFingerprint = geometryState.GeometryFingerprint;
                                extracted.GeometryLastEditedUtc = geometryState.GeometryLastEditedUtc;

                                if (extracted.Indices is null || extracted.Indices.Size == 0)
                                {
                                    continue;
                                }

                                // Counted after the empty check, so the part numbers used for
                                // reference ids follow only non-empty subsets.
                                subsetsSent++;
                                string syncKey = GetKeyShotGeometrySyncKey(
                                    geometryNode.UniqueGUID, subsetSlotKey);
                                string objectName = ClaimKeyShotObjectName(
                                    exportPlan,
                                    objectNamePrefix,
                                    objectNamePrefix,
                                    geometryState.Name,
                                    syncKey,
                                    ref nextPartNumber);
                                ShaderIBSubset subset = extracted.Subset;
                                KeyShotMaterialPlan material = cachedMesh.MaterialOverride ??
                                                               ResolveKeyShotMaterial(
                                    exportPlan, materialNode, subset);
                                // A primitive's own material has no source object or slot, so a
                                // later pull cannot reassign it.
                                AbsGeometricObject? declaredMaterialSource =
                                    cachedMesh.MaterialOverride is null ? materialNode : null;
                                int sourceMaterialIndex = declaredMaterialSource is null
                                    ? -1
                                    : GetKeyShotSourceMaterialIndex(materialNode, subset);
                                var geometry = new KeyShotGeometryPlan(
                                    objectNamePrefix,
                                    objectName,
                                    syncKey,
                                    extracted,
                                    material,
                                    declaredMaterialSource,
                                    sourceMaterialIndex,
                                    exportPlacement,
                                    exportPlan.CoordinateContextFingerprint);
                                // Two subsets resolving to the same sync key would overwrite each
                                // other's state. The second one is therefore dropped and the
                                // update is marked failed, which prevents the commit.
                                if (exportPlan.CurrentGeometry.ContainsKey(syncKey))
                                {
                                    exportPlan.Succeeded = false;
                                    AppendKeyShotDiagnosticLine(
                                        $"GEOMETRY duplicate-sync-key name=\"" +
                                        $"{GetKeyShotDiagnosticName(objectName)}\"");
                                    continue;
                                }

                                exportPlan.CurrentGeometry.Add(syncKey, geometry);
                                int referencePartId = 0;
                                if (referenceSourceId.HasValue)
                                {
                                    referencePartId = GetKeyShotReferencePartId(
                                        referenceSourceId.Value,
                                        subsetsSent,
                                        usedReferenceIds);
                                    referencePartIds.Add(referencePartId);
                                }

                                // Retained parts still sit in CurrentGeometry, so the commit keeps
                                // their state and stale deletion leaves them alone.
                                if (!forceGeometry && !KeyShotGeometryNeedsUpdate(geometry))
                                {
                                    exportPlan.MeshesRetained++;
                                    AppendKeyShotDiagnosticLine(
                                        $"GEOMETRY retained name=\"{GetKeyShotDiagnosticName(objectName)}\" " +
                                        $"group=\"{GetKeyShotDiagnosticName(objectNamePrefix)}\" " +
                                        $"syncKey=\"{GetKeyShotDiagnosticName(syncKey)}\" " +
                                        "reason=unchanged " +
                                        $"vertices={extracted.Vertices?.Size ?? 0} " +
                                        $"triangles={(extracted.Indices?.Size ?? 0) / 3} " +
                                        $"fingerprint={geometry.GeometryFingerprint:X16}");
                                    continue;
                                }

                                AppendKeyShotDiagnosticLine(
                                    $"GEOMETRY push name=\"{GetKeyShotDiagnosticName(objectName)}\" " +
                                    $"group=\"{GetKeyShotDiagnosticName(objectNamePrefix)}\" " +
                                    $"syncKey=\"{GetKeyShotDiagnosticName(syncKey)}\" " +
                                    $"mode={(forceGeometry ? "full-snapshot" : "incremental")} " +
                                    $"change={GetKeyShotGeometryUpdateReason(geometry)} " +
                                    $"vertices={extracted.Vertices?.Size ?? 0} " +
                                    $"triangles={(extracted.Indices?.Size ?? 0) / 3} " +
                                    $"normals={extracted.Normals?.Size ?? 0} uvs={extracted.TextureUVs?.Size ?? 0} " +
                                    $"material=\"{GetKeyShotDiagnosticName(material.Name)}\"");

                                // Open the object's group before its first triangle. A full snapshot
                                // replaces it; incremental updates merge.
                                if (createGroups && !topLevelGroupStarted && !groupCreationFailed)
                                {
                                    // Replacing the group is requested only in snapshot mode. A
                                    // failure sets groupCreationFailed before throwing.
                                    topLevelGroupStarted = KeyShotProvider.KeyShotBeginGroup(
                                        objectNamePrefix, forceGeometry);
                                    if (!topLevelGroupStarted)
                                    {
                                        groupCreationFailed = true;
                                        exportPlan.Succeeded = false;
                                        AppendKeyShotDiagnosticLine(
                                            "GEOMETRY failed stage=begin-group name=\"" +
                                            GetKeyShotDiagnosticName(objectName) + "\"");
                                        ThrowForRejectedKeyShotLiveLinkOperation(
                                            exportPlan, "begin-object-group");
                                    }
                                }

                                if (groupCreationFailed)
                                {
                                    AppendKeyShotDiagnosticLine("GEOMETRY failed stage=begin-group name=\"" +
                                                               GetKeyShotDiagnosticName(objectName) + "\"");
                                    continue;
                                }

                                // A changed binding must point at a material declared in this
                                // update, which SendChangedKeyShotGeometryBindings normally did
                                // earlier. If it did not, the part is skipped and the update is
                                // marked failed without throwing.
                                bool bindingNeeded = KeyShotMaterialBindingNeedsUpdate(geometry);
                                if (bindingNeeded && !material.IsExternal &&
                                    !exportPlan.MaterialsSentThisUpdate.ContainsKey(material.Name))
                                {
                                    exportPlan.Succeeded = false;
                                    AppendKeyShotDiagnosticLine(
                                        "GEOMETRY failed stage=material-not-declared name=\"" +
                                        GetKeyShotDiagnosticName(objectName) + "\"");
                                    continue;
                                }

                                string? materialBinding = GetMaterialBindingForObject(
                                    exportPlan, material, geometry.PathKey, sendMaterials, bindingNeeded);

                                // The placement is logged first and then the object begun, so the
                                // log line appears even when the begin call fails.
                                bool objectStarted;
                                // Prototypes of references pass their part id and the install
                                // flag; ordinary objects use the two-argument overload.
                                if (referenceSourceId.HasValue)
                                {
                                    LogKeyShotPlacement("PROTOTYPE", objectName, geometryNode.UniqueGUID,
                                        referenceSourceId.Value, referencePartId, exportPlacement);
                                    objectStarted = KeyShotProvider.KeyShotBeginObject(
                                        objectName,
                                        materialNode.ObjectColor.ToVector3f(),
                                        referencePartId,
                                        installObjects);
                                }
                                else
                                {
                                    LogKeyShotPlacement("OBJECT", objectName, geometryNode.UniqueGUID,
                                        materialNode.UniqueGUID, null, exportPlacement);
                                    objectStarted = KeyShotProvider.KeyShotBeginObject(
                                        objectName, materialNode.ObjectColor.ToVector3f());
                                }

                                if (!objectStarted)
                                {
                                    exportPlan.Succeeded = false;
                                    AppendKeyShotDiagnosticLine(
                                        "GEOMETRY failed stage=begin-object name=\"" +
                                        GetKeyShotDiagnosticName(objectName) + "\"");
                                    ThrowForRejectedKeyShotLiveLinkOperation(
                                        exportPlan, "begin-object");
                                }

                                // KeyShot receives a copy of the UVs with V flipped, and the copy
                                // is disposed right after the triangles are added.
                                IwTArray<IwVector3f>? keyShotTextureUVs =
                                    CreateKeyShotUVs(extracted.TextureUVs);
                                bool trianglesAccepted;
                                try
                                {
                                    trianglesAccepted = KeyShotProvider.KeyShotAddTriangles(
                                        extracted.Indices!, extracted.Vertices!, extracted.Normals!,
                                        keyShotTextureUVs!);
                                }
                                finally
                                {
                                    keyShotTextureUVs?.Dispose();
                                }

                                if (!trianglesAccepted)
                                {
                                    exportPlan.Succeeded = false;
                                    AppendKeyShotDiagnosticLine(
                                        "GEOMETRY failed stage=add-triangles name=\"" +
                                        GetKeyShotDiagnosticName(objectName) + "\"");
                                    ThrowForRejectedKeyShotLiveLinkOperation(
                                        exportPlan, "add-triangles");
                                }

                                // When there is no binding name, the object name is passed and the
                                // flag is false, which the log records as preserving KeyShot's
                                // current assignment.
                                bool objectEnded = KeyShotProvider.KeyShotEndObject(
                                    materialBinding ?? objectName,
                                    exportPlacement,
                                    materialBinding is not null);
                                if (!objectEnded)
                                {
                                    exportPlan.Succeeded = false;
                                    AppendKeyShotDiagnosticLine(
                                        "GEOMETRY failed stage=end-object name=\"" +
                                        GetKeyShotDiagnosticName(objectName) + "\"");
                                    ThrowForRejectedKeyShotLiveLinkOperation(
                                        exportPlan, "end-object");
                                    continue;
                                }

                                // The sync state is committed only after the whole transaction
                                // succeeds; a mid-batch failure keeps the previous state intact.
                                exportPlan.GeometrySentThisUpdate[syncKey] = geometry;
                                exportPlan.ObjectNamesSentThisUpdate.Add(objectName);
                                exportPlan.VerticesSent += extracted.Vertices?.Size ?? 0;
                                exportPlan.TrianglesSent += (extracted.Indices?.Size ?? 0) / 3;
                                AppendKeyShotDiagnosticLine(
                                    $"GEOMETRY sent name=\"{GetKeyShotDiagnosticName(objectName)}\" " +
                                    $"group=\"{GetKeyShotDiagnosticName(objectNamePrefix)}\" " +
                                    $"fingerprint={geometry.GeometryFingerprint:X16} " +
                                    $"edited={geometry.GeometryLastEditedUtc:O} " +
                                    $"binding=\"{GetKeyShotDiagnosticName(materialBinding ?? "<preserve-KeyShot-assignment>")}\"");
                            }
                            finally
                            {
                                // Each extracted subset is owned here and released after use.
                                extracted?.Dispose();
                                extractedDisposeIndex = extractedIndex + 1;
                            }
                        }
                    }
                    finally
                    {
                        // Disposes any subsets left undisposed after an early exit, then empties
                        // and frees the array itself.
                        if (extractedSubsets is not null)
                        {
                            for (int index = extractedDisposeIndex; index < extractedSubsets.Size; index++)
                            {
                                extractedSubsets[index]?.Dispose();
                            }

                            extractedSubsets.ReSet();
                            extractedSubsets.Dispose();
                        }
                    }
                }

                return referencePartIds;
            }
            finally
            {
                // Close the per-object group opened above.
                if (topLevelGroupStarted)
                {
                    KeyShotProvider.KeyShotEndGroup();
                }
            }
        }

        /// <summary>
        /// Places one occurrence of a prototype. It opens a group named after the occurrence, then
        /// creates one instance per part id, named Group, Group_2 and so on, and ends each one with
        /// the occurrence's placement. Does nothing for a null or empty list, and any rejection
        /// throws.
        /// </summary>
        static void ExportKeyShotInstances(AbsGeometricObject occurrence,
                                            Guid sourceId,
                                            string occurrenceRole,
                                            List<int> partIds,
                                            KeyShotExportPlan exportPlan)
        {
            if (partIds is null || partIds.Count == 0)
            {
                return;
            }

            // Each occurrence gets its own instances referencing the same prototype parts.
            string groupName = GetKeyShotGraphName(occurrence);
            if (!KeyShotProvider.KeyShotBeginGroup(groupName, false))
            {
                AppendKeyShotDiagnosticLine(
                    "INSTANCE failed stage=begin-group group=\"" +
                    GetKeyShotDiagnosticName(groupName) + "\"");
                ThrowForRejectedKeyShotLiveLinkOperation(exportPlan, "begin-instance-group");
            }

            for (int index = 0; index < partIds.Count; index++)
            {
                string objectName = GetKeyShotPartName(groupName, index + 1);
                LogKeyShotPlacement(occurrenceRole, objectName,
                    occurrence.UniqueGUID, sourceId, partIds[index],
                    occurrence.NodePlacement);
                if (KeyShotProvider.KeyShotBeginInstance(objectName, partIds[index]))
                {
                    if (KeyShotProvider.KeyShotEndObject(
                        objectName, occurrence.NodePlacement, false))
                    {
                        exportPlan.ObjectNamesSentThisUpdate.Add(objectName);
                    }
                    else
                    {
                        exportPlan.Succeeded = false;
                        AppendKeyShotDiagnosticLine(
                            "INSTANCE failed stage=end-object name=\"" +
                            GetKeyShotDiagnosticName(objectName) + "\"");
                        ThrowForRejectedKeyShotLiveLinkOperation(
                            exportPlan, "end-instance-object");
                    }
                }
                else
                {
                    exportPlan.Succeeded = false;
                    AppendKeyShotDiagnosticLine(
                        "INSTANCE failed stage=begin-instance name=\"" +
                        GetKeyShotDiagnosticName(objectName) + "\"");
                    ThrowForRejectedKeyShotLiveLinkOperation(
                        exportPlan, "begin-instance");
                }
            }

            KeyShotProvider.KeyShotEndGroup();
        }

        /// <summary>
        /// Lazily yields the log lines for one raw material response: a begin marker, then each
        /// line of the response, then an end marker. The response is indented when it parses as
        /// XML, written raw when it does not, and replaced by a placeholder when null. External
        /// resolution is disabled while parsing. Because this is an iterator, exceptions surface
        /// during enumeration.
        /// </summary>
        static IEnumerable<string> GetKeyShotMaterialResponseDiagnostics(int materialId,
            string xml)
        {
            string prefix = "MATERIAL pull id=" +
                            materialId.ToString(CultureInfo.InvariantCulture);
            yield return prefix + " response-begin";

            // Pretty-print the response only for the log; the parsed text is unchanged.
            string responseText = xml ?? "<no material response>";
            if (!string.IsNullOrWhiteSpace(xml))
            {
                try
                {
                    var document = new System.Xml.XmlDocument
                    {
                        XmlResolver = null
                    };
                    document.LoadXml(xml!);
                    var formatted = new StringBuilder();
                    using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(
                        formatted,
                        new System.Xml.XmlWriterSettings
                        {
                            Indent = true,
                            OmitXmlDeclaration = true,
                            NewLineChars = "\r\n",
                            NewLineHandling = System.Xml.NewLineHandling.Entitize
                        }))
                    {
                        document.Save(writer);
                    }

                    responseText = formatted.ToString();
                }
                catch (System.Xml.XmlException)
                {
                    // Keep the actual received response for troubleshooting malformed XML.
                }
            }

            using var reader = new StringReader(responseText);
            for (string? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            {
                yield return prefix + " response | " + line;
            }

            yield return prefix + " response-end";
        }

        /// <summary>
        /// Writes those lines and swallows any exception raised while formatting or enumerating
        /// them.
        /// </summary>
        static void LogKeyShotMaterialResponse(int materialId, string xml)
        {
            try
            {
                foreach (string diagnostic in GetKeyShotMaterialResponseDiagnostics(
                    materialId, xml))
                {
                    AppendKeyShotDiagnosticLine(diagnostic);
                }
            }
            catch
            {
                // Diagnostic formatting must not affect the live material transaction.
            }
        }

        /// <summary>
        /// Null prints as &lt;unset&gt;; numbers print in round-trip invariant form.
        /// </summary>
        static string FormatKeyShotDiagnosticNumber(double? value)
        {
            return value?.ToString("R", CultureInfo.InvariantCulture) ?? "<unset>";
        }

        /// <summary>
        /// Example: the values 0.5 and 1 give [0.5,1].
        /// </summary>
        static string FormatKeyShotDiagnosticVector(params double[] values)
        {
            return "[" + string.Join(",", Array.ConvertAll(
                values, value => FormatKeyShotDiagnosticNumber(value))) + "]";
        }

        /// <summary>
        /// Summarizes for the log the values a pull wrote into the local definition.
        /// </summary>
        static string GetKeyShotAppliedPreviewDiagnostic(IwMaterialDefinition definition)
        {
            IwVector4d? linearBase = definition.BaseColorFactor;
            IwVector3d? display = definition.DiffuseColor;
            return
                "preview-applied baseColorLinearRGBA=" + (linearBase is null
                    ? "<unset>"
                    : FormatKeyShotDiagnosticVector(
                        linearBase.Value.x, linearBase.Value.y,
                        linearBase.Value.z, linearBase.Value.w)) +
                " diffuseSrgbRGB=" + (display is null
                    ? "<unset>"
                    : FormatKeyShotDiagnosticVector(
                        display.Value.x, display.Value.y, display.Value.z)) +
                " roughness=" + FormatKeyShotDiagnosticNumber(
                    definition.RoughnessFactor) +
                " metalness=" + FormatKeyShotDiagnosticNumber(
                    definition.MetallicFactor) +
                " ior=" + FormatKeyShotDiagnosticNumber(
                    definition.IndexOfRefraction) +
                " (local preview values; missing query fields retain existing values; " +
                "metalness may be inferred from type; texture/graph parameters are " +
                "logged above but are not imported by this preview mapper)";
        }

        /// <summary>
        /// Logs the pulled material's identity together with the preview values applied to it. Any
        /// error is swallowed.
        /// </summary>
        static void LogKeyShotAppliedPreviewMaterial(
            int materialId,
            KeyShotQueryMaterial query,
            KeyShotPythonMaterial? pythonMaterial,
            IwMaterial material)
        {
            try
            {
                AppendKeyShotDiagnosticLine(
                    $"MATERIAL pull id={materialId} name=\"" +
                    $"{GetKeyShotDiagnosticName(query.Name)}\" " +
                    $"queryType=\"{GetKeyShotDiagnosticName(query.Type)}\" " +
                    $"scriptType=\"{GetKeyShotDiagnosticName(pythonMaterial?.shaderType)}\" " +
                    GetKeyShotAppliedPreviewDiagnostic(material.MaterialDef!));
            }
            catch
            {
                // Diagnostics must not affect material import.
            }
        }

        /// <summary>
        /// Public entry that also applies preview values to local materials. Unlike the other
        /// public commands, it is not routed through RunKeyShotCommand.
        /// </summary>
        public static KeyShotMaterialPullResult PullMaterialsFromKeyShot()
        {
            return PullMaterialsFromKeyShot(true);
        }

        /// <summary>
        /// Reads KeyShot's scene materials and object bindings and maps them back onto the model.
        /// Each part in the geometry state is looked up by group and object name. Its KeyShot
        /// material gets a local counterpart, metadata is stored, preview values are applied when
        /// importPreview is set, and the owning slot is queued for reassignment when its material
        /// differs. Assignments are then applied and the geometry states updated. Without
        /// previously sent geometry it returns at once.
        /// </summary>
        static KeyShotMaterialPullResult PullMaterialsFromKeyShot(bool importPreview)
        {
            long pullNumber = ++keyShotDiagnosticMaterialPullNumber;
            AppendKeyShotDiagnosticLine(
                $"PULL begin pull={pullNumber} utc={DateTime.UtcNow:O} " +
                $"session={keyShotSessionGeneration} " +
                $"previousMeshes={keyShotGeometrySyncStates.Count} " +
                $"importPreview={importPreview}");

            if (keyShotGeometrySyncStates.Count == 0)
            {
                AppendKeyShotDiagnosticLine(
                    $"PULL end pull={pullNumber} succeeded=false reason=no-sent-geometry");
                return new KeyShotMaterialPullResult
                {
                    Message = "Send the model to KeyShot once before pulling its materials."
                };
            }

            var materialXml = new IwTArray<string>();
            var materialIds = new IwTArray<int>();
            string? sceneXml = null;
            if (!KeyShotProvider.KeyShotCanGetSceneMaterials(
                    GlobalCore.UICallback.GetExePath(),
                    ref sceneXml,
                    materialXml,
                    materialIds))
            {
                AppendKeyShotDiagnosticLine(
                    $"PULL end pull={pullNumber} succeeded=false " +
                    "reason=scene-query-failed");
                return new KeyShotMaterialPullResult
                {
                    Message = "Unable to read materials from the active KeyShot scene."
                };
            }

            AppendKeyShotDiagnosticLine(
                $"PULL received pull={pullNumber} materialResponses={materialXml.Size} " +
                $"materialIds={materialIds.Size} " +
                "source=KeyShot-query (response blocks contain all returned fields, " +
                "not the complete graph if KeyShot omits it)");
            Dictionary<int, KeyShotQueryMaterial> queryMaterials = ParseKeyShotQueryMaterials(
                materialXml, materialIds);
            Dictionary<string, int> objectMaterials = ParseKeyShotObjectMaterials(sceneXml);
            Dictionary<string, KeyShotPythonMaterial> pythonMaterials = new(StringComparer.Ordinal);
            string? pythonWarning = null;
            // Launching a separate KeyShot scripting process is only a fallback for
            // responses that carry none of the fields understood here.
            if (importPreview && NeedsKeyShotPythonMaterialProbe(queryMaterials, objectMaterials))
            {
                AppendKeyShotDiagnosticLine(
                    $"PULL pull={pullNumber} native-material-data=shallow " +
                    "starting-python-probe");
                pythonMaterials = TryReadKeyShotPythonMaterials(out pythonWarning);
                AppendKeyShotDiagnosticLine(
                    $"PULL pull={pullNumber} python-materials={pythonMaterials.Count} " +
                    $"warning=\"{GetKeyShotDiagnosticName(pythonWarning)}\"");
            }

            var updatedMaterials = new HashSet<IwMaterial>();
            var assignments = new Dictionary<string, KeyShotMaterialAssignment>(StringComparer.Ordinal);
            int linkedObjects = 0;
            bool modelChanged = false;

            // Geometry state knows the exact owner object and material index of each
            // KeyShot object.
            foreach (KeyShotGeometrySyncState geometryState in keyShotGeometrySyncStates.Values)
            {
                if (geometryState.MaterialObject is null)
                {
                    continue;
                }

                string objectKey = GetKeyShotObjectLookupKey(
                    geometryState.GroupName, geometryState.ObjectName);
                // Skips parts whose object KeyShot does not list, whose material id has no parsed
                // response, or whose material has no name.
                if (!objectMaterials.TryGetValue(objectKey, out int materialId) ||
                    !queryMaterials.TryGetValue(materialId, out KeyShotQueryMaterial? queryMaterial) ||
                    string.IsNullOrWhiteSpace(queryMaterial.Name))
                {
                    continue;
                }

                pythonMaterials.TryGetValue(
                    queryMaterial.Name!, out KeyShotPythonMaterial? pythonMaterial);
                IwMaterial? material = GetOrCreateKeyShotSceneMaterial(queryMaterial.Name!);
                if (material?.MaterialDef is null)
                {
                    continue;
                }

                // Metadata is stored in both modes, and only a change in id, XML or name marks the
                // model as modified.
                modelChanged |= SaveKeyShotMaterialMetadata(material, materialId, queryMaterial);
                if (importPreview)
                {
                    ApplyKeyShotPreviewMaterial(material, queryMaterial, pythonMaterial);
                    modelChanged = true;
                }

                // Each material is logged once, even when several parts use it.
                if (importPreview && !updatedMaterials.Contains(material))
                {
                    LogKeyShotAppliedPreviewMaterial(
                        materialId, queryMaterial, pythonMaterial, material);
                }

                AppendKeyShotDiagnosticLine(
                    $"MATERIAL pull binding id={materialId} " +
                    $"name=\"{GetKeyShotDiagnosticName(queryMaterial.Name)}\" " +
                    $"object=\"{GetKeyShotDiagnosticName(geometryState.ObjectName)}\" " +
                    $"group=\"{GetKeyShotDiagnosticName(geometryState.GroupName)}\" " +
                    $"sourceMaterialIndex={geometryState.SourceMaterialIndex}");
                // SaveKeyShotMaterialMetadata set the linked name, so unless a library file is
                // recorded, the next push treats this material as external and does not overwrite
                // it in KeyShot.
                keyShotExternalMaterialNames.Add(queryMaterial.Name!);
                updatedMaterials.Add(material);
                // Parts already bound to this material need no reassignment. The key combines
                // object GUID and slot, so several parts from one slot collapse into one
                // assignment, and the last one wins.
                if (!ReferenceEquals(geometryState.Material, material))
                {
                    string assignmentKey = GetKeyShotMaterialAssignmentKey(
                        geometryState.MaterialObject, geometryState.SourceMaterialIndex);
                    assignments[assignmentKey] = new KeyShotMaterialAssignment
                    {
                        MaterialObject = geometryState.MaterialObject,
                        SourceMaterialIndex = geometryState.SourceMaterialIndex,
                        Material = material
                    };
                }

                linkedObjects++;
            }

            // Faces carry material container indexes, so remap them through those indexes.
            int assignedMaterialSlots = ApplyKeyShotMaterialAssignments(assignments);

            // Runs after the assignments so the geometry states hold the new slot indexes.
            UpdatePulledKeyShotGeometryStates(assignments);
            modelChanged |= assignedMaterialSlots > 0;
            if (modelChanged && Global.OpenContext is not null)
            {
                Global.OpenContext.IsContextModified = true;
            }

            // && binds tighter than ||, so views are repainted when the preview updated any
            // material or when any slot was reassigned.
            if (importPreview && updatedMaterials.Count > 0 || assignedMaterialSlots > 0)
            {
                Global.RepaintAllViews();
            }

            string message = updatedMaterials.Count == 0
                ? "No Power Surfacing mesh parts matched the active KeyShot scene."
                : $"{(importPreview ? "Updated" : "Captured")} {updatedMaterials.Count} material(s) and assigned {assignedMaterialSlots} material slot(s) on {linkedObjects} mesh part(s).";
            if (!string.IsNullOrWhiteSpace(pythonWarning))
            {
                message += " " + pythonWarning;
            }

            AppendKeyShotDiagnosticLine(
                $"PULL end pull={pullNumber} succeeded={updatedMaterials.Count > 0} " +
                $"parsedMaterials={queryMaterials.Count} " +
                $"updatedMaterials={updatedMaterials.Count} " +
                $"assignedMaterialSlots={assignedMaterialSlots} " +
                $"linkedMeshParts={linkedObjects}");
            return new KeyShotMaterialPullResult
            {
                Succeeded = updatedMaterials.Count > 0,
                UpdatedMaterialCount = updatedMaterials.Count,
                LinkedObjectCount = linkedObjects,
                PythonGraphDataUsed = importPreview && pythonMaterials.Count > 0,
                Message = message
            };
        }

        /// <summary>
        /// Stores KeyShot's id, raw XML and name on the material and reports whether any of the
        /// three changed.
        /// </summary>
        static bool SaveKeyShotMaterialMetadata(
            IwMaterial material,
            int materialId,
            KeyShotQueryMaterial queryMaterial)
        {
            bool changed = false;
            if (material.XMLMaterialNumberForKeyshot != materialId)
            {
                material.XMLMaterialNumberForKeyshot = materialId;
                changed = true;
            }

            if (!string.Equals(
                material.XMLDefinitionForKeyshot, queryMaterial.Xml, StringComparison.Ordinal))
            {
                material.XMLDefinitionForKeyshot = queryMaterial.Xml;
                changed = true;
            }

            if (!string.Equals(
                material.KeyShotLinkedMaterialName, queryMaterial.Name, StringComparison.Ordinal))
            {
                material.KeyShotLinkedMaterialName = queryMaterial.Name;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// True when some material bound to a KeyShot object was parsed but carries none of the
        /// usable fields. Materials missing from the query entirely do not trigger the probe.
        /// </summary>
        static bool NeedsKeyShotPythonMaterialProbe(
            Dictionary<int, KeyShotQueryMaterial> queryMaterials,
            Dictionary<string, int> objectMaterials)
        {
            foreach (int materialId in new HashSet<int>(objectMaterials.Values))
            {
                if (queryMaterials.TryGetValue(materialId, out KeyShotQueryMaterial? material) &&
                    !HasUsableKeyShotQueryMaterialData(material))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Usable means a base color, a roughness or an IOR, or a metalness on anything other than
        /// the __root container.
        /// </summary>
        static bool HasUsableKeyShotQueryMaterialData(KeyShotQueryMaterial? material)
        {
            return material is not null &&
                (material.BaseColor is not null ||
                 material.Roughness is not null ||
                 material.IndexOfRefraction is not null ||
                 // __root is a group container.
                 (material.Metalness is not null &&
                  !string.Equals(material.Type, "__root", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Parses one XML response per material id, pairing the two arrays by index up to the
        /// shorter one. The base color is the first luxCOLOR among base_color, diffuse, color, base
        /// and transmission that has all three channels. A missing metalness becomes 1 for a metal
        /// type and 0 for any other named type except __root. A response that fails to parse is
        /// logged and left out.
        /// </summary>
        static Dictionary<int, KeyShotQueryMaterial> ParseKeyShotQueryMaterials(
            IwTArray<string> materialXml,
            IwTArray<int> materialIds)
        {
            var materials = new Dictionary<int, KeyShotQueryMaterial>();
            for (int index = 0; index < materialXml.Size && index < materialIds.Size; index++)
            {
                // Log each raw response before parsing it.
                LogKeyShotMaterialResponse(materialIds[index], materialXml[index]);
                try
                {
                    var document = new XmlDocument { XmlResolver = null };
                    document.LoadXml(materialXml[index]);
                    XmlNode? root = document.SelectSingleNode("/material_info");
                    string? name = root?["name"]?.InnerText;
                    string? type = root?["type"]?.InnerText;
                    IwVector4d? baseColor = null;
                    foreach (string colorName in new[]
                    {
                        "base_color", "diffuse", "color", "base", "transmission"
                    })
                    {
                        // The XPath also requires the type attribute to be luxCOLOR, so a
                        // non-color parameter with the same name is ignored.
                        XmlNode? color = root?.SelectSingleNode(
                            "parameters/parameter[@name='" + colorName +
                            "' and @type='luxCOLOR']");
                        if (color?.Attributes is not null &&
                            TryReadInvariantDouble(color, "red", out double red) &&
                            TryReadInvariantDouble(color, "green", out double green) &&
                            TryReadInvariantDouble(color, "blue", out double blue))
                        {
                            // luxCOLORs are linear, three-channel KeyShot colors.
                            baseColor = new IwVector4d(red, green, blue, 1.0);
                            break;
                        }
                    }

                    double? roughness = ReadKeyShotFloatParameter(root, "roughness");
                    double? metalness = ReadKeyShotFloatParameter(root,
                        "metallic", "metalness");
                    double? indexOfRefraction = ReadKeyShotFloatParameter(root,
                        "ior", "refractive_index", "index_of_refraction");
                    if (metalness is null && IsKeyShotMetalMaterialType(type))
                    {
                        // Metal material types are metal even when no metalness is given.
                        metalness = 1.0;
                    }
                    else if (metalness is null && !string.IsNullOrWhiteSpace(type) &&
                        !string.Equals(type, "__root", StringComparison.OrdinalIgnoreCase))
                    {
                        // Other concrete material types are non-metal.
                        metalness = 0.0;
                    }

                    materials[materialIds[index]] = new KeyShotQueryMaterial
                    {
                        Name = name,
                        Type = type,
                        Xml = materialXml[index],
                        BaseColor = baseColor,
                        Roughness = roughness,
                        Metalness = metalness,
                        IndexOfRefraction = indexOfRefraction
                    };
                }
                catch (XmlException ex)
                {
                    AppendKeyShotDiagnosticLine(
                        $"MATERIAL pull id={materialIds[index]} parse-failed " +
                        $"reason=\"{GetKeyShotDiagnosticName(ex.Message)}\"");
                }
            }

            return materials;
        }

        /// <summary>
        /// Returns the first listed parameter whose value attribute parses, so metallic is
        /// preferred over metalness. Returns null when none of them parse.
        /// </summary>
        static double? ReadKeyShotFloatParameter(XmlNode? root, params string[] parameterNames)
        {
            foreach (string parameterName in parameterNames)
            {
                XmlNode? node = root?.SelectSingleNode("parameters/parameter[@name='" +
                                                      parameterName + "']");
                if (node is not null && TryReadInvariantDouble(node, "value", out double value))
                {
                    return value;
                }
            }

            return null;
        }

        static bool IsKeyShotMetalMaterialType(string? materialType)
        {
            // KeyShot material types that are metal by definition.
            return string.Equals(materialType, "lux_metal", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(materialType, "metal", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses with the invariant culture, so 0.5 reads the same on every locale. A missing
        /// attribute passes null, and TryParse then returns false.
        /// </summary>
        static bool TryReadInvariantDouble(XmlNode node, string attributeName, out double value)
        {
            value = 0.0;
            return double.TryParse(node.Attributes?[attributeName]?.Value,
                NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Null parts become empty. The NUL separator keeps group A with object BC distinct from
        /// group AB with object C.
        /// </summary>
        static string GetKeyShotObjectLookupKey(string? groupName, string? objectName)
        {
            return (groupName ?? string.Empty) + "\0" + (objectName ?? string.Empty);
        }

        /// <summary>
        /// Maps each object element that has a numeric material_id to that id, keyed by the name of
        /// its nearest group ancestor and its own name. Duplicate keys keep the last id. Empty or
        /// malformed XML gives an empty map instead of failing the pull.
        /// </summary>
        static Dictionary<string, int> ParseKeyShotObjectMaterials(string? xml)
        {
            var materials = new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(xml))
            {
                return materials;
            }

            try
            {
                var document = new XmlDocument { XmlResolver = null };
                document.LoadXml(xml!);
                XmlNodeList? objects = document.SelectNodes("//object[@material_id]");
                if (objects is null)
                {
                    return materials;
                }

                foreach (XmlNode objectNode in objects)
                {
                    if (!int.TryParse(objectNode.Attributes?["material_id"]?.Value,
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out int materialId))
                    {
                        continue;
                    }

                    string? objectName = objectNode.Attributes?["name"]?.Value;
                    XmlNode? group = objectNode.ParentNode;
                    // Walks up to the nearest group element. An object outside any group gets an
                    // empty group name in its key.
                    while (group is not null && group.Name != "group")
                    {
                        group = group.ParentNode;
                    }

                    string? groupName = group?.Attributes?["name"]?.Value;
                    materials[GetKeyShotObjectLookupKey(groupName, objectName)] = materialId;
                }
            }
            catch (XmlException)
            {
                // Material pull proceeds without object metadata.
            }

            return materials;
        }

        /// <summary>
        /// Runs KeyShot's scripting executable on the bundled script, which writes material data as
        /// JSON to a unique temp file. It polls every 100 ms for up to 15 minutes for that file to
        /// appear. Entries without a name are dropped, and a later entry replaces an earlier one
        /// with the same name. Failures produce a warning along with whatever was read, and the
        /// output file and its .tmp sibling are deleted afterwards.
        /// </summary>
        static Dictionary<string, KeyShotPythonMaterial> TryReadKeyShotPythonMaterials(
            out string? warning)
        {
            warning = null;
            var materials = new Dictionary<string, KeyShotPythonMaterial>(StringComparer.Ordinal);
            string scriptPath = Path.Combine(AppContext.BaseDirectory,
                "PowerSurfaceExtraFiles", "KeyShot",
                "vpga_export_material_graphs.py");
            // Fixed install location under Program Files. A missing executable only produces a
            // warning.
            string keyshotPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "KeyShot Studio", "bin", "keyshot.exe");
            if (!File.Exists(scriptPath))
            {
                warning = "The KeyShot material-graph script was not found.";
                return materials;
            }

            if (!File.Exists(keyshotPath))
            {
                warning = "The KeyShot scripting executable was not found.";
                return materials;
            }

            string outputPath = Path.Combine(
                Path.GetTempPath(), $"vpga_keyshot_materials_{Guid.NewGuid():N}.json");
            try
            {
                using Process? process = Process.Start(new ProcessStartInfo
                {
                    FileName = keyshotPath,
                    WorkingDirectory = Path.GetDirectoryName(keyshotPath)!,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    ArgumentList = { "-script", scriptPath, outputPath }
                });
                if (process is null)
                {
                    warning = "The KeyShot scripting process could not be started.";
                    return materials;
                }

                // Wait for the script's output file; the process itself is never killed.
                TimeSpan deadline = TimeSpan.FromMinutes(15.0);
                var stopwatch = Stopwatch.StartNew();
                // Waits only for the file to exist, not for the process to exit.
                while (!File.Exists(outputPath) && stopwatch.Elapsed < deadline)
                {
                    Thread.Sleep(100);
                }

                if (!File.Exists(outputPath))
                {
                    warning = "The KeyShot scripting process did not return the complete material library within 15 minutes.";
                    return materials;
                }

                string json = File.ReadAllText(outputPath);
                LogKeyShotPythonJson(json);
                // Property matching ignores case, so the JSON keys need not match the lowercase
                // property names exactly.
                KeyShotPythonExport? export = JsonSerializer.Deserialize<KeyShotPythonExport>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (!string.IsNullOrWhiteSpace(export?.error))
                {
                    warning = "KeyShot material-graph script: " + export!.error;
                }

                foreach (KeyShotPythonMaterial material in export?.materials ??
                         new List<KeyShotPythonMaterial>())
                {
                    if (!string.IsNullOrWhiteSpace(material?.name))
                    {
                        materials[material!.name!] = material;
                    }
                }
            }
            catch (Exception ex)
            {
                warning = "The KeyShot material-graph script failed: " + ex.Message;
            }
            finally
            {
                try
                {
                    if (File.Exists(outputPath))
                    {
                        File.Delete(outputPath);
                    }

                    string temporaryPath = outputPath + ".tmp";
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                    // A locked temp file is harmless.
                }
            }

            return materials;
        }

        /// <summary>
        /// Copies the raw JSON to Trace only, one line at a time, between begin and end markers.
        /// </summary>
        static void LogKeyShotPythonJson(string json)
        {
            try
            {
                Trace.WriteLine("=== KeyShot Python material JSON begin ===");
                using var reader = new StringReader(json ?? "<no JSON returned>");
                for (string? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
                {
                    Trace.WriteLine(line);
                }

                Trace.WriteLine("=== KeyShot Python material JSON end ===");
            }
            catch
            {
                // Diagnostics must never affect material import.
            }
        }

        /// <summary>
        /// Returns all materials the script reported, sorted by name with case ignored.
        /// </summary>
        public static List<KeyShotPythonMaterial> GetAllKeyShotMaterialsThroughPython(out string? warning)
        {
            List<KeyShotPythonMaterial> materials = new(TryReadKeyShotPythonMaterials(out warning).Values);
            materials.Sort((left, right) => string.Compare(
                left?.name, right?.name, StringComparison.OrdinalIgnoreCase));
            return materials;
        }

        /// <summary>
        /// Returns the same data as GetAllKeyShotMaterialsThroughPython.
        /// </summary>
        public static List<KeyShotPythonMaterial> GetAllKeyShotMaterialsFromLibrary(
            out string? warning)
        {
            return GetAllKeyShotMaterialsThroughPython(out warning);
        }

        /// <summary>
        /// Builds a new local definition from script data, or returns null when there is no name.
        /// The base color is read as linear and converted to display space; a texture alone gives
        /// white, and no color data gives 0.8 grey. Change notifications are deferred and sent once
        /// at the end. Only values that are present and finite are written, each mapped to the
        /// local scale.
        /// </summary>
        public static IwMaterialDefinition? CreateMaterialDefinition(KeyShotPythonMaterial material)
        {
            if (material is null || string.IsNullOrWhiteSpace(material.name))
            {
                return null;
            }

            IwVector4d? linearBase = null;
            if (material.baseColor?.Length >= 3)
            {
                double alpha = material.baseColor.Length > 3
                    ? material.baseColor[3]
                    : 1.0;
                linearBase = new IwVector4d(material.baseColor[0], material.baseColor[1],
                    material.baseColor[2], alpha);
            }
            else if (!string.IsNullOrWhiteSpace(material.baseTexture))
            {
                // A base texture alone is shown unmodulated over white.
                linearBase = new IwVector4d(1.0, 1.0, 1.0, 1.0);
            }

            // KeyShot colors are linear; the diffuse color is display space.
            IwVector3d color = linearBase.HasValue
                ? new IwVector3d(LinearToSrgb(linearBase.Value.x),
                    LinearToSrgb(linearBase.Value.y),
                    LinearToSrgb(linearBase.Value.z))
                : new IwVector3d(0.8, 0.8, 0.8);
            IwMaterialDefinition definition = new IwMaterialDefinition(material.name!, color);

            // Defer change notifications until the complete definition has been transferred.
            using var _ = definition.DeferChangeNotifications();
            definition.MaterialType = GetMaterialType(material.shaderType);
            definition.DiffuseColor = color;
            definition.BackFaceColor = color;
            // A color derived from the library icon is used for display only and is not stored as
            // the base color factor.
            if (linearBase.HasValue && !material.baseColorFromIcon)
            {
                definition.BaseColorFactor = new IwVector4d(color.x, color.y, color.z,
                    Math.Clamp(linearBase.Value.w, 0.0, 1.0));
            }

            if (material.roughness.HasValue && double.IsFinite(material.roughness.Value))
            {
                definition.RoughnessFactor =
                    MapKeyShotRoughnessToPowerSurfacing(material.roughness.Value);
            }

            double? metalness = material.metalness;
            // A metal shader type without a metalness value counts as fully metallic.
            if (metalness is null && definition.MaterialType == IwMaterialType.Metal)
            {
                metalness = 1.0;
            }

            if (metalness is not null && double.IsFinite(metalness.Value))
            {
                definition.MetallicFactor = Math.Clamp(metalness.Value, 0.0, 1.0);
            }

            if (material.indexOfRefraction.HasValue &&
                double.IsFinite(material.indexOfRefraction.Value) &&
                material.indexOfRefraction.Value > 0.0)
            {
                definition.IndexOfRefraction =
                    MapKeyShotIorToPowerSurfacing(material.indexOfRefraction.Value);
            }

            // A clear-coat color switches the coat on at full strength.
            if (material.clearcoatColor?.Length >= 3)
            {
                definition.ClearcoatColor = KeyShotLinearToDisplayColor(
                    material.clearcoatColor);
                definition.ClearcoatFactor = 1.0;
            }

            if (material.clearcoatThickness.HasValue &&
                double.IsFinite(material.clearcoatThickness.Value) &&
                material.clearcoatThickness.Value >= 0.0)
            {
                definition.ClearcoatThickness = material.clearcoatThickness.Value;
            }

            ApplyRendererNeutralMaterialValues(definition, material);

            // A texture path is used only if the file exists on this machine.
            if (!string.IsNullOrWhiteSpace(material.baseTexture) &&
                File.Exists(material.baseTexture))
            {
                definition.DiffuseTexture = new IwTextureMap
                {
                    FileName = material.baseTexture,
                    Name = Path.GetFileNameWithoutExtension(material.baseTexture),
                    textureUse = IwTextureUse.Standard,
                    textureMapType = IwTextureMapType.UV,
                    alphaSource = IwTextureAlphaSource.RGBIntensity
                };
            }

            // Commit the complete definition exactly once.
            definition.NotifyChanged();

            return definition;
        }

        /// <summary>
        /// Applies the KeyShot values that have a renderer-neutral PowerSurfacing
        /// representation; missing values leave the definition unchanged.
        /// </summary>
        static void ApplyRendererNeutralMaterialValues(
            IwMaterialDefinition definition,
            KeyShotPythonMaterial material)
        {
            // Local helper that clamps finite values to 0..1 and returns null for missing or
            // non-finite ones, so those fields stay unchanged.
            double? Unit(double? value)
            {
                return value is { } finite && double.IsFinite(finite)
                    ? Math.Clamp(finite, 0.0, 1.0)
                    : null;
            }

            // Gives null unless there are three finite channels; otherwise the color is converted
            // to display space.
            IwVector3d? Color(double[]? value) => KeyShotLinearToDisplayColor(value);

            if (definition is null || material is null)
            {
                return;
            }

            if (Unit(material.carPaintMetalCoverage) is { } coverage)
            {
                definition.CarPaintMetalCoverage = coverage;
            }

            if (Unit(material.carPaintMetalRoughness) is { } metalRoughness)
            {
                definition.CarPaintMetalRoughness = metalRoughness;
            }

            if (Unit(material.transmissionRoughness) is { } transmissionRoughness)
            {
                definition.TransmissionRoughness = transmissionRoughness;
            }

            if (material.exteriorIndexOfRefraction is { } exteriorIor &&
                double.IsFinite(exteriorIor))
            {
                // An exterior IOR below 1 is raised to 1.
                definition.ExteriorIndexOfRefraction = Math.Max(1.0, exteriorIor);
            }

            if (Color(material.exteriorTransmissionColor) is { } exteriorColor)
            {
                definition.ExteriorTransmissionColor = exteriorColor;
            }

            if (material.multipleScattering.HasValue)
            {
                definition.MultipleScattering = material.multipleScattering;
            }

            if (Unit(material.subsurfaceFactor) is { } subsurface)
            {
                definition.SubsurfaceFactor = subsurface;
            }

            if (Color(material.subsurfaceColor) is { } subsurfaceColor)
            {
                definition.SubsurfaceColor = subsurfaceColor;
            }

            if (material.scatteringAnisotropy is { } anisotropy &&
                double.IsFinite(anisotropy))
            {
                // Anisotropy is kept strictly inside -1..1.
                definition.ScatteringAnisotropy = Math.Clamp(anisotropy, -0.99, 0.99);
            }

            if (Unit(material.specularTint) is { } specularTint)
            {
                definition.SpecularTint = specularTint;
            }

            if (Unit(material.sheenFactor) is { } sheenFactor)
            {
                definition.SheenFactor = sheenFactor;
            }

            if (Unit(material.sheenTint) is { } sheenTint)
            {
                definition.SheenTint = sheenTint;
            }

            if (material.diffuseSaturation is { } saturation && double.IsFinite(saturation))
            {
                definition.DiffuseSaturation = Math.Max(0.0, saturation);
            }

            if (material.thinFilmExtinction is { } extinction && double.IsFinite(extinction))
            {
                definition.ThinFilmExtinction = Math.Max(0.0, extinction);
            }
        }

        /// <summary>
        /// Classifies by substring in a fixed order, and the first match wins. For example,
        /// lux_metallic_paint contains both paint and metal but maps to FlakedCarPaint, and
        /// lux_plastic_cloudy gives Plastic. A type that matches nothing, or null, gives Color.
        /// </summary>
        static IwMaterialType GetMaterialType(string shaderType)
        {
            string type = shaderType?.ToLowerInvariant() ?? string.Empty;
            // Check metallic paint before its base family; both contain "paint".
            if (type.Contains("metallic_paint"))
            {
                return IwMaterialType.FlakedCarPaint;
            }

            if (type.Contains("carpaint") || type.Contains("car_paint"))
            {
                return IwMaterialType.CarPaint;
            }

            if (type.Contains("paint"))
            {
                return IwMaterialType.Paint;
            }

            if (type.Contains("plastic"))
            {
                return IwMaterialType.Plastic;
            }

            if (type.Contains("glass_simple") || type.Contains("solid_glass"))
            {
                return IwMaterialType.Glass;
            }

            if (type.Contains("window_glass"))
            {
                return IwMaterialType.Glass;
            }

            if (type.Contains("glass"))
            {
                return IwMaterialType.Glass;
            }

            if (type.Contains("metal"))
            {
                return IwMaterialType.Metal;
            }

            if (type.Contains("constant") || type.Contains("flat"))
            {
                return IwMaterialType.Flat;
            }

            if (type.Contains("emissive") || type.Contains("light"))
            {
                return IwMaterialType.LightEmitting;
            }

            // Materials with no semantic name are still useful as an editable author color.
            return IwMaterialType.Color;
        }

        /// <summary>
        /// Finds or creates the local material for a KeyShot material name inside the
        /// scene-materials folder, creating that folder when absent. A material matches by its
        /// linked name, or by its own name when it has no link, and is then linked. A new material
        /// comes from the HighlightedTextured template when available, otherwise it is created
        /// bare, then renamed and linked. Returns null without an open document or with a blank
        /// name.
        /// </summary>
        static IwMaterial? GetOrCreateKeyShotSceneMaterial(string keyShotMaterialName)
        {
            IwMaterialContainer? container = Global.OpenContext?.MaterialContainer;
            if (container is null || string.IsNullOrWhiteSpace(keyShotMaterialName))
            {
                return null;
            }

            GraphNode? keyShotFolder = null;
            foreach (GraphNode child in container.Children)
            {
                if (child is not IwMaterial &&
                    string.Equals(child.Name, KeyShotSceneMaterialsFolderName, StringComparison.Ordinal))
                {
                    keyShotFolder = child;
                    break;
                }
            }

            if (keyShotFolder is null)
            {
                // Created once; later pulls find it by name.
                keyShotFolder = new GraphNode { Name = KeyShotSceneMaterialsFolderName };
                container.AddChild(keyShotFolder);
            }

            if (keyShotFolder.Children is not null)
            {
                foreach (GraphNode child in keyShotFolder.Children)
                {
                    if (child is IwMaterial existingMaterial &&
                        (string.Equals(existingMaterial.KeyShotLinkedMaterialName, keyShotMaterialName,
                            StringComparison.Ordinal) ||
                         (string.IsNullOrWhiteSpace(existingMaterial.KeyShotLinkedMaterialName) &&
                          string.Equals(existingMaterial.Name, keyShotMaterialName,
                              StringComparison.Ordinal))))
                    {
                        existingMaterial.KeyShotLinkedMaterialName = keyShotMaterialName;
                        return existingMaterial;
                    }
                }
            }

            IwMaterial material = Global.OpenContext!.MaterialTemlateContainer
                                           [BuiltinMaterialType.HighlightedTextured]?.Instantiate() ??
                                  new IwMaterial(keyShotMaterialName, null);
            material.Name = keyShotMaterialName;
            if (material.MaterialDef is null)
            {
                material.MaterialDef = new IwMaterialDefinition(keyShotMaterialName);
            }
            else
            {
                material.MaterialDef.MaterialName = keyShotMaterialName;
            }

            material.KeyShotLinkedMaterialName = keyShotMaterialName;
            keyShotFolder.AddChild(material);
            return material;
        }

        /// <summary>
        /// Identifies one material slot of one object, for example &lt;guid&gt;|2.
        /// </summary>
        static string GetKeyShotMaterialAssignmentKey(
            AbsGeometricObject materialObject,
            int sourceMaterialIndex)
        {
            return materialObject.UniqueGUID.ToString("N") + "|" +
                   sourceMaterialIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Applies the queued slot changes object by object. Each target material is found or
        /// appended as an instance of the object, a source-to-target index map is built, and face
        /// material ids are rewritten through it. Graphics are refreshed only when some face
        /// changed. Returns the number of slots that got a target index, whether or not any face
        /// changed.
        /// </summary>
        static int ApplyKeyShotMaterialAssignments(
            Dictionary<string, KeyShotMaterialAssignment> assignments)
        {
            var assignmentsByObject =
                new Dictionary<Guid, List<KeyShotMaterialAssignment>>();
            foreach (KeyShotMaterialAssignment assignment in assignments.Values)
            {
                Guid objectId = assignment.MaterialObject.UniqueGUID;
                if (!assignmentsByObject.TryGetValue(objectId, out var objectAssignments))
                {
                    objectAssignments = new List<KeyShotMaterialAssignment>();
                    assignmentsByObject.Add(objectId, objectAssignments);
                }

                objectAssignments.Add(assignment);
            }

            int changedSlots = 0;
            foreach (List<KeyShotMaterialAssignment> objectAssignments in assignmentsByObject.Values)
            {
                AbsGeometricObject materialObject = objectAssignments[0].MaterialObject;
                // Counted before any instance is appended, so face ids are wrapped by the old
                // instance count.
                int originalMaterialCount = materialObject.MaterialInstances?
                                                .GetChildren<IwMaterialInstance>().Size ?? 0;
                var remap = new Dictionary<int, int>();
                foreach (KeyShotMaterialAssignment assignment in objectAssignments)
                {
                    assignment.TargetMaterialIndex = FindOrAddKeyShotMaterialIndex(
                        materialObject, assignment.Material);
                    if (assignment.TargetMaterialIndex >= 0)
                    {
                        remap[assignment.SourceMaterialIndex] = assignment.TargetMaterialIndex;
                        changedSlots++;
                    }
                }

                if (remap.Count > 0 &&
                    RemapKeyShotFaceMaterialIds(materialObject, originalMaterialCount, remap))
                {
                    RefreshKeyShotMaterialGraphics(materialObject);
                }
            }

            return changedSlots;
        }

        /// <summary>
        /// Returns the index of the object's instance that uses this material, appending a new
        /// instance when none does. Returns -1 for null input.
        /// </summary>
        static int FindOrAddKeyShotMaterialIndex(
            AbsGeometricObject materialObject,
            IwMaterial material)
        {
            if (materialObject is null || material is null)
            {
                return -1;
            }

            if (materialObject.MaterialInstances is null)
            {
                // The constructor attaches the container to the object.
                _ = new IwMaterialInstanceContainer(materialObject);
            }

            IwTArray<IwMaterialInstance> instances =
                materialObject.MaterialInstances.GetChildren<IwMaterialInstance>();
            for (int index = 0; index < instances.Size; index++)
            {
                if (ReferenceEquals(instances[index]?.BaseMaterial, material))
                {
                    return index;
                }
            }

            // The constructor joins the instance to the object's existing graph container.
            _ = new IwMaterialInstance(materialObject.MaterialInstances, material);
            // The new instance is the last child, so its index is the count minus one.
            return materialObject.MaterialInstances.GetChildren<IwMaterialInstance>().Size - 1;
        }

        /// <summary>
        /// Rewrites face material ids through the map for a B-rep object, a SubD control mesh or a
        /// polygon mesh object; other object kinds are left alone. Returns whether any id changed.
        /// </summary>
        static bool RemapKeyShotFaceMaterialIds(
            AbsGeometricObject materialObject,
            int originalMaterialCount,
            Dictionary<int, int> materialIndexRemap)
        {
            bool changed = false;
            if (materialObject is VPGABrepObject brepObject)
            {
                IwTArray<IwFace>? faces = brepObject.Brep?.GetFaces();
                if (faces is null)
                {
                    return false;
                }

                foreach (IwFace face in faces)
                {
                    if (face is not null && TryGetRemappedKeyShotMaterialIndex(
                        face.MaterialID, originalMaterialCount, materialIndexRemap,
                        out int targetIndex))
                    {
                        face.MaterialID = targetIndex;
                        changed = true;
                    }
                }
            }
            else if (materialObject is VPGASubDObject subdObject)
            {
                IwTArray<IwPolyFace>? polyFaces = subdObject.SubDExec?.ControlMesh?.GetPolyFaces();
                if (polyFaces is null)
                {
                    return false;
                }

                foreach (IwPolyFace polyFace in polyFaces)
                {
                    if (polyFace is not null && TryGetRemappedKeyShotMaterialIndex(
                        polyFace.MaterialID, originalMaterialCount, materialIndexRemap,
                        out int targetIndex))
                    {
                        polyFace.MaterialID = targetIndex;
                        changed = true;
                    }
                }
            }
            else if (materialObject is VPGAMeshObject meshObject)
            {
                IwMesh? mesh = meshObject.Mesh;
                if (mesh is null || mesh.NumberOfFaces == 0)
                {
                    return false;
                }

                IwTArray<int> faceMaterialIds = mesh.FaceMaterialIDs;
                if (faceMaterialIds.Size < mesh.NumberOfFaces)
                {
                    // Pads the id array to one entry per face before the loop indexes it.
                    faceMaterialIds.SetSize(mesh.NumberOfFaces);
                }

                for (int faceIndex = 0; faceIndex < mesh.NumberOfFaces; faceIndex++)
                {
                    if (TryGetRemappedKeyShotMaterialIndex(
                        faceMaterialIds[faceIndex], originalMaterialCount,
                        materialIndexRemap, out int targetIndex))
                    {
                        faceMaterialIds[faceIndex] = targetIndex;
                        changed = true;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Wraps the face's id by the original instance count, the same way subsets are wrapped,
        /// then looks it up. A -1 entry, from a part that had no slot index, applies to every face
        /// without a specific entry. Example: with count 2, id 3 gives slot 1, so a map {1→4}
        /// yields 4.
        /// </summary>
        static bool TryGetRemappedKeyShotMaterialIndex(
            int currentMaterialIndex,
            int originalMaterialCount,
            Dictionary<int, int> materialIndexRemap,
            out int targetMaterialIndex)
        {
            int sourceMaterialIndex = currentMaterialIndex;
            if (originalMaterialCount > 0)
            {
                sourceMaterialIndex %= originalMaterialCount;
                if (sourceMaterialIndex < 0)
                {
                    sourceMaterialIndex += originalMaterialCount;
                }
            }

            return materialIndexRemap.TryGetValue(sourceMaterialIndex, out targetMaterialIndex) ||
                   materialIndexRemap.TryGetValue(-1, out targetMaterialIndex);
        }

        /// <summary>
        /// Turns material display on, invalidates the cached graphics (including B-rep caches for
        /// B-rep objects), then rebuilds them so the new ids show.
        /// </summary>
        static void RefreshKeyShotMaterialGraphics(AbsGeometricObject materialObject)
        {
            materialObject.DisplayMaterials = true;
            if (materialObject is VPGABrepObject)
            {
                materialObject.Invalidate(ValidationTypes.BrepGraphicsCache);
            }

            materialObject.Invalidate(ValidationTypes.AllGraphics);
            materialObject.Invalidate(ValidationTypes.AllGraphics);
            materialObject.UpdateGraphicCache();
        }

        /// <summary>
        /// Points each geometry state whose slot was reassigned at the new material and index, so a
        /// later pull starts from the assignment just made.
        /// </summary>
        static void UpdatePulledKeyShotGeometryStates(
            Dictionary<string, KeyShotMaterialAssignment> assignments)
        {
            foreach (KeyShotGeometrySyncState state in keyShotGeometrySyncStates.Values)
            {
                if (state.MaterialObject is null)
                {
                    continue;
                }

                string assignmentKey = GetKeyShotMaterialAssignmentKey(
                    state.MaterialObject, state.SourceMaterialIndex);
                if (assignments.TryGetValue(assignmentKey, out KeyShotMaterialAssignment? assignment) &&
                    assignment.TargetMaterialIndex >= 0)
                {
                    state.Material = assignment.Material;
                    state.SourceMaterialIndex = assignment.TargetMaterialIndex;
                }
            }
        }

        /// <summary>
        /// Writes preview values into the local definition, with script values taking precedence
        /// over the query response field by field. The linear base color is converted once to
        /// display space and stored as base, diffuse and back-face color. A script texture replaces
        /// the diffuse texture only when its path differs, ignoring case. With script data but no
        /// usable texture, the existing diffuse texture is removed; without script data it is kept.
        /// </summary>
        static void ApplyKeyShotPreviewMaterial(
            IwMaterial material,
            KeyShotQueryMaterial queryMaterial,
            KeyShotPythonMaterial? pythonMaterial)
        {
            IwMaterialDefinition definition = material.MaterialDef!;
            IwVector4d? keyShotLinearBaseColor = queryMaterial.BaseColor;
            // A script color with at least three channels wins over the query color, and a fourth
            // channel, if present, is the alpha.
            if (pythonMaterial?.baseColor?.Length >= 3)
            {
                double alpha = pythonMaterial.baseColor.Length > 3
                    ? pythonMaterial.baseColor[3]
                    : 1.0;
                keyShotLinearBaseColor = new IwVector4d(pythonMaterial.baseColor[0],
                    pythonMaterial.baseColor[1], pythonMaterial.baseColor[2], alpha);
            }
            else if (!string.IsNullOrWhiteSpace(pythonMaterial?.baseTexture))
            {
                keyShotLinearBaseColor = new IwVector4d(1.0, 1.0, 1.0, 1.0);
            }

            double? roughness = pythonMaterial?.roughness ?? queryMaterial.Roughness;
            double? metalness = pythonMaterial?.metalness ?? queryMaterial.Metalness;
            double? indexOfRefraction = pythonMaterial?.indexOfRefraction ?? queryMaterial.IndexOfRefraction;

            using var _ = definition.DeferChangeNotifications();
            if (keyShotLinearBaseColor is not null)
            {
                // Convert KeyShot's linear color to display space once.
                IwVector4d linear = keyShotLinearBaseColor.Value;
                IwVector3d display = new IwVector3d(
                    LinearToSrgb(linear.x), LinearToSrgb(linear.y), LinearToSrgb(linear.z));
                definition.BaseColorFactor =
                    new IwVector4d(display.x, display.y, display.z,
                        Math.Clamp(linear.w, 0.0, 1.0));
                definition.DiffuseColor = display;
                definition.BackFaceColor = display;
            }

            if (roughness is not null)
            {
                definition.RoughnessFactor =
                    MapKeyShotRoughnessToPowerSurfacing(roughness.Value);
            }

            if (metalness is not null)
            {
                definition.MetallicFactor = Math.Clamp(metalness.Value, 0.0, 1.0);
            }

            if (indexOfRefraction is not null &&
                !double.IsNaN(indexOfRefraction.Value) &&
                !double.IsInfinity(indexOfRefraction.Value) &&
                indexOfRefraction.Value > 0.0)
            {
                definition.IndexOfRefraction =
                    MapKeyShotIorToPowerSurfacing(indexOfRefraction.Value);
            }

            if (pythonMaterial?.clearcoatColor?.Length >= 3)
            {
                definition.ClearcoatColor = KeyShotLinearToDisplayColor(
                    pythonMaterial.clearcoatColor);
                definition.ClearcoatFactor = 1.0;
            }

            if (pythonMaterial?.clearcoatThickness is { } clearcoatThickness &&
                double.IsFinite(clearcoatThickness) && clearcoatThickness >= 0.0)
            {
                definition.ClearcoatThickness = clearcoatThickness;
            }

            // A null argument is handled, because the helper returns at once.
            ApplyRendererNeutralMaterialValues(definition, pythonMaterial!);

            string? textureName = pythonMaterial?.baseTexture;
            if (!string.IsNullOrWhiteSpace(textureName) && File.Exists(textureName))
            {
                if (!string.Equals(definition.DiffuseTexture?.FileName,
                    textureName, StringComparison.OrdinalIgnoreCase))
                {
                    definition.DiffuseTexture?.Dispose();
                    definition.DiffuseTexture = new IwTextureMap
                    {
                        FileName = textureName,
                        Name = Path.GetFileNameWithoutExtension(textureName),
                        textureUse = IwTextureUse.Standard,
                        textureMapType = IwTextureMapType.UV,
                        alphaSource = IwTextureAlphaSource.RGBIntensity
                    };
                }
            }
            else if (pythonMaterial is not null && definition.DiffuseTexture is not null)
            {
                definition.DiffuseTexture.Dispose();
                definition.DiffuseTexture = null;
            }

            // One material can drive a large model; collapse the changes into one version.
            definition.NotifyChanged();

            // Set last, after the definition changes have been committed.
            material.KeyShotLinkedMaterialName = queryMaterial.Name;
        }

        /// <summary>
        /// Standard sRGB encoding after clamping to 0..1, with non-finite input giving 0: linear
        /// below 0.0031308 and a power curve above it. For example, 0.5 becomes about 0.735.
        /// </summary>
        static double LinearToSrgb(double value)
        {
            value = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
            return value <= 0.0031308
                ? value * 12.92
                : 1.055 * Math.Pow(value, 1.0 / 2.4) - 0.055;
        }

        /// <summary>
        /// Gives null unless there are at least three finite channels; extra entries are ignored.
        /// </summary>
        static IwVector3d? KeyShotLinearToDisplayColor(double[]? value)
        {
            return value is null || value.Length < 3 ||
                   !double.IsFinite(value[0]) || !double.IsFinite(value[1]) ||
                   !double.IsFinite(value[2])
                ? null
                : new IwVector3d(
                    LinearToSrgb(value[0]), LinearToSrgb(value[1]), LinearToSrgb(value[2]));
        }

        /// <summary>
        /// Before each update in the same document, pulls KeyShot's bindings without preview, so
        /// materials assigned by hand in KeyShot become local assignments and are not overwritten
        /// by the push. Skipped after a document change or before anything was sent. Failures are
        /// only logged.
        /// </summary>
        static void CaptureKeyShotMaterialAssignmentsBeforeUpdate()
        {
            if (!ReferenceEquals(keyShotSyncContext, Global.OpenContext) ||
                keyShotGeometrySyncStates.Count == 0)
            {
                return;
            }

            // Capture KeyShot's current material assignments before the update transaction
            // begins.
            try
            {
                KeyShotMaterialPullResult result = PullMaterialsFromKeyShot(importPreview: false);
                AppendKeyShotDiagnosticLine(
                    $"PULL automatic-before-update succeeded={result.Succeeded} " +
                    $"materials={result.UpdatedMaterialCount} " +
                    $"objects={result.LinkedObjectCount} " +
                    $"message=\"{GetKeyShotDiagnosticName(result.Message)}\"");
            }
            catch (Exception ex)
            {
                AppendKeyShotDiagnosticLine(
                    "PULL automatic-before-update failed reason=\"" +
                    GetKeyShotDiagnosticName(ex.Message) + "\"");
            }
        }

        /// <summary>
        /// Geometry-only update: materials are declared only when they are new or changed.
        /// </summary>
        public static void UpdateGeometryInKeyShot()
        {
            UpdateKeyshot(false);
        }

        /// <summary>
        /// Public entry that runs through RunKeyShotCommand. Without render settings, a default
        /// BlenderRenderSettings is validated and used.
        /// </summary>
        public static void UpdateKeyshot(
            bool sendMaterials = true,
            BlenderRenderSettings? renderSettings = null)
        {
            RunKeyShotCommand(() => UpdateKeyshotCore(sendMaterials, renderSettings));
        }

        /// <summary>
        /// Runs one full LiveLink update inside a session. The finally block ends the session on
        /// every path, and an abort exception from any stage becomes a cancel and shutdown.
        /// </summary>
        static void UpdateKeyshotCore(
            bool sendMaterials,
            BlenderRenderSettings? renderSettings)
        {
            ApplySelectedUpVector();
            var commandLine = GlobalCore.UICallback.GetExePath();
            PrepareKeyShotStartupScene();
            if (KeyShotProvider.KeyShotCanBeginSession(commandLine))
            {
                try
                {
                    // Runs before the update transaction, so the pull's reassignments feed into
                    // the material bindings planned below.
                    CaptureKeyShotMaterialAssignmentsBeforeUpdate();
                    // Refuse here, while the session is still open, when KeyShot cannot
                    // accept an update.
                    if (KeyShotProvider.KeyShotCanBeginUpdate())
                    {
                        double unitInMeters = Global.GetUnitInMeters(GlobalCore.ModelUnits);
                        // Asked before the registries are prepared, because a first geometry
                        // update resets all sync state.
                        bool isFirstGeometryUpdate = KeyShotProvider.KeyShotIsFirstGeometryUpdate();
                        PrepareKeyShotSyncState(isFirstGeometryUpdate);
                        BeginKeyShotDiagnosticUpdate(
                            sendMaterials, isFirstGeometryUpdate, unitInMeters);
                        // The camera is sent only with the first geometry update, so later updates
                        // leave KeyShot's camera where the user put it.
                        bool updateCamera = isFirstGeometryUpdate &&
                            Global.ActiveViewport?.Camera is not null;
                        // Declare units before any materials or geometry. A geometry-only
                        // update after the first one may also update the camera.
                        if (!KeyShotProvider.KeyShotInitialize(
                            unitInMeters,
                            updateCamera,
                            !sendMaterials && !isFirstGeometryUpdate))
                        {
                            AbortRejectedKeyShotLiveLinkUpdate("initialize");
                            return;
                        }

                        if (updateCamera)
                        {
                            double? viewportAspectRatio = GetCachedKeyShotViewportAspectRatio();
                            SendViewportCameraToKeyShot(viewportAspectRatio ?? GetKeyShotViewportAspectRatio());
                        }

                        // Visible objects in tree order. The later IsVisibleForKeyShot checks also
                        // drop objects whose parent is hidden.
                        IwTArray<AbsGeometricObject> visibleObjects =
                            Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);

                        // Reference occurrences are collected separately, and each referenced
                        // source object gets one definition however many references point to it.
                        var externalModels = new List<VPGAReferenceObject>();
                        var referenceDefinitions = new Dictionary<Guid, KeyShotReferenceDefinition>();
                        foreach (AbsGeometricObject visibleObject in visibleObjects)
                        {
                            if (!IsVisibleForKeyShot(visibleObject) ||
                                !TryGetKeyShotReferenceObject(visibleObject, out VPGAReferenceObject? reference))
                            {
                                continue;
                            }

                            externalModels.Add(reference!);
                            AbsGeometricObject geometryObject = reference!.ObjectBeingReferenced!;
                            if (!referenceDefinitions.ContainsKey(geometryObject.UniqueGUID))
                            {
                                referenceDefinitions.Add(
                                    geometryObject.UniqueGUID,
                                    new KeyShotReferenceDefinition(geometryObject, reference));
                            }
                        }

                        // Disposed at the end of the block, which frees the generated primitive
                        // meshes. The turntable pivots about the center of the scene bounding box.
                        using var exportPlan = new KeyShotExportPlan(unitInMeters)
                        {
                            RenderSettings = (renderSettings ?? new BlenderRenderSettings())
                                .ValidatedCopy(),
                            TurntableCenter = Global.OpenContext.GraphicObjContainer
                                .GetSceneBBox()
                                .Evaluate(0.5, 0.5, 0.5)
                        };
                        // Building the mesh plans first creates the render primitives and their
                        // materials, which must exist before SendKeyShotMaterials runs.
                        foreach (AbsGeometricObject cacheSource in visibleObjects)
                        {
                            if (cacheSource is not null &&
                                IsVisibleForKeyShot(cacheSource) &&
                                cacheSource.GraphicCache?.MeshCaches is not null)
                            {
                                GetKeyShotMeshPlans(cacheSource, exportPlan);
                            }
                        }

                        // Collect every material before sending any material.
                        foreach (KeyShotReferenceDefinition definition in referenceDefinitions.Values)
                        {
                            CollectKeyShotMaterials(exportPlan, definition.SourceObject);
                        }

                        // Plain objects are collected after referenced sources. A source object
                        // that is also visible on its own is skipped here, because it was
                        // collected above.
                        foreach (AbsGeometricObject visibleObject in visibleObjects)
                        {
                            if (IsVisibleForKeyShot(visibleObject) &&
                                !TryGetKeyShotReferenceObject(visibleObject, out _) &&
                                !referenceDefinitions.ContainsKey(visibleObject.UniqueGUID))
                            {
                                CollectKeyShotMaterials(exportPlan, visibleObject);
                            }
                        }

                        SendKeyShotMaterials(exportPlan, sendMaterials);

                        // Declare materials needed to rebind meshes whose binding changed.
                        foreach (AbsGeometricObject visibleObject in visibleObjects)
                        {
                            if (IsVisibleForKeyShot(visibleObject) &&
                                !TryGetKeyShotReferenceObject(visibleObject, out _))
                            {
                                SendChangedKeyShotGeometryBindings(
                                    visibleObject, visibleObject, exportPlan);
                            }
                        }

                        foreach (VPGAReferenceObject referenceObject in externalModels)
                        {
                            KeyShotReferenceDefinition definition =
                                referenceDefinitions[referenceObject.ObjectBeingReferenced!.UniqueGUID];
                            SendChangedKeyShotGeometryBindings(
                                referenceObject, definition.SourceObject, exportPlan);
                        }

                        // Always a full snapshot here, so the model group is replaced and stale
                        // parts are only counted, not deleted one by one.
                        bool completeSnapshot = true;
                        AppendKeyShotDiagnosticLine(
                            $"MODE geometry={(completeSnapshot ? "full-snapshot" : "incremental")} " +
                            $"materials={(sendMaterials ? "redeclare-all" : "changed-only-plus-required-bindings")} " +
                            $"previousMeshes={keyShotGeometrySyncStates.Count} " +
                            $"previousMaterials={keyShotMaterialSyncStates.Count}");

                        var usedReferenceIds = new HashSet<int>();
                        // The replace flag comes from completeSnapshot, and all object groups are
                        // nested inside this group.
                        if (!KeyShotProvider.KeyShotBeginGroup(
                            "Power Surface Model", completeSnapshot))
                        {
                            exportPlan.Succeeded = false;
                            AppendKeyShotDiagnosticLine("GEOMETRY failed stage=begin-model-group");
                            ThrowForRejectedKeyShotLiveLinkOperation(
                                exportPlan, "begin-model-group");
                        }
                        else
                        {
                            foreach (AbsGeometricObject visibleObject in visibleObjects)
                            {
                                if (!IsVisibleForKeyShot(visibleObject) ||
                                    TryGetKeyShotReferenceObject(visibleObject, out _))
                                {
                                    continue;
                                }

                                // Ordinary objects use their own placement and their own material
                                // slots.
                                ExportKeyShotMesh(visibleObject,
                                                  visibleObject,
                                                  GetKeyShotGraphName(visibleObject),
                                                  visibleObject.NodePlacement,
                                                  sendMaterials,
                                                  exportPlan,
                                                  completeSnapshot,
                                                  // Top-level objects own separate logical groups.
                                                  installObjects: true,
                                                  createGroups: true,
                                                  referenceSourceId: null,
                                                  usedReferenceIds);
                            }

                            foreach (VPGAReferenceObject referenceObject in externalModels)
                            {
                                KeyShotReferenceDefinition definition =
                                    referenceDefinitions[referenceObject.ObjectBeingReferenced!.UniqueGUID];
                                // A reference is drawn with its own placement but with the source
                                // object's materials, which is why the source is passed as the
                                // material node.
                                ExportKeyShotMesh(referenceObject,
                                                  definition.SourceObject,
                                                  GetKeyShotGraphName(referenceObject),
                                                  referenceObject.NodePlacement,
                                                  sendMaterials,
                                                  exportPlan,
                                                  completeSnapshot,
                                                  installObjects: true,
                                                  createGroups: true,
                                                  referenceSourceId: null,
                                                  usedReferenceIds);
                            }

                            // Must run inside the model group, after every part has been entered
                            // in CurrentGeometry.
                            DeleteStaleKeyShotGeometry(exportPlan, completeSnapshot);
                            KeyShotProvider.KeyShotEndGroup();
                        }

                        // Sync state is committed only when KeyShot accepted the end of the update
                        // and no step marked the plan failed. Otherwise the update is aborted and
                        // the previous baseline stays.
                        bool updateCommitted = KeyShotProvider.EndKeyShotUpdate();
                        AppendKeyShotDiagnosticLine(
                            $"END updateCompleted={updateCommitted} " +
                            $"exportSucceeded={exportPlan.Succeeded} " +
                            $"syncStateCommitted={updateCommitted && exportPlan.Succeeded} " +
                            $"meshesSent={exportPlan.GeometrySentThisUpdate.Count} " +
                            $"meshesSkipped={exportPlan.MeshesRetained} " +
                            $"meshesDeleted={exportPlan.MeshesDeleted} " +
                            $"snapshotRemovals={exportPlan.SnapshotRemovals} " +
                            $"verticesSent={exportPlan.VerticesSent} " +
                            $"trianglesSent={exportPlan.TrianglesSent} " +
                            $"materialsSent={exportPlan.MaterialsSentThisUpdate.Count} " +
                            $"materialsSkipped={exportPlan.MaterialsRetained} " +
                            $"elapsedMs={exportPlan.DiagnosticTimer.ElapsedMilliseconds}");
                        if (updateCommitted && exportPlan.Succeeded)
                        {
                            CommitKeyShotSyncState(exportPlan);
                        }
                        else
                        {
                            AbortRejectedKeyShotLiveLinkUpdate("finalize-update");
                        }
                    }
                    else
                    {
                        AbortRejectedKeyShotLiveLinkUpdate("connect");
                    }
                }
                catch (KeyShotLiveLinkAbortException abort)
                {
                    // The stage name from ThrowForRejectedKeyShotLiveLinkOperation reaches the
                    // abort log line through here.
                    AbortRejectedKeyShotLiveLinkUpdate(abort.Stage);
                }
                finally
                {
                    KeyShotProvider.KeyShotEndSession();
                }
            }
            else
            {
                GlobalCore.UICallback.DisplayError(KeyShotProvider.GetUnavailableMessage());
            }
        }

        /// <summary>
        /// Copies the UVs with V flipped and W zeroed, so (0.25, 0.1) becomes (0.25, 0.9, 0). Null
        /// in gives null out, and the caller owns and disposes the copy.
        /// </summary>
        static IwTArray<IwVector3f>? CreateKeyShotUVs(IwTArray<IwVector3f>? sourceUVs)
        {
            if (sourceUVs is null)
            {
                return null;
            }

            IwTArray<IwVector3f> keyShotUVs = new IwTArray<IwVector3f>(sourceUVs.DataSize, sourceUVs.Size);
            for (int index = 0; index < sourceUVs.Size; index++)
            {
                IwVector3f uv = sourceUVs[index];
                keyShotUVs[index] = new IwVector3f(uv.x, 1.0f - uv.y, 0.0f);
            }

            return keyShotUVs;
        }

        /// <summary>
        /// Outcome of a material pull, returned to the UI. Succeeded means at least one material
        /// was updated or captured.
        /// </summary>
        public sealed class KeyShotMaterialPullResult
        {
            public bool Succeeded { get; init; }
            public int UpdatedMaterialCount { get; init; }
            public int LinkedObjectCount { get; init; }
            public bool PythonGraphDataUsed { get; init; }
            public string? Message { get; init; }
        }

        /// <summary>
        /// Shape of one material in the script's JSON output. The lowercase names mirror the JSON
        /// keys, and colors are linear arrays of three or four values.
        /// </summary>
        public sealed class KeyShotPythonMaterial
        {
            public string? name { get; set; }
            public string? shaderType { get; set; }
            public double[]? baseColor { get; set; }
            public bool baseColorFromIcon { get; set; }
            public string? baseTexture { get; set; }
            public double? roughness { get; set; }
            public double? metalness { get; set; }
            public double? indexOfRefraction { get; set; }
            public double? diffuseSaturation { get; set; }
            public double? specularTint { get; set; }
            public double? carPaintMetalCoverage { get; set; }
            public double? carPaintMetalRoughness { get; set; }
            public double[]? clearcoatColor { get; set; }
            public double? clearcoatThickness { get; set; }
            public double? transmissionRoughness { get; set; }
            public double? exteriorIndexOfRefraction { get; set; }
            public double[]? exteriorTransmissionColor { get; set; }
            public bool? multipleScattering { get; set; }
            public double? subsurfaceFactor { get; set; }
            public double[]? subsurfaceColor { get; set; }
            public double? scatteringAnisotropy { get; set; }
            public double? sheenFactor { get; set; }
            public double? sheenTint { get; set; }
            public double? thinFilmExtinction { get; set; }
            public byte[]? iconData { get; set; }
            public string? libraryCategory { get; set; }
            public string? libraryFile { get; set; }
            public string? source { get; set; }
            public string? error { get; set; }
        }

        /// <summary>
        /// Root of the JSON file: the material list and an optional script error.
        /// </summary>
        sealed class KeyShotPythonExport
        {
            public List<KeyShotPythonMaterial>? materials { get; set; }
            public string? error { get; set; }
        }

        /// <summary>
        /// Lens data kept from the last push so that a pull can restore distance, projection and
        /// angle.
        /// </summary>
        sealed class KeyShotCameraLensState
        {
            public double TargetDistance { get; init; }
            public double VerticalFovDegrees { get; init; }
            public bool IsPerspectiveProjection { get; init; }
        }

        /// <summary>
        /// One referenced source object and a reference pointing at it, created once per source
        /// GUID.
        /// </summary>
        sealed class KeyShotReferenceDefinition
        {
            public KeyShotReferenceDefinition(AbsGeometricObject sourceObject, VPGAReferenceObject geometryObject)
            {
                SourceObject = sourceObject;
                GeometryObject = geometryObject;
            }

            public AbsGeometricObject SourceObject { get; }
            public VPGAReferenceObject GeometryObject { get; }
            public List<int> PartIds { get; set; }
        }

        /// <summary>
        /// Snapshot of one material as it will be sent: name, color and definition, plus the change
        /// markers compared against KeyShotMaterialSyncState.
        /// </summary>
        sealed class KeyShotMaterialPlan
        {
            public KeyShotMaterialPlan(string name, IwMaterial material, IwVector3f color,
                IwMaterialDefinition? definitionOverride = null)
            {
                Name = name;
                Material = material;
                Color = color;
                IwMaterialDefinition? definition = definitionOverride ?? material?.MaterialDef;
                Definition = definition;
                // A standalone primitive color has no revisioned IwMaterialDefinition.
                MaterialRevision = definitionOverride is null
                    ? definition?.Revision ?? 0
                    : 0;
                LastEditedUtc = definitionOverride is null
                    ? definition?.LastEditedUtc ?? DateTime.MinValue
                    : DateTime.MinValue;
                // Include these values because the same display color can represent more than one
                // physical IwMaterialDefinition.
                Fingerprint = GetKeyShotMaterialFingerprint(color, definition);
                LibraryFile = material?.KeyShotLinkedMaterialFile;
                // A material linked to KeyShot by name but without a library file is external.
                IsExternal = material is not null &&
                             !string.IsNullOrWhiteSpace(material.KeyShotLinkedMaterialName) &&
                             string.IsNullOrWhiteSpace(LibraryFile);
            }

            public string Name { get; }
            public IwMaterial Material { get; }
            public IwMaterialDefinition? Definition { get; }
            public IwVector3f Color { get; }
            public long MaterialRevision { get; }
            public DateTime LastEditedUtc { get; }
            public string Fingerprint { get; }
            // Installed KeyShot library file, when known.
            public string? LibraryFile { get; }
            public bool IsExternal { get; }
        }

        /// <summary>
        /// Record of a material's last send. WasSent is always true, because a state exists only
        /// for sent materials.
        /// </summary>
        sealed class KeyShotMaterialSyncState
        {
            public KeyShotMaterialSyncState(
                string fingerprint,
                int sessionGeneration,
                long materialRevision,
                DateTime materialLastEditedUtc,
                DateTime lastSentUtc)
            {
                Fingerprint = fingerprint;
                SessionGeneration = sessionGeneration;
                MaterialRevision = materialRevision;
                MaterialLastEditedUtc = materialLastEditedUtc;
                LastSentUtc = lastSentUtc;
            }

            public bool WasSent => true;
            public string Fingerprint { get; }
            public int SessionGeneration { get; }
            public long MaterialRevision { get; }
            public DateTime MaterialLastEditedUtc { get; }
            public DateTime LastSentUtc { get; }
        }

        /// <summary>
        /// Everything that identifies and describes one mesh part in this update, including the
        /// comparison keys and the source slot that a later pull needs.
        /// </summary>
        sealed class KeyShotGeometryPlan
        {
            public KeyShotGeometryPlan(
                string groupName,
                string objectName,
                string syncKey,
                ExtractedSubset subset,
                KeyShotMaterialPlan material,
                AbsGeometricObject? materialObject,
                int sourceMaterialIndex,
                IwAxis2Placement placement,
                string coordinateContextFingerprint)
            {
                GroupName = groupName;
                ObjectName = objectName;
                SyncKey = syncKey;
                PathKey = GetKeyShotGeometryPathKey(groupName, objectName);
                MaterialBindingKey = GetKeyShotMaterialBindingKey(material);
                GeometryFingerprint = subset.GeometryFingerprint;
                GeometryLastEditedUtc = subset.GeometryLastEditedUtc;
                // Combines the up axis, the unit scale and the exact matrix, so changing units or
                // the up axis forces every part to be resent.
                PlacementFingerprint = coordinateContextFingerprint + "|" +
                                       FormatKeyShotMatrix(placement);
                Material = material?.Material;
                MaterialObject = materialObject;
                SourceMaterialIndex = sourceMaterialIndex;
            }

            public string GroupName { get; }
            public string ObjectName { get; }
            public string SyncKey { get; }
            public string PathKey { get; }
            public string MaterialBindingKey { get; }
            public ulong GeometryFingerprint { get; }
            public DateTime GeometryLastEditedUtc { get; }
            public string PlacementFingerprint { get; }
            public IwMaterial? Material { get; }
            public AbsGeometricObject? MaterialObject { get; }
            public int SourceMaterialIndex { get; }
        }

        /// <summary>
        /// Baseline copy of a sent part. Material and SourceMaterialIndex are settable because a
        /// pull reassigns slots after the send.
        /// </summary>
        sealed class KeyShotGeometrySyncState
        {
            public KeyShotGeometrySyncState(
                KeyShotGeometryPlan geometry,
                int sessionGeneration,
                DateTime lastSentUtc)
            {
                GroupName = geometry.GroupName;
                ObjectName = geometry.ObjectName;
                PathKey = geometry.PathKey;
                MaterialBindingKey = geometry.MaterialBindingKey;
                GeometryFingerprint = geometry.GeometryFingerprint;
                GeometryLastEditedUtc = geometry.GeometryLastEditedUtc;
                PlacementFingerprint = geometry.PlacementFingerprint;
                SessionGeneration = sessionGeneration;
                LastSentUtc = lastSentUtc;
                Material = geometry.Material;
                MaterialObject = geometry.MaterialObject;
                SourceMaterialIndex = geometry.SourceMaterialIndex;
            }

            public string GroupName { get; }
            public string ObjectName { get; }
            public string PathKey { get; }
            public string MaterialBindingKey { get; }
            public ulong GeometryFingerprint { get; }
            public DateTime GeometryLastEditedUtc { get; }
            public string PlacementFingerprint { get; }
            public int SessionGeneration { get; }
            public DateTime LastSentUtc { get; }
            public IwMaterial? Material { get; set; }
            public AbsGeometricObject? MaterialObject { get; }
            public int SourceMaterialIndex { get; set; }
        }

        /// <summary>
        /// One shaded mesh to export, with its stable slot key. World-space meshes ignore the node
        /// placement, and MaterialOverride bypasses the node's materials.
        /// </summary>
        sealed class KeyShotShadedMeshPlan
        {
            public ShadedGraphicsCacheMesh Mesh { get; init; }
            public string CacheSlotKey { get; init; }
            public bool IsVisible { get; init; }
            public bool IsWorldSpace { get; init; }
            public KeyShotMaterialPlan? MaterialOverride { get; init; }
        }

        /// <summary>
        /// Working set for one update: collected materials, parts planned and sent, claimed names,
        /// counters for the log, and the temporary primitive meshes it owns.
        /// </summary>
        sealed class KeyShotExportPlan : IDisposable
        {
            public KeyShotMaterialPlan DefaultWhiteMaterial { get; }
            public string CoordinateContextFingerprint { get; }
            public Dictionary<Guid, KeyShotMaterialPlan> MaterialsById { get; } = new();
            public Dictionary<string, KeyShotMaterialPlan> MaterialsSentThisUpdate { get; } =
                new(StringComparer.Ordinal);
            public Dictionary<string, KeyShotGeometryPlan> CurrentGeometry { get; } =
                new(StringComparer.Ordinal);
            public Dictionary<string, KeyShotGeometryPlan> GeometrySentThisUpdate { get; } =
                new(StringComparer.Ordinal);
            public HashSet<string> ObjectNamesSentThisUpdate { get; } = new(StringComparer.Ordinal);
            public Dictionary<string, HashSet<string>> ClaimedObjectNamesByGroup { get; } =
                new(StringComparer.Ordinal);
            public bool Succeeded { get; set; } = true;
            public int MeshesRetained { get; set; }
            public int MaterialsRetained { get; set; }
            public int MeshesDeleted { get; set; }
            public int SnapshotRemovals { get; set; }
            public long VerticesSent { get; set; }
            public long TrianglesSent { get; set; }
            public Stopwatch DiagnosticTimer { get; } = Stopwatch.StartNew();
            public BlenderRenderSettings RenderSettings { get; init; } = new BlenderRenderSettings();
            public IwVector3d TurntableCenter { get; init; }
            public Dictionary<Guid, List<KeyShotShadedMeshPlan>> MeshPlans { get; } = new();
            public List<ShadedGraphicsCacheMesh> TemporaryMeshes { get; } = new();
            public List<KeyShotMaterialPlan> PrimitiveMaterials { get; } = new();

            /// <summary>
            /// The default white plan has no source material, so its fingerprint depends only on
            /// its white color.
            /// </summary>
            public KeyShotExportPlan(double unitInMeters)
            {
                DefaultWhiteMaterial = new KeyShotMaterialPlan(
                    DefaultWhiteMaterialName, null,
                    new IwVector3f(1f, 1f, 1f), null);
                // Stamp differences in the up vector and the unit scale.
                CoordinateContextFingerprint =
                    ((int)SelectedUpVector).ToString(CultureInfo.InvariantCulture) + "|" +
                    BitConverter.DoubleToInt64Bits(unitInMeters)
                        .ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Disposes only the temporary primitive meshes; the other collections hold references
            /// to objects owned elsewhere.
            /// </summary>
            public void Dispose()
            {
                foreach (ShadedGraphicsCacheMesh mesh in TemporaryMeshes)
                {
                    mesh.Dispose();
                }

                TemporaryMeshes.Clear();
            }
        }

        /// <summary>
        /// Carries the name of the rejected stage to the abort handler.
        /// </summary>
        sealed class KeyShotLiveLinkAbortException : Exception
        {
            public KeyShotLiveLinkAbortException(string stage)
            {
                Stage = stage;
            }

            public string Stage { get; }
        }

        /// <summary>
        /// Fields read from one KeyShot material query response; each one is null when absent.
        /// </summary>
        sealed class KeyShotQueryMaterial
        {
            public string? Name { get; init; }
            public string? Type { get; init; }
            public string? Xml { get; init; }
            public IwVector4d? BaseColor { get; init; }
            public double? Roughness { get; init; }
            public double? Metalness { get; init; }
            public double? IndexOfRefraction { get; init; }
        }

        /// <summary>
        /// A pending slot change. TargetMaterialIndex stays -1 until the target material has an
        /// index on the object.
        /// </summary>
        sealed class KeyShotMaterialAssignment
        {
            public AbsGeometricObject MaterialObject { get; init; }
            public int SourceMaterialIndex { get; init; }
            public IwMaterial Material { get; init; }
            public int TargetMaterialIndex { get; set; } = -1;
        }
    }
}
