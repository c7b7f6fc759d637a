/*
 * Fits a variational curve through sample points at given knot parameters, adding end tangent
 * constraints taken from the surrounding polygon mesh where they can be found. A closed loop is
 * detected from the edge chain and the point coincidence. It is handled by fitting a small
 * five-point curve across the seam, through a recursive call, to get one shared seam tangent. Open
 * chains derive each end tangent in turn from a nearby boundary edge, a symmetry plane, a
 * tangent-from constraint, or a vertex normal projection. When per-point tangents are supplied,
 * the first curve only provides derivative magnitudes. The tangents are rescaled to those
 * magnitudes and a second curve is fitted through every point with its tangent.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Primitive;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsApplications
{
    public partial class IwMeshToNurbs : IwAObject
    {
        /// <summary>
        /// Works on copies of points and knots, but writes rescaled vectors back into the caller's
        /// tangents array. When tangents is non-empty it needs at least knots.Size entries. Points
        /// and knots are paired by index. Returns null for a detected closed loop with fewer than
        /// six points.
        /// </summary>
        public IwCurve CreateVBCurve(IwTArray<IwPolyEdge> polyEdges, IwTArray<IwVector3d> points,
                        IwTArray<IwVector3d> tangents, IwTArray<IwVector3d> secondDerivs,
                        IwTArray<double> knots, double geometryTolerance)
        {
            // Filled from HasTangentFromConstraint for the start and end of an open chain. Once
            // set, it overrides any tangent found by the lamina edge search.
            IwVector3d? tanConstraint = null;
            IwVector3d? tanConstraint2 = null;

            // The next assignment replaces this value. Ten points give 30 here.
            int numberPointsToUse = points.Size + (int)Math.Ceiling(points.Size / 2.0);

            // Test out a factor of 3 here.

            numberPointsToUse = points.Size * 3;

            // Only set by the closure test below and only read afterwards. It picks the constraint
            // branch and how the end points are edited.
            Boolean isClosed = false;
            IwTArray<IwPolyEdge> workingPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwVector3d> workingVectors = new IwTArray<IwVector3d>();

            // The points, knots and second-derivative copies are trimmed in step. This keeps the
            // point constraints passed at the end paired index for index with their knots once an
            // end is moved into the tangent constraints.
            IwTArray<IwVector3d> useablePoints = new IwTArray<IwVector3d>(points);
            IwTArray<IwVector3d> useableTangents = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> useableSecondDerivs = new IwTArray<IwVector3d>(tangents);
            // Holds parameter values: first for the seam curve, then for the point-tangent
            // constraints whose points sit in workingVectors.
            IwTArray<double> useablePoints2 = new IwTArray<double>();
            IwTArray<double> useableKnots = new IwTArray<double>(knots);
            // Gets its value from the seam curve when closed, or from the start lamina search. It
            // is then used at both ends of a closed loop, or as the start tangent of an open
            // chain.
            IwVector3d newTan = new IwVector3d();

            // The closure test needs more than three points, first and last points within
            // tolerance, an edge chain, a start vertex attribute, more than two edges, and a start
            // vertex of valence 4 or a lamina first edge.
            if (points.Size > 3)
            {
                IwVector3d lastPoint = points[0];

                if (lastPoint.DistanceBetween(points.LastElement) < geometryTolerance && polyEdges != null)
                {
                    if (polyEdges[0].StartVertex.Attr() != null)
                    {
                        if (polyEdges.Size > 2)
                        {
                            if (polyEdges[0].StartVertex.Attr().valence == 4 || polyEdges[0].IsLamina())
                            {
                                isClosed = true;
                                if (!polyEdges[0].IsLamina())
                                {
                                    // For non-lamina edges, a chain whose last edge is the first
                                    // edge's CW neighbour is treated as not closed, as is one that
                                    // reaches the last edge across the radial edge below. A SubD
                                    // corner at the start also clears the flag.
                                    if (polyEdges[0].CWPolyEdge == polyEdges.LastElement)
                                    {
                                        isClosed = false;
                                    }
                                }
                                IwPolyEdge edge = polyEdges[0].Radial;

                                if (edge != null)
                                {
                                    if (edge.CWPolyEdge.Radial == polyEdges.LastElement)
                                    {
                                        isClosed = false;
                                    }
                                }
                                if (polyEdges[0].StartVertex.IsSubDCorner)
                                {
                                    isClosed = false;
                                }

                                if (isClosed)
                                {
                                    if (points.Size < 6)
                                    {
                                        return null;
                                    }

                                    // Builds five parameters from the knot gaps around the seam.
                                    // With knots 0..6 (seven values) they are 0, 1, 2, 3, 4. These
                                    // are paired with points n-3, n-2, 0, 1 and 2, with the last
                                    // point skipped since it coincides with point 0, so point 0
                                    // sits at parameter index 2.
                                    useablePoints2.Add(0);
                                    useablePoints2.Add(knots[knots.Size - 2] - knots[knots.Size - 3]);
                                    useablePoints2.Add(useablePoints2.LastElement + knots.LastElement - knots.NextToLastElement);
                                    useablePoints2.Add(useablePoints2.LastElement + knots[1] - knots[0]);
                                    useablePoints2.Add(useablePoints2.LastElement + knots[2] - knots[1]);

                                    workingVectors.Add(points[points.Size - 3]);
                                    workingVectors.Add(points[points.Size - 2]);
                                    workingVectors.Add(points[0]);
                                    workingVectors.Add(points[1]);
                                    workingVectors.Add(points[2]);

                                    // The recursive call passes null edges and empty tangents. It
                                    // therefore skips both the closure test and the end tangent
                                    // search, and returns its first fitted curve.
                                    IwCurve newCurve = CreateVBCurve(null, workingVectors, new IwTArray<IwVector3d>(), secondDerivs, useablePoints2, geometryTolerance);
                                    IwVector3d discardPoint = new IwVector3d();
                                    // Evaluates the first derivative at the parameter of point 0,
                                    // which becomes the shared tangent at both ends of the closed
                                    // curve.
                                    newCurve.Evaluate1st(useablePoints2[2], true, ref discardPoint, ref newTan);
                                }
                            }
                        }
                    }
                }
            }

            // Starts from the size chosen above. If construction fails, the loop below halves it,
            // for example 30, 15, 7, 3, 1. The surviving value is reused for the second fit at the
            // end.
            int kMatrixSize = numberPointsToUse;
            // The output curve spans exactly the first to last knot parameter.
            IwExtent1d aOutputExtent = new IwExtent1d(knots.FirstElement, knots.LastElement);
            Boolean success = false;

            // why this hack?  Since our VB code has trouble with large K coeff matrices, and we have used a factor of 3, lets
            // try to reduce it is our solve fails.
            IwVariationalCurve transitionCurveComputer = null;
            // A K matrix that is too large can make construction throw, so the size is halved
            // until it succeeds. If it keeps throwing until kMatrixSize reaches 0, the error is rethrown.
            while (!success) 
            {
                try
                {

                    transitionCurveComputer = new IwVariationalCurve(kMatrixSize, aOutputExtent, false);
                    success = true;
                }
                catch
                {
                    success = false;
                    kMatrixSize /= 2;
                    if (kMatrixSize == 0)
                    {
                        // Rethrows the construction exception from the size-1 attempt once halving
                        // reaches 0.
                        throw;
                    }
                }
            }

            // The K matrix is calculated before any constraint is added.
            transitionCurveComputer.CalculateKMatrix();
            IwVector3d tempVector1 = new IwVector3d();
            IwVector3d tempVector2 = new IwVector3d();

            if (isClosed)
            {
                // The closed loop pins point 0 with the seam tangent at both knots[0] and the last
                // knot. The first and last entries are dropped from the ordinary point constraints
                // so those positions are not constrained twice.
                workingVectors.ReSet();
                useablePoints2.ReSet();

                workingVectors.Add(points[0]);
                workingVectors.Add(points[0]);
                useablePoints.RemoveLast();
                useablePoints.RemoveAt(0);
                useablePoints2.Add(knots[0]);
                useablePoints2.Add(knots.LastElement);
                useableKnots.RemoveLast();
                useableKnots.RemoveAt(0);
                useableTangents.Add(newTan);
                useableTangents.Add(newTan);

                // The second-derivative copy may be empty, so it is trimmed only when it has
                // entries.
                if (useableSecondDerivs.Size > 0)
                {
                    useableSecondDerivs.RemoveLast();
                    useableSecondDerivs.RemoveAt(0);
                }
                transitionCurveComputer.AddPointTangentConstraints(workingVectors, useableTangents, useablePoints2);
            }

            else if (polyEdges != null)
            {
                workingVectors.ReSet();
                useablePoints2.ReSet();

                //// do start point
                if (polyEdges[0] != null)
                {
                    // Default start tangent is the first edge's CCWVector. Default normal comes
                    // from the edge attribute, or else from auxiliary data that must be an
                    // IwPolyVertNormal.
                    IwVector3d tangentFrom;
                    IwVector3d normalHere = new IwVector3d();
                    tangentFrom = polyEdges[0].CCWVector;

                    if (polyEdges[0].Attr() != null)
                    {
                        normalHere = polyEdges[0].Attr().startVertexNormal;
                    }
                    else
                    {
                        if (polyEdges[0].AuxillaryEdgeData != null)
                        {
                            IwPolyVertNormal aContainer = polyEdges[0].AuxillaryEdgeData as IwPolyVertNormal;
                            if (aContainer == null)
                            {
                                IwAssert.Fails();
                            }
                            normalHere = aContainer.m_vNormal;
                        }
                    }

                    // A start vertex mapped into the finer mesh and not on a lamina takes that
                    // vertex's average normal. Its tangent becomes the direction of the first
                    // point chord scaled to the first edge's length.
                    if (FinerPolyBrep != null)
                    {
                        if (FinerVertexMap.ContainsKey(polyEdges[0].StartVertex))
                        {
                            if (!polyEdges[0].StartVertex.IsLaminaVertex())
                            {
                                normalHere = FinerVertexMap[polyEdges[0].StartVertex].ComputeAverageNormal();
                                tangentFrom = points[1] - points[0];
                                tangentFrom.Unitize();
                                tangentFrom *= polyEdges[0].Length();
                            }
                        }
                    }

                    // This means the face or trim is cut.
                    if (FinerPolyBrep != null)
                    {
                        // When the edge itself belongs to the finer mesh, the normal comes from
                        // its own start vertex average instead.
                        if (polyEdges[0].PolyBrep == FinerPolyBrep)
                        {

                            if (!polyEdges[0].StartVertex.IsLaminaVertex())
                            {
                                normalHere = polyEdges[0].StartVertex.ComputeAverageNormal();
                            }
                        }
                    }

                    bool hasSpecifiedTangent = false;

                    // At a lamina start vertex, the edges leaving the mapped finer vertex are
                    // searched for the one closest in angle to tangentFrom.
                    if (polyEdges[0].StartVertex.IsLaminaVertex())
                    {
                        if (FinerVertexMap != null)
                        {
                            if (FinerVertexMap.ContainsKey(polyEdges[0].StartVertex))
                            {
                                IwPolyVertex founVert = FinerVertexMap[polyEdges[0].StartVertex];

                                if (founVert != null)
                                {
                                    founVert.GetPolyEdges(workingPolyEdges);

                                    // The starting angle is above any angle in degrees, so the
                                    // first candidate edge always replaces it.
                                    double angle = 1.7976931348623158e+307;
                                    IwVector3d middleVector = IwVector3d.Zero;

                                    foreach (IwPolyEdge item in workingPolyEdges)
                                    {
                                        if (item.StartVertex == founVert)
                                        {
                                            IwVector3d itemCCWVector = item.CCWVector;
                                            double computedAngle = itemCCWVector.AngleBetweenInDegrees(tangentFrom);
                                            if (computedAngle < angle)
                                            {
                                                angle = computedAngle;
                                                middleVector = itemCCWVector;
                                            }
                                        }
                                      }

                                    // Only a match under 45 degrees is used. Its direction is
                                    // scaled to tangentFrom's length, and the normal is zeroed so
                                    // the projection branch is not taken.
                                    if (angle < 45.0)
                                    {
                                        middleVector.Unitize();
                                        newTan = middleVector * tangentFrom.Length();
                                        normalHere = IwVector3d.Zero;
                                        hasSpecifiedTangent = true;
                                    }
                                }
                            }
                        }
                    }

                    // When the start point lies on the symmetry plane and the far end of the edge
                    // does not, the tangent is snapped to the plane's Z axis, keeping its length
                    // and side. For example, (0.2, 0, 3) becomes about (0, 0, 3.007). The
                    // tolerance is 1e-6 times the point's largest coordinate.
                    if (UsingSymmetry && hasSpecifiedTangent)
                    {
                        IwVector3d firstEdgePoint = polyEdges[0].StartPoint;
                        IwVector3d lastEdgePoint = polyEdges[0].EndPoint;

                        double dist1 = IwGeometryUtilities.PlanePointDistance(SymmetryPlane.Origin, SymmetryPlane.ZAxis, firstEdgePoint);
                        double dist2 = IwGeometryUtilities.PlanePointDistance(SymmetryPlane.Origin, SymmetryPlane.ZAxis, lastEdgePoint);
                        if (dist1 < 1e-06 * firstEdgePoint.MaxDimension)
                        {
                            if (dist2 > 1e-06 * lastEdgePoint.MaxDimension)
                            {
                                double vectorLength = newTan.Length();
                                if (newTan.Dot(SymmetryPlane.ZAxis) > 0.0)
                                    newTan = vectorLength * SymmetryPlane.ZAxis;
                                else
                                    newTan = -vectorLength * SymmetryPlane.ZAxis;
                            }
                        }
                    }
                    IwVector3d intersection, intersection1;
                    intersection = newTan;
                    // A tangent reported by HasTangentFromConstraint is rescaled to the first
                    // edge's CCWVector length and replaces any tangent found above.
                    if (HasTangentFromConstraint(polyEdges[0].StartVertex, polyEdges[0], intersection, out intersection1))
                    {
                        tempVector1 = polyEdges[0].CCWVector;
                        intersection1.Unitize();
                        intersection1 = intersection1 * tempVector1.Length();
                        tanConstraint = new Nullable<IwVector3d>(intersection1);
                    }
                    if (tanConstraint.HasValue)
                    {
                        newTan = tanConstraint.Value;
                        hasSpecifiedTangent = true;
                    }
                    // A SubD corner start gets no tangent constraint, so point 0 stays among the
                    // ordinary point constraints.
                    if (!polyEdges[0].StartVertex.IsSubDCorner)
                    {
                        if (hasSpecifiedTangent)
                        {
                            workingVectors.Add(points[0]);
                            useablePoints.RemoveAt(0);
                            useableTangents.Add(newTan);
                            useablePoints2.Add(knots[0]);
                            useableKnots.RemoveAt(0);
                            if (useableSecondDerivs.Size > 0)
                            {
                                useableSecondDerivs.RemoveAt(0);
                            }
                        }
                        else if (normalHere.LengthSquared() > 1e-24)
                        {
                            normalHere.Unitize();
                            IwGeometryUtilities.VectorProjectToPlane(tangentFrom, normalHere, ref tempVector1);
                            workingVectors.Add(points[0]);
                            useablePoints.RemoveAt(0);
                            useableTangents.Add(tempVector1);
                            useablePoints2.Add(knots[0]);
                            useableKnots.RemoveAt(0);
                            if (useableSecondDerivs.Size > 0)
                            {
                                useableSecondDerivs.RemoveAt(0);
                            }
                        }
                    }
                    
                    ////do end point 
                    tangentFrom = polyEdges.LastElement.CCWVector;
                    // The end point repeats the start logic mirrored. The normal is read from the
                    // last edge's CCWPolyEdge, the finer-mesh lookups use the last edge's
                    // EndVertex, and the tangent goes into tempVector2.
                    normalHere = new IwVector3d();

                    if (polyEdges.LastElement.CCWPolyEdge.Attr() != null)
                    {
                        normalHere = polyEdges.LastElement.CCWPolyEdge.Attr().startVertexNormal;
                    }
                    else
                    {
                        if (polyEdges.LastElement.CCWPolyEdge.AuxillaryEdgeData != null)
                        {
                            IwPolyVertNormal aContainer = polyEdges.LastElement.CCWPolyEdge.AuxillaryEdgeData as IwPolyVertNormal;
                            if (aContainer == null)
                            {
                                IwAssert.Fails();
                            }
                            normalHere = aContainer.m_vNormal;
                        }
                    }

                    if (FinerPolyBrep != null)
                    {
                        if (FinerVertexMap.ContainsKey(polyEdges.LastElement.EndVertex))
                        {
                            if (!polyEdges.LastElement.EndVertex.IsLaminaVertex())
                            {
                                normalHere = FinerVertexMap[polyEdges.LastElement.EndVertex].ComputeAverageNormal();
                                tangentFrom = points.LastElement - points.NextToLastElement;
                                tangentFrom.Unitize();
                                tangentFrom *= polyEdges.LastElement.Length();
                            }
                        }
                    }

                    // This means the face or trim is cut.
                    if (FinerPolyBrep != null)
                    {
                        if (polyEdges.LastElement.PolyBrep == FinerPolyBrep)
                        {
                            if (!polyEdges.LastElement.EndVertex.IsLaminaVertex())
                            {
                                normalHere = polyEdges.LastElement.EndVertex.ComputeAverageNormal();
                            }
                        }
                    }

                    // Reset so that a tangent specified at the start does not carry over to the
                    // end.
                    hasSpecifiedTangent = false;

                    if (polyEdges.LastElement.EndVertex.IsLaminaVertex())
                    {
                        if (FinerVertexMap != null)
                        {
                            if (FinerVertexMap.ContainsKey(polyEdges.LastElement.EndVertex))
                            {
                                IwPolyVertex founVert = FinerVertexMap[polyEdges.LastElement.EndVertex];

                                if (founVert != null)
                                {
                                    founVert.GetPolyEdges(workingPolyEdges);

                                    double angle = 1.7976931348623158e+307;
                                    IwVector3d middleVector = IwVector3d.Zero;

                                    foreach (IwPolyEdge item in workingPolyEdges)
                                    {
                                        // At the end, the edges considered are those not starting
                                        // at the finer vertex, rather than those leaving it.
                                        if (item.StartVertex != founVert)
                                        {
                                            IwVector3d itemCCWVector = item.CCWVector;
                                            double computedAngle = itemCCWVector.AngleBetweenInDegrees(tangentFrom);
                                            if (computedAngle < angle)
                                            {
                                                angle = computedAngle;
                                                middleVector = itemCCWVector;
                                            }
                                        }
                                    }

                                    if (angle < 45.0)
                                    {
                                        middleVector.Unitize();
                                        tempVector2 = middleVector * tangentFrom.Length();
                                        normalHere = IwVector3d.Zero;
                                        hasSpecifiedTangent = true;
                                    }
                                }
                            }
                        }
                    }

                    // This is the same symmetry snap as at the start, with the roles of the edge's
                    // two points swapped, so the test is on the end point.
                    if (UsingSymmetry && hasSpecifiedTangent)
                    {
                        IwVector3d lastEdgePoint = polyEdges.LastElement.EndPoint;
                        IwVector3d firstEdgePoint = polyEdges.LastElement.StartPoint;

                        double dist1 = IwGeometryUtilities.PlanePointDistance(SymmetryPlane.Origin, SymmetryPlane.ZAxis, lastEdgePoint);
                        double dist2 = IwGeometryUtilities.PlanePointDistance(SymmetryPlane.Origin, SymmetryPlane.ZAxis, firstEdgePoint);
                        if (dist1 < 1e-06 * lastEdgePoint.MaxDimension)
                        {
                            if (dist2 > 1e-06 * firstEdgePoint.MaxDimension)
                            {
                                double vectorLength = tempVector2.Length();
                                if (tempVector2.Dot(SymmetryPlane.ZAxis) > 0.0)
                                    tempVector2 = vectorLength * SymmetryPlane.ZAxis;
                                else
                                    tempVector2 = -vectorLength * SymmetryPlane.ZAxis;
                            }
                        }
                    }
                    intersection = tempVector2;
                    if (HasTangentFromConstraint(polyEdges.LastElement.EndVertex, polyEdges.LastElement, intersection, out intersection1))
                    {
                        tempVector1 = polyEdges.LastElement.CCWVector;
                        intersection1.Unitize();
                        intersection1 = intersection1 * tempVector1.Length();
                        tanConstraint2 = new Nullable<IwVector3d>(intersection1);
                    }
                    if (tanConstraint2.HasValue)
                    {
                        tempVector2 = tanConstraint2.Value;
                        hasSpecifiedTangent = true;
                    }
                    // A SubD corner end stays as an ordinary point constraint. Otherwise the last
                    // point and knot move into the tangent constraints.
                    if (!polyEdges.LastElement.EndVertex.IsSubDCorner)
                    {
                        if (hasSpecifiedTangent)
                        {
                            workingVectors.Add(points.LastElement);
                            useablePoints.RemoveLast();
                            useableTangents.Add(tempVector2);
                            useablePoints2.Add(knots.LastElement);
                            useableKnots.RemoveLast();
                            if (useableSecondDerivs.Size > 0)
                            {
                                useableSecondDerivs.RemoveLast();
                            }
                        }
                        else if (normalHere.LengthSquared() > 1e-24)
                        {
                            normalHere.Unitize();
                            IwGeometryUtilities.VectorProjectToPlane(tangentFrom, normalHere, ref tempVector2);
                            workingVectors.Add(points.LastElement);
                            useablePoints.RemoveLast();
                            useableTangents.Add(tempVector2);
                            useablePoints2.Add(knots.LastElement);
                            useableKnots.RemoveLast();
                            if (useableSecondDerivs.Size > 0)
                            {
                                useableSecondDerivs.RemoveLast();
                            }
                        }
                    }

                    // Tangent constraints are added only when at least one end received one.
                    // workingVectors, useableTangents and useablePoints2 grow together, so they
                    // always have equal sizes.
                    if (workingVectors.Size > 0)
                    {
                        transitionCurveComputer.AddPointTangentConstraints(workingVectors, useableTangents, useablePoints2);
                    }
                }
            }

            // Whatever points and knots remain after trimming become plain position constraints.
            transitionCurveComputer.AddPointConstraints(useableKnots, useablePoints);
            IwCurve result = transitionCurveComputer.CreateVariationalCurve();
            transitionCurveComputer.Dispose();

            // Forces the fitted ends onto the exact input positions. For a closed loop both ends
            // go to point 0.
            if (isClosed)
            {
                result.EditEndPoint(workingVectors[0], true);
                result.EditEndPoint(workingVectors[0], false);
            }
            else
            {
                result.EditEndPoint(points[0], true);
                result.EditEndPoint(points.LastElement, false);
            }
            #region If you don't have an array of tangent values, then just give it back
            // Without per-point tangents, the first fit is the result.
            if (tangents == null || tangents.Size == 0)
            {
                return result;
            }
            int i = 0;
            IwVector3d discardPoint2 = new IwVector3d();
            IwVector3d discardTangent = new IwVector3d();

            // For each knot, the first fit's derivative length is used as the magnitude for the
            // supplied tangent's direction. Tangents with squared length up to 1e-24 are left as
            // given.
            while (i < knots.Size)
            {
                result.Evaluate1st(knots[i], true, ref discardPoint2, ref discardTangent);
                double magnitude = discardTangent.Length();
                IwVector3d testUnit = tangents[i];
                if (testUnit.LengthSquared() > 1e-24)
                {
                    testUnit.Unitize();
                    tangents[i] = testUnit * magnitude;
                }
                i++;
            }

            // The first fit is disposed here, since only its derivative magnitudes were needed.
            result.Dispose();
            #endregion

            // Refits with every point, rescaled tangent and knot, using the K matrix size that
            // constructed successfully above.
            transitionCurveComputer = new IwVariationalCurve(kMatrixSize, aOutputExtent, false);
            transitionCurveComputer.CalculateKMatrix();
            transitionCurveComputer.AddPointTangentConstraints(points, tangents, knots);
            result = transitionCurveComputer.CreateVariationalCurve();
            transitionCurveComputer.Dispose();

            return result;
        }
    }
}
