/*
 * Base for grammar nodes: Parse consumes tokens and builds children, and Evaluate computes from
 * them.
 */
namespace Teltazo.ExpressionParser
{
    internal abstract class ParserNode
    {
        public abstract void Parse(Tokenizer tokenizer, bool isParentNode = false);
        public abstract double Evaluate(Tokenizer tokenizer);
    }
}
