/*
 * Turns an expression string into tokens and drives its parsing and evaluation. LoadBuffer
 * lowercases and splits the text, then builds a ParserExpression tree whose nodes share the cursor
 * members LookAhead, MoveToNextToken and CurrentToken. Parse errors are recorded as token indices
 * in ErrorIndices, and TokenRanges maps those indices to character spans. EvaluateExpression is
 * only meaningful after LoadBuffer. It runs the tree twice, once converting unit suffixes to model
 * units and once ignoring them, and the nodes call back into ConvertToDocumentUnits,
 * ExecuteFunction and FlagExecutionError during those passes.
 */
using Teltazo.SolidsSharp.Core;

using System;
using System.Collections.Generic;

namespace Teltazo.ExpressionParser
{
    public class Tokenizer
    {
        /// <summary>
        /// GetTokenType tests this mask against the Units and Functions groups as a whole. If any
        /// unit bit is set every unit name is recognized, and likewise for functions; otherwise
        /// such words become Token.Error.
        /// </summary>
        public Token AcceptedTokens = Token.Angstrom | Token.Centimeter | Token.Feet | Token.Inches | Token.Meter | Token.Uin | Token.Micron | Token.Mils | Token.Millimeter | Token.Nanometer |
                                      Token.Angle | Token.Percent | Token.Sin | Token.Cos | Token.Tan | Token.Sec | Token.CoSec | Token.CoTan | Token.ArcSin | Token.ArcCos | Token.Atn | Token.ArcSec | Token.ArcCoTan |
                                      Token.Abs | Token.Exp | Token.Log | Token.Sqr | Token.Int | Token.Sgn;

        string[] m_splitBuffer;

        string m_buffer = "";

        /// <summary>
        /// Index of the token the parser last consumed. It is -1 before the first token and can
        /// pass m_maxTokenIndex once MoveToNextToken runs off the end.
        /// </summary>
        int m_currentTokenIndex;
        int m_maxTokenIndex;
        string m_currentTokenValue;
        int m_sigFigs;
        /// <summary>
        /// Set only when LoadBuffer built a tree; EvaluateExpression returns -1 without it.
        /// </summary>
        bool m_wasParsed;

        double m_evalValue;
        double m_evalValueNoUnits;
        bool m_executionError;

        ParserExpression m_expression = new ParserExpression();
        /// <summary>
        /// TokenRanges is rebuilt lazily by the first error flag after each LoadBuffer.
        /// </summary>
        bool m_rangesNeedUpdate = true;
        /// <summary>
        /// Read by ConvertToDocumentUnits; EvaluateExpression switches it between its two passes.
        /// </summary>
        bool m_evalWithUnits = true;

        public Token CurrentToken { get; private set; }
        /// <summary>
        /// Each LookAhead call sets this to the index it stopped at, so it describes only the
        /// latest look-ahead.
        /// </summary>
        public int LookAheadIndex { get; private set; }

        /// <summary>
        /// Holds token indices, not character positions. One index can be added twice: in 2 x, both
        /// the unknown-token check and the leftover check flag x.
        /// </summary>
        public IwTArray<int> ErrorIndices = new IwTArray<int>();
        public Dictionary<int, Token> ParenIndices = new Dictionary<int, Token>();
        /// <summary>
        /// Holds the character range [start, end) of each token in the lowercased buffer, in token
        /// order.
        /// </summary>
        public IwTArray<IwExtent1d> TokenRanges = new IwTArray<IwExtent1d>();

        public Tokenizer()
        {
            m_buffer = "";
            CurrentToken = Token.End;
        }

        ///<summary>LoadBuffer</summary>
        public void LoadBuffer(string buffer)
        {
            IwUnits units = GlobalCore.ModelUnits;
            m_sigFigs = 16;

            // Lowercasing makes function and unit names case-insensitive, so SIN(30)MM matches sin
            // and mm.
            m_buffer = buffer.ToLower();
            m_maxTokenIndex = -1;
            m_currentTokenIndex = -1;
            ErrorIndices.ReSet();
            ParenIndices.Clear();
            m_wasParsed = false;
            m_rangesNeedUpdate = true;
            // Resetting to End keeps ParserOperand from treating a Minus left over from the
            // previous buffer as an inherited negation.
            CurrentToken = Token.End;

            // An empty string leaves m_wasParsed false, so EvaluateExpression then returns -1 with
            // its error flag set.
            if (buffer.Length > 0)
            {
                SplitBuffer();

                // A buffer made only of spaces also gets here. In that case m_splitBuffer is an
                // array of empty slots and m_maxTokenIndex is -1, so the parser sees End
                // immediately.
                if (m_splitBuffer.Length > 0)
                {
                    m_expression = new ParserExpression();
                    m_expression.Parse(this, true);
                    m_wasParsed = true;
                }
            }
        }

