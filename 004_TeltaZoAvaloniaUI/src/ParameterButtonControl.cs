/*
 * Builds a Button for a command parameter whose first generic type argument is ButtonParameter and
 * adds it to the panel. Any other parameter type returns false, so the caller can try another
 * builder. The property is found by reflection on the command, and a click writes
 * ButtonParameter.Pressed into it. Optional ButtonParamAttribute metadata supplies light and dark
 * icon URIs and the name of a Boolean command property that drives IsEnabled through a one-way
 * binding. The button content is rebuilt whenever its effective theme variant changes.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Builds a button for a ButtonParameter property. A click writes ButtonParameter.Pressed into that
/// property.
/// </summary>
internal static class ParameterButtonControl
{
    internal static bool AddControl(CommandWithParameters command, ParameterTemplate template, StackPanel panel)
    {
        // ParameterType is expected to be generic; its first type argument decides whether this
        // builder applies.
        if (template.ParameterType.GenericTypeArguments[0] != typeof(ButtonParameter))
            return false;
        var property = command.GetType().GetProperty(template.ParameterName);
        // Once the type matches, a missing property or a non-public setter is an error rather than
        // a skip.
        if (property?.SetMethod?.IsPublic != true)
            throw new InvalidOperationException(
                $"Button parameter {template.ParameterName} requires a public setter.");

        var metadata = property.GetCustomAttribute<ButtonParamAttribute>();
        // The label falls back to the parameter name and serves as both the visible text and the
        // automation name.
        string label = template.ParameterDescription ?? template.ParameterName;
        var button = new Button
        {
            Name = template.ParameterName,
            MinHeight = 30,
            Margin = new Thickness(6, 3),
            Padding = new Thickness(6, 3),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        ToolTip.SetTip(button, template.ParameterToolTip);
        AutomationProperties.SetName(button, label);
        void ApplyTheme()
        {
            // The dark icon is used only when the theme is Dark and a dark URI is given. Otherwise
            // the plain IconUri is used, which may be null and yields a text-only button.
            string iconUri = button.ActualThemeVariant == ThemeVariant.Dark &&
                             !string.IsNullOrWhiteSpace(metadata?.DarkIconUri)
                ? metadata.DarkIconUri
                : metadata?.IconUri;
            var text = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            if (string.IsNullOrWhiteSpace(iconUri))
            {
                button.Content = text;
                return;
            }
            // The Auto column sizes to the 24-pixel icon, and the star column gives the wrapping
            // label the remaining width.
            var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 6 };
            var image = AbstractUIComponent.GetOrCreateImageFromURI(iconUri);
            image.Width = image.Height = 24;
            content.Children.Add(image);
            Grid.SetColumn(text, 1);
            content.Children.Add(text);
            button.Content = content;
        }
        ApplyTheme();
        // Each theme change builds a fresh TextBlock and, when there is an icon, a new Grid,
        // replacing the previous content.
        button.ActualThemeVariantChanged += (_, _) => ApplyTheme();

        // NotInUserInterface disables the button permanently, and no enabled-state binding is
        // attached.
        if (template.ControlTypes.HasFlag(ParameterControlTypes.NotInUserInterface))
            button.IsEnabled = false;
        else if (!string.IsNullOrWhiteSpace(metadata?.EnabledProperty))
        {
            var enabledProperty = command.GetType().GetProperty(metadata.EnabledProperty);
            // The named property must exist, be of type bool and have a public getter; anything
            // else throws.
            if (enabledProperty?.PropertyType != typeof(bool) || enabledProperty.GetMethod?.IsPublic != true)
                throw new InvalidOperationException(
                    $"Button parameter {template.ParameterName} requires readable Boolean property {metadata.EnabledProperty}.");
            button.Bind(InputElement.IsEnabledProperty, new Binding(metadata.EnabledProperty)
            {
                Source = command,
                Mode = BindingMode.OneWay
            });
        }

        button.Click += (_, e) =>
        {
            // The click is marked handled before the guards, so it does not bubble even when
            // ignored.
            e.Handled = true;
            // IsEffectivelyEnabled also reflects disabled ancestors, so a click arriving while any
            // ancestor is disabled is dropped.
            if (command.IsDisposed || !button.IsEffectivelyEnabled)
                return;
            try
            {
                property.SetValue(command, ButtonParameter.Pressed);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                // Rethrows the setter's own exception with its original stack trace instead of the
                // reflection wrapper.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        };
        panel.Children.Add(button);
        return true;
    }
}
