/*
 * Reverses the orientation of every face of the control mesh through one flip operation, which is
 * kept for undo and released on Dispose. When an isolated control mesh exists, execution and undo
 * each toggle the executive's flag recording that the isolated mesh needs the same flip. Without
 * an isolated mesh, execution clears that flag.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.flipallfacescmd", 1)]
    public class FlipAllFacesCmd : SubDCommand
    {
        #region Constructors/Destructor/Dispose
        public FlipAllFacesCmd(SubDExecutive executive) : base(executive)
        {
        }


        #region Persisted
        /// <summary>
        /// Flip operation from the latest execution. Undo reverses it and Dispose releases it.
        /// </summary>
        [PersistedField(1)]
        private IwFlipFacesPMO m_flipAllFacesCmd;
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_flipAllFacesCmd != null)
                    {
                        m_flipAllFacesCmd.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }
        #endregion

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Toggling rather than setting the flag means two flips cancel out and leave it as it
            // was.
            if (SubDExec.IsolatedControlMesh != null)
                SubDExec.IsolatedControlMeshNeedsFlipAllFaces = !SubDExec.IsolatedControlMeshNeedsFlipAllFaces;
            else
                SubDExec.IsolatedControlMeshNeedsFlipAllFaces = false;

            // All faces of the control mesh are taken, whatever the current selection is.
            IwTArray<IwPolyFace> selectedFaces = SubDExec.ControlMesh.GetPolyFaces();
            // The symmetry plane is passed to the operation along with the faces.
            m_flipAllFacesCmd = new IwFlipFacesPMO(selectedFaces, SubDExec.SymmetryPlane);
            m_flipAllFacesCmd.ExecuteCommand(SubDExec.ControlMesh);
            SubDExec.Invalidate(ValidationTypes.Geometry);
            SubDExec.Invalidate(ValidationTypes.None);

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Relies on the operation stored by ExecuteInternal.
            m_flipAllFacesCmd.Undo(SubDExec.ControlMesh);
            // Toggles the flag back only when an isolated mesh exists, matching the toggle done
            // during execution.
            if (SubDExec.IsolatedControlMesh != null)
                SubDExec.IsolatedControlMeshNeedsFlipAllFaces = !SubDExec.IsolatedControlMeshNeedsFlipAllFaces;
            return GeomOperationTypes.None | GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.Geometry;
        }

        #region UiStuff
        public static string GetCommandName()
        {
            return "Flip All Faces";
        }

        public static string GetToolTip()
        {
            return "Flip the orientation and normal of all of the faces. [SubD command: }";
        }

        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_FlipFaces_24.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_FlipFaces_32.png");
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return GetURI32Resource();
        }
        #endregion

        public override string GetName() { return "Flip All Faces"; }
    }

}
