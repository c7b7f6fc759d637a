/*
 * Dialog that asks for a new customization name and reports it through NewName. Create copies the
 * text box value into it and closes, while Cancel sets it to null and closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using static Teltazo.SolidsSharp.Core.GlobalCore;

namespace Teltazo.AvaloniaUI;

public partial class CreateNewCustomizationWindow : ApplicationWindow
{
    public string? NewName { get; set; }

    public CreateNewCustomizationWindow()
    {
        // Starting at null means closing the window any other way also reports no name.
        NewName = null;

        InitializeComponent(true);

        //set location just offset from main window location
        Left = UICallback.NewWindowLeft();
        Top = UICallback.NewWindowTop();
    }

    /// <summary>
    /// Forwards to Create_Click, so both paths set the result the same way.
    /// </summary>
    private void AvaloniaEvent1(object? sender, RoutedEventArgs e)
    {
        Create_Click(sender, e);
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        NewName = NewCustomizationName.Text;

        Close();
    }

    private void AvaloniaEvent2(object? sender, RoutedEventArgs e)
    {
        Cancel_Click(sender, e);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        NewName = null;

        Close();
    }
}
