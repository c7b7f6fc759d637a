/*
 * Defines the base for commands that change a B-rep through a BrepExecutive. Execute runs the
 * subclass's ExecuteInternal and returns the operation types it reports, or
 * GeomOperationTypes.None when an IwException is thrown.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SubCommands
{
    [CLSCompliant(true)]
    [Serializable]
    public abstract class BrepCommand : AbstractSubObjectCommand
    {
        /// <summary>
        /// Uses an "as" cast, so this is null when the executive passed to the base is not a
        /// BrepExecutive.
        /// </summary>
        protected BrepExecutive Executive
        {
            get
            { return AbsExec as BrepExecutive; }
        }
        public BrepCommand(BrepExecutive executive) : base(executive)
        {
        }

        internal override GeomOperationTypes Execute()
        {
            // Read before the try block, so a null Executive throws here and is not turned into
            // None.
            IwBrep brep = Executive.Brep;
            GeomCommandExecutionResult result;
            try
            {
                // Only IwException is caught; any other exception passes to the caller.
                result = ExecuteInternal();
            }
            catch (IwException)
            {
                return GeomOperationTypes.None;
            }

            return result.OperationTypes;
        }
    }
}
