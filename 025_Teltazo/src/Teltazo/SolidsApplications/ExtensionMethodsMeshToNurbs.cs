/*
 * Extension methods that give mesh faces, edges and vertices access to attribute records kept in
 * arrays on the IwMeshToNurbs singleton, plus queries built on those records. Vertices and edges
 * find their record by UserIndex1 and faces by UserLong1, so these fields must hold the element's
 * slot in the matching array before any Attr call. The tangent test caches its answer in the edge
 * record. The corner test and the curvature range read the smooth flag and the radius of curvature
 * stored per edge.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// Extensions of polygon mesh components for access to and management of the MTN mesh attributes.
    /// </summary>
    /// <remarks>
    /// Useful for modeling and analysis related mesh operations
    /// </remarks>
    public static class ExtensionMethodsMeshToNurbs
    {
        public static double MaxEdgeLength(this IwPolyFace face)
        {
            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
            face.GetPolyEdges(faceEdges);
            // Starting from zero, a face with no edges reports 0.
            double maxLen = 0.0;
            foreach (IwPolyEdge t in faceEdges)
            {
                double len = t.Length();
                maxLen = Math.Max(maxLen, len);
            }

            return maxLen;
        }

        public static IwPolyVertexMTNAttributes Attr(this IwPolyVertex polyVertex)
        {
            return IwMeshToNurbs.Instance.m_polyVertexAttributes[polyVertex.UserIndex1];
        }

        public static double GetOrigEdgeRadiusOfCurvature(this IwPolyEdge origEdge)
        {
            return origEdge.Attr().radiusOfCurvature;
        }

        // returns the valence of the start vertex
        public static int GetStartVertexValence(this IwPolyEdge origEdge)
        {
            IwPolyEdge pe = origEdge;

            // A null edge trips the assertion and still returns 1 as a fallback valence.
            if (pe is null)
            {
                IwAssert.Fails();
                return 1;
            }

            // SubD corner vertices report valence 6 whatever their stored attribute holds.
            if (pe.StartVertex.IsSubDCorner) { return 6; }

            return pe.StartVertex.Attr().valence;
        }

        public static bool IsCornerVertex(this IwPolyVertex polyVertex, IwTArray<IwPolyEdge> edgesOfCorner)
        {
            // The output list is cleared and then filled with every non-smooth starting edge, even
            // when the vertex does not qualify as a corner.
            edgesOfCorner.ReSet();
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            polyVertex.GetStartingPolyEdges(startingEdges);
            int sharpEdgeOnStartVertex = 0;
            foreach (IwPolyEdge polyEdge in startingEdges)
            {
                if (!polyEdge.Attr().IsSmooth)
                {
                    sharpEdgeOnStartVertex++;
                    edgesOfCorner.Add(polyEdge);
                }
            }

            // Three or more sharp edges make a corner; two sharp edges, as where a crease passes
            // through, return false.
            if (sharpEdgeOnStartVertex >= 3)
            {
                return true;
            }

            return false;
        }

        public static IwMTNCompositeEdge GetMTNCompositeEdge(this IwPolyEdge polyEdge)
        {
            // The as-cast yields null when the attribute is absent or of another type.
            return polyEdge.FindAttribute(10002) as IwMTNCompositeEdge;
        }

        /// <summary>
        /// Utility function for determining whether the poly edge is a tangent edge,
        /// based on the angle tolerance passed and the start vertex normals on both
        /// sides of the edge. A non-manifold edge is never a tangent edge. The result
        /// is kept in the edge attributes.
        /// </summary>
        public static bool IsTangentEdge(this IwPolyEdge polyEdge, double angleTolDeg)
        {
            // Once computed, the cached answer is returned, so a later call with a different
            // angleTolDeg gets the first result.
            if (polyEdge.Attr().isTangentEdgeComputed) { return polyEdge.Attr().isTangentEdge; }

            // The computed flag is set before the checks, so the non-manifold and out-of-tolerance
            // exits below also cache false.
            polyEdge.Attr().isTangentEdge = false;
            polyEdge.Attr().isTangentEdgeComputed = true;

            if (polyEdge.IsManifold() == false)
            {
                return false;
            }

            
            // The start normals of this edge and of the CCW edge of its radial mate are compared
            // first. The two remaining start normals are compared below.
            IwPolyEdge mateEdge = polyEdge.Radial.CCWPolyEdge;
            double angleStart = polyEdge.Attr().startVertexNormal.AngleBetweenInDegrees(mateEdge.Attr().startVertexNormal);
            if (angleStart > angleTolDeg)
            {
                return false;
            }

            // This check is strict, so an angle exactly equal to the tolerance passes the first
            // test but fails here.
            if (polyEdge.CCWPolyEdge.Attr().startVertexNormal.AngleBetweenInDegrees(polyEdge.Radial.Attr().startVertexNormal)
                < angleTolDeg)
            {
                polyEdge.Attr().isTangentEdge = true;
                return true;
            }

            return false;
        }

        public static bool IsTVertex(this IwPolyVertex polyVertex)
        {
            return polyVertex.Attr().isTVertex;
        }

        public static IwPolyEdgeMTNAttributes Attr(this IwPolyEdge polyEdge)
        {
            return IwMeshToNurbs.Instance.m_polyEdgeAttributes[polyEdge.UserIndex1];
        }

        public static IwPolyFaceMTNAttributes Attr(this IwPolyFace polyFace)
        {
            return IwMeshToNurbs.Instance.m_polyFaceAttributes[polyFace.UserLong1];
        }

        public static void GetMinMaxRadiusOfCurvature(this IwPolyFace shadowPolyFace, out double minRadiusOfCurvature, out double maxRadiusOfCurvature)
        {
            // Min starts very large and max at zero, so a face with no edges leaves these start
            // values in the outputs.
            minRadiusOfCurvature = 1.7976931348623158e+307;
            maxRadiusOfCurvature = 0.0;
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            shadowPolyFace.GetPolyEdges(edgeArray);
            foreach (IwPolyEdge origEdge in edgeArray)
            {
                minRadiusOfCurvature = Math.Min(minRadiusOfCurvature, origEdge.GetOrigEdgeRadiusOfCurvature());
                maxRadiusOfCurvature = Math.Max(maxRadiusOfCurvature, origEdge.GetOrigEdgeRadiusOfCurvature());
            }
        }
    }
}
