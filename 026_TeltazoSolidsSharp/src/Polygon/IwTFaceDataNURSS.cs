/*
 * Computes knot-weighted subdivision points for a half-edge boundary representation whose faces
 * may hold T-vertices, and stores the per-face data that such T-faces need. BuildTFaceData must
 * run first. It fills brep.m_tFaceMap with one record per T-face, holding a face point m_Ft and
 * the points m_Q, m_Q2 and m_Q3, which most later rules read back. ComputeVertexRule,
 * ComputeEdgeRule and ComputeFacePointOfFace then produce new positions from knot intervals
 * gathered by walking m_CCWE, m_CWE and m_mateEdge links, with MoveForward and MoveBack stepping
 * into neighbouring faces. MoveVertices writes positions held in the brep's maps back onto
 * vertices.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Polygon
{
	/*~
	 * This is a helper class.
	 */
	public class IwTFaceDataNURSS
	{
		public IwTFaceDataNURSS()
		{
			m_useWeights = true;
		}

		/// <summary>
		/// Draws the T-face and its T-edge in black, m_Ft in yellow, m_Q in red, and m_Q2 and m_Q3
		/// in yellow. Every field it reads must be set, so call it only on records filled by
		/// BuildTFaceData.
		/// </summary>
		public void Draw()
		{
			Gfx.Black();
			m_tFace.Draw(0);
			m_tEdge.DrawAndShow();

			Gfx.Yellow();
			m_Ft.Draw();

			Gfx.Red();
			m_Q.Draw();

			Gfx.Yellow();
			m_Q2.Draw();
			m_Q3.Draw();
			Gfx.Show(false);
		}

		/// <summary>
		/// Reaches the owning brep through the T-face's shell, so m_tFace must be set before this
		/// is read.
		/// </summary>
		public IwSSBrep Brep
			{
			get
				{
				return m_tFace.m_SSShell.SSBrep;
				}
			}

		/// <summary>
		/// The face this record describes, and the edge of that face whose start vertex is a
		/// T-vertex. BuildTFaceData sets both and keeps the first such edge it finds.
		/// </summary>
		public IwSSFace	m_tFace;
		public IwSSEdge	m_tEdge;
		/// <summary>
		/// Point on the top edge (two CCW steps from m_tEdge), weighted by the knots of that edge
		/// and of its neighbours along the same line. Both halves in
		/// GetPointsAndWeightsFromHalfFace use it as a corner.
		/// </summary>
		public IwVector3d m_Q;
		/// <summary>
		/// Points near the ends of the top edge. BuildTFaceData computes them in a second pass
		/// because they may blend this record's m_Q with a neighbouring T-face's m_Q.
		/// </summary>
		public IwVector3d m_Q2, m_Q3;
		/// <summary>
		/// Face point of the T-face: the T-vertex start point weighted by ComputeTKnotWeights, plus
		/// the two top-edge endpoints weighted by their cross-knot weights.
		/// </summary>
		public IwVector3d m_Ft;
		public IwVector3d m_Fl, m_Fr;
		/// <summary>
		/// Half the knot interval of the top edge.
		/// </summary>
		public double m_topEdgeKnot;
		public IwSSVertex V1, V2, V3, V4, Vt;
		public IwVector3d V1P, V2P, V3P, V4P, VtP;
		/// <summary>
		/// Edges met going CCW from m_tEdge, set by BuildTFaceData; each one is the CCW successor
		/// of the one before it.
		/// </summary>
		public IwSSEdge ERight, ETop, ELeft, EBotLeft, EBotRight;
		public IwVector3d ERightP, ETopP, ELeftP, EBotLeftP, EBotRightP;
		public bool m_useWeights = true;

		/// <summary>
		/// Writes positions from four brep maps onto vertices, skipping any map that is null. The
		/// passes run as face points, T-face points, vertex points, then edge midpoints, so when
		/// two maps target the same vertex the later pass's value is kept.
		/// </summary>
		public static void MoveVertices(IwSSBrep brep)
		{
		if(brep.m_facePoints != null)
			{
			foreach(var facePointEntry in brep.m_facePoints)
				{
				// The target is the end vertex of the key's CCWE edge. When that edge starts at a
				// T-vertex in a T-face, one more CCW step is taken so the T-vertex is not used as
				// the corner.
				var e = facePointEntry.Key.CCWE;
				if(e.StartVertex.IsTVertex())
					{
					if(e.m_pFace.IsTFace())
						{
						e = e.CCWE;
						}
					}
				e.EndVertex.m_point = facePointEntry.Value;
				}
			}

		if(brep.m_tFaceMap != null)
			{
			foreach(var tFaceEntry in brep.m_tFaceMap)
				{
				var tfacedata = tFaceEntry.Value;
				// The T-face point m_Ft goes to the start vertex of the edge before m_tEdge.
				tfacedata.m_tEdge.m_CWE.StartVertex.m_point = tfacedata.m_Ft;
				}
			}

		if(brep.m_vertexPoints != null)
			{
			foreach(var vertexPointEntry in brep.m_vertexPoints)
				{
				vertexPointEntry.Key.m_point = vertexPointEntry.Value;
				}
			}

		if(brep.m_edgeMidPoints != null)
			{
			foreach(var midPointEntry in brep.m_edgeMidPoints)
				{
				midPointEntry.Key.EndVertex.m_point = midPointEntry.Value;
				}
			}
		}

		/// <summary>
		/// Blends the edge's start and end points, weighting them by the previous, own and next
		/// knot intervals from GetEdgeWeights. When lookForHalfFacePoints is set, an edge on or
		/// beside optTFace's face can swap an endpoint for m_Q2 or m_Q3. optTFace must then be
		/// non-null whenever the edge has a mate.
		/// </summary>
		public static IwVector4d GetWeightedEdgeMidpoint(IwSSEdge edge, bool lookForHalfFacePoints,
			IwTFaceDataNURSS optTFace)
		{
		double dS1 = 0, dS2 = 0, dS3 = 0;
		GetEdgeWeights(edge, out dS1, out dS2, out dS3);

		var dkShort = new IwVector4d(edge.StartPoint);
		var dkLong = new IwVector4d(edge.EndPoint);

		if(lookForHalfFacePoints)
			{
			if(edge.m_mateEdge != null)
				{
				if(edge.m_pFace == optTFace.m_tFace)
					{
					// Use changed half edge points

					if(edge.m_CWE == optTFace.m_tEdge)
						{
						// On the T-face itself, the end becomes m_Q3 when the previous edge is the
						// T-edge, and the start becomes m_Q2 when two CCW steps reach the T-edge.
						dkLong = new IwVector4d(optTFace.m_Q3);
						}

					if(edge.m_CCWE.m_CCWE == optTFace.m_tEdge)
						{
						dkShort = new IwVector4d(optTFace.m_Q2);
						}

					}
				else if(edge.m_mateEdge.m_pFace == optTFace.m_tFace)
					{
					// On the mate's T-face only the end changes, to m_Q2, and only when the mate's
					// next edge ends at a T-vertex.
					if(edge.m_mateEdge.m_CCWE.EndVertex.IsTVertex())
						{
						dkLong = new IwVector4d(optTFace.m_Q2);
						}
					}
				}
			}

		// The two coefficients sum to 2(dS1 + dS2 + dS3), so the result is an affine blend of the
		// endpoints. Intervals 1, 1, 1 give the plain midpoint. dS1 = 2, dS2 = 1, dS3 = 1 give a
		// denominator of 8, so the result is 3/8 of the start plus 5/8 of the end.
		var dkDenom = 2 * (dS1 + dS2 + dS3);
		var dkFinal = ((dS2 + 2 * dS3) * dkShort + (dS2 + 2*dS1) * dkLong)/
			dkDenom;

		return dkFinal;
		}

		/*~ Here the points are in 3d and the knot vectors are uniform.
		 */
		public static IwVector3d ComputeEdgeMidpoint(IwSSEdge edge)
		{
		return (edge.StartPoint + edge.EndPoint) / 2;
		}

		/*~ Here start the simple DooSabin rules.
		 */
		public static IwVector3d ComputeOppositeFacePoint(IwSSEdge edge)
		{
		// Steps two edges CCW to reach the side opposite the edge. It takes one extra step when
		// the first step lands on a T-vertex in a T-face, so that vertex does not count as a
		// corner.
		var nextEdge = edge.CCWE;
		if(nextEdge.EndVertex.IsTVertex())
			{
			if(nextEdge.m_pFace.IsTFace())
				{
				nextEdge = nextEdge.CCWE;
				}
			}

		var nextnextEdge = nextEdge.CCWE;
		// If the opposite side ends at a T-vertex in a T-face, that vertex is returned instead of
		// the side's midpoint.
		if(nextnextEdge.EndVertex.IsTVertex())
			{
			if(nextnextEdge.m_pFace.IsTFace())
				{
				return nextnextEdge.EndPoint;
				}
			}

		return ComputeEdgeMidpoint(nextnextEdge);
		}

		/*~ As above.
		 */
		public static IwVector3d ComputeOppositeHalfFacePoint(IwSSBrep brep, IwSSEdge edge)
		{
		// The dictionary indexer throws KeyNotFoundException for a face absent from m_tFaceMap, so
		// the edge must lie on a mapped T-face. The null branch covers only a stored null.
		var tData = brep.m_tFaceMap[edge.m_pFace];
		if(tData == null)
			{
			IwAssert.Fails();
			return IwVector3d.Zero;
			}

		// Determine whether to use m_Q2 or m_Q3 -- the opposite
		// half face point.
		if(edge.EndVertex.IsTVertex())
			{
			// An edge ending at the T-vertex gets the midpoint of m_Q and m_Q2, and one starting
			// there gets the midpoint of m_Q and m_Q3. An edge with neither end at a T-vertex
			// fails the assertion and yields zero.
			return (tData.m_Q + tData.m_Q2) / 2;
			}

		if(edge.StartVertex.IsTVertex())
			{
			return (tData.m_Q + tData.m_Q3) / 2;
			}

		IwAssert.Fails();
		return IwVector3d.Zero;
		}

		/// <summary>
		/// Each face's span across the edge is the mean knot of the two edges beside it in that
		/// face, taken for this face and for the mate's face, so the mate must be non-null. Knots 2
		/// and 4 on the mate's side give tRadFace = 3.
		/// </summary>
		public static void ComputeFaceSpanOnEdge(IwSSEdge edge,
			out double tRadFace, out double tThisFace)
		{
		tThisFace =	(edge.m_CCWE.m_knot + edge.m_CWE.m_knot)/2;
		tRadFace = (edge.m_mateEdge.m_CCWE.m_knot + edge.m_mateEdge.m_CWE.m_knot)/2;

		// When edge is on a T face, we have (8.1.18)
		if(edge.m_pFace.IsTFace())
			{
			// When the edge is on a T-face that faces a non-T-face, and a neighbouring edge
			// touches a T-vertex, the mate-side span is halved, so 3 becomes 1.5.
			if(!edge.m_mateEdge.m_pFace.IsTFace())
				{
				if(edge.m_CCWE.EndVertex.IsTVertex() || edge.m_CWE.StartVertex.IsTVertex())
					{
					tRadFace = tRadFace/2;
					}
				}
			}
		}

		/*~
		 * This face must be a T face and this edge must be the bottom edge.
		 */
		public static void ComputeFaceSpanOnBottomEdge(IwSSBrep brep,
			IwSSEdge edge, out double tRadFace, out double tThisFace)
		{
		// This face's span is the knot of the next edge when the start is the T-vertex, and of the
		// previous edge when the end is. With neither end a T-vertex, the assertion fails and
		// tThisFace stays 0.
		tThisFace = 0;

		if(edge.StartVertex.IsTVertex())
			{
			tThisFace = edge.CCWE.m_knot;
			}
		else if(edge.EndVertex.IsTVertex())
			{
			tThisFace = edge.m_CWE.m_knot;
			}
		else 
			{
			IwAssert.Fails();
			}

		// The mate's span comes from the knot of the mate's next edge alone, with no averaging.
		tRadFace = edge.m_mateEdge.m_CCWE.m_knot;
		}

		/// <summary>
		/// A T-face with stored data returns its m_Ft. Otherwise the loop collects each corner with
		/// its cross-knot weight, starting at the start of lowerLeftEdge.m_CCWE and stepping
		/// through m_CWE until it returns.
		/// </summary>
		public static	IwVector4d ComputeFacePointOfFace(IwSSBrep brep, IwSSFace face)
		{
		if(face.IsTFace())
			{
			if(brep.m_tFaceMap.ContainsKey(face))
				{
				var dkTData = brep.m_tFaceMap[face];
				return new IwVector4d(dkTData.m_Ft);
				}
			}

		var e1 = face.m_lowerLeftEdge.m_CCWE;
		var dkKnots = new IwTArray<double>();
		var dkPts = new IwTArray<IwVector3d>();
		do
			{
			dkKnots.Add(ComputeCrossKnotWeight(e1));
			dkPts.Add(e1.StartPoint);
			e1 = e1.m_CWE;
			}
			while(e1 != face.m_lowerLeftEdge.m_CCWE);

		// Only the first four corners enter the sum, so the face needs at least four edges and any
		// beyond four are ignored. With all knot intervals equal, each cross-knot weight is 0.25,
		// giving the plain average of the corners.
		var v1 = new IwVector4d(dkPts[0]);
		var v2 = new IwVector4d(dkPts[1]);
		var v3 = new IwVector4d(dkPts[2]);
		var v4 = new IwVector4d(dkPts[3]);

		var v1Knot = dkKnots[0];
		var v2Knot = dkKnots[1];
		var v3Knot = dkKnots[2];
		var v4Knot = dkKnots[3];

		return v1Knot*v1 + v2Knot*v2 + v3Knot*v3 + v4Knot*v4;
		}

		/// <summary>
		/// Face point of the edge's face as seen from the edge, where a T-vertex corner of a T-face
		/// can stand in for ordinary corners. The indicators from ComputeEdgeMaskIndicators switch
		/// terms of the final sum on or off. An edge starting at a T-vertex of a T-face fails the
		/// assertion.
		/// </summary>
		public static IwVector4d ComputeModifiedFacePointOfEdge(IwSSBrep brep, IwSSEdge edge,
			IwOrientationType orient)
		{
		if(edge.StartVertex.IsTVertex())
			{
			if(edge.m_pFace.IsTFace())
				{
				IwAssert.Fails();
				}
			}

		// Same orientation becomes opposite when the next edge ends at a T-vertex of a T-face, so
		// the corner walk below runs the other way.
		if(orient == IwOrientationType.SameOrientation)
			{
			if(edge.m_CCWE.EndVertex.IsTVertex())
				{
				if(edge.m_pFace.IsTFace())
					{
					orient = IwOrientationType.OppositeOrientation;
					}
				}
			}

		int T, T1, T2;
		ComputeEdgeMaskIndicators(edge, orient, out T, out T1, out T2);

		var U1 = 1 - T1; var U = 1 - T; var U2 = 1 - T2;

		// With no indicator set, a T-face with data returns m_Ft directly.
		if(T == 0)
			{
			if(T1 == 0)
				{
				if(T2 == 0)
					{
					if(edge.m_pFace.IsTFace())
						{
						if(brep.m_tFaceMap.ContainsKey(edge.m_pFace))
							{
							return new IwVector4d(brep.m_tFaceMap[edge.m_pFace].m_Ft);
							}
						}
					}
				}
			}

		// kets
		double tKnot = 1;
		var origKnots = new IwTArray<double>();
		var origPts = new IwTArray<IwVector3d>();
		var tPoint = new IwVector4d(IwVector3d.Zero);
		// Opposite orientation starts at the next edge and walks CW, while same orientation starts
		// at the edge and walks CCW. A corner that is a T-vertex of a T-face is held apart as
		// tPoint, weighted by ComputeTKnotWeights. Every other corner goes into origPts with its
		// cross-knot weight.
		if(orient == IwOrientationType.OppositeOrientation)
			{
			var nextEdge = edge.m_CCWE;
			do
				{
				if(nextEdge.StartVertex.IsTVertex() && nextEdge.m_pFace.IsTFace())
					{
					tKnot = ComputeTKnotWeights(nextEdge);
					tPoint = new IwVector4d(nextEdge.StartPoint);
					}
				else
					{
					origKnots.Add(ComputeCrossKnotWeight(nextEdge));
					origPts.Add(nextEdge.StartPoint);
					}

				nextEdge = nextEdge.m_CWE;
				}
				while(nextEdge != edge.m_CCWE);
			}
		else
			{
			var nextEdge = edge;
			do
				{
				if(nextEdge.StartVertex.IsTVertex() && nextEdge.m_pFace.IsTFace())
					{
					tKnot = ComputeTKnotWeights(nextEdge);
					tPoint = new IwVector4d(nextEdge.StartPoint);
					}
				else
					{
					origKnots.Add(ComputeCrossKnotWeight(nextEdge));
					origPts.Add(nextEdge.StartPoint);
					}

				nextEdge = nextEdge.m_CCWE;
				}
				while(nextEdge != edge);
			}

		// At least four ordinary corners must have been collected.
		var v1 = new IwVector4d(origPts[0]);
		var v2 = new IwVector4d(origPts[1]);
		var v3 = new IwVector4d(origPts[2]);
		var v4 = new IwVector4d(origPts[3]);
		var v1Knot = origKnots[0];
		var v2Knot = origKnots[1];
		var v3Knot = origKnots[2];
		var v4Knot = origKnots[3];

		// With T = T1 = T2 = 0, every U is 1 and tPoint drops out, leaving the plain weighted sum
		// of v1 to v4. With T = 1 and T1 = 0, U is 0, so v1 and v4 drop out and tKnot*tPoint
		// replaces them. If T2 = 1 as well, v2 also takes v3's weight and v3 drops out.
		return T*U1*tKnot*tPoint + (T*T1*tKnot + U*(v1Knot + T1*v4Knot))*v1 +
			(v2Knot + T2*v3Knot)*v2 + U2*v3Knot*v3 +
			U*U1*v4Knot*v4;
		}

		/// <summary>
		/// Fills four points and weights for one half of this T-face, clearing both lists first.
		/// Knot intervals are read from the edges around m_tEdge and from their mates, each
		/// defaulting to 2 when the mate is missing. s1s and s3s are halved when the neighbouring
		/// face is itself a mapped T-face.
		/// </summary>
		public void GetPointsAndWeightsFromHalfFace(IwSSBrep brep,
			TFaceHalfType side, IwTArray<IwVector3d> points, IwTArray<double> weights)
		{
		points.ReSet();
		weights.ReSet();

		// Retrieve knots
		double s2s1, s12, s1s, s3s3a, s1s1a, s30, s3s, s3s3a1a;
		double s21, s03, s3;

		s2s1 = 2;
		if(m_tEdge.m_CWE.m_CWE.m_mateEdge != null)
			{
			s2s1 = m_tEdge.m_CWE.m_CWE.m_mateEdge.m_CWE.m_knot;
			}

		// Subject to the T condition
		s12 = 2;
		if(m_tEdge.m_CWE.m_mateEdge != null)
			{
			s12 = m_tEdge.m_CWE.m_mateEdge.m_CCWE.m_knot;
			}

		// Retrieve knots
		s1s = 2;
		if(m_tEdge.m_CWE.m_CWE.m_mateEdge != null)
			{
			var e2 = m_tEdge.m_CWE.m_CWE.m_mateEdge.m_CCWE;
			s1s = e2.m_knot;
			var f2 = e2.m_pFace;
			if(brep.m_tFaceMap.ContainsKey(f2))
				{
				s1s /= 2;
				}
			}

		// Retrieve knots
		s3s3a =	2;
		if(m_tEdge.m_CWE.m_CWE.m_CWE.m_mateEdge != null)
			{
			s3s3a =	m_tEdge.m_CWE.m_CWE.m_CWE.m_mateEdge.m_CWE.m_knot;
			}

		// Retrieve knots
		s1s1a =	2;
		if(m_tEdge.m_mateEdge != null)
			{
			s1s1a =	m_tEdge.m_mateEdge.m_CWE.m_knot;
			}

		// Retrieve knots
		s30 = 2;
		if(m_tEdge.m_CCWE.m_mateEdge != null)
			{
			s30 = m_tEdge.m_CCWE.m_mateEdge.m_CCWE.m_knot;
			}

		// Retrieve knots
		s3s = 2;
		if(m_tEdge.m_CCWE.m_mateEdge != null)
			{
			var e3 = m_tEdge.m_CCWE.m_mateEdge.m_CWE;
			s3s = e3.m_knot;
			var f3 = e3.m_pFace;
			if(brep.m_tFaceMap.ContainsKey(f3))
				{
				s3s /= 2;
				}
			}

		// Retrieve knots
		s3s3a1a = 2;
		if(m_tEdge.m_CCWE.m_CCWE.m_mateEdge != null)
			{
			s3s3a1a = m_tEdge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE.m_knot;
			}

		// Distances
		s21 = 2;
		// s21, s03 and s3 are Euclidean distances used in place of knots. s21 is the length of the
		// mate's next edge, s03 the distance from m_tEdge's start to m_Q, and s3 the distance from
		// m_Q to the midpoint of the side two steps along in the top edge's mate face.
		if(m_tEdge.m_mateEdge != null)
			{
			var mateNext = m_tEdge.m_mateEdge.m_CCWE;
			s21 = mateNext.StartPoint.DistanceBetween(mateNext.EndPoint);
			}

		s03 = m_tEdge.StartPoint.DistanceBetween(m_Q);

		var topEdge = m_tEdge.m_CCWE.m_CCWE;
		s3 = 2;
		if(topEdge.m_mateEdge != null)
			{
			var oppEdge = topEdge.m_mateEdge.m_CCWE.m_CCWE;
			s3 = m_Q.DistanceBetween(ComputeEdgeMidpoint(oppEdge));
			}

		// Left half: the points are the start of the edge before m_tEdge, m_Q2, m_Q and m_tEdge's
		// start. Each weight has the form (c2 + 2c3)(c5 + 2c6) / (4(c1 + c2 + c3)(c4 + c5 + c6)),
		// so all six values equal to 1 give 9/36 = 0.25.
		if(side == TFaceHalfType.Left)
			{
			var tLeftBottomEdge = m_tEdge.m_CWE;

			var c1 = s2s1;
			var c2 = tLeftBottomEdge.m_knot;
			var c3 = m_tEdge.m_knot;
			var c4 = s12;
			var c5 = tLeftBottomEdge.m_CWE.m_knot;
			var c6 = s3s3a;
			var acoeff = (c2 + 2 * c3) * (c5 + 2 * c6) / (4 * (c1 + c2 + c3) * (c4 + c5 + c6));
			var point1 = tLeftBottomEdge.StartPoint;
			points.Add(point1);
			weights.Add(acoeff);


			var e3 = m_tEdge.m_CWE.m_CWE;
			c1 = s3s3a;
			c2 = e3.m_knot;
			c3 = s12;
			c4 = s1s;
			// The knot of the edge before e3 is split in half between c5 and c6.
			var aver = e3.m_CWE.m_knot / 2.0;
			c5 = aver;
			c6 = aver;
			var afv = (c2 + 2 * c3) * (c5 + 2 * c6) / (4 * (c1 + c2 + c3) * (c4 + c5 + c6));
			points.Add(m_Q2);
			weights.Add(afv);


			var c01 =  m_tEdge.m_CWE.m_CWE.m_CWE.m_knot/2.0;
			c1 = c01;
			c2 = c01;
			c3 = s1s;
			c4 = s3;
			c5 = s03;
			c6 = s21;
			var a0v = (c2 + 2 * c3) * (c5 + 2 * c6) / (4 * (c1 + c2 + c3) * (c4 + c5 + c6));
			points.Add(m_Q);
			weights.Add(a0v);


			var ar1 = s21;
			var ar2 = s03;
			var ar3 = s3;
			var ar4 = m_tEdge.m_knot;
			var ar5 = m_tEdge.m_CWE.m_knot;
			var ar6 = s2s1;
			var aeqr  = (ar2 + 2 * ar3) * (ar5 + 2 * ar6) / (4 * (ar1 + ar2 + ar3) * (ar4 + ar5 + ar6));
			var r1 = m_tEdge.StartPoint;
			points.Add(r1);
			weights.Add(aeqr);
			}
		else if(side == TFaceHalfType.Right)
			{
			// Right half: the points are m_tEdge's start, m_Q, m_Q3 and m_tEdge's end, weighted
			// the same way, with the top edge's knot halved for the two middle points. Any other
			// side value leaves both lists empty.
			var bs1 = m_tEdge.m_CWE.m_knot;
			var bs2 = m_tEdge.m_knot;
			var bs3 = s30;
			var bs4 = s21;
			var bs5 = s03;
			var bs6 = s3;
			var bv1 = (bs2 + 2 * bs3) * (bs5 + 2 * bs6) / (4 * (bs1 + bs2 + bs3) * (bs4 + bs5 + bs6));
			var q1 = m_tEdge.StartPoint;
			points.Add(q1);
			weights.Add(bv1);

			var bkp1 = m_tEdge.m_CCWE.m_CCWE;

			var cs1 = s3;
			var cs2 = s03;
			var cs3 = s21;
			var aver = bkp1.m_knot/2.0;
			var cs4 = aver;
			var cs5 = aver;
			var cs6 = s3s;
			var m_avg3 = (cs2 + 2 * cs3) * (cs5 + 2 * cs6) / (4 * (cs1 + cs2 + cs3) * (cs4 + cs5 + cs6));
			points.Add(m_Q);
			weights.Add(m_avg3);

			var bkp1p = m_tEdge.m_CCWE.m_CCWE;

			var cs1a = s3s;
			var cs2a = bkp1p.m_knot/2.0;
			var cs3a = cs2a;
			var cs4a = s3s3a1a;
			var cs5a = m_tEdge.m_CCWE.m_knot;
			var cs6a = s1s1a;
			var m_avg3a = (cs2a + 2 * cs3a) * (cs5a + 2 * cs6a) / (4 * (cs1a + cs2a + cs3a) * (cs4a + cs5a + cs6a));
			points.Add(m_Q3);
			weights.Add(m_avg3a);

			var el1 = s1s1a;
			var el2 = m_tEdge.m_CCWE.m_knot;
			var el3 = s3s3a1a;
			var el4 = s30;
			var el5 = m_tEdge.m_knot;
			var el6 = m_tEdge.m_CWE.m_knot;
			var aval = (el2 + 2 * el3) * (el5 + 2 * el6) / (4 * (el1 + el2 + el3) * (el4 + el5 + el6));
			points.Add(m_tEdge.EndPoint);
			weights.Add(aval);
			}
		}

		/*~ This is called when we do not have a face point stored for
		 * an edge and we actually need ComputeModifiedFacePointOfEdge.
		 */
		public void ComputeAdjacentFaceEdgeWeights(IwSSBrep brep, IwSSEdge edge,
			IwOrientationType orient, out double s1, out double s2, out double s3)
		{
		// Returns the previous, own and next knots for the edge within its face. When an end is a
		// T-vertex and the mate's face is unmapped, that side's knot is the mean of two knots
		// around the adjacent edge's mate. This reads edge.m_mateEdge with no null test, so such
		// edges need a mate. If both ends qualify, the end-vertex branch overwrites the start one.
		s1 = s2 = s3 = 0;
		var bIsTOnOpp = false;

		if(edge.StartVertex.IsTVertex())
			{
			if(!brep.m_tFaceMap.ContainsKey(edge.m_mateEdge.m_pFace))
				{
				bIsTOnOpp = true;

				s2 = edge.m_knot;
				var e1 = edge.m_CWE.m_mateEdge;
				if(e1 != null)
					{
					s1 = (e1.m_CCWE.m_knot + e1.m_CWE.m_CWE.m_knot)/2;
					}
				var e3 = edge.m_CCWE.m_mateEdge;
				if(e3 == null)
					{
					s3 = s2;
					}
				else
					{
					s3 = e3.m_CCWE.m_knot;
					}
				}
			}
		if(edge.EndVertex.IsTVertex())
			{
			if(!brep.m_tFaceMap.ContainsKey(edge.m_mateEdge.m_pFace))
				{
				bIsTOnOpp = true;

				s2 = edge.m_knot;
				var e1 = edge.m_CWE.m_mateEdge;
				if(e1 == null)
					{
					s1 = s2;
					}
				else
					{
					s1 = e1.m_CWE.m_knot;
					}
				var e3 = edge.m_CCWE.m_mateEdge;
				if(e3 != null)
					{
					s3 = (e3.m_CCWE.m_CCWE.m_knot + e3.m_CWE.m_knot)/2;
					}
				}
			}

		// Without a T-vertex case, each missing neighbour mate repeats s2, so knot 3 with no mates
		// gives 3, 3, 3.
		if(!bIsTOnOpp)
			{
			s2 = edge.m_knot;
			var e1 = edge.m_CWE.m_mateEdge;
			if(e1 == null)
				{
				s1 = s2;
				}
			else
				{
				s1 = e1.m_CWE.m_knot;
				}
			var e3 = edge.m_CCWE.m_mateEdge;
			if(e3 == null)
				{
				s3 = s2;
				}
			else
				{
				s3 = e3.m_CCWE.m_knot;
				}
			}

		// Reverse if needed					
		if(orient == IwOrientationType.OppositeOrientation)
			{
			// Opposite orientation swaps s1 and s3, so the triple reads the edge in reverse.
			var temp = s1;
			s1 = s3;
			s3 = temp;
			}
		}

		/*~ After probably changing things (in MoveVertices) we use the modified face
		 * points to recompute them.
		 */
		public void GetPointsAndWeightsFromAdjacentFace(IwSSBrep brep,
			IwSSFace face, IwTArray<IwVector3d> points, IwTArray<double> weights)
		{
		// Each corner (an edge's start point) gets a weight from two one-sided factors: the
		// forward triple of the edge and the reversed triple of the edge before it, both of which
		// meet that corner. With all knots 1, each weight is 9/36 = 0.25.
		points.ReSet();
		weights.ReSet();

		var edges = new IwTArray<IwSSEdge>();
		face.GetSSEdges(edges);
		foreach(var e1 in edges)
			{
			points.Add(e1.StartPoint);

			double s1, s2, s3;

			ComputeAdjacentFaceEdgeWeights(brep, e1, IwOrientationType.SameOrientation,
				out s1, out s2, out s3);

			double rs1, rs2, rs3;
			var re1 = e1.m_CWE;
			ComputeAdjacentFaceEdgeWeights(brep, re1, IwOrientationType.OppositeOrientation,
				out rs1, out rs2, out rs3);

			var coeff = (s2 + 2*s3) *
				(rs2 + 2*rs3) / (4 * (s1 + s2 + s3) *(rs1 + rs2 + rs3));
			weights.Add(coeff);
			}
		}

		/// <summary>
		/// Takes the first four corners and weights of the edge's own face, so that face needs at
		/// least four edges.
		/// </summary>
		public IwVector4d ComputeModifiedAdjacentFacePointOfEdge(IwSSEdge edge, IwSSBrep brep)
		{
		// The points and weights are taken from the face of the edge.

		var m = new IwVector4d(IwVector3d.Zero);

		var weights = new IwTArray<double>();
		var points = new IwTArray<IwVector3d>();
		GetPointsAndWeightsFromAdjacentFace(brep, edge.m_pFace, points, weights);

		var m1 = new IwVector4d(points[0]);
		var m2 = new IwVector4d(points[1]);
		var m3 = new IwVector4d(points[2]);
		var m4 = new IwVector4d(points[3]);

		var alpha1 = weights[0];
		var alpha2 = weights[1];
		var alpha3 = weights[2];
		var alpha4 = weights[3];

		m = alpha1*m1 + alpha2*m2 + alpha3*m3 + alpha4*m4;

		return m;
		}

		/// <summary>
		/// Chooses the left half when the edge ends at the T-vertex and the right half when it
		/// starts there. The edge must touch a T-vertex at one end for the four points to exist.
		/// </summary>
		public IwVector4d ComputeModifiedHalfFacePointOfEdge(IwSSEdge edge, IwSSBrep brep)
		{
		var weights = new IwTArray<double>();
		var points = new IwTArray<IwVector3d>();
		if(edge.EndVertex.IsTVertex())
			{
			GetPointsAndWeightsFromHalfFace(brep, TFaceHalfType.Left, points, weights);
			}
		else if(edge.StartVertex.IsTVertex())
			{
			GetPointsAndWeightsFromHalfFace(brep, TFaceHalfType.Right, points, weights);
			}

		var v1 = new IwVector4d(points[0]);
		var v2 = new IwVector4d(points[1]);
		var v3 = new IwVector4d(points[2]);
		var v4 = new IwVector4d(points[3]);

		var v1Knot = weights[0];
		var v2Knot = weights[1];
		var v3Knot = weights[2];
		var v4Knot = weights[3];

		return v1Knot*v1 + v2Knot*v2 + v3Knot*v3 + v4Knot*v4;
		}

		/// <summary>
		/// The new vertex position is 1/4 of the old point plus 3/4 of a weighted average over the
		/// edges leaving the vertex. A boundary rule applies instead when any of those edges has no
		/// mate.
		/// </summary>
		public static IwVector3d ComputeVertexRule(IwSSBrep brep, IwSSVertex vertex)
		{
		int iDebug;
		// When the debug counter reports 0, the brep is drawn and br is set, which turns on the
		// drawing and message blocks in the loop below.
		var debug = new IwDebugCounter("IwhShortCutsSimDooSabinSubDivSurf",
			out iDebug);
		var br = false;
		if(br || iDebug == 0)
			{
			Gfx.Erase();
			brep.Draw();
			Gfx.Yellow();
			brep.Draw();
			Gfx.Show(false);
			br = true;
			}

		var vertexRule = new IwVector4d(IwVector3d.Zero);
		var edges = new IwTArray<IwSSEdge>();
		vertex.GetEdgesStartingHere(edges);

		var alphaVertexSum = 0.0;
		var vertexSum = new IwVector4d(0, 0, 0, 0);
		vertexSum.w = 0;

		// Check if edges is 1
		if(edges.Size == 1)
			{
			// Return vertex unchanged...
			return vertex.m_point;
			}

		var bOneOfThemHasNoMate = false;
		foreach(var edge in edges)
			{
			if(edge.m_mateEdge == null)
				{
				bOneOfThemHasNoMate = true;
				}
			}

		// On the boundary, the method finds the outgoing edge with no mate and the mate-less edge
		// before one of the outgoing edges. Their weighted midpoints are blended, each by the
		// other edge's knot, and the result is averaged with the vertex. Knots 1 and 3 give
		// (point1 + 3·point2)/4 before the halving.
		if(bOneOfThemHasNoMate)
			{
			// This vertex must be on the boundary...

			IwSSEdge edgeNoMate = null,
				m_CCW_edgeNoMate = null;
			foreach(var edge in edges)
				{
				if(edge.m_mateEdge == null)
					{
					edgeNoMate = edge;
					bOneOfThemHasNoMate = true;
					}
				if(edge.m_CWE.m_mateEdge == null)
					{
					m_CCW_edgeNoMate = edge.m_CWE;
					}
				}
			if(bOneOfThemHasNoMate)
				{
				var point1 = GetWeightedEdgeMidpoint(edgeNoMate, false, null);
				var point2 = GetWeightedEdgeMidpoint(m_CCW_edgeNoMate, false, null);

				var knot1 = m_CCW_edgeNoMate.m_knot;
				var knot2 = edgeNoMate.m_knot;

				var wcEdgeMidpoint = (knot1*point1 + point2*knot2)/(
					(knot1 + knot2));

				return (IwVector3d)((new IwVector4d(vertex.m_point) / 2) +
					(wcEdgeMidpoint / 2));
				}
			}

		// Past the boundary branch, every outgoing edge has a mate. Each edge adds its weighted
		// midpoint and the modified face point of its face. Half-face points are used when the
		// edge starts at a T-vertex beside a T-face.
		foreach(var edge in edges)
			{
			// Check if it is 6.5.26 or 6.5.27
			var halfFacePoints = false;
			IwTFaceDataNURSS tData = null;
			if(edge.StartVertex.IsTVertex())
				{
				if(edge.m_pFace.IsTFace())
					{
					halfFacePoints = true;
					tData = brep.m_tFaceMap[edge.m_pFace];
					}
				else if(edge.m_mateEdge != null)
					{
					if(edge.m_mateEdge.m_pFace.IsTFace())
						{
						halfFacePoints = true;
						tData = brep.m_tFaceMap[edge.m_mateEdge.m_pFace];
						}
					}
				}

			var wcEdgeMidpoint = GetWeightedEdgeMidpoint(edge, halfFacePoints, tData);

			// Retrieve knots
			var s2 = edge.m_CWE.m_knot;
			// The defaults are the previous edge's knot (s2), the mate's next knot (s1) and the
			// knot of the edge before that mate (s3). The T-vertex cases below replace some of
			// them with means of two knots.
			var s1 = edge.m_mateEdge.m_CCWE.m_knot;
			var s3 = edge.m_CWE.m_mateEdge.m_CWE.m_knot;

			if(edge.StartVertex.IsTVertex())
				{
				if(edge.m_pFace.IsTFace())
					{
					s1 = edge.m_mateEdge.m_CCWE.m_knot;
					s2 = (edge.m_CWE.m_CWE.m_knot + edge.m_CCWE.m_knot) / 2;
					s3 = edge.m_CWE.m_knot;
					}
				if(edge.m_CWE.m_mateEdge.m_pFace.IsTFace())
					{
					var temp = edge.m_CWE.m_mateEdge;
					s2 = temp.m_knot;
					s1 = temp.m_CWE.m_knot;
					s3 = (temp.m_CCWE.m_knot + temp.m_CWE.m_CWE.m_knot) / 2;
					}
				if(edge.m_mateEdge.m_CCWE.m_pFace.IsTFace())
					{
					var temp = edge.m_mateEdge.m_CCWE;
					s1 = (temp.m_CCWE.m_knot + temp.m_CWE.m_CWE.m_knot) / 2;
					s2 = edge.m_CWE.m_knot; 
					s3 = temp.m_knot;
					}
				}

			var s1s2s3 = IwOrientationType.SameOrientation;

			var mod_avg3q = ComputeModifiedFacePointOfVertexMask(brep,
				edge, s1s2s3);

			if(br)
				{
				Gfx.Cyan();
				mod_avg3q.Draw();
				Gfx.Red();
				wcEdgeMidpoint.Draw();
				edge.DrawAndShow();
				Gfx.Show(false);
				}

			// num weights the edge midpoint and den the face point. With s1 = s2 = s3 = 1, num = 2
			// and den = 1, so the midpoint counts twice as much as the face point.
			var num = s3 * (s1 + s2);
			var den = s1 * s3;

			alphaVertexSum += num + den;
			vertexSum += den * mod_avg3q + num * wcEdgeMidpoint;

			if(br)
				{
				var buffer = new System.Text.StringBuilder();
				buffer.AppendFormat("den = {0}, num = {1}, mod = {2}, wcEdge = {3}",
					den, num, mod_avg3q, wcEdgeMidpoint);
				IwAssert.Message(buffer.ToString());
				}

			// An edge starting at a T-vertex of a T-face adds a second pair. One term is o_value2
			// from the vertex mask with unknown orientation; the other is a knot-weighted point
			// between the edge's start and m_Q.
			if(edge.StartVertex.IsTVertex())
				{
				if(edge.m_pFace.IsTFace())
					{
					var afaqa = brep.m_tFaceMap[edge.m_pFace];
					var o_value2 = ComputeModifiedFacePointOfVertexMask(brep, edge,
						IwOrientationType.UnknownOrientation);

					var xs2 = edge.m_mateEdge.m_CCWE.m_knot;
					var xs3 = (edge.m_CCWE.m_knot + edge.m_CWE.m_CWE.m_knot) / 2;
					var xs4 = (edge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE.m_knot +
						edge.m_CCWE.m_CCWE.m_mateEdge.m_CWE.m_knot) / 2;
					var xs32 = 2 * (xs2 + xs3 + xs4);

					var vert2 = new IwVector4d(edge.StartPoint);
					var vert3 = new IwVector4d(afaqa.m_Q);
					// The two coefficients sum to xs32, so this is an affine blend. With xs2 = xs3
					// = xs4 = 1, it is the midpoint of the start point and m_Q.
					var mod_avg3q2 = ((xs3 + 2*xs4)*vert2 + (xs3 + 2*xs2)*vert3)/xs32;
					if(br)
						{
						Gfx.Cyan();
						o_value2.Draw();
						Gfx.Red();
						mod_avg3q2.Draw();
						Gfx.Show(false);
						}

					s1 = edge.m_knot;
					s2 = edge.m_CWE.m_knot;
					s3 = edge.m_mateEdge.m_CCWE.m_knot;

					var num2 = s3 * (s1 + s2);
					var den2 = s1 * s3;
					if(br)
						{
						var buffer = new System.Text.StringBuilder();
						buffer.AppendFormat("den2 = {0}, num2 = {1}, mod = {2}, wcEdge = {3}",
							den2, num2, o_value2, mod_avg3q2);
						IwAssert.Message(buffer.ToString());
						}

					alphaVertexSum += num2 + den2;
					vertexSum += den2 * o_value2 + num2 * mod_avg3q2;
					}
				}
			}

		// alphaVertexSum totals every num and den added, so this division normalizes the sum. The
		// vertex then keeps a quarter of its old position.
		var opposite_average3 = vertexSum / alphaVertexSum;
		return (IwVector3d)((new IwVector4d(vertex.m_point) / 4) + ((3 * opposite_average3) / 4));
		}

		/*~ This is called, in particular, to obtain the face point of
		 * face 1 in ComputeVertexRule.
		 * Paper 3, pg. 12.
		 */
		public static IwVector4d ComputeModifiedFacePointOfVertexMask(IwSSBrep brep,
			IwSSEdge edge, IwOrientationType orient)
		{
		// Note that this partly duplicates GetPointsAndWeightsFromHalfFace().

		// Reverse orientation if T in opposite face
		int T, T1, T2;
		// When T2 is set and the edge's face is a T-face, orientation flips and the indicators are
		// recomputed from the previous edge. The points below are still gathered from the edge
		// itself.
		ComputeVertexMaskIndicators(edge, orient, out T, out T1, out T2);
		if(T2 == 1)
			{
			if(edge.m_pFace.IsTFace())
				{
				orient = IwOrientationType.OppositeOrientation;
				ComputeVertexMaskIndicators(edge.m_CWE, IwOrientationType.OppositeOrientation,
					out T, out T1, out T2);
				}
			}

		var U1 = 1 - T1; var U = 1 - T; var U2 = 1 - T2;

		// kets
		double tKnot = 1;
		var tPoint = new IwVector4d(IwVector3d.Zero);
		var origKnots = new IwTArray<double>();
		var origPts = new IwTArray<IwVector3d>();

		bool retrievedHalfFacePoints;
		GetFacePointsAndWeightsForVertexMask(brep, edge, orient, origPts, origKnots,
			out retrievedHalfFacePoints);

		var v1 = new IwVector4d(origPts[0]);
		var v2 = new IwVector4d(origPts[1]);
		var v3 = new IwVector4d(origPts[2]);
		var v4 = new IwVector4d(origPts[3]);

		var v1Knot = origKnots[0];
		var v2Knot = origKnots[1];
		var v3Knot = origKnots[2];
		var v4Knot = origKnots[3];

		// Half-face points already carry the T-vertex layout, so they are summed with their
		// weights alone.
		if(retrievedHalfFacePoints)
			{
			return v1Knot*v1 + v2Knot*v2 + v3Knot*v3 + v4Knot*v4;
			}
		else
			{
			// Otherwise a T-face record, if present, supplies tPoint at m_tEdge's start, weighted
			// by ComputeTKnotWeights; without one, tPoint stays zero. With all indicators 0, the
			// result is the plain weighted sum of the four points.
			var tFaceData = GetTFaceData(brep, edge.m_pFace);
			if(tFaceData != null)
				{
				tKnot = ComputeTKnotWeights(tFaceData.m_tEdge);
				tPoint = new IwVector4d(tFaceData.m_tEdge.StartPoint);
				}

			var value = T*U1*tKnot*tPoint +
				(U*(v1Knot + T1*v4Knot) + T*T1*tKnot)*v1 +
				v2Knot*v2 +
				(v3Knot + U*T2*v4Knot)*v3 + U*U1*U2*v4Knot*v4;
			return value;
			}
		}

		public static void ComputeVertexMaskIndicators(IwSSEdge edge, IwOrientationType orient,
			out int T, out int T1, out int T2)
		{
		// All three start at 0. In the same orientation, T tests the end of the next edge, T1 the
		// start of the mate's previous edge, and T2 the end of the next edge in the previous
		// edge's mate face. Each also requires its face to be a T-face, and opposite orientation
		// mirrors the walks.
		T = 0; T1 = 0; T2 = 0;

		if(orient == IwOrientationType.SameOrientation)
			{
			if(edge.m_CCWE.EndVertex.IsTVertex())
				{
				if(edge.m_pFace.IsTFace())
					{
					T = 1;
					}
				}
			if(edge.m_mateEdge.m_CWE.StartVertex.IsTVertex())
				{
				if(edge.m_mateEdge.m_pFace.IsTFace())
					{
					T1 = 1;
					}
				}
			if(edge.m_CWE.m_mateEdge.m_CCWE.EndVertex.IsTVertex())
				{
				if(edge.m_CWE.m_mateEdge.m_pFace.IsTFace())
					{
					T2 = 1;
					}
				}
			}
		else if(orient == IwOrientationType.OppositeOrientation)
			{
			if(edge.m_CWE.StartVertex.IsTVertex())
				{
				if(edge.m_pFace.IsTFace())
					{
					T = 1;
					}
				}
			if(edge.m_mateEdge.m_CCWE.EndVertex.IsTVertex())
				{
				if(edge.m_mateEdge.m_pFace.IsTFace())
					{
					T1 = 1;
					}
				}
			if(edge.m_CCWE.m_mateEdge.m_CWE.StartVertex.IsTVertex())
				{
				if(edge.m_CCWE.m_mateEdge.m_pFace.IsTFace())
					{
					T2 = 1;
					}
				}
			}
		else if(orient == IwOrientationType.UnknownOrientation)
			{
			// Unknown orientation returns all zeros for an edge starting at a T-vertex of a
			// T-face. Otherwise it tests only the vertices, with no T-face check.
			if(edge.StartVertex.IsTVertex())
				{
				if(edge.m_pFace.IsTFace())
					{
					return;
					}
				}

			if(edge.m_CWE.m_CWE.StartVertex.IsTVertex())
				{
				T = 1;
				}
			if(edge.m_CWE.m_mateEdge.m_CCWE.EndVertex.IsTVertex())
				{
				T1 = 1;
				}
			if(edge.m_mateEdge.m_CCWE.StartVertex.IsTVertex())
				{
				T2 = 1;
				}
			}
		}

		/*~
		 * Called, in particular, for computing the modified face point of edge 2
		 * in ComputeVertexRule.
		 */
		public static void GetFacePointsAndWeightsForVertexMask(IwSSBrep brep,
			IwSSEdge edge, IwOrientationType orient, IwTArray<IwVector3d> points,
			IwTArray<double> weights, out bool halfFace)
		{
		// With a T-face record, an edge ending at the T-vertex takes the left half and the edge
		// after m_tEdge takes the right half. m_tEdge itself takes the right half for same
		// orientation and the left half for unknown orientation.
		halfFace = false;
		var tFaceData = GetTFaceData(brep, edge.m_pFace);

		if(tFaceData != null)
			{
			if(edge.EndVertex.IsTVertex())
				{
				tFaceData.GetPointsAndWeightsFromHalfFace(brep, TFaceHalfType.Left,
					points, weights);
				halfFace = true;
				return;
				}
			else if(edge == tFaceData.m_tEdge.m_CCWE)
				{
				tFaceData.GetPointsAndWeightsFromHalfFace(brep, TFaceHalfType.Right,
					points, weights);
				halfFace = true;
				return;
				}
			else if(edge == tFaceData.m_tEdge && orient == IwOrientationType.SameOrientation)
				{
				tFaceData.GetPointsAndWeightsFromHalfFace(brep, TFaceHalfType.Right,
					points, weights);
				halfFace = true;
				return;
				}
			else if(edge == tFaceData.m_tEdge && orient == IwOrientationType.UnknownOrientation)
				{
				tFaceData.GetPointsAndWeightsFromHalfFace(brep, TFaceHalfType.Left,
					points, weights);
				halfFace = true;
				return;
				}
			}

		// Empty contents
		points.ReSet(); weights.ReSet();

		// Otherwise four corners of the edge's face are listed, each paired with the cross-knot
		// weight of the edge starting at it. The list starts at the edge's end and runs CW. When
		// the next edge's next ends at a T-vertex, it starts at the previous edge's start and runs
		// CCW instead.
		if(edge.m_CCWE.EndVertex.IsTVertex())
			{
			points.Add(edge.EndPoint);
			weights.Add(ComputeCrossKnotWeight(edge.m_CCWE));
			points.Add(edge.StartPoint);
			weights.Add(ComputeCrossKnotWeight(edge));
			points.Add(edge.m_CWE.StartPoint);
			weights.Add(ComputeCrossKnotWeight(edge.m_CWE));
			points.Add(edge.m_CWE.m_CWE.StartPoint);
			weights.Add(ComputeCrossKnotWeight(edge.m_CWE.m_CWE));
			}
		else if(edge.m_CCWE.m_CCWE.EndVertex.IsTVertex())
			{
			points.Add(edge.m_CWE.StartPoint);
			weights.Add(ComputeCrossKnotWeight(edge.m_CWE));

			points.Add(edge.StartPoint);
			weights.Add(ComputeCrossKnotWeight(edge));

			points.Add(edge.m_CCWE.StartPoint);
			weights.Add(ComputeCrossKnotWeight(edge.m_CCWE));

			points.Add(edge.m_CCWE.m_CCWE.StartPoint);
			weights.Add(ComputeCrossKnotWeight(edge.m_CCWE.m_CCWE));
			}
		else
			{
			points.Add(edge.EndPoint);
			weights.Add(ComputeCrossKnotWeight(edge.m_CCWE));

			points.Add(edge.StartPoint);
			weights.Add(ComputeCrossKnotWeight(edge));

			points.Add(edge.m_CWE.StartPoint);
			weights.Add(ComputeCrossKnotWeight(edge.m_CWE));

			points.Add(edge.m_CWE.m_CWE.StartPoint);
			weights.Add(ComputeCrossKnotWeight(edge.m_CWE.m_CWE));
			}
		}

		/// <summary>
		/// An edge touching a T-vertex uses the bottom-edge rule on whichever side lies on a mapped
		/// T-face, checking its own face first. Otherwise the side-or-top rule applies, taken from
		/// the mate's side when only the mate's face is mapped.
		/// </summary>
		public static IwVector3d ComputeEdgeRule(IwSSBrep brep, IwSSEdge edge)
		{
		// Check for T-vertices	
		if(edge.StartVertex.IsTVertex() || edge.EndVertex.IsTVertex())
			{
			if(brep.m_tFaceMap.ContainsKey(edge.m_pFace))
				{
				return (IwVector3d)ComputeBottomEdgeRulePoint(edge, brep);
				}
			else if(edge.m_mateEdge != null)
				{
				if(brep.m_tFaceMap.ContainsKey(edge.m_mateEdge.m_pFace))
					{
					return (IwVector3d)ComputeBottomEdgeRulePoint(edge.m_mateEdge, brep);
					}
				}
			}

		// Check for T-edges
		if(brep.m_tFaceMap != null)
			{
			if(brep.m_tFaceMap.ContainsKey(edge.m_pFace))
				{
				return (IwVector3d)ComputeSideOrTopEdgeRulePoint(brep, edge,
					IwOrientationType.SameOrientation);
				}
			else if(edge.m_mateEdge != null)
				{
				if(brep.m_tFaceMap.ContainsKey(edge.m_mateEdge.m_pFace))
					{
					return (IwVector3d)ComputeSideOrTopEdgeRulePoint(brep, edge.m_mateEdge,
						IwOrientationType.SameOrientation);
					}
				}
			}

		return (IwVector3d)ComputeSideOrTopEdgeRulePoint(brep, edge,
			IwOrientationType.SameOrientation);
		}

		/// <summary>
		/// Averages the weighted midpoint with a blend of this T-face's half-face point and the
		/// mate face's adjacent face point, each weighted by the other face's span. For example,
		/// tRadFace = 1 and tThisFace = 3 give (wcFacePoint + 3·adjacent)/4. The edge's face must
		/// be mapped and the mate must exist.
		/// </summary>
		public static IwVector4d ComputeBottomEdgeRulePoint(IwSSEdge edge, IwSSBrep brep)
		{
		IwVector4d bkModEdgePoint;
		var wcEdgeMidpoint = GetWeightedEdgeMidpoint(edge, false, null);

		var tFaceData = brep.m_tFaceMap[edge.m_pFace];
		if(tFaceData == null)
			{
			IwAssert.Fails();
			}

		double tRadFace, tThisFace;
		ComputeFaceSpanOnBottomEdge(brep, edge, out tRadFace, out tThisFace);

		IwVector4d wcFacePoint = tFaceData.ComputeModifiedHalfFacePointOfEdge(edge, brep);

		bkModEdgePoint = (tRadFace * wcFacePoint + tThisFace *
			tFaceData.ComputeModifiedAdjacentFacePointOfEdge(edge.m_mateEdge, brep))
			/ (tRadFace + tThisFace);

		return (wcEdgeMidpoint + bkModEdgePoint) / 2;
		}

		public static IwVector4d ComputeSideOrTopEdgeRulePoint(IwSSBrep brep, IwSSEdge edge,
			IwOrientationType orientation)
		{
		// The mate's face point is read in the orientation opposite to the one given.
		var oppositeOrientation = IwOrientationType.OppositeOrientation;
		if(orientation == IwOrientationType.OppositeOrientation)
			{
			oppositeOrientation = IwOrientationType.SameOrientation;
			}

		// Compute weighted midpoint of this edge
		var wcEdgeMidpoint = GetWeightedEdgeMidpoint(edge, false, null);

		// A boundary edge returns its weighted midpoint alone.
		if(edge.m_mateEdge == null)
			{
			return wcEdgeMidpoint;
			}

		// Compute face span on this edge
		double tRadFace, tThisFace;
		ComputeFaceSpanOnEdge(edge, out tRadFace, out tThisFace);

		// Compute modified face points of this edge
		var wcBFacePoint = ComputeModifiedFacePointOfEdge(brep, edge, orientation);

		var wcRadFacePoint = ComputeModifiedFacePointOfEdge(brep, edge.m_mateEdge,
			oppositeOrientation);

		// As in the bottom-edge rule, each face point is weighted by the other face's span before
		// being averaged with the midpoint.
		var bkModEdgePoint = ((tRadFace * wcBFacePoint + tThisFace * wcRadFacePoint)
			/ (tRadFace + tThisFace));

		// Form the average
		var wcAvgModPoint = (wcEdgeMidpoint + bkModEdgePoint) / 2;

		return wcAvgModPoint;
		}

		public static void ComputeEdgeMaskIndicators(IwSSEdge edge,
			IwOrientationType orient, out int T, out int T1, out int T2)
		{
		// All three stay 0 for a boundary edge or when neither side is a T-face. In the same
		// orientation, T tests the previous edge's start in this face, T2 the mate's previous
		// start and T1 the mate's next end. Opposite orientation swaps which corner sets T1 and
		// T2, and tests the next edge's end for T.
		T = 0; T1 = 0; T2 = 0;

		if(edge.m_mateEdge == null)
			{
			return;
			}

		var bHasFacePoints = false;
		if(edge.m_pFace.IsTFace())
			{
			bHasFacePoints = true;
			}
		if(edge.m_mateEdge.m_pFace.IsTFace())
			{
			bHasFacePoints = true;
			}

		if(bHasFacePoints)
			{
			if(orient == IwOrientationType.SameOrientation)
				{
				if(edge.m_CWE.StartVertex.IsTVertex())
					{
					if(edge.m_pFace.IsTFace())
						{
						T = 1;
						}
					}
				if(edge.m_mateEdge.m_CWE.StartVertex.IsTVertex())
					{
					if(edge.m_mateEdge.m_pFace.IsTFace())
						{
						T2 = 1;
						}
					}
				if(edge.m_mateEdge.m_CCWE.EndVertex.IsTVertex())
					{
					if(edge.m_mateEdge.m_pFace.IsTFace())
						{
						T1 = 1;
						}
					}
				}
			else
				{
				if(edge.m_CCWE.EndVertex.IsTVertex())
					{
					if(edge.m_pFace.IsTFace())
						{
						T = 1;
						}
					}
				if(edge.m_mateEdge.m_CCWE.EndVertex.IsTVertex())
					{
					if(edge.m_mateEdge.m_pFace.IsTFace())
						{
						T2 = 1;
						}
					}
				if(edge.m_mateEdge.m_CWE.StartVertex.IsTVertex())
					{
					if(edge.m_mateEdge.m_pFace.IsTFace())
						{
						T1 = 1;
						}
					}
				}
			}
		}

		/*~
		 * Checks that every edge of a face refers back to that face.
		 */
		public static void CheckSSBrep(IwSSBrep brep)
		{
		// Reports mismatches through IwAssert.Fails and makes no changes to the brep.
		var edges = new IwTArray<IwSSEdge>();
		var faces = new IwTArray<IwSSFace>();
		brep.GetSSFaces(faces, false);

		foreach(var face in faces)
			{
			face.GetSSEdges(edges);
			foreach(var edge in edges)
				{
				if(edge.m_pFace != face)
					{
					IwAssert.Fails();
					}
				}
			}
		}

		/*~
		 * Helper methods needed because not all T-edges have T-faces
		 * (clearly, T-edges always have at least a related T-face).
		 * The same applies to T-vertices.
		 */
		public static IwTFaceDataNURSS GetTFaceData(IwSSBrep brep, IwSSFace tFace)
		{
		// Creates an empty map on first use, so later code can index m_tFaceMap without a null
		// test. A face with no record yields null.
		if(brep.m_tFaceMap == null)
			{
			brep.m_tFaceMap = new Dictionary<IwSSFace, IwTFaceDataNURSS>();
			}

		if(brep.m_tFaceMap.ContainsKey(tFace))
			{
			return brep.m_tFaceMap[tFace];
			}

		return null;
		}

		/// <summary>
		/// Runs in two passes. The first creates one record per T-face and computes m_Q and m_Ft.
		/// The second computes m_Q2 and m_Q3, which need the m_Q of neighbouring T-faces to exist
		/// already.
		/// </summary>
		public static void BuildTFaceData(IwSSBrep brep)
		{
		if(brep.m_tFaceMap == null)
			{
			brep.m_tFaceMap = new Dictionary<IwSSFace, IwTFaceDataNURSS>();
			}

		var faces = new IwTArray<IwSSFace>();
		brep.GetSSFaces(faces, false);

		var dtArray = new IwTArray<IwTFaceDataNURSS>();

		var edges = new IwTArray<IwSSEdge>();
		foreach(var face in faces)
			{
			if(face.IsTFace())
				{
				face.GetSSEdges(edges);
				foreach(var edge in edges)
					{
					// Only the first edge found starting at a T-vertex defines the record, and the
					// break keeps each face to one Add. Dictionary.Add throws for a key already
					// present, so this should run only once per map.
					if(edge.StartVertex.IsTVertex())
						{
						// Extensive use of knots
						// Fill the IwTFaceData instance

						// We go CCW from the bottom left edge
						var e1 = edge;
						var tFaceData = new IwTFaceDataNURSS();
						dtArray.Add(tFaceData);
						tFaceData.m_tFace = e1.m_pFace;
						brep.m_tFaceMap.Add(e1.m_pFace, tFaceData);
						tFaceData.m_tEdge = e1;
						tFaceData.ERight = e1.m_CCWE;
						tFaceData.ETop = tFaceData.ERight.m_CCWE;
						tFaceData.ELeft = tFaceData.ETop.m_CCWE;
						tFaceData.EBotLeft = tFaceData.ELeft.m_CCWE; 
						tFaceData.EBotRight = tFaceData.EBotLeft.m_CCWE;

						var e4 = e1.m_CCWE.m_CCWE;
						tFaceData.m_topEdgeKnot = e4.m_knot/2;

						// s1 and s3 are the knots one step forward and two steps back along the
						// top edge's line; each is 1 when the walk leaves the mesh.
						var s2 = e4.m_knot;

						var e2 = MoveForward(e4);
						var e1b = MoveBack(e4);
						if(e1b != null)
							{
							e1b = MoveBack(e1b);
							}

						var s1 = 1.0;
						var s3 = 1.0;
						if(e2 != null)
							{
							s1 = e2.m_knot;
							}
						if(e1b != null)
							{
							s3 = e1b.m_knot;
							}

						var vert1 = new IwVector4d(e1.StartPoint);
						var vert2 = new IwVector4d(e4.EndPoint);
						var vert3 = new IwVector4d(e4.StartPoint);
						// m_Q blends the top edge's end and start, and the coefficients sum to
						// 2(s1 + s2 + s3). With s1 = s2 = s3 = 1, it is the edge's midpoint.
						var avg1 = ((s2 + 2*s3)*vert2 + (s2 + 2*s1)*vert3)/(
							2*(s1 + s2 + s3));
						tFaceData.m_Q = avg1.HomMap();

						var t = ComputeTKnotWeights(e1);
						var tf1 = ComputeCrossKnotWeight(e4);
						var tf2 = ComputeCrossKnotWeight(e4.m_CCWE);
						var tf3 = ComputeCrossKnotWeight(e1.m_CWE);
						var tf4 = ComputeCrossKnotWeight(e1.m_CCWE);
						// Each of the three points is weighted by the edge that starts at it: a
						// T-knot weight for the T-vertex and cross-knot weights for the top-edge
						// endpoints.
						var avg = t*vert1 + tf2*vert2 + tf1*vert3;
						tFaceData.m_Ft = avg.HomMap();

						break;
						}
					}
				}
			}


		// Complete filling the instance
		foreach(var item in dtArray)
			{
			var tData = item;
			var e1 = tData.m_tEdge;
			// e2 is the mate of the edge two CW steps back and e5 the mate of the next edge. If
			// their faces are T-faces, they supply the neighbour m_Q used for m_Q2 and m_Q3.
			var e2 = e1.m_CWE.m_CWE.m_mateEdge;
			var e5 = e1.m_CCWE.m_mateEdge;
			var ec = e1.m_CCWE.m_CCWE;
			var e4 = ec.m_knot;
			var e6 = MoveForward(ec);
			var e7 = MoveBack(ec);

			IwSSEdge e8 = null, e9 = null;	// Second subdivision
			if(e6 != null)
				{
				e8 = MoveForward(e6);
				}
			if(e8 == null)
				{
				e8 = e6;
				}
			if(e7 != null)
				{
				e9 = MoveBack(e7);
				}
			// With no second step back, e9 falls back to e7, so s32 equals s3 there.
			if(e9 == null)
				{
				e9 = e7;
				}

			// Each knot defaults to 2 when its walk leaves the mesh. e8 falls back to e6 when only
			// one forward step exists.
			var s1 = 2.0;
			var s2 = 2.0;
			var s3 = 2.0;
			var s32 = 2.0;
			if(e8 != null)
				{
				s2 = e8.m_knot;
				}
			if(e6 != null)
				{
				s1 = e6.m_knot;
				}
			if(e7 != null)
				{
				s3 = e7.m_knot;
				}
			if(e9 != null)
				{
				s32 = e9.m_knot;
				}

			var vert1 = new IwVector4d(ec.EndPoint);
			var vert2 = new IwVector4d(ec.StartPoint);
			var vert3 = vert1;
			if(e6 != null)
				{
				vert3 =	new IwVector4d(e6.EndPoint);
				}
			var vert4 = vert2;
			if(e7 != null)
				{
				vert4 = new IwVector4d(e7.StartPoint);
				}

			IwTFaceDataNURSS tDataOpp = null;
			if(e2 != null && e2.m_pFace != null)
				{
				tDataOpp = GetTFaceData(brep, e2.m_pFace);
				}

			// With a neighbouring T-face, m_Q2 blends that face's m_Q, the top edge's end and this
			// m_Q; the weights e4, s1 + e4 and s1 sum to the denominator. Otherwise it leans
			// toward the top edge's end: with all knots 1, it is (vert3 + 5·vert1)/6.
			if(tDataOpp != null)
				{
				var vert7 = new IwVector4d(tDataOpp.m_Q);
				var vert8 = new IwVector4d(tData.m_Q);
				var vert0a = (e4*vert7 + (s1 + e4)*vert1 + s1*vert8)/(2*(s1 + e4));
				tData.m_Q2 = vert0a.HomMap();
				}
			else
				{
				var vert8 = (e4*vert3 + (2*s2 + 2*s1 + e4)*vert1)/(
					2*(s2 + s1 + e4));
				tData.m_Q2 = vert8.HomMap();
				}

			// CW (OPP)
			IwTFaceDataNURSS tDataO = null;
			if(e5 != null && e5.m_pFace != null)
				{
				tDataO = GetTFaceData(brep, e5.m_pFace);
				}

			// m_Q3 mirrors m_Q2 at the top edge's start, using e5's face. The fallback uses the
			// backward knots s3 and s32.
			if(tDataO != null)
				{
				var vert8 = new IwVector4d(tDataO.m_Q);
				var vert9 = new IwVector4d(tData.m_Q);
				var vert8a = (s1*vert8 + (s1 + e4)*vert2 + e4*vert9)/(2*(s1 + e4));
				tData.m_Q3 = vert8a.HomMap();
				}
			else
				{
				var vert9 = (e4*vert4 + (2*s32 + 2*s3 + e4)*vert2)/(
					2*(s32 + s3 + e4));
				tData.m_Q3 = vert9.HomMap();
				}
			}
		}

		/*~This is an interval. */
		public static void GetEdgeWeights(IwSSEdge edge, out double s1,
			out double s2, out double s3)
		{
		// Returns the previous, own and next knot intervals along the edge's line, stepping across
		// faces with MoveBack and MoveForward. A missing neighbour takes its knot from the
		// adjacent edge's mate when that end is a T-vertex, and otherwise repeats s2. An isolated
		// edge with knot 2 gives 2, 2, 2.
		s2 = edge.m_knot;
		var e1 = MoveBack(edge);
		var e3 = MoveForward(edge);
		if(e1 == null)
			{
			if(edge.StartVertex.IsTVertex())
				{
				s1 = edge.m_CWE.m_mateEdge.m_CCWE.m_knot;
				}
			else
				{
				s1 = s2;
				}
			}
		else
			{
			s1 = e1.m_knot;
			}
		if(e3 == null)
			{
			if(edge.EndVertex.IsTVertex())
				{
				s3 = edge.m_CCWE.m_mateEdge.m_CWE.m_knot;
				}
			else
				{
				s3 = s2;
				}
			}
		else
			{
			s3 = e3.m_knot;
			}
		}

		/*~This is an interval. */
		public static void ComputeEdgeKnots(IwSSEdge edgeStartVertex,
			IwSSFace faceOfKnot, out double s1, out double s2, out double s3)
		{
		// Uses the same lookup as GetEdgeWeights.
		s1 = s2 = s3 = 0;

		s2 = edgeStartVertex.m_knot;
		var e1 = MoveBack(edgeStartVertex);
		var e3 = MoveForward(edgeStartVertex);
		if(e1 == null)
			{
			if(edgeStartVertex.StartVertex.IsTVertex())
				{
				s1 = edgeStartVertex.m_CWE.m_mateEdge.m_CCWE.m_knot;
				}
			else
				{
				s1 = s2;
				}
			}
		else
			{
			s1 = e1.m_knot;
			}
		if(e3 == null)
			{
			if(edgeStartVertex.EndVertex.IsTVertex())
				{
				s3 = edgeStartVertex.m_CCWE.m_mateEdge.m_CWE.m_knot;
				}
			else
				{
				s3 = s2;
				}
				}
		else
			{
			s3 = e3.m_knot;
			}
		}

		/*~This is a scalar ratio of two products. */
		public static double ComputeCrossKnotWeight(IwSSEdge edgeStartVertex)
		{
		// Multiplies two one-sided factors at the edge's start vertex: one from the knots along
		// the edge, one from the previous edge with its triple received in reverse order. All
		// knots 1 give 9/36 = 0.25. Knots 1, 1, 2 along the edge with all 1 across give
		// 5·3/(4·4·3) = 0.3125.
		double s1, s2, s3;
		var face1 = edgeStartVertex.m_pFace;
		ComputeEdgeKnots(edgeStartVertex, face1, out s1, out s2, out s3);
		double s1a, s2a, s3a;	// There is no wrapping around!
		ComputeEdgeKnots(edgeStartVertex.m_CWE, face1, out s3a, out s2a, out s1a);
		return (s2 + 2 * s3) * (s2a + 2*s3a) /
			(4 * (s1 + s2 + s3) * (s1a + s2a + s3a));
		}

		/*~ This is a scalar ratio of a binomial seq. divided by an
		 * integer.
		 */
		public static double ComputeTKnotWeights(IwSSEdge tVertexEdge)
		{
		// An edge without a mate weighs 1. Otherwise s1 is the mate's next knot and s2 the mean of
		// the next edge and the edge two CW back. s3 is the mean around the top edge's mate, or s2
		// when there is none. All equal gives 3/6 = 0.5.
		if(tVertexEdge.m_mateEdge == null)
			{
			return 1;
			}

		// This is wrong (internal middle knot) for non-manifoldness
		// You must make sure you have the 'correct' knot.
		var s1 = tVertexEdge.m_mateEdge.m_CCWE.m_knot;

		var s2 = (tVertexEdge.m_CCWE.m_knot +
			tVertexEdge.m_CWE.m_CWE.m_knot)/2;

		var e = tVertexEdge.m_CCWE.m_CCWE;
		var s3 = s2;
		var e1 = e.m_mateEdge;
		if(e1 != null)
			{
			s3 = (e1.m_CCWE.m_knot + e1.m_CWE.m_knot)/2;
			}

		return (s2 + 2 * s3) / (2 * (s1 + s2 + s3));
		}

		/// <summary>
		/// Returns the edge that continues past curr's end in the neighbouring face: the mate of
		/// the next edge, stepped once CCW. At a T-vertex on a T-face, the next edge itself
		/// continues the line and is returned. At a T-vertex whose mate face is not a T-face, or
		/// when the next edge has no mate, the line ends and null is returned.
		/// </summary>
		public static IwSSEdge MoveForward(IwSSEdge curr)
		{
		var e = curr.m_CCWE;

		// If on T face or next on T, return e
		if(curr.EndVertex.IsTVertex())
			{
			if(curr.m_pFace.IsTFace())
				{
				return e;
				}
			if(curr.m_mateEdge != null)
				{
				if(!curr.m_mateEdge.m_pFace.IsTFace())
					{
					return null;
					}
				}
			}

		// If next edge does not have a mate, return null
		if(e.m_mateEdge == null)
			{
			return null;
			}

		// Set bottom left edge to mate of next edge
		var bottomLeft = e.m_mateEdge;

		if(bottomLeft == null)
			{
			return null;
			}

		// Return next edge of 'bottom left'
		return bottomLeft.m_CCWE;
		}

		/// <summary>
		/// Mirrors MoveForward at curr's start: it returns the mate of the previous edge, stepped
		/// once CW, with the same T-vertex and boundary cases.
		/// </summary>
		public static IwSSEdge MoveBack(IwSSEdge curr)
		{
		var e = curr.m_CWE;

		// If on T face or preceding on T, return e
		if(curr.StartVertex.IsTVertex())
			{
			if(curr.m_pFace.IsTFace())
				{
				return e;
				}
			if(curr.m_mateEdge != null)
				{
				if(!curr.m_mateEdge.m_pFace.IsTFace())
					{
					return null;
					}
				}
			}

		// If previous edge does not have a mate, return null
		if(e.m_mateEdge == null)
			{
			return null;
			}

		return e.m_mateEdge.m_CWE;
		}
		}
}
