using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
	/// <summary>
	/// An IwEdgeuse is one use of an IwEdge by a loopuse (a face side) or, for wire edges, by a
	/// shell. Edgeuses come in pairs (an edgeuse and its mate, running opposite ways on the two
	/// sides of a face); the edge owns all its edgeuses in its list, ordered radially around the
	/// edge, so each edgeuse has its mate on one side and its radial (the nearest edgeuse of the
	/// next face side around the edge) on the other. Within a loopuse the edgeuses form a ring
	/// through the clockwise and counter-clockwise links. Each edgeuse starts at its vertexuse
	/// and may carry a trim curve in the parameter space of its face's surface.
	/// </summary>
	[Serializable]
	public class IwEdgeuse : IwTopology
	{
		//------------------------------------------------------------------------------------------------------
		#region mandatory nested RecycleBin technology
		[ThreadStatic] static IwTArrayRecycleBin<IwEdgeuse> bin;

		/// <summary>A thread-specific data repository where there is one instance per thread that accesses IwEdgeuse.</summary>
		public static IwTArrayRecycleBin<IwEdgeuse> Bin
		{
			get
			{
				if (bin == null)
				{ bin = new IwTArrayRecycleBin<IwEdgeuse>(); }
				return bin;
			}
		}
		#endregion mandatory nested RecycleBin technology

		#region Fields
		/// <summary>Next edgeuse counter-clockwise in the loopuse ring.</summary>
		internal IwEdgeuse m_pCCW;
		/// <summary>Next edgeuse clockwise in the loopuse ring.</summary>
		internal IwEdgeuse m_pCW;
		/// <summary>The owning loopuse or shell, as m_tEdgeuseType says.</summary>
		internal IwTopology m_pSorLU;
		/// <summary>IwLoopuse or IwShell: the type of m_pSorLU.</summary>
		internal IwTopologyType m_tEdgeuseType;
		/// <summary>The vertexuse this edgeuse starts at.</summary>
		internal IwVertexuse m_pVU;
		/// <summary>Same when the edgeuse runs with its edge's curve, opposite otherwise.</summary>
		internal IwOrientationType m_eOrientation = IwOrientationType.UnknownOrientation;
		/// <summary>The trim curve in the face surface's parameter space, or null.</summary>
		internal IwCurve m_pUVTrimCurve;
		#endregion Fields

		/// <summary>Constructor.</summary>
		public IwEdgeuse()
		{
		}

		#region Topology links
		/// <summary>The edge owning this edgeuse.</summary>
		public IwEdge Edge
		{
			get { return ListOwner as IwEdge; }
		}
		/// <summary>The vertexuse at the start of this edgeuse.</summary>
		public IwVertexuse Vertexuse
		{
			get { return m_pVU; }
		}
		/// <summary>The next edgeuse clockwise in the loopuse.</summary>
		public IwEdgeuse CWEdgeuse
		{
			get { return m_pCW; }
		}
		/// <summary>The next edgeuse counter-clockwise in the loopuse.</summary>
		public IwEdgeuse CCWEdgeuse
		{
			get { return m_pCCW; }
		}
		/// <summary>The orientation of this edgeuse relative to its edge's curve.</summary>
		public IwOrientationType Orientation
		{
			get { return m_eOrientation; }
		}
		/// <summary>Sets the orientation of this edgeuse relative to its edge's curve.</summary>
		/// <param name="eNewOrientation">The new orientation.</param>
		public void SetOrientation(IwOrientationType eNewOrientation)
		{
			m_eOrientation = eNewOrientation;
		}
		/// <summary>True if this edgeuse belongs to a loopuse.</summary>
		public bool IsLoopEdgeuse()
		{
			return m_tEdgeuseType == IwTopologyType.IwLoopuse;
		}
		/// <summary>True if this edgeuse belongs to a shell (a wire edge).</summary>
		public bool IsShellEdgeuse()
		{
			return m_tEdgeuseType == IwTopologyType.IwShell;
		}
		/// <summary>The loopuse owning this edgeuse (asserts for a shell edgeuse).</summary>
		public IwLoopuse Loopuse
		{
			get
			{
				IwAssert.IsTrue(IsLoopEdgeuse());
				return m_pSorLU as IwLoopuse;
			}
		}
		/// <summary>The faceuse of the loopuse owning this edgeuse.</summary>
		public IwFaceuse Faceuse
		{
			get
			{
				IwLoopuse pLoopuse = Loopuse;
				return pLoopuse?.Faceuse;
			}
		}
		/// <summary>The face this edgeuse lies on.</summary>
		public IwFace Face
		{
			get
			{
				IwFaceuse pFaceuse = Faceuse;
				return pFaceuse?.Face;
			}
		}
		/// <summary>The shell of this edgeuse: its owner for a wire edgeuse, else its loopuse's.</summary>
		public override IwShell Shell
		{
			get
			{
				if (IsShellEdgeuse())
				{
					return m_pSorLU as IwShell;
				}
				IwLoopuse pLoopuse = Loopuse;
				return pLoopuse?.Shell;
			}
		}
		/// <summary>
		/// True if pOther is the mate of this edgeuse: the use of the same edge on the other
		/// side of the same face (in the other loopuse of the loop), or the other use of a wire
		/// edge in the same shell.
		/// </summary>
		private bool IsMateOf(IwEdgeuse pOther)
		{
			if (pOther == null || pOther == this)
			{
				return false;
			}
			if (IsShellEdgeuse())
			{
				return pOther.m_pSorLU == m_pSorLU;
			}
			IwLoopuse pLoopuse = m_pSorLU as IwLoopuse;
			return pLoopuse != null && pOther.m_pSorLU != null && pLoopuse.m_pOtherLoopuse == pOther.m_pSorLU;
		}
		/// <summary>
		/// The mate: the neighbour in the edge's radial list on the other side of the same face
		/// (for a wire, the other use of the edge).
		/// </summary>
		public IwEdgeuse Mate
		{
			get
			{
				IwEdgeuse pNext = NextListNode as IwEdgeuse;
				IwEdgeuse pPrevious = PreviousListNode as IwEdgeuse;
				if (pNext == null || pNext == this)
				{
					return null;
				}
				if (pNext == pPrevious || IsMateOf(pNext))
				{
					return pNext;
				}
				return pPrevious;
			}
		}
		/// <summary>
		/// The radial: the neighbour in the edge's radial list that is not the mate, i.e. the
		/// edgeuse of the next face side met going around the edge (the mate itself for a
		/// lamina or wire edge).
		/// </summary>
		public IwEdgeuse Radial
		{
			get
			{
				IwEdgeuse pNext = NextListNode as IwEdgeuse;
				IwEdgeuse pPrevious = PreviousListNode as IwEdgeuse;
				if (pNext == null || pNext == this)
				{
					return null;
				}
				if (pNext == pPrevious || !IsMateOf(pNext))
				{
					return pNext;
				}
				return pPrevious;
			}
		}
		/// <summary>
		/// True if this edgeuse's CW neighbour in its loopuse ring uses the same edge (the loop
		/// runs along the edge and straight back, and this use leaves the dangling end), as
		/// IwPolyEdge.IsStrut has it: of a strut's two uses only this one answers true, which
		/// IwBrep.DeleteEdge and IwFace's loop orientation rely on.
		/// </summary>
		public bool IsStrut()
		{
			IwEdge pEdge = Edge;
			if (pEdge == null)
			{
				return false;
			}
			return m_pCW != null && m_pCW != this && m_pCW.Edge == pEdge;
		}
		#endregion Topology links

		#region Trim curve
		/// <summary>The trim curve in the parameter space of the face's surface, or null.</summary>
		public IwCurve UVTrimCurve
		{
			get { return m_pUVTrimCurve; }
			set { m_pUVTrimCurve = value; }
		}
		/// <summary>The stored trim curve reference (null when none is set).</summary>
		public IwCurve UVTrimCurvePointer
		{
			get { return m_pUVTrimCurve; }
		}
		/// <summary>
		/// Sets the trim curve. The edge tolerance is raised to the given maximum distance of
		/// the curve from the edge when that is larger.
		/// </summary>
		/// <param name="pUVTrimCurve">The new trim curve (null to clear).</param>
		/// <param name="dMaxDistanceToSurface">The largest distance of the trim curve on the surface from the edge.</param>
		public void SetUVTrimCurve(IwCurve pUVTrimCurve, double dMaxDistanceToSurface = 0.0)
		{
			m_pUVTrimCurve = pUVTrimCurve;
			IwEdge pEdge = Edge;
			if (pUVTrimCurve != null && pEdge != null && dMaxDistanceToSurface > pEdge.Tolerance)
			{
				pEdge.Tolerance = dMaxDistanceToSurface;
			}
		}
		#endregion Trim curve

		#region Evaluation
		/// <summary>
		/// Maps a normalized parameter (0 at the start of this edgeuse, 1 at its end) to a
		/// parameter of the edge's curve, which the trim curve shares.
		/// </summary>
		private double EdgeParameter(double dNormalizedParameter)
		{
			if (m_eOrientation == IwOrientationType.OppositeOrientation)
			{
				dNormalizedParameter = 1.0 - dNormalizedParameter;
			}
			return Edge.Interval.Evaluate(dNormalizedParameter);
		}
		/// <summary>
		/// Evaluates the point of this edgeuse at a normalized parameter (0 at its start, 1 at
		/// its end), in 3D or in the face's parameter space (u and v in x and y).
		/// </summary>
		/// <param name="dNormalizedParameter">The normalized parameter.</param>
		/// <param name="bParameterSpace">True for the point in the face's UV space: from the trim
		/// curve (the mate's, the other side of the same face, when this edgeuse holds none; on a
		/// closed surface one made for it when neither holds one), or without one from dropping
		/// the 3D point onto the surface.</param>
		/// <param name="rPoint">The point.</param>
		/// <returns>Success, or failure if the edgeuse has no edge curve.</returns>
		public IwStatus NormalizedEvaluate(double dNormalizedParameter, bool bParameterSpace, out IwVector3d rPoint)
		{
			rPoint = new IwVector3d();
			IwEdge pEdge = Edge;
			if (pEdge == null || pEdge.Curve == null)
			{
				IwAssert.Fails();
				return IwStatus.Error;
			}
			double dParameter = EdgeParameter(dNormalizedParameter);
			IwCurve pUVTrimCurve = m_pUVTrimCurve ?? Mate?.m_pUVTrimCurve;
			// On a closed surface a dropped point of a seam lands on one side only, so IsSeam could
			// not tell the sides apart: without a trim curve one is made (not kept), on this
			// edgeuse's side, as IsSeam makes it for a periodic surface. A wire edgeuse has no face:
			// its surface is read only for a point in parameter space.
			IwSurface pSurface = bParameterSpace ? Face.Surface : null;
			if (bParameterSpace && pUVTrimCurve == null && (pSurface.IsClosed(pSurface.NaturalUVDomain, IwSrfParamType.UDirection, pEdge.Tolerance)
				|| pSurface.IsClosed(pSurface.NaturalUVDomain, IwSrfParamType.VDirection, pEdge.Tolerance)))
				CreateUVTrimCurve(out _, out pUVTrimCurve);
			if (bParameterSpace && pUVTrimCurve != null)
			{
				pUVTrimCurve.EvaluatePoint(dParameter, out rPoint);
				return IwStatus.Success;
			}
			pEdge.Curve.EvaluatePoint(dParameter, out rPoint);
			if (bParameterSpace)
			{
				Face.Surface.DropPoint(rPoint, out IwVector2d vUV);
				rPoint = new IwVector3d(vUV.x, vUV.y, 0.0);
			}
			return IwStatus.Success;
		}
		/// <summary>
		/// Evaluates point and first derivative of this edgeuse at a normalized parameter. The
		/// derivative points along the edgeuse (reversed for an opposite edgeuse).
		/// </summary>
		/// <param name="dNormalizedParameter">The normalized parameter.</param>
		/// <param name="bParameterSpace">True for the point and derivative of the trim curve (in
		/// the face's UV space), when there is one.</param>
		/// <param name="rPoint">The point.</param>
		/// <param name="rFirstDerivative">The first derivative along the edgeuse.</param>
		public void NormalizedEvaluate(double dNormalizedParameter, bool bParameterSpace, ref IwVector3d rPoint, ref IwVector3d rFirstDerivative)
		{
			IwEdge pEdge = Edge;
			if (pEdge == null || pEdge.Curve == null)
			{
				IwAssert.Fails();
				return;
			}
			IwCurve pCurve = bParameterSpace && m_pUVTrimCurve != null ? m_pUVTrimCurve : pEdge.Curve;
			pCurve.Evaluate1st(EdgeParameter(dNormalizedParameter), true, out rPoint, out rFirstDerivative);
			if (m_eOrientation == IwOrientationType.OppositeOrientation)
			{
				rFirstDerivative = -rFirstDerivative;
			}
		}
		/// <summary>
		/// Evaluates the frame of this edgeuse on its face at an edge curve parameter: the point,
		/// the unit binormal (perpendicular to the edge, tangent to the face, pointing into the
		/// face), the unit tangent (along the edgeuse), the faceuse's unit normal and the surface
		/// parameters of the point. The surface parameters come from the trim curve (which
		/// shares the edge's parameters) or, without one, from dropping the point onto the
		/// surface.
		/// </summary>
		/// <param name="dParameter">Parameter on the edge curve.</param>
		/// <param name="useCrvEval">True to take the point from the edge curve, false from the surface.</param>
		/// <param name="rPoint">The point.</param>
		/// <param name="rBinormal">The binormal, into the face.</param>
		/// <param name="rTangent">The tangent along the edgeuse.</param>
		/// <param name="rNormal">The normal of the faceuse.</param>
		/// <param name="rUV">The surface parameters of the point.</param>
		public void EvaluateBinormal(double dParameter, bool useCrvEval, out IwVector3d rPoint, out IwVector3d rBinormal,
			out IwVector3d rTangent, out IwVector3d rNormal, out IwVector2d rUV)
		{
			IwEdge pEdge = Edge;
			pEdge.Curve.Evaluate1st(dParameter, true, out rPoint, out rTangent);
			if (m_eOrientation == IwOrientationType.OppositeOrientation)
			{
				rTangent = -rTangent;
			}
			IwSurface pSurface = Face.Surface;
			if (m_pUVTrimCurve != null)
			{
				m_pUVTrimCurve.EvaluatePoint(dParameter, out rUV);
			}
			else
			{
				pSurface.DropPoint(rPoint, out rUV);
			}
			if (!useCrvEval)
			{
				pSurface.EvaluatePoint(rUV, out rPoint);
			}
			pSurface.EvaluateNormal(rUV, true, true, out rNormal);
			if (Faceuse.Orientation == IwOrientationType.OppositeOrientation)
			{
				rNormal = -rNormal;
			}
			rNormal.Unitize();
			rTangent.Unitize();
			rNormal.CrossProduct(rTangent, out rBinormal);
			rBinormal.Unitize();
		}
		/// <summary>Evaluates point, binormal, tangent and normal (see the 7-argument form).</summary>
		public void EvaluateBinormal(double dParameter, bool useCrvEval, out IwVector3d rPoint, out IwVector3d rBinormal,
			out IwVector3d rTangent, out IwVector3d rNormal)
		{
			EvaluateBinormal(dParameter, useCrvEval, out rPoint, out rBinormal, out rTangent, out rNormal, out IwVector2d _);
		}
		/// <summary>Evaluates point, binormal and tangent (see the 7-argument form).</summary>
		public void EvaluateBinormal(double dParameter, bool useCrvEval, out IwVector3d rPoint, out IwVector3d rBinormal,
			out IwVector3d rTangent)
		{
			EvaluateBinormal(dParameter, useCrvEval, out rPoint, out rBinormal, out rTangent, out IwVector3d _, out IwVector2d _);
		}
		/// <summary>Evaluates point and binormal (see the 7-argument form).</summary>
		public void EvaluateBinormal(double dParameter, bool useCrvEval, out IwVector3d rPoint, out IwVector3d rBinormal)
		{
			EvaluateBinormal(dParameter, useCrvEval, out rPoint, out rBinormal, out IwVector3d _, out IwVector3d _, out IwVector2d _);
		}
		/// <summary>
		/// Evaluates the frame of this edgeuse at an edge curve parameter (see EvaluateBinormal) and
		/// steps off from the edge into the face: rPoint is the surface point about dStepOff away
		/// from the edge along the binormal. Returns 0 on success, 1 when the step-off point falls
		/// back onto the edge (the step is too small or the surface folds there).
		/// </summary>
		/// <param name="dParameter">Parameter on the edge curve.</param>
		/// <param name="dStepOff">Distance to step into the face.</param>
		/// <param name="rPoint">The stepped-off point on the face.</param>
		/// <param name="rBinormal">The unit binormal, into the face.</param>
		/// <param name="rTangent">The unit tangent along the edgeuse.</param>
		/// <param name="rNormal">The unit normal of the faceuse.</param>
		/// <param name="vClassifyPoint">The point being classified against the sector (not needed for the frame).</param>
		/// <param name="vSeed">A reference direction; the tangent is not turned to it but stays along the edgeuse, since the radial sector's coincidence test reads which faceuse matches from the tangent.</param>
		public int EvaluateBinormalStepOff(double dParameter, double dStepOff, out IwVector3d rPoint, out IwVector3d rBinormal,
			out IwVector3d rTangent, out IwVector3d rNormal, IwVector3d vClassifyPoint, IwVector3d vSeed)
		{
			EvaluateBinormal(dParameter, true, out IwVector3d sEdgePoint, out rBinormal, out rTangent, out rNormal, out IwVector2d _);
			Face.Surface.DropPoint(sEdgePoint + rBinormal * dStepOff, out IwVector2d sStepUV);
			Face.Surface.EvaluatePoint(sStepUV, out rPoint);
			return rPoint.DistanceBetween(sEdgePoint) < dStepOff * 0.01 ? 1 : 0;
		}
		/// <summary>Steps off with point, tangent, normal and binormal (see the 8-argument form).</summary>
		public int EvaluateBinormalStepOff(double dParameter, double dStepOff, out IwVector3d rPoint, out IwVector3d rTangent,
			out IwVector3d rNormal, out IwVector3d rBinormal)
		{
			return EvaluateBinormalStepOff(dParameter, dStepOff, out rPoint, out rBinormal, out rTangent, out rNormal, new IwVector3d(), new IwVector3d());
		}
		/// <summary>Steps off with point, binormal and tangent (see the 8-argument form).</summary>
		public int EvaluateBinormalStepOff(double dParameter, double dStepOff, out IwVector3d rPoint, out IwVector3d rBinormal,
			out IwVector3d rTangent)
		{
			return EvaluateBinormalStepOff(dParameter, dStepOff, out rPoint, out rBinormal, out rTangent, out IwVector3d _, new IwVector3d(), new IwVector3d());
		}
		/// <summary>
		/// True if the faces on the two sides of the edge (this edgeuse's and its radial's) meet
		/// tangentially at the middle of the edge: their binormals point opposite ways within
		/// the angle tolerance. A lamina edge (no radial) is not a tangent sector.
		/// </summary>
		/// <param name="dAngleToleranceDeg">Angle tolerance in degrees.</param>
		public bool IsTangentSector(double dAngleToleranceDeg)
		{
			IwEdgeuse pRadial = Radial;
			if (pRadial == null || pRadial == this || pRadial.Face == null)
			{
				return false;
			}
			double dParameter = Edge.Interval.Evaluate(0.5);
			EvaluateBinormal(dParameter, true, out IwVector3d _, out IwVector3d vBinormal1);
			pRadial.EvaluateBinormal(dParameter, true, out IwVector3d _, out IwVector3d vBinormal2);
			return -vBinormal1.Dot(vBinormal2) >= Math.Cos(dAngleToleranceDeg * Math.PI / 180.0);
		}
		/// <summary>
		/// True if the sector between this edgeuse's face and its radial's face is convex at the
		/// middle of the edge: this face's binormal points against the radial faceuse's normal
		/// (which points out of the sector). Within the angle tolerance of tangency the answer
		/// is bTangentIsConvex.
		/// </summary>
		/// <param name="dAngleToleranceDeg">Angle tolerance in degrees.</param>
		/// <param name="bTangentIsConvex">The answer for a tangent sector.</param>
		public bool IsConvexRadialSector(double dAngleToleranceDeg, bool bTangentIsConvex)
		{
			IwEdgeuse pRadial = Radial;
			if (pRadial == null || pRadial == this || pRadial.Face == null)
			{
				return false;
			}
			double dParameter = Edge.Interval.Evaluate(0.5);
			EvaluateBinormal(dParameter, true, out IwVector3d _, out IwVector3d vBinormal);
			pRadial.EvaluateBinormal(dParameter, true, out IwVector3d _, out IwVector3d _, out IwVector3d _, out IwVector3d vRadialNormal);
			double dDot = vBinormal.Dot(vRadialNormal);
			if (Math.Abs(dDot) <= Math.Sin(dAngleToleranceDeg * Math.PI / 180.0))
			{
				return bTangentIsConvex;
			}
			return dDot < 0.0;
		}
		/// <summary>
		/// Builds, with the derivative-surface definition, the surface that leaves the base curve
		/// (this edgeuse's curve, already running along the edgeuse) across the edge, tangent to
		/// the face: its cross direction is the edgeuse binormal turned out of the face, reversed
		/// when that points away from crOtherCurve (the other side of the blend), and reversed
		/// again when bReverse is set. The direction is set at both ends of the curve in the
		/// surface's parameters (m_vUVTanStart/End) and, at the middle, in space (m_vVector).
		/// </summary>
		public void CreateDirectedDerivativeSurface(Teltazo.SolidsSharp.Construction.IwDerivSurfDefinition def,
			IwBSplineCurve crBaseCurve, IwBSplineCurve crOtherCurve, bool bReverse, out IwBSplineSurface rpSurface)
		{
			IwSurface pSurface = Face.Surface;
			IwExtent1d interval = Edge.Interval;
			bool bSame = m_eOrientation != IwOrientationType.OppositeOrientation;
			double dStart = bSame ? interval.Min : interval.Max;
			double dEnd = bSame ? interval.Max : interval.Min;

			EvaluateBinormal(interval.Evaluate(0.5), true, out IwVector3d midPoint, out IwVector3d midBinormal);
			crOtherCurve.EvaluatePoint(crOtherCurve.NaturalInterval.Evaluate(0.5), out IwVector3d otherMid);
			double dSign = -1.0;
			if ((-midBinormal).Dot(otherMid - midPoint) < 0.0)
			{
				dSign = 1.0;
			}
			if (bReverse)
			{
				dSign = -dSign;
			}

			EvaluateBinormal(dStart, true, out IwVector3d _, out IwVector3d startBinormal, out IwVector3d _, out IwVector3d _, out IwVector2d startUV);
			EvaluateBinormal(dEnd, true, out IwVector3d _, out IwVector3d endBinormal, out IwVector3d _, out IwVector3d _, out IwVector2d endUV);
			pSurface.DropVector(startUV, true, true, startBinormal * dSign, out IwVector2d startUVDirection);
			pSurface.DropVector(endUV, true, true, endBinormal * dSign, out IwVector2d endUVDirection);
			def.m_vUVTanStart = startUVDirection;
			def.m_vUVTanEnd = endUVDirection;
			def.m_vVector = midBinormal * dSign;

			IwBSplineSurface derivativeSurface = null;
			def.CreateDerivativeSurface(crBaseCurve, pSurface, IwOrientationType.SameOrientation, Edge.Tolerance, derivativeSurface);
			rpSurface = derivativeSurface;
		}
		#endregion Evaluation

		#region Trim curve creation
		/// <summary>
		/// Makes a trim curve for this edgeuse in the parameter space of pOptSurface (the face's
		/// surface if null), sharing the edge's parameters: see
		/// <see cref="CreateUVTrimCurveByPointDropping"/>.
		/// </summary>
		/// <param name="rdMaxDistanceToSurface">The largest distance of the edge from the surface.</param>
		/// <param name="rpUVCurve">The trim curve, or null on failure.</param>
		/// <param name="pOptSurface">The surface, or null for the face's.</param>
		/// <returns>Error when no trim curve was made.</returns>
		public IwStatus CreateUVTrimCurve(out double rdMaxDistanceToSurface, out IwCurve rpUVCurve, IwSurface pOptSurface = null)
		{
			CreateUVTrimCurveByPointDropping(out rdMaxDistanceToSurface, out rpUVCurve, pOptSurface);
			return rpUVCurve != null ? IwStatus.Success : IwStatus.Error;
		}
		/// <summary>
		/// Makes a trim curve by dropping points of the edge curve onto the surface and
		/// interpolating their surface parameters (as x, y) at the edge parameters they came
		/// from, so the trim curve shares the edge's parameters. On a surface with no seam the
		/// surface's DropCurve drops the whole edge instead, when it gives one curve.
		/// </summary>
		/// <param name="rdMaxDistanceToSurface">The largest distance of a sample from the surface.</param>
		/// <param name="rpUVCurve">The trim curve, or null on failure.</param>
		/// <param name="pOptSurface">The surface, or null for the face's.</param>
		public void CreateUVTrimCurveByPointDropping(out double rdMaxDistanceToSurface, out IwCurve rpUVCurve, IwSurface pOptSurface)
		{
			const int lNumSamples = 17;
			rdMaxDistanceToSurface = 0.0;
			rpUVCurve = null;
			IwEdge pEdge = Edge;
			IwSurface pSurface = pOptSurface ?? Face?.Surface;
			if (pEdge?.Curve == null || pSurface == null)
			{
				IwAssert.Fails();
				return;
			}
			IwExtent1d vInterval = pEdge.Interval;
			IwTArray<IwVector3d> aUVPoints = new IwTArray<IwVector3d>(lNumSamples);
			IwTArray<double> aParameters = new IwTArray<double>(lNumSamples);
			// A closed direction of a surface not periodic by itself has its domain's width for period.
			IwPeriodicUVDomain vPeriods = pSurface.PeriodicUVDomain;
			IwExtent2d vDomain = pSurface.NaturalUVDomain;
			if (!vPeriods.IsPeriodicU && pSurface.IsClosed(vDomain, IwSrfParamType.UDirection, pEdge.Tolerance))
				vPeriods.SetPeriodicU(true, vDomain.DiagonalVector.x);
			if (!vPeriods.IsPeriodicV && pSurface.IsClosed(vDomain, IwSrfParamType.VDirection, pEdge.Tolerance))
				vPeriods.SetPeriodicV(true, vDomain.DiagonalVector.y);
			// Samples at even steps miss the short pieces of a long edge (the rounded corners of an
			// offset outline), so a surface with no seam takes the edge dropped whole.
			IwTArray<IwCurve> aDropped = new IwTArray<IwCurve>();
			if (!vPeriods.IsPeriodicU && !vPeriods.IsPeriodicV && pSurface.DropCurve(vDomain, pEdge.Curve, vInterval, pEdge.Tolerance,
				out double dDroppedDistance, out _, aDropped) == 0 && aDropped.Size == 1)
			{
				rdMaxDistanceToSurface = dDroppedDistance;
				rpUVCurve = aDropped[0];
				return;
			}
			IwVector2d[] aUV = new IwVector2d[lNumSamples];
			for (int i = 0; i < lNumSamples; i++)
			{
				double dParameter = vInterval.Evaluate(i / (double)(lNumSamples - 1));
				pEdge.Curve.EvaluatePoint(dParameter, out IwVector3d vPoint);
				pSurface.DropPoint(vPoint, out IwVector2d vUV, out double dDistance);
				rdMaxDistanceToSurface = Math.Max(rdMaxDistanceToSurface, dDistance);
				// Each sample is taken in the period of the one before, so the trim does not jump a seam.
				aUV[i] = i == 0 ? vUV : vPeriods.FindClosest(aUV[i - 1], vUV);
				aParameters.Add(dParameter);
			}
			// At a pole (a singular point, where the surface runs to a point along one parameter)
			// that parameter of a dropped sample means nothing: it takes its neighbour's, so the
			// trim runs straight into the pole instead of along it.
			for (int i = 0; i < lNumSamples; i++)
			{
				if (pSurface.IsSingularity(aUV[i], out IwSrfParamType eSingular))
				{
					int d = eSingular == IwSrfParamType.UDirection ? 0 : 1;
					aUV[i][d] = aUV[i == 0 ? 1 : i - 1][d];
				}
			}
			// Whole periods move the trim into the domain. A trim along a seam goes to the side this
			// edgeuse bounds: the face lies on the left of the edgeuses of a same-oriented faceuse.
			double dSense = (Orientation == IwOrientationType.OppositeOrientation ? -1.0 : 1.0) *
				(m_pSorLU is IwLoopuse && Faceuse.Orientation == IwOrientationType.OppositeOrientation ? -1.0 : 1.0);
			IwVector2d vMid = aUV[lNumSamples / 2], vShift = new IwVector2d(0.0, 0.0);
			for (int d = 0; d < 2; d++)
			{
				IwPeriodicExtent1d vPeriod = d == 0 ? vPeriods.UInterval : vPeriods.VInterval;
				if (!vPeriod.IsPeriodic)
					continue;
				double dTarget = 0.5 * (vPeriod.Min + vPeriod.Max);
				if (Math.Abs(vPeriod.FindClosest(vPeriod.Min, vMid[d]) - vPeriod.Min) < 1e-6 * vPeriod.Period)
					dTarget = (d == 0) == (dSense * (aUV[lNumSamples - 1][1 - d] - aUV[0][1 - d]) > 0.0) ? vPeriod.Max : vPeriod.Min;
				vShift[d] = vPeriod.FindClosest(dTarget, vMid[d]) - vMid[d];
			}
			for (int i = 0; i < lNumSamples; i++)
			{
				aUVPoints.Add(new IwVector3d(aUV[i] + vShift));
			}
			IwBSplineCurve.InterpolatePoints(aUVPoints, aParameters, 3, null, null, false, IwCurveParameterizationType.ChordLength, out IwBSplineCurve pUVCurve);
			pUVCurve?.EditParameterization(vInterval);
			rpUVCurve = pUVCurve;
		}
		#endregion Trim curve creation

		/// <summary>Draws the edge of this edgeuse.</summary>
		public void Draw()
		{
			Edge?.Draw();
		}
	}
}
