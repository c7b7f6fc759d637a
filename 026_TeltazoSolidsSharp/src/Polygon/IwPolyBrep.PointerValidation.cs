using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyBrep : IwListOwner, ISerializable, IIdentifiableContainer, IDisposable
    {
        #region Public Methods

        /// <summary>
        /// Runs only on a non-manifold brep. It walks vertices, then regions, shells and faces,
        /// then every edge, then the loops of each face, and finally the lamina and wire edges. The
        /// first broken link raises an assertion and returns false, so later stages can rely on
        /// what earlier stages proved.
        /// </summary>
        public bool ValidateNonManifoldPointers()
        {
            // A manifold brep returns false here without an assertion, so false from this method
            // does not by itself mean the structure is broken.
            if (!IsNonManifold)
                return false;

            IwTArray<IwPolyEdge> nonManifoldRadialPolyEdges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>(64);
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyLoop> polyLoops = new IwTArray<IwPolyLoop>();
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            GetPolyVertices(polyVertices);
            // Holds every vertex reached through GetPolyVertices. Later stages use it to require
            // that each edge endpoint is one of this brep's own vertices, not a vertex shared from
            // elsewhere.
            HashSet<IwPolyVertex> visitedVertices = new HashSet<IwPolyVertex>();

            foreach (IwPolyVertex pPoly in polyVertices)
            {
                pPoly.GetStartingPolyEdges(startingPolyEdges);
                foreach (IwPolyEdge pPolyEdge in startingPolyEdges)
                {
                    pPolyEdge.GetAllNonManifoldRadials(nonManifoldRadialPolyEdges);

                    // Every edge that starts at a vertex must also end somewhere. Later stages
                    // read EndVertex without a null test.
                    if (pPolyEdge.EndVertex == null)
                    {
                        IwAssert.Fails();
                        return false;
                    }

                    // In this check a wire edge must always have a radial partner, even when it
                    // bounds no face.
                    if (pPolyEdge.IsWire() && pPolyEdge.Radial == null)
                    {
                        IwAssert.Fails();
                        return false;
                    }
                }

                visitedVertices.Add(pPoly);
            }

            IwTArray<IwPolyShell> polyShells = new IwTArray<IwPolyShell>();
            IwTArray<IwPolyRegion> polyRegions = new IwTArray<IwPolyRegion>();
            GetPolyRegions(polyRegions);
            foreach (IwPolyRegion pPolyRegion in polyRegions)
            {
                // A region with no shells fails. The shell and face arrays are refilled for each
                // owner, so their sizes only describe the current region or shell.
                pPolyRegion.GetPolyShells(polyShells);

                // There should be at least one shell.
                if (polyShells.Size == 0)
                {
                    IwAssert.Fails();
                    return false;
                }

                foreach (IwPolyShell pPolyShell in polyShells)
                {
                    // Check the pointer to IIwListOwner on each IwPolyShell.
                    if (pPolyShell.ListOwner != pPolyRegion)
                    {
                        IwAssert.Fails("IIwListOwner on IwPolyShell does not match");
                        return false;
                    }

                    // Get the polyfaces which the shell owns.
                    pPolyShell.GetPolyFaces(polyFaces);

                    // There should be at least one face.
                    if (polyFaces.Size == 0)
                    {
                        IwAssert.Fails("Number of faces is 0");
                        return false;
                    }

                    foreach (IwPolyFace pPolyFace in polyFaces)
                    {
                        // Check the backpointer.
                        if (pPolyFace.ListOwner != pPolyShell)
                        {
                            IwAssert.Fails("IIwListOwner on IwPolyFace does not match");
                            return false;
                        }


                        // Every face must have a mate, and the link must be symmetric. A face
                        // whose mate points to a third face fails the next test.
                        if (pPolyFace.Mate == null)
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        if (pPolyFace.Mate.Mate != pPolyFace)
                        {
                            IwAssert.Fails();
                            return false;
                        }
                    }
                }
            }

            // Make sure each edge has a partner and is indeed connected.
            IwTArray<IwPolyEdge> orientedPolyEdges1List = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> orientedPolyEdges2List = IwPolyEdge.CreateArray();
            // Check 3D wire edges in the brep.
            IwTArray<IwPolyEdge> allPolyEdgesList = new IwTArray<IwPolyEdge>();
            GetPolyEdges(allPolyEdgesList);
            foreach (IwPolyEdge pPolyEdge1 in allPolyEdgesList)
            {
                IwPolyVertex pVertex1 = pPolyEdge1.StartVertex;
                IwPolyVertex pVertex2 = pPolyEdge1.EndVertex;
                // An edge that starts and ends at the same vertex object is rejected before any
                // geometry is read.
                if (pVertex1 == pVertex2)
                {
                    IwAssert.Fails();
                    return false;
                }

                IwVector3d vertDiff = pVertex1.Point;
                // Uses an absolute limit of 1e-12, not the brep tolerance. Two distinct vertices
                // at the same point therefore fail even if the tolerance is coarse.
                if (vertDiff.DistanceBetween(pVertex2.Point) < 1e-12)
                {
                    IwAssert.Fails();
                    return false;
                }

                // Find all edges from vertex1 to vertex2.
                pVertex1.FindOrientedPolyEdgesBetween(pVertex2, orientedPolyEdges1List);

                // Find all edges from vertex2 to vertex1.
                pVertex2.FindOrientedPolyEdgesBetween(pVertex1, orientedPolyEdges2List);

                // Find all non-manifold edges radial to this one.
                pPolyEdge1.GetAllNonManifoldRadials(nonManifoldRadialPolyEdges);

                // Make sure we didn't get too many radial edges.
                if (nonManifoldRadialPolyEdges.Size > (orientedPolyEdges1List.Size + orientedPolyEdges2List.Size))
                {
                    IwAssert.Fails();
                    return false;
                }

                // Find the one other existing edge.
                IwPolyEdge pPolyEdge2 = pPolyEdge1.Radial;

                // In this check every edge needs a radial, and the radial link must point back
                // both ways.
                if (pPolyEdge2 == null)
                {
                    IwAssert.Fails();
                    return false;
                }

                // Make sure the other existing edge's other is this one.
                if (pPolyEdge2.Radial != pPolyEdge1)
                {
                    IwAssert.Fails();
                    return false;
                }

                // Make sure that this edge's mate's mate is this edge.
                if (pPolyEdge1.Mate.Mate != pPolyEdge1)
                {
                    IwAssert.Fails();
                    return false;
                }

                // Finally, for 3D wire edge, make sure that this radial wire is indeed a wire, we are using pointers and
                // with a bug that may lead to equal pointer values may not have caught the issue before
                if (pPolyEdge1.IsWire())
                {
                    // The radial should be a wire as well.
                    if (!pPolyEdge2.IsWire())
                    {
                        IwAssert.Fails();
                        return false;
                    }

                    // And it must also be a mate of this 3D wire.
                    if (pPolyEdge2 != pPolyEdge1.Mate)
                    {
                        IwAssert.Fails();
                        return false;
                    }
                }

                // Verify the start and end orientation radials, we always expect radial edges' endpoints to be inverted
                if (pPolyEdge1.StartVertex != pPolyEdge2.EndVertex ||
                    pPolyEdge1.EndVertex != pPolyEdge2.StartVertex)
                {
                    IwAssert.Fails();
                    return false;
                }

                // Verify the start and end orientation mates also.
                IwPolyEdge pMatePolyEdge = pPolyEdge1.Mate;
                if (pPolyEdge1.EndVertex != pMatePolyEdge.StartVertex ||
                    pPolyEdge1.StartVertex != pMatePolyEdge.EndVertex)
                {
                    IwAssert.Fails();
                    return false;
                }

                // We also need to make sure that they are both in the brep.
                if (visitedVertices.Contains(pPolyEdge1.StartVertex) == false)
                {
                    IwAssert.Fails();
                    return false;
                }
                if (visitedVertices.Contains(pPolyEdge1.EndVertex) == false)
                {
                    IwAssert.Fails();
                    return false;
                }
            }

            // Check the polygons in the brep.
            GetPolyVertices(polyVertices);
            double tolerance = this.Tolerance;
            GetPolyFaces(polyFaces);
            foreach (IwPolyFace pPolyFace in polyFaces)
            {
                // Check its parent link.
                IwPolyShell pPolyShell = pPolyFace.PolyShell;
                if (pPolyShell == null)
                {
                    IwAssert.Fails();
                    return false;
                }
                IwPolyRegion pPolyRegion2 = pPolyShell.PolyRegion;
                if (pPolyRegion2 == null)
                {
                    IwAssert.Fails();
                    return false;
                }
                IwPolyBrep pPolyBrep = pPolyRegion2.PolyBrep;
                if (pPolyBrep == null || pPolyBrep != this)
                {
                    IwAssert.Fails();
                    return false;
                }

                // Make sure the facet isn't too tight.
                if (pPolyFace.Tolerance > (100 * tolerance))
                {
                    IwAssert.Fails();
                    return false;
                }

                // Check the facet's loops.
                pPolyFace.GetPolyLoops(polyLoops);
                // Every face needs at least one loop. The first loop is read as the outer
                // boundary.
                if (polyLoops.Size == 0)
                {
                    IwAssert.Fails();
                    return false;
                }

                // Check the parents of the poly edges and the poly loops.
                for (int i = 0; i < polyLoops.Size; i++)
                {
                    IwPolyLoop polyLoop = polyLoops[i];
                    // Loop 0 must have SameOrientation and every later loop OppositeOrientation. A
                    // mismatch raises the assertion but the walk continues.
                    if ((i == 0 && polyLoop.Orientation != IwOrientationType.SameOrientation) ||
                        (i != 0 && polyLoop.Orientation != IwOrientationType.OppositeOrientation))
                    {
                        IwAssert.Fails();
                    }

                    if (polyLoop.PolyFace != pPolyFace)
                    {
                        IwAssert.Fails();
                        return false;
                    }

                    // A loop with no first edge is empty and fails before its edges are walked.
                    IwPolyEdge pPolyEdge = polyLoop.FirstPolyEdge;
                    if (pPolyEdge == null)
                    {
                        IwAssert.Fails();
                        return false;
                    }

                    // Validate the radial if it exists - we need to check the radial of all edges
                    IwPolyEdge pRadialEdge = pPolyEdge.Radial;
                    // Only the first edge's radial is tested here. A radial without a loop or face
                    // is allowed only when it is a wire.
                    if (pRadialEdge != null &&
                        (pRadialEdge.PolyLoop == null || pRadialEdge.PolyFace == null))
                    {
                        // We can leave the manifold and dangling wire mesh edges unassigned to a face, so it is an error only
                        // if any other edges do not have this assignment
                        if (!pRadialEdge.IsWire())
                        {
                            IwAssert.Fails();
                            return false;
                        }
                    }

                    // Now iterate through all the edges
                    for (int j = 0; j < polyLoop.ListCount; j++)
                    {
                        // Check the polyedge tolerance.
                        if (pPolyEdge.Tolerance > (100 * tolerance))
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        // Check the parent link.
                        if (pPolyEdge.PolyFace != pPolyFace)
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        if (pPolyEdge.PolyLoop != polyLoop)
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        // Assert that the radial link is correct.
                        if (!IsNonManifold)
                        {
                            IwPolyEdge pNextRadialPolyEdge = pPolyEdge.m_pNextRadialE;
                            if (pNextRadialPolyEdge != null && pNextRadialPolyEdge.m_pLastRadialE != pPolyEdge)
                            {
                                IwAssert.Fails();
                                return false;
                            }
                        }

                        // Fetch the next edge CCW.
                        IwPolyEdge pNextPolyEdge = pPolyEdge.CCWPolyEdge;
                        IwAssert.NotNull(pNextPolyEdge);

                        // Verify the linkage is good.
                        if (pNextPolyEdge.CWPolyEdge != pPolyEdge ||
                            pNextPolyEdge.StartVertex != pPolyEdge.EndVertex)
                        {
                            IwAssert.Fails("Edge ordering is incorrect (in face)");
                            return false;
                        }

                        // Look up the two points of the edge.
                        IwPolyVertex pStartVertex = pPolyEdge.StartVertex;
                        IwPolyVertex pEndVertex = pPolyEdge.EndVertex;

                        // Check for the edges being duplicated data.
                        if (visitedVertices.Contains(pStartVertex) == false)
                        {
                            IwAssert.Fails();
                            return false;
                        }
                        if (visitedVertices.Contains(pEndVertex) == false)
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        // Check for the start vertex.
                        if (pPolyEdge.StartVertex != pStartVertex)
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        // Verify that the vertex is a starting PolyEdge.
                        if (pPolyEdge.m_pNextEdgeAtV.m_pPrevEdgeAtV != pPolyEdge)
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        // Verify that it is contained in the Brep.
                        if (pPolyEdge.PolyBrep != this)
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        // Continue to the next edge.
                        pPolyEdge = pNextPolyEdge;
                    }
                }
            }

            // Check the lamina edges.
            IwTArray<IwPolyEdge> laminaPolyEdges = new IwTArray<IwPolyEdge>();
            GetLaminaEdges(laminaPolyEdges);
            for (int i = 0; i < laminaPolyEdges.Size; i++)
            {
                IwPolyEdge pPolyEdge = laminaPolyEdges[i];

                // Validate that the lamina does not have any additional radials queued to it
                if (pPolyEdge.Radial == pPolyEdge)
                {
                    IwAssert.Fails();
                    return false;
                }

                // Even in our new mesh standard, the parents should be set.
                if (pPolyEdge.PolyLoop == null || pPolyEdge.PolyFace == null)
                {
                    IwAssert.Fails();
                    return false;
                }
            }

            // Now check the 3d wire edges that do not have polygons.
            GetWirePolyEdges(laminaPolyEdges);
            IwTArray<IwPolyEdge> vertexPolyEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge pPolyEdge in laminaPolyEdges)
            {
                pPolyEdge.GetAllNonManifoldRadials(nonManifoldRadialPolyEdges);

                // The poly edge should be connected to edges on its start vertex.
                pPolyEdge.StartVertex.GetStartingPolyEdges(vertexPolyEdges);
                // A wire edge must appear among the starting edges of its own start vertex.
                // Otherwise it cannot be reached from the vertex ring.
                if (vertexPolyEdges.Contains(pPolyEdge) == false)
                {
                    IwAssert.Fails();
                    return false;
                }

                // A wire edge must not list itself as its own radial.
                if (pPolyEdge.Radial == pPolyEdge)
                {
                    IwAssert.Fails();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Validate poly brep's data structure - passing this function indicates a good manifold or non-manifold brep.
        /// </summary>
        /// <param name="validateTopologyOnly">
        /// If true, only the topology of <c>this</c> is tested (performance}.
        /// If false, regular topology checks with strict geometry tests also occur (slow)
        /// </param>
        /// <returns>True if the brep passes validation, otherwise trigger assert if enabled, and return false.</returns>
        public bool ValidatePointers(bool validateTopologyOnly = true)
        {
            // Works for manifold and non-manifold breps alike. Each stage assumes the links
            // checked by the stages before it, so the order of the stages matters.
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>(64);
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyLoop> polyLoops = new IwTArray<IwPolyLoop>();
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            GetPolyVertices(polyVertices);
            HashSet<IwPolyVertex> visitedVertices = new HashSet<IwPolyVertex>();
            foreach (IwPolyVertex pPoly in polyVertices)
            {
                pPoly.GetStartingPolyEdges(startingEdges);
                // Every vertex must start at least one edge. An isolated vertex fails here, which
                // the non-manifold check does not test.
                if (startingEdges.Size == 0)
                {
                    IwAssert.Fails();
                    return false;
                }

                foreach (IwPolyEdge pPolyEdge in startingEdges)
                {
                    if (pPolyEdge.EndVertex == null)
                    {
                        IwAssert.Fails("Poly edge has no end vertex");
                        return false;
                    }

                    if (pPolyEdge.IsWire() && pPolyEdge.Radial == null)
                    {
                        IwAssert.Fails();
                        return false;
                    }
                }

                visitedVertices.Add(pPoly);
            }

            IwTArray<IwPolyShell> polyShells = new IwTArray<IwPolyShell>();
            IwTArray<IwPolyRegion> polyRegions = new IwTArray<IwPolyRegion>();
            GetPolyRegions(polyRegions);
            foreach (IwPolyRegion pPolyRegion in polyRegions)
            {
                pPolyRegion.GetPolyShells(polyShells);

                // There should be at least one shell.
                if (polyShells.Size == 0)
                {
                    IwAssert.Fails();
                    return false;
                }

                foreach (IwPolyShell pPolyShell in polyShells)
                {
                    // Check the pointer to IIwListOwner on each IwPolyShell.
                    if (pPolyShell.ListOwner != pPolyRegion)
                    {
                        IwAssert.Fails("IIwListOwner on IwPolyShell does not match");
                        return false;
                    }

                    // Get the polyfaces which the shell owns.
                    pPolyShell.GetPolyFaces(polyFaces);

                    // There should be at least one face.
                    if (polyFaces.Size == 0)
                    {
                        IwAssert.Fails("Number of faces is 0");
                        return false;
                    }

                    foreach (IwPolyFace pPolyFace in polyFaces)
                    {
                        // Check the backpointer.
                        if (pPolyFace.ListOwner != pPolyShell)
                        {
                            IwAssert.Fails("IIwListOwner on IwPolyFace does not match");
                            return false;
                        }
                    }
                }
            }

            IwTArray<IwPolyEdge> orientedPolyEdges1List = IwPolyEdge.CreateArray();
            // Check 3D polyedges in the brep - all edges of the brep, polygons or otherwise
            IwTArray<IwPolyEdge> allPolyEdgesList = new IwTArray<IwPolyEdge>();
            GetPolyEdges(allPolyEdgesList);
            foreach (IwPolyEdge pPolyEdge1 in allPolyEdgesList)
            {
                // Collects every edge running from this edge's start vertex to its end vertex, in
                // this direction only.
                pPolyEdge1.StartVertex.FindOrientedPolyEdgesBetween(pPolyEdge1.EndVertex, orientedPolyEdges1List);

                // Define its opposite edge (the pointer) and test it
                IwPolyEdge pPolyEdge2 = pPolyEdge1.Radial;
                // A null radial is accepted only when this edge is the only one running in its
                // direction. The edge then skips the vertex membership tests below.
                if (pPolyEdge2 == null)
                {
                    // Wire is assigned null radial, but if there is more than one edge we fail
                    if (orientedPolyEdges1List.Size > 1)
                    {
                        IwAssert.Fails();
                        return false;
                    }
                    continue;
                }

                // An edge whose radial is itself fails.
                if (pPolyEdge2 == pPolyEdge1)
                {
                    IwAssert.Fails();
                    return false;
                }

                // Checks for the case where the other existing edge is a wire
                if (pPolyEdge2.IsWire())
                {
                    // If neither edge is owned, fail
                    if (pPolyEdge2.ListOwner == null)
                        if (pPolyEdge1.ListOwner == null)
                        {
                            IwAssert.Fails();
                        }

                    // If the other edge is a wire, there should be only one edge in this direction
                    if (orientedPolyEdges1List.Size > 1)
                    {
                        IwAssert.Fails();
                        return false;
                    }
                }

                // If it is a manifold edge, it should be the ONLY edge in this direction
                if (pPolyEdge1.IsManifold())
                {
                    if (orientedPolyEdges1List.Size > 1)
                    {
                        IwAssert.Fails();
                        return false;
                    }
                }

                // The other pointer should also be a correct one
                if (pPolyEdge1.StartVertex != pPolyEdge2.EndVertex)
                {
                    if (pPolyEdge1.StartVertex != pPolyEdge2.StartVertex)
                    {
                        IwAssert.Fails();
                        return false;
                    }
                }

                if (pPolyEdge1.EndVertex != pPolyEdge2.StartVertex)
                {
                    if (pPolyEdge1.EndVertex != pPolyEdge2.EndVertex)
                    {
                        IwAssert.Fails();
                        return false;
                    }
                }

                // Both vertices are used by a polygon in this brep and will remain even if we skip the checks below
                if (visitedVertices.Contains(pPolyEdge1.StartVertex) == false)
                {
                    IwAssert.Fails();
                    return false;
                }

                if (visitedVertices.Contains(pPolyEdge1.EndVertex) == false)
                {
                    IwAssert.Fails();
                    return false;
                }
            }

            GetPolyVertices(polyVertices);
            // Coordinates are checked for NaN and infinity only in full mode. Topology-only runs
            // accept any coordinate values.
            if (!validateTopologyOnly)
            {
                // Check for valid vertex data.
                for (int i = 0; i < polyVertices.Size; i++)
                {
                    IwPolyVertex pVertex = polyVertices[i];
                    if (double.IsNaN(pVertex.Point.x) || double.IsNaN(pVertex.Point.y) || double.IsNaN(pVertex.Point.z))
                    {
                        IwAssert.Fails();
                        return false;
                    }
                    if (double.IsInfinity(pVertex.Point.x) || double.IsInfinity(pVertex.Point.y) || double.IsInfinity(pVertex.Point.z))
                    {
                        IwAssert.Fails();
                        return false;
                    }
                }
            }

            // Check the polygons in the brep.
            bool bIsWatertight = true;
            double tolerance = this.Tolerance;
            GetPolyFaces(polyFaces);
            for (int i = 0; i < polyFaces.Size; i++)
            {
                IwPolyFace pPolyFace = polyFaces[i];

                // Check its parent link.
                IwPolyShell pPolyShell = pPolyFace.PolyShell;
                if (pPolyShell == null)
                {
                    IwAssert.Fails();
                    return false;
                }
                IwPolyRegion pPolyRegion2 = pPolyShell.PolyRegion;
                if (pPolyRegion2 == null)
                {
                    IwAssert.Fails();
                    return false;
                }
                IwPolyBrep pPolyBrep = pPolyRegion2.PolyBrep;
                if (pPolyBrep == null || pPolyBrep != this)
                {
                    IwAssert.Fails();
                    return false;
                }

                // Make sure the facet isn't too tight.
                if (pPolyFace.Tolerance > (100 * tolerance))
                {
                    IwAssert.Fails();
                    return false;
                }

                // Check the facet's normal and point.
                IwVector3d polyFacePoint = new IwVector3d(0, 0, 0);
                IwVector3d polyFaceNormal = new IwVector3d(1, 1, 1);
                if (!validateTopologyOnly)
                {
                    polyFacePoint = pPolyFace.GetPoint(false);
                    pPolyFace.GetNormal(false, false, out polyFaceNormal);
                }
                pPolyFace.GetPolyLoops(polyLoops);

                // Check for the number of loops.
                if (polyLoops.Size == 0)
                {
                    IwAssert.Fails();
                    return false;
                }

                // Check the parents of the poly edges and the poly loops.
                for (int j = 0; j < polyLoops.Size; j++)
                {
                    IwPolyLoop polyLoop = polyLoops[j];
                    // Loop 0 must have SameOrientation and every later loop OppositeOrientation. A
                    // mismatch raises the assertion but the loop is still walked.
                    if ((j == 0 && polyLoop.Orientation != IwOrientationType.SameOrientation) ||
                        (j != 0 && polyLoop.Orientation != IwOrientationType.OppositeOrientation))
                    {
                        IwAssert.Fails();
                    }

                    // Check the back pointer to the PolyFace.
                    if (polyLoop.PolyFace != pPolyFace)
                    {
                        IwAssert.Fails();
                        return false;
                    }

                    // Check to see if a loop exists in the first place.
                    IwPolyEdge pPolyEdge = polyLoop.FirstPolyEdge;
                    if (pPolyEdge == null)
                    {
                        IwAssert.Fails();
                        return false;
                    }

                    // Validate the radial if it exists - we need to check the radial of all edges
                    IwPolyEdge pRadialEdge = pPolyEdge.Radial;
                    if (pRadialEdge != null &&
                        (pRadialEdge.PolyLoop == null || pRadialEdge.PolyFace == null))
                    {
                        // We can leave the manifold and dangling wire mesh edges unassigned to a face, so it is an error only
                        // if any other edges do not have this assignment
                        if (!pRadialEdge.IsWire())
                        {
                            IwAssert.Fails();
                            return false;
                        }
                    }

                    // Now iterate through all the edges
                    for (int iii = 0; iii < polyLoop.ListCount; iii++)
                    {
                        // Check the polyedge tolerance.
                        if (pPolyEdge.Tolerance > (100 * tolerance))
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        // Check the back pointer to the PolyFace.
                        if (pPolyEdge.PolyFace != pPolyFace)
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        // Check the back pointer to the PolyLoop.
                        if (pPolyEdge.PolyLoop != polyLoop)
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        // Assert that the radial link is correct.
                        if (!IsNonManifold)
                        {
                            IwPolyEdge pNextRadialPolyEdge = pPolyEdge.m_pNextRadialE;
                            if (pNextRadialPolyEdge != null && pNextRadialPolyEdge.m_pLastRadialE != pPolyEdge)
                            {
                                IwAssert.Fails();
                                return false;
                            }
                        }

                        // Fetch the next edge CCW.
                        IwPolyEdge pNextPolyEdge = pPolyEdge.CCWPolyEdge;
                        IwAssert.NotNull(pNextPolyEdge);

                        // Verify the linkage is good.
                        if (pNextPolyEdge.CWPolyEdge != pPolyEdge ||
                            pNextPolyEdge.StartVertex != pPolyEdge.EndVertex)
                        {
                            IwAssert.Fails("Edge ordering is incorrect (in face)");
                            return false;
                        }

                        // Look up the two points of the edge.
                        IwPolyVertex pStartVertex = pPolyEdge.StartVertex;
                        IwPolyVertex pEndVertex = pPolyEdge.EndVertex;

                        // Check for the edges being duplicated data.
                        if (visitedVertices.Contains(pStartVertex) == false)
                        {
                            IwAssert.Fails();
                            return false;
                        }
                        if (visitedVertices.Contains(pEndVertex) == false)
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        // Classic tests
                        if (!validateTopologyOnly)
                        {
                            IwVector3d vertDiff = pStartVertex.Point;
                            // Check for non-zero-length edges.
                            if (vertDiff.DistanceBetween(pEndVertex.Point) < 1e-12)
                            {
                                // If it is zero length, make sure the prev is equal to this.
                                if (pPolyEdge.CCWPolyEdge != pPolyEdge)
                                {
                                    IwAssert.Fails();
                                    return false;
                                }
                            }

                            // Check that the edge's points are both planar.   
                            Teltazo.SolidsSharp.Core.IwGeometryUtilities.PlanePointDistance(polyFacePoint, polyFaceNormal, pStartVertex.Point, out double dDistance1);
                            // Both endpoints must lie within the vertex's own tolerance and within
                            // the edge's tolerance of the face plane. The smaller of the two
                            // tolerances decides.
                            if (dDistance1 > pStartVertex.Tolerance || dDistance1 > pPolyEdge.Tolerance)
                            {
                                IwAssert.Fails();
                                return false;
                            }
                            Teltazo.SolidsSharp.Core.IwGeometryUtilities.PlanePointDistance(polyFacePoint, polyFaceNormal, pEndVertex.Point, out double dDistance2);
                            if (dDistance2 > pEndVertex.Tolerance || dDistance2 > pPolyEdge.Tolerance)
                            {
                                IwAssert.Fails();
                                return false;
                            }

                            // Check for non-zero-length curves.
                            IwVector3d startPt = pPolyEdge.StartPoint;
                            IwVector3d endPt = pPolyEdge.EndPoint;

                            // A squared distance of 1e-24 is the same 1e-12 length limit as above,
                            // measured on the edge's stored points rather than on its vertices.
                            if (startPt.DistanceBetweenSquared(endPt) < 1e-24)
                            {
                                // If it is zero length, make dangling wires and make NextEdge == this
                                if (pPolyEdge.CCWPolyEdge != pPolyEdge)
                                {
                                    IwAssert.Fails();
                                    return false;
                                }
                            }
                        }

                        // Check for the start vertex.
                        if (pPolyEdge.StartVertex != pStartVertex)
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        if (pPolyEdge.m_pNextEdgeAtV.m_pPrevEdgeAtV != pPolyEdge)
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        // Make sure the brep contains this edge
                        if (pPolyEdge.PolyBrep != this)
                        {
                            IwAssert.Fails();
                            return false;
                        }

                        // Now if the edge belongs to faces on both sides, we need to validate that the edges run in the opposite face loops
                        // A degenerate face on the other side is an error
                        IwPolyEdge pRadialWirePolyEdge = pPolyEdge.Radial;
                        if (null != pRadialWirePolyEdge)
                        {
                            // No need to check the binormals for edges in dangling wire faces
                            if (!pRadialWirePolyEdge.IsWire() && !validateTopologyOnly)
                            {
                                if (pRadialWirePolyEdge.PolyFace.IsDegenerate(true))
                                {
                                    IwAssert.Fails();
                                    return false;
                                }
                                IwVector3d otherBinormal = pPolyEdge.ComputeBinormal();
                                IwVector3d binormal = pRadialWirePolyEdge.ComputeBinormal();
                                // A binormal with squared length below 1e-24 has no usable
                                // direction, so the orientation of the two faces cannot be
                                // compared.
                                if (otherBinormal.LengthSquared() < 1e-24)
                                {
                                    IwAssert.Fails();
                                    return false;
                                }
                                if (binormal.LengthSquared() < 1e-24)
                                {
                                    IwAssert.Fails();
                                    return false;
                                }
                                double angle = otherBinormal.AngleBetweenInRadians(binormal);
                                // An angle near zero means both edges produce the same binormal,
                                // which this check takes to mean the two adjacent faces are wound
                                // inconsistently. It returns false after only a warning.
                                if (angle < 1e-12)
                                {
                                    IwAssert.Warning("Incorrect orientation for two adjacent polygons");
                                    return false;
                                }
                            }
                        }

                        // Once any lamina or non-manifold edge is found, the flag stays false and
                        // the remaining edges are no longer tested for it.
                        if (bIsWatertight)
                        {
                            if (pPolyEdge.IsLamina())
                            {
                                bIsWatertight = false;
                            }
                            if (!pPolyEdge.IsManifold())
                            {
                                bIsWatertight = false;
                            }
                        }

                        // Stop checking if this edge has an open radial or by itself.
                        if (pRadialWirePolyEdge != null)
                        {
                            // At this point the radial edge should be manifold
                            if (pPolyEdge.IsManifold() && pRadialWirePolyEdge != pPolyEdge)
                            {
                                // Check the mate and make sure it keeps the pattern.
                                if (pRadialWirePolyEdge.StartVertex != pPolyEdge.EndVertex)
                                {
                                    IwAssert.Fails();
                                    return false;
                                }
                                if (pRadialWirePolyEdge.EndVertex != pPolyEdge.StartVertex)
                                {
                                    IwAssert.Fails();
                                    return false;
                                }
                            }
                        }

                        // Continue to the next edge.
                        pPolyEdge = pNextPolyEdge;
                    }
                }
            }

            // Check the lamina edges.
            IwTArray<IwPolyEdge> laminaPolyEdges = new IwTArray<IwPolyEdge>();
            GetLaminaEdges(laminaPolyEdges);
            for (int i = 0; i < laminaPolyEdges.Size; i++)
            {
                IwPolyEdge pPolyEdge = laminaPolyEdges[i];

                // Validate that the lamina does not have any additional radials queued to it
                if (pPolyEdge.Radial == pPolyEdge)
                {
                    IwAssert.Fails();
                    return false;
                }

                // Even in our new mesh standard, the parents should be set.
                if (pPolyEdge.PolyLoop == null || pPolyEdge.PolyFace == null)
                {
                    IwAssert.Fails();
                    return false;
                }
            }

            // Now check the 3d wire edges that do not have polygons.
            GetWirePolyEdges(laminaPolyEdges);
            IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge pPolyEdge in laminaPolyEdges)
            {
                // The poly edge should be connected to edges on its start vertex.
                pPolyEdge.StartVertex.GetStartingPolyEdges(startingPolyEdges);
                // A wire edge must appear among the starting edges of its start vertex, so it can
                // be reached from the vertex ring.
                if (startingPolyEdges.Contains(pPolyEdge) == false)
                {
                    IwAssert.Fails();
                    return false;
                }

                if (pPolyEdge.Radial == pPolyEdge)
                {
                    IwAssert.Fails();
                    return false;
                }
            }

            return true;
        }

        #endregion
    }
}
