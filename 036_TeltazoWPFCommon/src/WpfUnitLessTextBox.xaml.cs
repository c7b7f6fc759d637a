/*
 * Text box that turns a typed arithmetic expression into a nullable double Value and lets the
 * mouse wheel step that value. Typed text is committed by Evaluate, which the lost-focus and
 * Return-key handlers call. Evaluate loads Text into one reused Tokenizer, and only a valid,
 * error-free result replaces Value. Wheel steps add or subtract Increment through IncreaseValue
 * and DecreaseValue. Every change made through the Value property is passed through
 * PlatformContext.SnapAndTruncate while a context is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Teltazo.ExpressionParser;
using System.Windows.Markup;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.WPFCommon
{
    /// <summary>
    /// Interaction logic for WpfUnitLessTextBox.xaml
    /// </summary>
    public partial class WpfUnitLessTextBox : TextBox
    {
        /// <summary>
        /// Dependency Property for the Value
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double?), typeof(WpfUnitLessTextBox),
            new FrameworkPropertyMetadata { BindsTwoWayByDefault = true });

        /// <summary>
        /// Dependency Property for the Increment
        /// </summary>
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
            "Increment", typeof(double), typeof(WpfUnitLessTextBox));

        /// <summary>
        /// OBJECT model context units types
        /// </summary>
        public enum UnitType
        {
            /// <summary>
            /// Distance units
            /// </summary>
            Distance = 0,

            /// <summary>
            /// Angle units
            /// </summary>
            Angle = 1,

            /// <summary>
            /// Percent units
            /// </summary>
            Percent = 2,

            /// <summary>
            /// Integer units
            /// </summary>
            Integer = 3,

            /// <summary>
            /// Unitless units
            /// </summary>
            Unitless = 4
        }

        /// <summary>
        /// One parser per box, reused for every evaluation, so each use must call LoadBuffer first
        /// to replace the previous text.
        /// </summary>
        private Tokenizer m_parser = new Tokenizer();

        public double? Value
        {
            get
            {
                return (double?)GetValue(ValueProperty);
            }
            set
            {
                // WPF bindings call SetValue directly and skip this wrapper, so the snapping here
                // applies only to assignments made in code, such as those from Evaluate and the
                // step methods.
                if (Global.OpenContext != null && value.HasValue)
                {
                    value = PlatformContext.SnapAndTruncate(value.Value);
                }

                SetValue(ValueProperty, value);
            }
        }

        public double Increment
        {
            get
            {
                return ((double)GetValue(IncrementProperty));
            }
            set
            {
                SetValue(IncrementProperty, value);
            }
        }

        public WpfUnitLessTextBox()
        {
            // Set before InitializeComponent so an Increment given in the markup overrides it.
            // Without this line the registered default for a double property would be 0, and wheel
            // steps would not move the value.
            Increment = 1.0;
            InitializeComponent();
        }

        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            Evaluate();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Evaluate();
                e.Handled = true;
            }
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Unfocused boxes leave the event unhandled so it keeps routing, which lets a parent
            // scroll.
            if (IsFocused)
            {
                if (e.Delta > 0)
                {
                    IncreaseValue();
                }
                else if (e.Delta < 0)
                {
                    DecreaseValue();
                }

                // A zero Delta changes nothing but is still marked handled.
                e.Handled = true;
            }
        }

        private void Evaluate()
        {
            m_parser.LoadBuffer(Text);
            if (m_parser.IsValidExpression())
            {
                bool error;
                double res = m_parser.EvaluateExpression(out error, true);
                // An invalid expression or an evaluation error leaves Value and Text as they were,
                // with no message.
                if (!error)
                {
                    Value = res;
                }
            }
        }

        public void IncreaseValue()
        {
            // Lifted nullable arithmetic: if Value is null the sum stays null. With Value 2.5 and
            // Increment 1.0 the result is 3.5, before any snapping.
            Value = Value + Increment;
        }

        public void DecreaseValue()
        {
            Value = Value - Increment;
        }
    }
}
