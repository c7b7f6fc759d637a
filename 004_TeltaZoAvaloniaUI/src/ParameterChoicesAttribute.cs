/*
 * Marks a command property whose choices come from another property named by ItemsProperty;
 * AddControl builds the matching editor. Single-choice parameters get a ComboBox, and Multiple
 * ones get a scrollable list of checkboxes. The ComboBox bindings carry no Source and so resolve
 * against the control's DataContext. The checkboxes bind to the command directly and write back by
 * reflection. Multiple selections are stored as one string of values joined by ';'.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Declares a property as the choice source for a command parameter.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ParameterChoicesAttribute : Attribute
{
    public ParameterChoicesAttribute(string itemsProperty, bool multiple = false)
    {
        ItemsProperty = itemsProperty;
        Multiple = multiple;
    }

    public string ItemsProperty { get; }
    public bool Multiple { get; }

    internal static bool AddControl(
        CommandWithParameters command,
        ParameterTemplate template,
        StackPanel panel)
    {
        // A missing property or a property without this attribute returns false, so the caller can
        // fall through to other builders.
        var property = command.GetType().GetProperty(template.ParameterName);
        var attribute = property?.GetCustomAttribute<ParameterChoicesAttribute>();
        if (attribute is null)
            return false;
        // A leading Label is widened to 185 to line up with the 185-wide editors added below it.
        if (panel.Children.FirstOrDefault() is Label label)
            label.Width = 185;

        if (!attribute.Multiple)
        {
            // SelectedValueBinding maps the chosen ParameterChoice to its Value, and the item
            // template shows its Label.
            var combo = new ComboBox
            {
                Name = template.ParameterName,
                Width = 185,
                Margin = new Thickness(5, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                SelectedValueBinding = new Binding("Value"),
                ItemTemplate = new FuncDataTemplate<ParameterChoice>((choice, _) =>
                    new TextBlock { Text = choice?.Label })
            };
            combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(attribute.ItemsProperty));
            // Two-way, so picking an item writes its Value string to the parameter, and a
            // parameter change reselects the matching item.
            combo.Bind(SelectingItemsControl.SelectedValueProperty, new Binding(template.ParameterName)
            {
                Mode = BindingMode.TwoWay,
                Converter = ChoiceValueConverter.Instance
            });
            panel.Children.Add(combo);
            return true;
        }

        var items = new ItemsControl
        {
            Name = template.ParameterName,
            Width = 185,
            Margin = new Thickness(5, 0),
            ItemTemplate = new FuncDataTemplate<ParameterChoice>((choice, _) =>
            {
                var check = new CheckBox
                {
                    Content = new TextBlock { Text = choice.Label, TextWrapping = TextWrapping.Wrap },
                    Tag = choice.Value,
                    MinHeight = 28
                };
                // Checked when the parameter string contains this choice's value. For "a;c" and
                // choice "c" the box shows checked; a null string counts as no selection.
                check.Bind(ToggleButton.IsCheckedProperty, new Binding(template.ParameterName)
                {
                    Source = command,
                    Mode = BindingMode.OneWay,
                    Converter = new FuncValueConverter<string, bool>(selected =>
                        (selected ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Contains(choice.Value))
                });
                check.Click += (_, _) =>
                {
                    // The parameter property must hold a string; the current value is reread on
                    // each click rather than cached.
                    var selected = ((string)property.GetValue(command) ?? "")
                        .Split(';', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
                    if (check.IsChecked == true)
                        selected.Add(choice.Value);
                    else
                        selected.Remove(choice.Value);
                    // Writes the set back sorted, with duplicates collapsed. Starting from "c;a",
                    // checking "b" stores "a;b;c".
                    property.SetValue(command, string.Join(";", selected.OrderBy(v => v)));
                };
                return check;
            })
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding(attribute.ItemsProperty));
        // Height is capped at 200, and horizontal scrolling is disabled so long labels wrap within
        // the fixed width.
        panel.Children.Add(new ScrollViewer
        {
            Content = items,
            MaxHeight = 200,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        return true;
    }

    /// <summary>
    /// Passes values through unchanged toward the ComboBox. On the way back, any non-string, such
    /// as null after the selection is cleared, becomes DoNothing, leaving the parameter unchanged.
    /// </summary>
    private sealed class ChoiceValueConverter : IValueConverter
    {
        internal static readonly ChoiceValueConverter Instance = new();
        public object Convert(
            object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value;

        public object ConvertBack(
            object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is string ? value : BindingOperations.DoNothing;
    }
}

/// <summary>
/// Value is what gets stored in the parameter; Label is only displayed.
/// </summary>
public sealed record ParameterChoice(string Value, string Label);
