using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System.ComponentModel;

namespace Teltazo.AvaloniaUI {

    /// <summary>
    /// FloatingWindow is the base window class for all windows that have custom ShowDialogAsSWChild to
    /// enable SolidWorks form dialogs/message boxes to show and hide right with SWX.
    /// </summary>
    public class FloatingWindow : ApplicationWindow {

        #region Properties...

        /// <summary>
        /// Mirrors IsVisible, so a window hidden by a close request reports false.
        /// </summary>
        public bool IsShown {
            get {
                return IsVisible;
            }
        }

        #endregion

        #region Initialize...

        /// <summary>
        /// Kept out of the taskbar and above other windows. Manual startup location lets a Position
        /// set by the caller take effect.
        /// </summary>
        public FloatingWindow() {
            ShowInTaskbar = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
        }

        public FloatingWindow(int left, int top) : this() {
            Position = new PixelPoint(left, top);
        }

        #endregion

        /// <summary>
        /// InitializeOnShow runs before the window opens, on every call.
        /// </summary>
        public void ShowDialogAsSWChild() {
            InitializeOnShow();
            ShowDialog();
        }

        /// <summary>
        /// InitializeOnShow runs on every call, even when the window is already visible and is only
        /// activated.
        /// </summary>
        public void ShowForm() {
            InitializeOnShow();
            if (!IsVisible) {
                Show();
            } else {
                Activate();
            }
        }

        /// <summary>
        /// Override to Initialize form when it is shown.
        /// </summary>
        public virtual void InitializeOnShow() {
        }

        /// <summary>
        /// setLocationDefault is not read. The window is only hidden and keeps its position.
        /// </summary>
        public void HideForm(bool setLocationDefault = true) {
            Hide();
        }

        /// <summary>
        /// Shows/Hides form.
        /// </summary>
        /// <param name="showForm">Check if command should be shown or hidden.</param>
        public void ChangeFormVisibility(bool showForm) {
            if (showForm) {
                ShowForm();
            } else {
                HideForm();
            }
        }

        /// <summary>
        /// Enables/Disables the controls for interaction
        /// </summary>
        /// <param name="enable"> True to enable/False to disable</param>
        public virtual void EnableControls(bool enable) {
            // Only the root content is toggled, so child controls follow through Avalonia's
            // enabled-state inheritance. Content that is not a Control is left untouched.
            if (Content is Control c) {
                c.IsEnabled = enable;
            }
        }

        /// <summary>
        /// Every close request is turned into a hide. The window instance survives for reuse
        /// through ShowForm and is never closed through this path.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e) {
            // don't allow for the dialog to close
            HideForm();
            // Set before the base call so base handling and Closing subscribers see the close as
            // cancelled.
            e.Cancel = true;

            base.OnClosing(e);
        }

    }
}
