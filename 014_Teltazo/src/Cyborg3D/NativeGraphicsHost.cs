using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Threading;
using Teltazo.OpenGL;
using Teltazo.VPGATopLevelObjects;


namespace Teltazo.Cyborg3D
{
    /// <summary>
    /// Embeds the native window the Vulkan viewport presents to (an HWND on Windows, an NSView on
    /// macOS) and hands its surface to Graphics. Other platforms have no viewport surface: the host
    /// keeps the plain child window Avalonia makes, is ready once the first layout is done, and the
    /// viewport stays empty while its frames still run (commands evaluate, display caches are built)
    /// and its pointer input reaches the commands. That branch (Linux) is the renderer's stand-in:
    /// the Vulkan renderer and its compiled shaders are not in this source, and commands, panels
    /// and files work without a picture.
    /// </summary>
    public class NativeGraphicsHost : NativeControlHost, IDisposable, ICustomHitTest
    {
        private INativeViewport? viewport;
        private bool layoutDone;
        private bool repaintQueued;
        private bool disposed;

        /// <summary>The pointer of the last viewport pointer event, used for capture.</summary>
        public IPointer? ActivePointer { get; set; }

        /// <summary>
        /// True once the first layout is done and, where the platform has a viewport surface, once
        /// the native surface exists and the backend is up.
        /// </summary>
        public bool IsReady => !disposed && layoutDone &&
            (viewport != null ? Graphics.Vulkan != null : !OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS());

        public int PixelWidth => Math.Max(1, (int)Math.Round(Bounds.Width * Scaling));
        public int PixelHeight => Math.Max(1, (int)Math.Round(Bounds.Height * Scaling));

        private double Scaling => TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;

        public NativeGraphicsHost()
        {
            Focusable = true;
        }

        protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
        {
            if (OperatingSystem.IsWindows())
                viewport = new Win32NativeViewport(this, parent, PixelWidth, PixelHeight);
            else if (OperatingSystem.IsMacOS())
                viewport = new MacNativeViewport(PixelWidth, PixelHeight, Scaling);
            else
                return base.CreateNativeControlCore(parent);
            Graphics.InitializeVulkan(viewport.Surface);
            QueueRepaint();
            return viewport.Handle;
        }

        protected override void DestroyNativeControlCore(IPlatformHandle control)
        {
            if (viewport == null)
            {
                base.DestroyNativeControlCore(control);
                return;
            }
            viewport.Dispose();
            viewport = null;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size size = base.ArrangeOverride(finalSize);
            viewport?.Resize(Math.Max(1, (int)Math.Round(size.Width * Scaling)), Math.Max(1, (int)Math.Round(size.Height * Scaling)), Scaling);
            QueueRepaint();
            return size;
        }

        /// <summary>Called once the main window's first layout is done; rendering waits for it.</summary>
        public void ResumeAfterInitialLayout()
        {
            layoutDone = true;
            QueueRepaint();
        }

        /// <summary>Asks for one repaint of all views; requests made before it runs are merged.</summary>
        public void QueueRepaint()
        {
            if (repaintQueued || disposed) return;
            repaintQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                if (!repaintQueued) return;
                repaintQueued = false;
                if (IsReady) Global.RepaintAllViews();
            }, DispatcherPriority.Render);
        }

        /// <summary>Brings the native surface to the current size before a frame is drawn.</summary>
        public void OnStartRender()
        {
            viewport?.Resize(PixelWidth, PixelHeight, Scaling);
        }

        /// <summary>A finished frame satisfies any repaint still waiting.</summary>
        public void OnEndRender()
        {
            repaintQueued = false;
        }

        /// <summary>The host draws nothing itself, so it is hit wherever it lies.</summary>
        public bool HitTest(Point point) => new Rect(Bounds.Size).Contains(point);

        public void CapturePointer() => ActivePointer?.Capture(this);

        public void ReleasePointer()
        {
            if (ActivePointer?.Captured == this) ActivePointer.Capture(null);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            viewport?.Dispose();
            viewport = null;
        }
    }
}
