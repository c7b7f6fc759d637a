/*
 * Adds one INTERPOLATING_NURBS_CURVE edge to a sketch as an undoable command. Its vertices come
 * from stored positions in order, and its numeric data comes from the arrays passed to the
 * constructor. ExecuteCommandInternal snapshots the sketch to the undo stream while MemStream is
 * null and builds nothing when the sketch has a construction curve. Undo hands the sketch to
 * UpdateSketchFromUndoStream.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchInterpolatingNurbsSKO : IwSketchingOperation
    {
        /// <summary>
        /// Supplies the new edge's class type. Being NonSerialized, it is dropped when the command
        /// is serialized, so after deserialization it holds the enum's default value.
        /// </summary>
        [NonSerialized]
        public IwSKCClassType edgeClassType;
        private IwTArray<int> m_intData;
        private IwTArray<double> m_doubleData;
        private IwTArray<int> m_vertexIDs = new IwTArray<int>();
        private IwTArray<IwVector3d> m_vertexPoints = new IwTArray<IwVector3d>();

        public IwCreateSketchInterpolatingNurbsSKO(IwTArray<int> vertexIDs, IwTArray<IwVector3d> vertexPoints, IwTArray<int> intData, IwTArray<double> doubleData)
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

                IwSketchEdge edge = new IwSketchEdge(IwSketchEdgeType.INTERPOLATING_NURBS_CURVE, this.edgeClassType, sketch);

                // Positions turn into vertices through GetOrCreateSketchVertexAtPoint, and the
                // second loop adds them to the edge in that same order. An empty m_vertexPoints
                // leaves the edge with no points.
                for (int i = 0; i < this.m_vertexPoints.Size; i++)
                {
                    vertexArray.Add(sketch.GetOrCreateSketchVertexAtPoint(this.m_vertexPoints[i]));
                }

                for (int j = 0; j < vertexArray.Size; j++)
                {
                    edge.AddSketchPoint(vertexArray[j]);
                }

                // The reset comes first so the edge holds only m_intData and m_doubleData.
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
