/*
 * Finds places where separate parts of a polygon mesh nearly touch, working in parallel over the
 * index ranges that DivideParallel makes from an edge array. The two GetNewZipperEdges overloads
 * pair an edge with one vertex of the spatial tree that lies close to the middle half of that
 * edge, and EdgesToCloseNew pairs half-edges that DoEdgesCross reports as crossing. Each worker
 * builds its results locally or under a lock before adding them to the caller's shared
 * collections, so the output order depends on thread timing. VertexNormals must hold an entry for
 * every vertex these methods reach.
 */
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sub;
using Teltazo.SolidsSharp.Polygon;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core.Mesher;
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp.Core.BRep;
using Teltazo.SolidsSharp.Core.PMesh;

namespace Teltazo.SolidsApplications
{
    internal partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// Records each edge that has a nearby vertex in mergePair, and that vertex in
        /// mergePairVerts at the same index, so the two arrays stay parallel.
        /// </summary>
        private void GetNewZipperEdges(IwTArray<IwPolyEdge> uniqueEdges, double distanceRatio, IwTree<IwPolyVertex> vertTree,
            IwTArray<IwPolyEdge> mergePair, IwTArray<IwPolyVertex> mergePairVerts)
        {
            Parallel.ForEach(DivideParallel(uniqueEdges), (range, loopState) =>
            {
               
                int start = range.Item1;
                int end = range.Item2;

                // Reused for every edge of this range, so each worker makes its own copy and none
                // is shared across threads.
                IwTArray<IwPolyVertex> intersectVert = new IwTArray<IwPolyVertex>();

                IwTArray<IwPolyEdge> mp = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyVertex> mpv = new IwTArray<IwPolyVertex>();

                for (int i = start; i < end; ++i)
                {
                    IwPolyEdge edge = uniqueEdges[i];
                    double lenFace = edge.Length();
                    IwVector3d edgeMidPoint = edge.Evaluate(0.5);

                    IwExtent3d extent = new IwExtent3d(edgeMidPoint);
                    // The search radius grows with edge length: a 2.0 edge with distanceRatio 0.1
                    // searches a box around its midpoint widened by 0.2.
                    extent.ExpandAbsolute(lenFace * distanceRatio);

                    vertTree.GetObjectsInBox(extent, intersectVert);

                    foreach (IwPolyVertex vert in intersectVert)
                    {
                        // The edge's own endpoints always lie near it, so they are skipped.
                        if (edge.StartVertex != vert && edge.EndVertex != vert)
                        {
                            double parm0;
                            double parm1;

                            IwGeometryUtilities.SegmentPointDistance(edge.StartPoint, edge.Radial.StartPoint, vert.Point, out parm0, out parm1);

                            // The vertex must be within the same distance as the box and project
                            // into the open range 0.25 to 0.75 along the segment. A vertex at 0.15
                            // from a 2.0 edge with ratio 0.1 and parameter 0.4 passes, while one
                            // at parameter 0.8 fails.
                            if (parm0 < lenFace * distanceRatio && parm1 > 0.25 && parm1 < 0.75)
                            {
                                // Blends the endpoint normals linearly at the projection
                                // parameter. A vertex whose normal points against this blend, with
                                // a negative dot product, lies on the opposite side and is
                                // rejected.
                                IwVector3d touchingVertNormal = (1.0 - parm1) * VertexNormals[edge.StartVertex] + parm1 * VertexNormals[edge.EndVertex];
                                if (VertexNormals[vert].Dot(touchingVertNormal) >= 0.0)
                                {
                                    // A crease or lamina edge may only pair with a crease or
                                    // lamina vertex. Any other edge accepts the first vertex that
                                    // passes the tests above.
                                    if (IsEdgeOnCreaseOrLamina(edge))
                                    {
                                        if (IsVertexOnCreaseOrLamina(vert))
                                        {
                                            mp.Add(edge);
                                            mpv.Add(vert);
                                            // Only the first accepted vertex is kept, so each edge
                                            // gives at most one pair.
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        mp.Add(edge);
                                        mpv.Add(vert);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                // merge with output list
                lock (mergePair)
                {
                    // Both arrays are appended under one lock, so their entries from this worker
                    // stay at matching indices.
                    mergePair.Append(mp);
                    mergePairVerts.Append(mpv);
                }

            });

        }
        /// <summary>
        /// Does the same search as the overload above but keeps only the edges, without the
        /// vertices they matched.
        /// </summary>
        private void GetNewZipperEdges(IwTArray<IwPolyEdge> uniqueEdges, double distanceRatio, IwTree<IwPolyVertex> vertTree,
            IwTArray<IwPolyEdge> mergePair)
        {

            Parallel.ForEach(DivideParallel(uniqueEdges), (range, loopState) =>
            {

                int start = range.Item1;
                int end = range.Item2;


                IwTArray<IwPolyVertex> intersectVert = new IwTArray<IwPolyVertex>();

                IwTArray<IwPolyEdge> mp = new IwTArray<IwPolyEdge>();
                for (int i = start; i < end; ++i)
                {
                    IwPolyEdge edge = uniqueEdges[i];
                    double lenFace = edge.Length();
                    IwVector3d edgeMidPoint = edge.Evaluate(0.5);

                    IwExtent3d extent = new IwExtent3d(edgeMidPoint);
                    extent.ExpandAbsolute(lenFace * distanceRatio);


                    vertTree.GetObjectsInBox(extent, intersectVert);

                    foreach (IwPolyVertex vert in intersectVert)
                    {
                        if (edge.StartVertex != vert && edge.EndVertex != vert)
                        {
                            double parm0;
                            double parm1;

                            IwGeometryUtilities.SegmentPointDistance(edge.StartPoint, edge.Radial.StartPoint, vert.Point, out parm0, out parm1);

                            if (parm0 < lenFace * distanceRatio && parm1 > 0.25 && parm1 < 0.75)
                            {
                                IwVector3d touchingVertNormal = (1.0 - parm1) * VertexNormals[edge.StartVertex] + parm1 * VertexNormals[edge.EndVertex];
                                if (VertexNormals[vert].Dot(touchingVertNormal) >= 0.0)
                                {
                                    if (IsEdgeOnCreaseOrLamina(edge))
                                    {
                                        if (IsVertexOnCreaseOrLamina(vert))
                                        {
                                            mp.Add(edge);
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // Leaving at the first match means each edge is added at
                                        // most once.
                                        mp.Add(edge);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                // merge with output list

                lock (mergePair)
                {
                    mergePair.Append(mp);
                }

            });
        }

        /// <summary>
        /// Fills mergePair with edge-to-edge pairs, and no edge may appear in more than one pair,
        /// whether as a key or as a value.
        /// </summary>
        private void EdgesToCloseNew(IwTArray<IwPolyEdge> halfEdges,
                                IwTree<IwAObject> edgeTree, Dictionary<IwPolyEdge, IwPolyEdge> mergePair)
        {
            Parallel.ForEach(DivideParallel(halfEdges), (range, loopState) =>
                {

                    int start = range.Item1;
                    int end = range.Item2;

                    double[] edgeStartPlane = new double[4];
                    double[] edgeEndPlane = new double[4];
                    double[] edgeAvgPlane = new double[4];

                    IwTArray<IwAObject> pairEdges = new IwTArray<IwAObject>();


                    for (int vit = start; vit < end; ++vit)
                    {
                        IwPolyEdge edge = halfEdges[vit];
                        IwPolyVertex edgeStartVert = edge.StartVertex;
                        IwPolyVertex edgeEndVert = edge.EndVertex;

                        // The edge normal is the mean of its two vertex normals, and DoEdgesCross
                        // uses it to judge the crossing.
                        IwVector3d edgeNormal = (VertexNormals[edgeStartVert] + VertexNormals[edgeEndVert]) / 2.0;
                        IwExtent3d edgeBox = new IwExtent3d((edge.StartPoint + edge.EndPoint) / 2.0);

                        double edgeLen = edgeStartVert.Point.DistanceBetween(edgeEndVert.Point);
                        // Candidates are searched within 1.5 edge lengths of the midpoint, so a
                        // 4.0 edge searches a box widened by 6.0.
                        edgeBox.ExpandAbsolute(edgeLen * 1.5);

                        bool edgePairFound = false;

                        edgeTree.GetObjectsInBox(edgeBox, pairEdges);

                        foreach (IwAObject pairEdgeObj in pairEdges)
                        {
                            IwPolyEdge pairEdge = pairEdgeObj as IwPolyEdge;
                            if (DoEdgesCross(pairEdge, edge, edgeNormal))
                            {
                                // The check and the Add run under one lock, so two workers cannot
                                // both claim the same free edge.
                                lock (mergePair)
                                {
                                    // Both the edge and its candidate must be unpaired, either as
                                    // a key or as a value.
                                    if (!mergePair.ContainsKey(pairEdge) && !mergePair.ContainsKey(edge)
                                        && !mergePair.ContainsValue(pairEdge) && !mergePair.ContainsValue(edge))
                                    {
                                        mergePair.Add(edge, pairEdge);
                                        edgePairFound = true;
                                    }
                                    // The search stops at the first crossing candidate even when
                                    // that candidate is already paired, so no later candidate is
                                    // tried for this edge.
                                    break;
                                }
                            }
                            if (edgePairFound)
                                break;
                        }
                    }
                });

        }
        
    }
}
