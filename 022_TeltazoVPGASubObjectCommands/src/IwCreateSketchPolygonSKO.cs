/*
 * Adds a regular polygon to a sketch. The start vertex fixes the radius and the first corner, and
 * the remaining corners come from rotating the start's offset from the centre in equal steps in
 * the XY plane. Line edges join consecutive corners, and a last edge closes the loop. The centre
 * is used only as a position. Execution snapshots the sketch for undo first and adds nothing when
 * a construction curve exists.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{

    [Serializable]
    public class IwCreateSketchPolygonSKO : IwSketchingOperation
    {

        [NonSerialized]
        public IwSKCClassType edgeClassType;
        private int m_centerID;
        private int m_startID;
        private int m_numberOfSides;
        private IwVector3d m_centerPoint;
        private IwVector3d m_startPoint;

        public IwCreateSketchPolygonSKO(int centerID, int startID, int numSides, IwVector3d centerPoint, IwVector3d startPoint)
        {
            m_centerID = centerID;
            m_startID = startID;
            m_numberOfSides = numSides;
            m_centerPoint = centerPoint;
            m_startPoint = startPoint;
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
                IwTArray<IwSketchVertex> pointArray = new IwTArray<IwSketchVertex>();

                IwSketchVertex start = null;
                IwVector3d centerPoint;

                // Only the centre's position is read, and no vertex is created or shared for it.
                if (m_centerID > 0 && !(sketch.GetVertexFromID(m_centerID) is null))
                {
                    centerPoint = sketch.GetVertexFromID(m_centerID).Point;
                }
                else
                {
                    centerPoint = m_centerPoint;
                }

                if (m_startID > 0 && !(sketch.GetVertexFromID(m_startID) is null))
                {
                    start = sketch.GetVertexFromID(m_startID);
                }
                else
                {
                    start = new IwSketchVertex(sketch, m_startPoint);
                }

                // The offset's length is the circumradius. It is unitized only above 1e-12, so a
                // start on the centre leaves a zero direction and every corner lands on the
                // centre.
                IwVector3d dir = start.Point - centerPoint;
                double radius = dir.Length();

                if (radius > 1e-12)
                {
                    dir.Unitize();
                }

                // For example, 4 sides with centre (0,0) and start (2,0) give 90 degrees per side,
                // so the corners after the start are (0,2), (-2,0) and (0,-2). With 0 or 1 sides
                // neither loop runs, and the closing edge joins the start to itself.
                double anglePerSide = 360.0 / m_numberOfSides;
                double angle = 0;

                pointArray.Add(start);

                // This loop runs n - 1 times because the start is already the first corner, and
                // the angles accumulate counterclockwise.
                for (int i = 0; i < m_numberOfSides - 1; i++)
                {
                    angle += anglePerSide;

                    IwVector3d rotatedDir = RotateAroundAxisByDeg2D(dir, angle);

                    IwVector3d newPoint = centerPoint + (rotatedDir * radius);

                    pointArray.Add(new IwSketchVertex(sketch, newPoint));
                }

                // Each pass joins corner i - 1 to corner i, making n - 1 sides; the edge after the
                // loop closes the polygon.
                for (int i = 1; i < m_numberOfSides; i++)
                {
                    IwSketchEdge side = new IwSketchEdge(IwSketchEdgeType.LINE, edgeClassType, sketch);
                    side.AddSketchPoint(pointArray[i - 1]);
                    side.AddSketchPoint(pointArray[i]);
                }

                IwSketchEdge lastSide = new IwSketchEdge(IwSketchEdgeType.LINE, edgeClassType, sketch);
                lastSide.AddSketchPoint(pointArray.LastElement);
                lastSide.AddSketchPoint(pointArray.FirstElement);
                
            }

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Rotates counterclockwise about the z axis with the standard 2D rotation and drops z, so
        /// new corners take the centre's z. For example, (1,0) rotated by 90 degrees gives (0,1) up
        /// to rounding.
        /// </summary>
        private IwVector3d RotateAroundAxisByDeg2D(IwVector3d baseVector, double angleInDegrees)
        {
            double angleInRadians = IwMath.DegreesToRadians(angleInDegrees);

            double x = Math.Cos(angleInRadians) * baseVector.x - Math.Sin(angleInRadians) * baseVector.y;
            double y = Math.Sin(angleInRadians) * baseVector.x + Math.Cos(angleInRadians) * baseVector.y;

            return new IwVector3d(x, y, 0);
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
