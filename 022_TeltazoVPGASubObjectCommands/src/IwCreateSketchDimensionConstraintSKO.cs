/*
 * Builds a dimension constraint whose kind depends on how many vertex and edge IDs were picked and
 * on the curve types of those edges. Vertex IDs are tested first, then a single edge, then a pair
 * of edges. Each branch fills the edge and vertex lists and sets a constraint type, and these go
 * with Position and m_value into an IwDimensionConstraint. The first run saves the sketch for
 * Undo, and the new constraint's UniqueId is kept so Update can find it and write the absolute
 * Value.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchDimensionConstraintSKO : IwSketchingOperation
    {
        private int m_constraintID;
        private IwTArray<int> m_edgeIDs;
        private IwTArray<int> m_vertIDs;
        private double m_value;
        private IwVector3d m_position;
        /// <summary>
        /// This is read only when one vertex is paired with a circle edge. True gives a radius
        /// dimension on the circle alone, and false gives a point-to-circle distance.
        /// </summary>
        public bool CalculateRadius { get; set; }

        public int ConstraintID { get { return m_constraintID; } }
        public IwTArray<int> EdgeIDs {
            get { return m_edgeIDs; }
            set { m_edgeIDs = value; }
        }

        public IwTArray<int> VertIDs
        {
            get { return m_vertIDs; }
            set { m_vertIDs = value; }
        }

        public double Value {
            get { return m_value; }
            set { m_value = value; }
        }

        /// <summary>
        /// Position becomes the constraint's placement and is also used in the line-distance steps
        /// below.
        /// </summary>
        public IwVector3d Position { get { return m_position; } set { m_position = value; } }

        public IwCreateSketchDimensionConstraintSKO(IwTArray<int> edges, IwTArray<int> verts, double value, IwVector3d position)
        {
            m_edgeIDs = edges;
            m_vertIDs = verts;
            m_value = value;
            m_position = position;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            if (this.MemStream == null)
                WriteSketchToUndoStream(sketch);
            {
                IwDimensionConstraint constraint;
                IwConstraintType type;

                IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
                IwTArray<IwSketchVertex> verts = new IwTArray<IwSketchVertex>();
                double val;
                double distance;
                // Any vertex IDs make this a distance dimension. Edge IDs decide the kind only
                // when no vertex was picked.
                if (m_vertIDs.Size > 0)
                {
                    // distance
                    IwSketchVertex vert = sketch.GetVertexFromID(m_vertIDs[0]);
                    // Two vertices give a point-to-point distance, and the edge list stays empty.
                    if (m_vertIDs.Size == 2)
                    {
                        verts.Add(vert);
                        verts.Add(sketch.GetVertexFromID(m_vertIDs[1]));
                        type = IwConstraintType.k_PointPointDistance;

                        IwVector3d pt0 = vert.Point;
                        IwVector3d pt1 = sketch.GetVertexFromID(m_vertIDs[1]).Point;
                        IwVector3d dist = pt1 - pt0;
                    }
                    else
                    {
                        // With one vertex, or more than two, the first edge ID is read, so
                        // m_edgeIDs must hold at least one entry on this path.
                        IwSketchEdge edge = sketch.GetEdgeFromID(m_edgeIDs[0]);
                        if (edge.CurveType == IwSketchEdgeType.k_Circle)
                        {
                            if (CalculateRadius)
                            {
                                type = IwConstraintType.k_Radius;
                                edges.Add(edge);
                                distance = 0.0;
                            }
                            else
                            {
                                type = IwConstraintType.k_PointCircleDistance;
                                verts.Add(vert);
                                edges.Add(edge);
                            }
                        }
                        else
                        {
                            // Any edge that is not a circle is treated as a line, and the vertex
                            // and edge go to a point-to-line distance.
                            type = IwConstraintType.k_PointLineDistance;
                            verts.Add(vert);
                            edges.Add(edge);
                            // The start-to-end direction is unitized before it is handed to
                            // LineClosestPoint.
                            IwVector3d line = edge.EndPoint - edge.StartPoint;
                            line.Unitize();

                            Double param;
                            IwGeometryUtilities.LineClosestPoint(vert.Point, line, Position, out param);
                            distance = param;

                        }
                    }
                }
                else if (m_edgeIDs.Size == 1)
                {
                    if (sketch.GetEdgeFromID(m_edgeIDs[0]).CurveType == IwSketchEdgeType.k_Line)
                    {
                        type = IwConstraintType.k_PointPointDistance;
                        IwSketchEdge edge = sketch.GetEdgeFromID(m_edgeIDs[0]);
                        // The line's length is expressed as the distance between its first two
                        // sketch vertices.
                        verts.Add(edge.SketchVertices[0]);
                        verts.Add(edge.SketchVertices[1]);
                        IwVector3d line = edge.EndPoint - edge.StartPoint;
                        line.Unitize();
                        IwVector3d closestPoint = IwGeometryUtilities.LineClosestPoint(edge.StartPoint, line, Position);
                        distance = closestPoint.DistanceBetween(Position);

                        IwVector3d diff = Position - closestPoint;
                        // The distance turns negative when Position minus start and Position minus
                        // the closest point share a direction. For example, with start (0,0),
                        // closest point (3,0) and Position (3,4), the distance is 4 and diff is
                        // (0,4). The dot product of (3,4) and (0,4) is 16, which is above 0, so
                        // the distance becomes -4.
                        if((Position - edge.StartPoint).Dot(diff) > 0)
                            distance=-distance;
                    }
                    else
                    {
                        type = IwConstraintType.k_Radius;
                        edges.Add(sketch.GetEdgeFromID(m_edgeIDs[0]));
                        distance = 0.0;
                    }
                }
                else
                {
                    // This branch is reached with no vertices and an edge count other than one. It
                    // reads the first two edge IDs, so two are needed. Two lines give a
                    // line-to-line angle.
                    if (sketch.GetEdgeFromID(m_edgeIDs[0]).CurveType == IwSketchEdgeType.k_Line && sketch.GetEdgeFromID(m_edgeIDs[1]).CurveType == IwSketchEdgeType.k_Line)
                    {
                        type = IwConstraintType.k_LineLineAngle;
                        edges.Add(sketch.GetEdgeFromID(m_edgeIDs[0]));
                        edges.Add(sketch.GetEdgeFromID(m_edgeIDs[1]));
                    }
                    else if (sketch.GetEdgeFromID(m_edgeIDs[0]).CurveType == IwSketchEdgeType.k_Line || sketch.GetEdgeFromID(m_edgeIDs[1]).CurveType == IwSketchEdgeType.k_Line)
                    {
                        type = IwConstraintType.k_LineCircleAngle;
                        edges.Add(sketch.GetEdgeFromID(m_edgeIDs[0]));
                        edges.Add(sketch.GetEdgeFromID(m_edgeIDs[1]));
                    }
                    else
                    {
                        // Neither edge is a line.
                        type = IwConstraintType.k_CircleCircleAngle;
                        edges.Add(sketch.GetEdgeFromID(m_edgeIDs[0]));
                        edges.Add(sketch.GetEdgeFromID(m_edgeIDs[1]));
                    }
                }
                val = m_value;
                // The constraint takes the stored m_value, not the local distance figures computed
                // above.
                constraint = new IwDimensionConstraint(sketch, edges, verts, Position, type, val);
                m_constraintID = constraint.UniqueId;
            }
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwSketch sketch)
        {
            UpdateSketchFromUndoStream(sketch);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwSketch sketch)
        {
            // The absolute value is written, so a Value of -4 sets the constraint to 4.
            sketch.GetConstraintFromID(m_constraintID).Value = Math.Abs(this.Value);
            return IwModelerErrorCodes.Success;
        }
    }
}
