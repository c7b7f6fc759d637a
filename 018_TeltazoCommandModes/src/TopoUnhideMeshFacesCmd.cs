/*
 * Two undoable mesh commands that reveal hidden faces through operation objects: one acts on the
 * ids in the current selection and one on all faces. Each ExecuteInternal builds a new operation,
 * runs it on the executive's mesh and stores it in a persisted field. UndoInternal calls Undo on
 * that same operation, so it needs a prior execute. Dispose releases the operation.
 */
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Security.AccessControl;
using static Teltazo.SubCommands.CommandStack;

namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("syvonia.commandmodes.topounhidemeshfacescmd", 1)]
    public class TopoUnHideMeshFacesCmd : SubDCommand
    {
        /// <summary>
        /// Holds the operation from the last execute so that undo and persistence can reach it.
        /// </summary>
        [PersistedField(0x0001)]
        IwUnHideFacesMO m_unHideFacesCMD;

        public TopoUnHideMeshFacesCmd(MeshExecutive executive) : base(executive)
        {
            
        }

        /// <summary>
        /// The operation is released and base.Dispose is called only on the first call; a repeated
        /// call does nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if(m_unHideFacesCMD != null)
                    {
                        m_unHideFacesCMD.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The ids are whatever the current selection holds when the command executes.
            IwTArray<int> ids = MeshExec.CurrentSelection.GetSelectedIds();           
            m_unHideFacesCMD = new IwUnHideFacesMO(ids);
            m_unHideFacesCMD.ExecuteCommand(MeshExec.Mesh);

            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }

        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            m_unHideFacesCMD.Undo(MeshExec.Mesh);
            return GeomOperationTypes.None;
        }

        public override string GetName()
        {
            return "Hide Selected";
        }
    }

    [Serializable]
    [PersistedContract("syvonia.commandmodes.topounhideallmeshfacescmd", 1)]
    public class TopoUnHideAllMeshFacesCmd : SubDCommand
    {
        [PersistedField(0x0001)]
        IwUnHideAllFacesMO m_unHideAllFacesCMD;
        public TopoUnHideAllMeshFacesCmd(MeshExecutive executive) : base(executive)
        {
            
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if(m_unHideAllFacesCMD != null)
                    {
                        m_unHideAllFacesCMD.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            m_unHideAllFacesCMD = new IwUnHideAllFacesMO();
            m_unHideAllFacesCMD.ExecuteCommand(MeshExec.Mesh);

            // Unlike the selected-faces command, this result reports topology and control/SubD
            // changes.
            return new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.ControlAndSubD);
        }

        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            // Undo passes the same mesh to the stored operation and reports a topology change
            // without the ControlAndSubD flag.
            m_unHideAllFacesCMD.Undo(MeshExec.Mesh);
            return GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Topology;
        }

        public override string GetName()
        {
            return "Unhide All Faces";
        }
    }
}
