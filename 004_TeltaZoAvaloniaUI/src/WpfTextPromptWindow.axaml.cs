using Avalonia.Interactivity;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Asks for one line of text. ShowDialog returns true when OK was pressed, and Value then holds
/// the text as typed.
/// </summary>
public partial class WpfTextPromptWindow : ApplicationWindow
{
    public WpfTextPromptWindow()
    {
        InitializeComponent();
    }

    public WpfTextPromptWindow(string title, string prompt, string initialValue)
        : this()
    {
        Title = title;
        PromptText.Text = prompt;
        ValueTextBox.Text = initialValue ?? string.Empty;
        Left = GlobalCore.UICallback.NewWindowLeft();
        Top = GlobalCore.UICallback.NewWindowTop();
        Opened += (_, _) =>
        {
            ValueTextBox.Focus();
            ValueTextBox.SelectAll();
        };
    }

    /// <summary>The text in the box; never null.</summary>
    public string Value => ValueTextBox.Text ?? string.Empty;

    private void Ok_Click(object? sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