        ///<summary>EvaluateExpression</summary>
        public double EvaluateExpression(out bool executionError, bool onlyEvalWithoutUnits = false)
        {
            if (m_wasParsed)
            {
                // Cleared once for both passes, so an error flagged in either pass is reported.
                m_executionError = false;

                try
                {
                    // The first pass converts unit suffixes to model units and stores the result
                    // in m_evalValue; the second ignores them and stores into m_evalValueNoUnits.
                    // With onlyEvalWithoutUnits, only the second pass runs and its result is
                    // copied into m_evalValue.
                    if (!onlyEvalWithoutUnits)
                    {
                        m_evalWithUnits = true;
                        m_evalValue = m_expression.Evaluate(this);
                    }

                    m_evalWithUnits = false;
                    m_evalValueNoUnits = m_expression.Evaluate(this);

                    if (onlyEvalWithoutUnits)
                        m_evalValue = m_evalValueNoUnits;
                }
                catch (Exception)
                {
                    // Any exception from either pass becomes an execution error. If the first pass
                    // threw, m_evalValue keeps whatever it held before this call.
                    m_executionError = true;
                }

                executionError = m_executionError;
                return m_evalValue;
            }

            // Reached when LoadBuffer was never called or got an empty string.
            executionError = true;
            return -1;
        }

        ///<summary>GetLastEvaluatedValue</summary>
        public double GetLastEvaluatedValue()
        {
            return m_evalValue;
        }

        ///<summary>GetLastEvaluatedValueWithoutUnits</summary>
        public double GetLastEvaluatedValueWithoutUnits()
        {
            return m_evalValueNoUnits;
        }

        ///<summary>GetExpressionUnits</summary>
        public string GetExpressionUnits()
        {
            // The leading space lets the label be appended directly after a number.
            return $" {VPGATopLevelObjects.Global.GetUnitLabel(GlobalCore.ModelUnits)}";
        }

        /// <summary>
        /// Splits on spaces, then cuts each piece into runs of digits and decimal separators, runs
        /// of letters, and single other characters. For example, 10mm+sin(30) yields 10, mm, +,
        /// sin, (, 30, ). Because letters end a number run, 1e5 becomes 1, e, 5, and characters
        /// such as %, ° and - each become their own token.
        /// </summary>
        void SplitBuffer()
        {
            string[] buffer = m_buffer.Split(' ');
            int num = buffer.Length;
            m_splitBuffer = new string[num];

            IwTArray<string> splitList = new IwTArray<string>();
            for (int i = 0; i < num; i++)
            {
                string str = buffer[i];
                string number = "";
                string alpha = "";

                for (int j = 0; j < str.Length; j++)
                {
                    char c = str[j];

                    // The current culture's decimal separator counts as part of a number, matching
                    // how GetNumberToken and GetDoubleVal read it.
                    if (char.IsDigit(c) || c == System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0])
                    {
                        if (alpha != "")
                        {
                            splitList.Add(alpha);
                            alpha = "";
                        }
                        number += c;
                    }
                    else
                    {
                        if (number != "")
                        {
                            splitList.Add(number);
                            number = "";
                        }

                        if (char.IsLetter(c))
                            alpha += c;
                        else
                        {
                            if (alpha != "")
                            {
                                splitList.Add(alpha);
                                alpha = "";
                            }
                            splitList.Add(c.ToString());
                        }
                    }
                }

                if (number != "")
                    splitList.Add(number);
                if (alpha != "")
                    splitList.Add(alpha);
            }

            if (splitList.Size > 0)
                m_splitBuffer = splitList.CreateArrayCopy();

            // This is -1 when no token was found, which makes LookAhead and MoveToNextToken return
            // End at once.
            m_maxTokenIndex = splitList.Size - 1;
        }

