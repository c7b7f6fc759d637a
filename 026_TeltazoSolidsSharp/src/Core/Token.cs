/*
 * Pairs a token's kind with its text as produced by IwEquationEvaluator.TokenizeString; ToString
 * returns the text, which is null for a description token with no text.
 */
namespace Teltazo.SolidsSharp.Core
{
    public class Token
    {
        public TokenType ThisTokenType { get; set; }
        public string TokenString { get; set; }
        public Token(TokenType type, string tokenString)
        {
            ThisTokenType = type;
            TokenString = tokenString;
        }
        public override string ToString()
        {
            return TokenString;
        }
    }
}
