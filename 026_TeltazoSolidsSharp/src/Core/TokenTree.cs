/*
 * Turns one equation string into an expression tree and evaluates it. The TokenTree constructor
 * tokenizes the text, splits off a leading assignment target and a trailing description, and wraps
 * the remaining tokens in a top TokenNode. EvaluateTokenTree then runs ValidateTokens,
 * TurnIntoTree and EvaluateTree on that node in that order, stopping at the first status other
 * than ValidTokenString. TurnIntoTree nests parentheses, groups * and / before + and -, and loads
 * each name's value from the lower equation table; EvaluateTree then computes every interior node
 * from its three children. For an assignment, the result is stored back into the lower table.
 */
namespace Teltazo.SolidsSharp.Core
{
    public class TokenTree
    {
        /// <summary>
        /// Left-hand token of an assignment such as "w = 2*3", set only when the second token is
        /// "=".
        /// </summary>
        public Token EqualsOperand { get; set; }
        public Token DescriptionString { get; set; }
        public bool IsEqualOperator { get; set; }
        public TokenNode TopNode { get; set; }
        /// <summary>
        /// The remaining tokens joined without spaces, so "w = b + 2" stores "b+2"; this is the
        /// equation text saved with an assignment.
        /// </summary>
        public string TopNodeEquation { get; set; }
        public IwEquationTable UpperParameterTable { get; set; }
        public IwEquationTable LowerParameterTable { get; set; }
        public TokenTree(IwEquationTable upperTable, IwEquationTable lowerTable, string expression)
        {
            // A leading minus becomes "0-...", so "-5" evaluates as 0 - 5; so does a minus right
            // after the "=" of an assignment. A unary minus anywhere else is rejected later as
            // operand misplacement. An empty expression throws here on the index.
            if (expression[0] == '-')
            {
                expression = "0" + expression;
            }
            IwTArray<Token> tokens = IwEquationEvaluator.TokenizeString(expression);
            UpperParameterTable = upperTable;
            LowerParameterTable = lowerTable;
            // Fewer than two tokens can't form an assignment, and checking Size first keeps
            // tokens[1] in range.
            if (tokens.Size >= 2)
            {
                Token operatorToken = tokens[1];
                if (operatorToken.ThisTokenType == TokenType.Operator && operatorToken.TokenString == "=")
                {
                    EqualsOperand = tokens[0];
                    IsEqualOperator = true;
                    tokens.RemoveFirst();   //  Remove the left operand.
                    tokens.RemoveFirst();   //  Remove the equals operator.
                    // The "0" token is taken from tokenizing "0" so that it carries the Number
                    // type.
                    if (tokens.Size > 0 && tokens.FirstElement.ThisTokenType == TokenType.Operator && tokens.FirstElement.TokenString == "-")
                    {
                        tokens.InsertAt(0, IwEquationEvaluator.TokenizeString("0").FirstElement);
                    }
                }
            }
            // A description can only be the last token, because the tokenizer puts everything
            // after // into it.
            if (tokens.LastElement.ThisTokenType == TokenType.DescriptionString)
            {
                DescriptionString = tokens.LastElement;
                tokens.RemoveLast();   //  Remove the description.
            }
            foreach (var token in tokens)
            {
                TopNodeEquation += token.TokenString;
            }
            // TopNode starts flat: one leaf child per token, or a single leaf if only one token is
            // left.
            TopNode = new TokenNode(this, tokens);
        }
        /// <summary>
        /// The steps must run in this order: TurnIntoTree needs balanced parentheses, and
        /// EvaluateTree needs the built tree with its names loaded. An error at any step returns
        /// before the assignment, so only a fully valid string changes the lower table.
        /// </summary>
        public TokenStringStatus EvaluateTokenTree()
        {
            TokenStringStatus status = TopNode.ValidateTokens();
            if (status != TokenStringStatus.ValidTokenString)
            {
                return status;
            }
            status = TopNode.TurnIntoTree();
            if (status != TokenStringStatus.ValidTokenString)
            {
                return status;
            }
            status = TopNode.EvaluateTree();
            if (status != TokenStringStatus.ValidTokenString)
            {
                return status;
            }
            if (IsEqualOperator == true)
            {
                string tempDescription = null;
                if (DescriptionString != null)
                {
                    tempDescription = DescriptionString.TokenString;
                }
                // For "w = 2*3 // width" this sets w to 6 with equation "2*3" and description
                // "width"; without a description, an existing entry keeps its old one.
                LowerParameterTable.AddOrSetVariable(EqualsOperand.TokenString, TopNode.NodeValue, TopNodeEquation, tempDescription);
            }
            return TokenStringStatus.ValidTokenString;
        }
    }

