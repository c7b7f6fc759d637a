/*
 * Edits a nullable numeric Value as text, with red edit-mode styling, parameter tabbing and
 * mouse-wheel stepping. On focus the box enters edit mode: the red border and foreground go on,
 * and the old text stays shown until the first typed character or Backspace/Delete clears it.
 * Letter keys are passed to the active command mode as shortcuts rather than typed. Enter or
 * losing focus parses the text with a Tokenizer and commits the result. If a linked parsed number
 * box exists, its limits are applied first. Enter and Tab then move focus to the box of the
 * command's next tabbed parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using Teltazo.ExpressionParser;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

public partial class WpfPercentTextBox : TextBox
    {
    /// <summary>
    /// Reuses the stock TextBox style, so the subclass looks like a plain TextBox.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBox);
    private bool avaloniaEventsAttached;

    private void AttachAvaloniaEvents()
    {
        // Guard so the tunnel handlers are added only once; adding them twice would run each
        // preview handler twice per key.
        if (avaloniaEventsAttached) return;
        avaloniaEventsAttached = true;
        // Tunnel routing runs these handlers before TextBox itself handles the key or text, so
        // they can clear the text or swallow the key before it is inserted.
        AddHandler(
            InputElement.KeyDownEvent,
            OnPreviewKeyDown,
            RoutingStrategies.Tunnel);

        AddHandler(
            InputElement.TextInputEvent,
            OnPreviewTextInput,
            RoutingStrategies.Tunnel);
    }

    public static readonly AvaloniaProperty ValueWithUnitProperty = UiProperty.Register("ValueWithUnit", typeof(string), typeof(WpfPercentTextBox),
        new FrameworkPropertyMetadata { BindsTwoWayByDefault = true });

    public static readonly AvaloniaProperty ValueProperty = UiProperty.Register(nameof(Value), typeof(double?), typeof(WpfPercentTextBox), 
        new FrameworkPropertyMetadata { BindsTwoWayByDefault = true });

    public double? Value
        {
        get
            {
            return (double?)GetValue(ValueProperty);
            }

        set
            {
            // Values are snapped only while Global.OpenContext is non-null; a null value is stored
            // unchanged.
            if (Global.OpenContext != null && value != null) value = IwMath.SnapAndTruncate((double)value);
            SetValue(ValueProperty, value);
            }
        }

    public static readonly AvaloniaProperty IncrementProperty = UiProperty.Register(nameof(Increment), typeof(double), typeof(WpfPercentTextBox));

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
    /// <summary>
    /// One tokenizer is reused by every Evaluate call; LoadBuffer refills it with the current text
    /// each time.
    /// </summary>
    private Tokenizer m_parser = new Tokenizer();

    public WpfPercentTextBox()
        {
        // Default step for the wheel and for Increase/DecreaseValue: a Value of 50 becomes 51
        // after one step up.
        Increment = 1.0;
        InitializeComponent();
        AttachAvaloniaEvents();
        }

    private void OnGotFocus(object sender, RoutedEventArgs e)
        {
        WpfUnitsTextBox.GrayAllNumberBoxesInCommand(this);
        BeginEditMode();
        }

    private void EndEditMode()
        {
        _inEditMode = false;
        _showingOriginalText = false;
        if (_oldForeground != null) Foreground = _oldForeground;
        BorderBrush = Brushes.Gray;
        BorderThickness = new Thickness(1.0);
        }

    private void BeginEditMode()
        {
        // Re-entry guard: a second call would save the red Foreground as _oldForeground and lose
        // the real colour.
        if (_inEditMode) return;

        string? param = WpfUnitsTextBox.GetPropertyName(this);
        CommandWithParameters? editCommand = Global.CommandModeController?.CurrentCommandMode == null ? null : Global.CurrentEditCommand;


        // Keeps the command's tab position in step with the box the user clicked into.
        if (param != null && editCommand != null) editCommand.SetCurrentTabIndexFromPropertyName(param);

        BorderBrush = Brushes.Red;
        BorderThickness = new Thickness(2.0);
        _inEditMode = true;
        _showingOriginalText = true;
        _oldForeground = Foreground;
        Foreground = Brushes.Red;

        // Deferred to the dispatcher so it runs after the current focus event; it puts the caret
        // at the start with no selection, so the old value stays visible until the first edit.
        Dispatcher.Post(() =>
            {
            CaretIndex = 0;
            SelectionEnd = SelectionStart;
            }, DispatcherPriority.Input);
        }

    private bool _inEditMode;
    private bool _showingOriginalText;
    private IBrush? _oldForeground;

    private void OnPreviewTextInput(
    object? sender,
    TextInputEventArgs e)
        {
        // The first character typed replaces the whole old value: with "50" shown, typing "7"
        // leaves "7".
        ClearOriginalTextForFirstEdit();
        }

    private static bool IsLetterKey(Key key)
        {
        return key >= Key.A && key <= Key.Z;
        }
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
        {

        // Allow copy/paste/select operations.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
            e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            return;
        }

        // Letters A–Z never reach the text; they are marked handled even when there is no command
        // mode to receive them.
        if (IsLetterKey(e.Key))
            {
            ((AbstractTopAndBottomLevelCommandMode?)Global.CommandModeController?.CurrentCommandMode)?.KeyDownTopLevel(sender, e);
            e.Handled = true;
            return;
            }

        if (!_inEditMode) return;

        // Only the first Backspace/Delete on the untouched old text clears it all; later presses
        // edit normally.
        if (e.Key == Key.Back || e.Key == Key.Delete)
            {
            if (_showingOriginalText)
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
        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
        // Runs before the flags are reset; unparseable text leaves Value unchanged.
        Evaluate();
        _inEditMode = false;
        _showingOriginalText = false;
        
        if (_oldForeground != null) Foreground = _oldForeground; //if _oldForeground was set, we want the WpfPercentTextBox to revert to its original color because it is not in edit mode.
        }


    private void ClearOriginalTextForFirstEdit()
        {
        if (!_inEditMode) return;
        if (!_showingOriginalText) return;

        Text = "";
        CaretIndex = 0;
        SelectionEnd = SelectionStart;
        _showingOriginalText = false;
        }




    private void OnKeyDown(object? sender, KeyEventArgs e)
        {
        if (e.Key == Key.Return)
            {
            Evaluate();
            e.Handled = true;
            MoveToNextProperty();
            return;
            }

        // Tab advances without calling Evaluate; only Enter commits the text here.
        if (e.Key == Key.Tab)
            {
            e.Handled = true;
            MoveToNextProperty();
            return;
            }
        }

    private void OnMouseWheel(object sender, PointerWheelEventArgs e)
        {
        if (IsFocused)
            {
            // A positive Y delta steps up and a negative one steps down; a zero delta changes
            // nothing but is still marked handled.
            if (e.Delta.Y > 0) IncreaseValue();
            else if (e.Delta.Y < 0) DecreaseValue();

            e.Handled = true;
            }
        }

    public void MoveToNextProperty()
        {
        CommandWithParameters? param = Global.CommandModeController?.CurrentCommandMode == null ? null : Global.CurrentEditCommand;
        if (param == null) return;
        // Restores the normal border before focus moves, so the box leaving edit mode no longer
        // shows red.
        EndEditMode();
        param.TabToNextParameter();

        IwTArray<UserControl> userControls = WpfUnitsTextBox.GetNumberBoxesInCommand(this);

        string parameterName;
        int signedParamIndex;
        parameterName = param.GetCurrentTabbedParameterName(out signedParamIndex);

        // Finds the number box whose Name matches the newly tabbed parameter; if none matches,
        // focus stays where it is.
        foreach (UserControl box in userControls)
            {
            if (box.Name == parameterName)
                {
                WpfUnitsTextBox.GetMyTextBox(box).Focus();
                return;
                }
            }
        }

    void Evaluate()
        {
        m_parser.LoadBuffer(Text ?? string.Empty);
        // Invalid expressions and evaluation errors are ignored silently, keeping the previous
        // Value.
        if (m_parser.IsValidExpression())
            {
            double val = m_parser.EvaluateExpression(out bool error, true);
            if (!error)
                CommitValue(val);
            }
        }
    private void CommitValue(double? candidate)
        {
        // With a linked box, the candidate is first clamped by its LimitValue and written to it,
        // and Value then mirrors the box's result; without one, the raw candidate is stored.
        // SetCurrentValue keeps existing bindings.
        if (WpfUnitsTextBox.GetParsedNumberBox(this) is IWpfParsedNumberBox box)
            {
            box.SetCurrentValuePreservingBinding(box.LimitValue(candidate));
            SetCurrentValue(ValueProperty, box.Value);
            }
        else
            {
            SetCurrentValue(ValueProperty, candidate);
            }
        }

    public void IncreaseValue()
        {
        // A null Value counts as 0, so stepping up from empty with Increment 1 gives 1.
        CommitValue(Value.GetValueOrDefault() + Increment);
        }
    public void DecreaseValue()
        {
        CommitValue(Value.GetValueOrDefault() - Increment);
        }
    }