        /// <summary>
        /// Finds each token's character range by searching the buffer from the end of the previous
        /// token, so repeated text maps to successive places. For 2 + 30, the tokens 2, + and 30
        /// get [0,1), [2,3) and [4,6).
        /// </summary>
        void UpdateTokenIndices()
        {
            if (m_rangesNeedUpdate)
            {
                TokenRanges.Clear();

                int splitBufferLen = m_splitBuffer.Length;
                int beg = 0;
                int end = 0;
                string temp = m_buffer;

                for (int i = 0; i < splitBufferLen; i++)
                {
                    string t = m_splitBuffer[i];

                    // Null slots come from the empty array SplitBuffer keeps when it finds no
                    // token; they get no range.
                    if (t != null)
                    {
                        beg = end + (temp.IndexOf(t));
                        end = beg + t.Length;
                        temp = m_buffer.Substring(end);

                        TokenRanges.Add(new IwExtent1d(beg, end));
                    }
                }
                m_rangesNeedUpdate = false;
            }
        }

        ///<summary>MoveToNextToken</summary>
        public Token MoveToNextToken()
        {
            // Advances the shared cursor past empty entries and classifies the new token. Past the
            // last token it returns End and leaves the index beyond m_maxTokenIndex.
            m_currentTokenValue = "";
            while (m_currentTokenValue == "")
            {
                m_currentTokenIndex++;

                if (m_currentTokenIndex > m_maxTokenIndex)
                {
                    CurrentToken = Token.End;
                    return CurrentToken;
                }

                m_currentTokenValue = m_splitBuffer[m_currentTokenIndex];
            }

            CurrentToken = GetTokenType(m_currentTokenValue);
            return CurrentToken;
        }

        ///<summary>LookAhead</summary>
        public Token LookAhead()
        {
            // Peeks at the next token without moving m_currentTokenIndex; only LookAheadIndex
            // records where it looked.
            string tokenVal = "";
            LookAheadIndex = m_currentTokenIndex;
            while (tokenVal == "")
            {
                LookAheadIndex++;

                if (LookAheadIndex > m_maxTokenIndex)
                    return Token.End;

                tokenVal = m_splitBuffer[LookAheadIndex];
            }
            return GetTokenType(tokenVal);
        }

        ///<summary>GetDoubleVal</summary>
        public double GetDoubleVal()
        {
            // Parses the current token with the current culture. A token TryParse rejects yields
            // 0, such as 1.2.3 under a dot separator, which SplitBuffer keeps as one number run.
            double.TryParse(m_currentTokenValue, out double val);
            return val;
        }

        ///<summary>FlagParseError</summary>
        public void FlagParseError(int index = -1)
        {
            UpdateTokenIndices();

            // Defaults to the token last consumed, clamped to 0 when nothing has been consumed
            // yet.
            if (index < 0)
                index = Math.Max(0, m_currentTokenIndex);
            ErrorIndices.Add(index);
        }

        ///<summary>FlagNextTokenParseError</summary>
        public void FlagNextTokenParseError()
        {
            // Points at the token after the cursor, the one LookAhead just classified as Error.
            int index = Math.Max(0, m_currentTokenIndex + 1);
            ErrorIndices.Add(index);
        }

        ///<summary>FlagNextCharacterParseError</summary>
        public void FlagNextCharacterParseError(int index = -1)
        {
            UpdateTokenIndices();

            if (index < 0)
                index = Math.Max(0, m_currentTokenIndex);

            // Appends a one-character range right after the last token's range. When the cursor is
            // on the last token, index + 1 names that new range, because TokenRanges then holds
            // one range per token.
            IwExtent1d currIndice = TokenRanges.LastElement;
            IwExtent1d newIndice = new IwExtent1d(currIndice.Max, currIndice.Max + 1);
            TokenRanges.Add(newIndice);
            ErrorIndices.Add(index + 1);
        }

        ///<summary>FlagRemainingParseError</summary>
        public void FlagRemainingParseError()
        {
            UpdateTokenIndices();
            // Starts at the token last consumed, not at the first leftover one. For 2+3)4, parsing
            // stops after 3, so indices 2, 3 and 4 (3, ) and 4) are flagged.
            for (int i = Math.Max(0, m_currentTokenIndex); i < m_splitBuffer.Length; i++)
                ErrorIndices.Add(i);
        }

        ///<summary>FlagExecutionError</summary>
        public void FlagExecutionError()
        {
            m_executionError = true;
        }

