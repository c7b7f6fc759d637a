/*
 * Adds an ellipse edge to a sketch as an undoable command, defined by a center vertex and two
 * radius vertices, one per axis. ExecuteCommandInternal writes the sketch to the undo stream while
 * MemStream is null. When the sketch has no construction curve, it resolves each of the three IDs
 * to an existing vertex or builds one from the matching stored point, then puts them on the edge.
 * Undo passes the sketch to UpdateSketchFromUndoStream, and Update does nothing.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchEllipseSKO : IwSketchingOperation
    {
        [NonSerialized]
        public IwSKCClassType edgeClassType;

        /// <summary>
        /// Each ID pairs with the point field of the same name below. The point is used only when
        /// the ID falls outside the sketch's range.
        /// </summary>
        private int m_centerID;
        private int m_xRadiusID;
        private int m_yRadiusID;

        private IwVector3d m_centerPoint;
        private IwVector3d m_xRadiusPoint;
        private IwVector3d m_yRadiusPoint;

        public IwCreateSketchEllipseSKO(int centerID, int xRadiusID, int yRadiusID, IwVector3d centerPoint, IwVector3d xRadiusPoint, IwVector3d yRadiusPoint)
        {
            this.m_centerID = centerID;
            this.m_xRadiusID = xRadiusID;
            this.m_yRadiusID = yRadiusID;
            this.m_centerPoint = centerPoint;
            this.m_xRadiusPoint = xRadiusPoint;
            this.m_yRadiusPoint = yRadiusPoint;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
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
                IwSketchEdge edge = new IwSketchEdge(IwSketchEdgeType.ELLIPSE, IwSKCClassType.NORMAL, sketch);
                IwSketchVertex center, xRadius, yRadius;
                center = xRadius = yRadius = null;

                // An ID counts only from 1 to NumberOfPoints - 1. With 4 points, ID 3 reuses that
                // vertex, but 0 or 4 creates a new vertex at m_centerPoint. The x and y checks
                // below apply the same rule.
                if (this.m_centerID > 0 && this.m_centerID < sketch.NumberOfPoints)
                {
                    center = sketch.GetVertexFromID(this.m_centerID);
                }
                else
                {
                    center = new IwSketchVertex(sketch, this.m_centerPoint);
                }

                if (this.m_xRadiusID > 0 && this.m_xRadiusID < sketch.NumberOfPoints)
                {
                    xRadius = sketch.GetVertexFromID(this.m_xRadiusID);
                }
                else
                {
                    xRadius = new IwSketchVertex(sketch, this.m_xRadiusPoint);
                }

                if (this.m_yRadiusID > 0 && this.m_yRadiusID < sketch.NumberOfPoints)
                {
                    yRadius = sketch.GetVertexFromID(this.m_yRadiusID);
                }
                else
                {
                    yRadius = new IwSketchVertex(sketch, this.m_yRadiusPoint);
                }


                // The order center, xRadius, yRadius fixes each vertex's position on the edge.
                edge.AddSketchPoint(center);
                edge.AddSketchPoint(xRadius);
                edge.AddSketchPoint(yRadius);


                // Here intData and doubleData remain the empty arrays created above, because they
                // take construction-curve data only when a curve exists. Resetting and appending
                // them leaves the edge's numeric data empty.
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
