using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Construction;

namespace Teltazo.SubCommands;

/// <summary>
/// Common functions that are needed to manipulate polygonal representations of solids for many commands.
/// </summary>
public class IwPolyModelerFunctions
{
    /// <summary>
    /// Computes a unique list of vertex moves that is the sum total of distinct vertex point moves
    /// A vertex only has a single move but it can be the same move for many groups of polygon faces
    /// </summary>
    /// <param name="arrayOfVertexMoves">An array of dictionaries of vertex moves.</param>
    /// <returns>Returns a dictionary of vertex moves.</returns>
    public static Dictionary<IwPolyEdge, IwVector3d> CombineVertexMoves(IwTArray<Dictionary<IwPolyEdge, IwVector3d>> arrayOfVertexMoves)
    {
        Dictionary<IwPolyEdge, IwVector3d> combinedVertexMoves = [];

        for (int i = 0; i < arrayOfVertexMoves.Size; i++)
        {
            foreach (var kvp in arrayOfVertexMoves[i])
            {
                if (combinedVertexMoves.ContainsKey(kvp.Key))
                {
                    // A Dictionary value cannot be added to in place through this path, so the
                    // summed vector replaces the old entry. Example: (1,0,0) from one group plus
                    // (0,2,0) from another gives (1,2,0).
                    IwVector3d vectorMove = combinedVertexMoves[kvp.Key] + kvp.Value;
                    combinedVertexMoves.Remove(kvp.Key);
                    combinedVertexMoves.Add(kvp.Key, vectorMove);
                }
                else
                {
                    combinedVertexMoves.Add(kvp.Key, kvp.Value);
                }
            }
        }

        return combinedVertexMoves;
    }

    #region Compute functions

    /// <summary>
    /// Combine two points into a new C1 position between them.
    /// </summary>
    /// <param name="parameter"></param>
    /// <param name="p1"></param>
    /// <param name="p2"></param>
    /// <param name="p3"></param>
    /// <param name="p4"></param>
    /// <param name="newP2"></param>
    /// <param name="q2"></param>
    /// <param name="newP3"></param>
    public static void ComputeKnotInsertion(double parameter,
        IwVector3d p1, IwVector3d p2, IwVector3d p3, IwVector3d p4,
        out IwVector3d newP2, out IwVector3d q2, out IwVector3d newP3)
    {
        // Each weight pair sums to 1, so the new points are affine blends of neighbouring control
        // points. At parameter 0: newP2 = p1/3 + 2·p2/3, q2 = 2·p2/3 + p3/3, and newP3 = p3.
        newP2 = ((1.0 - parameter) / 3.0) * p1 + ((2.0 + parameter) / 3.0) * p2;
        q2 = ((2.0 - parameter) / 3.0) * p2 + ((1.0 + parameter) / 3.0) * p3;
        // At parameter 1 the blends shift one point along: newP2 = p2, q2 = p2/3 + 2·p3/3, and
        // newP3 = 2·p3/3 + p4/3.
        newP3 = ((3.0 - parameter) / 3.0) * p3 + ((0.0 + parameter) / 3.0) * p4;
    }

    /// <summary>
    /// Computes the average length of the passed in edges.
    /// </summary>
    /// <param name="edges">An array of polygon edges.</param>
    /// <returns>Returns the average length of the edges.</returns>
    public static double ComputeAverageEdgeLength(IwTArray<IwPolyEdge> edges)
    {
        double totalLength = 0;

        foreach (IwPolyEdge edge in edges)
        {
            totalLength += edge.Length();
        }

        // With no edges this is 0/0, which yields NaN for a double rather than throwing.
        return totalLength / edges.Size;
    }

    /// <summary>
    /// Computes the average length of the edges that are radial to the passed in edges. It also makes sure the
    /// CW and CCW edges are included.
    /// </summary>
    /// <param name="edges">An array of polygon edges.</param>
    /// <returns>Returns the average length of the balance of the edges.</returns>
    public static double ComputeAverageRadialAdjacentEdgeLength(IwTArray<IwPolyEdge> edges)
    {
        double totalLength = 0;
        int edgeCount = 0;

        foreach (IwPolyEdge loopEdge in edges)
        {
            IwPolyEdge radialEdge = loopEdge.Radial;

            // Only manifold radial edges add their two side edges, so edgeCount grows by 2 per
            // accepted edge. If none is accepted the result is 0/0, which is NaN.
            if (radialEdge != null && radialEdge.IsManifold())
            {
                totalLength += radialEdge.CCWPolyEdge.Length() + radialEdge.CWPolyEdge.Length();
                edgeCount += 2;
            }
        }

        return totalLength / edgeCount;
    }

    /// <summary>
    /// Computes an area for a polygon face.
    /// </summary>
    /// <param name="face">A polygon face.</param>
    /// <returns>Returns an area of the face.</returns>
    public static double ComputeFaceArea(IwPolyFace face)
    {
        IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
        face.GetPolyVertices(vertices);
        IwPolyVertex firstVertex = vertices[0];

        double area = 0.0;
        IwVector3d firstPoint = firstVertex.Point;
        // Fan triangulation from vertex 0. Each triangle's area is base (the edge from index to
        // index+1) times the height (the distance from vertex 0 to that edge's line) divided by 2.
        for (int index = 1; index <= vertices.Size - 2; index++)
        {
            IwPolyVertex startVertex = vertices[index];
            IwPolyVertex endVertex = vertices[index + 1];
            IwVector3d startPoint = startVertex.Point;
            IwVector3d endPoint = endVertex.Point;
            IwVector3d diff = endPoint - startPoint;
            double distance = 0.0;

            // Example for the unit square (0,0),(1,0),(1,1),(0,1): the two triangles each have
            // base 1 and height 1, giving 0.5 + 0.5 = 1. The terms are unsigned, so a non-convex
            // face is not reduced by reflex parts. Fewer than three vertices gives 0.
            IwGeometryUtilities.LinePointDistance(startPoint, diff, firstPoint, out distance);

            double diffLength = diff.Length();
            double triArea = ((distance * diffLength) / 2.0);
            area += triArea;
        }

        return area;
    }

    /// <summary>
    /// Returns an ordered list of edges across the selected sector of faces starting from the passed in edge
    /// as long as the edges belong to the passed in selected faces.
    /// </summary>
    /// <param name="edgeInSelectedSector">One edge in the sector.</param>
    /// <param name="selectedFaces">A dictionary of selected faces for quick lookup.</param>
    /// <param name="sectorEdges">An array of ordered sector edges from one end to the other in order from the starting edge.</param>
    /// <param name="closedSector"> Returns true if the sector is encapsulated and closed was found.</param>
    public static void ComputeSelectedFacesEdgeSector(IwPolyEdge edgeInSelectedSector,
        Dictionary<IwPolyFace, IwPolyFace> selectedFaces, IwTArray<IwPolyEdge> sectorEdges, out bool closedSector)
    {
        // Precondition: the seed edge must lie on a selected face. The sector then grows around
        // the seed edge's start vertex, first backwards and then forwards.
        IwAssert.IsTrue(selectedFaces.ContainsKey(edgeInSelectedSector.PolyFace), @"selectedFaces.ContainsKey(edgeInSelectedSector.PolyFace)");
        closedSector = false;

        sectorEdges.ReSet();
        sectorEdges.Add(edgeInSelectedSector);

        bool done = false;
        while (!done)
        {
            // Backward step: the radial of the previous edge in the face (the CW edge) is the next
            // edge around the same start vertex. It is inserted at the front so the array stays
            // ordered.
            IwPolyEdge nextRadialInSectorEdge = sectorEdges[0].CWPolyEdge.Radial;
            if (nextRadialInSectorEdge == null || nextRadialInSectorEdge.PolyFace == null)
            {
                break;
            }
            else if (selectedFaces.ContainsKey(nextRadialInSectorEdge.PolyFace))
            {
                // Meeting an edge that is already collected means the walk has gone fully around
                // the vertex inside the selection. The array is left partial and the sector is
                // flagged closed.
                if (sectorEdges.DoesContainElement(nextRadialInSectorEdge))
                {
                    closedSector = true;
                    return;
                }

                sectorEdges.InsertAt(0, nextRadialInSectorEdge);
            }
            else
            {
                done = true;
            }
        }

        done = false;
        while (!done)
        {
            // Forward step: crossing the last edge's radial and taking that face's CCW edge gives
            // the next edge that starts at the same vertex.
            IwPolyEdge nextRadialOutSectorEdge = sectorEdges.LastElement.Radial;
            if (nextRadialOutSectorEdge == null || nextRadialOutSectorEdge.PolyFace == null)
            {
                break;
            }
            else if (selectedFaces.ContainsKey(nextRadialOutSectorEdge.PolyFace))
            {
                if (sectorEdges.DoesContainElement(nextRadialOutSectorEdge))
                {
                    closedSector = true;
                    return;
                }

                // Only the CCW edge of the radial is stored. The membership test above checks the
                // radial itself, so closure is detected when the walk returns to a stored edge.
                sectorEdges.Add(nextRadialOutSectorEdge.CCWPolyEdge);
            }
            else
            {
                done = true;
            }
        }
    }

    /// <summary>
    /// Computes two movement vectors that represent the the starting point movement and the ending point movement of the
    /// end points of the passed in edge.
    /// </summary>
    /// <param name="laminaEdge">A lamina edge.</param>
    /// <param name="vertexMovement">A vertex movement description.</param>
    /// <param name="firstMovement">The movement magnitude.</param>
    /// <param name="startVertexMovement">A vector to add to the dictionary movement for the start point.</param>
    /// <param name="endVertexMovement">A vector to add to the dictionary movement for the end point.</param>
    public static void ComputeMovementVectorsForLaminaEdge(IwPolyEdge laminaEdge,
        IwVertexMovementDescription vertexMovement,
        double firstMovement, out IwVector3d startVertexMovement, out IwVector3d endVertexMovement)
    {
        // The start vertex moves along the edge before this lamina edge and the end vertex along
        // the edge after it. Both are taken as vectors pointing outward past the lamina edge.
        IwVector3d ccwStartEnd = laminaEdge.CWPolyEdge.CCWVector;
        double lengthStartEnd = ccwStartEnd.Length();
        IwVector3d cwEndStart = laminaEdge.CCWPolyEdge.CWVector;
        double lengthEndStart = cwEndStart.Length();

        // ExtendCurvature mirrors the direction through the next edge across the neighbouring
        // face. This continues the bend of the surface instead of extending straight.
        if (vertexMovement.MovementType == IwMovementType.ExtendCurvature)
        {
            IwPolyEdge nextStartEdge = laminaEdge.CWPolyEdge.CWPolyEdge;
            // Mirroring is skipped when the neighbour is a wire or missing. The straight direction
            // from above is then kept.
            if (nextStartEdge.Radial != null && !nextStartEdge.Radial.IsWire())
            {
                IwPolyEdge nextStartRadialEdge = nextStartEdge.Radial.CWPolyEdge;
                if (!nextStartRadialEdge.IsWire())
                {
                    IwVector3d nextCWStartEnd = nextStartRadialEdge.CWVector;
                    ccwStartEnd = nextCWStartEnd.MirrorVector(ccwStartEnd);
                }
            }

            IwPolyEdge nextEndEdge = laminaEdge.CCWPolyEdge.CCWPolyEdge;
            if (nextEndEdge.Radial != null && !nextEndEdge.Radial.IsWire())
            {
                IwPolyEdge nextEndRadialEdge = nextEndEdge.Radial.CCWPolyEdge;
                if (!nextEndRadialEdge.IsWire())
                {
                    IwVector3d nextCCWEndStart = nextEndRadialEdge.CCWVector;
                    cwEndStart = nextCCWEndStart.MirrorVector(cwEndStart);
                }
            }
        }

        ccwStartEnd.Unitize();
        cwEndStart.Unitize();

        // Relative and Absolute use the passed distance directly, because Relative has already
        // been converted to a length by the caller.
        if (vertexMovement.MagnitudeType == IwMagnitudeType.Relative || vertexMovement.MagnitudeType == IwMagnitudeType.Absolute)
        {
            lengthStartEnd = firstMovement;
            lengthEndStart = firstMovement;
        }
        // Distance is a percentage of each side edge's own length. Example: a side edge of length
        // 4 and a movement of 25 gives 1.
        if (vertexMovement.MagnitudeType == IwMagnitudeType.Absolute)
        {
            lengthStartEnd = lengthStartEnd * firstMovement / 100;
            lengthEndStart = lengthEndStart * firstMovement / 100;
        }

        startVertexMovement = ccwStartEnd * lengthStartEnd;
        endVertexMovement = cwEndStart * lengthEndStart;
    }

    /// <summary>
    /// Computes a movement from a passed in edge in a sector of polygon faces to compute an inset or outset. The
    /// polygon has already been split in half across the symmetry plane so at any edge center point in a sector boundary the
    /// subsequent inset vectors are at the centroid of the two symmetry planes.
    /// </summary>
    /// <param name="edgeOfVertexToMove">The polygon edge whose start vertex should be moved.</param>
    /// <param name="selectedFaces">A hash of selected faces.</param>
    /// <param name="proportionalToEdgeLength"> If true, use Beta weight averaging for inset direction.</param>
    /// <param name="symmetryCrossing">If the edges should be confined to the symetry plane in the bisection case.</param>
    /// <param name="movementVector">A vector for the movement of the start point of the edge.</param>
    /// <returns>If a vector in the sector is found.</returns>
    public static bool ComputeInsetVectorForSelectedSector(IwPolyEdge edgeOfVertexToMove,
        Dictionary<IwPolyFace, IwPolyFace> selectedFaces, bool proportionalToEdgeLength,
        bool symmetryCrossing, out IwVector3d movementVector)
    {
        IwTArray<IwPolyEdge> sectorEdges = new IwTArray<IwPolyEdge>();
        // The return value is not used here. The call only primes the start-vertex normal on the
        // edge before the sector edges are examined.
        edgeOfVertexToMove.ComputeEdgeStartVertexNormal(true, true);

        ComputeSelectedFacesEdgeSector(edgeOfVertexToMove, selectedFaces, sectorEdges, out bool closedSector);
        // A fully enclosed vertex has no boundary to inset from. It gets a zero vector and false,
        // so callers that ignore the result move it by nothing.
        if (closedSector)
        {
            movementVector = new IwVector3d(0, 0, 0);
            return false;
        }

        IwVector3d startVector = sectorEdges[0].CWPolyEdge.CWVector;
        IwVector3d endVector = sectorEdges.LastElement.CCWVector;
        IwVector3d avgVector = new IwVector3d(0, 0, 0);

        // Two sector edges share one face corner, so the edge between them already points inward
        // along the split.
        if (sectorEdges.Size == 2)
        {
            avgVector = sectorEdges[0].CCWVector;
        }
        else if (sectorEdges.Size > 2)
        {
            // Instead of computing normal using two edges the normal is computed as an averaging
            // approach on all the edges midpoints 
            IwVector3d sumVector = new IwVector3d(0, 0, 0);
            foreach (IwPolyEdge edge in sectorEdges)
            {
                IwVector3d spanVector = edge.CWPolyEdge.CWVector;
                IwVector3d eVector = edge.CCWVector;
                if (!proportionalToEdgeLength)
                {
                    spanVector.Unitize();
                    eVector.Unitize();
                }
                sumVector += spanVector + eVector;
            }
            sumVector.Unitize();
            avgVector = sumVector;
        }
        else
        {
            // A single-edge sector: the inset direction is the mean of the incoming and outgoing
            // edge directions, later flattened into the sector's tangent plane.
            if (!proportionalToEdgeLength)
            {
                startVector.Unitize();
                endVector.Unitize();
            }

            IwVector3d normalVector = (startVector + endVector) / 2.0;

            // Collinear opposite edges cancel to about zero. The edge binormal then supplies a
            // direction perpendicular to the edge.
            if (normalVector.LengthSquared() < 1e-24)
            {
                normalVector = sectorEdges[0].ComputeBinormal();
            }

            IwPolyEdge firstCCW = sectorEdges[0].CCWPolyEdge;
            IwPolyEdge firstCW = sectorEdges[0].CWPolyEdge;

            IwVector3d normalCCWFirst = firstCCW.ComputeEdgeStartVertexNormal(!proportionalToEdgeLength, true);
            IwVector3d normalCWFirst = firstCW.ComputeEdgeStartVertexNormal(!proportionalToEdgeLength, true);

            IwVector3d sectorNormal = normalCCWFirst + normalCWFirst;
            sectorNormal.Unitize();
            IwVector3d normalProjectedPlane = new IwVector3d(0, 0, 0);

            // Projection removes any normal component, so the inset stays in the surface rather
            // than lifting off it.
            IwGeometryUtilities.VectorProjectToPlane(normalVector, sectorNormal, out normalProjectedPlane);
            normalProjectedPlane.Unitize();

            avgVector = normalProjectedPlane;

            // reorient projected vector
            if (sectorEdges[0].CalculatePositiveCCWAngleDeg(sectorEdges[0].PolyFace.ComputeFaceNormal(false, true)) > 180.0)
            {
                avgVector = -avgVector;
            }
        }

        avgVector.Unitize();
        double rateAngleStart = avgVector.AngleBetweenInDegrees(startVector);
        double rateAngleEnd = avgVector.AngleBetweenInDegrees(endVector);

        // This is the mean of the angles to the two bounding edges, not a sine. The reciprocal
        // sine turns it into a distance that keeps a unit perpendicular offset from both edges.
        double insetSine = (rateAngleStart + rateAngleEnd) / 2;
        // Example: at a mean angle of 90 degrees the factor is 1; at 30 degrees it is 2. As the
        // angle approaches 0 the factor grows without bound.
        var insetDistance = 1 / System.Math.Sin(IwMath.DegreesToRadians(insetSine));
        movementVector = avgVector * insetDistance;
        // With symmetry crossing, a vertex on a symmetry plane slides along a boundary edge that
        // also lies on the plane. This keeps it on the plane, with unit length like the inset
        // vector.
        if (symmetryCrossing && sectorEdges[0].StartVertex.IsOnAnySymmetryPlane)
        {
            if (sectorEdges[0].EndVertex.IsOnAnySymmetryPlane)
            {
                movementVector = sectorEdges[0].CCWVector;
                movementVector.Unitize();
            }
            else if (sectorEdges.LastElement.CWPolyEdge.StartVertex.IsOnAnySymmetryPlane)
            {
                movementVector = sectorEdges.LastElement.CWPolyEdge.CWVector;
                movementVector.Unitize();
            }
        }

        return true;
    }

