using Teltazo.AvaloniaUI;

namespace Teltazo.AvaloniaUI {

    /// <summary>
    /// Allows command event handlers to interact with command state
    /// </summary>
    public static class CheckableCommandState {
        /// <summary>
        /// Sets whether a command state has been handled
        /// </summary>
        /// <param name="parameter"></param>
        public static void SetHandled(ICheckableCommandParameter parameter) {
            // A null parameter is ignored, so handlers can call this for commands raised without a
            // parameter.
            if (parameter != null) {
                parameter.Handled = true;
            }
        }

        /// <summary>
        /// Sets whether a command is to be marked as checked
        /// </summary>
        /// <param name="isChecked"></param>
        public static void SetIsChecked(ICheckableCommandParameter parameter, bool? isChecked) {
            // Null is a valid value for isChecked and is stored as the indeterminate state. Only a
            // null parameter is ignored.
            if (parameter != null) {
                parameter.IsChecked = isChecked;
            }
        }
    }
}
