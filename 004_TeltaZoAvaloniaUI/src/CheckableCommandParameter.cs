using Avalonia;

namespace Teltazo.AvaloniaUI {

    /// <summary>
    /// Carries check-state results back from a command handler to the caller that raised the
    /// command.
    /// </summary>
    public class CheckableCommandParameter : AvaloniaObject, ICheckableCommandParameter {

        /// <summary>
        /// Gets or sets whether the event handler should further handle this command by using
        /// its own routines
        /// </summary>
        public bool Handled { get; set; }

        /// <summary>
        /// Gets or sets whether a command is to be marked as checked
        /// </summary>
        public bool? IsChecked { get; set; }

        /// <summary>
        /// Gets or sets a custom tag object
        /// </summary>
        public object Tag { get; set; }
    }

}
