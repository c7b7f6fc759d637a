/*
 * Puts the reference mesh constraint on the selected vertices and, when the executive is
 * constrained to reference geometry, also snaps those vertices onto the reference. Both steps are
 * optional and each keeps its own PMO. UndoInternal undoes the vertex move first and then the
 * constraint, skipping whichever step did not run.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// This command applies constraints to the reference mesh.  
    /// It assumes the vertex list contains no shell vertices
    /// </summary>
    [Serializable]
    public class TopoSetReferenceMeshConstraint : SubDCommand
    {
        private IwConstraintToReferenceMeshPMO m_setReferenceConstraintCMD;

        private IwMoveVerticesPMO m_moveVertsPMO; // only used if snapping to reference mesh

        public TopoSetReferenceMeshConstraint(SubDExecutive executive) 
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
                    if (m_setReferenceConstraintCMD != null) { m_setReferenceConstraintCMD.Dispose(); }
                    if (m_moveVertsPMO != null) { m_moveVertsPMO.Dispose(); }
                }

                base.Dispose(disposing);
            }
        }

        //----------------------------------------------------------------------------------------
        public override AbstractSubObjectCommand Copy()
        {
            return new TopoSetReferenceMeshConstraint(SubDExec);
        }

        //----------------------------------------------------------------------------------------
        /// <summary>
        /// Snaps the vertices to the reference mesh
        /// </summary>
        public static void SnapVerticesToReference(IwTArray<IwPolyVertex> vertices, SubDExecutive inputSubDExec,
            out IwMoveVerticesPMO newMoveVertPMO)
        {
            // Keyed by each vertex's EdgeList with a zero vector. The same vertex listed twice
            // would make Add throw, since dictionary keys must be unique.
            Dictionary<IwPolyEdge, IwVector3d> verticesToTranslations
                = new Dictionary<IwPolyEdge, IwVector3d>();

            for (int i = 0; i < vertices.Size; i++)
            {
                IwPolyVertex pVertex = vertices[i];
                // snap the vertices together
                if (pVertex.EdgeList != null)
                {
                    verticesToTranslations.Add(pVertex.EdgeList, 
                        new IwVector3d(0.0, 0.0, 0.0));
                }
                else
                {
                    // A vertex with no EdgeList is reported and left out of the snap.
                    IwAssert.Message("Shell Vertex Found in List of Vertices");
                }
            }

            // The move PMO runs with all-zero translations before the executive snaps the
            // vertices. It is returned through newMoveVertPMO so the caller can keep it for undo.
            newMoveVertPMO = new IwMoveVerticesPMO(verticesToTranslations, false);
            newMoveVertPMO.ExecuteCommand(inputSubDExec.ControlMesh);

            // The same dictionary is passed to the executive, which snaps the listed vertices to
            // the reference or to the symmetry plane.
            inputSubDExec.SnapVerticesToReferenceOrSymmetryPlane(verticesToTranslations);
        }

        //----------------------------------------------------------------------------------------
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.ValidationTypeObjectDisplay);
            SubDExec.Invalidate(ValidationTypes.ValidationTypeRenderDisplay);
            // Read before any change, this flag decides whether the vertices are snapped after
            // being constrained.
            bool useVertsProjectMethod = SubDExec.IsConstrainedToReferenceGeometry;

            IwTArray<IwPolyVertex> vertices = SubDExec.CurrentSelection.GetPolyVertices();
            if (SubDExec.ReferenceGeometry != null)
            {
                // The constraint PMO is made only when reference geometry exists; otherwise it
                // stays null.
                m_setReferenceConstraintCMD = new IwConstraintToReferenceMeshPMO(vertices);
                m_setReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);
            }

            if (useVertsProjectMethod)
            {
                IwMoveVerticesPMO moveVerticesPMO;
                SnapVerticesToReference(vertices, SubDExec, out moveVerticesPMO);
                // Kept so UndoInternal can move the vertices back.
                m_moveVertsPMO = moveVerticesPMO;
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        //----------------------------------------------------------------------------------------
        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undoes in reverse order of execution: the snap before the constraint.
            if (m_moveVertsPMO != null) { m_moveVertsPMO.Undo(SubDExec.ControlMesh); }
            if (m_setReferenceConstraintCMD != null) { m_setReferenceConstraintCMD.Undo(SubDExec.ControlMesh); }

            return GeomOperationTypes.All;
        }

        //----------------------------------------------------------------------------------------
        /// <summary>
        /// this name is displayed in the multi-frame edit recipe
        /// </summary>
        public override string GetName()
        {
            return Resources.Strings.CommandLabels.AddReferenceConstraint;
        }
    }
}
