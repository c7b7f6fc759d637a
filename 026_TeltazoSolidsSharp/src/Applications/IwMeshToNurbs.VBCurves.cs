/*
 * Fits an interpolating curve through sampled points with an IwVariationalCurve builder and fixes
 * the end tangents from mesh data. Both methods start the builder at three poles per point and
 * halve that count while construction throws. They then call CalculateKMatrix, add
 * point-plus-tangent constraints for the ends and plain point constraints for the rest, create the
 * curve, dispose the builder and snap the curve ends onto the first and last points. Each end
 * point moved into the tangent set is removed from the working copies of points, knots and
 * tangents, so no point is constrained twice. CreateVBCurveFiner takes end tangents only from
 * vertex normals. CreateVBCurve also handles closed loops with a recursive five-point fit, mapped
 * finer vertices, a symmetry plane and tangent constraints, and when tangents are given it refits
 * through every point with rescaled tangents.
 */
namespace Teltazo.SolidsSharp.Applications;

using System;
using static Core.IwGeometryUtilities;
using Core;
using Polygon;
using Construction;
using Curve;
using Core.Persistence;

public partial class IwMeshToNurbs : IwAObject
{
    // Creates a variational curve through the points; at non-lamina end vertices the end tangents are
    // projected into the plane of the vertex average normal.
    internal IwCurve CreateVBCurveFiner(IwTArray<IwPolyEdge> polyEdgesOnFiner, IwTArray<IwVector3d> points, IwTArray<IwVector3d> tangents, IwTArray<IwVector3d> secondDerivs, IwTArray<double> knots, double geometryTolerance)
    {
        int numPoles = points.Size + (int)Math.Ceiling(points.Size / 2f);
        // The pole count used is three per point; for example, 10 points start the builder at 30
        // poles.
        numPoles = points.Size * 3;
        IwTArray<IwVector3d> pointConstraints = new IwTArray<IwVector3d>();
        // Working copies: end points, knots and tangents are removed from these, while the
        // caller's arrays stay whole for the final end-point edits.
        IwTArray<IwVector3d> pPoints = new IwTArray<IwVector3d>(points);
        IwTArray<IwVector3d> pTangents = new IwTArray<IwVector3d>(tangents);
        IwTArray<IwVector3d> derivativeConstraints = new IwTArray<IwVector3d>();
        IwTArray<double> paramConstraints = new IwTArray<double>();
        IwTArray<double> pKnots = new IwTArray<double>(knots);
        IwExtent1d domain;

        if (points.Size > 3)
        {
            IwVector3d pt0 = points[0];
            if (pt0.DistanceBetween(points.LastElement) < geometryTolerance) IwAssert.Fails(); // Did not design for closed curve.
        }

        // The curve is parameterised over the first to last knot, so knots are expected in
        // increasing order with one knot per point.
        domain = new IwExtent1d(knots.FirstElement, knots.LastElement);

        // Construction is retried with half as many poles each time it throws. If it keeps
        // throwing down to zero poles, the last exception is rethrown.
        bool done = false;
        IwVariationalCurve varInterpCurve = null;
        // On repeated failure the pole count goes 30, 15, 7, 3, 1, 0 for 10 points; at 0 the
        // caught exception is rethrown, so the caller sees the last failure.
        while (!done)
        {
            try
            {
                varInterpCurve = new IwVariationalCurve(numPoles, domain, false);
                done = true;
            }
            catch 
            {
                done = false;
                numPoles /= 2;
                if (numPoles == 0)
                    throw;
            }
        }
        // The K matrix is computed before any constraint is added; both methods keep this order of
        // construct, CalculateKMatrix, add constraints, create, dispose.
        varInterpCurve.CalculateKMatrix();

        // for this curve we only apply end point constraints
        pointConstraints.ReSet();
        paramConstraints.ReSet();

        // A null first polyedge leaves the start unconstrained except for the final end-point
        // edit; the array must hold at least one entry for this index.
        if (polyEdgesOnFiner[0] != null)
        {
            var vertex = polyEdgesOnFiner[0].StartVertex;
            // Lamina vertices get no tangent constraint here, so the start is fitted as a plain
            // interpolated point.
            if (vertex.IsLaminaVertex() == false)
            {
                IwVector3d averageNormal = vertex.ComputeAverageNormal(true);
                // Above valence 4 the vertex's own average normal is replaced by the sum of the
                // average normals at the far ends of its outgoing edges; the sum is unitized only
                // below.
                if (vertex.ComputeValence() > 4) 
                {
                    var edges = new IwTArray<IwPolyEdge>();
                    vertex.GetStartingPolyEdges(edges);
                    IwVector3d edgeAverageNormal = IwVector3d.Zero;
                    foreach (var edge in edges)
                        edgeAverageNormal += edge.EndVertex.ComputeAverageNormal(false);

                    averageNormal = edgeAverageNormal;
                }

                // The end tangent candidate is the first chord, with its length kept, before
                // projection into the normal's plane.
                IwVector3d initialVector = points[1] - points[0];

                averageNormal.Unitize();
                
                IwVector3d resultProject;
                // Projecting removes the chord's component along the unit normal, so the tangent
                // lies in the surface's tangent plane at that vertex.
                VectorProjectToPlane(initialVector, averageNormal, out resultProject);

                // The first point moves from the interpolation set to the point-tangent set, and
                // its knot and any tangent are dropped in step so pPoints and pKnots stay
                // index-aligned.
                pointConstraints.Add(points[0]);
                pPoints.RemoveAt(0);
                derivativeConstraints.Add(resultProject);
                paramConstraints.Add(knots[0]);
                pKnots.RemoveAt(0);
                if (pTangents.Size > 0)
                    pTangents.RemoveAt(0);
            }
        }

        // The end is handled the same way as the start, using the last polyedge's end vertex and
        // the last chord of the points.
        if (polyEdgesOnFiner.LastElement != null)
        {
            var vertex = polyEdgesOnFiner.LastElement.EndVertex;
            if (vertex.IsLaminaVertex() == false)
            {
                IwVector3d averageNormal = vertex.ComputeAverageNormal(true);
                if (vertex.ComputeValence() > 4)
                {
                    var edges = new IwTArray<IwPolyEdge>();
                    vertex.GetStartingPolyEdges(edges);
                    IwVector3d edgeAverageNormal = IwVector3d.Zero;

                    foreach (var edge in edges)
                    {
                        edgeAverageNormal += edge.EndVertex.ComputeAverageNormal(false);
                    }
                    averageNormal = edgeAverageNormal;
                }
                IwVector3d initialVector = points.LastElement - points.NextToLastElement;
                averageNormal.Unitize();

                IwVector3d resultProject2;
                {
                    VectorProjectToPlane(initialVector, averageNormal, out resultProject2);
                    pointConstraints.Add(points.LastElement);
                    pPoints.RemoveLast();
                    derivativeConstraints.Add(resultProject2);
                    paramConstraints.Add(knots.LastElement);
                    pKnots.RemoveLast();

                    if (pTangents.Size > 0)
                        pTangents.RemoveLast();
                }
            }
        }

        // The point-tangent call is made only when at least one end qualified; with none, the
        // curve is fitted from point constraints alone.
        if (pointConstraints.Size > 0)
            varInterpCurve.AddPointTangentConstraints(pointConstraints, derivativeConstraints, paramConstraints);

        // Note the order here: knots first, then the points still left after the ends were
        // removed.
        varInterpCurve.AddPointConstraints(pKnots, pPoints);

        IwCurve varInterpCurveCurve = varInterpCurve.CreateVariationalCurve();

        // The builder is disposed as soon as the curve exists; only the returned curve is kept.
        varInterpCurve.Dispose();

        // Both ends are moved exactly onto the caller's first and last points; true selects the
        // start end and false the end end.
        varInterpCurveCurve.EditEndPoint(points[0], true);
        varInterpCurveCurve.EditEndPoint(points.LastElement, false);

        return varInterpCurveCurve;
    }

