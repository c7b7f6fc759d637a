using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Teltazo.SolidsSharp.Core;

/// <summary>
/// Windows GDI/User resource diagnostics.
///
/// These counts are process-level Windows resource counts, not SolidsSharp-managed
/// object counts. They matter on Windows because WinForms, GDI/GDI+, Direct2D,
/// DirectWrite, message pumps, and native interop all participate in the same
/// process resource budget. Avoiding GDI/GDI+ in runtime geometry/display paths
/// does not prevent other Windows subsystems from using USER/GDI handles.
/// </summary>
public static class WindowsResourceDiagnostics
{
    private const int GdiObjects = 0;
    private const int UserObjects = 1;

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern int GetGuiResources(IntPtr processHandle, int resourceType);

    /// <summary>
    /// This does nothing on platforms other than Windows.
    /// </summary>
    public static void PrintGdiAndUserHandleCounts(string displayString)
    {
        if (!OperatingSystem.IsWindows())
            return;

        using var process = Process.GetCurrentProcess();

        // GetGuiResources returns 0 on failure, so a count of zero can also mean the query failed.
        int gdi = GetGuiResources(process.Handle, GdiObjects);
        int user = GetGuiResources(process.Handle, UserObjects);

        IwAssert.Message(
            $"{displayString} GDI handles = {gdi}  User Handles = {user}");
    }
}
