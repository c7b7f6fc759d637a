using Teltazo.SolidsSharp.Core;
namespace Teltazo.SolidsSharp.Mesh
{
    public partial class IwMeshSolverBVH
    {
        /// <summary>
        /// Plane intersection with a placed plane: the plane through plane.Origin normal to its Z
        /// axis. Nothing is found when the mesh box (boundingBox) lies farther than the tolerance
        /// from the plane. With planeDomain given, only segments reaching into that domain, in the
        /// plane's X/Y coordinates, are kept.
        /// </summary>
        public static void MeshPlaneIntersect(IwMesh mesh, IwAxis2Placement plane, IwExtent2d? planeDomain,
                                              IwExtent3d boundingBox, double d3dTolerance, IwTArray<FaceIntersectionSegment> faceIntersections)
        {
            faceIntersections.ReSet();
            IwVector3d normal = plane.ZAxis;
            if (!boundingBox.IsEmpty)
            {
                double dRadius = 0.5 * boundingBox.DiagonalVector.Length();
                if (System.Math.Abs(IwGeometryUtilities.PlanePointDistance(plane.Origin, normal, boundingBox.Center())) > dRadius + d3dTolerance)
                    return;
            }
            MeshPlaneIntersect(mesh, plane.Origin, normal, d3dTolerance, faceIntersections);
            if (!planeDomain.HasValue)
                return;
            IwExtent2d domain = planeDomain.Value;
            IwTArray<FaceIntersectionSegment> kept = new IwTArray<FaceIntersectionSegment>(faceIntersections.Size);
            for (int i = 0; i < faceIntersections.Size; i++)
            {
                FaceIntersectionSegment segment = faceIntersections[i];
                IwVector3d a = segment.startPoint - plane.Origin, b = segment.endPoint - plane.Origin;
                IwVector2d sa = new IwVector2d(a.Dot(plane.XAxis), a.Dot(plane.YAxis));
                IwVector2d sb = new IwVector2d(b.Dot(plane.XAxis), b.Dot(plane.YAxis));
                if (domain.ContainsPoint2d(sa, d3dTolerance) || domain.ContainsPoint2d(sb, d3dTolerance))
                    kept.Add(segment);
            }
            faceIntersections.ReSet();
            faceIntersections.Append(kept);
        }
    }
}
