/*
 * Parses and evaluates the additive level of the grammar, expression = factor [(+|-) expression],
 * pulling tokens through the shared Tokenizer cursor. Parse must run before Evaluate, because
 * Evaluate only walks the child nodes that Parse stored.
 */
namespace Teltazo.ExpressionParser
{
    internal class ParserExpression : ParserNode
    {
        ParserFactor m_factor;
        ParserExpression m_expression;
        Token m_lookAheadOp;

        ///<summary>Parse</summary>
        public override void Parse(Tokenizer tokenizer, bool isParentNode = false)
        {
            m_factor = new ParserFactor();
            m_factor.Parse(tokenizer);
            Token lookAheadOp = tokenizer.LookAhead();

            if (lookAheadOp == Token.Plus || lookAheadOp == Token.Minus)
            {
                // Minus is stored like Plus. This call leaves the cursor on the Minus token, so
                // the next ParserOperand sees it as CurrentToken and negates itself. As a result,
                // 5 - 2 - 1 evaluates as 5 + (-2) + (-1) = 2 despite the right recursion.
                m_lookAheadOp = tokenizer.MoveToNextToken();
                m_expression = new ParserExpression();
                m_expression.Parse(tokenizer);
            }
            else if (lookAheadOp == Token.Error)
                tokenizer.FlagNextTokenParseError();

            // Only the call from Tokenizer.LoadBuffer passes true. A nested expression inside
            // parentheses stops at ')' and leaves it to its caller, so only the outermost level
            // flags leftover tokens.
            if (isParentNode)
                if (tokenizer.LookAhead() != Token.End)
                    tokenizer.FlagRemainingParseError();
        }

        ///<summary>Evaluate</summary>
        public override double Evaluate(Tokenizer tokenizer)
        {
            double val = m_factor.Evaluate(tokenizer);

            if (m_lookAheadOp == Token.Plus || m_lookAheadOp == Token.Minus)
                val += m_expression.Evaluate(tokenizer);
            return val;
        }
    }
}
