using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Teltazo.WPFCommon
{
    /// <summary>
    /// details for the
    /// WpfParsedUnitNumberBox control.
    /// </summary>
    public partial class WpfParsedUnitNumberBox : UserControl
    {
        /// <summary>
        /// The Value dependency property
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
                DependencyProperty.Register(
                        "Value",
                        typeof(Double?),
                        typeof(WpfParsedUnitNumberBox),
                        new FrameworkPropertyMetadata { BindsTwoWayByDefault = true });

        /// <summary>
        /// The Value dependency property
        /// </summary>
        public Double? Value
        {
            get { return (Double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// The Increment dependency property
        /// </summary>
        public static readonly DependencyProperty IncrementProperty =
                DependencyProperty.Register(
                        "Increment",
                        typeof(Double),
                        typeof(WpfParsedUnitNumberBox));

        /// <summary>
        /// The Increment dependency property
        /// </summary>
        public Double Increment
        {
            get { return (Double)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        /// <summary>
        /// Starts true and binds two-way by default, like Value.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
                DependencyProperty.Register(
                        "IsExpanded",
                        typeof(Boolean),
                        typeof(WpfParsedUnitNumberBox),
                        new FrameworkPropertyMetadata
                        {
                            BindsTwoWayByDefault = true,
                            DefaultValue = true
                        });

        /// <summary>
        /// The IsExpanded dependency property
        /// </summary>
        public Boolean IsExpanded
        {
            get { return (Boolean)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }

        // Mouse data for the spinner button
        private static double m_mouseXDown = 0.0f;
        private static double m_mouseYDown = 0.0f;

        /// <summary>
        /// Drag state. Both flags are set only by spinner presses and moves, and cleared only on
        /// spinner mouse up.
        /// </summary>
        private Boolean m_mouseDownOnSpinner;
        private Boolean m_draggingSpinner;
        private Double m_prevValue;

        /// <summary>
        /// constructor for WpfParsedUnitNumberBox
        /// </summary>
        public WpfParsedUnitNumberBox()
        {
            // The registration gives no default, so without this Increment would be 0.
            Increment = 1.0;
            InitializeComponent();
        }

        /// <summary>
        /// increase value only
        /// </summary>
        public void OnIncreaseButtonClick(object sender, RoutedEventArgs e)
        {
            // Any exception from the unit text box ends here and is not passed on to the caller.
            try
            {
                MyTextBox.IncreaseValue();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// decrease value only
        /// </summary>
        public void OnDecreaseButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                MyTextBox.DecreaseValue();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The mouse down event for the spinner button
        /// </summary>
        /// <param name="sender">The sender object mouse down on spinner</param>
        /// <param name="e">The event arguments related to the mouse</param>
        public void OnSpinnerMouseDown(object sender, MouseEventArgs e)
        {
            // The position is relative to this control, the same frame OnMouseMove uses, so their
            // difference is a true distance.
            m_mouseXDown = e.GetPosition(this).X;
            m_mouseYDown = e.GetPosition(this).Y;
            m_mouseDownOnSpinner = true;

            // A null Value counts as 0 here. The snapshot
            // is the base for every drag step.
            m_prevValue = Value.GetValueOrDefault();
        }
        /// <summary>
        /// The mouse up event for the spinner button
        /// </summary>
        /// <param name="sender">The sender object mouse up on spinner</param>
        /// <param name="e">The event arguments related to the mouse</param>
        public void OnSpinnerMouseUp(object sender, MouseEventArgs e)
        {
            // Clearing both flags makes the next press start as a plain click, not a drag.
            m_mouseDownOnSpinner = false;
            m_draggingSpinner = false;

            // OverrideCursor applies to the whole application, so it must be reset here or the
            // drag cursor stays after release.
            Mouse.OverrideCursor = null;
            MyCanvas.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// The mouse move event for the spinner button & textbox
        /// </summary>
        /// <param name="sender">The sender object mouse move</param>
        /// <param name="e">The event arguments related to the mouse</param>
        public void OnMouseMove(object sender, MouseEventArgs e)
        {
            double mousePosition = e.GetPosition(this).X;
            // Once dragging has started this check is skipped, so the drag lasts until mouse up.
            if (m_mouseDownOnSpinner && !m_draggingSpinner)
            {
                // Check if movement is Horz or Vert
                double upperBound = IncreaseButton.TransformToVisual(this).Transform(new Point(0.0f,0.0f)).X;
                double lowerBound = upperBound + IncreaseButton.ActualHeight + DecreaseButton.ActualHeight;
                
                // Cursor is out of bounds
                // Set up for dragging
                if (mousePosition < upperBound || mousePosition > lowerBound)
                {
                    m_draggingSpinner = true;
                    Mouse.OverrideCursor = Cursors.ScrollNS;
                }
            }
            if (m_draggingSpinner)
            {
                // Show the canvas
                MyCanvas.Visibility = Visibility.Visible;

                // The value is computed from the press snapshot, not added to the current value,
                // so moving back to the press point restores it.
                double distance = mousePosition - m_mouseXDown;
                // Increment is not applied here, unlike the plain field. Example: 60 px right
                // always adds 60 / 20 = 3, whatever Increment is.
                Value = m_prevValue + (distance/20.0f);
            }
        }

        private void MyTextBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MyTextBox.SelectAll();
        }

        /// <summary>
        /// The unit field does not step with the wheel. This handler changes nothing.
        /// </summary>
        private void MyTextBox_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
        }
    }
}
