/*
 * Reverses the orientation of the selected faces of the control mesh through one flip operation.
 * The operation is stored so that undo can reverse it and Dispose can release it. Execution
 * requires a face selection, and the symmetry plane is passed along with the faces.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.flipfacescmd", 1)]
    public class FlipFacesCmd : SubDCommand
    {
        #region Constructors/Destructor/Dispose
        public FlipFacesCmd(SubDExecutive executive) : base(executive)
        {
        }


        #region Persisted
        /// <summary>
        /// Flip operation created by the latest execution.
        /// </summary>
        [PersistedField(1)]
        private IwFlipFacesPMO m_flipFacesCmd;
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_flipFacesCmd != null)
                    {
                        m_flipFacesCmd.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }
        #endregion

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwPolyFace> selectedFaces = null;
            // Only a face selection supplies faces; any other selection kind fails the assertion.
            if (SubDExec.CurrentSelection is PolyFaceSelection polyFaceSelection)
            {
                selectedFaces = polyFaceSelection.GetSelectedFaces();
            }
            else
            {
                IwAssert.Fails();
            }
            // The operation is built from the selected faces and the symmetry plane, then applied
            // to the control mesh.
            m_flipFacesCmd = new IwFlipFacesPMO(selectedFaces, SubDExec.SymmetryPlane);
            m_flipFacesCmd.ExecuteCommand(SubDExec.ControlMesh);
            SubDExec.Invalidate(ValidationTypes.Geometry);
            SubDExec.Invalidate(ValidationTypes.None);

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {      
            // Reverses the stored flip on the control mesh. This relies on ExecuteInternal having
            // run first.
            m_flipFacesCmd.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.None | GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.Geometry;
        }

        #region UiStuff
        public static string GetCommandName()
        {
            return "Flip Selected Faces";
        }

        public static string GetToolTip()
        {
            return "Flip the orientation and normal of the selected faces. [SubD command: }";
        }

        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_FlipSelected_24.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_FlipSelFaces_32.png");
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

        public override string GetName() { return "Flip Selected Faces"; }
    }

}
