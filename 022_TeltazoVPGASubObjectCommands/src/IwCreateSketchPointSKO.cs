/*
 * Adds a single point edge to a sketch. The point is built on an existing vertex when the given ID
 * matches one, and on a new vertex at the stored point otherwise. Execution snapshots the sketch
 * for undo first and adds nothing when the sketch has a construction curve. Undo restores the
 * snapshot and Update does nothing.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{

    [Serializable]
    public class IwCreateSketchPointSKO : IwSketchingOperation
    {

        /// <summary>
        /// This field is not serialized, so after deserialization it holds the type's default until
        /// assigned. It is the point edge's class type.
        /// </summary>
        [NonSerialized]
        public IwSKCClassType edgeClassType;

        private int m_pointID;

        private IwVector3d m_Point;

        private IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();
        private IwTArray<IwSketchEdge> sides = new IwTArray<IwSketchEdge>();

        public IwCreateSketchPointSKO(int pointID, IwVector3d point)
        {
            m_pointID = pointID;
            m_Point = point;
           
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
                IwSketchEdge point = new IwSketchEdge(IwSketchEdgeType.POINT, edgeClassType, sketch);

                IwSketchVertex pointPoint = null;

                // An ID of zero or less, or an ID not found in the sketch, creates a new vertex.
                if (m_pointID > 0 && !(sketch.GetVertexFromID(m_pointID) is null))
                {
                    pointPoint = sketch.GetVertexFromID(m_pointID);
                }
                else
                {
                    pointPoint = new IwSketchVertex(sketch, m_Point);
                }

                point.AddSketchPoint(pointPoint);

                // The edge's long and double data are reset and then given the contents of
                // consLongStream and consDoubleStream. In this branch no construction curve
                // exists, so those are the empty arrays created above.
                point.LongData.ReSet();
                point.LongData.Append(consLongStream);

                point.DoubleData.ReSet();
                point.DoubleData.Append(consDoubleStream);

                
            }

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
