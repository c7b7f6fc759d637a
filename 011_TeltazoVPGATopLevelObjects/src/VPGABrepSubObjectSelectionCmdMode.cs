/*
 * Supplies a selection command mode for editing brep geometry that draws no transform gizmo of its
 * own and routes gizmo drags into the base transform pipeline. A drag begins with BeginTransform
 * on its first event and marks MouseButtonHeldOnGizmo, and each later event passes the gizmo's
 * delta and local placement to UpdateCurrentTransform. ForceTransformToObject applies the stored
 * transform field through UpdateTransform, resets that field, calls EndTransform and then
 * invalidates the geometry so it is rebuilt. BeginMode, EndMode, UpdateTransform and EndTransform
 * only defer to the base class.
 */
using System;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using Teltazo.Imaging;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Subclass of VPGASubObjectSelectionCmdMode designed for editing brep geometry
    /// </summary>
    public class VPGABrepSubObjectSelectionCmdMode : VPGASubObjectSelectionCmdMode
    {
        #region Fields
        /// <summary>
        /// Placement passed as both delta and total by ForceTransformToObject; it starts as
        /// identity and is set back to identity after each use.
        /// </summary>
        private IwAxis2Placement transform = IwAxis2Placement.Identity;
        #endregion

        #region Constructor
        public VPGABrepSubObjectSelectionCmdMode()
        {

        }
        #endregion

        #region Inherited props/methods
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            base.BeginMode(workingCommand);
           
        }

        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
           
        }

        /// <summary>
        /// Sets XFormGizmo to null instead of building one, so this mode shows no transform gizmo.
        /// </summary>
        public override void CreateGizmos()
        {
            XFormGizmo = null;
            return;
        }

        
        public override void UpdateCurrentTransform(IwAxis2Placement deltaTransform, IwAxis2Placement scalingOrigin)
        {
            base.UpdateCurrentTransform(deltaTransform, scalingOrigin);

        }
        /// <summary>
        /// Apply a new transform to the objects in the selection.
        /// </summary>
        public override void UpdateTransform(IwAxis2Placement deltaTransform, IwAxis2Placement totalOfDeltaTransforms, IwAxis2Placement instanceOrMirrorTransform)
        {
            base.UpdateTransform(deltaTransform, totalOfDeltaTransforms, instanceOrMirrorTransform);
            return;
        }
        /// <summary>
        /// Update the main status bar with appropriate information.
        /// </summary>
        public override void UpdateRibbonStatusForSelection()
        {
            // The status text comes from the executive rather than from the selected objects, and
            // is sent to the ribbon status area.
            string mainWindowString = Executive.GetStatusString();
            GlobalCore.UICallback.SetRibbonWindowStatus(mainWindowString);
        }


        /// <summary>
        /// Set to false at the start of each gizmo drag in UpdateTransformGizmo.
        /// </summary>
        private bool AutomaticReferenceSurfaceSnapping { get; set; }

        /// <summary>
        /// Set to 2 at the start of each gizmo drag in UpdateTransformGizmo.
        /// </summary>
        private int AutomaticReferenceSurfaceNumberOfRings { get; set; }


        /// <summary>
        /// The gizmo has just been dragged or twisted.  Alter the selection by calling UpdateTransform.
        /// </summary>
        public  override void UpdateTransformGizmo(object node, TransformGizmo gizmo, bool executeTransform)
        {
            // With no selection there is nothing to transform, so the method returns before
            // BeginTransform can run.
            if (Executive.CurrentSelection is null)
                return;

            // When the lock toggle is ManipStaticGizmo, gizmo movement is ignored here and the
            // selection is left untouched.
            if (LockToggle == GizmoLockToggle.ManipStaticGizmo)
                return;

              // first time?
            if (!MouseButtonHeldOnGizmo || executeTransform)
            {
                if(AddGeometryOption)
                    BeginTransform(ValidationTypes.Geometry|ValidationTypes.GraphicAttributes|ValidationTypes.Geometry|ValidationTypes.MeshGraphics|ValidationTypes.Geometry);
                else
                    BeginTransform(ValidationTypes.Geometry|ValidationTypes.GraphicAttributes|ValidationTypes.Geometry|ValidationTypes.MeshGraphics|ValidationTypes.Geometry);
                // While this flag stays set, later drag events skip the block above unless
                // executeTransform is true, so BeginTransform runs once per drag.
                MouseButtonHeldOnGizmo = true;
                AutomaticReferenceSurfaceNumberOfRings = 2;
                AutomaticReferenceSurfaceSnapping = false;

            }
            // The gizmo's delta placement is the change to apply, and its local placement is
            // passed as the origin used for scaling.
            IwAxis2Placement totalXFormFromGizmoModifications = gizmo.DeltaLocalPlacement;
            IwAxis2Placement scalingOrigion = gizmo.LocalPlacement;

            UpdateCurrentTransform(totalXFormFromGizmoModifications,scalingOrigion);
        }



        
		///<inheritdoc/>
		 public override void EndTransform()
         {           
            // Only defers to the base class; ForceTransformToObject relies on this to close the
            // transform it applied.
            base.EndTransform();
         }


		 ///<inheritdoc/>
          public override void ForceTransformToObject()
         {
             // apply the new transform
             UpdateTransform(transform, transform, GeomObject.AbsExecutive.CurrentSelection.FirstObjectTransform);
             // Resetting to identity means a repeated call applies an identity placement instead
             // of applying the same placement twice.
             transform = IwAxis2Placement.Identity;
             EndTransform();
             // Invalidates the geometry, graphic attributes and mesh graphics so the transformed
             // object is rebuilt and redrawn.
             GeomObject.Invalidate(ValidationTypes.Geometry|ValidationTypes.GraphicAttributes|ValidationTypes.Geometry|ValidationTypes.MeshGraphics|ValidationTypes.Geometry);
         }

        /// <summary>
        /// The empty strings act as blank separator lines between groups of help entries.
        /// </summary>
        public override string[] GetCommandModeHelp()
        {
            return new string[]
            {
                String.Empty,
                "Left Click: Selection",
                "Add To Selection: Hold Ctrl",
                "Toggle Selection: Hold Shift",
                "Select All: Ctrl-A",
                "Select Invert: Ctrl-I",
                String.Empty,
                "Right Click: Context Menu"
            };
        }

        #endregion

        #region Overrides
        public override string ToString()
        {
            // string.Format with no arguments returns the literal text unchanged.
            return string.Format("CAD Brep Editing");
        }
        #endregion
    }
}
