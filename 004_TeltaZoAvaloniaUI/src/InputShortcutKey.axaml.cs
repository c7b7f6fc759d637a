/*
 * Dialog that records one keyboard shortcut for a command. The constructor loads any existing
 * shortcut and focuses the capture box. Each non-modifier key press overwrites the key and
 * modifier flags, and UpdateGestureDisplay copies them into the checkboxes, the text and the OK
 * button. Callers read the properties after the window closes, checking Canceled first.
 */
using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class InputShortcutKey : ApplicationWindow
    {
        public Key KeyPressed { get; private set; }
        public bool AltHeld { get; private set; }
        public bool CtrlHeld { get; private set; }
        public bool ShiftHeld { get; private set; }

        public bool Canceled { get; private set; }

        private readonly UiCommand? command;

        public InputShortcutKey(UiCommand? command, KeyBoardShortcutCommand? initialShortcut = null)
        {
            this.command = command;
            // Canceled starts true and only a valid OK clears it, so any other way of closing,
            // including the window frame, reports cancellation.
            Canceled = true;
            InitializeComponent();
            AttachAvaloniaEvents();
            Left = GlobalCore.UICallback.NewWindowLeft();
            Top = GlobalCore.UICallback.NewWindowTop();
            CommandNameText.Text = command == null
                ? "The selected command is no longer available."
                : $"{command.Label} ({command.Name})";

            if (initialShortcut != null)
            {
                KeyPressed = initialShortcut.PressedKey;
                CtrlHeld = initialShortcut.IsControl;
                AltHeld = initialShortcut.IsAlt;
                ShiftHeld = initialShortcut.IsShift;
                UpdateGestureDisplay();
            }

            // Focus waits for Loaded so key presses reach the capture box once the window is
            // shown.
            Loaded += (_, _) => ShortcutDisplay.Focus();
        }

        private void ShortcutDisplay_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            var key = e.Key;
            // Every key is marked handled, modifiers included, so the text box never edits its own
            // text.
            e.Handled = true;
            // A lone Ctrl, Alt, Shift or Win press returns here and keeps the previous key. For
            // example, holding Ctrl and then pressing S records S with CtrlHeld true.
            if (IsModifierKey(key)) return;

            KeyPressed = key;
            CtrlHeld = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            AltHeld = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
            ShiftHeld = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            UpdateGestureDisplay();
        }

        private static bool IsModifierKey(Key key)
        {
            return key is Key.LeftAlt or Key.RightAlt
                or Key.LeftCtrl or Key.RightCtrl
                or Key.LeftShift or Key.RightShift
                or Key.LWin or Key.RWin
                or Key.None;
        }

        private void UpdateGestureDisplay()
        {
            CtrlCheck.IsChecked = CtrlHeld;
            AltCheck.IsChecked = AltHeld;
            ShiftCheck.IsChecked = ShiftHeld;
            ShortcutDisplay.Text = KeyPressed == Key.None
                ? string.Empty
                : KeyBoardShortcutCommand.GetGesture(KeyPressed, CtrlHeld, AltHeld, ShiftHeld);
            // OK is enabled only when there is a real key and a command, which matches the guard
            // in Ok_Click.
            OkButton.IsEnabled = KeyPressed != Key.None && command != null;
        }

        private void Cancel_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Ok_Click(object? sender, RoutedEventArgs e)
        {
            if (KeyPressed == Key.None || command == null) return;

            Canceled = false;
            Close();
        }
    }
}
