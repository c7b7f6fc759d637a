#region Using statements

using System;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.BrepOperations;

#endregion

namespace Teltazo.SolidsSharp.BrepOperations
{
	#region IwQuadTessellator class

	/// <summary>
	/// Represents an instance of the quad tessellator. This tessellator attempts to create quad faces in brep objects.
	/// <para>* PlaneNormal: This property is used to specify a plane that all grid wall faces in the brep should be
	///		aligned to. You should set it only if you are working with grid wall faces.</para>
	/// </summary>
	public partial class IwQuadTessellator : IwQuadTessellatorCommon
	{
		/// <summary>
		/// Returns true if it is safe to merge the two vertices to create a dissolved edge, otherwise false.
		/// </summary>
		/// <param name="a">Vertex a.</param>
		/// <param name="b">Vertex b.</param>
		/// <returns>True if the vertices can be merged. Otherwise false.</returns>
		private bool CanMergeEdgeStartingAtVertexA(IwPolyVertex a, IwPolyVertex b)
		{
			// The original positions are saved because the trial moves below are always undone
			// before returning, so this check leaves the mesh unchanged.
			var originalPointA = a.Point;
			var originalPointB = b.Point;

			// The vertex with the lower age stays put and the other one moves onto it; equal ages
			// meet at the midpoint.
			if (MyExtensionsQuadTess.GetAge(a) < MyExtensionsQuadTess.GetAge(b))
			{
				this.MoveVertexToPoint(b, a.Point);
			}
			else if (MyExtensionsQuadTess.GetAge(b) < MyExtensionsQuadTess.GetAge(a))
			{
				this.MoveVertexToPoint(a, b.Point);
			}
			else
			{
				if (MyExtensionsQuadTess.GetAge(a) == 0)
				{
					if (MyExtensionsQuadTess.GetAge(b) == 0)
					{
						//Since they were both at their original position when this function was called, there is no use
						//in further checking this quad
						return false;
					}
				}

				// Move both vertices to the midpoint
				var midpoint = (a.Point + b.Point) / 2.0;
				this.MoveVertexToPoint(a, midpoint);
				this.MoveVertexToPoint(b, midpoint);
			}

			var arrPolyEdges = new IwTArray<IwPolyEdge>();
			var moveNotAllowed = false;

			for (var i = 0; i < 2; i++)
			{
				if (i == 0)
				{
					a.GetStartingPolyEdges(arrPolyEdges);
				}
				else
				{
					b.GetStartingPolyEdges(arrPolyEdges);
				}

				foreach (var polyEdge in arrPolyEdges)
				{
					// Any edge leaving either moved vertex that would grow past 1.3 times the
					// maximum 3D edge length rejects the merge, e.g. with a maximum of 10 an edge
					// of 13.5 fails.
					if (this.Get3DLengthOf2DPolyEdge(polyEdge) > this.Maximum3DEdgeLength * 1.3)
					{
						moveNotAllowed = true;

						break;
					}

					if (!this.CanMergeEdgeStartingAtEndsVertices(polyEdge.StartPoint, polyEdge.EndPoint))
					{
						moveNotAllowed = true;

						break;
					}
				}

				if (moveNotAllowed)
				{
					break;
				}
			}

			// Restore both points whether or not the trial passed, so the caller sees the mesh as
			// it was.
			a.Point = originalPointA;
			b.Point = originalPointB;

			return !moveNotAllowed;
		}

		/// <summary>
		/// MoveVertexToPoint asserts a nonzero age, so callers must not pass a vertex whose age is
		/// 0.
		/// </summary>
		private void MoveVertexToPoint(IwPolyVertex vertex, IwVector3d point)
		{
			// Age 0 vertices must never be moved, which is why the equal-age branch above returns
			// before the midpoint move when both ages are 0.
			IwAssert.IsTrue(MyExtensionsQuadTess.GetAge(vertex) != 0);
			vertex.Point = point;
		}

