/*
 * Parses and evaluates one operand: an optional sign, then a number, a parenthesized expression or
 * a function applied to one, then an optional unit suffix. A parenthesized body is a full
 * ParserExpression, so nesting recurses back to the top of the grammar. Parse stores these pieces
 * in fields, and Evaluate combines them later.
 */
namespace Teltazo.ExpressionParser
{
    internal class ParserOperand : ParserNode
    {
        ParserExpression m_expression;
        Token m_lookAheadUnit = Token.Unknown;
        Token m_function = Token.Unknown;
        double m_number;
        bool m_negate;

        ///<summary>Parse</summary>
        public override void Parse(Tokenizer tokenizer, bool isParentNode = false)
        {
            Token lookAhead = tokenizer.LookAhead();

            // A Minus already consumed by ParserExpression as a binary operator leaves the cursor
            // on it, which marks this operand as the one subtracted. At the start of input
            // CurrentToken is End, so no sign is inherited there.
            if (tokenizer.CurrentToken == Token.Minus)
                m_negate = true;

            // A unary minus flips the sign. In 2--3 the inherited minus and the unary minus
            // cancel, giving 2 + 3 = 5.
            if (lookAhead == Token.Minus)
            {
                tokenizer.MoveToNextToken();
                m_negate = !m_negate;
                lookAhead = tokenizer.LookAhead();
            }

            if (lookAhead == Token.Number)
            {
                tokenizer.MoveToNextToken();
                m_number = tokenizer.GetDoubleVal();
            }
            else if (lookAhead != Token.Minus)
            {
                if (lookAhead == Token.LeftParen)
                    ParseParenthesis(tokenizer, lookAhead);
                else if ((lookAhead & Token.Functions) != 0)
                {
                    // A function name must be followed by '(', otherwise ParseParenthesis flags an
                    // error, so sin 30 without parentheses is rejected.
                    m_function = tokenizer.MoveToNextToken();
                    ParseParenthesis(tokenizer, tokenizer.LookAhead());
                }
                else tokenizer.FlagParseError();
            }

            lookAhead = tokenizer.LookAhead();
            // Units are tested as a bit mask, so any unit token right after the value, such as mm
            // in 10mm, is consumed as this operand's suffix.
            if ((lookAhead & Token.Units) != 0)
                m_lookAheadUnit = tokenizer.MoveToNextToken();
        }

        void ParseParenthesis(Tokenizer tokenizer, Token lookAhead)
        {
            // LookAheadIndex still holds the position of the '(' found by the caller's last
            // LookAhead. A missing ')' is therefore flagged at the opening parenthesis rather than
            // where parsing stopped.
            int leftParenIndex = tokenizer.LookAheadIndex;
            if (lookAhead == Token.LeftParen)
            {
                tokenizer.MoveToNextToken();
                m_expression = new ParserExpression();
                m_expression.Parse(tokenizer);
                tokenizer.MoveToNextToken();

                if (tokenizer.CurrentToken != Token.RightParen)
                    tokenizer.FlagParseError(leftParenIndex);
            }
            else tokenizer.FlagParseError();
        }

        ///<summary>Evaluate</summary>
        public override double Evaluate(Tokenizer tokenizer)
        {
            double val = 0;
            if (m_expression != null)
                val = m_expression.Evaluate(tokenizer);
            else val = m_number;

            // The order is unit conversion, then function, then negate, so "sin(30)mm" converts
            // the argument before taking the sine.
            if (m_lookAheadUnit != Token.Unknown)
                val = tokenizer.ConvertToDocumentUnits(val, m_lookAheadUnit);
            if (m_function != Token.Unknown)
                val = tokenizer.ExecuteFunction(val, m_function);

            if (m_negate)
                val = -val;

            return val;
        }
    }
}
