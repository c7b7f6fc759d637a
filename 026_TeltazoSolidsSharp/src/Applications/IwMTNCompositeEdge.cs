/*
 * Represents one composite edge of a mesh-to-NURBS conversion: an ordered chain of polygon
 * half-edges, each carrying this object as an attribute, plus the curves fitted to that chain.
 * Topology is read through each half-edge's Radial and its CW and CCW face-loop neighbours, and
 * through the owning IwMeshToNurbs, which maps polygon faces to composite faces and supplies
 * tolerances and curve builders. Predicates test whether removing the edge keeps four-sided
 * composite faces, and a cross-curvature score ranks candidates for the ascending sorts. Curve
 * builders fill Curve, OffsetCurve, TangentSurface and UVCurveOfTanSurf, which the blend-section
 * builders and ZipToCurve read, so edges must be added and curves built first.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// The PersistedField numbers on this class run from 1 to 17 with none repeated, and the contract
/// key carries version 1; a new persisted member needs a number not already taken here.
/// </summary>
[Serializable]
[PersistedContract("psiw.solidsharp.applications.iwmtncompositeedge", 1)]
internal class IwMTNCompositeEdge : IwAttribute
{
    /// <summary>
    /// Attribute type code handed to the IwAttribute base constructor together with the Reference
    /// behaviour, so every instance carries the same code.
    /// </summary>
    internal const int IW_AI_MTN_COMPOSITE_EDGE = 10002;

    /// <summary>
    /// Owning converter; nearly every topology or fitting step reaches through it for tolerances,
    /// the face-to-composite-face map and the spline builders, so it must be set, as the
    /// constructor does, before any method here runs.
    /// </summary>
    [field: PersistedField(1)] internal IwMeshToNurbs MeshToNurbs { get; set; }
    [field: PersistedField(2)] internal IwCompositeEdgeType EdgeType { get; set; }
    [field: PersistedField(3)] internal IwMTNEdgeShapeType ShapeType { get; set; }
    /// <summary>
    /// Ordered chain of half-edges covered by this composite edge: index 0 supplies the start point
    /// and vertex, LastElement the end, and the builders read consecutive entries as running from
    /// one end to the other. Change it through AddPolyEdgeToStart, AddPolyEdgeToEnd or
    /// RemovePolyEdge so that each edge's attribute stays in step with the list.
    /// </summary>
    [PersistedField(4)] internal IwTArray<IwPolyEdge> m_edgeList = new IwTArray<IwPolyEdge>();
    [PersistedField(5)] IwCurve m_curve;

    /// <summary>
    /// Main 3D fit of the chain; IsLinear, ZipToCurve, the drawing code and the blend-section
    /// builders read it, and several of them cast it to IwBSplineCurve.
    /// </summary>
    internal IwCurve Curve
    {
        get { return m_curve; }
        set { m_curve = value; }
    }

    /// <summary>
    /// Companion curve produced together with Curve by MakeCurveFromPolyEdgesPointsNormals when
    /// offsets are requested; BuildCurve trims it with the same interval as Curve, and
    /// CreateBlendSectionUsingOffset builds a ruled surface between the two.
    /// </summary>
    [field: PersistedField(6)] internal IwCurve OffsetCurve { get; set; }
    /// <summary>
    /// TangentSurface and UVCurveOfTanSurf form a pair: the UV curve lives in the parameter space
    /// of TangentSurface, and EvaluateNormalFromTangentSurface reads its x and y as u and v. Both
    /// ComputeCurveOnCompositeEdge methods set them from the same surface they fit on.
    /// </summary>
    [field: PersistedField(7)] internal IwSurface TangentSurface { get; set; }
    [field: PersistedField(8)] internal IwCurve UVCurveOfTanSurf { get; set; }

    [field: PersistedField(9)] internal bool IsSilhouette { get; set; }
    /// <summary>
    /// Score written by ComputeCrossCurvatureChangeOfCompositeEdge; it stays at a very large value
    /// for edges that fail that method's checks, so ascending sorts with
    /// GetSortByCrossCurvatureChange place those edges last.
    /// </summary>
    [field: PersistedField(10)] internal double CrossCurvatureChange { get; set; }
    [field: PersistedField(11)] internal bool IsCanidateForMoreGrowth { get; set; }

    [field: PersistedField(12)] internal double EdgeTurningAngleDeg { get; set; }
    /// <summary>
    /// Parallel projection of Curve onto the plane at the middle of a composite face's
    /// ProjectionSurface, set by CreateProjectedCurve.
    /// </summary>
    [field: PersistedField(13)] internal IwCurve ProjectedCurve { get; set; }
    [field: PersistedField(14)] internal bool UseEndTangents { get; set; }

    [field: PersistedField(15)] internal int NumInteriorPoints { get; set; }

    /// <summary>
    /// Mesh edges of the path found by FindMinimalDistPath, exposed as ReTopoEdges; DropPoint
    /// searches them when dropOnorigMeshEdges is false, and
    /// ComputeCurveOnCompositeEdgeByMinimalPath fits through their points when they pass its
    /// checks.
    /// </summary>
    [PersistedField(16)] internal IwTArray<IwPolyEdge> minimalPathEdges = new IwTArray<IwPolyEdge>();

    internal IwTArray<IwPolyEdge> ReTopoEdges
    {
        get { return minimalPathEdges; }
    }

    /// <summary>
    /// Shared across all instances: each construction increments it and copies the new value into
    /// m_debugCount, so the first instance created gets 1, the second 2, and so on; ToString prints
    /// that number.
    /// </summary>
    internal static int s_lEdgeCount;
    [PersistedField(17)] internal int m_debugCount;

    /// <summary>
    /// Creates an empty composite edge bound to the converter; edges come afterwards through
    /// AddPolyEdgeToStart or AddPolyEdgeToEnd, which also attach this attribute to each edge.
    /// </summary>
    internal IwMTNCompositeEdge(IwMeshToNurbs meshToNurbs)
        : base(IW_AI_MTN_COMPOSITE_EDGE, IwAttributeBehaviorType.Reference)
    {
        s_lEdgeCount++;
        m_debugCount = s_lEdgeCount;

        MeshToNurbs = meshToNurbs;
    }

    /// <summary>
    /// Releases Curve, OffsetCurve, TangentSurface and UVCurveOfTanSurf when present, then both
    /// edge arrays, and only then the base; all of it happens inside the disposing branch, and the
    /// IsDisposed check skips the work for an object already marked disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                if (this.m_curve != null)
                {
                    this.m_curve.Dispose();
                }

                if (this.OffsetCurve != null)
                {
                    this.OffsetCurve.Dispose();
                }

                if (this.TangentSurface != null)
                {
                    this.TangentSurface.Dispose();
                }

                if (this.UVCurveOfTanSurf != null)
                {
                    this.UVCurveOfTanSurf.Dispose();
                }

                this.m_edgeList.Dispose();

                this.minimalPathEdges.Dispose();

                base.Dispose(disposing);
            }
        }
    }

    internal void BuildReTopoEdges()
    {
        double quadSize = this.MeshToNurbs.QuadSize;
    }

    /// <summary>
    /// On an empty chain IwAssert.Fails runs before m_edgeList[0] is read; GetStartPolyVertex,
    /// IsClosed, the curve builders and ToString all rely on the chain holding at least one edge.
    /// </summary>
    internal IwPolyEdge GetFirstPolyEdge()
    {
        if (m_edgeList.Size == 0)
        {
            IwAssert.Fails();
        }

        return m_edgeList[0];
    }

    internal IwVector3d GetStartPoint()
    {
        if (m_edgeList.Size == 0)
        {
            IwAssert.Fails();
        }

        return m_edgeList[0].StartPoint;
    }

    /// <summary>
    /// End point of the chain comes from the last edge, while GetStartPoint uses the first; for a
    /// one-edge chain the two methods return that edge's two endpoints.
    /// </summary>
    internal IwVector3d GetEndPoint()
    {
        if (m_edgeList.Size == 0)
        {
            IwAssert.Fails();
        }

        return m_edgeList.LastElement.EndPoint;
    }

    /// <summary>
    /// Start vertex of the first edge, the counterpart of GetEndPolyVertex, which reads the end
    /// vertex of the last edge.
    /// </summary>
    internal IwPolyVertex GetStartPolyVertex()
    {
        IwPolyEdge pe = GetFirstPolyEdge();
        if (pe == null)
        {
            IwAssert.Fails();
        }

        return pe.StartVertex;
    }

    internal IwPolyVertex GetEndPolyVertex()
    {
        IwPolyEdge pe = GetLastPolyEdge();
        if (pe == null)
        {
            IwAssert.Fails();
        }

        return pe.EndVertex;
    }

    internal IwPolyEdge GetLastPolyEdge()
    {
        if (m_edgeList.Size == 0)
        {
            IwAssert.Fails();
        }

        return m_edgeList.LastElement;
    }

    internal int GetMyPolyEdgeCount()
    {
        return m_edgeList.Size;
    }

    /// <summary>
    /// The caller's array is cleared first and then filled, so its earlier contents are lost;
    /// TraceCompositeEdge and others reuse one array across calls on the strength of that reset.
    /// </summary>
    internal void GetMyPolyEdges(IwTArray<IwPolyEdge> polyEdges)
    {
        polyEdges.ReSet();
        polyEdges.Append(this.m_edgeList);
    }

    /// <summary>
    /// Unlike GetMyPolyEdges, returns a newly created array built from m_edgeList instead of
    /// filling one supplied by the caller.
    /// </summary>
    internal IwTArray<IwPolyEdge> GetPolyEdges()
    {
        return new IwTArray<IwPolyEdge>(m_edgeList);
    }

    /// <summary>
    /// Maps a normalized parameter along the edge to the surface normal beneath it: the UV curve is
    /// evaluated, its x and y become (u, v) on TangentSurface, and the normal there is returned.
    /// Both members must already be set, as the ComputeCurveOnCompositeEdge methods and
    /// CreateBlendSectionFromBestSurface do.
    /// </summary>
    internal IwVector3d EvaluateNormalFromTangentSurface(double normalizedParameter)
    {
        IwVector3d rPt;
        UVCurveOfTanSurf.EvaluatePointNormalized(normalizedParameter, out rPt);
        IwVector3d rNormal;
        IwVector2d rv2 = new IwVector2d(rPt.x, rPt.y);
        TangentSurface.EvaluateNormal(rv2, true, true, out rNormal);

        return rNormal;
    }

    /// <summary>
    /// Surface normal at the chain's start, read from the startVertexNormal stored on the first
    /// edge's attribute.
    /// </summary>
    internal IwVector3d GetStartSurfNormal()
    {
        IwPolyEdge pe1 = GetFirstPolyEdge();
        return pe1.Attr().startVertexNormal;
    }

    /// <summary>
    /// The last edge only stores a normal for its own start, so the end normal is taken from an
    /// edge that starts at the chain's end vertex: the radial of the last edge, or, when no radial
    /// exists, the next edge CCW in the same face loop.
    /// </summary>
    internal IwVector3d GetEndSurfNormal()
    {
        IwPolyEdge pe2 = GetLastPolyEdge();
        IwPolyEdge pe3 = pe2.Radial;
        if (pe3 == null)
        {
            pe3 = pe2.CCWPolyEdge;
        }

        return pe3.Attr().startVertexNormal;
    }

    /// <summary>
    /// Collects the composite faces on the far side of the chain: for each edge whose radial lies
    /// in a different polygon face, the converter maps that face to its composite face. The output
    /// array is cleared first, edges without a radial are skipped, and AddUnique keeps one entry
    /// per composite face.
    /// </summary>
    internal void GetAdjacentCompositeFaces(IwTArray<IwMTNCompositeFace> compFaces)
    {
        compFaces.ReSet();

        IwTArray<IwPolyEdge> pes = new IwTArray<IwPolyEdge>();

        GetMyPolyEdges(pes);

        IwMTNCompositeFace lastCompFace = null;
        foreach (IwPolyEdge pe in pes)
        {
            IwPolyEdge radial = pe.Radial;
            if (radial != null)
            {
                IwPolyFace radialFace = radial.PolyFace;

                if (radialFace != pe.PolyFace)
                {
                    IwMTNCompositeFace compFace3 = MeshToNurbs.GetCompositeFaceOfFace(radialFace);
                    if (compFace3 != lastCompFace)
                    {
                        compFaces.AddUnique(compFace3);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Deleting the referenced object triggers no clean-up here; the edge list and curves are left
    /// as they are.
    /// </summary>
    public override void Destruction(IwAObject objectToBeDeleted)
    {
    }

    /// <summary>
    /// Arithmetic mean of the radiusOfCurvature stored on each edge's attribute; radii 2, 4 and 6
    /// give 4. An empty chain gives 0.0 / 0, which is NaN.
    /// </summary>
    internal double ComputeAverageRadiusOfCurvature()
    {
        IwTArray<IwPolyEdge> pes = new IwTArray<IwPolyEdge>();
        double average = 0.0;
        GetMyPolyEdges(pes);
        foreach (IwPolyEdge pe in pes)
        {
            average += pe.Attr().radiusOfCurvature;
        }

        return average / pes.Size;
    }

    /// <summary>
    /// True as soon as one original edge is marked non-smooth; an empty chain returns false.
    /// IsSmooth below returns the exact opposite.
    /// </summary>
    internal bool HasNonSmoothEdge()
    {
        IwTArray<IwPolyEdge> pes1 = new IwTArray<IwPolyEdge>();
        GetOriginalPolyEdges(pes1);
        foreach (IwPolyEdge pe in pes1)
        {
            if (!pe.Attr().IsSmooth)
            {
                return true;
            }
        }

        return false;
    }

    internal void IncreaseAccuracyAndRecomputeCurve()
    {
        UseEndTangents = true;

        if (NumInteriorPoints == 0)
        {
            NumInteriorPoints = 3;
        }

        if (NumInteriorPoints == 3)
        {
            NumInteriorPoints = 5;
        }

        if (NumInteriorPoints == 5)
        {
            NumInteriorPoints = 10;
        }

        if (NumInteriorPoints == 10)
        {
            NumInteriorPoints = 1000;
        }

        // Both curves are disposed and cleared so the next build finds Curve null and fits again;
        // both must be non-null on entry, since each is disposed directly.
        Curve.Dispose();
        Curve = null;
        UVCurveOfTanSurf.Dispose();
        UVCurveOfTanSurf = null;
    }

    internal bool IsSmooth()
    {
        IwTArray<IwPolyEdge> pes1 = new IwTArray<IwPolyEdge>();
        GetOriginalPolyEdges(pes1);
        foreach (IwPolyEdge pe in pes1)
        {
            if (!pe.Attr().IsSmooth)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Closed means the first edge's start vertex is the same object as the last edge's end vertex;
    /// two distinct vertices at equal coordinates do not count.
    /// </summary>
    internal bool IsClosed()
    {
        IwPolyEdge pe1 = GetFirstPolyEdge();
        IwPolyEdge pe2 = GetLastPolyEdge();
        if (pe1.StartVertex == pe2.EndVertex)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The tolerance scales with the curve's approximate length: a length of 50 gives a test
    /// tolerance of 5e-11. Curve must be set.
    /// </summary>
    internal bool IsLinear()
    {
        double dtol = 1e-12 * Curve.ApproximateLength(10);

        if (Curve.IsLine(10, dtol, out var _, out var _))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Needs a radial at both ends, then compares only the material of the first edge's face with
    /// that of its radial's face; materials that differ only further along the chain still give
    /// false.
    /// </summary>
    internal bool IsCompositeEdgeBetweenFacesOfDifferentMaterials()
    {
        IwPolyEdge pe1 = GetFirstPolyEdge().Radial;
        IwPolyEdge pe2 = GetLastPolyEdge().Radial;
        if (pe1 == null || pe2 == null)
        {
            return false;
        }

        if (GetFirstPolyEdge().PolyFace.MaterialID != pe1.PolyFace.MaterialID)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when the radials at both ends belong to one and the same other composite edge and that
    /// edge holds as many poly edges as this one, so the chain is matched on the neighbouring side.
    /// A missing radial at either end, or a radial without a composite edge, gives false.
    /// </summary>
    internal bool IsCompositeEdgeBoundaryBetweenTwoFaces()
    {
        IwPolyEdge pe1 = GetFirstPolyEdge().Radial;
        IwPolyEdge pe2 = GetLastPolyEdge().Radial;
        if (pe1 == null || pe2 == null)
        {
            return false;
        }

        IwMTNCompositeEdge ce1 = pe1.GetMTNCompositeEdge();
        IwMTNCompositeEdge ce2 = pe2.GetMTNCompositeEdge();
        if (ce1 == null || ce2 == null || ce1 != ce2)
        {
            return false;
        }

        if (ce1.GetMyPolyEdgeCount() != GetMyPolyEdgeCount())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Tests whether removing this edge still leaves a four-sided patch: both composite faces
    /// beside it must have exactly four composite edges, the matching edge of the original input
    /// brep must not be a SubD crease, the turning angle at both ends must stay within
    /// MaxEdgeAngleDeg, and both end vertices must pass the valence rule below. The first failed
    /// test returns false.
    /// </summary>
    internal bool WouldDeletingProduceSquareCompositeFace()
    {
        if (GetMyPolyEdgeCount() == 0)
        {
            return false;
        }

        IwPolyEdge pe = GetFirstPolyEdge();
        IwPolyEdge radial = pe.Radial;
        if (radial == null)
        {
            return false;
        }

        IwMTNCompositeFace cf1 = MeshToNurbs.GetCompositeFaceOfFace(pe.PolyFace);
        IwMTNCompositeFace cf2 = MeshToNurbs.GetCompositeFaceOfFace(radial.PolyFace);
        if (cf1.CompositeEdges == null || cf1.CompositeEdges.Size != 4)
        {
            return false;
        }

        if (cf2.CompositeEdges == null || cf2.CompositeEdges.Size != 4)
        {
            return false;
        }

        // The edge's UniqueId is looked up in the original input brep so the crease test runs on
        // that brep's edge rather than on pe itself.
        int id = pe.UniqueId;
        IwPolyEdge ids = MeshToNurbs.OriginalInputPolyBrep.IDMappersGetPolyEdge(id);
        if (ids != null && ids.IsSubDCrease(out var _))
        {
            return false;
        }

        // The start angle is measured at pe's start vertex; the end angle uses the last edge's
        // radial, whose start vertex is the chain's end.
        if (GetAngleIfDeleteEdge(pe) > MeshToNurbs.MaxEdgeAngleDeg)
        {
            return false;
        }

        IwPolyEdge lastRadial = GetLastPolyEdge().Radial;
        if (lastRadial == null || GetAngleIfDeleteEdge(lastRadial) > MeshToNurbs.MaxEdgeAngleDeg)
        {
            return false;
        }

        // Accepted end vertices: non-lamina with valence 4, or lamina with valence 2. Traced: an
        // interior valence 3 fails the first branch; a lamina valence 4 reaches the else branch
        // and fails because 4 differs from 2; a lamina valence 2 passes. A vertex with
        // NonValence4BitFlag set fails before its valence is read.
        IwPolyVertex pv1 = pe.StartVertex;
        if (pv1.TestFlag(ListNodeBitFlags.NonValence4BitFlag))
        {
            return false;
        }

        if (pv1.Attr().valence != 4)
        {
            if (!pv1.IsLaminaVertex())
            {
                return false;
            }

            if (pv1.Attr().valence != 2)
            {
                return false;
            }
        }
        else
        {
            if (pv1.IsLaminaVertex() && pv1.Attr().valence != 2)
            {
                return false;
            }
        }

        // The same valence rule is applied to the end vertex of the last edge.
        IwPolyVertex pv2 = GetLastPolyEdge().EndVertex;
        if (pv2.TestFlag(ListNodeBitFlags.NonValence4BitFlag))
        {
            return false;
        }

        if (pv2.Attr().valence != 4)
        {
            if (!pv2.IsLaminaVertex())
            {
                return false;
            }

            if (pv2.Attr().valence != 2)
            {
                return false;
            }
        }
        else
        {
            if (pv2.IsLaminaVertex() && pv2.Attr().valence != 2)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Scores how much curvature changes across this edge. This edge and its radial partner both
    /// start at a very large value, which stays for extruded composite faces on either side, a
    /// partner that is not a full match, or a removal that would not give a square face. Otherwise
    /// the score sums |1/r1 - 1/r2| over two pairs of side edges: this edge's CCW neighbour against
    /// the partner's CW neighbour, and this edge's CW neighbour against the partner's CCW
    /// neighbour.
    /// </summary>
    internal void ComputeCrossCurvatureChangeOfCompositeEdge()
    {
        CrossCurvatureChange = 1.7976931348623158e+307;

        IwMTNCompositeEdge otherCEOfCurve = GetRadialCompositeEdge();
        if (otherCEOfCurve == null)
        {
            return;
        }

        // The partner is reset here as well, so every early return leaves both sides at the same
        // large value.
        otherCEOfCurve.CrossCurvatureChange = 1.7976931348623158e+307;

        IwPolyEdge pe1Check = GetFirstPolyEdge();
        if (pe1Check == null || MeshToNurbs.GetCompositeFaceOfFace(pe1Check.PolyFace).ShapeType == IwMTNFaceShapeType.Extrude)
        {
            return;
        }

        IwPolyEdge pe2Check = otherCEOfCurve.GetFirstPolyEdge();
        if (pe2Check == null || MeshToNurbs.GetCompositeFaceOfFace(pe2Check.PolyFace).ShapeType == IwMTNFaceShapeType.Extrude)
        {
            return;
        }

        if (!IsCompositeEdgeBoundaryBetweenTwoFaces())
        {
            return;
        }

        if (!WouldDeletingProduceSquareCompositeFace())
        {
            return;
        }

        double ChangeInCurvature = 0.0;
        IwMTNCompositeEdge ce1CCW = GetCCWCompositeEdge();
        IwMTNCompositeEdge ce2CW = otherCEOfCurve.GetCWCompositeEdge();
        // Worked example: average radii 2 and 4 give |0.5 - 0.25| = 0.25 for this pair. A zero
        // average radius turns its reciprocal into infinity, and an empty neighbour chain gives
        // NaN.
        if (ce1CCW != null && ce2CW != null)
        {
            double r1 = 1 / ce1CCW.ComputeAverageRadiusOfCurvature();
            double r2 = 1 / ce2CW.ComputeAverageRadiusOfCurvature();
            ChangeInCurvature += Math.Abs(r1 - r2);
        }

        IwMTNCompositeEdge ce1CW = GetCWCompositeEdge();
        IwMTNCompositeEdge ce2CCW = otherCEOfCurve.GetCCWCompositeEdge();
        if (ce1CW != null && ce2CCW != null)
        {
            double r1 = 1 / (GetCWCompositeEdge().ComputeAverageRadiusOfCurvature());
            double r2 = 1 / (otherCEOfCurve.GetCCWCompositeEdge().ComputeAverageRadiusOfCurvature());
            ChangeInCurvature += Math.Abs(r1 - r2);
        }

        // Both sides receive the same value, so either edge of the pair carries the score.
        CrossCurvatureChange = ChangeInCurvature;
        otherCEOfCurve.CrossCurvatureChange = ChangeInCurvature;
    }

    /// <summary>
    /// Checks that otherCE runs along exactly the same mesh edges in the opposite direction. Counts
    /// must match, otherCE must start at the radial of this chain's last edge and end at the radial
    /// of its first, and after reversing otherCE's list each position must hold the radial of this
    /// chain's edge at that position. Example: this [a, b, c] and other [c', b', a'] reverse to
    /// [a', b', c'], which matches edge by edge.
    /// </summary>
    internal bool AreCoveringSameorigEdges(IwMTNCompositeEdge otherCE)
    {
        if (otherCE.GetMyPolyEdgeCount() != GetMyPolyEdgeCount())
        {
            return false;
        }

        if (otherCE.GetFirstPolyEdge() != GetLastPolyEdge().Radial)
        {
            return false;
        }

        if (otherCE.GetLastPolyEdge() != GetFirstPolyEdge().Radial)
        {
            return false;
        }

        IwTArray<IwPolyEdge> thisOrigEdges = new IwTArray<IwPolyEdge>();
        GetMyPolyEdges(thisOrigEdges);
        IwTArray<IwPolyEdge> otherOrigEdges = new IwTArray<IwPolyEdge>();
        otherCE.GetMyPolyEdges(otherOrigEdges);
        otherOrigEdges.ReverseArray();
        int i = 0;
        foreach (IwPolyEdge pe in thisOrigEdges)
        {
            IwPolyEdge apEdge = otherOrigEdges[i++];
            IwPolyEdge pe2 = pe;
            if (apEdge != pe2.Radial)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the composite edge on the radial of the first edge without checking that it covers
    /// the same edges; GetRadialCompositeEdge adds that check. Null when the chain is empty, the
    /// first edge has no radial, or that radial has no composite edge.
    /// </summary>
    internal IwMTNCompositeEdge GetRadialCompositeEdgeSimple()
    {
        if (GetMyPolyEdgeCount() == 0)
        {
            return null;
        }

        IwPolyEdge pe = GetFirstPolyEdge().Radial;
        if (pe == null)
        {
            return null;
        }

        IwPolyEdge r = pe;
        if (r == null)
        {
            return null;
        }

        IwMTNCompositeEdge otherCE = r.GetMTNCompositeEdge();
        if (otherCE == null)
        {
            return null;
        }

        return otherCE;
    }

    /// <summary>
    /// Like GetRadialCompositeEdgeSimple, but also returns null unless AreCoveringSameorigEdges
    /// confirms the partner matches edge for edge.
    /// </summary>
    internal IwMTNCompositeEdge GetRadialCompositeEdge()
    {
        if (GetMyPolyEdgeCount() == 0)
        {
            return null;
        }

        IwPolyEdge pe = GetFirstPolyEdge().Radial;
        if (pe == null)
        {
            return null;
        }

        IwPolyEdge r = pe;
        if (r == null)
        {
            return null;
        }

        IwMTNCompositeEdge otherCE = r.GetMTNCompositeEdge();
        if (otherCE == null)
        {
            return null;
        }

        if (!AreCoveringSameorigEdges(otherCE))
        {
            return null;
        }

        return otherCE;
    }

    /// <summary>
    /// Composite edge that continues from the chain's end in the same face loop, found through the
    /// CCW neighbour of the last edge; null for an empty chain or when that neighbour has no
    /// composite edge.
    /// </summary>
    internal IwMTNCompositeEdge GetCCWCompositeEdge()
    {
        IwMTNCompositeEdge otherCE = null;
        if (GetMyPolyEdgeCount() == 0)
        {
            return otherCE;
        }

        otherCE = GetLastPolyEdge().CCWPolyEdge.GetMTNCompositeEdge();

        return otherCE;
    }

    /// <summary>
    /// Counterpart of GetCCWCompositeEdge at the chain's start, found through the CW neighbour of
    /// the first edge.
    /// </summary>
    internal IwMTNCompositeEdge GetCWCompositeEdge()
    {
        IwMTNCompositeEdge otherCE = null;
        if (GetMyPolyEdgeCount() == 0)
        {
            return otherCE;
        }

        otherCE = GetFirstPolyEdge().CWPolyEdge.GetMTNCompositeEdge();
        return otherCE;
    }

    /// <summary>
    /// Composite face on this edge's own side, taken from the polygon face of the first edge; null
    /// for an empty chain.
    /// </summary>
    internal IwMTNCompositeFace GetCompositeFace()
    {
        IwMTNCompositeFace cf = null;
        if (GetMyPolyEdgeCount() == 0)
        {
            return cf;
        }

        IwPolyFace pf = GetFirstPolyEdge().PolyFace;
        cf = MeshToNurbs.GetCompositeFaceOfFace(pf);

        return cf;
    }

    /// <summary>
    /// Each call also writes its partner's score, so a later call on the partner can overwrite what
    /// an earlier call stored; the last write for each pair stands.
    /// </summary>
    internal static void ComputeCrossCurvatureChangeOfCompositeEdges(IwTArray<IwMTNCompositeEdge> compositeEdges)
    {
        foreach (IwMTNCompositeEdge compEdge in compositeEdges)
        {
            compEdge.ComputeCrossCurvatureChangeOfCompositeEdge();
        }
    }

    /// <summary>
    /// Measures, in degrees, the angle between the CCWVector of two edges at polyEdge's start
    /// vertex from either adjacent face: polyEdge's CW neighbour, which ends there, and the CCW
    /// neighbour of its radial, which starts there. A value near 0 means the two vectors point the
    /// same way.
    /// </summary>
    internal static double GetAngleIfDeleteEdge(IwPolyEdge polyEdge)
    {
        IwPolyEdge cw = polyEdge.CWPolyEdge;
        IwPolyEdge radial = polyEdge.Radial;
        if (radial != null)
        {
            IwPolyEdge ccwOfRadial = radial.CCWPolyEdge;
            IwVector3d v1 = cw.CCWVector;
            IwVector3d v2 = ccwOfRadial.CCWVector;

            return v1.AngleBetweenInDegrees(v2);
        }

        return 2.0 * Math.PI;
    }

    /// <summary>
    /// Decides whether removing this edge keeps a square boundary. Every edge must be smooth and
    /// have a radial whose face has exactly four edges, interior vertices need valence 4, turning
    /// angles along the chain and at both ends must stay within MaxEdgeAngleDeg, and both end
    /// corner angles must stay below 180 minus MaxQuadExtensionAngleDeg. skipValenceTest waives
    /// only the two end-vertex valence checks. The chain must not be empty, since its first entry
    /// is read after the loop.
    /// </summary>
    internal bool WouldDeletingKeepSquareBoundary(bool skipValenceTest)
    {
        if (!IsSmooth())
        {
            return false;
        }

        IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> collectionOfOrigEdges = new IwTArray<IwPolyEdge>();
        GetMyPolyEdges(collectionOfOrigEdges);
        // Index 0 is skipped for the valence and angle tests inside the loop; the chain's start
        // vertex is handled after the loop, where skipValenceTest can waive its valence check.
        for (int i = 0; i < collectionOfOrigEdges.Size; i++)
        {
            IwPolyEdge pe = collectionOfOrigEdges[i];
            if (pe.Radial == null)
            {
                return false;
            }

            if (i > 0 && pe.StartVertex.Attr().valence != 4)
            {
                return false;
            }

            pe.Radial.PolyFace.GetPolyEdges(polyEdges);
            if (polyEdges.Size != 4)
            {
                return false;
            }

            if (i > 0 && GetAngleIfDeleteEdge(collectionOfOrigEdges[i - 1].Radial.CWPolyEdge) > MeshToNurbs.MaxEdgeAngleDeg)
            {
                return false;
            }
        }

        IwPolyEdge firstEdge = collectionOfOrigEdges[0];
        if (!skipValenceTest && firstEdge.StartVertex.Attr().valence != 4)
        {
            return false;
        }

        if (GetAngleIfDeleteEdge(firstEdge) > MeshToNurbs.MaxEdgeAngleDeg)
        {
            return false;
        }

        IwPolyEdge lastEdge = collectionOfOrigEdges.LastElement;
        if (!skipValenceTest && lastEdge.Radial.StartVertex.Attr().valence != 4)
        {
            return false;
        }

        if (GetAngleIfDeleteEdge(lastEdge.Radial) > MeshToNurbs.MaxEdgeAngleDeg)
        {
            return false;
        }

        // Worked limit: with MaxQuadExtensionAngleDeg at 30, a corner angle of 150 degrees or more
        // at either end rejects the removal.
        if (firstEdge.Radial.CCWPolyEdge.CCWPolyEdge.CalculatePositiveCCWAngleDeg() >= 180.0 - MeshToNurbs.MaxQuadExtensionAngleDeg)
        {
            return false;
        }

        if (lastEdge.Radial.CWPolyEdge.CalculatePositiveCCWAngleDeg() >= 180.0 - MeshToNurbs.MaxQuadExtensionAngleDeg)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Compares curvature on both sides of each end. At the start, the average radius of the
    /// composite edge through the first edge's CW neighbour is compared with the radius stored on
    /// the CCW neighbour of the first edge's radial; the end does the same with the last edge's CCW
    /// neighbour and the last radial's CW neighbour. A pair fails when one radius exceeds 20 times
    /// the other, e.g. 100 against 4, or when IsFlatRadiusOfCurvature classifies them differently.
    /// A missing radial skips that end's test.
    /// </summary>
    internal bool WouldDeletingKeepGoodCurvature()
    {
        double ave = GetFirstPolyEdge().CWPolyEdge.GetMTNCompositeEdge().ComputeAverageRadiusOfCurvature();
        bool bfirstFlat = MeshToNurbs.IsFlatRadiusOfCurvature(ave);
        IwPolyEdge pe1 = GetFirstPolyEdge().Radial;
        if (pe1 != null)
        {
            double otherRadOfCurvFirstPE = pe1.CCWPolyEdge.Attr().radiusOfCurvature;
            if (ave > 20.0 * otherRadOfCurvFirstPE)
            {
                return false;
            }

            if (otherRadOfCurvFirstPE > 20.0 * ave)
            {
                return false;
            }

            if (MeshToNurbs.IsFlatRadiusOfCurvature(otherRadOfCurvFirstPE) != bfirstFlat)
            {
                return false;
            }
        }

        double lastRadOfCurv = GetLastPolyEdge().CCWPolyEdge.GetMTNCompositeEdge().ComputeAverageRadiusOfCurvature();
        bool blastFlat = MeshToNurbs.IsFlatRadiusOfCurvature(lastRadOfCurv);
        IwPolyEdge pe2 = GetLastPolyEdge().Radial;
        if (pe2 != null)
        {
            double otherRadOfCurvLastPE = pe2.CWPolyEdge.Attr().radiusOfCurvature;
            if (lastRadOfCurv > 20.0 * otherRadOfCurvLastPE)
            {
                return false;
            }

            if (otherRadOfCurvLastPE > 20.0 * lastRadOfCurv)
            {
                return false;
            }

            if (MeshToNurbs.IsFlatRadiusOfCurvature(otherRadOfCurvLastPE) != blastFlat)
            {
                return false;
            }
        }

        return true;
    }

    internal void ConvertToOrigPolyEdges(IwTArray<IwPolyEdge> polyEdges)
    {
        for (int i = 0; i < polyEdges.Size; i++)
        {
            polyEdges[i] = polyEdges[i];
        }
    }

    /// <summary>
    /// Fits this edge's own curve from its chain alone. When every original edge shares one
    /// baseCurve and a composite face exists, GetBestCurveFromPolyEdges is tried first and kept if
    /// no offsets are requested. Otherwise a chord-length spline is fitted through each edge's
    /// start point and normal plus the chain's end point, which also yields OffsetCurve when
    /// createOffsetsAlso is set. An empty original-edge list returns before anything is disposed.
    /// </summary>
    internal void BuildJustMyCurve(int quadWrapLevel, bool createOffsetsAlso, IwSurface surfaceOfFace = null)
    {
        IwTArray<IwPolyEdge> origPolyEdges = new IwTArray<IwPolyEdge>();
        GetOriginalPolyEdges(origPolyEdges);
        if (origPolyEdges.Size == 0)
        {
            return;
        }

        // The shared-curve test compares references, so two distinct curve objects with the same
        // shape count as different.
        IwCurve curve0 = origPolyEdges[0].Attr().baseCurve;
        bool allSameBaseCurve = true;
        for (int i = 1; i < origPolyEdges.Size; i++)
        {
            if (origPolyEdges[i].Attr().baseCurve != curve0)
            {
                allSameBaseCurve = false;
                break;
            }
        }

        // The old curves are disposed. OffsetCurve is cleared here, while Curve still refers to
        // its old curve until it is reassigned below.
        if (Curve != null)
        {
            Curve.Dispose();
        }

        if (OffsetCurve != null)
        {
            OffsetCurve.Dispose();
            OffsetCurve = null;
        }

        IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> tangents = new IwTArray<IwVector3d>();
        IwTArray<IwPolyEdge> pes = new IwTArray<IwPolyEdge>();
        GetMyPolyEdges(pes);
        ConvertToOrigPolyEdges(pes);
        // If GetBestCurveFromPolyEdges returns null, or offsets are wanted, control falls through
        // to the point fit below, which overwrites Curve.
        if (allSameBaseCurve && pes.Size > 0 && pes[0].Attr().baseCurve != null && GetCompositeFace() != null)
        {
            Curve = MeshToNurbs.GetBestCurveFromPolyEdges(quadWrapLevel, pes);
            if (Curve != null && !createOffsetsAlso)
            {
                return;
            }
        }

        foreach (IwPolyEdge pe in pes)
        {
            points.Add(pe.StartPoint);
            tangents.Add(pe.Attr().startVertexNormal);
        }

        // n edges give n + 1 points; the end normal comes from the CCW neighbour of the last edge
        // because that edge starts at the chain's end vertex.
        points.Add(pes.LastElement.EndPoint);
        tangents.Add(pes.LastElement.CCWPolyEdge.Attr().startVertexNormal);
        IwBSplineCurve offsetCurve;
        IwBSplineCurve bspline1 = MeshToNurbs.MakeCurveFromPolyEdgesPointsNormals(pes, points, tangents, IwCurveParameterizationType.ChordLength, createOffsetsAlso, out offsetCurve);
        // A failed fit leaves both Curve and OffsetCurve null so callers can detect it.
        if (bspline1 == null)
        {
            Curve = null;
            OffsetCurve = null;
            return;
        }

        // ShapeType is only set to Linear here; a curve that is not a line leaves the earlier
        // value untouched.
        if (bspline1.IsLine(10, MeshToNurbs.BrepGeometryTolerance, out var _, out var _))
        {
            ShapeType = IwMTNEdgeShapeType.Linear;
        }

        IwAssert.NotNull(bspline1);
        Curve = bspline1;
        OffsetCurve = offsetCurve;
    }

    /// <summary>
    /// Builds Curve only when none exists, by fitting the chain's vertices: the first edge's start
    /// plus each edge's end, so n edges give n + 1 points. A copy made with Copy is also given to
    /// the composite edge on the first edge's radial, so both sides start from matching geometry.
    /// </summary>
    internal void BuildApproximatedCurve()
    {
        if (Curve != null)
        {
            return;
        }

        IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
        IwTArray<IwPolyEdge> pes = new IwTArray<IwPolyEdge>();
        GetMyPolyEdges(pes);
        pnts.Add(pes.FirstElement.StartPoint);
        foreach (IwPolyEdge pe in pes)
        {
            pnts.Add(pe.EndPoint);
        }

        // Degree grows with the point count: 4 or 5 points use degree 4 or 5, 6 to 8 points give
        // 5, 9 to 16 give 6, 17 to 32 give 7, 33 to 64 give 8, 65 to 128 give 9, and more give 10.
        // Example: 20 points use degree 7.
        int degree = pnts.Size;
        if (pnts.Size > 5)
        {
            degree = 5;
        }

        if (pnts.Size > 8)
        {
            degree = 6;
        }

        if (pnts.Size > 16)
        {
            degree = 7;
        }

        if (pnts.Size > 32)
        {
            degree = 8;
        }

        if (pnts.Size > 64)
        {
            degree = 9;
        }

        if (pnts.Size > 128)
        {
            degree = 10;
        }

        IwBSplineCurve spline;
        // Fewer than four points go to CreateInterpolatingCurve instead, which does not take the
        // degree computed above.
        if (pnts.Size < 4)
        {
            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.ChordLength, 3, 3, pnts, null, null, true, out spline);
        }
        else
        {
            IwBSplineCurve.CreateApproximatingCurve(degree, IwCurveParameterizationType.ChordLength, 3, 3, pnts, null, null, null, out spline);
        }

        Curve = spline;
        IwPolyEdge pe1 = pes[0].Radial;
        if (pe1 != null)
        {
            IwMTNCompositeEdge otherCE = pe1.GetMTNCompositeEdge();
            if (otherCE != null)
            {
                spline.Copy(out var spline1);
                otherCE.Curve = spline1;
            }
        }
    }

    /// <summary>
    /// Main fitting entry. With AlwaysApproximateEdges set it defers to BuildApproximatedCurve.
    /// Otherwise it gathers a connected polyline: in triangle mode just this chain; otherwise
    /// TraceCompositeEdge follows radials into neighbouring composite edges and splits them into
    /// pieces on and off that polyline. One spline, with optional offset, is fitted to the whole
    /// polyline, each on-curve piece receives a copy trimmed to its own end points, and off-curve
    /// pieces fit their own curves through BuildJustMyCurve.
    /// </summary>
    internal void BuildCurve(int recursionLevel, bool createOffsetsAlso)
    {
        if (MeshToNurbs.AlwaysApproximateEdges)
        {
            BuildApproximatedCurve();
            return;
        }

        IwTArray<IwMTNCompositeEdge> offSetEdgesOnCurve = new IwTArray<IwMTNCompositeEdge>();
        IwTArray<IwMTNCompositeEdge> offSetEdgesNotOnCurve = new IwTArray<IwMTNCompositeEdge>();
        IwTArray<IwPolyEdge> origEdges = new IwTArray<IwPolyEdge>();
        if (MeshToNurbs.ProcessingTriangles)
        {
            GetMyPolyEdges(origEdges);
            offSetEdgesOnCurve.Add(this);
        }
        else
        {
            TraceCompositeEdge(origEdges, offSetEdgesOnCurve, offSetEdgesNotOnCurve);
        }

        if (origEdges.Size == 0)
        {
            IwAssert.Fails();
            return;
        }

        ConvertToOrigPolyEdges(origEdges);
        IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> tangents = new IwTArray<IwVector3d>();
        // Start value for the running minimum; afterwards it holds the shortest edge length, which
        // sets the scale of every tangent below.
        double dMinimalPolyEdgeLength = 1.7976931348623158e+307;
        foreach (IwPolyEdge pe3 in origEdges)
        {
            dMinimalPolyEdgeLength = Math.Min(dMinimalPolyEdgeLength, pe3.Length());
        }

        foreach (IwPolyEdge pe in origEdges)
        {
            points.Add(pe.StartPoint);
            IwVector3d n = pe.Attr().startVertexNormal;
            // Normals with squared length below 1e-24 count as missing: the previous entry of
            // tangents is reused, or +Z when none exists yet. Whatever vector results is then
            // multiplied by half the shortest edge length; a unit normal with a shortest edge of
            // 0.4 becomes length 0.2.
            if (n.LengthSquared() < 1E-24)
            {
                if (tangents.Size > 0)
                {
                    n = tangents.LastElement;
                }
                else
                {
                    n = new IwVector3d(0.0, 0.0, 1.0);
                }
            }

            n *= dMinimalPolyEdgeLength / 2.0;
            tangents.Add(n);
        }

        points.Add(origEdges.LastElement.EndPoint);
        // The chain's end normal comes from the CCW neighbour of the last edge, which starts at
        // the end vertex, with the same fallback and scaling.
        IwVector3d n5 = origEdges.LastElement.CCWPolyEdge.Attr().startVertexNormal;
        if (n5.LengthSquared() < 1E-24)
        {
            if (tangents.Size > 0)
            {
                n5 = tangents.LastElement;
            }
            else
            {
                n5 = new IwVector3d(0.0, 0.0, 1.0);
            }
        }

        n5 *= dMinimalPolyEdgeLength / 2.0;
        tangents.Add(n5);
        IwBSplineCurve offsetCurve;
        IwBSplineCurve bspline1 = MeshToNurbs.MakeCurveFromPolyEdgesPointsNormals(origEdges, points, tangents, IwCurveParameterizationType.ChordLength, createOffsetsAlso, out offsetCurve);
        if (bspline1 == null)
        {
            return;
        }

        // Domain of the full fitted curve, used to locate the seam when the fit is periodic.
        IwExtent1d baseDomain = bspline1.NaturalInterval;
        foreach (IwMTNCompositeEdge compEdge in offSetEdgesOnCurve)
        {
            IwVector3d startPoint2 = compEdge.GetFirstPolyEdge().StartPoint;
            IwVector3d tan1 = compEdge.GetFirstPolyEdge().CCWVector;
            IwVector3d endPoint2 = compEdge.GetLastPolyEdge().EndPoint;
            IwVector3d tan2 = -compEdge.GetLastPolyEdge().CCWVector;
            IwCurve edgeCurve = null;
            IwCurve edgeOffsetCurve = null;
            // On a periodic fit the seam may fall inside a piece, so the curve is split and
            // rejoined at the piece's start parameter, letting the piece be trimmed as one
            // interval. If that parameter lies on the domain boundary, or the curve is not
            // periodic, a plain copy is used below.
            if (bspline1.IsPeriodic(bspline1.NaturalInterval))
            {
                bspline1.DropPoint(baseDomain, startPoint2, null, MeshToNurbs.BrepGeometryTolerance, null, out var _, out var param, out var _);
                if (!baseDomain.IsValueOnBoundary(param))
                {
                    bspline1.CreateBySplitAndJoinClosed(param, out edgeCurve);
                    if (offsetCurve != null)
                    {
                        offsetCurve.CreateBySplitAndJoinClosed(param, out edgeOffsetCurve);
                    }
                }
            }

            if (edgeCurve == null)
            {
                bspline1.Copy(out edgeCurve);
                if (offsetCurve != null)
                {
                    offsetCurve.Copy(out edgeOffsetCurve);
                }
            }

            baseDomain = edgeCurve.NaturalInterval;
            // Each end is located first with a direction hint, the first edge's CCWVector at the
            // start and the reversed last-edge CCWVector at the end, then without a hint, and
            // finally falls back to the domain minimum or maximum with an assertion.
            edgeCurve.DropPoint(baseDomain, startPoint2, tan1, MeshToNurbs.BrepGeometryTolerance, null, out var startFound, out var param2, out var _);
            if (!startFound)
            {
                edgeCurve.DropPoint(baseDomain, startPoint2, null, MeshToNurbs.BrepGeometryTolerance, null, out startFound, out param2, out var _);
                if (!startFound)
                {
                    param2 = baseDomain.Min;
                    IwAssert.Fails();
                }
            }

            edgeCurve.DropPoint(baseDomain, endPoint2, tan2, MeshToNurbs.BrepGeometryTolerance, null, out var endFound, out var param4, out var _);
            if (!endFound)
            {
                edgeCurve.DropPoint(baseDomain, endPoint2, null, MeshToNurbs.BrepGeometryTolerance, null, out endFound, out param4, out var _);
                if (!endFound)
                {
                    param4 = baseDomain.Max;
                    IwAssert.Fails();
                }
            }

            // The trim interval must be increasing; when the end parameter is smaller, for example
            // start 0.7 and end 0.2, the curve is trimmed to [0.2, 0.7] and reversed so it still
            // runs from the piece's start to its end. The offset copy receives the same treatment
            // to stay aligned.
            if (param4 < param2)
            {
                IwExtent1d trim2 = new IwExtent1d(param4, param2);
                edgeCurve.Trim(ref trim2);
                edgeCurve.ReverseParameterization();
                if (offsetCurve != null)
                {
                    edgeOffsetCurve.Trim(ref trim2);
                    edgeOffsetCurve.ReverseParameterization();
                }
            }
            else
            {
                IwExtent1d trim = new IwExtent1d(param2, param4);
                edgeCurve.Trim(ref trim);
                if (offsetCurve != null)
                {
                    edgeOffsetCurve.Trim(ref trim);
                }
            }

            // Check on the trimmed piece: the end point of its first edge must lie on it within
            // tolerance, otherwise an assertion fires.
            IwVector3d lastPoint = compEdge.GetFirstPolyEdge().EndPoint;
            edgeCurve.DropPoint(lastPoint, MeshToNurbs.BrepGeometryTolerance, out var lastFound, out var _, out var _);
            if (!lastFound)
            {
                IwAssert.Fails();
            }

            compEdge.Curve = edgeCurve;
            if (offsetCurve != null)
            {
                compEdge.OffsetCurve = edgeOffsetCurve;
            }
        }

        // Pieces that TraceCompositeEdge placed off the traced polyline are fitted independently,
        // with -1 as the quad wrap level.
        foreach (IwMTNCompositeEdge ce in offSetEdgesNotOnCurve)
        {
            ce.BuildJustMyCurve(-1, createOffsetsAlso);
        }
    }

    /// <summary>
    /// Builds a blend section carrying a brep edge's geometry along the stretch of this chain
    /// between startPolyEdge and endPolyEdge. The edge curve is copied into a new B-spline,
    /// oriented to match the edgeuse and faceuse, trimmed between the points where the two poly
    /// edges start, projected onto a copy of the edgeuse's face surface and packaged with it.
    /// Returns null, after disposing what it created, when the surface copy or projection fails.
    /// OwnGeometry goes straight to the IwBlendSection constructor.
    /// </summary>
    internal IwBlendSection MakeBlendSectionFromEdge(IwPolyEdge startPolyEdge, IwPolyEdge endPolyEdge, IwEdgeuse edgeuse, bool OwnGeometry = false)
    {
        IwEdge edge = edgeuse.Edge;
        IwVector3d startPoint = startPolyEdge.StartPoint;
        IwVector3d tan1 = startPolyEdge.CCWVector;
        IwVector3d endPoint = endPolyEdge.StartPoint;
        IwVector3d tan2 = endPolyEdge.CCWVector;
        tan2 = -tan2;
        IwCurve blendCurve = edge.Curve;
        bool useLinear = false;
        // When both poly edges start at the same vertex there is no span to trim to, and the whole
        // edge curve is kept.
        if (startPolyEdge.StartVertex == endPolyEdge.StartVertex)
        {
            useLinear = true;
        }

        IwBSplineCurve brick = new IwBSplineCurve(blendCurve as IwBSplineCurve);
        // A reversal happens when one of the edgeuse and faceuse is opposite-oriented while the
        // other is external; the two tests cover the two ways that can happen, and they cannot
        // both be true.
        if (edgeuse.Orientation == IwOrientationType.OppositeOrientation && edgeuse.Loopuse.Faceuse.Orientation == IwOrientationType.External)
        {
            brick.ReverseParameterization();
        }

        if (edgeuse.Orientation == IwOrientationType.External && edgeuse.Loopuse.Faceuse.Orientation == IwOrientationType.OppositeOrientation)
        {
            brick.ReverseParameterization();
        }

        IwExtent1d domain = brick.NaturalInterval;
        bool bisReversed = false;
        brick.EvaluatePoint(domain.Min, out IwVector3d rPnt1);
        brick.EvaluatePoint(domain.Max, out IwVector3d rPnt2);
        // The curve counts as reversed when the start point lies nearer its domain maximum, for
        // example 5 from the minimum and 0.1 from the maximum. That decides which domain end each
        // fallback below uses when a point cannot be found.
        if (startPoint.DistanceBetweenSquared(rPnt1) > startPoint.DistanceBetweenSquared(rPnt2))
        {
            bisReversed = true;
        }

        if (!useLinear)
        {
            brick.DropPoint(domain, startPoint, tan1, MeshToNurbs.BrepGeometryTolerance, null, out var startFound, out var param, out var _);
            if (!startFound)
            {
                brick.DropPoint(domain, startPoint, null, MeshToNurbs.BrepGeometryTolerance, null, out startFound, out param, out var _);
                if (!startFound)
                {
                    if (bisReversed)
                    {
                        param = domain.Max;
                    }
                    else
                    {
                        param = domain.Min;
                    }
                }
            }

            brick.DropPoint(domain, endPoint, tan2, MeshToNurbs.BrepGeometryTolerance, null, out var endFound, out var param5, out var _);
            if (!endFound)
            {
                brick.DropPoint(domain, endPoint, null, MeshToNurbs.BrepGeometryTolerance, null, out endFound, out param5, out var _);
                if (!endFound)
                {
                    if (bisReversed)
                    {
                        param5 = domain.Min;
                    }
                    else
                    {
                        param5 = domain.Max;
                    }
                }
            }

            // Parameters within 1e-12 of each other would give an empty interval, so that case
            // asserts and skips trimming; otherwise the interval is ordered and the curve reversed
            // when the end comes first.
            if (Math.Abs(param - param5) <= 1E-12)
            {
                IwAssert.Fails();
            }
            else if (param5 < param)
            {
                IwExtent1d trim2 = new IwExtent1d(param5, param);
                brick.Trim(ref trim2);
                brick.ReverseParameterization();
            }
            else
            {
                IwExtent1d trim = new IwExtent1d(param, param5);
                brick.Trim(ref trim);
                if (brick != null)
                {
                    brick.Trim(ref trim);
                }
            }
        }

        edgeuse.Face.Surface.Copy(out var surface);
        if (surface == null)
        {
            brick.Dispose();
            return null;
        }

        // The projection tolerance is 15 times the brep geometry tolerance, e.g. 0.015 for a
        // tolerance of 0.001.
        surface.DropCurve(brick, MeshToNurbs.BrepGeometryTolerance * 15.0, out var blendSectionCurve);
        if (blendSectionCurve == null)
        {
            brick.Dispose();
            surface.Dispose();
            return null;
        }

        return new IwBlendSection(blendSectionCurve, surface, brick, IwSrfParamType.UDirection, IwCrossBoundaryType.GeometricContinuity1, OwnGeometry);
    }

    /// <summary>
    /// Builds a blend section collapsed to one point: the vertex is dropped onto a copy of the
    /// surface of its first face, a degenerate 2D curve is placed at its (u, v) with z = 0, and a
    /// degenerate 3D curve at its position. Returns null when the vertex has no faces or the
    /// surface copy is null.
    /// </summary>
    internal IwBlendSection MakeBlendSectionFromVertex(IwVertex brepVertex, bool OwnGeometry = false)
    {
        IwTArray<IwFace> faces = new IwTArray<IwFace>();
        brepVertex.GetFaces(faces);
        if (faces.Size == 0)
        {
            return null;
        }

        faces[0].Surface.Copy(out var surface);
        if (surface == null)
        {
            return null;
        }

        surface.DropPoint(brepVertex.Point, out var position2d);
        IwBSplineCurve.CreateDegenerateCurve(2, new IwVector3d(position2d.x, position2d.y, 0.0), out var cp);
        IwBSplineCurve.CreateDegenerateCurve(3, brepVertex.Point, out var pc);
        return new IwBlendSection(cp, surface, pc, IwSrfParamType.UDirection, IwCrossBoundaryType.GeometricContinuity1, OwnGeometry);
    }

    /// <summary>
    /// Turns the brep edges beside this chain into blend sections. Consecutive poly edges whose
    /// radials map to the same edgeuse form a run, and each run becomes a section from its first
    /// poly edge to the first poly edge of the next run; the last run ends at the CCW neighbour of
    /// the chain's last edge. Example: edgeuses A, A, B, B give a section for A from edge 0 to edge
    /// 2, then one for B from edge 2 onward. Each section is paired with NormalVectorContinuity so
    /// both arrays stay equally long.
    /// </summary>
    internal void CreateBlendSectionsFromBrep(IwTArray<IwBlendSection> blendSections, IwTArray<IwContinuityType> blendContinuities)
    {
        blendSections.ReSet();
        blendContinuities.ReSet();
        IwTArray<IwPolyEdge> origEdges = new IwTArray<IwPolyEdge>();
        GetOriginalPolyEdges(origEdges);
        IwEdgeuse lastEdgeuse = null;
        IwPolyEdge lastPolyEdge = null;
        foreach (IwPolyEdge polyEdge in origEdges)
        {
            if (polyEdge.Radial != null)
            {
                IwEdgeuse eu = MeshToNurbs.GetEdgeuseOfOrigPolyEdge(polyEdge.Radial);
                // A poly edge whose radial has no edgeuse also ends the current run, since null
                // differs from lastEdgeuse; lastEdgeuse then becomes null and the next edge with
                // an edgeuse opens a new run.
                if (lastEdgeuse == null && eu != null)
                {
                    lastPolyEdge = polyEdge;
                    lastEdgeuse = eu;
                }
                else if (lastEdgeuse != null && lastEdgeuse != eu)
                {
                    IwBlendSection section = MakeBlendSectionFromEdge(lastPolyEdge, polyEdge, lastEdgeuse);
                    if (section == null)
                    {
                        // A failed section stops the walk, but the closing section below is still
                        // attempted for the last run.
                        break;
                    }

                    blendSections.Add(section);
                    blendContinuities.Add(IwContinuityType.NormalVectorContinuity);
                    lastPolyEdge = polyEdge;
                    lastEdgeuse = eu;
                }
            }
        }

        if (lastPolyEdge != null && lastEdgeuse != null)
        {
            IwBlendSection blendSection2 = MakeBlendSectionFromEdge(lastPolyEdge, origEdges.LastElement.CCWPolyEdge, lastEdgeuse);
            if (blendSection2 != null)
            {
                blendSections.Add(blendSection2);
                blendContinuities.Add(IwContinuityType.NormalVectorContinuity);
            }
        }

        // A second pass adds point sections at brep vertices where the chain meets no brep edge:
        // the radial has no edgeuse and the start vertex carries a brep vertex with at least one
        // face.
        foreach (IwPolyEdge polyEdge2 in origEdges)
        {
            IwPolyVertex startVertex = polyEdge2.StartVertex;
            if (polyEdge2.Radial != null && MeshToNurbs.GetEdgeuseOfOrigPolyEdge(polyEdge2.Radial) == null && startVertex.Attr().brepVertex != null)
            {
                IwVertex brepVertex = startVertex.Attr().brepVertex;
                IwTArray<IwFace> faces = new IwTArray<IwFace>();
                brepVertex.GetFaces(faces);
                if (faces.Size > 0)
                {
                    IwBlendSection section2 = MakeBlendSectionFromVertex(brepVertex);
                    if (section2 != null)
                    {
                        blendSections.Add(section2);
                        blendContinuities.Add(IwContinuityType.NormalVectorContinuity);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same run walk as CreateBlendSectionsFromBrep, without the vertex pass, and with OwnGeometry
    /// set to true for every section. Returns true only when exactly one section was produced; with
    /// two runs it returns false even though both sections stay in the output arrays.
    /// </summary>
    internal bool CreateBlendSectionsFromEdges(IwTArray<IwBlendSection> blendSections, IwTArray<IwContinuityType> blendContinuities)
    {
        blendSections.ReSet();
        blendContinuities.ReSet();
        bool bWasFromBrep = false;
        bool useLinearEdges = true;
        IwTArray<IwPolyEdge> origEdges = new IwTArray<IwPolyEdge>();
        GetOriginalPolyEdges(origEdges);
        IwEdgeuse lastEdgeuse = null;
        IwPolyEdge lastPolyEdge = null;
        foreach (IwPolyEdge polyEdge in origEdges)
        {
            if (polyEdge.Radial != null)
            {
                IwEdgeuse eu = MeshToNurbs.GetEdgeuseOfOrigPolyEdge(polyEdge.Radial);
                if (lastEdgeuse == null && eu != null)
                {
                    lastPolyEdge = polyEdge;
                    lastEdgeuse = eu;
                }
                else if (lastEdgeuse != null && lastEdgeuse != eu)
                {
                    IwBlendSection section = MakeBlendSectionFromEdge(lastPolyEdge, polyEdge, lastEdgeuse, useLinearEdges);
                    if (section == null)
                    {
                        break;
                    }

                    blendSections.Add(section);
                    blendContinuities.Add(IwContinuityType.NormalVectorContinuity);
                    lastPolyEdge = polyEdge;
                    lastEdgeuse = eu;
                    bWasFromBrep = true;
                }
            }
        }

        if (lastPolyEdge != null && lastEdgeuse != null)
        {
            IwBlendSection blendSection2 = MakeBlendSectionFromEdge(lastPolyEdge, origEdges.LastElement.CCWPolyEdge, lastEdgeuse, useLinearEdges);
            if (blendSection2 != null)
            {
                blendSections.Add(blendSection2);
                blendContinuities.Add(IwContinuityType.NormalVectorContinuity);
                bWasFromBrep = true;
            }
        }

        if (blendSections.Size != 1 || blendContinuities.Size != 1)
        {
            bWasFromBrep = false;
        }

        return bWasFromBrep;
    }

    /// <summary>
    /// Builds point sections at brep vertices along the chain, filtered by brepVerticesHash. In the
    /// default mode only start vertices in the set are used; otherwise only vertices outside the
    /// set whose radial has no edgeuse. Either way the edge needs a radial and the vertex a brep
    /// vertex with faces. Returns true when at least one section was added; each is created with
    /// OwnGeometry true.
    /// </summary>
    internal bool CreateBlendSectionsFromTouchVertex(HashSet<IwPolyVertex> brepVerticesHash, IwTArray<IwBlendSection> blendSections, IwTArray<IwContinuityType> blendContinuities, bool OnlyCreateFromBrepVerticesHash = true)
    {
        blendSections.ReSet();
        blendContinuities.ReSet();
        IwTArray<IwPolyEdge> origEdges = new IwTArray<IwPolyEdge>();
        GetOriginalPolyEdges(origEdges);
        bool bWasFromBrep = false;
        bool OwnGeometry = true;
        foreach (IwPolyEdge polyEdge in origEdges)
        {
            IwPolyVertex startVertex = polyEdge.StartVertex;
            if (OnlyCreateFromBrepVerticesHash && !brepVerticesHash.Contains(startVertex))
            {
                continue;
            }

            if (!OnlyCreateFromBrepVerticesHash && brepVerticesHash.Contains(startVertex))
            {
                continue;
            }

            if (polyEdge.Radial == null)
            {
                continue;
            }

            IwEdgeuse eu = MeshToNurbs.GetEdgeuseOfOrigPolyEdge(polyEdge.Radial);
            if (!OnlyCreateFromBrepVerticesHash && eu != null)
            {
                continue;
            }

            if (startVertex.Attr().brepVertex == null)
            {
                continue;
            }

            IwVertex brepVertex = startVertex.Attr().brepVertex;
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            brepVertex.GetFaces(faces);
            if (faces.Size > 0)
            {
                IwBlendSection section = MakeBlendSectionFromVertex(brepVertex, OwnGeometry);
                if (section != null)
                {
                    blendSections.Add(section);
                    blendContinuities.Add(IwContinuityType.NormalVectorContinuity);
                    bWasFromBrep = true;
                }
            }
        }

        return bWasFromBrep;
    }

    /// <summary>
    /// Appends one section built on TangentSurface, or nothing when there is no tangent surface or
    /// Curve cannot be projected onto it. The UV curve is computed once and stored under a lock on
    /// this object; then a copy of it and a B-spline copy of Curve are both trimmed to the
    /// converter's trim-back domain. The section is constructed with OwnGeometry false.
    /// </summary>
    internal void CreateBlendSectionFromBestSurface(IwTArray<IwBlendSection> blendSections, IwTArray<IwContinuityType> blendContinuities)
    {
        IwMTNCompositeEdge thisCE = this;
        _ = GetRadialCompositeEdge();
        if (thisCE.TangentSurface == null)
        {
            return;
        }

        if (thisCE.UVCurveOfTanSurf == null)
        {
            thisCE.TangentSurface.DropCurve(thisCE.Curve, MeshToNurbs.BrepGeometryTolerance, out var uvtanCurve);
            if (uvtanCurve != null)
            {
                lock (thisCE)
                {
                    thisCE.UVCurveOfTanSurf = uvtanCurve;
                }
            }
            else
            {
                return;
            }
        }

        MeshToNurbs.ComputeCurveTrimBack(thisCE.Curve, out var trimDomain);
        thisCE.UVCurveOfTanSurf.Copy(out var uvCurve);
        IwBSplineCurve curve = new IwBSplineCurve(thisCE.Curve as IwBSplineCurve);
        uvCurve.Trim(ref trimDomain);
        curve.Trim(ref trimDomain);
        IwBlendSection blendSection = new IwBlendSection(uvCurve, thisCE.TangentSurface, curve, IwSrfParamType.UDirection, IwCrossBoundaryType.GeometricContinuity1, false);
        blendSections.Add(blendSection);
        blendContinuities.Add(IwContinuityType.NormalVectorContinuity);
    }

    /// <summary>
    /// Trims a B-spline copy of Curve to the converter's trim-back domain. Without an offset the
    /// copy becomes a position curve only; with one, a ruled surface between the curve and the
    /// trimmed offset is built along V and wrapped in a section flagged as a normal section. In
    /// triangle mode both curves are approximated first, the offset with a tolerance 100 times
    /// larger, with point reconstruction when approximation returns null. Curve must be a B-spline.
    /// </summary>
    internal void CreateBlendSectionUsingOffset(IwTArray<IwBlendSection> blendSections, IwTArray<IwContinuityType> blendContinuities, IwTArray<IwCurve> positionCurves)
    {
        IwMTNCompositeEdge thisCE = this;
        MeshToNurbs.ComputeCurveTrimBack(thisCE.Curve, out var trimDomain);
        IwBSplineCurve crv = new IwBSplineCurve(thisCE.Curve as IwBSplineCurve);
        crv.Trim(ref trimDomain);
        if (thisCE.OffsetCurve == null)
        {
            positionCurves.Add(crv);
        }
        else
        {
            IwBSplineCurve offcrv = new IwBSplineCurve(thisCE.OffsetCurve as IwBSplineCurve);
            offcrv.Trim(ref trimDomain);
            if (!MeshToNurbs.ProcessingTriangles)
            {
                IwBSplineSurface.CreateRuledSurfaceSafe(crv, offcrv, IwSrfParamType.VDirection, out var ruled);
                IwBlendSection blendSection = new IwBlendSection(crv, ruled, IwSrfParamType.VDirection, false)
                {
                    m_surfaceIsNormalSection = true
                };
                blendSections.Add(blendSection);
                blendContinuities.Add(IwContinuityType.NormalVectorContinuity);
            }
            else
            {
                crv.ApproximateCurveG2(MeshToNurbs.BrepGeometryTolerance, 3, IwCurveParameterizationType.Uniform, 3, 200, out var approx, out var _);
                offcrv.ApproximateCurveG2(MeshToNurbs.BrepGeometryTolerance * 100.0, 3, IwCurveParameterizationType.Uniform, 3, 200, out var approxo, out var _);
                if (approx == null)
                {
                    crv.CurveReconstruction(IwCurveReconstructionType.ApproximatePoints, 1, false, 2000, 0.0, 1.0, 1.0, 3, 300, IwCurveParameterizationType.Uniform, out approx);
                }

                if (approxo == null)
                {
                    offcrv.CurveReconstruction(IwCurveReconstructionType.ApproximatePoints, 1, false, 2000, 0.0, 1.0, 1.0, 3, 300, IwCurveParameterizationType.Uniform, out approxo);
                }

                IwBSplineSurface.CreateRuledSurface(approx, approxo, IwSrfParamType.VDirection, out var ruled2);
                IwBlendSection blendSection2 = new IwBlendSection(approx, ruled2, IwSrfParamType.VDirection, false)
                {
                    m_surfaceIsNormalSection = true
                };
                blendSections.Add(blendSection2);
                blendContinuities.Add(IwContinuityType.NormalVectorContinuity);
            }
        }
    }

    /// <summary>
    /// Chooses one kind of boundary data for this edge. All three outputs are cleared and Curve is
    /// built if missing; then an offset curve leads to a ruled-surface section, a brep-typed edge
    /// to brep sections, and any other edge with a curve to a bare position curve.
    /// </summary>
    internal void CreateAdjacentBlendSections(IwTArray<IwBlendSection> blendSections, IwTArray<IwContinuityType> blendContinuities, IwTArray<IwCurve> positionCurves)
    {
        blendSections.ReSet();
        blendContinuities.ReSet();
        positionCurves.ReSet();
        IwMTNCompositeEdge thisCE = this;
        if (thisCE.Curve == null)
        {
            thisCE.BuildJustMyCurve(-1, false);
        }

        if (thisCE.OffsetCurve != null)
        {
            if (blendSections.Size > 0)
            {
                return;
            }

            CreateBlendSectionUsingOffset(blendSections, blendContinuities, positionCurves);
            return;
        }

        if (thisCE.EdgeType == IwCompositeEdgeType.Brep)
        {
            CreateBlendSectionsFromBrep(blendSections, blendContinuities);
            _ = blendSections.Size;
        }
        else if (thisCE.Curve != null)
        {
            positionCurves.Add(thisCE.Curve);
        }
    }

    /// <summary>
    /// Lays the chain's vertices out at integer parameters, 0 for the first start point and one
    /// more per vertex after it, so three edges give four points at 0, 1, 2 and 3. In the guarded
    /// block, T-vertices are moved to their closest point on a curve fitted through those points.
    /// </summary>
    internal void MoveTVerticesToCurve(int quadWrapLevel)
    {
        IwTArray<IwPolyEdge> pes = new IwTArray<IwPolyEdge>();
        GetMyPolyEdges(pes);
        if (pes.Size <= 1)
        {
            return;
        }

        IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> tangents = new IwTArray<IwVector3d>();
        IwTArray<double> params2 = new IwTArray<double>();
        params2.Add(0.0);
        points.Add(pes[0].StartPoint);

        bool allSame = false;

        for (int i = 1; i < pes.Size; i++)
        {
            IwPolyEdge pe = pes[i];
            points.Add(pe.StartPoint);

            params2.Add(params2.LastElement + 1);
        }

        params2.Add(params2.LastElement + 1);
        points.Add(pes.LastElement.EndPoint);
        if (allSame)
        {
            IwCurve curve = MeshToNurbs.CreateVBCurve(pes, points, tangents, null, params2, MeshToNurbs.OrigMesh.Tolerance);
            Dictionary<IwPolyVertex, double> dict = new Dictionary<IwPolyVertex, double>();
            if (allSame)
            {
                for (int k = 0; k < pes.Size; k++)
                {
                    IwPolyEdge pe2 = pes[k];
                    if (pe2.StartVertex.IsTVertex())
                    {
                        double param3 = curve.ClosestPoint(pe2.StartPoint);
                        dict.Add(pe2.StartVertex, param3);
                    }
                }
            }

            for (int j = 0; j < pes.Size; j++)
            {
                IwPolyEdge pe3 = pes[j];
                if (dict.ContainsKey(pe3.StartVertex))
                {
                    double param2 = dict[pe3.StartVertex];
                    curve.EvaluatePoint(param2, out IwVector3d rPt2);
                    // A projected point more than half the visited edge's length away triggers an
                    // assertion and the vertex keeps its position.
                    if (rPt2.DistanceBetween(pe3.StartPoint) > pe3.Length() / 2.0)
                    {
                        IwAssert.Fails();
                    }
                    else
                    {
                        pe3.StartVertex.Point = rPt2;
                    }
                }

                if (dict.ContainsKey(pe3.EndVertex))
                {
                    double param5 = dict[pe3.EndVertex];
                    curve.EvaluatePoint(param5, out IwVector3d rPt3);
                    if (rPt3.DistanceBetween(pe3.EndPoint) > pe3.Length() / 2.0)
                    {
                        IwAssert.Fails();
                    }
                    else
                    {
                        pe3.EndVertex.Point = rPt3;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Snaps a vertex onto the nearest brep edge of the faces already built around it and returns
    /// that face's surface. For each face starting at the vertex, its composite face's surface
    /// counts only when owned by an IwFace; every edge curve of that face is tested and the closest
    /// point overall wins. Returns null when no candidate was found.
    /// </summary>
    internal IwSurface FindSurfaceFromAlreadyProducedFaces(IwPolyVertex vert)
    {
        double closest = 1.7976931348623158e+307;
        IwVector3d rClosestPoint = default;
        IwSurface rSurfaceClosedPoint = null;
        IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
        vert.GetStartingPolyEdges(polyEdges);
        for (int i = 0; i < polyEdges.Size; i++)
        {
            IwPolyFace pf = polyEdges[i].PolyFace;
            if (pf == null)
            {
                continue;
            }

            IwMTNCompositeFace cf = MeshToNurbs.GetCompositeFaceOfFace(pf);
            if (cf == null)
            {
                continue;
            }

            IwSurface crossCheckSurface2 = cf.Surface;
            if (crossCheckSurface2 == null)
            {
                continue;
            }

            if (crossCheckSurface2.SurfaceOwner is IwFace f)
            {
                f.GetEdges(edges);
                foreach (IwEdge e in edges)
                {
                    double pdl = e.Curve.ClosestPoint(vert.Point);
                    e.Curve.EvaluatePoint(pdl, out IwVector3d p);
                    double d = p.DistanceBetween(vert.Point);
                    if (d < closest)
                    {
                        closest = d;
                        rClosestPoint = p;
                        rSurfaceClosedPoint = crossCheckSurface2;
                    }
                }
            }
        }

        // The move happens only when the nearest distance exceeds 1e-12 and is shorter than the
        // vertex's first starting edge: with that edge 0.5 long, a distance of 0.2 moves the
        // vertex and 0.7 does not. The lock guards vert while its point changes; the vertex needs
        // at least one starting edge.
        lock (vert)
        {
            if (closest > 1E-12 && closest < polyEdges[0].Length())
            {
                vert.Point = rClosestPoint;
            }
        }

        return rSurfaceClosedPoint;
    }

    /// <summary>
    /// Fits a curve through the chain's vertices plus any extra points stored for its edges in
    /// EdgePointMap, with vertex i at parameter i, then records that curve and each edge's
    /// parameter interval on the edge attributes and on their radials. The curve is returned rather
    /// than stored in Curve.
    /// </summary>
    internal IwCurve CreatePointInterpolatingCurve(int quadWrapLevel)
    {
        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
        GetMyPolyEdges(edges);
        IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> normals = new IwTArray<IwVector3d>();
        IwTArray<double> params2 = new IwTArray<double>();
        params2.Add(0.0);
        bool bisOriginalCurve = false;
        bool bIsOuterEye = false;
        IwPolyEdge firstPolyEdge = GetFirstPolyEdge();
        // A closed chain whose first edge is manifold and starts at a vertex of valence other than
        // 4 keeps its order as is.
        if (firstPolyEdge.IsManifold() && firstPolyEdge.StartVertex.ComputeValence() != 4 && firstPolyEdge.StartVertex == GetLastPolyEdge().EndVertex)
        {
            bIsOuterEye = true;
        }

        // Other closed chains are rotated to a repeatable start: the first SubD corner if one
        // exists, otherwise the vertex with the largest key x * 1e6 + y * 1e3 + z. Example: points
        // (1, 0, 0) and (0, 5, 0) give keys 1,000,000 and 5,000, so the first wins. If every key
        // is zero or negative, index 0 stays.
        if (!bIsOuterEye && firstPolyEdge.StartVertex == GetLastPolyEdge().EndVertex)
        {
            double min = 0.0;
            int minEdge = 0;
            for (int j = 0; j < edges.Size; j++)
            {
                IwPolyEdge pe = edges[j];
                if (pe.StartVertex.IsSubDCorner)
                {
                    minEdge = j;
                    break;
                }

                IwVector3d p = pe.StartPoint;
                double totalxyz = p.x * 1000000.0 + p.y * 1000.0 + p.z;
                if (totalxyz > min)
                {
                    minEdge = j;
                    min = totalxyz;
                }
            }

            if (minEdge > 0)
            {
                edges.RotateArray(minEdge);
            }
        }

        for (int i = 0; i < edges.Size; i++)
        {
            IwPolyEdge pe2 = edges[i];
            pnts.Add(pe2.StartPoint);
            if (MeshToNurbs.EdgePointMap != null)
            {
                IwTArray<IwVector3d> pntsToAdd = null;
                if (MeshToNurbs.EdgePointMap.ContainsKey(pe2))
                {
                    pntsToAdd = new IwTArray<IwVector3d>(MeshToNurbs.EdgePointMap[pe2]);
                }
                else if (pe2.Radial != null && MeshToNurbs.EdgePointMap.ContainsKey(pe2.Radial))
                {
                    pntsToAdd = new IwTArray<IwVector3d>(MeshToNurbs.EdgePointMap[pe2.Radial]);
                }

                if (pntsToAdd != null)
                {
                    // Extra points come in counts of 1, 3 or 7 and get evenly spaced parameters
                    // inside the edge, at halves, quarters or eighths; any other count asserts.
                    // Example: edge 2 with three points adds 2.25, 2.5 and 2.75 before 3.
                    if (pntsToAdd.Size == 1)
                    {
                        params2.Add(i + 0.5);
                    }
                    else if (pntsToAdd.Size == 3)
                    {
                        params2.Add(i + 0.25);
                        params2.Add(i + 0.5);
                        params2.Add(i + 0.75);
                    }
                    else if (pntsToAdd.Size == 7)
                    {
                        params2.Add(i + 0.125);
                        params2.Add(i + 0.25);
                        params2.Add(i + 0.375);
                        params2.Add(i + 0.5);
                        params2.Add(i + 0.625);
                        params2.Add(i + 0.75);
                        params2.Add(i + 0.875);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }

                    // Extra points are appended in greedy nearest-neighbour order: each step takes
                    // the remaining point closest to the last point added, starting next to the
                    // edge's start point.
                    while (pntsToAdd.Size > 0)
                    {
                        int idx = -1;
                        double mind = 1.7976931348623158e+307;
                        for (int k = 0; k < pntsToAdd.Size; k++)
                        {
                            IwVector3d p2 = pntsToAdd[k];
                            double d = p2.DistanceBetween(pnts.LastElement);
                            if (d < mind)
                            {
                                mind = d;
                                idx = k;
                            }
                        }

                        if (idx == -1)
                        {
                            IwAssert.Fails();
                        }

                        pnts.Add(pntsToAdd[idx]);
                        pntsToAdd.RemoveAt(idx);
                    }
                }
            }

            params2.Add(i + 1.0);
        }

        pnts.Add(edges.LastElement.EndPoint);
        // pnts and params2 grow in step, one entry per vertex, per extra point and for the final
        // end point, so entry l of each belongs together.
        IwCurve curve = MeshToNurbs.CreateVBCurve(edges, pnts, normals, null, params2, MeshToNurbs.OrigMesh.Tolerance);
        if (curve == null)
        {
            // When CreateVBCurve returns null, a closed chain with ends within mesh tolerance gets
            // the same tangent at both ends, the sum of the first and last edge directions, before
            // the interpolant is fitted.
            if (!bIsOuterEye && pnts[0].DistanceBetween(pnts.LastElement) < MeshToNurbs.OrigMesh.Tolerance)
            {
                IwVector3d t = edges[0].CCWVector + edges.LastElement.CCWVector;
                normals.Add(t);
                normals.Add(t);
            }

            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.ChordLength, 3, 3, pnts, normals, null, true, out var interpolated);
            IwTArray<double> params3 = new IwTArray<double>();
            IwExtent1d natInt = interpolated.NaturalInterval;
            params3.Add(natInt.Min);
            // Interior points are dropped onto the interpolant to find their parameters, the ends
            // take the domain limits, and the refit pairs these with the values in params2.
            for (int l = 1; l < params2.Size - 1; l++)
            {
                interpolated.DropPoint(pnts[l], MeshToNurbs.OrigMesh.Tolerance, out var _, out var rParam3, out var _);
                params3.Add(rParam3);
            }

            params3.Add(natInt.Max);
            interpolated.CreateSyncronizeCurve(params2, params3, 0.0001, 0, 1, out var rRefit);
            curve = rRefit;
        }

        for (int m = 0; m < edges.Size; m++)
        {
            IwPolyEdge pe3 = edges[m];
            pe3.Attr().baseCurve = curve;
            if (bisOriginalCurve)
            {
                pe3.Attr().startParameter = params2[m];
                pe3.Attr().endParameter = params2[m + 1];
            }
            else
            {
                // Edge m gets the interval [m, m + 1] on the shared curve.
                pe3.Attr().startParameter = m * 1.0;
                pe3.Attr().endParameter = m * 1.0 + 1.0;
            }

            IwPolyEdge radial = pe3.Radial;
            if (radial != null)
            {
                curve.EvaluatePoint(pe3.Attr().startParameter, out IwVector3d rPt2);
                // The curve is checked against each edge's end points within 1e-6; a mismatch only
                // logs a message.
                if (rPt2.DistanceBetween(pe3.StartPoint) > 1E-06)
                {
                    IwAssert.Message("Problem here");
                }

                curve.EvaluatePoint(pe3.Attr().endParameter, out rPt2);
                if (rPt2.DistanceBetween(pe3.EndPoint) > 1E-06)
                {
                    IwAssert.Message("Problem here");
                }

                // The radial shares the curve with the interval reversed, since it runs the other
                // way along the same mesh edge.
                radial.Attr().baseCurve = curve;
                radial.Attr().startParameter = pe3.Attr().endParameter;
                radial.Attr().endParameter = pe3.Attr().startParameter;
            }
        }

        return curve;
    }

    /// <summary>
    /// Projects Curve in parallel onto the plane through the middle of the composite face's
    /// projection surface, using the surface normal there as both plane normal and projection
    /// direction, and stores the result as ProjectedCurve. Curve and the projection surface must
    /// exist.
    /// </summary>
    internal void CreateProjectedCurve(IwMTNCompositeFace compositeFace)
    {
        IwVector2d viewOrigin = compositeFace.ProjectionSurface.NaturalUVDomain.Evaluate(0.5, 0.5);
        compositeFace.ProjectionSurface.EvaluateNormal(viewOrigin, true, true, out var rVNormal);
        compositeFace.ProjectionSurface.EvaluatePoint(viewOrigin, out var rViewOrigin);
        Curve.CreatePlaneProjection(IwProjectionType.Parallel, rViewOrigin, rVNormal, rVNormal, out var projCurve);
        ProjectedCurve = projCurve;
    }

    /// <summary>
    /// Gives the same list as GetMyPolyEdges and asserts when any entry is null.
    /// </summary>
    internal void GetOriginalPolyEdges(IwTArray<IwPolyEdge> origPolyEdges)
    {
        origPolyEdges.ReSet();
        GetMyPolyEdges(origPolyEdges);
        
        for (int i = 0; i < origPolyEdges.Size; i++)
        {
            origPolyEdges[i] = origPolyEdges[i];
            if (origPolyEdges[i] == null)
            {
                IwAssert.Fails();
            }
        }
    }

    internal void FinishAddingPolyEdges()
    {
    }

    /// <summary>
    /// Builds one connected run of half-edges from startEdge, restricted to edges in
    /// unorderedEdgeList. It extends forward with GetCCWExtension until there is no extension, the
    /// next start vertex has valence above 4, or the next edge is outside the list; then it extends
    /// backward with GetCWExtension under the same rules, prepending edges. polyLine is cleared
    /// first.
    /// </summary>
    internal void BuildConnectedEdgeList(IwPolyEdge startEdge, IwTArray<IwPolyEdge> unorderedEdgeList, IwTArray<IwPolyEdge> polyLine)
    {
        polyLine.ReSet();
        IwPolyEdge currEdge = startEdge;
        int index;
        bool done = false;
        while (!done)
        {
            // Revisiting an edge means the walk closed a loop. When the repeat sits at index 0 the
            // run is kept as is; otherwise the lead-in entries ahead of that index are removed.
            // Example: from x the walk x, a, b, c returns to a at index 1, and x is dropped,
            // leaving a, b, c.
            if (polyLine.FindElement(currEdge, out index))
            {
                done = true;
                if (index <= 0)
                {
                    break;
                }

                polyLine.RemoveAt(0, index);
            }
            else
            {
                polyLine.Add(currEdge);
                IwPolyEdge nextPoly = MeshToNurbs.GetCCWExtension(currEdge);
                if (nextPoly == null)
                {
                    done = true;
                    break;
                }

                if (nextPoly.StartVertex.Attr().valence > 4)
                {
                    done = true;
                    break;
                }

                if (!unorderedEdgeList.FindElement(nextPoly, out index))
                {
                    done = true;
                    break;
                }

                currEdge = nextPoly;
            }
        }

        currEdge = polyLine[0];
        done = false;
        while (!done)
        {
            if (currEdge.StartVertex.Attr().valence > 4)
            {
                done = true;
                return;
            }

            IwPolyEdge prevPoly = MeshToNurbs.GetCWExtension(currEdge);
            if (prevPoly == null || !unorderedEdgeList.FindElement(prevPoly, out index))
            {
                done = true;
                return;
            }

            // A backward step that reaches an edge already in the run stops, so a closed loop is
            // not extended twice.
            if (polyLine.FindElement(prevPoly, out index))
            {
                done = true;
                return;
            }

            polyLine.InsertAt(0, prevPoly);
            currEdge = prevPoly;
        }
    }

    /// <summary>
    /// Replaces the chain's order wholesale without touching edge attributes, so attributes stay
    /// consistent only when the new list holds edges already attached to this composite edge.
    /// </summary>
    internal void ReOrderPolyEdges(IwTArray<IwPolyEdge> newOrderedEdges)
    {
        m_edgeList.ReSet();
        m_edgeList.Append(newOrderedEdges);
    }

    /// <summary>
    /// List and per-edge attribute change together here and in AddPolyEdgeToEnd; RemovePolyEdge
    /// undoes both.
    /// </summary>
    internal void AddPolyEdgeToStart(IwPolyEdge edge)
    {
        m_edgeList.InsertAt(0, edge);
        edge.AddAttribute(this);
    }

    internal void AddPolyEdgeToEnd(IwPolyEdge edge)
    {
        m_edgeList.Add(edge);
        edge.AddAttribute(this);
    }

    internal void RemovePolyEdge(IwPolyEdge edge)
    {
        m_edgeList.RemoveElement(edge);
        edge.RemoveAttribute(this);
    }

    /// <summary>
    /// Cuts the chain before firstPolyEdgeOfNewCE: that edge and all after it move to a new
    /// composite edge, which is added to the composite face of this chain's first edge and
    /// returned. Example: [a, b, c, d] split at c leaves [a, b] here and returns [c, d]. Splitting
    /// at the first edge asserts and returns null; an edge not in the chain returns null. No curves
    /// are carried over to the new edge.
    /// </summary>
    internal IwMTNCompositeEdge SplitCompositeEdge(IwPolyEdge firstPolyEdgeOfNewCE)
    {
        IwTArray<IwPolyEdge> pes = new IwTArray<IwPolyEdge>();
        GetMyPolyEdges(pes);
        for (int i = 0; i < pes.Size; i++)
        {
            if (firstPolyEdgeOfNewCE == pes[i])
            {
                if (i == 0)
                {
                    IwAssert.Fails();

                    return null;
                }

                IwMTNCompositeEdge newCE = new IwMTNCompositeEdge(MeshToNurbs);
                // Iterates the snapshot pes rather than m_edgeList, so RemovePolyEdge does not
                // shift the indices being read.
                for (int j = i; j < pes.Size; j++)
                {
                    IwPolyEdge pe = pes[j];

                    RemovePolyEdge(pe);
                    newCE.AddPolyEdgeToEnd(pe);
                }

                MeshToNurbs.GetCompositeFaceOfFace(pes[0].PolyFace).CompositeEdges.Add(newCE);

                return newCE;
            }
        }

        return null;
    }

    /// <summary>
    /// Collects the connected polyline around this edge and sorts the composite edges along it. A
    /// queue starts with this edge; each composite edge taken from it contributes its edges and
    /// their radials to tmpEdges and queues the radial's composite edge. When the queue runs dry
    /// the polyline is built, and at a valence-4 end the composite edge beyond is queued so tracing
    /// carries on. Finally each visited composite edge is split wherever its edges switch between
    /// lying on the polyline and not, and the pieces go to the two lists.
    /// </summary>
    internal void TraceCompositeEdge(IwTArray<IwPolyEdge> origEdges, IwTArray<IwMTNCompositeEdge> compositeEdgesOnCurve, IwTArray<IwMTNCompositeEdge> compositeEdgesNotOnCurve)
    {
        origEdges.ReSet();
        compositeEdgesOnCurve.ReSet();
        compositeEdgesNotOnCurve.ReSet();

        IwTArray<IwPolyEdge> tmpEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
        IwTArray<IwMTNCompositeEdge> ceTraceList = new IwTArray<IwMTNCompositeEdge>();
        IwTArray<IwMTNCompositeEdge> ceDone = new IwTArray<IwMTNCompositeEdge>();
        ceTraceList.Add(this);
        bool done = false;
        bool foundBoundary = false;
        while (!done)
        {
            // foundBoundary keeps this extension step from repeating: it is set once an end
            // extension is found and cleared only when a new radial partner is queued.
            if (ceTraceList.Size == 0 && !foundBoundary && tmpEdges.Size > 0)
            {
                BuildConnectedEdgeList(tmpEdges[0], tmpEdges, origEdges);
                if (origEdges.Size == 0)
                {
                    IwAssert.Fails();

                    return;
                }

                if (origEdges[0].StartVertex.Attr().valence == 4)
                {
                    IwPolyEdge pe = MeshToNurbs.GetCWExtension(origEdges[0]);
                    if (pe != null)
                    {
                        foundBoundary = true;
                        IwMTNCompositeEdge ce = pe.GetMTNCompositeEdge();
                        if (ce != null)
                        {
                            ceTraceList.Add(ce);
                        }
                    }
                }

                if (origEdges.LastElement.EndVertex.Attr().valence == 4)
                {
                    IwPolyEdge pe2 = MeshToNurbs.GetCCWExtension(origEdges.LastElement);
                    if (pe2 != null)
                    {
                        foundBoundary = true;
                        IwMTNCompositeEdge ce2 = pe2.GetMTNCompositeEdge();
                        if (ce2 != null)
                        {
                            ceTraceList.Add(ce2);
                        }
                    }
                }
            }

            if (ceTraceList.Size == 0)
            {
                break;
            }

            IwMTNCompositeEdge nextCE = ceTraceList.FirstElement;
            ceTraceList.RemoveFirst();
            // ceDone keeps each composite edge from being processed twice when radials lead back
            // to it.
            if (!ceDone.FindElement(nextCE, out var _))
            {
                ceDone.Add(nextCE);
                nextCE.GetMyPolyEdges(edges);
                foreach (IwPolyEdge pe4 in edges)
                {
                    if (pe4.StartVertex == null)
                    {
                        IwAssert.Fails();
                    }

                    tmpEdges.AddUnique(pe4);
                    if (pe4.Radial != null)
                    {
                        tmpEdges.AddUnique(pe4.Radial);
                        IwMTNCompositeEdge otherCE = pe4.Radial.GetMTNCompositeEdge();
                        if (otherCE != null && !ceTraceList.FindElement(otherCE, out var _) && !ceDone.FindElement(otherCE, out var _))
                        {
                            ceTraceList.Add(otherCE);
                            foundBoundary = false;
                        }
                    }
                }
            }
        }

        if (tmpEdges.Size == 0)
        {
            return;
        }

        BuildConnectedEdgeList(tmpEdges[0], tmpEdges, origEdges);
        IwTArray<IwPolyEdge> orderedOtherEdges = new IwTArray<IwPolyEdge>();
        foreach (IwPolyEdge pe3 in origEdges)
        {
            if (pe3.Radial != null)
            {
                orderedOtherEdges.Add(pe3.Radial);
            }
        }

        IwMTNCompositeEdge lastCE = null;
        done = true;
        // Per composite edge, lastOnEdges holds 0 before the first edge, 1 while edges lie on the
        // polyline or its radials, and -1 while they do not; each change splits off the rest.
        // Example: [a, b, c, d] with a and b on the polyline gives [a, b] on-curve and a new [c,
        // d] off-curve.
        foreach (IwMTNCompositeEdge ce3 in ceDone)
        {
            ce3.GetMyPolyEdges(edges);
            int lastOnEdges = 0;
            lastCE = ce3;
            foreach (IwPolyEdge pe2 in edges)
            {
                bool bisOnCurveSide = false;
                bool bswitchCurve = false;
                if (origEdges.FindElement(pe2, out var _))
                {
                    bisOnCurveSide = true;
                }

                if (orderedOtherEdges.FindElement(pe2, out var _))
                {
                    bisOnCurveSide = true;
                }

                if (lastOnEdges == 0)
                {
                    if (bisOnCurveSide)
                    {
                        lastOnEdges = 1;
                    }
                    else
                    {
                        lastOnEdges = -1;
                    }
                }
                else if (bisOnCurveSide && lastOnEdges == -1)
                {
                    bswitchCurve = true;
                }
                else if (!bisOnCurveSide && lastOnEdges == 1)
                {
                    bswitchCurve = true;
                }

                if (!bswitchCurve)
                {
                    continue;
                }

                // Later splits continue on the new piece, since lastCE moves to it; pieces created
                // here join the composite face's list but not ceDone.
                IwMTNCompositeEdge newCE2 = lastCE.SplitCompositeEdge(pe2);
                if (newCE2 == null)
                {
                    IwAssert.Fails();
                }

                if (lastOnEdges == 1)
                {
                    compositeEdgesOnCurve.Add(lastCE);
                }

                if (lastOnEdges == -1)
                {
                    compositeEdgesNotOnCurve.Add(lastCE);
                }

                lastCE = newCE2;
                if (bisOnCurveSide)
                {
                    lastOnEdges = 1;
                }
                else
                {
                    lastOnEdges = -1;
                }
            }

            if (lastOnEdges == 1)
            {
                compositeEdgesOnCurve.Add(lastCE);
            }
            else
            {
                compositeEdgesNotOnCurve.Add(lastCE);
            }
        }
    }

    /// <summary>
    /// Rebuilds Curve and OffsetCurve so that Curve follows curveToZip where they touch. At each
    /// knot of Curve, its point is looked up on curveToZip within a millionth of curveToZip's
    /// approximate length; when found, curveToZip's tangent replaces Curve's own, flipped if it
    /// points backwards, and rescaled between the two curves' span lengths. Both curves are then
    /// re-interpolated as cubics over the same knots. Curve and OffsetCurve must both be non-null
    /// B-splines.
    /// </summary>
    internal void ZipToCurve(IwCurve curveToZip)
    {
        IwBSplineCurve curve = this.Curve as IwBSplineCurve;
        IwBSplineCurve offcurve = OffsetCurve as IwBSplineCurve;
        double dropTolerance = curveToZip.ApproximateLength(10) * 1e-06;
        IwTArray<IwVector3d> positions = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> positionTangents = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> offsetPositions = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> offsetTangents = new IwTArray<IwVector3d>();
        IwTArray<double> knots = new IwTArray<double>();
        Curve.GetKnots(knots);
        foreach (double knot in knots)
        {
            curve.Evaluate1st(knot, true, out var rPt, out var rTan);
            IwExtent1d spanAfter = curve.GetKnotSpanInterval(knot, true);
            IwExtent1d spanBefore = curve.GetKnotSpanInterval(knot, false);
            offcurve.Evaluate1st(knot, true, out var rOffPt, out var rOffTan);
            curveToZip.DropPoint(rPt, dropTolerance, out var found, out var zipParam, out var _);
            if (found)
            {
                IwExtent1d zipSpan = curveToZip.GetKnotSpanInterval(zipParam, true);
                curveToZip.Evaluate1st(zipParam, true, out var _, out var rZipTan);
                if (rZipTan.Dot(rTan) < 0.0)
                {
                    rZipTan = -rZipTan;
                    spanAfter = spanBefore;
                }

                // Tangents are parameter derivatives, so they are rescaled by the ratio of span
                // lengths: a zip span of 2 against a local span of 0.5 multiplies the tangent by
                // 4. A flipped tangent is measured against the span before the knot instead.
                rZipTan *= zipSpan.Length;
                rZipTan /= spanAfter.Length;
                positions.Add(rPt);
                positionTangents.Add(rZipTan);
                // The offset tangent keeps the zipped direction but takes its length ratio from
                // the old offset and curve derivatives, e.g. 1.5 when the offset derivative has
                // length 3 and the curve's 2.
                double ratio = rOffTan.Length() / rTan.Length();
                rZipTan *= ratio;
                offsetPositions.Add(rOffPt);
                offsetTangents.Add(rZipTan);
            }
            else
            {
                positions.Add(rPt);
                positionTangents.Add(rTan);
                offsetPositions.Add(rOffPt);
                offsetTangents.Add(rOffTan);
            }
        }

        IwCurve.CreateByInterpolateWithKnots(3, positions, positionTangents, knots, out var rCurve);
        if (rCurve != null)
        {
            Curve = rCurve;
        }

        IwCurve.CreateByInterpolateWithKnots(3, offsetPositions, offsetTangents, knots, out var rCurve2);
        if (rCurve2 != null)
        {
            OffsetCurve.Dispose();
            OffsetCurve = rCurve2;
        }
    }

    /// <summary>
    /// Drawing by mode: 0 draws the poly edges, 1 draws Curve, and 2 draws Curve in cyan,
    /// OffsetCurve in yellow and red rungs between them; other values draw nothing. Each knot span
    /// gets 21 rungs at j / 20 of the span, converted to normalized parameters so both curves are
    /// sampled at matching places; four knots give three spans and 63 rungs.
    /// </summary>
    internal void Draw(int mode)
    {
        if (mode == 0)
        {
            Draw();
        }

        if (mode == 1)
        {
            Curve.Draw();
        }

        if (mode == 2)
        {
            Gfx.Cyan();
            Curve.Draw();
            Gfx.Yellow();
            OffsetCurve.Draw();
            Gfx.Red();
            IwTArray<double> knots = new IwTArray<double>();
            Curve.GetKnots(knots);
            IwExtent1d ghor = Curve.NaturalInterval;
            for (int i = 1; i < knots.Size; i++)
            {
                IwExtent1d extent = new IwExtent1d(knots[i - 1], knots[i]);
                for (int j = 0; j <= 20; j++)
                {
                    double d = 1.0 * j / 20.0;
                    double s = extent.Evaluate(d);
                    ghor.Inversion(s, out var lp);
                    Curve.EvaluatePointNormalized(lp, out var rPt1);
                    OffsetCurve.EvaluatePointNormalized(lp, out var rPt2);
                    Gfx.DrawLine(rPt1, rPt2);
                }
            }
        }
    }

    internal void DrawAndShow()
    {
        Draw();
        Gfx.Show();
    }

    /// <summary>
    /// Draws every poly edge in cyan, then redraws the first in red to mark where the chain starts;
    /// the chain must not be empty.
    /// </summary>
    internal void Draw()
    {
        Gfx.Cyan();
        IwTArray<IwPolyEdge> pes = new IwTArray<IwPolyEdge>();
        GetMyPolyEdges(pes);
        foreach (IwPolyEdge pe in pes)
        {
            pe.Draw();
        }

        Gfx.Red();
        pes[0].Draw();
    }

    /// <summary>
    /// m_debugCount and NodeNumber are appended with nothing between them, so 12 and 7 print as
    /// "#127". GetFirstPolyEdge and GetLastPolyEdge are called, so the chain must hold an edge.
    /// </summary>
    public override string ToString()
    {
        return new StringBuilder()
            .Append("IwMTNCompositeEdge #").Append(m_debugCount).Append(NodeNumber)
            .Append(" Number Edges=")
            .Append(GetMyPolyEdgeCount())
            .Append(GetFirstPolyEdge().StartPoint.ToString())
            .Append(GetLastPolyEdge().EndPoint.ToString())
            .ToString();
    }

    internal void FindAdjacentFaces()
    {
    }

    /// <summary>
    /// Orders composite edges by CrossCurvatureChange, smallest first; equal values, and any
    /// comparison involving NaN, give 0.
    /// </summary>
    private class SortByCrossCurvatureChangeAscendingHelper : IComparer
    {
        int IComparer.Compare(object a, object b)
        {
            IwMTNCompositeEdge ce1 = (IwMTNCompositeEdge)a;
            IwMTNCompositeEdge ce2 = (IwMTNCompositeEdge)b;
            if (ce1.CrossCurvatureChange > ce2.CrossCurvatureChange)
            {
                return 1;
            }

            if (ce1.CrossCurvatureChange < ce2.CrossCurvatureChange)
            {
                return -1;
            }

            return 0;
        }
    }

    internal static IComparer GetSortByCrossCurvatureChange()
    {
        return new SortByCrossCurvatureChangeAscendingHelper();
    }

    /// <summary>
    /// Sorts DataArray with Array.Sort after SetDataSize is given the current Size; an empty array
    /// is left alone.
    /// </summary>
    internal static void SortArrayOfCompositeEdges(IwTArray<IwMTNCompositeEdge> compositeEdges, IComparer comparer)
    {
        if (compositeEdges.Size != 0)
        {
            compositeEdges.SetDataSize(compositeEdges.Size);
            Array.Sort(compositeEdges.DataArray, comparer);
        }
    }

    /// <summary>
    /// Orders poly edges by the radiusOfCurvature on their attributes, smallest first.
    /// </summary>
    private class SortEdgesByCurvatureAscendingHelper : IComparer
    {
        int IComparer.Compare(object a, object b)
        {
            IwPolyEdge ed1 = (IwPolyEdge)a;
            IwPolyEdge ed2 = (IwPolyEdge)b;
            if (ed1.Attr().radiusOfCurvature > ed2.Attr().radiusOfCurvature)
            {
                return 1;
            }

            if (ed1.Attr().radiusOfCurvature < ed2.Attr().radiusOfCurvature)
            {
                return -1;
            }

            return 0;
        }
    }

    internal static IComparer GetSortEdgesByCurvature()
    {
        return new SortEdgesByCurvatureAscendingHelper();
    }

    internal static void SortArrayOfEdges(IwTArray<IwPolyEdge> edges, IComparer comparer)
    {
        if (edges.Size != 0)
        {
            edges.SetDataSize(edges.Size);
            Array.Sort(edges.DataArray, comparer);
        }
    }

    /// <summary>
    /// Finds the edge nearest to point: each edge reports a parameter and distance from its own
    /// DropPoint, and only a strictly smaller distance replaces the best, so ties keep the earlier
    /// index. Example: distances 0.3, 0.1, 0.1 give index 1. An empty array leaves the very large
    /// start values in place and asserts.
    /// </summary>
    internal static void DropPointOnEdgesArray(IwVector3d point, IwTArray<IwPolyEdge> edgeArray, out int edgeIdx, out double edgeParam, out double rDistance)
    {
        edgeIdx = 99999999;
        edgeParam = 1.7976931348623158e+307;
        rDistance = 1.7976931348623158e+307;
        double minesqt = 1.7976931348623158e+307;
        for (int i = 0; i < edgeArray.Size; i++)
        {
            IwPolyEdge pe = edgeArray[i];
            double tempedgeparam = 0.0;
            double tempRDist = 0.0;
            pe.DropPoint(point, out tempedgeparam, out tempRDist);
            if (tempRDist < minesqt)
            {
                minesqt = tempRDist;
                edgeIdx = i;
                edgeParam = tempedgeparam;
                rDistance = tempRDist;
            }
        }

        if (edgeIdx == 99999999 || edgeParam == 1.7976931348623158e+307 || rDistance == 1.7976931348623158e+307)
        {
            IwAssert.Fails();
        }
    }

    /// <summary>
    /// Searches the chain's own edges or, with dropOnorigMeshEdges false, the minimal-path edges
    /// from FindMinimalDistPath.
    /// </summary>
    internal void DropPoint(IwVector3d point, bool dropOnorigMeshEdges, out int edgeIdx, out double edgeParam, out double rDistance)
    {
        edgeIdx = 99999999;
        edgeParam = 1.7976931348623158e+307;
        rDistance = 1.7976931348623158e+307;
        IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
        if (dropOnorigMeshEdges)
        {
            GetMyPolyEdges(edgeArray);
        }
        else
        {
            edgeArray.Append(minimalPathEdges);
        }

        DropPointOnEdgesArray(point, edgeArray, out edgeIdx, out edgeParam, out rDistance);
    }

    /// <summary>
    /// Finds a shortest mesh path that stays within chordHeightTol of the chain's vertices between
    /// edges startIdx and endIdx. It starts with the two end vertices as path sources and, while
    /// some intermediate vertex lies farther than the tolerance from the path, adds the midpoint
    /// between each pair of neighbouring sample indices. The last path found is stored in
    /// minimalPathEdges, even when the loop stops on maxSubDNum or on running out of new indices.
    /// </summary>
    internal void FindMinimalDistPath(int startIdx, int endIdx, double chordHeightTol, double maxSubDNum)
    {
        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
        GetMyPolyEdges(edges);
        IwTArray<IwPolyVertex> pVertices = new IwTArray<IwPolyVertex>();
        for (int i = startIdx; i <= endIdx; i++)
        {
            pVertices.Add(edges[i].StartVertex);
        }

        pVertices.Add(edges[endIdx].EndVertex);
        // A range that starts and ends at the same vertex leaves minimalPathEdges as it was.
        if (pVertices.FirstElement == pVertices.LastElement)
        {
            return;
        }

        int loopCount = 0;
        bool done = false;
        IwTArray<int> IdxArray = new IwTArray<int>();
        IdxArray.Add(0);
        IdxArray.Add(pVertices.Size - 1);
        IwTArray<IwPolyEdge> pStartEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> minEdge = new IwTArray<IwPolyEdge>();
        while (!done)
        {
            if (++loopCount > maxSubDNum)
            {
                break;
            }

            IwTArray<IwPolyVertex> pMinimalPathSrc = new IwTArray<IwPolyVertex>();
            for (int j = 0; j < IdxArray.Size; j++)
            {
                int idx = IdxArray[j];
                pVertices[idx].GetStartingPolyEdges(pStartEdges);
                pMinimalPathSrc.Add(pStartEdges[0].StartVertex);
            }

            IwMinimalPathOnMesh.FindMinimalPathFromVertices(pMinimalPathSrc, minEdge);
            double maxdist = 0.0;
            for (int i2 = 1; i2 < pVertices.Size - 1; i2++)
            {
                int edgeIdx = 0;
                double edgeParam = 0.0;
                double rDistance = 0.0;
                DropPointOnEdgesArray(pVertices[i2].Point, minEdge, out edgeIdx, out edgeParam, out rDistance);
                if (rDistance > maxdist)
                {
                    maxdist = rDistance;
                }
            }

            if (maxdist < chordHeightTol)
            {
                break;
            }

            IwTArray<int> newIdxArray = new IwTArray<int>();
            int prevSize = IdxArray.Size;
            newIdxArray.Add(IdxArray[0]);
            // Example with nine vertices: sample indices grow from 0, 8 to 0, 4, 8 to 0, 2, 4, 6,
            // 8 to all of 0 through 8; the next round adds none, and the unchanged size ends the
            // loop.
            for (int k = 1; k < IdxArray.Size; k++)
            {
                int idx2 = (IdxArray[k - 1] + IdxArray[k]) / 2;
                if (idx2 != IdxArray[k - 1] && idx2 != IdxArray[k])
                {
                    newIdxArray.Add(idx2);
                }
            }

            newIdxArray.Add(IdxArray.LastElement);
            if (prevSize == newIdxArray.Size)
            {
                break;
            }

            IdxArray.ReSet();
            IdxArray.Append(newIdxArray);
        }

        minimalPathEdges.ReSet();
        minimalPathEdges.Append(minEdge);
    }

    /// <summary>
    /// Fits a curve on surf through DataPts: every point is dropped to (u, v), the fit is done in
    /// parameter space and then lifted back onto the surface with LiftCurve. rUVCurve receives the
    /// UV fit and rCurve the lifted curve.
    /// </summary>
    internal static void ComputeApproximateCurveOnSurfaceByPointWithEndVectors(IwTArray<IwVector3d> DataPts, IwVector3d startVec, IwVector3d endVec, bool useStartEndTangents, IwSurface surf, double maxApproxRatio, double GeometryTol, out IwCurve rUVCurve, out IwCurve rCurve)
    {
        rUVCurve = null;
        rCurve = null;
        surf.DropPoint(DataPts[0], out var tanPt1);
        surf.DropPoint(DataPts[DataPts.Size - 1], out var tanPt2);
        IwTArray<IwVector3d> UVDataPts = new IwTArray<IwVector3d>();
        UVDataPts.Add(tanPt1);
        for (int i = 1; i < DataPts.Size - 1; i++)
        {
            IwVector3d dataPt = DataPts[i];
            surf.DropPoint(dataPt, out var uvDataPt);
            UVDataPts.Add(uvDataPt);
        }

        UVDataPts.Add(tanPt2);
        IwTArray<IwVector3d> uvTangents = new IwTArray<IwVector3d>();
        // End vectors are dropped into parameter space at the first and last points and then set
        // to five times the adjacent UV chord length; a first chord of 0.02 gives a start tangent
        // of length 0.1.
        if (useStartEndTangents)
        {
            surf.DropVector(tanPt1, true, true, startVec, out var uvTan);
            surf.DropVector(tanPt2, true, true, endVec, out var uvTan2);
            uvTangents.Add(uvTan);
            uvTangents.Add(uvTan2);
        }

        IwBSplineCurve uvCurve = null;
        double dPtDist1 = UVDataPts[0].DistanceBetween(UVDataPts[1]);
        double dPtDist2 = UVDataPts.NextToLastElement.DistanceBetween(UVDataPts.LastElement);
        IwTArray<IwVector3d> UVTans = new IwTArray<IwVector3d>();
        double magSF = 5.0;
        if (useStartEndTangents)
        {
            UVTans.Add(magSF * dPtDist1 * uvTangents[0] / uvTangents[0].Length());
            UVTans.Add(magSF * dPtDist2 * uvTangents[1] / uvTangents[1].Length());
        }

        // Three or fewer points use interpolation; the tangents are cut back to one chord length
        // and read as UVTans[0] and UVTans[1], so this path needs useStartEndTangents to be true.
        if (UVDataPts.Size <= 3)
        {
            UVTans[0] = UVTans[0] / magSF;
            UVTans[1] = UVTans[1] / magSF;
            if (UVDataPts.Size == 3)
            {
                // The middle of three points is pulled halfway toward the midpoint of the ends:
                // ends (0, 0) and (2, 0) with middle (1, 1) give (1, 0.5).
                IwVector3d midPt = (UVDataPts[0] + UVDataPts.LastElement) / 2.0;
                midPt = (midPt + UVDataPts[1]) / 2.0;
                UVDataPts[1] = midPt;
            }

            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.ChordLength, 3, 3, UVDataPts, UVTans, null, true, out uvCurve);
        }
        else
        {
            // Starts at degree min(5, n), capped at 4 without end tangents, and raises it by 2
            // while any data point lies farther from the fit than the average UV chord times
            // maxApproxRatio. The cap at DataPts.Size ends the loop: with 6 points the degree goes
            // 5, then 6, and a further miss keeps the degree-6 curve.
            int degree = Math.Min(5, UVDataPts.Size);
            if (!useStartEndTangents)
            {
                degree = Math.Min(degree, 4);
            }

            double sumMagDists = 0.0;
            for (int j = 1; j < UVDataPts.Size; j++)
            {
                sumMagDists += UVDataPts[j].DistanceBetween(UVDataPts[j - 1]);
            }

            double aveChordDist = sumMagDists / (UVDataPts.Size - 1);
            bool bredo = true;
            while (bredo)
            {
                bredo = false;
                IwBSplineCurve.CreateApproximatingCurve(degree, IwCurveParameterizationType.ChordLength, 3, 3, UVDataPts, null, UVTans, null, out uvCurve);
                foreach (IwVector3d uvDataPt2 in UVDataPts)
                {
                    uvCurve.DropPoint(uvDataPt2, aveChordDist * maxApproxRatio, out var found, out var _, out var _);
                    if (!found)
                    {
                        bredo = true;
                        break;
                    }
                }

                if (!bredo)
                {
                    break;
                }

                int prevDegree = degree;
                degree += 2;
                degree = Math.Min(degree, DataPts.Size);
                if (degree == prevDegree)
                {
                    break;
                }

                uvCurve.Dispose();
                uvCurve = null;
            }
        }

        if (uvCurve == null)
        {
            IwAssert.Fails();
        }

        rUVCurve = uvCurve;
        surf.LiftCurve(uvCurve, GeometryTol, out var _, out var outCurve);
        if (outCurve == null)
        {
            IwAssert.Fails();
        }

        rCurve = outCurve;
    }

    /// <summary>
    /// True when any edge of the chain is lamina; the scan stops at the first one.
    /// </summary>
    internal bool HasLaminaEdgeInOrigEdges()
    {
        bool bhasLaminaEdge = false;
        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
        GetMyPolyEdges(edges);
        foreach (IwPolyEdge pe in edges)
        {
            if (pe.IsLamina())
            {
                bhasLaminaEdge = true;

                break;
            }
        }

        return bhasLaminaEdge;
    }

    /// <summary>
    /// Fits Curve on the composite face's PointSurface, preferring the minimal-path edges as point
    /// source. That choice is checked at the start vertex against the minimal paths of the two
    /// neighbouring composite edges there, and falls back to the chain's own edges when the minimal
    /// path is empty, a neighbour has none, the chain has a lamina edge, or the checks find it
    /// sharing edges with a neighbour's path. rbShareMinimalEdgesWithAdjacentCE reports the
    /// fallback. The UV curve, surface and lifted curve are stored together.
    /// </summary>
    internal void ComputeCurveOnCompositeEdgeByMinimalPath(double maxApproxRatio, ref bool rbShareMinimalEdgesWithAdjacentCE)
    {
        rbShareMinimalEdgesWithAdjacentCE = false;
        IwTArray<IwPolyEdge> tanEdges = minimalPathEdges;
        bool bTanEdgesWereIncorrect = false;
        bool bIsClosed = true;
        IwVector3d initialTan1 = default(IwVector3d);
        IwVector3d lastTan = default(IwVector3d);
        bool bisLaminaEdge = HasLaminaEdgeInOrigEdges();
        if (minimalPathEdges.Size != 0 && !bisLaminaEdge)
        {
            initialTan1 = minimalPathEdges.FirstElement.CCWVector;
            lastTan = minimalPathEdges.LastElement.CCWVector;
            IwPolyEdge polyEdge = GetFirstPolyEdge();
            IwPolyEdge nextPE = polyEdge.CWPolyEdge;
            // The neighbours are the CW neighbour of the first edge and the CCW neighbour of its
            // radial, so the first edge must have a radial on this path.
            IwPolyEdge prevPE = polyEdge.Radial.CCWPolyEdge;
            double dstart = polyEdge.CalculatePositiveCCWAngleDeg();
            double dend = prevPE.CalculatePositiveCCWAngleDeg();
            IwVector3d normal = polyEdge.Attr().startVertexNormal;
            IwVector3d normalV1 = minimalPathEdges.FirstElement.CCWVector;
            IwVector3d normalV2 = default(IwVector3d);
            IwVector3d normalV3 = default(IwVector3d);
            IwMTNCompositeEdge ceOfncmc = nextPE.GetMTNCompositeEdge();
            IwMTNCompositeEdge ceOfpmc = prevPE.GetMTNCompositeEdge();
            if (ceOfncmc.minimalPathEdges.Size > 0 && ceOfpmc.minimalPathEdges.Size > 0)
            {
                bIsClosed = false;
                bool bNCisLamina = ceOfncmc.HasLaminaEdgeInOrigEdges();
                bool bPCisLamina = ceOfpmc.HasLaminaEdgeInOrigEdges();
                // Each neighbour's direction away from the shared start vertex comes from its
                // minimal path, or from its own edges when it has a lamina edge; which end is read
                // depends on whether that neighbour starts at this vertex.
                if (ceOfncmc.GetFirstPolyEdge().StartVertex == polyEdge.StartVertex)
                {
                    if (!bNCisLamina)
                    {
                        normalV2 = ceOfncmc.minimalPathEdges.FirstElement.CCWVector;
                    }
                    else
                    {
                        normalV2 = ceOfncmc.GetFirstPolyEdge().CCWVector;
                    }
                }
                else if (!bNCisLamina)
                {
                    normalV2 = ceOfncmc.minimalPathEdges.LastElement.CWVector;
                }
                else
                {
                    normalV2 = ceOfncmc.GetLastPolyEdge().CWVector;
                }

                if (ceOfpmc.GetFirstPolyEdge().StartVertex == polyEdge.StartVertex)
                {
                    if (!bPCisLamina)
                    {
                        normalV3 = ceOfpmc.minimalPathEdges.FirstElement.CCWVector;
                    }
                    else
                    {
                        normalV3 = ceOfpmc.GetFirstPolyEdge().CCWVector;
                    }
                }
                else if (!bPCisLamina)
                {
                    normalV3 = ceOfpmc.minimalPathEdges.LastElement.CWVector;
                }
                else
                {
                    normalV3 = ceOfpmc.GetLastPolyEdge().CWVector;
                }

                // Angles are measured around the start normal and folded into the range above -180
                // up to 180, so 300 becomes -60.
                double angle = normal.CCWAngleBetweenInDegrees(normalV1, normalV2);
                double angle2 = normal.CCWAngleBetweenInDegrees(normalV3, normalV1);
                if (angle > 180.0)
                {
                    angle = -1.0 * (360.0 - angle);
                }

                if (angle2 > 180.0)
                {
                    angle2 = -1.0 * (360.0 - angle2);
                }

                bool btoSimpleTangentEdges = false;
                // A product below 1e-12 means the path's turn and the corner angle disagree in
                // sign or one is zero; that, or either angle under 20 degrees, triggers the
                // shared-edge test below.
                if (dstart * angle < 1E-12)
                {
                    btoSimpleTangentEdges = true;
                }

                if (dend * angle2 < 1E-12)
                {
                    btoSimpleTangentEdges = true;
                }

                if (angle < 20.0 || angle2 < 20.0)
                {
                    btoSimpleTangentEdges = true;
                }

                if (btoSimpleTangentEdges)
                {
                    IwTArray<IwPolyEdge> comEdges = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyEdge> ncEdges = new IwTArray<IwPolyEdge>();
                    foreach (IwPolyEdge ncpe in ceOfncmc.minimalPathEdges)
                    {
                        if (ncpe.Radial != null)
                        {
                            ncEdges.Add(ncpe.Radial);
                        }
                    }

                    // Edges shared with either neighbour's minimal path, directly or as radials,
                    // mark the minimal path as unusable for tangents.
                    minimalPathEdges.FindCommonElements(ceOfncmc.minimalPathEdges, comEdges);
                    if (comEdges.Size > 0)
                    {
                        bTanEdgesWereIncorrect = true;
                    }

                    minimalPathEdges.FindCommonElements(ncEdges, comEdges);
                    if (comEdges.Size > 0)
                    {
                        bTanEdgesWereIncorrect = true;
                    }

                    if (!bTanEdgesWereIncorrect)
                    {
                        ncEdges.ReSet();
                        foreach (IwPolyEdge pcpe in ceOfpmc.minimalPathEdges)
                        {
                            if (pcpe.Radial != null)
                            {
                                ncEdges.Add(pcpe.Radial);
                            }
                        }

                        minimalPathEdges.FindCommonElements(ceOfpmc.minimalPathEdges, comEdges);
                        if (comEdges.Size > 0)
                        {
                            bTanEdgesWereIncorrect = true;
                        }

                        minimalPathEdges.FindCommonElements(ncEdges, comEdges);
                        if (comEdges.Size > 0)
                        {
                            bTanEdgesWereIncorrect = true;
                        }
                    }
                }
            }
        }

        if (bTanEdgesWereIncorrect || minimalPathEdges.Size == 0 || bIsClosed || bisLaminaEdge)
        {
            rbShareMinimalEdgesWithAdjacentCE = true;
            IwTArray<IwPolyEdge> ascription = new IwTArray<IwPolyEdge>();
            GetMyPolyEdges(ascription);
            // Lamina chains take end tangents from the converter's CalculateOptimalTanVectors;
            // otherwise the first and last edge directions are used.
            if (bisLaminaEdge)
            {
                MeshToNurbs.CalculateOptimalTanVectors(ascription, useStartVertex: true, out initialTan1);
                MeshToNurbs.CalculateOptimalTanVectors(ascription, useStartVertex: false, out lastTan);
            }
            else
            {
                initialTan1 = ascription.FirstElement.CCWVector;
                lastTan = ascription.LastElement.CCWVector;
            }

            tanEdges = ascription;
        }

        IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
        for (int i = 0; i < tanEdges.Size; i++)
        {
            IwPolyEdge pe = tanEdges[i];
            pnts.Add(pe.StartPoint);
        }

        pnts.Add(tanEdges.LastElement.EndPoint);
        IwCurve uvCurve = null;
        IwCurve outCurve = null;
        // The composite face on this side supplies the fitting surface; a missing surface asserts.
        IwSurface dropSurf = GetCompositeFace().PointSurface;
        double tol = MeshToNurbs.BrepGeometryTolerance;
        if (dropSurf == null)
        {
            IwAssert.Fails();
        }

        ComputeApproximateCurveOnSurfaceByPointWithEndVectors(pnts, initialTan1, lastTan, true, dropSurf, maxApproxRatio, tol, out uvCurve, out outCurve);
        if (uvCurve == null)
        {
            IwAssert.Fails();
        }

        if (outCurve == null)
        {
            IwAssert.Fails();
        }

        UVCurveOfTanSurf = uvCurve;
        TangentSurface = dropSurf;
        Curve = outCurve;
    }

    /// <summary>
    /// Fits Curve on dropSurface, or on the composite face's PointSurface when none is given,
    /// always from the chain's own vertices with tangents from CalculateOptimalTanVectors. Ends
    /// near a brep vertex are snapped onto it, and the UV curve, surface and lifted curve are
    /// stored together as in the minimal-path variant.
    /// </summary>
    internal void ComputeCurveOnCompositeEdgeDirect(double maxApproxRatio, IwSurface dropSurface)
    {
        IwVector3d initialTan = default(IwVector3d);
        IwVector3d lastTan = default(IwVector3d);
        IwTArray<IwPolyEdge> ascription = new IwTArray<IwPolyEdge>();
        GetMyPolyEdges(ascription);
        MeshToNurbs.CalculateOptimalTanVectors(ascription, true, out initialTan);
        MeshToNurbs.CalculateOptimalTanVectors(ascription, false, out lastTan);
        IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
        for (int i = 0; i < ascription.Size; i++)
        {
            IwPolyEdge pe = ascription[i];
            pnts.Add(pe.StartPoint);
        }

        pnts.Add(ascription.LastElement.EndPoint);
        IwCurve uvCurve = null;
        IwCurve outCurve = null;
        IwSurface dropSurf = dropSurface;
        if (dropSurf == null)
        {
            dropSurf = GetCompositeFace().PointSurface;
        }

        double tol = MeshToNurbs.BrepGeometryTolerance;
        if (dropSurf == null)
        {
            IwAssert.Fails();
        }

        MeshToNurbs.GetStartEndBrepVertices(this, out var vertexAtStart, out var vertexAtEnd);
        // Start snap: with the vertex at distance mag from the first point, following points
        // closer than 3 * mag to the first are removed while more than three points remain, then
        // the first point becomes the vertex. Example: mag 0.01 removes points within 0.03; a mag
        // of 0 removes nothing.
        if (vertexAtStart != null)
        {
            IwVector3d p = vertexAtStart.Point;
            double mag = pnts[0].DistanceBetween(p);
            while (pnts.Size > 3)
            {
                if (!(pnts[0].DistanceBetween(pnts[1]) < 3.0 * mag))
                {
                    break;
                }

                pnts.RemoveAt(1);
            }

            pnts[0] = p;
        }

        if (vertexAtEnd != null)
        {
            IwVector3d p2 = vertexAtEnd.Point;
            double mag2 = pnts.LastElement.DistanceBetween(p2);
            while (pnts.Size > 3)
            {
                if (!(pnts.LastElement.DistanceBetween(pnts[pnts.Size - 2]) < 3.0 * mag2))
                {
                    break;
                }

                pnts.RemoveAt(pnts.Size - 2);
            }

            // The end is handled the same way, removing points just before the last one, and the
            // last point is replaced by the vertex.
            pnts.RemoveLast();
            pnts.Add(p2);
        }

        bool bUseStartEndTangents = true;
        ComputeApproximateCurveOnSurfaceByPointWithEndVectors(pnts, initialTan, lastTan, bUseStartEndTangents, dropSurf, maxApproxRatio, tol, out uvCurve, out outCurve);
        if (uvCurve == null)
        {
            IwAssert.Fails();
        }

        if (outCurve == null)
        {
            IwAssert.Fails();
        }

        UVCurveOfTanSurf = uvCurve;
        TangentSurface = dropSurf;
        Curve = outCurve;
    }

    /// <summary>
    /// Bounds every vertex of the chain, its start points plus the last end point; the box starts
    /// from Init, and the chain must not be empty.
    /// </summary>
    internal void CalculateBoundingBox(out IwExtent3d rBBox)
    {
        rBBox = default(IwExtent3d);
        rBBox.Init();
        IwTArray<IwPolyEdge> origEdges = new IwTArray<IwPolyEdge>();
        GetMyPolyEdges(origEdges);
        for (int i = 0; i < origEdges.Size; i++)
        {
            IwVector3d v = origEdges[i].StartPoint;
            rBBox.AddPoint3d(v);
        }

        IwVector3d v2 = origEdges.LastElement.EndPoint;
        rBBox.AddPoint3d(v2);
    }
}
