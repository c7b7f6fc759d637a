/*
 * Watches for a Windows common file dialog owned by an Avalonia window and, if it opens larger
 * than most of the monitor's work area or outside it, resizes and re-centres it once. Start
 * creates an instance only on Windows with an HWND handle, and the constructor starts a 100 ms
 * dispatcher timer. Each ObservePicker tick finds a visible dialog owned by that window in this
 * process and waits until its handle and rectangle stay unchanged for at least 200 ms. Recover
 * then asks GetInitialBounds for a target and queues an asynchronous SetWindowPos, and the next
 * tick logs the outcome. Failures, a no-op recovery and a 30 second timeout all end in Dispose,
 * which stops the timer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

internal sealed class WindowsFilePickerSizing : IDisposable
	{
	/// <summary>
	/// Win32 values passed to GetWindow, MonitorFromWindow and SetWindowPos respectively.
	/// </summary>
	const uint OwnerWindow = 4;
	const uint NearestMonitor = 2;
	const uint NoZOrder = 0x0000_0004;
	const uint NoActivate = 0x0000_0010;
	const uint NoOwnerZOrder = 0x0000_0200;
	const uint AsyncWindowPosition = 0x0000_4000;

	readonly IntPtr owner;
	/// <summary>
	/// Start time for the 30 second limit in ObservePicker.
	/// </summary>
	readonly long started = Environment.TickCount64;
	readonly DispatcherTimer timer;
	/// <summary>
	/// Dialog seen on the previous tick and its rectangle, compared each tick to detect when the
	/// window has stopped moving.
	/// </summary>
	IntPtr candidate;
	PixelRect candidateBounds;
	long stableSince;
	/// <summary>
	/// Set once SetWindowPos has queued a resize, so the following tick only logs the result and
	/// disposes.
	/// </summary>
	bool awaitingResize;
	bool disposed;

	[DllImport("user32.dll", EntryPoint="EnumWindows")]
	static extern bool EnumWindows(EnumWindowCallback callback, IntPtr parameter);
	[DllImport("user32.dll", EntryPoint="GetWindow")]
	static extern IntPtr GetWindow(IntPtr hwnd, uint command);
	[DllImport("user32.dll", EntryPoint="GetWindowThreadProcessId")]
	static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
	[DllImport("user32.dll", EntryPoint="GetClassName", CharSet=CharSet.Unicode)]
	static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);
	[DllImport("user32.dll", EntryPoint="FindWindowEx", CharSet=CharSet.Unicode)]
	static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);
	[DllImport("user32.dll", EntryPoint="IsWindowVisible")]
	static extern bool IsWindowVisible(IntPtr hwnd);
	[DllImport("user32.dll", EntryPoint="IsZoomed")]
	static extern bool IsZoomed(IntPtr hwnd);
	[DllImport("user32.dll", EntryPoint="GetWindowRect")]
	static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);
	[DllImport("user32.dll", EntryPoint="MonitorFromWindow")]
	static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
	[DllImport("user32.dll", EntryPoint="GetMonitorInfo", CharSet=CharSet.Unicode)]
	static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
	[DllImport("user32.dll", EntryPoint="GetDpiForWindow")]
	static extern uint GetDpiForWindow(IntPtr hwnd);
	[DllImport("user32.dll", EntryPoint="SetWindowPos", SetLastError=true)]
	static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

	WindowsFilePickerSizing(IntPtr owner)
	{
		this.owner = owner;
		timer = new DispatcherTimer(DispatcherPriority.Normal){Interval=TimeSpan.FromMilliseconds(100)};
		timer.Tick += ObservePicker;
		timer.Start();
		DocumentFileDiagnostics.Write("picker-size-start", detail:$"owner={owner:X} process={Environment.ProcessId}");
	}

	internal static WindowsFilePickerSizing? Start(Window window)
	{
		if (!OperatingSystem.IsWindows())
			return null;
		// The timer and all fields are used only on the UI thread.
		Dispatcher.UIThread.VerifyAccess();
		IPlatformHandle? handle = window.TryGetPlatformHandle();
		// Only a non-zero HWND can be matched against the dialog's owner.
		if (handle?.HandleDescriptor!="HWND" || handle.Handle==0)
			{
			DocumentFileDiagnostics.Write("picker-size-skipped", detail:"platform="+handle?.HandleDescriptor);
			return null;
			}
		return new(handle.Handle);
	}

	void ObservePicker(object? sender, EventArgs args)
	{
		try
		{
		if (disposed)
			return;
		if (Environment.TickCount64-started>30_000)
			{
			DocumentFileDiagnostics.Write("picker-size-timeout", detail:$"owner={owner:X}");
			Dispose();
			return;
			}
		if (awaitingResize)
			{
			// The dialog may have closed before this tick, so it is checked again before its
			// rectangle is read and logged.
			if (IsOwnedFilePicker(candidate) && GetWindowRect(candidate, out NativeRect actual))
				DocumentFileDiagnostics.Write("picker-size-result", detail:$"actual={actual.ToPixelRect()}");
			Dispose();
			return;
			}
		IntPtr dialog = 0;
		// Returning false stops enumeration at the first visible owned picker found.
		EnumWindows((hwnd, _) =>
			{
			if (!IsOwnedFilePicker(hwnd) || !IsWindowVisible(hwnd))
				return true;
			dialog = hwnd;
			return false;
			}, 0);
		// This out variable shadows the field, which is why the field is written through this
		// below.
		if (dialog==0 || !GetWindowRect(dialog, out NativeRect candidateBounds))
			return;
		PixelRect bounds = candidateBounds.ToPixelRect();
		// Any change in handle or rectangle restarts the 200 ms stability window, so a dialog
		// still being laid out is not resized.
		if (candidate!=dialog || this.candidateBounds!=bounds)
			{
			candidate = dialog;
			this.candidateBounds = bounds;
			stableSince = Environment.TickCount64;
			return;
			}
		if (Environment.TickCount64-stableSince>=200)
			Recover(dialog);
		}
		catch (Exception e)
		{
		DocumentFileDiagnostics.Write("picker-size-observation-failed", error:e);
		Dispose();
		}
	}

	bool IsOwnedFilePicker(IntPtr dialog)
	{
		// The dialog must be owned by the watched window and belong to this process.
		if (dialog==0 || GetWindow(dialog, OwnerWindow)!=owner)
			return false;
		GetWindowThreadProcessId(dialog, out uint processId);
		if (processId!=Environment.ProcessId)
			return false;
		var className = new StringBuilder(32);
		GetClassName(dialog, className, className.Capacity);
		// Requires the standard dialog class plus a child window of class DUIViewWndClassName.
		return className.ToString()=="#32770" && FindWindowEx(dialog, 0, "DUIViewWndClassName", null)!=0;
	}

	void Recover(IntPtr dialog)
	{
		if (disposed)
			return;
		// The dialog may have closed or been hidden since the last tick.
		if (!IsOwnedFilePicker(dialog) || !IsWindowVisible(dialog))
			return;
		try
		{
		if (IsZoomed(dialog))
			{
			DocumentFileDiagnostics.Write("picker-size-skipped", detail:"maximized");
			return;
			}
		if (!GetWindowRect(dialog, out NativeRect actualBounds) || !GetWindowRect(owner, out NativeRect ownerBounds))
			return;
		var info = new MonitorInfo{Size=Marshal.SizeOf<MonitorInfo>()};
		if (!GetMonitorInfo(MonitorFromWindow(owner, NearestMonitor), ref info))
			return;
		PixelRect bounds = actualBounds.ToPixelRect();
		// DPI 96 gives scaling 1, and 144 gives 1.5.
		PixelRect initial = GetInitialBounds(bounds, ownerBounds.ToPixelRect(), info.Work.ToPixelRect(), GetDpiForWindow(owner)/96.0);
		if (initial==bounds)
			{
			DocumentFileDiagnostics.Write("picker-size-unchanged", detail:$"bounds={bounds}");
			return;
			}
		bool queued = SetWindowPos(dialog, 0, initial.X, initial.Y, initial.Width, initial.Height, NoZOrder | NoActivate | NoOwnerZOrder | AsyncWindowPosition);
		DocumentFileDiagnostics.Write("picker-size-recovery", detail:$"from={bounds} to={initial} queued={queued} win32={(queued ? 0 : Marshal.GetLastWin32Error())}");
		// Only a queued move keeps the timer alive; every other path is disposed by the finally
		// block.
		awaitingResize = queued;
		return;
		}
		catch (Exception e)
		{
		DocumentFileDiagnostics.Write("picker-size-recovery-failed", error:e);
		return;
		}
		finally
		{
		if (!awaitingResize)
			Dispose();
		}
	}

	/// <summary>
	/// Returns current unchanged unless it is wider or taller than 90% of the work area or extends
	/// more than 8 scaled pixels past it. Example: work area 0,0 1920x1040 at scaling 1.5, current
	/// 1800x1000, owner 100,50 1600x900. Width 1800 &gt; 1728 gives min(1500, 1632) = 1500, and
	/// height 1000 &gt; 936 gives min(1080, 884) = 884. The result centred on the owner is (150,
	/// 58, 1500, 884).
	/// </summary>
	internal static PixelRect GetInitialBounds(PixelRect current, PixelRect ownerBounds, PixelRect workArea, double scaling)
	{
	if (current.Width<=0 || current.Height<=0 || workArea.Width<=0 || workArea.Height<=0)
		return current;
	if (!double.IsFinite(scaling) || scaling<=0)
		scaling = 1;
	bool unusableWidth = current.Width>workArea.Width*0.9;
	bool unusableHeight = current.Height>workArea.Height*0.9;
	int tolerance = (int)Math.Ceiling(8*scaling);
	bool extendsOutsideWorkArea = current.X < workArea.X-tolerance || current.Y < workArea.Y-tolerance || current.Right > workArea.Right+tolerance || current.Bottom > workArea.Bottom+tolerance;
	if (!unusableWidth && !unusableHeight && !extendsOutsideWorkArea)
		return current;
	int width = unusableWidth ? Math.Max(1, (int)Math.Min(1000*scaling, workArea.Width*0.85)) : current.Width;
	int height = unusableHeight ? Math.Max(1, (int)Math.Min(720*scaling, workArea.Height*0.85)) : current.Height;
	// A kept width is at most 90% of the work area, so the clamp range is never inverted.
	int x = Math.Clamp(ownerBounds.X+(ownerBounds.Width-width)/2, workArea.X, workArea.Right-width);
	int y = Math.Clamp(ownerBounds.Y+(ownerBounds.Height-height)/2, workArea.Y, workArea.Bottom-height);
	return new PixelRect(x, y, width, height);
	}

	delegate bool EnumWindowCallback(IntPtr hwnd, IntPtr parameter);

	struct NativeRect
		{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;

		/// <summary>
		/// Win32 rectangles store right and bottom edges, converted here to width and height.
		/// </summary>
		public PixelRect ToPixelRect() => new(Left, Top, Right-Left, Bottom-Top);
		}

	struct MonitorInfo
		{
		/// <summary>
		/// Must be set to the struct size before GetMonitorInfo is called.
		/// </summary>
		public int Size;
		public NativeRect Monitor;
		public NativeRect Work;
		public uint Flags;
		}

	public void Dispose()
	{
		// Safe to call repeatedly from the timeout, failure and recovery paths.
		if (disposed) return;
		disposed = true;
		timer.Stop();
		timer.Tick -= ObservePicker;
	}
	}