        ///<summary>FlagParenInsertion</summary>
        public void FlagParenInsertion(Token paren, int index = -1)
        {
            UpdateTokenIndices();

            if (index < 0)
                index = Math.Max(0, m_currentTokenIndex);

            if (!ParenIndices.ContainsKey(index))
                ParenIndices.Add(index, paren);
            else ParenIndices[index] = paren;
        }

        ///<summary>IsValidExpression</summary>
        public bool IsValidExpression()
        {
            // Covers parse errors only; execution errors are reported through EvaluateExpression.
            return ErrorIndices.Size == 0;
        }

        ///<summary>GetErrorIndices</summary>
        public IwTArray<int> GetErrorIndices()
        {
            return ErrorIndices;
        }

        Token GetTokenType(string token)
        {
            // Checks in a fixed order: single-character operators first, then numbers, then unit
            // and function names when the mask allows them. Anything else becomes Token.Error,
            // which the parser flags.
            if (token == "(")
                return Token.LeftParen;
            if (token == ")")
                return Token.RightParen;
            if (token == "+")
                return Token.Plus;
            if (token == "-")
                return Token.Minus;
            if (token == "/")
                return Token.Divide;
            if (token == "*")
                return Token.Multiply;

            Token result = GetNumberToken(token);
            if (result != Token.Unknown)
                return result;

            if ((AcceptedTokens & Token.Units) != 0)
            {
                result = GetUnitToken(token);
                if (result != Token.Unknown)
                    return result;
            }

            if ((AcceptedTokens & Token.Functions) != 0)
            {
                result = GetFunctionToken(token);
                if (result != Token.Unknown)
                    return result;
            }

            return Token.Error;
        }

