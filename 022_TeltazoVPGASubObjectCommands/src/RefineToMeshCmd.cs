/*
 * Records the control mesh into an undo stream and then, if the reference geometry holds a mesh,
 * refines the control mesh in place toward that mesh. The refinement pass count comes from the
 * NumberRefinements dialog parameter. Undo restores the control mesh from the recorded stream. If
 * the reference geometry is not a mesh container, the snapshot is still taken but the mesh is left
 * unchanged.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using System;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsApplications;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class RefineToMeshCmd : InteractiveCommand
    {
        /// <summary>
        /// Created anew on each execution and read by UndoInternal. While it is null, undo does
        /// nothing to the control mesh.
        /// </summary>
        private IwSavePolyBrepIntoUNDOStreamPMO m_saveToUndoPMD;

        [Param(Title = "NumberRefinements", Default = 1, Inc = 1)]
        [DialogDefaultable]
        public int NumberRefinements
        {
            get
            {
                return GetValue<int>("NumberRefinements");
            }
            set
            {
                SetValue("NumberRefinements", value);
            }
        }

        public RefineToMeshCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);

            m_saveToUndoPMD = new IwSavePolyBrepIntoUNDOStreamPMO();
            // The snapshot must be taken before refining, because refining edits the control mesh
            // in place and undo can only restore what was recorded here.
            m_saveToUndoPMD.ExecuteCommand(SubDExec.ControlMesh);

            IwMeshClassReferenceGeometryContainer meshclasscontainer = SubDExec.ReferenceGeometry as IwMeshClassReferenceGeometryContainer;
            if(meshclasscontainer != null)
            {
                IwMesh refmesh = meshclasscontainer.Mesh;
                IwProgressPrinter progressPrinter = new IwProgressPrinter();
                // The control mesh is both input and output here: it is refined against the
                // reference mesh NumberRefinements times, and progress is reported through the
                // printer.
                IwQuadWrapWithOccTree.RefineSWPolyBrep(SubDExec.ControlMesh, refmesh, true, 1.0, this.NumberRefinements, progressPrinter);
            }

            return result;
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new RefineToMeshCmd(SubDExec);
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_saveToUndoPMD != null)
                        m_saveToUndoPMD.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (m_saveToUndoPMD != null)
                m_saveToUndoPMD.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.RefineToMesh;
        }
    }
}
