using System;

using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsApplications;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// This example demonstrates how to cleanup so called quad wrap topology on a manifold mesh.
    /// </summary>
    public partial class IwQuadWrapCleanup
    {
        // removes a smooth edge and undoes the split at its low valence vertices
        internal static bool RemoveSmoothQuadWrapEdge(IwPolyBrep brep, IwPolyEdge edge)
        {
            // precondition: edge must be live
            if (edge.IsDisposed)
                return false;

            // SubD creased edges are respected as hard features
            if (edge.IsSubDCrease(out double _))
                return false;

            // get valences
            int sv = edge.StartVertex.ComputeValence();
            int ev = edge.EndVertex.ComputeValence();

            // Stay null unless a low valence end proves to be a split; each is then unsplit after
            // the merge.
            IwPolyEdge splitStart = null, splitEnd = null;

            // case: low valence vertex at either end
            if (sv < 4 || ev < 4)
            {
                // handle start of edge
                if (sv < 4)
                {
                    // The CW edge of this face ends at the start vertex, so its start point is one
                    // step back around the face.
                    IwPolyEdge sccw = edge.CWPolyEdge;
                    IwPolyEdge sradial = edge.Radial;
                    if (sradial == null)
                        return false; // keep wire edges

                    IwPolyEdge srccw = sradial.CCWPolyEdge;

                    IwVector3d startPoint = sccw.StartPoint;

                    // check if edge got to split at its start vertex (split candidate)
                    if (startPoint.DistanceBetween(srccw.EndPoint) < (edge.Length() * 1.5))
                        splitStart = srccw;
                    else
                        return false;
                }

                // handle end of edge
                if (ev < 4)
                {
                    // The CCW edge of this face starts at the end vertex, so its end point is one
                    // step ahead around the face.
                    IwPolyEdge eccw = edge.CCWPolyEdge;
                    IwPolyEdge eradial = edge.Radial;
                    if (eradial == null)
                        return false; // keep wire edges

                    // On the radial face the CW edge ends at this edge's end vertex, so its start
                    // point lies across from eccw's end point.
                    IwPolyEdge ercw = eradial.CWPolyEdge;

                    IwVector3d startPoint = eccw.EndPoint;

                    // check if edge got to split at its end vertex (split candidate)
                    if (startPoint.DistanceBetween(ercw.StartPoint) < (edge.Length() * 1.5))
                        splitEnd = eccw;
                    else
                        return false;
                }
            }

            // merge coplanar
            bool rme = brep.RemoveEdgeBetweenCoplanarFaces(edge, true);

            // undo the split by unsplitting the split candidates
            if (splitStart != null)
            {
                // The merge can dispose the candidate edge, so it is tested again before the
                // unsplit.
                if (!splitStart.IsDisposed)
                    brep.RemoveVertexUnSplitPolyEdge(splitStart, out _);
            }

            if (splitEnd != null)
            {
                if (!splitEnd.IsDisposed)
                    brep.RemoveVertexUnSplitPolyEdge(splitEnd, out _);
            }

            // Returns true even when the coplanar merge did not remove the edge; only the early
            // exits above report false.
            return true;
        }

        // computes the maximum face angle around a vertex neighborhood 
        internal static double MaxAdjacentFaceAngle(IwPolyVertex vertex)
        {
            IwVector3d n0 = vertex.ComputeAverageNormal(true);
            // A near zero average normal means the neighborhood cancels out, so a huge angle is
            // returned to mark the vertex as not flat.
            if (n0.LengthSquared() < 1e-24)
                return 1.7976931348623158e+307;

            var se = IwPolyEdge.CreateArray();
            vertex.GetStartingPolyEdges(se);

            double angle = 0.0;

            // face normals angle to average normal
            foreach (var e in se)
            {
                if (e.IsWire())
                    continue;

                var face = e.PolyFace;
                if (face == null)
                    continue;

                IwVector3d fn = face.GetNormal(true);
                // A degenerate face also yields the huge sentinel angle rather than a meaningless
                // comparison.
                if (fn.LengthSquared() < 1e-24)
                    return 1.7976931348623158e+307;

                double a1 = fn.AngleBetweenInDegrees(n0);
                if (a1 > angle)
                    angle = a1;

                // face normals angles across edges

                if (!e.IsManifold())
                    continue;

                // Manifold was checked above, so Radial and its face are expected to be present.
                var radialFace = e.Radial.PolyFace;

                IwVector3d fn2 = radialFace.GetNormal(true);
                // Degenerate radial faces are skipped here, unlike the owning face above.
                if (fn2.LengthSquared() <= 1e-24)
                    continue;

                double a2 = fn2.AngleBetweenInDegrees(fn);
                if (a2 > angle)
                    angle = a2;
            }

            // The result is the largest of all face to average and face to face angles, in
            // degrees.
            return angle;
        }

        // computes the angle between the normals of both faces of the edge 
        internal static double EdgeFaceNormalAngle(IwPolyEdge edge)
        {
            // Assumes a manifold edge; a wire edge has no radial face to read.
            var n0 = edge.PolyFace.GetNormal(true);
            var n1 = edge.Radial.PolyFace.GetNormal(true);

            if (n0.LengthSquared() < 1e-24)
                return 1.7976931348623158e+307;

            if (n1.LengthSquared() < 1e-24)
                return 1.7976931348623158e+307;

            return n0.AngleBetweenInDegrees(n1);
        }

        internal static bool IsNearlyFlatQuadEdge(IwPolyEdge edge, double angleTol = 30.0)
        {
            if (!edge.IsManifold())
                return false;

            var r = edge.Radial;
            // Sum of the corner angles at the start vertex on both faces; about 180 means the
            // start vertex lies on a straight line through the quad region.
            var tri1 = edge.CalculatePositiveCCWAngleDeg() + r.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
            // Same sum taken at the end vertex.
            var tri2 = r.CalculatePositiveCCWAngleDeg() + edge.CCWPolyEdge.CalculatePositiveCCWAngleDeg();

            // at least one side must be nearly straight
            double a1 = Math.Abs(180 - tri1);
            double a2 = Math.Abs(180 - tri2);
            if (a1 > angleTol && a2 > angleTol)
                return false;

            // match topology
            if (a1 <= angleTol)
            {
                // A straight side must meet a regular valence 4 vertex, or the edge is not part of
                // a quad grid.
                if (edge.StartVertex.ComputeValence() != 4)
                    return false;
            }
            if (a2 <= angleTol)
            {
                if (edge.EndVertex.ComputeValence() != 4)
                    return false;
            }

            return true;
        }
    }
}
