/*
 * Adds a parabola edge to a sketch as an undoable command, defined by four vertices: focus,
 * vertex, left and right. ExecuteCommandInternal writes the sketch to the undo stream while
 * MemStream is null. Then, if the sketch has no construction curve, it resolves each ID to an
 * existing vertex or builds one from its stored point, and adds all four to the edge. Undo passes
 * the sketch to UpdateSketchFromUndoStream, and Update does nothing.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchParabolaSKO : IwSketchingOperation
    {
        [NonSerialized]
        public IwSKCClassType edgeClassType;

        /// <summary>
        /// m_focusID pairs with m_originPoint, while the other three IDs pair with the point of
        /// matching name.
        /// </summary>
        private int m_focusID;
        private int m_vertexID;
        private int m_leftID;
        private int m_rightID;

        private IwVector3d m_originPoint;
        private IwVector3d m_vertexPoint;
        private IwVector3d m_leftPoint;
        private IwVector3d m_rightPoint;

        public IwCreateSketchParabolaSKO(int focusID, int vertexID, int leftID, int rightID, IwVector3d originPoint, IwVector3d vertexPoint, IwVector3d leftPoint, IwVector3d rightPoint)
        {
            this.m_focusID = focusID;
            this.m_vertexID = vertexID;
            this.m_leftID = leftID;
            this.m_rightID = rightID;
            this.m_originPoint = originPoint;
            this.m_vertexPoint = vertexPoint;
            this.m_leftPoint = leftPoint;
            this.m_rightPoint = rightPoint;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            // The snapshot is written only while MemStream is null, so a run that already has a
            // stream leaves that stream in place for Undo.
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
                IwSketchEdge edge = new IwSketchEdge(IwSketchEdgeType.PARABOLA, IwSKCClassType.NORMAL, sketch);
                IwSketchVertex focus, vertex, left, right;
                focus = vertex = left = right = null;

                // An ID from 1 to NumberOfPoints - 1 reuses that vertex. With 6 points, ID 5 is
                // reused, but 0 or 6 builds a new focus vertex from m_originPoint. The three
                // checks below follow the same range rule.
                if (this.m_focusID > 0 && this.m_focusID < sketch.NumberOfPoints)
                {
                    focus = sketch.GetVertexFromID(this.m_focusID);
                }
                else
                {
                    focus = new IwSketchVertex(sketch, this.m_originPoint);
                }

                if (this.m_vertexID > 0 && this.m_vertexID < sketch.NumberOfPoints)
                {
                    vertex = sketch.GetVertexFromID(this.m_vertexID);
                }
                else
                {
                    vertex = new IwSketchVertex(sketch, this.m_vertexPoint);
                }

                if (this.m_leftID > 0 && this.m_leftID < sketch.NumberOfPoints)
                {
                    left = sketch.GetVertexFromID(this.m_leftID);
                }
                else
                {
                    left = new IwSketchVertex(sketch, this.m_leftPoint);
                }

                if (this.m_rightID > 0 && this.m_rightID < sketch.NumberOfPoints)
                {
                    right = sketch.GetVertexFromID(this.m_rightID);
                }
                else
                {
                    right = new IwSketchVertex(sketch, this.m_rightPoint);
                }

                // Vertices go on the edge as focus, vertex, left, right, and this order fixes each
                // role's position on the edge.
                edge.AddSketchPoint(focus);
                edge.AddSketchPoint(vertex);
                edge.AddSketchPoint(left);
                edge.AddSketchPoint(right);

                // intData and doubleData are still the empty arrays made above, because they take
                // construction-curve data only when a curve exists. The edge's numeric data is
                // therefore reset to empty.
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
