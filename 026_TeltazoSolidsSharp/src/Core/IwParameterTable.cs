using System;

using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// IwParameterTable holds named equation parameters and solves their values. 
    /// </summary>

    [Serializable]

    public class IwParameterTable : IwNode
    {
        /// <summary>
        /// The Paremters Table that persiste the equationParameters.
        /// </summary>

        [NonSerialized]
        public Dictionary<string, EquationParameter> Parameters;
        /// <summary>
        /// Creates new parameter table;
        /// </summary>
        /// <param name="container"></param>
        public IwParameterTable(IwNodeContainer container) : base(container)
        {
            // Parameters are not serialized, so the dictionary is created here and filled by
            // ReadFromDB.
            Parameters = new Dictionary<string, EquationParameter>();
        }
        /// <summary>
        /// Declare this object can be created from a back pointer. Required for serialization.
        /// </summary>
        /// <returns></returns>
        public override bool HasBackPointerConstructor()
        {
            return true;
        }
        /// <summary>
        /// Disposes the Object
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Parameters is null after this, so table methods cannot be used on a disposed table.
            if (disposing)
            {
                Parameters.Clear();
                Parameters = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Recursively tests a variable name for circular references.
        /// </summary>
        /// <param name="variableName">Name of the current variable being tested.</param>
        /// <param name="startVariable">Name of the starting varible.  If this variables name shows up through the trip, then we know there is circular dependency</param>
        /// <returns> @link IwParameterStatus </returns>
        public IwParameterStatus TestVariableForCircular(string variableName, string startVariable)
        {
            return TestVariableForCircular(variableName, startVariable, new HashSet<string>());
        }

        private IwParameterStatus TestVariableForCircular(string variableName, string startVariable, HashSet<string> path)
        {
            // Throws KeyNotFoundException if the name is missing; only names present in the table
            // are kept in ReferencedConstraints.
            EquationParameter param = Parameters[variableName];

            if (param.ReferencedConstraints != null)
            {
                // Names on the current chain are tracked, so a cycle that does not include
                // startVariable is also reported.
                path.Add(variableName);
                foreach (string curParamName in param.ReferencedConstraints)
                {
                    if (curParamName == startVariable || path.Contains(curParamName))
                        return IwParameterStatus.CircularDependency; // Found circular reference.

                    IwParameterStatus status = TestVariableForCircular(curParamName, startVariable, path);
                    if (status != IwParameterStatus.Success)
                        return status;
                }
                path.Remove(variableName);
            }

            return IwParameterStatus.Success;
        }

        /// <summary>
        /// Test all variables in the table for circular dependancies
        /// </summary>
        /// <returns>status integer on the result of the test.</returns>
        public IwParameterStatus TestForcircluarDependancies()
        {
            foreach (KeyValuePair<string, EquationParameter> pair in Parameters)
            {
                // Every name is tested as its own start, so a cycle is found from any member.
                IwParameterStatus status = TestVariableForCircular(pair.Key, pair.Key);
                if (status != IwParameterStatus.Success)
                {
                    return status;
                }
            }

            return IwParameterStatus.Success;
        }

        /// <summary>
        /// Write the contents of this equation to the database object.
        /// </summary>
        /// <param name="db">Database to write the object into</param>
        public override void WriteToDB(IwDatabaseIO db)
        {
            base.WriteToDB(db);

            // Written as a count followed by name and parameter pairs, in the order ReadFromDB
            // expects.
            int paramTableSize = Parameters.Count;
            db.WriteInt(paramTableSize);

            foreach (KeyValuePair<string, EquationParameter> pair in Parameters)
            {
                String name = pair.Key;
                db.ABWriteStringNatural(name);
                pair.Value.WriteToDB(db);
            }

        }

        public static int CurrentVersion = 1;
        /// <summary>
        /// Read the object from the database.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="topObj"></param>
        /// <param name="relationIndicesDictionary">IT0,key is int and value is IwRelationHalf</param>
        /// <param name="attributeIndexArray"></param>
        public override void ReadFromDB(IwDatabaseIO db, object topObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
        {
            base.ReadFromDB(db, topObj, relationIndicesDictionary, attributeIndexArray);

            int paramTableSize;
            db.ReadInt(out paramTableSize);
            for (int i = 0; i < paramTableSize; i++)
            {
                int nameLength;
                String paramName;
                db.ABReadString(out nameLength, out paramName);

                EquationParameter param = EquationParameter.ReadFromDB(db);

                // Add throws on a duplicate name, so a stream that repeats a name fails to load.
                Parameters.Add(paramName, param);
            }
        }

        /// <summary>
        /// Get the current value of a variable by name.
        /// </summary>
        /// <param name="variableName">Variable name to get the value of.</param>
        /// <returns> The value of a given variable.</returns>
        public double GetVariableValue(string variableName)
        {

            // A missing name yields 0 and cannot be told apart from a stored zero.
            if (!Parameters.ContainsKey(variableName))
                return 0;

            return Parameters[variableName].DoubleValue;
        }

        /// <summary>
        /// Determine if a variable exist in the given table.
        /// </summary>
        /// <param name="variableName">Variable name to test</param>
        /// <returns>True if variable exists, false if not.</returns>
        public bool DoesVairableExist(string variableName)
        {

            return (Parameters.ContainsKey(variableName) ? true : false);

        }

        /// <summary>
        /// Solves all of the functions in the Parameter table and sets their values in the correct order.
        /// </summary>
        /// <param name="upperTable">Table to check for values not in the actual parameter table.</param>
        /// <returns>Any @link IwParameterStatus value</returns>
        public IwParameterStatus SolveParameters(IwParameterTable upperTable)
        {
            // Each pass solves every parameter whose references are already solved; for example,
            // with a = 2, b = a + 1 and c = b * 2, the passes solve a, then b, then c.
            HashSet<string> solvedVariablesContainer = new HashSet<string>() { };
            bool bLoop = false;
            while (bLoop == false)
            {
                // If a pass solves nothing new, the loop ends; parameters with unsolved references
                // stay unsolved and Success is still returned.
                bLoop = true; // Assume we are exiting.

                foreach (KeyValuePair<string, EquationParameter> pair in Parameters)
                {
                    string name = pair.Key;
                    if (solvedVariablesContainer.Contains(name))
                        continue;
                    bool bStillContainsUnknowns = false;

                    EquationParameter parameter = pair.Value;
                    if (parameter.ReferencedConstraints != null)
                    {
                        foreach (string referencedParam in parameter.ReferencedConstraints)
                        {
                            if (!solvedVariablesContainer.Contains(referencedParam))
                            {
                                bStillContainsUnknowns = true;
                                break;
                            }
                        }

                        if (bStillContainsUnknowns) continue; //Not able to solve this, we need to process other constraints first.
                    }

                    // Set as soon as anything is solved in this pass, forcing another pass so
                    // dependants can use the new value.
                    bLoop = false; // Are we done? if so quit this loop

                    if (parameter.Equation == null)
                    {
                        solvedVariablesContainer.Add(pair.Key);// We are done just set as Solved!!
                        continue;
                    }
                    else
                    {
                        double value;
                        // Any failed evaluation aborts the whole solve, leaving values solved
                        // earlier in this call already written.
                        if (IwEquationEvaluator.EvaluateStringWithParameterTables(upperTable, this, parameter.Equation, out value) == IwParameterStatus.Success)
                        {
                                solvedVariablesContainer.Add(pair.Key);
                                    pair.Value.DoubleValue = value;

                                    //Done with this equation variable.  
                                    continue;
                        }
                        else
                        {
                            //We errored out.
                            return IwParameterStatus.UnknownError;
                        }
                    }



                }
            }
            return IwParameterStatus.Success;
        }


        /// <summary>
        /// Determine referenced constraints for each variable in the current table.
        /// </summary>
        /// <returns>Result of validation of the new reference constraints.</returns>
        public IwParameterStatus SetupReferenceConstraints()
        {
            foreach (KeyValuePair<string, EquationParameter> pair in Parameters)
            {
                string variableName = pair.Key;
                EquationParameter parameter = pair.Value;
                string equationString = parameter.Equation;

                // If this parameter has a equation string, tokenize it and determine the list of other variables in the parameter that it refernces.
                if (equationString != null)
                {
                    IwTArray<String> referencedConstraints = new IwTArray<string>();

                    IwTArray<Token> tokens = IwEquationEvaluator.TokenizeString(equationString);
                    foreach (Token currentToken in tokens)
                    {
                        // Only tokens that name a parameter of this table count; names from the
                        // upper table are not dependencies here.
                        if (Parameters.ContainsKey(currentToken.TokenString))
                            referencedConstraints.Add(currentToken.TokenString);
                    }

                    // If we already a Reference Constraint array dispose of it before we add a new one.
                    if (!(parameter.ReferencedConstraints == null))
                    {
                        parameter.ReferencedConstraints.Dispose();
                        parameter.ReferencedConstraints = null;
                    }

                    // An equation with no local references keeps ReferencedConstraints null, which
                    // SolveParameters treats as solvable at once.
                    if (referencedConstraints.Size > 0)
                        parameter.ReferencedConstraints = referencedConstraints;
                }
            }

            // Constraints are replaced before the cycle test, so a failing status leaves the new
            // references in place.
            return TestForcircluarDependancies();
        }

        /// <summary>
        /// Add or Modify a named variable in this table as a static variable.
        /// </summary>
        /// <param name="variableName">Name of the variable to add or set.</param>
        /// <param name="value">Value to initialize or Set the variable as.</param>
        /// <param name="equation">Equation to initialize the variable with.</param>
        /// <param name="description">Description to initialize or Set the variable as.</param>
        /// <returns>Results of the operations try to determine success.</returns>
        public IwParameterStatus AddOrSetVariable(string variableName, double value, string equation, String description)
        {
            // For an existing variable the equation argument is ignored; only the value and a
            // non-null description change.
            if (Parameters.ContainsKey(variableName))
            {
                EquationParameter parameter = Parameters[variableName];
                parameter.DoubleValue = value;
                if (description != null)
                    parameter.Description = description;
                Parameters[variableName] = parameter;
            }
            else
            {
                EquationParameter parameter = new EquationParameter(EquationParameterType.Double, value, description, equation);
                Parameters.Add(variableName, parameter);
            }

            return IwParameterStatus.Success;
        }

        /// <summary>
        /// Remove a Variable from the Table.
        /// </summary>
        /// <param name="variableName">Name of the variable to remove.</param>
        public void RemoveVariable(string variableName)
        {
            if (Parameters.ContainsKey(variableName))
            {
                Parameters[variableName].Dispose();
                Parameters.Remove(variableName);
            }
        }

    }
}
