/*
 * Connects the owning window to the macOS NavLib framework, loaded at run time, so that a
 * navigation device can read and drive the active viewport camera. Opening registers one accessor
 * per named property, and each accessor routes the driver's get and set calls into static
 * callbacks that find this instance through a GCHandle. Gets are answered from the shared
 * navigation camera or from a scene snapshot dictionary that the UI thread rebuilds and swaps in
 * whole. Sets update the navigation state and latch a single frame request, and on the UI thread
 * PumpFrame copies the pending camera into the viewport and repaints. Window activation drives
 * focus writes, and Dispose stops the timer, unhooks the events and frees every native resource.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Threading;
using Teltazo.AvaloniaUI;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Containers;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.ModelData;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.PelsaVia
{
    /// <summary>macOS 3Dconnexion NavLib 3.0 client using the complete settings-manager property interface.</summary>
    [SuppressMessage("Design", "CA1001:Miembros de tipos que poseen campos descartables", Justification = "The window owns the input lifetime and disposes it on close.")]
    [SuppressMessage("Design", "CA1031:No capturar tipos de excepción generales", Justification = "Driver callbacks cannot unwind through native code.")]
    [SuppressMessage("Performance", "CA1819:Las propiedades no deben devolver matrices", Justification = "NavLib requires native value blocks and zero scalar allocation per refresh.")]
    [SuppressMessage("Usage", "CA2219:No generar una excepción dentro de un bloque de finalización", Justification = "Finally preserves the original incompatible-value diagnostic.")]
    public sealed class TDMouseHandler : IDisposable
    {
        /// <summary>
        /// Absolute path handed to NativeLibrary.TryLoad; if it is missing, OpenNavigationLibrary
        /// throws DllNotFoundException, and TryCreate turns that into a null handler.
        /// </summary>
        private const string FrameworkPath = "/Library/Frameworks/3DconnexionNavlib.framework/3DconnexionNavlib";
        /// <summary>
        /// Sent to NlCreate as a UTF-8 application name and printed in the connection diagnostic.
        /// </summary>
        private const string ProfileName = "PowerSurfacingStudio";
        private const double MinimumCameraDistance = 0.00000000001;
        /// <summary>
        /// Status that NavLib calls return on success; any other result from NlCreate or
        /// NlWriteValue is treated as a failure.
        /// </summary>
        private const long ResultOk = 0;
        /// <summary>
        /// Returned by both callbacks for every refusal: unknown or unreadable property, wrong
        /// value type, disposed handler, missing buffer or any caught exception.
        /// </summary>
        private const long ResultNoData = -1;
        /// <summary>
        /// The order of entries fixes the layout of the native accessor array, and their count is
        /// passed to NlCreate (28 entries). The flags are canGet then canSet; a false flag leaves
        /// that function pointer null, so the driver gets no callback for that direction. Get-only
        /// names with no case in TryGetProperty, such as coordinateSystem or model.extents, are
        /// served from the scene snapshot.
        /// </summary>
        private static readonly PropertyAccessor[] PropertyAccessors =
        [
            new("motion", false, true), new("transaction", false, true), new("coordinateSystem", true, false),
            new("view.affine", true, true), new("view.extents", true, true), new("view.fov", true, true),
            new("view.frustum", true, false), new("view.perspective", true, false), new("view.rotatable", true, false),
            new("view.target", true, true), new("view.focusDistance", true, false), new("views.front", true, false),
            new("pivot.position", true, true), new("pivot.visible", false, true), new("hit.lookfrom", false, true),
            new("hit.direction", false, true), new("hit.aperture", false, true), new("hit.lookat", true, false),
            new("hit.selectionOnly", false, true), new("selection.empty", true, false), new("selection.extents", true, false),
            new("model.extents", true, false), new("model.floorPlane", true, false), new("model.unitsToMeters", true, false),
            new("pointer.position", true, false), new("events.keyPress", false, true), new("events.keyRelease", false, true),
            new("settings.changed", false, true)
        ];

        /// <summary>
        /// Its Activated and Deactivated events drive focus, and its RequestAnimationFrame paces
        /// PumpFrame.
        /// </summary>
        private readonly Window owner;
        /// <summary>
        /// UTF-8 name buffers that the native accessor array points into; they must stay allocated
        /// until CloseNavigationLibrary has called NlClose and frees them.
        /// </summary>
        private readonly List<nint> accessorNames = [];
        /// <summary>
        /// Shared camera state: callbacks Read and Update it, PumpFrame takes pending cameras from
        /// it, and its Gate lock also guards the pivot fields.
        /// </summary>
        private readonly SpaceMouseNavigationState navigation = new();
        private nint nativeLibrary;
        /// <summary>
        /// Unmanaged array of NavLibAccessor entries passed to NlCreate; zero when not allocated.
        /// </summary>
        private nint accessorMemory;
        private nint applicationName;
        /// <summary>
        /// Keeps this instance reachable from native code; its IntPtr form is stored as every
        /// accessor's Parameter, and FromParameter turns it back into the handler.
        /// </summary>
        private GCHandle selfHandle;
        /// <summary>
        /// Zero means no live connection; WriteValue and SetNavigationFocus do nothing while it is
        /// zero, and CloseNavigationLibrary resets it to zero.
        /// </summary>
        private ulong navigationHandle;
        private NlCreateDelegate? nlCreate;
        private NlCloseDelegate? nlClose;
        private NlWriteValueDelegate? nlWriteValue;
        /// <summary>
        /// The callback delegates are held in fields because Marshal.GetFunctionPointerForDelegate
        /// does not keep a delegate alive, and native code keeps the pointers for the life of the
        /// connection.
        /// </summary>
        private GetPropertyDelegate? getPropertyCallback;
        private SetPropertyDelegate? setPropertyCallback;
        /// <summary>
        /// Every 500 ms at Background priority it rebuilds the snapshot while the window has focus.
        /// </summary>
        private readonly DispatcherTimer snapshotTimer;
        /// <summary>
        /// Built in a local dictionary and published with Volatile.Write, then only read, so a
        /// callback on another thread always sees one complete snapshot.
        /// </summary>
        private Dictionary<string, NativeValue> sceneSnapshot = [];
        /// <summary>
        /// The viewport seen by the last RefreshSnapshot; when it changes, the navigation state is
        /// reset and the pivot is cleared.
        /// </summary>
        private Viewport? activeViewport;
        /// <summary>
        /// Environment.TickCount64 value of the last snapshot rebuild, used for the 500 ms throttle
        /// in RefreshSnapshot.
        /// </summary>
        private long lastSceneSnapshot;
        /// <summary>
        /// Tick of the last FRAME diagnostic, which limits those lines to one per second.
        /// </summary>
        private long lastDiagnostic;
        /// <summary>
        /// Volatile because callbacks on driver threads read it; while it is false, camera sets are
        /// refused and no frames are requested.
        /// </summary>
        private volatile bool hasFocus;
        /// <summary>
        /// 1 while a forced repaint is owed; PumpFrame swaps it back to 0, and RequestFrame's
        /// follow-up check reads it.
        /// </summary>
        private int repaintPending;
        /// <summary>
        /// Latch (0 or 1) that allows only one posted frame request at a time; the winner of the
        /// compare-exchange clears it after pumping.
        /// </summary>
        private int frameRequested;
        /// <summary>
        /// Tick of the last CAMERA_REJECTED line, and the count of rejections suppressed since
        /// then.
        /// </summary>
        private long lastCameraDiagnostic;
        private long cameraDiagnosticsSuppressed;
        /// <summary>
        /// Volatile so that callbacks and posted UI work see disposal at once and return early.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Set by the pivot.position set callback and read by its get callback, both under
        /// navigation.Gate; RefreshSnapshot clears pivotSet on a viewport change.
        /// </summary>
        private NativePoint pivotPosition;
        private bool pivotSet;
        /// <summary>
        /// Latest values that the driver writes through the hit.lookfrom, hit.direction,
        /// hit.aperture and hit.selectionOnly set callbacks.
        /// </summary>
        private NativePoint hitLookFrom;
        private NativeVector hitLookDirection;
        private float hitLookAperture;
        private bool hitSelectionOnly;

        /// <summary>
        /// The constructor can only be reached through TryCreate.
        /// </summary>
        private TDMouseHandler(Window owner)
        {
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.snapshotTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
            this.snapshotTimer.Tick += this.RefreshIdleSnapshot;
            this.hasFocus = owner.IsActive;
            // The snapshot is built before the connection opens, so it already exists for get
            // callbacks that arrive as soon as NlCreate returns.
            this.RefreshSnapshot(force: true);
            try
            {
                this.OpenNavigationLibrary();
                owner.Activated += this.OwnerActivated;
                owner.Deactivated += this.OwnerDeactivated;
                // Each write throws if NavLib returns a non-OK status, which sends control to the
                // catch below.
                this.WriteValue("frame.timingSource", NativeValue.CreateLong(0));
                this.WriteBoolean("active", true);
                this.WriteBoolean("focus", owner.IsActive);
                this.snapshotTimer.Start();
            }
            catch
            {
                // CloseNavigationLibrary checks each resource on its own, so it can undo a partly
                // opened connection before the exception goes on.
                this.CloseNavigationLibrary();
                throw;
            }
        }

        /// <summary>
        /// Returns null on any platform other than macOS and on any failure, so callers only need a
        /// null check; failure messages are printed only when diagnostics are enabled.
        /// </summary>
        public static TDMouseHandler? TryCreate(Window owner)
        {
            if (!OperatingSystem.IsMacOS())
            {
                return null;
            }

            TDMouseHandler? handler = null;
            try
            {
                handler = new TDMouseHandler(owner);
                if (VulkanOverlayDiagnostics.Enabled)
                {
                    Console.Error.WriteLine($"[SpaceMouseMac] Connected to {FrameworkPath}; profile={ProfileName}; matrixOrder=column-major; frameClock=Avalonia; diagnostics=protocol-v2");
                }

                return handler;
            }
            catch (Exception exception)
            {
                // If the constructor itself threw, handler is still null here, so Dispose runs
                // only for a failure after construction, such as in the diagnostic write.
                handler?.Dispose();
                if (VulkanOverlayDiagnostics.Enabled)
                {
                    Console.Error.WriteLine("[SpaceMouseMac] Connection unavailable: " + exception.Message);
                }

                return null;
            }
        }

        /// <summary>
        /// Idempotent. disposed is set first so that in-flight callbacks and already posted UI work
        /// return early; the timer and window events are then detached before the native connection
        /// and memory are released.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }
            this.disposed = true;
            this.snapshotTimer.Stop();
            this.snapshotTimer.Tick -= this.RefreshIdleSnapshot;
            this.navigation.Reset(null);
            Interlocked.Exchange(ref this.repaintPending, 0);
            this.owner.Activated -= this.OwnerActivated;
            this.owner.Deactivated -= this.OwnerDeactivated;
            this.CloseNavigationLibrary();
            GC.SuppressFinalize(this);
        }

        private void OwnerActivated(object? sender, EventArgs eventArgs) =>
            this.SetNavigationFocus(true);

        private void OwnerDeactivated(object? sender, EventArgs eventArgs) =>
            this.SetNavigationFocus(false);

        /// <summary>
        /// Ignored after disposal or when there is no connection. A focus change forces a snapshot,
        /// resets navigation to the current viewport camera and drops any owed repaint; on losing
        /// focus, motion is cleared before focus is written false.
        /// </summary>
        private void SetNavigationFocus(bool hasFocus)
        {
            if (this.disposed || this.navigationHandle == 0)
            {
                return;
            }
            this.hasFocus = hasFocus;
            this.RefreshSnapshot(force: true);
            this.navigation.Reset(this.activeViewport?.Camera.CameraDefinition);
            Interlocked.Exchange(ref this.repaintPending, 0);
            try
            {
                if (!hasFocus)
                {
                    this.WriteBoolean("motion", false);
                }
                this.WriteBoolean("focus", hasFocus);
            }
            catch
            {
                // The native connection can disappear while its window-close callback is unwinding.
            }
        }

        /// <summary>
        /// The order matters: the exports are bound first, then the GCHandle and callback
        /// delegates, because BuildAccessors reads both, and NlCreate comes last, once the name and
        /// accessor memory exist.
        /// </summary>
        private void OpenNavigationLibrary()
        {
            if (!NativeLibrary.TryLoad(FrameworkPath, out this.nativeLibrary))
            {
                throw new DllNotFoundException("3Dconnexion NavLib was not found. Install 3DxWare 10 for macOS to enable SpaceMouse navigation.");
            }

            try
            {
                this.nlCreate = this.GetExport<NlCreateDelegate>("NlCreate");
                this.nlClose = this.GetExport<NlCloseDelegate>("NlClose");
                this.nlWriteValue = this.GetExport<NlWriteValueDelegate>("NlWriteValue");
                // A normal (non-pinned) handle is enough, since only its IntPtr identity is passed
                // to native code.
                this.selfHandle = GCHandle.Alloc(this);
                this.getPropertyCallback = GetProperty;
                this.setPropertyCallback = SetProperty;
                this.BuildAccessors();
                this.applicationName = Marshal.StringToCoTaskMemUTF8(ProfileName);
                var options = new NavLibCreateOptions
                {
                    Size = (uint)Marshal.SizeOf<NavLibCreateOptions>(),
                    MultiThreaded = 1,
                    Options = 0
                };
                // NlCreate receives the accessor array and its element count; a non-OK result or a
                // zero handle both count as failure.
                long result = this.nlCreate(out this.navigationHandle, this.applicationName, this.accessorMemory, (nuint)PropertyAccessors.Length, ref options);
                if (result != ResultOk || this.navigationHandle == 0)
                {
                    throw new InvalidOperationException($"3Dconnexion NavLib could not create a navigation connection. Result: {result}.");
                }
            }
            catch
            {
                // Frees whatever was allocated so far; the constructor's catch calls Close again,
                // which is harmless because each step resets its field.
                this.CloseNavigationLibrary();
                throw;
            }
        }

        /// <summary>
        /// NativeLibrary.GetExport throws when the symbol is absent, and the catch in
        /// OpenNavigationLibrary handles that.
        /// </summary>
        private T GetExport<T>(string name) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(this.nativeLibrary, name));

        /// <summary>
        /// Lays out one NavLibAccessor per property in a single contiguous block. Every entry
        /// shares the same get and set pointers and the same GCHandle parameter, and only the name
        /// and the null or non-null pointers differ. On a 64-bit process an entry is 32 bytes, so
        /// 28 properties take 896 bytes; the multiplication is checked so that an overflow throws
        /// instead of under-allocating.
        /// </summary>
        private void BuildAccessors()
        {
            int accessorSize = Marshal.SizeOf<NavLibAccessor>();
            this.accessorMemory = Marshal.AllocHGlobal(checked(accessorSize * PropertyAccessors.Length));
            nint handle = GCHandle.ToIntPtr(this.selfHandle);
            nint get = Marshal.GetFunctionPointerForDelegate(this.getPropertyCallback!);
            nint set = Marshal.GetFunctionPointerForDelegate(this.setPropertyCallback!);

            for (int index = 0; index < PropertyAccessors.Length; index++)
            {
                PropertyAccessor property = PropertyAccessors[index];
                nint name = Marshal.StringToCoTaskMemUTF8(property.Name);
                // Kept in the list so CloseNavigationLibrary can free it even if a later step
                // fails.
                this.accessorNames.Add(name);
                var accessor = new NavLibAccessor
                {
                    Name = name,
                    Get = property.CanGet ? get : nint.Zero,
                    Set = property.CanSet ? set : nint.Zero,
                    Parameter = (ulong)handle.ToInt64()
                };
                // fDeleteOld is false because the block is fresh from AllocHGlobal and holds no
                // earlier structure.
                Marshal.StructureToPtr(accessor, this.accessorMemory + (index * accessorSize), fDeleteOld: false);
            }
        }

        /// <summary>
        /// Best-effort teardown that never throws for the native calls and leaves every field
        /// reset, so later calls are no-ops. The unmanaged buffers are freed only after NlClose,
        /// because the connection was created with pointers into them.
        /// </summary>
        private void CloseNavigationLibrary()
        {
            if (this.navigationHandle != 0)
            {
                try
                {
                    nint active = AllocateTemporaryUtf8("active");
                    try
                    {
                        var clearValue = NativeValue.CreateBoolean(false);
                        // Calls the export directly instead of WriteValue, so a rejected status is
                        // ignored instead of thrown during teardown.
                        this.nlWriteValue?.Invoke(this.navigationHandle, active, ref clearValue);
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(active);
                    }
                }
                catch
                {
                    // Close no longer accepts writes after NavLib reports termination.
                }
                try
                {
                    this.nlClose?.Invoke(this.navigationHandle);
                }
                catch (Exception)
                {
                    // The native connection may already have ended with the host window.
                }
                this.navigationHandle = 0;
            }

            foreach (nint name in this.accessorNames)
            {
                Marshal.FreeCoTaskMem(name);
            }
            this.accessorNames.Clear();

            if (this.accessorMemory != nint.Zero)
            {
                Marshal.FreeHGlobal(this.accessorMemory);
                this.accessorMemory = nint.Zero;
            }
            if (this.applicationName != nint.Zero)
            {
                Marshal.FreeCoTaskMem(this.applicationName);
                this.applicationName = nint.Zero;
            }
            if (this.selfHandle.IsAllocated)
            {
                // Free resets the handle stored in the field, so IsAllocated is false on any later
                // call.
                this.selfHandle.Free();
            }
            if (this.nativeLibrary != nint.Zero)
            {
                NativeLibrary.Free(this.nativeLibrary);
                this.nativeLibrary = nint.Zero;
            }
        }

        private void WriteBoolean(string property, bool value) =>
            this.WriteValue(property, NativeValue.CreateBoolean(value));

        /// <summary>
        /// Does nothing without a connection; otherwise a non-OK status throws
        /// InvalidOperationException naming the property, and the temporary UTF-8 name is freed on
        /// every path.
        /// </summary>
        private void WriteValue(string property, NativeValue value)
        {
            if (this.navigationHandle == 0 || this.nlWriteValue is null)
            {
                return;
            }
            nint name = AllocateTemporaryUtf8(property);
            try
            {
                long result = this.nlWriteValue(this.navigationHandle, name, ref value);
                if (result != ResultOk)
                {
                    throw new InvalidOperationException($"3Dconnexion NavLib rejected '{property}'. Result: {result}.");
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(name);
            }
        }

        private static nint AllocateTemporaryUtf8(string value) => Marshal.StringToCoTaskMemUTF8(value);

        /// <summary>
        /// Static entry point for every readable property. It resolves the handler from the
        /// accessor parameter, refuses when disposed or when there is no output buffer, and writes
        /// the value into the caller's block only after a successful lookup. Every exception
        /// becomes ResultNoData.
        /// </summary>
        private static long GetProperty(ulong parameter, nint propertyName, nint valuePointer)
        {
            try
            {
                TDMouseHandler? handler = FromParameter(parameter);
                if (handler is null || handler.disposed || valuePointer == nint.Zero)
                {
                    return ResultNoData;
                }

                // A zero name pointer gives null; the null then reaches the snapshot lookup, whose
                // exception TryGetProperty logs, and the call ends as ResultNoData.
                string? name = Marshal.PtrToStringUTF8(propertyName);
                if (!handler.TryGetProperty(name!, out NativeValue value))
                {
                    return ResultNoData;
                }

                // NavLib 3.0 macOS Get callbacks operate in-place.
                // Every no-data path must return status before this block, with no partial write.
                if (Marshal.ReadInt32(valuePointer) == (int)NativeValueType.Double && value.Type == NativeValueType.Float)
                {
                    value = new NativeValue { Type = NativeValueType.Double, Double = value.Float };
                }
                // Writes the whole fixed-size block, tag and payload, over the caller's buffer.
                Marshal.StructureToPtr(value, valuePointer, fDeleteOld: false);
                return ResultOk;
            }
            catch (Exception)
            {
                // Never unwind a managed callback through the native driver stack.
                return ResultNoData;
            }
        }

        /// <summary>
        /// Static entry point for every writable property; it copies the caller's block into a
        /// managed NativeValue and maps TrySetProperty's result to a status. A null name becomes
        /// the empty string, which falls to the default case and yields ResultNoData.
        /// </summary>
        private static long SetProperty(ulong parameter, nint propertyName, nint valuePointer)
        {
            try
            {
                TDMouseHandler? handler = FromParameter(parameter);
                if (handler is null || handler.disposed || valuePointer == nint.Zero)
                {
                    return ResultNoData;
                }

                string? name = Marshal.PtrToStringUTF8(propertyName);
                NativeValue value = Marshal.PtrToStructure<NativeValue>(valuePointer);
                return handler.TrySetProperty(name ?? string.Empty, value) ? ResultOk : ResultNoData;
            }
            catch (Exception)
            {
                return ResultNoData;
            }
        }

        /// <summary>
        /// Zero maps to null; any target that is not a handler also yields null through the as
        /// cast.
        /// </summary>
        private static TDMouseHandler? FromParameter(ulong parameter) =>
            parameter == 0 ? null : GCHandle.FromIntPtr((nint)parameter).Target as TDMouseHandler;

        /// <summary>
        /// Properties that depend on the camera are computed on demand from the navigation camera;
        /// all other names go to the scene snapshot. Any exception is logged and reported as no
        /// data.
        /// </summary>
        private bool TryGetProperty(string name, out NativeValue value)
        {
            value = default;
            try
            {
                switch (name)
                {
                    case "view.affine":
                        value = this.navigation.Read(camera =>
                            NativeValue.CreateMatrix(CreateCameraFrame(camera.CameraPlacement, camera.EyePoint)));
                        return true;
                    case "view.extents":
                        // Orthographic 3Dconnexion panning needs finite lateral limits.
                        value = this.navigation.Read(camera => { camera.GetWidthAndHeight(out double width, out double height); return NativeValue.CreateBox(new NativeBox(-width, -height, camera.GetNearClip(), width, height, camera.GetFarClip())); });
                        return true;
                    case "view.fov":
                        // The camera holds its angle in degrees and NavLib receives radians as a
                        // float, so 45 degrees becomes about 0.7854.
                        value = this.navigation.Read(camera =>
                            NativeValue.CreateFloat((float)IwMath.DegreesToRadians(camera.ViewAngle)));
                        return true;
                    case "view.frustum":
                        value = this.navigation.Read(camera => NativeValue.CreateFrustum(CreateViewFrustum(camera)));
                        return true;
                    case "view.perspective":
                        value = this.navigation.Read(camera => NativeValue.CreateBoolean(camera.IsPerspectiveProjection));
                        return true;
                    case "view.rotatable":
                        // Constant: rotation is always reported as allowed.
                        value = NativeValue.CreateBoolean(true);
                        return true;
                    case "view.target":
                    // Both names report the camera's look-at point.
                    case "pointer.position":
                        value = this.navigation.Read(camera => NativeValue.CreatePoint(ToNativePoint(camera.LookAtPoint)));
                        return true;
                    case "pivot.position":
                        // Taking the lock makes the flag and the stored point consistent; with no
                        // pivot set, the look-at point is reported instead.
                        lock (this.navigation.Gate)
                        {
                            value = this.pivotSet ? NativeValue.CreatePoint(this.pivotPosition) :
                                this.navigation.Read(camera => NativeValue.CreatePoint(ToNativePoint(camera.LookAtPoint)));
                        }
                        return true;
                    case "hit.lookat":
                        // A get must not cast from a thread that owns native driver state.
                        return false;
                    case "view.focusDistance":
                        value = this.navigation.Read(camera => NativeValue.CreateFloat((float)camera.GetTargetDistance()));
                        return true;
                    default:
                        // Names that were never captured, such as model.extents while no model is
                        // open, are missing and so yield no data.
                        return Volatile.Read(ref this.sceneSnapshot).TryGetValue(name, out value);
                }
            }
            catch (Exception exception)
            {
                this.LogDiagnostic($"GET_FAILED property={name} error={exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// Each case checks the value's type tag first, and a mismatch returns false, which the
        /// driver sees as ResultNoData. Camera properties go through TryUpdateCamera, which refuses
        /// while the window lacks focus.
        /// </summary>
        private bool TrySetProperty(string name, NativeValue value)
        {
            try
            {
                switch (name)
                {
                    case "motion":
                        if (value.Type != NativeValueType.Boolean)
                        {
                            return false;
                        }
                        // Any nonzero boolean payload counts as true.
                        this.navigation.SetMotion(value.Boolean != 0);
                        this.LogDiagnostic($"MOTION active={value.Boolean != 0} {this.navigation.Statistics}");
                        this.RequestFrame();
                        return true;
                    case "transaction":
                        if (value.Type != NativeValueType.Long)
                        {
                            return false;
                        }
                        // A positive value marks a transaction as open; 0 closes it and requests a
                        // frame. For example, 1 then 0 gives SetTransaction(true), then
                        // SetTransaction(false) plus a frame, while a negative value closes the
                        // transaction without requesting a frame.
                        this.navigation.SetTransaction(value.Long > 0);
                        if (value.Long == 0)
                        {
                            this.RequestFrame();
                        }
                        return true;
                    case "view.affine":
                        return value.Type == NativeValueType.Matrix && this.TrySetCameraMatrix(value.Matrix);
                    case "view.extents":
                        return value.Type == NativeValueType.Box && this.TrySetViewExtents(value.Box);
                    case "view.fov":
                        // Accepts either a Float or a Double payload, as long as it is finite.
                        return value.TryGetNumber(out double fov) && this.TrySetViewFov(fov);
                    case "view.target":
                        return value.Type == NativeValueType.Point && this.TrySetCameraTarget(value.Point);
                    case "pivot.position":
                        // A non-finite pivot is rejected; an accepted pivot persists until a
                        // viewport change clears pivotSet.
                        if (value.Type != NativeValueType.Point
                            || !SpaceMouseCamera.IsFinite(new IwVector3d(value.Point.X, value.Point.Y, value.Point.Z)))
                        {
                            return false;
                        }
                        lock (this.navigation.Gate)
                        {
                            this.pivotPosition = value.Point;
                            this.pivotSet = true;
                        }
                        return true;
                    case "pivot.visible":
                        // The renderer-owned viewport pivot reports this state; no cast overlay is driven here.
                        return value.Type == NativeValueType.Boolean;
                    case "hit.lookfrom":
                        if (value.Type != NativeValueType.Point)
                        {
                            return false;
                        }
                        this.hitLookFrom = value.Point;
                        return true;
                    case "hit.direction":
                        if (value.Type != NativeValueType.Vector)
                        {
                            return false;
                        }
                        this.hitLookDirection = value.Vector;
                        return true;
                    case "hit.aperture":
                        if (!value.TryGetNumber(out double aperture))
                        {
                            return false;
                        }
                        this.hitLookAperture = (float)aperture;
                        return true;
                    case "hit.selectionOnly":
                        if (value.Type != NativeValueType.Boolean)
                        {
                            return false;
                        }
                        this.hitSelectionOnly = value.Boolean != 0;
                        return true;
                    // The press is logged on the calling thread, while the view change is posted
                    // to the UI thread at Input priority; the callback returns true at once,
                    // whatever the later outcome.
                    case "events.keyPress":
                        if (value.Type != NativeValueType.Long)
                        {
                            return false;
                        }
                        this.LogDiagnostic($"KEY_PRESS code={value.Long} focus={this.hasFocus}");
                        Dispatcher.UIThread.Post(() =>
                        {
                            // Disposal, focus and shutdown are checked again because they can
                            // change between the callback and the time the UI thread runs this.
                            if (this.disposed || !this.hasFocus || ApplicationLifecycle.IsShuttingDown)
                            {
                                return;
                            }
                            try
                            {
                                bool handled = ExecuteNavigationKey(value.Long);
                                this.LogDiagnostic($"KEY_APPLIED code={value.Long} handled={handled}");
                                if (handled)
                                {
                                    // After a key changes the view, navigation restarts from the
                                    // resulting camera and the snapshot is forced, so later device
                                    // motion builds on the new view.
                                    this.navigation.Reset(Global.ActiveViewport?.Camera.CameraDefinition);
                                    this.RefreshSnapshot(true);
                                    this.ScheduleRepaint();
                                }
                            }
                            catch (Exception exception)
                            {
                                this.LogDiagnostic($"KEY_FAILED code={value.Long} error={exception.Message}");
                            }
                        }, DispatcherPriority.Input);
                        return true;
                    case "events.keyRelease":
                        if (value.Type != NativeValueType.Long)
                        {
                            return false;
                        }
                        this.LogDiagnostic($"KEY_RELEASE code={value.Long}");
                        return true;
                    case "settings.changed":
                        // A repaint is scheduled even when the type is wrong; the return value
                        // reflects only the type check.
                        this.ScheduleRepaint();
                        return value.Type == NativeValueType.Long;
                    default:
                        return false;
                }
            }
            catch (Exception exception)
            {
                this.LogDiagnostic($"SET_FAILED property={name} type={value.Type} error={exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// matrix.Describe is passed as a delegate, so the description is built only if a rejection
        /// is actually logged.
        /// </summary>
        private bool TrySetCameraMatrix(SpaceMouseMatrix matrix) =>
            this.TryUpdateCamera(camera => matrix.ApplyTo(camera), matrix.Describe);

        private bool TrySetViewExtents(NativeBox extents) =>
            // NavLib emits absolute extents. Applying them relative to WorkingExtents accumulates/clips
            // the ortho frustum on the next callback, causing progressive clipping until orientation queries.
            this.TryUpdateCamera(camera => camera.SetExtents(extents.MinX, extents.MinY, extents.MaxX, extents.MaxY));

        /// <summary>
        /// Accepts radians strictly between 0 and π and stores degrees, so 0.7854 becomes about 45
        /// degrees; 0, π, negative values and NaN are refused.
        /// </summary>
        private bool TrySetViewFov(double verticalFov)
        {
            if (!double.IsFinite(verticalFov) || verticalFov <= 0 || verticalFov >= Math.PI)
            {
                return false;
            }
            return this.TryUpdateCamera(camera => camera.ViewAngle = IwMath.RadiansToDegrees(verticalFov));
        }

        private bool TrySetCameraTarget(NativePoint target)
        {
            // Any non-finite coordinate rejects the whole target.
            if (!double.IsFinite(target.X)
                || !double.IsFinite(target.Y)
                || !double.IsFinite(target.Z))
            {
                return false;
            }

            return this.TryUpdateCamera(camera => camera.SetTarget(new IwVector3d(target.X, target.Y, target.Z)));
        }

        /// <summary>
        /// Applies a key code from the driver to the active viewport, which must exist. Codes 3 to
        /// 8 and 11 or 12 select predefined views, 2 zooms out, 9 or 32 rotates +10 and 10 or 33
        /// rotates -10 about Z; any other code returns false. Viewport effects activity is signaled
        /// for every code once a viewport exists, including unhandled ones.
        /// </summary>
        private static bool ExecuteNavigationKey(long key)
        {
            Viewport? viewport = Global.ActiveViewport;
            if (viewport is null)
            {
                return false;
            }
            Graphics.NotifyViewportEffectsActivity();
            switch (key)
            {
                case 2:
                    viewport.Zoom(zoomIn: false, updateViewport: false);
                    return true;
                case 3:
                    viewport.SetPredefinedView(PredefinedViews.Top);
                    return true;
                case 4:
                    viewport.SetPredefinedView(PredefinedViews.Left);
                    return true;
                case 5:
                    viewport.SetPredefinedView(PredefinedViews.Right);
                    return true;
                case 6:
                    viewport.SetPredefinedView(PredefinedViews.Front);
                    return true;
                case 7:
                    viewport.SetPredefinedView(PredefinedViews.Bottom);
                    return true;
                case 8:
                    viewport.SetPredefinedView(PredefinedViews.Back);
                    return true;
                case 9:
                case 32:
                    viewport.RotateAboutZ(10.0, false);
                    return true;
                case 10:
                case 33:
                    viewport.RotateAboutZ(-10.0, false);
                    return true;
                case 11:
                case 12:
                    viewport.SetPredefinedView(PredefinedViews.Iso);
                    return true;
                default:
                    return false;
            }
        }

        private static SpaceMouseMatrix CreateCameraFrame(IwAxis2Placement placement, IwVector3d position) =>
            SpaceMouseMatrix.FromCamera(placement, position);

        /// <summary>Build a NavLib frustum from camera values without observing native Avalonia state.</summary>
        private static NativeFrustum CreateViewFrustum(SpaceMouseCamera camera)
        {
            // Half height is |near| × tan(fov/2), and half width scales it by the aspect ratio;
            // for example near 0.1, 90 degrees and aspect 1.5 give half height 0.1 and half width
            // 0.15.
            double near = camera.GetNearClip();
            double far = camera.GetFarClip();
            double halfHeight = Math.Abs(near) * Math.Tan(IwMath.DegreesToRadians(camera.ViewAngle) * 0.5);
            double halfWidth = halfHeight * camera.CameraDefinition.AspectRatio;
            return new NativeFrustum(-halfWidth, halfWidth, -halfHeight, halfHeight, near, far);
        }

        private static NativePoint ToNativePoint(IwVector3d point) => new(point.x, point.y, point.z);

        /// <summary>
        /// Throws InvalidOperationException for invalid, empty or non-finite bounds;
        /// RefreshSnapshot catches exactly that type and leaves the matching key out of the
        /// snapshot.
        /// </summary>
        private static NativeBox ToNativeBox(IwExtent3d extent)
        {
            if (!extent.IsValid() || extent.IsEmpty || !SpaceMouseCamera.IsFinite(extent.Min) || !SpaceMouseCamera.IsFinite(extent.Max))
            {
                throw new InvalidOperationException("No valid geometry bounds are available.");
            }

            return new NativeBox(extent.Min.x, extent.Min.y, extent.Min.z, extent.Max.x, extent.Max.y, extent.Max.z);
        }

        /// <summary>
        /// A plane through the origin whose normal is the effective world up direction, so its
        /// distance term is 0.
        /// </summary>
        private static NativePlane CreateWorldGroundPlane()
        {
            IwVector3d normal = WorldUpAxisUtility.GetDirectionVector(Global.EffectiveUpDirection);
            return new NativePlane(normal.x, normal.y, normal.z, 0);
        }

        /// <summary>
        /// With no open context, the selection counts as empty.
        /// </summary>
        private static bool IsSelectionEmpty()
        {
            ObjectExecutive? executive = Global.OpenContext?.ObjectExec;
            return executive is null || executive.GetSelectedGeometryObjects().Size == 0;
        }

        /// <summary>
        /// Unions the world-space bounds of every visible geometric object, and of its reference
        /// geometry when that is visible. It throws when no model is open or when no candidate
        /// passes AddBounds.
        /// </summary>
        private static IwExtent3d GetVisibleModelBounds()
        {
            // Match the model-browser view-all extent, in particular Surface control curves.
            var bounds = new IwExtent3d(initialize: true);
            bool hasBounds = false;
            GraphicObjContainer? container = Global.OpenContext?.GraphicObjContainer ?? throw new InvalidOperationException("No model is open.");
            foreach (AbsGeometricObject? item in container.GetVisibleGeomObjectsInTree(showProgress: false))
            {
                // Null entries and hidden nodes are skipped.
                if (item is not AbsGeometricObject geometry || !geometry.IsNodeVisible)
                {
                    continue;
                }

                AddBounds(ref bounds, geometry.WorldSpaceBoundingBox, ref hasBounds);

                // Surface editing may hide its curve container while its control curve remains visible user geometry.
                if (geometry.ReferenceGeometry?.IsNodeVisible == true)
                {
                    AddBounds(ref bounds, geometry.ReferenceGeometry.WorldSpaceBoundingBox, ref hasBounds);
                }
            }
            if (!hasBounds)
            {
                throw new InvalidOperationException("The model has no visible geometry.");
            }
            return bounds;
        }

        /// <summary>
        /// Unions the bounds of the selected top-level geometry objects, and throws when there is
        /// no context or no usable bounds.
        /// </summary>
        private static IwExtent3d GetSelectedObjectBounds()
        {
            // Do not iterate child persistent objects: each exposes one overlapping world-space body extent.
            var bounds = new IwExtent3d(initialize: true);
            bool hasBounds = false;
            ObjectExecutive? executive = Global.OpenContext?.ObjectExec ?? throw new InvalidOperationException("No model selection is available.");
            foreach (AbsGeometricObject selected in executive.GetSelectedGeometryObjects())
            {
                AddBounds(ref bounds, selected.WorldSpaceBoundingBox, ref hasBounds);
            }
            if (!hasBounds)
            {
                throw new InvalidOperationException("No selected geometry bounds are available.");
            }
            return bounds;
        }

        /// <summary>
        /// Candidates that are invalid, empty, non-finite or whose diagonal is longer than 1e19 are
        /// ignored. The first accepted candidate replaces the initialized extent instead of being
        /// unioned with it, so the result depends only on accepted candidates, and hasBounds tells
        /// the caller whether any were found.
        /// </summary>
        private static void AddBounds(ref IwExtent3d bounds, IwExtent3d candidate, ref bool hasBounds)
        {
            if (!candidate.IsValid() || candidate.IsEmpty || !SpaceMouseCamera.IsFinite(candidate.Min)
                || !SpaceMouseCamera.IsFinite(candidate.Max) || candidate.DiagonalVector.Length() > 1.0e19)
            {
                return;
            }
            if (!hasBounds)
            {
                bounds = candidate;
                hasBounds = true;
            }
            else
            {
                // Unions in place: the union of bounds and candidate is written back into bounds.
                bounds.Union(candidate, ref bounds);
            }
        }

        /// <summary>Apply a sanitized NavLib camera, then coalesce expensive render work.</summary>
        private bool TryUpdateCamera(Action<SpaceMouseCamera> operation, Func<string>? details = null)
        {
            // Without focus, or after disposal, the camera change is refused, and the driver
            // receives ResultNoData.
            if (!this.hasFocus || this.disposed)
            {
                return false;
            }
            try
            {
                this.navigation.Update(operation);
                // A frame is requested only when the update leaves work pending.
                if (this.navigation.HasPending)
                {
                    this.RequestFrame();
                }
                return true;
            }
            catch (Exception exception)
            {
                // High-rate invalid camera attempts would otherwise flood diagnostics.
                // Emit a bounded summary instead.
                long now = Environment.TickCount64;
                // The first failure in each window of at least 1000 ms is logged along with how
                // many were skipped. For example, 50 rejections within one second log once with
                // suppressed=0 and count the other 49, and the next one after the window logs
                // suppressed=49.
                if (now - Interlocked.Read(ref this.lastCameraDiagnostic) >= 1000)
                {
                    Interlocked.Exchange(ref this.lastCameraDiagnostic, now);
                    long suppressed = Interlocked.Exchange(ref this.cameraDiagnosticsSuppressed, 0);
                    this.LogDiagnostic($"CAMERA_REJECTED {exception.Message} {details?.Invoke()} suppressed={suppressed} {this.navigation.Statistics}");
                }
                else
                {
                    Interlocked.Increment(ref this.cameraDiagnosticsSuppressed);
                }
                return false;
            }
        }

        /// <summary>Mark a forced repaint as pending and request a render frame.</summary>
        private void ScheduleRepaint()
        {
            // The flag is set before requesting, so even if a frame is already latched, its
            // finally block sees the flag and requests a follow-up.
            Interlocked.Exchange(ref this.repaintPending, 1);
            this.RequestFrame();
        }

        /// <summary>
        /// Callable from any thread. The compare-exchange lets only one caller move the latch from
        /// 0 to 1 and post. The posted work checks state again on the UI thread and releases the
        /// latch if it bails out; otherwise it waits for the next animation frame.
        /// </summary>
        private void RequestFrame()
        {
            if (this.disposed || !this.hasFocus || ApplicationLifecycle.IsShuttingDown
                || Interlocked.CompareExchange(ref this.frameRequested, 1, 0) != 0)
            {
                return;
            }
            Dispatcher.UIThread.Post(() =>
            {
                if (this.disposed || !this.hasFocus || ApplicationLifecycle.IsShuttingDown)
                {
                    Interlocked.Exchange(ref this.frameRequested, 0);
                    return;
                }
                // Present one per monitor refresh while motion is pending. Clearing the latch
                // after pumping allows one follow-up when work appears mid-frame.
                this.owner.RequestAnimationFrame(_ =>
                {
                    try
                    {
                        this.PumpFrame();
                    }
                    finally
                    {
                        // The latch is released even if PumpFrame throws, and a new frame follows
                        // only while camera work or a repaint is still outstanding.
                        Interlocked.Exchange(ref this.frameRequested, 0);
                        if (this.navigation.HasPending || Volatile.Read(ref this.repaintPending) != 0)
                        {
                            this.RequestFrame();
                        }
                    }
                });
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// Timer tick handler: a non-forced refresh, only while focused and not shutting down;
        /// failures are logged instead of thrown into the dispatcher.
        /// </summary>
        private void RefreshIdleSnapshot(object? sender, EventArgs args)
        {
            if (this.disposed || !this.hasFocus || ApplicationLifecycle.IsShuttingDown)
            {
                return;
            }
            try
            {
                this.RefreshSnapshot(force: false);
            }
            catch (Exception exception)
            {
                this.LogDiagnostic($"SNAPSHOT_FAILED {exception.Message}");
            }
        }

        /// <summary>
        /// Keeps the navigation camera synchronized with the active viewport on every call, but
        /// rebuilds the snapshot only when forced, on a viewport change, or when there is no motion
        /// and at least 500 ms have passed. For example, with the last rebuild at tick 10000, a
        /// call at 10300 returns early and one at 10600 rebuilds.
        /// </summary>
        private void RefreshSnapshot(bool force)
        {
            Viewport? viewport = Global.ActiveViewport;
            bool viewportChanged = !ReferenceEquals(this.activeViewport, viewport);
            if (viewportChanged)
            {
                this.activeViewport = viewport;
                // A new viewport invalidates the previous camera and pivot, and forces a rebuild.
                this.navigation.Reset(viewport?.Camera.CameraDefinition);
                lock (this.navigation.Gate)
                {
                    this.pivotSet = false;
                }
                force = true;
            }
            if (viewport is not null)
            {
                this.navigation.Synchronize(viewport.Camera.CameraDefinition);
            }
            long now = Environment.TickCount64;
            if (!force && (this.navigation.Motion || now - this.lastSceneSnapshot < 500))
            {
                return;
            }
            this.lastSceneSnapshot = now;

            var snapshot = new Dictionary<string, NativeValue>();
            // The front view is built for the effective up direction; its X, Y and Z axes become
            // the right, up and backward axes.
            IwAxis2Placement frontPlacement = StandardViewOrientation.Create(
                PredefinedViews.Front,
                IwVector3d.Zero,
                Global.EffectiveUpDirection);
            IwVector3d right = frontPlacement.XAxis;
            IwVector3d up = frontPlacement.YAxis;
            IwVector3d backward = frontPlacement.ZAxis;
            // The three axes are passed as columns of the matrix arguments, with a zero
            // translation.
            snapshot["coordinateSystem"] = NativeValue.CreateMatrix(
                new SpaceMouseMatrix(
                    right.x, up.x, backward.x, 0,
                    right.y, up.y, backward.y, 0,
                    right.z, up.z, backward.z, 0,
                    0, 0, 0, 1));
            snapshot["views.front"] = NativeValue.CreateMatrix(CreateCameraFrame(frontPlacement, IwVector3d.Zero));
            snapshot["selection.empty"] = NativeValue.CreateBoolean(IsSelectionEmpty());
            snapshot["model.floorPlane"] = NativeValue.CreatePlane(CreateWorldGroundPlane());
            // Without an open model, the factor defaults to 1.0.
            snapshot["model.unitsToMeters"] = NativeValue.CreateFloat((float)(Global.OpenContext is null
                ? 1.0
                : Global.GetUnitInMeters(Global.OpenContext.ModelUnits)));
            try
            {
                // No model, or no visible bounds, leaves this key out, so its get callback reports
                // no data.
                snapshot["model.extents"] = NativeValue.CreateBox(ToNativeBox(GetVisibleModelBounds()));
            }
            catch (InvalidOperationException)
            {
                // The callback returns false until a model is open.
            }
            try
            {
                snapshot["selection.extents"] = NativeValue.CreateBox(ToNativeBox(GetSelectedObjectBounds()));
            }
            catch (InvalidOperationException)
            {
                // The callback returns false until an item is selected.
            }
            // Publishes the finished dictionary as a whole; readers never see a partly built one.
            Volatile.Write(ref this.sceneSnapshot, snapshot);
        }

        /// <summary>
        /// Runs inside an animation frame on the UI thread. It refreshes the snapshot without
        /// forcing it, takes the owed repaint flag, applies any pending navigation camera to the
        /// viewport camera, and repaints all views when anything changed. Failures are logged.
        /// </summary>
        private void PumpFrame()
        {
            if (this.disposed || ApplicationLifecycle.IsShuttingDown || !this.hasFocus)
            {
                return;
            }
            try
            {
                // Edit mode can enable or disable visible curves without changing the camera.
                this.RefreshSnapshot(force: false);
                // The flag is taken before the camera is applied, so a repaint requested during
                // this frame stays set for the follow-up frame.
                bool repaint = Interlocked.Exchange(ref this.repaintPending, 0) != 0;
                long renderStarted = Environment.TickCount64;
                if (this.navigation.TryTake(out SpaceMouseCamera? candidate, out bool updateViewport))
                {
                    if (candidate is not null && this.activeViewport is not null)
                    {
                        Camera camera = this.activeViewport.Camera;
                        // Placement, target distance and view angle are copied from the candidate,
                        // and UpdateNavigation then re-renders with them.
                        camera.CameraPlacement = candidate.CameraPlacement;
                        camera.SetTargetDistance(candidate.GetTargetDistance());
                        camera.ViewAngle = candidate.ViewAngle;
                        camera.UpdateNavigation(rerender: true);
                        Graphics.NotifyViewportEffectsActivity();
                        repaint = true;
                    }
                    if (updateViewport)
                    {
                        this.activeViewport?.ChangedCamera();
                    }
                }
                if (repaint)
                {
                    Global.RepaintAllViews();
                }
                if (repaint && Environment.TickCount64 - this.lastDiagnostic >= 1000)
                {
                    // Hot-path diagnostics are limited to one line per second.
                    this.lastDiagnostic = Environment.TickCount64;
                    Camera? camera = this.activeViewport?.Camera;
                    // renderMs covers the time from just before the camera is taken to just after
                    // the repaint.
                    this.LogDiagnostic($"FRAME {this.navigation.Statistics} motion={this.navigation.Motion} renderMs={this.lastDiagnostic - renderStarted} eye={camera?.EyePoint} up={camera?.UpVector} distance={camera?.GetTargetDistance()}");
                }
            }
            catch (Exception exception)
            {
                this.LogDiagnostic($"FRAME_FAILED {exception.Message}");
            }
        }

        /// <summary>
        /// Writes only when diagnostics are enabled; carriage returns and line feeds become spaces
        /// so each message stays on one line, prefixed with a round-trip UTC timestamp.
        /// </summary>
        private void LogDiagnostic(string message)
        {
            if (VulkanOverlayDiagnostics.Enabled)
            {
                Console.Error.WriteLine($"[SpaceMouseMac] {DateTime.UtcNow:O} {message.Replace('\r', ' ').Replace('\n', ' ')}");
            }
        }

        /// <summary>
        /// Static description of one entry in the accessor table: the property name and the
        /// directions the driver may call.
        /// </summary>
        private readonly struct PropertyAccessor(string name, bool canGet, bool canSet)
        {
            public string Name { get; } = name;

            public bool CanGet { get; } = canGet;

            public bool CanSet { get; } = canSet;
        }

        /// <summary>
        /// The numbers are the tags stored in the first field of each value block; GetProperty
        /// compares the caller's first Int32 against Double.
        /// </summary>
        private enum NativeValueType
        {
            Boolean = 1,
            Long = 2,
            Float = 3,
            Double = 4,
            Point = 5,
            Vector = 6,
            Matrix = 7,
            Plane = 10,
            Box = 11,
            Frustum = 12
        }

        /// <summary>
        /// Tagged union: the type tag sits at offset 0, and every payload overlaps at offset 8, so
        /// only the field that matches Type is meaningful. The fixed 136-byte size makes every
        /// marshal copy move a whole block.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 136)]
        private struct NativeValue
        {
            [FieldOffset(0)]
            public NativeValueType Type;

            [FieldOffset(8)]
            public uint Boolean;

            [FieldOffset(8)]
            public long Long;

            [FieldOffset(8)]
            public float Float;

            [FieldOffset(8)]
            public double Double;

            [FieldOffset(8)]
            public NativePoint Point;

            [FieldOffset(8)]
            public NativeVector Vector;

            [FieldOffset(8)]
            public NativePlane Plane;

            [FieldOffset(8)]
            public NativeBox Box;

            [FieldOffset(8)]
            public NativeFrustum Frustum;

            [FieldOffset(8)]
            public SpaceMouseMatrix Matrix;

            public bool TryGetNumber(out double value)
            {
                // For any other tag the payload is read as a float but the method still returns
                // false; a non-finite Float or Double also returns false.
                value = this.Type == NativeValueType.Double ? this.Double : this.Float;
                return (this.Type == NativeValueType.Float || this.Type == NativeValueType.Double)
                    && double.IsFinite(value);
            }

            public static NativeValue CreateLong(long value) =>
                new() { Type = NativeValueType.Long, Long = value };

            /// <summary>
            /// Stores 1 or 0; readers such as the motion case treat any nonzero payload as true.
            /// </summary>
            public static NativeValue CreateBoolean(bool value) =>
                new() { Type = NativeValueType.Boolean, Boolean = value ? 1u : 0u };

            public static NativeValue CreateFloat(float value) =>
                new() { Type = NativeValueType.Float, Float = value };

            public static NativeValue CreatePoint(NativePoint value) =>
                new() { Type = NativeValueType.Point, Point = value };

            public static NativeValue CreateMatrix(SpaceMouseMatrix value) =>
                new() { Type = NativeValueType.Matrix, Matrix = value };

            public static NativeValue CreatePlane(NativePlane value) =>
                new() { Type = NativeValueType.Plane, Plane = value };

            public static NativeValue CreateBox(NativeBox value) =>
                new() { Type = NativeValueType.Box, Box = value };

            public static NativeValue CreateFrustum(NativeFrustum value) =>
                new() { Type = NativeValueType.Frustum, Frustum = value };
        }

        /// <summary>
        /// Three doubles in sequential layout, forming the payload for point values.
        /// </summary>
        private struct NativePoint(double x, double y, double z)
        {
            public double X = x;
            public double Y = y;
            public double Z = z;
        }

        /// <summary>
        /// Same three-double layout as NativePoint, carried under the Vector tag.
        /// </summary>
        private struct NativeVector
        {
            public double X;
            public double Y;
            public double Z;
        }

        /// <summary>
        /// Plane coefficients X, Y, Z and D, in declaration order.
        /// </summary>
        private struct NativePlane(double x, double y, double z, double d)
        {
            public double X = x;
            public double Y = y;
            public double Z = z;
            public double D = d;
        }

        /// <summary>
        /// Minimum corner, then maximum corner, each as X, Y, Z.
        /// </summary>
        private struct NativeBox(
            double minX,
            double minY,
            double minZ,
            double maxX,
            double maxY,
            double maxZ)
        {
            public double MinX = minX;
            public double MinY = minY;
            public double MinZ = minZ;
            public double MaxX = maxX;
            public double MaxY = maxY;
            public double MaxZ = maxZ;
        }

        [SuppressMessage("Style", "IDE1006:Los nombres de los estilos deben comenzar en mayúsculas", Justification = "Matches the NavLib C field name.")]
        private struct NativeFrustum(
            double left,
            double right,
            double bottom,
            double top,
            double near,
            double far)
        {
            /// <summary>
            /// The order left, right, bottom, top, near, far is the memory order of the frustum
            /// payload.
            /// </summary>
            public double Left = left;
            public double Right = right;
            public double Bottom = bottom;
            public double Top = top;
            public double Near = near;
            public double Far = far;
        }

        /// <summary>
        /// One element of the array built by BuildAccessors: a UTF-8 name, get and set function
        /// pointers (zero when not supported), and the GCHandle value given back to each callback.
        /// </summary>
        private struct NavLibAccessor
        {
            public nint Name;
            public nint Get;
            public nint Set;
            public ulong Parameter;
        }

        /// <summary>
        /// Size is filled with Marshal.SizeOf of this struct, so it counts any padding that default
        /// sequential marshaling puts around the byte field.
        /// </summary>
        private struct NavLibCreateOptions
        {
            public uint Size;
            public byte MultiThreaded;
            public int Options;
        }

        /// <summary>
        /// The native exports and both callbacks use Cdecl and return a long status, which is
        /// compared against ResultOk.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long NlCreateDelegate(out ulong handle, nint applicationName, nint accessors, nuint accessorCount, ref NavLibCreateOptions options);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long NlCloseDelegate(ulong handle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long NlWriteValueDelegate(ulong handle, nint propertyName, ref NativeValue value);

        /// <summary>
        /// Get and set share one shape: the accessor parameter, a UTF-8 property name pointer and a
        /// pointer to a value block.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long GetPropertyDelegate(ulong parameter, nint propertyName, nint value);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long SetPropertyDelegate(ulong parameter, nint propertyName, nint value);
    }
}
