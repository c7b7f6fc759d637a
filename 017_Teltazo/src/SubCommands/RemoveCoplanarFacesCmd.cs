/*
 * Removes edges between coplanar faces. The removal is limited to the faces next to the current
 * selection, or covers the whole control mesh when that set is empty or there is no selection. The
 * operation is stored for undo and disposal, and the selection is cleared after it runs.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.removecoplanarfacescmd",1)]
    public class RemoveCoplanarFacesCmd : SubDCommand
    {
        /// <summary>
        /// Removal operation from the latest execution; undo reverses it on the control mesh.
        /// </summary>
        [PersistedField(1)]
        IwRemoveCoplanarFacesPMO m_removeCoplanarFacesCmd;
        #region Constructors/Destructor/Dispose
        public RemoveCoplanarFacesCmd(SubDExecutive executive) : base(executive)
        {
        }
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_removeCoplanarFacesCmd != null)
                    {
                        m_removeCoplanarFacesCmd.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }
        #endregion

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwPolyFace> facesAdjacentToSelectedElements = null;
            // With no selection object, the array stays null. That has the same whole-mesh meaning
            // as the empty case below.
            if (SubDExec.CurrentSelection != null)
            {
                facesAdjacentToSelectedElements = SubDExec.CurrentSelection.GetFacesAdjacentToSelection();
            }
            // An empty array is disposed before it is replaced by null.
            if (facesAdjacentToSelectedElements != null && facesAdjacentToSelectedElements.Size == 0)
            {
                facesAdjacentToSelectedElements.Dispose();
                facesAdjacentToSelectedElements = null; // remove all coplanar elements from the whole brep
            }

            m_removeCoplanarFacesCmd = new IwRemoveCoplanarFacesPMO(facesAdjacentToSelectedElements);

            m_removeCoplanarFacesCmd.ExecuteCommand(SubDExec.ControlMesh);

            // The selection is cleared once the faces have been removed.
            SubDExec.ClearSelection();
            SubDExec.Invalidate(ValidationTypes.Geometry);
            SubDExec.Invalidate(ValidationTypes.None);            
            return new GeomCommandExecutionResult(
                GeomOperationTypes.None | GeomOperationTypes.None | GeomOperationTypes.Geometry |
                GeomOperationTypes.Topology | GeomOperationTypes.Geometry);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reverses the removal on the control mesh. This relies on ExecuteInternal having
            // stored the operation.
            m_removeCoplanarFacesCmd.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.None | GeomOperationTypes.Geometry |
                    GeomOperationTypes.Topology | GeomOperationTypes.Geometry;
        }

        #region UiStuff
        public static string GetCommandName()
        {
            return "Remove Coplanar Edges";
        }

        public static string GetToolTip()
        {
            return "Remove coplanar edges. [SubD command: works on selected elements or all elements]";
        }

        public static Uri GetURI24Resource()
        {
            // The 24-pixel getter returns the same 32-pixel image as GetURI32Resource.
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/removeCoplanar_32.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/removeCoplanar_32.png");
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

        public override string GetName() { return "Remove Coplanar Edges"; }
    }

}
