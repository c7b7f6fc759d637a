/*
 * Sews the whole control mesh as one undoable step, without reading the current selection.
 * ExecuteInternal invalidates graphics and geometry, runs a sew object built with no arguments on
 * the control mesh, and keeps it in m_sewCMD. UndoInternal replays that object, so it expects
 * ExecuteInternal to have run first.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.toposewcmd", 1)]
    public class TopoSewCmd : SubDCommand
    {
        // persistable member variables

        [PersistedField(1)] private IwSewTopologyPMO m_sewCMD;


        #region Constructors

        public TopoSewCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        #endregion Constructors

        #region Method Overrides

        /// <summary>
        /// m_sewCMD stays null until ExecuteInternal runs, and the null-conditional dispose covers
        /// that case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed) // if your memory explicitly allocated then check this way
            {
                if (disposing)
                {
                    m_sewCMD?.Dispose();
                }
                base.Dispose(disposing);
            }
        }



        protected  override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.MeshGraphics);
            SubDExec.Invalidate(ValidationTypes.Geometry);

            IwTArray<IwPolyVertex> selectedVertices = new IwTArray<IwPolyVertex>();
            SubDExec.ControlMesh.GetPolyVertices(selectedVertices);

            m_sewCMD = new IwSewTopologyPMO();
            m_sewCMD.ExecuteCommand(SubDExec.ControlMesh);


            return new GeomCommandExecutionResult((GeomOperationTypes)31);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_sewCMD.Undo(SubDExec.ControlMesh);
            return (GeomOperationTypes)15;
        }

        public override string GetName()
        {
            return "Sew All";
        }

        #endregion Method Overrides
    }
}
