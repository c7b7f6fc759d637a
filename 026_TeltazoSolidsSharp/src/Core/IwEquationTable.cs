/*
 * Keeps a set of named parameters as IwEquation child nodes and exposes them as a
 * name-to-parameter dictionary. The dictionary is built from the children on first use and dropped
 * whenever this class's methods add or remove children. SetupReferenceConstraints tokenizes each
 * equation to record which other names it mentions, then checks those links for cycles.
 * SolveParameters evaluates equations in dependency order and writes each result into the
 * parameter's DoubleValue. WriteToDB stores the count and each name with its parameter, and
 * ReadFromDB turns the same records back into children.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    [PersistedCustomData(1)]
    [PersistedContract("psiw.solidsharp.core.iwequationtable", 2)]
    [PersistedRetiredFields(1)]
    public class IwEquationTable : GraphNode
    {
        /// <summary>
        /// Cache of the children; its values are the same EquationParameter objects the IwEquation
        /// children hold, so a change made through it changes the child too. Setting it to null
        /// forces a rebuild.
        /// </summary>
        [PersistedIgnore]
        Dictionary<string, EquationParameter> m_equations = null;
        public static int CurrentVersion = 1;

        public IwEquationTable():
            base(null)
        { 
        }
        public Dictionary<string, EquationParameter> Equations
        { 
            get
            {
                if (m_equations != null)
                {
                    return m_equations;
                }
                // Dictionary.Add throws if two children share an EquationString, so names must be
                // unique among the children.
                m_equations = new Dictionary<string, EquationParameter>();
                var tempChildren = GetChildren<IwEquation>();
                foreach (IwEquation temp in tempChildren)
                {
                    m_equations.Add(temp.EquationString, temp.EquationParameter);
                }
                return m_equations;
            }
        }
        public IwEquationTable(GraphNode container):
            base(container)
        { 
        }
        /// <summary>
        /// Each IwEquation child of equationTable is deep-copied, so the new table shares no
        /// parameter objects with the source.
        /// </summary>
        public IwEquationTable(GraphNode container, IwEquationTable equationTable):
            base(container)
        {
            IEnumerable<IwEquation> tempEquations = equationTable.GetChildren<IwEquation>();
            foreach (IwEquation source  in tempEquations)
            {
                this.AddChild(new IwEquation(source));
            }
        }
        public override bool HasBackPointerConstructor()
        { 
            return true;
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            // Each entry prints as name, value and equation, e.g. "w 6 2*3"; a null equation
            // leaves a trailing space.
            foreach (var item in Equations)
            {
                builder.AppendLine(item.Key + " " + item.Value.DoubleValue.ToString() + " " + item.Value.Equation);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Depth-first search for startVariable among the names reachable from variableName. A name
        /// that is missing from the table throws on lookup. A cycle that does not pass through
        /// startVariable is followed only once, and the outer loop starts a search from each name so
        /// the cycle is still reported.
        /// </summary>
        public IwParameterStatus TestVariableForCircular(string variableName, string startVariable)
        {
            return TestVariableForCircular(variableName, startVariable, new HashSet<string>());
        }

        /// <summary>
        /// For a referring to b and b referring to a, the call for a recurses into b, finds a in
        /// b's list and returns CircularDependency.
        /// </summary>
        private IwParameterStatus TestVariableForCircular(string variableName, string startVariable, HashSet<string> visited)
        {
            // A name already visited in this search returns Success, so a shared dependency, such
            // as c when two names both refer to it, is walked only once.
            if (visited.Add(variableName) == false)
            {
                return IwParameterStatus.Success;
            }
            EquationParameter parameter = Equations[variableName];
            if (parameter.ReferencedConstraints != null)
            {
                foreach (var constraintName in parameter.ReferencedConstraints)
                {
                    if (constraintName == startVariable)
                    {
                        return IwParameterStatus.CircularDependency;
                    }
                    IwParameterStatus status = TestVariableForCircular(constraintName, startVariable, visited);
                    if (status != IwParameterStatus.Success)
                    {
                        return status;
                    }
                }
            }
            return IwParameterStatus.Success;
        }

        /// <summary>
        /// Stops at the first entry whose search reports anything other than Success; an empty
        /// table returns Success.
        /// </summary>
        public IwParameterStatus TestForCircluarDependancies()
        {
            foreach (var parameter in Equations)
            {
                IwParameterStatus status = TestVariableForCircular(parameter.Key, parameter.Key);
                if (status != IwParameterStatus.Success)
                {
                    return status;
                }
            }
            return IwParameterStatus.Success;
        }
        public override void WriteToDB(IwDatabaseIO db)
        {
            // The base node data is written first, and ReadFromDB reads it first too, before the
            // equation count.
            base.WriteToDB(db);
            int numberOfEquations = Equations.Count;
            db.WriteInt(numberOfEquations);
            foreach (var parameterPair in Equations)
            {
                string key = parameterPair.Key;
                db.ABWriteStringNatural(key);
                parameterPair.Value.WriteToDB(db);
            }
        }
        /// <summary>
        /// Entries read here are added as IwEquation children and the cache is cleared.
        /// </summary>
        public override void ReadFromDB(IwDatabaseIO db, Object topObj, Object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
        {
            base.ReadFromDB(db, topObj, relationIndicesDictionary, attributeIndexArray);
            db.ReadInt(out int numberOfEquations);
            // If a name read here matches an existing child's, the next Equations read throws on
            // the duplicate key.
            for (int parameterPairCount = 0; parameterPairCount < numberOfEquations; parameterPairCount++)
            {
                db.ABReadString(out int strlen, out string key);
                EquationParameter tempParameter = EquationParameter.ReadFromDB(db);
                AddChild(new IwEquation(key, tempParameter));
                // Cleared after each AddChild so that the next Equations read rebuilds the
                // dictionary with the new child.
                m_equations = null;

            }
        }

        public double GetVariableValue(string variableName)
        {
            // A missing name gives 0 instead of throwing; TokenNode checks DoesVairableExist
            // before calling this, so that path only sees existing names.
            if (Equations.ContainsKey(variableName) == false)
            {
                return 0;
            }
            return Equations[variableName].DoubleValue;
        }

        public bool DoesVairableExist(string variableName)
        {
            if (Equations.ContainsKey(variableName) == true)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Repeats passes over the entries, handling an entry once every name in its
        /// ReferencedConstraints is in processed. An entry with no equation keeps its DoubleValue;
        /// one with an equation is evaluated against upperTable and this table. For a = 2 with no
        /// equation and b = "a*3" referring to a, enumerated in that order, the first pass marks a
        /// and then evaluates b to 6; the second pass handles nothing and the loop ends. The loop
        /// ends after any pass that handles nothing, so entries still waiting at that point keep
        /// their values and Success is returned.
        /// </summary>
        public IwParameterStatus SolveParameters(IwEquationTable upperTable)
        {
            HashSet<string> processed = new HashSet<string>();
            bool everyParameterSolved = false;
            while (everyParameterSolved == false)
            {
                everyParameterSolved = true;
                foreach (var parameter in Equations)
                {
                    if (processed.Contains(parameter.Key) == false)
                    {
                        bool needsWaiting = false;
                        EquationParameter value = parameter.Value;
                        IwTArray<string> constraints = value.ReferencedConstraints;
                        if (constraints != null)
                        {
                            foreach (var constraint in constraints)
                            {
                                if (processed.Contains(constraint) == false)
                                {
                                    needsWaiting = true;
                                }
                            }
                            if (needsWaiting == true)
                            {
                                continue;
                            }
                        }
                        // Cleared for any entry handled in this pass, so another pass runs to pick
                        // up entries that were waiting on it.
                        everyParameterSolved = false;
                        if (value.Equation == null)
                        {
                            processed.Add(parameter.Key);
                        }
                        else
                        {
                            TokenStringStatus status =
                                IwEquationEvaluator.EvaluateStringWithParameterTables(upperTable, this, value.Equation, out double result);
                            if (status == TokenStringStatus.ValidTokenString)
                            {
                                processed.Add(parameter.Key);
                                parameter.Value.DoubleValue = result;
                            }
                            else
                            {
                                // The first failing equation stops solving; entries handled
                                // earlier in this call keep their new values.
                                return IwParameterStatus.UnknownError;
                            }
                        }
                    }
                }
            }
            return IwParameterStatus.Success;
        }

        /// <summary>
        /// For each entry with an equation, this replaces ReferencedConstraints with the tokens
        /// that are names of entries in this table, or null when there are none; entries without an
        /// equation keep their old list. For "w*2 + h" with w and h in the table the list is [w,
        /// h], and a name mentioned twice is added twice. An equation that mentions its own name
        /// makes the cycle check report CircularDependency.
        /// </summary>
        public IwParameterStatus SetupReferenceConstraints()
        {
            foreach (var parameterPair in Equations)
            {
                string parameterName = parameterPair.Key;
                EquationParameter parameter = parameterPair.Value;
                string equationString = parameter.Equation;
                if (equationString != null)
                {
                    IwTArray<Token> tokenizedString = IwEquationEvaluator.TokenizeString(equationString);
                    IwTArray<string> referenceConstraints = new IwTArray<string>();
                    foreach (var token in tokenizedString)
                    {
                        if (token.TokenString != null && Equations.ContainsKey(token.TokenString) == true)
                        {
                            referenceConstraints.Add(token.TokenString);
                        }
                    }
                    parameter.ReferencedConstraints?.Dispose();
                    parameter.ReferencedConstraints = null;
                    if (referenceConstraints.Size > 0)
                    {
                        parameter.ReferencedConstraints = referenceConstraints;
                    }
                }
            }
            return TestForCircluarDependancies();
        }

        /// <summary>
        /// An existing entry is updated in place, which keeps the cached dictionary valid; its
        /// description changes only when a non-null one is passed. A new name becomes a new
        /// IwEquation child and clears the cache. ReferencedConstraints is left as it was, and
        /// Success is returned in both cases.
        /// </summary>
        public IwParameterStatus AddOrSetVariable(string variableName, double value, string equation, string description)
        {
            if (Equations.ContainsKey(variableName) == true)
            {
                EquationParameter par = Equations[variableName];
                par.DoubleValue = value;
                par.Equation = equation;
                if (description != null)
                {
                    par.Description = description;
                }
            }
            else
            {
                EquationParameter processedParameter = new EquationParameter(EquationParameterType.Double, value, description, equation);
                IwEquation newChild = new IwEquation(variableName, processedParameter);
                AddChild(newChild);
                m_equations = null;
            }
            return IwParameterStatus.Success;
        }

        /// <summary>
        /// Disposes every child whose EquationString equals the name and clears the cache, so the
        /// next Equations read rebuilds it from GetChildren; a name not in the table does nothing.
        /// </summary>
        public void RemoveVariable(string variableName)
        {
            if (Equations.ContainsKey(variableName) == true)
            {
                var children = GetChildren<IwEquation>();
                foreach (IwEquation child in children)
                {
                    if (child.EquationString == variableName)
                    {
                        child.Dispose();
                        m_equations = null;
                    }
                }
            }
        }

    }
}