		/// <summary>
		/// Squeezes the face if it is degenerate and collects the edges that were dissolved.
		/// </summary>
		/// <param name="face">The quad to be dissolved.</param>
		/// <param name="removedEdges">All edges dissolved.</param>
		/// <returns>True if an edge was dissolved, otherwise false.</returns>
		private bool DissolveEdgesIfDegenerate(IwPolyFace face, IwTArray<IwPolyEdge> removedEdges)
		{
			var bDissolvedEdge = false;

			if (face.PolyBrep == null)
			{
				return bDissolvedEdge;
			}

			// SqueezeFaceIfDegenerate reports through bDissolvedEdge whether anything changed; the
			// edge outputs are only read when it is true.
			face.PolyBrep.SqueezeFaceIfDegenerate(
				face,
				face.Tolerance,
				out bDissolvedEdge,
				out var squeezedEdge1,
				out var squeezedEdge2,
				out var squeezedRadialEdge1,
				out var squeezedRadialEdge2);

			if (bDissolvedEdge)
			{
				// Only squeezedEdge1 is checked for null, so squeezedEdge2 is added on the
				// assumption that the two come back together.
				if (squeezedEdge1 != null)
				{
					removedEdges.Add(squeezedEdge1);
					removedEdges.Add(squeezedEdge2);

					ClearBoundaryEdgeLength(squeezedEdge1);
					ClearBoundaryEdgeLength(squeezedEdge2);
				}

				if (squeezedRadialEdge1 != null && squeezedRadialEdge2 != null)
				{
					// When either radial edge is a strut, the edge between the two coplanar faces
					// is removed as well.
					if (squeezedRadialEdge1.IsStrut() || squeezedRadialEdge2.IsStrut())
					{
						var tempDissolvedEdges = new IwTArray<IwPolyEdge>();

						var temp = squeezedRadialEdge1.PolyBrep.RemoveEdgeBetweenCoplanarFaces(
							squeezedRadialEdge1,
							false,
							tempDissolvedEdges);

						this.ClearBoundaryEdgeLength(squeezedRadialEdge1);
						this.ClearBoundaryEdgeLength(squeezedRadialEdge2);
					}
				}
			}

			return bDissolvedEdge;
		}

