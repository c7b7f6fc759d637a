using System;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia.Controls;

namespace Teltazo.Cyborg3D
{
	/// <summary>
	/// Keeps the workspace's core windows in place around a docking layout restore: the graphics
	/// document, the edit panel and the scene and material viewers must be open, with the tool
	/// windows docked rather than hosted as documents. A layout is saved only once a restore has
	/// finished and these windows are in place, so a half-built workspace never replaces a good
	/// layout file.
	/// </summary>
	public static class DockingLayoutRecovery
	{
		/// <summary>
		/// Puts back what a restored layout left out and reports each step through log; returns
		/// whether anything had to change. The edit panel goes to the left and the scene viewer to
		/// the right, as the workspace first places them, and the material viewer joins the scene
		/// viewer's container.
		/// </summary>
		public static bool Repair(DockSite dockSite, DocumentWindow graphics, ToolWindow editPanel,
			ToolWindow objectViewer, ToolWindow materialViewer, Action<string> log)
		{
			if (dockSite == null) return false;
			bool repaired = false;
			if (graphics != null && !graphics.IsOpen) {
				graphics.Open();
				repaired = true;
				log?.Invoke("Reopened the graphics window.");
			}
			repaired |= DockTool(dockSite, editPanel, Dock.Left, "edit panel", log);
			repaired |= DockTool(dockSite, objectViewer, Dock.Right, "scene viewer", log);
			if (materialViewer != null && (!materialViewer.IsOpen || materialViewer.State == DockingWindowState.Document)) {
				if (objectViewer?.ParentContainer != null) materialViewer.Attach(objectViewer);
				else materialViewer.Dock(dockSite, Dock.Right);
				repaired = true;
				log?.Invoke("Placed the material viewer beside the scene viewer.");
			}
			return repaired;
		}

		/// <summary>
		/// True when a restore has marked the layout ready, the layout handling is registered and
		/// every core window belongs to the dock site and is open.
		/// </summary>
		public static bool CanSave(bool ready, DockSite dockSite, DocumentWindow graphics, ToolWindow editPanel,
			ToolWindow objectViewer, ToolWindow materialViewer)
		{
			return ready && DockingLayoutTrust.IsRegistered && dockSite != null &&
				graphics != null && graphics.IsOpen && dockSite.DocumentWindows.Contains(graphics) &&
				Placed(dockSite, editPanel) && Placed(dockSite, objectViewer) && Placed(dockSite, materialViewer);
		}

		static bool Placed(DockSite dockSite, ToolWindow window) =>
			window != null && window.IsOpen && dockSite.ToolWindows.Contains(window);

		static bool DockTool(DockSite dockSite, ToolWindow window, Dock side, string name, Action<string> log)
		{
			if (window == null || window.IsOpen && window.State != DockingWindowState.Document) return false;
			window.Dock(dockSite, side);
			log?.Invoke($"Docked the {name} to the {side.ToString().ToLowerInvariant()}.");
			return true;
		}
	}

	/// <summary>
	/// Whether this session's main window has set up its docking layout handling. Until it has, a
	/// layout is neither restored onto nor saved from the dock site (see DockingLayoutRecovery).
	/// </summary>
	public static class DockingLayoutTrust
	{
		public static bool IsRegistered { get; private set; }

		public static void Register() => IsRegistered = true;
	}
}