    /// <summary>
    /// Computes vertex movement for a transformation that is passed back in the vertexMovements dictionary.
    /// </summary>
    /// <param name="vertices">Can be a ConnectedComponentIterator or FaceGroupIterator taken from a polygon brep.</param>
    /// <param name="transform">The transformation to apply.</param>
    /// <param name="mirror"> Null if not mirrored else it is the middle axis.</param>
    /// <returns>Returns a dictionary of moves for a given component of polygon faces.</returns>
    public static Dictionary<IwPolyEdge, IwVector3d> ComputeVertexMovementsFromTransform(IwTArray<IwPolyVertex> vertices, IwAxis2Placement transform, IwAxis2Placement? mirror)
    {
        // Each move is keyed by the vertex's first edge. Callers read it back through that edge's
        // start vertex.
        Dictionary<IwPolyEdge, IwVector3d> vertexMovements1 = new Dictionary<IwPolyEdge, IwVector3d>(vertices.Size);

        foreach (IwPolyVertex vertex in vertices)
        {
            IwVector3d origVertex1 = vertex.Point;
            // Compute the rotated vertex and compute the displacement from the original vertex.
            IwVector3d vertex1 = transform.TransformPoint(origVertex1) - origVertex1;
            IwPolyEdge startEdge1 = vertex.EdgeList;

            // The key edge is expected to start at the vertex. Otherwise a message is raised, but
            // the move is still recorded.
            if (startEdge1.StartVertex != vertex)
            {
                IwAssert.Message("ComputeVertexMovementsFailure");
            }

            // For a mirrored instance the displacement is reflected, so the mirrored copy moves
            // symmetrically.
            if (mirror != null && mirror.Value.IsMirror)
            {
                vertex1 = mirror.Value.MirrorVector(vertex1);
            }

            vertexMovements1.Add(startEdge1, vertex1);
        }

        return vertexMovements1;
    }

    /// <summary>
    /// Computes vertex movement for a weighted vertex scale that is passed back in the vertexMovements dictionary.
    /// </summary>
    /// <param name="vertices">The weighted vertices to move.</param>
    /// <param name="scale">The scale factors along the axes of the transform.</param>
    /// <param name="transform">The placement in which the scale is applied.</param>
    /// <param name="instanceOrMirror">Instance or Mirror.</param>
    /// <param name="nodeTransform">A node transform that is used if it has a valid axis.</param>
    /// <returns>Returns a dictionary of moves for a given component of polygon faces.</returns>
    public static Dictionary<IwPolyEdge, IwVector3d> ComputeWeightedVertexMovementsFromScale(IwTArray<WeightedPolyVertex> vertices, IwVector3d scale, IwAxis2Placement transform, IwAxis2Placement instanceOrMirror, IwAxis2Placement nodeTransform)
    {
        Dictionary<IwPolyEdge, IwVector3d> vertexMovements1 = new Dictionary<IwPolyEdge, IwVector3d>(vertices.Size);

        IwAxis2Placement identity = new IwAxis2Placement(false);
        IwVector3d xAxis = transform.XAxis;
        IwVector3d yAxis = transform.YAxis;
        IwVector3d zAxis = transform.ZAxis;

        // The node transform is used only when it carries a non-zero X scale and a non-degenerate
        // X axis. Otherwise the vertices are scaled directly in model space.
        bool useNode = false;
        if (nodeTransform.Scale.x != 0)
        {
            var axis = nodeTransform.XAxis;
            if (axis.LengthSquared() > 1e-24)
            {
                useNode = true;
                identity = nodeTransform.Invert();
            }
        }


        foreach (WeightedPolyVertex weightedVertex in vertices)
        {
            IwPolyVertex vertex1 = weightedVertex.Vertex;
            double weight = weightedVertex.Weight;

            IwVector3d origVertex1 = vertex1.Point;
            // The order is mirror, then node, then scale, and the inverses are applied in reverse.
            // Changing it would scale around the wrong frame.
            if (instanceOrMirror.IsMirror)
            {
                origVertex1 = instanceOrMirror.MirrorPoint(origVertex1);
            }

            if (useNode)
            {
                origVertex1 = nodeTransform.TransformPoint(origVertex1);
            }

            // The point is expressed in the transform's local frame, scaled per axis there, and
            // mapped back. Example: local (2,1,0) with scale (0.5,1,1) becomes (1,1,0).
            IwVector3d normalAaxis = transform.InvertPoint3d(origVertex1);
            IwVector3d scaleOnaxis = normalAaxis.Multiply(scale);

            IwVector3d resultScaled = transform.TransformPoint(scaleOnaxis);
            if (useNode)
            {
                resultScaled = identity.TransformPoint(resultScaled);
            }

            if (instanceOrMirror.IsMirror)
            {
                resultScaled = instanceOrMirror.MirrorPoint(resultScaled);
            }

            // The weight blends between no move (0) and the full scale move (1). Example: weight
            // 0.5 gives half the displacement.
            IwVector3d diff = resultScaled - vertex1.Point;
            diff *= weight;
            IwPolyEdge startEdge1 = vertex1.EdgeList;
            vertexMovements1.Add(startEdge1, diff);
        }

        return vertexMovements1;
    }

    /// <summary>
    /// Same as the scale variant but applies a full placement. The node frame counts as absent when
    /// its X axis is near zero length.
    /// </summary>
    public static Dictionary<IwPolyEdge, IwVector3d> ComputeWeightedVertexMovementsFromTransform(IwTArray<WeightedPolyVertex> vertices, IwAxis2Placement transform, IwAxis2Placement instanceOrMirror, IwAxis2Placement nodeTransform)
    {
        IwAxis2Placement identity = new IwAxis2Placement(false);

        bool useNode = true;
        if (nodeTransform.XAxis.LengthSquared() < 1e-24)
        {
            useNode = false;
        }
        else
        {
            identity = nodeTransform.Invert();
        }

        Dictionary<IwPolyEdge, IwVector3d> vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>(vertices.Size);

        foreach (WeightedPolyVertex weightedVertex in vertices)
        {
            IwPolyVertex vertex1 = weightedVertex.Vertex;
            double weight = weightedVertex.Weight;

            IwVector3d origVertex = vertex1.Point;
            if (instanceOrMirror.IsMirror)
            {
                origVertex = instanceOrMirror.MirrorPoint(origVertex);
            }

            if (useNode)
            {
                origVertex = nodeTransform.TransformPoint(origVertex);

            }
            IwVector3d result = transform.TransformPoint(origVertex);

            // The original point is mapped back too, so the difference is measured in the vertex's
            // own space and stays correct under the node and mirror frames.
            if (useNode)
            {
                origVertex = identity.TransformPoint(origVertex);
                result = identity.TransformPoint(result);
            }

            if (instanceOrMirror.IsMirror)
            {
                origVertex = instanceOrMirror.MirrorPoint(origVertex);
                result = instanceOrMirror.MirrorPoint(result);
            }

            IwVector3d diff = result - origVertex;
            diff = diff * weight;
            IwPolyEdge startEdge1 = vertex1.EdgeList;
            // Vertices without any edge are skipped, because the edge is the dictionary key.
            if (startEdge1 is not null)
            {
                vertexMovements.Add(startEdge1, diff);
            }
        }

        return vertexMovements;
    }

    /// <summary>
    /// Computes an array of vertex key movement description pairs from a group of polygon faces.
    /// There can be many groups where the function gets called repeatedly.
    /// </summary>
    /// <param name="faceGroups">The connected components of a polygon brep.</param>
    /// <param name="movementDescription">The movement description.</param>
    /// <param name="vertexMovements">An array of vertex to movement pairs.</param>
    /// <param name="executive">The current executive to determine if symmetry is being used.</param>
    public static void ComputeFaceGroupsVertexMoves(IwTGroups<IwPolyFace> faceGroups,
        IwVertexMovementDescription movementDescription, Dictionary<IwPolyEdge, IwVector3d> vertexMovements, AbstractExecutive? executive = null)
    {
        // The output is cleared once here. Each group then adds its own keys, and an edge
        // appearing in two groups would throw on the duplicate Add.
        vertexMovements.Clear();

        for (int index = 0; index < faceGroups.Size; index++)
        {
            ComputeFaceGroupVertexMoves(index, faceGroups, movementDescription, vertexMovements, executive);
        }
    }

    /// <summary>
    /// Computes centroid of passed in faces
    /// </summary>
    /// <param name="faces"></param>
    /// <returns></returns>
    public static IwVector3d ComputeCentroidOfFaces(IwTArray<IwPolyFace> faces)
    {
        // Each vertex counts once even when shared by several faces, so the result is the mean of
        // distinct vertices. No faces gives 0/0, which is NaN per component.
        Dictionary<IwPolyVertex, IwPolyVertex> uniqueVertices = new Dictionary<IwPolyVertex, IwPolyVertex>();
        IwTArray<IwPolyVertex> faceVertices = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyVertex> faceSubDVertices = new IwTArray<IwPolyVertex>();
        int vertexCount = 0;
        IwVector3d totalPoints = new IwVector3d(0, 0, 0);

        foreach (IwPolyFace face in faces)
        {
            face.GetPolyVertices(faceVertices);
            foreach (IwPolyVertex vertex1 in faceVertices)
            {
                if (!uniqueVertices.ContainsKey(vertex1))
                {
                    uniqueVertices.Add(vertex1, vertex1);
                    vertexCount++;
                    totalPoints += vertex1.Point;
                }
            }
        }

        return totalPoints / vertexCount;
    }

