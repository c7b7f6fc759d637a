/*
 * Builds and shows a WPF-style message box as an Avalonia window, with every public entry point
 * going through ShowCore inside AvaloniaDialogs.RunModal. ShowCore assembles an optional image
 * label, scrollable selectable text, an optional apply-to-all checkbox and a button row. It
 * records the clicked choice in a captured local and returns it once the window has closed. A
 * visible owner gets a modal ShowDialog; otherwise the window is shown standalone and awaited
 * through its Closed event. The Show overloads discard the apply-to-all flag, while
 * ShowWithApplyToAll returns it.
 */
namespace Teltazo.AvaloniaUI
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Layout;
    using Avalonia.Media;
    using System;
    using System.Threading.Tasks;
    using Teltazo.VPGATopLevelObjects;

    public static class MessageBox
    {
        public const double DefaultWidth = 520;

        public static MessageBoxResult Show(string text, string caption = "Power Surfacing",
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None, double width = DefaultWidth)
        {
            // Uses AvaloniaDialogs.TryOwner, which may be null; ShowCore copes with a missing
            // owner.
            return Show(AvaloniaDialogs.TryOwner, text, caption, buttons, image, defaultResult, width);
        }

        public static MessageBoxResult Show(Window? owner, string text, string caption = "Power Surfacing",
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None, double width = DefaultWidth)
        {
            // ShowCore returns a tuple, so .Result here selects its MessageBoxResult element
            // rather than waiting on a task.
            return ShowCore(owner, text, caption, buttons, image, defaultResult, width, null).Result;
        }

        public static (MessageBoxResult Result, bool ApplyToAll) ShowWithApplyToAll(string text, string caption,
            string applyToAllText = "Do this for all remaining items")
        {
            // Always Yes/No/Cancel with a question label and No as the default button.
            return ShowCore(AvaloniaDialogs.TryOwner, text, caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                MessageBoxResult.No, DefaultWidth, applyToAllText);
        }

        private static (MessageBoxResult Result, bool ApplyToAll) ShowCore(Window? owner, string text, string caption,
            MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult, double width, string? applyToAllText)
        {
            return AvaloniaDialogs.RunModal(async () =>
            {
                Window? dialogOwner = owner ?? AvaloniaDialogs.TryOwner;
                // This is the answer returned if the window closes without a button click: OK for
                // OK, No for YesNo, and Cancel for OKCancel and YesNoCancel.
                MessageBoxResult result = buttons == MessageBoxButton.OK ? MessageBoxResult.OK :
                    (buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel);
                Window window = new Window
                {
                    Title = caption ?? "Power Surfacing",
                    Width = width,
                    SizeToContent = SizeToContent.Height,
                    MaxHeight = 700,
                    CanResize = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ShowInTaskbar = false
                };
                // The width is capped only when a caller asks for more than the default. The
                // working area in pixels is divided by the screen scaling and 40 is subtracted.
                // For example, 3840 pixels at scaling 2 gives a MaxWidth of 1880. Math.Max keeps
                // the cap at least 1.
                if (width > DefaultWidth)
                {
                    var screen = dialogOwner != null ? dialogOwner.Screens.ScreenFromWindow(dialogOwner) : window.Screens.Primary;
                    if (screen != null)
                        window.MaxWidth = Math.Max(1, screen.WorkingArea.Width / screen.Scaling - 40);
                }
                StackPanel content = new StackPanel { Margin = new Thickness(20), Spacing = 18 };
                if (image != MessageBoxImage.None)
                    content.Children.Add(new TextBlock { Text = image.ToString(), FontWeight = FontWeight.SemiBold });
                content.Children.Add(new ScrollViewer
                {
                    MaxHeight = 500,
                    Content = new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap }
                });
                CheckBox? applyToAll = null;
                if (!string.IsNullOrWhiteSpace(applyToAllText))
                {
                    applyToAll = new CheckBox { Name = "ApplyToAllRemainingItems", Content = applyToAllText, IsChecked = false };
                    content.Children.Add(applyToAll);
                }
                StackPanel buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
                var choices = buttons switch
                {
                    MessageBoxButton.YesNo => new[] { MessageBoxResult.Yes, MessageBoxResult.No },
                    MessageBoxButton.YesNoCancel => new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel },
                    MessageBoxButton.OKCancel => new[] { MessageBoxResult.OK, MessageBoxResult.Cancel },
                    _ => new[] { MessageBoxResult.OK }
                };
                // A default that has no matching button falls back to the first choice. For
                // example, YesNo with a default of OK makes Yes the default.
                if (!Array.Exists(choices, choice => choice == defaultResult)) defaultResult = choices[0];
                foreach (MessageBoxResult choice in choices)
                {
                    Button button = new Button
                    {
                        Content = choice.ToString(),
                        MinWidth = 80,
                        IsDefault = choice == defaultResult,
                        IsCancel = choice == MessageBoxResult.Cancel || (buttons == MessageBoxButton.OK && choice == MessageBoxResult.OK)
                    };
                    // The choice is stored before Close, so the value returned after the window
                    // closes is the clicked button.
                    button.Click += (_, _) => { result = choice; window.Close(); };
                    buttonPanel.Children.Add(button);
                }
                content.Children.Add(buttonPanel);
                window.Content = content;
                // Modal display is used only when an owner exists and is visible. Otherwise the
                // window centers on screen and appears in the taskbar so it can still be found.
                if (dialogOwner?.IsVisible == true)
                {
                    await window.ShowDialog(dialogOwner);
                }
                else
                {
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    window.ShowInTaskbar = true;
                    // Completing on Closed makes the non-modal path resume only after the window
                    // closes, the same point at which the modal await returns.
                    System.Threading.Tasks.TaskCompletionSource<bool> closed = new System.Threading.Tasks.TaskCompletionSource<bool>();
                    window.Closed += (_, _) => closed.TrySetResult(true);
                    window.Show();
                    await closed.Task;
                }
                // ApplyToAll is true only when the box is checked and the answer is Yes or No. A
                // Cancel click, or closing without a click (which leaves Cancel), yields false.
                return (result, applyToAll?.IsChecked == true && (result == MessageBoxResult.Yes || result == MessageBoxResult.No));
            });
        }
    }
}
