/*
 * Adds an open chain of LINE edges joining stored positions in order, as an undoable command.
 * Positions are turned into vertices first, then each consecutive pair becomes one edge, so
 * adjacent edges share the vertex between them. ExecuteCommandInternal snapshots the sketch while
 * MemStream is null and builds nothing if the sketch has a construction curve. Undo passes the
 * sketch to UpdateSketchFromUndoStream.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchPolyLineSKO : IwSketchingOperation
    {
        /// <summary>
        /// Sets the class type of every segment. Because it is NonSerialized, a deserialized
        /// command holds the enum's default value here.
        /// </summary>
        [NonSerialized]
        public IwSKCClassType edgeClassType;
        private IwTArray<int> m_intData;
        private IwTArray<double> m_doubleData;
        private IwTArray<int> m_vertexIDs = new IwTArray<int>();
        private IwTArray<IwVector3d> m_vertexPoints = new IwTArray<IwVector3d>();

        public IwCreateSketchPolyLineSKO(IwTArray<int> vertexIDs, IwTArray<IwVector3d> vertexPoints, IwTArray<int> intData, IwTArray<double> doubleData)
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
                IwTArray<IwSketchEdge> edgeArray = new IwTArray<IwSketchEdge>();

                int i = 0;

                for (i = 0; i < this.m_vertexPoints.Size; i++)
                {
                    IwSketchVertex vertex = sketch.GetOrCreateSketchVertexAtPoint(this.m_vertexPoints[i]);
                    vertexArray.Add(vertex);
                }

                // The loop stops at Size - 1, so N positions make N - 1 edges. For example, 4
                // positions give edges 0-1, 1-2 and 2-3, while 0 or 1 positions give none.
                for (int v = 0; v < vertexArray.Size - 1; v++)
                {
                    var edge = new IwSketchEdge(IwSketchEdgeType.LINE, this.edgeClassType, sketch);

                    edge.AddSketchPoint(vertexArray[v]);
                    edge.AddSketchPoint(vertexArray[v + 1]);

                    // Each segment gets its own reset followed by the same m_intData and
                    // m_doubleData, so every segment carries identical numeric data.
                    edge.LongData.ReSet();
                    edge.LongData.Append(this.m_intData);
                    edge.DoubleData.ReSet();
                    edge.DoubleData.Append(this.m_doubleData);

                    edgeArray.Add(edge);
                }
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