    /// <summary>
    /// Computes an array of movements that goes to each unique vertex in a group of Polygon lamina edges that are passed in for a single edge group.
    /// </summary>
    /// <param name="groupIndex">The selected edge group to compute moves.</param>
    /// <param name="edgeGroups">The array of edge groups to compute moves.</param>
    /// <param name="movementDescription">The movement description.</param>
    /// <param name="vertexMovements">An array of vertex key movement description pairs.</param>
    public static void ComputeEdgeGroupVertexMoves(int groupIndex,
        IwTGroups<IwPolyEdge> edgeGroups, IwVertexMovementDescription movementDescription,
        Dictionary<IwPolyVertex, IwVector3d> vertexMovements)
    {
        vertexMovements.Clear();

        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

        edgeGroups.GetObjectsInGroup(groupIndex, edges);

        double movementDistance = movementDescription.FirstMovementDistance;
        double secondMovementDistance = movementDescription.OptionalSecondMovementDistance;

        // Relative distances are percentages of the group's average edge length. Example: 10 with
        // an average length of 2 gives 0.2. The converted values are stored for reuse as previous
        // movements.
        if (movementDescription.MagnitudeType == IwMagnitudeType.Relative)
        {
            double averageLength = 0;
            foreach (IwPolyEdge edge in edges)
            {
                averageLength += edge.Length();
            }
            double averageEdgeLength = averageLength / edges.Size;

            movementDistance = movementDistance * averageEdgeLength / 100;
            secondMovementDistance = secondMovementDistance * averageEdgeLength / 100;

            movementDescription.PreviousFirstMovement = movementDistance;
            movementDescription.PreviousSecondMovement = secondMovementDistance;
        }

        if (movementDescription.MovementType == IwMovementType.ExtendTangent ||
            movementDescription.MovementType == IwMovementType.ExtendCurvature ||
            movementDescription.MovementType == IwMovementType.ExtendOutward)
        {
            foreach (IwPolyEdge laminaEdge in edges)
            {
                ComputeMovementVectorsForLaminaEdge(laminaEdge, movementDescription, movementDistance, out IwVector3d startVertexMove, out IwVector3d endVertexMove);

                // A vertex shared by two lamina edges gets the mean of both directions, resized to
                // movementDistance.
                if (!vertexMovements.ContainsKey(laminaEdge.StartVertex))
                {
                    vertexMovements.Add(laminaEdge.StartVertex, startVertexMove);
                }
                else
                {
                    IwVector3d currMove = vertexMovements[laminaEdge.StartVertex];
                    vertexMovements.Remove(laminaEdge.StartVertex);
                    IwVector3d vertexMove = (currMove + startVertexMove) / 2;
                    // If the two directions cancel, the old entry has already been removed and
                    // nothing is re-added. That vertex then gets no move.
                    if (vertexMove.LengthSquared() > 1e-24)
                    {
                        vertexMove.Unitize();
                        vertexMove *= movementDistance;
                        vertexMovements.Add(laminaEdge.StartVertex, vertexMove);
                    }
                }
                if (!vertexMovements.ContainsKey(laminaEdge.EndVertex))
                {
                    vertexMovements.Add(laminaEdge.EndVertex, endVertexMove);
                }
                else
                {
                    IwVector3d currMove = vertexMovements[laminaEdge.EndVertex];
                    vertexMovements.Remove(laminaEdge.EndVertex);
                    IwVector3d vertexMove = (currMove + endVertexMove) / 2;
                    if (vertexMove.LengthSquared() > 1e-24)
                    {
                        vertexMove.Unitize();
                        vertexMove *= movementDistance;
                        vertexMovements.Add(laminaEdge.EndVertex, vertexMove);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Computes the point a vertex will be at after a move has taken place. This is useful in the creation of NURBS data
    /// as well as computing vectors to the moved face in the extract edges command and when the bevels are unique.
    /// </summary>
    /// <param name="vert">A polygon vertex.</param>
    /// <param name="vertexMovements">An array of vertex key movement description pairs.</param>
    /// <returns>Returns a vector to the new location of the vertex.</returns>
    public static IwVector3d ComputeVertPointAfterMove(IwPolyVertex vert, Dictionary<IwPolyVertex,
        IwVector3d> vertexMovements)
    {
        // A vertex with no entry stays where it is.
        IwVector3d vertPoint = vert.Point;
        if (vertexMovements.ContainsKey(vert))
        {
            vertPoint += vertexMovements[vert];
        }

        return vertPoint;
    }

    /// <summary>
    /// Computes a control point that is some distance towards the inside of the edge between the start and end vertexes of said edge.
    /// This operation creates a better control point position that is more true to the varying curving patch surface.
    /// </summary>
    /// <param name="edge">The edge which will have a new control point added or moved.</param>
    /// <param name="edgeParameter">The parameter on the edge to evaluate.</param>   
    /// <param name="curvaturePoint">The local curvature point in model space which may have moved towards the inside of the patch edge curve.</param>
    public static void ComputeCurvaturePointOnEdge(IwPolyEdge edge, double edgeParameter, out IwVector3d curvaturePoint)
    {
        // Starts from the straight point on the edge and pulls it toward a smooth curve through
        // the loop.
        edge.EvaluatePoint(edgeParameter, out curvaturePoint);

        IwTArray<IwPolyEdge> edgesBeforeStartEdge = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> edgesAfterStartEdge = new IwTArray<IwPolyEdge>();
        // One neighbour edge on each side of the loop is taken, if one exists, so the curve sees
        // the curvature across the edge.
        ExtensionMethodsForSubDModeling.GetValence4EdgeLoop(edge.PolyBrep, edge, edgesBeforeStartEdge, edgesAfterStartEdge, 1, 1, false);

        IwTArray<double> knots = new IwTArray<double>();
        // Knots are whole-number indexes: -1 and 2 are added only when a neighbour exists, and the
        // edge itself spans 0 to 1.
        if (edgesBeforeStartEdge.Size > 0)
        {
            knots.Add(-1);
        }

        knots.Add(0);
        knots.Add(1);

        if (edgesAfterStartEdge.Size > 0)
        {
            knots.Add(2);
        }

        edgesBeforeStartEdge.Add(edge);
        edgesBeforeStartEdge.Append(edgesAfterStartEdge);

        IwCurve? vbCurve = CreateVBCurve(edgesBeforeStartEdge, null, null, knots, edge.Tolerance);

        if (vbCurve != null)
        {
            IwVector3d evaluatedVertices = new IwVector3d();
            IwSolution solverStart = new IwSolution();
            vbCurve.LocalPointSolve(vbCurve.NaturalInterval, IwSolverOperationType.Minimize, curvaturePoint, null, null, null, edgeParameter, out bool openSolverPointWithDistanceConstraint, ref solverStart);

            if (openSolverPointWithDistanceConstraint)
            {
                double solverParam = solverStart.StartValues[0];

                vbCurve.EvaluatePoint(solverParam, out evaluatedVertices);

                double edgeLength = edge.Length();
                // The allowed move is largest at mid-edge and zero at both ends: L·(1 − √(2|t −
                // 0.5|))·(1 − √2/2).
                double distFromEndsPower05 = 2 * System.Math.Abs(solverParam - 0.5);
                // Example: L = 1 at t = 0.5 allows about 0.293. At t = 0 or 1 it allows 0, so edge
                // endpoints never move.
                double computedSurfaceMoveLength = edgeLength * (1 - System.Math.Sqrt(distFromEndsPower05)) * (1 - (System.Math.Sqrt(2) / 2));

                IwVector3d evaluatedSurface = evaluatedVertices - curvaturePoint;
                // A pull longer than the cap is shortened to the cap. Otherwise the curve point is
                // used as is.
                if (evaluatedSurface.Length() > computedSurfaceMoveLength)
                {
                    evaluatedSurface.Unitize();
                    evaluatedSurface *= computedSurfaceMoveLength;

                    curvaturePoint = curvaturePoint + evaluatedSurface;
                }
                else
                {
                    curvaturePoint = evaluatedVertices;
                }
            }

        }
    }

    /// <summary>
    /// Determines if the point is on the edge. If the point is moved to a new position on  screen the edge could lose the tangent match to  the  model. 
    /// </summary>
    /// <param name="edge"> A polygon edge where the start point will be moved on.</param>
    /// <param name="newPoint">The request model space vector that will be the edge start point.</param>
    /// <param name="executive">The current executive to determine if symmetry is being used.</param>
    /// <param name="symmetryCrossing">This is a rule that confines inset to the top side of the plane.</param>
    /// <returns>A new vector that pegs the input  point to  the end of the edge if the tangent is not planar with the normal is used.</returns>
    public static IwVector3d UpdateEdgeStartPointForSymmetry(IwPolyEdge edge, IwVector3d newPoint,
         AbstractExecutive? executive, bool symmetryCrossing = false)
    {
        IwVector3d snappedEndPoint = new IwVector3d();
        if (executive is not null && executive.UsingSymmetry)
        {
            IwGeometryUtilities.PointProjectToPlane(newPoint, executive.SymmetryPlane.Origin, executive.SymmetryPlane.ZAxis,
                  out snappedEndPoint);
            // A point within 1/1000 of the edge length from the symmetry plane is snapped onto it.
            // This absorbs numeric drift.
            if (snappedEndPoint.DistanceBetween(newPoint) < (edge.Length() / 1000))
            {
                newPoint = snappedEndPoint;
            }
            else if (edge.StartVertex.IsOnSymmetryZPlane && symmetryCrossing) // e.g. splitting a rim crossing symmetry
            {
                newPoint = snappedEndPoint;
            }
            else
            {
                IwVector3d diff = newPoint - snappedEndPoint;
                // A point that ends up on the negative side of the plane normal is clamped onto
                // the plane. Points on the positive side pass unchanged.
                if (diff.Dot(executive.SymmetryPlane.ZAxis) < 0)
                {
                    newPoint = snappedEndPoint;
                }
            }
        }

        return newPoint;
    }

    /// <summary>
    /// Computes an array of movements that goes to each unique vertex in a group of Polygon faces that are passed in for a single face group.
    /// </summary>
    /// <param name="groupIndex">The selected face group to compute moves.</param>
    /// <param name="faceGroups">The array of face groups to compute moves.</param>
    /// <param name="movementDescription">The movement description.</param>
    /// <param name="vertexMovements">An array of vertex key movement description pairs.</param>
    /// <param name="executive">The current executive to determine if symmetry is being used.</param>
    public static void ComputeFaceGroupVertexMoves(int groupIndex, IwTGroups<IwPolyFace> faceGroups,
        IwVertexMovementDescription movementDescription, Dictionary<IwPolyEdge, IwVector3d> vertexMovements,
        AbstractExecutive? executive)
    {
        IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();

        faceGroups.GetObjectsInGroup(groupIndex, faces);

        IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();

        double movementDistance = movementDescription.FirstMovementDistance;
        double secondMovementDistance = movementDescription.OptionalSecondMovementDistance;

        // Transformation moves return early. Inset, bevel, rotation and scale steps do not apply
        // to them.
        if (movementDescription.MovementType == IwMovementType.Transformation)
        {
            IwAxis2Placement trans = movementDescription.Transformation;
            IwVector3d scale = trans.Scale;
            // Non-unit scale is applied about the average of all face-corner points in the group.
            // A vertex shared by several faces weighs more in that average.
            if (scale.x != 1 || scale.y != 1 || scale.z != 1)
            {
                IwVector3d modelScale = scale;
                IwTArray<WeightedPolyVertex> vertices = new IwTArray<WeightedPolyVertex>();
                Dictionary<IwPolyVertex, IwPolyEdge> tempPolyVertToEdge = new Dictionary<IwPolyVertex, IwPolyEdge>();
                IwVector3d avgPt = IwVector3d.Zero;
                int countpt = 0;

                foreach (IwPolyFace face in faces)
                {
                    face.GetPolyEdges(faceEdges);
                    foreach (IwPolyEdge edge in faceEdges)
                    {
                        avgPt += edge.StartPoint;
                        countpt++;
                        if (!tempPolyVertToEdge.ContainsKey(edge.StartVertex))
                        {
                            tempPolyVertToEdge.Add(edge.StartVertex, edge);
                            vertices.Add(new WeightedPolyVertex(edge.StartVertex, 1.0));
                        }
                    }
                }

                avgPt /= countpt;
                IwAxis2Placement avgPtToPlanePlacement = new IwAxis2Placement(false);
                // The scale frame uses the transformation's axes but is re-origined at the group
                // average, so the group scales in place.
                avgPtToPlanePlacement.SetCanonical(avgPt, movementDescription.Transformation.XAxis, movementDescription.Transformation.YAxis);
                IwVector3d scale2 = movementDescription.Transformation.Scale;
                IwAxis2Placement instance = movementDescription.MirrorTransformation;
                IwAxis2Placement axis = new IwAxis2Placement(false);
                // The node frame passed here has a zero scale, so the node-transform branch inside
                // the scale routine is never taken.
                foreach (KeyValuePair<IwPolyEdge, IwVector3d> iwVector3d in ComputeWeightedVertexMovementsFromScale(vertices, modelScale, avgPtToPlanePlacement, instance, axis))
                {
                    IwPolyVertex key = iwVector3d.Key.StartVertex;
                    if (tempPolyVertToEdge.ContainsKey(key))
                    {
                        // Moves come back keyed by vertex edges. They are re-keyed to the face
                        // edge first recorded for that vertex, so all later lookups in this group
                        // use the same key.
                        vertexMovements.Add(tempPolyVertToEdge[key], iwVector3d.Value);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
            }
            else
            {
                foreach (IwPolyFace face in faces)
                {
                    face.GetPolyEdges(faceEdges);
                    foreach (IwPolyEdge edge in faceEdges)
                    {
                        // Each face edge gets its own entry, so a vertex shared by faces gets one
                        // identical move per edge.
                        if (!vertexMovements.ContainsKey(edge))
                        {
                            IwVector3d result;
                            trans.TransformPoint(edge.StartPoint, out result);
                            IwAxis2Placement instance = movementDescription.MirrorTransformation;
                            if (instance.IsMirror)
                            {
                                IwVector3d diffx = result - edge.StartPoint;
                                IwVector3d diff = instance.MirrorVector(diffx);
                                result = edge.StartPoint + diff;
                            }
                            IwVector3d diff1 = (result - edge.StartPoint);
                            vertexMovements.Add(edge, diff1);
                        }
                    }
                }

            }

            return;
        }

        // Bevel always converts its second (inset) distance to a relative length, even when the
        // magnitude type is not Relative. Its first distance is left unconverted.
        if (movementDescription.MagnitudeType == IwMagnitudeType.Relative ||
            movementDescription.MovementType == IwMovementType.Bevel)
        {
            // Reusing previous movements keeps the same absolute lengths across repeated calls
            // instead of re-deriving them from edge lengths that have since changed.
            if (movementDescription.UsePreviousMovements)
            {
                if (movementDescription.MovementType != IwMovementType.Bevel)
                {
                    movementDistance = movementDescription.PreviousFirstMovement;
                }

                secondMovementDistance = movementDescription.PreviousSecondMovement;
            }
            else
            {
                if (movementDescription.MovementType == IwMovementType.NormalPush ||
                    movementDescription.MovementType == IwMovementType.Thicken)
                {
                    GetEdgesOfFaces(faces, faceEdges);
                }
                else
                {
                    GetEdgesSurroundingFaces(faces, faceEdges);
                }

                // With no edges to measure, nothing is moved for this group.
                if (faceEdges.Size == 0)
                {
                    return;
                }

                // Despite the name, this finds the shortest edge, over both the surrounding edges
                // and all face edges. Percentages are taken of that length. Example: 10 with a
                // shortest edge of 2 gives 0.2.
                double maxEdgeLength = 1.7976931348623158e+307;
                foreach (IwPolyEdge edge in faceEdges)
                {
                    double edgeLength = edge.Length();

                    if (edgeLength < maxEdgeLength)
                    {
                        maxEdgeLength = edgeLength;
                    }
                }

                foreach (IwPolyFace face in faces)
                {
                    face.GetPolyEdges(faceEdges);
                    foreach (IwPolyEdge edge in faceEdges)
                    {
                        double edgeLength = edge.Length();

                        if (edgeLength < maxEdgeLength)
                        {
                            maxEdgeLength = edgeLength;
                        }
                    }
                }

                if (movementDescription.MovementType != IwMovementType.Bevel)
                {
                    movementDistance = movementDistance * maxEdgeLength / 100;
                    movementDescription.PreviousFirstMovement = movementDistance;
                }

                secondMovementDistance = secondMovementDistance * maxEdgeLength / 100;
                movementDescription.PreviousSecondMovement = secondMovementDistance;
            }
        }

        if (movementDescription.MovementType == IwMovementType.Extrude ||
            movementDescription.MovementType == IwMovementType.Bevel ||
            movementDescription.MovementType == IwMovementType.NormalPush ||
            movementDescription.MovementType == IwMovementType.Thicken)
        {
            Dictionary<IwPolyFace, double> faceToAreaMap = new Dictionary<IwPolyFace, double>();

            foreach (IwPolyFace face1 in faces)
            {
                double area = 1.0;
                if (movementDescription.NormalType == IwNormalComputationType.AreaWeighted)
                {
                    area = ComputeFaceArea(face1);
                }

                faceToAreaMap.Add(face1, area);
            }

            IwNormalComputationType normalType = movementDescription.NormalType;

            // Faces with the constraint attribute move along their reference surface normal. Their
            // edges are recorded first, and the area-weighted pass below only fills edges still
            // missing.
            if (normalType == IwNormalComputationType.ReferenceSurfaceNormal)
            {
                foreach (IwPolyFace face in faces)
                {
                    face.GetPolyEdges(faceEdges);
                    IwAttribute? attr = face.FindAttribute(325);
                    BrepConstraintAttribute? brepConstraint = attr as BrepConstraintAttribute;

                    if (brepConstraint != null)
                    {
                        foreach (IwPolyEdge edge in faceEdges)
                        {
                            if (!vertexMovements.ContainsKey(edge))
                            {
                                IwSurface? iwSurface;
                                IwVector2d uvSrf;
                                IwVector3d iwVector3D;

                                // Edges whose start point cannot be projected are left for the
                                // area-weighted pass below.
                                if (!brepConstraint.CanProjectPointToGetUV(edge.StartPoint, null, out iwVector3D, out iwSurface, out uvSrf))
                                {
                                    continue;
                                }

                                IwVector3d origVertex = edge.StartPoint;
                                IwVector3d normalSurface;
                                iwSurface!.EvaluateNormal(uvSrf, true, true, out normalSurface);
                                IwVector3d moveStartVertex = origVertex + movementDistance * normalSurface;

                                moveStartVertex = UpdateEdgeStartPointForSymmetry(edge, moveStartVertex, executive, movementDescription.SymmetryCrossing);
                                IwVector3d vertexMove = moveStartVertex - origVertex;

                                vertexMovements.Add(edge, vertexMove);
                            }
                        }
                    }
                }

                // The original NormalType is still read below, so area weights apply only if it
                // was AreaWeighted. The reset only routes the fallback into the shared-normal
                // branch.
                normalType = IwNormalComputationType.AreaWeighted;
            }

            if (normalType == IwNormalComputationType.NonWeighted ||
                normalType == IwNormalComputationType.AreaWeighted)
            {
                IwVector3d averagedFaceNormalDirection = new IwVector3d(0, 0, 0);

                foreach (IwPolyFace face in faces)
                {
                    IwVector3d polyFaceNormal = face.ComputeFaceNormal(false, true);
                    if (movementDescription.NormalType == IwNormalComputationType.AreaWeighted)
                    {
                        polyFaceNormal *= faceToAreaMap[face];
                    }

                    averagedFaceNormalDirection += polyFaceNormal;
                }

                // If the group normals cancel, the zero vector is left unscaled and vertices do
                // not move.
                if (averagedFaceNormalDirection.LengthSquared() > 1e-24)
                {
                    averagedFaceNormalDirection.Unitize();
                    averagedFaceNormalDirection *= movementDistance;
                }

                foreach (IwPolyFace face in faces)
                {
                    face.GetPolyEdges(faceEdges);
                    foreach (IwPolyEdge edge in faceEdges)
                    {
                        if (!vertexMovements.ContainsKey(edge))
                        {
                            IwVector3d moveStartPoint = edge.StartPoint + averagedFaceNormalDirection;

                            moveStartPoint = UpdateEdgeStartPointForSymmetry(edge, moveStartPoint, executive, movementDescription.SymmetryCrossing);
                            IwVector3d vertexMove = moveStartPoint - edge.StartPoint;

                            vertexMovements.Add(edge, vertexMove);
                        }
                    }
                }
            }

            if (normalType == IwNormalComputationType.EachVertexAllFaces ||
                normalType == IwNormalComputationType.EachVertexSelFaces)
            {
                IwTArray<IwPolyEdge> edgesStartingPolyVertex = new IwTArray<IwPolyEdge>();
                foreach (IwPolyFace face in faces)
                {
                    face.GetPolyEdges(faceEdges);
                    foreach (IwPolyEdge edge in faceEdges)
                    {
                        if (!vertexMovements.ContainsKey(edge))
                        {
                            edge.StartVertex.GetStartingPolyEdges(edgesStartingPolyVertex);
                            IwVector3d normalSum = new IwVector3d(0, 0, 0);
                            foreach (IwPolyEdge startingVertexEdge in edgesStartingPolyVertex)
                            {
                                if (!startingVertexEdge.IsWire())
                                {
                                    // With EachVertexSelFaces, only corners of selected faces
                                    // contribute. Edges whose face is not in the group are
                                    // skipped.
                                    if (movementDescription.NormalType == IwNormalComputationType.EachVertexSelFaces)
                                    {
                                        if (!faceToAreaMap.ContainsKey(startingVertexEdge.PolyFace))
                                        {
                                            continue;
                                        }
                                    }
                                    normalSum += startingVertexEdge.ComputeEdgeStartVertexNormal(true, true);
                                }
                            }

                            if (normalSum.LengthSquared() > 1e-24)
                            {
                                normalSum.Unitize();
                            }

                            // A zero normal sum stays zero after scaling, so such a vertex does
                            // not move.
                            normalSum *= movementDistance;

                            IwVector3d moveStartPoint = edge.StartPoint + normalSum;

                            moveStartPoint = UpdateEdgeStartPointForSymmetry(edge, moveStartPoint, executive, movementDescription.SymmetryCrossing);
                            IwVector3d vertexMove = moveStartPoint - edge.StartPoint;

                            vertexMovements.Add(edge, vertexMove);
                        }   // end if vertMove not already on group
                    }      // end foreach edge in face
                }      // end foreach face in faceGroup
            }
        }

        // find neighbouring faces that are registered
        if (movementDescription.MovementType == IwMovementType.Inset ||
            movementDescription.MovementType == IwMovementType.ExtendOutward ||
            movementDescription.MovementType == IwMovementType.Bevel)
        {
            Dictionary<IwPolyFace, IwPolyFace> selectedFaces = new Dictionary<IwPolyFace, IwPolyFace>();

            foreach (IwPolyFace face in faces)
            {
                selectedFaces.Add(face, face);
            }

            foreach (IwPolyFace face in faces)
            {
                face.GetPolyEdges(faceEdges);
                foreach (IwPolyEdge edge in faceEdges)
                {
                    // The inset vector is recomputed per face corner, so a vertex shared by
                    // selected faces can get a different inset from each face.
                    ComputeInsetVectorForSelectedSector(edge, selectedFaces, movementDescription.EdgeLengthProportionalInsetAngle, movementDescription.SymmetryCrossing, out IwVector3d insetVector);
                    IwVector3d insetMovement = insetVector * movementDistance;

                    // ExtendOutward uses the same sector direction but reversed.
                    if (movementDescription.MovementType == IwMovementType.ExtendOutward)
                    {
                        insetMovement = -insetMovement;
                    }

                    IwVector3d moveStartVertex = new IwVector3d(0, 0, 0);
                    if (movementDescription.MovementType == IwMovementType.Bevel)
                    {
                        // Bevel adds its inset to the extrude move already stored for this edge,
                        // so the extrude step must run first. The entry is replaced, not added
                        // twice.
                        IwVector3d vertexMove = vertexMovements[edge] + (insetVector * secondMovementDistance);
                        vertexMovements.Remove(edge);
                        moveStartVertex = edge.StartPoint + vertexMove;
                    }
                    else
                    {
                        moveStartVertex = edge.StartPoint + insetMovement;
                    }

                    moveStartVertex = UpdateEdgeStartPointForSymmetry(edge, moveStartVertex, executive, movementDescription.SymmetryCrossing);
                    IwVector3d vertexMovement = moveStartVertex - edge.StartPoint;

                    vertexMovements.Add(edge, vertexMovement);
                }
            }
        }

        // Rotation and scaling are applied after the other steps. Every face edge must already
        // have an entry, or the indexer throws.
        if (movementDescription.RotationAngle != 0 || movementDescription.Scale != 1)
        {
            Dictionary<IwPolyFace, double> faceToAreaMap = new Dictionary<IwPolyFace, double>();

            foreach (IwPolyFace face1 in faces)
            {
                double area = 1.0;
                if (movementDescription.NormalType == IwNormalComputationType.AreaWeighted)
                {
                    area = ComputeFaceArea(face1);
                }

                faceToAreaMap.Add(face1, area);
            }

            IwVector3d averagedFaceNormal1 = new IwVector3d(0, 0, 0);

            foreach (IwPolyFace face in faces)
            {
                IwVector3d polyFaceNormal = face.ComputeFaceNormal(false, true);
                if (movementDescription.NormalType == IwNormalComputationType.AreaWeighted)
                {
                    polyFaceNormal *= faceToAreaMap[face];
                }

                averagedFaceNormal1 += polyFaceNormal;
            }

            IwVector3d groupCentroid = ComputeCentroidOfFaces(faces);
            IwAxis2Placement rotation = new IwAxis2Placement(false);
            // The axis is the (optionally area-weighted) mean face normal, and the pivot is the
            // centroid of distinct vertices.
            averagedFaceNormal1.Unitize();
            rotation.RotateAboutAxisAtPointDegrees(movementDescription.RotationAngle, groupCentroid, averagedFaceNormal1);

            foreach (IwPolyFace face in faces)
            {
                face.GetPolyEdges(faceEdges);
                foreach (IwPolyEdge edge in faceEdges)
                {
                    IwVector3d originalMove = vertexMovements[edge];

                    vertexMovements.Remove(edge);

                    IwVector3d rotatedScaledPoint = new IwVector3d(0, 0, 0);

                    if (movementDescription.Scale != 1 && movementDescription.RotationAngle != 0)
                    {
                        // When both apply, the point is scaled about the centroid, offset by the
                        // earlier move, and then rotated, so the earlier move is rotated with it.
                        IwVector3d xCoord = (edge.StartPoint - groupCentroid) * movementDescription.Scale;
                        IwVector3d scaledRotatedPoint = groupCentroid + xCoord + originalMove;
                        rotatedScaledPoint = rotation.TransformPoint(scaledRotatedPoint);
                    }
                    else if (movementDescription.Scale == 1)
                    {
                        // With rotation only, the earlier move is added after rotating and keeps
                        // its own direction.
                        rotatedScaledPoint = rotation.TransformPoint(edge.StartPoint) + originalMove;
                    }
                    else
                    {
                        IwVector3d xCoord = (edge.StartPoint - groupCentroid) * movementDescription.Scale;
                        rotatedScaledPoint = groupCentroid + xCoord + originalMove;
                    }

                    // No crossing flag is passed here, so only the snap and the clamp rules apply.
                    rotatedScaledPoint = UpdateEdgeStartPointForSymmetry(edge, rotatedScaledPoint, executive);
                    IwVector3d vertexMove = rotatedScaledPoint - edge.StartPoint;

                    vertexMovements.Add(edge, vertexMove);
                }
            }
        }
    }

    /// <summary>
    /// Computes an array of movements that goes to each unique vertex in a group of Polygon faces that are passed in for a single face group.
    /// This version can be archived as it changes curvature causing deformed edges in many rotation and movement cases.
    /// </summary>
    /// <param name="groupIndex">The selected face group to compute moves.</param>
    /// <param name="faceGroups">The array of face groups to compute moves.</param>
    /// <param name="movementDescription">The movement description.</param>
    /// <param name="vertexMovements">An array of vertex key movement description pairs.</param>
    /// <param name="executive">The current executive to determine if symmetry is being used.</param>
    public static void ComputeFaceGroupVertexMovesOld(int groupIndex, IwTGroups<IwPolyFace> faceGroups,
        IwVertexMovementDescription movementDescription, Dictionary<IwPolyEdge, IwVector3d> vertexMovements,
        AbstractExecutive? executive)
    {
        IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();

        faceGroups.GetObjectsInGroup(groupIndex, faces);

        IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();

        double movementDistance = movementDescription.FirstMovementDistance;
        double secondMovementDistance = movementDescription.OptionalSecondMovementDistance;

        // In this variant a transformation goes through the symmetry snap and ignores both scale
        // and mirror.
        if (movementDescription.MovementType == IwMovementType.Transformation)
        {
            foreach (IwPolyFace face in faces)
            {
                face.GetPolyEdges(faceEdges);
                foreach (IwPolyEdge edge in faceEdges)
                {
                    if (!vertexMovements.ContainsKey(edge))
                    {
                        movementDescription.Transformation.TransformPoint(edge.StartPoint, out IwVector3d movedVertex);

                        movedVertex = UpdateEdgeStartPointForSymmetry(edge, movedVertex, executive);
                        IwVector3d vertexMove = movedVertex - edge.StartPoint;

                        vertexMovements.Add(edge, vertexMove);
                    }
                }
            }

            return;
        }

        if (movementDescription.MagnitudeType == IwMagnitudeType.Relative ||
            movementDescription.MovementType == IwMovementType.Bevel)
        {
            if (movementDescription.UsePreviousMovements)
            {
                if (movementDescription.MovementType != IwMovementType.Bevel)
                {
                    movementDistance = movementDescription.PreviousFirstMovement;
                }

                secondMovementDistance = movementDescription.PreviousSecondMovement;
            }
            else
            {
                if (movementDescription.MovementType == IwMovementType.NormalPush ||
                    movementDescription.MovementType == IwMovementType.Thicken)
                {
                    GetEdgesOfFaces(faces, faceEdges);
                }
                else
                {
                    GetEdgesSurroundingFaces(faces, faceEdges);
                }

                if (faceEdges.Size == 0)
                {
                    return;
                }

                // Holds the shortest edge length, as in the current variant.
                double maxEdgeLength = 1.7976931348623158e+307;
                foreach (IwPolyEdge edge in faceEdges)
                {
                    double edgeLength = edge.Length();

                    if (edgeLength < maxEdgeLength)
                    {
                        maxEdgeLength = edgeLength;
                    }
                }

                foreach (IwPolyFace face in faces)
                {
                    face.GetPolyEdges(faceEdges);
                    foreach (IwPolyEdge edge in faceEdges)
                    {
                        double edgeLength = edge.Length();

                        if (edgeLength < maxEdgeLength)
                        {
                            maxEdgeLength = edgeLength;
                        }
                    }
                }

                if (movementDescription.MovementType != IwMovementType.Bevel)
                {
                    movementDistance = movementDistance * maxEdgeLength / 100;
                    movementDescription.PreviousFirstMovement = movementDistance;
                }

                secondMovementDistance = secondMovementDistance * maxEdgeLength / 100;
                movementDescription.PreviousSecondMovement = secondMovementDistance;
            }
        }

        if (movementDescription.MovementType == IwMovementType.Extrude ||
            movementDescription.MovementType == IwMovementType.Bevel ||
            movementDescription.MovementType == IwMovementType.NormalPush ||
            movementDescription.MovementType == IwMovementType.Thicken)
        {
            Dictionary<IwPolyFace, double> faceToAreaMap = new Dictionary<IwPolyFace, double>();

            foreach (IwPolyFace face2 in faces)
            {
                double area = 1.0;
                if (movementDescription.NormalType == IwNormalComputationType.AreaWeighted)
                {
                    area = ComputeFaceArea(face2);
                }

                faceToAreaMap.Add(face2, area);
            }

            IwNormalComputationType normalType = movementDescription.NormalType;

            // Same reference-surface first pass and fallback as in the current variant.
            if (normalType == IwNormalComputationType.ReferenceSurfaceNormal)
            {
                foreach (IwPolyFace face in faces)
                {
                    face.GetPolyEdges(faceEdges);
                    IwAttribute? attr = face.FindAttribute(325);
                    BrepConstraintAttribute? brepConstraint = attr as BrepConstraintAttribute;

                    if (brepConstraint != null)
                    {
                        foreach (IwPolyEdge edge in faceEdges)
                        {
                            if (!vertexMovements.ContainsKey(edge))
                            {
                                IwSurface? iwSurface;
                                IwVector2d uvSrf;
                                IwVector3d iwVector3D;

                                if (!brepConstraint.CanProjectPointToGetUV(edge.StartPoint, null, out iwVector3D, out iwSurface, out uvSrf))
                                {
                                    continue;
                                }

                                IwVector3d origVertex = edge.StartPoint;
                                IwVector3d normalSurface;
                                iwSurface!.EvaluateNormal(uvSrf, true, true, out normalSurface);
                                IwVector3d moveStartVertex = origVertex + movementDistance * normalSurface;

                                moveStartVertex = UpdateEdgeStartPointForSymmetry(edge, moveStartVertex, executive, movementDescription.SymmetryCrossing);
                                IwVector3d vertexMove = moveStartVertex - origVertex;

                                vertexMovements.Add(edge, vertexMove);
                            }
                        }
                    }
                }

                normalType = IwNormalComputationType.AreaWeighted;
            }

            if (normalType == IwNormalComputationType.NonWeighted ||
                normalType == IwNormalComputationType.AreaWeighted)
            {
                IwVector3d averagedFaceNormalDirection = new IwVector3d(0, 0, 0);

                foreach (IwPolyFace face in faces)
                {
                    IwVector3d polyFaceNormal = face.ComputeFaceNormal(false, true);
                    if (movementDescription.NormalType == IwNormalComputationType.AreaWeighted)
                    {
                        polyFaceNormal *= faceToAreaMap[face];
                    }

                    averagedFaceNormalDirection += polyFaceNormal;
                }

                if (averagedFaceNormalDirection.LengthSquared() > 1e-24)
                {
                    averagedFaceNormalDirection.Unitize();
                    averagedFaceNormalDirection *= movementDistance;
                }

                foreach (IwPolyFace face in faces)
                {
                    face.GetPolyEdges(faceEdges);
                    foreach (IwPolyEdge edge in faceEdges)
                    {
                        if (!vertexMovements.ContainsKey(edge))
                        {
                            IwVector3d moveStartPoint = edge.StartPoint + averagedFaceNormalDirection;

                            moveStartPoint = UpdateEdgeStartPointForSymmetry(edge, moveStartPoint, executive, movementDescription.SymmetryCrossing);
                            IwVector3d vertexMove = moveStartPoint - edge.StartPoint;

                            vertexMovements.Add(edge, vertexMove);
                        }
                    }
                }
            }

            if (normalType == IwNormalComputationType.EachVertexAllFaces ||
                normalType == IwNormalComputationType.EachVertexSelFaces)
            {
                IwTArray<IwPolyEdge> edgesStartingPolyVertex = new IwTArray<IwPolyEdge>();
                foreach (IwPolyFace face in faces)
                {
                    face.GetPolyEdges(faceEdges);
                    foreach (IwPolyEdge edge in faceEdges)
                    {
                        if (!vertexMovements.ContainsKey(edge))
                        {
                            edge.StartVertex.GetStartingPolyEdges(edgesStartingPolyVertex);
                            IwVector3d normalSum = new IwVector3d(0, 0, 0);
                            foreach (IwPolyEdge startingVertexEdge in edgesStartingPolyVertex)
                            {
                                if (!startingVertexEdge.IsWire())
                                {
                                    if (movementDescription.NormalType == IwNormalComputationType.EachVertexSelFaces)
                                    {
                                        if (!faceToAreaMap.ContainsKey(startingVertexEdge.PolyFace))
                                        {
                                            continue;
                                        }
                                    }
                                    normalSum += startingVertexEdge.ComputeEdgeStartVertexNormal(true, true);
                                }
                            }

                            if (normalSum.LengthSquared() > 1e-24)
                            {
                                normalSum.Unitize();
                            }

                            normalSum *= movementDistance;

                            IwVector3d moveStartPoint = edge.StartPoint + normalSum;

                            moveStartPoint = UpdateEdgeStartPointForSymmetry(edge, moveStartPoint, executive, movementDescription.SymmetryCrossing);
                            IwVector3d vertexMove = moveStartPoint - edge.StartPoint;

                            vertexMovements.Add(edge, vertexMove);
                        }   // end if vertMove not already on group
                    }      // end foreach edge in face
                }      // end foreach face in faceGroup
            }
        }

        // find neighbouring faces that are registered
        if (movementDescription.MovementType == IwMovementType.Inset ||
            movementDescription.MovementType == IwMovementType.ExtendOutward ||
            movementDescription.MovementType == IwMovementType.Bevel)
        {
            Dictionary<IwPolyFace, IwPolyFace> selectedFaces = new Dictionary<IwPolyFace, IwPolyFace>();

            foreach (IwPolyFace face in faces)
            {
                selectedFaces.Add(face, face);
            }

            foreach (IwPolyFace face in faces)
            {
                face.GetPolyEdges(faceEdges);
                foreach (IwPolyEdge edge in faceEdges)
                {
                    ComputeInsetVectorForSelectedSector(edge, selectedFaces, movementDescription.EdgeLengthProportionalInsetAngle, movementDescription.SymmetryCrossing, out IwVector3d insetVector);
                    IwVector3d insetMovement = insetVector * movementDistance;

                    if (movementDescription.MovementType == IwMovementType.ExtendOutward)
                    {
                        insetMovement = -insetMovement;
                    }

                    IwVector3d moveStartVertex = new IwVector3d(0, 0, 0);
                    if (movementDescription.MovementType == IwMovementType.Bevel)
                    {
                        // Bevel relies on the extrude entry made just above for this edge.
                        IwVector3d vertexMove = vertexMovements[edge] + (insetVector * secondMovementDistance);
                        vertexMovements.Remove(edge);
                        moveStartVertex = edge.StartPoint + vertexMove;
                    }
                    else
                    {
                        moveStartVertex = edge.StartPoint + insetMovement;
                    }

                    moveStartVertex = UpdateEdgeStartPointForSymmetry(edge, moveStartVertex, executive, movementDescription.SymmetryCrossing);
                    IwVector3d vertexMovement = moveStartVertex - edge.StartPoint;

                    vertexMovements.Add(edge, vertexMovement);
                }
            }
        }

        if (movementDescription.RotationAngle != 0 || movementDescription.Scale != 1)
        {
            Dictionary<IwPolyFace, double> faceToAreaMap = new Dictionary<IwPolyFace, double>();

            foreach (IwPolyFace face2 in faces)
            {
                double area = 1.0;
                if (movementDescription.NormalType == IwNormalComputationType.AreaWeighted)
                {
                    area = ComputeFaceArea(face2);
                }

                faceToAreaMap.Add(face2, area);
            }

            IwVector3d averagedFaceNormal1 = new IwVector3d(0, 0, 0);
            foreach (IwPolyFace face in faces)
            {
                IwVector3d polyFaceNormal = face.ComputeFaceNormal(false, true);
                if (movementDescription.NormalType == IwNormalComputationType.AreaWeighted)
                {
                    polyFaceNormal *= faceToAreaMap[face];
                }

                averagedFaceNormal1 += polyFaceNormal;
            }

            IwVector3d groupCentroid = ComputeCentroidOfFaces(faces);
            IwAxis2Placement rotation = new IwAxis2Placement(false);
            averagedFaceNormal1.Unitize();
            rotation.RotateAboutAxisAtPointDegrees(movementDescription.RotationAngle, groupCentroid, averagedFaceNormal1);

            foreach (IwPolyFace face in faces)
            {
                face.GetPolyEdges(faceEdges);
                foreach (IwPolyEdge edge in faceEdges)
                {
                    // Every face edge must already have a move, or the indexer throws.
                    IwVector3d originalMove = vertexMovements[edge];

                    vertexMovements.Remove(edge);

                    IwVector3d rotatedScaledPoint = new IwVector3d(0, 0, 0);

                    if (movementDescription.Scale != 1 && movementDescription.RotationAngle != 0)
                    {
                        IwVector3d xCoord = (edge.StartPoint - groupCentroid) * movementDescription.Scale;
                        IwVector3d scaledRotatedPoint = groupCentroid + xCoord + originalMove;
                        rotatedScaledPoint = rotation.TransformPoint(scaledRotatedPoint);
                    }
                    else if (movementDescription.Scale == 1)
                    {
                        rotatedScaledPoint = rotation.TransformPoint(edge.StartPoint) + originalMove;
                    }
                    else
                    {
                        IwVector3d xCoord = (edge.StartPoint - groupCentroid) * movementDescription.Scale;
                        rotatedScaledPoint = groupCentroid + xCoord + originalMove;
                    }

                    rotatedScaledPoint = UpdateEdgeStartPointForSymmetry(edge, rotatedScaledPoint, executive);
                    IwVector3d vertexMove = rotatedScaledPoint - edge.StartPoint;

                    vertexMovements.Add(edge, vertexMove);
                }
            }
        }
    }
    #endregion

    #region computing vectors for an interpolation

    /// <summary>
    /// Computes the tangents at a start, middle and end point for an interpolation through the three points.
    /// </summary>
    /// <param name="startPoint"></param>
    /// <param name="midPoint"></param>
    /// <param name="endPoint"></param>
    /// <param name="startTangent"></param>
    /// <param name="midTangent"></param>
    /// <param name="endTangent"></param>
    public static void ComputeInterpolationTangents(IwVector3d startPoint, IwVector3d midPoint, IwVector3d endPoint, out IwVector3d startTangent, out IwVector3d midTangent, out IwVector3d endTangent)
    {
        IwVector3d startToMid = midPoint - startPoint;
        // Squared lengths are used, so each term becomes direction divided by length. The shorter
        // neighbouring segment dominates the middle tangent.
        double lengthSt = startToMid.LengthSquared();
        IwVector3d midToEnd = endPoint - midPoint;
        double lengthMd = midToEnd.LengthSquared();

        // Example: segments of length 1 and 2 along the same line contribute weights 1 and 0.5,
        // and the unitized sum keeps that line's direction.
        midTangent = (startToMid / lengthSt) + (midToEnd / lengthMd);
        midTangent.Unitize();
        IwAxis2Placement rot1 = new IwAxis2Placement(false);
        startToMid.Unitize();
        // A half-turn about the chord reflects the middle tangent across it. This gives the start
        // tangent the mirror-image angle to the chord, as a symmetric arc would have.
        rot1.RotateAboutAxisAtPointDegrees(180, midPoint, startToMid);
        startTangent = rot1.TransformVector(midTangent);

        IwAxis2Placement rot2 = new IwAxis2Placement(false);
        midToEnd.Unitize();
        rot2.RotateAboutAxisAtPointDegrees(180, midPoint, midToEnd);
        endTangent = rot2.TransformVector(midTangent);
    }

    /// <summary>
    /// Creates a variational curve through the start points of the edges or through the passed in points.
    /// </summary>
    /// <param name="polyEdges">The ordered polygon edges, or null if points are passed in.</param>
    /// <param name="optPoints">Optional points to interpolate.</param>
    /// <param name="optTangents">Optional tangents at the knots.</param>
    /// <param name="knots">The knot values of the points.</param>
    /// <param name="geometryTolerance">The geometry tolerance.</param>
    /// <returns>Returns the curve, or null if a closed rim has too few points.</returns>
    public static IwCurve? CreateVBCurve(IwTArray<IwPolyEdge>? polyEdges, IwTArray<IwVector3d>? optPoints, IwTArray<IwVector3d>? optTangents, IwTArray<double> knots, double geometryTolerance)
    {
        IwTArray<IwVector3d>? points = optPoints;
        int counter = 0;
        if (points == null)
        {
            points = new IwTArray<IwVector3d>();
            // Without points, the curve passes through every edge start plus the final end point,
            // so n edges give n+1 points. The knots array must match that count.
            foreach (IwPolyEdge edge in polyEdges!)
            {
                points.Add(edge.StartPoint);
            }
            points.Add(polyEdges.LastElement.EndPoint);
        }

        counter = points.Size + (int)System.Math.Ceiling(points.Size / 2.0);
        counter = points.Size * 2;

        bool rim = false;
        IwTArray<IwVector3d> controlPointsVariational = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> pointsVariational = new IwTArray<IwVector3d>(points);

        IwTArray<IwVector3d>? variationalOptInteriorTangents = null;
        if (optTangents is not null)
        {
            variationalOptInteriorTangents = new IwTArray<IwVector3d>(optTangents);
        }

        IwTArray<IwVector3d> pointTangentAverages = new IwTArray<IwVector3d>();
        IwTArray<double> knotIndexes = new IwTArray<double>();
        IwTArray<double> pointsKnots = new IwTArray<double>(knots);
        IwVector3d impliedTangent = new IwVector3d();

        // A closed loop whose first vertex is valence 4, or whose first edge is lamina, is treated
        // as a rim with matching tangents at the seam.
        if (points[0].DistanceBetween(points.LastElement) < geometryTolerance && polyEdges != null)
        {
            // Check start and last polyEdges for a valence 4 vertex of a closed rim.
            if (ExtensionMethodsForSubDModeling.IsValence4Vertex(polyEdges[0].StartVertex) || polyEdges[0].IsLamina())
            {
                rim = true;
                // A first edge adjacent to the last in the same face, or across one radial, marks
                // a non-manifold corner. That is not treated as a rim.
                if (polyEdges[0].CWPolyEdge == polyEdges.LastElement)
                {
                    rim = false; //nonmanifold condition check
                }

                IwPolyEdge radialFirst = polyEdges[0].Radial;
                if (radialFirst is not null && radialFirst.CWPolyEdge.Radial == polyEdges.LastElement)
                {
                    rim = false; //nonmanifold condition check
                }

                if (rim)
                {
                    // The seam tangent needs the two points before and the two after the seam.
                    // Fewer than 6 points returns null.
                    if (points.Size < 6)
                    {
                        return null;
                    }

                    knotIndexes.Add(0);
                    knotIndexes.Add(1);
                    knotIndexes.Add(2);
                    knotIndexes.Add(3);
                    knotIndexes.Add(4);

                    // A five-point curve centred on the seam point is built. Its derivative at
                    // knot 2 (the seam) becomes the tangent constraint for both ends.
                    controlPointsVariational.Add(points[points.Size - 3]);
                    controlPointsVariational.Add(points[points.Size - 2]);
                    controlPointsVariational.Add(points[0]);
                    controlPointsVariational.Add(points[1]);
                    controlPointsVariational.Add(points[2]);
                    var result = CreateVBCurve(null, controlPointsVariational, optTangents, knotIndexes, geometryTolerance);
                    result!.Evaluate1st(2, true, out _, out impliedTangent);
                    // The implied tangent of the closed rim is used.
                }
            }
        }

        IwExtent1d range = new IwExtent1d(knots.FirstElement, knots.LastElement);

        IwVariationalCurve varCurve = new IwVariationalCurve(counter, range, false);
        varCurve.CalculateKMatrix();
        IwVector3d midTangent = new IwVector3d(), referenceTangent = new IwVector3d(), tangent = new IwVector3d();

        {
            if (rim)
            {
                controlPointsVariational.ReSet();
                knotIndexes.ReSet();
                // The seam point is pinned at both ends with the same tangent. The duplicate
                // endpoints are removed from the interior point constraints so they are not
                // applied twice.
                controlPointsVariational.Add(points[0]);
                controlPointsVariational.Add(points[0]);
                pointsVariational.RemoveLast();
                pointsVariational.RemoveAt(0);
                knotIndexes.Add(knots[0]);
                knotIndexes.Add(knots.LastElement);
                pointsKnots.RemoveLast();
                pointsKnots.RemoveAt(0);
                pointTangentAverages.Add(impliedTangent);
                pointTangentAverages.Add(impliedTangent);
                if (variationalOptInteriorTangents != null && variationalOptInteriorTangents.Size > 0)
                {
                    variationalOptInteriorTangents.RemoveLast();
                    variationalOptInteriorTangents.RemoveAt(0);
                }

                varCurve.AddPointTangentConstraints(controlPointsVariational, pointTangentAverages, knotIndexes);
            }
            else
            {
                if (polyEdges != null)
                {
                    controlPointsVariational.ReSet();
                    knotIndexes.ReSet();
                    if (polyEdges[0] != null)
                    {
                        bool cornerChirality = true;
                        IwVector3d adjacentTangentStart = polyEdges[0].CCWVector;
                        // An open end's tangent is the adjacent edge direction flattened into the
                        // plane perpendicular to the vertex's average normal. Ends with no usable
                        // normal are left as plain point constraints.
                        IwVector3d computedTangentStart = polyEdges[0].StartVertex.ComputeAverageNormal(cornerChirality);
                        if (computedTangentStart.LengthSquared() > 1e-24)
                        {
                            computedTangentStart.Unitize();
                            IwGeometryUtilities.VectorProjectToPlane(adjacentTangentStart, computedTangentStart, out tangent);

                            controlPointsVariational.Add(points[0]);
                            pointsVariational.RemoveAt(0);
                            pointTangentAverages.Add(tangent);
                            knotIndexes.Add(knots[0]);
                            pointsKnots.RemoveAt(0);
                            if (variationalOptInteriorTangents != null && variationalOptInteriorTangents.Size > 0)
                            {
                                variationalOptInteriorTangents.RemoveAt(0);
                            }
                        }

                        IwVector3d adjacentTangentEnd = polyEdges.LastElement.CCWVector;
                        // The end vertex is taken as the start of the edge after the last one,
                        // which is the last edge's end vertex.
                        IwVector3d computedTangentEnd = polyEdges.LastElement.CCWPolyEdge.StartVertex.ComputeAverageNormal(cornerChirality);
                        if (computedTangentEnd.LengthSquared() > 1e-24)
                        {
                            computedTangentEnd.Unitize();
                            IwGeometryUtilities.VectorProjectToPlane(adjacentTangentEnd, computedTangentEnd, out midTangent);

                            controlPointsVariational.Add(points.LastElement);
                            pointsVariational.RemoveLast();
                            pointTangentAverages.Add(midTangent);
                            knotIndexes.Add(knots.LastElement);
                            pointsKnots.RemoveLast();
                            if (variationalOptInteriorTangents != null && variationalOptInteriorTangents.Size > 0)
                            {
                                variationalOptInteriorTangents.RemoveLast();
                            }
                        }

                        if (controlPointsVariational.Size > 0)
                        {
                            varCurve.AddPointTangentConstraints(controlPointsVariational, pointTangentAverages, knotIndexes);
                        }
                    }
                }
            }
            varCurve.AddPointConstraints(pointsKnots, pointsVariational);
        }

        IwCurve result1 = varCurve.CreateVariationalCurve();
        varCurve.Dispose();
        if (rim)
        {
            // Both ends are snapped to the seam point so the rim closes exactly.
            result1.EditEndPoint(controlPointsVariational[0], true);
            result1.EditEndPoint(controlPointsVariational[0], false);
        }

        if (optTangents == null || optTangents.Size == 0)
        {
            return result1;
        }

        // scale each tangent to the length of the evaluated result1.
        for (int index = 0; index < knots.Size; index++)
        {
            result1.Evaluate1st(knots[index], true, out _, out IwVector3d result);
            double scale = result.Length();
            IwVector3d tan = optTangents[index];
            tan.Unitize();
            optTangents[index] = tan * scale;
        }
        result1.Dispose();
        IwVariationalCurve varCurve2 = new IwVariationalCurve(counter, range, false);
        varCurve2.CalculateKMatrix();
        // The second curve constrains all points with tangents, including any rim seam, so the rim
        // edits above do not carry over to it.
        varCurve2.AddPointTangentConstraints(points, optTangents, knots);
        IwCurve result2 = varCurve2.CreateVariationalCurve();
        varCurve2.Dispose();
        return result2;
    }

    #endregion

    #region utilities

    public static void GetFacesAdjacentToVertices(IwTArray<IwPolyVertex> vertices, IwTArray<IwPolyFace> adjacentFaces)
    {
        IwTArray<IwPolyFace> localAdjacentFaces = new IwTArray<IwPolyFace>();
        foreach (IwPolyVertex vertex in vertices)
        {
            vertex.GetPolyFaces(localAdjacentFaces);
            foreach (IwPolyFace adjacentFace in localAdjacentFaces)
            {
                // A face touching several of the vertices is listed once. The output is not
                // cleared first, so results add to what it already holds.
                adjacentFaces.AddUnique(adjacentFace);
            }
        }
    }

    /// <summary>
    /// Computes an array of PolyEdges that are along a lamina edge loop boundary.
    /// </summary>
    /// <param name="polyBrep">The polygon brep containing the selected edge.</param>
    /// <param name="startingEdge">The selected starting edge.</param>
    /// <param name="edgesBeforeStartEdge">The array of edges before the starting edge.</param>
    /// <param name="edgesAfterStartEdge">The array of edges after the starting edge.</param>
    /// <param name="stopAtLaminaCorner">If a lamina edge loop should stop differently at a shape corner.</param>
    /// <param name="maxBeforeEdges">The maximum number of edges to gather before an edge loop termination.</param>
    /// <param name="maxAfterEdges">The maximum number of edges to gather after an edge loop termination.</param>
    public static void GetLaminaEdgeLoop(IwPolyBrep polyBrep, IwPolyEdge startingEdge, IwTArray<IwPolyEdge> edgesBeforeStartEdge,
        IwTArray<IwPolyEdge> edgesAfterStartEdge, bool stopAtLaminaCorner, int maxBeforeEdges = 1000000, int maxAfterEdges = 1000000)
    {
        HashSet<IwPolyEdge> dupEdgeHash = new HashSet<IwPolyEdge>();
        edgesBeforeStartEdge.ReSet();
        edgesAfterStartEdge.ReSet();
        dupEdgeHash.Add(startingEdge);

        IwTArray<IwPolyEdge> scratchEdgeCollection = new IwTArray<IwPolyEdge>();

        IwPolyEdge next = startingEdge;
        // A boundary along a symmetry plane is walked only through vertices on that plane, and any
        // other boundary only through vertices off it. The walk stops at the switch.
        bool twoSideBoundarySurface = (startingEdge.StartVertex.IsOnSymmetryZPlane && startingEdge.EndVertex.IsOnSymmetryZPlane)
            || (startingEdge.StartVertex.IsOnSymmetryXPlane && startingEdge.EndVertex.IsOnSymmetryXPlane)
            || (startingEdge.StartVertex.IsOnSymmetryYPlane && startingEdge.EndVertex.IsOnSymmetryYPlane);

        bool keepLooking = false;

        while (!keepLooking)
        {
            if (edgesBeforeStartEdge.Size >= maxBeforeEdges)
            {
                break;
            }

            if (next.IsLamina())
            {
                IwPolyVertex currentVertex = next.StartVertex;
                // noninterior case
                bool isDiffered = currentVertex.IsOnAnySymmetryPlane;
                if ((twoSideBoundarySurface && !isDiffered) || (isDiffered && !twoSideBoundarySurface))
                {
                    break;
                }

                currentVertex.GetPolyEdges(scratchEdgeCollection);

                // A boundary corner is a vertex with at most 4 edges, none manifold and exactly
                // two lamina. When asked, the backward walk stops there.
                if (stopAtLaminaCorner && scratchEdgeCollection.Size <= 4)
                {
                    int manifoldCount = 0;
                    int laminaCount = 0;
                    foreach (IwPolyEdge edge in scratchEdgeCollection)
                    {
                        if (edge.IsManifold()) { manifoldCount++; }
                        if (edge.IsLamina()) { laminaCount++; }
                    }

                    if (manifoldCount == 0 && laminaCount == 2)
                    {
                        break;
                    }
                }

                IwPolyEdge? oppositeStepEdge = null;
                foreach (IwPolyEdge nextEdge in scratchEdgeCollection)
                {
                    // The backward step takes the other lamina edge that ends at the current
                    // vertex. The forward walk takes the one that starts there.
                    if (nextEdge.IsLamina() && nextEdge != next && nextEdge.EndVertex == currentVertex)
                    {
                        oppositeStepEdge = nextEdge;
                        break;
                    }
                }

                if (oppositeStepEdge != null)
                {
                    // Reaching an edge already collected means the boundary is a closed loop. The
                    // walk stops so nothing is repeated.
                    if (dupEdgeHash.Contains(oppositeStepEdge))
                    {
                        keepLooking = true;
                        break;
                    }

                    edgesBeforeStartEdge.Add(oppositeStepEdge);
                    dupEdgeHash.Add(oppositeStepEdge);
                    next = oppositeStepEdge;
                }
                else
                {
                    keepLooking = true;
                }


            }
            else
            {
                keepLooking = true;
            }
        }

        next = startingEdge;
        keepLooking = false;

        while (!keepLooking)
        {
            if (edgesAfterStartEdge.Size >= maxAfterEdges)
            {
                break;
            }

            if (next.IsLamina())
            {
                IwPolyVertex currentVertex = next.EndVertex;
                // noninterior case
                bool isDiffered = currentVertex.IsOnAnySymmetryPlane;
                if ((twoSideBoundarySurface && !isDiffered) || (isDiffered && !twoSideBoundarySurface))
                {
                    break;
                }

                currentVertex.GetPolyEdges(scratchEdgeCollection);

                // The forward walk applies the same corner stop when stopAtLaminaCorner is set.
                if (stopAtLaminaCorner && scratchEdgeCollection.Size <= 4)
                {
                    int manifoldCount = 0;
                    int laminaCount = 0;
                    foreach (IwPolyEdge edge in scratchEdgeCollection)
                    {
                        if (edge.IsManifold()) { manifoldCount++; }
                        if (edge.IsLamina()) { laminaCount++; }
                    }

                    if (manifoldCount == 0 && laminaCount == 2)
                    {
                        break;
                    }
                }

                IwPolyEdge? oppositeStepEdge = null;
                foreach (IwPolyEdge nextEdge in scratchEdgeCollection)
                {
                    if (nextEdge.IsLamina() && nextEdge != next && nextEdge.StartVertex == currentVertex)
                    {
                        oppositeStepEdge = nextEdge;
                        break;
                    }
                }

                if (oppositeStepEdge != null)
                {
                    if (dupEdgeHash.Contains(oppositeStepEdge))
                    {
                        break;
                    }

                    edgesAfterStartEdge.Add(oppositeStepEdge);
                    dupEdgeHash.Add(oppositeStepEdge);
                    next = oppositeStepEdge;
                }
                else
                {
                    keepLooking = true;
                }
            }
            else
            {
                keepLooking = true;
            }
        }
    }

    /// <summary>
    /// Computes an edge loop from an starting edge and returns an array of edges from the start vertex to the end of the edge loop.
    /// </summary>
    /// <param name="polyBrep">The selected polygon brep containing the edge.</param>
    /// <param name="startingEdge">The edge to start the edge loop from.</param>
    /// <param name="loopOfEdges">The ordered array of edges in the loop.</param>
    /// <param name="stopAtLaminaCorner">Differentiates the stop criteria of a lamina edge loop at a corner.</param>
    public static void GetEdgeLoop(IwPolyBrep polyBrep, IwPolyEdge startingEdge, IwTArray<IwPolyEdge> loopOfEdges, bool stopAtLaminaCorner)
    {
        IwTArray<IwPolyEdge> edgesBeforeStartEdge = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> edgesAfterStartEdge = new IwTArray<IwPolyEdge>();
        // A wire edge has no face, so its radial is used to choose the loop type.
        if (startingEdge.IsWire())
        {
            startingEdge = startingEdge.Radial;
        }
        if (startingEdge.IsLamina())
        {
            GetLaminaEdgeLoop(polyBrep, startingEdge, edgesBeforeStartEdge, edgesAfterStartEdge, stopAtLaminaCorner);
        }
        else
        {
            ExtensionMethodsForSubDModeling.GetValence4EdgeLoop(polyBrep, startingEdge, edgesBeforeStartEdge, edgesAfterStartEdge);
        }

        // The before-list is built outward from the start edge. Reversing it gives a single order
        // running from one end through the start edge to the other.
        edgesBeforeStartEdge.ReverseArray();

        loopOfEdges.ReSet();
        loopOfEdges.Append(edgesBeforeStartEdge);
        loopOfEdges.Add(startingEdge);
        loopOfEdges.Append(edgesAfterStartEdge);
    }

    /// <summary>
    /// Determines whether a polyface has exactly 4 sides.
    /// </summary>
    /// <param name="polyFace">The polygon face</param>
    /// <returns>Returns true if a polygon face has 4 sides otherwise it returns false.</returns>
    public static bool IsQuadPolyFace(IwPolyFace polyFace)
    {
        if (polyFace == null) return false;

        IwTArray<IwPolyEdge> scratch = new IwTArray<IwPolyEdge>();
        polyFace.GetPolyEdges(scratch);

        if (scratch.Size == 4)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Computes an array of PolyEdges across a ring of quad faces starting from the passed in edge.
    /// </summary>
    /// <param name="startingEdge">The selected starting edge.</param>
    /// <param name="ringAbove">The array of quad edges in a ring above the selected edge.</param>
    /// <param name="traversedEdges">The edges that have already been traversed.</param>
    public static void GetQuadRingAbove(IwPolyEdge startingEdge, IwTArray<IwPolyEdge> ringAbove, Dictionary<IwPolyEdge, IwPolyEdge> traversedEdges)
    {
        ringAbove.ReSet();

        IwPolyEdge next = startingEdge;

        if (next is null)
        {
            return;
        }

        bool keepGoing = false;
        while (!keepGoing)
        {
            if (next.PolyFace is not null)
            {
                // noninterior case
                if (IsQuadPolyFace(next.PolyFace))
                {
                    // The shared traversed set stops the ring when it wraps around, and keeps the
                    // two directions from overlapping.
                    if (!traversedEdges.ContainsKey(next))
                    {
                        ringAbove.Add(next);
                        traversedEdges.Add(next, next);
                        // Two CCW steps in a quad reach the opposite edge. Both are recorded, then
                        // the ring crosses to the neighbouring face through the radial.
                        next = next.CCWPolyEdge.CCWPolyEdge;

                        ringAbove.Add(next);
                        traversedEdges.Add(next, next);

                        // An open boundary ends the ring. A non-quad face or an edge with no face
                        // also stops it.
                        if (next.Radial is null)
                        {
                            return;
                        }
                        else
                        {
                            next = next.Radial;
                        }
                    }
                    else
                    {
                        return;
                    }

                }
                else
                {
                    return;
                }

            }
            else
            {
                return;
            }
        }
    }

    /// <summary>
    /// Computes a ring of faces above and below a seed polygon spin edge that is contained in an edge on said face.
    /// This ring is of paired side by side faces that are all quad faced.
    /// </summary>
    /// <param name="startFace">A spin edge that can be placed an adjacent face.</param>
    /// <param name="referencePointOnFace">A reference vector on the start face in a free direction along the face.</param>
    /// <param name="facesNearPoint">The array of quad faces near the selected vector.</param>
    /// <param name="facesOppositePoint">The array of quad faces far from the selected vector.</param>
    public static void GetQuadFaceRing(IwPolyFace startFace, IwVector3d referencePointOnFace,
        IwTArray<IwPolyFace> facesNearPoint, IwTArray<IwPolyFace> facesOppositePoint)
    {
        facesNearPoint.ReSet();
        facesOppositePoint.ReSet();

        IwHashArray<IwPolyFace> quickLookupFacesNearPoint = new IwHashArray<IwPolyFace>(facesNearPoint, 20);
        IwHashArray<IwPolyFace> quickLookupFacesOppositePoint = new IwHashArray<IwPolyFace>(facesOppositePoint, 20);

        // find spin edges closest to reference pt
        IwTArray<IwPolyEdge> scratchEdges = new IwTArray<IwPolyEdge>();
        startFace.GetPolyEdges(scratchEdges);

        // Only quad start faces are handled. Any other face leaves both outputs empty.
        if (scratchEdges.Size != 4)
        {
            return;
        }

        IwPolyEdge? closestSpinEdge = null;
        double minDist = 1.7976931348623158e+307;
        foreach (IwPolyEdge edge in scratchEdges)
        {
            // The edge nearest the reference point picks which pair of sides the ring runs
            // through.
            IwGeometryUtilities.SegmentPointDistance(edge.StartPoint, edge.EndPoint,
                referencePointOnFace, out double dist, out double param);
            if (dist < minDist)
            {
                minDist = dist;
                closestSpinEdge = edge;
            }
        }

        IwTArray<IwPolyEdge> ringOfEdgesNearPoint = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> ringOfEdgesOppositePoint = new IwTArray<IwPolyEdge>();
        // draw faces on either side of the spin
        GetQuadEdgeRing(closestSpinEdge!, ringOfEdgesNearPoint, ringOfEdgesOppositePoint);

        foreach (IwPolyEdge edge in ringOfEdgesNearPoint)
        {
            if (edge.PolyFace != startFace)
            {
                quickLookupFacesNearPoint.AddUnique(edge.PolyFace);
            }
        }

        foreach (IwPolyEdge edge in ringOfEdgesOppositePoint)
        {
            if (edge.PolyFace != startFace)
            {
                quickLookupFacesOppositePoint.AddUnique(edge.PolyFace);
            }
        }
    }

    /// <summary>
    /// Computes a ring of quad edges above and below a seed polygon spin edge.
    /// </summary>
    /// <param name="startingEdge">A spin edge that can be placed an adjacent face.</param>
    /// <param name="ringOfEdgesAbove">The array of quad edges near the selected edge.</param>
    /// <param name="ringOfEdgesBelow">The array of quad edges far from the selected edge.</param>
    public static void GetQuadEdgeRing(IwPolyEdge startingEdge, IwTArray<IwPolyEdge> ringOfEdgesAbove,
        IwTArray<IwPolyEdge> ringOfEdgesBelow)
    {
        ringOfEdgesBelow.ReSet();
        ringOfEdgesAbove.ReSet();

        Dictionary<IwPolyEdge, IwPolyEdge> traversedEdges = new Dictionary<IwPolyEdge, IwPolyEdge>();
        GetQuadRingAbove(startingEdge, ringOfEdgesAbove, traversedEdges);
        // The second walk starts on the far side of the same edge and shares the traversed set
        // with the first.
        GetQuadRingAbove(startingEdge.Radial, ringOfEdgesBelow, traversedEdges);
    }

    /// <summary>
    /// Computes an array of Polygon Faces that share a material ID id, the same as arg.
    /// </summary>
    /// <param name="origFace">A polyogn face.</param>
    /// <returns>Returns the polygon faces that share a common material id.</returns>
    public static IwTArray<IwPolyFace> GetFacesInSameMaterialGroup(IwPolyFace origFace)
    {
        IwTArray<IwPolyFace> groupOfFaces = new IwTArray<IwPolyFace>();

        foreach (IwPolyFace face in origFace.PolyBrep.GetPolyFaces())
        {
            if (face.MaterialID == origFace.MaterialID)
            {
                groupOfFaces.Add(face);
            }
        }

        return groupOfFaces;
    }

    /// <summary>
    /// Gets the edges of a face group.
    /// </summary>
    /// <param name="groupIndex">The face group index.</param>
    /// <param name="faceGroups">The face groups holder.</param>
    /// <param name="surroundingEdges">An array of face edges.</param>
    public static void GetEdgesSurroundingFaceGroup(int groupIndex,
        IwTGroups<IwPolyFace> faceGroups, IwTArray<IwPolyEdge> surroundingEdges)
    {
        surroundingEdges.ReSet();
        IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();

        faceGroups.GetObjectsInGroup(groupIndex, faces);

        GetEdgesSurroundingFaces(faces, surroundingEdges);
    }

    /// <summary>
    /// Returns the array of faces on all radials of the input edges.
    /// </summary>
    /// <param name="edges">The input edges.</param>
    /// <param name="surroundingFaces">The array of surrounding faces.</param>
    public static void GetFacesSurroundingEdges(IEnumerable<IwPolyEdge> edges,
        IwTArray<IwPolyFace> surroundingFaces)
    {
        surroundingFaces.ReSet();
        Dictionary<IwPolyFace, IwPolyFace> surroundingFacesHash = new Dictionary<IwPolyFace, IwPolyFace>();
        IwTArray<IwPolyFace> scratchFaces = new IwTArray<IwPolyFace>();
        IwTArray<IwPolyEdge> scratchEdges = new IwTArray<IwPolyEdge>();

        foreach (IwPolyEdge edge in edges)
        {
            // All radials are visited, so non-manifold edges report every face attached to them,
            // each once.
            edge.GetAllRadials(scratchEdges);
            foreach (IwPolyEdge nextEdge in scratchEdges)
            {
                IwPolyFace surroundingFace = nextEdge.PolyFace;
                if (surroundingFace != null)
                {
                    if (!surroundingFacesHash.ContainsKey(surroundingFace))
                    {
                        surroundingFacesHash.Add(surroundingFace, surroundingFace);
                        surroundingFaces.Add(surroundingFace);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Computes the array of IwPolyEdges between the arg IwPolyFaces.
    /// </summary>
    /// <param name="faces">The array of faces in question.</param>
    /// <param name="edgesBetween">The array of edges between said faces if any.</param>
    public static void GetEdgesBetweenFaces(IwTArray<IwPolyFace> faces, IwTArray<IwPolyEdge> edgesBetween)
    {
        edgesBetween.ReSet();

        HashSet<IwPolyFace> selectedFacesHash = new HashSet<IwPolyFace>();
        foreach (IwPolyFace face in faces)
        {
            selectedFacesHash.Add(face);
        }

        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
        foreach (IwPolyFace face in faces)
        {
            face.GetPolyEdges(edges);
            foreach (IwPolyEdge edge in edges)
            {
                IwPolyEdge radial = edge.Radial;
                if (radial != null)
                {
                    IwPolyFace radialFace = radial.PolyFace;

                    // An interior edge between two selected faces is reported from both sides,
                    // since the edge and its radial are each added.
                    if (radialFace != null && selectedFacesHash.Contains(radialFace))
                    {
                        edgesBetween.AddUnique(edge);
                        edgesBetween.AddUnique(edge.Radial);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Computes the array of all IwPolyEdges in an array IwPolyFaces.
    /// </summary>
    /// <param name="faces">The array of faces in question.</param>
    /// <param name="edgesOfFaces">The array of edges in the faces if any.</param>
    public static void GetEdgesOfFaces(IwTArray<IwPolyFace> faces, IwTArray<IwPolyEdge> edgesOfFaces)
    {
        edgesOfFaces.ReSet();

        HashSet<IwPolyEdge> dupEdges = new HashSet<IwPolyEdge>();
        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
        foreach (IwPolyFace face in faces)
        {
            // Null faces and null edges are skipped. Each edge is listed once in first-seen order.
            if (face is not null)
            {
                face.GetPolyEdges(edges);

                foreach (IwPolyEdge edge in edges)
                {
                    if (edge is not null)
                    {
                        if (!dupEdges.Contains(edge))
                        {
                            edgesOfFaces.Add(edge);
                            dupEdges.Add(edge);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the array of surrounding edges of the input array of polyfaces.
    /// </summary>
    /// <param name="faces">The array of selected input faces.</param>
    /// <param name="surroundingEdges">The array of surrounding edges from the input array.</param>
    public static void GetEdgesSurroundingFaces(IwTArray<IwPolyFace> faces,
        IwTArray<IwPolyEdge> surroundingEdges)
    {
        surroundingEdges.ReSet();

        IwTArray<IwPolyEdge> surroundingEdgesCollection = new IwTArray<IwPolyEdge>();
        Dictionary<IwPolyFace, IwPolyFace> faceHash = new Dictionary<IwPolyFace, IwPolyFace>();
        foreach (IwPolyFace f in faces)
        {
            if (f != null)
            {
                faceHash.Add(f, f);
            }
        }

        IwTArray<IwPolyEdge> scratchEdges = new IwTArray<IwPolyEdge>();
        foreach (IwPolyFace face in faces)
        {
            if (face != null)
            {
                face.GetPolyEdges(scratchEdges);
                foreach (IwPolyEdge edge in scratchEdges)
                {
                    IwPolyEdge radialEdge = edge.Radial;
                    // An edge is a boundary if it has no radial, its radial has no face, or that
                    // face is outside the selection.
                    if (radialEdge == null)
                    {
                        surroundingEdgesCollection.Add(edge);
                        continue;
                    }
                    else
                    {
                        IwPolyFace radialFace = radialEdge.PolyFace;
                        if (radialFace == null)
                        {
                            surroundingEdgesCollection.Add(edge);
                            continue;
                        }

                        if (!faceHash.ContainsKey(radialFace))
                        {
                            surroundingEdgesCollection.Add(edge);
                            continue;
                        }
                    }
                }
            }
        }

        if (surroundingEdgesCollection.Size == 0)
        {
            return;
        }

        HashSet<IwPolyEdge> hashOfEdges = new HashSet<IwPolyEdge>();
        surroundingEdges.Add(surroundingEdgesCollection[0]);
        hashOfEdges.Add(surroundingEdgesCollection[0]);

        HashSet<IwPolyEdge> hashOfSurroundingEdges = new HashSet<IwPolyEdge>();
        foreach (IwPolyEdge edge in surroundingEdgesCollection)
        {
            hashOfSurroundingEdges.Add(edge);
        }

        IwTArray<IwPolyEdge> scratchEdges2 = new IwTArray<IwPolyEdge>();

        // Chains boundary edges head to tail. When no continuation exists, the first unused edge
        // starts a new run, so several boundary loops end up back to back.
        while (surroundingEdges.Size < surroundingEdgesCollection.Size)
        {
            IwPolyEdge lastEdge = surroundingEdges.LastElement;
            IwPolyEdge? nextEdge = null;
            lastEdge.EndVertex.GetPolyEdges( scratchEdges2);
            foreach ( IwPolyEdge edgeFromEnd in scratchEdges2)
            {
                if ( hashOfSurroundingEdges.Contains(edgeFromEnd) &&
                    !hashOfEdges.Contains(edgeFromEnd) && edgeFromEnd.StartVertex == lastEdge.EndVertex)
                {
                    nextEdge = edgeFromEnd;
                    break;
                }
            }

            if (nextEdge != null)
            {
                surroundingEdges.Add(nextEdge);
                hashOfEdges.Add(nextEdge);
            }
            else
            {
                for (int index = 1; index < surroundingEdgesCollection.Size; index++)
                {
                    if (!hashOfEdges.Contains(surroundingEdgesCollection[index]))
                    {
                        surroundingEdges.Add(surroundingEdgesCollection[index]);
                        hashOfEdges.Add(surroundingEdgesCollection[index]);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Draws the array of input face groups in the 3d view.
    /// </summary>
    /// <param name="faceGroups">The array of input face groups.</param>
    public static void DrawFaceGroups(IwTGroups<IwPolyFace> faceGroups)
    {
        for (int groupIndex = 0; groupIndex < faceGroups.Size; groupIndex++)
        {
            Gfx.ChangeCurrentColor();
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            faceGroups.GetObjectsInGroup(groupIndex, faces);
            foreach (IwPolyFace face in faces)
            {
                face.Draw();
            }
        }
    }

    /// <summary>
    /// Draws the polygon brep and a curve through each of its edge loops.
    /// </summary>
    /// <param name="polyBrep">The polygon brep to draw.</param>
    public static void DrawValence4Curves(IwPolyBrep polyBrep)
    {
        // Each edge is drawn in exactly one loop curve. Meeting an edge a second time means two
        // loops overlapped, which is asserted.
        Dictionary<IwPolyEdge, IwPolyEdge> hasEdge = new Dictionary<IwPolyEdge, IwPolyEdge>();

        IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
        polyBrep.GetPolyEdges(polyEdges);

        IwTArray<IwPolyEdge> edgeCollection = new IwTArray<IwPolyEdge>();

        polyBrep.Draw();

        foreach (IwPolyEdge edge in polyEdges)
        {
            if (!hasEdge.ContainsKey(edge))
            {
                GetEdgeLoop(polyBrep, edge, edgeCollection, true);

                foreach (IwPolyEdge edge1 in edgeCollection)
                {
                    if (!hasEdge.ContainsKey(edge1))
                    {
                        hasEdge.Add(edge1, edge1);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }

                IwTArray<double> knots = new IwTArray<double>();

                knots.Add(0.0);

                for (int index = 0; index < edgeCollection.Size; index++)
                {
                    double edgeLength = edgeCollection[index].Length();
                    // The knots are uniform (0, 1, 2, …), one more than the edge count, to match
                    // the points. The edge length is read but not used.
                    knots.Add(knots.LastElement + 1.0);
                }

                IwCurve? curve = CreateVBCurve(edgeCollection, null, null, knots, polyBrep.Tolerance);

                Gfx.ChangeCurrentColor();

                if (curve != null)
                {
                    curve.Draw();
                }
            }
        }
    }

    /// <summary>
    /// Separates the arg array of edges into contiguous groups of edges.
    /// </summary>
    /// <param name="edgesToGroup">The array of polygon edges to group.</param>
    /// <param name="groupingType">The method of constructing distinct groups of edges.</param>
    /// <returns>The edges sorted into contiguous groups.</returns>
    public static IwTGroups<IwPolyEdge> GetAdjacentEdgeGroups(IwTArray<IwPolyEdge> edgesToGroup, IwPolyEdgeGroupingType groupingType)
    {
        IwTGroups<IwPolyEdge> edgeGroups = new IwTGroups<IwPolyEdge>();

        // NonContiguous puts each edge in its own group, in input order.
        if (groupingType == IwPolyEdgeGroupingType.NoGrouping)
        {
            foreach (IwPolyEdge edge in edgesToGroup)
            {
                edgeGroups.NewGroup();
                edgeGroups.AddObjectToCurrentGroup(edge);
            }

            return edgeGroups;
        }

        Dictionary<IwPolyEdge, int> backLookup = new Dictionary<IwPolyEdge, int>();
        HashSet<IwPolyEdge> inGroupsHash = new HashSet<IwPolyEdge>();
        for (int index = 0; index < edgesToGroup.Size; index++)
        {
            if (!backLookup.ContainsKey(edgesToGroup[index]))
            {
                backLookup.Add(edgesToGroup[index], index);
            }

            IwPolyEdge radialEdge = edgesToGroup[index].Radial;
            if (radialEdge != null && !backLookup.ContainsKey(radialEdge))
            {
                // Radials are registered too, so an edge is found from either side. Only
                // membership is read; the index value is never used.
                backLookup.Add(radialEdge, -index);
            }
        }

        IwTArray<IwPolyEdge> currentEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> scratchEdges = new IwTArray<IwPolyEdge>();

        for (int index = 0; index < edgesToGroup.Size; index++)
        {
            IwPolyEdge edge = edgesToGroup[index];
            if (!inGroupsHash.Contains(edge))
            {
                currentEdges.ReSet();
                currentEdges.Add(edge);

                // Marking the radial as grouped stops the same physical edge from seeding a second
                // group from its other side.
                inGroupsHash.Add(edge);

                if (edge.Radial != null)
                {
                    inGroupsHash.Add(edge.Radial);
                }

                bool edgeHasValence4 = edge.IsManifold();
                bool edgeHasLamina = edge.IsLamina();

                bool findNext = false;

                IwTArray<IwPolyEdge> edgeToAdd = new IwTArray<IwPolyEdge>();

                while (!findNext)
                {
                    IwPolyVertex currentVertex = currentEdges.LastElement.EndVertex;

                    currentVertex.GetStartingPolyEdges(scratchEdges);

                    edgeToAdd.ReSet();

                    // walk right
                    foreach (IwPolyEdge nextEdge in scratchEdges)
                    {
                        if (nextEdge.IsWire())
                        {
                            // A wire's radial may join only if it is lamina and among the input
                            // edges. This lets a run continue across a wire-bordered boundary.
                            if (nextEdge.Radial is not null && nextEdge.Radial.IsLamina() &&
                              backLookup.ContainsKey(nextEdge.Radial) && !inGroupsHash.Contains(nextEdge.Radial))
                            {
                                edgeToAdd.AddUnique(nextEdge.Radial);
                            }
                        }
                        else
                        {
                            // A run stays within one kind: manifold edges join manifold runs and
                            // lamina edges join lamina runs.
                            if (nextEdge.StartVertex == currentVertex && nextEdge.IsManifold() == edgeHasValence4 &&
                                nextEdge.IsLamina() == edgeHasLamina && backLookup.ContainsKey(nextEdge) && !inGroupsHash.Contains(nextEdge))
                            {
                                edgeToAdd.AddUnique(nextEdge);
                            }
                        }
                    }

                    if (edgeToAdd.Size == 0)
                    {
                        break;
                    }

                    // If several candidates branch from one vertex, all are appended. The next
                    // step continues from whichever was added last.
                    foreach (IwPolyEdge edgeAdd in edgeToAdd)
                    {
                        currentEdges.Add(edgeAdd);
                        inGroupsHash.Add(edgeAdd);

                        if (edgeAdd.Radial != null)
                        {
                            inGroupsHash.Add(edgeAdd.Radial);
                        }
                    }
                }

                findNext = false;
                while (!findNext)
                {
                    IwPolyVertex currentVertex = currentEdges.FirstElement.StartVertex;

                    currentVertex.GetPolyEdges(scratchEdges);

                    edgeToAdd.ReSet();

                    // walk left
                    foreach (IwPolyEdge nextEdge in scratchEdges)
                    {
                        if (nextEdge.EndVertex == currentVertex)
                        {
                            if (nextEdge.IsWire())
                            {
                                if (nextEdge.Radial is not null && nextEdge.Radial.IsLamina() && backLookup.ContainsKey(nextEdge.Radial) && !inGroupsHash.Contains(nextEdge.Radial))
                                {
                                    edgeToAdd.AddUnique(nextEdge.Radial);
                                }
                            }
                            else
                            {
                                if (nextEdge.IsManifold() == edgeHasValence4 && nextEdge.IsLamina() == edgeHasLamina &&
                                  backLookup.ContainsKey(nextEdge) && !inGroupsHash.Contains(nextEdge))
                                {
                                    edgeToAdd.AddUnique(nextEdge);
                                }
                            }
                        }
                    }

                    if (edgeToAdd.Size == 0)
                    {
                        break;
                    }

                    foreach (IwPolyEdge edgeAdd in edgeToAdd)
                    {
                        // The backward walk prepends, so each group runs start to end along its
                        // edges.
                        currentEdges.InsertAt(0, edgeAdd);
                        inGroupsHash.Add(edgeAdd);

                        if (edgeAdd.Radial != null)
                        {
                            inGroupsHash.Add(edgeAdd.Radial);
                        }
                    }
                }
                edgeGroups.NewGroup();
                foreach (IwPolyEdge edge1 in currentEdges)
                {
                    edgeGroups.AddObjectToCurrentGroup(edge1);
                }
            }
        }



        return edgeGroups;
    }

    /// <summary>
    /// Flood fill over adjacency. Visited faces are set to null in a copy, so each input face lands
    /// in exactly one group. A repeated face in the input throws on the lookup Add.
    /// </summary>
    public static void GetAdjacentFaceGroups(IwTArray<IwPolyFace> facesToGroup, IwPolyFaceGroupingType groupingType, IwTGroups<IwPolyFace> faceGroups)
    {
        faceGroups.ReSet();

        switch (groupingType)
        {
            // default to manual face grouping.
            case IwPolyFaceGroupingType.NoGrouping:
                foreach (IwPolyFace face in facesToGroup)
                {
                    faceGroups.NewGroup();
                    faceGroups.AddObjectToCurrentGroup(face);
                }
                return;
        }

        IwTArray<IwPolyFace> configurableCollection = new IwTArray<IwPolyFace>(facesToGroup);

        Dictionary<IwPolyFace, int> backLookup = new Dictionary<IwPolyFace, int>();
        for (int index = 0; index < configurableCollection.Size; index++)
        {
            backLookup.Add(configurableCollection[index], index);
        }

        IwTArray<IwPolyFace> adjacentFaces = new IwTArray<IwPolyFace>();
        IwTArray<IwPolyFace> currentFaces = new IwTArray<IwPolyFace>();

        for (int index = 0; index < configurableCollection.Size; index++)
        {
            IwPolyFace face = configurableCollection[index];
            if (face != null)
            {
                configurableCollection[index] = null;

                currentFaces.ReSet();
                currentFaces.Add(face);

                faceGroups.NewGroup();

                while (currentFaces.Size > 0)
                {
                    IwPolyFace currentFace = currentFaces.LastElement;
                    faceGroups.AddObjectToCurrentGroup(currentFace);
                    currentFaces.RemoveLast();
                    // Only neighbours that are in the input list join the group. Others are
                    // ignored.
                    GetAdjacentPolyFaces(currentFace, groupingType, adjacentFaces);

                    foreach (IwPolyFace adjacentFace in adjacentFaces)
                    {
                        if (backLookup.ContainsKey(adjacentFace))
                        {
                            int indexOfFace = backLookup[adjacentFace];
                            IwPolyFace faceFromScratch = configurableCollection[indexOfFace];
                            if (faceFromScratch != null)
                            {
                                configurableCollection[indexOfFace] = null;
                                currentFaces.Add(faceFromScratch);
                            }
                        }
                    }
                }
            }
        }
    }

    public static void GetAdjacentPolyFaces(IwPolyFace startingFace, IwPolyFaceGroupingType groupingType, IwTArray<IwPolyFace> adjacentPolyFaces)
    {
        adjacentPolyFaces.ReSet();

        IwHashArray<IwPolyFace> quickLookup = new IwHashArray<IwPolyFace>(adjacentPolyFaces, 20);
        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

        IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
        startingFace.GetPolyEdges(faceEdges);

        foreach (IwPolyEdge edge in faceEdges)
        {
            // Get subD attribute
            ExtensionMethodsForSubDModeling.GetSubDAttribute(edge);
            double subDAttributeValue = 0.0;
            // Under NonCreaseGrouping, an edge with a full crease value of 100 is a wall between
            // groups. Other grouping types cross every edge.
            if (!ExtensionMethodsForSubDModeling.IsSubDCrease(edge, out subDAttributeValue) ||
                        groupingType != IwPolyFaceGroupingType.NonCreaseGrouping || subDAttributeValue != 100)
            {
                edge.GetAllRadials(edges);

                foreach (IwPolyEdge edge1 in edges)
                {
                    if (ExtensionMethodsForSubDModeling.IsSubDCrease(edge1, out subDAttributeValue) &&
                        groupingType == IwPolyFaceGroupingType.NonCreaseGrouping && subDAttributeValue == 100)
                    {
                        // A full crease met on a radial stops the scan of the remaining radials of
                        // that edge.
                        break;
                    }

                    if (edge1.PolyFace != null && edge1.PolyFace != startingFace)
                    {
                        quickLookup.AddUnique(edge1.PolyFace);
                    }
                }
            }
        }
    }
    #endregion

    #region initializing model topology

    /// <summary>
    /// Recursively traces loops of wire edges from the end vertex back to the start vertex and adds each closed loop
    /// as a group.
    /// </summary>
    /// <param name="startVertex">The start vertex where selected or implicit edges.</param>
    /// <param name="endVertex">The end point of  the loop.</param>
    /// <param name="optEdgeBetweenVertices">The selected or implicit edges.</param>
    /// <param name="currentEdges">The selected edges in the edge loop.</param>
    /// <param name="allowNSidedFaces">Define whether to allow triangle faces to be included in the tracing of the quads and triangles.</param>
    /// <param name="laminaAndWireLoops">The array of lamina and wire edges.</param>
    public static void TraceQuadTriLoop(IwPolyVertex startVertex, IwPolyVertex endVertex, IwPolyEdge optEdgeBetweenVertices, IwTArray<IwPolyEdge> currentEdges,
        bool allowNSidedFaces, IwTGroups<IwPolyEdge> laminaAndWireLoops)
    {
        IwPolyEdge? nextEdge = null;
        if (currentEdges.Size > 0)
        {
            nextEdge = currentEdges.LastElement;
        }

        // Two or more collected edges that end back at the start vertex close a loop. It is stored
        // with the optional edge first, followed by the path.
        if (currentEdges.Size == 2 || currentEdges.Size == 3 || currentEdges.Size > 3)
        {
            if (startVertex == nextEdge!.EndVertex)
            {
                laminaAndWireLoops.NewGroup();
                if (optEdgeBetweenVertices is not null)
                {
                    laminaAndWireLoops.AddObjectToCurrentGroup(optEdgeBetweenVertices);
                }
                foreach (IwPolyEdge edge in currentEdges)
                {
                    laminaAndWireLoops.AddObjectToCurrentGroup(edge);
                }
            }
        }

        // trace area and end edge are adjacent but not abutted
        if (currentEdges.Size == 3 && !allowNSidedFaces)
        {
            return;
        }
        // The depth cap bounds the recursion on large wire networks.
        if (currentEdges.Size > 100)
        {
            return;
        }

        IwTArray<IwPolyEdge> scratchEdges = new IwTArray<IwPolyEdge>();
        if (nextEdge != null)
        {
            nextEdge.EndVertex.GetStartingPolyEdges(scratchEdges);
        }
        else
        {
            endVertex.GetStartingPolyEdges(scratchEdges);
        }

        foreach (IwPolyEdge edge in scratchEdges)
        {
            if (nextEdge is not null)
            {
                // Stepping straight back along the previous edge, or across the optional edge, is
                // excluded so a path cannot fold on itself.
                if (edge == nextEdge || edge.Radial == nextEdge)
                {
                    continue;
                }
            }

            if (optEdgeBetweenVertices != null)
            {
                if (edge == optEdgeBetweenVertices || edge.Radial == optEdgeBetweenVertices)
                {
                    continue;
                }
            }

            IwPolyEdge validEdge = edge;
            if (validEdge != edge.Radial && validEdge.IsWire())
            {
                // Each branch gets its own copy of the path, so sibling branches do not see each
                // other's edges.
                IwTArray<IwPolyEdge> extendedCurrentEdges = new IwTArray<IwPolyEdge>();
                extendedCurrentEdges.Append(currentEdges);
                if (extendedCurrentEdges.Contains<IwPolyEdge>(validEdge))
                {
                    // Revisiting an edge already on the path ends the search from this vertex,
                    // including any remaining branches.
                    return;
                }
                extendedCurrentEdges.Add(validEdge);
                TraceQuadTriLoop(startVertex, endVertex, optEdgeBetweenVertices, extendedCurrentEdges, allowNSidedFaces, laminaAndWireLoops);
            }
        }
    }

    /// <summary>
    /// Looks for quad and triangle loops of wire edges on both sides of an edge.
    /// </summary>
    /// <param name="newEdge">The edge to find filling loops for.</param>
    /// <param name="allowNSidedFaces">Define whether to allow triangle faces to be included in the tracing of the quads and triangles.</param>
    /// <param name="laminaAndWireLoops">The array of lamina and wire edges.</param>
    public static void FindQuadTriFillingEdgeLoop(IwPolyEdge newEdge, bool allowNSidedFaces, IwTGroups<IwPolyEdge> laminaAndWireLoops)
    {
        laminaAndWireLoops.ReSet();

        IwTArray<IwPolyEdge> workingLoop = new IwTArray<IwPolyEdge>();

        TraceQuadTriLoop(newEdge.StartVertex, newEdge.EndVertex, newEdge, workingLoop, allowNSidedFaces, laminaAndWireLoops);

        // A wire edge has its face on neither side, so loops are also traced from its radial to
        // cover the other side.
        if (newEdge.IsWire() )
        {
            workingLoop.ReSet();
            TraceQuadTriLoop(newEdge.Radial.StartVertex, newEdge.Radial.EndVertex, newEdge.Radial, workingLoop, allowNSidedFaces, laminaAndWireLoops);
        }
    }


    /// <summary>
    /// Find an implied (lamina or wire) edge that can represent some type of side or corner patch in the existing model.
    /// It sits close to other geometry and the new edges can be selected by the user. The edges in
    /// a new edge loop have not been verified if they are quad boundary edges yet.
    /// What is important here is that a synthetic edge can find an edge loop (paired set of edges) that a user is going
    /// to expect.
    /// </summary>
    /// <param name="startVertex">The start vertex of the implied edge, or null.</param>
    /// <param name="endVertex">The end vertex of the implied edge, or null.</param>
    /// <param name="startPoint">The start point of the implied edge.</param>
    /// <param name="endPoint">The end point of the implied edge.</param>
    /// <param name="implicitQuadAngleTolDeg">The angle tolerance to define 90 degrees within an implied edge.</param>
    /// <param name="wireLoops">Resulting wire loop edges found in an implicit loop in the spatial area.</param>
    /// <param name="impliedMissingEdgePosition">The position of the missing edge for each resulting group.</param>
    public static void TraceImpliedQuadLoop( IwPolyVertex? startVertex, IwPolyVertex? endVertex, IwVector3d startPoint,
        IwVector3d endPoint, double implicitQuadAngleTolDeg, IwTGroups< IwPolyEdge> wireLoops,
        IwTArray<ImpliedEdgePosition> impliedMissingEdgePosition )
    {
        wireLoops.ReSet();
        impliedMissingEdgePosition.ReSet();

        // A degenerate implied edge, or identical start and end vertices (including both null),
        // yields no loops.
        IwVector3d newEdge = endPoint - startPoint;
        if (newEdge.LengthSquared() < 1e-24)
        {
            return;
        }

        // null end vertex is an option
        if (startVertex == endVertex)
        {
            return;
        }

        IwTArray<IwPolyEdge> beforeMatches = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> afterMatches = new IwTArray<IwPolyEdge>();

        if (startVertex != null)
        {
            IwTArray<IwPolyEdge> beforeMatchUniqueFilter = new IwTArray<IwPolyEdge>();
            startVertex.GetStartingPolyEdges(beforeMatchUniqueFilter);

            foreach (IwPolyEdge edge in beforeMatchUniqueFilter)
            {
                IwPolyEdge matchStart = edge.Radial;
                if (matchStart == null)
                {
                    continue;
                }

                if (!matchStart.IsWire())
                {
                    continue;
                }

                if (edge.Length() < 1e-12)
                {
                    continue;
                }

                if ( edge.IsLamina())
                {
                    IwVector3d nvfe = edge.ComputeBinormal();
                    // For a lamina edge, an implied edge pointing along the outward binormal lies
                    // off the surface and is rejected.
                    if (newEdge.Dot(nvfe) > 0)
                    {
                        continue;
                    }
                }

                // An existing edge forms a quad side only if it meets the implied edge at 90
                // degrees within the tolerance.
                if (System.Math.Abs(newEdge.AngleBetweenInDegrees(edge.CCWVector) - 90.0) < implicitQuadAngleTolDeg)
                {
                    beforeMatches.Add(matchStart);

                    IwTArray<IwPolyEdge> beforeAfterMatchUniqueFilter = new IwTArray<IwPolyEdge>();
                    matchStart.StartVertex.GetStartingPolyEdges(beforeAfterMatchUniqueFilter);
                    foreach (IwPolyEdge edge1 in beforeAfterMatchUniqueFilter)
                    {
                        if (edge1 != edge && edge1 != edge.Radial && edge1.Radial != edge && edge1.Radial != edge.Radial)
                        {
                            IwPolyEdge matchEnd = edge1.Radial;
                            if (matchEnd != null && matchEnd.IsWire())
                            {
                                if (matchEnd.Length() < 1e-12)
                                {
                                    continue;
                                }

                                if (edge1.IsLamina())
                                {
                                    IwVector3d nvfe = edge1.ComputeBinormal();
                                    if (nvfe.Dot(matchStart.CCWVector) > 0)
                                    {
                                        continue;
                                    }
                                }
                                var matchStartCCW = matchStart.CCWVector;
                                if (System.Math.Abs(matchStartCCW.AngleBetweenInDegrees(matchEnd.CCWVector) - 90.0) < implicitQuadAngleTolDeg)
                                {
                                    IwPolyEdge? endEdge = null;
                                    if (endVertex != null)
                                    {
                                        endVertex.FindPolyEdgeBetween(matchEnd.StartVertex, out endEdge);
                                    }
                                    // When no edge already closes the last side, the missing
                                    // side's direction must also be within tolerance of 90 degrees
                                    // to both neighbours. That confirms a rectangle-like quad
                                    // before the pair is recorded.
                                    if (endEdge is null)
                                    {
                                        var resultEmbedVector = matchEnd.StartPoint - endPoint;
                                        if (resultEmbedVector.LengthSquared() > 1e-24)
                                        {
                                            double angleP4P3 = resultEmbedVector.AngleBetweenInDegrees(matchEnd.CCWVector);
                                            double angleEmbed = resultEmbedVector.AngleBetweenInDegrees(newEdge);
                                            if (System.Math.Abs(angleP4P3 - 90.0) < implicitQuadAngleTolDeg && System.Math.Abs(angleEmbed - 90.0) < implicitQuadAngleTolDeg)
                                            {
                                                wireLoops.NewGroup();
                                                wireLoops.AddObjectToCurrentGroup(matchEnd);
                                                wireLoops.AddObjectToCurrentGroup(matchStart);
                                                impliedMissingEdgePosition.Add(ImpliedEdgePosition.BeforeEndVertex);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                }

            }
        }

        if (endVertex != null)
        {
            IwTArray<IwPolyEdge> scratch = new IwTArray<IwPolyEdge>();
            endVertex.GetStartingPolyEdges(scratch);
            foreach (IwPolyEdge edge in scratch)
            {
                if (!edge.IsWire())
                {
                    continue;
                }
                if (edge.Length() < 1e-12)
                {
                    continue;
                }

                if (edge.Radial is not null && edge.Radial.IsLamina())
                {
                    var nvfe = edge.Radial.ComputeBinormal();
                    if (newEdge.Dot(nvfe) < 0)
                    {
                        continue;
                    }
                }

                var edgeCCW = edge.CCWVector;
                if (System.Math.Abs(newEdge.AngleBetweenInDegrees(edgeCCW) - 90.0) < implicitQuadAngleTolDeg)
                {
                    IwTArray<IwPolyEdge> matchesToEnd = new IwTArray<IwPolyEdge>();
                    afterMatches.Add(edge);
                    IwTArray<IwPolyEdge> scratch2 = new IwTArray<IwPolyEdge>();
                    edge.EndVertex.GetStartingPolyEdges(scratch2);

                    foreach (IwPolyEdge edge2 in scratch2)
                    {
                        if (edge2 != edge && edge2 != edge.Radial && edge2.Radial != edge  && edge2.Radial != edge.Radial)
                        {
                            var matchEnd = edge2;
                            if (matchEnd is not null && matchEnd.IsWire())
                            {
                                if (matchEnd.Length() < 1e-12)
                                {
                                    continue;
                                }

                                if (matchEnd.Radial is not null && matchEnd.Radial.IsLamina())
                                {
                                    var nvfe = matchEnd.Radial.ComputeBinormal();
                                    if (nvfe.Dot(edge.CCWVector) < 0)
                                    {
                                        continue;
                                    }
                                }

                                var edge2CCW = edge.CCWVector;
                                if (System.Math.Abs(edge2CCW.AngleBetweenInDegrees(matchEnd.CCWVector) - 90.0) < implicitQuadAngleTolDeg)
                                {
                                    IwPolyEdge? beforeEdge = null;
                                    if (startVertex != null)
                                    {
                                        startVertex.FindPolyEdgeBetween(matchEnd.EndVertex, out beforeEdge);
                                    }
                                    if (beforeEdge is null)
                                    {
                                        var resultEmbedVector = matchEnd.EndPoint - startPoint;
                                        if (resultEmbedVector.LengthSquared() > 1e-24)
                                        {
                                            double angleP1P2 = resultEmbedVector.AngleBetweenInDegrees(matchEnd.CCWVector);
                                            double angleEmbed = resultEmbedVector.AngleBetweenInDegrees(newEdge);
                                            if (System.Math.Abs(angleP1P2 - 90.0) < implicitQuadAngleTolDeg && System.Math.Abs(angleEmbed - 90.0) < implicitQuadAngleTolDeg)
                                            {
                                                wireLoops.NewGroup();
                                                wireLoops.AddObjectToCurrentGroup(edge);
                                                wireLoops.AddObjectToCurrentGroup(matchEnd);
                                                impliedMissingEdgePosition.Add(ImpliedEdgePosition.AfterStartVertex);
                                            }
                                        }
                                    }

                                }

                            }
                        }
                    }

                }
            }
        }

        // With both ends present, a before side and an after side whose far ends are not yet
        // joined by an edge or face imply a missing opposite side.
        if (startVertex != null && endVertex != null && beforeMatches.Size > 0 && afterMatches.Size > 0)
        {
            // search for opposite for implied edge
            foreach (IwPolyEdge before in beforeMatches)
            {
                foreach (IwPolyEdge after in afterMatches)
                {
                    IwPolyVertex before1 = before.StartVertex;
                    IwPolyVertex after1 = after.EndVertex;

                    before1.FindPolyEdgeOrFaceBetween(after1, out IwPolyEdge? polyEdge, out IwPolyFace? iwPolyFace, false);
                    if (polyEdge == null && iwPolyFace == null)
                    {
                        var normVec = before1.Point - after1.Point;
                        if (normVec.LengthSquared() > 1e-24)
                        {
                            var angleBefore = normVec.AngleBetweenInDegrees(before.CCWVector);
                            var angleAfter = normVec.AngleBetweenInDegrees(after.CCWVector);
                            if (System.Math.Abs(angleBefore - 90.0) < implicitQuadAngleTolDeg &&
                                System.Math.Abs(angleAfter - 90.0) < implicitQuadAngleTolDeg)
                            {
                                wireLoops.NewGroup();
                                wireLoops.AddObjectToCurrentGroup(before);
                                wireLoops.AddObjectToCurrentGroup(after);
                                impliedMissingEdgePosition.Add(ImpliedEdgePosition.OppositeSide);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Conducts the top level search for an edge group from a synthetic start to end vertex or between two selected polyedges.
    /// </summary>
    /// <param name="startVertex">The start vertex of the implied edge, or null.</param>
    /// <param name="endVertex">The end vertex of the implied edge, or null.</param>
    /// <param name="startPoint">The start point of the implied edge.</param>
    /// <param name="endPoint">The end point of the implied edge.</param>
    /// <param name="optEdgeBetweenVertices">An optional edge between the start and end vertices.</param>
    /// <param name="implicitQuadAngleTolDeg">The angle tolerance to define 90 degrees implying a new edge exists.</param>
    /// <param name="wireLoops">Resulting wire loop edges found in an implicit loop in the spatial area.</param>
    /// <param name="impliedMissingEdgePosition">The position of the missing edge for each resulting group.</param>
    public static void FindImpliedQuadFillingEdgeLoop(IwPolyVertex startVertex, IwPolyVertex endVertex,
        IwVector3d startPoint, IwVector3d endPoint, IwPolyEdge optEdgeBetweenVertices,
        double implicitQuadAngleTolDeg, IwTGroups<IwPolyEdge> wireLoops,
        IwTArray<ImpliedEdgePosition> impliedMissingEdgePosition)
    {
        wireLoops.ReSet();
        impliedMissingEdgePosition.ReSet();

        TraceImpliedQuadLoop(startVertex, endVertex, startPoint, endPoint, implicitQuadAngleTolDeg,
            wireLoops, impliedMissingEdgePosition);
    }

    /// <summary>
    /// Compute splitpoint on an edge.
    /// </summary>
    /// <param name="polyEdge">The edge to split.</param>
    /// <param name="extrudeType">How the split distance is measured.</param>
    /// <param name="extrudeParam">The split distance dependent on the extrudeType value.</param>
    /// <param name="maximumPercentage">The maximum percentage of the edge length for the split.</param>
    /// <param name="reverse">If true, the split is measured from the end of the edge.</param>
    /// <param name="returnSplitPoint">The computed split point.</param>
    public static void ComputeSplitPointOnEdge(IwPolyEdge polyEdge, IwMagnitudeType extrudeType, double extrudeParam, double maximumPercentage,
        bool reverse, out IwVector3d returnSplitPoint)
    {
        returnSplitPoint = new IwVector3d();

        // Only Absolute and Distance are expected. Other types are asserted, and the point falls
        // through unchanged as the first endpoint plus nothing.
        if (extrudeType != IwMagnitudeType.Absolute && extrudeType != IwMagnitudeType.Absolute)
        {
            IwAssert.Fails();
        }

        double edgeLength = polyEdge.Length();
        IwVector3d firstPoint;
        IwVector3d secondPoint;
        IwVector3d extentVector;
        IwPolyVertex opEdgeVertex;

        if (!reverse)
        {
            firstPoint = polyEdge.StartPoint;
            secondPoint = polyEdge.EndPoint;
            extentVector = polyEdge.EndPoint - polyEdge.StartPoint;
            opEdgeVertex = polyEdge.StartVertex;
        }
        else
        {
            firstPoint = polyEdge.EndPoint;
            secondPoint = polyEdge.StartPoint;
            extentVector = polyEdge.StartPoint - polyEdge.EndPoint;
            opEdgeVertex = polyEdge.EndVertex;
        }

        extentVector.Unitize();

        if (extrudeType == IwMagnitudeType.Absolute)
        {
            returnSplitPoint = firstPoint + extentVector * extrudeParam;
        }
        else if (extrudeType == IwMagnitudeType.Absolute)
        {
            // Distance is a fraction of the edge length. Example: 0.25 on a length of 8 places the
            // split 2 from the first point.
            returnSplitPoint = firstPoint + extrudeParam * extentVector * edgeLength;
        }

        double splitLengthFromMaxPercent = edgeLength;
        splitLengthFromMaxPercent = maximumPercentage / 100 * splitLengthFromMaxPercent;
        // The split is capped at maximumPercentage of the edge. With 100, it never passes the far
        // endpoint.
        if (firstPoint.DistanceBetween(returnSplitPoint) >= splitLengthFromMaxPercent)
        {
            returnSplitPoint = firstPoint + extentVector * splitLengthFromMaxPercent;
        }
    }

    /// <summary>
    /// Computes a movement value at a vertex that goes to the edges towards the intersection of the seed point specified.
    /// </summary>
    /// <param name="face">An input face that is attached to both start and end points of the edge.</param>
    /// <param name="pVert">Vertex around which movement is required.</param>
    /// <param name="extrudeType">How the face is moved.</param>
    /// <param name="extrudeParam">Extrusion parameter dependent on the extrudeType value.</param>
    /// <param name="cornerPt">The constructed corner point.</param>
    static public void ComputeVertexCornerPointOnFace(IwPolyFace face, IwPolyVertex pVert,
        IwMagnitudeType extrudeType, double extrudeParam, out IwVector3d cornerPt)
    {
        // Relative is not supported here and is asserted.
        if (extrudeType == IwMagnitudeType.Relative)
        {
            IwAssert.Fails();
        }

        cornerPt = new IwVector3d();

        IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
        face.GetPolyEdges(faceEdges);

        IwPolyEdge? edgeStartsFromVert = null;
        IwPolyEdge? edgeEndsFromVert = null;

        for (int faceIndex = 0; faceIndex < faceEdges.Size; faceIndex++)
        {
            if (edgeStartsFromVert != null && edgeEndsFromVert != null)
            {
                break;
            }

            IwPolyEdge edge = faceEdges[faceIndex];
            if (edgeStartsFromVert == null)
            {
                if (edge.StartVertex == pVert)
                {
                    edgeStartsFromVert = edge;
                }
            }
            if (edgeEndsFromVert == null)
            {
                if (edge.EndVertex == pVert)
                {
                    edgeEndsFromVert = edge;
                }
            }
        }

        // The two side edges that leave the corner are split the same distance from the corner
        // vertex. Both splits are measured from that vertex.
        IwPolyEdge cwOfEnd = edgeEndsFromVert!.CWPolyEdge;
        IwPolyEdge ccwOfStart = edgeStartsFromVert!.CCWPolyEdge;

        IwVector3d splitPointStart;
        IwVector3d splitPointEnd;

        ComputeSplitPointOnEdge(cwOfEnd, extrudeType, extrudeParam, 100, true, out splitPointStart);
        ComputeSplitPointOnEdge(ccwOfStart, extrudeType, extrudeParam, 100, false, out splitPointEnd);

        // When the two splits coincide, as on a degenerate corner, that point is the corner.
        if (splitPointStart.DistanceBetweenSquared(splitPointEnd) <= 1e-12)
        {
            cornerPt = splitPointStart;
        }
        else
        {
            double startLength = splitPointStart.DistanceBetween(cwOfEnd.EndPoint);
            double endLength = splitPointEnd.DistanceBetween(ccwOfStart.StartPoint);
            IwVector3d cwNormEndVector = edgeEndsFromVert.StartPoint - edgeEndsFromVert.EndPoint;
            cwNormEndVector.Unitize();
            IwVector3d ccNormStartVector = edgeStartsFromVert.EndPoint - edgeStartsFromVert.StartPoint;
            ccNormStartVector.Unitize();

            // Otherwise the corner vertex is offset along both corner edges by the two split
            // distances, like a small parallelogram at the corner.
            cornerPt = pVert.Point + endLength * cwNormEndVector + startLength * ccNormStartVector;
        }
    }

    /// <summary>
    /// Updates the IwTGroups<IwPolyEdge> array of IwPolyEdges to create groups that are continguous. It helps
    /// to have edges over an edge loop in the same group so often the edges need to be checked if wire conditions are
    /// present to make the consolidation work.
    /// </summary>
    /// <param name="edges">The source edges.</param>
    /// <param name="edgeGroup">The resulting edge group.</param>
    public static void GroupEdgesIfConnected( IwTArray< IwPolyEdge> edges, IwTGroups< IwPolyEdge> edgeGroup )
    {
        edgeGroup.ReSet();

        // A working copy is nulled as edges are claimed, so the caller's array is untouched and
        // each edge lands in one group.
        IwTArray<IwPolyEdge> localEdges = new IwTArray<IwPolyEdge>(edges);
        IwTArray<IwPolyEdge> checkEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyVertex> vertexSet = new IwTArray<IwPolyVertex>();

        for ( int index = 0; index < localEdges.Size; index++)
        {
            IwPolyEdge edge = localEdges[index];
            // Wire edges never seed or join a group.
            if ( edge is not null && ! edge.IsWire() )
            {
                vertexSet.ReSet();
                checkEdges.ReSet();
                checkEdges.Add( edge );
                vertexSet.AddUnique(edge.StartVertex);
                vertexSet.AddUnique(edge.EndVertex);
                localEdges[index] = null;
                bool keepLooking;
                // Full passes repeat until one adds nothing, so edges listed in any order still
                // join through shared vertices. This costs up to quadratic time in the edge count.
                do
                {
                    keepLooking = false;
                    for (int innerIndex = 0; innerIndex < localEdges.Size; innerIndex++)
                    {
                        IwPolyEdge nextEdge = localEdges[innerIndex];
                        if (nextEdge is not null && !nextEdge.IsWire())
                        {
                            int index1 = 0;
                            if ( vertexSet.FindElement(  nextEdge.StartVertex, out index1 ) )
                            {
                                keepLooking = true;
                                checkEdges.Add(nextEdge);
                                vertexSet.AddUnique(nextEdge.StartVertex);
                                vertexSet.AddUnique(nextEdge.EndVertex);
                                localEdges[innerIndex] = null;
                            }
                            else if (vertexSet.FindElement(nextEdge.EndVertex, out index1))
                            {
                                keepLooking = true;
                                checkEdges.Add(nextEdge);
                                vertexSet.AddUnique(nextEdge.StartVertex);
                                vertexSet.AddUnique(nextEdge.EndVertex);
                                localEdges[innerIndex] = null;
                            }
                        }

                    }
                } while (keepLooking);

                edgeGroup.NewGroup();
                for (int edgeIndex = 0; edgeIndex < checkEdges.Size; edgeIndex++)
                {
                    edgeGroup.AddObjectToCurrentGroup(checkEdges[edgeIndex] );
                }
            }
        }
    }

    #endregion
}
