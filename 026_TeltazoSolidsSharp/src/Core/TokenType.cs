/*
 * Lexical token kinds: numbers, names, operators, parentheses and description strings.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.tokentype")]
public enum TokenType
{
    Unknown,
    Number,
    Name,
    Operator,
    LeftParenthesis,
    RightParenthesis,
    DescriptionString
}
