/*
 * Adds a circular arc edge to a sketch from a start, a centre and an end point. Each point reuses
 * an existing sketch vertex when its ID is valid and otherwise becomes a new vertex at the stored
 * point. Execution first snapshots the sketch for undo, Undo restores the sketch from that
 * snapshot, and Update does nothing. Nothing is added when the sketch has a construction curve.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{

    [Serializable]
    public class IwCreateSketchCenterPointArcSKO : IwSketchingOperation
    {

        /// <summary>
        /// This field is not serialized, so a deserialized command holds the type's default here
        /// until it is assigned again. It is passed to the new edge as its class type.
        /// </summary>
        [NonSerialized]
        public IwSKCClassType edgeClassType;

        private int m_centerID;
        private int m_startID;
        private int m_endID;

        private IwVector3d m_centerPoint;
        private IwVector3d m_startPoint;
        private IwVector3d m_endPoint;

        public IwCreateSketchCenterPointArcSKO(int centerID, int startID, int endID, IwVector3d centerPoint, IwVector3d startPoint, IwVector3d endPoint)
        {
            m_centerID = centerID;
            m_startID = startID;
            m_endID = endID;

            m_centerPoint = centerPoint;
            m_startPoint = startPoint;
            m_endPoint = endPoint;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            // Undo depends on this snapshot, and it is written only while MemStream is null.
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

            // The arc is built only when the sketch has no construction curve; otherwise the
            // command changes nothing.
            if ((object)sketch.GetConstructionCurve() is null)
            {
                IwSketchEdge arc = new IwSketchEdge(IwSketchEdgeType.CIRCULAR_ARC2D, edgeClassType, sketch);

                IwSketchVertex start = null;
                IwSketchVertex center = null;
                IwSketchVertex end = null;

                // An ID of zero or less, or an ID with no vertex in the sketch, falls back to a
                // new vertex at the stored point. A found vertex is shared, so the arc joins
                // existing geometry.
                if (m_startID > 0 && !(sketch.GetVertexFromID(m_startID) is null))
                {
                    start = sketch.GetVertexFromID(m_startID);
                }
                else
                {
                    start = new IwSketchVertex(sketch, m_startPoint);
                }

                if (m_centerID > 0 && !(sketch.GetVertexFromID(m_centerID) is null))
                {
                    center = sketch.GetVertexFromID(m_centerID);
                }
                else
                {
                    center = new IwSketchVertex(sketch, m_centerPoint);
                }

                if (m_endID > 0 && !(sketch.GetVertexFromID(m_endID) is null))
                {
                    end = sketch.GetVertexFromID(m_endID);
                }
                else
                {
                    end = new IwSketchVertex(sketch, m_endPoint);
                }

                // Points go in start, centre, end order, even though the constructor takes the
                // centre first.
                arc.AddSketchPoint(start);
                arc.AddSketchPoint(center);
                arc.AddSketchPoint(end);

            }

            // Success is returned whether or not an arc was added.
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwSketch sketch)
        {
            // Restores the sketch from the undo stream written during execution.
            UpdateSketchFromUndoStream(sketch);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwSketch sketch)
        {
            return IwModelerErrorCodes.Success;
        }

        
    }
}
