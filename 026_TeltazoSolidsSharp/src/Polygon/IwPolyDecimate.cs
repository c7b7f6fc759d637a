using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Polygon
{
	public class IwPolyDecimate
    {
        IwPolyBrep m_polyBrep;

        // User preferences.
        double m_percentOfReduction;
        double m_maximumError;
        double m_minFeatureAngle;
        double m_interiorEdgeWeight;
        double m_boundaryEdgeWeight;
        IwVector3d? m_eyeOrViewVector;
        bool m_parallelProjection;

        public IwPolyDecimate
        (
            IwPolyBrep pPolyBrep,
            double percentOfReduction = 0.0,
            double maximumError = 0.0,
            bool useEdgeLengthAsError = false,
            double minFeatureAngle = 30,
            double interiorEdgeWeight = 1,
            double boundaryEdgeWeight = 1
        )
        {
            m_polyBrep = pPolyBrep;
            m_percentOfReduction = percentOfReduction;
            m_maximumError = maximumError;
            m_minFeatureAngle = minFeatureAngle;
            m_interiorEdgeWeight = interiorEdgeWeight;
            m_boundaryEdgeWeight = boundaryEdgeWeight;
            m_eyeOrViewVector = null;
            m_parallelProjection = true;
        }

        // Check the error bounds of this new created face.
        IwStatus CheckErrorBounds
        (
            IwPolyFace pNewFace,
            IwBrepCache pPolyCache,
            out bool rbWithinErrBounds
        )
        {
            rbWithinErrBounds = false;

            // This is a hack - should check just the triangle edges.
            IwVector3d[] points = new IwVector3d[10];

            // First loop thru and get the three points (loop workaround for getting
            // three unique points).
            IwPolyEdge pPolyEdge = pNewFace.OuterLoop.FirstPolyEdge;
            IwExtent1d initialErrorBounds;
            for (int i = 0; i < 3; i++)
            {
                // First point.
                points[i] = pPolyEdge.StartPoint;

                // Middle point.
                pPolyEdge.EvaluatePoint(0.5, out points[i + 3]);

                // Get the next poly edge in CCW order.
                pPolyEdge = pPolyEdge.CCWPolyEdge;
            };

            // Add centroid of original triangle.
            points[6] = (points[0] + points[3] + points[5]) / 3.0;
            points[7] = (points[1] + points[3] + points[4]) / 3.0;
            points[8] = (points[2] + points[4] + points[5]) / 3.0;
            points[9] = (points[3] + points[4] + points[5]) / 3.0;

            initialErrorBounds = new IwExtent1d(0, 0);

            // Find out how each of these points varies to a position ON THE MESH.
            for (int i = 3; i < 10; i++)
            {
                IwSolutionArray solutions = new IwSolutionArray(4);

                double dChordTol = 1.7976931348623158e+307;

                IwPolySolver.CachePointSolve
                (
                    pPolyCache,
                    points[i],
                    IwSolverOperationType.Minimize,
                    IwSolutionRequestedType.Single,
                    1e-8,
                    dChordTol,
                    null,
                    true,
                    true,
                    true,
                    solutions
                );

                if (solutions.Size == 0)
                    return IwStatus.Error;

                IwSolution solution = solutions[0];

                IwVector3d cachePoint = new IwVector3d();
                cachePoint.x = solution.StartValues[3];
                cachePoint.y = solution.StartValues[4];
                cachePoint.z = solution.StartValues[5];

                IwVector3d delta = points[i] - cachePoint;

                // Get the poly face from the solution.

                // The face depends on the solution object, which might be a 
                // vertex, edge or face.
                IwPolyFace pPolyFace = null;
                object solutionObject = solution.Objects[0];

                pPolyFace = solutionObject as IwPolyFace;

                IwPolyEdge pPolyEdgeFromSol = solutionObject as IwPolyEdge;
                IwPolyVertex pPolyVertexFromSol = solutionObject as IwPolyVertex;

                if (pPolyEdgeFromSol != null)
                {
                    pPolyFace = pPolyEdgeFromSol.PolyFace;
                }

                if (pPolyVertexFromSol != null)
                {
                    pPolyEdgeFromSol = pPolyVertexFromSol.FirstPolyEdge;

                    pPolyFace = pPolyEdgeFromSol.PolyFace;
                }

                if (pPolyFace == null)
                    return IwStatus.Error;

                // The averaged normal on the face (includes plane offset).
                IwVector3d vAveragedNormal = pPolyFace.GetNormal();

                // The error is the distance between the point and this cache point.
                double dError = delta.Length();

                if ((delta.Dot(vAveragedNormal) < 0))
                    dError = -dError;

                // Fudge it a bit.
                dError *= 1.2;

                IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
                pPolyFace.GetAttributes(attributes);
                IwVector3d faceErr = IwVector3d.Zero;
                if (attributes.Size > 0)
                {
                    // Create a vector of +/- this error and add it to our extent.
                    faceErr = (attributes[0] as IwVector3dAttribute).GetValue();
                }
                IwExtent1d range = new IwExtent1d(faceErr.x + dError, faceErr.y + dError);

                initialErrorBounds.Union(range, ref initialErrorBounds);
            }

            rbWithinErrBounds = false;

            // Union the error bounds to get a +/- error.
            IwExtent1d extent = new IwExtent1d(-m_maximumError, m_maximumError);

            if ((m_maximumError == 0) || initialErrorBounds.IsContainedBy(extent))
            {
                rbWithinErrBounds = true;

                // Add the error attribute to this face.
                IwVector3d value = new IwVector3d(initialErrorBounds.Min, initialErrorBounds.Max, 0);
                IwVector3dAttribute newErrorAttr = new IwVector3dAttribute(
                    IwDecimateValues.IW_DA_FACE_ERROR,
                    value,
                    IwAttributeBehaviorType.Copy
                );
                pNewFace.AddAttribute(newErrorAttr);
            }

            return IwStatus.Success;
        }

        IwStatus FindDistanceToEdge
        (
            IwPolyVertex pVert,
            out double rdDistanceToEdge
        )
        {
            // Find the edges.
            IwTArray<IwPolyEdge> featureOrBoundaryEdges = new IwTArray<IwPolyEdge>();
            FindVertexClass(pVert, featureOrBoundaryEdges);

            // Get the class.
            IwDecimateVertexAttr attribute = (IwDecimateVertexAttr)pVert.FindAttribute(IwDecimateValues.IW_DA_VERTEX);

            // Check for the error case.
            if ((attribute.m_eVertClass != IwPolyVertexClass.BoundaryVertex) &&
                (attribute.m_eVertClass != IwPolyVertexClass.InteriorBetweenFeatureEdges))
            {
                IwAssert.Fails();
            }

            // Should only be two edges, since there must be four edges intersecting (which can only happen
            // when two of them are polyedges).
            IwAssert.IsTrue(featureOrBoundaryEdges.Size == 2, "sFeatureOrBoundaryEdges.Size == 2", "/Users/developer/Projects/SolidsSharp_Kernel/SolidsSharp/Applications/IwPolyDecimate.cs", 578);


            // Find maximum error for a particular point.
            FindVertexAveragePlaneDistance(pVert, out double dDistToCenter);

            IwPolyVertex pOtherVert = featureOrBoundaryEdges[0].StartVertex;

            if (pVert == pOtherVert)
                pOtherVert = featureOrBoundaryEdges[0].EndVertex;

            IwPolyVertex pSecondOtherVert = featureOrBoundaryEdges[1].StartVertex;

            if (pSecondOtherVert == pVert)
                pSecondOtherVert = featureOrBoundaryEdges[1].EndVertex;

            // Compute distance between boundary edge/vertex and this point.
            IwVector3d p1 = pOtherVert.Point;
            IwVector3d p2 = pSecondOtherVert.Point;

            double dDistAlongLine;
            double dDistToEdge;

            if (p1.DistanceBetweenSquared(p2) < 1.0e-24)
            {
                dDistToEdge = p1.DistanceBetween(pVert.Point);
            }
            else
            {
                // Find distance to line segment.
                IwGeometryUtilities.SegmentPointDistance
                (
                    p1,
                    p2,
                    pVert.Point,
                    out dDistToEdge,
                    out dDistAlongLine
                );
            }

            double dMaxErrorDistance = 0;

            if (attribute.m_eVertClass == IwPolyVertexClass.BoundaryVertex)
            {
                if (m_boundaryEdgeWeight <= 0)
                {
                    dMaxErrorDistance = 1.7976931348623158e+307;
                }
                else
                {
                    dMaxErrorDistance = dDistToEdge / m_boundaryEdgeWeight;
                    dMaxErrorDistance += attribute.m_maxFaceError;
                }
            }
            else
            if (attribute.m_eVertClass == IwPolyVertexClass.InteriorBetweenFeatureEdges)
            {
                if (m_interiorEdgeWeight <= 0)
                {
                    dMaxErrorDistance = 1.7976931348623158e+307;
                }
                else
                {
                    dMaxErrorDistance = dDistToEdge / m_interiorEdgeWeight;
                    dMaxErrorDistance += attribute.m_maxFaceError;
                }
            }

            attribute.m_vertexDistance = dMaxErrorDistance;
            rdDistanceToEdge = attribute.m_vertexDistance;

            return IwStatus.Success;
        }

        bool TestFeatureEdge(IwPolyEdge cpPolyEdge)
        {
            // Calculate the cross product of the edge and look at the angle between
            // cross products.
            IwVector3d vec1 = cpPolyEdge.EndPoint - cpPolyEdge.StartPoint;
            IwPolyEdge pPolyEdge = cpPolyEdge.CCWPolyEdge;
            IwVector3d vec2 = pPolyEdge.EndPoint - pPolyEdge.StartPoint;
            IwVector3d vec3 = vec1 * vec2;
            vec3.Unitize();

            pPolyEdge = cpPolyEdge.Radial;

            if (pPolyEdge == null)
                return true;

            IwVector3d vec4 = pPolyEdge.EndPoint - pPolyEdge.StartPoint;
            pPolyEdge = pPolyEdge.CCWPolyEdge;
            IwVector3d vec5 = pPolyEdge.EndPoint - pPolyEdge.StartPoint;
            IwVector3d vec6 = vec4 * vec5;
            vec6.Unitize();

            // Assuming the triangles are CCW, the cross should also be,
            // meaning the angle between is < 90
            if (Math.Abs(vec3.AngleBetweenInDegrees(vec6)) > m_minFeatureAngle)
                return true;

            return false;
        }

        bool TestSilhouetteEdge(IwPolyEdge cpPolyEdge)
        {
            IwVector3d vecEye;

            if (m_eyeOrViewVector == null)
                return false;

            if (m_parallelProjection)
            {
                vecEye = m_eyeOrViewVector.Value;
            }
            else
            {
                // Evaluate an eye vector.
                cpPolyEdge.EvaluatePoint(0.5, out IwVector3d mp);

                vecEye = mp - m_eyeOrViewVector.Value;
                if (vecEye.IsZeroVector())
                    return true;
            }

            // Calculate the cross product of the edge and look at the angle between
            // cross products.
            IwVector3d vec1 = cpPolyEdge.EndPoint - cpPolyEdge.StartPoint;
            IwPolyEdge pPolyEdge = cpPolyEdge.CCWPolyEdge;
            IwVector3d vec2 = pPolyEdge.EndPoint - pPolyEdge.StartPoint;
            IwVector3d vec3 = vec1 * vec2;
            vec3.Unitize();
            double dDotNormal = vec3.Dot(vecEye);
            if (Math.Abs(dDotNormal) < 1e-12)
                return true;

            pPolyEdge = cpPolyEdge.Radial;

            if (pPolyEdge == null)
                return false;

            IwVector3d vec4 = pPolyEdge.EndPoint - pPolyEdge.StartPoint;
            pPolyEdge = pPolyEdge.CCWPolyEdge;
            IwVector3d vec5 = pPolyEdge.EndPoint - pPolyEdge.StartPoint;
            IwVector3d vec6 = vec4 * vec5;
            vec6.Unitize();
            double dDotNormal2 = vec6.Dot((IwVector3d)m_eyeOrViewVector);
            if (Math.Abs(dDotNormal2) < 1e-12)
                return true;

            if (dDotNormal * dDotNormal2 < -1e-12)
                return true;

            return false;
        }

        IwPolyVertexClass FindVertexClass
        (
            IwPolyVertex cpPolyVertex,
            IwTArray<IwPolyEdge> pFeatureOrBoundaryEdges = null
        )
        {
            if (pFeatureOrBoundaryEdges != null)
                pFeatureOrBoundaryEdges.ReSet();

            IwDecimateVertexAttr attribute = (IwDecimateVertexAttr)cpPolyVertex.FindAttribute(IwDecimateValues.IW_DA_VERTEX);

            if (attribute == null)
            {
                attribute = new IwDecimateVertexAttr(IwDecimateValues.IW_DA_VERTEX,
                                                     IwAttributeBehaviorType.Copy);
                cpPolyVertex.AddAttribute(attribute);
            }

            if (attribute.m_eVertClass != IwPolyVertexClass.Unknown && pFeatureOrBoundaryEdges == null)
            {
                return attribute.m_eVertClass;
            }

            IwPolyVertexClass vertClass = IwPolyVertexClass.Unknown;
            bool bHasFeaturesOrEdges = false;

            // Find the sharp edges.
            IwTArray<IwPolyEdge> cRetFeatureOrBoundaryEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            bool bProblemNonManifoldConnections = false;
            cpPolyVertex.GetStartingPolyEdges(edges);

            for (int i = 0; i < edges.Size; i++)
            {
                // Get the poly edge.
                IwPolyEdge pPolyEdge = edges[i];

                if (pPolyEdge.IsLamina())
                {
                    cRetFeatureOrBoundaryEdges.Add(pPolyEdge);
                    bHasFeaturesOrEdges = true;
                    IwPolyEdge pRadialEdge = pPolyEdge.CWPolyEdge;

                    // Add the CW because that's how I model edges in the radial.
                    if (pRadialEdge.IsLamina())
                    {
                        cRetFeatureOrBoundaryEdges.Add(pRadialEdge);
                        bHasFeaturesOrEdges = true;
                    }
                }
                else
                if (pPolyEdge.IsManifold() == false)
                {
                    vertClass = IwPolyVertexClass.Unknown;
                    bProblemNonManifoldConnections = true;
                }
                else
                {
                    IwPolyEdge pRadialEdge = pPolyEdge.CWPolyEdge;

                    if (pRadialEdge.IsLamina())
                    {
                        cRetFeatureOrBoundaryEdges.Add(pRadialEdge);
                        bHasFeaturesOrEdges = true;
                    }
                    else
                    if (TestFeatureEdge(pPolyEdge))
                    {
                        cRetFeatureOrBoundaryEdges.Add(pPolyEdge);

                    }
                    else
                    if (TestSilhouetteEdge(pPolyEdge))
                    {
                        cRetFeatureOrBoundaryEdges.Add(pRadialEdge);
                        bHasFeaturesOrEdges = true;
                    }
                }
            }

            if (pFeatureOrBoundaryEdges != null)
                pFeatureOrBoundaryEdges.Append(cRetFeatureOrBoundaryEdges);

            if (!bProblemNonManifoldConnections && bHasFeaturesOrEdges)
            {
                // Boundary vertex.
                if (cRetFeatureOrBoundaryEdges.Size != 2)
                {
                    vertClass = IwPolyVertexClass.Unknown;
#if DEBUG
					Console.WriteLine("Fails (boundary_size: {0} , is manifold: {1}, lamina edges exist: {2})", cRetFeatureOrBoundaryEdges.Size, !cpPolyVertex.HasNonManifoldEdges(), cpPolyVertex.IsLaminaVertex());
#endif
                    bProblemNonManifoldConnections = true;
                }
                else
                {
                    vertClass = IwPolyVertexClass.BoundaryVertex;
                    bProblemNonManifoldConnections = true;
                }
            }

            if (!bProblemNonManifoldConnections)
            {
                if (cRetFeatureOrBoundaryEdges.Size == 0)
                {
                    vertClass = IwPolyVertexClass.SimpleInterior;
                }
                else
                if (cRetFeatureOrBoundaryEdges.Size == 2)
                {
                    if (edges.Size == 2)
                    {
#if DEBUG
                        Console.WriteLine("Fails (edges_size == 2)");
#endif
                        vertClass = IwPolyVertexClass.Unknown;
                    }
                    else
                        vertClass = IwPolyVertexClass.InteriorBetweenFeatureEdges;
                }
                else
                {
                    vertClass = IwPolyVertexClass.CornerBetween3OrMoreFeatureEdges;
                }
            }

            attribute.m_eVertClass = vertClass;

            return vertClass;
        }

        static IwStatus GetTriangularFaceData
        (
            IwPolyFace cpPolyFace,
            out IwVector3d rFaceNormal,
            out IwVector3d rCenter,
            out double rdArea
        )
        {
            // Only uses this algorithm if there are part of a face.
            IwTArray<IwPolyEdge> cPolyEdges = new IwTArray<IwPolyEdge>();
            cpPolyFace.GetPolyEdges(cPolyEdges);

            if (cPolyEdges.Size != 3)
            {
                IwAssert.Fails();
            }

            // Get the points.
            IwPolyEdge pPolyEdge1 = cPolyEdges[0];
            IwPolyEdge pPolyEdge2 = cPolyEdges[1];
            IwVector3d point1 = pPolyEdge1.StartPoint;
            IwVector3d point2 = pPolyEdge1.EndPoint;
            IwVector3d point3 = pPolyEdge2.EndPoint;

            // Calc edge vectors.
            IwVector3d vec1 = point2 - point1;
            IwVector3d vec2 = point3 - point1;
            IwVector3d vec3 = vec1;

            if (vec3.LengthSquared() < 1e-24)
                vec1.Set(1, 0, 0);

            vec3.Unitize();
            rFaceNormal = vec3 * vec2;

            if (rFaceNormal.LengthSquared() < 1e-24)
            {
                IwVector3d vec4 = vec2;
                if (vec4.LengthSquared() < 1e-24)
                    rFaceNormal.Set(0, 0, 1);
                else
                {
                    vec4.Unitize();
                    rFaceNormal = vec3 * vec4;
                }

                if (rFaceNormal.LengthSquared() < 1e-24)
                    rFaceNormal.Set(0, 0, 1);
            }

            rFaceNormal.Unitize();

            // Area.
            rCenter = (point1 + point2 + point3) / 3.0;

			double dDot = vec2.Dot(vec3);
			IwVector3d perp = vec2 - dDot * vec3;
			double heightB = perp.Length();
			double length1 = vec1.Length();
			rdArea = length1 * heightB / 2.0;

			return IwStatus.Success;
        }

        IwStatus FindVertexAveragePlaneDistance
        (
            IwPolyVertex pVert,
            out double rdDistToCenter
        )
        {
            // Find maximum error for a particular point.
            IwTArray<IwPolyEdge> faces = new IwTArray<IwPolyEdge>();

            IwDecimateVertexAttr? attribute = (IwDecimateVertexAttr)pVert.FindAttribute(IwDecimateValues.IW_DA_VERTEX);

            if (attribute == null)
            {
                IwAssert.Fails();
            }

            // Check to see if we've already done this computation.
            if (attribute.m_vertexDistance >= 0)
            {
                rdDistToCenter = attribute.m_vertexDistance;
                return IwStatus.Success;
            }

            IwVector3d weightedFaceNormal = IwVector3d.Zero;
            IwVector3d weightedFaceCenter = IwVector3d.Zero;
            double totalArea = 0;

            pVert.GetStartingPolyEdges(faces);

            double maxFaceError = 0;

            for (int i = 0; i < faces.Size; i++)
            {
                IwPolyFace pFace = faces[i].PolyFace;

                // Get the error.
                IwVector3dAttribute faceErrorAttr = (IwVector3dAttribute)pFace.FindAttribute(IwDecimateValues.IW_DA_FACE_ERROR);
                if (faceErrorAttr != null)
                {
                    IwVector3d faceErr = faceErrorAttr.GetValue();
                    maxFaceError = Math.Max(maxFaceError, -faceErr.x);
                    maxFaceError = Math.Max(maxFaceError, faceErr.y);
                }

                GetTriangularFaceData(pFace, out IwVector3d normal, out IwVector3d center, out double area);

                weightedFaceNormal += normal * area;
                weightedFaceCenter += center * area;
                totalArea += area;
            }

            IwVector3d pointFaceNormal = weightedFaceNormal / totalArea;
            IwVector3d pointFaceCenter = weightedFaceCenter / totalArea;

            // Validate the point against an average normal.
            if (pointFaceNormal.LengthSquared() < 1e-24)
            {
                rdDistToCenter = 1.7976931348623158e+307;
                attribute.m_vertexDistance = 1.7976931348623158e+307;
                return IwStatus.Success;
            }

            pointFaceNormal.Unitize();

            // Calculate a "plane" using the centers of the triangles as the point and the
            // normal as the plane normal.  Find how far this vertex is from the plane and
            // that's the error.
            IwVector3d vec = pVert.Point - pointFaceCenter;
            double dValue = Math.Abs(vec.Dot(pointFaceNormal));

            rdDistToCenter = attribute.m_vertexDistance = dValue + maxFaceError;
            attribute.m_maxFaceError = maxFaceError;
            attribute.m_averagePlaneNormal = pointFaceNormal;

            return IwStatus.Success;
        }

        IwStatus ComputeVertexAttributes(
            IwPolyVertex pVert,
            out IwDecimateVertexAttr newAttr
        )
        {
            newAttr = null;

            IwPolyVertexClass classification = FindVertexClass(
                pVert,
                null
            );

            double maxErrorDistance = 1.7976931348623158e+307;

            bool isAssigned;

            switch (classification)
            {
                case IwPolyVertexClass.SimpleInterior:
                    if (FindVertexAveragePlaneDistance(
                        pVert,
                        out maxErrorDistance
                    ) != IwStatus.Success)
                    {
                        isAssigned = false;
                    }
                    else
                        isAssigned = true;
                    break;

                case IwPolyVertexClass.BoundaryVertex:
                    if (m_boundaryEdgeWeight > 0)
                    {
                        FindDistanceToEdge(
                            pVert,
                            out maxErrorDistance);
                        isAssigned = true;
                    }
                    else
                        isAssigned = false;
                    break;

                case IwPolyVertexClass.InteriorBetweenFeatureEdges:
                    if (m_interiorEdgeWeight > 0)
                    {
                        FindDistanceToEdge(
                            pVert,
                            out maxErrorDistance);
                        isAssigned = true;
                    }
                    else
                        isAssigned = false;
                    break;

                case IwPolyVertexClass.Unknown:
                    isAssigned = false;
                    break;

                default:
                    isAssigned = false;
                    break;
            }

            if (isAssigned && m_maximumError > 0 && maxErrorDistance > m_maximumError)
            {
                isAssigned = false;
            }

            // Assign the decimate value to the vertex.
            IwDecimateVertexAttr newAttribute = (IwDecimateVertexAttr)pVert.FindAttribute(IwDecimateValues.IW_DA_VERTEX);

            // Return an attribute if assigned - otherwise remove the attribute.
            if (isAssigned == false)
            {
				pVert.RemoveAttribute(newAttribute);
            }
            else
                newAttr = newAttribute;

            return IwStatus.Success;
        }

        IwQuadricEdgeAttr FindAttributeOnAnyEdge
        (
            IwPolyEdge edge
        )
        {
            IwTArray<IwPolyEdge> wheel = new IwTArray<IwPolyEdge>();
            edge.GetAllRadials(wheel);
            foreach (IwPolyEdge other in wheel)
            {
                IwQuadricEdgeAttr? attr = (IwQuadricEdgeAttr)other.FindAttribute(IwDecimateValues.IW_DA_VERTEX_EDGE);
                if (attr != null)
                    return attr;
            }
            return null;
        }

        IwStatus my_sort_poly_edges(IwTArray<IwPolyEdge> rLoopEdges)
        {
            // Back up - we need to order these edges CCW.  At this point, we'll just do a linear search
            // and re-order them.
            int size = rLoopEdges.Size;
            IwPolyVertex pLastEndVertex = rLoopEdges[0].EndVertex;
            for (int i = 1; i < size - 1; i++)
            {
                int iPos = 0;
                for (int j = i; j < size; j++)
                {
                    if (rLoopEdges[j].StartVertex == pLastEndVertex)
                    {
                        iPos = j;
                        break;
                    }
                }

                if (iPos == 0)
                    return IwStatus.Error;

                IwPolyEdge temp = rLoopEdges[iPos];

                if (iPos != i)
                {
                    rLoopEdges.SetAt(iPos, rLoopEdges[i]);
                    rLoopEdges.SetAt(i, temp);
                }

                pLastEndVertex = temp.EndVertex;
            }

            return IwStatus.Success;
        }

        IwQuadricEdgeAttr GetOrCreateQuadricEdgeAttr
        (
            IwPolyEdge edge,
            out IwQuadricEdgeAttr newAttribute
        )
        {
            newAttribute = null;

            // Get vertices.
            IwPolyVertex[] pVert = new IwPolyVertex[2];

            pVert[0] = edge.StartVertex;
            pVert[1] = edge.EndVertex;

            IwQuadricVertexAttr pQuadricVertAttr0 = (IwQuadricVertexAttr)pVert[0].FindAttribute(IwDecimateValues.IW_DA_VERTEX_QUADRIC);
            IwQuadricVertexAttr pQuadricVertAttr1 = (IwQuadricVertexAttr)pVert[1].FindAttribute(IwDecimateValues.IW_DA_VERTEX_QUADRIC);

            IwAssert.NotNull(pQuadricVertAttr0);
            IwAssert.NotNull(pQuadricVertAttr1);

            IwQuadricVertexAttr pTempAttr = new IwQuadricVertexAttr(IwDecimateValues.IW_DA_VERTEX_QUADRIC,
                                                                    IwAttributeBehaviorType.Copy);

            // Get the sum of the quadrics.
            pQuadricVertAttr0.Union(pQuadricVertAttr1, pTempAttr);

            // Find the position that minimizes the computation.
            pTempAttr.ComputeOptimalPosition(out IwVector3d optPt, out bool bResolvedP);

            // If we cannot resolve this position, it is probably because we have
            // a division by zero in inverting the matrix.  This probably means that
            // the surface is flat!
            if (bResolvedP)
            {
                // Decide between the ends.
                pTempAttr.ComputeError(pVert[0].Point, out double dError0);
                pTempAttr.ComputeError(pVert[1].Point, out double dError1);

                if (dError0 < dError1)
                {
                    optPt = pVert[0].Point;
                }
                else
                {
                    optPt = pVert[1].Point;
                }
            }

            // Save this to the actual verteces we are using (it's possible that we
            // won't collapse this edge, so this might not be totally necessary).
            IwQuadricEdgeAttr pQuadricEdgeAttr = FindAttributeOnAnyEdge(edge);

            // Recalucate this point's position (an estimate, not what this vertex will
            // be at, but good for sorting).
            pTempAttr.ComputeError(optPt, out double dError);

            // Compute dError relative to the collapse of the edge.
            double dEdgeLengthQ = pVert[0].Point.DistanceBetweenSquared(pVert[1].Point);

            IwPolyEdge pCWEdge = edge.CWPolyEdge;

            dEdgeLengthQ += pVert[0].Point.DistanceBetweenSquared(pCWEdge.StartPoint);
            dEdgeLengthQ += pVert[1].Point.DistanceBetweenSquared(pCWEdge.StartPoint);

            // Come on, let's start sorting based on something!
            // Note: this was causing problems with axis aligned models.  I had this either
            // by itself or in conjunction with a error (maximum error) that cached the running
            // error tolerance and used it to sort the edge.  The problem was that I would sometimes
            // "guess" the wrong values and not pick the right edges to collapse for a zero error model
            // with a large number of edges, causing the extensive preservation of aligned edges.
            dError += dEdgeLengthQ / 1000.0;

            if (pQuadricEdgeAttr == null)
            {
                // Create the attribute.
                pQuadricEdgeAttr = new IwQuadricEdgeAttr(
                    IwDecimateValues.IW_DA_VERTEX_EDGE,
                    edge,
                    IwAttributeBehaviorType.StandaloneReferenceNoBackpointers
                );
                newAttribute = pQuadricEdgeAttr;
                // Attach it to this edge. 
                edge.AddAttribute(pQuadricEdgeAttr);
            }

            pQuadricEdgeAttr.Error = dError;
            pQuadricEdgeAttr.SetPoint(optPt);

            return pQuadricEdgeAttr;
        }

        IwStatus DoMinimumEdgeLengthDecimation
        (
            double minEdgeLength,
            double optMinAspectRatio = 0.06666666666666667)
        {
            int iFixedDegenerate = 0;

            foreach (IwPolyVertex pVert in m_polyBrep.GetPolyVertices())
            {
                // Get the decimate value.
                IwDecimateVertexAttr? attribute = (IwDecimateVertexAttr)pVert.FindAttribute(IwDecimateValues.IW_DA_VERTEX);

                if (attribute == null)
                {
                    attribute = new IwDecimateVertexAttr(
                        IwDecimateValues.IW_DA_VERTEX,
                        IwAttributeBehaviorType.Copy
                    );

                    pVert.AddAttribute(attribute);
                }

                attribute.m_sortIndex = 1;
            }

            IwTArray<IwPolyFace> rRetPolyFaces = new IwTArray<IwPolyFace>();

            IwTArray<IwPolyEdge> temp_del_edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> face_edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> wheel = new IwTArray<IwPolyEdge>();

            int iLoop = 3;
            double epsilon = minEdgeLength / 1000;
            for (int i = 0; i < iLoop; i++)
            {
                epsilon *= 10;
                temp_del_edges.ReSet();

                m_polyBrep.GetPolyFaces(rRetPolyFaces);

                foreach(IwPolyFace face in rRetPolyFaces)
                {
                    face.GetPolyEdges(face_edges);
                    double minFaceEdge = 1.7976931348623158e+307;
                    double maxFaceEdge = -1.7976931348623158e+307;                    
                    IwPolyEdge minEdge = null;

                    // Find min edge on this triangle.
                    foreach(IwPolyEdge edge in face_edges)
                    {
                        double len = edge.Length();
                        if (len < minFaceEdge)
                        {
                            minFaceEdge = len;
                            minEdge = edge;
                        }
                        if (len > maxFaceEdge)
                            maxFaceEdge = len;
                    }
                    if ((minFaceEdge < epsilon) || (minFaceEdge < maxFaceEdge / 20))
                    {
                        minEdge.GetAllRadials(wheel);
                        bool foundit = false;
                        foreach (IwPolyEdge otherEdge in wheel)
                        {
                            if (temp_del_edges.FindElement(otherEdge, out int place))
                            {
                                foundit = true;
                                break;
                            }
                        }
                        if (!foundit)
                            temp_del_edges.Add(minEdge);
                    }
                }

                HashSet<IwPolyEdge> changedSet = [];
                foreach(IwPolyEdge pPolyEdge in temp_del_edges)
                {
                    if (pPolyEdge == null || changedSet.Contains(pPolyEdge))
                        continue;
                    if (pPolyEdge.IsDisposed)
                        continue;
                    // This should be a fast calculation since both of these reference the same memory, so we
                    // just diff with themselves.  They should be the same value.
                    if (pPolyEdge.Length() > epsilon)
                        continue;

                    IwPolyVertex pVert = pPolyEdge.StartVertex;
                    IwPolyVertex vEnd = pPolyEdge.EndVertex;
                    IwVector3d p0 = pVert.Point;
                    IwVector3d p1 = vEnd.Point;
                    IwPolyEdge pPolyEdgeRad = pPolyEdge.Radial;
                    if (pPolyEdgeRad is null)
                        continue;
                    // We have to move our points around - one point is staying put.  So
                    // what we do is choose the point nearer to the smallest edge as the
                    // "master pointer" and move the other vert to it.  The two verts, when
                    // glued, will be sewed and this new point will then get placed in the
                    // center of the two verts.
                    changedSet.Add(pPolyEdge);
                    changedSet.Add(pPolyEdgeRad);

                    IwPolyFace pFace1 = pPolyEdge.PolyFace;
                    IwPolyFace pFace2 = pPolyEdgeRad.PolyFace;

                    IwDecimateVertexAttr? attribute1 = (IwDecimateVertexAttr)pVert.FindAttribute(IwDecimateValues.IW_DA_VERTEX);
                    IwDecimateVertexAttr? attribute2 = (IwDecimateVertexAttr)vEnd.FindAttribute(IwDecimateValues.IW_DA_VERTEX);

                    if (attribute1 == null)
                    {
                        attribute1 = new IwDecimateVertexAttr(
                            IwDecimateValues.IW_DA_VERTEX,
                            IwAttributeBehaviorType.Copy
                        );
                        pVert.AddAttribute(attribute1);
                        attribute1.m_sortIndex = 1;
                    }

                    if (attribute2 == null)
                    {
                        attribute2 = new IwDecimateVertexAttr(
                            IwDecimateValues.IW_DA_VERTEX,
                            IwAttributeBehaviorType.Copy
                        );
                        vEnd.AddAttribute(attribute2);
                        attribute2.m_sortIndex = 1;
                    }

                    int sortIndex1 = attribute1.m_sortIndex;
                    int sortIndex2 = attribute2.m_sortIndex;

                    // Get the percentage.
                    double sumIndex = sortIndex1 + (double)sortIndex2;
                    double percent = sortIndex1 / sumIndex;
                    IwVector3d movePt = p0 * percent + p1 * (1 - percent);

                    // See if we can place this point in an accepable place.  We do this by
                    // validating the aspect ratio of all triangles that surround this point.
                    if (!m_polyBrep.CanSqueezeEdge(pPolyEdge, movePt))
                        continue;

                    // We can move the point.  Now adjust the "priority" value.
                    pVert.Point = movePt;
                    attribute1.m_sortIndex += attribute2.m_sortIndex;

                    // Squeeze this edge which will stretch the triangles.
                    m_polyBrep.SqueezeEdge(pPolyEdge, pVert, true, false);

                    // At this point, we must consider a degenerate case.  "Squeezing" edges can collapse triangles into
                    // slivers.  Finding those and removing them will "fix" our Eular condition satisfaction.
                    m_polyBrep.SqueezeFaceIfDegenerate(pFace1, pVert.Tolerance,
                                                       out bool isSqueezed,
                                                       out IwPolyEdge del_edge1,
                                                       out IwPolyEdge del_edge2,
                                                       out _,
                                                       out _);
                    changedSet.Add(del_edge1);
                    changedSet.Add(del_edge2);

                    if (isSqueezed)
                    {
                        iFixedDegenerate++;
                    }

                    m_polyBrep.SqueezeFaceIfDegenerate(pFace2, pVert.Tolerance,
                                                       out isSqueezed,
                                                       out del_edge1,
                                                       out del_edge2,
                                                       out _,
                                                       out _);
                    changedSet.Add(del_edge1);
                    changedSet.Add(del_edge2);
                    if (isSqueezed)
                    {
                        iFixedDegenerate++;
                    }
                }
            }
            iFixedDegenerate = 0;
            // At this point, we MIGHT have some nasty tri/aspect ratios.  Go through and simplify those, too!
            m_polyBrep.GetPolyFaces(rRetPolyFaces);
            foreach (IwPolyFace face in rRetPolyFaces)
            {
                if (face.IsDegenerate(true))
                {
                    m_polyBrep.DeletePolyFace(face, false, true, true);
                    iFixedDegenerate++;
                }
            }

            if (iFixedDegenerate > 0)
            {
                double tol = m_polyBrep.Tolerance;
                m_polyBrep.Sew(
                    tol,
                    true,
                    true,
                    true,
                    out int iOpen,
                    out int id_Nonmanifold,
                    true,
                    true,
                    null,
                    true
                );
            }

            return IwStatus.Success;
        }
        internal IwQuadricEdgeSorter SetupAttributes(out int lTotalHeadVertices)
        {
            IwTArray<IwPolyEdge> rRetEdges = new IwTArray<IwPolyEdge>();

            m_polyBrep.FixTriangulation(out _);
            lTotalHeadVertices = 0;

            IwTArray<IwPolyFace> rFaceSet = m_polyBrep.GetPolyFaces();
            foreach (IwPolyFace polyFace in rFaceSet)
            {
                // Find face data.
                GetTriangularFaceData(
                    polyFace,
                    out IwVector3d faceNormal,
                    out IwVector3d faceCenter,
                    out double faceArea);

                polyFace.GetPolyEdges(rRetEdges);
                foreach (IwPolyEdge poly_edge in rRetEdges)
                {    
                    IwPolyVertex pVert = poly_edge.StartVertex;
                    IwQuadricVertexAttr? attr = (IwQuadricVertexAttr)pVert.FindAttribute(IwDecimateValues.IW_DA_VERTEX_QUADRIC);
                    if (attr == null)
                    {
                        lTotalHeadVertices++;

                        // Add the attribute.
                        attr = new IwQuadricVertexAttr(
                            IwDecimateValues.IW_DA_VERTEX_QUADRIC,
                            IwAttributeBehaviorType.Copy
                        );
                        pVert.AddAttribute(attr);
                    }
                    attr.AddWeightedTriangle(faceNormal, faceCenter, faceArea);
                }
            }

            // OK, now spin again around the edges and compute the error for each edge to be
            // collapsed (NOTE: this is ASSUMING we will collapse the whole edge - all wings!).
            m_polyBrep.GetPolyEdges(rRetEdges);
            var uniqueEdges = m_polyBrep.GetUniquePolyEdges();
            int iCount = uniqueEdges.Size;
            int take = Environment.ProcessorCount;
            OrderablePartitioner<Tuple<int, int>> rangePartitioner = Partitioner.Create(0, iCount, Math.Max(1,iCount / take));
            IwTArray<IwQuadricEdgeAttr> attrs2 = new IwTArray<IwQuadricEdgeAttr>();
            attrs2.SetSize(iCount);
            Parallel.ForEach(rangePartitioner, (range) => {
                int start = range.Item1;
                int end = range.Item2;
                for (int i = start; i < end; i++)
                {
                    IwPolyEdge pPolyEdge = uniqueEdges[i];
                    IwQuadricEdgeAttr pAttr = GetOrCreateQuadricEdgeAttr(pPolyEdge, out IwQuadricEdgeAttr newattr);
                    attrs2[i] = pAttr;
                }
            });
            IwQuadricEdgeSorter retObj = new IwQuadricEdgeSorter();
            for (int c = 0; c < attrs2.Size; c++)
            {
                if (attrs2[c] != null)
                    retObj.Add(attrs2[c]);
            }
            return retObj;
        }

        public IwStatus DoQuadricDecimation()
        {
            // Basic structures for this algorithm.
            IwQuadricEdgeSorter mySorter = SetupAttributes(out int iTotalHeadVertices);

            int currentDecimatedCount = 0;

            IwTArray<IwPolyEdge> rCollapsedEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwQuadricEdgeAttr> rupdatedEdges = new IwTArray<IwQuadricEdgeAttr>();

            while (mySorter.Count > 0)
            {
                double dPercentComplete = ((double)(1.0) * currentDecimatedCount) / iTotalHeadVertices;

				if (currentDecimatedCount % 1000 == 0)
					Console.WriteLine("Decimated = {0} - Total = {1}", currentDecimatedCount, iTotalHeadVertices);

				if ((m_percentOfReduction != 0) && (dPercentComplete >= (m_percentOfReduction / 100.0)))
				{
					// Doneness.
					break;
				}


                // Get the front of the sorter.
                IwQuadricEdgeAttr pAttr = mySorter.First();

                if (pAttr.IsDisposed)
                {
                    mySorter.Remove(pAttr);
                    continue;
                }

                double dError = pAttr.Error;

                // Check to see if we've reached our goal error.
                if (m_maximumError > 0 && (dError > m_maximumError))
                {
                    // Just stop.
                    break;
                }

                int remCount = mySorter.Count;
                mySorter.Remove(pAttr);
                int postRemCount = mySorter.Count;
                if (remCount == postRemCount)
                {
                    IwAssert.Fails();
                    break;
                }
                // get the edge
                IwPolyEdge pEdge = pAttr.OwningEdge;
                if (pEdge.IsDisposed == true)
                    continue;
                // Squeeze the vertex.
                SqueezeEdge(
                    pEdge,
                    pAttr,
                    out bool bSqueezeSuccessful,
                    rCollapsedEdges,
                    rupdatedEdges
                );

                if (bSqueezeSuccessful == false)
                {
                    continue;
                }

                currentDecimatedCount++;

                HashSet<IwPolyVertex> verticesearch = [];
                // Update and remove the attributes for the verteces connected to
                // these collapsed edges (old code - probably correct).  Do it first.
                for (int moveEdgeIter = 0; moveEdgeIter < rCollapsedEdges.Size; moveEdgeIter++)
                {
                    IwPolyEdge pMovedEdge = rCollapsedEdges[moveEdgeIter];
                    verticesearch.Add(pMovedEdge.StartVertex);
                    verticesearch.Add(pMovedEdge.EndVertex);
                }
                foreach(IwPolyVertex v in verticesearch)
                    UpdateVertex(v);
                for (int moveEdgeIter = 0; moveEdgeIter < rCollapsedEdges.Size; moveEdgeIter++)
                {
                    IwPolyEdge pMovedEdge = rCollapsedEdges[moveEdgeIter];
                    // Remove the OLD attribute from the sorter so we won't try to decimate this
                    // edge again.
                    mySorter.Remove(rupdatedEdges[moveEdgeIter]);
                    // Recalculate it.
                    IwQuadricEdgeAttr attr = GetOrCreateQuadricEdgeAttr(
                        pMovedEdge,
                        out IwQuadricEdgeAttr newAttr
                    );
                    if (rupdatedEdges[moveEdgeIter] != attr)
                    {
                        IwAssert.Fails();
                    }

                    // Resort.
                    mySorter.Add(attr);
                }
            }

            // At the end of this function make sure we reset all verteces to not have any quadric attributes and
            // edges (doesn't we're finished with them).
            IwTArray<IwPolyVertex> rPolyVertexArray = m_polyBrep.GetPolyVertices();

            for (int i = 0; i < rPolyVertexArray.Size; i++)
            {
                IwQuadricVertexAttr pAttr = (IwQuadricVertexAttr)rPolyVertexArray[i].FindAttribute(IwDecimateValues.IW_DA_VERTEX_QUADRIC);
                if (pAttr != null)
                    rPolyVertexArray[i].RemoveAttribute(pAttr);
            }

            IwTArray<IwPolyEdge> rEdgeSet = new IwTArray<IwPolyEdge>();
            m_polyBrep.GetPolyEdges(rEdgeSet);
            for (int i = 0; i < rEdgeSet.Size; i++)
            {
                IwQuadricEdgeAttr attr = (IwQuadricEdgeAttr)rEdgeSet[i].FindAttribute(IwDecimateValues.IW_DA_VERTEX_EDGE);
                if (attr != null)
                    rEdgeSet[i].RemoveAttribute(attr);
            }

            // Might as well recalculate the normals, since we're here.
            foreach(IwPolyFace face in m_polyBrep.GetPolyFaces())
            {
                face.GetNormal(true);
            }

            return IwStatus.Success;
        }

        internal void UpdateVertex(IwPolyVertex vertex)
        {
            // Get the quadric matrix for this vertex.
            IwQuadricVertexAttr? vertQ = (IwQuadricVertexAttr)vertex.FindAttribute(IwDecimateValues.IW_DA_VERTEX_QUADRIC);

            if (vertQ == null)
            {
                if (vertQ is null)
                {
                    // Add the attribute.
                    vertQ = new IwQuadricVertexAttr(
                        IwDecimateValues.IW_DA_VERTEX_QUADRIC,
                        IwAttributeBehaviorType.Copy
                    );
                    vertex.AddAttribute(vertQ);
                }
            }
            vertQ.ResetMatrix();

            IwTArray<IwPolyEdge> rEdgeSet = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(rEdgeSet);

            foreach (IwPolyEdge poly_edge in rEdgeSet)
            {
                IwPolyFace? poly_face = poly_edge.PolyFace;
                if (poly_face != null)
                {
                    // Find face data.
                    GetTriangularFaceData(
                        poly_face,
                        out IwVector3d faceNormal,
                        out IwVector3d faceCenter,
                        out double faceArea);

                    vertQ.AddWeightedTriangle(faceNormal, faceCenter, faceArea);
                }
            }
        }

        IwStatus FillHole
        (
            IwPolyBrep pPolyBrep,
            IwPolyVertex pVertToBeRemoved,
            IwDecimateVertexAttr pAttr,
            out bool isSuccessful,
            IwTArray<IwPolyFace> rOrigPolys,
            IwTArray<IwPolyFace> rNewPolys,
            IwTArray<IwPolyVertex> rSurvivingLoopVertices,
            IwTArray<IwDecimateVertexAttr> rSurvivingLoopAttr)
        {
            isSuccessful = false;

            IwTArray<IwPolyEdge> rPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> rLoopEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> rTempArray = new IwTArray<IwPolyEdge>();

            IwPolyShell? pPolyShell = pVertToBeRemoved.FirstPolyEdge.PolyFace.PolyShell;
            pVertToBeRemoved.GetStartingPolyEdges(rPolyEdges);

            for (int i = 0; i < rPolyEdges.Size; i++)
            {
                IwPolyEdge pPolyEdge = rPolyEdges[i];
                if (pPolyEdge.IsWire())
                    continue;

                IwPolyEdge pNextPolyEdge = pPolyEdge.CCWPolyEdge;
                rLoopEdges.Add(pNextPolyEdge);
            }

            rTempArray.ReSet();

            if (pAttr.m_eVertClass == IwPolyVertexClass.BoundaryVertex ||
                 pAttr.m_eVertClass == IwPolyVertexClass.InteriorBetweenFeatureEdges)
            {
                FindVertexClass(pVertToBeRemoved, rTempArray);

                if (pAttr.m_eVertClass == IwPolyVertexClass.BoundaryVertex)
                    rLoopEdges.Append(rTempArray);
            }

            // The sewing tolerance might not be correct here!
            if (pAttr.m_eVertClass == IwPolyVertexClass.Unknown)
                return IwStatus.Success;

            if (my_sort_poly_edges(rLoopEdges) != IwStatus.Success)
            {
                IwAssert.Fails();
                return IwStatus.Error;
            }

            int iSize = rLoopEdges.Size;

            // Back up the orig poly faces.
            rOrigPolys.ReSet();
            for (int i = 0; i < iSize; i++)
                rOrigPolys.AddUnique(rLoopEdges[i].PolyFace);

            // Calculate the edges on which we are splitting.
            int iPrevIndex = 0;
            int iNextIndex = 0;
            IwPolyEdge pInterFaceEdge = null;
            switch (pAttr.m_eVertClass)
            {
                case IwPolyVertexClass.BoundaryVertex:
                    // Split line goes from the sharp edge immediately prior to this vertex
                    // to the vertex following the other edge.
                    pInterFaceEdge = rTempArray[0];
                    IwPolyEdge otherSharpEdge = rTempArray[1];

                    // Make sure we handle the proper order for the sharp edges.
                    if (pInterFaceEdge.StartVertex != pVertToBeRemoved)
                    {
                        pInterFaceEdge = rTempArray[1];
                        otherSharpEdge = rTempArray[0];
                    }

                    // Remove this edge from the loop (make sure we always remove a wire edge!)
                    if (!rLoopEdges.FindElement(pInterFaceEdge, out int iLocalIndex))
                    {
                        IwAssert.Fails();
                    }

                    rLoopEdges.RemoveAt(iLocalIndex);
                    iSize--;

                    // Split the face at this edge.
                    IwPolyEdge prevEdgeToSharp = pInterFaceEdge.CCWPolyEdge;
                    if (!rLoopEdges.FindElement(otherSharpEdge, out iPrevIndex))
                    {
                        IwAssert.Fails();
                    }

                    if (!rLoopEdges.FindElement(prevEdgeToSharp, out iNextIndex))
                    {
                        IwAssert.Fails();
                    }
                    break;
                case IwPolyVertexClass.SimpleInterior:
                    // Split line has to be between two vertices that are not adjacent.  Normally, this would use
                    // a plane that is projected onto the plane, but for decimation, we will use the maximum error
                    // plane (which means the closest most opposite planar vertices).
                    // However, we can "calc" that we are fine!
                    double rCosAngleTol = 0.1;

                    bool isValidSplitLine;
                    IwPolyFace.FindSplitLine(
                        rLoopEdges,
                        pAttr.m_averagePlaneNormal,
                        rCosAngleTol,
                        false,
                        out isValidSplitLine,
                        out iPrevIndex,
                        out iNextIndex
                    );

                    // Validate to make sure we found it!
                    if (!isValidSplitLine)
                    {
                        isSuccessful = false;
                        return IwStatus.Success;
                    }
                    break;
                case IwPolyVertexClass.InteriorBetweenFeatureEdges:
                    // Easiest of all, because we allow this only when the vertex is connected
                    // to two sharp edges, and next to one another.
                    if (!rLoopEdges.FindElement(rTempArray[0].CCWPolyEdge, out iPrevIndex) ||
                         !rLoopEdges.FindElement(rTempArray[1].CCWPolyEdge, out iNextIndex))
                    {
                        IwAssert.Fails();
                    }

                    if (((iNextIndex + 1) % iSize) == iPrevIndex || ((iPrevIndex + 1) % iSize) == iNextIndex)
                    {
                        isSuccessful = false;
                        return IwStatus.Success;
                    }
                    break;
            }

            if (iSize <= 2)
            {
                // This is bad.
                rNewPolys.ReSet();
                isSuccessful = true;
                return IwStatus.Success;
            }

            // Cons up the loop and faces we will build (making sure to build up a separate MANIFOLD object if
            // we will be splitting this loop).
            IwPolyEdge pSecondInterFaceEdge = null;
            IwPolyEdge pFirstInterFaceEdge = null;
            IwPolyFace pNewFace = new IwPolyFace(
                pPolyBrep.Tolerance,
                null,
                null,
                pPolyShell
            );
            IwPolyLoop pNewLoop = new IwPolyLoop(pNewFace);

            for (int i = 0; i < iSize; i++)
            {
                IwPolyEdge pOrigPolyEdge = rLoopEdges[i];

                IwPolyEdge newPolyEdge = new IwPolyEdge(pOrigPolyEdge.Tolerance);
                IwVector3d point = pOrigPolyEdge.StartPoint;
                pOrigPolyEdge.StartVertex.AddPolyEdge(newPolyEdge);
                pNewLoop.PostInsert(newPolyEdge);

                if (i == iNextIndex)
                    pFirstInterFaceEdge = newPolyEdge;
                else if (i == iPrevIndex)
                    pSecondInterFaceEdge = newPolyEdge;
            }

            // Glue the new face's edges to the rest of the faces.
            IwPolyEdge pNewFaceEdge = pNewLoop.FirstPolyEdge;

            rSurvivingLoopVertices.ReSet();
            rSurvivingLoopAttr.ReSet();

            IwTArray<IwPolyEdge> rRetEdges = new IwTArray<IwPolyEdge>();
            for (int i = 0; i < iSize; i++)
            {
                IwPolyEdge pNextNewEdge = pNewFaceEdge.CCWPolyEdge;

                IwPolyEdge pRadialEdge = rLoopEdges[i].Radial;

                // On no radial if this is a boundary edge.
                if (pRadialEdge != null)
                {
                    pPolyBrep.GlueEdges(
                        pRadialEdge,
                        pNewFaceEdge,
                        IwOrientationType.OppositeOrientation,
                        rRetEdges,
                        null
                        );

                    // Add the "surviving" vertices to the list (must be the radial
                    // edge's vertices, because the new edge's verteces are being replaced by the
                    // edge that already exists!).  We'll use
                    // this list as the set of verteces that need newly decimated.
                    IwPolyVertex pOtherVertex = pRadialEdge.StartVertex;

                    rSurvivingLoopVertices.Add(pOtherVertex);
                    IwDecimateVertexAttr? pAttr2 = (IwDecimateVertexAttr)pOtherVertex.FindAttribute(IwDecimateValues.IW_DA_VERTEX);
                    rSurvivingLoopAttr.Add(pAttr2);
                }

                pNewFaceEdge = pNextNewEdge;
            }

            // Back up and close the loop.
            pNewLoop.m_bClosed = true;

            // Great - now split the face if the vertex isn't a boundary vertex.
            isSuccessful = true;

            rNewPolys.ReSet();
            rNewPolys.Add(pNewFace);

            if (iSize > 3 && pAttr.m_eVertClass == IwPolyVertexClass.BoundaryVertex)
            {
                if (SplitFace(pNewFace, rNewPolys) != IwStatus.Success)
                {
                    isSuccessful = false;
                }
            }
            else
                if (iSize > 3)
            {
                IwPolyEdge pConnectingPolyEdge = null;
                IwPolyLoop pConnectingLoop = null;
                IwPolyFace pConnectingFace = null;

                pNewFace.MakeManifoldEdge(
                    pFirstInterFaceEdge,
                    pSecondInterFaceEdge,
                    false,
                    out pConnectingPolyEdge,
                    out pConnectingLoop,
                    out pConnectingFace,
                    false
                );

                rNewPolys.Add(pConnectingFace);

                if (SplitFace(pNewFace, rNewPolys) != IwStatus.Success)
                {
                    isSuccessful = false;
                }
                else
                    if (SplitFace(pConnectingFace, rNewPolys) != IwStatus.Success)
                {
                    isSuccessful = false;
                }
            }

            if (!isSuccessful)
            {
                // Get rid of our work - the split failed.
                for (int i = 0; i < rNewPolys.Size; i++)
                {
                    IwPolyFace pLocalFace = rNewPolys[i];

                    pPolyBrep.DeletePolyFace(
                        pLocalFace,
                        false,
                        true,
                        true
                    );
                }
            }

            return IwStatus.Success;
        }

        IwStatus SplitFace(IwPolyFace face, IwTArray<IwPolyFace> newFaces)
        {
            newFaces.ReSet();
            face.TriangulateNonPlanar(newFaces);
            return IwStatus.Success;
        }

        IwStatus SqueezeEdge(
            IwPolyEdge pEdgeToBeRemoved,
            IwQuadricEdgeAttr pEdgeAttr,
            out bool isSuccessful,
            IwTArray<IwPolyEdge> rMovedEdges,
            IwTArray<IwQuadricEdgeAttr> rMovedEdgesAttrs)
        {
            isSuccessful = false;
            rMovedEdges.ReSet();
            rMovedEdgesAttrs.ReSet();

            if (pEdgeToBeRemoved.IsLamina() && m_boundaryEdgeWeight == 0)
                return IwStatus.Success;

            double tolerance = pEdgeToBeRemoved.PolyBrep.Tolerance;

            IwTArray<IwPolyEdge> rPolyEdges = new IwTArray<IwPolyEdge>();

            // Insert an extra level here - check vertices and edges around this "edge" and
            // do not join those edges if they would cause undercuts.  For this pre-process, we can
            // make the assumption that all triangles are CCW.  Since we will be experimenting (potentially) with
            // both endpoints, we have to check point1->point2 and point2->point1.
            IwPolyVertex pStartVertex = pEdgeToBeRemoved.StartVertex;
            IwPolyVertex pEndVertex = pEdgeToBeRemoved.EndVertex;

            // Get edges between the two points first.
            pStartVertex.FindPolyEdgesBetween(pEndVertex, rPolyEdges);

            IwTArray<IwPolyFace> rRemovedFaces = new IwTArray<IwPolyFace>();

            for (int i = 0; i < rPolyEdges.Size; i++)
            {
                IwPolyEdge pPolyEdge = rPolyEdges[i];
                rRemovedFaces.AddUnique(pPolyEdge.PolyFace);
            }

            // Create our search space (we
            // don't want to search any faces which will be removed as part of this decimation).
            IwTArray<IwPolyEdge> cPolyEdgesAroundVertex = new IwTArray<IwPolyEdge>();
            IwPolyVertex pSurvivingVertex = null;

            // Check around vertex #1.
            pStartVertex.GetStartingPolyEdges(cPolyEdgesAroundVertex);
            IwQuadricVertexAttr pAttrOnVertex = (IwQuadricVertexAttr)pStartVertex.FindAttribute(IwDecimateValues.IW_DA_VERTEX_QUADRIC);
            for (int iEdgeIter = 0; iEdgeIter < cPolyEdgesAroundVertex.Size; iEdgeIter++)
            {
                IwPolyEdge pPolyEdge = cPolyEdgesAroundVertex[iEdgeIter];

                // Decide if this edge is being removed.
                if (!rRemovedFaces.FindElement(pPolyEdge.PolyFace, out _))
                {
                    // Since we, at least, start with an index of 1 on each vertex, we will automatically
                    // SOMETIMES get this case ... this is bad, but may only be semi-serious.
                    pSurvivingVertex = pStartVertex;
                    IwPolyEdge pNextEdge = pPolyEdge.CCWPolyEdge;

                    // Get the binormal vector.
                    IwVector3d binormalVector = pNextEdge.ComputeBinormal();
                    IwVector3d edgeStart = pNextEdge.StartPoint;
                    IwVector3d deltaVector = pEdgeAttr.GetPoint() - edgeStart;

                    if (deltaVector.Dot(binormalVector) < tolerance)
                    {
                        isSuccessful = false;
                        return IwStatus.Success;
                    }
                }
            }

            // Check around vertex #2.
            IwPolyVertex pSecondSurvivingVertex = null;
            pEndVertex.GetStartingPolyEdges(cPolyEdgesAroundVertex);
            IwQuadricVertexAttr pAttrOnVertex2 = (IwQuadricVertexAttr)pEndVertex.FindAttribute(IwDecimateValues.IW_DA_VERTEX_QUADRIC);
            for (int iEdgeIter = 0; iEdgeIter < cPolyEdgesAroundVertex.Size; iEdgeIter++)
            {
                IwPolyEdge pPolyEdge = cPolyEdgesAroundVertex[iEdgeIter];

                // Decide if this edge is being removed.
                if (rRemovedFaces.FindElement(pPolyEdge.PolyFace, out _) == false)
                {
                    // Since, at a minimum, we set atleast one index for EVERY vertex, we'll always get
                    // this case if one vertex has edges, so this is either ok or not ok, depending on
                    // the structure of the model.  However, there is a secondary condition which involves
                    // the other vertex.
                    pSecondSurvivingVertex = pEndVertex;
                    IwPolyEdge pNextEdge = pPolyEdge.CCWPolyEdge;

                    // Get the binormal vector.
                    IwVector3d binormalVector = pNextEdge.ComputeBinormal();
                    IwVector3d edgeStart = pNextEdge.StartPoint;
                    IwVector3d deltaVector = pEdgeAttr.GetPoint() - edgeStart;

                    if (deltaVector.Dot(binormalVector) < tolerance)
                    {
                        isSuccessful = false;
                        return IwStatus.Success;
                    }
                }
            }

            // OK.  At this point we know we can proceed!  Massage the polyedges around the edge being removed
            // so that we can enforce the CCW rule required by the inner algorithm.
            foreach(IwPolyEdge pPolyEdge in rPolyEdges)
            {
                IwPolyEdge pPolyEdgeCCW = pPolyEdge.CCWPolyEdge;
                IwQuadricEdgeAttr pAttrCCW = (IwQuadricEdgeAttr)pPolyEdgeCCW.FindAttribute(IwDecimateValues.IW_DA_VERTEX_EDGE);
                if (pAttrCCW != null)
                    pPolyEdgeCCW.RemoveAttribute(pAttrCCW);

                IwPolyEdge pPolyEdgeCW = pPolyEdge.CWPolyEdge;
                IwQuadricEdgeAttr pAttrCW = (IwQuadricEdgeAttr)pPolyEdgeCW.FindAttribute(IwDecimateValues.IW_DA_VERTEX_EDGE);
                if (pAttrCW != null)
                    pPolyEdgeCW.RemoveAttribute(pAttrCW);

                // Undo the radial - if we were radial, we will need to make some
                // adjustments.  This is vertex 1.
                if (!pPolyEdgeCCW.IsLamina())
                {
                    IwPolyEdge pRadialOfCW = pPolyEdgeCCW.Radial;
                    if (pAttrCW != null && pAttrCCW != null)
                    {
                        pRadialOfCW.AddAttribute(pAttrCCW);
                    }

                    if (pPolyEdgeCW.IsLamina())
                    {
                        pPolyEdgeCCW.Mate.Radial = pPolyEdgeCCW.Radial;
                        pPolyEdgeCCW.Radial.Mate = pPolyEdgeCCW.Mate;
                    }
                    else
                    {
                        // Standard break down and rebuild.
                        pPolyEdgeCCW.Radial.Mate = pPolyEdgeCW.Mate;
                        pPolyEdgeCW.Mate.Radial = pPolyEdgeCCW.Radial;

                        pPolyEdgeCCW.Mate.Radial = pPolyEdgeCW.Radial;
                        pPolyEdgeCW.Radial.Mate = pPolyEdgeCCW.Mate;

                        // Break the old pointer.
                        pPolyEdgeCW.Radial = pPolyEdgeCW;
                        pPolyEdgeCW.Mate = pPolyEdgeCW;
                    }

                    pPolyEdgeCCW.Mate = pPolyEdgeCCW;
                    pPolyEdgeCCW.Radial = pPolyEdgeCCW;
                }
                else
                {
                    if (pAttrCW != null && pPolyEdgeCW.IsManifold())
                    {
                        pPolyEdgeCW.Radial.AddAttribute(pAttrCW);
                    }

                    if (pPolyEdgeCW.IsManifold())
                    {
                        pPolyEdgeCW.Mate.Radial = pPolyEdgeCW.Radial;
                        pPolyEdgeCW.Radial.Mate = pPolyEdgeCW.Mate;

                        pPolyEdgeCW.Radial = pPolyEdgeCW;
                        pPolyEdgeCW.Mate = pPolyEdgeCW;
                    }
                }
            }

            // Join the vertices as appropriate - have to do this to keep the brep valid for quadrics.
            if (pAttrOnVertex != null)
            {
                pStartVertex.RemoveAttribute(pAttrOnVertex);
            }

            if (pAttrOnVertex2 != null)
            {
                pEndVertex.RemoveAttribute(pAttrOnVertex2);
            }

            // Calculate the new quadric, since this is the edge we are collapsing.
            pAttrOnVertex.Union(pAttrOnVertex2, pAttrOnVertex);

            // Now delete the old polyfaces.
            m_polyBrep.DeletePolyFaces(rRemovedFaces, false, true, true);

            // And delete the old edges/vertices, and create movedEdgesBetween set
            IwTArray<IwPolyEdge> movedEdgesBetween = new IwTArray<IwPolyEdge>();

            // NOTE: At some point, double sweeps caused by model shape need to be fixed.
            if (pSurvivingVertex != null && pSecondSurvivingVertex != null)
            {
                m_polyBrep.GlueVertices(
                    pStartVertex,
                    pEndVertex,
                    movedEdgesBetween,
                    null
                );
            }
            else
                if (pSurvivingVertex != null && pSecondSurvivingVertex == null)
            {
                pSurvivingVertex = pStartVertex;
            }
            else
                if (pSurvivingVertex == null && pSecondSurvivingVertex != null)
            {
                pSurvivingVertex = pEndVertex;
            }

            if (pSurvivingVertex != null)
            {
                // We need to adjust the point on this vertex to minimize the quadric error/maximize the quality
                // of the resulting triangles.
                pSurvivingVertex.AddAttribute(pAttrOnVertex);

                pAttrOnVertex.ComputeOptimalPosition(out IwVector3d resultingPoint, out bool isResultResolved);
                IwVector3d oldPoint = pSurvivingVertex.Point;
                IwVector3d deltaVector = resultingPoint - oldPoint;
                IwTArray<double> scaleFactor = new IwTArray<double>();
                scaleFactor.Add(1.0);
                scaleFactor.Add(0.5);
                scaleFactor.Add(0.25);
                scaleFactor.Add(0.0);

                IwTArray<IwVector3d> rNormals = new IwTArray<IwVector3d>();
                IwTArray<IwPolyFace> rPolyFaces = new IwTArray<IwPolyFace>();

                pSurvivingVertex.GetPolyFaces(rPolyFaces);
                foreach(IwPolyFace face in rPolyFaces)
                {
                    rNormals.Add(face.GetNormal(true));
                }
                for (int i = 0; i < scaleFactor.Size; i++)
                {
                    // Set the point.
                    pSurvivingVertex.Point = oldPoint + scaleFactor[i] * deltaVector;

                    // Can we move this point?  We'll test by measuring the effect on the faces which
                    // surround this point - let's see if the triangles remain 'the same' as before.
                    //
                    // We need to cache the triangle normals first of course to make the check easier.
                    bool bMoveSuccessful = true;
                    for (int j = 0; j < rPolyFaces.Size; j++)
                    {
                        IwVector3d normal = rPolyFaces[j].GetNormal(true);
                        IwVector3d origNormal = rNormals[j];

                        // Validate the normal - if they are not normals, there's a problem.
                        if (origNormal.LengthSquared() > 1.1 || normal.LengthSquared() > 1.1 ||
                            normal.LengthSquared() < 1e-24)
                        {
                            continue;
                        }

                        if (rNormals[j].LengthSquared() < 1e-24)
                        {
                        }
                        else
                        if (normal.AngleBetweenInDegrees(rNormals[j]) > 120)
                        {
                            // Negative motion.  We flipped triangles (and do not want to).
                            bMoveSuccessful = false;
                            break;
                        }
                    }

                    if (bMoveSuccessful)
                        break;
                }

                // Add all the appropriate edges to the return array.
                pSurvivingVertex.GetPolyEdges(cPolyEdgesAroundVertex);
                for (int i = 0; i < cPolyEdgesAroundVertex.Size; i++)
                {
                    IwPolyEdge rPolyEdge = cPolyEdgesAroundVertex[i];
                    IwQuadricEdgeAttr pEdgeAttrJ = (IwQuadricEdgeAttr)rPolyEdge.FindAttribute(IwDecimateValues.IW_DA_VERTEX_EDGE);

                    if (pEdgeAttrJ != null)
                    {
                        rMovedEdges.Add(rPolyEdge);
                        rMovedEdgesAttrs.Add(pEdgeAttrJ);
                    }

                    IwPolyEdge pPolyEdgeRadial = rPolyEdge.Radial;

                    while (pPolyEdgeRadial != null)
                    {
                        IwQuadricEdgeAttr pEdgeAttrRadial = (IwQuadricEdgeAttr)pPolyEdgeRadial.FindAttribute(IwDecimateValues.IW_DA_VERTEX_EDGE);

                        if (pEdgeAttrRadial != null)
                        {
                            rMovedEdges.Add(pPolyEdgeRadial);
                            rMovedEdgesAttrs.Add(pEdgeAttrRadial);
                        }

                        pPolyEdgeRadial = pPolyEdgeRadial.Radial;
                        if (pPolyEdgeRadial == rPolyEdge)
                            break;
                    }
                }
            }

            isSuccessful = true;

            return IwStatus.Success;
        }

        void SetMaximumError(double maximumError) { m_maximumError = maximumError; }

        void SetMinFeatureAngle(double minFeatureAngle) { m_minFeatureAngle = minFeatureAngle; }

        void ValidateQuadric()
        {
            m_polyBrep.ValidatePointers(true);

            IwTArray<IwPolyEdge> cRetEdges = m_polyBrep.GetPolyEdges();

            // Loop thru all edges.
            for (int i = 0; i < cRetEdges.Size; i++)
            {
                // Check the edge.
                IwPolyEdge cEdgeRef = cRetEdges[i];
                if ((IwQuadricEdgeAttr)cEdgeRef.FindAttribute(IwDecimateValues.IW_DA_VERTEX_EDGE) == null)
                {
                    // Check the radial.
                    IwPolyEdge pRadialEdge = cEdgeRef.Radial;

                    if (pRadialEdge == null)
                    {
                        IwAssert.Fails();
                    }

                    if ((IwQuadricEdgeAttr)pRadialEdge.FindAttribute(IwDecimateValues.IW_DA_VERTEX_EDGE) == null)
                    {
                        IwAssert.Fails();
                    }
                }

                IwPolyVertex pPolyVertex = cEdgeRef.StartVertex;
                if ((IwQuadricVertexAttr)pPolyVertex.FindAttribute(IwDecimateValues.IW_DA_VERTEX_QUADRIC) == null)
                {
                    IwAssert.Fails();
                }
            }
        }
    }
}
