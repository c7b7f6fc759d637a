/*
 * Moves mesh vertices that carry a surface constraint to points on that surface, given a
 * two-dimensional parameter per vertex. EditSurfaceConstraintCmd holds the parameter and movement
 * dictionaries and does the work. For each vertex in vertexParameters that has a valid
 * BrepConstraintAttribute, it evaluates the constraint surface, records the offset from the
 * current point against the vertex's first edge, and hands all offsets to the executive's snapping
 * routine. EditConeConstraintCmd adds cone dimensions stored as named values and supplies Copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Features.Loft;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Cannot be instantiated; concrete commands such as EditConeConstraintCmd derive from it and
    /// inherit the execution and undo below.
    /// </summary>
    [Serializable]
    public abstract class EditSurfaceConstraintCmd : InteractiveCommand
    {
        [NonSerialized]
        public Dictionary<IwPolyVertex, IwVector3d> vertexMovements = new Dictionary<IwPolyVertex, IwVector3d>();
        [NonSerialized]
        public Dictionary<IwPolyVertex, IwVector2d> vertexParameters = new Dictionary<IwPolyVertex, IwVector2d>();

        protected EditSurfaceConstraintCmd(SubDExecutive executive) : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // Guarded by disposed, so a second call is a no-op; the references are cleared only on
            // explicit disposal.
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
            //new coordinate location on the surface and then get the direction of the
            //vertex movement to cause that move. Add these direction vectors to the
            //edgeMovements dictionary to move the edges to where the vertex was moved
            foreach (IwPolyVertex _polyV in SubDExec.ControlMesh.GetPolyVertices())
            {
                if (vertexParameters.ContainsKey(_polyV))
                {
                    _brepConstraints = _polyV.FindAttribute(BrepConstraintAttribute.CID) as BrepConstraintAttribute;
                    // A missing or invalid constraint attribute leaves that vertex unmoved even if
                    // it has a parameter.
                    if (_brepConstraints != null && _brepConstraints.IsValid())
                    {
                        _brepConstraints.SurfaceConstraint.EvaluatePoint(vertexParameters[_polyV], ref _point);
                        // Example: a current point of (0, 0, 1) and a surface point of (0.5, 0, 1)
                        // give a movement of (0.5, 0, 0).
                        var mvemnt = _point - _polyV.Point;
                        // Add throws if two vertices report the same FirstPolyEdge.
                        edgeMovements.Add(_polyV.FirstPolyEdge, mvemnt);
                    }
                }
            }

            // Called even when nothing was collected, passing an empty dictionary.
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(edgeMovements);

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        /// <summary>
        /// Restores nothing itself; it only asks for a full geometry refresh.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            return GeomOperationTypes.All;
        }

    }

    [Serializable]
    public class EditConeConstraintCmd : EditSurfaceConstraintCmd
    {
        /// <summary>
        /// The cone dimensions are held in the inherited named value store rather than in fields.
        /// </summary>
        public Distance ConeTopRadius
        {
            get { return GetValue<Distance>("ConeTopRadius"); }
            set { SetValue("ConeTopRadius", value, true); }
        }
        public Distance ConeBottomRadius
        {
            get { return GetValue<Distance>("ConeBottomRadius"); }
            set { SetValue("ConeBottomRadius", value, true); }
        }
        public Distance ConeHeight
        {
            get { return GetValue<Distance>("ConeHeight"); }
            set { SetValue("ConeHeight", value, true); }
        }
        public Distance TopHeight
        {
            get { return GetValue<Distance>("TopHeight"); }
            set { SetValue("TopHeight", value, true); }
        }
        public EditConeConstraintCmd(SubDExecutive executive) : base(executive)
        {
        }

        /// <summary>
        /// Copies ConeTopRadius, ConeBottomRadius and ConeHeight onto a command for the same
        /// executive; the copy's vertex dictionaries start empty.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {

            return new EditConeConstraintCmd(SubDExec)
            {
                ConeTopRadius = this.ConeTopRadius,
                ConeBottomRadius = this.ConeBottomRadius,
                ConeHeight = this.ConeHeight
            };
        }

    }
}
