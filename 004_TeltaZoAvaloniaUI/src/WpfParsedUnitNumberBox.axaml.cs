using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls.Presenters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Collections;
using Avalonia.Interactivity;
using Avalonia.Input;

// Modified to use the new parsing Textbox and WpfParsing processor
// implement a reusable control that can be dropped in place,
// and conforms to the software Style.
//
namespace Teltazo.AvaloniaUI
{
    public partial class WpfParsedUnitNumberBox : UserControl, IWpfParsedNumberBox
    {
        private bool m_mouseDownOnSpinner;
        private bool m_draggingSpinner;
        private double m_prevValue;
        private double m_mouseXDown;
        private double m_mouseYDown;

        /// <summary>
        /// Value binds two-way by default and is always passed through LimitValue, so a bound
        /// source receives the clamped number.
        /// </summary>
        public static readonly AvaloniaProperty ValueProperty = UiProperty.Register(nameof(Value), typeof(double?), typeof(WpfParsedUnitNumberBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceNumberValue), null);
        public static readonly AvaloniaProperty IncrementProperty = UiProperty.Register(nameof(Increment), typeof(double), typeof(WpfParsedUnitNumberBox), new PropertyMetadata(0.0, OnRangeChanged, null), null);
        public static readonly AvaloniaProperty MinimumProperty = UiProperty.Register(nameof(Minimum), typeof(double?), typeof(WpfParsedUnitNumberBox), new PropertyMetadata(null, OnRangeChanged, null), IsValidLimit);
        public static readonly AvaloniaProperty MaximumProperty = UiProperty.Register(nameof(Maximum), typeof(double?), typeof(WpfParsedUnitNumberBox), new PropertyMetadata(null, OnRangeChanged, null), IsValidLimit);

