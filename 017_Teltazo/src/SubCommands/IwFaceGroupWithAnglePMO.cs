/*
 * Wraps a face selection on a SubDExecutive as a modeling operation. Execution builds a
 * SelectionCmd from the stored executive and selection and runs it, and Undo steps that command
 * back. None of the methods use the PolyBrep argument.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.iwfacegroupwithanglepmo", 1)]
    [Serializable]
    public class IwFaceGroupWithAnglePMO : IwPolyModelingOperation
    {
        #region Instance variables
        [NonSerialized]
        private PolyFaceSelection m_faceSel;
        [NonSerialized]
        private SubDExecutive m_subd;
        /// <summary>
        /// The only field marked for persistence; it stays null until ExecuteCommandInternal runs,
        /// and while it is null, Undo does nothing.
        /// </summary>
        [PersistedField(2)]
        private SelectionCmd sel;
        #endregion // Instance variables

        #region Constructors
        /// <summary>
        /// Default constructor for persistence.
        /// </summary>
        public IwFaceGroupWithAnglePMO() { }
        public IwFaceGroupWithAnglePMO(SubDExecutive subd, PolyFaceSelection fSel)
        {
            m_subd = subd;
            m_faceSel = fSel;
        }
        #endregion // Constructors

        #region Methods
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            // A new SelectionCmd is created on each run and replaces any earlier one, so Undo
            // reverses only the latest execution.
            sel = new SelectionCmd(m_subd, m_faceSel);
            sel.Execute();
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            if (sel != null)
            {
                sel.Undo(CommandStack.StackChangeType.MoveBack);
            }
            return IwModelerErrorCodes.Success;
        }
        #endregion methods
    }
}
