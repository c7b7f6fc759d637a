/*
 * Adds a straight slot to a sketch: two parallel lines offset from the start-end segment on either
 * side, closed at each end by a circular arc centred on that end point. Parallel and tangency
 * constraints tie the lines to the arcs. The start and end give only positions, so all six
 * vertices are new even when the IDs match existing ones. Execution snapshots the sketch for undo
 * first and adds nothing when a construction curve exists.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{

    [Serializable]
    public class IwCreateSketchStraightSlotSKO : IwSketchingOperation
    {

        /// <summary>
        /// This field is not serialized, so after deserialization it holds the type's default until
        /// assigned. All four edges use it as their class type.
        /// </summary>
        [NonSerialized]
        public IwSKCClassType edgeClassType;

        private int m_startID;
        private int m_endID;
        /// <summary>
        /// This is the offset from the centreline to each line, so the slot is twice this wide and
        /// each end arc has this radius.
        /// </summary>
        private double m_height;

        private IwVector3d m_startPoint;
        private IwVector3d m_endPoint;

        public IwCreateSketchStraightSlotSKO(int startID, int endID, double height, IwVector3d startPoint, IwVector3d endPoint)
        {
            m_startID = startID;
            m_endID = endID;
            m_height = height;
            m_startPoint = startPoint;
            m_endPoint = endPoint;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            // Undo restores the sketch from this snapshot, which is written only while MemStream
            // is null.
            if (MemStream is null)
            {
                WriteSketchToUndoStream(sketch);
            }
            IwTArray<int> consLongStream = new IwTArray<int>();
            IwTArray<double> consDoubleStream = new IwTArray<double>();

            if (!(sketch.GetConstructionCurve() is null))
            {
                consLongStream = sketch.GetConstructionCurve().LongData;
                consDoubleStream = sketch.GetConstructionCurve().DoubleData;
            }

            if ((object)sketch.GetConstructionCurve() is null)
            {
                IwSketchEdge edge1 = new IwSketchEdge(IwSketchEdgeType.LINE, edgeClassType, sketch);
                IwSketchEdge edge2 = new IwSketchEdge(IwSketchEdgeType.LINE, edgeClassType, sketch);
                IwSketchEdge edge3 = new IwSketchEdge(IwSketchEdgeType.CIRCULAR_ARC2D, edgeClassType, sketch);
                IwSketchEdge edge4 = new IwSketchEdge(IwSketchEdgeType.CIRCULAR_ARC2D, edgeClassType, sketch);

                IwVector3d start;
                IwVector3d end;

                // Only the matched vertex's position is read, so the slot is not attached to that
                // vertex.
                if (m_startID > 0 && !(sketch.GetVertexFromID(m_startID) is null))
                {
                    start = sketch.GetVertexFromID(m_startID).Point;
                }
                else
                {
                    start = m_startPoint;
                }

                if (m_endID > 0 && !(sketch.GetVertexFromID(m_endID) is null))
                {
                    end = sketch.GetVertexFromID(m_endID).Point;
                }
                else
                {
                    end = m_endPoint;
                }

                // The perpendicular is taken before direction is unitized. The form (-y, x) turns
                // the segment a quarter turn counterclockwise and keeps its length, so it needs
                // its own unitizing.
                IwVector3d direction = (end - start);
                IwVector3d perpDirection = new IwVector3d(-direction.y, direction.x, 0);

                if (direction.Length() > 1e-12)
                {
                    direction.Unitize();
                }

                // If start and end coincide, the perpendicular stays zero and all six vertices
                // collapse onto that one point.
                if (perpDirection.Length() > 1e-12)
                {
                    perpDirection.Unitize();
                }

                // Left & Right
                IwVector3d leftStart = start + m_height * perpDirection;
                IwVector3d rightStart = end + m_height * perpDirection;
                IwVector3d leftEnd = start - m_height * perpDirection;
                IwVector3d rightEnd = end - m_height * perpDirection;

                // Mids
                IwVector3d leftMid = start;
                IwVector3d rightMid = end;

                // Assign Vertices
                IwSketchVertex sketchLeftStart = new IwSketchVertex(sketch, leftStart);
                IwSketchVertex sketchRightStart = new IwSketchVertex(sketch, rightStart);
                IwSketchVertex sketchLeftEnd = new IwSketchVertex(sketch, leftEnd);
                IwSketchVertex sketchRightEnd = new IwSketchVertex(sketch, rightEnd);
                IwSketchVertex sketchLeftMid = new IwSketchVertex(sketch, leftMid);
                IwSketchVertex sketchRightMid = new IwSketchVertex(sketch, rightMid);

                edge1.AddSketchPoint(sketchLeftStart);
                edge1.AddSketchPoint(sketchRightStart);
                edge2.AddSketchPoint(sketchLeftEnd);
                edge2.AddSketchPoint(sketchRightEnd);
                // Each arc gets end point, centre, end point in the same order the centre-point
                // arc command uses for a CIRCULAR_ARC2D edge. Edge3 goes round the start and edge4
                // round the end.
                edge3.AddSketchPoint(sketchLeftStart);
                edge3.AddSketchPoint(sketchLeftMid);
                edge3.AddSketchPoint(sketchLeftEnd);
                edge4.AddSketchPoint(sketchRightEnd);
                edge4.AddSketchPoint(sketchRightMid);
                edge4.AddSketchPoint(sketchRightStart);

                // Making each line tangent to both arcs keeps the caps smooth where they meet the
                // sides.
                IwSketchConstraint con1 = new IwSketchConstraint(IwConstraintType.PARALLEL_TO, sketch, edge1, edge2);
                IwSketchConstraint con2 = new IwSketchConstraint(IwConstraintType.TANGENTIAL, sketch, edge1, edge3);
                IwSketchConstraint con3 = new IwSketchConstraint(IwConstraintType.TANGENTIAL, sketch, edge2, edge3);
                IwSketchConstraint con4 = new IwSketchConstraint(IwConstraintType.TANGENTIAL, sketch, edge1, edge4);
                IwSketchConstraint con5 = new IwSketchConstraint(IwConstraintType.TANGENTIAL, sketch, edge2, edge4);
            }

            // Success is returned whether or not a slot was added.
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwSketch sketch)
        {
            UpdateSketchFromUndoStream(sketch);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwSketch sketch)
        {
            return IwModelerErrorCodes.Success;
        }

        
    }
}
