using Teltazo.SolidsSharp.Core;

namespace Teltazo.ExpressionParser
{
    /// <summary>
    /// Grammar rule: factor = operand [(*|/) factor]; the right side recurses, so 8/4/2 evaluates
    /// as 8/(4/2) = 4.
    /// </summary>
    internal class ParserFactor : ParserNode
    {
        ParserOperand m_op;
        ParserFactor m_factor;
        Token m_lookAheadOp;

        ///<summary>Parse</summary>
        public override void Parse(Tokenizer tokenizer, bool isParentNode = false)
        {
            m_op = new ParserOperand();
            m_op.Parse(tokenizer);

            Token lookAheadOp = tokenizer.LookAhead();

            if (lookAheadOp == Token.Divide || lookAheadOp == Token.Multiply)
            {
                m_factor = new ParserFactor();
                m_lookAheadOp = tokenizer.MoveToNextToken();
                m_factor.Parse(tokenizer);
            }
        }

        ///<summary>Evaluate</summary>
        public override double Evaluate(Tokenizer tokenizer)
        {
            double val = m_op.Evaluate(tokenizer);

            if (m_lookAheadOp == Token.Divide)
            {
                double next = m_factor.Evaluate(tokenizer);
                // Near-zero divisors are flagged, but the division still happens.
                if (IwMath.IsZero(next))
                    tokenizer.FlagExecutionError();

                val /= next;
            }
            else if (m_lookAheadOp == Token.Multiply)
                val *= m_factor.Evaluate(tokenizer);

            return val;
        }
    }
}
