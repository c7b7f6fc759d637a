using System.Drawing;
using System.Windows.Forms;

namespace PowerSurfacing.WorkerManager;

internal sealed class WorkerButton : Button
{
    protected override void OnPaint(PaintEventArgs e)
    {
        // Common Controls v6 renders disabled buttons in a separate light
        // theme layer that GDI+ cannot replace. In normal-contrast dark mode,
        // render the entire control ourselves; assistive high-contrast colors
        // are respected unchanged by leaving the standard renderer in control.
        if (Enabled || !WorkerTheme.UseDarkColors)
        {
            base.OnPaint(e);
            return;
        }
        // Disabled in dark mode only: the whole face is painted here with a dim border and
        // readable grey text.
        e.Graphics.Clear(BackColor);
        ControlPaint.DrawBorder(e.Graphics, ClientRectangle, Color.FromArgb(85, 85, 90), ButtonBorderStyle.Solid);
        // Inflating by the left and top padding shrinks each side symmetrically, so right and
        // bottom padding are not used.
        var textBounds = Rectangle.Inflate(ClientRectangle, -Padding.Left, -Padding.Top);
        TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, WorkerTheme.DisabledText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | (ShowKeyboardCues ? 0 : TextFormatFlags.HidePrefix));
    }
}
