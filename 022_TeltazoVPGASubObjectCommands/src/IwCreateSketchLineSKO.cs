/*
 * Adds a plain line edge to a sketch as an undoable command. The first run saves a snapshot of the
 * sketch to the base class undo stream, then joins a start and an end vertex with a LINE edge.
 * Existing vertices are reused by ID where possible. Undo restores the snapshot, and Update
 * changes nothing.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// A simple curve
    /// </summary>
    [Serializable]
    public class IwCreateSketchLineSKO : IwSketchingOperation
    {
        private int m_startID;
        private int m_endID;
        private IwVector3d m_startPoint, m_endPoint;

        [NonSerialized]
        //used for creation of the command, to avoid re-calculations.
        public IwSKCClassType edgeClassType;

        public IwCreateSketchLineSKO(int startID, int endID, IwVector3d startPoint, IwVector3d endPoint)
            : base()
        {
            m_startID = startID;
            m_endID = endID;
            m_startPoint = startPoint;
            m_endPoint = endPoint;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            // The snapshot is written only while MemStream is null, so a repeated run keeps the
            // state from before the first run rather than overwriting it.
            if (MemStream == null)
                WriteSketchToUndoStream(sketch);
            IwTArray<int> oldLongData = new IwTArray<int>();
            IwTArray<double> oldDoubleData = new IwTArray<double>();
            if (sketch.GetConstructionCurve() != null)
            {
                oldLongData = sketch.GetConstructionCurve().LongData;
                oldDoubleData = sketch.GetConstructionCurve().DoubleData;
            }
            if (sketch.GetConstructionCurve() == null)
            {
                // The edge gets default(IwSKCClassType) as its class; the edgeClassType field is
                // not read here.
                IwSketchEdge newEdge = new IwSketchEdge(IwSketchEdgeType.LINE, default(IwSKCClassType), sketch);
                IwSketchVertex startVertex;
                IwSketchVertex endVertex;
                // An ID that is positive and present in the sketch is reused, so the new line
                // connects to that vertex. An ID of 0, or one not found, gives a new vertex at the
                // stored point.
                if (m_startID > 0 && sketch.GetVertexFromID(m_startID) != null)
                    startVertex = sketch.GetVertexFromID(m_startID);
                else
                    startVertex = new IwSketchVertex(sketch, m_startPoint);
                if (m_endID > 0 && sketch.GetVertexFromID(m_endID) != null)
                    endVertex = sketch.GetVertexFromID(m_endID);
                else
                    endVertex = new IwSketchVertex(sketch, m_endPoint);
                newEdge.AddSketchPoint(startVertex);
                newEdge.AddSketchPoint(endVertex);
                newEdge.LongData.ReSet();
                newEdge.LongData.Append(oldLongData);
                newEdge.DoubleData.ReSet();
                newEdge.DoubleData.Append(oldDoubleData);
            }
            return IwModelerErrorCodes.Success;
        }

        #region IwSketchingOperation Members

        /// <summary>
        /// Undo replaces the whole sketch contents from the snapshot, so any other change made
        /// after the snapshot is rolled back as well.
        /// </summary>
        public override IwModelerErrorCodes Undo(IwSketch sketch)
        {
            UpdateSketchFromUndoStream(sketch);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwSketch sketch)
        {

            return IwModelerErrorCodes.Success;
        }
        #endregion
    }
}
