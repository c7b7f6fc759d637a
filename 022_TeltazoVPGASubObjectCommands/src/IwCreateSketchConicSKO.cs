/*
 * Adds a conic edge to a sketch as an undoable command, defined by four vertices: start, end, top
 * vertex and shoulder. ExecuteCommandInternal first snapshots the sketch to the undo stream when
 * MemStream is null. Then, only if the sketch has no construction curve, it resolves each of the
 * four IDs to an existing vertex or builds a new one from the matching stored point. Undo passes
 * the sketch to UpdateSketchFromUndoStream, and Update does nothing.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchConicSKO : IwSketchingOperation
    {
        [NonSerialized]
        public IwSKCClassType edgeClassType;

        /// <summary>
        /// Each ID pairs with the point field of the same role below, and that point is used only
        /// when the ID is out of range.
        /// </summary>
        private int m_startID;
        private int m_endID;
        private int m_topVertID;
        private int m_shoulderID;

        private IwVector3d m_startPoint;
        private IwVector3d m_endPoint;
        private IwVector3d m_topVertPoint;
        private IwVector3d m_shoulderPoint;

        public IwCreateSketchConicSKO(int startID, int endID, int topVertID, int shoulderID, IwVector3d startPoint, IwVector3d endPoint, IwVector3d topVertPoint, IwVector3d shoulderPoint)
        {
            this.m_startID = startID;
            this.m_endID = endID;
            this.m_topVertID = topVertID;
            this.m_shoulderID = shoulderID;
            this.m_startPoint = startPoint;
            this.m_endPoint = endPoint;
            this.m_topVertPoint = topVertPoint;
            this.m_shoulderPoint = shoulderPoint;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            // The snapshot is written only while MemStream is null, so a run with a stream already
            // in place leaves that stream as it was for Undo.
            if (this.MemStream == null)
            {
                base.WriteSketchToUndoStream(sketch);
            }

            IwTArray<int> intData = new IwTArray<int>();
            IwTArray<double> doubleData = new IwTArray<double>();

            if (sketch.GetConstructionCurve() != null)
            {
                intData = sketch.GetConstructionCurve().LongData;
                doubleData = sketch.GetConstructionCurve().DoubleData;
            }

            if (sketch.GetConstructionCurve() == null)
            {
                IwSketchEdge edge = new IwSketchEdge(IwSketchEdgeType.CONIC, IwSKCClassType.NORMAL, sketch);
                IwSketchVertex start, end, topVert, shoulder;
                start = end = topVert = shoulder = null;

                // An ID from 1 through NumberOfPoints - 1 reuses that vertex. With NumberOfPoints
                // 3, ID 2 is reused, but 0 or 3 makes a new vertex from m_startPoint. The three
                // checks after this one follow the same rule.
                if (this.m_startID > 0 && this.m_startID < sketch.NumberOfPoints)
                {
                    start = sketch.GetVertexFromID(this.m_startID);
                }
                else
                {
                    start = new IwSketchVertex(sketch, this.m_startPoint);
                }

                if (this.m_endID > 0 && this.m_endID < sketch.NumberOfPoints)
                {
                    end = sketch.GetVertexFromID(this.m_endID);
                }
                else
                {
                    end = new IwSketchVertex(sketch, this.m_endPoint);
                }

                if (this.m_topVertID > 0 && this.m_topVertID < sketch.NumberOfPoints)
                {
                    topVert = sketch.GetVertexFromID(this.m_topVertID);
                }
                else
                {
                    topVert = new IwSketchVertex(sketch, this.m_topVertPoint);
                }

                if (this.m_shoulderID > 0 && this.m_shoulderID < sketch.NumberOfPoints)
                {
                    shoulder = sketch.GetVertexFromID(this.m_shoulderID);
                }
                else
                {
                    shoulder = new IwSketchVertex(sketch, this.m_shoulderPoint);
                }

                // Points go on the edge in the fixed order start, end, top vertex, shoulder, and
                // changing the order changes which position each role takes on the edge.
                edge.AddSketchPoint(start);
                edge.AddSketchPoint(end);
                edge.AddSketchPoint(topVert);
                edge.AddSketchPoint(shoulder);

                // intData and doubleData are still the empty arrays made above, since they take
                // construction-curve data only when a curve exists, so the edge's numeric data
                // ends up empty.
                edge.LongData.ReSet();
                edge.LongData.Append(intData);
                edge.DoubleData.ReSet();
                edge.DoubleData.Append(doubleData);
            }

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwSketch sketch)
        {
            base.UpdateSketchFromUndoStream(sketch);

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwSketch sketch)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
