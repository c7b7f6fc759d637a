/*
 * A numeric entry box for command parameters that evaluates typed expressions through a Tokenizer
 * into a nullable double Value and can display that value with the model's unit abbreviation.
 * Tunnelling key and text handlers run before the TextBox's own input handling. Focusing the box
 * starts an edit mode that turns it red, and the first Backspace, Delete or typed character wipes
 * the shown text. Enter evaluates the text and refocuses the current parameter's box, Tab advances
 * the edit command's parameter, and the mouse wheel steps Value by Increment. Letter keys go to
 * the active command mode rather than into the text.
 */
using System;
using System.Text;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

using Teltazo.ExpressionParser;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

public partial class WpfAngleTextBox : TextBox
{
    // -------------------------------------------------------------------------

    protected override Type StyleKeyOverride => typeof(TextBox);

    /// <summary>
    /// Guards AttachAvaloniaEvents so the tunnelling handlers are added only once per instance.
    /// </summary>
    private bool avaloniaEventsAttached;

    private void AttachAvaloniaEvents()
    {
        if (avaloniaEventsAttached)
            return;

        avaloniaEventsAttached = true;
        // Tunnel routing runs these handlers before the TextBox's own key and text handling, so
        // the old text is cleared before the first character is inserted.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        AddHandler(TextInputEvent, OnPreviewTextInput, RoutingStrategies.Tunnel);
    }

    // -------------------------------------------------------------------------

    [PersistedEnum("psiw.avaloniaui.wpfangletextbox.unittype")]
    public enum UnitType
    {
        /// <summary>
        /// Each member has an explicit number, so reordering members does not change the numbers.
        /// </summary>
        Distance = 0,

        Angle = 1,

        Percent = 2,

        Integer = 3,

        Unitless = 4
    }

    // -------------------------------------------------------------------------

    public static readonly AvaloniaProperty ValueWithUnitProperty = UiProperty.Register(
        nameof(ValueWithUnit),
        typeof(string),
        typeof(WpfAngleTextBox),
        new FrameworkPropertyMetadata
        {
            BindsTwoWayByDefault = true,
        });

    public static readonly AvaloniaProperty ValueProperty = UiProperty.Register(
        nameof(Value),
        typeof(double?),
        typeof(WpfAngleTextBox),
        new FrameworkPropertyMetadata
        {
            BindsTwoWayByDefault = true,
        });

    public static readonly AvaloniaProperty IncrementProperty = UiProperty.Register(
        nameof(Increment),
        typeof(double),
        typeof(WpfAngleTextBox));

    /// <summary>
    /// Read by the ValueWithUnit getter to decide whether the unit abbreviation is appended.
    /// </summary>
    private bool m_shouldDisplayUnits;

    private bool _inEditMode;
    // whether we still show the “original” text because the user hasn’t typed yet
    private bool _showingOriginalText;
    private IBrush? _oldForeground;      // save so we can restore

    /// <summary>
    /// Shared by Evaluate and the ValueWithUnit setter; each use reloads the buffer first, so no
    /// parse state carries over.
    /// </summary>
    private Tokenizer m_parser = new Tokenizer();

    public bool ShouldDisplayUnits
    {
        get
        { return m_shouldDisplayUnits; }

        set
        { m_shouldDisplayUnits = value; }
    }

    /// <summary>
    /// Falls back to "cm" when no context is open.
    /// </summary>
    public string UnitDisplay
    {
        get
        {
            if (Global.OpenContext != null)
                return Global.OpenContext.ModelUnitsAbreviation;

            return "cm";
        }
    }

    public string ValueWithUnit
    {
        get
        { 
            StringBuilder text = new StringBuilder();
            // A null value yields null rather than an empty string.
            object value = GetValue(ValueProperty);

            if (value == null)
                return null;

            // For example, a value of 2.5 with units "mm" gives "2.5 mm".
            if (ShouldDisplayUnits)
                text.AppendFormat("{0} {1}", value, UnitDisplay);
            else
                text.AppendFormat("{0}", value);

            return text.ToString();
        }

        set
        { 
            // Unlike Evaluate, a parse failure here still stores a value: d stays 0 and a message
            // box is shown.
            string v = value;

            m_parser.LoadBuffer(v);

            double d = 0;

            if (m_parser.IsValidExpression())
            {
                bool bWasError;
                d = m_parser.EvaluateExpression(out bWasError, true);

                if (bWasError)
                    MessageBox.Show("Text Box Parse Problems", "Power Surfacing",
                        MessageBoxButton.OK);
            }
            else
            {
                MessageBox.Show("Text Box Parse Problems", "Power Surfacing",
                    MessageBoxButton.OK);
            }

            // Writes ValueProperty directly, so the snapping in the Value setter is not applied to
            // this path.
            SetValue(ValueProperty, d);
        }
    }

