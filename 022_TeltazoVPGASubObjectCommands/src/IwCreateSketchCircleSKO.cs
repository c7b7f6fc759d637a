/*
 * Adds a circle edge to a sketch as an undoable command, defined by a center vertex and a radius
 * vertex. ExecuteCommandInternal first writes the sketch to the undo stream while MemStream is
 * null. Then, only when the sketch has no construction curve, it takes each vertex from the sketch
 * by ID or builds a new one from the stored point. Undo passes the sketch to
 * UpdateSketchFromUndoStream, and Update does nothing.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchCircleSKO : IwSketchingOperation
    {
        [NonSerialized]
        public IwSKCClassType edgeClassType;

        private int m_centerID;
        private int m_radiusID;

        private IwVector3d m_centerPoint;
        private IwVector3d m_radiusPoint;

        public IwCreateSketchCircleSKO(int centerID, int radiusID, IwVector3d centerPoint, IwVector3d radiusPoint)
        {
            this.m_centerID = centerID;
            this.m_radiusID = radiusID;
            this.m_centerPoint = centerPoint;
            this.m_radiusPoint = radiusPoint;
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
                IwSketchEdge edge = new IwSketchEdge(IwSketchEdgeType.CIRCLE, IwSKCClassType.NORMAL, sketch);
                 IwSketchVertex center, radius;
                center = radius = null;

                // An ID is reused only in the range 1 to NumberOfPoints - 1. With 5 points, ID 4
                // takes the existing vertex, while 0, a negative ID or 5 builds a new vertex at
                // m_centerPoint.
                if (this.m_centerID > 0 && this.m_centerID < sketch.NumberOfPoints)
                {
                    center = sketch.GetVertexFromID(this.m_centerID);
                }
                else
                {
                    center = new IwSketchVertex(sketch, this.m_centerPoint);
                }

                if (this.m_radiusID > 0 && this.m_radiusID < sketch.NumberOfPoints)
                {
                    radius = sketch.GetVertexFromID(this.m_radiusID);
                }
                else
                {
                    radius = new IwSketchVertex(sketch, this.m_radiusPoint);
                }

                edge.AddSketchPoint(center);
                edge.AddSketchPoint(radius);

                // On this path intData and doubleData are still the empty arrays created above,
                // because they take construction-curve data only when a curve exists. The edge's
                // numeric data is therefore reset to empty.
                edge.LongData.ReSet();
                edge.LongData.Append(intData);
                edge.DoubleData.ReSet();
                edge.DoubleData.Append(doubleData);
            }

            // Success is returned on every path, including when a construction curve stops the
            // edge from being built.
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
