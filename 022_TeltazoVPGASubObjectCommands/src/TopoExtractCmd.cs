/*
 * Copies the faces of the current face selection into a new B-rep, reports it as a newly created
 * object, and can also delete those faces from the SubD control mesh. ExecuteInternal keeps each
 * sub-command it runs in a field. UndoInternal reverses the recorded delete steps, and Dispose
 * releases every recorded command. Copy makes a fresh command with the same DeleteFaces setting.
 * Execute must run before Undo, or there is nothing recorded to reverse.
 */
using System;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.BrepModeler;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoExtractCmd : AbstractSubObjectCommand
    {
        private IwDeleteTopologyPMO m_deleteModCmd;
        private IwDeleteTopologyNMO m_deleteNurbsCmd;
        private IwExtractFacesPMO m_extractModCmd;   
        /// <summary>
        /// When true, ExecuteInternal also removes the extracted faces from the control mesh after
        /// copying them; when false the mesh keeps its faces.
        /// </summary>
        public bool DeleteFaces { get; set; }

        public TopoExtractCmd(AbstractExecutive executive) : base(executive)
        {
        }

        /// <summary>
        /// Releases each recorded sub-command once. The disposed flag makes repeated calls do
        /// nothing, and base cleanup still runs when disposing is false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_deleteModCmd != null)
                    {
                        m_deleteModCmd.Dispose();
                    }

                    if (m_deleteNurbsCmd != null)
                    {
                        m_deleteNurbsCmd.Dispose();
                    }

                    if (m_extractModCmd != null)
                    {
                        m_extractModCmd.Dispose();
                    }

                }
                base.Dispose(disposing);
            }
        }

		/// <summary>
		/// The copy carries over DeleteFaces and starts with no recorded sub-commands.
		/// </summary>
		public override AbstractSubObjectCommand Copy()
		{
			TopoExtractCmd newCmd = new TopoExtractCmd(AbsExec);
			newCmd.DeleteFaces = DeleteFaces;
			return newCmd;
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
            //Makes sure we recompute the control mesh normals
			// Make sure to not to recompute the reference geometry when executing this. Setting it to ReferenceGeometrySimulation Status.Invalid and Real Status.
            SubDExec.Invalidate(ValidationTypes.GNodeTemporaryDataValid);
            SubDExec.Invalidate(ValidationTypes.GNodeControlMeshValid);
            GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.IncrementalMeshUpdate);

            // Only a face selection is handled here. Any other selection type falls through:
            // nothing is extracted, and the selection is left as it was.
            PolyFaceSelection surfaceSelection = AbsExec.CurrentSelection as PolyFaceSelection;
            if (surfaceSelection != null)
            {
                if (SubDExec == null)
                {
                    IwAssert.Fails();
                }
                IwTArray<IwPolyFace> selectedFaces = surfaceSelection.GetSelectedFaces();
                
                m_extractModCmd = new IwExtractFacesPMO(selectedFaces);
                m_extractModCmd.ExecuteCommand(SubDExec.ControlMesh);

                // Extraction runs before the optional deletion, and both read the same
                // selectedFaces array, so the new copy still holds every selected face.
                result.NewObjectsCreated.Add(m_extractModCmd.NewCopyBrep);

                if (DeleteFaces)
                {
                    m_deleteModCmd = new IwDeleteTopologyPMO(selectedFaces);
                    m_deleteModCmd.ExecuteCommand(SubDExec.ControlMesh);
                }

                // clear the selection...
                surfaceSelection.Clear();
                return result;
            }

            return result;
		}

        /// <summary>
        /// Reverses only the delete steps. It undoes the face deletion on the control mesh, and,
        /// when a B-rep delete command exists, puts the B-rep returned by its undo into
        /// BrepExec.Brep. Each step is skipped when its executive or command is null.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (SubDExec != null && m_deleteModCmd != null)
            {
                m_deleteModCmd.Undo(SubDExec.ControlMesh);
            }

            if (BrepExec != null && m_deleteNurbsCmd != null)
            {
                IwBrep dummyCopyBrep;
                m_deleteNurbsCmd.Undo(out dummyCopyBrep);
                BrepExec.Brep = dummyCopyBrep;
            }

            return GeomOperationTypes.All;
        }

		public override string GetName()
		{
			return Strings.CommandLabels.Detach;
		}
    }
}
