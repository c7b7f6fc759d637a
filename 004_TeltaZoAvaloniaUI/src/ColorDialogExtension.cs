/*
 * Offers a color dialog with settable properties and a DialogResult return value, and shows a
 * ColorPaletteWindow with those settings. Changes are copied back only after the window closes.
 */
using System;

using Avalonia.Controls;

using Drawing = System.Drawing;

namespace Teltazo.AvaloniaUI;

public sealed class ColorDialogExtension : IDisposable
{
    private readonly int x;
    private readonly int y;
    private readonly string? title;

    public Drawing.Color Color { get; set; } = Drawing.Color.Black;
    public bool AllowFullOpen { get; set; } = true;
    public bool AnyColor { get; set; } = true;
    public bool SolidColorOnly { get; set; }
    public bool FullOpen { get; set; } = true;
    public int[] CustomColors { get; set; } = Array.Empty<int>();

    public ColorDialogExtension(int x = 0, int y = 0, string? title = null)
    {
        this.x = x;
        this.y = y;
        this.title = title;
    }

    public DialogResult ShowDialog(object? owner = null)
    {
        var dialog = new ColorPaletteWindow(x, y, title, Color, AllowFullOpen, AnyColor, SolidColorOnly, FullOpen, CustomColors);
        // An owner that is not an Avalonia Window is passed on as null.
        dialog.ModalOwner = owner as Avalonia.Controls.Window;

        bool? result = dialog.ShowDialog();
        // Custom colors are read back even when the dialog is cancelled, so edits to them persist
        // either way.
        CustomColors = dialog.NativeCustomColors;
        // Color is updated only on an explicit true result; false or null leaves it unchanged.
        if (result != true)
            return DialogResult.Cancel;

        Color = dialog.SelectedDrawingColor;
        return DialogResult.OK;
    }

    public void Dispose()
    {
    }
}