    public double? Value
    {
        get
        { return (double?)GetValue(ValueProperty); }

        set
        {
            // Snapping via IwMath.SnapAndTruncate happens only with an open context and a non-null
            // value; null is stored unchanged.
            if (Global.OpenContext != null && value != null)
                value = IwMath.SnapAndTruncate(value.Value);

            SetValue(ValueProperty, value);
        }
    }

    public double Increment
    {
        get
        { return (double)GetValue(IncrementProperty); }

        set
        { SetValue(IncrementProperty, value); }
    }

    public WpfAngleTextBox()
    {
        // Increment defaults to 1, so one wheel notch changes Value by 1 unless a binding or
        // caller overrides it.
        Increment = 1;
        InitializeComponent();
        AttachAvaloniaEvents();
    }

    private void OnGotFocus(object sender, RoutedEventArgs e)
    {
        // Grays the other number boxes of the command before this one turns red.
        WpfUnitsTextBox.GrayAllNumberBoxesInCommand(this);
        BeginEditMode();
    }

    /// <summary>
    /// Resets the edit flags, restores the saved foreground and returns the border to gray, undoing
    /// BeginEditMode's styling.
    /// </summary>
    private void EndEditMode()
    {
        _inEditMode = false;
        _showingOriginalText = false;

        if (_oldForeground != null)
            Foreground = _oldForeground;

        BorderBrush = Brushes.Gray;
        BorderThickness = new Thickness(1);
    }

    private void BeginEditMode()
    {
        // Without this guard a second call would save the current red foreground into
        // _oldForeground and lose the original brush.
        if (_inEditMode)
            return;

        string propName = WpfUnitsTextBox.GetPropertyName(this);
        CommandWithParameters editCommand =
            Global.CommandModeController?.CurrentCommandMode == null
                ? null
                : Global.CurrentEditCommand;

        // Points the edit command's tab position at this box's property, so a later Tab advances
        // from here.
        if (propName != null && editCommand != null)
            editCommand.SetCurrentTabIndexFromPropertyName(propName);

        BorderBrush = Brushes.Red;
        BorderThickness = new Thickness(2);

        _inEditMode = true;
        _showingOriginalText = true;

        // save old colors, switch to red
        _oldForeground = Foreground;
        // The text stays red while _showingOriginalText is true, marking it as the value that the
        // first keystroke will replace.
        Foreground = Brushes.Red;

        // after the textbox has updated its content, move caret to start
        this.Dispatcher.Post(() =>
        {
            CaretIndex = 0;
            SelectionEnd = SelectionStart;   // no selection
        }, DispatcherPriority.Input);
    }

    private void OnPreviewTextInput(object sender, TextInputEventArgs e)
    {
        // Clears the old text only on the first typed character of an edit; later input passes
        // through untouched.
        ClearOriginalTextForFirstEdit();

        // Let Avalonia keep processing the keystroke into the buffer.
    }

    /// <summary>
    /// Relies on Key.A through Key.Z being contiguous in the enum.
    /// </summary>
    private static bool IsLetterKey(Key key)
    {
        return key >= Key.A && key <= Key.Z;
    }

    /// <summary>
    /// Decides which keys the box consumes; only letter keys and the first Backspace or Delete are
    /// marked handled.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        //---------------------------------------
        // Let global hotkeys through entirely when a command is active
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
        {
            // ctrl+C, ctrl+V, etc.
            return; // do not claim Handled
        }

        // Letter keys are forwarded even outside edit mode and never reach the text, so a letter
        // can't be typed into the box.
        if (IsLetterKey(e.Key))
        {
            if (Global.CommandModeController != null &&
                Global.CommandModeController.CurrentCommandMode != null)
            {
                Global.CommandModeController.CurrentCommandMode
                    .KeyDownTopLevel(sender, e);
            }

            // still eat the key from the TextBox itself
            e.Handled = true;
            return;
        }
        //---------------------------------------
        // When not in edit mode, don't interfere with keyboard
        if (!_inEditMode)
            return;

