/*
 * Edits a sketch distance dimension, accepting only dimensions whose IsDistanceDimension returns
 * true. BeginMode creates an EditSketchDistanceDimensionCmd if needed, attaches MyOnPropertyChange
 * so every property change executes the command, and then shows and sends the command.
 * OnCommandPropChange copies the Distance, in units, into the sketch dimension, invalidates the
 * geometry and repaints. EndMode detaches MyOnPropertyChange before the base disposes and clears
 * the command.
 */
namespace Teltazo.AvaloniaUI
{
    using System;
    using System.ComponentModel;
    using Teltazo.VPGATopLevelObjects;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Sketch;
    using Teltazo.SubCommands;

    /// <summary> The cmd mode to edit a sketch Distance dimension</summary>
    public class VPGAEditSketchDistanceDimensionCmdMode : AbstractSketchInteractiveOperationCmdMode
    {
        /// <summary>
        /// Set by StartCommandModeWithSubObject; BeginMode uses its UniqueGUID to create the
        /// command.
        /// </summary>
        private IwSketchDimension dimensionToEdit;

        public override void StartCommandModeWithSubObject(IwListNode dimension)
        {
            if(dimension is not IwSketchDimension dim || !dim.IsDistanceDimension())
            {
                IwAssert.Fails();
                return;
            }
            dimensionToEdit = dim;
            SketchObject.CommandModeManager.PushCommandMode<VPGAEditSketchDistanceDimensionCmdMode>();
        }
        
        /// <summary> Has command focus lock. </summary>
        /// <returns>  True if it succeeds, false if it fails. </returns>
        public override bool HasCommandFocusLocked()
        {
            return true;
        }

        /// <summary> True if this object is sticky command. </summary>
        /// <returns> True if sticky.</returns>
        public override bool IsStickyCommand()
        {
            return true;
        }

        /// <summary> Accepts this. All changes are final </summary>
        public override void Accept()
        {
            CmdModeManager.PopCommandMode(false);
            Global.RepaintAllViews();
        }

        private EditSketchDistanceDimensionCmd EditSketchDistanceDimensionCmd
        {
            get { return (CurrentCommand as EditSketchDistanceDimensionCmd); }
            set { CurrentCommand = value; }
        }

        /// <summary>
        /// Forwards to the command, so it needs CurrentCommand to be an
        /// EditSketchDistanceDimensionCmd.
        /// </summary>
        public Guid DimensionID
        {
            get { return EditSketchDistanceDimensionCmd.DimensionID; }
            set { EditSketchDistanceDimensionCmd.DimensionID = value; }
        }

        public VPGAEditSketchDistanceDimensionCmdMode() { }

        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if(EditSketchDistanceDimensionCmd is null) return;
            if (PropertyChangeNotificationTurnedOff) return;
            // Only Distance changes with a bound, non-empty id reach the sketch.
            if (propChangeArg.PropertyName == nameof(EditSketchDistanceDimensionCmd.Distance) && DimensionID != Guid.Empty)  
            {
                var dim = SketchExec.Sketch.GetDimensionFromGuid(DimensionID);
                // DistanceInUnits becomes the dimension's value.
                dim.Value = EditSketchDistanceDimensionCmd.Distance.DistanceInUnits;
                GeomObject.Invalidate(ValidationTypes.MeshGraphics | 
                                      ValidationTypes.AllGraphics |
                                      ValidationTypes.Geometry | 
                                      ValidationTypes.Geometry | 
                                      ValidationTypes.AllGraphics | 
                                      ValidationTypes.Geometry | 
                                      ValidationTypes.SilhouetteCurvesGraphics); 
                GeomObject.Invalidate(ValidationTypes.Geometry); 
                Global.RepaintAllViews(); 
            }
        }
        
        public override string ToString()
        {
            return $"Edit Dimension:\n   ConstraintType or modify the sketch dimension value.\n    Right Click to end";
        }

        /// <summary>
        /// Executes the command on any property change, and does not check
        /// PropertyChangeNotificationTurnedOff.
        /// </summary>
        public void MyOnPropertyChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            CurrentCommand.PublicExecuteInternal();
        }
        
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            if (CurrentCommand is null)
            {
                CurrentCommand = new EditSketchDistanceDimensionCmd(SketchExec, dimensionToEdit.UniqueGUID);
            }

            // Added on top of the OnCommandPropChange subscription from the CurrentCommand setter,
            // which was attached first. Handlers run in subscription order, so a Distance change
            // updates the sketch dimension before the command executes.
            CurrentCommand.PropertyChanged += new PropertyChangedEventHandler(MyOnPropertyChange);
            GlobalCore.UICallback.SetPropertyGridObject(CurrentCommand);
            CurrentCommand.Send();
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // Removing a newly created delegate works because delegates compare equal by target
            // and method. This line runs before base.EndMode disposes and clears CurrentCommand,
            // and it needs CurrentCommand to be non-null.
            CurrentCommand.PropertyChanged -= new PropertyChangedEventHandler(MyOnPropertyChange);

            base.EndMode(cancelCommand);

            GlobalCore.UICallback.SetPropertyGridObject(GlobalCore.UICallback.GetEditingObject() as VPGASketchObject);
            if (CurrentCommand is not null)
            {
                CurrentCommand.Dispose();
                CurrentCommand = null;
            }
        }
    }
}
