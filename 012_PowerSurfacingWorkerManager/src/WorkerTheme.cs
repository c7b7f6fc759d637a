/*
 * Keeps a dark-mode switch and a fixed palette, and recolors whole control trees to match. Dark
 * colors apply only when DarkMode is set and Windows high contrast is off, so painting checks
 * UseDarkColors rather than DarkMode. Apply walks a control and all its descendants. It gives
 * editable controls a surface color and the rest a background color, flat-styles buttons, and
 * hooks number boxes so their colors follow their enabled state. ShowMessage uses the system
 * message box unless dark colors are on; in that case it builds a similar dialog and themes it
 * with Apply.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PowerSurfacing.WorkerManager;

internal static class WorkerTheme
{
    internal static bool DarkMode { get; set; }

    internal static bool UseDarkColors => DarkMode && !SystemInformation.HighContrast;

    internal static Color Background => Color.FromArgb(32, 32, 32);
    internal static Color Surface => Color.FromArgb(45, 45, 48);
    internal static Color Foreground => Color.FromArgb(235, 235, 235);
    internal static Color DisabledText => Color.FromArgb(185, 185, 190);

    internal static void Apply(Control control)
    {
        var dark = UseDarkColors;
        // Text boxes, list boxes, list views and up-down controls count as editable. They get
        // Surface in dark mode and the system Window color otherwise.
        var editable = control is TextBoxBase or ListBox or ListView or UpDownBase;
        control.BackColor = dark
            ? editable
                ? Surface
                : Background
            : editable
                ? SystemColors.Window
                : SystemColors.Control;
        control.ForeColor = dark ? Foreground : SystemColors.ControlText;
        if (control is Button button)
        {
            // Visual-style back color must be off and the style flat, or the button ignores
            // BackColor and the FlatAppearance colors.
            button.UseVisualStyleBackColor = !dark;
            button.FlatStyle = dark ? FlatStyle.Flat : FlatStyle.Standard;
            button.BackColor = dark ? Surface : SystemColors.Control;
            button.FlatAppearance.BorderColor = dark ? Color.FromArgb(110, 110, 115) : SystemColors.ControlDark;
            button.FlatAppearance.MouseOverBackColor = dark ? Color.FromArgb(65, 65, 70) : SystemColors.ControlLight;
            button.FlatAppearance.MouseDownBackColor = dark ? Color.FromArgb(80, 80, 90) : SystemColors.ControlDark;
        }
        if (control is NumericUpDown numeric)
        {
            // Removing the handler before adding it keeps exactly one subscription when Apply runs
            // again on the same control.
            numeric.EnabledChanged -= NumberEnabledChanged;
            numeric.EnabledChanged += NumberEnabledChanged;
        }
        foreach (Control child in control.Controls)
            Apply(child);
        // This runs after the child loop, because that loop just gave the number box's inner parts
        // the generic colors. This call replaces them with the enabled-state pair.
        if (control is NumericUpDown numberControl)
            NumberEnabledChanged(numberControl, EventArgs.Empty);
        control.Invalidate();
    }

    private static void NumberEnabledChanged(object? sender, EventArgs e)
    {
        var numeric = (NumericUpDown)sender!;
        // In dark mode, an enabled box gets Surface with Foreground, and a disabled one gets a
        // light gray fill with ControlText. Without dark colors, both states use Window and
        // ControlText.
        var background = UseDarkColors
            ? numeric.Enabled ? Surface : Color.FromArgb(205, 205, 210)
            : SystemColors.Window;
        var foreground = UseDarkColors && numeric.Enabled
            ? Foreground
            : SystemColors.ControlText;
        numeric.BackColor = background;
        numeric.ForeColor = foreground;
        foreach (Control child in numeric.Controls)
        {
            child.BackColor = background;
            child.ForeColor = foreground;
        }
    }

    internal static DialogResult ShowMessage(
        Form owner, string text, string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        if (!UseDarkColors)
            return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
        // Any MessageBoxButtons value other than YesNo gets a single OK button.
        using var dialog = new Form
        {
            Text = caption, Icon = owner.Icon, ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.Dpi,
            ClientSize = new Size(620, 300), MinimumSize = new Size(440, 220), MinimizeBox = false,
            MaximizeBox = false
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), RowCount = 2, ColumnCount = 2 };
        // The icon column is 46 pixels wide, or zero when no icon is asked for, so the text then
        // takes the full width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, icon == MessageBoxIcon.None ? 0 : 46));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var systemIcon = icon switch
        {
            MessageBoxIcon.Error => SystemIcons.Error,
            MessageBoxIcon.Warning => SystemIcons.Warning,
            MessageBoxIcon.Question => SystemIcons.Question,
            MessageBoxIcon.Information => SystemIcons.Information,
            _ => null
        };
        // The bitmap is disposed only when the method returns, after the modal dialog has closed.
        using var image = systemIcon?.ToBitmap();
        if (image is not null)
            layout.Controls.Add(new PictureBox
            {
                Image = image, SizeMode = PictureBoxSizeMode.CenterImage,
                Size = new Size(40, 40)
            }, 0, 0);
        // A read-only, borderless multiline text box holds the message so long text can scroll.
        // Line endings are first reduced to LF and then all expanded to CRLF, so mixed input comes
        // out uniform.
        var label = new TextBox
        {
            Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
            ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, TabStop = false
        };
        layout.Controls.Add(label, 1, 0);
        var panel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 12, 0, 0) };
        if (buttons == MessageBoxButtons.YesNo)
        {
            // Click actions are empty; the DialogResult set on each button closes the modal dialog
            // and becomes its return value.
            var no = MainForm.Button("No", () => { });
            no.DialogResult = DialogResult.No;
            var yes = MainForm.Button("Yes", () => { });
            yes.DialogResult = DialogResult.Yes;
            panel.Controls.Add(no); panel.Controls.Add(yes);
            // Button2 as the default makes No the accept button; otherwise Yes is. Escape always
            // returns No.
            dialog.AcceptButton = defaultButton == MessageBoxDefaultButton.Button2 ? no : yes;
            dialog.CancelButton = no;
        }
        else
        {
            var ok = MainForm.Button("OK", () => { });
            ok.DialogResult = DialogResult.OK;
            panel.Controls.Add(ok);
            // With only OK, both Enter and Escape return OK.
            dialog.AcceptButton = dialog.CancelButton = ok;
        }
        layout.Controls.Add(panel, 0, 1); layout.SetColumnSpan(panel, 2);
        dialog.Controls.Add(layout);
        Apply(dialog);
        // This is set after Apply, which gave the text box the editable Surface color, so the
        // message sits on the plain dialog background.
        label.BackColor = Background;
        // Focus moves to the accept button once the dialog is visible, so the keyboard starts on
        // the default choice.
        dialog.Shown += (_, _) => ((Control)dialog.AcceptButton!).Focus();
        return dialog.ShowDialog(owner);
    }
}