    // Creates a variational curve through the points; the end tangents are taken from the polyedge normals,
    // the finer polybrep, the symmetry plane or a tangent constraint. Closed curves get a common end tangent.
    internal IwCurve CreateVBCurve(IwTArray<IwPolyEdge> polyEdges, IwTArray<IwVector3d> points, IwTArray<IwVector3d> tangents, IwTArray<IwVector3d> secondDerivs, IwTArray<double> knots, double geometryTolerance)
    {
        // Set only when HasTangentFromConstraint succeeds for the matching end, and then it
        // overrides every other derived tangent for that end.
        IwVector3d? startTangent;
        startTangent = null;
        IwVector3d? endTangent;
        endTangent = null;
        int numPoles = points.Size + (int)Math.Ceiling(points.Size / 2f);
        numPoles = points.Size * 3;
        bool isClosed = false;
        // Scratch list filled with a mapped finer vertex's edges; the same list is passed to
        // GetPolyEdges again for the end vertex.
        IwTArray<IwPolyEdge> polyEdges_= new IwTArray<IwPolyEdge>();
        IwTArray<IwVector3d> pointConstraints = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> pPoints = new IwTArray<IwVector3d>(points);
        IwTArray<IwVector3d> pTangents = new IwTArray<IwVector3d>(tangents);
        IwTArray<IwVector3d> derivativeConstraints = new IwTArray<IwVector3d>();
        IwTArray<double> paramConstraints = new IwTArray<double>();
        IwTArray<double> pKnots = new IwTArray<double>(knots);
        // Tangent of the closed loop at points[0], shared by both ends when the curve is treated
        // as closed.
        IwVector3d closedTangent = IwVector3d.Zero;

        if (points.Size > 3)
        {
            // A closed loop needs at least four points whose first and last coincide within
            // tolerance, a start vertex with an attribute, and more than two polyedges.
            if (points[0].DistanceBetween(points.LastElement) < geometryTolerance &&
                polyEdges != null && ExtensionMethodsMeshToNurbs.Attr(polyEdges[0].StartVertex) != null && polyEdges.Size > 2)
            {
                // Closure is considered only when the start vertex has valence 4 or the first edge
                // is lamina.
                if (ExtensionMethodsMeshToNurbs.Attr(polyEdges[0].StartVertex).valence == 4 || polyEdges[0].IsLamina())
                {
                    isClosed = true;
                    // Closure is cancelled when the first and last polyedges are linked around the
                    // start vertex in either of these two ways, or when that vertex is a SubD
                    // corner.
                    if (polyEdges[0].IsLamina() == false && polyEdges[0].CWPolyEdge == polyEdges.LastElement) isClosed = false;
                    if (polyEdges[0].Radial != null && polyEdges[0].Radial.CWPolyEdge.Radial == polyEdges.LastElement) isClosed = false;
                    if (polyEdges[0].StartVertex.IsSubDCorner == true) isClosed = false;
                    if (isClosed)
                    {
                        // for the closed variationalInterpolate curve
                        if (points.Size < 6) 
                            return null;

                        // Parameters for a five-point curve across the seam are built from knot
                        // gaps. With knots 0,1,2,3,4,5 they are 0, 1, 2, 3, 4, so points[0] sits
                        // at parameter 2.
                        paramConstraints.Add(0);
                        paramConstraints.Add(knots[knots.Size - 2] - knots[knots.Size - 3]);
                        paramConstraints.Add(paramConstraints.LastElement + knots.LastElement - knots.NextToLastElement);
                        paramConstraints.Add(paramConstraints.LastElement + knots[1] - knots[0]);
                        paramConstraints.Add(paramConstraints.LastElement + knots[2] - knots[1]);

                        // The seam points are points[n-3], points[n-2], points[0], points[1],
                        // points[2]; points[n-1] is skipped because it coincides with points[0].
                        pointConstraints.Add(points[points.Size - 3]);
                        pointConstraints.Add(points[points.Size - 2]);
                        pointConstraints.Add(points[0]);
                        pointConstraints.Add(points[1]);
                        pointConstraints.Add(points[2]);
                        // The recursive call passes null polyedges and no tangents, so it fits
                        // only these five points and returns after the first fit.
                        IwCurve varInterpCurveClosed = CreateVBCurve(null, pointConstraints, new IwTArray<IwVector3d>(), secondDerivs, paramConstraints, geometryTolerance);
                        // The seam fit's derivative at points[0], the middle point, becomes the
                        // shared tangent for both ends of the closed curve.
                        varInterpCurveClosed.Evaluate1st(paramConstraints[2], true, out IwVector3d _, out closedTangent);
                    }
                }
            }
        }

        IwExtent1d domain = new IwExtent1d(knots.FirstElement, knots.LastElement);

        bool done = false;
        IwVariationalCurve varInterpCurve = null;
        while (!done)
        {
            try
            {
                varInterpCurve = new IwVariationalCurve(numPoles, domain, false);
                done = true;
            }
            catch
            {
                done = false;
                numPoles /= 2;
                if (numPoles == 0)
                    throw;
            }
        }
        // From here on both builds, the first and the refit, use whatever pole count survived the
        // halving loop.
        varInterpCurve.CalculateKMatrix();

        IwVector3d startDeriv = IwVector3d.Zero, endDeriv = IwVector3d.Zero;

        // for this curve we only apply end point constraints
        if (isClosed)
        {
            // Clears the seam-fit constraints and reuses the same lists for the closed curve's two
            // end constraints.
            pointConstraints.ReSet();
            paramConstraints.ReSet();

            // Both ends are pinned to points[0] with the same tangent, at the first and last knot;
            // the duplicate last point and the first point leave the plain set.
            pointConstraints.Add(points[0]);
            pointConstraints.Add(points[0]);
            pPoints.RemoveLast();
            pPoints.RemoveAt(0);
            paramConstraints.Add(knots[0]);
            paramConstraints.Add(knots.LastElement);
            pKnots.RemoveLast();
            pKnots.RemoveAt(0);
            derivativeConstraints.Add(closedTangent);
            derivativeConstraints.Add(closedTangent);
            if (pTangents.Size > 0)
            {
                pTangents.RemoveLast();
                pTangents.RemoveAt(0);
            }

            varInterpCurve.AddPointTangentConstraints(pointConstraints, derivativeConstraints, paramConstraints);
        }
        else if (polyEdges != null)
        {
            pointConstraints.ReSet();
            paramConstraints.ReSet();

            if (polyEdges[0] != null)
            {
                // Start tangent defaults to the first polyedge's CCWVector, and the normal comes
                // from its attribute or its auxiliary data.
                IwVector3d initialVector = polyEdges[0].CCWVector;
                IwVector3d normalAtOrigin = IwVector3d.Zero;
                if (ExtensionMethodsMeshToNurbs.Attr(polyEdges[0]) != null)
                    normalAtOrigin = ExtensionMethodsMeshToNurbs.Attr(polyEdges[0]).startVertexNormal;
                else if (polyEdges[0].AuxillaryEdgeData != null)
                {
                    IwPolyVertNormal normalInfo = polyEdges[0].AuxillaryEdgeData as IwPolyVertNormal;
                    // Auxiliary data that is not an IwPolyVertNormal fails the assertion.
                    if (normalInfo == null) IwAssert.Fails();
                    normalAtOrigin = normalInfo.m_vNormal;
                }

                // If we are finer we want to compute the average normal on the fly instead of
                // using the normals that were calculated with the coarser polybrep.
                if (FinerPolyBrep != null && FinerVertexMap.ContainsKey(polyEdges[0].StartVertex) &&
                    polyEdges[0].StartVertex.IsLaminaVertex() == false)
                {
                    // With a mapped finer vertex, the normal comes from the finer mesh, and the
                    // tangent becomes the first chord's direction scaled to the first edge's
                    // length.
                    normalAtOrigin = FinerVertexMap[polyEdges[0].StartVertex].ComputeAverageNormal(true);
                    initialVector = points[1] - points[0];
                    initialVector.Unitize();
                    initialVector *= polyEdges[0].Length();
                }

                if ((FinerPolyBrep != null) && (polyEdges[0].PolyBrep == FinerPolyBrep) &&
                    polyEdges[0].StartVertex.IsLaminaVertex() == false)
                {
                    // When the edge itself belongs to the finer polybrep, its own start vertex
                    // supplies the average normal.
                    normalAtOrigin = polyEdges[0].StartVertex.ComputeAverageNormal(true);
                }

                bool hasAdjacentPrevCurve = false;
                // At a lamina start vertex with a finer counterpart, the outgoing finer edge
                // closest in angle to the current tangent is looked for.
                if (polyEdges[0].StartVertex.IsLaminaVertex() && FinerVertexMap != null &&
                    FinerVertexMap.ContainsKey(polyEdges[0].StartVertex))
                {
                    IwPolyVertex finerVertex = FinerVertexMap[polyEdges[0].StartVertex];
                    if (finerVertex != null)
                    {
                        finerVertex.GetPolyEdges(polyEdges_);
                        // The search starts above any possible angle, so the first candidate edge
                        // always replaces it.
                        double diff = 1.7976931348623158e+307;
                        IwVector3d newVector = IwVector3d.Zero;
                        foreach (IwPolyEdge edge in polyEdges_)
                        {
                            if (edge.StartVertex == finerVertex)
                            {
                                IwVector3d tmpVector = edge.CCWVector;
                                double dist = tmpVector.AngleBetweenInDegrees(initialVector);
                                if (dist < diff)
                                {
                                    diff = dist;
                                    newVector = tmpVector;
                                }
                            }
                        }
                        // A match within 45 degrees supplies the tangent direction, keeps the
                        // current tangent's length, clears the normal and marks the end as joined
                        // to an adjacent curve.
                        if (diff < 45)
                        {
                            // Our current G1 smoothness is not strictly correct, this is the best we can do.
                            newVector.Unitize();
                            startDeriv = newVector * initialVector.Length();

                            normalAtOrigin = IwVector3d.Zero;
                            hasAdjacentPrevCurve = true;
                        }
                    }
                }

                // When a joined start lies on the symmetry plane (distance under 1e-6 of the
                // point's largest coordinate) and the edge's end lies off it, the derivative is
                // turned along the plane's Z axis. For example, (3,0,4) with Z axis (0,0,1) has
                // length 5 and a positive dot product, so it becomes (0,0,5).
                if (UsingSymmetry & hasAdjacentPrevCurve)
                {
                    IwVector3d start = polyEdges[0].StartPoint;
                    IwVector3d end = polyEdges[0].EndPoint;
                    double startDistance = PlanePointDistance(SymmetryPlane.Origin, SymmetryPlane.ZAxis, start);
                    double endDistance = PlanePointDistance(SymmetryPlane.Origin, SymmetryPlane.ZAxis, end);
                    if (startDistance < 0.000001 * start.MaxDimension && endDistance > 0.000001 * end.MaxDimension)
                    {
                        double length = startDeriv.Length();
                        if (startDeriv.Dot(SymmetryPlane.ZAxis) > 0)
                            startDeriv = length * SymmetryPlane.ZAxis;
                        else
                            startDeriv = -length * SymmetryPlane.ZAxis;
                    }
                }

                IwVector3d previousDeriv = startDeriv;

                // A tangent from a constraint is rescaled to the first edge's CCWVector length and
                // then wins over the tangent found above.
                if (HasTangentFromConstraint(polyEdges[0].StartVertex, polyEdges[0], previousDeriv, out IwVector3d tangentFrom))
                {
                    IwVector3d oldLength = polyEdges[0].CCWVector;
                    tangentFrom.Unitize();
                    tangentFrom *= oldLength.Length();
                    startTangent = tangentFrom;
                }

                if (startTangent.HasValue)
                {
                    startDeriv = startTangent.Value;
                    hasAdjacentPrevCurve = true;
                }

                // At a SubD corner the start receives no tangent constraint at all.
                if (!polyEdges[0].StartVertex.IsSubDCorner)
                {
                    // A joined end uses startDeriv directly; otherwise a usable normal projects
                    // the default tangent into its plane. A normal of length 1e-12 or less leaves
                    // the end unconstrained.
                    if (hasAdjacentPrevCurve)
                    {
                        pointConstraints.Add(points[0]);
                        pPoints.RemoveAt(0);
                        derivativeConstraints.Add(startDeriv);
                        paramConstraints.Add(knots[0]);
                        pKnots.RemoveAt(0);
                        if (pTangents.Size > 0)
                            pTangents.RemoveAt(0);
                    }
                    else if (normalAtOrigin.LengthSquared() > 1e-24)
                    {
                        normalAtOrigin.Unitize();
                        IwVector3d initialVectorProjection;
                        VectorProjectToPlane(initialVector, normalAtOrigin, out initialVectorProjection);

                        pointConstraints.Add(points[0]);
                        pPoints.RemoveAt(0);
                        derivativeConstraints.Add(initialVectorProjection);
                        paramConstraints.Add(knots[0]);
                        pKnots.RemoveAt(0);
                        if (pTangents.Size > 0)
                            pTangents.RemoveAt(0);
                    }
                }

                // The end of the curve repeats the start logic on the last polyedge, with the
                // normal read from its CCW neighbour's data.
                initialVector = polyEdges.LastElement.CCWVector;
                normalAtOrigin = IwVector3d.Zero;
                if (ExtensionMethodsMeshToNurbs.Attr(polyEdges.LastElement.CCWPolyEdge) != null)
                    normalAtOrigin = ExtensionMethodsMeshToNurbs.Attr(polyEdges.LastElement.CCWPolyEdge).startVertexNormal;
                else if (polyEdges.LastElement.CCWPolyEdge.AuxillaryEdgeData != null)
                {
                    IwPolyVertNormal normalInfo =
                        polyEdges.LastElement.CCWPolyEdge.AuxillaryEdgeData as IwPolyVertNormal;
                    if (normalInfo == null) IwAssert.Fails();
                    normalAtOrigin = normalInfo.m_vNormal;
                }

                // If we are finer we want to compute the average normal on the fly instead of
                // using the normals that were calculated with the coarser polybrep.
                if (FinerPolyBrep != null && FinerVertexMap.ContainsKey(polyEdges.LastElement.EndVertex)
                    && polyEdges.LastElement.EndVertex.IsLaminaVertex() == false)
                {
                    normalAtOrigin = FinerVertexMap[polyEdges.LastElement.EndVertex].ComputeAverageNormal(true);
                    initialVector = points.LastElement - points.NextToLastElement;
                    initialVector.Unitize();
                    initialVector *= polyEdges.LastElement.Length();
                }

                if ((FinerPolyBrep != null) && (polyEdges.LastElement.PolyBrep == FinerPolyBrep) &&
                    polyEdges.LastElement.EndVertex.IsLaminaVertex() == false)
                {
                    normalAtOrigin = polyEdges.LastElement.EndVertex.ComputeAverageNormal(true);
                }

                bool lastHasAdjacentPrevCurve = false;
                // For the end, only finer edges that do not start at the mapped vertex are
                // compared.
                if (polyEdges.LastElement.EndVertex.IsLaminaVertex() && FinerVertexMap != null &&
                    FinerVertexMap.ContainsKey(polyEdges.LastElement.EndVertex))
                {
                    IwPolyVertex finerVertex = FinerVertexMap[polyEdges.LastElement.EndVertex];
                    if (finerVertex != null)
                    {
                        finerVertex.GetPolyEdges(polyEdges_);
                        double diff = 1.7976931348623158e+307;
                        IwVector3d newVector = IwVector3d.Zero;
                        foreach (IwPolyEdge edge in polyEdges_)
                        {
                            if (edge.StartVertex != finerVertex)
                            {
                                IwVector3d tmpVector = edge.CCWVector;
                                double dist = tmpVector.AngleBetweenInDegrees(initialVector);
                                if (dist < diff)
                                {
                                    diff = dist;
                                    newVector = tmpVector;
                                }
                            }
                        }
                        if (diff < 45)
                        {
                            // our current G1 smoothness is not strictly correct, this is the best we can do.
                            newVector.Unitize();
                            endDeriv = newVector * initialVector.Length();

                            normalAtOrigin = IwVector3d.Zero;
                            lastHasAdjacentPrevCurve = true;
                        }
                    }
                }

                // Same symmetry-plane alignment as at the start, with the roles of the edge's
                // start and end points swapped.
                if (UsingSymmetry & lastHasAdjacentPrevCurve)
                {
                    IwVector3d end = polyEdges.LastElement.EndPoint;
                    IwVector3d start = polyEdges.LastElement.StartPoint;
                    double endDistance = PlanePointDistance(SymmetryPlane.Origin, SymmetryPlane.ZAxis, end);
                    double startDistance = PlanePointDistance(SymmetryPlane.Origin, SymmetryPlane.ZAxis, start);
                    if (endDistance < 0.000001 * end.MaxDimension && startDistance > 0.000001 * start.MaxDimension)
                    {
                        double length = endDeriv.Length();
                        if (endDeriv.Dot(SymmetryPlane.ZAxis) > 0)
                            endDeriv = length * SymmetryPlane.ZAxis;
                        else
                            endDeriv = -length * SymmetryPlane.ZAxis;
                    }
                }

                IwVector3d lastPreviousDeriv = endDeriv;
                if (HasTangentFromConstraint(polyEdges.LastElement.EndVertex, polyEdges.LastElement,
                    lastPreviousDeriv, out IwVector3d lastTangentFrom))
                {
                    IwVector3d oldLength = polyEdges.LastElement.CCWVector;
                    lastTangentFrom.Unitize();
                    lastTangentFrom *= oldLength.Length();
                    endTangent = lastTangentFrom;
                }

                if (endTangent.HasValue)
                {
                    endDeriv = endTangent.Value;
                    lastHasAdjacentPrevCurve = true;
                }

                // The end constraint follows the same priority as the start: a joined end first,
                // then the projected tangent, and nothing at a SubD corner.
                if (!polyEdges.LastElement.EndVertex.IsSubDCorner)
                {
                    if (lastHasAdjacentPrevCurve)
                    {
                        pointConstraints.Add(points.LastElement);
                        pPoints.RemoveLast();
                        derivativeConstraints.Add(endDeriv);
                        paramConstraints.Add(knots.LastElement);
                        pKnots.RemoveLast();
                        if (pTangents.Size > 0)
                            pTangents.RemoveLast();
                    }
                    else if (normalAtOrigin.LengthSquared() > 1e-24)
                    {
                        normalAtOrigin.Unitize();
                        IwVector3d initialVectorProjection;
                        VectorProjectToPlane(initialVector, normalAtOrigin, out initialVectorProjection);

                        pointConstraints.Add(points.LastElement);
                        pPoints.RemoveLast();
                        derivativeConstraints.Add(initialVectorProjection);
                        paramConstraints.Add(knots.LastElement);
                        pKnots.RemoveLast();
                        if (pTangents.Size > 0)
                            pTangents.RemoveLast();
                    }
                }

                if (pointConstraints.Size > 0)
                    varInterpCurve.AddPointTangentConstraints(pointConstraints, derivativeConstraints, paramConstraints);
            }
        }

        // Every point not taken as an end constraint is interpolated at its own knot.
        varInterpCurve.AddPointConstraints(pKnots, pPoints);

        IwCurve varInterpCurveCurve = varInterpCurve.CreateVariationalCurve();

        varInterpCurve.Dispose();

        // A closed curve has both ends moved onto points[0], held in pointConstraints[0]; an open
        // curve uses the first and last input points.
        if (isClosed)
        {
            varInterpCurveCurve.EditEndPoint(pointConstraints[0], true);
            varInterpCurveCurve.EditEndPoint(pointConstraints[0], false);
        }
        else
        {
            varInterpCurveCurve.EditEndPoint(points[0], true);
            varInterpCurveCurve.EditEndPoint(points.LastElement, false);
        }

        // No tangents then we are finished.
        if (tangents == null || tangents.Size == 0)
            return varInterpCurveCurve;

        // Rescale the tangents to the derivative lengths of the curve, then refit through the points and tangents.
        for (int i = 0; i < knots.Size; i++)
        {
            varInterpCurveCurve.Evaluate1st(knots[i], true, out IwVector3d pt, out IwVector3d deriv);
            double length = deriv.Length();
            IwVector3d tan = tangents[i];
            if (tan.LengthSquared() > 1e-24)
            {
                tan.Unitize();
                tangents[i] = tan * length;
            }
        }

        // The first fit is disposed; it served only to measure the derivative lengths.
        varInterpCurveCurve.Dispose();

        // The refit constrains every point and tangent at its knot, uses the full input arrays
        // rather than the trimmed copies, and has no retry loop if construction throws.
        varInterpCurve = new IwVariationalCurve(numPoles, domain, false);
        varInterpCurve.CalculateKMatrix();
        varInterpCurve.AddPointTangentConstraints(points, tangents, knots);

        varInterpCurveCurve = varInterpCurve.CreateVariationalCurve();

        // Like the first fit, the refit is not followed by end-point edits; its ends come only
        // from the point constraints.
        varInterpCurve.Dispose();

        return varInterpCurveCurve;
    }
}
