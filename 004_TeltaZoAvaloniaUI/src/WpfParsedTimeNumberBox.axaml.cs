/*
 * Holds a nullable numeric value for a time editor, kept within optional Minimum and Maximum
 * limits, and keeps it in step with the inner text box MyTextBox. Every write to Value goes
 * through a coerce callback that clamps it, and any change to the limits clamps it again and
 * raises RangeChanged. Changes made in the text box are copied back into Value later, on the
 * dispatcher. Value can also be changed with the spinner buttons, with the mouse wheel, or by
 * pressing on the spinner and dragging sideways. The pointer fields carry the state of one drag
 * from press to release or capture loss.
 */
using System;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Teltazo.AvaloniaUI;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// WPF Time Number Box
    /// </summary>
    public partial class WpfParsedTimeNumberBox : UserControl, IWpfParsedNumberBox
    {
        #region DependencyProperties

        /// <summary>
        /// The DependencyProperty for the <see cref="Value" />.
        /// </summary>
        public new static readonly AvaloniaProperty ValueProperty =
            UiProperty.Register(
                "Value",
                typeof(double?),
                typeof(WpfParsedTimeNumberBox),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnValueChanged,
                    CoerceNumberValue  ));
        
        /// <summary>
        /// The dependency property for Increment.
        /// </summary>
        public static readonly AvaloniaProperty IncrementProperty =
            UiProperty.Register(
                "Increment",
                typeof(double),
                typeof(WpfParsedTimeNumberBox),
                new PropertyMetadata(0.0,
                                     OnRangeChanged,
                                     null));

        /// <summary>
        /// The dependency property for Minimum.
        /// </summary>
        public static readonly AvaloniaProperty MinimumProperty =
            UiProperty.Register(
                "Minimum",
                typeof(double?),
                typeof(WpfParsedTimeNumberBox),
                new PropertyMetadata(null,
                                     OnRangeChanged,
                                     null),
                                       IsValidLimit);

        /// <summary>
        /// The dependency property for Maximum.
        /// </summary>
        public static readonly AvaloniaProperty MaximumProperty =
            UiProperty.Register(
                "Maximum",
                typeof(double?),
                typeof(WpfParsedTimeNumberBox),
                new PropertyMetadata(null,
                                     OnRangeChanged,
                                     null),
                IsValidLimit);

        /// <summary>
        /// The DependencyProperty for the <see cref="IsExpanded" />.
        /// </summary>
        public static readonly AvaloniaProperty IsExpandedProperty =
            UiProperty.Register(
                "IsExpanded",
                typeof(bool),
                typeof(WpfParsedTimeNumberBox),
                new FrameworkPropertyMetadata
                {
                    BindsTwoWayByDefault = true,
                    DefaultValue = true
                });
        #endregion


        #region Public Properties

        /// <summary>
        /// Gets or sets Value.
        /// </summary>
        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// Gets or sets the Increment.
        /// </summary>
        public double Increment
        {
            get => (double)GetValue(IncrementProperty);
            set => SetValue(IncrementProperty, value);
        }

        /// <summary>
        /// Gets or sets the minimum.
        /// </summary>
        public double? Minimum
        {
            get => (double?)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        /// <summary>
        /// Gets or sets the maximum.
        /// </summary>
        public double? Maximum
        {
            get => (double?)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public event RoutedPropertyChangedEventHandler<double?> ValueChanged;
        public event EventHandler RangeChanged;

        #endregion

        #region Public Methods

        public TextBox EditorTextBox => MyTextBox;

        public Button IncreaseSpinnerButton => IncreaseButton;

        public Button DecreaseSpinnerButton => DecreaseButton;

        /// <summary>
        /// SetCurrentValue changes the value without replacing a binding set on Value, so the bound
        /// source still receives later changes.
        /// </summary>
        public void SetCurrentValuePreservingBinding(double? value)
        {
            SetCurrentValue(ValueProperty, value);
        }

        /// <summary>
        /// A value that is NaN or infinite is ignored and the current Value is returned instead. If
        /// Maximum is below Minimum, Minimum wins: with Minimum 10 and Maximum 5, maximum becomes
        /// 10 and every input clamps to 10. With Minimum 0 and no Maximum, -5 becomes 0.
        /// </summary>
        public double? LimitValue(double? value)
        {
            if (!value.HasValue)
            {
                return null;
            }

            if (!double.IsFinite(value.Value))
            {
                // Do nothing. Keep current value
                return Value;
            }

            var minimum = Minimum ?? double.NegativeInfinity;
            var maximum = Math.Max(minimum, Maximum ?? double.PositiveInfinity);
            return Math.Clamp(value.Value, minimum, maximum);
        }

        private static bool IsValidLimit(object value)
        {
            // The cast assumes that any non-null value is a boxed double.
            return value == null || double.IsFinite((double)value);
        }

        private static object CoerceNumberValue(AvaloniaObject sender, object value)
        {
            return ((WpfParsedTimeNumberBox)sender).LimitValue((double?)value);
        }

        private static void OnValueChanged(AvaloniaObject sender, AvaloniaPropertyChangedEventArgs e)
        {
            var control = (WpfParsedTimeNumberBox)sender;
            control.ValueChanged?.Invoke(
                control,
                new RoutedPropertyChangedEventArgs<double?>((double?)e.OldValue, (double?)e.NewValue));
        }

        private static void OnRangeChanged(AvaloniaObject sender, AvaloniaPropertyChangedEventArgs e)
        {
            var control = (WpfParsedTimeNumberBox)sender;
            // Coerces the current value again so that it obeys the new limit at once, then tells
            // listeners about the change.
            control.CoerceValue(ValueProperty);
            control.RangeChanged?.Invoke(control, EventArgs.Empty);
        }
        #endregion

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        bool m_mouseDownOnSpinner;
        bool m_draggingSpinner;
        double m_prevValue;
        double m_mouseXDown;
        double m_mouseYDown;

        public WpfParsedTimeNumberBox()
        {
            // Set before InitializeComponent, so this default is in place before the XAML content
            // is loaded.
            Increment = 0.1d;


            InitializeComponent();

            MyTextBox.PropertyChanged += (_, change) =>
            {
                if (change.Property != WpfTimeTextBox.ValueProperty)
                {
                    return;
                }

                // The sync is posted at Background priority, so it runs after the text box has
                // finished handling its own change and not inside the change notification.
                Dispatcher.UIThread.Post(SynchronizeEditorWithLimitedValue, DispatcherPriority.Background);
            };
        }

        /// <summary>
        /// Clamps the editor's value, stores it in Value if it differs, then writes Value back to
        /// the editor. For example, if the editor holds 120 and Maximum is 100, Value becomes 100
        /// and the editor is reset to 100. SetCurrentValue keeps any bindings on both properties.
        /// </summary>
        private void SynchronizeEditorWithLimitedValue()
        {
            var limited = LimitValue(MyTextBox.Value);
            if (limited != Value)
            {
                SetCurrentValue(ValueProperty, limited);
            }

            if (MyTextBox.Value != Value)
            {
                MyTextBox.SetCurrentValue(WpfTimeTextBox.ValueProperty, Value);
            }
        }


        public void OnIncreaseButtonClick(object sender, RoutedEventArgs e)
        {
            MyTextBox.IncreaseValue();
        }

        public void OnDecreaseButtonClick(object sender, RoutedEventArgs e)
        {
            MyTextBox.DecreaseValue();
        }

        public void OnSpinnerMouseDown(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // A read-only editor never starts a drag.
            if (MyTextBox.IsReadOnly)
            {
                return;
            }

            m_mouseXDown = e.GetPosition(this).X;
            m_mouseYDown = e.GetPosition(this).Y;
            m_mouseDownOnSpinner = true;
            // The drag starting point falls back to Minimum and then to 0 when Value is null.
            m_prevValue=Value ?? Minimum ?? 0.0;
        }

        /// <summary>
        /// The spinner buttons' pointer-release handler; the wheel handler calls OnSpinnerMouseUp itself.
        /// </summary>
        private void OnSpinnerPointerReleased(object sender, Avalonia.Input.PointerReleasedEventArgs e)
        {
            OnSpinnerMouseUp(sender, e);
        }

        public void OnSpinnerMouseUp(object sender, PointerEventArgs e)
        {
            // Releases pointer capture and clears all drag state, so the next press starts a new
            // drag.
            e.Pointer.Capture(null);
            m_mouseDownOnSpinner = false;
            m_draggingSpinner = false;
            Cursor = null;
            MyCanvas.IsVisible = false;
        }

        // event handler for PointerMoved on LayoutRoot
        public void OnMouseMove(object sender, PointerEventArgs e)
        {
            double currentPositionX = e.GetPosition(this).X;

            // A press turns into a drag only once the pointer leaves the horizontal span of
            // IncreaseButton. The pointer is then captured so that moves and the release still
            // arrive here.
            if (m_mouseDownOnSpinner && !m_draggingSpinner)
            {
                double increaseX = IncreaseButton.TransformToVisual(this).Transform(new Point(0.0, 0.0)).X;
                double increaseXMax = increaseX + IncreaseButton.Bounds.Width;
                if (currentPositionX < increaseX || currentPositionX > increaseXMax)
                {
                    m_draggingSpinner = true;
                    Cursor = new Cursor(StandardCursorType.SizeWestEast);
                    e.Pointer.Capture(this);
                }
            }

            if (m_draggingSpinner)
            {
                MyCanvas.IsVisible = true;

                double xDelta = currentPositionX - m_mouseXDown;
                // The offset is measured from where the pointer was pressed, not from the last
                // move. Dragging 100 pixels right with Increment 0.1 adds 0.5 to the starting
                // value. Coercion still clamps the result.
                SetCurrentValuePreservingBinding(m_prevValue + ((xDelta/20.0)*Increment));
            }
        }

        private void MyTextBox_MouseDoubleClick(object sender, TappedEventArgs e)
        {
            MyTextBox.SelectAll();
        }

        private void MyTextBox_MouseWheel(object sender, PointerWheelEventArgs e)
        {
            // The value controls the speed
            if (e.Delta.Y>0)
            {
                // Scroll up
                for (int i = 0; i < e.Delta.Y; i++)
                {
                    MyTextBox.IncreaseValue();
                }
            }
            else if (e.Delta.Y<0)
            {
                // Scroll down
                for (int i = 0; i < -e.Delta.Y; i++)
                {
                    MyTextBox.DecreaseValue();
                }
            }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            // Ends a spinner press even when the release reaches this control rather than the
            // button.
            if (m_mouseDownOnSpinner)
            {
                OnSpinnerMouseUp(this, e);
            }
            base.OnPointerReleased(e);
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            // Clears the same state as OnSpinnerMouseUp when capture is taken away, but does not
            // release capture because it is already lost.
            m_mouseDownOnSpinner = false;
            m_draggingSpinner = false;
            Cursor = null;
            MyCanvas.IsVisible = false;
            base.OnPointerCaptureLost(e);
        }

    }
}
