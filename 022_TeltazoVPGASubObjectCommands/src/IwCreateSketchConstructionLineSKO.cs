/*
 * Adds a construction line edge to a sketch as an undoable sketch command. ExecuteCommandInternal
 * saves a snapshot of the whole sketch to the base class undo stream on its first run. It then
 * builds a LINE edge between two vertices, reusing existing vertices by ID where it can. Undo
 * restores that snapshot, and Update leaves the sketch as it is.
 */
using System;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGASubObjectCommands
{
   /// <summary>
    /// A construction curve to be sketched by the user
    /// </summary>
    [Serializable]
    public class IwCreateSketchConstructionLineSKO : IwSketchingOperation
    {
        private int m_startID;
        private int m_endID;
        private IwVector3d m_startPoint, m_endPoint;

        /// <summary>
        /// The field is not serialized, so a copy restored by BinaryFormatter holds the enum's
        /// default value. That need not be CONSTRUCTION_EDGE, because deserialization runs no field
        /// initializers.
        /// </summary>
        [NonSerialized]
        //used for creation of the command, to avoid re-calculations.
        public IwSKCClassType edgeClassType = IwSKCClassType.CONSTRUCTION_EDGE;
        
        /// <summary>
        /// An ID of zero or below, or one the sketch cannot find when the command runs, makes the
        /// command create a new vertex at the matching point. For example, startID 0 gives a new
        /// vertex at startPoint.
        /// </summary>
        public IwCreateSketchConstructionLineSKO(int startID, int endID, IwVector3d startPoint, IwVector3d endPoint)
            : base()
        {
            m_startID = startID;
            m_endID = endID;
            m_startPoint = startPoint;
            m_endPoint = endPoint;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            // The snapshot is taken only while MemStream is null, so running the command again
            // keeps the state from before its first run. With UndoDisabled no snapshot is written,
            // and Undo later reports UnknownError.
            if(MemStream == null)
                WriteSketchToUndoStream(sketch);
            IwTArray<int> oldLongData = new IwTArray<int>();
            IwTArray<double> oldDoubleData = new IwTArray<double>();
            if(sketch.GetConstructionCurve() != null)
            {
                oldLongData = sketch.GetConstructionCurve().LongData;
                oldDoubleData = sketch.GetConstructionCurve().DoubleData;
            }
            if (sketch.GetConstructionCurve() == null)
            {
                IwSketchEdge newEdge = new IwSketchEdge(IwSketchEdgeType.LINE, edgeClassType, sketch);
                IwSketchVertex startVertex;
                IwSketchVertex endVertex;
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
