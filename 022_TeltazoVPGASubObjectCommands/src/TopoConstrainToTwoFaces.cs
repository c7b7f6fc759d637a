/*
 * Marks the selected control-mesh vertices with a two-faces multi-surface constraint, but only
 * when the executive's constraint brep has at least two surfaces. Execution invalidates the model
 * and render graphs, checks the brep, clears earlier brep constraints from the selection, then
 * reuses a matching two-faces constraint from the selection or builds a new one. The attribute is
 * applied through a vertex-attribute PMO that is stored so undo can reverse it and disposal can
 * release it.
 */
using System;

using Teltazo.VPGAGraphManager;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Model;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoConstrainToTwoFaces : SubDCommand
    {
        /// <summary>
        /// Holds each vertex-attribute PMO applied by ExecuteInternal, so that UndoInternal can
        /// reverse every one against the control mesh.
        /// </summary>
        private IwTArray<IwSetVerticesAttributePMO> m_setVerticesAttributesPMO;

        /// <summary>
        /// Creates the array on first access, so callers can add to it without checking for null.
        /// </summary>
        protected IwTArray<IwSetVerticesAttributePMO> SetVerticesAttributesPMO
        {
            get
            {
                if (m_setVerticesAttributesPMO == null)
                {
                    m_setVerticesAttributesPMO = new IwTArray<IwSetVerticesAttributePMO>();
                }
                return m_setVerticesAttributesPMO;
            }
        }

        public TopoConstrainToTwoFaces(SubDExecutive executive)
            : base(executive)
        { }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_setVerticesAttributesPMO != null)
                    {
                        // DisposeContents releases the stored PMOs before the container itself is
                        // disposed.
                        m_setVerticesAttributesPMO.DisposeContents();
                        m_setVerticesAttributesPMO.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new TopoConstrainToTwoFaces(SubDExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.Model);
            SubDExec.Invalidate(ValidationTypes.Render);

            // The same vertex set is both cleared of brep constraints and given the new attribute
            // below.
            var currSelVertices = SubDExec.CurrentSelection.GetPolyVertices();

            var constraintBrep = SubDExec.ConstraintBrep;
            if (constraintBrep == null)
            {
                // no constraint; this should not have happened since the command is proposed only when there is a BREP constraint.
                IwAssert.Fails();
                return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
            }

            var surfaces = new IwTArray<IwSurface>();
            constraintBrep.GetSurfaces(surfaces);
            // A brep with fewer than two surfaces cannot back a two-faces constraint, so execution
            // returns without touching the mesh.
            if (surfaces.Size < 2)
            {
                // this is not the desired type of constraint; this should not have happened since the command is proposed only when there is a BREP constraint formed by 2 surfaces
                IwAssert.Fails();
                return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
            }

            // if constraint already exists as brep, remove it.
            IwPlacementUpdater.RemoveVerticesWithBrepConstraint(currSelVertices);

            // Reusing the selection's existing two-faces constraint keeps a single shared
            // attribute; a new one is built only when none is found.
            var constr = MultiSurfacesConstraintAttribute.FindMultiSurfConstraintWithSameType(SubDExec.GetMultiSurfaceConstraintOfSelection(), MultiSurfacesConstraintType.TwoFaces);
            if (constr == null)
            {
                constr = new MultiSurfacesConstraintAttribute(MultiSurfacesConstraintType.TwoFaces);
            }
            var setVerticesAttributePMO = new IwSetVerticesAttributePMO(currSelVertices, constr, false);
            setVerticesAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
            SetVerticesAttributesPMO.Add(setVerticesAttributePMO);

            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Null means execution never reached the attribute step, so there is nothing to
            // revert.
            if (m_setVerticesAttributesPMO != null)
            {
                foreach (var setVerticesAttributePMO in m_setVerticesAttributesPMO)
                {
                    setVerticesAttributePMO.Undo(SubDExec.ControlMesh);
                }
            }
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.RetainRatio;
        }
    }
}
