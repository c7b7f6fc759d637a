/*
 * Puts a reference-mesh constraint tweak table built from NewRefMeshTweakTable into the executive
 * and restores the earlier table on undo. Execute keeps a tweaker built from the live table,
 * disposes and clears the live one, then installs a tweaker built from NewRefMeshTweakTable, or
 * none if that property is null. Undo disposes what is live, rebuilds from the saved table,
 * releases it, and then invalidates graphics and all validation types the same way Execute does.
 * Tweakers held in the two fields remain this command's own and are freed in Dispose.
 */
using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.refmeshtweaktableeditcmd", 1)]
    public class RefMeshTweakTableEditCmd : SubDCommand
    {
        /// <summary>
        /// Snapshot of the table live before Execute; it lives only until the next undo, which
        /// rebuilds the executive's table from it and then disposes it.
        /// </summary>
        [PersistedField(1)]
        IwSubdivisionTweaker m_savedRefMeshTweakTable;
        [field: PersistedField(2)]
        public IwSubdivisionTweaker NewRefMeshTweakTable { get; set; }

        public RefMeshTweakTableEditCmd(SubDExecutive executive) : base(executive) { }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    m_savedRefMeshTweakTable?.Dispose();
                    NewRefMeshTweakTable?.Dispose();
                    m_savedRefMeshTweakTable = null;
                    NewRefMeshTweakTable = null;
                }

                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            //Save original reference mesh tweak table, if there is one
            m_savedRefMeshTweakTable = null;
            if (SubDExec.RefMeshConstraintTweaker != null)
            {
                // Construct the snapshot first, since it is built from the live tweaker that is
                // disposed on the next line.
                m_savedRefMeshTweakTable = new IwSubdivisionTweakerVersion2(SubDExec.RefMeshConstraintTweaker);
                SubDExec.RefMeshConstraintTweaker.Dispose();
                SubDExec.RefMeshConstraintTweaker = null;
            }

            if (NewRefMeshTweakTable == null)
            {
                SubDExec.RefMeshConstraintTweaker = null;
            }
            else
            {
                // A separate tweaker is built from NewRefMeshTweakTable, so the executive never
                // shares the object that Dispose releases.
                SubDExec.RefMeshConstraintTweaker = new IwSubdivisionTweakerVersion2(NewRefMeshTweakTable);
            }

            SubDExec.Invalidate(ValidationTypes.AllGraphics);
            SubDExec.Invalidate(ValidationTypes.All);

            return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly);
        }
        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            if (SubDExec.RefMeshConstraintTweaker != null)
            {
                SubDExec.RefMeshConstraintTweaker.Dispose();
                SubDExec.RefMeshConstraintTweaker = null;
            }

            if (m_savedRefMeshTweakTable == null)
            {
                SubDExec.RefMeshConstraintTweaker = null;
            }
            else
            {
                SubDExec.RefMeshConstraintTweaker = new IwSubdivisionTweakerVersion2(m_savedRefMeshTweakTable);
            }

            // After this release, a second undo with no Execute in between would leave the
            // executive without a reference-mesh table.
            if (m_savedRefMeshTweakTable != null)
            {
                m_savedRefMeshTweakTable.Dispose();
                m_savedRefMeshTweakTable = null;
            }

            // Undo invalidates here just as Execute does, so the restored table is treated the
            // same as a newly set one.
            SubDExec.Invalidate(ValidationTypes.AllGraphics);
            SubDExec.Invalidate(ValidationTypes.All);

            return GeomOperationTypes.GraphicalChangeOnly;
        }

        public override string GetName()
        {
            return "Reference Mesh Tweak Table Edit";
        }
    }
}
