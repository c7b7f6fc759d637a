using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Undoable command that builds one object from several inputs. It cannot be edited after
    /// creation.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.attachandsewobjectscmd", 1)]
    public class AttachAndSewObjectsCmd : AbstractTopLevelCommand
    {
        public static new string GetURI24Resource()
        {
            // Both icon sizes point to the same image file.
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
        public AttachAndSewObjectsCmd(GraphNode parent) : base (parent)
        {
        }

        public AttachAndSewObjectsCmd(GraphNode parent, IwTArray<AbsGeometricObject> inputObjects) : base(parent, inputObjects)
        {
        }
        #endregion // Constructors

        /// <summary>
        /// Returning false keeps this command out of the editing path once it has been created.
        /// </summary>
        public override bool CanBeEdited()
        {
            return false;
        }

        public override void RollBack()
        {
            base.RollBack();
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Before we delete these input objects, store references to the output objects
            // so we can delete them in the Post Executor and properly update the models
            // This needs to happen before the IwTArray<AbsGeometryObject> for 
            // InputObjects is filled with null.  Otherwise, this call will result in
            // ResultingGeomObjects being assigned to null.

            // Don't really need the results, just the first call (the rest don't set anything)
            GetResultingGeometryObjects();
            // This call must follow GetResultingGeometryObjects. It may set missing inputs to
            // null, and after that the resulting objects could no longer be found.
            GetInputGeometryObjects();  // This gets and compares IDs of objects, filling InputObjects if needed or null if not found.

            // The flags report both added and removed geometry and ask for an after-complete
            // message, so a post step can finish the attach and sew.
            return new GeomCommandExecutionResult (GeomOperationTypes.Geometry |
                                                   GeomOperationTypes.Geometry |
                                                   GeomOperationTypes.GraphicalChangeOnly |
                                                   GeomOperationTypes.None);
        }

        public override string GetTypeName()
        {
            return ("Attach and Sew");
        }

        public static string GetCmdName()
        {         
            return ("Attach and Sew");
        }
        public static string GetToolTip()
        {
            return ("Create a new object by attaching and sewing multiple objects.  [Object command: requires two or more same type of objects selected.]");
        }
    }
}