        public double? Value
        {
            get
            {
                return (double?)GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }
        public double Increment
        {
            get
            {
                return (double)GetValue(IncrementProperty);
            }
            set
            {
                SetValue(IncrementProperty, value);
            }
        }
        public double? Minimum
        {
            get
            {
                return (double?)GetValue(MinimumProperty);
            }
            set
            {
                SetValue(MinimumProperty, value);
            }
        }
        public double? Maximum
        {
            get
            {
                return (double?)GetValue(MaximumProperty);
            }
            set
            {
                SetValue(MaximumProperty, value);
            }
        }

        public event RoutedPropertyChangedEventHandler<double?>? ValueChanged;
        public event EventHandler? RangeChanged;

        public TextBox EditorTextBox
        {
            get
            {
                return MyTextBox;
            }
        }

        public Button IncreaseSpinnerButton
        {
            get
            {
                return IncreaseButton;
            }
        }

        public Button DecreaseSpinnerButton
        {
            get
            {
                return DecreaseButton;
            }
        }

        public double? LimitValue(double? value)
        {
            // An empty value stays null and is never clamped.
            if (!value.HasValue)
            {
                return null;
            }
            double lower = Minimum ?? double.NegativeInfinity;
            // Math.Clamp throws when min exceeds max, so upper is raised to lower. For example,
            // Minimum 5 and Maximum 2 give upper 5, and every value clamps to 5.
            double upper = Math.Max(lower, Maximum ?? double.PositiveInfinity);
            return Math.Clamp(value.Value, lower, upper);
        }

        public void SetCurrentValuePreservingBinding(double? value)
        {
            // SetCurrentValue changes the value without replacing an existing binding, unlike
            // assigning to Value.
            SetCurrentValue(ValueProperty, value);
        }

        private static bool IsValidLimit(object? value)
        {
            // A limit must be null or finite. Infinities and NaN are rejected, so an absent limit
            // is expressed by null, and LimitValue then substitutes the infinities.
            return value is null || double.IsFinite((double)value!);
        }

        private static object? CoerceNumberValue(Avalonia.AvaloniaObject sender, object? value)
        {
            return ((WpfParsedUnitNumberBox)sender).LimitValue((double?)value);
        }

        private static void OnValueChanged(Avalonia.AvaloniaObject sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
        {
            WpfParsedUnitNumberBox source = (WpfParsedUnitNumberBox)sender;
            // The arguments carry the old and new values after coercion.
            source.ValueChanged?.Invoke(source, new RoutedPropertyChangedEventArgs<double?>((double?)e.OldValue, (double?)e.NewValue));
        }

        private static void OnRangeChanged(Avalonia.AvaloniaObject sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
        {
            WpfParsedUnitNumberBox source = (WpfParsedUnitNumberBox)sender;
            // The value is re-coerced before RangeChanged is raised, so handlers already see it
            // inside the new limits. An Increment change also passes through here.
            source.CoerceValue(ValueProperty);
            source.RangeChanged?.Invoke(source, EventArgs.Empty);
        }

        public bool IsExpanded
        {
            get
            {
                return (bool)GetValue(IsExpandedProperty);
            }
            set
            {
                SetValue(IsExpandedProperty, value);
            }
        }
        /// <summary>
        /// The control's own IsVisible is bound to this property, so collapsing it hides the whole
        /// box.
        /// </summary>
        public static readonly AvaloniaProperty IsExpandedProperty = UiProperty.Register(nameof(IsExpanded), typeof(bool), typeof(WpfParsedUnitNumberBox), new FrameworkPropertyMetadata
        {
            BindsTwoWayByDefault = true,
            DefaultValue = true
        }, null);


        bool IWpfParsedNumberBox.IsEnabled
        {
            get { return IsEnabled; }
            set { IsEnabled = value; }
        }

        event EventHandler<Avalonia.AvaloniaPropertyChangedEventArgs>? IWpfParsedNumberBox.PropertyChanged
        {
            add { this.PropertyChanged += value; }
            remove { this.PropertyChanged -= value; }
        }

        //
        // Constructor for this class
        //
        public WpfParsedUnitNumberBox()
        {
            // The registered default step is 0.0. This gives the buttons and the text box a step
            // of 1 before the template binding reads it.
            Increment = 1.0;
            InitializeComponent();
        }

        public WpfUnitsTextBox UnitsTextBox
        {
            get
            {
                return MyTextBox;
            }
        }


        //
        // increase button has been clicked
        //
        public void OnIncreaseButtonClick(object sender, RoutedEventArgs e)
        {
            // Any exception from stepping is swallowed, so a click on an unparsable value leaves
            // the text unchanged.
            try
            {
                MyTextBox.IncreaseValue();
            }
            catch
            {
                //  dont crash just because value cannot be incremented
            }
        }

        //
        // decrease button has been clicked
        //
        public void OnDecreaseButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                MyTextBox.DecreaseValue();
            }
            catch
            {
                //  dont crash just because value cannot be decremented
            }
        }


        //
        // user clicked down on the mouse
        //
        public void OnSpinnerMouseDown(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            m_mouseXDown = e.GetPosition(this).X;
            m_mouseYDown = e.GetPosition(this).Y;
            m_mouseDownOnSpinner = true;
            // This value is the base for the drag arithmetic. An empty value starts the drag from
            // Minimum, or from 0 when there is no Minimum.
            m_prevValue = Value ?? Minimum ?? 0.0;
        }

        //
        // user releases the mouse button
        //
        /// <summary>
        /// The spinner buttons' pointer-release handler; the wheel handler calls OnSpinnerMouseUp itself.
        /// </summary>
        private void OnSpinnerPointerReleased(object sender, Avalonia.Input.PointerReleasedEventArgs e)
        {
            OnSpinnerMouseUp(sender, e);
        }

        public void OnSpinnerMouseUp(object sender, Avalonia.Input.PointerEventArgs e)
        {
            // Releasing the capture hands pointer events back to normal routing.
            e.Pointer.Capture(null);
            m_mouseDownOnSpinner = false;
            m_draggingSpinner = false;
            Cursor = null;
            MyCanvas.IsVisible = false;
        }

        //
        // user moving mouse around
        //
        public void OnMouseMove(object sender, Avalonia.Input.PointerEventArgs e)
        {
            Point pe = e.GetPosition(this);

            // if the mouse is down on the spinner button
            // and the user has not yet initiated dragging ( dragging is false)
            // and the mouse is not over the button
            // then initiate the dragging using the Mouse Capture and
            // allow only the horizontal move cursor to be shown

            if (m_mouseDownOnSpinner &&
                m_draggingSpinner == false)
            {
                // The button's left edge is taken in this control's coordinates, the same frame as
                // the pointer position.
                double leftEdgeOfButton = IncreaseButton.TransformToVisual(this).Transform(new Point(0, 0)).X;
                double rightEdgeOfButton = leftEdgeOfButton + IncreaseButton.Bounds.Width;

                // Only the horizontal edges are tested. Both buttons share the column, so moving
                // up or down between them never starts a drag, and only leaving sideways does.
                if (pe.X < leftEdgeOfButton || pe.X > rightEdgeOfButton)
                {
                    // user is not moving over the button anymore , so start dragging
                    m_draggingSpinner = true;
                    this.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.SizeWestEast);

                    // Capturing the pointer on the whole control keeps move and release events
                    // arriving after the pointer leaves the button or the control.
                    e.Pointer.Capture(this);
                }
            }

            // if dragging is allowed ( due to user moving mouse AWAY from the button)
            // then see how far he is moving from the mouseDownAnchor point, then
            // adjust the value accordingly
            if (m_draggingSpinner == true)
            {
                // show the canvas
                MyCanvas.IsVisible = true;

                // The change is measured from the press position and the value captured at press
                // time, not from the previous move, so it does not accumulate drift.
                double dx = pe.X - m_mouseXDown;
                // Each 20 pixels of horizontal travel from the press point changes the value by 1.
                // For example, a start value of 10 and 100 pixels to the right give 15, and the
                // result is still clamped by coercion.
                Value = m_prevValue + (dx / 20.0);
            }

        }


        //
        //  user double clicks in the edit box
        //
        private void MyTextBox_MouseDoubleClick(object sender, TappedEventArgs e)
        {
            MyTextBox.SelectAll();
        }

        private void MyTextBox_MouseWheel(object sender, Avalonia.Input.PointerWheelEventArgs e)
        {
        }

        /// <summary>
        /// Once the control holds the capture, the release may not reach the button's handler, so
        /// the drag is ended here as well.
        /// </summary>
        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            if (m_mouseDownOnSpinner)
            {
                OnSpinnerMouseUp(this, e);
            }

            base.OnPointerReleased(e);
        }

        /// <summary>
        /// Losing capture for any reason resets the same state as a release, so the control cannot
        /// stay stuck in drag mode.
        /// </summary>
        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            m_mouseDownOnSpinner = false;
            m_draggingSpinner = false;
            Cursor = null;
            MyCanvas.IsVisible = false;
            base.OnPointerCaptureLost(e);
        }
    }
}
