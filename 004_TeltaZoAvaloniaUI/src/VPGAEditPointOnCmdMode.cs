/*
 * Edits a sketch Point On constraint, which places a vertex on an edge at a curve parameter.
 * StartCommandModeWithSubObject records the constraint and pushes this mode type. BeginMode builds
 * an EditSketchPointOnConstraintCmd for it, seeds CurveParameter from the vertex's closest point
 * on the edge, and sends it. Later changes to CurveParameter or FixedParameter are written back
 * into the constraint and move the vertex onto the curve at the new parameter. Accept pops the
 * mode, and EndMode disposes the command.
 */
namespace Teltazo.AvaloniaUI
{
    using System;
    using System.ComponentModel;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Sketch;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SubCommands;
    using Teltazo.VPGATopLevelObjects;

    /// <summary> Command mode in which a pre-existing Point On constraint is edited.</summary>
    public class VPGAEditPointOnCmdMode : AbstractSketchInteractiveOperationCmdMode
    {
        /// <summary>
        /// Set by StartCommandModeWithSubObject; BeginMode reads its UniqueGUID, so it must be set
        /// before BeginMode creates the command.
        /// </summary>
        private IwSketchConstraint constraintToEdit;

        /// <summary>
        /// Only PointOn or PointOnLine constraints are accepted; anything else asserts and pushes no
        /// mode.
        /// </summary>
        public override void StartCommandModeWithSubObject(IwListNode dimension)
        {
            if (dimension is not IwSketchConstraint cons 
                || (cons.ConstraintType != IwConstraintType.PointOn && cons.ConstraintType != IwConstraintType.PointOnLine))
            {
                IwAssert.Fails();
                return;
            }

            constraintToEdit = cons;
            SketchObject.CommandModeManager.PushCommandMode<VPGAEditPointOnCmdMode>();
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

        /// <summary> Accepts this.  </summary>
        public override void Accept()
        {
            CmdModeManager.PopCommandMode(false);
            Global.RepaintAllViews();
        }

        private EditSketchPointOnConstraintCmd EditSketchDPointOnConstraint
        {
            get { return (CurrentCommand as EditSketchPointOnConstraintCmd); }
            set { CurrentCommand = value; }
        }

        /// <summary>
        /// Forwards to the command, so it needs CurrentCommand to be an
        /// EditSketchPointOnConstraintCmd.
        /// </summary>
        public Guid ConstraintID
        {
            get { return EditSketchDPointOnConstraint.ConstraintID; }
            set { EditSketchDPointOnConstraint.ConstraintID = value; }
        }

        public VPGAEditPointOnCmdMode() { }

        /// <summary>
        /// Replaces the base handler entirely, so UpdateCommandIfInvalid and the sketch
        /// invalidation in the base are not run.
        /// </summary>
        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if(EditSketchDPointOnConstraint is null) return;
            if (PropertyChangeNotificationTurnedOff) return;

            if (propChangeArg.PropertyName == nameof(EditSketchDPointOnConstraint.CurveParameter) || propChangeArg.PropertyName == nameof(EditSketchDPointOnConstraint.FixedParameter))
            {
                // An empty id means no constraint is bound, and nothing is written.
                if (ConstraintID != Guid.Empty)
                {
                    var pointOnCons = SketchExec.Sketch.GetConstraintFromGuid(ConstraintID);
                    pointOnCons.Value = EditSketchDPointOnConstraint.CurveParameter;
                    pointOnCons.ValueIsConstant = EditSketchDPointOnConstraint.FixedParameter;

                    var edge = pointOnCons.Edges[0];
                    if (edge.IsCircleOrArc)
                    {
                        // For a circle or arc the stored Value is the parameter divided by 2π,
                        // e.g. a parameter of π stores 0.5; other edges store the parameter
                        // unchanged.
                        pointOnCons.Value = EditSketchDPointOnConstraint.CurveParameter / Math.PI / 2.0;
                    }
                    var vert = pointOnCons.Vertices[0];
                    var curve = edge.Curve;
                    IwVector3d point = vert.Point;
                    // The vertex's point is evaluated on the edge's curve at the unscaled
                    // CurveParameter and written back, so the vertex follows the new parameter.
                    curve.EvaluateSTEP(EditSketchDPointOnConstraint.CurveParameter, 0, true, ref point);
                    vert.Point = point;
                    GeomObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.Geometry);
                    
                    Global.RepaintAllViews();
                }
            }
        }

        public override string ToString()
        {
            return $"Edit Point ON:\n   Modify the Parameter or Fix the Parameter.\n    Right Click to end";
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // The command is built only once; if one already exists, BeginMode does nothing,
            // including no Send.
            if (CurrentCommand is null)
            {
                var cmdParam = new EditSketchPointOnConstraintCmd(SketchExec, constraintToEdit.UniqueGUID);

                // Assigned before ConstraintID is read, because that property reads its value from
                // this command.
                CurrentCommand = cmdParam;

                var pointOnCons = SketchExec.Sketch.GetConstraintFromGuid(ConstraintID);
                // Needs exactly one edge and one vertex; otherwise it asserts and the command
                // keeps its default parameters.
                if (pointOnCons.Edges.Size == 1 && pointOnCons.Vertices.Size == 1)
                {
                    var edge = pointOnCons.Edges[0];
                    var vert = pointOnCons.Vertices[0];
                    var curve = edge.Curve;

                    var pt = vert.Point; var ptOnCurve = new IwVector3d();
                    // t is the edge parameter closest to the vertex; the constraint stores it raw,
                    // while the command shows it snapped and truncated.
                    var t = edge.ClosestPoint(pt, out ptOnCurve);
                    pointOnCons.Value = t;
                    cmdParam.CurveParameter = IwMath.SnapAndTruncate(t);
                    cmdParam.FixedParameter = pointOnCons.ValueIsConstant;
                }
                else
                {
                    IwAssert.Fails("Invalid Constraint");
                }

                GlobalCore.UICallback.SetPropertyGridObject(CurrentCommand);
                CurrentCommand.Send();
            }
        }

        public override void EndMode(bool cancelCommand = false)
        {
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
