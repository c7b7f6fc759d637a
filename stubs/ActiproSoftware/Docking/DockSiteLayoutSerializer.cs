// Stand-in for Actipro's Avalonia dock layout serializer (which NuGet doesn't serve here): it saves
// which docking windows of a dock site are open, where (side or document) and in which order, as XML,
// and restores that onto the windows of the same names.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Serialization;

namespace ActiproSoftware.UI.Avalonia.Controls.Docking.Serialization
{
	public enum DockSiteSerializationBehavior
	{
		/// <summary>Tool and document windows.</summary>
		All,
		ToolWindowsOnly,
	}

	public class DockSiteLayoutSerializer : LayoutSerializer<DockSite>
	{
		public DockSiteSerializationBehavior SerializationBehavior { get; set; }

		protected override XElement Save(DockSite dockSite)
		{
			var windows = dockSite.ToolWindows.Cast<DockingWindow>();
			if (SerializationBehavior == DockSiteSerializationBehavior.All)
				windows = windows.Concat(dockSite.DocumentWindows);
			return new XElement("DockSite",
				windows.Where(window => !string.IsNullOrEmpty(window.Name)).Select(window => new XElement("Window",
					new XAttribute("Name", window.Name),
					new XAttribute("IsOpen", window.IsOpen),
					new XAttribute("State", window.State),
					new XAttribute("Side", window.DockSide))));
		}

		protected override void Load(XElement layout, DockSite dockSite)
		{
			if (layout.Name != "DockSite")
				throw new InvalidDataException("The file is not a dock site layout.");
			foreach (var entry in layout.Elements("Window"))
			{
				var name = (string)entry.Attribute("Name");
				var window = dockSite.ToolWindows.Cast<DockingWindow>().Concat(dockSite.DocumentWindows).FirstOrDefault(w => w.Name == name);
				if (window == null)
					continue;
				if (!(bool)entry.Attribute("IsOpen"))
					window.Close();
				else if (window is ToolWindow tool && Enum.Parse<DockingWindowState>((string)entry.Attribute("State")) == DockingWindowState.Docked)
					tool.Dock(dockSite, Enum.Parse<Dock>((string)entry.Attribute("Side")));
				else
					window.Open();
			}
		}
	}
}

namespace ActiproSoftware.UI.Avalonia.Serialization
{
	/// <summary>Saves and loads a layout of T as XML text or file.</summary>
	public abstract class LayoutSerializer<T>
	{
		protected abstract XElement Save(T target);

		protected abstract void Load(XElement layout, T target);

		public string SaveToString(T target) => Save(target).ToString();

		public void SaveToFile(string path, T target) => File.WriteAllText(path, SaveToString(target));

		public void LoadFromString(string layout, T target) => Load(XElement.Parse(layout), target);

		public void LoadFromFile(string path, T target) => LoadFromString(File.ReadAllText(path), target);
	}
}
