/*
 * Adds an arc through three points to a sketch: a start, a point between them, and an end. Each
 * point reuses an existing vertex when its ID is valid and otherwise is created at the stored
 * point. Execution snapshots the sketch for undo first and adds nothing when the sketch has a
 * construction curve. Undo restores that snapshot and Update does nothing.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{

    [Serializable]
    public class IwCreateSketchThreePointArcSKO : IwSketchingOperation
    {

        /// <summary>
        /// This field is not serialized, so after deserialization it holds the type's default until
        /// assigned. It is the arc edge's class type.
        /// </summary>
        [NonSerialized]
        public IwSKCClassType edgeClassType;

        private int m_middleID;
        private int m_startID;
        private int m_endID;

        private IwVector3d m_middlePoint;
        private IwVector3d m_startPoint;
        private IwVector3d m_endPoint;

        public IwCreateSketchThreePointArcSKO(int middleID, int startID, int endID, IwVector3d middlePoint, IwVector3d startPoint, IwVector3d endPoint)
        {
            m_middleID = middleID;
            m_startID = startID;
            m_endID = endID;

            m_middlePoint = middlePoint;
            m_startPoint = startPoint;
            m_endPoint = endPoint;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {

            // Undo restores the sketch from this snapshot, which is written only while MemStream
            // is null.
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

            if ((object)sketch.GetConstructionCurve() is null)
            {
                IwSketchEdge arc = new IwSketchEdge(IwSketchEdgeType.THREE_POINT_ARC2D, edgeClassType, sketch);

                IwSketchVertex start = null;
                IwSketchVertex center = null;
                IwSketchVertex end = null;

                // An ID of zero or less, or an ID with no vertex in the sketch, falls back to a
                // new vertex; a found vertex is shared with existing geometry.
                if (m_startID > 0 && !(sketch.GetVertexFromID(m_startID) is null))
                {
                    start = sketch.GetVertexFromID(m_startID);
                }
                else
                {
                    start = new IwSketchVertex(sketch, m_startPoint);
                }
                // The vertex stored in center comes from the middle ID and middle point.
                if (m_middleID > 0 && !(sketch.GetVertexFromID(m_middleID) is null))
                {
                    center = sketch.GetVertexFromID(m_middleID);
                }
                else
                {
                    center = new IwSketchVertex(sketch, m_middlePoint);
                }
                if (m_endID > 0 && !(sketch.GetVertexFromID(m_endID) is null))
                {
                    end = sketch.GetVertexFromID(m_endID);
                }
                else
                {
                    end = new IwSketchVertex(sketch, m_endPoint);
                }


                // Points go in start, middle, end order, though the constructor takes the middle
                // ID and point first.
                arc.AddSketchPoint(start);
                arc.AddSketchPoint(center);
                arc.AddSketchPoint(end);

            }

            // Success is returned whether or not an arc was added.
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwSketch sketch)
        {
            UpdateSketchFromUndoStream(sketch);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwSketch sketch)
        {
            return IwModelerErrorCodes.Success;
        }

        
    }
}
