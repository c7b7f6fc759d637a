/*
 * Refines the SubD control mesh against a reference mesh, as an undoable command. ExecuteInternal
 * first saves a snapshot of the control mesh into an undo stream object. It then calls the
 * quad-wrap refiner only when the executive's reference geometry holds a mesh, passing the control
 * mesh, that mesh, NumberRefinements and a progress printer. UndoInternal restores the control
 * mesh from that same snapshot, so undo does nothing unless ExecuteInternal has run first.
 */
using System;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.refinetomeshcmd", 1)]
    public class RefineToMeshCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Snapshot of the control mesh taken before refining. ExecuteInternal creates a new one on
        /// each run, and it is the only state that UndoInternal reads.
        /// </summary>
        [PersistedField(1)] private IwSavePolyBrepIntoUNDOStreamPMO m_saveToUndoPMD;

        [DialogDefaultable]
        [Param(Title = "Refinements", Default = 1, Inc = 1)]
        public int NumberRefinements
        {
            get { return GetValue<int>("NumberRefinements"); }
            set
            {
                SetValue("NumberRefinements", value);
            }
        }

        public RefineToMeshCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        /// <summary>
        /// Returns the type name of this command: it is always "Paint Relax".
        /// </summary>
        public override string GetTypeName()
        {
            return "Paint Relax";
        }
        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_RelaxPaint_32.png");
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            GeomCommandExecutionResult result = new GeomCommandExecutionResult(
                GeomOperationTypes.Topology | GeomOperationTypes.Geometry |
                GeomOperationTypes.Topology);

            // Save an undo stream.
            m_saveToUndoPMD = new IwSavePolyBrepIntoUNDOStreamPMO();
            // The snapshot is taken before the reference-geometry check, so undo has something to
            // restore even when no refinement happened.
            m_saveToUndoPMD.ExecuteCommand(SubDExec.ControlMesh);
            if (SubDExec.ReferenceGeometry is IwMeshClassReferenceGeometryContainer refGeometry)
            {
              IwMesh mesh= refGeometry.Mesh;
              var progress = new IwProgressPrinter();
              // The control mesh is changed in place, and the returned result is the same whether
              // or not this branch ran.
              IwQuadWrapWithOccTree.RefineSWPolyBrep(SubDExec.ControlMesh, mesh,true,1,NumberRefinements,progress);
            }
            return result;
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                // The snapshot is non-null only after ExecuteInternal has created it.
                if (disposing)
                {
                    if (m_saveToUndoPMD != null)
                    {
                        m_saveToUndoPMD.Dispose();
                    }
                }
                 
                base.Dispose(disposing);
            }
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (m_saveToUndoPMD != null)
            {
                // Restores the whole control mesh from the saved stream rather than reversing
                // individual edits.
                m_saveToUndoPMD.Undo(SubDExec.ControlMesh);
            }

            return  GeomOperationTypes.Topology | GeomOperationTypes.Geometry |
                GeomOperationTypes.Topology;

        }
        public override string GetName()
        {
            return "Refine To Mesh";
        }
    }
}
