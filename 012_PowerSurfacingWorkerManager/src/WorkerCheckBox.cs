/*
 * A check box that, when disabled while dark colors are on, keeps the standard rendering for the
 * indicator and repaints the text area on top with the lighter DisabledText color.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PowerSurfacing.WorkerManager;

internal sealed class WorkerCheckBox : CheckBox
{
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Enabled || !WorkerTheme.UseDarkColors)
            return;
        // Text starts after a 20-pixel indicator scaled from 96 DPI and rounded up. At 144 DPI
        // that is 30 pixels; at 120 DPI, 25.
        var indicatorSize = (int)Math.Ceiling(20 * DeviceDpi / 96.0);
        var textBounds = new Rectangle(indicatorSize, 0, Math.Max(0, ClientSize.Width - indicatorSize), ClientSize.Height);
        using var background = new SolidBrush(BackColor);
        e.Graphics.FillRectangle(background, textBounds);
        TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, WorkerTheme.DisabledText,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | (ShowKeyboardCues ? 0 : TextFormatFlags.HidePrefix));
    }
}
