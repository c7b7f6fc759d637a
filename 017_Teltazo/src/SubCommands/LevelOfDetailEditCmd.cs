/*
 * Changes the executive's level-of-detail tweak table to one built from NewLODTweakTable, with
 * undo restoring the table that was there before. Execute builds a saved tweaker from the live one
 * before disposing it, then installs a tweaker built from NewLODTweakTable, or null when none is
 * given. Undo disposes the live tweaker, rebuilds one from the saved table and then disposes the
 * saved table. The executive only ever receives tweakers built here, while the two held in fields
 * stay with the command until Dispose.
 */
using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.levelofdetaileditcmd", 1)]
    public class LevelOfDetailEditCmd : SubDCommand
    {
        /// <summary>
        /// Null after Execute means no level-of-detail table existed, and undo then restores none.
        /// </summary>
        [PersistedField(1)]
        IwSubdivisionTweaker m_savedLODTweakTable;
        [field: PersistedField(2)]
        public IwSubdivisionTweaker NewLODTweakTable { get; set; }

        public LevelOfDetailEditCmd(SubDExecutive executive) : base(executive) { }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    m_savedLODTweakTable?.Dispose();
                    NewLODTweakTable?.Dispose();
                    m_savedLODTweakTable = null;
                    NewLODTweakTable = null;
                }

                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            //Save original LOD tweak table, if there is one
            m_savedLODTweakTable = null;
            if (SubDExec.LevelOfDetailTweaker != null)
            {
                m_savedLODTweakTable = new IwSubdivisionTweakerVersion2(SubDExec.LevelOfDetailTweaker);
                // The disposed tweaker stays assigned only until one of the branches below
                // overwrites LevelOfDetailTweaker.
                SubDExec.LevelOfDetailTweaker.Dispose();
            }

            if (NewLODTweakTable == null)
            {
                SubDExec.LevelOfDetailTweaker = null;
            }
            else
            {
                SubDExec.LevelOfDetailTweaker = new IwSubdivisionTweakerVersion2(NewLODTweakTable);
            }

            // Graphics and then all validation types are invalidated after the swap; the undo path
            // below makes no such calls.
            SubDExec.Invalidate(ValidationTypes.AllGraphics);
            SubDExec.Invalidate(ValidationTypes.All);

            return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly);
        }
        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            if (SubDExec.LevelOfDetailTweaker != null)
            {
                SubDExec.LevelOfDetailTweaker.Dispose();
                SubDExec.LevelOfDetailTweaker = null;
            }

            if (m_savedLODTweakTable == null)
            {
                SubDExec.LevelOfDetailTweaker = null;
            }
            else
            {
                SubDExec.LevelOfDetailTweaker = new IwSubdivisionTweakerVersion2(m_savedLODTweakTable);
            }

            // The saved table has now been rebuilt into the executive, so it is released, and a
            // repeated undo would install no table.
            if (m_savedLODTweakTable != null)
            {
                m_savedLODTweakTable.Dispose();
                m_savedLODTweakTable = null;
            }

            return GeomOperationTypes.GraphicalChangeOnly;
        }

        public override string GetName()
        {
            return "Level Of Detail Edit";
        }
    }
}
