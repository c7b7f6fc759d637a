/*
 * Holds one named parameter of an equation table: its numeric value, optional equation text and
 * description, and the names of other table entries its equation mentions. WriteToDB stores the
 * type, the value and the two optional strings, each string preceded by a presence flag, and
 * ReadFromDB reads the same order back. ReferencedConstraints is not stored, so an object from
 * ReadFromDB has it null. The copy constructor gives the copy its own constraint array, so
 * disposing one object does not dispose the other's list.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    [PersistedValueContract("psiw.solidsharp.core.equationparameter", 1)]
    public class EquationParameter
    {
        public EquationParameterType TypeOfParameter { get; set; }
        public double DoubleValue { get; set; }
        public string Description { get; set; }
        public string Equation { get; set; }
        /// <summary>
        /// Names of other table entries that Equation mentions;
        /// IwEquationTable.SetupReferenceConstraints sets it to null when the equation mentions
        /// none.
        /// </summary>
        public IwTArray<string> ReferencedConstraints { get; set; }
        public EquationParameter(EquationParameter original)
        {
            this.TypeOfParameter = original.TypeOfParameter;
            this.DoubleValue = original.DoubleValue;
            this.Description = original.Description;
            this.Equation = original.Equation;
            this.ReferencedConstraints = null;
            // A null list stays null in the copy instead of becoming an empty array, so null
            // checks behave the same on both objects.
            if (original.ReferencedConstraints != null)
            {
                this.ReferencedConstraints = new IwTArray<string>();
                foreach (var referencedItem in original.ReferencedConstraints)
                {
                    this.ReferencedConstraints.Add(referencedItem);
                }
            }
        }
        public EquationParameter(EquationParameterType typeOfParam = EquationParameterType.Double
                                , double value = default
                                , string description = null
                                , string equation = null)
        {
            this.TypeOfParameter = EquationParameterType.Double;
            this.DoubleValue = value;
            this.Description = description;
            this.Equation = equation;
        }
        public void WriteToDB(IwDatabaseIO dataBase)
        {
            dataBase.WriteInt((int)this.TypeOfParameter);
            dataBase.WriteDouble(this.DoubleValue);
            // The flag lets ReadFromDB tell a null string from an empty one; for example,
            // Description null and Equation "a*2" are written as int, double, false, true, "a*2".
            if (this.Description == null)
            {
                dataBase.WriteBoolean(false);
            }
            else
            {
                dataBase.WriteBoolean(true);
                dataBase.ABWriteStringNatural(this.Description);
            }
            if (this.Equation == null)
            {
                dataBase.WriteBoolean(false);
            }
            else
            {
                dataBase.WriteBoolean(true);
                dataBase.ABWriteStringNatural(this.Equation);
            }
        }
        public static EquationParameter ReadFromDB(IwDatabaseIO dataBase)
        {
            dataBase.ReadInt(out int parameterType);
            dataBase.ReadDouble(out double doubleValue);
            dataBase.ReadBoolean(out bool descriptionExists);
            string description = null, equation = null;
            if (descriptionExists == true)
            {
                // The returned length is discarded; only the string is kept.
                dataBase.ABReadString(out int descriptionLength, out description);
            }
            dataBase.ReadBoolean(out bool equationExists);
            if (equationExists == true)
            {
                dataBase.ABReadString(out int equationLength, out equation);
            }
            // Fields come back in the order WriteToDB wrote them, so the two methods must change
            // together.
            return new EquationParameter((EquationParameterType)parameterType, doubleValue, description, equation);
        }
        private bool disposed;
        /// <summary>
        /// The disposed flag makes repeated calls do nothing; only the constraint array is
        /// released, and only when disposing is true.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.ReferencedConstraints?.Dispose();
                }
                this.disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// DoubleValue 5, Equation "a*2" and Description "width" give 5 "a*2" width; a null string
        /// prints as nothing.
        /// </summary>
        public override string ToString()
        {
            return (this.DoubleValue.ToString() + " \"" + this.Equation + "\" " + this.Description);
        }
    }
}
