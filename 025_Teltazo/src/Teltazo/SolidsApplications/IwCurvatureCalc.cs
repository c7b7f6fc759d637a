/*
 * Plain data holders: one pairs a vertex index with a direction vector and a curvature value, and
 * the other builds a curve from points that each carry a position, a normal and a face index.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsApplications
{
    public struct VertWithDirAndCurvature
    {
        public Int32 Vert;
        public IwVector3d Direction;
        public Double Curvature;

        public VertWithDirAndCurvature(Int32 vert, IwVector3d dirVec, Double curvature)
        {
            Vert = vert;
            Direction = dirVec;
            Curvature = curvature;
        }
    }

    public struct MeshCurvePoint
    {
        public IwVector3d Position;
        public IwVector3d Normal;
        public Int32 FaceIndex;

        public MeshCurvePoint(IwVector3d pnt, IwVector3d norm, Int32 faceIndex)
        {
            Position = pnt;
            Normal = norm;
            FaceIndex = faceIndex;
        }
    }

    public class OnMeshCurve
    {
        /// <summary>
        /// Starts empty and is public, so callers can also change it directly; AddPoint appends,
        /// which keeps points in the order they were added.
        /// </summary>
        public IwTArray<MeshCurvePoint> m_points = new IwTArray<MeshCurvePoint>();
        public Int32 m_curveType;

        public OnMeshCurve() { }

        public void AddPoint(IwVector3d pnt, IwVector3d norm, Int32 faceIndex)
        {
            m_points.Add(new MeshCurvePoint(pnt, norm, faceIndex));
        }
    }
}
