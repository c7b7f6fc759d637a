using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Undoable command that removes the selected objects. Its input objects are the objects to
    /// delete.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.deleteobjectscmd", 1)]
    public class DeleteObjectsCmd : AbstractTopLevelCommand
    {
        public static new string GetURI24Resource()
        {
            return ("avares://PowerSurfacingStudio/Resources/delete_32.png");
        }
        
        public static new string GetURI32Resource()
        {
            return ("avares://PowerSurfacingStudio/Resources/delete_32.png");
        }

        public override string ToString()
        {
            return this.GetTypeName();
        }

        #region Constructors

        /// <summary>
        /// constructor
        /// The constructor assumes that the parent node has been created
        /// </summary>
        /// <param name="parent">The intended parent of this object.</param>
        public DeleteObjectsCmd(GraphNode parent) : base (parent)
        {
        }

        public DeleteObjectsCmd(GraphNode parent, IwTArray<AbsGeometricObject> deleteObjects) : base(parent, deleteObjects)
        {
        }
        #endregion // Constructors

        /// <summary>
        /// Deletes cannot be reopened for editing.
        /// </summary>
        public override bool CanBeEdited()
        {
            return false;
        }

        public override void RollBack()
        {
            base.RollBack();
        }

        // This is a little odd since this Cmd is based on AbstractTopLevelCommand.  We want to validate the result 
        // to initialize the InputObjects IwTArray with the selected objects.  Once we know that, we can
        // set the SelectableMask on eachInput Object to to false if we are deleting them.  Then the command
        // is sent and Evaluate() will be called.
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The order matters. Validation fills the input objects from the selection, and
            // RollForward must run after that so Evaluate sees the inputs.
            Validate(ValidationTypes.Geometry);  // This forces the Input Objects to be set with any given selected objects
            RollForward(); // This will trigger Evaluate to be called
            
            // The flags request an after-complete message so that removal can be handled once the
            // command finishes.
            return new GeomCommandExecutionResult (GeomOperationTypes.Geometry |
                                                   GeomOperationTypes.Geometry |
                                                   GeomOperationTypes.GraphicalChangeOnly |
                                                   GeomOperationTypes.None);
        }

        public override string GetTypeName()
        {
            return ("Delete Objects");
        }

        public static string GetCmdName()
        {         
            return ("Delete Objects");
        }
        public static string GetToolTip()
        {
            return ("Deletes selected objects either permently or using a history command");
        }
    }
}
