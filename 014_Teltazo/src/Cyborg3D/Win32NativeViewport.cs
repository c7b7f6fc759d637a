/*
 * Hosts Vulkan rendering on Windows in a child window of the given parent, made from the system
 * STATIC class, whose window procedure is replaced by ProcessMessage. Mouse messages that reach
 * the child are re-sent to the Avalonia top-level window, with coordinates converted to that
 * window's client space, so capture, views and commands keep working there. Painting is left to
 * Vulkan, and each WM_PAINT only queues a repaint on the owning host. Dispose invalidates the
 * surface, restores the original procedure and destroys the window.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Teltazo.OpenGL;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.Cyborg3D
{
    /// <summary>Creates a real Win32 HWND owned by the Avalonia window and visually clipped by it.</summary>
    internal sealed class Win32NativeViewport : INativeViewport
    {
        /// <summary>
        /// Same layout as the Win32 POINT used by MapWindowPoints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint { public int X, Y; }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate nint WindowProcedure(nint hwnd, uint message, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        private static extern int MapWindowPoints(nint from, nint to, ref NativePoint point, uint count);
        [DllImport("user32.dll")]
        private static extern nint LoadCursor(nint instance, int cursorId);
        [DllImport("user32.dll")]
        private static extern nint SetCursor(nint cursor);
        [DllImport("user32.dll")]
        private static extern nint SetFocus(nint window);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint CreateWindowEx(uint extended, string className, string title, uint style,
            int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
        private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
        [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
        private static extern nint CallWindowProc(nint procedure, nint hwnd, uint message, nint wParam, nint lParam);
        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(nint hwnd);
        [DllImport("user32.dll")]
        private static extern bool ValidateRect(nint hwnd, nint rect);

        /// <summary>
        /// handle is zero once disposed; previousProcedure is the STATIC class procedure that
        /// unhandled messages are passed to.
        /// </summary>
        private nint handle;
        private nint previousProcedure;
        /// <summary>
        /// System cursor chosen by SetCursor. While it is zero, WM_SETCURSOR goes to the default
        /// procedure.
        /// </summary>
        private nint activeNativeCursor;
        /// <summary>
        /// Held in a field because Windows keeps only the function pointer, so the delegate must
        /// stay alive while the window uses it.
        /// </summary>
        private readonly WindowProcedure procedure;
        private readonly NativeGraphicsHost owner;
        private readonly Win32VulkanSurfaceProvider surface;

        public IPlatformHandle Handle => new PlatformHandle(handle, "HWND");
        public IVulkanSurfaceProvider Surface => surface;

        /// <summary>
        /// The window is created at the parent's origin with width by height pixels. If subclassing
        /// or surface creation fails, the window is destroyed before the exception propagates.
        /// </summary>
        public Win32NativeViewport(NativeGraphicsHost owner, IPlatformHandle parent, int width, int height)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("An HWND viewport requires Windows.");
            this.owner = owner;
            procedure = ProcessMessage;
            const uint WS_CHILD = 0x40000000;
            const uint WS_VISIBLE = 0x10000000;
            const uint WS_CLIPCHILDREN = 0x02000000;
            const uint WS_CLIPSIBLINGS = 0x04000000;
            handle = CreateWindowEx(0, "STATIC", "Power Surfacing Vulkan viewport",
                WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS,
                0, 0, width, height, parent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (handle == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                const int GWLP_WNDPROC = -4;
                previousProcedure = SetWindowLongPtr(handle, GWLP_WNDPROC,
                    Marshal.GetFunctionPointerForDelegate(procedure));
                // A zero previous procedure is treated as failure, and the error code is read
                // right after the call.
                if (previousProcedure == IntPtr.Zero)
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                surface = new Win32VulkanSurfaceProvider(handle, width, height);
            }
            catch
            {
                DestroyWindow(handle);
                handle = IntPtr.Zero;
                throw;
            }
        }

        /// <summary>
        /// Only the Vulkan surface's pixel size is updated here; renderScaling is not used on this
        /// platform.
        /// </summary>
        public void Resize(int pixelWidth, int pixelHeight, double renderScaling)
        {
            surface.UpdatePixelSize(pixelWidth, pixelHeight);
        }

        public void Dispose()
        {
            if (handle == IntPtr.Zero) return;
            surface.Invalidate();
            const int GWLP_WNDPROC = -4;
            // The original procedure is put back before destruction, so the destroy messages reach
            // it rather than ProcessMessage.
            if (previousProcedure != IntPtr.Zero) SetWindowLongPtr(handle, GWLP_WNDPROC, previousProcedure);
            DestroyWindow(handle);
            handle = IntPtr.Zero;
        }

        private nint ProcessMessage(nint window, uint message, nint wParam, nint lParam)
        {
            const uint WM_SETCURSOR = 0x0020;
            const uint WM_ERASEBKGND = 0x0014;
            const uint WM_PAINT = 0x000F;
            if (message == 0x0084) return new nint(1); // WM_NCHITTEST: report the whole viewport as client area.
            // Covers the mouse message range. When the owner has no top-level handle, nothing is
            // forwarded and the message takes the normal path below.
            if (message >= 0x0200 && message <= 0x020E)
            {
                // Forward mouse input to the Avalonia window that owns capture, views, and commands.
                TopLevel? top = TopLevel.GetTopLevel(owner);
                nint target = top?.TryGetPlatformHandle()?.Handle ?? nint.Zero;
                if (target != nint.Zero)
                {
                    const uint WM_MOUSEWHEEL = 0x020A;
                    const uint WM_MOUSEHWHEEL = 0x020E;
                    if (message != WM_MOUSEWHEEL && message != WM_MOUSEHWHEEL)
                    {
                        // These messages use client coordinates relative to their HWND;
                        // wheel messages already carry screen coordinates.
                        var point = new NativePoint
                        {
                            X = unchecked((short)lParam.ToInt64()),
                            Y = unchecked((short)(lParam.ToInt64() >> 16))
                        };
                        // lParam carries x in its low and y in its high signed 16-bit word. A
                        // point (10, 20) in a child placed at (100, 50) in the top-level client
                        // area maps to (110, 70) and is packed back as 110 | 70 << 16. The ushort
                        // casts keep negative values as 16-bit words.
                        MapWindowPoints(window, target, ref point, 1);
                        lParam = new nint((ushort)point.X | ((ushort)point.Y << 16));
                    }
                    const uint WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204,
                        WM_MBUTTONDOWN = 0x0207, WM_XBUTTONDOWN = 0x020B;
                    // Button presses move keyboard focus to the top-level window, so keys follow
                    // the click.
                    if (message == WM_LBUTTONDOWN || message == WM_RBUTTONDOWN ||
                        message == WM_MBUTTONDOWN || message == WM_XBUTTONDOWN)
                    {
                        SetFocus(target);
                    }
                    // SendMessage runs the top-level window's handler synchronously, and its
                    // result becomes this message's result.
                    return SendMessage(target, message, wParam, lParam);
                }
            }
            // Returning 1 tells Windows the cursor is already set, so the class cursor does not
            // replace it.
            if (message == WM_SETCURSOR && activeNativeCursor != IntPtr.Zero)
            {
                SetCursor(activeNativeCursor);
                return new nint(1);
            }
            // Reporting the background as erased avoids a GDI fill between Vulkan frames.
            if (message == WM_ERASEBKGND) return new nint(1);
            if (message == WM_PAINT)
            {
                // Validate without GDI painting and let Vulkan present the next frame.
                ValidateRect(window, IntPtr.Zero);
                // A region left invalid would keep WM_PAINT arriving; the owning host is asked to
                // schedule the next frame instead.
                owner.QueueRepaint();
                return IntPtr.Zero;
            }
            return CallWindowProc(previousProcedure, window, message, wParam, lParam);
        }

        /// <summary>
        /// Known cursors map to system cursor ids, and 32512 is used for any other. LoadCursor with
        /// no instance loads the shared system cursor, which is applied at once and again on every
        /// later WM_SETCURSOR. If loading fails, activeNativeCursor becomes zero and default cursor
        /// handling returns.
        /// </summary>
        public void SetCursor(Cursor cursor)
        {
            int cursorId = cursor == Teltazo.VPGATopLevelObjects.Cursors.Cross ? 32515 :
                           cursor == Teltazo.VPGATopLevelObjects.Cursors.Wait ? 32514 :
                           cursor == Teltazo.VPGATopLevelObjects.Cursors.No ? 32648 :
                           cursor == Teltazo.VPGATopLevelObjects.Cursors.Hand ? 32649 :
                           cursor == Teltazo.VPGATopLevelObjects.Cursors.SizeAll ? 32646 :
                           cursor == Teltazo.VPGATopLevelObjects.Cursors.SizeNS ? 32645 : 32512;
            activeNativeCursor = LoadCursor(IntPtr.Zero, cursorId);
            if (activeNativeCursor != IntPtr.Zero) SetCursor(activeNativeCursor);
        }
    }
}
