/*
 * Keeps an ordered chain of mesh poly edges as a blind-data attribute, together with the curves
 * built over that chain: Curve, OffsetCurve, and a UV curve on TangentSurface. Topology queries
 * walk the chain's two ends through the Radial, CW and CCW poly-edge links to find mirrored,
 * paired and neighboring composites and the composite faces beside them. Predicates such as
 * IsQuadExtendable, TryBuildPatch and HasSimilarCurvatureRadii read per-edge and per-vertex
 * attributes (valence, smoothness, radius of curvature) and test them against limits held by the
 * owning IwMeshToNurbs. Curves come either from the chain alone (ComputeCurveFromEdges,
 * ApproximateCurve) or from BuildCurves, which fits one curve across a group of linked composites
 * and trims out a piece for each. The edge list must be filled before nearly every other call, and
 * Dispose releases Curve, OffsetCurve, TangentSurface, UVCurveOfTanSurf and both edge lists.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;

#endregion	// Using directives
	
namespace Teltazo.SolidsApplications
{
	#region Type and Description
	
	/// <summary>
    /// Composite edge
	/// </summary>
	#endregion	// Type and Description
	
	#region Base Class(es), Implemented Interface(s), and Class Attribute(s)

	[Serializable] public partial class IwMTNCompositeEdge
        : IwAttribute
	{
		#region Private data members

        /// <summary>
        /// Type id handed to the IwAttribute base constructor, where it is paired with BlindData
        /// behavior.
        /// </summary>
        internal const Int32 AttributeTypeId = 10002;

        /// <summary>
        /// Backing field of Curve; Dispose disposes whatever it holds at that moment.
        /// </summary>
        private IwCurve m_curve = null;
        
        /// <summary>
        /// Static count of constructed instances. Each constructor increments it and copies the new
        /// value into m_lDebugCount, so the first composite gets 1, the second 2, and so on;
        /// ToString prints that number.
        /// </summary>
        internal static Int32 CreatedCount = 0;
        internal Int32 m_lDebugCount = 0;

        #endregion	// Private data members

        #region Internal Constructors

		/// <summary>
		/// Keeps the owning IwMeshToNurbs, which most methods later use for tolerances, angle
		/// limits, composite-face lookup and curve builders. The edge list starts empty, so edges
		/// must be added through SetEdges, AppendEdge or PrependEdge before the first/last
		/// accessors are called.
		/// </summary>
		internal IwMTNCompositeEdge(IwMeshToNurbs meshToNurbs)
            : base(IwMTNCompositeEdge.AttributeTypeId, IwAttributeBehaviorType.BlindData)
		{
            CreatedCount++;
            m_lDebugCount = CreatedCount;
            this.MeshToNurbs = meshToNurbs;
		}

        #endregion	// Internal Constructors

        #region Internal Properties

        internal IwMeshToNurbs MeshToNurbs { get; set; }
        /// <summary>
        /// Compared against IwCompositeEdgeType.Boundary in GetBlendSections to choose brep edge
        /// and vertex blend sections.
        /// </summary>
        internal IwCompositeEdgeType EdgeType { get; set; }
        /// <summary>
        /// Set to Linear by ComputeCurveFromEdges when the fitted curve passes the IsLine test;
        /// nothing in this class sets any other value.
        /// </summary>
        internal IwMTNEdgeShapeType ShapeType { get; set; }

        /// <summary>
        /// Model-space curve of the chain. It is produced by ComputeCurveFromEdges,
        /// ApproximateCurve, BuildCurves, ComputeOptimalTangents or BuildTangentCurve and replaced
        /// by UpdateCurvesFromSpline; ResetApproximation disposes and clears it.
        /// </summary>
        internal IwCurve Curve { get { return this.m_curve; } set { this.m_curve = value; } }

        /// <summary>
        /// Companion curve returned by MakeCurveFromPolyEdgesPointsNormals. When it is present,
        /// GetBlendSections builds a ruled section between Curve and this curve instead of any
        /// other kind of section.
        /// </summary>
        internal IwCurve OffsetCurve { get; set; }

        /// <summary>
        /// Surface whose parameter space holds UVCurveOfTanSurf; GetNormalAtParameter and
        /// AddTangentBlendSection need both values set.
        /// </summary>
        internal IwSurface TangentSurface { get; set; }

        /// <summary>
        /// Curve in the parameter space of TangentSurface, with x and y read as u and v.
        /// FitCurveToPoints produces it, and AddTangentBlendSection derives it by dropping Curve
        /// onto TangentSurface when it is missing.
        /// </summary>
        internal IwCurve UVCurveOfTanSurf { get; set; }

        internal Boolean IsSilhouette { get; set; }
        /// <summary>
        /// Curvature difference written by UpdateCrossCurvatureChange, or a very large value when
        /// that method exits before computing it.
        /// </summary>
        internal Double CrossCurvatureChange { get; set; }

        internal Boolean IsCanidateForMoreGrowth { get; set; }
        internal Double EdgeTurningAngleDeg { get; set; }

        internal IwCurve ProjectedCurve { get; set; }
        internal Boolean UseEndTangents { get; set; }
        /// <summary>
        /// Stepped 0→3→5→10→1000 by ResetApproximation; any other value is left unchanged there.
        /// </summary>
        internal Int32 NumInteriorPoints { get; set; }

        /// <summary>
        /// Ordered chain of poly edges. The first edge's start vertex is the composite's start and
        /// the last edge's end vertex is its end; most queries read only these two ends.
        /// </summary>
        internal IwTArray<IwPolyEdge> m_edgeList = new IwTArray<IwPolyEdge>();

        /// <summary>
        /// Path edges found by RefineMinimalPath. ComputeOptimalTangents fits through these instead
        /// of the chain when they do not overlap the neighboring composites' paths.
        /// </summary>
        internal IwTArray<IwPolyEdge> minimalPathEdges = new IwTArray<IwPolyEdge>();

        /// <summary>
        /// Returns the stored list itself, not a copy, so changes made through it alter
        /// minimalPathEdges directly.
        /// </summary>
        internal IwTArray<IwPolyEdge> ReTopoEdges { get { return this.minimalPathEdges; } }

        #endregion  // Internal Properties

        #region IwAttribute Overrides

        /// <summary>
        /// Releases the owned geometry and lists once, and only on explicit disposal;
        /// ProjectedCurve is not released here. TangentSurface can be the composite face's
        /// PointSurface object itself, since ComputeOptimalTangents and BuildTangentCurve assign
        /// that surface directly.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (this.IsDisposed == false)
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

                    // The base class is disposed only inside the disposing branch.
                    base.Dispose(disposing);
                }
            }
        }

        #endregion  // IwAttribute Overrides

        internal void CheckQuadSize()
        {
            Double dQuadSize = this.MeshToNurbs.QuadSize;
        }

        /// <summary>
        /// Returns the first chain edge. An empty chain is reported through IwAssert.Fails, so
        /// callers that can meet an empty composite test GetEdgeCount first, as GetCCWNeighbor,
        /// GetMatchingRadialEdge and IsQuadExtendable do.
        /// </summary>
        internal IwPolyEdge GetFirstEdge()
        {
            if (this.m_edgeList.Size == 0)
            {
                IwAssert.Fails();
            }

            return (this.m_edgeList[0]);
        }

        /// <summary>
        /// Start point of the first edge, where the composite begins; it uses the same empty-chain
        /// check as GetFirstEdge.
        /// </summary>
        internal IwVector3d GetStartPoint()
        {
            if (this.m_edgeList.Size == 0)
            {
                IwAssert.Fails();
            }

            return (this.m_edgeList[0].StartPoint);
        }

        /// <summary>
        /// End point of the last edge, where the composite ends.
        /// </summary>
        internal IwVector3d GetEndPoint()
        {
            if (this.m_edgeList.Size == 0)
            {
                IwAssert.Fails();
            }

            return (this.m_edgeList.LastElement.EndPoint);
        }

        /// <summary>
        /// Start vertex of the composite, read from the first edge.
        /// </summary>
        internal IwPolyVertex GetStartVertex()
        {
            IwPolyEdge edge = GetFirstEdge();
            if (edge == null)
            {
                IwAssert.Fails();
            }

            return (edge.StartVertex);
        }

        /// <summary>
        /// End vertex of the composite, read from the last edge.
        /// </summary>
        internal IwPolyVertex GetEndVertex()
        {
            IwPolyEdge edge = GetLastEdge();
            if (edge == null)
            {
                IwAssert.Fails();
            }

            return (edge.EndVertex);
        }

        internal IwPolyEdge GetLastEdge()
        {
            if (this.m_edgeList.Size == 0)
            {
                IwAssert.Fails();
            }

            return (this.m_edgeList.LastElement);
        }

        internal Int32 GetEdgeCount()
        {
            return (this.m_edgeList.Size);
        }

        /// <summary>
        /// Clears edgeList and copies the chain into it. The caller then owns a separate array that
        /// it can reorder without touching m_edgeList; IsMirrorOf reverses its copy and
        /// BuildCurveFromEdges rotates its copy.
        /// </summary>
        internal void GetEdges(IwTArray<IwPolyEdge> edgeList)
        {
            edgeList.ReSet();
            Int32 iReturnID = edgeList.Append(this.m_edgeList);
        }

        /// <summary>
        /// Returns a new array built from the chain, for callers that want a fresh list instead of
        /// filling one of their own.
        /// </summary>
        internal IwTArray<IwPolyEdge> CloneEdges()
        {
            IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>(this.m_edgeList);
            return (edgeList);
        }

        /// <summary>
        /// Evaluates UVCurveOfTanSurf at a normalized parameter (0 at the start, 1 at the end),
        /// reads the point's x and y as (u,v), and returns TangentSurface's normal there.
        /// ComputeOptimalTangents or BuildTangentCurve must have built both values first.
        /// </summary>
        internal IwVector3d GetNormalAtParameter(Double dParam)
        {
            IwVector3d vParamPoint = default(IwVector3d);
            this.UVCurveOfTanSurf.EvaluatePointNormalized(dParam, ref vParamPoint);
            IwVector3d vNormal = default(IwVector3d);

            IwVector2d vParam = new IwVector2d(vParamPoint.x, vParamPoint.y);
            this.TangentSurface.EvaluateNormal(vParam, true, true, ref vNormal);

            return vNormal;
        }

        /// <summary>
        /// Start-vertex normal stored in the first edge's attribute, which is the normal at the
        /// composite's start.
        /// </summary>
        internal IwVector3d GetStartVertexNormal()
        {
            return (ExtensionMethodsMeshToNurbs.Attr(this.GetFirstEdge()).startVertexNormal);
        }

        /// <summary>
        /// The normal for the end is read as the start-vertex normal of the last edge's radial, or
        /// of the next CCW edge when there is no radial. ComputeCurveFromEdges uses the same
        /// CCW-edge lookup for its last normal.
        /// </summary>
        internal IwVector3d GetEndVertexNormal()
        {
            IwPolyEdge edge1 = this.GetLastEdge();
            IwPolyEdge edge2 = edge1.Radial;
            if (edge2 == null)
                edge2 = edge1.CCWPolyEdge;

            return (ExtensionMethodsMeshToNurbs.Attr(edge2).startVertexNormal);
        }

        /// <summary>
        /// Fills faceArray with the composite faces across this chain. For each edge whose radial
        /// lies on a different poly face, the composite face of that radial face is added, at most
        /// once.
        /// </summary>
        internal void CollectAdjacentFaces(IwTArray<IwMTNCompositeFace> faceArray)
        {
            faceArray.ReSet();
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            this.GetEdges(edgeArray);

            IwMTNCompositeFace lastFace = null;

            foreach(IwPolyEdge edge1 in edgeArray)
            {
                IwPolyEdge edge2 = edge1.Radial;
                if (edge2 != null)
                {
                    IwPolyFace h_face = edge2.PolyFace;
                    if(h_face != edge1.PolyFace)
                    {
                        IwMTNCompositeFace currentFace = this.MeshToNurbs.GetCompositeFaceOfFace(h_face);

                        // lastFace stays null, so this test only keeps a null composite face out;
                        // AddUnique removes the duplicates.
                        if (currentFace != lastFace)
                        {
                            Boolean bAdded = faceArray.AddUnique(currentFace);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the owning object is deleted.
        /// </summary>
        public override void Destruction(IwAObject objectToBeDeleted)
        {
        }

        /// <summary>
        /// Mean of the per-edge radius of curvature; for example, radii 2, 4 and 6 give 4. With no
        /// edges the division is 0.0/0, which yields NaN.
        /// </summary>
        internal Double GetAverageRadiusOfCurvature()
        {
            Double total = 0.0;
            IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
            this.GetEdges(edgeList);

            foreach (IwPolyEdge edge in edgeList)
            {
                total += ExtensionMethodsMeshToNurbs.Attr(edge).radiusOfCurvature;
            }

            return (total / edgeList.Size);
        }

        /// <summary>
        /// Returns true as soon as one edge attribute is not smooth; an empty chain gives false.
        /// </summary>
        internal Boolean HasNonSmoothEdge()
        {
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            this.CopyEdgesChecked(edgeArray);
            foreach (IwPolyEdge nextEdge in edgeArray)
            {
                if (ExtensionMethodsMeshToNurbs.Attr(nextEdge).IsSmooth == false)
                    return (true);
            }

            return (false);
        }

        /// <summary>
        /// Prepares a new approximation attempt with end tangents on and more interior points: 0→3,
        /// 3→5, 5→10, 10→1000, and other counts stay as they are. Curve and UVCurveOfTanSurf are
        /// both disposed and cleared, so both must be non-null on entry and must be rebuilt before
        /// GetNormalAtParameter or tangent blends are used.
        /// </summary>
        internal void ResetApproximation()
        {
            this.UseEndTangents = true;

            if (this.NumInteriorPoints == 0)
                this.NumInteriorPoints = 3;
            else if (this.NumInteriorPoints == 3)
                this.NumInteriorPoints = 5;
            else if (this.NumInteriorPoints == 5)
                this.NumInteriorPoints = 10;
            else if (this.NumInteriorPoints == 10)
                this.NumInteriorPoints = 1000;

            this.Curve.Dispose();
            this.Curve = null;

            this.UVCurveOfTanSurf.Dispose();
            this.UVCurveOfTanSurf = null;
        }

        /// <summary>
        /// The opposite of HasNonSmoothEdge for a non-empty chain; an empty chain counts as all
        /// smooth.
        /// </summary>
        internal Boolean AllEdgesSmooth()
        {
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            this.CopyEdgesChecked(edgeArray);
            foreach (IwPolyEdge nextEdge in edgeArray)
            {
                if (ExtensionMethodsMeshToNurbs.Attr(nextEdge).IsSmooth == false)
                    return (false);
            }

            return (true);
        }

        /// <summary>
        /// The chain is closed when its last edge ends at the start vertex of its first edge.
        /// </summary>
        internal Boolean IsClosedLoop()
        {
            IwPolyEdge firstEdge = this.GetFirstEdge();
            IwPolyEdge lastEdge = this.GetLastEdge();
            if(firstEdge.StartVertex == lastEdge.EndVertex)
                return (true);

 	        return (false);
        }

        /// <summary>
        /// Line test on Curve with a tolerance of 1e-12 times its approximate length, so a curve
        /// about 50 long must deviate less than 5e-11 from a straight segment. Curve must be set.
        /// </summary>
        internal Boolean IsStraightLine()
        {
            Double dTolerance = 1e-12 * Curve.ApproximateLength(10);
            IwVector3d vStart = default(IwVector3d), vEnd = default(IwVector3d);
            if(Curve.IsLine(10, dTolerance, ref vStart, ref vEnd))
                return (true);

            return(false);
        }

        /// <summary>
        /// Returns false unless both ends have radial edges. Otherwise it returns true when the
        /// first edge's face and its radial's face carry different material ids; only the start end
        /// is compared.
        /// </summary>
        internal Boolean HasMaterialChange()
        {
            IwPolyEdge prevEdge = this.GetFirstEdge().Radial;
            IwPolyEdge nextEdge = this.GetLastEdge().Radial;
            if (prevEdge == null || nextEdge == null)
                return (false);

            if (this.GetFirstEdge().PolyFace.MaterialID != prevEdge.PolyFace.MaterialID)
                return (true);

            return (false);
        }

        /// <summary>
        /// Returns true when the radials at both ends belong to one and the same composite that has
        /// this composite's edge count. IsMirrorOf also checks the edges one by one.
        /// </summary>
        internal Boolean IsPairedWithNeighbor()
        {
            IwPolyEdge prevEdge = this.GetFirstEdge().Radial;
            IwPolyEdge nextEdge = this.GetLastEdge().Radial;
            if (prevEdge == null || nextEdge == null)
                return (false);

            IwMTNCompositeEdge prevComposite = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(prevEdge);
            IwMTNCompositeEdge nextComposite = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(nextEdge);
            
            if(prevComposite == null || nextComposite == null)
                return (false);
            
            if(prevComposite != nextComposite)
                return (false);

            if (prevComposite.GetEdgeCount() != this.GetEdgeCount())
                return (false);

            return (true);
        }

        /// <summary>
        /// Decides whether the quad layout can be carried across this composite. Both composite
        /// faces beside the first edge must have exactly four composite edges, and the start edge
        /// must not map to a SubD crease in the original mesh. The turning angles at both ends must
        /// stay within MaxEdgeAngleDeg, and both end vertices must pass the valence rule below
        /// without carrying the Tmp3 flag.
        /// </summary>
        internal Boolean IsQuadExtendable()
        {
            if (this.GetEdgeCount() == 0)
                return (false);

            IwPolyEdge startEdge = this.GetFirstEdge();
            IwPolyEdge prevMommaEdge = startEdge.Radial;
            if(prevMommaEdge == null)
                return (false);

            IwMTNCompositeFace thisCompositeFace = MeshToNurbs.GetCompositeFaceOfFace(startEdge.PolyFace);
            IwMTNCompositeFace momCompositeFace = MeshToNurbs.GetCompositeFaceOfFace(prevMommaEdge.PolyFace);

            if (thisCompositeFace.compositeEdges == null || thisCompositeFace.compositeEdges.Size != 4)
                return (false);

            if (momCompositeFace.compositeEdges == null || momCompositeFace.compositeEdges.Size != 4)
                return (false);

            // The poly edge's UniqueId is mapped back to the edge of the original input mesh; when
            // no edge is mapped, the crease test is skipped.
            Int32 iMeshEdgeID = startEdge.UniqueId;
            IwPolyEdge origMeshEdge = MeshToNurbs.OriginalInputPolyBrep.IDMappersGetPolyEdge(iMeshEdgeID);
            if (origMeshEdge != null)
            {
                Double val;
                if (origMeshEdge.IsSubDCrease(out val))
                    return (false);
            }

            // At the start the turning angle is measured on the first edge; at the end it is
            // measured on the radial of the last edge.
            if (GetTurningAngleDeg(startEdge) > MeshToNurbs.MaxEdgeAngleDeg)
                return (false);

            IwPolyEdge alongPolyEdge = this.GetLastEdge().Radial;
            if(alongPolyEdge == null)
                return (false);

            if (GetTurningAngleDeg(alongPolyEdge) > MeshToNurbs.MaxEdgeAngleDeg)
                return (false);

            // A vertex flagged Tmp3 ends the test with false.
            IwPolyVertex startVertex = startEdge.StartVertex;
            if(startVertex.TestFlag(ListNodeBitFlags.Tmp3))
                return (false);

            // Valence rule: a vertex that is not lamina needs valence 4, and a lamina vertex needs
            // valence 2. So valence 4 on a lamina vertex fails, and valence 3 or 5 fails either
            // way.
            if (ExtensionMethodsMeshToNurbs.Attr(startVertex).valence != 4)
            {
                if (!startVertex.IsLaminaVertex())
                    return (false);
                if (ExtensionMethodsMeshToNurbs.Attr(startVertex).valence != 2)
                    return (false);
            }
            else
            {
                if (startVertex.IsLaminaVertex())
                {
                    if (ExtensionMethodsMeshToNurbs.Attr(startVertex).valence != 2)
                        return (false);
                }
            }
            IwPolyVertex endVertex = this.GetLastEdge().EndVertex;
            if (endVertex.TestFlag(ListNodeBitFlags.Tmp3))
                return (false);

            if (ExtensionMethodsMeshToNurbs.Attr(endVertex).valence != 4)
            {
                if (!endVertex.IsLaminaVertex())
                    return (false);
                if (ExtensionMethodsMeshToNurbs.Attr(endVertex).valence != 2)
                    return (false);
            }
            else
            {
                if (endVertex.IsLaminaVertex())
                {
                    if (ExtensionMethodsMeshToNurbs.Attr(endVertex).valence != 2)
                        return (false);
                }
            }
            return (true);
        }

        /// <summary>
        /// Measures how much curvature changes across this composite and its mirrored partner by
        /// comparing the neighbors on either side. Both composites first get a very large value, so
        /// an early exit leaves them large. The exits are: no mirror, an Extrude composite face on
        /// either side, not paired, or not quad-extendable. Otherwise both composites receive the
        /// same sum.
        /// </summary>
        internal void UpdateCrossCurvatureChange()
        {
            this.CrossCurvatureChange = 1.7976931348623158e+307;

            IwMTNCompositeEdge otherComposite = this.GetMatchingRadialEdge();
            if (otherComposite == null)
                return;
            otherComposite.CrossCurvatureChange = 1.7976931348623158e+307;

            IwPolyEdge thisPolyEdge = this.GetFirstEdge();
            if (thisPolyEdge == null)
                return;
            IwPolyFace thisPolyFace = thisPolyEdge.PolyFace;
            IwMTNCompositeFace thisCompositeFace = this.MeshToNurbs.GetCompositeFaceOfFace(thisPolyFace);
            if (thisCompositeFace.ShapeType == IwMTNFaceShapeType.Extrude)
                return;

            IwPolyEdge otherPolyEdge = otherComposite.GetFirstEdge();
            if (otherPolyEdge == null)
                return;
            IwPolyFace otherPolyFace = otherPolyEdge.PolyFace;
            IwMTNCompositeFace otherCompositeFace = this.MeshToNurbs.GetCompositeFaceOfFace(otherPolyFace);
            if (otherCompositeFace.ShapeType == IwMTNFaceShapeType.Extrude)
                return;

            if (this.IsPairedWithNeighbor() == false)
                return;
            if (this.IsQuadExtendable() == false)
                return;

            Double dDifference = 0.0;
            // Inside pair: the CCW neighbor here is compared with the partner's CW neighbor.
            // Curvature is taken as 1/average radius, so radii 2 and 4 contribute |0.5 − 0.25| =
            // 0.25.
            IwMTNCompositeEdge ccwComposite = this.GetCCWNeighbor();
            IwMTNCompositeEdge otherCWComposite = otherComposite.GetCWNeighbor();
            if (ccwComposite != null && otherCWComposite != null)
            {
                Double dInsideDegrees1 = 1.0 / ccwComposite.GetAverageRadiusOfCurvature();
                Double dInsideDegrees2 = 1.0 / otherCWComposite.GetAverageRadiusOfCurvature();
                dDifference += Math.Abs(dInsideDegrees1 - dInsideDegrees2);
            }

            // Outside pair: the CW neighbor here is compared with the partner's CCW neighbor, and
            // the result is added to the same sum. A pair with a missing neighbor adds nothing.
            IwMTNCompositeEdge cwComposite = this.GetCWNeighbor();
            IwMTNCompositeEdge otherCCWComposite = otherComposite.GetCCWNeighbor();
            if (cwComposite != null && otherCCWComposite != null)
            {
                Double dOutsideDegrees1 = 1.0 / this.GetCWNeighbor().GetAverageRadiusOfCurvature();
                Double dOutsideDegrees2 = 1.0 / otherComposite.GetCCWNeighbor().GetAverageRadiusOfCurvature();
                dDifference += Math.Abs(dOutsideDegrees1 - dOutsideDegrees2);
            }

            this.CrossCurvatureChange = dDifference;
            otherComposite.CrossCurvatureChange = dDifference;
        }

        /// <summary>
        /// Returns true when other runs this chain's radials in reverse order. The edge counts must
        /// match, other's first edge must be the radial of this composite's last edge and the other
        /// way round, and after reversing other's list each position must hold the radial of this
        /// composite's edge. With this = [a,b,c], other must be [c',b',a'], where x' is x.Radial.
        /// </summary>
        internal Boolean IsMirrorOf(IwMTNCompositeEdge other)
        {
            if (other.GetEdgeCount() != this.GetEdgeCount())
                return (false);

            if (other.GetFirstEdge() != this.GetLastEdge().Radial)
                return (false);
            if (other.GetLastEdge() != this.GetFirstEdge().Radial)
                return (false);

            IwTArray<IwPolyEdge> thisEdgeArray = new IwTArray<IwPolyEdge>();
            this.GetEdges(thisEdgeArray);

            IwTArray<IwPolyEdge> otherEdgeArray = new IwTArray<IwPolyEdge>();
            other.GetEdges(otherEdgeArray);
            otherEdgeArray.ReverseArray();

            Int32 iIndex = 0;
            foreach (IwPolyEdge edge in thisEdgeArray)
            {
                IwPolyEdge otherEdge = otherEdgeArray[iIndex++];
                if (otherEdge != edge.Radial)
                    return (false);
            }
            return (true);
        }

        /// <summary>
        /// Composite across the first edge's radial, returned only when it passes IsMirrorOf.
        /// Returns null for an empty chain, a start edge without a radial, or a neighbor that is
        /// not mirrored.
        /// </summary>
        internal IwMTNCompositeEdge GetMatchingRadialEdge()
        {
            if (GetEdgeCount() == 0)
                return null;

            IwPolyEdge step1 = GetFirstEdge().Radial;
            if (step1 == null)
                return (null);

            IwPolyEdge otherHostEdge = step1;
            if (otherHostEdge == null)
                return null;

            IwMTNCompositeEdge otherComposite = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(otherHostEdge);
            if (otherComposite == null)
                return null;
            if(!IsMirrorOf(otherComposite))
                return (null);

            return (otherComposite);
        }

        /// <summary>
        /// Same lookup as GetMatchingRadialEdge without the mirror check, so a partner of different
        /// length or alignment is still returned.
        /// </summary>
        internal IwMTNCompositeEdge GetRadialCompositeEdge()
        {
            if (GetEdgeCount() == 0)
                return null;
            
            IwPolyEdge step1 = GetFirstEdge().Radial;
            if (step1 == null)
                return (null);

            IwPolyEdge otherHostEdge = step1;
            if (otherHostEdge == null)
                return null;

            IwMTNCompositeEdge otherComposite = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(otherHostEdge);
            if (otherComposite == null)
                return null;

            return (otherComposite);
        }

        /// <summary>
        /// Composite that owns the edge following the last edge in CCW order; null for an empty
        /// chain.
        /// </summary>
        internal IwMTNCompositeEdge GetCCWNeighbor()
        {
            IwMTNCompositeEdge comp = null;

            if (GetEdgeCount() == 0)
                return comp;

            comp = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(this.GetLastEdge().CCWPolyEdge);

            return comp;
        }

        /// <summary>
        /// Composite that owns the edge preceding the first edge in CW order; null for an empty
        /// chain.
        /// </summary>
        internal IwMTNCompositeEdge GetCWNeighbor()
        {
            IwMTNCompositeEdge comp = null;

            if (GetEdgeCount() == 0)
                return comp;

            comp = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(this.GetFirstEdge().CWPolyEdge);

            return comp;
        }

        /// <summary>
        /// Composite face containing the first edge's poly face, looked up through MeshToNurbs;
        /// null for an empty chain.
        /// </summary>
        internal IwMTNCompositeFace GetCompositeFace()
        {
            IwMTNCompositeFace comp = null;

            if (GetEdgeCount() == 0)
                return comp;

            IwPolyFace face = this.GetFirstEdge().PolyFace;
            comp = MeshToNurbs.GetCompositeFaceOfFace(face);

            return comp;
        }

        /// <summary>
        /// Runs UpdateCrossCurvatureChange on each composite. A mirrored pair in the list is
        /// computed from both sides and both runs write the value to both composites.
        /// </summary>
        internal static void RecomputeCurveCrossChanged(IwTArray<IwMTNCompositeEdge> edges)
        {
            foreach (IwMTNCompositeEdge edge in edges)
            {
                edge.UpdateCrossCurvatureChange();
            }
        }

        /// <summary>
        /// Angle in degrees between the CCW vector of the edge's CW neighbor and the CCW vector of
        /// the edge that follows its radial. Without a radial the result is the constant 2π, which
        /// callers compare against MaxEdgeAngleDeg like any other value.
        /// </summary>
        internal static Double GetTurningAngleDeg(IwPolyEdge edge)
        {
            IwPolyEdge cwEdge = edge.CWPolyEdge;
            IwPolyEdge step1 = edge.Radial;
            if (step1 != null)
            {
                IwPolyEdge radialThisEdge = step1.CCWPolyEdge;
                IwVector3d cwVector = cwEdge.CCWVector;
                IwVector3d radialVector = radialThisEdge.CCWVector;
                Double angle = cwVector.AngleBetweenInDegrees(radialVector);
                return (angle);
            }
            else
            {
                return (2.0 * Math.PI);
            }
        }

         /// <summary>
         /// Checks whether the strip of faces across this chain can form one patch. Every edge
         /// needs a radial whose face is a quad, and every interior vertex needs valence 4.
         /// Junction and end turning angles must stay within MaxEdgeAngleDeg, and the two corner
         /// angles must stay below 180 − MaxQuadExtensionAngleDeg. bIgnoreEndValence skips the
         /// valence-4 test at the two end vertices only.
         /// </summary>
         internal Boolean TryBuildPatch(Boolean bIgnoreEndValence)
         {
             if (this.AllEdgesSmooth() == false)
                 return (false);

             IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
             IwTArray<IwPolyEdge> edgeList2 = new IwTArray<IwPolyEdge>();
             this.GetEdges(edgeList2);

             for (Int32 i = 0; i < edgeList2.Size; i++)
             {
                IwPolyEdge nextEdge = edgeList2[i];
                if (nextEdge.Radial == null)
                    return (false);

                if (i > 0)
                {
                    if (ExtensionMethodsMeshToNurbs.Attr(nextEdge.StartVertex).valence != 4)
                        return (false);
                }

                // GetPolyEdges fills faceEdges for each radial face; a face with other than four
                // edges ends the test with false.
                nextEdge.Radial.PolyFace.GetPolyEdges(faceEdges);
                if (faceEdges.Size != 4)
                    return (false);

                if (i > 0)
                {
                    // At each interior junction the angle is measured on the CW edge of the
                    // previous edge's radial.
                    if (GetTurningAngleDeg(edgeList2[i - 1].Radial.CWPolyEdge) > MeshToNurbs.MaxEdgeAngleDeg)
                        return (false);
                }
             }

             IwPolyEdge firstEdge = edgeList2[0];
             if (bIgnoreEndValence == false)
             {
                 if (ExtensionMethodsMeshToNurbs.Attr(firstEdge.StartVertex).valence != 4)
                     return (false);
             }
             if (GetTurningAngleDeg(firstEdge) > MeshToNurbs.MaxEdgeAngleDeg)
                 return (false);

             IwPolyEdge lastEdge = edgeList2.LastElement;
             if (bIgnoreEndValence == false)
             {
                 if (ExtensionMethodsMeshToNurbs.Attr(lastEdge.Radial.StartVertex).valence != 4)
                     return (false);
             }
             if (GetTurningAngleDeg(lastEdge.Radial) > MeshToNurbs.MaxEdgeAngleDeg)
                 return (false);

             // Corner angles of the strip at both ends; for example, with MaxQuadExtensionAngleDeg
             // 30 each corner must be below 150 degrees.
             Double angle = firstEdge.Radial.CCWPolyEdge.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
             if (angle >= (180.0 - MeshToNurbs.MaxQuadExtensionAngleDeg))
             {
                 return false;
             }

             Double angle2 = lastEdge.Radial.CWPolyEdge.CalculatePositiveCCWAngleDeg();
             if (angle2 >= (180.0 - MeshToNurbs.MaxQuadExtensionAngleDeg))
             {
                 return false;
             }
             return (true);
         }

        /// <summary>
        /// Compares the average radius of each end's neighbor composite with the radius stored on
        /// the edge across the radial at that end. It fails when either radius exceeds 20 times the
        /// other (radii 1 and 25 fail, 1 and 15 pass) or when only one of them counts as flat under
        /// IsFlatRadiusOfCurvature. Ends without radials are not tested, but the CW and CCW
        /// neighbor composites must exist.
        /// </summary>
        internal Boolean HasSimilarCurvatureRadii()
        {
            Double rFirstEnd = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(GetFirstEdge().CWPolyEdge).GetAverageRadiusOfCurvature();
            Boolean bFirstIsFlat = MeshToNurbs.IsFlatRadiusOfCurvature(rFirstEnd);
            IwPolyEdge firstEdge = this.GetFirstEdge();
            if (firstEdge.Radial != null)
            {
                Double temp = ExtensionMethodsMeshToNurbs.Attr(firstEdge.Radial.CCWPolyEdge).radiusOfCurvature;
                if (rFirstEnd > 20.0 * temp)
                    return (false);
                if (temp > 20.0 * rFirstEnd)
                    return (false);
                if (MeshToNurbs.IsFlatRadiusOfCurvature(temp) != bFirstIsFlat)
                    return (false);
            }

            Double rLastEnd = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(this.GetLastEdge().CCWPolyEdge).GetAverageRadiusOfCurvature();
            Boolean bLastIsFlat = MeshToNurbs.IsFlatRadiusOfCurvature(rLastEnd);
            IwPolyEdge lastEdge = this.GetLastEdge();
            if (lastEdge.Radial != null)
            {
                Double temp = ExtensionMethodsMeshToNurbs.Attr(lastEdge.Radial.CWPolyEdge).radiusOfCurvature;
                if (rLastEnd > 20.0 * temp)
                    return (false);
                if (temp > 20.0 * rLastEnd)
                    return (false);
                if (MeshToNurbs.IsFlatRadiusOfCurvature(temp) != bLastIsFlat)
                    return (false);
            }
            return(true);
        }

        internal void ReassignEdges(IwTArray<IwPolyEdge> edgeList)
        {
            Int32 iCount = 0;
            while (iCount < edgeList.Size)
            {
                edgeList[iCount] = edgeList[iCount];
                iCount++;
            }
        }

        /// <summary>
        /// Rebuilds Curve and OffsetCurve from the chain. If every edge shares one non-null base
        /// curve and the composite has a face, GetBestCurveFromPolyEdges is tried first and kept
        /// when non-cubic output was asked for. Otherwise, or when cubic output is asked for,
        /// points and normals at each vertex go to MakeCurveFromPolyEdgesPointsNormals; a null
        /// result leaves both curves null.
        /// </summary>
        internal void ComputeCurveFromEdges(Int32 nuCVs, Boolean bCubic,
                                            IwSurface tangentSurface = null)
        {
            IwTArray<IwPolyEdge> polyArray = new IwTArray<IwPolyEdge>();
            this.CopyEdgesChecked(polyArray);

            if (polyArray.Size == 0)
                return;

            // bSame stays true only if each edge attribute references the same baseCurve object as
            // the first, which is what BuildCurveFromEdges writes for a whole chain.
            IwCurve curve = ExtensionMethodsMeshToNurbs.Attr(polyArray[0]).baseCurve;
            Boolean bSame = true;
            for (int i = 1; i < polyArray.Size; i++)
            {
                if (ExtensionMethodsMeshToNurbs.Attr(polyArray[i]).baseCurve != curve)
                {
                    bSame = false;
                    break;
                }
            }
            // The old curves are disposed before any rebuild.
            if (this.Curve != null)
                this.Curve.Dispose();
            if (this.OffsetCurve != null)
                this.OffsetCurve.Dispose();
            this.OffsetCurve = null;

            IwTArray<IwVector3d> pointList = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> normalList = new IwTArray<IwVector3d>();
            IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
            this.GetEdges(edgeList);
            this.ReassignEdges(edgeList);
            if (bSame)
            {
                if (edgeList.Size > 0)
                {
                    if (ExtensionMethodsMeshToNurbs.Attr(edgeList[0]).baseCurve != null)
                    {
                        if (this.GetCompositeFace() != null)
                        {
                            this.Curve = MeshToNurbs.GetBestCurveFromPolyEdges(nuCVs, edgeList);

                            if (this.Curve != null && bCubic == false)
                            {
                                return;
                            } 
                        }
                    }
                }
            }

            // One point and one normal per vertex: each edge's start, then the last edge's end
            // point with the normal stored on the next CCW edge. So n edges give n + 1 entries.
            foreach (IwPolyEdge poly in edgeList)
            {
                pointList.Add(poly.StartPoint);
                normalList.Add(ExtensionMethodsMeshToNurbs.Attr(poly).startVertexNormal); 
            }
            pointList.Add(edgeList.LastElement.EndPoint);
            normalList.Add(ExtensionMethodsMeshToNurbs.Attr(edgeList.LastElement.CCWPolyEdge).startVertexNormal);
            
            IwBSplineCurve offsetCurve;
            IwBSplineCurve newCurve = MeshToNurbs.MakeCurveFromPolyEdgesPointsNormals(edgeList, 
                                                                                      pointList, normalList, 
                                                                                      IwCurveParameterizationType.ChordLength,
                                                                                      bCubic,
                                                                                      out offsetCurve);
            if (newCurve == null)
            {
                this.Curve = null;
                this.OffsetCurve = null;
                return;
            }

            // Set shape type
            IwVector3d point1 = default(IwVector3d), point2 = default(IwVector3d);
            // A result that passes IsLine within BrepGeometryTolerance marks the shape Linear;
            // ShapeType is left unchanged otherwise.
            if (newCurve.IsLine(10, MeshToNurbs.BrepGeometryTolerance, ref point1, ref point2))
                this.ShapeType = IwMTNEdgeShapeType.Linear;
 
            IwAssert.NotNull(newCurve);
            this.Curve = newCurve;
            this.OffsetCurve = offsetCurve;
        }

        /// <summary>
        /// Fits Curve directly to the vertex positions when no curve exists yet, then gives the
        /// composite across the first edge's radial a copy of it. An existing Curve makes this a
        /// no-op.
        /// </summary>
        internal void ApproximateCurve()
        {
            if (this.Curve != null)
                return;

            IwTArray<IwVector3d> pointList = new IwTArray<IwVector3d>();
            IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
            this.GetEdges(edgeList);

            pointList.Add(edgeList.FirstElement.StartPoint);

            foreach (IwPolyEdge poly in edgeList)
            {
                pointList.Add(poly.EndPoint);
            }

            // The control-point count grows with the number of points. Up to 5 points use all of
            // them; 6–8 use 5, 9–16 use 6, 17–32 use 7, 33–64 use 8, 65–128 use 9, and more use
            // 10. For example, 20 points give 7.
            Int32 iUseCount = pointList.Size;
            if (pointList.Size > 5)
            {
                iUseCount = 5;
            }
            if (pointList.Size > 8)
            {
                iUseCount = 6;
            }
            if (pointList.Size > 16)
            {
                iUseCount = 7;
            }
            if (pointList.Size > 32)
            {
                iUseCount = 8;
            }
            if (pointList.Size > 64)
            {
                iUseCount = 9;
            }
            if (pointList.Size > 128)
            {
                iUseCount = 10;
            }

            IwBSplineCurve curve = null;
            // Fewer than four points are interpolated instead of approximated.
            if (pointList.Size < 4)
            {
                IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.ChordLength, 3, 3, pointList, null, null, true, out curve);
            }
            else
            {
                IwBSplineCurve.CreateApproximatingCurve(iUseCount,
                                                        IwCurveParameterizationType.ChordLength,
                                                        3, 3, 
                                                        pointList, 
                                                        null, null, null, out curve, false);
            }
            this.Curve = curve;

            // The radial composite receives its own copy, so each composite holds, and later
            // disposes, a separate curve object.
            IwPolyEdge firstEdge = edgeList[0].Radial;
            if(firstEdge != null)
            {
                IwMTNCompositeEdge comp = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(firstEdge);
                if(comp != null)
                {
                    IwCurve copyCurve = null;
                    curve.Copy(out copyCurve);
                    comp.Curve = copyCurve;
                }
            }
        }

        /// <summary>
        /// Builds curves for this composite together with the composites linked to it across radial
        /// edges. With AlwaysApproximateEdges it only calls ApproximateCurve. For triangles only
        /// this chain is used; otherwise PartitionIntoGroups returns the continuous chain, the
        /// composites lying on it and the ones off it. One curve is fitted over the chain, and each
        /// on-chain composite gets the trimmed piece between its own end points. Off-chain
        /// composites fit their own curves.
        /// </summary>
        internal void BuildCurves(Int32 nuCVs, Boolean bCubic)
        {
            if (MeshToNurbs.AlwaysApproximateEdges)
            {
                this.ApproximateCurve();
                return;
            }

            IwTArray<IwMTNCompositeEdge> compositeEdgeList = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwMTNCompositeEdge> tempList2 = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
            if (MeshToNurbs.ProcessingTriangles)
            {
                this.GetEdges(edgeList);
                compositeEdgeList.Add(this);
            }
            else
            {
                this.PartitionIntoGroups(edgeList, compositeEdgeList, tempList2);
            }

            if (edgeList.Size == 0)
            {
                IwAssert.Fails();
                return;
            }

            this.ReassignEdges(edgeList);

            IwTArray<IwVector3d> pointList = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> normalList = new IwTArray<IwVector3d>();

            // Shortest edge length; every normal below is scaled to half of it, so a shortest edge
            // of 0.2 turns a unit normal into length 0.1.
            Double dMinLength = 1.7976931348623158e+307;
            foreach (IwPolyEdge edge in edgeList)
            {
                dMinLength = Math.Min(dMinLength, edge.Length());
            }

            foreach (IwPolyEdge edge in edgeList)
            {
                pointList.Add(edge.StartPoint);
                IwVector3d vNormal = ExtensionMethodsMeshToNurbs.Attr(edge).startVertexNormal;
                // A normal with squared length below 1e-24 is replaced by the previous normal, or
                // by +Z at the first vertex.
                if (vNormal.LengthSquared() < 1e-24)
                {
                    if (normalList.Size > 0)
                        vNormal = normalList.LastElement;
                    else
                        vNormal = new IwVector3d(0.0, 0.0, 1.0);
                }
                vNormal = vNormal * dMinLength / 2.0;
                normalList.Add(vNormal);
            }
            pointList.Add(edgeList.LastElement.EndPoint);
            IwVector3d vEndNormal = ExtensionMethodsMeshToNurbs.Attr(edgeList.LastElement.CCWPolyEdge).startVertexNormal;
            if (vEndNormal.LengthSquared() < 1e-24)
            {
                if (normalList.Size > 0)
                    vEndNormal = normalList.LastElement;
                else
                    vEndNormal = new IwVector3d(0.0, 0.0, 1.0);
            }
            vEndNormal = vEndNormal * dMinLength / 2.0;
            normalList.Add(vEndNormal);

            IwBSplineCurve offsetCurve;
            // One curve, plus an offset curve, over the whole chain; a null result returns without
            // giving any composite a new curve.
            IwBSplineCurve newCurve = MeshToNurbs.MakeCurveFromPolyEdgesPointsNormals(edgeList,
                                                                                      pointList, normalList,
                                                                                      IwCurveParameterizationType.ChordLength,
                                                                                      bCubic,
                                                                                      out offsetCurve);
            if (newCurve == null)
                return;
            IwExtent1d interval = newCurve.NaturalInterval;

            Boolean bOnEdge = false;
            Double dStartParam = 0.0;
            Double dEndParam = 0.0;
            Double dDistance = 0.0;
            Double dCheckParam = 0.0;
            foreach (IwMTNCompositeEdge composite in compositeEdgeList)
            {
                IwVector3d vStart = composite.GetFirstEdge().StartPoint;
                IwVector3d vStartDirection = composite.GetFirstEdge().CCWVector;
                IwVector3d vEnd = composite.GetLastEdge().EndPoint;
                IwVector3d vEndDirection = -composite.GetLastEdge().CCWVector;
                IwCurve subCurve = null;
                IwCurve subOffsetCurve = null;
                // On a periodic curve the seam is first moved to this composite's start point, so
                // the piece between its start and end does not cross the seam.
                if (newCurve.IsPeriodic(newCurve.NaturalInterval))
                {
                    newCurve.DropPoint(interval, vStart, null, MeshToNurbs.BrepGeometryTolerance, null, ref bOnEdge, ref dStartParam, ref dDistance);
                    if (!interval.IsValueOnBoundary(dStartParam))
                    {
                        newCurve.CreateBySplitAndJoinClosed(dStartParam, ref subCurve);
                        if (offsetCurve != null)
                        {
                            offsetCurve.CreateBySplitAndJoinClosed(dStartParam, ref subOffsetCurve);
                        }
                    }
                }
                if (subCurve == null)
                {
                    newCurve.Copy(out subCurve);
                    if (offsetCurve != null)
                    {
                        offsetCurve.Copy(out subOffsetCurve);
                    }
                }

                interval = subCurve.NaturalInterval;
                // The start parameter is found as the nearest point using the first edge's
                // direction as a hint, then without the hint, and finally falls back to the
                // interval start. The end is found the same way, using the reversed last-edge
                // direction and the interval end.
                subCurve.DropPoint(interval, vStart, vStartDirection, MeshToNurbs.BrepGeometryTolerance, null, ref bOnEdge, ref dStartParam, ref dDistance);
                if (!bOnEdge)
                {
                    subCurve.DropPoint(interval, vStart, null, MeshToNurbs.BrepGeometryTolerance, null, ref bOnEdge, ref dStartParam, ref dDistance);
                    if (!bOnEdge)
                    {
                        dStartParam = interval.Min;
                        IwAssert.Fails();
                    }
                }
                subCurve.DropPoint(interval, vEnd, vEndDirection, MeshToNurbs.BrepGeometryTolerance, null, ref bOnEdge, ref dEndParam, ref dDistance);
                if (!bOnEdge)
                {
                    subCurve.DropPoint(interval, vEnd, null, MeshToNurbs.BrepGeometryTolerance, null, ref bOnEdge, ref dEndParam, ref dDistance);
                    if (!bOnEdge)
                    {
                        dEndParam = interval.Max;
                        IwAssert.Fails();
                    }
                }

                // When the end lies before the start, the piece is trimmed over [end, start] and
                // reversed, so its parameter still runs from the composite's start to its end. The
                // offset curve gets the same trim and reversal.
                if (dEndParam < dStartParam)
                {
                    IwExtent1d trimExtent = new IwExtent1d(dEndParam, dStartParam);
                    subCurve.Trim(ref trimExtent);
                    subCurve.ReverseParameterization();
                    if (offsetCurve != null)
                    {
                        subOffsetCurve.Trim(ref trimExtent);
                        subOffsetCurve.ReverseParameterization();
                    }
                }
                else
                {
                    IwExtent1d trimExtent = new IwExtent1d(dStartParam, dEndParam);
                    subCurve.Trim(ref trimExtent);
                    if (offsetCurve != null)
                    {
                        subOffsetCurve.Trim(ref trimExtent);
                    }
                }

                // Checks that the first edge's end point lies on the trimmed piece.
                IwVector3d vCheckPoint = composite.GetFirstEdge().EndPoint;
                subCurve.DropPoint(vCheckPoint, MeshToNurbs.BrepGeometryTolerance, ref bOnEdge, ref dCheckParam, ref dDistance);
                if (!bOnEdge)
                {
                    IwAssert.Fails();
                }

                composite.Curve = subCurve;
                if (offsetCurve != null)
                {
                    composite.OffsetCurve = subOffsetCurve;
                }
            }

            // Composites off the chain get curves fitted to their own edges.
            foreach (IwMTNCompositeEdge composite in tempList2)
            {
                composite.ComputeCurveFromEdges(-1, bCubic, null);
            }
         }

        /// <summary>
        /// Debug drawing. Mode 0 draws the edges and mode 1 the curve. Mode 2 draws the curve in
        /// cyan, the offset curve in yellow and red connectors between them, so it needs both
        /// curves.
        /// </summary>
        internal void DrawDebug(Int32 iProject)
        {
            if (iProject == 0)
                this.Draw();

            if (iProject == 1)
                this.Curve.Draw();

            if (iProject == 2)
            {
                Gfx.Cyan();
                Curve.Draw();
                Gfx.Yellow();
                OffsetCurve.Draw();
                Gfx.Red();
                IwTArray<Double> knots = new IwTArray<Double>();
                Curve.GetKnots(knots);

                IwExtent1d range = this.Curve.NaturalInterval;

                // Each knot span is sampled at 21 evenly spaced parameters. Inversion maps each
                // parameter into the normalized range that EvaluatePointNormalized takes; with
                // interval [0,4], parameter 1 becomes 0.25.
                for (Int32 iCount = 1; iCount < knots.Size; iCount++)
                {
                    IwExtent1d subRange = new IwExtent1d(knots[iCount - 1], knots[iCount]);

                    for (Int32 i = 0; i <= 20; i++)
                    {
                        Double dCurrent = ((Double)i) / 20.0;
                        Double eval = subRange.Evaluate(dCurrent);

                        Double value = 0.0;
                        range.Inversion(eval, ref value);

                        IwVector3d point1 = default(IwVector3d);
                        this.Curve.EvaluatePointNormalized(value, ref point1);

                        IwVector3d point2 = default(IwVector3d);
                        this.OffsetCurve.EvaluatePointNormalized(value, ref point2);

                        Gfx.DrawLine(point1, point2);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the edges, then calls Gfx.Show(false).
        /// </summary>
        public void ShowDebug()
        {
            this.Draw();
            Gfx.Show(false);
        }

        /// <summary>
        /// Draws every edge in cyan, then redraws the first edge in red to show where the chain
        /// starts.
        /// </summary>
        public void Draw()
        {
            Gfx.Cyan();
            IwTArray<IwPolyEdge> combinedEdges = new IwTArray<IwPolyEdge>();
            this.GetEdges(combinedEdges);
            foreach(IwPolyEdge edge in combinedEdges)
            {
                edge.Draw();
            }

            Gfx.Red();
            combinedEdges[0].Draw();
        }

        /// <summary>
        /// Debug text with the sequence number, node number, edge count, and start and end points;
        /// the last parts are appended without separators. It needs a non-empty chain.
        /// </summary>
        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Composite Edge: Number: ");
            sb.Append(m_lDebugCount);
            sb.Append(NodeNumber);
            sb.Append(", Edge Count: ");
            sb.Append(GetEdgeCount());
            sb.Append(GetFirstEdge().StartPoint.ToString());
            sb.Append(GetLastEdge().EndPoint.ToString());
            return (sb.ToString());
        }

        internal void ClearDrawState()
        {
        }

        internal static System.Collections.IComparer GetCompositeEdgeComparer()
        {
            return (new CompositeEdgeComparer());
        }

        /// <summary>
        /// Array.Sort sorts the whole DataArray, so SetDataSize is first called with the current
        /// Size. An empty list is left untouched.
        /// </summary>
        internal static void SortCompositeEdges(IwTArray<IwMTNCompositeEdge> compositeEdges, System.Collections.IComparer comparer)
        {
            if (compositeEdges.Size == 0)
                return;

            compositeEdges.SetDataSize(compositeEdges.Size);
            Array.Sort(compositeEdges.DataArray, comparer);
        }

        internal static System.Collections.IComparer GetPolyEdgeComparer()
        {
            return (new PolyEdgeComparer());
        }

        /// <summary>
        /// Same procedure as SortCompositeEdges, applied to poly edges.
        /// </summary>
        internal static void SortPolyEdges(IwTArray<IwPolyEdge> polyEdges, System.Collections.IComparer comparer)
        {
            if (polyEdges.Size == 0)
                return;

            polyEdges.SetDataSize(polyEdges.Size);
            Array.Sort(polyEdges.DataArray, comparer);
        }
    }
    #endregion  // Base Class(es), Implemented Interface(s), and Class Attribute(s)

    #region Sorting Comparer Classes

    // All of the various sorting related comparer classes are now nested within the class that uses them instead of being in separate files

    #region IwMTNCompositeEdge sorting 

    public partial class IwMTNCompositeEdge
    {
        private sealed partial class CompositeEdgeComparer : System.Collections.IComparer
        {
            public CompositeEdgeComparer()
            {
            }
        }
    }

    #endregion IwMTNCompositeEdge sorting 

    #region IwPolyEdge sorting

    public partial class IwMTNCompositeEdge
    {
        private sealed partial class PolyEdgeComparer : System.Collections.IComparer
        {
            public PolyEdgeComparer()
            {
            }
        }
    }

    #endregion IwPolyEdge sorting

    #endregion Sorting Comparer Classes
}
