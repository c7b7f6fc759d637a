/*
 * Swaps the executive's Brep constraint tweak table for one built from NewBrepTweakTable, and
 * brings the earlier table back on undo. Execute builds a tweaker from the live table into
 * m_savedBrepTweakTable, disposes the live one, then installs a fresh tweaker built from
 * NewBrepTweakTable, or none when that is null. Undo disposes whatever is live, rebuilds it from
 * the saved table, then releases the saved table. Both tweakers held in fields belong to this
 * command and are disposed in Dispose.
 */
using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core.Persistence;
using System;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.breptweaktableeditcmd", 1)]
    public class BrepTweakTableEditCmd : SubDCommand
    {
        /// <summary>
        /// Holds the table that was live before Execute; null means there was none, and undo then
        /// leaves the executive with no Brep tweaker.
        /// </summary>
        [PersistedField(1)]
        IwSubdivisionTweaker m_savedBrepTweakTable;
        [field: PersistedField(2)]
        public IwSubdivisionTweaker NewBrepTweakTable { get; set; }

        public BrepTweakTableEditCmd(SubDExecutive executive) : base(executive)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    m_savedBrepTweakTable?.Dispose();
                    NewBrepTweakTable?.Dispose();
                    m_savedBrepTweakTable = null;
                    NewBrepTweakTable = null;
                }

                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            //Save original brep tweak table, if there is one
            m_savedBrepTweakTable = null;
            if (SubDExec.BrepConstraintTweaker != null)
            {
                // The saved tweaker is built before the live one is disposed, because it is
                // constructed from it.
                m_savedBrepTweakTable = new IwSubdivisionTweakerVersion2(SubDExec.BrepConstraintTweaker);
                SubDExec.BrepConstraintTweaker.Dispose();
                SubDExec.BrepConstraintTweaker = null;
            }

            if (NewBrepTweakTable == null)
            {
                SubDExec.BrepConstraintTweaker = null;
            }
            else
            {
                // The executive receives a newly built tweaker rather than NewBrepTweakTable
                // itself, so disposing this command does not dispose the table the executive is
                // using.
                SubDExec.BrepConstraintTweaker = new IwSubdivisionTweakerVersion2(NewBrepTweakTable);
            }

            

            SubDExec.Invalidate(ValidationTypes.AllGraphics);
            SubDExec.Invalidate(ValidationTypes.All);

            return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly);
        }
        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            if (SubDExec.BrepConstraintTweaker != null)
            {
                SubDExec.BrepConstraintTweaker.Dispose();
                SubDExec.BrepConstraintTweaker = null;
            }
            
            if(m_savedBrepTweakTable == null)
            {
                SubDExec.BrepConstraintTweaker = null;
            }
            else
            {
                SubDExec.BrepConstraintTweaker = new IwSubdivisionTweakerVersion2(m_savedBrepTweakTable);
            }

            // Once the live tweaker has been rebuilt from it, the saved table is released, so a
            // second undo without an Execute in between would leave no table.
            if (m_savedBrepTweakTable != null)
            {
                m_savedBrepTweakTable.Dispose();
                m_savedBrepTweakTable = null;
            }

            return GeomOperationTypes.GraphicalChangeOnly;
        }

        public override string GetName()
        {
            return "Brep Tweak Table Edit";
        }
    }
}
