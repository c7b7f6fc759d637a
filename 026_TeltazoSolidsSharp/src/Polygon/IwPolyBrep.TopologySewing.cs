/*
 * Joins open (lamina) edges and vertices of a polygonal boundary representation, and removes
 * collapsed or too-short edges. SewEdges first runs SewWithTopologyOnly, which matches edges
 * running opposite ways between the same two vertices. Only if lamina edges remain does it fall
 * back to a spatial-tree search for geometrically coincident edge pairs. SewVertices merges nearby
 * lamina vertices through a spatial tree, then glues lamina edges that become opposite pairs
 * across the merged vertex. RemoveDegenerateEdges and RemoveCollapsedEdges rewrite loop, vertex
 * and radial links directly and delete faces left with too few edges; SewVertices and SewEdges
 * bracket their work with pre- and post-edit notifications.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;
namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyBrep : IwListOwner, ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// For each usable edge e0, scans the edges leaving e0's end vertex for a lamina e1 that
        /// returns to e0's start vertex, glues the first such e1 and stops scanning for that e0.
        /// Edges from different shells are joined with GlueEdges in opposite orientation, edges
        /// within one shell with GlueSimple. rlNumberEdgesSewn counts glued pairs; allLaminaSewn is
        /// true when no e0 that reached the scan is still lamina afterwards, which includes an
        /// empty sEdges.
        /// </summary>
        public void SewWithTopologyOnly(IwTArray<IwPolyEdge> sEdges, double dTolerance, bool bManifoldSewing, bool bOptCheckFaceDegeneracy, double dSkipAngleDeg, out bool allLaminaSewn, out int rlNumberEdgesSewn)
        {
            rlNumberEdgesSewn = 0;
            // The algorithm is to traverse each edge e0 and to look for any other lamina edge e1
            // that occurs between the same two vertices in the opposite direction.
            // For each such match, we will glue the two edges together.
            int nSize = sEdges.Size;
            IwTArray<IwPolyFace> degFaces = new IwTArray<IwPolyFace>();
            bool bFound = false;
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            for (int i = 0; i < sEdges.Size; i++)
            {
                IwPolyEdge e0 = sEdges[i];
                if (e0.IsDisposed)
                    continue;
                if (e0.IsWire())
                    continue;
                // Non-lamina edges pass this filter only in manifold mode, and such an e0 is still
                // dropped further down before any gluing.
                if (!bManifoldSewing && !e0.IsLamina())
                    continue;
                IwPolyVertex v0e0 = e0.EndVertex;
                IwPolyVertex v1e0 = e0.StartVertex;
                v0e0.GetStartingPolyEdges(polyEdges);
                for (int j = 0; j < polyEdges.Size; j++)
                {
                    IwPolyEdge e1 = polyEdges[j];
                    // e1 must leave e0's end and arrive at e0's start, so it runs the opposite way
                    // between the same two vertices.
                    if (e1.EndVertex != v1e0)
                        continue;
                    if (!e1.IsLamina())
                        continue;

                    // If we've gotten this far, all the topological conditions have been met for a potential sew.
                    if (e0.StartVertex != e1.EndVertex)
                        continue;
                    if (e0.EndVertex != e1.StartVertex)
                        continue;

                    if (bOptCheckFaceDegeneracy)
                    {
                        if (e0.PolyFace.IsDegenerate(false) || e1.PolyFace.IsDegenerate(false))
                            continue;
                    }

                    // Skip edges whose binormals are degenerate, and record the faces
                    // of edges whose binormals are nearly parallel.
                    if (dSkipAngleDeg > 0)
                    {
                        IwVector3d vBin1 = e1.ComputeBinormal();
                        IwVector3d vBin0 = e0.ComputeBinormal();
                        // A squared length below 1e-24 means a binormal shorter than 1e-12, which
                        // gives no usable direction, so the pair is not sewn.
                        if (vBin1.LengthSquared() < 1e-24 || vBin0.LengthSquared() < 1e-24)
                        {
                            continue;
                        }
                        double dAngle = vBin1.AngleBetweenInDegrees(vBin0);
                        // Pairs under the skip angle are still sewn; only an angle below 1e-12
                        // degrees adds their faces to degFaces. With the 1e-12 that SewEdges
                        // passes, every pair that passes the length check is sewn.
                        if (dAngle < dSkipAngleDeg)
                        {
                            if (dAngle < 1e-12)
                            {
                                degFaces.AddUnique(e0.PolyFace);
                                degFaces.AddUnique(e1.PolyFace);
                            }
                        }
                    }

                    // Remove from global wire list if required {
                    if (!e0.IsLamina())
                    {
                        // This branch is reached only when bManifoldSewing is true, because of the
                        // filter at the top of the loop, so a non-lamina e0 is never glued.
                        if (bManifoldSewing)
                        {
                            continue; // Wire edge cannot be adjacent to another edge.
                        }
                    }
                    else
                    {
                        RemoveWireEdgeFromLamina(e0);
                    }
                    if (!e1.IsLamina())
                    {
                        if (bManifoldSewing)
                        {
                            continue; // Wire edge cannot be adjacent to another edge.
                        }
                    }
                    else
                    {
                        RemoveWireEdgeFromLamina(e1);
                    }
                    // Remove from global wire list if required }

                    if (e0.PolyFace.PolyShell != e1.PolyFace.PolyShell)
                    {
                        GlueEdges(e0, e1, IwOrientationType.OppositeOrientation, null, null);
                    }
                    else
                    {
                        GlueSimple(e0, e1);
                    }
                    rlNumberEdgesSewn++;
                    break;
                }
                // Checked after the scan, so an e0 that found no partner, or whose partner was
                // rejected, marks the run as incomplete.
                if (e0.IsLamina())
                {
                    bFound = true;
                }
            }
            if (!bFound)
            {
                allLaminaSewn = true;
                return;
            }
            allLaminaSewn = false;
        }
        /// <summary>
        /// Finds, in every face, an edge whose end vertex is its CWPolyEdge's start vertex. It
        /// removes that pair from the loop and from their start vertices and disposes both. Before
        /// that, it links the radial partners of the two edges to each other as next and last, so
        /// those partners form a two-member radial cycle. Faces left with no edges are deleted.
        /// </summary>
        public void RemoveCollapsedEdges()
        {
            // Collecting the poly faces into an IwTArray works much better than collecting the poly edges. 
            // The operation fails if done with the latter.
            IwTArray<IwPolyFace> polyFaces = GetPolyFaces();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace pf in polyFaces)
            {
                pf.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge pe in polyEdges)
                {
                    if (pe.EndVertex == pe.CWPolyEdge.StartVertex)
                    {
                        IwPolyEdge cwPolyEdge = pe.CWPolyEdge;
                        // Remove the radial edges
                        if (pe.Radial != cwPolyEdge)
                        {
                            IwPolyEdge nbr0re = pe.Radial;
                            IwPolyEdge nbr1re = cwPolyEdge.Radial;
                            // Relinking happens only when both edges have radial partners;
                            // otherwise the pair is removed without touching other radial links.
                            if (nbr0re != null && nbr1re != null)
                            {
                                if (nbr0re != pe.CWPolyEdge)
                                {
                                    nbr0re.m_pNextRadialE = nbr1re;
                                    nbr0re.m_pLastRadialE = nbr1re;
                                    nbr1re.m_pNextRadialE = nbr0re;
                                    nbr1re.m_pLastRadialE = nbr0re;
                                }
                            }
                        }
                        IwPolyLoop pLoop = pe.PolyLoop;
                        // Unlink collapsed edges from topology graph.
                        pLoop.Remove(pe);
                        pLoop.Remove(cwPolyEdge);
                        pe.StartVertex.RemovePolyEdge(pe);
                        cwPolyEdge.StartVertex.RemovePolyEdge(cwPolyEdge);
                        // Dispose of collapsed edges
                        pe.Dispose();
                        cwPolyEdge.Dispose();
                    }
                }
                // Edges are fetched again because the loop was edited while walking the earlier
                // list.
                pf.GetPolyEdges(polyEdges);
                if (polyEdges.Size == 0)
                {
                    // All edges of the face have collapsed, so the face itself is removed.
                    DeletePolyFace(pf, false, true, true);
                }
            }
        }
        /// <summary>
        /// Removes edges shorter than the tolerance and deletes faces that are left with fewer than three edges.
        /// </summary>
        public void RemoveDegenerateEdges(IwTArray<IwPolyEdge> edgesToTest, double tolerance, bool optimizeGeometry, bool isSubDMesh, IwTArray<IwPolyEdge> degenerateEdges, IwTArray<IwPolyFace> degenerateFaces)
        {
            degenerateFaces.ReSet();
            degenerateEdges.ReSet();
            // Holds edges already removed or glued in this call, so later entries of edgesToTest
            // that refer to them are skipped.
            HashSet<IwPolyEdge> edgeSet = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>(32);
            // Gathers every face touched by a squeezed edge; each is checked for fewer than three
            // edges only after all edges are processed.
            IwTArray<IwPolyFace> collapsedFaces = new IwTArray<IwPolyFace>(256);
            IwTArray<IwPolyEdge> radialEdges = new IwTArray<IwPolyEdge>(32);
            IwTArray<IwPolyEdge> allPolyEdges = new IwTArray<IwPolyEdge>(32);
            IwTArray<IwPolyEdge> polyEdgesBetween = new IwTArray<IwPolyEdge>();

            for (int nEdgeIndex = 0; nEdgeIndex < edgesToTest.Size; nEdgeIndex++)
            {
                IwPolyEdge iwPolyEdge = edgesToTest[nEdgeIndex];
                if (edgeSet.Contains(iwPolyEdge))
                    continue;
                if (iwPolyEdge == null || iwPolyEdge.IsDisposed)
                    continue;
                if (iwPolyEdge.IsWire())
                    continue;

                IwVector3d vertex = iwPolyEdge.StartPoint;
                // Strict comparison: with tolerance 0.01, an edge of length 0.005 is processed,
                // while one of length exactly 0.01 is kept.
                if (vertex.DistanceBetween(iwPolyEdge.EndPoint) >= tolerance)
                    continue;

                iwPolyEdge.PolyLoop.GetPolyEdges(allPolyEdges);
                // A loop made of this single edge is left untouched.
                if (allPolyEdges.Size == 1)
                    continue;
                IwPolyFace iwPolyFace = iwPolyEdge.PolyFace;
                collapsedFaces.AddUnique(iwPolyFace);

                // Put the faces of the radial edges in the queue of collapsed faces.
                iwPolyEdge.GetAllRadials(radialEdges);
                foreach (IwPolyEdge iwPolyEdgeC in radialEdges)
                {
                    if (iwPolyEdgeC.PolyFace != null)
                    {
                        collapsedFaces.AddUnique(iwPolyEdgeC.PolyFace);
                    }
                }

                // Remove this *degenerate* edge...as the beginning and ending are the same point.
                IwPolyVertex startVertex = iwPolyEdge.StartVertex;
                IwPolyVertex endVertex = iwPolyEdge.EndVertex;
                startVertex.FindPolyEdgesBetween(endVertex, polyEdgesBetween);
                // For an edge that starts and ends at one vertex, every edge found from that
                // vertex to itself is notified, detached, recycled and reported, and there is
                // nothing to squeeze.
                if (startVertex == endVertex)
                {
                    for (int k = 0; k < polyEdgesBetween.Size; k++)
                    {
                        IwPolyEdge iwPolyEdge2 = polyEdgesBetween[k];
                        iwPolyEdge2.Notify(IwNotifyOperation.DestructionNotification, this, null);
                        startVertex.RemovePolyEdge(iwPolyEdge2);
                        iwPolyEdge2.Unlink();
                        IwPolyEdge.Recycle(iwPolyEdge2);
                        edgeSet.Add(iwPolyEdge2);
                        degenerateEdges.Add(iwPolyEdge2);
                    }
                    continue;
                }

                // Glue the degenerate edge to each lamina edge between the same vertices.
                for (int k = 0; k < polyEdgesBetween.Size; k++)
                {   
                    IwPolyEdge iwPolyEdge3 = polyEdgesBetween[k];
                    // Edges already in radialEdges are already joined to this edge and are not
                    // glued again.
                    if (radialEdges.FindElement(iwPolyEdge3, out int radialIndex))
                        continue;
                    IwPolyFace iwPolyFace1 = iwPolyEdge3.PolyFace;
                    if (iwPolyFace1 != null)
                    {
                        collapsedFaces.AddUnique(iwPolyFace1);
                    }
               
                    // Gluing needs both edges to be lamina, but the face of every edge between the
                    // vertices has already been queued for the edge-count check.
                    if (!iwPolyEdge.IsLamina())
                    {
                        continue;
                    }

                    if (!iwPolyEdge3.IsLamina())
                    {
                        continue;
                    }

                    // An edge leaving startVertex runs the same way as iwPolyEdge, so its face is
                    // reversed before the opposite-orientation glue.
                    if (iwPolyEdge3.StartVertex == startVertex)
                    {
                        iwPolyFace1.ReverseOrientation();
                    }
               
                    GlueEdges(iwPolyEdge, iwPolyEdge3, IwOrientationType.OppositeOrientation, null, null);
                    // Adding the glued edge here records it as processed in the loop below.
                    radialEdges.Add(iwPolyEdge3);
                }
 
                // The caller's array entry is cleared, so edgesToTest is modified in place.
                edgesToTest[nEdgeIndex] = null;
   
                // Every radial edge, including ones just glued, is recorded so it is not tested
                // again and appears in the report.
                for (int k = 0; k < radialEdges.Size; k++)
                {
                    edgeSet.Add(radialEdges[k]);
                    degenerateEdges.Add(radialEdges[k]);
                }
                
                // Squeezing comes after the gluing, so the faces of newly glued edges are already
                // queued in collapsedFaces.
                SqueezeEdge(iwPolyEdge, startVertex, optimizeGeometry, isSubDMesh);
            }


            for (int j = 0; j < collapsedFaces.Size; j++)
            {
                IwPolyFace polyFace = collapsedFaces[j];
                polyFace.GetPolyEdges(polyEdges);
                // Faces with fewer than three edges are deleted and reported in degenerateFaces.
                if (polyEdges.Size < 3)
                {
                    DeletePolyFace(polyFace, false, true, true);
                    degenerateFaces.Add(polyFace);
                }
            }
        }
        public void SewVertices(IwTArray<IwPolyVertex> verticesToSew, double dTolerance, bool bManifoldSewing, out int rlNumberLaminaRemaining)
        {

            rlNumberLaminaRemaining = 0;
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>(512);
            IwTArray<IwPolyEdge> polyEdges4 = new IwTArray<IwPolyEdge>(32);
            IwExtent3d extent = default(IwExtent3d);
            CalculateBoundingBox(ref extent);
            Dictionary<IwPolyVertex, IwPolyVertex> dictionary = new Dictionary<IwPolyVertex, IwPolyVertex>();
            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>(256);
            // Make an edge list of lamina edges. This is necessary because collapse operator below DELETES edges.
            GetPolyEdges(polyEdges);
            // Counts lamina edges and collects their distinct end vertices in first-seen order;
            // the dictionary only serves as a membership set for verts.
            for (int i = 0; i < polyEdges.Size; i++)
            {
                if (polyEdges[i].IsLamina())
                {
                    // This out value ends as the number of lamina edges counted here, before any
                    // gluing; it is not updated afterwards.
                    rlNumberLaminaRemaining++;
                    IwPolyVertex startVertex = polyEdges[i].StartVertex;
                    IwPolyVertex endVertex = polyEdges[i].EndVertex;
                    if (!dictionary.ContainsKey(startVertex))
                    {
                        verts.Add(startVertex);
                        dictionary.Add(startVertex, startVertex);
                    }
                    if (!dictionary.ContainsKey(endVertex))
                    {
                        verts.Add(endVertex);
                        dictionary.Add(endVertex, endVertex);
                    }
                }
            }
            // Who could possibly think about sewing one lamina edge?
            if (rlNumberLaminaRemaining <= 1)
            {
                Notify(IwNotifyOperation.PostEditNotification, null, null);
                return;
            }
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            IwTree<IwPolyVertex> iwTree = new IwTree<IwPolyVertex>(extent);
            // Each vertex is compared only with vertices already inserted into the tree, so each
            // pair is tested once and the later vertex is glued to the earlier one.
            for (int i = 0; i < verts.Size; i++)
            {
                IwPolyVertex iwPolyVertex = verts[i];
                // Vertices not listed in verticesToSew are neither matched nor inserted into the
                // tree.
                if (!verticesToSew.DoesContainElement(iwPolyVertex))
                {
                    continue;
                }
                IwVector3d iwVector3d = iwPolyVertex.Point;
                IwExtent3d iwExtent3d = new IwExtent3d(iwVector3d);
                // The box half-width is vertex tolerance plus dTolerance, but acceptance uses
                // dTolerance alone. With dTolerance 0.1 and vertex tolerance 0.01, the box reaches
                // 0.11, and a vertex 0.105 away is found and then rejected.
                iwExtent3d.ExpandAbsolute(iwPolyVertex.Tolerance + dTolerance);
                iwTree.GetObjectsInBox(iwExtent3d, polyVertices);
                for (int j = 0; j < polyVertices.Size; j++)
                {
                    IwPolyVertex iwPolyVertex2 = polyVertices[j];
                    if (!(iwVector3d.DistanceBetween(iwPolyVertex2.Point) < dTolerance))
                    {
                        continue;
                    }
                    // The tree vertex iwPolyVertex2 is used afterwards as the surviving vertex;
                    // clearing verts[i] keeps the current vertex out of the tree.
                    GlueVertices(iwPolyVertex2, iwPolyVertex, polyEdges4, null);
                    verts[i] = null;
                    iwPolyVertex = iwPolyVertex2;
                    iwVector3d = iwPolyVertex.Point;
                    IwTArray<IwPolyEdge> ipe = new IwTArray<IwPolyEdge>();
                    iwPolyVertex.GetStartingPolyEdges(ipe);
                    // After the merge, a lamina edge leaving the survivor and a lamina edge
                    // returning to it from the same end vertex form an opposite pair. Wires are
                    // removed from both before GlueSimple joins them.
                    foreach (IwPolyEdge iwPolyEdge in ipe)
                    {
                        if (iwPolyEdge.IsLamina())
                        {
                            IwPolyVertex iwPolyVertex3 = iwPolyEdge.EndVertex;
                            IwTArray<IwPolyEdge> ipe2 = new IwTArray<IwPolyEdge>();
                            iwPolyVertex3.GetStartingPolyEdges(ipe2);
                            foreach (IwPolyEdge iwPolyEdge2 in ipe2)
                            {
                                if (iwPolyEdge2.EndVertex == iwPolyVertex)
                                {
                                    if (iwPolyEdge2.IsLamina())
                                    {
                                        RemoveAnyWireFromLamina(iwPolyEdge);
                                        RemoveAnyWireFromLamina(iwPolyEdge2);
                                        GlueSimple(iwPolyEdge, iwPolyEdge2);
                                    }
                                }
                            }
                        }
                    }
                    // Only the first vertex within dTolerance is merged.
                    break;
                }
                // Unmerged vertices are inserted under the same expanded box used for their query.
                if (verts[i] != null)
                {
                    iwTree.AddToSpatialTree(iwExtent3d, iwPolyVertex);
                }
            }
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }
        /// <summary>
        /// Sews with the brep's own Tolerance: first the topological pass in manifold mode, then,
        /// if lamina edges remain, a geometric pass that indexes edges by their point at parameter
        /// 0.5.
        /// </summary>
        public void SewEdges(IwTArray<IwPolyEdge> edgesToSew)
        {
            // With this skip angle, the topological pass skips pairs with zero-length binormals
            // but sews near-parallel ones.
            double dSkipAngleDeg = 1e-12;
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            IwExtent3d extent = default(IwExtent3d);
            CalculateBoundingBox(ref extent);
            SewWithTopologyOnly(edgesToSew, Tolerance, bManifoldSewing: true, bOptCheckFaceDegeneracy: false, dSkipAngleDeg, out bool allLaminaSewn, out int rlNumberEdgesSewn);

            // If the topological pass closed every lamina edge, there is nothing left to sew
            // geometrically. The post-edit notification is still sent before returning.
            if (allLaminaSewn)
            {
                Notify(IwNotifyOperation.PostEditNotification, null, null);
                return;
            }

            IwTree<IwPolyEdge> iwTree = new IwTree<IwPolyEdge>(extent);
            IwAssert.NotNull(iwTree);

            IwTArray<IwPolyEdge> polyEdges3 = new IwTArray<IwPolyEdge>(256);
            for (int i = 0; i < edgesToSew.Size; i++)
            {
                IwPolyEdge iwPolyEdge = edgesToSew[i];
                // Only lamina, non-wire edges are matched or inserted into the tree.
                if (iwPolyEdge.IsWire() || !iwPolyEdge.IsLamina())
                {
                    continue;
                }
                iwPolyEdge.EvaluatePoint(0.5, out IwVector3d point);
                IwExtent3d iwExtent3d = new IwExtent3d(point);
                iwExtent3d.ExpandAbsolute(Tolerance);
                // Candidates are edges inserted earlier, so each pair is tried once, from the
                // later edge.
                iwTree.GetObjectsInBox(iwExtent3d, polyEdges3);
                for (int j = 0; j < polyEdges3.Size; j++)
                {
                    IwPolyEdge iwPolyEdge2 = polyEdges3[j];
                    // Both edges' states are rechecked here, since earlier glues in this run may
                    // have altered them after insertion.
                    if (!iwPolyEdge2.IsLamina() || iwPolyEdge2.IsWire() || iwPolyEdge2.IsDisposed || iwPolyEdge.IsWire() || iwPolyEdge.IsDisposed)
                    {
                        continue;
                    }
                    // IsCoincidentWith must succeed within Tolerance and give a compatible
                    // orientation, which is then passed to GlueEdges.
                    if (!iwPolyEdge.IsCoincidentWith(Tolerance, iwPolyEdge2, out IwOrientationType coincType, out double _) || coincType == IwOrientationType.Incompatible)
                    {
                        continue;
                    }
                    if (iwPolyEdge.PolyFace == null || iwPolyEdge2.PolyFace == null)
                    {
                        continue;
                    }
                    // Rechecked for each candidate, so if a glue leaves the current edge
                    // non-lamina, no later candidate is glued to it.
                    if (iwPolyEdge.IsLamina() && iwPolyEdge2.IsLamina())
                    {
                        GlueEdges(iwPolyEdge, iwPolyEdge2, coincType, null, null);
                    }
                }
                // The edge is inserted whether or not it was glued, under the box used for its
                // query.
                iwTree.AddToSpatialTree(iwExtent3d, iwPolyEdge);
            }

            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }
    }
}
