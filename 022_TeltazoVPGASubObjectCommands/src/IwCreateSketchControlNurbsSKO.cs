/*
 * Adds one BEZIER_CURVE edge to a sketch as an undoable command. The edge's points are taken in
 * order from stored positions, and its numeric data comes from the arrays given to the
 * constructor. ExecuteCommandInternal snapshots the sketch to the undo stream while MemStream is
 * null and builds nothing if the sketch has a construction curve. Undo passes the sketch to
 * UpdateSketchFromUndoStream.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchControlNurbsSKO : IwSketchingOperation
    {
        /// <summary>
        /// Used as the new edge's class type. Because it is NonSerialized, it is not kept when the
        /// command is serialized, so a deserialized command carries the enum's default value here.
        /// </summary>
        [NonSerialized]
        public IwSKCClassType edgeClassType;
        private IwTArray<int> m_intData;
        private IwTArray<double> m_doubleData;
        private IwTArray<int> m_vertexIDs = new IwTArray<int>();
        private IwTArray<IwVector3d> m_vertexPoints = new IwTArray<IwVector3d>();

        public IwCreateSketchControlNurbsSKO(IwTArray<int> vertexIDs, IwTArray<IwVector3d> vertexPoints, IwTArray<int> intData, IwTArray<double> doubleData)
        {
            this.m_vertexIDs = vertexIDs;
            this.m_vertexPoints = vertexPoints;
            this.m_intData = intData;
            this.m_doubleData = doubleData;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            if (this.MemStream == null)
            {
                base.WriteSketchToUndoStream(sketch);
            }

            if (sketch.GetConstructionCurve() == null)
            {
                IwTArray<IwSketchVertex> vertexArray = new IwTArray<IwSketchVertex>();

                IwSketchEdge edge = new IwSketchEdge(IwSketchEdgeType.BEZIER_CURVE, this.edgeClassType, sketch);

                // Each stored position becomes a vertex through GetOrCreateSketchVertexAtPoint,
                // and the edge receives those vertices in the same order. An empty m_vertexPoints
                // gives an edge with no points.
                for (int i = 0; i < this.m_vertexPoints.Size; i++)
                {
                    vertexArray.Add(sketch.GetOrCreateSketchVertexAtPoint(this.m_vertexPoints[i]));
                }

                for (int j = 0; j < vertexArray.Size; j++)
                {
                    edge.AddSketchPoint(vertexArray[j]);
                }

                // The edge's own data is reset before the constructor's arrays are appended, so it
                // ends up holding only those values.
                edge.LongData.ReSet();
                edge.LongData.Append(this.m_intData);
                edge.DoubleData.ReSet();
                edge.DoubleData.Append(this.m_doubleData);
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
