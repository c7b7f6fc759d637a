/*
 * Hosts Vulkan output on macOS in an Objective-C NSView subclass that is built and registered at
 * runtime, and whose backing layer is a CAMetalLayer. GetViewClass registers that subclass on
 * first use and caches it. The constructor then creates the view, turns on layer backing and wraps
 * the layer in a MetalVulkanSurfaceProvider. Resize keeps the layer's contents scale and drawable
 * size in step with the host's pixel size. DescribeNativeLayout reports the native geometry for
 * diagnostics. Dispose detaches and releases the view, and every entry point must run on the
 * Avalonia UI thread.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using Teltazo.OpenGL;

namespace Teltazo.Cyborg3D
{
    /// <summary>
    /// Creates a CAMetalLayer-backed AppKit child view.
    /// </summary>
    internal sealed class MacNativeViewport : INativeViewport
    {
        /// <summary>
        /// view is the alloc/init reference to the NSView and layer is its backing CAMetalLayer;
        /// Dispose resets both to zero, so a zero view marks the object as disposed.
        /// </summary>
        private nint view;
        private nint layer;
        private readonly MetalVulkanSurfaceProvider surface;
        /// <summary>
        /// Shared by all instances: viewClass is the registered NSView subclass, and
        /// metalLayerClass is looked up in the same GetViewClass call before any backing layer is
        /// requested.
        /// </summary>
        private static nint viewClass;
        private static nint metalLayerClass;

        /// <summary>
        /// The Objective-C runtime keeps only raw function pointers, so these delegates live in
        /// static fields to stay reachable while the class exists. MakeLayer returns a CAMetalLayer
        /// as the backing layer, Yes answers true for wantsUpdateLayer and isFlipped, UpdateLayer
        /// draws nothing, and HitTest returns nil so this view never claims mouse events.
        /// </summary>
        private static readonly ObjectMethod MakeLayer = (_, _) => Send(metalLayerClass, Selector("layer"));
        private static readonly BoolMethod Yes = (_, _) => 1;
        private static readonly VoidMethod UpdateLayer = (_, _) => { };
        private static readonly HitTestMethod HitTest = (_, _, _) => IntPtr.Zero;

        private const string ObjC = "/usr/lib/libobjc.A.dylib";
        [DllImport(ObjC, EntryPoint = "objc_getClass")]
        private static extern nint GetClass(string name);
        [DllImport(ObjC, EntryPoint = "sel_registerName")]
        private static extern nint Selector(string name);
        [DllImport(ObjC, EntryPoint = "objc_allocateClassPair")]
        private static extern nint AllocateClass(nint parent, string name, nuint extraBytes);
        [DllImport(ObjC, EntryPoint = "objc_registerClassPair")]
        private static extern void RegisterClass(nint type);
        [DllImport(ObjC, EntryPoint = "objc_disposeClassPair")]
        private static extern void DisposeClass(nint type);

        [DllImport(ObjC, EntryPoint = "class_addMethod")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool ClassAddMethod(nint type, nint selector, nint implementation, string types);

        /// <summary>
        /// Each objc_msgSend binding fixes one argument and return shape, and the overload used
        /// must match the real signature of the selector sent.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern nint Send(nint target, nint selector);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern void SendBool(nint target, nint selector, byte value);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern void SendDouble(nint target, nint selector, double value);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern void SendSize(nint target, nint selector, NativeSize size);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern NativeSize GetSize(nint target, nint selector);

        /// <summary>
        /// On x64 a 32-byte rect is returned through a hidden pointer by objc_msgSend_stret, while
        /// on arm64 plain objc_msgSend returns it directly; ReadRect picks the one that fits.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern NativeRect GetRectArm(nint target, nint selector);
        [DllImport(ObjC, EntryPoint = "objc_msgSend_stret")]
        private static extern void GetRectIntel(out NativeRect result, nint target, nint selector);

        public IPlatformHandle Handle => new PlatformHandle(view, "NSView");
        public IVulkanSurfaceProvider Surface => surface;

        /// <summary>
        /// Width and height are in pixels, but the NSView frame is set in points, so 1600x1200
        /// pixels at scale 2.0 gives an 800x600 frame.
        /// </summary>
        public MacNativeViewport(int width, int height, double scale)
        {
            if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException();
            Dispatcher.UIThread.VerifyAccess();
            view = Send(Send(GetViewClass(), Selector("alloc")), Selector("init"));
            if (view == 0) throw new InvalidOperationException("Could not create the Mac viewport NSView.");
            try
            {
                SendSize(view, Selector("setFrameSize:"), new NativeSize(width / scale, height / scale));
                // Turning on layer backing is what makes AppKit call makeBackingLayer, so the
                // layer read next is the CAMetalLayer.
                SendBool(view, Selector("setWantsLayer:"), 1);
                layer = Send(view, Selector("layer"));
                if (layer == 0) throw new InvalidOperationException("The Mac viewport did not create a CAMetalLayer.");
                // Keep the contained Vulkan layer clipped to the view bounds.
                SendBool(layer, Selector("setMasksToBounds:"), 1);
                surface = new MetalVulkanSurfaceProvider(layer, width, height);
                // Sets the layer's contents scale and drawable size from the same numbers the
                // surface was created with.
                Resize(width, height, scale);
            }
            catch
            {
                // On failure the alloc/init reference is released and view is cleared, so a
                // half-built object holds no native view.
                Send(view, Selector("release"));
                view = 0;
                throw;
            }
        }

        /// <summary>
        /// Clipping is reapplied to the parent's layer on every resize because the view may gain a
        /// superview only after construction. The drawable size is in pixels, and the contents
        /// scale maps those pixels to points.
        /// </summary>
        public void Resize(int pixelWidth, int pixelHeight, double renderScaling)
        {
            Dispatcher.UIThread.VerifyAccess();
            nint parent = Send(view, Selector("superview"));
            if (parent != 0)
            {
                nint parentLayer = Send(parent, Selector("layer"));
                if (parentLayer != 0) SendBool(parentLayer, Selector("setMasksToBounds:"), 1);
            }
            surface.UpdatePixelSize(pixelWidth, pixelHeight);
            SendDouble(layer, Selector("setContentsScale:"), renderScaling);
            SendSize(layer, Selector("setDrawableSize:"), new NativeSize(pixelWidth, pixelHeight));
        }

        /// <summary>
        /// Produces one line holding the parent frame, this view's frame and the layer bounds in
        /// points, plus the drawable size in pixels. The parent frame reads "detached" when there
        /// is no superview.
        /// </summary>
        internal string DescribeNativeLayout()
        {
            Dispatcher.UIThread.VerifyAccess();
            nint parent = Send(view, Selector("superview"));
            NativeSize drawable = GetSize(layer, Selector("drawableSize"));
            string parentFrame = parent == 0 ? "detached" : ReadRect(parent, "frame").ToString();
            return $"nativeRootPoints={parentFrame} " +
                   $"nativeChildPoints={ReadRect(view, "frame")} " +
                   $"metalBounds={ReadRect(layer, "bounds")} " +
                   $"drawablePixels={drawable.Width:G6}x{drawable.Height:G6}";
        }

        private static NativeRect ReadRect(nint target, string name)
        {
            if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture ==
                System.Runtime.InteropServices.Architecture.X64)
            {
                GetRectIntel(out NativeRect result, target, Selector(name));
                return result;
            }
            return GetRectArm(target, Selector(name));
        }

        public void SetCursor(Cursor cursor) { }

        /// <summary>
        /// Repeat calls return at once because view is cleared. The surface is invalidated before
        /// the view leaves its superview and its reference is released.
        /// </summary>
        public void Dispose()
        {
            Dispatcher.UIThread.VerifyAccess();
            if (view == 0) return;
            surface.Invalidate();
            Send(view, Selector("removeFromSuperview"));
            Send(view, Selector("release"));
            view = layer = 0;
        }

        /// <summary>
        /// A class name can be registered only once per process, so the result is cached in
        /// viewClass and later calls reuse it. AppKit and QuartzCore are loaded first so their
        /// classes can be found by name. If adding any method fails, the unregistered class pair is
        /// disposed.
        /// </summary>
        private static nint GetViewClass()
        {
            if (viewClass != 0) return viewClass;
            NativeLibrary.Load("/System/Library/Frameworks/AppKit.framework/AppKit");
            NativeLibrary.Load("/System/Library/Frameworks/QuartzCore.framework/QuartzCore");
            metalLayerClass = GetClass("CAMetalLayer");
            nint parent = GetClass("NSView");
            if (metalLayerClass == 0 || parent == 0) throw new NotSupportedException("AppKit or CAMetalLayer is unavailable.");
            nint type = AllocateClass(parent, "TeltazoVulkanViewportView", 0);
            if (type == 0) throw new InvalidOperationException("Could not register the Mac viewport class.");
            try
            {
                AddMethod(type, "makeBackingLayer", MakeLayer, "@@:");
                AddMethod(type, "wantsUpdateLayer", Yes, "c@:");
                AddMethod(type, "isFlipped", Yes, "c@:");
                AddMethod(type, "updateLayer", UpdateLayer, "v@:");
                // The CGPoint argument is declared as NativeSize, which has the same two-double
                // layout.
                AddMethod(type, "hitTest:", HitTest, "@@:{CGPoint=dd}");
            }
            catch
            {
                DisposeClass(type);
                throw;
            }
            RegisterClass(type);
            viewClass = type;
            return viewClass;
        }

        private static void AddMethod(nint type, string name, Delegate implementation, string encoding)
        {
            if (!ClassAddMethod(type, Selector(name), Marshal.GetFunctionPointerForDelegate(implementation), encoding))
                throw new InvalidOperationException("Could not register NSView method " + name + ".");
        }

        /// <summary>
        /// Same layout as CGSize, two doubles.
        /// </summary>
        private readonly struct NativeSize
        {
            public readonly double Width;
            public readonly double Height;
            public NativeSize(double width, double height) => (Width, Height) = (width, height);
        }

        /// <summary>
        /// Same layout as CGRect: the origin X and Y, then Width and Height.
        /// </summary>
        private readonly struct NativeRect
        {
            public readonly double X;
            public readonly double Y;
            public readonly double Width;
            public readonly double Height;

            public override string ToString() =>
                FormattableString.Invariant($"{X:G6},{Y:G6},{Width:G6},{Height:G6}");
        }

        /// <summary>
        /// Signatures for the Objective-C method bodies; each receives self and the selector first.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint ObjectMethod(nint self, nint selector);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate byte BoolMethod(nint self, nint selector);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void VoidMethod(nint self, nint selector);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint HitTestMethod(nint self, nint selector, NativeSize point);
    }
}