        Token GetNumberToken(string token)
        {
            if (token.Length > 0)
            {
                if (char.IsDigit(token[0]))
                    return Token.Number;

                // A leading separator counts only when a digit follows, so .5 is a number but a
                // lone separator is not and falls through to Token.Error.
                if (token[0] == System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0] && token.Length > 1 && char.IsDigit(token[1]))
                    return Token.Number;
            }
            return Token.Unknown;
        }

        Token GetUnitToken(string token)
        {
            // Matches the lowercased token exactly; a stands for angstrom. % and ° are returned as
            // unit tokens too, yet ConvertToDocumentUnits leaves their values unchanged.
            if (token == "m")
                return Token.Meter;
            if (token == "mm")
                return Token.Millimeter;
            if (token == "cm")
                return Token.Centimeter;
            if (token == "a")
                return Token.Angstrom;
            if (token == "ft")
                return Token.Feet;
            if (token == "in")
                return Token.Inches;
            if (token == "uin")
                return Token.Uin;
            if (token == "um")
                return Token.Micron;
            if (token == "mil")
                return Token.Mils;
            if (token == "nm")
                return Token.Nanometer;
            if (token == "%")
                return Token.Percent;
            if (token == "°")
                return Token.Angle;
            return Token.Unknown;
        }

        Token GetFunctionToken(string token)
        {
            if (token == "sin")
                return Token.Sin;
            if (token == "cos")
                return Token.Cos;
            if (token == "tan")
                return Token.Tan;
            if (token == "sec")
                return Token.Sec;
            if (token == "cosec")
                return Token.CoSec;
            if (token == "cotan")
                return Token.CoTan;
            if (token == "arcsin")
                return Token.ArcSin;
            if (token == "arccos")
                return Token.ArcCos;
            if (token == "atn")
                return Token.Atn;
            if (token == "arcsec")
                return Token.ArcSec;
            if (token == "arccotan")
                return Token.ArcCoTan;
            if (token == "abs")
                return Token.Abs;
            if (token == "exp")
                return Token.Exp;
            if (token == "log")
                return Token.Log;
            if (token == "sqr")
                return Token.Sqr;
            if (token == "int")
                return Token.Int;
            if (token == "sgn")
                return Token.Sgn;
            return Token.Unknown;
        }

        ///<summary>ConvertToDocumentUnits</summary>
        public double ConvertToDocumentUnits(double val, Token currentUnit)
        {
            // During the unit-free pass every suffix is ignored, so 2cm evaluates as 2.
            if (!m_evalWithUnits)
                return val;

            IwUnits unit;
            switch (currentUnit)
            {
                case Token.Angstrom: unit = IwUnits.Angstroms; break;
                case Token.Centimeter: unit = IwUnits.Centimeters; break;
                case Token.Feet: unit = IwUnits.Feet; break;
                case Token.Inches: unit = IwUnits.Inches; break;
                case Token.Meter: unit = IwUnits.Meters; break;
                case Token.Uin: unit = IwUnits.Inches; break;
                case Token.Micron: unit = IwUnits.Microns; break;
                case Token.Mils: unit = IwUnits.Mils; break;
                case Token.Millimeter: unit = IwUnits.Millimeters; break;
                case Token.Nanometer: unit = IwUnits.Nanometers; break;
                default: return val;
            }

            // Passes the value through ConvertToMeters and then ConvertFromMeters into
            // GlobalCore.ModelUnits, with m_sigFigs (16, set by LoadBuffer) given to both steps.
            double m = VPGATopLevelObjects.Global.ConvertToMeters(val, unit, m_sigFigs);
            return VPGATopLevelObjects.Global.ConvertFromMeters(m, GlobalCore.ModelUnits, m_sigFigs);
        }

        ///<summary>ExecuteFunction</summary>
        public double ExecuteFunction(double val, Token function)
        {
            switch (function)
            {
                case Token.Sin:
                {
                    // Every trigonometric function treats its argument as degrees; the inverse
                    // functions take a plain ratio and return their angle in degrees.
                    double rad = IwMath.DegreesToRadians(val);
                    return Math.Sin(rad);
                }
                case Token.Cos:
                {
                    double rad = IwMath.DegreesToRadians(val);
                    return Math.Cos(rad);
                }
                case Token.Tan:
                {
                    double rad = IwMath.DegreesToRadians(val);
                    return Math.Tan(rad);
                }
                // Sec, CoSec and CoTan flag an execution error when their denominator is zero, but
                // they still divide and return the result.
                case Token.Sec:
                {
                    double rad = IwMath.DegreesToRadians(val);
                    double cos = Math.Cos(rad);
                    if (IwMath.IsZero(cos))
                        FlagExecutionError();
                    return 1 / cos;
                }
                case Token.CoSec:
                {
                    double rad = IwMath.DegreesToRadians(val);
                    double sin = Math.Sin(rad);
                    if (IwMath.IsZero(sin))
                        FlagExecutionError();
                    return 1 / sin;
                }
                case Token.CoTan:
                {
                    double rad = IwMath.DegreesToRadians(val);
                    double tan = Math.Tan(rad);
                    if (IwMath.IsZero(tan))
                        FlagExecutionError();
                    return 1 / tan;
                }
                case Token.ArcSin:
                {
                    // ArcSin and ArcCos go through IwMath helpers, and each inverse result is
                    // turned from radians into degrees by 180/π.
                    double rad = IwMath.ArcSine(val);
                    return rad * 180.0 / Math.PI;
                }
                case Token.ArcCos:
                {
                    double rad = IwMath.ArcCosine(val);
                    return rad * 180.0 / Math.PI;
                }
                case Token.Atn:
                {
                    double rad = Math.Atan(val);
                    return rad * 180.0 / Math.PI;
                }
                case Token.ArcSec:
                {
                    // Zero is flagged because the argument is inverted to 1/val before ArcCosine.
                    if (IwMath.IsZero(val))
                        FlagExecutionError();
                    double rad = IwMath.ArcCosine(1 / val);
                    return rad * 180.0 / Math.PI;
                }
                case Token.ArcCoTan:
                {
                    // 2·atan(1) is π/2, so the result is 90° minus atn(val); for example,
                    // arccotan(1) gives 90 − 45 = 45.
                    double rad = 2 * Math.Atan(1) - Math.Atan(val);
                    return rad * 180.0 / Math.PI;
                }
                case Token.Abs: return Math.Abs(val);
                case Token.Exp: return Math.Exp(val);
                // Log is the natural logarithm, and Sqr returns the square root.
                case Token.Log: return Math.Log(val);
                case Token.Sqr: return Math.Sqrt(val);
                // The cast truncates toward zero, so int(-2.7) gives -2.
                case Token.Int: return (int)val;
                case Token.Sgn:
                {
                    if (val < 0) return -1.0;
                    else if (val > 0) return 1.0;
                    FlagExecutionError();
                    return 0.0;
                }
            }
            // Tokens without a case here, such as units, return the value unchanged.
            return val;
        }
    }
}
