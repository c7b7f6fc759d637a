#region

using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Properties;

#endregion

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Subobject command that inserts faces into a subdivision model
    /// </summary>
    [Serializable]
    public class TopoInsertCmd : AbstractSubObjectCommand
    {
        /// <summary>
        /// Command that inserts the faces
        /// </summary>
        [NonSerialized] private IwInsertFacesPMO m_insertModCmd;

        /// <summary>
        /// The faces to insert are not serialized and stay null when the command is created without
        /// them.
        /// </summary>
        [NonSerialized] private IwPolyBrep m_polyBrepToBeInserted;

        [NonSerialized] private IwDeleteTopologyPMO m_deleteModCmd;

        #region Ctor/Dtor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="executive">executive associated with the command</param>
        public TopoInsertCmd(AbstractExecutive executive) : base(executive)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="executive">executive associated with the command</param>
        /// <param name="polyBrepToBeInserted">polyBrepToBeInserted</param>
        public TopoInsertCmd(AbstractExecutive executive, IwPolyBrep polyBrepToBeInserted)
            : base(executive)
        {
            // The command takes ownership of this poly brep and disposes it in Dispose.
            m_polyBrepToBeInserted = polyBrepToBeInserted;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_insertModCmd != null)
                    {
                        m_insertModCmd.Dispose();
                    }
                    if (m_polyBrepToBeInserted != null)
                        m_polyBrepToBeInserted.Dispose();
                    if (m_deleteModCmd != null)
                        m_deleteModCmd.Dispose();
                }
                base.Dispose(disposing);
            }                
        }

        #endregion

        #region Public Methods (2)

        /// <summary>
        /// Copies this instance
        /// </summary>
        /// <returns>copied instance</returns>
        public override AbstractSubObjectCommand Copy()
        {
            // The copy has no poly brep to insert.
            return new TopoInsertCmd(AbsExec);
        }

        #endregion

        #region Merges

        /// <summary> 
        /// This method contains the actual command implementation. Trigger commands can
        /// call any method which will result in notification of the trigger command.
        /// </summary>        
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // SubDExec is used here before the null check below, so execute requires a subdivision
            // executive.
            SubDExec.Invalidate(ValidationTypes.StructureData);
            SubDExec.Invalidate(ValidationTypes.Geometry);

            var result = new GeomCommandExecutionResult(GeomOperationTypes.IncrementalMeshUpdate);
            var polyFaceSelection = AbsExec.CurrentSelection as PolyFaceSelection;

            if (polyFaceSelection != null)
            {
                if (SubDExec == null)
                {
                    IwAssert.Fails();
                }

                // The result of this call is not used.
                polyFaceSelection.GetSelectedFaces();
            }
           
            
            m_insertModCmd = new IwInsertFacesPMO(m_polyBrepToBeInserted);            
            m_insertModCmd.ExecuteCommand(SubDExec.ControlMesh);
          
            if (polyFaceSelection != null)
            {
                // The face selection is cleared after the faces are inserted.
                polyFaceSelection.Clear();
            }

            // After inserting, the faces of the source poly brep are deleted through the delete
            // operation.
            m_deleteModCmd = new IwDeleteTopologyPMO(m_polyBrepToBeInserted.GetPolyFaces());
            m_deleteModCmd.ExecuteCommand(SubDExec.ControlMesh);
           
            return result;
        }

        /// <summary>
        /// This method contains the actual undo command implementation. 
        /// </summary>        
        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo reverses the delete operation and then the insert operation, in reverse order
            // of execute.
            if (SubDExec != null && m_deleteModCmd != null)
            {
                m_deleteModCmd.Undo(SubDExec.ControlMesh);
            }
            if (SubDExec != null && m_insertModCmd != null)
            {
                m_insertModCmd.Undo(SubDExec.ControlMesh);
            }
            return GeomOperationTypes.All;
        }

        /// <summary>
        /// Gets the name of the command
        /// </summary>
        /// <returns>name of command</returns>
        public override string GetName()
        {
            return Resources.Strings.CommandLabels.InsertObject;
        }

        #endregion
    }
}