		/// <summary>
		/// Dissolves the edge that separates the two vertices that undergo the squaring merge. Adds the remaining
		/// faces and all updated edges to their respective arrays.
		/// </summary>
		/// <param name="edge1">Edge to be dissolved.</param>
		/// <param name="edge2">Edge connecting the merged vertices perpendicular to edge1.</param>
		/// <param name="squaredFaces">Stores any faces that need to be squared later.</param>
		/// <param name="updatedEdges">Stores the edges with vertices that need smoothing later.</param>
		private void MergeVerticesOnEdgeWithCleanup(
			IwPolyEdge edge1,
			IwPolyEdge edge2,
			IwTArray<IwPolyFace> squaredFaces,
			IwTArray<IwPolyEdge> updatedEdges)
		{
			IwAssert.IsTrue(edge1.StartVertex != edge2.StartVertex);

			var startVertex = edge1.StartVertex;
			var endVertex = edge2.StartVertex;

			// The vertex with the higher age becomes the one kept, and below it takes the smaller
			// of the two ages.
			if (MyExtensionsQuadTess.GetAge(startVertex) < MyExtensionsQuadTess.GetAge(endVertex))
			{
				startVertex = edge2.StartVertex;
				endVertex = edge1.StartVertex;
			}

			this.FindAndMergeAdjacentCoincidentVertices(startVertex, endVertex);

			// The surviving vertex takes the smaller age, so a vertex that was pinned stays pinned
			// after the merge.
			MyExtensionsQuadTess.SetAge(
				startVertex,
				Math.Min(MyExtensionsQuadTess.GetAge(startVertex), MyExtensionsQuadTess.GetAge(endVertex)));

			var facesToCheckNext = new IwTArray<IwPolyFace>();

			// When edge2's CCW neighbour ends at edge1's start, both vertices lie on one face and
			// are glued within that face; faces the glue affects are no longer quads or pending
			// squares.
			if (edge2.CCWPolyEdge.EndVertex == edge1.StartVertex)
			{
				var temp = new IwTArray<IwPolyEdge>();
				var affectedFaces = new IwTArray<IwPolyFace>();

				var temp1 = squaredFaces.AddUnique(edge1.PolyFace);

				edge1.PolyBrep.GlueVerticesOnFaceWithCleanup(edge1, edge2, affectedFaces, temp);

				var appendIdx = updatedEdges.Append(temp);

				foreach (var face in affectedFaces)
				{
					if (squaredFaces.DoesContainElement(face))
					{
						var temp2 = squaredFaces.RemoveElement(face);
					}

					this.RemoveQuad(face);
				}

				return;
			}

			var commonFaces = new IwTArray<IwPolyFace>();
			var edges1 = new IwTArray<IwPolyEdge>();
			var edges2 = new IwTArray<IwPolyEdge>();

			startVertex.GetStartingPolyEdges(edges1);
			endVertex.GetStartingPolyEdges(edges2);

			// Faces touched by both vertices are collected before combining, because the combine
			// changes the vertex edge lists.
			for (var i = 0; i < edges1.Size; ++i)
			{
				var face = edges1[i].PolyFace;

				for (var j = 0; j < edges2.Size; ++j)
				{
					if (edges2[j].PolyFace == face)
					{
						var temp6 = commonFaces.AddUnique(face);
					}
				}
			}

			edge1.PolyBrep.CombineCoincidentVertices(
				startVertex,
				endVertex,
				false,
				true,
				updatedEdges,
				facesToCheckNext);

			foreach (var face in commonFaces)
			{
				var temp3 = facesToCheckNext.AddUnique(face);
			}

			if (edge1.PolyFace != null)
			{
				var temp4 = facesToCheckNext.AddUnique(edge1.PolyFace);
			}

			// Each face left after the combine is either queued for squaring or, if it
			// degenerated, dropped from the queue and the quad set, and its dissolved edges are
			// reported.
			for (var i = 0; i < facesToCheckNext.Size; ++i)
			{
				var face = facesToCheckNext[i];

				var dissolvedEdges = new IwTArray<IwPolyEdge>();

				if (!DissolveEdgesIfDegenerate(face, dissolvedEdges))
				{
					var temp5 = squaredFaces.AddUnique(face);
				}
				else
				{
					int facesToDissolveIdx;

					if (squaredFaces.FindElement(face, out facesToDissolveIdx))
					{
						squaredFaces.RemoveAt(facesToDissolveIdx, 1);
					}

					this.RemoveQuad(face);
					var appendIdx = updatedEdges.Append(dissolvedEdges);
				}
			}
		}

		/// <summary>
		/// Returns the vector from the edge start to its end, not a unit vector.
		/// </summary>
		private IwVector3d QuadNormalDir(IwPolyEdge ccwPolyEdge)
		{
			return this.GetPoint(ccwPolyEdge.EndVertex) - this.GetPoint(ccwPolyEdge.StartVertex);
		}

		private IwVector3d GetClosestPointOnPolyEdge(IwPolyEdge polyEdge, IwVector3d point, out double t)
		{
			var startPoint = this.GetPoint(polyEdge.StartVertex);
			var dir = this.GetPoint(polyEdge.EndVertex) - startPoint;

			IwGeometryUtilities.LineClosestPoint(startPoint, dir, point, out t);

			return startPoint + (t * dir);
		}

