/*
 * Base for brep commands that runs a subclass's ExecuteInternal and returns the update flags
 * carried in its result. An IwException thrown during execution is swallowed and reported as
 * GeomOperationTypes.None, so the caller sees that no mesh update is needed.
 */
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using System;

namespace Teltazo.BrepModeler
{
    [Serializable]
    [CLSCompliant(true)]
    public abstract class BrepCommand : AbstractSubObjectCommand
    {
        protected BrepExecutive Executive { get { return AbsExec as BrepExecutive; } }

        public BrepCommand(BrepExecutive executive)
            : base(executive)
        { }

        internal override GeomOperationTypes Execute()
        {
            var currentBrep = Executive.Brep;
            GeomCommandExecutionResult result;
            try
            {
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