        // User pressed Backspace or Delete first → wipe out the old text
        if (e.Key == Key.Back || e.Key == Key.Delete)
        {
        // The first Backspace or Delete clears everything and is marked handled so the key does
        // not also delete a character; later presses act normally.
        if(_showingOriginalText)
            {
                Text = "";
                CaretIndex = 0;
                SelectionEnd = SelectionStart;
                _showingOriginalText = false;
                e.Handled = true;
            }

            return;
        }
    }

    /// <summary>
    /// Commits the text as Value on losing focus; invalid text leaves Value unchanged. The red
    /// border is not reset here.
    /// </summary>
    private void OnLostFocus(object sender, RoutedEventArgs e)
    {
        Evaluate();
        _inEditMode = false;
        _showingOriginalText = false;

        if (_oldForeground != null)        // ← restore last DynamicResource brush
            Foreground = _oldForeground;            
    }

    private void ClearOriginalTextForFirstEdit()
    {
        if (!_inEditMode)
            return;

        // Only once: first keystroke after focus
        if (!_showingOriginalText)
            return;

        Text = "";
        CaretIndex = 0;
        SelectionEnd = SelectionStart;
        _showingOriginalText = false;
    }

    /// <summary>
    /// Enter commits and refocuses the current parameter, while Tab skips the commit and moves
    /// straight on to the next parameter.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return || e.Key == Key.Enter)
        {
            Evaluate();
            e.Handled = true;
            MoveToSameProperty();
        }
        else if (e.Key == Key.Tab)
        {
            e.Handled = true;
            MoveToNextProperty();
        }
    }
    /// <summary>
    /// Handles Ctrl+Mousewheel and Mousewheel over WpfAngleTextBoxes
    /// </summary>
    private void OnMouseWheel(
        object sender,
        PointerWheelEventArgs e)
    {
        // Only a focused box reacts; a zero Delta.Y changes nothing but the event is still marked
        // handled.
        if (IsFocused)
        {
            if (e.Delta.Y > 0)
                IncreaseValue();
            else if (e.Delta.Y < 0)
                DecreaseValue();

            e.Handled = true;
        }
    }

    /// <summary>
    /// Refocuses the box whose Name matches the command's current tabbed parameter, without
    /// advancing it.
    /// </summary>
    public void MoveToSameProperty()
    {
        EndEditMode();

        CommandWithParameters currentEditCommand =
        Global.CommandModeController?.CurrentCommandMode == null
                ? null
                : Global.CurrentEditCommand;

        if (currentEditCommand == null)
            return;

        IwTArray<UserControl> allNumBoxes =
            WpfUnitsTextBox.GetNumberBoxesInCommand(this);

        string currentParam =
            currentEditCommand.GetCurrentTabbedParameterName(out _);

        foreach (UserControl numBox in allNumBoxes)
        {
            if (numBox.Name == currentParam)
            {
                WpfUnitsTextBox.GetMyTextBox(numBox).Focus();
                // Restarts edit mode on this instance after EndEditMode reset it, so the next
                // keystroke replaces the text again.
                BeginEditMode();
                return;
            }
        }
    }

    public void MoveToNextProperty()
    {
        EndEditMode();

        CommandWithParameters currentEditCommand =
        Global.CommandModeController?.CurrentCommandMode == null
                ? null
                : Global.CurrentEditCommand;

        if (currentEditCommand == null)
            return;

        // Advancing must happen before reading the parameter name, or the search would refocus the
        // same box.
        currentEditCommand.TabToNextParameter();

        IwTArray<UserControl> allNumBoxes =
            WpfUnitsTextBox.GetNumberBoxesInCommand(this);

        string currentParam =
            currentEditCommand.GetCurrentTabbedParameterName(out _);

        foreach (UserControl numBox in allNumBoxes)
        {
            if (numBox.Name == currentParam)
            {
                WpfUnitsTextBox.GetMyTextBox(numBox).Focus();
                return;
            }
        }
    }


    /// <summary>
    /// A null Text is treated as empty, and Value is assigned only when the expression is valid and
    /// evaluates without error.
    /// </summary>
    private void Evaluate()
    {
        m_parser.LoadBuffer(Text ?? string.Empty);

        if (m_parser.IsValidExpression())
        {
            bool bWasError;
            double value = m_parser.EvaluateExpression(out bWasError, true);
            if (!bWasError)
                Value = value;
        }
    }

    public void IncreaseValue()
    {
        // A null Value stays null, since null plus Increment is null; otherwise, e.g. 3 + 1 gives
        // 4, which is then snapped when a context is open.
        Value = Value + Increment;
    }

    public void DecreaseValue()
    {
        Value = Value - Increment;
    }
}