		/// <summary>
		/// Computes in k the factor by which the CCW edge should be scaled to meet the CW edge, and
		/// returns true when a spike needs limiting. A negative radiusOfCircumcircle selects the
		/// clamped age-based rules; otherwise k is only reported when it lies outside 1/1.75 to
		/// 1.75, e.g. k = 2 or k = 0.5 return true, k = 1.2 returns false.
		/// </summary>
		private bool GetIntersectionOfCCWEdgeWithCW(IwPolyEdge ccwPolyEdge, double radiusOfCircumcircle, out double k)
		{
			k = 1.0;
			var extremeFactorThatWeWantToLimitSpikesOn = 1.75;

			var cwPolyEdge = ccwPolyEdge.CWPolyEdge;

			if (radiusOfCircumcircle < 0.0)
			{
				if (MyExtensionsQuadTess.GetAge(ccwPolyEdge.EndVertex) < MyExtensionsQuadTess.GetAge(cwPolyEdge.StartVertex))
				{
					var finalPositionOfCCWPolyEdgeVertex = cwPolyEdge.Radial.CCWPolyEdge.EndVertex;
					var finalPositionOfCWPolyEdgeVertex = cwPolyEdge.CWPolyEdge.Radial.CCWPolyEdge.EndVertex;
					var currentPositionOfVertexICareAbout = ccwPolyEdge.EndVertex;

					var finalPosCCWVertexP = this.GetPoint(finalPositionOfCCWPolyEdgeVertex);
					var finalPosCWVertexP = this.GetPoint(finalPositionOfCWPolyEdgeVertex);
					var initPosVertex = this.GetPoint(currentPositionOfVertexICareAbout);

					var distanceBetweenInitPosVertexAndFinalPosCCWVertex = initPosVertex.DistanceBetween(finalPosCCWVertexP);
					var distanceBetweenInitPosVertexAndFinalPosCWVertex = initPosVertex.DistanceBetween(finalPosCWVertexP);

					if (distanceBetweenInitPosVertexAndFinalPosCCWVertex < distanceBetweenInitPosVertexAndFinalPosCWVertex)
					{
						var ccwPolyEdgeStartPositionPoint = this.GetPoint(ccwPolyEdge.CCWPolyEdge.EndVertex); // The point before the shifting gets done

						if (ccwPolyEdgeStartPositionPoint.DistanceBetween(finalPosCCWVertexP) >
							distanceBetweenInitPosVertexAndFinalPosCCWVertex)
						{
							return false;
						}

						var temp5 = this.GetClosestPointOnPolyEdge(cwPolyEdge, initPosVertex, out var tParameter);

						// t is clamped to [0.5, 0.8], so k = 1 - t always lies in [0.2, 0.5].
						if (tParameter < 0.5)
						{
							tParameter = 0.5;
						}

						// -------------------------------------------------
						// This extremely specific restriction on this
						// parameter is very, very sensitive to changing a lot!
						// -------------------------------------------------
						if (tParameter > 0.8)
						{
							tParameter = 0.8;
						}

						var T = 1.0 - tParameter;

						k = T;

						return true;
					}
					else
					{
						var out3 = this.GetClosestPointOnPolyEdge(ccwPolyEdge, finalPosCCWVertexP, out var tParameter);

						// t is clamped to [0.2, 0.5], so k = 1 / t always lies in [2, 5]; for
						// example t = 0.25 gives k = 4.
						if (tParameter > 0.5)
						{
							tParameter = 0.5;
						}

						if (tParameter < 0.2)
						{
							tParameter = 0.2;
						}

						k = 1.0 / tParameter;

						return true;
					}
				}
				else if (MyExtensionsQuadTess.GetAge(ccwPolyEdge.EndVertex) > MyExtensionsQuadTess.GetAge(cwPolyEdge.StartVertex))
				{
					var finalPos_ofCCWPolyEdgeVertex = ccwPolyEdge.Radial.CWPolyEdge.StartVertex;
					var finalPos_ofCWPolyEdgeVertex = ccwPolyEdge.CCWPolyEdge.Radial.CWPolyEdge.StartVertex;
					var currentPos_ofVertexICareAbout = cwPolyEdge.StartVertex;

					var finalPosCCWVertexP = this.GetPoint(finalPos_ofCCWPolyEdgeVertex);
					var finalPosCWVertexP = this.GetPoint(finalPos_ofCWPolyEdgeVertex);
					var initPosVertex = this.GetPoint(currentPos_ofVertexICareAbout);

					var distanceBetweenInitPosVertexAndFinalPosCCWVertex = initPosVertex.DistanceBetween(finalPosCCWVertexP);
					var distanceBetweenInitPosVertexAndFinalPosCWVertex = initPosVertex.DistanceBetween(finalPosCWVertexP);

					if (distanceBetweenInitPosVertexAndFinalPosCCWVertex < distanceBetweenInitPosVertexAndFinalPosCWVertex)
					{
						var cwPolyEdgeStartPositionPoint = this.GetPoint(cwPolyEdge.CWPolyEdge.StartVertex);

						if (finalPosCCWVertexP.DistanceBetween(cwPolyEdgeStartPositionPoint) >
							distanceBetweenInitPosVertexAndFinalPosCCWVertex)
						{
							return false;
						}

						var temp4 = this.GetClosestPointOnPolyEdge(ccwPolyEdge, this.GetPoint(cwPolyEdge.StartVertex), out var tParameter);

						if (tParameter > 0.5)
						{
							tParameter = 0.5;
						}

						if (tParameter < 0.2)
						{
							tParameter = 0.2;
						}

						k = 1.0 / tParameter;

						return true;
					}
					else
					{
						var out2 = this.GetClosestPointOnPolyEdge(cwPolyEdge, finalPosCCWVertexP, out var tParameter);

						if (tParameter < 0.5)
						{
							tParameter = 0.5;
						}

						if (tParameter > 0.8)
						{
							tParameter = 0.8;
						}

						var T = 1.0 - tParameter;

						k = T;

						return true;
					}
				}
				else
				{
					var oldLength = this.Get3DLengthOf2DPolyEdge(ccwPolyEdge);
					var newLength = this.Get3DLengthOf2DPolyEdge(ccwPolyEdge.CWPolyEdge);

					// With equal ages k is the ratio of the two 3D edge lengths, e.g. 4 / 2 gives
					// 2, which exceeds 1.75.
					k = oldLength / newLength;

					if (k > extremeFactorThatWeWantToLimitSpikesOn || k < 1.0 / extremeFactorThatWeWantToLimitSpikesOn)
					{
						return true;
					}

					return false;
				}
			}
			else
			{
				if (MyExtensionsQuadTess.GetAge(ccwPolyEdge.EndVertex) < MyExtensionsQuadTess.GetAge(cwPolyEdge.StartVertex))
				{
					var cwPolyEdgeStartVertexP = this.GetPoint(cwPolyEdge.StartVertex);

					var temp = this.GetClosestPointOnPolyEdge(ccwPolyEdge, cwPolyEdgeStartVertexP, out var u);

					// A negative projection parameter means the CW start lies behind the CCW edge,
					// where 1 / u has no usable meaning.
					if (u < 0.0)
					{
						return false;
					}

					k = 1.0 / u;

					if (k > extremeFactorThatWeWantToLimitSpikesOn || k < 1.0 / extremeFactorThatWeWantToLimitSpikesOn)
					{
						return true;
					}

					return false;
				}
				else if (MyExtensionsQuadTess.GetAge(ccwPolyEdge.EndVertex) > MyExtensionsQuadTess.GetAge(cwPolyEdge.StartVertex))
				{
					var temp2 = this.GetClosestPointOnPolyEdge(cwPolyEdge, this.GetPoint(ccwPolyEdge.EndVertex), out var u);

					if (u > 1.0)
					{
						return false;
					}

					k = 1.0 - u;

					if (k > extremeFactorThatWeWantToLimitSpikesOn || k < 1.0 / extremeFactorThatWeWantToLimitSpikesOn)
					{
						return true;
					}

					return false;
				}
				else
				{
					var normalDirectionCCWEdge = this.QuadNormalDir(ccwPolyEdge);
					var normalDirectionCWEdge = this.QuadNormalDir(cwPolyEdge);

					normalDirectionCWEdge = -normalDirectionCWEdge;

					normalDirectionCCWEdge.Unitize();
					normalDirectionCWEdge.Unitize();

					// The bisector of the two edge directions; it vanishes when the edges point
					// opposite ways.
					var normalDir = normalDirectionCCWEdge + normalDirectionCWEdge;

					// The vertices are coincident and the edges are co-linear... in this case no tuning should happen.
					if (normalDir.LengthSquared() < 1e-24)
					{
						return false;
					}

					normalDir.Unitize();

					var startPoint1 = this.GetPoint(ccwPolyEdge.StartVertex);

					IwGeometryUtilities.LineClosestPoint(startPoint1, normalDir, this.GetPoint(ccwPolyEdge.EndVertex), out var u);
					IwGeometryUtilities.LineClosestPoint(startPoint1, normalDir, this.GetPoint(cwPolyEdge.StartVertex), out var v);

					if (v < 0.0)
					{
						IwAssert.Fails();
					}

					// k compares the projections of the two endpoints on the bisector, e.g. u = 3
					// and v = 2 gives 1.5, which is inside the band.
					k = u / v;

					if (k > extremeFactorThatWeWantToLimitSpikesOn || k < 1.0 / extremeFactorThatWeWantToLimitSpikesOn)
					{
						return true;
					}

					return false;
				}
			}
		}

