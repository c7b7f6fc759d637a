/*
 * Turns commands into Avalonia panels and context menus, and passes application events to every
 * registered UI component. BuildUIGroupUsingParameters and AddParameterToUIGroup read a command's
 * parameter templates and build a WpfGroup of labelled editors. Each editor's binding path is the
 * parameter name, and it resolves once GetUIGroup sets the group's DataContext to the command. The
 * static broadcast methods walk AbstractComponent.RegisteredComponents and their UIComponents in
 * order, and subclasses answer through the abstract and virtual members. The context-menu helpers
 * turn customization lists of command names into rows of icon galleries, and a shared relay
 * command runs each item's UiCommand against the dock site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

using Teltazo.AvaloniaUI.Diagnostics;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{

	/// <summary>
	///     Abstract UI Component to support the multitude of QuickVP application interfaces.
	///     The design intent is to support user interface requirements that evolve over time.
	///     This component acts as the link between the application and the user interface. The advantage of this mechanism is that it explicitly
	///     defines how the application can talk to the ui and how the ui can talk back to the application.
	///     General Concepts: The design intent is to support different forms of UI, including
	///     1) Ribbon bar commands
	///     2) Context menu ribbon bar commands are generally defined on a global level within the application. Context menus inherit these commands
	///     while adding and overwriting specific commands appropriate for the context they belong to. As an example the "Inspection" context menu
	///     inherits from the global context menu but adds "Inspection" commands.
	/// </summary>
	public abstract class AbstractUIComponent
	{
		/// <summary>
		/// Panels registered per exact command type. GetUIGroup looks up obj.GetType() here, so a
		/// subclass of a registered command does not match its base's entry and falls through to
		/// automatic building. An entry whose value is null is passed over, and the search moves on
		/// to the next UI component.
		/// </summary>
		public Dictionary<Type, WpfGroup> CommandTypeToWpfGroupMap = new();

		/// <summary>
		/// Keyed by command type like CommandTypeToWpfGroupMap, but the value is a top-level
		/// command mode; the next map does the same for sub-object command modes.
		/// </summary>
		public Dictionary<Type, AbstractTopLevelCommandMode> CommandToTopLevelCommandModeMap = new();
		public Dictionary<Type, AbstractSubObjectCommandMode> CommandToLowLevelCommandModeMap = new();

		/// <summary>
		/// Each subclass builds its own ribbon tab.
		/// </summary>
		public abstract RibbonTabItem CreateTab();

		/// <summary>
		///     Loads the context menu.
		/// </summary>
		///     The click object.
		/// <returns>The context menu.</returns>
		public abstract BarMenuFlyout LoadContextMenu(object obj);

		/// <summary>
		/// SetEditObject calls this on every UI component of every registered component, in
		/// registration order, with the same object.
		/// </summary>
		public abstract void SetEditingObject(object editObject);

		/// <summary>
		///     Initializes the command bindings. Many commands do not exhibit
		///     default behaviour and must be bound to UI like that of the Command Dialog Bar or the
		///     topdialogbar.
		/// </summary>
		/// <param name="commandBindings">The command bindings.</param>
		public abstract void InitializeCommandBindings(CommandBindingCollection commandBindings, bool initWPFUI);
		/// <summary>
		/// The bitmap is cached per URI string, but a new 15 by 15 Image is returned on every call,
		/// because a control can sit in only one parent while one bitmap can back many Images.
		/// Callers such as BuildUIGroupUsingParameters can therefore resize the result freely. The
		/// key is the exact string, so two spellings of one resource produce two cache entries.
		/// </summary>
		public static Image GetOrCreateImageFromURI(string uriString)
		{
			// avoid making the same URI bitmap multiple times.
			if (!URIBitmapImageMap.TryGetValue(uriString, out BitmapImage bitmapImage))
			{
				// UiCommand.ToImageSource is tried first. Only when it yields null is the string
				// loaded as a Uri directly, and a malformed string makes the Uri constructor throw
				// before anything is cached.
				bitmapImage = UiCommand.ToImageSource(uriString) ?? new BitmapImage(new Uri(uriString));
				URIBitmapImageMap.Add(uriString, bitmapImage);
			}
			Image im = new Image { Source = bitmapImage, Width = 15, Height = 15 };
			return im;
		}


		/// <summary>
		///     Updates the selection list coloring.
		/// </summary>
		/// <param name="uiGroup">The UI group.</param>
		public static void UpdateSelectionListColoring(object uiGroup)
		{
			// The argument must be a WpfGroup whose Content is a StackPanel, which is what
			// BuildUIGroupUsingParameters produces; anything else fails in the cast or the
			// null-forgiving dereference. Only the group's direct children, and the children of
			// StackPanels directly inside it, are searched. Rows placed inside an Expander sit one
			// level deeper and are not visited.
			foreach (Control uiElement in ((StackPanel)(uiGroup as WpfGroup)!.Content!).Children)
			{
				// The three list classes are tested separately because each exposes its own
				// SetColoringAsActiveInActive.
				if (uiElement is WpfSelectionList selectionList)
				{
					selectionList.SetColoringAsActiveInActive();
				}
				if (uiElement is WpfSelectionList2 selectionList2)
				{
					selectionList2.SetColoringAsActiveInActive();
				}
				if (uiElement is WpfSelectionList3 selectionList3)
				{
					selectionList3.SetColoringAsActiveInActive();
				}
				// Nested StackPanels are the per-parameter rows built by AddParameterToUIGroup,
				// where a selection list follows its label.
				if (uiElement is StackPanel panel)
				{
					foreach (Control panelKid in panel.Children)
					{
						if (panelKid is WpfSelectionList selectionListStacked)
						{
							selectionListStacked.SetColoringAsActiveInActive();
						}
						if (panelKid is WpfSelectionList2 selectionList2Stacked)
						{
							selectionList2Stacked.SetColoringAsActiveInActive();
						}
						if (panelKid is WpfSelectionList3 selectionList3Stacked)
						{
							selectionList3Stacked.SetColoringAsActiveInActive();
						}
					}
				}
			}
		}

		/// <summary>
		///     Converts a command with parameters to a UI dialog box.
		/// </summary>
		/// <param name="objWithParam">The object w with param.</param>
		/// <returns>The command to UI dialog box.</returns>
		public static WpfGroup? BuildUIGroupUsingParameters(CommandWithParameters objWithParam)
		{
			// A command without parameter values gets no panel. GetUIGroup then goes on to its
			// next source, or returns null.
			if (objWithParam.Values == null)
			{
				return null;
			}
			// instantiate the top most element the "group" control. Is the wrapper around the other controls.
			WpfGroup uiGroup = new WpfGroup();
			// Tags the group with a scope of the form command:<full type name>, such as
			// command:My.Namespace.SomeCommand, so workflow targeting can find this panel.
			// Parameter rows get longer scopes that extend this one.
			UiWorkflowTargets.SetScope(uiGroup, "command:" + objWithParam.GetType().FullName);

			// Links the command to its panel before any rows exist; the group receives its content
			// only at the end.
			objWithParam.AttachedUIComponent = uiGroup;

			// Root stack of the whole dialog. Expanders are always appended here and never inside
			// one another, so groups stay one level deep.
			StackPanel topLevelPanel = new StackPanel { Spacing = 4 };

			// the top dialog bar is drawn at the top of the panel.
			WpfTopDialogBar ddb = new WpfTopDialogBar { Margin = new Thickness(5, 0, 5, 0) };
			// The dialog bar is the first child, so it sits above the icon-and-title row and every
			// parameter row.
			topLevelPanel.Children.Add(ddb);

			StackPanel topRow = new StackPanel();
			topRow.Orientation = Orientation.Horizontal;
			topRow.HorizontalAlignment = HorizontalAlignment.Left;
			// The negative top margin pulls the icon-and-title row 5 units up toward the dialog
			// bar.
			topRow.Margin = new Thickness(0, -5, 0, 5);
			// GetURI must not return null here. The bitmap comes from the shared cache, and the
			// fresh Image is enlarged from the cache's 15 units to 24.
			Image commandIcon = GetOrCreateImageFromURI(objWithParam.GetURI()!.ToString());
			commandIcon.Height = 24;
			commandIcon.Width = 24;
			commandIcon.Margin = new Thickness(10, 0, 0, 0);
			topRow.Children.Add(commandIcon);
			TextBlock label = new TextBlock();
			// The title is the command's type name as GetTypeName reports it, not a template
			// description.
			label.Text = objWithParam.GetTypeName();
			label.Margin = new Thickness(5.0, 0.0, 5.0, 0.0);
			label.FontSize = 16;
			topRow.Children.Add(label);
			topLevelPanel.Children.Add(topRow);

			// for the controls within the group we use a stack so we can add to the stack easily.
			StackPanel sp = topLevelPanel;

			// first the parameters declared by the command's own type.
			foreach (KeyValuePair<string, Parameter> param in objWithParam.Values!)
			{
				// Templates are looked up by the command's runtime type and the key. The first
				// pass keeps only templates whose OwnerType is exactly that type, so a command's
				// own parameters appear above the ones it inherits. Templates flagged
				// ObjectForTopInTreeParameters are left out of both passes.
				ParameterTemplate template = ParameterTemplate.FindParameterTemplate(objWithParam.GetType(), param.Key);
				if (template.ControlTypes.HasFlag(ParameterControlTypes.ObjectForTopInTreeParameters) || template.OwnerType != objWithParam.GetType())
				{
					continue;
				}
				// sp is passed by ref and shared by both passes. Once a NameOfUIGrouping template
				// opens an expander, every later row lands in that expander, inherited rows from
				// the second pass included, until another grouping template replaces it.
				AddParameterToUIGroup(objWithParam, topLevelPanel, ref sp, template, param.Value);
			}

			// then the parameters declared by its base types.
			foreach (KeyValuePair<string, Parameter> param in objWithParam.Values)
			{
				// The second pass keeps the complement of the first: templates owned by a base
				// type. Together the passes add each remaining parameter exactly once. For
				// example, own parameters A and B with inherited C give rows A, B, C, each pass
				// following the order in which Values enumerates.
				ParameterTemplate template = ParameterTemplate.FindParameterTemplate(objWithParam.GetType(), param.Key);
				if (template.ControlTypes.HasFlag(ParameterControlTypes.ObjectForTopInTreeParameters) || template.OwnerType == objWithParam.GetType())
				{
					continue;
				}
				AddParameterToUIGroup(objWithParam, topLevelPanel, ref sp, template, param.Value);
			}

			// Content is set only after every row is built. The DataContext is left to the caller,
			// GetUIGroup, which the bindings need before they show values.
			uiGroup.Content = topLevelPanel;
			return uiGroup;
		}

		/// <summary>
		///     Adds the parameter to UI group.
		/// 	Defines how the parameter defined in our parameter object will be represented in the panel.
		/// </summary>
		/// <param name="objWithParam">The object w with param.</param>
		/// <param name="topLevelPanel">The top level panel.</param>
		/// <param name="sp">The sp.</param>
		/// <param name="template">The template.</param>
		/// <param name="val">The val.</param>
		public static void AddParameterToUIGroup(CommandWithParameters objWithParam, StackPanel topLevelPanel, ref StackPanel sp, ParameterTemplate template, object val)
		{
			// Width shared by the drop-down editors below; their labels are widened to this plus
			// 25, which is 200.
			const int fixedWidth = 175;

			// An expander starts a new collapsible group; the following parameters are added to its panel.
			if (template.ControlTypes.HasFlag(ParameterControlTypes.NameOfUIGrouping))
			{
				// A grouping template adds no editor of its own. It becomes an Expander headed by
				// its description, and sp is redirected so the rows that follow fill the expander.
				Expander expander = new Expander();
				expander.Header = template.ParameterDescription;
				expander.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
				bool isExpanded;
				// A boolean Default sets the initial expanded state. Any other Default, null
				// included, opens the group.
				if (template.Default is not StateTriBool && template.Default is bool dB)
				{
					isExpanded = dB;
				}
				else
				{
					isExpanded = true;
				}
				expander.IsExpanded = isExpanded;

				// Colors are dynamic resource references, so the expander follows theme changes at
				// run time instead of keeping fixed brushes.
				expander.SetResourceReference(TemplatedControl.ForegroundProperty, "CommandPanelForegroundBrush");
				expander.SetResourceReference(TemplatedControl.BackgroundProperty, "CommandPanelExpanderBackgroundBrush");
				expander.SetResourceReference(TemplatedControl.BorderBrushProperty, "CommandPanelBorderBrush");

				StackPanel panel = new StackPanel { Spacing = 4 };
				// The inner panel uses the same 4-unit spacing as the top-level panel, so rows are
				// spaced alike inside and outside groups.
				panel.SetResourceReference(Panel.BackgroundProperty, "CommandPanelBackgroundBrush");

				// The expander goes on the top-level panel, not into sp, so a new group ends the
				// previous one instead of nesting inside it.
				topLevelPanel.Children.Add(expander);
				expander.Content = panel;

				// Redirects the caller's sp; the return then skips all row building below.
				sp = panel;
				return;
			}
			// Every other parameter gets its own row panel. It is vertical, as a StackPanel is by
			// default, until the generic editor path below makes it horizontal.
			StackPanel hSP = new StackPanel();
			UiWorkflowTargets.SetScope(hSP, "parameter:" + objWithParam.GetType().FullName + "/" + template.OwnerType.FullName + "/" + template.ParameterName);

			if (template.ParameterName != null)
			{
				// The row takes the parameter's name when the template has one, and most editors
				// below reuse that name. Rows for unnamed templates stay unnamed.
				hSP.Name = template.ParameterName;
			}
			// The row goes into the current target, which is the top-level panel or the panel of
			// the most recently opened expander.
			sp.Children.Add(hSP);

			// Selection lists have their own controls; up to three are supported per dialog.
			if (template.ControlTypes.HasFlag(ParameterControlTypes.SelectionList0))
			{
				// the label text comes from the command's selection list names.
				IwTArray<string> names = objWithParam.GetSelectionListNames();
				// Slot 0 needs at least one name. With an empty name array the row stays empty,
				// but the method still returns, so no generic editor is added for this parameter.
				if (names.Size > 0)
				{
					string nm1 = names.FirstElement;
					Label l = new Label();
					l.Content = nm1;
					hSP.Children.Add(l);
					l.HorizontalAlignment = HorizontalAlignment.Left;
					l.Width = 180;
					l.Height = 25;
					l.Margin = new Thickness(5.0, 0.0, 5.0, 0.0);
					// The command is passed through an as-cast to AbstractTopLevelCommand, so any
					// other command type hands null to the list. Index 0 ties the list to the
					// first selection slot, the same slot whose name labels it.
					WpfSelectionList selectionTabType = new WpfSelectionList(objWithParam as AbstractTopLevelCommand, 0);
					// The fixed names SelectionBox0 to SelectionBox3 tell the selection lists in
					// one dialog apart.
					selectionTabType.Name = "SelectionBox0";
					selectionTabType.Margin = new Thickness(3.0, 0.0, 5.0, 5.0);
					hSP.Children.Add(selectionTabType);
				}
				return;
			}

			// Slot 1 uses the second name and WpfSelectionList2, and appears only when at least
			// two names exist. For example, names [Faces, Edges] give the label Edges.
			if (template.ControlTypes.HasFlag(ParameterControlTypes.SelectionList1))
			{
				IwTArray<string> names = objWithParam.GetSelectionListNames();
				if (names.Size > 1)
				{
					string nm1 = names[1];
					Label l = new Label();
					l.Content = nm1;
					hSP.Children.Add(l);
					l.HorizontalAlignment = HorizontalAlignment.Left;
					l.Width = 180;
					l.Height = 25;
					l.Margin = new Thickness(5.0, 0.0, 5.0, 0.0);
					WpfSelectionList2 selectionTabType = new WpfSelectionList2(objWithParam as AbstractTopLevelCommand, 1);
					selectionTabType.Name = "SelectionBox1";
					selectionTabType.Margin = new Thickness(3.0, 0.0, 5.0, 5.0);
					hSP.Children.Add(selectionTabType);
				}
				return;
			}

			// Slot 2 likewise needs three names and uses WpfSelectionList3 with index 2.
			if (template.ControlTypes.HasFlag(ParameterControlTypes.SelectionList2))
			{
				IwTArray<string> names = objWithParam.GetSelectionListNames();
				if (names.Size > 2)
				{
					string nm1 = names[2];
					Label l = new Label();
					l.Content = nm1;
					hSP.Children.Add(l);
					l.HorizontalAlignment = HorizontalAlignment.Left;
					l.Width = 180;
					l.Height = 25;
					l.Margin = new Thickness(5.0, 0.0, 5.0, 0.0);
					WpfSelectionList3 selectionTabType = new WpfSelectionList3(objWithParam as AbstractTopLevelCommand, 2);
					selectionTabType.Name = "SelectionBox2";
					selectionTabType.Margin = new Thickness(3.0, 0.0, 5.0, 5.0);
					hSP.Children.Add(selectionTabType);
				}
				return;
			}

			// Special selection list for the targets of boolean operations.
			if (template.ControlTypes.HasFlag(ParameterControlTypes.SpecialSelectionListBoolean))
			{
				// The boolean-target list appears only for Brep commands. For any other command
				// this flag has no effect, and the parameter falls through to the generic editors
				// below.
				if (objWithParam is AbstractTopLevelBrepCommand asTopLevelBrepCommand)
				{
					hSP.Children.Add(new Label { Content = "Boolean targets", Margin = new Thickness(5.0, 0.0, 5.0, 0.0) });

					// Reuses the first list class but with slot 3, separate from the three
					// name-labelled slots above.
					WpfSelectionList specialBooleanCommandSelectionList =
						new WpfSelectionList(asTopLevelBrepCommand, 3)
						{
							Name = "SelectionBox3",
							Margin = new Thickness(3.0, 0.0, 5.0, 5.0),
						};
					// The tooltip explains picking and removal. What an empty list does is decided
					// by the command, not here.
					ToolTip.SetTip(specialBooleanCommandSelectionList,
						"Click this list, then pick Breps, parts or assemblies in the viewport or Scene viewer. " +
						"Right-click a row to remove it. An empty list uses the previous object.");
					hSP.Children.Add(specialBooleanCommandSelectionList);
					return;
				}
			}

			// ParameterButtonControl gets the first chance to fill the row. When it adds a
			// control, nothing else is added; otherwise the row becomes a horizontal line of label
			// and editor.
			if (ParameterButtonControl.AddControl(objWithParam, template, hSP))
			{
			}
			else
			{
				// Label and editor sit side by side; the string and drop-down cases below switch
				// the row back to vertical.
				hSP.Orientation = Orientation.Horizontal;
				// Default width of the numeric editors; the image branches below set the same
				// value again.
				int controlWidth = 85;

				// The parameter description becomes the label.
				if (template.ParameterDescription != null)
				{
					// With a description, the label is 110 wide and carries the template's
					// tooltip. Without one, the next branch shows the raw parameter name, prefixed
					// as it stands, in a wider 140 label. Either way the label is the row's first
					// child, which later cases index as Children[0].
					Label displayText = new Label();
					displayText.Content = template.ParameterDescription;
					ToolTip.SetTip(displayText, template.ParameterToolTip);
					hSP.Children.Add(displayText);
					displayText.HorizontalAlignment = HorizontalAlignment.Left;
					displayText.Width = 110;
				}
				else
				{
					// This fallback label has no tooltip.
					Label displayText = new Label();
					displayText.Content = "&&& " + template.ParameterName;
					hSP.Children.Add(displayText);
					displayText.HorizontalAlignment = HorizontalAlignment.Left;
					displayText.Width = 140;
				}

				// Choose how this parameter is to be displayed, based on the parameter type then control type flags.
				string ptype = template.ParameterType.GenericTypeArguments[0].Name;
				// Dispatches on the short CLR name of the first generic argument of ParameterType;
				// for example, an argument of type double gives "Double" and int gives "Int32". A
				// non-enum type with no matching case ends with just the label and no editor.
				switch (ptype)
				{
					case "String":
						// Strings stack the label above the editor, so the row turns vertical
						// again.
						hSP.Orientation = Orientation.Vertical;

						// strings with predefined choices get their own selector.
						if (ParameterChoicesAttribute.AddControl(objWithParam, template, hSP))
						{
						}
						// textbox is for user editing, text block for display.
						else if (template.ControlTypes.HasFlag(ParameterControlTypes.LabelOnly))
						{
							// LabelOnly strings get a wrapping TextBlock. Avalonia binds
							// TextBlock.Text one way by default, so the value is shown but never
							// written back.
							TextBlock tb = new TextBlock
							{
								Name = template.ParameterName,
								Width = 185,
								TextWrapping = TextWrapping.Wrap,
								Margin = new Thickness(5.0, 0.0),
							};

							// display-only text is bound to the parameter
							tb.Bind(TextBlock.TextProperty, new Binding(template.ParameterName));
							hSP.Children.Add(tb);
						}
						else
						{
							// When ParameterChoicesAttribute supplied no selector and the
							// parameter is not LabelOnly, the fallback is a free-text box 185
							// units wide.
							TextBox wpfTextType = new TextBox
							{
								Name = template.ParameterName,
								Width = 185,
								HorizontalAlignment = HorizontalAlignment.Left,
								Margin = new Thickness(5.0, 0.0),
							};

							// editable text is bound two-way to the parameter
							wpfTextType.Bind(TextBox.TextProperty, new Binding(template.ParameterName) { Mode = BindingMode.TwoWay });
							hSP.Children.Add(wpfTextType);
						}
						break;
					case "Distance":
						{
							// The step comes from the template's Increment converted to display
							// units; Increment must hold a Distance, or the cast fails.
							WpfParsedUnitNumberBox unitNumberParamType = new WpfParsedUnitNumberBox { Increment = ((Distance)template.Increment).DistanceInUnits };
							unitNumberParamType.HorizontalAlignment = HorizontalAlignment.Left;
							unitNumberParamType.Width = controlWidth;
							unitNumberParamType.Name = template.ParameterName;
							// Without a description, a distance icon is added between the label
							// and the box.
							if (template.ParameterDescription == null)
							{
								Image img = new Image();
								img.Height = 30;
								img.Width = 30;
								img.Margin = new Thickness(5.0, 0.0, 5.0, 0.0);
								BitmapImage bitmapImage = new BitmapImage(
									new Uri("avares://PowerSurfacingStudio/Resources/SubD/distance_24.png"));
								img.Source = bitmapImage;
								img.Stretch = Stretch.None;
								hSP.Children.Add(img);
								unitNumberParamType.Width = controlWidth;
							}

							// parameters bind to a single widget control on the element, not to the sub-widget for that element.
							Binding b = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay, Converter = new DoubleConverter() };
							// DoubleConverter sits between the box's Value and the bound property.
							// The Angle, Time and Percent cases use the same pattern.
							unitNumberParamType.Bind(WpfParsedUnitNumberBox.ValueProperty, b);
							hSP.Children.Add(unitNumberParamType);

							// if our parameter is identified as a display only, blocks clicks and display highlights on the box.
							if (template.ControlTypes.HasFlag(ParameterControlTypes.LabelOnly))
							{
								// LabelOnly keeps the box visible but read-only, and gives it the
								// hover brush as background so it reads as a display field.
								unitNumberParamType.MyTextBox.IsReadOnly = true;
								unitNumberParamType.MyTextBox.SetResourceReference(TemplatedControl.BackgroundProperty, "CommandPanelControlHoverBrush");
							}
							break;
						}
					case "Angle":
						{
							// Angle increments are given in degrees, so the box steps in degrees.
							WpfParsedAngleNumberBox angleParam = new WpfParsedAngleNumberBox { Increment = ((Angle)template.Increment).InDegrees() };
							angleParam.HorizontalAlignment = HorizontalAlignment.Left;
							angleParam.Width = controlWidth;
							angleParam.Name = template.ParameterName;
							if (template.ParameterDescription == null)
							{
								Image img = new Image();
								img.Height = 30;
								img.Width = 30;
								img.Margin = new Thickness(5.0, 0.0, 5.0, 0.0);
								BitmapImage bitmapImage = new BitmapImage(
									new Uri("avares://PowerSurfacingStudio/Resources/rotate_24.png"));
								img.Source = bitmapImage;
								img.Stretch = Stretch.None;
								hSP.Children.Add(img);
								angleParam.Width = controlWidth;
							}

							Binding b = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay, Converter = new DoubleConverter() };
							angleParam.Bind(WpfParsedAngleNumberBox.ValueProperty, b);
							hSP.Children.Add(angleParam);
							if (template.ControlTypes.HasFlag(ParameterControlTypes.LabelOnly))
							{
								angleParam.MyTextBox.IsReadOnly = true;
								angleParam.MyTextBox.SetResourceReference(TemplatedControl.BackgroundProperty, "CommandPanelControlHoverBrush");
							}
							break;
						}
					case "Time":
						{
							// Time is handled in seconds: increment, minimum and maximum are all
							// converted before use, and each cast needs a Time value in the
							// template.
							WpfParsedTimeNumberBox timeTabType = new WpfParsedTimeNumberBox { Increment = ((Time)template.Increment).Seconds };
							timeTabType.HorizontalAlignment = HorizontalAlignment.Left;
							timeTabType.Width = controlWidth;
							timeTabType.Name = template.ParameterName;
							double minSeconds = ((Time)template.Minimum).Seconds;
							double maxSeconds = ((Time)template.Maximum).Seconds;
							// Limits are applied only for a real range. A minimum of 2 s and a
							// maximum of 60 s set both limits, while equal or inverted limits,
							// such as 5 s and 5 s, leave the box's own limits as they are.
							if (minSeconds < maxSeconds)
							{
								timeTabType.Minimum = minSeconds;
								timeTabType.Maximum = maxSeconds;
							}
							Binding b = new Binding(template.ParameterName)
							{
								Mode = BindingMode.TwoWay,
								Converter = new DoubleConverter(),
							};
							timeTabType.Bind(WpfParsedTimeNumberBox.ValueProperty, b);
							hSP.Children.Add(timeTabType);
							if (template.ControlTypes.HasFlag(ParameterControlTypes.LabelOnly))
							{
								// Unlike the other number boxes, a read-only time box also
								// disables both spinner buttons, so its value cannot be stepped.
								timeTabType.MyTextBox.IsReadOnly = true;
								timeTabType.IncreaseSpinnerButton.IsEnabled = false;
								timeTabType.DecreaseSpinnerButton.IsEnabled = false;
								timeTabType.MyTextBox.SetResourceReference(TemplatedControl.BackgroundProperty, "CommandPanelControlHoverBrush");
							}
							break;
						}
					case "Percent":
						{
							// Percent boxes step by the template's increment, taken as a percent
							// value.
							WpfParsedPercentNumberBox theTabType = new WpfParsedPercentNumberBox { Increment = ((Percent)template.Increment).PercentValue };
							theTabType.HorizontalAlignment = HorizontalAlignment.Left;
							theTabType.Width = controlWidth;
							theTabType.Name = template.ParameterName;
							if (template.ParameterDescription == null)
							{
								Image img = new Image();
								img.Height = 30;
								img.Width = 30;
								img.Margin = new Thickness(5.0, 0.0, 5.0, 0.0);
								BitmapImage bitmapImage = new BitmapImage(
									new Uri("avares://PowerSurfacingStudio/Resources/rotate_24.png"));
								img.Source = bitmapImage;
								img.Stretch = Stretch.None;
								hSP.Children.Add(img);
								theTabType.Width = controlWidth;
							}

							Binding b = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay, Converter = new DoubleConverter() };
							theTabType.Bind(WpfParsedPercentNumberBox.ValueProperty, b);
							hSP.Children.Add(theTabType);
							if (template.ControlTypes.HasFlag(ParameterControlTypes.LabelOnly))
							{
								theTabType.MyTextBox.IsReadOnly = true;
								theTabType.MyTextBox.SetResourceReference(TemplatedControl.BackgroundProperty, "CommandPanelControlHoverBrush");
							}
							break;
						}
					case "Boolean":
						{
							// Widens the label to 177 units, which pushes the check box to the
							// right of it. The label is the row's first child at this point.
							hSP.Children[0].Width = 177;
							// The 1.2 scale is a render transform, so the box is drawn 20% larger
							// without changing its layout size; the negative left margin shifts it
							// back toward the label.
							CheckBox wpfCheckboxType = new CheckBox
							{
								Margin = new Thickness(-2.0, 0.0, 0.0, 0.0),
								RenderTransform = new ScaleTransform(1.2, 1.2),
								HorizontalAlignment = HorizontalAlignment.Left,
								VerticalAlignment = VerticalAlignment.Center,
							};
							// No converter is used: the two-way binding goes straight to
							// IsChecked.
							Binding b = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };
							wpfCheckboxType.Bind(ToggleButton.IsCheckedProperty, b);
							hSP.Children.Add(wpfCheckboxType);
							break;
						}
					case "Double":
						{
							WpfParsedNumberBox numberTabType1 = new WpfParsedNumberBox();

							// The cast needs Increment to hold a boxed double. A boxed int or any
							// other type fails the unboxing cast.
							numberTabType1.Increment = (double)template.Increment;
							numberTabType1.HorizontalAlignment = HorizontalAlignment.Left;
							numberTabType1.Width = controlWidth;
							numberTabType1.Name = template.ParameterName;
							if (template.ParameterDescription == null)
							{
								Image img = new Image();
								img.Height = 30;
								img.Width = 30;
								img.Margin = new Thickness(5.0, 0.0, 5.0, 0.0);
								BitmapImage bitmapImage = new BitmapImage(
									new Uri("avares://PowerSurfacingStudio/Resources/SubD/distance_24.png"));
								img.Source = bitmapImage;
								img.Stretch = Stretch.None;
								hSP.Children.Add(img);
								numberTabType1.Width = controlWidth;
							}

							Binding b = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };
							numberTabType1.Bind(WpfParsedNumberBox.ValueProperty, b);
							hSP.Children.Add(numberTabType1);
							if (template.ControlTypes.HasFlag(ParameterControlTypes.LabelOnly))
							{
								numberTabType1.MyTextBox.IsReadOnly = true;
								numberTabType1.MyTextBox.SetResourceReference(TemplatedControl.BackgroundProperty, "CommandPanelControlHoverBrush");
							}
							break;
						}
					case "Int32":
						{
							WpfParsedNumberBox numberTabType2 = new WpfParsedNumberBox();

							// Int32 parameters reuse the plain number box, and Increment must hold
							// a boxed int for this cast to succeed.
							numberTabType2.Increment = (int)template.Increment;
							numberTabType2.HorizontalAlignment = HorizontalAlignment.Left;
							numberTabType2.Width = controlWidth;
							numberTabType2.Name = template.ParameterName;
							if (template.ParameterDescription == null)
							{
								Image img = new Image();
								img.Height = 30;
								img.Width = 30;
								img.Margin = new Thickness(5.0, 0.0, 5.0, 0.0);
								BitmapImage bitmapImage = new BitmapImage(
									new Uri("avares://PowerSurfacingStudio/Resources/SubD/increment_24.png"));
								img.Source = bitmapImage;
								img.Stretch = Stretch.None;
								hSP.Children.Add(img);
								numberTabType2.Width = controlWidth;
							}

							Binding b = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };
							numberTabType2.Bind(WpfParsedNumberBox.ValueProperty, b);
							hSP.Children.Add(numberTabType2);
							if (template.ControlTypes.HasFlag(ParameterControlTypes.LabelOnly))
							{
								numberTabType2.MyTextBox.IsReadOnly = true;
								numberTabType2.MyTextBox.SetResourceReference(TemplatedControl.BackgroundProperty, "CommandPanelControlHoverBrush");
							}
							break;
						}

					// The named enum cases all build the same kind of drop-down: a widened label,
					// a vertical row 50 units high with the label above a 175-wide combo box, and
					// one ComboBoxItem per choice whose Tag is the value name. The two-way binding
					// exchanges the selected Tag with the parameter, and string tags are converted
					// to enum values after the switch.
					case "IwVertexFilletType":
						((hSP.Children[0] as Label)!).Width = 200;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						ComboBox wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						// The selected value is read from each item's Tag, not from its displayed
						// Content, so captions can differ from value names: the caption Circular
						// selects the tag CircularArc.
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						// A variable declared in one case is in scope for the whole switch block
						// in C#, so the later cases reuse wpfDropDownType, b1 and item by
						// assignment.
						Binding b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);

						// Items appear in the order they are added. Each tag must equal a member
						// name of the bound enum type for the conversion after the switch to
						// replace it.
						ComboBoxItem item0 = new ComboBoxItem();
						item0.Tag = "None";
						item0.Content = "None";
						wpfDropDownType.Items.Add(item0);

						ComboBoxItem item = new ComboBoxItem();
						item.Tag = "CircularArc";
						item.Content = "Circular";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "CircularArcWithCenterPoint";
						item.Content = "Circular with Center";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "LineSegment";
						item.Content = "Chamfer (linear)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "G1BlendCurve";
						item.Content = "Tangent Blend (G1)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "G2BlendCurve";
						item.Content = "Curvature Blend (G2)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "G3BlendCurve";
						item.Content = "3rd Derivative (G3)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "MixedTypes";
						item.Content = "Mixed Fillet Types";
						wpfDropDownType.Items.Add(item);
						
						hSP.Children.Add(wpfDropDownType);
						break;

					// This case also replaces the label text with a fixed caption, overriding the
					// template description.
					case "FilletCrossSectionType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						((hSP.Children[0] as Label)!).Content = "Fillet Cross Section:";
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 20;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "CircularArc";
						item.Content = "Circular Fillet";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Chamfer";
						item.Content = "Linear Fillet (Chamfer)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "G1Continuity";
						item.Content = "Tangent Blend Curve";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "G2Continuity";
						item.Content = "Curvature Blend Curve";
						wpfDropDownType.Items.Add(item);
						hSP.Children.Add(wpfDropDownType);
						break;

					// The three creation types differ only in how a copy follows the curve; the
					// tags are converted like every other case.
					case "IwCurvePatternCreationType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "TranslateOnly";
						item.Content = "Move With Curve";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "TranslateWithCurve";
						item.Content = "Move Along Curve";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "RotateAndTranslateWithCurve";
						item.Content = "Move and Rotate";
						wpfDropDownType.Items.Add(item);
						hSP.Children.Add(wpfDropDownType);
						break;

					// Two corner choices; the row layout matches the other drop-down cases.
					case "IwOffsetCornerType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "LinearExtension";
						item.Content = "Linear Extension";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "FilletCorner";
						item.Content = "Filleted Corner";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// Quality levels from coarsest to finest, followed by a manual override, in
					// display order.
					case "SubDQuality":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "Coarse";
						item.Content = "Coarse";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Medium";
						item.Content = "Medium";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Fine";
						item.Content = "Fine";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "VeryFine";
						item.Content = "Very Fine";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Manual";
						item.Content = "Manual Override";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;
					// Four conversion choices, each with a descriptive caption for its tag.
					case "SubDConversionType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "StandardNurbs";
						item.Content = "Standard Conversion";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "OneToOnePlanar";
						item.Content = "One Planar Face for Each Sub-D Face";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "OneToOneNurbs";
						item.Content = "One Face for Each Sub-D Face";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Proxy";
						item.Content = "Create a Proxy Box";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;
					// Three side choices for the offset direction.
					case "IwOffsetDirectionType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "RightHandSide";
						item.Content = "Right Hand Side";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "LeftHandSide";
						item.Content = "Left Hand Side";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "BothSides";
						item.Content = "Both Sides";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// Captions show readable forms such as X/Y Plane, while the tags keep the
					// member names.
					case "SymmetryPlanePickType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "None";
						item.Content = "None";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Origin";
						item.Content = "Origin";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "ZAxis";
						item.Content = "Z Axis";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "XYPlane";
						item.Content = "X/Y Plane";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// Six constraint choices, the last standing for mixed values across several
					// items.
					case "OneOffConstraintType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "Nothing";
						item.Content = "No Tangency";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "MakeTangent";
						item.Content = "Tangent Match";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "MakeTangentG2";
						item.Content = "Curvature Match";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "MakePerpendicular";
						item.Content = "Perpendicular";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "FromSubDEdgeDirection";
						item.Content = "Use Edge Direction";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "MixedValues";
						item.Content = "Mixed Values";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// Three parameterization choices whose captions equal their tags.
					case "IwCurveParameterizationType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "Uniform";
						item.Content = "Uniform";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "ChordLength";
						item.Content = "Chord Length";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Centripetal";
						item.Content = "Centripetal";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					case "IwMagnitudeType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "Natural";
						item.Content = "Natural";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Relative";
						item.Content = "Relative";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Absolute";
						item.Content = "Absolute";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					case "IwExtensionType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "ExtendOutward";
						item.Content = "Extend Outward";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "ExtendTangent";
						item.Content = "Extend Tangent";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "ExtendCurvature";
						item.Content = "Extend Curvature";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					case "IwExtrudeCutOption":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						// This row alone uses a 10-unit bottom margin, leaving more space under
						// the cut options.
						hSP.Margin = new Thickness(0, 0, 0, 10);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "BlindCut";
						item.Content = "Blind Cut";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "CutThroughAll";
						item.Content = "Cut Through All";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "CutThroughFirst";
						item.Content = "Cut Through First";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					case "IwRelativeBoxPosition":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "CenterOfBottomFace";
						item.Content = "Center of Bottom (B)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "CenterOfTopFace";
						item.Content = "Center of Top (T)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "CenterOfBox";
						item.Content = "Center of Box (O)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "MinimumCorner";
						item.Content = "Minimum Corner (N)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "MaximumCorner";
						item.Content = "Maximum Corner (X)";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// The conic and torus cases share tag names such as CenterOfBottom. Each is
					// parsed against its own enum type after the switch, so the same name can
					// become members of different enums.
					case "IwRelativeConicPosition":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "CenterOfBottom";
						item.Content = "Center of Bottom (B)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "CenterOfTop";
						item.Content = "Center of Top (T)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "CenterOfMiddle";
						item.Content = "Center of Middle (O)";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// Adds a fourth position, the start face, to the three the conic case offers.
					case "IwRelativeTorusPosition":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "CenterOfBottom";
						item.Content = "Center of Bottom (B)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "CenterOfTop";
						item.Content = "Center of Top (T)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "CenterOfMiddle";
						item.Content = "Center of Middle (O)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "CenterOfStartFace";
						item.Content = "Center of Start (S)";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// The captions differ from the tags here: the tag Default is shown as
					// Standard.
					case "IwShrinkWrapType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "Default";
						item.Content = "Standard";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Offset";
						item.Content = "Subdivide and Bake into Mesh";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "LOD";
						item.Content = "Bake into LOD";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// Two update modes, either on every change or when editing ends.
					case "PartUpdatingMode":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "InstantUpdate";
						item.Content = "Instant Update";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "UpdateOnEndEditing";
						item.Content = "Update on End Editing";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					case "IwSketchImportOperation":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "Project";
						item.Content = "Project To Sketch Plane";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Intersection";
						item.Content = "Intersect with Sketch Plane";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "AsWorldSpace";
						item.Content = "As World Space Geometry";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					case "IwRelativePrimitivePosition":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "CenterOfPrimitive";
						item.Content = "Center of Primitive";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "CenterOfPrimitiveMidPlane";
						item.Content = "Center of Mid Plane";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "CenterOfBottom";
						item.Content = "Center of Bottom";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// Nine operations in a fixed order. The letter in each caption is caption text
					// only; no key handling is added here.
					case "IwPostCreationOperation":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "NoOperations";
						item.Content = "New Object (N)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Combine";
						item.Content = "Add To (A)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Cutting";
						item.Content = "Cut Away (C)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "InverseCutting";
						item.Content = "Reverse Cut (V)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Intersection";
						item.Content = "Intersection (I)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Sew";
						item.Content = "Sew Edges (W)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Merge";
						item.Content = "Intersect and Merge (M)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Split";
						item.Content = "Cookie Cutter (K)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Imprint";
						item.Content = "Imprint Edges (E)";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// Six axis directions, the three positive axes first.
					case "IwOrientationAxisDirectionType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "ZAxis";
						item.Content = "Z Axis Direction";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "XAxis";
						item.Content = "X Axis Direction";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "YAxis";
						item.Content = "Y Axis Direction";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "NegativeZAxis";
						item.Content = "Negative Z Axis Direction";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "NegativeXAxis";
						item.Content = "Negative X Axis Direction";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "NegativeYAxis";
						item.Content = "Negative Y Axis Direction";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					case "IwOriginDefinitionType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "ClosestPointTo";
						item.Content = "Closest Point to Selected";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "OntoSurface";
						item.Content = "Onto Selected Surface";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "OntoEdge";
						item.Content = "Onto Selected Edge";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "EdgeSurfaceIntersection";
						item.Content = "Onto Edge/Surface Intersection";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// Three geometry-based choices come first, then the six world axes, whose
					// captions show their unit vectors.
					case "IwAxisDefinitionType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "PerpendicularToSurface";
						item.Content = "Perpendicular To Surface";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "ParallelToEdge";
						item.Content = "Parallel To Edge";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "MatchSurfaceAxis";
						item.Content = "Match Surface Axis";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "ZAxis";
						item.Content = "World Z-Axis (0,0,1)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "XAxis";
						item.Content = "World X-Axis (1,0,0)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "YAxis";
						item.Content = "World Y-Axis (0,1,0)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "NegativeZAxis";
						item.Content = "World Negative Z-Axis (0,0,-1)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "NegativeXAxis";
						item.Content = "World Negative X-Axis (-1,0,0)";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "NegativeYAxis";
						item.Content = "World Negative Y-Axis (0,-1,0)";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					case "IwRelativeRectanglePosition":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "CenterOfRectangle";
						item.Content = "Center of Rectangle";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "MinimumCorner";
						item.Content = "Minimum Corner";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// Nine tags, three per main axis, each naming the axis and then the tapering
					// directions.
					case "IwTaperAxisToggle":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "XAxisYTaper";
						item.Content = "X Axis Y Tapers";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "XAxisZTaper";
						item.Content = "X Axis Z Tapers";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "XAxisYZTaper";
						item.Content = "X Axis Y and Z Taper";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "YAxisXTaper";
						item.Content = "Y Axis X Tapers";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "YAxisZTaper";
						item.Content = "Y Axis Z Tapers";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "YAxisXZTaper";
						item.Content = "Y Axis X and Z Taper";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "ZAxisXTaper";
						item.Content = "Z Axis X Tapers";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "ZAxisYTaper";
						item.Content = "Z Axis Y Tapers";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "ZAxisXYTaper";
						item.Content = "Z Axis X and Y Taper";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// The tags Bezier and Quadratic are shown as Cubic Curve and Quadric Curve.
					case "IwTaperCurveType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "Bezier";
						item.Content = "Cubic Curve";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "Quadratic";
						item.Content = "Quadric Curve";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					case "IwAxisType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "XAxis";
						item.Content = "X Axis";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "YAxis";
						item.Content = "Y Axis";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "ZAxis";
						item.Content = "Z Axis";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// Four grouping choices, starting with no grouping.
					case "IwPolyFaceGroupingType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "NoGrouping";
						item.Content = "No Grouping";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "EdgeGrouping";
						item.Content = "With Adjacent Edges";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "NonCreaseGrouping";
						item.Content = "Non-Crease Edges";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "MirrorCrossing";
						item.Content = "Mirror Crossing";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// Four normal computation choices: two weightings, then two face sets.
					case "IwNormalComputationType":
						((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
						hSP.Orientation = Orientation.Vertical;
						hSP.Height = 50;
						hSP.Margin = new Thickness(0, 0, 0, 5);

						wpfDropDownType = new ComboBox();
						wpfDropDownType.Height = 24;
						wpfDropDownType.Width = fixedWidth;
						wpfDropDownType.SelectedValueBinding = new Binding("Tag");

						b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

						wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
						item = new ComboBoxItem();
						item.Tag = "AreaWeighted";
						item.Content = "Area Weighted";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "NonWeighted";
						item.Content = "Unweighted";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "EachVertexSelFaces";
						item.Content = "Use Only Selected Faces";
						wpfDropDownType.Items.Add(item);

						item = new ComboBoxItem();
						item.Tag = "EachVertexAllFaces";
						item.Content = "Use All Faces";
						wpfDropDownType.Items.Add(item);

						hSP.Children.Add(wpfDropDownType);
						break;

					// Fallback for enum types without a hand-written case. Items come from
					// Enum.GetValues in the order it returns them, sorted by underlying value.
					// Their tags are already enum values, so the string conversion after the
					// switch leaves them alone, and the captions are the raw member names.
					default:
						Type innerType = template.ParameterType.GenericTypeArguments[0];
						if (innerType.IsEnum)
						{
							((hSP.Children[0] as Label)!).Width = fixedWidth + 25;
							hSP.Orientation = Orientation.Vertical;
							hSP.Height = 50;
							hSP.Margin = new Thickness(0, 0, 0, 5);

							wpfDropDownType = new ComboBox();
							wpfDropDownType.Height = 24;
							wpfDropDownType.Width = fixedWidth;
							wpfDropDownType.SelectedValueBinding = new Binding("Tag");

							b1 = new Binding(template.ParameterName) { Mode = BindingMode.TwoWay };

							wpfDropDownType.Bind(SelectingItemsControl.SelectedValueProperty, b1);
							// Each member gets one item, and a name shared by two members still
							// produces two items.
							foreach (object value in Enum.GetValues(innerType))
							{
								ComboBoxItem itemEnum = new ComboBoxItem();
								itemEnum.Tag = value;
								itemEnum.Content = value.ToString();
								wpfDropDownType.Items.Add(itemEnum);
							}
							hSP.Children.Add(wpfDropDownType);
						}
						break;
				}

				// In vertical rows, which are the string and drop-down layouts, every combo box is
				// right-aligned, including a choices selector that ParameterChoicesAttribute may
				// have added.
				if (hSP.Orientation == Orientation.Vertical)
				{
					foreach (ComboBox wpfItem in hSP.Children.OfType<ComboBox>())
					{
						wpfItem.HorizontalAlignment = HorizontalAlignment.Right;
					}
				}

				// Converts string tags into values of the bound enum, so SelectedValue can compare
				// equal to the property's enum value. For example, if the type is an enum with a
				// member Fine, the tag "Fine" becomes that member. Tags that fail to parse stay
				// strings.
				Type innerTyp = template.ParameterType.GenericTypeArguments[0];
				if (innerTyp.IsEnum)
				{
					foreach (ComboBox wpfItem in hSP.Children.OfType<ComboBox>())
					{
						foreach (ComboBoxItem wpfComboBoxItem in wpfItem.Items.OfType<ComboBoxItem>())
						{
							// Only string tags are tried; tags that already hold enum values fail
							// the is-string test and are kept.
							if (wpfComboBoxItem.Tag is string tag && Enum.TryParse(innerTyp, tag, out object? enVal))
							{
								wpfComboBoxItem.Tag = enVal;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Protected, so only subclasses are created; instance state is limited to the three maps
		/// declared above.
		/// </summary>
		protected AbstractUIComponent()
		{
		}
		/// <summary>
		/// Process-wide cache filled by GetOrCreateImageFromURI. This class never removes entries,
		/// so each distinct URI string keeps its bitmap from first use on.
		/// </summary>
		public static Dictionary<string, BitmapImage> URIBitmapImageMap = new Dictionary<string, BitmapImage>();

		/// <summary>
		///     Gets the UI group.
		/// </summary>
		///     The object.
		/// <returns>The UI group.</returns>
		public static WpfGroup? GetUIGroup(object obj)
		{
			// Null has no type to look up and yields no panel.
			if (obj == null)
			{
				return null;
			}

			Type theType = obj.GetType();
			// First source: a panel registered for the exact runtime type, searched across
			// components and their UI components in registration order. The first non-null entry
			// wins and is rebound to this object, so one registered panel is shared by every
			// instance of that type and shows whichever instance was asked for last.
			foreach (AbstractComponent component in AbstractComponent.RegisteredComponents)
			{
				foreach (AbstractUIComponent uiComponent in component.UIComponents)
				{
					if (uiComponent.CommandTypeToWpfGroupMap.ContainsKey(theType))
					{
						// Indexed with obj.GetType() again, which is the same type as theType.
						WpfGroup wpfGroup = uiComponent.CommandTypeToWpfGroupMap[obj.GetType()];
						if (wpfGroup != null)
						{
							wpfGroup.DataContext = obj;
							return wpfGroup;
						}
					}
				}
			}
			// Second source: a top-level command mode shows the panel of its current command,
			// built anew on every call. The DataContext is the inner command, not the mode.
			if (obj is AbstractTopLevelCommandMode command)
			{
				CommandWithParameters? cmp = command.CurrentCommand;
				if (cmp != null)
				{
					WpfGroup? grp = BuildUIGroupUsingParameters(cmp);
					if (grp != null)
					{
						grp.DataContext = cmp;
						return grp;
					}
				}
			}

			// If we have not returned so far, we try to build the UI group for the object automatically
			if (obj is CommandWithParameters commandWithParameters && commandWithParameters.IsInteractiveCommand)
			{
				// Third source: an interactive command with parameters gets a panel built
				// automatically. A non-interactive command, or one whose Values are null, ends in
				// null.
				WpfGroup? grp = BuildUIGroupUsingParameters(commandWithParameters);
				if (grp != null)
				{
					grp.DataContext = commandWithParameters;
					return grp;
				}
			}
			return null;
		}

		/// <summary>
		///     Gets the context menu.
		/// </summary>
		///     The click object.
		/// <returns>The context menu.</returns>
		public static BarMenuFlyout? GetContextMenu(object obj)
		{
			// Asks each UI component in registration order and returns the first non-null menu, so
			// an earlier component shadows later ones for the same object. Null means no component
			// produced a menu.
			foreach (AbstractComponent component in AbstractComponent.RegisteredComponents)
			{
				foreach (AbstractUIComponent uiComponent in component.UIComponents)
				{
					BarMenuFlyout? contextMenu = uiComponent.LoadContextMenu(obj);
					if (contextMenu != null)
					{
						return contextMenu;
					}
				}
			}
			return null;
		}

		/// <summary>
		///     Sets the edit object.
		/// </summary>
		/// <param name="obj">The new edit object.</param>
		public static void SetEditObject(object obj)
		{
			// Unlike GetContextMenu there is no early exit: every UI component of every registered
			// component is told.
			foreach (AbstractComponent component in AbstractComponent.RegisteredComponents)
			{
				foreach (AbstractUIComponent uiComponent in component.UIComponents)
				{
					uiComponent.SetEditingObject(obj);
				}
			}
		}

		/// <summary>
		/// Sends the selection to all UI components in the same nested order; components that keep
		/// the default SetSelectedObjects ignore it.
		/// </summary>
		public static void SetCurrentSelectedObjects(IwTArray<AbsGeometricObject> selectedObjects)
		{
			foreach (AbstractComponent component in AbstractComponent.RegisteredComponents)
			{
				foreach (AbstractUIComponent uiComponent in component.UIComponents)
				{
					uiComponent.SetSelectedObjects(selectedObjects);
				}
			}
		}

		/// <summary>
		/// One static relay command serves every gallery built without its own item command. It
		/// receives a BarGalleryItem and runs the UiCommand stored in that item's Tag.
		/// </summary>
		private static readonly RelayCommand<BarGalleryItem> ContextMenuGalleryItemCommand =
			new RelayCommand<BarGalleryItem>(ExecuteContextMenuGalleryItem, CanExecuteContextMenuGalleryItem);

		private static bool CanExecuteContextMenuGalleryItem(BarGalleryItem? item)
		{
			// A null item reports executable, so a query made without an item does not disable the
			// gallery.
			if (item == null)
			{
				return true;
			}

			// The Tag holds the UiCommand set by CreateContextMenuGallery. The parameter comes
			// from the item's button, where LoadSpecificContextMenu may have stored an edit target
			// or a construction plane, and the dock site is the command target.
			UiCommand? command = item.Tag as UiCommand;
			IInputElement? target = GlobalCore.UICallback.GetDockSite() as IInputElement;
			object? parameter = (item.Content as Button)?.CommandParameter;
			return command != null && target != null && command.CanExecute(parameter, target);
		}

		private static void ExecuteContextMenuGalleryItem(BarGalleryItem? item)
		{
			UiCommand? command = item?.Tag as UiCommand;
			IInputElement? target = GlobalCore.UICallback.GetDockSite() as IInputElement;
			object? parameter = (item?.Content as Button)?.CommandParameter;
			// CanExecute is evaluated again at click time. If it fails, or the item, command or
			// dock site is missing, the click does nothing.
			if (command != null && target != null && command.CanExecute(parameter, target))
			{
				command.Execute(parameter, target);
			}
		}

		private static Button CreateContextMenuMiniToolBarButton(UiCommand command, VariantSize variantSize)
		{
			// Icon edge in pixels: Large gives 32, Medium 24, and any other size, Small and
			// Collapsed included, 16.
			int imageSize = variantSize switch
			{
				VariantSize.Large => 32,
				VariantSize.Medium => 24,
				_ => 16,
			};
			// The large image is preferred; with no image at all, the button shows only its
			// tooltip on hover and has no content.
			IImage? image = command.ImageSourceLarge ?? command.ImageSourceSmall;

			// The button carries the command itself. Galleries built with their own item command
			// clear it afterwards, so the command runs only once.
			Button button = new Button { Command = command, [ToolTip.TipProperty] = command.ScreenTipDescription };
			if (image != null)
			{
				button.Content = new Image
				{
					Source = image,
					Width = imageSize,
					Height = imageSize,
					Stretch = Stretch.Uniform,
				};
			}
			button.Margin = new Thickness(1.0);
			button.Padding = new Thickness(3.0, 2.0, 3.0, 2.0);
			button.HorizontalContentAlignment = HorizontalAlignment.Center;
			button.VerticalContentAlignment = VerticalAlignment.Center;
			// The theme comes from a resource reference, so the button's look is defined by that
			// resource rather than here.
			button.SetResourceReference(StyledElement.ThemeProperty, "ContextMenuToolButtonStyle");
			return button;
		}

		/// <summary>
		/// Builds toolbars as wrap panels stacked vertically. Command names the UI callback does
		/// not know are skipped, toolbars left empty add nothing, and separators appear only
		/// between toolbars that were added. Returns null instead of an empty panel when no button
		/// was made, for example when two toolbars hold only unknown names.
		/// </summary>
		private static Control? CreateContextMenuMiniToolBarContent(CustomizationOfContext rcm, VariantSize variantSize)
		{
			StackPanel panel = new StackPanel { Orientation = Orientation.Vertical };
			for (int toolBarIndex = 0, toolBarCount = rcm.ToolBars.Size; toolBarIndex < toolBarCount; toolBarIndex++)
			{
				WrapPanel buttonArea = new WrapPanel
				{
					Orientation = Orientation.Horizontal,
					HorizontalAlignment = HorizontalAlignment.Left,
				};
				// Toolbar and command counts are read once at loop start.
				for (int commandIndex = 0, commandCount = rcm.ToolBars[toolBarIndex].Size; commandIndex < commandCount; commandIndex++)
				{
					if (GlobalCore.UICallback.GetCommandByName(rcm.ToolBars[toolBarIndex][commandIndex]) is
						not UiCommand command)
					{
						continue;
					}
					buttonArea.Children.Add(CreateContextMenuMiniToolBarButton(command, variantSize));
				}
				// An empty toolbar is skipped before a separator is considered, so no separator is
				// ever added for it.
				if (buttonArea.Children.Count == 0)
				{
					continue;
				}
				// A separator goes in only when a toolbar is already present above, so there is
				// never a leading separator.
				if (panel.Children.Count > 0)
				{
					panel.Children.Add(new Separator { Margin = new Thickness(2.0, 1.0, 2.0, 1.0) });
				}
				panel.Children.Add(buttonArea);
			}
			// The caller can test for null to leave the mini toolbar out.
			return panel.Children.Count > 0 ? panel : null;
		}

		private static Control? CreateContextMenuGalleryItemContent(UiCommand command, VariantSize variantSize)
		{
			// The visual is the same mini toolbar button, made not hit-testable and not focusable,
			// so pointer input and keyboard focus go to the surrounding gallery item.
			Button button = CreateContextMenuMiniToolBarButton(command, variantSize);
			button.IsHitTestVisible = false;
			button.Focusable = false;
			return button;
		}

		private static BarMenuGallery CreateContextMenuGallery(IwTArray<string> commandNames, VariantSize variantSize)
		{
			// Names resolve through the UI callback. A name with no UiCommand maps to null despite
			// the null-forgiving operator, and the main overload skips those entries.
			return CreateContextMenuGallery(
				commandNames.Select(name => (GlobalCore.UICallback.GetCommandByName(name) as UiCommand)!),
				variantSize);
		}
		/// <summary>
		/// Builds one gallery row of icon items. itemCommand replaces the shared relay command, and
		/// isChecked marks items with the selection brush.
		/// </summary>
		public static BarMenuGallery CreateContextMenuGallery(IEnumerable<UiCommand> commands, VariantSize variantSize,
			ICommand? itemCommand = null, Func<UiCommand, bool>? isChecked = null)
		{
			void ApplyCheckedBackground(Button button, UiCommand command)
			{
				// A missing predicate counts as unchecked, so without isChecked every button keeps
				// its default background.
				if (isChecked?.Invoke(command) == true)
				{
					button.SetResourceReference(TemplatedControl.BackgroundProperty, "ApplicationControlSelectionBrush");
				}
				else
				{
					button.ClearValue(TemplatedControl.BackgroundProperty);
				}
			}

			// Selection, filtering and categorizing are off, so the gallery acts as a row of
			// buttons that closes the menu after a click.
			BarMenuGallery iconGallery = new BarMenuGallery
			{
				Command = itemCommand ?? ContextMenuGalleryItemCommand,
				CanCategorize = false, /*Controls whether the grouping buttons of the gallery are visible*/
				CanFilter = false,     /*Controls whether the filtering buttons of the gallery are visible*/
				IsSelectionSupported = false,
				ItemSpacing = 0,       /*Controls space between items*/
				StaysOpenOnClick = false,
			};
			// The Collapsed size returns an empty gallery without looking at the commands; callers
			// then find zero items and skip the row.
			if (variantSize == VariantSize.Collapsed)
			{
				return iconGallery;
			}
			foreach (UiCommand? command in commands)
			{
				// Null commands come from names that did not resolve and are dropped silently.
				if (command == null)
				{
					continue;
				}
				Control? content = CreateContextMenuGalleryItemContent(command, variantSize);
				if (itemCommand != null && content is Button executableButton)
				{
					// Let the item own the UI command. The nested mini toolbar button otherwise
					// executes before the gallery click and causes commands to run twice.
					executableButton.Command = null;
				}
				// The Tag keeps the UiCommand itself. The relay command reads it, and
				// LoadSpecificContextMenu compares it to known commands by reference.
				BarGalleryItem item = new BarGalleryItem
				{
					Tag = command,
					Label = command.Label,
					[ToolTip.TipProperty] = command.ScreenTipDescription,
					ScreenTipHeader = command.ScreenTipHeader,
					ScreenTipFooter = command.ScreenTipFooter,
					Content = content,
				};
				// Hovering paints the hover brush. Leaving the item or attaching it again restores
				// the checked or default background, so the checked state survives hover and a
				// reopened menu. The casts to Button hold because
				// CreateContextMenuGalleryItemContent always returns a Button.
				item.PointerEntered += (_, _) => { ((Button)content!).SetResourceReference(TemplatedControl.BackgroundProperty, "ApplicationControlHoverBrush"); };
				item.PointerExited += (_, _) => { ApplyCheckedBackground(((Button)content)!, command); };
				item.AttachedToVisualTree += (_, _) => { ApplyCheckedBackground(((Button)content)!, command); };
				// Also applied at once, so the first render already shows the checked state.
				ApplyCheckedBackground(((Button)content)!, command);
				// The automation name is the command label, the same text the gallery shows.
				AutomationProperties.SetName(item, command.Label);

				// Only with a caller-supplied item command does the icon follow the theme. It is
				// chosen again on every theme change and on attach, preferring the large image of
				// the dark or light set.
				if (itemCommand != null && content is Button { Content: Image icon })
				{
					void UpdateIcon()
					{
						icon.Source = item.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark
							? command.DarkImageSourceLarge ?? command.DarkImageSourceSmall
							: command.LightImageSourceLarge ?? command.LightImageSourceSmall;
					}
					item.ActualThemeVariantChanged += (_, _) => UpdateIcon();
					item.AttachedToVisualTree += (_, _) => UpdateIcon();
					UpdateIcon();
				}
				iconGallery.Items.Add(item);
			}
			// Minimum and maximum column counts both equal the item count, which forces all items
			// into one row; 6 commands give 6 columns. An empty gallery keeps the control's
			// defaults.
			if (iconGallery.Items.Count > 0)
			{
				iconGallery.MinColumnCount = iconGallery.Items.Count;
				iconGallery.MaxColumnCount = iconGallery.Items.Count;
			}
			return iconGallery;
		}

		protected static void AppendContextMenuIconRow(BarMenuFlyout contextMenu, IwTArray<string> commandNames)
		{
			// Null arguments are ignored instead of throwing.
			if (contextMenu == null || commandNames == null) { return; }
			// The setting is converted by name, so its ToString must equal a VariantSize member
			// name or Enum.Parse throws.
			VariantSize variantSize = Enum.Parse<VariantSize>(Global.PlatformSettings.ContextMenuSize.ToString());
			BarMenuGallery gallery = CreateContextMenuGallery(commandNames, variantSize);
			// Nothing is appended, not even a separator, when no name resolved or the size is
			// Collapsed.
			if (gallery.Items.Count == 0) { return; }
			// A separator goes in only when something already comes before the row.
			if (contextMenu.Items.Count > 0) { contextMenu.Items.Add(new BarMenuSeparator()); }
			contextMenu.Items.Add(gallery);
		}

		public static BarMenuFlyout CreateContextMenuFromCustomizationContext(CustomizationOfContext rcm)
		{
			// Toolbars come first, then context-menu lists, each as one gallery row, with
			// separators only between non-empty rows. For example, toolbars [A, B] and [] followed
			// by one menu [C] give A B, a separator, then C.
			BarMenuFlyout contextMenu = new BarMenuFlyout();

			VariantSize variantSize = Enum.Parse<VariantSize>(Global.PlatformSettings.ContextMenuSize.ToString());
			// The Collapsed size yields an empty flyout. LoadSpecificContextMenu can still add its
			// sketch row afterwards, because it raises that size to Small.
			if (variantSize == VariantSize.Collapsed) { return contextMenu; }
			for (int toolBarIndex = 0; toolBarIndex < rcm.ToolBars.Size; toolBarIndex++)
			{
				BarMenuGallery iconGallery = CreateContextMenuGallery(rcm.ToolBars[toolBarIndex], variantSize);
				if (iconGallery.Items.Count == 0) { continue; }
				if (contextMenu.Items.Count > 0) { contextMenu.Items.Add(new BarMenuSeparator()); }
				contextMenu.Items.Add(iconGallery);
			}
			// Context-menu lists include the object-level menus LoadSpecificContextMenu added, so
			// those rows follow the customized ones.
			for (int menuIndex = 0; menuIndex < rcm.ContextMenus.Size; menuIndex++)
			{
				BarMenuGallery iconGallery = CreateContextMenuGallery(rcm.ContextMenus[menuIndex], variantSize);
				if (iconGallery.Items.Count == 0) { continue; }
				if (contextMenu.Items.Count > 0) { contextMenu.Items.Add(new BarMenuSeparator()); }
				contextMenu.Items.Add(iconGallery);
			}
			return contextMenu;
		}

		/// <summary>
		///     Virtual function to retrieve the object level right-click commands.
		/// </summary>
		/// <param name="go">The graph object.</param>
		/// <returns>Commands to append to the right click.</returns>
		public virtual IwTArray<IwTArray<string>>? GetObjectLevelRightClickCommands(GraphNode go)
		{
			// The base class adds no object-level commands; null means there is nothing to append.
			return null;
		}

		/// <summary>
		///     Builds the context menu by filtering the global right clicks available using the given context type.
		/// </summary>
		///     The click object.
		/// <param name="graphNode">The Go.</param>
		/// <param name="context">The context.</param>
		/// <param name="loadEndEdit">if set to <c>true</c> [load end edit].</param>
		/// <returns>The context menu.</returns>
		public static BarMenuFlyout LoadSpecificContextMenu(GraphNode? graphNode, CustomizationUIContextType context, bool loadEndEdit)
		{
			// Target for the edit and sketch parameters. In the global context it falls back to
			// the single editing, selected or hovered object when no node was clicked.
			GraphNode? objectToRightMenuUponSelected = graphNode;

			// get all the right clicks available for this context from the current customization read in by the application.
			// this is done through the use of the CustomizeUI and CustomizationOfContext objects.
			CustomizationOfContext? rcmForContext = CustomizeUI.GetSingleton.GetCustomizationForContext(context);
			// Starts from the stored customization for this context, or from an empty one when
			// none exists; object-level menus are then added to the object built here.
			CustomizationOfContext customContext = rcmForContext == null ? new CustomizationOfContext(context) : new CustomizationOfContext(rcmForContext);

			// Only the global context receives object-level commands; other contexts show just
			// their customization.
			if (context == CustomizationUIContextType.GlobalContext)
			{
				AbsGeometricObject? absObj = Global.GetSingleEditingSelectedOrHoveredObject<AbsGeometricObject>();
				objectToRightMenuUponSelected ??= absObj;
				// add the object level right clicks of the clicked or the selected object.
				if (graphNode != null)
				{
					// A clicked node takes priority over the selected object. Each of its
					// object-level menus becomes one more gallery row after the customized rows.
					IwTArray<IwTArray<string>>? commands = AbstractComponent.GetObjectLevelCommands(graphNode);
					if (commands != null)
					{
						foreach (IwTArray<string>? menu in commands)
						{
							customContext.ContextMenus.Add(menu);
						}
					}
				}
				else if (absObj != null)
				{
					IwTArray<IwTArray<string>>? commands = AbstractComponent.GetObjectLevelCommands(absObj);
					if (commands != null)
					{
						foreach (IwTArray<string>? menu in commands)
						{
							customContext.ContextMenus.Add(menu);
						}
					}
				}
			}

			// build the actual object context menu according to the customization of the context
			BarMenuFlyout theObjectContextMenu = CreateContextMenuFromCustomizationContext(customContext);

			// find the edit target of the clicked object; for a VPGA-Brep prefer its selected or hovered sub object command.
			// when there is none the edit command keeps its default parameter.
			VPGABrepObject? vpgaBrepObj = objectToRightMenuUponSelected as VPGABrepObject;
			// For a VPGA Brep, the sub-object command under selection or hover wins, with the
			// Brep's own viewer edit target as fallback. Other objects use their edit target
			// directly, and a null target leaves the edit button's parameter unchanged.
			GraphNode? objectTreeSubObjectTarget = vpgaBrepObj == null ? UIObjectLevelCommands.GetObjectViewerEditTarget(objectToRightMenuUponSelected)
				: vpgaBrepObj.GetSubObjectSelectedOrHoveredCommand() ?? UIObjectLevelCommands.GetObjectViewerEditTarget(vpgaBrepObj);
			if (objectTreeSubObjectTarget != null)
			{
				// The target is written to the CommandParameter of the edit command's button,
				// which the relay command reads at click time. The item is found by reference
				// comparison of its Tag.
				foreach (BarMenuGallery gallery in theObjectContextMenu.Items.OfType<BarMenuGallery>())
				{
					foreach (BarGalleryItem item in gallery.Items.OfType<BarGalleryItem>())
					{
						if (item.Tag == UIObjectLevelCommands.EditSelectedObjectRibbonCmd &&
							item.Content is Button subObjectButton)
						{
							subObjectButton.CommandParameter = objectTreeSubObjectTarget;
						}
					}
				}
			}

			// Model-space construction planes are AbsGeometricObjects in their own right, so open
			// the sketch-plane sketching command directly from their context menu. Instance nodes
			// and standalone planes use the same explicit plane parameter, which keeps the real
			// 3DEXPERIENCE/SolidWorks instance path intact for the sketch.
			VPGAConstructionPlane? constructionPlane = objectToRightMenuUponSelected as VPGAConstructionPlane ??
				(objectToRightMenuUponSelected as ConstructionPlaneContainerCmd)?.ConstructionPlaneObject;
			// A disposed plane gets neither a sketch entry nor a parameter.
			if (constructionPlane is not null && !constructionPlane.IsDisposed)
			{
				// The plane's own settings page may already provide sketching. Do not insert a
				// second Sketch command into that container-local static context menu.
				bool hasPlaneSketchCommand = theObjectContextMenu.Items.OfType<BarMenuGallery>()
					.Any(gallery => gallery.Items.OfType<BarGalleryItem>()
						.Any(item => item.Tag == UISketchingCommands.NewSketchCommand));
				// When the customization already holds a sketch item, no second row is added, and
				// the loop below still sets that item's parameter.
				if (!hasPlaneSketchCommand)
				{
					VariantSize variantSize = Enum.Parse<VariantSize>(Global.PlatformSettings.ContextMenuSize.ToString());
					if (variantSize == VariantSize.Collapsed)
					{
						// Collapsed is raised to Small so the sketch row appears even when the
						// size setting hides the other icons.
						variantSize = VariantSize.Small;
					}
					if (theObjectContextMenu.Items.Count > 0)
					{
						theObjectContextMenu.Items.Add(new BarMenuSeparator());
					}
					theObjectContextMenu.Items.Add(CreateContextMenuGallery(
						new UiCommand[] { UISketchingCommands.NewSketchCommand }, variantSize));
				}

				// Every NewSketchCommand item, whether it came from the customization or was just
				// added, gets the plane as its parameter.
				foreach (BarMenuGallery gallery in theObjectContextMenu.Items.OfType<BarMenuGallery>())
				{
					foreach (BarGalleryItem item in gallery.Items.OfType<BarGalleryItem>())
					{
						if (item.Tag == UISketchingCommands.NewSketchCommand &&
							item.Content is Button commandButton)
						{
							commandButton.CommandParameter = constructionPlane;
						}
					}
				}
			}

			return theObjectContextMenu;
		}

		/// <summary>
		/// Receives the selection that SetCurrentSelectedObjects broadcasts; subclasses override it
		/// to react.
		/// </summary>
		public virtual void SetSelectedObjects(IwTArray<AbsGeometricObject> selectedObjects)
		{
			// Default implementation does nothing
		}
	}
}
