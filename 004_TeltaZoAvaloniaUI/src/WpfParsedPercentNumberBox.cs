/*
 * A percent number editor that wraps an inner text box and keeps its own nullable Value inside
 * optional Minimum and Maximum bounds. When the inner box's value changes, a sync is posted to the
 * UI dispatcher; the sync clamps the value with LimitValue and writes it back to both Value and
 * the box. Changing the range re-coerces Value and raises RangeChanged, and changing Value raises
 * ValueChanged with the old and new values. The spinner buttons step the inner box. Pressing a
 * spinner and then moving sideways past the increase button's edges starts a drag that sets Value
 * from the horizontal distance, and release or capture loss resets that state.
 */
using System;
using System.Drawing;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia;
using Avalonia.Media.Imaging;
using Color = Avalonia.Media.Color;
using TextBox = Avalonia.Controls.TextBox;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfParsedPercentNumberBox : UserControl, IWpfParsedNumberBox
    {
        public WpfParsedPercentNumberBox()
        {
            // This runs before InitializeComponent and replaces the registered default of 0 with
            // 1.
            Increment = 1;
            InitializeComponent();
            MyTextBox.PropertyChanged += (
                _,
                change) =>
            {
                // Only the inner box's Value triggers a sync, and posting at Background priority
                // runs it on a later dispatcher pass rather than inside this change notification.
                if (change.Property != WpfPercentTextBox.ValueProperty) return; 
                Dispatcher.UIThread.Post(SynchronizeEditorWithLimitedValue, DispatcherPriority.Background);
            };
        }
        /// <summary>
        /// Value defaults to null and binds two-way by default. CoerceNumberValue clamps it, and
        /// OnValueChanged reports its changes.
        /// </summary>
        public static readonly AvaloniaProperty ValueProperty =
            UiProperty.Register(nameof(Value),
                typeof(double?),
                typeof(WpfParsedPercentNumberBox),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnValueChanged,
                    CoerceNumberValue),
                null);


        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// The registered default is 0. A change goes through OnRangeChanged, which re-coerces
        /// Value.
        /// </summary>
        public static readonly AvaloniaProperty IncrementProperty =
            UiProperty.Register(nameof(Increment),
                typeof(double),
                typeof(WpfParsedPercentNumberBox),
                new PropertyMetadata(0.0d,
                    OnRangeChanged),
                null);

        public double Increment
        {
            get => (double)GetValue(IncrementProperty);
            set => SetValue(IncrementProperty, value);
        }


        /// <summary>
        /// Both bounds are optional, and the last argument admits only null or finite numbers, so
        /// infinities and NaN are refused as limits.
        /// </summary>
        public static readonly AvaloniaProperty MinimumProperty =
            UiProperty.Register(nameof(Minimum),
                typeof(double?),
                typeof(WpfParsedPercentNumberBox),
                new PropertyMetadata(null, OnRangeChanged),
                value => IsValidLimit(value));

        public static readonly AvaloniaProperty MaximumProperty =
            UiProperty.Register(nameof(Maximum),
                typeof(double?),
                typeof(WpfParsedPercentNumberBox),
                new PropertyMetadata(null, OnRangeChanged),
                value => IsValidLimit(value));

        public double? Minimum
        {
            get => (double?)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double? Maximum
        {
            get => (double?)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public event RoutedPropertyChangedEventHandler<double?> ValueChanged;
        public event EventHandler RangeChanged;

        public TextBox EditorTextBox => MyTextBox;
        public Button IncreaseSpinnerButton => IncreaseButton;
        public Button DecreaseSpinnerButton => DecreaseButton;

        /// <summary>
        /// Null stays null, and a missing bound becomes an infinity. The maximum is raised to at
        /// least the minimum, which keeps double.Clamp from throwing on min &gt; max: with Minimum
        /// 10, Maximum 5 and a value of 7, maximum becomes 10 and the result is 10.
        /// </summary>
        public double? LimitValue(double? value)
        {
            if (value == null) return null;
            double minimum = Minimum ?? double.NegativeInfinity;
            double maximum = double.Max(minimum, Maximum ?? double.PositiveInfinity);
            return double.Clamp(value.Value, minimum, maximum);
        }

        /// <summary>
        /// SetCurrentValue changes the value while leaving any binding on ValueProperty in place.
        /// </summary>
        public void SetCurrentValuePreservingBinding(double? value)
        {
            SetCurrentValue(ValueProperty, value);
        }

        static bool IsValidLimit(
            object? value)
        {
            // A non-null value is cast straight to double.
            return value is null || double.IsFinite((double)value);
        }

        static object? CoerceNumberValue(
            AvaloniaObject sender,
            object? value)
        {
            // Every set or re-coercion of Value goes through LimitValue, so Value stays inside the
            // current bounds.
            return ((WpfParsedPercentNumberBox) sender).LimitValue((double?) value);
        }
        
        static void OnValueChanged(
            AvaloniaObject sender,
            AvaloniaPropertyChangedEventArgs e)
        {
            WpfParsedPercentNumberBox target = (WpfParsedPercentNumberBox)sender;
            // The untyped property change is turned into a typed old/new pair for ValueChanged
            // listeners.
            target.ValueChanged?.Invoke(
                target,
                new RoutedPropertyChangedEventArgs<double?>((double?)e.OldValue, (double?)e.NewValue));
        }


        /// <summary>
        /// Increment, Minimum and Maximum share this handler. Re-coercing Value applies the new
        /// bounds to the current value before RangeChanged fires.
        /// </summary>
        static void OnRangeChanged(
            AvaloniaObject sender,
            AvaloniaPropertyChangedEventArgs e)
        {
            WpfParsedPercentNumberBox target = (WpfParsedPercentNumberBox)sender;

            target.CoerceValue(ValueProperty);
            target.RangeChanged?.Invoke(target, EventArgs.Empty);
        }

        
        /// <summary>
        /// Defaults to true and binds two-way by default.
        /// </summary>
        public static readonly AvaloniaProperty IsExpandedProperty =
            UiProperty.Register(nameof(IsExpanded),
                typeof(bool),
                typeof(WpfParsedPercentNumberBox),
                new FrameworkPropertyMetadata
                {
                    BindsTwoWayByDefault = true,
                    DefaultValue = true
                },
                null);

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        /// <summary>
        /// Runs from the dispatcher after the inner box changes. With Maximum 100, typing 150 sets
        /// Value to 100, and then the box is set back to 100. That write raises the box's handler
        /// again, and the next sync finds both values equal and stops.
        /// </summary>
        void SynchronizeEditorWithLimitedValue()
        {
            var limitedValue = LimitValue(MyTextBox.Value);
            if (limitedValue != Value) SetCurrentValue(ValueProperty, limitedValue);
            if (MyTextBox.Value != Value) MyTextBox.SetCurrentValue(WpfPercentTextBox.ValueProperty, Value);
        }

        public void OnIncreaseButtonClick(
            object sender,
            Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Exceptions thrown by the inner box's step method are caught and dropped, so a click
            // never passes them on.
            try
            {
                MyTextBox.IncreaseValue();
            }
            catch
            {
            }
        }

        public void OnDecreaseButtonClick(
            object sender,
            Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                MyTextBox.DecreaseValue();
            }
            catch { } 
        }

        public void OnSpinnerMouseDown(
            object sender,
            Avalonia.Input.PointerPressedEventArgs e)
        {
            // Stores the press position and the starting Value (0 when null). A later drag
            // measures from these.
            m_mouseXDown = e.GetPosition(this).X;
            m_mouseYDown = e.GetPosition(this).Y;
            m_mouseDownOnSpinner = true;
            m_prevValue = Value ?? 0d;
        }

        /// <summary>
        /// The spinner buttons' pointer-release handler; the wheel handler calls OnSpinnerMouseUp itself.
        /// </summary>
        private void OnSpinnerPointerReleased(object sender, Avalonia.Input.PointerReleasedEventArgs e)
        {
            OnSpinnerMouseUp(sender, e);
        }

        public void OnSpinnerMouseUp(
            object sender,
            Avalonia.Input.PointerEventArgs e)
        {
            // Releases capture, ends any drag, restores the cursor and hides the canvas shown
            // while dragging.
            e.Pointer.Capture(null);
            m_mouseDownOnSpinner = false;
            m_draggingSpinner = false;
            this.Cursor = null;
            MyCanvas.IsVisible = false;
        }

        public void OnMouseMove(
            object sender,
            Avalonia.Input.PointerEventArgs e)
        {
            double x = e.GetPosition(this).X;
            double y = e.GetPosition(this).Y;
            // A drag starts only after a spinner press, and only once the pointer leaves the
            // increase button's horizontal span in this control's coordinates. Capturing the
            // pointer then keeps moves coming in from outside the control.
            if (m_mouseDownOnSpinner && !m_draggingSpinner)
            {
                var tl = this.IncreaseButton.TransformToVisual(this).Transform(new Avalonia.Point(0, 0));
                double spinnerW = tl.X;
                double spinnerE = spinnerW + this.IncreaseButton.Bounds.Width;
                if (x < spinnerW || x > spinnerE)
                {
                    m_draggingSpinner = true;
                    this.Cursor = new Avalonia.Input.Cursor(StandardCursorType.SizeWestEast);
                    e.Pointer.Capture(this);
                }
            }
            if (m_draggingSpinner)
            {
                MyCanvas.IsVisible = true;
                // Each 20 units of horizontal movement from the press point changes the value by
                // 1. Starting from 10 and moving 50 to the right sets Value to 12.5, and coercion
                // then clamps that result.
                double delta = x - m_mouseXDown;
                Value = m_prevValue + delta / 20;
            }
        }

        void MyTextBox_MouseDoubleClick(
            object sender,
            Avalonia.Input.TappedEventArgs e)
        {
            // A double-tap selects the whole text.
            MyTextBox.SelectAll();
        }

        void MyTextBox_MouseWheel(
            object sender,
            Avalonia.Input.PointerWheelEventArgs e)
        {
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            // Ends a spinner press even when the release reaches this control rather than the
            // button, such as while it holds capture during a drag.
            if (m_mouseDownOnSpinner)
            {
                OnSpinnerMouseUp(this, e);
            }
            base.OnPointerReleased(e);
        }

        protected override void OnPointerCaptureLost( PointerCaptureLostEventArgs e)
        {
            // Resets the same state as OnSpinnerMouseUp, but without calling Capture, since
            // capture is already gone.
            m_mouseDownOnSpinner = false;
            m_draggingSpinner = false;
            this.Cursor = null;
            MyCanvas.IsVisible = false;
            base.OnPointerCaptureLost(e);
        }
    }
}
