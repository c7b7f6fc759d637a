/*
 * Holds the serializable data for UI customization. CustomizationOfContext groups the toolbars,
 * context menus and keyboard shortcuts of one CustomizationUIContextType, and
 * CustomToolBarDefinition describes a single toolbar's commands, docking and floating position.
 * Copy constructors allocate fresh outer collections for the copy.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using Avalonia.Controls;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
/// <summary>
/// Customization of a context, primiarily keyboard shortcuts and tool bars, but eventually context menus too
/// NOTE: Serializable() most likely do not need this attribute if we do the explicit serialization as
/// in CustomizeUI.SaveCustomizationData/LoadCustomizationData.
/// </summary>
/// 
	[Serializable()]
		public class CustomizationOfContext
	{
		/// <summary>
		/// Excluded from both XML and binary serialization and never set by any constructor, so it
		/// is null until assigned elsewhere, including on copies.
		/// </summary>
		[XmlIgnore]
		[NonSerialized]
		public Dictionary<string,string> KeyboardShortCutMap;

		/// <summary>
		/// This parameterless form, which XmlSerializer requires, defaults to the global context
		/// with empty collections.
		/// </summary>
		public CustomizationOfContext()
			: this(CustomizationUIContextType.GlobalContext)
		{
		}

		public CustomizationOfContext(CustomizationUIContextType context)
		{
			Context = context;
			ToolBars = new IwTArray<IwTArray<string>>();
			ContextMenus = new IwTArray<IwTArray<string>>();
			KeyboardShortCuts = new IwTArray<KeyBoardShortcutCommand>();
		}

		public CustomizationOfContext(CustomizationOfContext original)
		{
			Context = original.Context;
			ToolBars = new IwTArray<IwTArray<string>>();
			ContextMenus = new IwTArray<IwTArray<string>>();
			KeyboardShortCuts = new IwTArray<KeyBoardShortcutCommand>();

			// Each toolbar and context menu entry is rebuilt as a new IwTArray, and each shortcut
			// goes through its copy constructor; KeyboardShortCutMap is not carried over.
			foreach(IwTArray<string> kVal in original.ToolBars)
			{
				var toolbar = new IwTArray<string>(kVal);
				ToolBars.Add(toolbar);
			}

			foreach(IwTArray<string> kVal in original.ContextMenus)
			{
				var contextmenu = new IwTArray<string>(kVal);
				ContextMenus.Add(contextmenu);
			}

			foreach(KeyBoardShortcutCommand kBoardKey in original.KeyboardShortCuts)
			{
				KeyboardShortCuts.Add(new KeyBoardShortcutCommand(kBoardKey));
			}
		}
        public CustomizationUIContextType Context { get; set; }
		public IwTArray<IwTArray<string>> ToolBars { get; set; }
        public IwTArray<IwTArray<string>> ContextMenus { get; set; }
        public IwTArray<KeyBoardShortcutCommand> KeyboardShortCuts { get; set; }
	}

	[Serializable()]
	public class CustomToolBarDefinition
	{
		/// <summary>
		/// Each new instance gets a fresh GUID in N format, 32 hex digits without hyphens; the copy
		/// constructor keeps the original's Id.
		/// </summary>
		public string Id { get; set; } = Guid.NewGuid().ToString("N");
		public string Title { get; set; } = "New Toolbar";
		public List<string> CommandNames { get; set; } = new List<string>();
		public bool IsVisible { get; set; } = true;
		public Dock Placement { get; set; } = Dock.Top;
		public int LineIndex { get; set; }
		public int SortOrder { get; set; }
		public double Offset { get; set; }
		public bool IsFloating { get; set; }
		public double FloatingLeft { get; set; }
		public double FloatingTop { get; set; }

		public CustomToolBarDefinition()
		{
		}

		public CustomToolBarDefinition(CustomToolBarDefinition original)
		{
			Id = original.Id;
			Title = original.Title;
			// A null command list becomes empty, and a non-null one is copied into a new List, so
			// the copy never shares it.
			CommandNames = original.CommandNames == null ? new List<string>() : new List<string>(original.CommandNames);
			IsVisible = original.IsVisible;
			Placement = original.Placement;
			LineIndex = original.LineIndex;
			SortOrder = original.SortOrder;
			Offset = original.Offset;
			IsFloating = original.IsFloating;
			FloatingLeft = original.FloatingLeft;
			FloatingTop = original.FloatingTop;
		}
	}
}
