using System;
using System.Linq;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Geometry;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.System;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
    {
    /// <summary>
    /// This class is the base class for an interactive command.  An interactive command is one where the execution and the 
    /// results can be updated by another value.  For example, if you wanted to create a command that allows the user to scale
    /// objects then you would probably want it to look like you are interactively changing the scale.  This means that if the user
    /// didn't like the results at the time, he could undo or change the scale factor before hitting ok and it would apply in the
    /// appropriate manner.  This class provides a mechanism to allow the dev to decide how to update the preview of the command,
    /// ie, by Undo/Execute or by calling UpdateInPlace, which does the undo/execute for you.  Both calculations are done in the design model,
    /// Execute is sent to the executive, since memory is managed there, but the UpdateInPlace usually does the undo/execute on 
    /// the design model direclty. 
    /// </summary>
    [Serializable]
    public abstract class InteractiveCommand : SubDCommand
        {
        /// <summary>
        /// Not serialized, so a deserialized command always starts with updates enabled.
        /// </summary>
        [NonSerialized]
        bool m_skipUpdate = false; // don't serialize it

        /// <summary>
        /// Skip the update command, TransformOperation needs to be able toturn off the updates while it clones and transforms objects
        /// such as added points
        /// </summary>
        public void SkipUpdates()
        {
        m_skipUpdate = true;
        }

        /// <summary>
        /// TransformCommand needs to be able to turn this back on when added points are done being cloned, since addint points is not a compound command.
        /// </summary>
        public void ResumeUpdates()
        {
        m_skipUpdate = false;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="executive">The executive to apply the command too</param>
        public InteractiveCommand(AbstractExecutive executive)
            : base(executive)
            {
            }

        /// <summary>
        /// Tells us if the command has the capability to be updated in place.
        /// </summary>
        /// <returns>true - ok to mess with this.Executive.DesignModel directly to update results of command, false - 
        /// don't touch this.Executive.DesignModel</returns>

        protected virtual bool CanUpdateInPlace()
            {
            return false;
            }

        /// <summary>
        /// Tells the command if it is allowed to show a preview.
        /// </summary>
        public virtual bool ShowPreview
            {
            get { return true; }
            // The setter is intentionally empty; assigning ShowPreview has no effect unless a
            // subclass overrides both accessors.
            set { } // empty set so that sub-classes don't have to implement a set for every set/get interface they inherit
            }

        /// <summary>
        /// Update In Place should only try to calculate our results in the design model directly if we decided above to
        /// return true from CanUpdateInPlace
        /// </summary>
        protected virtual GeomOperationTypes UpdateInPlace()
            {
            // Reached only when a subclass returns true from CanUpdateInPlace without overriding
            // this method.
            throw new NotSupportedException();
            }

        /// <summary>
        /// This function will be called by our test harnesses to update the results of a command, so that our regressions will be proper.
        /// </summary>
        public void Update()
            {
            if (m_skipUpdate) return;

            // A change logger is attached before updating so the in-place or redo edits are
            // recorded on the control mesh.
            if (SubDExec != null && SubDExec.ControlMesh.ChangeLogger == null)
                SubDExec.ControlMesh.ChangeLogger = new IwPolyBrep.IwPolyBrepChangeLogger();

            if (this.CanUpdateInPlace())
                {
                GeomOperationTypes operationResults = this.UpdateInPlace();
                if(SubDExec != null)
                    SubDExec.OnMeshModified(operationResults);
                else if(SketchExec != null)
                    {
                    // If the sketch curves fail to rebuild, the last command is undone and the
                    // exception is swallowed, so the preview falls back to the earlier state.
                    try
                        {
                        SketchExec.Sketch.UpdateCurves(false);
                        SketchExec.OnMeshModified(operationResults);
                        } catch{SketchExec.Undo(CommandStack.StackChangeType.MoveBack);}
                    }
                else if(BrepExec != null)
                    BrepExec.OnMeshModified(GeomOperationTypes.All);
                else if(MeshExec != null)
                    MeshExec.OnMeshModified(GeomOperationTypes.All);
                }
            else // we didn't decide to work on this.Executive.DesignModel directly, so call undo/execute
                {
                if(SubDExec != null)
                    {
                    // Sub-D uses the Update change type for both steps, unlike the other
                    // executives, which use MoveBack and MoveForward and so move through the
                    // ordinary undo stack.
                    SubDExec.Undo(CommandStack.StackChangeType.Update);
                    SubDExec.Redo(CommandStack.StackChangeType.Update);
                    SubDExec.OnMeshModified(GeomOperationTypes.ForceFullUpdate);
                    }
                else if(SketchExec != null)
                    {
                    SketchExec.Undo(CommandStack.StackChangeType.MoveBack);
                    SketchExec.Redo(CommandStack.StackChangeType.MoveForward);
                    SketchExec.Sketch.UpdateCurves(false);
                    SketchExec.OnMeshModified(GeomOperationTypes.ForceFullUpdate);
                    }
                else if(MeshExec != null)
                    {
                    MeshExec.Undo(CommandStack.StackChangeType.MoveBack);
                    MeshExec.Redo(CommandStack.StackChangeType.MoveForward);
                    MeshExec.OnMeshModified(GeomOperationTypes.All);
                    }
                else if(AbsExec != null)
                    {
                    AbsExec.Undo(CommandStack.StackChangeType.MoveBack);
                    AbsExec.Redo(CommandStack.StackChangeType.MoveForward);
                    AbsExec.OnMeshModified(GeomOperationTypes.All);
                    }

                }
            }
        }
    }
