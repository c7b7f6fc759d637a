/*
 * A TextBox that takes a numeric value typed as an arithmetic expression, parses it with a
 * Tokenizer and stores the result as a nullable double Value. Focus starts an edit mode: borders
 * on the sibling number boxes are reset to gray, this box gets a red border and red text, and the
 * current command's tab index is set from the enclosing number box's name. The first typed
 * character, Backspace or Delete clears the shown text. Letter keys go to the current command mode
 * instead. Enter or losing focus evaluates the text; Enter and Tab then focus the box named by the
 * command's next parameter, and the mouse wheel steps Value by Increment.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Teltazo.ExpressionParser;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;
using Brushes = Avalonia.Media.Brushes;
using IBrush = Avalonia.Media.IBrush;
using ImmutableSolidColorBrush = Avalonia.Media.Immutable.ImmutableSolidColorBrush;
using Style = Avalonia.Styling.Style;
using TextBox = Avalonia.Controls.TextBox;
using UserControl = Avalonia.Controls.UserControl;


namespace Teltazo.AvaloniaUI;

public partial class WpfUnitsTextBox : TextBox
{
    [PersistedEnum("psiw.avaloniaui.wpfunitstextbox.unittype")]
    public enum UnitType
    {
        Distance,
        Angle,
        Percent,
        Integer,
        Unitless
    }

    /// <summary>
    /// Both default to null. The ValueWithUnit wrapper below has no storage of its own: it reads
    /// and writes through ValueProperty.
    /// </summary>
    public static readonly AvaloniaProperty ValueWithUnitProperty = UiProperty.Register<WpfUnitsTextBox, string?>("ValueWithUnit", null, true);
    public static readonly AvaloniaProperty ValueProperty = UiProperty.Register<WpfUnitsTextBox, double?>("Value", null, true);

    /// <summary>
    /// The registered default is 0, but the constructor sets it to 1, so a new box steps by one.
    /// </summary>
    public static readonly AvaloniaProperty IncrementProperty = UiProperty.Register<WpfUnitsTextBox, double>("Increment", 0, false);

    /// <summary>
    /// Returning TextBox as the style key lets this subclass pick up the standard TextBox theme
    /// instead of looking for styles keyed to its own type.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBox);

    private bool avaloniaEventsAttached;

    private void AttachAvaloniaEvents()
    {
        // This guard adds the tunnel handlers only once per instance, even if the method is called
        // again.
        if (avaloniaEventsAttached) return;
        avaloniaEventsAttached = true;

        // Tunnel routing runs these handlers before the TextBox's own input handling. That order
        // lets them mark letter keys handled before they reach the text, and clear the original
        // text before the typed character is inserted.
        AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(InputElement.TextInputEvent, OnPreviewTextInput, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }
    private bool m_shouldDisplayUnits;
    public bool ShouldDisplayUnits
    {
        get { return m_shouldDisplayUnits; }

        set { m_shouldDisplayUnits = value; }
    }

    /// <summary>
    /// Falls back to "cm" when no context is open.
    /// </summary>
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
                return "cm";
            }
        }
    }

    /// <summary>
    /// The getter formats Value with the current culture; for example, 2.5 with ShouldDisplayUnits
    /// on gives "2.5 cm" when no context is open. The setter parses an expression and writes
    /// ValueProperty directly, so Value's snapping is not applied to it.
    /// </summary>
    public string? ValueWithUnit
    {
        get
        {
            StringBuilder sb = new StringBuilder();
            object? val = GetValue(ValueProperty);
            if (val == null)
            {
                return null;
            }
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
            m_parser.LoadBuffer(value);
            // Starting at 0.0 means an invalid expression stores 0 after the message. A valid
            // expression that reports a parse problem still stores the evaluated number.
            double val = 0.0;
            if (m_parser.IsValidExpression())
            {
                val = m_parser.EvaluateExpression(out bool parseProblem, true);
                if (parseProblem)
                {
                    MessageBox.Show("Text Box Parse Problems", "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520);
                }
            }
            else
            {
                MessageBox.Show("Text Box Parse Problems", "Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520);
            }
            SetValue(ValueProperty, val);
        }
    }

    public double? Value
    {
        get { return (double?)GetValue(ValueProperty); }
        set
        {
            // Snapping only happens while a context is open; a null value is stored as is.
            if (Global.OpenContext != null && value.HasValue)
            {
                value = IwMath.SnapAndTruncate(value.Value);
            }
            SetValue(ValueProperty, value);
        }
    }

    public double Increment
    {
        get { return (double)GetValue(IncrementProperty)!; }
        set { SetValue(IncrementProperty, value); }
    }

    Tokenizer m_parser = new Tokenizer();

    public WpfUnitsTextBox()
    {
        Increment = 1;
        // XAML is loaded before the tunnel handlers are attached.
        InitializeComponent(true);
        AttachAvaloniaEvents();
    }

    /// <summary>
    /// _showingOriginalText stays true from the start of edit mode until the first edit, which is
    /// what lets the first keystroke wipe the old text. _oldForeground holds the colour to restore
    /// when red text is removed.
    /// </summary>
    private bool _inEditMode = false;
    private bool _showingOriginalText = false;
    private IBrush? _oldForeground = null;
    private void OnGotFocus(object sender, RoutedEventArgs e)
    {
        if (IsReadOnly)
        {
            return;
        }
        // All sibling borders are reset first, so only the box being edited keeps the red border.
        GrayAllNumberBoxesInCommand(this);
        BeginEditMode();
    }

    /// <summary>
    /// Restores the foreground saved by BeginEditMode and the one-pixel gray border.
    /// </summary>
    private void EndEditMode()
    {
        _inEditMode = false;
        _showingOriginalText = false;
        if( _oldForeground != null )
        {
            Foreground = _oldForeground;

        }
        BorderBrush = Brushes.Gray;
        BorderThickness = new Thickness(1);

    }
    private void BeginEditMode()
    {
        if (IsReadOnly)
        {
            return;
        }

        // Re-entry while already editing would overwrite _oldForeground with the red brush, so it
        // returns early.
        if (_inEditMode)
        {
            return;
        }

        // Find property name from whatever number box / wrapper is upstream
        string? prop = GetPropertyName(this);
        // A command is consulted only while a command mode is active.
        CommandWithParameters? cwp =
            Global.CommandModeController?.CurrentCommandMode == null
                ? null
                : Global.CurrentEditCommand;

        if (prop != null && cwp != null)
        {
            // Syncing the tab index to this box means a later TabToNextParameter moves on from
            // here, not from wherever the command last was.
            cwp.SetCurrentTabIndexFromPropertyName(prop);
        }

        BorderBrush = Brushes.Red;
        BorderThickness = new Thickness(2);

        _inEditMode = true;
        _showingOriginalText = true;
        _oldForeground = Foreground;
        Foreground = Brushes.Red;

        // The caret reset is posted to the dispatcher rather than done inline. It puts the caret
        // at the start with an empty selection.
        Dispatcher.Post(() =>
        {
            CaretIndex = 0;
            SelectionEnd = SelectionStart;
        }, Avalonia.Threading.DispatcherPriority.Input);
    }

    // For normal character input path
    private void OnPreviewTextInput(object? sender, TextInputEventArgs e)
    {
        if (IsReadOnly)
        {
            return;
        }

        // The first typed character replaces the whole original text instead of being inserted
        // into it.
        ClearOriginalTextForFirstEdit();
    }

    private static bool IsLetterKey(Key key)
        => key >= Key.A && key <= Key.Z;

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (IsReadOnly)
        {
            return;
        }
        // Ctrl and Meta combinations pass through untouched, so shortcuts keep working.
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
        {
            return;
        }

        // Letters A to Z never enter the box; they are forwarded as top-level command keys and
        // marked handled. Digits and operator keys are not affected.
        if (IsLetterKey(e.Key))
        {
            if (Global.CommandModeController != null && Global.CommandModeController.CurrentCommandMode != null)
            {
                Global.CommandModeController.CurrentCommandMode
                    .KeyDownTopLevel(sender, e);
            }
            e.Handled = true;
            return;
        }
        if (!_inEditMode)
        {
            return;
        }

        // If first keystroke is backspace or delete and we're still showing original text, just clear it
        if (e.Key == Key.Back || e.Key == Key.Delete)
        {
            // Backspace or Delete on untouched text clears it all at once; once the flag is off,
            // later presses edit one character at a time.
            if (_showingOriginalText)
            {
                Text = string.Empty;
                CaretIndex = 0;
                SelectionEnd = SelectionStart;
                _showingOriginalText = false;
                e.Handled = true;
            }
        }
    }
    
    private void OnLostFocus(object? sender, RoutedEventArgs e)
    {
        if (IsReadOnly)
        {
            return;
        }

        // Unlike EndEditMode, this leaves the border as it is and only restores the text colour.
        Evaluate();
        _inEditMode = false;
        _showingOriginalText = false;
        if (_oldForeground != null)
        {
            Foreground = _oldForeground;
        }
    }
    private void ClearOriginalTextForFirstEdit()
    {
        if (!_inEditMode) return;
        if (!_showingOriginalText) return;

        Text = string.Empty;
        CaretIndex = 0;
        SelectionEnd = SelectionStart;
        _showingOriginalText = false;
    }


    /// <summary>
    /// Enter evaluates before moving on. Tab moves without evaluating here and marks the key
    /// handled, so the TextBox does not insert a tab.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Evaluate();
            e.Handled = true;
            MoveToNextProperty();
        }
        else if (e.Key == Key.Tab)
        {
            e.Handled = true;
            MoveToNextProperty();
        }
    }
    /// <summary>
    /// The wheel acts only on the focused box and is marked handled so the event does not bubble
    /// further.
    /// </summary>
    private void OnMouseWheel(object? sender, PointerWheelEventArgs e)
    {
        if (IsReadOnly)
        {
            return;
        }
        if (IsFocused)
        {
            if (e.Delta.Y > 0) // Mouse wheel scrolled up

            {
                IncreaseValue();
            }
            else if (e.Delta.Y < 0) // Mouse wheel scrolled down
                                    {
                DecreaseValue();
            }
            e.Handled = true;
        }

    }
    /// <summary>
    /// Returns the inner text box of any of the five number-box types tested here, or null for any
    /// other control.
    /// </summary>
    public static TextBox? GetMyTextBox(Control numberBox)
    {
        if (numberBox is WpfParsedTimeNumberBox timeNumberBox)
        {
            return timeNumberBox.MyTextBox;
        }
        else if (numberBox is WpfParsedUnitNumberBox unitNumberBox)
        {
            return unitNumberBox.MyTextBox;
        }
        else if (numberBox is WpfParsedAngleNumberBox angleNumberBox)
        {
            return angleNumberBox.MyTextBox;
        }
        else if (numberBox is WpfParsedPercentNumberBox percentNumberBox)
        {
            return percentNumberBox.MyTextBox;
        }
        else if (numberBox is WpfParsedNumberBox wpfNumberBox)
        {
            return wpfNumberBox.MyTextBox;
        }
        return null;
    }

    public static bool IsNumberBox(Control numberBox)
    {
        if (numberBox is WpfParsedTimeNumberBox)
        {
            return true;
        }
        else if (numberBox is WpfParsedUnitNumberBox)
        {
            return true;
        }
        else if (numberBox is WpfParsedAngleNumberBox)
        {
            return true;
        }
        else if (numberBox is WpfParsedPercentNumberBox)
        {
            return true;
        }
        else if (numberBox is WpfParsedNumberBox)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Resets each sibling number box's inner text box to a one-pixel gray border and refreshes it.
    /// </summary>
    public static void GrayAllNumberBoxesInCommand(TextBox textBox)
    {
        IwTArray<UserControl> allNumericBoxes = GetNumberBoxesInCommand(textBox);
        {
            foreach (UserControl numBox in allNumericBoxes)
            {
                TextBox? textB = GetMyTextBox(numBox);
                textB.BorderBrush = Brushes.Gray;
                textB.BorderThickness = new Thickness(1);
                numBox.Refresh();
            }
        }
    }

    /// <summary>
    /// Expects the layout TextBox inside a Grid inside the number box UserControl; any other
    /// nesting gives null.
    /// </summary>
    public static UserControl? GetParsedNumberBox(TextBox textBox)
    {
        if (textBox.Parent is Grid g)
        {
            if (g.Parent is UserControl numberBox)
            {
                if (IsNumberBox(numberBox))
                {
                    return numberBox;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The number box's Name acts as the property name that command parameters are matched against.
    /// </summary>
    public static string? GetPropertyName(TextBox textBox)
    {
        UserControl numberBox = GetParsedNumberBox(textBox);
        if (numberBox != null)
        {
            return numberBox.Name;
        }
        return null;
    }
    /// <summary>
    /// Get all Number Control boxes in the command mode given a textbox and then to that Number box
    /// </summary>
    /// <param name="textBox"></param>
    /// <returns></returns>
    public static IwTArray<UserControl> GetNumberBoxesInCommand(TextBox textBox)
    {
        IwTArray<UserControl> allNumericBoxes = new IwTArray<UserControl>();
        UserControl numberBox = GetParsedNumberBox(textBox);
        if (numberBox == null)
        {
            return allNumericBoxes;
        }

        // should be a stackpanel at the moment
        if (numberBox.Parent is StackPanel ourStackPanel)
        {
            if (ourStackPanel.Parent is StackPanel parentStackPanel)
            {
                foreach (Control usercontrol2 in parentStackPanel.Children)
                {
                    if (usercontrol2 is StackPanel childStackPanel)
                    {
                        foreach (Control childControl in childStackPanel.Children)
                        {
                            if (childControl is UserControl numbControl)
                            {
                                if (IsNumberBox(numbControl))
                                {
                                    allNumericBoxes.Add(numbControl);
                                }
                            }
                        }
                    }
                }
            }
        }
        return allNumericBoxes;
    }

    public void MoveToNextProperty()
    {
        // Edit mode ends even when no command is active and nothing else happens.
        EndEditMode();

        var cwp = Global.CommandModeController?.CurrentCommandMode == null
            ? null
            : Global.CurrentEditCommand;

        if (cwp == null)
        {
            return;
        }
        cwp.TabToNextParameter();

        IwTArray<UserControl> allNumericBoxes = GetNumberBoxesInCommand(this);

        // Focus moves only to a box whose Name equals the new parameter name; if none matches,
        // focus stays put.
        string targetName = cwp.GetCurrentTabbedParameterName(out _);

        foreach (var nb in allNumericBoxes)
        {
            if (nb.Name == targetName)
            {
                GetMyTextBox(nb).Focus();
                return;
            }
        }
    }

    public void Evaluate()
    {
        if (IsReadOnly)
        {
            return;
        }

        // A null Text is parsed as an empty string.
        m_parser.LoadBuffer(Text ?? string.Empty);
        if (m_parser.IsValidExpression())
        {
            // An invalid expression or a parse problem leaves Value unchanged, so the box keeps
            // its last good value without any message.
            double value = m_parser.EvaluateExpression(out bool error, true);
            if (!error)
                Value = value;
        }
    }
    public void IncreaseValue()
    {
        if (IsReadOnly)
        {
            return;
        }
        // A null Value stays null, since null plus a number is null. Otherwise Value 2 with
        // Increment 1 becomes 3, then it is snapped by the Value setter if a context is open.
        double? val = Value;
        double incr = Increment;
        Value = val + incr;
    }

    public void DecreaseValue()
    {
        if (IsReadOnly)
        {
            return;
        }
        // Mirrors IncreaseValue, subtracting Increment instead.
        double? val = Value;
        double incr = Increment;
        Value = val - incr;
    }
}
