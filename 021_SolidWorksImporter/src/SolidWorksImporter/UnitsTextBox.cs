/*
 * Parses the typed text as an expression through one Tokenizer, evaluates it, clamps it to Minimum
 * and Maximum, writes it back formatted, and passes value changes, warnings and errors to the
 * owning ParsedNumberBox. Each text change runs UpdateText, which reloads the parser and assigns
 * ValidInput; that setter recolors error tokens, swaps the background and notifies the owner.
 * Evaluation is lazy: Return, arrow keys, the mouse wheel and reading Value run Evaluate, which
 * does nothing unless m_needsReeval is set. Flags such as PauseTextChanged, m_selectingText,
 * m_ignoreNextSetValue and m_inLostFocus stop re-entrant updates while the box writes its own text
 * or notifies the owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Geometry;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.Cyborg3D.Cyborg3DGraphManager.Graph.GraphContainers;
using Teltazo.ExpressionParser;

namespace SolidWorksImporter
{
    public class UnitsTextBox : System.Windows.Forms.RichTextBox, System.ComponentModel.ISupportInitialize
    {
        /// <summary>
        /// The owning ParsedNumberBox gets value updates, warnings, errors and activation. The
        /// warning, error and reset helpers and the ValidInput setter check it for null. The
        /// text-change and lost-focus handlers use it directly.
        /// </summary>
        public ParsedNumberBox NumberBox;
        public decimal Increment { get; set; }
        public int DecimalPlaces { get; set; }
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; }
        /// <summary>
        /// When true, the next UpdateText skips reparsing. SetTextWithoutUpdate sets it, and
        /// UpdateText clears it at its end, so it suppresses one update.
        /// </summary>
        public bool PauseTextChanged { get; set; }
        public System.Drawing.Color ErrorForeColor { get; set; }
        public System.Drawing.Color ErrorBackColor { get; set; }
        public enum UnitType
        {
            Distance,
            Angle,
            Percent,
            Integer,
            Unitless,
        }

        //User preference ids of the spin box increments.
        private const int MetricLengthIncrementPreference = 4;
        private const int EnglishLengthIncrementPreference = 5;
        private const int AngleIncrementPreference = 6;

        /// <summary>
        /// This single Tokenizer holds the text buffer, the accepted token flags, error indices,
        /// token ranges and the last evaluated value. Every parse, evaluation and highlight goes
        /// through it.
        /// </summary>
        private Tokenizer m_parser;
        /// <summary>
        /// Set when Evaluate writes new text so the caret moves to the end once. Whichever of
        /// Evaluate or UpdateText sees it first clears it.
        /// </summary>
        private bool m_resetCursor;

        private UnitType m_unitType;
        public UnitType TypeOfUnits
        {
            get
            {
                return m_unitType;
            }
            set
            {
                // Token flags are only cleared or added here, starting from whatever the parser
                // already accepts, so the result depends on earlier settings and on
                // AllowFunctions. Integer passes both of the first two tests: no units, no
                // functions and a step of 1.
                m_unitType = value;
                if (m_unitType == UnitType.Unitless || m_unitType == UnitType.Integer)
                {
                    m_parser.AcceptedTokens &= ~(Token.Unit);
                    Increment = 1;
                }
                if(m_unitType == UnitType.Percent || m_unitType == UnitType.Integer)
                {
                    m_parser.AcceptedTokens &= ~(Token.Function);
                    // Sets the field rather than AllowFunctions, since the token flag was just
                    // cleared above.
                    m_allowFunctions = false;
                }

                if (m_unitType == UnitType.Angle)
                {
                    m_parser.AcceptedTokens &= ~(Token.Unit);
                    // Angles accept degree tokens in place of general units, and Evaluate later
                    // appends "°".
                    m_parser.AcceptedTokens |= Token.Degrees;
                }
                else if (m_unitType == UnitType.Percent)
                {
                    m_parser.AcceptedTokens &= ~(Token.Unit);
                    m_parser.AcceptedTokens |= Token.Percent;

                    Increment = 1;
                }
                
                if (m_unitType == UnitType.Angle) //-V104
                {
                    SolidWorks.Interop.sldworks.ModelDoc2 doc = (SolidWorks.Interop.sldworks.ModelDoc2)SubdivisionEditor.Addin.iSwApp.ActiveDoc;
                    // The angle step always comes from the application's angle increment
                    // preference. Only the shown precision depends on an open document: its angle
                    // unit's significant digits, or 3 without one.
                    double curInc = SubdivisionEditor.Addin.SwApp.GetUserPreferenceDoubleValue(AngleIncrementPreference);
                    if (doc != null)
                    {
                        SolidWorks.Interop.sldworks.UserUnit docAngular = (SolidWorks.Interop.sldworks.UserUnit)doc.GetUserUnit((int)SolidWorks.Interop.swconst.swUserUnit_e.swAngleUnit);

                        //For angle: -V3127
                        Increment = (decimal)curInc;
                        DecimalPlaces = docAngular.SignificantDigits;
                    }
                    else
                    {
                        //For angle: -V3127
                        Increment = (decimal)curInc;
                        DecimalPlaces = 3;
                    }
                }
                if (m_unitType == UnitType.Distance)
                {
                    SolidWorks.Interop.sldworks.ModelDoc2 doc = (SolidWorks.Interop.sldworks.ModelDoc2)SubdivisionEditor.Addin.iSwApp.ActiveDoc;
                    double docUnitScale = 1.0;
                    
                    // Both the English and the metric length increment preferences are read. Which
                    // one applies depends on whether the active document's length unit is metric.
                    double curInc = SubdivisionEditor.Addin.SwApp.GetUserPreferenceDoubleValue(EnglishLengthIncrementPreference);
                    double curIncMetric = SubdivisionEditor.Addin.SwApp.GetUserPreferenceDoubleValue(MetricLengthIncrementPreference);
                    if (doc != null)
                    {
                        SolidWorks.Interop.sldworks.UserUnit docLinearUnit = (SolidWorks.Interop.sldworks.UserUnit)doc.GetUserUnit((int)SolidWorks.Interop.swconst.swUserUnit_e.swLengthUnit);

                        // Stays 1.0 without a document. With a metric unit, a preference of 0.01
                        // and a factor of 1000, Increment becomes 0.01 * 1000 = 10.
                        docUnitScale = docLinearUnit.GetConversionFactor();
                        if (docLinearUnit.IsMetric())
                        {
                            //For distance: -V3127
                            Increment = (decimal)(curIncMetric * docUnitScale);
                        }
                        else
                        {
                            //For distance: -V3127
                            Increment = (decimal)(curInc * docUnitScale);
                        }
                        DecimalPlaces = docLinearUnit.SignificantDigits;
                    }
                    else
                    {
                        //For distance: -V3127
                        Increment = (decimal)curIncMetric;
                        // Without a document, the metric preference is used unscaled and shown
                        // with 5 decimal places.
                        DecimalPlaces = 5;
                    }
                }
            }
        }
        private bool m_allowFunctions;
        public bool AllowFunctions
        {
            get
            {
                return m_allowFunctions;
            }
            set
            {
                // Turning functions on re-adds the token flag, even for Percent or Integer boxes
                // whose TypeOfUnits setter cleared it.
                m_allowFunctions = value;
                if (!m_allowFunctions)
                {
                    m_parser.AcceptedTokens &= ~(Token.Function);
                }
                else
                {
                    m_parser.AcceptedTokens |= Token.Function;
                }
            }
        }

        public decimal Value
        {
            get
            {
                // Reading runs Evaluate with no offset, which only reparses when m_needsReeval is
                // set. Otherwise m_lastEval is the cached result of the last evaluation.
                Evaluate(0);
                return m_lastEval;
            }
            set
            {
                // Skipped while the ValidInput setter notifies NumberBox, so a value the owner
                // pushes back during UpdateValue does not rewrite the text. ForceNextSetValue
                // clears the flag to bypass this.
                if (!m_ignoreNextSetValue)
                {
                    // The first set always writes text. Later sets write only when the value
                    // differs from the parser's last result, so setting the current value again
                    // leaves the user's expression untouched.
                    if (!m_initValue || (double)value != m_parser.GetLastEvaluatedValueWithoutUnits())
                    {
                        m_initValue = true;
                        // The TextChanged raised here skips parsing. The flag is then cleared and
                        // UpdateText called directly, so the new text is parsed once, and Evaluate
                        // formats it with DecimalPlaces.
                        SetTextWithoutUpdate(value.ToString());
                        PauseTextChanged = false;
                        UpdateText();
                        Evaluate(0);
                    }
                }
                // Not done from inside the LostFocus handler, where ForceValueChanged can lead
                // here and refocusing would pull focus back to this box.
                if (AllowAutoFocus && !m_inLostFocus)
                {
                    NumberBox.SetAsActive();
                    // Focus and selection run only on the thread that owns the control's handle.
                    if (!InvokeRequired)
                    {
                        Focus();
                        Select(0, Text.Length);
                    }
                }
            }
        }

        public bool AllowAutoFocus { get; set; }

        private bool m_validInput;
        public bool ValidInput 
        { 
            get
            {
                return m_validInput;
            }
            set
            {
                m_validInput = value;
                // Runs for valid and invalid input alike, so error tokens are recolored and old
                // highlights removed.
                HighlightSyntaxErrors();

                if (m_validInput)
                {
                    BackColor = m_backColor;
                    //Ensure we are in bounds.
                    double inBoundsVal = ValidateBounds(m_parser.GetLastEvaluatedValueWithoutUnits()); 
                    //Force Value Changed sets the flag to true
                    //if we force a change, after we notify, set it back to false otherwise it
                    //would cause each parent to forceValue changed.
                    if( (NumberBox != null) && 
                        (m_forceValueChanged || 
                        !IwMath.AreSame((double)m_lastEval, inBoundsVal)))
                    {
                        // If m_lastEval is 2 and the parser now gives 3 within bounds, the owner
                        // is told to update; an equal value with no force sends nothing.
                        // m_ignoreNextSetValue keeps that call from re-entering the Value setter.
                        m_forceValueChanged = false;
                        m_ignoreNextSetValue = true;
                        NumberBox.UpdateValue();
                        m_ignoreNextSetValue = false;
                    }

                }
                else
                {
                    // The pre-error color is saved once, so repeated invalid input cannot
                    // overwrite it with ErrorBackColor, and the valid branch can restore it.
                    if (BackColor != ErrorBackColor)
                    {
                        m_backColor = BackColor;
                    }
                    BackColor = ErrorBackColor;
                }
            }
        }

        /// <summary>
        /// Set by Delete or Backspace. The next InsertParenthesis call then does nothing and clears
        /// it, so deleted parentheses do not reappear.
        /// </summary>
        private bool m_blockParenInsertion;

        /// <summary>
        /// The background to restore when input becomes valid again. It starts as the system window
        /// color.
        /// </summary>
        private System.Drawing.Color m_backColor = System.Drawing.SystemColors.Window;

        private bool m_forceValueChanged;
        /// <summary>
        /// True while HighlightSyntaxErrors moves the selection to recolor text. The TextChanged
        /// handler ignores events during that time.
        /// </summary>
        private bool m_selectingText;
        private bool m_inLostFocus;

        /// <summary>
        /// Starts true so the first Value read evaluates. Every reparse and both step methods set
        /// it, and Evaluate clears it.
        /// </summary>
        private bool m_needsReeval = true;
        private decimal m_lastEval;

        public UnitsTextBox(ParsedNumberBox numberBox = null)
            : base()
        {
            DecimalPlaces = 3;
            AllowAutoFocus = true;
            Increment = 1;
            Minimum = (decimal)-1e27;
            Maximum = (decimal)1e27;

            ErrorBackColor = System.Drawing.SystemColors.ControlLight;
            ErrorForeColor = System.Drawing.Color.Red;

            // The parser must exist before TypeOfUnits or AllowFunctions is set, since both
            // setters change its accepted tokens.
            m_parser = new Tokenizer();
            m_lastEval = 0;
            NumberBox = numberBox;

            //Sets all the initial values
            AcceptsTab = false;
            TabStop = true;

            Font = SwUtilities.GetDialogFont();


            TextChanged += this.UnitsTextBox_TextChanged;
            KeyDown += this.UnitsTextBox_KeyDown;
            MouseWheel += this.UnitsTextBox_MouseWheel;
            LostFocus += this.UnitsTextBox_LostFocus;
        }

        private void UnitsTextBox_LostFocus(object sender, EventArgs e)
        {
            // Marks the handler so the Value setter does not take focus back while the forced
            // update runs.
            m_inLostFocus = true;
            if (CanFocus && NumberBox.ForceUpdateOnLostFocus)
            {
                ForceValueChanged();
            }

            //Naive attempt to fix issues with tab not occurring when we lose focus.
            if (Teltazo.VPGAGraphManager.WindowsInterface.NativeMethods.IsKeyDown(Teltazo.VPGAGraphManager.WindowsInterface.WindowsKey.VK_TAB))
            {
                // When focus leaves by Tab, the sibling of this box's parent with the next
                // TabIndex is focused, with wraparound. With 4 siblings, Tab from index 3 goes to
                // 4 and wraps to 0; Shift+Tab from 0 goes to -1 and wraps to 3.
                int numChildren = Parent.Parent.Controls.Count;
                int tab = Parent.TabIndex;
                if (Teltazo.VPGAGraphManager.WindowsInterface.NativeMethods.IsKeyDown(Teltazo.VPGAGraphManager.WindowsInterface.WindowsKey.SHIFT))
                {
                    tab--;
                    if (tab < 0)
                    {
                        tab = numChildren - 1;
                    }
                }
                else
                {
                    tab++;
                    if (tab >= numChildren)
                    {
                        tab = 0;
                    }
                }

                //Find the next control
                System.Windows.Forms.Control.ControlCollection cc = Parent.Parent.Controls;
                // Only the first sibling with the matching TabIndex is focused. If none matches,
                // focus is left as it is.
                for (int i = 0; i < numChildren; i++)
                {
                    Control child = cc[i];
                    if (child.TabIndex == tab)
                    {
                        //Select the new button.
                        if (child is ParsedNumberBox)
                        {
                            // A ParsedNumberBox is focused through its inner text box with all
                            // text selected, as the Value setter does.
                            ParsedNumberBox pnb = child as ParsedNumberBox;
                            pnb.TextBox.Focus();
                            pnb.TextBox.Select(0, pnb.Text.Length);
                        }
                        else
                        {
                            child.Focus();
                        }
                        break;
                    }
                }
            }
            m_inLostFocus = false;
        }

        public void UnitsTextBox_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // One step per wheel event, whatever the size of the delta. A zero delta does nothing.
            if (e.Delta > 0)
            {
                IncreaseValue(1);
            }
            else if (e.Delta < 0)
            {
                DecreaseValue(1);
            }
            
        }

        public void UnitsTextBox_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Return)
            {
                // Evaluates with no offset. If the text is unchanged since the last evaluation,
                // nothing happens.
                Evaluate();
            }
            else if (e.KeyCode == System.Windows.Forms.Keys.Up)
            {
                IncreaseValue(1);
            }
            else if (e.KeyCode == System.Windows.Forms.Keys.Down)
            {
                DecreaseValue(1);
            }
            else if (e.KeyCode == System.Windows.Forms.Keys.Delete || e.KeyCode == System.Windows.Forms.Keys.Back)
            {
                m_blockParenInsertion = true;
            }
        }

        public void ForceValueChanged()
        {
            // Makes the ValidInput setter notify the owner even when the value is unchanged.
            // UpdateText reparses and assigns ValidInput, which notifies, and Evaluate then
            // formats the text.
            m_forceValueChanged = true;
            UpdateText();
            Evaluate();
            m_forceValueChanged = false;
        }
        
        private void UnitsTextBox_TextChanged(object sender, System.EventArgs e)
        {
            if (!m_selectingText)
            {
                NumberBox.SetAsActive();
                UpdateText();
            }
        }

        private void UpdateText()
        {
            //Removes the \n that is inserted using a copy / paste
            if (Text.Length > 0)
            {
                if (Text[Text.Length - 1] == '\n')
                {
                    SetTextWithoutUpdate(Text.Substring(0, Text.Length - 1));
                }
                else if (Text[0] == '\n')
                {
                    SetTextWithoutUpdate(Text.Remove(0, 1));
                }
            }

            if (!PauseTextChanged)
            {
                m_needsReeval = true;
                m_parser.LoadBuffer(Text);
                ValidInput = m_parser.IsValidExpression();
            }

            if (m_resetCursor)
            {
                SelectionStart = Text.Length;
                m_resetCursor = false;
            }
            ResetErrorNotice();

            // Clearing here ends the pause that SetTextWithoutUpdate started, so only one update
            // is skipped.
            PauseTextChanged = false;
        }

        public void IncreaseValue(int numTimesToIncrease = 1)
        {
            ResetErrorNotice();
            m_needsReeval = true;
            // Forcing reevaluation makes a step apply even when the text is unchanged. With
            // Increment 0.25 and two steps the offset is 0.5, so "2" becomes 2.5, then is clamped
            // to the bounds.
            Evaluate(Increment * numTimesToIncrease);
        }

        public void DecreaseValue(int numTimesToDecrease = 1)
        {
            ResetErrorNotice();
            m_needsReeval = true;
            Evaluate(-Increment * numTimesToDecrease);
        }
        
        private void Evaluate(decimal valOffset = 0)
        {
            // Does nothing for invalid input or when nothing has changed since the last
            // evaluation.
            if (ValidInput && m_needsReeval)
            {
                m_needsReeval = false;
                bool errorDetected = false;
                
                if (TypeOfUnits == UnitType.Distance)
                {
                    // Distance evaluates with false passed and appends the parser's expression
                    // units to the formatted number, so the typed unit stays in the text.
                    double newVal = m_parser.EvaluateExpression(ref errorDetected, false) + (double)valOffset;
                    if (!errorDetected)
                    {
                        m_resetCursor = true;

                        //Clamp to Bounds.
                        newVal = ValidateBounds(newVal);
                        // Stored before Text is assigned, because that assignment runs UpdateText
                        // and the ValidInput setter, which compares against m_lastEval. Storing it
                        // first means an unchanged value sends no extra notification.
                        m_lastEval = (decimal)newVal;
                        Text = FormatDouble(newVal) + m_parser.GetExpressionUnits();
                    }
                }
                else
                {
                    // Other types pass true and get a fixed suffix chosen by type instead of the
                    // expression's units.
                    double newVal = m_parser.EvaluateExpression(ref errorDetected, true) + (double)valOffset;
                    if (!errorDetected)
                    {
                        m_resetCursor = true;

                        //Clamp to Bounds.
                        newVal = ValidateBounds(newVal);

                        m_lastEval = (decimal)newVal;

                        //Update the text
                        if (TypeOfUnits == UnitType.Angle)
                        {
                            Text = FormatDouble(newVal) + "°";
                        }
                        else if (TypeOfUnits == UnitType.Percent)
                        {
                            Text = FormatDouble(newVal) + "%";
                        }
                        else if(TypeOfUnits == UnitType.Integer)
                        {
                            // The cast in FormatInt truncates toward zero: 2.7 shows as 2 and -2.7
                            // as -2.
                            Text = FormatInt(newVal);
                        }
                        else
                        {
                            Text = FormatDouble(newVal);
                        }
                    }
                }

                if (errorDetected)
                {
                    // On an evaluation error, the previous text and m_lastEval stay as they were.
                    SetError(Strings.CommandStrings.UIUnitTextBox_EvalError);
                }
            }

            if (m_resetCursor)
            {
                SelectionStart = Text.Length;
                m_resetCursor = false;
            }
        }

        /// <summary>
        /// Clamps to Minimum and Maximum and posts a warning to the owner on each clamp. Values
        /// inside the range pass through with no notice.
        /// </summary>
        private double ValidateBounds(double val)
        {
            double evalVal = val;
            double min = (double)Minimum; //-V114
            double max = (double)Maximum; //-V114
            if (val < min)
            {
                evalVal = min;
                SetWarning(Strings.CommandStrings.UIUnitTextBox_WarnLower);
            }
            else if (val > max)
            {
                evalVal = max;
                SetWarning(Strings.CommandStrings.UIUnitTextBox_WarnHigher);
            }

            return evalVal;
        }

        private string FormatDouble(double val)
        {
            int numSigDigits = 1;
            // This is 10 to the power DecimalPlaces, e.g. 1000 for 3 places.
            for (int i = 0; i < DecimalPlaces; i++)
            {
                numSigDigits *= 10;
            }

            const double slackOffset = .000009999999999999999;
            // The slack, just under 1e-5, moves the value away from zero before truncation. With 3
            // places, 0.19999999999 becomes 0.20000999999, then 200.00999, truncated to 200,
            // showing 0.2 rather than 0.199.
            if (val > 0)
            {
                val += slackOffset;
            }
            else if (val < 0)
            {
                val -= slackOffset;
            }
            // This truncates rather than rounds: 1.2345 with 3 places becomes 1.23451, then
            // 1234.51, truncated to 1234, giving 1.234. Negative values mirror this.
            double formatVal = System.Math.Truncate(val * numSigDigits) / numSigDigits;
            return formatVal.ToString();
        }

        private string FormatInt(double val)
        {
            return ((int)val).ToString();
        }

        private void SetTextWithoutUpdate(string text)
        {
            // The TextChanged this assignment raises runs UpdateText, which skips reparsing and
            // clears the flag.
            PauseTextChanged = true;
            Text = text;
        }

        private void ResetErrorNotice()
        {
            if (NumberBox != null)
            {
                NumberBox.ResetErrorNotice();
            }
        }

        private void SetWarning(string warning)
        {
            if (NumberBox != null)
            {
                NumberBox.SetWarning(warning);
            }
        }

        private void SetError(string error)
        {
            if (NumberBox != null)
            {
                NumberBox.SetError(error);
            }
        }

        private bool m_initValue = false;
        private bool m_ignoreNextSetValue = false;
        public void ForceNextSetValue(decimal value)
        {
            // Clearing the flag lets this value apply even when called from inside the owner's
            // UpdateValue, which the ValidInput setter wraps with the flag set.
            m_ignoreNextSetValue = false;
            Value = value;
        }

        public void HighlightSyntaxErrors()
        {
            m_selectingText = true;
            int prevStart = SelectionStart;
            int prevLength = SelectionLength;

            //Remove any highlights
            int txtLen = Text.Length;
            // All text is reset to ForeColor first, so highlights from an earlier parse are
            // removed.
            Select(0, txtLen);
            SelectionColor = ForeColor;

            //Highlight Errors
            var tokenizer = m_parser;
            IwTArray<int> errors = tokenizer.ErrorIndices;
            IwTArray<IwExtent1d> tokenRange = tokenizer.TokenRanges;
            for (int i = 0; i < errors.Size; i++)
            {
                // Error entries are token indices, and ones with no matching token range are
                // skipped. A token spanning 2 to 5 colors three characters starting at 2.
                if (tokenRange.Size > errors[i])
                {
                    IwExtent1d tokenBound = tokenRange[errors[i]];
                    int start = (int)tokenBound.Min;
                    int length = (int)tokenBound.Max - start;
                    Select(start, length);
                    SelectionColor = ErrorForeColor;
                }
            }

            // Puts the user's caret and selection back after the recoloring.
            Select(prevStart, prevLength);
            m_selectingText = false;
        }

        public void InsertParenthesis()
        {
            if (!m_blockParenInsertion)
            {
                var tokenizer = m_parser;
                var parens = tokenizer.ParenIndices;
                // Keys are token indices from the parser, and each parenthesis is inserted at the
                // end of its token's range.
                int[] keys = parens.Keys.ToArray();
                int parenCount = parens.Count;
                var tokenRanges = tokenizer.TokenRanges;
                for (int i = 0; i < parenCount; i++)
                {
                    int index = (int)tokenRanges[keys[i]].Max;
                    Token tokenVal = parens[keys[i]];
                    if ((tokenVal & Token.OpenParen) != 0)
                    {
                        // The opening one goes in without reparsing. The closing one uses a normal
                        // Text assignment, so when both are present the text is parsed once after
                        // both are in, with the caret between them.
                        SetTextWithoutUpdate(Text.Insert(index, "("));
                        index++;
                    }
                    if ((tokenVal & Token.CloseParen) != 0)
                    {
                        Text = Text.Insert(index, ")");
                    }
                    SelectionStart = index;
                }
            }
            else
            {
                m_blockParenInsertion = false;
            }
        }

        //-All the stuff below just fixes the issue of pressing autosize in the number box being entered
        //after a unit box.
        public void BeginInit()
        {

        }

        public void EndInit()
        {
            // Keeps the box to a single unwrapped line once initialization ends.
            WordWrap = false;
            Multiline = false;
            Margin = new Padding(3, 0, 0, 0);
        }
    }
}
