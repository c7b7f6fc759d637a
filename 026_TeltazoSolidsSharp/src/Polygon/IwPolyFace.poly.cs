using System;
using System.Collections.Generic;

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
        /// The area of the face, as a positive number (the weight of the face's normal when
        /// normals are averaged).
        /// </summary>
        public double ComputeNormalizedArea()
        {
            return Math.Abs(ComputeArea());
        }

        /// <summary>
        /// Feature-blind averaged normal: the unit normals of this face and of the faces reached
        /// through shared vertices whose centres lie within 3 * dWidth of this face's centre,
        /// weighted by area and by a Gaussian of that distance (standard deviation dWidth).
        /// rdNormalizedArea is this face's <see cref="ComputeNormalizedArea"/>.
        /// </summary>
        public void ComputeAverageNormal(double dWidth, out IwVector3d rNormal, out double rdNormalizedArea)
        {
            rdNormalizedArea = ComputeNormalizedArea();
            IwVector3d centre = GetPoint();
            double dReach = 3.0 * dWidth;
            HashSet<IwPolyFace> visited = new HashSet<IwPolyFace> { this };
            Queue<IwPolyFace> front = new Queue<IwPolyFace>();
            front.Enqueue(this);
            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> vertexFaces = new IwTArray<IwPolyFace>();
            IwVector3d sum = IwVector3d.Zero;
            while (front.Count > 0)
            {
                IwPolyFace face = front.Dequeue();
                double d = face.GetPoint().DistanceBetween(centre);
                double weight = dWidth > 0.0 ? Math.Exp(-0.5 * (d / dWidth) * (d / dWidth)) : 1.0;
                IwVector3d normal = face.GetNormal();
                normal.UnitizeIfNonZero();
                sum += normal * (weight * face.ComputeNormalizedArea());
                face.GetPolyEdges(faceEdges);
                for (int i = 0; i < faceEdges.Size; i++)
                {
                    faceEdges[i].StartVertex.GetPolyFaces(vertexFaces);
                    for (int j = 0; j < vertexFaces.Size; j++)
                    {
                        IwPolyFace next = vertexFaces[j];
                        if (visited.Add(next) && next.GetPoint().DistanceBetween(centre) <= dReach)
                        {
                            front.Enqueue(next);
                        }
                    }
                }
            }
            sum.UnitizeIfNonZero();
            rNormal = sum;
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
