/*
 * Handles this window's events: post-processing controls, turntable frame navigation and playback,
 * pan and zoom of the rendered image, PNG saving and keyboard shortcuts. Most post-processing
 * handlers follow one pattern: return while `loadingPostControls` is set or `postSettings` is
 * null, write the control's value into the shared `postSettings` object, then call
 * `QueuePostProcessing`. Panning is a three-step sequence: the left-button press records the start
 * point and scroll offsets and captures the pointer, each move scrolls relative to those values,
 * and release or capture loss calls `StopPanning`.
 */
using System;
using System.Globalization;
using System.IO;
using Teltazo.Imaging;
using Teltazo.VPGATopLevelObjects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Input;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfRenderResultWindow : ApplicationWindow
    {
        private void PostEdgeGlow_Changed(object sender, RoutedEventArgs e)
        {
            // Returning while controls are being loaded keeps the code that fills the controls
            // from writing back into the settings and queuing work it did not ask for.
            if (this.loadingPostControls || this.postSettings is null)
                return;

            // `IsChecked` is a nullable bool, so comparing with true turns both false and null
            // into false.
            this.postSettings.EdgeGlowEnabled = this.postEdgeGlow!.IsChecked == true;
            this.LoadPostEdgeGlowControls();
            this.QueuePostProcessing(true, true);
        }

        private void PostEdgeGlowColor_Click(object sender, RoutedEventArgs e)
        {
            this.ChoosePostEdgeGlowColor();
        }

        private async void PostProcessTimer_Tick(object sender, EventArgs e)
        {
            // Stopping before the await keeps the timer from ticking again while this processing
            // pass is still running.
            this.postProcessTimer!.Stop();
            await this.ApplyPostProcessingAsync();
        }

        private void ExportDiffuse_Click(object sender, RoutedEventArgs e)
        {
            // `postCache` may be null, and the null-conditional then passes a null layer to
            // `ExportLightingLayer`.
            this.ExportLightingLayer(this.postCache?.Diffuse, "Diffuse");
        }

        private void ExportSpecular_Click(object sender, RoutedEventArgs e)
        {
            this.ExportLightingLayer(this.postCache?.Specular, "Specular");
        }

        private void PostView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.loadingPostControls || this.postSettings is null)
                return;

            // The array order must match the combo box items. `Math.Max` turns a `SelectedIndex`
            // of -1 (no selection) into 0, so index -1 gives "Agx" and index 2 gives "Aces20".
            string[] values = ["Agx", "KhronosPbrNeutral", "Aces20", "Aces13", "Standard"];
            this.postSettings.ViewTransform = values[Math.Max(0, this.postView!.SelectedIndex)];
            // The look list only applies to the first view transform, so `postLook` is enabled
            // only when index 0 is selected.
            this.postLook!.IsEnabled = this.postView.SelectedIndex == 0;
            this.QueuePostProcessing(true, true);
        }

        private void PostLook_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.loadingPostControls || this.postSettings is null)
                return;

            // This follows the same index-to-name mapping as the view list: -1 or 0 gives "None"
            // and 6 gives "VeryHighContrast".
            string[] values = ["None", "VeryLowContrast", "LowContrast", "MediumLowContrast", "MediumHighContrast", "HighContrast", "VeryHighContrast"];
            this.postSettings.AgxLook = values[Math.Max(0, this.postLook!.SelectedIndex)];
            this.QueuePostProcessing(true, true);
        }

        private void PostBackground_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.loadingPostControls || this.postSettings is null)
                return;

            // The mode is stored as the raw combo index, with -1 clamped to 0.
            this.postSettings.BackgroundMode = Math.Max(0, this.postBackground!.SelectedIndex);
            this.UpdatePostBackgroundButtons();
            this.QueuePostProcessing(true, true);
        }

        private void ChoosePostBackgroundImage_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff";
            dialog.CheckFileExists = true;

            // `ShowDialog` returns a nullable bool, and only an explicit true continues.
            if (dialog.ShowDialog(this) != true)
                return;

            // Mode 1 goes with the chosen image path. Setting `SelectedIndex` raises
            // `PostBackground_SelectionChanged`, which also refreshes the background buttons.
            this.postSettings!.BackgroundImagePath = dialog.FileName;
            this.postSettings.BackgroundMode = 1;
            this.postBackground!.SelectedIndex = 1;
            this.QueuePostProcessing(true, true);
        }

        private void ChoosePostColor_Click(object sender, RoutedEventArgs e)
        {
            // False selects the primary colour and true selects the alternate colour.
            this.ChoosePostColor(false);
        }

        private void ChoosePostAlternateColor_Click(object sender, RoutedEventArgs e)
        {
            this.ChoosePostColor(true);
        }

        private void PostClipping_Checked(object sender, RoutedEventArgs args)
        {
            // Both the Checked and Unchecked events route to `PostClippingChanged`. Checking
            // `IsChecked` again means each handler forwards only the state its event reports. The
            // cast throws if the sender is not a `ToggleButton`.
            if (((Avalonia.Controls.Primitives.ToggleButton)sender).IsChecked == true)
                this.PostClippingChanged(sender, args);
        }

        private void PostClipping_Unchecked(object sender, RoutedEventArgs args)
        {
            if (((Avalonia.Controls.Primitives.ToggleButton)sender).IsChecked == false)
                this.PostClippingChanged(sender, args);
        }

        private void RestorePostDefaults_Click(object sender, RoutedEventArgs e)
        {
            // Defaults are restored before queuing, so the next processing pass uses the restored
            // settings.
            this.RestorePostDefaults();
            this.QueuePostProcessing(true, true);
        }

        private async void ExportPostExr_Click(object sender, RoutedEventArgs e)
        {
            await this.ExportPostExrAsync();
        }

        private void ViewRendererBeauty_Click(object sender, RoutedEventArgs e)
        {
            this.ViewRendererBeauty();
        }

        private void SaveRendererMultilayerExr_Click(object sender, RoutedEventArgs e)
        {
            this.SaveRendererMultilayerExr();
        }

        internal static void UpdateDisplayLayerCheckBox(CheckBox? control, string path)
        {
            if (control is null)
                return;

            // The check box is enabled only when the cached layer file exists on disk, and the
            // tooltip text changes to match. A null control is ignored.
            control.IsEnabled = File.Exists(path);
            ToolTip.SetTip(control, control.IsEnabled ? "Show or hide this cached display layer without rerendering. It has no lighting, shadows or reflections." : "No separate layer is available. Enable Display edges and Composite edges as separate layers, then render again.");
        }

        private void PreviousTurntableFrame_Click(object sender, RoutedEventArgs e)
        {
            // The buttons and the playback timer pass true, while the slider handler passes false.
            this.SelectTurntableFrame(this.turntableFrameIndex - 1, true);
        }

        private void ToggleTurntablePlayback_Click(object sender, RoutedEventArgs e)
        {
            this.ToggleTurntablePlayback();
        }

        private void NextTurntableFrame_Click(object sender, RoutedEventArgs e)
        {
            this.SelectTurntableFrame(this.turntableFrameIndex + 1, true);
        }

        private void TurntableFrameSlider_ValueChanged(object sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            // The slider value is a double and is rounded to a frame index, so 3.6 becomes 4. The
            // call is skipped when the rounded value already equals the current frame.
            int frame = (int)Math.Round(this.turntableFrameSlider!.Value);

            if (frame != this.turntableFrameIndex)
                this.SelectTurntableFrame(frame, false);
        }

        private void TurntableFrameRate_LostFocus(object sender, FocusChangedEventArgs e)
        {
            this.CommitTurntableFrameRate();
        }

        private void TurntableFrameRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.CommitTurntableFrameRate();
        }

        private void CancelTurntableWork_Click(object sender, RoutedEventArgs e)
        {
            this.CancelTurntableWork();
        }

        private void TurntablePlaybackTimer_Tick(object? sender, EventArgs e)
        {
            // The modulo wraps playback around. With 12 frames, index 11 becomes (11 + 1) % 12 =
            // 0.
            this.SelectTurntableFrame((this.turntableFrameIndex + 1) % this.turntableDisplayFrames!.Length, true);
        }

        private void StartTurntablePlayback_Click(object sender, RoutedEventArgs e)
        {
            this.turntablePlaybackTimer!.Start();
        }

        private void OnTurntableEncodingProgress(int percent, string text)
        {
            this.ReportTurntableEncodingProgress(percent, text);
        }

        private void WindowViewSaveTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping first makes each start of the timer produce exactly one save.
            this.windowViewSaveTimer.Stop();
            this.SaveWindowLocation();
        }

        private void ImageScrollViewer_PreviewMouseWheel(object sender, PointerWheelEventArgs e)
        {
            // The pointer position relative to the viewer is the zoom anchor. Scrolling up
            // multiplies the zoom by 1.15 and scrolling down divides it, so zoom 1 becomes 1.15 or
            // about 0.87. Setting `Handled` stops the viewer from also scrolling.
            Point point = e.GetPosition(this.ImageScrollViewer);
            this.SetZoom(e.Delta.Y > 0 ? this.zoom * 1.15 : this.zoom / 1.15, point);
            e.Handled = true;
        }

        private void ImageScrollViewer_PreviewMouseLeftButtonDown(object sender, PointerEventArgs e)
        {
            // Only the left button starts work here. A Cryptomatte pick has priority, and a click
            // it consumes does not start panning.
            if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                return;
            if (this.TryPickCryptomatte(e))
                return;
            this.isPanning = true;
            // The start position and offsets are kept so that each move can compute an absolute
            // offset instead of adding up small deltas. Capturing the pointer keeps move events
            // arriving when the pointer leaves the viewer.
            this.panStart = e.GetPosition(this.ImageScrollViewer);
            this.panStartHorizontalOffset = this.ImageScrollViewer.Offset.X;
            this.panStartVerticalOffset = this.ImageScrollViewer.Offset.Y;
            this.ImageScrollViewer.Cursor = Cursors.SizeAll;
            this.panPointer = e.Pointer;
            e.Pointer.Capture(this.ImageScrollViewer);
            e.Handled = true;
        }

        private void ImageScrollViewer_PreviewMouseMove(object sender, PointerEventArgs e)
        {
            if (!this.isPanning || !e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                return;

            Point position = e.GetPosition(this.ImageScrollViewer);
            // New offset = start offset + (start − current). Dragging 50 px to the right from
            // offset 200 gives 150, so the content follows the pointer.
            this.ImageScrollViewer.ScrollToHorizontalOffset(this.panStartHorizontalOffset + this.panStart.X - position.X);
            this.ImageScrollViewer.ScrollToVerticalOffset(this.panStartVerticalOffset + this.panStart.Y - position.Y);
            e.Handled = true;
        }

        private void ImageScrollViewer_PreviewMouseLeftButtonUp(object sender, PointerEventArgs e)
        {
            this.StopPanning();
            e.Handled = true;
        }

        private void ImageScrollViewer_LostMouseCapture(object sender, PointerCaptureLostEventArgs e)
        {
            this.StopPanning();
        }

        private void StopPanning()
        {
            this.isPanning = false;
            this.ImageScrollViewer.Cursor = Cursors.Arrow;
            // `panPointer` is cleared before capture is released. Releasing capture raises
            // `LostMouseCapture`, which calls back into this method, and because the field is
            // already null that second call does nothing more.
            IPointer? pointer = this.panPointer;
            this.panPointer = null;

            if (pointer?.Captured == this.ImageScrollViewer)
                pointer.Capture(null);
        }

        private void ImageScrollViewer_SizeChanged(object sender, Avalonia.Controls.SizeChangedEventArgs e)
        {
            // The image is refitted only while fit-to-window mode is on and the window has loaded.
            if (this.fitToWindow && this.IsLoaded)
                this.FitImageToWindow();
        }

        private void SaveImageAs_Click(object sender, RoutedEventArgs e)
        {
            // A source that is null or not a `BitmapSource` leaves nothing to save.
            BitmapSource? frame = this.RenderImage.Source as BitmapSource;

            if (frame is null)
            {
                return;
            }

            // The dialog opens in the render files directory when it exists. `Directory.Exists`
            // returns false for null, and the folder of the source image is used instead.
            string? outputFolder = RenderFilesDirectoryStore.DirectoryPath;
            SaveFileDialog dialog = new SaveFileDialog
            {
                AddExtension = true,
                CheckPathExists = true,
                DefaultExt = ".png",
                FileName = this.CreateRenderFileName(".png"),
                Filter = "PNG Image (*.png)|*.png",
                InitialDirectory = Directory.Exists(outputFolder) ? outputFolder : Path.GetDirectoryName(this.sourceImageFilePath),
                OverwritePrompt = true,
                Title = "Save as PNG"
            };

            if (dialog.ShowDialog(this) == true)
            {
                this.SaveDisplayedPng(dialog.FileName, frame);
            }
        }

        private void SaveDisplayedPng(string destination, BitmapSource frame)
        {
            try
            {
                // The status text changes only after a successful write. The listed I/O, access,
                // support and argument exceptions show a message box, and any other exception
                // propagates.
                WriteFramePng(destination, frame);
                this.StatusTextBlock.Text = $"Saved: {destination}";
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is NotSupportedException || ex is ArgumentException)
            {
                MessageBox.Show(
                    this,
                    $"Unable to save the rendered image. {ex.Message}",
                    "Save Rendered Image",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    MessageBoxResult.None,
                    520);
            }
        }

        private static void WriteFramePng(string destination, BitmapSource frame)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frame));

            using FileStream stream = new FileStream(destination, FileMode.Create, FileAccess.Write);
            encoder.Save(stream);
        }

        private string CreateRenderFileName(string extension)
        {
            string safeRendererName = this.rendererName!;

            // Each character that is invalid in file names is replaced with '_', so on platforms
            // where '/' is invalid "A/B" becomes "A_B".
            foreach (char invalidCharacter in Path.GetInvalidFileNameChars())
            {
                safeRendererName = safeRendererName.Replace(invalidCharacter, '_');
            }

            // The timestamp uses local time. The invariant culture keeps the digits and separators
            // independent of the user's locale, giving names such as `..._20240131_142500.png`.
            return "PowerSurfacing_" + safeRendererName + "_" + DateTime.Now.ToString(
                "yyyyMMdd_HHmmss",
                CultureInfo.InvariantCulture) + extension;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While a Cryptomatte pick is in progress, Escape only cancels the pick and skips all
            // other shortcuts.
            if (e.Key == Key.Escape && this.cryptomattePick is not null)
            {
                this.CancelCryptomattePick();
                this.PostProcessStatus.Text = "Cryptomatte picking cancelled.";
                e.Handled = true;
                return;
            }

            // Comparing `Modifiers` for equality requires Control alone, so Ctrl+Shift+S does not
            // match. Ctrl+0 fits the image to the window and Ctrl+1 sets 100% zoom.
            if (Keyboard.Modifiers == KeyModifiers.Control && e.Key == Key.S)
            {
                this.SaveImageAs_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == KeyModifiers.Control && e.Key == Key.D0)
            {
                this.FitImageToWindow();
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == KeyModifiers.Control && e.Key == Key.D1)
            {
                this.SetZoom(1d);
                e.Handled = true;
            }
            else if (AvaloniaDialogs.Owner.FocusManager?.GetFocusedElement() is TextBox)
            {
                return;
            }
            else if (e.Key == Key.Add || e.Key == Key.OemPlus)
            {
                // The keyboard zoom step is 1.25, larger than the wheel step of 1.15. Zoom 2
                // becomes 2.5 here, and minus turns it into 1.6.
                this.SetZoom(this.zoom * 1.25);
                e.Handled = true;
            }
            else if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
            {
                this.SetZoom(this.zoom / 1.25);
                e.Handled = true;
            }
        }

    }
}
