/*
 * Defines the two ribbon commands for turntable work along with their handlers. The render command
 * needs an open context and an active viewport camera, and it opens the render window. The Make
 * MP4 command is always enabled; it asks for a folder and opens the animation result window for
 * it. Both windows are shown without blocking and are owned by the dialog owner when that owner is
 * visible.
 */
using System;

using ActiproSoftware.UI.Avalonia.Controls.Bars;

using Teltazo.AvaloniaUI;

using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public static class UITurntableCommands
    {
        public static UiCommand RenderCommand { get; } = new UiCommand(
            "TurntableRenderCommand",
            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
            TurntableAnimationCmd.GetCommandName(),
            new BitmapImage(new Uri(TurntableAnimationCmd.GetURI24Resource())),
            new BitmapImage(new Uri(TurntableAnimationCmd.GetURI32Resource())),
            new BitmapImage(new Uri(TurntableAnimationCmd.GetURI24Resource().Replace(".png", ".Dark.png"))),
            new BitmapImage(new Uri(TurntableAnimationCmd.GetURI32Resource().Replace(".png", ".Dark.png"))),
            TurntableAnimationCmd.GetToolTip());

        public static UiCommand MakeMp4Command { get; } = new UiCommand(
            "TurntableMakeMp4Command",
            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
            "Make MP4",
            "avares://PowerSurfacingStudio/Resources/S_KeyshotAnimation_32.png",
            "avares://PowerSurfacingStudio/Resources/S_KeyshotAnimation_32.png",
            "Choose a final-PNG or separated-layer animation folder, preview its composition and save one or more MP4 files.");

        public static void CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Marking the query handled stops it from routing any further.
            e.Handled = true;
            e.CanExecute = Global.OpenContext is not null && Global.ActiveViewport?.Camera is not null;
        }

        public static void Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var window = new WpfTurntableRenderWindow();
            var owner = AvaloniaDialogs.Owner;
            // An owner is set only when it exists and is visible.
            if (owner != null && owner.IsVisible)
                window.Owner = owner;
            window.Show();
        }

        public static void CanMakeMp4Execute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

        public static void MakeMp4Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var owner = AvaloniaDialogs.Owner;
            var dialog = new OpenFolderDialog
            {
                Title = "Choose a PNG or separated-layer animation folder"
            };
            // Cancelling the folder dialog ends the command silently.
            if (dialog.ShowDialog(owner) != true)
                return;

            try
            {
                // The result window is built from the chosen folder with index 0.
                var window = WpfRenderResultWindow.CreateTurntableAnimationWindow(dialog.FolderName, 0);
                if (owner != null && owner.IsVisible)
                    window.Owner = owner;
                window.Show();
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                                      or ArgumentException or InvalidOperationException)
            {
                // Expected file and input errors are shown as a warning box with the exception
                // message, while exceptions of any other type propagate.
                MessageBox.Show(owner, ex.Message, "Make MP4", MessageBoxButton.OK,
                    MessageBoxImage.Warning, MessageBoxResult.None, 520);
            }
        }
    }
}
