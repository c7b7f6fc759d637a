/*
 * Parses a chain of operands joined by * or / into nested ParserFactor nodes, each holding the
 * operator that follows its own operand. Evaluate then walks that chain in a loop rather than
 * calling the nested factors' Evaluate.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.ExpressionParser
{
    /// <summary>
    /// Grammar rule: factor = operand [(*|/) factor]; the right side recurses, but the chain is
    /// evaluated left to right, so 8/4/2 evaluates as (8/4)/2 = 1.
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

            ParserFactor node = this;
            // The loop reads each next operand straight from the nested node and applies the
            // operator stored on the current node. So 6/2*3 gives (6/2)*3 = 9, not 6/(2*3) = 1.
            while (node.m_factor != null)
            {
                double next = node.m_factor.m_op.Evaluate(tokenizer);
                if (node.m_lookAheadOp == Token.Divide)
                {
                    // A zero divisor only sets the execution flag that EvaluateExpression reports;
                    // the division itself still runs.
                    if (IwMath.IsZero(next))
                        tokenizer.FlagExecutionError();

                    val /= next;
                }
                else if (node.m_lookAheadOp == Token.Multiply)
                    val *= next;

                node = node.m_factor;
            }

            return val;
        }
    }
}
