/*
 * Adds an axis-aligned rectangle to a sketch from two opposite corners. Start and end become the
 * bottom-left and top-right vertices, and the other two corners are derived from their x and y
 * differences. Four line edges and three constraints then form the rectangle. Both given corners
 * reuse existing vertices when their IDs are valid. Execution snapshots the sketch for undo first
 * and adds nothing when the sketch has a construction curve, and Undo restores the snapshot.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{

    [Serializable]
    public class IwCreateSketchCornerRectangleSKO : IwSketchingOperation
    {

        /// <summary>
        /// This field is not serialized, so after deserialization it holds the type's default until
        /// assigned. All four edges use it as their class type.
        /// </summary>
        [NonSerialized]
        public IwSKCClassType edgeClassType;
        private int m_startID;
        private int m_endID;
        private IwVector3d m_startPoint;
        private IwVector3d m_endPoint;

        public IwCreateSketchCornerRectangleSKO(int startID, int endID, IwVector3d startPoint, IwVector3d endPoint)
        {
            m_startID = startID;
            m_endID = endID;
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
                IwSketchEdge edge3 = new IwSketchEdge(IwSketchEdgeType.LINE, edgeClassType, sketch);
                IwSketchEdge edge4 = new IwSketchEdge(IwSketchEdgeType.LINE, edgeClassType, sketch);

                IwSketchVertex start = null;
                IwSketchVertex end = null;

                // Valid IDs reuse existing vertices, which then become corners of the rectangle;
                // otherwise new vertices are made at the stored points.
                if (m_startID > 0 && !(sketch.GetVertexFromID(m_startID) is null))
                {
                    start = sketch.GetVertexFromID(m_startID);
                }
                else
                {
                    start = new IwSketchVertex(sketch, m_startPoint);
                }

                if (m_endID > 0 && !(sketch.GetVertexFromID(m_endID) is null))
                {
                    end = sketch.GetVertexFromID(m_endID);
                }
                else
                {
                    end = new IwSketchVertex(sketch, m_endPoint);
                }

                //Assumed Straight Cardinal

                double width = end.Point.x - start.Point.x;
                // For example, start (1,1) and end (4,3) give width 3 and height 2, so
                // bottom-right is (4,1) and top-left is (1,3). An end to the left of or below the
                // start gives negative values, and the same rectangle results with its corner
                // names swapped.
                double height = end.Point.y - start.Point.y;

                // The two new corners take the start's z, while the top-right corner keeps the end
                // vertex's own position.
                IwVector3d bottomLeft = start.Point;
                IwVector3d bottomRight = bottomLeft + new IwVector3d(width, 0, 0);
                IwVector3d topLeft = bottomLeft + new IwVector3d(0, height, 0);
                IwVector3d topRight = end.Point;

                IwSketchVertex sketchTopLeft = new IwSketchVertex(sketch, topLeft);
                IwSketchVertex sketchTopRight = end;
                IwSketchVertex sketchLeft = start;
                IwSketchVertex sketchBottomRight = new IwSketchVertex(sketch, bottomRight);

                // Edge1 is the bottom, edge3 the left, edge2 the top and edge4 the right. Adjacent
                // edges share vertex objects, which closes the loop.
                edge1.AddSketchPoint(sketchLeft);
                edge1.AddSketchPoint(sketchBottomRight);
                edge3.AddSketchPoint(sketchTopLeft);
                edge3.AddSketchPoint(sketchLeft);
                edge2.AddSketchPoint(sketchTopLeft);
                edge2.AddSketchPoint(sketchTopRight);
                edge4.AddSketchPoint(sketchTopRight);
                edge4.AddSketchPoint(sketchBottomRight);

                // The top is held perpendicular to the left side and parallel to the bottom, and
                // the left is held parallel to the right; together these keep all four angles
                // square.
                IwSketchConstraint con1 = new IwSketchConstraint(IwConstraintType.PERPENDICULAR, sketch, edge2, edge3);
                IwSketchConstraint con2 = new IwSketchConstraint(IwConstraintType.PARALLEL_TO, sketch, edge2, edge1);
                IwSketchConstraint con3 = new IwSketchConstraint(IwConstraintType.PARALLEL_TO, sketch, edge3, edge4);

            }

            // Success is returned whether or not a rectangle was added.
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
