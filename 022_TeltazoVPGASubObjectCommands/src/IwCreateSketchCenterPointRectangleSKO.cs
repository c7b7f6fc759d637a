/*
 * Adds an axis-aligned rectangle to a sketch from a centre and one corner. The corner is mirrored
 * through the centre to give the other three corners, four line edges join the corners, and three
 * constraints keep the shape rectangular. The centre contributes only a position and never becomes
 * a vertex, while the corner reuses an existing vertex when its ID is valid. Like the other sketch
 * commands, execution snapshots the sketch for undo first and adds nothing when a construction
 * curve is present.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{

    [Serializable]
    public class IwCreateSketchCenterPointRectangleSKO : IwSketchingOperation
    {

        /// <summary>
        /// This field is not serialized, so after deserialization it holds the type's default until
        /// assigned. It becomes the class type of all four edges.
        /// </summary>
        [NonSerialized]
        public IwSKCClassType edgeClassType;
        private int m_centerID;
        private int m_cornerID;
        private IwVector3d m_centerPoint;
        private IwVector3d m_cornerPoint;

        public IwCreateSketchCenterPointRectangleSKO(int centerID, int cornerID, IwVector3d centerPoint, IwVector3d cornerPoint)
        {
            m_centerID = centerID;
            m_cornerID = cornerID;
            m_centerPoint = centerPoint;
            m_cornerPoint = cornerPoint;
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

                IwSketchVertex corner = null;
                IwVector3d center;

                // Only the matched vertex's position is read, so the rectangle is not connected to
                // that vertex.
                if (m_centerID > 0 && !(sketch.GetVertexFromID(m_centerID) is null))
                {
                    center = sketch.GetVertexFromID(m_centerID).Point;
                }
                else
                {
                    center = m_centerPoint;
                }

                // A corner with a valid ID is reused as the top-right vertex, so the rectangle
                // attaches to it.
                if (m_cornerID > 0 && !(sketch.GetVertexFromID(m_cornerID) is null))
                {
                    corner = sketch.GetVertexFromID(m_cornerID);
                }
                else
                {
                    corner = new IwSketchVertex(sketch, m_cornerPoint);
                }


                // The half-width and half-height come from the corner's offset from the centre.
                // For example, centre (1,1) and corner (4,3) give x = 3 and y = 2, so the corners
                // are (-2,-1), (4,-1), (-2,3) and (4,3). Negative offsets only swap which corner
                // each name refers to.
                double x = corner.Point.x - center.x;
                double y = corner.Point.y - center.y;

                IwVector3d bottomLeft = center + new IwVector3d(-x, -y, 0);
                IwVector3d bootomRight = center + new IwVector3d(x, -y, 0);
                IwVector3d topLeft = center + new IwVector3d(-x, y, 0);
                IwVector3d topRight = center + new IwVector3d(x, y, 0);

                // Only three new vertices are made; the top-right corner is the corner vertex
                // itself rather than a new vertex at topRight.
                IwSketchVertex sketchTopLeft = new IwSketchVertex(sketch, topLeft);
                IwSketchVertex sketchTopRight = corner;
                IwSketchVertex sketchLeft = new IwSketchVertex(sketch, bottomLeft);
                IwSketchVertex sketchBottomRight = new IwSketchVertex(sketch, bootomRight);

                // Edge1 runs along the bottom, edge3 down the left, edge2 along the top and edge4
                // down the right, and the constraints below use these names.
                edge1.AddSketchPoint(sketchLeft);
                edge1.AddSketchPoint(sketchBottomRight);
                edge3.AddSketchPoint(sketchTopLeft);
                edge3.AddSketchPoint(sketchLeft);
                edge2.AddSketchPoint(sketchTopLeft);
                edge2.AddSketchPoint(sketchTopRight);
                edge4.AddSketchPoint(sketchTopRight);
                edge4.AddSketchPoint(sketchBottomRight);

                // edge2 is perpendicular to edge3 and parallel to edge1, and edge3 is parallel to
                // edge4; the edge ends are shared vertices, so the loop stays closed.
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
