/*
 * Edits a sketch angle dimension. StartCommandModeWithSubObject accepts only AngleDimension
 * dimensions, records the one given, and pushes this mode type. BeginMode creates an
 * EditSketchAngleDimensionCmd for it if none exists, shows the command in the property grid and
 * sends it. When the command's AngleDegree changes, the handler copies the angle in degrees into
 * the sketch dimension, invalidates the geometry and repaints. Keyboard entry is labelled "New
 * Angle = " with "Deg" as its unit.
 */
namespace Teltazo.AvaloniaUI
{
    using System;
    using System.ComponentModel;
    using Teltazo.VPGATopLevelObjects;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Sketch;
    using Teltazo.SubCommands;

    /// <summary> The cmd mode to edit a sketch angle dimension</summary>
    public class VPGAEditSketchAngleDimensionCmdMode : AbstractSketchInteractiveOperationCmdMode
    {
        /// <summary>
        /// Set by StartCommandModeWithSubObject; BeginMode uses its UniqueGUID to create the
        /// command.
        /// </summary>
        private IwSketchDimension dimensionToEdit;

        public override void StartCommandModeWithSubObject(IwListNode dimension)
        {
            // Only dimensions whose ConstraintType is AngleDimension are accepted; anything else
            // asserts and pushes no mode.
            if(dimension is not IwSketchDimension dim || dim.ConstraintType != IwConstraintType.AngleDimension)
            { 
                IwAssert.Fails();
                return;
            }
            dimensionToEdit = dim;
            SketchObject.CommandModeManager.PushCommandMode<VPGAEditSketchAngleDimensionCmdMode>();
        }
        
        /// <summary> Has command focus lock. </summary>
        /// <returns>  True if it succeeds, false if it fails. </returns>
        public override bool HasCommandFocusLocked()
        {
            return true;
        }

        /// <summary> True if this object is sticky command. </summary>
        /// <returns>  True if it succeeds, false if it fails. </returns>
        public override bool IsStickyCommand()
        {
            return true;
        }

        private EditSketchAngleDimensionCmd EditSketchAngleDimensionCmd
        {
            get { return (CurrentCommand as EditSketchAngleDimensionCmd); }
            set { CurrentCommand = value; }
        }

        public override string ValueName() => "New Angle = ";
        /// <summary>
        /// A fixed unit label that replaces the model unit abbreviation used by the base.
        /// </summary>
        public override string KeyboardUnitDisplay => "Deg";

        /// <summary>
        /// Forwards to the command, so it needs CurrentCommand to be an
        /// EditSketchAngleDimensionCmd.
        /// </summary>
        public Guid DimensionID
        {
            get { return EditSketchAngleDimensionCmd.DimensionID; }
            set { EditSketchAngleDimensionCmd.DimensionID = value; }
        }

        public VPGAEditSketchAngleDimensionCmdMode() { } 

        /// <summary>
        /// Replaces the base handler; only AngleDegree changes reach the sketch, and other property
        /// changes are ignored.
        /// </summary>
        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if(EditSketchAngleDimensionCmd is null) return;
            if (PropertyChangeNotificationTurnedOff) return;
            if (propChangeArg.PropertyName == nameof(EditSketchAngleDimensionCmd.AngleDegree))  
            {
                var dim = SketchExec.Sketch.GetDimensionFromGuid(DimensionID);
                // The value stored in the dimension is the angle expressed in degrees.
                dim.Value = EditSketchAngleDimensionCmd.AngleDegree.InDegrees();

                GeomObject.Invalidate(ValidationTypes.MeshGraphics | 
                                      ValidationTypes.AllGraphics |
                                      ValidationTypes.Geometry | 
                                      ValidationTypes.Geometry | 
                                      ValidationTypes.AllGraphics | 
                                      ValidationTypes.Geometry | 
                                      ValidationTypes.SilhouetteCurvesGraphics); 
                GeomObject.Invalidate(ValidationTypes.Geometry); 
                Global.RepaintAllViews(); 
                Global.RepaintAllViews(); 
            }
        }
        
        public override string ToString()
        {
            return $"Edit Dimension:\n   ConstraintType or modify the sketch angle dimension value.\n    Right Click to end";
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            if (CurrentCommand is null)
            {
                // An existing command is reused; in either case the command is shown and sent on
                // every BeginMode.
                CurrentCommand = new EditSketchAngleDimensionCmd(SketchExec, dimensionToEdit.UniqueGUID);
            }

            GlobalCore.UICallback.SetPropertyGridObject(CurrentCommand);
            CurrentCommand.Send();
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // The base disposes and clears the command, so the check below only acts when it is
            // still set.
            base.EndMode(cancelCommand);

            GlobalCore.UICallback.SetPropertyGridObject(GlobalCore.UICallback.GetEditingObject() as VPGASketchObject);

            if (CurrentCommand is not null)
            {
                CurrentCommand.Dispose();
                CurrentCommand = null;
            }
        }

        /// <summary> Accepts this. All changes are final </summary>
        public override void Accept()
        {
            CmdModeManager.PopCommandMode(false);
            Global.RepaintAllViews();
        }

    }
}
