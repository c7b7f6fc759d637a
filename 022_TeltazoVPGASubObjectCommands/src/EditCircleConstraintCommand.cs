/*
 * Moves mesh vertices that carry a curve constraint to new positions along that curve. A caller
 * fills vertexParameters with a curve parameter for each vertex to move. ExecuteInternal evaluates
 * each such vertex's constraint curve at that parameter, turns the gap from the vertex's current
 * point into a movement vector keyed by the vertex's first edge, and passes the collected
 * movements to the executive's snapping routine. The radius and tangency values live in the
 * command's named value store and are what Copy carries over; the two vertex dictionaries are
 * marked non-serialized and are not copied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Features.Loft;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class EditCircleConstraintCommand : InteractiveCommand
    {
        public Distance CircleRadius
        {
            get { return GetValue<Distance>("CircleRadius"); }
            set { SetValue("CircleRadius", value, true); }
        }

        public OneOffConstraintType TangencyConstraint
        {
            get { return GetValue<OneOffConstraintType>("TangencyConstraint"); }
            set { SetValue("TangencyConstraint", value, true); }
        }

        public Angle TangencyAngle
        {
            get { return GetValue<Angle>("TangencyAngle"); }
            set { SetValue("TangencyAngle", value, true); }
        }

        [NonSerialized]
        public Dictionary<IwPolyVertex, IwVector3d> vertexMovements = new Dictionary<IwPolyVertex, IwVector3d>();
        /// <summary>
        /// Curve parameter wanted for each vertex; ExecuteInternal moves only vertices that appear
        /// here, so an empty dictionary yields no movement.
        /// </summary>
        [NonSerialized]
        public Dictionary<IwPolyVertex, double> vertexParameters = new Dictionary<IwPolyVertex, double>();


        public EditCircleConstraintCommand(SubDExecutive executive) : base(executive)
        {
            PropertyChanged += new PropertyChangedEventHandler(OnPropertyChange);
        }

        void OnPropertyChange(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// The copy shares the executive and the three stored values, but its vertex dictionaries
        /// start empty.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            return new EditCircleConstraintCommand(SubDExec)
            {
                CircleRadius = this.CircleRadius,
                TangencyConstraint = this.TangencyConstraint,
                TangencyAngle = this.TangencyAngle
            };
        }

        protected override void Dispose(bool disposing)
        {
            // Once disposed is set, repeated calls do nothing; the dictionary references are
            // dropped only on an explicit dispose, and the base class is disposed in both paths.
            if (!disposed)
            {
                if (disposing)
                {
                    if (vertexMovements != null)
                    {
                        vertexMovements = null;
                    }
                    if (vertexParameters != null)
                    {
                        vertexParameters = null;
                    }
                }
                base.Dispose(disposing);
            }
            
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            var edgeMovements = new Dictionary<IwPolyEdge, IwVector3d>();
            BrepConstraintAttribute _brepConstraints;
            IwVector3d _point = new IwVector3d();

            //for each vertex that has changed its parameter value, find its
            //new coordinate location on the curve and then get the direction of the
            //vertex movement to cause that move. Add these direction vectors to the
            //edgeMovements dictionary to move the edges to where the vertex was moved
            foreach (IwPolyVertex _polyV in SubDExec.ControlMesh.GetPolyVertices())
            {
                if (vertexParameters.ContainsKey(_polyV))
                {
                    _brepConstraints = _polyV.FindAttribute(BrepConstraintAttribute.CID) as BrepConstraintAttribute;
                    // Vertices listed in vertexParameters but without a valid
                    // BrepConstraintAttribute are skipped silently.
                    if (_brepConstraints != null && _brepConstraints.IsValid())
                    {
                        _brepConstraints.CurveConstraint.EvaluatePoint(vertexParameters[_polyV], ref _point);
                        // Example: a vertex at (1, 0, 0) and a curve point at (1, 2, 0) give a
                        // movement of (0, 2, 0); _point is reused and overwritten on every
                        // evaluation.
                        var mvemnt = _point - _polyV.Point;
                        // Dictionary.Add throws if another vertex has already added the same first
                        // edge.
                        edgeMovements.Add(_polyV.FirstPolyEdge, mvemnt);
                    }
                }
            }

            // Runs even when no movement was collected, in which case an empty dictionary is
            // passed.
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(edgeMovements);

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        /// <summary>
        /// Reverses nothing here and only reports that all geometry needs refreshing.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            return GeomOperationTypes.All;
        }
    }
}
