/*
 * Turns a polygon mesh's edges into composite edges, and merges composite faces, for the
 * mesh-to-NURBS conversion. ComputeVertexValences stores a valence on each vertex, and the tracers
 * and ratio checks read that value. FindCCWTracedEdge and FindCWTracedEdge step from edge to edge
 * across vertices. GetConnectedTraceEdgesWithMark chains these steps into maximal runs and uses
 * the mesh marks so that no edge joins two runs. CreateInterpolatedCurveGrid turns the runs into
 * interpolated curves. The two merge methods delete shared composite edges pass after pass until a
 * full pass changes nothing.
 */
global using Teltazo.SolidsSharp.Core;
global using Teltazo.SolidsSharp.Polygon;
global using Teltazo.SolidsSharp.Surface;
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Runtime.ExceptionServices;
global using System.Runtime.Serialization;
global using System.Threading.Tasks;

using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications
{
	/// <summary>
	/// The Mesh To NURBS conversion class
	/// </summary>
	public partial class IwMeshToNurbs : IwAObject
	{
		internal void MergeConstrainedFacesWithSharedCompositeEdge()
		{
			// These arrays receive results from the Get calls and are reused on every pass of the
			// loop.
			IwTArray<IwMTNCompositeFace> cfaces = new IwTArray<IwMTNCompositeFace>();
			IwTArray<IwMTNCompositeEdge> cedges = new IwTArray<IwMTNCompositeEdge>();
			IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyFace> otherOriginalFaces = new IwTArray<IwPolyFace>();
			bool isDone = false;
			// After a successful merge the face and edge lists no longer match the model, so the
			// pass stops and restarts from a newly fetched face list.
			while (isDone == false)
			{
				isDone = true;
				GetCompositeFaces(cfaces);
				foreach (IwMTNCompositeFace cface in cfaces)
				{
					cface.GetOriginalFaces(polyFaces);
					if (polyFaces.Size != 0)
					{
						// Only the first original poly face's constraint attribute is read, so
						// that face decides whether the whole composite face counts as
						// constrained.
						BrepConstraintAttribute constraintAttribute = (object)polyFaces[0].FindAttribute(325) as BrepConstraintAttribute;
						if (constraintAttribute != null && constraintAttribute.SurfaceConstraint != null)
						{
							cface.GetAdjacentCompositeEdges(cedges);
							foreach (IwMTNCompositeEdge cedge in cedges)
							{
								IwMTNCompositeFace otherFace = cedge.GetCompositeFace();
								// An edge that reports cface itself as its composite face is
								// skipped, so only a neighbouring face is considered for the
								// merge.
								if (otherFace != cface)
								{
									otherFace.GetOriginalFaces(otherOriginalFaces);
									if (otherOriginalFaces.Size != 0)
									{
										BrepConstraintAttribute otherConstraintAttribute = (object)otherOriginalFaces[0].FindAttribute(325) as BrepConstraintAttribute;
										// The two faces merge only when the neighbour's first
										// original face carries the same SurfaceConstraint as this
										// face.
										if (otherConstraintAttribute != null && otherConstraintAttribute.SurfaceConstraint == constraintAttribute.SurfaceConstraint)
										{
											DeleteSharedCompositeEdge(cedge, out bool isSuccess, out IwMTNCompositeFace newFace);
											if (isSuccess == true)
											{
												// The merged face is marked Planar. The breaks here
												// and below leave both loops, so that stale lists
												// are never walked.
												newFace.ShapeType = IwMTNFaceShapeType.Planar;
												isDone = false;
												break;
											}
										}
									}
								}
							}
							if (!isDone)
							{
								break;
							}
						}
					}
				}
			}
		}

		internal void MergeSquareFacesWithSharedCompositeEdge()
		{
			IwTArray<IwMTNCompositeEdge> candidateEdges = new IwTArray<IwMTNCompositeEdge>();

			// Candidates are fetched once before the loop and fetched again only after a pass that
			// merged something.
			GetSquareCompositeEdges(candidateEdges);
			bool isDone = false;

			while (isDone == false)
			{
				isDone = true;
				foreach (IwMTNCompositeEdge cedge in candidateEdges)
				{
					// Edges disposed by an earlier merge in this pass are skipped. So are edges
					// without poly edges and edges whose CrossCurvatureChange is at or above the
					// cutoff.
					if (cedge.IsDisposed || cedge.GetMyPolyEdgeCount() == 0 || cedge.CrossCurvatureChange >= 1.7976931348623158e+307)
					{
						continue;
					}
					IwMTNCompositeEdge otherCEdge = cedge.GetRadialCompositeEdge();

					// A merge needs a radial partner, the same fillet type on both faces, neither
					// face frozen, an edge that is a boundary between two faces of one material,
					// and a merged face that would be square.
					if (otherCEdge == null || (cedge.GetCompositeFace().FilletType != otherCEdge.GetCompositeFace().FilletType) ||
						cedge.GetCompositeFace().Frozen || otherCEdge.GetCompositeFace().Frozen ||
						!cedge.IsCompositeEdgeBoundaryBetweenTwoFaces() || cedge.IsCompositeEdgeBetweenFacesOfDifferentMaterials() ||
						!cedge.WouldDeletingProduceSquareCompositeFace())
					{
						continue;
					}
					IwTArray<IwMTNCompositeEdge> cFaceCEdges = new IwTArray<IwMTNCompositeEdge>();
					cedge.GetCompositeFace().GetAdjacentCompositeEdges(cFaceCEdges);
					// Counts the adjacent edges whose composite face is the other face, plus each
					// start vertex seen a second time. For example, if the other face appears
					// twice, or one vertex starts two edges, the count reaches 2 and the edge is
					// rejected.
					int matches = 0;
					HashSet<IwPolyVertex> cedgeVertices = new HashSet<IwPolyVertex>();
					foreach (IwMTNCompositeEdge adjCEdge in cFaceCEdges)
					{
						if (adjCEdge.GetCompositeFace() == otherCEdge.GetCompositeFace())
						{
							matches++;
						}
						if (adjCEdge.m_edgeList.Size != 0)
						{
							IwPolyVertex startVtx = adjCEdge.GetFirstPolyEdge().StartVertex;
							if (cedgeVertices.Contains(startVtx))
							{
								matches++;
							}
							cedgeVertices.Add(startVtx);
						}
					}
					// The shared edge's endpoints are removed, so the next loop counts only
					// contacts with the other face away from that edge.
					cedgeVertices.Remove(cedge.GetStartPolyVertex());
					cedgeVertices.Remove(cedge.GetEndPolyVertex());
					if (matches > 1)
					{
						continue;
					}
					matches = 0;
					// The same array is refilled with the other face's edges. Each one that starts
					// at a remaining vertex of the first face counts as a contact, and more than
					// one contact rejects the edge.
					otherCEdge.GetCompositeFace().GetAdjacentCompositeEdges(cFaceCEdges);
					foreach (IwMTNCompositeEdge adjCEdge in cFaceCEdges)
					{
						if (adjCEdge.m_edgeList.Size > 0)
						{
							IwPolyVertex startVtx = adjCEdge.GetFirstPolyEdge().StartVertex;
							if (cedgeVertices.Contains(startVtx))
							{
								matches++;
							}
						}
					}
					if (matches > 1)
					{
						continue;
					}
					// Edges that start or end at a SubD corner are kept, so that corners stay on
					// composite-face boundaries.
					if (cedge.m_edgeList.Size == 0 || cedge.GetFirstPolyEdge().StartVertex.IsSubDCorner ||
						cedge.GetLastPolyEdge().EndVertex.IsSubDCorner)
					{
						continue;
					}
					DeleteSharedCompositeEdge(cedge, out bool isSuccess, out IwMTNCompositeFace tempFace);
					// The merged face becomes a Quadpatch only when it has exactly four composite
					// edges; any other count makes it Unknown.
					if (tempFace.CompositeEdges.Size != 4)
					{
						tempFace.ShapeType = IwMTNFaceShapeType.Unknown;
					}
					else
					{
						tempFace.ShapeType = IwMTNFaceShapeType.Quadpatch;
					}

					if (isSuccess)
					{
						isDone = false;
					}
				}
				if (!isDone)
				{
					// After a pass that merged, the composites are rebuilt and the candidate list
					// is fetched again before the next pass.
					BuildOrUpdateComposites(-1, true, false, true, false);
					GetSquareCompositeEdges(candidateEdges);
				}
			}
		}

		internal void ComputeVertexValences(bool markTVertices = false)
		{
			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

			OrigMesh.GetPolyEdges(polyEdges);
			// Starts a new marking. A marked vertex has already been processed, so each vertex is
			// handled once, through the first edge that starts at it.
			OrigMesh.NewMark();
			HashSet<IwPolyVertex> touchVertices = new HashSet<IwPolyVertex>();

			foreach (IwPolyEdge pedge in polyEdges)
			{
				IwPolyEdge cwPedge = pedge;

				if (pedge.StartVertex.IsMarked() == false)
				{
					pedge.StartVertex.Mark();
					IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
					pedge.StartVertex.GetStartingPolyEdges(startingPolyEdges);
					// The valence starts as the number of edges leaving the vertex, and the cases
					// below may override it.
					cwPedge.StartVertex.Attr().valence = startingPolyEdges.Size;

					// With four outgoing edges, a lamina vertex, or any edge that is neither
					// manifold nor lamina, raises the valence to 5. The tracers then no longer
					// treat the vertex as an interior valence-4 crossing.
					if (startingPolyEdges.Size == 4)
					{
						if (pedge.StartVertex.IsLaminaVertex())
						{
							cwPedge.StartVertex.Attr().valence = 5;
						}
						else
						{
							IwVector3d lastCCWVector = startingPolyEdges.LastElement.CCWVector;
							foreach (IwPolyEdge cedge in startingPolyEdges)
							{
								if ((cedge.IsManifold() == false) && (cedge.IsLamina() == false))
								{
									cwPedge.StartVertex.Attr().valence = 5;
								}
								IwVector3d edgeCCWVector = cedge.CCWVector;
								edgeCCWVector.AngleBetweenInDegrees(lastCCWVector);
								lastCCWVector = edgeCCWVector;
							}
						}
					}
					else if (startingPolyEdges.Size == 3)
					{
						// With three outgoing edges, any non-manifold edge sets the valence to 4.
						foreach (IwPolyEdge cedge in startingPolyEdges)
						{
							if (cedge.IsManifold() == false)
							{
								cwPedge.StartVertex.Attr().valence = 4;
							}
						}
					}
					else if (startingPolyEdges.Size == 1 && startingPolyEdges[0].IsLamina() == true && startingPolyEdges[0].PolyFace.GetNumberOfPolyEdges() > 4)
					{
						double span = startingPolyEdges[0].CalculatePositiveCCWAngleDeg();

						if (span > 135 && markTVertices == true)
						{
							cwPedge.StartVertex.Attr().isTVertex = true;
						}
					}

					// A SubD corner gets valence 5 whatever its edge count, so no trace passes
					// through it.
					if (cwPedge.StartVertex.IsSubDCorner)
					{
						cwPedge.StartVertex.Attr().valence = 5;
					}
				}
			}
			foreach (IwPolyEdge cedge in polyEdges)
			{
				// When both ends of an edge are T-vertices, one flag is cleared. For example, with
				// a CCW angle of 170 and a CW angle of 150 and markTVertices set, the end vertex
				// is cleared and the start keeps its flag. Otherwise the start vertex is cleared.
				if (cedge.StartVertex.IsTVertex() && cedge.EndVertex.IsTVertex())
				{
					double ccwAngle = cedge.CalculatePositiveCCWAngleDeg();
					double cwAngle = cedge.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
					if (ccwAngle > cwAngle && markTVertices)
					{
						cedge.EndVertex.Attr().isTVertex = false;
					}
					else
					{
						cedge.StartVertex.Attr().isTVertex = false;
					}
				}
			}
			foreach (IwPolyVertex touchVertex in touchVertices)
			{
				touchVertex.Attr().valence = 5;
			}
		}
		/// <summary>
		/// Returns true when the longer edge exceeds MaxSubDTransitionEdgeRatio times the shorter
		/// one. For example, with a ratio of 2, lengths 3 and 1 give 3 &gt; 2, which is true, while
		/// lengths 2 and 1 give false.
		/// </summary>
		internal bool EdgesViolateMaxSubDTransitionEdgeRatio(IwPolyEdge currentEdge, IwPolyEdge nextEdge)
		{
			double ccurrentLength = currentEdge.Length();
			double nextLen = nextEdge.Length();
			if (ccurrentLength > nextLen)
			{
				if (ccurrentLength > (nextLen * MaxSubDTransitionEdgeRatio))
				{
					return true;
				}
			}
			else
			{
				if (nextLen > (ccurrentLength * MaxSubDTransitionEdgeRatio))
				{
					return true;
				}
			}
			return false;
		}
		internal static IwPolyEdge GetCWConnector(IwPolyEdge edge)
		{
			// Moves to the CW neighbour in this face, crosses to that edge's radial in the
			// adjacent face, and takes the radial's CW neighbour. The result is null when the CW
			// neighbour has no radial edge.
			IwPolyEdge maybeConnector = edge.CWPolyEdge.Radial;
			if (maybeConnector == null)
			{
				return null;
			}
			return maybeConnector.CWPolyEdge;
		}
		internal void ComputeTransitionEdgeRatioViolations(bool doFilletsAlso)
		{
			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
			OrigMesh.GetPolyEdges(polyEdges);
			foreach (IwPolyEdge cedge in polyEdges)
			{
				// Only edges that start at a valence-4 vertex are checked. This method only ever
				// sets the flag to true and never clears it.
				if (cedge.StartVertex.Attr().valence == 4)
				{
					IwPolyEdge connector = GetCWConnector(cedge);
					if (connector != null)
					{
						if (EdgesViolateMaxSubDTransitionEdgeRatio(cedge, connector) == true)
						{
							cedge.Attr().violatesMaxSubDTransitionEdgeRatio = true;
						}
						// With doFilletsAlso set, crossing between a non-fillet face and a
						// fillet-edge-boundary face, in either direction, also counts as a
						// violation, whatever the lengths.
						if (doFilletsAlso == true)
						{
							IwMTNCompositeFace currMSSFace = GetCompositeFaceOfFace(cedge.PolyFace);
							IwMTNCompositeFace nextMSSFace = GetCompositeFaceOfFace(connector.PolyFace);
							if (currMSSFace.FilletType == IwMTNQuadFilletType.NotAFillet &&
								nextMSSFace.FilletType == IwMTNQuadFilletType.FilletEdgeBoundary)
							{
								cedge.Attr().violatesMaxSubDTransitionEdgeRatio = true;
							}
							if (currMSSFace.FilletType == IwMTNQuadFilletType.FilletEdgeBoundary &&
								nextMSSFace.FilletType == IwMTNQuadFilletType.NotAFillet)
							{
								cedge.Attr().violatesMaxSubDTransitionEdgeRatio = true;
							}
						}
					}
				}
			}
		}
		internal void CreateSubDCurves(bool createOffsetsAlso = false)
		{
			IwTArray<IwMTNCompositeEdge> compEdges = new IwTArray<IwMTNCompositeEdge>();
			GetCompositeEdges(compEdges);
			int limit = compEdges.Size;
			// Each composite edge is handled on its own iteration, so BuildJustMyCurve can run on
			// several edges at once.
			Parallel.For(0, limit, ParallelOptions, (int i) =>
			{
				IwMTNCompositeEdge cedge = compEdges[i];
				IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
				cedge.GetOriginalPolyEdges(polyEdges);
				// An edge is skipped when its first original poly edge already has a baseCurve. A
				// curve is built only for edges that have no Curve yet.
				if (polyEdges.Size > 0 && polyEdges[0].Attr().baseCurve != null)
				{
					return;
				}
				else if (cedge.Curve == null)
				{
					cedge.BuildJustMyCurve(-1, createOffsetsAlso, null);
					return;
				}
			}
			);
		}

		internal static IwPolyEdge GetCCWConnector(IwPolyEdge edge)
		{
			// The mirror of GetCWConnector: CCW neighbour, then its radial, then that radial's CCW
			// neighbour. The result is null at a mesh boundary.
			IwPolyEdge maybeConnector = edge.CCWPolyEdge.Radial;
			if (maybeConnector == null)
			{
				return null;
			}

			return maybeConnector.CCWPolyEdge;
		}

		internal static bool CanGetCCWTrace(IwPolyEdge currentEdge, HashSet<IwPolyEdge> usedEdges, HashSet<IwPolyVertex> usedVertices, out IwPolyEdge ccwTrace)
		{
			ccwTrace = null;
			IwPolyEdge maybeCCWTrace = GetCCWConnector(currentEdge);

			if (maybeCCWTrace == null)
			{
				return false;
			}

			// A trace never crosses into a face with a different MaterialID.
			if (maybeCCWTrace.PolyFace.MaterialID != currentEdge.PolyFace.MaterialID)
			{
				return false;
			}

			IwPolyEdge maybeCWVtxOfCCWTrace = maybeCCWTrace;
			bool isBad = false;
			if (maybeCWVtxOfCCWTrace.StartVertex.Attr().valence != 4)
			{
				isBad = true;
			}
			if (usedEdges.Contains(maybeCCWTrace))
			{
				isBad = true;
			}
			if (usedVertices.Contains(maybeCCWTrace.StartVertex))
			{
				isBad = true;
			}

			// Both sides of the CCW neighbour that is crossed must be smooth. A sharp edge there
			// ends the trace.
			if (currentEdge.CCWPolyEdge.Attr().IsSmooth == false || currentEdge.CCWPolyEdge.Radial.Attr().IsSmooth == false)
			{
				isBad = true;
			}

			if (isBad)
			{
				return false;
			}

			// On success the trace edge, its radial and its start vertex are added to the used
			// sets, so later calls cannot reuse them.
			ccwTrace = maybeCCWTrace;
			if (usedEdges.Contains(ccwTrace) == false)
			{
				usedEdges.Add(ccwTrace);
			}

			if (ccwTrace.Radial != null)
			{
				if (usedEdges.Contains(ccwTrace.Radial) == false)
				{
					usedEdges.Add(ccwTrace.Radial);
				}
			}

			if (usedVertices.Contains(ccwTrace.StartVertex) == false)
			{
				usedVertices.Add(ccwTrace.StartVertex);
			}

			return true;
		}

		internal static bool FindCCWTracedEdge2(IwPolyEdge currentEdge, bool stopWhenHitMark, out IwPolyEdge ccwTrace)
		{
			ccwTrace = null;
			bool isLamina = false;
			if (currentEdge.IsLamina())
			{
				isLamina = true;
			}

			IwPolyEdge maybeCCWTrace = GetCCWConnector(currentEdge);

			if (maybeCCWTrace == null)
			{
				return false;
			}
			IwPolyEdge maybeCWVtxOfCCWTrace = maybeCCWTrace;
			// Interior edges need valence 4 at the connector's start vertex. Lamina edges need
			// valence 2 there.
			if (isLamina == false)
			{
				if (maybeCWVtxOfCCWTrace.StartVertex.Attr().valence != 4)
				{
					return false;
				}
			}
			else if (maybeCWVtxOfCCWTrace.StartVertex.Attr().valence != 2)
			{
				return false;
			}

			// Here stopWhenHitMark tests smoothness of the crossed edge pair, not mesh marks.
			if (stopWhenHitMark)
			{
				IwPolyEdge myCCC = currentEdge.CCWPolyEdge;
				IwPolyEdge myCCCRad = myCCC.Radial;
				if (myCCC.Attr().IsSmooth == false || myCCCRad.Attr().IsSmooth == false)
				{
					return false;
				}
			}

			// A connector that ends at the current edge's start vertex would close the trace onto
			// itself, so it is rejected.
			if (maybeCCWTrace.EndVertex == currentEdge.StartVertex)
			{
				return false;
			}

			ccwTrace = maybeCCWTrace;

			return true;
		}

		internal static bool FindCWTracedEdge2(IwPolyEdge currentEdge, bool stopWhenHitMark, out IwPolyEdge cwTrace)
		{
			cwTrace = null;
			bool isLamina = false;
			if (currentEdge.IsLamina())
			{
				isLamina = true;
			}

			IwPolyEdge maybeCWTrace = GetCWConnector(currentEdge);

			if (maybeCWTrace == null)
			{
				return false;
			}
			// Unlike the CCW version, the valence test applies to the current edge's start vertex,
			// not to the connector's.
			IwPolyEdge maybeCWVtxOfCWTrace = currentEdge;
			if (isLamina == false)
			{
				if (maybeCWVtxOfCWTrace.StartVertex.Attr().valence != 4)
				{
					return false;
				}
			}
			else if (maybeCWVtxOfCWTrace.StartVertex.Attr().valence != 2)
			{
				return false;
			}

			if (stopWhenHitMark)
			{
				IwPolyEdge myCCC = currentEdge.CWPolyEdge;
				IwPolyEdge myCCCRad = myCCC.Radial;
				if (myCCC.Attr().IsSmooth == false || myCCCRad.Attr().IsSmooth == false)
				{
					return false;
				}
			}

			// A connector that starts at the current edge's end vertex would close the trace, so
			// it is rejected.
			if (maybeCWTrace.StartVertex == currentEdge.EndVertex)
			{
				return false;
			}

			cwTrace = maybeCWTrace;

			return true;
		}

		internal static bool FindCCWTracedEdge(IwPolyEdge currentEdge, bool stopWhenHitMark, out IwPolyEdge ccwTrace)
		{
			ccwTrace = null;
			bool isLamina = false;
			if (currentEdge.IsLamina())
			{
				isLamina = true;
			}
			IwPolyEdge maybeCCWTrace = null;
			// For a lamina edge, the walk goes around the vertex through radials until it reaches
			// the next lamina (boundary) edge.
			if (isLamina)
			{
				IwPolyEdge closeCCTrace = currentEdge.CCWPolyEdge;

				while (!closeCCTrace.IsLamina())
				{
					closeCCTrace = closeCCTrace.Radial.CCWPolyEdge;
				}

				if (closeCCTrace.IsLamina())
				{
					maybeCCWTrace = closeCCTrace;
					// That boundary edge is rejected if its direction differs by more than 90
					// degrees. It is also rejected above 40 degrees when it is the immediate CCW
					// neighbour, a face corner. For example, a 50-degree turn reached through
					// interior edges is accepted.
					double trcgCCWangle = currentEdge.CCWVector.AngleBetweenInDegrees(maybeCCWTrace.CCWVector);
					if (trcgCCWangle > 90)
					{
						maybeCCWTrace = null;
					}
					if (trcgCCWangle > 40 && closeCCTrace == currentEdge.CCWPolyEdge)
					{
						maybeCCWTrace = null;
					}
				}
			}
			else
			{
				maybeCCWTrace = GetCCWConnector(currentEdge);
			}

			if (maybeCCWTrace == null)
			{
				return false;
			}
			// An interior trace never steps onto a boundary edge.
			if (maybeCCWTrace.IsLamina() && isLamina == false)
			{
				return false;
			}

			// With stopWhenHitMark, the connector must be marked and the crossed edge pair must be
			// unmarked.
			if (stopWhenHitMark == true && maybeCCWTrace.IsMarked() == false)
			{
				return false;
			}
			IwPolyEdge maybeCWVtxOfCCWTrace = maybeCCWTrace;
			if (isLamina == false)
			{
				if (maybeCWVtxOfCCWTrace.StartVertex.Attr().valence != 4)
				{
					return false;
				}
			}
			else if (maybeCWVtxOfCCWTrace.StartVertex.Attr().valence > 5)
			{
				return false;
			}

			if (stopWhenHitMark)
			{
				IwPolyEdge myCCC = currentEdge.CCWPolyEdge;
				IwPolyEdge myCCCRad = myCCC.Radial;
				if (myCCC.IsMarked() || myCCCRad.IsMarked())
				{
					return false;
				}
			}
			if (maybeCCWTrace.EndVertex == currentEdge.StartVertex)
			{
				return false;
			}
			ccwTrace = maybeCCWTrace;
			return true;
		}

		internal static bool FindCWTracedEdge(IwPolyEdge currentEdge, bool stopWhenHitMark, out IwPolyEdge cwTrace)
		{
			cwTrace = null;
			bool isLamina = false;
			if (currentEdge.IsLamina())
			{
				isLamina = true;
			}
			IwPolyEdge maybeCWTrace = null;
			if (isLamina)
			{
				IwPolyEdge closeCWTrace = currentEdge.CWPolyEdge;

				while (!closeCWTrace.IsLamina())
				{
					closeCWTrace = closeCWTrace.Radial.CWPolyEdge;
				}
				if (closeCWTrace.IsLamina())
				{
					maybeCWTrace = closeCWTrace;
					double trcgCCWangle = currentEdge.CCWVector.AngleBetweenInDegrees(maybeCWTrace.CCWVector);
					if (trcgCCWangle > 90)
					{
						maybeCWTrace = null;
					}
					if (trcgCCWangle > 40 && closeCWTrace == currentEdge.CWPolyEdge)
					{
						maybeCWTrace = null;
					}
				}
			}
			else
			{
				maybeCWTrace = GetCWConnector(currentEdge);
			}

			if (maybeCWTrace == null)
			{
				return false;
			}
			if (maybeCWTrace.IsLamina() && isLamina == false)
			{
				return false;
			}

			if (stopWhenHitMark == true && maybeCWTrace.IsMarked() == false)
			{
				return false;
			}
			// As in FindCWTracedEdge2, the valence that is tested belongs to the current edge's
			// start vertex.
			IwPolyEdge maybeCWVtxOfCWTrace = currentEdge;
			if (isLamina == false)
			{
				if (maybeCWVtxOfCWTrace.StartVertex.Attr().valence != 4)
				{
					return false;
				}
			}
			else if (maybeCWVtxOfCWTrace.StartVertex.Attr().valence > 5)
			{
				return false;
			}

			if (stopWhenHitMark)
			{
				IwPolyEdge myCCC = currentEdge.CWPolyEdge;
				IwPolyEdge myCCCRad = myCCC.Radial;
				if (myCCC.IsMarked() || myCCCRad.IsMarked())
				{
					return false;
				}
			}
			if (maybeCWTrace.StartVertex == currentEdge.EndVertex)
			{
				return false;
			}
			cwTrace = maybeCWTrace;
			return true;
		}

		internal void GetConnectedTraceEdgesWithMark(IwPolyEdge startOfTrace, IwTArray<IwPolyEdge> tracedEdges)
		{
			// Every edge added to the chain is marked, so later calls cannot pull it into another
			// chain.
			tracedEdges.ReSet();
			tracedEdges.Add(startOfTrace);

			startOfTrace.Mark();

			// Extends forward along CCW traces. It stops at a marked edge, at a SubD corner, or
			// when the length ratio between neighbouring edges is too large.
			while (FindCCWTracedEdge(tracedEdges.LastElement, false, out IwPolyEdge nextCCWEdge))
			{
				if (nextCCWEdge.IsMarked() || nextCCWEdge.StartVertex.IsSubDCorner ||
					EdgesViolateMaxSubDTransitionEdgeRatio(tracedEdges.LastElement, nextCCWEdge))
				{
					break;
				}
				nextCCWEdge.Mark();
				tracedEdges.Add(nextCCWEdge);
			}
			using (IwTArray<IwPolyEdge> backwardEdgeArray = new IwTArray<IwPolyEdge>())
			{
				backwardEdgeArray.Add(tracedEdges.FirstElement);
				while (FindCWTracedEdge(backwardEdgeArray.LastElement, false, out IwPolyEdge nextCWEdge))
				{
					if (nextCWEdge.IsMarked() || nextCWEdge.EndVertex.IsSubDCorner ||
						EdgesViolateMaxSubDTransitionEdgeRatio(backwardEdgeArray.LastElement, nextCWEdge))
					{
						break;
					}
					nextCWEdge.Mark();
					backwardEdgeArray.Add(nextCWEdge);
				}

				// The backward run starts with the seed edge. Reversing it and dropping the seed
				// avoids a duplicate. For example, forward [s,a,b] and backward [s,x,y] become
				// [y,x] and then [y,x,s,a,b].
				backwardEdgeArray.ReverseArray();
				backwardEdgeArray.RemoveLast();
				if (backwardEdgeArray.Size > 0)
				{
					backwardEdgeArray.Append(tracedEdges);
					tracedEdges.ReSet();
					tracedEdges.Append(backwardEdgeArray);
				}
			}
		}
		internal IwMTNCompositeEdge CreateCompositeEdgeThroughValence4Vertices(IwPolyEdge edgeToStart)
		{
			IwTArray<IwPolyEdge> matchingPloyEdges = new IwTArray<IwPolyEdge>();
			GetConnectedTraceEdgesWithMark(edgeToStart, matchingPloyEdges);
			if (matchingPloyEdges.Size < 1)
			{
				return null;
			}

			IwMTNCompositeEdge startCompositeEdge = new IwMTNCompositeEdge(this);
			foreach (IwPolyEdge edge in matchingPloyEdges)
			{
				// The poly edges are appended in chain order, so the composite edge runs from the
				// backward end to the forward end.
				startCompositeEdge.AddPolyEdgeToEnd(edge);
			}

			return startCompositeEdge;
		}
		internal void CreateInterpolatedCurveGrid(bool hasConstraintBrep)
		{
			IwTArray<IwPolyEdge> origMeshEdges = new IwTArray<IwPolyEdge>();
			OrigMesh.GetPolyEdges(origMeshEdges);
			// Clears earlier marks so that the tracing below starts with every edge unmarked.
			OrigMesh.NewMark();
			HashSet<IwPolyVertex> touchVertices = new HashSet<IwPolyVertex>();
			foreach (IwPolyEdge cedge in origMeshEdges)
			{
				double cur;
				if ((cedge.IsSubDCrease(out cur)))
				{
					if (cur >= (100.0))
					{
						touchVertices.Add(cedge.StartVertex);
						touchVertices.Add(cedge.EndVertex);
					}
				}
			}

			ProgressTracker.UpdateCurrentTaskPercentageThreaded(0.05);

			IwTArray<IwMTNCompositeEdge> compEdges = new IwTArray<IwMTNCompositeEdge>();

			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
			foreach (IwPolyEdge cedge in origMeshEdges)
			{
				// Each still-unmarked edge seeds a chain. Marking every chain edge and its radial
				// keeps the opposite half-edges from seeding a duplicate chain.
				if (cedge.IsMarked() == false)
				{
					IwMTNCompositeEdge cec = CreateCompositeEdgeThroughValence4Vertices(cedge);

					if (cec != null)
					{
						compEdges.Add(cec);
						cec.GetMyPolyEdges(polyEdges);
						foreach (IwPolyEdge pedge in polyEdges)
						{
							pedge.Mark();
							if (pedge.Radial != null)
							{
								pedge.Radial.Mark();
							}
						}
					}
				}
			}

			ProgressTracker.UpdateCurrentTaskPercentageThreaded(0.2);

			int numCE = compEdges.Size;
			int count = 0;
			ParallelOptions parallelOptions = new ParallelOptions();
			parallelOptions.MaxDegreeOfParallelism = 1;
			// Curve interpolation runs on one thread when a constraint brep is present. Otherwise
			// it uses the configured ParallelOptions degree.
			if (!hasConstraintBrep)
			{
				parallelOptions.MaxDegreeOfParallelism = ParallelOptions.MaxDegreeOfParallelism;
			}

			Parallel.For(0, numCE, parallelOptions, (int i) =>
			{
				compEdges[i].CreatePointInterpolatingCurve(-1);
				// The counter is shared across iterations, so it is updated under a lock. Progress
				// is count/(numCE+10), so with 90 edges it reaches 0.9, and the final 1.0 is set
				// at the end.
				lock (this)
				{
					count++;
				}
				ProgressTracker.UpdateCurrentTaskPercentageThreaded(1.0d * count / (numCE + 10.0d));
			});
			for (int i = 0; i < compEdges.Size; i++)
			{
				// The temporary composite edges are disposed. The code below reads curves only
				// through the poly-edge baseCurve attributes.
				compEdges[i].Dispose();
			}

			IwTArray<IwPolyVertex> allvertices = new IwTArray<IwPolyVertex>();
			OrigMesh.GetPolyVertices(allvertices);
			foreach (IwPolyVertex vertex in allvertices)
			{
				// At each valence-4 vertex, the outgoing edges' normals are recomputed from the
				// tangents of two neighbouring curves. origMeshEdges is reused here to hold those
				// outgoing edges.
				if (vertex.Attr().valence == 4)
				{
					vertex.GetStartingPolyEdges(origMeshEdges);
					IwPolyEdge edge = origMeshEdges[0];
					if (edge != null)
					{
						IwPolyEdge edgec = edge.CWPolyEdge.Radial;
						if (edgec != null)
						{
							double cbeg = edge.Attr().startParameter;
							if (edge.Attr().baseCurve != null && edgec.Attr().baseCurve != null)
							{

								edge.Attr().baseCurve.Evaluate1st(cbeg, true, out IwVector3d _, out IwVector3d tan1);
								IwVector3d tan2;
								double otherStartParam = edgec.Attr().startParameter;
								edgec.Attr().baseCurve.Evaluate1st(otherStartParam, true, out _, out tan2);
								// A tangent shorter than 1e-12 cannot define a normal, so the
								// assert fails.
								if (tan1.LengthSquared() < (1e-12d * 1e-12d) || tan2.LengthSquared() < (1e-12d * 1e-12d))
								{
									IwAssert.Fails();
								}
								IwVector3d cprod = tan1 * tan2;
								if (cprod.LengthSquared() < (1e-12d * 1e-12d))
								{

								}
								else
								{
									// The unit product vector replaces each outgoing edge's
									// startVertexNormal. It is flipped when needed so that its dot
									// product with the old normal stays positive.
									cprod.Unitize();
									foreach (IwPolyEdge cedge in origMeshEdges)
									{
										if (cprod.Dot(cedge.Attr().startVertexNormal) > 0)
										{
											cedge.Attr().startVertexNormal = cprod;
										}
										else
										{
											cedge.Attr().startVertexNormal = -cprod;
										}
									}
								}
							}
						}

					}
				}
			}

			ProgressTracker.UpdateCurrentTaskPercentageThreaded(1.0d);
		}

		/// <summary>
		/// The ComputeQuadQuality function iterates through a list of composite faces and computes their quality values.
		/// It first retrieves the composite faces and then calls the ComputeQualityValues function for each composite face.
		/// Afterwards, it again iterates through the list and computes the total quality value for each composite face using the ComputeTotalQuality function.
		/// </summary>
		internal void ComputeQuadQuality()
		{
			IwTArray<IwMTNCompositeFace> cfaces = GetCompositeFaces();
			foreach (IwMTNCompositeFace cface in cfaces)
			{
				cface.ComputeQualityValues();
			}
			foreach (IwMTNCompositeFace cface in cfaces)
			{
				cface.ComputeTotalQuality();
			}
		}
	}
}
