using System;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyFace
    {
        /// <summary>
        /// The kind of evaluation a face is prepared for.
        /// </summary>
        public enum EvaluationOperationType
        {
            /// <summary>
            /// Points are dropped (projected) onto the face.
            /// </summary>
            DropPoint
        }

        /// <summary>
        /// Brings the cached normal and point of the face up to date before it is evaluated.
        /// </summary>
        public void PrepareForEvaluation(EvaluationOperationType eOperation)
        {
            UpdateAuxiliaryData();
        }

        /// <summary>
        /// Recomputes the cached normal and point of the face, after its vertices moved.
        /// </summary>
        public void UpdateAuxiliaryData()
        {
            GetNormal(true);
            GetPoint(true);
        }

        /// <summary>
        /// The corners of the axis-aligned box around the face.
        /// </summary>
        public void GetAabb(out IwVector3d rMin, out IwVector3d rMax)
        {
            IwExtent3d box = new IwExtent3d();
            CalculateBoundingBox(ref box);
            rMin = box.Min;
            rMax = box.Max;
        }

        /// <summary>
        /// The smallest angle in degrees, measured in the plane normal to crNormal, that a new
        /// edge between pVertex1 and pVertex2 would make with the edges of pFace at either end;
        /// 360 when neither end has an edge in the face.
        /// </summary>
        private static void ComputeNewEdgeMinAngle(IwPolyFace pFace, IwVector3d crNormal, IwPolyVertex pVertex1, IwPolyVertex pVertex2, out double rdMinAngleDeg)
        {
            rdMinAngleDeg = 360.0;
            IwVector3d normal = crNormal;
            normal.Unitize();
            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
            for (int end = 0; end < 2; end++)
            {
                IwPolyVertex pVertex = end == 0 ? pVertex1 : pVertex2;
                IwPolyVertex pOther = end == 0 ? pVertex2 : pVertex1;
                IwVector3d newDir = InFacePlane(pOther.Point - pVertex.Point, normal);
                pVertex.GetPolyEdgesOfFace(pFace, faceEdges);
                for (int i = 0; i < faceEdges.Size; i++)
                {
                    IwPolyEdge pEdge = faceEdges[i];
                    if (pEdge.CCWPolyEdge == pEdge)
                    {
                        // A single vertex loop has no direction.
                        continue;
                    }
                    // The edge leaving the vertex and the edge arriving at it.
                    IwVector3d outDir = InFacePlane(pEdge.EndPoint - pVertex.Point, normal);
                    IwVector3d inDir = InFacePlane(pEdge.CWPolyEdge.StartPoint - pVertex.Point, normal);
                    rdMinAngleDeg = Math.Min(rdMinAngleDeg, IwVector3d.AngleBetweenVectors(newDir, outDir, IwMath.ZeroTolerance));
                    rdMinAngleDeg = Math.Min(rdMinAngleDeg, IwVector3d.AngleBetweenVectors(newDir, inDir, IwMath.ZeroTolerance));
                }
            }
        }

        // The vector with its component along the unit normal removed.
        private static IwVector3d InFacePlane(IwVector3d v, IwVector3d unitNormal)
        {
            return v - unitNormal * v.Dot(unitNormal);
        }
    }
}
