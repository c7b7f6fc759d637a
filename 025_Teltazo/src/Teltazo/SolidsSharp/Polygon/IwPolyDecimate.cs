/*
 * Reduces the triangle count of an IwPolyBrep by collapsing edges in order of a quadric error
 * cost, editing the brep in place. DoQuadricDecimation first calls BuildCollapseQueue. That method
 * adds each face's area-weighted plane to a quadric attribute (303) on its vertices, prices each
 * unique edge with ComputeEdgeCollapseCost and puts the resulting QuadricEdgeAttr (304) into a
 * QuadricEdgeBag. Each collapse through CollapseEdge rewires the neighbouring edges, deletes the
 * faces on the edge and merges its vertices; the quadrics around the merged vertex are then
 * rebuilt and the affected edge costs recomputed. A second group of helpers works with a
 * per-vertex attribute (302): ClassifyVertex, ComputeMaxFaceError, ComputeVertexError and
 * ValidateDecimation decide whether a vertex may be removed and build the patch that replaces it.
 * PointCloudDeviation separately squeezes short edges of skinny faces and then sews the brep.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Adjacency;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// Works on the brep given to the constructor and stores its working data as attributes: 301 on
    /// faces, 302 and 303 on vertices and 304 on edges. DoQuadricDecimation removes the 303 and 304
    /// attributes when it finishes; the 301 and 302 attributes stay.
    /// </summary>
    public class IwPolyDecimate
    {
        /// <summary>
        /// The mesh that every method reads and edits; collapses, squeezes, glues and deletions all
        /// change it directly.
        /// </summary>
        private IwPolyBrep m_PolyBrep;

        /// <summary>
        /// Target reduction in percent. DoQuadricDecimation stops once collapses divided by the
        /// quadric vertex count reach this value / 100; 0 turns the target off.
        /// </summary>
        private double m_dPercentOfReduction;

        /// <summary>
        /// Upper bound for collapse cost and vertex error. The checks in DoQuadricDecimation and
        /// ComputeVertexAttr only apply it when it is above 0, and ComputeBoundaryError accepts any
        /// extent when it is exactly 0.
        /// </summary>
        private double m_dMaximumError;
        /// <summary>
        /// Angle in degrees between the facet directions on the two sides of an edge; above it,
        /// EdgeExceedsMinFeatureAngle marks the edge as a feature.
        /// </summary>
        private double m_dMinFeatureAngle;

        /// <summary>
        /// Divisor for the interior vertex error in ComputeVertexError. A value of 0 or below gives
        /// interior vertices a very large error and makes ComputeVertexAttr reject them.
        /// </summary>
        private double m_dInteriorEdgeWeight;
        /// <summary>
        /// Same role for boundary vertices. A value of 0 also makes CollapseEdge refuse every
        /// lamina edge.
        /// </summary>
        private double m_dBoundaryEdgeWeight;

        /// <summary>
        /// Optional point or direction that EdgeBreaksPerpendicularity tests faces against; while
        /// it has no value that test returns false.
        /// </summary>
        private IwVector3d? m_vPoint;
        /// <summary>
        /// When true, m_vPoint is used directly as a direction; when false, the direction runs from
        /// m_vPoint to each edge's midpoint.
        /// </summary>
        private bool m_bPointInParametricSpace;

        /// <summary>
        /// Only stores settings; no geometry is read or changed until a decimation method runs. The
        /// defaults leave both limits off (0), use a 30 degree feature angle and give both edge
        /// weights 1.
        /// </summary>
        public IwPolyDecimate(
            IwPolyBrep pPolyBrep,
            double dPercentOfReduction = 0,
            double dMaximumError = 0,
            bool bUseEdgeLengthAsError = false,
            double dMinFeatureAngle = 30.0,
            double dInteriorEdgeWeight = 1.0,
            double dBoundaryEdgeWeight = 1.0
        )
        {
            m_PolyBrep = pPolyBrep;
            m_dPercentOfReduction = dPercentOfReduction;
            m_dMaximumError = dMaximumError;
            m_dMinFeatureAngle = dMinFeatureAngle;
            m_dInteriorEdgeWeight = dInteriorEdgeWeight;
            m_dBoundaryEdgeWeight = dBoundaryEdgeWeight;

            // Starts with no point to preserve, so EdgeBreaksPerpendicularity returns false while
            // m_vPoint stays unset.
            m_vPoint = null;
            m_bPointInParametricSpace = true;
        }

        /// <summary>
        /// Measures how far the triangle pPolyFace lies from the surface held in pBrepCache at
        /// seven sample points, and records the result on the face. Each sample is projected with
        /// CachePointSolve. Its distance gets the sign of the hit face's normal, is scaled by 1.2
        /// and is shifted by the min/max already stored on the hit face. bInBounds is set when the
        /// combined extent lies within plus or minus m_dMaximumError, and only then is the extent
        /// written to the face as attribute 301.
        /// </summary>
        private IwStatus ComputeBoundaryError(
            IwPolyFace pPolyFace,
            IwBrepCache pBrepCache,
            out bool bInBounds
        ) {
            bInBounds = false;

            // Assumes the outer loop is a triangle, because the walk takes exactly three CCW
            // steps. Slots 0 to 2 hold the corners, 3 to 5 the midpoints of the edges starting at
            // those corners, and 6 to 9 the centroids built below.
            var vAdjacentPoints = new IwVector3d[10];
            var polyEdge = pPolyFace.OuterLoop.FirstPolyEdge;
            for (var iI = 0; iI < 3; iI++) {
                vAdjacentPoints[iI] = polyEdge.StartPoint;
                polyEdge.EvaluatePoint(0.5, ref vAdjacentPoints[iI + 3]);
                polyEdge = polyEdge.CCWPolyEdge;
            }
            // Slot 6 averages corner 0 with the midpoints of the two edges touching it (slots 3
            // and 5); slots 7 and 8 do the same for corners 1 and 2, and slot 9 is the centre of
            // the midpoint triangle.
            vAdjacentPoints[6] = (vAdjacentPoints[0] + vAdjacentPoints[3] + vAdjacentPoints[5]) / 3.0;
            vAdjacentPoints[7] = (vAdjacentPoints[1] + vAdjacentPoints[3] + vAdjacentPoints[4]) / 3.0;
            vAdjacentPoints[8] = (vAdjacentPoints[2] + vAdjacentPoints[4] + vAdjacentPoints[5]) / 3.0;
            vAdjacentPoints[9] = (vAdjacentPoints[3] + vAdjacentPoints[4] + vAdjacentPoints[5]) / 3.0;

            // Starting at (0,0) keeps zero inside the extent, so its Min is at most 0 and its Max
            // at least 0 whatever the samples give.
            var resultExtent = new IwExtent1d(0, 0);
            // Only slots 3 to 9 are projected; the corners are not sampled, which gives seven
            // projections per face.
            for (var iI = 3; iI < 10; iI++) {
                var solutions = new IwSolutionArray(4);

                double maximumLineFitError = 1.7976931348623158e+307;

                IwPolySolver.CachePointSolve(
                    pBrepCache,
                    vAdjacentPoints[iI],
                    IwSolverOperationType.IW_SO_PARAMETRIC,
                    IwSolutionRequestedType.IW_SR_ONE,
                    1.0E-08,
                    maximumLineFitError,
                    null,
                    true,
                    true,
                    true,
                    solutions);

                // A sample with no projection aborts the whole face with an error status, leaving
                // bInBounds false and writing no attribute.
                if (solutions.Size == 0)
                    return IwStatus.IW_STATUS_ERR_VECTOR_UNSTABLE;

                var solution = solutions[0];
                // Components 3 to 5 of the solution's start vector are read as the projected point
                // on the surface.
                var vPoint = new IwVector3d(
                    solution.m_vStart[3],
                    solution.m_vStart[4],
                    solution.m_vStart[5]
                );

                var vDist = vAdjacentPoints[iI] - vPoint;

                // The hit may be a face, an edge or a vertex. Edges and vertices are mapped to a
                // face (a vertex through its first edge) so that a normal can be taken; with no
                // face the call fails.
                var oResult = solution.m_apObjects[0];
                var polyFace = oResult as IwPolyFace;
                var polyEdge2 = oResult as IwPolyEdge;
                var polyVertex = oResult as IwPolyVertex;
                if (polyEdge2 != null)
                    polyFace = polyEdge2.PolyFace;
                if (polyVertex != null) {
                    polyEdge2 = polyVertex.FirstPolyEdge;
                    polyFace = polyEdge2.PolyFace;
                }

                if (polyFace == null)
                    return IwStatus.IW_STATUS_ERR_VECTOR_UNSTABLE;

                var normal = polyFace.GetNormal();

                var error = vDist.Length();

                // The sign records which side of the hit face the sample lies on: negative when
                // the offset points against the face normal.
                if (vDist.Dot(normal) < 0)
                    error = -error;
                
                // Example: a sample 0.5 in front of the hit face gives an error of 0.6 after this
                // scaling; 0.5 behind gives -0.6.
                error *= 1.2;

                var pAttributeArray =
                    new IwTArray<IwAttribute>();
                // The first attribute on the hit face is cast to IwVector3dAttribute, and its x
                // and y are added to this sample's error as a lower and upper offset; with no
                // attributes both offsets are zero.
                polyFace.GetAttributes(pAttributeArray);

                var errorMinMax = IwVector3d.Zero;
                if (pAttributeArray.Size > 0) {
                    errorMinMax = (pAttributeArray[0] as IwVector3dAttribute).GetValue();
                }

                var minMax = new IwExtent1d(
                    errorMinMax.x + error,
                    errorMinMax.y + error
                );
                // Union widens resultExtent to cover this sample's shifted interval, so the final
                // extent spans every sample.
                resultExtent.Union(minMax, ref resultExtent);
            }

            bInBounds = false;
            var allowedBounds = new IwExtent1d(-m_dMaximumError, m_dMaximumError);
            // Example: with a limit of 0.1, an extent of [-0.05, 0.08] passes, while [-0.12, 0.02]
            // fails and leaves bInBounds false with nothing written.
            if (m_dMaximumError == 0 || resultExtent.IsContainedBy(allowedBounds)) {
                bInBounds = true;

                // save this min and max
                var minMaxError = new IwVector3d(
                    resultExtent.Min,
                    resultExtent.Max,
                    0.0
                );
                // The stored vector (Min, Max, 0) is what ComputeMaxFaceError reads back from
                // attribute 301, taking the larger of -x and y.
                var minMaxErrorAttribute =
                    new IwVector3dAttribute(301, minMaxError,
                        IwAttribute.OWNER_OBJECT);
                pPolyFace.AddAttribute(minMaxErrorAttribute);
            }

            return IwStatus.IW_STATUS_OK;
        }


        //
        // Compute the distance that a edge may be 
        // collapsed before we disturb the shape.
        //
        private IwStatus ComputeVertexError(
            IwPolyVertex pPolyVertex,
            out double error)
        {
            // Requires the vertex to be classed BOUNDARY or INTERIOR in its 302 attribute, and
            // ClassifyVertex to return exactly two boundary or feature edges, which lead to the
            // two neighbours that would stay. The error is the vertex's distance from the segment
            // joining those neighbours, divided by the matching edge weight, plus the
            // m_dMaxFaceError stored by ComputeMaxFaceError.
            var pNonBoundaryEdges = new IwTArray<IwPolyEdge>();
            var eVertexType = ClassifyVertex(pPolyVertex, pNonBoundaryEdges);
            // ClassifyVertex has just created this attribute if it was missing, so the lookup
            // finds it.
            var pQuadricVertexAttribute =
                (IwDecimateVertexAttr)pPolyVertex.FindAttribute(302);
            if (pQuadricVertexAttribute.m_eVertClass != IwPolyVertexClass.IW_PVC_BOUNDARY &&
                pQuadricVertexAttribute.m_eVertClass != IwPolyVertexClass.IW_PVC_INTERIOR)
            {
                IwAssert.Fails();
            }
            IwAssert.IsTrue(pNonBoundaryEdges.Size == 2);

            // Called for its side effect: on a first computation it stores m_dMaxFaceError, which
            // the formula below reads. When the attribute already holds a non-negative distance,
            // the call returns early and m_dMaxFaceError keeps its earlier value.
            var status = ComputeMaxFaceError(pPolyVertex, out var dFaceError);
            // A collected edge may start or end at the vertex, so whichever end is not pPolyVertex
            // is taken as the neighbour.
            var pRemainingVertex = pNonBoundaryEdges[0].StartVertex;
            if (pPolyVertex == pRemainingVertex)
                pRemainingVertex = pNonBoundaryEdges[0].EndVertex;
            var pOtherRemainingVertex = pNonBoundaryEdges[1].StartVertex;
            if (pOtherRemainingVertex == pPolyVertex)
                pOtherRemainingVertex = pNonBoundaryEdges[1].EndVertex;

            var vRemainingVertex = pRemainingVertex.Point;
            var vOtherRemainingVertex = pOtherRemainingVertex.Point;

            var d = 0.0;

            // If the two neighbours coincide (squared distance under 1e-24), the segment has no
            // length, so the plain distance to one of them is used.
            if (vRemainingVertex.DistanceBetweenSquared(vOtherRemainingVertex) < 1.0E-24) {
                d = vRemainingVertex.DistanceBetween(pPolyVertex.Point);
            } else {
                // Otherwise d is the distance from the vertex to the segment between the
                // neighbours; the second out value is discarded.
                IwGeometryUtilities.SegmentPointDistance(
                    vRemainingVertex,
                    vOtherRemainingVertex,
                    pPolyVertex.Point,
                    out d,
                    out double _
                );
            }
            var pVertexAttribute = pQuadricVertexAttribute;

            var d2 = 0.0;
            // Example: boundary weight 2, d = 0.5 and m_dMaxFaceError 0.1 give 0.5 / 2 + 0.1 =
            // 0.35; a larger weight makes the vertex cheaper to remove.
            if (pVertexAttribute.m_eVertClass == IwPolyVertexClass.IW_PVC_BOUNDARY)
            {
                // A weight of 0 or below would divide by zero or flip the sign, so a very large
                // error is used instead.
                if(m_dBoundaryEdgeWeight <= 0.0)
                    d2 = 1.7976931348623158e+307;
                else
                    d2 = d/m_dBoundaryEdgeWeight + pVertexAttribute.m_dMaxFaceError;
            }
            else if (pVertexAttribute.m_eVertClass == IwPolyVertexClass.IW_PVC_INTERIOR) {
                if (m_dInteriorEdgeWeight <= 0.0)
                    d2 = 1.7976931348623158e+307;
                else
                    d2 = d / m_dInteriorEdgeWeight + pVertexAttribute.m_dMaxFaceError;
            }

            // Storing the result in m_dVertexDistance makes it the value that later
            // ComputeMaxFaceError calls return directly, since it is non-negative.
            pVertexAttribute.m_dVertexDistance = d2;

            error = pVertexAttribute.m_dVertexDistance;

            return IwStatus.IW_STATUS_OK;
        }


        /// <summary>
        /// Compares the facet directions on the two sides of pEdge. Each direction is the unitized
        /// * product of the edge vector and the next CCW edge vector, the same construction
        /// GetTriangleAspectRatio uses for its normal. The edge is a feature when the angle between
        /// the two exceeds m_dMinFeatureAngle. Example: with the default 30, faces whose directions
        /// differ by 45 degrees mark the edge, while 10 degrees do not.
        /// </summary>
        private bool EdgeExceedsMinFeatureAngle(IwPolyEdge pEdge)
        {
            var vLine = pEdge.EndPoint - pEdge.StartPoint;
            var pCCWEdge = pEdge.CCWPolyEdge;
            var vCCWLine = pCCWEdge.EndPoint - pCCWEdge.StartPoint;

            var vCross = vLine * vCCWLine;
            vCross.Unitize();

            var pRadialEdge = pEdge.Radial;

            // With no radial there is no second face to compare, so the edge counts as a feature.
            if (pRadialEdge == null)
                return true;

            var vRadialEdge = pRadialEdge.EndPoint - pRadialEdge.StartPoint;

            var pCCWRadialEdge = pRadialEdge.CCWPolyEdge;
            var vCCWRadialEdge =
                pCCWRadialEdge.EndPoint - pCCWRadialEdge.StartPoint;

            var vRadialCross = vRadialEdge * vCCWRadialEdge;
            vRadialCross.Unitize();

            var dCross = Math.Abs(vCross.AngleBetweenInDegrees(vRadialCross));
            if (dCross > m_dMinFeatureAngle)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports whether the direction from m_vPoint lies in the plane of either face on pEdge,
        /// or points in front of one and behind the other. The first face is tested with the
        /// direction vAw; the radial face's normal is dotted with m_vPoint.Value. A dot product
        /// under 1e-12 in size, or two dots of opposite sign, gives true.
        /// </summary>
        private bool EdgeBreaksPerpendicularity(IwPolyEdge pEdge)
        {
            // Point to Preserve

            if (!m_vPoint.HasValue)
                return false;

            IwVector3d vAw;
            {
                // Evaluate each edge at 0.5
                IwVector3d vMid = default;
                if (m_bPointInParametricSpace) {
                    vAw = m_vPoint.Value;
                } else {
                    pEdge.EvaluatePoint(0.5, ref vMid);

                    vAw = vMid - m_vPoint.Value;

                    // A midpoint exactly at m_vPoint gives no direction, and this case is reported
                    // as true.
                    if (vAw.IsZeroVector())
                        return true;
                }
            }

            var pointOfInterest = pEdge;

            var vPoint = pointOfInterest.EndPoint - pointOfInterest.StartPoint;

            var pCCWEdge = pointOfInterest.CCWPolyEdge;
            var vPointCCW = pCCWEdge.EndPoint - pCCWEdge.StartPoint;

            var vCrossProduct = vPoint * vPointCCW;
            vCrossProduct.Unitize();

            var dAwai = vCrossProduct.Dot(vAw);
            // A dot product under 1e-12 in size means the direction lies in this face's plane.
            if (Math.Abs(dAwai) < 1e-12)
                return true;

            var pOtherEdge = pointOfInterest.Radial;
            // With no radial face there is no second side, so only the in-plane test above can
            // return true.
            if (pOtherEdge == null)
                return false;

            var vOther = pOtherEdge.EndPoint - pOtherEdge.StartPoint;

            var pOtherCCWEdge = pOtherEdge.CCWPolyEdge;
            var vOtherCCW =
                pOtherCCWEdge.EndPoint - pOtherCCWEdge.StartPoint;

            var vOtherCrossProduct = vOther * vOtherCCW;
            vOtherCrossProduct.Unitize();

            var dAwbj = vOtherCrossProduct.Dot(m_vPoint.Value);
            if (Math.Abs(dAwbj) < 1e-12)
                return true;

            // A product below -1e-12 means the two dots have opposite signs: the direction is in
            // front of one face and behind the other.
            if (dAwai * dAwbj < -1e-12)
                return true;

            return false;
        }

        /// <summary>
        /// Sorts a vertex by the boundary and feature edges around it and caches the class in its
        /// 302 attribute, creating that attribute on first use. Starting edges are tested for
        /// lamina, non-manifold, lamina CW neighbour, feature angle and perpendicularity; the edges
        /// that mark a break are collected and copied to pNonBoundaryEdges when a list is given. A
        /// non-manifold edge forces UNKNOWN. Otherwise the collected count decides: BOUNDARY needs
        /// exactly two, and off the boundary 0 gives SIMPLE, 2 gives INTERIOR and other counts give
        /// CORNER.
        /// </summary>
        private IwPolyVertexClass ClassifyVertex(
            IwPolyVertex pPolyVertex,
            IwTArray<IwPolyEdge> pNonBoundaryEdges = null
        ) {
            pNonBoundaryEdges?.ReSet();

            var attribute =
                (IwDecimateVertexAttr)pPolyVertex.FindAttribute(302);
            if (attribute == null) {
                attribute =
                    new IwDecimateVertexAttr(302,
                        IwAttribute.OWNER_OBJECT);
                pPolyVertex.AddAttribute(attribute);
            }

            // A cached class other than UNKNOWN is returned at once, but only when the caller does
            // not ask for the edge list; UNKNOWN is worked out again on every call.
            if (attribute.m_eVertClass != IwPolyVertexClass.IW_PVC_UNKNOWN && pNonBoundaryEdges == null) {
                return attribute.m_eVertClass;
            }

            var eVertexType = IwPolyVertexClass.IW_PVC_UNKNOWN;
            var isBoundary = false;
            var otherEdges = new IwTArray<IwPolyEdge>();
            var edges = new IwTArray<IwPolyEdge>();
            var knownClass = false;
            pPolyVertex.GetStartingPolyEdges(edges);

            for (var iI = 0; iI < edges.Size; iI++)
            {
                IwPolyEdge pPolyEdge = edges[iI];

                // A lamina starting edge marks the vertex as on a boundary and is collected as one
                // of its boundary edges.
                if (pPolyEdge.IsLamina())
                {
                    // the regular edge is the boundary edge

                    otherEdges.Add(pPolyEdge);
                    isBoundary = true;
                    var pNextEdge = pPolyEdge.CWPolyEdge;

                    // check if the other one is actually on the boundary
                    // as is the case with non-simple solids with manifold vertices
                    if (pNextEdge.IsLamina())
                    {
                        otherEdges.Add(pNextEdge);
                        isBoundary = true;
                    }
                    continue;
                }

                if (!pPolyEdge.IsManifold())
                {
                    // the vertex is non-manifold
                    eVertexType = IwPolyVertexClass.IW_PVC_UNKNOWN;
                    // knownClass keeps this UNKNOWN from being replaced by the boundary and count
                    // rules after the loop.
                    knownClass = true;
                    continue;
                }

                // check this edge and the next edge for boundary

                var pCWPolyEdge = pPolyEdge.CWPolyEdge;
                // The CW neighbour ends at this vertex, so a lamina neighbour is the incoming
                // boundary edge; it is collected in place of pPolyEdge.
                if (pCWPolyEdge.IsLamina())
                {
                    otherEdges.Add(pCWPolyEdge);
                    isBoundary = true;
                    continue;
                }

                // check edge angle
                if (EdgeExceedsMinFeatureAngle(pPolyEdge))
                {
                    otherEdges.Add(pPolyEdge);
                    continue;
                }

                // check for perpendicularity
                if (EdgeBreaksPerpendicularity(pPolyEdge))
                {
                    // A perpendicularity break is recorded like a boundary, using the incoming CW
                    // edge.
                    otherEdges.Add(pCWPolyEdge);
                    isBoundary = true;
                    continue;
                }
            }

            if (pNonBoundaryEdges != null)
            {
                pNonBoundaryEdges.Append(otherEdges);
            }

            // Example: two lamina edges meeting at the vertex give BOUNDARY; a boundary vertex
            // that also collects a feature edge has three edges and becomes UNKNOWN.
            if (!knownClass && isBoundary)
            {
                if (otherEdges.Size != 2)
                {
                    eVertexType = IwPolyVertexClass.IW_PVC_UNKNOWN;
                    knownClass = true;
                }
                else
                {
                    eVertexType = IwPolyVertexClass.IW_PVC_BOUNDARY;
                    knownClass = true;
                }
            }

            if (!knownClass)
            {
                // Example: no collected edges give SIMPLE and two feature edges through the vertex
                // give INTERIOR, but two collected edges at a vertex with only two starting edges
                // give UNKNOWN. One edge, or three or more, give CORNER.
                switch (otherEdges.Size) {
                    case 0:
                        eVertexType = IwPolyVertexClass.IW_PVC_SIMPLE;
                        break;
                    case 2 when edges.Size == 2:
                        eVertexType = IwPolyVertexClass.IW_PVC_UNKNOWN;
                        break;
                    case 2:
                        eVertexType = IwPolyVertexClass.IW_PVC_INTERIOR;
                        break;
                    default:
                        eVertexType = IwPolyVertexClass.IW_PVC_CORNER;
                        break;
                }
            }

            attribute.m_eVertClass = eVertexType;

            return eVertexType;
        }

        /// <summary>
        /// Returns the plane of a triangle: a unit normal, the centroid as origin, and the area. It
        /// asserts that the face has three edges and takes the corners from the start of the first
        /// edge and the ends of the first two. For degenerate triangles the normal falls back to
        /// another edge direction and finally to (0,0,1).
        /// </summary>
        private static IwStatus GetTriangleAspectRatio(
            IwPolyFace pPolyFace,
            out IwVector3d vNormal,
            out IwVector3d vOrigin,
            out double dArea
        )
        {
            var polyEdges = new IwTArray<IwPolyEdge>();
            pPolyFace.GetPolyEdges(polyEdges);

            if (polyEdges.Size != 3) {
                IwAssert.Fails();
            }

            var polyEdge1 = polyEdges[0];
            var polyEdge2 = polyEdges[1];
            var vPoint0 = polyEdge1.StartPoint;
            var vPoint1 = polyEdge1.EndPoint;
            var vPoint2 = polyEdge2.EndPoint;

            var vVector1 = vPoint1 - vPoint0;
            var vVector2 = vPoint2 - vPoint0;

            var vEpsilon = vVector1;
            if (vEpsilon.LengthSquared() < 1.0E-24)
            {
                vVector1.Set(1.0, 0.0, 0.0);
            }
            vEpsilon.Unitize();
            // The normal is the * product of the unit first edge with the second edge; it is near
            // zero when the corners are collinear or coincide, which the fallback below handles.
            vNormal = vEpsilon * vVector2;

            if (vNormal.LengthSquared() < 1.0E-24)
            {
                var vAlternativeVector = vVector2;

                if (vAlternativeVector.LengthSquared() < 1.0E-24)
                {
                    vNormal.Set(0.0, 0.0, 1.0);
                }
                else
                {
                    vAlternativeVector.Unitize();
                    vNormal = vEpsilon * vAlternativeVector;
                }

                if (vNormal.LengthSquared() < 1.0E-24) {
                    vNormal.Set(0.0, 0.0, 1.0);
                }
            }
            vNormal.Unitize();

            vOrigin = (vPoint0 + vPoint1 + vPoint2) / 3;

            // The area is base times height over two, where the height is the part of the second
            // edge perpendicular to the first. Example: corners (0,0,0), (2,0,0) and (0,3,0) give
            // d = 0, height 3, base 2 and area 3.
            var d = vVector2.Dot(vEpsilon);

            var vVector = vVector2 - d * vEpsilon;

            var d1 = vVector.Length();
            var d2 = vVector1.Length();

            dArea = d2 * d1 / 2;

            return IwStatus.IW_STATUS_OK;
        }

        /// <summary>
        /// Gives an error bound for removing the vertex: its distance from the area-weighted
        /// average plane of the faces around it, plus the largest error already stored on those
        /// faces as attribute 301. The result is cached in m_dVertexDistance, and a cached
        /// non-negative value is returned without recomputing. The average normal and the maximum
        /// face error are saved too, for ComputeVertexError and the SIMPLE case of
        /// ValidateDecimation.
        /// </summary>
        private IwStatus ComputeMaxFaceError(
            IwPolyVertex pPolyVertex,
            out double error
        )
        {
            var otherEdges = new IwTArray<IwPolyEdge>();

            var attribute =
                (IwDecimateVertexAttr)pPolyVertex.FindAttribute(302);

            // The 302 attribute must already exist; ClassifyVertex and PointCloudDeviation create
            // it.
            if (attribute == null)
            {
                IwAssert.Fails();
            }

            if (attribute.m_dVertexDistance >= 0.0)
            {
                error = attribute.m_dVertexDistance;
                return IwStatus.IW_STATUS_OK;
            }

            var vWeightedAverageNormal = IwVector3d.Zero;
            var vWeightedAveragePoint = IwVector3d.Zero;
            var dWeightedArea = 0.0;

            pPolyVertex.GetStartingPolyEdges(otherEdges);

            var dMaxFaceError = 0.0;
            for (var iT = 0; iT < otherEdges.Size; iT++) {
                var pPolyFace = otherEdges[iT].PolyFace;

                var faceConstraintAttribute =
                    (IwVector3dAttribute)pPolyFace.FindAttribute(301);

                if (faceConstraintAttribute != null) {
                    var faceErrorMinMax = faceConstraintAttribute.GetValue();
                    // Attribute 301 holds (min, max) signed errors, so -x is the depth below the
                    // face and y the height above it; the larger one counts. Example: (-0.03,
                    // 0.01) gives 0.03.
                    dMaxFaceError = Math.Max(dMaxFaceError, -faceErrorMinMax.x);
                    dMaxFaceError = Math.Max(dMaxFaceError, faceErrorMinMax.y);
                }

                var status = GetTriangleAspectRatio(
                    pPolyFace,
                    out var vNormal,
                    out var vOrigin,
                    out var dArea
                );

                // weighted normal
                // weighted origin/point

                vWeightedAverageNormal += vNormal * dArea;
                // Weighting by area lets larger faces pull the average plane and normal further; a
                // zero-area face adds nothing.
                vWeightedAveragePoint += vOrigin * dArea;
                dWeightedArea += dArea;
            }

            // dWeightedArea is the total area of the faces around the vertex, so these are
            // area-weighted means.
            var vNormalAtVertex = vWeightedAverageNormal / dWeightedArea;
            var vCenterPoint = vWeightedAveragePoint / dWeightedArea;

            // Normals that cancel out leave no usable plane. A very large error is stored, so
            // ComputeVertexAttr rejects the vertex whenever m_dMaximumError is positive.
            if (vNormalAtVertex.LengthSquared() < 1.0E-24)
            {
                error = 1.7976931348623158e+307;

                attribute.m_dVertexDistance = 1.7976931348623158e+307;
                return IwStatus.IW_STATUS_OK;
            }

            vNormalAtVertex.Unitize();

            var vDistance = pPolyVertex.Point - vCenterPoint;

            // Example: a vertex 0.02 off the average plane, with a largest face error of 0.01,
            // gets an error of 0.03.
            var dProjectedDistance = Math.Abs(vDistance.Dot(vNormalAtVertex));

            error = dProjectedDistance + dMaxFaceError;

            attribute.m_dVertexDistance = error;
            attribute.m_dMaxFaceError = dMaxFaceError;
            attribute.m_vAveragePlaneNormal = vNormalAtVertex;

            return IwStatus.IW_STATUS_OK;
        }

        /// <summary>
        /// Decides whether a vertex may be removed and, if it may, returns its 302 attribute
        /// holding the error for its class. SIMPLE vertices use ComputeMaxFaceError; BOUNDARY and
        /// INTERIOR vertices use ComputeVertexError when their edge weight is positive. All other
        /// classes are rejected, and so is any error above a positive m_dMaximumError. A rejected
        /// vertex loses its 302 attribute and attr2 stays null.
        /// </summary>
        private IwStatus ComputeVertexAttr(
            IwPolyVertex pVertex,
            out IwDecimateVertexAttr attr2)
        {
            attr2 = null;
            IwPolyVertexClass eVertexType = ClassifyVertex(pVertex);

            // Stays very large unless one of the branches below computes an error.
            var pMaximumError = 1.7976931348623158e+307;

            var bAcceptableType = false;
            switch (eVertexType)
            {
                case IwPolyVertexClass.IW_PVC_SIMPLE:
                    // Only the SIMPLE branch checks the status; any result other than OK rejects
                    // the vertex.
                    var status = ComputeMaxFaceError(pVertex, out pMaximumError);
                    if (status != IwStatus.IW_STATUS_OK)
                        bAcceptableType = false;
                    else
                        bAcceptableType = true;
                    break;
                case IwPolyVertexClass.IW_PVC_BOUNDARY when m_dBoundaryEdgeWeight > 0.0:
                {
                    var status2 = ComputeVertexError(pVertex, out pMaximumError);
                    bAcceptableType = true;
                    break;
                }
                case IwPolyVertexClass.IW_PVC_BOUNDARY:
                    bAcceptableType = false;
                    break;
                case IwPolyVertexClass.IW_PVC_INTERIOR when m_dInteriorEdgeWeight > 0.0:
                {
                    var status3 = ComputeVertexError(pVertex, out pMaximumError);
                    bAcceptableType = true;
                    break;
                }
                case IwPolyVertexClass.IW_PVC_INTERIOR:
                    bAcceptableType = false;
                    break;
                case IwPolyVertexClass.IW_PVC_UNKNOWN:
                    bAcceptableType = false;
                    break;
                default:
                    bAcceptableType = false;
                    break;
            }

            // Example: with a limit of 0.05, an error of 0.03 keeps the vertex and 0.07 rejects
            // it.
            if (bAcceptableType && m_dMaximumError > 0.0 &&
                pMaximumError > m_dMaximumError)
            {
                bAcceptableType = false;
            }

            var attribute =
                (IwDecimateVertexAttr)pVertex.FindAttribute(302);

            // Unacceptable, remove the attribute
            if (!bAcceptableType)
            {
                // Removing the attribute also drops the cached class and distances, so a later
                // ClassifyVertex starts again with a fresh attribute.
                pVertex.RemoveAttribute(attribute);
            }
            else
            {
                attr2 = attribute;
            }
            return IwStatus.IW_STATUS_OK;
        }

        /// <summary>
        /// Returns the first 304 collapse attribute found on the edge or any of its radials, or
        /// null. ComputeEdgeCollapseCost uses it to reuse an attribute already on a radial rather
        /// than add a second one.
        /// </summary>
        private QuadricEdgeAttr GetCurrentCollapseInfoAttribute(IwPolyEdge pPolyEdge)
        {
            var polyEdgeArray = new IwTArray<IwPolyEdge>();
            pPolyEdge.GetAllRadials(polyEdgeArray);

            foreach (IwPolyEdge edge in polyEdgeArray) {
                var attribute =
                    (QuadricEdgeAttr)edge.FindAttribute(304);

                if (attribute != null)
                    return attribute;
            }

            return null;
        }


        //
        // Orders the edges of the fan so that each edge starts
        // where the previous one ends.
        //
        private IwStatus ValidatePolyEdgeFan(
            IwTArray<IwPolyEdge> PolyEdges)
        {
            // PolyEdges[0] stays first. Each later slot gets the edge that starts where the
            // previous slot ends, found by a forward search and a swap, and the last slot is
            // filled by elimination without a check. Example: A (v1 to v2), B (v3 to v4), C (v2 to
            // v3) becomes A, C, B. A gap in the chain returns an error status and leaves the list
            // partly reordered.
            var iSize = PolyEdges.Size;
            
            var pVertex = PolyEdges[0].EndVertex;
            for (var iIndex = 1; iIndex < iSize - 1; iIndex++)
            {
                var iLocationPosition = 0;
                for (var iI = iIndex; iI < iSize; iI++)
                {
                    if (PolyEdges[iI].StartVertex != pVertex)
                        continue;

                    iLocationPosition = iI;
                    break;
                }

                // The search starts at iIndex, which is at least 1, so 0 can mark a miss.
                if (iLocationPosition == 0) {
                    return IwStatus.IW_STATUS_ERR_VECTOR_UNSTABLE;
                }

                var polyEdge = PolyEdges[iLocationPosition];

                if (iLocationPosition != iIndex) {
                    PolyEdges.SetAt(iLocationPosition, PolyEdges[iIndex]);
                    PolyEdges.SetAt(iIndex, polyEdge);
                }

                pVertex = polyEdge.EndVertex;
            }

            return IwStatus.IW_STATUS_OK;
        }

        //
        // Computes the point an edge collapses to and the cost of
        // collapsing it, and stores both in the edge's attribute.
        //
        private QuadricEdgeAttr ComputeEdgeCollapseCost(
            IwPolyEdge pPolyEdge,
            out QuadricEdgeAttr pNewAttribute)
        {
            // pNewAttribute is set only when a new attribute is created and attached to this edge;
            // the returned attribute may instead be one found on a radial.
            pNewAttribute = null;

            var pStartVertex = pPolyEdge.StartVertex;
            var pEndVertex = pPolyEdge.EndVertex;

            // Both ends need a 303 quadric, which BuildCollapseQueue or InitializeVertexQuadric
            // provides; the asserts check this.
            var pStartQuadric =
                (IwQuadricVertexAttr)pStartVertex.FindAttribute(303);
            var pEndQuadric =
                (IwQuadricVertexAttr)pEndVertex.FindAttribute(303);

            IwAssert.NotNull(pStartQuadric);
            IwAssert.NotNull(pEndQuadric);

            var pCombinedQuadric =
                new IwQuadricVertexAttr(303,
                    IwAttribute.OWNER_OBJECT);

            // The two vertex quadrics are summed into a new attribute that is not attached to any
            // vertex, so the sources stay unchanged.
            var status = pStartQuadric.AddTo(pEndQuadric, pCombinedQuadric);

            status = pCombinedQuadric.Solve(out var vPoint, out var bSingular);

            // without a unique minimum, keep the endpoint with the smaller error
            if (bSingular)
            {
                status = pCombinedQuadric.EvaluateError(
                    pStartVertex.Point,
                    out var dStartError
                );
                status = pCombinedQuadric.EvaluateError(
                    pEndVertex.Point,
                    out var dEndError
                );
                if (dStartError < dEndError)
                    vPoint = pStartVertex.Point;
                else
                    vPoint = pEndVertex.Point;
            }

            var pCombinedErrorAttr =
                GetCurrentCollapseInfoAttribute(pPolyEdge);

            status = pCombinedQuadric.EvaluateError(vPoint, out var dError);

            // Error function plus some adjusting factor for weighing
            // against larger triangles.
            var vStart = pStartVertex.Point;
            // The added term is the sum of the squared side lengths of the triangle on this edge
            // (for a triangle, the CW neighbour starts at the third corner), divided by 1000.
            // Example: squared sides 1, 1 and 2 add 0.004, so with equal quadric errors the
            // smaller triangle costs less.
            var dSize = vStart.DistanceBetweenSquared(pEndVertex.Point);
            var pCWEdge = pPolyEdge.CWPolyEdge;
            dSize += vStart.DistanceBetweenSquared(pCWEdge.StartPoint);
            var vEnd = pEndVertex.Point;
            dSize += vEnd.DistanceBetweenSquared(pCWEdge.StartPoint);

            dError += dSize / 1000.0;

            // Cost and point are written to the shared attribute, so a recomputation updates the
            // same object that DoQuadricDecimation expects back.
            if (pCombinedErrorAttr == null)
            {
                pCombinedErrorAttr =
                    new QuadricEdgeAttr(
                        304,
                        pPolyEdge,
                        IwAttribute.OWNER_CURVE);
                pNewAttribute = pCombinedErrorAttr;
                pPolyEdge.AddAttribute(pCombinedErrorAttr);
            }

            pCombinedErrorAttr.Cost = dError;
            pCombinedErrorAttr.ft(vPoint);

            return pCombinedErrorAttr;
        }

        //
        // Removes skinny faces by squeezing their shortest edges.
        //
        private IwStatus PointCloudDeviation(
            double dDecimationSize,
            double dConvergenceRate = 0.06666666666666667)
        {
            // Runs three passes with a tolerance that starts at dDecimationSize / 1000 and is
            // multiplied by 10 before each pass, giving 0.01, 0.1 and 1.0 times dDecimationSize.
            // Each pass picks at most one short edge per skinny face, then squeezes those edges
            // onto their start vertices at a position weighted by how many vertices each end has
            // already absorbed. The pResultPolyEdge values and bResultPolyEdge1Independent receive
            // the outputs of SqueezeFaceIfDegenerate and are reused across calls.
            var bResultPolyEdge1Independent = false;
            IwPolyEdge pResultPolyEdge1 = null;
            IwPolyEdge pResultPolyEdge2 = null;
            IwPolyEdge pResultPolyEdge3 = null;
            IwPolyEdge pResultPolyEdge4 = null;
            var nSewnEdges = 0;
            var nFailedEdges = 0;

            var iTries = 0;

            // m_lSortIndex serves as the count of vertices merged into each vertex; every vertex
            // starts the run at 1.
            foreach (var vertex in m_PolyBrep.GetPolyVertices())
            {
                var attribute =
                    (IwDecimateVertexAttr)vertex.FindAttribute(302);

                // if it doesn't exist, add it
                if (attribute == null)
                {
                    attribute =
                        new IwDecimateVertexAttr(
                            302,
                            IwAttribute.OWNER_OBJECT);
                    vertex.AddAttribute(attribute);
                }
                attribute.m_lSortIndex = 1;
            }

            var faces = new IwTArray<IwPolyFace>();
            var skinnyBuilt = new IwTArray<IwPolyEdge>();
            var edges = new IwTArray<IwPolyEdge>();
            var adjacent = new IwTArray<IwPolyEdge>();

            var iterations = 3;
            var tolerance = dDecimationSize / 1000;

            for (var iIterations = 0; iIterations < iterations; iIterations++)
            {
                tolerance *= 10.0;

                // Remove the skinny faces using a heuristic

                skinnyBuilt.ReSet();
                m_PolyBrep.GetPolyFaces(faces);

                // select the smallest edge of the face

                // if the length of the edge is small compared to the tolerance
                // or to the longest edge, mark it to be removed later

                foreach (var face in faces)
                {
                    face.GetPolyEdges(edges);

                    // Starting beyond any real length lets the first edge set both the minimum and
                    // the maximum.
                    var dMinimumLength = 1.7976931348623158e+307;
                    var dMaximumLength = -1.7976931348623158e+307;

                    IwPolyEdge smallestPolyEdge = null;

                    foreach (var edge in edges)
                    {
                        var dLength = edge.Length();

                        if (dLength < dMinimumLength)
                        {
                            dMinimumLength = dLength;
                            smallestPolyEdge = edge;
                        }
                        if (dLength > dMaximumLength)
                            dMaximumLength = dLength;
                    }

                    // Close to zero, or extremely small ratio
                    if (!(dMinimumLength < tolerance) &&
                        !(dMinimumLength < dMaximumLength / 20.0)) {
                        continue;
                    }

                    // The edge is not listed when any of its radials already is, so a shared edge
                    // is queued from one side only.
                    smallestPolyEdge.GetAllRadials(adjacent);
                    var bCommon = false;
                    foreach (var skinnyPolyEdge in adjacent) {
                        if (skinnyBuilt.FindElement(skinnyPolyEdge, out _)) {
                            bCommon = true;
                            break;
                        }
                    }

                    if (!bCommon) {
                        skinnyBuilt.Add(smallestPolyEdge);
                    }

                }

                // skinnyHash records edges already handled or produced in this pass, including
                // each squeezed edge's radial, so neither side is squeezed twice.
                var skinnyHash = new HashSet<IwPolyEdge>();
                foreach (var skinnyPolyEdge in skinnyBuilt) {
                    if (skinnyPolyEdge == null)
                        continue;

                    if (skinnyHash.Contains(skinnyPolyEdge))
                        continue;

                    if (skinnyPolyEdge.IsDisposed)
                        continue;

                    // An edge picked only for its length ratio must also be under the tolerance to
                    // be squeezed in this pass.
                    if (skinnyPolyEdge.Length() > tolerance)
                        continue;

                    var pStartVertex = skinnyPolyEdge.StartVertex;
                    var pEndVertex = skinnyPolyEdge.EndVertex;

                    var vStart = pStartVertex.Point;
                    var vEnd = pEndVertex.Point;

                    var pRadialEdge = skinnyPolyEdge.Radial;
                    // Lamina edges have no second face and are not squeezed.
                    if (pRadialEdge == null) {
                        continue;
                    }

                    skinnyHash.Add(skinnyPolyEdge);
                    skinnyHash.Add(pRadialEdge);

                    var pPolyFace = skinnyPolyEdge.PolyFace;
                    var pOPolyFace = pRadialEdge.PolyFace;

                    var pStartAttribute =
                        (IwDecimateVertexAttr)pStartVertex.FindAttribute(302);
                    if (pStartAttribute == null) {
                        pStartAttribute =
                            new IwDecimateVertexAttr(
                                302,
                                IwAttribute.OWNER_OBJECT);
                        pStartVertex.AddAttribute(pStartAttribute);
                        pStartAttribute.m_lSortIndex = 1;
                    }

                    var pEndAttribute =
                        (IwDecimateVertexAttr)pEndVertex.FindAttribute(302);
                    if (pEndAttribute == null) {
                        pEndAttribute =
                            new IwDecimateVertexAttr(
                                302,
                                IwAttribute.OWNER_OBJECT);
                        pEndVertex.AddAttribute(pEndAttribute);
                        pEndAttribute.m_lSortIndex = 1;
                    }

                    // weigh the new position by how many vertices each end has absorbed
                    var iStartIndex = pStartAttribute.m_lSortIndex;
                    var iEndIndex = pEndAttribute.m_lSortIndex;
                    var dTotal =
                        (double)iStartIndex;
                    dTotal += iEndIndex;
                    // Example: a start index of 3 and an end index of 1 give dAmount 0.75, so the
                    // new point is 0.75 of the start plus 0.25 of the end, and the start then
                    // counts 4.
                    var dAmount = iStartIndex / dTotal;

                    var vNewPosition = vStart * dAmount;
                    vNewPosition += vEnd * (1.0 - dAmount);

                    // The brep decides whether moving to this position is allowed; a refused edge
                    // is skipped for this pass.
                    if (!m_PolyBrep.CanSqueezeEdge(skinnyPolyEdge, vNewPosition)) {
                        continue;
                    }

                    // The start vertex is moved and its count raised before the squeeze because
                    // the edge collapses onto it.
                    pStartVertex.Point = vNewPosition;
                    pStartAttribute.m_lSortIndex += pEndAttribute.m_lSortIndex;
                    m_PolyBrep.SqueezeEdge(skinnyPolyEdge,
                        pStartVertex, true, false);
                    // The faces on both sides of the squeezed edge may now be degenerate; the
                    // edges returned are added to skinnyHash so this pass does not handle them
                    // again.
                    m_PolyBrep.SqueezeFaceIfDegenerate(pPolyFace,
                        pStartVertex.Tolerance, ref bResultPolyEdge1Independent,
                        ref pResultPolyEdge1, ref pResultPolyEdge2,
                        ref pResultPolyEdge3, ref pResultPolyEdge4);
                    var bNewlyAdded = skinnyHash.Add(pResultPolyEdge1);
                    var bNewlyAdded2 = skinnyHash.Add(pResultPolyEdge2);
                    if (bResultPolyEdge1Independent) {
                        iTries++;
                    }

                    m_PolyBrep.SqueezeFaceIfDegenerate(pOPolyFace,
                        pStartVertex.Tolerance, ref bResultPolyEdge1Independent,
                        ref pResultPolyEdge1, ref pResultPolyEdge2,
                        ref pResultPolyEdge4, ref pResultPolyEdge3);
                    var bONewlyAdded = skinnyHash.Add(pResultPolyEdge1);
                    var bONewlyAdded2 = skinnyHash.Add(pResultPolyEdge2);
                    if (bResultPolyEdge1Independent) {
                        iTries++;
                    }
                }
            }

            iTries = 0;
            m_PolyBrep.GetPolyFaces(faces);

            // After the passes, faces still degenerate are deleted, and iTries is reset and reused
            // to count them.
            foreach (var face in faces) {
                if (!face.IsDegenerate(true))
                    continue;

                m_PolyBrep.DeletePolyFace(face, false, true, true);
                iTries++;
            }

            // Sew runs only when at least one face was deleted, using the brep's own tolerance.
            if (iTries > 0) {
                var dSewTolerance = m_PolyBrep.Tolerance;

                m_PolyBrep.Sew(dSewTolerance, true,
                    true, true,
                    ref nSewnEdges, ref nFailedEdges,
                    true, true, null, true);
            }

            return IwStatus.IW_STATUS_OK;
        }


        internal QuadricEdgeBag BuildCollapseQueue(
            out int pnQuadricCount)
        {
            // Compute Quadric Error Function for every vertex from the
            // planes of its faces, then the cost of collapsing every edge.

            var polyEdges = new IwTArray<IwPolyEdge>();

            // The quadric build needs triangles, because GetTriangleAspectRatio asserts three
            // edges per face.
            m_PolyBrep.FixTriangulation(out _);

            // Counts the 303 attributes created here, one per vertex that starts an edge of some
            // face; DoQuadricDecimation divides collapses by it to measure reduction.
            pnQuadricCount = 0;

            // Each face's plane, weighted by its area, is added to the quadric of each corner,
            // since each edge's start vertex is one corner of its face.
            foreach (var pPolyFace in m_PolyBrep.GetPolyFaces()) {
                var status = GetTriangleAspectRatio(
                    pPolyFace,
                    out var vNormal,
                    out var vOrigin,
                    out var dArea);

                pPolyFace.GetPolyEdges(polyEdges);

                foreach (var polyEdge in polyEdges) {
                    var pVertex = polyEdge.StartVertex;

                    var pQuadricAttribute =
                        (IwQuadricVertexAttr)pVertex.FindAttribute(303);

                    if (pQuadricAttribute == null) {
                        pnQuadricCount = pnQuadricCount + 1;

                        pQuadricAttribute =
                            new IwQuadricVertexAttr(
                                303,
                                IwAttribute.OWNER_OBJECT);
                        pVertex.AddAttribute(pQuadricAttribute);
                    }

                    // add the quadric for the plane to the vertex'
                    // error function
                    var status2 = pQuadricAttribute.AccumulatePlane(vNormal, vOrigin, dArea);
                }
            }

            m_PolyBrep.GetPolyEdges(polyEdges);

            // Costs are computed over GetUniquePolyEdges rather than all edges; radial edges find
            // the shared attribute through GetCurrentCollapseInfoAttribute.
            var uniqueEdges = m_PolyBrep.GetUniquePolyEdges();

            var polyEdgeNChunks = uniqueEdges.Size;
            var numberOfChunkProcessors = Environment.ProcessorCount;

            // Ranges hold count / processor count edges; Math.Max keeps the range size at least 1,
            // which Partitioner.Create requires. Example: 1000 edges on 8 processors give ranges
            // of 125, and 5 edges give ranges of 1.
            var rangePartitioner = Partitioner.Create(0, polyEdgeNChunks, Math.Max(1, polyEdgeNChunks / numberOfChunkProcessors));

            var edgeAttributes = new IwTArray<QuadricEdgeAttr>();

            // Pre-sizing lets each worker write its results by index, so the bag is filled in edge
            // order whatever the thread timing.
            edgeAttributes.SetSize(polyEdgeNChunks);

            var parallelResult = Parallel.ForEach(rangePartitioner, range =>
            {
                for (var jI = range.Item1; jI < range.Item2; jI++)
                {
                    IwPolyEdge pPolyEdge = uniqueEdges[jI];

                    edgeAttributes.SetAt(jI, ComputeEdgeCollapseCost(pPolyEdge, out _));
                }
            });

            var collapseQueue = new QuadricEdgeBag();

            // Only non-null attributes are passed to the bag.
            for (var jI = 0; jI < edgeAttributes.Size; jI++) {
                if (edgeAttributes[jI] != null) {
                    collapseQueue.fn(edgeAttributes[jI]);
                }
            }

            return collapseQueue;
        }

        /// <summary>
        /// Public entry point. It builds the queue, then repeatedly takes the attribute from fo(),
        /// collapses its edge and re-prices the edges around the result. It stops when the bag is
        /// empty, the percentage target is met, or a cost exceeds a positive m_dMaximumError.
        /// Afterwards the 303 and 304 attributes are removed from the brep's vertices and edges,
        /// and face normals are requested again; 301 and 302 attributes are left in place.
        /// </summary>
        public IwStatus DoQuadricDecimation()
        {
            var collapseQueue = BuildCollapseQueue(out var nQuadricCount);

            var nCollapsed = 0;
            var affectedEdges = new IwTArray<IwPolyEdge>();
            var affectedAttributes = new IwTArray<QuadricEdgeAttr>();

            while (collapseQueue.EdgeCount > 0)
            {
                // Example: 500 collapses over 1000 quadric vertices give 0.5, which stops the loop
                // when m_dPercentOfReduction is 50.
                var dReduction = 1.0 * nCollapsed / nQuadricCount;
                // Progress prints when nCollapsed is a multiple of 1000, including 0; the count
                // only changes after a successful collapse, so the same line can print again while
                // attempts fail.
                if (nCollapsed % 1000 == 0) {
                    Console.WriteLine(EmbeddedResourceLoader.gt(1), nCollapsed, nQuadricCount);
                }

                if (m_dPercentOfReduction != 0.0 && dReduction >= m_dPercentOfReduction / 100.0)
                    break;

                var collapseAttribute = collapseQueue.fo();
                // A disposed attribute is passed to fo(collapseAttribute) and skipped without
                // counting as a collapse.
                if (collapseAttribute.IsDisposed) {
                    collapseQueue.fo(collapseAttribute);
                    continue;
                }

                var dCost = collapseAttribute.Cost;
                // A cost over a positive limit ends the whole loop, not just this edge.
                if (m_dMaximumError > 0.0 && dCost > m_dMaximumError)
                    break;

                // If EdgeCount does not change after fo(collapseAttribute), the same entry would
                // come back forever, so the code asserts and stops.
                var nCountBefore = collapseQueue.EdgeCount;
                collapseQueue.fo(collapseAttribute);
                var nCountAfter = collapseQueue.EdgeCount;
                if (nCountBefore == nCountAfter) {
                    IwAssert.Fails();
                    break;
                }

                var pPolyEdge = collapseAttribute.OwningEdge;
                // An edge removed by an earlier collapse is skipped.
                if (pPolyEdge.IsDisposed)
                    continue;

                var status = CollapseEdge(pPolyEdge, collapseAttribute,
                    out var bCollapsed, affectedEdges, affectedAttributes);
                // A refused collapse is not counted and triggers no updates.
                if (!bCollapsed)
                    continue;

                nCollapsed++;

                // Quadrics are rebuilt from scratch for each vertex touched by an affected edge,
                // because the faces around those vertices have changed.
                var affectedVertices = new HashSet<IwPolyVertex>();
                for (var iI = 0; iI < affectedEdges.Size; iI++) {
                    var affectedEdge = affectedEdges[iI];
                    affectedVertices.Add(affectedEdge.StartVertex);
                    affectedVertices.Add(affectedEdge.EndVertex);
                }

                foreach (var affectedVertex in affectedVertices) {
                    InitializeVertexQuadric(affectedVertex);
                }

                // Each affected attribute is recomputed through its edge. ComputeEdgeCollapseCost
                // must hand back the same object, which the assert checks, before it goes back
                // into the bag with fn.
                for (var iI = 0; iI < affectedEdges.Size; iI++) {
                    var affectedEdge = affectedEdges[iI];
                    collapseQueue.fo(affectedAttributes[iI]);
                    var updatedAttribute = ComputeEdgeCollapseCost(affectedEdge, out _);
                    if (affectedAttributes[iI] != updatedAttribute) {
                        IwAssert.Fails();
                    }
                    collapseQueue.fn(updatedAttribute);
                }
            }

            // Remove the quadric error attributes.
            var vertexArray = m_PolyBrep.GetPolyVertices();

            // Removing the 303 quadrics here, and the 304 collapse attributes below, leaves no
            // decimation quadric or collapse data on the brep.
            for (var iI = 0; iI < vertexArray.Size; iI++) {
                var pQuadricVertexAttribute =
                    (IwQuadricVertexAttr)vertexArray[iI].FindAttribute(303);

                if (pQuadricVertexAttribute == null) {
                    continue;
                }

                vertexArray[iI].RemoveAttribute(pQuadricVertexAttribute);
            }
            var polyEdgeArray2 = new IwTArray<IwPolyEdge>();
            m_PolyBrep.GetPolyEdges(polyEdgeArray2);
            for (var iI = 0; iI < polyEdgeArray2.Size; iI++) {
                var collapseAttributeToRemove =
                    (QuadricEdgeAttr)polyEdgeArray2[iI].FindAttribute(304);

                if (collapseAttributeToRemove == null) {
                    continue;
                }

                polyEdgeArray2[iI].RemoveAttribute(collapseAttributeToRemove);
            }

            // Face normals are requested with true for each face after all geometry changes; the
            // returned values are discarded.
            foreach (var face in m_PolyBrep.GetPolyFaces())
                _ = face.GetNormal(true);

            return IwStatus.IW_STATUS_OK;
        }

        /// <summary>
        /// Rebuilds a vertex's 303 quadric from the faces now around it. The attribute is created
        /// if missing and always cleared, then each face's plane is added, weighted by its area;
        /// starting edges without a face are skipped.
        /// </summary>
        internal void InitializeVertexQuadric(
            IwPolyVertex pVertex)
        {
            var pQuadricVertexAttribute =
                (IwQuadricVertexAttr)pVertex.FindAttribute(303);

            // Accumulators are always cleared, so the quadric holds only the current planes.
            if (pQuadricVertexAttribute == null) {
                if (pQuadricVertexAttribute == null) {
                    pQuadricVertexAttribute =
                        new IwQuadricVertexAttr(
                            303,
                            IwAttribute.OWNER_OBJECT);
                    pVertex.AddAttribute(pQuadricVertexAttribute);
                }
            }
            pQuadricVertexAttribute.ClearAccumulators();

            var polyEdges = new IwTArray<IwPolyEdge>();
            pVertex.GetStartingPolyEdges(polyEdges);
            foreach (var edge in polyEdges) {
                var pFace = edge.PolyFace;

                if (pFace == null) {
                    continue;
                }

                // Compute the plane of the face and its area
                var status = GetTriangleAspectRatio(pFace, out var vPlaneNormal, 
                    out var vPointOnPlane, out var dArea);

                var status2 = pQuadricVertexAttribute.AccumulatePlane(
                    vPlaneNormal,
                    vPointOnPlane,
                    dArea
                );
            }
        }

        /// <summary>
        /// Builds the patch that would replace pPolyVertex if it were removed. The link is the CCW
        /// edge of each incident face (the edge opposite the vertex), plus the two boundary edges
        /// for a BOUNDARY vertex. The link is ordered into a chain, a split is chosen by vertex
        /// class, and a new face over the link is glued to the outer radials and triangulated.
        /// bCandidateExists reports success, and on failure the new faces are deleted. UNKNOWN
        /// vertices return with no candidate.
        /// </summary>
        private IwStatus ValidateDecimation(
            IwPolyBrep pPolyBrep,
            IwPolyVertex pPolyVertex,
            IwDecimateVertexAttr pVertexInfoAttribute,
            out bool bCandidateExists,
            IwTArray<IwPolyFace> visitedFaces,
            IwTArray<IwPolyFace> newFaces,
            IwTArray<IwPolyVertex> newChildVertexes,
            IwTArray<IwDecimateVertexAttr> newChildVertexAttributes)
        {
            bCandidateExists = false;
            var visitedEdges = new IwTArray<IwPolyEdge>();
            var visitedOtherEdges = new IwTArray<IwPolyEdge>();
            var pNonBoundaryEdgeArray = new IwTArray<IwPolyEdge>();
            var pShell = pPolyVertex.FirstPolyEdge.PolyFace.PolyShell;

            pPolyVertex.GetStartingPolyEdges(visitedEdges);

            foreach (var edge in visitedEdges) {
                // Wire edges have no face and so no opposite edge to add to the link.
                if (edge.IsWire())
                    continue;

                var otherEdge = edge.CCWPolyEdge;

                visitedOtherEdges.Add(otherEdge);
            }

            pNonBoundaryEdgeArray.ReSet();

            // Only BOUNDARY and INTERIOR vertices need their boundary or feature edges; for
            // BOUNDARY these are also appended to the link.
            if (pVertexInfoAttribute.m_eVertClass == IwPolyVertexClass.IW_PVC_BOUNDARY ||
                pVertexInfoAttribute.m_eVertClass == IwPolyVertexClass.IW_PVC_INTERIOR) {
                var eVertexClass = ClassifyVertex(pPolyVertex, pNonBoundaryEdgeArray);

                if (pVertexInfoAttribute.m_eVertClass == IwPolyVertexClass.IW_PVC_BOUNDARY) {
                    var status = visitedOtherEdges.Append(pNonBoundaryEdgeArray);
                }
            }

            if (pVertexInfoAttribute.m_eVertClass == IwPolyVertexClass.IW_PVC_UNKNOWN)
                return IwStatus.IW_STATUS_OK;

            // The link must form a chain; a break asserts and returns an error before anything is
            // built.
            var status1 = ValidatePolyEdgeFan(visitedOtherEdges);
            if (status1 != IwStatus.IW_STATUS_OK) {
                IwAssert.Fails();

                return IwStatus.IW_STATUS_ERR_VECTOR_UNSTABLE;
            }

            var iVisitedOtherEdgesSize = visitedOtherEdges.Size;

            //
            // Track every unique face associated with this vertex's
            // incident edges.
            //
            visitedFaces.ReSet();

            // visitedFaces is cleared and refilled with the distinct faces of the link edges.
            for (var iI = 0; iI < iVisitedOtherEdgesSize; iI++) {
                visitedFaces.AddUnique(visitedOtherEdges[iI].PolyFace);
            }

            //////////////////////
            //
            // Triangle Flipping Controls
            // BEGIN
            //
            //////////////////////
            var iVisitOtherEdgesFaceCount = 0;
            var visitOtherEdgesFaceIndex = 0;
            
            var pStartEdgeInFace = default(IwPolyEdge);
            var pEndEdgeInFace = default(IwPolyEdge);

            switch (pVertexInfoAttribute.m_eVertClass)
            {
                // For a boundary vertex the boundary edge that starts at the vertex is removed
                // from the link. The split then runs between the other boundary edge and the CCW
                // neighbour of the removed one.
                case IwPolyVertexClass.IW_PVC_BOUNDARY:
                    pStartEdgeInFace = pNonBoundaryEdgeArray[0];
                    var pEndEdgeInFace2 = pNonBoundaryEdgeArray[1];
                    if (pStartEdgeInFace.StartVertex != pPolyVertex)
                    {
                        pStartEdgeInFace = pNonBoundaryEdgeArray[1];
                        pEndEdgeInFace2 = pNonBoundaryEdgeArray[0];
                    }
                    if (!visitedOtherEdges.FindElement(pStartEdgeInFace, out var iEdgeLocation))
                    {
                        IwAssert.Fails();
                    }
                    // remove the edge in the boundary (lamina edge)
                    visitedOtherEdges.RemoveAt(iEdgeLocation);
                    iVisitedOtherEdgesSize--;

                    var pinsertStartEdgeAfterPolyEdge = 
                        pStartEdgeInFace.CCWPolyEdge;
                    if (!visitedOtherEdges.FindElement(pEndEdgeInFace2,
                            out visitOtherEdgesFaceIndex))
                    {
                        IwAssert.Fails();
                    }
                    if (!visitedOtherEdges.FindElement(pinsertStartEdgeAfterPolyEdge,
                        out iVisitOtherEdgesFaceCount))
                    {
                        IwAssert.Fails();
                    }

                    break;
                case IwPolyVertexClass.IW_PVC_SIMPLE:
                {
                    // For a SIMPLE vertex FindSplitLine picks the two split positions from the
                    // stored average plane normal and an inflection of 0.1; if no split is found
                    // there is no candidate.
                    const double dInflection = 0.1;
                    var bSplitFound = false;

                    IwPolyFace.FindSplitLine(visitedOtherEdges,
                        pVertexInfoAttribute.m_vAveragePlaneNormal,
                        dInflection,
                        false,
                        ref bSplitFound,
                        ref visitOtherEdgesFaceIndex,
                        ref iVisitOtherEdgesFaceCount);
                    if (!bSplitFound) {
                        bCandidateExists = false;
                        return IwStatus.IW_STATUS_OK;
                    }
                    break;
                }
                // For an INTERIOR vertex the split follows the feature line, between the link
                // edges that come after the two feature edges.
                case IwPolyVertexClass.IW_PVC_INTERIOR:
                    if (!visitedOtherEdges.FindElement(
                            pNonBoundaryEdgeArray[0].CCWPolyEdge,
                        out visitOtherEdgesFaceIndex)
                        || !visitedOtherEdges.FindElement(
                            pNonBoundaryEdgeArray[1].CCWPolyEdge,
                            out iVisitOtherEdgesFaceCount))
                    {
                        IwAssert.Fails();
                    }

                    var iLocalSize = iVisitedOtherEdgesSize;

                    // Split positions next to each other in cyclic order reject the vertex.
                    // Example with five link edges: positions 4 and 0 are neighbours because (4 +
                    // 1) % 5 = 0.
                    if ((iVisitOtherEdgesFaceCount + 1) % iLocalSize == visitOtherEdgesFaceIndex ||
                        (visitOtherEdgesFaceIndex + 1) % iLocalSize == iVisitOtherEdgesFaceCount) {
                        bCandidateExists = false;
                        return IwStatus.IW_STATUS_OK;
                    }

                    break;
            }

            //////////////////////
            //
            // Triangle Flipping Controls END
            //
            //////////////////////

            /////////////////////////////////////
            //
            // Handling simple use cases like triangles and quads
            //
            /////////////////////////////////////
            if (iVisitedOtherEdgesSize <= 2) {
                newFaces.ReSet();
                bCandidateExists = true;
                return IwStatus.IW_STATUS_OK;
            }

            pStartEdgeInFace = null;
            pEndEdgeInFace = null;

            // A new face in the same shell gets one new edge per link edge, each starting at that
            // link edge's start vertex, so its loop copies the ordered link.
            var pNewPolyFace = new IwPolyFace(
                pPolyBrep.Tolerance,
                null,
                null,
                pShell
            );

            var pNewLoop = new IwPolyLoop(pNewPolyFace);

            for (var iI = 0; iI < iVisitedOtherEdgesSize; iI++)
            {
                var pOldPolyEdge = visitedOtherEdges[iI];

                var pNewPolyEdge = new IwPolyEdge( pOldPolyEdge.Tolerance );

                pOldPolyEdge.StartVertex.AddPolyEdge(pNewPolyEdge);
                pNewLoop.PostInsert(pNewPolyEdge);
                // The new edges at the two split positions are kept for MakeManifoldEdge below.
                if (iI == iVisitOtherEdgesFaceCount)
                {
                    pStartEdgeInFace = pNewPolyEdge;
                }
                else if (iI == visitOtherEdgesFaceIndex)
                {
                    pEndEdgeInFace = pNewPolyEdge;
                }
            }

            var pNewPolyEdge1 = pNewLoop.FirstPolyEdge;

            newChildVertexes.ReSet();

            newChildVertexAttributes.ReSet();
            var pOtherVisitedEdges = new IwTArray<IwPolyEdge>();

            for (var iI = 0; iI < iVisitedOtherEdgesSize; iI++) {
                var pNextNewPolyEdge = pNewPolyEdge1.CCWPolyEdge;

                // Each new edge is glued opposite the outer radial of its link edge; the radial's
                // start vertex and its 302 attribute, which may be null, are recorded as children.
                var pRadialEdge = visitedOtherEdges[iI].Radial;
                if (pRadialEdge != null) {
                    var status = pPolyBrep.GlueEdges(
                        pRadialEdge,
                        pNewPolyEdge1,
                        IwOrientationType.IW_OT_OPPOSITE,
                        pOtherVisitedEdges,
                        null);
                    var pOtherVertex = pRadialEdge.StartVertex;
                    newChildVertexes.Add(pOtherVertex);
                    var pExistingQuadric =
                        (IwDecimateVertexAttr)pOtherVertex.FindAttribute(302);
                    newChildVertexAttributes.Add(pExistingQuadric);
                }
                pNewPolyEdge1 = pNextNewPolyEdge;
            }

            // The loop is marked closed only after all its edges are inserted and glued.
            pNewLoop.m_bClosed = true;
        
            // The faces that are added
            bCandidateExists = true;

            newFaces.ReSet();
            newFaces.Add(pNewPolyFace);

            // A boundary patch with more than three sides is triangulated directly. An inner patch
            // of that size is first cut along the split into two faces, and each is then
            // triangulated; a three-sided patch is already a triangle.
            if (iVisitedOtherEdgesSize > 3 && pVertexInfoAttribute.m_eVertClass == IwPolyVertexClass.IW_PVC_BOUNDARY)
            {
                var status4 = TriangulateNonPlanarFace(pNewPolyFace, newFaces);
                if (status4 != IwStatus.IW_STATUS_OK)
                {
                    bCandidateExists = false;
                }
            }
            else if(iVisitedOtherEdgesSize > 3)
            {
                IwPolyEdge pNewestEdge = null;
                IwPolyLoop pNewestLoop = null;
                IwPolyFace pNewestFace = null;
                
                pNewPolyFace.MakeManifoldEdge(pStartEdgeInFace, pEndEdgeInFace,
                    false,
                    out pNewestEdge,
                    out pNewestLoop,
                    out pNewestFace,
                    false);

                newFaces.Add(pNewestFace);

                var status5 = TriangulateNonPlanarFace(pNewPolyFace, newFaces);

                if (status5 != IwStatus.IW_STATUS_OK)
                {
                    bCandidateExists = false;
                }
                else
                {
                    var status7 = TriangulateNonPlanarFace(pNewestFace,
                        newFaces);
                    if (status7 != IwStatus.IW_STATUS_OK)
                    {
                        bCandidateExists = false;
                    }
                }
            }

            // On failure each face listed in newFaces is deleted from the brep.
            if (!bCandidateExists)
            {
                // Otherwise, remove all of the faces attributed to this 
                // decimation.
                for (var iI = 0; iI < newFaces.Size; iI++)
                {
                    var pFace = newFaces[iI];
                    pPolyBrep.DeletePolyFace(pFace, false, true,
                        true);
                }
            }

            return IwStatus.IW_STATUS_OK;
        }


        //
        //
        //
        private IwStatus TriangulateNonPlanarFace(
            IwPolyFace pPolyFace,
            IwTArray<IwPolyFace> pNewPolyFaces
        ) {
            // Clears the caller's list, then passes it to TriangulateNonPlanar on the given face.
            pNewPolyFaces.ReSet();

            var status = pPolyFace.TriangulateNonPlanar(pNewPolyFaces);

            return IwStatus.IW_STATUS_OK;
        }

        //
        // Collapses an edge to the point stored in its collapse attribute,
        // unless that would flip one of the surrounding faces.
        //
        private IwStatus CollapseEdge(
            IwPolyEdge pPolyEdge,
            QuadricEdgeAttr pCollapseAttribute,
            out bool bInBounds,
            IwTArray<IwPolyEdge> affectedPolyEdges,
            IwTArray<QuadricEdgeAttr> affectedPolyEdgeInfo
            ) {
            // bInBounds becomes true only when the collapse goes ahead; each early return leaves
            // it false with both affected lists empty.
            bInBounds = false;
            // clear it out
            affectedPolyEdges.ReSet();
            affectedPolyEdgeInfo.ReSet();

            // With a boundary weight of 0, lamina edges are never collapsed.
            if (pPolyEdge.IsLamina()) {
                if (m_dBoundaryEdgeWeight == 0.0) {
                    return IwStatus.IW_STATUS_OK;
                }
            }

            var tolerance = pPolyEdge.PolyBrep.Tolerance;

            // get all edges between the two vertices
            var collapsingEdges = new IwTArray<IwPolyEdge>();
            var startVertex = pPolyEdge.StartVertex;
            var endVertex = pPolyEdge.EndVertex;
            // All edges joining the two vertices are collected, so the faces on the collapsing
            // edge are found from either side.
            startVertex.FindPolyEdgesBetween(endVertex, collapsingEdges);

            var visitedFaces = new IwTArray<IwPolyFace>();
            for (var i = 0; i < collapsingEdges.Size; i++) {
                var edge = collapsingEdges[i];
                visitedFaces.AddUnique(edge.PolyFace);
            }

            var visitedEdges = new IwTArray<IwPolyEdge>();
            IwPolyVertex remainingVertex = null;
            startVertex.GetStartingPolyEdges(visitedEdges);

            var pVertexAttribute =
                (IwQuadricVertexAttr)startVertex.FindAttribute(303);
            // Faces on the collapsing edge are skipped. Any other face around the start vertex
            // that fails the front-side test below refuses the whole collapse; remainingVertex
            // records that the start vertex keeps faces.
            foreach (var pOldEdge in visitedEdges) {
                var pOldFace = pOldEdge.PolyFace;
                if (visitedFaces.FindElement(pOldFace, out var _)) {
                    continue;
                }

                remainingVertex = startVertex;

                // the new point must stay on the front side of the face
                var pOppositeEdge = pOldEdge.CCWPolyEdge;
                var vOldNormal = pOppositeEdge.ComputeBinormal();
                var vPoint = pOppositeEdge.StartPoint;
                var vNewNormalDescr = pCollapseAttribute.ft() - vPoint;

                if (vNewNormalDescr.Dot(vOldNormal) < tolerance) {
                    bInBounds = false;
                    return IwStatus.IW_STATUS_OK;
                }
            }

            IwPolyVertex otherRemainingVertex = null;
            endVertex.GetStartingPolyEdges(visitedEdges);

            var pOtherVertexAttribute =
                (IwQuadricVertexAttr)endVertex.FindAttribute(303);
            // The same test for faces around the end vertex; otherRemainingVertex records that it
            // keeps faces.
            foreach (var pOldEdge in visitedEdges) {
                var pOldFace = pOldEdge.PolyFace;

                if (visitedFaces.FindElement(pOldFace, out var _)) {
                    continue;
                }

                otherRemainingVertex = endVertex;

                var pOppositeEdge = pOldEdge.CCWPolyEdge;
                var vOldNormal = pOppositeEdge.ComputeBinormal();
                var vPoint = pOppositeEdge.StartPoint;
                var vNewNormalDescr = pCollapseAttribute.ft() - vPoint;

                if (vNewNormalDescr.Dot(vOldNormal) < tolerance) {
                    bInBounds = false;
                    return IwStatus.IW_STATUS_OK;
                }
            }

            // Each triangle on the collapsing edge will be deleted, so its CCW and CW side edges
            // are unlinked and their outer neighbours joined. Their 304 attributes are removed
            // first. When both sides had one, the CCW side's attribute moves to its radial so the
            // merged side keeps one collapse attribute.
            foreach (var existingEdge in collapsingEdges) {
                var cocycle = existingEdge.CCWPolyEdge;
                var colink = cocycle.FindAttribute(304) as QuadricEdgeAttr;
                if (null != colink) {
                    cocycle.RemoveAttribute(colink);
                }

                var contraLink = existingEdge.CWPolyEdge;
                var contraColink = contraLink.FindAttribute(304) as QuadricEdgeAttr;
                if (null != contraColink) {
                    contraLink.RemoveAttribute(contraColink);
                }

                if (!cocycle.IsLamina()) {
                    var cocycleRadial = cocycle.Radial;

                    if (null != contraColink && null != colink) {
                        cocycleRadial.AddAttribute(colink);
                    }

                    // If the CW side is lamina, the CCW side's mate and radial are linked to each
                    // other. Otherwise the four outer pointers are crossed, so the CCW side's
                    // radial pairs with the CW side's mate and the CCW side's mate with the CW
                    // side's radial.
                    if (contraLink.IsLamina()) {
                        cocycle.Mate.Radial = cocycle.Radial;
                        cocycle.Radial.Mate = cocycle.Mate;
                    }
                    else {
                        cocycle.Radial.Mate = contraLink.Mate;
                        contraLink.Mate.Radial = cocycle.Radial;
                        cocycle.Mate.Radial = contraLink.Radial;
                        contraLink.Radial.Mate = cocycle.Mate;
                        contraLink.Radial = contraLink;
                        contraLink.Mate = contraLink;
                    }
                    // Pointing Mate and Radial at the edge itself detaches it from its ring before
                    // its face is deleted.
                    cocycle.Mate = cocycle;
                    cocycle.Radial = cocycle;
                }
                else {
                    // With a lamina CCW side, only the CW side's neighbours are linked, and its
                    // attribute, if any, moves to its radial.
                    if (null != contraColink) {
                        contraLink.Radial.AddAttribute(contraColink);
                    }
                    contraLink.Mate.Radial = contraLink.Radial;
                    contraLink.Radial.Mate = contraLink.Mate;
                    contraLink.Radial = contraLink;
                    contraLink.Mate = contraLink;
                }
            }

            // Both quadric attributes are detached before the faces are deleted and the vertices
            // glued. The start vertex's attribute, combined with the end's, is attached again to
            // the remaining vertex below.
            if (null != pVertexAttribute) {
                startVertex.RemoveAttribute(pVertexAttribute);
            }

            if (null != pOtherVertexAttribute) {
                endVertex.RemoveAttribute(pOtherVertexAttribute);
            }

            // combine both quadrics
            var status = pVertexAttribute.AddTo(pOtherVertexAttribute, pVertexAttribute);

            m_PolyBrep.DeletePolyFaces(visitedFaces, false, true, true);

            var walkAdjacentPolyEdges = new IwTArray<IwPolyEdge>();
            // When both ends keep faces, GlueVertices joins them and the start vertex is treated
            // as the survivor; when only one does, that one survives. If neither keeps faces,
            // nothing is moved, no affected edges are reported and the collapse still counts as
            // done.
            if (remainingVertex != null && otherRemainingVertex != null) {
                m_PolyBrep.GlueVertices(startVertex, endVertex,
                    walkAdjacentPolyEdges, null);
            }
            else if (remainingVertex != null && otherRemainingVertex == null) {
                remainingVertex = startVertex;
            }
            else if (remainingVertex == null && otherRemainingVertex != null) {
                remainingVertex = otherRemainingVertex;
            }

            if (remainingVertex != null) {
                remainingVertex.AddAttribute(pVertexAttribute);
                var status2 = pVertexAttribute.Solve(out var vTarget, out var bSingular);
                var vPointDescr = remainingVertex.Point;
                var vPointOnLine = vTarget - vPointDescr;
                // Example: from (0,0,0) toward a target at (2,0,0), the vertex tries x = 2, 1 and
                // 0.5 and finally stays at 0, keeping the first position where no adjacent face
                // normal turns by more than 120 degrees.
                double[] dListOfRatios = { 1.0, 0.5, 0.25, 0.0 };
                var dNormalArray = new IwTArray<IwVector3d>();
                var pAdjacentFaces = new IwTArray<IwPolyFace>();
                remainingVertex.GetPolyFaces(pAdjacentFaces);
                foreach (var pFace in pAdjacentFaces) {
                    dNormalArray.Add(pFace.GetNormal(true));
                }

                // move as far towards the target as possible without flipping a face
                for (var iI = 0; iI < dListOfRatios.Length; iI++) {
                    remainingVertex.Point = vPointDescr + dListOfRatios[iI] * vPointOnLine;
                    var bAvoidsNormalFlips = true;
                    for (var iJ = 0; iJ < pAdjacentFaces.Size; iJ++) {
                        var vNormalDet = pAdjacentFaces[iJ].GetNormal(true);
                        var vNormalLocal = dNormalArray[iJ];
                        // Normals with squared length over 1.1 are not compared and are skipped
                        // rather than counted as flips.
                        if (vNormalLocal.LengthSquared() > 1.1 || vNormalDet.LengthSquared() > 1.1) {
                            continue;
                        }
                        if (vNormalDet.AngleBetweenInDegrees(dNormalArray[iJ]) > 120.0) {
                            bAvoidsNormalFlips = false;
                            break;
                        }
                    }

                    if (bAvoidsNormalFlips) {
                        break;
                    }
                }

                // collect the collapse attributes that must be recomputed
                remainingVertex.GetPolyEdges(visitedEdges);

                // Attributes are gathered from each edge around the vertex and from every edge in
                // its radial ring, walked until it returns to the start or reaches null, so a
                // shared attribute is found whichever side holds it.
                for (var iI = 0; iI < visitedEdges.Size; iI++) {
                    var polyEdge = visitedEdges[iI];
                    var pCollapseInfoAttribute =
                        (QuadricEdgeAttr)polyEdge.FindAttribute(304);

                    if (pCollapseInfoAttribute != null) {
                        affectedPolyEdges.Add(polyEdge);
                        affectedPolyEdgeInfo.Add(pCollapseInfoAttribute);
                    }

                    var pRadialEdge = polyEdge.Radial;

                    while (pRadialEdge != null) {
                        var pRadialInfo =
                            (QuadricEdgeAttr)pRadialEdge.FindAttribute(304);

                        if (pRadialInfo != null) {
                            affectedPolyEdges.Add(pRadialEdge);
                            affectedPolyEdgeInfo.Add(pRadialInfo);
                        }

                        pRadialEdge = pRadialEdge.Radial;

                        if (pRadialEdge == polyEdge) {
                            break;
                        }
                    }
                }
            }
            bInBounds = true;
            return IwStatus.IW_STATUS_OK;
        }

        /// <summary>
        /// Replaces the error limit; 0 turns off the checks that require a positive limit.
        /// </summary>
        private void SetMaximumError(double dMaximumError)
        {
            m_dMaximumError = dMaximumError;
        }

        /// <summary>
        /// Angle in degrees. It affects only classifications made after the change, because
        /// ClassifyVertex returns cached classes other than UNKNOWN.
        /// </summary>
        private void SetMinFeatureAngle(double dMinFeatureAngle)
        {
            m_dMinFeatureAngle = dMinFeatureAngle;
        }

        /// <summary>
        /// Checks the state BuildCollapseQueue leaves behind: each edge or its radial must carry a
        /// 304 collapse attribute, and each edge's start vertex must carry a 303 quadric. An edge
        /// with no attribute and no radial, or with neither edge holding one, asserts.
        /// </summary>
        private void VerifyInputGeometry()
        {
            var bValid = m_PolyBrep.ValidatePointers(true);

            var polyEdges = m_PolyBrep.GetPolyEdges();

            // every edge or its radial has a collapse attribute
            // and every vertex has a quadric
            for (var iI = 0; iI < polyEdges.Size; iI++) {
                var polyEdge = polyEdges[iI];

                var pCollapseAttribute1 =
                    (QuadricEdgeAttr)polyEdge.FindAttribute(304);

                if (pCollapseAttribute1 == null) {
                    var pRadialEdge = polyEdge.Radial;

                    if (pRadialEdge == null) {
                        IwAssert.Fails();
                    }

                    var pCollapseAttribute2 =
                        (QuadricEdgeAttr)pRadialEdge.FindAttribute(304);

                    if (pCollapseAttribute2 == null) {
                        IwAssert.Fails();
                    }
                }

                var pQuadricUniqueness =
                    (IwQuadricVertexAttr)polyEdge.StartVertex.FindAttribute(303);

                if (pQuadricUniqueness == null) {
                    IwAssert.Fails();
                }
            }
        }
    }
}
