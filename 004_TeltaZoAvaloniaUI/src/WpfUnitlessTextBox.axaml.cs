/*
 * A numeric text box for command parameters: focusing it starts an edit mode with a red border and
 * red text. In that mode the first typed character, Backspace or Delete replaces the shown text
 * instead of editing it. On focus loss or Enter, the text is parsed as an expression and the
 * result is committed, through the owning parsed number box when one is found. Tunnel handlers,
 * attached once in the constructor, run before the base TextBox sees a key, and letter keys go to
 * the current command mode instead. Enter and Tab move to the current edit command's next
 * parameter and focus its box.
 */
using System;
using System.Security.Principal;
using Teltazo.ExpressionParser;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.VPGATopLevelObjects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Teltazo.AvaloniaUI;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interaction logic for WpfUnitlessTextBox.xaml
    /// </summary>
    public partial class WpfUnitlessTextBox : Avalonia.Controls.TextBox
    {
      /// <summary>
      /// Guards AttachAvaloniaEvents so the tunnel handlers are added at most once per instance;
      /// adding them twice would run each handler twice per key.
      /// </summary>
      private bool avaloniaEventsAttached;
      protected override Type StyleKeyOverride => typeof(TextBox);
      private void AttachAvaloniaEvents()
      {
          if (avaloniaEventsAttached)
              return;

          avaloniaEventsAttached = true;

          // Tunnel routing runs these handlers before the TextBox's own handling, so the original
          // text is cleared before a typed character is inserted.
          AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
          AddHandler(TextInputEvent, OnPreviewTextInput, RoutingStrategies.Tunnel);


      }
        [Teltazo.SolidsSharp.Core.Persistence.PersistedEnum("psiw.avaloniaui.wpfunitlesstextbox.unittype")]
        public enum UnitType
        {
            Distance,

            Angle,

            Percent,

            Integer,

            Unitless
        }

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set
            {
                // Snapping applies only while Global.OpenContext is set; null is stored unchanged.
                if (Global.OpenContext != null && value.HasValue)
                {
                    value = IwMath.SnapAndTruncate(value.Value);

                }
                SetValue(ValueProperty, value);

            }
        }

        /// <summary>
        /// Two-way by default, so a new Value is pushed back to the bound source.
        /// </summary>
        public static readonly AvaloniaProperty ValueProperty =
            UiProperty.Register("Value", typeof(double?), typeof(WpfUnitlessTextBox),
                new FrameworkPropertyMetadata() { BindsTwoWayByDefault = true }, null);

        public double Increment
        {
            get { return (double)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        public static readonly AvaloniaProperty IncrementProperty =
            UiProperty.Register("Increment", typeof(double), typeof(WpfUnitlessTextBox), null, null);

        /// <summary>
        /// Reused by every Evaluate call; LoadBuffer replaces its contents each time.
        /// </summary>
        private Tokenizer m_parser = new Tokenizer();

        public WpfUnitlessTextBox()
        {
            // Step used by the wheel and by IncreaseValue and DecreaseValue.
            Increment = 1.0;
            InitializeComponent();
            AttachAvaloniaEvents();
        }



        private void OnGotFocus(object sender, RoutedEventArgs e)
        {
            WpfUnitsTextBox.GrayAllNumberBoxesInCommand(this);
            BeginEditMode();

            return;


        }
        /// <summary>
        /// _inEditMode lasts from BeginEditMode until EndEditMode or focus loss.
        /// _showingOriginalText stays true until the first edit, so that edit replaces the text
        /// rather than appending to it.
        /// </summary>
        private bool _inEditMode = false;
        private bool _showingOriginalText = false;
        private void EndEditMode()
        {
            _inEditMode = false;
            _showingOriginalText = false;

            // _oldForeground stays null until BeginEditMode first runs, so the foreground is left
            // alone if editing never started.
            if (_oldForeground != null)
                Foreground = _oldForeground;

            BorderBrush = Brushes.Gray;
            BorderThickness = new Thickness(1.0);
        }

        private void BeginEditMode()
        {
            // Re-entry would save the red brush into _oldForeground and lose the original colour.
            if (_inEditMode)
                return;

            string name = WpfUnitsTextBox.GetPropertyName(this);

            // A command is looked up only while a command mode is active.
            var command = Global.CommandModeController?.CurrentCommandMode == null
              ? null
              : Global.CurrentEditCommand;

            if (name != null && command != null)
                command.SetCurrentTabIndexFromPropertyName(name);

            // Mark visually, but do NOT steal focus
            BorderBrush = Brushes.Red;
            BorderThickness = new Thickness(2);

            _inEditMode = true;
            _showingOriginalText = true;

            _oldForeground = Foreground;
            Foreground = Brushes.Red;

            // Posted so the caret reset to 0 with an empty selection runs after this handler
            // returns, on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                CaretIndex = 0;
                SelectionEnd = SelectionStart;
            }, DispatcherPriority.Input);
        }

        private void OnPreviewTextInput(object sender, TextInputEventArgs e)
        {
            // Because this handler tunnels, the typed character lands in the already emptied box.
            ClearOriginalTextForFirstEdit();
            
        }

        static bool IsLetterKey(Key key)
        {
            // Avalonia letters: Key.A .. Key.Z
            return key >= Key.A && key <= Key.Z;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
          // Keys held with Ctrl or Meta pass through untouched.
          if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
            return;

          // Letter keys never reach the box. They go to the current command mode if there is one
          // and are marked handled either way, so letters cannot be typed here.
          if (IsLetterKey(e.Key))
          {
            // Forward to current command
            if (Global.CommandModeController != null && Global.CommandModeController.CurrentCommandMode != null)
                    Global.CommandModeController.CurrentCommandMode
                      .KeyDownTopLevel(sender, e);

            // Stop Avalonia bubbling
            e.Handled = true;
            return;
          }





          // Outside edit mode, all other keys go to the base TextBox.
          if (!_inEditMode)
            return;

          if (e.Key == Key.Back || e.Key == Key.Delete)
          {
            // The first Backspace or Delete on the original text empties the box in one press and
            // is consumed; later presses edit normally.
            if (_showingOriginalText)
            {
              Text = string.Empty;
              CaretIndex = 0;
              SelectionEnd = SelectionStart;
              _showingOriginalText = false;

              e.Handled = true;
            }

            return;
          }
        }



        private void OnLostFocus(object sender, RoutedEventArgs e)
        {

            Evaluate();


            // Unlike EndEditMode, this leaves the red border in place.
            _inEditMode = false;
            _showingOriginalText = false;
            if (_oldForeground != null)
                Foreground = _oldForeground;

        }
        private IBrush _oldForeground;



        private void ClearOriginalTextForFirstEdit()
        {
            if (!_inEditMode)
                return;

            if (!_showingOriginalText)
                return;

            Text = string.Empty;
            CaretIndex = 0;
            SelectionEnd = SelectionStart;

            _showingOriginalText = false;
        }





        private void OnKeyDown(object sender, KeyEventArgs e)
        {

            // Enter commits before tabbing away; the Tab branch below moves on without evaluating
            // here.
            if (e.Key == Key.Enter)
            {

                Evaluate();
                e.Handled = true;
                MoveToNextProperty();

            }



            if (e.Key == Key.Tab)
            {

                e.Handled = true;
                MoveToNextProperty();

            }

        }

        private void OnMouseWheel(object sender, PointerWheelEventArgs e)
        {
            // While unfocused the event is left unhandled.
            if (IsFocused)
            {
                if (e.Delta.Y > 0)
                { IncreaseValue(); }
                else if (e.Delta.Y < 0)
                { DecreaseValue(); }
                e.Handled = true;
            }
        }

        public void MoveToNextProperty()
        {

            var comand = Global.CommandModeController?.CurrentCommandMode == null
              ? null
              : Global.CurrentEditCommand;

            // Without a current edit command nothing changes, not even edit mode.
            if (comand == null)
                return;

            EndEditMode();

            comand.TabToNextParameter();

            var numberBoxes = WpfUnitsTextBox.GetNumberBoxesInCommand(this);
            string currentTabbedParameter = comand.GetCurrentTabbedParameterName(out int ignores);

            // Focuses the inner text box of the number box whose Name matches the parameter now
            // current; if none matches, focus stays where it is.
            foreach (UserControl numberBox in numberBoxes)
            {
                if (numberBox.Name == currentTabbedParameter)
                {
                    {
                        var textBox = WpfUnitsTextBox.GetMyTextBox(numberBox);
                        textBox.Focus();
                        return;
                    }
                }
            }


        }




        private void Evaluate()
        {


            // A null Text is parsed as an empty buffer.
            m_parser.LoadBuffer(Text ?? string.Empty);

            if (m_parser.IsValidExpression())
            {

                bool error;

                double value =
                  m_parser.EvaluateExpression(out error, true);

                // Only an error-free result is committed; an invalid expression or a failed
                // evaluation leaves Value as it was.
                if (!error)
                    CommitValue(value);
            }
        }

        private void CommitValue(double? candidate)
        {
        
            // With an owner, Value is read back from owner.Value after limiting rather than taken
            // from the candidate, so a clamped result shows in the box.
            var owner = WpfUnitsTextBox.GetParsedNumberBox(this) as IWpfParsedNumberBox;

            if (owner != null)
            {
                // Limit the value using the bound schema/property logic
                var limited = owner.LimitValue(candidate);

                // Write the new value down to VPGA/SolidWorks without touching the binding
                owner.SetCurrentValuePreservingBinding(limited);

                // Let the XAML binding pull the updated value:
                SetCurrentValue(ValueProperty, owner.Value);

                return;
            }

            // Fallback for non-number-box usage
            SetCurrentValue(ValueProperty, candidate);
        }

        public void IncreaseValue()
        {
            // A null Value counts as 0. With Increment 1.0, an empty box becomes 1 here, or -1 in
            // DecreaseValue, before any owner limit applies.
            CommitValue((Value ?? 0) + Increment);
        }

        public void DecreaseValue()
        {
            CommitValue((Value ?? 0) - Increment);
        }
    }
}
