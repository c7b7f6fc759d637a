using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using ActiproSoftware.Windows.Controls;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using System.Windows.Input;
using Teltazo.SolidsSharp.Core;
using System.Windows;



namespace Teltazo.WPFCommon
{
	public abstract partial class AbstractUIComponent
	{
		public Dictionary<Type, Teltazo.WPFCommon.WpfGroup> CommandTypeToWpfGroupMap = new Dictionary<Type, WpfGroup>();
		public Dictionary<Type, Teltazo.VPGATopLevelObjects.AbstractTopLevelCommandMode> CommandToTopLevelCommandModeMap = new Dictionary<Type, AbstractTopLevelCommandMode>();
		public Dictionary<Type, Teltazo.VPGATopLevelObjects.AbstractCommandMode> CommandToLowLevelCommandModeMap = new Dictionary<Type, AbstractCommandMode>();

		public abstract Tab CreateTab();

		/// <summary>
		/// Loads the context menu for the given object.
		/// </summary>
		/// <param name="obj">The object which is of the type of a given context menu</param>
		/// <returns>A fully initialized context menu, or null if the object is not associated with a context menu.</returns>
		public abstract ContextMenu LoadContextMenu(object obj);

		/// <summary>
		/// Finds the WpfGroup registered for the type of the given object.
		/// </summary>
		/// <param name="obj">an instance of a class deriving from AbstractCommand</param>
		/// <returns>The corresponding WpfGroup, or null if there is no group for the type of the passed in object.</returns>
		public static WpfGroup GetUIGroup(object obj)
		{
			if(obj == null)
			{
				return null;
			}
			Type objType = obj.GetType();
			foreach (AbstractComponent ac in AbstractComponent.RegisteredComponents)
			{
				foreach (AbstractUIComponent uc in ac.UIComponents)
				{
					// The match is on the exact runtime type, so a subclass of a mapped command
					// type gets no group. A null entry is skipped and the search continues.
					if (uc.CommandTypeToWpfGroupMap.ContainsKey(objType))
					{
						WpfGroup group = uc.CommandTypeToWpfGroupMap[obj.GetType()];
						if (group != null)
						{
							return group;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Each UI component is asked in order, with obj passed through unchanged. The first
		/// non-null menu is returned, and the result is null when none claims the object.
		/// </summary>
		public static ContextMenu GetContextMenu(object obj)
		{
			foreach (AbstractComponent ac in AbstractComponent.RegisteredComponents)
			{
				foreach (AbstractUIComponent uc in ac.UIComponents)
				{
					ContextMenu ctxMenu = uc.LoadContextMenu(obj);
					if (ctxMenu != null)
					{
						return ctxMenu;
					}
				}
			}
			return null;
		}

		public abstract void SetEditingObject(object editObject);

		/// <summary>
		/// Sets the Editing/Default mode based on the object passed in
		/// </summary>
		/// <param name="obj">The object that is being edited</param>
		public static void SetEditObject(object obj)
		{
			// Every UI component receives the object, unlike the lookups that stop at the first
			// match.
			foreach (AbstractComponent comp in AbstractComponent.RegisteredComponents)
			{
				foreach (AbstractUIComponent uc in comp.UIComponents)
				{
					uc.SetEditingObject(obj);
				}
			}
		}

		/// <summary>
		/// The selection is broadcast to every UI component. The base SetSelectedObjects ignores it
		/// unless overridden.
		/// </summary>
		public static void SetCurrentSelectedObjects(IwTArray<GraphicObject> selectedObjects)
		{
			foreach (AbstractComponent ac in AbstractComponent.RegisteredComponents)
			{
				foreach (AbstractUIComponent uc in ac.UIComponents)
				{
					uc.SetSelectedObjects(selectedObjects);
				}
			}
		}

		public abstract void InitializeComponent(System.Windows.Input.CommandBindingCollection commandBindings, bool initWPFUI);


		private static void tbarMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
		}

		private static void tbarMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
		}

		public static ContextMenu LoadSpecificContextMenu(CustomizationUIContextType context, bool loadEndEdit)
		{
			// The menu comes only from the customization stored for the context, not from any
			// selected object.
			ContextMenu menu = CreateContextMenuFromCustomizationContext(CustomizeUI.GetSingleton.GetCustomizationForContext(context));
			return menu;
		}

		public virtual void SetSelectedObjects(IwTArray<GraphicObject> selectedObjects)
		{
		}
	}
} 
