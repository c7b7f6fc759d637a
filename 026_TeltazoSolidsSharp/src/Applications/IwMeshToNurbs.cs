/*
 * Sets up, resets and tears down the converter, and supplies helpers that walk poly-mesh edges and
 * turn edge chains into curves. The constructor runs Initialize, which releases the previous mesh,
 * empties the per-edge and per-vertex attribute arrays, loads default tuning values, sizes the
 * parallel options and makes this object the static Instance. Dispose removes the Instance link
 * and releases owned data, while ReSet releases only the working attributes and the finer mesh.
 * GetConnectedEdgeSet grows a chain from one edge in both directions through the two connector
 * helpers, and MakeUniformCurveFromPolyEdges turns such a chain into a chord-length curve with a
 * normal at each point.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications;

// Construction and Initialization
public partial class IwMeshToNurbs
{
    /// <summary>
    /// Field initializers have already created the attribute arrays and the relation before this
    /// body runs, so the ReSet and Clear calls inside Initialize find non-null objects.
    /// </summary>
    internal IwMeshToNurbs()
    {
        Initialize();
    }

    private static IwMeshToNurbs instance = null;

    public override void Initialize()
    {
        // Only OrigMesh is released here; FinerPolyBrep and EdgePointMap are left as they are.
        if (OrigMesh != null)
        {
            OrigMesh.Dispose();
            OrigMesh = null;
        }

        m_polyEdgeAttributes.ReSet();
        m_polyVertexAttributes.ReSet();
        m_edgeuseToOrigPolyEdge.Clear();

        ShouldFixTangencies = true;
        FixedTangenciesRefinementLevel = 2;
        FixSecondarySurfaceTangencies = false;
        ShouldDoSewing = true;
        UsingQuadWrapMesh = false;
        CleanUpAngle = 60.0;
        MinBlendSectionCount = 4;
        KnotRemovalDivisor = 10000.0;
        QualitySquareMaxFaceAngle = 90.0;
        QualitySquareMaxSurfaceAngle = 65.0;
        QualitySquareMaxEdgeTurningAngle = 110.0;
        MinEdgeLengthToStartNewSquare = 4;
        LowPolyFaceCount = 500;
        GoodEnoughFaceCount = 20;
        QualityTolerance = 0.0;
        MaxEdgeAngleDeg = 30;
        MaxQuadExtensionAngleDeg = 30;
        AlwaysApproximateSurface = false;
        AlwaysApproximateEdges = false;
        EdgeApproximationVertexCount = 5;
        NumFaceExpansionRings = 8;
        // Overwritten further down by the 1.0e-6 assignment.
        ToleranceScaleFactor = 1.0e-5;
        TrimStepBack = 1.0e-4;
        BuildPhase = IwMTNBuildPhase.BuildSurfacesForFaces;
        KnotRemovalForHermite = false;
        MinFacesToFreezeQuadPatch = 1;
        MaxSubDTransitionEdgeRatio = 40.0;
        HighValenceVertexRemovalExpansionRings = 1;
        HighValenceVertexRemovalMinEdgeCount = 8;
        MaximumNumberThreads = 64;
        // Example: 8 processors give MaxDegreeOfParallelism 8, while 128 processors are capped at
        // 64.
        int numProc = Environment.ProcessorCount;
        numProc = Math.Min(numProc, MaximumNumberThreads);
        ParallelOptions = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = numProc };
        
        // Whatever object held Instance before, the combined effect of these lines is that
        // Instance now refers to this object.
        if (instance != null && !ReferenceEquals(instance, this))
        {
            instance = null;
        }
        instance = this;
        SmoothNormalField = false;
        SmoothSpikyNormalField = false;
        SkipSelfIntersectSurfaceTest = false;
        PointApproximationScaleFactor = 1.0e-5;
        PointPenaltyScale = 1.0e-5;
        ClusteringDistanceWeighting = zeroAngleDeg;
        CurvePenaltyScale = 10.0;
        MaxKnotSubdivisionLevel = 6;
        ToleranceScaleFactor = 1.0e-6;
        MaxCurveDeviation = 2.0;
        CheckPointAccuracyWhenCreateSurface = true;
        MaxSurfaceKnotSpacing = 1.7976931348623158e+307;
        SpecialPenaltyScale = zeroAngleDeg;
        AverageResultPathchAngle = 50d;
        SmoothNormalFieldFaceCollectNumber = 0;
        EdgeDetectionFaceAngle = 145.0;
        ShouldTriangulateInvalidQuads = false;
        ShouldSplitMeshAtHardEdges = false;
        // Base initialization runs only after every default above is in place.
        base.Initialize();

    }
    protected override void Dispose(bool disposing)
    {
        try
        {
            // Owned data is released only when the first call passes disposing true; after any
            // call IsDisposed is true, so later calls go straight to base disposal.
            if (IsDisposed != true)
            {
                if (disposing)
                {
                    // Leaves Instance alone when a newer object has registered since, so disposing
                    // an older object does not unregister it.
                    if (ReferenceEquals(instance, this))
                    {
                        instance = null;
                    }

                    if (m_polyEdgeAttributes != null)
                    {
                        m_polyEdgeAttributes.Dispose();
                        m_polyEdgeAttributes = null;
                    }

                    if (m_polyVertexAttributes != null)
                    {
                        m_polyVertexAttributes.Dispose();
                        m_polyVertexAttributes = null;
                    }

                    // Each point array is disposed before the map is cleared; the map itself stays
                    // allocated but empty.
                    if (EdgePointMap != null)
                    {
                        foreach (var item in EdgePointMap)
                        {
                            item.Value.Dispose();
                        }
                        EdgePointMap.Clear();
                    }

                    if (FinerPolyBrep != null)
                    {
                        FinerPolyBrep.Dispose();
                    }
                    FinerPolyBrep = null;
                }
            }
        }
        finally
        {
            // Base disposal runs even if releasing owned data throws, but in that case the
            // exception skips the IsDisposed assignment below.
            base.Dispose(disposing);
        }
        IsDisposed = true;
    }

    /// <summary>
    /// Empties the attribute arrays without freeing them and releases the finer mesh; OrigMesh, the
    /// edgeuse relation and all settings are kept.
    /// </summary>
    internal void ReSet()
    {
        if (m_polyEdgeAttributes != null)
        {
            m_polyEdgeAttributes.ReSet();
        }

        if (m_polyVertexAttributes != null)
        {
            m_polyVertexAttributes.ReSet();
        }

        if (FinerPolyBrep != null)
        {
            FinerPolyBrep.Dispose();
            FinerPolyBrep = null;
        }
    }

    /// <summary>
    /// Steps to the next edge of currentEdge's face, crosses into the adjacent face through that
    /// edge's radial, and returns the next edge there. GetConnectedEdgeSet uses the result to
    /// continue a chain past currentEdge's end vertex. It returns null when there is no radial, or
    /// when the step comes back to currentEdge or its radial.
    /// </summary>
    internal static IwPolyEdge GetCCWConnectorOnCurve(IwPolyEdge currentEdge)
    {
        IwPolyEdge radialEdge = currentEdge.CCWPolyEdge.Radial;
        if (radialEdge == null)
        {
            return null;
        }

        // radialEdge can be a manifold or non-manifold edge

        IwPolyEdge edgeToExamine = radialEdge.CCWPolyEdge;
        if (ReferenceEquals(edgeToExamine, currentEdge) || ReferenceEquals(edgeToExamine, currentEdge.Radial))
        {
            return null;
        }

        return edgeToExamine;
    }

    /// <summary>
    /// Mirrors GetCCWConnectorOnCurve with the previous edge of each face, and is used to extend a
    /// chain past currentEdge's start vertex; it also returns null when the radial edge is a
    /// lamina.
    /// </summary>
    internal static IwPolyEdge GetCWConnectorOnCurve(IwPolyEdge currentEdge)
    {
        IwPolyEdge radialEdge = currentEdge.CWPolyEdge.Radial;
        if (radialEdge == null || radialEdge.IsLamina())
        {
            return null;
        }

        // radialEdge can be a manifold or non-manifold edge

        IwPolyEdge edgeToExamine = radialEdge.CWPolyEdge;
        if (ReferenceEquals(edgeToExamine, currentEdge) || ReferenceEquals(edgeToExamine, currentEdge.Radial))
        {
            return null;
        }

        return edgeToExamine;
    }

    /// <summary>
    /// Overwrites connectedEdgeList with a chain that contains edgeToStart. Only edges found in
    /// markedObjects may join, and every vertex reached must supply attributes through Attr().
    /// cornerVertices and vertex valence decide where the chain ends.
    /// </summary>
    internal virtual void GetConnectedEdgeSet(IwPolyEdge edgeToStart, bool backwardTraverseOnly, HashSet<object> markedObjects,
        HashSet<IwPolyVertex> cornerVertices, IwTArray<IwPolyEdge> connectedEdgeList)
    {
        connectedEdgeList.ReSet();
        connectedEdgeList.Add(edgeToStart);

        // done is never set to true, so both walks leave their loops only through break or return.
        bool done = false;

        // When backwardTraverseOnly is true, the chain grows only before edgeToStart.
        if (!backwardTraverseOnly)
        {
            // get connected edges in the direction of CCWPolyEdge

            while (!done)
            {
                IwPolyEdge lastEdge = connectedEdgeList.LastElement;

                // The chain passes through valence-4 vertices, valence-3 T-vertices and vertices
                // of valence below 3. It stops at other valence-3 vertices, above valence 4, and
                // at listed corners; for example, an end vertex of valence 5 ends the forward walk
                // at once.
                if ((lastEdge.EndVertex.Attr().valence == 3 && !lastEdge.EndVertex.Attr().isTVertex) || lastEdge.EndVertex.Attr().valence > 4
                                                                                           || cornerVertices.Contains(lastEdge.EndVertex))
                {
                    break;
                }

                IwPolyEdge edgeToAdd = GetCCWConnectorOnCurve(lastEdge);

                if (edgeToAdd == null || !markedObjects.Contains(edgeToAdd))
                {
                    break;
                }

                // Meeting edgeToStart again means the chain is a closed loop, so the method
                // returns without the backward pass and the list holds each loop edge once.
                if (ReferenceEquals(edgeToAdd, edgeToStart))
                {
                    return;
                }

                if (edgeToAdd.PolyFace == null
                    || ReferenceEquals(edgeToAdd.PolyFace, connectedEdgeList.LastElement.PolyFace))
                {
                    break;
                }
                connectedEdgeList.Add(edgeToAdd);
            }
        }

        // get connected edges in the direction of CWPolyEdge

        while (!done)
        {
            IwPolyEdge firstEdge = connectedEdgeList.FirstElement;

            if ((firstEdge.StartVertex.Attr().valence == 3 && !firstEdge.StartVertex.Attr().isTVertex) || firstEdge.StartVertex.Attr().valence > 4
                                                                                             || cornerVertices.Contains(firstEdge.StartVertex))
            {
                return;
            }

            IwPolyEdge edgeCW = GetCWConnectorOnCurve(firstEdge);

            if (edgeCW == null || !markedObjects.Contains(edgeCW) || ReferenceEquals(edgeCW, connectedEdgeList.FirstElement)
                || edgeCW.PolyFace == null || ReferenceEquals(edgeCW.PolyFace, connectedEdgeList.FirstElement.PolyFace))
            {
                return;
            }

            if (ReferenceEquals(edgeCW, edgeToStart))
            {
                return;
            }
            // Prepending keeps the list ordered from the chain's first edge to its last.
            connectedEdgeList.InsertAt(0, edgeCW);
        }
    }

    /// <summary>
    /// Adds up the normal of the face of every edge starting at vert, without weighting, then
    /// unitizes the sum. Example: face normals (0,0,1) and (1,0,0) sum to (1,0,1), which becomes
    /// about (0.707,0,0.707).
    /// </summary>
    internal static IwVector3d ComputeAverageNormalAtVertex(IwPolyVertex vert)
    {
        IwTArray<IwPolyEdge> edges = new();
        vert.GetStartingPolyEdges(edges);
        IwVector3d normal = new(0.0, 0.0, 0.0);
        foreach (IwPolyEdge edge in edges)
            {
            IwVector3d edgeNormal = edge.PolyFace.GetNormal();
            normal += edgeNormal;
        }
        normal.Unitize();
        return normal;
    }

    /// <summary>
    /// origPolyEdges must not be empty, because LastElement is read. n edges give n+1 points and
    /// n+1 normals; for example, 3 edges yield 4 of each.
    /// </summary>
    internal IwCurve MakeUniformCurveFromPolyEdges(IwTArray<IwPolyEdge> origPolyEdges, bool reverseOrientation,
        bool makeOffsetAlso, out IwBSplineCurve offsetCurve)
    {
        offsetCurve = null;
        IwTArray<IwVector3d> netPoints = new();
        IwTArray<IwVector3d> tmpNormals = new();

        foreach (IwPolyEdge polyEdge in origPolyEdges)
        {
            netPoints.Add(polyEdge.StartPoint);
            // A normal stored in the edge's auxiliary data takes precedence over the averaged
            // vertex normal.
            if (polyEdge.AuxillaryEdgeData is IwPolyVertAuxData tmpData)
            {
                tmpNormals.Add(tmpData.m_vNormal);
            }
            else
            {
                tmpNormals.Add(ComputeAverageNormalAtVertex(polyEdge.StartVertex));
            }
        }

        netPoints.Add(origPolyEdges.LastElement.EndPoint);

        // The list has no edge that starts at the final end vertex, so the stored normal is read
        // from the edge that follows the last edge in its face.
        if (origPolyEdges.LastElement.CCWPolyEdge.AuxillaryEdgeData is IwPolyVertAuxData tmpData2)
        {
            tmpNormals.Add(tmpData2.m_vNormal);
        }
        else
        {
            tmpNormals.Add(ComputeAverageNormalAtVertex(origPolyEdges.LastElement.EndVertex));
        }
        // Points are parameterized by chord length; a null result from the builder is returned as
        // null.
        IwBSplineCurve curveParam = MakeCurveFromPolyEdgesPointsNormals(origPolyEdges, netPoints, tmpNormals,
            IwCurveParameterizationType.ChordLength, makeOffsetAlso, out offsetCurve);
        if (curveParam == null)
        {
            return null;
        }

        // The curve and, when it was requested, the offset curve are reversed together so both
        // keep the same direction.
        if (reverseOrientation)
        {
            curveParam.ReverseParameterization();
            if (makeOffsetAlso)
            {
                offsetCurve.ReverseParameterization();
            }
        }

        return curveParam;
    }
}
