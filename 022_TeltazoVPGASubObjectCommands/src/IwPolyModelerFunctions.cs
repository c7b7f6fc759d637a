using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Construction;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Every member is static and reads or writes only its arguments. Several methods clear their
	/// output arrays first, while GetFacesAdjacentToVertices and ComputeFaceGroupVertexMoves add to
	/// what the caller passes in.
	/// </summary>
	public class IwPolyModelerFunctions
	{
	
		/// <summary>
		/// Sums the movement vectors that several dictionaries give the same edge key; an edge
		/// found in only one dictionary keeps its vector. An array of size zero yields an empty
		/// dictionary, and the input dictionaries are only read.
		/// </summary>
		public static Dictionary<IwPolyEdge, IwVector3d> CombineVertexMoves (IwTArray<Dictionary<IwPolyEdge, IwVector3d>> arrayOfVertexMoves)
		{
			Dictionary<IwPolyEdge, IwVector3d> combinedMoves = new Dictionary<IwPolyEdge, IwVector3d>();
			for (int i = 0; i < arrayOfVertexMoves.Size; i++)
			{
				foreach(var item in arrayOfVertexMoves[i])
				{
					if (combinedMoves.ContainsKey(item.Key))
					{
						// A key seen again is summed and stored by removing and re-adding it. For
						// example, (1,0,0) from the first dictionary and (0,2,0) from the second
						// give (1,2,0).
						IwVector3d newVect = combinedMoves[item.Key] + item.Value;
						combinedMoves.Remove(item.Key);
						combinedMoves.Add(item.Key, newVect);
					}
					else
					{
						combinedMoves.Add(item.Key, item.Value);
					}
				}
			}
			return combinedMoves;
		}

		// Note: using Lane-Risenfeld insertion perspective there are 6 knots (U0, U1, U2, U3, U4, U5)
		// two are thrown away and a new one is inserted.
		// The knots and points to interpolate are passed in as a parameter (arrays will all be size 4)
		public static void ComputeNURBKnotInsertion (double normalizedKnotParameter, double[] fiveKnotSpans, IwVector3d[] fourPoints,
													IwVector3d[] threeNewMiddlePoints, out double newKnot)
		{
			// Turns the five spans into six absolute knots U0..U5 starting at 0. Spans of all 1.0
			// give 0,1,2,3,4,5, while spans 0,0,1,1,1 give 0,0,0,1,2,3.
			double[] knotValues = new double[6];
			knotValues[0] = 0.0;
			knotValues[1] = fiveKnotSpans[0];
			knotValues[2] = knotValues[1] + fiveKnotSpans[1];
			knotValues[3] = knotValues[2] + fiveKnotSpans[2];
			knotValues[4] = knotValues[3] + fiveKnotSpans[3];
			knotValues[5] = knotValues[4] + fiveKnotSpans[4];

			// new knot param
			//
			// U2 |-----|-----|-----|
			//    |  p  |
			newKnot = knotValues[2] + normalizedKnotParameter * (knotValues[3] - knotValues[2]);

			//
			//       |     \     |     \	
			//    U0 |  U1 |  U2 |  U3 | U4
			//    p1  	p2    p3    p4
			for (int i = 0; i < 3; i++)
			{
				// The new knot lies between U2 and U3 at the normalized fraction. Each new point
				// blends fourPoints[i] and fourPoints[i+1] by how far the knot sits inside [U_i,
				// U_{i+3}]. With unit spans and fraction 0.5 the knot is 2.5, and the weights on
				// the later point are 2.5/3, 1.5/3 and 0.5/3. The divisor becomes zero only when
				// three consecutive spans are zero.
				double newU = (newKnot - knotValues[i]) / (knotValues[i + 3] - knotValues[i]);
				threeNewMiddlePoints[i] = newU * fourPoints[i + 1] + (1.0 - newU) * fourPoints[i];
			}
		}

		// algorithm from Farin's "Curves and Surfaces for CAGD" 5th Edition pages 343-344
		public static void ComputeKnotInsertion (double parameter, IwVector3d p1, IwVector3d p2, IwVector3d p3, IwVector3d p4,
			out IwVector3d newP2, out IwVector3d q2, out IwVector3d newP3)
		{
			// Each output is an affine blend whose two weights sum to 1. At parameter 0 this gives
			// newP2 = p1/3 + 2p2/3, q2 = 2p2/3 + p3/3 and newP3 = p3. At parameter 1 it gives
			// newP2 = p2, q2 = p2/3 + 2p3/3 and newP3 = 2p3/3 + p4/3.
			newP2 = ((1.0 - parameter) / 3.0) * p1 + ((2.0 + parameter) / 3.0) * p2;
			q2 = ((2.0 - parameter) / 3.0) * p2 + ((1.0 + parameter) / 3.0) * p3;
			newP3 = ((3.0 - parameter) / 3.0) * p3 + (parameter / 3.0) * p4;
		}

		/// <summary>
		/// Returns the mean length of the given edges. With no edges the sum 0.0 is divided by
		/// zero, which in double arithmetic gives NaN rather than an exception.
		/// </summary>
		public static double ComputeAverageEdgeLength(IwTArray<IwPolyEdge> edges)
		{
			double totalLength = 0.0;
			foreach(IwPolyEdge edge in edges)
			{
				totalLength += edge.Length();
			}

			return totalLength / edges.Size;
		}

		/// <summary>
		/// Averages the lengths of the two edges that neighbour each usable radial in its face (its
		/// CCW and CW edges). A radial is usable when it exists and is manifold. Edges that fail
		/// the test add nothing and are not counted, so if none pass the result is 0.0/0, i.e. NaN.
		/// </summary>
		public static double ComputeAverageRadialAdjacentEdgeLength(IwTArray<IwPolyEdge> edges)
		{
			double totalLength = 0.0;
			int count = 0;
			foreach(IwPolyEdge edge in edges)
			{
				IwPolyEdge radial = edge.Radial;
				if (radial == null || !radial.IsManifold())
				{
					continue;
				}

				totalLength += radial.CCWPolyEdge.Length();
				totalLength += radial.CWPolyEdge.Length();

				// Two lengths were added, so the divisor grows by two to keep the mean per edge.
				count += 2;
			}

			return totalLength / count;		
		}

		/// <summary>
		/// Fan-triangulates the face from its first vertex and adds each triangle's area as half of
		/// base length times height. For the unit square (0,0),(1,0),(1,1),(0,1) the two triangles
		/// give 0.5 + 0.5 = 1. Faces with one or two vertices skip the loop and return 0.
		/// </summary>
		public static double ComputeFaceArea(IwPolyFace face)
		{
			IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
			face.GetPolyVertices(polyVertices);
			IwPolyVertex baseVert = polyVertices[0];

			double sumArea = 0.0;

			IwVector3d B = baseVert.Point;
			// Triangle i uses vertices i and i+1 as its base and the first vertex as its apex, so
			// an n-gon gives n-2 triangles.
			for (int i = 1; i <= polyVertices.Size - 2; i++)
			{
				IwPolyVertex Av = polyVertices[i];
				IwPolyVertex Bv = polyVertices[i + 1];
				IwVector3d A = Av.Point;
				IwVector3d lineBasedA = Bv.Point - A;
				double dist = 0.0;
				// The height is the distance from the apex B to the infinite line through A along
				// the base direction.
				IwGeometryUtilities.LinePointDistance(A, lineBasedA, B, ref dist);
				double length = lineBasedA.Length();
				double area = (dist * length) / 2.0;
				sumArea += area;
			}

			return sumArea;
		}

		// Given an edge on one selected face outline a contiguous sector (set of faces not touching unselected faces) of faces.
		// if closedSector is return true this implies that the initial reference edge on a selected face is
		// surrounded entirely by selected faces.
		public static void ComputeSelectedFacesEdgeSector(IwPolyEdge edgeInSelectedSector,
										Dictionary<IwPolyFace, IwPolyFace> selectedFaces,
										IwTArray<IwPolyEdge> sectorEdges, out bool closedSector)
		{
			// Precondition: the face of the starting edge must itself be in the selection.
			IwAssert.IsTrue(selectedFaces.ContainsKey(edgeInSelectedSector.PolyFace));

			// Collects the run of outgoing edges around the start vertex of the given edge whose
			// faces are selected, ordered from the CW side to the CCW side. The run grows at the
			// front while turning CW and at the back while turning CCW. Each direction stops at a
			// boundary or an unselected face. Meeting an edge already in the run means the fan
			// closes on itself: closedSector is set and the method returns at once, with the run
			// as far as it got.
			closedSector = false;
			sectorEdges.ReSet();
			sectorEdges.Add(edgeInSelectedSector);
			bool stop = false;

			while (!stop)
			{
				// The CW neighbour of the first edge ends at the shared vertex, so its radial
				// starts there again and is the next outgoing edge one face further CW.
				IwPolyEdge edgeCW = sectorEdges[0].CWPolyEdge.Radial;
				if (edgeCW == null || edgeCW.PolyFace == null)
				{
					break;
				}

				if (selectedFaces.ContainsKey(edgeCW.PolyFace))
				{
					if (sectorEdges.DoesContainElement(edgeCW))
					{
						closedSector = true;
						return;
					}

					// Prepending keeps sectorEdges[0] as the most CW edge, both for the next step
					// and for callers.
					sectorEdges.InsertAt(0, edgeCW);
				}
				else
				{
					stop = true;
				}
			}

			stop = false;

			while (!stop)
			{
				// The radial of the last edge lies in the next face CCW and runs back into the
				// shared vertex. Its CCW neighbour, added below, is the outgoing edge of that
				// face.
				IwPolyEdge edgeCCW = sectorEdges.LastElement.Radial;
				if (edgeCCW == null || edgeCCW.PolyFace == null)
				{
					break;
				}

				if (selectedFaces.ContainsKey(edgeCCW.PolyFace))
				{
					if (sectorEdges.DoesContainElement(edgeCCW))
					{
						closedSector = true;
						return;
					}
					sectorEdges.Add(edgeCCW.CCWPolyEdge);
				}
				else
				{
					stop = true;
				}
			}
		}

		/// <summary>
		/// Fills fourPoints and fiveknotSpans with a cubic control polygon along the edge, using
		/// the moved positions from vertexMovements. Slots 1 and 2 are the edge's ends. Slots 0 and
		/// 3 come from the edge loop on either side, from a valence-3 vertex, or from a collapsed
		/// lamina end. startAndEndAreGoodValence reports whether the result is usable, and every
		/// early return leaves it false. The arrays must hold at least four points and five spans.
		/// </summary>
		public static void GetControlPolygonFromEdge(IwPolyEdge edge, Dictionary<IwPolyVertex, IwVector3d> vertexMovements,
														IwVector3d[] fourPoints, double[] fiveknotSpans,
														out bool startAndEndAreGoodValence, out IwPolyEdge newEdgeToSplit)
		{
			// These are the values every early exit leaves behind: no split edge, not usable,
			// outer points at the origin and all spans 1.0.
			newEdgeToSplit = null;
			startAndEndAreGoodValence = false;

			fourPoints[1] = ComputeVertPointAfterMove(edge.StartVertex, vertexMovements);
			fourPoints[2] = ComputeVertPointAfterMove(edge.EndVertex, vertexMovements);

			fourPoints[0] = fourPoints[3] = new IwVector3d(0.0, 0.0, 0.0);
			fiveknotSpans[0] = fiveknotSpans[1] = fiveknotSpans[2] = fiveknotSpans[3] = fiveknotSpans[4] = 1.0;

			double angle = 0.0;
			IwTArray<IwPolyEdge> edgesBeforeStartEdge = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> edgesAfterStartEdge = new IwTArray<IwPolyEdge>();

			// Follows the loop through valence-4 vertices for at most two edges on each side.
			// ignoreClosedLoop lets a short closed loop still report edges on both sides.
			GetValence4EdgeLoop(edge.PolyBrep, edge, edgesBeforeStartEdge, edgesAfterStartEdge, 2, 2, true);
			// Fewer than two neighbouring edges in total leave too little to build a cubic, so the
			// result stays unusable.
			if ((edgesBeforeStartEdge.Size + edgesAfterStartEdge.Size) < 2)
			{
				return;
			}

			// set start conditions
			if (edgesBeforeStartEdge.Size == 0)
			{
				// With no loop edge before the start and a lamina start vertex, the polygon shifts
				// one slot toward the start and the first two spans become zero. The moved start S
				// and end E now sit in slots 0 and 1.
				if (edge.StartVertex.IsLaminaVertex())
				{
					fourPoints[0] = fourPoints[1];
					fourPoints[1] = fourPoints[2];
					fiveknotSpans[0] = fiveknotSpans[1] = 0.0;
					if (edgesAfterStartEdge.Size >= 3)
					{
						// This branch refills slots 2 and 3 from the loop after the edge and names
						// the first after-edge as the one to split; this is the only case besides
						// the end mirror that sets newEdgeToSplit.
						newEdgeToSplit = edgesAfterStartEdge[0];
						fourPoints[2] = ComputeVertPointAfterMove(edgesAfterStartEdge[0].EndVertex, vertexMovements);
						fourPoints[3] = ComputeVertPointAfterMove(edgesAfterStartEdge[1].EndVertex, vertexMovements);
						startAndEndAreGoodValence = true;
						return;
					}
				}

				// The empty before-array is reused as scratch space for the edges leaving the
				// start vertex.
				IwTArray<IwPolyEdge> existingEdgesAtVertex = edgesBeforeStartEdge;
				edge.StartVertex.GetStartingPolyEdges(existingEdgesAtVertex);
				// we are a valence 3 starting vertex
				if (existingEdgesAtVertex.Size == 3)
				{
					// At a valence-3 start, slot 0 is built from the two other edges: their moved
					// offsets from the start vertex are summed and added to slot 1. If exactly one
					// of those edges is a crease and this edge is a crease too, the crease's moved
					// far end is used instead. Any other crease combination leaves the result
					// unusable.
					int creaseOpposites = 0;
					IwPolyEdge creaseOpposite = null;
					IwVector3d valence3ExtraPointToEvalulate = new IwVector3d(0.0, 0.0, 0.0);
					foreach(IwPolyEdge e in existingEdgesAtVertex)
					{
						if (e != edge)
						{
							IwVector3d newEndPt = ComputeVertPointAfterMove(e.EndVertex, vertexMovements);
							IwVector3d newStartPt = ComputeVertPointAfterMove(edge.StartVertex, vertexMovements);
							// For example, other edges ending at offsets (1,0,0) and (0,1,0) from
							// the moved start give slot 0 = slot 1 + (1,1,0).
							valence3ExtraPointToEvalulate += newEndPt - newStartPt;
							if (e.IsSubDCrease(ref angle))
							{
								creaseOpposites++;
								creaseOpposite = e;
							}
						}
					}

					if (creaseOpposites > 0)
					{
						if (creaseOpposites == 1 && edge.IsSubDCrease(ref angle))
						{
							fourPoints[0] = ComputeVertPointAfterMove(creaseOpposite.EndVertex, vertexMovements);
						}
						else
						{
							return;
						}
					}
					else
					{
						fourPoints[0] = fourPoints[1] + valence3ExtraPointToEvalulate;
					}
				}
			}
			else
			{
				// With a loop edge before, slot 0 is that edge's start point as stored on the
				// edge, and the first span is set to zero.
				fourPoints[0] = edgesBeforeStartEdge[0].StartPoint;
				fiveknotSpans[0] = 0.0;
			}

			// set end conditions
			if (edgesAfterStartEdge.Size == 0)
			{
				// At a lamina end with nothing after, the end collapses the same way as the start,
				// with the last two spans set to zero.
				if (edge.EndVertex.IsLaminaVertex())
				{
					// Mirrors the start case. The end collapses onto the moved end point and the
					// last two spans become zero.
					// fourPoints[3] takes the moved end point before fourPoints[2] takes the
					// moved start point.
					fourPoints[3] = fourPoints[2];
					fourPoints[2] = fourPoints[1];
					fiveknotSpans[3] = fiveknotSpans[4] = 0.0;
					if (edgesBeforeStartEdge.Size >= 3)
					{
						newEdgeToSplit = edgesBeforeStartEdge[0];
						fourPoints[1] = ComputeVertPointAfterMove(edgesBeforeStartEdge[0].StartVertex, vertexMovements);
						fourPoints[0] = ComputeVertPointAfterMove(edgesBeforeStartEdge[1].StartVertex, vertexMovements);
						startAndEndAreGoodValence = true;
						return;
					}
				}
				// The valence-3 end case runs only for a manifold edge. It excludes the edge's
				// radial, which is the edge leaving the end vertex back along this edge.
				if (edge.IsManifold())
				{
					IwPolyEdge valence3Ref = edge.Radial;
					IwTArray<IwPolyEdge> existingEdgesAtVertex = edgesAfterStartEdge;
					edge.EndVertex.GetStartingPolyEdges(existingEdgesAtVertex);
					// The same rule as at the start applies. A single crease opposite a crease
					// edge supplies slot 3 from its stored end point; otherwise the summed offsets
					// of the other two edges are added to the edge's end point.
					if (existingEdgesAtVertex.Size == 3)
					{
						int creaseOpposites = 0;
						IwPolyEdge creaseOpposite = null;
						IwVector3d valence3ExtraPointToEvalulate = new IwVector3d(0.0, 0.0, 0.0);
						foreach (IwPolyEdge e in existingEdgesAtVertex)
						{
							if (e != valence3Ref)
							{
								IwVector3d newEndPt = ComputeVertPointAfterMove(e.EndVertex, vertexMovements);
								IwVector3d newStartPt = ComputeVertPointAfterMove(edge.EndVertex, vertexMovements);
								valence3ExtraPointToEvalulate += newEndPt - newStartPt;
								if (e.IsSubDCrease(ref angle))
								{
									creaseOpposites++;
									creaseOpposite = e;
								}
							}
						}

						if (creaseOpposites > 0)
						{
							if (creaseOpposites == 1 && edge.IsSubDCrease(ref angle))
							{
								fourPoints[3] = creaseOpposite.EndPoint;
							}
							else
							{
								return;
							}
						}
						else
						{
							fourPoints[3] = edge.EndPoint + valence3ExtraPointToEvalulate;
						}
					}
				}
			}
			else
			{
				// With a loop edge after, slot 3 is that edge's moved end vertex and the last span
				// becomes zero.
				fourPoints[3] = ComputeVertPointAfterMove(edgesAfterStartEdge[0].EndVertex, vertexMovements);
				fiveknotSpans[4] = 0.0;
			}

			// if the edge is not a crease but one of its neighbors is, bail out at this point
			if (!edge.IsSubDCrease(ref angle))
			{
				// A non-crease edge that has a crease as a neighbour in its own face is rejected.
				if (edge.CCWPolyEdge.IsSubDCrease(ref angle))
				{
					return;
				}

				if (edge.CWPolyEdge.IsSubDCrease(ref angle))
				{
					return;
				}
			}

			// Reached only when no earlier test rejected the polygon.
			startAndEndAreGoodValence = true;
		}

		// Here we are dealing with an edge on a brep border.  Movement is either in or outside of bounds
		public static void ComputeMovementVectorsForLaminaEdge(IwPolyEdge laminaEdge, IwVertexMovementDescription vertexMovement,
																double firstMovement, out IwVector3d startVertexMovement, out IwVector3d endVertexMovement)
		{
			// Builds the start and end movement for a boundary edge from its two face neighbours.
			// The start moves along the CCWVector of the CW neighbour and the end along the
			// CWVector of the CCW neighbour. Their lengths are measured before any mirroring, so
			// RelativeValue scales from the neighbours' original lengths.
			IwVector3d ccwStartVect = laminaEdge.CWPolyEdge.CCWVector;
			double ccwLength = ccwStartVect.Length();
			IwVector3d cwEndVect = laminaEdge.CCWPolyEdge.CWVector;
			double cwLength = cwEndVect.Length();

			// ExtendCurvature reflects each direction using an edge reached through the radial of
			// the edge one step further along. This happens only where neither that radial nor the
			// reflecting edge is wire; otherwise the neighbour's own direction is kept.
			if (vertexMovement.MovementType == IwMovementType.ExtendCurvature)
			{
				IwPolyEdge starterEdge = laminaEdge.CWPolyEdge.CWPolyEdge;
				if (starterEdge.Radial != null && !starterEdge.Radial.IsWire())	// this radial's direction will mimick the starter vector, unless we are at the boundary
				{
					IwPolyEdge mirroringEdge = starterEdge.Radial.CWPolyEdge;
					if (!mirroringEdge.IsWire())
					{
						IwVector3d mirroringVect = mirroringEdge.CWVector;
						ccwStartVect = mirroringVect.MirrorVector(ccwStartVect);
					}
				}
				IwPolyEdge endingEdge = laminaEdge.CCWPolyEdge.CCWPolyEdge;
				if (endingEdge.Radial != null && !endingEdge.Radial.IsWire())	// this radial's direction will mimick the ending vector, unless we are at the boundary
				{
					IwPolyEdge mirroringEdge = endingEdge.Radial.CCWPolyEdge;
					if (!mirroringEdge.IsWire())
					{
						IwVector3d mirroringVect = mirroringEdge.CCWVector;
						cwEndVect = mirroringVect.MirrorVector(cwEndVect);
					}
				}
			}

			// The directions become unit vectors; the magnitude is applied separately below.
			ccwStartVect.Unitize();
			cwEndVect.Unitize();
			// PercentPreserve and AbsoluteValue both use firstMovement directly as the length, so
			// a percentage must be converted before the call, as ComputeEdgeGroupVertexMoves does.
			// Any magnitude type not tested here keeps the neighbour lengths.
			if (vertexMovement.MagnitudeType == IwMagnitudeType.PercentPreserve ||
				vertexMovement.MagnitudeType == IwMagnitudeType.AbsoluteValue)
			{
				ccwLength = firstMovement;
				cwLength = firstMovement;
			}
			// RelativeValue is a percentage of each neighbour's own length; a neighbour of length
			// 2.0 with firstMovement 50 moves 1.0.
			if (vertexMovement.MagnitudeType == IwMagnitudeType.RelativeValue)
			{
				ccwLength = ccwLength * firstMovement / 100.0;
				cwLength = cwLength * firstMovement / 100.0;
			}

			startVertexMovement = ccwStartVect * ccwLength;
			endVertexMovement = cwEndVect * cwLength;
		}

		// Inset of a selectd sector is computed based on all faces adjacent to vertex
		public static bool ComputeInsetVectorForSelectedSector(IwPolyEdge edgeOfVertexToMove, Dictionary<IwPolyFace, IwPolyFace> selectedFaces,
																bool proportionalToEdgeLength, bool symmetryCrossing, out IwVector3d movementVector)
		{
			// Returns the inset direction for the start vertex of the edge, scaled so that moving
			// by a distance d along it keeps d away from both boundary edges of the selected
			// sector. Returns false with a zero vector when selected faces surround the vertex
			// completely.
			IwTArray<IwPolyEdge> sectorEdges = new IwTArray<IwPolyEdge>();
			edgeOfVertexToMove.ComputeEdgeStartVertexNormal(true, true); // we need the average normal at vertex
			bool closedSector;
			ComputeSelectedFacesEdgeSector(edgeOfVertexToMove, selectedFaces, sectorEdges, out closedSector);

			// We are completely surrounded by selected faces
			if (closedSector)
			{
				movementVector = new IwVector3d(0.0, 0.0, 0.0);
				return false;
			}

			// These are the two boundary directions: vectCW runs along the CW neighbour of the
			// most CW edge, and vectCCW along the most CCW edge.
			IwVector3d vectCW = sectorEdges[0].CWPolyEdge.CWVector;
			IwVector3d vectCCW = sectorEdges.LastElement.CCWVector;

			IwVector3d averageSumUnit = new IwVector3d(0.0, 0.0, 0.0);

			// With two edges in the sector, the direction is the first edge's CCWVector; it is
			// unitized further down.
			if (sectorEdges.Size == 2)
			{
				averageSumUnit = sectorEdges[0].CCWVector;
			}
			else if (sectorEdges.Size > 2)
			{
				// With three or more edges, each one contributes its own CCWVector plus its CW
				// neighbour's CWVector. Both are unitized first unless edge lengths should weight
				// the result.
				IwVector3d sum = new IwVector3d(0.0, 0.0, 0.0);
				foreach (IwPolyEdge edge in sectorEdges)
				{
					IwVector3d vCW = edge.CWPolyEdge.CWVector;
					IwVector3d vCCW = edge.CCWVector;
					if (!proportionalToEdgeLength)
					{
						vCW.Unitize();
						vCCW.Unitize();
					}
					sum += vCW + vCCW;
				}
				sum.Unitize();
				averageSumUnit = sum;
			}
			else
			{
				// A single edge means only one selected face touches this vertex. The direction is
				// then the bisector of the two boundary vectors, falling back to the edge's
				// binormal when they cancel (squared length below 1e-24).
				if (!proportionalToEdgeLength)
				{
					vectCW.Unitize();
					vectCCW.Unitize();
				}
				IwVector3d averageSum = (vectCW + vectCCW) / 2.0;
				if (averageSum.LengthSquared() < 1.0e-24)
				{
					averageSum = sectorEdges[0].ComputeBinormal();
				}

				IwPolyEdge edgeCCW = sectorEdges[0].CCWPolyEdge;
				IwPolyEdge edgeCW = sectorEdges[0].CWPolyEdge;
				IwVector3d aNormalCCW = edgeCCW.ComputeEdgeStartVertexNormal(!proportionalToEdgeLength, true);
				IwVector3d aNormalCW = edgeCW.ComputeEdgeStartVertexNormal(!proportionalToEdgeLength, true);
				IwVector3d aNormalSum = aNormalCCW + aNormalCW;
				aNormalSum.Unitize();
				IwVector3d projVect = new IwVector3d();
				// The bisector is flattened onto the plane of the summed neighbour vertex normals
				// so that the inset stays in the surface.
				IwGeometryUtilities.VectorProjectToPlane(averageSum, aNormalSum, ref projVect);
				projVect.Unitize();
				averageSumUnit = projVect;

				// At a reflex corner, where the angle is above 180 degrees, the bisector is
				// flipped so it still points into the face.
				double singleAngle = sectorEdges[0].CalculatePositiveCCWAngleDeg(sectorEdges[0].PolyFace.ComputeFaceNormal(false, true));
				if (singleAngle > 180.0)
				{
					averageSumUnit = -averageSumUnit;
				}
			}

			averageSumUnit.Unitize();
			double CWAngle = averageSumUnit.AngleBetweenInDegrees(vectCW);
			double CCWAngle = averageSumUnit.AngleBetweenInDegrees(vectCCW);
			// The half angle is the mean angle between the direction and the two boundary edges,
			// and dividing by its sine gives a miter. At a 90 degree corner the half angle is 45
			// degrees and the length is about 1.414, which puts the point one unit from both
			// edges. As the half angle nears zero the length grows without bound.
			double halfAngle = (CWAngle + CCWAngle) / 2.0;

			double scalar = 1.0 / Math.Sin(IwMath.DegreesToRadians(halfAngle));
			movementVector = averageSumUnit * scalar;
            // if we are at a corner point where neighbor corner point is a symmetry point adjust outward vector accordingly
            if (symmetryCrossing && sectorEdges[0].StartVertex.IsOnAnySymmetryPlane)
            {
                // With symmetryCrossing at a vertex on a symmetry plane, the movement becomes a
                // unit vector along a boundary edge whose other end is also on a plane, so the
                // vertex slides along that edge.
                if (sectorEdges[0].EndVertex.IsOnAnySymmetryPlane)
                {
                    movementVector = sectorEdges[0].CCWVector;
                    movementVector.Unitize();
                }
                else if (sectorEdges.LastElement.CWPolyEdge.StartVertex.IsOnAnySymmetryPlane)
                {
                    movementVector = sectorEdges.LastElement.CWPolyEdge.CWVector;
                    movementVector.Unitize();
                }
            }
			return true;
		}

		/// <summary>
		/// Converts a transform into per-vertex offsets T(p) - p, keyed by each vertex's EdgeList
		/// edge. That edge is expected to start at the vertex; if it does not, an assertion message
		/// is raised but the entry is still added. A vertex listed twice makes Dictionary.Add
		/// throw.
		/// </summary>
		public static Dictionary<IwPolyEdge, IwVector3d> ComputeVertexMovementsFromTransform (IwTArray<IwPolyVertex> vertices, IwAxis2Placement transform)
		{
			Dictionary<IwPolyEdge, IwVector3d> vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>(vertices.Size);

			foreach (IwPolyVertex vertex in vertices)
			{
				IwVector3d point = vertex.Point;
				IwVector3d movement = transform.TransformPoint(point) - point;
				IwPolyEdge edge = vertex.EdgeList;
                if (edge.StartVertex != vertex)
                {
                    IwAssert.Message("ComputeVertexMovementsFailure");
                }
                vertexMovements.Add(edge, movement);
			}

			return vertexMovements;
		}

        /// <summary>
        /// Scales each vertex within the frame given by transform: the point is taken into that
        /// frame, multiplied by scale and mapped back. The offset from the stored position is then
        /// multiplied by the vertex weight, so a weight of 0.5 halves it. The mirror is applied
        /// before and again after, and the node transform before with its inverse after, so the
        /// scaling happens in the transform's space.
        /// </summary>
        public static Dictionary<IwPolyEdge, IwVector3d> ComputeWeightedVertexMovementsFromScale(IwTArray<WeightedPolyVertex> vertices,
                                IwVector3d scale, IwAxis2Placement transform, IwAxis2Placement instanceOrMirror, IwAxis2Placement nodeTransform)
        {
            Dictionary<IwPolyEdge, IwVector3d> vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>(vertices.Size);

            IwAxis2Placement reverseNodeTransform = new IwAxis2Placement(false);

            // The node transform is used only when its x scale is non-zero and its X axis has
            // length. Otherwise points stay in their own space and no inverse is computed.
            bool scalingTransform = false;
            if (nodeTransform.Scale.x != 0.0)
            {
                IwVector3d nodeXAxis = nodeTransform.XAxis;
                if (nodeXAxis.LengthSquared() > 1.0e-24)
                {
                    scalingTransform = true;
                    reverseNodeTransform = nodeTransform.Invert();
                }
            }

            foreach (WeightedPolyVertex weighted in vertices)
            {
                IwPolyVertex vertex = weighted.Vertex;
                double weight = weighted.Weight;

                IwVector3d point = vertex.Point;
                if (instanceOrMirror.IsMirror)
                {
                    point = instanceOrMirror.MirrorPoint(point);
                }

                if (scalingTransform)
                {
                    point = nodeTransform.TransformPoint(point);
                }

                // InvertPoint3d maps into the transform's local frame, so the scale acts about its
                // origin and along its axes.
                IwVector3d invertedPoint = transform.InvertPoint3d(point);
                IwVector3d newInvertedPoint = invertedPoint.Multiply(scale);
                IwVector3d newPoint = transform.TransformPoint(newInvertedPoint);

                if (scalingTransform)
                {
                    newPoint = reverseNodeTransform.TransformPoint(newPoint);
                }

                if (instanceOrMirror.IsMirror)
                {
                    newPoint = instanceOrMirror.MirrorPoint(newPoint);
                }

                // The offset is measured from the stored vertex position, after the mirror and
                // node mapping have been undone on the new point.
                IwVector3d movementVector = (newPoint - vertex.Point);
                // A weight of 0 produces a zero entry rather than leaving the vertex out.
                movementVector *= weight;
                IwPolyEdge edge = vertex.EdgeList;
                vertexMovements.Add(edge, movementVector);
            }

            return vertexMovements;
        }

        /// <summary>
        /// Uses the same pipeline as the scale variant, but applies the transform directly. Both
        /// the original and the new point go back through the inverse node transform and the mirror
        /// before subtracting, so the offset is measured in the vertex's own space. Vertices whose
        /// EdgeList is null are skipped.
        /// </summary>
        public static Dictionary<IwPolyEdge, IwVector3d> ComputeWeightedVertexMovementsFromTransform(IwTArray<WeightedPolyVertex> vertices,
                        IwAxis2Placement transform, IwAxis2Placement instanceOrMirror, IwAxis2Placement nodeTransform)
        {
            IwAxis2Placement reverseNodeTransform = new IwAxis2Placement(false);
            bool updateNodeTransform = true;
            IwVector3d nodeXAxis = nodeTransform.XAxis;
            // A degenerate node X axis, with squared length below 1e-24, turns the node mapping
            // off entirely.
            if (nodeXAxis.LengthSquared() < 1.0e-24)
            {
                updateNodeTransform = false;
            }
            else
            {
                reverseNodeTransform = nodeTransform.Invert();
            }

            Dictionary<IwPolyEdge, IwVector3d> vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>(vertices.Size);

            foreach (WeightedPolyVertex weighted in vertices)
            {
                IwPolyVertex vertex = weighted.Vertex;
                double weight = weighted.Weight;

                IwVector3d point = vertex.Point;
                if (instanceOrMirror.IsMirror)
                {
                    point = instanceOrMirror.MirrorPoint(point);
                }

                if (updateNodeTransform)
                {
                    point = nodeTransform.TransformPoint(point);
                }

                IwVector3d newPoint = transform.TransformPoint(point);
                if (updateNodeTransform)
                {
                    point = reverseNodeTransform.TransformPoint(point);
                    newPoint = reverseNodeTransform.TransformPoint(newPoint);
                }

                if (instanceOrMirror.IsMirror)
                {
                    point = instanceOrMirror.MirrorPoint(point);
                    newPoint = instanceOrMirror.MirrorPoint(newPoint);
                }

                IwVector3d movementVector = (newPoint - point);
                movementVector *= weight;
                IwPolyEdge edge = vertex.EdgeList;
                if (edge != null)
                {
                    vertexMovements.Add(edge, movementVector);
                }
            }

            return vertexMovements;
        }

		/// <summary>
		/// Clears the output once, then lets every group add its entries to the same dictionary in
		/// index order. The executive may be null, in which case no symmetry clamping happens.
		/// </summary>
		public static void ComputeFaceGroupsVertexMoves (IwTGroups<IwPolyFace> faceGroups, IwVertexMovementDescription movementDescription,
															Dictionary<IwPolyEdge, IwVector3d> vertexMovements, AbstractExecutive executive = null)
		{
			vertexMovements.Clear();

			for (int i = 0; i < faceGroups.Size; i++)
			{
				ComputeFaceGroupVertexMoves(i, faceGroups, movementDescription, vertexMovements, executive);
			}
		}

        /// <summary>
        /// Averages the positions of the distinct vertices of the faces, so a shared vertex counts
        /// once; two quads sharing an edge contribute six points, not eight.
        /// </summary>
        public static IwVector3d ComputeCentroidOfFaces(IwTArray<IwPolyFace> faces)
        {
            Dictionary<IwPolyVertex, IwPolyVertex> vertexProcessed = new Dictionary<IwPolyVertex, IwPolyVertex>();
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();

            int numPts = 0;
            IwVector3d centroid = new IwVector3d(0.0, 0.0, 0.0);
            foreach (IwPolyFace face in faces)
            {
                face.GetPolyVertices(polyVertices);
                foreach (IwPolyVertex vertex in polyVertices)
                {
                    if (!vertexProcessed.ContainsKey(vertex))
                    {
                        vertexProcessed.Add(vertex, vertex);
                        numPts++;
                        centroid += vertex.Point;
                    }
                }
            }

            return centroid / numPts;
        }

        /// <summary>
        /// Computes per-vertex moves for one edge group; only the extend movement types produce
        /// entries, and for other types the dictionary is just cleared. PercentPreserve first turns
        /// both distances into lengths relative to the group's mean edge length and stores them in
        /// the description.
        /// </summary>
        public static void ComputeEdgeGroupVertexMoves (int groupIndex, IwTGroups<IwPolyEdge> edgeGroups, IwVertexMovementDescription movementDescription,
															Dictionary<IwPolyVertex, IwVector3d> vertexMovements)
		{
			vertexMovements.Clear();

			IwTArray<IwPolyEdge> edgesForVertexMovement = new IwTArray<IwPolyEdge>();
			edgeGroups.GetObjectsInGroup(groupIndex, edgesForVertexMovement);
			double actualFirstMovementDistance = movementDescription.FirstMovementDistance;
			double actualSecondMovementDistance = movementDescription.OptionalSecondMovementDistance;
			if (movementDescription.MagnitudeType == IwMagnitudeType.PercentPreserve)
			{
				double totalLength = 0.0;
				foreach (IwPolyEdge edge in edgesForVertexMovement)
				{
					totalLength += edge.Length();
				}
				
				double averageLength = totalLength / edgesForVertexMovement.Size;
				// For example, 10 percent with a mean edge length of 2.0 gives 0.2.
				actualFirstMovementDistance = actualFirstMovementDistance * averageLength / 100.0;
				actualSecondMovementDistance = actualSecondMovementDistance * averageLength / 100.0;

				movementDescription.PreviousFirstMovement = actualFirstMovementDistance;
				movementDescription.PreviousSecondMovement = actualSecondMovementDistance;
			}

			if (movementDescription.MovementType == IwMovementType.ExtendTangent ||
				movementDescription.MovementType == IwMovementType.ExtendCurvature ||
				movementDescription.MovementType == IwMovementType.ExtendOutward)	// divide out as not all the same vector
			{
				// Each lamina edge proposes moves for both of its ends. The first proposal for a
				// vertex is stored as is; a later one is averaged with the stored vector and
				// rescaled to the first distance.
				foreach (IwPolyEdge lamEdge in edgesForVertexMovement)
				{
					IwVector3d startVertMove;
					IwVector3d endVertMove;
					ComputeMovementVectorsForLaminaEdge(lamEdge, movementDescription, actualFirstMovementDistance, out startVertMove,
															out endVertMove);
					if (!vertexMovements.ContainsKey(lamEdge.StartVertex))
					{
						vertexMovements.Add(lamEdge.StartVertex, startVertMove);
					}
					else
					{
						// take average
						IwVector3d vertOrig = vertexMovements[lamEdge.StartVertex];
						vertexMovements.Remove(lamEdge.StartVertex);
						IwVector3d avgMove = (vertOrig + startVertMove) / 2.0;
						// If the two proposals cancel, the vertex keeps no entry, and a later edge
						// at that vertex is then stored as if it were the first.
						if (avgMove.LengthSquared() > 1.0e-24)
						{
							avgMove.Unitize();
							avgMove *= actualFirstMovementDistance;
							vertexMovements.Add(lamEdge.StartVertex, avgMove);
						}
					}
					if (!vertexMovements.ContainsKey(lamEdge.EndVertex))
					{
						vertexMovements.Add(lamEdge.EndVertex, endVertMove);
					}
					else
					{
						// take average
						IwVector3d vertOrig = vertexMovements[lamEdge.EndVertex];
						vertexMovements.Remove(lamEdge.EndVertex);
						IwVector3d avgMove = (vertOrig + endVertMove) / 2.0;
						// The end vertex follows the same averaging, and opposite proposals again
						// drop its entry.
						if (avgMove.LengthSquared() > 1.0e-24)
						{
							avgMove.Unitize();
							avgMove *= actualFirstMovementDistance;
							vertexMovements.Add(lamEdge.EndVertex, avgMove);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the vertex position plus its movement, or the unmoved position when the vertex
		/// has no entry.
		/// </summary>
		public static IwVector3d ComputeVertPointAfterMove (IwPolyVertex vert, Dictionary<IwPolyVertex, IwVector3d> vertexMovements)
		{
			IwVector3d vertexMovementPoint = vert.Point;
			if (vertexMovements.ContainsKey(vert))
			{
				vertexMovementPoint += vertexMovements[vert];
			}

			return vertexMovementPoint;
		}

		// All edges need to not be listed as a sub d crease
		public static void ComputeCurvaturePointOnEdge (IwPolyEdge edge, double edgeParameter, out IwVector3d curvaturePoint)
		{
			// Starts from the point at edgeParameter on the straight edge and fits a curve through
			// up to one loop edge on each side. It then pulls the point toward that curve, limited
			// by a distance that is largest mid-edge and zero at the ends.
			curvaturePoint = new IwVector3d();
			edge.EvaluatePoint(edgeParameter, ref curvaturePoint);
			IwTArray<IwPolyEdge> edgesBeforeStartEdge = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> edgesAfterStartEdge = new IwTArray<IwPolyEdge>();
			GetValence4EdgeLoop(edge.PolyBrep, edge, edgesBeforeStartEdge, edgesAfterStartEdge, 1, 1);

			IwTArray<double> parameterArray = new IwTArray<double>();
			if (edgesBeforeStartEdge.Size > 0)
			{
				// The knots follow the loop: -1 for the previous vertex, 0 and 1 for this edge and
				// 2 for the next, so the edge always spans 0 to 1 on the curve.
				parameterArray.Add(-1.0);
			}
			parameterArray.Add(0.0);
			parameterArray.Add(1.0);
			if (edgesAfterStartEdge.Size > 0)
			{
				parameterArray.Add(2.0);
			}

			// With at most one edge before, appending the edge and then the after list gives the
			// points in loop order: previous start, edge start, edge end, next end.
			edgesBeforeStartEdge.Add(edge);
			edgesBeforeStartEdge.Append(edgesAfterStartEdge);

			IwCurve vbCurve = CreateVBCurve(edgesBeforeStartEdge, null, null, parameterArray, edge.Tolerance);
			if (vbCurve != null)
			{
				bool success = false;
				IwSolution p = default(IwSolution);
				// The solver starts from edgeParameter and looks for the curve parameter whose
				// point matches the straight-edge point. On failure, or when no curve was built,
				// the straight point is returned.
				vbCurve.LocalPointSolve(vbCurve.NaturalInterval,
					IwSolverOperationType.ePointTarget,
					curvaturePoint,
					null, null, null, edgeParameter,
					ref success, ref p);

				IwVector3d computedVbCurvePointOnParameter = new IwVector3d();

				if (success)
				{
					double curveParameter = p.m_vStart[0];

					vbCurve.EvaluatePoint(curveParameter, ref computedVbCurvePointOnParameter);

					// compute a line which intersects both points, compute distance allowed
					double edgeLength = edge.Length();
					// The allowed pull is edgeLength x (1 - sqrt(2|t - 0.5|)) x (1 - sqrt(2)/2).
					// For an edge of length 1 this is about 0.293 at t = 0.5, about 0.086 at t =
					// 0.25, and zero at t = 0 or 1, so the edge ends stay fixed.
					double devFromMiddle = 2.0 * Math.Abs(curveParameter - 0.5);
					double distAllowed = edgeLength * (1.0 - Math.Sqrt(devFromMiddle)) * (1.0 - Math.Sqrt(2)/2.0);

					// compute normalized vector from computed point to desired curvature point
					IwVector3d toVector = computedVbCurvePointOnParameter - curvaturePoint;
					// When the curve point is farther than allowed, the point moves only the
					// allowed distance toward it; otherwise it takes the curve point itself.
					if (toVector.Length() > distAllowed)
					{
						toVector.Unitize();
						toVector *= distAllowed;
						curvaturePoint = curvaturePoint + toVector;
					}
					else
					{
						curvaturePoint = computedVbCurvePointOnParameter;
					}
				}
			}
		}

        /// <summary>
        /// Keeps a moved point on the kept side of the executive's symmetry plane by snapping it
        /// onto the plane in three cases. It snaps when it lies within a thousandth of the edge
        /// length of the plane (0.005 for an edge of length 5). It snaps when the start vertex sits
        /// on the Z symmetry plane and symmetryCrossing is set. It also snaps when it has crossed
        /// to the side opposite the plane's Z axis. Without an executive, or with symmetry off, the
        /// point is returned unchanged.
        /// </summary>
        public static IwVector3d UpdateEdgeStartPointForSymmetry(IwPolyEdge edge, IwVector3d newPoint, AbstractExecutive executive, bool symmetryCrossing = false)
        {
            IwVector3d projPoint = new IwVector3d();
            if (executive != null && executive.UsingSymmetry)
            {
                IwGeometryUtilities.PointProjectToPlane(newPoint, executive.SymmetryPlane.Origin, executive.SymmetryPlane.ZAxis, ref projPoint);
                if (projPoint.DistanceBetween(newPoint) < (edge.Length() / 1000.0))
                {
                    newPoint = projPoint;
                }
                else if (edge.StartVertex.IsOnSymmetryZPlane && symmetryCrossing)
                {
                    newPoint = projPoint;
                }
                else
                {
                    IwVector3d diffVect = newPoint - projPoint;
                    // A negative dot product with the plane normal means the point is behind the
                    // plane, so it is clamped onto it.
                    if (diffVect.Dot(executive.SymmetryPlane.ZAxis) < 0.0)
                    {
                        newPoint = projPoint;
                    }
                }
            }

            return newPoint;
        }

		public static void ComputeFaceGroupVertexMoves (int groupIndex, IwTGroups<IwPolyFace> faceGroups, IwVertexMovementDescription movementDescription,
															Dictionary<IwPolyEdge, IwVector3d> vertexMovements, AbstractExecutive executive)
		{
			// Computes movements for one face group, keyed by the face edge that starts at each
			// vertex. The steps run in order and later ones read entries made by earlier ones:
			// distance sizing, then a normal push, then an inset, then rotation and scale about
			// the group's centroid.
			IwTArray<IwPolyFace> facesForVertexMovement = new IwTArray<IwPolyFace>();
			faceGroups.GetObjectsInGroup(groupIndex, facesForVertexMovement);

			IwTArray<IwPolyEdge> edgesOfFace = new IwTArray<IwPolyEdge>();
			double actualFirstMovementDistance = movementDescription.FirstMovementDistance;
			double actualSecondMovementDistance = movementDescription.OptionalSecondMovementDistance;

			// A plain transformation moves every face vertex by the given placement and finishes;
			// no distances or normals are needed.
			if (movementDescription.MovementType == IwMovementType.Transformation)
			{
				foreach (IwPolyFace polyFace in facesForVertexMovement)
				{
					polyFace.GetPolyEdges(edgesOfFace);
					foreach (IwPolyEdge edge in edgesOfFace)
					{
						// Edges that already hold a movement, for example from an earlier group,
						// are not overwritten.
						if (!vertexMovements.ContainsKey(edge))
						{
                            IwVector3d newPoint = new IwVector3d();
							movementDescription.Transformation.TransformPoint(edge.StartPoint, ref newPoint);
                            newPoint = UpdateEdgeStartPointForSymmetry(edge, newPoint, executive);
                            IwVector3d newMovement = newPoint - edge.StartPoint;

                            vertexMovements.Add(edge, newMovement);
						}
					}
				}
				return;
			}

			// Converts percentage distances into lengths. With UsePreviousMovements the values
			// stored by an earlier call are reused. Otherwise the reference is the shortest edge
			// among the reference edges and all edges of the selected faces; 25 percent with a
			// shortest edge of 2.0 gives 0.5. Bevel never converts its first distance.
			if (movementDescription.MagnitudeType == IwMagnitudeType.PercentPreserve ||
				movementDescription.MovementType == IwMovementType.Bevel)
			{
                if (movementDescription.UsePreviousMovements)
                {
                    if (movementDescription.MovementType != IwMovementType.Bevel)
                    {
                        actualFirstMovementDistance = movementDescription.PreviousFirstMovement;
                    }
                    actualSecondMovementDistance = movementDescription.PreviousSecondMovement;
                }
                else
                {
                    // need to take the smallest edge length of the selected edges and percentage is absolutely
                    // based on that smallest edge length.
                    if (movementDescription.MovementType == IwMovementType.Thicken || movementDescription.MovementType == IwMovementType.NormalPush)
                    {
					    // Thicken and NormalPush take the faces' own edges as reference; other
					    // types take the boundary of the selection.
					    GetEdgesOfFaces(facesForVertexMovement, edgesOfFace);	// used just selected faces to base percentage
                    }
                    else
                    {
                        GetEdgesSurroundingFaces(facesForVertexMovement, edgesOfFace); // default get the edges surrounding the selected faces
                    }

                    if (edgesOfFace.Size == 0)
                    {
                        // Nothing is added for this group when there are no reference edges.
                        return;     // can't do anything here, need more edges - this situation shouldn't arise
                    }

                    // Starting from a very large value lets the first measured length replace it.
                    double smallestLength = 1.7976931348623158e+307;
                    foreach (IwPolyEdge edge in edgesOfFace)
                    {
                        double dist = edge.Length();
                        if (dist < smallestLength)
                        {
                            smallestLength = dist;
                        }
                    }

                    // The edges of the selected faces themselves are also scanned, so the shortest
                    // edge of any selected face can set the reference too.
                    foreach (IwPolyFace polyFace in facesForVertexMovement)
                    {
                        polyFace.GetPolyEdges(edgesOfFace);
                        foreach (IwPolyEdge edge in edgesOfFace)
                        {
                            double dist = edge.Length();
                            if (dist < smallestLength)
                            {
                                smallestLength = dist;
                            }
                        }
                    }

                    if (movementDescription.MovementType != IwMovementType.Bevel)
                    {
                        // The converted values are stored in the description so that a later call
                        // with UsePreviousMovements gets the same lengths.
                        actualFirstMovementDistance = actualFirstMovementDistance * smallestLength / 100.0;
                        movementDescription.PreviousFirstMovement = actualFirstMovementDistance;
                    }
                    // Bevel reaches this point whatever its magnitude type, so its second distance
                    // is always a percentage of the shortest edge.
                    actualSecondMovementDistance = actualSecondMovementDistance * smallestLength / 100.0;
                    movementDescription.PreviousSecondMovement = actualSecondMovementDistance;
                }
			}

			// Handles the normal-based moves. Face weights are the face area for AreaWeighted and
			// 1 otherwise, and the chosen normal type decides how each vertex's direction is
			// built.
			if (movementDescription.MovementType == IwMovementType.Fattening ||
				movementDescription.MovementType == IwMovementType.Bevel ||
				movementDescription.MovementType == IwMovementType.NormalPush ||
				movementDescription.MovementType == IwMovementType.Thicken)
			{
				Dictionary<IwPolyFace, double> faceToAreaWeightDict = new Dictionary<IwPolyFace, double>();
				foreach (IwPolyFace polyFace in facesForVertexMovement)
				{
					double areaWeight = 1.0;
					if (movementDescription.NormalType == IwNormalComputationType.AreaWeighted)
					{
						areaWeight = ComputeFaceArea(polyFace);
					}
					faceToAreaWeightDict.Add(polyFace, areaWeight);
				}

				IwNormalComputationType normalComputationType = movementDescription.NormalType;

				// we don't do these operations on boundary faces
				if (normalComputationType == IwNormalComputationType.ReferenceSurfaceNormal)
				{
					// ReferenceSurfaceNormal pushes the vertices of faces that carry a
					// BrepConstraintAttribute along the surface normal at their projection. Every
					// edge not handled there is then treated by the area-weighted branch below.
					IwVector3d p = new IwVector3d();
					IwSurface s = null;
					IwVector2d ptrUV = new IwVector2d();
					IwVector3d normal = new IwVector3d();

					// need to move these boundary (m_vStart<> surface) vertices
					foreach (IwPolyFace polyFace in facesForVertexMovement)
					{
						polyFace.GetPolyEdges(edgesOfFace);
						// The attribute is looked up by its numeric id as it stands; faces without
						// it are passed over here.
						BrepConstraintAttribute brepAttr = polyFace.FindAttribute(325) as BrepConstraintAttribute;
						if (brepAttr != null)
						{
							foreach(IwPolyEdge edge in edgesOfFace)
							{
								if (!vertexMovements.ContainsKey(edge))
								{
									// Edges whose start point cannot be projected are left for the
									// area-weighted push below.
									if (!brepAttr.CanProjectPointToGetUV(edge.StartPoint, null, ref p, ref s, ref ptrUV))
									{
										continue;
									}
									// The normal comes from the surface the point projected onto,
									// evaluated at the returned uv parameters.
									s.EvaluateNormal(ptrUV, true, true, ref normal);
									IwVector3d newPoint = edge.StartPoint + actualFirstMovementDistance * normal;
                                    newPoint = UpdateEdgeStartPointForSymmetry(edge, newPoint, executive, movementDescription.SymmetryCrossing);
                                    IwVector3d newMovement = newPoint - edge.StartPoint;
									vertexMovements.Add(edge, newMovement);
								}
							}
						}
					}

					// Only this local value changes; the weight tests further down read
					// movementDescription.NormalType.
					normalComputationType = IwNormalComputationType.AreaWeighted;
				}

				if (normalComputationType == IwNormalComputationType.NonWeighted ||
					normalComputationType == IwNormalComputationType.AreaWeighted)
				{
					// All unmoved vertices of the group share one direction: the sum of face
					// normals, weighted by area when requested. Normals (0,0,1) with areas 1 and 3
					// sum to (0,0,4), which becomes (0,0,d).
					IwVector3d patchVectorMove = new IwVector3d(0.0, 0.0, 0.0);
					foreach (IwPolyFace polyFace in facesForVertexMovement)
					{
						IwVector3d faceNormal = polyFace.ComputeFaceNormal(false, true);
						if (movementDescription.NormalType == IwNormalComputationType.AreaWeighted)
						{
							faceNormal *= faceToAreaWeightDict[polyFace];
						}

						patchVectorMove += faceNormal;
					}

					// When the normals cancel, the near-zero sum is used as it is, without
					// unitizing or scaling.
					if (patchVectorMove.LengthSquared() > 1.0e-24)
					{
						patchVectorMove.Unitize();
						patchVectorMove *= actualFirstMovementDistance;
					}

					foreach (IwPolyFace polyFace in facesForVertexMovement)
					{
						polyFace.GetPolyEdges(edgesOfFace);
						foreach (IwPolyEdge edge in edgesOfFace)
						{
							if (!vertexMovements.ContainsKey(edge))
							{
                                IwVector3d newPoint = edge.StartPoint + patchVectorMove;
                                newPoint = UpdateEdgeStartPointForSymmetry(edge, newPoint, executive, movementDescription.SymmetryCrossing);
                                IwVector3d newMovement = newPoint - edge.StartPoint;
                                vertexMovements.Add(edge, newMovement);
							}
						}
					}
				}

				// For per-vertex normals, the start-vertex normals of all non-wire edges leaving
				// the vertex are summed, then unitized and scaled by the distance.
				// EachVertexSelFaces sums only those whose face is selected.
				if (normalComputationType == IwNormalComputationType.EachVertexAllFaces ||
					normalComputationType == IwNormalComputationType.EachVertexSelFaces)
				{
					IwTArray<IwPolyEdge> existingEdgesAtVertex = new IwTArray<IwPolyEdge>();
					foreach (IwPolyFace polyFace in facesForVertexMovement)
					{
						polyFace.GetPolyEdges(edgesOfFace);
						foreach (IwPolyEdge edge in edgesOfFace)
						{
							if (!vertexMovements.ContainsKey(edge))
							{
								edge.StartVertex.GetStartingPolyEdges(existingEdgesAtVertex);
								IwVector3d vertNormal = new IwVector3d(0.0, 0.0, 0.0);
								foreach (IwPolyEdge e in existingEdgesAtVertex)
								{
									if (!e.IsWire())
									{
										if (normalComputationType != IwNormalComputationType.EachVertexSelFaces
											|| faceToAreaWeightDict.ContainsKey(e.PolyFace))
										{
											// need to compute average normal from other faces
											vertNormal += e.ComputeEdgeStartVertexNormal(true, true);
										}
									}
								}

								// A zero sum stays zero, so such a vertex gets a zero movement
								// entry.
								if (vertNormal.LengthSquared() > 1.0e-24)
								{
									vertNormal.Unitize();
								}
								vertNormal *= actualFirstMovementDistance;

                                IwVector3d newPoint = edge.StartPoint + vertNormal;
                                newPoint = UpdateEdgeStartPointForSymmetry(edge, newPoint, executive, movementDescription.SymmetryCrossing);
                                IwVector3d newMovement = newPoint - edge.StartPoint;
                                vertexMovements.Add(edge, newMovement);
							}
						}
					}
				}
			}

			// Inset, ExtendOutward and Bevel offset each vertex within the surface along the
			// sector's miter vector; ExtendOutward moves the opposite way.
			if (movementDescription.MovementType == IwMovementType.Inset ||
				movementDescription.MovementType == IwMovementType.ExtendOutward || 
                movementDescription.MovementType == IwMovementType.Bevel)
			{
				// This dictionary serves as the set of selected faces for the sector search.
				Dictionary<IwPolyFace, IwPolyFace> selectedFaces = new Dictionary<IwPolyFace, IwPolyFace>();
				foreach (IwPolyFace polyFace in facesForVertexMovement)
				{
					selectedFaces.Add(polyFace, polyFace);
				}

				foreach (IwPolyFace polyFace in facesForVertexMovement)
				{
					polyFace.GetPolyEdges(edgesOfFace);
					foreach (IwPolyEdge edge in edgesOfFace)
					{
						IwVector3d movementVector;
						// A vertex surrounded by selected faces gets a zero vector from this call,
						// so it receives no in-surface offset.
						ComputeInsetVectorForSelectedSector(edge, selectedFaces, movementDescription.EdgeLengthProportionalInsetAngle,
                                                            movementDescription.SymmetryCrossing, out movementVector);
						IwVector3d amount = movementVector * actualFirstMovementDistance;
						if (movementDescription.MovementType == IwMovementType.ExtendOutward)
						{
							amount = -amount;
						}

                        IwVector3d newPoint = new IwVector3d(0.0, 0.0, 0.0);
                        // Bevel adds the second distance along the miter to the normal offset
                        // already stored for this edge by the step above, then replaces that
                        // entry. The edge must already be present, or the indexer throws.
                        if (movementDescription.MovementType == IwMovementType.Bevel)
                        {
                            IwVector3d amountComp = vertexMovements[edge] + movementVector * actualSecondMovementDistance;                         
                            vertexMovements.Remove(edge);
                            newPoint = edge.StartPoint + amountComp;
                        }
                        else
                        {
						    // Inset and ExtendOutward store their entry with Add, so the edge must
						    // not already have one.
						    newPoint = edge.StartPoint + amount;
                        }
                        newPoint = UpdateEdgeStartPointForSymmetry(edge, newPoint, executive, movementDescription.SymmetryCrossing);
                        IwVector3d newMovement = newPoint - edge.StartPoint;
                        vertexMovements.Add(edge, newMovement);					
                    }
				}
			}

			// rotation and scaling need to be readded
			if (movementDescription.RotationAngle != 0.0 || movementDescription.Scale != 1.0)
			{
				// Rotation and scale act after the offsets. They rotate about the summed face
				// normal through the centroid of the group's distinct vertices, scale about that
				// centroid, and then add back each vertex's stored offset.
				Dictionary<IwPolyFace, double> faceToAreaWeightDict = new Dictionary<IwPolyFace, double>();
				foreach (IwPolyFace polyFace in facesForVertexMovement)
				{
					double areaWeight = 1.0;
					if (movementDescription.NormalType == IwNormalComputationType.AreaWeighted)
					{
						areaWeight = ComputeFaceArea(polyFace);
					}
					faceToAreaWeightDict.Add(polyFace, areaWeight);
				}
	 
				IwVector3d patchVectorMove = new IwVector3d(0.0, 0.0, 0.0);
				foreach (IwPolyFace polyFace in facesForVertexMovement)
				{
					IwVector3d faceNormal = polyFace.ComputeFaceNormal(false, true);
					if (movementDescription.NormalType == IwNormalComputationType.AreaWeighted)
					{
						faceNormal *= faceToAreaWeightDict[polyFace];
					}

					patchVectorMove += faceNormal;
				}

				// The centroid counts each shared vertex once.
				IwVector3d origin = ComputeCentroidOfFaces(facesForVertexMovement);

                IwAxis2Placement rotationTransform = new IwAxis2Placement(false);
				patchVectorMove.Unitize();
				rotationTransform.RotateAboutAxisAtPointDegrees(movementDescription.RotationAngle, origin, patchVectorMove);

				foreach (IwPolyFace polyFace in facesForVertexMovement)
				{
					polyFace.GetPolyEdges(edgesOfFace);
					foreach (IwPolyEdge edge in edgesOfFace)
					{
						// Every face edge must already have a stored offset from an earlier step;
						// a missing one makes the indexer throw.
						IwVector3d origVertex = vertexMovements[edge];
						vertexMovements.Remove(edge);

						IwVector3d vertexMovementPoint = new IwVector3d(0.0, 0.0, 0.0);
						// When both are set, the point is scaled about the centroid, the offset is
						// added, and the result is rotated.
						if (movementDescription.Scale != 1.0 && movementDescription.RotationAngle != 0.0)
						{
							IwVector3d scaledDelta = (edge.StartPoint - origin) * movementDescription.Scale;
							IwVector3d scaledLocationMovedToFaceNormalLocation = origin + scaledDelta + origVertex;
							vertexMovementPoint = rotationTransform.TransformPoint(scaledLocationMovedToFaceNormalLocation);
						}
						else if (movementDescription.Scale == 1.0)
						{
							// With rotation only, the original point is rotated and the offset is
							// added afterwards, so the offset itself is not rotated.
							IwVector3d rotatedOrigPoint = rotationTransform.TransformPoint(edge.StartPoint);
							vertexMovementPoint = rotatedOrigPoint + origVertex;
						}
						else
						{
							// With scale only: a centroid at the origin, start (2,0,0), scale 0.5
							// and offset (0,0,1) give (1,0,1), which is a movement of (-1,0,1).
							IwVector3d scaledMovement = (edge.StartPoint - origin) * movementDescription.Scale;
							vertexMovementPoint = origin + scaledMovement + origVertex;
						}

                        // This call passes no symmetryCrossing, so the default false applies.
                        vertexMovementPoint = UpdateEdgeStartPointForSymmetry(edge, vertexMovementPoint, executive);
                        IwVector3d newMovement = vertexMovementPoint - edge.StartPoint;
                        vertexMovements.Add(edge, newMovement);
					}
				}
			}
		}

		// note we have to extrapolate start and end tangents, that's why computed p/b start and end points here.
		public static void ComputeInterpolationTangents (IwVector3d startPoint, IwVector3d midPoint, IwVector3d endPoint,
														out IwVector3d startTangent, out IwVector3d midTangent, out IwVector3d endTangent)
		{
			// The middle tangent sums each chord divided by its squared length, which is the unit
			// chord weighted by inverse length, so the shorter side dominates. A point that
			// coincides with the middle one makes a divisor zero.
			IwVector3d midVector1 = midPoint - startPoint;
			double midVectorDistSqr1 = midVector1.LengthSquared();

			IwVector3d midVector2 = endPoint - midPoint;
			double midVectorDistSqr2 = midVector2.LengthSquared();

			midTangent = midVector1 / midVectorDistSqr1 + midVector2 / midVectorDistSqr2;
			midTangent.Unitize();

			// The end tangents mirror the middle tangent across each chord: a 180 degree turn
			// about the chord keeps the part along it and flips the rest. For points (0,0,0),
			// (1,1,0) and (2,0,0) the middle tangent is (1,0,0), the start tangent (0,1,0) and the
			// end tangent (0,-1,0).
			IwAxis2Placement rotateMidPlacement = new IwAxis2Placement(false);
			midVector1.Unitize();
			rotateMidPlacement.RotateAboutAxisAtPointDegrees(180.0, midPoint, midVector1);
			startTangent = rotateMidPlacement.TransformVector(midTangent);

			IwAxis2Placement rotateEndPlacement = new IwAxis2Placement(false);
			midVector2.Unitize();
			rotateEndPlacement.RotateAboutAxisAtPointDegrees(180.0, midPoint, midVector2);
			endTangent = rotateEndPlacement.TransformVector(midTangent);
		}

		// Create a variational curve through the points of the poly edges
		public static IwCurve CreateVBCurve (IwTArray<IwPolyEdge> polyEdges, IwTArray<IwVector3d> optPoints, IwTArray<IwVector3d> optTangents,
												IwTArray<double> knots, double geometryTolerance)
		{
			// Without explicit points, the curve passes through the start of each edge and the end
			// of the last one, so n chained edges give n+1 points and need n+1 knots.
			IwTArray<IwVector3d> vbPoints = optPoints;
			if (vbPoints == null)
			{
				vbPoints = new IwTArray<IwVector3d>();
				foreach (IwPolyEdge edge in polyEdges)
				{
					vbPoints.Add(edge.StartPoint);
				}
				vbPoints.Add(polyEdges.LastElement.EndPoint);
			}

			// mod for moving curvature vertices
			int numConstraints = vbPoints.Size + (int)Math.Ceiling((vbPoints.Size / 2.0));
			// The constraint count used is twice the point count, for example 10 for 5 points.
			numConstraints = vbPoints.Size * 2;
			bool wrapsAround = false;

			// for vertex and point constraints, need parameter values
			IwTArray<IwVector3d> tangentVectors = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> p1 = new IwTArray<IwVector3d>(vbPoints);
			IwTArray<IwVector3d> p1tangents = null;
			if (optTangents != null)
			{
				p1tangents = new IwTArray<IwVector3d>(optTangents);
			}

			IwTArray<IwVector3d> translatedConstraintPoints = new IwTArray<IwVector3d>();
			IwTArray<double> constraintTs = new IwTArray<double>();	// ts passed in follow curvature numbering (-1, 0, 1, 2), this is translated to (0, 1, 2, 3) range.

			// Working copies: p1, translatedKnots and p1tangents lose the entries that become
			// point-tangent constraints, and what remains becomes plain point constraints.
			IwTArray<double> translatedKnots = new IwTArray<double>(knots);
			IwVector3d firstTangent = new IwVector3d();

            // Join the two ends of the group if they will meet up (also compute a point on the line).
            if (vbPoints[0].DistanceBetween(vbPoints.LastElement) < geometryTolerance)
            {
                // A chain whose ends meet within tolerance is treated as closed when its first
                // vertex is valence 4 or its first edge is lamina. It is not, though, when the
                // last edge directly adjoins the first at the seam, either as its CW neighbour or
                // through the radials.
                if (polyEdges != null)
                {
                    if (IsValence4Vertex(polyEdges[0].StartVertex) || polyEdges[0].IsLamina())
                    {
                        wrapsAround = true;

                        // if only two edges the tangent wouldn't be set twice, so add a extra for beginning, end and middle, should compute more wisely.
                        if (polyEdges[0].CWPolyEdge == polyEdges.LastElement)
                        {
                            wrapsAround = false;
                        }
                        IwPolyEdge radialEdge = polyEdges[0].Radial;
                        if (radialEdge != null && radialEdge.CWPolyEdge.Radial == polyEdges.LastElement)
                        {
                            wrapsAround = false;
                        }

                        if (wrapsAround)
                        {
                            // A closed curve needs at least six points; with fewer it returns
                            // null, which ComputeCurvaturePointOnEdge and DrawValence4Curves check
                            // for.
                            if (vbPoints.Size < 6)
                            {
                                return null;
                            }

                            constraintTs.Add(0.0);
                            constraintTs.Add(1.0);
                            constraintTs.Add(2.0);
                            constraintTs.Add(3.0);
                            constraintTs.Add(4.0);

                            // The seam tangent comes from a small open fit through the two points
                            // before the seam, the seam itself and two points after it, at
                            // parameters 0 to 4, evaluated at 2. With 8 points, where the last
                            // repeats the first, it uses indices 5, 6, 0, 1, 2. polyEdges is null
                            // in that call, so it cannot recurse further.
                            translatedConstraintPoints.Add(vbPoints[vbPoints.Size - 3]);
                            translatedConstraintPoints.Add(vbPoints[vbPoints.Size - 2]);
                            translatedConstraintPoints.Add(vbPoints[0]);
                            translatedConstraintPoints.Add(vbPoints[1]);
                            translatedConstraintPoints.Add(vbPoints[2]);

                            IwVector3d firstForNope = new IwVector3d();
                            CreateVBCurve(null, translatedConstraintPoints, optTangents, constraintTs, geometryTolerance).Evaluate1st(2.0, true, ref firstForNope, ref firstTangent);
                        }
                    }
                }
            }

			// The parameter interval runs from the first to the last knot, for example -1 to 2 in
			// the four-point case.
			IwExtent1d newInterval = new IwExtent1d(knots.FirstElement, knots.LastElement);
			IwVariationalCurve varCurve = new IwVariationalCurve(numConstraints, newInterval, false);
			varCurve.CalculateKMatrix();

			if (wrapsAround)
			{
				translatedConstraintPoints.ReSet();
				constraintTs.ReSet();

				// A closed curve pins the seam point at both ends with the same tangent, and the
				// first and last points and knots are removed from the plain point constraints.
				translatedConstraintPoints.Add(vbPoints[0]);
				translatedConstraintPoints.Add(vbPoints[0]);

				p1.RemoveLast();
				p1.RemoveAt(0);

				constraintTs.Add(knots[0]);
				constraintTs.Add(knots.LastElement);
				translatedKnots.RemoveLast();
				translatedKnots.RemoveAt(0);

				tangentVectors.Add(firstTangent);
				tangentVectors.Add(firstTangent);

				if (p1tangents != null && p1tangents.Size > 0)
				{
					p1tangents.RemoveLast();
					p1tangents.RemoveAt(0);
				}

				varCurve.AddPointTangentConstraints(translatedConstraintPoints, tangentVectors, constraintTs);
			}
			else
			{
				if (polyEdges != null)
				{
					translatedConstraintPoints.ReSet();
					constraintTs.ReSet();
					// An open curve gets end tangents along its end edges, projected into the
					// tangent plane of the vertex's average normal. An end whose normal is
					// degenerate keeps a plain point constraint instead.
					if (polyEdges[0] != null)
					{
						bool includeFaces = true;
						IwVector3d edgeVect = polyEdges[0].CCWVector;
						IwVector3d vertexNormal = polyEdges[0].StartVertex.ComputeAverageNormal(includeFaces);
						if (vertexNormal.LengthSquared() > 1.0e-24)
						{
							vertexNormal.Unitize();
							IwVector3d projVect = new IwVector3d();
							IwGeometryUtilities.VectorProjectToPlane(edgeVect, vertexNormal, ref projVect);
							translatedConstraintPoints.Add(vbPoints[0]);
							p1.RemoveAt(0);
							tangentVectors.Add(projVect);
							constraintTs.Add(translatedKnots[0]);
							translatedKnots.RemoveAt(0);
							if (p1tangents != null && p1tangents.Size > 0)
							{
								p1tangents.RemoveAt(0);
							}
						}

						edgeVect = polyEdges.LastElement.CCWVector;
						// The CCW neighbour of the last edge starts where that edge ends, so this
						// is the normal at the final vertex.
						vertexNormal = polyEdges.LastElement.CCWPolyEdge.StartVertex.ComputeAverageNormal(includeFaces);
						if (vertexNormal.LengthSquared() > 1.0e-24)
						{
							vertexNormal.Unitize();
							IwVector3d projVect = new IwVector3d();
							IwGeometryUtilities.VectorProjectToPlane(edgeVect, vertexNormal, ref projVect);
							translatedConstraintPoints.Add(vbPoints.LastElement);
							p1.RemoveLast();
							tangentVectors.Add(projVect);
							constraintTs.Add(translatedKnots.LastElement);
							translatedKnots.RemoveLast();
							if (p1tangents != null && p1tangents.Size > 0)
							{
								p1tangents.RemoveLast();
							}
						}

						if (translatedConstraintPoints.Size > 0)
						{
							varCurve.AddPointTangentConstraints(translatedConstraintPoints, tangentVectors, constraintTs);
						}
					}
				}
			}

			// The remaining interior points are fixed at their knots without tangents.
			varCurve.AddPointConstraints(translatedKnots, p1);

			IwCurve returnCurve = varCurve.CreateVariationalCurve();
			varCurve.Dispose();
			if (wrapsAround)
			{
				// Both ends are set to the seam point so that the closed curve meets exactly.
				returnCurve.EditEndPoint(translatedConstraintPoints[0], true);
				returnCurve.EditEndPoint(translatedConstraintPoints[0], false);
			}

			// Without requested tangents the first fit is the result.
			if (optTangents == null || optTangents.Size == 0)
			{
				return returnCurve;
			}

            // Do a second fit to try and satisfy the required tangents which didn't take the first time.
			IwVector3d unusedPtRef = new IwVector3d();
			IwVector3d currentRealignedTangent = new IwVector3d();
			// For the second fit, each requested tangent keeps its direction but takes the
			// derivative length of the first curve at the same knot. optTangents is overwritten in
			// the caller's array and must have an entry for every knot.
			for (int i = 0; i < knots.Size; i++)
			{
				returnCurve.Evaluate1st(knots[i], true, ref unusedPtRef, ref currentRealignedTangent);
				double curLength = currentRealignedTangent.Length();
				IwVector3d unitedTangent = optTangents[i];
				unitedTangent.Unitize();
				optTangents[i] = unitedTangent * curLength;
			}
 
			returnCurve.Dispose();
			IwVariationalCurve varCurve2 = new IwVariationalCurve(numConstraints, newInterval, false);
			varCurve2.CalculateKMatrix();

            // The refit constrains every point with its rescaled tangent at its own knot.
            varCurve2.AddPointTangentConstraints(vbPoints, optTangents, knots);

            returnCurve = varCurve2.CreateVariationalCurve();
            varCurve2.Dispose();

            return returnCurve;
        }

		/// <summary>
		/// Identify the set of polyfaces which are adjacent to any given vertex.
		/// </summary>
		public static void GetFacesAdjacentToVertices(IwTArray<IwPolyVertex> vertices, IwTArray<IwPolyFace> adjacentFaces)
		{
			// Appends to adjacentFaces without clearing it, skipping faces already present.
			IwTArray<IwPolyFace> facesAdjacent = new IwTArray<IwPolyFace>();
			foreach(IwPolyVertex vertex in vertices)
			{
				vertex.GetPolyFaces(facesAdjacent);
				foreach (IwPolyFace face in facesAdjacent)
				{
					adjacentFaces.AddUnique(face);
				}
			}
		}

		/// <summary>
		/// Determine if a vertex is of valence 4.
		/// </summary>
		public static bool IsValence4Vertex(IwPolyVertex vertex)
		{
			// Valence 4 means exactly four edges leave the vertex and each of them is manifold, so
			// a boundary vertex with four edges fails.
			IwTArray<IwPolyEdge> existingEdgesAtVertex = new IwTArray<IwPolyEdge>();
			vertex.GetStartingPolyEdges(existingEdgesAtVertex);
			if (existingEdgesAtVertex.Size != 4)
			{
				return false;
			}

			foreach (IwPolyEdge e in existingEdgesAtVertex)
			{
				if (!e.IsManifold())
				{
					return false;
				}
			}

			return true;
		}

        /// <summary>
        /// Walks an edge loop straight through valence-4 vertices in both directions from the start
        /// edge. The before list runs outward from the start vertex, each edge ending where the
        /// previous one began; the after list runs outward from the end vertex. Each side stops at
        /// a vertex of another valence, at its edge cap, or on meeting an edge it already
        /// collected.
        /// </summary>
        public static void GetValence4EdgeLoop(IwPolyBrep polyBrep, IwPolyEdge startingEdge, IwTArray<IwPolyEdge> edgesBeforeStartEdge,
															IwTArray<IwPolyEdge> edgesAfterStartEdge, int maxBeforeEdges = 1000000,
															int maxAfterEdges = 1000000, bool ignoreClosedLoop = false)
		{
			Dictionary<IwPolyEdge, IwPolyEdge> previousEdges = new Dictionary<IwPolyEdge, IwPolyEdge>();

			// Initial vars
			edgesBeforeStartEdge.ReSet();
			edgesAfterStartEdge.ReSet();
			// The start edge is marked as visited, so a closed loop stops when it comes back
			// round.
			previousEdges.Add(startingEdge, startingEdge);

			IwPolyEdge currentEdgeBefore = startingEdge;
			bool hitEndBef = false;
			while (!hitEndBef)
			{
				if (edgesBeforeStartEdge.Size >= maxBeforeEdges)
				{
					break;
				}
				
				// On a lamina edge the walk steps to the edge of the neighbouring face that ends
				// at the same vertex, and continues only if that edge is also lamina.
				if (currentEdgeBefore.IsLamina())	// we choose the CWPolyEdge so we are NEVER on a lamina edge
				{
					IwPolyEdge radialEdge = currentEdgeBefore.CWPolyEdge.Radial;
					if (radialEdge == null)
					{
						break;
					}

					IwPolyEdge newCurrentEdgeBef = radialEdge.CWPolyEdge;
					if (!newCurrentEdgeBef.IsLamina() || previousEdges.ContainsKey(newCurrentEdgeBef))
					{
						break;
					}

					edgesBeforeStartEdge.Add(newCurrentEdgeBef);
					previousEdges.Add(newCurrentEdgeBef, newCurrentEdgeBef);
					currentEdgeBefore = newCurrentEdgeBef;
				}
				else if (IsValence4Vertex(currentEdgeBefore.StartVertex))
				{
					// At a valence-4 vertex, going to the CW neighbour, then its radial, then that
					// radial's CW neighbour crosses to the edge straight opposite, which ends at
					// the same vertex.
					IwPolyEdge newCurrentEdgeBef = currentEdgeBefore.CWPolyEdge.Radial.CWPolyEdge;
					if (previousEdges.ContainsKey(newCurrentEdgeBef))
					{
						break;
					}
					edgesBeforeStartEdge.Add(newCurrentEdgeBef);
					previousEdges.Add(newCurrentEdgeBef, newCurrentEdgeBef);
					currentEdgeBefore = newCurrentEdgeBef;
				}
				else
				{
					hitEndBef = true;
				}
			}

			// Forgetting the visited edges lets the after walk collect edges that the before walk
			// already took on a short closed loop, so both sides fill up to their caps.
			if (ignoreClosedLoop)
			{
				previousEdges.Clear();
			}

			IwPolyEdge currentEdgeAfter = startingEdge;
			bool hitEndAft = false;
			while (!hitEndAft)
			{
				if (edgesAfterStartEdge.Size >= maxAfterEdges)
				{
					break;
				}

				if (currentEdgeAfter.IsLamina())		// we choose the CCWPolyEdge so we are NEVER on a lamina edge.
				{
					IwPolyEdge radialEdge = currentEdgeAfter.CCWPolyEdge.Radial;
					if (radialEdge == null)
					{
						break;
					}

					IwPolyEdge newCurrentEdgeAft = radialEdge.CCWPolyEdge;
					if (!newCurrentEdgeAft.IsLamina() || previousEdges.ContainsKey(newCurrentEdgeAft))
					{
						break;
					}
					edgesAfterStartEdge.Add(newCurrentEdgeAft);
					previousEdges.Add(newCurrentEdgeAft, newCurrentEdgeAft);
					currentEdgeAfter = newCurrentEdgeAft;
				}
				else if (IsValence4Vertex(currentEdgeAfter.EndVertex))
				{
					// This mirrors the before step: CCW, radial and CCW again reach the opposite
					// edge leaving the end vertex.
					IwPolyEdge newCurrentEdgeAft = currentEdgeAfter.CCWPolyEdge.Radial.CCWPolyEdge;
					if (previousEdges.ContainsKey(newCurrentEdgeAft))
					{
						break;
					}
					edgesAfterStartEdge.Add(newCurrentEdgeAft);
					previousEdges.Add(newCurrentEdgeAft, newCurrentEdgeAft);
					currentEdgeAfter = newCurrentEdgeAft;
				}
				else
				{
					hitEndAft = true;
				}
			}
		}

		/// <summary>
		/// Walks along a chain of lamina edges from the start edge in both directions. A walk stops
		/// at a vertex whose on-symmetry-plane state differs from the start edge's, at a corner
		/// when stopAtLaminaCorner is set, when no further lamina edge meets the vertex, or when an
		/// edge repeats.
		/// </summary>
		public static void GetLaminaEdgeLoop (IwPolyBrep polyBrep, IwPolyEdge startingEdge, IwTArray<IwPolyEdge> edgesBeforeStartEdge,
												IwTArray<IwPolyEdge> edgesAfterStartEdge, bool stopAtLaminaCorner,
												int maxBeforeEdges = 1000000, int maxAfterEdges = 1000000)
		{
			HashSet<IwPolyEdge> previousEdges = new HashSet<IwPolyEdge>();

			// Initial vars
			edgesBeforeStartEdge.ReSet();
			edgesAfterStartEdge.ReSet();
			previousEdges.Add(startingEdge);

			IwTArray<IwPolyEdge> polyEdgesAtVert = new IwTArray<IwPolyEdge>();

			IwPolyEdge currentEdgeBefore = startingEdge;
			bool startVertIsOnAnySymmetryPlaneBefore = false;
			// The start edge counts as lying on a symmetry plane only if both of its ends lie on
			// the same one of the X, Y or Z planes.
			if (startingEdge.StartVertex.IsOnSymmetryXPlane && startingEdge.EndVertex.IsOnSymmetryXPlane)
			{
				startVertIsOnAnySymmetryPlaneBefore = true;
			}
			else if (startingEdge.StartVertex.IsOnSymmetryYPlane && startingEdge.EndVertex.IsOnSymmetryYPlane)
			{
				startVertIsOnAnySymmetryPlaneBefore = true;
			}
			else if (startingEdge.StartVertex.IsOnSymmetryZPlane && startingEdge.EndVertex.IsOnSymmetryZPlane)
			{
				startVertIsOnAnySymmetryPlaneBefore = true;
			}

			bool hitEndBef = false;
			while (!hitEndBef)
			{
				if (edgesBeforeStartEdge.Size >= maxBeforeEdges)
				{
					break;
				}

				if (currentEdgeBefore.IsLamina())
				{
					IwPolyVertex possibleSymmetricPoint = currentEdgeBefore.StartVertex;
					bool symmetricPointIsOnAnySymmetryPlane = possibleSymmetricPoint.IsOnAnySymmetryPlane;

					// A chain lying in a symmetry plane ends where it leaves the plane, and a
					// chain off the plane ends at the first vertex that lies on one. A start edge
					// that touches a plane at one end only therefore stops at once on that side.
					if ((startVertIsOnAnySymmetryPlaneBefore && !symmetricPointIsOnAnySymmetryPlane) ||
						(symmetricPointIsOnAnySymmetryPlane && !startVertIsOnAnySymmetryPlaneBefore))
					{
						break;
					}

					possibleSymmetricPoint.GetPolyEdges(polyEdgesAtVert);
					if (stopAtLaminaCorner)
					{
						// A corner is a vertex with at most four edges, none of them manifold and
						// exactly two of them lamina.
						if (polyEdgesAtVert.Size <= 4)
						{
							int manifoldEdges = 0;
							int laminaEdges = 0;
							foreach (IwPolyEdge compEdge in polyEdgesAtVert)
							{
								if (compEdge.IsManifold())
								{
									manifoldEdges++;
								}
								if (compEdge.IsLamina())
								{
									laminaEdges++;
								}
							}

							if (manifoldEdges == 0 && laminaEdges == 2)
							{
								break;
							}
						}
					}

					// The next edge is a lamina edge, other than the current one, that ends at
					// this vertex; the first one found is taken.
					IwPolyEdge edgeToProcess = null;
					foreach (IwPolyEdge compEdge in polyEdgesAtVert)
					{
						if (compEdge.IsLamina() && compEdge != currentEdgeBefore && compEdge.EndVertex == possibleSymmetricPoint)
						{
							edgeToProcess = compEdge;
							break;
						}
					}

					if (edgeToProcess != null)
					{
						if (previousEdges.Contains(edgeToProcess))
						{
							hitEndBef = true;
							break;
						}

						edgesBeforeStartEdge.Add(edgeToProcess);
						previousEdges.Add(edgeToProcess);
						currentEdgeBefore = edgeToProcess;
					}
					else
					{
						hitEndBef = true;
					}
				}
				else
				{
					hitEndBef = true;
				}
			}

			IwPolyEdge currentEdgeAfter = startingEdge;
			bool hitEndAft = false;
			while (!hitEndAft)
			{
				if (edgesAfterStartEdge.Size >= maxAfterEdges)
				{
					break;
				}

				if (currentEdgeAfter.IsLamina())
				{
					IwPolyVertex possibleSymmetricPoint = currentEdgeAfter.EndVertex;
					bool symmetricPointIsOnAnySymmetryPlane = possibleSymmetricPoint.IsOnAnySymmetryPlane;

					if ((startVertIsOnAnySymmetryPlaneBefore && !symmetricPointIsOnAnySymmetryPlane) ||
						(symmetricPointIsOnAnySymmetryPlane && !startVertIsOnAnySymmetryPlaneBefore))
					{
						break;
					}

					possibleSymmetricPoint.GetPolyEdges(polyEdgesAtVert);
					// if stopAtLaminaCorner is true, we do not want to continue if we are on a corner
					if (stopAtLaminaCorner && polyEdgesAtVert.Size <= 4)
					{
						int manifoldEdges = 0;
						int laminaEdges = 0;
						foreach (IwPolyEdge compEdge in polyEdgesAtVert)
						{
							if (compEdge.IsManifold())
							{
								manifoldEdges++;
							}
							if (compEdge.IsLamina())
							{
								laminaEdges++;
							}
						}

						if (manifoldEdges == 0 && laminaEdges == 2)
						{
							break;
						}
					}

					IwPolyEdge edgeToProcess = null;
					foreach (IwPolyEdge compEdge in polyEdgesAtVert)
					{
						// This mirrors the before step: the next edge is the one that starts at
						// the current end vertex.
						if (compEdge.IsLamina() && compEdge != currentEdgeAfter && compEdge.StartVertex == possibleSymmetricPoint)
						{
							edgeToProcess = compEdge;
							break;
						}
					}

					if (edgeToProcess == null)
					{
						break;
					}

					if (previousEdges.Contains(edgeToProcess))
					{
						break;
					}

					edgesAfterStartEdge.Add(edgeToProcess);
					previousEdges.Add(edgeToProcess);
					currentEdgeAfter = edgeToProcess;
				}
				else
				{
					hitEndAft = true;
				}
			}
		}

		/// <summary>
		/// Returns one ordered loop through the start edge: the before edges reversed, then the
		/// start edge, then the after edges, so consecutive edges meet head to tail. Before [b1,
		/// b2] and after [a1] give [b2, b1, start, a1]. A wire start edge is swapped for its radial
		/// first, and both walks use their default caps.
		/// </summary>
		public static void GetEdgeLoop(IwPolyBrep polyBrep, IwPolyEdge startingEdge, IwTArray<IwPolyEdge> loopOfEdges, bool stopAtLaminaCorner)
		{
			IwTArray<IwPolyEdge> edgesBefore = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> edgesAfter = new IwTArray<IwPolyEdge>();
			if (startingEdge.IsWire())
			{
				startingEdge = startingEdge.Radial;
			}
			if (startingEdge.IsLamina())
			{
				GetLaminaEdgeLoop(polyBrep, startingEdge, edgesBefore, edgesAfter, stopAtLaminaCorner);
			}
			else
			{
				GetValence4EdgeLoop(polyBrep, startingEdge, edgesBefore, edgesAfter);
			}


			edgesBefore.ReverseArray();
			loopOfEdges.ReSet();
			loopOfEdges.Append(edgesBefore);
			loopOfEdges.Add(startingEdge);
			loopOfEdges.Append(edgesAfter);
		}

		/// <summary>
		/// A null face returns false; otherwise the face counts as a quad when it has exactly four
		/// edges.
		/// </summary>
		public static bool IsQuadPolyFace(IwPolyFace polyFace)
		{
			if (polyFace == null)
			{
				return false;
			}

			IwTArray<IwPolyEdge> edgesOfFace = new IwTArray<IwPolyEdge>();
			polyFace.GetPolyEdges(edgesOfFace);
			if (edgesOfFace.Size == 4)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Walks a strip of quads from the start edge. Each quad contributes the entering edge and
		/// the edge opposite it, two CCW steps on, and the walk crosses the opposite edge's radial
		/// into the next face. It stops at a non-quad face, a missing face or radial, or an edge
		/// already traversed. traversedEdges is shared with the caller, so a second walk does not
		/// repeat the first.
		/// </summary>
		public static void GetQuadRingAbove(IwPolyEdge startingEdge, IwTArray<IwPolyEdge> ringAbove, Dictionary<IwPolyEdge, IwPolyEdge> traversedEdges)
		{
			ringAbove.ReSet();
			IwPolyEdge nextEdge = startingEdge;
			IwPolyFace face = null;

			if (nextEdge == null)
			{
				return;
			}

			bool goAround = false;
			while (!goAround)
			{
				face = nextEdge.PolyFace;
				if (face == null)
				{
					return;
				}
				if (IsQuadPolyFace(nextEdge.PolyFace))
				{
					if (!traversedEdges.ContainsKey(nextEdge))
					{
						ringAbove.Add(nextEdge);
						traversedEdges.Add(nextEdge, nextEdge);

						nextEdge = nextEdge.CCWPolyEdge.CCWPolyEdge;
						ringAbove.Add(nextEdge);
						traversedEdges.Add(nextEdge, nextEdge);
						if (nextEdge.Radial == null)
						{
							return;
						}
						// The radial of the opposite edge is the entering edge of the next quad.
						nextEdge = nextEdge.Radial;
					}
					else
					{
						return;
					}
				}
				else
				{
					return;
				}
			}
		}

		/// <summary>
		/// Picks the edge of a quad nearest the reference point and collects the faces of the quad
		/// strip through it, leaving out the start face. The first list gets the faces reached by
		/// leaving the start face across the edge opposite the nearest one. The second list gets
		/// the faces reached by crossing the nearest edge itself. A start face that is not a quad
		/// leaves both lists empty.
		/// </summary>
		public static void GetQuadFaceRing(IwPolyFace startFace, IwVector3d referencePointOnFace, IwTArray<IwPolyFace> facesNearPoint,
                                            IwTArray<IwPolyFace> facesOppositePoint)
		{
			// Initial variables
			facesNearPoint.ReSet();
			facesOppositePoint.ReSet();
			// The hash arrays are built over the output arrays and receive the AddUnique calls
			// below.
			IwHashArray<IwPolyFace> faceNearHashArray = new IwHashArray<IwPolyFace>(facesNearPoint, 20);
			IwHashArray<IwPolyFace> faceOppositeHashArray = new IwHashArray<IwPolyFace>(facesOppositePoint, 20);
			IwTArray<IwPolyEdge> edgesOfFace = new IwTArray<IwPolyEdge>();

			// Get edges of face
			startFace.GetPolyEdges(edgesOfFace);
			if (edgesOfFace.Size != 4)
			{
				return;
			}

			// Find the edge to compute quad ring from
			IwPolyEdge edgeOfQuad = null;
			// The starting distance is a very large value, so the first edge always becomes the
			// candidate.
			double dist = 1.7976931348623158e+307;
			foreach (IwPolyEdge edge in edgesOfFace)
			{
				double distOfPointToEdge;
				double distOfEdgeToPoint;
				IwGeometryUtilities.SegmentPointDistance(edge.StartPoint, edge.EndPoint, referencePointOnFace, out distOfPointToEdge, out distOfEdgeToPoint);
				if (distOfPointToEdge < dist)
				{
					dist = distOfPointToEdge;
					edgeOfQuad = edge;
				}
			}

			IwTArray<IwPolyEdge> edgesNearPoint = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> edgesOppositePoint = new IwTArray<IwPolyEdge>();
			GetQuadEdgeRing(edgeOfQuad, edgesNearPoint, edgesOppositePoint);

			foreach (IwPolyEdge edge in edgesNearPoint)
			{
				if (edge.PolyFace != startFace)
				{
					faceNearHashArray.AddUnique(edge.PolyFace);
				}
			}

			foreach (IwPolyEdge edge in edgesOppositePoint)
			{
				if (edge.PolyFace != startFace)
				{
					faceOppositeHashArray.AddUnique(edge.PolyFace);
				}
			}
		}

		/// <summary>
		/// Walks the strip both ways, first from the edge itself and then from its radial. On a
		/// closed strip the first walk already marks the radial, so the second list stays empty.
		/// </summary>
		public static void GetQuadEdgeRing(IwPolyEdge startingEdge, IwTArray<IwPolyEdge> ringOfEdgesAbove, IwTArray<IwPolyEdge> ringOfEdgesBelow)
		{
			ringOfEdgesBelow.ReSet();
			ringOfEdgesAbove.ReSet();

			Dictionary<IwPolyEdge, IwPolyEdge> traversedEdges = new Dictionary<IwPolyEdge, IwPolyEdge>();
			GetQuadRingAbove(startingEdge, ringOfEdgesAbove, traversedEdges);
			GetQuadRingAbove(startingEdge.Radial, ringOfEdgesBelow, traversedEdges);
		}

		// gets faces of a brep whom have same material ID to apply face transform to all
		public static IwTArray<IwPolyFace> GetFacesInSameMaterialGroup (IwPolyFace origFace)
		{
			IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
			// Returns every face of the same brep whose MaterialID matches, origFace included.
			IwTArray<IwPolyFace> polyFaces = origFace.PolyBrep.GetPolyFaces();
			foreach(IwPolyFace polyFace in polyFaces)
			{
				if(polyFace.MaterialID == origFace.MaterialID)
				{
					faces.Add(polyFace);
				}
			}
			return faces;
		}

		/// <summary>
		/// Given a group index get the edges of the faces of the group which are NOT adjacent to a
		/// face in the group.
		/// </summary>
		public static void GetEdgesSurroundingFaceGroup(int groupIndex, IwTGroups<IwPolyFace> faceGroups, IwTArray<IwPolyEdge> surroundingEdges)
		{
			// Delegates to GetEdgesSurroundingFaces, which clears the output again.
			surroundingEdges.ReSet();
			IwTArray<IwPolyFace> facesInGroup = new IwTArray<IwPolyFace>();
			faceGroups.GetObjectsInGroup(groupIndex, facesInGroup);
			GetEdgesSurroundingFaces(facesInGroup, surroundingEdges);
		}

		/// <summary>
		/// Given a array of edges compute the faces which surround the edges.
		/// </summary>
		public static void GetFacesSurroundingEdges(IwTArray<IwPolyEdge> edges, IwTArray<IwPolyFace> surroundingFaces)
		{
			// Collects the distinct faces of all radial edges of each input edge, in the order
			// first met; radials without a face add nothing.
			surroundingFaces.ReSet();
			Dictionary<IwPolyFace, IwPolyFace> processedFaces = new Dictionary<IwPolyFace, IwPolyFace>();
			IwTArray<IwPolyEdge> radialEdges = new IwTArray<IwPolyEdge>();
			foreach(IwPolyEdge edge in edges)
			{
				edge.GetAllRadials(radialEdges);
				foreach (IwPolyEdge radial in radialEdges)
				{
					IwPolyFace face = radial.PolyFace;
					if (face != null && !processedFaces.ContainsKey(face))
					{
						processedFaces.Add(face, face);
						surroundingFaces.Add(face);
					}
				}
			}
		}

		/// <summary>
		/// Given a array of polygon faces get all the edges which connect them.
		/// </summary>
		public static void GetEdgesBetweenFaces (IwTArray<IwPolyFace> faces, IwTArray<IwPolyEdge> edgesBetween)
		{
			// Returns both half-edges of every edge whose two sides are both in the set; boundary
			// edges and edges to outside faces are left out.
			edgesBetween.ReSet();
			HashSet<IwPolyFace> facesHash = new HashSet<IwPolyFace>();
			foreach(IwPolyFace face in faces)
			{
				facesHash.Add(face);
			}

			IwTArray<IwPolyEdge> edgesOnFace = new IwTArray<IwPolyEdge>();
			foreach(IwPolyFace face in faces)
			{
				face.GetPolyEdges(edgesOnFace);
				foreach(IwPolyEdge edge in edgesOnFace)
				{
					IwPolyEdge radial = edge.Radial;
					if(radial != null)
					{
						IwPolyFace facedAtEdge = radial.PolyFace;
						if(facedAtEdge != null && facesHash.Contains(facedAtEdge))
						{
							edgesBetween.AddUnique(edge);
							edgesBetween.AddUnique(edge.Radial);
						}
					}
				}
			}
		}

		/// <summary>
		/// Given an array of polygon faces get all the edges of those faces ignoring duplicates.
		/// </summary>
		public static void GetEdgesOfFaces (IwTArray<IwPolyFace> faces, IwTArray<IwPolyEdge> edgesOfFaces)
		{
			// Returns the distinct half-edges of the faces in face order, skipping null faces and
			// null edges.
			edgesOfFaces.ReSet();
			HashSet<IwPolyEdge> edgesInList = new HashSet<IwPolyEdge>();

			IwTArray<IwPolyEdge> edgesOnFace = new IwTArray<IwPolyEdge>();
			foreach(IwPolyFace face in faces)
			{
				if (face != null)
				{
					face.GetPolyEdges(edgesOnFace);
					foreach(IwPolyEdge edge in edgesOnFace)
					{
						if (edge != null && !edgesInList.Contains(edge))
						{
							edgesOfFaces.Add(edge);
							edgesInList.Add(edge);
						}
					}
				}
			}
		}

		/// <summary>
		/// Given a set of polygon faces compute the edges which sit between the polygon faces and faces which are not in the
		/// set of polygon faces.
		/// </summary>
		public static void GetEdgesSurroundingFaces(IwTArray<IwPolyFace> faces, IwTArray<IwPolyEdge> surroundingEdges)
		{
			// Finds every half-edge of the faces whose other side is missing or outside the set,
			// then orders those edges into head-to-tail chains. The faces must be distinct, since
			// a repeated face makes Dictionary.Add throw.
			surroundingEdges.ReSet();
			IwTArray<IwPolyEdge> edgesOfFaces = new IwTArray<IwPolyEdge>();
			Dictionary<IwPolyFace, IwPolyFace> hashOfFaces = new Dictionary<IwPolyFace, IwPolyFace>();
			foreach (IwPolyFace face in faces)
			{
				if (face != null)
				{
					hashOfFaces.Add(face, face);
				}
			}

			// compute all edges of faces
			IwTArray<IwPolyEdge> edgesOnFace = new IwTArray<IwPolyEdge>();
			foreach (IwPolyFace face in faces)
			{
				if (face != null)
				{
					face.GetPolyEdges(edgesOnFace);
					foreach (IwPolyEdge edge in edgesOnFace)
					{
						IwPolyEdge radial = edge.Radial;
						if (radial == null)
						{
							edgesOfFaces.Add(edge);
						}
						else
						{
							IwPolyFace faceAtEdge = radial.PolyFace;
							if (faceAtEdge == null)
							{
								edgesOfFaces.Add(edge);
							}
							else
							{
								if (!hashOfFaces.ContainsKey(faceAtEdge))
								{
									edgesOfFaces.Add(edge);
								}
							}
						}
					}
				}
			}

			if (edgesOfFaces.Size == 0)
			{
				return;
			}

			// Connect edges together in a chain
			Dictionary<IwPolyEdge, IwPolyEdge> edgesOfFacesDictionary = new Dictionary<IwPolyEdge, IwPolyEdge>();
			// Chaining starts from the first boundary edge found; each later step appends an
			// unused boundary edge that starts at the last edge's end vertex.
			surroundingEdges.Add(edgesOfFaces[0]);
			edgesOfFacesDictionary.Add(edgesOfFaces[0], edgesOfFaces[0]);

			HashSet<IwPolyEdge> fullEdgesOfFacesHashSet = new HashSet<IwPolyEdge>();
			foreach (IwPolyEdge e in edgesOfFaces)
			{
				fullEdgesOfFacesHashSet.Add(e);
			}

			IwTArray<IwPolyEdge> adjacentEdges = new IwTArray<IwPolyEdge>();
			// Each pass adds exactly one edge, so the loop ends once every boundary edge has been
			// placed.
			while (surroundingEdges.Size < edgesOfFaces.Size)
			{
				IwPolyEdge lastEdge = surroundingEdges.LastElement;
				IwPolyEdge nextEdge = null;

				lastEdge.EndVertex.GetPolyEdges(adjacentEdges);
				foreach (IwPolyEdge edge in adjacentEdges)
				{
					if (fullEdgesOfFacesHashSet.Contains(edge) && !edgesOfFacesDictionary.ContainsKey(edge) &&
						edge.StartVertex == lastEdge.EndVertex)
					{
						nextEdge = edge;
						break;
					}
				}

				if (nextEdge != null)
				{
					surroundingEdges.Add(nextEdge);
					edgesOfFacesDictionary.Add(nextEdge, nextEdge);
				}
				else
				{
					// When no edge continues the chain, the first unused edge in discovery order
					// starts a new chain, so separate boundaries, such as the rim of a hole,
					// follow one another in the result.
					for (int i = 1; i < edgesOfFaces.Size; i++)
					{
						if (!edgesOfFacesDictionary.ContainsKey(edgesOfFaces[i]))
						{
							surroundingEdges.Add(edgesOfFaces[i]);
							edgesOfFacesDictionary.Add(edgesOfFaces[i], edgesOfFaces[i]);
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Draws each face group in a new current colour so neighbouring groups can be told apart.
		/// </summary>
		public static void DrawFaceGroups(IwTGroups<IwPolyFace> faceGroups)
		{
			for (int i = 0; i < faceGroups.Size; i++)
			{
				Gfx.ChangeCurrentColor();
				IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
				faceGroups.GetObjectsInGroup(i, faces);
				foreach (IwPolyFace face in faces)
				{
					face.Draw();
				}
			}
		}

		/// <summary>
		/// Draws the brep and then a fitted curve along every edge loop, visiting each loop once.
		/// An edge met again in a later loop triggers an assertion failure.
		/// </summary>
		public static void DrawValence4Curves(IwPolyBrep polyBrep)
		{
			Dictionary<IwPolyEdge, IwPolyEdge> dictionaryOfEdges = new Dictionary<IwPolyEdge, IwPolyEdge>();
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			polyBrep.GetPolyEdges(edges);
			IwTArray<IwPolyEdge> getEdgeLoop = new IwTArray<IwPolyEdge>();
			polyBrep.Draw();

			foreach (IwPolyEdge edge in edges)
			{
				if (!dictionaryOfEdges.ContainsKey(edge))
				{
					GetEdgeLoop(polyBrep, edge, getEdgeLoop, true);

					foreach (IwPolyEdge vectorEdge in getEdgeLoop)
					{
						if (!dictionaryOfEdges.ContainsKey(vectorEdge))
						{
							dictionaryOfEdges.Add(vectorEdge, vectorEdge);
						}
						else
						{
							IwAssert.Fails();
						}
					}

					// Knots 0, 1, ..., n give one unit per edge, matching the n+1 points that
					// CreateVBCurve takes from n edges.
					IwTArray<double> knots = new IwTArray<double>();
					knots.Add(0);
					for (int i = 0; i < getEdgeLoop.Size; i++)
					{
						getEdgeLoop[i].Length();
						knots.Add(knots.LastElement + 1.0);
					}

					// CreateVBCurve can return null for a short closed loop, and such a loop is
					// not drawn.
					IwCurve vbCurve = CreateVBCurve(getEdgeLoop, null, null, knots, polyBrep.Tolerance);

					Gfx.ChangeCurrentColor();
					if (vbCurve != null)
					{
						vbCurve.Draw();
					}
				}
			}
		}

		/// <summary>
		/// Groups the given edges into chains of connected selected edges, and NoGrouping gives one
		/// group per edge. Otherwise chains grow forward from each ungrouped edge's end vertex and
		/// backward from its start vertex. They take only edges with the same manifold and lamina
		/// state as the seed.
		/// </summary>
		public static IwTGroups<IwPolyEdge> GetAdjacentEdgeGroups(IwTArray<IwPolyEdge> edgesToGroup, IwPolyEdgeGroupingType groupingType)
		{
			IwTGroups<IwPolyEdge> polyEdgeGroups = new IwTGroups<IwPolyEdge>();

			// Select everything
			if (groupingType == IwPolyEdgeGroupingType.NoGrouping)
			{
				foreach (IwPolyEdge edge in edgesToGroup)
				{
					polyEdgeGroups.NewGroup();
					polyEdgeGroups.AddObjectToCurrentGroup(edge);
				}

				return polyEdgeGroups;
			}

			// initialize the edges array
			Dictionary<IwPolyEdge, int> processedEdgesMap = new Dictionary<IwPolyEdge, int>();
			// processedEdgesMap marks the selection, including each edge's radial, so either side
			// of a selected edge counts; the stored indices are used only for membership.
			// processedEdges marks edges already placed in a group.
			HashSet<IwPolyEdge> processedEdges = new HashSet<IwPolyEdge>();
			for (int i = 0; i < edgesToGroup.Size; i++)
			{
				if (!processedEdgesMap.ContainsKey(edgesToGroup[i]))
				{
					processedEdgesMap.Add(edgesToGroup[i], i);
				}
				IwPolyEdge radial = edgesToGroup[i].Radial;
				if (radial != null && !processedEdgesMap.ContainsKey(radial))
				{
					processedEdgesMap.Add(radial, -i);
				}
			}

			IwTArray<IwPolyEdge> propagatedEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> edgesOnFace = new IwTArray<IwPolyEdge>();
			for (int i = 0; i < edgesToGroup.Size; i++)
			{
				IwPolyEdge startingEdge = edgesToGroup[i];
				if (!processedEdges.Contains(startingEdge))
				{
					propagatedEdges.ReSet();
					propagatedEdges.Add(startingEdge);
					// Marking the radial as well keeps the other side of a grouped edge from
					// seeding a second group.
					processedEdges.Add(startingEdge);
					if (startingEdge.Radial != null)
					{
						processedEdges.Add(startingEdge.Radial);
					}
					bool isManifold = startingEdge.IsManifold();
					bool isLamina = startingEdge.IsLamina();

					bool doneWithPropAfter = false;
					IwTArray<IwPolyEdge> foundAfterEdges = new IwTArray<IwPolyEdge>();
					while (!doneWithPropAfter)
					{
						IwPolyVertex afterVertex = propagatedEdges.LastElement.EndVertex;
						afterVertex.GetStartingPolyEdges(edgesOnFace);

						foundAfterEdges.ReSet();
						foreach (IwPolyEdge edge in edgesOnFace)
						{
							// A wire edge leaving the vertex stands for its lamina radial, which
							// is taken when that radial is selected and not yet grouped.
							if (edge.IsWire())
							{
								if (edge.Radial != null &&
									edge.Radial.IsLamina() &&
									processedEdgesMap.ContainsKey(edge.Radial) &&
									!processedEdges.Contains(edge.Radial))
								{
									foundAfterEdges.AddUnique(edge.Radial);
								}
							}
							else if (edge.StartVertex == afterVertex &&
									edge.IsManifold() == isManifold &&
									edge.IsLamina() == isLamina &&
									processedEdgesMap.ContainsKey(edge) &&
									!processedEdges.Contains(edge))
							{
								foundAfterEdges.AddUnique(edge);
							}
						}

						// Each pass adds every match at the vertex; when several match, all are
						// appended and the chain continues from the last one.
						if (foundAfterEdges.Size == 0)
						{
							break;
						}

						foreach (IwPolyEdge edge in foundAfterEdges)
						{
							propagatedEdges.Add(edge);
							processedEdges.Add(edge);
							if (edge.Radial != null)
							{
								processedEdges.Add(edge.Radial);
							}
						}
					}

					bool doneWithPropBefore = false;
					while (!doneWithPropBefore)
					{
						IwPolyVertex beforeVertex = propagatedEdges.FirstElement.StartVertex;
						beforeVertex.GetPolyEdges(edgesOnFace);

						foundAfterEdges.ReSet();
						foreach (IwPolyEdge edge in edgesOnFace)
						{
							// The backward walk looks at edges ending at the first edge's start
							// vertex and inserts matches at the front, so the group stays in chain
							// order.
							if (edge.EndVertex == beforeVertex)
							{
								if (edge.IsWire())
								{
									if (edge.Radial != null &&
										edge.Radial.IsLamina() &&
										processedEdgesMap.ContainsKey(edge.Radial) &&
										!processedEdges.Contains(edge.Radial))
									{
										foundAfterEdges.AddUnique(edge.Radial);
									}
								}
								else if (edge.IsManifold() == isManifold &&
										edge.IsLamina() == isLamina &&
										processedEdgesMap.ContainsKey(edge) &&
										!processedEdges.Contains(edge))
								{
									foundAfterEdges.AddUnique(edge);
								}
							}
						}

						if (foundAfterEdges.Size == 0)
						{
							break;
						}

						foreach (IwPolyEdge edge in foundAfterEdges)
						{
							propagatedEdges.InsertAt(0, edge);
							processedEdges.Add(edge);
							if (edge.Radial != null)
							{
								processedEdges.Add(edge.Radial);
							}
						}
					}

					// Each seed produces one group, even a single edge with no matching neighbour.
					polyEdgeGroups.NewGroup();
					foreach (IwPolyEdge edgeToAddToGroup in propagatedEdges)
					{
						polyEdgeGroups.AddObjectToCurrentGroup(edgeToAddToGroup);
					}
				}
			}

			return polyEdgeGroups;
		}

		/// <summary>
		/// Splits faces into connected groups by flood fill, where GetAdjacentPolyFaces decides
		/// adjacency for the grouping type. NoGrouping gives one group per face. The faces must be
		/// distinct, since a repeated face makes Dictionary.Add throw.
		/// </summary>
		public static void GetAdjacentFaceGroups(IwTArray<IwPolyFace> facesToGroup, IwPolyFaceGroupingType groupingType,
												IwTGroups<IwPolyFace> faceGroups)
		{
			faceGroups.ReSet();

			if (groupingType == IwPolyFaceGroupingType.NoGrouping)
			{
				foreach(IwPolyFace face in facesToGroup)
				{
					faceGroups.NewGroup();
					faceGroups.AddObjectToCurrentGroup(face);
				}

				return;
			}

			// The copy doubles as the unvisited set: a slot is set to null once its face is taken,
			// so each face joins exactly one group.
			IwTArray<IwPolyFace> processedFaces = new IwTArray<IwPolyFace>(facesToGroup);
			Dictionary<IwPolyFace, int> processedFacesMap = new Dictionary<IwPolyFace, int>();
			for (int i = 0; i < processedFaces.Size; i++)
			{
				processedFacesMap.Add(processedFaces[i], i);
			}

			IwTArray<IwPolyFace> polyFacesInGroup = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyFace> propFaces = new IwTArray<IwPolyFace>();
			for (int i = 0; i < processedFaces.Size; i++)
			{
				IwPolyFace polyFace = processedFaces[i];
				if (polyFace != null)
				{
					processedFaces[i] = null;
					propFaces.ReSet();
					propFaces.Add(polyFace);
					faceGroups.NewGroup();
					// A stack drives the fill: the last pushed face is expanded next, and only
					// input faces not yet taken are pushed.
					while (propFaces.Size > 0)
					{
						IwPolyFace faceToPropagate = propFaces.LastElement;
						faceGroups.AddObjectToCurrentGroup(faceToPropagate);
						propFaces.RemoveLast();
						GetAdjacentPolyFaces(faceToPropagate, groupingType, polyFacesInGroup);
						foreach (IwPolyFace propP in polyFacesInGroup)
						{
							if (processedFacesMap.ContainsKey(propP))
							{
								int oldIndex = processedFacesMap[propP];
								IwPolyFace face = processedFaces[oldIndex];
								if (face != null)
								{
									processedFaces[oldIndex] = null;
									propFaces.Add(face);
								}
							}
						}
					}
				}
			}
		}

		// Get the faces around the initial face.  CCW direction
		public static void GetAdjacentPolyFaces (IwPolyFace startingFace, IwPolyFaceGroupingType groupingType,
													IwTArray<IwPolyFace> adjacentPolyFaces)
		{
			// Collects the faces across each edge of the face through all of its radials, leaving
			// out the face itself. For NonCreaseGrouping, a crease edge whose reported angle
			// equals 100.0 is passed over. A radial with such a crease stops the scan of that
			// edge's remaining radials.
			adjacentPolyFaces.ReSet();
			// Faces are added through a hash array built over the output array.
			IwHashArray<IwPolyFace> adjacentPolyFacesHA = new IwHashArray<IwPolyFace>(adjacentPolyFaces, 20);
			IwTArray<IwPolyEdge> edgesOfPlane = new IwTArray<IwPolyEdge>();

			IwTArray<IwPolyEdge> edgesOfFace = new IwTArray<IwPolyEdge>();
			startingFace.GetPolyEdges(edgesOfFace);
			foreach (IwPolyEdge edge in edgesOfFace)
			{
				edge.GetSubDAttribute();
				double angle = 0.0;
				if (edge.IsSubDCrease(ref angle) && groupingType == IwPolyFaceGroupingType.NonCreaseGrouping && angle == 100.0)
				{
					continue;
				}
				edge.GetAllRadials(edgesOfPlane);
				foreach (IwPolyEdge planeEdge in edgesOfPlane)
				{
					if (planeEdge.IsSubDCrease(ref angle) && groupingType == IwPolyFaceGroupingType.NonCreaseGrouping && angle == 100.0)
					{
						break;
					}
					if (planeEdge.PolyFace != null && planeEdge.PolyFace != startingFace)
					{
						adjacentPolyFacesHA.AddUnique(planeEdge.PolyFace);
					}
				}
			}
		}

		/// <summary>
		/// A depth-first search for cycles of wire edges that close a face together with
		/// optEdgeBetweenVertices. The path starts at endVertex and is recorded as a group,
		/// optional edge first and then the path, whenever two or more edges bring it back to
		/// startVertex. Without allowNSidedFaces paths stop growing at three edges, so only
		/// triangles and quads close. Otherwise paths longer than 100 edges are not extended.
		/// </summary>
		public static void TraceQuadTriLoop(IwPolyVertex startVertex, IwPolyVertex endVertex, IwPolyEdge optEdgeBetweenVertices,
												IwTArray<IwPolyEdge> currentEdges, bool allowNSidedFaces, IwTGroups<IwPolyEdge> laminaAndWireLoops)
		{
			// Dump the items into the brep loop candidates array if they complete the requirements
			IwPolyEdge lastEdge = null;
			if (currentEdges.Size > 0)
			{
				lastEdge = currentEdges.LastElement;
			}

			// Two or more edges are needed to close a face with the new edge: for a new edge A-B,
			// the path B-C, C-A forms a triangle.
			if (currentEdges.Size == 2 ||
				currentEdges.Size == 3 ||
				currentEdges.Size > 3)
			{
				// Recording a loop does not end the search; the path keeps growing, so longer
				// loops through the same start can be recorded too.
				if (startVertex == lastEdge.EndVertex)
				{
					laminaAndWireLoops.NewGroup();
						
					// add implied lamina edge if we connect - note, the brep should NOT
					// consider this the same edge as the reverse one.
					if (optEdgeBetweenVertices != null)
					{
						laminaAndWireLoops.AddObjectToCurrentGroup(optEdgeBetweenVertices);
					}

					foreach(IwPolyEdge edge in currentEdges)
					{
						laminaAndWireLoops.AddObjectToCurrentGroup(edge);
					}
				}
			}

			// Skip triangle expansions if not allowed
			if (currentEdges.Size == 3 && !allowNSidedFaces)
			{
				// Three path edges plus the new edge already form a quad, the largest face allowed
				// in this mode.
				return;
			}

			// Exit if we have gone more than 100 edges around a potential loop - possible inf. loop check.
			if (currentEdges.Size > 100)
			{
				return;
			}

			IwTArray<IwPolyEdge> possiblePolyEdges = new IwTArray<IwPolyEdge>();
			if (lastEdge != null)
			{
				lastEdge.EndVertex.GetStartingPolyEdges(possiblePolyEdges);
			}
			else
			{
				endVertex.GetStartingPolyEdges(possiblePolyEdges);
			}

			foreach (IwPolyEdge startingEdge in possiblePolyEdges)
			{
				// Candidates exclude the last edge, the new edge and their radials, so the path
				// never turns straight back.
				if ((lastEdge == null ||
					(startingEdge != lastEdge && startingEdge.Radial != lastEdge)) &&
					(optEdgeBetweenVertices == null ||
					(startingEdge != optEdgeBetweenVertices && startingEdge.Radial != optEdgeBetweenVertices)))
				{
					IwPolyEdge radialEdge = startingEdge;
					// Only wire edges are followed.
					if (radialEdge != startingEdge.Radial && radialEdge.IsWire())
					{
						// check for loops
						IwTArray<IwPolyEdge> checkNewEdges = new IwTArray<IwPolyEdge>();
						// The path is copied so that sibling branches do not share one list.
						checkNewEdges.Append(currentEdges);
						if (checkNewEdges.Contains(radialEdge))
						{
							// A candidate already on the path returns from this level, so the
							// other candidates at this vertex are not tried either.
							return;
						}
						checkNewEdges.Add(radialEdge);

						TraceQuadTriLoop(startVertex, endVertex, optEdgeBetweenVertices, checkNewEdges, allowNSidedFaces, laminaAndWireLoops);
					}
				}
			}
		}

		/// <summary>
		/// Searches from the new edge and, if it is a wire edge, also from its radial in the
		/// opposite direction, collecting every loop found into one group set.
		/// </summary>
		public static void FindQuadTriFillingEdgeLoop(IwPolyEdge newEdge, bool allowNSidedFaces, IwTGroups<IwPolyEdge> laminaAndWireLoops)
		{
			laminaAndWireLoops.ReSet();

			IwTArray<IwPolyEdge> currentEdges = new IwTArray<IwPolyEdge>();
			TraceQuadTriLoop(newEdge.StartVertex, newEdge.EndVertex, newEdge, currentEdges, allowNSidedFaces, laminaAndWireLoops);

			if (newEdge.IsWire())
			{
				currentEdges.ReSet();
				TraceQuadTriLoop(newEdge.Radial.StartVertex, newEdge.Radial.EndVertex, newEdge.Radial, currentEdges,
									allowNSidedFaces, laminaAndWireLoops);
			}
		}

		/// <summary>
		/// Find the edge loops which are close to implying a quad.
		/// </summary>
		public static void TraceImpliedQuadLoop(IwPolyVertex startVertex, IwPolyVertex endVertex, IwVector3d startPoint, IwVector3d endPoint,
												double implicitQuadAngleTolDeg, IwTGroups<IwPolyEdge> wireLoops,
												IwTArray<ImpliedEdgePosition> impliedMissingEdgePosition)
		{
			// Variables
			wireLoops.ReSet();
			// Looks for two existing wire edges that, with the intended new edge, make three sides
			// of a quad whose fourth side is missing. Every angle test accepts a deviation from 90
			// degrees below implicitQuadAngleTolDeg; 85 degrees passes with a tolerance of 10.
			// Each pair found becomes one group with a matching entry in
			// impliedMissingEdgePosition.
			impliedMissingEdgePosition.ReSet();
			// addingVect is the intended new edge from startPoint to endPoint; a zero-length
			// query, or one from a vertex to itself, finds nothing.
			IwVector3d addingVect = endPoint - startPoint;
			if (addingVect.LengthSquared() < 1.0e-24)
			{
				return;
			}

			// Dump the items into the brep loop candidates array if they complete the requirements
			if (startVertex == endVertex)
			{
				return;
			}

			IwTArray<IwPolyEdge> quadraticEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> quadraticEdges2 = new IwTArray<IwPolyEdge>();
			if (startVertex != null)
			{
				IwTArray<IwPolyEdge> possibleStartEdges = new IwTArray<IwPolyEdge>();
				startVertex.GetStartingPolyEdges(possibleStartEdges);
				foreach (IwPolyEdge edgeAtStartVertex in possibleStartEdges)
				{
					// An edge leaving the start vertex qualifies when four tests pass. Its radial
					// is wire, it has length, it is roughly perpendicular to the new edge, and, if
					// it is lamina, its binormal does not point along the new edge.
					IwPolyEdge radialEdge = edgeAtStartVertex.Radial;
					if (radialEdge != null && radialEdge.IsWire())
					{
						if (edgeAtStartVertex.Length() < 1.0e-12)
						{
							continue;
						}
						if (edgeAtStartVertex.IsLamina())
						{
							IwVector3d binormalDir = edgeAtStartVertex.ComputeBinormal();
							if (addingVect.Dot(binormalDir) > 0.0)
							{
								// since travelling in the same direction, we need an opposite side
								continue;
							}
						}

						if (Math.Abs(addingVect.AngleBetweenInDegrees(edgeAtStartVertex.CCWVector) - 90.0) < implicitQuadAngleTolDeg)
						{
							// quadraticEdges keeps each qualifying radial, which starts at the far
							// end of the side edge, for the opposite-side search at the end.
							quadraticEdges.Add(radialEdge);
							IwTArray<IwPolyEdge> edgesOfRadial = new IwTArray<IwPolyEdge>();
							// From that far end, a second side that turns roughly 90 degrees again
							// is sought, excluding the first side in either direction.
							radialEdge.StartVertex.GetStartingPolyEdges(edgesOfRadial);
							foreach (IwPolyEdge possibleQuadEdgeActualEdge in edgesOfRadial)
							{
								if (possibleQuadEdgeActualEdge != edgeAtStartVertex &&
									possibleQuadEdgeActualEdge != edgeAtStartVertex.Radial &&
									possibleQuadEdgeActualEdge.Radial != edgeAtStartVertex &&
									possibleQuadEdgeActualEdge.Radial != edgeAtStartVertex.Radial)
								{
									IwPolyEdge possibleEdgeToGraph = possibleQuadEdgeActualEdge.Radial;
									if (possibleEdgeToGraph != null &&
										possibleEdgeToGraph.IsWire())
									{
										if (possibleEdgeToGraph.Length() < 1.0e-12)
										{
											continue;
										}
										if (possibleQuadEdgeActualEdge.IsLamina())
										{
											IwVector3d binormalDir = possibleQuadEdgeActualEdge.ComputeBinormal();
											if (binormalDir.Dot(radialEdge.CCWVector) > 0.0)
											{
												// since travelling in the same direction, we need an opposite side
												continue;
											}
										}
										IwVector3d addingVect2 = radialEdge.CCWVector;
										if (Math.Abs(addingVect2.AngleBetweenInDegrees(possibleEdgeToGraph.CCWVector) - 90.0) < implicitQuadAngleTolDeg)
										{
											IwPolyEdge edgeConnectingBoth = null;
											if (endVertex != null)
											{
												endVertex.FindPolyEdgeBetween(possibleEdgeToGraph.StartVertex, ref edgeConnectingBoth);
											}
											// The gap counts as missing only when no edge already
											// joins the end vertex to the second side's start. It
											// must also be roughly perpendicular to both the
											// second side and the new edge.
											if (edgeConnectingBoth == null)
											{
												IwVector3d vEndPosition = possibleEdgeToGraph.StartPoint - endPoint;
												if (vEndPosition.LengthSquared() > 1.0e-24)
												{
													double angleAtEndPosition = vEndPosition.AngleBetweenInDegrees(possibleEdgeToGraph.CCWVector);
													double angleAtEndPositionToAddingVect = vEndPosition.AngleBetweenInDegrees(addingVect);
													if (Math.Abs(angleAtEndPosition - 90.0) < implicitQuadAngleTolDeg &&
														Math.Abs(angleAtEndPositionToAddingVect - 90.0) < implicitQuadAngleTolDeg)
													{
														wireLoops.NewGroup();
														wireLoops.AddObjectToCurrentGroup(possibleEdgeToGraph);
														wireLoops.AddObjectToCurrentGroup(radialEdge);
														impliedMissingEdgePosition.Add(ImpliedEdgePosition.BeforeEndVertex);
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			if (endVertex != null)
			{
				IwTArray<IwPolyEdge> possibleEndEdges = new IwTArray<IwPolyEdge>();
				endVertex.GetStartingPolyEdges(possibleEndEdges);
				foreach (IwPolyEdge edgeAtEndVertex in possibleEndEdges)
				{
					// The search from the end vertex mirrors this with wire edges leaving it; the
					// binormal test uses the lamina radial and the opposite sign.
					if (edgeAtEndVertex.IsWire())
					{
						if (edgeAtEndVertex.Radial != null && edgeAtEndVertex.Radial.IsLamina())
						{
							IwVector3d binormalDir = edgeAtEndVertex.Radial.ComputeBinormal();
							if (addingVect.Dot(binormalDir) < 0.0)
							{
								// since travelling in the same direction, we need an opposite side
								continue;
							}
						}
						if (edgeAtEndVertex.Length() < 1.0e-12)
						{
							continue;
						}

						if (Math.Abs(addingVect.AngleBetweenInDegrees(edgeAtEndVertex.CCWVector) - 90.0) < implicitQuadAngleTolDeg)
						{
							IwTArray<IwPolyEdge> possibleQuadEdges = new IwTArray<IwPolyEdge>();
							// quadraticEdges2 keeps each qualifying side edge at the end vertex
							// for the opposite-side search.
							quadraticEdges2.Add(edgeAtEndVertex);
							edgeAtEndVertex.EndVertex.GetStartingPolyEdges(possibleQuadEdges);
							foreach (IwPolyEdge possibleQuadEdgeActualEdge in possibleQuadEdges)
							{
								if (possibleQuadEdgeActualEdge != edgeAtEndVertex &&
									possibleQuadEdgeActualEdge != edgeAtEndVertex.Radial &&
									possibleQuadEdgeActualEdge.Radial != edgeAtEndVertex &&
									possibleQuadEdgeActualEdge.Radial != edgeAtEndVertex.Radial &&
									possibleQuadEdgeActualEdge != null &&
									possibleQuadEdgeActualEdge.IsWire())
								{
									if (possibleQuadEdgeActualEdge.Radial != null &&
										possibleQuadEdgeActualEdge.Radial.IsLamina())
									{
										IwVector3d binormalDir = possibleQuadEdgeActualEdge.Radial.ComputeBinormal();
										if (binormalDir.Dot(edgeAtEndVertex.CCWVector) < 0.0)
										{
											// since travelling in the same direction, we need an opposite side
											continue;
										}
									}
									if (possibleQuadEdgeActualEdge.Length() < 1.0e-12)
									{
										continue;
									}
									IwVector3d addingVect2 = edgeAtEndVertex.CCWVector;
									if (Math.Abs(addingVect2.AngleBetweenInDegrees(possibleQuadEdgeActualEdge.CCWVector) - 90.0) < implicitQuadAngleTolDeg)
									{
										IwPolyEdge edgeConnectingBoth = null;
										if (startVertex != null)
										{
											startVertex.FindPolyEdgeBetween(possibleQuadEdgeActualEdge.EndVertex, ref edgeConnectingBoth);
										}
										if (edgeConnectingBoth == null)
										{
											IwVector3d vEndPosition = possibleQuadEdgeActualEdge.EndPoint - startPoint;
											if (vEndPosition.LengthSquared() > 1.0e-24)
											{
												double angleAtEndPosition = vEndPosition.AngleBetweenInDegrees(possibleQuadEdgeActualEdge.CCWVector);
												double angleAtEndPositionToAddingVect = vEndPosition.AngleBetweenInDegrees(addingVect);
												if (Math.Abs(angleAtEndPosition - 90.0) < implicitQuadAngleTolDeg &&
													Math.Abs(angleAtEndPositionToAddingVect - 90.0) < implicitQuadAngleTolDeg)
												{
													wireLoops.NewGroup();
													wireLoops.AddObjectToCurrentGroup(edgeAtEndVertex);
													wireLoops.AddObjectToCurrentGroup(possibleQuadEdgeActualEdge);
													impliedMissingEdgePosition.Add(ImpliedEdgePosition.AfterStartVertex);
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			// Adding an extra face to connect near the query
			if (startVertex != null &&
				endVertex != null &&
				quadraticEdges.Size > 0 &&
				quadraticEdges2.Size > 0)
			{
				// The third case takes one side from each end of the new edge, with the missing
				// edge joining their far ends. A pair counts only if no edge or face already joins
				// those ends and the gap is roughly perpendicular to both sides.
				IwPolyEdge edge = null; IwPolyFace face = null;
				foreach (IwPolyEdge startEdge in quadraticEdges)
				{
					foreach (IwPolyEdge endEdge in quadraticEdges2)
					{
						IwPolyVertex startVert = startEdge.StartVertex;
						IwPolyVertex endVert = endEdge.EndVertex;
						startVert.FindPolyEdgeOrFaceBetween(endVert, ref edge, ref face, false);
						if (edge == null && face == null)
						{
							IwVector3d vEndPosition = startVert.Point - endVert.Point;
							if (vEndPosition.LengthSquared() > 1.0e-24)
							{
								double angleAtEndPosition = vEndPosition.AngleBetweenInDegrees(startEdge.CCWVector);
								double angleAtEndPositionToAddingVect = vEndPosition.AngleBetweenInDegrees(endEdge.CCWVector);
								if (Math.Abs(angleAtEndPosition - 90.0) < implicitQuadAngleTolDeg &&
									Math.Abs(angleAtEndPositionToAddingVect - 90.0) < implicitQuadAngleTolDeg)
								{
									wireLoops.NewGroup();
									wireLoops.AddObjectToCurrentGroup(startEdge);
									wireLoops.AddObjectToCurrentGroup(endEdge);
									impliedMissingEdgePosition.Add(ImpliedEdgePosition.OppositeSide);
								}
							}
						}
					}
				}
			}
		}

		public static void FindImpliedQuadFillingEdgeLoop(IwPolyVertex startVertex, IwPolyVertex endVertex,
															IwVector3d startPoint, IwVector3d endPoint,
															IwPolyEdge optEdgeBetweenVertices,
															double implicitQuadAngleTolDeg, IwTGroups<IwPolyEdge> wireLoops,
															IwTArray<ImpliedEdgePosition> impliedMissingEdgePosition)
		{
			// Clears both outputs and delegates the search.
			wireLoops.ReSet();
			impliedMissingEdgePosition.ReSet();

			TraceImpliedQuadLoop(startVertex, endVertex, startPoint, endPoint, implicitQuadAngleTolDeg, wireLoops, impliedMissingEdgePosition);
		}

		/// <summary>
		/// Returns a point on the edge measured from its start, or from its end when bReverse is
		/// set. AbsoluteValue takes dExtrudeParam as a distance and RelativeValue as a fraction of
		/// the edge length, and either one is capped at maximumPercentage percent of the length.
		/// Other magnitude types trip an assertion.
		/// </summary>
		public static void ComputeSplitPointOnEdge(IwPolyEdge polyEdge, IwMagnitudeType extrudeType, double dExtrudeParam,
													double maximumPercentage, bool bReverse, out IwVector3d returnSplitPoint)
		{
			if (extrudeType != IwMagnitudeType.AbsoluteValue && extrudeType != IwMagnitudeType.RelativeValue)
			{
				IwAssert.Fails();
			}
			returnSplitPoint = new IwVector3d();

			double fullEdgeLength = polyEdge.Length();
			IwVector3d referencePointOnEdge;
			IwVector3d direction;

			if (!bReverse)
			{
				referencePointOnEdge = polyEdge.StartPoint;
				direction = polyEdge.EndPoint - polyEdge.StartPoint;
			}
			else
			{
				referencePointOnEdge = polyEdge.EndPoint;
				direction = polyEdge.StartPoint - polyEdge.EndPoint;
			}

			direction.Unitize();

			// need a extrude percentage value and dWholeEdgePercentage as parameters.
			if (extrudeType == IwMagnitudeType.AbsoluteValue)
			{
				returnSplitPoint = referencePointOnEdge + direction * dExtrudeParam;
			}
			else if (extrudeType == IwMagnitudeType.RelativeValue)
			{
				// For example, length 4 with RelativeValue 0.3 gives 1.2; with maximumPercentage
				// 25 the cap is 1.0, so the point ends up 1.0 from the reference end.
				returnSplitPoint = referencePointOnEdge + dExtrudeParam * direction * fullEdgeLength;
			}

			double dMaximumLength = fullEdgeLength;

			dMaximumLength = (maximumPercentage / 100.0) * dMaximumLength;

			if (referencePointOnEdge.DistanceBetween(returnSplitPoint) >= dMaximumLength)
			{
				returnSplitPoint = referencePointOnEdge + direction * dMaximumLength;
			}
		}

		/// <summary>
		/// Places a point inside the face near pVert, offset along both of its face edges. It
		/// measures the extrude amount on the next edges out, starting from pVert's two neighbour
		/// vertices, and lays those distances off from pVert. For a square with pVert at (0,0),
		/// neighbours (2,0) and (0,2), and an absolute 0.5, the result is (0.5,0.5).
		/// PercentPreserve trips an assertion.
		/// </summary>
		public static void ComputeVertexCornerPointOnFace(IwPolyFace pFace, IwPolyVertex pVert, IwMagnitudeType extrudeType,
															double dExtrudeParam, out IwVector3d cornerPt)
		{
			if (extrudeType == IwMagnitudeType.PercentPreserve)
			{
				IwAssert.Fails();
			}
			
			cornerPt = new IwVector3d();

			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			pFace.GetPolyEdges(edges);
			// edgeToEndOnPt is the face edge that starts at pVert and edgeToStartOnPt the one that
			// ends there.
			IwPolyEdge edgeToEndOnPt = null; IwPolyEdge edgeToStartOnPt = null;

			for (int i = 0; i < edges.Size; i++)
			{
				if (edgeToEndOnPt != null && edgeToStartOnPt != null)
				{
					break;
				}

				IwPolyEdge edget = edges[i];
				if (edgeToEndOnPt == null && edget.StartVertex == pVert)
				{
					edgeToEndOnPt = edget;
				}
				if (edgeToStartOnPt == null && edget.EndVertex == pVert)
				{
					edgeToStartOnPt = edget;
				}
			}

			// The CW neighbour of the edge ending at pVert and the CCW neighbour of the edge
			// starting there are the next edges out; each one touches one neighbour of pVert.
			IwPolyEdge edgeLongerEnd = edgeToStartOnPt.CWPolyEdge;
			IwPolyEdge edgeLongerStart = edgeToEndOnPt.CCWPolyEdge;

			IwVector3d longerEndPt;
			ComputeSplitPointOnEdge(edgeLongerEnd, extrudeType, dExtrudeParam, 100.0, true, out longerEndPt);
			IwVector3d longerStartPt;
			ComputeSplitPointOnEdge(edgeLongerStart, extrudeType, dExtrudeParam, 100.0, false, out longerStartPt);

			// In a triangle both are the same edge; when the two measured points meet, for example
			// at its midpoint, that point is returned.
			if (longerEndPt.DistanceBetweenSquared(longerStartPt) <= 1.0e-12)
			{
				cornerPt = longerEndPt;
				return;
			}

			double fbDistance = longerEndPt.DistanceBetween(edgeLongerEnd.EndPoint);
			double bbDistance = longerStartPt.DistanceBetween(edgeLongerStart.StartPoint);

			// The distance measured from each neighbour is laid off along the face edge at pVert
			// that leads toward the other neighbour.
			IwVector3d vectToLocateOnFaceA = edgeToStartOnPt.StartPoint - edgeToStartOnPt.EndPoint;
			vectToLocateOnFaceA.Unitize();
			vectToLocateOnFaceA = bbDistance * vectToLocateOnFaceA;
			IwVector3d vectToLocateOnFaceB = edgeToEndOnPt.EndPoint - edgeToEndOnPt.StartPoint;
			vectToLocateOnFaceB.Unitize();
			vectToLocateOnFaceB = fbDistance * vectToLocateOnFaceB;

			cornerPt = pVert.Point + vectToLocateOnFaceA + vectToLocateOnFaceB;
		}

		/// <summary>
		/// Splits the non-wire edges into groups connected through shared vertices; wire edges and
		/// null entries are never grouped.
		/// </summary>
		public static void GroupEdgesIfConnected(IwTArray<IwPolyEdge> sEdges, IwTGroups<IwPolyEdge> edgeGroup)
		{
			edgeGroup.ReSet();

			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>(sEdges);
			IwTArray<IwPolyEdge> bEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyVertex> usedVertices = new IwTArray<IwPolyVertex>();

			for (int i = 0; i < edges.Size; i++)
			{
				IwPolyEdge edge = edges[i];
				if (edge != null && !edge.IsWire())
				{
					usedVertices.ReSet();
					bEdges.ReSet();
					bEdges.Add(edge);
					usedVertices.AddUnique(edge.StartVertex);
					usedVertices.AddUnique(edge.EndVertex);
					// Taken edges are nulled in the working copy so that no edge joins two groups.
					edges[i] = null;

					bool addedNewEdge;
					// Scans repeat until one adds nothing, since an edge may connect only through
					// an edge added later in the same scan. With edges A-B, C-D, B-C in that
					// order, the first scan from A-B adds B-C after passing C-D, and the second
					// scan adds C-D.
					do
					{
						addedNewEdge = false;
						for (int j = 0; j < edges.Size; j++)
						{
							IwPolyEdge compareEdge = edges[j];
							if (compareEdge != null && !compareEdge.IsWire())
							{
								int index = 0;
								if (usedVertices.FindElement(compareEdge.StartVertex, out index))
								{
									addedNewEdge = true;
									bEdges.Add(compareEdge);
									usedVertices.AddUnique(compareEdge.StartVertex);
									usedVertices.AddUnique(compareEdge.EndVertex);
									edges[j] = null;
								}
								else if (usedVertices.FindElement(compareEdge.EndVertex, out index))
								{
									addedNewEdge = true;
									bEdges.Add(compareEdge);
									usedVertices.AddUnique(compareEdge.StartVertex);
									usedVertices.AddUnique(compareEdge.EndVertex);
									edges[j] = null;
								}
							}
						}
					}
					while (addedNewEdge);

					edgeGroup.NewGroup();
					for (int j = 0; j < bEdges.Size; j++)
					{
						edgeGroup.AddObjectToCurrentGroup(bEdges[j]);
					}
				}
			}

		}
	}
}