		/// <summary>
		/// This function is the fundamental function of this class. It takes the poly edge it wants to cause quad
		/// squaring on (using the edge argument) and attempts to try and cause quads on both sides
		/// of the edge. This function is called over and over and produces what we think is the best
		/// set of quad faces. A lot of fancy things go on in this function to ensure that the quad faces
		/// are going to produce nice quad faces free of spikes.
		/// </summary>
		/// <param name="edge">The edge with which squaring is done.</param>
		/// <param name="positive">Whether the squaring is done in the positive direction or negative.</param>
		/// <param name="planarityLevel">User defined restriction on how planar the face should be.</param>
		/// <param name="verticesToSmooth">Stores all vertices that need smoothing later.</param>
		/// <param name="facesToUpdate">Stores the faces that need squaring later.</param>
		/// <param name="updatedEdges">Stores the edges with vertices that need smoothing later.</param>
		/// <param name="assocEdges">Stores the edges touched by the merge.</param>
		/// <param name="firstSmoothingPass">Passed on to the recursive squaring.</param>
		private void ApplyQuadRotationToQuad_P(
			IwPolyEdge edge,
			bool positive,
			double planarityLevel,
			IwTArray<IwPolyFace> facesToUpdate,
			IwTArray<IwPolyVertex> verticesToSmooth,
			IwTArray<IwPolyEdge> updatedEdges,
			IwTArray<IwPolyEdge> assocEdges,
			bool firstSmoothingPass = false)
		{
			// The output arrays are cleared on entry, so callers receive only this call's results.
			verticesToSmooth.ReSet();
			updatedEdges.ReSet();
			assocEdges.ReSet();

			// m_iQuadRotationCallCount is a shared counter that caps the total number of calls, including recursive
			// ones, at 1000.
			m_iQuadRotationCallCount++;

			if (m_iQuadRotationCallCount > 1000)
			{
				return;
			}

			// These two are associated with removing spikes.
			IwPolyEdge cwRadialEdge = null; //The cw radial of the starting edge
			IwPolyVertex cwEndVertex = null; //The ending vertex of cwRadialEdge

			if (this.GetIntersectionOfCCWEdgeWithCW(edge, planarityLevel, out var T))
			{
				if (T > 1.0)
				{
					if (edge.Radial != null)
					{
						this.RemoveSpikeAssociatedWithSquaringInPositiveDirection(
							edge,
							T,
							out cwRadialEdge,
							out cwEndVertex);
					}
				}
				else
				{
					if (edge.CWPolyEdge.Radial != null)
					{
						this.RemoveSpikeAssociatedWithSquaringInPositiveDirection(
							edge,
							T,
							out cwRadialEdge,
							out cwEndVertex);
					}
				}
			}

			var ccwPolyEdge = edge.CCWPolyEdge;

			verticesToSmooth.Add(edge.CCWPolyEdge.StartVertex);

			var cwPolyEdge = edge.CWPolyEdge;

			var prevEndVertex = edge.EndVertex;
			var startVertexOfCWEdge = cwPolyEdge.StartVertex;

			// If the two edges already share a vertex there is nothing to merge; a face left with
			// two edges is squeezed away.
			if (prevEndVertex == startVertexOfCWEdge)
			{
				if (edge.PolyFace.GetPolyEdges().Size == 2)
				{
					edge.PolyFace.PolyBrep.SqueezeFaceIfDegenerate(edge.PolyFace, edge.Tolerance, out _, out _, out _, out _, out _);
				}

				return;
			}

			IwAssert.IsTrue(prevEndVertex != startVertexOfCWEdge);

			// Can the edge be merged?
			if (!this.CanMergeEdgeStartingAtVertexA(edge.EndVertex, cwPolyEdge.StartVertex))
			{
				// Make sure that we are not introducing more degenerate surface features by merging the vertices.
				// We shouldn't try to merge the vertices because we would more than likely introduce bad surface
				// features in the grid and so, we should do as much as we should do which is move the
				// incident vertex along the CCW edge to its intersection point with the CW poly edge
				if (MyExtensionsQuadTess.GetAge(edge.EndVertex) == 0)
				{
					if (MyExtensionsQuadTess.GetAge(cwPolyEdge.StartVertex) == 0)
					{
						if (cwEndVertex != null)
						{
							this.PolyBrep.SqueezeEdge(cwRadialEdge, cwRadialEdge.EndVertex, false, false);
						}

						var temp2 = facesToUpdate.AddUnique(edge.PolyFace);

						return;
					}
				}

				// Completely different form of movement check.
				var angleDeg = edge.CalculatePositiveCCWAngleDeg();

				// A refused merge is still allowed when the CCW angle is 80 degrees or more;
				// sharper angles are queued instead.
				if (angleDeg > 0.0 && angleDeg < 80.0)
				{
					if (cwEndVertex != null)
					{
						this.PolyBrep.SqueezeEdge(cwRadialEdge, cwRadialEdge.EndVertex, false, false);
					}

					var temp2 = facesToUpdate.AddUnique(edge.PolyFace);

					return;
				}
			}

			this.MergeVerticesOnEdgeWithCleanup(edge.CCWPolyEdge, cwPolyEdge, facesToUpdate, assocEdges);

			// Recursion continues only when the merge touched more than one edge and faces are
			// pending, and the CCW edge survived the merge.
			if (assocEdges.Size > 1)
			{
				if (facesToUpdate.Size > 0)
				{
					if (!ccwPolyEdge.IsDisposed)
					{
						var planeNormal = this.PlaneNormal ?? IwVector3d.UnitZ;

						// A surface normal, when present, overrides PlaneNormal and the +Z
						// default.
						if (this.Surface != null)
						{
							this.Surface.EvaluateNormal(new IwVector2d(ccwPolyEdge.StartPoint), false, false, out planeNormal);
						}

						var assocedEdges = new IwTArray<IwPolyEdge>();

						if (this.Square(ccwPolyEdge, planeNormal, assocedEdges, true, positive, out var squarePlanarityLevel, out _, out _))
						{
							var verticesToSquare = new IwTArray<IwPolyVertex>();
							var squaredEdges = new IwTArray<IwPolyEdge>();
							var updatedEdges2 = new IwTArray<IwPolyEdge>();

							this.ApplyQuadRotationToQuad_P(ccwPolyEdge, positive, squarePlanarityLevel, facesToUpdate, verticesToSquare, squaredEdges, updatedEdges2, firstSmoothingPass);

							// Drop the updated edges that the recursive squaring reports as associated edges.
							for (var i = 0; i < updatedEdges.Size; i++)
							{
								foreach (var associatedEdge in updatedEdges2)
								{
									if (associatedEdge == updatedEdges[i])
									{
										updatedEdges.RemoveAt(i--);

										break;
									}
								}
							}

							var appendIdx3 = assocEdges.Append(updatedEdges2);

							// Add the squared vertices to the list to be smoothed
							var appendIdx = verticesToSmooth.Append(verticesToSquare);
							var appendIdx2 = updatedEdges.Append(squaredEdges);
						}
					}
				}
			}
		}

