/*
 * Text box that holds a nullable double Value entered as an arithmetic expression, with a string
 * view, ValueWithUnit, that can append the model's unit abbreviation. Typed text reaches Value
 * through Evaluate, which the lost-focus and Return-key handlers call and which ignores bad input.
 * Text assigned to ValueWithUnit is parsed by the same Tokenizer, shows a message box on failure
 * and always overwrites Value. The mouse wheel steps Value by Increment while the box has focus.
 * Assignments through the Value property are snapped by PlatformContext.SnapAndTruncate when a
 * context is open. The ValueWithUnit setter stores its number directly and skips that step.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Teltazo.ExpressionParser;
using System.Windows.Markup;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.WPFCommon
{
    /// <summary>
    /// Interaction logic for WpfUnitsTextBox.xaml
    /// </summary>
    public partial class WpfUnitsTextBox : TextBox
    {
        /// <summary>
        /// Dependency Property for the ValueWithUnit
        /// </summary>
        public static readonly DependencyProperty ValueWithUnitProperty = DependencyProperty.Register(
            "ValueWithUnit", typeof(string), typeof(WpfUnitsTextBox),
            new FrameworkPropertyMetadata { BindsTwoWayByDefault = true });

        /// <summary>
        /// Dependency Property for the Value
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double?), typeof(WpfUnitsTextBox),
            new FrameworkPropertyMetadata { BindsTwoWayByDefault = true });

        /// <summary>
        /// Dependency Property for the Increment
        /// </summary>
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
            "Increment", typeof(double), typeof(WpfUnitsTextBox));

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
        /// Plain field, not a dependency property, so changing it raises no change notification and
        /// does not refresh a bound ValueWithUnit.
        /// </summary>
        private bool m_shouldDisplayUnits = false;
        /// <summary>
        /// Shared by Evaluate and the ValueWithUnit setter. Each loads its own text before checking
        /// validity, so neither depends on what the other left behind.
        /// </summary>
        private Tokenizer m_parser = new Tokenizer();

        public bool ShouldDisplayUnits
        {
            get { return m_shouldDisplayUnits; }
            set { m_shouldDisplayUnits = value; }
        }

        public string UnitDisplay
        {
            get
            {
                if (Global.OpenContext != null)
                {
                    return Global.OpenContext.ModelUnitsAbreviation;
                }
                else
                {
                    // Fallback abbreviation used when no context is open.
                    return "cm";
                }
            }
        }

        public string ValueWithUnit
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                object val = GetValue(ValueProperty);
                // A null Value gives a null string, not an empty one.
                if (val == null)
                {
                    return null;
                }

                // The number is formatted with the current culture. For example, Value 2.5 with
                // units shown and no open context gives "2.5 cm"; with units hidden it gives
                // "2.5".
                if (ShouldDisplayUnits)
                {
                    sb.AppendFormat("{0} {1}", val, UnitDisplay);
                }
                else
                {
                    sb.AppendFormat("{0}", val);
                }

                return sb.ToString();
            }
            set
            {
                string str = (string)value;
                m_parser.LoadBuffer(str);
                double newValue = 0;
                // An invalid expression shows the message box and stores 0. An evaluation error
                // shows the message box and stores whatever EvaluateExpression returned.
                if (m_parser.IsValidExpression())
                {
                    bool error;
                    newValue = m_parser.EvaluateExpression(out error, true);
                    if (error)
                    {
                        MessageBox.Show("Text Box Parse Problems");
                    }
                }
                else
                {
                    MessageBox.Show("Text Box Parse Problems");
                }
                // Writes the dependency property directly, so this value is not snapped even when
                // a context is open.
                SetValue(ValueProperty, newValue);
            }
        }

        public double? Value
        {
            get
            {
                return (double?)GetValue(ValueProperty);
            }
            set
            {
                // Bindings set ValueProperty without calling this wrapper, so snapping happens
                // only for assignments made in code.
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

        public WpfUnitsTextBox()
        {
            // Runs before InitializeComponent so markup can override it. Without it, Increment
            // would keep the registered default of 0 for a double property.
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
            // Only a focused box consumes the wheel. Otherwise the event stays unhandled so it can
            // scroll a parent.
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

                e.Handled = true;
            }
        }

        private void Evaluate()
        {
            // Unlike the ValueWithUnit setter, failures here are silent and Value is left
            // unchanged.
            m_parser.LoadBuffer(Text);
            if (m_parser.IsValidExpression())
            {
                bool error;
                double res = m_parser.EvaluateExpression(out error, true);
                if (!error)
                {
                    Value = res;
                }
            }
        }

        public void IncreaseValue()
        {
            // If Value is null the lifted addition keeps it null. With Value 4 and Increment 0.5
            // the result is 4.5, then snapped if a context is open.
            Value = Value + Increment;
        }

        public void DecreaseValue()
        {
            Value = Value - Increment;
        }
    }
}
