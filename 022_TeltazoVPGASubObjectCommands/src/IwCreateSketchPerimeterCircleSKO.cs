/*
 * Adds a CIRCUMCIRCLE edge through three sketch vertices as an undoable command.
 * ExecuteCommandInternal writes the sketch to the undo stream while MemStream is null. If the
 * sketch has no construction curve, it takes each vertex from the sketch when its ID is positive
 * and found, and otherwise builds it from the stored point. Undo passes the sketch to
 * UpdateSketchFromUndoStream, and Update does nothing.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchPerimeterCircleSKO : IwSketchingOperation
    {
        [NonSerialized]
        public IwSKCClassType edgeClassType;

        /// <summary>
        /// Each ID pairs with the point field of the same number below.
        /// </summary>
        private int m_point1ID;
        private int m_point2ID;
        private int m_point3ID;

        private IwVector3d m_point1;
        private IwVector3d m_point2;
        private IwVector3d m_point3;

        public IwCreateSketchPerimeterCircleSKO(int point1ID, int point2ID, int point3ID, IwVector3d point1, IwVector3d point2, IwVector3d point3)
        {
            this.m_point1ID = point1ID;
            this.m_point2ID = point2ID;
            this.m_point3ID = point3ID;
            this.m_point1 = point1;
            this.m_point2 = point2;
            this.m_point3 = point3;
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
                IwSketchEdge edge = new IwSketchEdge(IwSketchEdgeType.CIRCUMCIRCLE, IwSKCClassType.NORMAL, sketch);
                IwSketchVertex pnt1, pnt2, pnt3;
                pnt1 = pnt2 = pnt3 = null;

                // The ID is accepted only if it is positive and GetVertexFromID returns a vertex
                // for it, rather than by comparing it with NumberOfPoints. An ID of 0, a negative
                // ID or one the sketch cannot resolve falls back to a new vertex at m_point1. The
                // lookup runs twice, once to test and once to assign.
                if (this.m_point1ID > 0 && sketch.GetVertexFromID(this.m_point1ID) != null)
                {
                    pnt1 = sketch.GetVertexFromID(this.m_point1ID);
                }
                else
                {
                    pnt1 = new IwSketchVertex(sketch, this.m_point1);
                }

                if (this.m_point2ID > 0 && sketch.GetVertexFromID(this.m_point2ID) != null)
                {
                    pnt2 = sketch.GetVertexFromID(this.m_point2ID);
                }
                else
                {
                    pnt2 = new IwSketchVertex(sketch, this.m_point2);
                }

                if (this.m_point3ID > 0 && sketch.GetVertexFromID(this.m_point3ID) != null)
                {
                    pnt3 = sketch.GetVertexFromID(this.m_point3ID);
                }
                else
                {
                    pnt3 = new IwSketchVertex(sketch, this.m_point3);
                }

                // The three vertices go on the edge in the order point1, point2, point3. The
                // edge's LongData and DoubleData are not touched here.
                edge.AddSketchPoint(pnt1);
                edge.AddSketchPoint(pnt2);
                edge.AddSketchPoint(pnt3);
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