		private void UnweiveEdge(IwPolyFace face)
		{
			// Only faces with at most five edges are examined for weaves.
			if (face.GetNumberOfPolyEdges() > 5)
			{
				return;
			}

			var tempFaces = new IwTArray<IwPolyEdge>();

			foreach (var currEdge in face.GetPolyEdges())
			{
				if (currEdge.IsDisposed)
				{
					continue;
				}

				if (currEdge.Radial == null)
				{
					continue;
				}

				currEdge.StartVertex.GetStartingPolyEdges(tempFaces);

				var numOfLaminaEdges = 0;

				foreach (var edge in tempFaces)
				{
					if (edge.IsLamina())
					{
						numOfLaminaEdges++;
					}
				}

				if (numOfLaminaEdges != 0)
				{
					continue;
				}

				// Only a start vertex with exactly two outgoing edges and no lamina edge is merged
				// along its edge.
				if (tempFaces.Size != 2)
				{
					continue;
				}

				var upd = new IwTArray<IwPolyFace>();
				var vertices = new IwTArray<IwPolyEdge>();
				this.MergeVerticesOnEdgeWithCleanup(currEdge.CCWPolyEdge, currEdge, upd, vertices);
			}
		}

		/// <summary>
		/// Iterates through a list of faces and performs a squaring merge on them.
		/// </summary>
		/// <param name="facesToUpdate">Faces to be iterated through.</param>
		private void IterateThroughFacesToSquare(IwTArray<IwPolyFace> facesToUpdate)
		{
			var facesNextSquaring = new IwTArray<IwPolyEdge>();

			var updatedFaces = new IwTArray<IwPolyFace>();

			var firstSmoothingPass = false;

			var verticesToSmooth = new IwTArray<IwPolyVertex>();

			foreach (var face in facesToUpdate)
			{
				// Get rid of any existing " weaves " or unnecessary edges in a quad.
				this.UnweiveEdge(face);

				if (face.IsDisposed)
				{
					continue;
				}

				face.GetPolyEdges(facesNextSquaring);

				// Faces with fewer than five edges are accepted as quads and their vertices are
				// smoothed; larger faces stay queued.
				if (facesNextSquaring.Size < 5)
				{
					this.AddQuad(face);

					firstSmoothingPass = true;

					foreach (var edge in facesNextSquaring)
					{
						verticesToSmooth.Add(edge.StartVertex);
					}

					continue;
				}

				updatedFaces.Add(face);
			}

			// The queue is rebuilt in place so the caller's array holds only the faces still to
			// square.
			facesToUpdate.ReSet();

			var temp = facesToUpdate.Append(updatedFaces);

			if (firstSmoothingPass)
			{
				QuadTessellateAndCollectPrimaryAndSecondaryVertices(verticesToSmooth, SmoothingVertexLevels, false);
			}
		}

		private double CalculateSquareDeviation(double arcLength, double perfectCircumference)
		{
			double LargestTurnInBadDirectionDeg = 60;
			double LargestTurnInGoodDirectionDeg = 10;

			// Maps the ratio T of arc length to circumference onto a turn between 10 and 60
			// degrees: T = 0 gives 10, and the value rises towards 60 as T grows; T = 1 gives
			// about 10 + 50 × (1 - e^(-1/11.75)) ≈ 14.1.
			var T = arcLength / perfectCircumference;
			var N = 5.0;

			var tuner = 2.35;

			double fuctionResponseAtT = 0;
			var degenFunctionAtOne = Math.Exp(-(T * T) / (tuner * N));

			fuctionResponseAtT = -(LargestTurnInBadDirectionDeg - LargestTurnInGoodDirectionDeg) * (degenFunctionAtOne - 1.0) +
				LargestTurnInGoodDirectionDeg;

			return fuctionResponseAtT;
		}

	}
	#endregion
}
