/*
 * Holds the drag-state fields used by the spinner pointer handlers, and forwards the number-box
 * interface's IsEnabled and PropertyChanged members to the control's own.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfParsedPercentNumberBox : UserControl
    {
        /// <summary>
        /// This flag is set when a spinner is pressed, and cleared on release or when pointer
        /// capture is lost.
        /// </summary>
        private bool m_mouseDownOnSpinner;
        private bool m_draggingSpinner;
        private double m_prevValue;
        private double m_mouseXDown;
        private double m_mouseYDown;

        bool IWpfParsedNumberBox.IsEnabled
        {
            get { return IsEnabled; }
            set { IsEnabled = value; }
        }

        event EventHandler<AvaloniaPropertyChangedEventArgs> IWpfParsedNumberBox.PropertyChanged
        {
            add => PropertyChanged += value;
            remove => PropertyChanged -= value;
        }
    }
}
