/*
 * Joins two points of a polygon mesh with a new edge. Each end first becomes a vertex: the given
 * vertex, a split of the given edge, a vertex placed in the given face, or a standalone vertex,
 * checked in that order. The edge is then built in one of several ways. If both attachment edges
 * border the same face, that face is split with MakeManifoldEdge. Otherwise, if the two vertices
 * already share a face, that face is split. If they share neither an edge nor a face, the code
 * either traces a path across faces with repeated DirectionalPlanarCutAtVertex calls (mesh drawing
 * mode) or makes a wire edge and may fill faces around it.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// Polygonal Modeling Operation for edge creation.
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.iwcreatepolyedgepmo", 1)]
public class IwCreatePolyEdgePMO : IwPolyModelingOperation
{
    // ========================================================================
    // FIELDS
    // ========================================================================
    // Starting/Ending points.
    [NonSerialized] protected IwVector3d m_startPoint;
    [NonSerialized] protected IwVector3d m_endPoint;

    // Indicates whether or not this operation should auto-make
    // faces upon edge insertion.
    [NonSerialized] protected bool m_autofillFaces;

    // State related to implicit quad creation on edges.
    [NonSerialized] protected bool implicitQuadFaceCreation;
    [NonSerialized] protected bool propagateImplicitQuadFaceCreation;
    [NonSerialized] protected double implicitQuadAngleToleranceDeg;

    /// <summary>
    /// When true and the two vertices share neither an edge nor a face, the connection is traced
    /// across neighbouring faces with planar cuts instead of being made as a wire edge.
    /// </summary>
    [NonSerialized] protected bool meshDrawingMode;

    // Working State

    // Optional topology attachments.
    [NonSerialized] public IwPolyVertex startVertex;
    /// <summary>
    /// A non-null end vertex at the start of execution marks the request as manual retopology,
    /// which decides how faces are filled after a wire edge is made.
    /// </summary>
    [NonSerialized] public IwPolyVertex endVertex;
    [NonSerialized] public IwPolyEdge startEdge;
    [NonSerialized] public IwPolyEdge endEdge;
    [NonSerialized] public IwPolyFace startFace;
    [NonSerialized] public IwPolyFace endFace;

    /// <summary>
    /// Unitized in place in mesh drawing mode. It also serves as the eye direction for the cuts,
    /// the direction passed to face filling, and the reference for flipping free-standing faces.
    /// </summary>
    [NonSerialized] public IwVector3d referenceNormal;

    /// <summary>
    /// The edge this operation produced. It is reset at each execution and stays null when an edge
    /// already joins the vertices, in mesh drawing mode, and when MakeManifoldEdge yields no edge.
    /// </summary>
    [NonSerialized] public IwPolyEdge m_newEdge;

    // ========================================================================
    // CONSTRUCTORS
    // ========================================================================
    /// <summary>
    /// Creates a polygonal edge creation operation with no attachments.
    /// </summary>
    public IwCreatePolyEdgePMO()
    {
    }
    /// <summary>
    /// Any opt argument may be null. Arguments are stored as given, without checks, and the
    /// topology fields are overwritten during execution.
    /// </summary>
    public IwCreatePolyEdgePMO(
        IwVector3d startPoint, IwVector3d endPoint,
        IwPolyVertex optStartVertex, IwPolyVertex optEndVertex,
        IwPolyEdge optStartEdge, IwPolyEdge optEndEdge,
        IwPolyFace optStartFace, IwPolyFace optEndFace,
        bool makeFaces,
        bool implicitFaceCreation,
        bool propagateQuadCreation,
        double implicitFaceAngleTolDeg,
        bool meshDrawing,
        IwVector3d referenceSurfaceNormal)
    {
        m_startPoint = startPoint;
        m_endPoint = endPoint;
        startVertex = optStartVertex;
        endVertex = optEndVertex;
        startEdge = optStartEdge;
        endEdge = optEndEdge;
        startFace = optStartFace;
        endFace = optEndFace;
        m_autofillFaces = makeFaces;
        implicitQuadFaceCreation = implicitFaceCreation;
        propagateImplicitQuadFaceCreation = propagateQuadCreation;
        implicitQuadAngleToleranceDeg = implicitFaceAngleTolDeg;
        referenceNormal = referenceSurfaceNormal;
        meshDrawingMode = meshDrawing;
    }

    // ========================================================================
    // OPERATION-SPECIFIC METHODS
    // ========================================================================
    public void CheckMesh(IwPolyBrep poly)
    {
    }

    /// <summary>
    /// Runs the base undo between two mesh checks and returns its result unchanged.
    /// </summary>
    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
        CheckMesh(polyBrep);
        var result = base.Undo(polyBrep);
        CheckMesh(polyBrep);
        return result;
    }

    // ========================================================================
    // EXECUTION
    // ========================================================================
    protected override IwModelerErrorCodes ExecuteCommandInternal(
        IwPolyBrep polyBrep)
    {
        // Initialize the workspace topology.
        m_newEdge = null;
        IwPolyFace newFace = null;
        CheckMesh(polyBrep);

        // Set this flag "early" as manipulations on the topology could
        // make the endVertex null.

        var manualRetopologyRequest = endVertex is not null;

        IwTArray<IwPolyFace> createdFaces;
        // Create start topology if necessary.
        if (startVertex is null)
        {
            if (startEdge is null)
            {
                if (startFace is null)
                {
                    // With no attachment at all, a free vertex is made at the start point and
                    // flagged as constrained to the reference.
                    MakeStandaloneVertex(polyBrep, m_startPoint, out startVertex);
                    startVertex.IsConstrainedToReference = true;
                }
                else
                {
                    IwVector3d  faceNormal = default;
                    startFace.GetNormal(true, false, out faceNormal);
                    IwVector3d  ptOnFace = startFace.GetPoint();
                    IwVector3d  ptOnFacePlane = default;
                    // The picked point is projected onto the plane through the face point along
                    // the face normal, so the new vertex lies in the face plane even if the pick
                    // was slightly off it.
                    IwGeometryUtilities.PointProjectToPlane(
                        m_startPoint, ptOnFace, faceNormal, out ptOnFacePlane);
                    MakeSingleVertexLoopInFace(startFace, ptOnFacePlane, out startVertex);
                }
            }
            else
            {
                IwPolyEdge edge;
                double trans;
                double param;
                // Only trans, the point's parameter on the edge, is used to split it. The new
                // vertex replaces startVertex, while startEdge keeps its value for the same-face
                // test further down.
                startEdge.DropPoint(m_startPoint, out trans, out param);
                MakeVertexSplitEdge(polyBrep, startEdge, trans, out edge, out startVertex,
                false);
            }
        }

        CheckMesh(polyBrep);
        // Create end topology if necessary.
        if (endVertex is null)
        {
            // Resolves the end point to a vertex by the same order used for the start point.
            if (endEdge is null)
            {
                if (endFace is null)
                {
                    MakeStandaloneVertex(polyBrep, m_endPoint, out endVertex);
                    endVertex.IsConstrainedToReference = true;
                }
                else
                {
                    IwVector3d  faceNormal = default;
                    endFace.GetNormal(true, false, out faceNormal);
                    IwVector3d  ptOnFace = endFace.GetPoint();
                    IwVector3d  ptOnFacePlane = default;
                    IwGeometryUtilities.PointProjectToPlane(
                        m_endPoint, ptOnFace, faceNormal, out ptOnFacePlane);
                    MakeSingleVertexLoopInFace(endFace, ptOnFacePlane, out endVertex);
                }
            }
            else
            {
                IwPolyEdge edge;
                double trans;
                double param;
                endEdge.DropPoint(m_endPoint, out trans, out param);
                MakeVertexSplitEdge(polyBrep, endEdge, trans, out edge, out endVertex, false);
            }
        }

        CheckMesh(polyBrep);
        // Determine proper course of action.
        if (startVertex == endVertex)
        {
            // Both ends resolved to one vertex, so no edge can join them. Any vertices made above
            // are not removed.
            return IwModelerErrorCodes.UnknownError;
        }
        createdFaces = new IwTArray<IwPolyFace>();

        // Both attachment edges lie on one face, and each starts at its resolved vertex. In that
        // case the face is split directly between them.
        if (startEdge != null && endEdge != null
            && startEdge.PolyFace != null
            && endEdge.PolyFace != null
            && endEdge.PolyFace == startEdge.PolyFace
            && startEdge.StartVertex == startVertex
            && endEdge.StartVertex == endVertex)
        {
            var poly = startEdge.PolyFace;
            IwPolyEdge previousEdge = startEdge;
            IwPolyEdge nextEdge = endEdge;
            // At each end, if the edge ends rather than starts at its vertex, the next edge
            // counter-clockwise is passed to MakeManifoldEdge instead.
            if (startVertex is not null)
            {
                if (startEdge.EndVertex == startVertex)
                    previousEdge = startEdge.CCWPolyEdge;
            }
            if (endVertex is not null)
            {
                if (endEdge.EndVertex == endVertex)
                    nextEdge = endEdge.CCWPolyEdge;
            }
            IwPolyEdge createdEdge;
            IwPolyLoop outerLoop;
            IwPolyFace innerFace;
            poly.MakeManifoldEdge(
                previousEdge,
                nextEdge,
                true,
                out createdEdge,
                out outerLoop,
                out innerFace,
                false);
            if (createdEdge is not null)
            {
                m_newEdge = createdEdge;
                // The face's attributes are moved onto the new edge.
                MoveFaceAttributesToEdge(poly, createdEdge);
            }
            if (UndoDisabled == false && m_newEdge is not null)
            {
                // The new edge id goes first in the undo list; with no edge made there is none.
                var list = this.MakeEdgeSplitFaceUndoGet();
                list.InsertAt(0, m_newEdge.UniqueId);
            }
            CheckMesh(polyBrep);
            return IwModelerErrorCodes.Success;
        }

        // Look for edges first.
        IwPolyEdge preExistingEdge = null;
        IwPolyFace preExistingFace = null;
        // Reports an edge joining the two vertices, or else a face containing both of them.
        startVertex.FindPolyEdgeOrFaceBetween(endVertex, out preExistingEdge,
            out preExistingFace, true);

        // The vertices share a face but no edge, so that face is split. This path returns without
        // the final mesh check and without any face filling.
        if (preExistingEdge is null && preExistingFace is not null)
        {
            MakeEdgeSplitFace(
                preExistingFace, startVertex, endVertex, out m_newEdge, out newFace);
            return IwModelerErrorCodes.Success;
        }

        // When an edge already joins the vertices, both branches are skipped and the method
        // returns Success with m_newEdge null.
        if (preExistingEdge is null && preExistingFace is null)
        {
            if (meshDrawingMode)
            {
                // Perhaps there is a path influenced by local geometry
                // that connects the two vertices.
                IwVector3d toEnd = endVertex.Point - startVertex.Point;
                referenceNormal.Unitize();
                // The * operator acts as a cross product here; the same operator yields a plane
                // normal in DirectionalPlanarCutAtVertex. Evaluated left to right, it keeps the
                // part of toEnd that is perpendicular to the unit normal. For example, n=(0,0,1)
                // and toEnd=(3,0,4) give (0,3,0) and then (3,0,0), which unitizes to (1,0,0).
                IwVector3d direction = referenceNormal * toEnd * referenceNormal;
                direction.Unitize();

                var done = false;
                var vk = startVertex;
                // Each pass cuts from vk along the fixed direction and moves to the vertex it
                // snapped to. The loop returns once the end vertex is reached. When no cut is
                // found it breaks and falls through to Success.
                while (!done)
                {
                    done = true;

                    IwPolyVertex snapped01;
                    var hitCut = DirectionalPlanarCutAtVertex(
                    polyBrep,
                    vk,
                    referenceNormal, direction, out snapped01);
                    if (!hitCut) break;
                    if (snapped01 == endVertex)
                    {
                        return IwModelerErrorCodes.Success;
                    }
                    vk = snapped01;
                    done = false;
                }
            }
            else
            {
                // Only reached when the vertices share neither an edge nor a face and mesh drawing
                // mode is off.
                MakeWireEdgeBetweenTwoVertices(polyBrep, startVertex, endVertex, out m_newEdge);

                CheckMesh(polyBrep);
                if (manualRetopologyRequest)
                {
                    MakeAutoFillFaces(polyBrep, referenceNormal, false, m_newEdge, createdFaces);

                    // For the cases of non-planar splits, making faces will
                    // be weird.
                    if (createdFaces.Size > 1)
                    {
                        var mustBeRemoved = new IwTArray<IwPolyFace>();
                        var theFaceToKeep = createdFaces[0];
                        // Keeps the first created face and deletes any other face with more than
                        // four edges. For [A, B(6 edges), C(3 edges)], B is deleted, while C stays
                        // in the mesh but drops out of createdFaces and so skips the orientation
                        // check below.
                        for (var i = 0; i < createdFaces.Size; i++)
                        {
                            var theFace = createdFaces[i];

                            if (theFace != theFaceToKeep && theFace.GetNumberOfPolyEdges() > 4)
                            {
                                mustBeRemoved.Add(theFace);
                            }
                        }
                        // Apparently, this can return a size of 2
                        // because of a tiny sliver at the opposite
                        // extent of the first face.
                        createdFaces.ReSet();
                        createdFaces.Add(theFaceToKeep);

                        polyBrep.DeletePolyFaces(mustBeRemoved, false, true, true);

                    }

                    // Fix repaired faces with odd orientation.
                    foreach (IwPolyFace face in createdFaces)
                    {
                        IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
                        face.GetPolyEdges(faceEdges);
                        // A face counts as free-standing only when none of its edges is manifold.
                        bool isFreeStanding = true;
                        foreach (IwPolyEdge freeTestEdge in faceEdges)
                        {
                            if (freeTestEdge.IsManifold())
                            {
                                isFreeStanding = false;
                            }
                        }
                        if (isFreeStanding)
                        {
                            // Flips the face when its normal points away from the reference normal
                            // or lies almost perpendicular to it (dot product below 1e-12).
                            if (face.GetNormal(true).Dot(referenceNormal) < 1e-12)
                            {
                                face.ReverseOrientation();
                            }
                        }
                    }
                }
                else
                {
                    // Without a supplied end vertex, filling follows the constructor flags, and
                    // auto-fill and implicit quad filling can both run on the same new edge.
                    if (m_autofillFaces)
                    {
                        MakeAutoFillFaces(polyBrep, referenceNormal, false, m_newEdge, createdFaces);
                    }

                    if (implicitQuadFaceCreation)
                    {
                        MakeImplicitQuadFillFaces(polyBrep, referenceNormal, m_newEdge, propagateImplicitQuadFaceCreation, implicitQuadAngleToleranceDeg);
                    }
                }
            }
        }
        CheckMesh(polyBrep);

        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Around currentVertex, looks at faces that face the eye. Among their vertices and edge
    /// crossings near the cutting plane, it picks the one with the smallest value from
    /// LineClosestPoint and turns an edge crossing into a vertex. It then joins currentVertex to
    /// that vertex, splitting a shared face when needed. The endVertex here is the out parameter,
    /// which hides the field of the same name. Returns false with it null when nothing qualifies.
    /// </summary>
    public bool DirectionalPlanarCutAtVertex(IwPolyBrep polyBrep, IwPolyVertex currentVertex, IwVector3d vectorToEye, IwVector3d traceDirection, out IwPolyVertex endVertex
    )
    {
        endVertex = null;
        IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
        IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

        // Compute the plane that we will use as a geometrical sieve.
        IwVector3d rightExpandingPlaneNormal = vectorToEye * traceDirection;
        rightExpandingPlaneNormal.Unitize();

        IwVector3d v = currentVertex.Point;
        // Starts near the largest double, so the first qualifying candidate always wins.
        double closestDistFound = 1.7976931348623158e+307;
        IwAObject snappedOn = null;
        IwVector3d snappedOnPt = new IwVector3d(0, 0, 0);

        currentVertex.GetPolyFaces(faces);
        foreach (IwPolyFace face in faces)
        {
            IwExtent3d faceBounds = default;
            face.CalculateBoundingBox(ref faceBounds);
            // The allowed distance from the plane scales with each face: a bounding-box diagonal
            // of 5 gives 0.05.
            double maxDist = faceBounds.DiagonalVector.Length() / 100;
            // If the face is facing away from us, skip it.
            if (face.GetNormal(true).Dot(vectorToEye) < 0)
            {
                continue;
            }

            face.GetPolyVertices(vertices);
            foreach (IwPolyVertex vertex in vertices)
            {
                if (vertex == currentVertex)
                {
                    continue;
                }
                double dist = 0;
                IwGeometryUtilities.PlanePointDistance(v, rightExpandingPlaneNormal, vertex.Point, out dist);
                // A vertex qualifies only when its distance to the cutting plane is below maxDist.
                // Its LineClosestPoint value must also exceed the face tolerance and beat the best
                // found so far.
                if (dist < maxDist)
                {
                    double candidateDist;
                    IwGeometryUtilities.LineClosestPoint(v, traceDirection, vertex.Point, out candidateDist);
                    if (candidateDist > face.Tolerance)
                    {
                        if (candidateDist < closestDistFound)
                        {
                            closestDistFound = candidateDist;
                            snappedOn = vertex;
                            snappedOnPt = vertex.Point;
                        }
                    }
                }
            }

            face.GetPolyEdges(edges);
            foreach (IwPolyEdge edge in edges)
            {
                // Degenerate edges are skipped.
                if (edge.StartVertex == edge.EndVertex)
                {
                    continue;
                }

                IwVector3d p1 = edge.StartPoint;
                IwVector3d p2 = edge.EndPoint - edge.StartPoint;
                // Converts maxDist into edge-parameter units. For maxDist 0.05 and an edge of
                // length 2 this gives 0.025, so crossings with trans outside [0.025, 0.975] are
                // ignored. The value is computed before the zero-length assertion below.
                double toleratedClearance = maxDist / p2.Length();
                if (p2.LengthSquared() < 1e-24)
                {
                    IwAssert.Fails();
                }
                double trans = 0;
                bool isPointInPlane = false;
                // trans is the crossing's parameter along p1 + trans * p2, where 0 and 1 are the
                // edge's ends.
                IwGeometryUtilities.LinePlaneIntersect(p1, p2, v, rightExpandingPlaneNormal, out trans, out isPointInPlane);
                // Intersections too close to either end of the edge
                // would give poor topology.
                if (trans < toleratedClearance || trans > 1 - toleratedClearance)
                {
                    continue;
                }
                var hitPoint = p1 + trans * p2;

                double distanceToHitPoint;
                IwGeometryUtilities.LineClosestPoint(v, traceDirection, hitPoint, out distanceToHitPoint);
                if (distanceToHitPoint > face.Tolerance)
                {
                    // An edge crossing replaces the best candidate only when it is closer by more
                    // than face.Tolerance, so a candidate already found at nearly the same
                    // distance is kept.
                    if (distanceToHitPoint < closestDistFound - face.Tolerance)
                    {
                        closestDistFound = distanceToHitPoint;
                        snappedOn = edge;
                        snappedOnPt = hitPoint;
                    }
                }
            }
        }

        if (snappedOn is null)
        {
            return false;
        }

        IwPolyVertex snappedOnAsVertex = snappedOn as IwPolyVertex;
        IwPolyEdge snappedOnAsEdge = snappedOn as IwPolyEdge;
        // A snapped edge is split at the crossing point, and the vertex made there becomes the
        // cut's end vertex.
        if (snappedOnAsEdge is not null)
        {
            IwPolyEdge result;
            double trans;
            double param;
            snappedOnAsEdge.DropPoint(snappedOnPt, out trans, out param);
            MakeVertexSplitEdge(polyBrep, snappedOnAsEdge, trans, out result,
                out snappedOnAsVertex, false);
        }
        endVertex = snappedOnAsVertex;
        IwPolyEdge candidateEdge = null;
        IwPolyFace candidateFace = null;
        // If an edge already joins the two vertices, nothing more is built. If they share a face,
        // that face is split by a new edge.
        currentVertex.FindPolyEdgeOrFaceBetween(snappedOnAsVertex, out candidateEdge, out candidateFace, true);
        if (candidateEdge is null && candidateFace is null)
        {
            // Neither an edge nor a face joins them. The method returns false, although endVertex
            // is already set and any edge split above remains.
            IwAssert.Fails();
            return false;
        }

        if (candidateFace is not null)
        {
            IwPolyEdge result;
            IwPolyFace splitFace;
            MakeEdgeSplitFace(candidateFace, currentVertex, snappedOnAsVertex, out result, out splitFace);
        }
        return true;
    }

    // ========================================================================
    // UPDATE
    // ========================================================================
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        return IwModelerErrorCodes.Success;
    }
}
