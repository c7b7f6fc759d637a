/*
 * Splits equation text into tokens and evaluates it through TokenTree. TokenizeString walks the
 * input one character at a time. It groups digits and dots into Number tokens, and letters,
 * underscores, dots and digits into Name tokens. Parentheses and operators each become one token,
 * and everything after a // becomes one DescriptionString token; spaces outside a description are
 * skipped. The two Evaluate methods build a TokenTree from a string and a pair of equation tables,
 * run EvaluateTokenTree, and return the top node's value only when the status is ValidTokenString.
 */
using System;

namespace Teltazo.SolidsSharp.Core
{
    public class IwEquationEvaluator
    {
        public static bool IsANumberOrDecimal(string testString)
        {
            // A string containing NumPad loses its first six characters, so "NumPad7" is tested as
            // "7".
            if (testString.Contains("NumPad"))
            {
                testString = testString.Remove(0, 6);
            }
            // This checks whether the input is a substring of the digit list: "5", "." and "456"
            // pass, "54" does not; the tokenizer passes only single characters.
            if (!"0123456789.".Contains(testString))
            {
                return false;
            }
            return true;
        }
        public static bool IsAlphabetic(string testString)
        {
            // Lower-casing lets upper-case letters match. "." is in this set and in the number
            // set, and TokenizeString checks numbers first, so a leading "." starts a number.
            string tempTest = testString.ToLower();
            if (!"abcdefghijklmnopqrstuvwxyz_.".Contains(tempTest))
            {
                return false;
            }
            return true;
        }
        public static bool IsANumericOperator(string testString)
        {
            // Includes "=" so that an assignment such as "w = 3" yields an Operator token, which
            // TokenTree recognises at position 1.
            if (!"*/+-=".Contains(testString))
            {
                return false;
            }
            return true;
        }
        public static void AddToTokenArray(IwTArray<Token> tokens, TokenType type, string tokenString)
        {
            Token token = new Token(type, tokenString);
            tokens.Add(token);
            return;
        }
        public static IwTArray<Token> TokenizeString(string input)
        {
            IwTArray<Token> result = new IwTArray<Token>();
            // For "w = 2.5*x1 // width" the tokens are Name w, Operator =, Number 2.5, Operator *,
            // Name x1, DescriptionString width.
            for (int i = 0; i < input.Length; i++)
            {
                string character = input.Substring(i, 1);
                string nextCharacter = null;
                if (i < input.Length - 1)
                {
                    nextCharacter = input.Substring(i + 1, 1);
                }
                if (character != " ")
                {
                    //  Make sure that creating the descriptionString is first since the tokenizer logic will move through it one at a time.
                    if (character == "/" && nextCharacter == "/")
                    {
                        string tempDescriptionString = null;
                        i++; //  skip the // since this is a comment.
                        i++;
                        // If // ends the input, or only spaces follow it, the description token is
                        // added with a null string.
                        if (i < input.Length)
                        {
                            character = input.Substring(i, 1);
                            while (character == " ")
                            {
                                i++;
                                if (i == input.Length)
                                {
                                    break;
                                }
                                character = input.Substring(i, 1);
                            }
                        }
                        if (i < input.Length)
                        {
                            while (true)
                            {
                                tempDescriptionString += character;
                                i++;
                                if (i == input.Length)
                                {
                                    break;
                                }
                                character = input.Substring(i, 1);
                            }
                            i--; //  Because going out of the above loop will have had the index = this.Length.  This moves it back to the last character.
                        }
                        AddToTokenArray(result, TokenType.DescriptionString, tempDescriptionString);
                    }
                    else if (character == "(")
                    {
                        AddToTokenArray(result, TokenType.LeftParenthesis, character);
                    }
                    else if (character == ")")
                    {
                        AddToTokenArray(result, TokenType.RightParenthesis, character);
                    }
                    else if (IsANumericOperator(character) == true)
                    {
                        AddToTokenArray(result, TokenType.Operator, character);
                    }
                    else if (IsANumberOrDecimal(character) == true)
                    {
                        // A name can't start with a digit: "3x" gives Number "3" then Name "x",
                        // while "x3" is a single Name.
                        string tempNumberString = null;
                        while (IsANumberOrDecimal(character) == true)
                        {
                            tempNumberString += character;
                            i++;
                            if (i == input.Length)
                            {
                                break;
                            }
                            character = input.Substring(i, 1);
                        }
                        // When the loop stops on a non-digit instead, i-- likewise lets the for
                        // loop's i++ land on that character, so it is tokenized next.
                        i--;  //  Because going out of the above loop will have had the index = this.Length.  This moves it back to the last character.
                        AddToTokenArray(result, TokenType.Number, tempNumberString);
                    }
                    else if (IsAlphabetic(character) == true)
                    {
                        // Digits and dots may follow the first letter, so "x1.5" becomes one Name
                        // token.
                        string tempString = null;
                        while (IsAlphabetic(character) == true || IsANumberOrDecimal(character) == true)
                        {
                            tempString += character;
                            i++;
                            if (i == input.Length)
                            {
                                break;
                            }
                            character = input.Substring(i, 1);
                        }
                        i--;  //  Because going out of the above loop will have had the index = this.Length.  This moves it back to the last character.
                        AddToTokenArray(result, TokenType.Name, tempString);
                    }
                    else
                    {
                        // Any other character, such as "^" or ",", adds no token.
                        IwAssert.Fails();
                    }
                }
            }
            return result;
        }
        public static TokenStringStatus EvaluateMathOnlyString(string input, out double result)
        {
            result = double.NaN;
            // Both tables are empty, so any name in the input returns
            // VariableNameNotInParameterTables. An assignment such as "x = 2" writes x into the
            // temporary lower table, which is then dropped.
            IwEquationTable tempLowerTable = new IwEquationTable(null);
            TokenTree tokenTree = new TokenTree(new IwEquationTable(null), tempLowerTable, input);
            TokenStringStatus status = tokenTree.EvaluateTokenTree();
            if (status == TokenStringStatus.ValidTokenString)
            {
                result = tokenTree.TopNode.NodeValue;
            }
            return status;
        }
        public static TokenStringStatus EvaluateStringWithParameterTables(IwEquationTable upperTable, IwEquationTable lowerTable, string equationString, out double result)
        {
            // Unlike EvaluateMathOnlyString, a failed evaluation here leaves result at 0, not NaN.
            result = 0;
            // Names are looked up in lowerTable when the tree loads variable values, and an
            // assignment is written back into lowerTable.
            TokenTree tokenTree = new TokenTree(upperTable, lowerTable, equationString);
            TokenStringStatus status = tokenTree.EvaluateTokenTree();
            if (status == TokenStringStatus.ValidTokenString)
            {
                result = tokenTree.TopNode.NodeValue;
            }
            return status;
        }
    }
}