    /// <summary>
    /// A node is either a leaf holding one Token and no children, or an interior node whose
    /// children, once TurnIntoTree has run, are exactly left operand, operator leaf and right
    /// operand. NodeValue stays NaN until LoadVariableValuesIntoTree or EvaluateTree sets it, and
    /// EvaluateTree treats a NaN result as an error.
    /// </summary>
    public class TokenNode
    {
        public TokenTree OwningTree;
        public Token LeafToken;
        public TokenNode ParentNode;
        public double NodeValue = double.NaN;
        public IwTArray<TokenNode> Children = new IwTArray<TokenNode>();
        /// <summary>
        /// Builds the top node of a tree: a single token becomes this node's own leaf; otherwise
        /// each token becomes a leaf child, and TurnIntoTree does the grouping later.
        /// </summary>
        public TokenNode(TokenTree owningTree, IwTArray<Token> tokens)
        {
            OwningTree = owningTree;
            if (tokens.Size == 1)
            {
                LeafToken = tokens.FirstElement;
                ParentNode = null;
                return;
            }
            foreach (var token in tokens)
            {
                // The TokenNode-parent constructor takes OwningTree from this node, which is why
                // OwningTree is assigned first.
                TokenNode node = new TokenNode(this, token);
                node.ParentNode = this;
                Children.Add(node);
            }
        }
        /// <summary>
        /// Wraps the nodes of a parenthesised group without restructuring them, and TurnIntoTree is
        /// called on the result afterwards; the nodes' ParentNode is not changed here.
        /// </summary>
        public TokenNode(TokenNode parentNode, IwTArray<TokenNode> tokenNodes)
        {
            if (parentNode != null)
            {
                ParentNode = parentNode;
                OwningTree = ParentNode.OwningTree;
            }
            Children.Append(tokenNodes);
        }
        public TokenNode(TokenNode parentNode, Token singleToken)
        {
            if (parentNode != null)
            {
                ParentNode = parentNode;
                OwningTree = ParentNode.OwningTree;
            }
            LeafToken = singleToken;
        }
        /// <summary>
        /// Builds an interior node from operand, operator and operand, in that order; EvaluateTree
        /// and the traversal methods rely on the operator being the middle child.
        /// </summary>
        public TokenNode(TokenNode parentNode, TokenNode firstValue, TokenNode operatorNode, TokenNode lastValue)
        {
            if (parentNode != null)
            {
                ParentNode = parentNode;
                OwningTree = ParentNode.OwningTree;
            }
            Children.Add(firstValue);
            Children.Add(operatorNode);
            Children.Add(lastValue);
        }
        /// <summary>
        /// Interior nodes have no LeafToken and report Unknown, so they never match a parenthesis
        /// or operator type.
        /// </summary>
        public TokenType ThisTokenType
        {
            get
            {
                if (LeafToken != null)
                {
                    return LeafToken.ThisTokenType;
                }
                return TokenType.Unknown;
            }
        }
        public bool IsMulitplicationOrDivisionNode()
        {
            if (IsOperatorNode() == true)
            {
                if (LeafToken.TokenString == "*" || LeafToken.TokenString == "/")
                {
                    return true;
                }
            }
            return false;
        }
        public bool IsAdditionaOrSubtractionNode()
        {
            if (IsOperatorNode() == true)
            {
                if (LeafToken.TokenString == "+" || LeafToken.TokenString == "-")
                {
                    return true;
                }
            }
            return false;
        }
        public bool IsEqualOperatorNode()
        {
            if (IsOperatorNode() == true && LeafToken.TokenString == "=")
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only a childless leaf of Operator type counts, so an interior node built around an
        /// operator counts as a value.
        /// </summary>
        public bool IsOperatorNode()
        {
            if ((Children.Size == 0) && (LeafToken != null) && (ThisTokenType == TokenType.Operator))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True for every non-operator node, including interior nodes and Name and Number leaves.
        /// </summary>
        public bool IsValueNode()
        {
            if (IsOperatorNode() == false)
            {
                return true;
            }
            return false;
        }
        public override string ToString()
        {
            if (Children.Size > 0)
            {
                return "Interior Node: " + NodeValue.ToString() + " " + Children.ToString();
            }
            else
            {
                return "Leaf Node: " + NodeValue.ToString() + " " + LeafToken.ToString();
            }
        }
        /// <summary>
        /// Scans this node's children from left to right. A ")" with no open "(" before it, or an
        /// unclosed "(" at the end, gives MismatchedParenthesis: in "(1+2))" the second ")" fails,
        /// and in "((1)" one "(" is left open. A top node that is a single leaf has no children and
        /// passes.
        /// </summary>
        public TokenStringStatus ValidateTokens()
        {
            int leftParenthesisCount = 0;
            if (Children != null)
            {
                foreach (var child in Children)
                {
                    if (child.ThisTokenType == TokenType.LeftParenthesis)
                    {
                        leftParenthesisCount++;
                    }
                    else if (child.ThisTokenType == TokenType.RightParenthesis)
                    {
                        if (leftParenthesisCount <= 0)
                        {
                            return TokenStringStatus.MismatchedParenthesis;
                        }
                        leftParenthesisCount--;
                    }
                }
            }
            if (leftParenthesisCount > 0)
            {
                return TokenStringStatus.MismatchedParenthesis;
            }
            return TokenStringStatus.ValidTokenString;
        }

        public TokenStringStatus TurnIntoTree()
        {
            // A node with one child is returned unchanged, without combining or loading values.
            if (Children.Size == 1)
            {
                return TokenStringStatus.ValidTokenString;
            }
            // The children are moved into copiedList and rebuilt, with each parenthesised run
            // replaced by one nested node.
            IwTArray<TokenNode> copiedList = new IwTArray<TokenNode>();
            copiedList.Append(Children);
            Children.ReSet();
            while (copiedList.Size > 0)
            {
                TokenNode child = copiedList.FirstElement;
                copiedList.RemoveFirst();
                if (child.ThisTokenType == TokenType.LeftParenthesis)
                {
                    IwTArray<TokenNode> subList = new IwTArray<TokenNode>();
                    // This scans forward for the ")" that closes this "("; extra counts nested "("
                    // not yet closed. For "(1+2)*3" the tokens after "(" are 1, +, 2, ), *, 3: the
                    // ")" is found at count 3, the subList is 1, +, 2, and *, 3 stay in
                    // copiedList. The closing ")" is removed but not added to the subList.
                    int extra = 0;
                    int finish = 0;
                    int origSize = copiedList.Size;
                    for (int parenthesisLoppCount = 0; parenthesisLoppCount < origSize; parenthesisLoppCount++)
                    {
                        TokenNode parenthesisTest = copiedList.FirstElement;
                        copiedList.RemoveFirst();
                        if (parenthesisTest.ThisTokenType == TokenType.LeftParenthesis)
                        {
                            extra++;
                        }
                        else if (parenthesisTest.ThisTokenType == TokenType.RightParenthesis)
                        {
                            if (extra > 0)
                            {
                                extra--;
                            }
                            else
                            {
                                finish = parenthesisLoppCount;
                                break;
                            }
                        }
                        subList.Add(parenthesisTest);
                    }
                    // finish stays 0 both when no closing ")" is found and when it comes first, as
                    // in "()", and both cases count as mismatched.
                    if (extra != 0 || finish == 0)
                    {
                        return TokenStringStatus.MismatchedParenthesis;
                    }
                    // The new subnode is restructured here, so its own parenthesised tokens and
                    // operators are grouped before this node is combined.
                    TokenNode tokenNode = new TokenNode(this, subList);
                    TokenStringStatus subStatus = tokenNode.TurnIntoTree();
                    if (subStatus != TokenStringStatus.ValidTokenString)
                    {
                        return subStatus;
                    }
                    Children.Add(tokenNode);
                }
                else
                {
                    Children.Add(child);
                }
            }
            // When the whole content was one group, e.g. "(1+2)", its children are lifted into
            // this node; otherwise the node would have a single interior child, which ValidateTree
            // rejects.
            if (Children.Size == 1 && Children.FirstElement.LeafToken == null)
            {
                IwTArray<TokenNode> groupChildren = Children.FirstElement.Children;
                Children.ReSet();
                Children.Append(groupChildren);
            }
            // Multiplication and division are combined first, one operator per pass, and each pass
            // starts again from the left. Combining stops once three children remain, so those
            // three stay as this node's own operand, operator and operand. For 1+2*3 the children
            // 1, +, 2, *, 3 become 1, +, (2*3); for 2*3*4 they become (2*3), *, 4, which keeps
            // left-to-right order.
            bool combineTestFinished = false;
            while (combineTestFinished == false && Children.Size > 3)
            {
                combineTestFinished = true;
                for (int tokenIndex = 0; tokenIndex < Children.Size; tokenIndex++)
                {
                    TokenNode node = Children[tokenIndex];
                    // Checking the ends first means an operator found later always has a child on
                    // each side, so tokenIndex - 1 and tokenIndex + 1 stay in range.
                    if (tokenIndex == 0 || tokenIndex == Children.Size - 1)
                    {
                        if (node.IsOperatorNode() == true)
                        {
                            return TokenStringStatus.InvalidOperandPlacement;
                        }
                    }
                    if (node.IsMulitplicationOrDivisionNode() == true)
                    {
                        TokenNode preOperatorNode = Children[tokenIndex - 1];
                        TokenNode postOperatorNode = Children[tokenIndex + 1];
                        // Two operators in a row, as in "2*-3", fail here.
                        if (preOperatorNode.IsOperatorNode() == true || postOperatorNode.IsOperatorNode() == true)
                        {
                            return TokenStringStatus.InvalidOperandPlacement;
                        }
                        Children.RemoveAt(tokenIndex - 1, 3);
                        TokenNode subTree = new TokenNode(this, preOperatorNode, node, postOperatorNode);
                        Children.InsertAt(tokenIndex - 1, subTree);
                        combineTestFinished = false;
                        break;
                    }
                }
            }
            // The same grouping is done for + and -, after * and / so that those bind tighter:
            // 8-3-2 becomes (8-3), -, 2 and evaluates to 3. With three or fewer children neither
            // loop runs and the end checks are skipped, so a shape such as "1+" is caught by
            // ValidateTree instead.
            combineTestFinished = false;
            while (combineTestFinished == false && Children.Size > 3)
            {
                combineTestFinished = true;
                for (int tokenIndex = 0; tokenIndex < Children.Size; tokenIndex++)
                {
                    TokenNode node = Children[tokenIndex];
                    if (tokenIndex == 0 || tokenIndex == Children.Size - 1)
                    {
                        if (node.IsOperatorNode() == true)
                        {
                            return TokenStringStatus.InvalidOperandPlacement;
                        }
                    }
                    if (node.IsAdditionaOrSubtractionNode() == true)
                    {
                        TokenNode preOperatorNode = Children[tokenIndex - 1];
                        TokenNode postOperatorNode = Children[tokenIndex + 1];
                        if (preOperatorNode.IsOperatorNode() == true || postOperatorNode.IsOperatorNode() == true)
                        {
                            return TokenStringStatus.InvalidOperandPlacement;
                        }
                        Children.RemoveAt(tokenIndex - 1, 3);
                        TokenNode subTree = new TokenNode(this, preOperatorNode, node, postOperatorNode);
                        Children.InsertAt(tokenIndex - 1, subTree);
                        combineTestFinished = false;
                        break;
                    }
                }
            }
            // Both checks walk the entire subtree below this node, including nested groups.
            TokenStringStatus treeTestStatus = ValidateTree();
            if (treeTestStatus != TokenStringStatus.ValidTokenString)
            {
                return treeTestStatus;
            }
            TokenStringStatus variableRetrivalStatus = LoadVariableValuesIntoTree();
            if (variableRetrivalStatus != TokenStringStatus.ValidTokenString)
            {
                return variableRetrivalStatus;
            }
            return TokenStringStatus.ValidTokenString;
        }

        /// <summary>
        /// Walks the subtree with a stack, giving each Name leaf its value from the owning tree's
        /// lower table and each Number leaf its parsed value; operator leaves are skipped. A name
        /// missing from the lower table stops the walk with VariableNameNotInParameterTables before
        /// anything is evaluated.
        /// </summary>
        public TokenStringStatus LoadVariableValuesIntoTree()
        {
            IwTArray<TokenNode> treeTraversalList = new IwTArray<TokenNode>();
            treeTraversalList.Add(this);
            while (treeTraversalList.Size > 0)
            {
                TokenNode testNode = treeTraversalList.PopLastElement();
                if (testNode.LeafToken != null)
                {
                    if (testNode.IsOperatorNode() == false)
                    {
                        if (testNode.LeafToken.ThisTokenType == TokenType.Name)
                        {
                            string variableName = testNode.LeafToken.TokenString;
                            if (OwningTree.LowerParameterTable.DoesVairableExist(variableName) == false)
                            {
                                return TokenStringStatus.VariableNameNotInParameterTables;
                            }
                            testNode.NodeValue = OwningTree.LowerParameterTable.GetVariableValue(variableName);
                        }
                        else if (testNode.LeafToken.ThisTokenType == TokenType.Number)
                        {
                            // double.Parse uses the invariant culture, so "." is always the
                            // decimal separator.
                            testNode.NodeValue = double.Parse(testNode.LeafToken.TokenString, System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                }
                else
                {
                    if (testNode.Children.Size == 3)
                    {
                        // Pushed in this order so that the left operand is popped and visited
                        // first.
                        treeTraversalList.Add(testNode.Children.NextToLastElement);    //  Add the operator.
                        treeTraversalList.Add(testNode.Children.LastElement);          //  Add the Right operand.
                        treeTraversalList.Add(testNode.Children.FirstElement);         //  Add the Left operand.
                    }
                    else
                    {
                        return TokenStringStatus.InvalidTreeStructure;
                    }
                }
            }
            return TokenStringStatus.ValidTokenString;
        }
        /// <summary>
        /// Checks shape only: every leaf has no children and every interior node has exactly three,
        /// walking the subtree with a stack. It doesn't check which child is the operator;
        /// EvaluateTree does that.
        /// </summary>
        public TokenStringStatus ValidateTree()
        {
            IwTArray<TokenNode> traversalTree = new IwTArray<TokenNode>();
            traversalTree.Add(this);
            while (traversalTree.Size > 0)
            {
                TokenNode testNode = traversalTree.PopLastElement();
                if (testNode.LeafToken != null)
                {
                    if (testNode.Children.Size != 0)
                    {
                        return TokenStringStatus.InvalidTreeStructure;
                    }
                }
                else
                {
                    if (testNode.Children.Size == 3)
                    {
                        traversalTree.Add(testNode.Children.NextToLastElement);    //  Add the operator.
                        traversalTree.Add(testNode.Children.LastElement);          //  Add the Right operand.
                        traversalTree.Add(testNode.Children.FirstElement);         //  Add the Left operand.
                    }
                    else
                    {
                        return TokenStringStatus.InvalidTreeStructure;
                    }
                }
            }
            return TokenStringStatus.ValidTokenString;
        }
        /// <summary>
        /// Evaluates recursively: left operand, then right operand, then the operator in the
        /// middle. A leaf keeps the NodeValue set by LoadVariableValuesIntoTree. For 1, +, (2*3)
        /// the right child yields 6 and this node yields 7.
        /// </summary>
        public TokenStringStatus EvaluateTree()
        {
            if (LeafToken != null)
            {
                if (Children.Size != 0)
                {
                    return TokenStringStatus.InvalidTreeStructure;
                }
                // An operator leaf standing alone, as in the input "+", is not a value and fails
                // here.
                if (IsValueNode() == false)
                {
                    return TokenStringStatus.InvalidTreeStructure;
                }
            }
            else
            {
                if (Children.Size == 3)
                {
                    TokenNode firstValue = Children.FirstElement;
                    TokenNode lastValue = Children.LastElement;
                    TokenNode operatorNode = Children.NextToLastElement;
                    TokenStringStatus status = firstValue.EvaluateTree();
                    if (status != TokenStringStatus.ValidTokenString)
                    {
                        return status;
                    }
                    status = lastValue.EvaluateTree();
                    if (status != TokenStringStatus.ValidTokenString)
                    {
                        return status;
                    }
                    if (operatorNode.IsOperatorNode() == false)
                    {
                        return TokenStringStatus.InvalidTreeStructure;
                    }
                    string operatorString = operatorNode.LeafToken.TokenString;
                    // An operator string with no case here, such as a second "=" in "a = b = c",
                    // leaves NodeValue NaN and so ends with the status below.
                    switch (operatorString)
                    {
                        case "*":
                            NodeValue = firstValue.NodeValue * lastValue.NodeValue;
                            break;
                        case "/":
                            NodeValue = firstValue.NodeValue / lastValue.NodeValue;
                            break;
                        case "+":
                            NodeValue = firstValue.NodeValue + lastValue.NodeValue;
                            break;
                        case "-":
                            NodeValue = firstValue.NodeValue - lastValue.NodeValue;
                            break;
                    }
                }
                else
                {
                    return TokenStringStatus.InvalidTreeStructure;
                }
            }
            // NaN also comes from arithmetic such as 0/0 or from a NaN stored in the table, while
            // 1/0 gives infinity and passes.
            if (double.IsNaN(NodeValue))
            {
                return TokenStringStatus.VariableNameNotInParameterTables;
            }
            return TokenStringStatus.ValidTokenString;
        }
    }
}
