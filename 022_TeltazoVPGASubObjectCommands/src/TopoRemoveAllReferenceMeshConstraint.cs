/*
 * Removes the reference mesh constraint from every vertex of the control mesh, whatever is
 * selected. ExecuteInternal runs one unconstrain PMO and keeps it, so that UndoInternal can
 * reverse it and Dispose can release it.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// removes all constraints from the mesh
    /// </summary>
    [Serializable]
    public class TopoRemoveAllReferenceMeshConstraint : SubDCommand
    {
        /// <summary>
        /// Set only by ExecuteInternal. UndoInternal calls Undo on it without a null check, so undo
        /// assumes the command has been executed.
        /// </summary>
        private IwUnConstrainFromReferenceMeshPMO m_removeReferenceConstraintCMD;

        public TopoRemoveAllReferenceMeshConstraint(SubDExecutive executive) 
            : base(executive)
        {
        }

        //----------------------------------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_removeReferenceConstraintCMD != null) { m_removeReferenceConstraintCMD.Dispose(); }
                }

                base.Dispose(disposing);
            }
        }
        
        //----------------------------------------------------------------------------------------
        public override AbstractSubObjectCommand Copy()
        {
            // The copy shares the executive but not the PMO, and runs its own removal when
            // executed.
            return new TopoRemoveAllReferenceMeshConstraint(SubDExec);
        }

        //----------------------------------------------------------------------------------------
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Object and render display are invalidated before the mesh changes.
            SubDExec.Invalidate(ValidationTypes.ValidationTypeObjectDisplay);
            SubDExec.Invalidate(ValidationTypes.ValidationTypeRenderDisplay);

            // Every vertex of the control mesh is passed, not just the selected ones.
            IwTArray<IwPolyVertex> vertices = SubDExec.ControlMesh.GetPolyVertices();
            m_removeReferenceConstraintCMD = new IwUnConstrainFromReferenceMeshPMO(vertices);
            m_removeReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);

            return (new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate));
        }

        //----------------------------------------------------------------------------------------
        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reverses the same vertex set that the execute pass handed to the PMO.
            m_removeReferenceConstraintCMD.Undo(SubDExec.ControlMesh);

            return GeomOperationTypes.All;
        }

        //----------------------------------------------------------------------------------------
        /// <summary>
        /// this name is displayed in the multi-frame edit recipe
        /// </summary>
        public override string GetName()
        {
            return Resources.Strings.CommandLabels.RemoveReferenceConstraint;
        }
    }
}
