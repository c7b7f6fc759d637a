/*
 * Edits a two-way bindable string Value through a TextBox. Text is copied into Value only on Enter
 * or loss of focus, so typing alone does not update the binding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using System;
using System.ComponentModel;

namespace Teltazo.AvaloniaUI;

public partial class WpfStringTextBox : TextBox
    {
    /// <summary>
    /// Registered under the name "Value" and two-way by default, so bindings write back to the
    /// source.
    /// </summary>
    public static readonly AvaloniaProperty StringValueProperty = UiProperty.Register(nameof(Value), typeof(string), typeof(WpfStringTextBox), new FrameworkPropertyMetadata { BindsTwoWayByDefault = true });
    protected override Type StyleKeyOverride => typeof(TextBox);
    public string Value
        {
        get
            {
            return (string)GetValue(StringValueProperty);
            }
        set
            {
            SetValue(StringValueProperty, value);
            }
        }
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Re-raises the event with this control as sender, keeping only the property name.
    /// </summary>
    protected void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(e.PropertyName));
        }

    public WpfStringTextBox()
        {
        InitializeComponent();
        }

    private void OnLostFocus(object sender, RoutedEventArgs e)
        {
        Evaluate();
        }

    private void OnKeyDown(object? sender, KeyEventArgs e)
        {
        if (e.Key == Key.Return)
            {
            Evaluate();
            e.Handled = true;
            }
        }

    void Evaluate()
        {
            {
            // Copies the text verbatim, with no parsing or trimming.
            Value = Text;
            }
        }
    }
