using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using ExtensionMethodsForSubDModeling = Teltazo.SolidsSharp.Polygon.ExtensionMethodsForSubDModeling;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// A traced area, comprised of a list of IwPolyFaces
/// </summary>
internal partial class IwTracedArea : IwAObject
{
    #region Methods

    /// <summary>
    /// Fix valence 5 or greater corners that are supposed to be quads
    /// </summary>
    internal void FixNonValence4Corners()
    {
        // Only 4 sided areas need to have their corners fixed
        if (TypeOfArea != AreaType.FourSided)
        {
            // Corner fixing applies only to AreaType.FourSided. The other four-sided kinds are
            // left as they are.
            return;
        }

        // Go through the boundary edges and try to fix any corners whose
        // valence is greater than 4.
        IwTArray<IwPolyEdge> edgesAtOrigPoint = new IwTArray<IwPolyEdge>();
        foreach (IwBoundaryEdge boundaryEdge in BoundaryEdges)
        {
            // Get the first vertex of this boundary as the corner starting point
            IwPolyVertex cornerVertex = boundaryEdge.Edges.FirstElement.StartVertex;

            // If this is a vertex of valence 4 or less then there is no fix
            int valence = cornerVertex.ComputeValence();
            // Only corners of valence 5 or more are moved. Corners of valence 4 or less already
            // fit a quad layout.
            if (valence > 4)
            {
                // Get this vertex in our current brep
                IwPolyVertex subbingCornerVertex = OrigToSubsetRel[cornerVertex] as IwPolyVertex;
                if (subbingCornerVertex != null)
                {
                    // Get the edges starting at this vertex.
                    subbingCornerVertex.GetStartingPolyEdges(edgesAtOrigPoint);

                    IwPolyEdge laminarEdge = null;
                    foreach (IwPolyEdge polyEdge in edgesAtOrigPoint)
                    {
                        // Only edges that still map into the subset brep are handled.
                        IwPolyEdge subbingPolyEdge = OrigToSubsetRel.GetFirst(polyEdge) as IwPolyEdge;
                        if (subbingPolyEdge != null)
                        {
                            if (polyEdge.EndVertex.IsLaminaVertex())
                            {
                                // Detach this edge, its radial and its end vertex from the relation
                                OrigToSubsetRel.RemoveFirst(polyEdge);
                                OrigToSubsetRel.RemoveFirst(polyEdge.Radial);
                                OrigToSubsetRel.RemoveFirst(polyEdge.EndVertex);

                                // A valence 2 vertex after this edge is detached as well
                                if (polyEdge.CCWPolyEdge.EndVertex.ComputeValence() == 2)
                                {
                                    IwPolyEdge nextEdge = polyEdge.CCWPolyEdge;
                                    IwPolyEdge edgeAfterNext = nextEdge.CCWPolyEdge;
                                    OrigToSubsetRel.RemoveFirst(nextEdge);
                                    OrigToSubsetRel.RemoveFirst(edgeAfterNext);
                                    OrigToSubsetRel.RemoveFirst(nextEdge.EndVertex);
                                }

                                // Get the direction we need to move this vertex
                                IwVector3d shiftDirection = polyEdge.CWPolyEdge.Radial.CWPolyEdge.CCWVector;

                                // Move this vertex
                                polyEdge.EndVertex.Point = polyEdge.StartPoint + shiftDirection;

                                // The end vertex of the next edge will be a valence 2
                                // vertex, one that does not exist orig data, we need to
                                // shift this as well.
                                IwPolyVertex vertex = polyEdge.CCWPolyEdge.EndVertex;
                                if (vertex.ComputeValence() == 2 && vertex.IsLaminaVertex())
                                {
                                    // Shift this as well.
                                    laminarEdge = polyEdge;
                                }
                            }
                        }
                    }


                    // Only the last laminar edge found also has its valence 2 follower moved, by
                    // its CW edge vector.
                    if (laminarEdge != null)
                    {
                        IwPolyVertex cornerVertexToShift = laminarEdge.CCWPolyEdge.EndVertex;
                        IwVector3d shiftDirection = laminarEdge.CWPolyEdge.CWVector;
                        cornerVertexToShift.Point = laminarEdge.EndPoint + shiftDirection;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Check if the top and bottom edges of this have matching number of polyedges.
    /// </summary>
    internal bool HasMatchingBoundaryEdges()
    {
        // This assumes exactly four sides, in the order west, north, east, south. An area with
        // fewer sides would index out of range.
        IwBoundaryEdge ccwMostEdge = BoundaryEdges[0];
        IwBoundaryEdge northBoundary = BoundaryEdges[1];
        IwBoundaryEdge cwMostEdge = BoundaryEdges[2];
        IwBoundaryEdge southBoundary = BoundaryEdges[3];

        if ((northBoundary.Edges.Size == southBoundary.Edges.Size) && (ccwMostEdge.Edges.Size == cwMostEdge.Edges.Size))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Creates new Faces that replaces all the previous ones that are part of this boundary.
    /// </summary>
    internal void RepaveWithFaces(bool doNonQuadFaces = false)
    {
        IwBoundaryEdge ccwMostEdge = BoundaryEdges[0];
        IwBoundaryEdge northBoundary = BoundaryEdges[1];
        IwBoundaryEdge cwMostEdge = BoundaryEdges[2];
        IwBoundaryEdge southBoundary = BoundaryEdges[3];

        // Do a 4 sided re-pave?
        if (TypeOfArea == AreaType.FourSided)
        {
            // Have to have matching sides to be re-paved
            if (HasMatchingBoundaryEdges())
            {
                if (!doNonQuadFaces)
                {
                    // The large count acts as no limit, so every row except the top is paved.
                    RepaveAllButTopRow(northBoundary, southBoundary, ccwMostEdge, 99999999);
                    
                    // The top row is missing, uses the existing edges from the northBoundary edge
                    // Get the last edge from the south boundary, it should be NE of our first edge of the northBoundary edge
                    int numberOfTops = ccwMostEdge.Edges.Size - 1;
                    IwPolyEdge northStartEdge = northBoundary.Edges.LastElement;
                    for (int i = 0; i < numberOfTops; i++)
                    {
                        IwPolyEdge newNorthEastEdge;
                        IwPolyFace newNorthFace;
                        IwPolyLoop newNorthLoop;

                        // The new edge joins the vertex two steps CCW with the start of the CW
                        // edge. This cuts one quad off the remaining face, and the cut-off face
                        // keeps northStartEdge.
                        northStartEdge.PolyFace.MakeManifoldEdge(northStartEdge.CCWPolyEdge.CCWPolyEdge, northStartEdge.CWPolyEdge, false, out newNorthEastEdge, out newNorthLoop, out newNorthFace, false);
                        AddFace(newNorthFace);

                        // The radial of the new edge lies on the leftover face, so the next cut
                        // continues from there.
                        northStartEdge = newNorthEastEdge.Radial;
                    }
                }
            }
            else
            {
                if (doNonQuadFaces)
                {
                    // We are marked as a quad but is not a 'square' considering our boundaries, re-pave anyway.
                    RepaveNonQuadWithFaces();
                }
            }
        }
        else
        {
            if (doNonQuadFaces)
            {
                // This is not a quad, repave it wholly.
                RepaveNonQuadWithFaces();
            }
        }
    }
    
    /// <summary>
    /// Smooth all the vertices in the interior, including the edges made during repaving
    /// </summary>
    internal void SmoothInteriorVertices()
    {
        // Get all the n-gon faces in this area
        IwTArray<IwPolyFace> nGonFaces = new IwTArray<IwPolyFace>();
        foreach (IwPolyFace face in FacesInArea)
        {
            // Faces with more than five edges count as n-gons. Their vertices are held fixed so
            // the quad wrap is kept.
            if (face.GetNumberOfPolyEdges() > 5)
            {
                nGonFaces.Add(face);
            }
        }

        // Get all interior vertices
        HashSet<IwPolyVertex> interiorVertices = GetInteriorVertices();

        // Remove from the interior vertex list, any that are part of the n-gons we have so far
        // They should not be moved as we work with them, would invalidated the quad wrap
        foreach (IwPolyFace nGon in nGonFaces)
        {
            foreach (IwPolyEdge polyEdge in nGon.GetPolyEdges())
            {
                if (interiorVertices.Contains(polyEdge.StartVertex))
                {
                    interiorVertices.Remove(polyEdge.StartVertex);
                }
            }
        }

        // Do the work
        // First we do a passing where we are fitting the surface and the original data both
        IwTArray<IwPolyVertex> targetedSmoothVertices = new IwTArray<IwPolyVertex>(interiorVertices);

        // With an approximating surface, 5 iterations at weight 1.0 suffice. Without one, 50
        // iterations at full weight are done against the original data. Either way a final 5
        // iteration pass at weight 0.5 uses Exec.Mesh.
        if (ApproximatingSurface != null)
        {
            Exec.OrigPoly.SmoothVerticesWithIntersection(targetedSmoothVertices, ApproximatingSurface, 5, 1.0, null);
        }
        else
        {
            Exec.OrigPoly.SmoothVerticesWithIntersection(targetedSmoothVertices, null, 50, 1.0, null);
        }

        // Do the last pass, using light weights and the limit data
        Exec.OrigPoly.SmoothVerticesWithIntersection(targetedSmoothVertices, null, 5, 0.5, Exec.Mesh);
    }

    /// <summary>
    /// Remove interior edges made when re-paving.
    /// </summary>
    /// <remarks>
    /// We are left with one face acting as our virtual area
    /// </remarks>
    internal void RemoveInteriorEdges()
    {
        // Find the interior edges in this area
        IwTArray<IwPolyEdge> interiorEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> boundaryEdges = new IwTArray<IwPolyEdge>();

        IwTArray<IwPolyFace> affectedFaces = new IwTArray<IwPolyFace>(FacesInArea);

        IwPolyBrep.FindInteriorAndBoundaryEdgesOfFaces(affectedFaces, interiorEdges, boundaryEdges);

        // Remove these edges
        Exec.OrigPoly.RemoveEdges(interiorEdges);
        
        // Remove all the affected faces from the optimizer
        foreach (IwPolyFace affectedFace in affectedFaces)
        {
            RemoveFace(affectedFace);
        }

        // Now, create a virtual face out of the boundary loop and replace all the
        // faces list with it
        IwPolyFace newFace = boundaryEdges[0].PolyFace;

        // Add back the virtual face (using all the shared edges)
        AddFace(newFace);
    }

    /// <summary>
    /// Returns all vertices that are interior to this boundary
    /// </summary>
    internal HashSet<IwPolyVertex> GetInteriorVertices()
    {
        // For example, a 3 by 3 grid of quads has 16 vertices. Twelve of them are on the boundary,
        // so 4 are returned.
        HashSet<IwPolyVertex> interiorVertices = new HashSet<IwPolyVertex>();

        // Get all the boundary vertices, do this first, we are gonna scan all the
        // faces anyway, there is some chance we will find boundary vertices here
        // when scanning the faces
        HashSet<IwPolyVertex> boundaryVertices = new HashSet<IwPolyVertex>();
        foreach (IwBoundaryEdge boundaryEdge in BoundaryEdges)
        {
            foreach (IwPolyEdge polyEdge in boundaryEdge.Edges)
            {
                boundaryVertices.Add(polyEdge.StartVertex);
            }
        }

        // Go through all the faces and get all the vertices that are not boundary, those
        // are the interior vertices of our area
        IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
        foreach (IwPolyFace face in FacesInArea)
        {
            face.GetPolyEdges(polyEdges);
            foreach (IwPolyEdge polyEdge in polyEdges)
            {
                IwPolyVertex vertex = polyEdge.StartVertex;
                if (!boundaryVertices.Contains(vertex))
                {
                    interiorVertices.Add(vertex);
                }
            }
        }

        return interiorVertices;
    }

    /// <summary>
    /// Find the boundary that contains this edge, return null if not found
    /// </summary>
    internal IwBoundaryEdge GetBoundaryEdgeOfEdge(IwPolyEdge edge)
    {
        if (BoundaryEdges == null)
        {
            return null;
        }

        foreach (IwBoundaryEdge boundaryEdge in BoundaryEdges)
        {
            foreach (IwPolyEdge testEdge in boundaryEdge.Edges)
            {
                // Edges are matched by identity, so an equal but separate edge is not found.
                if (ReferenceEquals(testEdge, edge))
                {
                    return boundaryEdge;
                }
            }
        }

        return null;
    }

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                Exec.Areas.Remove(this);

                // Remove us from the face to area map
                foreach (IwPolyFace face in FacesInArea)
                {
                    // Only entries still pointing to this area are removed. A face already handed
                    // to another area keeps its mapping.
                    if (Exec.FaceToAreaMap.ContainsKey(face) && ReferenceEquals(Exec.FaceToAreaMap[face], this))
                    {
                        Exec.FaceToAreaMap.Remove(face);
                    }
                }

                FacesInArea = null;

                // Get rid of the internal boundaries

                foreach (IwBoundaryEdge boundaryEdge in BoundaryEdges)
                {
                    boundaryEdge.Dispose();
                }

                // Each side is disposed before the list holding them.
                BoundaryEdges.Dispose();
                BoundaryEdges = null;
            }

            base.Dispose(disposing);
            IsDisposed = true;
        }
    }

    internal void MergeWith(IwTracedArea ftaToMerge)
    {
        // The faces are unmapped first, so that they can be mapped to this area when added. The
        // other area's Dispose then finds no entry that still points to it.
        ftaToMerge.DisconnectFacesFromOptimizer();

        foreach (IwPolyFace face in ftaToMerge.FacesInArea)
        {
            AddFace(face);
        }

        // Clearing the list keeps the other area's Dispose from touching faces that now belong to
        // this area.
        ftaToMerge.FacesInArea.Clear();

        ftaToMerge.Dispose();
    }

    #endregion

	#region Implementation of Object

	/// <summary>
	/// Creates a string from this object
	/// </summary>
	public override string ToString()
	{
        StringBuilder sb = new StringBuilder();
        // This writes one header line, then the four sides in order when there are exactly four.
        sb.AppendLine(NodeNumber + ") Type: " + TypeOfArea + " Faces: " + FacesInArea.Count + "****");

        if (BoundaryEdges.Size == 4)
        {
            IwBoundaryEdge cw = BoundaryEdges[0];
            IwBoundaryEdge no = BoundaryEdges[1];
            IwBoundaryEdge ccw = BoundaryEdges[2];
            IwBoundaryEdge so = BoundaryEdges[3];

            sb.AppendLine("    " + cw); // West
            sb.AppendLine("    " + no); // North
            sb.AppendLine("    " + ccw); // East
            sb.AppendLine("    " + so); // South
        }

        return sb.ToString();
    }

    #endregion

	/// <summary>
	/// All three four-sided kinds count, not just FourSided.
	/// </summary>
	internal bool IsFourSided()
	{
        if (TypeOfArea == AreaType.FourSided)
            return true;

        if (TypeOfArea == AreaType.FourSidedNatural)
            return true;

        if (TypeOfArea == AreaType.FourSidedWithCorner)
            return true;

        return false;
    }

    /// <summary>
    /// Remove all the valence 2 vertices from the boundary
    /// </summary>
    internal void RemoveValence2VerticesFromBoundaries()
    {
        foreach (IwBoundaryEdge boundary in BoundaryEdges)
        {
            bool finished = false;
            while (!finished)
            {
                finished = true;
                // Don't remove the 1st on the edge
                for (int e = 1; e < boundary.Edges.Size; e++)
                {
                    IwPolyEdge edge = boundary.Edges[e];
                    if (edge.StartVertex.ComputeValence() == 2)
                    {
                        Exec.OrigPoly.SqueezeEdge(edge, edge.EndVertex, false, true);
                        // Remove the edge as we dont want to use it anymore to compute the boundary and the next after that
                        boundary.Edges.RemoveAt(e);
                        finished = false;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Remove valence 2 vertices from inside of this area
    /// </summary>
    internal void RemoveValence2VerticesFromInside()
    {
        HashSet<IwPolyFace> affectedFaces = FacesInArea;
        IwTArray<IwPolyVertex> valence2Pvs = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

        // Gather all the valence 2 edges
        foreach (IwPolyFace face in affectedFaces)
        {
            face.GetPolyEdges(polyEdges);
            foreach (IwPolyEdge currEdge in polyEdges)
            {
                if (currEdge.StartVertex.ComputeValence() == 2)
                {
                    // AddUnique is needed because a vertex is visited once for every face around
                    // it. Squeezing it twice would act on an edge that no longer exists.
                    valence2Pvs.AddUnique(currEdge.StartVertex);
                }
            }
        }

        // Remove them and recompute the boundaries
        if (valence2Pvs.Size > 0)
        {
            foreach (IwPolyVertex valence2Pv in valence2Pvs)
            {
                Exec.OrigPoly.SqueezeEdge(valence2Pv.FirstPolyEdge, valence2Pv.FirstPolyEdge.EndVertex, false, true);
            }

            // Squeezing removes edges that the current sides refer to, so the sides are traced
            // again from scratch.
            CreateBoundaryEdges(10000);
        }
    }

    internal void DisconnectFacesFromOptimizer()
    {
        foreach (IwPolyFace face in FacesInArea)
        {
            Exec.FaceToAreaMap.Remove(face);
        }
    }

    internal void ReconnectFacesToOptimizer()
    {
        foreach (IwPolyFace face in FacesInArea)
        {
            // A face already mapped means two areas claim it. This is asserted rather than
            // overwritten.
            if (!Exec.FaceToAreaMap.ContainsKey(face))
            {
                Exec.FaceToAreaMap.Add(face, this);
            }
            else
            {
                IwAssert.Fails("ReconnectFacesToOptimizer");
            }
        }
    }

    internal bool IsEdgeVertexACornerBigFace(IwPolyEdge currEdge, IwPolyEdge ccwOfCurrEdge)
    {
        // Is this edge manifold and the edge we are testing are manifold and
        // both of them have a radial face inside this area (meaning they are
        // not boundaries at all) then no way that this could be a corner vertex

        if (ccwOfCurrEdge.IsManifold() && FacesInArea.Contains(ccwOfCurrEdge.Radial.PolyFace))
        {
            return false;
        }

        if (currEdge.IsManifold() && FacesInArea.Contains(currEdge.Radial.PolyFace))
        {
            return false;
        }
        
        // This angle is measured between the CW vector of currEdge and the CCW vector of the next
        // edge.
        double angleOfEdgePairDeg = currEdge.CWVector.AngleBetweenInDegrees(ccwOfCurrEdge.CCWVector);

        // Is the end vertex of the edge we are testing a corner?
        int testVertexValence = ccwOfCurrEdge.StartVertex.ComputeValence();

        // A vertex whose valence before any changes was not 4 is always a corner for big faces,
        // whatever its angle or current valence.
        if (Exec.OriginalVertexValence.ContainsKey(ccwOfCurrEdge.StartVertex))
        {
            if (Exec.OriginalVertexValence[ccwOfCurrEdge.StartVertex] != 4)
            {
                return true;
            }
        }

        // RULE: If valence == 2, angle is 90, no way
        if (testVertexValence <= 2)
        {
            return false;
        }

        // RULE: If valence == 3, angle <= 135, but only
        // if it is not boundary
        else if (testVertexValence <= 3)
        {
            // For valence 3, only a turn sharper than 135 degrees marks a corner.
            if (angleOfEdgePairDeg < 135.0)
            {
                return true;
            }

            // Not a corner
            return false;
        }
            // RULE: If valence >= 4, angle < 180 is good,
        // but only if it is not boundary

        else if (testVertexValence >= 4)
        {
            if (!ccwOfCurrEdge.StartVertex.IsLaminaVertex())
            {
                IwPolyFace face1 = ccwOfCurrEdge.PolyFace;
                IwPolyFace face2 = currEdge.PolyFace;

                return true;
            }
        }

        // It passes all, this edge is a corner vertex
        return true;
    }

    internal bool IsEdgeVertexACorner(IwPolyEdge currEdge, IwPolyEdge ccwOfCurrEdge, bool skipAngleTest = false)
    {
        // Is this edge manifold and the edge we are testing are manifold and
        // both of them have a radial face inside this area (meaning they are
        // not boundaries at all) then no way that this could be a corner vertex

        if (ccwOfCurrEdge.IsManifold() && FacesInArea.Contains(ccwOfCurrEdge.Radial.PolyFace))
        {
            return false;
        }

        if (currEdge.IsManifold() && FacesInArea.Contains(currEdge.Radial.PolyFace))
        {
            return false;
        }

        // This can happen when tracing 4 sided boundaries with '5 sided' corner vertex and there exists a
        // with boundaries on both sides (far with respect to corner vertex)
        if (ccwOfCurrEdge.IsManifold() && currEdge.IsManifold())
        {
            IwPolyFace faceOfCurrEdge = currEdge.PolyFace;

            if (faceOfCurrEdge.GetNumberOfPolyEdges() == 4)
            {
                // The indexer expects the face of currEdge to be mapped already. The radial faces
                // are looked up only if present.
                IwTracedArea ftaOfCcwTeOthersFace = Exec.FaceToAreaMap[faceOfCurrEdge];
                IwPolyFace facePairCurrEdge = currEdge.Radial.PolyFace;
                IwTracedArea ftaOfCurrEdgeFacePair = null;
                if (Exec.FaceToAreaMap.ContainsKey(facePairCurrEdge))
                {
                    ftaOfCurrEdgeFacePair = Exec.FaceToAreaMap[facePairCurrEdge];
                }

                IwPolyFace facePairCcwTeOthersFace = ccwOfCurrEdge.Radial.PolyFace;
                IwTracedArea ftaOfCcwTeOthersFacePair = null;
                if (Exec.FaceToAreaMap.ContainsKey(facePairCcwTeOthersFace))
                {
                    ftaOfCcwTeOthersFacePair = Exec.FaceToAreaMap[facePairCcwTeOthersFace];
                }

                if (ftaOfCcwTeOthersFace != null && ftaOfCcwTeOthersFacePair != null && ftaOfCurrEdgeFacePair != null)
                {
                    // If any two of the three faces around the vertex share an area, the vertex
                    // lies on a straight run of a side and is not a corner. Three different areas
                    // meeting there make it a corner.
                    if (ReferenceEquals(ftaOfCcwTeOthersFace, ftaOfCcwTeOthersFacePair) ||
                        ReferenceEquals(ftaOfCcwTeOthersFace, ftaOfCurrEdgeFacePair) ||
                        ReferenceEquals(ftaOfCcwTeOthersFacePair, ftaOfCurrEdgeFacePair))
                    {
                        return false;
                    }

                    return true;
                }
            }
        }

        // Test to see if we are a T-vertex - if so, we cannot be a corner
        if (ccwOfCurrEdge.IsTVertexEdge(30.0))
        {
            return false;
        }

        // Force recomputation
        ccwOfCurrEdge.PolyFace.GetNormal(true);

        // Does the angle of the edge we are testing with the next ccw edge, make
        // the edge we are testing a corner
        double angleOfEdgePairPositiveDegCCW = ccwOfCurrEdge.CalculatePositiveCCWAngleDeg();
        double angleOfEdgePairNegativeDeg = currEdge.CWVector.AngleBetweenInDegrees(ccwOfCurrEdge.CCWVector);

        // Is the end vertex of the edge we are testing a corner?
        int testVertexValence = ccwOfCurrEdge.StartVertex.ComputeValence();

        // RULE: If valence == 3, the angle must not exceed 160 (110 when skipping the angle test)
        if (testVertexValence == 3)
        {
            // Is this a boundary
            if (skipAngleTest)
            {
                // With skipAngleTest set, the valence 3 threshold tightens from 160 to 110
                // degrees.
                if (angleOfEdgePairPositiveDegCCW > 110.0)
                {
                    return false;
                }
            }
            else
            {
                if (angleOfEdgePairPositiveDegCCW > 160.0)
                {
                    return false;
                }
            }

            // This is a corner vertex
            return true;
        }

        // RULE: If valence == 4, it is a corner,
        // but only if it is not boundary

        else if (testVertexValence == 4)
        {
            if (!ccwOfCurrEdge.StartVertex.IsLaminaVertex())
            {
                IwPolyFace face1 = ccwOfCurrEdge.PolyFace;
                IwPolyFace face2 = currEdge.PolyFace;

                return true;
            }
        }

        // RULE: For all other valences, rely on the angle pair alone
        if (angleOfEdgePairPositiveDegCCW >= 135.0)
        {
            return false;
        }

        // It passes all, this edge is a corner vertex
        return true;
    }

    internal void TraceSingleBoundary(IwBoundaryEdge boundary, IwPolyEdge firstPolyEdge, out IwPolyEdge nextCornerEdge,
        bool bigFace)
    {
        IwBoundaryEdge ccwOfBoundary = boundary.CCWBoundaryEdge();
        IwPolyVertex ccwBoundaryStartVertex = null;
        // The CCW neighbour side may not be traced yet. In that case ccwBoundaryStartVertex stays
        // null and the stop-at-neighbour test never matches.
        if (ccwOfBoundary != null && ccwOfBoundary.Edges.Size > 0)
        {
            ccwBoundaryStartVertex = ccwOfBoundary.Edges.FirstElement.StartVertex;
        }

        int prevSize = 0;
        if (boundary.Edges.Size > 0)
        {
            prevSize = boundary.Edges.Size;
        }

        boundary.Edges.ReSet();
        boundary.Edges.Add(firstPolyEdge);
        
        nextCornerEdge = null;
        // We do these only in single step iterations, big faces can range 200x200, big loops
        // are possible.

        int prevSizeInLoop = -1;
        // Stop on a corner, or when a pass adds no edge, because the boundary size not changing
        // means no progress was made and looping again would only repeat it.
        while (nextCornerEdge == null && prevSizeInLoop != boundary.Edges.Size)
        {
            prevSizeInLoop = boundary.Edges.Size;
            IwPolyEdge currEdge = boundary.Edges.LastElement;
            IwPolyEdge ccwOfCurrEdge = currEdge.CCWPolyEdge;

            // Should the bigFace be true, let us check the angle differently
            if (bigFace)
            {
                if (IsEdgeVertexACornerBigFace(currEdge, ccwOfCurrEdge))
                {
                    nextCornerEdge = ccwOfCurrEdge;
                    break;
                }
                else
                {
                    // Nope, this is not a corner, presume it is a diagonal and continue
                    // If it is a boundary, we are in trouble, we will loop endlessly
                    boundary.Edges.Add(ccwOfCurrEdge);
                }
            }
            else
            {
                // If we have come back to the starting point of the CCW boundary of this boundary, we are done, otherwise we will cycle around
                if (ReferenceEquals(ccwOfCurrEdge.StartVertex, ccwBoundaryStartVertex))
                {
                    nextCornerEdge = ccwOfCurrEdge;
                    break;
                }
                // Check to see if we are a corner vertex
                else if (IsEdgeVertexACorner(currEdge, ccwOfCurrEdge))
                {
                    // Yes
                    // Mark the ending edge and quite
                    nextCornerEdge = ccwOfCurrEdge;
                    break;

                    // No, we are not a corner
                    // Check to see if the prev edge is boundary and the radial face of the edge we are testing is boundary
                    // We presume in this case, the cwMostEdge of this edge belongs to this boundary as well.
                    // NOTE: While the ccw most edge should match this case, invalid results can be generated
                    // when the intersection curves during FTA either did not match
                    // or if they were collinear.
                }
                else
                {
                    bool surgeryApplied = false;
                    int iterationCount = 0;
                    const int maxIterationCount = 100;

                    // Walk around the start vertex of ccwOfCurrEdge, hopping across radial faces
                    // that lie inside the area, until an edge leaving the area is found. The cap
                    // of 100 hops ends the trace with no corner edge instead of spinning on a
                    // broken fan.
                    while (true)
                    {
                        iterationCount++;

                        if (iterationCount > maxIterationCount)
                        {
                            nextCornerEdge = null;
                            return;
                        }

                        // Both edges are open, so there is no radial face to walk across. The turn
                        // between them is measured in the tangent plane of the vertex normal
                        // instead.
                        if (!ccwOfCurrEdge.IsManifold() && !currEdge.IsManifold())
                        {
                            // This happens with bad intersection curves, we apply a heuristic to see if
                            // this is what happened, basically, we compute what avg normal direction this edge would have if
                            // we moved it to correspond with the edge we are at and see if the angle is less than  45 deg
                            // if so, we stop

                            IwVector3d node4CCW = ccwOfCurrEdge.CCWVector;
                            IwVector3d node4 = currEdge.CCWVector;
                            IwVector3d node8 = ccwOfCurrEdge.StartVertex.ComputeAverageNormalNoRecompute(true);

                            // Move node4 vector to the node4 plane
                            IwGeometryUtilities.VectorProjectToPlane(node4CCW, node8, out node4CCW);
                            IwGeometryUtilities.VectorProjectToPlane(node4, node8, out node4);

                            // A turn of more than 45 degrees, once both vectors are projected onto
                            // the vertex plane, is taken as a corner.
                            if (node4CCW.AngleBetweenInDegrees(node4) > 45.0)
                            {
                                nextCornerEdge = ccwOfCurrEdge;
                                surgeryApplied = true;
                                break;
                            }
                            
                            // continue on
                            boundary.Edges.Add(ccwOfCurrEdge);
                            break;
                        }

                        IwPolyEdge radialOfCCW = ccwOfCurrEdge.Radial;
                        if (radialOfCCW != null)
                        {
                            IwPolyFace faceOfCcw = radialOfCCW.PolyFace;

                            if (!FacesInArea.Contains(faceOfCcw))
                            {
                                IwVector3d area = ccwOfCurrEdge.StartVertex.ComputeAverageNormalNoRecompute(true);

                                // A near-zero normal, with squared length below 1e-24, would make
                                // the later angle tests meaningless. Fall back to a recomputed
                                // normal, then to the other averaging mode, and only then give up.
                                if (area.LengthSquared() < 1e-24)
                                {
                                    area = ccwOfCurrEdge.StartVertex.ComputeAverageNormal(true);

                                    if (area.LengthSquared() < 1e-24)
                                    {
                                        area = ccwOfCurrEdge.StartVertex.ComputeAverageNormal(false);
                                    }
                                }

                                if (area.LengthSquared() < 1e-24)
                                {
                                    IwAssert.Fails();
                                    break;
                                }
                                
                                // Check to see if we are corner vertex
                                if (Exec.CornerVertices.Contains(ccwOfCurrEdge.StartVertex))
                                {
                                    nextCornerEdge = ccwOfCurrEdge;
                                    surgeryApplied = true;
                                    break;
                                }
                                else
                                {
                                    // continue on
                                    boundary.Edges.Add(ccwOfCurrEdge);
                                    break;
                                }
                            }
                            else
                            {
                                // The radial face is inside this area, so this edge is interior.
                                // Step to the next edge around the same vertex and test again.
                                ccwOfCurrEdge = radialOfCCW.CCWPolyEdge;
                                continue;
                            }
                        }
                        else
                        {
                            // No radial edge, continue on with this edge
                            boundary.Edges.Add(ccwOfCurrEdge);
                            break;
                        }
                    }

                    // Loop around again
                    if (surgeryApplied)
                    {
                        break;
                    }
                }
            }
        }

        // A retrace should never end with fewer edges than this side had before. A shrink is
        // asserted, not corrected.
        if (prevSize > boundary.Edges.Size)
        {
            IwAssert.Fails();
        }
    }

    internal bool ValidateBoundaryEdges()
    {
        // Get all the border edges
        HashSet<IwPolyEdge> boundaryPolyEdges = new HashSet<IwPolyEdge>();
        foreach (IwBoundaryEdge boundaryEdge in BoundaryEdges)
        {
            foreach (IwPolyEdge polyEdge in boundaryEdge.Edges)
            {
                boundaryPolyEdges.Add(polyEdge);
            }
        }

        // Check all affected faces
        IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
        foreach (IwPolyFace affectedFace in FacesInArea)
        {
            affectedFace.GetPolyEdges(faceEdges);
            foreach (IwPolyEdge faceEdge in faceEdges)
            {
                // Is manifold
                if (faceEdge.IsManifold())
                {
                    IwPolyFace faceOfRadial = faceEdge.Radial.PolyFace;
                    if (FacesInArea.Contains(faceOfRadial) == false)
                    {
                        if (!boundaryPolyEdges.Contains(faceEdge))
                        {
                            IwAssert.Fails();
                            return false;
                        }
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The direction bisects the CCW angle at the start vertex. For example, a 90 degree angle
    /// rotates the edge vector by 45 degrees about the normal.
    /// </summary>
    internal IwVector3d ComputeUnpavedEdgeOptimalDirection(IwPolyEdge edge)
    {
        IwVector3d area = edge.StartVertex.ComputeAverageNormal(true);

        double angleOfEdgePairDeg = edge.CalculatePositiveCCWAngleDeg(area);

        IwVector3d edgeOptimalDirection = edge.CCWVector;

        // Let us assume we are always using the same angle bisect case
        IwAxis2Placement axis2PlacementAngle = new IwAxis2Placement(false);

        // Rotate about the angle plane this bisect
        axis2PlacementAngle.RotateAboutAxisDegrees(angleOfEdgePairDeg / 2.0, area);

        // Transform the X axis vector to give the CCW angle bisecting vector of this angle
        IwVector3d angleDirection = axis2PlacementAngle.TransformVector(edgeOptimalDirection);

        // Probably not needed but make sure it is a unit length
        angleDirection.Unitize();

        if (edge.Radial != null)
        {
            // At an interior valence 3 vertex, the bisector is blended half and half with the CW
            // vector of the next edge across the radial. When verticalAngle is above 135 degrees,
            // that vector is used alone.
            if (edge.StartVertex.ComputeValence() == 3)
            {
                if (!edge.StartVertex.IsLaminaVertex())
                {
                    // This is a T vertex, complicated when the angle of this other
                    // edge is > 135 degrees, the vertical of this T, in this case
                    // we completely avoid trying to make the angle 90 degrees

                    // Compute the angle for this vertical of this T
                    double verticalAngle = edge.CCWVector.AngleBetweenInDegrees(edge.CWPolyEdge.CWVector);

                    bool verticalTooWide = false;
                    if (verticalAngle > 135.0)
                    {
                        verticalTooWide = true;
                    }

                    IwVector3d otherVector = edge.Radial.CCWPolyEdge.CWVector;
                    otherVector.Unitize();

                    IwVector3d average = (otherVector + angleDirection) / 2;
                    if (verticalTooWide)
                    {
                        average = otherVector;
                    }

                    average.Unitize();

                    return average;
                }
            }
        }

        return angleDirection;
    }

    internal IwVector3d ComputeEdgeOptimalDirection(IwPolyEdge edge)
    {
        IwVector3d area = edge.StartVertex.ComputeAverageNormal(true);

        // Can we find a radial face?
        if ((edge.Radial == null) || (area.LengthSquared() < 1e-24))
        {
            IwVector3d edgeOptimalDirection = edge.CCWVector;
            edgeOptimalDirection.Unitize();
            return edgeOptimalDirection;
        }

        double angleOfEdgePairDeg = edge.CalculatePositiveCCWAngleDeg(area);
        double angleOfNextEdgePairDeg = edge.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg(area);

        // Compute the 1/2 angle by averaging the two angles
        // negate this to fit our rotation convention
        double angleIncrementDeg = (angleOfEdgePairDeg + angleOfNextEdgePairDeg) / 2 - angleOfEdgePairDeg;

        // Transform the X axis vector to give the CCW angle bisecting vector of this angle
        IwAxis2Placement axis2PlacementAngle = new IwAxis2Placement(false);
        axis2PlacementAngle.RotateAboutAxisDegrees(-angleIncrementDeg, area);
        IwVector3d angleDirection = axis2PlacementAngle.TransformVector(edge.CCWVector);
        angleDirection.Unitize();

        if (edge.StartVertex.ComputeValence() == 4)
        {
            // At valence 4, the direction is pulled toward the opposite arm, through the CW
            // radial, so the result points across the chevron.
            IwPolyEdge yOfChevron = edge.CWPolyEdge.Radial;
            if (yOfChevron != null)
            {
                IwVector3d yDirection = yOfChevron.CWPolyEdge.CCWVector;
                yDirection.Unitize();
                angleDirection += yDirection;
                angleDirection.Unitize();
            }
        }

        return angleDirection;
    }

    internal IwVector3d ComputeOptimalCornerPoint(IwPolyEdge sideEdge, IwPolyEdge otherSide)
    {
        IwVector3d sideUnit = ComputeEdgeOptimalDirection(sideEdge);
        IwVector3d otherUnit = ComputeEdgeOptimalDirection(otherSide);

        double sideParameter;
        double otherParameter;
        IwGeometryUtilities.LineLineClosestPoint(sideEdge.StartPoint, sideUnit, otherSide.StartPoint, otherUnit,
            out sideParameter, out otherParameter);

        // The two direction lines may not meet in 3D. The midpoint of their closest points is used
        // as the corner.
        return (sideEdge.StartPoint + sideParameter * sideUnit + (otherSide.StartPoint + otherParameter * otherUnit)) / 2;
    }
}
